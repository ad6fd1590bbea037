/*
 * Reads and writes one company's H-1/H-2 worksheet for a fiscal year across two tables: single
 * text values in FiscalWorksheetValues under keys that begin with "H-", and repeating rows in
 * FiscalAnnexHEntries. Load maps each stored key onto an HAnnexData property through ApplyKey and
 * then appends the entry rows in section and row order. Save reverses this inside one
 * ExecuteInTransaction call, deleting and reinserting each section's rows and then upserting or
 * deleting each text key. All SQL binds positional @0, @1… parameters, and Exec sends nulls as
 * DBNull. The instance is fixed to one company key at construction and also builds a DAnnexStore
 * with the same database, company key and "H".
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
    /// Persistence for the H-1/H-2 worksheet.
    /// </summary>
    public sealed class HAnnexStore
    {
        /// <summary>
        /// Timestamp for UpdatedAt, formatted with the invariant culture; this fixed-width pattern
        /// sorts correctly as text.
        /// </summary>
        private const string StampFormat = "yyyy-MM-dd HH:mm:ss";
        /// <summary>
        /// ApplyKey parses with this same pattern and TryParseExact, so a stored date reads back
        /// only if it matches it exactly.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd"; // invariant — do not vary by locale
        /// <summary>
        /// The only sections Save rewrites; an entry whose Section is anything else is not written.
        /// </summary>
        private static readonly string[] Sections = { "B", "C", "D", "E", "F" };

        private readonly DatabaseManager _database;
        private readonly string _companyKey;
        private readonly DAnnexStore _runs;

        public HAnnexStore(DatabaseManager database, string companyKey)
        {
            _database = database ?? throw new ArgumentNullException("database");
            // A null key becomes empty, so every query binds a string for CompanyKey.
            _companyKey = companyKey ?? string.Empty;
            _runs = new DAnnexStore(_database, _companyKey, "H");
        }

        public DatabaseManager Database
        {
            get { return _database; }
        }

        public DAnnexStore Runs
        {
            get { return _runs; }
        }

        public string CompanyKey
        {
            get { return _companyKey; }
        }

        /// <summary>
        /// Text keys are applied first and entries second; a key that ApplyKey does not recognise
        /// is ignored.
        /// </summary>
        public HAnnexData Load(int fiscalYear)
        {
            var data = new HAnnexData();
            var values = _database.ExecuteQuery(
                "SELECT ValueKey, TextValue FROM FiscalWorksheetValues WHERE CompanyKey = @0 AND FiscalYear = @1 AND ValueKey LIKE 'H-%'",
                _companyKey, fiscalYear);
            foreach (DataRow row in values.Rows)
            {
                string key = Convert.ToString(row["ValueKey"]);
                // A NULL TextValue becomes a null property, the same state SaveText leaves by
                // deleting the key.
                string text = row["TextValue"] == DBNull.Value ? null : Convert.ToString(row["TextValue"]);
                ApplyKey(data, key, text);
            }

            // Without the entries table only the text values are returned and no entry rows are
            // read.
            if (!_database.TableExists("FiscalAnnexHEntries"))
            {
                return data;
            }
            // RowNo is numbered per section by Save, so this order gives each section's rows in
            // saved order, with Id breaking ties.
            var entries = _database.ExecuteQuery(
                "SELECT * FROM FiscalAnnexHEntries WHERE CompanyKey = @0 AND FiscalYear = @1 ORDER BY Section, RowNo, Id",
                _companyKey, fiscalYear);
            foreach (DataRow row in entries.Rows)
            {
                data.Entries.Add(ReadEntry(row));
            }
            return data;
        }

        /// <summary>True when the form holds anything worth keeping when a new return is opened.</summary>
        public bool HasData(int fiscalYear)
        {
            // Runs a full Load with both queries. Any entry, any no-change field, or any non-blank
            // contact or address text counts, Phone2 included.
            var data = Load(fiscalYear);
            if (data.Entries.Count > 0 || data.NoChangeComplete || !string.IsNullOrWhiteSpace(data.NoChangeNumber) || data.NoChangeDate.HasValue) return true;
            return !(string.IsNullOrWhiteSpace(data.Phone1) && string.IsNullOrWhiteSpace(data.Phone2)
                     && string.IsNullOrWhiteSpace(data.Email) && string.IsNullOrWhiteSpace(data.Street)
                     && string.IsNullOrWhiteSpace(data.StreetNumber) && string.IsNullOrWhiteSpace(data.Building)
                     && string.IsNullOrWhiteSpace(data.Sector) && string.IsNullOrWhiteSpace(data.Municipality)
                     && string.IsNullOrWhiteSpace(data.Province) && string.IsNullOrWhiteSpace(data.Reference));
        }

        /// <summary>Replaces all H data for the year atomically. Idempotent for the same input.</summary>
        public void Save(int fiscalYear, HAnnexData data, string user)
        {
            // Checked before the transaction starts, so a missing table means nothing is written
            // at all.
            if (!_database.TableExists("FiscalAnnexHEntries"))
            {
                throw new InvalidOperationException("No hay empresa activa para guardar los anexos H. Abra la empresa e intente de nuevo.");
            }
            // A null form is saved as an empty one, which deletes every entry row and every text
            // key for the year.
            var source = data ?? new HAnnexData();
            if (source.Entries == null) source.Entries = new List<HAnnexEntry>();
            // One stamp is shared by every row and key written in this call.
            string now = DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture);

            _database.ExecuteInTransaction((conn, tx) =>
            {
                foreach (string section in Sections)
                {
                    // Each section is cleared and rewritten, so RowNo is renumbered 1..n in list
                    // order and earlier Ids are not kept; three B rows saved with RowNo 2, 5 and 9
                    // come back as 1, 2 and 3.
                    Exec(conn, tx, "DELETE FROM FiscalAnnexHEntries WHERE CompanyKey = @0 AND FiscalYear = @1 AND Section = @2",
                        _companyKey, fiscalYear, section);
                    // Matched case-insensitively but stored under the uppercase constant, so a "b"
                    // entry is saved as "B"; null entries are skipped.
                    var rows = source.Entries.Where(e => e != null && string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase)).ToList();
                    for (int index = 0; index < rows.Count; index++)
                    {
                        InsertEntry(conn, tx, fiscalYear, section, index + 1, rows[index], user, now);
                    }
                }

                // Each call writes or clears one key; a blank value deletes that key instead of
                // storing an empty string.
                SaveText(conn, tx, fiscalYear, "H-1:A:PHONE1", source.Phone1, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:PHONE2", source.Phone2, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:EMAIL", source.Email, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:STREET", source.Street, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:NUMBER", source.StreetNumber, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:BUILDING", source.Building, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:SECTOR", source.Sector, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:MUNICIPALITY", source.Municipality, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:PROVINCE", source.Province, user, now);
                SaveText(conn, tx, fiscalYear, "H-1:A:REFERENCE", source.Reference, user, now);
                SaveText(conn, tx, fiscalYear, "H-2:NOCHANGE:NUMBER", source.NoChangeNumber, user, now);
                // The date goes in as yyyy-MM-dd text, and a missing date clears the key.
                SaveText(conn, tx, fiscalYear, "H-2:NOCHANGE:DATE",
                    source.NoChangeDate.HasValue ? source.NoChangeDate.Value.ToString(DateFormat, CultureInfo.InvariantCulture) : null, user, now);
            });
        }

        private static void ApplyKey(HAnnexData data, string key, string text)
        {
            switch (key)
            {
                case "H-1:A:PHONE1": data.Phone1 = text; break;
                case "H-1:A:PHONE2": data.Phone2 = text; break;
                case "H-1:A:EMAIL": data.Email = text; break;
                case "H-1:A:STREET": data.Street = text; break;
                case "H-1:A:NUMBER": data.StreetNumber = text; break;
                case "H-1:A:BUILDING": data.Building = text; break;
                case "H-1:A:SECTOR": data.Sector = text; break;
                case "H-1:A:MUNICIPALITY": data.Municipality = text; break;
                case "H-1:A:PROVINCE": data.Province = text; break;
                case "H-1:A:REFERENCE": data.Reference = text; break;
                case "H-2:NOCHANGE:NUMBER": data.NoChangeNumber = text; break;
                case "H-2:NOCHANGE:DATE":
                    DateTime parsed;
                    // A null or malformed stored date yields a null NoChangeDate rather than an
                    // exception.
                    data.NoChangeDate = DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? (DateTime?)parsed : null;
                    break;
            }
        }

        private static HAnnexEntry ReadEntry(DataRow row)
        {
            // Participation is read as text and converted through A1Store.Money; blank or NULL
            // gives a null percentage.
            string participation = row["Participation"] == DBNull.Value ? null : Convert.ToString(row["Participation"]);
            return new HAnnexEntry
            {
                Id = Convert.ToInt64(row["Id"]),
                Section = Convert.ToString(row["Section"]),
                RowNo = Convert.ToInt32(row["RowNo"]),
                DocumentType = Text(row, "DocumentType"),
                DocumentId = Text(row, "DocumentId"),
                Name = Text(row, "Name"),
                Nationality = Text(row, "Nationality"),
                Address = Text(row, "Address"),
                Phone = Text(row, "Phone"),
                Email = Text(row, "Email"),
                Participation = string.IsNullOrWhiteSpace(participation) ? (decimal?)null : A1Store.Money(participation),
                BoardPosition = Text(row, "BoardPosition"),
                Description = Text(row, "Description"),
                Street = Text(row, "Street"),
                StreetNumber = Text(row, "StreetNumber"),
                Building = Text(row, "Building"),
                Sector = Text(row, "Sector"),
                Municipality = Text(row, "Municipality"),
                Province = Text(row, "Province")
            };
        }

        private static string Text(DataRow row, string column)
        {
            return row[column] == DBNull.Value ? null : Convert.ToString(row[column]);
        }

        private void InsertEntry(SQLiteConnection conn, SQLiteTransaction tx, int fiscalYear, string section, int rowNo, HAnnexEntry entry, string user, string now)
        {
            Exec(conn, tx,
                @"INSERT INTO FiscalAnnexHEntries
                (CompanyKey, FiscalYear, Section, RowNo, DocumentType, DocumentId, Name, Nationality, Address, Phone, Email, Participation, BoardPosition, Description, Street, StreetNumber, Building, Sector, Municipality, Province, UpdatedBy, UpdatedAt)
                VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11,@12,@13,@14,@15,@16,@17,@18,@19,@20,@21)",
                _companyKey, fiscalYear, section, rowNo, entry.DocumentType, entry.DocumentId,
                entry.Name, entry.Nationality, entry.Address, entry.Phone, entry.Email,
                entry.Participation.HasValue ? (object)A1Store.Money(entry.Participation.Value) : DBNull.Value,
                entry.BoardPosition, entry.Description, entry.Street, entry.StreetNumber, entry.Building,
                entry.Sector, entry.Municipality, entry.Province, user, now);
        }

        private void SaveText(SQLiteConnection conn, SQLiteTransaction tx, int fiscalYear, string key, string text, string user, string now)
        {
            // Deleting on blank keeps no empty rows, and Load then leaves the property null.
            if (string.IsNullOrWhiteSpace(text))
            {
                Exec(conn, tx, "DELETE FROM FiscalWorksheetValues WHERE CompanyKey = @0 AND FiscalYear = @1 AND ValueKey = @2", _companyKey, fiscalYear, key);
                return;
            }
            // ON CONFLICT with this column target needs a unique index or constraint on
            // (CompanyKey, FiscalYear, ValueKey) in SQLite; the stored text is trimmed and Amount
            // is forced to NULL.
            Exec(conn, tx,
                @"INSERT INTO FiscalWorksheetValues (CompanyKey, FiscalYear, ValueKey, Amount, TextValue, UpdatedBy, UpdatedAt)
                VALUES (@0,@1,@2,NULL,@3,@4,@5)
                ON CONFLICT(CompanyKey, FiscalYear, ValueKey) DO UPDATE SET Amount = NULL, TextValue = excluded.TextValue, UpdatedBy = excluded.UpdatedBy, UpdatedAt = excluded.UpdatedAt",
                _companyKey, fiscalYear, key, text.Trim(), user, now);
        }

        // SQLiteCommand implements IDisposable; dispose it deterministically for each call.
        private static void Exec(SQLiteConnection conn, SQLiteTransaction tx, string sql, params object[] args)
        {
            using (var command = new SQLiteCommand(sql, conn, tx))
            {
                for (int index = 0; index < args.Length; index++)
                {
                    // Parameter names follow argument positions, so args[0] binds @0; a null
                    // argument is sent as DBNull.
                    command.Parameters.AddWithValue("@" + index, args[index] ?? DBNull.Value);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
