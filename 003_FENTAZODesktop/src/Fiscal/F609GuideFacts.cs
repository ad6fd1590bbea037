using System;
using System.Collections.Generic;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Instantánea de lo ya configurado/guardado que alimenta la guía
    /// informativa del Formato 609.
    /// </summary>
    public sealed class F609GuideFacts
    {
        public string CompanyRnc { get; set; }
        public string CompanyName { get; set; }
        public int ForeignVendors { get; set; }
        public int IncompleteVendors { get; set; }
        public int IsrAccounts { get; set; }
        public F609PeriodInfo Period { get; set; }
        /// <summary>
        /// Starts as an empty list, so readers can enumerate it without a null check unless a
        /// caller assigns null.
        /// </summary>
        public List<F609Record> Records { get; set; } = new List<F609Record>();
        public int BillsMissingIn606 { get; set; }
        public int BillsWithIsrIn606 { get; set; }
        /// <summary>Nulo cuando no aplica/no se ha calculado.</summary>
        public decimal? Ir17ForeignIsr { get; set; }
        /// <summary>Fecha de hoy, inyectable para pruebas.</summary>
        public DateTime Today { get; set; } = DateTime.Today;
    }
}
