/*
 * Flat record holding one 606 line with the same fields as Formato606DgiiExcelRow, plus
 * LineNumber, a nullable PaymentDate and other taxes named OtherTaxesAmount. According to its
 * summary it is shared by the TXT and XML writers. It carries no logic of its own.
 */
using System;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Fila común para TxtADGII (TXT Oracle) y DgiiFormato606XmlFile (XML DGII).
    /// </summary>
    public sealed class Formato606TxtRow
    {
        public int LineNumber { get; set; }
        public string VendorTaxId { get; set; }
        public string VendorTaxIdType { get; set; }
        public string TipoBienesServicios { get; set; }
        public string Ncf { get; set; }
        public string ModifiedNcf { get; set; }
        public DateTime DocumentDate { get; set; }
        /// <summary>
        /// Nullable here, so a line without a payment can hold null rather than default(DateTime)
        /// as the Excel row does.
        /// </summary>
        public DateTime? PaymentDate { get; set; }
        public decimal ServicesAmount { get; set; }
        public decimal GoodsAmount { get; set; }
        public decimal TotalInvoicedAmount { get; set; }
        public decimal ItbisInvoiced { get; set; }
        public decimal ItbisRetained { get; set; }
        public decimal ItbisProportional { get; set; }
        public decimal ItbisCost { get; set; }
        public decimal ItbisAdvance { get; set; }
        public decimal ItbisReceived { get; set; }
        public string IsrRetentionType { get; set; }
        public decimal IsrRetentionAmount { get; set; }
        public decimal IsrRetentionAdditionalAmount { get; set; }
        public decimal IscAmount { get; set; }
        public decimal OtherTaxesAmount { get; set; }
        public decimal LegalTipAmount { get; set; }
        public string PaymentMethod { get; set; }
    }
}
