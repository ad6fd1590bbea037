/*
 * Edits one company's settings through DatabaseManager: the identity fields, the retention-letter
 * template path and the default check template. LoadSettings fills the controls when the window is
 * built and takes a snapshot of the loaded text. btnSave_Click validates the fields, reduces the
 * RNC to digits, writes every key back and then retakes the snapshot. OnClosing compares the
 * current snapshot with the saved one and asks before edits are discarded. After the window loads,
 * if the current RNC/cédula fails validation, the window reads the Company_ keys from a shared
 * database outside the company folder and, if the user agrees, copies them into the boxes only.
 */
using System;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FENTAZO_Desktop.Fiscal;
using Microsoft.Win32;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop
{
    public partial class CompanySettingsWindow : Window
    {
        /// <summary>
        /// Null when the parameterless constructor is used; each method that reads it checks for
        /// null before calling it.
        /// </summary>
        private DatabaseManager databaseManager;
        /// <summary>
        /// Empty means no template is configured. LoadSettings sets it from the stored key, an
        /// upload replaces it, and Save persists it only when it is non-empty.
        /// </summary>
        private string templatePath = "";
        /// <summary>
        /// Stays null when there is no manager or it is not initialized. The save and manage
        /// handlers test it before use.
        /// </summary>
        private CheckTemplateManager checkTemplateManager;

        /// <summary>
        /// Chains with a null manager, so LoadSettings shows the "not available" status and Save
        /// refuses to write.
        /// </summary>
        public CompanySettingsWindow() : this(null)
        {
        }

        // Instantánea de lo guardado, para detectar si hay cambios sin guardar al cerrar.
        // Vacía al cargar: si la carga falla antes de poder tomarla, el cierre pregunta
        // de todos modos.
        private string _savedSnapshot = string.Empty;

        public CompanySettingsWindow(DatabaseManager dbManager)
        {
            // Must run before LoadSettings, which writes to the named controls that this call
            // creates.
            InitializeComponent();
            
            this.databaseManager = dbManager;
            // Runs before the Loaded handler below, so the shared-database check sees the stored
            // RNC rather than empty boxes.
            LoadSettings();
            
            // Una vez cargado lo de la empresa actual, mirar si la base compartida tiene datos
            // de empresa y ofrecerlos.
            this.Loaded += (s, e) => OfrecerDatosDeBaseCompartida();
        }

        // Base compartida, fuera de la carpeta de cada empresa.
        private static string SharedDatabasePath
        {
            // The fixed file name database.sqlite sits directly under the shared data folder, the
            // same root used for uploaded templates.
            get { return System.IO.Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "database.sqlite"); }
        }

        /// <summary>Nombre de la empresa cuya base de datos se está editando.</summary>
        private string EmpresaDestino()
        {
            // Takes the name of the folder that holds the current database file. For example,
            // C:\Data\EmpresaA\database.sqlite gives "EmpresaA", and C:\database.sqlite has no
            // folder name and gives the full path.
            string ruta = databaseManager == null ? null : databaseManager.GetCurrentDatabasePath();
            if (string.IsNullOrEmpty(ruta)) return "base desconocida";
            string carpeta = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(ruta));
            return string.IsNullOrEmpty(carpeta) ? ruta : carpeta;
        }

        // RNC/cédula tal cual la DGII los pide: solo dígitos, con su dígito verificador.
        private static string SoloDigitos(string value)
        {
            // Keeps only characters that char.IsDigit accepts, so "1-01-12345-6" becomes
            // "101123456". Null becomes an empty string.
            return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Length picks the check: 9 digits goes to the RNC validator and 11 digits to the cédula
        /// validator. Any other length, including empty, is invalid.
        /// </summary>
        private static bool RncOCedulaValido(string digits)
        {
            if (digits.Length == 9) return HAnnexValidator.IsValidRnc(digits);
            if (digits.Length == 11) return HAnnexValidator.IsValidCedula(digits);
            return false;
        }

        private string Snapshot()
        {
            // Joins the seven text fields and templatePath with '|'. The check-template combo is
            // not included, so changing only that selection does not count as an unsaved change.
            return string.Join("|",
                txtCompanyName.Text, txtCompanyRNC.Text, txtCompanyAddress.Text, txtCompanyPhone.Text,
                txtCompanyEmail.Text, txtAuthorizedName.Text, txtAuthorizedTitle.Text, templatePath);
        }

        /// <summary>
        /// Si esta empresa no tiene un RNC/cédula válido y la base compartida tiene otro,
        /// ofrece traer de ahí los datos de empresa. Solo se escriben en pantalla; quedan
        /// guardados al pulsar Guardar.
        /// </summary>
        private void OfrecerDatosDeBaseCompartida()
        {
            // Any failure here, such as an unreadable file or a missing SystemConfig table, is
            // only logged as a warning, and the loaded values stay on screen.
            try
            {
                if (databaseManager == null) return;
                // hay RNC/cédula y es válido: nada que ofrecer
                if (RncOCedulaValido(SoloDigitos(txtCompanyRNC.Text))) return;

                string sourcePath = SharedDatabasePath;
                string currentPath = databaseManager.GetCurrentDatabasePath();
                // Nothing is offered if the shared file does not exist or the current database
                // path is unknown.
                if (!File.Exists(sourcePath) || string.IsNullOrEmpty(currentPath)) return;
                // la base compartida es la misma que la actual: nada que traer
                if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(currentPath),
                                  StringComparison.OrdinalIgnoreCase)) return;

                // Keys compare ordinally. If a key appears twice, the last row read wins.
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                // Opened read-only, so this check never writes to the shared database.
                using (var source = new SQLiteConnection("Data Source=" + sourcePath + ";Version=3;Read Only=True;"))
                {
                    source.Open();
                    // In LIKE, '_' is a one-character wildcard, so this pattern matches any key
                    // that starts with "Company" and has at least one more character. Only the
                    // seven keys named below are used afterwards. NULL values become empty
                    // strings, which take ignores.
                    using (var select = new SQLiteCommand(
                        "SELECT ConfigKey, ConfigValue FROM SystemConfig WHERE ConfigKey LIKE 'Company_%'", source))
                    using (SQLiteDataReader reader = select.ExecuteReader())
                        while (reader.Read())
                            values[Convert.ToString(reader[0])] = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader[1]);
                }

                string rnc;
                // The shared RNC only needs to be non-blank; it is not run through
                // RncOCedulaValido.
                if (!values.TryGetValue("Company_RNC", out rnc) || string.IsNullOrWhiteSpace(rnc)) return;
                // el mismo número, aunque en otro formato
                if (SoloDigitos(rnc) == SoloDigitos(txtCompanyRNC.Text)) return;

                string name;
                values.TryGetValue("Company_Name", out name);
                // A missing Company_Name leaves name null, which shows as empty text in the
                // prompt.
                MessageBoxResult answer = MessageBox.Show(
                    "Hay datos de empresa guardados antes fuera de esta empresa (en la base compartida):\n\n" +
                    (name ?? string.Empty) + " · RNC " + rnc + "\n\n" +
                    "Las guías y reportes de «" + EmpresaDestino() + "» no los ven. ¿Usarlos aquí? " +
                    "Revise y pulse Guardar.",
                    "Datos de empresa", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes leaves every box unchanged.
                if (answer != MessageBoxResult.Yes) return;

                // A box is overwritten only when the shared value is non-blank, so blank shared
                // fields keep what the current company already has.
                Action<string, System.Windows.Controls.TextBox> take = (key, box) =>
                {
                    string value;
                    if (values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value)) box.Text = value;
                };
                take("Company_Name", txtCompanyName);
                take("Company_RNC", txtCompanyRNC);
                take("Company_Address", txtCompanyAddress);
                take("Company_Phone", txtCompanyPhone);
                take("Company_Email", txtCompanyEmail);
                take("Company_AuthorizedName", txtAuthorizedName);
                take("Company_AuthorizedTitle", txtAuthorizedTitle);
                // The snapshot is not retaken, so these values count as unsaved changes and
                // closing the window will ask for confirmation.
                txtStatus.Text = "Datos traídos de la base compartida. Pulse Guardar para dejarlos en «" + EmpresaDestino() + "».";
            }
            catch (Exception ex)
            {
                FileLogger.Warning("No se pudo leer la base compartida de ajustes de empresa: " + ex.Message);
            }
        }

        private void LoadSettings()
        {
            try
            {
                // Returns before the snapshot is taken and before checkTemplateManager is
                // assigned.
                if (databaseManager == null)
                {
                    txtStatus.Text = "❌ Error: DatabaseManager no está disponible";
                    return;
                }
                
                // Each key falls back to "" when it is not stored. The keys match those that
                // btnSave_Click writes.
                txtCompanyName.Text = databaseManager.GetCompanySetting("Company_Name", "");
                txtCompanyRNC.Text = databaseManager.GetCompanySetting("Company_RNC", "");
                txtCompanyAddress.Text = databaseManager.GetCompanySetting("Company_Address", "");
                txtCompanyPhone.Text = databaseManager.GetCompanySetting("Company_Phone", "");
                txtCompanyEmail.Text = databaseManager.GetCompanySetting("Company_Email", "");
                txtAuthorizedName.Text = databaseManager.GetCompanySetting("Company_AuthorizedName", "");
                txtAuthorizedTitle.Text = databaseManager.GetCompanySetting("Company_AuthorizedTitle", "");

                templatePath = databaseManager.GetCompanySetting("RetentionLetter_TemplatePath", "");
                txtTemplatePath.Text = string.IsNullOrEmpty(templatePath) ? "Ninguna plantilla configurada" : templatePath;
                // Enabled only when a path is stored and the file still exists on disk.
                btnViewTemplate.IsEnabled = !string.IsNullOrEmpty(templatePath) && File.Exists(templatePath);

                checkTemplateManager = databaseManager.IsInitialized ? new CheckTemplateManager(databaseManager) : null;
                // Cleared first so the list holds only what GetAvailableTemplates returns.
                cmbCheckTemplate.Items.Clear();
                if (checkTemplateManager != null)
                {
                    foreach (CheckTemplate template in checkTemplateManager.GetAvailableTemplates())
                        cmbCheckTemplate.Items.Add(template);

                    CheckTemplate defaultTemplate = checkTemplateManager.GetDefaultTemplate(null);
                    if (defaultTemplate != null)
                    {
                        for (int index = 0; index < cmbCheckTemplate.Items.Count; index++)
                        {
                            // Matches by TemplateId, not by reference, so the default is found
                            // among the listed objects even if it is a separate instance.
                            if ((cmbCheckTemplate.Items[index] as CheckTemplate)?.TemplateId == defaultTemplate.TemplateId)
                            {
                                cmbCheckTemplate.SelectedIndex = index;
                                break;
                            }
                        }
                    }

                    // Falls back to the first item when there is no default or the default is not
                    // listed. An empty list leaves nothing selected.
                    if (cmbCheckTemplate.SelectedIndex < 0 && cmbCheckTemplate.Items.Count > 0)
                        cmbCheckTemplate.SelectedIndex = 0;
                }

                // Taken after every field is filled, so a freshly loaded window reports no unsaved
                // changes.
                _savedSnapshot = Snapshot();
                Title = "Configuración de Empresa · " + EmpresaDestino();
                txtStatus.Text = "✅ Configuración cargada de la empresa «" + EmpresaDestino() + "»";
            }
            catch (Exception ex)
            {
                // On failure the snapshot keeps its previous value.
                txtStatus.Text = $"❌ Error cargando configuración: {ex.Message}";
                System.Diagnostics.Debug.WriteLine($"Error loading company settings: {ex.Message}");
            }
        }

        private void btnUploadTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = "Seleccionar Plantilla de Carta de Retención",
                    Filter = "Documentos Word (*.docx)|*.docx|Todos los archivos (*.*)|*.*",
                    FilterIndex = 1,
                    RestoreDirectory = true
                };

                // ShowDialog returns bool?, so only an explicit true continues. Cancelling leaves
                // templatePath unchanged.
                if (openFileDialog.ShowDialog() == true)
                {
                    string sourcePath = openFileDialog.FileName;
                    
                    // Crear directorio de plantillas si no existe
                    string templatesDir = System.IO.Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "Templates");
                    if (!System.IO.Directory.Exists(templatesDir))
                    {
                        System.IO.Directory.CreateDirectory(templatesDir);
                    }

                    // Copiar plantilla al directorio de la aplicación
                    string targetPath = System.IO.Path.Combine(templatesDir, "CartaRetencion_" + Guid.NewGuid().ToString("N") + ".docx");
                    // Each upload gets its own file name in the shared Templates folder, so no
                    // other company's stored path sees the new file.
                    System.IO.File.Copy(sourcePath, targetPath, true);

                    // Held only in memory until Save. Because templatePath is part of the
                    // snapshot, closing before saving asks for confirmation.
                    templatePath = targetPath;
                    txtTemplatePath.Text = templatePath;
                    btnViewTemplate.IsEnabled = true;
                    
                    txtStatus.Text = "✅ Plantilla subida correctamente";
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"❌ Error subiendo plantilla: {ex.Message}";
                System.Diagnostics.Debug.WriteLine($"Error uploading template: {ex.Message}");
            }
        }

        private void btnViewTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rechecks existence because the file may have been removed since it was loaded or
                // uploaded.
                if (string.IsNullOrEmpty(templatePath) || !System.IO.File.Exists(templatePath))
                {
                    MessageBox.Show("No hay plantilla configurada o el archivo no existe.", 
                                  "Plantilla no encontrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Abrir la plantilla con la aplicación predeterminada
                System.Diagnostics.Process.Start(templatePath);
                txtStatus.Text = "✅ Plantilla abierta en Word";
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"❌ Error abriendo plantilla: {ex.Message}";
                MessageBox.Show($"Error abriendo plantilla:\n{ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnDownloadSample_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Title = "Guardar Plantilla de Ejemplo",
                    Filter = "Documentos Word (*.docx)|*.docx",
                    FilterIndex = 1,
                    FileName = "Plantilla_Carta_Retencion_Ejemplo.docx",
                    RestoreDirectory = true
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // Crear plantilla de ejemplo
                    var generator = new RetentionLetterGenerator();
                    // Writes the sample to the chosen path without touching templatePath, so the
                    // sample becomes the configured template only if it is uploaded.
                    generator.CreateSampleTemplate(saveFileDialog.FileName);
                    
                    txtStatus.Text = "✅ Plantilla de ejemplo creada correctamente";
                    
                    MessageBox.Show("Plantilla de ejemplo creada exitosamente.\n\n" +
                                  "Esta plantilla contiene todos los placeholders disponibles que puede usar en su propia plantilla personalizada.",
                                  "Plantilla Creada", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"❌ Error creando plantilla de ejemplo: {ex.Message}";
                MessageBox.Show($"Error creando plantilla de ejemplo:\n{ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in order: manager, name, non-blank RNC, then RNC validity with a
                // confirmation prompt. Each failed check returns before any key is written.
                if (databaseManager == null)
                {
                    MessageBox.Show("DatabaseManager no está disponible.", 
                                  "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Validar campos requeridos
                if (string.IsNullOrWhiteSpace(txtCompanyName.Text))
                {
                    MessageBox.Show("El nombre de la empresa es requerido.", "Campo Requerido", 
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtCompanyName.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(txtCompanyRNC.Text))
                {
                    MessageBox.Show("El RNC de la empresa es requerido.", "Campo Requerido", 
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtCompanyRNC.Focus();
                    return;
                }

                // RNC o cédula con dígito verificador correcto; si no lo es, se pide confirmación.
                string digitos = SoloDigitos(txtCompanyRNC.Text);
                if (!RncOCedulaValido(digitos))
                {
                    MessageBoxResult seguir = MessageBox.Show(
                        $"El RNC o cédula «{txtCompanyRNC.Text.Trim()}» no es válido (debe tener 9 u 11 dígitos con el dígito verificador correcto).\n\n" +
                        "La DGII rechaza el 609 y el anexo H con un RNC inválido. ¿Guardarlo de todas formas?",
                        "RNC no válido", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // Only an explicit Yes keeps an RNC that fails validation. Any other answer
                    // returns focus to the field.
                    if (seguir != MessageBoxResult.Yes)
                    {
                        txtCompanyRNC.Focus();
                        return;
                    }
                }
                // el mismo número aunque se haya escrito con guiones o espacios
                if (digitos.Length > 0) txtCompanyRNC.Text = digitos;

                // Registrar en el log del sistema
                FileLogger.Separator("GUARDADO CONFIGURACIÓN DE EMPRESA");
                FileLogger.Info($"Guardando configuración de empresa en {databaseManager.GetCurrentDatabasePath()}");
                FileLogger.Info("Iniciando guardado de configuración de empresa");
                
                FileLogger.Debug($"Guardando nombre de empresa: {txtCompanyName.Text.Trim()}");
                // Each value is trimmed before it is written. If any write throws, the catch
                // reports the error and the snapshot is not retaken, so the window still counts as
                // unsaved.
                databaseManager.SaveCompanySetting("Company_Name", txtCompanyName.Text.Trim());
                
                FileLogger.Debug($"Guardando RNC: {txtCompanyRNC.Text.Trim()}");
                databaseManager.SaveCompanySetting("Company_RNC", txtCompanyRNC.Text.Trim());
                
                FileLogger.Debug($"Guardando dirección: {txtCompanyAddress.Text.Trim()}");
                databaseManager.SaveCompanySetting("Company_Address", txtCompanyAddress.Text.Trim());
                
                FileLogger.Debug($"Guardando teléfono: {txtCompanyPhone.Text.Trim()}");
                databaseManager.SaveCompanySetting("Company_Phone", txtCompanyPhone.Text.Trim());
                
                FileLogger.Debug($"Guardando email: {txtCompanyEmail.Text.Trim()}");
                databaseManager.SaveCompanySetting("Company_Email", txtCompanyEmail.Text.Trim());
                
                FileLogger.Debug($"Guardando nombre autorizado: {txtAuthorizedName.Text.Trim()}");
                databaseManager.SaveCompanySetting("Company_AuthorizedName", txtAuthorizedName.Text.Trim());
                
                FileLogger.Debug($"Guardando título autorizado: {txtAuthorizedTitle.Text.Trim()}");
                databaseManager.SaveCompanySetting("Company_AuthorizedTitle", txtAuthorizedTitle.Text.Trim());

                // An empty path is skipped, which keeps the stored template path rather than
                // clearing it.
                if (!string.IsNullOrEmpty(templatePath))
                {
                    FileLogger.Debug($"Guardando ruta de plantilla: {templatePath}");
                    databaseManager.SaveCompanySetting("RetentionLetter_TemplatePath", templatePath);
                }

                // With a manager but no selected template, the else branch passes an empty id to
                // SetDefaultTemplate.
                if (checkTemplateManager != null && cmbCheckTemplate.SelectedItem is CheckTemplate selectedTemplate)
                {
                    FileLogger.Debug($"Guardando plantilla de cheque por defecto: {selectedTemplate.TemplateId}");
                    checkTemplateManager.SetDefaultTemplate(null, selectedTemplate.TemplateId);
                }
                else if (checkTemplateManager != null)
                {
                    checkTemplateManager.SetDefaultTemplate(null, "");
                }

                FileLogger.Info("✅ Configuración de empresa guardada exitosamente");
                FileLogger.Separator("");
                // Retaken only after all writes succeed, so closing right after a save does not
                // prompt.
                _savedSnapshot = Snapshot();
                txtStatus.Text = "✅ Configuración guardada en la empresa «" + EmpresaDestino() + "»";
                MessageBox.Show("Configuración guardada en la empresa «" + EmpresaDestino() + "».", "Éxito",
                              MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error guardando configuración de empresa", ex);
                txtStatus.Text = $"❌ Error guardando configuración: {ex.Message}";
                MessageBox.Show($"Error guardando configuración:\n{ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Goes through OnClosing, so pending edits still trigger the confirmation.
            this.Close();
        }

        // La ventana se guarda toda a la vez con «Guardar»: al cerrarla con cambios sin
        // guardar se pide confirmación.
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (HasUnsavedChanges())
            {
                MessageBoxResult confirm = MessageBox.Show(
                    "¿Está seguro de que desea cerrar sin guardar los cambios?",
                    "Cambios sin guardar", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Only No cancels the close. Yes lets the window close with the edits discarded.
                if (confirm == MessageBoxResult.No)
                    e.Cancel = true;
            }
            base.OnClosing(e);
        }

        private bool HasUnsavedChanges()
        {
            // An ordinal comparison, so any change in character or case counts as a change.
            return !string.Equals(Snapshot(), _savedSnapshot, StringComparison.Ordinal);
        }

        private void btnManageCheckTemplates_Click(object sender, RoutedEventArgs e)
        {
            if (checkTemplateManager == null)
            {
                MessageBox.Show("No hay conexión a la base de datos.", "Configuración", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var editor = new CheckTemplateEditorWindow(checkTemplateManager)
            {
                Owner = this
            };
            // The editor is modal and uses the same manager. Once it closes, the list is rebuilt
            // so that added, edited or removed templates appear.
            editor.ShowDialog();

            cmbCheckTemplate.Items.Clear();
            foreach (CheckTemplate template in checkTemplateManager.GetAvailableTemplates())
                cmbCheckTemplate.Items.Add(template);

            // Selection is reset to the stored default, or to the first item if there is none,
            // which replaces any unsaved choice made in the combo before the editor opened.
            CheckTemplate defaultTemplate = checkTemplateManager.GetDefaultTemplate(null);
            if (defaultTemplate != null)
            {
                for (int index = 0; index < cmbCheckTemplate.Items.Count; index++)
                {
                    if ((cmbCheckTemplate.Items[index] as CheckTemplate)?.TemplateId == defaultTemplate.TemplateId)
                    {
                        cmbCheckTemplate.SelectedIndex = index;
                        break;
                    }
                }
            }

            if (cmbCheckTemplate.SelectedIndex < 0 && cmbCheckTemplate.Items.Count > 0)
                cmbCheckTemplate.SelectedIndex = 0;
        }
    }
}
