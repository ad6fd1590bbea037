/*
 * Lets the user fetch templates, forms and reports through the shared qbManager connection, list
 * them in a grid, set a ComprobanteType per row and store those settings through a
 * DatabaseManager. Setup runs on the Loaded event: it binds templatesList to dgTemplates, obtains
 * the DatabaseManager and checks the connection once. A load builds one qbXML request and sends it
 * with ProcessRequest. It parses the Ret nodes into TemplateInfo rows, overlays stored settings by
 * ListID and refills the bound list in place. A save writes every row in templatesList at once,
 * and closing disposes the DatabaseManager but leaves qbManager to the caller that supplied it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using FENTAZO_Desktop.QBSDK;
using System.ComponentModel;

namespace FENTAZO_Desktop
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Supplied by the caller and only read here; this window never connects, disconnects or
        /// disposes it.
        /// </summary>
        private QBSDKManager qbManager;
        /// <summary>
        /// Bound as dgTemplates.ItemsSource in InitializeWindow and afterwards only cleared and
        /// refilled, never reassigned, so the grid stays bound to the same instance; it is null
        /// until the window has loaded.
        /// </summary>
        private List<TemplateInfo> templatesList;
        private string dbPath;
        /// <summary>
        /// Null when the multi-tenant store was unavailable at load; LoadExistingConfigurations
        /// then keeps the row defaults and SaveAllConfigurations refuses to save. It is disposed
        /// and cleared in OnClosed.
        /// </summary>
        private DatabaseManager databaseManager;

        public SettingsWindow(QBSDKManager existingQbManager)
        {
            InitializeComponent();
            // Setup is deferred to the Loaded event, so templatesList, databaseManager and the
            // status text are not set until the window is shown.
            qbManager = existingQbManager;

            // Usar eventos en lugar de sobrescribir métodos
            this.Loaded += (s, e) => InitializeWindow();
        }

        private void InitializeWindow()
        {
            try
            {
                // Verificar que los controles XAML estén inicializados
                if (dgTemplates == null || txtStatus == null)
                {
                    // Returning here skips all remaining setup, leaving templatesList and
                    // databaseManager null.
                    MessageBox.Show("Error: Los controles de la interfaz no se han inicializado correctamente. Esto puede indicar un problema con la compilación XAML.",
                                    "Error de Inicialización", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The binding is made before any load, because UpdateTemplatesGrid only refills
                // this instance and never sets ItemsSource again.
                templatesList = new List<TemplateInfo>();
                dgTemplates.ItemsSource = templatesList;

                // Inicializar base de datos
                InitializeDatabase();

                // Verificar conexión con QuickBooks
                CheckQuickBooksConnection();

                txtStatus.Text = "Ventana inicializada. Listo para configurar plantillas.";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error inicializando la ventana: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void InitializeDatabase()
        {
            try
            {
                // Usar el nuevo DatabaseManager multi-tenant
                try
                {
                    // Only InvalidOperationException counts as the store being unavailable. Any
                    // other error reaches the outer catch and is shown in a message box. If
                    // GetDatabaseStats is what failed, databaseManager may already be assigned at
                    // that point.
                    databaseManager = DatabaseAccessHelper.GetDatabaseManager();
                    System.Diagnostics.Debug.WriteLine("✓ SettingsWindow: Usando DatabaseManager multi-tenant");
                    txtStatus.Text = $"Base de datos multi-tenant - Templates: {databaseManager.GetDatabaseStats()["TotalTemplates"]}";
                }
                catch (InvalidOperationException ex)
                {
                    System.Diagnostics.Debug.WriteLine($"⚠ SettingsWindow: Sistema multi-tenant no disponible: {ex.Message}");
                    txtStatus.Text = "⚠ Sistema multi-tenant no disponible. Debe conectar a QuickBooks primero.";
                    // This explicit null marks the unavailable state that
                    // LoadExistingConfigurations and SaveAllConfigurations test for.
                    databaseManager = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error inicializando base de datos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CreateTemplatesTable()
        {
            System.Diagnostics.Debug.WriteLine("CreateTemplatesTable: Pendiente de implementación SQLite");
        }

        private void CheckQuickBooksConnection()
        {
            try
            {
                // Verificar que los controles estén disponibles
                if (txtStatus == null || btnLoadTemplates == null)
                {
                    System.Diagnostics.Debug.WriteLine("CheckQuickBooksConnection: Controles XAML no disponibles");
                    return;
                }

                // The null check keeps IsConnected from being read on a missing manager; the
                // connection state is read only this once, when the window loads.
                if (qbManager != null && qbManager.IsConnected)
                {
                    txtStatus.Text = "Conectado a QuickBooks. Listo para cargar plantillas.";
                    // Botón ya habilitado por defecto
                }
                else
                {
                    txtStatus.Text = "No conectado a QuickBooks. Use la ventana principal para conectar primero.";
                    // Only this branch changes the button; when connected, the button keeps
                    // whatever state it already had.
                    btnLoadTemplates.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                if (txtStatus != null)
                {
                    txtStatus.Text = $"Error verificando conexión: {ex.Message}";
                }
                System.Diagnostics.Debug.WriteLine($"Error en CheckQuickBooksConnection: {ex.Message}");
            }
        }

        private void btnLoadTemplates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked again here as well as at load, so a null manager or a lost connection
                // stops the load before any request is sent.
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show("No hay conexión activa con QuickBooks. Por favor, conecte desde la ventana principal primero.",
                                    "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Disabled for the whole synchronous load and re-enabled on both the success path
                // and the failure path.
                btnLoadTemplates.IsEnabled = false;
                txtStatus.Text = "Cargando plantillas de QuickBooks...";

                // Cargar plantillas reales de QuickBooks
                LoadQuickBooksTemplates();

                btnLoadTemplates.IsEnabled = true;
            }
            catch (Exception ex)
            {
                btnLoadTemplates.IsEnabled = true;
                txtStatus.Text = $"Error cargando plantillas: {ex.Message}";
                MessageBox.Show($"Error cargando plantillas: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadQuickBooksTemplates()
        {
            try
            {
                txtStatus.Text = "Construyendo consulta XML...";

                // Debug: Verificar que estamos en el flujo correcto
                System.Diagnostics.Debug.WriteLine($"=== INICIO CARGA PLANTILLAS ===");

                // Construir consulta qbXML para plantillas
                string templateQueryRq = BuildTemplateQueryRq();
                System.Diagnostics.Debug.WriteLine($"XML Consulta: {templateQueryRq}");

                txtStatus.Text = "Enviando consulta a QuickBooks...";

                // Ejecutar consulta a QuickBooks
                string templateQueryRs = qbManager.ProcessRequest(templateQueryRq);
                System.Diagnostics.Debug.WriteLine($"Respuesta XML: {templateQueryRs}");

                // Parsear respuesta y cargar plantillas
                txtStatus.Text = "Parseando respuesta...";
                var templates = ParseTemplateQueryRs(templateQueryRs);
                // Stored settings are merged into these same objects before the grid is refilled,
                // so the first display already shows them.
                System.Diagnostics.Debug.WriteLine($"Plantillas encontradas: {templates.Count}");

                // Mostrar cada plantilla encontrada
                foreach (var t in templates)
                {
                    System.Diagnostics.Debug.WriteLine($"  - {t.Name} ({t.Type})");
                }

                // Cargar configuraciones de comprobantes existentes
                LoadExistingConfigurations(templates);

                // Actualizar grid
                UpdateTemplatesGrid(templates);

                txtStatus.Text = $"Plantillas cargadas: {templates.Count}. Configure los tipos de comprobantes y guarde los cambios.";

                System.Diagnostics.Debug.WriteLine($"=== FIN CARGA PLANTILLAS ===");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR en LoadQuickBooksTemplates: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                // The stack trace only reaches the debug output above. The new exception carries
                // just the message and no inner exception, and btnLoadTemplates_Click shows that
                // message.
                throw new Exception($"Error cargando plantillas: {ex.Message}");
            }
        }

        private string BuildTemplateQueryRq()
        {
            // Obtener versión de qbXML desde configuración
            string qbXmlVersion = System.Configuration.ConfigurationManager.AppSettings["QbXmlVersion"] ?? "13.0";

            var qbXml = new System.Text.StringBuilder();
            qbXml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            qbXml.Append($"<?qbxml version=\"{qbXmlVersion}\"?>");
            // stopOnError asks the processor to stop at the first failing request in this message
            // set, so a failure in one query can leave the later queries without results.
            qbXml.Append("<QBXML><QBXMLMsgsRq onError=\"stopOnError\">");

            // TemplateQueryRq - buscar todas las plantillas
            qbXml.Append("<TemplateQueryRq>");
            // All asks for inactive entries as well as active ones; the form and report queries
            // below use the same filter.
            qbXml.Append("<ActiveStatus>All</ActiveStatus>");
            qbXml.Append("</TemplateQueryRq>");

            // FormQueryRq para obtener formularios QBFC (NCF-Rentas182)
            qbXml.Append("<FormQueryRq>");
            qbXml.Append("<ActiveStatus>All</ActiveStatus>");
            qbXml.Append("</FormQueryRq>");

            // ReportQueryRq para obtener reportes QBFC (NCF-Rentas182)
            qbXml.Append("<ReportQueryRq>");
            qbXml.Append("<ActiveStatus>All</ActiveStatus>");
            qbXml.Append("</ReportQueryRq>");

            qbXml.Append("</QBXMLMsgsRq></QBXML>");

            string xmlResult = qbXml.ToString();
            System.Diagnostics.Debug.WriteLine($"BuildTemplateQueryRq - qbXML version: {qbXmlVersion}");
            System.Diagnostics.Debug.WriteLine($"XML generado: {xmlResult}");

            return xmlResult;
        }

        /// <summary>
        /// Builds one grid row from a Ret node. ListID, Name and Description come from child
        /// elements of those names and are empty when missing. Type is the nodeType label passed
        /// in, not a value read from the XML. Any exception yields null, which the caller skips.
        /// </summary>
        private TemplateInfo ProcessTemplateNode(System.Xml.XmlNode node, string nodeType)
        {
            try
            {
                var templateInfo = new TemplateInfo
                {
                    ListID = GetNodeValue(node, "ListID"),
                    Name = GetNodeValue(node, "Name"),
                    Type = nodeType,
                    Description = GetNodeValue(node, "Description")
                    // No asignamos ComprobanteType aquí para que se cargue la configuración existente
                };

                Debug.WriteLine($"Item creado: {templateInfo.Name} ({templateInfo.Type})");
                return templateInfo;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error procesando nodo {nodeType}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Collects TemplateRet, FormRet and ReportRet elements from anywhere in the response and
        /// returns them grouped in that order. For example, two TemplateRet nodes and one ReportRet
        /// node give three rows typed Template, Template, Report.
        /// </summary>
        private List<TemplateInfo> ParseTemplateQueryRs(string qbXml)
        {
            var templates = new List<TemplateInfo>();

            Debug.WriteLine($"Parseando XML de {qbXml.Length} caracteres");

            try
            {
                var doc = new System.Xml.XmlDocument();
                // LoadXml throws on malformed text; the catch at the end logs the error and
                // rethrows it with its original stack.
                doc.LoadXml(qbXml);
                Debug.WriteLine("XML cargado correctamente. Buscando nodos TemplateRet...");

                // Procesar plantillas (TemplateQueryRs), formularios y reportes
                var templateNodes = doc.SelectNodes("//TemplateRet");
                var formNodes = doc.SelectNodes("//FormRet");
                var reportNodes = doc.SelectNodes("//ReportRet");

                Debug.WriteLine($"Nodos TemplateRet encontrados: {templateNodes?.Count ?? 0}");
                Debug.WriteLine($"Nodos FormRet encontrados: {formNodes?.Count ?? 0}");
                Debug.WriteLine($"Nodos ReportRet encontrados: {reportNodes?.Count ?? 0}");

                // The diagnostic branch runs only when all three searches are empty; it always
                // returns the empty list.
                if ((templateNodes == null || templateNodes.Count == 0) &&
                    (formNodes == null || formNodes.Count == 0) &&
                    (reportNodes == null || reportNodes.Count == 0))
                {
                    Debug.WriteLine("No se encontraron plantillas, formularios ni reportes. Buscando otros nodos...");

                    // Buscar todos los nodos en el XML
                    var allNodes = doc.SelectNodes("//*");
                    Debug.WriteLine($"Total de nodos en XML: {allNodes?.Count ?? 0}");

                    // Buscar nodos que contengan "Template", "Form" o "Report" en el nombre
                    var templateRelatedNodes = doc.SelectNodes("//*[contains(name(), 'Template') or contains(name(), 'Form') or contains(name(), 'Report')]");
                    // This search only feeds the debug output; nothing it finds is turned into a
                    // row.
                    if (templateRelatedNodes != null && templateRelatedNodes.Count > 0)
                    {
                        Debug.WriteLine($"Nodos relacionados con plantillas encontrados: {templateRelatedNodes.Count}");
                        foreach (System.Xml.XmlNode node in templateRelatedNodes)
                        {
                            // At most the first 50 characters of each node's text are logged.
                            Debug.WriteLine($"  - {node.Name}: {node.InnerText?.Substring(0, Math.Min(50, node.InnerText.Length))}");
                        }
                    }

                    return templates;
                }

                // Procesar plantillas
                if (templateNodes != null)
                {
                    foreach (System.Xml.XmlNode templateNode in templateNodes)
                    {
                        Debug.WriteLine($"Procesando plantilla: {templateNode.Name}");
                        // Rows that fail to build come back as null and are dropped, so the list
                        // can be shorter than the number of nodes found.
                        var templateInfo = ProcessTemplateNode(templateNode, "Template");
                        if (templateInfo != null)
                            templates.Add(templateInfo);
                    }
                }

                // Procesar formularios (QBFC)
                if (formNodes != null)
                {
                    foreach (System.Xml.XmlNode formNode in formNodes)
                    {
                        Debug.WriteLine($"Procesando formulario: {formNode.Name}");
                        var formInfo = ProcessTemplateNode(formNode, "Form");
                        if (formInfo != null)
                            templates.Add(formInfo);
                    }
                }

                // Procesar reportes (QBFC)
                if (reportNodes != null)
                {
                    foreach (System.Xml.XmlNode reportNode in reportNodes)
                    {
                        Debug.WriteLine($"Procesando reporte: {reportNode.Name}");
                        var reportInfo = ProcessTemplateNode(reportNode, "Report");
                        if (reportInfo != null)
                            templates.Add(reportInfo);
                    }
                }

                Debug.WriteLine($"Total de plantillas parseadas: {templates.Count}");
                return templates;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando XML: {ex.Message}");
                throw;
            }
        }

        private void LoadExistingConfigurations(List<TemplateInfo> templates)
        {
            try
            {
                // Usar nuevo DatabaseManager
                if (databaseManager == null)
                {
                    // Without a store the rows keep the TemplateInfo constructor defaults for
                    // ComprobanteType and TipoComprobante607.
                    System.Diagnostics.Debug.WriteLine("LoadExistingConfigurations: DatabaseManager no disponible");
                    return;
                }

                // Cargar configuraciones existentes para cada plantilla
                foreach (var template in templates)
                {
                    // Each row has its own try, so a failing lookup falls back to defaults for
                    // that row while the other rows still load.
                    try
                    {
                        // The lookup key is the ListID from the response. A stored match overrides
                        // ComprobanteType and TipoComprobante607, and also replaces the
                        // Description read from the XML.
                        var existingTemplate = databaseManager.LoadTemplate(template.ListID);
                        if (existingTemplate != null)
                        {
                            template.ComprobanteType = existingTemplate.ComprobanteType;
                            template.TipoComprobante607 = existingTemplate.TipoComprobante607;
                            template.Description = existingTemplate.Description;
                        }
                        else
                        {
                            // Asignar por defecto si no existe en BD
                            template.ComprobanteType = "Factura";
                            template.TipoComprobante607 = "B01 – Factura con Valor de Crédito Fiscal";
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error cargando configuración para {template.Name}: {ex.Message}");
                        // Asignar por defecto en caso de error
                        template.ComprobanteType = "Factura";
                        template.TipoComprobante607 = "B01 – Factura con Valor de Crédito Fiscal";
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"Configuraciones cargadas para {templates.Count} templates");
            }
            catch (Exception ex)
            {
                // Errors outside the per-row loop are only logged; the load then continues to the
                // grid update with whatever values the rows already hold.
                System.Diagnostics.Debug.WriteLine($"Error cargando configuraciones: {ex.Message}");
            }
        }

        private void UpdateTemplatesGrid(List<TemplateInfo> templates)
        {
            try
            {
                if (dgTemplates == null)
                {
                    System.Diagnostics.Debug.WriteLine("UpdateTemplatesGrid: dgTemplates es null");
                    return;
                }
                
                // Refilling the bound list in place keeps ItemsSource valid. List<T> raises no
                // change notifications, so Items.Refresh is what makes the grid redraw.
                templatesList.Clear();
                foreach (var template in templates)
                {
                    templatesList.Add(template);
                }
                dgTemplates.Items.Refresh();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en UpdateTemplatesGrid: {ex.Message}");
            }
        }

        // XML text extraction helper method
        private string GetNodeValue(XmlNode parent, string xpath)
        {
            // The xpath is evaluated relative to parent, so a plain name such as ListID matches a
            // direct child element; a missing node gives an empty string rather than null.
            XmlNode node = parent.SelectSingleNode(xpath);
            string value = node?.InnerText ?? string.Empty;
            Debug.WriteLine($"  {xpath}: {value}");
            return value;
        }

        private void dgTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The pattern match filters out both a null selection and any selected item that
                // is not a TemplateInfo.
                if (dgTemplates != null && dgTemplates.SelectedItem is TemplateInfo selectedTemplate)
                {
                    if (txtStatus != null)
                    {
                        txtStatus.Text = $"Plantilla seleccionada: {selectedTemplate.Name} - Tipo: {selectedTemplate.Type}";
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en SelectionChanged: {ex.Message}");
            }
        }

        private void cboComprobanteType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (dgTemplates != null && cboComprobanteType != null)
                {
                    // Obtener la fila seleccionada en el DataGrid
                    var selectedTemplate = dgTemplates.SelectedItem as TemplateInfo;
                    if (selectedTemplate != null)
                    {
                        // Only ComboBoxItem entries are handled, and the row's ComprobanteType
                        // takes the item's Content text. TemplateInfo raises no change
                        // notifications, so the grid is refreshed explicitly.
                        var selectedItem = cboComprobanteType.SelectedItem as ComboBoxItem;
                        if (selectedItem != null)
                        {
                            // Actualizar el objeto con el nuevo valor
                            selectedTemplate.ComprobanteType = selectedItem.Content.ToString();

                            // Refrescar el DataGrid para mostrar los cambios
                            dgTemplates.Items.Refresh();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en ComboBox SelectionChanged: {ex.Message}");
            }
        }

        private void btnSaveChanges_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled while saving and re-enabled on both paths; the success box appears only
                // when SaveAllConfigurations returned without throwing.
                btnSaveChanges.IsEnabled = false;
                txtStatus.Text = "Guardando configuraciones...";

                // Guardar todas las configuraciones
                SaveAllConfigurations();

                btnSaveChanges.IsEnabled = true;
                txtStatus.Text = "Configuraciones guardadas exitosamente en la base de datos.";

                MessageBox.Show("Configuraciones guardadas exitosamente.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                btnSaveChanges.IsEnabled = true;
                txtStatus.Text = $"Error guardando configuraciones: {ex.Message}";
                MessageBox.Show($"Error guardando configuraciones: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveAllConfigurations()
        {
            try
            {
                // Usar nuevo DatabaseManager para persistencia multi-tenant
                if (databaseManager == null)
                {
                    // A missing store throws here, and so does a null or empty list below;
                    // btnSaveChanges_Click turns the message into its status text and error box.
                    throw new Exception("DatabaseManager no está inicializado");
                }

                // Every row in templatesList is passed to SaveTemplates at once, including rows
                // the user did not change.
                if (templatesList == null || templatesList.Count == 0)
                {
                    throw new Exception("No hay templates para guardar");
                }
                
                // Guardar usando el nuevo sistema
                databaseManager.SaveTemplates(templatesList);
                
                // The stats are read after the save only for the debug line.
                var stats = databaseManager.GetDatabaseStats();
                System.Diagnostics.Debug.WriteLine($"Templates guardados exitosamente. Total en BD: {stats["TotalTemplates"]}");
            }
            catch (Exception ex)
            {
                // Every failure, including the two checks above, is rewrapped with a database
                // prefix and loses its original exception type.
                throw new Exception($"Error guardando en base de datos: {ex.Message}");
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing runs OnClosed, which disposes the store.
            Close();
        }

        // Cleanup database connections
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Only databaseManager is disposed here; clearing the field afterwards keeps a
                // later check from disposing it twice.
                if (databaseManager != null)
                {
                    databaseManager.Dispose();
                    databaseManager = null;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error cerrando ventana: {ex.Message}");
            }
            
            // Called outside the try, so the base close handling still runs if Dispose throws.
            base.OnClosed(e);
        }
    }
}
