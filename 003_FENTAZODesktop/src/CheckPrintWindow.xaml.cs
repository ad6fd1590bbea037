/*
 * Lists QuickBooks checks for a date range, filters them by payee and check number, and turns the
 * selected check into a PDF preview, a saved PDF or a direct print using a check template. Loading
 * queries QuickBooks on a background task and joins each check with its stored print count into
 * allChecks. ApplyFilters copies the matching rows into displayedChecks, which the grid shows.
 * Preview, save and print each take the selected row, pick the current template and build fields
 * through BuildCheckDataForPdf. Without a database, no templates can be chosen and print counts
 * live only in memory.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using FENTAZO_Desktop.QBSDK;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop
{
    public partial class CheckPrintWindow : Window
    {
        /// <summary>
        /// QuickBooks session passed in by the caller; the constructor rejects null, and each load
        /// checks IsConnected before querying.
        /// </summary>
        private readonly QBSDKManager qbManager;
        /// <summary>
        /// Null when neither database service is ready or resolving one throws; every use below is
        /// guarded by a null and IsInitialized check.
        /// </summary>
        private DatabaseManager databaseManager;
        /// <summary>
        /// Created only when databaseManager is initialized; when null, the template combo stays
        /// empty and preview, save and print stop with the no-template message.
        /// </summary>
        private CheckTemplateManager templateManager;
        /// <summary>
        /// Query helper built over qbManager in the constructor; btnLoad_Click calls it from a
        /// background task.
        /// </summary>
        private QBCheckQuery checkQuery;
        /// <summary>
        /// Highlight currently drawn over a tour target, kept so it can be removed before the next
        /// one is added, leaving at most one at a time.
        /// </summary>
        private Adorner _currentTourHighlightAdorner;

        /// <summary>
        /// Grid row for one check: flat values copied from the QuickBooks result plus a print
        /// counter, with the full result kept in CheckInfo for document fields.
        /// </summary>
        public class CheckPrintItem : System.ComponentModel.INotifyPropertyChanged
        {
            private int _printCount;
            public string CheckNumber { get; set; }
            public DateTime PaymentDate { get; set; }
            public decimal PaymentAmount { get; set; }
            public string PayeeName { get; set; }
            public string RefNumber { get; set; }
            public string Memo { get; set; }
            public string BillTxnID { get; set; }
            public string PaymentTxnID { get; set; }
            /// <summary>
            /// Setting the count raises change notifications for itself and for the three
            /// properties derived from it, so bound cells update; the other properties raise none,
            /// so they are set before the row is shown.
            /// </summary>
            public int PrintCount
            {
                get => _printCount;
                set
                {
                    _printCount = value;
                    RaisePrintCountChanged();
                }
            }
            public bool IsPrinted => PrintCount > 0;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Day first, so the fifth of March shows as 05/03 followed by the year.
            /// </summary>
            public string PaymentDateFormatted => PaymentDate.ToString("dd/MM/yyyy");
            public string PaymentAmountFormatted => CheckFormatHelper.FormatCurrency(PaymentAmount);
            /// <summary>
            /// Blank for zero so unprinted checks show an empty cell; 0 gives "" and 2 gives "2".
            /// </summary>
            public string PrintCountDisplay => PrintCount > 0 ? PrintCount.ToString() : "";
            public string IsPrintedDisplay => PrintCount > 0 ? "Sí" : "No";

            /// <summary>
            /// Must name every property computed from PrintCount; a derived property left out here
            /// would keep showing its old value after a print.
            /// </summary>
            private void RaisePrintCountChanged()
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PrintCount)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(PrintCountDisplay)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPrintedDisplay)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPrinted)));
            }
            // Datos completos de QuickBooks para el PDF
            internal QBCheckQuery.CheckInfo CheckInfo { get; set; }
        }

        /// <summary>
        /// Every check from the last load, unfiltered; cleared and refilled on each load.
        /// </summary>
        private List<CheckPrintItem> allChecks = new List<CheckPrintItem>();
        /// <summary>
        /// Filtered subset bound to the grid; ApplyFilters clears and refills this same instance
        /// rather than replacing it, so the binding set in the constructor stays valid.
        /// </summary>
        private ObservableCollection<CheckPrintItem> displayedChecks = new ObservableCollection<CheckPrintItem>();

        /// <summary>
        /// Order matters: the database is resolved before the template manager is created, and the
        /// template manager exists before the combo is filled.
        /// </summary>
        public CheckPrintWindow(QBSDKManager qbManager)
        {
            InitializeComponent();
            this.qbManager = qbManager ?? throw new ArgumentNullException(nameof(qbManager));
            checkQuery = new QBCheckQuery(qbManager);

            InitializeDatabaseManager();
            if (databaseManager != null && databaseManager.IsInitialized)
                templateManager = new CheckTemplateManager(databaseManager);
            else
                templateManager = null;

            // Valores por defecto
            dpFrom.SelectedDate = DateTime.Today.AddMonths(-1);
            dpTo.SelectedDate = DateTime.Today;

            // Bound once here; later changes reach the grid through the collection's own
            // notifications.
            dgCheques.ItemsSource = displayedChecks;
            LoadTemplateCombo();
        }

        /// <summary>
        /// Runs the guided tour modally; the tour calls HighlightControlForTour with each step's
        /// control name, and the Closed handler passes null so the last highlight is removed.
        /// </summary>
        private void BtnIniciarTour_Click(object sender, RoutedEventArgs e)
        {
            var steps = CheckPrintTourSteps.GetSteps();
            var tourWindow = new Formato606TourWindow(this, steps, HighlightControlForTour, "Tour - Impresión de cheques");
            tourWindow.Closed += (s, args) => HighlightControlForTour(null);
            tourWindow.ShowDialog();
        }

        private void HighlightControlForTour(string targetControlName)
        {
            // The previous highlight is cleared first, so a call with null or an empty name only
            // removes it.
            var layer = AdornerLayer.GetAdornerLayer(MainGrid);
            if (layer != null && _currentTourHighlightAdorner != null)
            {
                layer.Remove(_currentTourHighlightAdorner);
                _currentTourHighlightAdorner = null;
            }
            if (string.IsNullOrEmpty(targetControlName)) return;
            // FindName resolves the element name given by the tour step; an unknown name leaves
            // nothing highlighted.
            var element = this.FindName(targetControlName) as FrameworkElement;
            if (element == null) return;
            if (layer != null)
            {
                _currentTourHighlightAdorner = new TourHighlightAdorner(element);
                layer.Add(_currentTourHighlightAdorner);
            }
            // Scrolling and focusing are best effort; any exception here is ignored so a tour step
            // never fails.
            try
            {
                element.BringIntoView();
                if (element.Focusable)
                    element.Focus();
            }
            catch { }
        }

        /// <summary>
        /// Prefers the multi-tenant service's manager when it is ready, otherwise falls back to the
        /// single database service; anything else, including an exception, leaves databaseManager
        /// null.
        /// </summary>
        private void InitializeDatabaseManager()
        {
            try
            {
                if (MultiTenantDatabaseService.Instance.IsInitialized)
                {
                    databaseManager = MultiTenantDatabaseService.Instance.DatabaseManager;
                    // A multi-tenant manager that exists but is not initialized is not kept:
                    // execution falls through and the single service decides the value.
                    if (databaseManager != null && databaseManager.IsInitialized) return;
                }
                if (DatabaseService.Instance.IsInitialized && DatabaseService.Instance.DatabaseManager != null)
                    databaseManager = DatabaseService.Instance.DatabaseManager;
                else
                    databaseManager = null;
            }
            catch { databaseManager = null; }
        }

        /// <summary>
        /// Fills the template combo and selects the entry matching the default template; if none
        /// matches, the first entry is selected, and an empty list leaves no selection. Called
        /// again after the editor closes so added or changed templates appear.
        /// </summary>
        private void LoadTemplateCombo()
        {
            cmbTemplate.Items.Clear();
            if (templateManager == null) return;
            var templates = templateManager.GetAvailableTemplates();
            foreach (var t in templates) cmbTemplate.Items.Add(t);
            var defaultTemplate = templateManager.GetDefaultTemplate(null);
            if (defaultTemplate != null)
            {
                for (int i = 0; i < cmbTemplate.Items.Count; i++)
                {
                    // Matches by TemplateId, since the default comes from a separate call and need
                    // not be the same object as the combo item.
                    if ((cmbTemplate.Items[i] as CheckTemplate)?.TemplateId == defaultTemplate.TemplateId)
                    {
                        cmbTemplate.SelectedIndex = i;
                        break;
                    }
                }
            }
            if (cmbTemplate.SelectedIndex < 0 && cmbTemplate.Items.Count > 0)
                cmbTemplate.SelectedIndex = 0;
        }

        /// <summary>
        /// Selected combo item first, then the manager's default; null when there is no template
        /// manager or neither yields a template, which each action reports as no template
        /// configured.
        /// </summary>
        private CheckTemplate GetCurrentTemplate()
        {
            if (templateManager == null) return null;
            var selected = cmbTemplate.SelectedItem as CheckTemplate;
            if (selected != null) return selected;
            return templateManager.GetDefaultTemplate(null);
        }

        private void btnConfigTemplates_Click(object sender, RoutedEventArgs e)
        {
            if (templateManager == null)
            {
                MessageBox.Show("No hay conexión a la base de datos. No se puede configurar plantillas.", "Configuración", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var editor = new CheckTemplateEditorWindow(templateManager) { Owner = this };
            // ShowDialog blocks until the editor closes, so the reload that follows sees its
            // changes.
            editor.ShowDialog();
            LoadTemplateCombo();
        }

        /// <summary>
        /// Validates connection and dates, queries checks off the UI thread, then pairs each with
        /// its print count. Empty date pickers fall back to the constructor's defaults, one month
        /// back through today.
        /// </summary>
        private async void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (!qbManager.IsConnected)
            {
                MessageBox.Show("No hay conexión con QuickBooks. Conecte primero desde el menú principal.", "Sin conexión", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DateTime fromDate = dpFrom.SelectedDate ?? DateTime.Today.AddMonths(-1);
            DateTime toDate = dpTo.SelectedDate ?? DateTime.Today;
            // An inverted range is rejected before any query, so QuickBooks is never asked for it.
            if (fromDate > toDate)
            {
                MessageBox.Show("La fecha Desde no puede ser mayor que Hasta.", "Fechas inválidas", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Progress overlay, disabled button and wait cursor mark the load; the finally block
            // restores them on success or failure.
            gridProgress.Visibility = Visibility.Visible;
            txtProgressStatus.Text = "Cargando cheques desde QuickBooks...";
            btnLoad.IsEnabled = false;
            this.Cursor = System.Windows.Input.Cursors.Wait;

            try
            {
                // Only the QuickBooks call runs on the thread pool; after the await the code
                // continues on the UI thread, where allChecks and the controls are changed. If the
                // query throws, allChecks and the grid keep the previous load because nothing has
                // been cleared yet.
                var checks = await Task.Run(() => checkQuery.QueryChecks(fromDate, toDate));
                allChecks.Clear();
                foreach (var check in checks)
                {
                    // A null TxnID becomes empty, which skips the database lookup and leaves the
                    // count at 0.
                    string txnId = check.TxnID ?? "";
                    int printCount = 0;
                    // Lookups are skipped without a ready database, and a failing lookup is
                    // swallowed so one check cannot stop the whole load.
                    if (databaseManager != null && databaseManager.IsInitialized && !string.IsNullOrEmpty(txnId))
                    {
                        try
                        {
                            printCount = databaseManager.GetCheckPrintCount(txnId);
                        }
                        catch
                        {
                            // Tabla puede no existir antes de la 1ª impresión: mostrar "No" sin fallar la carga
                        }
                    }
                    // Null text fields become empty strings so filtering and display never see
                    // null; CheckInfo keeps the whole result for document fields.
                    allChecks.Add(new CheckPrintItem
                    {
                        CheckNumber = check.CheckNumber ?? "",
                        PaymentDate = check.TxnDate,
                        PaymentAmount = check.Amount,
                        PayeeName = check.PayeeFullName ?? "",
                        RefNumber = check.AppliedToBillRefNumber ?? "",
                        Memo = check.Memo ?? "",
                        BillTxnID = check.AppliedToBillTxnID ?? "",
                        PaymentTxnID = txnId,
                        PrintCount = printCount,
                        CheckInfo = check
                    });
                }
                // The vendor list is rebuilt from the new data before filtering, which resets the
                // vendor filter to all payees.
                RefreshVendorCombo();
                ApplyFilters();
                txtStatus.Text = $"Se cargaron {allChecks.Count} cheque(s). Use los filtros para refinar.";
                txtRecordCount.Text = displayedChecks.Count + " de " + allChecks.Count;
                // Action buttons follow the filtered count, not the total loaded.
                btnPreview.IsEnabled = btnGenerate.IsEnabled = btnPrint.IsEnabled = displayedChecks.Count > 0;
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Error: " + ex.Message;
                MessageBox.Show("Error cargando cheques: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                gridProgress.Visibility = Visibility.Collapsed;
                btnLoad.IsEnabled = true;
                // Null restores the window's default cursor.
                this.Cursor = null;
            }
        }

        /// <summary>
        /// Distinct non-blank payee names in sorted order, after a leading entry that ApplyFilters
        /// treats as no vendor filter; that text must stay identical to the string compared there.
        /// </summary>
        private void RefreshVendorCombo()
        {
            var vendors = allChecks.Select(c => c.PayeeName).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderBy(s => s).ToList();
            cmbVendor.Items.Clear();
            cmbVendor.Items.Add("(Todos los proveedores)");
            foreach (var v in vendors) cmbVendor.Items.Add(v);
            cmbVendor.SelectedIndex = 0;
        }

        private void cmbVendor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void txtCheckNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Rebuilds displayedChecks from allChecks with two filters: an exact, case-sensitive payee
        /// match unless nothing or the all-payees entry is selected, and a case-insensitive
        /// substring match on check number. Typing "12" keeps check "A-0123", since "a-0123"
        /// contains "12" at position 3.
        /// </summary>
        private void ApplyFilters()
        {
            string selectedVendor = cmbVendor.SelectedItem as string;
            // The null-conditional lets this run while the text box field is unset, treating the
            // filter as empty.
            string filterCheckNum = (txtCheckNumber?.Text ?? "").Trim().ToLowerInvariant();

            displayedChecks.Clear();
            foreach (var item in allChecks)
            {
                if (selectedVendor != null && selectedVendor != "(Todos los proveedores)" && item.PayeeName != selectedVendor)
                    continue;
                if (!string.IsNullOrEmpty(filterCheckNum) && (item.CheckNumber ?? "").ToLowerInvariant().IndexOf(filterCheckNum, StringComparison.Ordinal) < 0)
                    continue;
                displayedChecks.Add(item);
            }
            txtRecordCount.Text = displayedChecks.Count + " de " + allChecks.Count;
            btnPreview.IsEnabled = btnGenerate.IsEnabled = displayedChecks.Count > 0;
        }

        /// <summary>
        /// Enables the three actions only while a row is selected, since each one works on the
        /// selected row.
        /// </summary>
        private void dgCheques_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnPreview.IsEnabled = btnGenerate.IsEnabled = btnPrint.IsEnabled = dgCheques.SelectedItem != null;
        }

        /// <summary>
        /// Refresca la columna "Impreso" en la grilla reasignando el origen de datos y vuelve a seleccionar la fila de updatedItem.
        /// </summary>
        private void RefreshGridPrintedColumn(CheckPrintItem updatedItem)
        {
            // The position is read before detaching the source because resetting ItemsSource drops
            // the grid's selection; it is restored afterward when still in range.
            if (updatedItem == null) return;
            int index = displayedChecks.IndexOf(updatedItem);
            var source = dgCheques.ItemsSource;
            dgCheques.ItemsSource = null;
            dgCheques.ItemsSource = source;
            if (index >= 0 && index < displayedChecks.Count)
                dgCheques.SelectedIndex = index;
        }

        /// <summary>
        /// Construye el diccionario de datos para el PDF a partir del CheckInfo (datos QB completos) o del CheckPrintItem (solo datos de lista).
        /// </summary>
        private Dictionary<string, string> BuildCheckDataForPdf(CheckPrintItem item)
        {
            // Prefers CheckInfo values and falls back to the row's values when CheckInfo is null;
            // check_number always comes from the row and bank_account only from CheckInfo. These
            // keys are what the PDF generator and direct printer receive.
            var checkData = new Dictionary<string, string>();
            var c = item?.CheckInfo;
            checkData["payee_name"] = c?.PayeeFullName ?? item?.PayeeName ?? "";
            checkData["amount_numeric"] = c != null ? CheckFormatHelper.FormatCurrency(c.Amount) : (item != null ? CheckFormatHelper.FormatCurrency(item.PaymentAmount) : "");
            checkData["amount_words"] = c != null ? CheckFormatHelper.AmountToWordsSpanish(c.Amount) : (item != null ? CheckFormatHelper.AmountToWordsSpanish(item.PaymentAmount) : "");
            checkData["date_dd"] = c != null ? CheckFormatHelper.FormatDateDay(c.TxnDate) : (item != null ? CheckFormatHelper.FormatDateDay(item.PaymentDate) : "");
            checkData["date_mm"] = c != null ? CheckFormatHelper.FormatDateMonth(c.TxnDate) : (item != null ? CheckFormatHelper.FormatDateMonth(item.PaymentDate) : "");
            checkData["date_yyyy"] = c != null ? CheckFormatHelper.FormatDateYear(c.TxnDate) : (item != null ? CheckFormatHelper.FormatDateYear(item.PaymentDate) : "");
            checkData["check_number"] = item?.CheckNumber ?? "";
            checkData["memo"] = c?.Memo ?? item?.Memo ?? "";
            checkData["bank_account"] = c?.BankAccountFullName ?? "";
            checkData["ref_number"] = c?.AppliedToBillRefNumber ?? item?.RefNumber ?? "";
            // Company settings are read from the database on every call; without a database,
            // company name and RNC are empty strings.
            var companySettings = databaseManager?.GetAllCompanySettings() ?? new Dictionary<string, string>();
            checkData["company_name"] = companySettings.ContainsKey("Company_Name") ? companySettings["Company_Name"] : "";
            checkData["company_rnc"] = companySettings.ContainsKey("Company_RNC") ? companySettings["Company_RNC"] : "";
            return checkData;
        }

        /// <summary>
        /// Writes the PDF to a uniquely named temp file and opens it with the shell's default
        /// handler; the "N" format gives 32 hex digits without hyphens, so repeated previews never
        /// share a name. The file is deleted only when generation or opening fails.
        /// </summary>
        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgCheques.SelectedItem as CheckPrintItem;
            if (selected == null)
            {
                MessageBox.Show("Seleccione un cheque de la lista.", "Selección", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CheckTemplate template = GetCurrentTemplate();
            if (template == null)
            {
                MessageBox.Show("No hay plantilla de cheque configurada. Use 'Configurar plantillas...' para crear una.", "Plantilla", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An unchecked or unset checkbox means no background.
            bool includeBackground = chkIncludeBackground?.IsChecked ?? false;
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FentaZo_Cheque_Preview_" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                var generator = new CheckPdfGenerator();
                generator.GenerateCheckPdf(template, BuildCheckDataForPdf(selected), tempPath, includeBackground);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
                txtStatus.Text = "Vista previa abierta (PDF).";
            }
            catch (Exception ex)
            {
                // The inner catch keeps a failed delete from replacing the original error message.
                if (System.IO.File.Exists(tempPath)) { try { System.IO.File.Delete(tempPath); } catch { } }
                MessageBox.Show("Error generando vista previa: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same selection and template checks as preview, then asks for a destination; cancelling
        /// the dialog ends without writing anything.
        /// </summary>
        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgCheques.SelectedItem as CheckPrintItem;
            if (selected == null)
            {
                MessageBox.Show("Seleccione un cheque de la lista.", "Selección", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CheckTemplate template = GetCurrentTemplate();
            if (template == null)
            {
                MessageBox.Show("No hay plantilla de cheque configurada. Use 'Configurar plantillas...' para crear una.", "Plantilla", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The suggested name joins check number, payee with slashes turned into dashes, and
            // the date as yyyyMMdd; payee "A/B" becomes "A-B", and a null payee becomes SinNombre.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar PDF de cheque",
                Filter = "PDF (*.pdf)|*.pdf|Todos (*.*)|*.*",
                FilterIndex = 1,
                FileName = $"Cheque_{selected.CheckNumber}_{selected.PayeeName?.Replace("/", "-") ?? "SinNombre"}_{selected.PaymentDate:yyyyMMdd}.pdf",
                RestoreDirectory = true
            };
            if (dlg.ShowDialog() != true) return;
            bool includeBackground = chkIncludeBackground?.IsChecked ?? false;
            try
            {
                var generator = new CheckPdfGenerator();
                generator.GenerateCheckPdf(template, BuildCheckDataForPdf(selected), dlg.FileName, includeBackground);
                txtStatus.Text = "Documento generado: " + System.IO.Path.GetFileName(dlg.FileName);
                var r = MessageBox.Show("Documento generado correctamente.\n\n¿Desea abrirlo?", "Éxito", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (r == MessageBoxResult.Yes) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error generando documento: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Envío directo del cheque seleccionado a la impresora.
        /// </summary>
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            var selected = dgCheques.SelectedItem as CheckPrintItem;
            if (selected == null)
            {
                MessageBox.Show("Seleccione un cheque de la lista.", "Selección", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Mismo comportamiento en reimpresión: siempre confirmar y, tras imprimir correctamente, sumar al contador
            if (selected.PrintCount > 0)
            {
                // Singular wording for one earlier print, plural with the count otherwise; 3 gives
                // "impreso 3 veces".
                string msg = selected.PrintCount == 1
                    ? "Este cheque ya fue impreso 1 vez.\n\n¿Desea reimprimirlo?"
                    : "Este cheque ya fue impreso " + selected.PrintCount + " veces.\n\n¿Desea reimprimirlo?";
                // Declining the reprint returns before any template or printer work.
                if (MessageBox.Show(msg, "Reimpresión de cheque", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            CheckTemplate template = GetCurrentTemplate();
            if (template == null)
            {
                MessageBox.Show("No hay plantilla de cheque configurada. Use 'Configurar plantillas...' para crear una.", "Plantilla", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            bool includeBackground = chkIncludeBackground?.IsChecked ?? false;
            try
            {
                var directPrinter = new CheckDirectPrinterService();
                // A false result means nothing was printed, so nothing is counted.
                bool printed = directPrinter.PrintCheck(template, BuildCheckDataForPdf(selected), includeBackground);
                if (!printed)
                {
                    txtStatus.Text = "Impresión cancelada por el usuario.";
                    return;
                }
                // Registrar o actualizar conteo de impresión (incrementa cada vez que se imprime, nuevo o repetido)
                if (databaseManager != null && databaseManager.IsInitialized && !string.IsNullOrEmpty(selected.PaymentTxnID))
                {
                    try
                    {
                        // After recording, the count is read back so the row shows the stored
                        // total rather than a local increment.
                        databaseManager.RecordCheckPrinted(selected.PaymentTxnID);
                        selected.PrintCount = databaseManager.GetCheckPrintCount(selected.PaymentTxnID);
                    }
                    catch (Exception ex)
                    {
                        // The print has already happened, so a recording error only goes to debug
                        // output and is not shown to the user.
                        System.Diagnostics.Debug.WriteLine("RecordCheckPrinted: " + ex.Message);
                        selected.PrintCount = selected.PrintCount + 1; // Actualizar en memoria aunque falle BD
                    }
                }
                else
                {
                    selected.PrintCount = selected.PrintCount + 1; // Sin BD: simular +1 para que la UI responda
                }
                // Refrescar la columna de impresión y mantener la fila seleccionada
                RefreshGridPrintedColumn(selected);
                // The count includes this print: 1 gives the plain message, and 2 or more shows
                // the reprint number, so a second print reads "reimpresión #2".
                txtStatus.Text = selected.PrintCount > 1
                    ? "Enviado a imprimir (directo, reimpresión #" + selected.PrintCount + ")."
                    : "Enviado a imprimir (directo).";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al enviar a imprimir: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Construye el diccionario de reemplazo para una instantánea de cheque. Cuando hay CheckInfo (datos completos de QuickBooks) usa todos los campos.
        /// </summary>
        private Dictionary<string, string> BuildCheckReplacementDictionary(CheckPrintItem item, Dictionary<string, string> companySettings)
        {
            // Both branches fill the same set of placeholder keys, so a template always finds each
            // key; without CheckInfo the QuickBooks-only fields are empty. companySettings must
            // not be null, and missing entries become empty strings.
            var replacements = new Dictionary<string, string>();

            // Datos de la empresa (desde Settings)
            replacements["{{COMPANY_NAME}}"] = companySettings.ContainsKey("Company_Name") ? companySettings["Company_Name"] : "";
            replacements["{{COMPANY_RNC}}"] = companySettings.ContainsKey("Company_RNC") ? companySettings["Company_RNC"] : "";
            replacements["{{COMPANY_ADDRESS}}"] = companySettings.ContainsKey("Company_Address") ? companySettings["Company_Address"] : "";
            replacements["{{COMPANY_PHONE}}"] = companySettings.ContainsKey("Company_Phone") ? companySettings["Company_Phone"] : "";
            replacements["{{COMPANY_EMAIL}}"] = companySettings.ContainsKey("Company_Email") ? companySettings["Company_Email"] : "";
            replacements["{{AUTHORIZED_NAME}}"] = companySettings.ContainsKey("Company_AuthorizedName") ? companySettings["Company_AuthorizedName"] : "";
            replacements["{{AUTHORIZED_TITLE}}"] = companySettings.ContainsKey("Company_AuthorizedTitle") ? companySettings["Company_AuthorizedTitle"] : "";

            var c = item?.CheckInfo;
            if (c != null)
            {
                // Campos del cheque obtenidos de QuickBooks
                replacements["{{PAYEE_NAME}}"] = c.PayeeFullName ?? "";
                replacements["{{PAYEE_ADDRESS}}"] = BuildPayeeAddress(c);
                replacements["{{PAYEE_ADDR1}}"] = c.Addr1 ?? "";
                replacements["{{PAYEE_ADDR2}}"] = c.Addr2 ?? "";
                replacements["{{PAYEE_ADDR3}}"] = c.Addr3 ?? "";
                replacements["{{PAYEE_ADDR4}}"] = c.Addr4 ?? "";
                replacements["{{PAYEE_ADDR5}}"] = c.Addr5 ?? "";
                replacements["{{PAYEE_CITY}}"] = c.PayeeCity ?? "";
                replacements["{{PAYEE_STATE}}"] = c.PayeeState ?? "";
                replacements["{{PAYEE_POSTAL_CODE}}"] = c.PayeePostalCode ?? "";
                replacements["{{PAYEE_COUNTRY}}"] = c.PayeeCountry ?? "";
                replacements["{{PAYEE_ADDRESS_NOTE}}"] = c.PayeeAddressNote ?? "";
                replacements["{{CHECK_NUMBER}}"] = c.CheckNumber ?? "";
                replacements["{{CHECK_DATE}}"] = CheckFormatHelper.FormatDate(c.TxnDate);
                replacements["{{CHECK_DD}}"] = CheckFormatHelper.FormatDateDay(c.TxnDate);
                replacements["{{CHECK_MM}}"] = CheckFormatHelper.FormatDateMonth(c.TxnDate);
                replacements["{{CHECK_YYYY}}"] = CheckFormatHelper.FormatDateYear(c.TxnDate);
                // Short aliases carry the same values as the CHECK_ date parts.
                replacements["{{DD}}"] = CheckFormatHelper.FormatDateDay(c.TxnDate);
                replacements["{{MM}}"] = CheckFormatHelper.FormatDateMonth(c.TxnDate);
                replacements["{{YYYY}}"] = CheckFormatHelper.FormatDateYear(c.TxnDate);
                replacements["{{AMOUNT}}"] = CheckFormatHelper.FormatCurrency(c.Amount);
                replacements["{{AMOUNT_WORDS}}"] = CheckFormatHelper.AmountToWordsSpanish(c.Amount);
                replacements["{{MEMO}}"] = c.Memo ?? "";
                replacements["{{REF_NUMBER}}"] = c.AppliedToBillRefNumber ?? "";
                replacements["{{DOCUMENT_DATE}}"] = CheckFormatHelper.FormatDate(c.TxnDate);
                // Maps the two known source values to Spanish labels and passes any other value
                // through unchanged.
                replacements["{{CHECK_SOURCE}}"] = c.CheckSource == "BillPaymentCheck" ? "Pago de factura" : (c.CheckSource == "Check" ? "Cheque directo" : (c.CheckSource ?? ""));
                replacements["{{CHECK_TXN_ID}}"] = c.TxnID ?? "";
                replacements["{{CHECK_TXN_NUMBER}}"] = c.TxnNumber ?? "";
                replacements["{{CHECK_REF_NUMBER}}"] = c.RefNumber ?? "";
                replacements["{{CHECK_TIME_CREATED}}"] = c.TimeCreated ?? "";
                replacements["{{CHECK_TIME_MODIFIED}}"] = c.TimeModified ?? "";
                replacements["{{CHECK_EDIT_SEQUENCE}}"] = c.EditSequence ?? "";
                replacements["{{BANK_ACCOUNT_NAME}}"] = c.BankAccountFullName ?? "";
                replacements["{{AP_ACCOUNT_NAME}}"] = c.APAccountFullName ?? "";
                replacements["{{CURRENCY}}"] = c.CurrencyRefFullName ?? "";
                // Invariant culture keeps a dot as separator, so 1.5 is written "1.5" whatever the
                // machine's regional settings.
                replacements["{{EXCHANGE_RATE}}"] = c.ExchangeRate.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Zero or negative home-currency amounts are left blank.
                replacements["{{AMOUNT_HOME_CURRENCY}}"] = c.AmountInHomeCurrency > 0 ? CheckFormatHelper.FormatCurrency(c.AmountInHomeCurrency) : "";
                replacements["{{CHECK_IS_TO_BE_PRINTED}}"] = c.IsToBePrinted ? "Sí" : "No";
                replacements["{{CHECK_EXTERNAL_GUID}}"] = c.ExternalGUID ?? "";
                replacements["{{APPLIED_TXN_TYPE}}"] = c.AppliedToTxnType ?? "";
            }
            else
            {
                replacements["{{PAYEE_NAME}}"] = item?.PayeeName ?? "";
                replacements["{{PAYEE_ADDRESS}}"] = "";
                replacements["{{PAYEE_ADDR1}}"] = "";
                replacements["{{PAYEE_ADDR2}}"] = "";
                replacements["{{PAYEE_ADDR3}}"] = "";
                replacements["{{PAYEE_ADDR4}}"] = "";
                replacements["{{PAYEE_ADDR5}}"] = "";
                replacements["{{PAYEE_CITY}}"] = "";
                replacements["{{PAYEE_STATE}}"] = "";
                replacements["{{PAYEE_POSTAL_CODE}}"] = "";
                replacements["{{PAYEE_COUNTRY}}"] = "";
                replacements["{{PAYEE_ADDRESS_NOTE}}"] = "";
                replacements["{{CHECK_NUMBER}}"] = item?.CheckNumber ?? "";
                replacements["{{CHECK_DATE}}"] = item != null ? CheckFormatHelper.FormatDate(item.PaymentDate) : "";
                replacements["{{CHECK_DD}}"] = item != null ? CheckFormatHelper.FormatDateDay(item.PaymentDate) : "";
                replacements["{{CHECK_MM}}"] = item != null ? CheckFormatHelper.FormatDateMonth(item.PaymentDate) : "";
                replacements["{{CHECK_YYYY}}"] = item != null ? CheckFormatHelper.FormatDateYear(item.PaymentDate) : "";
                replacements["{{DD}}"] = item != null ? CheckFormatHelper.FormatDateDay(item.PaymentDate) : "";
                replacements["{{MM}}"] = item != null ? CheckFormatHelper.FormatDateMonth(item.PaymentDate) : "";
                replacements["{{YYYY}}"] = item != null ? CheckFormatHelper.FormatDateYear(item.PaymentDate) : "";
                replacements["{{AMOUNT}}"] = item != null ? CheckFormatHelper.FormatCurrency(item.PaymentAmount) : "";
                replacements["{{AMOUNT_WORDS}}"] = item != null ? CheckFormatHelper.AmountToWordsSpanish(item.PaymentAmount) : "";
                replacements["{{MEMO}}"] = item?.Memo ?? "";
                replacements["{{REF_NUMBER}}"] = item?.RefNumber ?? "";
                replacements["{{DOCUMENT_DATE}}"] = item != null ? CheckFormatHelper.FormatDate(item.PaymentDate) : "";
                replacements["{{CHECK_SOURCE}}"] = "";
                // Chained assignment sets several keys to the empty string in one statement.
                replacements["{{CHECK_TXN_ID}}"] = replacements["{{CHECK_TXN_NUMBER}}"] = replacements["{{CHECK_REF_NUMBER}}"] = "";
                replacements["{{CHECK_TIME_CREATED}}"] = replacements["{{CHECK_TIME_MODIFIED}}"] = replacements["{{CHECK_EDIT_SEQUENCE}}"] = "";
                replacements["{{BANK_ACCOUNT_NAME}}"] = replacements["{{AP_ACCOUNT_NAME}}"] = replacements["{{CURRENCY}}"] = "";
                replacements["{{EXCHANGE_RATE}}"] = replacements["{{AMOUNT_HOME_CURRENCY}}"] = "";
                replacements["{{CHECK_IS_TO_BE_PRINTED}}"] = replacements["{{CHECK_EXTERNAL_GUID}}"] = replacements["{{APPLIED_TXN_TYPE}}"] = "";
            }
            // Set outside both branches from the current clock, so it is filled whether or not
            // CheckInfo exists.
            replacements["{{CURRENT_DATE}}"] = CheckFormatHelper.FormatDate(DateTime.Now);
            return replacements;
        }

        /// <summary>
        /// Joins the non-blank, trimmed address parts one per line, with city and state sharing a
        /// line separated by a comma, then postal code and country on their own lines. Addr1 "A",
        /// city "X", state "Y" and postal code "P" give three lines: A, then X, Y, then P.
        /// </summary>
        private static string BuildPayeeAddress(QBCheckQuery.CheckInfo c)
        {
            if (c == null) return "";
            var lines = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(c.Addr1)) lines.Add(c.Addr1.Trim());
            if (!string.IsNullOrWhiteSpace(c.Addr2)) lines.Add(c.Addr2.Trim());
            if (!string.IsNullOrWhiteSpace(c.Addr3)) lines.Add(c.Addr3.Trim());
            if (!string.IsNullOrWhiteSpace(c.Addr4)) lines.Add(c.Addr4.Trim());
            if (!string.IsNullOrWhiteSpace(c.Addr5)) lines.Add(c.Addr5.Trim());
            var cityStatePostal = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(c.PayeeCity)) cityStatePostal.Add(c.PayeeCity.Trim());
            if (!string.IsNullOrWhiteSpace(c.PayeeState)) cityStatePostal.Add(c.PayeeState.Trim());
            if (cityStatePostal.Count > 0) lines.Add(string.Join(", ", cityStatePostal));
            if (!string.IsNullOrWhiteSpace(c.PayeePostalCode)) lines.Add(c.PayeePostalCode.Trim());
            if (!string.IsNullOrWhiteSpace(c.PayeeCountry)) lines.Add(c.PayeeCountry.Trim());
            return string.Join(Environment.NewLine, lines);
        }
    }
}
