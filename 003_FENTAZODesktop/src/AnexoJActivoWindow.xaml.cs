/*
 * A WPF window that shows, edits, approves and exports the J annex and the ACTIVO form for one
 * fiscal year. The constructor opens the store, builds both grids and fills the year list, and
 * loading waits for the Loaded event. Each load or edit runs Recalcular, which reloads inputs and
 * context from the store, regenerates the report and rebinds every grid and summary text. Editing
 * an amount writes it straight to the store and clears _ultimaCorrida, so export saves a fresh
 * run. Approving requires no blocking issues and, when there are warnings, the review box to be
 * checked.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
    public partial class AnexoJActivoWindow : Window
    {
        private const string Titulo = "Anexo J y ACTIVO";
        private readonly DAnnexStore _store;
        private readonly string _user;
        private int _ano;
        /// <summary>
        /// True only while the constructor fills the year list, so that selection changes made by
        /// code do not start a load.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Inputs, context and report from the last Recalcular; Generar, Aprobar and export reuse
        /// these same three objects.
        /// </summary>
        private ComplementaryInputs _inputs;
        private ComplementaryContext _context;
        private ComplementaryReport _report;
        /// <summary>
        /// The run saved or approved in this window for the current year; null after any change of
        /// year or stored value.
        /// </summary>
        private A1RunInfo _ultimaCorrida;

        public AnexoJActivoWindow(DatabaseManager database, int? fiscalYear = null)
        {
            InitializeComponent();
            _store = ComplementaryService.OpenStore(database ?? throw new ArgumentNullException(nameof(database)));
            _user = A1Service.CurrentUser();
            foreach (var grid in new[] { dgJ, dgActivo }) ConfigurarGrid(grid);

            _cargando = true;
            var defecto = fiscalYear ?? DateTime.Now.Year - 1;
            // With current year Y the list holds Y down to Y-6, newest first, and never any year
            // before 2018.
            for (var y = DateTime.Now.Year; y >= 2018 && y >= DateTime.Now.Year - 6; y--) cmbAno.Items.Add(y);
            // A requested year outside the list falls back to the first item, the current year.
            cmbAno.SelectedItem = cmbAno.Items.Contains(defecto) ? defecto : cmbAno.Items[0];
            _cargando = false;
            // Before the window is loaded IsLoaded is false, so the first load happens only here.
            Loaded += (s, e) => CargarAno((int)cmbAno.SelectedItem);
        }

        /// <summary>
        /// Every column except Importe is read-only.
        /// </summary>
        private static void ConfigurarGrid(DataGrid grid)
        {
            grid.IsReadOnly = false;
            grid.Columns.Add(new DataGridTextColumn { Header = "Casilla", Binding = new System.Windows.Data.Binding("Code"), Width = 60, IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "Columna", Binding = new System.Windows.Data.Binding("Column"), Width = 95, IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "Concepto", Binding = new System.Windows.Data.Binding("Label"), Width = new DataGridLength(2, DataGridLengthUnitType.Star), IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "Sección", Binding = new System.Windows.Data.Binding("Section"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new System.Windows.Data.Binding("KindText"), Width = 150, IsReadOnly = true });
            // Importe is bound OneWay to Display, so an edit never writes back through the
            // binding; Linea_CellEditEnding reads the TextBox and saves the value. The app
            // resources must define MoneyCellStyle, or FindResource throws here.
            grid.Columns.Add(new DataGridTextColumn { Header = "Importe", Binding = new System.Windows.Data.Binding("Display") { Mode = System.Windows.Data.BindingMode.OneWay }, Width = 130, ElementStyle = (System.Windows.Style)Application.Current.FindResource("MoneyCellStyle") });
            grid.Columns.Add(new DataGridTextColumn { Header = "Origen / fórmula", Binding = new System.Windows.Data.Binding("Source"), Width = new DataGridLength(2, DataGridLengthUnitType.Star), IsReadOnly = true });
        }

        private void Ano_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_cargando && IsLoaded && cmbAno.SelectedItem != null) CargarAno((int)cmbAno.SelectedItem);
        }

        /// <summary>
        /// The last run and the review mark belong to the previous year, so both are reset before
        /// the new year is computed.
        /// </summary>
        private void CargarAno(int year)
        {
            _ano = year;
            _ultimaCorrida = null;
            chkRevisado.IsChecked = false;
            try { Recalcular(); }
            catch (Exception ex) { Error("No se pudieron cargar el J y el ACTIVO", ex); }
        }

        /// <summary>
        /// Inputs and context must be loaded before Generate, and Fuente reads _context, so these
        /// steps must keep this order.
        /// </summary>
        private void Recalcular()
        {
            _inputs = ComplementaryService.LoadInputs(_store, _ano);
            _context = ComplementaryService.BuildContext(_store, _ano);
            _report = ComplementaryService.Generate(_inputs, _context, _user);
            dgJ.ItemsSource = _report.Form("J").ToList();
            dgActivo.ItemsSource = _report.Form("ACTIVO").ToList();
            // Issues are listed by severity, then by code within each severity.
            dgIssues.ItemsSource = _report.Issues.OrderBy(i => i.Severity).ThenBy(i => i.Code).ToList();
            dgCorridas.ItemsSource = _store.LoadRuns(_ano);
            txtFuentes.Text = "Fuentes: " + string.Join(" · ", new[] { Fuente("607", "607 " + _ano + " guardado"), Fuente("606", "606 " + _ano + " guardado"), Fuente("A1C", "A-1 " + _ano + " aprobado"), Fuente("IR2", "liquidación " + _ano + " aprobada") });
            txtResumen.Text = "J: ingresos " + _report.SalesTotal.ToString("N2")
                + " · gastos con comprobante " + _report.PurchasesTotal.ToString("N2")
                + " · ACTIVO: impuesto 1 % " + _report.AssetTax.ToString("N2")
                + " · diferencia después del ISR " + _report.AssetTaxDifference.ToString("N2")
                + " · total a pagar " + _report.AssetTaxDue.ToString("N2")
                + " · bloqueos: " + _report.BlockingIssues.Count()
                + " · advertencias: " + _report.Warnings.Count();
            var apr = _store.LoadLatestApprovedRun(_ano);
            // The status line always says nothing was filed; approval only records a revision.
            txtEstado.Text = apr == null ? "Sin aprobar · no presentado ante DGII" : "Aprobado rev. " + apr.Revision + " · no presentado ante DGII";
        }

        private string Fuente(string prefix, string texto)
        {
            // When the context has no label for the prefix, the text reads, for example, "sin 606
            // <año> guardado".
            return _context.LinkLabels.ContainsKey(prefix) ? _context.LinkLabels[prefix] : "sin " + texto;
        }

        private void Linea_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var l = e.Row.Item as WorksheetLine;
            // Editing stops at once on computed lines and on rows that are not worksheet lines.
            if (l == null || !l.Editable) e.Cancel = true;
        }

        private void Linea_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var l = e.Row.Item as WorksheetLine;
            var txt = e.EditingElement as TextBox;
            // Cancelled edits and computed lines are ignored, so nothing is saved.
            if (e.EditAction != DataGridEditAction.Commit || l == null || txt == null || !l.Editable) return;
            // "12 %" becomes "12". An empty result clears the stored value by saving null.
            var raw = (txt.Text ?? string.Empty).Trim().TrimEnd('%').Trim();
            decimal monto = 0;
            if (raw.Length > 0 && !TryMonto(raw, out monto))
            {
                MessageBox.Show("«" + raw + "» no es un importe válido.", Titulo); e.Cancel = true; return;
            }
            // Count boxes reject fractions: 2.5 truncates to 2, differs from itself, and the edit
            // is cancelled.
            if (raw.Length > 0 && l.IsCount && monto != decimal.Truncate(monto))
            {
                MessageBox.Show("La casilla " + l.Code + " " + l.Column + " admite solo números enteros.", Titulo); e.Cancel = true; return;
            }
            try
            {
                // Percentages are stored exactly as typed; every other amount goes through
                // FiscalMoney.Round first.
                _store.SaveValue(_ano, l.Key, raw.Length == 0 ? (decimal?)null : (l.IsPercent ? monto : FiscalMoney.Round(monto)), _user);
                _ultimaCorrida = null;
                // The recalculation waits at Background priority so the grid finishes its commit
                // before its ItemsSource is replaced.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { Recalcular(); }
                    catch (Exception ex) { Error("No se pudo recalcular", ex); }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex) { Error("No se pudo guardar la casilla", ex); }
        }

        private void Restablecer_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag names the form: "J" picks dgJ, and any other value picks dgActivo.
            var form = (string)((FrameworkElement)sender).Tag;
            var grid = form == "J" ? dgJ : dgActivo;
            var l = grid.SelectedItem as WorksheetLine;
            if (l == null || !l.Editable) { MessageBox.Show("Seleccione una casilla capturada o vinculada.", Titulo); return; }
            try
            {
                // Saving null removes the stored value. The grid has no pending edit here, so
                // Recalcular can run at once.
                _store.SaveValue(_ano, l.Key, null, _user);
                _ultimaCorrida = null;
                Recalcular();
            }
            catch (Exception ex) { Error("No se pudo restablecer la casilla", ex); }
        }

        /// <summary>
        /// Recalculates from the store and saves a draft run, so the run matches the values on
        /// screen. Returns false after showing the error, and the cursor is restored in every case.
        /// </summary>
        private bool Generar()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                Recalcular();
                _ultimaCorrida = ComplementaryService.SaveDraftRun(_store, _inputs, _context, _report, _user);
                dgCorridas.ItemsSource = _store.LoadRuns(_ano);
                return true;
            }
            catch (Exception ex) { Error("No se pudieron generar el J y el ACTIVO", ex); return false; }
            finally { Mouse.OverrideCursor = null; }
        }

        private void Generar_Click(object sender, RoutedEventArgs e)
        {
            // When blocking issues prevent approval, the reconciliation tab is shown so the user
            // sees them.
            if (Generar() && !_report.CanApprove) tabs.SelectedItem = tabConciliacion;
        }

        private void Aprobar_Click(object sender, RoutedEventArgs e)
        {
            // A draft run is saved even if approval is refused below.
            if (!Generar()) return;
            if (!_report.CanApprove)
            {
                MessageBox.Show("No se puede aprobar: hay " + _report.BlockingIssues.Count() + " bloqueos.", Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                tabs.SelectedItem = tabConciliacion;
                return;
            }
            if (_report.Warnings.Any() && !(chkRevisado.IsChecked ?? false))
            {
                MessageBox.Show("Revise las " + _report.Warnings.Count() + " advertencias y marque la casilla de revisión.", Titulo);
                tabs.SelectedItem = tabConciliacion;
                return;
            }
            if (MessageBox.Show("Aprobar guarda un snapshot reproducible del anexo J y del formulario ACTIVO. La declaración IR-2 usará estos importes.\n\nAprobar no presenta nada ante la DGII. ¿Continuar?", "Aprobar J y ACTIVO", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The reviewer is recorded only when the review box is checked; otherwise null is
                // passed.
                _ultimaCorrida = ComplementaryService.Approve(_store, _inputs, _context, _report, _user, (chkRevisado.IsChecked ?? false) ? _user : null);
                // Recalcular refreshes the approved-revision status and leaves _ultimaCorrida
                // untouched, so the revision shown next is the approved one.
                Recalcular();
                MessageBox.Show("Anexo J y ACTIVO aprobados (revisión " + _ultimaCorrida.Revision + ").", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { Error("No se pudo aprobar", ex); }
        }

        private void Verificar_Click(object sender, RoutedEventArgs e)
        {
            var info = dgCorridas.SelectedItem as A1RunInfo;
            if (info == null) { MessageBox.Show("Seleccione una corrida.", Titulo); return; }
            // The stored run is reloaded by its Id and replayed with its own inputs; at most 12
            // differences are listed.
            var diffs = ComplementaryService.VerifyRun(_store.LoadRun(info.Id));
            MessageBox.Show(diffs.Count == 0 ? "La corrida " + info.Revision + " es íntegra y se reproduce con sus propias entradas." : "La corrida " + info.Revision + " no se reproduce:\n\n• " + string.Join("\n• ", diffs.Take(12)), "Verificar corrida", MessageBoxButton.OK, diffs.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            // Exports the last run generated in this window; if there is none for this year or a
            // cell changed since, one is generated first.
            if (_ultimaCorrida == null && !Generar()) return;
            // For example, revision 3 gives "AnexoJ_Activo_<año>_r3.xlsx".
            var dlg = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "AnexoJ_Activo_" + _ano + "_r" + _ultimaCorrida.Revision + ".xlsx" };
            if (!(dlg.ShowDialog(this) ?? false)) return;
            try { ComplementaryExport.ExportExcel(_report, _ultimaCorrida, dlg.FileName); }
            catch (Exception ex) { Error("No se pudo exportar", ex); }
        }

        private static bool TryMonto(string text, out decimal amount)
        {
            text = (text ?? string.Empty).Trim();
            // Invariant culture is tried only after the current culture fails to parse the text.
            return decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out amount)
                || decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount);
        }

        private static void Error(string title, Exception ex)
        {
            // The log gets the full exception text, while the user sees only its message.
            FileLogger.Error("Anexo J y ACTIVO: " + title + ": " + ex);
            MessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
