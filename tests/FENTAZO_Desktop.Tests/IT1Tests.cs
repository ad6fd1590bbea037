/*
 * Checks the IT-1 built from one saved month of 606 and 607. The tests cover the draft with stored
 * adjustments and its Excel export, the blocking of an adjustment without a reason, and the older
 * summary path with its Excel and CSV output. FiscalData writes that month into a new test
 * database in the same shape the format windows save it, and the other fiscal tests reuse it.
 */
using FENTAZO_Desktop;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    public class IT1Tests
    {
        [Fact]
        public void It1FromSaved606And607WithAnAdjustment()
        {
            var db = FiscalData.SavedMonth(7, 2025);
            new FiscalLedgerStore(db, string.Empty).ReplaceAdjustments(7, 2025, new[] { "IT1" },
                new[] { new FiscalAdjustment { FormCode = "IT1", BoxCode = "29", Amount = 300m, Reason = "Saldo de junio" } });

            DeclarationDraft draft = FiscalDeclarationService.Generate(db, string.Empty, 7, 2025, FiscalFormCodes.IT1);

            Assert.True(draft.CanExport, string.Join(" ", draft.BlockingErrors));
            // Box 11 is the 607 subtotal and box 16 its 1,800 ITBIS. Box 25 is the 900 ITBIS
            // advanced on bill P-1, since P-2 has no ITBIS.
            Assert.Equal(10000m, draft.Amount("IT1", "11"));
            Assert.Equal(1800m, draft.Amount("IT1", "16"));
            Assert.Equal(900m, draft.Amount("IT1", "25"));
            // 1,800 collected - 900 paid - 300 previous balance.
            Assert.Equal(600m, draft.Amount("IT1", "33"));
            // Generate stores a run, so July has a run date afterwards.
            Assert.NotNull(new FiscalLedgerStore(db, string.Empty).LoadLatestRunDate("IT1", 7, 2025));
            string xlsx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            FiscalDeclarationService.ExportExcel(draft, xlsx);
            Assert.True(new FileInfo(xlsx).Length > 0);
        }

        [Fact]
        public void AdjustmentWithoutReasonBlocksTheDraft()
        {
            var db = FiscalData.SavedMonth(7, 2025);
            new FiscalLedgerStore(db, string.Empty).ReplaceAdjustments(7, 2025, new[] { "IT1" },
                new[] { new FiscalAdjustment { FormCode = "IT1", BoxCode = "29", Amount = 300m, Reason = " " } });

            DeclarationDraft draft = FiscalDeclarationService.Preview(db, string.Empty, 7, 2025, FiscalFormCodes.IT1);

            Assert.False(draft.CanExport);
            // Box 33 stays at 1,800 - 900, which shows the rejected adjustment is left out of the
            // total.
            Assert.Equal(900m, draft.Amount("IT1", "33"));
        }
    }

    public class IT1SummaryWindowTests
    {
        [Fact]
        public void OlderIt1SummaryFromSavedMonthIsExported()
        {
            var db = FiscalData.SavedMonth(7, 2025);

            IT1SummaryResponse summary = db.GenerateIT1Summary(7, 2025);

            Assert.Equal(3, summary.Count);
            Assert.Equal(10000m, summary.Header.Single(l => l.Name == "TIPO B - Comprobantes Físicos").Value);
            // S-1's whole 11,800 was paid in cash, so all of it lands on the 01-Efectivo line.
            Assert.Equal(11800m, summary.Collection1.Single(l => l.Name == "01-Efectivo").Value);
            Assert.Empty(ExportHelperIT1.ValidateIT1SummaryData(summary));
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            ExportHelperIT1.ExportIT1ToExcel(summary, file);
            // The export also writes a CSV with the same name next to the workbook.
            string csv = File.ReadAllText(Path.ChangeExtension(file, ".csv"));
            // The amount is printed with the current culture's decimal separator, so the expected
            // text is built from it.
            Assert.Contains("01-Efectivo,11800" + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "00", csv);
        }
    }

    /// <summary>A tenant database with one month of saved 607 and 606, as the format windows save them.</summary>
    internal static class FiscalData
    {
        public static DatabaseManager SavedMonth(int month, int year)
        {
            var db = TestDb.Create();
            // Every document falls on the 10th of the requested month, so all of them belong to
            // the saved period.
            var date = new DateTime(year, month, 10);
            db.SaveFormato607Data(month, year, new List<InvoiceInfo>
            {
                new InvoiceInfo { TxnID = "S-1", TxnDate = date, NCF = "B0100000001", CustomerFullName = "Cliente SRL", CustomerAccountNo = "101000011",
                    DocumentType = "Invoice", Subtotal = 10000m, SalesTaxTotal = 1800m, TotalAmount = 11800m, CashAmount = 11800m, Tipo = 1 }
            });
            db.SaveFormato606Data(month, year, new List<QBBillQuery.BillInfo>
            {
                Bill("P-1", date, "B0100000050", "Suplidor SRL", 5000m, 0m, 900m, null, 0m),
                Bill("P-2", date, "B0100000051", "Abogado", 0m, 10000m, 0m, "02 - HONORARIOS POR SERVICIOS INDEPENDIENTES", 1000m),
            });
            return db;
        }

        private static QBBillQuery.BillInfo Bill(string id, DateTime date, string ncf, string vendor, decimal goods, decimal services,
            decimal itbis, string isrType, decimal isr)
        {
            // The invoiced total is goods plus services, the advanced ITBIS equals the invoiced
            // ITBIS, and the exchange rate is 1.
            return new QBBillQuery.BillInfo
            {
                TxnID = id, TxnDate = date, DocumentDate = date, PaymentDate = date, DocumentType = "Bill", NCF = ncf,
                VendorFullName = vendor, VendorTaxID = "131000012", GoodsAmount = goods, ServicesAmount = services,
                TotalInvoicedAmount = goods + services, ITBISInvoiced = itbis, ITBISAdvance = itbis, ISRRetentionType = isrType, ISRRetentionAmount = isr,
                ExchangeRate = 1m, PaymentMethod = "01 - EFECTIVO"
            };
        }
    }
}
