/*
 * Lets the user pull invoice and credit memo templates, accounts and payment methods from
 * QuickBooks through a shared QBSDKManager, tag each row with classification values in editable
 * grids, and keep those tags in a database manager borrowed from the multi-tenant or legacy
 * database service. The constructor resolves the database manager first, then builds the grid
 * views and reloads saved templates and accounts. Each query button sends a qbXML request, reads
 * the reply with XPath and merges it with saved rows by ListID, so earlier choices survive a fresh
 * query. Cell edits write single fields at once; save buttons write whole lists.
 */
using System;
using System.Xml;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Configuration;
using System.ComponentModel;
using System.Windows.Data;
using FENTAZO_Desktop.QBSDK;
using Microsoft.Win32;

namespace FENTAZO_Desktop
{
    public partial class TemplateQueryWindow : Window
    {
        /// <summary>
        /// Connection handed in by the caller; this window sends every qbXML request through it and
        /// only reads IsConnected and QbXmlVersion, never opening or closing it.
        /// </summary>
        private QBSDKManager qbManager;
        /// <summary>
        /// Holds every template from the last query or load, including those the view filter hides;
        /// saving to the database sends this whole list, not just the visible rows.
        /// </summary>
        private ObservableCollection<TemplateInfo> templatesList;
        /// <summary>
        /// Default view of templatesList that dgTemplates shows; ApplyTemplateFilter sets its
        /// Filter, so hiding a row here never removes it from templatesList.
        /// </summary>
        private ICollectionView templatesView;
        /// <summary>
        /// Borrowed from MultiTenantDatabaseService or DatabaseService, or null when neither gave a
        /// usable one. Most methods test it for null and IsInitialized before use, and OnClosed
        /// disposes it only when neither service still holds the same instance.
        /// </summary>
        private DatabaseManager databaseManager;
        
        // Variables para la pestaña de cuentas
        private ObservableCollection<AccountInfo> accountsList;
        /// <summary>
        /// The accounts filter box sets this view's Filter, and UpdateFilterResultsCount counts its
        /// visible items against the total in accountsList.
        /// </summary>
        private ICollectionView accountsView;
        
        // Variables para la pestaña de métodos de pago
        private ObservableCollection<PaymentMethodMapping> paymentMethodsList;
        /// <summary>
        /// Both this view and paymentMethodsList stay null until the payment method query runs, and
        /// each run replaces them with new instances bound to dgPaymentMethods.
        /// </summary>
        private ICollectionView paymentMethodsView;
        
        // Opciones para las categorías del 607
        public static List<string> CategoryOptions { get; } = new List<string>
        {
            string.Empty, // Vacío para poder limpiar la categoría
            "01 - Ingresos por Operaciones (No Financieros)",
            "02 - Ingresos Financieros", 
            "03 - Ingresos Extraordinarios",
            "04 - Ingresos por Arrendamientos",
            "05 - Ingresos por Venta de Activo Depreciable",
            "06 - Otros Ingresos"
        };
        
        // Opciones para las categorías del 607 (métodos de pago)
        public static List<string> Formato607Categories { get; } = new List<string>
        {
            string.Empty, // Vacío para poder limpiar la categoría
            "01 - Efectivo",
            "02 - Cheque/Transferencia/Depósito",
            "03 - Tarjeta Débito/Crédito",
            "04 - Bonos o Certificados de Regalo",
            "05 - Permuta"
        };

        public TemplateQueryWindow(QBSDKManager existingQbManager)
        {
            InitializeComponent();
            qbManager = existingQbManager;
            WindowState = WindowState.Maximized;
            // InitializeWindow's loaders and button states read databaseManager, so it has to be
            // resolved first; if both services fail, databaseManager stays null and the window
            // still opens, with saving disabled and the initialize button enabled.
            InitializeDatabase();
            InitializeWindow();
        }

        /// <summary>
        /// Public so it can be called again. The multi-tenant manager is kept only when it reports
        /// IsInitialized; otherwise control falls through to the legacy service, even when the
        /// multi-tenant service itself is initialized. Every failure path throws into the catch
        /// below, which shows a single dialog and leaves databaseManager null instead of creating a
        /// database here.
        /// </summary>
        public void InitializeDatabase()
        {
            try
            {
                Debug.WriteLine("=== INICIO InitializeDatabase - TemplateQueryWindow ===");

                // Intentar primero con el nuevo servicio multi-tenant
                if (MultiTenantDatabaseService.Instance.IsInitialized)
                {
                    databaseManager = MultiTenantDatabaseService.Instance.DatabaseManager;
                    if (databaseManager != null && databaseManager.IsInitialized)
                    {
                        Debug.WriteLine("✓ DatabaseManager obtenido del servicio multi-tenant");
                        Debug.WriteLine($"✓ Empresa activa: {MultiTenantDatabaseService.Instance.CurrentCompanyKey}");
                        Debug.WriteLine("=== FIN InitializeDatabase - TemplateQueryWindow - EXITOSO (Multi-tenant) ===");
                        return;
                    }
                }

                // Fallback al servicio legacy
                if (!DatabaseService.Instance.IsInitialized)
                {
                    throw new Exception("Ningún servicio de base de datos está inicializado. La base de datos debería haberse inicializado al arrancar la aplicación.");
                }

                databaseManager = DatabaseService.Instance.DatabaseManager;
                if (databaseManager == null)
                {
                    throw new Exception("DatabaseManager no está disponible en el servicio global");
                }

                Debug.WriteLine("✓ DatabaseManager obtenido del servicio legacy");
                Debug.WriteLine($"✓ Base de datos: {DatabaseService.Instance.DatabasePath}");
                
                // Verificar el estado de la base de datos
                var status = DatabaseService.Instance.GetDatabaseStatus();
                // The legacy status check runs only on this path; the multi-tenant path has
                // already returned. An unavailable status throws so its Message reaches the user
                // through the error dialog in the catch.
                if (!status.IsAvailable)
                {
                    throw new Exception($"Base de datos no disponible: {status.Message}");
                }

                Debug.WriteLine($"✓ Estado de BD: {status.Message}");
                Debug.WriteLine($"✓ Tablas disponibles: {status.TablesCount}");
                Debug.WriteLine("=== FIN InitializeDatabase - TemplateQueryWindow - EXITOSO (Legacy) ===");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"=== ERROR en InitializeDatabase - TemplateQueryWindow ===");
                Debug.WriteLine($"Error: {ex.Message}");
                Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                
                string errorMessage = $"Error obteniendo base de datos del servicio global:\n\n{ex.Message}\n\n";
                errorMessage += "La base de datos debería haberse inicializado al arrancar la aplicación.\n";
                errorMessage += "Por favor, reinicie la aplicación.";
                
                MessageBox.Show(errorMessage, "Error de Base de Datos",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                
                // No intentar inicializar aquí, solo reportar el error
                databaseManager = null;
            }
        }

        private void InitializeWindow()
        {
            try
            {
                // The view must wrap templatesList before the filter is set, and ItemsSource
                // receives the view rather than the list so dgTemplates honours that filter.
                templatesList = new ObservableCollection<TemplateInfo>();
                templatesView = CollectionViewSource.GetDefaultView(templatesList);
                ApplyTemplateFilter();
                dgTemplates.ItemsSource = templatesView;
                accountsList = new ObservableCollection<AccountInfo>();
                accountsView = CollectionViewSource.GetDefaultView(accountsList);
                dgAccounts.ItemsSource = accountsView;

                // Configurar columnas combobox después de cargar la ventana
                this.Loaded += (s, e) => ConfigureComprobanteColumns();

                // Only the template query button is disabled when QuickBooks is not connected; the
                // account query button stays enabled and checks the connection itself on click.
                CheckQuickBooksConnection();
                UpdateButtonStates();
                // Account save and export stay disabled until an account query returns a reply,
                // even when LoadSavedAccounts below fills the grid from the database.
                btnSaveAccountsToDatabase.IsEnabled = false;
                btnExportAccounts.IsEnabled = false;
                
                // Cargar datos guardados previamente
                LoadSavedTemplates();
                LoadSavedAccounts();
                
                // Every call above writes txtStatus, so only this last message remains; the
                // loaders' messages are replaced before the window is shown.
                txtStatus.Text = "Ventana inicializada. Listo para consultar templates y cuentas.";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error inicializando la ventana: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Carga los templates guardados previamente en la base de datos
        /// </summary>
        private void LoadSavedTemplates()
        {
            try
            {
                if (databaseManager != null && databaseManager.IsInitialized)
                {
                    var savedTemplates = databaseManager.LoadAllTemplates();
                    // A null or empty result leaves templatesList untouched, so rows already in
                    // the grid stay. A load failure is only logged and shown in the status bar and
                    // never stops the window from opening.
                    if (savedTemplates != null && savedTemplates.Count > 0)
                    {
                        // Limpiar la lista actual
                        templatesList.Clear();

                        // Agregar todos los templates guardados
                        foreach (var template in savedTemplates)
                        {
                            templatesList.Add(template);
                        }

                        // Actualizar el grid
                        dgTemplates.Items.Refresh();

                        txtStatus.Text = $"Cargados {savedTemplates.Count} templates guardados previamente.";
                        Debug.WriteLine($"Templates guardados cargados al inicializar: {savedTemplates.Count}");
                    }
                    else
                    {
                        txtStatus.Text = "No hay templates guardados previamente.";
                    }
                }
                else
                {
                    txtStatus.Text = "Base de datos no disponible para cargar templates guardados.";
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cargando templates guardados: {ex.Message}");
                txtStatus.Text = "Error cargando templates guardados.";
            }
        }

        /// <summary>
        /// Carga las cuentas guardadas previamente en la base de datos
        /// </summary>
        private void LoadSavedAccounts()
        {
            try
            {
                if (databaseManager != null && databaseManager.IsInitialized)
                {
                    // Verificar si la tabla Accounts existe
                    if (databaseManager.TableExists("Accounts"))
                    {
                        // The table check comes first because LoadAccountsFromDatabase turns any
                        // error, a missing table included, into an empty list that would otherwise
                        // read as no saved accounts.
                        var savedAccounts = LoadAccountsFromDatabase();
                        // Rows arrive sorted by Name from the query; an empty result leaves
                        // accountsList as it was.
                        if (savedAccounts != null && savedAccounts.Count > 0)
                        {
                            // Limpiar la lista actual
                            accountsList.Clear();

                            // Agregar todas las cuentas guardadas
                            foreach (var account in savedAccounts)
                            {
                                accountsList.Add(account);
                            }

                            // Actualizar el grid
                            dgAccounts.Items.Refresh();

                            txtStatus.Text = $"Cargadas {savedAccounts.Count} cuentas guardadas previamente.";
                            Debug.WriteLine($"Cuentas guardadas cargadas al inicializar: {savedAccounts.Count}");
                        }
                        else
                        {
                            txtStatus.Text = "No hay cuentas guardadas previamente.";
                        }
                    }
                    else
                    {
                        txtStatus.Text = "Tabla de cuentas no existe. Se creará al guardar la primera cuenta.";
                    }
                }
                else
                {
                    txtStatus.Text = "Base de datos no disponible para cargar cuentas guardadas.";
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cargando cuentas guardadas: {ex.Message}");
                txtStatus.Text = "Error cargando cuentas guardadas.";
            }
        }

        private void btnQueryAccounts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked on every click because CheckQuickBooksConnection disables only the
                // template query button, not this one.
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show("Debe estar conectado a QuickBooks para consultar cuentas.", "Error de Conexión",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                txtStatus.Text = "Consultando cuentas de QuickBooks...";
                // Both buttons go off before the request and come back on only after a non-empty
                // reply has been parsed; an empty reply or an exception leaves them off.
                btnSaveAccountsToDatabase.IsEnabled = false;
                btnExportAccounts.IsEnabled = false;

                // Crear XML para consultar cuentas
                string xmlRequest = BuildAccountQueryRq();
                // ProcessRequest runs synchronously inside the click handler, so the window does
                // not respond until QuickBooks replies.
                string xmlResponse = qbManager.ProcessRequest(xmlRequest);

                if (!string.IsNullOrEmpty(xmlResponse))
                {
                    // Procesar respuesta y preservar categorías existentes
                    ParseAccountResponseWithPreservedCategories(xmlResponse);
                    txtStatus.Text = $"Consulta completada. {accountsList.Count} cuentas encontradas.";
                    btnSaveAccountsToDatabase.IsEnabled = true;
                    btnExportAccounts.IsEnabled = true;
                }
                else
                {
                    txtStatus.Text = "No se recibió respuesta de QuickBooks.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error consultando cuentas: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                txtStatus.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// ActiveStatus All asks for inactive accounts as well, which is why IsActive is read for
        /// each account. The version comes from qbManager, unlike BuildTemplateQueryRq, which reads
        /// the application setting. With stopOnError QuickBooks stops processing the message set at
        /// its first error.
        /// </summary>
        private string BuildAccountQueryRq()
        {
            string qbXmlVersion = qbManager.QbXmlVersion;
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""{qbXmlVersion}""?>
<QBXML>
<QBXMLMsgsRq onError=""stopOnError"">
<AccountQueryRq>
<ActiveStatus>All</ActiveStatus>
<OwnerID>0</OwnerID>
</AccountQueryRq>
</QBXMLMsgsRq>
</QBXML>";
        }

        private void ParseAccountResponse(string xmlResponse)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xmlResponse);

                var accountNodes = doc.SelectNodes("//AccountRet");
                if (accountNodes != null)
                {
                    foreach (XmlNode accountNode in accountNodes)
                    {
                        var account = new AccountInfo();
                        
                        // XPath para datos básicos
                        var listIdNode = accountNode.SelectSingleNode("ListID");
                        if (listIdNode != null) account.ListID = listIdNode.InnerText;

                        var nameNode = accountNode.SelectSingleNode("Name");
                        if (nameNode != null) account.Name = nameNode.InnerText;

                        var accountTypeNode = accountNode.SelectSingleNode("AccountType");
                        if (accountTypeNode != null) account.AccountType = accountTypeNode.InnerText;

                        var descNode = accountNode.SelectSingleNode("Desc");
                        if (descNode != null) account.Description = descNode.InnerText;

                        // XPath para estado activo
                        var isActiveNode = accountNode.SelectSingleNode("IsActive");
                        if (isActiveNode != null) account.IsActive = isActiveNode.InnerText == "true";

                        // XPath para balance
                        var balanceNode = accountNode.SelectSingleNode("Balance");
                        if (balanceNode != null && decimal.TryParse(balanceNode.InnerText, out decimal balance))
                            account.Balance = balance;

                        // XPath para moneda (si existe)
                        var currencyNode = accountNode.SelectSingleNode("CurrencyRef/FullName");
                        if (currencyNode != null) account.Currency = currencyNode.InnerText;

                        // Categoría por defecto basada en el tipo de cuenta
                        account.Category = DetermineDefaultCategory(account.AccountType);

                        accountsList.Add(account);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando respuesta de cuentas: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Parsea la respuesta de cuentas de QuickBooks preservando las categorías existentes de la BD
        /// </summary>
        private void ParseAccountResponseWithPreservedCategories(string xmlResponse)
        {
            try
            {
                // Cargar categorías existentes de la BD
                var existingCategories = LoadExistingCategories();
                var existingRetentions = LoadExistingRetentions();

                var doc = new XmlDocument();
                doc.LoadXml(xmlResponse);

                // Limpiar la lista actual
                accountsList.Clear();

                // The // prefix matches AccountRet elements at any depth, so every returned
                // account is taken whichever response element wraps it.
                var accountNodes = doc.SelectNodes("//AccountRet");
                if (accountNodes != null)
                {
                    foreach (XmlNode accountNode in accountNodes)
                    {
                        var account = new AccountInfo();
                        
                        // XPath para datos básicos
                        var listIdNode = accountNode.SelectSingleNode("ListID");
                        if (listIdNode != null) account.ListID = listIdNode.InnerText;

                        var nameNode = accountNode.SelectSingleNode("Name");
                        if (nameNode != null) account.Name = nameNode.InnerText;

                        var accountTypeNode = accountNode.SelectSingleNode("AccountType");
                        if (accountTypeNode != null) account.AccountType = accountTypeNode.InnerText;

                        var descNode = accountNode.SelectSingleNode("Desc");
                        if (descNode != null) account.Description = descNode.InnerText;

                        // XPath para estado activo
                        var isActiveNode = accountNode.SelectSingleNode("IsActive");
                        // Only the exact text "true" counts as active; any other text, "True"
                        // included, sets false, and a missing IsActive node leaves AccountInfo's
                        // own default.
                        if (isActiveNode != null) account.IsActive = isActiveNode.InnerText == "true";

                        // XPath para balance
                        var balanceNode = accountNode.SelectSingleNode("Balance");
                        // TryParse reads the text with the current culture's separators; text that
                        // fails to parse, or a missing Balance node, leaves Balance at
                        // AccountInfo's default.
                        if (balanceNode != null && decimal.TryParse(balanceNode.InnerText, out decimal balance))
                            account.Balance = balance;

                        // XPath para moneda (si existe)
                        var currencyNode = accountNode.SelectSingleNode("CurrencyRef/FullName");
                        if (currencyNode != null) account.Currency = currencyNode.InnerText;

                        // PRESERVAR categoría existente o asignar una por defecto
                        if (existingCategories.ContainsKey(account.ListID))
                        {
                            account.Category = existingCategories[account.ListID];
                            Debug.WriteLine($"Categoría preservada para {account.Name}: {account.Category}");
                        }
                        else
                        {
                            account.Category = DetermineDefaultCategory(account.AccountType);
                            Debug.WriteLine($"Categoría por defecto para {account.Name}: {account.Category}");
                        }

                        // PRESERVAR retención existente o usar false por defecto
                        if (existingRetentions.ContainsKey(account.ListID))
                        {
                            account.Retention = existingRetentions[account.ListID];
                            Debug.WriteLine($"Retención preservada para {account.Name}: {account.Retention}");
                        }
                        else
                        {
                            account.Retention = false;
                            Debug.WriteLine($"Retención por defecto para {account.Name}: {account.Retention}");
                        }

                        accountsList.Add(account);
                    }
                }

                Debug.WriteLine($"Total cuentas parseadas: {accountsList.Count}");
                // This count tests only for non-empty text, so default categories assigned above
                // are counted along with preserved ones.
                Debug.WriteLine($"Cuentas con categorías preservadas: {accountsList.Count(a => !string.IsNullOrEmpty(a.Category))}");
                Debug.WriteLine($"Cuentas con retenciones preservadas: {accountsList.Count(a => existingRetentions.ContainsKey(a.ListID))}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error parseando respuesta de cuentas: {ex.Message}");
                throw;
            }
        }

        private void btnSaveAccountsToDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (accountsList == null || accountsList.Count == 0)
                {
                    MessageBox.Show("No hay cuentas para guardar. Consulte cuentas primero.", "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Verificar que la base de datos esté inicializada
                if (databaseManager == null || !databaseManager.IsInitialized)
                {
                    MessageBox.Show("La base de datos no está inicializada.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                txtStatus.Text = "Guardando cuentas en la base de datos...";

                // Guardar cuentas en la base de datos
                SaveAccountsToDatabase();

                txtStatus.Text = $"Cuentas guardadas exitosamente: {accountsList.Count}";
                MessageBox.Show($"Se guardaron {accountsList.Count} cuentas en la base de datos con sus categorías.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error guardando cuentas: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                txtStatus.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Maps a QuickBooks account type to a 607 category. The returned text must match an entry
        /// of CategoryOptions exactly, or the combo shows no selection. Matching uses lowercase
        /// text. Examples: "Income" gives 01, and "other income" and "OtherIncome" give 02. Other
        /// unlisted types that contain "income" fall to 01. Categories 03 and 06 are
        /// never chosen here. A null or blank type gives an empty category.
        /// </summary>
        private string DetermineDefaultCategory(string accountType)
        {
            if (string.IsNullOrWhiteSpace(accountType))
                return string.Empty;

            // Mapear tipos de cuentas a categorías del 607
            switch (accountType.ToLower())
            {
                case "income":
                case "service income":
                case "product income":
                    return "01 - Ingresos por Operaciones (No Financieros)";
                case "interest income":
                case "other income":
                case "otherincome":
                    return "02 - Ingresos Financieros";
                case "rental income":
                    return "04 - Ingresos por Arrendamientos";
                // Neither of these two type texts contains "income", so without these cases they
                // would fall through to an empty category.
                case "gain/loss on sale of assets":
                case "depreciation":
                    return "05 - Ingresos por Venta de Activo Depreciable";
                default:
                    if (accountType.ToLower().Contains("income"))
                        return "01 - Ingresos por Operaciones (No Financieros)";
                    return string.Empty;
            }
        }

        private void btnExportAccounts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (accountsList == null || accountsList.Count == 0)
                {
                    MessageBox.Show("No hay cuentas para exportar. Consulte cuentas primero.", "Información", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The whole CSV is built in memory from accountsList, so rows hidden by the filter
                // box are exported too; Retention is not among the columns.
                var csvBuilder = new StringBuilder();
                csvBuilder.AppendLine("ListID,Nombre,Tipo,Descripción,Estado,Saldo,Moneda,Categoría");

                foreach (var account in accountsList)
                {
                    // IsActive and Balance pass through ToString, so they appear as True or False
                    // and in the current culture's number format; a culture with a comma decimal,
                    // as in 12,5, gets the balance field quoted by CsvField.
                    csvBuilder.AppendLine($"{CsvField(account.ListID)},{CsvField(account.Name)},{CsvField(account.AccountType)},{CsvField(account.Description)},{CsvField(account.IsActive)},{CsvField(account.Balance)},{CsvField(account.Currency)},{CsvField(account.Category)}");
                }

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
                    FileName = $"Cuentas_QuickBooks_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // WriteAllText without an encoding argument writes UTF-8 without a byte order
                    // mark, which decides how the accented header and names are read by whatever
                    // program opens the file.
                    File.WriteAllText(saveFileDialog.FileName, csvBuilder.ToString());
                    MessageBox.Show($"Archivo exportado exitosamente: {saveFileDialog.FileName}", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                    txtStatus.Text = $"Cuentas exportadas a: {saveFileDialog.FileName}";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exportando cuentas: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                txtStatus.Text = $"Error: {ex.Message}";
            }
        }

        // Encierra el valor entre comillas cuando contiene comas, comillas o saltos de línea
        private static string CsvField(object value)
        {
            var text = value?.ToString() ?? string.Empty;
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return text;
            // Inner quotes are doubled before the value is wrapped: say "hi" becomes "say ""hi""",
            // and a,b becomes "a,b". Null gives an empty field, and text without any of the four
            // characters is returned unchanged.
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Save and Initialize mirror each other, exactly one enabled depending on whether
        /// databaseManager is non-null and initialized. Only template buttons are touched here; the
        /// account buttons follow the account query instead.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (databaseManager != null && databaseManager.IsInitialized)
            {
                btnSaveToDatabase.IsEnabled = true;
                btnInitializeDatabase.IsEnabled = false;
                txtStatus.Text = "Base de datos lista. Puedes guardar templates.";
            }
            else
            {
                btnSaveToDatabase.IsEnabled = false;
                btnInitializeDatabase.IsEnabled = true;
                txtStatus.Text = "Base de datos no inicializada. Haz clic en 'Inicializar BD' para comenzar.";
            }
        }

        // Método para configurar las columnas combobox después de cargar la ventana
        private void ConfigureComprobanteColumns()
        {
            try
            {
                // Esperar un poco para asegurar que las columnas estén cargadas
                System.Threading.Thread.Sleep(100);
                
                // Columns are found by header text, so the column headers must read exactly Tipo
                // 607 and Tipo E; dgTemplates_CellEditEnding compares the same text. A column with
                // a null Header would throw here and end in the catch with neither list set.
                var comprobante607Column = dgTemplates.Columns.OfType<DataGridComboBoxColumn>().FirstOrDefault(c => c.Header.ToString() == "Tipo 607");
                if (comprobante607Column != null)
                {
                    // dgTemplates_CellEditEnding stores the chosen string itself, so saved values
                    // carry this exact text, en dash included, rather than a short code; the empty
                    // first entry lets the user clear the cell.
                    var comprobante607Options = new List<string>
                    {
                        string.Empty, // Vacío para poder limpiar la selección
                        "B01 – Factura con Valor de Crédito Fiscal",
                        "B02 – Factura de Consumo",
                        "B14 – Factura para Regímenes Especiales",
                        "B15 – Factura Gubernamental",
                        "B03 – Notas de Débito",
                        "B04 – Notas de Crédito"
                    };
                    
                    comprobante607Column.ItemsSource = comprobante607Options;
                    Debug.WriteLine("ComboBox Tipo 607 configurado exitosamente");
                }
                else
                {
                    Debug.WriteLine("No se encontró la columna Tipo 607");
                }

                // Same lookup as for Tipo 607. Picking the empty entry in this column later writes
                // an empty Tipo E and leaves Tipo 607 as it was.
                var comprobanteEColumn = dgTemplates.Columns.OfType<DataGridComboBoxColumn>().FirstOrDefault(c => c.Header.ToString() == "Tipo E");
                if (comprobanteEColumn != null)
                {
                    var comprobanteEOptions = new List<string>
                    {
                        string.Empty, // Vacío para poder limpiar la selección
                        "E31 – Factura Electrónica con Valor de Crédito Fiscal",
                        "E32 – Factura Electrónica de Consumo",
                        "E44 – Factura Electrónica para Regímenes Especiales",
                        "E45 – Factura Electrónica Gubernamental",
                        "E33 – Nota de Débito Electrónica",
                        "E34 – Nota de Crédito Electrónica",
                        "E46 – Comprobante Electrónico para Exportaciones"
                    };
                    
                    comprobanteEColumn.ItemsSource = comprobanteEOptions;
                    Debug.WriteLine("ComboBox Tipo E configurado exitosamente");
                }
                else
                {
                    Debug.WriteLine("No se encontró la columna Tipo E");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error configurando columnas combobox: {ex.Message}");
            }
        }

        /// <summary>
        /// Only the template query button is disabled here; nothing in this window turns it back on
        /// if the connection comes up later.
        /// </summary>
        private void CheckQuickBooksConnection()
        {
            try
            {
                if (qbManager != null && qbManager.IsConnected)
                {
                    txtStatus.Text = "Conectado a QuickBooks. Listo para consultar templates.";
                }
                else
                {
                    txtStatus.Text = "No conectado a QuickBooks. Use la ventana principal para conectar primero.";
                    btnQueryTemplates.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error verificando conexión: {ex.Message}";
            }
        }

        /// <summary>
        /// Checks run from a missing manager to a failing stats read, and btnSaveToDatabase_Click
        /// matches the first two messages by substring, so rewording them changes when it tries to
        /// initialize. Example: a null manager gives "DatabaseManager no inicializado", which
        /// contains "no inicializado"; a missing file gives neither phrase. Stats failures, a
        /// missing TotalTemplates key included, come back as text instead of throwing.
        /// </summary>
        public string GetDatabaseStatus()
        {
            if (databaseManager == null)
            {
                return "DatabaseManager no inicializado";
            }

            if (!databaseManager.IsInitialized)
            {
                return "Base de datos no inicializada";
            }

            if (!databaseManager.DatabaseExists)
            {
                return "Archivo de base de datos no existe";
            }

            try
            {
                var stats = databaseManager.GetDatabaseStats();
                return $"BD OK - Templates: {stats["TotalTemplates"]}";
            }
            catch (Exception ex)
            {
                return $"Error en BD: {ex.Message}";
            }
        }

        /// <summary>
        /// Unlike InitializeDatabase, this keeps any manager already held and, when fetching one,
        /// takes the multi-tenant manager whenever that service reports initialized, even if the
        /// manager is not yet initialized, then calls InitializeDatabase on it. The result is true
        /// only when a manager ends up initialized; errors are logged and give false without a
        /// dialog.
        /// </summary>
        public bool TryInitializeDatabase()
        {
            try
            {
                // Usar SIEMPRE la misma base de datos que el servicio global
                if (databaseManager == null)
                {
                    // Intentar obtener la BD del servicio multi-tenant primero
                    if (MultiTenantDatabaseService.Instance.IsInitialized)
                    {
                        databaseManager = MultiTenantDatabaseService.Instance.DatabaseManager;
                    }
                    // Fallback al servicio legacy
                    else if (DatabaseService.Instance.IsInitialized)
                    {
                        databaseManager = DatabaseService.Instance.DatabaseManager;
                    }
                    else
                    {
                        Debug.WriteLine("Ningún servicio de base de datos está inicializado");
                        return false;
                    }
                }

                // Inicializar la BD si aún no lo está
                if (databaseManager != null && !databaseManager.IsInitialized)
                {
                    databaseManager.InitializeDatabase();
                }

                return databaseManager != null && databaseManager.IsInitialized;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error inicializando BD: {ex.Message}");
                return false;
            }
        }

        private void btnQueryTemplates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show("No hay conexión activa con QuickBooks. Por favor, conecte desde la ventana principal primero.",
                        "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Disabled while the query runs; both the success path and the catch turn it back
                // on.
                btnQueryTemplates.IsEnabled = false;
                txtStatus.Text = "Consultando templates de QuickBooks (solo Invoice y Credit Memo)...";

                // QueryTemplates catches its own errors and returns whatever it built, possibly an
                // empty list, so the grid below is replaced even after a failed query.
                var templates = QueryTemplates();

                // Actualizar la grilla con los templates consultados
                UpdateTemplatesGrid(templates);

                btnQueryTemplates.IsEnabled = true;
                txtStatus.Text = $"Consulta completada. Se encontraron {templates.Count} templates.";
            }
            catch (Exception ex)
            {
                btnQueryTemplates.IsEnabled = true;
                txtStatus.Text = $"Error consultando templates: {ex.Message}";
                MessageBox.Show($"Error consultando templates: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnInitializeDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                btnInitializeDatabase.IsEnabled = false;
                txtStatus.Text = "Inicializando base de datos...";

                // On success UpdateButtonStates disables this button, and the finally block below
                // then runs and enables it again; the finally block enables it after every
                // attempt.
                if (TryInitializeDatabase())
                {
                    txtStatus.Text = "Base de datos inicializada exitosamente";
                    MessageBox.Show("Base de datos inicializada correctamente. Ahora puedes guardar templates.",
                        "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateButtonStates();
                }
                else
                {
                    txtStatus.Text = "Error inicializando base de datos";
                    MessageBox.Show("No se pudo inicializar la base de datos. Verifique los logs para más detalles.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error: {ex.Message}";
                MessageBox.Show($"Error inicializando base de datos: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnInitializeDatabase.IsEnabled = true;
            }
        }

        private void btnSaveToDatabase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Verificar estado de la base de datos
                var dbStatus = GetDatabaseStatus();
                // Only the two not-initialized messages from GetDatabaseStatus start an
                // initialization attempt; a missing file or a stats error goes on to saving with
                // the manager as it is.
                if (dbStatus.Contains("no inicializada") || dbStatus.Contains("no inicializado"))
                {
                    txtStatus.Text = "Inicializando base de datos...";
                    if (TryInitializeDatabase())
                    {
                        txtStatus.Text = "Base de datos inicializada exitosamente";
                    }
                    else
                    {
                        // The path in this message is built from the shared data folder plus
                        // TemplatesConfig.db only for display; it is not passed to
                        // TryInitializeDatabase.
                        MessageBox.Show($"No se pudo inicializar la base de datos. Por favor, verifique la configuración.\n\nRuta esperada: {System.IO.Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "TemplatesConfig.db")}",
                            "Error de Base de Datos", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // Counts templatesList rather than the view, so templates hidden by the filter
                // still count and are saved.
                if (templatesList == null || templatesList.Count == 0)
                {
                    MessageBox.Show("No hay templates para guardar. Consulte templates primero.",
                        "Sin Datos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                btnSaveToDatabase.IsEnabled = false;
                txtStatus.Text = "Guardando templates en la base de datos...";

                // Guardar templates
                var templatesListCopy = templatesList.ToList();
                databaseManager.SaveTemplates(templatesListCopy);

                // Verificar que se guardaron
                var stats = databaseManager.GetDatabaseStats();
                txtStatus.Text = $"Templates guardados exitosamente. Total en BD: {stats["TotalTemplates"]}";

                MessageBox.Show($"Se guardaron {templatesList.Count} templates en la base de datos.",
                    "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error guardando en base de datos: {ex.Message}";
                MessageBox.Show($"Error guardando en base de datos: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSaveToDatabase.IsEnabled = true;
            }
        }

        // Métodos para hacer públicos la consulta y guardado
        public List<TemplateInfo> QueryTemplates()
        {
            // Writes txtStatus, so callers must be on the UI thread. Any failure, from loading
            // saved templates to parsing the reply, is caught and logged, and the templates built
            // before it are still returned.
            var templateList = new List<TemplateInfo>();

            try
            {
                txtStatus.Text = "Consultando templates de QuickBooks (filtrados por relevancia)...";

                // PRIMERO: Cargar templates guardados para preservar valores personalizados
                Dictionary<string, TemplateInfo> savedTemplates = new Dictionary<string, TemplateInfo>();
                if (databaseManager != null && databaseManager.IsInitialized)
                {
                    try
                    {
                        // Saved templates are keyed by ListID; if two saved rows share a ListID,
                        // the later one wins. A load error only loses the preserved values, and
                        // the query goes on with an empty dictionary.
                        var existingTemplates = databaseManager.LoadAllTemplates();
                        foreach (var template in existingTemplates)
                        {
                            savedTemplates[template.ListID] = template;
                        }
                        Debug.WriteLine($"Templates guardados cargados: {savedTemplates.Count}");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"Error cargando templates guardados: {ex.Message}");
                    }
                }

                string xmlRequest = BuildTemplateQueryRq();

                Debug.WriteLine("=== TEMPLATE QUERY START ===");
                Debug.WriteLine($"XML Request: {xmlRequest}");

                // LoadXml throws on an empty reply, which ends the query in the catch below with
                // whatever list was built so far.
                string xmlResponse = qbManager.ProcessRequest(xmlRequest);

                Debug.WriteLine($"XML Response: {xmlResponse}");

                var doc = new XmlDocument();
                doc.LoadXml(xmlResponse);

                var templateNodes = doc.SelectNodes("//TemplateRet");
                // FormRet and ReportRet are only counted for the debug log; only TemplateRet nodes
                // become rows.
                var formNodes = doc.SelectNodes("//FormRet");
                var reportNodes = doc.SelectNodes("//ReportRet");

                Debug.WriteLine($"TemplateRet nodes found: {templateNodes?.Count ?? 0}");
                Debug.WriteLine($"FormRet nodes found: {formNodes?.Count ?? 0}");
                Debug.WriteLine($"ReportRet nodes found: {reportNodes?.Count ?? 0}");

                if (templateNodes != null)
                {
                    foreach (XmlNode templateNode in templateNodes)
                    {
                        // GetNodeValue returns an empty string for a missing node, so listId is
                        // never null when it is used as a dictionary key below; a template without
                        // ListID uses the key "".
                        var listId = GetNodeValue("ListID", templateNode);
                        var name = GetNodeValue("Name", templateNode);
                        var templateType = GetNodeValue("TemplateType", templateNode);

                        Debug.WriteLine($"Evaluando template: '{name}' - Tipo: '{templateType}'");

                        // Filtrado solo por Invoice y Credit Memo
                        bool incluirTemplate = !string.IsNullOrWhiteSpace(name) &&
                                             !string.IsNullOrWhiteSpace(templateType) &&
                                             (templateType.Equals("Invoice", StringComparison.OrdinalIgnoreCase) ||
                                              templateType.Equals("Credit Memo", StringComparison.OrdinalIgnoreCase) ||
                                              templateType.Equals("CreditMemo", StringComparison.OrdinalIgnoreCase) ||
                                              templateType.Equals("Credit Memo Template", StringComparison.OrdinalIgnoreCase) ||
                                              templateType.Equals("Invoice Template", StringComparison.OrdinalIgnoreCase) ||
                                              templateType.Equals("Sales Invoice", StringComparison.OrdinalIgnoreCase) ||
                                              templateType.Equals("Service Invoice", StringComparison.OrdinalIgnoreCase));

                        Debug.WriteLine($"Template '{name}' - Filtro aplicado: {(incluirTemplate ? "INCLUIDO" : "EXCLUIDO")}");

                        // Comparisons ignore case. Example: a TemplateType of "invoice" passes,
                        // while "Sales Receipt", a blank type or a blank name drops the template.
                        if (incluirTemplate)
                        {
                            // Obtener el tipo de comprobante basado en el tipo de template
                            var comprobanteType = DetermineComprobanteType(name, templateType);

                            // Type keeps QuickBooks's TemplateType text as received, and
                            // ApplyTemplateFilter later tests that text, not ComprobanteType.
                            var template = new TemplateInfo
                            {
                                ListID = listId ?? string.Empty,
                                Name = name,
                                Type = templateType ?? "Sin especificar",
                                ComprobanteType = comprobanteType,
                                Description = $"Template de tipo {templateType ?? "Sin especificar"}",
                                TipoComprobante607 = string.Empty, // Valor por defecto
                                TipoComprobanteE = string.Empty // Valor por defecto
                            };

                            // PRESERVAR valores existentes de Tipo 607 y Tipo E
                            if (savedTemplates.ContainsKey(listId))
                            {
                                var savedTemplate = savedTemplates[listId];
                                template.TipoComprobante607 = savedTemplate.TipoComprobante607;
                                template.TipoComprobanteE = savedTemplate.TipoComprobanteE;
                                template.ComprobanteType = savedTemplate.ComprobanteType; // Preservar también el tipo de comprobante
                                template.Description = savedTemplate.Description; // Preservar descripción personalizada
                                
                                Debug.WriteLine($"Template '{name}' - Tipo 607 preservado: {savedTemplate.TipoComprobante607}");
                                Debug.WriteLine($"Template '{name}' - Tipo E preservado: {savedTemplate.TipoComprobanteE}");
                            }
                            else
                            {
                                Debug.WriteLine($"Template '{name}' - Nuevo, usando valores por defecto");
                            }

                            templateList.Add(template);
                        }
                    }
                }

                Debug.WriteLine($"Total templates procesados (filtrados): {templateList.Count}");
                Debug.WriteLine($"Templates con valores preservados: {templateList.Count(t => savedTemplates.ContainsKey(t.ListID))}");

                txtStatus.Text = $"Templates consultados (filtrados por relevancia): {templateList.Count} encontrados.";
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error consultando templates: {ex.Message}";
                Debug.WriteLine($"=== TEMPLATE QUERY ERROR ===");
                Debug.WriteLine($"Error: {ex.Message}");
                Debug.WriteLine($"Error: {ex.Message}");
                Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                Debug.WriteLine($"=== END TEMPLATE QUERY ERROR ===");
            }

            return templateList;
        }

        // Lee el texto de un nodo hijo (vacío si no existe)
        private static string GetNodeValue(string xpath, XmlNode node)
        {
            // The xpath is relative to node, so "ListID" reads a direct child; each value read is
            // also written to the debug log.
            var value = node.SelectSingleNode(xpath)?.InnerText ?? string.Empty;
            Debug.WriteLine($"  {xpath}: '{value}'");
            return value;
        }

        private void ApplyTemplateFilter()
        {
            try
            {
                if (templatesView != null)
                {
                    // Keeps rows whose Type equals Invoice or CreditMemo ignoring case; other
                    // types that QueryTemplates lets through, such as "Credit Memo" with a space
                    // or "Invoice Template", stay in templatesList but are hidden from the grid.
                    // Items that are not TemplateInfo are hidden as well.
                    templatesView.Filter = item =>
                    {
                        if (item is TemplateInfo template)
                        {
                            Debug.WriteLine($"=== EVALUANDO TEMPLATE ===");
                            Debug.WriteLine($"Nombre: '{template.Name}'");
                            Debug.WriteLine($"Tipo: '{template.Type}'");
                            Debug.WriteLine($"Tipo (Lower): '{template.Type?.ToLower()}'");

                            // Filtrado solo por Invoice y Credit Memo
                            bool resultado = !string.IsNullOrWhiteSpace(template.Type) &&
                                           (template.Type.Equals("Invoice", StringComparison.OrdinalIgnoreCase) ||
                                            template.Type.Equals("CreditMemo", StringComparison.OrdinalIgnoreCase));

                            Debug.WriteLine($"Resultado del filtro: {(resultado ? "INCLUIDO" : "EXCLUIDO")}");
                            Debug.WriteLine($"=== FIN EVALUACIÓN ===");
                            return resultado;
                        }
                        return false;
                    };

                    // Refresh re-runs the filter over the items already in the view;
                    // UpdateTemplatesGrid calls this method after each reload.
                    templatesView.Refresh();
                    Debug.WriteLine($"Filtro de templates aplicado y vista refrescada");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error aplicando filtro: {ex.Message}");
            }
        }

        private string DetermineComprobanteType(string templateName, string templateType)
        {
            // The type is matched first, exactly but ignoring case, and the name is read only when
            // the type matches none of the five. Example: type "CreditMemo" without a space misses
            // "Credit Memo", so a name like "Nota Cliente" decides, giving Nota de Crédito through
            // "nota".
            if (string.IsNullOrWhiteSpace(templateName) && string.IsNullOrWhiteSpace(templateType))
                return "Sin especificar";

            // Basarse en el tipo de template de QuickBooks
            if (!string.IsNullOrWhiteSpace(templateType))
            {
                if (templateType.Equals("Credit Memo", StringComparison.OrdinalIgnoreCase))
                    return "Nota de Crédito";
                if (templateType.Equals("Invoice", StringComparison.OrdinalIgnoreCase))
                    return "Factura";
                if (templateType.Equals("Sales Receipt", StringComparison.OrdinalIgnoreCase))
                    return "Recibo de Venta";
                if (templateType.Equals("Estimate", StringComparison.OrdinalIgnoreCase))
                    return "Cotización";
                if (templateType.Equals("Purchase Order", StringComparison.OrdinalIgnoreCase))
                    return "Orden de Compra";
            }

            // Si no se pudo determinar por tipo, mirar el nombre como fallback
            if (!string.IsNullOrWhiteSpace(templateName))
            {
                // Name tests run in order and the first hit wins: "Credit Invoice" gives Nota de
                // Crédito because credit is tested before invoice, and "Sales Order" gives Orden
                // de Compra through order. A name matching nothing falls to Factura.
                string name = templateName.ToLower();
                if (name.Contains("credit") || name.Contains("crédito") || name.Contains("nota"))
                    return "Nota de Crédito";
                if (name.Contains("invoice") || name.Contains("factura") || name.Contains("bill"))
                    return "Factura";
                if (name.Contains("receipt") || name.Contains("recibo"))
                    return "Recibo de Venta";
                if (name.Contains("estimate") || name.Contains("cotización") || name.Contains("quote"))
                    return "Cotización";
                if (name.Contains("purchase") || name.Contains("compra") || name.Contains("order"))
                    return "Orden de Compra";
            }

            return "Factura"; // Por defecto asumir que es un tipo de factura/recibo
        }

        private string BuildTemplateQueryRq()
        {
            // The version here comes from the QbXmlVersion application setting with 13.0 as
            // fallback, while the account and payment method requests use qbManager.QbXmlVersion,
            // so the two can differ.
            var qbXmlVersion = ConfigurationManager.AppSettings["QbXmlVersion"] ?? "13.0";

            var requestXml = new StringBuilder();
            requestXml.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            requestXml.Append($@"<?qbxml version=""{qbXmlVersion}""?>");
            requestXml.Append(@"<QBXML>");
            requestXml.Append(@"<QBXMLMsgsRq onError=""continueOnError"">");
            // The request carries no filter elements, so QuickBooks returns every template and
            // QueryTemplates does the narrowing.
            requestXml.Append(@"<TemplateQueryRq>");
            // Solicitar todos los campos disponibles sin especificar uno por uno
            requestXml.Append(@"</TemplateQueryRq>");
            requestXml.Append(@"</QBXMLMsgsRq>");
            requestXml.Append(@"</QBXML>");

            Debug.WriteLine($"BuildTemplateQueryRq - qbXML version: {qbXmlVersion}");
            return requestXml.ToString();
        }

        private void UpdateTemplatesGrid(List<TemplateInfo> templates)
        {
            try
            {
                if (dgTemplates == null)
                {
                    Debug.WriteLine("UpdateTemplatesGrid: dgTemplates es null");
                    return;
                }

                // Reemplazar el contenido de la lista con los templates consultados
                templatesList.Clear();
                // The collection is emptied and refilled in place instead of replaced, because
                // templatesView and dgTemplates stay bound to this same instance.
                foreach (var template in templates)
                {
                    templatesList.Add(template);
                }

                // Aplicar el filtro siempre
                ApplyTemplateFilter();

                Debug.WriteLine($"Grid actualizado con {templates.Count} templates, filtro aplicado");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en UpdateTemplatesGrid: {ex.Message}");
            }
        }

        private void dgTemplates_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // SelectedItem is null when the selection is cleared, and then the status bar
                // keeps its previous text.
                var selectedTemplate = dgTemplates.SelectedItem as TemplateInfo;
                if (selectedTemplate != null)
                {
                    txtStatus.Text = $"Template seleccionado: {selectedTemplate.Name} - Tipo: {selectedTemplate.Type} - Tipo 607: {selectedTemplate.TipoComprobante607} - Tipo E: {selectedTemplate.TipoComprobanteE}";
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en SelectionChanged: {ex.Message}");
            }
        }

        // Manejador para capturar cambios en las celdas (comboboxes) con soporte para limpiar
        private void dgTemplates_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // Cancelled edits are ignored. The event fires before the cell value is committed,
                // so the handler reads the combo's SelectedItem and sets the TemplateInfo
                // properties itself.
                if (e.EditAction == System.Windows.Controls.DataGridEditAction.Commit)
                {
                    // Obtener el combobox actual
                    var comboBox = e.EditingElement as ComboBox;
                    if (comboBox != null && e.Row.Item is TemplateInfo template)
                    {
                        // Obtener el valor seleccionado (puede ser null o vacío)
                        var selectedValue = comboBox.SelectedItem?.ToString() ?? string.Empty;
                        
                        // Obtener el nombre de la columna
                        var columnHeader = e.Column as DataGridComboBoxColumn;
                        if (columnHeader != null)
                        {
                            // Tipo 607 and Tipo E exclude each other: choosing a value in one
                            // clears the other, while choosing the empty entry clears only its own
                            // column. Example: a row with 607 "B01 – ..." and no E, then E set to
                            // "E31 – ...", ends with 607 empty; setting E back to empty leaves
                            // both empty.
                            if (columnHeader.Header.ToString() == "Tipo 607")
                            {
                                template.TipoComprobante607 = selectedValue;
                                
                                // LIMPIAR Tipo E cuando se selecciona Tipo 607 (lógica exclusiva)
                                if (!string.IsNullOrWhiteSpace(selectedValue))
                                {
                                    template.TipoComprobanteE = string.Empty;
                                    Debug.WriteLine($"Tipo E limpiado automáticamente para '{template.Name}' al seleccionar Tipo 607");
                                }
                                
                                // Guardar en BD inmediatamente
                                if (databaseManager != null)
                                {
                                    try
                                    {
                                        // Both columns are written in turn, keyed by ListID, the
                                        // other one with its possibly cleared value, so the
                                        // database row matches the in-memory template.
                                        databaseManager.UpdateTipoComprobante607(template.ListID, selectedValue);
                                        // También actualizar Tipo E limpio en BD
                                        databaseManager.UpdateTipoComprobanteE(template.ListID, template.TipoComprobanteE);
                                        
                                        if (string.IsNullOrWhiteSpace(selectedValue))
                                        {
                                            txtStatus.Text = $"Tipo 607 limpiado y guardado para '{template.Name}'";
                                            Debug.WriteLine($"Tipo 607 limpiado en BD para {template.Name}");
                                        }
                                        else
                                        {
                                            txtStatus.Text = $"Tipo 607 actualizado y guardado para '{template.Name}': {selectedValue} (Tipo E limpiado automáticamente)";
                                            Debug.WriteLine($"Tipo 607 guardado en BD para {template.Name}: {selectedValue}");
                                        }
                                        
                                        // Refrescar la grilla para mostrar el Tipo E limpio
                                        dgTemplates.Items.Refresh();
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.WriteLine($"Error guardando en BD: {ex.Message}");
                                        txtStatus.Text = $"Tipo 607 actualizado para '{template.Name}' pero error guardando en BD";
                                    }
                                }
                                else
                                {
                                    // Without a database manager the change lives only on the
                                    // TemplateInfo until btnSaveToDatabase_Click writes the whole
                                    // list.
                                    if (string.IsNullOrWhiteSpace(selectedValue))
                                    {
                                        txtStatus.Text = $"Tipo 607 limpiado para '{template.Name}'";
                                    }
                                    else
                                    {
                                        txtStatus.Text = $"Tipo 607 actualizado para '{template.Name}': {selectedValue} (Tipo E limpiado automáticamente)";
                                    }
                                }
                            }
                            else if (columnHeader.Header.ToString() == "Tipo E")
                            {
                                // Mirror of the Tipo 607 branch with the roles swapped; the chosen
                                // column is written first here as well.
                                template.TipoComprobanteE = selectedValue;
                                
                                // LIMPIAR Tipo 607 cuando se selecciona Tipo E (lógica exclusiva)
                                if (!string.IsNullOrWhiteSpace(selectedValue))
                                {
                                    template.TipoComprobante607 = string.Empty;
                                    Debug.WriteLine($"Tipo 607 limpiado automáticamente para '{template.Name}' al seleccionar Tipo E");
                                }
                                
                                // Guardar en BD inmediatamente
                                if (databaseManager != null)
                                {
                                    try
                                    {
                                        databaseManager.UpdateTipoComprobanteE(template.ListID, selectedValue);
                                        // También actualizar Tipo 607 limpio en BD
                                        databaseManager.UpdateTipoComprobante607(template.ListID, template.TipoComprobante607);
                                        
                                        if (string.IsNullOrWhiteSpace(selectedValue))
                                        {
                                            txtStatus.Text = $"Tipo E limpiado y guardado para '{template.Name}'";
                                            Debug.WriteLine($"Tipo E limpiado en BD para {template.Name}");
                                        }
                                        else
                                        {
                                            txtStatus.Text = $"Tipo E actualizado y guardado para '{template.Name}': {selectedValue} (Tipo 607 limpiado automáticamente)";
                                            Debug.WriteLine($"Tipo E guardado en BD para {template.Name}: {selectedValue}");
                                        }
                                        
                                        // Refrescar la grilla para mostrar el Tipo 607 limpio
                                        dgTemplates.Items.Refresh();
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.WriteLine($"Error guardando en BD: {ex.Message}");
                                        txtStatus.Text = $"Tipo E actualizado para '{template.Name}' pero error guardando en BD";
                                    }
                                }
                                else
                                {
                                    if (string.IsNullOrWhiteSpace(selectedValue))
                                    {
                                        txtStatus.Text = $"Tipo E limpiado para '{template.Name}'";
                                    }
                                    else
                                    {
                                        txtStatus.Text = $"Tipo E actualizado para '{template.Name}': {selectedValue} (Tipo 607 limpiado automáticamente)";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en CellEditEnding: {ex.Message}");
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cerrando ventana: {ex.Message}");
            }
        }

        private void btnDiagnoseDatabase_Click(object sender, RoutedEventArgs e)
        {
            DiagnoseDatabase();
        }

        private void DiagnoseDatabase()
        {
            try
            {
                var dataPath = CompanyKeyUtil.GetSharedDataPath();
                // This path is built independently of databaseManager, from the shared data folder
                // plus TemplatesConfig.db, so the file checks report that location whichever
                // manager is in use.
                var dbPath = System.IO.Path.Combine(dataPath, "TemplatesConfig.db");

                var diagnosticInfo = new StringBuilder();
                diagnosticInfo.AppendLine("=== DIAGNÓSTICO DE BASE DE DATOS ===");
                diagnosticInfo.AppendLine($"Directorio de datos: {dataPath}");
                diagnosticInfo.AppendLine($"Existe directorio: {System.IO.Directory.Exists(dataPath)}");
                diagnosticInfo.AppendLine($"Ruta de BD: {dbPath}");
                diagnosticInfo.AppendLine($"Existe archivo BD: {System.IO.File.Exists(dbPath)}");

                if (databaseManager != null)
                {
                    diagnosticInfo.AppendLine($"DatabaseManager: Inicializado");
                    diagnosticInfo.AppendLine($"¿BD inicializada? {databaseManager.IsInitialized}");
                    diagnosticInfo.AppendLine($"¿BD existe? {databaseManager.DatabaseExists}");

                    if (databaseManager.IsInitialized)
                    {
                        try
                        {
                            // Stats are read only for an initialized manager; the report expects
                            // TotalTemplates and DatabaseSize keys, and an error from either is
                            // caught and written into the report instead.
                            var stats = databaseManager.GetDatabaseStats();
                            diagnosticInfo.AppendLine($"Total templates: {stats["TotalTemplates"]}");
                            diagnosticInfo.AppendLine($"Tamaño BD: {stats["DatabaseSize"]} bytes");
                        }
                        catch (Exception ex)
                        {
                            diagnosticInfo.AppendLine($"Error obteniendo stats: {ex.Message}");
                        }
                    }
                }
                else
                {
                    diagnosticInfo.AppendLine("DatabaseManager: NULL");
                }

                // Verificar si hay archivos en el directorio
                if (System.IO.Directory.Exists(dataPath))
                {
                    // Lists every .db file in that folder with its size, so files other than
                    // TemplatesConfig.db appear too.
                    var files = System.IO.Directory.GetFiles(dataPath, "*.db");
                    diagnosticInfo.AppendLine($"Archivos .db encontrados: {files.Length}");
                    foreach (var file in files)
                    {
                        var info = new System.IO.FileInfo(file);
                        diagnosticInfo.AppendLine($"  - {info.Name} ({info.Length} bytes)");
                    }
                }

                // The debug copy is written before the recommendations are appended, so only the
                // dialog shows them.
                Debug.WriteLine(diagnosticInfo.ToString());

                // Mostrar resultado al usuario
                diagnosticInfo.AppendLine("\n=== RECOMENDACIONES ===");
                // One of three advice blocks is picked from the same null and IsInitialized tests
                // that UpdateButtonStates uses.
                if (databaseManager == null)
                {
                    diagnosticInfo.AppendLine("1. Hacer clic en 'Inicializar BD' para crear la base de datos");
                    diagnosticInfo.AppendLine("2. Verificar permisos de escritura en AppData");
                }
                else if (!databaseManager.IsInitialized)
                {
                    diagnosticInfo.AppendLine("1. Hacer clic en 'Inicializar BD' para crear las tablas");
                }
                else
                {
                    diagnosticInfo.AppendLine("1. Base de datos está funcionando correctamente");
                    diagnosticInfo.AppendLine("2. Puedes guardar templates usando 'Guardar en BD'");
                }

                MessageBox.Show(diagnosticInfo.ToString(), "Diagnóstico de Base de Datos",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error en diagnóstico: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Métodos para manejo de cuentas
        private void SaveAccountsToDatabase()
        {
            try
            {
                // Tested once before the loop so an unavailable database fails before any account
                // is tried; SaveAccountToDatabase tests again for each row, and errors are
                // rethrown after logging so the click handler can show them.
                if (databaseManager == null || !databaseManager.IsInitialized)
                {
                    throw new Exception("Base de datos no disponible");
                }

                foreach (var account in accountsList)
                {
                    SaveAccountToDatabase(account);
                }

                Debug.WriteLine($"Cuentas guardadas exitosamente: {accountsList.Count}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error guardando cuentas en BD: {ex.Message}");
                throw;
            }
        }

        private void SaveAccountToDatabase(AccountInfo account)
        {
            try
            {
                if (databaseManager != null && databaseManager.IsInitialized)
                {
                    // INSERT OR REPLACE is SQLite syntax: a new row that collides with an existing
                    // unique or primary key replaces that row. UpdatedAt comes from SQLite's
                    // CURRENT_TIMESTAMP, which is UTC.
                    var insertQuery = @"
                        INSERT OR REPLACE INTO Accounts 
                        (ListID, Name, AccountType, Description, IsActive, Balance, Currency, Category, Retention, UpdatedAt)
                        VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, CURRENT_TIMESTAMP)";

                    // Parameters are positional and must follow the column order above. Booleans
                    // go in as 1 or 0 and LoadAccountsFromDatabase reads them back with
                    // Convert.ToBoolean; null description, currency and category become empty
                    // strings, while ListID, Name and AccountType are passed as they are.
                    var parameters = new List<object>
                    {
                        account.ListID,
                        account.Name,
                        account.AccountType,
                        account.Description ?? string.Empty,
                        account.IsActive ? 1 : 0,
                        account.Balance,
                        account.Currency ?? string.Empty,
                        account.Category ?? string.Empty,
                        account.Retention ? 1 : 0
                    };

                    databaseManager.ExecuteNonQuery(insertQuery, parameters.ToArray());
                    Debug.WriteLine($"Cuenta guardada exitosamente: {account.Name} - Categoría: {account.Category} - Retención: {account.Retention}");
                }
                else
                {
                    throw new Exception("DatabaseManager no está inicializado");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error guardando cuenta {account.Name}: {ex.Message}");
                throw;
            }
        }

        // Método para manejar cambios en las celdas de la grilla de cuentas
        private void dgAccounts_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            try
            {
                if (e.EditAction == System.Windows.Controls.DataGridEditAction.Commit)
                {
                    if (e.Row.Item is AccountInfo account)
                    {
                        // Verificar si es un ComboBox (para categoría)
                        var comboBox = e.EditingElement as ComboBox;
                        // The editing control tells the columns apart: a ComboBox is taken as the
                        // category column and a CheckBox as retention, so any other column using
                        // either control would be routed here too.
                        if (comboBox != null)
                        {
                            string selectedValue = comboBox.SelectedItem?.ToString() ?? string.Empty;
                            string oldCategory = account.Category;
                            // The value is set by hand because the binding has not committed yet.
                            // The grid refresh is deferred with BeginInvoke because DataGrid
                            // refuses Items.Refresh while an edit is still open, which it is
                            // during this event.
                            account.Category = selectedValue;

                            // FORZAR ACTUALIZACIÓN VISUAL DE LA GRIDDATA
                            Dispatcher.BeginInvoke(new Action(() => dgAccounts.Items.Refresh()));

                            // Guardar automáticamente en BD si está inicializada
                            if (databaseManager != null && databaseManager.IsInitialized)
                            {
                                try
                                {
                                    // UPDATE changes only existing rows: an account never written
                                    // by btnSaveAccountsToDatabase_Click has no row, so the new
                                    // category stays only in memory until the whole list is saved.
                                    var updateQuery = @"UPDATE Accounts SET Category = ?, UpdatedAt = CURRENT_TIMESTAMP WHERE ListID = ?";
                                    var parameters = new object[] { selectedValue, account.ListID };
                                    
                                    databaseManager.ExecuteNonQuery(updateQuery, parameters);
                                    txtStatus.Text = $"Categoría actualizada y guardada para '{account.Name}': {selectedValue}";
                                    Debug.WriteLine($"Categoría guardada en BD para {account.Name}: {oldCategory} → {selectedValue}");
                                }
                                catch (Exception ex)
                                {
                                    Debug.WriteLine($"Error guardando categoría en BD: {ex.Message}");
                                    txtStatus.Text = $"Categoría actualizada para '{account.Name}' pero error guardando en BD";
                                }
                            }
                            else
                            {
                                txtStatus.Text = $"Categoría actualizada para '{account.Name}': {selectedValue} (BD no disponible)";
                            }
                        }
                        else
                        {
                            // Si es un CheckBox (para retención)
                            var checkBox = e.EditingElement as CheckBox;
                            if (checkBox != null)
                            {
                                // An indeterminate checkbox, IsChecked null, counts as no
                                // retention.
                                bool newRetention = checkBox.IsChecked ?? false;
                                bool oldRetention = account.Retention;
                                account.Retention = newRetention;

                                // FORZAR ACTUALIZACIÓN VISUAL DE LA GRIDDATA
                                Dispatcher.BeginInvoke(new Action(() => dgAccounts.Items.Refresh()));

                                // Guardar automáticamente en BD si está inicializada
                                if (databaseManager != null && databaseManager.IsInitialized)
                                {
                                    try
                                    {
                                        // Same rule as the category branch: only an existing row
                                        // changes, and the flag is stored as 1 or 0 like in
                                        // SaveAccountToDatabase.
                                        var updateQuery = @"UPDATE Accounts SET Retention = ?, UpdatedAt = CURRENT_TIMESTAMP WHERE ListID = ?";
                                        var parameters = new object[] { newRetention ? 1 : 0, account.ListID };
                                        
                                        databaseManager.ExecuteNonQuery(updateQuery, parameters);
                                        txtStatus.Text = $"Retención actualizada y guardada para '{account.Name}': {(newRetention ? "Activa" : "Inactiva")}";
                                        Debug.WriteLine($"Retención guardada en BD para {account.Name}: {oldRetention} → {newRetention}");
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.WriteLine($"Error guardando retención en BD: {ex.Message}");
                                        txtStatus.Text = $"Retención actualizada para '{account.Name}' pero error guardando en BD";
                                    }
                                }
                                else
                                {
                                    txtStatus.Text = $"Retención actualizada para '{account.Name}': {(newRetention ? "Activa" : "Inactiva")} (BD no disponible)";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en CellEditEnding de cuentas: {ex.Message}");
                txtStatus.Text = $"Error actualizando datos: {ex.Message}";
            }
        }

        // Liberar la referencia a la base de datos cuando se cierra la ventana
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                if (databaseManager != null)
                {
                    // A manager that either service still holds stays open for the rest of the
                    // application; only one held by neither is disposed. The field is cleared
                    // either way, and base.OnClosed runs last so the Closed event fires after this
                    // cleanup.
                    if (!ReferenceEquals(databaseManager, MultiTenantDatabaseService.Instance.DatabaseManager) &&
                        !ReferenceEquals(databaseManager, DatabaseService.Instance.DatabaseManager))
                    {
                        databaseManager.Dispose();
                    }
                    databaseManager = null;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cerrando ventana: {ex.Message}");
            }
            base.OnClosed(e);
        }

        // Métodos para filtrado de cuentas
        private void txtFilterAccounts_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (accountsView != null)
                {
                    // The text is lowercased once per keystroke and captured by the filter lambda,
                    // which lowercases each field before comparing. Setting Filter makes the view
                    // re-evaluate at once, and whitespace-only input removes the filter.
                    var filterText = txtFilterAccounts.Text?.ToLower() ?? string.Empty;
                    
                    if (string.IsNullOrWhiteSpace(filterText))
                    {
                        // Si no hay texto de filtro, mostrar todas las cuentas
                        accountsView.Filter = null;
                    }
                    else
                    {
                        // Aplicar filtro en múltiples campos
                        accountsView.Filter = item =>
                        {
                            // Any matching field keeps the row. IsActive and Retention compare
                            // their True or False text, so typing "true" shows every active
                            // account and every account with retention; Balance is compared in its
                            // current-culture text, so "1500" matches a balance of 1500.00.
                            if (item is AccountInfo account)
                            {
                                // Buscar en múltiples campos
                                return (account.ListID?.ToLower().Contains(filterText) == true) ||
                                       (account.Name?.ToLower().Contains(filterText) == true) ||
                                       (account.AccountType?.ToLower().Contains(filterText) == true) ||
                                       (account.Description?.ToLower().Contains(filterText) == true) ||
                                       (account.IsActive.ToString().ToLower().Contains(filterText)) ||
                                       (account.Balance.ToString().Contains(filterText)) ||
                                       (account.Currency?.ToLower().Contains(filterText) == true) ||
                                       (account.Category?.ToLower().Contains(filterText) == true) ||
                                       (account.Retention.ToString().ToLower().Contains(filterText));
                            }
                            return false;
                        };
                    }
                    
                    // Actualizar contador de resultados
                    UpdateFilterResultsCount();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en filtrado: {ex.Message}");
            }
        }

        private void btnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting Text to empty already raises TextChanged, which removes the filter and
                // updates the count; the lines below repeat both steps.
                txtFilterAccounts.Text = string.Empty;
                
                // Limpiar el filtro manualmente
                if (accountsView != null)
                {
                    accountsView.Filter = null;
                }
                
                UpdateFilterResultsCount();
                
                // Poner foco en el campo de filtro
                txtFilterAccounts.Focus();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error limpiando filtro: {ex.Message}");
            }
        }

        private void UpdateFilterResultsCount()
        {
            try
            {
                if (accountsView != null)
                {
                    var totalCount = accountsList?.Count ?? 0;
                    // Enumerating the view yields only the items that pass the filter, while the
                    // total comes from accountsList. Example: 120 accounts with 7 matching show
                    // "Filtro: 7 de 120 cuentas encontradas".
                    var filteredCount = accountsView.Cast<object>().Count();
                    
                    if (string.IsNullOrWhiteSpace(txtFilterAccounts.Text))
                    {
                        txtStatus.Text = $"Total de cuentas: {totalCount}";
                    }
                    else
                    {
                        txtStatus.Text = $"Filtro: {filteredCount} de {totalCount} cuentas encontradas";
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error actualizando contador: {ex.Message}");
            }
        }

        // Método para cargar cuentas desde la base de datos
        private List<AccountInfo> LoadAccountsFromDatabase()
        {
            try
            {
                if (databaseManager != null && databaseManager.IsInitialized)
                {
                    // Sorted by Name so the grid starts alphabetical. NULL text columns become
                    // empty strings through ToString, but a NULL in IsActive, Balance or Retention
                    // makes Convert throw, and the catch then returns an empty list for all rows.
                    var query = "SELECT ListID, Name, AccountType, Description, IsActive, Balance, Currency, Category, Retention FROM Accounts ORDER BY Name";
                    var accounts = new List<AccountInfo>();

                    var dataTable = databaseManager.ExecuteQuery(query);
                    if (dataTable != null)
                    {
                        foreach (System.Data.DataRow row in dataTable.Rows)
                        {
                            var account = new AccountInfo
                            {
                                ListID = row["ListID"].ToString(),
                                Name = row["Name"].ToString(),
                                AccountType = row["AccountType"].ToString(),
                                Description = row["Description"].ToString(),
                                IsActive = Convert.ToBoolean(row["IsActive"]),
                                Balance = Convert.ToDecimal(row["Balance"]),
                                Currency = row["Currency"].ToString(),
                                Category = row["Category"].ToString(),
                                Retention = Convert.ToBoolean(row["Retention"])
                            };
                            accounts.Add(account);
                        }
                    }

                    return accounts;
                }
                return new List<AccountInfo>();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cargando cuentas desde BD: {ex.Message}");
                return new List<AccountInfo>();
            }
        }

        // Método para cargar categorías existentes de la BD
        private Dictionary<string, string> LoadExistingCategories()
        {
            try
            {
                if (databaseManager != null && databaseManager.IsInitialized)
                {
                    // Empty and NULL categories are excluded, so those accounts get their default
                    // category back on the next query; if two rows share a ListID, the later row
                    // in the result wins.
                    var query = "SELECT ListID, Category FROM Accounts WHERE Category IS NOT NULL AND Category != ''";
                    var categories = new Dictionary<string, string>();

                    var dataTable = databaseManager.ExecuteQuery(query);
                    if (dataTable != null)
                    {
                        foreach (System.Data.DataRow row in dataTable.Rows)
                        {
                            string listId = row["ListID"].ToString();
                            string category = row["Category"].ToString();
                            if (!string.IsNullOrEmpty(listId) && !string.IsNullOrEmpty(category))
                            {
                                categories[listId] = category;
                            }
                        }
                    }

                    Debug.WriteLine($"Categorías existentes cargadas: {categories.Count}");
                    return categories;
                }
                return new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cargando categorías existentes: {ex.Message}");
                return new Dictionary<string, string>();
            }
        }

        // Método para cargar retenciones existentes de la BD
        private Dictionary<string, bool> LoadExistingRetentions()
        {
            try
            {
                if (databaseManager != null && databaseManager.IsInitialized)
                {
                    // Every non-NULL retention is kept, false included, so a saved account keeps
                    // its stored flag on re-query. A failure returns an empty dictionary, which
                    // makes every account start without retention.
                    var query = "SELECT ListID, Retention FROM Accounts WHERE Retention IS NOT NULL";
                    var retentions = new Dictionary<string, bool>();

                    var dataTable = databaseManager.ExecuteQuery(query);
                    if (dataTable != null)
                    {
                        foreach (System.Data.DataRow row in dataTable.Rows)
                        {
                            string listId = row["ListID"].ToString();
                            if (row["Retention"] != DBNull.Value)
                            {
                                bool retention = Convert.ToBoolean(row["Retention"]);
                                retentions[listId] = retention;
                            }
                        }
                    }

                    Debug.WriteLine($"Retenciones existentes cargadas: {retentions.Count}");
                    return retentions;
                }
                return new Dictionary<string, bool>();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error cargando retenciones existentes: {ex.Message}");
                return new Dictionary<string, bool>();
            }
        }

        private void btnQueryPaymentMethods_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Debug.WriteLine("=== INICIO Consulta Métodos de Pago ===");
                
                // Consultar métodos de pago de QuickBooks
                var paymentMethods = GetPaymentMethodsFromQuickBooks();
                
                if (paymentMethods == null || paymentMethods.Count == 0)
                {
                    MessageBox.Show("No se encontraron métodos de pago en QuickBooks.", "Información", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Cargar mapeos existentes
                var existingMappings = databaseManager.GetPaymentMethodMappings();
                var mappingsDict = existingMappings.ToDictionary(m => m.QBPaymentMethodListID, m => m.Formato607Category);

                // Crear nueva colección
                paymentMethodsList = new ObservableCollection<PaymentMethodMapping>();
                
                foreach (var qbMethod in paymentMethods)
                {
                    var mapping = new PaymentMethodMapping
                    {
                        QBPaymentMethodListID = qbMethod.Key,
                        QBPaymentMethodName = qbMethod.Value,
                        Formato607Category = mappingsDict.ContainsKey(qbMethod.Key) ? mappingsDict[qbMethod.Key] : string.Empty
                    };
                    paymentMethodsList.Add(mapping);
                }

                // Configurar vista
                paymentMethodsView = CollectionViewSource.GetDefaultView(paymentMethodsList);
                dgPaymentMethods.ItemsSource = paymentMethodsView;

                // Configurar columna de categorías
                paymentMethodCategoryColumn.ItemsSource = Formato607Categories;

                txtStatus.Text = $"Métodos de pago cargados: {paymentMethodsList.Count}";
                
                Debug.WriteLine($"=== FIN Consulta Métodos de Pago - {paymentMethodsList.Count} métodos ===");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error consultando métodos de pago: {ex.Message}");
                MessageBox.Show($"Error consultando métodos de pago: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSavePaymentMappings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (paymentMethodsList == null || paymentMethodsList.Count == 0)
                {
                    MessageBox.Show("No hay métodos de pago para guardar.", "Información", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                Debug.WriteLine("=== INICIO Guardar Mapeos de Métodos de Pago ===");

                int savedCount = 0;
                int errorCount = 0;

                foreach (var mapping in paymentMethodsList)
                {
                    try
                    {
                        // Only mappings with a category are written; clearing a category to empty
                        // skips the write, so an earlier mapping for that method stays in the
                        // database. Each save has its own try, so a failure is counted and the
                        // rest still run. Example: five methods, three with categories and one of
                        // those throwing, give "Mapeos guardados: 2" and "Errores: 1".
                        if (!string.IsNullOrEmpty(mapping.Formato607Category))
                        {
                            databaseManager.SavePaymentMethodMapping(mapping);
                            savedCount++;
                            Debug.WriteLine($"Guardado: {mapping.QBPaymentMethodName} -> {mapping.Formato607Category}");
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        Debug.WriteLine($"Error guardando {mapping.QBPaymentMethodName}: {ex.Message}");
                    }
                }

                var message = $"Mapeos guardados: {savedCount}";
                if (errorCount > 0)
                {
                    message += $"\nErrores: {errorCount}";
                }

                MessageBox.Show(message, "Resultado", MessageBoxButton.OK, MessageBoxImage.Information);
                txtStatus.Text = message;
                
                Debug.WriteLine($"=== FIN Guardar Mapeos - Guardados: {savedCount}, Errores: {errorCount} ===");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error guardando mapeos: {ex.Message}");
                MessageBox.Show($"Error guardando mapeos: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void dgPaymentMethods_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            try
            {
                if (e.EditAction == System.Windows.Controls.DataGridEditAction.Commit)
                {
                    var editedItem = e.Row.Item as PaymentMethodMapping;
                    if (editedItem != null)
                    {
                        // CellEditEnding fires before the edit is committed, so the logged
                        // category is the value from before this edit. Nothing here changes or
                        // saves the mapping; saving waits for btnSavePaymentMappings_Click.
                        Debug.WriteLine($"Editado: {editedItem.QBPaymentMethodName} -> {editedItem.Formato607Category}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error en edición de celda: {ex.Message}");
            }
        }

        private Dictionary<string, string> GetPaymentMethodsFromQuickBooks()
        {
            try
            {
                Debug.WriteLine("Consultando métodos de pago de QuickBooks...");

                // Maps ListID to Name; entries missing either are skipped, and a ListID seen twice
                // keeps the later name.
                var paymentMethods = new Dictionary<string, string>();

                // Construir XML para consultar métodos de pago
                string requestXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
                    <?qbxml version=""" + qbManager.QbXmlVersion + @"""?>
                    <QBXML>
                        <QBXMLMsgsRq onError=""stopOnError"">
                            <PaymentMethodQueryRq requestID=""1"">
                                <ActiveStatus>All</ActiveStatus>
                            </PaymentMethodQueryRq>
                        </QBXMLMsgsRq>
                    </QBXML>";

                Debug.WriteLine("Enviando consulta de métodos de pago a QuickBooks...");

                // Ejecutar la consulta a QuickBooks
                string responseXml = qbManager.ProcessRequest(requestXml);

                if (string.IsNullOrEmpty(responseXml))
                {
                    Debug.WriteLine("Respuesta vacía de QuickBooks");
                    return paymentMethods;
                }

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseXml);

                var paymentMethodRets = xmlDoc.SelectNodes("//PaymentMethodRet");
                if (paymentMethodRets != null)
                {
                    foreach (XmlNode paymentMethodRet in paymentMethodRets)
                    {
                        var listId = paymentMethodRet.SelectSingleNode("ListID")?.InnerText;
                        var name = paymentMethodRet.SelectSingleNode("Name")?.InnerText;
                        
                        if (!string.IsNullOrEmpty(listId) && !string.IsNullOrEmpty(name))
                        {
                            paymentMethods[listId] = name;
                            Debug.WriteLine($"Método de pago encontrado: {name} (ID: {listId})");
                        }
                    }
                }

                Debug.WriteLine($"Total métodos de pago encontrados: {paymentMethods.Count}");
                return paymentMethods;
            }
            catch (Exception ex)
            {
                // Any failure, an unparsable reply included, is logged and turned into an empty
                // dictionary instead of being rethrown.
                Debug.WriteLine($"Error consultando métodos de pago: {ex.Message}");
                return new Dictionary<string, string>();
            }
        }
    }
}
