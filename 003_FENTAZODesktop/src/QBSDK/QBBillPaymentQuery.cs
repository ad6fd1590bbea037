/*
 * Reads bill payments from QuickBooks for a date range by sending two qbXML queries, one for check
 * payments and one for credit-card payments, through the shared QBSDKManager. Each payment
 * transaction is split into one BillPaymentInfo per bill it was applied to. The entries are then
 * grouped into a dictionary keyed by the paid bill's TxnID. Results are cached per date pair for
 * five minutes, and the cache and the caller each get their own copies. The connection must be
 * open before a query, and ClearQueryCache forces the next call to go back to QuickBooks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Clase dedicada a consultar información de pagos relacionados con Bills desde QuickBooks
    /// </summary>
    public class QBBillPaymentQuery
    {
        // Estructura para almacenar información de pago de bill
        public class BillPaymentInfo
        {
            /// <summary>
            /// All entries split from one payment transaction share this TxnID, while BillTxnID
            /// differs per applied bill.
            /// </summary>
            public string PaymentTxnID { get; set; }
            public string PaymentMethodListID { get; set; }
            public string PaymentMethodName { get; set; }
            public string PaymentAccountListID { get; set; }
            public string PaymentAccountFullName { get; set; }
            public string BillTxnID { get; set; }  // Referencia al Bill pagado
            /// <summary>
            /// Holds the amount applied to this one bill, not the payment total, unless the applied
            /// line had no positive amount and the header total was used instead.
            /// </summary>
            public decimal PaymentAmount { get; set; }
            /// <summary>
            /// Comes from the transaction's TxnDate, or today's date when that text does not parse.
            /// </summary>
            public DateTime PaymentDate { get; set; }
            public string PaymentType { get; set; }  // "Check" o "CreditCard"
            public string CheckNumber { get; set; }
            public string Memo { get; set; }

            /// <summary>
            /// Defaults every string to empty and the date to today, so parsed entries never carry
            /// null text even when an XML element is absent.
            /// </summary>
            public BillPaymentInfo()
            {
                PaymentTxnID = string.Empty;
                PaymentMethodListID = string.Empty;
                PaymentMethodName = string.Empty;
                PaymentAccountListID = string.Empty;
                PaymentAccountFullName = string.Empty;
                BillTxnID = string.Empty;
                PaymentAmount = 0;
                PaymentDate = DateTime.Today;
                PaymentType = string.Empty;
                CheckNumber = string.Empty;
                Memo = string.Empty;
            }
        }

        /// <summary>
        /// Set once in the constructor and used for every request and connection check, so it is
        /// never null after construction.
        /// </summary>
        private QBSDKManager qbManager;
        /// <summary>
        /// Maps a "billpayments:from:to" key to the UTC time of the load and the grouped payments
        /// by bill TxnID. Entries are only replaced when the same key is queried again after
        /// expiry, or removed by ClearQueryCache.
        /// </summary>
        private readonly Dictionary<string, (DateTime LoadedAt, Dictionary<string, List<BillPaymentInfo>> Payments)> _paymentsCache = new Dictionary<string, (DateTime, Dictionary<string, List<BillPaymentInfo>>)>();
        /// <summary>
        /// A cached result is reused while its age is at most this span, inclusive.
        /// </summary>
        private readonly TimeSpan _cacheTtl = TimeSpan.FromMinutes(5);

        public QBBillPaymentQuery(QBSDKManager qbManager)
        {
            // A null manager is rejected here, so later members can call it without their own null
            // checks.
            this.qbManager = qbManager ?? throw new ArgumentNullException("qbManager");
        }

        /// <summary>
        /// Consulta pagos de bills en un rango de fechas
        /// </summary>
        public Dictionary<string, List<BillPaymentInfo>> QueryBillPaymentsByDateRange(DateTime fromDate, DateTime toDate)
        {
            try
            {
                // The connection check runs before the cache lookup, so even a cached result is
                // not returned while disconnected.
                if (!qbManager.IsConnected)
                {
                    throw new InvalidOperationException("No hay conexión activa con QuickBooks");
                }

                // Only the date part of each bound goes into the key, so two calls with 2024-03-01
                // 08:00 and 2024-03-01 17:00 as fromDate share the same entry, matching the
                // day-only dates sent in the query.
                var cacheKey = $"billpayments:{fromDate:yyyy-MM-dd}:{toDate:yyyy-MM-dd}";
                // A hit older than the TTL falls through to a fresh query whose result overwrites
                // the entry under the same key.
                if (_paymentsCache.TryGetValue(cacheKey, out var cachedPayments)
                    && DateTime.UtcNow - cachedPayments.LoadedAt <= _cacheTtl)
                {
                    FileLogger.Info($"Reutilizando lectura previa de pagos de bills para rango {fromDate:yyyy-MM-dd}..{toDate:yyyy-MM-dd}. Bills con pagos: {cachedPayments.Payments.Count}");
                    // Returns a new dictionary with cloned lists and entries, so a caller that
                    // edits what it gets cannot change the cached data seen by later callers.
                    return cachedPayments.Payments.ToDictionary(
                        pair => pair.Key,
                        pair => pair.Value.Select(ClonePayment).ToList());
                }

                System.Diagnostics.Debug.WriteLine("=== BILL PAYMENT QUERY START ===");
                System.Diagnostics.Debug.WriteLine($"Consultando pagos de bills desde {fromDate:yyyy-MM-dd} hasta {toDate:yyyy-MM-dd}");
                FileLogger.Info($"Paso QuickBooks: consultando pagos de bills en rango {fromDate:yyyy-MM-dd}..{toDate:yyyy-MM-dd}");

                // Diccionario para mapear BillTxnID -> List<BillPaymentInfo>
                var paymentsByBill = new Dictionary<string, List<BillPaymentInfo>>();

                // Paso 1: Consultar BillPaymentCheck
                var billPaymentsChecks = QueryBillPaymentChecks(fromDate, toDate);
                // Checks are grouped first and credit cards second, so within one bill's list all
                // check entries come before credit-card entries.
                foreach (var payment in billPaymentsChecks)
                {
                    // BillTxnID is never blank here, because the node parsers skip applied lines
                    // without a TxnID.
                    if (!paymentsByBill.ContainsKey(payment.BillTxnID))
                    {
                        paymentsByBill[payment.BillTxnID] = new List<BillPaymentInfo>();
                    }
                    paymentsByBill[payment.BillTxnID].Add(payment);
                }

                // Paso 2: Consultar BillPaymentCreditCard
                var billPaymentsCreditCards = QueryBillPaymentCreditCards(fromDate, toDate);
                foreach (var payment in billPaymentsCreditCards)
                {
                    if (!paymentsByBill.ContainsKey(payment.BillTxnID))
                    {
                        paymentsByBill[payment.BillTxnID] = new List<BillPaymentInfo>();
                    }
                    paymentsByBill[payment.BillTxnID].Add(payment);
                }

                System.Diagnostics.Debug.WriteLine($"Total bills con pagos encontrados: {paymentsByBill.Count}");
                foreach (var kvp in paymentsByBill)
                {
                    System.Diagnostics.Debug.WriteLine($"  Bill {kvp.Key}: {kvp.Value.Count} pagos");
                }

                // Copies are stored, so the dictionary returned below stays the caller's to
                // modify. If either payment kind fails, the call throws and nothing is cached.
                _paymentsCache[cacheKey] = (DateTime.UtcNow, paymentsByBill
                    .ToDictionary(pair => pair.Key, pair => pair.Value.Select(ClonePayment).ToList()));
                // The caller gets the working dictionary itself, while the cache keeps its own
                // clones made just above.
                return paymentsByBill;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en QueryBillPaymentsByDateRange: {ex.Message}");
                // Every failure, including the not-connected case above, reaches the caller as a
                // plain Exception with the original kept as InnerException.
                throw new Exception($"Error consultando pagos de bills: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Drops all cached date ranges at once, so the next call for any range sends new queries
        /// to QuickBooks.
        /// </summary>
        public void ClearQueryCache()
        {
            _paymentsCache.Clear();
            FileLogger.Info("QBBillPaymentQuery: caché de pagos limpiado por solicitud de consulta fresca");
        }

        /// <summary>
        /// Consulta BillPaymentCheck en el rango de fechas
        /// </summary>
        private List<BillPaymentInfo> QueryBillPaymentChecks(DateTime fromDate, DateTime toDate)
        {
            try
            {
                string requestXml = BuildBillPaymentCheckQueryRq(fromDate, toDate);
                System.Diagnostics.Debug.WriteLine($"BillPaymentCheck Query XML: {requestXml}");

                // The request is sent synchronously through the shared manager, and its reply is
                // the raw qbXML response text.
                string responseXml = qbManager.ProcessRequest(requestXml);
                System.Diagnostics.Debug.WriteLine($"BillPaymentCheck Response XML: {responseXml}");

                // Parsing catches its own errors and returns whatever entries it built, so a
                // response that cannot be loaded as XML yields an empty list rather than an
                // exception.
                return ParseBillPaymentCheckResponse(responseXml);
            }
            catch (Exception ex)
            {
                // A failure here is rethrown, so no partial result is returned or cached.
                System.Diagnostics.Debug.WriteLine($"Error consultando BillPaymentCheck: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Consulta BillPaymentCreditCard en el rango de fechas
        /// </summary>
        private List<BillPaymentInfo> QueryBillPaymentCreditCards(DateTime fromDate, DateTime toDate)
        {
            try
            {
                string requestXml = BuildBillPaymentCreditCardQueryRq(fromDate, toDate);
                System.Diagnostics.Debug.WriteLine($"BillPaymentCreditCard Query XML: {requestXml}");

                string responseXml = qbManager.ProcessRequest(requestXml);
                System.Diagnostics.Debug.WriteLine($"BillPaymentCreditCard Response XML: {responseXml}");

                return ParseBillPaymentCreditCardResponse(responseXml);
            }
            catch (Exception ex)
            {
                // As with checks, a failure is rethrown, so no partial result is returned or cached.
                System.Diagnostics.Debug.WriteLine($"Error consultando BillPaymentCreditCard: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Construye el XML de query para BillPaymentCheck
        /// </summary>
        private string BuildBillPaymentCheckQueryRq(DateTime fromDate, DateTime toDate)
        {
            // Asks only for the listed IncludeRetElement fields, which are the ones the check
            // parser reads: TxnID, TxnDate, TotalAmount, applied transactions, CheckNumber, Memo
            // and BankAccountRef. Both dates are inclusive filter bounds in yyyy-MM-dd form.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <BillPaymentCheckQueryRq>
            <TxnDateRangeFilter>
                <FromTxnDate>{fromDate:yyyy-MM-dd}</FromTxnDate>
                <ToTxnDate>{toDate:yyyy-MM-dd}</ToTxnDate>
            </TxnDateRangeFilter>
            <IncludeLineItems>true</IncludeLineItems>
            <IncludeRetElement>TxnID</IncludeRetElement>
            <IncludeRetElement>TxnDate</IncludeRetElement>
            <IncludeRetElement>TotalAmount</IncludeRetElement>
            <IncludeRetElement>AppliedToTxnRet</IncludeRetElement>
            <IncludeRetElement>CheckNumber</IncludeRetElement>
            <IncludeRetElement>Memo</IncludeRetElement>
            <IncludeRetElement>BankAccountRef</IncludeRetElement>
        </BillPaymentCheckQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Construye el XML de query para BillPaymentCreditCard
        /// </summary>
        private string BuildBillPaymentCreditCardQueryRq(DateTime fromDate, DateTime toDate)
        {
            // Same request shape as the check query, but without CheckNumber and with
            // CreditCardAccountRef as the account reference the credit-card parser reads.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <BillPaymentCreditCardQueryRq>
            <TxnDateRangeFilter>
                <FromTxnDate>{fromDate:yyyy-MM-dd}</FromTxnDate>
                <ToTxnDate>{toDate:yyyy-MM-dd}</ToTxnDate>
            </TxnDateRangeFilter>
            <IncludeLineItems>true</IncludeLineItems>
            <IncludeRetElement>TxnID</IncludeRetElement>
            <IncludeRetElement>TxnDate</IncludeRetElement>
            <IncludeRetElement>TotalAmount</IncludeRetElement>
            <IncludeRetElement>AppliedToTxnRet</IncludeRetElement>
            <IncludeRetElement>Memo</IncludeRetElement>
            <IncludeRetElement>CreditCardAccountRef</IncludeRetElement>
        </BillPaymentCreditCardQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Copies each field into a new instance, which is enough because every field is a string,
        /// decimal or DateTime. Used both to isolate cached data and to stamp out one entry per
        /// applied bill from a template payment.
        /// </summary>
        private static BillPaymentInfo ClonePayment(BillPaymentInfo source)
        {
            return new BillPaymentInfo
            {
                PaymentTxnID = source.PaymentTxnID,
                PaymentMethodListID = source.PaymentMethodListID,
                PaymentMethodName = source.PaymentMethodName,
                PaymentAccountListID = source.PaymentAccountListID,
                PaymentAccountFullName = source.PaymentAccountFullName,
                BillTxnID = source.BillTxnID,
                PaymentAmount = source.PaymentAmount,
                PaymentDate = source.PaymentDate,
                PaymentType = source.PaymentType,
                CheckNumber = source.CheckNumber,
                Memo = source.Memo
            };
        }

        /// <summary>
        /// Parsea la respuesta XML de BillPaymentCheckQueryRs
        /// </summary>
        private List<BillPaymentInfo> ParseBillPaymentCheckResponse(string responseXml)
        {
            var payments = new List<BillPaymentInfo>();

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Malformed XML makes LoadXml throw, which the catch below turns into an empty
                // result.
                xmlDoc.LoadXml(responseXml);

                // The // path finds BillPaymentCheckRet elements at any depth, so the wrapping
                // response element does not need to be named.
                XmlNodeList? paymentNodes = xmlDoc.SelectNodes("//BillPaymentCheckRet");
                System.Diagnostics.Debug.WriteLine($"BillPaymentCheckRet nodes encontrados: {paymentNodes?.Count ?? 0}");

                if (paymentNodes != null)
                {
                    foreach (XmlNode paymentNode in paymentNodes)
                    {
                        // Each node is parsed inside its own try, so one bad node returns an empty
                        // list and the rest are still collected.
                        var parsedPayments = ParseBillPaymentCheckNode(paymentNode);
                        if (parsedPayments != null && parsedPayments.Count > 0)
                        {
                            payments.AddRange(parsedPayments);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error at this level is only logged, and the entries from nodes parsed before
                // it are still returned.
                System.Diagnostics.Debug.WriteLine($"Error parseando BillPaymentCheck response: {ex.Message}");
            }

            return payments;
        }

        /// <summary>
        /// Parsea la respuesta XML de BillPaymentCreditCardQueryRs
        /// </summary>
        private List<BillPaymentInfo> ParseBillPaymentCreditCardResponse(string responseXml)
        {
            var payments = new List<BillPaymentInfo>();

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseXml);

                // Same flow as the check response, applied to BillPaymentCreditCardRet elements.
                XmlNodeList? paymentNodes = xmlDoc.SelectNodes("//BillPaymentCreditCardRet");
                System.Diagnostics.Debug.WriteLine($"BillPaymentCreditCardRet nodes encontrados: {paymentNodes?.Count ?? 0}");

                if (paymentNodes != null)
                {
                    foreach (XmlNode paymentNode in paymentNodes)
                    {
                        var parsedPayments = ParseBillPaymentCreditCardNode(paymentNode);
                        if (parsedPayments != null && parsedPayments.Count > 0)
                        {
                            payments.AddRange(parsedPayments);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando BillPaymentCreditCard response: {ex.Message}");
            }

            return payments;
        }

        /// <summary>
        /// Extrae información de BillPaymentCheck desde un nodo XML
        /// </summary>
        private List<BillPaymentInfo> ParseBillPaymentCheckNode(XmlNode node)
        {
            try
            {
                // A missing or unparsable TotalAmount becomes 0, which triggers the fallback sum
                // just below.
                decimal paymentHeaderAmount = ParseDecimal(node.SelectSingleNode("TotalAmount")?.InnerText ?? string.Empty);

                // Si TotalAmount viene en 0, se toma la suma de los montos
                // aplicados en AppliedToTxnRet.
                if (paymentHeaderAmount == 0)
                {
                    // The union matches applied transactions placed directly under the payment and
                    // ones wrapped in an AppliedToTxnRetList element.
                    XmlNodeList? appliedVector = node.SelectNodes("AppliedToTxnRet | AppliedToTxnRetList/AppliedToTxnRet");
                    if (appliedVector != null)
                    {
                        foreach (XmlNode appliedNode in appliedVector)
                        {
                            // Takes the first of these elements that exists. An element that is
                            // present but empty still wins and parses as 0, and the later names
                            // are not tried.
                            string amountString = appliedNode.SelectSingleNode("PaymentAmount")?.InnerText
                                                ?? appliedNode.SelectSingleNode("Amount")?.InnerText
                                                ?? appliedNode.SelectSingleNode("AppliedAmount")?.InnerText
                                                ?? appliedNode.SelectSingleNode("PaidAmount")?.InnerText
                                                ?? string.Empty;
                            // Example: applied lines of 100.00 and 50.00 with TotalAmount 0 give a
                            // header amount of 150.00.
                            paymentHeaderAmount += ParseDecimal(amountString);
                        }
                    }
                }

                // Serves as a template only. It is never returned itself, only cloned once for
                // each applied bill.
                var payment = new BillPaymentInfo
                {
                    PaymentTxnID = node.SelectSingleNode("TxnID")?.InnerText ?? string.Empty,
                    PaymentDate = ParseDate(node.SelectSingleNode("TxnDate")?.InnerText ?? string.Empty),
                    PaymentAmount = paymentHeaderAmount,
                    PaymentType = "Check",
                    CheckNumber = node.SelectSingleNode("CheckNumber")?.InnerText ?? string.Empty,
                    Memo = node.SelectSingleNode("Memo")?.InnerText ?? string.Empty,
                    PaymentMethodListID = "",  // No viene en BillPaymentCheck
                    PaymentMethodName = "Check",  // Tipo fijo
                    PaymentAccountListID = node.SelectSingleNode("BankAccountRef/ListID")?.InnerText ?? string.Empty,
                    PaymentAccountFullName = node.SelectSingleNode("BankAccountRef/FullName")?.InnerText ?? string.Empty
                };

                XmlNodeList? appliedTxns = node.SelectNodes("AppliedToTxnRet | AppliedToTxnRetList/AppliedToTxnRet");
                System.Diagnostics.Debug.WriteLine($"AppliedToTxnRet count (check): {appliedTxns?.Count ?? 0}");

                var timLines = new List<BillPaymentInfo>();

                if (appliedTxns != null)
                {
                    foreach (XmlNode appliedNode in appliedTxns)
                    {
                        string txnId = appliedNode.SelectSingleNode("TxnID")?.InnerText ?? string.Empty;
                        // Applied lines without a bill TxnID are dropped. A payment with none left
                        // therefore adds nothing to the result.
                        if (string.IsNullOrWhiteSpace(txnId))
                        {
                            continue;
                        }

                        string amounterString = appliedNode.SelectSingleNode("PaymentAmount")?.InnerText
                                              ?? appliedNode.SelectSingleNode("Amount")?.InnerText
                                              ?? appliedNode.SelectSingleNode("AppliedAmount")?.InnerText
                                              ?? appliedNode.SelectSingleNode("PaidAmount")?.InnerText
                                              ?? string.Empty;
                        decimal amount = ParseDecimal(amounterString);

                        var lineInfo = ClonePayment(payment);
                        lineInfo.BillTxnID = txnId;
                        // A line with its own positive amount keeps it, so 100.00 and 50.00 stay
                        // as they are. A line with no amount or a zero amount gets the whole
                        // header amount, so a single unamounted line on a 200.00 check records
                        // 200.00.
                        lineInfo.PaymentAmount = amount > 0 ? amount : paymentHeaderAmount;
                        timLines.Add(lineInfo);
                    }
                }

                if (timLines.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine($"BillPaymentCheck sin AppliedToTxnRet válidos. TxnID: {payment.PaymentTxnID}");
                }
                else
                {
                    foreach (var line in timLines)
                    {
                        System.Diagnostics.Debug.WriteLine($"BillPaymentCheck: {line.PaymentTxnID} -> Bill: {line.BillTxnID}, Amount: {line.PaymentAmount:C}, Method: {line.PaymentMethodName}");
                    }
                }

                // May be empty, in which case the caller adds nothing for this payment.
                return timLines;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando BillPaymentCheck node: {ex.Message}");
                // Any error in this node discards the whole payment, including applied lines
                // already built for it.
                return new List<BillPaymentInfo>();
            }
        }

        /// <summary>
        /// Extrae información de BillPaymentCreditCard desde un nodo XML
        /// </summary>
        private List<BillPaymentInfo> ParseBillPaymentCreditCardNode(XmlNode node)
        {
            try
            {
                // Same header and fallback-sum logic as the check parser, applied to the
                // credit-card payment's amounts.
                decimal paymentHeaderAmount = ParseDecimal(node.SelectSingleNode("TotalAmount")?.InnerText ?? string.Empty);

                // Si TotalAmount viene en 0, se toma la suma de los montos
                // aplicados en AppliedToTxnRet.
                if (paymentHeaderAmount == 0)
                {
                    XmlNodeList? appliedVector = node.SelectNodes("AppliedToTxnRet | AppliedToTxnRetList/AppliedToTxnRet");
                    if (appliedVector != null)
                    {
                        foreach (XmlNode appliedNode in appliedVector)
                        {
                            string amountString = appliedNode.SelectSingleNode("PaymentAmount")?.InnerText
                                                ?? appliedNode.SelectSingleNode("Amount")?.InnerText
                                                ?? appliedNode.SelectSingleNode("AppliedAmount")?.InnerText
                                                ?? appliedNode.SelectSingleNode("PaidAmount")?.InnerText
                                                ?? string.Empty;
                            paymentHeaderAmount += ParseDecimal(amountString);
                        }
                    }
                }

                var payment = new BillPaymentInfo
                {
                    PaymentTxnID = node.SelectSingleNode("TxnID")?.InnerText ?? string.Empty,
                    PaymentDate = ParseDate(node.SelectSingleNode("TxnDate")?.InnerText ?? string.Empty),
                    PaymentAmount = paymentHeaderAmount,
                    PaymentType = "CreditCard",
                    CheckNumber = "",  // No viene en BillPaymentCreditCard
                    Memo = node.SelectSingleNode("Memo")?.InnerText ?? string.Empty,
                    PaymentMethodListID = "",  // No viene en BillPaymentCreditCard
                    PaymentMethodName = "Credit Card",  // Tipo fijo
                    PaymentAccountListID = node.SelectSingleNode("CreditCardAccountRef/ListID")?.InnerText ?? string.Empty,
                    PaymentAccountFullName = node.SelectSingleNode("CreditCardAccountRef/FullName")?.InnerText ?? string.Empty
                };

                // Applied lines are matched with the same two paths as for checks, and each yields
                // its own entry through the same rules.
                XmlNodeList? appliedTxns = node.SelectNodes("AppliedToTxnRet | AppliedToTxnRetList/AppliedToTxnRet");

                var timLines = new List<BillPaymentInfo>();

                if (appliedTxns != null)
                {
                    foreach (XmlNode appliedNode in appliedTxns)
                    {
                        string txnId = appliedNode.SelectSingleNode("TxnID")?.InnerText ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(txnId))
                        {
                            continue;
                        }

                        string amounterString = appliedNode.SelectSingleNode("PaymentAmount")?.InnerText
                                              ?? appliedNode.SelectSingleNode("Amount")?.InnerText
                                              ?? appliedNode.SelectSingleNode("AppliedAmount")?.InnerText
                                              ?? appliedNode.SelectSingleNode("PaidAmount")?.InnerText
                                              ?? string.Empty;
                        decimal amount = ParseDecimal(amounterString);

                        var lineInfo = ClonePayment(payment);
                        lineInfo.BillTxnID = txnId;
                        // Same rule as for checks: the line's positive amount, otherwise the
                        // header amount.
                        lineInfo.PaymentAmount = amount > 0 ? amount : paymentHeaderAmount;
                        timLines.Add(lineInfo);
                    }
                }

                if (timLines.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine($"BillPaymentCreditCard sin AppliedToTxnRet válidos. TxnID: {payment.PaymentTxnID}");
                }
                else
                {
                    foreach (var line in timLines)
                    {
                        System.Diagnostics.Debug.WriteLine($"BillPaymentCreditCard: {line.PaymentTxnID} -> Bill: {line.BillTxnID}, Amount: {line.PaymentAmount:C}, Method: {line.PaymentMethodName}");
                    }
                }

                return timLines;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando BillPaymentCreditCard node: {ex.Message}");
                return new List<BillPaymentInfo>();
            }
        }

        /// <summary>
        /// Convierte string a DateTime de forma segura
        /// </summary>
        private DateTime ParseDate(string dateString)
        {
            // Uses the current culture's date parsing, which accepts the yyyy-MM-dd dates that
            // qbXML returns. Empty or unparsable text yields today's date.
            if (DateTime.TryParse(dateString, out DateTime result))
                return result;
            return DateTime.Today;
        }

        /// <summary>
        /// Convierte string a decimal de forma segura
        /// </summary>
        private decimal ParseDecimal(string decimalString)
        {
            // Parses with invariant culture, so "1,234.50" gives 1234.50 whatever the machine's
            // regional settings. NumberStyles.Number also allows a leading sign and surrounding
            // spaces.
            if (decimal.TryParse(decimalString, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result))
                return result;
            // Empty or unparsable text counts as 0, which the node parsers treat as "no amount"
            // and fill in from the header total or the fallback sum.
            return 0;
        }

        /// <summary>
        /// Verifica si hay una conexión activa
        /// </summary>
        public bool IsConnected => qbManager?.IsConnected ?? false;

        /// <summary>
        /// Obtiene información del estado de la conexión
        /// </summary>
        public string GetConnectionInfo()
        {
            // Reports the state by reading the manager's IsConnected without sending any request.
            if (qbManager == null)
                return "QBSDKManager no inicializado";

            return qbManager.IsConnected ? "Conectado a QuickBooks" : "No conectado a QuickBooks";
        }
    }
}
