/*
 * Shows a step-by-step IR-2 guide for one fiscal year in a WPF window. It gathers the approval
 * status of six annex stores, sales and purchase document counts from the 607/606 format tables,
 * and the tasks ticked by hand, then passes them to IR2Guide.Build and binds the returned steps to
 * the list along with a progress line. Cargar is the one refresh path: the year selector, the
 * refresh button, task ticks and returning from an opened step all call it. Hand-ticked tasks are
 * saved in a DAnnexStore under keys with the "GUIDE:" prefix. _ano holds the year last loaded, so
 * the handlers write to the year on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop
{
    public partial class GuiaIR2Window : Window
    {
        /// <summary>
        /// Stored task keys carry this prefix; Cargar strips it by length, so a stored "GUIDE:K"
        /// reaches IR2Guide.Build as "K".
        /// </summary>
        private const string GuidePrefix = "GUIDE:";
        private readonly DatabaseManager _database;
        private readonly Action<string, int> _abrir;
        private readonly DAnnexStore _tareas;
        private readonly string _user;
        /// <summary>
        /// True while the constructor fills the year list, so Ano_SelectionChanged does not load
        /// during setup.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Set at the start of Cargar, before anything can fail, and read by Estado(DAnnexStore),
        /// the refresh button and the task and step handlers.
        /// </summary>
        private int _ano;

        public GuiaIR2Window(DatabaseManager database, int fiscalYear, Action<string, int> abrir)
        {
            InitializeComponent();
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _abrir = abrir;
            _user = A1Service.CurrentUser();
            _tareas = new DAnnexStore(_database, A1Service.CurrentCompanyKey(), "GUIDE");

            _cargando = true;
            // Lists the current year Y down to Y-6 but never below 2018, newest first, so Items[0]
            // is always the current year.
            for (int year = DateTime.Now.Year; year >= 2018; year--)
            {
                if (year < DateTime.Now.Year - 6)
                {
                    break;
                }
                cmbAno.Items.Add(year);
            }
            // A requested year outside the list falls back to the current year; the cast to object
            // lets both branches share one type.
            cmbAno.SelectedItem = cmbAno.Items.Contains(fiscalYear) ? (object)fiscalYear : cmbAno.Items[0];
            _cargando = false;

            // The first load waits for Loaded; because Ano_SelectionChanged also checks IsLoaded,
            // the selection set above does not trigger a second load.
            Loaded += delegate { Cargar((int)cmbAno.SelectedItem); };
        }

        private void Ano_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_cargando && IsLoaded && cmbAno.SelectedItem != null)
            {
                Cargar((int)cmbAno.SelectedItem);
            }
        }

        private void Actualizar_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the stored year instead of reading the combo box, which matches the
            // selection after any completed change.
            Cargar(_ano);
        }

        private void Cargar(int year)
        {
            _ano = year;
            try
            {
                // Only non-zero values count as ticked; unticking saves null, so it drops out
                // here.
                List<string> marcadas = _tareas.LoadValues(year, GuidePrefix)
                    .Where(p => p.Value != 0)
                    .Select(p => p.Key.Substring(GuidePrefix.Length))
                    .ToList();

                List<IR2GuideStep> pasos = IR2Guide.Build(year, Estados(year), Datos(year), marcadas);
                lstPasos.ItemsSource = pasos;

                // The progress line counts approved steps against a fixed 6, one for each entry
                // Estados builds.
                int aprobados = pasos.Count(s => s.State == IR2StepState.Approved);
                List<IR2GuideTask> tareas = pasos.SelectMany(s => s.Tasks).ToList();
                txtProgreso.Text = aprobados + " de 6 anexos aprobados · "
                                 + tareas.Count(t => t.Done) + " de " + tareas.Count + " tareas hechas"
                                 + (pasos.Any(s => s.State == IR2StepState.Stale) ? " · hay pasos por revisar" : string.Empty);
            }
            catch (Exception exception)
            {
                // When a load fails, the error is logged and shown, and the list keeps its
                // previous items.
                FileLogger.Error("Guía IR-2: " + exception);
                MessageBox.Show(exception.Message, "No se pudo cargar la guía", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private Dictionary<string, IR2StepStatus> Estados(int year)
        {
            string empresa = A1Service.CurrentCompanyKey();
            // A1 and B1 read the same A1Store type under different tags, and each opens its store
            // twice, once for the runs and once for the latest approved run.
            return new Dictionary<string, IR2StepStatus>
            {
                { "A1", Estado(new A1Store(_database, empresa, "A1").LoadRuns(year),
                        new A1Store(_database, empresa, "A1").LoadLatestApprovedRun(year)) },
                { "B1", Estado(new A1Store(_database, empresa, "B1").LoadRuns(year),
                        new A1Store(_database, empresa, "B1").LoadLatestApprovedRun(year)) },
                { "D", Estado(DAnnexService.OpenStore(_database)) },
                { "LIQ", Estado(LiquidationService.OpenStore(_database)) },
                { "JACT", Estado(ComplementaryService.OpenStore(_database)) },
                { "H", Estado(HAnnexService.OpenStore(_database).Runs) },
            };
        }

        private IR2StepStatus Estado(DAnnexStore store)
        {
            // Takes its year from _ano, not from a parameter, so Cargar must set _ano before it
            // calls Estados.
            return Estado(store.LoadRuns(_ano), store.LoadLatestApprovedRun(_ano));
        }

        private static IR2StepStatus Estado(List<A1RunInfo> runs, A1RunInfo approved)
        {
            // HasRuns is false for a null or empty list; with no approved run, the revision and
            // date both stay null.
            return new IR2StepStatus
            {
                HasRuns = runs != null && runs.Count > 0,
                ApprovedRevision = approved == null ? (int?)null : approved.Revision,
                ApprovedAt = approved == null ? (DateTime?)null : approved.ApprovedAt,
            };
        }

        private IR2GuideFacts Datos(int year)
        {
            IR2GuideFacts facts = new IR2GuideFacts
            {
                CompanyRnc = _database.GetCompanySetting("Company_RNC", string.Empty),
                CompanyName = _database.GetCompanySetting("Company_Name", string.Empty),
            };

            // Months from both tables go into one set, so a month that has only sales or only
            // purchases is counted once.
            HashSet<int> months = new HashSet<int>();
            foreach (string table in new[] { "Formato607_Facturas", "Formato606_Facturas" })
            {
                if (!_database.TableExists(table))
                {
                    continue;
                }

                // The table name comes from the fixed array above; the year is passed as parameter
                // @0.
                System.Data.DataTable reader = _database.ExecuteQuery(
                    "SELECT PeriodoMes, COUNT(*) AS Total FROM " + table + " WHERE PeriodoAno = @0 GROUP BY PeriodoMes",
                    year);
                foreach (System.Data.DataRow row in reader.Rows)
                {
                    int total = System.Convert.ToInt32(row["Total"]);
                    months.Add(System.Convert.ToInt32(row["PeriodoMes"]));
                    if (table.StartsWith("Formato607", StringComparison.Ordinal))
                    {
                        facts.SalesDocuments += total;
                    }
                    else
                    {
                        facts.PurchaseDocuments += total;
                    }
                }
            }
            // Month values outside 1–12 are left out of the count.
            facts.MonthsWithFormats = months.Count(m => m >= 1 && m <= 12);
            return facts;
        }

        private void Tarea_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.CheckBox check = (System.Windows.Controls.CheckBox)sender;
            IR2GuideTask task = check.DataContext as IR2GuideTask;
            // Tasks backed by data are never saved by hand, so a click on one has no effect.
            if (task == null || task.Automatic)
            {
                return; // una tarea con datos no se marca a mano
            }

            try
            {
                // Checked saves 1 and unchecked saves null; the reload then rebuilds every step
                // from the stored state.
                _tareas.SaveValue(_ano, GuidePrefix + task.Key, check.IsChecked == true ? (decimal?)1 : null, _user);
                Cargar(_ano);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "No se pudo guardar la tarea", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Abrir_Click(object sender, RoutedEventArgs e)
        {
            IR2GuideStep step = ((System.Windows.FrameworkElement)sender).DataContext as IR2GuideStep;
            if (step == null || step.ActionKey == null || _abrir == null)
            {
                return;
            }

            // GENERATE closes the guide after the callback, while other actions reload so changes
            // made in the opened screen appear.
            if (step.ActionKey == "GENERATE")
            {
                _abrir(step.ActionKey, _ano);
                Close();
                return;
            }

            _abrir(step.ActionKey, _ano);
            Cargar(_ano);
        }
    }
}
