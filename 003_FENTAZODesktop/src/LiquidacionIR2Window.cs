/*
 * A window for computing the IR-2 tax liquidation for one fiscal year: it loads stored inputs and
 * linked context, generates a report, and shows forms G, E and IR-2 in three grids, alongside
 * issues and saved runs. `_inputs`, `_context` and `_report` are always replaced together by
 * `Recalcular`, and the rest of the window reads them. Edits to editable lines are written to the
 * store and then recalculated. `Generar` saves a draft run, while approval also requires no
 * blocking issues and reviewed warnings. `_ultimaCorrida` is cleared whenever values or the year
 * change, so that an export never reuses a run built from older values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
    /// <summary>Liquidación IR-2 (anexo G → E → IR-2),
    /// integrada con los B-1 y anexos D aprobados. No presenta nada ante la DGII.</summary>
    public partial class LiquidacionIR2Window : Window
    {
        private const string Titulo = "Liquidación IR-2";
        private readonly DAnnexStore _store;
        private readonly string _user;
        private int _ano;
        /// <summary>
        /// True only while the constructor fills the year combo, so that `Ano_SelectionChanged`
        /// ignores the selections it causes.
        /// </summary>
        private bool _cargando;

        private LiquidationInputs _inputs;
        private LiquidationContext _context;
        private LiquidationReport _report;
        /// <summary>
        /// The run saved for the current year and values. Null means none is current, and
        /// `Excel_Click` then generates a fresh draft before exporting.
        /// </summary>
        private A1RunInfo _ultimaCorrida;

        public LiquidacionIR2Window(DatabaseManager database, int? fiscalYear = null)
        {
            InitializeComponent();
            _store = LiquidationService.OpenStore(database ?? throw new ArgumentNullException(nameof(database)));
            _user = A1Service.CurrentUser();
            foreach (var grid in new[] { dgG, dgE, dgIR2 })
            {
                ConfigurarGrid(grid);
            }

            _cargando = true;
            // With no year given, the window defaults to the previous calendar year.
            var ano = fiscalYear ?? DateTime.Now.Year - 1;
            // Lists the current year and up to six earlier ones, newest first, never going below
            // 2018.
            for (var a = DateTime.Now.Year; a >= 2018 && a >= DateTime.Now.Year - 6; a--)
            {
                cmbAno.Items.Add(a);
            }

            // A requested year outside the list falls back to the first item, the current year.
            // The cast to object gives both branches of the conditional the same type.
            cmbAno.SelectedItem = cmbAno.Items.Contains(ano) ? (object)ano : cmbAno.Items[0];
            _cargando = false;
            // The first load waits for Loaded. Until then `Ano_SelectionChanged` does nothing,
            // because `IsLoaded` is false.
            Loaded += (s, e) => CargarAno((int)cmbAno.SelectedItem);
        }

        private static void ConfigurarGrid(DataGrid grid)
        {
            // The grid itself stays editable, and only the Importe column is not read-only.
            // Per-row editability is enforced in `Linea_BeginningEdit`.
            grid.IsReadOnly = false; // celda a celda
            grid.Columns.Add(new DataGridTextColumn { Header = "Casilla", Binding = new Binding("Code"), Width = 60, IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "Columna", Binding = new Binding("Column"), Width = 95, IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "Concepto", Binding = new Binding("Label"), Width = new DataGridLength(2, DataGridLengthUnitType.Star), IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "Sección", Binding = new Binding("Section"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), IsReadOnly = true });
            grid.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new Binding("KindText"), Width = 150, IsReadOnly = true });
            // Bound one-way to Display, so an edit never writes back through the binding.
            // `Linea_CellEditEnding` reads the TextBox text and saves it to the store instead.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Importe",
                Binding = new Binding("Display") { Mode = BindingMode.OneWay },
                Width = 130,
                ElementStyle = (Style)Application.Current.FindResource("MoneyCellStyle"),
            });
            grid.Columns.Add(new DataGridTextColumn { Header = "Origen / fórmula", Binding = new Binding("Source"), Width = new DataGridLength(2, DataGridLengthUnitType.Star), IsReadOnly = true });
        }

        private void Ano_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_cargando && IsLoaded && cmbAno.SelectedItem != null)
            {
                CargarAno((int)cmbAno.SelectedItem);
            }
        }

        private void CargarAno(int year)
        {
            _ano = year;
            // Changing year invalidates the last run and unticks the review box, so warnings must
            // be confirmed again for each year.
            _ultimaCorrida = null;
            chkRevisado.IsChecked = false;
            try
            {
                Recalcular();
            }
            catch (Exception ex)
            {
                Error("No se pudo cargar la liquidación", ex);
            }
        }

        /// <summary>Recalcula en memoria y refresca la pantalla.</summary>
        private void Recalcular()
        {
            // Order matters: the report is generated from both the inputs and the context loaded
            // for `_ano`.
            _inputs = LiquidationService.LoadInputs(_store, _ano);
            _context = LiquidationService.BuildContext(_store, _ano);
            _report = LiquidationService.Generate(_inputs, _context, _user);

            dgG.ItemsSource = _report.Form("G").ToList();
            dgE.ItemsSource = _report.Form("E").ToList();
            dgIR2.ItemsSource = _report.Form("IR-2").ToList();
            // Issues are listed by severity, then by code.
            dgIssues.ItemsSource = _report.Issues.OrderBy(i => i.Severity).ThenBy(i => i.Code).ToList();
            dgCorridas.ItemsSource = _store.LoadRuns(_ano);

            // Each source shows the label the context holds for its prefix, or "sin …" when that
            // link is absent.
            txtFuentes.Text = "Fuentes: " + string.Join(" · ",
                Fuente("B1C", "B-1 " + _ano + " aprobado"),
                Fuente("DC", "anexos D " + _ano + " aprobados"),
                Fuente("PIR", "liquidación " + (_ano - 1) + " aprobada"));

            txtResumen.Text = "Renta neta imponible " + _report.TaxableIncome.ToString("N2")
                + " · impuesto liquidado (" + (_report.TaxRate * 100).ToString("0") + " %) " + _report.TaxLiquidated.ToString("N2")
                + " · total a pagar " + _report.AmountDue.ToString("N2")
                + " · saldo a favor " + _report.CreditBalance.ToString("N2")
                + " · bloqueos: " + _report.BlockingIssues.Count()
                + " · advertencias: " + _report.Warnings.Count();

            // The status comes from the latest approved run in the store, not from
            // `_ultimaCorrida`.
            var aprobada = _store.LoadLatestApprovedRun(_ano);
            txtEstado.Text = aprobada == null
                ? "Sin aprobar · no presentado ante DGII"
                : "Aprobado rev. " + aprobada.Revision + " · no presentado ante DGII";
        }

        private string Fuente(string prefix, string texto)
        {
            return _context.LinkLabels.ContainsKey(prefix)
                ? _context.LinkLabels[prefix]
                : "sin " + texto;
        }

        private void Linea_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var linea = e.Row.Item as WorksheetLine;
            if (linea == null || !linea.Editable)
            {
                e.Cancel = true;
            }
        }

        private void Linea_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var linea = e.Row.Item as WorksheetLine;
            var box = e.EditingElement as TextBox;
            if (e.EditAction != DataGridEditAction.Commit || linea == null || box == null || !linea.Editable)
            {
                return;
            }

            // Removes surrounding spaces and any trailing percent signs, so " 18 % " becomes "18"
            // before parsing.
            var texto = (box.Text ?? string.Empty).Trim().TrimEnd('%').Trim();
            decimal monto = 0m;
            // Empty text is accepted and later saved as null. `monto` stays 0 but is not used in
            // that case.
            if (texto.Length > 0 && !TryMonto(texto, out monto))
            {
                MessageBox.Show("«" + texto + "» no es un importe válido.", Titulo);
                e.Cancel = true;
                return;
            }

            // Count lines take whole numbers only: 3.5 is rejected, while 3.00 passes because it
            // equals its truncation.
            if (texto.Length > 0 && linea.IsCount && monto != Math.Truncate(monto))
            {
                MessageBox.Show("La casilla " + linea.Code + " " + linea.Column + " admite solo números enteros.", Titulo);
                e.Cancel = true;
                return;
            }

            try
            {
                // Percentages are stored as typed. Other amounts go through `FiscalMoney.Round`,
                // and an empty cell stores null for the line's key.
                _store.SaveValue(_ano, linea.Key, texto.Length == 0 ? (decimal?)null : linea.IsPercent ? monto : FiscalMoney.Round(monto), _user);
                _ultimaCorrida = null;
                // The recalculation is queued at Background priority, so the grid finishes
                // committing the edit before its ItemsSource is replaced.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Recalcular();
                    }
                    catch (Exception ex)
                    {
                        Error("No se pudo recalcular la liquidación", ex);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Error("No se pudo guardar la casilla", ex);
            }
        }

        private void Restablecer_Click(object sender, RoutedEventArgs e)
        {
            var tag = (string)((FrameworkElement)sender).Tag;
            // The button's Tag picks the grid: "G", "E", and any other value means IR-2.
            var grid = tag == "G" ? dgG : tag == "E" ? dgE : dgIR2;
            var linea = grid.SelectedItem as WorksheetLine;
            if (linea == null || !linea.Editable)
            {
                MessageBox.Show("Seleccione una casilla capturada o vinculada.", Titulo);
                return;
            }

            try
            {
                // Resetting stores null for the key, exactly as clearing the cell does.
                _store.SaveValue(_ano, linea.Key, null, _user);
                _ultimaCorrida = null;
                Recalcular();
            }
            catch (Exception ex)
            {
                Error("No se pudo restablecer la casilla", ex);
            }
        }

        /// <summary>Recalcula y guarda el borrador revisable. No aprueba.</summary>
        private bool Generar()
        {
            try
            {
                // The wait cursor is always restored in finally, even when an exception is shown.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                Recalcular();
                // The draft is saved from the state just recomputed, and the run list is then
                // reloaded to include it.
                _ultimaCorrida = LiquidationService.SaveDraftRun(_store, _inputs, _context, _report, _user);
                dgCorridas.ItemsSource = _store.LoadRuns(_ano);
                return true;
            }
            catch (Exception ex)
            {
                Error("No se pudo generar la liquidación", ex);
                return false;
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        private void Generar_Click(object sender, RoutedEventArgs e)
        {
            if (!Generar()) return;
            if (!_report.CanApprove)
            {
                // With blocking issues, the reconciliation tab is opened so they can be seen.
                tabs.SelectedItem = tabConciliacion;
            }
        }

        private void Aprobar_Click(object sender, RoutedEventArgs e)
        {
            // Approval first regenerates and saves a draft, so what gets approved matches the
            // current stored values.
            if (!Generar()) return;

            if (!_report.CanApprove)
            {
                MessageBox.Show("No se puede aprobar: hay " + _report.BlockingIssues.Count() + " bloqueos.",
                    Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                tabs.SelectedItem = tabConciliacion;
                return;
            }

            // Warnings do not block approval, but the review box must be ticked whenever at least
            // one exists.
            if (_report.Warnings.Any() && chkRevisado.IsChecked != true)
            {
                MessageBox.Show("Revise las " + _report.Warnings.Count() + " advertencias y marque la casilla de revisión.", Titulo);
                tabs.SelectedItem = tabConciliacion;
                return;
            }

            if (MessageBox.Show(
                    "Aprobar guarda un snapshot reproducible del anexo G, el anexo E y la liquidación. " +
                    "La declaración IR-2 y la liquidación del próximo ejercicio (pérdidas y saldo a favor) usarán estos importes." +
                    "\n\nAprobar no presenta nada ante la DGII. ¿Continuar?",
                    "Aprobar liquidación", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The current user is passed as reviewer only when the review box is ticked, and
                // null otherwise.
                _ultimaCorrida = LiquidationService.Approve(_store, _inputs, _context, _report, _user,
                    chkRevisado.IsChecked == true ? _user : null);
                // Recalculating refreshes the approved status text after approval.
                Recalcular();
                MessageBox.Show("Liquidación aprobada (revisión " + _ultimaCorrida.Revision + ").", Titulo,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Error("No se pudo aprobar", ex);
            }
        }

        private void Verificar_Click(object sender, RoutedEventArgs e)
        {
            var corrida = dgCorridas.SelectedItem as A1RunInfo;
            if (corrida == null)
            {
                MessageBox.Show("Seleccione una corrida.", Titulo);
                return;
            }

            // Loads the full run by id and checks whether it reproduces. Only the first 12
            // differences are shown.
            var diferencias = LiquidationService.VerifyRun(_store.LoadRun(corrida.Id));
            MessageBox.Show(diferencias.Count == 0
                    ? "La corrida " + corrida.Revision + " es íntegra y se reproduce con sus propias entradas."
                    : "La corrida " + corrida.Revision + " no se reproduce:\n\n• " + string.Join("\n• ", diferencias.Take(12)),
                "Verificar corrida", MessageBoxButton.OK, diferencias.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            // A draft is generated only when no current run exists. If generation fails, no dialog
            // opens.
            if (_ultimaCorrida == null && !Generar()) return;
            // The suggested file name embeds the year and the run revision, for example
            // LiquidacionIR2_2023_r4.xlsx.
            var dialogo = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "LiquidacionIR2_" + _ano + "_r" + _ultimaCorrida.Revision + ".xlsx",
            };
            if (dialogo.ShowDialog(this) != true) return;
            try
            {
                LiquidationExport.ExportExcel(_report, _ultimaCorrida, dialogo.FileName);
            }
            catch (Exception ex)
            {
                Error("No se pudo exportar", ex);
            }
        }

        /// <summary>Interpreta el importe con la cultura actual y, si falla, con la invariante.</summary>
        private static bool TryMonto(string text, out decimal amount)
        {
            text = (text ?? string.Empty).Trim();
            // Tries the current culture first. The invariant culture is a fallback for input the
            // current culture rejects.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        }

        private static void Error(string title, Exception ex)
        {
            // The log receives the full exception text, while the dialog shows only its message.
            FileLogger.Error("Liquidación IR-2: " + title + ": " + ex);
            MessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
