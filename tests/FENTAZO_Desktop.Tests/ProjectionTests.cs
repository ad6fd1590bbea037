/*
 * Exercises the fiscal projection services: a tax projection from saved 606 and 607 period totals
 * plus a sales forecast, the annual income-tax provision, filling the tax calendar from projected
 * amounts, and the PDF export. The first test inserts period rows directly and snapshots them. It
 * then loads the 607 sales history through the provider registry, forecasts from March, projects
 * from February and saves the run.
 */
using FENTAZO_Desktop.Services.Projection;
using Xunit;

public class ProjectionTests
{
    private static readonly DateTime Feb = new DateTime(2026, 2, 1);

    // The fiscal projection as its window joins it with "today" in February 2026: snapshot of the saved 606/607
    // periods, 607 sales history, sales forecast from March, tax projection from February.
    [Fact]
    public void ProjectionFromSaved606And607GivesTheMonthlyItbisAndIsr()
    {
        var db = TestDb.Create();
        // Only the period summary rows are inserted, one per month, with positional parameters
        // from @0 onward.
        const string sales = "INSERT INTO Formato607_Periodos(PeriodoMes,PeriodoAno,FechaGeneracion,TotalDocumentos,TotalVentasLocal,TotalImpuestosLocal) VALUES(@0,@1,@2,@3,@4,@5)";
        const string purchases = "INSERT INTO Formato606_Periodos(PeriodoMes,PeriodoAno,FechaGeneracion,TotalFacturado,TotalITBIS,TotalITBISRetenido,TotalRetenciones) VALUES(@0,@1,@2,@3,@4,@5,@6)";
        db.ExecuteNonQuery(sales, 1, 2026, "2026-02-01", 10, 100000, 18000);
        db.ExecuteNonQuery(sales, 2, 2026, "2026-03-01", 12, 200000, 36000);
        db.ExecuteNonQuery(purchases, 1, 2026, "2026-02-01", 50000, 9000, 1000, 500);
        db.ExecuteNonQuery(purchases, 2, 2026, "2026-03-01", 70000, 12600, 2000, 1500);
        var repository = new ProjectionRepository(db);
        var profile = repository.LoadProfile();
        var snapshot = repository.CreateSnapshot(new DateTime(2026, 2, 28), 12);
        var history = new SalesHistoryProviderRegistry(new ISalesHistoryProvider[] { new Formato607SalesHistoryProvider(db) })
            .Resolve(SalesSourceTypes.Formato607).Load(new SalesHistoryRequest { CutoffDate = new DateTime(2026, 2, 28), HistoryMonths = 12 }).Series;
        // The history is January at 100,000 and February at 200,000. The forecast from March
        // continues that rise to the 300,000 checked below.
        var forecast = new SalesProjectionEngine().Calculate(history, Feb.AddMonths(1));
        var assumptions = new ProjectionAssumptions { ProjectedNetMarginPercent = 10m, PriorYearGrossIncome = 10000000m, PriorYearIncomeTax = 100000m, MonthlyPayrollWithholding = 3000m, TaxableAssets = 30000000m };

        var result = new TaxProjectionEngine(new DominicanFiscalRuleProvider()).Calculate(snapshot, profile, assumptions, Feb, forecast, SalesScenarioKind.Expected);
        repository.SaveRun(result);

        // The snapshot holds January and February, the two saved periods. The result starts at
        // February, the date passed as today, so index 10 is December and index 11 is January of
        // the next year.
        Assert.Equal(2, snapshot.Months.Count);
        var feb = result.Months[0];   // the saved February: 36,000 - 12,600 - 2,000
        Assert.Equal(new[] { 21400m, 4500m, 12500m }, new[] { feb.Itbis, feb.Ir17, feb.IncomeTaxAdvance });
        var mar = result.Months[1];   // trend 300,000 x (18% - 40% x 18% - 40% x 2.5%), IR-17 3,000 + 2,000
        Assert.Equal(new[] { 300000m, 29400m, 5000m }, new[] { mar.ProjectedSales, mar.Itbis, mar.Ir17 });
        var dec = result.Months[10];  // 27% of 10% of 7,800,000; assets 1% of 30,000,000 less ISR
        // 27 % of 780,000 is 210,600, and 300,000 - 210,600 = 89,400.
        Assert.Equal(new[] { 117600m, 210600m, 89400m }, new[] { dec.Itbis, dec.AnnualIncomeTax, dec.AssetTax });
        Assert.Equal(17550m, result.Months[11].IncomeTaxAdvance);  // next year: 210,600 / 12
        // SaveRun writes one obligation row per projected month, twelve in all.
        Assert.Equal(12, db.ExecuteQuery("SELECT * FROM ProjectedTaxObligation WHERE RunId=@0", result.RunId).Rows.Count);
    }

    [Fact]
    public void ProvisionAccumulatesTheYearAndPaysTheBalanceAtClose()
    {
        // There are two months, January and the February of the close, each with 1,000,000 of
        // projected sales and 5,000 of advances paid.
        var months = new[] { Feb.AddMonths(-1), Feb }.Select(m => new IncomeTaxProvisionMonthInput { Month = m, ProjectedSales = 1000000m, AdvancesPaid = 5000m }).ToList();
        var request = new IncomeTaxProvisionRequest { FiscalClose = new DateTime(2026, 2, 28), NetMarginPercent = 10m, PriorYearGrossIncome = 1000000m, PriorYearIncomeTax = 10000m, PriorYearBalanceInFavor = 3000m, Months = months };

        var result = new IncomeTaxProvisionEngine(new DominicanFiscalRuleProvider()).Calculate(request);

        // 10 % of 1,000,000 is 100,000 of profit, and 27 % of that is 27,000 of expense each
        // month.
        Assert.Equal(new[] { 27000m, 27000m }, result.Months.Select(x => x.IncomeTaxExpense));
        // January pays only its advance. February, the closing month, pays its 5,000 advance plus
        // the 44,000 balance.
        Assert.Equal(new[] { 5000m, 49000m }, result.Months.Select(x => x.CashTaxPayment));
        // The 54,000 liability is both months' expense and the 10,000 of prepayments is both
        // advances, leaving 44,000 payable.
        Assert.Equal(new[] { 54000m, 10000m, 44000m, 1000m }, new[] { result.IncomeTaxLiability, result.IncomeTaxPrepayments, result.NetIncomeTaxPayable, result.NextMonthlyAdvance });
        Assert.Equal(54000m, result.SuggestedEntry.Single(x => x.Account == "Gasto de ISR").Debit);
    }

    [Fact]
    public void CalendarTakesTheProjectedAmounts()
    {
        // The calendar is laid out from December 2026 with an empty holiday set.
        var calendar = new FiscalCalendarService(new DominicanFiscalRuleProvider()).Build(new DateTime(2026, 12, 1), 1, new FiscalCompanyProfile(), new HashSet<DateTime>());
        var projection = new ProjectionResult { Months = { new ProjectedTaxObligation { Month = new DateTime(2026, 12, 1), Itbis = 100m, Ir17 = 20m, IncomeTaxAdvance = 30m, AnnualIncomeTax = 400m, AssetTax = 50m } } };

        ProjectionCalendarApplier.Apply(calendar, projection, new FiscalCompanyProfile());

        var amounts = calendar.ToDictionary(x => x.FormCode, x => x.Amount);
        // Each projected field goes to its form code. 606 has no projected field, so it stays at
        // 0.
        Assert.Equal(new[] { 100m, 20m, 30m, 400m, 50m, 0m }, new[] { amounts["IT-1"], amounts["IR-17"], amounts["ANT"], amounts["IR-2"], amounts["ACT"], amounts["606"] });
    }

    [Fact]
    public void ExportWritesThePdf()
    {
        var result = new ProjectionResult { SnapshotId = "s1", Months = { new ProjectedTaxObligation { Month = Feb, Itbis = 100m, Ir17 = 20m } } };
        string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");

        new ProjectionExportService().ExportPdf(pdf, result, new CashFlowProjectionPeriod[0]);

        // A PDF file starts with the %PDF header, which is enough to show the writer produced one.
        Assert.Equal("%PDF", File.ReadAllText(pdf).Substring(0, 4));
    }
}
