/*
 * Fetches vendors from QuickBooks, optionally only those changed after a given time, and maps each
 * VendorRet element to a VendorInfo. QueryVendors builds the qbXML request, with its version taken
 * from app settings. It then sends the request through the shared QBSDKManager and parses the
 * reply into a list.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Configuration;

namespace FENTAZO_Desktop.QBSDK
{
    public class QBVendorQuery
    {
        private QBSDKManager qbManager;

        public QBVendorQuery(QBSDKManager manager)
        {
            // The manager is stored as given. A null one surfaces as a NullReferenceException at
            // ProcessRequest, which QueryVendors logs and rethrows.
            qbManager = manager;
        }

        /// <summary>
        /// Consulta proveedores modificados desde una fecha específica
        /// </summary>
        public System.Collections.Generic.List<VendorInfo> QueryVendors(DateTime fromModifiedDate)
        {
            // A failure building or sending the request reaches the caller, so it is not taken for
            // "no changed vendors". A response that cannot be read gives what was read of it.
            try
            {
                string requestXml = BuildVendorQueryXml(fromModifiedDate);
                string responseXml = qbManager.ProcessRequest(requestXml);
                return ParseVendorResponse(responseXml);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error consultando vendors: {ex.Message}");
                // throw; keeps the original exception type and stack trace; nothing is wrapped.
                throw;
            }
        }

        private string BuildVendorQueryXml(DateTime fromModifiedDate)
        {
            // The qbXML version comes from the QbXmlVersion app setting, or 13.0 when that key is
            // absent.
            var qbVersion = ConfigurationManager.AppSettings["QbXmlVersion"] ?? "13.0";
            string dateFilter = "";
            
            // Passing DateTime.MinValue, the default DateTime, leaves out the filter so every
            // vendor is requested. Any later value adds FromModifiedDate, written as
            // yyyy-MM-ddTHH:mm:ss with no offset.
            if (fromModifiedDate > DateTime.MinValue)
            {
                dateFilter = $"<FromModifiedDate>{fromModifiedDate:yyyy-MM-ddTHH:mm:ss}</FromModifiedDate>";
            }

            // continueOnError lets QuickBooks keep processing after an error, and requestID is a
            // fixed tag. IncludeRetElement keeps only the six fields the parser reads.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""{qbVersion}""?>
<QBXML>
    <QBXMLMsgsRq onError=""continueOnError"">
        <VendorQueryRq requestID=""VENDOR-SYNC"">
            {dateFilter}
            <IncludeRetElement>ListID</IncludeRetElement>
            <IncludeRetElement>Name</IncludeRetElement>
            <IncludeRetElement>AccountNumber</IncludeRetElement>
            <IncludeRetElement>CompanyName</IncludeRetElement>
            <IncludeRetElement>IsActive</IncludeRetElement>
            <IncludeRetElement>TimeModified</IncludeRetElement>
        </VendorQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        private System.Collections.Generic.List<VendorInfo> ParseVendorResponse(string responseXml)
        {
            var vendors = new System.Collections.Generic.List<VendorInfo>();
            
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(responseXml);

                var vendorNodes = doc.SelectNodes("//VendorRet");
                if (vendorNodes != null)
                {
                    foreach (XmlNode node in vendorNodes)
                    {
                        // FullName is filled from the Name element. IsActive is true only for the
                        // exact text 'true', so a missing element gives false, unlike the account
                        // parser's default of true.
                        var vendor = new VendorInfo
                        {
                            ListID = node.SelectSingleNode("ListID")?.InnerText ?? "",
                            FullName = node.SelectSingleNode("Name")?.InnerText ?? "",
                            AccountNumber = node.SelectSingleNode("AccountNumber")?.InnerText ?? "",
                            CompanyName = node.SelectSingleNode("CompanyName")?.InnerText ?? "",
                            IsActive = node.SelectSingleNode("IsActive")?.InnerText == "true",
                            LastModified = ParseDate(node.SelectSingleNode("TimeModified")?.InnerText ?? "")
                        };
                        
                        vendors.Add(vendor);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando vendors: {ex.Message}");
            }

            return vendors;
        }

        /// <summary>
        /// An empty or unreadable TimeModified gives DateTime.Now.
        /// </summary>
        private DateTime ParseDate(string dateString)
        {
            if (DateTime.TryParse(dateString, out DateTime result))
                return result;
            return DateTime.Now;
        }

        /// <summary>
        /// Its properties have no initial values, so a VendorInfo built outside the parser can hold
        /// null strings.
        /// </summary>
        public class VendorInfo
        {
            public string ListID { get; set; }
            public string FullName { get; set; }
            public string AccountNumber { get; set; }
            public string CompanyName { get; set; }
            public bool IsActive { get; set; }
            public DateTime LastModified { get; set; }
        }
    }
}
