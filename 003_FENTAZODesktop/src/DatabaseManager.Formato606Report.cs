/*
 * Builds Formato 606 purchase summaries grouped by goods/services type code. It can work from an
 * in-memory list of bills or from the SQLite invoice table for one month and year. If the SQL
 * query fails, it falls back to loading that period's invoices and grouping them in memory. Both
 * paths return one row per catalog code in catalog order, with zeros where nothing matched, and
 * can append a TOTAL row. The file also checks whether a 606 period exists and deletes single
 * invoices or a whole period across the invoice, summary and period tables. Every public method
 * except the options list calls EnsureInitialized first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using FENTAZO_Desktop.QBSDK;
using Newtonsoft.Json;

namespace FENTAZO_Desktop
{
    // ==================== DATABASE MANAGER ====================
    
    public partial class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Returns the catalog's display labels in catalog order. When includeEmptyOption is true,
        /// a blank entry comes first, so each label's index is shifted by one relative to the
        /// catalog.
        /// </summary>
        public List<string> GetFormato606TipoBienesServiciosOptions(bool includeEmptyOption = true)
        {
            var options = GetFormato606TipoBienesServiciosCatalog()
                .Select(x => x.DisplayLabel)
                .ToList();

            if (includeEmptyOption)
            {
                // Inserting at index 0 pushes every label down one place. For example, the first
                // catalog label ends up at index 1.
                options.Insert(0, string.Empty);
            }

            return options;
        }

        /// <summary>
        /// Groups bills by normalized code, then walks the catalog so every catalog code yields a
        /// row even with no bills. Bills whose normalized code matches no catalog code do not
        /// appear in the result. Counts are the number of bills with a positive goods or services
        /// amount, so a bill with both adds to both counts.
        /// </summary>
        public List<ResumenTipoBienesServicios> BuildResumenTipoBienesServiciosFromCompras(List<QBBillQuery.BillInfo> compras)
        {
            EnsureInitialized();
            // A null list is treated as empty, which yields an all-zero row for each catalog code.
            compras = compras ?? new List<QBBillQuery.BillInfo>();

            var catalogo = GetFormato606TipoBienesServiciosCatalog();
            // GroupBy gives unique keys, so ToDictionary cannot hit a duplicate key here. Each
            // value is an anonymous object holding that code's counts and sums.
            var resumenesPorCodigo = compras
                .GroupBy(c => NormalizeTipoBienesServiciosCode(c.TipoBienesServicios))
                .ToDictionary(
                    g => g.Key,
                    g => new
                    {
                        CantidadBienes = g.Count(c => c.GoodsAmount > 0m),
                        MontoBienes = g.Sum(c => c.GoodsAmount),
                        CantidadServicios = g.Count(c => c.ServicesAmount > 0m),
                        MontoServicios = g.Sum(c => c.ServicesAmount),
                        TotalFacturado = g.Sum(c => c.TotalInvoicedAmount),
                        TotalITBIS = g.Sum(c => c.ITBISInvoiced),
                        TotalITBISRetenido = g.Sum(c => c.ITBISRetained),
                        TotalITBISProporcional = g.Sum(c => c.ITBISProportional),
                    });

            return catalogo
                .Select(c => {
                    // When a code has no bills, TryGetValue leaves r null, and the ?? fallbacks
                    // below turn every field into 0.
                    resumenesPorCodigo.TryGetValue(c.Codigo, out var r);
                    return new ResumenTipoBienesServicios
                    {
                        TipoBienesServicios = c.Codigo,
                        Descripcion = c.Descripcion,
                        CantidadBienes = r?.CantidadBienes ?? 0,
                        MontoBienes = r?.MontoBienes ?? 0m,
                        CantidadServicios = r?.CantidadServicios ?? 0,
                        MontoServicios = r?.MontoServicios ?? 0m,
                        TotalFacturado = r?.TotalFacturado ?? 0m,
                        TotalITBIS = r?.TotalITBIS ?? 0m,
                        TotalITBISRetenido = r?.TotalITBISRetenido ?? 0m,
                        TotalITBISProporcional = r?.TotalITBISProporcional ?? 0m
                    };
                })
                .ToList();
        }

        /// <summary>
        /// incluirSinMovimiento=false drops categories whose amounts are all zero.
        /// includeTotalRow appends a "TOTAL" row, which is not a catalog code.
        /// includeTaxApportionment includes the proportional ITBIS saved with each line (the 606
        /// window applies the company's proportional rule before saving); without it that column is 0.
        /// </summary>
        public List<ResumenTipoBienesServicios> GetFormato606ReporteTipoBienesServicios(int mes, int ano, bool incluirSinMovimiento = true, bool includeTotalRow = false, bool includeTaxApportionment = false)
        {
            EnsureInitialized();

            try
            {
                // The period filter sits in the LEFT JOIN's ON clause, not in WHERE, so every
                // active catalog code still yields a row in a month with no invoices. COALESCE turns
                // empty counts into 0. TOTAL always gives amounts as REAL (0.0 when empty), so a
                // first row of whole numbers cannot type the column as integer and round the rest.
                // An invoice matches when the first two characters of its trimmed code equal the
                // catalog code, so a stored "  12abc" lands in row "12". An invoice with both goods
                // and services adds to both counts.
                var query = @"
                    SELECT
                        c.Codigo AS TipoBienesServicios,
                        c.Descripcion AS Descripcion,
                        COALESCE(SUM(CASE WHEN f.GoodsAmount > 0 THEN 1 ELSE 0 END), 0) AS CantidadBienes,
                        TOTAL(f.GoodsAmount) AS MontoBienes,
                        COALESCE(SUM(CASE WHEN f.ServicesAmount > 0 THEN 1 ELSE 0 END), 0) AS CantidadServicios,
                        TOTAL(f.ServicesAmount) AS MontoServicios,
                        TOTAL(f.TotalInvoicedAmount) AS TotalFacturado,
                        TOTAL(f.ITBISInvoiced) AS TotalITBIS,
                        TOTAL(f.ITBISRetained) AS TotalITBISRetenido,
                        TOTAL(CASE WHEN @2 = 1 THEN f.ITBISProportional ELSE 0 END) AS TotalITBISProporcional
                    FROM Formato606_TipoBienesServiciosCatalog c
                    LEFT JOIN Formato606_Facturas f
                        ON f.PeriodoMes = @0
                        AND f.PeriodoAno = @1
                        AND SUBSTR(TRIM(IFNULL(f.TipoBienesServicios, '')), 1, 2) = c.Codigo
                    WHERE c.Activo = 1
                    GROUP BY c.Codigo, c.Descripcion, c.Orden
                    ORDER BY c.Orden";

                // Parameters bind by position to @0, @1 and @2. The flag is passed as 1 or 0 so
                // the CASE in the query zeroes the proportional ITBIS column unless apportionment
                // was requested.
                var dt = ExecuteQuery(query, mes, ano, includeTaxApportionment ? 1 : 0);
                var lista = new List<ResumenTipoBienesServicios>();

                foreach (DataRow row in dt.Rows)
                {
                    // TOTAL returns REAL, which Convert.ToDecimal turns into decimal amounts. Null
                    // code or description text becomes an empty string.
                    var resumen = new ResumenTipoBienesServicios
                    {
                        TipoBienesServicios = row["TipoBienesServicios"]?.ToString() ?? "",
                        Descripcion = row["Descripcion"]?.ToString() ?? "",
                        CantidadBienes = Convert.ToInt32(row["CantidadBienes"]),
                        MontoBienes = Convert.ToDecimal(row["MontoBienes"]),
                        CantidadServicios = Convert.ToInt32(row["CantidadServicios"]),
                        MontoServicios = Convert.ToDecimal(row["MontoServicios"]),
                        TotalFacturado = Convert.ToDecimal(row["TotalFacturado"]),
                        TotalITBIS = Convert.ToDecimal(row["TotalITBIS"]),
                        TotalITBISRetenido = Convert.ToDecimal(row["TotalITBISRetenido"]),
                        TotalITBISProporcional = Convert.ToDecimal(row["TotalITBISProporcional"])
                    };

                    // Only amounts are tested, not counts. For example, a code whose only invoices
                    // have goods of 100 and -100 sums to 0 and is dropped if every other amount is
                    // also 0.
                    if (!incluirSinMovimiento &&
                        resumen.MontoBienes == 0m &&
                        resumen.MontoServicios == 0m &&
                        resumen.TotalFacturado == 0m &&
                        resumen.TotalITBIS == 0m &&
                        resumen.TotalITBISRetenido == 0m &&
                        resumen.TotalITBISProporcional == 0m)
                    {
                        continue;
                    }

                    lista.Add(resumen);
                }

                if (includeTotalRow)
                {
                    // The total is built after filtering, so it sums only the kept rows. It is
                    // appended last.
                    lista.Add(BuildResumenTipoBienesServiciosTotalRow(lista));
                }

                return lista;
            }
            catch (Exception ex)
            {
                // Any failure of the SQL path lands here and rebuilds the same report in memory
                // from the period's invoices. An exception thrown inside this fallback is not
                // caught and reaches the caller.
                System.Diagnostics.Debug.WriteLine("Error obteniendo reporte por tipo de bienes/servicios: " + ex.Message);

                var compras = GetFormato606Facturas(mes, ano);
                var grouped = compras
                    .GroupBy(f => NormalizeTipoBienesServiciosCode(f.TipoBienesServicios))
                    .ToDictionary(g => g.Key, g => g.ToList());

                var lista = GetFormato606TipoBienesServiciosCatalog()
                    .Select(c =>
                    {
                        grouped.TryGetValue(c.Codigo, out var items);
                        // A code with no invoices gets an empty list, so the Count and Sum calls
                        // below yield 0.
                        items = items ?? new List<QBBillQuery.BillInfo>();

                        return new ResumenTipoBienesServicios
                        {
                            TipoBienesServicios = c.Codigo,
                            Descripcion = c.Descripcion,
                            CantidadBienes = items.Count(x => x.GoodsAmount > 0m),
                            MontoBienes = items.Sum(x => x.GoodsAmount),
                            CantidadServicios = items.Count(x => x.ServicesAmount > 0m),
                            MontoServicios = items.Sum(x => x.ServicesAmount),
                            TotalFacturado = items.Sum(x => x.TotalInvoicedAmount),
                            TotalITBIS = items.Sum(x => x.ITBISInvoiced),
                            TotalITBISRetenido = items.Sum(x => x.ITBISRetained),
                            TotalITBISProporcional = includeTaxApportionment ? items.Sum(x => x.ITBISProportional) : 0m
                        };
                    })
                    .ToList();

                if (!incluirSinMovimiento)
                {
                    // Keeps a row when any amount is nonzero, which is the same rule as the SQL
                    // path's skip-when-all-zero test.
                    lista = lista
                        .Where(item =>
                            item.MontoBienes != 0m ||
                            item.MontoServicios != 0m ||
                            item.TotalFacturado != 0m ||
                            item.TotalITBIS != 0m ||
                            item.TotalITBISRetenido != 0m ||
                            item.TotalITBISProporcional != 0m)
                        .ToList();
                }

                if (includeTotalRow)
                {
                    lista.Add(BuildResumenTipoBienesServiciosTotalRow(lista));
                }

                return lista;
            }
        }


        /// <summary>
        /// Sums each numeric column across the given rows under the pseudo-code "TOTAL". For
        /// example, rows with MontoBienes 100 and 50 give 150. Null or empty input gives an
        /// all-zero total row.
        /// </summary>
        private ResumenTipoBienesServicios BuildResumenTipoBienesServiciosTotalRow(IEnumerable<ResumenTipoBienesServicios> rows)
        {
            // ToList also makes sure a lazy sequence is enumerated only once across the eight Sum
            // calls.
            var lista = rows?.ToList() ?? new List<ResumenTipoBienesServicios>();
            return new ResumenTipoBienesServicios
            {
                TipoBienesServicios = "TOTAL",
                Descripcion = "TOTAL GENERAL",
                CantidadBienes = lista.Sum(x => x.CantidadBienes),
                MontoBienes = lista.Sum(x => x.MontoBienes),
                CantidadServicios = lista.Sum(x => x.CantidadServicios),
                MontoServicios = lista.Sum(x => x.MontoServicios),
                TotalFacturado = lista.Sum(x => x.TotalFacturado),
                TotalITBIS = lista.Sum(x => x.TotalITBIS),
                TotalITBISRetenido = lista.Sum(x => x.TotalITBISRetenido),
                TotalITBISProporcional = lista.Sum(x => x.TotalITBISProporcional)
            };
        }

        /// <summary>
        /// Returns true when Formato606_Periodos holds at least one row for that month and year.
        /// </summary>
        public bool PeriodoExists606(int mes, int ano)
        {
            EnsureInitialized();

            try
            {
                var query = @"SELECT COUNT(*) FROM Formato606_Periodos WHERE PeriodoMes = @0 AND PeriodoAno = @1";
                var dt = ExecuteQuery(query, mes, ano);
                // COUNT(*) always returns exactly one row, so Rows[0] is present whenever the
                // query succeeds.
                return Convert.ToInt32(dt.Rows[0][0]) > 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error verificando existencia de período 606: " + ex.Message);
                // Any error reports false, so callers cannot tell a failed check from a period
                // that does not exist.
                return false;
            }
        }

        public void DeleteFormato606Factura(int id)
        {
            EnsureInitialized();

            try
            {
                // Deletes a single invoice row by its Id. The period's summary tables and period
                // row are left as they are.
                var query = "DELETE FROM Formato606_Facturas WHERE Id = @0";
                ExecuteNonQuery(query, id);
                System.Diagnostics.Debug.WriteLine($"Compra {id} eliminada del Formato 606");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error eliminando compra del Formato 606: " + ex.Message);
                // The rethrown exception carries only the original message text, not the original
                // exception as an inner exception.
                throw new Exception("Error eliminando compra: " + ex.Message);
            }
        }

        public void DeleteFormato606Periodo(int mes, int ano)
        {
            EnsureInitialized();

            try
            {
                // The connection is disposed once all the period deletes have run or one of them
                // has thrown.
                using (var conn = GetConnection())
                {
                    DeleteFormato606PeriodoInternal(conn, mes, ano);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error eliminando período del Formato 606: " + ex.Message);
                // A failure partway through is reported with the message text only; deletes that
                // already ran are not reversed here.
                throw new Exception("Error eliminando período: " + ex.Message);
            }
        }

        private void DeleteFormato606PeriodoInternal(SQLiteConnection conn, int mes, int ano)
        {
            // Invoices and the four summary tables are cleared before the Formato606_Periodos row,
            // which goes last. No transaction is opened here, so if a later statement fails, the
            // earlier deletions stay and the period row can remain. PeriodoExists606 would then
            // still report the period.
            string[] queries =
            {
                "DELETE FROM Formato606_Facturas WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato606_ResumenTipoComprobante WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato606_ResumenTipoBienesServicios WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato606_ResumenTipoRetencion WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato606_ResumenTipoPago WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                "DELETE FROM Formato606_Periodos WHERE PeriodoMes = @0 AND PeriodoAno = @1"
            };

            foreach (var query in queries)
            {
                // Each statement gets its own command with the same two positional parameters, @0
                // for the month and @1 for the year.
                using (var cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
