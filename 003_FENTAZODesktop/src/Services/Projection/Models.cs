/*
 * Holds the data shapes and services that project Dominican tax obligations and cash balances over
 * a forward horizon. The rule provider supplies the rule package version, the corporate income tax
 * rate and business-day shifting, and it is the only dependency of both the calendar service and
 * the tax engine. The calendar turns a start month into dated monthly and annual filing
 * obligations. The tax engine turns a snapshot of monthly history plus assumptions into twelve
 * ProjectedTaxObligation rows, and its second overload drives those rows from a sales plan
 * instead. The cash-flow engine walks thirteen weeks of movements and due obligations against a
 * running balance, while the scenario and audit services copy assumptions and render a month's
 * trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Services.Projection
{
    /// <summary>
    /// One projected month. Total adds only the six tax components, so ProjectedSales and
    /// ProjectedPurchases are carried for display and tracing and never enter the sum.
    /// </summary>
    public sealed class ProjectedTaxObligation
    {
        public DateTime Month { get; set; }
        public decimal Itbis { get; set; }
        public decimal Ir17 { get; set; }
        public decimal ForeignWithholding609 { get; set; }
        public decimal IncomeTaxAdvance { get; set; }
        public decimal AnnualIncomeTax { get; set; }
        public decimal AssetTax { get; set; }
        public decimal ProjectedSales { get; set; }
        public decimal ProjectedPurchases { get; set; }
        public decimal Total => Itbis + Ir17 + ForeignWithholding609 + IncomeTaxAdvance + AnnualIncomeTax + AssetTax;
        /// <summary>
        /// Readable formula text for the month; the audit service appends the formatted Total to
        /// it.
        /// </summary>
        public string? Trace { get; set; }
    }

    public sealed class ProjectionWarning
    {
        public string Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
    }

    public sealed class ProjectionResult
    {
        /// <summary>
        /// Each instance gets a fresh 32-character hex GUID, so every run has its own identifier
        /// unless the caller overwrites it.
        /// </summary>
        public string RunId { get; set; } = Guid.NewGuid().ToString("N");
        public string SnapshotId { get; set; }
        public string RuleVersion { get; set; }
        /// <summary>
        /// Local clock time, not UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public IList<ProjectedTaxObligation> Months { get; set; } = new List<ProjectedTaxObligation>();
        public IList<ProjectionWarning> Warnings { get; set; } = new List<ProjectionWarning>();
        /// <summary>
        /// The engines set this to the rounded sum of every month's Total.
        /// </summary>
        public decimal TotalTax { get; set; }
    }

    public sealed class CashMovement
    {
        public string TxnID { get; set; }
        public DateTime Date { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The sign gives the direction: the cash-flow engine counts positive amounts as inflows
        /// and negative ones as outflows.
        /// </summary>
        public decimal Amount { get; set; }
        public string Category { get; set; }
        public string Source { get; set; }
    }

    public sealed class CashFlowProjectionPeriod
    {
        public int Week { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal Inflows { get; set; }
        public decimal OperatingOutflows { get; set; }
        public decimal TaxOutflows { get; set; }
        public decimal ClosingBalance { get; set; }
        public decimal MinimumCash { get; set; }
        /// <summary>
        /// How far ClosingBalance falls below MinimumCash, floored at zero.
        /// </summary>
        public decimal Shortfall { get; set; }
    }

    public sealed class ProjectionScenario
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool IsLocked { get; set; }
        public ProjectionAssumptions Assumptions { get; set; } = new();
    }

    /// <summary>
    /// A new profile closes its fiscal year on December 31; the other defaults are the table's.
    /// </summary>
    public sealed class FiscalCompanyProfile
    {
        public string TaxpayerType { get; set; } = "Persona jurídica";
        public string TaxRegime { get; set; } = "Ordinario";
        /// <summary>
        /// Callers clamp the day with DateTime.DaysInMonth, so month 2 with day 31 becomes the last
        /// day of February.
        /// </summary>
        public int FiscalYearEndMonth { get; set; } = 12;
        public int FiscalYearEndDay { get; set; } = 31;
        public string EconomicActivity { get; set; }
        public decimal AnnualRevenueReference { get; set; }
        public bool IsWithholdingAgent { get; set; } = true;
        public bool IsLargeTaxpayer { get; set; }
        public string Currency { get; set; } = "DOP";
        public decimal MinimumCash { get; set; }
    }

    public sealed class FiscalRuleVersion
    {
        public string PackageVersion { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public string Source { get; set; }
    }

    public sealed class FiscalObligation
    {
        public string TaxCode { get; set; }
        public string FormCode { get; set; }
        public string Period { get; set; }
        public DateTime DueDate { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Every obligation starts in the projected status.
        /// </summary>
        public string Status { get; set; } = "Proyectado";
        public string Formula { get; set; }
        public string RuleVersion { get; set; }
        public string Source { get; set; }
    }

    public sealed class ProjectionAssumptions
    {
        /// <summary>
        /// Percentages are whole numbers: 10 means ten percent and is applied as 1 + value/100.
        /// </summary>
        public decimal SalesGrowthPercent { get; set; }
        public decimal PurchaseGrowthPercent { get; set; }
        public decimal AnnualTaxableProfit { get; set; }
        public decimal PriorYearGrossIncome { get; set; }
        public decimal PriorYearIncomeTax { get; set; }
        public decimal PriorYearTaxCredits { get; set; }
        public decimal TaxableAssets { get; set; }
        public decimal IsrCredits { get; set; }
        public decimal PreviousItbisCredit { get; set; }
        public decimal MonthlyPayrollWithholding { get; set; }
        public decimal MonthlyForeignPaymentWithholding { get; set; }
        /// <summary>
        /// Used only when AnnualTaxableProfit is not positive, as a percentage of projected gross
        /// income; a negative value counts as zero.
        /// </summary>
        public decimal ProjectedNetMarginPercent { get; set; }
    }

    public sealed class ProjectionInputMonth
    {
        public DateTime Month { get; set; }
        public decimal Sales { get; set; }
        /// <summary>
        /// ITBIS tax amounts, kept apart from the Sales and Purchases bases; the engines net these
        /// ITBIS fields against each other.
        /// </summary>
        public decimal ItbisSales { get; set; }
        public decimal Purchases { get; set; }
        public decimal ItbisPurchases { get; set; }
        public decimal ItbisWithheld { get; set; }
        public decimal IsrWithheld { get; set; }
    }

    public sealed class ProjectionSnapshot
    {
        /// <summary>
        /// Copied into each result's SnapshotId, which ties a projection to the inputs it used.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string RuleVersion { get; set; }
        public IList<ProjectionInputMonth> Months { get; set; } = new List<ProjectionInputMonth>();
        /// <summary>
        /// Each engine appends these issues unchanged at the end of the result's Warnings.
        /// </summary>
        public IList<ProjectionWarning> Issues { get; set; } = new List<ProjectionWarning>();
    }

    public sealed class DominicanFiscalRuleProvider : IFiscalRuleProvider
    {
        public const string CurrentVersion = "DO-2026.1";
        /// <summary>
        /// Builds a new instance describing CurrentVersion on every call; its PackageVersion and
        /// Source are copied onto obligations and results.
        /// </summary>
        public FiscalRuleVersion GetVersion(DateTime date) => new()
        {
            PackageVersion = CurrentVersion,
            EffectiveFrom = new DateTime(2026,1,1),
            Source = "DGII / Codigo Tributario. Validar antes de publicar el paquete."
        };
        /// <summary>
        /// Returns 30% only when the reference revenue reaches one billion and the year end also
        /// falls inside the window the condition checks; any other case gets 27%. Example: revenue
        /// 1,200,000,000 with a year end inside the window gives .30, while 999,999,999 gives .27.
        /// </summary>
        public decimal GetCorporateIncomeTaxRate(FiscalCompanyProfile profile,DateTime fiscalYearEnd)
            => profile.AnnualRevenueReference >= 1000000000m && fiscalYearEnd>=new DateTime(2026,6,30) && fiscalYearEnd.Year<=2028 ? .30m : .27m;
        public DateTime MoveToBusinessDay(DateTime date,ISet<DateTime> holidays)
        {
            var d=date.Date;
            while(d.DayOfWeek==DayOfWeek.Saturday || d.DayOfWeek==DayOfWeek.Sunday || (holidays!=null && holidays.Contains(d))) d=d.AddDays(1);
            return d;
        }
    }

    public sealed class FiscalCalendarService : IFiscalCalendarService
    {
        private readonly IFiscalRuleProvider rules;
        public FiscalCalendarService(IFiscalRuleProvider rules){this.rules=rules;}
        /// <summary>
        /// Each month of the horizon adds seven obligations and the year adds two annual ones, so
        /// the result holds 7 × months + 2 rows; a zero or negative months count leaves only the
        /// annual pair.
        /// </summary>
        public IList<FiscalObligation> Build(DateTime from,int months,FiscalCompanyProfile profile,ISet<DateTime> holidays)
        {
            // Normalizing to the first of the month means a mid-month from date still covers its
            // whole month.
            var r=new List<FiscalObligation>();var ver=rules.GetVersion(from);var first=new DateTime(from.Year,from.Month,1);
            for(int i=0;i<months;i++)
            {
                var p=first.AddMonths(i);var next=p.AddMonths(1);
                // Add puts the due day in the month after the period. For a March period, IR-17
                // falls on April 10 and IT-1 on April 20, each then shifted to a business day.
                Add(r,"IR17","IR-17",p,10,next,ver,holidays);Add(r,"ITBIS","IT-1",p,20,next,ver,holidays);
                Add(r,"606","606",p,15,next,ver,holidays);Add(r,"607","607",p,15,next,ver,holidays);
                Add(r,"608","608",p,15,next,ver,holidays);Add(r,"609","609",p,15,next,ver,holidays);
                // Unlike the others, the advance falls due on the 15th of the period month itself.
                r.Add(New("ANTICIPO","ANT",p.ToString("yyyy-MM"),rules.MoveToBusinessDay(new DateTime(p.Year,p.Month,15),holidays),ver,"Anticipo mensual del ISR, dia 15. Validar fecha con la DGII"));
            }
            // The closing year rolls forward when the horizon starts after the year-end month. A
            // July start with a June year end closes the following June; a March start with a
            // December year end closes that same December.
            var closing=first.Month>profile.FiscalYearEndMonth?first.Year+1:first.Year;
            var yearEnd=new DateTime(closing,profile.FiscalYearEndMonth,Math.Min(profile.FiscalYearEndDay,DateTime.DaysInMonth(closing,profile.FiscalYearEndMonth)));
            // Both annual filings share one due date, 120 days after the close and then shifted to
            // a business day. A December 31 close lands on April 30 when the next February has 28
            // days.
            var filing=rules.MoveToBusinessDay(yearEnd.AddDays(120),holidays);
            r.Add(New("ISR","IR-2",yearEnd.ToString("yyyy"),filing,ver,"120 dias despues del cierre"));
            r.Add(New("ACTIVOS","ACT",yearEnd.ToString("yyyy"),filing,ver,"120 dias despues del cierre"));
            // OrderBy is stable, so obligations with the same due date keep their insertion order.
            return r.OrderBy(x=>x.DueDate).ToList();
        }
        /// <summary>
        /// period supplies the yyyy-MM label, while next and day form the raw due date before
        /// shifting.
        /// </summary>
        private void Add(ICollection<FiscalObligation> target,string tax,string form,DateTime period,int day,DateTime next,FiscalRuleVersion version,ISet<DateTime> holidays)
            => target.Add(New(tax,form,period.ToString("yyyy-MM"),rules.MoveToBusinessDay(new DateTime(next.Year,next.Month,day),holidays),version,"Vencimiento mensual"));
        private static FiscalObligation New(string tax,string form,string period,DateTime due,FiscalRuleVersion v,string formula)
            => new(){TaxCode=tax,FormCode=form,Period=period,DueDate=due,RuleVersion=v.PackageVersion,Source=v.Source,Formula=formula};
    }

    public sealed class TaxProjectionEngine : ITaxProjectionEngine
    {
        private readonly IFiscalRuleProvider rules;
        public TaxProjectionEngine(IFiscalRuleProvider rules){this.rules=rules;}
        /// <summary>
        /// Projects from history alone. It averages the snapshot's ITBIS columns and applies the
        /// growth percentages, so every month starts from the same figures and only the carried
        /// credit changes between months.
        /// </summary>
        public ProjectionResult Calculate(ProjectionSnapshot snapshot,FiscalCompanyProfile profile,ProjectionAssumptions a,DateTime startMonth)
        {
            if(snapshot==null) throw new ArgumentNullException(nameof(snapshot));
            var result=new ProjectionResult{SnapshotId=snapshot.Id,RuleVersion=rules.GetVersion(startMonth).PackageVersion};
            var months=snapshot.Months.OrderBy(x=>x.Month).ToList();
            // With an empty snapshot the averages are zero; Average would throw on an empty
            // sequence.
            var latestSales=months.Count==0?0:months.Average(x=>x.ItbisSales);
            var latestPurchases=months.Count==0?0:months.Average(x=>x.ItbisPurchases);
            var latestWithheldPurchases=months.Count==0?0:months.Average(x=>x.ItbisWithheld);
            // A negative opening credit is ignored.
            decimal carry=Math.Max(0,a.PreviousItbisCredit);
            // Prior-year effective rate; a zero base gives 0 instead of dividing by zero.
            var annualTaxRate=a.PriorYearGrossIncome==0?0m:a.PriorYearIncomeTax/a.PriorYearGrossIncome;
            // Above a 1.5% effective rate the prior tax is the base, otherwise 1.5% of gross
            // income, and credits are then subtracted. Example: gross 10,000,000 and tax 120,000
            // give 1.2%, so the base is 150,000; less 30,000 of credits this leaves 120,000, and
            // the monthly advance becomes 10,000.
            var prior=(annualTaxRate>0.015m ? a.PriorYearIncomeTax : a.PriorYearGrossIncome*.015m)-a.PriorYearTaxCredits;
            var advance=Math.Max(0,prior)/12m;
            for(int i=0;i<12;i++)
            {
                var m=new DateTime(startMonth.Year,startMonth.Month,1).AddMonths(i);
                var sales=latestSales*(1+a.SalesGrowthPercent/100m);
                var purchases=latestPurchases*(1+a.PurchaseGrowthPercent/100m);
                // Example: debit 100, deductible 150, withheld 0 and carry 0 give net -50, so
                // ITBIS is 0 and 50 carries forward. The next month, with debit 120 and deductible
                // 40, gives 120 - 40 - 50 = 30.
                var net=sales-purchases-latestWithheldPurchases-carry;
                var month=new ProjectedTaxObligation{Month=m,Itbis=R(Math.Max(0,net)),Ir17=R(Math.Max(0,a.MonthlyPayrollWithholding)),ForeignWithholding609=R(Math.Max(0,a.MonthlyForeignPaymentWithholding)),IncomeTaxAdvance=R(advance),Trace="ITBIS = debito - deducible - retenciones - saldo; anticipo segun TET."};
                // Only an excess of credit over debit carries forward; a positive net is paid that
                // month and leaves no credit.
                carry=Math.Max(0,-net);
                // Twelve consecutive months contain the year-end month exactly once, so annual
                // income tax and asset tax each land in a single row.
                if(m.Month==profile.FiscalYearEndMonth)
                {
                    var closeDate=new DateTime(m.Year,profile.FiscalYearEndMonth,Math.Min(profile.FiscalYearEndDay,DateTime.DaysInMonth(m.Year,profile.FiscalYearEndMonth)));
                    month.AnnualIncomeTax=R(Math.Max(0,a.AnnualTaxableProfit)*rules.GetCorporateIncomeTaxRate(profile,closeDate));
                    // Asset tax is 1% of taxable assets less the larger of that month's rounded
                    // income tax and the ISR credits, floored at zero. Example: assets of
                    // 50,000,000 give 500,000; with income tax of 216,000 the charge is 284,000.
                    month.AssetTax=R(Math.Max(0,a.TaxableAssets*.01m-Math.Max(month.AnnualIncomeTax,a.IsrCredits)));
                }
                result.Months.Add(month);
            }
            result.TotalTax=R(result.Months.Sum(x=>x.Total));
            if(months.Count<3) result.Warnings.Add(new ProjectionWarning{Severity="Alta",Code="HISTORY",Message="Hay menos de tres periodos historicos.",Source="Instantanea fiscal"});
            // Checks the base Sales column, not ItbisSales.
            if(months.Count==0 || months.All(x=>x.Sales==0)) result.Warnings.Add(new ProjectionWarning{Severity="Alta",Code="SALES",Message="No hay ventas historicas para proyectar.",Source="Formato 607"});
            foreach(var w in snapshot.Issues) result.Warnings.Add(w);
            return result;
        }
        /// <summary>
        /// Two decimals, with halves rounded away from zero: 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35.
        /// </summary>
        private static decimal R(decimal v)=>Math.Round(v,2,MidpointRounding.AwayFromZero);

        /// <summary>
        /// Cédula Predictiva: proyecta con los drivers OBSERVADOS del 606/607 (ventas planificadas y
        /// la proporción histórica de compras, ITBIS y retenciones), sin reutilizar el último mes
        /// de forma permanente. Los meses con 606/607 reales (registrados en el plan) conservan sus
        /// valores reales durante todo el horizonte, del primero al último. El ISR anual y el
        /// impuesto de activos se cargan en el mes de cierre del ejercicio.
        /// </summary>
        public ProjectionResult Calculate(ProjectionSnapshot snapshot,FiscalCompanyProfile profile,ProjectionAssumptions a,DateTime startMonth,SalesForecastResult? forecast,SalesScenarioKind scenario)
        {
            if(snapshot==null) throw new ArgumentNullException(nameof(snapshot));
            var plan=new SalesPlan(forecast,snapshot,startMonth,scenario);
            // When the plan reports itself empty, the history-only overload runs instead, and
            // forecast and scenario have no effect.
            if(plan.IsEmpty) return Calculate(snapshot,profile,a,startMonth);
            var result=new ProjectionResult{SnapshotId=snapshot.Id,RuleVersion=rules.GetVersion(startMonth).PackageVersion};
            var drivers=SalesDrivers.FromSnapshot(snapshot,12);
            var first=new DateTime(startMonth.Year,startMonth.Month,1);
            // Growth scales only projected purchases; months with actual data are used as
            // recorded.
            var growth=1+a.PurchaseGrowthPercent/100m;
            // Same year-end rule as the calendar service, so both agree on which month closes the
            // year.
            var fiscalClosing=first.Month>profile.FiscalYearEndMonth?first.Year+1:first.Year;
            var fiscalYearEnd=new DateTime(fiscalClosing,profile.FiscalYearEndMonth,Math.Min(profile.FiscalYearEndDay,DateTime.DaysInMonth(fiscalClosing,profile.FiscalYearEndMonth)));
            // The fiscal year is the twelve months that end with the year-end month; a December
            // year end starts in January of the same year.
            var fiscalStart=new DateTime(fiscalYearEnd.Year,fiscalYearEnd.Month,1).AddMonths(-11);
            // Gross income sums planned sales across that fiscal year, which can include months
            // before startMonth.
            var grossIncome=Enumerable.Range(0,12).Sum(i=>plan.SalesFor(fiscalStart.AddMonths(i)));
            // Example: with no stated profit, gross 10,000,000 at an 8% margin gives taxable
            // 800,000, and at the 27% rate annual tax comes to 216,000.
            var taxable=a.AnnualTaxableProfit>0 ? a.AnnualTaxableProfit : grossIncome*Math.Max(0m,a.ProjectedNetMarginPercent)/100m;
            var annualIncomeTax=taxable*rules.GetCorporateIncomeTaxRate(profile,fiscalYearEnd);
            var grossRate=grossIncome>0?annualIncomeTax/grossIncome:0m;
            // Continuing the example, 216,000 / 10,000,000 = 2.16%, which is above 1.5%, so each
            // advance is 18,000. Below 1.5% the advance would be 1.5% of gross income divided by
            // twelve.
            var advance=(grossRate>0.015m?annualIncomeTax:grossIncome*.015m)/12m;
            var priorRate=a.PriorYearGrossIncome==0?0m:a.PriorYearIncomeTax/a.PriorYearGrossIncome;
            // Same prior-year formula as the history-only overload: credits reduce the base and
            // the result is floored at zero.
            var priorAdvance=Math.Max(0,(priorRate>0.015m?a.PriorYearIncomeTax:a.PriorYearGrossIncome*.015m)-a.PriorYearTaxCredits)/12m;
            var carry=Math.Max(0,a.PreviousItbisCredit);
            for(int i=0;i<12;i++)
            {
                var month=first.AddMonths(i);
                ProjectionInputMonth? actual=plan.ActualFor(month);
                decimal sales,purchases,itbisSales,itbisPurchases,itbisWithheld,isrWithheld;
                if(actual!=null)
                {
                    // Periodo con 606/607 registrados: los reales mandan durante todo el horizonte
                    sales=Math.Max(0,actual.Sales);
                    // Actual bases are floored at zero, but actual ITBIS and withholding amounts
                    // are taken as recorded.
                    purchases=Math.Max(0,actual.Purchases);
                    itbisSales=actual.ItbisSales;
                    itbisPurchases=actual.ItbisPurchases;
                    itbisWithheld=actual.ItbisWithheld;
                    isrWithheld=actual.IsrWithheld;
                }
                else
                {
                    sales=plan.SalesFor(month);
                    // Projected purchases follow sales through the historical ratio and then
                    // growth, and each tax figure is a rate applied to its base. Example: sales
                    // 1,000,000, ratio 0.6 and 5% growth give purchases of 630,000.
                    purchases=sales*drivers.PurchasesToSalesRatio*growth;
                    itbisSales=sales*drivers.ItbisSalesRate;
                    itbisPurchases=purchases*drivers.ItbisPurchasesRate;
                    itbisWithheld=purchases*drivers.ItbisWithheldRate;
                    isrWithheld=purchases*drivers.IsrWithheldRate;
                }
                var net=itbisSales-itbisPurchases-itbisWithheld-carry;
                // Months are first-of-month dates compared with the year-end date, so the closing
                // month itself still uses the prior-year advance; only months after it switch to
                // this year's projected advance.
                bool fiscalFirstYear=month>fiscalYearEnd;
                // Ir17 adds purchase ISR withholding to payroll withholding. The trace is built
                // before carry is updated, so its saldo is the credit coming into this month.
                var projected=new ProjectedTaxObligation
                {
                    Month=month,ProjectedSales=R(sales),ProjectedPurchases=R(purchases),
                    Itbis=R(Math.Max(0,net)),
                    Ir17=R(Math.Max(0,a.MonthlyPayrollWithholding)+isrWithheld),
                    ForeignWithholding609=R(Math.Max(0,a.MonthlyForeignPaymentWithholding)),
                    IncomeTaxAdvance=R(fiscalFirstYear?advance:priorAdvance),
                    Trace=(actual!=null?"Mes con datos reales 606/607. ":"Ventas proyectadas RD$"+R(sales).ToString("N2")+" ("+scenario.ToString()+"). ")+
                        "ITBIS = debito "+R(itbisSales).ToString("N2")+" - deducible "+R(itbisPurchases).ToString("N2")+" - retenido "+R(itbisWithheld).ToString("N2")+" - saldo "+R(carry).ToString("N2")+
                        "; IR-17 = nomina + retenciones de compras; anticipo "+(fiscalFirstYear?"segun ingresos proyectados del ejercicio":"segun ejercicio anterior")+"."
                };
                carry=Math.Max(0,-net);
                // Year and month are both compared because the horizon may reach into the next
                // calendar year.
                if(month.Year==fiscalYearEnd.Year && month.Month==fiscalYearEnd.Month)
                {
                    projected.AnnualIncomeTax=R(annualIncomeTax);
                    projected.AssetTax=R(Math.Max(0,a.TaxableAssets*.01m-Math.Max(projected.AnnualIncomeTax,a.IsrCredits)));
                    // Records whether the taxable base was stated or derived from the margin, so
                    // the audit text shows where the annual figure came from.
                    projected.Trace+=" ISR anual = beneficio "+R(taxable).ToString("N2")+" ("+(a.AnnualTaxableProfit>0?"indicado":"margen neto sobre ingresos proyectados RD$"+R(grossIncome).ToString("N2"))+") x tasa.";
                }
                result.Months.Add(projected);
            }
            result.TotalTax=R(result.Months.Sum(x=>x.Total));
            // Warnings are added in a fixed order, and the snapshot's own issues always come last.
            if(taxable<=0) result.Warnings.Add(new ProjectionWarning{Severity="Media",Code="PROFIT",Message="Sin beneficio gravable ni margen neto: el ISR anual se proyecta en cero y los anticipos del próximo ejercicio usan el 1.5% de los ingresos.",Source="Supuestos"});
            if(a.PriorYearGrossIncome<=0) result.Warnings.Add(new ProjectionWarning{Severity="Media",Code="ADVANCE_BASE",Message="Sin ingresos anuales de referencia en el perfil fiscal: los anticipos del ejercicio en curso se proyectan en cero.",Source="Perfil fiscal"});
            if(drivers.MonthsUsed<6) result.Warnings.Add(new ProjectionWarning{Severity="Media",Code="DRIVERS",Message="Las razones de ITBIS y compras se calculan con "+drivers.MonthsUsed+" mes(es) de 606/607.",Source="Instantánea fiscal"});
            // A zero ratio makes every projected purchase zero, and so every derived deductible
            // and withholding figure as well.
            if(drivers.PurchasesToSalesRatio==0) result.Warnings.Add(new ProjectionWarning{Severity="Alta",Code="NO_606",Message="No hay compras 606 en el historial: ITBIS deducible y retenciones de compras se proyectan en cero.",Source="Formato 606"});
            if(snapshot.Months.Count<3) result.Warnings.Add(new ProjectionWarning{Severity="Alta",Code="HISTORY",Message="Hay menos de tres periodos historicos.",Source="Instantanea fiscal"});
            foreach(var w in snapshot.Issues) result.Warnings.Add(w);
            return result;
        }
    }

    public sealed class CashFlowProjectionEngine : ICashFlowProjectionEngine
    {
        /// <summary>
        /// Builds thirteen consecutive seven-day periods from start. Each closing balance becomes
        /// the next week's opening, so a shortfall in one week lowers every week after it.
        /// </summary>
        public IList<CashFlowProjectionPeriod> Calculate(DateTime start,decimal openingBalance,decimal minimumCash,IEnumerable<CashMovement> movements,IEnumerable<FiscalObligation> taxes)
        {
            // Null movements or taxes count as empty lists.
            var rows=new List<CashFlowProjectionPeriod>();var all=movements?.ToList()??new List<CashMovement>();var duties=taxes?.ToList()??new List<FiscalObligation>();
            decimal opening=openingBalance;var cursor=start.Date;
            for(int week=1;week<=13;week++)
            {
                var end=cursor.AddDays(6);
                bool firstWeek=week==1;
                // Week one has no lower date bound, so movements dated before start are counted
                // there; later weeks take only their own seven days, and anything after week 13 is
                // dropped.
                var inflow=all.Where(x=>(firstWeek || x.Date.Date>=cursor) && x.Date.Date<=end && x.Amount>0).Sum(x=>x.Amount);
                // Negative amounts are summed and negated, so OperatingOutflows is a positive
                // figure.
                var outflow=-all.Where(x=>(firstWeek || x.Date.Date>=cursor) && x.Date.Date<=end && x.Amount<0).Sum(x=>x.Amount);
                // Obligations need a due date inside the week, so those due before start are not
                // pulled into week one.
                var tax=duties.Where(x=>x.DueDate.Date>=cursor && x.DueDate.Date<=end).Sum(x=>x.Amount);
                // Example: opening 100,000, inflows 20,000, outflows 50,000 and taxes 80,000 give
                // a closing balance of -10,000; with a minimum of 25,000 the shortfall is 35,000.
                var closing=opening+inflow-outflow-tax;
                rows.Add(new CashFlowProjectionPeriod{Week=week,From=cursor,To=end,OpeningBalance=opening,Inflows=inflow,OperatingOutflows=outflow,TaxOutflows=tax,ClosingBalance=closing,MinimumCash=minimumCash,Shortfall=Math.Max(0,minimumCash-closing)});
                opening=closing;cursor=end.AddDays(1);
            }
            return rows;
        }
    }

    /// <summary>
    /// One forecast month with conservative, expected and optimistic sales levels.
    /// </summary>
    public sealed class SalesForecastPeriod
    {
        public DateTime Month { get; set; }
        public decimal Conservative { get; set; }
        public decimal Expected { get; set; }
        public decimal Optimistic { get; set; }
        public decimal MonthlyGrowthPercent { get; set; }
        public decimal SeasonalIndex { get; set; }
        public string Basis { get; set; }
    }

    public sealed class SalesForecastSummary
    {
        public int HorizonMonths { get; set; }
        public decimal ConservativeTotal { get; set; }
        public decimal ExpectedTotal { get; set; }
        public decimal OptimisticTotal { get; set; }
    }

    public sealed class SalesForecastResult
    {
        /// <summary>
        /// A new result is stamped with this value unless the caller overwrites AlgorithmVersion.
        /// </summary>
        public const string CurrentAlgorithmVersion = "sales-forecast-2.0";
        public string RunId { get; set; } = Guid.NewGuid().ToString("N");
        public string? SalesHistorySnapshotId { get; set; }
        public DateTime GeneratedAt { get; set; } = DateTime.Now;
        public string AlgorithmVersion { get; set; } = CurrentAlgorithmVersion;
        public string SourceType { get; set; }
        public string SourceLabel { get; set; }
        public string SourceFingerprint { get; set; }
        public int HistoricalMonths { get; set; }
        public decimal AverageMonthlyGrowthPercent { get; set; }
        public decimal TrendPerMonth { get; set; }
        public decimal VolatilityPercent { get; set; }
        public decimal ConfidencePercent { get; set; }
        public bool UsesSeasonality { get; set; }
        public string Method { get; set; }
        public IList<SalesForecastPeriod> Months { get; set; } = new List<SalesForecastPeriod>();
        public IList<SalesForecastSummary> Summaries { get; set; } = new List<SalesForecastSummary>();
        public IList<ProjectionWarning> Warnings { get; set; } = new List<ProjectionWarning>();
    }

    public sealed class SalesForecastOptions
    {
        public decimal? ExpectedAnnualGrowthPercent { get; set; }
    }

    public sealed class ScenarioService : IScenarioService
    {
        /// <summary>
        /// Returns a new scenario holding a fresh copy of all twelve assumption values, so editing
        /// the clone leaves the source untouched. Id stays 0 and IsLocked stays false, whatever the
        /// source holds.
        /// </summary>
        public ProjectionScenario Clone(ProjectionScenario source,string name)
        {
            if(source==null) throw new ArgumentNullException(nameof(source));
            var a=source.Assumptions;
            return new ProjectionScenario{Name=name,Assumptions=new ProjectionAssumptions{SalesGrowthPercent=a.SalesGrowthPercent,PurchaseGrowthPercent=a.PurchaseGrowthPercent,AnnualTaxableProfit=a.AnnualTaxableProfit,PriorYearGrossIncome=a.PriorYearGrossIncome,PriorYearIncomeTax=a.PriorYearIncomeTax,PriorYearTaxCredits=a.PriorYearTaxCredits,TaxableAssets=a.TaxableAssets,IsrCredits=a.IsrCredits,PreviousItbisCredit=a.PreviousItbisCredit,MonthlyPayrollWithholding=a.MonthlyPayrollWithholding,MonthlyForeignPaymentWithholding=a.MonthlyForeignPaymentWithholding,ProjectedNetMarginPercent=a.ProjectedNetMarginPercent}};
        }
    }

    public sealed class ProjectionAuditService : IProjectionAuditService
    {
        /// <summary>
        /// Joins the trace with the formatted total; a null Trace simply drops out of the string
        /// concatenation.
        /// </summary>
        public string Explain(ProjectedTaxObligation? o)=>o==null?"Sin calculo":o.Trace+" Total RD$"+o.Total.ToString("N2");
    }
}
