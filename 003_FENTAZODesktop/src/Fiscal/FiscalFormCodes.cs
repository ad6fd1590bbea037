namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Form codes of the declarations and annexes, as FiscalDeclarationService, the ledger store
    /// and BalanceA1Window take them.
    /// </summary>
    public static class FiscalFormCodes
    {
        public const string IT1 = "IT1";
        public const string IR17 = "IR17";
        public const string IR2 = "IR2";
        public const string B1 = "B1";
        public const string A1 = "A1";
    }
}
