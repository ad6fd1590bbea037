/*
 * Shows a dashboard of saved Formato 606 purchase data: KPI totals with change against an earlier
 * period, a monthly trend chart, a goods/services donut, an ITBIS split, row charts and two grids.
 * Changing month or year, clicking Consultar or a save event from another window calls
 * LoadDashboardData. That method runs CargarDatos on the thread pool and then calls Render on the
 * UI thread, which hands off to the RenderX helpers. Render reads the shared fields mesActual,
 * anoActual and esVistaAnual, which LoadDashboardData sets, and solicitudCarga makes sure only the
 * newest load reaches the screen. Month 0 means the whole year.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using static FENTAZO_Desktop.DashboardChartHelper;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Dashboard de consumo del Formato 606: KPIs con comparativo vs período anterior,
    /// tendencia mensual, proporción de Bienes/Servicios, y dimensiones analíticas
    /// (tipo de gasto, forma de pago, tipo de comprobante, retenciones).
    /// </summary>
    public partial class Dashboard606Window : Window
    {
        /// <summary>
        /// Null when the multi-tenant lookup throws; every load returns early in that case, and the
        /// window disposes it on close.
        /// </summary>
        private DatabaseManager dbManager;
        /// <summary>
        /// 0 means the whole year and 1–12 a single month, the same as cmbMes.SelectedIndex.
        /// </summary>
        private int mesActual;
        private int anoActual;
        private bool esVistaAnual;
        /// <summary>
        /// Incremented by each load and by OnClosed; a load renders only if its captured value
        /// still equals this field.
        /// </summary>
        private int solicitudCarga; // descarta resultados de consultas obsoletas

        /// <summary>
        /// Sums over one or more saved period rows; Totalizar returns null rather than zeros when
        /// there are no rows, and Render treats that as "no data".
        /// </summary>
        private class Totales606
        {
            public int Documentos;
            public decimal Bienes, Servicios, Facturado, Itbis;
            public decimal ItbisBienes, ItbisServicios;
            public decimal ItbisRetenido, IsrRetenido;
        }

        /// <summary>
        /// Periodos holds the saved periods of every year, since GetFormato606Periodos takes no
        /// filter; Resumenes holds summaries for the selected month or for the whole year merged.
        /// </summary>
        private class Datos606
        {
            public List<DatabaseManager.Formato606Periodo> Periodos = new List<DatabaseManager.Formato606Periodo>();
            public DatabaseManager.Formato606Resumenes Resumenes = new DatabaseManager.Formato606Resumenes();
        }

        public Dashboard606Window()
        {
            InitializeComponent();
            // The dashboard is set up after InitializeComponent because it writes to the combos
            // and text blocks defined in XAML.
            InitializeDashboard();
        }

        private void InitializeDashboard()
        {
            try
            {
                try
                {
                    // Throws InvalidOperationException when the multi-tenant system is not
                    // initialized, which is handled below.
                    dbManager = DatabaseAccessHelper.GetDatabaseManager();
                }
                catch (InvalidOperationException ex)
                {
                    // Sistema multi-tenant no inicializado
                    Debug.WriteLine("⚠ Dashboard606Window: Sistema multi-tenant no disponible: " + ex.Message);
                    dbManager = null;
                }

                // Set before CargarAnosDisponibles, which selects this year in cmbAno.
                anoActual = DateTime.Now.Year;
                CargarAnosDisponibles();

                mesActual = DateTime.Now.Month;
                // The index equals the month number because item 0 is the whole-year entry, e.g.
                // in March the index is 3.
                cmbMes.SelectedIndex = mesActual; // ítem 0 = "Todo el año"

                // Returning here means the Loaded handler is never attached, so the combos trigger
                // no loads and the window does not listen for save events.
                if (dbManager == null)
                {
                    txtInfoPeriodo.Text = "Conecte QuickBooks desde la ventana principal para ver el dashboard.";
                    btnConsultar.IsEnabled = false;
                    return;
                }

                // The selection handlers are attached only on Loaded, so the selections made above
                // do not start loads before the window is shown.
                Loaded += async (s, e) =>
                {
                    cmbMes.SelectionChanged += async (_, __) => await LoadDashboardData();
                    cmbAno.SelectionChanged += async (_, __) => await LoadDashboardData();
                    // El 606 puede guardarse desde otra ventana con esta abierta
                    FiscalDataEvents.Formato606Saved += OnFormato606Saved;
                    await LoadDashboardData();
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error inicializando dashboard: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CargarAnosDisponibles()
        {
            cmbAno.Items.Clear();
            // Years run from 2020 through next year, e.g. 2020–2026 when the current year is 2025.
            for (int a = 2020; a <= DateTime.Now.Year + 1; a++)
                cmbAno.Items.Add(a.ToString());
            cmbAno.SelectedItem = anoActual.ToString();
        }

        private async void btnConsultar_Click(object sender, RoutedEventArgs e)
        {
            await LoadDashboardData();
        }

        /// <summary>
        /// Dispatcher.InvokeAsync moves the reload onto the UI thread because LoadDashboardData
        /// touches controls. ano 0 counts as affecting any year. The year before matters because
        /// the comparisons can read it, in the annual view or when January is compared with
        /// December.
        /// </summary>
        private void OnFormato606Saved(int mes, int ano)
        {
            // Recargar si el guardado afecta el año mostrado o el año del comparativo
            Dispatcher.InvokeAsync(async () =>
            {
                if ((ano == 0 || ano == anoActual) ||
                    (ano == anoActual - 1))
                {
                    await LoadDashboardData();
                }
            });
        }

        private async Task LoadDashboardData()
        {
            if (dbManager == null) return;
            // Solicitud más reciente gana: si el usuario cambia mes/año mientras se
            // consulta, la respuesta vieja se descarta.
            int solicitud = ++solicitudCarga;

            try
            {
                // With no selection (-1) the dashboard falls back to 0, the annual view.
                mesActual = cmbMes.SelectedIndex < 0 ? 0 : cmbMes.SelectedIndex;
                // If no year is selected, the current year is used.
                anoActual = int.Parse(cmbAno.SelectedItem?.ToString() ?? DateTime.Now.Year.ToString());
                esVistaAnual = mesActual == 0;

                txtInfoPeriodo.Text = NombrePeriodo(mesActual, anoActual);
                txtEstadoCarga.Text = "· Cargando...";
                btnConsultar.IsEnabled = false;

                // Local copies keep the background lambda from reading fields that a later load
                // may overwrite.
                int mes = mesActual, ano = anoActual;
                // CargarDatos only makes database calls and no UI calls, so it can run off the UI
                // thread.
                Datos606 datos = await Task.Run(() => CargarDatos(mes, ano));
                if (solicitud != solicitudCarga) return; // hay una consulta más nueva en curso

                // Render reads mesActual, anoActual and esVistaAnual from the fields; these still
                // match datos because a stale request returned above.
                Render(datos);
                txtEstadoCarga.Text = $"· Actualizado {DateTime.Now:HH:mm}";
            }
            catch (Exception ex)
            {
                // Errors from a superseded request are dropped silently, just like its results.
                if (solicitud != solicitudCarga) return; // hay una consulta más nueva en curso

                txtEstadoCarga.Text = "· Error: " + ex.Message;
                MessageBox.Show("Error cargando datos: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnConsultar.IsEnabled = true;
            }
        }

        /// <summary>
        /// For one month, it fetches all periods plus that month's summaries. For the year, it
        /// fetches summaries for each saved month of the year and combines each dimension through
        /// Merge keyed on its type code.
        /// </summary>
        private Datos606 CargarDatos(int mes, int ano)
        {
            Datos606 datos = new Datos606
            {
                Periodos = dbManager.GetFormato606Periodos() ?? new List<DatabaseManager.Formato606Periodo>()
            };

            if (mes != 0)
            {
                datos.Resumenes = dbManager.GetFormato606Resumenes(mes, ano) ?? new DatabaseManager.Formato606Resumenes();
                return datos;
            }

            // Only months that have a saved period row are queried, e.g. Jan, Feb and May saved
            // means three summary calls.
            List<int> mesesDelAno = datos.Periodos.Where(p => p.Ano == ano).Select(p => p.Mes).Distinct().ToList();
            List<DatabaseManager.Formato606Resumenes> resumenes = mesesDelAno
                .Select(m => dbManager.GetFormato606Resumenes(m, ano))
                .Where(r => r != null)
                .ToList();

            // Each combining lambda keeps the key and description of the first item and adds the
            // counts and amounts of the two items.
            datos.Resumenes.TipoComprobante = Merge(resumenes.SelectMany(r => r.TipoComprobante), x => x.Tipo,
                (a, b) => new ResumenTipoComprobante { Tipo = a.Tipo, Descripcion = a.Descripcion,
                    Cantidad = a.Cantidad + b.Cantidad, MontoTotal = a.MontoTotal + b.MontoTotal, MontoLocal = a.MontoLocal + b.MontoLocal });
            // Any "TOTAL" row is merged under its own key like any other type; the callers filter
            // it out later.
            datos.Resumenes.TipoBienesServicios = Merge(resumenes.SelectMany(r => r.TipoBienesServicios), x => x.TipoBienesServicios,
                (a, b) => new DatabaseManager.ResumenTipoBienesServicios { TipoBienesServicios = a.TipoBienesServicios, Descripcion = a.Descripcion,
                    CantidadBienes = a.CantidadBienes + b.CantidadBienes, MontoBienes = a.MontoBienes + b.MontoBienes,
                    CantidadServicios = a.CantidadServicios + b.CantidadServicios, MontoServicios = a.MontoServicios + b.MontoServicios,
                    TotalFacturado = a.TotalFacturado + b.TotalFacturado, TotalITBIS = a.TotalITBIS + b.TotalITBIS,
                    TotalITBISRetenido = a.TotalITBISRetenido + b.TotalITBISRetenido,
                    TotalITBISProporcional = a.TotalITBISProporcional + b.TotalITBISProporcional });
            datos.Resumenes.TipoRetencion = Merge(resumenes.SelectMany(r => r.TipoRetencion), x => x.TipoRetencion,
                (a, b) => new DatabaseManager.ResumenTipoRetencion { TipoRetencion = a.TipoRetencion, Descripcion = a.Descripcion,
                    Cantidad = a.Cantidad + b.Cantidad, MontoRetenido = a.MontoRetenido + b.MontoRetenido, MontoBase = a.MontoBase + b.MontoBase });
            // Payment rows carry no description, so only the method and the amounts are combined.
            datos.Resumenes.TipoPago = Merge(resumenes.SelectMany(r => r.TipoPago), x => x.MetodoPago,
                (a, b) => new ResumenTipoPago { MetodoPago = a.MetodoPago, Cantidad = a.Cantidad + b.Cantidad,
                    MontoTotal = a.MontoTotal + b.MontoTotal, MontoLocal = a.MontoLocal + b.MontoLocal });

            return datos;
        }

        /// <summary>
        /// Returns null for an empty sequence, so callers can tell "nothing saved" apart from real
        /// zero totals.
        /// </summary>
        private static Totales606 Totalizar(IEnumerable<DatabaseManager.Formato606Periodo> periodos)
        {
            List<DatabaseManager.Formato606Periodo> lista = periodos.ToList();
            if (lista.Count == 0) return null;
            // IsrRetenido comes from the period's TotalRetenciones field.
            return new Totales606
            {
                Documentos = lista.Sum(p => p.TotalDocumentos),
                Bienes = lista.Sum(p => p.TotalBienes),
                Servicios = lista.Sum(p => p.TotalServicios),
                Facturado = lista.Sum(p => p.TotalFacturado),
                Itbis = lista.Sum(p => p.TotalITBIS),
                ItbisBienes = lista.Sum(p => p.TotalITBISBienes),
                ItbisServicios = lista.Sum(p => p.TotalITBISServicios),
                ItbisRetenido = lista.Sum(p => p.TotalITBISRetenido),
                IsrRetenido = lista.Sum(p => p.TotalRetenciones)
            };
        }

        private void Render(Datos606 datos)
        {
            int mes = mesActual, ano = anoActual;
            var periodos = datos.Periodos;
            // In the annual view all saved months of the year are summed; in the month view only
            // the row matching year and month is used.
            Totales606 actual = esVistaAnual
                ? Totalizar(periodos.Where(p => p.Ano == ano))
                : Totalizar(periodos.Where(p => p.Ano == ano && p.Mes == mes));

            // Previous month wraps across the year: mes 1 of 2025 gives December 2024, and mes 5
            // gives April of the same year. In the annual view these values are not used.
            int mesAnt = mes == 1 ? 12 : mes - 1;
            int anoAnt = mes == 1 ? ano - 1 : ano;
            // In the annual view the prior year is compared over the same months only, e.g.
            // Jan–Apr 2025 saved gives a comparison with Jan–Apr 2024.
            HashSet<int> mesesDelAno = new HashSet<int>(periodos.Where(p => p.Ano == ano).Select(p => p.Mes));
            Totales606 anterior = esVistaAnual
                ? Totalizar(periodos.Where(p => p.Ano == ano - 1 && mesesDelAno.Contains(p.Mes)))
                : Totalizar(periodos.Where(p => p.Ano == anoAnt && p.Mes == mesAnt));
            // A partial year gets a "same months" label; full years and single months use
            // EtiquetaPeriodoAnterior.
            string etiquetaAnt = esVistaAnual && mesesDelAno.Count < 12
                ? $"mismos meses {ano - 1}" : EtiquetaPeriodoAnterior(mes, ano);

            // With no current data, KPIs show a dash and the change lines are set to a single
            // space.
            if (actual == null)
            {
                txtInfoPeriodo.Text = NombrePeriodo(mes, ano) + " · sin datos guardados. Genere y guarde el Formato 606 del período.";
                txtTotalFacturado.Text = txtTotalITBIS.Text = txtITBISRetenido.Text = txtISRRetenido.Text = txtTotalDocumentos.Text = "—";
                txtCambioFacturado.Text = txtCambioITBIS.Text = txtCambioITBISRetenido.Text = txtCambioISRRetenido.Text = txtCambioDocumentos.Text = " ";
            }
            else
            {
                // The count is of period rows for the year.
                txtInfoPeriodo.Text = NombrePeriodo(mes, ano) + (esVistaAnual ? $" · {periodos.Count(p => p.Ano == ano)} meses guardados" : "");
                txtTotalFacturado.Text = Money(actual.Facturado);
                // anterior is null when the comparison period has no data, and SetDelta receives
                // null for the previous value.
                SetDelta(txtCambioFacturado, actual.Facturado, anterior?.Facturado, etiquetaAnt);
                txtTotalITBIS.Text = Money(actual.Itbis);
                SetDelta(txtCambioITBIS, actual.Itbis, anterior?.Itbis, etiquetaAnt);
                txtITBISRetenido.Text = Money(actual.ItbisRetenido);
                SetDelta(txtCambioITBISRetenido, actual.ItbisRetenido, anterior?.ItbisRetenido, etiquetaAnt);
                txtISRRetenido.Text = Money(actual.IsrRetenido);
                SetDelta(txtCambioISRRetenido, actual.IsrRetenido, anterior?.IsrRetenido, etiquetaAnt);
                txtTotalDocumentos.Text = actual.Documentos.ToString("N0");
                SetDelta(txtCambioDocumentos, actual.Documentos, anterior?.Documentos, etiquetaAnt);
            }

            // The trend always covers the whole selected year; the selected month is only
            // highlighted.
            RenderTendencia(periodos.Where(p => p.Ano == ano).ToList(), mes, ano);
            RenderBienesServicios(actual, datos.Resumenes.TipoBienesServicios);
            RenderItbisBienesServicios(actual, anterior, etiquetaAnt);

            // Removes the summary "TOTAL" row and zero-amount types; each label joins the type
            // code and its description.
            List<(string Categoria, decimal Valor)> gastos = (datos.Resumenes.TipoBienesServicios ?? new List<DatabaseManager.ResumenTipoBienesServicios>())
                .Where(x => x.TipoBienesServicios != "TOTAL" && x.TotalFacturado != 0)
                .Select(x => (x.TipoBienesServicios + " · " + x.Descripcion, x.TotalFacturado)).ToList();
            RenderRowChart(chartTipoGasto, txtTipoGastoVacio, gastos, 0);
            RenderRowChart(chartFormasPago, txtFormasPagoVacio,
                datos.Resumenes.TipoPago.Where(x => x.MontoLocal != 0).Select(x => (x.MetodoPago, x.MontoLocal)).ToList(), 1);

            // Voucher types with no documents are dropped, and the rest are sorted by local
            // amount, largest first.
            dgTipoComprobante.ItemsSource = datos.Resumenes.TipoComprobante
                .Where(x => x.Cantidad > 0).OrderByDescending(x => x.MontoLocal).ToList();
            // A retention type is kept if it has documents or a nonzero retained amount.
            List<DatabaseManager.ResumenTipoRetencion> retenciones = datos.Resumenes.TipoRetencion
                .Where(x => x.Cantidad > 0 || x.MontoRetenido != 0).ToList();
            dgRetenciones.ItemsSource = retenciones;
            txtRetencionesVacio.Visibility = retenciones.Any() ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Rebuilds the trend chart from scratch on every call, so repeated loads do not pile up
        /// axes or series.
        /// </summary>
        private void RenderTendencia(List<DatabaseManager.Formato606Periodo> periodosAno, int mesSel, int ano)
        {
            txtTituloTendencia.Text = $"Compras por mes · {ano}";
            chartTendencia.Series = new SeriesCollection();
            chartTendencia.AxisX.Clear();
            chartTendencia.AxisY.Clear();

            bool hayDatos = periodosAno.Any();
            txtTendenciaVacia.Visibility = hayDatos ? Visibility.Collapsed : Visibility.Visible;
            // With no rows for the year, the chart stays empty and only the placeholder text is
            // shown.
            if (!hayDatos) return;

            // La línea de ITBIS llega solo hasta el último mes guardado del año.
            int mesUltimoItbis = periodosAno.Max(x => x.Mes);

            // Bienes and servicios always get 12 points, with 0 for unsaved months. ITBIS stops at
            // the last saved month: if the last saved month is May, it has 5 points, and any gaps
            // before May are 0.
            ChartValues<double> bienes = new ChartValues<double>();
            ChartValues<double> servicios = new ChartValues<double>();
            ChartValues<double> itbis = new ChartValues<double>();
            for (int m = 1; m <= 12; m++)
            {
                // FirstOrDefault takes the first row if a month appears more than once.
                DatabaseManager.Formato606Periodo p = periodosAno.FirstOrDefault(x => x.Mes == m);
                bienes.Add((double)(p?.TotalBienes ?? 0));
                servicios.Add((double)(p?.TotalServicios ?? 0));
                if (m <= mesUltimoItbis) itbis.Add((double)(p?.TotalITBIS ?? 0));
            }

            // The two column series stack goods and services per month, and the line overlays
            // ITBIS on the same axes. Palette indices 0 and 2 match the donut colors.
            chartTendencia.Series = new SeriesCollection
            {
                new StackedColumnSeries
                {
                    // The point index i is zero-based, so with mesSel 3 the point at index 2 is
                    // solid and the others use the soft brush; mesSel 0 draws every column solid.
                    Title = "Bienes", Values = bienes,
                    Configuration = Mappers.Xy<double>()
                        .X((v, i) => i).Y(v => v)
                        .Fill((v, i) => mesSel == 0 || i == mesSel - 1 ? PaletteBrush(0) : PaletteBrushSoft(0, 85)),
                    MaxColumnWidth = 34, Fill = PaletteBrush(0),
                    LabelPoint = cp => Money((decimal)cp.Y)
                },
                new StackedColumnSeries
                {
                    Title = "Servicios", Values = servicios,
                    Configuration = Mappers.Xy<double>()
                        .X((v, i) => i).Y(v => v)
                        .Fill((v, i) => mesSel == 0 || i == mesSel - 1 ? PaletteBrush(2) : PaletteBrushSoft(2, 85)),
                    MaxColumnWidth = 34, Fill = PaletteBrush(2),
                    LabelPoint = cp => Money((decimal)cp.Y)
                },
                new LineSeries
                {
                    Title = "ITBIS pagado", Values = itbis,
                    Stroke = PaletteBrush(1), Fill = Brushes.Transparent,
                    StrokeThickness = 2, PointGeometrySize = 7, LineSmoothness = 0.3,
                    LabelPoint = cp => Money((decimal)cp.Y)
                }
            };

            chartTendencia.AxisX.Add(CreateAxis(MesesCortos));
            chartTendencia.AxisY.Add(CreateAxis(formatter: v => Compact(v), showSeparator: true));
            // Pinning the Y axis at zero keeps the column baseline fixed.
            chartTendencia.AxisY[0].MinValue = 0;
        }

        /// <summary>
        /// The donut uses the KPI totals, while the proportional ITBIS below comes from the type
        /// summaries.
        /// </summary>
        private void RenderBienesServicios(Totales606 actual, List<DatabaseManager.ResumenTipoBienesServicios> tipos)
        {
            List<(string Nombre, decimal Valor)> partes = new List<(string Nombre, decimal Valor)>();
            if (actual != null)
            {
                // Only positive amounts become slices, so zero or negative goods or services are
                // left out of both donut and legend.
                if (actual.Bienes > 0) partes.Add(("Bienes", actual.Bienes));
                if (actual.Servicios > 0) partes.Add(("Servicios", actual.Servicios));
            }
            // Each slice keeps a fixed palette index by name, 0 for Bienes and 2 for Servicios,
            // matching the trend chart.
            List<int> indices = partes.Select(d => d.Nombre == "Bienes" ? 0 : 2).ToList();

            SeriesCollection donut = new SeriesCollection();
            for (int i = 0; i < partes.Count; i++)
            {
                donut.Add(new PieSeries
                {
                    Title = partes[i].Nombre,
                    Values = new ChartValues<double> { (double)partes[i].Valor },
                    Fill = PaletteBrush(indices[i]),
                    Stroke = Res("CardBackground", Brushes.White), StrokeThickness = 2,
                    LabelPoint = cp => $"{Money((decimal)cp.Y)} ({cp.Participation:P1})"
                });
            }
            chartBienesServicios.Series = donut;
            txtBienesServiciosVacio.Visibility = partes.Any() ? Visibility.Collapsed : Visibility.Visible;

            List<DashboardLegendItem> leyenda = BuildLegend(partes);
            // Legend colors are set by position, so this relies on BuildLegend returning items in
            // the same order as partes.
            for (int i = 0; i < leyenda.Count; i++) leyenda[i].Color = PaletteBrush(indices[i]);
            lstLeyendaBienesServicios.ItemsSource = leyenda;

            // ITBIS proporcional: suma de todos los tipos de bienes y servicios, sin el renglón TOTAL.
            decimal proporcional = (tipos ?? new List<DatabaseManager.ResumenTipoBienesServicios>())
                .Where(x => x.TipoBienesServicios != "TOTAL")
                .Sum(x => x.TotalITBISProporcional);
            // In the annual view this is summed over the merged monthly summaries.
            txtITBISProporcional.Text = Money(proporcional);
        }

        /// <summary>
        /// Clears the ITBIS split when there is no current data. Otherwise it shows the goods and
        /// services ITBIS, with the earlier period's values as tooltips when available.
        /// </summary>
        private void RenderItbisBienesServicios(Totales606 actual, Totales606 anterior, string etiquetaAnt)
        {
            if (actual == null)
            {
                txtITBISBienes.Text = txtITBISServicios.Text = "—";
                txtITBISBienes.ToolTip = txtITBISServicios.ToolTip = null;
                txtITBISSinClasificar.Visibility = Visibility.Collapsed;
                return;
            }

            txtITBISBienes.Text = Money(actual.ItbisBienes);
            txtITBISServicios.Text = Money(actual.ItbisServicios);
            txtITBISBienes.ToolTip = anterior == null ? null : $"{etiquetaAnt}: {Money(anterior.ItbisBienes)}";
            txtITBISServicios.ToolTip = anterior == null ? null : $"{etiquetaAnt}: {Money(anterior.ItbisServicios)}";

            // The remainder is ITBIS not assigned to goods or services, e.g. Itbis 1000, goods 600
            // and services 350 give 50. Rounding to two decimals keeps sub-cent differences from
            // showing the message.
            decimal sinClasificar = Math.Round(actual.Itbis - (actual.ItbisBienes + actual.ItbisServicios), 2);
            txtITBISSinClasificar.Text = Money(sinClasificar) + " de ITBIS en compras sin Bien o Servicio asignado.";
            txtITBISSinClasificar.Visibility = sinClasificar != 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Unsubscribing from the static event stops closed windows from being held and reloaded.
        /// The counter bump makes in-flight loads drop their results, and then the database manager
        /// is disposed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            FiscalDataEvents.Formato606Saved -= OnFormato606Saved;
            solicitudCarga++; // las tareas en curso descartan su resultado
            dbManager?.Dispose();
            base.OnClosed(e);
        }
    }
}
