/*
 * A WPF window for editing, generating, approving and exporting the D, D-1 and D-2 fiscal annexes
 * of one year. When the window loads, or the year changes, CargarAno fills the parameter boxes and
 * calls Recalcular. Recalcular reloads inputs and context from the store, regenerates the report
 * and rebinds every grid and summary text. Edits to cells, parameters or items are saved through
 * the store, clear _ultimaCorrida and recalculate. Generar saves a draft run from the current
 * report, and approval and Excel export build on that run, so a missing or outdated run forces a
 * new draft first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
    public partial class AnexosDWindow : Window
    {
        /// <summary>
        /// Opened once in the constructor; every load and save of inputs, items and runs goes
        /// through it.
        /// </summary>
        private readonly DAnnexStore _store;
        private readonly string _user;
        /// <summary>
        /// Year currently shown, set only by CargarAno; every save and load uses it.
        /// </summary>
        private int _ano;
        /// <summary>
        /// True while the constructor fills cmbAno, so the selection changes it causes do not load
        /// a year early.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Inputs, context and report from the latest Recalcular; Generar and Aprobar hand these
        /// same objects to the service, so a stored run matches what is on screen.
        /// </summary>
        private DAnnexInputs _inputs;
        private DAnnexContext _context;
        private DAnnexReport _report;
        /// <summary>
        /// Run produced in this window for the current inputs, or null after any change or year
        /// switch; Excel_Click generates a new draft when it is null.
        /// </summary>
        private A1RunInfo _ultimaCorrida;

        public AnexosDWindow(DatabaseManager database, int? fiscalYear = null)
        {
            InitializeComponent();
            // A null database throws ArgumentNullException before any store is opened.
            _store = DAnnexService.OpenStore(database ?? throw new ArgumentNullException(nameof(database)));
            _user = A1Service.CurrentUser();

            // The three form grids share one column layout.
            foreach (var grid in new[] { dgD2, dgD1, dgD })
            {
                ConfigurarGrid(grid);
            }
            // Section codes ADQ, MEJ and RET with their display labels; the selected section is
            // stored on each item added in AgregarPartida_Click.
            cmbSeccion.ItemsSource = new[]
            {
                new KeyValuePair<string, string>("ADQ", D1ItemSections.Label("ADQ")),
                new KeyValuePair<string, string>("MEJ", D1ItemSections.Label("MEJ")),
                new KeyValuePair<string, string>("RET", D1ItemSections.Label("RET"))
            };
            cmbSeccion.SelectedIndex = 0;

            _cargando = true;
            // Defaults to the previous year. The list runs from the current year down to the later
            // of 2018 and six years back, e.g. in 2025 it holds 2025 to 2019; a requested year
            // outside that list falls back to the first item, the current year.
            var ano = fiscalYear ?? DateTime.Now.Year - 1;
            for (var a = DateTime.Now.Year; a >= 2018 && a >= DateTime.Now.Year - 6; a--)
            {
                cmbAno.Items.Add(a);
            }
            cmbAno.SelectedItem = cmbAno.Items.Contains(ano) ? (object)ano : cmbAno.Items[0];
            _cargando = false;
            // Loading waits for Loaded; Ano_SelectionChanged also checks IsLoaded for the same
            // reason.
            Loaded += (s, e) => CargarAno((int)cmbAno.SelectedItem);
        }

        /// <summary>
        /// Every column except Importe is read-only, and Linea_BeginningEdit further limits editing
        /// to editable rows.
        /// </summary>
        private static void ConfigurarGrid(DataGrid grid)
        {
            grid.IsReadOnly = false;
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Casilla", Binding = new System.Windows.Data.Binding(nameof(WorksheetLine.Code)), Width = 60, IsReadOnly = true
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Columna", Binding = new System.Windows.Data.Binding(nameof(WorksheetLine.Column)), Width = 95, IsReadOnly = true
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Concepto", Binding = new System.Windows.Data.Binding(nameof(WorksheetLine.Label)), Width = new DataGridLength(2, DataGridLengthUnitType.Star), IsReadOnly = true
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Sección", Binding = new System.Windows.Data.Binding(nameof(WorksheetLine.Section)), Width = new DataGridLength(1, DataGridLengthUnitType.Star), IsReadOnly = true
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Tipo", Binding = new System.Windows.Data.Binding(nameof(WorksheetLine.KindText)), Width = 150, IsReadOnly = true
            });
            // Bound one-way, so the grid never writes back to Display; a committed edit is saved
            // from the editor text in Linea_CellEditEnding.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Importe",
                Binding = new System.Windows.Data.Binding(nameof(WorksheetLine.Display)) { Mode = System.Windows.Data.BindingMode.OneWay },
                Width = 130,
                ElementStyle = (Style)Application.Current.FindResource("MoneyCellStyle")
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Origen / fórmula", Binding = new System.Windows.Data.Binding(nameof(WorksheetLine.Source)), Width = new DataGridLength(2, DataGridLengthUnitType.Star), IsReadOnly = true
            });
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
            // The year must be set before Recalcular, which reads it; the previous run is cleared
            // because it belonged to another year.
            _ano = year;
            _ultimaCorrida = null;
            try
            {
                var inputs = _store.LoadInputs(year);
                // An unset inflation shows as an empty box; up to four decimals are shown, e.g.
                // 3.5 shows as 3.5 with the current culture's decimal sign.
                txtInflacion.Text = inputs.InflationPercent.HasValue
                    ? inputs.InflationPercent.Value.ToString("0.####", CultureInfo.CurrentCulture) : string.Empty;
                txtFuenteInflacion.Text = inputs.InflationSource ?? string.Empty;
                txtTasaD1.Text = inputs.D1RatePercent.ToString("0.##", CultureInfo.CurrentCulture);
                txtTipoInventario.Text = inputs.InventoryType ?? string.Empty;
                // The review checkbox is reset on every year load, so a review must be confirmed
                // again for each year.
                chkRevisado.IsChecked = false;
                Recalcular();
            }
            catch (Exception ex)
            {
                Error("No se pudieron cargar los anexos D", ex);
            }
        }

        /// <summary>
        /// Exceptions from the store or service propagate to the caller. Each grid gets a new list
        /// built from the report, replacing the previous binding.
        /// </summary>
        private void Recalcular()
        {
            _inputs = _store.LoadInputs(_ano);
            _context = DAnnexService.BuildContext(_store, _ano);
            _report = DAnnexService.Generate(_inputs, _context, _user);

            dgD2.ItemsSource = _report.Form("D-2").ToList();
            dgD1.ItemsSource = _report.Form("D-1").ToList();
            dgD.ItemsSource = _report.Form("D").ToList();
            dgPartidas.ItemsSource = _report.Items;
            // Issues are listed by severity, then by code.
            dgIssues.ItemsSource = _report.Issues.OrderBy(i => i.Severity).ThenBy(i => i.Code).ToList();
            dgCorridas.ItemsSource = _store.LoadRuns(_ano);

            var fuentes = new List<string>();
            // Sources are the previous year's approved A-1 and D annexes and the current year's
            // approved A-1 and B-1; e.g. for 2024 with no PD link the text reads sin anexos D 2023
            // aprobados.
            fuentes.Add(Fuente("A1P", "A-1 " + (_ano - 1) + " aprobado"));
            fuentes.Add(Fuente("PD", "anexos D " + (_ano - 1) + " aprobados"));
            fuentes.Add(Fuente("A1C", "A-1 " + _ano + " aprobado"));
            fuentes.Add(Fuente("B1C", "B-1 " + _ano + " aprobado"));
            txtFuentes.Text = "Fuentes: " + string.Join(" · ", fuentes);
            // D-2:35 is the box shown as the inflation adjustment; the blocking and warning counts
            // are the ones Aprobar_Click checks.
            txtResumen.Text = "Depreciación fiscal " + _report.FiscalDepreciation.ToString("N2")
                              + " · costo de venta (39 + 52) " + _report.CostOfSales.ToString("N2")
                              + " · ajuste inflación " + _report.Amount("D-2:35").ToString("N2")
                              + " · bloqueos: " + _report.BlockingIssues.Count()
                              + " · advertencias: " + _report.Warnings.Count();

            // Status comes from the latest approved run, not from _ultimaCorrida; both texts say
            // nothing was filed with DGII.
            var aprobada = _store.LoadLatestApprovedRun(_ano);
            txtEstado.Text = aprobada == null
                ? "Sin aprobar · no presentado ante DGII"
                : "Aprobado rev. " + aprobada.Revision + " · no presentado ante DGII";
        }

        private string Fuente(string prefix, string texto)
        {
            // Uses the context's label for the prefix when present, otherwise sin followed by the
            // given text.
            return _context.LinkLabels.ContainsKey(prefix) ? _context.LinkLabels[prefix] : "sin " + texto;
        }

        private void Linea_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var fila = e.Row.Item as WorksheetLine;
            // Cancelling here keeps non-editable rows, and rows that are not WorksheetLine, from
            // ever entering edit mode.
            if (fila == null || !fila.Editable)
            {
                e.Cancel = true;
            }
        }

        private void Linea_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var fila = e.Row.Item as WorksheetLine;
            var editor = e.EditingElement as TextBox;
            // Cancelled edits, non-text editors and non-editable rows are ignored and nothing is
            // saved.
            if (e.EditAction != DataGridEditAction.Commit || fila == null || editor == null || !fila.Editable)
            {
                return;
            }

            var texto = (editor.Text ?? string.Empty).Trim();
            decimal monto;
            // Empty text is accepted and stored as null, which clears the value just like
            // Restablecer; invalid text shows a message and e.Cancel keeps the cell in edit mode.
            if (texto.Length > 0 && !TryMonto(texto, out monto))
            {
                MessageBox.Show("«" + texto + "» no es un importe válido.", "Anexos D");
                e.Cancel = true;
                return;
            }
            try
            {
                // ParseMonto runs only after TryMonto has accepted the text and rounds it with
                // FiscalMoney.Round.
                _store.SaveValue(_ano, fila.Key, texto.Length == 0 ? (decimal?)null : ParseMonto(texto), _user);
                _ultimaCorrida = null;
                // Deferred so the grid finishes its edit before ItemsSource is replaced. Errors
                // raised in that later Recalcular are reported by its own try.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Recalcular();
                    }
                    catch (Exception ex)
                    {
                        Error("No se pudo recalcular", ex);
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
            // The button's Tag picks the grid: D2 and D1 map to their grids, any other tag to dgD.
            var grilla = (string)((FrameworkElement)sender).Tag;
            var grid = grilla == "D2" ? dgD2 : grilla == "D1" ? dgD1 : dgD;
            var fila = grid.SelectedItem as WorksheetLine;
            if (fila == null || !fila.Editable)
            {
                MessageBox.Show("Seleccione una casilla capturada o vinculada.", "Anexos D");
                return;
            }
            try
            {
                // Saving null resets the cell, the same as committing an empty edit.
                _store.SaveValue(_ano, fila.Key, null, _user);
                _ultimaCorrida = null;
                Recalcular();
            }
            catch (Exception ex)
            {
                Error("No se pudo restablecer la casilla", ex);
            }
        }

        private void GuardarParametros_Click(object sender, RoutedEventArgs e)
        {
            if (GuardarParametros())
            {
                Recalcular();
            }
        }

        private bool GuardarParametros()
        {
            decimal? inflacion = null;
            decimal parsed;
            // Inflation is optional and must be between 0 and 100 inclusive; the D-1 rate is
            // required and must be above 0 and at most 100, so 0 is rejected and 100 is accepted.
            if (!string.IsNullOrWhiteSpace(txtInflacion.Text))
            {
                if (!TryMonto(txtInflacion.Text, out parsed) || parsed < 0 || parsed > 100)
                {
                    MessageBox.Show("El índice de inflación debe ser un porcentaje entre 0 y 100.", "Anexos D");
                    return false;
                }
                inflacion = parsed;
            }
            decimal tasa;
            if (!TryMonto(txtTasaD1.Text, out tasa) || tasa <= 0 || tasa > 100)
            {
                MessageBox.Show("La tasa de la categoría I debe ser un porcentaje mayor que 0.", "Anexos D");
                return false;
            }
            // Only saves; callers recalculate when they need to.
            _store.SaveParameters(_ano, inflacion, txtFuenteInflacion.Text, tasa, txtTipoInventario.Text, _user);
            _ultimaCorrida = null;
            return true;
        }

        private void AgregarPartida_Click(object sender, RoutedEventArgs e)
        {
            decimal valor, baseValor;
            // All four fields are required; Value and Base are rounded before the item is stored.
            if (string.IsNullOrWhiteSpace(txtDescripcion.Text) || !dpFecha.SelectedDate.HasValue
                || !TryMonto(txtValor.Text, out valor) || !TryMonto(txtBase.Text, out baseValor))
            {
                MessageBox.Show("La partida necesita descripción, fecha, valor y base depreciable.", "Anexos D");
                return;
            }
            _store.AddItem(_ano, new D1Item
            {
                Section = (string)cmbSeccion.SelectedValue,
                Description = txtDescripcion.Text.Trim(),
                AssetDate = dpFecha.SelectedDate.Value.Date,
                Value = FiscalMoney.Round(valor),
                Base = FiscalMoney.Round(baseValor)
            }, _user);
            _ultimaCorrida = null;
            // Description and amounts are cleared, while the date and section stay for the next
            // item.
            txtDescripcion.Clear();
            txtValor.Clear();
            txtBase.Clear();
            Recalcular();
        }

        private void EliminarPartida_Click(object sender, RoutedEventArgs e)
        {
            var partida = dgPartidas.SelectedItem as D1Item;
            // Nothing is deleted without selecting an item and answering Yes.
            if (partida == null || MessageBox.Show("¿Eliminar la partida «" + partida.Description + "»?", "Anexos D",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            _store.DeleteItem(partida.Id);
            _ultimaCorrida = null;
            Recalcular();
        }

        private bool Generar()
        {
            // Parameters are saved first so that Recalcular reads them, and the report is
            // recomputed so the draft run stores current figures. A draft is saved even when the
            // report cannot be approved.
            if (!GuardarParametros())
            {
                return false;
            }
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                Recalcular();
                _ultimaCorrida = DAnnexService.SaveDraftRun(_store, _inputs, _context, _report, _user);
                dgCorridas.ItemsSource = _store.LoadRuns(_ano);
                return true;
            }
            catch (Exception ex)
            {
                Error("No se pudieron generar los anexos D", ex);
                return false;
            }
            finally
            {
                // Runs in finally so the wait cursor is cleared on success, failure and early
                // return from the try.
                Mouse.OverrideCursor = null;
            }
        }

        private void Generar_Click(object sender, RoutedEventArgs e)
        {
            // After a successful draft that cannot be approved, the reconciliation tab is shown.
            if (Generar() && !_report.CanApprove)
            {
                tabs.SelectedItem = tabConciliacion;
            }
        }

        private void Aprobar_Click(object sender, RoutedEventArgs e)
        {
            // Approval always starts from a fresh draft, so the checks below use the
            // just-generated report.
            if (!Generar())
            {
                return;
            }
            if (!_report.CanApprove)
            {
                MessageBox.Show("No se puede aprobar: hay " + _report.BlockingIssues.Count() + " bloqueos.",
                    "Anexos D", MessageBoxButton.OK, MessageBoxImage.Warning);
                tabs.SelectedItem = tabConciliacion;
                return;
            }
            // Warnings do not block approval, but they require the review checkbox.
            if (_report.Warnings.Any() && chkRevisado.IsChecked != true)
            {
                MessageBox.Show("Revise las " + _report.Warnings.Count() + " advertencias y marque la casilla de revisión.",
                    "Anexos D");
                tabs.SelectedItem = tabConciliacion;
                return;
            }
            if (MessageBox.Show("Aprobar guarda un snapshot reproducible de los anexos D, D-1 y D-2. El A-1, el B-1 y el IR-2 usarán estos importes."
                    + "\n\nAprobar no presenta nada ante la DGII. ¿Continuar?",
                    "Aprobar anexos D", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // The reviewer is the current user only when the checkbox is ticked; without
                // warnings it may be null.
                _ultimaCorrida = DAnnexService.Approve(_store, _inputs, _context, _report, _user,
                    chkRevisado.IsChecked == true ? _user : null);
                // Refreshes the approval status text and the runs grid.
                Recalcular();
                MessageBox.Show("Anexos D aprobados (revisión " + _ultimaCorrida.Revision + ").", "Anexos D", MessageBoxButton.OK, MessageBoxImage.Information);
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
                MessageBox.Show("Seleccione una corrida.", "Anexos D");
                return;
            }
            // The full run is loaded by id; an empty result means it reproduces, otherwise at most
            // twelve differences are listed.
            var verificacion = DAnnexService.VerifyRun(_store.LoadRun(corrida.Id));
            MessageBox.Show(verificacion.Count == 0
                    ? "La corrida " + corrida.Revision + " es íntegra y se reproduce con sus propias entradas."
                    : "La corrida " + corrida.Revision + " no se reproduce:\n\n• " + string.Join("\n• ", verificacion.Take(12)),
                    "Verificar corrida", MessageBoxButton.OK, verificacion.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            // A draft is generated when no run exists yet for this year in this window, or when
            // a value, parameter or item changed since the last one.
            if (_ultimaCorrida == null && !Generar())
            {
                return;
            }
            // E.g. year 2024 with run revision 3 gives AnexosD_2024_r3.xlsx.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "AnexosD_" + _ano + "_r" + _ultimaCorrida.Revision + ".xlsx"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // Exports the report from the latest Recalcular together with the run.
                DAnnexExport.ExportExcel(_report, _ultimaCorrida, dialog.FileName);
            }
            catch (Exception ex)
            {
                Error("No se pudo exportar", ex);
            }
        }

        private static bool TryMonto(string text, out decimal amount)
        {
            // The current culture is tried first and the invariant culture only when it rejects
            // the text; NumberStyles.Number allows a sign, group separators and decimals but no
            // currency symbol or exponent.
            text = (text ?? string.Empty).Trim();
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount)
                   || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        }

        private static decimal ParseMonto(string text)
        {
            decimal amount;
            // The result is ignored because callers pass only text TryMonto already accepted.
            TryMonto(text, out amount);
            return FiscalMoney.Round(amount);
        }

        private static void Error(string title, Exception ex)
        {
            // The log gets the full exception, while the user sees only its message under the
            // given title.
            FileLogger.Error("Anexos D: " + title + ": " + ex);
            MessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
