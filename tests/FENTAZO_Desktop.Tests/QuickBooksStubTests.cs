/*
 * These xUnit facts run the desktop's QuickBooks readers against one company document written as
 * XML. The base class writes Company to a new temp file per test, names it in QB_STUB_COMPANY_FILE
 * and connects qb, so every test body starts connected to the same data; Dispose disconnects and
 * deletes the file. Each fact hands qb to one reader and checks what comes back against the
 * records below. The readers are the bill, payment, check and vendor queries, the report importer,
 * the projection reader and the bank-file bill source.
 */
using FENTAZO_Desktop;
using FENTAZO_Desktop.Bank.Bpd;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using FENTAZO_Desktop.Services.Projection;
using Xunit;

/// <summary>
/// The jobs that read QuickBooks, run against the request-processor stand-in (stubs/QBXMLRP2Stub)
/// on a company file each test writes: QBSDKManager creates the stand-in because no ProgID resolves
/// here and QB_STUB_COMPANY_FILE names that file.
/// </summary>
[Collection("QuickBooks stand-in")]
public sealed class QuickBooksStubTests : QuickBooksCompanyTest
{
    /// <summary>
    /// Records are picked so each test has hits and misses: an inactive bank account next to the
    /// active one, and a vendor abroad in dollars beside a local one. There are March bills with
    /// their vendor credit and payments, and April and May records outside March. There is one
    /// unpaid and one paid invoice, and trial balance and profit and loss reports whose totals the
    /// importer test checks.
    /// </summary>
    private const string Company = """
        <Company>
          <CompanyRet><CompanyName>Comercial Demo SRL</CompanyName></CompanyRet>
          <AccountRet><ListID>A-BPD</ListID><Name>Banco Popular</Name><FullName>Banco Popular</FullName><IsActive>true</IsActive><AccountType>Bank</AccountType><AccountNumber>1010</AccountNumber><TotalBalance>150000.00</TotalBalance></AccountRet>
          <AccountRet><ListID>A-OLD</ListID><Name>Banco Cerrado</Name><FullName>Banco Cerrado</FullName><IsActive>false</IsActive><AccountType>Bank</AccountType><AccountNumber>1020</AccountNumber><TotalBalance>999.00</TotalBalance></AccountRet>
          <AccountRet><ListID>A-HON</ListID><Name>Honorarios profesionales</Name><FullName>Honorarios profesionales</FullName><IsActive>true</IsActive><AccountType>Expense</AccountType><AccountNumber>6100</AccountNumber></AccountRet>
          <AccountRet><ListID>A-CAP</ListID><Name>Capital</Name><FullName>Capital</FullName><IsActive>true</IsActive><AccountType>Equity</AccountType><AccountNumber>3000</AccountNumber></AccountRet>
          <AccountRet><ListID>A-VEN</ListID><Name>Ventas</Name><FullName>Ventas</FullName><IsActive>true</IsActive><AccountType>Income</AccountType><AccountNumber>4000</AccountNumber></AccountRet>
          <VendorRet><ListID>V-LOC</ListID><Name>Papeleria Central</Name><IsActive>true</IsActive><AccountNumber>101010101</AccountNumber></VendorRet>
          <VendorRet><ListID>V-EXT</ListID><Name>Cloud Services Inc</Name><IsActive>true</IsActive><VendorAddress><Country>USA</Country></VendorAddress><CurrencyRef><FullName>US Dollar</FullName></CurrencyRef></VendorRet>
          <ItemServiceRet><ListID>I-ASE</ListID><FullName>Asesoria</FullName><IsActive>true</IsActive><SalesOrPurchase><AccountRef><FullName>Honorarios profesionales</FullName></AccountRef></SalesOrPurchase></ItemServiceRet>
          <BillRet><TxnID>B-1</TxnID><TxnDate>2024-03-05</TxnDate><VendorRef><ListID>V-LOC</ListID><FullName>Papeleria Central</FullName></VendorRef><RefNumber>B0100000001</RefNumber><DueDate>2024-04-04</DueDate><AmountDue>1180.00</AmountDue><Memo>Asesoria marzo</Memo><IsPaid>false</IsPaid>
            <ItemLineRet><ItemRef><ListID>I-ASE</ListID><FullName>Asesoria</FullName></ItemRef><Amount>1180.00</Amount></ItemLineRet></BillRet>
          <BillRet><TxnID>B-EXT</TxnID><TxnDate>2024-03-10</TxnDate><VendorRef><ListID>V-EXT</ListID><FullName>Cloud Services Inc</FullName></VendorRef><RefNumber>INV-77</RefNumber><DueDate>2024-03-10</DueDate><AmountDue>2000.00</AmountDue><ExchangeRate>1</ExchangeRate><IsPaid>true</IsPaid>
            <ExpenseLineRet><AccountRef><ListID>A-HON</ListID><FullName>Honorarios profesionales</FullName></AccountRef><Amount>2000.00</Amount></ExpenseLineRet></BillRet>
          <BillRet><TxnID>B-MAY-1</TxnID><TxnDate>2024-05-02</TxnDate><VendorRef><ListID>V-LOC</ListID><FullName>Papeleria Central</FullName></VendorRef><DueDate>2024-05-20</DueDate><AmountDue>100.00</AmountDue><IsPaid>false</IsPaid></BillRet>
          <BillRet><TxnID>B-MAY-2</TxnID><TxnDate>2024-05-03</TxnDate><VendorRef><ListID>V-LOC</ListID><FullName>Papeleria Central</FullName></VendorRef><DueDate>2024-05-20</DueDate><AmountDue>200.00</AmountDue><IsPaid>false</IsPaid></BillRet>
          <BillRet><TxnID>B-APR</TxnID><TxnDate>2024-04-02</TxnDate><VendorRef><ListID>V-LOC</ListID><FullName>Papeleria Central</FullName></VendorRef><RefNumber>B0100000009</RefNumber><AmountDue>300.00</AmountDue><ExchangeRate>1</ExchangeRate><IsPaid>false</IsPaid></BillRet>
          <VendorCreditRet><TxnID>VC-1</TxnID><TxnDate>2024-03-05</TxnDate><VendorRef><ListID>V-LOC</ListID><FullName>Papeleria Central</FullName></VendorRef><RefNumber>B0400000001</RefNumber><AmountDue>-100.00</AmountDue><Memo>B0100000001</Memo></VendorCreditRet>
          <BillPaymentCheckRet><TxnID>P-1</TxnID><TxnDate>2024-03-20</TxnDate><PayeeEntityRef><ListID>V-LOC</ListID><FullName>Papeleria Central</FullName></PayeeEntityRef><BankAccountRef><ListID>A-BPD</ListID><FullName>Banco Popular</FullName></BankAccountRef><TotalAmount>500.00</TotalAmount><RefNumber>2001</RefNumber>
            <AppliedToTxnRet><TxnID>B-1</TxnID><TxnType>Bill</TxnType><PaymentAmount>500.00</PaymentAmount></AppliedToTxnRet></BillPaymentCheckRet>
          <BillPaymentCreditCardRet><TxnID>P-2</TxnID><TxnDate>2024-03-25</TxnDate><PayeeEntityRef><ListID>V-EXT</ListID><FullName>Cloud Services Inc</FullName></PayeeEntityRef><CreditCardAccountRef><ListID>A-TC</ListID><FullName>Tarjeta</FullName></CreditCardAccountRef><TotalAmount>2000.00</TotalAmount>
            <AppliedToTxnRet><TxnID>B-EXT</TxnID><TxnType>Bill</TxnType><PaymentAmount>2000.00</PaymentAmount></AppliedToTxnRet></BillPaymentCreditCardRet>
          <CheckRet><TxnID>C-1</TxnID><TxnDate>2024-03-05</TxnDate><AccountRef><ListID>A-BPD</ListID><FullName>Banco Popular</FullName></AccountRef><PayeeEntityRef><ListID>V-LOC</ListID><FullName>Papeleria Central</FullName></PayeeEntityRef><RefNumber>2000</RefNumber><Amount>250.00</Amount></CheckRet>
          <CheckRet><TxnID>C-APR</TxnID><TxnDate>2024-04-05</TxnDate><AccountRef><ListID>A-BPD</ListID></AccountRef><RefNumber>2002</RefNumber><Amount>75.00</Amount></CheckRet>
          <InvoiceRet><TxnID>F-1</TxnID><TxnDate>2024-03-01</TxnDate><CustomerRef><FullName>Cliente Uno</FullName></CustomerRef><RefNumber>F-100</RefNumber><DueDate>2024-03-31</DueDate><BalanceRemaining>5000.00</BalanceRemaining><IsPaid>false</IsPaid></InvoiceRet>
          <InvoiceRet><TxnID>F-2</TxnID><TxnDate>2024-03-02</TxnDate><CustomerRef><FullName>Cliente Uno</FullName></CustomerRef><RefNumber>F-101</RefNumber><DueDate>2024-04-01</DueDate><BalanceRemaining>800.00</BalanceRemaining><IsPaid>true</IsPaid></InvoiceRet>
          <ReportRet reportType="TrialBalance"><ReportBasis>Accrual</ReportBasis><ColDesc colID="1"><ColType>Account</ColType></ColDesc><ColDesc colID="2"><ColType>Debit</ColType></ColDesc><ColDesc colID="3"><ColType>Credit</ColType></ColDesc>
            <ReportData><DataRow><RowData rowType="account" value="Banco Popular"/><ColData colID="2" value="150000.00"/></DataRow><DataRow><RowData rowType="account" value="Honorarios profesionales"/><ColData colID="2" value="3180.00"/></DataRow>
              <DataRow><RowData rowType="account" value="Capital"/><ColData colID="3" value="100000.00"/></DataRow><DataRow><RowData rowType="account" value="Ventas"/><ColData colID="3" value="53180.00"/></DataRow>
              <TotalRow><ColData colID="2" value="153180.00"/><ColData colID="3" value="153180.00"/></TotalRow></ReportData></ReportRet>
          <ReportRet reportType="ProfitAndLossStandard"><ReportBasis>Accrual</ReportBasis><ColDesc colID="1"><ColType>Label</ColType></ColDesc><ColDesc colID="2"><ColType>Amount</ColType></ColDesc>
            <ReportData><TotalRow><ColData colID="1" value="Net Income"/><ColData colID="2" value="50000.00"/></TotalRow></ReportData></ReportRet>
        </Company>
        """;

    /// <summary>
    /// Every test gets its own instance, so the base constructor writes a fresh company file and
    /// connects before each one.
    /// </summary>
    public QuickBooksStubTests() : base(Company) { }

    [Fact]
    public void Connect_RegistersTheOpenCompanyUnderItsNameAndFile()
    {
        // The company registry (control.db) and tenant folders go to a fresh shared-data folder.
        var shared = Directory.CreateTempSubdirectory().FullName;
        // Set before the control plane is built, so control.db and the tenant folders land in the
        // fresh folder.
        Environment.SetEnvironmentVariable("PUBLIC", shared);
        var controlPlane = new ControlPlane();

        // Reads the open company from qb; the asserts show its display name comes from CompanyRet
        // and its path is the company file.
        var (companyKey, dbPath) = new CompanyContextManager(controlPlane).DetermineAndSetCurrentCompany(qb);

        // The key equals the one built from the file path, the same call the importer test makes.
        Assert.Equal(CompanyKeyUtil.BuildCompanyKey(file), companyKey);
        var company = Assert.Single(controlPlane.GetAllCompanies());
        Assert.Equal(("Comercial Demo SRL", file), (company.DisplayName, company.CompanyFilePath));
        // The tenant database goes under the fresh shared folder set above.
        Assert.StartsWith(shared, dbPath);
        Assert.Equal(companyKey, controlPlane.GetLastCompany());
        Environment.SetEnvironmentVariable("PUBLIC", null);
        Directory.Delete(shared, true);
    }

    [Fact]
    public void Formato606_ReadsTheMonthsBillsAndCreditsWithTheirPayments()
    {
        // One bill a block: the query pages through the month.
        TestHost.SetSetting("IteratorMaxReturned", "1");
        var billQuery = new QBBillQuery(qb);
        // Cleared at once so no later test sees it; the query object was built while the setting
        // was 1.
        TestHost.SetSetting("IteratorMaxReturned", null);
        // March only: B-1, VC-1 and B-EXT fall in range, while B-APR and the May bills do not.
        var bills = billQuery.QueryBillsByDateRange(new DateTime(2024, 3, 1), new DateTime(2024, 3, 31));
        var payments = new QBBillPaymentQuery(qb).QueryBillPaymentsByDateRange(new DateTime(2024, 3, 1), new DateTime(2024, 3, 31));

        // The vendor credit comes back among the bills, next to B-1, whose date it shares.
        Assert.Equal(new[] { "B-1", "VC-1", "B-EXT" }, bills.Select(b => b.TxnID));
        // VC-1's AmountDue is -100.00 in the file and comes back as 100, with DocumentType marking
        // it as a credit.
        Assert.Equal(("VendorCredit", 100m), (bills[1].DocumentType, bills[1].AmountDue));
        // The item line's account comes from the ItemQuery the bill query sends for I-ASE.
        Assert.Equal("Honorarios profesionales", bills[0].JournalEntries.Single().Cuenta);
        // Formato606Window joins payments to bills by the bill's TxnID.
        var check = Assert.Single(payments[bills[0].TxnID]);
        // P-1 pays 500 of B-1's 1180 by check, and the bank account's ListID A-BPD is carried
        // through.
        Assert.Equal(("Check", 500m, "A-BPD"), (check.PaymentType, check.PaymentAmount, check.PaymentAccountListID));
        // P-2 is a credit card payment; its date comes from the payment, 2024-03-25, not from
        // B-EXT's 2024-03-10.
        Assert.Equal(("CreditCard", new DateTime(2024, 3, 25)), (payments["B-EXT"].Single().PaymentType, payments["B-EXT"].Single().PaymentDate));
    }

    [Fact]
    public void AnexoA1_ImportsTheTrialBalanceAndNetIncomeOfTheOpenCompany()
    {
        // The company key must match the open file, which the last assertion below checks by
        // passing a different one.
        var snapshot = A1QuickBooksImporter.Import(qb, CompanyKeyUtil.BuildCompanyKey(file), 2024,
            new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), "tester");

        Assert.Empty(snapshot.ImportErrors);
        // 153180 is both the TotalRow value and the sum of the account rows: 150000 + 3180 in
        // debit, 100000 + 53180 in credit. 50000 is the profit and loss total.
        Assert.Equal((file, 153180m, 153180m, (decimal?)50000m),
            (snapshot.QbCompanyFile, snapshot.TrialBalanceDebitTotal, snapshot.TrialBalanceCreditTotal, snapshot.ProfitAndLossNetIncome));
        var bank = snapshot.Accounts.Single(a => a.ListId == "A-BPD");
        Assert.True(bank.FoundInTrialBalance);
        // The trial balance rows carry only account names, so A-BPD is matched by name and takes
        // that row's debit of 150000.
        Assert.Equal(150000m, bank.Debit);
        // A company key of another file stops the import.
        Assert.Throws<InvalidOperationException>(() => A1QuickBooksImporter.Import(qb, "otra-empresa", 2024,
            new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), "tester"));
    }

    [Fact]
    public void FiscalProjection_SyncReadsTheBankBalanceAndOpenDocuments()
    {
        // Of the two bank accounts only active A-BPD's 150000 is expected; adding inactive A-OLD's
        // 999 would give 150999.
        var reader = new QuickBooksProjectionReader(qb);

        // March to May covers the open invoice, B-1 and both May bills.
        var movements = reader.ReadCashMovements(new DateTime(2024, 3, 1), new DateTime(2024, 5, 31));

        // Only the active bank account counts.
        Assert.Equal(150000m, reader.ReadBankBalance());
        // F-2 is paid, so F-1 is the single invoice movement.
        var receivable = Assert.Single(movements, m => m.Source == "QuickBooks Invoice");
        // Receivables are positive and dated by the invoice's due date; the description joins the
        // customer and the reference number.
        Assert.Equal(("CxC · Cliente Uno · F-100", 5000m, new DateTime(2024, 3, 31)), (receivable.Description, receivable.Amount, receivable.Date));
        // Payables are negative and dated by the due date: B-1's 1180 lands on 2024-04-04 even
        // though P-1 paid 500 of it.
        Assert.Contains(movements, m => m.Description == "CxP · Papeleria Central · B0100000001" && m.Amount == -1180m && m.Date == new DateTime(2024, 4, 4));
        // Two bills of one vendor without numbers, due the same day, are two outflows.
        Assert.Equal(new[] { -100m, -200m }, movements.Where(m => m.Description == "CxP · Papeleria Central · " && m.Date == new DateTime(2024, 5, 20)).Select(m => m.Amount));
    }

    [Fact]
    public void CheckPrinting_ReadsBillPaymentChecksAndWrittenChecksOfTheRange()
    {
        // For March only C-1 and P-1 qualify: C-APR is in April, and P-2 is a credit card payment,
        // not a check.
        var checks = new QBCheckQuery(qb).QueryChecks(new DateTime(2024, 3, 1), new DateTime(2024, 3, 31));

        // Written checks and bill payment checks share one list, told apart by CheckSource; the
        // check number comes from RefNumber.
        Assert.Equal(new[] { ("C-1", "Check", "2000", 250m), ("P-1", "BillPaymentCheck", "2001", 500m) },
            checks.Select(c => (c.TxnID, c.CheckSource, c.CheckNumber, c.Amount)));
        // AppliedToBillTxnID comes from P-1's AppliedToTxnRet.
        Assert.Equal("B-1", checks[1].AppliedToBillTxnID);
    }

    [Fact]
    public void PagosPopular_TurnsTheDaysBillsIntoTheBpdFile()
    {
        // The time of day in the date does not keep B-1 of 5 March out, and the vendor credit
        // dated the same day is not among the results.
        var bills = BpdBillSource.Load(qb, new DateTime(2024, 3, 5, 15, 0, 0));
        // PagosPopularWindow.AddRow and ToPayment: the bill's vendor, number, amount and memo, with
        // the account and bank the user keeps in the supplier's record.
        var payments = bills.Select(b => new BpdPayment
        {
            DestinationAccount = "123456789", AccountType = "1", BankCode = BpdLayout.PopularBankCode,
            BeneficiaryName = b.VendorFullName, Reference = b.RefNumber, Description = b.Memo,
            Amount = Math.Abs(b.AmountDue), CurrencyCode = BpdLayout.MapCurrency(null)
        }).ToList();
        // TryBuild reports problems in Errors instead of throwing, and the assert below prints
        // them if Ok is false.
        var result = BpdTxt.TryBuild(new BpdFileRequest
        {
            CompanyNumber = "12345", CompanyRnc = "131000001", CompanyName = "Comercial Demo SRL",
            Sequence = 1, EffectiveDate = new DateTime(2024, 3, 6), SentAt = new DateTime(2024, 3, 5), Payments = payments
        });

        Assert.Equal("B-1", Assert.Single(bills).TxnID);
        Assert.True(result.Ok, string.Join("; ", result.Errors));
        // The second CRLF-separated line of the content is the one payment's row.
        var row = result.Content.Split("\r\n")[1];
        // The row must carry B-1's amount and its vendor name.
        Assert.Contains("0000000118000", row);
        Assert.Contains("Papeleria Central", row);
    }

    [Fact]
    public void VendorSync_ReadsTheVendors_AndAFailedRequestIsAnErrorNotNoChanges()
    {
        // With DateTime.MinValue as the lower bound, both vendors come back in file order.
        Assert.Equal(new[] { "V-LOC", "V-EXT" }, new QBVendorQuery(qb).QueryVendors(DateTime.MinValue).Select(v => v.ListID));
        qb.Disconnect();
        // After Disconnect the query throws rather than returning an empty list, so a vendor sync
        // cannot mistake a failed request for no changes.
        Assert.Throws<QBConnectionException>(() => new QBVendorQuery(qb).QueryVendors(DateTime.MinValue));
    }

    [Fact]
    public void ABillQuickBooksDoesNotHold_IsAnsweredWithNoMatchAndReadAsNone()
    {
        // With a TxnID that is not in the file, QueryBillByTxnID returns null rather than
        // throwing.
        Assert.Null(new QBBillQuery(qb).QueryBillByTxnID("NO-EXISTE"));
    }
}
