/*
 * Builds qbXML request strings, sends them through qbManager.ProcessRequest and turns the XML
 * answers into lookups keyed by QuickBooks ListID or TxnID. These lookups cover customers, payment
 * methods, payment discounts and retentions. Two apply steps then read those maps together with
 * each invoice's PaymentLinks to set discount and retention totals on InvoiceInfo objects. Every
 * request builder takes its version header from GetDetectedQBXMLVersion, so one detected version
 * governs the whole exchange. Most query methods catch their own exceptions, log them and return
 * whatever they have collected (possibly empty) instead of throwing.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using FENTAZO_Desktop.Services;

namespace FENTAZO_Desktop
{
    public partial class InvoiceQueryWindow : Window
    {
        #region QBXML REQUEST BUILDERS

        /// <summary>
        /// Returns one qbXML message that holds two requests, invoices then credit memos, both
        /// filtered by the same transaction-date range. Only the date part of each DateTime is
        /// used: fromDate 2024-03-01 14:30 is written as 2024-03-01. Each step of the build is
        /// logged through FileLogger.
        /// </summary>
        private string BuildInvoiceQueryRq(DateTime fromDate, DateTime toDate)
        {
            // Asked once and reused for the processing-instruction header, so both requests in the
            // message share the same version.
            string version = GetDetectedQBXMLVersion();

            FileLogger.Separator("BUILDING INVOICE QUERY");
            FileLogger.Debug($"Versión qbXML: {version}");
            FileLogger.Debug($"Rango de fechas: {fromDate:yyyy-MM-dd} a {toDate:yyyy-MM-dd}");

            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append($"<?qbxml version=\"{version}\"?>");
            // With stopOnError, QuickBooks stops at the first request that fails, so an error in
            // the invoice request leaves the credit memo request unprocessed.
            sb.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\">");

            // Facturas
            sb.Append("<InvoiceQueryRq>");
            // The dates are formatted with the yyyy-MM-dd pattern that qbXML dates use.
            sb.Append("<TxnDateRangeFilter>");
            sb.Append($"<FromTxnDate>{fromDate:yyyy-MM-dd}</FromTxnDate>");
            sb.Append($"<ToTxnDate>{toDate:yyyy-MM-dd}</ToTxnDate>");
            sb.Append("</TxnDateRangeFilter>");
            // Asks QuickBooks to return linked transactions with each invoice, which is where
            // links to payments applied to it come from.
            sb.Append("<IncludeLinkedTxns>true</IncludeLinkedTxns>");
            sb.Append("</InvoiceQueryRq>");

            // Notas de crédito
            sb.Append("<CreditMemoQueryRq>");
            // Same range and linked-transaction option as the invoice request, so both document
            // types cover the same period.
            sb.Append("<TxnDateRangeFilter>");
            sb.Append($"<FromTxnDate>{fromDate:yyyy-MM-dd}</FromTxnDate>");
            sb.Append($"<ToTxnDate>{toDate:yyyy-MM-dd}</ToTxnDate>");
            sb.Append("</TxnDateRangeFilter>");
            sb.Append("<IncludeLinkedTxns>true</IncludeLinkedTxns>");
            sb.Append("</CreditMemoQueryRq>");

            sb.Append("</QBXMLMsgsRq></QBXML>");

            string xml = sb.ToString();

            // Writes the full request to the log before it is returned, so the exact XML sent can
            // be compared with the response.
            FileLogger.Xml("XML GENERADO", xml);
            FileLogger.Separator("END BUILDING INVOICE QUERY");

            return xml;
        }
        #endregion

        #region DIAGNÓSTICOS

        /// <summary>
        /// Diagnóstico de versión qbXML
        /// </summary>
        public void DiagnoseQBXMLVersion()
        {
            // Writes diagnostics to the log: the configured version, a sample invoice request for
            // the last 30 days, and what the version helper reports. Nothing is sent to
            // QuickBooks, and every failure is caught and logged, so callers never see an
            // exception.
            try
            {
                FileLogger.Separator("DIAGNÓSTICO DE VERSIÓN QBXML");

                // Ver versión configurada en App.config
                string configVersion = System.Configuration.ConfigurationManager.AppSettings["QbXmlVersion"] ?? "NO CONFIGURADO";
                // When the QbXmlVersion key is absent, the text NO CONFIGURADO is logged in its
                // place.
                FileLogger.Debug($"Versión en App.config: {configVersion}");

                // Construir XML de prueba
                var testXml = BuildInvoiceQueryRq(DateTime.Today.AddDays(-30), DateTime.Today);
                // The call above already logged the generated XML through BuildInvoiceQueryRq;
                // testXml itself is not used further.
                FileLogger.Debug("XML de prueba generado correctamente");

                // Probar QuickBooksVersionHelper
                try
                {
                    // This has its own try so that a helper failure is logged as such and the
                    // closing separator is still written.
                    var detectedVersion = QBSDK.QuickBooksVersionHelper.GetPreferredQBXMLVersion();
                    FileLogger.Debug($"Versión detectada por QuickBooksVersionHelper: {detectedVersion}");
                }
                catch (Exception vEx)
                {
                    FileLogger.Error($"Error en QuickBooksVersionHelper: {vEx.Message}", vEx);
                }

                FileLogger.Separator("FIN DIAGNÓSTICO");
            }
            catch (Exception ex)
            {
                // Catches failures in reading the config or building the sample request.
                FileLogger.Error($"Error en diagnóstico: {ex.Message}", ex);
            }
        }
        #endregion


        #region QUERIES AUXILIARES

        /// <summary>
        /// Obtiene cuentas de clientes
        /// </summary>
        private Dictionary<string, string> GetCustomersAccountNo()
        {
            // Maps customer ListID to AccountNumber. On any error the map built so far is returned
            // (empty if the request or parse failed), so callers must accept missing customers.
            var customers = new Dictionary<string, string>();

            try
            {
                string customerQueryRq = BuildCustomerQueryRq();
                // Sends the request synchronously; a null or malformed response makes LoadXml
                // throw, which the catch below handles.
                string response = qbManager.ProcessRequest(customerQueryRq);

                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(response);

                var customerNodes = xmlDoc.SelectNodes("//CustomerRet");
                if (customerNodes != null)
                {
                    foreach (System.Xml.XmlNode node in customerNodes)
                    {
                        string listID = GetNodeValue(node, "ListID");
                        string accountNo = GetNodeValue(node, "AccountNumber");

                        // Customers with no ListID or no account number are left out, so a lookup
                        // by ListID can miss even for a real customer.
                        if (!string.IsNullOrWhiteSpace(listID) && !string.IsNullOrWhiteSpace(accountNo))
                        {
                            // Indexer assignment rather than Add, so a repeated ListID overwrites
                            // the earlier value instead of throwing.
                            customers[listID] = accountNo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only written to the debug output, not to FileLogger.
                Debug.WriteLine($"Error consultando clientes: {ex.Message}");
            }

            return customers;
        }

        /// <summary>
        /// Construye el query para clientes
        /// </summary>
        private string BuildCustomerQueryRq()
        {
            // Builds a single customer query with no filters other than ActiveStatus.
            string version = GetDetectedQBXMLVersion();

            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append($"<?qbxml version=\"{version}\"?>");
            sb.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\"><CustomerQueryRq>");
            // All includes inactive customers, so account numbers of customers later made inactive
            // are still found.
            sb.Append("<ActiveStatus>All</ActiveStatus>");
            sb.Append("</CustomerQueryRq></QBXMLMsgsRq></QBXML>");

            return sb.ToString();
        }

        /// <summary>
        /// Obtiene métodos de pago
        /// </summary>
        private Dictionary<string, string> GetPaymentMethods()
        {
            // Maps payment-method ListID to Name, following the same pattern and error handling as
            // GetCustomersAccountNo.
            var methods = new Dictionary<string, string>();

            try
            {
                string paymentMethodQueryRq = BuildPaymentMethodQueryRq();
                // Failure here returns an empty map rather than propagating.
                string response = qbManager.ProcessRequest(paymentMethodQueryRq);

                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(response);

                var methodNodes = xmlDoc.SelectNodes("//PaymentMethodRet");
                if (methodNodes != null)
                {
                    foreach (System.Xml.XmlNode node in methodNodes)
                    {
                        string listID = GetNodeValue(node, "ListID");
                        string name = GetNodeValue(node, "Name");

                        if (!string.IsNullOrWhiteSpace(listID) && !string.IsNullOrWhiteSpace(name))
                        {
                            // A repeated ListID keeps the last name seen.
                            methods[listID] = name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error consultando métodos de pago: {ex.Message}");
            }

            return methods;
        }

        /// <summary>
        /// Obtiene los métodos de pago para múltiples ReceivePayments de forma optimizada
        /// </summary>
        private Dictionary<string, PaymentMethodInfo> GetPaymentMethodsForPayments(List<string> paymentTxnIDs)
        {
            // Returns a map from ReceivePayment TxnID to its payment method, using one batched
            // request for all IDs instead of one per payment. Payments that come back without a
            // method get a placeholder entry with an empty ListID; payments missing from the
            // response get no entry at all.
            var paymentMethodMap = new Dictionary<string, PaymentMethodInfo>();

            try
            {
                // Null and empty input return an empty map before any progress update or request.
                if (paymentTxnIDs == null || paymentTxnIDs.Count == 0)
                {
                    return paymentMethodMap;
                }

                Debug.WriteLine($"Consultando métodos de pago para {paymentTxnIDs.Count} pagos únicos");
                // Dispatcher.Invoke runs UpdateProgress on the window's UI thread and waits for
                // it, so this method can be called from a worker thread.
                this.Dispatcher.Invoke(() => UpdateProgress(82, $"💳 Enviando consulta de {paymentTxnIDs.Count} pagos a QuickBooks..."));

                // Construir query XML para múltiples pagos
                string multiPaymentQueryRq = BuildMultiplePaymentsQueryRq(paymentTxnIDs);

                Debug.WriteLine($"XML de consulta masiva de pagos ({paymentTxnIDs.Count} pagos):");
                Debug.WriteLine(multiPaymentQueryRq);

                // Enviar consulta a QuickBooks
                Debug.WriteLine($"Enviando consulta masiva de {paymentTxnIDs.Count} pagos a QuickBooks...");
                // The batched request uses continueOnError, so an unknown TxnID yields an error
                // status for that request only while the other payments still come back.
                string response = qbManager.ProcessRequest(multiPaymentQueryRq);

                this.Dispatcher.Invoke(() => UpdateProgress(84, $"💳 Procesando respuesta de métodos de pago..."));

                Debug.WriteLine($"Respuesta de consulta masiva recibida, longitud: {response?.Length ?? 0}");

                // Procesar respuesta XML
                var xmlDoc = new System.Xml.XmlDocument();
                // Throws on a null or malformed response; the catch at the end then returns the
                // map still empty.
                xmlDoc.LoadXml(response);

                // Procesar todos los pagos en la respuesta
                var paymentNodes = xmlDoc.SelectNodes("//ReceivePaymentRet");
                if (paymentNodes != null)
                {
                    Debug.WriteLine($"Encontrados {paymentNodes.Count} nodos de pagos en la respuesta");

                    foreach (System.Xml.XmlNode paymentNode in paymentNodes)
                    {
                        string txnID = GetNodeValue(paymentNode, "TxnID");

                        // Extraer información del método de pago
                        string paymentMethodName = GetNodeValue(paymentNode, "PaymentMethodRef/FullName");
                        // Both values are read relative to this payment node, so each payment gets
                        // its own method and not the first one in the document.
                        string paymentMethodListID = GetNodeValue(paymentNode, "PaymentMethodRef/ListID");

                        // Nodes without a TxnID cannot be keyed and are skipped.
                        if (!string.IsNullOrWhiteSpace(txnID))
                        {
                            if (!string.IsNullOrWhiteSpace(paymentMethodListID))
                            {
                                var paymentMethodInfo = new PaymentMethodInfo
                                {
                                    ListID = paymentMethodListID,
                                    Name = !string.IsNullOrWhiteSpace(paymentMethodName) ? paymentMethodName : "Método sin nombre"
                                };

                                // If the same payment appears twice, the later node wins.
                                paymentMethodMap[txnID] = paymentMethodInfo;
                                Debug.WriteLine($"Pago {txnID}: Método = {paymentMethodInfo.Name} (ID: {paymentMethodInfo.ListID})");

                                // Mostrar facturas aplicadas para referencia
                                var appliedTxns = paymentNode.SelectNodes("AppliedToTxnRet");
                                // The applied-transaction lines are only written to debug output
                                // here; they do not change the map.
                                if (appliedTxns != null && appliedTxns.Count > 0)
                                {
                                    Debug.WriteLine($"  Aplicado a {appliedTxns.Count} facturas:");
                                    foreach (System.Xml.XmlNode appliedTxn in appliedTxns)
                                    {
                                        string invoiceTxnID = GetNodeValue(appliedTxn, "TxnID");
                                        string appliedAmount = GetNodeValue(appliedTxn, "AppliedAmount");
                                        Debug.WriteLine($"    - Factura: {invoiceTxnID}, Monto: {appliedAmount}");
                                    }
                                }
                            }
                            else
                            {
                                // Pago sin método de pago
                                var paymentMethodInfo = new PaymentMethodInfo
                                {
                                    ListID = string.Empty,
                                    Name = "Método no especificado"
                                };

                                // The empty ListID marks that no method was recorded, which
                                // GetPaymentMethodForLink then returns to its callers.
                                paymentMethodMap[txnID] = paymentMethodInfo;
                                Debug.WriteLine($"Pago {txnID}: Sin método de pago");
                            }
                        }
                    }
                }
                else
                {
                    Debug.WriteLine("No se encontraron nodos ReceivePaymentRet en la respuesta");
                }

                // Counts both real methods and placeholder entries.
                Debug.WriteLine($"✅ Total de métodos de pago mapeados: {paymentMethodMap.Count}");
                if (paymentMethodMap.Count > 0)
                {
                    Debug.WriteLine("📋 DETALLE DE MÉTODOS DE PAGO ENCONTRADOS:");
                    foreach (var kvp in paymentMethodMap)
                    {
                        Debug.WriteLine($"  🔗 TxnID: {kvp.Key}");
                        Debug.WriteLine($"     📝 Nombre: {kvp.Value.Name}");
                        Debug.WriteLine($"     🆔 ListID: {kvp.Value.ListID}");
                    }
                }
                else
                {
                    Debug.WriteLine("⚠️ No se encontraron métodos de pago en la consulta");
                }
            }
            catch (Exception ex)
            {
                // The map is returned with whatever was added before the failure.
                Debug.WriteLine($"Error en consulta masiva de métodos de pago: {ex.Message}");
                Debug.WriteLine($"StackTrace: {ex.StackTrace}");
            }

            return paymentMethodMap;
        }

        /// <summary>
        /// Obtiene los descuentos para un conjunto de pagos
        /// </summary>
        private Dictionary<string, PaymentDiscountInfo> GetDiscountsForPayments(List<string> paymentTxnIDs)
        {
            // Returns, for each payment whose QuickBooks record carries a positive DiscountAmount,
            // its discount details keyed by payment TxnID. It sends one request per payment, so
            // the number of round trips grows with the list.
            var discountMap = new Dictionary<string, PaymentDiscountInfo>();

            try
            {
                // Null or empty input returns an empty map without contacting QuickBooks.
                if (paymentTxnIDs == null || paymentTxnIDs.Count == 0)
                {
                    Debug.WriteLine("⚠️ No hay pagos para consultar descuentos");
                    return discountMap;
                }

                Debug.WriteLine($"🔄 Iniciando consulta de descuentos para {paymentTxnIDs.Count} pagos únicos...");

                // Each payment has its own try, so one failing request or parse skips only that
                // payment.
                foreach (string paymentTxnID in paymentTxnIDs)
                {
                    try
                    {
                        Debug.WriteLine($"🔍 Consultando descuentos para pago TxnID: {paymentTxnID}");

                        string discountQueryRq = BuildPaymentDiscountQueryRq(paymentTxnID);
                        string response = qbManager.ProcessRequest(discountQueryRq);

                        // An empty or whitespace response is logged and skipped, never parsed.
                        if (!string.IsNullOrWhiteSpace(response))
                        {
                            // Null means no positive discount or no payment node; those payments
                            // are left out of the map instead of being stored with zero.
                            var discountInfo = ParsePaymentDiscountResponse(response, paymentTxnID);
                            if (discountInfo != null)
                            {
                                discountMap[paymentTxnID] = discountInfo;
                                Debug.WriteLine($"✅ Descuento encontrado para pago {paymentTxnID}: {discountInfo.TotalDiscount:C}");
                            }
                            else
                            {
                                Debug.WriteLine($"ℹ️ No se encontraron descuentos para pago {paymentTxnID}");
                            }
                        }
                        else
                        {
                            Debug.WriteLine($"⚠️ Respuesta vacía para consulta de descuentos del pago {paymentTxnID}");
                        }
                    }
                    catch (Exception paymentEx)
                    {
                        // The loop continues with the next payment.
                        Debug.WriteLine($"❌ Error consultando descuentos para pago {paymentTxnID}: {paymentEx.Message}");
                    }
                }

                Debug.WriteLine($"✅ Consulta de descuentos completada. Total de pagos con descuentos: {discountMap.Count}");

                if (discountMap.Count > 0)
                {
                    Debug.WriteLine("📋 RESUMEN DE DESCUENTOS ENCONTRADOS:");
                    foreach (var kvp in discountMap)
                    {
                        var discount = kvp.Value;
                        Debug.WriteLine($"  Pago {kvp.Key}: Total descuento = {discount.TotalDiscount:C}");
                        if (discount.DiscountsByType.Count > 0)
                        {
                            foreach (var typeKvp in discount.DiscountsByType)
                            {
                                Debug.WriteLine($"    - {typeKvp.Key}: {typeKvp.Value:C}");
                            }
                        }
                    }
                }

                // Payments with no discount are absent from the map rather than present with zero.
                return discountMap;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ ERROR GENERAL en GetDiscountsForPayments: {ex.Message}");
                Debug.WriteLine($"❌ StackTrace: {ex.StackTrace}");
                return discountMap;
            }
        }

        /// <summary>
        /// Construye el query para métodos de pago
        /// </summary>
        private string BuildPaymentMethodQueryRq()
        {
            // Builds a request for all payment methods, active and inactive, with no other filter.
            string version = GetDetectedQBXMLVersion();

            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append($"<?qbxml version=\"{version}\"?>");
            // Inactive methods are included through ActiveStatus All, so payments made with a
            // method later made inactive still resolve to a name.
            sb.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\"><PaymentMethodQueryRq>");
            sb.Append("<ActiveStatus>All</ActiveStatus>");
            sb.Append("</PaymentMethodQueryRq></QBXMLMsgsRq></QBXML>");

            return sb.ToString();
        }

        /// <summary>
        /// Construye el query para obtener detalles de un pago específico
        /// </summary>
        private string BuildReceivePaymentQueryRq(string txnID)
        {
            // Queries one payment by TxnID without IncludeRetElement, so QuickBooks returns the
            // full payment record.
            string version = GetDetectedQBXMLVersion();

            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append($"<?qbxml version=\"{version}\"?>");
            sb.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\"><ReceivePaymentQueryRq>");
            sb.Append($"<TxnID>{txnID}</TxnID>");
            sb.Append("</ReceivePaymentQueryRq></QBXMLMsgsRq></QBXML>");

            return sb.ToString();
        }

        /// <summary>
        /// Construye el query XML para consultar múltiples pagos en una sola petición
        /// </summary>
        private string BuildMultiplePaymentsQueryRq(List<string> paymentTxnIDs)
        {
            // Builds one message with one ReceivePaymentQueryRq per TxnID. A list with two IDs
            // produces two request elements in a single message.
            string version = GetDetectedQBXMLVersion();

            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append($"<?qbxml version=\"{version}\"?>");
            sb.Append("<QBXML>");
            // continueOnError lets the remaining requests run when one TxnID is not found, unlike
            // the stopOnError used by the single-request builders.
            sb.Append("<QBXMLMsgsRq onError=\"continueOnError\">");

            // Agregar múltiples solicitudes de consulta
            foreach (string txnID in paymentTxnIDs)
            {
                sb.Append("<ReceivePaymentQueryRq>");
                sb.Append($"<TxnID>{txnID}</TxnID>");
                // Solo incluir lo necesario para obtener el método de pago
                sb.Append("<IncludeRetElement>TxnID</IncludeRetElement>");
                // IncludeRetElement limits each returned payment to these elements, which keeps
                // the batched response small; GetPaymentMethodsForPayments reads only TxnID,
                // PaymentMethodRef and AppliedToTxnRet from it.
                sb.Append("<IncludeRetElement>TxnDate</IncludeRetElement>");
                sb.Append("<IncludeRetElement>PaymentMethodRef</IncludeRetElement>");
                sb.Append("<IncludeRetElement>AppliedToTxnRet</IncludeRetElement>");
                sb.Append("</ReceivePaymentQueryRq>");
            }

            sb.Append("</QBXMLMsgsRq>");
            sb.Append("</QBXML>");

            return sb.ToString();
        }

        /// <summary>
        /// Construye la consulta QBXML para descuentos de pagos
        /// </summary>
        private string BuildPaymentDiscountQueryRq(string paymentTxnID)
        {
            // Builds a single-payment query limited to date, total, discount fields and applied
            // transactions, which are the elements ParsePaymentDiscountResponse reads.
            string version = GetDetectedQBXMLVersion();

            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append($"<?qbxml version=\"{version}\"?>");
            sb.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\"><ReceivePaymentQueryRq>");
            sb.Append($"<TxnID>{paymentTxnID}</TxnID>");
            sb.Append("<IncludeRetElement>TxnID</IncludeRetElement>");
            sb.Append("<IncludeRetElement>TxnDate</IncludeRetElement>");
            sb.Append("<IncludeRetElement>TotalAmount</IncludeRetElement>");

            // Elementos específicos para DESCUENTOS REALES (no créditos)
            sb.Append("<IncludeRetElement>DiscountAmount</IncludeRetElement>");
            // The account and class references are returned only to build DiscountReason; they
            // never change the amount.
            sb.Append("<IncludeRetElement>DiscountAccountRef</IncludeRetElement>");
            sb.Append("<IncludeRetElement>DiscountClassRef</IncludeRetElement>");

            // Información de aplicación a facturas
            sb.Append("<IncludeRetElement>AppliedToTxnRet</IncludeRetElement>");

            sb.Append("</ReceivePaymentQueryRq></QBXMLMsgsRq></QBXML>");

            return sb.ToString();
        }

        /// <summary>
        /// Parsea la respuesta de descuentos de un pago
        /// </summary>
        private PaymentDiscountInfo ParsePaymentDiscountResponse(string responseXml, string paymentTxnID)
        {
            // Turns one payment response into a PaymentDiscountInfo, or returns null when there is
            // no payment node, no positive DiscountAmount, or a parse error.
            try
            {
                Debug.WriteLine($"🔄 Parseando respuesta de DESCUENTOS (no créditos) para pago {paymentTxnID}...");

                var xmlDoc = new System.Xml.XmlDocument();
                // A malformed response throws here and ends in the catch, which returns null.
                xmlDoc.LoadXml(responseXml);

                PaymentDiscountInfo discountInfo = new PaymentDiscountInfo
                {
                    PaymentTxnID = paymentTxnID
                };

                // The // search takes the first ReceivePaymentRet anywhere in the document; the
                // request asks for a single TxnID, so only one is expected.
                var paymentNode = xmlDoc.SelectSingleNode("//ReceivePaymentRet");
                if (paymentNode == null)
                {
                    Debug.WriteLine($"❌ No se encontró nodo ReceivePaymentRet en la respuesta para pago {paymentTxnID}");
                    // Returning null keeps payments that QuickBooks did not return out of the
                    // discount map.
                    return null;
                }

                // Obtener fecha del pago
                if (DateTime.TryParse(GetNodeValue(paymentNode, "TxnDate"), out DateTime discountDate))
                {
                    // When TxnDate cannot be parsed, DiscountDate keeps the value
                    // PaymentDiscountInfo was created with.
                    discountInfo.DiscountDate = discountDate;
                }

                // ✅ PROCESAR ÚNICAMENTE DESCUENTOS DIRECTOS REALES ✅

                // Element 1: Descuento directo (este es el más confiable)
                string discountAmount = GetNodeValue(paymentNode, "DiscountAmount");
                // Only a value that parses and is above zero counts; a missing, zero or negative
                // DiscountAmount adds nothing. The parse uses the current culture's number format.
                if (decimal.TryParse(discountAmount, out decimal directDiscount) && directDiscount > 0)
                {
                    discountInfo.TotalDiscount += directDiscount;
                    // The fixed key Descuento Directo means DiscountsByType holds at most this one
                    // entry from this method.
                    discountInfo.DiscountsByType["Descuento Directo"] = directDiscount;
                    Debug.WriteLine($"✅ Descuento directo encontrado: {directDiscount:C}");
                }

                // Element 2: Información de cuenta de descuento (informativo, no suma al total)
                string discountAccountRef = GetNodeValue(paymentNode, "DiscountAccountRef/FullName");
                if (!string.IsNullOrWhiteSpace(discountAccountRef))
                {
                    // For example, account Descuentos and class Ventas give the reason "Cuenta de
                    // descuento: Descuentos, Clase: Ventas".
                    discountInfo.DiscountReason = $"Cuenta de descuento: {discountAccountRef}";
                    Debug.WriteLine($"ℹ️ Cuenta de descuento: {discountAccountRef}");
                }

                // Element 3: Información de clase de descuento (informativo, no suma al total)
                string discountClassRef = GetNodeValue(paymentNode, "DiscountClassRef/FullName");
                if (!string.IsNullOrWhiteSpace(discountClassRef))
                {
                    // When an account reason already exists, the class is appended to it;
                    // otherwise the class starts its own reason text.
                    if (!string.IsNullOrWhiteSpace(discountInfo.DiscountReason))
                        discountInfo.DiscountReason += $", Clase: {discountClassRef}";
                    else
                        discountInfo.DiscountReason = $"Clase de descuento: {discountClassRef}";
                    Debug.WriteLine($"ℹ️ Clase de descuento: {discountClassRef}");
                }

                // ✅ FILTRO ESTRICTO: Solo retornar si hay descuentos reales > 0 ✅
                if (discountInfo.TotalDiscount > 0)
                {
                    // This filter means a payment that has only an account or class but no
                    // positive amount is reported as having no discount.
                    Debug.WriteLine($"✅ Total de DESCUENTOS REALES para pago {paymentTxnID}: {discountInfo.TotalDiscount:C}");
                    Debug.WriteLine($"📋 Tipos de descuento encontrados: {string.Join(", ", discountInfo.DiscountsByType.Keys)}");
                    return discountInfo;
                }
                else
                {
                    Debug.WriteLine($"ℹ️ No se encontraron DESCUENTOS REALES para pago {paymentTxnID}");
                    Debug.WriteLine($"   (Los créditos y pagos no utilizados NO son descuentos)");
                    // A null result tells GetDiscountsForPayments to leave this payment out of its
                    // map.
                    return null;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ ERROR parseando descuentos para pago {paymentTxnID}: {ex.Message}");
                Debug.WriteLine($"❌ StackTrace: {ex.StackTrace}");
                // Exceptions are swallowed so one bad response does not stop the other payments.
                return null;
            }
        }
        #endregion


        #region DISCOUNT APPLICATION
       

        /// <summary>
        /// Aplica los descuentos a las facturas basándose en los links de pago
        /// </summary>
        private void ApplyDiscountsToInvoices(List<InvoiceInfo> invoices,
                                              Dictionary<string, PaymentDiscountInfo> discountMap,
                                              Dictionary<string, PaymentMethodInfo> paymentMethodMap)
        {
            // Gives each invoice its share of the discounts of the payments linked to it, and sets
            // TotalDiscountApplied and DiscountsByPaymentMethod only on invoices whose share is
            // above zero. Invoices with no discounted payment are left untouched. Any exception is
            // logged and ends the pass, so invoices processed earlier keep their new values.
            try
            {
                Debug.WriteLine("🔄 Aplicando DESCUENTOS REALES (no créditos) a las facturas...");

                int totalInvoicesWithDiscounts = 0;
                decimal totalDiscountApplied = 0;
                // Groups every link from every invoice by payment, so a payment applied to several
                // invoices can be split across all of them. Links with a null PaymentTxnID are
                // left out of the grouping.
                var paymentLinksById = invoices.SelectMany(i => i.PaymentLinks)
                    .Where(l => l.PaymentTxnID != null)
                    .GroupBy(l => l.PaymentTxnID)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var invoice in invoices)
                {
                    // Invoices with no payment links are skipped and keep their existing discount
                    // fields.
                    if (invoice.PaymentLinks.Count > 0)
                    {
                        decimal invoiceDiscountTotal = 0;

                        // Inicializar diccionario de descuentos por método de pago
                        var discountsByPaymentMethod = new Dictionary<string, decimal>
                        {
                            {"Efectivo", 0},
                            {"Cheque/Transferencia/Depósito", 0},
                            {"Tarjeta Débito/Crédito", 0},
                            {"Venta a Crédito", 0},
                            {"Bonos o Certificados de Regalo", 0},
                            {"Permuta", 0}
                        };

                        // Each link's payment is looked up in discountMap; links to payments with
                        // no discount contribute nothing.
                        foreach (var paymentLink in invoice.PaymentLinks)
                        {
                            if (discountMap.ContainsKey(paymentLink.PaymentTxnID))
                            {
                                var paymentDiscount = discountMap[paymentLink.PaymentTxnID];
                                // Each invoice gets a share of the payment's discount in
                                // proportion to its applied amount. A link whose AppliedAmount is
                                // zero or negative adds to no category.
                                var sameLinks = paymentLinksById[paymentLink.PaymentTxnID];
                                // Negative applied amounts count as zero in the total, so they
                                // cannot shrink another invoice's share.
                                decimal appliedTotal = sameLinks.Sum(l => Math.Max(l.AppliedAmount, 0));
                                // Example: a discount of 10 on a payment applied 300 to one
                                // invoice and 100 to another gives appliedTotal 400, so the shares
                                // are 7.50 and 2.50. If every applied amount is zero or less, the
                                // discount is split evenly: with two links, each share is 5.
                                decimal discountShare = appliedTotal > 0
                                    ? paymentDiscount.TotalDiscount * Math.Max(paymentLink.AppliedAmount, 0) / appliedTotal
                                    : paymentDiscount.TotalDiscount / sameLinks.Count;
                                // An invoice linked to several discounted payments adds up a share
                                // from each of them.
                                invoiceDiscountTotal += discountShare;

                                Debug.WriteLine($"  Factura {invoice.RefNumber}: Descuento REAL del pago {paymentLink.PaymentTxnID} = {discountShare:C}");

                                // Distribuir el descuento real por método de pago
                                if (paymentLink.AppliedAmount > 0)
                                {
                                    decimal discountRatio = paymentDiscount.TotalDiscount / paymentLink.AppliedAmount;
                                    // This passes the method's ListID, or an empty string when the
                                    // payment has no known method.
                                    string paymentMethod = GetPaymentMethodForLink(paymentLink.PaymentTxnID, paymentMethodMap);
                                    // Only Item1 of the returned tuple is used, as the category
                                    // name; the second argument is passed as 1.
                                    string mappedMethod = MapPaymentMethodToCategory(paymentMethod, 1).Item1;

                                    // A category that is not one of the six preset keys is
                                    // dropped, so the per-method figures can add up to less than
                                    // invoiceDiscountTotal.
                                    if (discountsByPaymentMethod.ContainsKey(mappedMethod))
                                    {
                                        discountsByPaymentMethod[mappedMethod] += discountShare;
                                    }

                                    Debug.WriteLine($"    Descuento REAL distribuido por método '{mappedMethod}': {discountShare:C}");
                                }
                            }
                        }

                        // Actualizar la factura con información de descuentos REALES (no créditos)
                        if (invoiceDiscountTotal > 0)
                        {
                            // Assigned rather than added, so running this again replaces the
                            // earlier total instead of doubling it.
                            invoice.TotalDiscountApplied = invoiceDiscountTotal;
                            // A copy of the dictionary is stored, so each invoice owns its own
                            // per-method breakdown.
                            invoice.DiscountsByPaymentMethod = new Dictionary<string, decimal>(discountsByPaymentMethod);

                            totalInvoicesWithDiscounts++;
                            totalDiscountApplied += invoiceDiscountTotal;

                            Debug.WriteLine($"✅ Factura {invoice.RefNumber}: Total DESCUENTOS REALES aplicados = {invoiceDiscountTotal:C}");
                        }
                    }
                }

                Debug.WriteLine($"✅ DESCUENTOS REALES aplicados exitosamente:");
                Debug.WriteLine($"   - Facturas con descuentos reales: {totalInvoicesWithDiscounts}");
                Debug.WriteLine($"   - Total descuentos reales aplicados: {totalDiscountApplied:C}");
                Debug.WriteLine($"   (NOTA: Los créditos y pagos no utilizados NO son descuentos)");
            }
            catch (Exception ex)
            {
                // Logged only; the caller receives no signal that the pass stopped early.
                Debug.WriteLine($"❌ ERROR aplicando descuentos a las facturas: {ex.Message}");
                Debug.WriteLine($"❌ StackTrace: {ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// Obtiene el método de pago asociado a un link de pago
        /// </summary>
        private string GetPaymentMethodForLink(string paymentTxnID, Dictionary<string, PaymentMethodInfo> paymentMethodMap)
        {
            // Returns the ListID of the payment's method, or an empty string when the payment is
            // not in the map or its method is unknown.
            if (paymentMethodMap.ContainsKey(paymentTxnID))
            {
                return paymentMethodMap[paymentTxnID].ListID;
            }
            return string.Empty;
        }

        

        /// <summary>
        /// Obtiene descuentos de RETENCIÓN específicos basándose en el catálogo
        /// </summary>
        private Dictionary<string, PaymentDiscountInfo> GetRetentionDiscountsForPayments(List<string> paymentTxnIDs)
        {
            // Returns retention amounts per payment TxnID for payments whose applied lines carry a
            // discount booked to a retention account. It makes one QuickBooks request per payment
            // and includes only payments with a total above zero. It returns an empty map when
            // there are no IDs, no retention accounts in the catalog, or a general failure.
            try
            {
                Debug.WriteLine("🔄 Consultando pagos con descuentos para aplicar lógica de RETENCIÓN...");

                var discountMap = new Dictionary<string, PaymentDiscountInfo>();

                // Checked before the catalog is read, so empty input touches neither the database
                // nor QuickBooks.
                if (paymentTxnIDs == null || paymentTxnIDs.Count == 0)
                {
                    Debug.WriteLine("ℹ️ No hay pagos para consultar descuentos de retención");
                    return discountMap;
                }

                // Obtener cuentas de retención del catálogo
                var retentionAccounts = GetRetentionAccountsFromCatalog();

                // Without retention accounts, no discount could match, so the per-payment requests
                // are skipped entirely.
                if (retentionAccounts.Count == 0)
                {
                    Debug.WriteLine("ℹ️ No hay cuentas de retención configuradas en el catálogo");
                    return discountMap;
                }

                Debug.WriteLine($"📋 Cuentas de retención encontradas: {string.Join(", ", retentionAccounts)}");

                // Consultar cada pago para buscar descuentos
                foreach (string paymentTxnID in paymentTxnIDs)
                {
                    try
                    {
                        Debug.WriteLine($"🔄 Consultando descuentos de RETENCIÓN para pago {paymentTxnID}...");

                        // This request is built separately from BuildPaymentDiscountQueryRq and
                        // does not use IncludeRetElement, so the whole payment record with its
                        // applied lines comes back.
                        string queryRq = BuildRetentionDiscountQueryRq(paymentTxnID);
                        string response = qbManager.ProcessRequest(queryRq);

                        // Unlike GetDiscountsForPayments, this check uses IsNullOrEmpty, so a
                        // whitespace-only response reaches the parser and throws there; the catch
                        // below handles it.
                        if (!string.IsNullOrEmpty(response))
                        {
                            // ParseRetentionDiscountResponse has no try of its own; its XML and
                            // parse errors end up in the per-payment catch.
                            var retentionDiscount = ParseRetentionDiscountResponse(response, paymentTxnID, retentionAccounts);

                            // A result with a total of zero or less is dropped, so every entry in
                            // the map carries a positive retention.
                            if (retentionDiscount != null && retentionDiscount.TotalDiscount > 0)
                            {
                                discountMap[paymentTxnID] = retentionDiscount;
                                Debug.WriteLine($"✅ Descuento de RETENCIÓN encontrado para pago {paymentTxnID}: {retentionDiscount.TotalDiscount:C}");
                            }
                        }
                        else
                        {
                            Debug.WriteLine($"❌ No se recibió respuesta para pago {paymentTxnID}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only this payment is skipped; the loop goes on with the next one.
                        Debug.WriteLine($"❌ Error consultando descuentos de retención para pago {paymentTxnID}: {ex.Message}");
                    }
                }

                Debug.WriteLine($"✅ Consulta de descuentos de RETENCIÓN completada:");
                Debug.WriteLine($"   - Pagos consultados: {paymentTxnIDs.Count}");
                Debug.WriteLine($"   - Pagos con descuentos de retención: {discountMap.Count}");

                return discountMap;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ ERROR GENERAL en GetRetentionDiscountsForPayments: {ex.Message}");
                Debug.WriteLine($"❌ StackTrace: {ex.StackTrace}");
                // A fresh empty map is returned, discarding any retentions already found.
                return new Dictionary<string, PaymentDiscountInfo>();
            }
        }

        /// <summary>
        /// Text of the first node the xpath finds under node, or "" when there is none.
        /// </summary>
        private static string GetNodeValue(System.Xml.XmlNode node, string xpath)
        {
            // Throws if node is null; callers only pass nodes taken from SelectNodes or checked
            // for null.
            return node.SelectSingleNode(xpath)?.InnerText ?? string.Empty;
        }

        /// <summary>
        /// Names of the accounts marked as retention in the account catalog (Accounts.Retention,
        /// set in TemplateQueryWindow). Empty without a database.
        /// </summary>
        private List<string> GetRetentionAccountsFromCatalog()
        {
            var accounts = new List<string>();
            // A missing or uninitialized databaseManager is treated as an empty catalog rather
            // than an error.
            if (databaseManager == null || !databaseManager.IsInitialized) return accounts;

            // ORDER BY Name only fixes the order of names in the log line; matching is done by
            // comparing names.
            foreach (System.Data.DataRow row in databaseManager.ExecuteQuery("SELECT Name FROM Accounts WHERE Retention = 1 ORDER BY Name").Rows)
            {
                accounts.Add(row["Name"].ToString());
            }
            return accounts;
        }

        /// <summary>
        /// The customer's retentions on one payment: the discounts of its AppliedToTxnRet lines
        /// whose DiscountAccountRef (its last name segment) is a retention account, summed into
        /// DiscountsByType by "document TxnID|account" and into TotalDiscount, dated with the
        /// payment. Null when the response holds no ReceivePaymentRet.
        /// </summary>
        private PaymentDiscountInfo ParseRetentionDiscountResponse(string responseXml, string paymentTxnID, List<string> retentionAccounts)
        {
            var xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(responseXml);

            // The node is held in a PaymentNodeScope value and read through GetPaymentNodeText by
            // ref.
            var payment = new PaymentNodeScope { paymentNode = xmlDoc.SelectSingleNode("//ReceivePaymentRet") };
            if (payment.paymentNode == null) return null;

            var retention = new PaymentDiscountInfo { PaymentTxnID = paymentTxnID };
            // The date is parsed with the invariant culture, so the yyyy-MM-dd text QuickBooks
            // returns is read the same way on any machine.
            if (DateTime.TryParse(GetPaymentNodeText("TxnDate", ref payment), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime paymentDate))
            {
                retention.DiscountDate = paymentDate;
            }

            foreach (System.Xml.XmlNode appliedTxnNode in payment.paymentNode.SelectNodes("AppliedToTxnRet"))
            {
                var applied = new AppliedTxnScope { appliedTxnNode = appliedTxnNode };
                // Only the last colon-separated segment of the account's full name is kept: a full
                // name such as Pasivos:Retención ITBIS becomes Retención ITBIS, so catalog names
                // must match this final segment.
                string account = GetAppliedTxnValue("DiscountAccountRef/FullName", "", ref applied).Split(':').Last().Trim();
                // Matching trims both sides and ignores case; a line whose account is not in the
                // catalog is skipped before its amount is read.
                if (!retentionAccounts.Any(a => string.Equals((a ?? string.Empty).Trim(), account, StringComparison.OrdinalIgnoreCase))) continue;
                // Amounts are parsed with the invariant culture, so a dot is always the decimal
                // separator; text that does not parse, zero and negative amounts are skipped.
                if (!decimal.TryParse(GetAppliedTxnValue("DiscountAmount", "0", ref applied), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) || amount <= 0) continue;

                // The key joins the applied document's TxnID and the account name. Example:
                // document T1 with Retención ITBIS gives the key T1|Retención ITBIS, which
                // ApplyRetentionDiscountsToInvoices later splits at the bar.
                string key = GetAppliedTxnValue("TxnID", "", ref applied) + "|" + account;
                // TryGetValue leaves byAccount at 0 for a new key, so repeated lines for the same
                // document and account add up instead of overwriting each other.
                retention.DiscountsByType.TryGetValue(key, out decimal byAccount);
                retention.DiscountsByType[key] = byAccount + amount;
                retention.TotalDiscount += amount;
            }

            // Everything after the first bar of each key is kept and repeats are removed, so two
            // documents withheld under the same account list that account once.
            retention.DiscountReason = retention.DiscountsByType.Count > 0 ? "Retención: " + string.Join(", ", retention.DiscountsByType.Keys.Select(k => k.Substring(k.IndexOf('|') + 1)).Distinct()) : string.Empty;
            return retention;
        }

        /// <summary>
        /// Gives each document the retentions its payments withheld on it. An account whose name
        /// holds "ITBIS" goes to ITBISRetenidoTerceros, any other to RetencionTerceros (ISR); both
        /// add to RetentionAmount, and RetentionDate is the payment's date.
        /// </summary>
        private void ApplyRetentionDiscountsToInvoices(List<InvoiceInfo> invoices, Dictionary<string, PaymentDiscountInfo> retentionDiscountMap)
        {
            // Values are added onto what each invoice already holds rather than replacing it.
            foreach (var invoice in invoices)
            {
                foreach (var link in invoice.PaymentLinks)
                {
                    // Links without a payment ID, or whose payment had no retention, add nothing.
                    if (string.IsNullOrWhiteSpace(link.PaymentTxnID) || !retentionDiscountMap.TryGetValue(link.PaymentTxnID, out PaymentDiscountInfo retention)) continue;

                    // Only the entries withheld on this invoice's TxnID are taken, so a payment
                    // that covers several invoices gives each invoice only its own part.
                    string prefix = invoice.TxnID + "|";
                    foreach (var byAccount in retention.DiscountsByType.Where(d => d.Key.StartsWith(prefix, StringComparison.Ordinal)))
                    {
                        // The search starts after the prefix, so only the account part of the key
                        // decides the field. Example: T1|Retención ITBIS goes to
                        // ITBISRetenidoTerceros, while T1|Retención ISR goes to RetencionTerceros.
                        if (byAccount.Key.IndexOf("ITBIS", prefix.Length, StringComparison.OrdinalIgnoreCase) >= 0)
                            invoice.ITBISRetenidoTerceros += byAccount.Value;
                        else
                            invoice.RetencionTerceros += byAccount.Value;
                        // RetentionAmount is the sum of both kinds, so it equals
                        // ITBISRetenidoTerceros plus RetencionTerceros added here.
                        invoice.RetentionAmount += byAccount.Value;
                        // MinValue means the payment date was not parsed; in that case
                        // RetentionDate is left as it was. With several payments, the last one
                        // processed sets the date.
                        if (retention.DiscountDate != DateTime.MinValue) invoice.RetentionDate = retention.DiscountDate;
                    }
                }
            }
        }

        /// <summary>
        /// Construye la consulta QBXML para descuentos de retención de un pago
        /// </summary>
        private string BuildRetentionDiscountQueryRq(string paymentTxnID)
        {
            // Builds a single-payment query for one TxnID; the header version comes from the same
            // detected value as every other builder.
            string version = GetDetectedQBXMLVersion();

            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append($"<?qbxml version=\"{version}\"?>");
            // stopOnError is enough here because the message holds only one request.
            sb.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\"><ReceivePaymentQueryRq>");
            sb.Append($"<TxnID>{paymentTxnID}</TxnID>");

            // Incluir los campos necesarios para identificar retenciones
            sb.Append("<IncludeLineItems>true</IncludeLineItems>");

            // No IncludeRetElement is given, so the response is not trimmed to a subset of
            // elements as it is in the other payment queries.
            sb.Append("</ReceivePaymentQueryRq></QBXMLMsgsRq></QBXML>");

            return sb.ToString();
        }

        #endregion
    }
}
