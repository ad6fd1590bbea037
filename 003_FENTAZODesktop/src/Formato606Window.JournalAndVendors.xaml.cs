/*
 * Turns QuickBooks bills into account-and-amount entries and fills in each bill's vendor tax
 * identifier. ObtenerJournalDelBill reuses the entries already on a bill when there are any.
 * Otherwise it sends a BillQuery through qbManager, and ParseBillResponseForJournal plus the
 * Process*ForJournal helpers turn every BillRet into entries, each later tagged with an
 * AccountListID. EnriquecerBillsConVendorData gets a vendor ListID to AccountNumber map from
 * GetVendorsAccountNo, which tries a 30‑minute in-memory cache, then databaseManager, then a live
 * VendorQuery, and writes the number and its DetectTaxIDType code onto each bill. Failures are
 * logged and swallowed, so callers get empty or partial results instead of exceptions.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    public partial class Formato606Window : Window
    {
        // Métodos para obtener journal entries del bill
        private List<JournalEntry> ObtenerJournalDelBill(FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo bill)
        {
            // The list is created before the try so the method never returns null: a failure
            // before any entry is built leaves it empty, and the empty case is reported below.
            var journalEntries = new List<JournalEntry>();

            try
            {
                System.Diagnostics.Debug.WriteLine($"=== OBTENIENDO JOURNAL PARA BILL {bill.RefNumber} ===");
                System.Diagnostics.Debug.WriteLine($"TxnID: {bill.TxnID}");
                FileLogger.Debug($"=== OBTENIENDO JOURNAL PARA BILL {bill.RefNumber} ===");
                FileLogger.Debug($"TxnID: {bill.TxnID}");

                // Verificar si ya tenemos journal entries parseados del bill
                if (bill.JournalEntries != null && bill.JournalEntries.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"✓ Usando journal ya parseado ({bill.JournalEntries.Count} entradas) - EVITANDO CONSULTA ADICIONAL");
                    FileLogger.Info($"✓ Usando journal ya parseado ({bill.JournalEntries.Count} entradas)");
                    
                    // Entries are copied into new JournalEntry objects rather than returned as is,
                    // so setting AccountListID on them does not touch the bill's own entries.
                    foreach (var entry in bill.JournalEntries)
                    {
                        var journalEntry = new JournalEntry
                        {
                            TxnID = entry.TxnID,
                            RefNumber = entry.RefNumber,
                            Cuenta = entry.Cuenta,
                            Monto = entry.Monto,
                            Debit = entry.Debit,
                            Credit = entry.Credit,
                            Name = entry.Name,
                            Memo = entry.Memo,
                            Tipo = entry.Tipo
                        };
                        
                        // Obtener AccountListID usando el mapeo
                        journalEntry.AccountListID = ObtenerAccountListID(journalEntry.Cuenta);
                        
                        // If ObtenerAccountListID throws partway through, the entries copied so
                        // far are still returned, because the catch below falls through to the
                        // final return.
                        journalEntries.Add(journalEntry);
                        FileLogger.Debug($"  → Journal entry: Cuenta='{entry.Cuenta}', ListID='{journalEntry.AccountListID}', Monto={entry.Monto:C}, Debit={entry.Debit:C}, Credit={entry.Credit:C}");
                    }
                    
                    System.Diagnostics.Debug.WriteLine($"Journal convertido: {journalEntries.Count} entradas");
                    // This early return skips the QuickBooks round trip; the empty-list check at
                    // the end runs only on the fallback path.
                    return journalEntries;
                }

                // Si no hay journal entries, hacer consulta (fallback)
                System.Diagnostics.Debug.WriteLine("⚠ Journal no encontrado en bill, haciendo consulta adicional (fallback)");
                FileLogger.Warning($"⚠ Journal no encontrado en bill {bill.RefNumber}, haciendo consulta adicional");
                
                // The query targets one transaction by TxnID, so the response is expected to hold
                // a single BillRet. The parser still walks every BillRet it finds.
                string queryRq = BuildBillQueryRqForJournal(bill.TxnID);
                System.Diagnostics.Debug.WriteLine($"Bill Query XML: {queryRq}");
                
                // This is a synchronous call into QuickBooks. If it throws, journalEntries stays
                // the empty list created above and the method reports no entries.
                string responseXml = qbManager.ProcessRequest(queryRq);
                System.Diagnostics.Debug.WriteLine($"Bill Response XML: {responseXml}");
                FileLogger.Debug($"Bill Query Response recibido: {responseXml.Length} caracteres");
                
                // This replaces the list outright, so any state built before this point is
                // discarded. The parser catches its own errors and returns whatever it collected.
                journalEntries = ParseBillResponseForJournal(responseXml);
                
                // Obtener AccountListID para cada entrada usando el mapeo
                foreach (var entry in journalEntries)
                {
                    // AccountListID is resolved only after parsing, so every entry, whether from
                    // the header, an expense, item, other or grouped line, goes through the same
                    // account-name mapping.
                    entry.AccountListID = ObtenerAccountListID(entry.Cuenta);
                }
                
                System.Diagnostics.Debug.WriteLine($"Journal parseado: {journalEntries.Count} entradas encontradas");
                FileLogger.Info($"✓ Journal parseado del XML: {journalEntries.Count} entradas");
                
                foreach (var entry in journalEntries)
                {
                    System.Diagnostics.Debug.WriteLine($"  - Cuenta: '{entry.Cuenta}', Monto: {entry.Monto:C}, Tipo: {entry.Tipo}");
                    FileLogger.Debug($"  → Cuenta: '{entry.Cuenta}', ListID='{entry.AccountListID}', Monto: {entry.Monto:C}, Tipo: {entry.Tipo}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo journal para bill {bill.RefNumber}: {ex.Message}");
                FileLogger.Error($"❌ Error obteniendo journal para bill {bill.RefNumber}", ex);
            }

            // An empty result is logged as an error but not thrown. Callers must handle a
            // zero-entry list, because no amounts can be computed from it.
            if (journalEntries.Count == 0)
            {
                FileLogger.Error($"❌ Bill {bill.RefNumber}: NO SE OBTUVIERON JOURNAL ENTRIES");
                FileLogger.Warning($"   → Sin journal entries, no se pueden calcular montos");
            }

            return journalEntries;
        }

        /// <summary>
        /// Builds a one-bill BillQueryRq with line items and linked transactions included, so the
        /// parser can see ExpenseLineRet, ItemLineRet and the other line kinds.
        /// </summary>
        private string BuildBillQueryRqForJournal(string txnID)
        {
            // The qbXML version comes from the QbXmlVersion app setting and falls back to 13.0
            // when the key is missing. The vendor query below always uses 13.0.
            string qbXmlVersion = ConfigurationManager.AppSettings["QbXmlVersion"] ?? "13.0";
            // requestID embeds the TxnID so a response can be matched to its bill in logs. With
            // continueOnError, QuickBooks keeps processing and reports errors in the response
            // status instead of halting.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""{qbXmlVersion}""?>
<QBXML>
    <QBXMLMsgsRq onError=""continueOnError"">
        <BillQueryRq requestID=""BILL-JOURNAL-{txnID}"">
            <TxnID>{txnID}</TxnID>
            <IncludeLineItems>true</IncludeLineItems>
            <IncludeLinkedTxns>true</IncludeLinkedTxns>
        </BillQueryRq>
    </QBXMLMsgsRq>
</QBXML>";
        }

        /// <summary>
        /// Returns entries in document order: for each BillRet, an optional header entry first,
        /// then line entries in the fixed order set by ProcessBillLinesForJournal. Malformed XML or
        /// any other exception is caught, and the entries gathered before it are returned.
        /// </summary>
        private List<JournalEntry> ParseBillResponseForJournal(string responseXml)
        {
            var journalEntries = new List<JournalEntry>();

            try
            {
                System.Diagnostics.Debug.WriteLine($"=== PARSEANDO RESPUESTA XML PARA JOURNAL ===");
                System.Diagnostics.Debug.WriteLine($"XML Response: {responseXml}");
                
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(responseXml);

                // The strict path expects the standard QBXML > QBXMLMsgsRs > BillQueryRs nesting.
                // If nothing matches, the looser //BillRet search accepts BillRet elements at any
                // depth.
                var billNodes = doc.SelectNodes("//QBXMLMsgsRs/BillQueryRs/BillRet");
                if (billNodes == null || billNodes.Count == 0)
                {
                    billNodes = doc.SelectNodes("//BillRet");
                }

                System.Diagnostics.Debug.WriteLine($"BillRet nodes encontrados: {billNodes?.Count ?? 0}");

                // Each BillRet yields at most one header entry plus any number of line entries,
                // all tagged with that bill's TxnID and RefNumber (empty strings when those
                // elements are absent).
                if (billNodes != null && billNodes.Count > 0)
                {
                    foreach (System.Xml.XmlNode billNode in billNodes)
                    {
                        string txnID = billNode.SelectSingleNode("TxnID")?.InnerText ?? "";
                        string refNumber = billNode.SelectSingleNode("RefNumber")?.InnerText ?? "";
                        
                        System.Diagnostics.Debug.WriteLine($"=== PARSEANDO BILL {refNumber} (TxnID: {txnID}) ===");
                        System.Diagnostics.Debug.WriteLine($"XML completo del BillRet: {billNode.OuterXml}");
                        
                        // Procesar ExpenseAccountRef (Cuenta Débito - Gasto)
                        System.Xml.XmlNode expenseAccountRef = billNode.SelectSingleNode("ExpenseAccountRef/FullName");
                        // The header entry is only made when the bill itself names an
                        // ExpenseAccountRef. Its amount is AmountDue, a bill-level figure, and it
                        // is added in addition to the line entries produced afterwards.
                        if (expenseAccountRef != null)
                        {
                            // Unlike the line handlers, this entry is kept even when AmountDue is
                            // missing or zero, since GetDecimalValue then yields 0 and no amount
                            // check is applied.
                            var expenseEntry = new JournalEntry
                            {
                                TxnID = txnID,
                                RefNumber = refNumber,
                                Cuenta = expenseAccountRef.InnerText,
                                Monto = GetDecimalValue(billNode, "AmountDue"), // Monto principal del gasto
                                Tipo = "Debit"
                            };
                            journalEntries.Add(expenseEntry);
                            System.Diagnostics.Debug.WriteLine($"  - Cuenta principal: '{expenseEntry.Cuenta}', Monto: {expenseEntry.Monto:C}");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"  - No se encontró ExpenseAccountRef/FullName");
                        }

                        // Procesar líneas de gasto adicionales
                        ProcessBillLinesForJournal(billNode, txnID, refNumber, journalEntries);
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("No se encontraron nodos BillRet en la respuesta");
                    // Buscar errores en la respuesta
                    var errorNodes = doc.SelectNodes("//QBXMLMsgsRs/BillQueryRs/statusCode");
                    // These statusCode lookups only feed the debug log. The method still returns
                    // an empty list when no BillRet was found.
                    if (errorNodes != null && errorNodes.Count > 0)
                    {
                        foreach (System.Xml.XmlNode errorNode in errorNodes)
                        {
                            System.Diagnostics.Debug.WriteLine($"Error en respuesta: {errorNode.InnerText}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error parseando bill response: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            }

            System.Diagnostics.Debug.WriteLine($"Journal parseado: {journalEntries.Count} entradas encontradas");
            return journalEntries;
        }

        /// <summary>
        /// Dispatches each kind of line to its own handler in a fixed order: ExpenseLineRet,
        /// ItemLineRet, OtherLineRet, BillLineRet, then BillLineRet nested in BillLineGroupRet. The
        /// order of entries in the output follows this sequence.
        /// </summary>
        private void ProcessBillLinesForJournal(System.Xml.XmlNode billNode, string txnID, string refNumber, List<JournalEntry> journalEntries)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"=== PROCESANDO LÍNEAS DEL BILL {refNumber} ===");
                
                // Procesar ExpenseLineRet (líneas de gasto directas)
                var expenseLineNodes = billNode.SelectNodes("ExpenseLineRet");
                // Only direct children of the BillRet are selected, so ExpenseLineRet nested
                // inside a BillLineRet is handled by ProcessBillLineForJournal instead, not here.
                if (expenseLineNodes != null && expenseLineNodes.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Encontradas {expenseLineNodes.Count} ExpenseLineRet");
                    foreach (System.Xml.XmlNode expenseLine in expenseLineNodes)
                    {
                        ProcessExpenseLineForJournal(expenseLine, txnID, refNumber, journalEntries);
                    }
                }

                // Procesar ItemLineRet (líneas de items)
                var itemLineNodes = billNode.SelectNodes("ItemLineRet");
                // Each handler has its own try/catch, so one bad line is skipped without stopping
                // the remaining lines or kinds.
                if (itemLineNodes != null && itemLineNodes.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Encontradas {itemLineNodes.Count} ItemLineRet");
                    foreach (System.Xml.XmlNode itemLine in itemLineNodes)
                    {
                        ProcessItemLineForJournal(itemLine, txnID, refNumber, journalEntries);
                    }
                }

                // Procesar OtherLineRet (líneas de otras cuentas)
                var otherLineNodes = billNode.SelectNodes("OtherLineRet");
                // OtherLineRet lines are read the same way as expense lines but, unlike them, must
                // have a positive amount to be kept.
                if (otherLineNodes != null && otherLineNodes.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Encontradas {otherLineNodes.Count} OtherLineRet");
                    foreach (System.Xml.XmlNode otherLine in otherLineNodes)
                    {
                        ProcessOtherLineForJournal(otherLine, txnID, refNumber, journalEntries);
                    }
                }

                // Procesar BillLineRet (líneas generales)
                var lineNodes = billNode.SelectNodes("BillLineRet");
                // Top-level BillLineRet nodes and those inside groups below go through the same
                // ProcessBillLineForJournal rules.
                if (lineNodes != null && lineNodes.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Encontradas {lineNodes.Count} BillLineRet");
                    foreach (System.Xml.XmlNode lineNode in lineNodes)
                    {
                        ProcessBillLineForJournal(lineNode, txnID, refNumber, journalEntries);
                    }
                }

                // Procesar BillLineGroupRet (líneas agrupadas)
                var lineGroupNodes = billNode.SelectNodes("BillLineGroupRet");
                // Only BillLineRet children of a group are read; the group's own fields are
                // ignored.
                if (lineGroupNodes != null && lineGroupNodes.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Encontrados {lineGroupNodes.Count} BillLineGroupRet");
                    foreach (System.Xml.XmlNode lineGroup in lineGroupNodes)
                    {
                        // Procesar líneas dentro del grupo
                        var groupLineNodes = lineGroup.SelectNodes("BillLineRet");
                        if (groupLineNodes != null)
                        {
                            foreach (System.Xml.XmlNode lineNode in groupLineNodes)
                            {
                                ProcessBillLineForJournal(lineNode, txnID, refNumber, journalEntries);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error procesando líneas del bill: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps any non-zero amount and sets Tipo from the sign: Amount 150.00 becomes a Debit of
        /// 150.00, while -50.00 becomes a Credit whose Monto stays -50.00. Lines with no account
        /// name or a zero or unparsable amount are dropped.
        /// </summary>
        private void ProcessExpenseLineForJournal(System.Xml.XmlNode expenseLine, string txnID, string refNumber, List<JournalEntry> journalEntries)
        {
            try
            {
                string cuenta = expenseLine.SelectSingleNode("AccountRef/FullName")?.InnerText ?? "";
                decimal monto = GetDecimalValue(expenseLine, "Amount");

                System.Diagnostics.Debug.WriteLine($"  ExpenseLine - Cuenta: '{cuenta}', Monto: {monto:C}");

                if (!string.IsNullOrEmpty(cuenta) && monto != 0)
                {
                    var entry = new JournalEntry
                    {
                        TxnID = txnID,
                        RefNumber = refNumber,
                        Cuenta = cuenta,
                        Monto = monto,
                        Tipo = monto > 0 ? "Debit" : "Credit"
                    };
                    journalEntries.Add(entry);
                    System.Diagnostics.Debug.WriteLine($"  ✓ Agregada entrada: '{entry.Cuenta}', Monto: {entry.Monto:C}, Tipo: {entry.Tipo}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error procesando ExpenseLine: {ex.Message}");
            }
        }

        /// <summary>
        /// Item lines carry an item, not an account, so the account is looked up from the item's
        /// ListID. Only lines with a non-empty item name and an amount above zero are kept, always
        /// as Debit.
        /// </summary>
        private void ProcessItemLineForJournal(System.Xml.XmlNode itemLine, string txnID, string refNumber, List<JournalEntry> journalEntries)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"  🚀 PROCESANDO ITEM LINE - VERSIÓN MODIFICADA EJECUTÁNDOSE");
                string itemName = itemLine.SelectSingleNode("ItemRef/FullName")?.InnerText ?? "";
                string itemListID = itemLine.SelectSingleNode("ItemRef/ListID")?.InnerText ?? "";
                decimal amount = GetDecimalValue(itemLine, "Amount");

                System.Diagnostics.Debug.WriteLine($"  ItemLine - Item: '{itemName}', ListID: '{itemListID}', Monto: {amount:C}");

                if (!string.IsNullOrEmpty(itemName) && amount > 0)
                {
                    // Determinar la cuenta del journal del item
                    string cuentaJournal = "";
                    
                    // Intentar obtener la cuenta del Item si está disponible
                    if (!string.IsNullOrEmpty(itemListID))
                    {
                        // ObtenerCuentaDelItem is only called when a ListID is present. An empty
                        // result falls through to the item-name fallback below.
                        cuentaJournal = ObtenerCuentaDelItem(itemListID);
                    }
                    
                    // Si no se encontró cuenta del item, usar el nombre del item como fallback
                    if (string.IsNullOrEmpty(cuentaJournal))
                    {
                        // With no resolvable account, the item's FullName is stored as Cuenta. The
                        // later AccountListID lookup then works on that item name instead of an
                        // account name.
                        cuentaJournal = itemName;
                        System.Diagnostics.Debug.WriteLine($"  ⚠ Usando nombre del item como cuenta (fallback): '{cuentaJournal}'");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine($"  ✓ Usando cuenta del item: '{cuentaJournal}'");
                    }

                    var entry = new JournalEntry
                    {
                        TxnID = txnID,
                        RefNumber = refNumber,
                        Cuenta = cuentaJournal, // Cuenta del journal del item
                        Monto = amount,
                        Tipo = "Debit"
                    };
                    journalEntries.Add(entry);
                    System.Diagnostics.Debug.WriteLine($"  ✓ Agregada entrada: '{entry.Cuenta}', Monto: {entry.Monto:C}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error procesando ItemLine: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads AccountRef/FullName and Amount as expense lines do, but drops zero and negative
        /// amounts, so every entry kept here is a positive Debit.
        /// </summary>
        private void ProcessOtherLineForJournal(System.Xml.XmlNode otherLine, string txnID, string refNumber, List<JournalEntry> journalEntries)
        {
            try
            {
                // OtherLineRet tiene AccountRef como elemento directo
                string cuenta = otherLine.SelectSingleNode("AccountRef/FullName")?.InnerText ?? "";
                decimal monto = GetDecimalValue(otherLine, "Amount");

                System.Diagnostics.Debug.WriteLine($"  OtherLine - Cuenta: '{cuenta}', Monto: {monto:C}");

                if (!string.IsNullOrEmpty(cuenta) && monto > 0)
                {
                    var entry = new JournalEntry
                    {
                        TxnID = txnID,
                        RefNumber = refNumber,
                        Cuenta = cuenta,
                        Monto = monto,
                        Tipo = "Debit"
                    };
                    journalEntries.Add(entry);
                    System.Diagnostics.Debug.WriteLine($"  ✓ Agregada entrada: '{entry.Cuenta}', Monto: {entry.Monto:C}");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error procesando OtherLine: {ex.Message}");
            }
        }

        /// <summary>
        /// Searches one BillLineRet in order of precedence: a nested ExpenseLineRet with an
        /// account, then a nested ItemLineRet, then an AccountRef on the line itself. Only the
        /// first structure found is used. The result becomes a Debit entry only if an account name
        /// was set and the amount is positive.
        /// </summary>
        private void ProcessBillLineForJournal(System.Xml.XmlNode lineNode, string txnID, string refNumber, List<JournalEntry> journalEntries)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"  BillLine XML: {lineNode.OuterXml}");
                
                // Buscar cuenta en diferentes estructuras
                string cuenta = "";
                // cuenta and monto start empty and zero, so any branch that fails to set them
                // leaves the line to be dropped by the final check.
                decimal monto = 0;

                // 1. Buscar en ExpenseLineRet dentro de BillLineRet
                var expenseLineRet = lineNode.SelectSingleNode("ExpenseLineRet/AccountRef/FullName");
                // This branch needs AccountRef/FullName inside ExpenseLineRet. An ExpenseLineRet
                // without that account falls through to the ItemLineRet check.
                if (expenseLineRet != null)
                {
                    cuenta = expenseLineRet.InnerText;
                    monto = GetDecimalValue(lineNode.SelectSingleNode("ExpenseLineRet"), "Amount");
                    System.Diagnostics.Debug.WriteLine($"  ExpenseLine dentro de BillLine - Cuenta: '{cuenta}', Monto: {monto:C}");
                }
                else
                {
                    // 2. Buscar en ItemLineRet dentro de BillLineRet
                    var itemLineRet = lineNode.SelectSingleNode("ItemLineRet");
                    // For an item with no name or an amount of 0 or less, cuenta stays empty even
                    // though monto was read, so the line is dropped below.
                    if (itemLineRet != null)
                    {
                        string itemName = itemLineRet.SelectSingleNode("ItemRef/FullName")?.InnerText ?? "";
                        string itemListID = itemLineRet.SelectSingleNode("ItemRef/ListID")?.InnerText ?? "";
                        monto = GetDecimalValue(itemLineRet, "Amount");
                        System.Diagnostics.Debug.WriteLine($"  ItemLine dentro de BillLine - Item: '{itemName}', ListID: '{itemListID}', Monto: {monto:C}");
                        // This repeats ProcessItemLineForJournal's resolution: look up the account
                        // by ListID, and if none is found, use the item name.
                        if (!string.IsNullOrEmpty(itemName) && monto > 0)
                        {
                            // Determinar la cuenta del journal del item
                            string cuentaJournal = "";
                            
                            // Intentar obtener la cuenta del Item si está disponible
                            if (!string.IsNullOrEmpty(itemListID))
                            {
                                cuentaJournal = ObtenerCuentaDelItem(itemListID);
                            }
                            
                            // Si no se encontró cuenta del item, usar el nombre del item como fallback
                            if (string.IsNullOrEmpty(cuentaJournal))
                            {
                                cuenta = itemName;
                                System.Diagnostics.Debug.WriteLine($"  ⚠ Usando nombre del item como cuenta (fallback): '{cuenta}'");
                            }
                            else
                            {
                                cuenta = cuentaJournal;
                                System.Diagnostics.Debug.WriteLine($"  ✓ Usando cuenta del item: '{cuenta}'");
                            }
                        }
                    }
                    else
                    {
                        // 3. Buscar cuenta directa en BillLineRet
                        var directAccount = lineNode.SelectSingleNode("AccountRef/FullName");
                        // The direct-account branch is reached only when the line has neither a
                        // nested ExpenseLineRet account nor an ItemLineRet.
                        if (directAccount != null)
                        {
                            cuenta = directAccount.InnerText;
                            monto = GetDecimalValue(lineNode, "Amount");
                            System.Diagnostics.Debug.WriteLine($"  Cuenta directa en BillLine - Cuenta: '{cuenta}', Monto: {monto:C}");
                        }
                    }
                }

                // Negative amounts are dropped here even for nested expense lines, unlike
                // ProcessExpenseLineForJournal, which turns them into Credit entries.
                if (!string.IsNullOrEmpty(cuenta) && monto > 0)
                {
                    var entry = new JournalEntry
                    {
                        TxnID = txnID,
                        RefNumber = refNumber,
                        Cuenta = cuenta,
                        Monto = monto,
                        Tipo = "Debit"
                    };
                    journalEntries.Add(entry);
                    System.Diagnostics.Debug.WriteLine($"  ✓ Agregada entrada desde BillLine: '{entry.Cuenta}', Monto: {entry.Monto:C}");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"  - No se encontró cuenta válida en BillLine");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error procesando línea del bill: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns 0 for a missing element, for text that does not parse, or when the lookup
        /// throws, so a caller cannot tell a true zero from missing data.
        /// </summary>
        private decimal GetDecimalValue(System.Xml.XmlNode node, string xpath)
        {
            try
            {
                System.Xml.XmlNode valueNode = node.SelectSingleNode(xpath);
                // Invariant culture with NumberStyles.Number reads "1,234.56" as 1234.56 and
                // "-50.00" as -50, whatever the machine's regional settings are; text with a
                // currency symbol such as "$10" fails and yields 0.
                if (valueNode != null && decimal.TryParse(valueNode.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
                {
                    return value;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo valor decimal de {xpath}: {ex.Message}");
            }
            return 0;
        }

        /// <summary>
        /// Changes the passed bills in place and returns nothing. The vendor map is built inside
        /// Task.Run so the blocking QuickBooks or database work runs off the calling thread, and
        /// the loop then runs after the await.
        /// </summary>
        private async Task EnriquecerBillsConVendorData(List<FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo> bills)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== ENRIQUECIENDO BILLS CON DATOS DE VENDORS ===");
                System.Diagnostics.Debug.WriteLine($"Total bills a procesar: {bills.Count}");

                        // Obtener todos los vendors y sus AccountNumbers (RNC/Cédula)
                        var vendorAccounts = await Task.Run(() => GetVendorsAccountNo());
                        System.Diagnostics.Debug.WriteLine($"✅ Vendors obtenidos desde QuickBooks: {vendorAccounts.Count}");

                        int billsEnriquecidos = 0;
                        int billsSinRNC = 0;

                        // Bills without a VendorListID are skipped without being counted, so
                        // enriched plus missing can be fewer than bills.Count.
                        foreach (var bill in bills)
                        {
                            if (!string.IsNullOrEmpty(bill.VendorListID))
                            {
                                // Vendors are matched only by ListID, using the map's exact string
                                // keys; the vendor's name is used only in log text.
                                if (vendorAccounts.ContainsKey(bill.VendorListID))
                                {
                                    string vendorAccountNumber = vendorAccounts[bill.VendorListID];
                                    
                                    // A vendor that exists but has an empty AccountNumber leaves
                                    // the bill's VendorTaxID and type unchanged and counts as
                                    // missing.
                                    if (!string.IsNullOrEmpty(vendorAccountNumber))
                                    {
                                        bill.VendorTaxID = vendorAccountNumber;
                                        // The type code comes only from the length of the number
                                        // after trimming and removing hyphens and spaces; see
                                        // DetectTaxIDType.
                                        bill.VendorTaxIDType = DetectTaxIDType(vendorAccountNumber);
                                        billsEnriquecidos++;
                                        
                                        System.Diagnostics.Debug.WriteLine($"✓ Bill {bill.RefNumber}: Vendor {bill.VendorFullName} -> RNC/Cédula: {vendorAccountNumber}, Tipo: {bill.VendorTaxIDType}");
                                    }
                                    else
                                    {
                                        billsSinRNC++;
                                        System.Diagnostics.Debug.WriteLine($"⚠ Bill {bill.RefNumber}: Vendor {bill.VendorFullName} sin AccountNumber en QuickBooks");
                                    }
                                }
                                else
                                {
                                    billsSinRNC++;
                                    System.Diagnostics.Debug.WriteLine($"⚠ Bill {bill.RefNumber}: No se encontró vendor {bill.VendorListID} en QuickBooks");
                                }
                            }
                        }

                        System.Diagnostics.Debug.WriteLine($"=== RESUMEN ENRIQUECIMIENTO ===");
                        System.Diagnostics.Debug.WriteLine($"✅ Bills enriquecidos con RNC/Cédula: {billsEnriquecidos}");
                        System.Diagnostics.Debug.WriteLine($"⚠ Bills sin RNC/Cédula: {billsSinRNC}");
                        System.Diagnostics.Debug.WriteLine($"📊 Total procesado: {bills.Count}");
                }
                catch (Exception ex)
                {
                        // Errors are logged but not rethrown, so bills handled before the failure
                        // stay enriched and the rest remain untouched.
                        System.Diagnostics.Debug.WriteLine($"❌ Error enriqueciendo bills con datos de vendors: {ex.Message}");
                    System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
                }
        }

        /// <summary>
        /// Obtiene todos los vendors desde QuickBooks y crea un diccionario de ListID -> AccountNumber
        /// </summary>
        private Dictionary<string, string> GetVendorsAccountNo()
        {
            // Returns a ListID to AccountNumber map from the first source that has data: the
            // in-memory cache, the local database, then QuickBooks. On an exception it returns
            // whatever was collected so far.
            var vendorAccounts = new Dictionary<string, string>();
            
            try
            {
                // The cache is only used when non-empty and under 30 minutes old. For example,
                // data cached at 10:00 UTC is reused at 10:29 but not at 10:31. An empty cache
                // always counts as a miss.
                if (_vendorAccountsCache.Count > 0 &&
                    DateTime.UtcNow - _vendorAccountsCacheAt < TimeSpan.FromMinutes(30))
                {
                    FileLogger.Info($"Reutilizando caché de vendors en memoria. Total: {_vendorAccountsCache.Count}");
                    // A copy is returned so the caller cannot change the shared cache through the
                    // returned dictionary.
                    return new Dictionary<string, string>(_vendorAccountsCache);
                }

                // With no databaseManager, or an empty table, the method falls through to a live
                // QuickBooks query.
                if (databaseManager != null)
                {
                    var cachedVendors = databaseManager.GetAllVendorAccountNumbers();
                    if (cachedVendors.Count > 0)
                    {
                        FileLogger.Info($"Usando vendors desde base local. Total: {cachedVendors.Count}");
                        // The cache gets a copy, while the caller gets the database's dictionary
                        // itself, and the timestamp restarts the 30‑minute window.
                        _vendorAccountsCache = new Dictionary<string, string>(cachedVendors);
                        _vendorAccountsCacheAt = DateTime.UtcNow;
                        return cachedVendors;
                    }
                }

                // Vendors fetched from QuickBooks here only go into the in-memory cache; nothing
                // in this method writes them to the database.
                FileLogger.Info("No hay vendors locales. Consultando VendorQuery en QuickBooks...");
                System.Diagnostics.Debug.WriteLine("🔍 Consultando vendors en QuickBooks...");
                
                // Crear query para obtener todos los vendors
                var queryRq = BuildVendorQueryRq();
                // A single request without iteration, so the whole vendor list arrives in one
                // response.
                var responseXml = qbManager.ProcessRequest(queryRq);
                
                // Parsear respuesta
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(responseXml);
                
                // //VendorRet matches at any depth; a response without VendorRet elements yields
                // an empty map.
                var vendorNodes = doc.SelectNodes("//VendorRet");
                if (vendorNodes != null)
                {
                    System.Diagnostics.Debug.WriteLine($"📊 Procesando {vendorNodes.Count} vendors...");
                    
                    foreach (System.Xml.XmlNode vendorNode in vendorNodes)
                    {
                        string listID = GetText(vendorNode, "ListID");
                        string accountNumber = GetText(vendorNode, "AccountNumber");
                        
                        // Vendors without a ListID are skipped because ListID is the key that
                        // bills are matched on.
                        if (!string.IsNullOrWhiteSpace(listID))
                        {
                            // Assigning by index means a repeated ListID keeps the last value
                            // instead of throwing, and a missing AccountNumber is stored as an
                            // empty string, so the key is present but has no value.
                            vendorAccounts[listID] = accountNumber ?? string.Empty;
                            
                            if (!string.IsNullOrWhiteSpace(accountNumber))
                            {
                                System.Diagnostics.Debug.WriteLine($"  ✓ Vendor {GetText(vendorNode, "Name")}: AccountNumber = {accountNumber}");
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine($"  ⚠ Vendor {GetText(vendorNode, "Name")}: Sin AccountNumber");
                            }
                        }
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"✅ Total vendors obtenidos: {vendorAccounts.Count}");
                // The cache is replaced even when the map is empty, but the Count check above
                // treats an empty cache as stale, so the next call queries again.
                _vendorAccountsCache = new Dictionary<string, string>(vendorAccounts);
                _vendorAccountsCacheAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ Error consultando vendors: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            }
            
            // If the request or parse throws before the cache update, this map is returned without
            // being cached.
            return vendorAccounts;
        }

        /// <summary>
        /// Construye el query RQ para obtener todos los vendors con sus AccountNumbers
        /// </summary>
        private string BuildVendorQueryRq()
        {
            // The version is fixed at 13.0 here, unlike the bill query, which reads the
            // QbXmlVersion setting.
            var qbXmlVersion = "13.0"; // Versión estándar de QBSDK
            
            var queryRq = new System.Text.StringBuilder();
            queryRq.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            queryRq.Append("<?qbxml version=\"" + qbXmlVersion + "\"?>");
            // stopOnError makes QuickBooks stop at the first error in this request.
            queryRq.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\"><VendorQueryRq>");
            // Inactive vendors are included so bills from vendors that were later made inactive
            // still resolve to an AccountNumber.
            queryRq.Append("<ActiveStatus>All</ActiveStatus>"); // Traer todos (activos e inactivos)
            // These IncludeRetElement entries limit each VendorRet to ListID, Name and
            // AccountNumber, which are the only fields read from it.
            queryRq.Append("<IncludeRetElement>ListID</IncludeRetElement>");
            queryRq.Append("<IncludeRetElement>Name</IncludeRetElement>");
            queryRq.Append("<IncludeRetElement>AccountNumber</IncludeRetElement>");
            queryRq.Append("</VendorQueryRq></QBXMLMsgsRq></QBXML>");
            
            return queryRq.ToString();
        }

        /// <summary>
        /// Detecta el tipo de identificación tributaria según la longitud del RNC/Cédula
        /// </summary>
        private string DetectTaxIDType(string taxID)
        {
            // Classifies an identifier by length alone after trimming and removing hyphens and
            // spaces; other characters are not checked. Null or empty gives an empty string, but
            // whitespace-only input cleans to length 0 and gets "3".
            if (string.IsNullOrEmpty(taxID)) return "";

            // Limpiar el string de caracteres especiales
            string cleanTaxID = taxID.Trim().Replace("-", "").Replace(" ", "");

            // Detectar tipo según longitud del string limpio
            if (cleanTaxID.Length == 9)
            {
                // For example, "101-12345-6" cleans to "101123456", which has 9 characters, so the
                // result is "1".
                return "1"; // RNC (9 dígitos)
            }
            else if (cleanTaxID.Length == 11)
            {
                // For example, "001-1234567-8" cleans to "00112345678", which has 11 characters,
                // so the result is "2". Any other length, such as 10 or 12, gives "3".
                return "2"; // Cédula (11 dígitos)
            }
            else
            {
                // Si no coincide con los patrones conocidos, se asume pasaporte
                return "3"; //Pasaporte
            }
        }

    
}
}
