// STAND-IN, not the real program: QuickBooks Desktop and its qbXML request processor (COM ProgIDs
// QBXMLRP2.RequestProcessor*) cannot run here. QBSDKManager and QuickBooksVersionHelper create this
// class only when no ProgID resolves and the environment variable QB_STUB_COMPANY_FILE names a
// company file: an XML file whose root holds the company's *Ret records (CompanyRet, AccountRet,
// VendorRet, ItemServiceRet, BillRet, BillPaymentCheckRet, CheckRet, InvoiceRet, ...) and its
// reports (<ReportRet reportType="TrialBalance">). Each request of a qbXML envelope is answered
// with the records of its kind that match what the request sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace QBXMLRP2Stub
{
    /// <summary>The members the desktop calls late-bound on the request processor.</summary>
    public class RequestProcessor
    {
        /// <summary>The company file the run names, or null.</summary>
        public static string CompanyFile => Environment.GetEnvironmentVariable("QB_STUB_COMPANY_FILE");

        private XElement company;
        private string companyPath;
        /// <summary>Records an open iterator still has to hand out, by iterator ID.</summary>
        private readonly Dictionary<string, List<XElement>> iterators = new Dictionary<string, List<XElement>>();

        public void OpenConnection(string appId, string appName) { }

        public void OpenConnection2(string appId, string appName, int connectionType) { }

        public void CloseConnection() { }

        /// <summary>An empty name means the company file that is open, the one the run names.</summary>
        public string BeginSession(string qbFile, int openMode)
        {
            companyPath = Path.GetFullPath(string.IsNullOrEmpty(qbFile) ? CompanyFile : qbFile);
            company = XDocument.Load(companyPath).Root;
            return Guid.NewGuid().ToString("B");
        }

        public void EndSession(string ticket)
        {
            company = null;
            iterators.Clear();
        }

        public string GetCurrentCompanyFileName(string ticket) => companyPath;

        public string GetHostVersion() => typeof(RequestProcessor).Assembly.GetName().Version.ToString();

        /// <summary>The versions the project's requests declare; this processor reads them all alike.</summary>
        public string[] GetQBXMLVersionsForSession(string ticket) => new[] { "13.0", "16.0" };

        public string ProcessRequest(string ticket, string requestXml)
        {
            var msgs = new XElement("QBXMLMsgsRs");
            foreach (var rq in XDocument.Parse(requestXml).Root.Element("QBXMLMsgsRq").Elements())
            {
                msgs.Add(Answer(rq));
            }
            return "<?xml version=\"1.0\" ?>" + new XElement("QBXML", msgs);
        }

        /// <summary>
        /// XQueryRq gets XQueryRs with the XRet records that match; a report query gets the file's
        /// report of that type; TxnDisplayModRq is acknowledged when its transaction exists. Nothing
        /// found gives the no-match status 1.
        /// </summary>
        private XElement Answer(XElement rq)
        {
            var name = rq.Name.LocalName.Substring(0, rq.Name.LocalName.Length - 2);
            var rs = new XElement(name + "Rs", rq.Attribute("requestID"));
            List<XElement> found;
            if (name == "TxnDisplayMod")
            {
                found = Records(Value(rq, "TxnDisplayModType")).Where(r => Value(r, "TxnID") == Value(rq, "TxnID")).ToList();
            }
            else if (name == "GeneralSummaryReportQuery")
            {
                found = company.Elements("ReportRet")
                    .Where(r => (string)r.Attribute("reportType") == Value(rq, "GeneralSummaryReportType"))
                    .Take(1).Select(r => new XElement(r.Name, r.Elements())).ToList();
                rs.Add(found);
            }
            else
            {
                found = Page(rq, rs, name.EndsWith("Query") ? name.Substring(0, name.Length - 5) : name);
                rs.Add(found);
            }
            rs.SetAttributeValue("statusCode", found.Count > 0 ? "0" : "1");
            rs.SetAttributeValue("statusSeverity", "Info");
            rs.SetAttributeValue("statusMessage", found.Count > 0 ? "Status OK" : "No matching object found");
            return rs;
        }

        /// <summary>ItemQuery covers every Item*Ret kind; other queries their own XRet.</summary>
        private IEnumerable<XElement> Records(string kind)
        {
            return company.Elements().Where(r => r.Name.LocalName == kind + "Ret"
                || kind == "Item" && r.Name.LocalName.StartsWith("Item") && r.Name.LocalName.EndsWith("Ret"));
        }

        /// <summary>
        /// MaxReturned caps the answer. iterator="Start" opens an iterator over the matches;
        /// Continue with its iteratorID attribute hands out the next page, and with no open ID
        /// finds nothing.
        /// </summary>
        private List<XElement> Page(XElement rq, XElement rs, string kind)
        {
            var iterator = (string)rq.Attribute("iterator");
            var id = (string)rq.Attribute("iteratorID");
            List<XElement> rest = null;
            if (iterator == "Continue" && (id == null || !iterators.TryGetValue(id, out rest)))
            {
                return new List<XElement>();
            }
            if (iterator != "Continue")
            {
                rest = Records(kind).Where(r => Matches(rq, r)).Select(r => Shape(rq, r)).ToList();
                id = Guid.NewGuid().ToString("B");
            }
            var page = int.TryParse(Value(rq, "MaxReturned"), out var max) ? rest.Take(max).ToList() : rest;
            if (iterator != null)
            {
                rest = rest.Skip(page.Count).ToList();
                if (rest.Count > 0) iterators[id] = rest; else iterators.Remove(id);
                rs.SetAttributeValue("iteratorRemainingCount", rest.Count);
                rs.SetAttributeValue("iteratorID", id);
            }
            return page;
        }

        /// <summary>
        /// The filters the project sends: TxnID, ListID and FullName lists, the transaction date
        /// range, FromModifiedDate, AccountTypeFilter, EntityFilter, PaidStatus and ActiveStatus
        /// (ActiveOnly unless a ListID or FullName is asked for).
        /// </summary>
        private static bool Matches(XElement rq, XElement r)
        {
            var active = Value(rq, "ActiveStatus") ?? (rq.Element("ListID") != null || rq.Element("FullName") != null ? "All" : "ActiveOnly");
            var paid = Value(rq, "PaidStatus") ?? "All";
            return In(rq, "TxnID", Value(r, "TxnID"))
                && In(rq, "ListID", Value(r, "ListID"))
                && In(rq, "FullName", Value(r, "FullName"))
                && In(rq, "AccountTypeFilter/AccountType", Value(r, "AccountType"))
                && In(rq, "EntityFilter/ListID", Value(r, "VendorRef/ListID|PayeeEntityRef/ListID|CustomerRef/ListID|EntityRef/ListID"))
                && From(Value(r, "TxnDate"), Value(rq, "TxnDateRangeFilter/FromTxnDate"), 1)
                && From(Value(r, "TxnDate"), Value(rq, "TxnDateRangeFilter/ToTxnDate"), -1)
                && From(Value(r, "TimeModified"), Value(rq, "FromModifiedDate"), 1)
                && (paid == "All" || (paid == "PaidOnly") == (Value(r, "IsPaid") == "true"))
                && (active == "All" || r.Element("IsActive") == null || (active == "ActiveOnly") == (Value(r, "IsActive") != "false"));
        }

        /// <summary>
        /// The record keeps only the IncludeRetElement elements when some are named, its lines
        /// only with IncludeLineItems, its links only with IncludeLinkedTxns.
        /// </summary>
        private static XElement Shape(XElement rq, XElement r)
        {
            var keep = rq.Elements("IncludeRetElement").Select(e => e.Value).ToList();
            var lines = Value(rq, "IncludeLineItems") == "true";
            var links = Value(rq, "IncludeLinkedTxns") == "true";
            return new XElement(r.Name, r.Elements().Where(c =>
                (keep.Count == 0 || keep.Contains(c.Name.LocalName))
                && (lines || !(c.Name.LocalName.Contains("Line") && c.Name.LocalName.EndsWith("Ret")))
                && (links || c.Name.LocalName != "LinkedTxn")));
        }

        private static bool In(XElement rq, string path, string value)
        {
            var wanted = rq.XPathSelectElements(path).Select(e => e.Value.Trim()).ToList();
            return wanted.Count == 0 || wanted.Contains(value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>ISO dates compare as text: sign 1 keeps values from the bound on, -1 up to it.</summary>
        private static bool From(string value, string bound, int sign)
        {
            return bound == null || value != null && Math.Sign(string.CompareOrdinal(value, bound.Trim())) * sign >= 0;
        }

        private static string Value(XElement e, string path) => e.XPathSelectElement(path)?.Value.Trim();
    }
}
