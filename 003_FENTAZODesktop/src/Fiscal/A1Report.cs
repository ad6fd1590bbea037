/*
 * Data shapes passed into and out of the A-1 calculation: the input bundle, the report with one
 * line per catalog box, the components that explain each line, and the issues found. Line amounts
 * are kept in the box's presented sign and split by origin (ledger accounts, period result and
 * adjustments), so every final figure can be traced back to its parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// One contribution to a line. For ledger parts, OriginalBalance holds the whole account
    /// balance in box sign; for result parts it equals the amount, and for adjustments it is 0.
    /// AllocatedAmount is what was added to the line.
    /// </summary>
    public sealed class A1LineComponent
    {
        public string SourceType { get; set; }
        public string? AccountListId { get; set; }
        public string AccountName { get; set; }
        public string? AccountType { get; set; }
        public decimal OriginalBalance { get; set; }
        public decimal AllocatedAmount { get; set; }
        public string Mode { get; set; }
        public string? Reference { get; set; }
    }

    public sealed class A1ReportLine
    {
        public string Code { get; set; }
        public string Section { get; set; }
        public string Name { get; set; }
        public A1BoxKind Kind { get; set; }
        public string Formula { get; set; }
        /// <summary>
        /// The calculator sets Level to 0 for totals and 1 for details.
        /// </summary>
        public int Level { get; set; }
        public decimal QbAmount { get; set; }
        public decimal ResultAmount { get; set; }
        public decimal AdjustmentAmount { get; set; }
        public decimal? AuxiliaryAmount { get; set; }
        /// <summary>
        /// Example: a result box with ResultAmount 2,000.00 and AdjustmentAmount -200.00 has
        /// OriginalAmount 2,000.00 and FinalAmount 1,800.00.
        /// </summary>
        public decimal OriginalAmount => QbAmount + ResultAmount;
        public decimal FinalAmount => OriginalAmount + AdjustmentAmount;
        public bool IsTotal => Kind == A1BoxKind.Total;
        public string Label => Code + " — " + Name;
        public List<A1LineComponent> Components { get; set; } = new List<A1LineComponent>();
    }

    public sealed class A1Issue
    {
        public A1IssueSeverity Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string? BoxCode { get; set; }
        public decimal? Difference { get; set; }
        public List<string> AccountListIds { get; set; } = new List<string>();
        public List<string> AccountNames { get; set; } = new List<string>();

        public string SeverityText => Severity == A1IssueSeverity.Blocking ? "Bloqueo" : "Advertencia";
        public string AccountsText => string.Join(", ", AccountNames);
    }

    public sealed class A1CalculationInput
    {
        /// <summary>
        /// Catalog may be left null, in which case Calculate resolves it and writes it back here. A
        /// null Snapshot skips account allocation and the period result.
        /// </summary>
        public A1CatalogVersion Catalog { get; set; } = null!;
        public A1ConfigVersion Config { get; set; } = null!;
        public A1BalanceSnapshot Snapshot { get; set; } = null!;
        public List<A1AuxiliaryEntry> AuxiliaryEntries { get; set; } = new List<A1AuxiliaryEntry>();
        public List<A1PresentationAdjustment> Adjustments { get; set; } = new List<A1PresentationAdjustment>();
        public decimal? LinkedResult { get; set; }
        public string? LinkedResultLabel { get; set; }
        public string? LinkedBoxLabel { get; set; }
        public Dictionary<string, decimal> LinkedBoxValues { get; set; } = new Dictionary<string, decimal>();
    }

    public sealed class A1Report
    {
        public string FormCode { get; set; } = "A1";
        public string CompanyKey { get; set; }
        public int FiscalYear { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime ClosingDate { get; set; }
        public string CatalogVersion { get; set; }
        public long ConfigVersionId { get; set; }
        public int ConfigVersionNo { get; set; }
        public long? SnapshotId { get; set; }
        public DateTime GeneratedAt { get; set; }
        public string GeneratedBy { get; set; }
        public decimal Tolerance { get; set; }
        public decimal CurrentYearResult { get; set; }
        public decimal? ProfitAndLossNetIncome { get; set; }
        public decimal? LinkedResult { get; set; }

        public List<A1ReportLine> Lines { get; set; } = new List<A1ReportLine>();
        public List<A1Issue> Issues { get; set; } = new List<A1Issue>();

        /// <summary>
        /// Approval requires only the absence of blocking issues; warnings do not prevent it.
        /// </summary>
        public bool CanApprove => !Issues.Any(i => i.Severity == A1IssueSeverity.Blocking);
        public IEnumerable<A1Issue> BlockingIssues => Issues.Where(i => i.Severity == A1IssueSeverity.Blocking);
        public IEnumerable<A1Issue> Warnings => Issues.Where(i => i.Severity == A1IssueSeverity.Warning);

        /// <summary>
        /// Codes are matched without case but are not trimmed.
        /// </summary>
        public A1ReportLine? Find(string code) =>
            Lines.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// An unknown code reads as 0, the same as a line with no amount.
        /// </summary>
        public decimal Amount(string code) => Find(code)?.FinalAmount ?? 0m;
    }
}
