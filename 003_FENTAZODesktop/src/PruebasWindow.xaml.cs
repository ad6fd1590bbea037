/*
 * A test window for sending hand-written qbXML requests through the shared QBSDKManager and
 * inspecting the raw responses. The constructor shows the connection state and loads the first
 * template. After that, the combo box swaps templates into the query editor. The send handler runs
 * checks in this order: a live connection, non-empty text, then ValidateXMLStructure. Only then
 * does ExecuteQueryWithTimeout run the request on a pool thread, racing it against a 30-second
 * timer. The result fills the response box. Every handler reports progress or errors in
 * txtQueryInfo, so each action overwrites the previous status. The clipboard and save buttons act
 * only on the response text.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Ventana de pruebas de consultas QuickBooks Desktop
    /// </summary>
    public partial class PruebasWindow : Window
    {
        /// <summary>
        /// May be null; every use checks it before calling. UpdateQBSDKManager replaces it after a
        /// reconnect.
        /// </summary>
        private QBSDKManager qbManager;

        public PruebasWindow(QBSDKManager qbManager)
        {
            InitializeComponent();
            this.qbManager = qbManager;
            
            // Choosing a different entry immediately replaces the editor text, discarding any
            // edits the user made to the current query.
            cmbQueryType.SelectionChanged += CmbQueryType_SelectionChanged;
            UpdateConnectionStatus();
            // Loads the invoice template directly, so the editor is filled even if the combo box
            // starts with no selection.
            LoadQueryTemplate(0);
        }

        private void UpdateConnectionStatus()
        {
            // IsConnected is read inside a try, so a failing status check shows an orange error
            // line instead of closing the window.
            try
            {
                if (qbManager != null && qbManager.IsConnected)
                {
                    txtConnectionStatus.Text = "Conectado";
                    txtConnectionStatus.Foreground = System.Windows.Media.Brushes.Green;
                }
                else
                {
                    txtConnectionStatus.Text = "Desconectado";
                    txtConnectionStatus.Foreground = System.Windows.Media.Brushes.Red;
                }
            }
            catch (Exception ex)
            {
                txtConnectionStatus.Text = "Error: " + ex.Message;
                txtConnectionStatus.Foreground = System.Windows.Media.Brushes.Orange;
            }
        }

        private void CmbQueryType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected; that case leaves the editor untouched.
            if (cmbQueryType.SelectedIndex >= 0)
            {
                LoadQueryTemplate(cmbQueryType.SelectedIndex);
            }
        }

        /// <summary>
        /// Indexed directly by cmbQueryType.SelectedIndex, so the order of these strings must match
        /// the order of the combo box items.
        /// </summary>
        private readonly string[] queryTemplates = new string[]
        {
            // Consulta de Facturas
            @"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""16.0""?>
<QBXML>
  <QBXMLMsgsRq onError=""stopOnError"">
    <InvoiceQueryRq>
      <TxnDateRangeFilter>
        <FromTxnDate>2025-01-01</FromTxnDate>
        <ToTxnDate>2025-12-31</ToTxnDate>
      </TxnDateRangeFilter>
    </InvoiceQueryRq>
  </QBXMLMsgsRq>
</QBXML>",

            // Consulta de Clientes
            @"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""16.0""?>
<QBXML>
  <QBXMLMsgsRq onError=""stopOnError"">
    <CustomerQueryRq>
      <ActiveStatus>All</ActiveStatus>
    </CustomerQueryRq>
  </QBXMLMsgsRq>
</QBXML>",

            // Consulta de Items
            @"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""16.0""?>
<QBXML>
  <QBXMLMsgsRq onError=""stopOnError"">
    <ItemQueryRq>
      <ActiveStatus>All</ActiveStatus>
    </ItemQueryRq>
  </QBXMLMsgsRq>
</QBXML>",

            // Consulta de Pagos Recibidos
            @"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""16.0""?>
<QBXML>
  <QBXMLMsgsRq onError=""stopOnError"">
    <ReceivePaymentQueryRq>
      <TxnDateRangeFilter>
        <FromTxnDate>2025-01-01</FromTxnDate>
        <ToTxnDate>2025-12-31</ToTxnDate>
      </TxnDateRangeFilter>
    </ReceivePaymentQueryRq>
  </QBXMLMsgsRq>
</QBXML>",

            // Consulta Personalizada
            @"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""16.0""?>
<QBXML>
  <QBXMLMsgsRq onError=""stopOnError"">
    <!-- Escribe tu consulta personalizada aquí -->
    <CustomQueryRq>
      <CustomField1>Valor1</CustomField1>
      <CustomField2>Valor2</CustomField2>
    </CustomQueryRq>
  </QBXMLMsgsRq>
</QBXML>"
        };

        private void LoadQueryTemplate(int templateIndex)
        {
            // An out-of-range index is ignored silently, keeping whatever text the editor already
            // has.
            if (templateIndex >= 0 && templateIndex < queryTemplates.Length)
            {
                txtQueryXML.Text = queryTemplates[templateIndex];
            }
        }

        /// <summary>
        /// async void, so any exception escaping this method would go unobserved; the catch blocks
        /// below turn every failure into a message box.
        /// </summary>
        private async void btnSendQuery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Verificar conexión
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show("❌ No hay conexión activa con QuickBooks.\n\nPor favor, conéctese primero desde la ventana principal.", 
                                  "Error de Conexión", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Leading whitespace is trimmed here, which lets the "<?xml" prefix check in the
                // validator pass for pasted text.
                string queryXml = txtQueryXML.Text.Trim();
                
                if (string.IsNullOrWhiteSpace(queryXml))
                {
                    MessageBox.Show("❌ Por favor, ingrese un XML de consulta válido.", 
                                  "XML Vacío", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Validar XML antes de enviar
                var validationResult = ValidateXMLStructure(queryXml);
                // Validation failures stop the handler before the button is disabled, so no
                // QuickBooks call is made for malformed input.
                if (!validationResult.isValid)
                {
                    MessageBox.Show($"❌ Error en la estructura del XML:\n\n{validationResult.errors}", 
                                  "XML Inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Deshabilitar botón y mostrar progreso
                btnSendQuery.IsEnabled = false;
                // Disabling the button prevents a second request from starting while this one is
                // awaited. The finally block restores it.
                btnSendQuery.Content = "⏳ Procesando...";
                txtQueryInfo.Text = "Enviando consulta a QuickBooks...";

                // Ejecutar la consulta
                string response = await ExecuteQueryWithTimeout(queryXml);

                // Mostrar la respuesta
                txtResponseXML.Text = response;
                // Builds the size/type summary from both the request and the raw response.
                UpdateQueryInfo(queryXml, response);

                // Mensaje de éxito
                txtQueryInfo.Text = $"✅ Consulta ejecutada exitosamente - {DateTime.Now:HH:mm:ss}";
                
                MessageBox.Show("✅ Consulta ejecutada exitosamente.\n\nLa respuesta se ha mostrado en el panel derecho.", 
                              "Consulta Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (TimeoutException timeoutEx)
            {
                // Reached only when the 30-second timer wins the race in ExecuteQueryWithTimeout.
                // Any error from QuickBooks itself arrives in the next catch instead.
                string errorMessage = $"⏰ Timeout alcanzado:\n\n{timeoutEx.Message}\n\n💡 Recomendaciones:\n" +
                                    $"• Verifique que QuickBooks esté respondiendo\n• Considere simplificar la consulta\n• Intente nuevamente en unos momentos";
                
                txtResponseXML.Text = $"TIMEOUT:\n{errorMessage}";
                txtQueryInfo.Text = $"⏰ Timeout en consulta - {DateTime.Now:HH:mm:ss}";
                
                MessageBox.Show(errorMessage, "Timeout de Consulta", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // ExecuteQueryWithTimeout wraps failures. ex.Message therefore carries its prefix,
                // and the original error text appears under "Detalle interno".
                string errorMessage = $"❌ Error ejecutando consulta:\n\n{ex.Message}";
                
                if (ex.InnerException != null)
                {
                    errorMessage += $"\n\nDetalle interno:\n{ex.InnerException.Message}";
                }

                txtResponseXML.Text = $"ERROR:\n{errorMessage}";
                txtQueryInfo.Text = $"❌ Error en consulta - {DateTime.Now:HH:mm:ss}";

                MessageBox.Show(errorMessage, "Error de Consulta", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Rehabilitar botón
                btnSendQuery.IsEnabled = true;
                // Runs on every path, including early returns inside the try, so the button never
                // stays disabled.
                btnSendQuery.Content = "🚀 Enviar Consulta";
            }
        }

        /// <summary>
        /// Type detection is a plain substring test checked in this order. The first element name
        /// found wins, and anything else is labelled custom.
        /// </summary>
        private void UpdateQueryInfo(string queryXml, string responseXml)
        {
            try
            {
                var info = new StringBuilder();
                info.AppendLine($"📊 Consulta ejecutada: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                info.AppendLine($"📤 Tamaño consulta: {queryXml.Length} caracteres");
                info.AppendLine($"📥 Tamaño respuesta: {responseXml.Length} caracteres");
                
                // Analizar tipo de consulta
                if (queryXml.Contains("InvoiceQueryRq"))
                    info.AppendLine("🏷️ Tipo: Consulta de Facturas");
                else if (queryXml.Contains("CustomerQueryRq"))
                    info.AppendLine("🏷️ Tipo: Consulta de Clientes");
                else if (queryXml.Contains("ItemQueryRq"))
                    info.AppendLine("🏷️ Tipo: Consulta de Items");
                else if (queryXml.Contains("ReceivePaymentQueryRq"))
                    info.AppendLine("🏷️ Tipo: Consulta de Pagos");
                else
                    info.AppendLine("🏷️ Tipo: Consulta Personalizada");

                // Verificar códigos de estado en la respuesta
                if (responseXml.Contains("StatusCode") && responseXml.Contains("StatusMessage"))
                {
                    // Only notes that both status element names appear somewhere. The actual code
                    // or message value is not parsed or shown.
                    info.AppendLine("⚠️ La respuesta contiene códigos de estado");
                }

                txtQueryInfo.Text = info.ToString();
            }
            catch (Exception ex)
            {
                txtQueryInfo.Text = $"Error actualizando información: {ex.Message}";
            }
        }

        private void btnClearQuery_Click(object sender, RoutedEventArgs e)
        {
            txtQueryXML.Clear();
            txtQueryInfo.Text = "Consulta limpiada";
        }

        private void btnLoadTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (cmbQueryType.SelectedIndex >= 0)
            {
                LoadQueryTemplate(cmbQueryType.SelectedIndex);
                // cmbQueryType.Text is the display text of the selected item, used only for the
                // status line.
                txtQueryInfo.Text = "Plantilla cargada: " + cmbQueryType.Text;
            }
        }

        private void btnCopyResponse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(txtResponseXML.Text))
                {
                    // Clipboard access can throw when another process holds the clipboard; the
                    // catch reports that instead of failing.
                    Clipboard.SetText(txtResponseXML.Text);
                    txtQueryInfo.Text = "✅ Respuesta copiada al portapapeles";
                }
                else
                {
                    txtQueryInfo.Text = "❌ No hay respuesta para copiar";
                }
            }
            catch (Exception ex)
            {
                txtQueryInfo.Text = "❌ Error copiando: " + ex.Message;
            }
        }

        private void btnClearResponse_Click(object sender, RoutedEventArgs e)
        {
            txtResponseXML.Clear();
            txtQueryInfo.Text = "Respuesta limpiada";
        }

        private void btnSaveResponse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(txtResponseXML.Text))
                {
                    txtQueryInfo.Text = "❌ No hay respuesta para guardar";
                    return;
                }

                // The default file name embeds the current date and time to the second, so
                // repeated saves do not propose the same name.
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Guardar Respuesta XML",
                    Filter = "Archivos XML (*.xml)|*.xml|Todos los archivos (*.*)|*.*",
                    DefaultExt = "xml",
                    FileName = $"QB_Response_{DateTime.Now:yyyyMMdd_HHmmss}.xml"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // Encoding.UTF8 writes a byte-order mark before the text.
                    File.WriteAllText(saveDialog.FileName, txtResponseXML.Text, Encoding.UTF8);
                    txtQueryInfo.Text = $"✅ Respuesta guardada en: {Path.GetFileName(saveDialog.FileName)}";
                }
            }
            catch (Exception ex)
            {
                txtQueryInfo.Text = $"❌ Error guardando: {ex.Message}";
            }
        }

        /// <summary>
        /// Valida la estructura básica del XML para QuickBooks
        /// </summary>
        private (bool isValid, string errors) ValidateXMLStructure(string xmlContent)
        {
            // Checks run cheapest first, and the first failure is returned with its message. The
            // order is substring tests for the declarations and wrapper tags, then a known request
            // element, then a tag-count balance, then a real XML parse.
            try
            {
                if (string.IsNullOrWhiteSpace(xmlContent))
                {
                    return (false, "El XML está vacío o contiene solo espacios en blanco.");
                }

                // Verificar estructura básica
                if (!xmlContent.TrimStart().StartsWith("<?xml"))
                {
                    return (false, "El XML debe comenzar con la declaración <?xml version=\"1.0\" encoding=\"utf-8\"?>");
                }

                if (!xmlContent.Contains("<?qbxml"))
                {
                    return (false, "El XML debe contener la declaración <?qbxml version=\"16.0\"?>");
                }

                if (!xmlContent.Contains("<QBXML>") || !xmlContent.Contains("</QBXML>"))
                {
                    return (false, "El XML debe contener las etiquetas <QBXML> y </QBXML>");
                }

                if (!xmlContent.Contains("<QBXMLMsgsRq") || !xmlContent.Contains("</QBXMLMsgsRq>"))
                {
                    return (false, "El XML debe contener las etiquetas <QBXMLMsgsRq> y </QBXMLMsgsRq>");
                }

                // Verificar que contenga alguna consulta válida
                string[] validQueries = {
                    "InvoiceQueryRq", "CustomerQueryRq", "ItemQueryRq", 
                    "ReceivePaymentQueryRq", "AccountQueryRq", "VendorQueryRq"
                };

                // A request counts only if both its opening and closing tags appear; a
                // self-closing request element does not match.
                bool hasValidQuery = false;
                foreach (var query in validQueries)
                {
                    if (xmlContent.Contains($"<{query}") && xmlContent.Contains($"</{query}>"))
                    {
                        hasValidQuery = true;
                        break;
                    }
                }

                if (!hasValidQuery)
                {
                    return (false, "El XML debe contener un tipo de consulta válido (InvoiceQueryRq, CustomerQueryRq, etc.)");
                }

                // Verificar que las etiquetas estén balanceadas (validación básica)
                int openTags = xmlContent.Split('<').Length - 1;
                // Every '<' is counted above, including those of closing tags, declarations and
                // comments. Those are subtracted before the comparison.
                int closeTags = xmlContent.Split(new string[] { "</" }, StringSplitOptions.None).Length - 1;
                int declarationTags = xmlContent.Split(new string[] { "<?xml", "<?qbxml" }, StringSplitOptions.None).Length - 1;
                int commentTags = xmlContent.Split(new string[] { "<!--" }, StringSplitOptions.None).Length - 1;
                
                // Worked example with the customer template: 10 '<' characters, 4 "</", 2
                // declarations and 0 comments give 10 - 4 - 2 - 0 = 4 openings, which equals the 4
                // closings. A self-closing tag adds an opening with no closing and fails this
                // check.
                int adjustedOpenTags = openTags - closeTags - declarationTags - commentTags;
                if (adjustedOpenTags != closeTags)
                {
                    return (false, $"Las etiquetas XML no están balanceadas correctamente. Apertura: {adjustedOpenTags}, Cierre: {closeTags}");
                }

                // Intentar parsear como XML para validación adicional
                try
                {
                    var doc = new System.Xml.XmlDocument();
                    // With no resolver, the parse does not fetch external DTDs or entities; it
                    // only checks well-formedness.
                    doc.XmlResolver = null;
                    doc.LoadXml(xmlContent);
                }
                catch (System.Xml.XmlException xmlEx)
                {
                    return (false, $"Error de sintaxis XML: {xmlEx.Message}");
                }

                // Reaching here means every structural check and the parse succeeded; the message
                // text is not shown by the caller.
                return (true, "XML válido");
            }
            catch (Exception ex)
            {
                // Catches anything unexpected from the checks themselves and returns it as a
                // validation failure instead of throwing.
                return (false, $"Error durante la validación: {ex.Message}");
            }
        }

        /// <summary>
        /// Ejecuta la consulta con un timeout para evitar bloqueos
        /// </summary>
        private async Task<string> ExecuteQueryWithTimeout(string queryXml)
        {
            // Task.Run moves the blocking ProcessRequest call off the UI thread. WhenAny returns
            // whichever of the query and the 30-second delay finishes first.
            try
            {
                // Timeout de 30 segundos para la consulta
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                var queryTask = Task.Run(() => qbManager.ProcessRequest(queryXml));

                var completedTask = await Task.WhenAny(queryTask, timeoutTask);

                // On timeout the query task is left running, since nothing here cancels it, and
                // its eventual result is discarded.
                if (completedTask == timeoutTask)
                {
                    throw new TimeoutException("La consulta tardó más de 30 segundos en completarse. QuickBooks puede estar ocupado o la consulta es muy compleja.");
                }

                // Awaiting the completed task returns the response string or rethrows the
                // request's own exception, which the general catch below wraps.
                return await queryTask;
            }
            catch (TimeoutException)
            {
                // Rethrown unchanged so the caller's dedicated TimeoutException branch still
                // matches, rather than the generic wrapper catching it.
                throw; // Re-propagar timeout específicamente
            }
            catch (Exception ex)
            {
                throw new Exception($"Error durante la ejecución de la consulta: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Actualiza la referencia a QBSDKManager cuando se reconecta
        /// </summary>
        public void UpdateQBSDKManager(QBSDKManager newQbManager)
        {
            // Only swaps the reference and refreshes the status label; the editor and response
            // text are kept.
            qbManager = newQbManager;
            UpdateConnectionStatus();
        }
    }
}
