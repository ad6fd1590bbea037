using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Un 609 del período: encabezado, registros y lo que impide enviarlo.</summary>
    public sealed class F609Result
    {
        public int Year { get; set; }
        public int Month { get; set; }
        /// <summary>Solo dígitos.</summary>
        public string CompanyRnc { get; set; }
        /// <summary>Plantilla del IR-17 del período (IR17CalculationService.SelectRuleSet); null antes de junio 2025.</summary>
        public string Ir17Version { get; set; }
        public List<F609Record> Records { get; set; } = new List<F609Record>();
        public List<string> BlockingErrors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>AAAAMM, como lo piden el encabezado y el nombre del TXT: marzo 2025 da "202503".</summary>
        public string Period { get { return Year.ToString("0000") + Month.ToString("00"); } }
        public decimal TotalInvoiced { get { return Records.Sum(r => r.InvoicedAmount); } }
        public decimal TotalIsr { get { return Records.Sum(r => r.IsrWithheld); } }
        public int InvalidRecords { get { return Records.Count(r => !r.IsValid); } }
        /// <summary>El TXT se genera solo sin errores, ni del encabezado ni de los registros, y con algún pago.</summary>
        public bool CanExport { get { return BlockingErrors.Count == 0 && Records.Count > 0 && InvalidRecords == 0; } }
    }

    /// <summary>Una línea del TXT del 609 (campos 1 a 13) y lo que el programa guarda a su lado.</summary>
    public sealed class F609Record
    {
        public string SourceTxnID { get; set; }
        public string TxnType { get; set; }
        public string VendorListID { get; set; }
        public string Name { get; set; }
        /// <summary>1 persona física, 2 persona jurídica.</summary>
        public int TaxIdType { get; set; }
        public string TaxId { get; set; }
        public string CountryCode { get; set; }
        public int ServiceCode { get; set; }
        public int DetailCode { get; set; }
        public bool RelatedParty { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public decimal InvoicedAmount { get; set; }
        public DateTime? RetentionDate { get; set; }
        public decimal PresumedIncome { get; set; }
        public decimal IsrWithheld { get; set; }
        public int Ir17Box { get; set; }
        public decimal Rate { get; set; }
        public string CurrencyCode { get; set; }
        public decimal ExchangeRate { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();

        public bool IsValid { get { return Errors.Count == 0; } }
        public string TaxIdTypeText { get { return TaxIdType == 1 ? "Física" : TaxIdType == 2 ? "Jurídica" : string.Empty; } }
        public string CountryName { get { return F609Catalog.Country(CountryCode) ?? string.Empty; } }
        public string RelatedPartyText { get { return RelatedParty ? "Sí" : "No"; } }
        public string Status { get { return !IsValid ? "Con errores" : Warnings.Count > 0 ? "Revisar" : "OK"; } }
    }

    /// <summary>Una transacción de QuickBooks pagada a un proveedor (factura, cheque o cargo de tarjeta).</summary>
    public sealed class F609Source
    {
        public string TxnType { get; set; }
        public string TxnID { get; set; }
        public string RefNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public string VendorListID { get; set; }
        public string VendorName { get; set; }
        public string CurrencyCode { get; set; }
        public decimal ExchangeRate { get; set; }
        public decimal? DocumentTotal { get; set; }
        /// <summary>Lo pagado en el período; solo en facturas.</summary>
        public decimal? PaidAmount { get; set; }
        public List<F609SourceLine> Lines { get; set; } = new List<F609SourceLine>();
    }

    public sealed class F609SourceLine
    {
        public string AccountListID { get; set; }
        public string AccountFullName { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>Lo que QuickBooks no guarda de un proveedor y el 609 exige (tabla F609VendorConfig).</summary>
    public sealed class F609VendorConfig
    {
        public string VendorListID { get; set; }
        public string VendorName { get; set; }
        public bool IsForeign { get; set; }
        public string LegalName { get; set; }
        public int TaxIdType { get; set; } = 2;
        public string TaxId { get; set; }
        public string CountryCode { get; set; }
        public bool RelatedParty { get; set; }
        public int DetailCode { get; set; }
        /// <summary>Null: la que sugiere el detalle del servicio.</summary>
        public int? Ir17Box { get; set; }
    }

    /// <summary>Resumen de un 609 guardado (tabla Formato609_Periodos).</summary>
    public sealed class F609PeriodInfo
    {
        public int Month { get; set; }
        public int Year { get; set; }
        public DateTime SavedAt { get; set; }
        public int Records { get; set; }
        public decimal TotalInvoiced { get; set; }
        public decimal TotalIsr { get; set; }
        public int Errors { get; set; }
        public DateTime? TxtAt { get; set; }
    }
}
