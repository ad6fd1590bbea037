using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
namespace FENTAZO_Desktop.Services.Projection
{
    /// <summary>
    /// Implements IFiscalProjectionDataSource with plain SQL; it holds no cached data, so every
    /// call reads or writes the database directly.
    /// </summary>
    public sealed class ProjectionRepository : IFiscalProjectionDataSource
    {
        private readonly DatabaseManager db;
        /// <summary>
        /// Rejects a null manager, then creates the schema right away so that no caller can reach a
        /// method before the tables exist.
        /// </summary>
        public ProjectionRepository(DatabaseManager db) { this.db = db ?? throw new ArgumentNullException(nameof(db)); EnsureSchema(); }
        /// <summary>
        /// Safe to call repeatedly: every table uses IF NOT EXISTS, so existing tables and their
        /// rows are left as they are, including tables whose columns differ from these definitions.
        /// </summary>
        public void EnsureSchema()
        {
            // The UNIQUE keys declared here drive the INSERT OR IGNORE and INSERT OR REPLACE
            // behaviour of the save methods. The CHECK(Id=1) on FiscalCompanyProfile limits that
            // table to a single row.
            db.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS FiscalCompanyProfile(\nId INTEGER PRIMARY KEY CHECK(Id=1), TaxpayerType TEXT NOT NULL, TaxRegime TEXT NOT NULL,\nFiscalYearEndMonth INTEGER NOT NULL, FiscalYearEndDay INTEGER NOT NULL, EconomicActivity TEXT,\nAnnualRevenueReference REAL NOT NULL DEFAULT 0, IsWithholdingAgent INTEGER NOT NULL DEFAULT 1,\nIsLargeTaxpayer INTEGER NOT NULL DEFAULT 0, Currency TEXT NOT NULL DEFAULT 'DOP', MinimumCash REAL NOT NULL DEFAULT 0,\nUpdatedAt TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS FiscalRulePackage(Id INTEGER PRIMARY KEY AUTOINCREMENT, Version TEXT NOT NULL UNIQUE, EffectiveFrom TEXT NOT NULL, EffectiveTo TEXT, Source TEXT NOT NULL, IsActive INTEGER NOT NULL DEFAULT 1);\nCREATE TABLE IF NOT EXISTS FiscalHoliday(Id INTEGER PRIMARY KEY AUTOINCREMENT, HolidayDate TEXT NOT NULL UNIQUE, Name TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS FiscalObligation(Id INTEGER PRIMARY KEY AUTOINCREMENT, TaxCode TEXT NOT NULL, FormCode TEXT NOT NULL, Period TEXT NOT NULL, DueDate TEXT NOT NULL, Amount REAL NOT NULL DEFAULT 0, Status TEXT NOT NULL DEFAULT 'Proyectado', Formula TEXT, RuleVersion TEXT NOT NULL, Source TEXT, UNIQUE(TaxCode,Period,RuleVersion));\nCREATE TABLE IF NOT EXISTS ProjectionSnapshot(Id TEXT PRIMARY KEY, CreatedAt TEXT NOT NULL, RuleVersion TEXT NOT NULL, AsOfDate TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS ProjectionSnapshotPeriod(Id INTEGER PRIMARY KEY AUTOINCREMENT, SnapshotId TEXT NOT NULL, Month TEXT NOT NULL, Sales REAL NOT NULL, ItbisSales REAL NOT NULL, Purchases REAL NOT NULL, ItbisPurchases REAL NOT NULL, ItbisWithheld REAL NOT NULL, IsrWithheld REAL NOT NULL);\nCREATE TABLE IF NOT EXISTS ProjectionDataIssue(Id INTEGER PRIMARY KEY AUTOINCREMENT, SnapshotId TEXT NOT NULL, Severity TEXT NOT NULL, Code TEXT NOT NULL, Message TEXT NOT NULL, Source TEXT);\nCREATE TABLE IF NOT EXISTS ProjectionScenario(Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, IsLocked INTEGER NOT NULL DEFAULT 0, AssumptionsJson TEXT NOT NULL DEFAULT '', CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS ProjectionRun(Id TEXT PRIMARY KEY, SnapshotId TEXT NOT NULL, ScenarioId INTEGER, RuleVersion TEXT NOT NULL, Status TEXT NOT NULL DEFAULT 'Borrador', CreatedAt TEXT NOT NULL, TotalTax REAL NOT NULL);\nCREATE TABLE IF NOT EXISTS ProjectedTaxObligation(Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId TEXT NOT NULL, Month TEXT NOT NULL, Itbis REAL NOT NULL, Ir17 REAL NOT NULL, ForeignWithholding609 REAL NOT NULL, IncomeTaxAdvance REAL NOT NULL, AnnualIncomeTax REAL NOT NULL, AssetTax REAL NOT NULL, Trace TEXT);\nCREATE TABLE IF NOT EXISTS CashFlowAdjustment(Id INTEGER PRIMARY KEY AUTOINCREMENT, MovementDate TEXT NOT NULL, Description TEXT NOT NULL, Amount REAL NOT NULL, Category TEXT NOT NULL, CreatedAt TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS ProjectionApproval(Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId TEXT NOT NULL, Status TEXT NOT NULL, Comment TEXT, ChangedAt TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS SalesHistorySnapshot(Id TEXT PRIMARY KEY, CompanyKey TEXT NOT NULL, Currency TEXT NOT NULL, SourceType TEXT NOT NULL, SourceLabel TEXT, SourceVersion TEXT NOT NULL, CutoffDate TEXT NOT NULL, ExtractedAt TEXT NOT NULL, DataFingerprint TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS SalesHistorySnapshotPoint(Id INTEGER PRIMARY KEY AUTOINCREMENT, SnapshotId TEXT NOT NULL, Month TEXT NOT NULL, NetSales REAL NOT NULL, DocumentCount INTEGER NOT NULL, Coverage TEXT NOT NULL, UNIQUE(SnapshotId,Month));\nCREATE TABLE IF NOT EXISTS SalesHistorySnapshotIssue(Id INTEGER PRIMARY KEY AUTOINCREMENT, SnapshotId TEXT NOT NULL, Month TEXT NOT NULL DEFAULT '', Severity TEXT NOT NULL, Code TEXT NOT NULL, Message TEXT NOT NULL, Source TEXT, UNIQUE(SnapshotId,Month,Code,Message));\nCREATE TABLE IF NOT EXISTS SalesForecastRun(Id TEXT PRIMARY KEY, SalesSnapshotId TEXT NOT NULL, GeneratedAt TEXT NOT NULL, AlgorithmVersion TEXT NOT NULL, ExpectedAnnualGrowthPercent REAL, SourceFingerprint TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS SalesForecastResultMonth(Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId TEXT NOT NULL, Month TEXT NOT NULL, Conservative REAL NOT NULL, Expected REAL NOT NULL, Optimistic REAL NOT NULL, MonthlyGrowthPercent REAL NOT NULL, SeasonalIndex REAL NOT NULL, Basis TEXT, UNIQUE(RunId,Month));\nCREATE TABLE IF NOT EXISTS IncomeTaxProvisionRun(Id TEXT PRIMARY KEY, SnapshotId TEXT, Scenario TEXT NOT NULL, FiscalClose TEXT NOT NULL, TaxRate REAL NOT NULL, NetMargin REAL NOT NULL, OpeningProvision REAL NOT NULL, TaxLosses REAL NOT NULL, PriorBalanceInFavor REAL NOT NULL, OtherCredits REAL NOT NULL, RuleVersion TEXT NOT NULL, AlgorithmVersion TEXT NOT NULL, Status TEXT NOT NULL DEFAULT 'Borrador', CreatedAt TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS IncomeTaxProvisionMonth(Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId TEXT NOT NULL, Month TEXT NOT NULL, ProjectedSales REAL NOT NULL, AccountingProfit REAL NOT NULL, FiscalAdditions REAL NOT NULL, FiscalDeductions REAL NOT NULL, AccumulatedTaxableIncome REAL NOT NULL, IncomeTaxLiability REAL NOT NULL, IncomeTaxExpense REAL NOT NULL, IncomeTaxPrepayments REAL NOT NULL, NetIncomeTaxPayable REAL NOT NULL, BalanceInFavor REAL NOT NULL, CashTaxPayment REAL NOT NULL, NextMonthlyAdvance REAL NOT NULL, Trace TEXT, UNIQUE(RunId,Month));\nCREATE TABLE IF NOT EXISTS IncomeTaxFiscalAdjustment(Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId TEXT NOT NULL, Month TEXT NOT NULL, AdditionAmount REAL NOT NULL, DeductionAmount REAL NOT NULL, Note TEXT);\nCREATE TABLE IF NOT EXISTS IncomeTaxCredit(Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId TEXT NOT NULL, Month TEXT, CreditType TEXT NOT NULL, Amount REAL NOT NULL, Source TEXT);\nCREATE TABLE IF NOT EXISTS SuggestedAccountingEntry(Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId TEXT NOT NULL, LineNumber INTEGER NOT NULL, Account TEXT NOT NULL, Description TEXT, Debit REAL NOT NULL, Credit REAL NOT NULL, UNIQUE(RunId,LineNumber));");
            // Seeds the rule package that CreateSnapshot stamps on snapshots; the UNIQUE Version
            // column makes OR IGNORE skip it after the first construction.
            db.ExecuteNonQuery("INSERT OR IGNORE INTO FiscalRulePackage(Version,EffectiveFrom,Source,IsActive) VALUES(@0,@1,@2,1)", "DO-2026.1", "2026-01-01", "DGII / Codigo Tributario");
        }
        /// <summary>
        /// With no profile row saved yet, it returns a default-constructed profile instead of null.
        /// The two flags are true only when the stored integer is exactly 1, so nulls read as 0 and
        /// give false.
        /// </summary>
        public FiscalCompanyProfile LoadProfile() { DataTable t = db.ExecuteQuery("SELECT * FROM FiscalCompanyProfile WHERE Id=1"); if (t.Rows.Count == 0) return new FiscalCompanyProfile(); var r = t.Rows[0]; return new FiscalCompanyProfile { TaxpayerType = S(r, "TaxpayerType"), TaxRegime = S(r, "TaxRegime"), FiscalYearEndMonth = I(r, "FiscalYearEndMonth"), FiscalYearEndDay = I(r, "FiscalYearEndDay"), EconomicActivity = S(r, "EconomicActivity"), AnnualRevenueReference = D(r, "AnnualRevenueReference"), IsWithholdingAgent = I(r, "IsWithholdingAgent") == 1, IsLargeTaxpayer = I(r, "IsLargeTaxpayer") == 1, Currency = S(r, "Currency"), MinimumCash = D(r, "MinimumCash") }; }
        /// <summary>
        /// Checks only the ranges below before writing. The day is checked on its own and not
        /// against the month.
        /// </summary>
        public void SaveProfile(FiscalCompanyProfile p)
        {
            // Month must be 1..12; the exception is thrown before anything is written.
            if (p.FiscalYearEndMonth < 1 || p.FiscalYearEndMonth > 12) throw new ArgumentOutOfRangeException(nameof(p.FiscalYearEndMonth));
            // Day must be 1..31 whatever the month.
            if (p.FiscalYearEndDay < 1 || p.FiscalYearEndDay > 31) throw new ArgumentOutOfRangeException(nameof(p.FiscalYearEndDay));
            // INSERT OR REPLACE with the fixed Id 1 overwrites the single profile row. Booleans
            // are stored as 1/0 to match LoadProfile, and UpdatedAt is written as a round-trip UTC
            // timestamp.
            db.ExecuteNonQuery("INSERT OR REPLACE INTO FiscalCompanyProfile(Id,TaxpayerType,TaxRegime,FiscalYearEndMonth,FiscalYearEndDay,EconomicActivity,AnnualRevenueReference,IsWithholdingAgent,IsLargeTaxpayer,Currency,MinimumCash,UpdatedAt)\nVALUES(1,@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10)", p.TaxpayerType, p.TaxRegime, p.FiscalYearEndMonth, p.FiscalYearEndDay, p.EconomicActivity, p.AnnualRevenueReference, p.IsWithholdingAgent ? 1 : 0, p.IsLargeTaxpayer ? 1 : 0, p.Currency, p.MinimumCash, DateTime.UtcNow.ToString("o"));
        }
        /// <summary>
        /// Builds a snapshot from saved 606/607 periods up to the as-of month and persists its
        /// header, its months and any data issue. It returns the in-memory snapshot.
        /// </summary>
        public ProjectionSnapshot CreateSnapshot(DateTime asOf, int historyMonths)
        {
            // Uses the same rule version string that EnsureSchema seeds into FiscalRulePackage.
            var s = new ProjectionSnapshot { RuleVersion = "DO-2026.1" };
            // The UNION of month keys from both period tables means a month present in only one
            // table still appears, with COALESCE zeros for the other side. Zero-padded yyyy-MM
            // keys compare correctly as text in the <= filter. DESC with LIMIT keeps the newest
            // months that have data, not a gap-free calendar range. historyMonths is clamped to
            // 1..24, so 0 gives 1 and 36 gives 24.
            DataTable t = db.ExecuteQuery("SELECT p.MonthKey, COALESCE(s.Sales,0) Sales, COALESCE(s.ItbisSales,0) ItbisSales, COALESCE(b.Purchases,0) Purchases, COALESCE(b.ItbisPurchases,0) ItbisPurchases, COALESCE(b.ItbisWithheld,0) ItbisWithheld, COALESCE(b.IsrWithheld,0) IsrWithheld\nFROM (SELECT printf('%04d-%02d',PeriodoAno,PeriodoMes) MonthKey FROM Formato607_Periodos UNION SELECT printf('%04d-%02d',PeriodoAno,PeriodoMes) FROM Formato606_Periodos) p\nLEFT JOIN (SELECT printf('%04d-%02d',PeriodoAno,PeriodoMes) MonthKey,SUM(TotalVentasLocal) Sales,SUM(TotalImpuestosLocal) ItbisSales FROM Formato607_Periodos GROUP BY 1) s ON s.MonthKey=p.MonthKey\nLEFT JOIN (SELECT printf('%04d-%02d',PeriodoAno,PeriodoMes) MonthKey,SUM(TotalFacturado) Purchases,SUM(TotalITBIS) ItbisPurchases,SUM(TotalITBISRetenido) ItbisWithheld,SUM(TotalRetenciones) IsrWithheld FROM Formato606_Periodos GROUP BY 1) b ON b.MonthKey=p.MonthKey\nWHERE p.MonthKey<=@0 ORDER BY p.MonthKey DESC LIMIT @1", asOf.ToString("yyyy-MM"), Math.Max(1, Math.Min(24, historyMonths)));
            // Reversing restores oldest-first order after the DESC query. Each yyyy-MM key becomes
            // the first day of that month, so 2024-03 becomes March 1.
            foreach (DataRow r in t.Rows.Cast<DataRow>().Reverse()) s.Months.Add(new ProjectionInputMonth { Month = DateTime.ParseExact(S(r, "MonthKey") + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture), Sales = D(r, "Sales"), ItbisSales = D(r, "ItbisSales"), Purchases = D(r, "Purchases"), ItbisPurchases = D(r, "ItbisPurchases"), ItbisWithheld = D(r, "ItbisWithheld"), IsrWithheld = D(r, "IsrWithheld") });
            // An empty history still produces a saved snapshot, flagged with one high-severity
            // NO_DATA issue.
            if (s.Months.Count == 0) s.Issues.Add(new ProjectionWarning { Severity = "Alta", Code = "NO_DATA", Message = "No existen periodos 606/607 guardados.", Source = "Base fiscal" });
            // Id and CreatedAt are the values the new ProjectionSnapshot already holds. AsOfDate
            // keeps the full day even though the query filtered by month only.
            db.ExecuteNonQuery("INSERT INTO ProjectionSnapshot(Id,CreatedAt,RuleVersion,AsOfDate) VALUES(@0,@1,@2,@3)", s.Id, s.CreatedAt.ToString("o"), s.RuleVersion, asOf.ToString("yyyy-MM-dd"));
            // Period rows link to the header through SnapshotId, and months are written in the
            // same oldest-first order.
            foreach (var m in s.Months) db.ExecuteNonQuery("INSERT INTO ProjectionSnapshotPeriod(SnapshotId,Month,Sales,ItbisSales,Purchases,ItbisPurchases,ItbisWithheld,IsrWithheld) VALUES(@0,@1,@2,@3,@4,@5,@6,@7)", s.Id, m.Month.ToString("yyyy-MM"), m.Sales, m.ItbisSales, m.Purchases, m.ItbisPurchases, m.ItbisWithheld, m.IsrWithheld);
            // Only the NO_DATA issue can be present at this point.
            foreach (var w in s.Issues) db.ExecuteNonQuery("INSERT INTO ProjectionDataIssue(SnapshotId,Severity,Code,Message,Source) VALUES(@0,@1,@2,@3,@4)", s.Id, w.Severity, w.Code, w.Message, w.Source);
            return s;
        }
        /// <summary>
        /// Writes a history series and its forecast run with INSERT OR IGNORE throughout. Saving
        /// the same series or run again keeps the first stored rows and adds only new keys.
        /// </summary>
        public void SaveSalesForecast(SalesHistorySeries series,SalesForecastResult result,SalesForecastOptions options)
        {
            // Series and result are required. Null options fall back to defaults, so
            // ExpectedAnnualGrowthPercent always has a source.
            if(series==null)throw new ArgumentNullException(nameof(series));if(result==null)throw new ArgumentNullException(nameof(result));options=options??new SalesForecastOptions();
            // The series Id is the primary key, so a repeated save leaves the original header,
            // fingerprint included, unchanged.
            db.ExecuteNonQuery("INSERT OR IGNORE INTO SalesHistorySnapshot(Id,CompanyKey,Currency,SourceType,SourceLabel,SourceVersion,CutoffDate,ExtractedAt,DataFingerprint)\nVALUES(@0,@1,@2,@3,@4,@5,@6,@7,@8)",series.Id,series.CompanyKey,series.Currency,series.SourceType,series.SourceLabel,series.SourceVersion,series.CutoffDate.ToString("yyyy-MM-dd"),series.ExtractedAt.ToString("o"),series.DataFingerprint);
            // UNIQUE(SnapshotId,Month) makes a second point for the same month be ignored.
            // Coverage is stored as the enum name that LoadSalesHistorySnapshot parses back.
            foreach(var p in series.Points)db.ExecuteNonQuery("INSERT OR IGNORE INTO SalesHistorySnapshotPoint(SnapshotId,Month,NetSales,DocumentCount,Coverage) VALUES(@0,@1,@2,@3,@4)",series.Id,p.Month.ToString("yyyy-MM"),p.NetSales,p.DocumentCount,p.Coverage.ToString());
            // Series-level warnings are stored with an empty Month. That empty value is how the
            // loader tells them apart from point warnings. Identical code and message pairs
            // collapse under the table's UNIQUE key.
            foreach(var w in series.Warnings)db.ExecuteNonQuery("INSERT OR IGNORE INTO SalesHistorySnapshotIssue(SnapshotId,Month,Severity,Code,Message,Source) VALUES(@0,'',@1,@2,@3,@4)",series.Id,w.Severity,w.Code,w.Message,w.Source);
            // Point warnings carry the point's yyyy-MM month so they can be reattached to the same
            // point on load.
            foreach(var p in series.Points)foreach(var w in p.Warnings)db.ExecuteNonQuery("INSERT OR IGNORE INTO SalesHistorySnapshotIssue(SnapshotId,Month,Severity,Code,Message,Source) VALUES(@0,@1,@2,@3,@4,@5)",series.Id,p.Month.ToString("yyyy-MM"),w.Severity,w.Code,w.Message,w.Source);
            // Copies the series fingerprint as SourceFingerprint, tying the run to the exact data
            // it was computed from.
            db.ExecuteNonQuery("INSERT OR IGNORE INTO SalesForecastRun(Id,SalesSnapshotId,GeneratedAt,AlgorithmVersion,ExpectedAnnualGrowthPercent,SourceFingerprint) VALUES(@0,@1,@2,@3,@4,@5)",result.RunId,series.Id,result.GeneratedAt.ToString("o"),result.AlgorithmVersion,options.ExpectedAnnualGrowthPercent,series.DataFingerprint);
            // UNIQUE(RunId,Month) keeps one result row per forecast month.
            foreach(var p in result.Months)db.ExecuteNonQuery("INSERT OR IGNORE INTO SalesForecastResultMonth(RunId,Month,Conservative,Expected,Optimistic,MonthlyGrowthPercent,SeasonalIndex,Basis) VALUES(@0,@1,@2,@3,@4,@5,@6,@7)",result.RunId,p.Month.ToString("yyyy-MM"),p.Conservative,p.Expected,p.Optimistic,p.MonthlyGrowthPercent,p.SeasonalIndex,p.Basis);
        }
        /// <summary>
        /// Rebuilds a series saved by SaveSalesForecast. It returns null when the id is unknown.
        /// </summary>
        public SalesHistorySeries LoadSalesHistorySnapshot(string id)
        {
            var h=db.ExecuteQuery("SELECT * FROM SalesHistorySnapshot WHERE Id=@0",id);
            if(h.Rows.Count==0)return null;var r=h.Rows[0];
            // Dates are parsed with the invariant culture, matching the yyyy-MM-dd and round-trip
            // formats used on write.
            var s=new SalesHistorySeries{Id=S(r,"Id"),CompanyKey=S(r,"CompanyKey"),Currency=S(r,"Currency"),SourceType=S(r,"SourceType"),SourceLabel=S(r,"SourceLabel"),SourceVersion=S(r,"SourceVersion"),CutoffDate=DateTime.Parse(S(r,"CutoffDate"),CultureInfo.InvariantCulture),ExtractedAt=DateTime.Parse(S(r,"ExtractedAt"),CultureInfo.InvariantCulture),DataFingerprint=S(r,"DataFingerprint")};
            DataTable points=db.ExecuteQuery("SELECT Month,NetSales,DocumentCount,Coverage FROM SalesHistorySnapshotPoint WHERE SnapshotId=@0 ORDER BY Month",id);
            // Points come back sorted by month. Enum.Parse throws on a Coverage text that is not a
            // member name.
            foreach(DataRow p in points.Rows)s.Points.Add(new SalesHistoryPoint{Month=DateTime.ParseExact(S(p,"Month")+"-01","yyyy-MM-dd",CultureInfo.InvariantCulture),NetSales=D(p,"NetSales"),DocumentCount=I(p,"DocumentCount"),Coverage=(SalesDataCoverage)Enum.Parse(typeof(SalesDataCoverage),S(p,"Coverage"))});
            // Ordering by Id returns warnings in the order they were inserted.
            DataTable issues=db.ExecuteQuery("SELECT Month,Severity,Code,Message,Source FROM SalesHistorySnapshotIssue WHERE SnapshotId=@0 ORDER BY Id",id);
            // An empty Month goes to the series warnings. Otherwise the warning attaches to the
            // point whose yyyy-MM matches, and a warning for a month without a point is dropped.
            foreach(DataRow w in issues.Rows){var iss=new ProjectionWarning{Severity=S(w,"Severity"),Code=S(w,"Code"),Message=S(w,"Message"),Source=S(w,"Source")};string m=S(w,"Month");if(string.IsNullOrWhiteSpace(m))s.Warnings.Add(iss);else{var pt=s.Points.FirstOrDefault(x=>x.Month.ToString("yyyy-MM")==m);if(pt!=null)pt.Warnings.Add(iss);}}
            return s;
        }
        /// <summary>
        /// Upserts a provision run and fully rewrites its child rows. A run already marked approved
        /// cannot be saved again.
        /// </summary>
        public void SaveIncomeTaxProvision(IncomeTaxProvisionRequest request, IncomeTaxProvisionResult result, string status)
        {
            // Both inputs are required, and a blank status defaults to draft.
            if(request==null)throw new ArgumentNullException(nameof(request));if(result==null)throw new ArgumentNullException(nameof(result));status=string.IsNullOrWhiteSpace(status)?"Borrador":status;
            // Reads the stored status of this run id, if any, before writing anything.
            DataTable old=db.ExecuteQuery("SELECT Status FROM IncomeTaxProvisionRun WHERE Id=@0",result.RunId);
            // The case-insensitive match on the approved status throws before any row is touched,
            // so an approved run stays exactly as stored.
            if(old.Rows.Count>0 && string.Equals(S(old.Rows[0],"Status"),"Aprobado",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("La provision aprobada es inmutable.");
            // INSERT OR REPLACE on the run Id overwrites a draft header. Tax rate, rule and
            // algorithm versions come from the result; margin, opening provision, losses and
            // credits come from the request.
            db.ExecuteNonQuery("INSERT OR REPLACE INTO IncomeTaxProvisionRun(Id,SnapshotId,Scenario,FiscalClose,TaxRate,NetMargin,OpeningProvision,TaxLosses,PriorBalanceInFavor,OtherCredits,RuleVersion,AlgorithmVersion,Status,CreatedAt) VALUES(@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11,@12,@13)",result.RunId,result.SnapshotId,result.Scenario,request.FiscalClose.ToString("yyyy-MM-dd"),result.TaxRatePercent,request.NetMarginPercent,request.OpeningTaxProvision,request.TaxLossesApplied,request.PriorBalanceInFavor,request.OtherAuthorizedCredits,result.RuleVersion,result.AlgorithmVersion,status,result.CreatedAt.ToString("o"));
            // Child rows are cleared first because adjustments and credits have no unique key.
            // Without this step, each re-save of a draft would add duplicates.
            db.ExecuteNonQuery("DELETE FROM IncomeTaxProvisionMonth WHERE RunId=@0",result.RunId);db.ExecuteNonQuery("DELETE FROM IncomeTaxFiscalAdjustment WHERE RunId=@0",result.RunId);db.ExecuteNonQuery("DELETE FROM IncomeTaxCredit WHERE RunId=@0",result.RunId);db.ExecuteNonQuery("DELETE FROM SuggestedAccountingEntry WHERE RunId=@0",result.RunId);
            // One row per computed month; UNIQUE(RunId,Month) also guards against two months with
            // the same key.
            foreach(var m in result.Months)db.ExecuteNonQuery("INSERT OR REPLACE INTO IncomeTaxProvisionMonth(RunId,Month,ProjectedSales,AccountingProfit,FiscalAdditions,FiscalDeductions,AccumulatedTaxableIncome,IncomeTaxLiability,IncomeTaxExpense,IncomeTaxPrepayments,NetIncomeTaxPayable,BalanceInFavor,CashTaxPayment,NextMonthlyAdvance,Trace) VALUES(@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11,@12,@13,@14)",result.RunId,m.Month.ToString("yyyy-MM"),m.ProjectedSales,m.AccountingProfit,m.FiscalAdditions,m.FiscalDeductions,m.AccumulatedTaxableIncome,m.IncomeTaxLiability,m.IncomeTaxExpense,m.IncomeTaxPrepayments,m.NetIncomeTaxPayable,m.BalanceInFavor,m.CashTaxPayment,m.NextMonthlyAdvance,m.Trace);
            // Only months with a nonzero addition or deduction, or a non-blank note, are stored. A
            // month with 0, 0 and no note leaves no row.
            foreach(var a in request.Months.Where(x=>x.FiscalAdditions!=0m||x.FiscalDeductions!=0m||!string.IsNullOrWhiteSpace(x.AdjustmentNote)))db.ExecuteNonQuery("INSERT INTO IncomeTaxFiscalAdjustment(RunId,Month,AdditionAmount,DeductionAmount,Note) VALUES(@0,@1,@2,@3,@4)",result.RunId,a.Month.ToString("yyyy-MM"),a.FiscalAdditions,a.FiscalDeductions,a.AdjustmentNote);
            // Run-wide credits use a NULL Month and are written only for positive amounts, so zero
            // or negative inputs leave no credit row.
            if(request.PriorBalanceInFavor>0m)db.ExecuteNonQuery("INSERT INTO IncomeTaxCredit(RunId,Month,CreditType,Amount,Source) VALUES(@0,NULL,'Saldo anterior',@1,'Entrada manual')",result.RunId,request.PriorBalanceInFavor);
            // Same rule as the previous line, for the other authorized credits.
            if(request.OtherAuthorizedCredits>0m)db.ExecuteNonQuery("INSERT INTO IncomeTaxCredit(RunId,Month,CreditType,Amount,Source) VALUES(@0,NULL,'Otros creditos',@1,'Entrada manual')",result.RunId,request.OtherAuthorizedCredits);
            // Line numbers are 1-based list positions, so the third entry line is stored as 3
            // under UNIQUE(RunId,LineNumber).
            for(int i=0;i<result.SuggestedEntry.Count;i++){var e=result.SuggestedEntry[i];db.ExecuteNonQuery("INSERT OR REPLACE INTO SuggestedAccountingEntry(RunId,LineNumber,Account,Description,Debit,Credit) VALUES(@0,@1,@2,@3,@4,@5)",result.RunId,i+1,e.Account,e.Description,e.Debit,e.Credit);}
        }
        /// <summary>
        /// UNIQUE(TaxCode,Period,RuleVersion) makes INSERT OR REPLACE swap out an obligation
        /// recomputed for the same tax, period and rule version. The replaced row gets a new Id.
        /// </summary>
        public void SaveObligations(IEnumerable<FiscalObligation> items) { foreach (FiscalObligation f in items) db.ExecuteNonQuery("INSERT OR REPLACE INTO FiscalObligation(TaxCode,FormCode,Period,DueDate,Amount,Status,Formula,RuleVersion,Source) VALUES(@0,@1,@2,@3,@4,@5,@6,@7,@8)", f.TaxCode, f.FormCode, f.Period, f.DueDate.ToString("yyyy-MM-dd"), f.Amount, f.Status, f.Formula, f.RuleVersion, f.Source); }
        /// <summary>
        /// Plain INSERT: the run Id is the primary key, so saving the same RunId twice violates it.
        /// New runs always start as draft with no ScenarioId, and one obligation row is written per
        /// projected month.
        /// </summary>
        public void SaveRun(ProjectionResult result) { db.ExecuteNonQuery("INSERT INTO ProjectionRun(Id,SnapshotId,RuleVersion,Status,CreatedAt,TotalTax) VALUES(@0,@1,@2,'Borrador',@3,@4)", result.RunId, result.SnapshotId, result.RuleVersion, result.CreatedAt.ToString("o"), result.TotalTax); foreach (ProjectedTaxObligation m in result.Months) db.ExecuteNonQuery("INSERT INTO ProjectedTaxObligation(RunId,Month,Itbis,Ir17,ForeignWithholding609,IncomeTaxAdvance,AnnualIncomeTax,AssetTax,Trace) VALUES(@0,@1,@2,@3,@4,@5,@6,@7,@8)", result.RunId, m.Month.ToString("yyyy-MM"), m.Itbis, m.Ir17, m.ForeignWithholding609, m.IncomeTaxAdvance, m.AnnualIncomeTax, m.AssetTax, m.Trace); }
        /// <summary>
        /// BETWEEN is inclusive at both ends and compares yyyy-MM-dd text, so rows dated on from or
        /// to are included. Dates are parsed with the current culture, and every movement is
        /// labelled as a manual adjustment.
        /// </summary>
        public IList<CashMovement> LoadManualCashMovements(DateTime from, DateTime to) { var r = new List<CashMovement>(); DataTable t = db.ExecuteQuery("SELECT MovementDate,Description,Amount,Category FROM CashFlowAdjustment WHERE MovementDate BETWEEN @0 AND @1 ORDER BY MovementDate", from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd")); foreach (DataRow d in t.Rows) r.Add(new CashMovement { Date = DateTime.Parse(S(d, "MovementDate")), Description = S(d, "Description"), Amount = D(d, "Amount"), Category = S(d, "Category"), Source = "Ajuste manual" }); return r; }
        /// <summary>
        /// Null columns read as an empty string, which is why several loaders test for emptiness
        /// rather than null.
        /// </summary>
        private static string S(DataRow r, string c) { return r[c] == DBNull.Value ? "" : Convert.ToString(r[c], CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null reads as 0.
        /// </summary>
        private static int I(DataRow r, string c) { return r[c] == DBNull.Value ? 0 : Convert.ToInt32(r[c], CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null reads as 0m. Values convert with the invariant culture.
        /// </summary>
        private static decimal D(DataRow r, string c) { return r[c] == DBNull.Value ? 0m : Convert.ToDecimal(r[c], CultureInfo.InvariantCulture); }
    }
}
