/*
 * Shows a monthly checklist window for the IT-1, IR-17 or 609 form, turning saved fiscal data into
 * guide steps whose tasks are either checked automatically or ticked by hand. The constructor
 * fixes the form code and fills the month and year pickers while _cargando holds back reloads, and
 * the first Cargar runs on Loaded. Cargar reads the ticked manual tasks from the annex store under
 * a per-form, per-month key prefix. It gathers counts and balances through Datos, DatosIr17 or
 * F609GuideData and passes them to the matching guide builder. Ticking a task saves or clears its
 * key and reloads, and step buttons call the supplied action with the current period.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Checklist de apoyo (no la declaración oficial): convierte el IT-1/IR-17/609 en tareas sencillas.
    /// </summary>
    public partial class GuiaIT1Window : Window
    {
        /// <summary>
        /// Normalized form code, always IT1, IR17 or F609.
        /// </summary>
        private readonly string _formCode;
        private readonly string GuidePrefix; // GUIDE-IT1:, GUIDE-IR17: o GUIDE-F609:
        private readonly DatabaseManager _database;
        private readonly Action<string, int, int> _abrir; // Acción del paso, con el mes y el año
        private readonly DAnnexStore _tareas;
        private readonly string _user;
        /// <summary>
        /// True while the constructor fills the pickers, so the selection events raised by that
        /// filling do not start a load.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Period last passed to Cargar. Prefijo, Tarea_Click and Abrir_Click read it instead of
        /// the pickers.
        /// </summary>
        private int _mes;
        private int _ano;

        public GuiaIT1Window(DatabaseManager database, int month, int year, Action<string, int, int> abrir,
            string formCode = "IT1")
        {
            InitializeComponent();
            // El checklist existe para el IT-1, el IR-17 y el 609: cualquier otro código se trata como IT-1.
            _formCode = formCode == "IR17" || formCode == "F609" ? formCode : "IT1";
            // For example, F609 gives "GUIDE-F609:".
            GuidePrefix = "GUIDE-" + _formCode + ":";
            // IT1 sets no texts here and keeps the window's existing title and description.
            if (_formCode == "IR17")
            {
                Title = "Guía del IR-17";
                txtTitulo.Text = "Guía del IR-17: lista de control del mes";
                txtDescripcion.Text =
                    "Otras retenciones de ISR y retribuciones complementarias según la plantilla oficial del período " +
                    "(junio 2025 o julio 2026, Ley 30-26). Las validaciones se calculan solas con el 606 guardado; " +
                    "las tareas manuales se marcan a mano y quedan guardadas por mes. El programa no presenta " +
                    "nada ante la DGII.";
            }
            else if (_formCode == "F609")
            {
                Title = "Guía del Formato 609";
                txtTitulo.Text = "Guía del 609: pagos por servicios al exterior";
                txtDescripcion.Text =
                    "Norma General 07-2018: se envía hasta el día 15 del mes siguiente, con la herramienta oficial " +
                    "de la DGII como referencia (docs/609). Las validaciones se calculan con el 609 guardado del " +
                    "mes y lo cruzan con el 606 y el IR-17. El programa no envía nada a la DGII.";
            }
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _abrir = abrir;
            _user = A1Service.CurrentUser();
            // Task marks are stored per company under the "GUIDE" group.
            _tareas = new DAnnexStore(_database, A1Service.CurrentCompanyKey(), "GUIDE");

            _cargando = true;
            for (var m = 1; m <= 12; m++) cmbMes.Items.Add(m);
            // Lists the current year and up to five earlier ones, never before 2020. In 2027 that
            // is 2027 down to 2022, and in 2022 it is 2022 down to 2020. Item 0 is always the
            // current year.
            for (var a = DateTime.Now.Year; a >= DateTime.Now.Year - 5 && a >= 2020; a--) cmbAno.Items.Add(a);
            // A month outside 1–12 falls back to the current month.
            cmbMes.SelectedItem = month >= 1 && month <= 12 ? month : DateTime.Now.Month;
            cmbAno.SelectedItem = cmbAno.Items.Contains(year) ? year : cmbAno.Items[0];
            _cargando = false;

            // The first load waits for Loaded. Periodo_SelectionChanged also checks IsLoaded, so
            // only this call loads at startup.
            Loaded += (s, e) => Cargar((int)cmbMes.SelectedItem, (int)cmbAno.SelectedItem);
        }

        private void Periodo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando || !IsLoaded || cmbMes.SelectedItem == null || cmbAno.SelectedItem == null) return;
            Cargar((int)cmbMes.SelectedItem, (int)cmbAno.SelectedItem);
        }

        private void Actualizar_Click(object sender, RoutedEventArgs e)
        {
            Cargar(_mes, _ano);
        }

        private string Prefijo()
        {
            // The key holds only form and month, e.g. IR17 in March gives "GUIDE-IR17:03:". The
            // year goes separately to LoadValues and SaveValue.
            return GuidePrefix + _mes.ToString("00") + ":";
        }

        private void Cargar(int month, int year)
        {
            _mes = month;
            _ano = year;
            try
            {
                var prefix = Prefijo();
                // Only keys with a nonzero value count as done, and the task key is what follows
                // the prefix: "GUIDE-IT1:03:X" yields "X". An unticked task is saved as null, so
                // it drops out here.
                var hechas = _tareas.LoadValues(year, prefix)
                    .Where(p => p.Value != 0)
                    .Select(p => p.Key.Substring(prefix.Length))
                    .ToList();
                DeclarationDraft draft = null;
                if (_formCode != "F609")
                {
                    // A failed preview is only logged. The draft stays null and the guide is still
                    // built, and the 609 never asks for a draft.
                    try { draft = FiscalDeclarationService.Preview(_database, string.Empty, month, year, _formCode); }
                    catch (Exception ex) { FileLogger.Error("Guía " + _formCode + ", borrador de prueba: " + ex); }
                }
                var steps = _formCode == "F609"
                    ? F609Guide.Build(year, month, F609GuideData.Load(_database, month, year), hechas)
                    : _formCode == "IR17"
                        ? IR17Guide.Build(year, month, DatosIr17(month, year), draft, hechas)
                        : IT1Guide.Build(year, month, Datos(month, year), draft, hechas);
                lstPasos.ItemsSource = steps;
                // Flattens the tasks of all steps to count progress. For example, with 10 tasks, 6
                // done and 2 automatic ones not done, the text reads "6 de 10 puntos listos · 2
                // verificaciones por revisar".
                var listas = steps.SelectMany(s => s.Tasks).ToList();
                var verificar = listas.Count(t => t.Automatic && !t.Done);
                txtProgreso.Text = listas.Count(t => t.Done) + " de " + listas.Count + " puntos listos" +
                                   (verificar > 0 ? " · " + verificar + " verificaciones por revisar" : string.Empty);
            }
            catch (Exception ex)
            {
                FileLogger.Error("Guía IT-1: " + ex);
                MessageBox.Show(ex.Message, "No se pudo cargar la guía", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private IT1GuideFacts Datos(int month, int year)
        {
            var facts = new IT1GuideFacts
            {
                CompanyRnc = _database.GetCompanySetting("Company_RNC", string.Empty),
                CompanyName = _database.GetCompanySetting("Company_Name", string.Empty),
                SalesDocuments = Contar("Formato607_Facturas", month, year),
                PurchaseDocuments = Contar("Formato606_Facturas", month, year),
                VoidDocuments = Contar("Formato608_Facturas", month, year),
                Today = DateTime.Today
            };
            // Makes sure the ledger tables exist before the store reads from them.
            DatabaseInitializer.CreateFiscalLedgerTables(_database);
            var store = new FiscalLedgerStore(_database, string.Empty);
            // Takes the first day of the month and steps back one month, so January 2025 looks up
            // December 2024 across the year change.
            var anterior = new DateTime(year, month, 1).AddMonths(-1);
            // Previous period's latest total for box 34, set beside this month's captured
            // adjustments on box 29, summed.
            facts.PreviousBalance = store.LoadLatestLineTotal("IT1", anterior.Month, anterior.Year, "34");
            facts.CapturedPreviousBalance = store.LoadAdjustments(month, year, "IT1")
                .Where(a => a.BoxCode == "29").Sum(a => a.Amount);
            facts.LastDraftAt = store.LoadLatestRunDate("IT1", month, year);
            return facts;
        }

        private IR17GuideFacts DatosIr17(int month, int year)
        {
            var facts = new IR17GuideFacts
            {
                CompanyRnc = _database.GetCompanySetting("Company_RNC", string.Empty),
                CompanyName = _database.GetCompanySetting("Company_Name", string.Empty),
                PurchaseDocuments = Contar("Formato606_Facturas", month, year),
                Today = DateTime.Today
            };
            if (_database.TableExists("Formato606_Facturas"))
            {
                // Counts this period's 606 purchases with a nonzero ISR withholding. IFNULL makes
                // a null amount count as zero, so those rows are left out.
                facts.Withholdings = Convert.ToInt32(_database.ExecuteScalar(
                    "SELECT COUNT(*) FROM Formato606_Facturas WHERE PeriodoMes = @param0 AND PeriodoAno = @param1 " +
                    "AND IFNULL(ISRRetentionAmount, 0) <> 0", month, year));
            }
            DatabaseInitializer.CreateFiscalLedgerTables(_database);
            var store = new FiscalLedgerStore(_database, string.Empty);
            var anterior = new DateTime(year, month, 1).AddMonths(-1);
            // The box code depends on the rule set valid for the previous month. When none
            // applies, PreviousBalance keeps its default.
            var ruleSet = IR17CalculationService.SelectRuleSet(anterior.Year, anterior.Month);
            if (ruleSet != null)
            {
                facts.PreviousBalance = store.LoadLatestLineTotal(
                    "IR17", anterior.Month, anterior.Year, IR17CalculationService.Box(ruleSet, "NUEVO"));
            }
            // Adjustments whose box is SALDO in any letter case are summed.
            facts.CapturedPreviousBalance = store.LoadAdjustments(month, year, "IR17")
                .Where(a => string.Equals(a.BoxCode, "SALDO", StringComparison.OrdinalIgnoreCase))
                .Sum(a => a.Amount);
            facts.LastDraftAt = store.LoadLatestRunDate("IR17", month, year);
            // 609 figures are filled only when the table exists and the store returns info for the
            // period. Otherwise they keep their defaults.
            if (_database.TableExists("Formato609_Periodos"))
            {
                var periodo = new F609Store(_database).LoadPeriodInfo(month, year);
                if (periodo != null)
                {
                    facts.F609Records = periodo.Records;
                    facts.F609Isr = periodo.TotalIsr;
                }
            }
            return facts;
        }

        private int Contar(string table, int month, int year)
        {
            // A missing table counts as zero documents, so the guide still builds for a company
            // that never used that format.
            if (!_database.TableExists(table)) return 0;
            return Convert.ToInt32(_database.ExecuteScalar(
                "SELECT COUNT(*) FROM " + table +
                " WHERE PeriodoMes = @param0 AND PeriodoAno = @param1", month, year));
        }

        private void Tarea_Click(object sender, RoutedEventArgs e)
        {
            var check = (CheckBox)sender;
            var task = check.DataContext as IR2GuideTask;
            // Automatic tasks are computed from data, so clicking their checkbox saves nothing.
            if (task == null || task.Automatic) return;
            try
            {
                // A ticked box saves 1 and an unticked one saves null. The reload then updates the
                // list and the progress text.
                _tareas.SaveValue(_ano, Prefijo() + task.Key, check.IsChecked == true ? 1M : (decimal?)null, _user);
                Cargar(_mes, _ano);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "No se pudo guardar la tarea", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Abrir_Click(object sender, RoutedEventArgs e)
        {
            var step = ((FrameworkElement)sender).DataContext as IR2GuideStep;
            // Steps without an action key, or a window opened without an action, do nothing on
            // click.
            if (step == null || step.ActionKey == null || _abrir == null) return;
            _abrir(step.ActionKey, _mes, _ano);
            // Generar el formato cierra la guía (el trabajo sigue en el generador).
            if (step.ActionKey == "GENERATE") Close();
            else Cargar(_mes, _ano);
        }
    }
}
