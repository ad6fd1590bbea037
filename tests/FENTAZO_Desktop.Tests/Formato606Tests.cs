/*
 * Exercises the 606 purchase paths beneath its windows: saving a month of bills, reading it back
 * and summarising it by goods-and-services type. It also covers importing a TXT file line by line
 * and keeping the mapping from account to payment method. Saved payment methods are normalised to
 * catalog labels, and an empty one becomes purchase on credit. Each test uses its own fresh
 * database or temporary file.
 */
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    /// <summary>
    /// The Formato 606 window and its configuration window, through the classes beneath them.
    /// </summary>
    public class Formato606Tests
    {
        private static readonly DateTime March5 = new DateTime(2024, 3, 5);

        /// <summary>
        /// B-1 is a paid service bill with ITBIS and ISR withheld. B-2 is an unpaid goods bill with
        /// no payment date or method and an amount with three decimals.
        /// </summary>
        private static List<QBBillQuery.BillInfo> Bills() => new List<QBBillQuery.BillInfo>
        {
            new QBBillQuery.BillInfo { TxnID = "B-1", TxnDate = March5, DocumentDate = March5, PaymentDate = new DateTime(2024, 3, 20),
                VendorTaxID = "101010101", VendorTaxIDType = "1", RefNumber = "B0100000001", TipoBienesServicios = "02 - GASTOS POR TRABAJOS, SUMINISTROS Y SERVICIOS",
                BienServicio = "Servicio", ServicesAmount = 1000m, TotalInvoicedAmount = 1000m, ITBISInvoiced = 180m, ITBISRetained = 54m,
                ISRRetentionType = "02 - HONORARIOS POR SERVICIOS INDEPENDIENTES", ISRRetentionAmount = 100m, PaymentMethod = "02", ExchangeRate = 1m },
            new QBBillQuery.BillInfo { TxnID = "B-2", TxnDate = March5, DocumentDate = March5, PaymentDate = DateTime.MinValue,
                VendorTaxID = "00112345678", VendorTaxIDType = "2", RefNumber = "B0100000002", TipoBienesServicios = "09",
                BienServicio = "Bien", GoodsAmount = 500.555m, TotalInvoicedAmount = 500.555m, ITBISInvoiced = 90.10m, ITBISProportional = 90.10m, PaymentMethod = "", ExchangeRate = 1m },
        };

        [Fact]
        public void SavedPeriodLoadsBackReplacesOnResaveAndSummarisesByType()
        {
            var db = TestDb.Create();
            db.SaveFormato606Data(3, 2024, Bills());
            // Saving the same month twice replaces the first save, so two bills come back rather
            // than four.
            db.SaveFormato606Data(3, 2024, Bills());

            var loaded = db.GetFormato606Facturas(3, 2024);
            Assert.True(db.PeriodoExists606(3, 2024));
            Assert.Equal(new[] { "B-1", "B-2" }, loaded.Select(b => b.TxnID).OrderBy(x => x));
            var b1 = loaded.Single(b => b.TxnID == "B-1");
            // The stored code 02 reads back as the catalog's cheque, transfer or deposit label.
            Assert.Equal((1000m, 54m, new DateTime(2024, 3, 20), PaymentMethod606Catalog.ChequeTransferenciaDeposito),
                (b1.ServicesAmount, b1.ITBISRetained, b1.PaymentDate, b1.PaymentMethod));
            Assert.Equal(PaymentMethod606Catalog.CompraCredito, loaded.Single(b => b.TxnID == "B-2").PaymentMethod);

            var report = db.GetFormato606ReporteTipoBienesServicios(3, 2024, incluirSinMovimiento: false, includeTotalRow: true, includeTaxApportionment: true);
            // Long category labels are reduced to their code, and the TOTAL row comes last.
            Assert.Equal(new[] { "02", "09", "TOTAL" }, report.Select(r => r.TipoBienesServicios));
            // The total keeps all three decimals: 1,000 + 500.555 = 1,500.555, and ITBIS is 180 +
            // 90.10 = 270.10.
            Assert.Equal((1500.555m, 270.10m, 90.10m), (report.Last().TotalFacturado, report.Last().TotalITBIS, report.Last().TotalITBISProporcional));
            // Building the summary from the loaded bills gives the same totals per type as the
            // stored report.
            Assert.Equal(report.Take(2).Select(r => r.TotalFacturado),
                db.BuildResumenTipoBienesServiciosFromCompras(loaded).Where(r => r.TotalFacturado != 0m).Select(r => r.TotalFacturado));
            // An empty list is refused with a plain Exception.
            Assert.Throws<Exception>(() => db.SaveFormato606Data(4, 2024, new List<QBBillQuery.BillInfo>()));
        }

        [Fact]
        public void TxtImportKeepsTheGoodRowsAndReportsTheBadLine()
        {
            string file = Path.Combine(Path.GetTempPath(), "606_" + Guid.NewGuid().ToString("N") + ".TXT");
            // The writer adds a UTF-8 byte order mark, so the parser must still read the header
            // line.
            File.WriteAllLines(file, new[]
            {
                "606|131246796|202403|3",
                "101010101|1|02|B0100000001||20240305|20240320|1000|0|1000|180|54|0|0|126|0|02|100|0|0|0|0|02",
                "10101|1|02|B0100000002||20240305||1000|0|1000|180|0|0|0|180|0|||0|0|0|0|04",
                "00112345678|2|09|B0100000003||20240306||0|500.55|500.55|90.1|0|0|0|90.1|0|||0|0|0|0|04",
            }, new System.Text.UTF8Encoding(true));

            var result = Formato606TxtImport.ParseFile(file);
            File.Delete(file);

            // One bad line makes the result invalid, but the good rows are still kept.
            Assert.False(result.IsValid);
            Assert.Equal(new[] { "B0100000001", "B0100000003" }, result.Rows.Select(r => r.Ncf));
            Assert.Equal(new[] { "Línea 3: RNC/cédula del proveedor inválido (10101)." }, result.Errors);
            // Only the kept rows are totalled: 1,000 + 500.55.
            Assert.Equal(1500.55m, result.TotalInvoiced);
        }

        [Fact]
        public void PaymentMethodConfigurationIsSavedAndReadBack()
        {
            var db = TestDb.Create();
            db.SavePaymentMethod606AccountMapping(new PaymentMethod606AccountMapping { AccountListID = "A-BPD", AccountName = "Banco Popular", DgiiPaymentLabel = "01" });
            // The second save for A-BPD replaces the first, and its long accented label becomes
            // code 02 with the catalog label.
            db.SavePaymentMethod606AccountMapping(new PaymentMethod606AccountMapping { AccountListID = "A-BPD", AccountName = "Banco Popular", DgiiPaymentLabel = "02 - CHEQUE/TRANSFERENCIA/DEPÓSITO" });
            // An unknown label falls back to code 04, purchase on credit.
            db.SavePaymentMethod606AccountMapping(new PaymentMethod606AccountMapping { AccountListID = "A-TC", AccountName = "Tarjeta", DgiiPaymentLabel = "no existe" });
            var mappings = db.GetPaymentMethod606AccountMappings();
            Assert.Equal(new[] { ("A-BPD", "02", PaymentMethod606Catalog.ChequeTransferenciaDeposito), ("A-TC", "04", PaymentMethod606Catalog.CompraCredito) },
                mappings.Select(m => (m.AccountListID, m.DgiiPaymentCode, m.DgiiPaymentLabel)));
            // A mapping with no account ID is refused.
            Assert.Throws<ArgumentException>(() => db.SavePaymentMethod606AccountMapping(new PaymentMethod606AccountMapping { AccountName = "Sin cuenta" }));
        }
    }
}
