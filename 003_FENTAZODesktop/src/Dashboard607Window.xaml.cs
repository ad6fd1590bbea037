/*
 * Shows a window with sales totals, ITBIS, document counts and breakdowns for the saved Formato
 * 607 of one month or one whole year, compared with an earlier period. A period change, the
 * Consultar button or a saved-607 notification all lead to LoadDashboardData. It reads the
 * database on a worker thread through CargarDatos, then draws the result on the UI thread with
 * Render and its chart helpers. A request counter throws away results from loads that a newer
 * request has overtaken. An active-operation count, together with the closed flag, holds back
 * disposal of the database manager until background work has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Dashboard del Formato 607 (ventas) del cliente activo: monto facturado, ITBIS,
    /// documentos y resúmenes por tipo de comprobante, forma de pago y tipo de ingreso.
    /// </summary>
    public partial class Dashboard607Window : Window
    {
        /// <summary>
        /// Stays null when the multi-tenant database is unavailable; every load path checks for
        /// null and returns, and both action buttons are disabled.
        /// </summary>
        private DatabaseManager dbManager;
        /// <summary>
        /// Month index from cmbMes, where 0 selects the whole-year view and 1–12 select a single
        /// month.
        /// </summary>
        private int mesActual;
        private int anoActual;
        private bool esVistaAnual;
        /// <summary>
        /// Generation number of the latest load request; a load keeps its result only if this still
        /// matches the number it took when it started.
        /// </summary>
        private int solicitudCarga;
        /// <summary>
        /// Background loads and regenerations still using the database. Once the window has
        /// closed, the database manager is released when this count reaches zero.
        /// </summary>
        private int operacionesActivas;
        /// <summary>
        /// Set once in OnClosed; after that, new loads return at once and the last finishing
        /// operation disposes the database manager.
        /// </summary>
        private bool cerrada;

        /// <summary>
        /// Must be called after every decrement of operacionesActivas and again on close, so that
        /// whichever of the two happens last performs the disposal.
        /// </summary>
        private void LiberarSiCerrada()
        {
            if (cerrada && operacionesActivas == 0) dbManager?.Dispose();
        }

        /// <summary>
        /// Aggregate over one or more saved periods; both derived ratios return 0 instead of
        /// dividing by zero.
        /// </summary>
        private class Totales607
        {
            public int Documentos;
            public decimal VentasLocal;
            public decimal ItbisLocal;
            public decimal Ticket => Documentos > 0 ? VentasLocal / Documentos : 0m;
            /// <summary>
            /// Example: ItbisLocal 18,000 over VentasLocal 100,000 gives 0.18, shown as 18.0% with
            /// the P1 format. Zero or negative net sales give 0.
            /// </summary>
            public decimal TasaEfectiva => VentasLocal > 0 ? ItbisLocal / VentasLocal : 0m;
        }

        /// <summary>
        /// Everything the worker thread gathers for one render, so Render itself never touches the
        /// database.
        /// </summary>
        private class Datos607
        {
            public List<Formato607Periodo> Periodos = new List<Formato607Periodo>();
            public Formato607Resumenes Resumenes = new Formato607Resumenes();
            public decimal TasaCambioPromedio;
        }

        public Dashboard607Window()
        {
            InitializeComponent();
            InitializeDashboard();
        }

        private void InitializeDashboard()
        {
            // The inner catch handles only InvalidOperationException from obtaining the manager
            // and turns it into the disconnected state. Any other failure reaches the outer
            // message box.
            try
            {
                try
                {
                    dbManager = DatabaseAccessHelper.GetDatabaseManager();
                }
                catch (InvalidOperationException ex)
                {
                    System.Diagnostics.Debug.WriteLine($"⚠ Dashboard607Window: Sistema multi-tenant no disponible: {ex.Message}");
                    dbManager = null;
                }

                // anoActual must be set before CargarAnosDisponibles, which selects that year in
                // the combo box.
                anoActual = DateTime.Now.Year;
                CargarAnosDisponibles();
                mesActual = DateTime.Now.Month;
                // The month number doubles as the index, because index 0 is the whole-year entry.
                cmbMes.SelectedIndex = mesActual;

                if (dbManager == null)
                {
                    txtInfoPeriodo.Text = "Conecte QuickBooks desde la ventana principal para ver el dashboard.";
                    btnConsultar.IsEnabled = false;
                    btnRegenerarDGII.IsEnabled = false;
                    return;
                }

                // Handlers are attached only once the window has loaded, so the initial selections
                // made above do not start loads. The first load then runs explicitly.
                Loaded += async (s, e) =>
                {
                    cmbMes.SelectionChanged += async (_, __) => await LoadDashboardData();
                    cmbAno.SelectionChanged += async (_, __) => await LoadDashboardData();
                    // A static event; the subscription is removed in OnClosed.
                    FiscalDataEvents.Formato607Saved += OnFormato607Saved;
                    await LoadDashboardData();
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error inicializando dashboard: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CargarAnosDisponibles()
        {
            cmbAno.Items.Clear();
            // Years run from 2020 through next year, so a new year's data can be chosen before it
            // starts.
            for (int ano = 2020; ano <= DateTime.Now.Year + 1; ano++)
                cmbAno.Items.Add(ano.ToString());
            cmbAno.SelectedItem = anoActual.ToString();
        }

        private async void btnConsultar_Click(object sender, RoutedEventArgs e)
        {
            await LoadDashboardData();
        }

        /// <summary>
        /// The month argument is ignored. A save reloads the view when its year is the one shown or
        /// the previous one, which feeds the comparison, or when it is 0. InvokeAsync runs the
        /// check on the window's thread whatever thread raised the event.
        /// </summary>
        private void OnFormato607Saved(int mes, int ano)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                // Sólo recarga si el período afectado está a la vista
                if (ano == 0 || ano == anoActual || ano == anoActual - 1)
                    await LoadDashboardData();
            });
        }

        private async Task LoadDashboardData()
        {
            if (dbManager == null || cerrada) return;

            // Counts this load as active work even if it later turns out to be stale, so the
            // manager is not disposed while CargarDatos still uses it.
            int solicitud = ++solicitudCarga;
            operacionesActivas++;
            try
            {
                mesActual = cmbMes.SelectedIndex < 0 ? 0 : cmbMes.SelectedIndex;
                // Falls back to the current year when nothing is selected.
                anoActual = int.Parse(cmbAno.SelectedItem?.ToString() ?? DateTime.Now.Year.ToString());
                esVistaAnual = mesActual == 0;

                txtInfoPeriodo.Text = DashboardChartHelper.NombrePeriodo(mesActual, anoActual);
                txtEstadoCarga.Text = "· Cargando...";
                btnConsultar.IsEnabled = false;

                // Copies the period into locals so the worker thread uses the values of this
                // request, not fields a later request may overwrite.
                int mes = mesActual, ano = anoActual;
                Datos607 datos = await Task.Run(() => CargarDatos(mes, ano));
                // A later request or OnClosed has raised the counter. Dropping this result keeps a
                // slow older load from overwriting a newer view.
                if (solicitud != solicitudCarga) return; // llegó un cambio de período más reciente

                Render(datos);
                txtEstadoCarga.Text = $"· Actualizado {DateTime.Now:HH:mm}";
            }
            catch (Exception ex)
            {
                // Errors from stale requests are suppressed for the same reason.
                if (solicitud != solicitudCarga) return;
                txtEstadoCarga.Text = "· Error: " + ex.Message;
                MessageBox.Show($"Error cargando datos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs for stale requests too. The decrement and release are therefore always
                // paired with the increment above.
                btnConsultar.IsEnabled = true;
                operacionesActivas--;
                LiberarSiCerrada();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It uses only dbManager and its arguments and touches no
        /// controls. Metrics ask for the whole year when mes is 0.
        /// </summary>
        private Datos607 CargarDatos(int mes, int ano)
        {
            var datos = new Datos607
            {
                Periodos = dbManager.GetFormato607Periodos() ?? new List<Formato607Periodo>(),
                TasaCambioPromedio = dbManager.GetFormato607Metricas(mes, ano, mes == 0)?.TasaCambioPromedio ?? 0m
            };

            if (mes != 0)
            {
                datos.Resumenes = dbManager.GetFormato607Resumenes(mes, ano) ?? new Formato607Resumenes();
            }
            else
            {
                // Year view: the months to combine come from the saved period list, deduplicated,
                // and each month's summaries are fetched separately. Months returning null are
                // skipped.
                var meses = datos.Periodos.Where(p => p.Ano == ano).Select(p => p.Mes).Distinct().ToList();
                var resumenes = meses.Select(m => dbManager.GetFormato607Resumenes(m, ano))
                                     .Where(r => r != null).ToList();
                // Rows sharing a key are combined by adding counts and amounts. The description
                // comes from the first row, a.
                datos.Resumenes.TipoComprobante = DashboardChartHelper.Merge(
                    resumenes.SelectMany(r => r.TipoComprobante),
                    x => x.Tipo,
                    (a, b) => new ResumenTipoComprobante { Tipo = a.Tipo, Descripcion = a.Descripcion, Cantidad = a.Cantidad + b.Cantidad, MontoTotal = a.MontoTotal + b.MontoTotal, MontoLocal = a.MontoLocal + b.MontoLocal });
                datos.Resumenes.TipoPago = DashboardChartHelper.Merge(
                    resumenes.SelectMany(r => r.TipoPago),
                    x => x.MetodoPago,
                    (a, b) => new ResumenTipoPago { MetodoPago = a.MetodoPago, Cantidad = a.Cantidad + b.Cantidad, MontoTotal = a.MontoTotal + b.MontoTotal, MontoLocal = a.MontoLocal + b.MontoLocal });
                datos.Resumenes.TipoIngreso = DashboardChartHelper.Merge(
                    resumenes.SelectMany(r => r.TipoIngreso),
                    x => x.TipoIngreso,
                    (a, b) => new ResumenTipoIngreso { TipoIngreso = a.TipoIngreso, Cantidad = a.Cantidad + b.Cantidad, MontoTotal = a.MontoTotal + b.MontoTotal, MontoLocal = a.MontoLocal + b.MontoLocal });
            }
            return datos;
        }

        /// <summary>
        /// Returns null for an empty set. Render treats null as "no saved data" for the selected
        /// period, and as "no comparison" when it is the previous period.
        /// </summary>
        private static Totales607 Totalizar(IEnumerable<Formato607Periodo> periodos)
        {
            var lista = periodos.ToList();
            if (lista.Count == 0) return null;
            return new Totales607
            {
                Documentos = lista.Sum(p => p.TotalDocumentos),
                VentasLocal = lista.Sum(p => p.TotalVentasLocal),
                ItbisLocal = lista.Sum(p => p.TotalImpuestosLocal)
            };
        }

        private void Render(Datos607 datos)
        {
            int mes = mesActual, ano = anoActual;
            var todos = datos.Periodos;
            // In the year view every saved month of the year is summed. Otherwise only the
            // matching month is used.
            var pSel = esVistaAnual
                ? Totalizar(todos.Where(p => p.Ano == ano))
                : Totalizar(todos.Where(p => p.Ano == ano && p.Mes == mes));

            // comparación: mes anterior / mismos meses del año anterior
            int mesAnt = mes == 1 ? 12 : mes - 1, anoAnt = mes == 1 ? ano - 1 : ano;
            // In the year view, only the months saved this year are compared with the previous
            // year. Example: with January–May 2024 saved, the comparison sums January–May 2023 and
            // the label reads "mismos meses 2023". Month view: for January 2024, mesAnt is 12 and
            // anoAnt is 2023.
            var mesesDelAno = new HashSet<int>(todos.Where(p => p.Ano == ano).Select(p => p.Mes));
            var pAnt = esVistaAnual
                ? Totalizar(todos.Where(p => p.Ano == ano - 1 && mesesDelAno.Contains(p.Mes)))
                : Totalizar(todos.Where(p => p.Ano == anoAnt && p.Mes == mesAnt));
            string labelAnt = (esVistaAnual && mesesDelAno.Count < 12)
                ? $"mismos meses {ano - 1}"
                : DashboardChartHelper.EtiquetaPeriodoAnterior(mes, ano);

            // No saved period: the cards show dashes and the deltas are blanked. The charts below
            // are still redrawn so data from an earlier view does not remain.
            if (pSel == null)
            {
                txtInfoPeriodo.Text = $"{DashboardChartHelper.NombrePeriodo(mes, ano)} · sin datos guardados. Genere y guarde el Formato 607 del período.";
                txtTotalVentasLocal.Text = txtTotalImpuestos.Text = txtTotalDocumentos.Text = txtPromedioDocumento.Text = txtTasaEfectiva.Text = "—";
                txtCambioVentasLocal.Text = txtCambioImpuestos.Text = txtCambioDocumentos.Text = txtCambioPromedio.Text = txtTasaCambio.Text = " ";
            }
            else
            {
                txtInfoPeriodo.Text = DashboardChartHelper.NombrePeriodo(mes, ano)
                                      + (esVistaAnual ? $" · {todos.Count(p => p.Ano == ano)} meses guardados" : "");
                txtTotalVentasLocal.Text = DashboardChartHelper.Money(pSel.VentasLocal);
                txtTotalVentasLocal.ToolTip = "Monto facturado en RD$, sin ITBIS. Las notas de crédito restan.";
                // A null previous value is passed through, leaving SetDelta to handle the case
                // with no comparison.
                DashboardChartHelper.SetDelta(txtCambioVentasLocal, pSel.VentasLocal, pAnt?.VentasLocal, labelAnt, DashboardChartHelper.Tendencia.SubirEsBueno);
                txtTotalImpuestos.Text = DashboardChartHelper.Money(pSel.ItbisLocal);
                DashboardChartHelper.SetDelta(txtCambioImpuestos, pSel.ItbisLocal, pAnt?.ItbisLocal, labelAnt, DashboardChartHelper.Tendencia.SubirEsBueno);
                txtTotalDocumentos.Text = pSel.Documentos.ToString("N0");
                DashboardChartHelper.SetDelta(txtCambioDocumentos, pSel.Documentos, pAnt?.Documentos, labelAnt, DashboardChartHelper.Tendencia.SubirEsBueno);
                txtPromedioDocumento.Text = DashboardChartHelper.Money(pSel.Ticket);
                DashboardChartHelper.SetDelta(txtCambioPromedio, pSel.Ticket, pAnt?.Ticket, labelAnt, DashboardChartHelper.Tendencia.SubirEsBueno);
                txtTasaEfectiva.Text = pSel.TasaEfectiva.ToString("P1");
                txtTasaCambio.Text = datos.TasaCambioPromedio > 0
                    ? $"Tasa de cambio prom.: {datos.TasaCambioPromedio:N2}"
                    : "Sin ventas en moneda extranjera";
                txtTasaCambio.Foreground = DashboardChartHelper.Res("CaptionText", System.Windows.Media.Brushes.Gray);
            }

            RenderTendencia(todos.Where(p => p.Ano == ano).ToList(), mes, ano);
            RenderComprobantes(datos.Resumenes.TipoComprobante);
            // Rows with a zero local amount are dropped before the bar charts are drawn.
            DashboardChartHelper.RenderRowChart(chartFormasPago, txtFormasPagoVacio,
                datos.Resumenes.TipoPago.Where(x => x.MontoLocal != 0).Select(x => (x.MetodoPago, x.MontoLocal)).ToList(), 1);
            DashboardChartHelper.RenderRowChart(chartTipoIngreso, txtTipoIngresoVacio,
                datos.Resumenes.TipoIngreso.Where(x => x.MontoLocal != 0).Select(x => (x.TipoIngreso, x.MontoLocal)).ToList(), 2);
        }

        private void RenderTendencia(List<Formato607Periodo> periodosAno, int mesSel, int ano)
        {
            txtTituloTendencia.Text = $"Ventas e ITBIS por mes · {ano}";
            // Series and axes are reset before the empty check, so a year with no data clears the
            // previous chart.
            chartTendencia.Series = new SeriesCollection();
            chartTendencia.AxisX.Clear();
            chartTendencia.AxisY.Clear();

            bool hayDatos = periodosAno.Any();
            txtTendenciaVacia.Visibility = hayDatos ? Visibility.Collapsed : Visibility.Visible;
            if (!hayDatos) return;

            // Sales get twelve points, with zero for months without data. The ITBIS line stops at
            // the last month with data, so future months do not drop the line to zero. Example:
            // data through May gives 12 columns and 5 line points.
            int ultimoConDatos = periodosAno.Max(p => p.Mes);
            var ventas = new ChartValues<double>();
            var itbis = new ChartValues<double>();
            for (int m = 1; m <= 12; m++)
            {
                var p = periodosAno.FirstOrDefault(x => x.Mes == m);
                ventas.Add((double)(p?.TotalVentasLocal ?? 0m));
                if (m <= ultimoConDatos)
                    itbis.Add((double)(p?.TotalImpuestosLocal ?? 0m));
            }

            var ventasBrush = DashboardChartHelper.PaletteBrush(0);
            var ventasBrushSoft = DashboardChartHelper.PaletteBrushSoft(0, 85);
            // X is the zero-based point index. The selected month, at index mesSel − 1, keeps the
            // full colour and the others use the softer brush. In the year view, mesSel is 0 and
            // every column is full colour.
            var ventasMapper = Mappers.Xy<double>()
                .X((v, i) => i)
                .Y(v => v)
                .Fill((v, i) => (mesSel == 0 || i == mesSel - 1) ? ventasBrush : ventasBrushSoft);

            chartTendencia.Series = new SeriesCollection
            {
                new ColumnSeries
                {
                    Title = "Monto facturado",
                    Values = ventas,
                    Configuration = ventasMapper,
                    MaxColumnWidth = 34,
                    LabelPoint = cp => DashboardChartHelper.Money((decimal)cp.Y)
                },
                new LineSeries
                {
                    Title = "ITBIS facturado",
                    Values = itbis,
                    Stroke = DashboardChartHelper.PaletteBrush(1),
                    Fill = System.Windows.Media.Brushes.Transparent,
                    StrokeThickness = 2,
                    PointGeometrySize = 7,
                    LineSmoothness = 0.3,
                    LabelPoint = cp => DashboardChartHelper.Money((decimal)cp.Y)
                }
            };

            chartTendencia.AxisX.Add(DashboardChartHelper.CreateAxis(DashboardChartHelper.MesesCortos));
            chartTendencia.AxisY.Add(DashboardChartHelper.CreateAxis(formatter: v => DashboardChartHelper.Compact(v), showSeparator: true));
            // Fixed at 0 so the axis always starts at zero.
            chartTendencia.AxisY[0].MinValue = 0;
        }

        private void RenderComprobantes(List<ResumenTipoComprobante> tipos)
        {
            // Rows with neither documents nor amount are dropped. The rest are sorted by local
            // amount, largest first, and the same order feeds the grid, legend and pie.
            var ordenados = (tipos ?? new List<ResumenTipoComprobante>())
                .Where(x => x.Cantidad > 0 || x.MontoLocal != 0)
                .OrderByDescending(x => x.MontoLocal).ToList();

            // Percentages are set on the summary objects themselves, against the net total
            // including negative amounts. Example: 300, 100 and −50 give a total of 350 and 85.7%,
            // 28.6% and −14.3%.
            decimal totalPastel = ordenados.Sum(x => x.MontoLocal);
            foreach (var t in ordenados)
                t.Porcentaje = totalPastel != 0 ? t.MontoLocal / totalPastel * 100 : 0;

            // Una serie (una porción) por tipo de comprobante, con su color de la paleta.
            var pastel = new SeriesCollection();
            // Only positive amounts become pie slices. In the example above the pie shows 300 and
            // 100, and the chart computes participations of 75% and 25% from them. The grid and
            // footer keep the net figures.
            var conMonto = ordenados.Where(x => x.MontoLocal > 0).ToList();
            for (int i = 0; i < conMonto.Count; i++)
            {
                var t = conMonto[i];
                pastel.Add(new PieSeries
                {
                    Title = string.IsNullOrWhiteSpace(t.Descripcion) ? t.Tipo : t.Descripcion,
                    Values = new ChartValues<double> { (double)t.MontoLocal },
                    Fill = DashboardChartHelper.PaletteBrush(i),
                    Stroke = DashboardChartHelper.Res("CardBackground", System.Windows.Media.Brushes.White),
                    StrokeThickness = 2,
                    LabelPoint = cp => $"{DashboardChartHelper.Money((decimal)cp.Y)} ({cp.Participation:P1})"
                });
            }
            chartComprobantePastel.Series = pastel;
            txtComprobanteVacio.Visibility = conMonto.Any() ? Visibility.Collapsed : Visibility.Visible;

            lstLeyendaComprobantes.ItemsSource = DashboardChartHelper.BuildLegend(conMonto.Select(x => (string.IsNullOrWhiteSpace(x.Descripcion) ? x.Tipo : x.Descripcion, x.MontoLocal)).ToList());
            dgComprobantes.ItemsSource = ordenados;
            // Document total counts every kept row, including rows with zero or negative amounts.
            // The amount footer shows the net total behind the grid percentages.
            int totalDocs = ordenados.Sum(x => x.Cantidad);
            txtTotalDocumentosFooter.Text = $"Total: {totalDocs:N0} documentos";
            txtTotalMontosFooter.Text = DashboardChartHelper.Money(totalPastel);
        }

        private void btnInfoTipos_Click(object sender, RoutedEventArgs e)
        {
            // Static reference text shown in a dialog; it has no effect on the data.
            var info = "TIPOS DE COMPROBANTES FISCALES DGII\n\n" +
                       "Comprobantes físicos:\n" +
                       "01 - Factura de crédito fiscal\n" +
                       "02 - Factura de consumo\n" +
                       "03 - Nota de débito\n" +
                       "04 - Nota de crédito\n" +
                       "11 - Comprobante de compras\n" +
                       "12 - Registro único de ingresos\n" +
                       "13 - Gastos menores\n" +
                       "14 - Regímenes especiales\n" +
                       "15 - Gubernamental\n" +
                       "16 - Exportaciones\n" +
                       "17 - Pagos al exterior\n\n" +
                       "Comprobantes electrónicos (e-CF):\n" +
                       "31 - Factura de crédito fiscal (e-CF)\n" +
                       "32 - Factura de consumo (e-CF)\n" +
                       "33 - Nota de débito (e-CF)\n" +
                       "34 - Nota de crédito (e-CF)\n" +
                       "41 - Comprobante de compras (e-CF)\n" +
                       "43 - Gastos menores (e-CF)\n" +
                       "44 - Regímenes especiales (e-CF)\n" +
                       "45 - Gubernamental (e-CF)\n" +
                       "46 - Exportaciones (e-CF)\n" +
                       "47 - Pagos al exterior (e-CF)\n\n" +
                       "Los primeros 3 caracteres del NCF indican el tipo de comprobante fiscal.";

            MessageBox.Show(info, "Tipos de Comprobantes Fiscales DGII", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void btnRegenerarDGII_Click(object sender, RoutedEventArgs e)
        {
            // Counted as active before the confirmation dialog, so the manager stays undisposed
            // across the whole regeneration. Every path, including a "No" answer, reaches the
            // finally block.
            operacionesActivas++;
            try
            {
                var result = MessageBox.Show(
                    "¿Está seguro de que desea regenerar todos los resúmenes con la clasificación oficial DGII?\n\n" +
                    "Esta acción:\n" +
                    "• Regenerará todos los períodos existentes\n" +
                    "• Clasificará por tipo de comprobante fiscal (NCF)\n" +
                    "• Puede tomar varios minutos\n\n" +
                    "¿Continuar?",
                    "Regenerar Resúmenes DGII",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes) return;

                txtEstadoCarga.Text = "· Regenerando resúmenes con clasificación DGII...";
                btnRegenerarDGII.IsEnabled = false;
                btnRegenerarDGII.Content = "Procesando...";

                // Regeneration runs on a worker thread. The reload then starts with its own
                // request number, and it returns at once if the window has already closed.
                await Task.Run(() => dbManager.RegenerarResumenesFormato607ConClasificacionDGII());

                await LoadDashboardData();

                txtEstadoCarga.Text = "· Resúmenes regenerados con clasificación DGII";
                MessageBox.Show("Resúmenes regenerados exitosamente con la clasificación oficial DGII.\n\n" +
                               "Los datos ahora se agrupan por tipo de comprobante fiscal según " +
                               "los primeros 3 caracteres del NCF.",
                               "Regeneración Completada", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                txtEstadoCarga.Text = "· Error: " + ex.Message;
                MessageBox.Show($"Error regenerando resúmenes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enabled only when a manager exists.
                btnRegenerarDGII.IsEnabled = dbManager != null;
                btnRegenerarDGII.Content = "Regenerar DGII";
                operacionesActivas--;
                LiberarSiCerrada();
            }
        }

        /// <summary>
        /// Removing the static subscription stops saves from reaching a closed window. Raising the
        /// counter makes any pending load discard its result. Disposal happens here only when no
        /// operation is still running; otherwise the last one to finish does it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            FiscalDataEvents.Formato607Saved -= OnFormato607Saved;
            solicitudCarga++;
            cerrada = true;
            LiberarSiCerrada();
            base.OnClosed(e);
        }
    }
}
