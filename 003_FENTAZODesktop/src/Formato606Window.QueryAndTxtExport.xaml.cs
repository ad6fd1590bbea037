/*
 * Runs the Formato 606 purchase query for one month and exports the resulting rows to several
 * formats. QueryCompras clears caches, fetches bills from QuickBooks on a worker thread, then
 * passes the same list through a fixed sequence of calculation steps before copying it into
 * comprasList and refreshing the grid. comprasList is the shared state: the summary, Excel,
 * grid-style Excel and DGII TXT handlers read it and stop with a message when it is empty, and the
 * clear handler empties it. The TXT export resolves the period and an RNC, then writes a header
 * line followed by one pipe-delimited line per purchase.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FENTAZO_Desktop.Fiscal;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Lógica de interacción para Formato606Window.xaml
    /// </summary>
    public partial class Formato606Window : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Each step from payments onward changes the bills in the same list, so the call order
        /// matters: payments come before ITBIS retained, and the total invoiced comes after
        /// retained ITBIS, legal tip, ISC and other taxes because it is recalculated from them.
        /// selectedMonth and selectedYear are used only in the status text. On any uncaught error
        /// the outer catch hides the progress bar, shows the message in the status and rethrows, so
        /// the caller must handle the exception.
        /// </summary>
        private async System.Threading.Tasks.Task QueryCompras(DateTime fromDate, DateTime toDate, int selectedMonth, int selectedYear)
        {
            // The QuickBooks request and character counters are read before the run so that only
            // this query's traffic appears in the final summary; with no qbManager both start at
            // 0.
            var queryStopwatch = Stopwatch.StartNew();
            var qbRequestsBefore = qbManager?.TotalRequestsProcessed ?? 0;
            var qbCharsBefore = qbManager?.TotalResponseCharsProcessed ?? 0;

            try
            {
                FileLogger.Separator("FLUJO FORMATO 606");
                FileLogger.Info($"Iniciando consulta de compras para {fromDate:yyyy-MM-dd}..{toDate:yyyy-MM-dd}");
                FileLogger.Info("Consulta en modo fresco: limpiando cachés para consultar siempre a QuickBooks");
                // The caches are cleared on every run so each query goes back to QuickBooks. The
                // vendor account cache timestamp is reset along with its contents.
                billQuery?.ClearQueryCaches();
                billPaymentQuery?.ClearQueryCache();
                _vendorAccountsCache.Clear();
                _vendorAccountsCacheAt = DateTime.MinValue;
                // Mostrar barra de progreso mejorada
                progressBorder.Visibility = Visibility.Visible;
                progressBar.Value = 0;
                txtProgress.Text = "Iniciando consulta de compras...";
                txtPercentage.Text = "0%";
                txtStatus.Text = $"🔍 Consultando compras y gastos para {GetMonthName(selectedMonth)} {selectedYear}...";

                // 2. Consultar SOLO LOS BILLS (compras y gastos), en comprasList
                System.Diagnostics.Debug.WriteLine("=== CONSULTANDO BILLS ===");
                // Task.Run moves the query off the UI thread. The await resumes on the UI context,
                // so the following lines can update controls.
                List<QBBillQuery.BillInfo> bills = await System.Threading.Tasks.Task.Run(() => billQuery.QueryBillsByDateRange(fromDate, toDate));
                System.Diagnostics.Debug.WriteLine($"=== BILLS CONSULTADOS: {bills.Count} ===");
                FileLogger.Info($"Paso 1/10: BillQuery completado. Bills recibidos: {bills.Count}");
                // The bills are passed by ref, so the exclusion step can replace the list. The
                // returned note is kept in a field and added to the status and the success message
                // only when it is not empty.
                _ultimaExclusionProveedores = AplicarExclusionProveedores(ref bills);

                // Actualizar progreso
                UpdateProgress(10, "Consultando bills de QuickBooks... ☕ Es un buen momento para un café");
                // Each short delay yields to the dispatcher so the progress bar and text can
                // render before the next step starts.
                await System.Threading.Tasks.Task.Delay(100);
                
                // 3. CONSULTAR PAGOS DE BILLS ANTES DE CALCULAR ITBIS RETENIDO
                System.Diagnostics.Debug.WriteLine("=== INICIANDO CONSULTA DE PAGOS ===");
                System.Diagnostics.Debug.WriteLine($"Total bills consultados: {bills.Count}");
                try
                {
                    // A failure here is logged and shown to the user as a warning. The remaining
                    // steps then run with whatever payment data the bills already carry, so
                    // retention and payment dates may be incomplete.
                    await ConsultarPagosYBills(bills, fromDate, toDate);
                    System.Diagnostics.Debug.WriteLine("=== CONSULTA DE PAGOS COMPLETADA ===");
                    FileLogger.Info("Paso 2/10: consulta de pagos de bills completada");
                    UpdateProgress(25, "Consultando pagos de bills... 🍵 Relájate, estamos trabajando para ti");
                    await System.Threading.Tasks.Task.Delay(100);
                }
                catch (Exception paymentEx)
                {
                    System.Diagnostics.Debug.WriteLine($"❌ ERROR EN CONSULTA DE PAGOS: {paymentEx.Message}");
                    System.Diagnostics.Debug.WriteLine($"Stack trace: {paymentEx.StackTrace}");
                    FileLogger.Warning($"Error en consulta de pagos de bills: {paymentEx.Message}");
                    MessageBox.Show($"No se pudieron consultar los pagos de los bills: {paymentEx.Message}\n\n" +
                                    "La consulta continuará, pero el ITBIS retenido y las fechas de pago pueden estar incompletos.",
                                    "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Continuar sin pagos si hay error
                }

                await CargarConfiguracionCuentas(bills);
                FileLogger.Info("Paso 3/10: configuración de cuentas cargada");

                // Actualizar progreso después de cargar configuración
                UpdateProgress(35, "Cargando configuración de cuentas...");
                await System.Threading.Tasks.Task.Delay(100);

                await CalcularITBISInvoiced(bills);
                FileLogger.Info("Paso 4/10: ITBIS Facturado calculado");

                // Actualizar progreso después de ITBIS Facturado
                UpdateProgress(45, "Calculando ITBIS Facturado... ⏳ Tomará unos momentos");
                await System.Threading.Tasks.Task.Delay(100);

                await AplicarReglaItbisProporcionalParaBienes(bills);
                FileLogger.Info("Paso 4.1/10: regla ITBIS proporcional para bienes aplicada");

                await CalcularMontosBienesServicios(bills);
                FileLogger.Info("Paso 5/10: montos de bienes/servicios calculados");

                // Actualizar progreso después de montos bienes/servicios
                UpdateProgress(55, "Calculando montos de bienes y servicios...");
                await System.Threading.Tasks.Task.Delay(100);

                // NUEVO ORDEN: Calcular ITBIS Retenido ANTES del Total Facturado
                await CalcularITBISRetenido(bills);
                FileLogger.Info("Paso 7/10: ITBIS retenido calculado");

                // Actualizar progreso después de ITBIS retenido
                UpdateProgress(65, "Calculando ITBIS Retenido... 🎯 Ya vamos por la mitad");
                await System.Threading.Tasks.Task.Delay(100);

                await CalcularITBISCosto(bills);
                RecalcularITBISAdvance(bills);
                FileLogger.Info("Paso 8/10: ITBIS llevado al costo calculado");

                // Actualizar progreso después de ITBIS costo
                UpdateProgress(70, "Calculando ITBIS Llevado al Costo...");
                await System.Threading.Tasks.Task.Delay(100);

                await CalcularRetencionesISR(bills);
                FileLogger.Info("Paso 9/10: retenciones ISR calculadas");

                // Actualizar progreso después de retenciones ISR
                UpdateProgress(75, "Calculando retenciones ISR...");
                await System.Threading.Tasks.Task.Delay(100);

                // Runs after ITBIS retained and ISR retentions. Its result feeds the log line
                // here, the note in the status text and the guide dialog shown at the end.
                var paymentDateAdjustments = AplicarReglasFechaPagoConRetencion(bills);
                if (paymentDateAdjustments.HasAdjustments)
                {
                    FileLogger.Info("Reglas fecha de pago 606: " + paymentDateAdjustments.Items.Count +
                        " ajuste(s) (sin fecha=" + paymentDateAdjustments.MissingPaymentDateCount +
                        ", anticipo=" + paymentDateAdjustments.PaymentBeforeDocumentCount + ")");
                }

                // Legal tip, ISC and other taxes are computed here, before the total invoiced
                // below, which includes them.
                await CalcularPropinaLegal(bills);

                // Actualizar progreso después de propina legal
                UpdateProgress(80, "Calculando Propina Legal...");
                await System.Threading.Tasks.Task.Delay(100);

                await CalcularISC(bills);

                // Actualizar progreso después de ISC
                UpdateProgress(85, "Calculando ISC... 🚀 Casi terminamos");
                await System.Threading.Tasks.Task.Delay(100);

                await CalcularOtrosImpuestos(bills);

                // Actualizar progreso después de otros impuestos
                UpdateProgress(90, "Calculando Otros Impuestos...");
                await System.Threading.Tasks.Task.Delay(100);

                // NUEVO ORDEN: Calcular TOTAL ITBIS Facturado DESPUÉS del ITBIS Retenido, Propina Legal, ISC y Otros Impuestos
                await CalcularTotalFacturado(bills);
                FileLogger.Info("Paso 6/10: total facturado recalculado con ITBIS/ISC/Otros/Propina");

                // Actualizar progreso después de total facturado
                UpdateProgress(92, "Recalculando total facturado...");
                await System.Threading.Tasks.Task.Delay(100);

                // 4.5. ENRIQUECER BILLS CON DATOS ESPECÍFICOS DE CADA VENDOR
                await EnriquecerBillsConVendorData(bills);
                FileLogger.Info("Paso 10/10: enriquecimiento de vendors completado");

                // Actualizar progreso durante enriquecimiento de vendors
                UpdateProgress(95, "Enriqueciendo con datos de vendors... 🏁 Últimos detalles");
                await System.Threading.Tasks.Task.Delay(100);

                // The existing list is refilled instead of replaced, so any code holding a
                // reference to comprasList sees the new rows. The grid and the payment combo are
                // refreshed after the list changes.
                comprasList.Clear();
                comprasList.AddRange(bills);
                RefreshComprasGridView();
                // Actualizar ComboBox de pagos después de la consulta de compras
                ConfigurarComboBoxes();

                // Completar progreso
                UpdateProgress(100, "Consulta completada");
                await System.Threading.Tasks.Task.Delay(200);

                // Ocultar barra de progreso
                progressBorder.Visibility = Visibility.Collapsed;

                queryStopwatch.Stop();
                // If qbManager is null, the "after" values fall back to the "before" values, so
                // the deltas are 0. Math.Max keeps a delta from going negative. For example, 2048
                // characters show as "2.0 KB" and 800 show as "800 bytes".
                var qbRequestsAfter = qbManager?.TotalRequestsProcessed ?? qbRequestsBefore;
                var qbCharsAfter = qbManager?.TotalResponseCharsProcessed ?? qbCharsBefore;
                var qbRequestsDelta = Math.Max(0, qbRequestsAfter - qbRequestsBefore);
                var qbCharsDelta = Math.Max(0, qbCharsAfter - qbCharsBefore);
                var qbCharsHuman = qbCharsDelta >= 1024
                    ? $"{qbCharsDelta / 1024.0:0.0} KB"
                    : $"{qbCharsDelta} bytes";
                var perfSummary = $"Resumen rendimiento: {queryStopwatch.ElapsedMilliseconds} ms | Solicitudes QB: +{qbRequestsDelta} | Datos qbXML: {qbCharsHuman} | Compras: {comprasList.Count}";

                var exclusionNota = string.IsNullOrEmpty(_ultimaExclusionProveedores)
                    ? string.Empty
                    : $"\n{_ultimaExclusionProveedores}";
                // The null check is redundant with the earlier use of HasAdjustments, but it keeps
                // this note empty when there were no adjustments.
                var paymentDateNota = paymentDateAdjustments != null && paymentDateAdjustments.HasAdjustments
                    ? "\nFecha de pago ajustada en " + paymentDateAdjustments.Items.Count +
                      " factura(s) con retención (editable en el grid)."
                    : string.Empty;
                txtStatus.Text = $"✅ Consulta completada. Se encontraron {comprasList.Count} compras/gastos.{exclusionNota}{paymentDateNota}\n{perfSummary}";
                FileLogger.Info(perfSummary);
                FileLogger.Info($"Flujo Formato 606 completado. Compras finales: {comprasList.Count}. Métricas QB: requests={qbManager.TotalRequestsProcessed}, chars={qbManager.TotalResponseCharsProcessed}");

                MessageBox.Show($"Consulta completada exitosamente.\nSe encontraron {comprasList.Count} compras/gastos en el período seleccionado.{exclusionNota}",
                               "Consulta Exitosa", MessageBoxButton.OK, MessageBoxImage.Information);

                // The payment-date guide opens only after the user closes the success message.
                if (paymentDateAdjustments != null && paymentDateAdjustments.HasAdjustments)
                {
                    MostrarGuiaAjustesFechaPago(paymentDateAdjustments);
                }
            }
            catch (Exception ex)
            {
                queryStopwatch.Stop();
                progressBorder.Visibility = Visibility.Collapsed;
                txtStatus.Text = $"Error consultando compras: {ex.Message}";
                throw;
            }
        }

        #region Event Handlers

        /// <summary>
        /// The summary period always comes from the month and year combo boxes. toDate is the last
        /// day of that month: February 2024 gives 2024-02-01 to 2024-02-29. A null SelectedValue
        /// makes the int cast throw, which the catch below reports.
        /// </summary>
        private void btnResumen606_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (comprasList == null || !comprasList.Any())
                {
                    MessageBox.Show("No hay datos para generar el resumen. Primero debes consultar compras.",
                        "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var month = (int)cmbMes.SelectedValue;
                var year = (int)cmbAno.SelectedValue;
                var fromDate = new DateTime(year, month, 1);
                var toDate = fromDate.AddMonths(1).AddDays(-1);

                // The summary window gets the same comprasList instance and opens modally with
                // this window as its owner.
                var resumenWindow = new Resumen606Window(comprasList, fromDate, toDate, null);
                resumenWindow.Owner = this;
                resumenWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error abriendo resumen 606: {ex.Message}";
                MessageBox.Show($"Error abriendo resumen 606: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The configuration window needs a connected QuickBooks manager, so without one
                // the user is only warned.
                if (qbManager == null || !qbManager.IsConnected)
                {
                    MessageBox.Show("No hay conexión activa con QuickBooks. Conecte desde la ventana principal primero.",
                        "Conexión Requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var configWindow = new Formato606ConfigWindow(qbManager);
                configWindow.Owner = this;
                configWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error abriendo configuración: {ex.Message}";
                MessageBox.Show($"Error abriendo configuración: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the window to its start state: it empties the data, clears the search text, sets
        /// the period to the current month and disables the three export buttons.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                comprasList.Clear();
                txtBuscarCompras.Text = string.Empty;
                RefreshComprasGridView();
                // Actualizar ComboBox de pagos después de limpiar
                ConfigurarComboBoxes();
                
                cmbMes.SelectedValue = DateTime.Today.Month;
                cmbAno.SelectedValue = DateTime.Today.Year;
                txtStatus.Text = "🚀 ¡Hola! Estoy listo para ayudarte a consultar compras y gastos para el Formato 606. Selecciona un mes y año, luego haz clic en 'Consultar Compras' para comenzar.";
                btnExportExcel.IsEnabled = false;
                btnExportComoGrid.IsEnabled = false;
                btnExportTxtDgii.IsEnabled = false;
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Error limpiando datos: {ex.Message}";
            }
        }

        /// <summary>
        /// The checks run in this order: the user's confirmation, data present, period, RNC, then
        /// the save dialog. Cancelling any prompt returns without writing a file, and any exception
        /// is shown in a message box.
        /// </summary>
        private void btnExportTxtDgii_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var precheckResult = MessageBox.Show(
                    "Antes de exportar, confirme que revisará y verificará todos los datos del Formato 606.\n\n" +
                    "La información generada debe ser validada por usted antes de ser enviada a la DGII.\n\n" +
                    "¿Desea continuar con la exportación?",
                    "Aviso importante",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (precheckResult != MessageBoxResult.Yes)
                {
                    txtStatus.Text = "⚠ Exportación TXT cancelada por el usuario para revisar datos.";
                    return;
                }

                if (comprasList == null || !comprasList.Any())
                {
                    MessageBox.Show("No hay datos para exportar. Primero debes consultar compras.",
                        "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (!TryGetPeriodo606(out var month, out var year))
                {
                    MessageBox.Show("No se pudo determinar el período (mes/año) para exportar.",
                        "Período inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!TryResolveRncForTxtExport(out var rnc))
                {
                    // El usuario canceló el ingreso del RNC en el prompt
                    return;
                }

                // The period is year plus a zero-padded month. For example, RNC 123456789, 2024
                // and month 3 give the suggested name DGII_F_606_123456789_202403.TXT.
                var fileName = $"{year}{month:D2}";
                var dialog = new System.Windows.Forms.SaveFileDialog
                {
                    Title = "Exportar TXT 606 (DGII)",
                    Filter = "Archivo de texto (*.TXT)|*.TXT|Todos los archivos (*.*)|*.*",
                    FileName = $"DGII_F_606_{rnc}_{fileName}.TXT"
                };

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                ExportToDgiiTxt(dialog.FileName, rnc, year, month);
                txtStatus.Text = $"✅ TXT 606 exportado: {Path.GetFileName(dialog.FileName)}";
                MessageBox.Show("Exportación TXT completada.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exportando TXT 606: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Picks the period from three sources in order: PeriodoActualMes and PeriodoActualAno,
        /// then the combo boxes, then today's date. If the month or year is still out of range,
        /// both are replaced with today's month and year, not just the bad one. A failed
        /// int.TryParse sets the value to 0, which leads to that fallback. For example, a saved
        /// month of 0 with combo values "3" and "2024" gives 3/2024.
        /// </summary>
        private bool TryGetPeriodo606(out int month, out int year)
        {
            month = PeriodoActualMes > 0 ? PeriodoActualMes : 0;
            year = PeriodoActualAno > 0 ? PeriodoActualAno : 0;

            if ((month <= 0 || month > 12) && cmbMes?.SelectedValue != null)
            {
                int.TryParse(cmbMes.SelectedValue.ToString(), out month);
            }

            if (year <= 0 && cmbAno?.SelectedValue != null)
            {
                int.TryParse(cmbAno.SelectedValue.ToString(), out year);
            }

            // After this fallback both values are in range, so the check in the return statement
            // passes.
            if (month <= 0 || month > 12 || year <= 0)
            {
                month = DateTime.Now.Month;
                year = DateTime.Now.Year;
            }

            return month >= 1 && month <= 12 && year > 0;
        }

        /// <summary>
        /// The profile RNC is stripped to digits before it is checked. For example, "1-23-45678-9"
        /// becomes "123456789", which has 9 digits, so it is used without a prompt. Otherwise the
        /// prompt opens prefilled with whatever digits were found, and a false result means the
        /// user cancelled.
        /// </summary>
        private bool TryResolveRncForTxtExport(out string rnc)
        {
            rnc = string.Empty;
            var companyRnc = SoloDigitosRnc(GetCompanyRncFromProfile());

            if (IsValidDgiiRnc(companyRnc))
            {
                rnc = companyRnc;
                return true;
            }

            return TryPromptRncForTxtExport(companyRnc, out rnc);
        }

        /// <summary>
        /// Uses the window's database manager when it has one and asks the helper otherwise. Any
        /// exception is logged and turned into an empty string, which leads the caller to the RNC
        /// prompt.
        /// </summary>
        private string GetCompanyRncFromProfile()
        {
            try
            {
                var dbManager = databaseManager ?? DatabaseAccessHelper.GetDatabaseManager();
                return dbManager?.GetCompanySetting("Company_RNC", string.Empty) ?? string.Empty;
            }
            catch (Exception ex)
            {
                FileLogger.Warning($"No se pudo leer Company_RNC para exportar el TXT 606: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a small modal dialog in code. confirmed and capturedRnc are set only by the OK
        /// handler, so closing the window any other way returns false with an empty RNC.
        /// </summary>
        private bool TryPromptRncForTxtExport(string suggestedRnc, out string rnc)
        {
            rnc = string.Empty;

            var inputWindow = new Window
            {
                Title = "Exportar TXT 606",
                Width = 420,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = "No hay un RNC válido en el perfil de la empresa. Ingrese el RNC o cédula para el TXT (solo dígitos, 9 u 11):",
                TextWrapping = TextWrapping.Wrap
            });

            // MaxLength 15 leaves room for dashes or spaces. The text is stripped to digits when
            // the user accepts.
            var txtRnc = new TextBox
            {
                Margin = new Thickness(0, 10, 0, 0),
                MaxLength = 15,
                Text = suggestedRnc ?? string.Empty
            };
            panel.Children.Add(txtRnc);

            var confirmed = false;
            string capturedRnc = string.Empty;
            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var btnOk = new Button { Content = "Aceptar", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            var btnCancel = new Button { Content = "Cancelar", IsCancel = true, MinWidth = 90 };
            // The typed text is normalized and written back into the box before validation, so the
            // user sees what will be used. An invalid value keeps the window open, with focus on
            // the text so it can be corrected.
            btnOk.Click += (_, __) =>
            {
                var normalized = SoloDigitosRnc(txtRnc.Text);
                txtRnc.Text = normalized;
                if (!IsValidDgiiRnc(normalized))
                {
                    MessageBox.Show(
                        "RNC inválido. Debe contener solo dígitos y tener longitud 9 u 11.",
                        "RNC inválido",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    txtRnc.Focus();
                    txtRnc.SelectAll();
                    return;
                }

                capturedRnc = normalized;
                confirmed = true;
                inputWindow.Close();
            };
            btnCancel.Click += (_, __) => inputWindow.Close();

            buttonsPanel.Children.Add(btnOk);
            buttonsPanel.Children.Add(btnCancel);
            panel.Children.Add(buttonsPanel);
            inputWindow.Content = panel;
            // Focus and selection are set on Loaded because the text box cannot take focus before
            // the window is shown.
            inputWindow.Loaded += (_, __) =>
            {
                txtRnc.Focus();
                txtRnc.SelectAll();
            };

            inputWindow.ShowDialog();
            if (confirmed)
            {
                rnc = capturedRnc;
            }

            return confirmed;
        }

        /// <summary>
        /// Keeps only the ASCII digits 0 to 9 and drops everything else. For example,
        /// "001-1234567-8" becomes "00112345678", which has 11 digits. Null or empty input returns
        /// an empty string.
        /// </summary>
        private static string SoloDigitosRnc(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (ch >= '0' && ch <= '9')
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Accepts a value of exactly 9 or 11 digits after trimming. char.IsDigit also accepts
        /// non-ASCII digits, but callers pass text already stripped by SoloDigitosRnc.
        /// </summary>
        private static bool IsValidDgiiRnc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.Trim();
            return (trimmed.Length == 9 || trimmed.Length == 11) &&
                trimmed.All(char.IsDigit);
        }

        /// <summary>
        /// The header is "606|RNC|yyyyMM|count", where the count is comprasList.Count, so it
        /// matches the number of detail lines. Each detail line has 23 fields in a fixed order that
        /// forms the file layout, so reordering the array changes what each column means.
        /// File.WriteAllLines overwrites an existing file, and UTF8Encoding(true) writes a byte
        /// order mark.
        /// </summary>
        private void ExportToDgiiTxt(string filePath, string rnc, int year, int month)
        {
            var period = $"{year}{month:D2}";
            var lines = new List<string>((comprasList?.Count ?? 0) + 1)
            {
                $"606|{rnc}|{period}|{comprasList.Count}"
            };

            foreach (var item in comprasList)
            {
                var columns = new[]
                {
                    SanitizeTxtField(item.VendorTaxID),
                    SanitizeTxtField(item.VendorTaxIDType),
                    FormatTipoBienesServiciosCodigo(item.TipoBienesServicios),
                    SanitizeTxtField(item.RefNumber),
                    SanitizeTxtField(item.ModifiedNCF),
                    FormatDgiiDate(item.DocumentDate),
                    FormatDgiiOptionalDate(item.PaymentDate),
                    FormatDgiiAmount(item.ServicesAmount),
                    FormatDgiiAmount(item.GoodsAmount),
                    FormatDgiiAmount(item.TotalInvoicedAmount),
                    FormatDgiiAmount(item.ITBISInvoiced),
                    FormatDgiiAmount(item.ITBISRetained),
                    FormatDgiiAmount(item.ITBISProportional),
                    FormatDgiiAmount(item.ITBISCost),
                    FormatDgiiAmount(item.ITBISAdvance),
                    FormatDgiiAmount(item.ITBISReceived),
                    FormatDgiiIsrRetentionType(item.ISRRetentionType),
                    FormatDgiiAmount(item.ISRRetentionAmount),
                    FormatDgiiAmount(item.ISRRetentionAdditionalAmount),
                    FormatDgiiAmount(item.ISCAmount),
                    FormatDgiiAmount(item.OtrosImpuestosAmount),
                    FormatDgiiAmount(item.LegalTipAmount),
                    FormatPaymentMethodCodigo(PaymentMethod606Catalog.NormalizeOrDefault(
                        item.PaymentMethod,
                        "04 - COMPRA A CREDITO"))
                };

                lines.Add(string.Join("|", columns));
            }

            File.WriteAllLines(filePath, lines, new UTF8Encoding(true));
        }

        /// <summary>
        /// Removes every "|" so a value cannot split into extra columns. For example, " B01|23 "
        /// becomes "B0123". Null or whitespace becomes an empty field.
        /// </summary>
        private static string SanitizeTxtField(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim().Replace("|", string.Empty);
        }

        /// <summary>
        /// default(DateTime) equals DateTime.MinValue, so an unset date becomes an empty column.
        /// Any other date is written as yyyyMMdd, for example 5 March 2024 becomes "20240305".
        /// </summary>
        private static string FormatDgiiDate(DateTime date)
        {
            if (date == default || date == DateTime.MinValue)
            {
                return string.Empty;
            }

            return date.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Same rule as FormatDgiiDate, used for the payment date, which may be unset.
        /// </summary>
        private static string FormatDgiiOptionalDate(DateTime date)
        {
            if (date == default || date == DateTime.MinValue)
            {
                return string.Empty;
            }

            return date.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Amount formatting is delegated to Formato606ExportFormat so it is defined in one place.
        /// </summary>
        private static string FormatDgiiAmount(decimal value)
        {
            return Formato606ExportFormat.DgiiAmount(value);
        }

        /// <summary>
        /// The retention type is first mapped to its code, then sanitized so the code cannot
        /// contain a column separator.
        /// </summary>
        private static string FormatDgiiIsrRetentionType(string isrRetentionType)
        {
            return SanitizeTxtField(Formato606ExportFormat.IsrRetentionTypeCode(isrRetentionType));
        }

        /// <summary>
        /// Writes only the leading two-character code when both characters are digits. For example,
        /// "09 - COMPRAS..." becomes "09". Text that does not start with two digits is written
        /// whole after sanitizing, and a single character is kept as is.
        /// </summary>
        private static string FormatTipoBienesServiciosCodigo(string tipoBienesServicios)
        {
            var value = SanitizeTxtField(tipoBienesServicios);
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var code = value.Length >= 2 ? value.Substring(0, 2) : value;
            return code.All(char.IsDigit) ? code : value;
        }

        /// <summary>
        /// Same code extraction as for the goods and services type. For example, "04 - COMPRA A
        /// CREDITO" becomes "04".
        /// </summary>
        private static string FormatPaymentMethodCodigo(string paymentMethod)
        {
            var value = SanitizeTxtField(paymentMethod);
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var code = value.Length >= 2 ? value.Substring(0, 2) : value;
            return code.All(char.IsDigit) ? code : value;
        }

        /// <summary>
        /// The suggested name has no extension, so the save dialog adds the one from the chosen
        /// filter. Only a .csv extension goes to the CSV export; any other extension goes to the
        /// Excel export.
        /// </summary>
        private void btnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (comprasList == null || !comprasList.Any())
                {
                    MessageBox.Show("No hay datos para exportar. Primero debes consultar compras.",
                        "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var saveDialog = new System.Windows.Forms.SaveFileDialog
                {
                    Title = "Exportar 606 a Excel",
                    Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
                    FileName = $"Formato606_{DateTime.Now:yyyyMMdd_HHmmss}"
                };

                var result = saveDialog.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                var filePath = saveDialog.FileName;
                var extension = Path.GetExtension(filePath).ToLowerInvariant();

                // Exportar directamente
                if (extension == ".csv")
                {
                    ExportToCsv(filePath);
                }
                else
                {
                    ExportToExcel(filePath);
                }

                MessageBox.Show(BuildExportSuccessMessage(), "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exportando: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Offers only .xlsx and writes through the grid-layout Excel export, then shows the same
        /// success message as the other Excel export.
        /// </summary>
        private void btnExportComoGrid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (comprasList == null || !comprasList.Any())
                {
                    MessageBox.Show("No hay datos para exportar. Primero debes consultar compras.",
                        "Sin datos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var saveDialog = new System.Windows.Forms.SaveFileDialog
                {
                    Title = "Exportar Formato Excel 606",
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = $"Formato606_Excel_{DateTime.Now:yyyyMMdd_HHmmss}"
                };

                if (saveDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                ExportToExcelComoGrid(saveDialog.FileName);
                MessageBox.Show(BuildExportSuccessMessage(), "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error exportando: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
