/*
 * Declares the contracts of the projection subsystem, matched through their parameter and return
 * types. A data source snapshot, a company profile and assumptions feed the tax engine, which
 * yields a ProjectionResult. The fiscal calendar turns rules and holidays into FiscalObligation
 * items, which the cash flow engine takes together with CashMovement items to build periods. The
 * export service then writes the result and those periods. For sales, the registry resolves a
 * history provider by source type, and the sales engine forecasts from the history that provider
 * loads.
 */
using System;
using System.Collections.Generic;

namespace FENTAZO_Desktop.Services.Projection
{
    public interface ICashFlowProjectionEngine
    {
        /// <summary>
        /// Ordinary movements and tax obligations are separate inputs, so obligations from
        /// IFiscalCalendarService.Build can sit alongside movements read by
        /// IQuickBooksProjectionReader.
        /// </summary>
        IList<CashFlowProjectionPeriod> Calculate(DateTime start,
            decimal openingBalance, decimal minimumCash,
            IEnumerable<CashMovement> movements,
            IEnumerable<FiscalObligation> taxes);
    }

    public interface IFiscalCalendarService
    {
        /// <summary>
        /// Holidays use the same ISet&lt;DateTime&gt; type as
        /// IFiscalRuleProvider.MoveToBusinessDay, so one holiday set can serve both calls.
        /// </summary>
        IList<FiscalObligation> Build(DateTime from, int months, FiscalCompanyProfile profile, ISet<DateTime> holidays);
    }

    public interface IFiscalProjectionDataSource
    {
        ProjectionSnapshot CreateSnapshot(DateTime asOf, int historyMonths);
    }

    public interface IFiscalRuleProvider
    {
        FiscalRuleVersion GetVersion(DateTime date);
        /// <summary>
        /// The tax rate is looked up by fiscal year end rather than by an arbitrary date, unlike
        /// GetVersion.
        /// </summary>
        decimal GetCorporateIncomeTaxRate(FiscalCompanyProfile profile, DateTime fiscalYearEnd);
        DateTime MoveToBusinessDay(DateTime date, ISet<DateTime> holidays);
    }

    public interface IIncomeTaxProvisionEngine
    {
        IncomeTaxProvisionResult Calculate(IncomeTaxProvisionRequest request);
    }

    public interface IQuickBooksProjectionReader
    {
        IList<CashMovement> ReadCashMovements(DateTime from, DateTime to);
        decimal ReadBankBalance();
    }

    public interface IProjectionAuditService
    {
        string Explain(ProjectedTaxObligation obligation);
    }

    public interface IProjectionExportService
    {
        void ExportExcel(string path, ProjectionResult result, IEnumerable<CashFlowProjectionPeriod> cash);
        void ExportPdf(string path, ProjectionResult result, IEnumerable<CashFlowProjectionPeriod> cash);
    }

    public interface ITaxProjectionEngine
    {
        ProjectionResult Calculate(ProjectionSnapshot snapshot, FiscalCompanyProfile profile,
            ProjectionAssumptions assumptions, DateTime startMonth);
    }

    public interface ISalesHistoryProvider
    {
        /// <summary>
        /// This value is what ISalesHistoryProviderRegistry.Resolve is given; SalesSourceTypes
        /// lists the known strings.
        /// </summary>
        string SourceType { get; }
        SalesHistoryLoadResult Load(SalesHistoryRequest request);
    }

    public interface ISalesHistoryProviderRegistry
    {
        IReadOnlyList<SalesSourceDescriptor> GetAvailableSources();
        ISalesHistoryProvider Resolve(string sourceType);
    }

    public interface ISalesProjectionEngine
    {
        SalesForecastResult Calculate(SalesHistorySeries history, DateTime firstForecastMonth);
        /// <summary>
        /// The overload without options takes only history and the first forecast month.
        /// </summary>
        SalesForecastResult Calculate(SalesHistorySeries history, DateTime firstForecastMonth, SalesForecastOptions options);
    }

    public interface IScenarioService
    {
        /// <summary>
        /// A clone takes a new name, so the copy can be told apart from its source.
        /// </summary>
        ProjectionScenario Clone(ProjectionScenario source, string name);
    }

    public enum SalesDataCoverage
    {
        Complete,
        Incomplete,
        Missing
    }

    public enum SalesScenarioKind
    {
        Conservative,
        Expected,
        Optimistic
    }

    public static class SalesSourceTypes
    {
        public const string Formato607 = "FORMATO_607";
        public const string QuickBooksDesktop = "QUICKBOOKS_DESKTOP";
        public const string QuickBooksOnline = "QUICKBOOKS_ONLINE";
        public const string Odoo = "ODOO";
        public const string Pos = "POS";
    }
}
