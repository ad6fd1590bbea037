/*
 * Fetches QuickBooks Desktop check transactions in a date range by sending two qbXML queries,
 * bill-payment checks and then written checks, through the shared QBSDKManager. It parses each
 * response into CheckInfo records, tags each record with its source, merges both lists and sorts
 * them. Control runs from QueryChecks to a Build method, to ProcessRequest, to a response parser,
 * to a per-node parser and then to the static Parse and GetNodeText helpers. Parsing is forgiving:
 * a malformed response becomes an empty list and a bad node is skipped, both logged only to Debug
 * output. Missing fields become empty strings, zero, false or today's date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics; // 👈 for Debug.WriteLine
using System.Globalization;
using System.Linq;
using System.Xml;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Clase para consultar cheques (CheckQueryRq) de QuickBooks Desktop
    /// </summary>
    public class QBCheckQuery
    {
        /// <summary>
        /// The only state the class holds. Every request goes through this injected manager, so
        /// whether a query can run depends entirely on the manager's connection.
        /// </summary>
        private readonly QBSDKManager qbManager;

        public QBCheckQuery(QBSDKManager qbManager)
        {
            // Rejecting null here lets QueryChecks read IsConnected without a null check.
            this.qbManager = qbManager ?? throw new ArgumentNullException("qbManager");
        }

        /// <summary>
        /// Consulta todos los cheques (BillPaymentCheck + Check) en un rango de fechas
        /// y devuelve la lista ordenada por TxnDate y TxnID.
        /// </summary>
        public List<CheckInfo> QueryChecks(DateTime fromDate, DateTime toDate)
        {
            // Every exception in this block is caught below, logged and rethrown wrapped in a
            // plain Exception with the original kept as InnerException. That includes the
            // InvalidOperationException for a missing connection and the rethrows from the two
            // inner blocks, so callers never see the original exception type directly.
            try
            {
                // Checked before any request is built, so nothing is sent when the manager reports
                // no connection.
                if (!qbManager.IsConnected)
                    throw new InvalidOperationException("No hay conexión activa con QuickBooks");

                System.Diagnostics.Debug.WriteLine($"=== QBCheckQuery: consultando cheques desde {fromDate:yyyy-MM-dd} hasta {toDate:yyyy-MM-dd} ===");

                // Receives bill-payment checks first and written checks second. That order does
                // not matter, because the result is re-sorted before it is returned.
                var allChecks = new List<CheckInfo>();

                // ========================================================================
                // 1. BillPaymentCheck (cheques de pago de facturas)
                // ========================================================================
                try
                {
                    // Each source has its own try/catch. A failure in either is written to Debug
                    // output and rethrown, so the caller gets the wrapped exception rather than
                    // a partial list.
                    string rq1 = BuildBillPaymentCheckQueryRq(fromDate, toDate);
                    // The parse methods catch their own errors, so an exception reaching the catch
                    // below comes from building the request or from ProcessRequest.
                    string resp1 = qbManager.ProcessRequest(rq1);
                    var items1 = ParseBillPaymentCheckResponse(resp1);
                    // The node parsers leave CheckSource empty, so it is set here. It tells the
                    // caller which parser filled the record; only "BillPaymentCheck" records carry
                    // AP account, currency, exchange rate and applied-to values.
                    foreach (var c in items1)
                        c.CheckSource = "BillPaymentCheck";
                    allChecks.AddRange(items1);
                    System.Diagnostics.Debug.WriteLine($"BillPaymentCheck: {items1.Count} cheque(s)");
                }
                catch (Exception ex1)
                {
                    System.Diagnostics.Debug.WriteLine($"Error consultando BillPaymentCheck: {ex1.Message}");
                    // A bare rethrow keeps the stack trace and ends the method here, so the
                    // written-check query is never sent when this one fails.
                    throw;
                }

                // ========================================================================
                // 2. CheckQueryRq (Write Check)
                // ========================================================================
                try
                {
                    // Uses the same date range as the first query and runs only when that query
                    // did not throw.
                    string rq2 = BuildCheckQueryRq(fromDate, toDate);
                    string resp2 = qbManager.ProcessRequest(rq2);
                    var items2 = ParseCheckRetResponse(resp2);
                    foreach (var c in items2)
                        c.CheckSource = "Check";
                    allChecks.AddRange(items2);
                    System.Diagnostics.Debug.WriteLine($"Write Check: {items2.Count} cheque(s)");
                }
                catch (Exception ex2)
                {
                    System.Diagnostics.Debug.WriteLine($"Error consultando Check (Write Check): {ex2.Message}");
                    throw;
                }

                // Ordenar por fecha y TxnID
                var result = allChecks
                    .OrderBy(c => c.TxnDate)
                    .ThenBy(c => c.TxnID)
                    .ToList();

                // The ordering above uses LINQ's stable sort, with TxnID as the tie-breaker on
                // equal dates under the default string comparer. Records whose TxnDate could not
                // be parsed carry today's date and therefore sort among today's checks.
                System.Diagnostics.Debug.WriteLine($"QBCheckQuery total: {result.Count} cheque(s)");

                return result;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en QBCheckQuery.QueryChecks: {ex.Message}");
                // The message is prefixed with the inner message, so a failure inside a source
                // block reads as the wrapper text followed by the original text.
                throw new Exception($"Error consultando cheques: {ex.Message}", ex);
            }
        }

        // ========================================================================
        // Construcción de qbXML de consulta
        // ========================================================================

        private string BuildBillPaymentCheckQueryRq(DateTime from, DateTime to)
        {
            // Sends only the date part of each bound in yyyy-MM-dd form, so any time of day on the
            // arguments is ignored. IncludeLineItems is requested so applied-transaction and line
            // data are in the response for the amount fallbacks. onError="stopOnError" is fixed in
            // the request.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <BillPaymentCheckQueryRq>
            <TxnDateRangeFilter>
                <FromTxnDate>{from:yyyy-MM-dd}</FromTxnDate>
                <ToTxnDate>{to:yyyy-MM-dd}</ToTxnDate>
            </TxnDateRangeFilter>
            <IncludeLineItems>true</IncludeLineItems>
        </BillPaymentCheckQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        private string BuildCheckQueryRq(DateTime from, DateTime to)
        {
            // Identical to the bill-payment request except for the request element name. A change
            // to the filter or version in one usually has to be copied to the other.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <CheckQueryRq>
            <TxnDateRangeFilter>
                <FromTxnDate>{from:yyyy-MM-dd}</FromTxnDate>
                <ToTxnDate>{to:yyyy-MM-dd}</ToTxnDate>
            </TxnDateRangeFilter>
            <IncludeLineItems>true</IncludeLineItems>
        </CheckQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        // ========================================================================
        // Parsing de respuestas
        // ========================================================================

        private List<CheckInfo> ParseBillPaymentCheckResponse(string responseXml)
        {
            var results = new List<CheckInfo>();
            // A null, empty or whitespace response yields an empty list without any XML parsing.
            if (string.IsNullOrWhiteSpace(responseXml))
                return results;

            // If LoadXml fails, the catch returns the still-empty list, so QueryChecks counts that
            // source as zero checks rather than as an error.
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(responseXml);

                // The descendant search finds every BillPaymentCheckRet anywhere in the document.
                // Response status attributes are not read, so a response with no such elements
                // simply gives an empty list.
                var checkNodes = doc.SelectNodes("//BillPaymentCheckRet");
                if (checkNodes == null) return results;

                foreach (XmlNode node in checkNodes)
                {
                    // A null result means that node failed to parse; it is skipped and the
                    // remaining nodes are still processed.
                    var item = ParseBillPaymentCheckNode(node);
                    if (item != null)
                        results.Add(item);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando BillPaymentCheck response: {ex.Message}");
            }

            return results;
        }

        private List<CheckInfo> ParseCheckRetResponse(string responseXml)
        {
            var results = new List<CheckInfo>();
            if (string.IsNullOrWhiteSpace(responseXml))
                return results;

            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(responseXml);

                // XPath name tests match whole element names, so "//CheckRet" does not pick up
                // BillPaymentCheckRet elements.
                var checkNodes = doc.SelectNodes("//CheckRet");
                if (checkNodes == null) return results;

                foreach (XmlNode node in checkNodes)
                {
                    var item = ParseCheckRetNode(node);
                    if (item != null)
                        results.Add(item);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando CheckRet response: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Maps one BillPaymentCheckRet element to a CheckInfo. Any exception while reading the
        /// node is logged and turned into null.
        /// </summary>
        private CheckInfo ParseBillPaymentCheckNode(XmlNode node)
        {
            try
            {
                decimal totalAmount = ParseDecimal(GetNodeText(node, "TotalAmount"));

                // A TotalAmount that is missing, unparseable or zero all read as 0 and trigger
                // this fallback. For example, with no TotalAmount and two applied transactions
                // whose PaymentAmount values are 100.00 and 50.25, the amount becomes 150.25.
                if (totalAmount == 0)
                {
                    // The union matches applied-transaction elements placed directly under the
                    // check and ones wrapped in an AppliedToTxnRetList, returned in document
                    // order.
                    var paidNodes = node.SelectNodes("AppliedToTxnRet | AppliedToTxnRetList/AppliedToTxnRet");
                    if (paidNodes != null)
                    {
                        foreach (XmlNode paid in paidNodes)
                        {
                            // For each applied transaction, the first of these four child elements
                            // that exists supplies the amount. A transaction with none of them
                            // adds 0.
                            var paymentAmt = paid.SelectSingleNode("PaymentAmount")?.InnerText
                                             ?? paid.SelectSingleNode("Amount")?.InnerText
                                             ?? paid.SelectSingleNode("AppliedAmount")?.InnerText
                                             ?? paid.SelectSingleNode("PaidAmount")?.InnerText
                                             ?? "0";
                            totalAmount += ParseDecimal(paymentAmt);
                        }
                    }
                }

                string checkNum = GetNodeText(node, "CheckNumber");
                // Bill-payment checks prefer CheckNumber and fall back to RefNumber. RefNumber is
                // also stored on its own below.
                if (string.IsNullOrEmpty(checkNum))
                    checkNum = GetNodeText(node, "RefNumber");

                var payeeRef = node.SelectSingleNode("PayeeEntityRef");

                string payeeListId = string.Empty;
                string payeeFullName = string.Empty;

                if (payeeRef != null)
                {
                    payeeListId = payeeRef.SelectSingleNode("ListID")?.InnerText?.Trim() ?? string.Empty;
                    payeeFullName = payeeRef.SelectSingleNode("FullName")?.InnerText?.Trim() ?? string.Empty;
                }

                string appliedToBillTxnId = string.Empty;
                string appliedToBillRefNumber = string.Empty;
                string appliedToTxnType = string.Empty;
                // Only the first applied transaction's TxnID, RefNumber and TxnType are recorded,
                // even when the amount above was summed over several.
                var appliedNode = node.SelectSingleNode("AppliedToTxnRet") ??
                                  node.SelectSingleNode("AppliedToTxnRetList/AppliedToTxnRet");

                if (appliedNode != null)
                {
                    appliedToBillTxnId = appliedNode.SelectSingleNode("TxnID")?.InnerText?.Trim() ?? string.Empty;
                    appliedToBillRefNumber = appliedNode.SelectSingleNode("RefNumber")?.InnerText?.Trim() ?? string.Empty;
                    appliedToTxnType = appliedNode.SelectSingleNode("TxnType")?.InnerText?.Trim() ?? string.Empty;
                }
                else
                {
                    var anyApplied = node.SelectNodes("AppliedToTxnRet | AppliedToTxnRetList/AppliedToTxnRet");
                    if (anyApplied != null && anyApplied.Count > 0)
                    {
                        appliedToBillTxnId = anyApplied[0].SelectSingleNode("TxnID")?.InnerText?.Trim() ?? string.Empty;
                        appliedToBillRefNumber = anyApplied[0].SelectSingleNode("RefNumber")?.InnerText?.Trim() ?? string.Empty;
                        appliedToTxnType = anyApplied[0].SelectSingleNode("TxnType")?.InnerText?.Trim() ?? string.Empty;
                    }
                }

                // A missing reference element leaves both its ListID and FullName empty through
                // the null-conditional chain.
                var bankAcctRef = node.SelectSingleNode("BankAccountRef");
                string bankAccListId = bankAcctRef?.SelectSingleNode("ListID")?.InnerText?.Trim() ?? string.Empty;
                string bankAccFullName = bankAcctRef?.SelectSingleNode("FullName")?.InnerText?.Trim() ?? string.Empty;

                var apAcctRef = node.SelectSingleNode("APAccountRef");
                string apAccListId = apAcctRef?.SelectSingleNode("ListID")?.InnerText?.Trim() ?? string.Empty;
                string apAccFullName = apAcctRef?.SelectSingleNode("FullName")?.InnerText?.Trim() ?? string.Empty;

                var currencyRef = node.SelectSingleNode("CurrencyRef");
                string currencyRefListId = currencyRef?.SelectSingleNode("ListID")?.InnerText?.Trim() ?? string.Empty;
                string currencyRefFullName = currencyRef?.SelectSingleNode("FullName")?.InnerText?.Trim() ?? string.Empty;

                var addrNode = node.SelectSingleNode("Address");
                // ExchangeRate and AmountInHomeCurrency become 0 when absent, not 1. TxnDate
                // becomes today when absent or unparseable.
                var checkInfo = new CheckInfo
                {
                    TxnID = GetNodeText(node, "TxnID"),
                    CheckNumber = checkNum,
                    TxnDate = ParseDate(GetNodeText(node, "TxnDate")),
                    Amount = totalAmount,
                    Memo = GetNodeText(node, "Memo"),
                    PayeeListID = payeeListId,
                    PayeeFullName = payeeFullName,
                    AppliedToBillTxnID = appliedToBillTxnId,
                    AppliedToBillRefNumber = appliedToBillRefNumber,
                    TimeCreated = GetNodeText(node, "TimeCreated"),
                    TimeModified = GetNodeText(node, "TimeModified"),
                    EditSequence = GetNodeText(node, "EditSequence"),
                    TxnNumber = GetNodeText(node, "TxnNumber"),
                    RefNumber = GetNodeText(node, "RefNumber"),
                    BankAccountListID = bankAccListId,
                    BankAccountFullName = bankAccFullName,
                    APAccountListID = apAccListId,
                    APAccountFullName = apAccFullName,
                    CurrencyRefListID = currencyRefListId,
                    CurrencyRefFullName = currencyRefFullName,
                    ExchangeRate = ParseDecimal(GetNodeText(node, "ExchangeRate")),
                    AmountInHomeCurrency = ParseDecimal(GetNodeText(node, "AmountInHomeCurrency")),
                    IsToBePrinted = ParseBool(GetNodeText(node, "IsToBePrinted")),
                    ExternalGUID = GetNodeText(node, "ExternalGUID"),
                    AppliedToTxnType = appliedToTxnType
                };

                // Runs after construction because it fills address fields on the finished object.
                // Without an Address element those fields keep the empty strings set by the
                // constructor.
                ParseAddress(addrNode, checkInfo);

                return checkInfo;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando BillPaymentCheck node: {ex.Message}");
                // Null tells ParseBillPaymentCheckResponse to skip this node.
                return null;
            }
        }

        /// <summary>
        /// Maps one CheckRet element to a CheckInfo. It fills a smaller set of fields than the
        /// bill-payment parser and returns null on any exception.
        /// </summary>
        private CheckInfo ParseCheckRetNode(XmlNode node)
        {
            try
            {
                decimal amount = ParseDecimal(GetNodeText(node, "Amount"));
                // Amount falls back in three steps: Amount, then TotalAmount, then the sum of
                // expense lines. For example, with Amount "0.00", no TotalAmount and expense lines
                // of 40 and 60, the result is 100. Item lines are not summed.
                if (amount == 0)
                    amount = ParseDecimal(GetNodeText(node, "TotalAmount"));

                if (amount == 0)
                {
                    var expNodes = node.SelectNodes("ExpenseLineRet | ExpenseLineRetList/ExpenseLineRet");
                    if (expNodes != null)
                    {
                        foreach (XmlNode exp in expNodes)
                            amount += ParseDecimal(exp.SelectSingleNode("Amount")?.InnerText ?? "0");
                    }
                }

                // Written checks prefer RefNumber and fall back to TxnNumber, the reverse
                // preference of the bill-payment parser.
                string checkNum = GetNodeText(node, "RefNumber");
                if (string.IsNullOrEmpty(checkNum))
                    checkNum = GetNodeText(node, "TxnNumber");

                var payeeRef = node.SelectSingleNode("PayeeEntityRef");
                string payeeListId = string.Empty;
                string payeeFullName = string.Empty;

                if (payeeRef != null)
                {
                    payeeListId = payeeRef.SelectSingleNode("ListID")?.InnerText?.Trim() ?? string.Empty;
                    payeeFullName = payeeRef.SelectSingleNode("FullName")?.InnerText?.Trim() ?? string.Empty;
                }

                // This account reference is stored in the BankAccount fields. AP account,
                // currency, exchange rate and applied-to fields stay at their constructor defaults
                // for these records.
                var accountRef = node.SelectSingleNode("AccountRef");
                var addrNode = node.SelectSingleNode("Address");

                var checkInfo = new CheckInfo
                {
                    TxnID = GetNodeText(node, "TxnID"),
                    CheckNumber = checkNum,
                    TxnDate = ParseDate(GetNodeText(node, "TxnDate")),
                    Amount = amount,
                    Memo = GetNodeText(node, "Memo"),
                    PayeeListID = payeeListId,
                    PayeeFullName = payeeFullName,
                    TimeCreated = GetNodeText(node, "TimeCreated"),
                    TimeModified = GetNodeText(node, "TimeModified"),
                    EditSequence = GetNodeText(node, "EditSequence"),
                    TxnNumber = GetNodeText(node, "TxnNumber"),
                    RefNumber = GetNodeText(node, "RefNumber"),
                    BankAccountListID = accountRef?.SelectSingleNode("ListID")?.InnerText?.Trim() ?? string.Empty,
                    BankAccountFullName = accountRef?.SelectSingleNode("FullName")?.InnerText?.Trim() ?? string.Empty,
                    IsToBePrinted = ParseBool(GetNodeText(node, "IsToBePrinted")),
                    ExternalGUID = GetNodeText(node, "ExternalGUID")
                };

                // Fills the same address fields as for bill-payment checks, from this node's own
                // Address child.
                ParseAddress(addrNode, checkInfo);

                return checkInfo;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando CheckRet node: {ex.Message}");
                // Null tells ParseCheckRetResponse to skip this node.
                return null;
            }
        }

        // ========================================================================
        // Helpers de parsing
        // ========================================================================

        /// <summary>
        /// Parsea un nodo Address de QuickBooks y rellena los campos Addr1-5 / PayeeCity / etc.
        /// </summary>
        private static void ParseAddress(XmlNode addr, CheckInfo info)
        {
            // Returns without changes when either argument is null. Each address child is optional
            // on its own and becomes an empty string when absent.
            if (info == null) return;
            if (addr == null) return;
            info.Addr1 = addr.SelectSingleNode("Addr1")?.InnerText?.Trim() ?? string.Empty;
            info.Addr2 = addr.SelectSingleNode("Addr2")?.InnerText?.Trim() ?? string.Empty;
            info.Addr3 = addr.SelectSingleNode("Addr3")?.InnerText?.Trim() ?? string.Empty;
            info.Addr4 = addr.SelectSingleNode("Addr4")?.InnerText?.Trim() ?? string.Empty;
            info.Addr5 = addr.SelectSingleNode("Addr5")?.InnerText?.Trim() ?? string.Empty;
            info.PayeeCity = addr.SelectSingleNode("City")?.InnerText?.Trim() ?? string.Empty;
            info.PayeeState = addr.SelectSingleNode("State")?.InnerText?.Trim() ?? string.Empty;
            info.PayeePostalCode = addr.SelectSingleNode("PostalCode")?.InnerText?.Trim() ?? string.Empty;
            info.PayeeCountry = addr.SelectSingleNode("Country")?.InnerText?.Trim() ?? string.Empty;
            info.PayeeAddressNote = addr.SelectSingleNode("Note")?.InnerText?.Trim() ?? string.Empty;
        }

        private static DateTime ParseDate(string dateString)
        {
            // Parses with the current culture's rules. Empty or unparseable text yields today's
            // date rather than failing, so such records look like they were dated today.
            if (DateTime.TryParse(dateString, out DateTime date))
                return date;
            return DateTime.Today;
        }

        private static decimal ParseDecimal(string decimalString)
        {
            if (string.IsNullOrWhiteSpace(decimalString))
                return 0m;

            // NumberStyles.Any with the invariant culture accepts group separators and
            // parentheses, so "1,234.56" gives 1234.56 and "(12.50)" gives -12.50. Unparseable
            // text returns 0, the same as a real zero, which is why the amount fallbacks trigger
            // on zero.
            if (decimal.TryParse(decimalString,
                                 NumberStyles.Any,
                                 CultureInfo.InvariantCulture,
                                 out decimal result))
                return result;
            return 0m;
        }

        private static bool ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Only "true" in any letter case, or exactly "1", count as true. Every other value,
            // including "yes", is false.
            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(value, "1"))
                return true;

            return false;
        }

        private static string GetNodeText(XmlNode node, string xpath)
        {
            // The XPath is evaluated relative to the given node and only the first match is used.
            // The result is trimmed and is never null, so callers can test it with IsNullOrEmpty.
            var n = node.SelectSingleNode(xpath);
            return n?.InnerText?.Trim() ?? string.Empty;
        }

        // ========================================================================
        // Clase de información de cheque
        // ========================================================================

        public class CheckInfo
        {
            /// <summary>
            /// Used as the secondary sort key after TxnDate; empty when the node had no TxnID.
            /// </summary>
            public string TxnID { get; set; }
            public string CheckNumber { get; set; }
            public DateTime TxnDate { get; set; }
            /// <summary>
            /// Holds the result of the parser's fallback chain, so it can be a sum of applied or
            /// expense amounts rather than a value read directly.
            /// </summary>
            public decimal Amount { get; set; }
            public string Memo { get; set; }
            public string PayeeListID { get; set; }
            public string PayeeFullName { get; set; }
            /// <summary>
            /// Filled only for bill-payment checks, and only from the first applied transaction.
            /// </summary>
            public string AppliedToBillTxnID { get; set; }
            public string AppliedToBillRefNumber { get; set; }
            public string CheckSource { get; set; } // "BillPaymentCheck" o "Check"
            public string TimeCreated { get; set; }
            public string TimeModified { get; set; }
            public string EditSequence { get; set; }
            public string TxnNumber { get; set; }
            public string RefNumber { get; set; }
            /// <summary>
            /// For written checks these come from AccountRef; for bill-payment checks they come
            /// from BankAccountRef.
            /// </summary>
            public string BankAccountListID { get; set; }
            public string BankAccountFullName { get; set; }
            /// <summary>
            /// Only the bill-payment parser sets the AP account and currency fields; written-check
            /// records leave them empty.
            /// </summary>
            public string APAccountListID { get; set; }
            public string APAccountFullName { get; set; }
            public string CurrencyRefListID { get; set; }
            public string CurrencyRefFullName { get; set; }
            /// <summary>
            /// Defaults to 0 when the element is absent, including on every written-check record.
            /// </summary>
            public decimal ExchangeRate { get; set; }
            public decimal AmountInHomeCurrency { get; set; }

            // Dirección del payee (si QB la devuelve)
            public string Addr1 { get; set; }
            public string Addr2 { get; set; }
            public string Addr3 { get; set; }
            public string Addr4 { get; set; }
            public string Addr5 { get; set; }
            public string PayeeCity { get; set; }
            public string PayeeState { get; set; }
            public string PayeePostalCode { get; set; }
            public string PayeeCountry { get; set; }
            public string PayeeAddressNote { get; set; }

            /// <summary>
            /// True only when the source text was "true" in any letter case or "1".
            /// </summary>
            public bool IsToBePrinted { get; set; }
            public string ExternalGUID { get; set; }
            public string AppliedToTxnType { get; set; } // TxnType de la bill aplicada

            /// <summary>
            /// Starts every string property as empty and TxnDate as today, so consumers need no
            /// null checks. The parsers rely on this for the fields they leave unset.
            /// </summary>
            public CheckInfo()
            {
                TxnID = string.Empty;
                CheckNumber = string.Empty;
                TxnDate = DateTime.Today;
                Amount = 0;
                Memo = string.Empty;
                PayeeListID = string.Empty;
                PayeeFullName = string.Empty;
                AppliedToBillTxnID = string.Empty;
                AppliedToBillRefNumber = string.Empty;
                CheckSource = string.Empty;
                TimeCreated = string.Empty;
                TimeModified = string.Empty;
                EditSequence = string.Empty;
                TxnNumber = string.Empty;
                RefNumber = string.Empty;
                BankAccountListID = string.Empty;
                BankAccountFullName = string.Empty;
                APAccountListID = string.Empty;
                APAccountFullName = string.Empty;
                CurrencyRefListID = string.Empty;
                CurrencyRefFullName = string.Empty;
                ExchangeRate = 0;
                AmountInHomeCurrency = 0;
                Addr1 = Addr2 = Addr3 = Addr4 = Addr5 = string.Empty;
                PayeeCity = PayeeState = PayeePostalCode = PayeeCountry = string.Empty;
                PayeeAddressNote = string.Empty;
                IsToBePrinted = false;
                ExternalGUID = string.Empty;
                AppliedToTxnType = string.Empty;
            }
        }
    }
}
