/*
 * Creates, checks and migrates the SQLite schema behind the desktop app, and copies the database
 * file before risky changes. InitializeDatabaseWithFallback checks that the shared data folder is
 * writable, opens a DatabaseManager on TemplatesConfig.db and tests the connection.
 * CreateAllRequiredTables then runs the table builders in a fixed order, most of them using CREATE
 * TABLE IF NOT EXISTS so that repeated startups are harmless. Column additions probe for the
 * column first and call EnsureSafetyBackupBeforeSchemaUpdate, which copies the live file into a
 * backups folder at most once per path in a process. The fiscal and annex steps record their ids
 * in __FiscalMigrations and skip themselves once an id is recorded. Both backup methods share one
 * lock and prune old copies by creation time.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Data;
using System.Collections.Generic;
using System.Data.Common;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Static class whose only state is the three static fields below, shared by every caller in
    /// the process.
    /// </summary>
    public static class DatabaseInitializer
    {
        /// <summary>
        /// Serializes both backup methods and guards BackupsCreatedInSession, so two threads can't
        /// copy the same file at once or race on the set. The whole backup runs while the lock is
        /// held, including the integrity check and the pruning.
        /// </summary>
        private static readonly object BackupLock = new object();
        /// <summary>
        /// Paths that already got a safety backup in this process. Paths are compared as given,
        /// ignoring case, with no normalization. A path is added only after a successful copy, so a
        /// failed attempt is retried on the next schema change.
        /// </summary>
        private static readonly HashSet<string> BackupsCreatedInSession = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// How many safety-backup files per database name survive pruning. On-close backups use the
        /// caller's count instead, since they match a different file pattern.
        /// </summary>
        private const int BackupRetentionCount = 7;

        /// <summary>
        /// Copies the database into a backups folder beside it before a schema change. Returns
        /// without doing anything when the path is blank, when the file doesn't exist yet, or when
        /// this path was already backed up in this process. Unlike CreateOnCloseBackup, it logs and
        /// then rethrows any failure, so a caller that doesn't catch it stops before running its
        /// ALTER statements.
        /// </summary>
        public static void EnsureSafetyBackupBeforeSchemaUpdate(string dbPath, string reason)
        {
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                return;

            lock (BackupLock)
            {
                // Checked inside the lock so that two threads asking for the same path can't both
                // pass this test and create two copies.
                if (BackupsCreatedInSession.Contains(dbPath))
                    return;

                try
                {
                    // A read-only connection first runs integrity_check. A result other than ok is
                    // only logged and the backup still goes ahead, so a damaged file is copied as
                    // it is.
                    using (var verifyConn = new SQLiteConnection($"Data Source={dbPath};Version=3;Read Only=True;"))
                    {
                        verifyConn.Open();
                        using (var integrityCmd = verifyConn.CreateCommand())
                        {
                            integrityCmd.CommandText = "PRAGMA integrity_check;";
                            // ExecuteScalar returns the first column of the first row. A healthy
                            // database reports the single row ok, while a damaged one reports its
                            // first problem, and that text is what appears in the warning.
                            string integrity = Convert.ToString(integrityCmd.ExecuteScalar() ?? string.Empty);
                            if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                            {
                                FileLogger.Warning("Integridad SQLite no OK antes de backup (" + reason + "): " + integrity);
                            }
                        }
                    }

                    // GetDirectoryName returns null for a root path, so the application base
                    // folder is used instead. Backups always go into a backups subfolder;
                    // CreateDirectory makes it when missing and leaves it alone when present.
                    string directory = Path.GetDirectoryName(dbPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(dbPath);
                    string backupDirectory = Path.Combine(directory, "backups");
                    Directory.CreateDirectory(backupDirectory);

                    string safeReason = SanitizeFileName(reason);
                    // The name combines local time to the second with the cleaned reason. For
                    // example, TemplatesConfig.db with reason annex-h-v1 becomes
                    // TemplatesConfig_backup_{yyyyMMdd_HHmmss}_annex-h-v1.db. The _backup_ infix
                    // is what the pruning pattern below matches.
                    string backupFileName = $"{fileNameWithoutExtension}_backup_{DateTime.Now:yyyyMMdd_HHmmss}_{safeReason}.db";
                    string backupPath = Path.Combine(backupDirectory, backupFileName);

                    // Copies through SQLite's online backup API rather than as a plain file copy,
                    // so the result is a consistent snapshot of the source database. Opening the
                    // destination connection creates the backup file.
                    using (var sourceConn = new SQLiteConnection($"Data Source={dbPath};Version=3;Read Only=True;"))
                    using (var destinationConn = new SQLiteConnection($"Data Source={backupPath};Version=3;"))
                    {
                        sourceConn.Open();
                        destinationConn.Open();
                        // A page count of -1 copies every page in one step, with no progress
                        // callback and zero retry delay. Both sides use their main schema.
                        sourceConn.BackupDatabase(destinationConn, "main", "main", -1, null, 0);
                    }

                    // Pruning matches only this database's safety backups, so on-close copies and
                    // other databases' files in the same folder are left alone. It runs before the
                    // path is marked, so an exception while listing files also leaves the path
                    // unmarked.
                    CleanupOldBackups(backupDirectory, fileNameWithoutExtension + "_backup_*.db", BackupRetentionCount);

                    // Marked only after both the copy and the pruning have succeeded.
                    BackupsCreatedInSession.Add(dbPath);
                    FileLogger.Info("Backup de seguridad SQLite creado: " + backupPath + ". Motivo: " + reason);
                }
                catch (Exception ex)
                {
                    FileLogger.Error("No se pudo crear backup de seguridad SQLite para '" + dbPath + "'. Motivo: " + reason, ex);
                    // Rethrown so that the schema change that asked for the backup does not go
                    // ahead without one. Whether this stops startup depends on the caller's own
                    // catch.
                    throw;
                }
            }
        }

        /// <summary>
        /// Backup al cerrar la aplicación, conservando los respaldos más recientes
        /// según la retención indicada.
        /// </summary>
        public static string CreateOnCloseBackup(string dbPath, int retainCount)
        {
            // Uses the same blank-path and missing-file guard as the safety backup, but returns
            // null. Callers learn of success only through the returned path, since every failure
            // below is logged and turned into null.
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                return null;

            // The requested count goes through DatabaseBackupScheduler.NormalizeRetention first;
            // CleanupOldBackups also raises anything below 1 to 1.
            retainCount = DatabaseBackupScheduler.NormalizeRetention(retainCount);

            // Takes the shared lock but neither reads nor updates the session set, so every call
            // makes a new copy.
            lock (BackupLock)
            {
                try
                {
                    using (var verifyConn = new SQLiteConnection($"Data Source={dbPath};Version=3;Read Only=True;"))
                    {
                        verifyConn.Open();
                        using (var integrityCmd = verifyConn.CreateCommand())
                        {
                            integrityCmd.CommandText = "PRAGMA integrity_check;";
                            string integrity = Convert.ToString(integrityCmd.ExecuteScalar() ?? string.Empty);
                            if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                                FileLogger.Warning("Integridad SQLite no OK antes de backup al cierre: " + integrity);
                        }
                    }

                    string directory = Path.GetDirectoryName(dbPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(dbPath);
                    string backupDirectory = Path.Combine(directory, "backups");
                    Directory.CreateDirectory(backupDirectory);

                    // No reason suffix here: names look like
                    // TemplatesConfig_onclose_{yyyyMMdd_HHmmss}.db. The _onclose_ infix keeps
                    // these files in a retention pool separate from the _backup_ files.
                    string backupFileName = $"{fileNameWithoutExtension}_onclose_{DateTime.Now:yyyyMMdd_HHmmss}.db";
                    string backupPath = Path.Combine(backupDirectory, backupFileName);

                    using (var sourceConn = new SQLiteConnection($"Data Source={dbPath};Version=3;Read Only=True;"))
                    using (var destinationConn = new SQLiteConnection($"Data Source={backupPath};Version=3;"))
                    {
                        sourceConn.Open();
                        destinationConn.Open();
                        sourceConn.BackupDatabase(destinationConn, "main", "main", -1, null, 0);
                    }

                    // For example, with retainCount 3 and five on-close files, the three newest by
                    // creation time stay and the two oldest are deleted.
                    CleanupOldBackups(backupDirectory, fileNameWithoutExtension + "_onclose_*.db", retainCount);
                    return backupPath;
                }
                catch (Exception ex)
                {
                    FileLogger.Error($"No se pudo crear backup al cierre para '{dbPath}'", ex);
                    // The failure is logged and reported as null; nothing is thrown to the caller.
                    return null;
                }
            }
        }

        /// <summary>
        /// Keeps the newest retainCount files that match searchPattern in backupDirectory and
        /// deletes the rest. Returns without doing anything when the folder is gone or the pattern
        /// is blank.
        /// </summary>
        private static void CleanupOldBackups(string backupDirectory, string searchPattern, int retainCount)
        {
            if (!Directory.Exists(backupDirectory) || string.IsNullOrWhiteSpace(searchPattern))
                return;

            // A count of zero or less would delete every copy, including the one just made.
            // Clamping it to 1 keeps at least the newest file.
            if (retainCount < 1)
                retainCount = 1;

            var backups = new List<FileInfo>();
            foreach (var file in Directory.GetFiles(backupDirectory, searchPattern))
                backups.Add(new FileInfo(file));

            // Files are sorted newest first by creation time, so indexes from retainCount upward
            // are the oldest files. For example, ten matches with retainCount 7 keep indexes 0 to
            // 6 and delete 7, 8 and 9. Creation time, not the timestamp in the name, decides the
            // order.
            backups.Sort(delegate (FileInfo a, FileInfo b) { return b.CreationTimeUtc.CompareTo(a.CreationTimeUtc); });

            for (int i = retainCount; i < backups.Count; i++)
            {
                try
                {
                    // Each delete has its own try, so a locked or read-only file is logged and
                    // skipped. This doesn't stop the other deletes or fail the backup that
                    // triggered the pruning.
                    backups[i].Delete();
                }
                catch (Exception ex)
                {
                    FileLogger.Warning("No se pudo eliminar backup antiguo '" + backups[i].FullName + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns a backup reason into part of a file name. Blank or whitespace-only input becomes
        /// schema_update. Otherwise each character the platform forbids in file names becomes an
        /// underscore, so a/b becomes a_b. Length isn't limited, and dots and spaces are kept.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "schema_update";

            string sanitized = value;
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
                sanitized = sanitized.Replace(invalidChar, '_');

            return sanitized;
        }

        /// <summary>
        /// Builds the application's DatabaseManager on TemplatesConfig.db in the folder returned by
        /// CompanyKeyUtil.GetSharedDataPath. Only that one path is tried: write access, the
        /// directory, DatabaseManager setup and a connection test must all succeed, or an exception
        /// is thrown. Failures raised inside the try are wrapped again, so a permission failure
        /// surfaces as Error crítico inicializando base de datos: Sin permisos de escritura en: …
        /// with the original as InnerException. An exception from GetSharedDataPath escapes
        /// unwrapped, since that call runs before the try.
        /// </summary>
        public static DatabaseManager InitializeDatabaseWithFallback()
        {
            System.Diagnostics.Debug.WriteLine("=== INICIO InitializeDatabaseWithFallback ===");

            // Usar ruta directa en la carpeta de datos compartida
            string dbPath = Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "TemplatesConfig.db");

            System.Diagnostics.Debug.WriteLine($"Usando ruta directa: {dbPath}");

            try
            {
                // Verificar permisos
                var (hasWritePermission, errorMessage) = TestWritePermissions(dbPath);
                // TestWritePermissions also creates the folder when it is missing, so on the
                // normal path the existence check below only logs that the folder is already
                // there.
                if (!hasWritePermission)
                {
                    System.Diagnostics.Debug.WriteLine($"✗ Sin permisos de escritura en: {dbPath}");
                    System.Diagnostics.Debug.WriteLine($"  Razón: {errorMessage}");
                    throw new Exception($"Sin permisos de escritura en: {dbPath}. Razón: {errorMessage}");
                }

                System.Diagnostics.Debug.WriteLine($"✓ Permisos de escritura verificados en: {dbPath}");

                // Crear directorio si no existe
                string directory = Path.GetDirectoryName(dbPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    System.Diagnostics.Debug.WriteLine($"✓ Directorio creado: {directory}");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"✓ Directorio ya existe: {directory}");
                }

                // Inicializar DatabaseManager
                System.Diagnostics.Debug.WriteLine("Inicializando DatabaseManager...");
                var dbManager = new DatabaseManager(dbPath);
                // CreateAllRequiredTables is not called here. It is a separate step that requires
                // the returned manager's IsInitialized to be true.
                dbManager.InitializeDatabase();
                
                // Verificar que la inicialización fue exitosa
                System.Diagnostics.Debug.WriteLine("Probando conexión a la base de datos...");
                // A false result is turned into an exception, so callers never receive a manager
                // that failed its own connection test.
                bool connectionTest = dbManager.TestDatabaseConnection();
                if (connectionTest)
                {
                    System.Diagnostics.Debug.WriteLine($"✓ Base de datos inicializada exitosamente en: {dbPath}");
                    System.Diagnostics.Debug.WriteLine("=== FIN InitializeDatabaseWithFallback - EXITOSO ===");
                    return dbManager;
                }
                else
                {
                    throw new Exception("La base de datos no responde correctamente después de la inicialización");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"✗ Error inicializando BD en {dbPath}: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"  StackTrace: {ex.StackTrace}");
                // The inner message is repeated in the outer one, so callers that show only
                // Message still see the cause.
                throw new Exception($"Error crítico inicializando base de datos: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Lists candidate database locations in priority order: the shared data folder, roaming
        /// AppData, local AppData, a Data folder beside the executing assembly, then the temp
        /// folder. Each candidate is built in its own try, so one that throws is left out and the
        /// array may hold fewer than five entries. It only builds strings; nothing is created or
        /// tested.
        /// </summary>
        private static string[] GetPossibleDatabasePaths()
        {
            var paths = new System.Collections.Generic.List<string>();

            // Ruta principal - carpeta de datos compartida
            try
            {
                string primaryPath = Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "TemplatesConfig.db");
                paths.Add(primaryPath);
            }
            catch { }

            // Ruta alternativa 1: ApplicationData
            try
            {
                var altPath1 = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FENTAZO_Desktop", "TemplatesConfig.db");
                paths.Add(altPath1);
            }
            catch { }

            // Ruta alternativa 2: Local AppData + FENTAZO_Desktop
            try
            {
                var altPath2 = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FENTAZO_Desktop", "TemplatesConfig.db");
                paths.Add(altPath2);
            }
            catch { }

            // Ruta alternativa 3: Carpeta junto al ejecutable
            try
            {
                // Uses the folder of the executing assembly's file. If that lookup or the Combine
                // throws, only this candidate is dropped.
                var exePath =
                    Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var altPath3 = Path.Combine(exePath, "Data", "TemplatesConfig.db");
                paths.Add(altPath3);
            }
            catch { }

            // Ruta alternativa 4: Temp directory
            try
            {
                var altPath4 = Path.Combine(Path.GetTempPath(), "FENTAZO_Desktop", "TemplatesConfig.db");
                paths.Add(altPath4);
            }
            catch { }

            return paths.ToArray();
        }

        /// <summary>
        /// Returns true when a small file can be written and deleted in the folder of filePath,
        /// creating the folder first if needed. An exception at any step gives false, with no
        /// reason. TestWritePermissions makes the same check but also returns the reason.
        /// </summary>
        private static bool CanWriteToPath(string filePath)
        {
            try
            {
                string directory = Path.GetDirectoryName(filePath);

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Prueba de escritura
                var testFile = Path.Combine(directory, "test_write.tmp");
                // The probe file is test_write.tmp. A file of that name already in the folder is
                // overwritten and then removed.
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the same probe as CanWriteToPath but reports which step failed: creating the
        /// folder, writing or deleting the probe file, or anything else, such as a path that
        /// GetDirectoryName rejects. Each failure message carries the exception's Message. On
        /// success the folder exists afterwards as a side effect.
        /// </summary>
        private static (bool success, string message) TestWritePermissions(string filePath)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine($"  Probando permisos para: {filePath}");

                string directory = Path.GetDirectoryName(filePath);
                System.Diagnostics.Debug.WriteLine($"  Directorio: {directory}");

                // The folder is created here, not just checked, so a successful test leaves the
                // directory in place for the database file.
                if (!Directory.Exists(directory))
                {
                    System.Diagnostics.Debug.WriteLine($"  Directorio no existe, intentando crear...");
                    try
                    {
                        Directory.CreateDirectory(directory);
                        System.Diagnostics.Debug.WriteLine($"  ✓ Directorio creado exitosamente");
                    }
                    catch (Exception createEx)
                    {
                        return (false, $"No se pudo crear el directorio: {createEx.Message}");
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"  ✓ Directorio ya existe");
                }

                var testFile = Path.Combine(directory, "test_write.tmp");
                System.Diagnostics.Debug.WriteLine($"  Archivo de prueba: {testFile}");

                try
                {
                    File.WriteAllText(testFile, "test");
                    System.Diagnostics.Debug.WriteLine($"  ✓ Archivo de prueba creado");

                    // A delete failure lands in the same catch as a write failure, so both read
                    // Error escribiendo archivo de prueba, and the probe file may remain.
                    File.Delete(testFile);
                    System.Diagnostics.Debug.WriteLine($"  ✓ Archivo de prueba eliminado");

                    return (true, "Permisos de escritura verificados correctamente");
                }
                catch (Exception fileEx)
                {
                    return (false, $"Error escribiendo archivo de prueba: {fileEx.Message}");
                }
            }
            catch (Exception ex)
            {
                return (false, $"Error general verificando permisos: {ex.Message}");
            }
        }

        /// <summary>
        /// Grants the current Windows user full control on the database's folder, creating the
        /// folder if it is missing. SetAccessRule replaces any existing allow rule for that same
        /// user rather than adding a second one. Any failure, including running where Windows
        /// access-control APIs aren't available, is only written to debug output; nothing is thrown
        /// or returned.
        /// </summary>
        public static void SetDatabasePermissions(string dbPath)
        {
            try
            {
                string directory = Path.GetDirectoryName(dbPath);

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Configurar permisos del directorio
                var directoryInfo = new DirectoryInfo(directory);
                var directorySecurity = directoryInfo.GetAccessControl();

                var currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                // ContainerInherit together with ObjectInherit, with no propagation flags, applies
                // the rule to the folder itself, to its subfolders and to its files.
                var fileSystemRule = new System.Security.AccessControl.FileSystemAccessRule(
                    currentUser,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow);

                directorySecurity.SetAccessRule(fileSystemRule);
                directoryInfo.SetAccessControl(directorySecurity);

                System.Diagnostics.Debug.WriteLine($"Permisos configurados para: {directory}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error configurando permisos: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only when the file exists, opens, and contains both a Templates table and a
        /// SystemConfig table. It checks only that these tables are present: it doesn't run
        /// integrity_check or look at columns or rows. A missing file, a missing table or any
        /// exception gives false.
        /// </summary>
        public static bool VerifyDatabaseIntegrity(string dbPath)
        {
            try
            {
                if (!File.Exists(dbPath))
                    return false;

                using (var connection = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
                {
                    connection.Open();

                    // Verificar tablas principales
                    string[] requiredTables = { "Templates", "SystemConfig" };

                    foreach (string table in requiredTables)
                    {
                        // The table names come from the fixed array above. The name comparison
                        // against sqlite_master uses SQLite's default case-sensitive text
                        // comparison, so the stored name must match exactly.
                        using (var cmd = new SQLiteCommand(
                            $"SELECT name FROM sqlite_master WHERE type='table' AND name='{table}'",
                            connection))
                        {
                            var result = cmd.ExecuteScalar();
                            if (result == null)
                            {
                                System.Diagnostics.Debug.WriteLine($"Tabla faltante: {table}");
                                return false;
                            }
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error verificando integridad: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs integrity_check and, when the answer isn't exactly ok (case-sensitive here), runs
        /// VACUUM on the same connection. Returns true whenever no exception occurs, whether or not
        /// VACUUM ran, and doesn't repeat the check afterwards. So true means the steps completed,
        /// not that the file now passes the check. Any exception, such as VACUUM failing, gives
        /// false.
        /// </summary>
        public static bool RepairDatabase(string dbPath)
        {
            try
            {
                using (var connection = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
                {
                    connection.Open();

                    // Ejecutar verificación de integridad
                    using (var cmd = new SQLiteCommand("PRAGMA integrity_check", connection))
                    {
                        var result = cmd.ExecuteScalar().ToString();
                        if (result != "ok")
                        {
                            System.Diagnostics.Debug.WriteLine($"Integridad de BD: {result}");

                            // Intentar reparar con VACUUM
                            using (var vacuumCmd = new SQLiteCommand("VACUUM", connection))
                            {
                                // VACUUM rebuilds the whole database into a new copy of the file,
                                // so it needs free disk space roughly the size of the database.
                                vacuumCmd.ExecuteNonQuery();
                            }
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error reparando BD: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs every table builder on an already initialized manager and throws
        /// InvalidOperationException for a null or uninitialized one. The Templates, Accounts,
        /// AccountConfig606 and Formato606 builders each run a column migration right after their
        /// CREATE. The first builder failure stops the rest and is wrapped as Error creando tablas
        /// requeridas. The Templates, Accounts and AccountConfig606 migrations catch their own
        /// errors, so those never stop this sequence.
        /// </summary>
        public static void CreateAllRequiredTables(DatabaseManager dbManager)
        {
            if (dbManager == null || !dbManager.IsInitialized)
            {
                throw new InvalidOperationException("DatabaseManager no está inicializado");
            }

            System.Diagnostics.Debug.WriteLine("=== INICIO CreateAllRequiredTables ===");

            try
            {
                // Crear TODAS las tablas necesarias en orden correcto

                // 1. Tabla de Templates (usada por TemplateConfigService)
                CreateTemplatesTable(dbManager);

                // 2. Tabla de SystemConfig (usada por SystemConfigService)
                CreateSystemConfigTable(dbManager);

                // 3. Tabla de Accounts (usada por AccountService)
                CreateAccountsTable(dbManager);

                // 4. Tabla de AccountConfig606 (usada por AccountConfig606Service)
                CreateAccountConfig606Table(dbManager);

                // 5. Tabla de PaymentMethod mappings (CRÍTICO para Formato 607)
                CreatePaymentMethodMappingsTable(dbManager);

                // 6. Tabla de mapeo Payment Method -> Account606 (Formato 606)
                CreatePaymentMethod606AccountMappingsTable(dbManager);

                // 7. Tablas para impresión de cheques QuickBooks
                CreateCheckTemplatesTable(dbManager);
                // Each of the two check tables is created independently; neither references the
                // other.
                CreateCheckPrintHistoryTable(dbManager);

                // 8. Tabla de facturas del Formato 607
                CreateFormato607Tables(dbManager);
                // The 606 builder runs before CreateFiscalLedgerTables. On a database without
                // __FiscalMigrations, its column migration therefore can't record its id yet.
                CreateFormato606Tables(dbManager);
                CreateFormato608Table(dbManager);
                CreateFiscalLedgerTables(dbManager);
                // CreateA1BalanceTables calls CreateFiscalLedgerTables again itself. That second
                // run finds every table and the migration id already present and changes nothing.
                CreateA1BalanceTables(dbManager);

                System.Diagnostics.Debug.WriteLine("=== FIN CreateAllRequiredTables - EXITOSO ===");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"=== ERROR en CreateAllRequiredTables ===");
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");

                throw new Exception($"Error creando tablas requeridas: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates Templates if it is absent, then makes sure an existing Templates table has
        /// TipoComprobanteE. Errors from the CREATE are logged and rethrown; errors in the
        /// migration are swallowed inside it.
        /// </summary>
        private static void CreateTemplatesTable(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tabla Templates...");

                string createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS Templates (
                        ListID TEXT PRIMARY KEY,
                        Name TEXT NOT NULL,
                        Type TEXT,
                        ComprobanteType TEXT,
                        Description TEXT,
                        TipoComprobante607 TEXT,
                        TipoComprobanteE TEXT,
                        LastModified TEXT
                    )";

                dbManager.ExecuteNonQuery(createTableQuery);
                System.Diagnostics.Debug.WriteLine("Tabla Templates creada/verificada");
                
                // Migrar tabla existente para agregar la columna TipoComprobanteE si no existe
                MigrateTemplatesTableForTipoComprobanteE(dbManager);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tabla Templates: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Key-value table with one row per ConfigKey. It has no migration step, so its columns are
        /// exactly the ones in this CREATE text.
        /// </summary>
        private static void CreateSystemConfigTable(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tabla SystemConfig...");

                string createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS SystemConfig (
                        ConfigKey TEXT PRIMARY KEY,
                        ConfigValue TEXT,
                        LastModified TEXT
                    )";

                dbManager.ExecuteNonQuery(createTableQuery);
                System.Diagnostics.Debug.WriteLine("Tabla SystemConfig creada/verificada");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tabla SystemConfig: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Category and Retention are already in the CREATE statement, so on a new database the
        /// migration that follows finds both columns and does nothing. It only alters an existing
        /// Accounts table that lacks them.
        /// </summary>
        private static void CreateAccountsTable(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tabla Accounts...");

                string createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS Accounts (
                        ListID TEXT PRIMARY KEY,
                        Name TEXT NOT NULL,
                        AccountType TEXT,
                        Description TEXT,
                        IsActive INTEGER,
                        Balance REAL,
                        Currency TEXT,
                        Category TEXT,
                        Retention INTEGER,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";

                dbManager.ExecuteNonQuery(createTableQuery);
                System.Diagnostics.Debug.WriteLine("Tabla Accounts creada/verificada");
                
                // Agregar columnas Category y Retention si no existen
                MigrateAccountsTableForNewColumns(dbManager);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tabla Accounts: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// EsDescuento is already in the CREATE text, so the migration that follows does work only
        /// on an existing AccountConfig606 table that lacks the column.
        /// </summary>
        private static void CreateAccountConfig606Table(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tabla AccountConfig606...");

                string createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS AccountConfig606 (
                        ListID TEXT PRIMARY KEY,
                        FullName TEXT NOT NULL,
                        Name TEXT NOT NULL,
                        AccountType TEXT,
                        AccountNumber TEXT,
                        TipoBienesServiciosSeleccionado TEXT,
                        BienServicio TEXT,
                        Itbis INTEGER DEFAULT 0,
                        ItbisRetenido INTEGER DEFAULT 0,
                        ItbisLlevadoAlCosto INTEGER DEFAULT 0,
                        RetencionISR INTEGER DEFAULT 0,
                        TipoRetencion TEXT,
                        PropinaLegal INTEGER DEFAULT 0,
                        ISC INTEGER DEFAULT 0,
                        OtrosImpuestos INTEGER DEFAULT 0,
                        EsDescuento INTEGER DEFAULT 0,
                        LastModified TEXT,
                        CreatedDate TEXT
                    )";

                dbManager.ExecuteNonQuery(createTableQuery);
                MigrateAccountConfig606TableForDiscountFlag(dbManager);
                System.Diagnostics.Debug.WriteLine("Tabla AccountConfig606 creada/verificada");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tabla AccountConfig606: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Adds TipoComprobanteE to an existing Templates table that lacks it. Presence is tested
        /// by selecting the column, and any exception from that select counts as the column being
        /// missing, so any error in the query leads to the ALTER path. Errors from the backup, the
        /// ALTER or the UPDATE are only written to debug output, and startup continues without the
        /// column.
        /// </summary>
        private static void MigrateTemplatesTableForTipoComprobanteE(DatabaseManager dbManager)
        {
            try
            {
                // Verificar si la columna TipoComprobanteE existe
                bool hasTipoComprobanteE = false;
                try
                {
                    using (var result = dbManager.ExecuteQuery("SELECT TipoComprobanteE FROM Templates LIMIT 1"))
                    {
                        hasTipoComprobanteE = true;
                        System.Diagnostics.Debug.WriteLine("Columna TipoComprobanteE ya existe en Templates");
                    }
                }
                catch
                {
                    hasTipoComprobanteE = false;
                }

                if (!hasTipoComprobanteE)
                {
                    // The backup is requested only when the column is missing. If the backup
                    // fails, the exception reaches the outer catch and the ALTER is skipped.
                    EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "templates-add-TipoComprobanteE");
                    System.Diagnostics.Debug.WriteLine("Agregando columna TipoComprobanteE a la tabla Templates...");
                    dbManager.ExecuteNonQuery("ALTER TABLE Templates ADD COLUMN TipoComprobanteE TEXT");

                    // Inicializar con valores vacíos
                    dbManager.ExecuteNonQuery("UPDATE Templates SET TipoComprobanteE = '' WHERE TipoComprobanteE IS NULL");
                    System.Diagnostics.Debug.WriteLine("Migración completada: columna TipoComprobanteE agregada a Templates");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en migración de Templates: {ex.Message}");
                // No lanzar excepción - continuar con el proceso
            }
        }

        /// <summary>
        /// One row per payment method list id. The UNIQUE constraint rejects a second mapping for
        /// the same id. Formato607Category is required.
        /// </summary>
        private static void CreatePaymentMethodMappingsTable(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tabla PaymentMethodMappings...");

                string createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS PaymentMethodMappings (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        QBPaymentMethodListID TEXT NOT NULL UNIQUE,
                        QBPaymentMethodName TEXT NOT NULL,
                        Formato607Category TEXT NOT NULL,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";

                dbManager.ExecuteNonQuery(createTableQuery);
                System.Diagnostics.Debug.WriteLine("Tabla PaymentMethodMappings creada/verificada");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tabla PaymentMethodMappings: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Maps an account to a payment code and label. AccountListID is unique, so each account
        /// has at most one mapping; the extra index supports lookups by AccountType.
        /// </summary>
        private static void CreatePaymentMethod606AccountMappingsTable(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tabla PaymentMethod606AccountMappings...");

                string createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS PaymentMethod606AccountMappings (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        AccountListID TEXT NOT NULL UNIQUE,
                        AccountName TEXT NOT NULL,
                        AccountType TEXT,
                        DgiiPaymentCode TEXT NOT NULL,
                        DgiiPaymentLabel TEXT NOT NULL,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";

                dbManager.ExecuteNonQuery(createTableQuery);
                dbManager.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS IX_PaymentMethod606AccountMappings_AccountType ON PaymentMethod606AccountMappings(AccountType)");

                System.Diagnostics.Debug.WriteLine("Tabla PaymentMethod606AccountMappings creada/verificada");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tabla PaymentMethod606AccountMappings: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Keyed by TemplateId. The check layout is stored as text in TemplateJson, which is
        /// required, and the dates are free text.
        /// </summary>
        private static void CreateCheckTemplatesTable(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tabla CheckTemplates...");

                string createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS CheckTemplates (
                        TemplateId TEXT PRIMARY KEY,
                        BankName TEXT NOT NULL,
                        Description TEXT,
                        BackgroundImagePath TEXT,
                        TemplateJson TEXT NOT NULL,
                        CreatedAt TEXT,
                        ModifiedAt TEXT
                    )";

                dbManager.ExecuteNonQuery(createTableQuery);
                System.Diagnostics.Debug.WriteLine("Tabla CheckTemplates creada/verificada");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tabla CheckTemplates: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// One row per payment transaction id. PrintCount starts at 0, and LastPrintedAt is stored
        /// as text.
        /// </summary>
        private static void CreateCheckPrintHistoryTable(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tabla CheckPrintHistory...");

                string createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS CheckPrintHistory (
                        PaymentTxnID TEXT PRIMARY KEY,
                        PrintCount INTEGER NOT NULL DEFAULT 0,
                        LastPrintedAt TEXT
                    )";

                dbManager.ExecuteNonQuery(createTableQuery);
                System.Diagnostics.Debug.WriteLine("Tabla CheckPrintHistory creada/verificada");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tabla CheckPrintHistory: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Comprobantes anulados del Formato 608; FiscalPeriodLoader lee NCF, PeriodoMes y PeriodoAno.
        /// </summary>
        private static void CreateFormato608Table(DatabaseManager dbManager)
        {
            // Unlike the other builders, this one has no try and no debug log, so an error goes
            // straight to CreateAllRequiredTables. No index is created for this table.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS Formato608_Facturas (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    PeriodoMes INTEGER NOT NULL,
                    PeriodoAno INTEGER NOT NULL,
                    FechaGeneracion DATETIME NOT NULL,
                    TxnID TEXT,
                    TxnType TEXT,
                    NCF TEXT NOT NULL,
                    FechaComprobante TEXT NOT NULL,
                    Cliente TEXT,
                    TipoAnulacion TEXT,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )");
        }

        /// <summary>
        /// Uses the same probe-then-ALTER pattern as the Templates migration, first for Category
        /// and then for Retention. Each missing column requests a backup, but once the first backup
        /// succeeds, the session set turns the second request into a no-op. Retention is added with
        /// DEFAULT 0, so existing rows read 0; existing rows get NULL for Category. A failure in
        /// the Category step also skips the Retention step, since both share the outer catch.
        /// </summary>
        private static void MigrateAccountsTableForNewColumns(DatabaseManager dbManager)
        {
            try
            {
                // Verificar si la columna Category existe
                bool hasCategory = false;
                try
                {
                    using (var result = dbManager.ExecuteQuery("SELECT Category FROM Accounts LIMIT 1"))
                    {
                        hasCategory = true;
                        System.Diagnostics.Debug.WriteLine("Columna Category ya existe en Accounts");
                    }
                }
                catch
                {
                    hasCategory = false;
                }

                if (!hasCategory)
                {
                    EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "accounts-add-Category");
                    System.Diagnostics.Debug.WriteLine("Agregando columna Category a la tabla Accounts...");
                    dbManager.ExecuteNonQuery("ALTER TABLE Accounts ADD COLUMN Category TEXT");
                    System.Diagnostics.Debug.WriteLine("Columna Category agregada a Accounts");
                }

                // Verificar si la columna Retention existe
                bool hasRetention = false;
                try
                {
                    using (var result = dbManager.ExecuteQuery("SELECT Retention FROM Accounts LIMIT 1"))
                    {
                        hasRetention = true;
                        System.Diagnostics.Debug.WriteLine("Columna Retention ya existe en Accounts");
                    }
                }
                catch
                {
                    hasRetention = false;
                }

                if (!hasRetention)
                {
                    EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "accounts-add-Retention");
                    System.Diagnostics.Debug.WriteLine("Agregando columna Retention a la tabla Accounts...");
                    dbManager.ExecuteNonQuery("ALTER TABLE Accounts ADD COLUMN Retention INTEGER DEFAULT 0");
                    System.Diagnostics.Debug.WriteLine("Columna Retention agregada a Accounts");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en migración de Accounts: {ex.Message}");
                // No lanzar excepción - continuar con el proceso
            }
        }

        /// <summary>
        /// Adds EsDescuento as INTEGER NOT NULL DEFAULT 0. SQLite only allows adding a NOT NULL
        /// column when it has a non-null default, and existing rows receive 0. Afterwards an
        /// integrity_check only logs a warning when its answer isn't ok, and a failure of the check
        /// itself is logged and ignored. Any other error is swallowed, and the table stays without
        /// the column.
        /// </summary>
        private static void MigrateAccountConfig606TableForDiscountFlag(DatabaseManager dbManager)
        {
            try
            {
                bool hasEsDescuento = false;
                try
                {
                    using (var result = dbManager.ExecuteQuery("SELECT EsDescuento FROM AccountConfig606 LIMIT 1"))
                    {
                        hasEsDescuento = true;
                        System.Diagnostics.Debug.WriteLine("Columna EsDescuento ya existe en AccountConfig606");
                    }
                }
                catch
                {
                    hasEsDescuento = false;
                }

                if (!hasEsDescuento)
                {
                    EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "accountconfig606-add-EsDescuento");
                    System.Diagnostics.Debug.WriteLine("Agregando columna EsDescuento a AccountConfig606...");
                    dbManager.ExecuteNonQuery("ALTER TABLE AccountConfig606 ADD COLUMN EsDescuento INTEGER NOT NULL DEFAULT 0");
                    dbManager.ExecuteNonQuery("UPDATE AccountConfig606 SET EsDescuento = 0 WHERE EsDescuento IS NULL");

                    try
                    {
                        using (var integrityResult = dbManager.ExecuteQuery("PRAGMA integrity_check;"))
                        {
                            // Rows[0][0] is the first line of integrity_check output; ok means no
                            // problems were found.
                            if (integrityResult != null && integrityResult.Rows.Count > 0)
                            {
                                string integritySummary = Convert.ToString(integrityResult.Rows[0][0] ?? string.Empty);
                                if (!string.Equals(integritySummary, "ok", StringComparison.OrdinalIgnoreCase))
                                {
                                    FileLogger.Warning("Integridad SQLite no OK luego de migrar EsDescuento: " + integritySummary);
                                }
                            }
                        }
                    }
                    catch (Exception integrityEx)
                    {
                        FileLogger.Warning("No se pudo ejecutar PRAGMA integrity_check tras migración EsDescuento: " + integrityEx.Message);
                    }

                    System.Diagnostics.Debug.WriteLine("Migración completada: columna EsDescuento agregada a AccountConfig606");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error en migración de AccountConfig606 (EsDescuento): {ex.Message}");
                // No lanzar excepción - continuamos sin la flag
            }
        }

        /// <summary>
        /// Creates the five Formato 607 tables: invoice rows, three per-period summaries and a
        /// period control table, then their indexes. Formato607_Periodos allows one row per month
        /// and year through its UNIQUE pair. No column migrations run for these tables, so a column
        /// added to this CREATE text won't appear in a database where the table already exists.
        /// </summary>
        private static void CreateFormato607Tables(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tablas del Formato 607...");

                // 1. Tabla principal de facturas del Formato 607
                string createFormato607Facturas = @"
                    CREATE TABLE IF NOT EXISTS Formato607_Facturas (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        TxnID TEXT NOT NULL,
                        RefNumber TEXT,
                        TxnDate DATETIME NOT NULL,
                        CustomerFullName TEXT,
                        CustomerAccountNo TEXT,
                        CustomerListID TEXT,
                        Tipo INTEGER DEFAULT 0,
                        NCF TEXT,
                        ModifiedNCF TEXT,
                        TemplateName TEXT,
                        TemplateType TEXT,
                        TemplateMapping TEXT,
                        TemplateListID TEXT,
                        AmountDue REAL DEFAULT 0,
                        Subtotal REAL DEFAULT 0,
                        SalesTaxTotal REAL DEFAULT 0,
                        ExchangeRate REAL DEFAULT 1.0,
                        CurrencyCode TEXT,
                        AmountDueLocal REAL DEFAULT 0,
                        SubtotalLocal REAL DEFAULT 0,
                        SalesTaxTotalLocal REAL DEFAULT 0,
                        ITBISRetenidoTerceros REAL DEFAULT 0,
                        ITBISPercibido REAL DEFAULT 0,
                        RetencionTerceros REAL DEFAULT 0,
                        ISRPercibido REAL DEFAULT 0,
                        ImpuestoSelectivoConsumo REAL DEFAULT 0,
                        OtrosImpuestosTasas REAL DEFAULT 0,
                        MontoPropinaLegal REAL DEFAULT 0,
                        RetentionAmount REAL DEFAULT 0,
                        RetentionDate DATETIME,
                        PaymentMethod TEXT,
                        CashAmount REAL DEFAULT 0,
                        CheckTransferAmount REAL DEFAULT 0,
                        CardAmount REAL DEFAULT 0,
                        CreditSaleAmount REAL DEFAULT 0,
                        GiftVoucherAmount REAL DEFAULT 0,
                        BarterAmount REAL DEFAULT 0,
                        DocumentType TEXT,
                        IncomeAccount TEXT,
                        Category TEXT,
                        Status TEXT DEFAULT 'Pendiente',
                        TotalAmount REAL DEFAULT 0,
                        TotalDiscountApplied REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";

                dbManager.ExecuteNonQuery(createFormato607Facturas);
                System.Diagnostics.Debug.WriteLine("Tabla Formato607_Facturas creada/verificada");

                // 2. Tabla de resúmenes por tipo de comprobante
                string createFormato607ResumenTipoComprobante = @"
                    CREATE TABLE IF NOT EXISTS Formato607_ResumenTipoComprobante (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        Tipo TEXT NOT NULL,
                        Descripcion TEXT NOT NULL,
                        Cantidad INTEGER DEFAULT 0,
                        MontoTotal REAL DEFAULT 0,
                        MontoLocal REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";

                dbManager.ExecuteNonQuery(createFormato607ResumenTipoComprobante);
                System.Diagnostics.Debug.WriteLine("Tabla Formato607_ResumenTipoComprobante creada/verificada");

                // 3. Tabla de resúmenes por tipo de pago
                string createFormato607ResumenTipoPago = @"
                    CREATE TABLE IF NOT EXISTS Formato607_ResumenTipoPago (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        MetodoPago TEXT NOT NULL,
                        Cantidad INTEGER DEFAULT 0,
                        MontoTotal REAL DEFAULT 0,
                        MontoLocal REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";

                dbManager.ExecuteNonQuery(createFormato607ResumenTipoPago);
                System.Diagnostics.Debug.WriteLine("Tabla Formato607_ResumenTipoPago creada/verificada");

                // 4. Tabla de resúmenes por tipo de ingreso
                string createFormato607ResumenTipoIngreso = @"
                    CREATE TABLE IF NOT EXISTS Formato607_ResumenTipoIngreso (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        TipoIngreso TEXT NOT NULL,
                        Cantidad INTEGER DEFAULT 0,
                        MontoTotal REAL DEFAULT 0,
                        MontoLocal REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";

                dbManager.ExecuteNonQuery(createFormato607ResumenTipoIngreso);
                System.Diagnostics.Debug.WriteLine("Tabla Formato607_ResumenTipoIngreso creada/verificada");

                // 5. Tabla de control de períodos generados
                string createFormato607Periodos = @"
                    CREATE TABLE IF NOT EXISTS Formato607_Periodos (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        TotalDocumentos INTEGER DEFAULT 0,
                        TotalVentasUSD REAL DEFAULT 0,
                        TotalVentasLocal REAL DEFAULT 0,
                        TotalImpuestosUSD REAL DEFAULT 0,
                        TotalImpuestosLocal REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        UNIQUE(PeriodoMes, PeriodoAno)
                    )";

                dbManager.ExecuteNonQuery(createFormato607Periodos);
                System.Diagnostics.Debug.WriteLine("Tabla Formato607_Periodos creada/verificada");

                // Crear índices para mejorar el rendimiento
                CreateFormato607Indexes(dbManager);

                System.Diagnostics.Debug.WriteLine("Tablas del Formato 607 creadas/verificadas exitosamente");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tablas del Formato 607: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Creates nine indexes: five on the invoice table, three on the summaries and one on the
        /// periods table. Every statement uses IF NOT EXISTS, so reruns are harmless. The first
        /// failing statement stops the rest and is rethrown.
        /// </summary>
        private static void CreateFormato607Indexes(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando índices del Formato 607...");

                // Índices para Formato607_Facturas
                string[] facturasIndices = {
                    "CREATE INDEX IF NOT EXISTS IX_Formato607_Facturas_Periodo ON Formato607_Facturas(PeriodoMes, PeriodoAno)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato607_Facturas_TxnID ON Formato607_Facturas(TxnID)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato607_Facturas_Customer ON Formato607_Facturas(CustomerAccountNo)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato607_Facturas_Fecha ON Formato607_Facturas(TxnDate)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato607_Facturas_Tipo ON Formato607_Facturas(Tipo)"
                };

                foreach (var index in facturasIndices)
                {
                    dbManager.ExecuteNonQuery(index);
                }

                // Índices para las tablas de resumen
                string[] resumenIndices = {
                    "CREATE INDEX IF NOT EXISTS IX_Formato607_ResumenTipoComprobante_Periodo ON Formato607_ResumenTipoComprobante(PeriodoMes, PeriodoAno)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato607_ResumenTipoPago_Periodo ON Formato607_ResumenTipoPago(PeriodoMes, PeriodoAno)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato607_ResumenTipoIngreso_Periodo ON Formato607_ResumenTipoIngreso(PeriodoMes, PeriodoAno)"
                };

                foreach (var index in resumenIndices)
                {
                    dbManager.ExecuteNonQuery(index);
                }

                // Índice para la tabla de períodos
                dbManager.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS IX_Formato607_Periodos_Periodo ON Formato607_Periodos(PeriodoMes, PeriodoAno)");

                System.Diagnostics.Debug.WriteLine("Índices del Formato 607 creados exitosamente");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando índices del Formato 607: {ex.Message}");
                throw;
            }
        }

        private static void MigrateFormato606IsrAdditionalColumn(DatabaseManager dbManager)
        {
            try
            {
                bool hasColumn = false;

                using (var pragma = dbManager.ExecuteQuery("PRAGMA table_info(Formato606_Facturas)"))
                {
                    foreach (DataRow row in pragma.Rows)
                    {
                        // table_info returns one row per column, with the column's name in the
                        // name field. The comparison ignores case, as SQLite itself does for
                        // column names.
                        string columnName = Convert.ToString(row["name"]);
                        if (string.Equals(columnName, "ISRRetentionAdditionalAmount", StringComparison.OrdinalIgnoreCase))
                        {
                            hasColumn = true;
                            break;
                        }
                    }
                }

                if (!hasColumn)
                {
                    EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "formato606-isr-additional-v1");
                    dbManager.ExecuteNonQuery("ALTER TABLE Formato606_Facturas ADD COLUMN ISRRetentionAdditionalAmount REAL DEFAULT 0");
                    FileLogger.Info("Migración formato606-isr-additional-v1: columna ISRRetentionAdditionalAmount agregada a Formato606_Facturas");
                }

                // The migration id is recorded only if __FiscalMigrations already exists. Where
                // CreateFiscalLedgerTables hasn't run yet, nothing is recorded, and the column
                // check alone keeps later runs from adding the column twice. INSERT OR IGNORE
                // makes recording the same id again harmless.
                if (dbManager.TableExists("__FiscalMigrations"))
                {
                    dbManager.ExecuteNonQuery(
                        "INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)",
                        "formato606-isr-additional-v1",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error en migración formato606-isr-additional-v1", ex);
                throw;
            }
        }

        /// <summary>
        /// Creates the invoice table and runs its column migration, then creates the
        /// goods-and-services catalog with its seed rows, four summary tables, the period table and
        /// the indexes. Any failure is logged and rethrown.
        /// </summary>
        private static void CreateFormato606Tables(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando/verificando tablas del Formato 606...");

                string createFormato606Facturas = @"
                    CREATE TABLE IF NOT EXISTS Formato606_Facturas (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        TxnID TEXT NOT NULL,
                        RefNumber TEXT,
                        TxnDate DATETIME NOT NULL,
                        DocumentType TEXT,
                        VendorFullName TEXT,
                        VendorListID TEXT,
                        VendorTaxID TEXT,
                        VendorTaxIDType TEXT,
                        NCF TEXT,
                        ModifiedNCF TEXT,
                        DocumentDate DATETIME,
                        PaymentDate DATETIME,
                        GoodsAndServicesType TEXT,
                        PurchaseType TEXT,
                        TipoBienesServicios TEXT,
                        BienServicio TEXT,
                        ServicesAmount REAL DEFAULT 0,
                        GoodsAmount REAL DEFAULT 0,
                        TotalInvoicedAmount REAL DEFAULT 0,
                        ITBISInvoiced REAL DEFAULT 0,
                        ITBISRetained REAL DEFAULT 0,
                        ITBISProportional REAL DEFAULT 0,
                        ITBISCost REAL DEFAULT 0,
                        ITBISAdvance REAL DEFAULT 0,
                        ITBISReceived REAL DEFAULT 0,
                        ISRRetentionType TEXT,
                        ISRRetentionAmount REAL DEFAULT 0,
                        ISRRetentionAdditionalAmount REAL DEFAULT 0,
                        LegalTipAmount REAL DEFAULT 0,
                        ISCAmount REAL DEFAULT 0,
                        OtrosImpuestosAmount REAL DEFAULT 0,
                        PaymentMethod TEXT,
                        TermsRef TEXT,
                        ExchangeRate REAL DEFAULT 1.0,
                        Status TEXT DEFAULT 'Pendiente',
                        Account TEXT,
                        ExpenseAccount TEXT,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";
                dbManager.ExecuteNonQuery(createFormato606Facturas);
                System.Diagnostics.Debug.WriteLine("Tabla Formato606_Facturas creada/verificada");
                // Runs right after the CREATE. On a fresh table the column already exists from the
                // CREATE text, so the migration only records its id. On an existing table without
                // the column, it adds the column.
                MigrateFormato606IsrAdditionalColumn(dbManager);

                string createFormato606Catalogo = @"
                    CREATE TABLE IF NOT EXISTS Formato606_TipoBienesServiciosCatalog (
                        Codigo TEXT PRIMARY KEY,
                        Descripcion TEXT NOT NULL,
                        Orden INTEGER NOT NULL,
                        Activo INTEGER NOT NULL DEFAULT 1,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        UpdatedAt DATETIME
                    )";
                dbManager.ExecuteNonQuery(createFormato606Catalogo);
                // Seeding runs on every call, and the upsert makes that repeatable.
                SeedFormato606TipoBienesServiciosCatalog(dbManager);
                System.Diagnostics.Debug.WriteLine("Tabla Formato606_TipoBienesServiciosCatalog creada/verificada");

                string createFormato606ResumenTipoComprobante = @"
                    CREATE TABLE IF NOT EXISTS Formato606_ResumenTipoComprobante (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        TipoComprobante TEXT NOT NULL,
                        Descripcion TEXT NOT NULL,
                        Cantidad INTEGER DEFAULT 0,
                        MontoTotal REAL DEFAULT 0,
                        MontoLocal REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";
                dbManager.ExecuteNonQuery(createFormato606ResumenTipoComprobante);
                System.Diagnostics.Debug.WriteLine("Tabla Formato606_ResumenTipoComprobante creada/verificada");

                string createFormato606ResumenTipoBienesServicios = @"
                    CREATE TABLE IF NOT EXISTS Formato606_ResumenTipoBienesServicios (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        TipoBienesServicios TEXT NOT NULL,
                        Descripcion TEXT NOT NULL,
                        CantidadBienes INTEGER DEFAULT 0,
                        MontoBienes REAL DEFAULT 0,
                        CantidadServicios INTEGER DEFAULT 0,
                        MontoServicios REAL DEFAULT 0,
                        TotalFacturado REAL DEFAULT 0,
                        TotalITBIS REAL DEFAULT 0,
                        TotalITBISRetenido REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";
                dbManager.ExecuteNonQuery(createFormato606ResumenTipoBienesServicios);
                System.Diagnostics.Debug.WriteLine("Tabla Formato606_ResumenTipoBienesServicios creada/verificada");

                string createFormato606ResumenTipoRetencion = @"
                    CREATE TABLE IF NOT EXISTS Formato606_ResumenTipoRetencion (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        TipoRetencion TEXT NOT NULL,
                        Descripcion TEXT NOT NULL,
                        Cantidad INTEGER DEFAULT 0,
                        MontoRetenido REAL DEFAULT 0,
                        MontoBase REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";
                dbManager.ExecuteNonQuery(createFormato606ResumenTipoRetencion);
                System.Diagnostics.Debug.WriteLine("Tabla Formato606_ResumenTipoRetencion creada/verificada");

                string createFormato606ResumenTipoPago = @"
                    CREATE TABLE IF NOT EXISTS Formato606_ResumenTipoPago (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        MetodoPago TEXT NOT NULL,
                        Cantidad INTEGER DEFAULT 0,
                        MontoTotal REAL DEFAULT 0,
                        MontoLocal REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                    )";
                dbManager.ExecuteNonQuery(createFormato606ResumenTipoPago);
                System.Diagnostics.Debug.WriteLine("Tabla Formato606_ResumenTipoPago creada/verificada");

                string createFormato606Periodos = @"
                    CREATE TABLE IF NOT EXISTS Formato606_Periodos (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        PeriodoMes INTEGER NOT NULL,
                        PeriodoAno INTEGER NOT NULL,
                        FechaGeneracion DATETIME NOT NULL,
                        TotalDocumentos INTEGER DEFAULT 0,
                        TotalBienes REAL DEFAULT 0,
                        TotalServicios REAL DEFAULT 0,
                        TotalFacturado REAL DEFAULT 0,
                        TotalITBIS REAL DEFAULT 0,
                        TotalITBISRetenido REAL DEFAULT 0,
                        TotalRetenciones REAL DEFAULT 0,
                        CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                        UNIQUE(PeriodoMes, PeriodoAno)
                    )";
                dbManager.ExecuteNonQuery(createFormato606Periodos);
                System.Diagnostics.Debug.WriteLine("Tabla Formato606_Periodos creada/verificada");

                CreateFormato606Indexes(dbManager);
                System.Diagnostics.Debug.WriteLine("Tablas del Formato 606 creadas/verificadas exitosamente");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando tablas del Formato 606: {ex.Message}");
                throw;
            }
        }

        private static void SeedFormato606TipoBienesServiciosCatalog(DatabaseManager dbManager)
        {
            var catalogRows = new[]
            {
                ("01", "Gastos de personal", 1),
                ("02", "Gastos por trabajos, suministros y servicios", 2),
                ("03", "Arrendamientos", 3),
                ("04", "Gastos de activos fijos", 4),
                ("05", "Gastos de representación", 5),
                ("06", "Otras deducciones admitidas", 6),
                ("07", "Gastos financieros", 7),
                ("08", "Gastos extraordinarios", 8),
                ("09", "Compras y gastos que forman parte del costo de venta", 9),
                ("10", "Adquisiciones de activos", 10),
                ("11", "Gastos de seguros", 11)
            };

            foreach (var row in catalogRows)
            {
                dbManager.ExecuteNonQuery(@"
                INSERT INTO Formato606_TipoBienesServiciosCatalog (Codigo, Descripcion, Orden, Activo)
                VALUES (@0, @1, @2, 1)
                ON CONFLICT(Codigo) DO UPDATE SET
                    Descripcion = excluded.Descripcion,
                    Orden = excluded.Orden,
                    UpdatedAt = CURRENT_TIMESTAMP", row.Item1, row.Item2, row.Item3);
            }
        }

        /// <summary>
        /// Creates eleven indexes, including one on the catalog's Activo and Orden columns that
        /// covers filtering by Activo with ordering by Orden. Any failure is logged and rethrown.
        /// </summary>
        private static void CreateFormato606Indexes(DatabaseManager dbManager)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("Creando índices del Formato 606...");
                string[] facturasIndices = {
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_Facturas_Periodo ON Formato606_Facturas(PeriodoMes, PeriodoAno)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_Facturas_TxnID ON Formato606_Facturas(TxnID)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_Facturas_Vendor ON Formato606_Facturas(VendorTaxID)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_Facturas_Fecha ON Formato606_Facturas(TxnDate)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_Facturas_TipoBienes ON Formato606_Facturas(TipoBienesServicios)"
                };
                foreach (var index in facturasIndices)
                {
                    dbManager.ExecuteNonQuery(index);
                }

                string[] resumenIndices = {
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_CatalogoTipoBienes_ActivoOrden ON Formato606_TipoBienesServiciosCatalog(Activo, Orden)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_ResumenTipoComprobante_Periodo ON Formato606_ResumenTipoComprobante(PeriodoMes, PeriodoAno)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_ResumenTipoBienesServicios_Periodo ON Formato606_ResumenTipoBienesServicios(PeriodoMes, PeriodoAno)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_ResumenTipoRetencion_Periodo ON Formato606_ResumenTipoRetencion(PeriodoMes, PeriodoAno)",
                    "CREATE INDEX IF NOT EXISTS IX_Formato606_ResumenTipoPago_Periodo ON Formato606_ResumenTipoPago(PeriodoMes, PeriodoAno)"
                };
                foreach (var index in resumenIndices)
                {
                    dbManager.ExecuteNonQuery(index);
                }

                dbManager.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS IX_Formato606_Periodos_Periodo ON Formato606_Periodos(PeriodoMes, PeriodoAno)");
                System.Diagnostics.Debug.WriteLine("Índices del Formato 606 creados exitosamente");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creando índices del Formato 606: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Creates the general fiscal ledger tables and the __FiscalMigrations table that the annex
        /// steps read. It requests a safety backup before anything else, so an existing file gets
        /// one on the first call in a session even when every table is already present. Every
        /// statement is CREATE IF NOT EXISTS or INSERT OR IGNORE, so a second call changes nothing.
        /// There is no try here; errors propagate to the caller.
        /// </summary>
        public static void CreateFiscalLedgerTables(DatabaseManager dbManager)
        {
            EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "fiscal-ledger-v1");

            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS __FiscalMigrations (
                    Id TEXT PRIMARY KEY,
                    AppliedAt TEXT NOT NULL
                )");

            // CompanyKey defaults to an empty string. The UNIQUE key allows one row per company,
            // month, year, source transaction and Direction, so the same transaction can appear
            // once for each direction in a period.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS FiscalTransactions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    PeriodoMes INTEGER NOT NULL,
                    PeriodoAno INTEGER NOT NULL,
                    SourceTxnId TEXT NOT NULL,
                    Direction TEXT NOT NULL,
                    DocumentKind TEXT NOT NULL,
                    TxnDate TEXT,
                    Ncf TEXT,
                    NcfPrefix TEXT,
                    CounterpartyTaxId TEXT,
                    CounterpartyName TEXT,
                    IncomeCategory TEXT,
                    PaymentMethod TEXT,
                    Subtotal REAL NOT NULL DEFAULT 0,
                    Itbis REAL NOT NULL DEFAULT 0,
                    TotalAmount REAL NOT NULL DEFAULT 0,
                    ItbisWithheld REAL NOT NULL DEFAULT 0,
                    ItbisPerceived REAL NOT NULL DEFAULT 0,
                    IsrWithheld REAL NOT NULL DEFAULT 0,
                    IsrPerceived REAL NOT NULL DEFAULT 0,
                    Isc REAL NOT NULL DEFAULT 0,
                    OtherTaxes REAL NOT NULL DEFAULT 0,
                    LegalTip REAL NOT NULL DEFAULT 0,
                    GoodsAmount REAL NOT NULL DEFAULT 0,
                    ServicesAmount REAL NOT NULL DEFAULT 0,
                    ItbisCost REAL NOT NULL DEFAULT 0,
                    ItbisProportional REAL NOT NULL DEFAULT 0,
                    ItbisAdvance REAL NOT NULL DEFAULT 0,
                    IsrRetentionType TEXT,
                    IsVoided INTEGER NOT NULL DEFAULT 0,
                    Status TEXT,
                    AccountFullName TEXT,
                    Warnings TEXT,
                    CreatedAt TEXT DEFAULT CURRENT_TIMESTAMP,
                    UNIQUE(CompanyKey, PeriodoMes, PeriodoAno, SourceTxnId, Direction)
                )");
            // The index columns run company, year, month, which matches lookups of one company's
            // periods.
            dbManager.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS IX_FiscalTransactions_Period ON FiscalTransactions(CompanyKey, PeriodoAno, PeriodoMes)");

            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS FiscalAdjustments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FormCode TEXT NOT NULL,
                    PeriodoMes INTEGER NOT NULL,
                    PeriodoAno INTEGER NOT NULL,
                    BoxCode TEXT NOT NULL,
                    Amount REAL NOT NULL DEFAULT 0,
                    Reason TEXT NOT NULL,
                    CreatedAt TEXT DEFAULT CURRENT_TIMESTAMP
                )");

            // Allows at most one mapping per company, account and form code. Rate may be NULL.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS FiscalAccountMappings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    AccountListId TEXT NOT NULL,
                    AccountFullName TEXT,
                    FormCode TEXT NOT NULL,
                    TargetCode TEXT NOT NULL,
                    Rate REAL,
                    UNIQUE(CompanyKey, AccountListId, FormCode)
                )");

            // Rows here with AnnexCode H1 or H2 are the source that AddAnnexHTables copies into
            // FiscalAnnexHEntries.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS FiscalBeneficialOwners (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    PeriodoAno INTEGER NOT NULL,
                    AnnexCode TEXT NOT NULL,
                    FullName TEXT NOT NULL,
                    DocumentId TEXT NOT NULL,
                    Participation REAL NOT NULL DEFAULT 0
                )");

            // Each time a form is regenerated for a period it gets a new Revision. The UNIQUE key
            // rejects two runs with the same company, form, month, year and revision.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS DeclarationRuns (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FormCode TEXT NOT NULL,
                    PeriodoMes INTEGER NOT NULL,
                    PeriodoAno INTEGER NOT NULL,
                    RuleSetVersion TEXT NOT NULL,
                    Revision INTEGER NOT NULL,
                    Status TEXT NOT NULL,
                    GeneratedAt TEXT NOT NULL,
                    GeneratedBy TEXT,
                    CanExport INTEGER NOT NULL DEFAULT 0,
                    PayloadJson TEXT NOT NULL,
                    UNIQUE(CompanyKey, FormCode, PeriodoMes, PeriodoAno, Revision)
                )");

            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS DeclarationLines (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    RunId INTEGER NOT NULL,
                    FormCode TEXT NOT NULL,
                    BoxCode TEXT NOT NULL,
                    Section TEXT,
                    Name TEXT,
                    Formula TEXT,
                    AutomaticAmount REAL NOT NULL DEFAULT 0,
                    AdjustmentAmount REAL NOT NULL DEFAULT 0,
                    Count INTEGER,
                    LineStatus TEXT,
                    SourceTxnIds TEXT,
                    Notes TEXT
                )");
            // DeclarationLines.RunId holds a DeclarationRuns Id by value; no foreign key is
            // declared. This index serves lookups by run, form and box.
            dbManager.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS IX_DeclarationLines_Run ON DeclarationLines(RunId, FormCode, BoxCode)");

            // Recorded last, after every CREATE has succeeded. An id that is already present keeps
            // its first AppliedAt.
            dbManager.ExecuteNonQuery(
                "INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)",
                "fiscal-ledger-v1",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Brings the annex tables to their current shape in a fixed order. Each step checks its
        /// own id in __FiscalMigrations and returns early once the id is recorded, so a database
        /// that is already up to date only runs the lookups. The order matters because
        /// AddAnnexFormCode rebuilds and alters tables that CreateA1BalanceTablesV1 creates.
        /// </summary>
        public static void CreateA1BalanceTables(DatabaseManager dbManager)
        {
            CreateFiscalLedgerTables(dbManager);

            // Crear el esquema v1 antes de la migración que agrega FormCode.
            var v1 = dbManager.ExecuteQuery(
                "SELECT Id FROM __FiscalMigrations WHERE Id = @0",
                "a1-balance-v1");
            // A fresh database gets the v1 tables here, and the next call immediately rebuilds
            // them with FormCode. New and upgraded databases therefore end up with the same
            // schema.
            if (v1.Rows.Count == 0)
                CreateA1BalanceTablesV1(dbManager, "a1-balance-v1");

            AddAnnexFormCode(dbManager);               // v2: columna FormCode
            AddAnnexWorksheetTables(dbManager);        // Hoja de trabajo
            AddAnnexHTables(dbManager);                // Anexo H: FiscalAnnexHEntries
        }

        /// <summary>
        /// Creates the per-fiscal-year worksheet value and item tables once, recorded as
        /// annex-worksheet-v1. Amounts are stored as TEXT, not REAL. FiscalWorksheetValues allows
        /// one ValueKey per company and year, while items have no such limit. The id is recorded
        /// outside any transaction, after both CREATE statements.
        /// </summary>
        private static void AddAnnexWorksheetTables(DatabaseManager dbManager)
        {
            var done = dbManager.ExecuteQuery(
                "SELECT Id FROM __FiscalMigrations WHERE Id = @0",
                "annex-worksheet-v1");
            if (done.Rows.Count > 0) return;

            // The backup is requested only when this migration will actually run.
            EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "annex-worksheet-v1");

            // Hoja de trabajo: valores y partidas capturados manualmente por año fiscal.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS FiscalWorksheetValues (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FiscalYear INTEGER NOT NULL,
                    ValueKey TEXT NOT NULL,
                    Amount TEXT,
                    TextValue TEXT,
                    UpdatedBy TEXT,
                    UpdatedAt TEXT NOT NULL,
                    UNIQUE(CompanyKey, FiscalYear, ValueKey)
                )");
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS FiscalWorksheetItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FiscalYear INTEGER NOT NULL,
                    Section TEXT NOT NULL,
                    Description TEXT,
                    AssetDate TEXT,
                    Value TEXT NOT NULL,
                    Base TEXT NOT NULL,
                    Note TEXT,
                    CreatedBy TEXT,
                    CreatedAt TEXT NOT NULL
                )");

            dbManager.ExecuteNonQuery(
                "INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)",
                "annex-worksheet-v1",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Creates the v1 annex tables and records migrationId. Amounts, totals and the tolerance
        /// are TEXT columns; for example, Tolerance defaults to the string 0.01, so these values
        /// are kept as text rather than as floating-point numbers. Every CREATE is IF NOT EXISTS,
        /// so a run that stopped partway is completed later instead of failing.
        /// </summary>
        private static void CreateA1BalanceTablesV1(DatabaseManager dbManager, string migrationId)
        {
            EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), migrationId);

            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS A1ConfigVersions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FiscalYear INTEGER NOT NULL,
                    VersionNo INTEGER NOT NULL,
                    CatalogVersion TEXT NOT NULL,
                    Status TEXT NOT NULL,
                    PeriodStart TEXT NOT NULL,
                    ClosingDate TEXT NOT NULL,
                    Tolerance TEXT NOT NULL DEFAULT '0.01',
                    CopiedFromId INTEGER,
                    CreatedAt TEXT NOT NULL,
                    CreatedBy TEXT,
                    LockedAt TEXT,
                    LockedBy TEXT,
                    UNIQUE(CompanyKey, FiscalYear, VersionNo)
                )");

            // One mapping per configuration version, account and box. The index covers lookups by
            // version and account.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS A1AccountMappings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ConfigVersionId INTEGER NOT NULL,
                    AccountListId TEXT NOT NULL,
                    AccountFullName TEXT,
                    AccountType TEXT,
                    BoxCode TEXT NOT NULL,
                    Mode TEXT NOT NULL,
                    Value TEXT NOT NULL DEFAULT '0',
                    Note TEXT,
                    ConfirmedBy TEXT,
                    ConfirmedAt TEXT,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    UNIQUE(ConfigVersionId, AccountListId, BoxCode)
                )");
            dbManager.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS IX_A1AccountMappings_Version ON A1AccountMappings(ConfigVersionId, AccountListId)");

            // Uid is unique across all snapshots, whatever the company. The index serves lookups
            // by company, year and closing date.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS A1BalanceSnapshots (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Uid TEXT NOT NULL UNIQUE,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FiscalYear INTEGER NOT NULL,
                    PeriodStart TEXT NOT NULL,
                    ClosingDate TEXT NOT NULL,
                    ImportedAt TEXT NOT NULL,
                    ImportedBy TEXT,
                    SourceDescription TEXT,
                    QbCompanyFile TEXT,
                    TbDebitTotal TEXT NOT NULL,
                    TbCreditTotal TEXT NOT NULL,
                    PnlNetIncome TEXT,
                    ImportErrors TEXT
                )");
            dbManager.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS IX_A1BalanceSnapshots_Year ON A1BalanceSnapshots(CompanyKey, FiscalYear, ClosingDate)");

            // One row per account within a snapshot. Debit and Credit are stored as text.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS A1SnapshotAccounts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    SnapshotId INTEGER NOT NULL,
                    ListId TEXT NOT NULL,
                    FullName TEXT NOT NULL,
                    AccountNumber TEXT,
                    AccountType TEXT,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    Currency TEXT,
                    Debit TEXT NOT NULL,
                    Credit TEXT NOT NULL,
                    FoundInTrialBalance INTEGER NOT NULL DEFAULT 0,
                    UNIQUE(SnapshotId, ListId)
                )");

            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS A1AuxiliaryEntries (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FiscalYear INTEGER NOT NULL,
                    SourceType TEXT NOT NULL,
                    BoxCode TEXT NOT NULL,
                    Amount TEXT NOT NULL,
                    AsOfDate TEXT NOT NULL,
                    Document TEXT,
                    Reference TEXT,
                    CreatedBy TEXT,
                    CreatedAt TEXT NOT NULL
                )");

            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS A1PresentationAdjustments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FiscalYear INTEGER NOT NULL,
                    Reason TEXT NOT NULL,
                    SupportDocument TEXT NOT NULL,
                    CreatedBy TEXT,
                    CreatedAt TEXT NOT NULL,
                    IsVoided INTEGER NOT NULL DEFAULT 0,
                    VoidedBy TEXT,
                    VoidedAt TEXT,
                    VoidReason TEXT
                )");
            // AdjustmentId holds an A1PresentationAdjustments Id by value. The headers carry
            // IsVoided and the voiding fields; the lines have no status of their own.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS A1PresentationAdjustmentLines (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AdjustmentId INTEGER NOT NULL,
                    BoxCode TEXT NOT NULL,
                    AccountListId TEXT,
                    Amount TEXT NOT NULL
                )");

            // UNIQUE(CompanyKey, FiscalYear, Revision) is the v1 form of the key. AddAnnexFormCode
            // replaces it with a key that also includes FormCode.
            dbManager.ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS A1Runs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyKey TEXT NOT NULL DEFAULT '',
                    FiscalYear INTEGER NOT NULL,
                    Revision INTEGER NOT NULL,
                    ConfigVersionId INTEGER NOT NULL,
                    SnapshotId INTEGER,
                    CatalogVersion TEXT,
                    Status TEXT NOT NULL,
                    CanApprove INTEGER NOT NULL DEFAULT 0,
                    GeneratedAt TEXT NOT NULL,
                    GeneratedBy TEXT,
                    ApprovedAt TEXT,
                    ApprovedBy TEXT,
                    WarningsReviewedBy TEXT,
                    PayloadHash TEXT NOT NULL,
                    PayloadJson TEXT NOT NULL,
                    UNIQUE(CompanyKey, FiscalYear, Revision)
                )");

            dbManager.ExecuteNonQuery(
                "INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)",
                migrationId,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// v2: agrega FormCode a las tablas del módulo de anexos. A1ConfigVersions y
        /// A1Runs se reconstruyen (para incluir FormCode en su restricción UNIQUE)
        /// conservando los Ids; A1AuxiliaryEntries y A1PresentationAdjustments solo
        /// reciben la nueva columna. Todo se ejecuta en una transacción.
        /// </summary>
        private static void AddAnnexFormCode(DatabaseManager dbManager)
        {
            // SQLite can't change an existing table's UNIQUE constraint, so the two tables are
            // rebuilt by create, copy, drop and rename. Copying with explicit Ids keeps
            // ConfigVersionId, CopiedFromId and A1AccountMappings references pointing at the same
            // rows. The backup is taken before the transaction starts. The migration id is written
            // inside the transaction, together with the schema changes.
            var done = dbManager.ExecuteQuery(
                "SELECT Id FROM __FiscalMigrations WHERE Id = @0",
                "annex-formcode-v1");
            if (done.Rows.Count > 0) return;

            EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "annex-formcode-v1");

            dbManager.ExecuteInTransaction((conn, tx) =>
            {
                // Every step goes through conn and tx, so each statement is part of the one
                // transaction.
                Action<string> run = sql =>
                {
                    using (var cmd = new SQLiteCommand(sql, conn, tx))
                        cmd.ExecuteNonQuery();
                };

                // A1ConfigVersions: reconstruir con FormCode
                run(@"
                    CREATE TABLE A1ConfigVersions_v2 (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CompanyKey TEXT NOT NULL DEFAULT '',
                        FormCode TEXT NOT NULL DEFAULT 'A1',
                        FiscalYear INTEGER NOT NULL,
                        VersionNo INTEGER NOT NULL,
                        CatalogVersion TEXT NOT NULL,
                        Status TEXT NOT NULL,
                        PeriodStart TEXT NOT NULL,
                        ClosingDate TEXT NOT NULL,
                        Tolerance TEXT NOT NULL DEFAULT '0.01',
                        CopiedFromId INTEGER,
                        CreatedAt TEXT NOT NULL,
                        CreatedBy TEXT,
                        LockedAt TEXT,
                        LockedBy TEXT,
                        UNIQUE(CompanyKey, FormCode, FiscalYear, VersionNo)
                    )");
                // Las filas existentes quedan con FormCode 'A1'.
                run(@"
                    INSERT INTO A1ConfigVersions_v2 (Id, CompanyKey, FormCode, FiscalYear, VersionNo, CatalogVersion, Status, PeriodStart, ClosingDate, Tolerance, CopiedFromId, CreatedAt, CreatedBy, LockedAt, LockedBy)
                    SELECT Id, CompanyKey, 'A1', FiscalYear, VersionNo, CatalogVersion, Status, PeriodStart, ClosingDate, Tolerance, CopiedFromId, CreatedAt, CreatedBy, LockedAt, LockedBy FROM A1ConfigVersions");
                // The old table is dropped only after its rows have been copied. The renamed v2
                // table then takes the old name, so code that uses A1ConfigVersions keeps working.
                run("DROP TABLE A1ConfigVersions");
                run("ALTER TABLE A1ConfigVersions_v2 RENAME TO A1ConfigVersions");

                // A1Runs: reconstruir con FormCode
                run(@"
                    CREATE TABLE A1Runs_v2 (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CompanyKey TEXT NOT NULL DEFAULT '',
                        FormCode TEXT NOT NULL DEFAULT 'A1',
                        FiscalYear INTEGER NOT NULL,
                        Revision INTEGER NOT NULL,
                        ConfigVersionId INTEGER NOT NULL,
                        SnapshotId INTEGER,
                        CatalogVersion TEXT,
                        Status TEXT NOT NULL,
                        CanApprove INTEGER NOT NULL DEFAULT 0,
                        GeneratedAt TEXT NOT NULL,
                        GeneratedBy TEXT,
                        ApprovedAt TEXT,
                        ApprovedBy TEXT,
                        WarningsReviewedBy TEXT,
                        PayloadHash TEXT NOT NULL,
                        PayloadJson TEXT NOT NULL,
                        UNIQUE(CompanyKey, FormCode, FiscalYear, Revision)
                    )");
                // The copy lists every v1 column explicitly and puts 'A1' in FormCode, so
                // differences in column order between the two tables don't matter.
                run(@"
                    INSERT INTO A1Runs_v2 (Id, CompanyKey, FormCode, FiscalYear, Revision, ConfigVersionId, SnapshotId, CatalogVersion, Status, CanApprove, GeneratedAt, GeneratedBy, ApprovedAt, ApprovedBy, WarningsReviewedBy, PayloadHash, PayloadJson)
                    SELECT Id, CompanyKey, 'A1', FiscalYear, Revision, ConfigVersionId, SnapshotId, CatalogVersion, Status, CanApprove, GeneratedAt, GeneratedBy, ApprovedAt, ApprovedBy, WarningsReviewedBy, PayloadHash, PayloadJson FROM A1Runs");
                run("DROP TABLE A1Runs");
                run("ALTER TABLE A1Runs_v2 RENAME TO A1Runs");

                // Resto de tablas: solo FormCode
                run("ALTER TABLE A1AuxiliaryEntries ADD COLUMN FormCode TEXT NOT NULL DEFAULT 'A1'");
                run("ALTER TABLE A1PresentationAdjustments ADD COLUMN FormCode TEXT NOT NULL DEFAULT 'A1'");

                using (var cmd = new SQLiteCommand(
                    "INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)",
                    conn, tx))
                {
                    cmd.Parameters.AddWithValue("@0", "annex-formcode-v1");
                    cmd.Parameters.AddWithValue("@1", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// Crea FiscalAnnexHEntries y copia las filas H1/H2 de FiscalBeneficialOwners
        /// a las secciones C y D, numerando las filas por empresa, año y sección.
        /// Las filas sin empresa se asignan a la empresa activa; sin empresa activa
        /// la migración se pospone.
        /// </summary>
        private static void AddAnnexHTables(DatabaseManager dbManager)
        {
            var done = dbManager.ExecuteQuery(
                "SELECT Id FROM __FiscalMigrations WHERE Id = @0",
                "annex-h-v1");
            if (done.Rows.Count > 0) return;

            // Returns before the backup and before recording annex-h-v1, so the migration is
            // attempted again on the next call.
            string activeCompanyKey = Fiscal.A1Service.CurrentCompanyKey();
            if (string.IsNullOrWhiteSpace(activeCompanyKey)) return;

            EnsureSafetyBackupBeforeSchemaUpdate(dbManager.GetCurrentDatabasePath(), "annex-h-v1");

            dbManager.ExecuteInTransaction((conn, tx) =>
            {
                using (var cmd = new SQLiteCommand(@"
                    CREATE TABLE IF NOT EXISTS FiscalAnnexHEntries (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CompanyKey TEXT NOT NULL DEFAULT '',
                        FiscalYear INTEGER NOT NULL,
                        Section TEXT NOT NULL,
                        RowNo INTEGER NOT NULL,
                        DocumentType TEXT,
                        DocumentId TEXT,
                        Name TEXT,
                        Nationality TEXT,
                        Address TEXT,
                        Phone TEXT,
                        Email TEXT,
                        Participation TEXT,
                        BoardPosition TEXT,
                        Description TEXT,
                        Street TEXT,
                        StreetNumber TEXT,
                        Building TEXT,
                        Sector TEXT,
                        Municipality TEXT,
                        Province TEXT,
                        UpdatedBy TEXT,
                        UpdatedAt TEXT NOT NULL,
                        UNIQUE(CompanyKey, FiscalYear, Section, RowNo)
                    )", conn, tx))
                    cmd.ExecuteNonQuery();

                // The tuple holds: Item1 company, Item2 fiscal year, Item3 section, Item4 name,
                // Item5 document id, Item6 inferred document type, Item7 participation as money
                // text. All source rows are read before any insert, so the reader is closed before
                // the inserts run on the same connection.
                var rows = new List<Tuple<string, int, string, string, string, string, string>>();
                // ORDER BY Id makes the row numbers follow the source Id order.
                using (var cmd = new SQLiteCommand(@"
                    SELECT CompanyKey, PeriodoAno, AnnexCode, FullName, DocumentId, Participation
                    FROM FiscalBeneficialOwners
                    ORDER BY Id", conn, tx))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string legacyCode = Convert.ToString(reader["AnnexCode"]);
                        string section = null;
                        // H1 maps to section C and H2 to section D, ignoring case; every other
                        // AnnexCode is skipped. The source rows stay in FiscalBeneficialOwners.
                        if (string.Equals(legacyCode, "H1", StringComparison.OrdinalIgnoreCase))
                            section = "C";
                        else if (string.Equals(legacyCode, "H2", StringComparison.OrdinalIgnoreCase))
                            section = "D";
                        if (section == null) continue;

                        string docId = reader["DocumentId"] == DBNull.Value
                            ? string.Empty
                            : Convert.ToString(reader["DocumentId"]);
                        // A NULL participation becomes 0. Otherwise the value is converted with
                        // the invariant culture, passed through FiscalMoney.Round, and formatted
                        // by A1Store.Money into text for the TEXT Participation column.
                        decimal partValue = reader["Participation"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(
                                reader["Participation"],
                                System.Globalization.CultureInfo.InvariantCulture);
                        string rowCompany = reader["CompanyKey"] == DBNull.Value
                            ? string.Empty
                            : Convert.ToString(reader["CompanyKey"]);
                        // Blank or NULL company keys take the active company. Such rows are
                        // numbered together with that company's own rows of the same year and
                        // section.
                        if (string.IsNullOrWhiteSpace(rowCompany)) rowCompany = activeCompanyKey;

                        rows.Add(Tuple.Create(
                            rowCompany,
                            Convert.ToInt32(reader["PeriodoAno"], System.Globalization.CultureInfo.InvariantCulture),
                            section,
                            reader["FullName"] == DBNull.Value ? string.Empty
                                : Convert.ToString(reader["FullName"]),
                            docId,
                            Fiscal.HAnnexDocumentTypes.Infer(docId),
                            Fiscal.A1Store.Money(Fiscal.FiscalMoney.Round(partValue))));
                    }
                }

                var counters = new Dictionary<string, int>(StringComparer.Ordinal);
                // One timestamp, formatted with the invariant culture, is used for every copied
                // row and for the migration record.
                string nowStamp = DateTime.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture);
                foreach (var row in rows)
                {
                    // The scope key joins company, year and section with the control character
                    // U+001F. That separator is unlikely to appear in the values, so different
                    // company, year and section combinations produce different keys.
                    string scopeKey = row.Item1 + "\u001F" + row.Item2
                        .ToString(System.Globalization.CultureInfo.InvariantCulture) + "\u001F" + row.Item3;
                    int rowNo;
                    // For a new scope, TryGetValue leaves rowNo at 0, so numbering starts at 1.
                    // For example, two H1 rows and one H2 row for the same company and year get
                    // C/1, C/2 and D/1, and an H1 row for another year starts again at C/1. This
                    // fits the UNIQUE(CompanyKey, FiscalYear, Section, RowNo) key as long as the
                    // table held no rows for those scopes.
                    counters.TryGetValue(scopeKey, out rowNo);
                    rowNo++;
                    counters[scopeKey] = rowNo;

                    using (var insert = new SQLiteCommand(@"
                        INSERT INTO FiscalAnnexHEntries
                            (CompanyKey, FiscalYear, Section, RowNo, DocumentType, DocumentId, Name, Participation, UpdatedBy, UpdatedAt)
                        VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8,@9)", conn, tx))
                    {
                        // Note the order: @4 takes the document type (Item6), @5 the document id
                        // (Item5) and @6 the name (Item4). UpdatedBy gets the migration id, so
                        // copied rows carry annex-h-v1 there.
                        insert.Parameters.AddWithValue("@0", row.Item1);
                        insert.Parameters.AddWithValue("@1", row.Item2);
                        insert.Parameters.AddWithValue("@2", row.Item3);
                        insert.Parameters.AddWithValue("@3", rowNo);
                        insert.Parameters.AddWithValue("@4", row.Item6);
                        insert.Parameters.AddWithValue("@5", row.Item5);
                        insert.Parameters.AddWithValue("@6", row.Item4);
                        insert.Parameters.AddWithValue("@7", row.Item7);
                        insert.Parameters.AddWithValue("@8", "annex-h-v1");
                        insert.Parameters.AddWithValue("@9", nowStamp);
                        insert.ExecuteNonQuery();
                    }
                }

                // Recorded inside the same transaction as the copied rows, with the same
                // timestamp.
                using (var cmd = new SQLiteCommand(
                    "INSERT OR IGNORE INTO __FiscalMigrations (Id, AppliedAt) VALUES (@0, @1)",
                    conn, tx))
                {
                    cmd.Parameters.AddWithValue("@0", "annex-h-v1");
                    cmd.Parameters.AddWithValue("@1", nowStamp);
                    cmd.ExecuteNonQuery();
                }
            });
        }
    }
}
