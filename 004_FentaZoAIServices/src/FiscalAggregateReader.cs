/*
 * Builds the fiscal input for a projection from a tenant SQLite database opened read-only.
 * BuildAsync loads monthly sales and purchase totals through LoadPeriodsAsync, picks the requested
 * month out of them and computes a deterministic ITBIS payable estimate from that month alone. It
 * returns both the payload, which carries the monthly history and any data-quality notes, and the
 * deterministic figures.
 */
using Microsoft.Data.Sqlite;
using FentaZo.AI.Contracts;

namespace FentaZo.AI.Services;

public sealed class FiscalAggregateReader : IFiscalAggregateReader
{
    public async Task<(FiscalAggregatePayload Payload, DeterministicProjection Deterministic)> BuildAsync(
        string companyId,
        string tenantDbPath,
        string period,
        int monthsBack,
        CancellationToken ct)
    {
        var payload = new FiscalAggregatePayload
        {
            CompanyId = companyId,
            Period = period,
        };

        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = tenantDbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared,
        }.ToString();

        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync(ct);

        var periods = await LoadPeriodsAsync(conn, monthsBack, ct);
        payload.Periods.AddRange(periods);
        // period must match the zero-padded year, dash, two-digit month form the query produces; a
        // month outside the loaded window or with no rows becomes an all-zero aggregate.
        payload.CurrentMonthPartial = periods.FirstOrDefault(x => x.Month == period) ?? new FiscalPeriodAggregate { Month = period };

        var det = new DeterministicProjection
        {
            ItbisSales = payload.CurrentMonthPartial.ItbisSales,
            ItbisPurchases = payload.CurrentMonthPartial.ItbisPurchases,
            Withholdings = payload.CurrentMonthPartial.Withholdings,
        };
        // Payable is sales tax minus purchase tax minus withholdings, floored at zero: sales 100,
        // purchases 70 and withholdings 40 give -10, which is stored as 0.
        det.ItbisPayableEstimated = det.ItbisSales - det.ItbisPurchases - det.Withholdings;

        if (det.ItbisPayableEstimated < 0)
        {
            det.ItbisPayableEstimated = 0;
        }

        // Fewer than three loaded months marks the data as low quality; since the query asks for
        // at least six, this happens only when the tenant database holds fewer than three distinct
        // months.
        if (payload.Periods.Count < 3)
        {
            payload.Assumptions["data_quality"] = "low";
            payload.Assumptions["note"] = "Insufficient historical periods for robust projection.";
        }

        return (payload, det);
    }

    private static async Task<List<FiscalPeriodAggregate>> LoadPeriodsAsync(SqliteConnection conn, int monthsBack, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // Month keys come from the union of both period tables, so a month with only sales or only
        // purchases still appears; the left joins plus COALESCE fill the missing side with zeros,
        // and each side sums all rows for its month.
        cmd.CommandText = """
SELECT p.month_key AS month,
       COALESCE(s.sales, 0) AS sales,
       COALESCE(s.itbis_sales, 0) AS itbis_sales,
       COALESCE(s.sales_invoice_count, 0) AS sales_invoice_count,
       COALESCE(b.purchases, 0) AS purchases,
       COALESCE(b.itbis_purchases, 0) AS itbis_purchases,
       COALESCE(b.withholdings, 0) AS withholdings,
       COALESCE(b.purchase_invoice_count, 0) AS purchase_invoice_count
FROM (
    SELECT DISTINCT printf('%04d-%02d', PeriodoAno, PeriodoMes) AS month_key
    FROM Formato607_Periodos
    UNION
    SELECT DISTINCT printf('%04d-%02d', PeriodoAno, PeriodoMes) AS month_key
    FROM Formato606_Periodos
) p
LEFT JOIN (
    SELECT printf('%04d-%02d', PeriodoAno, PeriodoMes) AS month_key,
           SUM(COALESCE(TotalVentasLocal, 0)) AS sales,
           SUM(COALESCE(TotalImpuestosLocal, 0)) AS itbis_sales,
           SUM(COALESCE(TotalDocumentos, 0)) AS sales_invoice_count
    FROM Formato607_Periodos
    GROUP BY 1
) s ON s.month_key = p.month_key
LEFT JOIN (
    SELECT printf('%04d-%02d', PeriodoAno, PeriodoMes) AS month_key,
           SUM(COALESCE(TotalFacturado, 0)) AS purchases,
           SUM(COALESCE(TotalITBIS, 0)) AS itbis_purchases,
           SUM(COALESCE(TotalRetenciones, 0)) AS withholdings,
           SUM(COALESCE(TotalDocumentos, 0)) AS purchase_invoice_count
    FROM Formato606_Periodos
    GROUP BY 1
) b ON b.month_key = p.month_key
ORDER BY p.month_key DESC
LIMIT $monthsBack;
""";
        // monthsBack is held between 6 and 12, so asking for 3 loads up to six months and asking
        // for 24 loads up to twelve.
        cmd.Parameters.AddWithValue("$monthsBack", Math.Clamp(monthsBack, 6, 12));

        var items = new List<FiscalPeriodAggregate>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            items.Add(new FiscalPeriodAggregate
            {
                Month = reader.GetString(0),
                Sales = Convert.ToDecimal(reader.GetValue(1)),
                ItbisSales = Convert.ToDecimal(reader.GetValue(2)),
                SalesInvoiceCount = reader.GetInt32(3),
                Purchases = Convert.ToDecimal(reader.GetValue(4)),
                ItbisPurchases = Convert.ToDecimal(reader.GetValue(5)),
                Withholdings = Convert.ToDecimal(reader.GetValue(6)),
                PurchaseInvoiceCount = reader.GetInt32(7),
            });
        }

        // The query reads the newest months first so that LIMIT keeps the latest ones, and
        // reversing returns them oldest first.
        items.Reverse();
        return items;
    }
}
