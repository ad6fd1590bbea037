/*
 * Drives a fiscal projection window that ties together the fiscal profile, a sales forecast and
 * the tax and cash projections built on it. The constructor loads the profile, then RefreshAll
 * builds the obligation calendar, creates a snapshot if none exists and calls Calculate. Calculate
 * runs the sales path (history from the chosen source, then SalesProjectionEngine, grids, KPIs and
 * chart) and then CalculateTaxes, which feeds the forecast into the tax engine, the ISR provision,
 * the calendar and the cash flow. salesHistory, salesForecast, snapshot, projection and
 * incomeTaxProvision are shared fields that later steps read, so each step must run after the one
 * it depends on. Live handlers recompute without persisting, and salesUiReady keeps them idle
 * until construction ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FENTAZO_Desktop.QBSDK;
using FENTAZO_Desktop.Services.Projection;

namespace FENTAZO_Desktop.Projection
{
    public partial class FiscalProjectionWindow : Window
    {
        /// <summary>
        /// One rule provider instance is shared by the calendar service, the ISR provision engine
        /// and the tax engine, so all three calculations apply the same rule set.
        /// </summary>
        private readonly IFiscalRuleProvider rules = new DominicanFiscalRuleProvider();
        private readonly ProjectionRepository repository;
        /// <summary>
        /// Null when the constructor receives no manager; SyncQuickBooks_Click checks for this and
        /// reports it instead of reading balances or movements.
        /// </summary>
        private readonly IQuickBooksProjectionReader qbReader;
        /// <summary>
        /// Loaded once in the constructor and then edited in place by SaveProfile_Click, so every
        /// later calculation reads the edited object.
        /// </summary>
        private FiscalCompanyProfile profile;
        /// <summary>
        /// CloneScenario_Click replaces this instance; CalculateTaxes overwrites its Assumptions
        /// from the text boxes before each tax run, and the ISR provision reads the prior-year
        /// figures from those same Assumptions.
        /// </summary>
        private ProjectionScenario scenario = new ProjectionScenario { Name = "Escenario base" };
        private IList<FiscalObligation> calendar = new List<FiscalObligation>();
        private IList<CashFlowProjectionPeriod> cash = new List<CashFlowProjectionPeriod>();
        /// <summary>
        /// Filled only by SyncQuickBooks_Click and kept until the next sync; every CalculateTaxes
        /// appends these to the manual movements for the 91-day cash window.
        /// </summary>
        private IList<CashMovement> qbMovements = new List<CashMovement>();
        /// <summary>
        /// Created lazily by RefreshAll or Recalculate_Click, or replaced on demand by
        /// Snapshot_Click; RecalculateTaxesLive does nothing while it is null.
        /// </summary>
        private ProjectionSnapshot snapshot;
        private ProjectionResult projection;
        private IncomeTaxProvisionResult incomeTaxProvision;
        /// <summary>
        /// Kept between provision runs so manual adjustments typed into the ISR grid survive a
        /// recalculation; CalculateIncomeTaxProvision matches old rows to new months by their
        /// yyyy-MM key.
        /// </summary>
        private IList<IncomeTaxProvisionMonthInput> incomeTaxInputs =
            new List<IncomeTaxProvisionMonthInput>();
        private SalesForecastResult salesForecast;
        private SalesHistorySeries salesHistory;
        private readonly ISalesHistoryProviderRegistry salesSources;
        private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-DO");
        private static readonly Color HistColor = Color.FromRgb(23, 105, 232);
        private static readonly Color OptColor = Color.FromRgb(19, 168, 91);
        private static readonly Color ConsColor = Color.FromRgb(240, 45, 78);
        private static readonly Color WarnColor = Color.FromRgb(255, 157, 24);
        /// <summary>
        /// Last growth text already acted on; a commit whose trimmed text equals it returns early,
        /// so losing focus without editing does not recompute the forecast.
        /// </summary>
        private string committedGrowthText = "";
        /// <summary>
        /// False until the constructor finishes, so selection and value events raised while the
        /// window is being built neither reload sales nor recalculate taxes before the profile,
        /// snapshot and grids exist.
        /// </summary>
        private bool salesUiReady;
        /// <summary>
        /// Re-entrancy guard between the slider and the growth text box: while one updates the
        /// other, the handler that the update triggers returns immediately instead of looping back.
        /// </summary>
        private bool updatingGrowth;
        /// <summary>
        /// chartTop and chartPlotHeight are set by RenderSalesChart and read by ChartY and the
        /// overlay drawing, so the overlay positions are only valid after a chart render.
        /// </summary>
        private double chartTop;
        private double chartPlotHeight;
        /// <summary>
        /// Number of forecast months drawn (3, 6 or 12 through the horizon cards); it limits the
        /// chart only, not the forecast grid or the KPIs.
        /// </summary>
        private int chartHorizon = 12;
        /// <summary>
        /// hoverNode and selectedNode index chartNodes, with -1 meaning none; they are reset
        /// whenever the node list is rebuilt with a different meaning.
        /// </summary>
        private int hoverNode = -1;
        private int selectedNode = -1;
        /// <summary>
        /// Upper bound of the Y axis produced by NiceMax; ChartY divides by it, and its starting
        /// value of 1 keeps that division away from zero before the first render.
        /// </summary>
        private double chartMax = 1d;
        /// <summary>
        /// Historical nodes first, then forecast nodes, in drawing order; NearestNode and the click
        /// handler rely on this order.
        /// </summary>
        private readonly List<ChartNode> chartNodes = new List<ChartNode>();
        private IList<SalesForecastRow> forecastRows = new List<SalesForecastRow>();
        private IList<SalesHistoryRow> historyRows = new List<SalesHistoryRow>();
        private IList<ProjectionWarning> salesWarnings = new List<ProjectionWarning>();

        /// <summary>Un punto dibujado en el gráfico, para poder ubicarlo en la tabla.</summary>
        private sealed class ChartNode
        {
            /// <summary>
            /// Canvas x position in pixels; Actual and Coverage are filled for historical months,
            /// while Conservative, Expected and Optimistic are filled for forecast months flagged
            /// by IsForecast.
            /// </summary>
            public double X;
            public DateTime Month;
            public bool IsForecast;
            public decimal Actual;
            public decimal Conservative;
            public decimal Expected;
            public decimal Optimistic;
            public SalesDataCoverage Coverage;
        }
        /// <summary>
        /// Row bound to the forecast grid; the display text and brush are computed once when the
        /// rows are built, so the grid needs no converters.
        /// </summary>
        internal sealed class SalesForecastRow
        {
            public DateTime Month { get; set; }
            public string MonthText { get; set; }
            public decimal Conservative { get; set; }
            public decimal Expected { get; set; }
            public decimal Optimistic { get; set; }
            public string GrowthText { get; set; }
            public Brush GrowthBrush { get; set; }
            public decimal SeasonalIndex { get; set; }
        }
        /// <summary>
        /// Row bound to the history grid, with one row for every history point, missing months
        /// included, which the chart leaves out.
        /// </summary>
        internal sealed class SalesHistoryRow
        {
            public DateTime Month { get; set; }
            public string MonthText { get; set; }
            public decimal NetSales { get; set; }
            public int DocumentCount { get; set; }
            public string CoverageText { get; set; }
            public Brush CoverageBrush { get; set; }
            public string Note { get; set; }
        }

        public FiscalProjectionWindow(DatabaseManager db, QBSDKManager qbManager)
        {
            // Controls must exist before anything below writes to them, so InitializeComponent
            // comes first.
            InitializeComponent();
            repository = new ProjectionRepository(db);
            qbReader = qbManager == null ? null : new QuickBooksProjectionReader(qbManager);
            salesSources = new SalesHistoryProviderRegistry(
                new ISalesHistoryProvider[] { new Formato607SalesHistoryProvider(db) });
            // Only sources reporting IsAvailable are listed; setting SelectedIndex can raise
            // SalesSource_SelectionChanged, which at this point only clears salesHistory because
            // salesUiReady is still false.
            CmbSalesSource.ItemsSource = salesSources.GetAvailableSources()
                .Where(x => x.IsAvailable).ToList();
            CmbSalesSource.SelectedIndex = 0;
            // The profile has to be in the controls and in the field before RefreshAll, which
            // builds the calendar and the tax run from it.
            profile = repository.LoadProfile();
            LoadProfile();
            UpdateHorizonCards();
            // RefreshAll ends in Calculate, so the first sales forecast and tax run are computed
            // and persisted while the window opens; only after that are live handlers enabled.
            RefreshAll();
            salesUiReady = true;
        }

        private void LoadProfile()
        {
            // Decimals use the "0.##" pattern in the current culture so that Dec, which tries the
            // current culture first, reads the same text back unchanged.
            TxtCloseMonth.Text = profile.FiscalYearEndMonth.ToString();
            TxtCloseDay.Text = profile.FiscalYearEndDay.ToString();
            TxtActivity.Text = profile.EconomicActivity;
            TxtAnnualRevenue.Text = profile.AnnualRevenueReference.ToString("0.##", CultureInfo.CurrentCulture);
            TxtMinimumCash.Text = profile.MinimumCash.ToString("0.##", CultureInfo.CurrentCulture);
            ChkWithholding.IsChecked = profile.IsWithholdingAgent;
            ChkLarge.IsChecked = profile.IsLargeTaxpayer;
            Select(CmbTaxpayer, profile.TaxpayerType);
            Select(CmbRegime, profile.TaxRegime);
        }

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Int and Dec return 0 for unparsable text instead of throwing, so bad input is
                // stored as 0; the catch mainly sees failures from the repository or RefreshAll,
                // and by then the in-memory profile is already changed.
                profile.FiscalYearEndMonth = Int(TxtCloseMonth.Text);
                profile.FiscalYearEndDay = Int(TxtCloseDay.Text);
                profile.EconomicActivity = TxtActivity.Text.Trim();
                profile.AnnualRevenueReference = Dec(TxtAnnualRevenue.Text);
                profile.MinimumCash = Dec(TxtMinimumCash.Text);
                profile.IsWithholdingAgent = ChkWithholding.IsChecked == true;
                profile.IsLargeTaxpayer = ChkLarge.IsChecked == true;
                profile.TaxpayerType = Selected(CmbTaxpayer);
                profile.TaxRegime = Selected(CmbRegime);
                repository.SaveProfile(profile);
                TxtStatus.Text = "Perfil fiscal guardado.";
                // The calendar depends on the fiscal close, taxpayer type and regime, so a saved
                // profile rebuilds it and reruns the whole calculation.
                RefreshAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Perfil fiscal", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Snapshot_Click always replaces the snapshot with a fresh one, while Recalculate_Click
        /// keeps the existing snapshot and creates one only when none exists yet.
        /// </summary>
        private void Snapshot_Click(object sender, RoutedEventArgs e) { CreateSnapshot(); Calculate(); }
        private void Recalculate_Click(object sender, RoutedEventArgs e)
        {
            if (snapshot == null) CreateSnapshot();
            Calculate();
        }
        private void RefreshSalesProjection_Click(object sender, RoutedEventArgs e)
        {
            // The refresh button is the only sales path that passes true, so it is the one that
            // re-reads the source and saves the forecast to the repository.
            ReloadSales(true);
        }
        private void SalesSource_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Clearing the loaded history makes the next sales calculation read the source again
            // with the new selection instead of reusing the old series.
            salesHistory = null;
            if (salesUiReady) ReloadSales(false);
        }
        private void HistoryMonths_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            salesHistory = null;
            if (salesUiReady) ReloadSales(false);
        }

        /// <summary>
        /// Source read, forecast and live tax recalculation run in that order because each consumes
        /// the previous one's field; any failure is reported in the status bar rather than in a
        /// dialog.
        /// </summary>
        private void ReloadSales(bool persist)
        {
            try
            {
                LoadSalesHistory();
                CalculateSalesProjection(persist);
                RecalculateTaxesLive();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "No se pudo calcular la proyección de ventas: "
                               + ex.Message;
            }
        }

        /// <summary>
        /// Recalcula la proyección con la historia ya cargada (crecimiento,
        /// fuente) sin volver a leer los datos de la fuente.
        /// </summary>
        private void RecalculateSalesLive()
        {
            try
            {
                // salesHistory can be null here after a source or period change or after a
                // blocking data error, so it is reloaded only when needed and otherwise reused.
                if (salesHistory == null) LoadSalesHistory();
                CalculateSalesProjection(persist: false);
                RecalculateTaxesLive();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "No se pudo calcular la proyección de ventas: "
                               + ex.Message;
            }
        }

        private void GrowthSlider_ValueChanged(object s, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!salesUiReady || updatingGrowth) return;
            updatingGrowth = true;
            // The slider value is rounded to a whole percent before being shown; for example 7.6
            // becomes "8", and committedGrowthText is synced so the later text commit sees no
            // change.
            TxtExpectedSalesGrowth.Text = Math.Round(SldGrowth.Value).ToString("0", CultureInfo.CurrentCulture);
            committedGrowthText = TxtExpectedSalesGrowth.Text;
            updatingGrowth = false;
            RecalculateSalesLive();
        }

        private void GrowthText_Commit(object s, RoutedEventArgs e)
        {
            if (!salesUiReady || updatingGrowth) return;
            var text = (TxtExpectedSalesGrowth.Text ?? "").Trim();
            if (text == committedGrowthText) return;      // sin cambios reales
            committedGrowthText = text;
            // Unparsable text still triggers a recalculation, and the forecast then treats growth
            // as absent and falls back to the historical trend; a value outside the slider's range
            // moves the slider to its end while the forecast still reads the unclamped text.
            if (TryParseGrowth(TxtExpectedSalesGrowth.Text, out decimal v))
            {
                updatingGrowth = true;
                SldGrowth.Value = Math.Max(SldGrowth.Minimum, Math.Min(SldGrowth.Maximum, (double)v));
                updatingGrowth = false;
            }
            RecalculateSalesLive();
        }

        private void GrowthText_KeyDown(object s, KeyEventArgs e)
        {
            // Enter commits the same way as leaving the box, through the same unchanged-text
            // check.
            if (e.Key == Key.Return) GrowthText_Commit(s, e);
        }

        private void ResetGrowth_Click(object s, RoutedEventArgs e)
        {
            updatingGrowth = true;
            // An empty growth text means no user assumption, so the forecast that follows uses the
            // historical trend; the guard stops the slider change from writing "0" back into the
            // box.
            TxtExpectedSalesGrowth.Text = "";
            SldGrowth.Value = 0;
            committedGrowthText = "";
            updatingGrowth = false;
            RecalculateSalesLive();
        }

        private static bool TryParseGrowth(string text, out decimal value)
        {
            // Returns false with value 0 for empty or blank text. A trailing percent sign is
            // stripped, and only a sign and a decimal point are allowed, without thousands
            // separators or exponents. The current culture is tried first, then the invariant
            // culture, and last the text with commas turned into dots, so "5,5%" that neither
            // culture accepts reads as 5.5 on the third try.
            value = 0m;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim().TrimEnd('%').Trim();
            return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                    CultureInfo.CurrentCulture, out value)
                || decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                    CultureInfo.InvariantCulture, out value)
                || decimal.TryParse(text.Replace(',', '.'),
                                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                    CultureInfo.InvariantCulture, out value);
        }

        private void HorizonCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The horizon comes from the card's Tag; a sender without a numeric Tag is ignored.
            // Node indices are cleared because the node list is rebuilt with a different length.
            if (!(sender is FrameworkElement el) || !int.TryParse(Convert.ToString(el.Tag), out int h)) return;
            chartHorizon = h;
            selectedNode = -1;
            hoverNode = -1;
            UpdateHorizonCards();
            RenderSalesChart();
        }

        private void ChartOption_Changed(object sender, RoutedEventArgs e) { if (salesUiReady) RenderSalesChart(); }

        private void UpdateHorizonCards()
        {
            // The selected card gets a 2-pixel border and 13/9 padding, while the others get 1 and
            // 14/10, so border plus padding stays 15 and 11 on each side and the cards do not
            // shift when the selection changes.
            foreach (var t in new[] { Tuple.Create(CardH3, 3), Tuple.Create(CardH6, 6), Tuple.Create(CardH12, 12) })
            {
                bool sel = chartHorizon == t.Item2;
                t.Item1.BorderBrush = Frozen(sel ? HistColor : Color.FromRgb(216, 226, 241));
                t.Item1.BorderThickness = new Thickness(sel ? 2 : 1);
                t.Item1.Padding = sel ? new Thickness(13, 9, 13, 9) : new Thickness(14, 10, 14, 10);
                t.Item1.Background = Frozen(sel ? Color.FromRgb(242, 247, 255) : Colors.White);
            }
        }

        private void LoadSalesHistory()
        {
            // Throws rather than returning silently, so every caller's catch reports that no
            // usable source is selected.
            var source = CmbSalesSource.SelectedItem as SalesSourceDescriptor;
            if (source == null || !source.IsAvailable)
                throw new InvalidOperationException(
                    "Seleccione una fuente de ventas disponible.");
            var monthsItem = CmbHistoryMonths.SelectedItem as ComboBoxItem;
            // Months of history come from the selected item's Tag; with no selection or a
            // non-numeric Tag, 24 months are requested.
            int historyMonths = monthsItem != null
                                && int.TryParse(Convert.ToString(monthsItem.Tag), out var hm)
                                    ? hm
                                    : 24;
            var result = salesSources.Resolve(source.SourceType).Load(
                new SalesHistoryRequest
                {
                    CompanyKey = "CURRENT",
                    Currency = profile.Currency,
                    CutoffDate = DateTime.Today,
                    HistoryMonths = historyMonths
                });
            salesHistory = result.Series;
            selectedNode = -1;
            hoverNode = -1;
            // Rows are ordered by month. Coverage maps to three labels, and any value that is
            // neither Complete nor Incomplete is shown as missing. The per-point warning messages
            // are joined with spaces into the Note column.
            historyRows = salesHistory.Points.OrderBy(x => x.Month).Select(x => new SalesHistoryRow
            {
                Month = x.Month,
                MonthText = MonthLabel(x.Month, true),
                NetSales = x.NetSales,
                DocumentCount = x.DocumentCount,
                CoverageText = x.Coverage == SalesDataCoverage.Complete
                    ? "Completo"
                    : x.Coverage == SalesDataCoverage.Incomplete ? "Incompleto" : "Faltante",
                CoverageBrush = Frozen(x.Coverage == SalesDataCoverage.Complete
                    ? Color.FromRgb(32, 183, 119)
                    : x.Coverage == SalesDataCoverage.Incomplete
                        ? Color.FromRgb(224, 130, 0)
                        : Color.FromRgb(240, 45, 78)),
                Note = string.Join(" ", x.Warnings.Select(w => w.Message))
            }).ToList();
            GridSalesHistory.ItemsSource = historyRows;
            // These three counts feed both the quality labels and the donut, so the donut slices
            // match the month totals shown beside it.
            int complete = salesHistory.Points.Count(x =>
                x.Coverage == SalesDataCoverage.Complete);
            int incomplete = salesHistory.Points.Count(x =>
                x.Coverage == SalesDataCoverage.Incomplete);
            int missing = salesHistory.Points.Count(x =>
                x.Coverage == SalesDataCoverage.Missing);
            int documents = salesHistory.Points.Sum(x => x.DocumentCount);
            // Only the first eight characters of the data fingerprint are shown as a short
            // identifier of the dataset behind the forecast.
            TxtSalesData.Text = salesHistory.SourceLabel + " · " + salesHistory.Currency
                               + " · corte " + salesHistory.CutoffDate.ToString("dd/MM/yyyy")
                               + " · " + documents + " documentos · huella "
                               + salesHistory.DataFingerprint.Substring(0, 8);
            // Series-level warnings come first, then each month's warnings; RefreshSalesWarnings
            // later adds the forecast's own warnings and removes duplicates.
            salesWarnings = salesHistory.Warnings.Concat(
                salesHistory.Points.SelectMany(x => x.Warnings)).ToList();
            RefreshSalesWarnings();
            TxtQualityComplete.Text = complete + " meses";
            TxtQualityIncomplete.Text = incomplete + " meses";
            TxtQualityMissing.Text = missing + " meses";
            RenderQualityDonut(complete, incomplete, missing);
            // The grids and quality panel are already updated, so the user can see the faulty
            // data, but salesHistory is cleared before throwing so that no forecast is built from
            // it.
            if (result.HasBlockingErrors)
            {
                salesHistory = null;
                throw new InvalidOperationException(
                    "La fuente contiene errores críticos y no puede proyectarse.");
            }
        }

        private void RefreshSalesWarnings()
        {
            // Forecast warnings are included only when a forecast exists. Duplicates are removed
            // by message text, keeping the first occurrence, so a message repeated by several
            // months appears once.
            var allWarnings = salesWarnings.Concat(
                salesForecast != null ? salesForecast.Warnings
                : Array.Empty<ProjectionWarning>()).ToList();
            var unique = allWarnings.GroupBy(x => x.Message)
                .Select(g => g.First()).ToList();
            bool ok = unique.Count == 0;
            // With no warnings, a single placeholder row is shown and the count text is empty;
            // otherwise the count uses the singular or plural form, for example "1 detectada" or
            // "3 detectadas".
            GridSalesWarnings.ItemsSource = ok
                ? new List<ProjectionWarning>
                {
                    new ProjectionWarning { Message = "Sin advertencias en los datos." }
                }
                : unique;
            TxtWarningCount.Text = ok ? "" : unique.Count + (unique.Count == 1
                ? " detectada" : " detectadas");
            TxtWarningTitle.Text = ok ? "Datos en orden" : "Advertencias";
            TxtWarningTitle.Foreground = Frozen(ok
                ? Color.FromRgb(17, 130, 80) : Color.FromRgb(197, 107, 0));
            BrdWarnings.Background = Frozen(ok
                ? Color.FromRgb(233, 248, 241) : Color.FromRgb(255, 247, 232));
        }

        private void CalculateSalesProjection()
        {
            // Parameterless form used by Calculate, which always saves the forecast.
            CalculateSalesProjection(persist: true);
        }

        private void CalculateSalesProjection(bool persist)
        {
            if (salesHistory == null) LoadSalesHistory();
            // Growth is the user's assumption only when the text parses; otherwise it is null and
            // the engine works from the historical trend, which is also what TxtGrowthState
            // reports.
            decimal? expectedGrowth = TryParseGrowth(
                    TxtExpectedSalesGrowth.Text, out decimal expectedGrowthValue)
                ? expectedGrowthValue
                : (decimal?)null;
            var options = new SalesForecastOptions
            {
                ExpectedAnnualGrowthPercent = expectedGrowth
            };
            // The forecast starts one month after today, based on the history loaded above; with
            // persist the history, forecast and options are saved together.
            salesForecast = new SalesProjectionEngine().Calculate(
                salesHistory, DateTime.Today.AddMonths(1), options);
            if (persist)
                repository.SaveSalesForecast(salesHistory, salesForecast, options);
            forecastRows = salesForecast.Months.Select(x =>
            {
                // Zero growth counts as an increase and gets the up arrow. The absolute value is
                // shown with one decimal, so -3.14 is displayed as "▼ 3.1%" with the current
                // culture's decimal separator.
                var g = x.MonthlyGrowthPercent;
                return new SalesForecastRow
                {
                    Month = x.Month,
                    MonthText = MonthLabel(x.Month, true),
                    Conservative = x.Conservative,
                    Expected = x.Expected,
                    Optimistic = x.Optimistic,
                    SeasonalIndex = x.SeasonalIndex,
                    GrowthText = (g >= 0 ? "▲ " : "▼ ")
                                 + Math.Abs(g).ToString("N1") + "%",
                    GrowthBrush = Frozen(g >= 0
                        ? Color.FromRgb(17, 130, 80) : Color.FromRgb(214, 40, 70))
                };
            }).ToList();
            GridSalesForecast.ItemsSource = forecastRows;
            TxtGrowthState.Text = expectedGrowth.HasValue
                ? "Supuesto del usuario"
                : "Usando la tendencia histórica";
            TxtSalesMethod.Text = salesForecast.Method
                                 + " · algoritmo " + salesForecast.AlgorithmVersion;
            UpdateSalesIndicators(expectedGrowth);
            RefreshSalesWarnings();
            RenderSalesChart();
        }

        private void UpdateSalesIndicators(decimal? expectedGrowth)
        {
            // Missing months are left out and negative net sales count as zero. Keys are
            // normalized to the first day of the month so SetKpi can look months up by date;
            // ToDictionary throws if two points fall in the same month.
            var actual = salesHistory.Points.Where(x =>
                    x.Coverage != SalesDataCoverage.Missing)
                .ToDictionary(x => new DateTime(
                        x.Month.Year, x.Month.Month, 1),
                    x => Math.Max(0m, x.NetSales));
            SetKpi(3, TxtSales3, TxtSales3Delta, TxtSales3Range, actual);
            SetKpi(6, TxtSales6, TxtSales6Delta, TxtSales6Range, actual);
            SetKpi(12, TxtSales12, TxtSales12Delta, TxtSales12Range, actual);

            var months = salesForecast.Months;
            // Peak and lowest months are chosen by the expected value. OrderBy is stable, so on
            // ties the earliest month wins; First throws when the forecast has no months.
            var peak = months.OrderByDescending(x => x.Expected).First();
            var low = months.OrderBy(x => x.Expected).First();
            TxtPeakMonth.Text = MonthLabel(peak.Month, true);
            TxtPeakValue.Text = "RD$ " + peak.Expected.ToString("N2");
            TxtLowMonth.Text = "Más bajo: " + MonthLabel(low.Month, false)
                              + " · RD$ " + CompactNumber(low.Expected);
            TxtModelName.Text = salesForecast.Method;
            TxtModelHistory.Text = salesForecast.HistoricalMonths + " meses";
            decimal trend = salesForecast.TrendPerMonth;
            TxtModelTrend.Text = (trend >= 0 ? "▲ " : "▼ ")
                                + "RD$ " + CompactNumber(Math.Abs(trend)) + " por mes";
            TxtModelTrend.Foreground = Frozen(trend >= 0
                ? Color.FromRgb(17, 130, 80) : Color.FromRgb(214, 40, 70));
            // Volatility under 10 is labelled baja, under 20 media and otherwise alta; for example
            // 12.5 reads "12.5% · media".
            decimal volatility = salesForecast.VolatilityPercent;
            TxtModelVolatility.Text = volatility.ToString("N1") + "% · "
                                      + (volatility < 10m ? "baja"
                                          : volatility < 20m ? "media" : "alta");
            PbConfidence.Value = (double)salesForecast.ConfidencePercent;
            TxtModelConfidence.Text = salesForecast.ConfidencePercent.ToString("N0") + "%";
            // The confidence bar changes colour at 75 and 50 percent, so 74 falls in the middle
            // band and 49 in the lowest.
            PbConfidence.Foreground = Frozen(salesForecast.ConfidencePercent >= 75
                ? Color.FromRgb(32, 183, 119)
                : salesForecast.ConfidencePercent >= 50 ? Color.FromRgb(255, 157, 24)
                    : Color.FromRgb(240, 45, 78));
            // The narrative uses the 12-month summary; First throws if the forecast has no summary
            // for that horizon.
            var annual = salesForecast.Summaries.First(x => x.HorizonMonths == 12);
            string interpretation =
                "Las ventas esperadas para los próximos 12 meses suman RD$ "
                + annual.ExpectedTotal.ToString("N0") + ", entre RD$ "
                + CompactNumber(annual.ConservativeTotal) + " y RD$ "
                + CompactNumber(annual.OptimisticTotal) + " según el escenario. ";
            interpretation += "El mes más alto sería " + MonthLabel(peak.Month, true)
                              + " y el más bajo " + MonthLabel(low.Month, true) + ". ";
            interpretation += expectedGrowth.HasValue
                ? "Se aplica el crecimiento anual indicado ("
                  + expectedGrowth.Value.ToString("N1") + "%)."
                : "Se usa la tendencia histórica, con crecimiento mensual mediano de "
                  + salesForecast.AverageMonthlyGrowthPercent.ToString("N2") + "%.";
            TxtModelInterpretation.Text = interpretation;
        }

        /// <summary>
        /// Shows the expected total for the horizon and its conservative-to-optimistic range, then
        /// compares it with the same number of months ending at the latest actual month. For a
        /// horizon of 3 with last month L, the reference months are L, L-1 and L-2; if they sum to
        /// 300,000 and the expected total is 330,000, the text reads ▲ 10.0%.
        /// </summary>
        private void SetKpi(int horizon, TextBlock total, TextBlock delta,
                            TextBlock range,
                            IDictionary<DateTime, decimal> actual)
        {
            var summary = salesForecast.Summaries.First(x =>
                x.HorizonMonths == horizon);
            total.Text = "RD$ " + summary.ExpectedTotal.ToString("N2");
            range.Text = "Rango RD$ " + CompactNumber(summary.ConservativeTotal)
                          + " – " + CompactNumber(summary.OptimisticTotal);
            var lastMonth = actual.Count == 0 ? DateTime.MinValue : actual.Keys.Max(x => x);
            var reference = Enumerable.Range(0, horizon)
                .Select(i => lastMonth.AddMonths(-i)).ToList();
            // A comparison is made only if every reference month has data and their sum is
            // positive; a gap or a zero base shows "Sin base comparable" in a neutral colour.
            if (actual.Count > 0 && reference.All(actual.ContainsKey))
            {
                decimal previous = reference.Sum(m => actual[m]);
                if (previous > 0m)
                {
                    decimal change = (summary.ExpectedTotal / previous - 1m) * 100m;
                    delta.Text = (change >= 0m ? "▲ " : "▼ ")
                                 + Math.Abs(change).ToString("N1")
                                 + "% vs. últimos " + horizon + " meses";
                    delta.Foreground = Frozen(change >= 0m
                        ? Color.FromRgb(17, 130, 80) : Color.FromRgb(214, 40, 70));
                    return;
                }
            }
            delta.Text = "Sin base comparable";
            delta.Foreground = Frozen(Color.FromRgb(107, 120, 148));
        }

        private void SalesChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RenderSalesChart();
        }

        private void RenderQualityDonut(int complete, int incomplete, int missing)
        {
            // Called from LoadSalesHistory, so it may run before the donut canvas exists; the null
            // check covers that case.
            if (QualityDonut == null) return;
            QualityDonut.Children.Clear();
            int total = complete + incomplete + missing;
            var center = new Point(44, 44);
            double radius = 36;
            // Angles start at -90 degrees, which with the screen's downward y axis is the top of
            // the ring, and each segment advances start clockwise. For example, 18 complete out of
            // 24 gives a 270-degree first slice and 75% in the centre label.
            double start = -90;
            if (total == 0)
            {
                AddDonutSegment(center, radius, 360, ref start,
                    Color.FromRgb(226, 232, 243));
                TxtCoverage.Text = "–";
                return;
            }
            AddDonutSegment(center, radius, complete * 360d / total, ref start,
                Color.FromRgb(32, 183, 119));
            AddDonutSegment(center, radius, incomplete * 360d / total, ref start,
                Color.FromRgb(255, 157, 24));
            AddDonutSegment(center, radius, missing * 360d / total, ref start,
                Color.FromRgb(240, 45, 78));
            TxtCoverage.Text = Math.Round(100d * complete / total).ToString("N0") + "%";
        }

        private void AddDonutSegment(Point center, double radius, double angle,
                                     ref double start, Color color)
        {
            // Zero-size slices are skipped. A slice of almost 360 degrees is drawn as an ellipse
            // because an arc whose start and end points coincide draws nothing. With radius 36 the
            // ellipse is 82 wide with a 10-pixel stroke inside its bounds, so the stroke centre
            // lies on the same radius as the arcs.
            if (angle <= 0) return;
            if (angle >= 359.99)
            {
                QualityDonut.Children.Add(new Ellipse
                {
                    Width = radius * 2 + 10,
                    Height = radius * 2 + 10,
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = 10
                });
                Canvas.SetLeft(QualityDonut.Children[QualityDonut.Children.Count - 1],
                    center.X - radius - 5);
                Canvas.SetTop(QualityDonut.Children[QualityDonut.Children.Count - 1],
                    center.Y - radius - 5);
                start += angle;
                return;
            }
            // Converting the degrees to radians and placing the points with cos/sin on a downward
            // y axis makes increasing angles move clockwise, which matches the Clockwise sweep;
            // IsLargeArc is required for slices above 180 degrees or WPF would draw the short arc.
            double a1 = start * Math.PI / 180d;
            double a2 = (start + angle) * Math.PI / 180d;
            var figure = new PathFigure
            {
                StartPoint = new Point(center.X + radius * Math.Cos(a1),
                                       center.Y + radius * Math.Sin(a1)),
                IsClosed = false
            };
            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(center.X + radius * Math.Cos(a2),
                                  center.Y + radius * Math.Sin(a2)),
                Size = new Size(radius, radius),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = angle > 180
            });
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            QualityDonut.Children.Add(new System.Windows.Shapes.Path
            {
                Data = geometry,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 10
            });
            start += angle;
        }

        private static Brush Frozen(Color color)
        {
            // Frozen brushes cannot be modified afterwards, which lets the same brush instance be
            // assigned to several elements.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static string MonthLabel(DateTime month, bool full)
        {
            // Formatted in the es-DO culture; periods that abbreviated month names may carry are
            // removed and the first letter is upper-cased. An empty result would make text[0]
            // throw, but these date formats always produce text.
            var text = month.ToString(full ? "MMMM yyyy" : "MMM yy", Es)
                            .Replace(".", "");
            return char.ToUpper(text[0]) + text.Substring(1);
        }

        private static string CompactNumber(decimal value)
        {
            decimal abs = Math.Abs(value);
            // Uses the current culture and keeps the sign: 1,250,000 becomes "1.25 M", 15,340
            // becomes "15.3 K", -2,500 becomes "-2.5 K" and 999 stays "999".
            return abs >= 1000000m ? (value / 1000000m).ToString("0.##") + " M"
                : abs >= 1000m ? (value / 1000m).ToString("0.#") + " K"
                    : value.ToString("0");
        }

        /// <summary>Escala amigable (1, 2, 2.5, 5, 10 × 10^n) que contenga el valor.</summary>
        private static double NiceMax(double value)
        {
            // Zero or negative input gives 1 so the axis never collapses. For 3,400,000 the power
            // p is 1,000,000 and f is 3.4, which rounds up to 5, giving 5,000,000; a value of
            // exactly 2,000 stays 2,000.
            if (value <= 0) return 1;
            double p = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double f = value / p;
            double nice = f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10;
            return nice * p;
        }

        private double ChartY(decimal value)
        {
            // The ratio is clamped to 0..1, so values above chartMax stick to the top edge and
            // negative values to the bottom edge instead of leaving the plot.
            return chartTop + chartPlotHeight
                   * (1d - Math.Min(1d, Math.Max(0d, (double)value / chartMax)));
        }

        private void RenderSalesChart()
        {
            // Nothing is drawn until both history and forecast exist and the canvas is at least
            // 120 by 100 pixels; SizeChanged calls this again once layout gives it a size.
            if (SalesChart == null || salesHistory == null || salesForecast == null
                || SalesChart.ActualWidth < 120 || SalesChart.ActualHeight < 100)
                return;
            SalesChart.Children.Clear();
            chartNodes.Clear();

            // Missing months are dropped from the history line, so a gap is bridged by a straight
            // segment between the neighbouring months.
            var history = salesHistory.Points
                .Where(x => x.Coverage != SalesDataCoverage.Missing)
                .OrderBy(x => x.Month).ToList();
            var forecast = salesForecast.Months.Take(chartHorizon).ToList();
            bool showBand = ChkBand.IsChecked == true;
            bool showOptimistic = ChkOptimistic.IsChecked == true;
            bool showConservative = ChkConservative.IsChecked == true;

            double width = SalesChart.ActualWidth, height = SalesChart.ActualHeight;
            // The 52-pixel left margin holds the Y labels and the 28 pixels below the plot hold
            // the month labels.
            const double left = 52, right = 16;
            chartTop = 12;
            chartPlotHeight = height - chartTop - 28;
            double plotWidth = width - left - right;
            double bottom = chartTop + chartPlotHeight;
            var allValues = history.Select(x => Math.Max(0m, x.NetSales))
                .Concat(forecast.Select(x => x.Expected)).ToList();
            // Conservative values are not added to the scale; optimistic ones are added only when
            // their line or the band is visible, so hiding them lets the axis shrink.
            if (showOptimistic || showBand) allValues.AddRange(forecast.Select(x => x.Optimistic));
            chartMax = NiceMax((double)(allValues.Count == 0 ? 1m : Math.Max(1m, allValues.Max())));

            // Posición en el eje del tiempo por mes calendario: al pronosticar
            // un mes que ya pasó, el último punto histórico aparece
            // correctamente antes de la línea de hoy, sin escalonamientos.
            var firstMonth = history.Count > 0 ? history[0].Month
                           : forecast.Count > 0 ? forecast[0].Month : DateTime.Today;
            // A slot is the number of calendar months since the first plotted month; for example,
            // from month 11 of one year to month 2 of the next gives 12 + 2 - 11 = 3.
            Func<DateTime, int> slotOf = month =>
                (month.Year - firstMonth.Year) * 12 + month.Month - firstMonth.Month;
            var histSlot = history.Select(x => slotOf(x.Month)).ToList();
            var forecastSlot = forecast.Select(x => slotOf(x.Month)).ToList();
            // At least two slots keep the divisor in chartX above zero. With a plot width of 600
            // and 25 slots, slot 12 lands at 52 + 300 = 352.
            int total = Math.Max(2, (histSlot.Concat(forecastSlot).DefaultIfEmpty(0).Max()) + 1);
            Func<int, double> chartX = slot => left + plotWidth * slot / (total - 1);
            Brush grid = Frozen(Color.FromRgb(224, 231, 242));
            Brush muted = Frozen(Color.FromRgb(100, 117, 145));
            TxtChartCaption.Text = "Proyección a " + chartHorizon
                                  + " meses · pase el cursor para ver el detalle y haga clic para ubicar el mes en la tabla";

            if (history.Count > 0 && forecast.Count > 0)
            {
                // The shaded forecast area starts at the last historical point and runs to the
                // right edge of the plot.
                var forecastArea = new Rectangle
                {
                    Width = Math.Max(0, width - right - chartX(histSlot[history.Count - 1])),
                    Height = chartPlotHeight,
                    Fill = Frozen(Color.FromRgb(243, 247, 255))
                };
                Canvas.SetLeft(forecastArea, chartX(histSlot[history.Count - 1]));
                Canvas.SetTop(forecastArea, chartTop);
                SalesChart.Children.Add(forecastArea);
                var label = new TextBlock
                {
                    Text = "PROYECCIÓN",
                    FontSize = 9,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Frozen(Color.FromRgb(138, 160, 200))
                };
                Canvas.SetRight(label, 22);
                Canvas.SetTop(label, chartTop + 3);
                SalesChart.Children.Add(label);
            }
            // Five grid lines split the plot into quarters, labelled from chartMax at the top down
            // to 0.
            for (int i = 0; i <= 4; i++)
            {
                double y = chartTop + chartPlotHeight * i / 4;
                SalesChart.Children.Add(new Line { X1 = left, Y1 = y, X2 = width - right, Y2 = y,
                    Stroke = grid, StrokeThickness = 1 });
                var tx = new TextBlock { Text = CompactNumber((decimal)(chartMax * (4 - i) / 4)),
                    FontSize = 10, Foreground = muted, Width = 44, TextAlignment = TextAlignment.Right };
                Canvas.SetLeft(tx, 0); Canvas.SetTop(tx, y - 8); SalesChart.Children.Add(tx);
            }
            // Month labels are spaced about 62 pixels apart; for example 36 slots on a 620-pixel
            // plot allow 10 labels, so every fourth month is labelled.
            int every = (int)Math.Ceiling(total / Math.Max(1d, plotWidth / 62d));
            for (int i = 0; i < total; i += every)
            {
                var monthDate = firstMonth.AddMonths(i);
                var tx = new TextBlock { Text = MonthLabel(monthDate, false), FontSize = 10,
                    Foreground = muted, Width = 48, TextAlignment = TextAlignment.Center };
                Canvas.SetLeft(tx, chartX(i) - 24); Canvas.SetTop(tx, bottom + 6);
                SalesChart.Children.Add(tx);
            }

            // Índice de hover/clic: mismo orden que se dibuja (históricos → proyectados)
            for (int i = 0; i < history.Count; i++)
                chartNodes.Add(new ChartNode { X = chartX(histSlot[i]), Month = history[i].Month,
                    Actual = Math.Max(0m, history[i].NetSales), Coverage = history[i].Coverage });
            for (int i = 0; i < forecast.Count; i++)
                chartNodes.Add(new ChartNode { X = chartX(forecastSlot[i]), Month = forecast[i].Month,
                    IsForecast = true, Conservative = forecast[i].Conservative,
                    Expected = forecast[i].Expected, Optimistic = forecast[i].Optimistic });

            // Each forecast line starts at the last historical point, so the expected, optimistic
            // and conservative lines join the history line without a gap.
            Func<Func<SalesForecastPeriod, decimal>, List<Point>> forecastPoints = selector =>
            {
                var points = new List<Point>();
                if (history.Count > 0)
                    points.Add(new Point(chartX(histSlot[history.Count - 1]),
                        ChartY(Math.Max(0m, history[history.Count - 1].NetSales))));
                for (int i = 0; i < forecast.Count; i++)
                    points.Add(new Point(chartX(forecastSlot[i]), ChartY(selector(forecast[i]))));
                return points;
            };

            if (history.Count > 0)
            {
                // The history area runs along the history points and is then closed down to the
                // bottom at the last and first historical x positions.
                var area = new Polygon { Fill = new LinearGradientBrush(
                    Color.FromArgb(70, 23, 105, 232), Color.FromArgb(0, 23, 105, 232), 90) };
                for (int i = 0; i < history.Count; i++)
                    area.Points.Add(new Point(chartX(histSlot[i]), ChartY(Math.Max(0m, history[i].NetSales))));
                area.Points.Add(new Point(chartX(histSlot[history.Count - 1]), bottom));
                area.Points.Add(new Point(chartX(histSlot[0]), bottom));
                SalesChart.Children.Add(area);
            }

            if (showBand && forecast.Count > 0)
            {
                // The band is the optimistic points in order followed by the conservative points
                // reversed, which forms one closed outline between the two lines.
                var band = new Polygon { Fill = new SolidColorBrush(
                    Color.FromArgb(34, 23, 105, 232)) };
                foreach (var p in forecastPoints(x => x.Optimistic)) band.Points.Add(p);
                foreach (var p in forecastPoints(x => x.Conservative).AsEnumerable().Reverse()) band.Points.Add(p);
                SalesChart.Children.Add(band);
            }
            if (showOptimistic) AddPolyline(forecastPoints(x => x.Optimistic),
                OptColor, 1.8, new DoubleCollection { 5, 3 });
            if (showConservative) AddPolyline(forecastPoints(x => x.Conservative),
                ConsColor, 1.8, new DoubleCollection { 5, 3 });

            // Later children are drawn on top: area, band, scenario lines, history and expected
            // lines, divider and then dots.
            AddPolyline(history.Select((item, i) => new Point(chartX(histSlot[i]),
                ChartY(Math.Max(0m, item.NetSales)))).ToList(), HistColor, 2.5, null);
            AddPolyline(forecastPoints(x => x.Expected), HistColor, 2.5, null);

            if (history.Count > 0 && forecast.Count > 0)
            {
                double divider = chartX(histSlot[history.Count - 1]);
                SalesChart.Children.Add(new Line { X1 = divider, Y1 = chartTop,
                    X2 = divider, Y2 = bottom,
                    Stroke = Frozen(Color.FromRgb(105, 124, 162)),
                    StrokeDashArray = new DoubleCollection { 5, 4 } });
            }
            foreach (var n in chartNodes)
            {
                // Incomplete historical months use the warning colour and forecast months are
                // hollow, while complete historical months are solid.
                var stroke = n.IsForecast ? HistColor
                    : (n.Coverage == SalesDataCoverage.Incomplete ? WarnColor : HistColor);
                AddDot(SalesChart, n.X, ChartY(n.IsForecast ? n.Expected : n.Actual), 3, stroke,
                    (n.IsForecast || n.Coverage == SalesDataCoverage.Incomplete) ? Colors.White : stroke);
            }
            // The overlay is redrawn after each chart render so hover and selection markers follow
            // the new positions.
            RenderChartOverlay();
        }

        private void AddPolyline(IList<Point> points, Color color,
                                 double thickness, DoubleCollection dash)
        {
            // Fewer than two points make no line, for example a forecast line with no history and
            // a single forecast month.
            if (points.Count < 2) return;
            var shape = new Polyline
            {
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness,
                StrokeDashArray = dash,
                StrokeLineJoin = PenLineJoin.Round
            };
            foreach (var p in points) shape.Points.Add(p);
            SalesChart.Children.Add(shape);
        }

        private static void AddDot(Canvas canvas, double x, double y, double radius,
                                   Color stroke, Color fill)
        {
            // Static and takes the target canvas so the same routine draws dots on both the chart
            // and the overlay.
            var dot = new Ellipse
            {
                Width = radius * 2, Height = radius * 2,
                Stroke = new SolidColorBrush(stroke), StrokeThickness = 2,
                Fill = new SolidColorBrush(fill)
            };
            Canvas.SetLeft(dot, x - radius); Canvas.SetTop(dot, y - radius);
            canvas.Children.Add(dot);
        }

        /// <summary>Dibuja el hover (línea guía + tooltip) y la selección del clic.</summary>
        private void RenderChartOverlay()
        {
            // Hover changes redraw only this separate overlay canvas, not the whole chart. The
            // selection is drawn before the hover so the hover marker and tooltip sit on top, and
            // both indices are range-checked against the current node list.
            if (SalesOverlay == null) return;
            SalesOverlay.Children.Clear();
            if (selectedNode >= 0 && selectedNode < chartNodes.Count)
                DrawNodeMarker(chartNodes[selectedNode], true);
            if (hoverNode >= 0 && hoverNode < chartNodes.Count)
            {
                DrawNodeMarker(chartNodes[hoverNode], false);
                DrawTooltip(chartNodes[hoverNode]);
            }
        }

        private void DrawNodeMarker(ChartNode node, bool selected)
        {
            // A selected node gets a solid guide line in the history colour; a hovered node gets a
            // thinner dashed grey line.
            SalesOverlay.Children.Add(new Line
            {
                X1 = node.X, Y1 = chartTop, X2 = node.X, Y2 = chartTop + chartPlotHeight,
                Stroke = Frozen(selected ? HistColor : Color.FromRgb(150, 165, 195)),
                StrokeThickness = selected ? 1.5 : 1,
                StrokeDashArray = selected ? null : new DoubleCollection { 3, 3 }
            });
            if (!node.IsForecast)
            {
                AddDot(SalesOverlay, node.X, ChartY(node.Actual), 5, HistColor, Colors.White);
                return;
            }
            // For forecast nodes the optimistic and conservative dots follow their checkboxes,
            // while the expected dot is always drawn.
            var showOpt = ChkOptimistic.IsChecked == true;
            var showCons = ChkConservative.IsChecked == true;
            if (showOpt) AddDot(SalesOverlay, node.X, ChartY(node.Optimistic), 4.5, OptColor, Colors.White);
            AddDot(SalesOverlay, node.X, ChartY(node.Expected), 5, HistColor, Colors.White);
            if (showCons) AddDot(SalesOverlay, node.X, ChartY(node.Conservative), 4.5, ConsColor, Colors.White);
        }

        private void DrawTooltip(ChartNode node)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = MonthLabel(node.Month, true), FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            });
            panel.Children.Add(new TextBlock
            {
                Text = node.IsForecast ? "Proyección"
                       : (node.Coverage == SalesDataCoverage.Incomplete
                           ? "Histórico · incompleto" : "Histórico"),
                FontSize = 10, Foreground = Frozen(Color.FromRgb(170, 186, 220)),
                Margin = new Thickness(0, 0, 0, 4)
            });
            // Unlike the dots, the tooltip always lists all three scenario values, whichever
            // checkboxes are set.
            if (node.IsForecast)
            {
                panel.Children.Add(TooltipLine("Optimista", node.Optimistic,
                    Color.FromRgb(90, 220, 150)));
                panel.Children.Add(TooltipLine("Esperado", node.Expected,
                    Color.FromRgb(130, 175, 255)));
                panel.Children.Add(TooltipLine("Conservador", node.Conservative,
                    Color.FromRgb(255, 130, 150)));
            }
            else
                panel.Children.Add(TooltipLine("Ventas netas", node.Actual,
                    Color.FromRgb(130, 175, 255)));
            var bubble = new Border
            {
                Background = Frozen(Color.FromRgb(23, 42, 99)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 10, 8),
                Child = panel, Opacity = 0.97
            };
            // Measuring with unlimited space fills DesiredSize before the bubble is added, so its
            // width can be used to place it: 14 pixels right of the node, or to the left when it
            // would pass the overlay's right edge, never left of 0.
            bubble.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tx = node.X + 14;
            if (tx + bubble.DesiredSize.Width > SalesOverlay.ActualWidth)
                tx = node.X - 14 - bubble.DesiredSize.Width;
            Canvas.SetLeft(bubble, Math.Max(0, tx));
            Canvas.SetTop(bubble, chartTop + 6);
            SalesOverlay.Children.Add(bubble);
        }

        private static TextBlock TooltipLine(string label, decimal value, Color color)
        {
            var tb = new TextBlock
            {
                FontSize = 12, Foreground = Frozen(Color.FromRgb(220, 228, 245))
            };
            tb.Inlines.Add(new System.Windows.Documents.Run(label + "  "));
            tb.Inlines.Add(new System.Windows.Documents.Run("RD$ " + value.ToString("N2"))
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(color)
            });
            return tb;
        }

        /// <summary>
        /// Only the horizontal distance counts. With strict comparison, ties go to the earlier
        /// index, so when the last historical month and the first forecast month share a slot the
        /// historical node wins; it returns -1 only for an empty list.
        /// </summary>
        private int NearestNode(double x)
        {
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < chartNodes.Count; i++)
            {
                double d = Math.Abs(chartNodes[i].X - x);
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }

        private void SalesChart_MouseMove(object sender, MouseEventArgs e)
        {
            if (chartNodes.Count == 0) return;
            int node = NearestNode(e.GetPosition(SalesChart).X);
            // The overlay is redrawn only when the nearest node changes, not on every mouse move.
            if (node != hoverNode) { hoverNode = node; RenderChartOverlay(); }
        }

        private void SalesChart_MouseLeave(object sender, MouseEventArgs e)
        {
            hoverNode = -1;
            RenderChartOverlay();
        }

        private void SalesChart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (chartNodes.Count == 0) return;
            // With at least one node, NearestNode returns a valid index, so the lookup below stays
            // in range.
            selectedNode = NearestNode(e.GetPosition(SalesChart).X);
            RenderChartOverlay();
            var node = chartNodes[selectedNode];
            System.Windows.Controls.DataGrid grid;
            object row;
            if (node.IsForecast)
            {
                TabSalesData.SelectedIndex = 0;       // Proyección
                grid = GridSalesForecast;
                row = forecastRows.FirstOrDefault(x => x.Month == node.Month);
            }
            else
            {
                TabSalesData.SelectedIndex = 1;       // Histórico
                grid = GridSalesHistory;
                row = historyRows.FirstOrDefault(x => x.Month == node.Month);
            }
            // The tab was just switched, so a layout pass gives the grid its rows before the
            // selection is set; it scrolls only when a row for that month was found.
            grid.UpdateLayout();
            grid.SelectedItem = row;
            if (row != null) grid.ScrollIntoView(row);
        }

        private void CreateSnapshot()
        {
            // Always covers 12 periods up to today; the id is shortened to its first eight
            // characters in the label.
            snapshot = repository.CreateSnapshot(DateTime.Today, 12);
            GridHistory.ItemsSource = snapshot.Months;
            TxtSnapshot.Text = "Instantánea " + snapshot.Id.Substring(0, 8)
                + " · " + snapshot.Months.Count + " períodos · " + snapshot.CreatedAt.ToString("dd/MM/yyyy HH:mm");
        }

        private void RefreshAll()
        {
            // The calendar is built for 12 months from today with an empty date set and saved on
            // every refresh; the next due item is the first obligation, in the list's order, whose
            // due date is today or later.
            calendar = new FiscalCalendarService(rules).Build(
                DateTime.Today, 12, profile, new HashSet<DateTime>());
            repository.SaveObligations(calendar);
            GridCalendar.ItemsSource = calendar;
            var nxt = calendar.Where(x => x.DueDate >= DateTime.Today).Select(x => x.FormCode + " · " + x.DueDate.ToString("dd/MM/yyyy")).FirstOrDefault() ?? "Sin vencimientos";
            TxtNextDue.Text = nxt;
            if (snapshot == null) CreateSnapshot();
            Calculate();
        }

        private void Calculate()
        {
            string salesError = null;
            // A sales failure clears salesForecast, so the tax run that follows works without a
            // forecast instead of being skipped; the sales error is then appended to the status
            // text that CalculateTaxes writes.
            try { CalculateSalesProjection(); }
            catch (Exception ex) { salesForecast = null; salesError = ex.Message; }
            try
            {
                CalculateTaxes(true);
                if (salesError != null)
                    TxtStatus.Text += " · Ventas no proyectadas: " + salesError;
            }
            catch (Exception ex) { TxtStatus.Text = "No se pudo calcular: " + ex.Message; }
        }

        private void RecalculateTaxesLive()
        {
            // Live recalculation needs a snapshot and a finished constructor; it never saves runs,
            // provisions or obligations.
            if (!salesUiReady || snapshot == null) return;
            try { CalculateTaxes(persist: false); }
            catch (Exception ex) { TxtStatus.Text = "No se pudo calcular: " + ex.Message; }
        }

        private void TaxInput_Changed(object sender, RoutedEventArgs e) { RecalculateTaxesLive(); }
        private void TaxInput_SelectionChanged(object sender, SelectionChangedEventArgs e) { RecalculateTaxesLive(); }
        private void TaxInput_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) RecalculateTaxesLive(); }
        private void IsrInput_Changed(object sender, RoutedEventArgs e)
        {
            // Recomputes only the provision from the ISR inputs, without the tax run, calendar or
            // cash flow.
            if (salesUiReady && salesForecast != null) CalculateIncomeTaxProvision(persist: false);
        }
        private void RecalculateIsr_Click(object sender, RoutedEventArgs e)
        {
            // The provision is saved first; CalculateTaxes(false) then computes it again without
            // saving and puts its net amount into the calendar and cash flow.
            CalculateIncomeTaxProvision(persist: true);
            CalculateTaxes(persist: false);
        }

        private SalesScenarioKind SelectedIsrScenario()
        {
            // Index 0 maps to conservative, index 2 to optimistic, and anything else, including no
            // selection (-1), to expected.
            return CmbIsrScenario.SelectedIndex == 0 ? SalesScenarioKind.Conservative
                : CmbIsrScenario.SelectedIndex == 2
                    ? SalesScenarioKind.Optimistic : SalesScenarioKind.Expected;
        }

        private void CalculateIncomeTaxProvision(bool persist)
        {
            if (salesForecast == null) return;
            var kind = SelectedIsrScenario();
            // Previous inputs are keyed by yyyy-MM so each month keeps its manual additions,
            // deductions, advances, withholdings and note, while projected sales are always
            // refreshed from the chosen scenario for at most 12 forecast months.
            var prior = incomeTaxInputs.ToDictionary(
                x => x.Month.ToString("yyyy-MM"), x => x);
            incomeTaxInputs = salesForecast.Months.Take(12)
                .Select(x =>
                {
                    prior.TryGetValue(x.Month.ToString("yyyy-MM"), out var old);
                    return new IncomeTaxProvisionMonthInput
                    {
                        Month = x.Month,
                        ProjectedSales = kind == SalesScenarioKind.Conservative
                            ? x.Conservative
                            : kind == SalesScenarioKind.Optimistic ? x.Optimistic : x.Expected,
                        FiscalAdditions = old == null ? 0m : old.FiscalAdditions,
                        FiscalDeductions = old == null ? 0m : old.FiscalDeductions,
                        AdvancesPaid = old == null ? 0m : old.AdvancesPaid,
                        CustomerWithholdings = old == null
                            ? 0m : old.CustomerWithholdings,
                        AdjustmentNote = old == null ? "" : old.AdjustmentNote
                    };
                }).ToList();
            var firstMonth = incomeTaxInputs.First().Month;
            // The fiscal year is the one that contains the first forecast month: with a close in
            // month 6 and a first month of 9 the close falls in the next year, and with a close in
            // month 12 it falls in the same year. The close day is clamped to the month's length,
            // so day 31 in month 2 becomes 28 or 29.
            int fiscalYear = firstMonth.Month <= profile.FiscalYearEndMonth
                ? firstMonth.Year : firstMonth.Year + 1;
            var close = new DateTime(fiscalYear, profile.FiscalYearEndMonth,
                Math.Min(profile.FiscalYearEndDay,
                         DateTime.DaysInMonth(fiscalYear, profile.FiscalYearEndMonth)));
            var request = new IncomeTaxProvisionRequest
            {
                SnapshotId = salesHistory == null ? null : salesHistory.Id,
                Scenario = TaxScenarioName(kind),
                Profile = profile,
                FiscalClose = close,
                NetMarginPercent = Dec(TxtIsrMargin.Text),
                TaxLossesApplied = Dec(TxtIsrLosses.Text),
                OpeningTaxProvision = Dec(TxtIsrOpeningProvision.Text),
                PriorBalanceInFavor = Dec(TxtIsrPriorBalance.Text),
                OtherAuthorizedCredits = Dec(TxtIsrOtherCredits.Text),
                PriorYearGrossIncome = scenario.Assumptions.PriorYearGrossIncome > 0m
                    ? scenario.Assumptions.PriorYearGrossIncome
                    : profile.AnnualRevenueReference,
                PriorYearIncomeTax = scenario.Assumptions.PriorYearIncomeTax,
                PriorYearBalanceInFavor = scenario.Assumptions.PriorYearTaxCredits,
                Months = incomeTaxInputs
            };
            incomeTaxProvision = new IncomeTaxProvisionEngine(rules)
                .Calculate(request);
            if (persist) repository.SaveIncomeTaxProvision(
                request, incomeTaxProvision, "Borrador");
            // Clearing ItemsSource before assigning the new list makes the inputs grid rebind from
            // scratch.
            GridIsrInputs.ItemsSource = null;
            GridIsrInputs.ItemsSource = incomeTaxInputs;
            GridIsrProvision.ItemsSource = incomeTaxProvision.Months;
            GridIsrEntry.ItemsSource = incomeTaxProvision.SuggestedEntry;
            TxtIsrTaxable.Text = "RD$ " + incomeTaxProvision.TotalTaxableIncome.ToString("N2");
            TxtIsrLiability.Text = "RD$ " + incomeTaxProvision.IncomeTaxLiability.ToString("N2");
            TxtIsrProvision.Text = "RD$ " + incomeTaxProvision.AccumulatedProvision.ToString("N2");
            TxtIsrCredits.Text = "RD$ " + incomeTaxProvision.IncomeTaxPrepayments.ToString("N2");
            // A positive balance in favour is shown as such; otherwise the net amount payable is
            // shown.
            TxtIsrNet.Text = incomeTaxProvision.BalanceInFavor > 0
                ? "A favor RD$ " + incomeTaxProvision.BalanceInFavor.ToString("N2")
                : "Por pagar RD$ " + incomeTaxProvision.NetIncomeTaxPayable.ToString("N2");
            // Rebuilds the bridge from accounting profit to taxable income out of the monthly
            // results and inputs, followed by the rate and the next estimated advance.
            TxtIsrReconciliation.Text =
                "Beneficio contable RD$ "
                + incomeTaxProvision.Months.Sum(x => x.AccountingProfit).ToString("N2")
                + " + adiciones RD$ "
                + incomeTaxInputs.Sum(x => x.FiscalAdditions).ToString("N2")
                + " − deducciones RD$ "
                + incomeTaxInputs.Sum(x => x.FiscalDeductions).ToString("N2")
                + " − pérdidas RD$ " + request.TaxLossesApplied.ToString("N2")
                + " = renta imponible RD$ "
                + incomeTaxProvision.TotalTaxableIncome.ToString("N2")
                + "\nTasa " + incomeTaxProvision.TaxRatePercent.ToString("N2")
                + "% · próximo anticipo estimado RD$ "
                + incomeTaxProvision.NextMonthlyAdvance.ToString("N2");
            GridIsrWarnings.ItemsSource = incomeTaxProvision.Warnings.Count == 0
                ? new[] { new ProjectionWarning {
                    Message = "Cálculo determinístico completo; revise los ajustes "
                              + "manuales y sus soportes." } }
                : incomeTaxProvision.Warnings;
            RenderIsrChart();
        }

        private void IsrChart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RenderIsrChart();
        }

        private void RenderIsrChart()
        {
            // Nothing is drawn without a provision or while the canvas is under 40 by 40 pixels.
            // The scale is the largest monthly liability or prepayment, at least 1, and with a
            // single month the point sits at the left edge because the divisor is kept at 1.
            if (IsrChart == null || incomeTaxProvision == null
                || IsrChart.ActualWidth < 40 || IsrChart.ActualHeight < 40) return;
            IsrChart.Children.Clear();
            var points = incomeTaxProvision.Months.ToList();
            if (points.Count == 0) return;
            double left = 42, top = 10, bottom = 22;
            double width = IsrChart.ActualWidth - left - 10;
            double height = IsrChart.ActualHeight - top - bottom;
            double max = (double)Math.Max(1m, points.Max(x =>
                Math.Max(x.IncomeTaxLiability, x.IncomeTaxPrepayments)));
            for (int i = 0; i <= 3; i++)
            {
                double y = top + height * i / 3d;
                IsrChart.Children.Add(new Line { X1 = left, Y1 = y,
                    X2 = left + width, Y2 = y,
                    Stroke = new SolidColorBrush(Color.FromRgb(226, 232, 242)),
                    StrokeThickness = 1 });
            }
            Func<Func<IncomeTaxProvisionMonth, decimal>, Brush, Polyline> series = (selector, brush) =>
            {
                var line = new Polyline { Stroke = brush, StrokeThickness = 2.5 };
                for (int i = 0; i < points.Count; i++)
                    line.Points.Add(new Point(left + width * i / Math.Max(1, points.Count - 1),
                        top + height - (double)selector(points[i]) / max * height));
                return line;
            };
            IsrChart.Children.Add(series(x => x.IncomeTaxLiability,
                new SolidColorBrush(Color.FromRgb(23, 105, 232))));
            IsrChart.Children.Add(series(x => x.IncomeTaxPrepayments,
                new SolidColorBrush(Color.FromRgb(32, 183, 119))));
        }

        private SalesScenarioKind SelectedTaxScenario()
        {
            return CmbTaxScenario.SelectedIndex == 0 ? SalesScenarioKind.Conservative
                : CmbTaxScenario.SelectedIndex == 2
                    ? SalesScenarioKind.Optimistic : SalesScenarioKind.Expected;
        }

        private void CalculateTaxes(bool persist)
        {
            // Text box values overwrite the scenario's assumptions on every run, with unparsable
            // text stored as 0, and the prior-year gross income is always reset from the profile's
            // revenue reference.
            var assumptions = scenario.Assumptions;
            assumptions.SalesGrowthPercent = Dec(TxtSalesGrowth.Text);
            assumptions.PurchaseGrowthPercent = Dec(TxtPurchaseGrowth.Text);
            assumptions.AnnualTaxableProfit = Dec(TxtAnnualProfit.Text);
            assumptions.ProjectedNetMarginPercent = Dec(TxtNetMargin.Text);
            assumptions.PriorYearGrossIncome = profile.AnnualRevenueReference;
            var engine = new TaxProjectionEngine(rules);
            // The forecast drives the tax engine only when the checkbox is set and a forecast
            // exists; otherwise the overload based on historical averages and manual growth is
            // used.
            bool useForecast = ChkUseSalesForecast.IsChecked == true
                && salesForecast != null;
            var taxScenario = SelectedTaxScenario();
            projection = useForecast
                ? engine.Calculate(snapshot, profile, assumptions, DateTime.Today,
                    salesForecast, taxScenario)
                : engine.Calculate(snapshot, profile, assumptions, DateTime.Today);
            if (persist) repository.SaveRun(projection);
            GridAnnual.ItemsSource = projection.Months;

            var drivers = SalesDrivers.FromSnapshot(snapshot, 12);
            TxtTaxDrivers.Text = useForecast
                ? "Escenario " + TaxScenarioName(taxScenario) + " · razones de los últimos "
                  + drivers.MonthsUsed + " meses 606/607: ITBIS de ventas "
                  + drivers.ItbisSalesRate.ToString("P1")
                  + ", compras " + drivers.PurchasesToSalesRatio.ToString("P1")
                  + " de las ventas, ITBIS de compras "
                  + drivers.ItbisPurchasesRate.ToString("P1")
                  + ", retenciones de compras "
                  + drivers.IsrWithheldRate.ToString("P1")
                  + " · margen bruto histórico (ventas − compras) "
                  + drivers.GrossMarginPercent.ToString("N1")
                  + "%, útil como tope para el margen neto."
                : "Cálculo por promedios históricos del 606/607 con el "
                  + "crecimiento manual indicado.";

            // Runs with the same persist flag as the tax run, so a persisted run also saves its
            // provision.
            CalculateIncomeTaxProvision(persist);

            // The projection's amounts are applied to the calendar first; the first future IR-2
            // obligation is then overwritten with the provision's net payable, so doing these in
            // the other order would lose that amount.
            ProjectionCalendarApplier.Apply(calendar, projection, profile);
            var isrObligation = calendar.FirstOrDefault(x => x.FormCode == "IR-2"
                && x.DueDate >= DateTime.Today);
            if (isrObligation != null && incomeTaxProvision != null)
            {
                isrObligation.Amount = incomeTaxProvision.NetIncomeTaxPayable;
                isrObligation.Formula = "ISR causado - anticipos - retenciones "
                    + "- saldo a favor y créditos autorizados";
            }
            // Obligations are changed in place, so the grid must be refreshed to show the new
            // amounts.
            GridCalendar.Items.Refresh();
            if (persist) repository.SaveObligations(calendar);
            var movements = repository.LoadManualCashMovements(DateTime.Today, DateTime.Today.AddDays(91)).Concat(qbMovements).ToList();
            if (useForecast && ChkProjectedFlows.IsChecked == true)
            {
                int collDays;
                // Collection and payment days default to 30 when they do not parse and are clamped
                // to 0..180, so "400" becomes 180.
                if (!int.TryParse(TxtCollectionDays.Text, out collDays)) collDays = 30;
                int payDays;
                if (!int.TryParse(TxtPaymentDays.Text, out payDays)) payDays = 30;
                movements.AddRange(SalesCashMovementBuilder.Build(
                    DateTime.Today, 91, salesForecast, snapshot,
                    taxScenario, assumptions,
                    Math.Max(0, Math.Min(180, collDays)),
                    Math.Max(0, Math.Min(180, payDays))));
            }
            // Cash is projected from today with the opening balance text, the profile's minimum
            // cash, every movement gathered above and the calendar's obligations.
            cash = new CashFlowProjectionEngine().Calculate(DateTime.Today, Dec(TxtOpeningBalance.Text), profile.MinimumCash, movements, calendar);
            GridCash.ItemsSource = cash;
            // Alerts are the projection's warnings followed by one high-severity CASH warning for
            // each week with a shortfall above zero.
            GridAlerts.ItemsSource = projection.Warnings.Concat(cash.Where(x => x.Shortfall > 0).Select(x => new ProjectionWarning { Severity = "Alta", Code = "CASH", Message = "Déficit de RD$" + x.Shortfall.ToString("N2") + " en semana " + x.Week, Source = "Tesorería" })).ToList();
            TxtTotalTax.Text = "RD$ " + projection.TotalTax.ToString("N2");
            // With no cash periods, the minimum balance shown is 0.
            TxtMinCash.Text = "RD$ " + (cash.Count == 0 ? 0 : cash.Min(x => x.ClosingBalance)).ToString("N2");
            TxtStatus.Text = "Cálculo " + projection.RunId.Substring(0, 8) + " · " + projection.RuleVersion;
        }

        private static string TaxScenarioName(SalesScenarioKind kind)
        {
            // These lowercase names appear in the driver text and are passed as the scenario name
            // of the ISR provision request.
            switch (kind)
            {
                case SalesScenarioKind.Conservative: return "conservador";
                case SalesScenarioKind.Optimistic: return "optimista";
                default: return "esperado";
            }
        }

        private void SyncQuickBooks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (qbReader == null) throw new InvalidOperationException("QuickBooks no está disponible.");
                // The bank balance is written into the opening balance text in the current culture
                // so Dec reads it back; the open movements cover the next 91 days and stay in use
                // until the next sync.
                decimal bank = qbReader.ReadBankBalance();
                qbMovements = qbReader.ReadCashMovements(DateTime.Today, DateTime.Today.AddDays(91));
                TxtOpeningBalance.Text = bank.ToString("0.##", CultureInfo.CurrentCulture);
                TxtQbSync.Text = "Sincronizado " + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · " + qbMovements.Count + " movimientos abiertos · bancos RD$" + bank.ToString("N2");
                // Calculate persists, so a successful sync also saves a new run, provision and
                // obligations.
                Calculate();
            }
            catch (Exception ex) { TxtQbSync.Text = "No se pudo sincronizar: " + ex.Message; }
        }

        private void CloneScenario_Click(object sender, RoutedEventArgs e)
        {
            // A blank name falls back to "Copia"; the clone becomes the active scenario and
            // receives the text box assumptions on the next run.
            scenario = new ScenarioService().Clone(scenario, string.IsNullOrWhiteSpace(TxtScenarioName.Text) ? "Copia" : TxtScenarioName.Text.Trim());
            TxtStatus.Text = "Escenario clonado: " + scenario.Name;
            Calculate();
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e) { Export("xlsx"); }
        private void ExportPdf_Click(object sender, RoutedEventArgs e) { Export("pdf"); }

        private void Export(string kind)
        {
            // Export does nothing until a projection exists or when the dialog is cancelled; any
            // kind other than "xlsx" goes to PDF, and the default file name carries today's date
            // as yyyyMMdd.
            if (projection == null) return;
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = kind == "xlsx" ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf", FileName = "ProyeccionFiscal_" + DateTime.Today.ToString("yyyyMMdd") + "." + kind };
            if (dialog.ShowDialog() != true) return;
            var exporter = new ProjectionExportService();
            if (kind == "xlsx") exporter.ExportExcel(dialog.FileName, projection, cash, incomeTaxProvision);
            else exporter.ExportPdf(dialog.FileName, projection, cash, incomeTaxProvision);
            TxtExportStatus.Text = "Exportado: " + dialog.FileName;
        }

        private static decimal Dec(string text)
        {
            decimal value;
            // NumberStyles.Any accepts signs, thousands separators and currency symbols. The
            // current culture is tried before the invariant one, and text that neither accepts,
            // including null, gives 0.
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value) || decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0m;
        }
        /// <summary>
        /// Parses with the current culture's integer rules and gives 0 on failure, so an unreadable
        /// month or day is stored as 0.
        /// </summary>
        private static int Int(string text) { int value; return int.TryParse(text, out value) ? value : 0; }
        /// <summary>
        /// Returns the item's content as text, or an empty string when nothing is selected; Select
        /// compares against this same form.
        /// </summary>
        private static string Selected(ComboBox box) { var item = box.SelectedItem as ComboBoxItem; return item == null ? "" : Convert.ToString(item.Content); }
        /// <summary>
        /// Selects the item whose content is the value, as Selected reads it; no match keeps the selection.
        /// </summary>
        private static void Select(ComboBox box, string value) { var item = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Convert.ToString(i.Content) == value); if (item != null) box.SelectedItem = item; }
    }
}
