/*
 * Runs a monthly window that builds, reviews, saves and exports foreign-payment withholding
 * records for a chosen month and year. Choosing a period loads what the store holds for it through
 * CargarGuardado. Querying QuickBooks on a worker thread builds a fresh result that stays in
 * memory, flagged unsaved, until Guardar_Click persists it. The TXT export runs only on a saved,
 * exportable result and then stamps the period in the store. The Excel export writes whatever
 * result is showing and marks it when unsaved. _sinGuardar drives the confirmation prompts on
 * period change and close, and _cargando mutes the selection handler while the code sets the combo
 * boxes itself.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Formato 609 — generación mensual. Consulta → revisión → guardar → TXT oficial.
    /// </summary>
    public partial class Formato609Window : Window
    {
        private readonly DatabaseManager _database;
        private readonly QBSDKManager _qb;
        private readonly F609Store _store;
        /// <summary>
        /// The result on screen, or null when the period has nothing saved and no query has run;
        /// every action checks it before use.
        /// </summary>
        private F609Result _result;
        /// <summary>
        /// True from a QuickBooks query until that result is saved or discarded by a period change.
        /// </summary>
        private bool _sinGuardar;
        /// <summary>
        /// Set while the code itself changes the combo boxes, so Periodo_Changed ignores those
        /// changes.
        /// </summary>
        private bool _cargando;

        public Formato609Window(DatabaseManager database, QBSDKManager qbManager,
            int? month = null, int? year = null)
        {
            InitializeComponent();
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _qb = qbManager;
            _store = new F609Store(_database);

            // The handlers are attached only after the defaults are selected, so the initial
            // selection never triggers a load; loading waits for the Loaded event.
            _cargando = true;
            for (int m = 1; m <= 12; m++) cmbMes.Items.Add(m);
            // The year list runs from the current year down five years, six entries, so
            // cmbAno.Items[0] is the current year.
            for (int a = DateTime.Now.Year; a >= DateTime.Now.Year - 5; a--) cmbAno.Items.Add(a);
            // The default period is the previous month; in January, AddMonths(-1) gives December
            // of the previous year, which is still in the list.
            var fechaDefecto = DateTime.Today.AddMonths(-1);
            cmbMes.SelectedItem = month ?? fechaDefecto.Month;
            // A requested year outside the six listed falls back to the current year.
            cmbAno.SelectedItem = cmbAno.Items.Contains(year ?? fechaDefecto.Year)
                ? (year ?? fechaDefecto.Year)
                : cmbAno.Items[0];
            cmbMes.SelectionChanged += Periodo_Changed;
            cmbAno.SelectionChanged += Periodo_Changed;
            _cargando = false;

            Loaded += (s, e) => CargarGuardado();

            Closing += (s, e) =>
            {
                // Closing goes ahead with an unsaved query only if the user answers Yes.
                if (_sinGuardar && MessageBox.Show(
                        "La consulta del 609 no está guardada. ¿Cerrar sin guardar?",
                        "609", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    e.Cancel = true;
            };
        }

        /// <summary>
        /// These casts rely on both combo boxes always having a selection, which the constructor
        /// sets up.
        /// </summary>
        private int Mes { get { return (int)cmbMes.SelectedItem; } }
        private int Ano { get { return (int)cmbAno.SelectedItem; } }
        private string CompanyRnc { get { return _database.GetCompanySetting("Company_RNC", string.Empty); } }

        private void Periodo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando || !IsLoaded) return;
            if (_sinGuardar && MessageBox.Show(
                    "La consulta anterior no está guardada y se descartará. ¿Continuar?",
                    "609", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // The previous item is restored with _cargando set, so the re-selection does not
                // prompt again. With no removed item, the new selection stays but nothing is
                // reloaded.
                _cargando = true;
                if (e.RemovedItems.Count > 0) ((ComboBox)sender).SelectedItem = e.RemovedItems[0];
                _cargando = false;
                return;
            }
            // Accepting drops the unsaved query, so the stored data for the new period replaces
            // _result.
            _sinGuardar = false;
            CargarGuardado();
        }

        /// <summary>Lo que hay guardado para el período; si no hay, queda vacío listo para consultar.</summary>
        private void CargarGuardado()
        {
            try
            {
                // A null info means nothing is saved. _result is then reset to null, so the
                // previous period's result is neither shown nor exported. Otherwise the result is
                // rebuilt from the stored records, without QuickBooks.
                var info = _store.LoadPeriodInfo(Mes, Ano);
                _result = info == null
                    ? null
                    : F609Builder.FromRecords(Ano, Mes, CompanyRnc, _store.LoadRecords(Mes, Ano));
                Mostrar(info == null
                    ? $"Sin 609 guardado para {Mes:00}/{Ano}. Pulse «Consultar QuickBooks»."
                    : $"Guardado el {info.SavedAt:dd/MM/yyyy HH:mm}" +
                      (info.TxtAt.HasValue ? $" · TXT generado el {info.TxtAt.Value:dd/MM/yyyy HH:mm}" : " · TXT pendiente"));
            }
            catch (Exception ex)
            {
                // On failure, _result and the display keep their previous values.
                FileLogger.Error("609, cargar período: " + ex);
                MessageBox.Show(ex.Message, "No se pudo cargar el 609", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Mostrar(string estado)
        {
            txtEstado.Text = estado;
            // Each summary shows a dash when there is no result.
            dgRegistros.ItemsSource = _result == null ? null : _result.Records;
            txtRegistros.Text = _result == null ? "—" : _result.Records.Count.ToString("N0");
            txtMonto.Text = _result == null ? "—" : _result.TotalInvoiced.ToString("N2");
            txtIsr.Text = _result == null ? "—" : _result.TotalIsr.ToString("N2");
            txtErrores.Text = _result == null ? "—" : _result.InvalidRecords.ToString("N0");

            var avisos = new System.Text.StringBuilder();
            if (_result != null)
            {
                // Blocking errors are listed first, then warnings, then one line per invalid
                // record with its errors joined by spaces.
                foreach (var e in _result.BlockingErrors) avisos.AppendLine("ERROR: " + e);
                foreach (var w in _result.Warnings) avisos.AppendLine("AVISO: " + w);
                foreach (var r in _result.Records.Where(r => !r.IsValid))
                    avisos.AppendLine($"ERROR {r.Name} ({r.DocumentNumber}): {string.Join(" ", r.Errors)}");
            }
            txtAvisos.Text = avisos.Length == 0 ? "Sin avisos." : avisos.ToString();
        }

        private async void Consultar_Click(object sender, RoutedEventArgs e)
        {
            if (_qb == null || !_qb.IsConnected)
            {
                MessageBox.Show("Conéctese a QuickBooks para consultar los pagos del mes.",
                    "609", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var vendors = _store.LoadVendors();
            // Only the list IDs of vendors flagged as foreign are passed to the query.
            var foreign = vendors.Values.Where(v => v.IsForeign).Select(v => v.VendorListID).ToList();
            if (foreign.Count == 0)
            {
                MessageBox.Show("No hay proveedores marcados como del exterior. Ábralos en «Proveedores del exterior».",
                    "609", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The period is copied into locals because the worker-thread lambda below cannot read
            // WPF controls; DependencyObject access from another thread throws.
            var month = Mes; var year = Ano;
            // The button stays disabled until the finally block, so queries cannot overlap.
            btnConsultar.IsEnabled = false;
            txtEstado.Text = "Consultando QuickBooks…";
            try
            {
                // Only the QuickBooks query runs on the worker thread. Building and display resume
                // on the UI thread after the await.
                var sources = await Task.Run(() => new QBForeignPaymentQuery(_qb).QueryPayments(year, month, foreign));
                _result = F609Builder.Build(year, month, CompanyRnc, sources, vendors, _store.IsrAccountKeys());
                _sinGuardar = true;
                Mostrar($"Consulta de QuickBooks sin guardar: {sources.Count} transacciones leídas.");
            }
            catch (Exception ex)
            {
                FileLogger.Error("609, consulta QuickBooks: " + ex);
                MessageBox.Show(ex.Message, "No se pudo consultar QuickBooks", MessageBoxButton.OK, MessageBoxImage.Error);
                txtEstado.Text = "Error en la consulta.";
            }
            finally { btnConsultar.IsEnabled = true; }
        }

        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            if (_result == null) { MessageBox.Show("Consulte QuickBooks primero.", "609"); return; }
            try
            {
                // After saving, CargarGuardado replaces _result with a rebuild from the stored
                // records, so the screen shows exactly what was stored.
                _store.SavePeriod(_result, A1Service.CurrentUser());
                _sinGuardar = false;
                CargarGuardado();
                MessageBox.Show("609 guardado. El borrador del IR-17 del mes tomará su ISR retenido " +
                                "(genérelo otra vez si ya lo tenía).",
                    "609", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                FileLogger.Error("609, guardar: " + ex);
                MessageBox.Show(ex.Message, "No se pudo guardar el 609", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Txt_Click(object sender, RoutedEventArgs e)
        {
            if (_result == null) { MessageBox.Show("Consulte y guarde el 609 del mes primero.", "609"); return; }
            if (_sinGuardar)
            {
                MessageBox.Show(
                    "Guarde la consulta antes de generar el TXT, para que el IR-17 y el archivo usen los mismos datos.",
                    "609");
                return;
            }
            // CanExport is false both for an empty record set and for a result with errors; the
            // record count chooses which message is shown.
            if (!_result.CanExport)
            {
                MessageBox.Show(_result.Records.Count == 0
                        ? "No hay pagos al exterior en el período: no se genera el 609."
                        : "El 609 tiene errores. Corríjalos (en QuickBooks o en la ficha del proveedor), consulte y guarde otra vez.",
                    "609", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Texto (*.txt)|*.txt", FileName = F609Txt.FileName(_result) };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The false argument writes UTF-8 without a byte-order mark. The file is written
                // before the period is marked, so a failed write leaves the TXT date unchanged.
                System.IO.File.WriteAllText(dlg.FileName, F609Txt.Build(_result), new System.Text.UTF8Encoding(false));
                // After marking, the reload puts the TXT date into the status line.
                _store.MarkTxtGenerated(Mes, Ano);
                CargarGuardado();
                MessageBox.Show("TXT generado. Envíelo en la Oficina Virtual › Enviar archivos › «609 – Pagos al exterior» " +
                                "a más tardar el día 15.",
                    "609", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                FileLogger.Error("609, TXT: " + ex);
                MessageBox.Show(ex.Message, "No se pudo generar el TXT", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the TXT, Excel export is allowed for unsaved results; the title then carries
            // "SIN GUARDAR".
            if (_result == null || _result.Records.Count == 0)
            {
                MessageBox.Show("No hay registros para exportar.", "609");
                return;
            }
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "Formato609_" + _result.Period + ".xlsx" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                using (var package = new OfficeOpenXml.ExcelPackage())
                {
                    var ws = package.Workbook.Worksheets.Add("609 " + _result.Period);
                    // The title goes in row 1, row 2 stays blank, headers go in row 3, and data
                    // starts at row 4.
                    ws.Cells[1, 1].Value = "Formato 609 · Pagos al exterior · " + _result.Period + " · RNC " + _result.CompanyRnc +
                                           (_sinGuardar ? " · SIN GUARDAR" : string.Empty);
                    string[] headers = { "Nombre", "Tipo ID", "ID tributaria", "País", "Tipo servicio", "Detalle",
                        "Parte relacionada", "Documento", "Fecha documento", "Monto facturado", "Fecha retención",
                        "Renta presunta", "ISR retenido", "Casilla IR-17", "Moneda", "Tasa de cambio", "TxnID", "Estado" };
                    for (int c = 0; c < headers.Length; c++)
                    {
                        ws.Cells[3, c + 1].Value = headers[c];
                        ws.Cells[3, c + 1].Style.Font.Bold = true;
                    }
                    int row = 4;
                    foreach (var r in _result.Records)
                    {
                        object[] values =
                        {
                            r.Name, r.TaxIdTypeText, r.TaxId, r.CountryCode + " " + r.CountryName, r.ServiceCode, r.DetailCode,
                            r.RelatedPartyText, r.DocumentNumber, r.DocumentDate, r.InvoicedAmount, r.RetentionDate,
                            r.PresumedIncome, r.IsrWithheld, r.Ir17Box, r.CurrencyCode, r.ExchangeRate, r.SourceTxnID, r.Status
                        };
                        for (int c = 0; c < values.Length; c++) ws.Cells[row, c + 1].Value = values[c];
                        // These 1-based column indexes match the header order: 9 and 11 are the
                        // two dates, and 10, 12 and 13 are the invoiced, presumed-income and ISR
                        // amounts. Reordering the headers means updating them.
                        ws.Cells[row, 9].Style.Numberformat.Format = "dd/mm/yyyy";
                        ws.Cells[row, 11].Style.Numberformat.Format = "dd/mm/yyyy";
                        foreach (var money in new[] { 10, 12, 13 })
                            ws.Cells[row, money].Style.Numberformat.Format = "#,##0.00";
                        row++;
                    }
                    // The totals row follows the last record directly, with its label in column 9
                    // beside the totals in columns 10 and 13.
                    ws.Cells[row, 9].Value = "Totales";
                    ws.Cells[row, 10].Value = _result.TotalInvoiced;
                    ws.Cells[row, 13].Value = _result.TotalIsr;
                    // ws.Dimension spans every filled cell, title included, and all of those
                    // columns are auto-fitted.
                    ws.Cells[ws.Dimension.Address].AutoFitColumns();
                    package.SaveAs(new System.IO.FileInfo(dlg.FileName));
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("609, Excel: " + ex);
                MessageBox.Show(ex.Message, "No se pudo exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Proveedores_Click(object sender, RoutedEventArgs e)
        {
            // Vendor changes made here take effect on the next query, because Consultar_Click
            // reloads vendors each time.
            new Proveedores609Window(_database, _qb) { Owner = this }.ShowDialog();
        }

        private void Guia_Click(object sender, RoutedEventArgs e)
        {
            // AbrirPaso is passed as the callback the guide uses to run a step for a given period.
            new GuiaIT1Window(_database, Mes, Ano, AbrirPaso, "F609") { Owner = this }.ShowDialog();
        }

        private void AbrirPaso(string actionKey, int month, int year)
        {
            // Setting the combo boxes fires Periodo_Changed once for the month and once for the
            // year, and each may prompt about unsaved data and reload. If the user refuses, that
            // selection reverts and the step below runs on the period still selected.
            if (month != Mes || year != Ano)
            {
                cmbMes.SelectedItem = month;
                cmbAno.SelectedItem = year;
            }
            // Unknown keys do nothing. The handlers ignore their arguments, so null is passed.
            // Consultar_Click is async void, so this call returns at its first await.
            switch (actionKey)
            {
                case "VENDORS": Proveedores_Click(this, null); break;
                case "QUERY": Consultar_Click(this, null); break;
                case "TXT": Txt_Click(this, null); break;
                case "COMPANY": new CompanySettingsWindow(_database) { Owner = this }.ShowDialog(); break;
            }
        }
    }
}
