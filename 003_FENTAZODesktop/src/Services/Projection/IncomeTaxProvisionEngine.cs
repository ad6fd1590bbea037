/*
 * Turns a monthly sales projection into a running income-tax provision. Each month's profit is
 * projected sales times the net margin. Profit, fiscal additions and deductions are accumulated
 * and taxed at one rate from the rule provider, and advances, withholdings and credits are netted
 * against that tax. Month rows are built in date order because each month's expense is the change
 * from the previous month's liability. The last row supplies the totals, and the summed expense
 * drives a two-line suggested accounting entry. Warnings are added at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Services.Projection
{
    /// <summary>
    /// One projected month of input; amounts are for that month alone, and the engine accumulates
    /// them itself.
    /// </summary>
    public sealed class IncomeTaxProvisionMonthInput { public DateTime Month { get; set; } public decimal ProjectedSales { get; set; } public decimal FiscalAdditions { get; set; } public decimal FiscalDeductions { get; set; } public decimal AdvancesPaid { get; set; } public decimal CustomerWithholdings { get; set; } public string AdjustmentNote { get; set; } }
    /// <summary>
    /// Scenario defaults to "Esperado", and Profile and Months start non-null; Calculate still
    /// tolerates a null Profile and null month entries.
    /// </summary>
    public sealed class IncomeTaxProvisionRequest { public string SnapshotId { get; set; } public string Scenario { get; set; } = "Esperado"; public DateTime FiscalClose { get; set; } public decimal NetMarginPercent { get; set; } public decimal TaxLossesApplied { get; set; } public decimal OpeningTaxProvision { get; set; } public decimal PriorBalanceInFavor { get; set; } public decimal OtherAuthorizedCredits { get; set; } public decimal PriorYearGrossIncome { get; set; } public decimal PriorYearIncomeTax { get; set; } public decimal PriorYearBalanceInFavor { get; set; } public FiscalCompanyProfile Profile { get; set; } = new FiscalCompanyProfile(); public IList<IncomeTaxProvisionMonthInput> Months { get; set; } = new List<IncomeTaxProvisionMonthInput>(); }
    /// <summary>
    /// Per-month output row. AccumulatedTaxableIncome, IncomeTaxLiability and IncomeTaxPrepayments
    /// are year-to-date figures, while AccountingProfit, IncomeTaxExpense and CashTaxPayment belong
    /// to that month only.
    /// </summary>
    public sealed class IncomeTaxProvisionMonth { public DateTime Month { get; set; } public decimal ProjectedSales { get; set; } public decimal AccountingProfit { get; set; } public decimal FiscalAdditions { get; set; } public decimal FiscalDeductions { get; set; } public decimal AccumulatedTaxableIncome { get; set; } public decimal TaxRatePercent { get; set; } public decimal IncomeTaxLiability { get; set; } public decimal IncomeTaxExpense { get; set; } public decimal IncomeTaxPrepayments { get; set; } public decimal NetIncomeTaxPayable { get; set; } public decimal BalanceInFavor { get; set; } public decimal CashTaxPayment { get; set; } public decimal NextMonthlyAdvance { get; set; } public string Trace { get; set; } }
    public sealed class SuggestedAccountingEntryLine { public string Account { get; set; } public string Description { get; set; } public decimal Debit { get; set; } public decimal Credit { get; set; } }
    public sealed class IncomeTaxProvisionResult
    {
        public const string CurrentAlgorithmVersion = "isr-provision-1.0";
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens; each new result gets its own id.
        /// </summary>
        public string RunId { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Stamped in UTC when the object is constructed, not when Calculate finishes.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string AlgorithmVersion { get; set; } = CurrentAlgorithmVersion;
        public string SnapshotId { get; set; }
        public string Scenario { get; set; }
        public string RuleVersion { get; set; }
        public decimal TaxRatePercent { get; set; }
        public decimal TotalTaxableIncome { get; set; }
        public decimal IncomeTaxLiability { get; set; }
        /// <summary>
        /// Opening provision plus all monthly expenses. For a non-negative opening it telescopes to
        /// the last month's liability.
        /// </summary>
        public decimal AccumulatedProvision { get; set; }
        public decimal IncomeTaxPrepayments { get; set; }
        public decimal NetIncomeTaxPayable { get; set; }
        public decimal BalanceInFavor { get; set; }
        public decimal NextMonthlyAdvance { get; set; }
        public IList<IncomeTaxProvisionMonth> Months { get; set; } = new List<IncomeTaxProvisionMonth>();
        public IList<SuggestedAccountingEntryLine> SuggestedEntry { get; set; } = new List<SuggestedAccountingEntryLine>();
        public IList<ProjectionWarning> Warnings { get; set; } = new List<ProjectionWarning>();
    }

    public sealed class IncomeTaxProvisionEngine : IIncomeTaxProvisionEngine
    {
        private readonly IFiscalRuleProvider rules;
        /// <summary>
        /// The provider is required because the rate and the rule version both come from it.
        /// </summary>
        public IncomeTaxProvisionEngine(IFiscalRuleProvider rules) { this.rules = rules ?? throw new ArgumentNullException("rules"); }

        public IncomeTaxProvisionResult Calculate(IncomeTaxProvisionRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Null months are dropped, and sorting matters because every figure in the loop is
            // cumulative.
            var months = request.Months.Where(x => x != null).OrderBy(x => x.Month).ToList();
            decimal declaredAnnualSales = months.Sum(x => Math.Max(0m, x.ProjectedSales));
            var profile = request.Profile ?? new FiscalCompanyProfile();
            // Copy of the profile with AnnualRevenueReference raised to at least the sum of
            // non-negative projected sales. A reference of 500,000 with 800,000 projected makes
            // the rate lookup see 800,000.
            var ruleProfile = new FiscalCompanyProfile { TaxpayerType = profile.TaxpayerType, TaxRegime = profile.TaxRegime, FiscalYearEndMonth = profile.FiscalYearEndMonth, FiscalYearEndDay = profile.FiscalYearEndDay, EconomicActivity = profile.EconomicActivity, AnnualRevenueReference = Math.Max(profile.AnnualRevenueReference, declaredAnnualSales), IsWithholdingAgent = profile.IsWithholdingAgent, IsLargeTaxpayer = profile.IsLargeTaxpayer, Currency = profile.Currency, MinimumCash = profile.MinimumCash };
            // The rate is a fraction; it is shown as a percentage by multiplying by 100.
            decimal rate = rules.GetCorporateIncomeTaxRate(ruleProfile, request.FiscalClose);
            var result = new IncomeTaxProvisionResult { SnapshotId = request.SnapshotId, Scenario = request.Scenario, RuleVersion = rules.GetVersion(request.FiscalClose).PackageVersion, TaxRatePercent = R(rate * 100) };
            // openingProvision carries the previous month's liability forward, so each month's
            // charge is only the increment.
            decimal cumProfit = 0m, cumAdditions = 0m, cumDeductions = 0m, cumPrepayments = 0m, openingProvision = Math.Max(0m, request.OpeningTaxProvision);
            // Negative prior balances or credits count as zero.
            decimal creditPool = Math.Max(0m, request.PriorBalanceInFavor) + Math.Max(0m, request.OtherAuthorizedCredits);
            foreach (var input in months)
            {
                decimal profit = Math.Max(0m, input.ProjectedSales) * request.NetMarginPercent / 100m;
                cumProfit += profit; cumAdditions += input.FiscalAdditions; cumDeductions += input.FiscalDeductions;
                // Cumulative base with losses subtracted in full each month, floored at zero.
                // Example: profit 10,000, additions 500, deductions 200 and losses 1,000 give
                // 9,300; at a rate of 0.25 that is a liability of 2,325.
                decimal taxable = Math.Max(0m, cumProfit + cumAdditions - cumDeductions - Math.Max(0m, request.TaxLossesApplied));
                // If the cumulative base falls, liability drops below the prior month's, and the
                // charge turns negative as a reversal.
                decimal liability = R(taxable * rate), charge = R(liability - openingProvision);
                openingProvision = liability;
                cumPrepayments += Math.Max(0m, input.AdvancesPaid) + Math.Max(0m, input.CustomerWithholdings);
                // Exactly one of balance and favor can be non-zero. Example: a liability of 2,325
                // against 2,500 available gives balance 0 and favor 175.
                decimal available = R(creditPool + cumPrepayments), balance = R(Math.Max(0m, liability - available)), favor = R(Math.Max(0m, available - liability));
                decimal ratio = request.PriorYearGrossIncome <= 0m ? 0m : request.PriorYearIncomeTax / request.PriorYearGrossIncome;
                // The advance base is last year's tax when it exceeds 1.5% of last year's gross
                // income, otherwise 1.5% of that income. Example: gross 1,000,000 with tax 10,000
                // is a 1% ratio, so the base is 15,000.
                decimal baseAnticipo = ratio > 0.015m ? request.PriorYearIncomeTax : request.PriorYearGrossIncome * 0.015m;
                // Prior-year balance in favor is subtracted, floored at zero, and spread over
                // twelve. A base of 15,000 minus 3,000 gives 1,000. The figure is the same in
                // every month.
                decimal nextAdvance = R(Math.Max(0m, baseAnticipo - Math.Max(0m, request.PriorYearBalanceInFavor)) / 12m);
                // Only the month matching the fiscal close's year and month pays the remaining
                // balance in cash.
                bool isClose = input.Month.Year == request.FiscalClose.Year && input.Month.Month == request.FiscalClose.Month;
                result.Months.Add(new IncomeTaxProvisionMonth { Month = input.Month, ProjectedSales = R(input.ProjectedSales), AccountingProfit = R(profit), FiscalAdditions = R(input.FiscalAdditions), FiscalDeductions = R(input.FiscalDeductions), AccumulatedTaxableIncome = R(taxable), TaxRatePercent = R(rate * 100), IncomeTaxLiability = liability, IncomeTaxExpense = charge, IncomeTaxPrepayments = available, NetIncomeTaxPayable = balance, BalanceInFavor = favor, CashTaxPayment = R(Math.Max(0m, input.AdvancesPaid) + (isClose ? balance : 0m)), NextMonthlyAdvance = nextAdvance, Trace = "Base acumulada = beneficio + adiciones - deducciones - perdidas; ISR = base x tasa; saldo = ISR - anticipos - retenciones - creditos." });
            }
            var final = result.Months.LastOrDefault();
            // With no months the totals keep their defaults.
            if (final != null) { result.TotalTaxableIncome = final.AccumulatedTaxableIncome; result.IncomeTaxLiability = final.IncomeTaxLiability; result.AccumulatedProvision = R(request.OpeningTaxProvision + result.Months.Sum(x => x.IncomeTaxExpense)); result.IncomeTaxPrepayments = final.IncomeTaxPrepayments; result.NetIncomeTaxPayable = final.NetIncomeTaxPayable; result.BalanceInFavor = final.BalanceInFavor; result.NextMonthlyAdvance = final.NextMonthlyAdvance; }
            // Runs even with no months; a zero total then yields a debit and credit of zero.
            BuildEntry(result);
            if (months.Count == 0) result.Warnings.Add(Warn("NO_MONTHS", "No existen meses para calcular la provision."));
            if (request.NetMarginPercent == 0m) result.Warnings.Add(Warn("NO_MARGIN", "El margen neto es cero; la provision dependera exclusivamente de ajustes fiscales."));
            // Compared on full-year cumulative amounts before flooring, so it fires only when the
            // final base was clipped to zero.
            if (request.TaxLossesApplied > (cumProfit + cumAdditions - cumDeductions)) result.Warnings.Add(Warn("LOSSES", "Las perdidas aplicadas exceden la renta antes de perdidas; la base se limita a cero."));
            return result;
        }

        private static void BuildEntry(IncomeTaxProvisionResult result)
        {
            // Sum of monthly expenses; its sign picks between posting a provision and reversing
            // one.
            decimal total = result.Months.Sum(x => x.IncomeTaxExpense);
            if (total >= 0m) { result.SuggestedEntry.Add(new SuggestedAccountingEntryLine { Account = "Gasto de ISR", Description = "Provision corriente acumulada", Debit = R(total) }); result.SuggestedEntry.Add(new SuggestedAccountingEntryLine { Account = "ISR por pagar", Description = "Provision corriente acumulada", Credit = R(total) }); }
            else { result.SuggestedEntry.Add(new SuggestedAccountingEntryLine { Account = "ISR por pagar", Description = "Reversion de provision", Debit = R(-total) }); result.SuggestedEntry.Add(new SuggestedAccountingEntryLine { Account = "Gasto de ISR", Description = "Reversion de provision", Credit = R(-total) }); }
        }
        /// <summary>
        /// Every warning from this engine shares severity "Media" and one source label.
        /// </summary>
        private static ProjectionWarning Warn(string code, string message) { return new ProjectionWarning { Severity = "Media", Code = code, Message = message, Source = "Provision ISR" }; }
        /// <summary>
        /// Two decimals, with midpoints rounded away from zero: 2.345 becomes 2.35 and -2.345
        /// becomes -2.35.
        /// </summary>
        private static decimal R(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }
    }
}
