/*
 * Drives the invoice grid's row actions, saving, clearing, extra windows and data validation
 * inside the invoice query window. The handlers share the window's state: invoicesList and the
 * dgInvoices grid that shows it, the txtStatus line, the PeriodoActualMes/PeriodoActualAno period,
 * the IsViendoDesdeBD flag and the databaseManager and qbManager objects. Validation runs in two
 * steps: btnValidar_Click runs ValidateInvoice on each invoice and writes a message starting with
 * ✗, ⚠ or ✓ into Status. dgInvoices_LoadingRow then reads that first character back to colour each
 * row. ExtractErrorMessage, ValidateXml and the template query methods build or read QBXML text
 * exchanged with QuickBooks through qbManager.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using FENTAZO_Desktop.QBSDK;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Data;
using System.ComponentModel;
using Microsoft.Win32;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using System.Xml.Linq;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Ventana para consultar y mostrar información detallada de facturas
    /// </summary>
    public partial class InvoiceQueryWindow : Window
    {
        /// <summary>
        /// Extrae mensaje de error específico de la respuesta XML de QuickBooks con mejor detalle
        /// </summary>
        private string ExtractErrorMessage(string responseXml)
        {
            // Tries three sources in a fixed order and returns the first that gives text. First a
            // StatusMessage element, then the first statusCode attribute when it is not "0", then
            // every element whose local name contains "Error" or "Message". Only if all three give
            // nothing does it return the generic fallback.
            try
            {
                Debug.WriteLine("=== PROCESANDO RESPUESTA DE ERROR ===");
                Debug.WriteLine($"Respuesta XML completa: {responseXml}");
                
                var xmlDoc = new System.Xml.XmlDocument();
                // LoadXml throws on text that is not well-formed XML, including an empty string.
                // The catch below turns that into a readable message instead of letting it escape
                // to the caller.
                xmlDoc.LoadXml(responseXml);

                // Buscar StatusMessage
                var statusMessageNode = xmlDoc.SelectSingleNode("//StatusMessage");
                // A StatusMessage element wins even when its text is empty, because only its
                // presence is checked, not its content.
                if (statusMessageNode != null)
                {
                    string statusMessage = statusMessageNode.InnerText;
                    Debug.WriteLine($"StatusMessage encontrado: {statusMessage}");
                    return statusMessage;
                }

                // Si no hay StatusMessage, buscar statusCode con mensajes más específicos
                var statusCodeNode = xmlDoc.SelectSingleNode("//@statusCode");
                // The XPath "//@statusCode" returns the first statusCode attribute in document
                // order. Codes on any later responses in the same document are ignored.
                if (statusCodeNode != null)
                {
                    string statusCode = statusCodeNode.Value;
                    Debug.WriteLine($"StatusCode encontrado: {statusCode}");
                    
                    // A code of "0" is skipped here and falls through to the generic element
                    // search. For example, statusCode="3" with no StatusMessage element returns
                    // "Error de conexión con QuickBooks (Código: 3)".
                    if (statusCode != "0")
                    {
                        string specificError = GetSpecificErrorMessage(statusCode);
                        return $"{specificError} (Código: {statusCode})";
                    }
                }

                // Buscar cualquier otro mensaje de error en la respuesta
                var errorNodes = xmlDoc.SelectNodes("//*[contains(local-name(), 'Error') or contains(local-name(), 'Message')]");
                // The XPath matches any element whose name merely contains "Error" or "Message",
                // so an element and its child can both match. Their texts are then joined in
                // document order, separated by "; ".
                if (errorNodes != null && errorNodes.Count > 0)
                {
                    var errorMessages = new List<string>();
                    foreach (XmlNode node in errorNodes)
                    {
                        // Blank matches are dropped, so a response whose only matching nodes are
                        // empty still ends at the generic fallback below.
                        if (!string.IsNullOrWhiteSpace(node.InnerText))
                        {
                            errorMessages.Add(node.InnerText);
                        }
                    }
                    
                    if (errorMessages.Count > 0)
                    {
                        string combinedMessage = string.Join("; ", errorMessages);
                        Debug.WriteLine($"Mensajes de error encontrados: {combinedMessage}");
                        return combinedMessage;
                    }
                }

                // This line is also reached when the status code is "0" and no element has an
                // error-like name with text.
                Debug.WriteLine("No se encontraron mensajes de error específicos");
                return "Error desconocido al abrir la factura en QuickBooks";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error procesando respuesta XML: {ex.Message}");
                // The exception text is embedded in the returned string, so callers always get a
                // displayable message and never an exception from this method.
                return $"Error al procesar la respuesta de QuickBooks: {ex.Message}";
            }
        }

        /// <summary>
        /// Valida que el XML generado sea correcto y contenga todos los nodos requeridos
        /// </summary>
        private bool ValidateXml(string xml)
        {
            // Returns false at the first missing piece, in this order: QBXML, QBXMLMsgsRq,
            // TxnDisplayModRq, then a non-blank TxnDisplayModType and a non-blank TxnID. Each
            // check uses a "//" search over the whole document, so it confirms only that the nodes
            // exist somewhere, not that they are nested inside one another.
            try
            {
                Debug.WriteLine("=== VALIDANDO XML ===");
                Debug.WriteLine($"XML a validar: {xml}");

                var xmlDoc = new System.Xml.XmlDocument();
                // A parse failure here goes to the XmlException catch. Any other failure goes to
                // the general catch. Both return false, so the caller only ever sees true or
                // false.
                xmlDoc.LoadXml(xml);

                // Validar nodos requeridos
                var qbxmlNode = xmlDoc.SelectSingleNode("//QBXML");
                if (qbxmlNode == null)
                {
                    Debug.WriteLine("❌ No se encontró nodo QBXML");
                    return false;
                }

                var msgsNode = xmlDoc.SelectSingleNode("//QBXMLMsgsRq");
                if (msgsNode == null)
                {
                    Debug.WriteLine("❌ No se encontró nodo QBXMLMsgsRq");
                    return false;
                }

                var modRqNode = xmlDoc.SelectSingleNode("//TxnDisplayModRq");
                if (modRqNode == null)
                {
                    Debug.WriteLine("❌ No se encontró nodo TxnDisplayModRq");
                    return false;
                }

                var txnTypeNode = xmlDoc.SelectSingleNode("//TxnDisplayModType");
                // TxnDisplayModType and TxnID must have non-whitespace text. The three container
                // nodes above only need to exist.
                if (txnTypeNode == null || string.IsNullOrWhiteSpace(txnTypeNode.InnerText))
                {
                    Debug.WriteLine("❌ No se encontró o está vacío el nodo TxnDisplayModType");
                    return false;
                }

                var txnIDNode = xmlDoc.SelectSingleNode("//TxnID");
                if (txnIDNode == null || string.IsNullOrWhiteSpace(txnIDNode.InnerText))
                {
                    Debug.WriteLine("❌ No se encontró o está vacío el nodo TxnID");
                    return false;
                }

                Debug.WriteLine("✅ XML válido - todos los nodos requeridos están presentes");
                return true;
            }
            catch (XmlException ex)
            {
                // The XmlException catch is listed before the general one so that malformed XML is
                // logged with its own prefix. Both paths give the same false result.
                Debug.WriteLine($"❌ Error de XML: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ Error validando XML: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Obtiene mensaje de error específico basado en el código de estado
        /// </summary>
        private string GetSpecificErrorMessage(string statusCode)
        {
            // The code arrives as the attribute's raw string, so the match is exact text. For
            // example, "03" or " 3" falls to the default "Error de QuickBooks".
            switch (statusCode)
            {
                case "1": return "Error de autenticación o permisos";
                case "2": return "Error de validación de datos";
                case "3": return "Error de conexión con QuickBooks";
                case "4": return "Error de procesamiento de solicitud";
                case "5": return "Error interno de QuickBooks";
                case "6": return "Error de formato XML";
                case "7": return "Error de versión de QBXML";
                case "8": return "Error de transacción no encontrada";
                case "9": return "Error de permisos de usuario";
                case "10": return "Error de licencia de QuickBooks";
                // Any code not listed, such as "11", gets the generic label. ExtractErrorMessage
                // still appends the numeric code after it.
                default: return "Error de QuickBooks";
            }
        }
        
        /// <summary>
        /// Maneja el evento ContextMenuOpening para verificar el item seleccionado
        /// </summary>
        private void dgInvoices_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // El menú se abre automáticamente; la selección se verifica en los eventos de click del menú
        }

        /// <summary>
        /// Maneja el click en la opción del menú contextual "Ver en QuickBooks"
        /// </summary>
        private void MenuItem_ViewInQB_Click(object sender, RoutedEventArgs e)
        {
            // Reutilizar la lógica del botón
            btnViewInQB_Click(sender, e);
        }

        /// <summary>
        /// Copia el ID de transacción al portapapeles
        /// </summary>
        private void MenuItem_CopyTxnID_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The "as" cast yields null when nothing is selected or the item is not an
                // InvoiceInfo. In that case the handler does nothing and leaves the status line
                // untouched.
                var selectedInvoice = dgInvoices.SelectedItem as InvoiceInfo;
                if (selectedInvoice != null)
                {
                    // Clipboard.SetText throws on a null string, so an invoice with no TxnID ends
                    // in the error box below rather than copying nothing.
                    Clipboard.SetText(selectedInvoice.TxnID);
                    txtStatus.Text = $"ID de transacción copiado: {selectedInvoice.TxnID}";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al copiar ID de transacción:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copia el número de referencia al portapapeles
        /// </summary>
        private void MenuItem_CopyRefNumber_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedInvoice = dgInvoices.SelectedItem as InvoiceInfo;
                if (selectedInvoice != null)
                {
                    // This follows the same rules as the TxnID copy: no selection means no action,
                    // and a null RefNumber makes SetText throw into the catch.
                    Clipboard.SetText(selectedInvoice.RefNumber);
                    txtStatus.Text = $"Número de referencia copiado: {selectedInvoice.RefNumber}";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al copiar número de referencia:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Guarda los datos consultados en la tabla Formato607_Resumenes
        /// </summary>
        private void btnGuardarBD_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both guards run before the confirmation dialog, so the user is never asked to
                // confirm an empty save or a save for period 0.
                if (invoicesList == null || !invoicesList.Any())
                {
                    MessageBox.Show("No hay datos para guardar. Primero consulte las facturas.", 
                        "Sin datos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // btnClear_Click resets both period fields to 0. After a clear, saving stays
                // blocked until something sets the period again.
                if (PeriodoActualMes == 0 || PeriodoActualAno == 0)
                {
                    MessageBox.Show("No se ha especificado un período válido.", 
                        "Período inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Confirmar operación
                var result = MessageBox.Show(
                    $"¿Está seguro de que desea guardar {invoicesList.Count} facturas del período {PeriodoActualMes}/{PeriodoActualAno} en la base de datos?\n\n" +
                    $"Esto sobrescribirá cualquier dato existente para este período.",
                    "Confirmar Guardado", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                // Answering No just returns. No save happens and the status line does not change.
                if (result == MessageBoxResult.Yes)
                {
                    // Guardar usando el método del DatabaseManager
                    databaseManager.SaveFormato607Data(PeriodoActualMes, PeriodoActualAno, invoicesList);
                    
                    // The success box, status text and log entry all come after SaveFormato607Data
                    // returns. If the save throws, none of them appear, and the catch reports the
                    // error instead.
                    MessageBox.Show(
                        $"✅ Datos guardados exitosamente en la base de datos.\n\n" +
                        $"Período: {PeriodoActualMes}/{PeriodoActualAno}\n" +
                        $"Total facturas: {invoicesList.Count}",
                        "Guardado Exitoso", MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    txtStatus.Text = $"✅ Datos guardados en BD para {PeriodoActualMes}/{PeriodoActualAno} - {invoicesList.Count} facturas";
                    
                    // Log de la operación
                    FileLogger.Info($"Datos del Formato 607 guardados: {PeriodoActualMes}/{PeriodoActualAno} - {invoicesList.Count} facturas");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error guardando datos en la base de datos:\n{ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                FileLogger.Error($"Error guardando datos del Formato 607: {ex.Message}");
            }
        }

        /// <summary>
        /// Maneja el click en la opción del menú contextual "Eliminar línea"
        /// </summary>
        private void MenuItem_DeleteLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Obtener todas las filas seleccionadas (soporta múltiples selecciones con Ctrl o Shift)
                var selectedInvoices = dgInvoices.SelectedItems.Cast<InvoiceInfo>().ToList();
                
                // The selection is copied into a list before any removal. Removing invoices from
                // the bound list changes dgInvoices.SelectedItems, which would otherwise be
                // altered while the loop walks it. Cast throws for any selected item that is not
                // an InvoiceInfo, and that exception lands in the catch.
                if (selectedInvoices.Count == 0)
                {
                    MessageBox.Show("Por favor seleccione una o más facturas para eliminar.", 
                        "Sin selección", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Construir mensaje de confirmación
                string confirmMessage;
                // One selected row shows its ID, customer and amount. Several rows show only the
                // count and the summed AmountDue. For example, amounts 100 and 250.50 give a total
                // of 350.50, formatted as currency with the current culture.
                if (selectedInvoices.Count == 1)
                {
                    var invoice = selectedInvoices[0];
                    confirmMessage = $"¿Está seguro de que desea eliminar esta factura?\n\n" +
                                   $"ID: {invoice.TxnID}\n" +
                                   $"Cliente: {invoice.CustomerFullName}\n" +
                                   $"Monto: {invoice.AmountDue:C}";
                }
                else
                {
                    var totalAmount = selectedInvoices.Sum(i => i.AmountDue);
                    confirmMessage = $"¿Está seguro de que desea eliminar {selectedInvoices.Count} facturas?\n\n" +
                                   $"Monto total: {totalAmount:C}";
                }
                
                // Confirmar eliminación
                var result = MessageBox.Show(confirmMessage, 
                    "Confirmar Eliminación", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                    
                // Removal affects only the in-memory list. Nothing here touches the database, so
                // saving afterwards writes the reduced list.
                if (result == MessageBoxResult.Yes)
                {
                    // Eliminar todas las facturas seleccionadas de la memoria
                    foreach (var invoice in selectedInvoices)
                    {
                        // Each removal is logged one invoice at a time, so a multi-row delete
                        // leaves one log line per invoice.
                        invoicesList.Remove(invoice);
                        
                        FileLogger.Info($"Factura eliminada: {invoice.TxnID} - {invoice.CustomerFullName}");
                    }
                    
                    // Actualizar DataGrid
                    dgInvoices.ItemsSource = null;
                    // Setting ItemsSource to null and back forces the grid to rebuild its rows
                    // from invoicesList, whether or not the list raises change notifications.
                    dgInvoices.ItemsSource = invoicesList;
                    
                    // Actualizar status
                    if (selectedInvoices.Count == 1)
                    {
                        txtStatus.Text = $"🗑️ Factura eliminada. Total: {invoicesList.Count} facturas";
                    }
                    else
                    {
                        txtStatus.Text = $"🗑️ {selectedInvoices.Count} facturas eliminadas. Total: {invoicesList.Count} facturas";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error eliminando facturas:\n{ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                FileLogger.Error($"Error eliminando facturas: {ex.Message}");
            }
        }

        /// <summary>
        /// Maneja el evento del botón "Limpiar"
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Limpiar DataGrid
                invoicesList.Clear();
                // The list is cleared in place rather than replaced, so the grid's ItemsSource
                // still points to the same object. Items.Refresh makes the grid show it empty.
                dgInvoices.Items.Refresh();
                
                // Deshabilitar botones
                btnViewInQB.IsEnabled = false;
                // With the list empty, the view, save and validate buttons are disabled so they
                // cannot act on nothing.
                btnGuardarBD.IsEnabled = false;
                btnValidar.IsEnabled = false;
                
                // Limpiar variables de estado
                IsViendoDesdeBD = false;
                // Zeroing the period makes the period guard in btnGuardarBD_Click reject a save
                // until a new period is set. Clearing IsViendoDesdeBD sends the next 607 summary
                // down the QuickBooks branch.
                PeriodoActualMes = 0;
                PeriodoActualAno = 0;
                
                // Restablecer valores por defecto
                cmbOrigenDatos.SelectedIndex = 0; // QuickBooks
                // The month and year combos receive int values. btnResumen607_Click later unboxes
                // SelectedValue straight to int, so the combos must hold boxed ints for that cast
                // to work.
                cmbMes.SelectedValue = DateTime.Today.Month;
                cmbAno.SelectedValue = DateTime.Today.Year;
                
                txtStatus.Text = "Datos limpiados. Listo para nueva consulta.";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error limpiando datos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Diagnóstico completo de la base de datos y las cuentas
        /// </summary>
        private void DiagnoseDatabaseAndAccounts()
        {
            try
            {
                Debug.WriteLine("=== DIAGNÓSTICO DE BASE DE DATOS Y CUENTAS ===");
                
                // Results go only to the debug output and nothing is shown to the user. With no
                // manager, or one that is not initialised, the method stops after one log line.
                if (databaseManager == null || !databaseManager.IsInitialized)
                {
                    Debug.WriteLine("❌ ERROR: DatabaseManager no disponible o no inicializado");
                    return;
                }
                
                Debug.WriteLine("✅ DatabaseManager está disponible e inicializado");
                
                // Verificar si la tabla Accounts existe
                string checkTableQuery = "SELECT name FROM sqlite_master WHERE type='table' AND name='Accounts'";
                // The table check queries sqlite_master, so one row back means a table named
                // Accounts exists. No rows, or a null result, leads to the "does not exist"
                // branch.
                var tableResult = databaseManager.ExecuteQuery(checkTableQuery);
                
                // The three queries below run only when the table exists. Each one null-checks its
                // own result, so a failed count does not stop the sample listing.
                if (tableResult != null && tableResult.Rows.Count > 0)
                {
                    Debug.WriteLine("✅ Tabla 'Accounts' existe en la base de datos");
                    
                    // Contar total de cuentas
                    string countQuery = "SELECT COUNT(*) as Total FROM Accounts";
                    var countResult = databaseManager.ExecuteQuery(countQuery);
                    if (countResult != null && countResult.Rows.Count > 0)
                    {
                        int totalCount = Convert.ToInt32(countResult.Rows[0]["Total"]);
                        Debug.WriteLine($"📊 Total de cuentas en la tabla: {totalCount}");
                    }
                    
                    // Contar cuentas con categorías no vacías
                    string countWithCategoriesQuery = "SELECT COUNT(*) as Total FROM Accounts WHERE Category IS NOT NULL AND Category != ''";
                    // An account counts as categorised only when Category is neither NULL nor an
                    // empty string. The sample query below uses the same condition.
                    var countWithCategoriesResult = databaseManager.ExecuteQuery(countWithCategoriesQuery);
                    if (countWithCategoriesResult != null && countWithCategoriesResult.Rows.Count > 0)
                    {
                        int withCategories = Convert.ToInt32(countWithCategoriesResult.Rows[0]["Total"]);
                        Debug.WriteLine($"📊 Cuentas con categoría asignada: {withCategories}");
                    }
                    
                    // Mostrar algunas cuentas de ejemplo
                    string sampleQuery = "SELECT Name, Category FROM Accounts WHERE Category IS NOT NULL AND Category != '' LIMIT 5";
                    // LIMIT 5 caps the sample, so at most five name→category pairs are logged,
                    // however many accounts qualify.
                    var sampleResult = databaseManager.ExecuteQuery(sampleQuery);
                    if (sampleResult != null && sampleResult.Rows.Count > 0)
                    {
                        Debug.WriteLine("📋 Ejemplos de cuentas con categoría:");
                        foreach (DataRow row in sampleResult.Rows)
                        {
                            // The "?." and "?? ''" guards turn missing values into empty text, so
                            // each sample line still prints.
                            string name = row["Name"]?.ToString() ?? "";
                            string category = row["Category"]?.ToString() ?? "";
                            Debug.WriteLine($"   - '{name}' -> '{category}'");
                        }
                    }
                }
                else
                {
                    Debug.WriteLine("❌ ERROR: Tabla 'Accounts' NO existe en la base de datos");
                }
                
                Debug.WriteLine("=== FIN DIAGNÓSTICO ===");
                
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"❌ ERROR en DiagnoseDatabaseAndAccounts: {ex.Message}");
                Debug.WriteLine($"❌ StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Requires a live QuickBooks connection. It then opens TemplateQueryWindow non-modally and
        /// without an Owner, handing it the same qbManager, so this window stays usable while the
        /// template window is open.
        /// </summary>
        private void btnQueryTemplates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Verificar que hay una conexión activa con QuickBooks
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show(
                        "No hay conexión activa con QuickBooks. Por favor, conecte desde la ventana principal primero.", 
                        "Conexión Requerida", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Warning);
                    return;
                }

                txtStatus.Text = "Abriendo ventana de consulta de templates...";

                // Crear y mostrar la ventana de consulta de templates
                var templateQueryWindow = new TemplateQueryWindow(qbManager);
                // Show returns at once, so the status line on the next line is set while the
                // template window is still open.
                templateQueryWindow.Show();

                txtStatus.Text = "Ventana de consulta de templates abierta.";
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Error abriendo ventana de templates: " + ex.Message;
                MessageBox.Show(
                    "Error abriendo ventana de consulta de templates: " + ex.Message, 
                    "Error", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the Formato 607 summary for the month and year chosen in the combos, not for
        /// PeriodoActualMes/PeriodoActualAno. Data saved in the database needs no QuickBooks
        /// connection, while data from QuickBooks does.
        /// </summary>
        private void btnResumen607_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (invoicesList == null || !invoicesList.Any())
                {
                    MessageBox.Show(
                        "No hay datos de facturas cargados. Por favor, consulte facturas primero.", 
                        "Sin datos", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Warning);
                    return;
                }

                txtStatus.Text = "Generando resumen del Formato 607...";

                // Obtener el período seleccionado
                int selectedMonth = (int)cmbMes.SelectedValue;
                // Both casts unbox SelectedValue. A null or non-int value throws, and the catch
                // below reports it.
                int selectedYear = (int)cmbAno.SelectedValue;
                
                // Calcular fechas del período para el resumen
                var periodStart = new DateTime(selectedYear, selectedMonth, 1);
                // The last day of the month comes from the first day of the next month minus one
                // day. Month 2 in a leap year ends on day 29. For month 12, AddMonths rolls into
                // the next year and stepping back one day gives day 31 of month 12.
                var periodEnd = periodStart.AddMonths(1).AddDays(-1);

                Resumen607Window resumenWindow;
                
                // Verificar si estamos viendo datos desde BD
                if (IsViendoDesdeBD)
                {
                    // Cargar datos desde BD
                    var savedData = databaseManager.GetFormato607Resumenes(selectedMonth, selectedYear);
                    // In the database branch the summary window receives saved rows, not
                    // invoicesList, plus a trailing true flag. The period start and end dates
                    // above go unused on this path.
                    resumenWindow = new Resumen607Window(savedData, selectedMonth, selectedYear, true);
                }
                else
                {
                    // Verificar conexión con QB solo si no estamos viendo datos de BD
                    if (qbManager == null || !qbManager.IsConnected)
                    {
                        MessageBox.Show(
                            "No hay conexión activa con QuickBooks. Por favor, conecte desde la ventana principal primero.", 
                            "Conexión Requerida", 
                            MessageBoxButton.OK, 
                            MessageBoxImage.Warning);
                        return;
                    }
                    
                    // Usar datos directos de QB
                    resumenWindow = new Resumen607Window(invoicesList, periodStart, periodEnd);
                }
                // Setting Owner and opening with ShowDialog makes the summary modal over this
                // window. The success text below appears only after the summary window closes.
                resumenWindow.Owner = this;
                resumenWindow.ShowDialog();

                txtStatus.Text = "Resumen del Formato 607 generado exitosamente.";
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Error generando resumen 607: " + ex.Message;
                MessageBox.Show(
                    "Error generando el resumen del Formato 607: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Consulta los templates disponibles usando TemplateQueryRq
        /// </summary>
        public List<TemplateInfo> QueryTemplates()
        {
            // The list is created outside the try, so the caller always gets a list. After a
            // failure it holds whatever was added before the exception, which may be nothing.
            var templates = new List<TemplateInfo>();

            try
            {
                txtStatus.Text = "Consultando templates de QuickBooks...";

                string xmlRequest = BuildTemplateQueryRq();
                
                // Log del XML generado para debugging
                Debug.WriteLine("=== TEMPLATE QUERY START ===");
                System.Diagnostics.Debug.WriteLine($"XML Request: {xmlRequest}");

                // ProcessRequest is the single round trip to QuickBooks. Any failure, including
                // one caused by a missing connection object, goes to the catch at the end of the
                // method.
                string xmlResponse = qbManager.ProcessRequest(xmlRequest);
                System.Diagnostics.Debug.WriteLine($"XML Response: {xmlResponse}");

                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(xmlResponse);

                // Buscar diferentes tipos de nodos de templates
                // 1. Templates estándar
                var templateNodes = xmlDoc.SelectNodes("//TemplateRet");
                
                // 2. Formularios personalizados
                var formNodes = xmlDoc.SelectNodes("//FormRet");
                
                // 3. Reports personalizados
                var reportNodes = xmlDoc.SelectNodes("//ReportRet");

                // ReportRet nodes are counted for the log only. No entry in the returned list ever
                // comes from them.
                System.Diagnostics.Debug.WriteLine($"TemplateRet nodes found: {templateNodes?.Count ?? 0}");
                System.Diagnostics.Debug.WriteLine($"FormRet nodes found: {formNodes?.Count ?? 0}");
                System.Diagnostics.Debug.WriteLine($"ReportRet nodes found: {reportNodes?.Count ?? 0}");

                // Procesar templates estándar
                if (templateNodes != null)
                {
                    // A TemplateRet becomes a TemplateInfo only when its Name is not blank. ListID
                    // falls back to an empty string, and every entry is tagged "Factura" whatever
                    // its TemplateType.
                    foreach (XmlNode node in templateNodes)
                    {
                        string name = GetNodeValue(node, "Name");
                        string templateType = GetNodeValue(node, "TemplateType");
                        
                        // Solo agregar si tiene nombre válido
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            templates.Add(new TemplateInfo
                            {
                                ListID = GetNodeValue(node, "ListID") ?? string.Empty,
                                Name = name,
                                Type = templateType,
                                ComprobanteType = "Factura", // Asumido por defecto
                                Description = $"Template de tipo {templateType}"
                            });
                        }
                    }
                }

                // Procesar formularios personalizados si no hay templates estándar
                if (templates.Count == 0 && formNodes != null)
                {
                    // FormRet nodes are read only when the TemplateRet pass added nothing. For
                    // example, a response with two named TemplateRet nodes and three FormRet nodes
                    // returns just the two templates.
                    foreach (XmlNode node in formNodes)
                    {
                        string name = GetNodeValue(node, "Name");
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            templates.Add(new TemplateInfo
                            {
                                ListID = GetNodeValue(node, "ListID") ?? string.Empty,
                                Name = name,
                                Type = "Form",
                                ComprobanteType = "Factura",
                                Description = "Formulario personalizado"
                            });
                        }
                    }
                }

                System.Diagnostics.Debug.WriteLine($"Total templates parsed: {templates.Count}");
                txtStatus.Text = $"Templates consultados: {templates.Count} encontrados.";
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error consultando templates: {ex.Message}";
                System.Diagnostics.Debug.WriteLine("=== TEMPLATE QUERY ERROR ===");
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                System.Diagnostics.Debug.WriteLine("=== END TEMPLATE QUERY ERROR ===");
            }

            // The method never throws. Errors show only in txtStatus and the debug output, and the
            // caller receives the list as it stands.
            return templates;
        }

        /// <summary>
        /// Construye el XML TemplateQueryRq para consultar templates
        /// </summary>
        private string BuildTemplateQueryRq()
        {
            // The qbxml version goes into the processing instruction on the next lines. The
            // request therefore uses whatever version GetDetectedQBXMLVersion reports.
            string qbxmlVersion = GetDetectedQBXMLVersion();

            var sb = new System.Text.StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append($"<?qbxml version=\"{qbxmlVersion}\"?>");
            sb.Append("<QBXML>");
            // continueOnError makes QuickBooks keep processing later requests in the message set
            // after an error. Here the set holds a single TemplateQueryRq, which has no child
            // elements and so no filters.
            sb.Append("<QBXMLMsgsRq onError=\"continueOnError\">");
            // TemplateQueryRq consulta de solo lectura de templates de QuickBooks.
            sb.Append("<TemplateQueryRq>");
            // Filtros omitidos intencionalmente para recuperar todos los templates disponibles
            // (uso recomendado de lectura). Aqui no se usa <MaxReturned> ni filtros de nombre/tipo.
            sb.Append("</TemplateQueryRq>");
            sb.Append("</QBXMLMsgsRq>");
            sb.Append("</QBXML>");

            return sb.ToString();
        }

        /// <summary>
        /// Limpia recursos del control
        /// </summary>
        public void Cleanup()
        {
            try
            {
                // The database manager is disposed first and then its reference is cleared.
                // Calling Cleanup twice is harmless because the null check skips the second
                // dispose.
                if (databaseManager != null)
                {
                    databaseManager.Dispose();
                    databaseManager = null;
                }
                
                // qbManager is only dereferenced, not disposed. Its connection stays with whoever
                // else holds it. Handlers that check qbManager for null will afterwards report
                // that there is no connection.
                qbManager = null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error limpiando control: {ex.Message}");
            }
        }

        /// <summary>
        /// Valida el RNC/Cédula del cliente
        /// </summary>
        private ValidationResult ValidateRNCCedula(InvoiceInfo invoice)
        {
            var result = new ValidationResult();
            // A null account number becomes empty text and surrounding spaces are trimmed, so both
            // null and "   " fail the empty check below.
            string rnc = invoice.CustomerAccountNo?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(rnc))
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("RNC/Cédula vacío");
                result.Message = "✗ RNC/Cédula vacío";
                return result;
            }

            // Verificar que tenga 9 o 11 dígitos
            string cleanRNC = new string(rnc.Where(char.IsDigit).ToArray());

            // Only digits are counted, so separators do not matter. For example, "001-1234567-8"
            // becomes "00112345678", which has 11 digits and passes. A value with no digits at all
            // has length 0 and fails here.
            if (cleanRNC.Length != 9 && cleanRNC.Length != 11)
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("RNC/Cédula debe tener 9 o 11 dígitos");
                result.Message = "✗ RNC/Cédula debe tener 9 o 11 dígitos";
                return result;
            }

            // Verificar que comience con 0, 1, 4 o 5
            if (cleanRNC.Length > 0 && cleanRNC[0] != '0' && cleanRNC[0] != '1' && cleanRNC[0] != '4' && cleanRNC[0] != '5')
            {
                // The first digit must be 0, 1, 4 or 5. For example, "23456789" is rejected here,
                // while the 11-digit example above starts with '0' and passes.
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("RNC/Cédula debe comenzar con 0, 1, 4 o 5");
                result.Message = "✗ RNC/Cédula debe comenzar con 0, 1, 4 o 5";
                return result;
            }

            // On success the ValidationResult is returned as constructed, without setting any
            // field. ValidateInvoice reads only its Errors list.
            return result;
        }

        /// <summary>
        /// Valida la longitud del NCF
        /// </summary>
        private ValidationResult ValidateNCFLength(InvoiceInfo invoice)
        {
            var result = new ValidationResult();
            // NCF is not null-coalesced, but IsNullOrWhiteSpace accepts null, so a missing NCF is
            // reported as "NCF vacío".
            string ncf = invoice.NCF;

            if (string.IsNullOrWhiteSpace(ncf))
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("NCF vacío");
                result.Message = "✗ NCF vacío";
                return result;
            }

            // Only outer whitespace is trimmed. Inner spaces count toward the length checked
            // below.
            string cleanNCF = ncf.Trim();

            // Verificar formato según prefijo
            if (cleanNCF.StartsWith("B"))
            {
                // A prefix of uppercase B requires exactly 11 characters. For example,
                // "B0100000001" passes, while "B01000001" (9 characters) fails.
                if (cleanNCF.Length != 11)
                {
                    result.IsValid = false;
                    result.Level = ValidationLevel.Error;
                    result.Errors.Add("NCF tipo B debe tener 11 caracteres");
                    result.Message = "✗ NCF tipo B debe tener 11 caracteres";
                    return result;
                }
            }
            else if (cleanNCF.StartsWith("E"))
            {
                // A prefix of uppercase E requires exactly 13 characters, for example
                // "E310000000001". The check is case-sensitive, so lowercase "b" or "e" falls to
                // the else branch.
                if (cleanNCF.Length != 13)
                {
                    result.IsValid = false;
                    result.Level = ValidationLevel.Error;
                    result.Errors.Add("NCF tipo E debe tener 13 caracteres");
                    result.Message = "✗ NCF tipo E debe tener 13 caracteres";
                    return result;
                }
            }
            else
            {
                // Any other first character is an error, regardless of the NCF's length.
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Errors.Add("NCF debe comenzar con B o E");
                result.Message = "✗ NCF debe comenzar con B o E";
                return result;
            }

            return result;
        }

        /// <summary>
        /// Valida que exista el tipo de ingreso (Category)
        /// </summary>
        private ValidationResult ValidateTipoIngreso(InvoiceInfo invoice)
        {
            var result = new ValidationResult();
            string category = invoice.Category;

            // A missing category is recorded as a warning, not an error. ValidateInvoice copies
            // this method's Warnings list and nothing else from its result.
            if (string.IsNullOrWhiteSpace(category))
            {
                result.IsValid = false;
                result.Level = ValidationLevel.Warning;
                result.Warnings.Add("Falta tipo de ingreso/categoría");
                result.Message = "⚠ Falta tipo de ingreso/categoría";
                return result;
            }
            return result;
        }

        /// <summary>
        /// Valida una factura completa aplicando todas las validaciones
        /// </summary>
        private ValidationResult ValidateInvoice(InvoiceInfo invoice)
        {
            var result = new ValidationResult();

            // Ejecutar todas las validaciones
            var rncValidation = ValidateRNCCedula(invoice);
            // All three checks always run, so one invoice can collect up to two errors (RNC and
            // NCF) and one warning.
            var ncfValidation = ValidateNCFLength(invoice);
            var tipoIngresoValidation = ValidateTipoIngreso(invoice);

            // Consolidar errores y advertencias
            result.Errors.AddRange(rncValidation.Errors);
            // Only Errors are taken from the RNC and NCF checks, and only Warnings from the
            // category check. The sub-results' own Message, Level and IsValid are discarded.
            result.Errors.AddRange(ncfValidation.Errors);
            result.Warnings.AddRange(tipoIngresoValidation.Warnings);

            // Determinar nivel y mensaje
            if (result.Errors.Count > 0)
            {
                // Errors take priority, and the message lists only them. For example, a 10-digit
                // RNC with an empty category gives "✗ RNC/Cédula debe tener 9 o 11 dígitos", with
                // no mention of the warning.
                result.IsValid = false;
                result.Level = ValidationLevel.Error;
                result.Message = "✗ " + string.Join("; ", result.Errors);
            }
            else if (result.Warnings.Count > 0)
            {
                // A warning alone still makes IsValid false, but with Warning level and a message
                // starting with ⚠.
                result.IsValid = false;  // No está completamente válida, hay advertencias
                result.Level = ValidationLevel.Warning;
                result.Message = "⚠ " + string.Join("; ", result.Warnings);
            }
            else
            {
                result.IsValid = true;
                result.Level = ValidationLevel.Success;
                result.Message = "✓ Válido";
            }

            return result;
        }

        /// <summary>
        /// Aplica estilo visual a una fila según su validación
        /// </summary>
        private void ApplyValidationStyle(DataGridRow row, ValidationResult validation)
        {
            // A null row or result is ignored. A Level outside these three cases leaves the row's
            // background as it was.
            if (row != null && validation != null)
            {
                // A new brush is parsed from its hex string on every call. Each row gets its own
                // brush instance.
                switch (validation.Level)
                {
                    case ValidationLevel.Error:
                        row.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEBEE"));
                        break;
                    case ValidationLevel.Warning:
                        row.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF9C4"));
                        break;
                    case ValidationLevel.Success:
                        row.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F5E9"));
                        break;
                }
            }
        }

        /// <summary>
        /// Aplica estilo visual a una fila cuando se carga en el DataGrid
        /// </summary>
        private void dgInvoices_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Only InvoiceInfo rows are styled. The level is worked out again from the first
            // character of Status, because that string is all the validation leaves on the
            // invoice.
            var invoice = e.Row.Item as InvoiceInfo;
            if (invoice != null)
            {
                ValidationLevel level = ValidationLevel.Success;
                // Status is compared by its leading symbol, which matches the prefixes
                // ValidateInvoice writes. A Status starting with neither ✗ nor ⚠, including text
                // from before any validation, is styled as Success.
                if (invoice.Status.StartsWith("✗"))
                {
                    level = ValidationLevel.Error;
                }
                else if (invoice.Status.StartsWith("⚠"))
                {
                    level = ValidationLevel.Warning;
                }

                // A throwaway ValidationResult with only Level set is enough, because
                // ApplyValidationStyle reads nothing else.
                var validation = new ValidationResult { Level = level };
                ApplyValidationStyle(e.Row, validation);
            }
        }

        /// <summary>
        /// Maneja el evento del botón "Validar"
        /// </summary>
        private void btnValidar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty or missing list only sets a status line. No dialog is shown.
                if (invoicesList == null || invoicesList.Count == 0)
                {
                    txtStatus.Text = "⚠ No hay datos para validar. Primero consulta las facturas.";
                    return;
                }

                int errorCount = 0;
                int warningCount = 0;
                int successCount = 0;

                // Validar cada factura
                foreach (var invoice in invoicesList)
                {
                    // Each invoice's Status is overwritten with the new message, replacing any
                    // earlier result. Every Level is one of the three counted cases, so the three
                    // counters always add up to the list's count.
                    var validation = ValidateInvoice(invoice);

                    // Actualizar el status en el invoice
                    invoice.Status = validation.Message;

                    // Contar por tipo
                    switch (validation.Level)
                    {
                        case ValidationLevel.Error:
                            errorCount++;
                            break;
                        case ValidationLevel.Warning:
                            warningCount++;
                            break;
                        case ValidationLevel.Success:
                            successCount++;
                            break;
                    }
                }

                // Refrescar el DataGrid para reaplicar los estilos
                dgInvoices.Items.Refresh();

                // The summary is written after Items.Refresh, which rebuilds the grid rows. That
                // rebuild is what lets dgInvoices_LoadingRow recolour them from the new Status
                // values.
                txtStatus.Text = $"✅ Validación completada: {errorCount} errores, {warningCount} advertencias, {successCount} correctos";
                System.Diagnostics.Debug.WriteLine($"Validación completada: {errorCount} errores, {warningCount} advertencias, {successCount} correctos");
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"❌ Error durante la validación: {ex.Message}";
                System.Diagnostics.Debug.WriteLine($"Error en validación: {ex.Message}");
            }
        }
    }
}
