/*
 * Stores and reads back the fiscal data of one company and one annex form in a SQLite database. It
 * covers configuration versions with their account-to-box mappings, imported balance snapshots
 * with their accounts, auxiliary entries, presentation adjustments and generated runs. Each
 * instance is fixed at construction to a company key and a normalized form code, and most queries
 * filter on both. Snapshots filter on company and year only, so stores made with Sibling share
 * them. Multi-row writes run inside ExecuteInTransaction through the private Exec, Scalar and
 * LastId helpers, and values are stored as invariant-culture text through Money, Date, Now, Day
 * and Stamp. A version starts as "Borrador", can only be edited in that state, and becomes
 * "Cerrada" through LockVersion or when SaveRun stores an approved run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Acceso a datos del A-1 (Balance Sheet) y de la capa fiscal que comparte
    /// con los demás anexos.
    /// </summary>
    public sealed class A1Store
    {
        /// <summary>
        /// Date-only text format used for period starts, closing dates and as-of dates, written by
        /// Date and parsed back by Day; the two must stay identical or stored rows stop parsing.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Timestamp text format with second precision, written by Now and InsertMappings and
        /// parsed back by Stamp and SaveRun; rows written in any other layout read back as null
        /// timestamps.
        /// </summary>
        private const string StampFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly DatabaseManager _database;
        private readonly string _companyKey;
        /// <summary>
        /// Normalized once here, so every query and insert of this instance uses the same spelling
        /// of the form code.
        /// </summary>
        private readonly string _formCode;

        /// <summary>
        /// <paramref name="formCode"/> identifica el anexo; por defecto el A-1.
        /// </summary>
        public A1Store(DatabaseManager database, string companyKey, string formCode = "A1")
        {
            // The database is the only mandatory argument; a null company key or form code is
            // tolerated and mapped to a default.
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _companyKey = companyKey ?? string.Empty;
            _formCode = AnnexForms.Normalize(formCode);
            // Runs on every construction, including each store returned by Sibling, so the A-1
            // table call is repeated for every instance.
            DatabaseInitializer.CreateA1BalanceTables(_database);
        }

        public string CompanyKey { get { return _companyKey; } }
        public string FormCode { get { return _formCode; } }

        /// <summary>
        /// Base de datos compartida.
        /// </summary>
        public DatabaseManager Database { get { return _database; } }

        /// <summary>
        /// Otro anexo sobre la misma base y la misma empresa.
        /// </summary>
        public A1Store Sibling(string formCode)
        {
            // Reuses the same database and company key, so the sibling reads and writes the same
            // tables and differs only in the form code filter.
            return new A1Store(_database, _companyKey, formCode);
        }

        // ------------------------------------------------------------------ Configuración A-1

        public List<A1ConfigVersion> LoadVersions(int fiscalYear)
        {
            // Version rows only; Mappings is left empty here, which is why LoadLatestVersion
            // reloads the chosen version by Id.
            DataTable dt = _database.ExecuteQuery(
                "SELECT * FROM A1ConfigVersions WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2 " +
                "ORDER BY VersionNo",
                _companyKey, fiscalYear, _formCode);

            // Rows come back in ascending VersionNo, so the last element is the highest version
            // number of the year.
            return dt.Rows.Cast<DataRow>().Select(ReadVersion).ToList();
        }

        /// <summary>Última versión del año (la vigente), o null si no hay configuración.</summary>
        public A1ConfigVersion LoadLatestVersion(int fiscalYear)
        {
            // Picks the highest VersionNo; an empty year gives null without a second query.
            A1ConfigVersion version = LoadVersions(fiscalYear).LastOrDefault();
            // LoadVersion is needed to fill Mappings, which LoadVersions never reads.
            return version == null ? null : LoadVersion(version.Id);
        }

        /// <summary>
        /// Returns null when the Id does not exist or belongs to another company or form code;
        /// otherwise the version with its mappings attached.
        /// </summary>
        public A1ConfigVersion LoadVersion(long id)
        {
            DataTable dt = _database.ExecuteQuery(
                "SELECT * FROM A1ConfigVersions WHERE Id = @0 AND CompanyKey = @1 AND FormCode = @2",
                id, _companyKey, _formCode);
            if (dt.Rows.Count == 0) return null;

            A1ConfigVersion version = ReadVersion(dt.Rows[0]);

            // Mappings carry no company or form column, so they are reached only through the
            // already checked version Id; SortOrder keeps the order assigned by InsertMappings,
            // with Id breaking ties.
            DataTable maps = _database.ExecuteQuery(
                "SELECT * FROM A1AccountMappings WHERE ConfigVersionId = @0 ORDER BY SortOrder, Id", id);
            foreach (DataRow row in maps.Rows)
            {
                version.Mappings.Add(new A1AccountMapping
                {
                    Id = Convert.ToInt64(row["Id"]),
                    AccountListId = Str(row["AccountListId"]),
                    AccountFullName = Str(row["AccountFullName"]),
                    AccountType = Str(row["AccountType"]),
                    BoxCode = Str(row["BoxCode"]),
                    Mode = (A1AllocationMode)Enum.Parse(typeof(A1AllocationMode), Str(row["Mode"])),
                    Value = Money(row["Value"]),
                    Note = Str(row["Note"]),
                    ConfirmedBy = Str(row["ConfirmedBy"]),
                    ConfirmedAt = Stamp(row["ConfirmedAt"]),
                    SortOrder = Convert.ToInt32(row["SortOrder"])
                });
            }
            return version;
        }

        /// <summary>
        /// Crea una versión de configuración nueva. Las versiones son inmutables una vez que
        /// una revisión queda aprobada; para corregir se crea la siguiente.
        /// </summary>
        public A1ConfigVersion CreateVersion(int fiscalYear,
                                             DateTime periodStart, DateTime closingDate,
                                             decimal tolerance, string catalogVersion,
                                             long? copiedFromId,
                                             IEnumerable<A1AccountMapping> mappings,
                                             string user)
        {
            // Set inside the transaction delegate and read after it returns, because the delegate
            // cannot return a value.
            long newId = 0L;
            _database.ExecuteInTransaction((conn, tx) =>
            {
                // Numbers versions per company, year and form: with versions 1 and 2 present MAX
                // gives 2 and the new one is 3; with none, IFNULL turns the NULL max into 0 and
                // the first version is 1.
                int nextVersion = Convert.ToInt32(Scalar(conn, tx,
                    "SELECT IFNULL(MAX(VersionNo), 0) + 1 FROM A1ConfigVersions " +
                    "WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2",
                    _companyKey, fiscalYear, _formCode));

                // New versions always start in "Borrador", so they can be edited with SaveVersion
                // until locked.
                Exec(conn, tx,
                    "INSERT INTO A1ConfigVersions (CompanyKey, FiscalYear, VersionNo, CatalogVersion, Status, " +
                    "PeriodStart, ClosingDate, Tolerance, CopiedFromId, CreatedAt, CreatedBy, FormCode)\n" +
                    "                                 VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11)",
                    _companyKey, fiscalYear, nextVersion, catalogVersion, "Borrador",
                    Date(periodStart), Date(closingDate), Money(tolerance),
                    copiedFromId ?? (object)DBNull.Value, Now(), user, _formCode);

                // Must run right after the version insert on the same connection, before
                // InsertMappings adds rows that would change last_insert_rowid.
                newId = LastId(conn, tx);
                InsertMappings(conn, tx, newId, mappings);
            });
            // Reloads from the database so the caller gets the stored values, including trimmed
            // mapping fields, their new Ids and the sequential SortOrder.
            return LoadVersion(newId);
        }

        /// <summary>Guarda cambios en una versión existente. Solo se permiten cuando está en Borrador.</summary>
        public void SaveVersion(A1ConfigVersion version, string user)
        {
            // The draft check, header update, delete and reinsert share one transaction, so a
            // failure in any step does not leave the mappings half replaced.
            _database.ExecuteInTransaction((conn, tx) =>
            {
                // Throws before any write when the version is missing for this company or already
                // "Cerrada".
                EnsureDraft(conn, tx, version.Id);
                Exec(conn, tx,
                    "UPDATE A1ConfigVersions SET PeriodStart = @0, ClosingDate = @1, Tolerance = @2 WHERE Id = @3",
                    Date(version.PeriodStart), Date(version.ClosingDate), Money(version.Tolerance), version.Id);

                // Mappings are replaced wholesale rather than updated row by row, so mapping Ids
                // change on every save and the order of version.Mappings becomes the new
                // SortOrder.
                Exec(conn, tx, "DELETE FROM A1AccountMappings WHERE ConfigVersionId = @0", version.Id);
                InsertMappings(conn, tx, version.Id, version.Mappings);
            });
        }

        public void UpdateCatalogVersion(long versionId, string catalogVersion)
        {
            // Only rows still in "Borrador" for this company and form change; for a locked or
            // unknown version the update matches no row and nothing is reported.
            _database.ExecuteNonQuery(
                "UPDATE A1ConfigVersions SET CatalogVersion = @0 WHERE Id = @1 AND CompanyKey = @2 AND FormCode = @3 AND Status = @4",
                catalogVersion, versionId, _companyKey, _formCode, "Borrador");
        }

        /// <summary>
        /// Sets "Cerrada" with a lock timestamp and user; after this EnsureDraft rejects
        /// SaveVersion for the version. The filter is Id and company only.
        /// </summary>
        public void LockVersion(long versionId, string user)
        {
            _database.ExecuteNonQuery(
                "UPDATE A1ConfigVersions SET Status = @0, LockedAt = @1, LockedBy = @2 WHERE Id = @3 AND CompanyKey = @4",
                "Cerrada", Now(), user, versionId, _companyKey);
        }

        private void EnsureDraft(SQLiteConnection conn, SQLiteTransaction tx, long versionId)
        {
            // Convert.ToString of a missing row gives an empty string, which is how the absent
            // case below is detected.
            string status = Convert.ToString(Scalar(conn, tx,
                "SELECT Status FROM A1ConfigVersions WHERE Id = @0 AND CompanyKey = @1", versionId, _companyKey));
            if (string.IsNullOrEmpty(status))
                throw new InvalidOperationException("La versión de configuración " + versionId + " no existe para esta empresa.");
            // Compared case-insensitively; any other non-empty status, such as "Borrador", passes.
            if (string.Equals(status, "Cerrada", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La versión está cerrada porque el A-1 fue aprobado. Cree una nueva versión para editar.");
        }

        private static void InsertMappings(SQLiteConnection conn, SQLiteTransaction tx,
                                           long versionId, IEnumerable<A1AccountMapping> mappings)
        {
            // Counts only rows actually inserted: with three mappings where the middle one has no
            // BoxCode, the stored SortOrder values are 1 and 2.
            int order = 0;
            // A null collection inserts nothing, so CreateVersion with null mappings makes a
            // version with no mappings.
            foreach (A1AccountMapping m in mappings ?? Enumerable.Empty<A1AccountMapping>())
            {
                // Null entries and rows without an account are skipped silently rather than
                // raising an error.
                if (m == null || string.IsNullOrWhiteSpace(m.AccountListId)) continue;
                if (string.IsNullOrWhiteSpace(m.BoxCode)) continue; // fila incompleta sin casilla: se descarta

                // Account id and box code are trimmed before storage; ConfirmedAt is written in
                // StampFormat so Stamp can read it back, or as NULL when absent.
                Exec(conn, tx,
                    "INSERT INTO A1AccountMappings (ConfigVersionId, AccountListId, AccountFullName, AccountType, " +
                    "BoxCode, Mode, Value, Note, ConfirmedBy, ConfirmedAt, SortOrder)\n" +
                    "                                 VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10)",
                    versionId, m.AccountListId.Trim(), m.AccountFullName, m.AccountType,
                    m.BoxCode.Trim(), m.Mode.ToString(), Money(m.Value), m.Note,
                    m.ConfirmedBy,
                    m.ConfirmedAt.HasValue ? m.ConfirmedAt.Value.ToString(StampFormat, CultureInfo.InvariantCulture) : (object)DBNull.Value,
                    ++order);
            }
        }

        // ------------------------------------------------------------------ Snapshot de balance

        public long SaveSnapshot(A1BalanceSnapshot snapshot)
        {
            long id = 0L;
            // Keeps a caller-supplied Uid; otherwise creates one in the "N" format, 32 hex digits
            // without hyphens.
            string uid = string.IsNullOrEmpty(snapshot.Uid) ? Guid.NewGuid().ToString("N") : snapshot.Uid;
            _database.ExecuteInTransaction((conn, tx) =>
            {
                // The header has no FormCode column, so a snapshot belongs to the company and year
                // and is shared by every annex form.
                Exec(conn, tx,
                    "INSERT INTO A1BalanceSnapshots (Uid, CompanyKey, FiscalYear, PeriodStart, ClosingDate, " +
                    "ImportedAt, ImportedBy, SourceDescription, QbCompanyFile, TbDebitTotal, TbCreditTotal, " +
                    "PnlNetIncome, ImportErrors)\n" +
                    "                                 VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11,@12)",
                    uid, _companyKey, snapshot.FiscalYear, Date(snapshot.PeriodStart), Date(snapshot.ClosingDate),
                    snapshot.ImportedAt.ToString(StampFormat, CultureInfo.InvariantCulture), snapshot.ImportedBy,
                    snapshot.SourceDescription, snapshot.QbCompanyFile,
                    Money(snapshot.TrialBalanceDebitTotal), Money(snapshot.TrialBalanceCreditTotal),
                    snapshot.ProfitAndLossNetIncome.HasValue ? Money(snapshot.ProfitAndLossNetIncome.Value) : (object)DBNull.Value,
                    string.Join("\n", snapshot.ImportErrors));

                // Taken right after the header insert and before the account rows, which would
                // otherwise move last_insert_rowid to the last account row.
                id = LastId(conn, tx);

                // Every account row points to the header through the Id read above; the header and
                // all its accounts are written in one transaction.
                foreach (A1LedgerAccount acc in snapshot.Accounts)
                {
                    Exec(conn, tx,
                        "INSERT INTO A1SnapshotAccounts (SnapshotId, ListId, FullName, AccountNumber, AccountType, " +
                        "IsActive, Currency, Debit, Credit, FoundInTrialBalance)\n" +
                        "                                     VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9)",
                        id, acc.ListId, acc.FullName ?? string.Empty, acc.AccountNumber, acc.AccountType,
                        acc.IsActive ? 1 : 0, acc.Currency, Money(acc.Debit), Money(acc.Credit),
                        acc.FoundInTrialBalance ? 1 : 0);
                }
            });
            // The caller's snapshot object is updated only after the transaction delegate has run,
            // with the stored Id, the Uid actually used and this store's company key.
            snapshot.Id = id;
            snapshot.Uid = uid;
            snapshot.CompanyKey = _companyKey;
            return id;
        }

        public A1BalanceSnapshot LoadLatestSnapshot(int fiscalYear)
        {
            // Highest Id means the most recently inserted snapshot for the year, whatever its
            // ImportedAt value.
            DataTable dt = _database.ExecuteQuery(
                "SELECT * FROM A1BalanceSnapshots WHERE CompanyKey = @0 AND FiscalYear = @1 " +
                "ORDER BY Id DESC LIMIT 1", _companyKey, fiscalYear);
            return dt.Rows.Count == 0 ? null : ReadSnapshot(dt.Rows[0]);
        }

        public A1BalanceSnapshot LoadSnapshot(long id)
        {
            // Filtered by company but not by form code, since snapshots are shared across forms.
            DataTable dt = _database.ExecuteQuery(
                "SELECT * FROM A1BalanceSnapshots WHERE Id = @0 AND CompanyKey = @1", id, _companyKey);
            return dt.Rows.Count == 0 ? null : ReadSnapshot(dt.Rows[0]);
        }

        private A1BalanceSnapshot ReadSnapshot(DataRow row)
        {
            var snapshot = new A1BalanceSnapshot
            {
                Id = Convert.ToInt64(row["Id"]),
                Uid = Str(row["Uid"]),
                CompanyKey = Str(row["CompanyKey"]),
                FiscalYear = Convert.ToInt32(row["FiscalYear"]),
                PeriodStart = Day(row["PeriodStart"]),
                ClosingDate = Day(row["ClosingDate"]),
                ImportedAt = Stamp(row["ImportedAt"]) ?? DateTime.MinValue,
                ImportedBy = Str(row["ImportedBy"]),
                SourceDescription = Str(row["SourceDescription"]),
                QbCompanyFile = Str(row["QbCompanyFile"]),
                TrialBalanceDebitTotal = Money(row["TbDebitTotal"]),
                TrialBalanceCreditTotal = Money(row["TbCreditTotal"]),
                ProfitAndLossNetIncome = row["PnlNetIncome"] == DBNull.Value ? (decimal?)null : Money(row["PnlNetIncome"])
            };

            // Blank lines from the stored text are dropped, so an empty error list stays empty
            // after a round trip.
            string errors = Str(row["ImportErrors"]);
            if (!string.IsNullOrWhiteSpace(errors))
                snapshot.ImportErrors.AddRange(errors.Split('\n').Where(e => !string.IsNullOrWhiteSpace(e)));

            // Accounts are fetched with a second query and come back sorted by FullName, not in
            // the order they were saved.
            DataTable accs = _database.ExecuteQuery(
                "SELECT * FROM A1SnapshotAccounts WHERE SnapshotId = @0 ORDER BY FullName", snapshot.Id);
            foreach (DataRow a in accs.Rows)
            {
                snapshot.Accounts.Add(new A1LedgerAccount
                {
                    ListId = Str(a["ListId"]),
                    FullName = Str(a["FullName"]),
                    AccountNumber = Str(a["AccountNumber"]),
                    AccountType = Str(a["AccountType"]),
                    IsActive = Convert.ToInt32(a["IsActive"]) == 1,
                    Currency = Str(a["Currency"]),
                    Debit = Money(a["Debit"]),
                    Credit = Money(a["Credit"]),
                    FoundInTrialBalance = Convert.ToInt32(a["FoundInTrialBalance"]) == 1
                });
            }
            return snapshot;
        }

        // ------------------------------------------------------------------ Insumos fiscales compartidos

        public List<A1AuxiliaryEntry> LoadAuxiliary(int fiscalYear)
        {
            // Entries are scoped to company, year and form, ordered by box code and then insertion
            // order.
            DataTable dt = _database.ExecuteQuery(
                "SELECT * FROM A1AuxiliaryEntries WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2 " +
                "ORDER BY BoxCode, Id", _companyKey, fiscalYear, _formCode);
            // A missing or unparseable CreatedAt becomes DateTime.MinValue.
            return dt.Rows.Cast<DataRow>().Select(row => new A1AuxiliaryEntry
            {
                Id = Convert.ToInt64(row["Id"]),
                SourceType = Str(row["SourceType"]),
                BoxCode = Str(row["BoxCode"]),
                Amount = Money(row["Amount"]),
                AsOfDate = Day(row["AsOfDate"]),
                Document = Str(row["Document"]),
                Reference = Str(row["Reference"]),
                CreatedBy = Str(row["CreatedBy"]),
                CreatedAt = Stamp(row["CreatedAt"]) ?? DateTime.MinValue
            }).ToList();
        }

        /// <summary>
        /// The CreatedAt column is always set to the current time from Now; any CreatedAt on the
        /// entry is not stored.
        /// </summary>
        public void AddAuxiliary(int fiscalYear, A1AuxiliaryEntry entry)
        {
            _database.ExecuteNonQuery(
                "INSERT INTO A1AuxiliaryEntries (CompanyKey, FiscalYear, SourceType, BoxCode, Amount, " +
                "AsOfDate, Document, Reference, CreatedBy, CreatedAt, FormCode)\n" +
                "                                        VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10)",
                _companyKey, fiscalYear, entry.SourceType, entry.BoxCode, Money(entry.Amount),
                Date(entry.AsOfDate), entry.Document, entry.Reference, entry.CreatedBy, Now(), _formCode);
        }

        /// <summary>Invierte el signo de los aportes de las casillas indicadas.</summary>
        public void FlipAuxiliarySign(int fiscalYear, IEnumerable<string> boxCodes)
        {
            // Loads every entry of the year and form, then filters in memory; boxCodes.Contains is
            // evaluated once per entry.
            foreach (A1AuxiliaryEntry e in LoadAuxiliary(fiscalYear).Where(e => boxCodes.Contains(e.BoxCode)))
            {
                // Each entry is updated with its own statement, outside any transaction: an amount
                // of 150 becomes -150, and calling the method twice restores the original sign.
                _database.ExecuteNonQuery(
                    "UPDATE A1AuxiliaryEntries SET Amount = @0 WHERE Id = @1 AND CompanyKey = @2 AND FormCode = @3",
                    Money(-e.Amount), e.Id, _companyKey, _formCode);
            }
        }

        public void DeleteAuxiliary(long id)
        {
            // The company and form filters make a foreign or already deleted Id match no row.
            _database.ExecuteNonQuery(
                "DELETE FROM A1AuxiliaryEntries WHERE Id = @0 AND CompanyKey = @1 AND FormCode = @2",
                id, _companyKey, _formCode);
        }

        public List<A1PresentationAdjustment> LoadAdjustments(int fiscalYear)
        {
            // One query for the headers, then one more query per adjustment for its lines below.
            DataTable dt = _database.ExecuteQuery(
                "SELECT * FROM A1PresentationAdjustments WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2 " +
                "ORDER BY Id", _companyKey, fiscalYear, _formCode);
            var list = new List<A1PresentationAdjustment>();
            foreach (DataRow row in dt.Rows)
            {
                // Voided adjustments are returned too, flagged with IsVoided, VoidedBy, VoidedAt
                // and VoidReason.
                var adj = new A1PresentationAdjustment
                {
                    Id = Convert.ToInt64(row["Id"]),
                    Reason = Str(row["Reason"]),
                    SupportDocument = Str(row["SupportDocument"]),
                    CreatedBy = Str(row["CreatedBy"]),
                    CreatedAt = Stamp(row["CreatedAt"]) ?? DateTime.MinValue,
                    IsVoided = Convert.ToInt32(row["IsVoided"]) == 1,
                    VoidedBy = Str(row["VoidedBy"]),
                    VoidedAt = Stamp(row["VoidedAt"]),
                    VoidReason = Str(row["VoidReason"])
                };
                DataTable lines = _database.ExecuteQuery(
                    "SELECT * FROM A1PresentationAdjustmentLines WHERE AdjustmentId = @0 ORDER BY Id", adj.Id);
                foreach (DataRow l in lines.Rows)
                {
                    adj.Lines.Add(new A1AdjustmentLine
                    {
                        BoxCode = Str(l["BoxCode"]),
                        AccountListId = Str(l["AccountListId"]),
                        Amount = Money(l["Amount"])
                    });
                }
                list.Add(adj);
            }
            return list;
        }

        public long AddAdjustment(int fiscalYear, A1PresentationAdjustment adjustment)
        {
            // Set inside the transaction and copied to the adjustment only after
            // ExecuteInTransaction returns.
            long id = 0L;
            _database.ExecuteInTransaction((conn, tx) =>
            {
                // Reason and SupportDocument are stored as empty strings when null; CreatedAt is
                // the current time, not a value from the adjustment.
                Exec(conn, tx,
                    "INSERT INTO A1PresentationAdjustments (CompanyKey, FiscalYear, Reason, SupportDocument, " +
                    "CreatedBy, CreatedAt, FormCode)\n" +
                    "                                 VALUES (@0,@1,@2,@3,@4,@5,@6)",
                    _companyKey, fiscalYear, adjustment.Reason ?? string.Empty, adjustment.SupportDocument ?? string.Empty,
                    adjustment.CreatedBy, Now(), _formCode);
                // Read before inserting lines so every line row points to this header.
                id = LastId(conn, tx);
                foreach (A1AdjustmentLine l in adjustment.Lines)
                {
                    Exec(conn, tx,
                        "INSERT INTO A1PresentationAdjustmentLines (AdjustmentId, BoxCode, AccountListId, Amount) " +
                        "VALUES (@0,@1,@2,@3)",
                        id, l.BoxCode, l.AccountListId, Money(l.Amount));
                }
            });
            // The caller's adjustment receives the stored Id, as SaveSnapshot does with its
            // snapshot.
            adjustment.Id = id;
            return id;
        }

        public void VoidAdjustment(long id, string user, string reason)
        {
            // The IsVoided = 0 condition turns a repeat void into a no-op, so the first VoidedBy,
            // VoidedAt and VoidReason are kept.
            _database.ExecuteNonQuery(
                "UPDATE A1PresentationAdjustments SET IsVoided = 1, VoidedBy = @0, VoidedAt = @1, " +
                "VoidReason = @2 WHERE Id = @3 AND CompanyKey = @4 AND FormCode = @5 AND IsVoided = 0",
                user, Now(), reason ?? string.Empty, id, _companyKey, _formCode);
        }

        // ------------------------------------------------------------------ Corridas generadas

        /// <summary>
        /// Guarda una corrida. Si queda Aprobada, la configuración bajo la que corrió se
        /// bloquea en el mismo paso.
        /// </summary>
        public A1RunInfo SaveRun(A1Report report, string status, string payloadJson, string payloadHash,
                                 string user, string warningsReviewedBy)
        {
            // Built inside the transaction and returned afterwards.
            A1RunInfo info = null;
            _database.ExecuteInTransaction((conn, tx) =>
            {
                // Revisions count per company, fiscal year and form: the first run is revision 1,
                // the next MAX + 1.
                int revision = Convert.ToInt32(Scalar(conn, tx,
                    "SELECT IFNULL(MAX(Revision), 0) + 1 FROM A1Runs WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2",
                    _companyKey, report.FiscalYear, _formCode));

                // Only the exact text "Aprobado", ignoring case, counts as approval; any other
                // status stores no approval data and locks nothing.
                bool approved = string.Equals(status, "Aprobado", StringComparison.OrdinalIgnoreCase);
                // One timestamp string is used for GeneratedAt, ApprovedAt and the lock, so all
                // three match to the second.
                string now = Now();

                // A run without a snapshot stores NULL in SnapshotId, which ReadRun turns back
                // into null.
                Exec(conn, tx,
                    "INSERT INTO A1Runs (CompanyKey, FiscalYear, Revision, ConfigVersionId, SnapshotId, " +
                    "CatalogVersion, Status, CanApprove, GeneratedAt, GeneratedBy, ApprovedAt, ApprovedBy, " +
                    "WarningsReviewedBy, PayloadHash, PayloadJson, FormCode)\n" +
                    "                                 VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11,@12,@13,@14,@15)",
                    _companyKey, report.FiscalYear, revision, report.ConfigVersionId,
                    report.SnapshotId ?? (object)DBNull.Value, report.CatalogVersion, status,
                    report.CanApprove ? 1 : 0, now, user,
                    approved ? (object)now : DBNull.Value,
                    approved ? (object)user : DBNull.Value,
                    warningsReviewedBy ?? (object)DBNull.Value,
                    payloadHash, payloadJson, _formCode);

                // Read immediately after the run insert, before the optional config update below.
                long runId = LastId(conn, tx);

                // Locking the configuration in the same transaction as the approved run means
                // that, once both commit, a version with an approved run is always "Cerrada".
                if (approved)
                {
                    Exec(conn, tx,
                        "UPDATE A1ConfigVersions SET Status = @0, LockedAt = @1, LockedBy = @2 WHERE Id = @3 AND CompanyKey = @4",
                        "Cerrada", now, user, report.ConfigVersionId, _companyKey);
                }

                // The returned info is built from the inserted values; timestamps are parsed from
                // the same text just stored, so they carry no fractions of a second.
                info = new A1RunInfo
                {
                    Id = runId,
                    FiscalYear = report.FiscalYear,
                    Revision = revision,
                    ConfigVersionId = report.ConfigVersionId,
                    SnapshotId = report.SnapshotId,
                    Status = status,
                    CanApprove = report.CanApprove,
                    GeneratedAt = DateTime.ParseExact(now, StampFormat, CultureInfo.InvariantCulture),
                    GeneratedBy = user,
                    ApprovedAt = approved ? (DateTime?)DateTime.ParseExact(now, StampFormat, CultureInfo.InvariantCulture) : null,
                    ApprovedBy = approved ? user : null,
                    WarningsReviewedBy = warningsReviewedBy,
                    PayloadHash = payloadHash,
                    PayloadJson = payloadJson
                };
            });
            return info;
        }

        /// <summary>
        /// Corridas del año, sin payload. El payload puede pesar; solo se carga el indicado.
        /// </summary>
        public List<A1RunInfo> LoadRuns(int fiscalYear)
        {
            // PayloadJson is left out of the column list on purpose; ReadRun is called with false,
            // so it never reads that absent column.
            DataTable dt = _database.ExecuteQuery(
                "SELECT Id, FiscalYear, Revision, ConfigVersionId, SnapshotId, Status, CanApprove, GeneratedAt, " +
                "GeneratedBy, ApprovedAt, ApprovedBy, WarningsReviewedBy, PayloadHash " +
                "FROM A1Runs WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2 ORDER BY Revision",
                _companyKey, fiscalYear, _formCode);
            // Runs come back in ascending revision order, without payloads.
            return dt.Rows.Cast<DataRow>().Select(row => ReadRun(row, false)).ToList();
        }

        public A1RunInfo LoadLatestApprovedRun(int fiscalYear)
        {
            // Newest approved revision for the year and form, payload included, or null if none
            // was approved.
            DataTable dt = _database.ExecuteQuery(
                "SELECT * FROM A1Runs WHERE CompanyKey = @0 AND FiscalYear = @1 AND Status = @2 AND FormCode = @3 " +
                "ORDER BY Revision DESC LIMIT 1",
                _companyKey, fiscalYear, "Aprobado", _formCode);
            return dt.Rows.Count == 0 ? null : ReadRun(dt.Rows[0], true);
        }

        public A1RunInfo LoadRun(long id)
        {
            // Loads one run with its payload, limited to this company and form.
            DataTable dt = _database.ExecuteQuery(
                "SELECT * FROM A1Runs WHERE Id = @0 AND CompanyKey = @1 AND FormCode = @2", id, _companyKey, _formCode);
            return dt.Rows.Count == 0 ? null : ReadRun(dt.Rows[0], true);
        }

        /// <summary>
        /// Internal and static so other code can map A1Runs rows; withPayload must be false when
        /// PayloadJson was not selected, since reading a missing column throws.
        /// </summary>
        internal static A1RunInfo ReadRun(DataRow row, bool withPayload)
        {
            // CatalogVersion is stored by SaveRun but not read back into the info.
            return new A1RunInfo
            {
                Id = Convert.ToInt64(row["Id"]),
                FiscalYear = Convert.ToInt32(row["FiscalYear"]),
                Revision = Convert.ToInt32(row["Revision"]),
                ConfigVersionId = Convert.ToInt64(row["ConfigVersionId"]),
                SnapshotId = row["SnapshotId"] == DBNull.Value ? (long?)null : Convert.ToInt64(row["SnapshotId"]),
                Status = Str(row["Status"]),
                CanApprove = Convert.ToInt32(row["CanApprove"]) == 1,
                GeneratedAt = Stamp(row["GeneratedAt"]) ?? DateTime.MinValue,
                GeneratedBy = Str(row["GeneratedBy"]),
                ApprovedAt = Stamp(row["ApprovedAt"]),
                ApprovedBy = Str(row["ApprovedBy"]),
                WarningsReviewedBy = Str(row["WarningsReviewedBy"]),
                PayloadHash = Str(row["PayloadHash"]),
                PayloadJson = withPayload ? Str(row["PayloadJson"]) : null
            };
        }

        private static A1ConfigVersion ReadVersion(DataRow row)
        {
            // Mappings are not read here; LoadVersion adds them in a separate query.
            return new A1ConfigVersion
            {
                Id = Convert.ToInt64(row["Id"]),
                CompanyKey = Str(row["CompanyKey"]),
                FiscalYear = Convert.ToInt32(row["FiscalYear"]),
                VersionNo = Convert.ToInt32(row["VersionNo"]),
                CatalogVersion = Str(row["CatalogVersion"]),
                Status = Str(row["Status"]),
                PeriodStart = Day(row["PeriodStart"]),
                ClosingDate = Day(row["ClosingDate"]),
                Tolerance = Money(row["Tolerance"]),
                CopiedFromId = row["CopiedFromId"] == DBNull.Value ? (long?)null : Convert.ToInt64(row["CopiedFromId"]),
                CreatedAt = Stamp(row["CreatedAt"]) ?? DateTime.MinValue,
                CreatedBy = Str(row["CreatedBy"]),
                LockedAt = Stamp(row["LockedAt"]),
                LockedBy = Str(row["LockedBy"])
            };
        }

        // ------------------------------------------------------------------ helpers de bajo nivel

        private static void Exec(SQLiteConnection conn, SQLiteTransaction tx, string sql, params object[] args)
        {
            // Commands are created on the transaction's connection so they take part in it, and
            // disposed right after running.
            using (var cmd = Command(conn, tx, sql, args)) { cmd.ExecuteNonQuery(); }
        }

        private static object Scalar(SQLiteConnection conn, SQLiteTransaction tx, string sql, params object[] args)
        {
            // Returns the first column of the first row, or null when the query yields no row, as
            // in EnsureDraft.
            using (var cmd = Command(conn, tx, sql, args)) { return cmd.ExecuteScalar(); }
        }

        /// <summary>
        /// last_insert_rowid() is per connection, so it must run on the connection that did the
        /// insert and before any other insert on it.
        /// </summary>
        private static long LastId(SQLiteConnection conn, SQLiteTransaction tx)
        {
            return Convert.ToInt64(Scalar(conn, tx, "SELECT last_insert_rowid()"));
        }

        private static SQLiteCommand Command(SQLiteConnection conn, SQLiteTransaction tx, string sql, object[] args)
        {
            var cmd = new SQLiteCommand(sql, conn, tx);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the machine's locale:
        /// 1234.5m is stored as "1234.5".
        /// </summary>
        public static string Money(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null, DBNull and blank text all read as 0, so missing amounts sum as zero.
        /// </summary>
        public static decimal Money(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            // NumberStyles.Number accepts a leading sign, a decimal point and thousands
            // separators, so "-12.30" gives -12.30m; any other text throws.
            return decimal.Parse(s, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drops the time part, so values are stored as dates only.
        /// </summary>
        private static string Date(DateTime value)
        {
            return value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Local time, truncated to whole seconds by StampFormat.
        /// </summary>
        private static string Now()
        {
            return DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture);
        }

        private static DateTime Day(object value)
        {
            // Strict parse: unlike Stamp there is no fallback, so an empty or differently
            // formatted value throws.
            return DateTime.ParseExact(Str(value), DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lenient counterpart of Day: empty text or text not in StampFormat gives null instead of
        /// an exception.
        /// </summary>
        private static DateTime? Stamp(object value)
        {
            string s = Str(value);
            DateTime parsed;
            if (string.IsNullOrWhiteSpace(s) ||
                !DateTime.TryParseExact(s, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return null;
            return parsed;
        }

        private static string Str(object value)
        {
            // Maps both null and DBNull to null, which the other readers rely on to detect missing
            // values.
            return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
