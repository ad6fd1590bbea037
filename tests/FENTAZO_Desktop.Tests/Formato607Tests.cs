/*
 * Saves a month of 607 sales through DatabaseManager and reads back the invoices, summaries and
 * metrics. It then shows that a failing save leaves the stored month as it was. The second test
 * keeps templates with their voucher types, and the mapping of payment methods to 607 categories,
 * in the way the template window writes them. Credit memos count as documents, but their amounts
 * are subtracted.
 */
using FENTAZO_Desktop;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    /// <summary>
    /// Formato 607 (InvoiceQueryWindow): the month saved and read back through DatabaseManager, and
    /// the template and payment-method mappings TemplateQueryWindow keeps for it.
    /// </summary>
    public class Formato607Tests
    {
        private const string Operaciones = "01 - Ingresos por Operaciones (No Financieros)";

        [Fact]
        public void SavedMonthReadsBackWithSummariesAndMetrics_AndARejectedSaveKeepsIt()
        {
            var db = TestDb.Create();
            var julio = new DateTime(2025, 7, 10);
            // An invoice of 1,000 plus 180 ITBIS, 54 of it withheld, and a credit memo of 200 plus
            // 36 against that invoice.
            db.SaveFormato607Data(7, 2025, new List<InvoiceInfo>
            {
                new InvoiceInfo { TxnID = "I-1", RefNumber = "123", NCF = "E310000000123", TxnDate = julio, CustomerAccountNo = "131234567", Tipo = 1,
                    DocumentType = "Invoice", Subtotal = 1000m, SalesTaxTotal = 180m, TotalAmount = 1180m, CashAmount = 1180m, PaymentMethod = "Efectivo",
                    Category = Operaciones, ITBISRetenidoTerceros = 54m, RetentionAmount = 54m, RetentionDate = new DateTime(2025, 7, 20), Status = "Pagada" },
                // A credit memo whose template has no mapping keeps an empty NCF: its type alone makes it subtract.
                new InvoiceInfo { TxnID = "CM-1", ModifiedNCF = "E310000000123", TxnDate = julio.AddDays(1), DocumentType = "CreditMemo",
                    Subtotal = 200m, SalesTaxTotal = 36m, TotalAmount = 236m, PaymentMethod = "Efectivo", Category = Operaciones, Status = "Aplicada" },
            });

            var facturas = db.GetFormato607Facturas(7, 2025);
            Assert.Equal(new[] { "I-1", "CM-1" }, facturas.Select(f => f.TxnID));
            var factura = facturas[0];
            Assert.Equal(("E310000000123", 1, 54m, new DateTime(2025, 7, 20), "Pagada"),
                (factura.NCF, factura.Tipo, factura.ITBISRetenidoTerceros, factura.RetentionDate.Value, factura.Status));
            // The credit memo keeps the NCF it modifies and has no retention date.
            Assert.Equal(("CreditMemo", "E310000000123", (DateTime?)null), (facturas[1].DocumentType, facturas[1].ModifiedNCF, facturas[1].RetentionDate));

            var resumenes = db.GetFormato607Resumenes(7, 2025);
            // Only the E31 invoice is listed by voucher type; the credit memo, which has no NCF,
            // adds no row here.
            Assert.Equal(("E31", "Factura de crédito Fiscal (e-CF)", 1, 1000m),
                resumenes.TipoComprobante.Select(t => (t.Tipo, t.Descripcion, t.Cantidad, t.MontoLocal)).Single());
            // Both documents fall under one income type: 1,000 - 200 = 800.
            Assert.Equal((Operaciones, 2, 800m), resumenes.TipoIngreso.Select(t => (t.TipoIngreso, t.Cantidad, t.MontoLocal)).Single());
            var metricas = db.GetFormato607Metricas(7, 2025, false);
            // Taxes are 180 - 36 = 144, and the average 800 / 2 = 400 counts the credit memo as a
            // document.
            Assert.Equal((2, 800m, 144m, 400m), (metricas.TotalDocumentos, metricas.TotalVentasLocal, metricas.TotalImpuestos, metricas.PromedioDocumento));

            // A row without TxnID fails the insert: the whole save rolls back, the saved month included.
            Assert.Throws<Exception>(() => db.SaveFormato607Data(7, 2025, new List<InvoiceInfo> { new InvoiceInfo { TxnID = null, TxnDate = julio } }));
            // An empty list is refused as well.
            Assert.Throws<Exception>(() => db.SaveFormato607Data(7, 2025, new List<InvoiceInfo>()));
            // After both failures the month still holds its two saved rows.
            Assert.Equal(new[] { "I-1", "CM-1" }, db.GetFormato607Facturas(7, 2025).Select(f => f.TxnID));
            Assert.True(db.PeriodoExists(7, 2025));
        }

        [Fact]
        public void TemplateAndPaymentMethodMappingsAreSavedAndReadBack()
        {
            var db = TestDb.Create();
            // The invoice template is saved with no voucher type.
            db.SaveTemplates(new List<TemplateInfo>
            {
                new TemplateInfo { ListID = "T-FAC", Name = "Factura fiscal", Type = "Invoice" },
                new TemplateInfo { ListID = "T-NC", Name = "Nota de credito", Type = "CreditMemo", ComprobanteType = "Nota de Crédito" },
            });
            // TemplateQueryWindow writes both types on each choice, clearing the other one.
            db.UpdateTipoComprobanteE("T-NC", "E34 – Nota de Crédito Electrónica");
            db.UpdateTipoComprobante607("T-NC", "");

            // The invoice template's 607 type reads back as B01 although none was saved. The
            // credit note's 607 type is now empty and its electronic type is kept.
            Assert.Equal(new[] { ("T-FAC", "B01", ""), ("T-NC", "", "E34 – Nota de Crédito Electrónica") },
                db.LoadAllTemplates().Select(t => (t.ListID, t.TipoComprobante607, t.TipoComprobanteE)));
            // Updating a template that does not exist throws.
            Assert.Throws<Exception>(() => db.UpdateTipoComprobante607("NO-EXISTE", "B02 – Factura de Consumo"));

            db.SavePaymentMethodMapping(new PaymentMethodMapping { QBPaymentMethodListID = "PM-1", QBPaymentMethodName = "Transferencia", Formato607Category = "01 - Efectivo" });
            // Saving again for PM-1 replaces its category instead of adding a second row.
            db.SavePaymentMethodMapping(new PaymentMethodMapping { QBPaymentMethodListID = "PM-1", QBPaymentMethodName = "Transferencia", Formato607Category = "02 - Cheque/Transferencia/Depósito" });

            Assert.Equal(("PM-1", "02 - Cheque/Transferencia/Depósito"), db.GetPaymentMethodMappings().Select(m => (m.QBPaymentMethodListID, m.Formato607Category)).Single());
            Assert.Equal("Transferencia", db.GetPaymentMethodMappingByListID("PM-1").QBPaymentMethodName);
            // An unknown ListID gives null rather than an exception.
            Assert.Null(db.GetPaymentMethodMappingByListID("PM-X"));
        }
    }
}
