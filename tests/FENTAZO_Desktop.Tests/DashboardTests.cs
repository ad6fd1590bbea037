/*
 * Saves months of 606 purchases and 607 sales into a fresh test database and checks what the
 * dashboard queries compute from them: totals per period, metrics, and summaries by voucher type,
 * payment method, retention and category. Credit notes (B04 here) still count as documents, but
 * their amounts are subtracted. Saving a month writes both the detail and its summaries. The last
 * test erases and zeroes those summaries and shows that regeneration rebuilds them from the saved
 * invoices alone.
 */
using FENTAZO_Desktop.QBSDK;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    /// <summary>What the 606/607 dashboards chart: DatabaseManager's periods, metrics and summaries of saved months.</summary>
    public class DashboardTests
    {
        private static readonly DateTime Julio = new DateTime(2025, 7, 10);

        [Fact]
        public void Dashboard606ChartsSavedPeriodsWithCreditNotesSubtracted()
        {
            var db = TestDb.Create();
            db.SaveFormato606Data(7, 2025, new List<QBBillQuery.BillInfo>
            {
                new QBBillQuery.BillInfo { TxnID = "C-1", TxnDate = Julio, DocumentDate = Julio, PaymentDate = Julio, NCF = "B0100000001", TipoBienesServicios = "09",
                    GoodsAmount = 6000m, ServicesAmount = 4000m, TotalInvoicedAmount = 10000m, ITBISInvoiced = 1800m, ExchangeRate = 1m,
                    ISRRetentionType = "02", ISRRetentionAmount = 400m, PaymentMethod = "02 - CHEQUES/TRANSFERENCIAS/DEPOSITO" },
                new QBBillQuery.BillInfo { TxnID = "C-2", TxnDate = Julio, DocumentDate = Julio, PaymentDate = Julio, NCF = "B0400000002", TipoBienesServicios = "02",
                    ServicesAmount = 1000m, TotalInvoicedAmount = 1000m, ITBISInvoiced = 180m, ExchangeRate = 1m },
            });
            var junio = new DateTime(2025, 6, 5);
            db.SaveFormato606Data(6, 2025, new List<QBBillQuery.BillInfo>
            {
                new QBBillQuery.BillInfo { TxnID = "C-3", TxnDate = junio, DocumentDate = junio, PaymentDate = junio, NCF = "B0100000003", TipoBienesServicios = "09",
                    GoodsAmount = 500m, TotalInvoicedAmount = 500m, ITBISInvoiced = 90m, ExchangeRate = 1m },
            });

            // Periods come back newest first, July before June.
            var periodos = db.GetFormato606Periodos();
            Assert.Equal(new[] { 7, 6 }, periodos.Select(p => p.Mes));
            var julio = periodos[0];
            // For July, services of 4,000 less the 1,000 credit note give 3,000, and billing is
            // 10,000 - 1,000 = 9,000. ITBIS is 1,800 - 180 = 1,620, and both documents are
            // counted.
            Assert.Equal((2, 6000m, 3000m, 9000m, 1620m), (julio.TotalDocumentos, julio.TotalBienes, julio.TotalServicios, julio.TotalFacturado, julio.TotalITBIS));
            // ITBIS is split by each bill's goods share: 1,800 x 6,000 / 10,000 = 1,080 goes to
            // goods. The remaining 720, less the credit note's 180, leaves 540 for services.
            Assert.Equal((1080m, 540m, 400m), (julio.TotalITBISBienes, julio.TotalITBISServicios, julio.TotalRetenciones));
            Assert.Equal(500m, periodos[1].TotalFacturado);
            // The goods share of the ITBIS is rounded to the cent: 100 x 1,000 / 1,500 gives 66.67.
            var mayo = new DateTime(2025, 5, 5);
            db.SaveFormato606Data(5, 2025, new List<QBBillQuery.BillInfo>
            {
                new QBBillQuery.BillInfo { TxnID = "C-4", TxnDate = mayo, DocumentDate = mayo, PaymentDate = mayo, NCF = "B0100000004", TipoBienesServicios = "09",
                    GoodsAmount = 1000m, ServicesAmount = 500m, TotalInvoicedAmount = 1500m, ITBISInvoiced = 100m, ExchangeRate = 1m },
            });
            var may = db.GetFormato606Periodos().Single(p => p.Mes == 5);
            // Both shares are rounded to the cent and still add up to the bill's 100 of ITBIS.
            Assert.Equal((66.67m, 33.33m), (may.TotalITBISBienes, may.TotalITBISServicios));

            var resumenes = db.GetFormato606Resumenes(7, 2025);
            Assert.Equal(new[] { ("B01", 1, 10000m), ("B04", 1, -1000m) },
                resumenes.TipoComprobante.Select(t => (t.Tipo, t.Cantidad, t.MontoLocal)));
            // The credit note has no payment method and is listed under purchase on credit.
            Assert.Equal(new[] { ("02 - CHEQUES/TRANSFERENCIAS/DEPOSITO", 10000m), ("04 - COMPRA A CREDITO", -1000m) },
                resumenes.TipoPago.Select(t => (t.MetodoPago, t.MontoLocal)));
            Assert.Equal(("02", 400m), resumenes.TipoRetencion.Select(t => (t.TipoRetencion, t.MontoRetenido)).Single());
            var gastos = resumenes.TipoBienesServicios.Where(x => x.TipoBienesServicios != "TOTAL" && x.TotalFacturado != 0);
            // Category labels are reduced to their two-digit code and ordered by it; the filter
            // above drops the TOTAL row and the categories with nothing billed.
            Assert.Equal(new[] { ("02", -1000m), ("09", 10000m) }, gastos.Select(x => (x.TipoBienesServicios, x.TotalFacturado)));
        }

        /// <summary>
        /// Two July sales: an invoice of 1,000 at a rate of 60, and a credit note (B04) of 5,000 in
        /// local currency.
        /// </summary>
        private static List<InvoiceInfo> Ventas() => new List<InvoiceInfo>
        {
            new InvoiceInfo { TxnID = "V-1", TxnDate = Julio, NCF = "B0100000001", Subtotal = 1000m, SalesTaxTotal = 180m, ExchangeRate = 60m,
                PaymentMethod = "Transferencia", Category = "Venta de bienes" },
            new InvoiceInfo { TxnID = "V-2", TxnDate = Julio, NCF = "B0400000001", Subtotal = 5000m, SalesTaxTotal = 900m, ExchangeRate = 1m,
                PaymentMethod = "Efectivo", Category = "Venta de bienes" },
        };

        [Fact]
        public void Dashboard607ChartsSavedPeriodsInLocalCurrencyWithCreditNotesSubtracted()
        {
            var db = TestDb.Create();
            db.SaveFormato607Data(7, 2025, Ventas());

            var julio = db.GetFormato607Periodos().Single();
            // Local amounts use each document's rate: 1,000 x 60 = 60,000, less 5,000, gives
            // 55,000. Taxes are 180 x 60 = 10,800, less 900, giving 9,900.
            Assert.Equal((7, 2025, 2, 55000m, 9900m), (julio.Mes, julio.Ano, julio.TotalDocumentos, julio.TotalVentasLocal, julio.TotalImpuestosLocal));
            // The average rate is 60 rather than 30.5, so the document at rate 1 does not enter
            // it.
            Assert.Equal(60m, db.GetFormato607Metricas(7, 2025, false).TasaCambioPromedio);
            // Month 0 with the flag set gives the same 60, because July is the only saved month of
            // 2025.
            Assert.Equal(60m, db.GetFormato607Metricas(0, 2025, true).TasaCambioPromedio);

            var resumenes = db.GetFormato607Resumenes(7, 2025);
            Assert.Equal(new[] { ("B01", 1, 60000m), ("B04", 1, -5000m) },
                resumenes.TipoComprobante.Select(t => (t.Tipo, t.Cantidad, t.MontoLocal)));
            // In these summaries the payment methods come in name order; GetTopByCategory below
            // returns the same pair with the largest amount first.
            Assert.Equal(new[] { ("Efectivo", -5000m), ("Transferencia", 60000m) }, resumenes.TipoPago.Select(t => (t.MetodoPago, t.MontoLocal)));
            Assert.Equal(("Venta de bienes", 2, 55000m), resumenes.TipoIngreso.Select(t => (t.TipoIngreso, t.Cantidad, t.MontoLocal)).Single());
        }

        [Fact]
        public void RegenerarDgiiRebuildsStoredSummariesFromSavedInvoices()
        {
            var db = TestDb.Create();
            db.SaveFormato607Data(7, 2025, Ventas());
            // With the voucher-type rows removed and the payment totals zeroed, the assertions
            // below can only pass if regeneration rebuilds both from the saved invoices.
            db.ExecuteNonQuery("DELETE FROM Formato607_ResumenTipoComprobante");
            db.ExecuteNonQuery("UPDATE Formato607_ResumenTipoPago SET MontoTotal = @0", 0);

            db.RegenerarResumenesFormato607ConClasificacionDGII();

            Assert.Equal(new[] { ("B01", 1, 60000m), ("B04", 1, -5000m) },
                db.GetTopByCategory(7, 2025, "comprobante").Select(t => (t.Nombre, t.Cantidad, t.Monto)));
            Assert.Equal(new[] { ("Transferencia", 60000m), ("Efectivo", -5000m) },
                db.GetTopByCategory(7, 2025, "pago").Select(t => (t.Nombre, t.Monto)));
        }
    }
}
