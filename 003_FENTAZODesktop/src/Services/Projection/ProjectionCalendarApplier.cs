/*
 * Fills in the Amount of each fiscal calendar obligation from a projection. Monthly forms take the
 * projected month whose "yyyy-MM" text equals the obligation's Period. The annual forms IR-2 and
 * ACT take the month that matches the profile's fiscal-year-end month, in the year whose text
 * equals Period.
 */
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Services.Projection
{
    public static class ProjectionCalendarApplier
    {
        public static void Apply(IEnumerable<FiscalObligation> calendar, ProjectionResult projection, FiscalCompanyProfile profile)
        {
            if (calendar == null || projection == null) return;
            foreach (FiscalObligation o in calendar)
            {
                var pm = projection.Months.FirstOrDefault(x => o.Period == x.Month.ToString("yyyy-MM"));
                if (pm != null)
                {
                    // A form code not listed here, or a period with no projected month, leaves
                    // Amount as it was.
                    if (o.FormCode == "IT-1") o.Amount = pm.Itbis;
                    else if (o.FormCode == "IR-17") o.Amount = pm.Ir17;
                    else if (o.FormCode == "609") o.Amount = pm.ForeignWithholding609;
                    else if (o.FormCode == "ANT") o.Amount = pm.IncomeTaxAdvance;
                }
                if (profile != null && (o.FormCode == "IR-2" || o.FormCode == "ACT"))
                {
                    // With no matching year-end month, the obligation keeps its previous Amount.
                    var endMonth = projection.Months.FirstOrDefault(x => x.Month.Month == profile.FiscalYearEndMonth && x.Month.ToString("yyyy") == o.Period);
                    if (endMonth != null) o.Amount = o.FormCode == "IR-2" ? endMonth.AnnualIncomeTax : endMonth.AssetTax;
                }
            }
        }
    }
}
