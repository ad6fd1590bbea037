/*
 * Lets the user pick a month, see the saved 608 for it, query QuickBooks for voided documents, set
 * each one's type in the grid, save, and write the TXT. _registros holds the shown rows and
 * _mes/_ano their period, which Save and the TXT use instead of the selectors. _sinGuardar marks a
 * query or edit not yet saved and makes closing or changing the period ask first. _cargando lets
 * code move the selectors without triggering a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Formato 608 — comprobantes anulados del mes. Consulta → revisión → guardar → TXT oficial.
    /// </summary>
    public partial class Formato608Window : Window
    {
        private readonly DatabaseManager _database;
        private readonly QBSDKManager _qb;
        /// <summary>
        /// Bound to the grid through Mostrar. Queries and loads replace the list rather than change
        /// it, while grid edits write into its records.
        /// </summary>
        private List<Formato608Record> _registros = new List<Formato608Record>();
        private bool _sinGuardar;
        /// <summary>
        /// True while code sets the selectors, so Periodo_Changed ignores those changes.
        /// </summary>
        private bool _cargando;
        /// <summary>Período al que pertenecen los comprobantes mostrados.</summary>
        private int _mes, _ano;

        public Formato608Window(QBSDKManager qbManager)
        {
            InitializeComponent();
            _database = DatabaseAccessHelper.GetDatabaseManager();
            _qb = qbManager;

            _cargando = true;
            for (int m = 1; m <= 12; m++) cmbMes.Items.Add(m);
            // Six years, from the current one back to five years earlier.
            for (int a = DateTime.Now.Year; a >= DateTime.Now.Year - 5; a--) cmbAno.Items.Add(a);
            // Defaults to the previous month: in January 2025 that is December 2024, a year the
            // list contains.
            var fechaDefecto = DateTime.Today.AddMonths(-1);
            cmbMes.SelectedItem = fechaDefecto.Month;
            cmbAno.SelectedItem = fechaDefecto.Year;
            cmbMes.SelectionChanged += Periodo_Changed;
            cmbAno.SelectionChanged += Periodo_Changed;
            _cargando = false;

            // The first load waits for Loaded, and Periodo_Changed ignores events until then.
            Loaded += (s, e) => CargarGuardado();
            // Un tipo de anulación cambiado en la grilla queda sin guardar hasta «Guardar».
            dgAnulados.CellEditEnding += (s, e) => _sinGuardar = true;
            // Closing is cancelled unless the user confirms discarding an unsaved query or edit.
            Closing += (s, e) =>
            {
                if (_sinGuardar && MessageBox.Show("La consulta del 608 no está guardada. ¿Cerrar sin guardar?",
                        "608", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    e.Cancel = true;
            };
        }

        /// <summary>
        /// The combo items are the ints added in the constructor, so the cast unboxes them.
        /// </summary>
        private int Mes { get { return (int)cmbMes.SelectedItem; } }
        private int Ano { get { return (int)cmbAno.SelectedItem; } }

        private void Periodo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando || !IsLoaded) return;
            if (_sinGuardar && MessageBox.Show("La consulta anterior no está guardada y se descartará. ¿Continuar?",
                    "608", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // The user declined, so the selectors go back to the period of the rows still
                // shown.
                MostrarPeriodo();
                return;
            }
            // Confirmed: the unsaved rows are dropped and the new period's saved rows are loaded.
            _sinGuardar = false;
            CargarGuardado();
        }

        private void CargarGuardado()
        {
            try
            {
                _registros = Formato608.Load(_database, Mes, Ano);
                // The period is taken only after Load succeeds, so a failed load leaves the
                // previous rows and period in place.
                _mes = Mes; _ano = Ano;
                Mostrar(_registros.Count == 0
                    ? $"Sin 608 guardado para {Mes:00}/{Ano}. Pulse «Consultar QuickBooks»."
                    : $"{_registros.Count} comprobante(s) anulado(s) guardado(s).");
            }
            catch (Exception ex)
            {
                FileLogger.Error("608, cargar período: " + ex);
                MessageBox.Show(ex.Message, "No se pudo cargar el 608", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Vuelve los selectores al período de los comprobantes mostrados.</summary>
        private void MostrarPeriodo()
        {
            _cargando = true;
            cmbMes.SelectedItem = _mes;
            cmbAno.SelectedItem = _ano;
            _cargando = false;
        }

        private void Mostrar(string estado)
        {
            txtEstado.Text = estado;
            dgAnulados.ItemsSource = _registros;
        }

        private async void Consultar_Click(object sender, RoutedEventArgs e)
        {
            if (_qb == null || !_qb.IsConnected)
            {
                MessageBox.Show("Conéctese a QuickBooks para consultar los comprobantes anulados del mes.",
                    "608", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Read on the UI thread before Task.Run, since the combo boxes may only be touched
            // there.
            var month = Mes; var year = Ano;
            // Prevents a second query from starting while one is running.
            btnConsultar.IsEnabled = false;
            txtEstado.Text = "Consultando QuickBooks…";
            try
            {
                var encontrados = await Task.Run(() => Formato608.QueryVoided(_qb, month, year, _database));
                // El tipo de anulación ya elegido para un NCF guardado se conserva.
                var guardados = _registros.GroupBy(r => r.NCF).ToDictionary(g => g.Key, g => g.First().TipoAnulacion);
                foreach (var r in encontrados)
                    if (guardados.TryGetValue(r.NCF, out var tipo)) r.TipoAnulacion = tipo;
                _registros = encontrados;
                _mes = month; _ano = year;
                // If the selectors were changed while the query ran, this puts them back to the
                // queried month so they match the rows.
                MostrarPeriodo();
                _sinGuardar = true;
                Mostrar($"Consulta de QuickBooks sin guardar: {encontrados.Count} comprobante(s) anulado(s).");
            }
            catch (Exception ex)
            {
                FileLogger.Error("608, consulta QuickBooks: " + ex);
                MessageBox.Show(ex.Message, "No se pudo consultar QuickBooks", MessageBoxButton.OK, MessageBoxImage.Error);
                txtEstado.Text = "Error en la consulta.";
            }
            finally { btnConsultar.IsEnabled = true; }
        }

        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            // Commits a cell still being edited, so its value is in _registros before saving.
            dgAnulados.CommitEdit(DataGridEditingUnit.Row, true);
            try
            {
                // Saved under the period of the rows, not whatever the selectors show.
                Formato608.Save(_database, _mes, _ano, _registros);
                _sinGuardar = false;
                // Reloads from the database, so the grid shows exactly what was stored.
                CargarGuardado();
                MessageBox.Show("608 guardado. El IT-1 del mes excluirá estos comprobantes.", "608",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                FileLogger.Error("608, guardar: " + ex);
                MessageBox.Show(ex.Message, "No se pudo guardar el 608", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Txt_Click(object sender, RoutedEventArgs e)
        {
            dgAnulados.CommitEdit(DataGridEditingUnit.Row, true);
            if (_sinGuardar)
            {
                MessageBox.Show("Guarde la consulta antes de generar el TXT, para que el IT-1 y el archivo usen los mismos datos.", "608");
                return;
            }
            if (_registros.Count == 0)
            {
                MessageBox.Show("No hay comprobantes anulados en el período: no se genera el 608.", "608");
                return;
            }
            if (_registros.Any(r => string.IsNullOrWhiteSpace(r.TipoAnulacion)))
            {
                MessageBox.Show("Elija el tipo de anulación de cada NCF y guarde.", "608", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Keeps only the digits of the stored RNC: "1-23-45" becomes "12345".
            var rnc = new string(_database.GetCompanySetting("Company_RNC", string.Empty).Where(char.IsDigit).ToArray());
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Texto (*.txt)|*.txt",
                FileName = $"DGII_F_608_{rnc}_{_ano}{_mes:00}.TXT"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // UTF-8 without a byte order mark.
                System.IO.File.WriteAllText(dlg.FileName, Formato608.Txt(rnc, _mes, _ano, _registros), new System.Text.UTF8Encoding(false));
                MessageBox.Show("TXT generado. Envíelo en la Oficina Virtual › Enviar archivos › «608 – Comprobantes anulados».",
                    "608", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                FileLogger.Error("608, TXT: " + ex);
                MessageBox.Show(ex.Message, "No se pudo generar el TXT", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
