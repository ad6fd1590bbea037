/*
 * Drives an editor that maps ledger accounts from an imported balance snapshot onto the boxes of
 * an annex catalog, as form A1 or B1 depending on the normalized form code. On Loaded, CargarAno
 * picks a config version and hands it to CargarVersion, which loads catalog, snapshot, auxiliaries
 * and adjustments before Recalcular builds a live preview. Mapping, date and tolerance edits
 * change _config in memory and set _dirty until Guardar stores them, while auxiliaries and
 * adjustments go to the store at once. Generar saves, calculates and records a draft run; Aprobar
 * generates, approves and reloads the version locked. _cargando mutes change handlers during
 * programmatic updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Ventana del Anexo A-1 (y, a continuación, del B-1). No depende de QuickBooks: los saldos se
    /// importan explícitamente con «Importar de QuickBooks». Aprobar cierra la versión y genera una
    /// corrida con huella SHA-256.
    /// </summary>
    public partial class BalanceA1Window : Window
    {
        private readonly DatabaseManager _database;
        private readonly QBSDKManager _qbManager;
        private readonly A1Store _store;
        private readonly string _user;
        /// <summary>
        /// One row per listed account. The filtered view _vistaCuentas wraps this collection, so
        /// rows hidden by the filters stay here and still count in the unassigned total that
        /// Recalcular shows.
        /// </summary>
        private readonly ObservableCollection<AccountRow> _cuentas = new ObservableCollection<AccountRow>();
        private readonly ObservableCollection<BoxRow> _casillas = new ObservableCollection<BoxRow>();
        /// <summary>
        /// Working rows for splitting the single account held in _cuentaDivision; they reach
        /// _config.Mappings only when AplicarDivision_Click copies them.
        /// </summary>
        private readonly ObservableCollection<SplitRow> _division = new ObservableCollection<SplitRow>();
        /// <summary>
        /// Lines of the adjustment being composed; nothing is stored until RegistrarAjuste_Click
        /// passes them to the store as one adjustment.
        /// </summary>
        private readonly ObservableCollection<A1AdjustmentLine> _lineasAjuste = new ObservableCollection<A1AdjustmentLine>();
        private ICollectionView _vistaCuentas;
        private A1CatalogVersion _catalog;
        private A1ConfigVersion _config;
        private A1BalanceSnapshot _snapshot;
        /// <summary>
        /// Live report recomputed by Recalcular after each change; it feeds the box amounts, the
        /// component grid and the summary line.
        /// </summary>
        private A1Report _preview;
        /// <summary>
        /// _ultimoInput, _ultimoReporte and _ultimaCorrida hold the last generated run. Anything
        /// that clears _ultimoReporte makes the report grids fall back to _preview, and Exportar
        /// regenerates when it is null.
        /// </summary>
        private A1CalculationInput _ultimoInput;
        private A1Report _ultimoReporte;
        private A1RunInfo _ultimaCorrida;
        /// <summary>
        /// Set only when exactly one in-scope account is selected; the split handlers return early
        /// or do nothing while it is null.
        /// </summary>
        private AccountRow _cuentaDivision;
        private List<A1AuxiliaryEntry> _auxiliares = new List<A1AuxiliaryEntry>();
        private List<A1PresentationAdjustment> _ajustes = new List<A1PresentationAdjustment>();
        private int _ano;
        /// <summary>
        /// True after mapping, date or tolerance edits that are not yet saved; ConfirmarDescarte
        /// checks it before anything replaces _config.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Raised around programmatic control updates so the selection and change handlers ignore
        /// them instead of reloading a version or marking it dirty.
        /// </summary>
        private bool _cargando;
        private readonly string _formCode;

        public BalanceA1Window(DatabaseManager database, QBSDKManager qbManager = null, int? fiscalYear = null, string formCode = "A1")
        {
            InitializeComponent();
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _qbManager = qbManager;
            // EsB1 compares against "B1", so the code is normalized once before EsB1, _anexo and
            // the store depend on it.
            _formCode = AnnexForms.Normalize(formCode);
            // _anexo is assigned here, before any message or log line uses it, although the field
            // is declared near the end of the class.
            _anexo = EsB1 ? "Anexo B-1" : "Anexo A-1";
            _store = A1Service.OpenStore(database, _formCode);
            AplicarTextosDelAnexo();
            _user = A1Service.CurrentUser();

            _vistaCuentas = CollectionViewSource.GetDefaultView(_cuentas);
            // FiltrarCuenta runs per row, and only again when Refresh is called, by Filtro_Changed
            // or Recalcular.
            _vistaCuentas.Filter = FiltrarCuenta;
            dgCuentas.ItemsSource = _vistaCuentas;
            dgCasillas.ItemsSource = _casillas;
            dgDivision.ItemsSource = _division;
            dgLineasAjuste.ItemsSource = _lineasAjuste;
            colDivisionModo.ItemsSource = Enum.GetValues(typeof(A1AllocationMode));
            // Auxiliary sources depend on the form: B1 offers one, A1 two. AuxFuente_Changed then
            // lists only the boxes that allow the chosen source.
            cmbAuxFuente.ItemsSource = EsB1 ? new[] { "ANEXO_D" } : new[] { "INVENTORY_AUX", "FIXED_ASSET_AUX" };
            cmbAuxFuente.SelectedIndex = 0;

            // Guarded so that filling and selecting the year combo does not trigger
            // Ano_SelectionChanged, which also ignores events before IsLoaded.
            _cargando = true;
            // Defaults to the previous calendar year. The loop lists years from the current year N
            // down to N-6, seven entries, but never below 2018; if the preferred year is not
            // listed, the first item, the current year, is selected.
            int preferido = fiscalYear ?? DateTime.Now.Year - 1;
            for (int y = DateTime.Now.Year; y >= 2018 && y >= DateTime.Now.Year - 6; y--)
            {
                cmbAno.Items.Add(y);
            }
            cmbAno.SelectedItem = cmbAno.Items.Contains(preferido) ? preferido : cmbAno.Items[0];
            _cargando = false;
            // The first load waits for Loaded so the controls exist, and reads the year from the
            // combo because preferido may not have been listed.
            Loaded += (s, e) => CargarAno((int)cmbAno.SelectedItem);
            // Closing goes through ConfirmarDescarte and can be cancelled.
            Closing += Window_Closing;
        }

        // ---------------------------------------------------------------
        // CARGA Y GUARDADO
        // ---------------------------------------------------------------
        private void CargarAno(int year, long? versionId = null)
        {
            // Picks the config to show: the given version when versionId is set (after a copy, a
            // new version or an approval), otherwise whatever A1Service.EnsureVersion returns for
            // the year. Any exception ends in Error, and the finally resets _cargando and the
            // cursor even on failure.
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                _ano = year;
                A1ConfigVersion config = versionId.HasValue
                    ? _store.LoadVersion(versionId.Value)
                    : A1Service.EnsureVersion(_store, year, _user);

                // The version combo is refilled under _cargando so Version_SelectionChanged does
                // not load a version while the list is replaced; the selection is the item whose
                // Id matches config, or none if it is missing from the year's list.
                _cargando = true;
                var versiones = _store.LoadVersions(year).Select(v => new VersionItem(v)).ToList();
                cmbVersion.ItemsSource = versiones;
                cmbVersion.SelectedItem = versiones.FirstOrDefault(v => v.Version.Id == config.Id);
                _cargando = false;

                CargarVersion(config);
            }
            catch (Exception ex)
            {
                Error("No se pudo cargar el ejercicio", ex);
            }
            finally
            {
                _cargando = false;
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Resets all per-version state from the store and rebuilds the grids. Callers pass a
        /// config freshly read from the store, so unsaved in-memory edits are dropped here and
        /// _dirty is cleared.
        /// </summary>
        private void CargarVersion(A1ConfigVersion config)
        {
            // When UpgradeDraftCatalog reports a change, the config is reloaded by Id so the rest
            // of this method works on the stored result.
            if (A1Service.UpgradeDraftCatalog(_store, config, _user))
            {
                FileLogger.Info(_anexo + ": versión " + config.VersionNo + " actualizada al catálogo " + config.CatalogVersion);
                config = _store.LoadVersion(config.Id);
            }

            _config = config;
            // A catalog version that ByVersion does not resolve falls back to the catalog for the
            // fiscal year and form code.
            _catalog = A1Catalog.ByVersion(config.CatalogVersion) ?? A1Catalog.ForYear(config.FiscalYear, _formCode);
            // _snapshot is null when nothing has been imported for the year; the account grid then
            // stays empty and Recalcular shows the import hint instead of the source line.
            _snapshot = _store.LoadLatestSnapshot(config.FiscalYear);
            _auxiliares = _store.LoadAuxiliary(config.FiscalYear);
            _ajustes = _store.LoadAdjustments(config.FiscalYear);
            // Clearing the last report, input and run means the grids show the live preview until
            // the next generation.
            _dirty = false;
            _ultimoReporte = null;
            _ultimoInput = null;
            _ultimaCorrida = null;

            // Without the guard, setting the date pickers would reach Fechas_Changed and mark the
            // version dirty.
            _cargando = true;
            dpInicio.SelectedDate = config.PeriodStart;
            dpCierre.SelectedDate = config.ClosingDate;
            txtTolerancia.Text = config.Tolerance.ToString("0.00", CultureInfo.CurrentCulture);
            _cargando = false;

            colDivisionCasilla.ItemsSource = _catalog.MappableBoxes.ToList();
            // Adjustment lines may only target non-total boxes that allow the
            // PRESENTATION_ADJUSTMENT source.
            cmbAjusteCasilla.ItemsSource = _catalog.Boxes.Where(b => !b.IsTotal
                && b.AllowedSources.Contains("PRESENTATION_ADJUSTMENT")).ToList();
            // Called directly with null arguments to rebuild the auxiliary box list for the newly
            // loaded catalog.
            AuxFuente_Changed(null, null);

            _cuentas.Clear();
            if (_snapshot != null)
            {
                // Non-posting account types are never listed. B1 lists only in-scope accounts; A1
                // keeps out-of-scope ones but flags them. OrderBy on the negated scope puts
                // in-scope accounts first, since false sorts before true, then sorts by name
                // ignoring case.
                foreach (A1LedgerAccount account in _snapshot.Accounts
                    .Where(a => !A1AccountTypes.IsNonPosting(a.AccountType)
                        && (!EsB1 || _catalog.InScope(a)))
                    .OrderBy(a => !_catalog.InScope(a)).ThenBy(a => a.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    _cuentas.Add(new AccountRow(account, A1AccountSuggester.Suggest(account, _formCode), !_catalog.InScope(account)));
                }
                // The adjustment account combo starts with a placeholder that is selected by
                // default, followed by every snapshot account, non-posting and out-of-scope ones
                // included; it is refreshed only when a snapshot exists.
                var solo = new List<A1LedgerAccount> { new A1LedgerAccount { FullName = "(sin cuenta)" } };
                solo.AddRange(_snapshot.Accounts.OrderBy(a => a.FullName, StringComparer.OrdinalIgnoreCase));
                cmbAjusteCuenta.ItemsSource = solo;
                cmbAjusteCuenta.SelectedIndex = 0;
            }

            _casillas.Clear();
            foreach (A1BoxDefinition definition in _catalog.Boxes)
            {
                _casillas.Add(new BoxRow(definition));
            }

            // Auxiliaries and adjustments are bound as plain lists, so RecargarAuxiliares and
            // RecargarAjustes rebind the grids after each store change.
            dgAuxiliares.ItemsSource = _auxiliares;
            dgAjustes.ItemsSource = _ajustes;
            dgCorridas.ItemsSource = _store.LoadRuns(config.FiscalYear);

            // The split panel is emptied because an account selected under the previous version no
            // longer applies.
            _division.Clear();
            _cuentaDivision = null;
            txtDivisionCuenta.Text = "Seleccione una sola cuenta.";
            txtDivisionEstado.Text = string.Empty;

            // The lock state is applied before the first Recalcular so the enabled panels and the
            // status line match the loaded version.
            AplicarBloqueo();
            Recalcular();
        }

        private void AplicarBloqueo()
        {
            // A locked version disables every editing panel and the save and approve buttons. The
            // review box is unchecked on every load, so the review must be confirmed again for
            // each loaded version.
            bool editable = !_config.IsLocked;
            panelAcciones.IsEnabled = editable;
            dgDivision.IsEnabled = editable;
            panelAuxiliar.IsEnabled = editable;
            panelAjuste.IsEnabled = editable;
            btnGuardar.IsEnabled = editable;
            btnAprobar.IsEnabled = editable;
            chkRevisado.IsEnabled = editable;
            dpInicio.IsEnabled = editable;
            dpCierre.IsEnabled = editable;
            txtTolerancia.IsEnabled = editable;
            chkRevisado.IsChecked = false;
            // The approval date is shown only when LockedAt has a value.
            txtEstadoVersion.Text = _config.IsLocked
                ? "Versión " + _config.VersionNo + " cerrada (aprobada " + (_config.LockedAt.HasValue ? _config.LockedAt.Value.ToString("dd/MM/yyyy") : string.Empty) + ") · no presentada ante DGII"
                : "Versión " + _config.VersionNo + " en borrador · no presentado ante DGII";
        }

        // ---------------------------------------------------------------
        // CÁLCULO EN VIVO
        // ---------------------------------------------------------------
        private void Recalcular()
        {
            // Handlers can run before the first CargarVersion; without a config there is nothing
            // to calculate.
            if (_config == null)
            {
                return;
            }
            A1CalculationInput input = InputActual();
            // A full calculation on every change. Box amounts, assignment texts, issues and the
            // summary all come from this preview.
            _preview = A1Calculator.Run(input);

            foreach (AccountRow row in _cuentas)
            {
                // Assignment texts are recomputed from _config.Mappings before Refresh, so the
                // unassigned filter sees the new state.
                row.Assignment = TextoAsignacion(row.Account);
            }
            _vistaCuentas.Refresh();

            foreach (BoxRow row in _casillas)
            {
                A1ReportLine line = _preview.Find(row.Code);
                // Boxes missing from the preview show zero. AccountCount stays empty for totals
                // and counts only components that carry an account ListId.
                row.FinalAmount = line == null ? 0 : line.FinalAmount;
                row.AccountCount = line == null || row.IsTotal
                    ? (int?)null : line.Components.Count(x => !string.IsNullOrEmpty(x.AccountListId));
            }

            // Refreshes the component list of the selected box against the new preview.
            Casillas_SelectionChanged(null, null);
            // A generated report stays on screen until something clears _ultimoReporte; otherwise
            // the live preview is shown.
            MostrarReporte(_ultimoReporte ?? _preview);

            if (_snapshot == null)
            {
                txtFuente.Text = "Sin saldos importados para " + _ano + ". Conecte QuickBooks y pulse «Importar de QuickBooks».";
            }
            else
            {
                txtFuente.Text = "Saldos QBD al " + _snapshot.ClosingDate.ToString("dd/MM/yyyy")
                    + " (desde " + _snapshot.PeriodStart.ToString("dd/MM/yyyy")
                    + "), importados el " + _snapshot.ImportedAt.ToString("dd/MM/yyyy HH:mm")
                    + " por " + _snapshot.ImportedBy + " · " + _snapshot.Accounts.Count + " cuentas · TB "
                    + _snapshot.TrialBalanceDebitTotal.ToString("N2") + " / " + _snapshot.TrialBalanceCreditTotal.ToString("N2")
                    + (_snapshot.ProfitAndLossNetIncome.HasValue ? " · utilidad P&L " + _snapshot.ProfitAndLossNetIncome.Value.ToString("N2") : string.Empty)
                    + (_snapshot.IsComplete ? string.Empty : " · FUENTE INCOMPLETA");
            }

            // Counts in-scope accounts with a non-zero balance and no mapping, over all rows
            // whatever the grid filters hide.
            int sinAsignar = _cuentas.Count(c => !c.OutOfScope && c.Account.NetDebit != 0 && c.Assignment == AccountRow.Unassigned);
            // The summary shows fixed boxes per form plus the blocking and warning counts of the
            // preview, not of the last generated report.
            txtResumen.Text = (EsB1
                    ? "4 = " + _preview.Amount("4").ToString("N2") + " · 15 = " + _preview.Amount("15").ToString("N2")
                        + " · resultado 14 = " + _preview.Amount("14").ToString("N2")
                    : "6 = " + _preview.Amount("6").ToString("N2") + " · 11 = " + _preview.Amount("11").ToString("N2"))
                + " · sin asignar: " + sinAsignar
                + " · bloqueos: " + _preview.BlockingIssues.Count()
                + " · advertencias: " + _preview.Warnings.Count()
                + (_dirty ? " · cambios sin guardar" : string.Empty);
        }

        private A1CalculationInput InputActual()
        {
            // Every calculation reads these shared fields, so the input reflects the in-memory
            // config, unsaved edits included.
            return new A1CalculationInput { Catalog = _catalog, Config = _config, Snapshot = _snapshot, AuxiliaryEntries = _auxiliares, Adjustments = _ajustes };
        }

        private void MostrarReporte(A1Report report)
        {
            // Issues are listed by severity and then by code, and the line detail grid stays empty
            // until a report line is selected.
            dgReporte.ItemsSource = report.Lines;
            dgIssues.ItemsSource = report.Issues.OrderBy(i => i.Severity).ThenBy(i => i.Code).ToList();
            dgReporteDetalle.ItemsSource = null;
        }

        private string TextoAsignacion(A1LedgerAccount account)
        {
            // Out-of-scope accounts get a fixed text per form instead of their mappings.
            if (!_catalog.InScope(account))
            {
                return EsB1 ? "A-1 · cuenta de balance" : "10.5 · resultado del ejercicio";
            }
            var rows = _config.Mappings.Where(m => m.AccountListId == account.ListId).ToList();
            if (rows.Count == 0)
            {
                return AccountRow.Unassigned;
            }
            // A single Full mapping shows only its box code; any other set is joined, so two
            // mappings read as «code (mode) + code (mode)» with the mode text from
            // A1Calculator.ModeText.
            if (rows.Count == 1 && rows[0].Mode == A1AllocationMode.Full)
            {
                return rows[0].BoxCode;
            }
            return string.Join(" + ", rows.Select(r => r.BoxCode + " (" + A1Calculator.ModeText(r) + ")"));
        }

        // ---------------------------------------------------------------
        // FILTROS Y NAVEGACIÓN
        // ---------------------------------------------------------------
        private bool FiltrarCuenta(object item)
        {
            // Conditions are checked in order and any failing one hides the row: out-of-scope rows
            // need chkResultados checked, chkConSaldo hides zero balances, and chkSinAsignar hides
            // assigned rows.
            var a = item as AccountRow;
            if (a == null)
            {
                return false;
            }
            if (a.OutOfScope && !chkResultados.IsChecked.GetValueOrDefault())
            {
                return false;
            }
            if (chkConSaldo.IsChecked.GetValueOrDefault() && a.Account.NetDebit == 0)
            {
                return false;
            }
            if (chkSinAsignar.IsChecked.GetValueOrDefault() && a.Assignment != AccountRow.Unassigned)
            {
                return false;
            }
            string buscar = (txtBuscar.Text ?? string.Empty).Trim();
            if (buscar.Length > 0)
            {
                // Both the row text and the search text go through A1AccountSuggester.Plain before
                // an ordinal substring match, so matching follows whatever Plain normalizes.
                string texto = A1AccountSuggester.Plain(a.Display + " " + a.AccountType);
                if (texto.IndexOf(A1AccountSuggester.Plain(buscar), StringComparison.Ordinal) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void Ano_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores programmatic changes and anything before the window is loaded, since the
            // Loaded handler does the first load.
            if (_cargando || !IsLoaded || cmbAno.SelectedItem == null)
            {
                return;
            }
            // On cancel the combo is put back to the loaded year under _cargando, so this handler
            // does not run again for the revert.
            if (!ConfirmarDescarte())
            {
                _cargando = true;
                cmbAno.SelectedItem = _ano;
                _cargando = false;
                return;
            }
            CargarAno((int)cmbAno.SelectedItem);
        }

        private void Version_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = cmbVersion.SelectedItem as VersionItem;
            // Re-selecting the version already loaded does nothing.
            if (_cargando || item == null || _config == null || item.Version.Id == _config.Id)
            {
                return;
            }
            if (!ConfirmarDescarte())
            {
                _cargando = true;
                // The revert looks up the loaded config's item by Id in the combo's current list.
                var versiones = (IEnumerable)cmbVersion.ItemsSource;
                cmbVersion.SelectedItem = versiones.Cast<VersionItem>().FirstOrDefault(v => v.Version.Id == _config.Id);
                _cargando = false;
                return;
            }
            // The version is read again from the store rather than taken from the combo item, so
            // it reflects what is saved.
            CargarVersion(_store.LoadVersion(item.Version.Id));
        }

        private bool ConfirmarDescarte()
        {
            // Returns whether the caller may go on. Yes proceeds only if Guardar succeeds; No
            // clears _dirty without undoing the edits in _config, which the caller then replaces
            // by reloading or drops by closing.
            if (!_dirty)
            {
                return true;
            }
            MessageBoxResult r = MessageBox.Show("Hay cambios de mapeo sin guardar. ¿Guardarlos antes de continuar?",
                _anexo, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel)
            {
                return false;
            }
            if (r == MessageBoxResult.Yes)
            {
                return Guardar();
            }
            _dirty = false;
            return true;
        }

        private void Fechas_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Both pickers need a date, and only the date parts are compared, so picking the same
            // day again marks no change.
            if (_cargando || _config == null || !dpInicio.SelectedDate.HasValue || !dpCierre.SelectedDate.HasValue)
            {
                return;
            }
            DateTime inicio = dpInicio.SelectedDate.Value.Date;
            DateTime cierre = dpCierre.SelectedDate.Value.Date;
            if (inicio == _config.PeriodStart.Date && cierre == _config.ClosingDate.Date)
            {
                return;
            }
            // Dates go straight into _config; the order of the two dates is checked only in
            // Guardar, which refuses a closing date before the start.
            _config.PeriodStart = inicio;
            _config.ClosingDate = cierre;
            MarcarCambio();
        }

        private void Tolerancia_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_cargando || _config == null)
            {
                return;
            }
            decimal tolerancia;
            // Accepts 0 to 1,000 inclusive; an unparsable or out-of-range value brings back the
            // stored tolerance formatted as 0.00.
            if (!TryMonto(txtTolerancia.Text, out tolerancia) || tolerancia < 0 || tolerancia > 1000)
            {
                MessageBox.Show("La tolerancia debe ser un importe entre 0 y 1,000.", _anexo);
                txtTolerancia.Text = _config.Tolerance.ToString("0.00", CultureInfo.CurrentCulture);
                return;
            }
            // Only a real change marks the version dirty, so leaving the box untouched changes
            // nothing.
            if (tolerancia != _config.Tolerance)
            {
                _config.Tolerance = tolerancia;
                MarcarCambio();
            }
        }

        private void CopiarAnterior_Click(object sender, RoutedEventArgs e)
        {
            // Pending edits are dealt with first because loading the copy replaces _config.
            if (!ConfirmarDescarte())
            {
                return;
            }
            if (MessageBox.Show("Se creará una versión nueva y editable de " + _ano + " con el mapeo del ejercicio " + (_ano - 1)
                + ". El año anterior no se modifica. ¿Continuar?", "Copiar año anterior", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // A1Service.CopyFromPreviousYear makes the new version of the current year, and
                // CargarAno then loads that copy by its Id.
                A1ConfigVersion copia = A1Service.CopyFromPreviousYear(_store, _ano, _user);
                CargarAno(_ano, copia.Id);
            }
            catch (Exception ex)
            {
                Error("No se pudo copiar la configuración", ex);
            }
        }

        private void NuevaVersion_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmarDescarte())
            {
                return;
            }
            try
            {
                // The source is the stored version read again by Id, so edits discarded in
                // ConfirmarDescarte are not carried into the new version.
                A1ConfigVersion nueva = A1Service.NewVersionFrom(_store, _store.LoadVersion(_config.Id), _user);
                CargarAno(_ano, nueva.Id);
            }
            catch (Exception ex)
            {
                Error("No se pudo crear la versión", ex);
            }
        }

        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            if (Guardar())
            {
                MessageBox.Show("Configuración guardada.", _anexo);
            }
        }

        private bool Guardar()
        {
            // Refuses locked versions and a closing date before the start. On success it clears
            // _dirty and recalculates so the unsaved marker leaves the summary; Generar,
            // Importar_Click and ConfirmarDescarte stop when it returns false.
            if (_config.IsLocked)
            {
                MessageBox.Show("La versión está cerrada. Cree una nueva versión para editar.", _anexo);
                return false;
            }
            if (_config.ClosingDate < _config.PeriodStart)
            {
                MessageBox.Show("La fecha de cierre es anterior al inicio del ejercicio.", _anexo);
                return false;
            }
            try
            {
                _store.SaveVersion(_config, _user);
                _dirty = false;
                Recalcular();
                return true;
            }
            catch (Exception ex)
            {
                Error("No se pudo guardar", ex);
                return false;
            }
        }

        private void MarcarCambio()
        {
            // Shared path for in-memory edits: flags unsaved changes and drops the last generated
            // report, which no longer matches the inputs.
            _dirty = true;
            _ultimoReporte = null;
            Recalcular();
        }

        // ---------------------------------------------------------------
        // QUICKBOOKS
        // ---------------------------------------------------------------
        private void Importar_Click(object sender, RoutedEventArgs e)
        {
            // Needs a connected _qbManager; without one nothing is imported.
            if (_qbManager == null || !_qbManager.IsConnected)
            {
                MessageBox.Show("No hay conexión activa con QuickBooks. Conecte desde la ventana principal y vuelva a abrir el anexo.",
                    _anexo, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            // Pending edits are saved first because the import receives _config; if the save fails
            // the import is not attempted.
            if (_dirty && !_config.IsLocked && !Guardar())
            {
                return;
            }
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The wait cursor is cleared before the result message, and the catch clears it
                // again when the import throws.
                A1BalanceSnapshot snapshot = A1Service.ImportFromQuickBooks(_store, _qbManager, _config, _user);
                Mouse.OverrideCursor = null;
                string mensaje = "Saldos importados al " + snapshot.ClosingDate.ToString("dd/MM/yyyy")
                    + ": " + snapshot.Accounts.Count + " cuentas.";
                if (!snapshot.IsComplete)
                {
                    // At most eight import errors are listed in the message.
                    mensaje += "\n\nLa fuente quedó incompleta y el anexo no podrá aprobarse:\n• " + string.Join("\n• ", snapshot.ImportErrors.Take(8));
                }
                MessageBox.Show(mensaje, "Importar de QuickBooks", MessageBoxButton.OK,
                    snapshot.IsComplete ? MessageBoxImage.Information : MessageBoxImage.Warning);
                // Reloading the version from the store brings in the new snapshot and rebuilds
                // every grid.
                CargarVersion(_store.LoadVersion(_config.Id));
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                Error("No se pudo importar de QuickBooks", ex);
            }
        }

        // ---------------------------------------------------------------
        // MAPEO
        // ---------------------------------------------------------------
        private void Filtro_Changed(object sender, RoutedEventArgs e)
        {
            // Filter controls can raise events during InitializeComponent, before the view exists.
            if (_vistaCuentas != null)
            {
                _vistaCuentas.Refresh();
            }
        }

        private List<AccountRow> CuentasSeleccionadas()
        {
            // OfType skips any selected item that is not an AccountRow.
            return dgCuentas.SelectedItems.OfType<AccountRow>().ToList();
        }

        private void Asignar_Click(object sender, RoutedEventArgs e)
        {
            var casilla = dgCasillas.SelectedItem as BoxRow;
            List<AccountRow> cuentas = CuentasSeleccionadas();
            if (cuentas.Count == 0 || casilla == null)
            {
                MessageBox.Show("Seleccione las cuentas a la izquierda y la casilla de destino a la derecha.", _anexo);
                return;
            }
            // Non-mappable boxes are refused with a reason: a total, the box for the current-year
            // result, or any other box that takes no accounts.
            if (!casilla.Definition.IsMappable)
            {
                MessageBox.Show(casilla.Definition.IsTotal
                    ? "La casilla " + casilla.Code + " es un total calculado; no se le asignan cuentas."
                    : casilla.Code == _catalog.CurrentYearResultBox
                        ? "La casilla " + casilla.Code + " se calcula con el resultado del período. Las cuentas de ingresos y gastos ya la alimentan."
                        : "La casilla " + casilla.Code + " no admite cuentas.", _anexo);
                return;
            }
            var fuera = cuentas.Where(c => c.OutOfScope).ToList();
            // Each in-scope account loses all its mappings, splits included, and gets one Full
            // mapping to the chosen box; out-of-scope accounts are skipped and only counted for
            // the message.
            foreach (AccountRow cuenta in cuentas.Where(c => !c.OutOfScope))
            {
                _config.Mappings.RemoveAll(m => m.AccountListId == cuenta.Account.ListId);
                _config.Mappings.Add(NuevoMapeo(cuenta.Account, casilla.Code, A1AllocationMode.Full, 0, null));
            }
            if (fuera.Count > 0)
            {
                MessageBox.Show(fuera.Count + (EsB1
                        ? " cuenta(s) de balance no se asignaron: pertenecen al A-1."
                        : " cuenta(s) de resultados no se asignaron: forman parte de la casilla 10.5."),
                    _anexo);
            }
            // MarcarCambio recalculates first, then CargarDivision rebuilds the split panel from
            // the new mappings.
            MarcarCambio();
            CargarDivision();
        }

        private void ConfirmarSugerencias_Click(object sender, RoutedEventArgs e)
        {
            // Only selected in-scope rows that have a suggestion qualify.
            var conSugerencia = CuentasSeleccionadas().Where(c => !c.OutOfScope && c.Suggestion != null).ToList();
            if (conSugerencia.Count == 0)
            {
                MessageBox.Show("Seleccione cuentas que tengan sugerencia.", _anexo);
                return;
            }
            // The confirmation lists up to 15 accounts; with 20 qualifying it shows 15 and then «…
            // y 5 más».
            string resumen = string.Join("\n", conSugerencia.Take(15).Select(c => "• " + c.Display + " → " + c.Suggestion.BoxCode + " (" + c.Suggestion.Confidence + ")"));
            if (conSugerencia.Count > 15)
            {
                resumen += "\n… y " + (conSugerencia.Count - 15) + " más";
            }
            if (MessageBox.Show("Confirme las asignaciones sugeridas. Reemplazan las asignaciones actuales de esas cuentas:\n\n" + resumen,
                "Confirmar sugerencias", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }
            foreach (AccountRow cuenta in conSugerencia)
            {
                // As in Asignar_Click, each confirmed suggestion replaces all mappings of its
                // account with one Full mapping.
                _config.Mappings.RemoveAll(m => m.AccountListId == cuenta.Account.ListId);
                _config.Mappings.Add(NuevoMapeo(cuenta.Account, cuenta.Suggestion.BoxCode, A1AllocationMode.Full, 0, null));
            }
            MarcarCambio();
            CargarDivision();
        }

        private void Quitar_Click(object sender, RoutedEventArgs e)
        {
            List<AccountRow> cuentas = CuentasSeleccionadas();
            if (cuentas.Count == 0)
            {
                return;
            }
            // Removes every mapping of each selected account, in scope or not, leaving it
            // unassigned.
            foreach (AccountRow cuenta in cuentas)
            {
                _config.Mappings.RemoveAll(m => m.AccountListId == cuenta.Account.ListId);
            }
            MarcarCambio();
            CargarDivision();
        }

        private A1AccountMapping NuevoMapeo(A1LedgerAccount account, string box, A1AllocationMode mode, decimal value, string note)
        {
            // Stamps the current user and local time as the confirmation; Full mappings from the
            // assign actions are created with value 0 and no note.
            return new A1AccountMapping
            {
                AccountListId = account.ListId,
                AccountFullName = account.FullName,
                AccountType = account.AccountType,
                BoxCode = box,
                Mode = mode,
                Value = value,
                Note = note,
                ConfirmedBy = _user,
                ConfirmedAt = DateTime.Now
            };
        }

        private void Cuentas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every selection change rebuilds the split panel from _config, so unapplied split
            // rows are thrown away.
            CargarDivision();
        }

        private void Casillas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A total shows one row per child box from ComponentesDeTotal; any other box shows its
            // own components from the preview.
            var casilla = dgCasillas.SelectedItem as BoxRow;
            A1ReportLine line = casilla == null || _preview == null ? null : _preview.Find(casilla.Code);
            txtComponentesTitulo.Text = casilla == null ? "Cuentas que componen la casilla"
                : "Cuentas que componen " + casilla.Code + " — " + casilla.Name;
            dgComponentes.ItemsSource = line == null ? null
                : (line.IsTotal ? (IEnumerable)ComponentesDeTotal(line.Code) : line.Components);
        }

        private List<A1LineComponent> ComponentesDeTotal(string code)
        {
            // Each child entry of the total carries a sign and a code read by ChildSign and
            // ChildCode; the child's final amount is multiplied by that sign, so a child worth 300
            // with a negative sign appears as -300 marked «Resta».
            A1BoxDefinition definition = _catalog.Find(code);
            var detalle = new List<A1LineComponent>();
            foreach (string child in definition.Children)
            {
                int signo = A1BoxDefinition.ChildSign(child);
                A1ReportLine sub = _preview.Find(A1BoxDefinition.ChildCode(child));
                detalle.Add(new A1LineComponent
                {
                    SourceType = "Casilla",
                    AccountName = sub.Label,
                    AllocatedAmount = signo * sub.FinalAmount,
                    Mode = signo < 0 ? "Resta" : "Suma"
                });
            }
            return detalle;
        }

        private void CargarDivision()
        {
            // Splitting applies only to exactly one in-scope account; otherwise the panel explains
            // why and stays empty.
            List<AccountRow> seleccion = CuentasSeleccionadas();
            _division.Clear();
            _cuentaDivision = seleccion.Count == 1 && !seleccion[0].OutOfScope ? seleccion[0] : null;
            if (_cuentaDivision == null)
            {
                txtDivisionCuenta.Text = seleccion.Count == 1
                    ? (EsB1 ? "Las cuentas de balance no van en el B-1." : "Las cuentas de resultados no se dividen: van a 10.5.")
                    : "Seleccione una sola cuenta.";
                txtDivisionEstado.Text = string.Empty;
                return;
            }
            txtDivisionCuenta.Text = _cuentaDivision.Display + " · saldo "
                + _cuentaDivision.Account.NetDebit.ToString("N2") + " (débito − crédito)";
            // The account's current mappings become editable split rows; changing them does not
            // touch _config until AplicarDivision_Click.
            foreach (A1AccountMapping mapping in _config.Mappings.Where(m => m.AccountListId == _cuentaDivision.Account.ListId))
            {
                _division.Add(new SplitRow { BoxCode = mapping.BoxCode, Mode = mapping.Mode, Value = mapping.Value, Note = mapping.Note });
            }
            EstadoDivision();
        }

        private void AgregarDivision_Click(object sender, RoutedEventArgs e)
        {
            if (_cuentaDivision == null)
            {
                MessageBox.Show("Seleccione una sola cuenta de balance.", _anexo);
                return;
            }
            // Una casilla completa y repartos no conviven: la primera pasa a importe.
            foreach (SplitRow en in _division.Where(r => r.Mode == A1AllocationMode.Full))
            {
                en.Mode = A1AllocationMode.Amount;
            }
            // An empty split starts with a Full row; adding a second row turns the first into
            // Amount and adds an Amount row. SplitRow raises no change notification, so
            // Items.Refresh is needed after changing modes.
            _division.Add(new SplitRow { Mode = _division.Count == 0 ? A1AllocationMode.Full : A1AllocationMode.Amount });
            dgDivision.Items.Refresh();
            EstadoDivision();
        }

        private void QuitarDivision_Click(object sender, RoutedEventArgs e)
        {
            var row = dgDivision.SelectedItem as SplitRow;
            if (row != null)
            {
                // Removing a row changes only the working list; the status line is recomputed
                // right away.
                _division.Remove(row);
                EstadoDivision();
            }
        }

        private void Division_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // La edición se integra al enlazado cuando cierra la celda: revisar en el siguiente ciclo.
            Dispatcher.BeginInvoke(new Action(EstadoDivision), DispatcherPriority.Background);
        }

        /// <summary>
        /// Tests the working rows in isolation: a temporary config holds only rows with a box code,
        /// ordered by position, and a snapshot holds just the selected account, with auxiliaries
        /// but no adjustments. It sums that account's allocations over non-total lines, turning
        /// each back into debit-minus-credit through the box's ToNetDebit, and returns only
        /// blocking issues.
        /// </summary>
        private List<A1Issue> EvaluarDivision(out decimal distribuido)
        {
            distribuido = 0;
            A1LedgerAccount account = _cuentaDivision.Account;
            var config = new A1ConfigVersion
            {
                FiscalYear = _config.FiscalYear,
                CatalogVersion = _config.CatalogVersion,
                PeriodStart = _config.PeriodStart, ClosingDate = _config.ClosingDate,
                Mappings = _division.Where(r => !string.IsNullOrWhiteSpace(r.BoxCode)).Select((r, i) => new A1AccountMapping
                {
                    AccountListId = account.ListId, BoxCode = r.BoxCode, Mode = r.Mode,
                    Value = r.Value, Note = r.Note, SortOrder = i
                }).ToList()
            };
            A1Report report = A1Calculator.Calculate(new A1CalculationInput
            {
                Catalog = _catalog,
                Config = config,
                Snapshot = new A1BalanceSnapshot { Accounts = new List<A1LedgerAccount> { account } },
                AuxiliaryEntries = _auxiliares
            });
            foreach (A1ReportLine line in report.Lines.Where(l => !l.IsTotal))
            {
                A1BoxDefinition box = _catalog.Find(line.Code);
                distribuido += line.Components.Where(c => c.AccountListId == account.ListId).Sum(c => box.ToNetDebit(c.AllocatedAmount));
            }
            var errores = report.Issues.Where(i => i.Severity == A1IssueSeverity.Blocking).ToList();
            return errores;
        }

        private void EstadoDivision()
        {
            if (_cuentaDivision == null)
            {
                return;
            }
            decimal distribuido;
            var errores = EvaluarDivision(out distribuido);
            // «Cuadra» needs no blocking issue and a zero difference: for net debit 1,000, rows
            // that distribute 600 and 400 after conversion balance, while 600 alone shows
            // «diferencia 400.00».
            decimal diferencia = _cuentaDivision.Account.NetDebit - distribuido;
            txtDivisionEstado.Text = errores.Count == 0 && diferencia == 0
                ? "Cuadra ✓"
                : "Distribuido " + distribuido.ToString("N2") + " · diferencia " + diferencia.ToString("N2");
        }

        private void AplicarDivision_Click(object sender, RoutedEventArgs e)
        {
            if (_cuentaDivision == null)
            {
                MessageBox.Show("Seleccione una sola cuenta de balance.", _anexo);
                return;
            }
            // Commits any cell still being edited so the rows checked below hold the typed values.
            dgDivision.CommitEdit(DataGridEditingUnit.Row, true);
            if (_division.Any(r => string.IsNullOrWhiteSpace(r.BoxCode)))
            {
                MessageBox.Show("Cada fila necesita una casilla.", _anexo);
                return;
            }
            // Rows are grouped by box code, so two rows for the same box are refused.
            if (_division.GroupBy(r => r.BoxCode).Any(g => g.Count() > 1))
            {
                MessageBox.Show("Una casilla aparece dos veces para la misma cuenta. Una las filas.", _anexo);
                return;
            }
            decimal distribuido;
            // An empty split skips evaluation and then removes every mapping of the account,
            // leaving it unassigned.
            List<A1Issue> errores = _division.Count == 0 ? new List<A1Issue>() : EvaluarDivision(out distribuido);
            if (errores.Count > 0)
            {
                MessageBox.Show("La división no se aplicó:\n\n• " + string.Join("\n• ", errores.Select(i => i.Message)),
                    _anexo, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            A1LedgerAccount account = _cuentaDivision.Account;
            _config.Mappings.RemoveAll(m => m.AccountListId == account.ListId);
            // A lone row is stored as Full whatever its mode.
            foreach (SplitRow row in _division)
            {
                _config.Mappings.Add(NuevoMapeo(account, row.BoxCode,
                    _division.Count == 1 ? A1AllocationMode.Full : row.Mode, row.Value, row.Note));
            }
            MarcarCambio();
            CargarDivision();
        }

        // ---------------------------------------------------------------
        // AUXILIAR Y AJUSTES
        // ---------------------------------------------------------------
        private void AuxFuente_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Can run before any catalog has been loaded; CargarVersion calls it again once one
            // is.
            if (_catalog == null)
            {
                return;
            }
            string fuente = cmbAuxFuente.SelectedItem as string;
            // Lists non-total boxes that allow the chosen source and preselects one only when
            // exactly one qualifies.
            cmbAuxCasilla.ItemsSource = _catalog.Boxes
                .Where(b => !b.IsTotal && fuente != null && b.AllowedSources.Contains(fuente)).ToList();
            cmbAuxCasilla.SelectedIndex = cmbAuxCasilla.Items.Count == 1 ? 0 : -1;
        }

        private void AgregarAuxiliar_Click(object sender, RoutedEventArgs e)
        {
            string fuente = cmbAuxFuente.SelectedItem as string;
            var casilla = cmbAuxCasilla.SelectedItem as A1BoxDefinition;
            decimal importe;
            // Requires source, box, a parseable amount and a document; zero and negative amounts
            // pass.
            if (fuente == null || casilla == null || !TryMonto(txtAuxImporte.Text, out importe))
            {
                MessageBox.Show("Indique fuente, casilla e importe.", _anexo);
                return;
            }
            if (string.IsNullOrWhiteSpace(txtAuxDocumento.Text))
            {
                MessageBox.Show("Indique el documento del auxiliar (por ejemplo, «Valuación de inventario al 31/12»).", _anexo);
                return;
            }
            // Written to the store at once, dated at the config's closing date with the amount
            // rounded by FiscalMoney.Round; it does not go through _dirty or Guardar.
            _store.AddAuxiliary(_config.FiscalYear, new A1AuxiliaryEntry
            {
                SourceType = fuente,
                BoxCode = casilla.Code,
                Amount = FiscalMoney.Round(importe),
                AsOfDate = _config.ClosingDate,
                Document = txtAuxDocumento.Text.Trim(),
                Reference = (txtAuxReferencia.Text ?? string.Empty).Trim(),
                CreatedBy = _user
            });
            // Only the amount is cleared, so document and reference remain for the next entry.
            txtAuxImporte.Clear();
            RecargarAuxiliares();
        }

        private void EliminarAuxiliar_Click(object sender, RoutedEventArgs e)
        {
            var auxiliar = dgAuxiliares.SelectedItem as A1AuxiliaryEntry;
            if (auxiliar == null || MessageBox.Show("¿Eliminar el auxiliar de la casilla " + auxiliar.BoxCode + "?",
                _anexo, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            // Deletes the entry by Id in the store after the user confirms, then reloads the list.
            _store.DeleteAuxiliary(auxiliar.Id);
            RecargarAuxiliares();
        }

        private void RecargarAuxiliares()
        {
            // Re-reads the year's auxiliaries and drops the last generated report, so the screen
            // falls back to a preview that includes the change.
            _auxiliares = _store.LoadAuxiliary(_config.FiscalYear);
            dgAuxiliares.ItemsSource = _auxiliares;
            _ultimoReporte = null;
            Recalcular();
        }

        private void AgregarLineaAjuste_Click(object sender, RoutedEventArgs e)
        {
            var casilla = cmbAjusteCasilla.SelectedItem as A1BoxDefinition;
            var cuenta = cmbAjusteCuenta.SelectedItem as A1LedgerAccount;
            decimal importe;
            // Zero amounts are refused. The account is optional; with the placeholder chosen, the
            // placeholder's own ListId is used.
            if (casilla == null || !TryMonto(txtAjusteImporte.Text, out importe) || importe == 0)
            {
                MessageBox.Show("Indique la casilla y un importe distinto de cero.", _anexo);
                return;
            }
            _lineasAjuste.Add(new A1AdjustmentLine
            {
                BoxCode = casilla.Code,
                AccountListId = cuenta == null ? null : cuenta.ListId,
                Amount = FiscalMoney.Round(importe)
            });
            txtAjusteImporte.Clear();
            CuadreAjuste();
        }

        private void QuitarLineaAjuste_Click(object sender, RoutedEventArgs e)
        {
            var linea = dgLineasAjuste.SelectedItem as A1AdjustmentLine;
            if (linea != null)
            {
                _lineasAjuste.Remove(linea);
                CuadreAjuste();
            }
        }

        private decimal CuadreAjuste()
        {
            // Converts each line to net debit through its box's ToNetDebit and sums: converted
            // values 500 and -500 give 0 and «Cuadra», 500 and -400 give «Descuadre 100.00». With
            // no lines the status is blank.
            decimal balance = _lineasAjuste.Sum(l => _catalog.Find(l.BoxCode).ToNetDebit(l.Amount));
            txtAjusteCuadre.Text = _lineasAjuste.Count == 0
                ? string.Empty
                : (balance == 0 ? "Cuadra ✓" : "Descuadre " + balance.ToString("N2"));
            return balance;
        }

        private void RegistrarAjuste_Click(object sender, RoutedEventArgs e)
        {
            string motivo = (txtAjusteMotivo.Text ?? string.Empty).Trim();
            string soporte = (txtAjusteSoporte.Text ?? string.Empty).Trim();
            if (motivo.Length == 0 || soporte.Length == 0)
            {
                MessageBox.Show("El ajuste necesita motivo y documento de soporte.", _anexo);
                return;
            }
            // Needs at least two lines with a zero converted sum, so a one-line adjustment is
            // always refused.
            if (_lineasAjuste.Count < 2 || CuadreAjuste() != 0)
            {
                MessageBox.Show("El ajuste debe tener al menos dos líneas y cuadrar ("
                    + (EsB1 ? "no puede cambiar el resultado de la casilla 14" : "no puede cambiar la igualdad 6 = 11") + ").", _anexo);
                return;
            }
            // Stored at once as one adjustment with reason, support document and a list copy of
            // the working lines; the working lines and text boxes are then cleared.
            _store.AddAdjustment(_config.FiscalYear, new A1PresentationAdjustment
            {
                Reason = motivo,
                SupportDocument = soporte,
                CreatedBy = _user,
                Lines = _lineasAjuste.ToList()
            });
            _lineasAjuste.Clear();
            txtAjusteMotivo.Clear();
            txtAjusteSoporte.Clear();
            CuadreAjuste();
            RecargarAjustes();
        }

        private void AnularAjuste_Click(object sender, RoutedEventArgs e)
        {
            var ajuste = dgAjustes.SelectedItem as A1PresentationAdjustment;
            // Voiding checks the lock itself, then needs a selected adjustment not already voided
            // and a written reason; the store voids it by Id rather than removing it.
            if (_config.IsLocked)
            {
                MessageBox.Show("La versión está cerrada. Cree una nueva versión para anular ajustes.", _anexo);
                return;
            }
            if (ajuste == null || ajuste.IsVoided)
            {
                MessageBox.Show("Seleccione un ajuste vigente.", _anexo);
                return;
            }
            if (string.IsNullOrWhiteSpace(txtAnulacion.Text))
            {
                MessageBox.Show("Escriba el motivo de la anulación.", _anexo);
                return;
            }
            _store.VoidAdjustment(ajuste.Id, _user, txtAnulacion.Text.Trim());
            txtAnulacion.Clear();
            RecargarAjustes();
        }

        private void RecargarAjustes()
        {
            // Same reload pattern as RecargarAuxiliares: re-read, rebind, drop the last report and
            // recalculate.
            _ajustes = _store.LoadAdjustments(_config.FiscalYear);
            dgAjustes.ItemsSource = _ajustes;
            _ultimoReporte = null;
            Recalcular();
        }

        // ---------------------------------------------------------------
        // REPORTE, CONCILIACIÓN, EXPORTACIÓN
        // ---------------------------------------------------------------
        private bool Generar()
        {
            // Pending edits are saved first so the run matches the stored config; a failed save
            // stops generation.
            if (_dirty && !_config.IsLocked && !Guardar())
            {
                return false;
            }
            try
            {
                // Generation and SaveDraftRun go together, so each successful generation records a
                // draft run and the runs grid is refreshed.
                _ultimoInput = InputActual();
                _ultimoReporte = A1Service.Generate(_ultimoInput, _user);
                _ultimaCorrida = A1Service.SaveDraftRun(_store, _ultimoInput, _ultimoReporte, _user);
                dgCorridas.ItemsSource = _store.LoadRuns(_config.FiscalYear);
                MostrarReporte(_ultimoReporte);
                return true;
            }
            catch (Exception ex)
            {
                Error("No se pudo generar el " + _anexo, ex);
                return false;
            }
        }

        private void Generar_Click(object sender, RoutedEventArgs e)
        {
            if (Generar())
            {
                // Switches to tab index 3 when the report can be approved and 4 otherwise, then
                // recalculates so the summary reflects the saved state.
                tabs.SelectedIndex = _ultimoReporte.CanApprove ? 3 : 4;
                Recalcular();
            }
        }

        private void Aprobar_Click(object sender, RoutedEventArgs e)
        {
            // Approval always starts from a fresh generation, which records a draft run even when
            // approval is then refused.
            if (!Generar())
            {
                return;
            }
            Recalcular();
            if (!_ultimoReporte.CanApprove)
            {
                MessageBox.Show("No se puede aprobar: hay " + _ultimoReporte.BlockingIssues.Count()
                    + " bloqueos en la lista de conciliación.", _anexo, MessageBoxButton.OK, MessageBoxImage.Warning);
                tabs.SelectedItem = tabConciliacion;
                return;
            }
            // Warnings do not block but require the review box; blocking issues stop approval
            // outright.
            if (_ultimoReporte.Warnings.Any() && chkRevisado.IsChecked != true)
            {
                MessageBox.Show("Revise las " + _ultimoReporte.Warnings.Count() + " advertencias y marque la casilla de revisión.",
                    _anexo);
                tabs.SelectedItem = tabConciliacion;
                return;
            }
            if (MessageBox.Show("Aprobar guarda un snapshot reproducible y cierra la versión " + _config.VersionNo
                + ". Para cambiar algo después tendrá que crear una nueva versión.\n\n"
                + "Aprobar no presenta nada ante la DGII. ¿Continuar?", "Aprobar " + _anexo,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // The reviewer passed is the current user only when the review box is checked,
                // otherwise null.
                _ultimaCorrida = A1Service.Approve(_store, _ultimoInput, _ultimoReporte, _user,
                    chkRevisado.IsChecked == true ? _user : null);
                // CargarAno reloads the now locked version and CargarVersion clears the last
                // report, input and run, so they are kept in locals and restored to allow
                // exporting the approved run.
                A1Report reporte = _ultimoReporte;
                A1CalculationInput entradas = _ultimoInput;
                A1RunInfo corridaAprobada = _ultimaCorrida;
                CargarAno(_ano, _config.Id);
                _ultimoReporte = reporte;
                _ultimoInput = entradas;
                _ultimaCorrida = corridaAprobada;
                MostrarReporte(reporte);
                // Shows the run's revision and its SHA-256 payload hash as returned by Approve.
                MessageBox.Show(_anexo + " aprobado (revisión " + corridaAprobada.Revision + "). Huella SHA-256:\n" + corridaAprobada.PayloadHash,
                    _anexo, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Error("No se pudo aprobar", ex);
            }
        }

        private void VerificarCorrida_Click(object sender, RoutedEventArgs e)
        {
            var corrida = dgCorridas.SelectedItem as A1RunInfo;
            if (corrida == null)
            {
                MessageBox.Show("Seleccione una corrida.", _anexo);
                return;
            }
            try
            {
                // Loads the full run by Id and asks VerifyRun for differences; an empty list means
                // the run reproduces, otherwise up to twelve differences are listed.
                var guardada = _store.LoadRun(corrida.Id);
                List<string> diferencias = A1Service.VerifyRun(guardada);
                MessageBox.Show(diferencias.Count == 0
                        ? "La corrida " + corrida.Revision + " es íntegra y se reproduce con sus propias entradas."
                        : "La corrida " + corrida.Revision + " no se reproduce:\n\n• " + string.Join("\n• ", diferencias.Take(12)),
                    "Verificar corrida", MessageBoxButton.OK, diferencias.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Error("No se pudo verificar", ex);
            }
        }

        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            Exportar(true);
        }

        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            Exportar(false);
        }

        private void Exportar(bool excel)
        {
            // Generates first when no report is held, which also saves edits and records a draft
            // run.
            if (_ultimoReporte == null && !Generar())
            {
                return;
            }
            // The suggested name joins fiscal year, version and, when a run is held, its revision:
            // year Y, version 2, revision 3 gives A1_Y_v2_r3.xlsx.
            var dialog = new SaveFileDialog
            {
                Filter = excel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                FileName = "A1_" + _config.FiscalYear + "_v" + _config.VersionNo
                    + (_ultimaCorrida != null ? "_r" + _ultimaCorrida.Revision : string.Empty)
                    + (excel ? ".xlsx" : ".pdf")
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                if (excel)
                {
                    // Excel receives the input besides the report and run; PDF receives only the
                    // report and run.
                    A1ExportService.ExportExcel(_ultimoInput, _ultimoReporte, _ultimaCorrida, dialog.FileName);
                }
                else
                {
                    A1ExportService.ExportPdf(_ultimoReporte, _ultimaCorrida, dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                Error("No se pudo exportar", ex);
            }
        }

        private void Reporte_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the components of the selected line, or clears the detail grid when nothing is
            // selected.
            var linea = dgReporte.SelectedItem as A1ReportLine;
            dgReporteDetalle.ItemsSource = linea == null ? null : (IEnumerable)linea.Components;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel in the discard prompt, or a failed save after Yes, keeps the window open.
            if (!ConfirmarDescarte())
            {
                e.Cancel = true;
            }
        }

        private static bool TryMonto(string text, out decimal amount)
        {
            // Tries the current culture first and the invariant culture only when that fails;
            // NumberStyles.Number allows a sign, surrounding white space, group separators and a
            // decimal point. Null text becomes empty and fails.
            text = (text ?? string.Empty).Trim();
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        }

        private void Error(string title, Exception ex)
        {
            // Logs the whole exception with the annex name and shows only its message.
            FileLogger.Error(_anexo + ": " + title + ": " + ex);
            MessageBox.Show(ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private bool EsB1
        {
            // Compared with the normalized _formCode, so every other code behaves as A1.
            get { return _formCode == "B1"; }
        }

        private void AplicarTextosDelAnexo()
        {
            // A1 keeps the texts from the window markup; only B1 replaces titles, buttons and help
            // texts.
            if (!EsB1)
            {
                return;
            }
            Title = "Anexo B-1 · Estado de Resultados";
            txtTitulo.Text = "Anexo B-1 · Estado de Resultados del IR-2";
            txtSubtitulo.Text = "Ingresos, costos y gastos del período según QuickBooks, con la misma importación del A-1. "
                + "Las casillas vienen del instructivo público de la DGII y están pendientes de cotejo con la plantilla IR-2-2026. "
                + "Las sugerencias solo se aplican si usted las confirma.";
            txtCasillasTitulo.Text = "Casillas del B-1 (vista previa)";
            tabReporte.Header = "B-1 generado";
            btnAprobar.Content = "Aprobar B-1";
            btnGenerar.Content = "Generar B-1";
            chkRevisado.Content = "Revisé las advertencias y los importes. Entiendo que aprobar el B-1 no equivale a presentarlo ante la DGII.";
            // B1 lists no out-of-scope accounts, so the filter that shows them is hidden.
            chkResultados.Visibility = Visibility.Collapsed;
            txtAuxAyuda.Text = "Importe del costo de venta del anexo D para conciliar la casilla 5. El programa no lo calcula: "
                + "escríbalo cuando el anexo D esté listo e indique el documento. Si no coincide con las cuentas de costo, el B-1 no se puede aprobar.";
            txtAjusteAyuda.Text = "Cada línea usa el signo de su casilla (ingresos y gastos en positivo). "
                + "Un ajuste debe reclasificar sin cambiar el resultado de la casilla 14. No se registra en QuickBooks y no se borra: se anula con motivo.";
        }

        /// <summary>
        /// Annex name used in window texts, messages and log lines.
        /// </summary>
        private readonly string _anexo;

        /// <summary>
        /// Wraps a config version for the version combo; Label shows its number, status and
        /// creation date.
        /// </summary>
        private sealed class VersionItem
        {
            public VersionItem(A1ConfigVersion version)
            {
                Version = version;
            }

            public A1ConfigVersion Version { get; private set; }

            public string Label
            {
                get { return "v" + Version.VersionNo + " · " + Version.Status + " · " + Version.CreatedAt.ToString("dd/MM/yyyy"); }
            }
        }

        /// <summary>
        /// Grid row for one ledger account. Only Assignment notifies, since Recalcular rewrites it
        /// on every change while the account, suggestion and scope are fixed when the row is built.
        /// </summary>
        public sealed class AccountRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Sentinel compared by text in FiltrarCuenta, Recalcular and TextoAsignacion; it is
            /// also every row's initial value.
            /// </summary>
            public const string Unassigned = "Sin asignar";
            private string _assignment = Unassigned;

            public AccountRow(A1LedgerAccount account, A1Suggestion suggestion, bool outOfScope)
            {
                Account = account;
                Suggestion = suggestion;
                OutOfScope = outOfScope;
            }

            public A1LedgerAccount Account { get; private set; }
            public A1Suggestion Suggestion { get; private set; }
            public string Display { get { return Account.Display + (Account.IsActive ? string.Empty : " (inactiva)"); } }
            public string AccountType { get { return Account.AccountType; } }
            public decimal NetDebit { get { return Account.NetDebit; } }
            public bool OutOfScope { get; private set; }
            public string SuggestionText { get { return Suggestion == null ? string.Empty : Suggestion.BoxCode + " · " + Suggestion.Confidence + " · " + Suggestion.Reason; } }

            public string Assignment
            {
                get { return _assignment; }
                set
                {
                    // Raises PropertyChanged only when the text really changes, so unchanged rows
                    // are not redrawn on each recalculation.
                    if (_assignment != value)
                    {
                        _assignment = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Assignment"));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Grid row for one catalog box; Recalcular rewrites FinalAmount and AccountCount, and both
        /// notify on every set, even with the same value.
        /// </summary>
        public sealed class BoxRow : INotifyPropertyChanged
        {
            private decimal _finalAmount;
            private int? _accountCount;

            public BoxRow(A1BoxDefinition definition) { Definition = definition; }

            public A1BoxDefinition Definition { get; private set; }
            public string Code { get { return Definition.Code; } }
            /// <summary>
            /// Totals show their formula next to the name.
            /// </summary>
            public string Name { get { return Definition.IsTotal ? Definition.Name + "  (" + Definition.Formula + ")" : Definition.Name; } }
            public bool IsTotal { get { return Definition.IsTotal; } }

            public decimal FinalAmount
            {
                get { return _finalAmount; }
                set { _finalAmount = value; Changed("FinalAmount"); }
            }

            public int? AccountCount
            {
                get { return _accountCount; }
                set { _accountCount = value; Changed("AccountCount"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void Changed(string name)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Editable split line without change notification, so code that changes a row outside the
        /// grid has to refresh the grid itself.
        /// </summary>
        public sealed class SplitRow
        {
            public string BoxCode { get; set; }
            public A1AllocationMode Mode { get; set; }
            public decimal Value { get; set; }
            public string Note { get; set; }
        }
    }
}
