/*
 * Loads the invoices and credit memos for a date range from QuickBooks and builds the rows of the
 * invoice grid. QueryInvoices runs the steps in order. It looks up customer account numbers and
 * payment methods, then sends one qbXML query through qbManager. It parses the response into
 * InvoiceInfo objects and fills in each document's type, payment method and payment category
 * amounts. It then applies template mapping, discounts, retentions and status, in that order.
 * Every step changes the same invoices list in place. GetDetectedQBXMLVersion keeps the detected
 * qbXML version in a cache field, guarded by a lock, for the whole window.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    public partial class InvoiceQueryWindow : Window
    {
        /// <summary>
        /// Obtiene la versión de qbXML detectada una sola vez (cache global)
        /// </summary>
        private string GetDetectedQBXMLVersion()
        {
            // The lock makes the null check and the assignment a single step, so callers running
            // at the same time cause only one detection and all of them get the same cached
            // string.
            lock (_versionCacheLock)
            {
                // Only a null cache starts detection. Once a value is stored, whether detected or
                // the fallback, every later call returns it without calling the helper again.
                if (_cachedQBXMLVersion == null)
                {
                    try
                    {
                        FileLogger.Debug("Primera detección de versión qbXML...");
                        _cachedQBXMLVersion = QBSDK.QuickBooksVersionHelper.GetPreferredQBXMLVersion();
                        FileLogger.Debug($"Versión qbXML detectada y cacheada: {_cachedQBXMLVersion}");
                    }
                    catch (Exception ex)
                    {
                        // Any exception from detection is logged and replaced with "13.0". Because
                        // the fallback is cached like a real result, detection is not tried again
                        // while the cache holds it.
                        FileLogger.Warning($"No se pudo detectar versión qbXML, usando fallback 13.0: {ex.Message}");
                        _cachedQBXMLVersion = "13.0"; // Fallback a una versión conocida
                    }
                }

                return _cachedQBXMLVersion;
            }
        }

        private void QueryInvoices(DateTime fromDate, DateTime toDate)
        {
            try
            {
                // ACTIVAR LOGGING COMPLETO
                FileLogger.Separator("INICIO QUERYINVOICES");
                FileLogger.Info($"Iniciando consulta de facturas: {fromDate:yyyy-MM-dd} a {toDate:yyyy-MM-dd}");

                // The progress display is shown before the first step. It is hidden only by the
                // delayed continuations at the end of the success path and of the catch block.
                ShowProgress();
                UpdateProgress(5, GetJovialMessage("clientes"));

                UpdateProgress(8, "👥 Consultando base de datos de clientes...");
                // The map is keyed by customer ListID. The assignment loop further down reads it
                // to set CustomerAccountNo, and that value in turn drives DetermineDocumentType.
                var customerAccountMap = GetCustomersAccountNo();
                FileLogger.Debug($"Clientes consultados: {customerAccountMap.Count}");

                UpdateProgress(15, GetJovialMessage("metodos_pago") + $" ({customerAccountMap.Count} clientes consultados)");

                UpdateProgress(18, "💳 Consultando métodos de pago disponibles...");
                // Here this map's count feeds only the progress text. The method of each actual
                // payment comes later from GetPaymentMethodsForPayments, keyed by payment TxnID.
                var paymentMethodsMap = GetPaymentMethods();
                FileLogger.Debug($"Métodos de pago consultados: {paymentMethodsMap.Count}");

                UpdateProgress(25, GetJovialMessage("facturas") + $" ({paymentMethodsMap.Count} métodos de pago disponibles)");

                UpdateProgress(22, "📝 Construyendo consulta XML para QuickBooks...");
                // The same builder is called again further down for the one-year test query, so
                // any change to its output affects both requests.
                string query = BuildInvoiceQueryRq(fromDate, toDate);

                UpdateProgress(25, "📋 Consulta XML construida exitosamente");

                UpdateProgress(30, GetJovialMessage("envio_xml"));

                FileLogger.Separator("CONSULTA XML ENVIADA A QUICKBOOKS");
                FileLogger.Xml("QUERY XML", query);

                // Guardar consulta para debug
                try
                {
                    // The file name uses local time to the second and is relative to the process's
                    // working directory, so two queries in the same second write to the same file.
                    // A failed write is only reported to the debug output, and the query is still
                    // sent.
                    string queryFilePath = $"QB_Query_{DateTime.Now:yyyyMMdd_HHmmss}.xml";
                    File.WriteAllText(queryFilePath, query);
                    System.Diagnostics.Debug.WriteLine($"Consulta XML guardada en: {queryFilePath}");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error guardando archivo de consulta: {ex.Message}");
                }

                UpdateProgress(32, "📡 Enviando consulta a QuickBooks Desktop...");
                FileLogger.Info("Enviando consulta a QuickBooks Desktop...");
                // This is the only request whose response becomes invoice data. Everything from
                // here to the end of the method works on this string.
                string response = qbManager.ProcessRequest(query);

                UpdateProgress(35, "📥 Respuesta recibida de QuickBooks");
                UpdateProgress(40, GetJovialMessage("procesamiento"));

                FileLogger.Info($"Respuesta XML recibida de QuickBooks, longitud: {response?.Length ?? 0}");
                FileLogger.Xml("RESPUESTA XML", response);

                // Guardar respuesta completa
                try
                {
                    // Same pattern as the query file. The full response is saved under a
                    // timestamped name, and a write failure only goes to the debug output.
                    string responseFilePath = $"QB_Response_{DateTime.Now:yyyyMMdd_HHmmss}.xml";
                    File.WriteAllText(responseFilePath, response);
                    System.Diagnostics.Debug.WriteLine($"Respuesta XML completa guardada en: {responseFilePath}");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error guardando archivo de debug: {ex.Message}");
                }

                System.Diagnostics.Debug.WriteLine("Primeros 1000 caracteres de la respuesta:");
                // Math.Min keeps Substring inside the string, so a response shorter than 1000
                // characters is printed whole.
                System.Diagnostics.Debug.WriteLine(response?.Substring(0, Math.Min(1000, response?.Length ?? 0)));

                // === ANÁLISIS PROFUNDO DE LINKEDTXN ===
                UpdateProgress(42, "🔍 Analizando estructura de la respuesta XML...");

                // This parse exists only for the diagnostic counts.
                // ParseInvoiceAndCreditMemoQueryRs loads the same string again on its own.
                // Malformed XML throws here and ends in the outer catch.
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(response);

                UpdateProgress(44, "🔍 Buscando vínculos de pagos en la respuesta...");

                // The "//" axis counts LinkedTxn elements anywhere in the response, of every
                // transaction type and under both InvoiceRet and CreditMemoRet. The parser keeps
                // only the ReceivePayment links, so these counts can be larger than the payment
                // links that are actually used.
                var linkedTxnNodes = doc.SelectNodes("//LinkedTxn");
                var linkedTxnListNodes = doc.SelectNodes("//LinkedTxnList");

                System.Diagnostics.Debug.WriteLine($"=== ANÁLISIS DE RESPUESTA XML ===");
                System.Diagnostics.Debug.WriteLine($"Nodos LinkedTxn encontrados: {linkedTxnNodes?.Count ?? 0}");
                System.Diagnostics.Debug.WriteLine($"Nodos LinkedTxnList encontrados: {linkedTxnListNodes?.Count ?? 0}");

                txtStatus.Text = $"Respuesta analizada: {linkedTxnNodes?.Count ?? 0} LinkedTxn, {linkedTxnListNodes?.Count ?? 0} LinkedTxnList";

                // Si encontramos nodos, los mostramos
                if (linkedTxnNodes?.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine("Ejemplos de nodos LinkedTxn:");
                    // Only the first three nodes of each kind are printed, as child name and inner
                    // text pairs, which keeps the debug output short when a response holds many
                    // links.
                    for (int i = 0; i < Math.Min(3, linkedTxnNodes.Count); i++)
                    {
                        var node = linkedTxnNodes[i];
                        System.Diagnostics.Debug.WriteLine($"  LinkedTxn {i + 1}:");
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            System.Diagnostics.Debug.WriteLine($"    {child.Name}: {child.InnerText}");
                        }
                    }
                }

                if (linkedTxnListNodes?.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine("Ejemplos de nodos LinkedTxnList:");
                    for (int i = 0; i < Math.Min(3, linkedTxnListNodes.Count); i++)
                    {
                        var node = linkedTxnListNodes[i];
                        System.Diagnostics.Debug.WriteLine($"  LinkedTxnList {i + 1}:");
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            System.Diagnostics.Debug.WriteLine($"    {child.Name}: {child.InnerText}");
                        }
                    }
                }

                System.Diagnostics.Debug.WriteLine($"=== FIN ANÁLISIS ===");

                UpdateProgress(47, "📊 Preparando para parsear facturas y notas de crédito...");
                UpdateProgress(50, GetJovialMessage("parseo"));

                UpdateProgress(52, "📝 Parseando documentos de facturación...");
                // This is the parse that produces the working list. It holds one InvoiceInfo per
                // InvoiceRet or CreditMemoRet, in document order, and each later step changes
                // these same objects.
                var invoices = ParseInvoiceAndCreditMemoQueryRs(response);

                UpdateProgress(54, "🔍 Realizando diagnóstico de base de datos...");
                System.Diagnostics.Debug.WriteLine("🔄 Iniciando diagnóstico de base de datos después de parsear facturas...");
                // The diagnostic runs for its own logging only. Nothing it returns is used by the
                // rest of this method.
                DiagnoseDatabaseAndAccounts(); // Diagnosticar sin consulta de prueba

                UpdateProgress(56, "📊 Analizando estado de las facturas...");
                System.Diagnostics.Debug.WriteLine($"=== ANÁLISIS DE FACTURAS ===");
                System.Diagnostics.Debug.WriteLine($"Total de facturas parseadas: {invoices.Count}");

                UpdateProgress(58, "💰 Clasificando facturas por saldo pendiente...");
                // Mostrar estadísticas de facturas
                var invoicesWithBalance = invoices.Where(i => i.AmountDue > 0).ToList();
                var invoicesWithoutBalance = invoices.Where(i => i.AmountDue <= 0).ToList();

                System.Diagnostics.Debug.WriteLine($"Facturas con saldo pendiente (AmountDue > 0): {invoicesWithBalance.Count}");
                System.Diagnostics.Debug.WriteLine($"Facturas sin saldo pendiente (AmountDue <= 0): {invoicesWithoutBalance.Count}");

                txtStatus.Text = $"Facturas: {invoices.Count} total, {invoicesWithBalance.Count} con saldo, {invoicesWithoutBalance.Count} sin saldo";

                // Mostrar ejemplos de facturas con y sin saldo
                if (invoicesWithBalance.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine("Ejemplos de facturas con saldo pendiente:");
                    foreach (var inv in invoicesWithBalance.Take(3))
                    {
                        System.Diagnostics.Debug.WriteLine($"  - {inv.RefNumber}: Saldo = {inv.AmountDue:C}, Total = {inv.TotalAmount:C}");
                    }
                }

                if (invoicesWithoutBalance.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine("Ejemplos de facturas sin saldo pendiente (posiblemente pagadas):");
                    foreach (var inv in invoicesWithoutBalance.Take(3))
                    {
                        System.Diagnostics.Debug.WriteLine($"  - {inv.RefNumber}: Saldo = {inv.AmountDue:C}, Total = {inv.TotalAmount:C}");
                    }
                }

                System.Diagnostics.Debug.WriteLine($"=== FIN ANÁLISIS DE FACTURAS ===");

                UpdateProgress(60, GetJovialMessage("vinculos") + " (verificando rango de fechas)");


                // === VERIFICAR RANGO DE FECHAS ===
                System.Diagnostics.Debug.WriteLine($"=== VERIFICACIÓN DE RANGO DE FECHAS ===");
                System.Diagnostics.Debug.WriteLine($"Rango consultado: {fromDate:yyyy-MM-dd} a {toDate:yyyy-MM-dd}");
                System.Diagnostics.Debug.WriteLine($"Fecha actual: {DateTime.Today:yyyy-MM-dd}");

                // Hacer una consulta de prueba con un rango más amplio para ver si hay facturas fuera del rango
                try
                {
                    System.Diagnostics.Debug.WriteLine("Haciendo consulta de prueba con rango más amplio...");
                    // This second round trip always covers the year ending today, whatever range
                    // the user picked. Its counts only go to the debug output and the status text.
                    // Its failure is caught here so the main flow continues, and none of its data
                    // reaches the invoices.
                    string testQuery = BuildInvoiceQueryRq(DateTime.Today.AddYears(-1), DateTime.Today);
                    string testResponse = qbManager.ProcessRequest(testQuery);

                    var testDoc = new System.Xml.XmlDocument();
                    testDoc.LoadXml(testResponse);
                    var testLinkedTxnNodes = testDoc.SelectNodes("//LinkedTxn");
                    var testLinkedTxnListNodes = testDoc.SelectNodes("//LinkedTxnList");

                    System.Diagnostics.Debug.WriteLine($"Consulta de prueba (último año):");
                    System.Diagnostics.Debug.WriteLine($"  - Nodos LinkedTxn: {testLinkedTxnNodes?.Count ?? 0}");
                    System.Diagnostics.Debug.WriteLine($"  - Nodos LinkedTxnList: {testLinkedTxnListNodes?.Count ?? 0}");

                    txtStatus.Text = $"Prueba amplia: {testLinkedTxnNodes?.Count ?? 0} LinkedTxn, {testLinkedTxnListNodes?.Count ?? 0} LinkedTxnList";

                    if (testLinkedTxnNodes?.Count > 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"  ✓ Se encontraron vínculos en el rango amplio");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"  ❌ No se encontraron vínculos ni siquiera en el rango amplio");
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error en consulta de prueba: {ex.Message}");
                }

                System.Diagnostics.Debug.WriteLine($"=== FIN VERIFICACIÓN DE RANGO ===");

                UpdateProgress(70, GetJovialMessage("vinculos"));

                // Recopilar todos los TxnID de pagos únicos
                var paymentTxnIds = invoices.SelectMany(i => i.PaymentLinks)
                    .Select(pl => pl.PaymentTxnID)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct()
                    .ToList();

                // === DEBUG DETALLADO PARA PAYMENTTXNID ===
                PaymentMethodLogger.Log($"🔍 ANALIZANDO FACTURAS PARA PAGOS:", LogLevel.Info);
                PaymentMethodLogger.Log($"  - Total facturas: {invoices.Count}", LogLevel.Info);
                // These counters serve only the log summary. The first counts every link and the
                // second only links with a non-blank TxnID, so their difference is the number of
                // blank IDs.
                int totalPaymentLinks = 0;
                int paymentLinksWithTxnId = 0;

                foreach (var invoice in invoices)
                {
                    PaymentMethodLogger.Log($"  📋 Factura {invoice.RefNumber}:", LogLevel.Info);
                    PaymentMethodLogger.Log($"    - PaymentLinks: {invoice.PaymentLinks.Count}", LogLevel.Info);

                    foreach (var paymentLink in invoice.PaymentLinks)
                    {
                        totalPaymentLinks++;
                        PaymentMethodLogger.Log($"      🔗 PaymentLink - TxnID: '{paymentLink.PaymentTxnID}', Amount: {paymentLink.AppliedAmount:C}", LogLevel.Info);
                        if (!string.IsNullOrWhiteSpace(paymentLink.PaymentTxnID))
                        {
                            paymentLinksWithTxnId++;
                        }
                        else
                        {
                            PaymentMethodLogger.Log($"        ❌ TxnID vacío o nulo", LogLevel.Warning);
                        }
                    }
                }

                PaymentMethodLogger.Log($"📊 RESUMEN DE PAGOS:", LogLevel.Info);
                PaymentMethodLogger.Log($"  - Total PaymentLinks: {totalPaymentLinks}", LogLevel.Info);
                PaymentMethodLogger.Log($"  - PaymentLinks válidos: {paymentLinksWithTxnId}", LogLevel.Info);
                PaymentMethodLogger.Log($"  - TxnIDs únicos: {paymentTxnIds.Count}", LogLevel.Info);

                if (paymentTxnIds.Count > 0)
                {
                    PaymentMethodLogger.Log($"✅ TxnID únicos encontrados:", LogLevel.Info);
                    foreach (var txnId in paymentTxnIds)
                    {
                        PaymentMethodLogger.Log($"  - {txnId}", LogLevel.Info);
                    }
                }
                else
                {
                    PaymentMethodLogger.Log($"❌ NO se encontraron TxnID de pagos únicos", LogLevel.Warning);
                    // Revisar si hay PaymentTxnID vacíos
                    PaymentMethodLogger.Log($"🔍 Debug: Revisando PaymentLinks de cada factura:", LogLevel.Info);
                    foreach (var invoice in invoices)
                    {
                        PaymentMethodLogger.Log($"  Factura {invoice.RefNumber}: {invoice.PaymentLinks.Count} vínculos", LogLevel.Info);
                        foreach (var paymentLink in invoice.PaymentLinks)
                        {
                            PaymentMethodLogger.Log($"    - TxnID: '{paymentLink.PaymentTxnID}', Amount: {paymentLink.AppliedAmount:C}", LogLevel.Info);
                        }
                    }
                }

                // Consultar métodos de pago para los TxnID únicos
                Dictionary<string, PaymentMethodInfo> paymentMethodMap = new Dictionary<string, PaymentMethodInfo>();
                if (paymentTxnIds.Count > 0)
                {
                    UpdateProgress(80, GetJovialMessage("metodos_pago_pagos") + $" ({paymentTxnIds.Count} pagos únicos)");

                    // === INICIO LOGGING MÉTODOS DE PAGO ===
                    PaymentMethodLogger.LogSessionStart();
                    PaymentMethodLogger.Log($"🔍 CONSULTANDO MÉTODOS DE PAGO para {paymentTxnIds.Count} pagos únicos", LogLevel.Info);
                    PaymentMethodLogger.Log($"📋 TxnIDs a consultar: {string.Join(", ", paymentTxnIds)}", LogLevel.Info);

                    // The result maps payment TxnID to a PaymentMethodInfo with Name and ListID. A
                    // payment missing from it contributes no amount to any category below.
                    paymentMethodMap = GetPaymentMethodsForPayments(paymentTxnIds);

                    UpdateProgress(85, $"💳 Métodos de pago obtenidos para {paymentMethodMap.Count} pagos.");
                    // Log del mapeo resultante
                    PaymentMethodLogger.Log($"📊 MAPEO TxnID → Método de Pago obtenido:", LogLevel.Info);
                    foreach (var mapping in paymentMethodMap)
                    {
                        PaymentMethodLogger.Log($"  🔗 {mapping.Key} → {mapping.Value.Name} (ID: {mapping.Value.ListID})", LogLevel.Info);
                    }
                }
                else
                {
                    PaymentMethodLogger.Log($"⚠️ No hay pagos únicos para consultar métodos de pago", LogLevel.Warning);
                }

                UpdateProgress(90, GetJovialMessage("relacionar"));

                UpdateProgress(92, "📋 Determinando tipos de documento de clientes...");
                // Asignar Account No y método de pago a las facturas
                foreach (var invoice in invoices)
                {
                    // Asignar Account No del cliente
                    if (customerAccountMap.ContainsKey(invoice.CustomerListID))
                    {
                        // A customer missing from the map gets "N/A". That is the value
                        // DetermineDocumentType treats as having no document, type 0.
                        invoice.CustomerAccountNo = customerAccountMap[invoice.CustomerListID];
                    }
                    else
                    {
                        invoice.CustomerAccountNo = "N/A";
                    }

                    // Determinar tipo de documento usando la función completa
                    System.Diagnostics.Debug.WriteLine($"🔄 Determinando tipo de documento para factura {invoice.RefNumber} con Account No '{invoice.CustomerAccountNo}'...");
                    // This must come after CustomerAccountNo is set just above, because the type
                    // is derived only from that string.
                    invoice.Tipo = DetermineDocumentType(invoice.CustomerAccountNo);
                    System.Diagnostics.Debug.WriteLine($"✅ Factura {invoice.RefNumber}: Tipo de documento = {invoice.Tipo} (Account No: '{invoice.CustomerAccountNo}')");

                    // Asignar método de pago
                    if (invoice.PaymentLinks.Count > 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"Procesando método de pago para factura {invoice.RefNumber} con {invoice.PaymentLinks.Count} vínculos");

                        List<string> methodNames = new List<string>();

                        // Inicializar todos los montos por categoría con las NUEVAS keys para FormularioMapeo
                        var paymentAmounts = new Dictionary<string, decimal>();
                        // These six keys must match the category text that
                        // MapPaymentMethodToCategory returns once the code is stripped. Any other
                        // result, including "Sin mapeo configurado", is logged as an error and its
                        // amount is not added to any category.
                        paymentAmounts["Efectivo"] = 0;
                        paymentAmounts["Cheque/Transferencia/Depósito"] = 0;
                        paymentAmounts["Tarjeta Débito/Crédito"] = 0;
                        paymentAmounts["Venta a Crédito"] = 0;
                        paymentAmounts["Bonos o Certificados de Regalo"] = 0;
                        paymentAmounts["Permuta"] = 0;

                        foreach (var link in invoice.PaymentLinks)
                        {
                            // === LOGGING DETALLADO ASIGNACIÓN DE PAGOS ===
                            PaymentMethodLogger.Log($"  🔍 Revisando vínculo: TxnID='{link.PaymentTxnID}', Amount={link.AppliedAmount:C}", LogLevel.Info);

                            // The null check comes before ContainsKey because Dictionary<string,
                            // ...> throws on a null key.
                            if (link.PaymentTxnID != null && paymentMethodMap.ContainsKey(link.PaymentTxnID))
                            {
                                var methodInfo = paymentMethodMap[link.PaymentTxnID];
                                methodNames.Add(methodInfo.Name);

                                PaymentMethodLogger.Log($"    ✅ Método encontrado: {methodInfo.Name} (ID: {methodInfo.ListID})", LogLevel.Info);

                                // Mapear método a categoría usando el método existente
                                PaymentMethodLogger.Log($"    🔄 Mapeando método de pago a categoría...", LogLevel.Info);
                                // Only the category (Item1) is used. The applied amount comes back
                                // unchanged and is added from link.AppliedAmount directly.
                                string mappedCategory = MapPaymentMethodToCategory(methodInfo.ListID, link.AppliedAmount).Item1;

                                if (paymentAmounts.ContainsKey(mappedCategory))
                                {
                                    // Amounts add up per category. For example, two cash payments
                                    // of 100 and 50 leave Efectivo at 150, and PaymentMethod lists
                                    // the method name once.
                                    paymentAmounts[mappedCategory] += link.AppliedAmount;
                                    PaymentMethodLogger.Log($"    ✅ Monto {link.AppliedAmount:C} asignado a '{mappedCategory}'", LogLevel.Info);
                                    PaymentMethodLogger.Log($"    📊 Total en '{mappedCategory}': {paymentAmounts[mappedCategory]:C}", LogLevel.Info);
                                }
                                else
                                {
                                    PaymentMethodLogger.Log($"    ❌ Categoría '{mappedCategory}' no existe en paymentAmounts", LogLevel.Error);
                                    PaymentMethodLogger.Log($"    📋 Categorías disponibles: {string.Join(", ", paymentAmounts.Keys)}", LogLevel.Info);
                                }
                            }
                            else
                            {
                                PaymentMethodLogger.Log($"    ❌ TxnID '{link.PaymentTxnID}' NO encontrado en el mapeo", LogLevel.Warning);
                                PaymentMethodLogger.Log($"    📋 Mapeo disponible: {string.Join(", ", paymentMethodMap.Keys)}", LogLevel.Info);
                            }
                        }

                        // Asignar método principal
                        if (methodNames.Count > 0)
                        {
                            // Names are deduplicated before joining. For example, links resolved
                            // to "Efectivo", "Efectivo" and "Cheque" give "Efectivo, Cheque".
                            invoice.PaymentMethod = string.Join(", ", methodNames.Distinct());
                            System.Diagnostics.Debug.WriteLine($"  ✅ Método asignado: {invoice.PaymentMethod}");

                            // Asignar montos a las NUEVAS columnas específicas
                            invoice.CashAmount = paymentAmounts["Efectivo"];
                            invoice.CheckTransferAmount = paymentAmounts["Cheque/Transferencia/Depósito"];
                            invoice.CardAmount = paymentAmounts["Tarjeta Débito/Crédito"];
                            invoice.GiftVoucherAmount = paymentAmounts["Bonos o Certificados de Regalo"];
                            invoice.BarterAmount = paymentAmounts["Permuta"];

                            // Calcular crédito: Venta a Crédito + Saldo Pendiente
                            decimal totalPaymentAmounts = paymentAmounts.Values.Sum();
                            // Credit is the sum of payments mapped to Venta a Crédito plus any
                            // positive remaining balance. For example, 200 paid on credit with 300
                            // still due gives 500. A zero or negative AmountDue adds nothing.
                            decimal saldoPendiente = invoice.AmountDue > 0 ? invoice.AmountDue : 0;
                            invoice.CreditSaleAmount = paymentAmounts["Venta a Crédito"] + saldoPendiente;

                            // === LOGGING FINAL DE ASIGNACIÓN ===
                            PaymentMethodLogger.Log($"  📊 RESUMEN DE DISTRIBUCIÓN DE PAGOS:", LogLevel.Info);
                            PaymentMethodLogger.Log($"    💰 Efectivo: {invoice.CashAmount:C}", LogLevel.Info);
                            PaymentMethodLogger.Log($"    🏦 Cheque/Transferencia: {invoice.CheckTransferAmount:C}", LogLevel.Info);
                            PaymentMethodLogger.Log($"    💳 Tarjeta: {invoice.CardAmount:C}", LogLevel.Info);
                            PaymentMethodLogger.Log($"    📝 Crédito: {invoice.CreditSaleAmount:C} (incluye saldo pendiente: {saldoPendiente:C})", LogLevel.Info);
                            PaymentMethodLogger.Log($"    🎁 Bonos: {invoice.GiftVoucherAmount:C}", LogLevel.Info);
                            PaymentMethodLogger.Log($"    🔄 Permuta: {invoice.BarterAmount:C}", LogLevel.Info);

                            // Verificar coherencia de mapeo
                            PaymentMethodLogger.Log($"  🔍 VERIFICACIÓN DE MAPEOS:", LogLevel.Info);
                            foreach (var kvp in paymentAmounts)
                            {
                                if (kvp.Value > 0)
                                {
                                    PaymentMethodLogger.Log($"    ✅ '{kvp.Key}': {kvp.Value:C}", LogLevel.Info);
                                }
                            }
                        }
                        else
                        {
                            invoice.PaymentMethod = "Método no especificado";
                            System.Diagnostics.Debug.WriteLine($"  ⚠️ No se pudo asignar método de pago");
                        }

                        System.Diagnostics.Debug.WriteLine($"Método de pago obtenido para factura {invoice.RefNumber}: {invoice.PaymentMethod}");
                    }
                    else
                    {
                        invoice.PaymentMethod = "Sin pagos";
                        System.Diagnostics.Debug.WriteLine($"Factura {invoice.RefNumber}: Sin pagos aplicados - marcando como Venta a Crédito");

                        // Si no tiene pagos, todo el monto es de venta a crédito
                        // Usar AmountDue si está disponible, sino usar TotalAmount
                        invoice.CreditSaleAmount = invoice.AmountDue > 0 ? invoice.AmountDue : invoice.TotalAmount;

                        System.Diagnostics.Debug.WriteLine($"  Monto asignado a Crédito: {invoice.CreditSaleAmount:C}");
                    }
                }

                UpdateProgress(93, "📋 Tipos de documento determinados exitosamente!");
                UpdateProgress(95, "🎨 Actualizando interfaz de usuario...");

                UpdateProgress(89, "🎨 Actualizando interfaz de usuario con datos de facturas...");
                // The grid is filled once with the payment data, then filled again below after
                // template mapping. Mapping changes NCF and TemplateMapping on the same objects,
                // so it must run after parsing, because the parser sets NCF to the RefNumber.
                UpdateInvoicesGrid(invoices);

                UpdateProgress(90, GetJovialMessage("mapeo"));

                // Aplicar mapeo de plantillas
                UpdateProgress(91, GetJovialMessage("mapeo") + " (aplicando a todas las facturas)");
                ApplyTemplateMappingToInvoices(invoices);

                // Actualizar grid con mapeo aplicado
                UpdateProgress(92, "🎨 Actualizando interfaz con mapeo de plantillas...");
                UpdateInvoicesGrid(invoices);
                UpdateProgress(93, "✅ Mapeo de plantillas aplicado exitosamente!");

                // === VALIDACIÓN NCF ===
                UpdateProgress(94, GetJovialMessage("validacion_ncf") + " (generando números de comprobantes)");
                UpdateProgress(95, "✅ Validación de NCF completada exitosamente!");

                // === CONSULTAR DESCUENTOS APLICADOS ===
                UpdateProgress(96, GetJovialMessage("descuentos"));
                System.Diagnostics.Debug.WriteLine($"🔄 Iniciando consulta de DESCUENTOS REALES (no créditos) aplicados a los pagos...");
                // Discounts and retentions are both queried for the same payment ID list. The
                // payment method map is passed along because ApplyDiscountsToInvoices takes it.
                var discountMap = GetDiscountsForPayments(paymentTxnIds);

                UpdateProgress(97, $"🎁 Descuentos consultados: {discountMap.Count} pagos con descuentos reales encontrados.");

                if (discountMap.Count > 0)
                {
                    UpdateProgress(98, "🎁 Aplicando descuentos reales a las facturas...");
                    ApplyDiscountsToInvoices(invoices, discountMap, paymentMethodMap);
                    UpdateProgress(99, "🎁 Descuentos reales aplicados a las facturas.");
                }

                // === CONSULTAR DESCUENTOS DE RETENCIÓN APLICADOS ===
                UpdateProgress(99, GetJovialMessage("retenciones"));
                System.Diagnostics.Debug.WriteLine($"🔄 Iniciando consulta de DESCUENTOS DE RETENCIÓN aplicados a los pagos...");
                var retentionDiscountMap = GetRetentionDiscountsForPayments(paymentTxnIds);

                UpdateProgress(100, $"🔒 Descuentos de retención consultados: {retentionDiscountMap.Count} pagos con retenciones encontrados.");

                if (retentionDiscountMap.Count > 0)
                {
                    UpdateProgress(100, "🔒 Aplicando descuentos de retención a las facturas...");
                    ApplyRetentionDiscountsToInvoices(invoices, retentionDiscountMap);
                    UpdateProgress(100, "🔒 Descuentos de retención aplicados a las facturas.");
                }

                // === DETERMINAR ESTADO DE FACTURAS ===
                UpdateProgress(100, "📊 Determinando estado de las facturas...");
                // Status is set last, after discounts and retentions have been applied. It reads
                // TotalAmount, AmountDue and Memo as they stand at that point.
                DetermineInvoiceStatus(invoices);
                UpdateProgress(100, "📊 Estado de facturas determinado exitosamente.");

                // Calcular estadísticas para mostrar
                int multiCurrencyCount = invoices.Count(i => i.ExchangeRate != 1.0m);
                int invoicesWithRetention = invoices.Count(i => i.RetentionAmount > 0);
                // The two excluded texts are the placeholders that ApplyTemplateMappingToInvoices
                // writes. Only documents whose template supplied a type are counted.
                int invoicesWithMapping = invoices.Count(i => !string.IsNullOrWhiteSpace(i.TemplateMapping) &&
                                                             i.TemplateMapping != "Sin mapeo configurado" &&
                                                             i.TemplateMapping != "Sin plantilla o tipo");

                var finalMessage = GetJovialMessage("finalizacion");
                txtStatus.Text = $"{finalMessage} 🎉 Se encontraron {invoices.Count} facturas con Account No de clientes, métodos de pago y descuentos reales. " +
                                $"💱 {multiCurrencyCount} facturas en moneda extranjera (tasa de cambio aplicada). " +
                                $"🎁 {discountMap.Count} pagos con descuentos reales aplicados. " +
                                $"🔒 {retentionDiscountMap.Count} pagos con descuentos de retención aplicados ({invoicesWithRetention} facturas con retenciones). " +
                                $"🗺️ {invoicesWithMapping} facturas con mapeo de plantillas configurado.";

                UpdateProgress(100, "🎉 ¡Consulta completada exitosamente! Procesando resultados finales...");

                // === FIN LOGGING MÉTODOS DE PAGO ===
                PaymentMethodLogger.LogSessionEnd();

                // The method returns before this runs. After 5 seconds the continuation switches
                // back to the window's dispatcher, writes the same summary again and hides the
                // progress display. It reads the locals captured here, and this method never waits
                // for it.
                Task.Delay(5000).ContinueWith(_ => this.Dispatcher.Invoke(() =>
                {
                    // Actualizar mensaje de éxito con información de descuentos y retenciones
                    txtStatus.Text = $"{finalMessage} 🎉 Se encontraron {invoices.Count} facturas con Account No de clientes, métodos de pago y descuentos reales. " +
                                    $"💱 {multiCurrencyCount} facturas en moneda extranjera (tasa de cambio aplicada). " +
                                    $"🎁 {discountMap.Count} pagos con descuentos reales aplicados. " +
                                    $"🔒 {retentionDiscountMap.Count} pagos con descuentos de retención aplicados ({invoicesWithRetention} facturas con retenciones). " +
                                    $"🗺️ {invoicesWithMapping} facturas con mapeo de plantillas configurado.";

                    HideProgress();
                }));
            }
            catch (Exception ex)
            {
                // Any exception from a step without its own try block lands here, including
                // failures to load the XML, query QuickBooks or apply the mappings. The error is
                // shown in the progress display, the status text and a message box, and the
                // progress display is hidden after 2 seconds the same way as on success.
                UpdateProgress(0, "❌ ¡Ups! Algo salió mal: " + ex.Message);

                txtStatus.Text = $"❌ ¡Ups! Algo salió mal durante la consulta: {ex.Message}";
                MessageBox.Show($"❌ ¡Ups! Algo salió mal consultando facturas: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                // Ocultar progreso con delay
                Task.Delay(2000).ContinueWith(_ => this.Dispatcher.Invoke(() => HideProgress()));
            }
        }

        /// <summary>
        /// One InvoiceInfo per InvoiceRet and CreditMemoRet of the response, in document order.
        /// InvoiceRet has no TotalAmount, so its total is Subtotal plus SalesTaxTotal; the balance is
        /// BalanceRemaining for an invoice and CreditRemaining for a credit memo. The NCF starts as
        /// the RefNumber (ApplyTemplateMappingToInvoices completes it), a credit memo's modified NCF
        /// is its memo, and only ReceivePayment links become payment links.
        /// </summary>
        private List<InvoiceInfo> ParseInvoiceAndCreditMemoQueryRs(string responseXml)
        {
            var invoices = new List<InvoiceInfo>();
            var doc = new XmlDocument();
            doc.LoadXml(responseXml);

            // The union expression matches both element names at any depth and returns them in
            // document order, so invoices and credit memos come out mixed in the order QuickBooks
            // sent them.
            foreach (XmlNode node in doc.SelectNodes("//InvoiceRet | //CreditMemoRet"))
            {
                // T reads the text of a path relative to the current node. D parses that text with
                // the invariant culture and NumberStyles.Number, so "1,234.50" gives 1234.50, and
                // a missing or unparsable value gives 0.
                var scope = new NodeScope { node = node };
                string T(string xpath) => GetNodeText(xpath, ref scope);
                decimal D(string xpath) => decimal.TryParse(T(xpath), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : 0m;

                bool isCreditMemo = node.Name == "CreditMemoRet";
                // An unparsable date becomes DateTime.MinValue. TotalAmount is read only when that
                // element exists, which is the credit memo case. Otherwise the total is the sum,
                // for example Subtotal 1000 and SalesTaxTotal 180 give 1180. A missing, zero or
                // negative ExchangeRate becomes 1.
                var invoice = new InvoiceInfo
                {
                    TxnID = T("TxnID"),
                    RefNumber = T("RefNumber"),
                    NCF = T("RefNumber"),
                    Memo = T("Memo"),
                    ModifiedNCF = isCreditMemo ? T("Memo").Trim() : "",
                    TxnDate = DateTime.TryParse(T("TxnDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : DateTime.MinValue,
                    CustomerFullName = T("CustomerRef/FullName"),
                    CustomerListID = T("CustomerRef/ListID"),
                    TemplateListID = T("TemplateRef/ListID"),
                    TemplateName = T("TemplateRef/FullName"),
                    DocumentType = isCreditMemo ? "CreditMemo" : "Invoice",
                    Subtotal = D("Subtotal"),
                    SalesTaxTotal = D("SalesTaxTotal"),
                    TotalAmount = node.SelectSingleNode("TotalAmount") != null ? D("TotalAmount") : D("Subtotal") + D("SalesTaxTotal"),
                    AmountDue = D(isCreditMemo ? "CreditRemaining" : "BalanceRemaining"),
                    ExchangeRate = D("ExchangeRate") > 0 ? D("ExchangeRate") : 1m,
                    CurrencyCode = T("CurrencyRef/FullName")
                };

                // The predicate keeps only direct-child LinkedTxn elements whose TxnType text is
                // exactly 'ReceivePayment'. Math.Abs makes negative applied amounts positive, so
                // "-500.00" gives 500, and an unparsable amount gives 0.
                foreach (XmlNode link in node.SelectNodes("LinkedTxn[TxnType='ReceivePayment']"))
                {
                    invoice.PaymentLinks.Add(new InvoicePaymentLink
                    {
                        PaymentTxnID = GetNodeValue(link, "TxnID"),
                        AppliedAmount = Math.Abs(decimal.TryParse(GetNodeValue(link, "Amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount) ? amount : 0m)
                    });
                }

                invoice.IncomeAccount = GetIncomeAccountFromFirstLine(node);
                // The out flag records whether the category came from the fallback path, and it is
                // stored alongside the category.
                invoice.Category = GetCategoryFromIncomeAccount(invoice.IncomeAccount, out bool usedFallback);
                invoice.CategoryFromFallback = usedFallback;
                invoices.Add(invoice);
            }

            FileLogger.Info($"Documentos parseados: {invoices.Count} ({invoices.Count(i => i.DocumentType == "CreditMemo")} notas de crédito)");
            return invoices;
        }

        /// <summary>
        /// Tipo de identificación del 607 según el Account No del cliente: 1 RNC (9 dígitos), 2
        /// Cédula (11 dígitos), 3 otro documento (pasaporte). Guiones y espacios no cuentan. Sin
        /// número ("N/A" o vacío) da 0, que la grilla muestra como "Vacío".
        /// </summary>
        private int DetermineDocumentType(string customerAccountNo)
        {
            // Null and surrounding spaces are normalized first, so null, "" and " N/A " all give
            // type 0.
            string value = (customerAccountNo ?? string.Empty).Trim();
            if (value.Length == 0 || value == "N/A") return 0;

            // Only letters and digits are compared, so hyphens, spaces and other punctuation are
            // ignored. For example, "001-1234567-8" has 11 digits and no letters, giving 2.
            // "130-12345-6" has 9 digits, giving 1. "AB123456" or a 10-digit number gives 3.
            int digits = value.Count(char.IsDigit);
            if (digits == value.Count(char.IsLetterOrDigit))
            {
                if (digits == 9) return 1;
                if (digits == 11) return 2;
            }
            return 3;
        }

        /// <summary>
        /// Category of a QuickBooks payment method (by ListID) as saved in TemplateQueryWindow
        /// ("02 - Cheque/Transferencia/Depósito"), without its code: one of the payment amount keys.
        /// An unmapped method gives "Sin mapeo configurado", which is none of them. The amount comes
        /// back beside the category.
        /// </summary>
        private (string Category, decimal Amount) MapPaymentMethodToCategory(string paymentMethodListID, decimal amount)
        {
            // The mapping is null when the ListID is blank, the database manager is missing or the
            // database is not initialized. Each of these ends as "Sin mapeo configurado".
            PaymentMethodMapping mapping = string.IsNullOrWhiteSpace(paymentMethodListID) || databaseManager == null || !databaseManager.IsInitialized
                ? null
                : databaseManager.GetPaymentMethodMappingByListID(paymentMethodListID);
            string category = mapping?.Formato607Category ?? string.Empty;
            // Everything after the first " - " is kept. For example, "02 -
            // Cheque/Transferencia/Depósito" gives "Cheque/Transferencia/Depósito". A value with
            // no separator is returned whole after Trim.
            int separator = category.IndexOf(" - ", StringComparison.Ordinal);
            if (separator >= 0) category = category.Substring(separator + 3);
            return (string.IsNullOrWhiteSpace(category) ? "Sin mapeo configurado" : category.Trim(), amount);
        }

        /// <summary>
        /// Each document takes its template's saved type (Tipo E first, else Tipo 607, e.g. "B01 –
        /// Factura con Valor de Crédito Fiscal") as TemplateMapping, and its NCF becomes that prefix
        /// plus the RefNumber's digits, 8 for a B series and 10 for an E series ("B01" and "123" give
        /// "B0100000123"). A RefNumber that already starts with B or E and a digit is kept as the NCF.
        /// </summary>
        private void ApplyTemplateMappingToInvoices(List<InvoiceInfo> invoices)
        {
            // Templates are indexed by ListID. If the database returns the same ListID twice, the
            // later template replaces the earlier one.
            var templates = new Dictionary<string, TemplateInfo>();
            if (databaseManager != null && databaseManager.IsInitialized)
            {
                foreach (var template in databaseManager.LoadAllTemplates()) templates[template.ListID] = template;
            }

            foreach (var invoice in invoices)
            {
                if (string.IsNullOrWhiteSpace(invoice.TemplateListID))
                {
                    invoice.TemplateMapping = "Sin plantilla o tipo";
                    continue;
                }

                templates.TryGetValue(invoice.TemplateListID, out TemplateInfo mapped);
                // A blank Tipo E falls back to Tipo 607. An unknown template leaves mapped null,
                // so tipo is null and the document takes the "Sin mapeo configurado" branch, which
                // means mapped is never null below it.
                string tipo = !string.IsNullOrWhiteSpace(mapped?.TipoComprobanteE) ? mapped.TipoComprobanteE : mapped?.TipoComprobante607;
                // The minimum length of three guarantees that the Substring(0, 3) below cannot
                // throw.
                if (string.IsNullOrWhiteSpace(tipo) || tipo.Trim().Length < 3)
                {
                    invoice.TemplateMapping = "Sin mapeo configurado";
                    continue;
                }

                invoice.TemplateType = mapped.Type;
                invoice.TemplateMapping = tipo;
                // The prefix is the first three characters uppercased, so "e31 – ..." gives "E31".
                // Its first letter picks the padding width.
                string prefix = tipo.Trim().Substring(0, 3).ToUpperInvariant();
                string reference = (invoice.RefNumber ?? string.Empty).Trim().ToUpperInvariant();
                // Every digit in the RefNumber is collected, even when letters separate them. For
                // example, "FAC-12-3" gives "123", which becomes "B0100000123" with a B01 type.
                string digits = new string(reference.Where(char.IsDigit).ToArray());
                bool isNcf = reference.Length > 1 && (reference[0] == 'B' || reference[0] == 'E') && char.IsDigit(reference[1]);
                // A RefNumber with no digits, or one that already looks like an NCF, leaves NCF as
                // the parser set it, which is the RefNumber itself.
                if (!isNcf && digits.Length > 0)
                {
                    // PadLeft only adds zeros. A reference with more digits than the width keeps
                    // all its digits, so the NCF can be longer than 11 or 13 characters.
                    invoice.NCF = prefix + digits.PadLeft(prefix[0] == 'E' ? 10 : 8, '0');
                }
            }
        }

        /// <summary>
        /// A voided document (QuickBooks zeroes it and starts its memo with "VOID") is "Anulada";
        /// otherwise the balance decides: none left is "Pagada" ("Aplicada" for a credit memo), part
        /// of the total is "Parcial", and the whole total is "Pendiente".
        /// </summary>
        private void DetermineInvoiceStatus(List<InvoiceInfo> invoices)
        {
            foreach (var invoice in invoices)
            {
                // The void test comes first because a voided document's zero total and zero
                // balance would otherwise make it Pagada. Example: total 1000 with 0 due is Pagada
                // or Aplicada, 400 due is Parcial, and 1000 due is Pendiente. A balance above the
                // total is also Pendiente.
                if (invoice.TotalAmount == 0 && (invoice.Memo ?? string.Empty).StartsWith("VOID", StringComparison.OrdinalIgnoreCase))
                    invoice.Status = "Anulada";
                else if (invoice.AmountDue <= 0)
                    invoice.Status = DatabaseManager.EsNotaCredito607(invoice) ? "Aplicada" : "Pagada";
                else if (invoice.AmountDue < invoice.TotalAmount)
                    invoice.Status = "Parcial";
                else
                    invoice.Status = "Pendiente";
            }
        }
    }
}
