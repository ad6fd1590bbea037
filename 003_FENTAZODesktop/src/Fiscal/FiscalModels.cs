/*
 * Plain data types shared by the fiscal code. They cover a source document and a transaction with
 * its tax amounts, manual adjustments, a normalization result, and declaration lines grouped into
 * a draft. They also include a rounding helper and small types for box choices and section groups.
 * Besides trivial property accessors, the only logic here is the computed properties, the draft's
 * lookups and FiscalMoney.Round. Collection properties start empty but have public setters, so
 * callers can still assign null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// One fiscal document with its counterparty, receipt numbers and tax amounts. It carries a
    /// free-text DocumentType and a ModifiedNcf.
    /// </summary>
    public sealed class FiscalSourceDocument
    {
        public string SourceTxnId { get; set; }
        public FiscalDirection Direction { get; set; }
        public string DocumentType { get; set; }
        public DateTime TxnDate { get; set; }
        public DateTime? RelatedDocumentDate { get; set; }
        public string Ncf { get; set; }
        public string ModifiedNcf { get; set; }
        public string CounterpartyTaxId { get; set; }
        public string CounterpartyName { get; set; }
        public string IncomeCategory { get; set; }
        public string PaymentMethod { get; set; }
        public Dictionary<string, decimal> PaymentAmounts { get; set; } = new Dictionary<string, decimal>();
        public decimal Subtotal { get; set; }
        public decimal Itbis { get; set; }
        public decimal ItbisWithheld { get; set; }
        public decimal ItbisPerceived { get; set; }
        public decimal IsrWithheld { get; set; }
        public decimal IsrPerceived { get; set; }
        public decimal Isc { get; set; }
        public decimal OtherTaxes { get; set; }
        public decimal LegalTip { get; set; }
        public decimal GoodsAmount { get; set; }
        public decimal ServicesAmount { get; set; }
        public decimal ItbisCost { get; set; }
        public decimal ItbisProportional { get; set; }
        public decimal ItbisAdvance { get; set; }
        public string IsrRetentionType { get; set; }
        public string Status { get; set; }
        public string AccountFullName { get; set; }
        public bool IsVoided { get; set; }
    }

    /// <summary>
    /// Has the same amount fields as FiscalSourceDocument, but adds a FiscalDocumentKind, an NCF
    /// prefix, a total and per-transaction warnings.
    /// </summary>
    public sealed class FiscalTransaction
    {
        public string SourceTxnId { get; set; }
        public FiscalDirection Direction { get; set; }
        public FiscalDocumentKind Kind { get; set; }
        public DateTime TxnDate { get; set; }
        public DateTime? RelatedDocumentDate { get; set; }
        public string Ncf { get; set; }
        public string NcfPrefix { get; set; }
        public string CounterpartyTaxId { get; set; }
        public string CounterpartyName { get; set; }
        public string IncomeCategory { get; set; }
        public string PaymentMethod { get; set; }
        public Dictionary<string, decimal> PaymentAmounts { get; set; } = new Dictionary<string, decimal>();
        public decimal Subtotal { get; set; }
        public decimal Itbis { get; set; }
        public decimal Total { get; set; }
        public decimal ItbisWithheld { get; set; }
        public decimal ItbisPerceived { get; set; }
        public decimal IsrWithheld { get; set; }
        public decimal IsrPerceived { get; set; }
        public decimal Isc { get; set; }
        public decimal OtherTaxes { get; set; }
        public decimal LegalTip { get; set; }
        public decimal GoodsAmount { get; set; }
        public decimal ServicesAmount { get; set; }
        public decimal ItbisCost { get; set; }
        public decimal ItbisProportional { get; set; }
        public decimal ItbisAdvance { get; set; }
        public string IsrRetentionType { get; set; }
        public bool IsVoided { get; set; }
        public string Status { get; set; }
        public string AccountFullName { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// True only for the CreditMemo and VendorCredit kinds; every other kind reads as false.
        /// </summary>
        public bool IsCredit { get { return Kind == FiscalDocumentKind.CreditMemo || Kind == FiscalDocumentKind.VendorCredit; } }
    }

    public sealed class FiscalAdjustment
    {
        public string FormCode { get; set; }
        public string BoxCode { get; set; }
        public decimal Amount { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Holds FiscalTransaction items together with blocking errors and warnings, each in its own
    /// list.
    /// </summary>
    public sealed class FiscalNormalizationResult
    {
        public List<FiscalTransaction> Transactions { get; set; } = new List<FiscalTransaction>();
        public List<string> BlockingErrors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class DeclarationLine
    {
        public string FormCode { get; set; }
        public string BoxCode { get; set; }
        public string Section { get; set; }
        public string Name { get; set; }
        public string Formula { get; set; }
        public decimal AutomaticAmount { get; set; }
        public decimal AdjustmentAmount { get; set; }
        /// <summary>
        /// The total is computed each time it is read, so changing either amount updates it; it
        /// cannot be set directly.
        /// </summary>
        public decimal Total { get { return AutomaticAmount + AdjustmentAmount; } }
        public decimal? TaxableBase { get; set; }
        public int? Count { get; set; }
        public string LineStatus { get; set; }
        public string SourceTxnIds { get; set; }
        public string Notes { get; set; }
    }

    public sealed class DeclarationDraft
    {
        public string FormCode { get; set; }
        public string RuleSetVersion { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public List<DeclarationLine> Lines { get; set; } = new List<DeclarationLine>();
        public List<string> BlockingErrors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// Export is allowed exactly when the blocking error list is empty; warnings never block
        /// it.
        /// </summary>
        public bool CanExport { get { return BlockingErrors.Count == 0; } }
        /// <summary>
        /// Matches on the box code alone, ignoring case and the form code. When two forms share a
        /// box code, the first line in list order wins.
        /// </summary>
        public DeclarationLine Find(string boxCode)
        {
            return Lines.FirstOrDefault(l => string.Equals(l.BoxCode, boxCode, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Returns zero both for a missing box and for a box whose total is zero, so callers cannot
        /// tell the two apart.
        /// </summary>
        public decimal Amount(string boxCode)
        {
            DeclarationLine line = Find(boxCode);
            return line == null ? 0m : line.Total;
        }
        /// <summary>
        /// Both codes are compared ignoring case; the first line in list order that matches both is
        /// returned.
        /// </summary>
        public DeclarationLine Find(string formCode, string boxCode)
        {
            return Lines.FirstOrDefault(l =>
                string.Equals(l.FormCode, formCode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(l.BoxCode, boxCode, StringComparison.OrdinalIgnoreCase));
        }
        public decimal Amount(string formCode, string boxCode)
        {
            DeclarationLine line = Find(formCode, boxCode);
            return line == null ? 0m : line.Total;
        }
    }

    public static class FiscalMoney
    {
        /// <summary>
        /// Rounds to cents with halves away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35,
        /// whereas banker's rounding would give 2.34.
        /// </summary>
        public static decimal Round(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }
    }

    /// <summary>A selectable declaration box.</summary>
    public sealed class FiscalBoxChoice
    {
        public string FormCode { get; set; }
        public string BoxCode { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The label joins the box code and name with an em dash, for example "22 — " followed by
        /// the name.
        /// </summary>
        public string Label { get { return BoxCode + " — " + Name; } }
    }

    /// <summary>One named group of declaration lines.</summary>
    public sealed class FiscalSectionGroup
    {
        public string Tab { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// A sort key for the group; nothing in this type orders or validates it.
        /// </summary>
        public int Order { get; set; }
        public List<DeclarationLine> Lines { get; set; } = new List<DeclarationLine>();
    }
}
