/*
 * Reads and writes a company's fiscal data through one DatabaseManager, with every query scoped by
 * the company key given at construction. Most writes replace data: they delete the existing rows
 * for a company and scope (a period, a form, or a year), then insert the new rows one at a time.
 * Declaration runs are the exception. SaveDraft only adds rows, giving each save the next revision
 * number for its form and period. LoadLatestRunDate and LoadLatestLineTotal read back the newest
 * of those runs, and they parse the GeneratedAt text that SaveDraft writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Persistencia de las operaciones fiscales: snapshots de
    /// transacciones, ajustes humanos, mapas de cuentas, beneficiarios y corridas
    /// versionadas de cada formulario. Cada llamada aplica el filtro de empresa.
    /// </summary>
    public sealed class FiscalLedgerStore
    {
        private readonly DatabaseManager _database;
        /// <summary>
        /// A null company key becomes an empty string, so every filter and insert still receives a
        /// non-null value.
        /// </summary>
        private readonly string _companyKey;

        public FiscalLedgerStore(DatabaseManager database, string companyKey)
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _companyKey = companyKey ?? string.Empty;
        }

        /// <summary>
        /// Replaces the stored transaction snapshot for one month and year. A null or empty list
        /// leaves the period with no rows.
        /// </summary>
        public void SaveTransactions(int month, int year, IList<FiscalTransaction> transactions)
        {
            // The delete runs first, so saving the same period twice does not duplicate rows.
            _database.ExecuteNonQuery(
                "DELETE FROM FiscalTransactions WHERE CompanyKey = @0 AND PeriodoMes = @1 AND PeriodoAno = @2",
                _companyKey, month, year);

            // A null list is treated as empty, so only the delete takes effect.
            foreach (FiscalTransaction txn in transactions ?? new List<FiscalTransaction>())
            {
                // Dates are written as invariant yyyy-MM-dd text, the enums as their names,
                // IsVoided as 1 or 0, and warnings joined with " | ". For example, the warnings
                // ["a","b"] are stored as "a | b".
                _database.ExecuteNonQuery(@"
                    INSERT INTO FiscalTransactions (
                        CompanyKey, PeriodoMes, PeriodoAno, SourceTxnId, Direction, DocumentKind, TxnDate,
                        Ncf, NcfPrefix, CounterpartyTaxId, CounterpartyName, IncomeCategory, PaymentMethod,
                        Subtotal, Itbis, TotalAmount, ItbisWithheld, ItbisPerceived, IsrWithheld, IsrPerceived,
                        Isc, OtherTaxes, LegalTip, GoodsAmount, ServicesAmount, ItbisCost, ItbisProportional,
                        ItbisAdvance, IsrRetentionType, IsVoided, Status, AccountFullName, Warnings)
                    VALUES (
                        @0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11,@12,@13,@14,@15,@16,@17,@18,@19,@20,@21,@22,@23,@24,@25,@26,@27,@28,@29,@30,@31,@32)",
                    _companyKey, month, year, txn.SourceTxnId, txn.Direction.ToString(), txn.Kind.ToString(),
                    txn.TxnDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    txn.Ncf, txn.NcfPrefix, txn.CounterpartyTaxId, txn.CounterpartyName, txn.IncomeCategory,
                    txn.PaymentMethod, txn.Subtotal, txn.Itbis, txn.Total, txn.ItbisWithheld, txn.ItbisPerceived,
                    txn.IsrWithheld, txn.IsrPerceived, txn.Isc, txn.OtherTaxes, txn.LegalTip, txn.GoodsAmount,
                    txn.ServicesAmount, txn.ItbisCost, txn.ItbisProportional, txn.ItbisAdvance, txn.IsrRetentionType,
                    txn.IsVoided ? 1 : 0, txn.Status, txn.AccountFullName,
                    string.Join(" | ", txn.Warnings ?? new List<string>()));
            }
        }

        /// <summary>
        /// Returns the period's adjustments for the given form codes only, in insertion order
        /// (ORDER BY Id). Passing no codes returns an empty list.
        /// </summary>
        public List<FiscalAdjustment> LoadAdjustments(int month, int year, params string[] formCodes)
        {
            // Form codes are matched ignoring case, so "it1" selects rows stored as "IT1". The
            // filtering happens in memory after every adjustment of the period has been read.
            var formFilter = new HashSet<string>(formCodes ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var table = _database.ExecuteQuery(@"
                SELECT FormCode, BoxCode, Amount, Reason
                FROM FiscalAdjustments
                WHERE CompanyKey = @0 AND PeriodoMes = @1 AND PeriodoAno = @2
                ORDER BY Id", _companyKey, month, year);

            var result = new List<FiscalAdjustment>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                string form = Convert.ToString(row["FormCode"]);
                if (!formFilter.Contains(form)) continue;
                result.Add(new FiscalAdjustment
                {
                    FormCode = form,
                    BoxCode = Convert.ToString(row["BoxCode"]),
                    Amount = Convert.ToDecimal(row["Amount"]),
                    Reason = Convert.ToString(row["Reason"])
                });
            }
            return result;
        }

        /// <summary>
        /// Deletes the period's adjustments for each listed form, then inserts only those
        /// adjustments whose FormCode is in the list. Forms that are not listed keep their rows.
        /// </summary>
        public void ReplaceAdjustments(int month, int year, IList<string> formCodes, IList<FiscalAdjustment> adjustments)
        {
            // The HashSet drops duplicate codes, including ones that differ only in case, so each
            // form is deleted once.
            var formFilter = new HashSet<string>(formCodes ?? new string[0], StringComparer.OrdinalIgnoreCase);
            foreach (string form in formFilter)
            {
                _database.ExecuteNonQuery(
                    "DELETE FROM FiscalAdjustments WHERE CompanyKey = @0 AND PeriodoMes = @1 AND PeriodoAno = @2 AND FormCode = @3",
                    _companyKey, month, year, form);
            }
            foreach (FiscalAdjustment adjustment in adjustments ?? new List<FiscalAdjustment>())
            {
                // Null adjustments are skipped, and so are adjustments for unlisted forms, because
                // their old rows were not deleted. A null Reason is stored as an empty string.
                if (adjustment == null || !formFilter.Contains(adjustment.FormCode ?? string.Empty)) continue;
                _database.ExecuteNonQuery(@"
                    INSERT INTO FiscalAdjustments (CompanyKey, FormCode, PeriodoMes, PeriodoAno, BoxCode, Amount, Reason)
                    VALUES (@0,@1,@2,@3,@4,@5,@6)",
                    _companyKey, adjustment.FormCode, month, year, adjustment.BoxCode,
                    adjustment.Amount, adjustment.Reason ?? string.Empty);
            }
        }

        /// <summary>
        /// Reads the account-to-target mappings for one form. AccountKey is read from the
        /// AccountListId column.
        /// </summary>
        public List<FiscalAccountMap> LoadAccountMaps(string formCode)
        {
            var table = _database.ExecuteQuery(@"
                SELECT AccountListId, TargetCode
                FROM FiscalAccountMappings
                WHERE CompanyKey = @0 AND FormCode = @1", _companyKey, formCode);
            var result = new List<FiscalAccountMap>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                result.Add(new FiscalAccountMap
                {
                    AccountKey = Convert.ToString(row["AccountListId"]),
                    TargetCode = Convert.ToString(row["TargetCode"])
                });
            }
            return result;
        }

        /// <summary>
        /// Replaces every mapping for the form. A null list removes them all.
        /// </summary>
        public void ReplaceAccountMaps(string formCode, IList<FiscalAccountMap> maps)
        {
            _database.ExecuteNonQuery(
                "DELETE FROM FiscalAccountMappings WHERE CompanyKey = @0 AND FormCode = @1",
                _companyKey, formCode);
            foreach (FiscalAccountMap map in maps ?? new List<FiscalAccountMap>())
            {
                // Entries with a blank account key or target code are skipped. The trimmed account
                // key is written to both AccountListId and AccountFullName.
                if (map == null || string.IsNullOrWhiteSpace(map.AccountKey) || string.IsNullOrWhiteSpace(map.TargetCode)) continue;
                _database.ExecuteNonQuery(@"
                    INSERT INTO FiscalAccountMappings (CompanyKey, AccountListId, AccountFullName, FormCode, TargetCode)
                    VALUES (@0,@1,@2,@3,@4)",
                    _companyKey, map.AccountKey.Trim(), map.AccountKey.Trim(), formCode, map.TargetCode.Trim());
            }
        }

        /// <summary>
        /// Beneficiaries are scoped by year only and are returned in insertion order.
        /// </summary>
        public List<FiscalBeneficiary> LoadBeneficiaries(int year)
        {
            var table = _database.ExecuteQuery(@"
                SELECT AnnexCode, FullName, DocumentId, Participation
                FROM FiscalBeneficialOwners
                WHERE CompanyKey = @0 AND PeriodoAno = @1
                ORDER BY Id", _companyKey, year);
            var result = new List<FiscalBeneficiary>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                result.Add(new FiscalBeneficiary
                {
                    AnnexCode = Convert.ToString(row["AnnexCode"]),
                    FullName = Convert.ToString(row["FullName"]),
                    DocumentId = Convert.ToString(row["DocumentId"]),
                    Participation = Convert.ToDecimal(row["Participation"])
                });
            }
            return result;
        }

        /// <summary>
        /// Replaces the year's beneficiaries. Entries without a name are skipped.
        /// </summary>
        public void ReplaceBeneficiaries(int year, IList<FiscalBeneficiary> owners)
        {
            _database.ExecuteNonQuery(
                "DELETE FROM FiscalBeneficialOwners WHERE CompanyKey = @0 AND PeriodoAno = @1",
                _companyKey, year);
            foreach (FiscalBeneficiary owner in owners ?? new List<FiscalBeneficiary>())
            {
                if (owner == null || string.IsNullOrWhiteSpace(owner.FullName)) continue;
                // A null AnnexCode defaults to "H1", and a null DocumentId is stored as an empty
                // string.
                _database.ExecuteNonQuery(@"
                    INSERT INTO FiscalBeneficialOwners (CompanyKey, PeriodoAno, AnnexCode, FullName, DocumentId, Participation)
                    VALUES (@0,@1,@2,@3,@4,@5)",
                    _companyKey, year, owner.AnnexCode ?? "H1", owner.FullName.Trim(),
                    owner.DocumentId ?? string.Empty, owner.Participation);
            }
        }

        /// <summary>
        /// Fecha de la última presentación guardada para la declaración dada.
        /// </summary>
        public DateTime? LoadLatestRunDate(string formCode, int month, int year)
        {
            // MAX over the GeneratedAt text works because SaveDraft writes it as zero-padded
            // yyyy-MM-dd HH:mm:ss, which sorts in time order.
            object value = _database.ExecuteScalar(
                "SELECT MAX(GeneratedAt) FROM DeclarationRuns WHERE CompanyKey = @param0 AND FormCode = @param1 AND PeriodoMes = @param2 AND PeriodoAno = @param3",
                _companyKey, formCode, month, year);
            // Returns null when there is no run (MAX gives NULL) or when the stored value does not
            // parse with the invariant culture.
            return value != null && value != DBNull.Value
                && DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime at)
                ? at
                : (DateTime?)null;
        }

        /// <summary>
        /// Total (automático más ajuste) de una casilla en la última revisión guardada
        /// de la declaración dada; null si no existe.
        /// </summary>
        public decimal? LoadLatestLineTotal(string formCode, int month, int year, string boxCode, string lineFormCode = null)
        {
            // The subquery selects the run with the highest revision for the form and period. An
            // empty lineFormCode matches lines of any form.
            var table = _database.ExecuteQuery(@"
                SELECT l.AutomaticAmount, l.AdjustmentAmount
                FROM DeclarationLines l
                WHERE l.RunId = (SELECT Id FROM DeclarationRuns
                                 WHERE CompanyKey = @0 AND FormCode = @1 AND PeriodoMes = @2 AND PeriodoAno = @3
                                 ORDER BY Revision DESC LIMIT 1)
                  AND l.BoxCode = @4
                  AND (@5 = '' OR l.FormCode = @5)",
                _companyKey, formCode, month, year, boxCode, lineFormCode ?? string.Empty);
            // Returns null when there is no run, or when that run has no line for the box.
            if (table.Rows.Count == 0) return null;

            // Only the first matching row is used if several lines share the box code.
            System.Data.DataRow row = table.Rows[0];
            // A NULL amount counts as zero, so a line with no adjustment still returns its
            // automatic amount.
            Func<object, decimal> amount = value => value == null || value == DBNull.Value
                ? 0m
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            // For example, an automatic amount of 1000 and an adjustment of -50 give 950.
            return amount(row["AutomaticAmount"]) + amount(row["AdjustmentAmount"]);
        }

        /// <summary>
        /// Stores a draft as a new run plus one row for each of its lines, and returns the run's Id
        /// and revision. Earlier revisions are kept.
        /// </summary>
        public DeclarationRunInfo SaveDraft(DeclarationDraft draft, string status)
        {
            // IFNULL makes the first save of a form and period get revision 0 + 1 = 1. A later
            // save after revision 3 gets 4.
            object revisionValue = _database.ExecuteScalar(
                "SELECT IFNULL(MAX(Revision), 0) FROM DeclarationRuns WHERE CompanyKey = @param0 AND FormCode = @param1 AND PeriodoMes = @param2 AND PeriodoAno = @param3",
                _companyKey, draft.FormCode, draft.Month, draft.Year);
            int revision = Convert.ToInt32(revisionValue) + 1;

            // GeneratedAt is the local time as invariant text. The whole draft is also serialized
            // to JSON in PayloadJson.
            _database.ExecuteNonQuery(@"
                INSERT INTO DeclarationRuns (
                    CompanyKey, FormCode, PeriodoMes, PeriodoAno, RuleSetVersion, Revision, Status, GeneratedAt, CanExport, PayloadJson)
                VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9)",
                _companyKey, draft.FormCode, draft.Month, draft.Year, draft.RuleSetVersion, revision, status,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                draft.CanExport ? 1 : 0, JsonConvert.SerializeObject(draft));

            // The new run's Id is read back by company, form, period and revision, which is the
            // combination just inserted.
            long runId = Convert.ToInt64(_database.ExecuteScalar(
                "SELECT Id FROM DeclarationRuns WHERE CompanyKey = @param0 AND FormCode = @param1 AND PeriodoMes = @param2 AND PeriodoAno = @param3 AND Revision = @param4",
                _companyKey, draft.FormCode, draft.Month, draft.Year, revision));

            // Each line references the run through RunId. LoadLatestLineTotal reads these rows.
            foreach (DeclarationLine line in draft.Lines)
            {
                // A null Count is stored as DBNull.
                _database.ExecuteNonQuery(@"
                    INSERT INTO DeclarationLines (
                        RunId, FormCode, BoxCode, Section, Name, Formula, AutomaticAmount, AdjustmentAmount, Count, LineStatus, SourceTxnIds, Notes)
                    VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11)",
                    runId, line.FormCode, line.BoxCode, line.Section, line.Name, line.Formula,
                    line.AutomaticAmount, line.AdjustmentAmount, (object)line.Count ?? DBNull.Value,
                    line.LineStatus, line.SourceTxnIds, line.Notes);
            }

            return new DeclarationRunInfo
            {
                Id = runId,
                Revision = revision,
                Status = status,
                Draft = draft
            };
        }
    }
}
