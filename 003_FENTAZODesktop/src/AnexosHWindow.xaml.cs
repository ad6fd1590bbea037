/*
 * A WPF window edits the H-1 and H-2 annex data for one fiscal year at a time. It holds contact
 * text fields and five row sections, B to F, each kept in an ObservableCollection bound to its own
 * DataGrid. CargarAno fills the controls from the store with _cargando set, so the change handlers
 * do not mark the form dirty; later edits set _sinGuardar, and ConfirmarCambios asks about them
 * before the year changes or the window closes. Guardar and Aprobar first commit pending grid
 * edits, then read the screen back into HAnnexData through TryLeer, save it, record a run, and
 * refresh the run list and the findings. Excel_Click exports the selected run, the latest run, or
 * a payload built from the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
    public partial class AnexosHWindow : Window
    {
        /// <summary>
        /// Caption for every message box that has no title of its own.
        /// </summary>
        private const string Titulo = "Anexos H-1 y H-2";
        /// <summary>
        /// Opened once in the constructor; every load, save, run lookup and copy goes through this
        /// store.
        /// </summary>
        private readonly HAnnexStore _store;
        private readonly string _user;
        /// <summary>
        /// Year currently on screen, set only by CargarAno. Save, approve, copy and export write to
        /// this year, not to cmbAno.SelectedItem, which can differ while a year change is being
        /// confirmed.
        /// </summary>
        private int _ano;
        /// <summary>
        /// True while controls are filled in code. MarcarCambio and Ano_SelectionChanged check it,
        /// so loading neither sets the dirty flag nor starts another load.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Dirty flag. It is cleared by CargarAno, by a successful save or approval, and by
        /// answering No in ConfirmarCambios.
        /// </summary>
        private bool _sinGuardar;
        /// <summary>
        /// Latest run for _ano: either the last item returned by LoadRuns or the run just recorded
        /// by a save or approval. Excel_Click exports it when nothing is unsaved and no run is
        /// selected.
        /// </summary>
        private A1RunInfo _ultimaCorrida;
        /// <summary>
        /// Row collections for sections B to F. LeerDatos adds these same entry objects to the
        /// HAnnexData it builds, so grid edits reach the saved data without any copying.
        /// </summary>
        private readonly ObservableCollection<HAnnexEntry> _accionistas = new ObservableCollection<HAnnexEntry>();
        private readonly ObservableCollection<HAnnexEntry> _control = new ObservableCollection<HAnnexEntry>();
        private readonly ObservableCollection<HAnnexEntry> _efectivo = new ObservableCollection<HAnnexEntry>();
        private readonly ObservableCollection<HAnnexEntry> _actividades = new ObservableCollection<HAnnexEntry>();
        private readonly ObservableCollection<HAnnexEntry> _sucursales = new ObservableCollection<HAnnexEntry>();
        /// <summary>
        /// Company RNC and name, cached by CargarAno. They are used for validation and for the
        /// Excel payload.
        /// </summary>
        private string _rnc = string.Empty;
        private string _razon = string.Empty;

        /// <summary>
        /// The year list runs from the current year downward and stops at 2018 or at six years
        /// back, whichever comes first. For example, in 2025 it holds 2025 to 2019 (seven items),
        /// because 2018 is below 2025 − 6 = 2019. The default is the previous year unless
        /// fiscalYear is given; a year not in the list falls back to the first item, the current
        /// year.
        /// </summary>
        public AnexosHWindow(DatabaseManager database, int? fiscalYear = null)
        {
            InitializeComponent();
            // A null database throws here, before any store is opened.
            _store = HAnnexService.OpenStore(database ?? throw new ArgumentNullException("database"));
            _user = A1Service.CurrentUser();
            PrepararGrillas();
            _cargando = true;
            var ano = fiscalYear ?? DateTime.Now.Year - 1;
            for (var y = DateTime.Now.Year; y >= 2018; y--)
            {
                if (y < DateTime.Now.Year - 6) break;
                cmbAno.Items.Add(y);
            }
            // _cargando is set around this assignment so the selection handler ignores it;
            // IsLoaded is also still false at this point.
            cmbAno.SelectedItem = cmbAno.Items.Contains(ano) ? (object)ano : cmbAno.Items[0];
            _cargando = false;
            // The first load waits for Loaded, because Ano_SelectionChanged ignores selections
            // made before the window is loaded.
            Loaded += delegate { CargarAno((int)cmbAno.SelectedItem); };
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A Cancel answer, or a save that fails inside ConfirmarCambios, keeps the window
            // open.
            if (!ConfirmarCambios()) e.Cancel = true;
            base.OnClosing(e);
        }

        /// <summary>
        /// This header text is also the key Fila_CellEditEnding uses to find the participation
        /// column, so both must use this constant.
        /// </summary>
        private const string ColumnaParticipacion = "Participación %";

        private void PrepararGrillas()
        {
            dgB.ItemsSource = _accionistas;
            dgC.ItemsSource = _control;
            dgD.ItemsSource = _efectivo;
            dgE.ItemsSource = _actividades;
            dgF.ItemsSource = _sucursales;
            ColumnasPersona(dgB, true);
            ColumnasPersona(dgC, false);
            ColumnasPersona(dgD, false);
            dgE.Columns.Add(Texto("Nombre de la actividad", "Name", 240));
            dgE.Columns.Add(Texto("Descripción", "Description", new DataGridLength(1, DataGridLengthUnitType.Star)));
            dgF.Columns.Add(Texto("Nombre comercial", "Name", 180));
            dgF.Columns.Add(Texto("Correo electrónico", "Email", 180));
            dgF.Columns.Add(Texto("Teléfono", "Phone", 120));
            dgF.Columns.Add(Texto("Calle", "Street", 160));
            dgF.Columns.Add(Texto("Número", "StreetNumber", 80));
            dgF.Columns.Add(Texto("Edificio/apartamento/local", "Building", 180));
            dgF.Columns.Add(Texto("Sector", "Sector", 120));
            dgF.Columns.Add(Texto("Municipio", "Municipality", 120));
            dgF.Columns.Add(Texto("Provincia", "Province", 120));
            foreach (var grid in Grillas())
                grid.CellEditEnding += Fila_CellEditEnding;
        }

        /// <summary>
        /// Runs for every cell edit that ends in any of the five grids. For the participation
        /// column, a committed non-empty text that HParticipationConverter.TryParse rejects cancels
        /// the edit, which keeps the cell in edit mode. Every other ending marks the form dirty and
        /// schedules a sum refresh.
        /// </summary>
        private void Fila_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var editor = e.EditingElement as TextBox;
            if (e.EditAction == DataGridEditAction.Commit && editor != null
                && string.Equals(Convert.ToString(e.Column.Header), ColumnaParticipacion, StringComparison.Ordinal))
            {
                var text = (editor.Text ?? string.Empty).Trim();
                decimal parsed;
                if (text.Length > 0 && !HParticipationConverter.TryParse(text, out parsed))
                {
                    MessageBox.Show("\"" + text + "\" no es un porcentaje válido.", Titulo);
                    e.Cancel = true;
                    return;
                }
            }
            MarcarCambio();
            // Background priority lets the binding write the new Participation value into the
            // entry first; calling ActualizarSumas directly here would read the old value.
            Dispatcher.BeginInvoke(new Action(ActualizarSumas),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Shared by sections B, C and D. Shareholder rows (B) get a Cargo column and no
        /// nationality or phone; C and D get Nacionalidad and Teléfono and no Cargo. The Tipo combo
        /// writes the option's Code into DocumentType as soon as the selection changes.
        /// </summary>
        private void ColumnasPersona(DataGrid grid, bool shareholder)
        {
            var tipo = new DataGridComboBoxColumn { Header = "Tipo",
                SelectedValueBinding = new System.Windows.Data.Binding("DocumentType")
                    { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                DisplayMemberPath = "Label", SelectedValuePath = "Code", Width = 220 };
            tipo.ItemsSource = HAnnexDocumentTypes.Options();
            grid.Columns.Add(tipo);
            grid.Columns.Add(Texto("Identificación", "DocumentId", 140));
            grid.Columns.Add(Texto("Nombre", "Name", 180));
            if (!shareholder)
                grid.Columns.Add(Texto("Nacionalidad", "Nationality", 120));
            grid.Columns.Add(Texto("Domicilio", "Address", new DataGridLength(1, DataGridLengthUnitType.Star)));
            if (!shareholder)
                grid.Columns.Add(Texto("Teléfono", "Phone", 120));
            // The converter turns the typed text into Participation. Its header must match
            // ColumnaParticipacion for the check in Fila_CellEditEnding to apply.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = ColumnaParticipacion,
                Width = 120,
                Binding = new System.Windows.Data.Binding("Participation")
                {
                    Converter = new HParticipationConverter(),
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus
                }
            });
            if (shareholder)
                grid.Columns.Add(Texto("Cargo", "BoardPosition", 140));
        }

        /// <summary>
        /// Text columns write back to the entry on LostFocus, not on each keystroke.
        /// </summary>
        private static DataGridTextColumn Texto(string header, string path, DataGridLength width)
        {
            return new DataGridTextColumn { Header = header, Width = width,
                Binding = new System.Windows.Data.Binding(path) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus } };
        }

        /// <summary>
        /// Overload for a fixed pixel width.
        /// </summary>
        private static DataGridTextColumn Texto(string header, string path, double width)
        {
            return Texto(header, path, new DataGridLength(width));
        }

        private DataGrid[] Grillas()
        {
            // Grids in section order B to F, used for wiring the edit handler and for committing
            // pending edits.
            return new[] { dgB, dgC, dgD, dgE, dgF };
        }

        /// <summary>
        /// Commits any row still in edit mode in every grid, so typed values reach the entries
        /// before they are read, saved or checked for changes. InvalidOperationException is
        /// swallowed so that one grid failing to commit does not stop the others.
        /// </summary>
        private void ConfirmarEdicion()
        {
            foreach (var grid in Grillas())
            {
                try { grid.CommitEdit(DataGridEditingUnit.Row, true); }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Change handler for text fields. While CargarAno assigns text this still fires, but
        /// MarcarCambio ignores it.
        /// </summary>
        private void Campo_TextChanged(object sender, TextChangedEventArgs e)
        {
            MarcarCambio();
        }

        private void MarcarCambio()
        {
            if (!_cargando) _sinGuardar = true;
        }

        /// <summary>
        /// If the user cancels the confirmation, the combo is set back to _ano with _cargando on,
        /// so the revert does not start another confirmation or load. Choosing the year already
        /// shown does nothing.
        /// </summary>
        private void Ano_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando || !IsLoaded || cmbAno.SelectedItem == null) return;
            var year = (int)cmbAno.SelectedItem;
            if (year == _ano) return;
            if (!ConfirmarCambios())
            {
                _cargando = true;
                cmbAno.SelectedItem = _ano;
                _cargando = false;
                return;
            }
            CargarAno(year);
        }

        /// <summary>
        /// Returns true when the caller may go on. Yes returns whatever Guardar returns; No clears
        /// the flag without reloading, which leaves discarding the edits to the caller's reload or
        /// close.
        /// </summary>
        private bool ConfirmarCambios()
        {
            ConfirmarEdicion();
            if (!_sinGuardar) return true;
            var r = MessageBox.Show("Hay cambios sin guardar. ¿Desea guardarlos?", Titulo, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return false;
            if (r == MessageBoxResult.No) { _sinGuardar = false; return true; }
            return Guardar();
        }

        /// <summary>
        /// Replaces everything on screen with the stored data for the year. The finally block
        /// resets _cargando even if the store throws, so later edits are still tracked.
        /// </summary>
        private void CargarAno(int year)
        {
            _cargando = true;
            try
            {
                _ano = year;
                _rnc = HAnnexService.CompanyRnc(_store);
                _razon = HAnnexService.CompanyName(_store);
                txtEmpresa.Text = (string.IsNullOrWhiteSpace(_rnc) ? "(sin RNC)" : _rnc) + " · " + (string.IsNullOrWhiteSpace(_razon) ? "(sin razón social)" : _razon);
                var data = _store.Load(year);
                txtPhone1.Text = data.Phone1 ?? string.Empty;
                txtPhone2.Text = data.Phone2 ?? string.Empty;
                txtEmail.Text = data.Email ?? string.Empty;
                txtStreet.Text = data.Street ?? string.Empty;
                txtStreetNumber.Text = data.StreetNumber ?? string.Empty;
                txtBuilding.Text = data.Building ?? string.Empty;
                txtSector.Text = data.Sector ?? string.Empty;
                txtMunicipality.Text = data.Municipality ?? string.Empty;
                txtProvince.Text = data.Province ?? string.Empty;
                txtReference.Text = data.Reference ?? string.Empty;
                txtNoChangeNumber.Text = data.NoChangeNumber ?? string.Empty;
                // Shown as yyyy-MM-dd with the invariant culture, the same format TryLeer parses.
                txtNoChangeDate.Text = data.NoChangeDate.HasValue ? data.NoChangeDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
                Llenar(_accionistas, data, "B");
                Llenar(_control, data, "C");
                Llenar(_efectivo, data, "D");
                Llenar(_actividades, data, "E");
                Llenar(_sucursales, data, "F");
                var corridas = _store.Runs.LoadRuns(year);
                dgCorridas.ItemsSource = corridas;
                // The latest run is taken as the last item returned by LoadRuns; an empty list
                // leaves null.
                _ultimaCorrida = corridas.Count == 0 ? null : corridas[corridas.Count - 1];
                // The review checkbox is cleared on every load, so warnings must be acknowledged
                // again before approving.
                chkRevisado.IsChecked = false;
                _sinGuardar = false;
                ActualizarLimites();
                ActualizarSumas();
                MostrarHallazgos(HAnnexService.Validate(data, year, _rnc));
            }
            finally
            {
                _cargando = false;
            }
        }

        /// <summary>
        /// Clears the target, then adds the non-null entries whose Section matches, ignoring case.
        /// </summary>
        private static void Llenar(ObservableCollection<HAnnexEntry> target, HAnnexData data, string section)
        {
            target.Clear();
            foreach (var entry in data.Entries.Where(e => e != null && string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase)))
                target.Add(entry);
        }

        /// <summary>
        /// The section code comes from the button's Tag. Nothing is added once HAnnexSections.Limit
        /// for that section is reached. New person rows in B, C and D start with document type
        /// "CED".
        /// </summary>
        private void Agregar_Click(object sender, RoutedEventArgs e)
        {
            var section = Convert.ToString(((Button)sender).Tag);
            var rows = Filas(section);
            if (rows.Count >= HAnnexSections.Limit(section)) return;
            var entry = new HAnnexEntry { Section = section };
            if (section == "B" || section == "C" || section == "D")
                entry.DocumentType = "CED";
            rows.Add(entry);
            MarcarCambio();
            ActualizarLimites();
        }

        /// <summary>
        /// Removes the row selected in that section's grid, then refreshes the button limits and
        /// the sums.
        /// </summary>
        private void Eliminar_Click(object sender, RoutedEventArgs e)
        {
            var section = Convert.ToString(((Button)sender).Tag);
            var selected = Grilla(section).SelectedItem as HAnnexEntry;
            if (selected == null) { MessageBox.Show("Seleccione la fila que desea eliminar.", Titulo); return; }
            Filas(section).Remove(selected);
            MarcarCambio();
            ActualizarLimites();
            ActualizarSumas();
        }

        /// <summary>
        /// Enables each Add button while its section is below a hard-coded count: 15, 30, 15, 5 and
        /// 10 for B to F.
        /// </summary>
        private void ActualizarLimites()
        {
            btnAgregarB.IsEnabled = _accionistas.Count < 15;
            btnAgregarC.IsEnabled = _control.Count < 30;
            btnAgregarD.IsEnabled = _efectivo.Count < 15;
            btnAgregarE.IsEnabled = _actividades.Count < 5;
            btnAgregarF.IsEnabled = _sucursales.Count < 10;
        }

        private void ActualizarSumas()
        {
            // Only sections B and C show a participation sum.
            txtSumaB.Text = "Suma de participación: " + Suma(_accionistas).ToString("N2") + " %";
            txtSumaC.Text = "Suma de participación: " + Suma(_control).ToString("N2") + " %";
        }

        /// <summary>
        /// A null Participation counts as zero; for example, 40, null and 35.5 give 75.50.
        /// </summary>
        private static decimal Suma(IEnumerable<HAnnexEntry> rows)
        {
            decimal total = 0;
            foreach (var row in rows) total += row.Participation.GetValueOrDefault();
            return total;
        }

        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation is shown only when Guardar reports success.
            if (Guardar()) MessageBox.Show("Anexos H guardados. Aprobar no presenta nada ante la DGII.", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns false on a bad date or a save error, so ConfirmarCambios keeps the window or
        /// year open. The data is saved and a draft run recorded. Findings come from that run's
        /// report, or from a fresh validation if no run was returned.
        /// </summary>
        private bool Guardar()
        {
            ConfirmarEdicion();
            HAnnexData data;
            if (!TryLeer(out data)) return false;
            try
            {
                _store.Save(_ano, data, _user);
                _ultimaCorrida = HAnnexService.SaveDraftRun(_store, data, _ano, _user);
                _sinGuardar = false;
                dgCorridas.ItemsSource = _store.Runs.LoadRuns(_ano);
                MostrarHallazgos(_ultimaCorrida == null
                    ? HAnnexService.Validate(data, _ano, _rnc)
                    : HAnnexService.ReadPayload(_ultimaCorrida).Report);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo guardar", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Approval has three gates: any blocking issue stops it, warnings stop it unless the
        /// review box is ticked, and the user must confirm. The data is then saved and approved,
        /// and the current user is passed as reviewer only when the box is ticked.
        /// </summary>
        private void Aprobar_Click(object sender, RoutedEventArgs e)
        {
            ConfirmarEdicion();
            HAnnexData data;
            if (!TryLeer(out data)) return;
            var report = HAnnexService.Validate(data, _ano, _rnc);
            MostrarHallazgos(report);
            if (!report.CanApprove)
            {
                MessageBox.Show("No se puede aprobar: hay " + report.BlockingIssues.Count().ToString() + " bloqueos.", Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                tabs.SelectedItem = tabValidacion;
                return;
            }
            if (report.Warnings.Any() && !(chkRevisado.IsChecked ?? false))
            {
                MessageBox.Show("Revise las " + report.Warnings.Count().ToString() + " advertencias y marque la casilla de revisión.", Titulo);
                tabs.SelectedItem = tabValidacion;
                return;
            }
            if (MessageBox.Show("Aprobar guarda un snapshot de los anexos H-1 y H-2. El borrador del IR-2 usará esta revisión.\n\nAprobar no presenta nada ante la DGII. ¿Continuar?",
                "Aprobar anexos H", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                _store.Save(_ano, data, _user);
                _ultimaCorrida = HAnnexService.Approve(_store, data, _ano, _user,
                    (chkRevisado.IsChecked ?? false) ? _user : null);
                _sinGuardar = false;
                dgCorridas.ItemsSource = _store.Runs.LoadRuns(_ano);
                MostrarHallazgos(HAnnexService.ReadPayload(_ultimaCorrida).Report);
                MessageBox.Show("Anexos H aprobados (revisión " + _ultimaCorrida.Revision.ToString()
                    + "). Aprobar no presenta nada ante la DGII.", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo aprobar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks first if there are unsaved edits or stored data for the year. After the prior
        /// year's approved run is copied, CargarAno reloads from the store, replacing any unsaved
        /// edits on screen.
        /// </summary>
        private void Copiar_Click(object sender, RoutedEventArgs e)
        {
            ConfirmarEdicion();
            if (_sinGuardar || _store.HasData(_ano))
            {
                if (MessageBox.Show("Este ejercicio ya tiene datos. Se reemplazan el contacto y las secciones B a F del año "
                    + (_ano - 1).ToString() + " aprobado. No se copia «sin cambios». ¿Continuar?",
                    Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            }
            try
            {
                HAnnexService.CopyFromPriorYear(_store, _ano, _user);
                CargarAno(_ano);
                MessageBox.Show("Se copió la corrida aprobada de " + (_ano - 1).ToString()
                    + ". Revise los datos y guarde o apruebe este ejercicio.", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo copiar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks the export source in this order: the run selected in dgCorridas; otherwise the
        /// latest run when nothing is unsaved; otherwise a payload built from the screen and
        /// validated on the spot, with no run attached.
        /// </summary>
        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            ConfirmarEdicion();
            HAnnexPayload payload;
            A1RunInfo selectedRun = null;
            var seleccion = dgCorridas.SelectedItem as A1RunInfo;
            if (seleccion != null)
            {
                selectedRun = _store.Runs.LoadRun(seleccion.Id);
                payload = HAnnexService.ReadPayload(selectedRun);
            }
            else if (!_sinGuardar && _ultimaCorrida != null)
            {
                selectedRun = _store.Runs.LoadRun(_ultimaCorrida.Id);
                payload = HAnnexService.ReadPayload(selectedRun);
            }
            else
            {
                HAnnexData data;
                if (!TryLeer(out data)) return;
                payload = new HAnnexPayload
                {
                    CompanyRnc = _rnc,
                    CompanyName = _razon,
                    FiscalYear = _ano,
                    Data = data,
                    Report = HAnnexService.Validate(data, _ano, _rnc)
                };
            }
            // Only the run-reading paths can leave the payload null.
            if (payload == null)
            {
                MessageBox.Show("No se pudo leer la corrida.", Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var save = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "AnexosH_" + _ano.ToString() + (selectedRun == null ? string.Empty : "_r" + selectedRun.Revision.ToString()) + ".xlsx"
            };
            if (!(save.ShowDialog(this) ?? false)) return;
            try { HAnnexExport.ExportExcel(payload, selectedRun, save.FileName); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "No se pudo exportar", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Reloads the selected run by Id and shows at most the first 12 problems that VerifyRun
        /// reports.
        /// </summary>
        private void Verificar_Click(object sender, RoutedEventArgs e)
        {
            var run = dgCorridas.SelectedItem as A1RunInfo;
            if (run == null) { MessageBox.Show("Seleccione una corrida.", Titulo); return; }
            var problems = HAnnexService.VerifyRun(_store.Runs.LoadRun(run.Id));
            MessageBox.Show(problems.Count == 0
                ? "La corrida " + run.Revision.ToString() + " no tiene diferencias."
                : "La corrida " + run.Revision.ToString() + " tiene diferencias:\n\n• " + string.Join("\n• ", problems.Take(12)),
                "Verificar corrida", MessageBoxButton.OK, problems.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// An empty date field gives a null NoChangeDate. A date not in exact yyyy-MM-dd form shows
        /// a warning, focuses the field and returns false, leaving data null.
        /// </summary>
        private bool TryLeer(out HAnnexData data)
        {
            data = null;
            DateTime? noChange = null;
            var fecha = (txtNoChangeDate.Text ?? string.Empty).Trim();
            if (fecha.Length > 0)
            {
                DateTime parsed;
                if (!DateTime.TryParseExact(fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                {
                    MessageBox.Show("La fecha de «sin cambios» debe tener el formato yyyy-MM-dd.", Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtNoChangeDate.Focus();
                    return false;
                }
                noChange = parsed;
            }
            data = LeerDatos(noChange);
            return true;
        }

        /// <summary>
        /// Builds a new HAnnexData from the contact text boxes, then appends the rows of sections B
        /// to F in that order.
        /// </summary>
        private HAnnexData LeerDatos(DateTime? noChangeDate)
        {
            var data = new HAnnexData
            {
                Phone1 = txtPhone1.Text,
                Phone2 = txtPhone2.Text,
                Email = txtEmail.Text,
                Street = txtStreet.Text,
                StreetNumber = txtStreetNumber.Text,
                Building = txtBuilding.Text,
                Sector = txtSector.Text,
                Municipality = txtMunicipality.Text,
                Province = txtProvince.Text,
                Reference = txtReference.Text,
                NoChangeNumber = txtNoChangeNumber.Text,
                NoChangeDate = noChangeDate
            };
            AgregarFilas(data, _accionistas);
            AgregarFilas(data, _control);
            AgregarFilas(data, _efectivo);
            AgregarFilas(data, _actividades);
            AgregarFilas(data, _sucursales);
            return data;
        }

        private static void AgregarFilas(HAnnexData data, IEnumerable<HAnnexEntry> rows)
        {
            foreach (var row in rows) data.Entries.Add(row);
        }

        private void MostrarHallazgos(HAnnexReport report)
        {
            // A null report leaves the previous findings on screen.
            if (report == null) return;
            dgIssues.ItemsSource = report.Issues;
            txtResumen.Text = report.BlockingIssues.Count().ToString() + " bloqueos · " + report.Warnings.Count().ToString() + " advertencias. Aprobar no equivale a presentar ante la DGII.";
        }

        /// <summary>
        /// Any section code other than B to F falls back to the shareholder rows.
        /// </summary>
        private ObservableCollection<HAnnexEntry> Filas(string section)
        {
            switch (section)
            {
                case "B": return _accionistas;
                case "C": return _control;
                case "D": return _efectivo;
                case "E": return _actividades;
                case "F": return _sucursales;
                default: return _accionistas;
            }
        }

        /// <summary>
        /// Same mapping as Filas; an unknown section falls back to dgB.
        /// </summary>
        private DataGrid Grilla(string section)
        {
            switch (section)
            {
                case "B": return dgB;
                case "C": return dgC;
                case "D": return dgD;
                case "E": return dgE;
                case "F": return dgF;
                default: return dgB;
            }
        }
    }
}
