/*
 * Covers the IR-2 annual chain over one year. A1 is built from a saved trial-balance snapshot and
 * account mappings. D links to A1, and B1 is a sibling A1 store. The liquidation reads B1, J reads
 * A1 and the monthly formats, and the IR-2 draft reads all of them. Each annex follows one order:
 * load inputs, build a context from earlier approvals, generate a report, approve it into a hashed
 * run and verify that run. A last test turns stored approval dates into guide step states.
 */
using FENTAZO_Desktop.Fiscal;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    public class IR2Tests
    {
        private const int Year = 2025;

        [Fact]
        public void A1WhoseResultDiffersFromTheIncomeStatementCannotBeApproved()
        {
            var db = TestDb.Create();
            var store = new A1Store(db, string.Empty, "A1");
            // The snapshot reports 25,000, while income of 50,000 less expenses of 30,000 gives
            // 20,000.
            A1CalculationInput input = A1Input(store, 25000m);

            A1Report report = A1Service.Generate(input, "tester");

            // The difference is 20,000 - 25,000, hence -5,000.
            Assert.Contains(report.BlockingIssues, i => i.Code == "RESULT_MISMATCH" && i.Difference == -5000m);
            Assert.Throws<InvalidOperationException>(() => A1Service.Approve(store, input, report, "tester", "tester"));
            Assert.Null(store.LoadLatestApprovedRun(Year));
        }

        [Fact]
        public void AnnexesChainFromA1ToDB1LiquidationAndJ()
        {
            var db = FiscalData.SavedMonth(7, Year);
            var a1 = new A1Store(db, string.Empty, "A1");
            A1CalculationInput a1Input = A1Input(a1, 20000m);
            A1Report a1Report = A1Service.Generate(a1Input, "tester");
            // Box 6 equals the 100,000 bank balance, box 11 matches capital 80,000 plus the 20,000
            // result, and box 10.5 is that result.
            Assert.Equal((100000m, 100000m, 20000m), (a1Report.Amount("6"), a1Report.Amount("11"), a1Report.Amount("10.5")));
            A1RunInfo a1Run = A1Service.Approve(a1, a1Input, a1Report, "tester", "tester");
            Assert.Matches("^[0-9a-f]{64}$", a1Run.PayloadHash);
            // Reloading the run by Id and verifying it shows that the stored payload still matches
            // its hash.
            Assert.Empty(A1Service.VerifyRun(a1.LoadRun(a1Run.Id)));

            var d = new DAnnexStore(db, string.Empty, "D");
            // D's parameters must be saved before its inputs are loaded. Without them, the next
            // test gets INFLATION_INDEX_MISSING.
            d.SaveParameters(Year, 3.5m, "Banco Central", 5m, null, "tester");
            DAnnexInputs dInputs = d.LoadInputs(Year);
            // The context is built after A1 is approved, because it reads A1's box 6 through the
            // A1C:6 link.
            DAnnexContext dContext = DAnnexService.BuildContext(d, Year);
            DAnnexReport dReport = DAnnexService.Generate(dInputs, dContext, "tester");
            Assert.Equal(100000m, dContext.Links["A1C:6"]);
            A1RunInfo dRun = DAnnexService.Approve(d, dInputs, dContext, dReport, "tester", "tester");
            Assert.Empty(DAnnexService.VerifyRun(d.LoadRun(dRun.Id)));

            // Sibling gives a B1 store over the same database. It needs its own mappings, added
            // here, before it yields box 14.
            var b1 = a1.Sibling("B1");
            A1ConfigVersion b1Config = A1Service.EnsureVersion(b1, Year, "tester");
            b1Config.Mappings.Add(new A1AccountMapping { AccountListId = "SALES", AccountFullName = "Ventas", AccountType = "Income", BoxCode = "1.1", Mode = A1AllocationMode.Full });
            b1Config.Mappings.Add(new A1AccountMapping { AccountListId = "EXP", AccountFullName = "Gastos", AccountType = "Expense", BoxCode = "7.1", Mode = A1AllocationMode.Full });
            b1.SaveVersion(b1Config, "tester");
            A1CalculationInput b1Input = A1Service.BuildInput(b1, b1.LoadLatestVersion(Year));
            A1Report b1Report = A1Service.Generate(b1Input, "tester");
            // 50,000 of sales on 1.1 less 30,000 of expenses on 7.1 gives the 20,000 in box 14.
            Assert.Equal(20000m, b1Report.Amount("14"));
            // The liquidation reads this approved B1. Without it, the liquidation reports
            // B1_NOT_APPROVED.
            A1Service.Approve(b1, b1Input, b1Report, "tester", "tester");

            DAnnexStore liq = LiquidationService.OpenStore(db, string.Empty);
            LiquidationInputs liqInputs = LiquidationService.LoadInputs(liq, Year);
            LiquidationContext liqContext = LiquidationService.BuildContext(liq, Year);
            LiquidationReport liqReport = LiquidationService.Generate(liqInputs, liqContext, "tester");
            Assert.True(liqReport.CanApprove, string.Join(" ", liqReport.BlockingIssues.Select(i => i.Message)));
            // 27 % of the 20,000 result.
            Assert.Equal(5400m, liqReport.TaxLiquidated);
            LiquidationService.Approve(liq, liqInputs, liqContext, liqReport, "tester", "tester");

            DAnnexStore j = new DAnnexStore(db, string.Empty, ComplementaryForms.RunFormCode);
            ComplementaryInputs jInputs = ComplementaryService.LoadInputs(j, Year);
            ComplementaryContext jContext = ComplementaryService.BuildContext(j, Year);
            ComplementaryReport jReport = ComplementaryService.Generate(jInputs, jContext, "tester");
            // Only the July 607 sale with a 10,000 subtotal is saved, so the J sales total is that
            // amount.
            Assert.Equal(10000m, jReport.SalesTotal);
            Assert.Equal(2m, jReport.Amount("J:2.1-N"));
            // 1 % of the 100,000 assets, covered by the 5,400 liquidated.
            Assert.Equal(1000m, jReport.AssetTax);
            // The 1,000 is less than the 5,400 liquidated, so nothing remains due.
            Assert.Equal(0m, jReport.AssetTaxDue);
            // Saving a draft takes a revision. Approving the same report afterwards stores the
            // next revision, but only with a non-null last argument.
            A1RunInfo draft = ComplementaryService.SaveDraftRun(j, jInputs, jContext, jReport, "tester");
            Assert.Throws<InvalidOperationException>(() => ComplementaryService.Approve(j, jInputs, jContext, jReport, "tester", null));
            A1RunInfo approved = ComplementaryService.Approve(j, jInputs, jContext, jReport, "tester", "tester");
            Assert.Equal(draft.Revision + 1, approved.Revision);
            Assert.Empty(ComplementaryService.VerifyRun(j.LoadRun(approved.Id)));
            // A unique temp file name keeps runs from sharing one workbook.
            string xlsx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            ComplementaryExport.ExportExcel(jReport, approved, xlsx);
            Assert.True(new FileInfo(xlsx).Length > 0);
            Assert.Equal(1000m, ComplementaryService.LoadApproved(j, Year, out _).AssetTax);

            // The IR-2 draft takes every approved annex: the ACTIVO replaces the manual R30.
            DeclarationDraft ir2 = FiscalDeclarationService.Generate(db, string.Empty, 0, Year, FiscalFormCodes.IR2);
            Assert.Equal(1000m, ir2.Amount("ACTIVO", "39"));
            Assert.Null(ir2.Find("IR2", "R30"));
            // With every annex in the chain approved, no warning mentions pendiente.
            Assert.DoesNotContain(ir2.Warnings, w => w.Contains("pendiente"));
        }

        [Fact]
        public void AnnexesWithoutTheirSourcesRefuseApproval()
        {
            // A fresh database has no approvals, no D parameters and no saved formats, so each
            // annex reports its missing source.
            var db = TestDb.Create();
            DAnnexStore d = DAnnexService.OpenStore(db);
            DAnnexInputs dInputs = d.LoadInputs(Year);
            DAnnexContext dContext = DAnnexService.BuildContext(d, Year);
            DAnnexReport dReport = DAnnexService.Generate(dInputs, dContext, "tester");
            Assert.Contains(dReport.BlockingIssues, i => i.Code == "INFLATION_INDEX_MISSING");
            Assert.Throws<InvalidOperationException>(() => DAnnexService.Approve(d, dInputs, dContext, dReport, "tester", "tester"));

            DAnnexStore liq = LiquidationService.OpenStore(db);
            LiquidationReport liqReport = LiquidationService.Generate(LiquidationService.LoadInputs(liq, Year), LiquidationService.BuildContext(liq, Year), "tester");
            Assert.Contains(liqReport.BlockingIssues, i => i.Code == "B1_NOT_APPROVED");

            DAnnexStore j = ComplementaryService.OpenStore(db);
            ComplementaryReport jReport = ComplementaryService.Generate(ComplementaryService.LoadInputs(j, Year), ComplementaryService.BuildContext(j, Year), "tester");
            Assert.Contains(jReport.BlockingIssues, i => i.Code == "A1_NOT_APPROVED");
            // For J, missing monthly formats are only a warning, while a missing A1 blocks it.
            Assert.Contains(jReport.Warnings, i => i.Code == "J_NO_FORMATS");
        }

        [Fact]
        public void GuideShowsEachAnnexStateAndAStaleApproval()
        {
            // A1 was approved on 2 March, after D was approved on 1 March. D reads A1, so its
            // approval is older than its source and the guide shows it as Stale.
            var statuses = new Dictionary<string, IR2StepStatus>
            {
                { "A1", new IR2StepStatus { HasRuns = true, ApprovedRevision = 2, ApprovedAt = new DateTime(2026, 3, 2) } },
                { "D", new IR2StepStatus { HasRuns = true, ApprovedRevision = 1, ApprovedAt = new DateTime(2026, 3, 1) } },
                { "B1", new IR2StepStatus { HasRuns = true } },
            };

            // LIQ and H have no entry. LIQ depends on B1, which has runs but no approval, so LIQ
            // comes back Waiting. H has nothing at all and is Pending.
            List<IR2GuideStep> steps = IR2Guide.Build(Year, statuses, new IR2GuideFacts { MonthsWithFormats = 12 }, new[] { "PREP:CLOSE" });

            Assert.Equal(IR2StepState.Approved, steps.Single(s => s.Id == "A1").State);
            Assert.Equal(IR2StepState.Stale, steps.Single(s => s.Id == "D").State);
            Assert.Equal(IR2StepState.Draft, steps.Single(s => s.Id == "B1").State);
            Assert.Equal(IR2StepState.Waiting, steps.Single(s => s.Id == "LIQ").State);
            Assert.Equal(IR2StepState.Pending, steps.Single(s => s.Id == "H").State);
            // The preparation step reports its completed items out of three, here 2 de 3 from the
            // facts and completed keys passed in.
            Assert.Equal("2 de 3", steps.Single(s => s.Id == IR2Guide.Prep).StateText);
        }

        /// <summary>Bank 100,000 and capital 80,000 mapped; income 50,000 less expenses 30,000 is the year's result.</summary>
        private static A1CalculationInput A1Input(A1Store store, decimal reportedNetIncome)
        {
            // EnsureVersion gives the year's config. It must be saved before LoadLatestVersion
            // returns these mappings.
            A1ConfigVersion config = A1Service.EnsureVersion(store, Year, "tester");
            config.Mappings.Add(new A1AccountMapping { AccountListId = "BANK", AccountFullName = "Banco", AccountType = "Bank", BoxCode = "1.1", Mode = A1AllocationMode.Full });
            config.Mappings.Add(new A1AccountMapping { AccountListId = "CAP", AccountFullName = "Capital", AccountType = "Equity", BoxCode = "10.1", Mode = A1AllocationMode.Full });
            store.SaveVersion(config, "tester");
            // The trial balance balances at 130,000: debits are bank 100,000 plus expenses 30,000,
            // and credits are capital 80,000 plus sales 50,000. Income and expense stay unmapped,
            // and only ProfitAndLossNetIncome comes from the argument, which is the figure the
            // result check compares.
            store.SaveSnapshot(new A1BalanceSnapshot
            {
                FiscalYear = Year, PeriodStart = config.PeriodStart, ClosingDate = config.ClosingDate, ImportedAt = DateTime.Now, ImportedBy = "tester",
                TrialBalanceDebitTotal = 130000m, TrialBalanceCreditTotal = 130000m, ProfitAndLossNetIncome = reportedNetIncome,
                Accounts =
                {
                    new A1LedgerAccount { ListId = "BANK", FullName = "Banco", AccountType = "Bank", Debit = 100000m, FoundInTrialBalance = true },
                    new A1LedgerAccount { ListId = "CAP", FullName = "Capital", AccountType = "Equity", Credit = 80000m, FoundInTrialBalance = true },
                    new A1LedgerAccount { ListId = "SALES", FullName = "Ventas", AccountType = "Income", Credit = 50000m, FoundInTrialBalance = true },
                    new A1LedgerAccount { ListId = "EXP", FullName = "Gastos", AccountType = "Expense", Debit = 30000m, FoundInTrialBalance = true },
                }
            });
            return A1Service.BuildInput(store, store.LoadLatestVersion(Year));
        }
    }
}
