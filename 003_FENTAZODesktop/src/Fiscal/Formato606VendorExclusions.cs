/*
 * Keeps a stored list of vendors to leave out of the Formato 606 purchases TXT and splits a
 * candidate set into kept and excluded items. Formato606VendorExclusionStore persists exclusions
 * in a SQLite table, creating it and recording a migration marker on construction;
 * GetExcludedListIds reads that table into a set of trimmed ListIDs.
 * Formato606VendorExclusionFilter.Apply takes such a set with a selector for each item's vendor
 * ListID and returns a VendorExclusionResult holding both lists in input order.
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
    /// Pure vendor-exclusion filter for the Formato 606 purchases TXT. The
    /// exclusion matches on the vendor's ListID (trimmed, ordinal).
    /// </summary>
    public static class Formato606VendorExclusionFilter
    {
        public static VendorExclusionResult<T> Apply<T>(
            IEnumerable<T> items,
            Func<T, string> vendorListId,
            ISet<string> excludedListIds)
        {
            // Input is enumerated once into a list; with no exclusions every item is kept and the
            // excluded list is empty.
            var all = (items ?? Enumerable.Empty<T>()).ToList();
            if (excludedListIds == null || excludedListIds.Count == 0)
                return new VendorExclusionResult<T>(all, new List<T>());

            var kept = new List<T>(all.Count);
            var excluded = new List<T>();
            foreach (var item in all)
            {
                var id = vendorListId(item);
                // The item's ID is trimmed before lookup, while case sensitivity depends on the
                // set's comparer; blank IDs are never excluded.
                if (!string.IsNullOrWhiteSpace(id) && excludedListIds.Contains(id.Trim()))
                    excluded.Add(item);
                else
                    kept.Add(item);
            }
            return new VendorExclusionResult<T>(kept, excluded);
        }
    }

    public sealed class Formato606ExcludedVendor
    {
        public string VendorListId { get; set; }
        public string VendorName { get; set; }
        public string CreatedAt { get; set; }
    }

    /// <summary>
    /// Durable list of vendors excluded from the Formato 606 purchases TXT.
    /// Stored in the fiscal DB (Formato606VendorExclusions).
    /// </summary>
    public sealed class Formato606VendorExclusionStore
    {
        public const string MigrationId = "formato606-vendor-exclusions-v1";
        private const string Stamp = "yyyy-MM-dd HH:mm:ss";

        private readonly DatabaseManager _db;

        public Formato606VendorExclusionStore(DatabaseManager database)
        {
            // Construction runs the schema check, so the table exists before any read or write
            // through this instance.
            _db = database ?? throw new ArgumentNullException(nameof(database));
            EnsureTables(_db);
        }

        public List<Formato606ExcludedVendor> GetAll()
        {
            var list = new List<Formato606ExcludedVendor>();
            // Sorted by vendor name ignoring case, for display.
            using (var dt = _db.ExecuteQuery(
                "SELECT VendorListId, VendorName, CreatedAt FROM Formato606VendorExclusions ORDER BY VendorName COLLATE NOCASE"))
            {
                foreach (DataRow r in dt.Rows)
                {
                    list.Add(new Formato606ExcludedVendor
                    {
                        VendorListId = Convert.ToString(r["VendorListId"]) ?? string.Empty,
                        VendorName = Convert.ToString(r["VendorName"]) ?? string.Empty,
                        CreatedAt = Convert.ToString(r["CreatedAt"]) ?? string.Empty
                    });
                }
            }
            return list;
        }

        public HashSet<string> GetExcludedListIds()
        {
            // Ordinal comparer, so Apply matches ListIDs only when their case is identical.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var it in GetAll())
                if (!string.IsNullOrWhiteSpace(it.VendorListId)) ids.Add(it.VendorListId.Trim());
            return ids;
        }

        public void Add(string vendorListId, string vendorName)
        {
            if (string.IsNullOrWhiteSpace(vendorListId)) return;
            // INSERT OR REPLACE on the ListID primary key means adding an already-excluded vendor
            // updates its name and timestamp instead of failing; the timestamp uses local time.
            _db.ExecuteNonQuery(
                "INSERT OR REPLACE INTO Formato606VendorExclusions (VendorListId, VendorName, CreatedAt) " +
                "VALUES (@0, @1, @2)",
                vendorListId.Trim(), vendorName ?? string.Empty,
                DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture));
        }

        public void Remove(string vendorListId)
        {
            // Blank IDs are ignored rather than deleting anything.
            if (string.IsNullOrWhiteSpace(vendorListId)) return;
            _db.ExecuteNonQuery(
                "DELETE FROM Formato606VendorExclusions WHERE VendorListId = @0",
                vendorListId.Trim());
        }

        // The table is created with IF NOT EXISTS on every open, so an install
        // already marked as migrated but missing the table still gets it.
        public static void EnsureTables(DatabaseManager db)
        {
            // If the migrations table is missing, the fiscal ledger schema is created first so the
            // marker lookup below has a table to query.
            if (!db.TableExists("__FiscalMigrations"))
                DatabaseInitializer.CreateFiscalLedgerTables(db);

            bool markerExists = db.ExecuteQuery(
                "SELECT Id FROM __FiscalMigrations WHERE Id = @0",
                MigrationId).Rows.Count > 0;
            // A safety backup of the database file is requested only while this migration's marker
            // is absent, before the schema change.
            if (!markerExists)
                DatabaseInitializer.EnsureSafetyBackupBeforeSchemaUpdate(db.GetCurrentDatabasePath(), MigrationId);

            // Table creation and the marker insert share one transaction, so the marker is not
            // recorded without the table.
            db.ExecuteInTransaction((conn, tx) =>
            {
                using (var cmd = new SQLiteCommand(@"
                    CREATE TABLE IF NOT EXISTS Formato606VendorExclusions (
                        VendorListId TEXT PRIMARY KEY,
                        VendorName TEXT NOT NULL DEFAULT '',
                        CreatedAt TEXT NOT NULL
                    )", conn, tx))
                {
                    cmd.ExecuteNonQuery();
                }

                // INSERT OR IGNORE leaves an existing marker in place instead of failing if it was
                // written after the lookup above.
                if (!markerExists)
                {
                    using (var cmd = new SQLiteCommand(
                        "INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@0", MigrationId);
                        cmd.Parameters.AddWithValue("@1", DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture));
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }
    }
}
