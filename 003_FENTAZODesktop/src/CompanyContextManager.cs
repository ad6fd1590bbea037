/*
 * Decides which company is active, registers it with the control plane and opens that company's
 * own SQLite database. A company is identified by a key hashed from its QuickBooks file path, or
 * from a fixed default path when QuickBooks is not available, and the control plane maps that key
 * to a database file. Each OpenCompanyConnection call opens a new connection and applies
 * connection settings. It also builds the baseline schema when the file is new and runs two small
 * schema upgrades before returning the open connection, which the caller must dispose. A company
 * must be selected and registered before connections to it are opened, because an unregistered key
 * is rejected. One lock is shared by the two selection methods and the CurrentCompanyKey getter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// The active company key is the only mutable state here; registry lookups and updates all go
    /// through the ControlPlane passed in.
    /// </summary>
    public sealed class CompanyContextManager
    {
        private readonly ControlPlane _controlPlane;
        private string _currentCompanyKey;
        /// <summary>
        /// Held for the whole of a selection, so a CurrentCompanyKey read made during one waits and
        /// then sees the new key.
        /// </summary>
        private readonly object _lock = new object();
        
        public CompanyContextManager(ControlPlane controlPlane)
        {
            _controlPlane = controlPlane;
            Debug.WriteLine("[CompanyContextManager] Initialized");
        }
        
        public string CurrentCompanyKey
        {
            get
            {
                // Takes the same lock as the selection methods.
                lock (_lock)
                {
                    return _currentCompanyKey;
                }
            }
        }
        
        /// <summary>
        /// Determina la empresa actual y la establece como activa
        /// </summary>
        public (string companyKey, string dbPath) DetermineAndSetCurrentCompany(QBSDKManager qbManager)
        {
            // The QuickBooks round trip also runs under the lock, so two concurrent selections run
            // one after the other.
            lock (_lock)
            {
                Debug.WriteLine("[CompanyContextManager] Determining current company from QuickBooks...");
                
                string companyFilePath;
                string companyName;
                
                // A path failure is fatal and is rethrown as InvalidOperationException with the
                // original message, because both the key and the registration depend on the path.
                try
                {
                    // Obtener ruta del archivo de QuickBooks
                    companyFilePath = qbManager.GetCurrentCompanyFilePath();
                    Debug.WriteLine($"[CompanyContextManager] QB Company File: {companyFilePath}");
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        "No se pudo obtener la ruta del archivo de QuickBooks. Asegúrese de que QuickBooks esté abierto con un archivo de empresa. Error: " + ex.Message);
                }
                
                // A failed name lookup is not fatal, including the no-connection case thrown by
                // GetCompanyNameFromQuickBooks. The file name without its extension is used
                // instead, e.g. C:\Empresas\Acme Corp.QBW gives Acme Corp.
                try
                {
                    // Obtener nombre de la empresa desde QuickBooks
                    companyName = GetCompanyNameFromQuickBooks(qbManager);
                    Debug.WriteLine($"[CompanyContextManager] Company Name: {companyName}");
                }
                catch
                {
                    // Fallback: usar nombre del archivo
                    companyName = Path.GetFileNameWithoutExtension(companyFilePath);
                    Debug.WriteLine($"[CompanyContextManager] Using filename as company name: {companyName}");
                }
                
                // Generar CompanyKey estable
                string companyKey = CompanyKeyUtil.BuildCompanyKey(companyFilePath);
                // No creation time is passed, so the key is the SHA-256 hex of the trimmed,
                // lower-cased path alone. 'C:\Data\Acme.QBW ' and 'c:\data\acme.qbw' give the same
                // 64-character key, while a moved or renamed file gives a new one.
                Debug.WriteLine($"[CompanyContextManager] Generated CompanyKey: {companyKey}");
                
                // Registrar empresa si no existe
                var (dbPath, _) = _controlPlane.EnsureCompanyRegistered(companyKey, companyName, companyFilePath);
                
                // Actualizar último acceso
                _controlPlane.SetLastCompany(companyKey);
                
                // Establecer como actual
                _currentCompanyKey = companyKey;
                
                // Registration comes before the key becomes current because OpenCompanyConnection
                // resolves the path through the control plane. No connection is opened here, so
                // the database file appears on the first later OpenCompanyConnection call.
                Debug.WriteLine($"[CompanyContextManager] Current company set: {companyKey} -> {dbPath}");
                
                return (companyKey, dbPath);
            }
        }
        
        /// <summary>
        /// Establece empresa por defecto cuando no hay conexión con QuickBooks
        /// </summary>
        public (string companyKey, string dbPath) SetDefaultCompany()
        {
            // Used when QuickBooks is unreachable; the key comes only from this fixed path, so
            // every run using the same shared data folder gets the same default company.
            lock (_lock)
            {
                Debug.WriteLine("[CompanyContextManager] Setting default company (no QB connection)");
                
                // Usar un archivo por defecto para empresas sin QB
                var defaultFilePath = Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "default_company.QBW");
                // This method uses the path only as the key seed and as the registered file path;
                // it never opens it.
                var companyKey = CompanyKeyUtil.BuildCompanyKey(defaultFilePath);
                
                Debug.WriteLine($"[CompanyContextManager] Generated default CompanyKey: {companyKey}");
                
                // Registrar empresa por defecto
                var (dbPath, _) = _controlPlane.EnsureCompanyRegistered(
                    companyKey, 
                    "Empresa por Defecto", 
                    defaultFilePath);
                
                // Actualizar último acceso
                _controlPlane.SetLastCompany(companyKey);

                // Marcar como actual y crear conexión para inicializar el archivo físico
                _currentCompanyKey = companyKey;
                // Opening and disposing a connection at once makes the database file, its baseline
                // and its settings exist now. OpenCompanyConnection does not take _lock, so
                // calling it while the lock is held cannot deadlock.
                using (OpenCompanyConnection(companyKey))
                {
                    // No-op: la creación del archivo y PRAGMAs ya ocurrieron dentro de OpenCompanyConnection
                }
                
                Debug.WriteLine($"[CompanyContextManager] Default company set: {companyKey} -> {dbPath}");
                
                return (companyKey, dbPath);
            }
        }
        
        /// <summary>
        /// Obtiene el nombre de la empresa desde QuickBooks
        /// </summary>
        private string GetCompanyNameFromQuickBooks(QBSDKManager qbManager)
        {
            // Checked before sending anything, so the caller's file-name fallback applies without
            // a request.
            if (!qbManager.IsConnected)
                throw new InvalidOperationException("No hay conexión activa con QuickBooks");

            // Solicitar información de la empresa
            string request = @"<?xml version=""1.0"" encoding=""utf-8""?>
<?qbxml version=""13.0""?>
<QBXML>
  <QBXMLMsgsRq onError=""stopOnError"">
    <CompanyQueryRq requestID=""1"">
      <IncludeRetElement>CompanyName</IncludeRetElement>
    </CompanyQueryRq>
  </QBXMLMsgsRq>
</QBXML>";

            // The request asks only for the CompanyName element of the company record (qbXML 13.0,
            // stop on the first error).
            try
            {
                string response = qbManager.ProcessRequest(request);

                // Parsear la respuesta para obtener el nombre de la empresa
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(response);

                // Takes the first CompanyRet/CompanyName anywhere in the response. A response
                // without it returns the placeholder below instead of throwing, so the caller's
                // file-name fallback is not used in that case.
                var nameNode = doc.SelectSingleNode("//CompanyRet/CompanyName");
                if (nameNode != null)
                {
                    return nameNode.InnerText;
                }

                return "Unknown Company";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CompanyContextManager] Error getting company name: {ex.Message}");
                // Rethrown after logging so DetermineAndSetCurrentCompany falls back to the file
                // name.
                throw;
            }
        }

        /// <summary>
        /// Abre conexión a la base de datos de la empresa especificada
        /// </summary>
        public System.Data.SQLite.SQLiteConnection OpenCompanyConnection(string companyKey)
        {
            // Any failure below is logged and rethrown; on success the caller owns the returned
            // open connection.
            try
            {
                var dbPath = _controlPlane.GetDbPath(companyKey);
                // Null here means the key was never registered through EnsureCompanyRegistered.
                if (dbPath == null)
                    throw new InvalidOperationException($"Empresa '{companyKey}' no registrada.");

                // Captured before Open, because opening a SQLite connection to a missing file
                // creates it. After that, a new file could no longer be told apart from an
                // existing one.
                bool firstCreate = !File.Exists(dbPath);
                Debug.WriteLine($"[CompanyContextManager] Opening connection: {dbPath} (first create: {firstCreate})");
                FileLogger.Info($"Abriendo conexión a BD: {dbPath} (primera vez: {firstCreate})");
                
                // Asegurar que el directorio existe
                var directory = Path.GetDirectoryName(dbPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    try
                    {
                        if (!Directory.Exists(directory))
                        {
                            Debug.WriteLine($"[CompanyContextManager] Creating directory: {directory}");
                            Directory.CreateDirectory(directory);
                            Debug.WriteLine($"[CompanyContextManager] ✓ Directory created successfully");
                        }
                        else
                        {
                            Debug.WriteLine($"[CompanyContextManager] ✓ Directory already exists: {directory}");
                        }
                    }
                    catch (Exception dirEx)
                    {
                        Debug.WriteLine($"[CompanyContextManager] ✗ Error creating directory: {dirEx.Message}");
                        FileLogger.Error($"No se pudo crear el directorio para la BD: {directory}", dirEx);
                        // The outer catch logs this once more and rethrows it.
                        throw new Exception($"No se pudo crear el directorio para la base de datos: {directory}. Error: {dirEx.Message}", dirEx);
                    }
                }

                Debug.WriteLine($"[CompanyContextManager] Creating SQLite connection to: {dbPath}");
                var conn = new System.Data.SQLite.SQLiteConnection($@"Data Source={dbPath};Version=3;");
                conn.Open();
                Debug.WriteLine($"[CompanyContextManager] ✓ Connection opened successfully");
                FileLogger.Info($"Conexión SQLite abierta correctamente");

                // Aplicar PRAGMAs optimizados
                ApplyPragmas(conn);

                // Si es la primera vez, crear schema baseline
                if (firstCreate)
                {
                    // Only a file created by this call gets the baseline; existing files get later
                    // additions only through the two Ensure steps below.
                    Debug.WriteLine($"[CompanyContextManager] First create detected, applying baseline schema...");
                    FileLogger.Info($"Primera creación de BD: aplicando schema baseline...");
                    try
                    {
                        ApplyBaselineSchema(conn);
                    }
                    catch
                    {
                        // A new store left without its baseline is removed so the next open creates it again.
                        conn.Dispose();
                        // The connection is disposed first so its file handle is released before
                        // deleting. The -wal and -shm files exist because ApplyPragmas already
                        // switched the store to WAL. Deletion errors are only logged, and the
                        // original schema error is rethrown.
                        try
                        {
                            File.Delete(dbPath);
                            File.Delete(dbPath + "-wal");
                            File.Delete(dbPath + "-shm");
                        }
                        catch (Exception delEx)
                        {
                            Debug.WriteLine($"[CompanyContextManager] Could not remove incomplete DB: {delEx.Message}");
                        }
                        throw;
                    }
                    // Runs only after a successful baseline and expects the script to have created
                    // __Migrations; a failed insert is only logged.
                    RecordMigration(conn, "baseline-1");
                    Debug.WriteLine($"[CompanyContextManager] ✓ Baseline schema applied to new tenant DB");
                    FileLogger.Info($"Schema baseline aplicado correctamente a la nueva BD");
                }

                // Asegurar columna EsDescuento en AccountConfig606 (migración defensiva para tenants existentes)
                EnsureAccountConfigDiscountColumn(conn, dbPath);
                // Both upgrades run on every open, new or old, and swallow their own errors. A
                // failed upgrade therefore never stops the connection from being returned.
                EnsureCheckPrintHistoryTable(conn, dbPath);

                return conn;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CompanyContextManager] ✗ ERROR in OpenCompanyConnection for companyKey '{companyKey}': {ex.Message}");
                Debug.WriteLine($"[CompanyContextManager] StackTrace: {ex.StackTrace}");
                FileLogger.Error($"Error en OpenCompanyConnection para empresa '{companyKey}': {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Aplica PRAGMAs optimizados para la base de datos
        /// </summary>
        private void ApplyPragmas(System.Data.SQLite.SQLiteConnection conn)
        {
            // WAL mode is stored in the file and creates the -wal and -shm companion files.
            ExecuteNonQuery(conn, "PRAGMA journal_mode=WAL;");
            ExecuteNonQuery(conn, "PRAGMA synchronous=NORMAL;");
            // Foreign key enforcement is off by default in SQLite and must be turned on per
            // connection.
            ExecuteNonQuery(conn, "PRAGMA foreign_keys=ON;");
            // A locked database is waited on for up to 30000 ms, i.e. 30 seconds, before a busy
            // error is raised.
            ExecuteNonQuery(conn, "PRAGMA busy_timeout=30000;");
        }

        private static void EnsureCheckPrintHistoryTable(System.Data.SQLite.SQLiteConnection conn, string dbPath)
        {
            try
            {
                bool exists = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='CheckPrintHistory';";
                    // The count is 1 when the table exists and 0 otherwise.
                    int c = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    exists = c > 0;
                }

                // A safety backup is requested only when the table is really missing, so existing
                // stores are not backed up on every open.
                if (!exists)
                {
                    DatabaseInitializer.EnsureSafetyBackupBeforeSchemaUpdate(dbPath, "tenant-add-CheckPrintHistory");
                }

                using (var cmd = conn.CreateCommand())
                {
                    // Runs even when the table exists; IF NOT EXISTS then makes it a no-op.
                    cmd.CommandText =
@"
                    CREATE TABLE IF NOT EXISTS CheckPrintHistory (
                        PaymentTxnID TEXT PRIMARY KEY,
                        PrintCount INTEGER NOT NULL DEFAULT 0,
                        LastPrintedAt TEXT
                    );";
                    cmd.ExecuteNonQuery();
                }

                Debug.WriteLine("[CompanyContextManager] CheckPrintHistory table ensured");
            }
            catch (Exception ex)
            {
                // Logged and swallowed; the caller keeps its open connection.
                Debug.WriteLine("[CompanyContextManager] EnsureCheckPrintHistoryTable: " + ex.Message);
                FileLogger.Error("Error asegurando tabla CheckPrintHistory", ex);
            }
        }

        private static void EnsureAccountConfigDiscountColumn(System.Data.SQLite.SQLiteConnection conn, string dbPath)
        {
            try
            {
                bool accountConfigExists = false;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='AccountConfig606';";
                    accountConfigExists = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
                }

                if (!accountConfigExists)
                {
                    return;
                }

                bool hasDiscountColumn = false;
                // The column is probed by selecting it. SQLite rejects an unknown column when
                // preparing the statement, even on an empty table, so any exception is read as the
                // column being absent.
                try
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT EsDescuento FROM AccountConfig606 LIMIT 1;";
                        cmd.ExecuteScalar();
                        hasDiscountColumn = true;
                    }
                }
                catch
                {
                    hasDiscountColumn = false;
                }

                if (hasDiscountColumn)
                {
                    return;
                }

                // Backed up before the ALTER, which changes the file in place.
                DatabaseInitializer.EnsureSafetyBackupBeforeSchemaUpdate(dbPath, "tenant-add-EsDescuento");

                using (var cmd = conn.CreateCommand())
                {
                    // SQLite accepts a NOT NULL added column only with a non-null default;
                    // existing rows then read as 0.
                    cmd.CommandText = "ALTER TABLE AccountConfig606 ADD COLUMN EsDescuento INTEGER NOT NULL DEFAULT 0;";
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE AccountConfig606 SET EsDescuento = 0 WHERE EsDescuento IS NULL;";
                    cmd.ExecuteNonQuery();
                }

                try
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        // A healthy store returns the single row ok. Any other text, or a failure
                        // to run the check, only logs a warning and does not undo the new column.
                        cmd.CommandText = "PRAGMA integrity_check;";
                        var result = Convert.ToString(cmd.ExecuteScalar() ?? string.Empty);
                        if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                        {
                            FileLogger.Warning($"Integridad SQLite no OK luego de migrar EsDescuento en tenant: {result}");
                        }
                    }
                }
                catch (Exception integrityEx)
                {
                    FileLogger.Warning($"No se pudo validar integridad tras migrar EsDescuento en tenant: {integrityEx.Message}");
                }

                FileLogger.Info("Migración aplicada en tenant: columna AccountConfig606.EsDescuento");
            }
            catch (Exception ex)
            {
                // Any failure, including the backup or the ALTER, is swallowed. The column then
                // stays missing, and the probe runs again on the next open.
                Debug.WriteLine("[CompanyContextManager] EnsureAccountConfigDiscountColumn: " + ex.Message);
                FileLogger.Error("Error asegurando columna EsDescuento en AccountConfig606", ex);
            }
        }
        /// <summary>
        /// Aplica el schema baseline (solo para bases de datos nuevas)
        /// </summary>
        private void ApplyBaselineSchema(System.Data.SQLite.SQLiteConnection conn)
        {
            // The whole embedded script is one command text; System.Data.SQLite runs its
            // statements one after another.
            var sql = LoadBaselineSchema();
            ExecuteNonQuery(conn, sql);
            // The indexes need AccountConfig606 from the script. A failure here is handled like a
            // script failure and removes the new file.
            EnsureAccountConfigIndexes(conn);
        }

        private void EnsureAccountConfigIndexes(System.Data.SQLite.SQLiteConnection conn)
        {
            var indexSql = new[]
            {
                "CREATE INDEX IF NOT EXISTS IX_AccountConfig606_ListID ON AccountConfig606(ListID);",
                "CREATE INDEX IF NOT EXISTS IX_AccountConfig606_FullName ON AccountConfig606(FullName);",
                "CREATE INDEX IF NOT EXISTS IX_AccountConfig606_Name ON AccountConfig606(Name);",
                "CREATE INDEX IF NOT EXISTS IX_AccountConfig606_ItbisFlags ON AccountConfig606(Itbis, ItbisRetenido, ItbisLlevadoAlCosto);"
            };

            foreach (var sql in indexSql)
            {
                ExecuteNonQuery(conn, sql);
            }
        }

        /// <summary>
        /// Carga el schema baseline desde recursos embebidos
        /// </summary>
        private static string LoadBaselineSchema()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "FENTAZO_Desktop.schema_baseline.sql";
                
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // When the resource is missing, every available name is logged to help spot a
                    // name mismatch. FileNotFoundException then ends the first-create path.
                    if (stream == null)
                    {
                        var available = assembly.GetManifestResourceNames();
                        Debug.WriteLine("[CompanyContextManager] Available resources:");
                        foreach (var name in available)
                        {
                            Debug.WriteLine($"  - {name}");
                        }
                        
                        var errorMsg = $"Recurso embebido '{resourceName}' no encontrado. Recursos: {string.Join(", ", available)}";
                        FileLogger.Error(errorMsg);
                        throw new FileNotFoundException(errorMsg);
                    }
                    
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        var content = reader.ReadToEnd();
                        Debug.WriteLine($"[CompanyContextManager] Baseline schema loaded ({content.Length} chars)");
                        return content;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CompanyContextManager] ERROR loading schema: {ex.Message}");
                FileLogger.Error($"Error cargando schema baseline desde recursos", ex);
                throw;
            }
        }

        /// <summary>
        /// Registra una migración aplicada
        /// </summary>
        private void RecordMigration(System.Data.SQLite.SQLiteConnection conn, string version)
        {
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO __Migrations(Version) VALUES (@version);";
                    cmd.Parameters.AddWithValue("@version", version);
                    cmd.ExecuteNonQuery();
                }
                Debug.WriteLine($"[CompanyContextManager] Migration recorded: {version}");
            }
            catch (Exception ex)
            {
                // Swallowed, so a new store whose baseline succeeded is kept even without its
                // migration row.
                Debug.WriteLine($"[CompanyContextManager] Error recording migration: {ex.Message}");
            }
        }

        /// <summary>
        /// Ejecuta un comando SQL sin retorno de datos
        /// </summary>
        private void ExecuteNonQuery(System.Data.SQLite.SQLiteConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Obtiene la ruta de la base de datos para la empresa actual
        /// NOTA: Este método es síncrono y no depende del ProviderFactory
        /// </summary>
        public string GetCurrentDatabasePath()
        {
            try
            {
                // Null means no company has been selected yet, the key is not registered, or the
                // lookup threw; the last case is only logged.
                if (string.IsNullOrEmpty(_currentCompanyKey))
                {
                    Debug.WriteLine("[CompanyContextManager] No hay empresa activa");
                    return null;
                }
                
                return _controlPlane.GetDbPath(_currentCompanyKey);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CompanyContextManager] Error obteniendo ruta de BD: {ex.Message}");
                return null;
            }
        }
    }
}
