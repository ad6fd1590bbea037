/*
 * Builds Formato 607 sales summaries from invoices, stores them in SQLite summary tables, and
 * reads them back for reporting. CalcularResumenes607 computes overall totals and three
 * breakdowns: by NCF voucher type, by payment method and by category. InsertFormato607Resumenes
 * writes each breakdown group as a row in its own table. InsertFormato607PeriodoMetadata writes
 * one totals row to Formato607_Periodos. The public analysis methods call EnsureInitialized, query
 * those tables through ExecuteQuery, and on any exception write a Debug message and return an
 * empty result object instead of throwing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
public partial class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Computes the in-memory summary for a set of invoices without touching the database, so
        /// it can be used both for storage and for direct display. Per-invoice amounts come from
        /// MontoFacturado607 and ItbisFacturado607. Foreign-currency amounts come from
        /// Formato607Totals.ImporteMonedaExtranjera, applied to each invoice's Subtotal and
        /// SalesTaxTotal with its NCF, DocumentType and ExchangeRate.
        /// </summary>
        internal static Formato607Resumenes CalcularResumenes607(List<InvoiceInfo> facturas)
        {
            // A null list is treated as empty, so Count and Sum do not throw; the result then has
            // zero documents, zero totals and empty group lists.
            var items = facturas ?? new List<InvoiceInfo>();
            // The voucher-type breakdown skips invoices whose NCF is null or empty, but those
            // invoices still count in Documentos and the totals. With 3 invoices where one has no
            // NCF, Documentos is 3 but the type groups cover only 2. The payment and category
            // breakdowns send null or whitespace keys to "No especificado", so every invoice lands
            // in exactly one group of each. In all three breakdowns MontoTotal and MontoLocal
            // receive the same MontoFacturado607 sum, and each list is sorted by its key.
            var resumenes = new Formato607Resumenes
            {
                Documentos = items.Count,
                TotalVentas = items.Sum(MontoFacturado607),
                TotalImpuestos = items.Sum(ItbisFacturado607),
                VentasMonedaExtranjera = items.Sum(f => Formato607Totals.ImporteMonedaExtranjera(
                    f.NCF,
                    f.DocumentType,
                    f.Subtotal,
                    f.ExchangeRate)),
                ImpuestosMonedaExtranjera = items.Sum(f => Formato607Totals.ImporteMonedaExtranjera(
                    f.NCF,
                    f.DocumentType,
                    f.SalesTaxTotal,
                    f.ExchangeRate)),
                TipoComprobante = items
                    .Where(f => !string.IsNullOrEmpty(f.NCF))
                    .GroupBy(f => Formato607Totals.TipoComprobante(f.NCF))
                    .Select(g => new ResumenTipoComprobante
                    {
                        Tipo = g.Key,
                        Descripcion = Formato607Totals.DescripcionTipoComprobante(g.Key),
                        Cantidad = g.Count(),
                        MontoTotal = g.Sum(MontoFacturado607),
                        MontoLocal = g.Sum(MontoFacturado607)
                    })
                    .OrderBy(r => r.Tipo)
                    .ToList(),
                TipoPago = items
                    .GroupBy(f => string.IsNullOrWhiteSpace(f.PaymentMethod)
                        ? "No especificado"
                        : f.PaymentMethod)
                    .Select(g => new ResumenTipoPago
                    {
                        MetodoPago = g.Key,
                        Cantidad = g.Count(),
                        MontoTotal = g.Sum(MontoFacturado607),
                        MontoLocal = g.Sum(MontoFacturado607)
                    })
                    .OrderBy(r => r.MetodoPago)
                    .ToList(),
                TipoIngreso = items
                    .GroupBy(f => string.IsNullOrWhiteSpace(f.Category)
                        ? "No especificado"
                        : f.Category)
                    .Select(g => new ResumenTipoIngreso
                    {
                        TipoIngreso = g.Key,
                        Cantidad = g.Count(),
                        MontoTotal = g.Sum(MontoFacturado607),
                        MontoLocal = g.Sum(MontoFacturado607)
                    })
                    .OrderBy(r => r.TipoIngreso)
                    .ToList()
            };

            // The returned object holds fully materialized lists (ToList), so callers can
            // enumerate them repeatedly without re-running the grouping.
            return resumenes;
        }

        /// <summary>
        /// Recomputes the summaries from the given invoices and inserts one row per group into each
        /// of the three summary tables, tagging every row with mes, ano and one generation
        /// timestamp. Rows are only inserted here; nothing in this method removes rows already
        /// stored for the same period. The caller supplies and owns the open connection.
        /// </summary>
        private void InsertFormato607Resumenes(SQLiteConnection conn, int mes, int ano, List<InvoiceInfo> facturas)
        {
            // Captured once so that every row written in this call, across all three tables,
            // carries the same FechaGeneracion.
            var now = DateTime.Now;
            var resumenes = CalcularResumenes607(facturas);

            // Projects each group to the fields inserted below; the description is looked up again
            // from Tipo when the row is written.
            var tipoComprobante = resumenes.TipoComprobante
                .Select(r => new { r.Tipo, Count = r.Cantidad, r.MontoTotal, r.MontoLocal })
                .ToList();

            var sqlTipoComprobante = @"
                INSERT INTO Formato607_ResumenTipoComprobante 
                (PeriodoMes, PeriodoAno, FechaGeneracion, Tipo, Descripcion, Cantidad, MontoTotal, MontoLocal)
                VALUES (@0, @1, @2, @3, @4, @5, @6, @7)";

            // One command is reused for every row of this table, with its parameters rebuilt on
            // each iteration.
            using (var cmd = new SQLiteCommand(sqlTipoComprobante, conn))
            {
                foreach (var item in tipoComprobante)
                {
                    // Clearing is required because AddWithValue appends; without it, the second
                    // iteration would add a second set of @0..@7 parameters next to the first.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.Parameters.AddWithValue("@2", now);
                    cmd.Parameters.AddWithValue("@3", item.Tipo);
                    // Uses the same Formato607Totals.DescripcionTipoComprobante lookup as the
                    // summary, so the stored text matches the in-memory Descripcion.
                    cmd.Parameters.AddWithValue("@4", Formato607Totals.DescripcionTipoComprobante(item.Tipo));
                    cmd.Parameters.AddWithValue("@5", item.Count);
                    cmd.Parameters.AddWithValue("@6", item.MontoTotal);
                    cmd.Parameters.AddWithValue("@7", item.MontoLocal);
                    cmd.ExecuteNonQuery();
                }
            }

            // Same insert pattern as the voucher-type table, for the payment-method groups.
            var tipoPago = resumenes.TipoPago
                .Select(r => new { Key = r.MetodoPago, Count = r.Cantidad, r.MontoTotal, r.MontoLocal })
                .ToList();

            var sqlTipoPago = @"
                INSERT INTO Formato607_ResumenTipoPago 
                (PeriodoMes, PeriodoAno, FechaGeneracion, MetodoPago, Cantidad, MontoTotal, MontoLocal)
                VALUES (@0, @1, @2, @3, @4, @5, @6)";

            using (var cmd = new SQLiteCommand(sqlTipoPago, conn))
            {
                foreach (var item in tipoPago)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.Parameters.AddWithValue("@2", now);
                    // A null key is stored as "No especificado", the same label the summary uses
                    // for blank payment methods.
                    cmd.Parameters.AddWithValue("@3", item.Key ?? "No especificado");
                    cmd.Parameters.AddWithValue("@4", item.Count);
                    cmd.Parameters.AddWithValue("@5", item.MontoTotal);
                    cmd.Parameters.AddWithValue("@6", item.MontoLocal);
                    cmd.ExecuteNonQuery();
                }
            }

            var tipoIngreso = resumenes.TipoIngreso
                .Select(r => new { Key = r.TipoIngreso, Count = r.Cantidad, r.MontoTotal, r.MontoLocal })
                .ToList();

            // Same insert pattern again, for the income-category groups.
            var sqlTipoIngreso = @"
                INSERT INTO Formato607_ResumenTipoIngreso 
                (PeriodoMes, PeriodoAno, FechaGeneracion, TipoIngreso, Cantidad, MontoTotal, MontoLocal)
                VALUES (@0, @1, @2, @3, @4, @5, @6)";

            using (var cmd = new SQLiteCommand(sqlTipoIngreso, conn))
            {
                foreach (var item in tipoIngreso)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.Parameters.AddWithValue("@2", now);
                    // A null key is stored under the same "No especificado" label used for blank
                    // categories.
                    cmd.Parameters.AddWithValue("@3", item.Key ?? "No especificado");
                    cmd.Parameters.AddWithValue("@4", item.Count);
                    cmd.Parameters.AddWithValue("@5", item.MontoTotal);
                    cmd.Parameters.AddWithValue("@6", item.MontoLocal);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts one totals row for the period into Formato607_Periodos. Unlike
        /// CalcularResumenes607, this method does not guard against a null list, so facturas.Count
        /// throws on null. TotalVentasUSD and TotalVentasLocal both get the MontoFacturado607 sum,
        /// and both tax columns get the ItbisFacturado607 sum. The timestamp is taken separately
        /// from the one in InsertFormato607Resumenes, so the two can differ slightly.
        /// </summary>
        private void InsertFormato607PeriodoMetadata(SQLiteConnection conn, int mes, int ano, List<InvoiceInfo> facturas)
        {
            var sqlPeriodo = @"
                INSERT INTO Formato607_Periodos 
                (PeriodoMes, PeriodoAno, FechaGeneracion, TotalDocumentos, TotalVentasUSD, TotalVentasLocal, TotalImpuestosUSD, TotalImpuestosLocal)
                VALUES (@0, @1, @2, @3, @4, @5, @6, @7)";

            using (var cmd = new SQLiteCommand(sqlPeriodo, conn))
            {
                cmd.Parameters.AddWithValue("@0", mes);
                cmd.Parameters.AddWithValue("@1", ano);
                cmd.Parameters.AddWithValue("@2", DateTime.Now);
                cmd.Parameters.AddWithValue("@3", facturas.Count);
                cmd.Parameters.AddWithValue("@4", facturas.Sum(MontoFacturado607));
                cmd.Parameters.AddWithValue("@5", facturas.Sum(MontoFacturado607));
                cmd.Parameters.AddWithValue("@6", facturas.Sum(ItbisFacturado607));
                cmd.Parameters.AddWithValue("@7", facturas.Sum(ItbisFacturado607));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps a query row to InvoiceInfo, and needs every listed column to exist in the row. Text
        /// columns use ToString, so DBNull becomes an empty string. Numeric and date columns go
        /// through Convert, which throws InvalidCastException on DBNull. RetentionDate is the only
        /// column checked for DBNull, and it maps to a null DateTime?.
        /// </summary>
        private InvoiceInfo ConvertDataRowToInvoiceInfo(System.Data.DataRow row)
        {
            var invoice = new InvoiceInfo
            {
                TxnID = row["TxnID"].ToString(),
                RefNumber = row["RefNumber"].ToString(),
                TxnDate = Convert.ToDateTime(row["TxnDate"]),
                CustomerFullName = row["CustomerFullName"].ToString(),
                CustomerAccountNo = row["CustomerAccountNo"].ToString(),
                CustomerListID = row["CustomerListID"].ToString(),
                Tipo = Convert.ToInt32(row["Tipo"]),
                NCF = row["NCF"].ToString(),
                ModifiedNCF = row["ModifiedNCF"].ToString(),
                TemplateName = row["TemplateName"].ToString(),
                TemplateType = row["TemplateType"].ToString(),
                TemplateMapping = row["TemplateMapping"].ToString(),
                TemplateListID = row["TemplateListID"].ToString(),
                AmountDue = Convert.ToDecimal(row["AmountDue"]),
                Subtotal = Convert.ToDecimal(row["Subtotal"]),
                SalesTaxTotal = Convert.ToDecimal(row["SalesTaxTotal"]),
                ExchangeRate = Convert.ToDecimal(row["ExchangeRate"]),
                CurrencyCode = row["CurrencyCode"].ToString(),
                ITBISRetenidoTerceros = Convert.ToDecimal(row["ITBISRetenidoTerceros"]),
                ITBISPercibido = Convert.ToDecimal(row["ITBISPercibido"]),
                RetencionTerceros = Convert.ToDecimal(row["RetencionTerceros"]),
                ISRPercibido = Convert.ToDecimal(row["ISRPercibido"]),
                ImpuestoSelectivoConsumo = Convert.ToDecimal(row["ImpuestoSelectivoConsumo"]),
                OtrosImpuestosTasas = Convert.ToDecimal(row["OtrosImpuestosTasas"]),
                MontoPropinaLegal = Convert.ToDecimal(row["MontoPropinaLegal"]),
                RetentionAmount = Convert.ToDecimal(row["RetentionAmount"]),
                RetentionDate = row["RetentionDate"] != DBNull.Value ? 
                    Convert.ToDateTime(row["RetentionDate"]) : (DateTime?)null,
                PaymentMethod = row["PaymentMethod"].ToString(),
                CashAmount = Convert.ToDecimal(row["CashAmount"]),
                CheckTransferAmount = Convert.ToDecimal(row["CheckTransferAmount"]),
                CardAmount = Convert.ToDecimal(row["CardAmount"]),
                CreditSaleAmount = Convert.ToDecimal(row["CreditSaleAmount"]),
                GiftVoucherAmount = Convert.ToDecimal(row["GiftVoucherAmount"]),
                BarterAmount = Convert.ToDecimal(row["BarterAmount"]),
                DocumentType = row["DocumentType"].ToString(),
                IncomeAccount = row["IncomeAccount"].ToString(),
                Category = row["Category"].ToString(),
                Status = row["Status"].ToString(),
                TotalAmount = Convert.ToDecimal(row["TotalAmount"]),
                TotalDiscountApplied = Convert.ToDecimal(row["TotalDiscountApplied"])
            };

            return invoice;
        }

        /// <summary>
        /// Maps voucher type codes 1 through 20 to fixed Spanish descriptions; any other value,
        /// including 0 or a negative number, gives "Tipo no especificado". This lookup is separate
        /// from Formato607Totals.DescripcionTipoComprobante, which the summary code uses.
        /// </summary>
        private string GetTipoComprobanteDescription(int tipo)
        {
            switch (tipo)
            {
                case 1: return "Factura Consumidor Final";
                case 2: return "Factura Crédito Fiscal";
                case 3: return "Nota de Débito Consumidor Final";
                case 4: return "Nota de Débito Crédito Fiscal";
                case 5: return "Nota de Crédito Consumidor Final";
                case 6: return "Nota de Crédito Crédito Fiscal";
                case 7: return "Comprobante de Consumo";
                case 8: return "Comprobante de Regímenes Especiales";
                case 9: return "Comprobante Gubernamental";
                case 10: return "Comprobante de Exportación";
                case 11: return "Comprobante de Venta a Turistas";
                case 12: return "Comprobante de Venta a Diplomáticos";
                case 13: return "Comprobante de Venta a Zonas Francas";
                case 14: return "Comprobante de Venta a Zonas Especiales";
                case 15: return "Comprobante de Venta a Zonas de Desarrollo Fronterizo";
                case 16: return "Comprobante de Venta a Zonas de Desarrollo Turístico";
                case 17: return "Comprobante de Venta a Zonas de Desarrollo Industrial";
                case 18: return "Comprobante de Venta a Zonas de Desarrollo Agrícola";
                case 19: return "Comprobante de Venta a Zonas de Desarrollo Minero";
                case 20: return "Comprobante de Venta a Zonas de Desarrollo Pesquero";
                default: return "Tipo no especificado";
            }
        }

        #region Métodos de Análisis para Formato 607

        /// <summary>
        /// Returns the metrics for one month, or for a whole year when esAnual is true, using the
        /// rows stored in Formato607_Periodos. TotalImpuestos is read from the TotalImpuestosUSD
        /// column. The average exchange rate comes from Formato607_Facturas for the same period.
        /// Growth is computed after either branch, even when no period row was found, in which case
        /// the other metrics keep their defaults.
        /// </summary>
        public Formato607Metricas GetFormato607Metricas(int mes, int ano, bool esAnual)
        {
            EnsureInitialized();

            try
            {
                var metricas = new Formato607Metricas();

                if (esAnual)
                {
                    var sql = @"
                        SELECT 
                            SUM(TotalDocumentos) as TotalDocumentos,
                            SUM(TotalVentasUSD) as TotalVentasUSD,
                            SUM(TotalVentasLocal) as TotalVentasLocal,
                            SUM(TotalImpuestosUSD) as TotalImpuestosUSD,
                            SUM(TotalImpuestosLocal) as TotalImpuestosLocal
                        FROM Formato607_Periodos 
                        WHERE PeriodoAno = @0";

                    var resultado = ExecuteQuery(sql, ano);
                    // When no periods are stored for the year, SQLite's SUM still returns one row,
                    // holding NULLs. The Convert calls below then throw on DBNull, and the catch
                    // block returns a fresh Formato607Metricas.
                    if (resultado.Rows.Count > 0)
                    {
                        var row = resultado.Rows[0];
                        metricas.TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]);
                        metricas.TotalVentasUSD = Convert.ToDecimal(row["TotalVentasUSD"]);
                        metricas.TotalVentasLocal = Convert.ToDecimal(row["TotalVentasLocal"]);
                        metricas.TotalImpuestos = Convert.ToDecimal(row["TotalImpuestosUSD"]);
                        // Average sale per document, for example 25,000 over 10 documents gives
                        // 2,500; zero documents gives 0 and avoids a division by zero.
                        metricas.PromedioDocumento = metricas.TotalDocumentos > 0 ? 
                            metricas.TotalVentasUSD / metricas.TotalDocumentos : 0;
                        // Averages the ExchangeRate values of every invoice stored for that year.
                        metricas.TasaCambioPromedio = TasaCambioPromedio607(ExecuteQuery(
                            "SELECT ExchangeRate FROM Formato607_Facturas WHERE PeriodoAno = @0",
                            ano));
                    }
                }
                else
                {
                    var sql = @"
                        SELECT 
                            TotalDocumentos,
                            TotalVentasUSD,
                            TotalVentasLocal,
                            TotalImpuestosUSD,
                            TotalImpuestosLocal
                        FROM Formato607_Periodos 
                        WHERE PeriodoMes = @0 AND PeriodoAno = @1";

                    // The query has no ORDER BY, so if a month was stored more than once, which
                    // row comes back first is not specified.
                    var resultado = ExecuteQuery(sql, mes, ano);
                    if (resultado.Rows.Count > 0)
                    {
                        var row = resultado.Rows[0];
                        metricas.TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]);
                        metricas.TotalVentasUSD = Convert.ToDecimal(row["TotalVentasUSD"]);
                        metricas.TotalVentasLocal = Convert.ToDecimal(row["TotalVentasLocal"]);
                        metricas.TotalImpuestos = Convert.ToDecimal(row["TotalImpuestosUSD"]);
                        metricas.PromedioDocumento = metricas.TotalDocumentos > 0 ? 
                            metricas.TotalVentasUSD / metricas.TotalDocumentos : 0;
                        // Averages the ExchangeRate values of the invoices stored for that month
                        // only.
                        metricas.TasaCambioPromedio = TasaCambioPromedio607(ExecuteQuery(
                            "SELECT ExchangeRate FROM Formato607_Facturas WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                            mes,
                            ano));
                    }
                }

                // Calcular crecimiento vs periodo anterior
                metricas.CrecimientoVsAnterior = CalcularCrecimientoVsAnterior(mes, ano, esAnual);

                return metricas;
            }
            catch (Exception ex)
            {
                // Any exception, including a conversion error, ends here; the caller gets default
                // metrics and is not told that an error happened.
                Debug.WriteLine($"Error obteniendo métricas del Formato 607: {ex.Message}");
                return new Formato607Metricas();
            }
        }

        /// <summary>
        /// Drops DBNull exchange rates, converts the rest to decimal, and passes them to
        /// Formato607Totals.TasaCambioPromedioExtranjera to compute the average. The table must
        /// have an ExchangeRate column.
        /// </summary>
        private static decimal TasaCambioPromedio607(System.Data.DataTable tasas)
        {
            return Formato607Totals.TasaCambioPromedioExtranjera(
                tasas.Rows.Cast<System.Data.DataRow>()
                    .Where(row => row["ExchangeRate"] != DBNull.Value)
                    .Select(row => Convert.ToDecimal(row["ExchangeRate"])));
        }

        /// <summary>
        /// Returns one entry per stored period row of the year, ordered by month. A month stored
        /// twice appears twice in the list. Only the totals and the per-document average are filled
        /// in; TasaCambioPromedio and CrecimientoVsAnterior are left at their defaults.
        /// </summary>
        public List<Formato607ResumenAnual> GetFormato607ResumenAnual(int ano)
        {
            EnsureInitialized();

            try
            {
                var sql = @"
                    SELECT 
                        PeriodoMes,
                        PeriodoAno,
                        TotalDocumentos,
                        TotalVentasUSD,
                        TotalVentasLocal,
                        TotalImpuestosUSD,
                        TotalImpuestosLocal
                    FROM Formato607_Periodos 
                    WHERE PeriodoAno = @0 
                    ORDER BY PeriodoMes";

                var resultado = ExecuteQuery(sql, ano);
                var resumen = new List<Formato607ResumenAnual>();

                foreach (System.Data.DataRow row in resultado.Rows)
                {
                    // PromedioDocumento is computed directly from the raw columns: a month with 4
                    // documents and 1,000 in sales gives 250, and 0 documents gives 0.
                    var mesData = new Formato607ResumenAnual
                    {
                        Mes = Convert.ToInt32(row["PeriodoMes"]),
                        Ano = Convert.ToInt32(row["PeriodoAno"]),
                        Metricas = new Formato607Metricas
                        {
                            TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]),
                            TotalVentasUSD = Convert.ToDecimal(row["TotalVentasUSD"]),
                            TotalVentasLocal = Convert.ToDecimal(row["TotalVentasLocal"]),
                            TotalImpuestos = Convert.ToDecimal(row["TotalImpuestosUSD"]),
                            PromedioDocumento = Convert.ToInt32(row["TotalDocumentos"]) > 0 ? 
                                Convert.ToDecimal(row["TotalVentasUSD"]) / Convert.ToInt32(row["TotalDocumentos"]) : 0
                        }
                    };

                    resumen.Add(mesData);
                }

                return resumen;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error obteniendo resumen anual: {ex.Message}");
                return new List<Formato607ResumenAnual>();
            }
        }

        /// <summary>
        /// Loads the base period and the comparison period with the same query, and leaves either
        /// one unset if no row exists for it. If several rows exist for a period, only the first
        /// returned is used.
        /// </summary>
        public Formato607Comparativa GetFormato607Comparativa(int mesInicio, int anoInicio, int mesFin, int anoFin)
        {
            EnsureInitialized();

            try
            {
                var comparativa = new Formato607Comparativa();

                // Obtener datos del período base
                var sqlBase = @"
                    SELECT * FROM Formato607_Periodos 
                    WHERE PeriodoMes = @0 AND PeriodoAno = @1";

                var resultadoBase = ExecuteQuery(sqlBase, mesInicio, anoInicio);
                if (resultadoBase.Rows.Count > 0)
                {
                    var row = resultadoBase.Rows[0];
                    comparativa.PeriodoBase = new Formato607Periodo
                    {
                        Mes = Convert.ToInt32(row["PeriodoMes"]),
                        Ano = Convert.ToInt32(row["PeriodoAno"]),
                        FechaGeneracion = Convert.ToDateTime(row["FechaGeneracion"]),
                        TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]),
                        TotalVentasUSD = Convert.ToDecimal(row["TotalVentasUSD"]),
                        TotalVentasLocal = Convert.ToDecimal(row["TotalVentasLocal"]),
                        TotalImpuestosUSD = Convert.ToDecimal(row["TotalImpuestosUSD"]),
                        TotalImpuestosLocal = Convert.ToDecimal(row["TotalImpuestosLocal"])
                    };
                }

                // Obtener datos del período de comparación
                var resultadoComparacion = ExecuteQuery(sqlBase, mesFin, anoFin);
                // Same mapping as the base period, applied to the comparison period's first row.
                if (resultadoComparacion.Rows.Count > 0)
                {
                    var row = resultadoComparacion.Rows[0];
                    comparativa.PeriodoComparacion = new Formato607Periodo
                    {
                        Mes = Convert.ToInt32(row["PeriodoMes"]),
                        Ano = Convert.ToInt32(row["PeriodoAno"]),
                        FechaGeneracion = Convert.ToDateTime(row["FechaGeneracion"]),
                        TotalDocumentos = Convert.ToInt32(row["TotalDocumentos"]),
                        TotalVentasUSD = Convert.ToDecimal(row["TotalVentasUSD"]),
                        TotalVentasLocal = Convert.ToDecimal(row["TotalVentasLocal"]),
                        TotalImpuestosUSD = Convert.ToDecimal(row["TotalImpuestosUSD"]),
                        TotalImpuestosLocal = Convert.ToDecimal(row["TotalImpuestosLocal"])
                    };
                }

                // Calcular diferencia porcentual
                if (comparativa.PeriodoBase != null && comparativa.PeriodoComparacion != null)
                {
                    // The difference is only computed when both periods exist and base sales are
                    // positive; otherwise DiferenciaPorcentual keeps its default.
                    if (comparativa.PeriodoBase.TotalVentasUSD > 0)
                    {
                        // Percent change from base to comparison: base 1,000 and comparison 1,250
                        // gives (250 / 1,000) * 100 = 25, and a drop to 800 gives -20.
                        comparativa.DiferenciaPorcentual = 
                            ((comparativa.PeriodoComparacion.TotalVentasUSD - comparativa.PeriodoBase.TotalVentasUSD) / 
                             comparativa.PeriodoBase.TotalVentasUSD) * 100;
                    }
                }

                return comparativa;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error obteniendo comparativa: {ex.Message}");
                return new Formato607Comparativa();
            }
        }

        /// <summary>
        /// Returns the top rows of one summary table for a month, ranked by MontoTotal in
        /// descending order. categoria is matched case-insensitively against "comprobante", "pago"
        /// or "ingreso". Any other value gives an empty list. A null categoria throws inside the
        /// try, so the caller gets an empty list as well.
        /// </summary>
        public List<TopItem> GetTopByCategory(int mes, int ano, string categoria, int top = 5)
        {
            EnsureInitialized();

            try
            {
                var resultado = new List<TopItem>();
                string sql = "";

                switch (categoria.ToLower())
                {
                    case "comprobante":
                        sql = @"
                            SELECT Tipo, Descripcion, Cantidad, MontoTotal
                            FROM Formato607_ResumenTipoComprobante 
                            WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                            ORDER BY MontoTotal DESC 
                            LIMIT @2";
                        break;
                        
                    case "pago":
                        sql = @"
                            SELECT MetodoPago, '' as Descripcion, Cantidad, MontoTotal
                            FROM Formato607_ResumenTipoPago 
                            WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                            ORDER BY MontoTotal DESC 
                            LIMIT @2";
                        break;
                        
                    case "ingreso":
                        sql = @"
                            SELECT TipoIngreso, '' as Descripcion, Cantidad, MontoTotal
                            FROM Formato607_ResumenTipoIngreso 
                            WHERE PeriodoMes = @0 AND PeriodoAno = @1 
                            ORDER BY MontoTotal DESC 
                            LIMIT @2";
                        break;
                }

                // sql stays empty for an unrecognized category, so no query runs.
                if (!string.IsNullOrEmpty(sql))
                {
                    // top binds to the LIMIT placeholder @2, so at most top rows come back.
                    var data = ExecuteQuery(sql, mes, ano, top);
                    decimal totalMonto = 0;
                    
                    // Calcular total para porcentajes
                    foreach (System.Data.DataRow row in data.Rows)
                    {
                        // The total covers only the rows returned under the limit, not all groups
                        // of the period.
                        totalMonto += Convert.ToDecimal(row["MontoTotal"]);
                    }

                    // Generar items con porcentajes
                    foreach (System.Data.DataRow row in data.Rows)
                    {
                        var monto = Convert.ToDecimal(row["MontoTotal"]);
                        // Nombre comes from the first selected column (Tipo, MetodoPago or
                        // TipoIngreso). Because percentages use the limited total, the returned
                        // items add up to 100%: rows of 600 and 400 give 60% and 40% even if
                        // smaller groups were left out.
                        resultado.Add(new TopItem
                        {
                            Nombre = row[0]?.ToString() ?? "",
                            Cantidad = Convert.ToInt32(row["Cantidad"]),
                            Monto = monto,
                            Porcentaje = totalMonto > 0 ? (monto / totalMonto) * 100 : 0
                        });
                    }
                }

                return resultado;
            }
            catch (Exception ex)
            {
                // Errors are only written to Debug; the caller receives an empty list, the same
                // result as a period with no data.
                Debug.WriteLine($"Error obteniendo top por categoría: {ex.Message}");
                return new List<TopItem>();
            }
        }

        #endregion
    }
}
