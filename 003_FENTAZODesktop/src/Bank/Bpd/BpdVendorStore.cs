/*
 * Stores the BPD data that QuickBooks does not hold. Company-level values (company number, header
 * email, bank account list id, and the daily sequence state) go through the DatabaseManager
 * company settings. Per-vendor payee details live in the SQLite table BpdVendorPayees, keyed by
 * company key and vendor list id. The constructor resolves the company key once and runs
 * EnsureTables, so the table exists before any payee is loaded or saved. Sequence tracking keeps
 * one day stamp plus a comma-separated list of numbers already sent that day.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop.Bank.Bpd
{
    /// <summary>
    /// Persistencia local de los únicos tres datos BPD que no existen en QuickBooks:
    /// CompanyNumber (asignado por el banco), banco del destinatario y correo (CORREO C FE),
    /// más una autonumeración por día. Se guardan en SQLite local, no en App.config.
    /// </summary>
    public sealed class BpdVendorStore
    {
        /// <summary>
        /// This id is recorded in __FiscalMigrations. EnsureTables takes the safety backup and
        /// writes the mark only while this id is absent, so a new id would repeat both steps once.
        /// </summary>
        public const string MigrationId = "bpd-vendor-payees-v1";

        // Configuración de la empresa para el reporte.
        public const string CompanyNumberKey    = "Bpd_CompanyNumber";
        public const string HeaderEmailKey      = "Bpd_HeaderEmail";
        public const string BankAccountKey      = "Bpd_BankAccountListId";
        /// <summary>
        /// SequenceDateKey holds the day as yyyyMMdd. SequencesUsedKey holds the numbers used on
        /// that day, separated by commas.
        /// </summary>
        public const string SequenceDateKey     = "Bpd_SequenceDate";
        public const string SequencesUsedKey    = "Bpd_SequencesUsed";

        /// <summary>
        /// Invariant timestamp format, used for the payee UpdatedAt column and for the migration
        /// AppliedAt column.
        /// </summary>
        private const string Stamp = "yyyy-MM-dd HH:mm:ss";
        private readonly DatabaseManager _db;
        private readonly string _companyKey;

        public BpdVendorStore(DatabaseManager database)
        {
            _db = database ?? throw new ArgumentNullException(nameof(database));
            // If the company key lookup throws or returns null, the empty key is used. Rows are
            // then stored under '', which is also the column default.
            try { _companyKey = A1Service.CurrentCompanyKey() ?? string.Empty; }
            catch { _companyKey = string.Empty; }
            // Runs on every construction. The CREATE TABLE IF NOT EXISTS inside makes repeated
            // calls harmless.
            EnsureTables(_db);
        }

        public string CompanyNumber
        {
            // A null value is stored as an empty string, the same value the getter returns when
            // nothing is saved.
            get => _db.GetCompanySetting(CompanyNumberKey, string.Empty);
            set => _db.SaveCompanySetting(CompanyNumberKey, value ?? string.Empty);
        }

        public string HeaderEmail
        {
            get => _db.GetCompanySetting(HeaderEmailKey, string.Empty);
            set => _db.SaveCompanySetting(HeaderEmailKey, value ?? string.Empty);
        }

        public string BankAccountListId
        {
            get => _db.GetCompanySetting(BankAccountKey, string.Empty);
            set => _db.SaveCompanySetting(BankAccountKey, value ?? string.Empty);
        }

        /// <summary>
        /// Passes the raw saved day and list to BpdLayout, which decides how a day different from
        /// sentAt is treated.
        /// </summary>
        public bool SequenceAlreadyUsed(DateTime sentAt, int sequence)
            => BpdLayout.SequenceAlreadyUsed(
                _db.GetCompanySetting(SequenceDateKey, string.Empty),
                _db.GetCompanySetting(SequencesUsedKey, string.Empty),
                sentAt,
                sequence);

        public void RememberSequence(DateTime sentAt, int sequence)
        {
            // The day key uses invariant culture, so it is always eight digits in the form
            // yyyyMMdd, whatever the machine locale.
            string day = sentAt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string savedDay = _db.GetCompanySetting(SequenceDateKey, string.Empty);
            // A list saved for another day is ignored. The first number remembered on a new day
            // starts a fresh list that replaces the old one.
            string savedUsed = string.Equals(savedDay, day, StringComparison.Ordinal)
                ? _db.GetCompanySetting(SequencesUsedKey, string.Empty)
                : string.Empty;
            // If BpdLayout reports the number as used, nothing is written, so repeated calls do
            // not append duplicates.
            if (BpdLayout.SequenceAlreadyUsed(day, savedUsed, sentAt, sequence))
            {
                return;
            }
            // Worked case: the saved day matches, the list is "3,5", and the sequence is 7. The
            // stored list becomes "3,5,7". With an empty list, the result is just "7".
            string updatedUsed = string.IsNullOrWhiteSpace(savedUsed)
                ? sequence.ToString(CultureInfo.InvariantCulture)
                : savedUsed.Trim() + "," + sequence.ToString(CultureInfo.InvariantCulture);
            // Day and list are saved as two separate settings, with the day written first.
            _db.SaveCompanySetting(SequenceDateKey, day);
            _db.SaveCompanySetting(SequencesUsedKey, updatedUsed);
        }

        /// <summary>
        /// Returns only the rows for the current company key, mapped by vendor list id with ordinal
        /// matching. Rows with an empty id are skipped, and for a repeated id the first row read is
        /// kept.
        /// </summary>
        public Dictionary<string, BpdVendorPayee> LoadPayees()
        {
            var map = new Dictionary<string, BpdVendorPayee>(StringComparer.Ordinal);
            var rows = _db.ExecuteQuery(
                "SELECT VendorListId, DestinationAccount, AccountType, BankCode, IdType, TaxId, Email " +
                "FROM BpdVendorPayees WHERE CompanyKey = @0", _companyKey);
            foreach (System.Data.DataRow row in rows.Rows)
            {
                // Convert.ToString turns DBNull into an empty string, and ?? covers a null result,
                // so every field is non-null.
                string id = Convert.ToString(row["VendorListId"]) ?? string.Empty;
                if (id.Length == 0 || map.ContainsKey(id)) continue;
                map[id] = new BpdVendorPayee
                {
                    CompanyKey         = _companyKey,
                    VendorListId       = id,
                    DestinationAccount = Convert.ToString(row["DestinationAccount"]) ?? string.Empty,
                    AccountType        = Convert.ToString(row["AccountType"])        ?? string.Empty,
                    BankCode           = Convert.ToString(row["BankCode"])           ?? string.Empty,
                    IdType             = Convert.ToString(row["IdType"])             ?? string.Empty,
                    TaxId              = Convert.ToString(row["TaxId"])              ?? string.Empty,
                    Email              = Convert.ToString(row["Email"])               ?? string.Empty
                };
            }
            return map;
        }

        public void SavePayees(IEnumerable<BpdVendorPayee> payees)
        {
            if (payees == null) return;
            // One timestamp is taken for the whole batch, so every row written in this call shares
            // the same UpdatedAt.
            string stamp = DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture);
            _db.ExecuteInTransaction((conn, tx) =>
            {
                // The upsert relies on the (CompanyKey, VendorListId) primary key created in
                // EnsureTables. An existing row has every detail column and UpdatedAt overwritten,
                // while its key columns stay as they are.
                const string sql = @"
                    INSERT INTO BpdVendorPayees
                        (CompanyKey, VendorListId, DestinationAccount, AccountType, BankCode, IdType, TaxId, Email, UpdatedAt)
                    VALUES
                        (@company, @vendor, @account, @type, @bank, @idType, @taxId, @email, @updated)
                    ON CONFLICT(CompanyKey, VendorListId) DO UPDATE SET
                        DestinationAccount = excluded.DestinationAccount,
                        AccountType = excluded.AccountType,
                        BankCode = excluded.BankCode,
                        IdType = excluded.IdType,
                        TaxId = excluded.TaxId,
                        Email = excluded.Email,
                        UpdatedAt = excluded.UpdatedAt";
                // The command and its parameters are built once and reused for each payee, with
                // only the values changing per row.
                using var cmd = new SQLiteCommand(sql, conn, tx);
                cmd.Parameters.Add("@company", System.Data.DbType.String);
                cmd.Parameters.Add("@vendor", System.Data.DbType.String);
                cmd.Parameters.Add("@account", System.Data.DbType.String);
                cmd.Parameters.Add("@type",    System.Data.DbType.String);
                cmd.Parameters.Add("@bank",    System.Data.DbType.String);
                cmd.Parameters.Add("@idType",  System.Data.DbType.String);
                cmd.Parameters.Add("@taxId",   System.Data.DbType.String);
                cmd.Parameters.Add("@email",   System.Data.DbType.String);
                cmd.Parameters.Add("@updated", System.Data.DbType.String);
                foreach (BpdVendorPayee payee in payees)
                {
                    // Null payees and blank vendor ids are skipped without error. The payee's own
                    // CompanyKey is ignored, and _companyKey is written instead.
                    if (payee == null || string.IsNullOrWhiteSpace(payee.VendorListId)) continue;
                    cmd.Parameters["@company"].Value = _companyKey;
                    cmd.Parameters["@vendor"].Value  = payee.VendorListId;
                    // Null detail fields become empty strings, which suits the NOT NULL columns.
                    cmd.Parameters["@account"].Value = payee.DestinationAccount ?? string.Empty;
                    cmd.Parameters["@type"].Value    = payee.AccountType        ?? string.Empty;
                    cmd.Parameters["@bank"].Value    = payee.BankCode           ?? string.Empty;
                    cmd.Parameters["@idType"].Value  = payee.IdType             ?? string.Empty;
                    cmd.Parameters["@taxId"].Value   = payee.TaxId              ?? string.Empty;
                    cmd.Parameters["@email"].Value   = payee.Email              ?? string.Empty;
                    cmd.Parameters["@updated"].Value = stamp;
                    cmd.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Static so it can run before any store exists. It depends on the fiscal ledger tables,
        /// creates them if __FiscalMigrations is missing, and then applies this module's schema
        /// once.
        /// </summary>
        public static void EnsureTables(DatabaseManager db)
        {
            // __FiscalMigrations y el backup de seguridad dependen del ledger fiscal.
            // Este módulo puede abrirse más temprano, así que asegura la misma
            // secuencia antes de migrar.
            if (!db.TableExists("__FiscalMigrations"))
            {
                DatabaseInitializer.CreateFiscalLedgerTables(db);
            }

            // True when this migration was already marked. It decides both the backup and the mark
            // below.
            bool applied = db.ExecuteQuery(
                "SELECT Id FROM __FiscalMigrations WHERE Id = @0",
                MigrationId).Rows.Count > 0;

            if (!applied)
            {
                // The backup is taken before the transaction that changes the schema, and only on
                // the first run.
                DatabaseInitializer.EnsureSafetyBackupBeforeSchemaUpdate(
                    db.GetCurrentDatabasePath(), MigrationId);
            }

            // Table creation and the migration mark run in one transaction.
            db.ExecuteInTransaction((conn, tx) =>
            {
                const string ddl = @"
                    CREATE TABLE IF NOT EXISTS BpdVendorPayees (
                        CompanyKey TEXT NOT NULL DEFAULT '',
                        VendorListId TEXT NOT NULL,
                        DestinationAccount TEXT NOT NULL DEFAULT '',
                        AccountType TEXT NOT NULL DEFAULT '',
                        BankCode TEXT NOT NULL DEFAULT '',
                        IdType TEXT NOT NULL DEFAULT '',
                        TaxId TEXT NOT NULL DEFAULT '',
                        Email TEXT NOT NULL DEFAULT '',
                        UpdatedAt TEXT NOT NULL,
                        PRIMARY KEY (CompanyKey, VendorListId)
                    )";
                using (var create = new SQLiteCommand(ddl, conn, tx))
                {
                    create.ExecuteNonQuery();
                }

                if (!applied)
                {
                    // INSERT OR IGNORE means a mark already present for this id does not raise an
                    // error.
                    using var mark = new SQLiteCommand(
                        "INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)",
                        conn, tx);
                    mark.Parameters.AddWithValue("@0", MigrationId);
                    mark.Parameters.AddWithValue("@1", DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture));
                    mark.ExecuteNonQuery();
                }
            });
        }
    }
}
