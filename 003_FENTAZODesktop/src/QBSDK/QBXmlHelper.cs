/*
 * Builds qbXML request strings for company, customer and invoice queries, and turns the XML
 * responses into readable text. The qbXML version is read from app settings into a static cache
 * guarded by a lock. Each instance copies that version when it is constructed, so
 * RefreshQBXMLVersion only affects helpers created afterwards. Customer and invoice queries are
 * paged: the first request passes no iterator ID, ExtractIteratorInfo reads the ID and remaining
 * count from the response, and the caller sends the ID back while HasMoreData is true. The parse
 * methods catch exceptions and return error text instead of throwing.
 */
using System;
using System.Text;
using System.Xml;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Helper class for creating and parsing QBXML requests and responses
    /// </summary>
    public class QBXmlHelper
    {
        /// <summary>
        /// Per-instance copy of the version, set once in the constructor; clearing the static cache
        /// later does not change it.
        /// </summary>
        private readonly string qbXmlVersion;
        
        // Cache para la versión configurada (para no leerla en cada llamada)
        private static string _cachedQBXMLVersion = null;
        /// <summary>
        /// Shared by GetQBXMLVersion and RefreshQBXMLVersion, so a reset cannot interleave with the
        /// null check and the assignment.
        /// </summary>
        private static readonly object _versionLock = new object();
        
        public QBXmlHelper()
        {
            // Snapshot taken here; every request built by this instance uses this value.
            qbXmlVersion = GetQBXMLVersion();
        }
        
        /// <summary>
        /// Obtiene la versión qbXML configurada en App.config
        /// NO intenta detectar automáticamente - usa configuración manual
        /// </summary>
        private static string GetQBXMLVersion()
        {
            // The check and the fill happen under the lock, so concurrent first callers read the
            // setting only once.
            lock (_versionLock)
            {
                if (_cachedQBXMLVersion == null)
                {
                    // SIEMPRE usar configuración manual - no detectar automáticamente
                    _cachedQBXMLVersion = System.Configuration.ConfigurationManager.AppSettings["QbXmlVersion"] ?? "13.0";
                    // This message is written on every cache fill, including when the value came
                    // from configuration rather than the fallback.
                    System.Diagnostics.Debug.WriteLine($"⚠️ Usando versión fallback inicial: {_cachedQBXMLVersion}");
                }
                
                return _cachedQBXMLVersion;
            }
        }
        
        /// <summary>
        /// Limpia el cache de versión qbXML para que se vuelva a leer la próxima vez
        /// </summary>
        public static void RefreshQBXMLVersion()
        {
            lock (_versionLock)
            {
                // Setting the cache to null makes the next GetQBXMLVersion call read configuration
                // again; existing instances keep their own copy.
                _cachedQBXMLVersion = null;
                System.Diagnostics.Debug.WriteLine("Cache de versión qbXML limpiado - se detectará nueva versión en próxima consulta");
            }
        }
        
        /// <summary>
        /// Creates a Company Query request
        /// </summary>
        public string CreateCompanyQuery()
        {
            StringBuilder qbxml = new StringBuilder();
            qbxml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // The cached version goes into the qbxml processing instruction, which tells the
            // receiver which schema version to apply.
            qbxml.AppendLine($"<?qbxml version=\"{qbXmlVersion}\"?>");
            qbxml.AppendLine("<QBXML>");
            // stopOnError makes processing halt at the first failing request in the message set.
            qbxml.AppendLine("  <QBXMLMsgsRq onError=\"stopOnError\">");
            qbxml.AppendLine("    <CompanyQueryRq requestID=\"1\">");
            // IncludeRetElement limits the response to the listed fields;
            // ParseCompanyQueryResponse reads CompanyName and Address from them.
            qbxml.AppendLine("      <IncludeRetElement>Name</IncludeRetElement>");
            qbxml.AppendLine("      <IncludeRetElement>CompanyName</IncludeRetElement>");
            qbxml.AppendLine("      <IncludeRetElement>Address</IncludeRetElement>");
            qbxml.AppendLine("    </CompanyQueryRq>");
            qbxml.AppendLine("  </QBXMLMsgsRq>");
            qbxml.AppendLine("</QBXML>");
            
            return qbxml.ToString();
        }
        
        /// <summary>
        /// Creates a Customer Query request with IteratorID support
        /// </summary>
        public string CreateCustomerQueryWithIterator(string iteratorId = null)
        {
            StringBuilder qbxml = new StringBuilder();
            qbxml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            qbxml.AppendLine($"<?qbxml version=\"{qbXmlVersion}\"?>");
            qbxml.AppendLine("<QBXML>");
            qbxml.AppendLine("  <QBXMLMsgsRq onError=\"stopOnError\">");
            // A null or empty iteratorId produces iterator="Start"; any other value produces
            // "Continue". For example, CreateCustomerQueryWithIterator() starts paging, and
            // passing the ID from the previous response requests the next page.
            qbxml.Append($"    <CustomerQueryRq requestID=\"1\" iterator=\"{(string.IsNullOrEmpty(iteratorId) ? "Start" : "Continue")}\"");
            
            // Add IteratorID for subsequent requests
            if (!string.IsNullOrEmpty(iteratorId))
            {
                // The ID is inserted exactly as given, so it should be the IteratorID returned by
                // ExtractIteratorInfo for the previous page.
                qbxml.Append($" iteratorID=\"{iteratorId}\"");
            }
            qbxml.AppendLine(">");
            
            // Each page returns at most 100 customers; the rest are reported through
            // iteratorRemainingCount.
            qbxml.AppendLine("      <MaxReturned>100</MaxReturned>"); // Reasonable limit
            qbxml.AppendLine("      <IncludeRetElement>Name</IncludeRetElement>");
            qbxml.AppendLine("      <IncludeRetElement>FullName</IncludeRetElement>");
            qbxml.AppendLine("      <IncludeRetElement>CompanyName</IncludeRetElement>");
            qbxml.AppendLine("    </CustomerQueryRq>");
            qbxml.AppendLine("  </QBXMLMsgsRq>");
            qbxml.AppendLine("</QBXML>");
            
            return qbxml.ToString();
        }
        
        /// <summary>
        /// Creates an Invoice Query request with IteratorID support
        /// </summary>
        public string CreateInvoiceQueryWithIterator(string iteratorId = null)
        {
            StringBuilder qbxml = new StringBuilder();
            qbxml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            qbxml.AppendLine($"<?qbxml version=\"{qbXmlVersion}\"?>");
            qbxml.AppendLine("<QBXML>");
            qbxml.AppendLine("  <QBXMLMsgsRq onError=\"stopOnError\">");
            // Same Start/Continue selection as the customer query, driven by whether iteratorId is
            // null or empty.
            qbxml.Append($"    <InvoiceQueryRq requestID=\"1\" iterator=\"{(string.IsNullOrEmpty(iteratorId) ? "Start" : "Continue")}\"");
            
            // Add IteratorID for subsequent requests
            if (!string.IsNullOrEmpty(iteratorId))
            {
                qbxml.Append($" iteratorID=\"{iteratorId}\"");
            }
            qbxml.AppendLine(">");
            
            // Invoice pages return at most 50 records each, so the same total takes twice as many
            // round trips as customers would.
            qbxml.AppendLine("      <MaxReturned>50</MaxReturned>"); // Smaller batches for invoices
            qbxml.AppendLine("      <IncludeRetElement>TxnID</IncludeRetElement>");
            qbxml.AppendLine("      <IncludeRetElement>RefNumber</IncludeRetElement>");
            qbxml.AppendLine("      <IncludeRetElement>TxnDate</IncludeRetElement>");
            qbxml.AppendLine("      <IncludeRetElement>TotalAmount</IncludeRetElement>");
            qbxml.AppendLine("      <IncludeRetElement>CustomerRef</IncludeRetElement>");
            qbxml.AppendLine("    </InvoiceQueryRq>");
            qbxml.AppendLine("  </QBXMLMsgsRq>");
            qbxml.AppendLine("</QBXML>");
            
            return qbxml.ToString();
        }
        
        /// <summary>
        /// Parses Company Query response
        /// </summary>
        public string ParseCompanyQueryResponse(string responseXml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Malformed XML makes LoadXml throw; the catch below turns that into an error
                // string.
                doc.LoadXml(responseXml);
                
                // The descendant search takes the first CompanyRet anywhere in the response,
                // regardless of nesting.
                XmlNode companyRet = doc.SelectSingleNode("//CompanyRet");
                if (companyRet == null)
                {
                    // A response without CompanyRet yields this message instead of an exception,
                    // so callers always get a string back.
                    return "No se encontró información de la compañía";
                }
                
                StringBuilder result = new StringBuilder();
                result.AppendLine("Información de la Compañía:");
                result.AppendLine("===========================");
                
                // Company Name
                XmlNode companyName = companyRet.SelectSingleNode("CompanyName");
                // Missing fields are skipped rather than printed empty, so the output only lists
                // what the response contained.
                if (companyName != null)
                    result.AppendLine($"Nombre: {companyName.InnerText}");
                
                // Address
                XmlNode address = companyRet.SelectSingleNode("Address");
                if (address != null)
                {
                    result.AppendLine("Dirección:");
                    XmlNode addr1 = address.SelectSingleNode("Addr1");
                    // Address parts are printed in a fixed order (Addr1, Addr2, City, State,
                    // PostalCode), each on its own line indented by two spaces; absent parts leave
                    // no blank line.
                    if (addr1 != null) result.AppendLine($"  {addr1.InnerText}");
                    
                    XmlNode addr2 = address.SelectSingleNode("Addr2");
                    if (addr2 != null) result.AppendLine($"  {addr2.InnerText}");
                    
                    XmlNode city = address.SelectSingleNode("City");
                    if (city != null) result.AppendLine($"  {city.InnerText}");
                    
                    XmlNode state = address.SelectSingleNode("State");
                    if (state != null) result.AppendLine($"  {state.InnerText}");
                    
                    XmlNode postalCode = address.SelectSingleNode("PostalCode");
                    if (postalCode != null) result.AppendLine($"  {postalCode.InnerText}");
                }
                
                return result.ToString();
            }
            catch (Exception ex)
            {
                // Errors come back as ordinary text, so a caller can only tell them from a result
                // by their content.
                return $"Error parseando respuesta: {ex.Message}";
            }
        }
        
        /// <summary>
        /// Extracts iterator information from a response
        /// </summary>
        public IteratorInfo ExtractIteratorInfo(string responseXml)
        {
            // Defaults are a null IteratorID, a RemainingCount of 0 and HasMoreData false, which
            // is what the caller receives if nothing is found or parsing fails.
            var iteratorInfo = new IteratorInfo();
            
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseXml);
                
                // Extract IteratorID
                XmlNode iteratorIdNode = doc.SelectSingleNode("//@iteratorID");
                if (iteratorIdNode != null)
                {
                    iteratorInfo.IteratorID = iteratorIdNode.InnerText;
                }
                
                // Extract IteratorRemainingCount
                XmlNode remainingCountNode = doc.SelectSingleNode("//@iteratorRemainingCount");
                // HasMoreData requires both a non-empty ID and a positive count; for example, an
                // ID with iteratorRemainingCount="0" gives false, ending the paging loop.
                if (remainingCountNode != null)
                {
                    // int.Parse throws on non-numeric text; the catch then returns with IteratorID
                    // already set but HasMoreData still false.
                    iteratorInfo.RemainingCount = int.Parse(remainingCountNode.InnerText);
                }
                
                // Determine if there are more records
                iteratorInfo.HasMoreData = !string.IsNullOrEmpty(iteratorInfo.IteratorID) && 
                                         iteratorInfo.RemainingCount > 0;
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output; the method still returns whatever was
                // filled in before the exception.
                System.Diagnostics.Debug.WriteLine($"Error extrayendo información del iterator: {ex.Message}");
            }
            
            return iteratorInfo;
        }
        
        /// <summary>
        /// Parses Customer Query response
        /// </summary>
        public System.Collections.Generic.List<string> ParseCustomerQueryResponse(string responseXml)
        {
            var results = new System.Collections.Generic.List<string>();
            
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseXml);
                
                // Every CustomerRet in the response becomes one entry in the list, in document
                // order.
                XmlNodeList customerNodes = doc.SelectNodes("//CustomerRet");
                
                foreach (XmlNode customer in customerNodes)
                {
                    var info = new StringBuilder();
                    
                    XmlNode name = customer.SelectSingleNode("Name");
                    // When Name is absent, the line starts with " | " because the later fields
                    // always prepend the separator.
                    if (name != null) info.Append($"Nombre: {name.InnerText}");
                    
                    XmlNode fullName = customer.SelectSingleNode("FullName");
                    // FullName is shown only when its text differs from Name; if Name is missing,
                    // name?.InnerText is null and FullName is always shown.
                    if (fullName != null && fullName.InnerText != name?.InnerText) 
                        info.Append($" | Nombre completo: {fullName.InnerText}");
                    
                    XmlNode companyName = customer.SelectSingleNode("CompanyName");
                    if (companyName != null) info.Append($" | Empresa: {companyName.InnerText}");
                    
                    // A customer with none of the three fields still adds an empty string, so the
                    // list count matches the number of CustomerRet nodes.
                    results.Add(info.ToString());
                }
            }
            catch (Exception ex)
            {
                // The error text is appended after any customers already added, so a failure
                // mid-loop leaves a partial list followed by the message.
                results.Add($"Error parseando respuesta: {ex.Message}");
            }
            
            return results;
        }
        
        /// <summary>
        /// Parses Invoice Query response
        /// </summary>
        public System.Collections.Generic.List<string> ParseInvoiceQueryResponse(string responseXml)
        {
            var results = new System.Collections.Generic.List<string>();
            
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(responseXml);
                
                // Every InvoiceRet is formatted into one line; CustomerRef is requested by the
                // query but is not included in this output.
                XmlNodeList invoiceNodes = doc.SelectNodes("//InvoiceRet");
                
                foreach (XmlNode invoice in invoiceNodes)
                {
                    var info = new StringBuilder();
                    
                    XmlNode txnId = invoice.SelectSingleNode("TxnID");
                    // Fields are joined with " | "; a missing TxnID leaves the line starting with
                    // the separator.
                    if (txnId != null) info.Append($"ID: {txnId.InnerText}");
                    
                    XmlNode refNumber = invoice.SelectSingleNode("RefNumber");
                    if (refNumber != null) info.Append($" | Ref: {refNumber.InnerText}");
                    
                    XmlNode txnDate = invoice.SelectSingleNode("TxnDate");
                    if (txnDate != null) info.Append($" | Fecha: {txnDate.InnerText}");
                    
                    XmlNode totalAmount = invoice.SelectSingleNode("TotalAmount");
                    if (totalAmount != null) info.Append($" | Total: {totalAmount.InnerText}");
                    
                    // An invoice with none of the read fields still adds an empty string to keep
                    // the count aligned with InvoiceRet nodes.
                    results.Add(info.ToString());
                }
            }
            catch (Exception ex)
            {
                // As with customers, the message follows any invoices already formatted before the
                // failure.
                results.Add($"Error parseando respuesta: {ex.Message}");
            }
            
            return results;
        }
    }
    
    /// <summary>
    /// Information about an iterator for paginated queries
    /// </summary>
    public class IteratorInfo
    {
        /// <summary>
        /// Null until a response with an iteratorID attribute is parsed; pass it back to the query
        /// builders to continue.
        /// </summary>
        public string IteratorID { get; set; }
        /// <summary>
        /// Records still waiting on the server after this page, as reported by
        /// iteratorRemainingCount; 0 when absent.
        /// </summary>
        public int RemainingCount { get; set; }
        /// <summary>
        /// Set only by ExtractIteratorInfo, true when an ID exists and RemainingCount is above
        /// zero.
        /// </summary>
        public bool HasMoreData { get; set; }
    }
}
