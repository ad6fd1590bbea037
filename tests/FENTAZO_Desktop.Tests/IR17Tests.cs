/*
 * Builds IR-17 drafts from the saved July 2025 606 and 607 plus manual adjustments stored in the
 * ledger. The tests check where the fee withholding lands and that an adjustment the template
 * cannot take blocks export.
 */
using FENTAZO_Desktop.Fiscal;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    public class IR17Tests
    {
        [Fact]
        public void Ir17FromSaved606WithAnAdjustment()
        {
            var db = FiscalData.SavedMonth(7, 2025);
            // The month's IR17 adjustments are replaced by this one. Its 200 under SALDO is later
            // subtracted from the total due.
            new FiscalLedgerStore(db, string.Empty).ReplaceAdjustments(7, 2025, new[] { "IR17" },
                new[] { new FiscalAdjustment { FormCode = "IR17", BoxCode = "SALDO", Amount = 200m, Reason = "Saldo de junio" } });

            DeclarationDraft draft = FiscalDeclarationService.Generate(db, string.Empty, 7, 2025, FiscalFormCodes.IR17);

            Assert.True(draft.CanExport, string.Join(" ", draft.BlockingErrors));
            Assert.Equal("IR17-2025-06", draft.RuleSetVersion);
            // The 10 % fee withholding of the 606 lands in box 2 and in the IR-6 detail.
            Assert.Equal(1000m, draft.Amount("IR17", "2"));
            // The base is P-2's 10,000 of services, and 10 % of it gives the 1,000 withheld.
            Assert.Equal(10000m, draft.Find("IR17", "2").TaxableBase);
            Assert.Single(draft.Lines, l => l.FormCode == "IR6");
            // Total due: 1,000 withheld less the 200 previous balance.
            Assert.Equal(800m, draft.Amount("IR17", IR17CalculationService.Box(draft.RuleSetVersion, IR17CalculationService.KeyTotalDue)));
        }

        [Fact]
        public void AdjustmentToABoxOutsideTheTemplateBlocks()
        {
            var db = FiscalData.SavedMonth(7, 2025);
            // Box 23 is not in the rule set's template, so this adjustment alone makes the draft
            // unexportable.
            new FiscalLedgerStore(db, string.Empty).ReplaceAdjustments(7, 2025, new[] { "IR17" },
                new[] { new FiscalAdjustment { FormCode = "IR17", BoxCode = "23", Amount = 50m, Reason = "Regalías" } });

            DeclarationDraft draft = FiscalDeclarationService.Preview(db, string.Empty, 7, 2025, FiscalFormCodes.IR17);

            Assert.False(draft.CanExport);
        }
    }
}
