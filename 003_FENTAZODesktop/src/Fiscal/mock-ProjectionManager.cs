/*
 * Declares the shared vocabulary of the fiscal annex and liquidation workflows. Enums cover
 * choices the code switches on. Static classes of string constants hold the statuses, source
 * types, form codes and field keys that are handled as text. Nothing here holds state or logic, so
 * the constants only work if other code compares against these members rather than against retyped
 * literals.
 */
namespace FENTAZO_Desktop.Fiscal
{
    public enum A1AllocationMode
    {
        Full,
        Percent,
        Amount,
        Remainder,
        Auxiliary
    }

    public enum A1BoxKind
    {
        Detail,
        Total
    }

    /// <summary>
    /// Config and run statuses both use the same Draft text, so a bare status string cannot show
    /// which of the two classes it came from.
    /// </summary>
    public static class A1ConfigStatus
    {
        public const string Draft = "Borrador";
        public const string Locked = "Cerrada";
    }

    public enum A1IssueSeverity
    {
        Blocking,
        Warning
    }

    public static class A1RunStatus
    {
        public const string Draft = "Borrador";
        public const string Approved = "Aprobado";
    }

    public enum A1Side
    {
        Debit,
        Credit
    }

    /// <summary>
    /// Each source type is a plain string, so a misspelled literal elsewhere still compiles but
    /// never equals any of these values.
    /// </summary>
    public static class A1SourceTypes
    {
        public const string QbAccount = "QB_ACCOUNT";
        public const string InventoryAux = "INVENTORY_AUX";
        public const string FixedAssetAux = "FIXED_ASSET_AUX";
        public const string CurrentYearResult = "CURRENT_YEAR_RESULT";
        public const string PresentationAdjustment = "PRESENTATION_ADJUSTMENT";
        public const string AnnexD = "ANEXO_D";
    }

    public enum AnnexAccountScope
    {
        BalanceSheet,
        ProfitAndLoss
    }

    /// <summary>
    /// RunFormCode is a separate value from the per-form codes: in DAnnexForms it equals D, but
    /// here it matches neither J nor Assets.
    /// </summary>
    public static class ComplementaryForms
    {
        public const string J = "J";
        public const string Assets = "ACTIVO";
        public const string RunFormCode = "JACT";
    }

    public static class DAnnexForms
    {
        public const string D = "D";
        public const string D1 = "D-1";
        public const string D2 = "D-2";
        public const string RunFormCode = "D";
    }

    /// <summary>
    /// Members are numbered from 1, so default(FiscalDirection) is 0, which is neither Sale nor
    /// Purchase.
    /// </summary>
    public enum FiscalDirection
    {
        Sale = 1,
        Purchase = 2
    }

    /// <summary>
    /// Without explicit values, members number from 0 in declaration order, so Invoice is 0 and
    /// Adjustment is 7; inserting a member shifts every later value.
    /// </summary>
    public enum FiscalDocumentKind
    {
        Invoice,
        CreditMemo,
        DebitMemo,
        SalesReceipt,
        Bill,
        VendorCredit,
        Voided,
        Adjustment
    }

    public enum Formato606PaymentDateAdjustReason
    {
        None,
        MissingPaymentDateWithRetention,
        PaymentBeforeDocumentWithRetention
    }

    public static class HAnnexForms
    {
        public const string H1 = "H-1";
        public const string H2 = "H-2";
        public const string RunFormCode = "H";
        public const string CatalogVersion = "H-2026.1";
    }

    /// <summary>
    /// Each key joins a form code, a section and a field with colons, e.g. Phone1 is H-1, A and
    /// PHONE1, and its form prefix equals HAnnexForms.H1.
    /// </summary>
    public static class HAnnexKeys
    {
        public const string Phone1 = "H-1:A:PHONE1";
        public const string Phone2 = "H-1:A:PHONE2";
        public const string Email = "H-1:A:EMAIL";
        public const string Street = "H-1:A:STREET";
        public const string StreetNumber = "H-1:A:NUMBER";
        public const string Building = "H-1:A:BUILDING";
        public const string Sector = "H-1:A:SECTOR";
        public const string Municipality = "H-1:A:MUNICIPALITY";
        public const string Province = "H-1:A:PROVINCE";
        public const string Reference = "H-1:A:REFERENCE";
        public const string NoChangeNumber = "H-2:NOCHANGE:NUMBER";
        public const string NoChangeDate = "H-2:NOCHANGE:DATE";
    }

    public enum IR2StepState
    {
        Manual,
        Pending,
        Waiting,
        Draft,
        Approved,
        Stale
    }

    public static class LiquidationForms
    {
        public const string G = "G";
        public const string E = "E";
        public const string IR2 = "IR-2";
        public const string RunFormCode = "IR2";
        public const int LossRows = 5;
    }

    public enum WorksheetBoxKind
    {
        Input,
        Linked,
        Formula
    }
}
