/*
 * Reads and writes one company's D-annex data in SQLite. Values and parameters go in
 * FiscalWorksheetValues, D-1 items in FiscalWorksheetItems, and calculation runs in the A1Runs
 * table, which other forms share and which is filtered by the run form code. Each query filters on
 * or writes the company key fixed in the constructor, and the run queries also use the form code;
 * DeleteItem filters by id and company only. LoadInputs gathers values, parameters and items into
 * one DAnnexInputs, and SaveRun numbers revisions per company, year and form inside one
 * transaction. Stamps and dates are stored as invariant-culture text and parsed back with the same
 * formats.
 */
namespace FENTAZO_Desktop.Fiscal
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using Newtonsoft.Json;
    using System.Data.SQLite;

    /// <summary>
    /// Data access for annexes D, D-1 and D-2.
    /// </summary>
    public sealed class DAnnexStore
    {
        /// <summary>
        /// Text formats for stored timestamps and dates. Reading uses ParseExact with the same
        /// strings, so a stored value in any other shape throws when loaded.
        /// </summary>
        private const string StampFormat = "yyyy-MM-dd HH:mm:ss";
        private const string DateFormat = "yyyy-MM-dd";

        /// <summary>Keys reserved in FiscalWorksheetValues for the D annexes. The "PARAM:" family holds things that are not single-line money inputs.</summary>
        public const string InflationKey = "PARAM:INFLATION";
        public const string InflationSourceKey = "PARAM:INFLATION-SOURCE";
        public const string D1RateKey = "PARAM:D1-RATE";
        public const string InventoryTypeKey = "PARAM:INVENTORY-TYPE";

        /// <summary>
        /// Only keys that start with one of these prefixes, ignoring case, reach
        /// DAnnexInputs.Values; other keys in the same table are skipped.
        /// </summary>
        private static readonly string[] DAnnexPrefixes = { "D:", "D-1:", "D-2:" };

        private readonly DatabaseManager _database;
        private readonly string _companyKey;
        /// <summary>
        /// Form code written to and filtered on in A1Runs; "D" by default.
        /// </summary>
        private readonly string _runFormCode;

        public DAnnexStore(DatabaseManager database, string companyKey, string runFormCode = "D")
        {
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _companyKey = companyKey ?? string.Empty;
            _runFormCode = runFormCode;
            // Every construction runs the table setup before any query is made.
            DatabaseInitializer.CreateA1BalanceTables(_database);
        }

        public string CompanyKey
        {
            get { return _companyKey; }
        }

        public DatabaseManager Database
        {
            get { return _database; }
        }

        /// <summary>
        /// One query reads all of the year's values. Parameter keys go to their own properties,
        /// prefixed keys with an amount go to Values, and a second query loads the D-1 items.
        /// </summary>
        public DAnnexInputs LoadInputs(int fiscalYear)
        {
            var inputs = new DAnnexInputs();
            DataTable all = _database.ExecuteQuery(
                "SELECT ValueKey, Amount, TextValue FROM FiscalWorksheetValues WHERE CompanyKey = @0 AND FiscalYear = @1",
                _companyKey,
                fiscalYear);

            foreach (DataRow row in all.Rows)
            {
                string key = Convert.ToString(row["ValueKey"]);
                decimal? amount = row["Amount"] == DBNull.Value ? (decimal?)null : A1Store.Money(row["Amount"]);
                string text = row["TextValue"] == DBNull.Value ? null : Convert.ToString(row["TextValue"]);

                // Parameter keys are matched exactly and with case, unlike the prefix test below;
                // continue skips that test for them.
                switch (key)
                {
                    case InflationKey:
                        inputs.InflationPercent = amount;
                        continue;
                    case InflationSourceKey:
                        inputs.InflationSource = text;
                        continue;
                    case D1RateKey:
                        // A D-1 rate row with no amount falls back to 5. With no row at all, the
                        // property keeps whatever DAnnexInputs sets by default.
                        inputs.D1RatePercent = amount ?? 5m;
                        continue;
                    case InventoryTypeKey:
                        inputs.InventoryType = text;
                        continue;
                }

                // Rows that have only text, or keys outside the D prefixes, are skipped.
                if (amount.HasValue && DAnnexPrefixes.Any(p => key.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    inputs.Values[key] = amount.Value;
                }
            }

            inputs.Items = LoadItems(fiscalYear);
            return inputs;
        }

        /// <summary>Loads ValueKey→Amount for every key that starts with one of the given prefixes.</summary>
        public Dictionary<string, decimal> LoadValues(int fiscalYear, params string[] prefixes)
        {
            // Keys are case-insensitive, matching the case-insensitive prefix test, so keys that
            // differ only in case end up as one entry.
            var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            DataTable rows = _database.ExecuteQuery(
                "SELECT ValueKey, Amount FROM FiscalWorksheetValues WHERE CompanyKey = @0 AND FiscalYear = @1 AND Amount IS NOT NULL",
                _companyKey,
                fiscalYear);

            foreach (DataRow row in rows.Rows)
            {
                string key = Convert.ToString(row["ValueKey"]);
                if (prefixes.Any(p => key.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    result[key] = A1Store.Money(row["Amount"]);
                }
            }

            return result;
        }

        /// <summary>UPSERT by unique key. Passing null deletes the key.</summary>
        public void SaveValue(int fiscalYear, string key, decimal? amount, string user)
        {
            // Amount-only values: a null amount with no text makes SaveRaw delete the row.
            SaveRaw(fiscalYear, key, amount, null, user);
        }

        /// <summary>
        /// Saves the four parameters as separate rows. Blank texts count as missing, which deletes
        /// their rows, and other texts are trimmed. A null inflation deletes its row, while the D-1
        /// rate is never null, so its row always exists after this call.
        /// </summary>
        public void SaveParameters(int fiscalYear, decimal? inflationPercent, string inflationSource, decimal d1RatePercent, string inventoryType, string user)
        {
            SaveRaw(fiscalYear, InflationKey, inflationPercent, null, user);
            SaveRaw(fiscalYear, InflationSourceKey, null, string.IsNullOrWhiteSpace(inflationSource) ? null : inflationSource.Trim(), user);
            SaveRaw(fiscalYear, D1RateKey, d1RatePercent, null, user);
            SaveRaw(fiscalYear, InventoryTypeKey, null, string.IsNullOrWhiteSpace(inventoryType) ? null : inventoryType.Trim(), user);
        }

        /// <summary>
        /// A row needs an amount or a text; with neither, the key is deleted instead of being
        /// stored empty. Otherwise the insert turns into an update of the existing row for the same
        /// company, year and key and replaces both columns, so saving an amount clears any text
        /// stored on that key.
        /// </summary>
        private void SaveRaw(int fiscalYear, string key, decimal? amount, string text, string user)
        {
            if (!amount.HasValue && text == null)
            {
                _database.ExecuteNonQuery(
                    "DELETE FROM FiscalWorksheetValues WHERE CompanyKey = @0 AND FiscalYear = @1 AND ValueKey = @2",
                    _companyKey,
                    fiscalYear,
                    key);
                return;
            }

            _database.ExecuteNonQuery(
                @"INSERT INTO FiscalWorksheetValues (CompanyKey, FiscalYear, ValueKey, Amount, TextValue, UpdatedBy, UpdatedAt)
                                        VALUES (@0,@1,@2,@3,@4,@5,@6)
                                        ON CONFLICT(CompanyKey, FiscalYear, ValueKey) DO UPDATE SET Amount = excluded.Amount, TextValue = excluded.TextValue, UpdatedBy = excluded.UpdatedBy, UpdatedAt = excluded.UpdatedAt",
                _companyKey,
                fiscalYear,
                key,
                amount.HasValue ? (object)A1Store.Money(amount.Value) : DBNull.Value,
                text ?? (object)DBNull.Value,
                user,
                Now());
        }

        /// <summary>
        /// Items come back ordered by section and then by id. AssetDate and CreatedAt are parsed
        /// with the same formats AddItem and Now write, so a null CreatedAt or a differently shaped
        /// value throws.
        /// </summary>
        public List<D1Item> LoadItems(int fiscalYear)
        {
            DataTable rows = _database.ExecuteQuery(
                "SELECT * FROM FiscalWorksheetItems WHERE CompanyKey = @0 AND FiscalYear = @1 ORDER BY Section, Id",
                _companyKey,
                fiscalYear);

            return rows.Rows.Cast<DataRow>().Select(row => new D1Item
            {
                Id = Convert.ToInt64(row["Id"]),
                Section = Convert.ToString(row["Section"]),
                Description = row["Description"] == DBNull.Value ? null : Convert.ToString(row["Description"]),
                AssetDate = row["AssetDate"] == DBNull.Value ? (DateTime?)null : DateTime.ParseExact(Convert.ToString(row["AssetDate"]), DateFormat, CultureInfo.InvariantCulture),
                Value = A1Store.Money(row["Value"]),
                Base = A1Store.Money(row["Base"]),
                Note = row["Note"] == DBNull.Value ? null : Convert.ToString(row["Note"]),
                CreatedBy = row["CreatedBy"] == DBNull.Value ? null : Convert.ToString(row["CreatedBy"]),
                CreatedAt = DateTime.ParseExact(Convert.ToString(row["CreatedAt"]), StampFormat, CultureInfo.InvariantCulture)
            }).ToList();
        }

        /// <summary>
        /// The item's Id, CreatedBy and CreatedAt are not used: the table assigns the id, and the
        /// creator and time come from user and the current clock.
        /// </summary>
        public void AddItem(int fiscalYear, D1Item item, string user)
        {
            _database.ExecuteNonQuery(
                @"INSERT INTO FiscalWorksheetItems (CompanyKey, FiscalYear, Section, Description, AssetDate, Value, Base, Note, CreatedBy, CreatedAt)
                                        VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9)",
                _companyKey,
                fiscalYear,
                item.Section,
                item.Description,
                item.AssetDate.HasValue ? (object)item.AssetDate.Value.ToString(DateFormat, CultureInfo.InvariantCulture) : DBNull.Value,
                A1Store.Money(item.Value),
                A1Store.Money(item.Base),
                item.Note ?? (object)DBNull.Value,
                user,
                Now());
        }

        /// <summary>
        /// Deletes by id within this company only; the fiscal year is not checked.
        /// </summary>
        public void DeleteItem(long id)
        {
            _database.ExecuteNonQuery(
                "DELETE FROM FiscalWorksheetItems WHERE Id = @0 AND CompanyKey = @1",
                id,
                _companyKey);
        }

        /// <summary>
        /// Persists a run. The revision number is assigned inside the same
        /// transaction as the insert.
        /// </summary>
        public A1RunInfo SaveRun(int fiscalYear, WorksheetReport report, string status, string payloadJson, string payloadHash, string user, string warningsReviewedBy)
        {
            A1RunInfo result = null;
            // The revision lookup, the insert and the id read share one connection and
            // transaction, so last_insert_rowid returns this insert's id.
            _database.ExecuteInTransaction((conn, tx) =>
            {
                // Local helper that binds args by position as @0, @1, … and sends null as DBNull.
                // The insert also goes through it, and its scalar result is ignored.
                Func<string, object[], object> ScalarWithTx = (sql, args) =>
                {
                    using (var cmd = new SQLiteCommand(sql, conn, tx))
                    {
                        for (int i = 0; i < args.Length; i++)
                        {
                            cmd.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
                        }

                        return cmd.ExecuteScalar();
                    }
                };

                // Revisions start at 1 and count up per company, year and form, so with revisions
                // 1 and 2 stored the next is 3. Drafts and approvals share one sequence.
                int revision = Convert.ToInt32(
                    ScalarWithTx(
                        "SELECT IFNULL(MAX(Revision), 0) + 1 FROM A1Runs WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2",
                        new object[]
                        {
                            _companyKey,
                            fiscalYear,
                            _runFormCode
                        }));

                // ApprovedAt and ApprovedBy are filled only when the status is "Aprobado",
                // ignoring case, and they use the same timestamp as GeneratedAt.
                bool approved = string.Equals(status, "Aprobado", StringComparison.OrdinalIgnoreCase);
                string now = Now();

                // ConfigVersionId is written as 0 and SnapshotId as NULL for every run saved here.
                ScalarWithTx(
                    @"INSERT INTO A1Runs (CompanyKey, FormCode, FiscalYear, Revision, ConfigVersionId, SnapshotId, CatalogVersion, Status, CanApprove, GeneratedAt, GeneratedBy, ApprovedAt, ApprovedBy, WarningsReviewedBy, PayloadHash, PayloadJson)
                         VALUES (@0,@1,@2,@3,0,NULL,@4,@5,@6,@7,@8,@9,@10,@11,@12,@13)",
                    new object[]
                    {
                        _companyKey,
                        _runFormCode,
                        fiscalYear,
                        revision,
                        report.CatalogVersion,
                        status,
                        report.CanApprove ? 1 : 0,
                        now,
                        user,
                        approved ? (object)now : DBNull.Value,
                        approved ? (object)user : DBNull.Value,
                        warningsReviewedBy ?? (object)DBNull.Value,
                        payloadHash,
                        payloadJson
                    });

                long id = Convert.ToInt64(ScalarWithTx("SELECT last_insert_rowid()", new object[0]));
                // The returned info mirrors the inserted row, including the payload. Its times are
                // parsed from the same string that was stored, so they have no fractional seconds.
                result = new A1RunInfo
                {
                    Id = id,
                    FiscalYear = fiscalYear,
                    Revision = revision,
                    Status = status,
                    CanApprove = report.CanApprove,
                    GeneratedAt = DateTime.ParseExact(now, StampFormat, CultureInfo.InvariantCulture),
                    GeneratedBy = user,
                    ApprovedAt = approved ? DateTime.ParseExact(now, StampFormat, CultureInfo.InvariantCulture) : (DateTime?)null,
                    ApprovedBy = approved ? user : null,
                    WarningsReviewedBy = warningsReviewedBy,
                    PayloadHash = payloadHash,
                    PayloadJson = payloadJson
                };
            });
            return result;
        }

        public List<A1RunInfo> LoadRuns(int fiscalYear)
        {
            DataTable rows = _database.ExecuteQuery(
                "SELECT Id, FiscalYear, Revision, ConfigVersionId, SnapshotId, Status, CanApprove, GeneratedAt, GeneratedBy, ApprovedAt, ApprovedBy, WarningsReviewedBy, PayloadHash FROM A1Runs WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2 ORDER BY Revision",
                _companyKey,
                fiscalYear,
                _runFormCode);
            // This query selects no PayloadJson and calls ReadRun with false, while the single-run
            // loads select all columns and pass true.
            return rows.Rows.Cast<DataRow>().Select(r => A1Store.ReadRun(r, false)).ToList();
        }

        /// <summary>
        /// Returns only the latest approved revision and ignores later drafts; null means the year
        /// has no approved run.
        /// </summary>
        public A1RunInfo LoadLatestApprovedRun(int fiscalYear)
        {
            DataTable rows = _database.ExecuteQuery(
                "SELECT * FROM A1Runs WHERE CompanyKey = @0 AND FiscalYear = @1 AND FormCode = @2 AND Status = @3 ORDER BY Revision DESC LIMIT 1",
                _companyKey,
                fiscalYear,
                _runFormCode,
                "Aprobado");
            return rows.Rows.Count == 0 ? null : A1Store.ReadRun(rows.Rows[0], true);
        }

        /// <summary>
        /// Also filters on company and form code, so an id that belongs to another company or form
        /// returns null.
        /// </summary>
        public A1RunInfo LoadRun(long id)
        {
            DataTable rows = _database.ExecuteQuery(
                "SELECT * FROM A1Runs WHERE Id = @0 AND CompanyKey = @1 AND FormCode = @2",
                id,
                _companyKey,
                _runFormCode);
            return rows.Rows.Count == 0 ? null : A1Store.ReadRun(rows.Rows[0], true);
        }

        /// <summary>
        /// Local time to whole seconds, in the stored stamp format.
        /// </summary>
        private static string Now()
        {
            return DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture);
        }
    }
}
