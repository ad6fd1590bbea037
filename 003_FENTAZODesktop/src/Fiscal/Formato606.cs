namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Línea del reporte 606 de compras y gastos.
    /// </summary>
    public sealed class Formato606Linea
    {
        public string DocumentType { get; set; }
        public string Ncf { get; set; }
        public string RefNumber { get; set; }
        public string TipoBienesServicios { get; set; }
        public string BienServicio { get; set; }
        public string PaymentMethod { get; set; }
        public string IsrRetentionType { get; set; }
        public decimal GoodsAmount { get; set; }
        public decimal ServicesAmount { get; set; }
        public decimal TotalInvoicedAmount { get; set; }
        public decimal ItbisInvoiced { get; set; }
        public decimal ItbisRetained { get; set; }
        public decimal ItbisProportional { get; set; }
        public decimal IsrRetentionAmount { get; set; }
    }

    /// <summary>
    /// Totales del reporte 606.
    /// </summary>
    public sealed class Formato606Suma
    {
        public int Documentos { get; set; }
        public decimal Bienes { get; set; }
        public decimal Servicios { get; set; }
        public decimal Facturado { get; set; }
        /// <summary>
        /// ItbisSinClasificar is this total minus ItbisBienes and ItbisServicios. For example, 180
        /// with 100 for goods and 50 for services leaves 30. It turns negative when the two parts
        /// exceed the total.
        /// </summary>
        public decimal Itbis { get; set; }
        /// <summary>ITBIS correspondiente a líneas de bienes.</summary>
        public decimal ItbisBienes { get; set; }
        /// <summary>ITBIS correspondiente a líneas de servicios.</summary>
        public decimal ItbisServicios { get; set; }
        public decimal ItbisRetenido { get; set; }
        public decimal ItbisProporcional { get; set; }
        public decimal IsrRetenido { get; set; }

        /// <summary>ITBIS de líneas no clasificables como bienes o servicios.</summary>
        public decimal ItbisSinClasificar => Itbis - ItbisBienes - ItbisServicios;
    }
}
