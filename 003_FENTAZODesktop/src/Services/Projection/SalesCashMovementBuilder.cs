/*
 * Turns a monthly sales forecast and a historical snapshot into daily projected cash collections
 * and purchase payments. SalesPlan decides a month's sales from three sources in order: the chosen
 * scenario's forecast, then snapshot actuals, then a fallback value. Build spreads each month's
 * sales evenly over its days and adds ITBIS. It then shifts each amount by the collection or
 * payment lag and keeps only movements that still fall inside the horizon.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Services.Projection
{
    public sealed class SalesPlan
    {
        private readonly Dictionary<DateTime, decimal> forecast = new Dictionary<DateTime, decimal>();
        private readonly Dictionary<DateTime, ProjectionInputMonth> actual = new Dictionary<DateTime, ProjectionInputMonth>();
        private readonly decimal firstForecast;
        private readonly decimal actualAverage;
        private readonly DateTime start;
        public bool IsEmpty { get; private set; }
        public SalesPlan(SalesForecastResult result, ProjectionSnapshot snapshot, DateTime startMonth, SalesScenarioKind scenario)
        {
            start = new DateTime(startMonth.Year, startMonth.Month, 1);
            // Months are keyed by their first day, so a later period for the same month overwrites
            // an earlier one.
            if (result != null) foreach (var p in result.Months) forecast[new DateTime(p.Month.Year,p.Month.Month,1)] = Pick(p, scenario);
            if (snapshot != null) foreach (var m in snapshot.Months) actual[new DateTime(m.Month.Year,m.Month.Month,1)] = m;
            // Only forecast values count here; snapshot history alone still leaves the plan empty.
            IsEmpty = forecast.Count == 0 || forecast.Values.All(x => x <= 0);
            // This fallback is the scenario value of the earliest forecast period, not of the
            // start month.
            firstForecast = result != null && result.Months.Count > 0 ? Pick(result.Months.OrderBy(x=>x.Month).First(), scenario) : 0;
            var actualWithSales = actual.Values.Where(x => x.Sales > 0).ToList();
            // Only months with positive sales enter the average; with none it is 0.
            actualAverage = actualWithSales.Count == 0 ? 0 : actualWithSales.Average(x => x.Sales);
        }
        /// <summary>
        /// For example, a month missing from both dictionaries gets actualAverage if it is before
        /// start, otherwise firstForecast. Negative forecast or actual sales are clamped to 0.
        /// </summary>
        public decimal SalesFor(DateTime month) { month = new DateTime(month.Year, month.Month, 1); decimal f; if (forecast.TryGetValue(month, out f)) return Math.Max(0, f); ProjectionInputMonth a; if (actual.TryGetValue(month, out a)) return Math.Max(0, a.Sales); return month < start ? actualAverage : firstForecast; }
        /// <summary>
        /// Returns the snapshot month only when the forecast has no entry for it, so a forecast
        /// always hides actuals.
        /// </summary>
        public ProjectionInputMonth ActualFor(DateTime month) { month = new DateTime(month.Year, month.Month, 1); ProjectionInputMonth a; return forecast.ContainsKey(month) || !actual.TryGetValue(month, out a) ? null : a; }
        /// <summary>
        /// Any scenario other than Conservative or Optimistic uses Expected.
        /// </summary>
        private static decimal Pick(SalesForecastPeriod p, SalesScenarioKind kind) { return kind == SalesScenarioKind.Conservative ? p.Conservative : (kind == SalesScenarioKind.Optimistic ? p.Optimistic : p.Expected); }
    }

    public static class SalesCashMovementBuilder
    {
        public static IList<CashMovement> Build(DateTime start, int horizonDays, SalesForecastResult forecast, ProjectionSnapshot snapshot, SalesScenarioKind scenario, ProjectionAssumptions assumptions, int collectionDays, int paymentDays)
        {
            var result = new List<CashMovement>();
            var plan = new SalesPlan(forecast, snapshot, new DateTime(start.Year, start.Month, 1), scenario);
            // An empty plan yields no movements at all, even when the snapshot has sales.
            if (plan.IsEmpty) return result;
            SalesDrivers drivers = SalesDrivers.FromSnapshot(snapshot, 12);
            // For example, 5 percent gives 1.05, and null assumptions give 1.
            decimal purchaseGrowth = 1 + (assumptions == null ? 0 : assumptions.PurchaseGrowthPercent) / 100m;
            var end = start.Date.AddDays(horizonDays);
            for (DateTime d = start.Date; d < end; d = d.AddDays(1))
            {
                // For example, 31,000 in a 31-day month gives 1,000 per day.
                decimal daily = plan.SalesFor(new DateTime(d.Year, d.Month, 1)) / DateTime.DaysInMonth(d.Year, d.Month);
                // A negative lag is treated as 0, though the description still shows the raw
                // value.
                DateTime sc = d.AddDays(Math.Max(0, collectionDays));
                decimal inc = Math.Round(daily * (1 + drivers.ItbisSalesRate), 2);
                // Movements dated at or after end are dropped. With a 30-day lag and a 90-day
                // horizon, only the first 60 days' sales are collected.
                if (inc > 0 && sc < end) result.Add(new CashMovement { Date = sc, Description = "Ventas proyectadas del " + d.ToString("dd/MM") + " (cobro a " + collectionDays + " días)", Amount = inc, Category = "Ventas proyectadas", Source = "Proyección de ventas" });
                DateTime pd = d.AddDays(Math.Max(0, paymentDays));
                // For example, 1,000 × 0.6 × 1.05 × 1.18 = 743.40.
                decimal outflow = Math.Round(daily * drivers.PurchasesToSalesRatio * purchaseGrowth * (1 + drivers.ItbisPurchasesRate), 2);
                if (outflow > 0 && pd < end) result.Add(new CashMovement { Date = pd, Description = "Compras proyectadas del " + d.ToString("dd/MM") + " (pago a " + paymentDays + " días)", Amount = -outflow, Category = "Compras proyectadas", Source = "Proyección de ventas" });
            }
            return result;
        }
    }
}
