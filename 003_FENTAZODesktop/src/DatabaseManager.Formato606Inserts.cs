/*
 * Stores a month's purchases in SQLite as one detail row per purchase in Formato606_Facturas, then
 * as summary tables grouped by receipt type, goods/services type, ISR retention type and payment
 * method. Both methods take the same list of purchases plus the month and year, which go on every
 * row as PeriodoMes and PeriodoAno next to a generation timestamp. The detail insert runs on the
 * transaction passed in, while the summary method receives only the connection. The payment method
 * is normalized the same way for the detail rows and for the payment summary, so the two agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    public partial class DatabaseManager : IDisposable
    {
        #region Métodos para Formato 606

        /// <summary>
        /// Inserta registros en la tabla Formato606_Facturas.
        /// </summary>
        private void InsertFormato606Facturas(SQLiteConnection conn, SQLiteTransaction transaction, int mes, int ano, List<QBBillQuery.BillInfo> compras)
        {
            // The forty columns pair in order with the placeholders @0 through @39, and values are
            // bound to these names below, so adding or moving a column means keeping the column
            // list, the VALUES list and every AddWithValue name aligned.
            string sql = @"
                INSERT INTO Formato606_Facturas (
                    PeriodoMes, PeriodoAno, FechaGeneracion, TxnID, RefNumber, TxnDate,
                    DocumentType, VendorFullName, VendorListID, VendorTaxID, VendorTaxIDType,
                    NCF, ModifiedNCF, DocumentDate, PaymentDate, GoodsAndServicesType, PurchaseType,
                    TipoBienesServicios, BienServicio, ServicesAmount, GoodsAmount, TotalInvoicedAmount,
                    ITBISInvoiced, ITBISRetained, ITBISProportional, ITBISCost, ITBISAdvance, ITBISReceived,
                    ISRRetentionType, ISRRetentionAmount, LegalTipAmount, ISCAmount, OtrosImpuestosAmount,
                    PaymentMethod, TermsRef, ExchangeRate, Status, Account, ExpenseAccount,
                    ISRRetentionAdditionalAmount
                ) VALUES (
                    @0, @1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11, @12, @13, @14, @15, @16, @17, @18, @19, @20, @21,
                    @22, @23, @24, @25, @26, @27, @28, @29, @30, @31, @32, @33, @34, @35, @36, @37, @38, @39
                )";

            // One command is built and reused for every purchase; only its parameter values change
            // between executions.
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                // Ties the command to the caller's open transaction, so these rows commit or roll
                // back together with the rest of the caller's work.
                cmd.Transaction = transaction;
                
                // An empty list inserts nothing and leaves the table unchanged.
                foreach (var compra in compras)
                {
                    // AddWithValue appends rather than replaces, so without clearing, the previous
                    // purchase's parameters would remain and the command would carry duplicate
                    // names.
                    cmd.Parameters.Clear();
                    
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    // DateTime.Now is read again for each row, so purchases saved in one call can
                    // get generation timestamps that differ by however long the loop takes.
                    cmd.Parameters.AddWithValue("@2", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // Null text fields are stored as empty strings instead of NULL, so queries on
                    // these columns need to test for "" rather than IS NULL.
                    cmd.Parameters.AddWithValue("@3", compra.TxnID ?? "");
                    cmd.Parameters.AddWithValue("@4", compra.RefNumber ?? "");
                    // The three dates are written as text in "yyyy-MM-dd HH:mm:ss" form, which
                    // keeps date order when the strings are compared or sorted.
                    cmd.Parameters.AddWithValue("@5", compra.TxnDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@6", compra.DocumentType ?? "");
                    cmd.Parameters.AddWithValue("@7", compra.VendorFullName ?? "");
                    cmd.Parameters.AddWithValue("@8", compra.VendorListID ?? "");
                    cmd.Parameters.AddWithValue("@9", compra.VendorTaxID ?? "");
                    cmd.Parameters.AddWithValue("@10", compra.VendorTaxIDType ?? "");
                    cmd.Parameters.AddWithValue("@11", compra.NCF ?? "");
                    cmd.Parameters.AddWithValue("@12", compra.ModifiedNCF ?? "");
                    cmd.Parameters.AddWithValue("@13", compra.DocumentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@14", compra.PaymentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@15", compra.GoodsAndServicesType ?? "");
                    cmd.Parameters.AddWithValue("@16", compra.PurchaseType ?? "");
                    cmd.Parameters.AddWithValue("@17", compra.TipoBienesServicios ?? "");
                    cmd.Parameters.AddWithValue("@18", compra.BienServicio ?? "");
                    // Amounts are bound as they come from the purchase, with no rounding or
                    // conversion; ExchangeRate below is passed the same way.
                    cmd.Parameters.AddWithValue("@19", compra.ServicesAmount);
                    cmd.Parameters.AddWithValue("@20", compra.GoodsAmount);
                    cmd.Parameters.AddWithValue("@21", compra.TotalInvoicedAmount);
                    cmd.Parameters.AddWithValue("@22", compra.ITBISInvoiced);
                    cmd.Parameters.AddWithValue("@23", compra.ITBISRetained);
                    cmd.Parameters.AddWithValue("@24", compra.ITBISProportional);
                    cmd.Parameters.AddWithValue("@25", compra.ITBISCost);
                    cmd.Parameters.AddWithValue("@26", compra.ITBISAdvance);
                    cmd.Parameters.AddWithValue("@27", compra.ITBISReceived);
                    cmd.Parameters.AddWithValue("@28", compra.ISRRetentionType ?? "");
                    cmd.Parameters.AddWithValue("@29", compra.ISRRetentionAmount);
                    cmd.Parameters.AddWithValue("@30", compra.LegalTipAmount);
                    cmd.Parameters.AddWithValue("@31", compra.ISCAmount);
                    cmd.Parameters.AddWithValue("@32", compra.OtrosImpuestosAmount);
                    // The payment method goes through PaymentMethod606Catalog.NormalizeOrDefault
                    // with "04 - COMPRA A CREDITO" as the default; the payment summary uses the
                    // same call and default, so each stored method matches one of its groups.
                    cmd.Parameters.AddWithValue("@33", PaymentMethod606Catalog.NormalizeOrDefault(compra.PaymentMethod, "04 - COMPRA A CREDITO"));
                    cmd.Parameters.AddWithValue("@34", compra.TermsRef ?? "");
                    cmd.Parameters.AddWithValue("@35", compra.ExchangeRate);
                    cmd.Parameters.AddWithValue("@36", compra.Status ?? "");
                    cmd.Parameters.AddWithValue("@37", compra.Account ?? "");
                    cmd.Parameters.AddWithValue("@38", compra.ExpenseAccount ?? "");
                    cmd.Parameters.AddWithValue("@39", compra.ISRRetentionAdditionalAmount);
                    
                    // Each purchase is its own INSERT; an exception part-way leaves the earlier
                    // rows inside the transaction for the caller to commit or roll back.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserta los resumenes de tipo de comprobante.
        /// </summary>
        private void InsertFormato606Resumenes(SQLiteConnection conn, int mes, int ano, List<QBBillQuery.BillInfo> compras)
        {
            // Resumen por tipo de comprobante
            var resumenPorTipo = compras
                .GroupBy(c => GetFormato606TipoComprobanteKey(c))
                .Select(g => new
                {
                    TipoComprobante = g.Key,
                    Descripcion = GetFormato606TipoComprobanteDescripcion(g.Key),
                    Cantidad = g.Count(),
                    MontoTotal = g.Sum(c => c.TotalInvoicedAmount),
                    MontoLocal = g.Sum(c => c.TotalInvoicedAmount)
                })
                .OrderBy(r => r.TipoComprobante)
                .ToList();

            // Purchases were grouped above by GetFormato606TipoComprobanteKey and ordered by that
            // key, so rows go in key order; MontoTotal and MontoLocal both hold the sum of
            // TotalInvoicedAmount. For example, three purchases of one type at 100, 200 and 50
            // give Cantidad 3 and 350 in both amount columns.
            string sqlTipo = @"
                INSERT INTO Formato606_ResumenTipoComprobante 
                (PeriodoMes, PeriodoAno, FechaGeneracion, TipoComprobante, Descripcion, Cantidad, MontoTotal, MontoLocal)
                VALUES (@0, @1, @2, @3, @4, @5, @6, @7)";

            // An empty purchase list writes no rows to this table.
            using (SQLiteCommand cmd = new SQLiteCommand(sqlTipo, conn))
            {
                foreach (var resumen in resumenPorTipo)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.Parameters.AddWithValue("@2", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@3", resumen.TipoComprobante);
                    cmd.Parameters.AddWithValue("@4", resumen.Descripcion);
                    cmd.Parameters.AddWithValue("@5", resumen.Cantidad);
                    cmd.Parameters.AddWithValue("@6", resumen.MontoTotal);
                    cmd.Parameters.AddWithValue("@7", resumen.MontoLocal);
                    cmd.ExecuteNonQuery();
                }
            }

            // Resumen por tipo de bienes/servicios, con todos los codigos del catalogo
            var catalogoTipoBS = GetFormato606TipoBienesServiciosCatalog(conn);
            // Purchases are grouped by their normalized goods/services code and keyed in a
            // dictionary for lookup by catalog code. The counts include only purchases with a
            // positive goods or services amount, while the sums take every purchase in the group.
            // So a purchase with 500 in services and 0 in goods adds 1 to CantidadServicios, 0 to
            // CantidadBienes and 500 to MontoServicios.
            var resumenesPorCodigo = compras
                .GroupBy(c => NormalizeTipoBienesServiciosCode(c.TipoBienesServicios))
                .ToDictionary(
                    g => g.Key,
                    g => new
            {
                CantidadBienes = g.Count(c => c.GoodsAmount > 0),
                MontoBienes = g.Sum(c => c.GoodsAmount),
                CantidadServicios = g.Count(c => c.ServicesAmount > 0),
                MontoServicios = g.Sum(c => c.ServicesAmount),
                TotalFacturado = g.Sum(c => c.TotalInvoicedAmount),
                TotalITBIS = g.Sum(c => c.ITBISInvoiced),
                        TotalITBISRetenido = g.Sum(c => c.ITBISRetained)
                    });

            // The catalog drives the output, not the purchases: every catalog code gets a row,
            // with zeros when no purchase has that code, and a group whose normalized code is not
            // in the catalog is not written. With an empty purchase list, this table still
            // receives one all-zero row per catalog code.
            var resumenPorTipoBS = catalogoTipoBS
                .Select(c =>
                {
                    // On a miss TryGetValue leaves resumen null, and the ?? defaults below turn
                    // that into zeros.
                    resumenesPorCodigo.TryGetValue(c.Codigo, out var resumen);
                    return new
                    {
                        TipoBienesServicios = c.Codigo,
                        Descripcion = c.Descripcion,
                        CantidadBienes = resumen?.CantidadBienes ?? 0,
                        MontoBienes = resumen?.MontoBienes ?? 0m,
                        CantidadServicios = resumen?.CantidadServicios ?? 0,
                        MontoServicios = resumen?.MontoServicios ?? 0m,
                        TotalFacturado = resumen?.TotalFacturado ?? 0m,
                        TotalITBIS = resumen?.TotalITBIS ?? 0m,
                        TotalITBISRetenido = resumen?.TotalITBISRetenido ?? 0m
                    };
                })
                .ToList();

            // Log detallado del resumen por tipo de bienes/servicios
            FileLogger.Info("=== RESUMEN POR TIPO DE BIENES/SERVICIOS ===");
            // The log uses the current culture's currency format, so the symbol and separators
            // depend on the machine's regional settings.
            foreach (var r in resumenPorTipoBS)
            {
                FileLogger.Info($"  {r.TipoBienesServicios} ({r.Descripcion}):");
                FileLogger.Info($"    Bienes: {r.CantidadBienes} docs, {r.MontoBienes:C}");
                FileLogger.Info($"    Servicios: {r.CantidadServicios} docs, {r.MontoServicios:C}");
                FileLogger.Info($"    Total: {r.TotalFacturado:C}");
            }

            string sqlTipoBS = @"
                INSERT INTO Formato606_ResumenTipoBienesServicios 
                (PeriodoMes, PeriodoAno, FechaGeneracion, TipoBienesServicios, Descripcion, 
                 CantidadBienes, MontoBienes, CantidadServicios, MontoServicios, 
                 TotalFacturado, TotalITBIS, TotalITBISRetenido)
                VALUES (@0, @1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11)";

            using (SQLiteCommand cmd = new SQLiteCommand(sqlTipoBS, conn))
            {
                // One row is inserted per catalog entry, in the order
                // GetFormato606TipoBienesServiciosCatalog returned them.
                foreach (var resumen in resumenPorTipoBS)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.Parameters.AddWithValue("@2", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@3", resumen.TipoBienesServicios);
                    cmd.Parameters.AddWithValue("@4", resumen.Descripcion);
                    cmd.Parameters.AddWithValue("@5", resumen.CantidadBienes);
                    cmd.Parameters.AddWithValue("@6", resumen.MontoBienes);
                    cmd.Parameters.AddWithValue("@7", resumen.CantidadServicios);
                    cmd.Parameters.AddWithValue("@8", resumen.MontoServicios);
                    cmd.Parameters.AddWithValue("@9", resumen.TotalFacturado);
                    cmd.Parameters.AddWithValue("@10", resumen.TotalITBIS);
                    cmd.Parameters.AddWithValue("@11", resumen.TotalITBISRetenido);
                    cmd.ExecuteNonQuery();
                }
            }

            // Resumen por tipo de retencion ISR
            var resumenPorRetencion = compras
                .Where(c => c.ISRRetentionAmount > 0)
                .GroupBy(c => c.ISRRetentionType ?? "Sin Tipo")
                .Select(g => new
                {
                    TipoRetencion = g.Key,
                    Descripcion = GetTipoRetencionDescription(g.Key),
                    Cantidad = g.Count(),
                    MontoRetenido = g.Sum(c => c.ISRRetentionAmount),
                    MontoBase = g.Sum(c => c.TotalInvoicedAmount)
                })
                .ToList();

            // Only purchases with a positive ISR retention amount were grouped. A null retention
            // type falls into a "Sin Tipo" group, while an empty string stays its own group.
            // MontoBase sums the full invoiced total of those purchases, not the retained part:
            // two purchases at 1,000 and 2,000 with retentions of 100 and 200 give Cantidad 2,
            // MontoRetenido 300 and MontoBase 3,000.
            string sqlRetencion = @"
                INSERT INTO Formato606_ResumenTipoRetencion 
                (PeriodoMes, PeriodoAno, FechaGeneracion, TipoRetencion, Descripcion, Cantidad, MontoRetenido, MontoBase)
                VALUES (@0, @1, @2, @3, @4, @5, @6, @7)";

            // No rows are written when no purchase has a positive retention.
            using (SQLiteCommand cmd = new SQLiteCommand(sqlRetencion, conn))
            {
                foreach (var resumen in resumenPorRetencion)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.Parameters.AddWithValue("@2", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@3", resumen.TipoRetencion);
                    cmd.Parameters.AddWithValue("@4", resumen.Descripcion);
                    cmd.Parameters.AddWithValue("@5", resumen.Cantidad);
                    cmd.Parameters.AddWithValue("@6", resumen.MontoRetenido);
                    cmd.Parameters.AddWithValue("@7", resumen.MontoBase);
                    cmd.ExecuteNonQuery();
                }
            }

            // Resumen por metodo de pago
            var resumenPorMetodo = compras
                .GroupBy(c => PaymentMethod606Catalog.NormalizeOrDefault(c.PaymentMethod, "04 - COMPRA A CREDITO"))
                .Select(g => new
                {
                    MetodoPago = g.Key,
                    Cantidad = g.Count(),
                    MontoTotal = g.Sum(c => c.TotalInvoicedAmount),
                    MontoLocal = g.Sum(c => c.TotalInvoicedAmount)
                })
                .ToList();

            // Groups come from the same normalization and default used for the detail rows, so
            // these counts line up with the PaymentMethod values stored in Formato606_Facturas for
            // the same purchases. Both amount columns again hold the same sum, and rows follow the
            // order in which each method first appears in the list.
            string sqlMetodo = @"
                INSERT INTO Formato606_ResumenTipoPago 
                (PeriodoMes, PeriodoAno, FechaGeneracion, MetodoPago, Cantidad, MontoTotal, MontoLocal)
                VALUES (@0, @1, @2, @3, @4, @5, @6)";

            using (SQLiteCommand cmd = new SQLiteCommand(sqlMetodo, conn))
            {
                foreach (var resumen in resumenPorMetodo)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@0", mes);
                    cmd.Parameters.AddWithValue("@1", ano);
                    cmd.Parameters.AddWithValue("@2", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@3", resumen.MetodoPago);
                    cmd.Parameters.AddWithValue("@4", resumen.Cantidad);
                    cmd.Parameters.AddWithValue("@5", resumen.MontoTotal);
                    cmd.Parameters.AddWithValue("@6", resumen.MontoLocal);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion
    }
}
