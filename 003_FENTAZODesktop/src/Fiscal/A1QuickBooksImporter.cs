/*
 * Imports one fiscal year's balance data from the open QuickBooks Desktop company into an
 * A1BalanceSnapshot. It first checks the connection, the date order and the company match, then
 * loads the chart of accounts. It requests and parses the trial balance and the profit and loss
 * reports through A1QbReportParser, and Merge writes the trial balance amounts into the account
 * objects that end up in the snapshot. A trial balance failure aborts the import, whereas a profit
 * and loss failure only adds a message to ImportErrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Importa de QuickBooks Desktop el balance de comprobación, el estado de
    /// resultados del ejercicio y el plan de cuentas.
    /// </summary>
    public static class A1QuickBooksImporter
    {
        public static A1BalanceSnapshot Import(QBSDKManager qbManager, string companyKey, int fiscalYear, DateTime periodStart, DateTime closingDate, string user)
        {
            if (qbManager == null || !qbManager.IsConnected)
                throw new InvalidOperationException("No hay conexión activa con QuickBooks. Conecte desde la ventana principal.");
            // Only the dates are compared, so times of day are ignored and equal dates are
            // allowed.
            if (closingDate.Date < periodStart.Date)
                throw new ArgumentException("La fecha de cierre es anterior al inicio del ejercicio.");

            // An empty companyKey skips the company match check below.
            var companyFile = qbManager.GetCurrentCompanyFilePath();
            // La clave del archivo abierto en QuickBooks debe coincidir con la de la
            // empresa activa en FENTAZO.
            if (!string.IsNullOrEmpty(companyKey) && !string.Equals(CompanyKeyUtil.BuildCompanyKey(companyFile), companyKey, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El archivo abierto en QuickBooks (" + companyFile + ") no corresponde a la empresa activa en FENTAZO. Abra el archivo correcto o cambie de empresa.");
            // Accounts without a ListID are dropped before Merge, so trial balance rows for them
            // can only appear as unmatched.
            var accounts = new QBAccountQuery(qbManager).QueryAllAccounts()
                .Select(a => new A1LedgerAccount
                {
                    ListId = a.ListID, FullName = a.FullName, AccountNumber = a.AccountNumber,
                    AccountType = A1AccountTypes.Normalize(a.AccountType), IsActive = a.IsActive,
                    Currency = a.CurrencyFullName
                })
                .Where(a => !string.IsNullOrWhiteSpace(a.ListId)).ToList();

            var tbResponse = qbManager.ProcessRequest(A1QbReportParser.BuildTrialBalanceRequest(periodStart, closingDate));
            A1TrialBalance trialBalance;
            try { trialBalance = A1QbReportParser.ParseTrialBalance(tbResponse); }
            catch (Exception ex)
            {
                // The raw response, cut to its first 6000 characters, is logged, and then the
                // parser's exception is rethrown unchanged.
                FileLogger.Error("Anexo A-1: respuesta TrialBalance no reconocida (" + ex.Message + "):\n" + (tbResponse.Length > 6000 ? tbResponse.Substring(0, 6000) + "…" : tbResponse));
                throw;
            }

            decimal? netIncome = null;
            var extraErrors = new List<string>();
            try
            {
                var plResponse = qbManager.ProcessRequest(A1QbReportParser.BuildProfitAndLossRequest(periodStart, closingDate));
                netIncome = A1QbReportParser.ParseNetIncome(plResponse);
                // Null means the report had rows but no total, or had no amount column.
                if (netIncome == null) extraErrors.Add("El estado de resultados de QuickBooks no trajo la utilidad neta.");
            }
            catch (Exception ex) { extraErrors.Add("No se pudo leer el estado de resultados: " + ex.Message); }

            var problems = extraErrors;
            // Merge messages come first, then the profit and loss messages, then the report-basis
            // warning added below.
            problems.InsertRange(0, A1QbReportParser.Merge(accounts, trialBalance));
            // A missing basis passes; only an explicit basis other than Accrual is reported.
            if (!string.IsNullOrEmpty(trialBalance.ReportBasis)
                && !string.Equals(trialBalance.ReportBasis, "Accrual", StringComparison.OrdinalIgnoreCase))
                problems.Add("El balance de comprobación vino en base " + trialBalance.ReportBasis + "; el A-1 requiere base devengado (Accrual).");

            // Period dates are stored without their time part, and ImportedAt uses local time.
            return new A1BalanceSnapshot
            {
                CompanyKey = companyKey, FiscalYear = fiscalYear,
                PeriodStart = periodStart.Date, ClosingDate = closingDate.Date,
                ImportedAt = DateTime.Now, ImportedBy = user,
                SourceDescription = "QBD TrialBalance + ProfitAndLossStandard (Accrual) " + periodStart.ToString("yyyy-MM-dd") + " a " + closingDate.ToString("yyyy-MM-dd"),
                QbCompanyFile = companyFile,
                TrialBalanceDebitTotal = trialBalance.TotalDebit, TrialBalanceCreditTotal = trialBalance.TotalCredit,
                ProfitAndLossNetIncome = netIncome,
                ImportErrors = problems, Accounts = accounts
            };
        }
    }
}
