/*
 * Defines the data shapes for the IT-1 summary and its source records, plus two fixed lookup
 * tables for receipt types and payment methods. IT1SummaryResponse groups six lists of
 * IT1SummaryLine with the period and a record count; the export helper reads it one section at a
 * time. IT1SummaryLine raises PropertyChanged on every set, so listeners such as data bindings are
 * told when a line changes. The 607 and 606 record classes are plain property bags with no logic,
 * and the static classes hold read-only reference data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FENTAZO_Desktop
{
    // === RESPONSE MODELS ===
    public class IT1SummaryResponse
    {
        /// <summary>
        /// Every list starts empty rather than null, so the export loops and the Header.Any() check
        /// work on a fresh instance. Assigning null later removes that guarantee.
        /// </summary>
        public List<IT1SummaryLine> Header { get; set; } = new List<IT1SummaryLine>();
        public List<IT1SummaryLine> Collection1 { get; set; } = new List<IT1SummaryLine>();
        public List<IT1SummaryLine> Collection2 { get; set; } = new List<IT1SummaryLine>();
        public List<IT1SummaryLine> Collection3 { get; set; } = new List<IT1SummaryLine>();
        public List<IT1SummaryLine> Collection4 { get; set; } = new List<IT1SummaryLine>();
        public List<IT1SummaryLine> Collection5 { get; set; } = new List<IT1SummaryLine>();
        /// <summary>
        /// Count is a reported total; nothing here ties it to the number of lines in the lists.
        /// </summary>
        public int Count { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// Defaults to local time when the object is constructed, not when it is exported.
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// One labelled amount in a summary section. Count and Value are nullable so a missing number
    /// can be told apart from zero: a null Count shows as a blank, and a null Value prints as "RD$
    /// 0.00" in HTML but as an empty CSV field. Group is a plain int and defaults to 0.
    /// </summary>
    public class IT1SummaryLine : INotifyPropertyChanged
    {
        private string _name;
        /// <summary>
        /// Hint is stored and notified like the other fields, but neither export writes it.
        /// </summary>
        private string _hint;
        private int? _count;
        private decimal? _value;
        private int _group;

        public string Name
        {
            get => _name;
            set
            {
                // Each setter raises PropertyChanged on every assignment, even when the new value
                // equals the old one.
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public string Hint
        {
            get => _hint;
            set
            {
                _hint = value;
                OnPropertyChanged(nameof(Hint));
            }
        }

        public int? Count
        {
            get => _count;
            set
            {
                _count = value;
                OnPropertyChanged(nameof(Count));
            }
        }

        public decimal? Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        public int Group
        {
            get => _group;
            set
            {
                _group = value;
                OnPropertyChanged(nameof(Group));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional invoke makes raising the event a no-op when nothing is subscribed.
        /// The method is virtual so a subclass can add work around the notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    // === 607 FORMAT MODELS ===
    public class IT1Formato607Data
    {
        /// <summary>
        /// One sales record for the 607 format, tied to a period through PeriodoMes and PeriodoAno.
        /// It carries a separate decimal for each payment form, from CashAmount to BarterAmount,
        /// and each unset amount is 0.
        /// </summary>
        public int Id { get; set; }
        public int PeriodoMes { get; set; }
        public int PeriodoAno { get; set; }
        public string TxnID { get; set; }
        public string RefNumber { get; set; }
        public DateTime TxnDate { get; set; }
        public string CustomerFullName { get; set; }
        public string CustomerAccountNo { get; set; }
        public int Tipo { get; set; }
        public string NCF { get; set; }
        public string ModifiedNCF { get; set; }
        public decimal SubtotalLocal { get; set; }
        public decimal SalesTaxTotalLocal { get; set; }
        public decimal CashAmount { get; set; }
        public decimal CheckTransferAmount { get; set; }
        public decimal CardAmount { get; set; }
        public decimal CreditSaleAmount { get; set; }
        public decimal GiftVoucherAmount { get; set; }
        public decimal BarterAmount { get; set; }
        public decimal ITBISRetenidoTerceros { get; set; }
        public decimal ITBISPercibido { get; set; }
        public decimal RetencionTerceros { get; set; }
        public decimal ISRPercibido { get; set; }
        public decimal ImpuestoSelectivoConsumo { get; set; }
        public decimal OtrosImpuestosTasas { get; set; }
        public decimal MontoPropinaLegal { get; set; }
        public string Category { get; set; }
        public string Status { get; set; }
    }

    // === 606 FORMAT MODELS ===
    public class IT1Formato606Data
    {
        /// <summary>
        /// The purchase-side record for the 606 format. Unlike the 607 record, payment is a single
        /// PaymentMethod string rather than one amount per payment form.
        /// </summary>
        public int Id { get; set; }
        public int PeriodoMes { get; set; }
        public int PeriodoAno { get; set; }
        public string TxnID { get; set; }
        public string RefNumber { get; set; }
        public DateTime TxnDate { get; set; }
        public string DocumentType { get; set; }
        public string VendorFullName { get; set; }
        public string VendorTaxID { get; set; }
        public string NCF { get; set; }
        public string ModifiedNCF { get; set; }
        public decimal TotalInvoicedAmount { get; set; }
        public decimal GoodsAmount { get; set; }
        public decimal ServicesAmount { get; set; }
        public decimal ITBISInvoiced { get; set; }
        public decimal ITBISRetained { get; set; }
        public decimal ITBISCost { get; set; }
        public decimal ISRRetentionAmount { get; set; }
        public decimal LegalTipAmount { get; set; }
        public string PaymentMethod { get; set; }
        public string Status { get; set; }
    }

    // === HELPER CLASSES ===
    public static class IT1NCFTypes
    {
        /// <summary>
        /// Keys are three-character NCF prefixes. Lookups use the default case-sensitive comparer,
        /// so "b01" is not found.
        /// </summary>
        public static readonly Dictionary<string, string> NCFTypes = new Dictionary<string, string>
        {
            { "B01", "Facturas de Crédito Fiscal (01)" },
            { "B02", "Facturas de Consumo (02)" },
            { "B03", "Notas de Débito (03)" },
            { "B04", "Notas de Crédito (04)" },
            { "B11", "Comprobantes de Compras (11)" },
            { "B12", "Registro Único de Ingresos (12)" },
            { "B13", "Comprobante para Gastos Menores (13)" },
            { "B14", "Comprobante para Regímenes Especiales (14)" },
            { "B15", "Comprobantes Gubernamentales (15)" },
            { "B16", "Comprobantes para Exportaciones (16)" },
            { "B17", "Comprobantes de Pagos al Exterior (17)" },
            { "E31", "Factura de Crédito Fiscal Electrónico (Tipo 31)" },
            { "E32", "Factura de Consumo Electrónica (Tipo 32)" },
            { "E33", "Nota de Débito Electrónica (Tipo 33)" },
            { "E34", "Nota de Crédito Electrónica (Tipo 34)" },
            { "E41", "Compras Electrónico (Tipo 41)" },
            { "E43", "Gastos Menores Electrónico (Tipo 43)" },
            { "E44", "Regímenes Especiales Electrónico (Tipo 44)" },
            { "E45", "Gubernamental Electrónico (Tipo 45)" }
        };

        public static string GetDescription(string tipoNCF)
        {
            // Unknown codes fall back to "Tipo " plus the code, e.g. "B99" gives "Tipo B99". A
            // null code makes ContainsKey throw ArgumentNullException. A known code costs two
            // lookups, one to test and one to read.
            return NCFTypes.ContainsKey(tipoNCF) ? NCFTypes[tipoNCF] : $"Tipo {tipoNCF}";
        }
    }

    public static class IT1PaymentMethods
    {
        /// <summary>
        /// Seven fixed labels, each starting with a two-digit code and a hyphen, listed in code
        /// order from 01 to 07.
        /// </summary>
        public static readonly string[] PaymentMethods = new[]
        {
            "01-Efectivo",
            "02-Cheques/Transferencias/Depósitos",
            "03-Tarjeta Crédito/Débito",
            "04-Tarjeta de Crédito",
            "05-Tarjeta de Débito",
            "06-Permuta",
            "07-Otras Formas de Venta"
        };
    }
}
