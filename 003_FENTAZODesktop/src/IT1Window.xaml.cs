/*
 * Lets the user pick a month and year, checks whether Formato607_Facturas holds rows for that
 * period, builds an IT-1 summary through the DatabaseManager on a background thread, shows its
 * parts in six data grids and exports the summary to an .xlsx file. The constructor makes sure the
 * database is initialized, sets default selections, sets the status text and the state of the
 * generate button, and logs stored periods to the debug output. Changing either combo box
 * refreshes the status and the availability check. A successful generation stores the summary and
 * sets isDataLoaded, and export requires both.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace FENTAZO_Desktop
{
    public partial class IT1Window : Window
    {
        /// <summary>
        /// Supplied by the caller and used for every query and for generation; the window never
        /// creates its own.
        /// </summary>
        private DatabaseManager databaseManager;
        /// <summary>
        /// Holds the most recent generated summary. Changing the selection does not clear it, so
        /// export uses the period stored in its own Year and Month.
        /// </summary>
        private IT1SummaryResponse it1Summary;
        /// <summary>
        /// Set only after a successful generation; no code here resets it, and export checks it
        /// together with it1Summary.
        /// </summary>
        private bool isDataLoaded = false;

        /// <summary>
        /// The order matters: controls exist only after InitializeComponent, and the database must
        /// be initialized before the availability queries run. Any failure is logged and shown,
        /// then rethrown so the caller knows the window could not be built.
        /// </summary>
        public IT1Window(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("=== INICIO IT1Window Constructor ===");
                InitializeComponent();
                System.Diagnostics.Debug.WriteLine("✓ InitializeComponent() completado");

                databaseManager = dbManager;
                System.Diagnostics.Debug.WriteLine("✓ DatabaseManager asignado");

                // Inicializar la base de datos
                if (!databaseManager.IsInitialized)
                {
                    System.Diagnostics.Debug.WriteLine("Inicializando base de datos...");
                    databaseManager.InitializeDatabase();
                    System.Diagnostics.Debug.WriteLine("✓ Base de datos inicializada");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("✓ Base de datos ya estaba inicializada");
                }

                // Sets the default period and the base status text; LoadExistingData then appends
                // availability and sets the generate button for that period.
                InitializeControls();
                LoadExistingData();
                // Only writes to the debug output, as a diagnostic list of stored periods.
                CheckAvailableData();
                
                System.Diagnostics.Debug.WriteLine("=== FIN IT1Window Constructor ===");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR en constructor IT1Window: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                MessageBox.Show($"Error inicializando la ventana: {ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }

        /// <summary>
        /// Assumes the month combo lists the twelve months in order, so the index is month minus
        /// one; for example, month 3 selects index 2. Every year item's Tag must parse as an
        /// integer, or int.Parse throws, and the catch here shows the error.
        /// </summary>
        private void InitializeControls()
        {
            try
            {
                // Configurar por defecto el mes actual
                cmbMes.SelectedIndex = DateTime.Now.Month - 1;
                // Selecting the first year before searching means a year is still chosen when the
                // current year is not in the list.
                cmbAno.SelectedIndex = 0;

                // Buscar el año actual en el ComboBox
                int currentYear = DateTime.Now.Year;
                for (int i = 0; i < cmbAno.Items.Count; i++)
                {
                    var item = (ComboBoxItem)cmbAno.Items[i];
                    if (int.Parse(item.Tag.ToString()) == currentYear)
                    {
                        cmbAno.SelectedIndex = i;
                        break;
                    }
                }

                UpdateStatusText();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error inicializando controles: {ex.Message}");
                MessageBox.Show($"Error inicializando controles: {ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the whole status text with the period. LoadExistingData appends to this text,
        /// so it must run after this method, or the availability suffixes pile up.
        /// </summary>
        private void UpdateStatusText()
        {
            if (cmbMes.SelectedItem != null && cmbAno.SelectedItem != null)
            {
                var mesItem = (ComboBoxItem)cmbMes.SelectedItem;
                var anoItem = (ComboBoxItem)cmbAno.SelectedItem;
                txtStatus.Text = $"Período: {mesItem.Content} {anoItem.Content}";
            }
        }

        /// <summary>
        /// Resets the status text before the availability check appends its suffix.
        /// </summary>
        private void cmbMes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStatusText();
            LoadExistingData();
        }

        /// <summary>
        /// Same order as the month handler: reset the text, then append availability.
        /// </summary>
        private void cmbAno_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateStatusText();
            LoadExistingData();
        }

        /// <summary>
        /// Reads the numeric month and year from the items' Tag values, not their displayed
        /// Content. It enables generation only when the 607 table has rows for that pair. On an
        /// exception it only logs, and the button and text stay as they were.
        /// </summary>
        private void LoadExistingData()
        {
            try
            {
                if (cmbMes.SelectedItem == null || cmbAno.SelectedItem == null)
                    return;

                var mesItem = (ComboBoxItem)cmbMes.SelectedItem;
                var anoItem = (ComboBoxItem)cmbAno.SelectedItem;

                // Tag must hold an integer month; a missing or non-numeric Tag throws and lands in
                // the catch below.
                int mes = int.Parse(mesItem.Tag.ToString());
                int ano = int.Parse(anoItem.Tag.ToString());

                // Verificar si hay datos del 607 para el período seleccionado
                if (HasDataForPeriod(mes, ano))
                {
                    btnGenerar.IsEnabled = true;
                    txtStatus.Text += " - Datos disponibles";
                }
                else
                {
                    btnGenerar.IsEnabled = false;
                    txtStatus.Text += " - Sin datos disponibles";
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error cargando datos existentes: {ex.Message}");
            }
        }

        private bool HasDataForPeriod(int mes, int ano)
        {
            try
            {
                string query = "SELECT COUNT(*) FROM Formato607_Facturas WHERE PeriodoMes = @0 AND PeriodoAno = @1";
                var result = databaseManager.ExecuteQuery(query, mes, ano);
                
                // COUNT(*) yields one row, but an empty result is still treated as no data.
                if (result.Rows.Count > 0)
                {
                    int count = Convert.ToInt32(result.Rows[0][0]);
                    System.Diagnostics.Debug.WriteLine($"✓ Encontrados {count} registros del 607 para {mes:D2}/{ano}");
                    return count > 0;
                }
                return false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error verificando datos: {ex.Message}");
                return false;
            }
        }

        private void CheckAvailableData()
        {
            try
            {
                // Lists up to ten distinct periods, newest first, ordered by year and then by
                // month.
                string query = "SELECT DISTINCT PeriodoMes, PeriodoAno FROM Formato607_Facturas ORDER BY PeriodoAno DESC, PeriodoMes DESC LIMIT 10";
                var result = databaseManager.ExecuteQuery(query);
                
                System.Diagnostics.Debug.WriteLine("=== PERÍODOS DISPONIBLES EN LA BASE DE DATOS ===");
                if (result.Rows.Count > 0)
                {
                    foreach (DataRow row in result.Rows)
                    {
                        int mes = Convert.ToInt32(row["PeriodoMes"]);
                        int ano = Convert.ToInt32(row["PeriodoAno"]);
                        System.Diagnostics.Debug.WriteLine($"- {mes:D2}/{ano}");
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("❌ NO HAY DATOS DEL 607 EN LA BASE DE DATOS");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error verificando períodos disponibles: {ex.Message}");
            }
        }

        /// <summary>
        /// The data check runs again at click time, because the table may have changed since the
        /// selection was made. Every exit, including the early returns, passes through finally, so
        /// the button always ends up enabled with its normal caption.
        /// </summary>
        private async void btnGenerar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cmbMes.SelectedItem == null || cmbAno.SelectedItem == null)
                {
                    MessageBox.Show("Por favor seleccione un mes y año válidos.", "Selección Requerida", 
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var mesItem = (ComboBoxItem)cmbMes.SelectedItem;
                var anoItem = (ComboBoxItem)cmbAno.SelectedItem;

                int mes = int.Parse(mesItem.Tag.ToString());
                int ano = int.Parse(anoItem.Tag.ToString());

                // Verificar si hay datos antes de generar
                if (!HasDataForPeriod(mes, ano))
                {
                    MessageBox.Show($"No hay datos del Formato 607 para {mesItem.Content} {anoItem.Content}.\n\n" +
                                  "Por favor:\n" +
                                  "1. Verifique que haya generado el Formato 607 para este período\n" +
                                  "2. Seleccione un período diferente\n" +
                                  "3. Revise la consola de debug para ver qué períodos están disponibles",
                                  "Sin Datos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The button and the tabs are disabled while the summary is built, so no second
                // generation can start and the grids cannot be used.
                btnGenerar.Content = "Generando...";
                btnGenerar.IsEnabled = false;
                tabControl.IsEnabled = false;

                // Generar IT-1 en background
                it1Summary = await Task.Run(() => databaseManager.GenerateIT1Summary(mes, ano));

                // Cargar datos en la UI
                LoadDataIntoUI();

                btnExportar.IsEnabled = true;
                tabControl.IsEnabled = true;
                // Export is allowed only from this point on.
                isDataLoaded = true;

                MessageBox.Show($"IT-1 generado exitosamente para {mesItem.Content} {anoItem.Content}.", 
                              "Generación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generando el IT-1: {ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
                System.Diagnostics.Debug.WriteLine($"Error generando IT-1: {ex.Message}");
            }
            finally
            {
                btnGenerar.Content = "Generar IT-1";
                btnGenerar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Binds Header and Collection1 through Collection5 to the grids in a fixed order. Changing
        /// that mapping changes which section each tab shows. A null summary leaves the grids as
        /// they were.
        /// </summary>
        private void LoadDataIntoUI()
        {
            if (it1Summary == null) return;

            try
            {
                // Cargar datos en cada DataGrid
                dgNCFTypes.ItemsSource = it1Summary.Header;
                dgPaymentMethods.ItemsSource = it1Summary.Collection1;
                dgIncomeTypes.ItemsSource = it1Summary.Collection2;
                dgTaxesTips.ItemsSource = it1Summary.Collection3;
                dgExpenses606.ItemsSource = it1Summary.Collection4;
                dgFinalDetermination.ItemsSource = it1Summary.Collection5;

                // Actualizar información
                txtTotalRecords.Text = $"Total de registros: {it1Summary.Count}";
                // Formats the generation time as day/month/year with hours and minutes.
                txtGenerationDate.Text = $"Fecha de generación: {it1Summary.GeneratedAt:dd/MM/yyyy HH:mm}";
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error cargando datos en UI: {ex.Message}");
                MessageBox.Show($"Error cargando datos: {ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both the flag and the summary must be present. The file name is built from the summary's
        /// Year and Month, with :D2 padding, so month 3 becomes "03".
        /// </summary>
        private void btnExportar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!isDataLoaded || it1Summary == null)
                {
                    MessageBox.Show("No hay datos cargados para exportar. Por favor genere el IT-1 primero.", 
                                  "Sin datos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Exportar IT-1",
                    Filter = "Archivos Excel (*.xlsx)|*.xlsx|Todos los archivos (*.*)|*.*",
                    DefaultExt = "xlsx",
                    FileName = $"IT1_Report_{it1Summary.Year}_{it1Summary.Month:D2}.xlsx"
                };

                // ShowDialog returns a nullable bool, and cancelling gives false, so nothing is
                // written unless the user confirms.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Writing is synchronous on the UI thread; any exception it throws is caught
                    // below and shown to the user.
                    ExportHelperIT1.ExportIT1ToExcel(it1Summary, saveFileDialog.FileName);
                    MessageBox.Show($"IT-1 exportado exitosamente a:\n{saveFileDialog.FileName}", 
                                  "Exportación Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exportando datos: {ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
                System.Diagnostics.Debug.WriteLine($"Error exportando: {ex.Message}");
            }
        }
     }
}
