/*
 * Finds the income account of a QuickBooks invoice or credit memo from its first detail line and
 * maps that account to a fiscal income category kept in the local Accounts table. The account
 * lookup tries the line's own AccountRef, then the line item's account through an ItemQueryRq,
 * and, when a batch result carries no lines, re-queries the single transaction by TxnID with line
 * items included. Failures return an empty string instead of throwing, so an account result can be
 * passed straight to GetCategoryFromIncomeAccount, which reports through its out flag whether the
 * category came from the stored column or from a type-based or fixed default. The rest fills the
 * invoice grid, keeps the "view" button in step with the selection, and opens the selected
 * transaction in QuickBooks with a TxnDisplayModRq. All methods share the window's qbManager,
 * databaseManager, invoicesList and controls, and every qbXML request takes its version header
 * from GetDetectedQBXMLVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Diagnostics;
using FENTAZO_Desktop.QBSDK;
using MessageBox = System.Windows.MessageBox;

namespace FENTAZO_Desktop
{
    public partial class InvoiceQueryWindow : Window
    {
        /// <summary>
        /// Extrae la cuenta de ingreso contable de solo la PRIMERA línea de una factura o nota de crédito.
        /// Prioridad 1: AccountRef.FullName de la primera línea.
        /// Prioridad 2: via ItemRef.ListID de la primera línea (se consulta IncomeAccountRef del Item).
        /// </summary>
        private string GetIncomeAccountFromFirstLine(XmlNode documentNode)
        {
            // Every exception, whether from XPath or from the nested QuickBooks calls, becomes an
            // empty string, so callers only ever see "no account" and never an error.
            try
            {
                Debug.WriteLine("=== DIAGNÓSTICO GetIncomeAccountFromFirstLine ===");

                // Seleccionar solo la PRIMERA línea: InvoiceLineRet o CreditMemoLineRet
                XmlNodeList firstLineNodes = documentNode.SelectNodes(".//InvoiceLineRet | .//CreditMemoLineRet");
                // The union XPath searches all descendants and returns both line kinds in document
                // order, so index 0 is the first line whichever kind it is. A batch response
                // fetched without line items yields zero nodes here, which sends control to the
                // single-transaction query below.
                if (firstLineNodes == null || firstLineNodes.Count == 0)
                {
                    Debug.WriteLine("❌ No se encontraron líneas InvoiceLineRet ni CreditMemoLineRet en el documento");
                    
                    // ESTRATEGIA ALTERNATIVA: Si no hay líneas en la consulta por lotes,
                    // intentar obtener el documento completo con TxnID
                    Debug.WriteLine("🔄 Intentando consulta individual para obtener líneas de detalle...");
                    // TxnID is read only as a direct child of the document node; the node's own
                    // element name (for example "InvoiceRet") then picks which request is built,
                    // and any other name makes the callee return empty.
                    string txnId = documentNode.SelectSingleNode("TxnID")?.InnerText;
                    if (!string.IsNullOrWhiteSpace(txnId))
                    {
                        Debug.WriteLine("🔄 Consultando documento individual con TxnID: " + txnId);
                        // The result of the single-transaction query is returned as is, empty
                        // included; there is no further fallback after it.
                        return GetIncomeAccountFromIndividualQuery(txnId, documentNode.Name);
                    }
                    
                    Debug.WriteLine("❌ No se pudo obtener TxnID para consulta individual");
                    Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                    // An empty result makes GetCategoryFromIncomeAccount take its empty-account
                    // branch, which returns an empty category with the fallback flag set.
                    return string.Empty;
                }

                Debug.WriteLine($"✅ Se encontraron {firstLineNodes.Count} líneas en el documento");

                // SIEMPRE procesar la PRIMERA línea (índice 0)
                XmlNode firstLine = firstLineNodes[0];
                Debug.WriteLine($"🔄 Procesando la PRIMERA línea (índice 0)");

                // DIAGNÓSTICO ADICIONAL: Mostrar todas las líneas para debugging
                Debug.WriteLine("📋 ANÁLISIS DE TODAS LAS LÍNEAS:");
                // This loop only writes every line's account, item and ListID to the debug output;
                // it does not change the result, which always comes from index 0.
                for (int i = 0; i < firstLineNodes.Count; i++)
                {
                    XmlNode lineNode = firstLineNodes[i];
                    // The "Sin cuenta" style placeholders exist only for the log text and are
                    // never returned.
                    string lineAccount = lineNode.SelectSingleNode(".//AccountRef/FullName")?.InnerText ?? "Sin cuenta";
                    string lineItem = lineNode.SelectSingleNode(".//ItemRef/FullName")?.InnerText ?? "Sin item";
                    string lineItemId = lineNode.SelectSingleNode(".//ItemRef/ListID")?.InnerText ?? "Sin ListID";
                    Debug.WriteLine($"  📄 Línea {i}: Account='{lineAccount}', Item='{lineItem}', ItemListID='{lineItemId}'");
                }

                // Prioridad 1: AccountRef directamente en InvoiceLineRet / CreditMemoLineRet (línea 1)
                XmlNode accountNode = firstLine.SelectSingleNode(".//AccountRef/FullName");
                // A FullName that is missing or only whitespace counts as absent. Example: a first
                // line with AccountRef FullName "Ingresos:Ventas" returns that full hierarchical
                // name; reducing it to the last segment happens later, in
                // GetCategoryFromIncomeAccount.
                if (accountNode != null && !string.IsNullOrWhiteSpace(accountNode.InnerText))
                {
                    Debug.WriteLine($"✅ Cuenta de ingreso encontrada directamente en la PRIMERA línea: '{accountNode.InnerText}'");
                    Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                    return accountNode.InnerText;
                }

                Debug.WriteLine("❌ No se encontró AccountRef/FullName en la primera línea");

                // Prioridad 2: via ItemRef.ListID de la línea 1 → consultar IncomeAccountRef del Item
                XmlNode itemListIdNode = firstLine.SelectSingleNode(".//ItemRef/ListID");
                // Once an ItemRef ListID is present, the item lookup's answer is returned even
                // when it is empty; later lines are not tried.
                if (itemListIdNode != null && !string.IsNullOrWhiteSpace(itemListIdNode.InnerText))
                {
                    string itemListId = itemListIdNode.InnerText;
                    Debug.WriteLine($"🔄 Buscando cuenta de ingreso para Item ListID de la PRIMERA línea: '{itemListId}'");
                    // This costs one extra round trip to QuickBooks per document whose first line
                    // has no direct account.
                    string incomeAccount = GetIncomeAccountFromItem(itemListId);
                    Debug.WriteLine($"🔄 Resultado de GetIncomeAccountFromItem: '{incomeAccount}'");
                    Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                    return incomeAccount;
                }

                Debug.WriteLine("❌ No se encontró ItemRef/ListID en la primera línea");
                Debug.WriteLine("❌ No se pudo determinar la cuenta de ingreso de la primera línea");
                Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                // Reached when the first line has neither an AccountRef nor an ItemRef, even if
                // later lines carry accounts.
                return string.Empty;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ ERROR en GetIncomeAccountFromFirstLine: {ex.Message}");
                Debug.WriteLine($"❌ StackTrace: {ex.StackTrace}");
                Debug.WriteLine("=== FIN DIAGNÓSTICO CON ERROR ===");
                return string.Empty;
            }
        }

        /// <summary>
        /// Obtiene la categoría de ingreso usando el nombre corto de la cuenta.
        /// Busca la categoría usando solo la parte final del nombre de la cuenta (sin la jerarquía).
        /// </summary>
        private string GetCategoryFromIncomeAccount(string incomeAccount, out bool usedFallback)
        {
            // The out parameter must be set on every path, so it starts false and each exit
            // overrides it. It is true on every path except the one where a stored, non-empty
            // Category row is found.
            usedFallback = false; // Inicializar como no usado fallback
            try
            {
                Debug.WriteLine("=== DIAGNÓSTICO GetCategoryFromIncomeAccount ===");
                Debug.WriteLine($"Parámetro incomeAccount recibido: '{incomeAccount}'");
                
                // Without an initialized database the result is an empty category, not the fixed
                // default, so callers can tell "no database" apart from "account not mapped".
                if (databaseManager == null || !databaseManager.IsInitialized)
                {
                    Debug.WriteLine("❌ ERROR: DatabaseManager no disponible para obtener categoría");
                    usedFallback = true;
                    return string.Empty;
                }

                Debug.WriteLine("✅ DatabaseManager está disponible e inicializado");

                // An empty account, as returned by the lookups above on failure, also yields an
                // empty category rather than the default one.
                if (string.IsNullOrWhiteSpace(incomeAccount))
                {
                    Debug.WriteLine("❌ ERROR: incomeAccount está vacío o es null");
                    usedFallback = true;
                    return string.Empty;
                }

                Debug.WriteLine("✅ incomeAccount tiene valor válido");

                // Extraer solo el nombre corto de la cuenta (última parte después de ":")
                // Ejemplo: "Ingresos gravados:Gravadas Locales Contr. Format 2 N.Cr. (USD)" 
                // -> "Gravadas Locales Contr. Format 2 N.Cr. (USD)"
                string accountNameFinal = incomeAccount;
                // Split(':').Last() keeps the text after the final colon and trims only that part.
                // Example: "Ingresos gravados:Ventas Locales " becomes "Ventas Locales"; a name
                // with no colon is used untrimmed. The match below is exact equality, so
                // Accounts.Name must hold these short names.
                if (incomeAccount.Contains(':'))
                {
                    accountNameFinal = incomeAccount.Split(':').Last().Trim();
                    Debug.WriteLine($"🔄 Cuenta original: '{incomeAccount}' -> Nombre final extraído: '{accountNameFinal}'");
                }
                else
                {
                    Debug.WriteLine($"🔄 Cuenta no contiene ':', usando nombre completo: '{accountNameFinal}'");
                }

                // Rows with NULL or empty Category are excluded, so any row returned carries a
                // usable category. The single ? placeholder is bound from the parameters array by
                // position.
                string query = "SELECT Category FROM Accounts WHERE Name = ? AND Category IS NOT NULL AND Category != ''";
                object[] parameters = { accountNameFinal };

                Debug.WriteLine($"🔍 Ejecutando SQL: {query}");
                Debug.WriteLine($"🔍 Parámetro: accountName = '{accountNameFinal}'");

                var dataTable = databaseManager.ExecuteQuery(query, parameters);

                if (dataTable != null)
                {
                    Debug.WriteLine($"✅ Consulta ejecutada exitosamente");
                    Debug.WriteLine($"📊 Filas retornadas: {dataTable.Rows.Count}");
                    
                    // When several accounts share the short name, the first row returned is used;
                    // the query imposes no order.
                    if (dataTable.Rows.Count > 0)
                    {
                        // The null checks guard only against a null reference; the WHERE clause
                        // already keeps NULL categories out of this result.
                        string category = dataTable.Rows[0]["Category"]?.ToString() ?? string.Empty;
                        Debug.WriteLine($"✅ Categoría encontrada para cuenta '{accountNameFinal}' (original: '{incomeAccount}'): '{category}'");
                        
                        // Verificar si hay algún problema con el valor de la categoría
                        var rawCategoryValue = dataTable.Rows[0]["Category"];
                        Debug.WriteLine($"🔍 Valor raw de Category: '{rawCategoryValue}' (tipo: {rawCategoryValue?.GetType()?.Name ?? "null"})");
                        
                        usedFallback = false; // Se encontró en la base de datos
                        return category;
                    }
                    else
                    {
                        // Everything in this branch only writes diagnostics; no category is
                        // returned or stored here, and control continues to the fallback section
                        // below.
                        Debug.WriteLine($"❌ No se encontraron filas para la cuenta: '{accountNameFinal}'");
                        
                        // DIAGNÓSTICO ADICIONAL: Verificar si la cuenta existe sin filtros
                        string diagnosticQuery = "SELECT Name, Category, AccountType FROM Accounts WHERE Name = ?";
                        // A second lookup by the same name, without the category filter, tells
                        // whether the account exists at all.
                        var diagnosticData = databaseManager.ExecuteQuery(diagnosticQuery, new object[] { accountNameFinal });
                        if (diagnosticData != null && diagnosticData.Rows.Count > 0)
                        {
                            var row = diagnosticData.Rows[0];
                            string name = row["Name"]?.ToString() ?? "";
                            // "NULL" is a log placeholder; the following check treats both blank
                            // text and that placeholder as a missing category.
                            string cat = row["Category"]?.ToString() ?? "NULL";
                            string accountType = row["AccountType"]?.ToString() ?? "NULL";
                            Debug.WriteLine($"🔍 Cuenta existe: '{name}', AccountType: '{accountType}', Category: '{cat}'");
                            
                            // SUGERENCIA: Si la cuenta existe pero no tiene categoría, sugerir actualización
                            if (string.IsNullOrWhiteSpace(cat) || cat == "NULL")
                            {
                                // The suggested category is only written to the log; the value
                                // actually returned is decided in the fallback section, which
                                // repeats the same type mapping.
                                Debug.WriteLine($"🔄 Cuenta sin categoría, intentando asignar categoría por defecto...");
                                string suggestedCategory = DetermineDefaultCategoryFromAccountType(accountType);
                                if (!string.IsNullOrWhiteSpace(suggestedCategory))
                                {
                                    Debug.WriteLine($"💡 Categoría sugerida por tipo de cuenta: '{suggestedCategory}'");
                                }
                            }
                        }
                        else
                        {
                            Debug.WriteLine($"🔍 Cuenta '{accountNameFinal}' no existe en la tabla Accounts");
                            
                            // ADICIONAL: Buscar en todas las cuentas para ver qué hay disponible
                            string allAccountsQuery = "SELECT Name, AccountType, Category FROM Accounts LIMIT 10";
                            // Lists up to ten rows of the table to the log so a name mismatch can
                            // be spotted by eye.
                            var allAccounts = databaseManager.ExecuteQuery(allAccountsQuery, Array.Empty<object>());
                            if (allAccounts != null && allAccounts.Rows.Count > 0)
                            {
                                Debug.WriteLine("📋 Primeras 10 cuentas en la BD:");
                                foreach (System.Data.DataRow row in allAccounts.Rows)
                                {
                                    string name = row["Name"]?.ToString() ?? "";
                                    string type = row["AccountType"]?.ToString() ?? "";
                                    string cat = row["Category"]?.ToString() ?? "";
                                    Debug.WriteLine($"  - '{name}' (Tipo: {type}, Categoría: '{cat}')");
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A null table also falls through to the fallback section rather than
                    // returning early.
                    Debug.WriteLine("❌ ERROR: dataTable es null");
                }

                // Reached whenever no stored category was found, whether because the table was
                // null or because no matching row existed.
                Debug.WriteLine($"🔄 Implementando lógica de fallback para cuenta: '{accountNameFinal}'");
                
                // ESTRATEGIA DE FALLBACK: Si no se encuentra la categoría, intentar determinar por el tipo de cuenta
                string accountTypeQuery = "SELECT AccountType FROM Accounts WHERE Name = ?";
                // A third lookup by name reads only the account type. If the account is missing
                // entirely, this step is skipped and the fixed default below applies.
                var accountTypeData = databaseManager.ExecuteQuery(accountTypeQuery, new object[] { accountNameFinal });
                if (accountTypeData != null && accountTypeData.Rows.Count > 0)
                {
                    string accountType = accountTypeData.Rows[0]["AccountType"]?.ToString() ?? "";
                    Debug.WriteLine($"🔍 AccountType encontrado: '{accountType}'");
                    
                    // Mapear tipos de cuenta comunes a categorías
                    string fallbackCategory = DetermineDefaultCategoryFromAccountType(accountType);
                    // Types the mapper cannot place (it returns empty for them, for example a bank
                    // type) also end at the fixed default.
                    if (!string.IsNullOrWhiteSpace(fallbackCategory))
                    {
                        Debug.WriteLine($"✅ Categoría de fallback asignada: '{fallbackCategory}'");
                        Debug.WriteLine("=== FIN DIAGNÓSTICO CON FALLBACK ===");
                        usedFallback = true;
                        return fallbackCategory;
                    }
                }

                // ÚLTIMO RECURSO: Usar categoría por defecto más común
                Debug.WriteLine($"🔄 Usando categoría por defecto más común");
                // Last resort: every remaining path returns the operations category with the flag
                // set, including accounts absent from the table. Example: an account typed
                // "Interest Income" with no category returns "02 - Ingresos Financieros" from the
                // block above and never reaches this point.
                string defaultCategory = "01 - Ingresos por Operaciones (No Financieros)";
                Debug.WriteLine($"✅ Categoría por defecto asignada: '{defaultCategory}'");
                Debug.WriteLine("=== FIN DIAGNÓSTICO CON DEFAULTS ===");
                usedFallback = true;
                return defaultCategory;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ ERROR en GetCategoryFromIncomeAccount para cuenta '{incomeAccount}': {ex.Message}");
                Debug.WriteLine($"❌ StackTrace: {ex.StackTrace}");
                Debug.WriteLine("=== FIN DIAGNÓSTICO CON ERROR ===");
                // On an exception the result is empty with the flag set, the same as the
                // missing-database case.
                usedFallback = true;
                return string.Empty;
            }
        }

        /// <summary>
        /// Determina la categoría por defecto basada en el tipo de cuenta de QuickBooks
        /// </summary>
        private string DetermineDefaultCategoryFromAccountType(string accountType)
        {
            // A null or blank type maps to an empty string, which every caller reads as "no
            // mapping".
            if (string.IsNullOrWhiteSpace(accountType)) return string.Empty;

            // Mapear tipos de cuenta de QuickBooks a categorías fiscales de ingreso
            switch (accountType.ToLower())
            {
                // Labels are lowercase and the switch value is lowercased, so "Income" and
                // "INCOME" both match. Surrounding spaces are not trimmed, so " Income" misses
                // these labels and is caught by the Contains test in the default branch.
                case "income":
                case "service income":
                case "product income":
                case "other income":
                    return "01 - Ingresos por Operaciones (No Financieros)"; // Más común

                case "interest income":
                    return "02 - Ingresos Financieros";

                case "rental income":
                    return "04 - Ingresos por Arrendamientos";

                // Gains or losses on asset sales and depreciation share the depreciable-asset
                // category.
                case "gain/loss on sale of assets":
                case "depreciation":
                    return "05 - Ingresos por Venta de Activo Depreciable";

                // Example: "OtherIncome" becomes "otherincome", matches no label, but contains
                // "income", so it maps to the operations category.
                default:
                    // Si el tipo contiene "income", usar ingresos por operaciones
                    if (accountType.ToLower().Contains("income"))
                        return "01 - Ingresos por Operaciones (No Financieros)";
                    
                    // Any type without "income" and not listed above, such as an expense type,
                    // stays unmapped.
                    return string.Empty; // No se puede determinar
            }
        }

        /// <summary>
        /// Actualiza las cuentas que no tienen categoría asignada usando tipos de cuenta
        /// </summary>
        private void UpdateMissingCategoriesInDatabase()
        {
            // Exceptions are only logged; the caller is never told whether any row was changed.
            try
            {
                Debug.WriteLine("🔄 Actualizando categorías faltantes en la base de datos...");
                
                if (databaseManager == null || !databaseManager.IsInitialized)
                {
                    Debug.WriteLine("❌ DatabaseManager no disponible para actualizar categorías");
                    return;
                }

                // Buscar cuentas de ingreso sin categoría
                string query = "SELECT ListID, Name, AccountType FROM Accounts WHERE (Category IS NULL OR Category = '') AND AccountType LIKE '%income%'";
                // Only income-like accounts with no category are selected; each selected type is
                // mapped in turn, and any type whose lowercase form contains "income" gets a
                // non-empty category from the mapper's default branch.
                var dataTable = databaseManager.ExecuteQuery(query, Array.Empty<object>());

                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    Debug.WriteLine($"📊 Encontradas {dataTable.Rows.Count} cuentas de ingreso sin categoría");

                    int updatedCount = 0;
                    foreach (System.Data.DataRow row in dataTable.Rows)
                    {
                        string listId = row["ListID"]?.ToString() ?? "";
                        string name = row["Name"]?.ToString() ?? "";
                        string accountType = row["AccountType"]?.ToString() ?? "";

                        string defaultCategory = DetermineDefaultCategoryFromAccountType(accountType);
                        // Rows whose type maps to nothing are skipped and keep their empty
                        // category.
                        if (!string.IsNullOrWhiteSpace(defaultCategory))
                        {
                            // Actualizar la categoría en la base de datos
                            string updateQuery = "UPDATE Accounts SET Category = ?, UpdatedAt = CURRENT_TIMESTAMP WHERE ListID = ?";
                            // Parameters bind by position: category first, then ListID. Keying on
                            // ListID rather than Name updates each account separately even when
                            // names repeat.
                            object[] updateParams = { defaultCategory, listId };
                            
                            // Each update runs on its own; if one throws, the rows already updated
                            // stay updated and the loop stops in the catch.
                            databaseManager.ExecuteNonQuery(updateQuery, updateParams);
                            // The count grows per call made; the return value of ExecuteNonQuery
                            // is not read.
                            updatedCount++;
                            Debug.WriteLine($"✅ Categoría actualizada para '{name}': '{defaultCategory}'");
                        }
                    }

                    Debug.WriteLine($"🎉 Actualización completada: {updatedCount} cuentas actualizadas");
                }
                else
                {
                    Debug.WriteLine("✅ No se encontraron cuentas de ingreso sin categoría");
                }
            }
            catch (Exception ex)
            {
                // The error is only written to the debug output.
                Debug.WriteLine($"❌ Error actualizando categorías: {ex.Message}");
            }
        }

        /// <summary>
        /// Obtiene la cuenta de ingreso de una consulta individual de documento
        /// cuando la consulta por lotes no devuelve las líneas de detalle
        /// </summary>
        private string GetIncomeAccountFromIndividualQuery(string txnId, string documentType)
        {
            try
            {
                Debug.WriteLine("=== DIAGNÓSTICO GetIncomeAccountFromIndividualQuery ===");
                Debug.WriteLine($"Parámetros: txnId='{txnId}', documentType='{documentType}'");

                // Construir consulta individual para el tipo de documento
                string queryRq;
                // documentType is the XML element name of the batch node and is compared exactly
                // and case-sensitively with "InvoiceRet" and "CreditMemoRet".
                if (documentType == "InvoiceRet")
                {
                    queryRq = BuildIndividualInvoiceQueryRq(txnId);
                }
                else if (documentType == "CreditMemoRet")
                {
                    queryRq = BuildIndividualCreditMemoQueryRq(txnId);
                }
                else
                {
                    Debug.WriteLine($"❌ Tipo de documento no soportado: {documentType}");
                    return string.Empty;
                }

                Debug.WriteLine($"🔍 XML de consulta individual: {queryRq}");

                // Ejecutar consulta individual
                string response = qbManager.ProcessRequest(queryRq);
                // The null-conditional keeps this log line from throwing when the response is
                // null; the check below then returns empty.
                Debug.WriteLine($"✅ Respuesta recibida, longitud: {response?.Length ?? 0}");

                // An empty or whitespace response returns empty before any parsing.
                if (string.IsNullOrWhiteSpace(response))
                {
                    Debug.WriteLine("❌ ERROR: Respuesta XML vacía o null");
                    return string.Empty;
                }

                // Parsear la respuesta
                XmlDocument doc = new XmlDocument();
                // Malformed XML makes LoadXml throw, which the catch turns into an empty result.
                doc.LoadXml(response);

                // Buscar líneas de detalle
                XmlNodeList lineNodes = doc.SelectNodes("//InvoiceLineRet | //CreditMemoLineRet");
                // The absolute "//" search spans the whole response; because the request filtered
                // on one TxnID, the first line in document order belongs to that transaction.
                if (lineNodes != null && lineNodes.Count > 0)
                {
                    Debug.WriteLine($"✅ Se encontraron {lineNodes.Count} líneas en la consulta individual");
                    
                    XmlNode firstLine = lineNodes[0];
                    
                    // Prioridad 1: AccountRef directamente
                    XmlNode accountNode = firstLine.SelectSingleNode(".//AccountRef/FullName");
                    // The same two priorities as GetIncomeAccountFromFirstLine, direct account
                    // first and then the item account, so the two methods give matching answers
                    // for the same line.
                    if (accountNode != null && !string.IsNullOrWhiteSpace(accountNode.InnerText))
                    {
                        Debug.WriteLine($"✅ Cuenta encontrada en consulta individual: '{accountNode.InnerText}'");
                        return accountNode.InnerText;
                    }

                    // Prioridad 2: Via ItemRef
                    XmlNode itemListIdNode = firstLine.SelectSingleNode(".//ItemRef/ListID");
                    if (itemListIdNode != null && !string.IsNullOrWhiteSpace(itemListIdNode.InnerText))
                    {
                        string itemListId = itemListIdNode.InnerText;
                        Debug.WriteLine($"🔄 Obteniendo cuenta del item: {itemListId}");
                        // As in the batch path, the item lookup's result is final even when empty.
                        return GetIncomeAccountFromItem(itemListId);
                    }
                }
                else
                {
                    Debug.WriteLine("❌ No se encontraron líneas en la consulta individual");
                }

                Debug.WriteLine("❌ No se pudo obtener cuenta de ingreso de la consulta individual");
                return string.Empty;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ ERROR en GetIncomeAccountFromIndividualQuery: {ex.Message}");
                // Errors here, including failures inside ProcessRequest, collapse to an empty
                // account.
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a complete qbXML message: XML prolog, qbxml version processing instruction,
        /// stopOnError, and an InvoiceQueryRq filtered on one TxnID.
        /// </summary>
        private string BuildIndividualInvoiceQueryRq(string txnId)
        {
            string qbxmlVersion = GetDetectedQBXMLVersion();

            StringBuilder qbXmlRequestBuilder = new StringBuilder();
            qbXmlRequestBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // The version header comes from the detected version, so this request matches the
            // others built in this class.
            qbXmlRequestBuilder.Append("<?qbxml version=\"" + qbxmlVersion + "\"?>");
            qbXmlRequestBuilder.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\">");
            qbXmlRequestBuilder.Append("<InvoiceQueryRq>");
            qbXmlRequestBuilder.Append("<TxnID>" + txnId + "</TxnID>");
            // Asking for line items is what makes InvoiceLineRet nodes appear, which the batch
            // response lacked.
            qbXmlRequestBuilder.Append("<IncludeLineItems>true</IncludeLineItems>");
            qbXmlRequestBuilder.Append("</InvoiceQueryRq>");
            qbXmlRequestBuilder.Append("</QBXMLMsgsRq></QBXML>");

            return qbXmlRequestBuilder.ToString();
        }

        /// <summary>
        /// Same shape as the invoice builder, with CreditMemoQueryRq so the response holds
        /// CreditMemoLineRet nodes.
        /// </summary>
        private string BuildIndividualCreditMemoQueryRq(string txnId)
        {
            string qbxmlVersion = GetDetectedQBXMLVersion();

            StringBuilder qbXmlRequestBuilder = new StringBuilder();
            qbXmlRequestBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            qbXmlRequestBuilder.Append("<?qbxml version=\"" + qbxmlVersion + "\"?>");
            qbXmlRequestBuilder.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\">");
            qbXmlRequestBuilder.Append("<CreditMemoQueryRq>");
            qbXmlRequestBuilder.Append("<TxnID>" + txnId + "</TxnID>");
            qbXmlRequestBuilder.Append("<IncludeLineItems>true</IncludeLineItems>");
            qbXmlRequestBuilder.Append("</CreditMemoQueryRq>");
            qbXmlRequestBuilder.Append("</QBXMLMsgsRq></QBXML>");

            return qbXmlRequestBuilder.ToString();
        }

        /// <summary>
        /// Obtiene la cuenta de ingreso (SalesAccountRef/IncomeAccountRef) consultando el Item por su ListID.
        /// </summary>
        private string GetIncomeAccountFromItem(string itemListID)
        {
            // Any failure, whether building, sending or parsing, ends in the catch with an empty
            // account.
            try
            {
                Debug.WriteLine("=== DIAGNÓSTICO GetIncomeAccountFromItem ===");
                Debug.WriteLine($"Parámetro itemListID recibido: '{itemListID}'");

                // Construir un qbXML simple para consultar el Item por ListID.
                string itemQueryRq = BuildItemQueryRq(itemListID);
                Debug.WriteLine($"🔍 XML de consulta de Item: {itemQueryRq}");

                // Ejecutar la consulta de Item contra QuickBooks.
                string itemResponse = qbManager.ProcessRequest(itemQueryRq);
                // Logs the length only; the null-conditional covers a null response.
                Debug.WriteLine($"✅ Respuesta de consulta de Item recibida, longitud: {itemResponse?.Length ?? 0}");

                if (string.IsNullOrWhiteSpace(itemResponse))
                {
                    Debug.WriteLine("❌ ERROR: Respuesta XML vacía o null");
                    Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                    return string.Empty;
                }

                // Parsear la respuesta y buscar la cuenta de Ingreso (IncomeAccountRef) en las posiciones conocidas.
                XmlDocument doc = new XmlDocument();
                // LoadXml throws on malformed text, which sends control to the catch.
                doc.LoadXml(itemResponse);
                Debug.WriteLine("✅ XML parseado exitosamente");

                // Buscar IncomeAccountRef/FullName (posición primaria)
                Debug.WriteLine("🔍 Buscando cuenta de ingreso en IncomeAccountRef/FullName...");
                // Three locations are tried in a fixed order and the first non-blank FullName
                // wins. Because each XPath starts with "//", an IncomeAccountRef nested under any
                // element is already found at this first step, and the first match in document
                // order is used.
                XmlNode incomeAccountNode = doc.SelectSingleNode("//IncomeAccountRef/FullName");
                if (incomeAccountNode != null && !string.IsNullOrWhiteSpace(incomeAccountNode.InnerText))
                {
                    Debug.WriteLine($"✅ Cuenta de ingreso encontrada para Item {itemListID} en IncomeAccountRef: '{incomeAccountNode.InnerText}'");
                    Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                    return incomeAccountNode.InnerText;
                }

                Debug.WriteLine($"❌ No se encontró IncomeAccountRef/FullName para Item {itemListID}");

                // Buscar SalesOrPurchase/AccountRef/FullName (posición secundaria)
                Debug.WriteLine("🔍 Buscando cuenta de ingreso en SalesOrPurchase/AccountRef/FullName...");
                // Second location, tried only when no IncomeAccountRef FullName was found.
                incomeAccountNode = doc.SelectSingleNode("//SalesOrPurchase/AccountRef/FullName");
                if (incomeAccountNode != null && !string.IsNullOrWhiteSpace(incomeAccountNode.InnerText))
                {
                    Debug.WriteLine($"✅ Cuenta de ingreso encontrada para Item {itemListID} en SalesOrPurchase/AccountRef: '{incomeAccountNode.InnerText}'");
                    Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                    return incomeAccountNode.InnerText;
                }

                Debug.WriteLine($"❌ No se encontró SalesOrPurchase/AccountRef/FullName para Item {itemListID}");

                // Buscar SalesAndPurchase/SalesAccountRef/FullName (posición terciaria)
                Debug.WriteLine("🔍 Buscando cuenta de ingreso en SalesAndPurchase/SalesAccountRef/FullName...");
                // Third and last location; if this one is also blank the response structure is
                // logged.
                incomeAccountNode = doc.SelectSingleNode("//SalesAndPurchase/SalesAccountRef/FullName");
                if (incomeAccountNode != null && !string.IsNullOrWhiteSpace(incomeAccountNode.InnerText))
                {
                    Debug.WriteLine($"✅ Cuenta de ingreso encontrada para Item {itemListID} en SalesAndPurchase/SalesAccountRef: '{incomeAccountNode.InnerText}'");
                    Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                    return incomeAccountNode.InnerText;
                }

                Debug.WriteLine($"❌ No se encontró SalesAndPurchase/SalesAccountRef/FullName para Item {itemListID}");

                // Debug adicional: mostrar estructura del XML de respuesta
                Debug.WriteLine("🔍 Estructura del XML de respuesta para debugging:");
                // Walks the root, its children and the message children below QBXMLMsgsRs, logging
                // element names only, to show which item kind came back.
                XmlElement root = doc.DocumentElement;
                if (root != null)
                {
                    Debug.WriteLine($"  📄 Nodo raíz: {root.Name}");
                    foreach (XmlNode child in root.ChildNodes)
                    {
                        Debug.WriteLine($"    📄 Hijo: {child.Name}");
                        if (child.Name == "QBXMLMsgsRs")
                        {
                            foreach (XmlNode grandChild in child.ChildNodes)
                            {
                                Debug.WriteLine($"      📄 Mensaje: {grandChild.Name}");
                            }
                        }
                    }
                }

                Debug.WriteLine($"❌ No se encontró cuenta de ingreso para Item {itemListID} en ninguna ubicación esperada");
                Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                // An empty result here makes the category step return empty with the fallback flag
                // set.
                return string.Empty;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ ERROR en GetIncomeAccountFromItem para Item {itemListID}: {ex.Message}");
                Debug.WriteLine($"❌ StackTrace: {ex.StackTrace}");
                Debug.WriteLine("=== FIN DIAGNÓSTICO CON ERROR ===");
                return string.Empty;
            }
        }

        /// <summary>
        /// Construye un qbXML request para consultar un Item por su ListID.
        /// </summary>
        private string BuildItemQueryRq(string itemListID)
        {
            // The version header is taken from the same detected version as the other requests.
            string qbxmlVersion = GetDetectedQBXMLVersion();

            StringBuilder qbXmlRequestBuilder = new StringBuilder();
            qbXmlRequestBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            qbXmlRequestBuilder.Append("<?qbxml version=\"" + qbxmlVersion + "\"?>");
            // ItemQueryRq filtered by ListID is not tied to one item kind, and the response
            // element differs by kind, which is why GetIncomeAccountFromItem searches with "//"
            // paths.
            qbXmlRequestBuilder.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\"><ItemQueryRq>");
            qbXmlRequestBuilder.Append("<ListID>" + itemListID + "</ListID>");
            qbXmlRequestBuilder.Append("</ItemQueryRq></QBXMLMsgsRq></QBXML>");

            return qbXmlRequestBuilder.ToString();
        }

        /// <summary>
        /// Clears and refills the shared invoicesList, keeping the same collection object, and then
        /// asks the grid to refresh its view so the new rows are shown.
        /// </summary>
        private void UpdateInvoicesGrid(List<InvoiceInfo> invoices)
        {
            invoicesList.Clear();
            foreach (var invoice in invoices)
            {
                invoicesList.Add(invoice);
            }

            // Refresh the DataGrid
            dgInvoices.Items.Refresh();
        }

        // Handles DataGrid selection changes
        private void dgInvoices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The as-cast gives null both when nothing is selected and when the selected row is
            // not an InvoiceInfo; either case disables the button. The amount is shown with the
            // current culture's currency format.
            var selectedInvoice = dgInvoices.SelectedItem as InvoiceInfo;
            if (selectedInvoice != null)
            {
                // Update status text with selected invoice info
                txtStatus.Text = $"Factura seleccionada: {selectedInvoice.RefNumber} - {selectedInvoice.CustomerFullName} - Total: {selectedInvoice.AmountDue:C}";
                
                // Enable the View in QB button when an invoice is selected
                btnViewInQB.IsEnabled = true;
            }
            else
            {
                // Disable the View in QB button when no invoice is selected
                btnViewInQB.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reads the selection again instead of relying on the button's enabled state, and shows a
        /// prompt when nothing is selected.
        /// </summary>
        private void btnViewInQB_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InvoiceInfo selectedInvoice = dgInvoices.SelectedItem as InvoiceInfo;
                
                if (selectedInvoice != null)
                {
                    ViewInvoiceInQuickBooks(selectedInvoice);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        "Por favor, seleccione una factura para ver en QuickBooks.",
                        "Selección Requerida",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // ViewInvoiceInQuickBooks has its own catch, so this one covers failures outside
                // that call.
                System.Windows.MessageBox.Show(
                    "Error al abrir la factura en QuickBooks:\n" + ex.Message,
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The order matters: the connection and TxnID checks run before any XML is built, the XML
        /// check runs before anything is sent, and the response is read only after the request has
        /// been processed.
        /// </summary>
        private void ViewInvoiceInQuickBooks(InvoiceInfo invoice)
        {
            try
            {
                // Verificar conexión
                if (qbManager == null || !qbManager.IsConnected)
                {
                    // With no connection, the method stops before building or logging anything.
                    System.Windows.MessageBox.Show(
                        "No hay conexión activa con QuickBooks. Por favor, conecte primero.",
                        "Conexión Requerida",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Validar TxnID
                if (string.IsNullOrWhiteSpace(invoice.TxnID))
                {
                    System.Windows.MessageBox.Show(
                        "No se puede abrir la factura: ID de transacción no disponible.",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Validar que el TxnID no contenga caracteres problemáticos
                if (invoice.TxnID.Contains("<") || invoice.TxnID.Contains(">") || invoice.TxnID.Contains("&"))
                {
                    // The request is assembled by string concatenation, so a <, > or & in TxnID
                    // would make the XML malformed; such IDs are rejected here before building.
                    System.Windows.MessageBox.Show(
                        $"ID de transacción contiene caracteres inválidos para XML: {invoice.TxnID}",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Construir XML para TxnDisplayMod
                string xmlRequest = BuildTxnDisplayModXml(invoice);

                // Validar que el XML generado sea válido
                if (!ValidateXml(xmlRequest))
                {
                    // A failed check stops the method before anything reaches QuickBooks.
                    System.Windows.MessageBox.Show(
                        "El XML generado no es válido. Por favor, revise los logs para más detalles.",
                        "Error de XML",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Debug: mostrar XML que se está enviando
                System.Diagnostics.Debug.WriteLine("=== ABRIENDO FACTURA EN QUICKBOOKS ===");
                System.Diagnostics.Debug.WriteLine("TxnID: " + invoice.TxnID);
                System.Diagnostics.Debug.WriteLine("RefNumber: " + invoice.RefNumber);
                System.Diagnostics.Debug.WriteLine("DocumentType: " + invoice.DocumentType);
                System.Diagnostics.Debug.WriteLine("TxnDisplayModType: " + GetTxnDisplayModType(invoice.DocumentType));
                System.Diagnostics.Debug.WriteLine("QBXML Version: " + GetDetectedQBXMLVersion());
                System.Diagnostics.Debug.WriteLine("XML generado:");
                System.Diagnostics.Debug.WriteLine(xmlRequest);

                // Guardar XML en archivo para debugging
                try
                {
                    // The file name has one-second resolution and no folder, so it is written to
                    // the current working directory and two requests in the same second reuse one
                    // name. Any write error is only logged, so it never blocks opening the
                    // document.
                    string debugFileName = $"QB_TxnDisplayMod_{DateTime.Now:yyyyMMdd_HHmmss}.xml";
                    System.IO.File.WriteAllText(debugFileName, xmlRequest);
                    System.Diagnostics.Debug.WriteLine("XML TxnDisplayMod guardado en: " + debugFileName);
                }
                catch (Exception fileEx)
                {
                    System.Diagnostics.Debug.WriteLine("Error guardando archivo TxnDisplayMod: " + fileEx.Message);
                }

                // Ejecutar el request en QuickBooks
                string qbResponse = qbManager.ProcessRequest(xmlRequest);

                // If ProcessRequest returned null, the Contains test below throws and the outer
                // catch shows the error.
                System.Diagnostics.Debug.WriteLine("Respuesta de QuickBooks: " + qbResponse);

                // Determinar tipo de documento para el mensaje
                string documentTypeName = GetTxnDisplayModType(invoice.DocumentType) == "CreditMemo" ? "nota de crédito" : "factura";
                
                // Verificar si la respuesta indica éxito
                if (qbResponse.Contains("<TxnDisplayModRs") && !qbResponse.Contains("statusCode=\"1\""))
                {
                    // Success is decided by text search: the response must contain a
                    // TxnDisplayModRs element and must not contain the exact attribute
                    // statusCode="1". The first letter is upper-cased, so "factura" becomes
                    // "Factura"; both names are non-empty, so index 0 exists.
                    txtStatus.Text = $"✅ {char.ToUpper(documentTypeName[0]) + documentTypeName.Substring(1)} {invoice.RefNumber} abierta en QuickBooks Desktop";
                    
                    System.Windows.MessageBox.Show(
                        $"La {documentTypeName} '{invoice.RefNumber}' se ha abierto en QuickBooks Desktop.",
                        "Éxito",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    // The error text shown to the user is whatever ExtractErrorMessage returns for
                    // the raw response.
                    string errorMessage = ExtractErrorMessage(qbResponse);
                    
                    // The status bar and the message box both name the document kind chosen above.
                    txtStatus.Text = "❌ Error al abrir la " + documentTypeName + " " + invoice.RefNumber + " en QuickBooks";
                    
                    System.Windows.MessageBox.Show(
                        $"No se pudo abrir la {documentTypeName} en QuickBooks:\n{errorMessage}",
                        "Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and also shown in both the status bar and a message box.
                System.Diagnostics.Debug.WriteLine($"Error en ViewInvoiceInQuickBooks: {ex.Message}");
                txtStatus.Text = $"❌ Error al abrir factura en QuickBooks: {ex.Message}";
                
                System.Windows.MessageBox.Show(
                    $"Error al abrir la factura en QuickBooks:\n{ex.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a TxnDisplayModRq with the normalized transaction type and the TxnID that was
        /// checked earlier, using the same version header as the query requests.
        /// </summary>
        private string BuildTxnDisplayModXml(InvoiceInfo invoice)
        {
            // The same mapping also decides the wording of the user message, where only
            // "CreditMemo" changes the text from "factura".
            string txnDisplayModType = GetTxnDisplayModType(invoice.DocumentType);
            string qbxmlVersion = GetDetectedQBXMLVersion();

            StringBuilder qbXmlRequestBuilder = new StringBuilder();
            qbXmlRequestBuilder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            qbXmlRequestBuilder.Append("<?qbxml version=\"" + qbxmlVersion + "\"?>");
            qbXmlRequestBuilder.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\">");
            qbXmlRequestBuilder.Append("<TxnDisplayModRq>");
            qbXmlRequestBuilder.Append("<TxnDisplayModType>" + txnDisplayModType + "</TxnDisplayModType>");
            qbXmlRequestBuilder.Append("<TxnID>" + invoice.TxnID + "</TxnID>");
            qbXmlRequestBuilder.Append("</TxnDisplayModRq>");
            qbXmlRequestBuilder.Append("</QBXMLMsgsRq></QBXML>");

            return qbXmlRequestBuilder.ToString();
        }

        /// <summary>
        /// Static and pure: it depends only on its argument, and null is treated as an empty
        /// string.
        /// </summary>
        private static string GetTxnDisplayModType(string documentType)
        {
            // FormD splits accented letters into a base letter plus a combining mark; the letter
            // filter drops those marks together with spaces, digits and punctuation, and the
            // result is lowercased invariantly. Example: "Nota de Crédito" becomes
            // "notadecredito", which maps to "CreditMemo"; "Credit Memo" becomes "creditmemo",
            // which maps the same way.
            string normalized = new string((documentType ?? string.Empty)
                .Normalize(NormalizationForm.FormD)
                .Where(c => char.IsLetter(c))
                .ToArray())
                .ToLowerInvariant();

            // Each QuickBooks type accepts both its English and its Spanish spelling after
            // normalization.
            switch (normalized)
            {
                case "creditmemo":
                case "notadecredito":
                    return "CreditMemo";
                case "salesreceipt":
                case "recibodeventa":
                    return "SalesReceipt";
                case "estimate":
                case "cotizacion":
                    return "Estimate";
                case "salesorder":
                case "ordendeventa":
                    return "SalesOrder";
                // Null, empty or unknown text, for example "Factura" after it becomes "factura",
                // falls back to "Invoice".
                default:
                    return "Invoice";
            }
        }
    }
}
