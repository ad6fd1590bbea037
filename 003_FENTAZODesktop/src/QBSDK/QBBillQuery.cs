/*
 * Reads purchase bills and vendor credits from QuickBooks by sending qbXML 13.0 requests through
 * QBSDKManager.ProcessRequest. Each returned transaction becomes a BillInfo with tax-report fields
 * and a list of BillJournalEntry lines. The date-range query pages through BillQuery with an
 * iterator; if QuickBooks rejects the iterator request as unparsable, it falls back to seven-day
 * segment queries. It then adds vendor credits, sorts the result and keeps a cached copy per date
 * range for five minutes. During parsing, item ListIDs from the lines are resolved to accounts
 * with batched ItemQuery requests into an instance cache, and journal entries that still hold an
 * item name are then rewritten. Both caches live on the instance and are emptied only by
 * ClearQueryCaches.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Both caches are instance fields, so they only save round trips when the same instance serves
    /// repeated queries; the public query methods check the manager's connection before sending
    /// anything.
    /// </summary>
    public class QBBillQuery
    {
        /// <summary>
        /// Assigned only in the constructor, which rejects null, so later members can call into it
        /// without their own guard.
        /// </summary>
        private QBSDKManager qbManager;

        /// <summary>
        /// Limpia caché de items (private method)
        /// </summary>
        private void ClearItemAccountCache()
        {
            // Empty-string entries, which mark items already looked up that had no mappable
            // account, are dropped as well, so the next parse queries those items again.
            _itemAccountCache.Clear();
            System.Diagnostics.Debug.WriteLine("🧹 Caché de items limpiado en QBBillQuery");
        }

        /// <summary>
        /// Drops the per-range bill results and the item-to-account map together. The next
        /// QueryBillsByDateRange call inside the five-minute window then goes to QuickBooks again,
        /// and item accounts are resolved again; nothing else in this class empties either cache.
        /// </summary>
        public void ClearQueryCaches()
        {
            _billsByRangeCache.Clear();
            ClearItemAccountCache();

            FileLogger.Info("QBBillQuery: cachés de bills limpiados por solicitud de consulta fresca");
        }

        // Caché de cuentas de items para evitar múltiples consultas
        private Dictionary<string, string> _itemAccountCache = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the text 'bills:from:to' built from the date parts only, so two calls for the
        /// same days at different times share one entry. The tuple pairs a UTC timestamp checked
        /// against _billCacheTtl with a private list of clones that holds vendor credits as well as
        /// bills.
        /// </summary>
        private readonly Dictionary<string, (DateTime cachedAt, List<BillInfo> bills)> _billsByRangeCache =
            new Dictionary<string, (DateTime cachedAt, List<BillInfo> bills)>();
        /// <summary>
        /// Entries older than this are not removed, only bypassed; a stale entry is overwritten the
        /// next time the same range is fetched from QuickBooks.
        /// </summary>
        private readonly TimeSpan _billCacheTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Read once per instance from the IteratorMaxReturned app setting, and 100 when the key is
        /// absent; int.Parse throws during construction if the setting is present but not a whole
        /// number. It is sent as MaxReturned in every iterator block, so it sets how many bills
        /// each round trip carries.
        /// </summary>
        private readonly int _iteratorMaxReturned =
            int.Parse(ConfigurationManager.AppSettings["IteratorMaxReturned"] ?? "100");

        /// <summary>
        /// Constructor de la clase QBBillQuery
        /// </summary>
        public QBBillQuery(QBSDKManager qbManager)
        {
            // Throwing here on null is what lets every other member use qbManager without checking
            // it first.
            this.qbManager = qbManager ?? throw new ArgumentNullException(nameof(qbManager));
        }

        /// <summary>
        /// Consulta bills por rango de fecha usando QuickBooks SDK
        /// </summary>
        public List<BillInfo> QueryBillsByDateRange(DateTime fromDate, DateTime toDate)
        {
            // Any exception raised inside, including the connection check just below, leaves
            // through the catch at the end as a plain Exception whose message starts with 'Error
            // consultando bills:' and which carries the caught exception as InnerException.
            try
            {
                // Verificar conexión primero
                if (!qbManager.IsConnected)
                {
                    throw new InvalidOperationException("No hay conexión activa con QuickBooks");
                }

                // Only the yyyy-MM-dd form of each date goes into the key, so a from date at 08:00
                // and the same day at 17:00 produce the same key and share a cached result.
                var cacheKey = $"bills:{fromDate:yyyy-MM-dd}:{toDate:yyyy-MM-dd}";
                // A hit is served only while the entry is at most five minutes old, comparing the
                // current UtcNow with the UtcNow stored when the entry was written.
                if (_billsByRangeCache.TryGetValue(cacheKey, out var cachedEntry) &&
                    DateTime.UtcNow - cachedEntry.cachedAt <= _billCacheTtl)
                {
                    FileLogger.Info($"Reutilizando consulta previa de BillQuery para rango {fromDate:yyyy-MM-dd}..{toDate:yyyy-MM-dd}. Bills en caché: {cachedEntry.bills.Count}");
                    // Callers get freshly cloned bills, so edits they make to a bill or its
                    // journal list never reach the cached copy served to the next caller.
                    return cachedEntry.bills.Select(CloneBill).ToList();
                }

                FileLogger.Separator("BILL QUERY POR BLOQUES");
                FileLogger.Info($"Consultando facturas de compras del rango {fromDate:yyyy-MM-dd} a {toDate:yyyy-MM-dd} con iterator y MaxReturned={_iteratorMaxReturned}");

                // Times the whole iterator sequence plus the vendor-credit query and the sort, for
                // the summary log line.
                var total = Stopwatch.StartNew();
                var bills = new List<BillInfo>();
                // Null marks the first round; after each response this holds the iteratorID
                // QuickBooks sent back, or an empty string when the response had none.
                string iteratorId = null;
                int remainingCount = 0;
                var blockNumber = 0;

                // Example with MaxReturned 100 and 250 matching bills: block 1 sends Start and
                // gets 100 with 150 remaining; block 2 sends Continue and gets 100 with 50
                // remaining; block 3 gets 50 with 0 remaining, and the while condition ends the
                // loop.
                do
                {
                    // True only on the first pass. A later pass is reached only when the previous
                    // response supplied a non-empty iteratorID, because otherwise the break below
                    // has already left the loop.
                    bool isFirstBlock = string.IsNullOrEmpty(iteratorId);
                    blockNumber++;
                    string xmlRequest = BuildBillQueryRq(fromDate, toDate, iteratorId, isFirstBlock);
                    FileLogger.Info($"Paso QueryCompras: enviando BillQuery bloque #{blockNumber} ({(isFirstBlock ? "Start" : "Continue")})");

                    string xmlResponse;
                    try
                    {
                        xmlResponse = qbManager.ProcessRequest(xmlRequest);
                    }
                    catch (Exception ex) when (LooksLikeQbXmlParseError(ex))
                    {
                        FileLogger.Warning($"QuickBooks rechazó BillQuery con iterator por parse XML. Activando fallback compatible por segmentos de fecha. Detalle: {ex.Message}");
                        // The segment fallback already includes vendor credits per segment, so
                        // this path returns before the vendor-credit query and the sort further
                        // down.
                        var fallbackBills = QueryBillsByDateRangeLegacySegments(fromDate, toDate);
                        // The fallback result is cached as clones while the list itself goes back
                        // to the caller, the same split the normal path uses.
                        _billsByRangeCache[cacheKey] = (
                            DateTime.UtcNow,
                            fallbackBills.Select(CloneBill).ToList()
                        );
                        return fallbackBills;
                    }
                    // A response that cannot be loaded yields an empty page rather than an error,
                    // because ParseBillResponse catches its own exceptions; the item-account
                    // lookups for this page also run inside that call.
                    var pageBills = ParseBillResponse(xmlResponse);
                    bills.AddRange(pageBills);
                    // Reads the iterator ID and remaining count from the BillQueryRs element of
                    // this same response; if that element is absent or the XML is unreadable, they
                    // come back as null and 0, which ends the loop.
                    ParseIteratorState(xmlResponse, out iteratorId, out remainingCount);
                    FileLogger.Info($"Paso QueryCompras: bloque #{blockNumber} completado. Bills recibidos={pageBills.Count}, acumulados={bills.Count}, IteratorRemainingCount={remainingCount}");

                    // An empty ID means there is no iterator to continue, so the loop stops here
                    // even if a positive remaining count was reported.
                    if (string.IsNullOrEmpty(iteratorId))
                    {
                        break;
                    }
                } while (remainingCount > 0);

                // Vendor credits are fetched in a single request for the whole range, without an
                // iterator. A failure there is logged inside that method and yields an empty list,
                // so the bills are still returned.
                var vendorCredits = QueryVendorCreditsByDateRange(fromDate, toDate);
                if (vendorCredits.Count > 0)
                {
                    bills.AddRange(vendorCredits);
                }

                // Sorts by transaction date and then by reference number, treating null as empty,
                // so bills and vendor credits end up interleaved in date order rather than grouped
                // by document type.
                bills = bills.OrderBy(b => b.TxnDate).ThenBy(b => b.RefNumber ?? string.Empty).ToList();
                total.Stop();
                FileLogger.Info($"Consulta BillQuery finalizada. Total de documentos (Bill + VendorCredit): {bills.Count}. Duración total: {total.ElapsedMilliseconds}ms");
                _billsByRangeCache[cacheKey] = (
                    DateTime.UtcNow,
                    bills.Select(CloneBill).ToList()
                );
                return bills;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en QueryBillsByDateRange: {ex.Message}");
                throw new Exception($"Error consultando bills: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Consulta un bill específico por TxnID
        /// </summary>
        public BillInfo QueryBillByTxnID(string txnID)
        {
            // Returns the first BillInfo parsed from the response, or null when no BillRet comes
            // back or the response cannot be loaded. A null or empty ID throws before any request
            // is sent, and that ArgumentException reaches the caller wrapped by the catch below
            // with the 'Error consultando bill por TxnID:' prefix.
            try
            {
                if (!qbManager.IsConnected)
                {
                    throw new InvalidOperationException("No hay conexión activa con QuickBooks");
                }

                if (string.IsNullOrEmpty(txnID))
                {
                    throw new ArgumentException("TxnID no puede estar vacío");
                }

                // Construir XML de consulta por TxnID
                string xmlRequest = BuildBillQueryRqByTxnID(txnID);

                Debug.WriteLine($"=== BILL QUERY BY TXNID: {txnID} ===");
                Debug.WriteLine($"XML Request: {xmlRequest}");

                // Ejecutar consulta
                string xmlResponse = qbManager.ProcessRequest(xmlRequest);

                Debug.WriteLine($"XML Response: {xmlResponse}");

                // Parsear respuesta
                var bills = ParseBillResponse(xmlResponse);

                // FirstOrDefault returns null for an empty list and ignores any bills after the
                // first.
                return bills.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en QueryBillByTxnID: {ex.Message}");
                throw new Exception($"Error consultando bill por TxnID: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Consulta bills por proveedor específico
        /// </summary>
        public List<BillInfo> QueryBillsByVendor(string vendorListID, DateTime fromDate, DateTime toDate)
        {
            // Unlike the date-range query, this sends one request with no iterator and no cache,
            // and leaves out vendor credits, so the result holds only Bill documents in the order
            // QuickBooks returned them. Every failure, including an empty vendor ID, is rewrapped
            // with the 'Error consultando bills por proveedor:' prefix.
            try
            {
                if (!qbManager.IsConnected)
                {
                    throw new InvalidOperationException("No hay conexión activa con QuickBooks");
                }

                if (string.IsNullOrEmpty(vendorListID))
                {
                    throw new ArgumentException("VendorListID no puede estar vacío");
                }

                // Construir XML de consulta por proveedor
                string xmlRequest = BuildBillQueryRqByVendor(vendorListID, fromDate, toDate);

                Debug.WriteLine($"=== BILL QUERY BY VENDOR: {vendorListID} ===");
                Debug.WriteLine($"XML Request: {xmlRequest}");

                // Ejecutar consulta
                string xmlResponse = qbManager.ProcessRequest(xmlRequest);

                Debug.WriteLine($"XML Response: {xmlResponse}");

                // Parsear respuesta
                var bills = ParseBillResponse(xmlResponse);

                Debug.WriteLine($"Bills del proveedor encontrados: {bills.Count}");

                return bills;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en QueryBillsByVendor: {ex.Message}");
                throw new Exception($"Error consultando bills por proveedor: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Construye el XML de consulta para bills por rango de fecha (CON DETALLES COMPLETOS PARA TODOS LOS BILLS)
        /// </summary>
        private string BuildBillQueryRq(DateTime fromDate, DateTime toDate, string iteratorId, bool isFirstBlock)
        {
            // The iterator attribute sits on BillQueryRq itself: Start opens a new iterator on the
            // first block, and Continue resumes the iterator named by iteratorIdAttr on later
            // blocks.
            string iteratorAttr = isFirstBlock ? " iterator=\"Start\"" : " iterator=\"Continue\"";
            // The ID goes in the iteratorID attribute, escaped because it is inserted as is. On the
            // first block the attribute is left out entirely.
            string iteratorIdAttr = (!isFirstBlock && !string.IsNullOrEmpty(iteratorId))
                ? $" iteratorID=\"{SecurityElement.Escape(iteratorId)}\""
                : string.Empty;

            // Dates are written as yyyy-MM-dd with no time part. IncludeLineItems asks for the
            // expense and item lines that ParseBillLines turns into journal entries, and
            // MaxReturned caps the bills in each block.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <BillQueryRq{iteratorAttr}{iteratorIdAttr}>
            <MaxReturned>{_iteratorMaxReturned}</MaxReturned>
            <TxnDateRangeFilter>
                <FromTxnDate>{fromDate:yyyy-MM-dd}</FromTxnDate>
                <ToTxnDate>{toDate:yyyy-MM-dd}</ToTxnDate>
            </TxnDateRangeFilter>
            <IncludeLineItems>true</IncludeLineItems>
        </BillQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Uses the same date filter as BuildBillQueryRq but has no iterator attribute and no
        /// MaxReturned, so QuickBooks returns every bill of the range in one response. The segment
        /// fallback uses it and keeps each range to at most seven days.
        /// </summary>
        private string BuildLegacyBillQueryRq(DateTime fromDate, DateTime toDate)
        {
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <BillQueryRq>
            <TxnDateRangeFilter>
                <FromTxnDate>{fromDate:yyyy-MM-dd}</FromTxnDate>
                <ToTxnDate>{toDate:yyyy-MM-dd}</ToTxnDate>
            </TxnDateRangeFilter>
            <IncludeLineItems>true</IncludeLineItems>
        </BillQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Requests vendor credits over the same date filter with line items, without an iterator
        /// or MaxReturned, so one response carries every credit in the range.
        /// </summary>
        private string BuildVendorCreditQueryRq(DateTime fromDate, DateTime toDate)
        {
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <VendorCreditQueryRq>
            <TxnDateRangeFilter>
                <FromTxnDate>{fromDate:yyyy-MM-dd}</FromTxnDate>
                <ToTxnDate>{toDate:yyyy-MM-dd}</ToTxnDate>
            </TxnDateRangeFilter>
            <IncludeLineItems>true</IncludeLineItems>
        </VendorCreditQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Sends the request and parses the response. Any exception, such as a parse rejection or a
        /// lost connection, is logged as a warning and replaced by an empty list, so callers carry
        /// on with bills alone. No connection check happens here; callers rely on their own.
        /// </summary>
        private List<BillInfo> QueryVendorCreditsByDateRange(DateTime fromDate, DateTime toDate)
        {
            try
            {
                FileLogger.Info($"Consultando VendorCredit del rango {fromDate:yyyy-MM-dd} a {toDate:yyyy-MM-dd}");

                string xmlRequest = BuildVendorCreditQueryRq(fromDate, toDate);
                string xmlResponse = qbManager.ProcessRequest(xmlRequest);
                var vendorCredits = ParseVendorCreditResponse(xmlResponse);

                FileLogger.Info($"VendorCredit encontrados: {vendorCredits.Count}");
                return vendorCredits;
            }
            catch (Exception ex)
            {
                FileLogger.Warning($"No se pudieron consultar VendorCredit. Se continúa solo con Bill. Detalle: {ex.Message}");
                return new List<BillInfo>();
            }
        }

        /// <summary>
        /// Walks the range in windows of up to seven days using date parts only. Example: a range
        /// from the 1st to the 17th of a month gives segments 1–7, 8–14 and 15–17, which means
        /// three bill requests and three vendor-credit requests. Each segment's bills, then its
        /// credits, are appended after duplicates are dropped, and the list comes back in that
        /// segment order without the date sort the iterator path applies. A failing bill request in
        /// any segment throws out of this method.
        /// </summary>
        private List<BillInfo> QueryBillsByDateRangeLegacySegments(DateTime fromDate, DateTime toDate)
        {
            const int segmentDays = 7;
            var merged = new List<BillInfo>();
            var seenTxnIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DateTime cursor = fromDate.Date;
            var segmentCount = 0;

            // If fromDate falls after toDate the loop never runs and an empty list is returned.
            while (cursor <= toDate.Date)
            {
                // The end is segmentDays - 1 days ahead because both ends of the filter are
                // inclusive: a cursor on day 8 gives an end on day 14, seven days in all.
                DateTime segmentEnd = cursor.AddDays(segmentDays - 1);
                if (segmentEnd > toDate.Date)
                {
                    segmentEnd = toDate.Date;
                }

                segmentCount++;
                FileLogger.Info($"Fallback BillQuery segmento #{segmentCount}: {cursor:yyyy-MM-dd}..{segmentEnd:yyyy-MM-dd}");

                string xml = BuildLegacyBillQueryRq(cursor, segmentEnd);
                string response = qbManager.ProcessRequest(xml);
                var segmentBills = ParseBillResponse(response);
                var segmentCredits = QueryVendorCreditsByDateRange(cursor, segmentEnd);
                if (segmentCredits.Count > 0)
                {
                    segmentBills.AddRange(segmentCredits);
                }

                foreach (var bill in segmentBills)
                {
                    // A document without a TxnID is keyed by its reference number and date, for
                    // example 'NC-7|' followed by its yyyy-MM-dd date. The set ignores case, so
                    // keys that differ only in letter case count as one document.
                    var key = string.IsNullOrWhiteSpace(bill.TxnID) ? $"{bill.RefNumber}|{bill.TxnDate:yyyy-MM-dd}" : bill.TxnID;
                    if (seenTxnIds.Add(key))
                    {
                        merged.Add(bill);
                    }
                }

                // The next segment starts the day after this one ends, so segments never overlap
                // and every day in the range is covered once.
                cursor = segmentEnd.AddDays(1);
            }

            FileLogger.Info($"Fallback BillQuery completado por segmentos. Bills únicos: {merged.Count}");
            return merged;
        }

        /// <summary>
        /// ToString includes the exception type, the message, any inner exceptions and the stack
        /// trace, so a parse message carried by an inner exception also matches. The test is a
        /// lowercase substring search, and the last phrase, 'parse error', matches any text that
        /// contains it.
        /// </summary>
        private static bool LooksLikeQbXmlParseError(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            var message = ex.ToString().ToLowerInvariant();
            return message.Contains("error when parsing the provided xml text stream")
                || message.Contains("quickbooks found an error when parsing")
                || message.Contains("parse error");
        }

        /// <summary>
        /// Makes a copy one level deep. Scalar and string properties are copied, and the
        /// journal-entry and payment-detail lists are rebuilt with new element objects, with a null
        /// list becoming an empty one. Any property added to BillInfo, BillJournalEntry or
        /// BillPaymentInfo has to be added here too, or results served from the cache come back
        /// with that property at its default value.
        /// </summary>
        private static BillInfo CloneBill(BillInfo source)
        {
            return new BillInfo
            {
                TxnID = source.TxnID,
                RefNumber = source.RefNumber,
                TxnDate = source.TxnDate,
                DocumentType = source.DocumentType,
                VendorFullName = source.VendorFullName,
                VendorListID = source.VendorListID,
                NCF = source.NCF,
                VendorTaxID = source.VendorTaxID,
                PurchaseType = source.PurchaseType,
                ExpenseAccount = source.ExpenseAccount,
                Account = source.Account,
                AccountListID = source.AccountListID,
                TipoBienesServicios = source.TipoBienesServicios,
                BienServicio = source.BienServicio,
                ExchangeRate = source.ExchangeRate,
                Subtotal = source.Subtotal,
                SalesTaxTotal = source.SalesTaxTotal,
                AmountDue = source.AmountDue,
                Status = source.Status,
                Memo = source.Memo,
                TermsRef = source.TermsRef,
                DueDate = source.DueDate,
                VendorTaxIDType = source.VendorTaxIDType,
                GoodsAndServicesType = source.GoodsAndServicesType,
                ModifiedNCF = source.ModifiedNCF,
                DocumentDate = source.DocumentDate,
                PaymentDate = source.PaymentDate,
                PaymentDateIsManual = source.PaymentDateIsManual,
                ServicesAmount = source.ServicesAmount,
                GoodsAmount = source.GoodsAmount,
                TotalInvoicedAmount = source.TotalInvoicedAmount,
                ITBISInvoiced = source.ITBISInvoiced,
                ITBISRetained = source.ITBISRetained,
                ITBISProportional = source.ITBISProportional,
                ITBISCost = source.ITBISCost,
                ITBISAdvance = source.ITBISAdvance,
                ITBISReceived = source.ITBISReceived,
                ISRRetentionType = source.ISRRetentionType,
                ISRRetentionAmount = source.ISRRetentionAmount,
                ISRRetentionAdditionalAmount = source.ISRRetentionAdditionalAmount,
                LegalTipAmount = source.LegalTipAmount,
                ISCAmount = source.ISCAmount,
                OtrosImpuestosAmount = source.OtrosImpuestosAmount,
                PaymentMethod = source.PaymentMethod,
                PaymentMethodName = source.PaymentMethodName,
                RowNumber = source.RowNumber,
                JournalEntries = source.JournalEntries?.Select(j => new BillJournalEntry
                {
                    TxnID = j.TxnID,
                    RefNumber = j.RefNumber,
                    Cuenta = j.Cuenta,
                    Monto = j.Monto,
                    Debit = j.Debit,
                    Credit = j.Credit,
                    Name = j.Name,
                    Memo = j.Memo,
                    Tipo = j.Tipo,
                    ItemListID = j.ItemListID,
                    AccountListID = j.AccountListID
                }).ToList() ?? new List<BillJournalEntry>(),
                PaymentDetails = source.PaymentDetails?.Select(p => new QBBillPaymentQuery.BillPaymentInfo
                {
                    PaymentTxnID = p.PaymentTxnID,
                    PaymentMethodListID = p.PaymentMethodListID,
                    PaymentMethodName = p.PaymentMethodName,
                    PaymentAccountListID = p.PaymentAccountListID,
                    PaymentAccountFullName = p.PaymentAccountFullName,
                    BillTxnID = p.BillTxnID,
                    PaymentAmount = p.PaymentAmount,
                    PaymentDate = p.PaymentDate,
                    PaymentType = p.PaymentType,
                    CheckNumber = p.CheckNumber,
                    Memo = p.Memo
                }).ToList() ?? new List<QBBillPaymentQuery.BillPaymentInfo>()
            };
        }

        /// <summary>
        /// Both outputs are reset first, so every exit, including the catch and a response without
        /// BillQueryRs, reports no iterator and zero remaining. XmlElement.GetAttribute returns an
        /// empty string for an absent attribute, so a response without iteratorID gives an empty
        /// string rather than null, which the caller treats the same way. A missing or non-numeric
        /// iteratorRemainingCount becomes 0.
        /// </summary>
        private static void ParseIteratorState(string responseXml, out string iteratorId, out int remainingCount)
        {
            iteratorId = null;
            remainingCount = 0;

            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseXml);
                // The XPath searches the whole document and takes the first BillQueryRs it finds;
                // each request built here carries only one query.
                var responseNode = xmlDoc.SelectSingleNode("//BillQueryRs") as XmlElement;
                if (responseNode == null)
                {
                    return;
                }

                iteratorId = responseNode.GetAttribute("iteratorID");
                var remainingRaw = responseNode.GetAttribute("iteratorRemainingCount");
                if (!int.TryParse(remainingRaw, out remainingCount))
                {
                    remainingCount = 0;
                }
            }
            catch
            {
                iteratorId = null;
                remainingCount = 0;
            }
        }

        /// <summary>
        /// Construye el XML de consulta por TxnID
        /// </summary>
        private string BuildBillQueryRqByTxnID(string txnID)
        {
            // Escaping keeps characters such as & or < in the ID from breaking the XML. A null ID
            // would become an empty element, but the public caller rejects empty IDs before
            // getting here.
            string escaped = System.Security.SecurityElement.Escape(txnID ?? "");
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <BillQueryRq>
            <TxnID>{escaped}</TxnID>
            <IncludeLineItems>true</IncludeLineItems>
        </BillQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Construye el XML de consulta por proveedor específico
        /// </summary>
        private string BuildBillQueryRqByVendor(string vendorListID, DateTime fromDate, DateTime toDate)
        {
            // The vendor ListID is escaped before it is inserted. Without MaxReturned or an
            // iterator, all of that vendor's bills in the range come back in one response.
            string escapedVendor = SecurityElement.Escape(vendorListID ?? "");
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""stopOnError"">
        <BillQueryRq>
            <VendorRef>
                <ListID>{escapedVendor}</ListID>
            </VendorRef>
            <TxnDateRangeFilter>
                <FromTxnDate>{fromDate:yyyy-MM-dd}</FromTxnDate>
                <ToTxnDate>{toDate:yyyy-MM-dd}</ToTxnDate>
            </TxnDateRangeFilter>
            <IncludeLineItems>true</IncludeLineItems>
        </BillQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Parsea la respuesta XML de QuickBooks con extracción CORRECTA de datos reales
        /// </summary>
        private List<BillInfo> ParseBillResponse(string responseXml)
        {
            var bills = new List<BillInfo>();
            // Collects item IDs from every bill in the response, without duplicates, so account
            // lookups run as one batch pass per response rather than one request per line.
            var itemListIDsToQuery = new List<string>(); // Lista para recolectar ItemListIDs únicos a consultar

            try
            {
                // Any exception while loading or walking the XML is caught below. Bills parsed
                // before the failure are still returned, and the batch lookup and account rewrite
                // are skipped if the failure comes before them.
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseXml);

                Debug.WriteLine($"\n=== PARSEANDO RESPUESTA DE BILLQUERY ===");
                Debug.WriteLine($"XML Response: {responseXml}");

                // Buscar todos los nodos BillRet
                var billNodes = xmlDoc.SelectNodes("//BillRet");

                Debug.WriteLine($"BillRet nodes found: {billNodes?.Count ?? 0}");

                if (billNodes != null)
                {
                    foreach (XmlNode billNode in billNodes)
                    {
                        // Extraer TODOS los campos reales de QuickBooks con múltiples fallbacks
                        string G(string xpath) { var n = billNode.SelectSingleNode(xpath); var v = n != null ? n.InnerText : null; if ((object)v == null) v = string.Empty; Debug.WriteLine("  " + xpath + ": '" + v + "'"); return v; }
                        // Status 'Activo' replaces the constructor's 'Pendiente'. TxnDate and
                        // DocumentDate both come from TxnDate, and PaymentDate comes from DueDate;
                        // each becomes today when absent. ExchangeRate is 1 when absent. A
                        // Subtotal of 1000 gives ServicesAmount 700, GoodsAmount 300 and
                        // TotalInvoicedAmount 1000, and SalesTaxTotal fills both ITBISInvoiced and
                        // ITBISReceived. GetVendorAccountNoFromDB returns an empty string for
                        // every input, so VendorTaxID and VendorTaxIDType are empty here.
                        var bill = new BillInfo
                        {
                            TxnID = G("TxnID"),
                            RefNumber = G("RefNumber"),
                            TxnDate = ParseDate(G("TxnDate")),
                            DocumentType = "Bill", // BillRet siempre es Bill
                            VendorFullName = G("VendorRef/FullName"),
                            VendorListID = G("VendorRef/ListID"),
                            ExchangeRate = ParseExchangeRate(G("ExchangeRate")),
                            Subtotal = ParseDecimal(G("Subtotal")),
                            SalesTaxTotal = ParseDecimal(G("SalesTaxTotal")), // ITBIS desde QuickBooks
                            AmountDue = ParseDecimal(G("AmountDue")),
                            Status = "Activo", // QBXML 13.0 no tiene IsPaid directo
                            Memo = G("Memo"),
                            TermsRef = G("TermsRef/FullName"),
                            DueDate = ParseDate(G("DueDate")),
                            VendorTaxID = GetVendorAccountNoFromDB(G("VendorRef/ListID")),
                            VendorTaxIDType = GetVendorTaxIDType(GetVendorAccountNoFromDB(G("VendorRef/ListID"))),
                            GoodsAndServicesType = DetermineGoodsAndServicesType(G("Memo"), G("RefNumber")),
                            ModifiedNCF = "", // Se llenará manualmente
                            DocumentDate = ParseDate(G("TxnDate")),
                            PaymentDate = ParseDate(G("DueDate")),
                            ServicesAmount = ParseDecimal(G("Subtotal")) * 0.7m, // 70% como estimación
                            GoodsAmount = ParseDecimal(G("Subtotal")) * 0.3m,    // 30% como estimación
                            TotalInvoicedAmount = ParseDecimal(G("Subtotal")),
                            ITBISInvoiced = ParseDecimal(G("SalesTaxTotal")),
                            ITBISRetained = 0m, // Se llenará manualmente
                            ITBISProportional = 0m, // Se llenará manualmente
                            ITBISCost = 0m, // Se llenará manualmente
                            ITBISAdvance = 0m, // Se llenará manualmente
                            ITBISReceived = ParseDecimal(G("SalesTaxTotal")),
                            ISRRetentionType = "No Aplica", // Se llenará manualmente
                            ISRRetentionAmount = 0m, // Se llenará manualmente
                            LegalTipAmount = 0m, // Se llenará manualmente
                            PaymentMethod = GetPaymentMethod(G("TermsRef/FullName"))
                        };

                        // Parsear líneas del bill (ExpenseLine e ItemLine)
                        var itemListIDs = ParseBillLines(billNode, bill);
                        // ParseBillLines returns only IDs that had no cache entry when their line
                        // was read. They are merged here with a linear Contains check, which keeps
                        // the order in which they were first seen.
                        if (itemListIDs != null && itemListIDs.Count > 0)
                        {
                            // Agregar ItemListIDs a la lista global para consulta batch
                            foreach (var id in itemListIDs)
                            {
                                if (!itemListIDsToQuery.Contains(id))
                                {
                                    itemListIDsToQuery.Add(id);
                                }
                            }
                        }

                        bills.Add(bill);
                    }
                }
                
                // Consultar TODOS los items de TODOS los bills en una sola consulta batch
                if (itemListIDsToQuery.Count > 0)
                {
                    Debug.WriteLine($"\n=== CONSULTA BATCH DE {itemListIDsToQuery.Count} ITEMS (TODOS LOS BILLS) ===");
                    // Runs once, after every bill in the response is parsed, so one set of
                    // ItemQuery requests covers the whole response. When it returns, each
                    // collected ID has a cache entry, which is empty when no account was found.
                    ObtenerCuentasDeItemsBatch(itemListIDsToQuery);
                }
                
                // Actualizar cuentas en todos los bills después de la consulta
                foreach (var bill in bills)
                {
                    // Now that the cache holds the resolved accounts, this swaps them into journal
                    // entries that still carry an item name as their account; entries whose cached
                    // value is empty keep the item name.
                    ActualizarCuentasEnJournalEntries(bill);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parsing bill response: {ex.Message}");
                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            }

            Debug.WriteLine($"\n=== RESULTADO FINAL: {bills.Count} bills procesados ===");
            return bills;
        }

        /// <summary>
        /// Works like ParseBillResponse but reads VendorCreditRet nodes. Each result is marked
        /// DocumentType 'VendorCredit' and every amount is stored as a positive number, so other
        /// code tells a credit from a bill by DocumentType, not by sign. Parse failures are caught
        /// in the same way, and the credits built before the error are returned.
        /// </summary>
        private List<BillInfo> ParseVendorCreditResponse(string responseXml)
        {
            var credits = new List<BillInfo>();
            var itemListIDsToQuery = new List<string>();

            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseXml);

                var creditNodes = xmlDoc.SelectNodes("//VendorCreditRet");
                Debug.WriteLine($"VendorCreditRet nodes found: {creditNodes?.Count ?? 0}");

                if (creditNodes != null)
                {
                    foreach (XmlNode node in creditNodes)
                    {
                        // Same lookup as G in ParseBillResponse but without the debug trace: the
                        // inner text of the first matching node, or an empty string.
                        string T(string xpath) { var n = node.SelectSingleNode(xpath); var v = n != null ? n.InnerText : null; return v ?? string.Empty; }

                        // Each amount takes the first non-zero value among its paths and makes it
                        // positive. Example: a credit with no Subtotal, AmountDue -590.00 and
                        // SalesTaxTotal -90.00 gives subtotal 590 through the AmountDue fallback,
                        // iTax 90 and totalAmount 590.
                        decimal subtotal = ReadAbsoluteAmount(node, "Subtotal", "AmountDue", "TotalAmount");
                        decimal iTax = ReadAbsoluteAmount(node, "SalesTaxTotal", "SalesTaxLineRet/Amount");
                        decimal totalAmount = ReadAbsoluteAmount(node, "AmountDue", "TotalAmount", "Subtotal");
                        if (totalAmount == 0)
                        {
                            totalAmount = subtotal;
                        }

                        // For credits, PaymentDate is DateTime.MinValue rather than the due date
                        // that bills get, and ISCAmount and OtrosImpuestosAmount are set to zero
                        // explicitly. The 70/30 split and the ITBIS fields follow the bill rules,
                        // but they start from the subtotal and tax that are already positive.
                        var credit = new BillInfo
                        {
                            TxnID = T("TxnID"),
                            RefNumber = T("RefNumber"),
                            TxnDate = ParseDate(T("TxnDate")),
                            DocumentType = "VendorCredit",
                            VendorFullName = T("VendorRef/FullName"),
                            VendorListID = T("VendorRef/ListID"),
                            ExchangeRate = ParseExchangeRate(T("ExchangeRate")),
                            Subtotal = subtotal,
                            SalesTaxTotal = iTax,
                            AmountDue = totalAmount,
                            Status = "Activo",
                            Memo = T("Memo"),
                            TermsRef = T("TermsRef/FullName"),
                            DueDate = ParseDate(T("DueDate")),
                            VendorTaxID = GetVendorAccountNoFromDB(T("VendorRef/ListID")),
                            VendorTaxIDType = GetVendorTaxIDType(GetVendorAccountNoFromDB(T("VendorRef/ListID"))),
                            GoodsAndServicesType = DetermineGoodsAndServicesType(T("Memo"), T("RefNumber")),
                            ModifiedNCF = string.Empty,
                            DocumentDate = ParseDate(T("TxnDate")),
                            PaymentDate = DateTime.MinValue,
                            ServicesAmount = subtotal * 0.7m,
                            GoodsAmount = subtotal * 0.3m,
                            TotalInvoicedAmount = subtotal,
                            ITBISInvoiced = iTax,
                            ITBISRetained = 0m,
                            ITBISProportional = 0m,
                            ITBISCost = 0m,
                            ITBISAdvance = 0m,
                            ITBISReceived = iTax,
                            ISRRetentionType = "No Aplica",
                            ISRRetentionAmount = 0m,
                            LegalTipAmount = 0m,
                            ISCAmount = 0m,
                            OtrosImpuestosAmount = 0m,
                            PaymentMethod = GetPaymentMethod(T("TermsRef/FullName"))
                        };

                        // El NCF modificado de la nota de crédito se toma del memo
                        credit.ModifiedNCF = (credit.Memo ?? string.Empty).Trim();

                        // ParseBillLines reads whatever ExpenseLineRet, ItemLineRet, OtherLineRet
                        // and grouped children this node has, exactly as it does for a bill, and
                        // returns the item IDs that are not yet cached.
                        var itemListIDs = ParseBillLines(node, credit);
                        if (itemListIDs != null && itemListIDs.Count > 0)
                        {
                            foreach (var id in itemListIDs)
                            {
                                if (!itemListIDsToQuery.Contains(id))
                                {
                                    itemListIDsToQuery.Add(id);
                                }
                            }
                        }

                        // ParseBillLines keeps the raw sign of the line amounts, so this step
                        // makes the credit's header amounts and every journal entry's Monto, Debit
                        // and Credit non-negative. A line read as Monto -50, Debit 0, Credit 50
                        // ends as Monto 50, Debit 0, Credit 50: the column is kept and only the
                        // sign of Monto changes.
                        NormalizeToPositiveAmounts(credit);
                        credits.Add(credit);
                    }
                }

                if (itemListIDsToQuery.Count > 0)
                {
                    ObtenerCuentasDeItemsBatch(itemListIDsToQuery);
                }

                foreach (var credit in credits)
                {
                    ActualizarCuentasEnJournalEntries(credit);
                    // Normalizing again after the account rewrite keeps the non-negative rule true
                    // on the final objects; Math.Abs leaves values that are already positive
                    // unchanged.
                    NormalizeToPositiveAmounts(credit);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parsing vendor credit response: {ex.Message}");
                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            }

            return credits;
        }

        /// <summary>
        /// Tries the paths in the order given and returns the absolute value of the first one whose
        /// text parses to a non-zero decimal. Missing nodes, unparsable text and zeros all move on
        /// to the next path; the result is 0 when no path qualifies or when the node or path list
        /// is null.
        /// </summary>
        private decimal ReadAbsoluteAmount(XmlNode node, params string[] xpaths)
        {
            if (node == null || xpaths == null)
            {
                return 0m;
            }

            foreach (var xpath in xpaths)
            {
                string raw = node.SelectSingleNode(xpath)?.InnerText ?? string.Empty;
                decimal value = ParseDecimal(raw);
                if (value != 0m)
                {
                    return Math.Abs(value);
                }
            }

            return 0m;
        }

        /// <summary>
        /// Applies Math.Abs to every amount property of the bill and to each journal entry's Monto,
        /// Debit and Credit. ExchangeRate, dates and text fields are left alone, and a null bill is
        /// ignored.
        /// </summary>
        private void NormalizeToPositiveAmounts(BillInfo bill)
        {
            if (bill == null)
            {
                return;
            }

            bill.Subtotal = Math.Abs(bill.Subtotal);
            bill.SalesTaxTotal = Math.Abs(bill.SalesTaxTotal);
            bill.AmountDue = Math.Abs(bill.AmountDue);
            bill.ServicesAmount = Math.Abs(bill.ServicesAmount);
            bill.GoodsAmount = Math.Abs(bill.GoodsAmount);
            bill.TotalInvoicedAmount = Math.Abs(bill.TotalInvoicedAmount);
            bill.ITBISInvoiced = Math.Abs(bill.ITBISInvoiced);
            bill.ITBISRetained = Math.Abs(bill.ITBISRetained);
            bill.ITBISProportional = Math.Abs(bill.ITBISProportional);
            bill.ITBISCost = Math.Abs(bill.ITBISCost);
            bill.ITBISAdvance = Math.Abs(bill.ITBISAdvance);
            bill.ITBISReceived = Math.Abs(bill.ITBISReceived);
            bill.ISRRetentionAmount = Math.Abs(bill.ISRRetentionAmount);
            bill.ISRRetentionAdditionalAmount = Math.Abs(bill.ISRRetentionAdditionalAmount);
            bill.LegalTipAmount = Math.Abs(bill.LegalTipAmount);
            bill.ISCAmount = Math.Abs(bill.ISCAmount);
            bill.OtrosImpuestosAmount = Math.Abs(bill.OtrosImpuestosAmount);

            if (bill.JournalEntries != null)
            {
                foreach (var j in bill.JournalEntries)
                {
                    j.Monto = Math.Abs(j.Monto);
                    j.Debit = Math.Abs(j.Debit);
                    j.Credit = Math.Abs(j.Credit);
                }
            }
        }

        /// <summary>
        /// Only the first call that brings a non-empty name, while Account is still empty, sets
        /// Account and AccountListID; later calls change nothing. ParseBillLines handles item lines
        /// before expense, other and BillLineRet lines, so when a bill has item lines their name or
        /// cached account wins, and AccountListID then stays empty because item lines pass no
        /// ListID.
        /// </summary>
        private static void AsignarPrimeraCuenta(BillInfo bill, string fullName, string accountListId)
        {
            if (bill != null && !string.IsNullOrEmpty(fullName) && string.IsNullOrEmpty(bill.Account))
            {
                bill.Account = fullName;
                 bill.AccountListID = accountListId ?? "";
                 Debug.WriteLine("  ✓ Asignando primera cuenta: '" + fullName + "' ListID='" + bill.AccountListID + "'");
            }
        }

        /// <summary>
        /// Parsea las líneas de un bill (ExpenseLine e ItemLine) y retorna lista de ItemListIDs que necesitan consulta de cuenta
        /// </summary>
        private List<string> ParseBillLines(XmlNode billNode, BillInfo bill)
        {
            // Rebuilds bill.JournalEntries from scratch and returns the item ListIDs on this bill
            // that have no cache entry yet, listed once each. Entries are added in this order: the
            // header ExpenseAccountRef entry, item lines, expense lines, other lines, BillLineRet
            // children, then BillLineGroupRet children. Only lines with a non-zero amount and a
            // non-empty account or item name produce an entry. On an exception, the entries built
            // so far stay on the bill and an empty ID list is returned.
            var itemListIDsToQuery = new List<string>();

            try
            {
                Debug.WriteLine($"\n=== PARSEANDO JOURNAL DEL BILL TxnID={bill.TxnID} ===");
                
                // Inicializar JournalEntries
                bill.JournalEntries = new List<BillJournalEntry>();
                
                // PASO 1: Extraer ExpenseAccountRef (PRIORIDAD 0 - Cuenta principal del bill header)
                var expenseAccountRefNode = billNode.SelectSingleNode("ExpenseAccountRef/FullName");
                // When the header names an ExpenseAccountRef, an entry for the whole AmountDue
                // under that account goes first. The journal can then hold this total alongside
                // the per-line entries that follow.
                var expenseAccountRefListID = billNode.SelectSingleNode("ExpenseAccountRef/ListID")?.InnerText ?? "";
                if (expenseAccountRefNode != null && !string.IsNullOrEmpty(expenseAccountRefNode.InnerText))
                {
                    // Agregar ExpenseAccountRef al journal como cuenta principal
                    var montoTotalBill = ParseDecimal(billNode.SelectSingleNode("AmountDue")?.InnerText ?? "0");
                    // A zero or missing AmountDue adds no header entry; a negative one goes into
                    // the Credit column while Tipo stays 'Debit'.
                    if (montoTotalBill != 0)
                    {
                        bill.JournalEntries.Add(new BillJournalEntry
                        {
                            TxnID = bill.TxnID,
                            RefNumber = bill.RefNumber,
                            Cuenta = expenseAccountRefNode.InnerText,
                            AccountListID = expenseAccountRefListID,
                            Monto = montoTotalBill,
                            Debit = montoTotalBill > 0 ? montoTotalBill : 0,
                            Credit = montoTotalBill < 0 ? Math.Abs(montoTotalBill) : 0,
                            Tipo = "Debit"
                        });
                        Debug.WriteLine($"  ✓ Agregada cuenta principal: '{expenseAccountRefNode.InnerText}', Monto: {montoTotalBill:C}");
                    }
                }
                
                // PASO 2: Extraer ExpenseLine e ItemLine
                Debug.WriteLine("XML completo del BillRet: " + billNode.OuterXml);
                
                // A bare element name selects only direct children of this node, so lines nested
                // inside BillLineRet or BillLineGroupRet are not picked up here; the later passes
                // read them.
                var expenseLines = billNode.SelectNodes("ExpenseLineRet");
                var itemLines = billNode.SelectNodes("ItemLineRet");
                var otherLines = billNode.SelectNodes("OtherLineRet");
                var billLines = billNode.SelectNodes("BillLineRet");
                
                Debug.WriteLine($"ExpenseLineRet encontradas: {expenseLines?.Count ?? 0}");
                Debug.WriteLine($"ItemLineRet encontradas: {itemLines?.Count ?? 0}");
                Debug.WriteLine($"OtherLineRet encontradas: {otherLines?.Count ?? 0}");
                Debug.WriteLine($"BillLineRet encontradas: {billLines?.Count ?? 0}");

                // Procesar ItemLines y recolectar ItemListIDs
                if (itemLines != null && itemLines.Count > 0)
                {
                    Debug.WriteLine($"\n--- PROCESANDO {itemLines.Count} ITEM LINES (PRIORIDAD) ---");
                    foreach (XmlNode itemLine in itemLines)
                    {
                        Debug.WriteLine($"ItemLine XML: {itemLine.OuterXml}");
                        
                        // Buscar ItemRef
                        var itemRefNode = itemLine.SelectSingleNode("ItemRef");
                        
                        // An item line without an ItemRef is skipped entirely: no entry, no queued
                        // ID and no change to Account.
                        if (itemRefNode != null)
                        {
                            var itemListID = itemRefNode.SelectSingleNode("ListID")?.InnerText ?? "";
                            var itemFullNameFallback = itemRefNode.SelectSingleNode("FullName")?.InnerText ?? "";
                            var amount = ParseDecimal(itemLine.SelectSingleNode("Amount")?.InnerText ?? "0");
                            
                            Debug.WriteLine($"  ItemRef ListID: '{itemListID}'");
                            Debug.WriteLine($"  ItemRef FullName: '{itemFullNameFallback}'");
                            Debug.WriteLine($"  Amount: '{amount:C}'");
                            
                            // Verificar si ya tenemos la cuenta en caché
                            string accountFullName = itemFullNameFallback; // Por defecto usar el nombre del item
                            // Account resolution for an item line: a cached non-empty account is
                            // used at once. A cached empty value or an empty ListID falls back to
                            // the item's FullName. An uncached ListID is queued, and the FullName
                            // stands in until ActualizarCuentasEnJournalEntries swaps in the
                            // looked-up account.
                            if (!string.IsNullOrEmpty(itemListID))
                            {
                                if (_itemAccountCache.ContainsKey(itemListID))
                                {
                                    accountFullName = _itemAccountCache[itemListID];
                                    if (string.IsNullOrEmpty(accountFullName))
                                        accountFullName = itemFullNameFallback; // Fallback si la cuenta está vacía
                                }
                                else
                                {
                                    if (!itemListIDsToQuery.Contains(itemListID))
                                    {
                                        itemListIDsToQuery.Add(itemListID);
                                    }
                                    accountFullName = itemFullNameFallback;
                                }
                            }
                            
                            // Agregar al journal CON LA CUENTA RESUELTA
                            if (amount != 0 && !string.IsNullOrEmpty(accountFullName))
                            {
                                // Item-line entries always get Tipo 'Debit' whatever the sign,
                                // while the Debit and Credit columns follow the sign: an amount of
                                // -25 gives Monto -25, Debit 0 and Credit 25. ItemListID is stored
                                // so the later account rewrite can find this entry; AccountListID
                                // stays empty.
                                bill.JournalEntries.Add(new BillJournalEntry
                                {
                                    TxnID = bill.TxnID,
                                    RefNumber = bill.RefNumber,
                                    Cuenta = accountFullName, // Cuenta resuelta del item
                                    Monto = amount,
                                    Debit = amount > 0 ? amount : 0,
                                    Credit = amount < 0 ? Math.Abs(amount) : 0,
                                    Tipo = "Debit",
                                    Name = itemFullNameFallback, // Nombre del item
                                    Memo = itemLine.SelectSingleNode("Memo")?.InnerText ?? "",
                                    ItemListID = itemListID
                                });
                                Debug.WriteLine($"  ✓ Agregada entrada journal: '{accountFullName}', Monto: {amount:C}, ItemListID: {itemListID}");
                            }
                            
                            // Actualizar bill.Account con la primera cuenta resuelta
                             AsignarPrimeraCuenta(bill, accountFullName, "");
                        }
                    }
                }

                // Procesar ExpenseLines
                if (expenseLines != null && expenseLines.Count > 0)
                {
                    Debug.WriteLine($"\n--- PROCESANDO {expenseLines.Count} EXPENSE LINES ---");
                    foreach (XmlNode expenseLine in expenseLines)
                    {
                        Debug.WriteLine($"ExpenseLine XML: {expenseLine.OuterXml}");
                        
                        // Buscar AccountRef
                        var accountRefNode = expenseLine.SelectSingleNode("AccountRef");
                        
                        if (accountRefNode != null)
                        {
                            var accountListID = accountRefNode.SelectSingleNode("ListID")?.InnerText ?? "";
                            var accountFullName = accountRefNode.SelectSingleNode("FullName")?.InnerText ?? "";
                            var amount = ParseDecimal(expenseLine.SelectSingleNode("Amount")?.InnerText ?? "0");
                            
                            Debug.WriteLine($"  AccountRef ListID: '{accountListID}'");
                            Debug.WriteLine($"  AccountRef FullName: '{accountFullName}'");
                            Debug.WriteLine($"  Amount: '{amount:C}'");
                            
                            // Agregar al journal
                            if (amount != 0 && !string.IsNullOrEmpty(accountFullName))
                            {
                                // Expense lines name their account directly, so no item lookup is
                                // involved. Tipo follows the sign here ('Credit' for a negative
                                // amount), and the account's ListID goes into AccountListID.
                                bill.JournalEntries.Add(new BillJournalEntry
                                {
                                    TxnID = bill.TxnID,
                                    RefNumber = bill.RefNumber,
                                    Cuenta = accountFullName,
                                    Monto = amount,
                                    Debit = amount > 0 ? amount : 0,
                                    Credit = amount < 0 ? Math.Abs(amount) : 0,
                                    Tipo = amount > 0 ? "Debit" : "Credit",
                                    Memo = expenseLine.SelectSingleNode("Memo")?.InnerText ?? "",
                                    AccountListID = accountListID
                                });
                                Debug.WriteLine($"  ✓ Agregada entrada journal: '{accountFullName}', Monto: {amount:C}");
                            }
                            
                             // Passes the account ListID, so when an expense line is the first to
                             // set Account, AccountListID is filled as well.
                             AsignarPrimeraCuenta(bill, accountFullName, accountListID);
                        }
                    }
                }
                
                // Procesar OtherLines
                if (otherLines != null && otherLines.Count > 0)
                {
                    Debug.WriteLine($"\n--- PROCESANDO {otherLines.Count} OTHER LINES ---");
                    foreach (XmlNode otherLine in otherLines)
                    {
                        Debug.WriteLine($"OtherLine XML: {otherLine.OuterXml}");
                        
                        // OtherLineRet tiene AccountRef igual que ExpenseLine
                        var accountRefNode = otherLine.SelectSingleNode("AccountRef");
                        
                        // Other lines are handled exactly like expense lines: a direct AccountRef,
                        // the signed Debit/Credit split and Tipo taken from the sign.
                        if (accountRefNode != null)
                        {
                            var accountListID = accountRefNode.SelectSingleNode("ListID")?.InnerText ?? "";
                            var accountFullName = accountRefNode.SelectSingleNode("FullName")?.InnerText ?? "";
                            var amount = ParseDecimal(otherLine.SelectSingleNode("Amount")?.InnerText ?? "0");
                            
                            Debug.WriteLine($"  AccountRef ListID: '{accountListID}'");
                            Debug.WriteLine($"  AccountRef FullName: '{accountFullName}'");
                            Debug.WriteLine($"  Amount: '{amount:C}'");
                            
                            // Agregar al journal
                            if (amount != 0 && !string.IsNullOrEmpty(accountFullName))
                            {
                                bill.JournalEntries.Add(new BillJournalEntry
                                {
                                    TxnID = bill.TxnID,
                                    RefNumber = bill.RefNumber,
                                    Cuenta = accountFullName,
                                    Monto = amount,
                                    Debit = amount > 0 ? amount : 0,
                                    Credit = amount < 0 ? Math.Abs(amount) : 0,
                                    Tipo = amount > 0 ? "Debit" : "Credit",
                                    Memo = otherLine.SelectSingleNode("Memo")?.InnerText ?? "",
                                    AccountListID = accountListID
                                });
                                Debug.WriteLine($"  ✓ Agregada entrada journal: '{accountFullName}', Monto: {amount:C}");
                            }
                            
                            // Actualizar bill.Account con la primera cuenta encontrada
                            AsignarPrimeraCuenta(bill, accountFullName, accountListID);
                        }
                    }
                }
                
                // Procesar BillLines (algunos bills tienen estructura diferente - BillLineRet con ItemLineRet anidado)
                if (billLines != null && billLines.Count > 0)
                {
                    Debug.WriteLine($"\n--- PROCESANDO {billLines.Count} BILL LINES ---");
                    foreach (XmlNode billLine in billLines)
                    {
                        Debug.WriteLine($"BillLine XML: {billLine.OuterXml}");
                        
                        // BillLineRet puede contener ItemLineRet
                        var itemLineRet = billLine.SelectSingleNode("ItemLineRet");
                        // An item line nested in a BillLineRet uses the item's FullName as its
                        // account without reading or filling the item cache, and its ListID is not
                        // queued. ActualizarCuentasEnJournalEntries replaces that name only if the
                        // same ID ends up cached with an account through another line.
                        if (itemLineRet != null)
                        {
                            var itemFullName = itemLineRet.SelectSingleNode("ItemRef/FullName")?.InnerText ?? "";
                            var itemListID = itemLineRet.SelectSingleNode("ItemRef/ListID")?.InnerText ?? "";
                            var amount = ParseDecimal(itemLineRet.SelectSingleNode("Amount")?.InnerText ?? "0");
                            
                            string accountFullName = itemFullName; // Por defecto usar el nombre del item
                            
                            if (amount != 0 && !string.IsNullOrEmpty(accountFullName))
                            {
                                bill.JournalEntries.Add(new BillJournalEntry
                                {
                                    TxnID = bill.TxnID,
                                    RefNumber = bill.RefNumber,
                                    Cuenta = accountFullName,
                                    Monto = amount,
                                    Debit = amount > 0 ? amount : 0,
                                    Credit = amount < 0 ? Math.Abs(amount) : 0,
                                    Tipo = "Debit",
                                    Name = itemFullName,
                                    Memo = itemLineRet.SelectSingleNode("Memo")?.InnerText ?? "",
                                    ItemListID = itemListID
                                });
                                Debug.WriteLine($"  ✓ Agregada entrada journal desde BillLine/ItemLine: '{accountFullName}', Monto: {amount:C}");
                            }
                            
                            // Actualizar bill.Account
                            AsignarPrimeraCuenta(bill, accountFullName, "");
                        }
                        
                        // También puede contener ExpenseLineRet directamente
                        var expenseLineRet = billLine.SelectSingleNode("ExpenseLineRet");
                        // A BillLineRet can carry both an item line and an expense line, and each
                        // produces its own entry.
                        if (expenseLineRet != null)
                        {
                            var accountFullName = expenseLineRet.SelectSingleNode("AccountRef/FullName")?.InnerText ?? "";
                            var accountListID = expenseLineRet.SelectSingleNode("AccountRef/ListID")?.InnerText ?? "";
                            var amount = ParseDecimal(expenseLineRet.SelectSingleNode("Amount")?.InnerText ?? "0");
                            
                            if (amount != 0 && !string.IsNullOrEmpty(accountFullName))
                            {
                                bill.JournalEntries.Add(new BillJournalEntry
                                {
                                    TxnID = bill.TxnID,
                                    RefNumber = bill.RefNumber,
                                    Cuenta = accountFullName,
                                    Monto = amount,
                                    Debit = amount > 0 ? amount : 0,
                                    Credit = amount < 0 ? Math.Abs(amount) : 0,
                                    Tipo = amount > 0 ? "Debit" : "Credit",
                                    Memo = expenseLineRet.SelectSingleNode("Memo")?.InnerText ?? "",
                                    AccountListID = accountListID
                                });
                                Debug.WriteLine($"  ✓ Agregada entrada journal desde BillLine/ExpenseLine: '{accountFullName}', Monto: {amount:C}");
                            }
                            
                            AsignarPrimeraCuenta(bill, accountFullName, accountListID);
                        }
                    }
                }
                
                // PASO 3: Procesar grupos de líneas (BillLineGroupRet)
                var billLineGroups = billNode.SelectNodes("BillLineGroupRet");
                // Group lines use the same item-cache logic as the top-level item lines and queue
                // uncached IDs into the same return list. Their item lines do not call
                // AsignarPrimeraCuenta, so only their expense lines can set the bill's Account.
                if (billLineGroups != null && billLineGroups.Count > 0)
                {
                    Debug.WriteLine($"\n--- PROCESANDO {billLineGroups.Count} BILL LINE GROUPS ---");
                    foreach (XmlNode lineGroup in billLineGroups)
                    {
                        var billLineRets = lineGroup.SelectNodes("BillLineRet");
                        if (billLineRets != null)
                        {
                            foreach (XmlNode billLineRet in billLineRets)
                            {
                                // Intentar extraer de ItemLineRet
                                var itemLineRet = billLineRet.SelectSingleNode("ItemLineRet");
                                if (itemLineRet != null)
                                {
                                    var itemFullName = itemLineRet.SelectSingleNode("ItemRef/FullName")?.InnerText ?? "";
                                    var itemListID = itemLineRet.SelectSingleNode("ItemRef/ListID")?.InnerText ?? "";
                                    var amount = ParseDecimal(itemLineRet.SelectSingleNode("Amount")?.InnerText ?? "0");
                                    
                                    // Verificar si ya tenemos la cuenta en caché
                                    string accountFullName = itemFullName; // Por defecto usar el nombre del item
                                    if (!string.IsNullOrEmpty(itemListID))
                                    {
                                        if (_itemAccountCache.ContainsKey(itemListID))
                                        {
                                            accountFullName = _itemAccountCache[itemListID];
                                            if (string.IsNullOrEmpty(accountFullName))
                                                accountFullName = itemFullName; // Fallback si la cuenta está vacía
                                        }
                                        else
                                        {
                                            if (!itemListIDsToQuery.Contains(itemListID))
                                            {
                                                itemListIDsToQuery.Add(itemListID);
                                            }
                                            accountFullName = itemFullName;
                                        }
                                    }
                                    
                                    if (amount != 0 && !string.IsNullOrEmpty(accountFullName))
                                    {
                                        bill.JournalEntries.Add(new BillJournalEntry
                                        {
                                            TxnID = bill.TxnID,
                                            RefNumber = bill.RefNumber,
                                            Cuenta = accountFullName,
                                            Monto = amount,
                                            Debit = amount > 0 ? amount : 0,
                                            Credit = amount < 0 ? Math.Abs(amount) : 0,
                                            Tipo = "Debit",
                                            Name = itemFullName,
                                            Memo = itemLineRet.SelectSingleNode("Memo")?.InnerText ?? "",
                                            ItemListID = itemListID
                                        });
                                    }
                                }
                                
                                // Intentar extraer de ExpenseLineRet
                                var expenseLineRet = billLineRet.SelectSingleNode("ExpenseLineRet");
                                if (expenseLineRet != null)
                                {
                                    var accountFullName = expenseLineRet.SelectSingleNode("AccountRef/FullName")?.InnerText ?? "";
                                    var accountListID = expenseLineRet.SelectSingleNode("AccountRef/ListID")?.InnerText ?? "";
                                    var amount = ParseDecimal(expenseLineRet.SelectSingleNode("Amount")?.InnerText ?? "0");
                                    
                                    if (amount != 0 && !string.IsNullOrEmpty(accountFullName))
                                    {
                                        bill.JournalEntries.Add(new BillJournalEntry
                                        {
                                            TxnID = bill.TxnID,
                                            RefNumber = bill.RefNumber,
                                            Cuenta = accountFullName,
                                            Monto = amount,
                                            Debit = amount > 0 ? amount : 0,
                                            Credit = amount < 0 ? Math.Abs(amount) : 0,
                                            Tipo = amount > 0 ? "Debit" : "Credit",
                                            Memo = expenseLineRet.SelectSingleNode("Memo")?.InnerText ?? "",
                                            AccountListID = accountListID
                                        });
                                    }
                                    
                                    // Actualizar bill.Account
                                    AsignarPrimeraCuenta(bill, accountFullName, accountListID);
                                }
                            }
                        }
                    }
                }

                // RESUMEN FINAL
                Debug.WriteLine($"\n=== RESULTADO FINAL ===");
                Debug.WriteLine($"Account (Primera Cuenta): '{bill.Account}'");
                Debug.WriteLine($"ExpenseAccount: '{bill.ExpenseAccount}'");
                Debug.WriteLine($"PurchaseType: '{bill.PurchaseType}'");
                Debug.WriteLine($"Journal Entries: {bill.JournalEntries.Count} entradas generadas");
                Debug.WriteLine($"Items recolectados para batch: {itemListIDsToQuery.Count}");
                Debug.WriteLine($"=== FIN DEL PARSEO ===\n");
                
                // Holds only IDs that were absent from _itemAccountCache when their line was read;
                // IDs already cached with an empty value are not queued again.
                return itemListIDsToQuery;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parsing bill lines: {ex.Message}");
                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                return new List<string>();
            }
        }
        
        // ========== MÉTODOS AUXILIARES ==========
        
        /// <summary>
        /// Parsea fecha de QB
        /// </summary>
        private DateTime ParseDate(string dateString)
        {
            // Uses DateTime.TryParse with the current culture. Empty or unparsable text, such as a
            // missing DueDate node, becomes today's date, so an absent date reads the same as a
            // real date of today.
            if (DateTime.TryParse(dateString, out DateTime result)) return result;
            return DateTime.Today;
        }

        /// <summary>
        /// Parsea decimal
        /// </summary>
        private decimal ParseDecimal(string decimalString)
        {
            // Uses decimal.TryParse with the current culture's number format. Missing or
            // unparsable text becomes 0, which ReadAbsoluteAmount and the line parsers treat as
            // 'no amount'.
            if (decimal.TryParse(decimalString, out decimal result)) return result;
            return 0.00m;
        }

        /// <summary>
        /// A company without multicurrency sends no ExchangeRate: its amounts are already local, so
        /// the rate is 1, as BillInfo starts with.
        /// </summary>
        private decimal ParseExchangeRate(string rateString)
        {
            // Example: '58.50' stays 58.50 when the current culture reads '.' as the decimal
            // point, while '' or '0' gives 1, so the Local properties of BillInfo return the
            // amount unchanged.
            decimal rate = ParseDecimal(rateString);
            return rate == 0 ? 1m : rate;
        }

        /// <summary>
        /// Obtiene AccountNo (cédula) del proveedor desde la base de datos local
        /// MÉTODO TEMPORALMENTE DESHABILITADO PARA EVITAR ERRORES
        /// </summary>
        private string GetVendorAccountNoFromDB(string vendorListID)
        {
            // Returns an empty string for every input, with or without a ListID, so the parsers in
            // this class always set an empty VendorTaxID and pass an empty value to
            // GetVendorTaxIDType.
            try
            {
                if (string.IsNullOrEmpty(vendorListID)) return "";
                
                System.Diagnostics.Debug.WriteLine($"AccountNo para {vendorListID}: '' (temporalmente deshabilitado)");
                return "";
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo AccountNo desde BD: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Determina el tipo de VendorTaxID (1=RNC, 2=Cédula, 3=Otro)
        /// </summary>
        private string GetVendorTaxIDType(string vendorTaxID)
        {
            // Classifies by length after dashes and spaces are removed: '123-45678-9' becomes 9
            // characters and gives '1', an 11-character value gives '2', any other non-empty
            // length gives '3', and an empty input gives an empty type. Only the length is
            // checked, not whether the characters are digits.
            if (string.IsNullOrEmpty(vendorTaxID)) return "";

            // Limpiar el ID de guiones y espacios
            string cleanId = vendorTaxID.Replace("-", "").Replace(" ", "").Trim();

            // Longitud para clasificar
            if (cleanId.Length == 9)
            {
                return "1"; // RNC
            }
            else if (cleanId.Length == 11)
            {
                return "2"; // Cédula
            }
            else
            {
                return "3"; // Pasaporte u otro
            }
        }

        /// <summary>
        /// Determina el tipo de GoodsAndServicesType
        /// </summary>
        private string DetermineGoodsAndServicesType(string memo, string refNumber)
        {
            // Keywords are tested on the lowercased memo and reference joined by a space, and the
            // first match wins, so a memo 'servicio de equipo' gives 'Servicios' even though
            // 'equipo' also appears. Text that is not empty but contains no keyword gives 'Mixto'.
            if (string.IsNullOrEmpty(memo) && string.IsNullOrEmpty(refNumber))
                return "No especificado";

            string content = (memo + " " + refNumber).ToLower();

            if (content.Contains("servicio") || content.Contains("service"))
                return "Servicios";
            else if (content.Contains("bien") || content.Contains("producto") || content.Contains("material"))
                return "Bienes";
            else if (content.Contains("equipo") || content.Contains("equipment"))
                return "Bienes";
            else if (content.Contains("suministro") || content.Contains("supply"))
                return "Bienes";

            return "Mixto";
        }

        /// <summary>
        /// Determina el método de pago
        /// </summary>
        private string GetPaymentMethod(string termsRef)
        {
            // Tests the lowercased terms in a fixed order and returns the first match: cash,
            // credit, cheque, transfer, card. 'Crédito 30 días' lowercases to 'crédito 30 días'
            // and returns 'Crédito'; 'Net 30' matches nothing and returns 'Otros'; an empty
            // TermsRef returns 'No especificado'.
            if (string.IsNullOrEmpty(termsRef))
                return "No especificado";

            string terms = termsRef.ToLower();

            if (terms.Contains("contado") || terms.Contains("cash"))
                return "Contado";
            else if (terms.Contains("crédito") || terms.Contains("credit"))
                return "Crédito";
            else if (terms.Contains("cheque") || terms.Contains("check"))
                return "Cheque";
            else if (terms.Contains("transferencia") || terms.Contains("transfer"))
                return "Transferencia";
            else if (terms.Contains("tarjeta") || terms.Contains("card"))
                return "Tarjeta";

            return "Otros";
        }

        /// <summary>
        /// Verifica si hay conexión activa con QuickBooks
        /// </summary>
        public bool IsConnected => qbManager?.IsConnected ?? false;

        /// <summary>
        /// Obtiene la cuenta asociada a un ItemListID específico via QB SDK
        /// </summary>
        private string ObtenerCuentaDelItem(string itemListID)
        {
            // Single-item counterpart of the batch lookup: it answers from _itemAccountCache when
            // the ID is there, otherwise it sends one ItemQuery and caches the result. Every
            // failure path stores an empty string, so the same ID is not asked for again until the
            // caches are cleared. These paths are a missing manager, no connection, an exception,
            // or an item with no mappable account. An empty ID returns empty without touching the
            // cache.
            try
            {
                if (string.IsNullOrEmpty(itemListID))
                {
                    Debug.WriteLine("ItemListID vacío, retornando string vacío");
                    return "";
                }

                // Verificar caché primero
                if (_itemAccountCache.ContainsKey(itemListID))
                {
                    var cachedAccount = _itemAccountCache[itemListID];
                    Debug.WriteLine($"✓ Cuenta cacheada para item {itemListID}: '{cachedAccount}'");
                    return cachedAccount;
                }
                
                Debug.WriteLine($"🔍 Item {itemListID} NO está en caché, procediendo con consulta a QB");

                Debug.WriteLine($"Consultando QB para obtener cuenta del item: {itemListID}");

                // Verificar que qbManager esté disponible
                if (qbManager == null)
                {
                    Debug.WriteLine("❌ ERROR: qbManager es null, no se puede consultar QB");
                    _itemAccountCache[itemListID] = "";
                    return "";
                }

                if (!qbManager.IsConnected)
                {
                    Debug.WriteLine("❌ ERROR: qbManager no está conectado, no se puede consultar QB");
                    _itemAccountCache[itemListID] = "";
                    return "";
                }

                // Construir XML de consulta del item
                string xmlRequest = BuildItemQueryRq(itemListID);

                Debug.WriteLine($"ItemQuery XML: {xmlRequest}");

                // Ejecutar consulta
                string xmlResponse = qbManager.ProcessRequest(xmlRequest);

                Debug.WriteLine($"ItemQuery Response: {xmlResponse}");

                // Parsear respuesta y obtener cuenta
                string cuenta = ParseItemResponseForAccount(xmlResponse);
                
                // Guardar en caché
                _itemAccountCache[itemListID] = cuenta;

                if (!string.IsNullOrEmpty(cuenta))
                {
                    Debug.WriteLine($"✓ Cuenta obtenida para item {itemListID}: '{cuenta}'");
                }
                else
                {
                    Debug.WriteLine($"⚠ Item {itemListID} no tiene cuenta asociada o error en consulta");
                }

                return cuenta;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error obteniendo cuenta del item {itemListID}: {ex.Message}");
                _itemAccountCache[itemListID] = ""; // Cachear vacío para no reintentar
                return "";
            }
        }

        /// <summary>
        /// Construye el XML de consulta de item
        /// </summary>
        private string BuildItemQueryRq(string itemListID)
        {
            // requestID carries the escaped ListID so the response can be matched to its item.
            // continueOnError lets the message set carry on past a failing request instead of
            // stopping there.
            string escapedItem = SecurityElement.Escape(itemListID ?? "");
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""continueOnError"">
        <ItemQueryRq requestID=""ITEM-ACCOUNT-{escapedItem}"">
            <ListID>{escapedItem}</ListID>
        </ItemQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Construye el XML de consulta batch para múltiples items (hasta 100 items por consulta según recomendación de QB)
        /// </summary>
        private string BuildItemQueryBatchRq(List<string> itemListIDs)
        {
            // A null or empty list gives an empty string. Each non-empty ID becomes one ListID
            // element inside a single ItemQueryRq, so one request asks for the whole batch; empty
            // IDs are skipped rather than sent as empty elements.
            if (itemListIDs == null || itemListIDs.Count == 0)
                return "";

            var itemRefs = new System.Text.StringBuilder();
            foreach (var itemListID in itemListIDs)
            {
                if (!string.IsNullOrEmpty(itemListID))
                {
                    itemRefs.AppendLine($"            <ListID>{SecurityElement.Escape(itemListID)}</ListID>");
                }
            }

            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
    <QBXMLMsgsRq onError=""continueOnError"">
        <ItemQueryRq requestID=""ITEM-BATCH-ACCOUNT"">
{itemRefs}
        </ItemQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Consulta múltiples items en batch para obtener sus cuentas asociadas
        /// </summary>
        private void ObtenerCuentasDeItemsBatch(List<string> itemListIDs)
        {
            // Only IDs that are non-empty and not yet cached are queried. Those go out in chunks
            // of 100: 250 uncached IDs become requests of 100, 100 and 50, logged as lots 1, 2 and
            // 3 from i / 100 + 1. When the method finishes without an exception, every queried ID
            // has a cache entry.
            if (itemListIDs == null || itemListIDs.Count == 0)
                return;

            try
            {
                // Filtrar items que no están en caché
                var itemsToQuery = itemListIDs.Where(id => !string.IsNullOrEmpty(id) && !_itemAccountCache.ContainsKey(id)).ToList();

                if (itemsToQuery.Count == 0)
                {
                    Debug.WriteLine($"✓ Todos los {itemListIDs.Count} items ya están en caché, no se necesita consulta batch");
                    return;
                }

                Debug.WriteLine($"🔍 Consultando {itemsToQuery.Count} items en batch (de {itemListIDs.Count} totales)");

                // Verificar que qbManager esté disponible
                if (qbManager == null || !qbManager.IsConnected)
                {
                    // Without a connection, every pending ID is cached as empty, which the line
                    // parsers read as 'keep the item name'. Those IDs are not retried until
                    // ClearQueryCaches runs.
                    Debug.WriteLine("❌ ERROR: qbManager no está disponible, no se puede hacer consulta batch");
                    foreach (var id in itemsToQuery)
                    {
                        _itemAccountCache[id] = "";
                    }
                    return;
                }

                // Procesar en lotes de máximo 100 items (recomendación de QuickBooks)
                int processedCount = 0;
                for (int i = 0; i < itemsToQuery.Count; i += 100)
                {
                    var batch = itemsToQuery.Skip(i).Take(100).ToList();
                    Debug.WriteLine($"  Procesando lote {i / 100 + 1}: {batch.Count} items");

                    // Construir XML de consulta batch
                    string xmlRequest = BuildItemQueryBatchRq(batch);

                    // Math.Min bounds the substring, so requests shorter than 500 characters are
                    // logged whole.
                    Debug.WriteLine($"ItemQuery Batch XML (primeros 500 chars): {xmlRequest.Substring(0, Math.Min(500, xmlRequest.Length))}...");

                    // Ejecutar consulta
                    string xmlResponse = qbManager.ProcessRequest(xmlRequest);

                    Debug.WriteLine($"ItemQuery Batch Response recibido (tamaño: {xmlResponse.Length} chars)");

                    // Parsear respuesta batch
                    ParseItemBatchResponseForAccounts(xmlResponse, batch);

                    processedCount += batch.Count;
                }

                Debug.WriteLine($"✓ Consulta batch completada: {processedCount} items procesados");
            }
            catch (Exception ex)
            {
                // A failure in any chunk stops the chunks after it. Every ID in the input list
                // that still has no cache entry, including those in unsent chunks, is cached as
                // empty; results from chunks already parsed stay in the cache.
                Debug.WriteLine($"Error en consulta batch de items: {ex.Message}");
                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                // Marcar todos como vacíos en caché para no reintentar
                foreach (var id in itemListIDs)
                {
                    if (!_itemAccountCache.ContainsKey(id))
                    {
                        _itemAccountCache[id] = "";
                    }
                }
            }
        }

        /// <summary>
        /// Parsea respuesta batch de items para actualizar caché
        /// </summary>
        private void ParseItemBatchResponseForAccounts(string responseXml, List<string> itemListIDs)
        {
            // Caches the account found for each item node in the response, or an empty string when
            // none of the known paths has one. It then caches an empty value for every requested
            // ID that no node covered. An item node whose ListID was not requested is still
            // cached. On an exception, requested IDs without an entry are cached as empty, and
            // entries already written stay.
            try
            {
                Debug.WriteLine("=== PARSEANDO RESPUESTA BATCH DE ITEMS ===");
                
                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(responseXml);

                // Buscar todos los nodos Item en la respuesta
                var itemNodes = SelectSupportedItemNodes(xmlDoc);

                Debug.WriteLine($"Item nodes encontrados en batch: {itemNodes?.Count ?? 0}");

                if (itemNodes == null || itemNodes.Count == 0)
                {
                    Debug.WriteLine("⚠ No se encontraron nodos Item en respuesta batch");

                    // Revisar si hay error
                    var statusNodes = xmlDoc.SelectNodes("//statusCode");
                    // The status codes are only written to the debug output; every requested ID
                    // without an entry is still cached as empty just below.
                    if (statusNodes != null && statusNodes.Count > 0)
                    {
                        foreach (System.Xml.XmlNode statusNode in statusNodes)
                        {
                            Debug.WriteLine($"Error en respuesta ItemQuery batch: {statusNode.InnerText}");
                        }
                    }
                    // Marcar todos como vacíos en caché
                    foreach (var id in itemListIDs)
                    {
                        if (!_itemAccountCache.ContainsKey(id))
                        {
                            _itemAccountCache[id] = "";
                        }
                    }
                    return;
                }

                // Procesar cada item encontrado y actualizar caché
                foreach (System.Xml.XmlNode itemNode in itemNodes)
                {
                    var itemListIDNode = itemNode.SelectSingleNode("ListID");
                    string itemListID = itemListIDNode?.InnerText ?? "";

                    if (string.IsNullOrEmpty(itemListID)) continue;

                    // Buscar cuenta en SalesOrPurchase
                    string accountFullName = ExtractAccountFromItemNode(itemNode);
                    
                    // Guardar en caché
                    _itemAccountCache[itemListID] = accountFullName;

                    if (!string.IsNullOrEmpty(accountFullName))
                    {
                        Debug.WriteLine($"  ✓ Item {itemListID}: cuenta '{accountFullName}' cacheada");
                    }
                    else
                    {
                        Debug.WriteLine($"  ⚠ Item {itemListID}: sin cuenta asociada");
                    }
                }

                // Marcar items que no aparecieron en la respuesta como vacíos
                foreach (var id in itemListIDs)
                {
                    if (!_itemAccountCache.ContainsKey(id))
                    {
                        _itemAccountCache[id] = "";
                        Debug.WriteLine($"  ⚠ Item {id}: no encontrado en respuesta, cacheado como vacío");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando respuesta batch de items: {ex.Message}");
                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                // Marcar todos como vacíos en caché
                foreach (var id in itemListIDs)
                {
                    if (!_itemAccountCache.ContainsKey(id))
                    {
                        _itemAccountCache[id] = "";
                    }
                }
            }
        }

        /// <summary>
        /// Parsea la respuesta de ItemQuery para extraer la cuenta asociada (individual)
        /// </summary>
        private string ParseItemResponseForAccount(string responseXml)
        {
            // Returns the first non-empty account among the item nodes, in document order. It
            // returns an empty string when there are no nodes, when none has an account, or when
            // the XML fails to load. Unlike the batch parser it writes nothing to the cache,
            // leaving that to ObtenerCuentaDelItem.
            try
            {
                Debug.WriteLine("=== PARSEANDO RESPUESTA DEL ITEM ===");
                Debug.WriteLine($"XML Response completo: {responseXml}");

                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(responseXml);

                // Buscar nodos Item compatibles con diferentes tipos de item de QuickBooks
                var itemNodes = SelectSupportedItemNodes(xmlDoc);

                Debug.WriteLine($"Item nodes encontrados: {itemNodes?.Count ?? 0}");

                if (itemNodes == null || itemNodes.Count == 0)
                {
                    Debug.WriteLine("No se encontraron nodos Item en respuesta");

                    // Revisar si hay error
                    var statusNodes = xmlDoc.SelectNodes("//statusCode");
                    if (statusNodes != null && statusNodes.Count > 0)
                    {
                        foreach (System.Xml.XmlNode statusNode in statusNodes)
                        {
                            Debug.WriteLine($"Error en respuesta ItemQuery: {statusNode.InnerText}");
                        }
                    }
                    return "";
                }

                // Procesar cada item encontrado
                foreach (System.Xml.XmlNode itemNode in itemNodes)
                {
                    Debug.WriteLine($"Procesando Item Node: {itemNode.OuterXml}");

                    // Buscar SalesOrPurchase/AccountRef/FullName
                    string accountFullName = ExtractAccountFromItemNode(itemNode);

                    if (!string.IsNullOrEmpty(accountFullName))
                    {
                        Debug.WriteLine($"✓ Cuenta encontrada para item: '{accountFullName}'");
                        return accountFullName;
                    }
                }

                return "";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando respuesta del item: {ex.Message}");
                Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                return "";
            }
        }

        /// <summary>
        /// The union XPath returns the return elements of every listed item kind anywhere in the
        /// document, in document order, so a response mixing service, inventory and other item
        /// types is read in one pass. An item kind not listed here yields no node, and the callers
        /// then cache that item as empty.
        /// </summary>
        private System.Xml.XmlNodeList SelectSupportedItemNodes(System.Xml.XmlDocument xmlDoc)
        {
            return xmlDoc.SelectNodes(
                "//ItemRet | //ItemNonInventoryRet | //ItemInventoryRet | //ItemServiceRet | //ItemOtherChargeRet | //ItemSalesTaxRet | //ItemSalesTaxGroupRet | //ItemInventoryAssemblyRet | //ItemDiscountRet | //ItemFixedAssetRet | //ItemGroupRet | //ItemPaymentRet | //ItemSubtotalRet");
        }

        /// <summary>
        /// Tries the account paths in a fixed order and returns the first non-blank FullName. A
        /// node with both SalesAndPurchase/ExpenseAccountRef and SalesAndPurchase/IncomeAccountRef
        /// returns the expense account; one with only COGSAccountRef and AssetAccountRef returns
        /// the COGS account. Only names are returned, never ListIDs, which is why item-based
        /// entries have no AccountListID.
        /// </summary>
        private string ExtractAccountFromItemNode(System.Xml.XmlNode itemNode)
        {
            var accountXPaths = new[]
            {
                "SalesOrPurchase/AccountRef/FullName",
                "SalesAndPurchase/ExpenseAccountRef/FullName",
                "SalesAndPurchase/IncomeAccountRef/FullName",
                "COGSAccountRef/FullName",
                "ExpenseAccountRef/FullName",
                "AccountRef/FullName",
                "AssetAccountRef/FullName",
                "IncomeAccountRef/FullName"
            };

            foreach (var xpath in accountXPaths)
            {
                var accountFullName = itemNode.SelectSingleNode(xpath)?.InnerText ?? "";
                if (!string.IsNullOrWhiteSpace(accountFullName))
                {
                    Debug.WriteLine($"  ✓ Cuenta detectada por '{xpath}': '{accountFullName}'");
                    return accountFullName;
                }
            }

            Debug.WriteLine("  ⚠ Item sin cuenta mapeable en rutas conocidas");
            return "";
        }
        
        /// <summary>
        /// Actualiza las cuentas en los JournalEntries del bill
        /// </summary>
        private void ActualizarCuentasEnJournalEntries(BillInfo bill)
        {
            // Replaces an entry's Cuenta with the cached account for its ItemListID when that
            // cached value is non-empty and different. Entries without an ItemListID, and entries
            // whose cached value is empty, keep what they had.
            if (bill.JournalEntries == null || bill.JournalEntries.Count == 0)
                return;

            bool hayActualizaciones = false;
            
            foreach (var entry in bill.JournalEntries)
            {
                // Si el JournalEntry tiene ItemListID y su cuenta está en caché diferente, actualizar
                if (!string.IsNullOrEmpty(entry.ItemListID) && _itemAccountCache.ContainsKey(entry.ItemListID))
                {
                    var cuentaEnCache = _itemAccountCache[entry.ItemListID];
                    // Si la cuenta en caché es diferente a la actual y no es vacía, actualizar
                    if (!string.IsNullOrEmpty(cuentaEnCache) && cuentaEnCache != entry.Cuenta)
                    {
                        Debug.WriteLine($"  🔄 Actualizando cuenta en journal: '{entry.Cuenta}' -> '{cuentaEnCache}' (ItemListID: {entry.ItemListID})");
                        entry.Cuenta = cuentaEnCache;
                        hayActualizaciones = true;
                    }
                }
            }
            
            // Actualizar bill.Account si todavía tiene el mismo valor que el primer entry
            if (hayActualizaciones && bill.JournalEntries.Count > 0)
            {
                // Account changes only when some entry was updated. It is then set from the first
                // entry, and only if Account is empty or still equals that entry's item Name.
                // Example: an uncached item 'Cemento' first stood in as both the entry's Cuenta
                // and the bill's Account; once the batch caches 'Costos:Materiales' for its
                // ListID, the entry and Account both become 'Costos:Materiales'. A header
                // ExpenseAccountRef entry has an empty Name, so when it comes first, Account
                // changes only if it was empty.
                var primeraEntrada = bill.JournalEntries[0];
                if (!string.IsNullOrEmpty(primeraEntrada.Cuenta))
                {
                    // Si bill.Account era el nombre del item, actualizarlo con la cuenta real
                    if (string.IsNullOrEmpty(bill.Account) || bill.Account == primeraEntrada.Name)
                    {
                        bill.Account = primeraEntrada.Cuenta;
                        Debug.WriteLine($"  ✓ Actualizada Account del bill: '{bill.Account}'");
                    }
                }
            }
        }

        /// <summary>
        /// Obtiene la información de conexión
        /// </summary>
        public string GetConnectionInfo()
        {
            // Returns a fixed status text based on the manager's IsConnected flag, without sending
            // any request.
            if (qbManager == null)
                return "QBSDKManager no inicializado";

            return qbManager.IsConnected ? "Conectado a QuickBooks" : "No conectado a QuickBooks";
        }

        /// <summary>
        /// Clase de información de bill
        /// </summary>
        public class BillInfo
        {
            /// <summary>
            /// Carrier shared by bills and vendor credits, told apart by DocumentType ('Bill' or
            /// 'VendorCredit'). Amounts are in the transaction currency, and the Local properties
            /// multiply them by ExchangeRate.
            /// </summary>
            public string TxnID { get; set; }
            public string RefNumber { get; set; }
            public DateTime TxnDate { get; set; }
            public string DocumentType { get; set; }
            public string VendorFullName { get; set; }
            public string VendorListID { get; set; }
            /// <summary>
            /// None of the parsers in this class set this; CloneBill copies it along with the rest.
            /// </summary>
            public string NCF { get; set; }
            public string VendorTaxID { get; set; }
            public string PurchaseType { get; set; }
            public string ExpenseAccount { get; set; }
            public string Account { get; set; }
            public string AccountListID { get; set; }
            public string TipoBienesServicios { get; set; }
            public string BienServicio { get; set; }
            /// <summary>
            /// Starts at 1 and is never left at 0 by the parsers, because ParseExchangeRate turns 0
            /// or a missing rate into 1.
            /// </summary>
            public decimal ExchangeRate { get; set; }
            public decimal Subtotal { get; set; }
            public decimal SalesTaxTotal { get; set; }
            public decimal AmountDue { get; set; }
            public string Status { get; set; }
            public string Memo { get; set; }
            public string TermsRef { get; set; }
            public DateTime DueDate { get; set; }
            public string VendorTaxIDType { get; set; }
            public string GoodsAndServicesType { get; set; }
            public string ModifiedNCF { get; set; }
            public DateTime DocumentDate { get; set; }
            /// <summary>
            /// For bills parsed here this holds the DueDate (today when absent); for vendor credits
            /// it is DateTime.MinValue.
            /// </summary>
            public DateTime PaymentDate { get; set; }
            /// <summary>
            /// When true, PaymentDate is the real payment date (e.g., from legacy Excel) and should NOT
            /// be overridden by the last-payment date coming from QuickBooks.
            /// </summary>
            public bool PaymentDateIsManual { get; set; }
            /// <summary>
            /// The parsers estimate this as 70% of Subtotal, and GoodsAmount as 30%: a Subtotal of
            /// 1000 gives 700 and 300, which add back up to TotalInvoicedAmount.
            /// </summary>
            public decimal ServicesAmount { get; set; }
            public decimal GoodsAmount { get; set; }
            public decimal TotalInvoicedAmount { get; set; }
            public decimal ITBISInvoiced { get; set; }
            public decimal ITBISRetained { get; set; }
            public decimal ITBISProportional { get; set; }
            public decimal ITBISCost { get; set; }
            public decimal ITBISAdvance { get; set; }
            public decimal ITBISReceived { get; set; }
            public string ISRRetentionType { get; set; }
            public decimal ISRRetentionAmount { get; set; }
            public decimal ISRRetentionAdditionalAmount { get; set; }
            public decimal LegalTipAmount { get; set; }
            public decimal ISCAmount { get; set; }
            public decimal OtrosImpuestosAmount { get; set; }
            public string PaymentMethod { get; set; }
            public string PaymentMethodName { get; set; }
            /// <summary>
            /// Returns 'NO MAPEADO' whenever PaymentMethodName holds that marker in any letter
            /// case, and PaymentMethod otherwise; the marker is always returned in upper case,
            /// whatever case is stored.
            /// </summary>
            public string PaymentMethodDisplay
            {
                get
                {
                    // Special marker for unresolved ListIDs
                    if (string.Equals(PaymentMethodName, "NO MAPEADO", System.StringComparison.OrdinalIgnoreCase))
                        return "NO MAPEADO";

                    return PaymentMethod;
                }
            }
            /// <summary>
            /// Starts as an empty list and is not filled by this class; CloneBill copies each
            /// element into a new object.
            /// </summary>
            public List<QBBillPaymentQuery.BillPaymentInfo> PaymentDetails { get; set; }
            public int RowNumber { get; set; }
            public List<BillJournalEntry> JournalEntries { get; set; }
            /// <summary>
            /// Example: Subtotal 100 with ExchangeRate 58.5 gives SubtotalLocal 5850, while at the
            /// default rate of 1 the local value equals the stored one. The value is computed on
            /// each read, so it follows later edits to the rate or the amounts.
            /// </summary>
            public decimal SubtotalLocal => Subtotal * ExchangeRate;
            public decimal SalesTaxTotalLocal => SalesTaxTotal * ExchangeRate;
            public decimal AmountDueLocal => AmountDue * ExchangeRate;

            /// <summary>
            /// Strings start empty and lists start empty rather than null, so code reading a
            /// default-constructed BillInfo needs no null checks. Status starts as 'Pendiente',
            /// which both parsers replace with 'Activo', and the dates start at today.
            /// </summary>
            public BillInfo()
            {
                TxnID = string.Empty;
                RefNumber = string.Empty;
                VendorFullName = string.Empty;
                VendorListID = string.Empty;
                NCF = string.Empty;
                VendorTaxID = string.Empty;
                PurchaseType = string.Empty;
                ExpenseAccount = string.Empty;
                Account = string.Empty;
                AccountListID = string.Empty;
                TipoBienesServicios = string.Empty;
                BienServicio = string.Empty;
                ExchangeRate = 1.0m;
                Status = "Pendiente";
                Memo = string.Empty;
                TermsRef = string.Empty;
                DueDate = DateTime.Today;
                VendorTaxIDType = string.Empty;
                GoodsAndServicesType = string.Empty;
                ModifiedNCF = string.Empty;
                DocumentDate = DateTime.Today;
                PaymentDate = DateTime.Today;
                ServicesAmount = 0.00m;
                GoodsAmount = 0.00m;
                TotalInvoicedAmount = 0.00m;
                ITBISInvoiced = 0.00m;
                ITBISRetained = 0.00m;
                ITBISProportional = 0.00m;
                ITBISCost = 0.00m;
                ITBISAdvance = 0.00m;
                ITBISReceived = 0.00m;
                ISRRetentionType = string.Empty;
                ISRRetentionAmount = 0.00m;
                ISRRetentionAdditionalAmount = 0.00m;
                LegalTipAmount = 0.00m;
                ISCAmount = 0.00m;
                OtrosImpuestosAmount = 0.00m;
                PaymentMethod = string.Empty;
                PaymentMethodName = string.Empty;
                PaymentDetails = new List<QBBillPaymentQuery.BillPaymentInfo>();
                RowNumber = 0;
                JournalEntries = new List<BillJournalEntry>();
            }
        }

        /// <summary>
        /// Clase para entradas de diario del bill
        /// </summary>
        public class BillJournalEntry
        {
            /// <summary>
            /// One account line of a bill's journal. Cuenta can hold an item name until the account
            /// lookup replaces it. ItemListID is set only for item-based lines and AccountListID
            /// only for account-based ones.
            /// </summary>
            public string TxnID { get; set; } = string.Empty;
            public string RefNumber { get; set; } = string.Empty;
            public string Cuenta { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            /// <summary>
            /// Monto keeps the signed amount as read, while Debit and Credit split it into
            /// non-negative columns with at most one of them non-zero: -25 gives Debit 0 and Credit
            /// 25.
            /// </summary>
            public decimal Monto { get; set; }
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
            public string Memo { get; set; } = string.Empty;
            public string Tipo { get; set; } = string.Empty;
            public string ItemListID { get; set; } = string.Empty;
            public string AccountListID { get; set; } = string.Empty;
        }
    }
}
