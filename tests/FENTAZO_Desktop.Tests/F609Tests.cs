/*
 * Builds Formato 609, the return of payments to foreign vendors, both from a company given as XML
 * and from payment sources built by hand. Data flows from the foreign-payment query into
 * F609Builder, which needs the vendor configuration and the ISR account keys held by F609Store.
 * The builder produces records that are saved per period, read back and written as TXT by F609Txt.
 * Builder errors either flag a single record or block the whole export, and a blocked result
 * cannot be written.
 */
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using Xunit;

/// <summary>
/// Formato 609 over the QuickBooks stand-in: a June bill of a foreign vendor (US$1,000 at 60, US$270
/// withheld on the ISR account) paid on 8 July, and a July check to a local vendor.
/// </summary>
[Collection("QuickBooks stand-in")]
public sealed class F609Tests : QuickBooksCompanyTest
{
    /// <summary>
    /// The foreign bill is 1,000 of software less 270 withheld on the ISR account, leaving the 730
    /// due that the July payment settles. The local check has no ISR line.
    /// </summary>
    private const string Company = """
        <Company>
          <VendorRet><ListID>V-LOC</ListID><Name>Papeleria Central</Name><IsActive>true</IsActive></VendorRet>
          <VendorRet><ListID>V-EXT</ListID><Name>Nube Cía.</Name><IsActive>true</IsActive><VendorAddress><Country>USA</Country></VendorAddress></VendorRet>
          <BillRet><TxnID>B-EXT</TxnID><TxnDate>2025-06-28</TxnDate><VendorRef><ListID>V-EXT</ListID><FullName>Nube Cía.</FullName></VendorRef><RefNumber>INV-2025/77</RefNumber><AmountDue>730.00</AmountDue><CurrencyRef><FullName>US Dollar</FullName></CurrencyRef><ExchangeRate>60</ExchangeRate>
            <ExpenseLineRet><AccountRef><ListID>A-SW</ListID><FullName>Licencias</FullName></AccountRef><Amount>1000.00</Amount></ExpenseLineRet>
            <ExpenseLineRet><AccountRef><ListID>A-ISR</ListID><FullName>ISR exterior</FullName></AccountRef><Amount>-270.00</Amount></ExpenseLineRet></BillRet>
          <BillPaymentCheckRet><TxnID>P-1</TxnID><TxnDate>2025-07-08</TxnDate><PayeeEntityRef><ListID>V-EXT</ListID></PayeeEntityRef>
            <AppliedToTxnRet><TxnID>B-EXT</TxnID><TxnType>Bill</TxnType><PaymentAmount>730.00</PaymentAmount></AppliedToTxnRet></BillPaymentCheckRet>
          <CheckRet><TxnID>C-LOC</TxnID><TxnDate>2025-07-09</TxnDate><PayeeEntityRef><ListID>V-LOC</ListID></PayeeEntityRef><Amount>500.00</Amount>
            <ExpenseLineRet><AccountRef><ListID>A-SW</ListID></AccountRef><Amount>500.00</Amount></ExpenseLineRet></CheckRet>
        </Company>
        """;

    /// <summary>
    /// The base class loads this XML as the company that qb queries.
    /// </summary>
    public F609Tests() : base(Company) { }

    private static F609VendorConfig Foreign(string taxId, string country) => new F609VendorConfig
    {
        VendorListID = "V-EXT", VendorName = "Nube Cía.", IsForeign = true, TaxId = taxId, CountryCode = country, DetailCode = 82
    };

    [Fact]
    public void Foreign_payments_from_QuickBooks_are_built_saved_and_written_as_txt()
    {
        // The local vendor gets no hint, and the vendor whose address has a country gets one, in
        // that order.
        var query = new QBForeignPaymentQuery(qb);
        // Proveedores609Window: what QuickBooks hints, then the vendor and ISR account set-up.
        Assert.Equal(new[] { null, "País en QuickBooks: USA" }, query.QueryVendors().Select(v => v.ForeignHint));
        var store = new F609Store(TestDb.Create());
        store.SaveVendors(new[] { Foreign("98-7654321", "US") }, "tester");
        store.SaveIsrAccounts(new Dictionary<string, string> { ["A-ISR"] = "ISR exterior" });

        // Formato609Window: Consultar QuickBooks, Guardar, Generar TXT.
        var vendors = store.LoadVendors();
        // Only July payments of configured vendors are requested, and the company RNC is passed
        // with dashes.
        var built = F609Builder.Build(2025, 7, "1-01-12345-1", query.QueryPayments(2025, 7, vendors.Keys), vendors, store.IsrAccountKeys());
        Assert.True(built.CanExport, string.Join(" ", built.BlockingErrors));
        // Amounts are converted at the bill's rate of 60: 1,000 x 60 = 60,000 invoiced and 270 x
        // 60 = 16,200 withheld, which is the 27 % rate.
        var record = Assert.Single(built.Records);
        // Software (detail 82) suggests box 23, which exists only from July 2026: remittances (10) at 27 %.
        Assert.Equal((8, 10, 0.27m, 60000m, 16200m), (record.ServiceCode, record.Ir17Box, record.Rate, record.InvoicedAmount, record.IsrWithheld));

        store.SavePeriod(built, "tester");
        // The saved records rebuild the period, this time with the RNC already given without
        // dashes.
        var saved = F609Builder.FromRecords(2025, 7, "101123451", store.LoadRecords(7, 2025));
        Assert.Equal("DGII_F_609_101123451_202507.txt", F609Txt.FileName(saved));
        // The TXT holds a header with the RNC, period and record count, then one pipe-separated
        // line per record, joined by CRLF. The vendor name loses its accent and period, and the
        // tax ID and reference lose their punctuation.
        Assert.Equal("609|101123451|202507|1\r\nNube Cia|2|987654321|US|8|82|0|INV202577|20250628|60000.00|20250708|60000.00|16200.00",
            F609Txt.Build(saved));
        // Marking the TXT as generated stamps TxtAt on the period.
        store.MarkTxtGenerated(7, 2025);
        var period = store.LoadPeriodInfo(7, 2025);
        Assert.Equal((1, 16200m, 0), (period.Records, period.TotalIsr, period.Errors));
        Assert.NotNull(period.TxtAt);
    }

    [Fact]
    public void Guide_compares_the_609_isr_with_the_ir17_foreign_payment_boxes_of_the_month()
    {
        var db = TestDb.Create();
        var store = new F609Store(db);
        // A check with no exchange rate, so the 270 withheld enters the period unchanged.
        var payment = new F609Source
        {
            TxnType = "Check", TxnID = "C-1", VendorListID = "V-EXT", DocumentDate = new DateTime(2025, 7, 8), PaymentDate = new DateTime(2025, 7, 8),
            Lines = { new F609SourceLine { AccountListID = "A-SW", Amount = 1000m }, new F609SourceLine { AccountListID = "A-ISR", Amount = -270m } }
        };
        store.SavePeriod(F609Builder.Build(2025, 7, "1-01-12345-1", new[] { payment },
            new Dictionary<string, F609VendorConfig> { ["V-EXT"] = Foreign("98-7654321", "US") }, new[] { "A-ISR" }), "tester");
        // The IR-17 draft of July 2025 (before the 2026 rule set): its boxes 22-24 are summary lines.
        FiscalDeclarationService.Generate(db, string.Empty, 7, 2025, FiscalFormCodes.IR17);

        // The guide data reads the IR-17 draft that was just generated in the same database.
        var facts = F609GuideData.Load(db, 7, 2025);

        Assert.Equal(270m, store.LoadPeriodInfo(7, 2025).TotalIsr);
        // Both sides agree at 270, the two figures the guide compares.
        Assert.Equal(270m, facts.Ir17ForeignIsr);
    }

    [Fact]
    public void Incomplete_vendor_or_bad_company_rnc_block_the_txt()
    {
        // A blank tax ID and an unknown country code make the vendor incomplete.
        var vendors = new Dictionary<string, F609VendorConfig> { ["V-EXT"] = Foreign(" ", "XX") };
        var payment = new F609Source
        {
            TxnType = "Check", TxnID = "C-1", VendorListID = "V-EXT", DocumentDate = new DateTime(2025, 7, 8), PaymentDate = new DateTime(2025, 7, 8),
            Lines = { new F609SourceLine { AccountListID = "A-SW", Amount = 100m } }
        };
        // No name (neither legal nor in QuickBooks), no tax ID, an unknown country, and an RNC whose check digit fails.
        var result = F609Builder.Build(2025, 7, "101123456", new[] { payment }, vendors, new List<string>());

        // The company RNC's failed check is a blocking error for the whole period, kept apart from
        // the record's own errors.
        Assert.Contains(result.BlockingErrors, e => e.StartsWith("El RNC o la cédula de la empresa"));
        // Record errors begin with their rule number, so only the first two characters are
        // compared.
        Assert.Equal(new[] { "1.", "3.", "4." }, result.Records.Single().Errors.Select(e => e[..2]));
        // Writing a result that has blocking errors throws.
        Assert.Throws<InvalidOperationException>(() => F609Txt.Build(result));
    }
}
