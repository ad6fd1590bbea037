/*
 * Builds a monthly IT-1 or IR-17 draft, or a yearly IR-2 draft, from stored fiscal data plus
 * manual per-box adjustments held in memory. The period combos drive everything: TryPeriodo reads
 * them, CargarAjustes fills the adjustment list from FiscalLedgerStore (for IR-2 also the B1
 * account maps and the year's beneficiaries), and edits only raise _ajustesSinGuardar until
 * GuardarAjustes writes them back. Changing period, opening the IT-1/IR-17 guide and generating
 * the draft all check that flag first, so pending edits can be saved. Generar_Click asks
 * FiscalDeclarationService for a DeclarationDraft and shows it as tabs of grids. Export writes
 * files only from that last draft, and only when the draft allows it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
/// <summary>
/// Tela operativa para preparar IT-1, IR-17 o IR-2: ajustes por casilla, mapeo y beneficiarios
/// del IR-2, borrador por secciones y exportación.
/// </summary>
public partial class DeclaracionFiscalWindow : Window
{
    /// <summary>
    /// Adjustments for the loaded period. The constructor binds this list to dgAjustes, and each
    /// load clears it and refills it.
    /// </summary>
    private readonly ObservableCollection<FiscalAdjustment> _ajustes = new ObservableCollection<FiscalAdjustment>();
    /// <summary>
    /// B1 account-to-box mappings for IR-2. They are loaded without any period, so the same list
    /// applies whatever year is selected.
    /// </summary>
    private readonly ObservableCollection<FiscalAccountMap> _mapas = new ObservableCollection<FiscalAccountMap>();
    /// <summary>
    /// IR-2 beneficiaries for the H annexes, loaded and saved per year.
    /// </summary>
    private readonly ObservableCollection<FiscalBeneficiary> _beneficiarios = new ObservableCollection<FiscalBeneficiary>();
    private readonly DatabaseManager _database;
    private readonly QBSDKManager _qbManager;
    private readonly string _formCode;
    /// <summary>
    /// Last generated draft. It stays null until Generar_Click first succeeds, and Export refuses
    /// to run while it is null.
    /// </summary>
    private DeclarationDraft _draft;
    /// <summary>
    /// Dirty flag shared by adjustments, maps and beneficiaries. Each edit handler sets it, and a
    /// load or a successful save clears it.
    /// </summary>
    private bool _ajustesSinGuardar;
    /// <summary>
    /// Period whose data is currently loaded, kept apart from the combos so Periodo_Changed can
    /// still save pending edits to the period being left; for IR-2 _mes is always 0.
    /// </summary>
    private int _mes;
    private int _ano;

    public DeclaracionFiscalWindow(DatabaseManager database, string formCode, QBSDKManager qbManager = null)
    {
        InitializeComponent();
        _database = database;
        _qbManager = qbManager;
        // A case-insensitive match on the IR-17 or IR-2 code selects that form, and any other
        // value, null included, falls back to IT-1, so later code can compare _formCode with ==
        // against the constants.
        _formCode = string.Equals(formCode, FiscalFormCodes.IR17, StringComparison.OrdinalIgnoreCase)
            ? FiscalFormCodes.IR17
            : (string.Equals(formCode, FiscalFormCodes.IR2, StringComparison.OrdinalIgnoreCase)
            ? FiscalFormCodes.IR2
            : FiscalFormCodes.IT1);
        txtTitle.Text = _formCode == FiscalFormCodes.IR17 ? "IR-17, IR-6 y R9C"
            : (_formCode == FiscalFormCodes.IR2 ? "IR-2 y anexos del sector general" : "IT-1 y Anexo A");
        txtSubtitle.Text = "Los montos salen de 606/607/608 normalizados. Importaciones, saldos anteriores, penalidades y retribuciones no contabilizadas quedan en revisión o captura manual.";
        if (_formCode == FiscalFormCodes.IT1)
        {
            txtSubtitle.Text = "Plantilla IT-1-2020 de la DGII. Abra «Guía IT-1» para la lista de control del mes: formatos, capturas manuales, validaciones y presentación.";
            btnGuia.Content = "Guía IT-1";
            btnGuia.ToolTip = "Lista de control del mes, validaciones del borrador y fecha límite.";
            btnGuia.Visibility = Visibility.Visible;
        }
        if (_formCode == FiscalFormCodes.IR17)
        {
            txtSubtitle.Text = "Plantilla oficial del período (junio 2025 o julio 2026, Ley 30-26). Abra «Guía IR-17» para la lista de control del mes: retenciones del 606, capturas manuales, validaciones y presentación.";
            btnGuia.Content = "Guía IR-17";
            btnGuia.ToolTip = "Lista de control del mes, validaciones del borrador y fecha límite (día 10).";
            btnGuia.Visibility = Visibility.Visible;
        }
        if (_formCode == FiscalFormCodes.IR2)
        {
            txtSubtitle.Text = "Ejercicio calendario. Abra «Guía IR-2» para el orden de llenado: A-1, anexos D, B-1, G/E y liquidación, J y ACTIVO, H-1 y H-2, y al final el borrador.";
            btnGuia.Content = "Guía IR-2";
            btnGuia.ToolTip = "Orden de llenado de los anexos, su estado y los pasos manuales.";
            btnGuia.Visibility = Visibility.Visible;
            // The month combo is hidden for IR-2 but still filled and selected below, because
            // TryPeriodo fails when either combo has no selection.
            cmbMes.Visibility = Visibility.Collapsed;
            panelIr2.Visibility = Visibility.Visible;
            rowCaptura.Height = new GridLength(300);
            // B1 mapping targets are the IR-2 editable boxes whose form code is B1.
            cmbCasillaB1.ItemsSource = FiscalSectionCatalog
                .EditableBoxes(FiscalFormCodes.IR2)
                .Where(b => b.FormCode == FiscalFormCodes.B1).ToList();
            cmbCasillaB1.SelectedIndex = 0;
            cmbAnexoH.Items.Add("H1");
            cmbAnexoH.Items.Add("H2");
            cmbAnexoH.SelectedIndex = 0;
            dgMapas.ItemsSource = _mapas;
            dgBeneficiarios.ItemsSource = _beneficiarios;
            dgMapas.Visibility = Visibility.Visible;
            dgBeneficiarios.Visibility = Visibility.Collapsed;
        }
        // Each item carries its number in Tag as a boxed int, which TryPeriodo and AbrirPasoMes
        // cast back.
        for (int m = 1; m <= 12; m++)
            cmbMes.Items.Add(new ComboBoxItem { Content = m.ToString("00"), Tag = m });
        // Six years: the current one at index 0, then back five.
        for (int a = DateTime.Now.Year; a >= DateTime.Now.Year - 5; a--)
            cmbAno.Items.Add(new ComboBoxItem { Content = a.ToString(), Tag = a });
        // Index 0 is month 01, so Month-2 picks the previous month: in March the index is 1,
        // giving 02. In January Max clamps -1 to 0 and month 01 is chosen, with the current year
        // at index 0.
        cmbMes.SelectedIndex = Math.Max(0, DateTime.Now.Month - 2);
        cmbAno.SelectedIndex = 0;
        cmbAjusteCasilla.ItemsSource = FiscalSectionCatalog.EditableBoxes(_formCode);
        cmbAjusteCasilla.SelectedIndex = 0;
        dgAjustes.ItemsSource = _ajustes;
        // The period is read before the SelectionChanged handlers are attached, so the selections
        // set above never reach Periodo_Changed.
        TryPeriodo(out _mes, out _ano);
        cmbMes.SelectionChanged += Periodo_Changed;
        cmbAno.SelectionChanged += Periodo_Changed;
        CargarAjustes();
    }

    private void Periodo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes before the window is loaded. It also ignores changes that land
        // on the period already loaded, for example when AbrirPaso reselects the same year.
        if (!IsLoaded) return;
        int month;
        int year;
        if (!TryPeriodo(out month, out year) || (month == _mes && year == _ano)) return;
        if (_ajustesSinGuardar)
        {
            MessageBoxResult answer = MessageBox.Show(
                "Hay ajustes sin guardar. ¿Guardarlos en el período anterior?",
                "Ajustes", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
            {
                // This writes the list to the period being left (_mes/_ano), not to the newly
                // selected one. For IR-2 the maps and beneficiaries are written along with the
                // adjustments.
                DatabaseInitializer.CreateFiscalLedgerTables(_database);
                FiscalLedgerStore store = new FiscalLedgerStore(_database, string.Empty);
                store.ReplaceAdjustments(_mes, _ano, FiscalSectionCatalog.FormsFor(_formCode), _ajustes.ToList());
                if (_formCode == FiscalFormCodes.IR2)
                {
                    store.ReplaceAccountMaps(FiscalFormCodes.B1, _mapas.ToList());
                    store.ReplaceBeneficiaries(_ano, _beneficiarios.ToList());
                }
            }
        }
        // Whether the user answered Yes or No, the lists now reload from the new period, so edits
        // the user chose not to save are dropped here.
        _mes = month;
        _ano = year;
        _ajustesSinGuardar = false;
        CargarAjustes();
    }

    /// <summary>
    /// Reloads from the store for the period shown in the combos. If either combo has no selection,
    /// the lists are left as they are. Clearing first ensures nothing from the previous period
    /// survives.
    /// </summary>
    private void CargarAjustes()
    {
        int month;
        int year;
        if (!TryPeriodo(out month, out year)) return;
        _ajustes.Clear();
        // Every store access in this class first ensures the ledger tables exist and builds its
        // own FiscalLedgerStore.
        DatabaseInitializer.CreateFiscalLedgerTables(_database);
        FiscalLedgerStore store = new FiscalLedgerStore(_database, string.Empty);
        foreach (FiscalAdjustment ajuste in store.LoadAdjustments(month, year, FiscalSectionCatalog.FormsFor(_formCode)))
            _ajustes.Add(ajuste);
        _ajustesSinGuardar = false;
        if (_formCode == FiscalFormCodes.IR2)
        {
            // El mapeo es indefinido; los beneficiarios, anuales.
            _mapas.Clear();
            _beneficiarios.Clear();
            foreach (FiscalAccountMap mapa in store.LoadAccountMaps(FiscalFormCodes.B1)) _mapas.Add(mapa);
            foreach (FiscalBeneficiary beneficiario in store.LoadBeneficiaries(year))
                _beneficiarios.Add(beneficiario);
        }
    }

    /// <summary>
    /// Adds or overwrites one manual adjustment in memory only; nothing reaches the store until a
    /// save.
    /// </summary>
    private void AgregarAjuste_Click(object sender, RoutedEventArgs e)
    {
        FiscalBoxChoice destino = cmbAjusteCasilla.SelectedItem as FiscalBoxChoice;
        if (destino == null) { MessageBox.Show("Elija la casilla."); return; }
        decimal amount;
        // The invariant culture is only a fallback for text the current culture rejects outright.
        // Text the current culture accepts, even with a different meaning, never reaches the
        // second parse.
        if (!decimal.TryParse((txtAjusteMonto.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out amount)
            && !decimal.TryParse((txtAjusteMonto.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
        { MessageBox.Show("El monto no es un número válido."); return; }
        // The amount is rounded before Validate runs, so validation sees the value that will be
        // stored.
        FiscalAdjustment adjustment = new FiscalAdjustment
        {
            FormCode = destino.FormCode,
            BoxCode = destino.BoxCode,
            Amount = FiscalMoney.Round(amount),
            Reason = (txtAjusteMotivo.Text ?? string.Empty).Trim()
        };
        string error = FiscalSectionCatalog.Validate(adjustment, _formCode);
        if (error != null) { MessageBox.Show(error); return; }
        // Keeps one adjustment per form and box, comparing codes without regard to case. Entering
        // 100 and then 50 for the same box leaves 50, not 150.
        FiscalAdjustment existente = _ajustes.FirstOrDefault(a =>
            string.Equals(a.FormCode, adjustment.FormCode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.BoxCode, adjustment.BoxCode, StringComparison.OrdinalIgnoreCase));
        if (existente != null)
        {
            existente.Amount = adjustment.Amount;
            existente.Reason = adjustment.Reason;
            // The collection itself did not change, so the grid is refreshed explicitly to redraw
            // the edited row.
            dgAjustes.Items.Refresh();
        }
        else _ajustes.Add(adjustment);
        _ajustesSinGuardar = true;
        txtAjusteMonto.Clear();
        txtAjusteMotivo.Clear();
    }

    private void QuitarAjuste_Click(object sender, RoutedEventArgs e)
    {
        // Removes the selected row from memory only; the store sees the change at the next save,
        // when the remaining list is passed.
        FiscalAdjustment ajuste = dgAjustes.SelectedItem as FiscalAdjustment;
        if (ajuste == null) { MessageBox.Show("Seleccione el ajuste que desea quitar."); return; }
        _ajustes.Remove(ajuste);
        _ajustesSinGuardar = true;
    }

    private void GuardarAjustes_Click(object sender, RoutedEventArgs e)
    {
        if (GuardarAjustes())
            MessageBox.Show("Ajustes guardados. Pulse Generar borrador para verlos en las casillas.");
    }

    /// <summary>Persiste los ajustes del período visible. Devuelve false si alguno no valida.</summary>
    private bool GuardarAjustes()
    {
        int month;
        int year;
        if (!TryPeriodo(out month, out year)) return false;
        // Every adjustment is validated before anything is written. One failure leaves the store
        // untouched and the dirty flag still set.
        foreach (FiscalAdjustment ajuste in _ajustes)
        {
            string error = FiscalSectionCatalog.Validate(ajuste, _formCode);
            if (error != null) { MessageBox.Show(ajuste.BoxCode + ": " + error); return false; }
        }
        DatabaseInitializer.CreateFiscalLedgerTables(_database);
        FiscalLedgerStore store = new FiscalLedgerStore(_database, string.Empty);
        // The whole in-memory list goes to the store in one call, for this period and the forms
        // FormsFor returns for the current form.
        store.ReplaceAdjustments(month, year, FiscalSectionCatalog.FormsFor(_formCode), _ajustes.ToList());
        if (_formCode == FiscalFormCodes.IR2)
        {
            // For IR-2 the period-free maps and the year's beneficiaries are saved in the same
            // step. That is why GuardarIr2_Click and GuardarAjustes_Click share this method.
            store.ReplaceAccountMaps(FiscalFormCodes.B1, _mapas.ToList());
            store.ReplaceBeneficiaries(year, _beneficiarios.ToList());
        }
        _ajustesSinGuardar = false;
        return true;
    }

    private bool TryPeriodo(out int month, out int year)
    {
        // Both outputs stay 0 and the method returns false when either combo has no ComboBoxItem
        // selected.
        month = 0;
        year = 0;
        ComboBoxItem itemMes = cmbMes.SelectedItem as ComboBoxItem;
        ComboBoxItem itemAno = cmbAno.SelectedItem as ComboBoxItem;
        if (itemMes == null || itemAno == null) return false;
        // IR-2 is annual, so the month is forced to 0 whatever the hidden combo holds. Loads,
        // saves and the draft all use month 0.
        month = _formCode == FiscalFormCodes.IR2 ? 0 : (int)itemMes.Tag;
        year = (int)itemAno.Tag;
        return true;
    }

    private void Mapear_Click(object sender, RoutedEventArgs e)
    {
        // The account key is the combo's text, so it can be typed freely or picked from the list
        // VerCuentas_Click fills. The target must be a box IR2CalculationService.IsMappableBox
        // accepts.
        string account = (cmbCuentaB1.Text ?? string.Empty).Trim();
        FiscalBoxChoice destino = cmbCasillaB1.SelectedItem as FiscalBoxChoice;
        if (account.Length == 0 || destino == null || !IR2CalculationService.IsMappableBox(destino.BoxCode))
        { MessageBox.Show("Indique la cuenta y una casilla de ingreso o gasto del Anexo B1."); return; }
        // Account keys match without regard to case, so mapping an account again changes its
        // target instead of adding a second map.
        FiscalAccountMap existente = _mapas.FirstOrDefault(m =>
            string.Equals(m.AccountKey, account, StringComparison.OrdinalIgnoreCase));
        if (existente != null)
        {
            existente.TargetCode = destino.BoxCode;
            dgMapas.Items.Refresh();
        }
        else _mapas.Add(new FiscalAccountMap { AccountKey = account, TargetCode = destino.BoxCode });
        _ajustesSinGuardar = true;
    }

    private void AgregarBeneficiario_Click(object sender, RoutedEventArgs e)
    {
        string nombre = (txtBeneficiario.Text ?? string.Empty).Trim();
        string documento = (txtDocumento.Text ?? string.Empty).Trim();
        decimal participation;
        // Participation is parsed with the current culture only. Nothing checks for duplicates, so
        // the same document entered twice gives two rows.
        if (nombre.Length == 0 || documento.Length == 0
            || !decimal.TryParse((txtParticipacion.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out participation))
        { MessageBox.Show("El beneficiario necesita nombre, documento y participación."); return; }
        _beneficiarios.Add(new FiscalBeneficiary
        {
            AnnexCode = Convert.ToString(cmbAnexoH.SelectedItem),
            FullName = nombre,
            DocumentId = documento,
            Participation = participation
        });
        _ajustesSinGuardar = true;
        txtBeneficiario.Clear();
        txtDocumento.Clear();
        txtParticipacion.Clear();
    }

    private void GuardarIr2_Click(object sender, RoutedEventArgs e)
    {
        if (GuardarAjustes())
            MessageBox.Show("Mapeo, beneficiarios y ajustes guardados.");
    }

    private void VerCuentas_Click(object sender, RoutedEventArgs e)
    {
        int month;
        int year;
        if (!TryPeriodo(out month, out year)) return;
        List<string> notas;
        // Loads the whole selected year regardless of month, so the account list is the same for
        // every period of that year. The loader's notes are handed on to the normalizer.
        List<FiscalSourceDocument> fuentes = FiscalPeriodLoader.LoadYear(_database, year, out notas);
        FiscalNormalizationResult normalized = FiscalNormalizer.Normalize(fuentes, notas);
        cmbCuentaB1.Items.Clear();
        // Null and voided transactions are skipped. The account keys are de-duplicated and sorted
        // before filling the combo.
        foreach (string key in normalized.Transactions
            .Where(t => t != null && !t.IsVoided)
            .Select(IR2CalculationService.AccountKey).Distinct().OrderBy(k => k))
            cmbCuentaB1.Items.Add(key);
    }

    private void BalanceA1_Click(object sender, RoutedEventArgs e) { AbrirAnexo(FiscalFormCodes.A1); }
    private void LiquidacionIR2_Click(object sender, RoutedEventArgs e)
    {
        int month; int year;
        if (!TryPeriodo(out month, out year)) return;
        // These annex windows receive only the year. Any exception raised while building or
        // showing one is reported in a message box, and this window stays open.
        try
        {
            new LiquidacionIR2Window(_database, year) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudo abrir la liquidación",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AnexosH_Click(object sender, RoutedEventArgs e)
    {
        int month; int year;
        if (!TryPeriodo(out month, out year)) return;
        try
        {
            new AnexosHWindow(_database, year) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudieron abrir los anexos H",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Guia_Click(object sender, RoutedEventArgs e)
    {
        int month;
        int year;
        if (!TryPeriodo(out month, out year)) return;
        // IT-1 and IR-17 share GuiaIT1Window, told apart by the form code. The guide reads stored
        // data, hence the offer to save first. A failed validation cancels opening; declining
        // opens the guide without the pending edits.
        if (_formCode == FiscalFormCodes.IT1 || _formCode == FiscalFormCodes.IR17)
        {
            if (_ajustesSinGuardar && MessageBox.Show(
                    "Hay ajustes sin guardar y la guía no los verá. ¿Guardarlos ahora?",
                    "Ajustes", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                if (!GuardarAjustes()) return;
            }
            // AbrirPasoMes is passed as a callback, so the guide can move this window to a month
            // and year and open a step.
            new GuiaIT1Window(_database, month, year, AbrirPasoMes, _formCode) { Owner = this }.ShowDialog();
        }
        else new GuiaIR2Window(_database, year, AbrirPaso) { Owner = this }.ShowDialog();
    }

    private void AbrirPasoMes(string actionKey, int month, int year)
    {
        // Selecting a different month fires Periodo_Changed, which may prompt to save and reloads
        // the lists before the step opens. A month with no matching item leaves the selection
        // unchanged.
        foreach (ComboBoxItem item in cmbMes.Items.OfType<ComboBoxItem>())
            if (item.Tag is int && (int)item.Tag == month) cmbMes.SelectedItem = item;
        AbrirPaso(actionKey, year);
    }

    private void AbrirPaso(string actionKey, int year)
    {
        foreach (ComboBoxItem item in cmbAno.Items.OfType<ComboBoxItem>())
            if (item.Tag is int && (int)item.Tag == year) cmbAno.SelectedItem = item;
        // Handlers are called directly with null event arguments, since none of them reads their
        // arguments. Keys not listed here do nothing.
        switch (actionKey)
        {
            case "A1": BalanceA1_Click(this, null); break;
            case "D": AnexosD_Click(this, null); break;
            case "B1": EstadoResultadosB1_Click(this, null); break;
            case "LIQ": LiquidacionIR2_Click(this, null); break;
            case "JACT": AnexoJActivo_Click(this, null); break;
            case "H": AnexosH_Click(this, null); break;
            case "GENERATE": Generar_Click(this, null); break;
            case "COMPANY":
                new CompanySettingsWindow(_database) { Owner = this }.ShowDialog(); break;
        }
    }

    private void AnexoJActivo_Click(object sender, RoutedEventArgs e)
    {
        int month; int year;
        if (!TryPeriodo(out month, out year)) return;
        try
        {
            new AnexoJActivoWindow(_database, year) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudieron abrir el anexo J y el ACTIVO",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AnexosD_Click(object sender, RoutedEventArgs e)
    {
        int month;
        int year;
        if (!TryPeriodo(out month, out year)) return;
        try
        {
            new AnexosDWindow(_database, year) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudieron abrir los anexos D",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void EstadoResultadosB1_Click(object sender, RoutedEventArgs e) { AbrirAnexo(FiscalFormCodes.B1); }

    /// <summary>Abre el anexo indicado para el año seleccionado.</summary>
    private void AbrirAnexo(string formCode)
    {
        int month;
        int year;
        if (!TryPeriodo(out month, out year)) return;
        try
        {
            new BalanceA1Window(_database, _qbManager, year, formCode) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudo abrir el anexo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Generar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Los ajustes pendientes se guardan antes de regenerar.
            if (_ajustesSinGuardar && !GuardarAjustes()) return;
            int month;
            int year;
            if (!TryPeriodo(out month, out year)) return;
            // _draft is replaced only when Generate returns; if it throws, the previous draft and
            // its tabs remain.
            _draft = FiscalDeclarationService.Generate(_database, string.Empty, month, year, _formCode);
            MostrarSecciones(_draft);
            StringBuilder avisos = new StringBuilder();
            // Errors are listed before warnings, each de-duplicated. The fallback text appears
            // only when both lists are empty.
            foreach (string error in _draft.BlockingErrors.Distinct()) avisos.AppendLine("ERROR: " + error);
            foreach (string warn in _draft.Warnings.Distinct()) avisos.AppendLine("AVISO: " + warn);
            if (avisos.Length == 0) avisos.Append("Sin bloqueos. Revise igual las casillas manuales antes de copiar a la Oficina Virtual.");
            txtAvisos.Text = avisos.ToString();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudo generar el borrador", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Una pestaña por sección de la plantilla; cada bloque con su título y su tabla de casillas.</summary>
    private void MostrarSecciones(DeclarationDraft draft)
    {
        tabSecciones.Items.Clear();
        List<FiscalSectionGroup> grupos = FiscalSectionCatalog.Group(draft.Lines);
        // Tabs follow the order in which each tab name first appears in the groups, because
        // Distinct keeps first occurrences. Groups that share a tab stack in one scrollable panel.
        foreach (string tabName in grupos.Select(g => g.Tab).Distinct())
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 4, 8) };
            foreach (FiscalSectionGroup grupo in grupos.Where(g => g.Tab == tabName))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = grupo.Title,
                    Style = (Style)FindResource("CardTitleStyle"),
                    Margin = new Thickness(0, 12, 0, 8)
                });
                Border border = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Child = CrearGrid(grupo.Lines)
                };
                // A resource reference rather than a fixed value lets the border follow later
                // changes to the BorderBrush resource.
                border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
                panel.Children.Add(border);
            }
            tabSecciones.Items.Add(new TabItem
            {
                Header = tabName,
                Style = (Style)FindResource("FluentTabItemStyle"),
                Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel }
            });
        }
    }

    private static DataGrid CrearGrid(IEnumerable<DeclarationLine> lines)
    {
        DataGrid grid = new DataGrid
        {
            Style = (Style)Application.Current.FindResource("DenseDataGridStyle"),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = lines,
            MaxHeight = 420
        };
        grid.Columns.Add(Texto("Casilla", "BoxCode", 80));
        grid.Columns.Add(Texto("Nombre", "Name", new DataGridLength(1, DataGridLengthUnitType.Star)));
        grid.Columns.Add(Texto("Cantidad", "Count", 90));
        // The taxable-base column is left out when every line's TaxableBase is null.
        if (lines.Any(l => l.TaxableBase.HasValue))
            grid.Columns.Add(Texto("Monto imponible", "TaxableBase", 130, "N2"));
        grid.Columns.Add(Texto("Automático", "AutomaticAmount", 120, "N2"));
        grid.Columns.Add(Texto("Ajuste", "AdjustmentAmount", 100, "N2"));
        grid.Columns.Add(Texto("Total", "Total", 120, "N2"));
        grid.Columns.Add(Texto("Estado", "LineStatus", 120));
        return grid;
    }

    private static DataGridTextColumn Texto(string header, string path, double width, string format = null)
    {
        // A plain number becomes a fixed pixel width; the other overload also accepts star widths
        // such as the Nombre column.
        return Texto(header, path, new DataGridLength(width), format);
    }

    private static DataGridTextColumn Texto(string header, string path, DataGridLength width, string format = null)
    {
        System.Windows.Data.Binding binding = new System.Windows.Data.Binding(path);
        // A format string both formats the bound value and gives the cell MoneyCellStyle; columns
        // without one show the raw value with default styling.
        if (!string.IsNullOrEmpty(format)) binding.StringFormat = format;
        DataGridTextColumn column = new DataGridTextColumn { Header = header, Binding = binding, Width = width };
        if (!string.IsNullOrEmpty(format)) column.ElementStyle = (Style)Application.Current.FindResource("MoneyCellStyle");
        return column;
    }

    private void Excel_Click(object sender, RoutedEventArgs e) { Export(true); }
    private void Pdf_Click(object sender, RoutedEventArgs e) { Export(false); }

    private void Export(bool excel)
    {
        // Export needs a generated draft whose CanExport is true; otherwise it stops with a
        // message.
        if (_draft == null) { MessageBox.Show("Genere el borrador primero."); return; }
        if (!_draft.CanExport)
        {
            MessageBox.Show("La exportación está bloqueada hasta corregir los errores críticos.");
            return;
        }
        Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog
        {
            Filter = excel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
            FileName = _draft.FormCode + "_" + _draft.Year + _draft.Month.ToString("00") + (excel ? ".xlsx" : ".pdf")
        };
        // A cancelled dialog returns false or null, and GetValueOrDefault turns null into false,
        // so nothing is written.
        if (!sfd.ShowDialog().GetValueOrDefault()) return;
        try
        {
            // Errors from the export, such as a file already in use, are shown in a message box
            // instead of closing the window.
            if (excel) FiscalDeclarationService.ExportExcel(_draft, sfd.FileName);
            else FiscalDeclarationService.ExportPdf(_draft, sfd.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "No se pudo exportar", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
}
