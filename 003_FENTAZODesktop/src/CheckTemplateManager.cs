/*
 * Keeps check print templates in two stores: a CheckTemplates database table holding each template
 * as JSON with a few copied columns, and a shared JSON file under the Public folder or a fallback
 * folder. Reads take database rows first and add shared-file templates whose IDs are not already
 * present, compared case-insensitively. SaveTemplate writes the database row, then rewrites the
 * shared file; DeleteTemplate removes the template from both, in that order. When neither store
 * yields a template, three generic size presets are created once and the list is read again.
 * Import and export use the same package format as the shared file, and the default template's ID
 * is kept as a company setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// CRUD and lookup for check print templates. Uses DatabaseManager.
    /// </summary>
    public class CheckTemplateManager
    {
        /// <summary>
        /// Every database read and write in this class goes through this manager.
        /// </summary>
        private readonly DatabaseManager _dbManager;
        /// <summary>
        /// The same file name is used in both the Public folder and the fallback folder.
        /// </summary>
        private const string SharedTemplatesFileName = "CheckTemplates.shared.json";

        public CheckTemplateManager(DatabaseManager dbManager)
        {
            _dbManager = dbManager ?? throw new ArgumentNullException(nameof(dbManager));
        }

        /// <summary>
        /// Gets all available check templates (DB + shared files + generic defaults).
        /// </summary>
        public List<CheckTemplate> GetAvailableTemplates()
        {
            // The public overload permits a single round of sample creation.
            return GetAvailableTemplates(true);
        }

        /// <summary>
        /// createSamples is false on the re-read after samples are saved, so the recursion stops at
        /// one level even if the list is still empty.
        /// </summary>
        private List<CheckTemplate> GetAvailableTemplates(bool createSamples)
        {
            var list = new List<CheckTemplate>();
            try
            {
                // The database is consulted only when initialized; any failure here is logged and
                // the shared store is still read.
                if (_dbManager.IsInitialized)
                {
                    // Creating the table first keeps the SELECT from failing on a first run.
                    EnsureCheckTemplatesTable();
                    var sql = "SELECT TemplateId, BankName, Description, BackgroundImagePath, TemplateJson, CreatedAt, ModifiedAt FROM CheckTemplates ORDER BY BankName";
                    var dt = _dbManager.ExecuteQuery(sql);
                    if (dt != null && dt.Rows != null)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            // Column values override those inside the JSON; rows whose JSON is
                            // empty or invalid come back null and are dropped.
                            var template = DeserializeTemplate(row["TemplateJson"]?.ToString(), row["TemplateId"]?.ToString(), row["BankName"]?.ToString(), row["Description"]?.ToString(), row["BackgroundImagePath"]?.ToString());
                            if (template != null) list.Add(template);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("CheckTemplateManager.GetAvailableTemplates: " + ex.Message);
            }

            // Also include shared templates from Public folder (and fallback shared folder), merging unique IDs.
            try
            {
                var shared = LoadTemplatesFromSharedStore();
                foreach (var template in shared)
                {
                    if (template == null || string.IsNullOrWhiteSpace(template.TemplateId))
                        continue;

                    // The database copy wins: a database template ABC hides a shared-file template
                    // abc.
                    var exists = list.Exists(t => t != null && string.Equals(t.TemplateId, template.TemplateId, StringComparison.OrdinalIgnoreCase));
                    if (!exists)
                        list.Add(template);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("CheckTemplateManager.GetAvailableTemplates(shared): " + ex.Message);
            }

            // Ensure generic defaults exist when none from DB/shared store.
            if (list.Count == 0 && createSamples)
            {
                // Sample creation first checks the table's row count, so templates are added only
                // when the table is empty.
                CreateSampleTemplatesIfEmpty();
                return GetAvailableTemplates(false);
            }
            return list;
        }

        /// <summary>
        /// Inserts three generic templates with empty field maps, only when COUNT(*) on
        /// CheckTemplates is zero; each goes through SaveTemplate, so it also reaches the shared
        /// file, and any failure is logged and swallowed.
        /// </summary>
        private void CreateSampleTemplatesIfEmpty()
        {
            try
            {
                var countSql = "SELECT COUNT(*) FROM CheckTemplates";
                var dt = _dbManager.ExecuteQuery(countSql);
                // No result row means nothing is created.
                if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    return;
                var count = Convert.ToInt32(dt.Rows[0][0]);
                if (count > 0)
                    return;

                // Genéricas con medidas estándar de cheque (USA)
                var fullPage = new CheckTemplate
                {
                    TemplateId = "generico_pagina_completa",
                    BankName = "Plantilla genérica (página completa)",
                    Description = "8.5\" x 11\". Configure los campos en el editor.",
                    CheckSize = CheckSize.FullPage,
                    PageWidth = 612,
                    PageHeight = 792,
                    Fields = new Dictionary<string, FieldCoordinate>()
                };
                // 612 by 792 points is 8.5 by 11 inches at 72 points per inch.
                SaveTemplate(fullPage);

                // 396 points is 5.5 inches times 72.
                var halfPage = new CheckTemplate
                {
                    TemplateId = "generico_media_pagina",
                    BankName = "Plantilla genérica (media página)",
                    Description = "8.5\" x 5.5\".",
                    CheckSize = CheckSize.HalfPage,
                    PageWidth = 612,
                    PageHeight = 396,
                    Fields = new Dictionary<string, FieldCoordinate>()
                };
                SaveTemplate(halfPage);

                // 432 by 198 points is 6 by 2.75 inches times 72.
                var personalSmall = new CheckTemplate
                {
                    TemplateId = "generico_cheque_personal",
                    BankName = "Plantilla genérica (cheque personal pequeño)",
                    Description = "6\" x 2.75\".",
                    CheckSize = CheckSize.PersonalSmall,
                    PageWidth = 432,
                    PageHeight = 198,
                    Fields = new Dictionary<string, FieldCoordinate>()
                };
                SaveTemplate(personalSmall);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("CheckTemplateManager.CreateSampleTemplatesIfEmpty: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks in the database when it is initialized and has the table; when that finds no row,
        /// or is skipped, it searches the shared file case-insensitively. Any exception is logged
        /// and the shared file is tried once more, with null as the last resort.
        /// </summary>
        public CheckTemplate GetTemplateById(string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId)) return null;
            try
            {
                if (_dbManager.IsInitialized && _dbManager.TableExists("CheckTemplates"))
                {
                    var sql = "SELECT TemplateId, BankName, Description, BackgroundImagePath, TemplateJson, CreatedAt, ModifiedAt FROM CheckTemplates WHERE TemplateId = @0";
                    var dt = _dbManager.ExecuteQuery(sql, templateId);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        var row = dt.Rows[0];
                        return DeserializeTemplate(row["TemplateJson"]?.ToString(), row["TemplateId"]?.ToString(), row["BankName"]?.ToString(), row["Description"]?.ToString(), row["BackgroundImagePath"]?.ToString());
                    }
                }

                // Fallback to shared store
                var shared = LoadTemplatesFromSharedStore();
                // Find returns null when no shared template has this ID.
                return shared.Find(t => t != null && string.Equals(t.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Debug.WriteLine("CheckTemplateManager.GetTemplateById: " + ex.Message);
                try
                {
                    var sharedFallback = LoadTemplatesFromSharedStore();
                    return sharedFallback.Find(t => t != null && string.Equals(t.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// The database is written before the shared file, so if the shared file cannot be read the
        /// exception propagates after the row has already been saved.
        /// </summary>
        public void SaveTemplate(CheckTemplate template)
        {
            if (template == null || string.IsNullOrWhiteSpace(template.TemplateId))
                throw new ArgumentException("Template and TemplateId are required.");
            EnsureCheckTemplatesTable();
            SaveTemplateToDatabase(template);
            UpsertTemplateInSharedStore(template);
        }

        /// <summary>
        /// Exports one or more templates to a JSON file.
        /// </summary>
        public void ExportTemplates(string filePath, IList<CheckTemplate> templates = null)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path is required.", nameof(filePath));

            // A null or empty list exports every available template, which can create the generic
            // samples on an empty store.
            var exportTemplates = templates != null && templates.Count > 0
                ? new List<CheckTemplate>(templates)
                : GetAvailableTemplates();

            // ExportedAt is the UTC time in round-trip "o" format, for example
            // 2024-01-02T03:04:05.0000000Z.
            var package = new CheckTemplateExportPackage
            {
                Version = 1,
                ExportedAt = DateTime.UtcNow.ToString("o"),
                Templates = exportTemplates ?? new List<CheckTemplate>()
            };

            var json = JsonConvert.SerializeObject(package, Formatting.Indented);
            // An existing file at the path is overwritten.
            File.WriteAllText(filePath, json, Encoding.UTF8);
        }

        /// <summary>
        /// Imports templates from JSON file.
        /// </summary>
        public void ImportTemplates(string filePath, ImportConflictResolution onConflict, out int importedCount, out int skippedCount)
        {
            // Both counts are zeroed first so every early return reports them; a missing file or a
            // blank path returns 0 and 0.
            importedCount = 0;
            skippedCount = 0;

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            string json;
            try
            {
                json = File.ReadAllText(filePath, Encoding.UTF8);
            }
            catch
            {
                // A file that cannot be read counts as one skipped item.
                skippedCount = 1;
                return;
            }

            CheckTemplateExportPackage package;
            try
            {
                package = JsonConvert.DeserializeObject<CheckTemplateExportPackage>(json);
            }
            catch
            {
                // Invalid JSON also counts as one skip, not one per template.
                skippedCount = 1;
                return;
            }

            // A package without templates imports nothing and skips nothing.
            if (package?.Templates == null || package.Templates.Count == 0)
                return;

            EnsureCheckTemplatesTable();

            // The counter runs across the whole import: conflicting IDs a then b become a_import_1
            // and b_import_2, and a taken a_import_1 pushes a to a_import_2.
            int renameCounter = 0;
            foreach (var incoming in package.Templates)
            {
                if (incoming == null || string.IsNullOrWhiteSpace(incoming.TemplateId))
                {
                    skippedCount++;
                    continue;
                }

                if (incoming.Fields == null)
                    incoming.Fields = new Dictionary<string, FieldCoordinate>();

                var finalId = incoming.TemplateId;
                // The conflict check covers both the database and the shared file.
                var existing = GetTemplateById(incoming.TemplateId);
                if (existing != null)
                {
                    switch (onConflict)
                    {
                        case ImportConflictResolution.Skip:
                            skippedCount++;
                            continue;
                        case ImportConflictResolution.Rename:
                            // Keeps counting until an ID unused in both stores is found.
                            do
                            {
                                renameCounter++;
                                finalId = incoming.TemplateId + "_import_" + renameCounter;
                            }
                            while (GetTemplateById(finalId) != null);
                            // The incoming object itself is renamed before it is saved.
                            incoming.TemplateId = finalId;
                            break;
                        // Overwrite, and any unlisted value, saves under the same ID;
                        // SaveTemplateToDatabase then updates the row instead of inserting one.
                        case ImportConflictResolution.Overwrite:
                        default:
                            // Replace the existing template using the same ID
                            break;
                    }
                }

                // A save failure is counted as skipped and the loop moves on to the next template.
                try
                {
                    SaveTemplate(incoming);
                    importedCount++;
                }
                catch
                {
                    skippedCount++;
                }
            }
        }

        /// <summary>
        /// Deletes the database row, then removes the ID from the shared file; exceptions from
        /// either step reach the caller, and a blank ID does nothing.
        /// </summary>
        public void DeleteTemplate(string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId)) return;
            EnsureCheckTemplatesTable();
            var sql = "DELETE FROM CheckTemplates WHERE TemplateId = @0";
            _dbManager.ExecuteNonQuery(sql, templateId);
            RemoveTemplateFromSharedStore(templateId);
        }

        /// <summary>
        /// Gets the default template for the company (from CompanySettings). Returns null if none.
        /// </summary>
        public CheckTemplate GetDefaultTemplate(string companyIdOrKey = null)
        {
            // The setting key is fixed, so the companyIdOrKey argument does not change which ID is
            // read.
            string defaultId = null;
            if (_dbManager.IsInitialized)
                defaultId = _dbManager.GetCompanySetting("CheckPrint_DefaultTemplateId", "");
            // A blank setting means no default; an ID set earlier but since deleted makes
            // GetTemplateById return null.
            if (string.IsNullOrWhiteSpace(defaultId))
                return null;
            return GetTemplateById(defaultId);
        }

        /// <summary>
        /// Sets the default template for the company (stores in CompanySettings).
        /// </summary>
        public void SetDefaultTemplate(string companyIdOrKey, string templateId)
        {
            // Nothing is stored when the database is not initialized; a null ID is saved as empty
            // text, which GetDefaultTemplate treats as no default.
            if (!_dbManager.IsInitialized) return;
            _dbManager.SaveCompanySetting("CheckPrint_DefaultTemplateId", templateId ?? "");
        }

        private void EnsureCheckTemplatesTable()
        {
            if (!_dbManager.TableExists("CheckTemplates"))
            {
                // TemplateId is the primary key and TemplateJson holds the full serialized
                // template; the other columns copy fields for listing and sorting.
                var createSql = @"
                    CREATE TABLE IF NOT EXISTS CheckTemplates (
                        TemplateId TEXT PRIMARY KEY,
                        BankName TEXT NOT NULL,
                        Description TEXT,
                        BackgroundImagePath TEXT,
                        TemplateJson TEXT NOT NULL,
                        CreatedAt TEXT,
                        ModifiedAt TEXT
                    )";
                _dbManager.ExecuteNonQuery(createSql);
            }
        }

        /// <summary>
        /// Upserts by counting rows with the ID, then updating or inserting.
        /// </summary>
        private void SaveTemplateToDatabase(CheckTemplate template)
        {
            var json = JsonConvert.SerializeObject(template, Formatting.Indented);
            // The timestamp is UTC in yyyy-MM-dd HH:mm:ss form.
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            var checkSql = "SELECT COUNT(*) FROM CheckTemplates WHERE TemplateId = @0";
            var dt = _dbManager.ExecuteQuery(checkSql, template.TemplateId);
            var exists = dt != null && dt.Rows != null && dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0][0]) > 0;
            if (exists)
            {
                var updateSql = "UPDATE CheckTemplates SET BankName = @0, Description = @1, BackgroundImagePath = @2, TemplateJson = @3, ModifiedAt = @4 WHERE TemplateId = @5";
                // An update leaves CreatedAt as it was.
                _dbManager.ExecuteNonQuery(updateSql, template.BankName ?? "", template.Description ?? "", template.BackgroundImagePath ?? "", json, now, template.TemplateId);
            }
            else
            {
                // @5 is reused so a new row gets equal CreatedAt and ModifiedAt.
                var insertSql = "INSERT INTO CheckTemplates (TemplateId, BankName, Description, BackgroundImagePath, TemplateJson, CreatedAt, ModifiedAt) VALUES (@0, @1, @2, @3, @4, @5, @5)";
                _dbManager.ExecuteNonQuery(insertSql, template.TemplateId, template.BankName ?? "", template.Description ?? "", template.BackgroundImagePath ?? "", json, now);
            }
        }

        /// <summary>
        /// Uses the PUBLIC environment variable, or else the root of the user profile path plus
        /// Users\Public, for example C:\Users\Public; the result is that folder plus
        /// FENTAZO_Desktop\Templates.
        /// </summary>
        private static string GetPublicTemplatesDirectoryPath()
        {
            var publicPath = Environment.GetEnvironmentVariable("PUBLIC");
            if (string.IsNullOrWhiteSpace(publicPath))
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var root = Path.GetPathRoot(userProfile);
                publicPath = Path.Combine(root, "Users", "Public");
            }

            return Path.Combine(publicPath, "FENTAZO_Desktop", "Templates");
        }

        /// <summary>
        /// Every call, reads included, creates the directory when it is missing.
        /// </summary>
        private static string GetSharedTemplatesFilePath()
        {
            var publicDir = GetPublicTemplatesDirectoryPath();
            try
            {
                if (!Directory.Exists(publicDir)) Directory.CreateDirectory(publicDir);
                return Path.Combine(publicDir, SharedTemplatesFileName);
            }
            catch
            {
                // Fallback if Public is restricted
                var fallbackDir = Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "Templates");
                if (!Directory.Exists(fallbackDir)) Directory.CreateDirectory(fallbackDir);
                return Path.Combine(fallbackDir, SharedTemplatesFileName);
            }
        }

        /// <summary>
        /// A missing, blank or unreadable file yields an empty list, never null, unless
        /// throwOnError: a save or delete must not rewrite a file it could not read. Null Fields
        /// are replaced so callers can enumerate them.
        /// </summary>
        private static List<CheckTemplate> LoadTemplatesFromSharedStore(bool throwOnError = false)
        {
            var filePath = GetSharedTemplatesFilePath();
            if (!File.Exists(filePath)) return new List<CheckTemplate>();

            try
            {
                var json = File.ReadAllText(filePath, Encoding.UTF8);
                // A blank file counts as having no templates.
                if (string.IsNullOrWhiteSpace(json)) return new List<CheckTemplate>();
                var package = JsonConvert.DeserializeObject<CheckTemplateExportPackage>(json);
                if (package?.Templates == null) return new List<CheckTemplate>();

                // Fields is filled in so callers can enumerate every returned template without a
                // null check.
                foreach (var t in package.Templates)
                {
                    if (t != null && t.Fields == null)
                        t.Fields = new Dictionary<string, FieldCoordinate>();
                }
                return package.Templates;
            }
            catch when (!throwOnError)
            {
                // The when filter lets errors through when throwOnError is true, so save and
                // delete never rewrite a file they failed to read.
                return new List<CheckTemplate>();
            }
        }

        /// <summary>
        /// The whole list is written with a fresh ExportedAt, using the same package shape that
        /// ExportTemplates writes.
        /// </summary>
        private static void SaveTemplatesToSharedStore(List<CheckTemplate> templates)
        {
            var filePath = GetSharedTemplatesFilePath();
            var package = new CheckTemplateExportPackage
            {
                Version = 1,
                ExportedAt = DateTime.UtcNow.ToString("o"),
                Templates = templates ?? new List<CheckTemplate>()
            };

            var json = JsonConvert.SerializeObject(package, Formatting.Indented);
            File.WriteAllText(filePath, json, Encoding.UTF8);
        }

        /// <summary>
        /// A JSON round trip gives a separate object, so later changes to the caller's template do
        /// not alter the list written to the shared file.
        /// </summary>
        private static CheckTemplate CloneTemplate(CheckTemplate template)
        {
            if (template == null) return null;
            var json = JsonConvert.SerializeObject(template, Formatting.None);
            var clone = JsonConvert.DeserializeObject<CheckTemplate>(json);
            if (clone != null && clone.Fields == null)
                clone.Fields = new Dictionary<string, FieldCoordinate>();
            return clone;
        }

        /// <summary>
        /// A read-modify-write of the whole file. A case-insensitive match replaces the first entry
        /// with that ID; otherwise the clone is appended. A file that cannot be read throws and is
        /// left as it is.
        /// </summary>
        private static void UpsertTemplateInSharedStore(CheckTemplate template)
        {
            if (template == null || string.IsNullOrWhiteSpace(template.TemplateId)) return;
            var templates = LoadTemplatesFromSharedStore(throwOnError: true);
            var idx = templates.FindIndex(t => t != null && string.Equals(t.TemplateId, template.TemplateId, StringComparison.OrdinalIgnoreCase));
            // The stored entry is a clone taken at save time.
            var cloned = CloneTemplate(template);
            if (idx >= 0)
                templates[idx] = cloned;
            else
                templates.Add(cloned);

            SaveTemplatesToSharedStore(templates);
        }

        /// <summary>
        /// Removes every entry with the ID, compared case-insensitively, then rewrites the file; if
        /// the file cannot be read this throws and the file is left untouched.
        /// </summary>
        private static void RemoveTemplateFromSharedStore(string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId)) return;
            var templates = LoadTemplatesFromSharedStore(throwOnError: true);
            templates.RemoveAll(t => t != null && string.Equals(t.TemplateId, templateId, StringComparison.OrdinalIgnoreCase));
            SaveTemplatesToSharedStore(templates);
        }

        /// <summary>
        /// Empty templateId or bankName column values keep the JSON values, but empty description
        /// or background path values replace them; a null result covers empty or invalid JSON.
        /// </summary>
        private static CheckTemplate DeserializeTemplate(string templateJson, string templateId, string bankName, string description, string backgroundImagePath)
        {
            if (string.IsNullOrEmpty(templateJson)) return null;
            try
            {
                var template = JsonConvert.DeserializeObject<CheckTemplate>(templateJson);
                if (template != null)
                {
                    if (!string.IsNullOrEmpty(templateId)) template.TemplateId = templateId;
                    if (!string.IsNullOrEmpty(bankName)) template.BankName = bankName;
                    if (description != null) template.Description = description;
                    if (backgroundImagePath != null) template.BackgroundImagePath = backgroundImagePath;
                    if (template.Fields == null) template.Fields = new Dictionary<string, FieldCoordinate>();
                }
                return template;
            }
            catch { return null; }
        }
    }
}
