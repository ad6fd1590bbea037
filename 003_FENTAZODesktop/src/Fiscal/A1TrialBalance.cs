using System.Collections.Generic;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Una fila del balance de comprobación, tal como la lista QuickBooks.</summary>
    public sealed class A1TrialBalanceRow
    {
        public string FullName { get; set; }

        public decimal Debit { get; set; }

        public decimal Credit { get; set; }
    }

    /// <summary>
    /// Balance de comprobación importado de QuickBooks.
    /// </summary>
    public sealed class A1TrialBalance
    {
        /// <summary>
        /// Starts with an empty row list, so rows can be added straight away.
        /// </summary>
        public A1TrialBalance()
        {
            Rows = new List<A1TrialBalanceRow>();
        }

        public List<A1TrialBalanceRow> Rows { get; set; }

        /// <summary>
        /// Totals are stored as given; this class does not compute them from Rows.
        /// </summary>
        public decimal TotalDebit { get; set; }

        public decimal TotalCredit { get; set; }

        /// <summary>Indica si QuickBooks mandó una fila de total.</summary>
        public bool HasTotalRow { get; set; }

        public string ReportBasis { get; set; }
    }
}
