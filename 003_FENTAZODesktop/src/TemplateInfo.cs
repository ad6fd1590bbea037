/*
 * Holds one settings-grid row: the ListID, Name and Type of an entry read from the qbXML response,
 * plus its assigned ComprobanteType and TipoComprobante607. It raises no change notifications, so
 * the window refreshes the grid itself after each edit.
 */
namespace FENTAZO_Desktop
{
    public class TemplateInfo
    {
        public string ListID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string ComprobanteType { get; set; }
        public string Description { get; set; }
        public string TipoComprobante607 { get; set; }
        public string TipoComprobanteE { get; set; }

        public TemplateInfo()
        {
            ListID = string.Empty;
            Name = string.Empty;
            Type = string.Empty;
            ComprobanteType = "Factura";
            Description = string.Empty;
            TipoComprobante607 = "B01";
            TipoComprobanteE = string.Empty;
        }
    }
}
