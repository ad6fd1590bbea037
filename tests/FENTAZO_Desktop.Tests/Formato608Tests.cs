/*
 * Checks the 608 flow for July 2025: voided documents are picked from the company XML handed to
 * the base class, each is given an annulment type, and they are saved into the tenant database
 * next to the month's saved 606 and 607. Three readers then use the saved list: the period loader
 * that reports voided NCFs, the IT-1 draft that must drop the voided sale, and the 608 text
 * export.
 */
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with one another.
    /// </summary>
    [Collection("QuickBooks stand-in")]
    public sealed class Formato608Tests : QuickBooksCompanyTest
    {
        // QuickBooks leaves a voided document at zero with "VOID:" in its memo. S-1 is the 607 sale
        // saved as B0100000001 (its number in QuickBooks is 1).
        private const string Company = """
            <Company>
              <CompanyRet><CompanyName>Comercial Demo SRL</CompanyName></CompanyRet>
              <InvoiceRet><TxnID>S-1</TxnID><TxnDate>2025-07-10</TxnDate><CustomerRef><FullName>Cliente SRL</FullName></CustomerRef><RefNumber>1</RefNumber><Subtotal>0.00</Subtotal><Memo>VOID: mal facturada</Memo></InvoiceRet>
              <InvoiceRet><TxnID>I-2</TxnID><TxnDate>2025-07-12</TxnDate><RefNumber>B0100000002</RefNumber><Subtotal>500.00</Subtotal><Memo>VOID? revisar con el cliente</Memo></InvoiceRet>
              <InvoiceRet><TxnID>I-3</TxnID><TxnDate>2025-08-01</TxnDate><RefNumber>B0100000003</RefNumber><Memo>VOID:</Memo></InvoiceRet>
              <CreditMemoRet><TxnID>N-1</TxnID><TxnDate>2025-07-20</TxnDate><RefNumber>B0400000001</RefNumber><Memo>VOID: </Memo></CreditMemoRet>
            </Company>
            """;

        public Formato608Tests() : base(Company) { }

        [Fact]
        public void TheMonthsVoidedNcfsAreSavedAndTheIt1LeavesThemOut()
        {
            var db = FiscalData.SavedMonth(7, 2025);

            // Only S-1 and N-1 come back. I-2's memo starts with "VOID?" and keeps 500, and I-3
            // falls in August. S-1's NCF comes from the saved 607 sale S-1, not from its
            // QuickBooks number 1.
            var voided = Formato608.QueryVoided(qb, 7, 2025, db);
            // Every row needs an annulment type before it is saved; the text export below writes
            // this choice as 04.
            voided.ForEach(r => r.TipoAnulacion = Formato608.TiposAnulacion[3]);
            Formato608.Save(db, 7, 2025, voided);

            Assert.Equal(new[] { ("B0100000001", "Invoice", "Cliente SRL"), ("B0400000001", "CreditMemo", "") },
                voided.Select(r => (r.NCF, r.TxnType, r.Cliente)));
            FiscalPeriodLoader.Load(db, 7, 2025, out var voidedNcfs);
            Assert.Equal(new[] { "B0100000001", "B0400000001" }, voidedNcfs);
            // The saved 607 sale B0100000001 (10,000) no longer counts in the IT-1.
            Assert.Equal(0m, FiscalDeclarationService.Generate(db, string.Empty, 7, 2025, FiscalFormCodes.IT1).Amount("IT1", "11"));
            // The header carries the RNC, the period as 202507 and the row count 2. Each row is
            // the NCF, its date as yyyyMMdd and the annulment type, and every line ends in CRLF.
            Assert.Equal("608|131000001|202507|2\r\nB0100000001|20250710|04\r\nB0400000001|20250720|04\r\n",
                Formato608.Txt("131000001", 7, 2025, Formato608.Load(db, 7, 2025)));
        }
    }
}
