/*
 * Projects twelve months of sales from a history series, along with conservative and optimistic
 * bands and 3, 6 and 12-month totals. Missing points are dropped, and the rest feed a
 * least-squares trend, a median growth rate, a volatility figure and, with enough history,
 * seasonal indexes. A user-supplied annual growth rate replaces the fitted trend with compounding
 * from the last observed month. Empty history takes a separate path that returns placeholder
 * months.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Services.Projection
{
    public sealed class SalesProjectionEngine : ISalesProjectionEngine
    {
        /// <summary>
        /// Runs with default options, so no manual growth rate is applied.
        /// </summary>
        public SalesForecastResult Calculate(SalesHistorySeries history, DateTime firstForecastMonth)
        {
            return Calculate(history, firstForecastMonth, new SalesForecastOptions());
        }

        public SalesForecastResult Calculate(SalesHistorySeries source, DateTime firstForecastMonth, SalesForecastOptions options)
        {
            options = options ?? new SalesForecastOptions();
            // Points marked Missing are excluded. The remaining points are treated as consecutive
            // by the regression even if calendar months are skipped.
            var history = source == null ? new List<SalesHistoryPoint>() : source.Points.Where(x => x != null && x.Coverage != SalesDataCoverage.Missing).OrderBy(x => x.Month).ToList();
            var result = new SalesForecastResult { HistoricalMonths = history.Count, SalesHistorySnapshotId = source == null ? null : source.Id, SourceType = source == null ? null : source.SourceType, SourceLabel = source == null ? null : source.SourceLabel, SourceFingerprint = source == null ? null : source.DataFingerprint };
            if (history.Count == 0)
            {
                result.Method = "Sin datos";
                result.Warnings.Add(Warn("NO_SALES_HISTORY", "No existen periodos historicos para proyectar ventas."));
                BuildZeroForecast(result, firstForecastMonth);
                return result;
            }

            var y = history.Select(x => Math.Max(0m, x.NetSales)).ToList();
            decimal intercept, slope;
            LinearRegression(y, out intercept, out slope);
            result.TrendPerMonth = Round(slope);
            var changes = new List<decimal>();
            // Growth is taken from pairs whose earlier value is positive. Sales of 100 followed by
            // 110 give 10.
            for (int i = 1; i < y.Count; i++) if (y[i - 1] > 0) changes.Add(((y[i] / y[i - 1]) - 1m) * 100m);
            result.AverageMonthlyGrowthPercent = Round(changes.Count == 0 ? 0m : Median(changes));
            // The standard deviation of growth is clamped to 5 through 25; with fewer than two
            // changes it defaults to 5.
            result.VolatilityPercent = Round(changes.Count < 2 ? 5m : Clamp(StandardDeviation(changes), 5m, 25m));
            var seasonal = BuildSeasonalIndexes(history);
            // Seasonality needs at least 18 points and at least six calendar months whose
            // normalized index is not exactly 1.
            result.UsesSeasonality = history.Count >= 18 && seasonal.Values.Count(x => x != 1m) >= 6;
            // Example: twelve months with one zero month give 35 + 30 − 3 = 62, and the result is
            // kept within 20 to 95.
            result.ConfidencePercent = Round(Clamp(35m + Math.Min(history.Count, 24) * 2.5m - y.Count(x => x == 0m) * 3m, 20m, 95m));
            bool manualGrowth = options.ExpectedAnnualGrowthPercent.HasValue;
            decimal annual = Clamp(options.ExpectedAnnualGrowthPercent.GetValueOrDefault(), -95m, 500m);
            // Annual growth becomes an equivalent compound monthly rate; 12% a year is about
            // 0.949% a month.
            decimal monthlyGrowth = manualGrowth ? (decimal)Math.Pow(1d + (double)(annual / 100m), 1d / 12d) - 1m : 0m;
            result.Method = manualGrowth ? "Crecimiento esperado indicado por el usuario + estacionalidad disponible" : result.UsesSeasonality ? "Tendencia lineal + indices estacionales" : "Tendencia lineal (historia insuficiente para estacionalidad)";
            if (history.Count < 6) result.Warnings.Add(Warn("SHORT_HISTORY", "Se recomiendan al menos 6 meses para una tendencia estable."));
            if (!result.UsesSeasonality) result.Warnings.Add(Warn("NO_SEASONALITY", "La estacionalidad se activa con al menos 18 meses y dos observaciones por mes calendario."));
            var month = new DateTime(firstForecastMonth.Year, firstForecastMonth.Month, 1);
            decimal previous = y.Last();
            for (int i = 0; i < 12; i++)
            {
                var target = month.AddMonths(i);
                // The regression fitted x = 0..n−1, so the first forecast month sits at x = n.
                decimal trend = manualGrowth ? Math.Max(0m, y.Last() * (decimal)Math.Pow(1d + (double)monthlyGrowth, i + 1)) : Math.Max(0m, intercept + slope * (history.Count + i));
                decimal index = result.UsesSeasonality ? seasonal[target.Month] : 1m;
                decimal expected = Math.Max(0m, trend * index);
                // The band widens with the square root of the horizon. Volatility 10 in the fourth
                // month gives 0.10 × 2 = 20%, and the band is capped at 40%.
                decimal bandPct = Math.Min(0.40m, result.VolatilityPercent / 100m * (decimal)Math.Sqrt(i + 1));
                decimal conservative = expected * (1m - bandPct);
                decimal optimistic = expected * (1m + bandPct);
                result.Months.Add(new SalesForecastPeriod { Month = target, Conservative = Round(conservative), Expected = Round(expected), Optimistic = Round(optimistic), MonthlyGrowthPercent = Round(previous <= 0m ? 0m : ((expected / previous) - 1m) * 100m), SeasonalIndex = Round(index), Basis = result.Method });
                previous = expected;
            }
            // Horizon totals add the already rounded monthly figures.
            foreach (int h in new[] { 3, 6, 12 })
            {
                var part = result.Months.Take(h).ToList();
                result.Summaries.Add(new SalesForecastSummary { HorizonMonths = h, ConservativeTotal = Round(part.Sum(x => x.Conservative)), ExpectedTotal = Round(part.Sum(x => x.Expected)), OptimisticTotal = Round(part.Sum(x => x.Optimistic)) });
            }
            return result;
        }

        private static Dictionary<int, decimal> BuildSeasonalIndexes(IList<SalesHistoryPoint> history)
        {
            var result = Enumerable.Range(1, 12).ToDictionary(x => x, x => 1m);
            // Below 18 points every index stays 1, matching the UsesSeasonality threshold.
            if (history.Count < 18) return result;
            decimal average = history.Average(x => Math.Max(0m, x.NetSales));
            if (average <= 0m) return result;
            foreach (var group in history.GroupBy(x => x.Month.Month))
            {
                if (group.Count() < 2) continue;
                // A calendar month averaging 150 against an overall mean of 100 gets 1.5. The
                // ratio is clamped to 0.25 through 2.50.
                result[group.Key] = Clamp(group.Average(x => Math.Max(0m, x.NetSales)) / average, 0.25m, 2.50m);
            }
            var factor = result.Values.Average();
            // Dividing by the mean of all twelve makes the indexes average to 1, including months
            // that began at 1.
            if (factor > 0m) foreach (var key in result.Keys.ToList()) result[key] = result[key] / factor;
            return result;
        }

        private static void LinearRegression(IList<decimal> y, out decimal intercept, out decimal slope)
        {
            // A single point gives a flat line through that value.
            if (y.Count == 1) { intercept = y[0]; slope = 0m; return; }
            // sx is the sum 0 + 1 + … + (n−1). For y = 10, 20, 30 the fit gives slope 10 and
            // intercept 10.
            decimal n = y.Count, sx = (y.Count - 1) * y.Count / 2m, sy = y.Sum();
            decimal sxy = 0m, sxx = 0m;
            for (int i = 0; i < y.Count; i++) { sxy += i * y[i]; sxx += i * i; }
            decimal denominator = n * sxx - sx * sx;
            slope = denominator == 0m ? 0m : (n * sxy - sx * sy) / denominator;
            intercept = (sy - slope * sx) / n;
        }

        private static decimal StandardDeviation(IList<decimal> values)
        {
            decimal avg = values.Average();
            // Population variance, dividing by the count rather than count minus one.
            decimal variance = values.Sum(x => (x - avg) * (x - avg)) / values.Count;
            return (decimal)Math.Sqrt((double)variance);
        }

        private static decimal Median(IList<decimal> values)
        {
            var ordered = values.OrderBy(v => v).ToList();
            // An even count averages the two middle values: 1, 3, 5, 7 gives 4.
            return ordered.Count % 2 == 1 ? ordered[ordered.Count / 2] : (ordered[ordered.Count / 2 - 1] + ordered[ordered.Count / 2]) / 2m;
        }

        private static decimal Clamp(decimal value, decimal min, decimal max) { return Math.Max(min, Math.Min(max, value)); }
        private static decimal Round(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }
        private static ProjectionWarning Warn(string code, string message) { return new ProjectionWarning { Severity = "Media", Code = code, Message = message, Source = "Motor de proyeccion" }; }

        /// <summary>
        /// Twelve months and three horizon summaries are added without setting any amounts.
        /// </summary>
        private static void BuildZeroForecast(SalesForecastResult result, DateTime first)
        {
            var month = new DateTime(first.Year, first.Month, 1);
            for (int i = 0; i < 12; i++) result.Months.Add(new SalesForecastPeriod { Month = month.AddMonths(i), Basis = "Sin datos historicos" });
            foreach (int h in new[] { 3, 6, 12 }) result.Summaries.Add(new SalesForecastSummary { HorizonMonths = h });
        }
    }
}
