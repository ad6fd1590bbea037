/*
 * Keeps a SQLite control database that holds a registry of companies (Companies) and a key/value
 * store (AppSettings), at a path fixed once in the constructor. Each public method opens its own
 * connection and runs EnsureSchema before its query, then closes the connection, so no connection
 * or transaction is shared between calls. EnsureCompanyRegistered is the only method that adds or
 * changes company rows: it checks the licence limit, reuses a stored DbPath, creates the tenant
 * folder and then upserts the row. GetDbPath and GetAllCompanies read only rows with Active = 1.
 * SetLastCompany and GetLastCompany keep the LastCompanyKey setting, with GetLastCompany reading
 * it through GetAppSetting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Data.SQLite;

namespace FENTAZO_Desktop
{
    public sealed class ControlPlane
    {
        /// <summary>
        /// Read by every method to build the connection string "Data
        /// Source=&lt;path&gt;;Version=3;". Only EnsureCompanyRegistered and GetAppSetting create
        /// its directory; the other methods open the path as it stands.
        /// </summary>
        private readonly string _controlDbPath;

        /// <summary>
        /// Only resolves and logs the path; no file or schema is touched until the first method
        /// call.
        /// </summary>
        public ControlPlane()
        {
            _controlDbPath = CompanyKeyUtil.GetControlDbPath();          // SOLO control.db
            Debug.WriteLine("[ControlPlane] Path: " + _controlDbPath);
            FileLogger.Info("ControlPlane: ruta control.db = " + _controlDbPath);
        }

        private void EnsureSchema(SQLiteConnection conn)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    PRAGMA foreign_keys=ON;

                    CREATE TABLE IF NOT EXISTS Companies(
                        CompanyKey      TEXT PRIMARY KEY,
                        Source          TEXT NOT NULL DEFAULT 'QBD',
                        DisplayName     TEXT NOT NULL,
                        CompanyFilePath TEXT NOT NULL,
                        DbPath          TEXT NOT NULL,
                        Active          INTEGER NOT NULL DEFAULT 1,
                        CreatedAtUtc    TEXT NOT NULL DEFAULT (datetime('now')),
                        LastAccessedUtc TEXT
                    );

                    CREATE TABLE IF NOT EXISTS AppSettings(
                        Key   TEXT PRIMARY KEY,
                        Value TEXT NOT NULL
                    );

                    INSERT OR IGNORE INTO AppSettings(Key, Value) VALUES ('LastCompanyKey', '');";
                cmd.ExecuteNonQuery();
            }
            Debug.WriteLine("[ControlPlane] Schema ensured");
        }

        /// <summary>
        /// Returns the tenant database path and the displayName passed in. The steps run in a fixed
        /// order: control directory, schema, active count, lookup of the key, limit check, tenant
        /// path, tenant directory, upsert. Failures from the inner directory blocks are wrapped,
        /// and then also pass through the outer catch, which logs them and rethrows them unchanged.
        /// </summary>
        public (string dbPath, string displayName) EnsureCompanyRegistered(
            string companyKey, string displayName, string qbdPath)
        {
            try
            {
                // 1) Control directorio + BD control + schema
                var controlDir = Path.GetDirectoryName(_controlDbPath);
                // GetDirectoryName yields null or empty for a root or bare file name; creation is
                // then skipped and SQLite resolves the path itself.
                if (!string.IsNullOrEmpty(controlDir))
                {
                    try
                    {
                        if (!Directory.Exists(controlDir))
                        {
                            Debug.WriteLine("[ControlPlane] Creating control directory: " + controlDir);
                            Directory.CreateDirectory(controlDir);
                            Debug.WriteLine("[ControlPlane] ✓ Control directory created");
                        }
                    }
                    catch (Exception exDir)
                    {
                        Debug.WriteLine("[ControlPlane] ✗ Error creating control directory: " + exDir.Message);
                        FileLogger.Error("No se pudo crear el directorio de control: " + controlDir, exDir);
                        throw new Exception("No se pudo crear el directorio de control: " + controlDir + ". Error: " + exDir.Message, exDir);
                    }
                }
                using (var ctrl = new SQLiteConnection("Data Source=" + _controlDbPath + ";Version=3;"))
                {
                    ctrl.Open();
                    EnsureSchema(ctrl);

                    // 2) Licencias: límite de empresas
                    int maxCompanies = AppLicenseContext.MaxDatabases;

                    // Contar empresas activas
                    int currentCount;
                    // Only active rows use up licence slots. SQLite returns COUNT as a 64-bit
                    // integer, hence Convert.ToInt32.
                    using (var cmdCount = ctrl.CreateCommand())
                    {
                        cmdCount.CommandText = "SELECT COUNT(1) FROM Companies WHERE Active = 1";
                        currentCount = Convert.ToInt32(cmdCount.ExecuteScalar());
                    }

                    // Verificar si la empresa ya existe
                    string registeredDbPath;
                    using (var existsCmd = ctrl.CreateCommand())
                    {
                        existsCmd.CommandText = "SELECT DbPath FROM Companies WHERE CompanyKey = $k LIMIT 1";
                        existsCmd.Parameters.AddWithValue("$k", companyKey);

                        // ExecuteScalar gives null when no row matches, and DbPath is NOT NULL, so
                        // null means the key is not registered. This lookup ignores Active, so an
                        // inactive company counts as existing.
                        registeredDbPath = existsCmd.ExecuteScalar() as string;
                        bool exists = registeredDbPath != null;

                        // Si no existe y ya alcanzamos el límite, no permitir agregar
                        if (!exists && currentCount >= maxCompanies)
                        {
                            throw new InvalidOperationException($"Límite de empresas alcanzado según su licencia. No puede agregar más empresas.");
                        }
                    }

                    // 3) Calcular segura dbPath dentro del directorio del tenant y CREAR el directorio
                    // A registered company keeps its database: resolved again, its own folder
                    // would look taken and get a suffix.
                    var dbPath = registeredDbPath ?? CompanyKeyUtil.GetTenantDbPath(companyKey, qbdPath);
                    // For a registered key this is the stored path, so the directory is recreated
                    // if it was removed.
                    var tenantDir = Path.GetDirectoryName(dbPath);

                    try
                    {
                        if (!Directory.Exists(tenantDir))
                        {
                            Debug.WriteLine("[ControlPlane] Creating tenant directory: " + tenantDir);
                            Directory.CreateDirectory(tenantDir);
                            Debug.WriteLine("[ControlPlane] ✓ Tenant directory created");
                        }
                        else
                        {
                            Debug.WriteLine("[ControlPlane] ✓ Tenant directory already exists: " + tenantDir);
                        }
                    }
                    catch (Exception exDir)
                    {
                        Debug.WriteLine("[ControlPlane] ✗ Error creating tenant directory: " + exDir.Message);
                        FileLogger.Error("No se pudo crear el directorio del tenant: " + tenantDir, exDir);
                        throw new Exception("No se pudo crear el directorio del tenant: " + tenantDir + ". Error: " + exDir.Message, exDir);
                    }

                    // 4) Registro/UPSERT de la empresa
                    using (var cmd = ctrl.CreateCommand())
                    {
                        // A new row takes the column defaults for Source, Active and CreatedAtUtc.
                        // On a key conflict only DisplayName, CompanyFilePath, DbPath and
                        // LastAccessedUtc change, so an inactive company stays inactive and keeps
                        // its Source and creation time.
                        cmd.CommandText = @"
                            INSERT INTO Companies(CompanyKey, DisplayName, CompanyFilePath, DbPath, LastAccessedUtc)
                            VALUES ($k, $n, $p, $d, datetime('now'))
                            ON CONFLICT(CompanyKey) DO UPDATE SET
                                DisplayName = excluded.DisplayName,
                                CompanyFilePath = excluded.CompanyFilePath,
                                DbPath = excluded.DbPath,
                                LastAccessedUtc = datetime('now');";
                        cmd.Parameters.AddWithValue("$k", companyKey);
                        cmd.Parameters.AddWithValue("$n", displayName);
                        cmd.Parameters.AddWithValue("$p", qbdPath);
                        cmd.Parameters.AddWithValue("$d", dbPath);
                        cmd.ExecuteNonQuery();
                    }

                    Debug.WriteLine($"[ControlPlane] ✓ Company registered: {companyKey} -> {dbPath}");
                    FileLogger.Info($"Empresa registrada: {companyKey} -> {dbPath}");
                    return (dbPath, displayName);
                }
            }
            catch (Exception ex)
            {
                // Logs with the key for context, then rethrows with the original stack trace.
                Debug.WriteLine($"[ControlPlane] ✗ ERROR in EnsureCompanyRegistered for companyKey '{companyKey}': {ex.Message}");
                Debug.WriteLine($"[ControlPlane] StackTrace: {ex.StackTrace}");
                FileLogger.Error($"Error en EnsureCompanyRegistered para empresa '{companyKey}'", ex);
                throw; // Re-throw para que el caller pueda manejar la excepción
            }
        }

        /// <summary>
        /// Returns null when the key is unknown or its row is inactive.
        /// </summary>
        public string GetDbPath(string companyKey)
        {
            using (var ctrl = new SQLiteConnection("Data Source=" + _controlDbPath + ";Version=3;"))
            {
                ctrl.Open();
                EnsureSchema(ctrl);
                using (var cmd = ctrl.CreateCommand())
                {
                    cmd.CommandText = "SELECT DbPath FROM Companies WHERE CompanyKey = $k AND Active = 1";
                    cmd.Parameters.AddWithValue("$k", companyKey);
                    return cmd.ExecuteScalar() as string;
                }
            }
        }

        /// <summary>
        /// Stores the key as the LastCompanyKey value. The INSERT runs only when the UPDATE matched
        /// no row, which can happen if the seeded row was deleted since EnsureSchema ran.
        /// </summary>
        public void SetLastCompany(string companyKey)
        {
            using (var ctrl = new SQLiteConnection("Data Source=" + _controlDbPath + ";Version=3;"))
            {
                ctrl.Open();
                EnsureSchema(ctrl);
                using (var cmd = ctrl.CreateCommand())
                {
                    // Intentar UPDATE primero
                    cmd.CommandText = "UPDATE AppSettings SET Value = $v WHERE Key = 'LastCompanyKey'";
                    cmd.Parameters.AddWithValue("$v", companyKey);
                    int rows = cmd.ExecuteNonQuery();

                    // Si no se actualizó ninguna fila, hacer INSERT
                    if (rows == 0)
                    {
                        using (var cmd2 = ctrl.CreateCommand())
                        {
                            cmd2.CommandText = "INSERT INTO AppSettings(Key, Value) VALUES ('LastCompanyKey', $v)";
                            cmd2.Parameters.AddWithValue("$v", companyKey);
                            cmd2.ExecuteNonQuery();
                        }
                    }
                }
            }
            Debug.WriteLine("[ControlPlane] LastCompany set: " + companyKey);
        }

        /// <summary>
        /// Returns empty when nothing is stored, because GetAppSetting maps an empty stored value
        /// to the default.
        /// </summary>
        public string GetLastCompany()
        {
            return GetAppSetting("LastCompanyKey", string.Empty);
        }

        /// <summary>
        /// Obtiene un valor de la tabla AppSettings en el control.db
        /// </summary>
        public string GetAppSetting(string key, string defaultValue)
        {
            // A blank key returns the default without opening the database.
            if (string.IsNullOrWhiteSpace(key))
                return defaultValue ?? string.Empty;

            // CreateDirectory does nothing when the folder already exists.
            var controlDir = Path.GetDirectoryName(_controlDbPath);
            if (!string.IsNullOrEmpty(controlDir))
                Directory.CreateDirectory(controlDir);

            using (var ctrl = new SQLiteConnection("Data Source=" + _controlDbPath + ";Version=3;"))
            {
                ctrl.Open();
                EnsureSchema(ctrl);
                using (var cmd = ctrl.CreateCommand())
                {
                    cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = $k";
                    cmd.Parameters.AddWithValue("$k", key);
                    var val = cmd.ExecuteScalar() as string;
                    // An empty stored value is treated as missing. Example: the seeded
                    // LastCompanyKey '' read with default "X" returns "X".
                    return !string.IsNullOrEmpty(val) ? val : (defaultValue ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Guarda un valor en la tabla AppSettings en el control.db
        /// </summary>
        public void SetAppSetting(string key, string value)
        {
            // A blank key is ignored silently.
            if (string.IsNullOrWhiteSpace(key))
                return;

            using (var ctrl = new SQLiteConnection("Data Source=" + _controlDbPath + ";Version=3;"))
            {
                ctrl.Open();
                EnsureSchema(ctrl);
                using (var cmd = ctrl.CreateCommand())
                {
                    // INSERT OR REPLACE replaces any row with the same Key, its primary key.
                    cmd.CommandText = "INSERT OR REPLACE INTO AppSettings(Key, Value) VALUES ($k, $v)";
                    cmd.Parameters.AddWithValue("$k", key);
                    // A null value is stored as empty, which GetAppSetting later reads back as the
                    // caller's default.
                    cmd.Parameters.AddWithValue("$v", value ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Lists only active companies, most recently accessed first. datetime('now') text sorts
        /// lexically in time order. SQLite ranks NULL below every value, so rows never accessed
        /// come last under DESC.
        /// </summary>
        public List<CompanyInfo> GetAllCompanies()
        {
            var list = new List<CompanyInfo>();
            using (var ctrl = new SQLiteConnection("Data Source=" + _controlDbPath + ";Version=3;"))
            {
                ctrl.Open();
                EnsureSchema(ctrl);
                using (var cmd = ctrl.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM Companies WHERE Active = 1 ORDER BY LastAccessedUtc DESC";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // A NULL LastAccessedUtc is read as DBNull, whose ToString is empty,
                            // so the property gets "" rather than null. Active is stored as the
                            // integer 1 or 0 and converts to true or false.
                            list.Add(new CompanyInfo
                            {
                                CompanyKey = r["CompanyKey"].ToString(),
                                Source = r["Source"].ToString(),
                                DisplayName = r["DisplayName"].ToString(),
                                CompanyFilePath = r["CompanyFilePath"].ToString(),
                                DbPath = r["DbPath"].ToString(),
                                Active = Convert.ToBoolean(r["Active"]),
                                CreatedAtUtc = r["CreatedAtUtc"].ToString(),
                                LastAccessedUtc = r["LastAccessedUtc"]?.ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }
    }
}
