/*
 * Derives ratio drivers from the most recent months with positive sales in a snapshot: ITBIS on
 * sales and purchases as shares of sales, ITBIS and withholdings as shares of purchases, and gross
 * margin from sales less purchases.
 */
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Services.Projection
{
    public sealed class SalesDrivers
    {
        public int MonthsUsed { get; set; }
        public decimal ItbisSalesRate { get; set; }
        public decimal PurchasesToSalesRatio { get; set; }
        public decimal ItbisPurchasesRate { get; set; }
        public decimal ItbisWithheldRate { get; set; }
        public decimal IsrWithheldRate { get; set; }
        public decimal GrossMarginPercent { get; set; }

        public static SalesDrivers FromSnapshot(ProjectionSnapshot snapshot, int maxMonths = 12)
        {
            // A null snapshot gives an empty list. Otherwise months with positive sales are taken
            // newest first, up to maxMonths.
            var months = snapshot == null ? new List<ProjectionInputMonth>() : snapshot.Months.Where(x => x.Sales > 0m).OrderByDescending(x => x.Month).Take(maxMonths).ToList();
            var result = new SalesDrivers { MonthsUsed = months.Count };
            // With no sales, every rate stays zero but MonthsUsed is still reported.
            decimal sales = months.Sum(x => x.Sales); if (sales <= 0m) return result;
            decimal purchases = months.Sum(x => x.Purchases);
            result.ItbisSalesRate = months.Sum(x => x.ItbisSales) / sales;
            result.PurchasesToSalesRatio = purchases / sales;
            // The purchase-based rates stay zero when purchases are zero or negative, which avoids
            // dividing by zero.
            if (purchases > 0m)
            {
                result.ItbisPurchasesRate = months.Sum(x => x.ItbisPurchases) / purchases;
                result.ItbisWithheldRate = months.Sum(x => x.ItbisWithheld) / purchases;
                result.IsrWithheldRate = months.Sum(x => x.IsrWithheld) / purchases;
            }
            // Example: sales of 200 and purchases of 150 give a margin of 25.
            result.GrossMarginPercent = (sales - purchases) / sales * 100m;
            return result;
        }
    }
}
