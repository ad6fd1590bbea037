/*
 * Reads a period's Formato 606 purchase records from the local SQLite store and turns them into
 * bill objects, period metrics and grouped summaries for reporting. Each public method first calls
 * EnsureInitialized, runs parameterised SQL through ExecuteQuery with positional @0/@1
 * placeholders bound in argument order, and on any exception writes to debug output and returns an
 * empty result instead of throwing. Summaries come from the lines returned by LeerLineas606 when
 * there are any, and otherwise from the stored invoice table and the precomputed summary tables.
 * The goods-and-services catalog is read from its table, with a built-in default list used when
 * the table is empty or unreadable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    public partial class DatabaseManager : IDisposable
    {
        #region Métodos para Formato 606

        // Obtener facturas del Formato 606 por período
        public List<QBBillQuery.BillInfo> GetFormato606Facturas(int mes, int ano)
        {
            // Returns the stored purchase invoices of one month, mapped onto the same BillInfo
            // shape used for bills, so callers can treat stored rows like queried bills. Any
            // failure, including one bad row, yields an empty list rather than a partial one.
            EnsureInitialized();

            try
            {
                // Only ISRRetentionAdditionalAmount is wrapped in IFNULL, so it reads as 0 when
                // absent; every other amount column goes straight through Convert.ToDecimal below
                // and must not be NULL. Rows come back in TxnDate order, which is the order of the
                // returned list.
                string sql = @"
                    SELECT TxnID, RefNumber, TxnDate, DocumentType, VendorFullName, 
                           VendorListID, VendorTaxID, VendorTaxIDType, NCF, ModifiedNCF,
                           DocumentDate, PaymentDate, GoodsAndServicesType, PurchaseType,
                           TipoBienesServicios, BienServicio, ServicesAmount, GoodsAmount,
                           TotalInvoicedAmount, ITBISInvoiced, ITBISRetained, ITBISProportional,
                           ITBISCost, ITBISAdvance, ITBISReceived, ISRRetentionType,
                           ISRRetentionAmount, LegalTipAmount, ISCAmount, OtrosImpuestosAmount,
                           PaymentMethod, TermsRef, ExchangeRate, Status, Account, ExpenseAccount,
                           IFNULL(ISRRetentionAdditionalAmount, 0) AS ISRRetentionAdditionalAmount
                    FROM Formato606_Facturas
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1
                    ORDER BY TxnDate";

                // The month binds to @0 and the year to @1, so the argument order must match the
                // placeholders.
                var dt = ExecuteQuery(sql, mes, ano);
                var lista = new List<QBBillQuery.BillInfo>();

                foreach (DataRow row in dt.Rows)
                {
                    // A missing, zero or unparseable stored rate leaves the rate at 1; for example
                    // a stored 0 keeps 1 rather than zeroing out later conversions.
                    decimal exchangeRate = 1m;
                    if (row["ExchangeRate"] != null && row["ExchangeRate"] != DBNull.Value)
                    {
                        // A conversion error here is swallowed on purpose so that a bad rate does
                        // not discard the whole row or list.
                        try
                        {
                            decimal rate = Convert.ToDecimal(row["ExchangeRate"]);
                            if (rate != 0)
                                exchangeRate = rate;
                        }
                        catch { }
                    }

                    // AmountDue is filled from the invoiced total and SalesTaxTotal from
                    // ITBISInvoiced, since the table has no separate columns for them. Missing
                    // document or payment dates become today's date, and the payment method is
                    // normalised through the catalog with "04 - COMPRA A CREDITO" as the fallback
                    // value.
                    var bill = new QBBillQuery.BillInfo
                    {
                        TxnID = row["TxnID"].ToString(),
                        RefNumber = row["RefNumber"].ToString(),
                        TxnDate = Convert.ToDateTime(row["TxnDate"]),
                        DocumentType = row["DocumentType"].ToString(),
                        VendorFullName = row["VendorFullName"].ToString(),
                        VendorListID = row["VendorListID"].ToString(),
                        VendorTaxID = row["VendorTaxID"].ToString(),
                        VendorTaxIDType = row["VendorTaxIDType"].ToString(),
                        NCF = row["NCF"].ToString(),
                        ModifiedNCF = row["ModifiedNCF"].ToString(),
                        DocumentDate = row["DocumentDate"] != DBNull.Value ? Convert.ToDateTime(row["DocumentDate"]) : DateTime.Today,
                        PaymentDate = row["PaymentDate"] != DBNull.Value ? Convert.ToDateTime(row["PaymentDate"]) : DateTime.Today,
                        GoodsAndServicesType = row["GoodsAndServicesType"].ToString(),
                        PurchaseType = row["PurchaseType"].ToString(),
                        TipoBienesServicios = row["TipoBienesServicios"].ToString(),
                        BienServicio = row["BienServicio"].ToString(),
                        ServicesAmount = Convert.ToDecimal(row["ServicesAmount"]),
                        GoodsAmount = Convert.ToDecimal(row["GoodsAmount"]),
                        TotalInvoicedAmount = Convert.ToDecimal(row["TotalInvoicedAmount"]),
                        AmountDue = Convert.ToDecimal(row["TotalInvoicedAmount"]),
                        SalesTaxTotal = Convert.ToDecimal(row["ITBISInvoiced"]),
                        ITBISInvoiced = Convert.ToDecimal(row["ITBISInvoiced"]),
                        ITBISRetained = Convert.ToDecimal(row["ITBISRetained"]),
                        ITBISProportional = Convert.ToDecimal(row["ITBISProportional"]),
                        ITBISCost = Convert.ToDecimal(row["ITBISCost"]),
                        ITBISAdvance = Convert.ToDecimal(row["ITBISAdvance"]),
                        ITBISReceived = Convert.ToDecimal(row["ITBISReceived"]),
                        ISRRetentionType = row["ISRRetentionType"].ToString(),
                        ISRRetentionAmount = Convert.ToDecimal(row["ISRRetentionAmount"]),
                        ISRRetentionAdditionalAmount = Convert.ToDecimal(row["ISRRetentionAdditionalAmount"]),
                        LegalTipAmount = Convert.ToDecimal(row["LegalTipAmount"]),
                        ISCAmount = Convert.ToDecimal(row["ISCAmount"]),
                        OtrosImpuestosAmount = Convert.ToDecimal(row["OtrosImpuestosAmount"]),
                        PaymentMethod = PaymentMethod606Catalog.NormalizeOrDefault(row["PaymentMethod"]?.ToString(), "04 - COMPRA A CREDITO"),
                        TermsRef = row["TermsRef"].ToString(),
                        ExchangeRate = exchangeRate,
                        Status = row["Status"].ToString(),
                        Account = row["Account"].ToString(),
                        ExpenseAccount = row["ExpenseAccount"].ToString()
                    };
                    lista.Add(bill);
                }

                return lista;
            }
            catch (Exception ex)
            {
                // The error goes only to debug output; callers can't tell a failure from a month
                // with no purchases.
                Debug.WriteLine($"Error obteniendo compras del Formato 606: {ex.Message}");
                return new List<QBBillQuery.BillInfo>();
            }
        }

        // Obtener métricas del Formato 606
        public Formato606Metricas GetFormato606Metricas(int mes, int ano, bool esAnual = false)
        {
            // Builds totals for either a single month or, with esAnual, the sum of all stored
            // months of the year, then attaches growth against the previous period. The mes
            // argument is ignored by the annual query but still passed to the growth calculation.
            EnsureInitialized();

            try
            {
                var metricas = new Formato606Metricas();

                // The annual branch aggregates Formato606_Periodos rows with SUM, so it returns a
                // single row regardless of how many months are stored.
                if (esAnual)
                {
                    // Métricas anuales
                    string sql = @"
                        SELECT 
                            SUM(TotalDocumentos) as TotalDocumentos,
                            SUM(TotalBienes) as TotalBienes,
                            SUM(TotalServicios) as TotalServicios,
                            SUM(TotalFacturado) as TotalFacturado,
                            SUM(TotalITBIS) as TotalITBIS,
                            SUM(TotalITBISRetenido) as TotalITBISRetenido,
                            SUM(TotalRetenciones) as TotalRetenciones
                        FROM Formato606_Periodos 
                        WHERE PeriodoAno = @0";

                    var dt = ExecuteQuery(sql, ano);
                    // When no row matches, the metrics keep their default values instead of being
                    // filled.
                    if (dt.Rows.Count > 0)
                    {
                        var row = dt.Rows[0];
                        metricas.TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]);
                        metricas.TotalBienes = Convert.ToDecimal(row["TotalBienes"]);
                        metricas.TotalServicios = Convert.ToDecimal(row["TotalServicios"]);
                        metricas.TotalFacturado = Convert.ToDecimal(row["TotalFacturado"]);
                        metricas.TotalITBIS = Convert.ToDecimal(row["TotalITBIS"]);
                        metricas.TotalITBISRetenido = Convert.ToDecimal(row["TotalITBISRetenido"]);
                        metricas.TotalRetenciones = Convert.ToDecimal(row["TotalRetenciones"]);
                        // Average per document is total invoiced divided by document count, for
                        // example 12,000 over 4 documents gives 3,000; a count of 0 sets it to 0
                        // instead of dividing by zero.
                        metricas.PromedioDocumento = metricas.TotalDocumentos > 0 ?
                            metricas.TotalFacturado / metricas.TotalDocumentos : 0;
                    }
                }
                else
                {
                    // Métricas mensuales
                    string sql = @"
                        SELECT 
                            TotalDocumentos,
                            TotalBienes,
                            TotalServicios,
                            TotalFacturado,
                            TotalITBIS,
                            TotalITBISRetenido,
                            TotalRetenciones
                        FROM Formato606_Periodos 
                        WHERE PeriodoMes = @0 AND PeriodoAno = @1";

                    // If more than one row exists for the same month and year, only the first one
                    // returned is used.
                    var dt = ExecuteQuery(sql, mes, ano);
                    if (dt.Rows.Count > 0)
                    {
                        var row = dt.Rows[0];
                        metricas.TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]);
                        metricas.TotalBienes = Convert.ToDecimal(row["TotalBienes"]);
                        metricas.TotalServicios = Convert.ToDecimal(row["TotalServicios"]);
                        metricas.TotalFacturado = Convert.ToDecimal(row["TotalFacturado"]);
                        metricas.TotalITBIS = Convert.ToDecimal(row["TotalITBIS"]);
                        metricas.TotalITBISRetenido = Convert.ToDecimal(row["TotalITBISRetenido"]);
                        metricas.TotalRetenciones = Convert.ToDecimal(row["TotalRetenciones"]);
                        // Same zero-count guard as the annual branch.
                        metricas.PromedioDocumento = metricas.TotalDocumentos > 0 ?
                            metricas.TotalFacturado / metricas.TotalDocumentos : 0;
                    }
                }

                // Calcular crecimiento vs período anterior
                metricas.CrecimientoVsAnterior = CalcularCrecimientoVsAnterior606(mes, ano, esAnual);

                return metricas;
            }
            catch (Exception ex)
            {
                // The returned empty metrics object carries no growth value, because the growth
                // call is skipped when an earlier step throws.
                Debug.WriteLine($"Error obteniendo métricas del Formato 606: {ex.Message}");
                return new Formato606Metricas();
            }
        }

        // Obtener resúmenes del Formato 606 por período
        public Formato606Resumenes GetFormato606Resumenes(int mes, int ano)
        {
            // Produces the four summary groupings for a month. The in-memory line computation has
            // priority; the stored tables are only read when LeerLineas606 returns nothing.
            EnsureInitialized();

            try
            {
                // Only the third tuple element, the line itself, is kept for the calculation.
                var lineas = LeerLineas606(mes, ano).Select(x => x.Item3).ToList();
                if (lineas.Count > 0)
                    return CalcularResumenes606(lineas);

                // Fallback path: the voucher-type grouping is computed here from the raw invoices,
                // while retention and payment summaries are read as already stored.
                var resumenes = new Formato606Resumenes();

                // Resumen por Tipo de Comprobante
                string sqlTipoComprobante = @"
                    SELECT NCF, RefNumber, TotalInvoicedAmount
                    FROM Formato606_Facturas 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1";
                var dtTipoComprobante = ExecuteQuery(sqlTipoComprobante, mes, ano);
                // Invoices are grouped by the key derived from NCF and reference number, so the
                // same key rules apply here as in CalcularResumenes606.
                var tipoRows = dtTipoComprobante.Rows.Cast<DataRow>()
                    .Select(row => new
                    {
                        NCF = row["NCF"]?.ToString(),
                        RefNumber = row["RefNumber"]?.ToString(),
                        TotalInvoicedAmount = Convert.ToDecimal(row["TotalInvoicedAmount"])
                    })
                    .GroupBy(r => GetFormato606TipoComprobanteKeyFromNcfRef(r.NCF, r.RefNumber));
                // MontoTotal and MontoLocal are both the plain sum of stored invoiced totals, with
                // no rate applied; groups are sorted by type key.
                resumenes.TipoComprobante.AddRange(tipoRows
                    .Select(g => new ResumenTipoComprobante
                    {
                        Tipo = g.Key,
                        Descripcion = GetFormato606TipoComprobanteDescripcion(g.Key),
                        Cantidad = g.Count(),
                        MontoTotal = g.Sum(x => x.TotalInvoicedAmount),
                        MontoLocal = g.Sum(x => x.TotalInvoicedAmount)
                    })
                    .OrderBy(r => r.Tipo)
                    .ToList());

                // The goods-and-services summary is delegated with tax apportionment and an
                // appended total row, matching the shape built by CalcularResumenes606.
                resumenes.TipoBienesServicios = GetFormato606ReporteTipoBienesServicios(mes, ano, includeTaxApportionment: true, includeTotalRow: true);

                // Resumen por Tipo de Retención
                string sqlTipoRetencion = @"
                    SELECT TipoRetencion, Descripcion, Cantidad, MontoRetenido, MontoBase
                    FROM Formato606_ResumenTipoRetencion 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                    ORDER BY TipoRetencion";
                var dtTipoRetencion = ExecuteQuery(sqlTipoRetencion, mes, ano);
                foreach (DataRow row in dtTipoRetencion.Rows)
                {
                    resumenes.TipoRetencion.Add(new ResumenTipoRetencion
                    {
                        TipoRetencion = row["TipoRetencion"].ToString(),
                        Descripcion = row["Descripcion"].ToString(),
                        Cantidad = Convert.ToInt32(row["Cantidad"]),
                        MontoRetenido = Convert.ToDecimal(row["MontoRetenido"]),
                        MontoBase = Convert.ToDecimal(row["MontoBase"])
                    });
                }

                // Resumen por Tipo de Pago
                string sqlTipoPago = @"
                    SELECT MetodoPago, Cantidad, MontoTotal, MontoLocal
                    FROM Formato606_ResumenTipoPago 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                    ORDER BY MetodoPago";
                var dtTipoPago = ExecuteQuery(sqlTipoPago, mes, ano);
                foreach (DataRow row in dtTipoPago.Rows)
                {
                    // Each stored payment row is normalised on read, but rows are not merged, so
                    // two stored methods that normalise to the same label stay as separate
                    // entries.
                    resumenes.TipoPago.Add(new ResumenTipoPago
                    {
                        MetodoPago = PaymentMethod606Catalog.NormalizeOrDefault(row["MetodoPago"]?.ToString(), "04 - COMPRA A CREDITO"),
                        Cantidad = Convert.ToInt32(row["Cantidad"]),
                        MontoTotal = Convert.ToDecimal(row["MontoTotal"]),
                        MontoLocal = Convert.ToDecimal(row["MontoLocal"])
                    });
                }

                return resumenes;
            }
            catch (Exception ex)
            {
                // Any failure in either path returns empty summaries rather than a partial result.
                Debug.WriteLine($"Error obteniendo resúmenes del Formato 606: {ex.Message}");
                return new Formato606Resumenes();
            }
        }

        /// <summary>
        /// Computes every summary from in-memory lines; amounts are passed through UsdA per line
        /// before summing. The goods-and-services section follows the catalog rather than the data,
        /// so its rows always line up with the catalog entries.
        /// </summary>
        private Formato606Resumenes CalcularResumenes606(List<Fiscal.Formato606Linea> lineas)
        {
            var resumenes = new Formato606Resumenes();

            // Lines sharing a voucher-type key form one row, with count and summed amount;
            // MontoLocal repeats MontoTotal.
            resumenes.TipoComprobante = lineas
                .GroupBy(l => GetFormato606TipoComprobanteKeyFromNcfRef(l.Ncf, l.RefNumber))
                .Select(g => new ResumenTipoComprobante
                {
                    Tipo = g.Key,
                    Descripcion = GetFormato606TipoComprobanteDescripcion(g.Key),
                    Cantidad = g.Count(),
                    MontoTotal = g.Sum(l => UsdA(l, l.TotalInvoicedAmount)),
                    MontoLocal = g.Sum(l => UsdA(l, l.TotalInvoicedAmount))
                })
                .OrderBy(r => r.Tipo)
                .ToList();

            // Grouping by the normalised code first makes each key unique, so ToDictionary cannot
            // throw on duplicates.
            var porTipo = lineas
                .GroupBy(l => NormalizeTipoBienesServiciosCode(l.TipoBienesServicios))
                .ToDictionary(g => g.Key, g => g.ToList());

            // One row per catalog entry, in catalog order: entries with no lines still appear with
            // zero totals, and lines whose code matches no catalog entry appear in no row.
            resumenes.TipoBienesServicios = GetFormato606TipoBienesServiciosCatalog()
                .Select(tipo =>
                {
                    porTipo.TryGetValue(tipo.Codigo, out var grupoLineas);
                    // An empty list keeps Totalizar and the counts working for types with no
                    // lines.
                    grupoLineas = grupoLineas ?? new List<Fiscal.Formato606Linea>();
                    var sumas = Fiscal.Formato606Totals.Totalizar(grupoLineas);

                    // A line with both goods and services amounts is counted in both
                    // CantidadBienes and CantidadServicios, so the two counts can add up to more
                    // than the line count.
                    return new ResumenTipoBienesServicios
                    {
                        TipoBienesServicios = tipo.Codigo,
                        Descripcion = tipo.Descripcion,
                        CantidadBienes = grupoLineas.Count(l => l.GoodsAmount != 0m),
                        MontoBienes = sumas.Bienes,
                        CantidadServicios = grupoLineas.Count(l => l.ServicesAmount != 0m),
                        MontoServicios = sumas.Servicios,
                        TotalFacturado = sumas.Facturado,
                        TotalITBIS = sumas.Itbis,
                        TotalITBISRetenido = sumas.ItbisRetenido,
                        TotalITBISProporcional = sumas.ItbisProporcional
                    };
                })
                .ToList();

            // The total row is built from the per-type rows just created, so it must be appended
            // after them and only covers catalogued types.
            resumenes.TipoBienesServicios.Add(BuildResumenTipoBienesServiciosTotalRow(resumenes.TipoBienesServicios));

            // Only lines with a non-zero ISR retention are included; a blank type is grouped under
            // "Sin Tipo", and others are trimmed so " 02" and "02" merge. MontoBase sums the full
            // invoiced amount of those lines.
            resumenes.TipoRetencion = lineas
                .Where(l => l.IsrRetentionAmount != 0m)
                .GroupBy(l => string.IsNullOrWhiteSpace(l.IsrRetentionType) ? "Sin Tipo" : l.IsrRetentionType.Trim())
                .Select(g => new ResumenTipoRetencion
                {
                    TipoRetencion = g.Key,
                    Descripcion = GetTipoRetencionDescription(g.Key),
                    Cantidad = g.Count(),
                    MontoRetenido = g.Sum(l => UsdA(l, l.IsrRetentionAmount)),
                    MontoBase = g.Sum(l => UsdA(l, l.TotalInvoicedAmount))
                })
                .OrderBy(r => r.TipoRetencion)
                .ToList();

            // Payment methods are normalised before grouping, so variants of the same method fall
            // into one row, and an empty method counts as "04 - COMPRA A CREDITO".
            resumenes.TipoPago = lineas
                .GroupBy(l => PaymentMethod606Catalog.NormalizeOrDefault(l.PaymentMethod, "04 - COMPRA A CREDITO"))
                .Select(g => new ResumenTipoPago
                {
                    MetodoPago = g.Key,
                    Cantidad = g.Count(),
                    MontoTotal = g.Sum(l => UsdA(l, l.TotalInvoicedAmount)),
                    MontoLocal = g.Sum(l => UsdA(l, l.TotalInvoicedAmount))
                })
                .OrderBy(r => r.MetodoPago)
                .ToList();

            return resumenes;
        }

        /// <summary>
        /// Returns the active catalog ordered by Orden, or the built-in defaults when the table is
        /// empty or cannot be read.
        /// </summary>
        public List<TipoBienesServiciosCatalogItem> GetFormato606TipoBienesServiciosCatalog()
        {
            EnsureInitialized();

            try
            {
                // The connection is opened here and released by using once the catalog has been
                // read.
                using (var conn = GetConnection())
                {
                    var catalog = GetFormato606TipoBienesServiciosCatalog(conn);
                    // An empty result is treated like an error, so the defaults below are returned
                    // instead of an empty catalog.
                    if (catalog.Count > 0)
                        return catalog;
                }
            }
            catch (Exception ex)
            {
                // Mainly reached when opening the connection fails, since the inner overload
                // already catches query errors.
                Debug.WriteLine($"Error obteniendo catálogo de tipos 606: {ex.Message}");
            }

            // Defaults are sorted by their third tuple element, which becomes Orden, and all are
            // marked active.
            return Formato606TipoBienesServiciosDefaults
                .OrderBy(x => x.Item3)
                .Select(x => new TipoBienesServiciosCatalogItem { Codigo = x.Item1, Descripcion = x.Item2, Orden = x.Item3, Activo = true })
                .ToList();
        }

        /// <summary>
        /// Reads active catalog rows on a caller-supplied connection, which it does not dispose.
        /// Any query or conversion failure returns the default list instead of throwing.
        /// </summary>
        private List<TipoBienesServiciosCatalogItem> GetFormato606TipoBienesServiciosCatalog(SQLiteConnection conn)
        {
            try
            {
                // Only rows with Activo = 1 are read, so Activo is true for every item returned.
                using (var cmd = new SQLiteCommand(@"
                    SELECT Codigo, Descripcion, Orden, Activo
                    FROM Formato606_TipoBienesServiciosCatalog
                    WHERE Activo = 1
                    ORDER BY Orden", conn))
                using (var adapter = new SQLiteDataAdapter(cmd))
                {
                    var dt = new DataTable();
                    adapter.Fill(dt);

                    // A NULL Orden makes Convert.ToInt32 throw, which sends the whole read to the
                    // defaults below.
                    return dt.Rows.Cast<DataRow>()
                        .Select(row => new TipoBienesServiciosCatalogItem
                        {
                            Codigo = row["Codigo"]?.ToString() ?? "",
                            Descripcion = row["Descripcion"]?.ToString() ?? "",
                            Orden = Convert.ToInt32(row["Orden"]),
                            Activo = Convert.ToInt32(row["Activo"]) == 1
                        })
                        .ToList();
                }
            }
            catch
            {
                // Same default list and ordering as the public method's fallback.
                return Formato606TipoBienesServiciosDefaults
                    .OrderBy(x => x.Item3)
                    .Select(x => new TipoBienesServiciosCatalogItem { Codigo = x.Item1, Descripcion = x.Item2, Orden = x.Item3, Activo = true })
                    .ToList();
            }
        }
        #endregion
    }
}
