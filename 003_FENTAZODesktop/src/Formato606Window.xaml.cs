/*
 * Lists a chosen month's QuickBooks bills for Formato 606 in a filterable grid, and decides
 * whether that period comes from QuickBooks or from data already saved in the database. The bills
 * live in comprasList, and the grid shows comprasView, the default view over that list, whose
 * Filter is FilterCompra. FilterCompra combines the chip choice held in _filtroRapido with the
 * search box text, and ApplyComprasFilter re-runs it and refreshes the row count. The window also
 * has column width controls, a guided tour that highlights controls, and a step that drops bills
 * from vendors marked as excluded. The constructor runs InitializeWindow and then CheckConnection,
 * which enables or disables the action buttons together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using iTextSharp.text;
using iTextSharp.text.pdf;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using static FENTAZO_Desktop.Fiscal.Formato606Totals;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;
using System.Diagnostics;
using System.Data;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using DbColor = System.Drawing.Color;
using WinForms = System.Windows.Forms;
using Newtonsoft.Json;
using System.Data.SQLite;
using FENTAZO_Desktop;
using static FENTAZO_Desktop.QBSDK.QBXmlHelper;
using System.IO.Compression;

namespace FENTAZO_Desktop
{
    public partial class Formato606Window : Window
    {
        private const string ItbisProporcionalBienesSettingKey = "FORMATO606_ITBIS_PROPOR_BIENES";

        /// <summary>
        /// Passed in by the caller and shared by billQuery and billPaymentQuery, which are both
        /// built from it in the constructor.
        /// </summary>
        private FENTAZO_Desktop.QBSDK.QBSDKManager qbManager;
        private FENTAZO_Desktop.QBSDK.QBBillQuery billQuery;
        private FENTAZO_Desktop.QBSDK.QBBillPaymentQuery billPaymentQuery;
        /// <summary>
        /// A view is tied to one list instance, so if this list is replaced, RefreshComprasGridView
        /// must run again or the grid keeps showing the old list.
        /// </summary>
        private List<FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo> comprasList;
        /// <summary>
        /// When this is null the grid is bound to the raw list, and no filtering takes place.
        /// </summary>
        private ICollectionView? comprasView;
        /// <summary>
        /// Null when the multi-tenant helper throws InvalidOperationException. Code that uses it
        /// must go through ?. or fetch a manager of its own, as AplicarExclusionProveedores does.
        /// </summary>
        private DatabaseManager databaseManager;

        // === NUEVAS PROPIEDADES PARA STRINGS PLANAS ===
        private List<string> TiposBienesServicios { get; set; }
        /// <summary>
        /// The leading empty entry lets a cell's Bien/Servicio choice be cleared.
        /// </summary>
        private List<string> OpcionesBienServicio { get; set; }
        /// <summary>
        /// Empties only the item cache. The account, account-info and vendor caches keep their
        /// entries.
        /// </summary>
        private void ClearItemAccountCache()
        {
            _itemAccountCache.Clear();
            System.Diagnostics.Debug.WriteLine("🧹 Caché de items limpiado");
        }

        private bool isConnected = false;
        private Dictionary<string, string> _itemAccountCache = new Dictionary<string, string>();
        private Dictionary<string, string> _accountListIDCache = new Dictionary<string, string>();
        private Dictionary<string, AccountInfo> _accountInfoCache = new Dictionary<string, AccountInfo>();
        private Dictionary<string, string> _vendorAccountsCache = new Dictionary<string, string>();
        /// <summary>
        /// Starts at DateTime.MinValue, so it compares as older than any real fill time.
        /// </summary>
        private DateTime _vendorAccountsCacheAt = DateTime.MinValue;
        private bool IsViendoDesdeBD = false;  // ← NUEVO: Para saber de dónde vienen los datos
        /// <summary>
        /// Both stay 0 until btnQuery_Click stores the selected period. They are set before the
        /// BD/QB branch, so either path sees them.
        /// </summary>
        private int PeriodoActualMes = 0;
        private int PeriodoActualAno = 0;
        private string _filtroRapido = "Todos";
        /// <summary>
        /// Widening multiplies by this step and narrowing divides by it, so 100 becomes 112 and
        /// then 100 again. Results are clamped to the range 48–520, so 500 widened gives 520, not
        /// 560.
        /// </summary>
        private const double ComprasColumnWidthScaleStep = 1.12;
        private const double ComprasMinColumnWidth = 48;
        private const double ComprasMaxColumnWidth = 520;
        /// <summary>
        /// Keyed by header text. Only the first captured width per header is kept.
        /// </summary>
        private readonly Dictionary<string, double> _defaultComprasColumnWidths = new Dictionary<string, double>(StringComparer.Ordinal);
        private string _ultimaExclusionProveedores = string.Empty;

        /// <summary>
        /// Order matters here: the controls exist after InitializeComponent, the queries need
        /// qbManager, and InitializeComboBoxLists inside InitializeWindow reads databaseManager, so
        /// it must be resolved first.
        /// </summary>
        public Formato606Window(FENTAZO_Desktop.QBSDK.QBSDKManager qbManager)
        {
            InitializeComponent();
            this.qbManager = qbManager;
            billQuery = new FENTAZO_Desktop.QBSDK.QBBillQuery(qbManager);
            billPaymentQuery = new FENTAZO_Desktop.QBSDK.QBBillPaymentQuery(qbManager);
            comprasList = new List<FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo>();
            try
            {
                // Only InvalidOperationException is caught. Any other exception from the helper
                // propagates out of the constructor.
                databaseManager = DatabaseAccessHelper.GetDatabaseManager();
                System.Diagnostics.Debug.WriteLine("[Formato606Window] ✓ Usando DatabaseManager multi-tenant");
            }
            catch (InvalidOperationException ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Formato606Window] ⚠ Sistema multi-tenant no disponible: {ex.Message}");
                txtStatus.Text = "⚠ Sistema multi-tenant no inicializado. Debe conectar a QuickBooks primero.";
                databaseManager = null;
            }

            InitializeWindow();
            // CheckConnection sets txtStatus on every path, so the greeting written by
            // InitializeWindow is replaced right away.
            CheckConnection();


        }

        private void InitializeWindow()
        {
            try
            {
                // Inicializar listas ANTES de inicializar los ComboBoxes
                InitializeComboBoxLists();

                InitializeMonthComboBox();
                InitializeYearComboBox();


                // Binds the grid to the still-empty list, so the filter and counter are already
                // wired before any query runs.
                RefreshComprasGridView();
                dgCompras.LoadingRow += DgCompras_LoadingRow;

                // Both handlers are attached in code, and only once, because InitializeWindow runs
                // once per window.
                dgCompras.CellEditEnding += dgCompras_CellEditEnding;

                // Configurar las columnas de ComboBox después de que la ventana se cargue
                this.Loaded += (s, e) =>
                {
                    ConfigurarComboBoxes();
                    // Runs after Loaded so that auto or star sized columns already have an
                    // ActualWidth. Before layout they would fall back to 80.
                    CaptureDefaultComprasColumnWidths();
                };

                txtStatus.Text = "🚀 ¡Hola! Estoy listo para " +
                    "ayudarte a consultar compras y gastos para el Formato 606. " +
                    "Selecciona un mes y año, luego haz clic en 'Consultar Compras' para comenzar.";
            }
            catch (Exception ex)
            {
                // Setup errors are only shown in the status bar. The window stays open with
                // whatever part of the setup finished.
                txtStatus.Text = $"Error inicializando el control: {ex.Message}";
            }
        }

        /// <summary>
        /// Gets the default view for the current list, attaches FilterCompra, binds the grid, and
        /// then calls ApplyComprasFilter to re-run the filter and update the counter.
        /// </summary>
        private void RefreshComprasGridView()
        {
            if (comprasList == null)
            {
                comprasList = new List<FENTAZO_Desktop.QBSDK.QBBillQuery.BillInfo>();
            }

            comprasView = CollectionViewSource.GetDefaultView(comprasList);
            if (comprasView != null)
            {
                comprasView.Filter = FilterCompra;
            }

            if (comprasView != null)
            {
                dgCompras.ItemsSource = comprasView;
            }
            else
            {
                dgCompras.ItemsSource = comprasList;
            }

            ApplyComprasFilter();
        }

        /// <summary>
        /// Items that are not bills always pass. A bill must first pass the chip filter, and then
        /// match the trimmed search text as a case-insensitive substring of any of eleven fields.
        /// For example, "b01" matches an NCF of "B0100000001".
        /// </summary>
        private bool FilterCompra(object item)
        {
            if (item is not QBBillQuery.BillInfo bill)
            {
                return true;
            }

            if (!PassesQuickFilter(bill))
            {
                return false;
            }

            // The null-conditional makes a missing text box count as no search text.
            string? filter = txtBuscarCompras?.Text;
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            string search = filter.Trim();
            if (search.Length == 0)
            {
                return true;
            }

            return ContainsText(bill.RefNumber, search) ||
                   ContainsText(bill.VendorFullName, search) ||
                   ContainsText(bill.VendorTaxID, search) ||
                   ContainsText(bill.NCF, search) ||
                   ContainsText(bill.ModifiedNCF, search) ||
                   ContainsText(bill.ExpenseAccount, search) ||
                   ContainsText(bill.Account, search) ||
                   ContainsText(bill.PaymentMethod, search) ||
                   ContainsText(bill.Status, search) ||
                   ContainsText(bill.DocumentType, search) ||
                   ContainsText(bill.TxnID, search);
        }

        /// <summary>
        /// Each chip accepts two prefixes. B01 also accepts E31, B13 also accepts E43, and B15 also
        /// accepts E45. "Retencion" keeps a bill when either retained amount is above zero, so zero
        /// or negative amounts are left out.
        /// </summary>
        private bool PassesQuickFilter(QBBillQuery.BillInfo bill)
        {
            switch (_filtroRapido)
            {
                case "B01":
                    return MatchesNcfPrefix(bill, "B01", "E31");
                case "B13":
                    return MatchesNcfPrefix(bill, "B13", "E43");
                case "B15":
                    return MatchesNcfPrefix(bill, "B15", "E45");
                case "Retencion":
                    return bill.ITBISRetained > 0m || bill.ISRRetentionAmount > 0m;
                default:
                    return true;
            }
        }

        /// <summary>
        /// A bill with no RefNumber and no NCF fails every prefix chip. Comparison ignores case.
        /// </summary>
        private static bool MatchesNcfPrefix(QBBillQuery.BillInfo bill, params string[] prefixes)
        {
            string ncfKey = GetNormalizedNcfKey(bill);
            if (string.IsNullOrEmpty(ncfKey))
            {
                return false;
            }

            foreach (string prefix in prefixes)
            {
                if (ncfKey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes RefNumber first and falls back to NCF. The key is trimmed, spaces are removed and
        /// it is upper-cased, so " b01 0000 0001 " becomes "B0100000001". Only space characters are
        /// removed.
        /// </summary>
        private static string GetNormalizedNcfKey(QBBillQuery.BillInfo bill)
        {
            string raw = !string.IsNullOrWhiteSpace(bill.RefNumber) ? bill.RefNumber : bill.NCF;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            return raw.Trim().Replace(" ", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// A null or whitespace-only field never matches, even when the search text would.
        /// </summary>
        private static bool ContainsText(string? source, string searchText)
        {
            return !string.IsNullOrWhiteSpace(source) &&
                   source.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ApplyComprasFilter()
        {
            // Refresh makes the view re-run FilterCompra over every item. Changing _filtroRapido
            // or the search text alone does not.
            comprasView?.Refresh();
            UpdateSearchResultText();
        }

        /// <summary>
        /// With 40 bills and a filter active that keeps 7, the text is "Mostrando 7 de 40". With no
        /// filter it is "Mostrando 40 registros", and with no bills it is empty.
        /// </summary>
        private void UpdateSearchResultText()
        {
            if (txtResultadosBusqueda == null)
            {
                return;
            }

            int totalRows = comprasList?.Count ?? 0;
            // Counting the view walks the filtered items. Without a view the count falls back to
            // the total.
            int filteredRows = comprasView?.Cast<object>().Count() ?? totalRows;
            bool hasSearchText = !string.IsNullOrWhiteSpace(txtBuscarCompras?.Text);
            bool hasQuickFilter = !string.Equals(_filtroRapido, "Todos", StringComparison.Ordinal);

            if (!hasSearchText && !hasQuickFilter)
            {
                txtResultadosBusqueda.Text = totalRows > 0 ? $"Mostrando {totalRows} registros" : string.Empty;
            }
            else
            {
                txtResultadosBusqueda.Text = totalRows > 0 ? $"Mostrando {filteredRows} de {totalRows}" : string.Empty;
            }
        }

        private void txtBuscarCompras_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyComprasFilter();
        }

        private void btnLimpiarBusquedaCompras_Click(object sender, RoutedEventArgs e)
        {
            txtBuscarCompras.Text = string.Empty;
            _filtroRapido = "Todos";
            UpdateFiltroChipStates();
            txtBuscarCompras.Focus();
            ApplyComprasFilter();
        }

        /// <summary>
        /// The chip's Tag becomes the filter key. UpdateFiltroChipStates then re-checks the chips
        /// so only the matching one stays checked, and with an unknown Tag none stays checked.
        /// </summary>
        private void ChipFiltroRapido_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton chip || chip.Tag == null)
            {
                return;
            }

            _filtroRapido = chip.Tag.ToString();
            UpdateFiltroChipStates();
            ApplyComprasFilter();
        }

        private void UpdateFiltroChipStates()
        {
            SetChipChecked(chipFiltroTodos, _filtroRapido == "Todos");
            SetChipChecked(chipFiltroB01, _filtroRapido == "B01");
            SetChipChecked(chipFiltroB13, _filtroRapido == "B13");
            SetChipChecked(chipFiltroB15, _filtroRapido == "B15");
            SetChipChecked(chipFiltroRetencion, _filtroRapido == "Retencion");
        }

        private static void SetChipChecked(ToggleButton? chip, bool isChecked)
        {
            if (chip != null)
            {
                chip.IsChecked = isChecked;
            }
        }

        /// <summary>
        /// Keeps an absolute width as is. Otherwise it uses the rendered width, or 80 when nothing
        /// is rendered yet. Headers already stored are skipped, so later calls never overwrite the
        /// defaults with widths the user has changed.
        /// </summary>
        private void CaptureDefaultComprasColumnWidths()
        {
            if (dgCompras?.Columns == null)
            {
                return;
            }

            foreach (DataGridColumn column in dgCompras.Columns)
            {
                string key = GetComprasColumnKey(column);
                if (string.IsNullOrEmpty(key) || _defaultComprasColumnWidths.ContainsKey(key))
                {
                    continue;
                }

                double width = column.Width.IsAbsolute ? column.Width.Value : (column.ActualWidth > 0 ? column.ActualWidth : 80d);
                _defaultComprasColumnWidths[key] = width;
            }
        }

        /// <summary>
        /// Columns with the same header text share one entry. A column with no header gets an empty
        /// key, and callers skip it.
        /// </summary>
        private static string GetComprasColumnKey(DataGridColumn column)
        {
            return column?.Header?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Only visible columns change. The base is the rendered width, falling back to an absolute
        /// width, and columns with no positive width are skipped. The new absolute width replaces
        /// any auto or star sizing.
        /// </summary>
        private void ScaleVisibleComprasColumnWidths(double factor)
        {
            if (dgCompras?.Columns == null)
            {
                return;
            }

            foreach (DataGridColumn column in dgCompras.Columns)
            {
                if (column.Visibility != Visibility.Visible)
                {
                    continue;
                }

                double currentWidth = column.ActualWidth;
                if (currentWidth <= 0 && column.Width.IsAbsolute)
                {
                    currentWidth = column.Width.Value;
                }

                if (currentWidth <= 0)
                {
                    continue;
                }

                double nextWidth = currentWidth * factor;
                nextWidth = Math.Max(ComprasMinColumnWidth, Math.Min(ComprasMaxColumnWidth, nextWidth));
                column.Width = new DataGridLength(nextWidth);
            }
        }

        /// <summary>
        /// Captures defaults first if none are stored yet, then gives back each column its stored
        /// width, matched by header text.
        /// </summary>
        private void ResetComprasColumnWidths()
        {
            if (dgCompras?.Columns == null || _defaultComprasColumnWidths.Count == 0)
            {
                CaptureDefaultComprasColumnWidths();
            }

            foreach (DataGridColumn column in dgCompras.Columns)
            {
                string key = GetComprasColumnKey(column);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                if (_defaultComprasColumnWidths.TryGetValue(key, out double width))
                {
                    column.Width = new DataGridLength(width);
                }
            }
        }

        private void btnColumnasAmpliar_Click(object sender, RoutedEventArgs e)
        {
            ScaleVisibleComprasColumnWidths(ComprasColumnWidthScaleStep);
        }

        private void btnColumnasReducir_Click(object sender, RoutedEventArgs e)
        {
            ScaleVisibleComprasColumnWidths(1d / ComprasColumnWidthScaleStep);
        }

        private void btnColumnasRestablecerAnchos_Click(object sender, RoutedEventArgs e)
        {
            ResetComprasColumnWidths();
        }

        // Doble clic en una cabecera ajusta el ancho de la columna al de la cabecera.
        private void dgCompras_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Starts from the element that was clicked. Double-clicks inside cells find no header
            // and return without handling the event.
            DataGridColumnHeader? header = FindVisualParent<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
            if (header?.Column == null)
            {
                return;
            }

            header.Column.Width = DataGridLength.SizeToHeader;
            // Marking the event handled stops the double-click from going further up the route.
            e.Handled = true;
        }

        /// <summary>
        /// Checks the starting element itself before walking up the visual tree. Returns null at
        /// the root when no ancestor is of type T.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T match)
                {
                    return match;
                }

                child = VisualTreeHelper.GetParent(child);
            }

            return null;
        }

        private void BtnIniciarTour_Click(object sender, RoutedEventArgs e)
        {
            var steps = Formato606TourSteps.GetSteps();
            // HighlightControlForTour is handed to the tour as its callback. When the tour closes,
            // the highlight is cleared by calling it with null.
            var tour = new Formato606TourWindow(this, steps, HighlightControlForTour, null);
            tour.Closed += (s, args) => HighlightControlForTour(null);
            tour.ShowDialog();
        }

        /// <summary>
        /// Holds the single highlight adorner currently shown, so the next call can remove it.
        /// </summary>
        private Adorner? _currentTourHighlightAdorner;

        /// <summary>
        /// Removes any previous highlight first, so at most one is shown, and a null or empty name
        /// only clears it. The named control gets an adorner on MainGrid's adorner layer and is
        /// scrolled into view. It is focused if it can take focus, and errors from that step are
        /// ignored.
        /// </summary>
        private void HighlightControlForTour(string? targetControlName)
        {
            var layer = AdornerLayer.GetAdornerLayer(MainGrid);
            if (layer != null && _currentTourHighlightAdorner != null)
            {
                layer.Remove(_currentTourHighlightAdorner);
                _currentTourHighlightAdorner = null;
            }

            if (string.IsNullOrEmpty(targetControlName)) return;

            var ctrl = this.FindName(targetControlName) as FrameworkElement;
            if (ctrl == null) return;

            if (layer != null)
            {
                _currentTourHighlightAdorner = new TourHighlightAdorner(ctrl);
                layer.Add(_currentTourHighlightAdorner);
            }

            try
            {
                ctrl.BringIntoView();
                if (ctrl.Focusable) ctrl.Focus();
            }
            catch { }
        }

        private void InitializeMonthComboBox()
        {
            var months = new[]
            {
                new { Value = 1, Name = "Enero" },
                new { Value = 2, Name = "Febrero" },
                new { Value = 3, Name = "Marzo" },
                new { Value = 4, Name = "Abril" },
                new { Value = 5, Name = "Mayo" },
                new { Value = 6, Name = "Junio" },
                new { Value = 7, Name = "Julio" },
                new { Value = 8, Name = "Agosto" },
                new { Value = 9, Name = "Septiembre" },
                new { Value = 10, Name = "Octubre" },
                new { Value = 11, Name = "Noviembre" },
                new { Value = 12, Name = "Diciembre" }
            };

            // SelectedValuePath points at the int Value, which is why btnQuery_Click can cast
            // SelectedValue straight to int.
            cmbMes.ItemsSource = months;
            cmbMes.DisplayMemberPath = "Name";
            cmbMes.SelectedValuePath = "Value";
            cmbMes.SelectedValue = DateTime.Today.Month;
        }

        private void InitializeYearComboBox()
        {
            int currentYear = DateTime.Today.Year;
            var years = new List<int>();

            // Eleven years end at the current one: in year Y the list runs from Y-10 to Y.
            for (int year = currentYear - 10; year <= currentYear; year++)
            {
                years.Add(year);
            }

            cmbAno.ItemsSource = years;
            cmbAno.SelectedValue = currentYear;
        }

        private void InitializeComboBoxLists()
        {
            // Without a database manager, the only option is one empty entry.
            TiposBienesServicios = databaseManager is null
                ? new List<string> { string.Empty }
                : databaseManager.GetFormato606TipoBienesServiciosOptions(true);

            // Opciones de Bien/Servicio
            OpcionesBienServicio = new List<string> { "", "Bien", "Servicio" };
        }

        private void ConfigurarComboBoxes()
        {
            try
            {
                // Configurar columna Tipo Bienes/Servicios
                var tipoBienesColumn = dgCompras.Columns.FirstOrDefault(c => c.Header?.ToString() == "Tipo Bienes/Servicios") as DataGridComboBoxColumn;
                if (tipoBienesColumn != null)
                {
                    tipoBienesColumn.ItemsSource = TiposBienesServicios;
                    System.Diagnostics.Debug.WriteLine("✓ ItemsSource configurado para columna Tipo Bienes/Servicios");
                }

                // Configurar columna Bien/Servicio
                var bienServicioColumn = dgCompras.Columns.FirstOrDefault(c => c.Header?.ToString() == "Bien/Servicio") as DataGridComboBoxColumn;
                if (bienServicioColumn != null)
                {
                    bienServicioColumn.ItemsSource = OpcionesBienServicio;
                    System.Diagnostics.Debug.WriteLine("✓ ItemsSource configurado para columna Bien/Servicio");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error configurando ComboBoxes: {ex.Message}");
            }
        }











        /// <summary>
        /// month must be 1–12. Index 0 is an empty placeholder, so the month number can be used
        /// directly as the index.
        /// </summary>
        private string GetMonthName(int month)
        {
            string[] months = { "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
                        "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };
            return months[month];
        }

        private void CheckConnection()
        {
            try
            {
                // isConnected and the five action buttons follow billQuery.IsConnected together.
                // An exception disables the buttons as well.
                if (billQuery != null && billQuery.IsConnected)
                {
                    isConnected = true;
                    txtStatus.Text = $"✅ {billQuery.GetConnectionInfo()}. Listo para consultar compras y gastos.";
                    btnQuery.IsEnabled = true;
                    btnResumen606.IsEnabled = true;
                    btnExportExcel.IsEnabled = true;
                    btnExportComoGrid.IsEnabled = true;
                    btnExportTxtDgii.IsEnabled = true;
                }
                else
                {
                    isConnected = false;
                    txtStatus.Text = "❌ No hay conexión activa con QuickBooks. Conecte desde la ventana principal primero.";
                    btnQuery.IsEnabled = false;
                    btnResumen606.IsEnabled = false;
                    btnExportExcel.IsEnabled = false;
                    btnExportComoGrid.IsEnabled = false;
                    btnExportTxtDgii.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error verificando conexión: {ex.Message}";
                btnQuery.IsEnabled = false;
                btnResumen606.IsEnabled = false;
                btnExportExcel.IsEnabled = false;
                btnExportComoGrid.IsEnabled = false;
                btnExportTxtDgii.IsEnabled = false;
            }
        }

        /// <summary>
        /// async void, so every failure must be caught here. The try block shows errors in the
        /// status bar and in a dialog.
        /// </summary>
        private async void btnQuery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cmbMes.SelectedValue == null || cmbAno.SelectedValue == null)
                {
                    MessageBox.Show("Por favor seleccione un mes y un año.", "Mes y Año Requeridos",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int selectedMonth = (int)cmbMes.SelectedValue;
                int selectedYear = (int)cmbAno.SelectedValue;

                PeriodoActualMes = selectedMonth;
                PeriodoActualAno = selectedYear;

                // ⭐ VERIFICAR DE DÓNDE COMENZAR
                var origenDatos = (cmbOrigenDatos.SelectedItem as ComboBoxItem)?.Tag?.ToString();

                if (origenDatos == "BD")
                {
                    // ⭐ VER DATOS GUARDADOS
                    CargarFormato606DesdeBD(selectedMonth, selectedYear);
                }
                else  // origenDatos == "QB"
                {
                    // ⭐ VERIFICAR SI YA EXISTEN DATOS EN BD
                    bool periodoExiste = databaseManager?.PeriodoExists606(selectedMonth, selectedYear) == true;

                    if (periodoExiste)
                    {
                        // Preguntar si quiere sobrescribir o ver los existentes
                        var resultado = MessageBox.Show(
                            $"Se encontraron datos guardados para {GetMonthName(selectedMonth)} {selectedYear}.\n\n" +
                            $"¿Qué desea hacer?\n" +
                            $"Sí = Consultar de QuickBooks\n" +
                            $"No = Ver datos guardados\n" +
                            $"Cancelar = Cancelar",
                            "Datos Guardados Encontrados",
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Question);

                        // Cancel stops the query, No shows the saved data, and Yes falls through
                        // to the QuickBooks query.
                        if (resultado == MessageBoxResult.Cancel)
                            return;

                        if (resultado == MessageBoxResult.No)
                        {
                            // Ver datos guardados
                            CargarFormato606DesdeBD(selectedMonth, selectedYear);
                            return;
                        }
                    }

                    // Consultar desde QuickBooks
                    await ConsultarDesdeQuickBooks(selectedMonth, selectedYear);
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error en la consulta: {ex.Message}";
                MessageBox.Show($"Error consultando compras: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Omite de la lista del 606 los comprobantes cuyo proveedor sea un RNC que el
        /// contribuyente haya marcado como "No reportar en 606" (p. ej. gente del Gobierno).
        /// Devuelve el texto del resumen para mostrarlo en la barra de estado, o una cadena
        /// vacía si no se omitió nada.
        /// </summary>
        private string AplicarExclusionProveedores(ref List<QBBillQuery.BillInfo> bills)
        {
            try
            {
                // GetDatabaseManager can throw InvalidOperationException when the multi-tenant
                // system is not ready. The catch below then returns a warning and leaves bills
                // untouched.
                var db = databaseManager ?? DatabaseAccessHelper.GetDatabaseManager();
                var store = new Formato606VendorExclusionStore(db);
                var excluded = store.GetExcludedListIds();
                // With no excluded vendors, the list is left untouched and the empty return tells
                // the caller nothing was omitted.
                if (excluded.Count == 0)
                {
                    return string.Empty;
                }

                var result = Formato606VendorExclusionFilter.Apply(bills, b => b.VendorListID, excluded);
                if (result.ExcludedCount == 0)
                {
                    return string.Empty;
                }

                // Example: 5 bills dropped from 2 vendor IDs gives "5 documento(s) de 2
                // proveedor(es) excluido(s)".
                int distinctVendors = result.Excluded
                    .Select(b => b.VendorListID)
                    .Distinct(StringComparer.Ordinal)
                    .Count();

                string summary = $"{result.ExcludedCount} documento(s) de {distinctVendors} proveedor(es) excluido(s)";
                FileLogger.Info($"Exclusión de proveedores 606: {summary}");
                // The log is grouped by vendor name, falling back to the list ID when the name is
                // null.
                foreach (var group in result.Excluded.GroupBy(b => b.VendorFullName ?? b.VendorListID))
                {
                    FileLogger.Info($"  - {group.Key}: {group.Count()} documento(s) omitido(s)");
                }

                // The caller's list is replaced only after something was excluded, so through ref
                // it receives only the kept bills.
                bills = result.Kept;
                return summary;
            }
            catch (Exception ex)
            {
                FileLogger.Error("No se pudo aplicar la exclusión de proveedores del 606", ex);
                return "⚠ No se pudo leer la lista de proveedores excluidos; se incluyeron todos";
            }
        }
    }
}
