/*
 * Keeps the Formato 609 data in SQLite through DatabaseManager: per-vendor settings, the list of
 * 3% ISR accounts, and saved periods with their detail records. The constructor calls
 * EnsureTables, which creates the tables once, takes a backup first, and records a marker row so
 * later runs skip all of it. Every write method runs its statements inside a single
 * ExecuteInTransaction call and stamps rows with the same invariant-culture timestamp. Amounts are
 * stored as text through the public Money formatter and read back with the private Money parser.
 * Dates are stored as yyyy-MM-dd text, and error and warning lists are joined with " | " and split
 * again on load.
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
    /// Datos del Formato 609 en SQLite: la configuración por suplidor
    /// (tabla F609VendorConfig), las cuentas del 3% ISR (F609IsrAccounts)
    /// y los períodos guardados (Formato609_Periodos + Formato609_Registros).
    /// Toda la tabla se crea sola la primera vez que se usa: no requiere scripts
    /// de migración, y se respalda antes de escribirla por primera vez.
    /// </summary>
    public sealed class F609Store
    {
        /// <summary>
        /// This is the key looked up in __FiscalMigrations and passed to the backup helper. A
        /// different value would make EnsureTables treat the schema as new, take another backup and
        /// run the CREATE IF NOT EXISTS statements again.
        /// </summary>
        public const string MigrationId = "formato609-v1";
        /// <summary>
        /// Format for every timestamp this class writes (UpdatedAt, AppliedAt, GuardadoEn,
        /// TxtGeneradoEn). It uses invariant culture so Date can parse the value back.
        /// </summary>
        private const string Stamp = "yyyy-MM-dd HH:mm:ss";
        private readonly DatabaseManager _db;

        public F609Store(DatabaseManager database)
        {
            _db = database ?? throw new ArgumentNullException(nameof(database));
            // Constructing a store is what guarantees the tables exist, and the other methods
            // assume they do.
            EnsureTables(_db);
        }

        /// <summary>
        /// This is static so the schema can be prepared from a DatabaseManager without creating a
        /// store.
        /// </summary>
        public static void EnsureTables(DatabaseManager db)
        {
            // This runs before the marker lookup below, which reads __FiscalMigrations.
            DatabaseInitializer.CreateFiscalLedgerTables(db);
            // If the marker row is present, return at once: there is no backup and no DDL, so
            // repeated construction stays cheap.
            if (db.ExecuteQuery("SELECT Id FROM __FiscalMigrations WHERE Id = @0", MigrationId).Rows.Count > 0)
                return;

            // The backup is taken outside and before the transaction, and only on the run that
            // finds no marker.
            DatabaseInitializer.EnsureSafetyBackupBeforeSchemaUpdate(db.GetCurrentDatabasePath(), MigrationId);
            // The four tables, the index and the marker row are written in one transaction, so the
            // marker is committed together with the schema it records.
            db.ExecuteInTransaction((conn, tx) =>
            {
                // Each statement is bound to the transaction's connection and transaction object
                // so it takes part in the same unit of work.
                Action<string> exec = sql =>
                {
                    using (var cmd = new SQLiteCommand(sql, conn, tx)) cmd.ExecuteNonQuery();
                };
                // Ir17Box is the only nullable column here; NULL means no IR-17 box is set, and
                // Load/Save map it to a null int?.
                exec(@"CREATE TABLE IF NOT EXISTS F609VendorConfig (
                        VendorListID TEXT PRIMARY KEY,
                        VendorName TEXT NOT NULL DEFAULT '',
                        IsForeign INTEGER NOT NULL DEFAULT 0,
                        LegalName TEXT NOT NULL DEFAULT '',
                        TaxIdType INTEGER NOT NULL DEFAULT 2,
                        TaxId TEXT NOT NULL DEFAULT '',
                        CountryCode TEXT NOT NULL DEFAULT '',
                        RelatedParty INTEGER NOT NULL DEFAULT 0,
                        DetailCode INTEGER NOT NULL DEFAULT 0,
                        Ir17Box INTEGER NULL,
                        UpdatedBy TEXT NOT NULL DEFAULT '',
                        UpdatedAt TEXT NOT NULL)");
                exec(@"CREATE TABLE IF NOT EXISTS F609IsrAccounts (
                        AccountListID TEXT PRIMARY KEY,
                        AccountFullName TEXT NOT NULL DEFAULT '',
                        UpdatedAt TEXT NOT NULL)");
                // The composite key allows one summary row per month and year, which is what the
                // ON CONFLICT upsert in SavePeriod relies on.
                exec(@"CREATE TABLE IF NOT EXISTS Formato609_Periodos (
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        GuardadoEn TEXT NOT NULL,
                        GuardadoPor TEXT NOT NULL DEFAULT '',
                        Registros INTEGER NOT NULL,
                        MontoFacturado TEXT NOT NULL,
                        IsrRetenido TEXT NOT NULL,
                        Errores INTEGER NOT NULL,
                        TxtGeneradoEn TEXT NULL,
                        PRIMARY KEY (PeriodoMes, PeriodoAno))");
                // Amounts, rates and exchange rates are TEXT columns holding the invariant strings
                // from Money, so decimal values round-trip without passing through floating point.
                exec(@"CREATE TABLE IF NOT EXISTS Formato609_Registros (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        TxnID TEXT NOT NULL,
                        TxnType TEXT NOT NULL,
                        VendorListID TEXT NOT NULL,
                        Nombre TEXT NOT NULL,
                        TipoIdTributaria INTEGER NOT NULL,
                        IdTributaria TEXT NOT NULL,
                        Pais TEXT NOT NULL,
                        TipoServicio INTEGER NOT NULL,
                        DetalleServicio INTEGER NOT NULL,
                        ParteRelacionada INTEGER NOT NULL,
                        NumeroDocumento TEXT NOT NULL,
                        FechaDocumento TEXT NOT NULL,
                        MontoFacturado TEXT NOT NULL,
                        FechaRetencion TEXT NULL,
                        RentaPresunta TEXT NOT NULL,
                        IsrRetenido TEXT NOT NULL,
                        CasillaIR17 INTEGER NOT NULL,
                        Tasa TEXT NOT NULL,
                        Moneda TEXT NOT NULL DEFAULT '',
                        TasaCambio TEXT NOT NULL,
                        Errores TEXT NOT NULL DEFAULT '',
                        Avisos TEXT NOT NULL DEFAULT '')");
                // The index covers the period filter used by the delete in SavePeriod and by
                // LoadRecords.
                exec("CREATE INDEX IF NOT EXISTS IX_Formato609_Registros_Periodo ON Formato609_Registros(PeriodoAno, PeriodoMes)");
                // INSERT OR IGNORE keeps a marker row that already exists from failing the
                // transaction.
                using (var mig = new SQLiteCommand("INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)", conn, tx))
                {
                    mig.Parameters.AddWithValue("@0", MigrationId);
                    mig.Parameters.AddWithValue("@1", DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture));
                    mig.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Returns vendors keyed by VendorListID with ordinal, case-sensitive matching. The 0/1
        /// integer columns become booleans, where any non-zero value counts as true.
        /// </summary>
        public Dictionary<string, F609VendorConfig> LoadVendors()
        {
            var result = new Dictionary<string, F609VendorConfig>(StringComparer.Ordinal);
            foreach (DataRow row in _db.ExecuteQuery("SELECT * FROM F609VendorConfig").Rows)
            {
                var v = new F609VendorConfig
                {
                    VendorListID = Convert.ToString(row["VendorListID"]),
                    VendorName = Convert.ToString(row["VendorName"]),
                    IsForeign = Convert.ToInt32(row["IsForeign"]) != 0,
                    LegalName = Convert.ToString(row["LegalName"]),
                    TaxIdType = Convert.ToInt32(row["TaxIdType"]),
                    TaxId = Convert.ToString(row["TaxId"]),
                    CountryCode = Convert.ToString(row["CountryCode"]),
                    RelatedParty = Convert.ToInt32(row["RelatedParty"]) != 0,
                    DetailCode = Convert.ToInt32(row["DetailCode"]),
                    Ir17Box = row["Ir17Box"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["Ir17Box"])
                };
                // The key is the table's primary key, so each ID appears once and the indexer just
                // stores it.
                result[v.VendorListID] = v;
            }
            return result;
        }

        /// <summary>
        /// Upserts each vendor by VendorListID. Vendors that are null or have an empty ID are
        /// skipped without error. LegalName, TaxId and CountryCode are trimmed, while VendorName is
        /// stored as given.
        /// </summary>
        public void SaveVendors(IEnumerable<F609VendorConfig> vendors, string user)
        {
            // One timestamp is computed up front, so every row in this batch gets the same
            // UpdatedAt.
            string now = DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture);
            _db.ExecuteInTransaction((conn, tx) =>
            {
                foreach (var v in vendors.Where(v => v != null && !string.IsNullOrEmpty(v.VendorListID)))
                {
                    using (var cmd = new SQLiteCommand(
                        @"INSERT INTO F609VendorConfig
                        (VendorListID, VendorName, IsForeign, LegalName, TaxIdType, TaxId, CountryCode, RelatedParty, DetailCode, Ir17Box, UpdatedBy, UpdatedAt)
                        VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11)
                        ON CONFLICT(VendorListID) DO UPDATE SET VendorName = excluded.VendorName, IsForeign = excluded.IsForeign,
                            LegalName = excluded.LegalName, TaxIdType = excluded.TaxIdType, TaxId = excluded.TaxId,
                            CountryCode = excluded.CountryCode, RelatedParty = excluded.RelatedParty, DetailCode = excluded.DetailCode,
                            Ir17Box = excluded.Ir17Box, UpdatedBy = excluded.UpdatedBy, UpdatedAt = excluded.UpdatedAt", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@0", v.VendorListID);
                        cmd.Parameters.AddWithValue("@1", v.VendorName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@2", v.IsForeign ? 1 : 0);
                        cmd.Parameters.AddWithValue("@3", (v.LegalName ?? string.Empty).Trim());
                        cmd.Parameters.AddWithValue("@4", v.TaxIdType);
                        cmd.Parameters.AddWithValue("@5", (v.TaxId ?? string.Empty).Trim());
                        cmd.Parameters.AddWithValue("@6", (v.CountryCode ?? string.Empty).Trim());
                        cmd.Parameters.AddWithValue("@7", v.RelatedParty ? 1 : 0);
                        cmd.Parameters.AddWithValue("@8", v.DetailCode);
                        // A null Ir17Box is written as DBNull so the column stays NULL; a zero
                        // would load back as box 0.
                        cmd.Parameters.AddWithValue("@9", v.Ir17Box.HasValue ? (object)v.Ir17Box.Value : DBNull.Value);
                        cmd.Parameters.AddWithValue("@10", user ?? string.Empty);
                        cmd.Parameters.AddWithValue("@11", now);
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>
        /// Returns account ID to full name. ToDictionary throws on a repeated key, but
        /// AccountListID is the primary key.
        /// </summary>
        public Dictionary<string, string> LoadIsrAccounts()
        {
            return _db.ExecuteQuery("SELECT AccountListID, AccountFullName FROM F609IsrAccounts").Rows.Cast<DataRow>()
                .ToDictionary(r => Convert.ToString(r["AccountListID"]), r => Convert.ToString(r["AccountFullName"]));
        }

        /// <summary>Claves de las cuentas del 3% ISR: ID y nombre completo.</summary>
        public HashSet<string> IsrAccountKeys()
        {
            // The set holds both the IDs and the full names, so a caller can match an account by
            // either. Empty names are left out. For example, {"A1": "Gastos:ISR"} yields {"A1",
            // "Gastos:ISR"}.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in LoadIsrAccounts())
            {
                keys.Add(pair.Key);
                if (!string.IsNullOrEmpty(pair.Value)) keys.Add(pair.Value);
            }
            return keys;
        }

        /// <summary>Reemplaza la lista de cuentas del 3% ISR (F609IsrAccounts).</summary>
        public void SaveIsrAccounts(IDictionary<string, string> accounts)
        {
            string now = DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture);
            _db.ExecuteInTransaction((conn, tx) =>
            {
                // Deleting everything first makes this a full replacement: an empty dictionary
                // clears the list, and any account not passed in is dropped.
                using (var del = new SQLiteCommand("DELETE FROM F609IsrAccounts", conn, tx)) del.ExecuteNonQuery();
                foreach (var pair in accounts)
                {
                    using (var cmd = new SQLiteCommand(
                        "INSERT INTO F609IsrAccounts (AccountListID, AccountFullName, UpdatedAt) VALUES (@0,@1,@2)", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@0", pair.Key);
                        // A null name is stored as an empty string because the column is NOT NULL.
                        cmd.Parameters.AddWithValue("@1", pair.Value ?? string.Empty);
                        cmd.Parameters.AddWithValue("@2", now);
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>
        /// Replaces a period's saved records with result.Records and upserts its summary row in one
        /// transaction. Re-saving a period therefore never duplicates records, and it clears any
        /// earlier TXT-generated mark.
        /// </summary>
        public void SavePeriod(F609Result result, string user)
        {
            string now = DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture);
            _db.ExecuteInTransaction((conn, tx) =>
            {
                Action<string, object[]> exec = (sql, args) =>
                {
                    using (var cmd = new SQLiteCommand(sql, conn, tx))
                    {
                        // Null arguments become DBNull; this is how a missing RetentionDate ends
                        // up as NULL in FechaRetencion.
                        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                };
                // The period's old records are removed first, so the inserts below make up the
                // full new set.
                exec("DELETE FROM Formato609_Registros WHERE PeriodoMes = @0 AND PeriodoAno = @1", new object[] { result.Month, result.Year });
                // Errors and Warnings are joined with " | ", and LoadRecords splits on the same
                // separator. A message that itself contains " | " comes back as two entries.
                foreach (var r in result.Records)
                {
                    exec(@"INSERT INTO Formato609_Registros (PeriodoMes, PeriodoAno, TxnID, TxnType, VendorListID, Nombre, TipoIdTributaria, IdTributaria, Pais,
                            TipoServicio, DetalleServicio, ParteRelacionada, NumeroDocumento, FechaDocumento, MontoFacturado, FechaRetencion, RentaPresunta,
                            IsrRetenido, CasillaIR17, Tasa, Moneda, TasaCambio, Errores, Avisos)
                          VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11,@12,@13,@14,@15,@16,@17,@18,@19,@20,@21,@22,@23)",
                        new object[]
                        {
                            result.Month, result.Year, r.SourceTxnID, r.TxnType, r.VendorListID, r.Name, r.TaxIdType, r.TaxId, r.CountryCode,
                            r.ServiceCode, r.DetailCode, r.RelatedParty ? 1 : 0, r.DocumentNumber, r.DocumentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            Money(r.InvoicedAmount), r.RetentionDate.HasValue ? r.RetentionDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                            Money(r.PresumedIncome), Money(r.IsrWithheld), r.Ir17Box, Money(r.Rate), r.CurrencyCode ?? string.Empty, Money(r.ExchangeRate),
                            string.Join(" | ", r.Errors), string.Join(" | ", r.Warnings)
                        });
                }
                // The summary keeps the record count, the totals and the InvalidRecords count.
                // TxtGeneradoEn is reset to NULL on both insert and update, so any TXT made from
                // the earlier data no longer shows as generated.
                exec(@"INSERT INTO Formato609_Periodos (PeriodoMes, PeriodoAno, GuardadoEn, GuardadoPor, Registros, MontoFacturado, IsrRetenido, Errores, TxtGeneradoEn)
                      VALUES (@0,@1,@2,@3,@4,@5,@6,@7,NULL)
                      ON CONFLICT(PeriodoMes, PeriodoAno) DO UPDATE SET GuardadoEn = excluded.GuardadoEn, GuardadoPor = excluded.GuardadoPor,
                          Registros = excluded.Registros, MontoFacturado = excluded.MontoFacturado, IsrRetenido = excluded.IsrRetenido,
                          Errores = excluded.Errores, TxtGeneradoEn = NULL",
                    new object[] { result.Month, result.Year, now, user ?? string.Empty, result.Records.Count, Money(result.TotalInvoiced), Money(result.TotalIsr), result.InvalidRecords });
            });
        }

        /// <summary>
        /// Sets the TXT timestamp on an existing summary row. If the period was never saved, no row
        /// matches and nothing changes.
        /// </summary>
        public void MarkTxtGenerated(int month, int year)
        {
            _db.ExecuteNonQuery("UPDATE Formato609_Periodos SET TxtGeneradoEn = @0 WHERE PeriodoMes = @1 AND PeriodoAno = @2",
                DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture), month, year);
        }

        /// <summary>
        /// Returns null when the period has no saved summary. An unreadable GuardadoEn becomes
        /// DateTime.MinValue, while TxtAt stays null until MarkTxtGenerated runs.
        /// </summary>
        public F609PeriodInfo LoadPeriodInfo(int month, int year)
        {
            DataTable t = _db.ExecuteQuery("SELECT * FROM Formato609_Periodos WHERE PeriodoMes = @0 AND PeriodoAno = @1", month, year);
            if (t.Rows.Count == 0) return null;
            DataRow row = t.Rows[0];
            return new F609PeriodInfo
            {
                Month = month,
                Year = year,
                SavedAt = Date(row["GuardadoEn"]) ?? DateTime.MinValue,
                Records = Convert.ToInt32(row["Registros"]),
                TotalInvoiced = Money(row["MontoFacturado"]),
                TotalIsr = Money(row["IsrRetenido"]),
                Errors = Convert.ToInt32(row["Errores"]),
                TxtAt = Date(row["TxtGeneradoEn"])
            };
        }

        /// <summary>
        /// Rows are ordered by Id, so records come back in the order SavePeriod inserted them,
        /// which is the order of result.Records. A period with no rows gives an empty list.
        /// </summary>
        public List<F609Record> LoadRecords(int month, int year)
        {
            var list = new List<F609Record>();
            foreach (DataRow row in _db.ExecuteQuery("SELECT * FROM Formato609_Registros WHERE PeriodoMes = @0 AND PeriodoAno = @1 ORDER BY Id", month, year).Rows)
            {
                var r = new F609Record
                {
                    SourceTxnID = Convert.ToString(row["TxnID"]),
                    TxnType = Convert.ToString(row["TxnType"]),
                    VendorListID = Convert.ToString(row["VendorListID"]),
                    Name = Convert.ToString(row["Nombre"]),
                    TaxIdType = Convert.ToInt32(row["TipoIdTributaria"]),
                    TaxId = Convert.ToString(row["IdTributaria"]),
                    CountryCode = Convert.ToString(row["Pais"]),
                    ServiceCode = Convert.ToInt32(row["TipoServicio"]),
                    DetailCode = Convert.ToInt32(row["DetalleServicio"]),
                    RelatedParty = Convert.ToInt32(row["ParteRelacionada"]) != 0,
                    DocumentNumber = Convert.ToString(row["NumeroDocumento"]),
                    DocumentDate = Date(row["FechaDocumento"]) ?? DateTime.MinValue,
                    InvoicedAmount = Money(row["MontoFacturado"]),
                    RetentionDate = Date(row["FechaRetencion"]),
                    PresumedIncome = Money(row["RentaPresunta"]),
                    IsrWithheld = Money(row["IsrRetenido"]),
                    Ir17Box = Convert.ToInt32(row["CasillaIR17"]),
                    Rate = Money(row["Tasa"]),
                    CurrencyCode = Convert.ToString(row["Moneda"]),
                    ExchangeRate = Money(row["TasaCambio"])
                };
                // Split drops empty entries, so a record saved with no errors or warnings loads
                // with empty lists.
                r.Errors.AddRange(Split(row["Errores"]));
                r.Warnings.AddRange(Split(row["Avisos"]));
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// The format keeps at least two decimals and at most eight, with no thousands separator.
        /// For example, 1234.5m gives "1234.50" and 0.18m gives "0.18".
        /// </summary>
        public static string Money(decimal value) =>
            value.ToString("0.00######", CultureInfo.InvariantCulture);

        /// <summary>
        /// Null, DBNull and any text that fails to parse all give 0m, so a bad stored amount reads
        /// as zero rather than throwing. NumberStyles.Number also accepts a leading sign and
        /// thousands separators.
        /// </summary>
        private static decimal Money(object value)
        {
            decimal d;
            return value == null || value == DBNull.Value
                ? 0m
                : decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        /// <summary>
        /// Gives null for missing or unparseable values. Parsing in invariant culture reads both
        /// the yyyy-MM-dd dates and the Stamp timestamps that this class writes.
        /// </summary>
        private static DateTime? Date(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            DateTime d;
            return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (DateTime?)d : null;
        }

        /// <summary>
        /// Reverses the " | " join in SavePeriod. An empty column yields no entries because empty
        /// pieces are removed.
        /// </summary>
        private static IEnumerable<string> Split(object value) =>
            Convert.ToString(value).Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
    }
}
