/*
 * Stores and reads the desktop app's SQLite data: invoice templates keyed by ListID, plus system
 * settings, vendors, check layouts and a per-transaction check print counter. There are two modes.
 * In provider mode each connection comes from an IConnectionProvider and the manager counts as
 * ready at once. In path mode the manager opens its own file and stays unusable until
 * InitializeDatabase builds the tables, runs the column migration and hands the manager to
 * DatabaseInitializer. Most public data methods first pass EnsureInitialized, then open a
 * connection through GetConnection inside a using block for that one operation. Most errors are
 * logged and rethrown wrapped in a plain Exception, while the check print, table lookup and
 * mapping helpers swallow them and return a default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Maneja la base de datos SQLite para almacenar templates
    /// </summary>
    public partial class DatabaseManager : IDisposable
    {
        /// <summary>
        /// Target file in path mode; null in provider mode, so anything that reads it there, such
        /// as the size lookup in GetDatabaseStats, finds no file.
        /// </summary>
        private readonly string dbPath;
        /// <summary>
        /// Source of connections in provider mode; null in path mode. The provider constructor
        /// rejects null, so in provider mode it is always set.
        /// </summary>
        private readonly IConnectionProvider connectionProvider;
        /// <summary>
        /// Fixed by whichever constructor ran; GetConnection, DatabaseExists and
        /// GetCurrentDatabasePath branch on it.
        /// </summary>
        private readonly bool isMultiTenantMode;
        /// <summary>
        /// Gate checked by EnsureInitialized. It becomes true during construction in provider mode,
        /// and in path mode only when InitializeDatabase reaches its sixth step.
        /// </summary>
        private bool isInitialized = false;

        /// <summary>
        /// Constructor para modo multi-tenant (recomendado)
        /// </summary>
        public DatabaseManager(IConnectionProvider connectionProvider)
        {
            System.Diagnostics.Debug.WriteLine("=== CONSTRUCTOR DatabaseManager (Multi-Tenant) ===");
            
            // Fails at construction on a missing provider, since every later GetConnection call in
            // this mode goes straight to it.
            this.connectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
            this.isMultiTenantMode = true;
            this.dbPath = null; // No se usa en modo multi-tenant
            
            System.Diagnostics.Debug.WriteLine("DatabaseManager creado en modo multi-tenant");
            // The provider is already called here, only to log its current company key. The flag
            // set just below means InitializeDatabase returns at once in this mode and never runs
            // table creation or migration.
            System.Diagnostics.Debug.WriteLine($"Current Company Key: {connectionProvider.GetCurrentCompanyKey()}");
            
            // En modo multi-tenant, la base de datos se inicializa automáticamente
            isInitialized = true;
        }

        /// <summary>
        /// Constructor obsoleto - usa DatabaseAccessHelper.GetDatabaseManager() en su lugar
        /// </summary>
        [Obsolete("Este constructor está obsoleto. Use DatabaseAccessHelper.GetDatabaseManager() en su lugar. El sistema multi-tenant proporciona acceso automático a la base de datos de la empresa actual.", false)]
        public DatabaseManager(string databasePath)
        {
            System.Diagnostics.Debug.WriteLine("=== CONSTRUCTOR DatabaseManager (Legacy) ===");
            System.Diagnostics.Debug.WriteLine($"Ruta recibida: {databasePath}");
            
            // Path mode keeps the raw path and does not touch the file itself, only its folder, so
            // DatabaseExists can report false until InitializeDatabase runs.
            this.dbPath = databasePath;
            this.connectionProvider = null;
            this.isMultiTenantMode = false;
            
            try
            {
                // Solo asegurar que el directorio existe, NO crear la base de datos
                string directory = Path.GetDirectoryName(dbPath);
                // A null path or a bare file name yields a null or empty directory string, which
                // Directory.CreateDirectory rejects, so construction then throws.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    System.Diagnostics.Debug.WriteLine($"Directorio creado: {directory}");
                }
                
                System.Diagnostics.Debug.WriteLine("DatabaseManager creado - Base de datos NO inicializada automáticamente");
                System.Diagnostics.Debug.WriteLine("Llama a InitializeDatabase() cuando estés listo para crear la base de datos");

            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"ERROR en constructor: {ex.Message}");
                // Rethrows unchanged after logging, so the caller sees the original exception
                // type.
                throw;
            }
        }

        /// <summary>
        /// Inicializa la base de datos y crea las tablas necesarias
        /// SOLO debe llamarse cuando el usuario haya seleccionado una empresa y continuado
        /// </summary>
        public void InitializeDatabase()
        {
            // Repeat calls do nothing, and in provider mode the flag is already true, so the body
            // below runs at most once and only in path mode.
            if (isInitialized)
            {
                System.Diagnostics.Debug.WriteLine("Base de datos ya está inicializada");
                return;
            }

            System.Diagnostics.Debug.WriteLine("=== INICIO InitializeDatabase ===");
            
            try
            {
                // PASO 1: Verificar y crear directorio si es necesario
                System.Diagnostics.Debug.WriteLine("PASO 1: Verificando directorio...");
                // Repeats the constructor's folder check, so a folder removed after construction
                // is created again before the file is opened.
                string directory = Path.GetDirectoryName(dbPath);
                System.Diagnostics.Debug.WriteLine($"Directorio extraído: {directory}");
                
                if (!Directory.Exists(directory))
                {
                    System.Diagnostics.Debug.WriteLine("Directorio no existe, creándolo...");
                    Directory.CreateDirectory(directory);
                    System.Diagnostics.Debug.WriteLine($"Directorio creado: {directory}");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"Directorio ya existe: {directory}");
                }
                
                // PASO 1.5: Configurar permisos del directorio
                System.Diagnostics.Debug.WriteLine("PASO 1.5: Configurando permisos...");
                // On a first start this runs before the database file exists, so the permission
                // step receives the path of a file that is not there yet.
                DatabaseInitializer.SetDatabasePermissions(dbPath);
                
                // PASO 2: Verificar si el archivo ya existe
                System.Diagnostics.Debug.WriteLine("PASO 2: Verificando archivo existente...");
                // Only an existing file is checked for integrity; a missing one goes straight to
                // creation in step 3.
                if (File.Exists(dbPath))
                {
                    var existingInfo = new FileInfo(dbPath);
                    System.Diagnostics.Debug.WriteLine($"Archivo ya existe: {dbPath} ({existingInfo.Length} bytes)");
                    
                    // Verificar integridad del archivo existente
                    if (!DatabaseInitializer.VerifyDatabaseIntegrity(dbPath))
                    {
                        System.Diagnostics.Debug.WriteLine("Base de datos corrupta, reparando...");
                        // Repair happens before any connection here is opened, so CreateTables and
                        // the migration both work on the repaired file.
                        DatabaseInitializer.RepairDatabase(dbPath);
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"Archivo NO existe, se creará: {dbPath}");
                }
                
                // PASO 3: Crear conexión y tablas
                System.Diagnostics.Debug.WriteLine("PASO 3: Creando conexión y tablas...");
                string connectionString = $"Data Source={dbPath};Version=3;Cache=Shared;Journal Mode=WAL;Synchronous=Normal;";
                System.Diagnostics.Debug.WriteLine($"Connection string: {connectionString}");
                
                // In path mode this opens the file through SQLite, which creates it when absent;
                // step 5 later confirms that the file was created.
                using (var conn = GetConnection())
                {
                    System.Diagnostics.Debug.WriteLine("Conexión obtenida exitosamente");
                    System.Diagnostics.Debug.WriteLine("PASO 4: Creando tablas...");
                    // CREATE TABLE IF NOT EXISTS leaves an existing table's columns as they are,
                    // so an older Templates table keeps its old shape until MigrateDatabase runs.
                    CreateTables(conn);
                    System.Diagnostics.Debug.WriteLine("Tablas creadas exitosamente");
                }
                
                // PASO 4.5: Migrar base de datos existente si es necesario
                System.Diagnostics.Debug.WriteLine("PASO 4.5: Migrando base de datos existente...");
                // Must follow CreateTables. On a new file the Templates table already has
                // TipoComprobanteE and the probe succeeds, while an older file gets the column
                // added. Migration errors are swallowed, so this line never fails initialization.
                MigrateDatabase();
                System.Diagnostics.Debug.WriteLine("Migración completada");
                
                // PASO 5: Verificar que el archivo se creó correctamente
                System.Diagnostics.Debug.WriteLine("PASO 5: Verificando archivo creado...");
                // A connection that opened without leaving a file at dbPath ends up in the throw
                // below, which the catch then wraps.
                if (File.Exists(dbPath))
                {
                    var fileInfo = new FileInfo(dbPath);
                    System.Diagnostics.Debug.WriteLine($"Archivo creado exitosamente: {dbPath} ({fileInfo.Length} bytes)");
                }
                else
                {
                    throw new Exception($"El archivo de base de datos no se creó en: {dbPath}");
                }
                
                // PASO 6: Marcar como inicializada
                isInitialized = true;
                System.Diagnostics.Debug.WriteLine("DatabaseManager marcado como inicializado");
                
                // PASO 7: Crear TODAS las tablas requeridas usando el inicializador completo
                System.Diagnostics.Debug.WriteLine("PASO 7: Creando todas las tablas requeridas...");
                // The flag was set just above, before this manager is handed to
                // DatabaseInitializer, so any of its public methods reached from there pass
                // EnsureInitialized. If this step throws, the flag stays true and a later
                // InitializeDatabase call returns early without running these steps again.
                DatabaseInitializer.CreateAllRequiredTables(this);
                System.Diagnostics.Debug.WriteLine("Todas las tablas requeridas creadas");
                
                System.Diagnostics.Debug.WriteLine("=== FIN InitializeDatabase - EXITOSO ===");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("=== ERROR en InitializeDatabase ===");
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                // Every failure in the steps above, including the missing-file check, reaches the
                // caller wrapped once with this prefix and with the original as inner exception.
                throw new Exception($"Error inicializando base de datos: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Verifica si la base de datos ya está inicializada
        /// </summary>
        public bool IsInitialized => isInitialized;

        /// <summary>
        /// Verifica si la conexión a la base de datos está disponible
        /// </summary>
        public bool DatabaseExists
        {
            get
            {
                // Provider mode reports true without checking any file; only path mode looks at
                // the disk.
                if (isMultiTenantMode)
                {
                    // En modo multi-tenant, la base de datos siempre existe en la ruta de la empresa actual
                    return true; // Asumimos que la base de datos se crea automáticamente cuando se necesita
                }
                else
                {
                    // In path mode this stays false before the first InitializeDatabase, because
                    // the constructor creates only the folder.
                    return File.Exists(dbPath);
                }
            }
        }

        /// <summary>
        /// Obtiene la ruta de la base de datos actual (para logging)
        /// </summary>
        public string GetCurrentDatabasePath()
        {
            if (isMultiTenantMode)
            {
                // The null-conditional call could return null only for a null provider, which the
                // provider constructor already rejects.
                return connectionProvider?.GetCurrentDatabasePath();
            }
            else
            {
                return dbPath;
            }
        }

        /// <summary>
        /// Obtiene una conexión a la base de datos
        /// </summary>
        private SQLiteConnection GetConnection()
        {
            // Every caller in this class wraps the returned connection in a using block, so in
            // both modes each connection is disposed after a single operation.
            if (isMultiTenantMode)
            {
                return connectionProvider.GetConnection();
            }
            else
            {
                // Opens a fresh connection with default settings on each call; SQLite creates the
                // file on open when it does not exist.
                var conn = new SQLiteConnection($"Data Source={dbPath};Version=3;");
                conn.Open();
                return conn;
            }
        }

        /// <summary>
        /// Crea las tablas necesarias en la base de datos
        /// </summary>
        private void CreateTables(SQLiteConnection conn)
        {
            System.Diagnostics.Debug.WriteLine("=== INICIO CreateTables ===");
            
            try
            {
                // Tabla para templates
                System.Diagnostics.Debug.WriteLine("Creando tabla Templates...");
                // ListID is the primary key, which is what lets SaveTemplate and SaveTemplates use
                // INSERT OR REPLACE as an upsert. LastModified is text in the sortable format
                // written by the save and update methods.
                string templatesTable = @"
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

                using (var cmd = new SQLiteCommand(templatesTable, conn))
                {
                    cmd.ExecuteNonQuery();
                    System.Diagnostics.Debug.WriteLine("Tabla Templates creada/verificada");
                }

                // Tabla para configuración del sistema
                System.Diagnostics.Debug.WriteLine("Creando tabla SystemConfig...");
                // Key/value settings table with ConfigKey as primary key, so each key holds at
                // most one value.
                string configTable = @"
                    CREATE TABLE IF NOT EXISTS SystemConfig (
                        ConfigKey TEXT PRIMARY KEY,
                        ConfigValue TEXT,
                        LastModified TEXT
                    )";

                using (var cmd = new SQLiteCommand(configTable, conn))
                {
                    cmd.ExecuteNonQuery();
                    System.Diagnostics.Debug.WriteLine("Tabla SystemConfig creada/verificada");
                }

                // Tabla para vendedores/proveedores
                System.Diagnostics.Debug.WriteLine("Creando tabla Vendors...");
                // IsActive is an integer flag defaulting to 1, and both date columns default to
                // SQLite's CURRENT_TIMESTAMP, which is UTC, when an insert leaves them out.
                string vendorsTable = @"
                    CREATE TABLE IF NOT EXISTS Vendors (
                        ListID TEXT PRIMARY KEY,
                        FullName TEXT,
                        AccountNumber TEXT,
                        CompanyName TEXT,
                        IsActive INTEGER DEFAULT 1,
                        LastModified TEXT,
                        CreatedDate TEXT DEFAULT CURRENT_TIMESTAMP,
                        UpdatedDate TEXT DEFAULT CURRENT_TIMESTAMP
                    )";

                using (var cmd = new SQLiteCommand(vendorsTable, conn))
                {
                    cmd.ExecuteNonQuery();
                    System.Diagnostics.Debug.WriteLine("Tabla Vendors creada/verificada");
                }

                // Tabla para CheckTemplates (diseños de cheques editables)
                System.Diagnostics.Debug.WriteLine("Creando tabla CheckTemplates...");
                // A layout's content lives in TemplateJson. Both it and BankName are NOT NULL, so
                // inserts missing either fail.
                string checkTemplatesTable = @"
                    CREATE TABLE IF NOT EXISTS CheckTemplates (
                        TemplateId TEXT PRIMARY KEY,
                        BankName TEXT NOT NULL,
                        Description TEXT,
                        BackgroundImagePath TEXT,
                        TemplateJson TEXT NOT NULL,
                        CreatedAt TEXT,
                        ModifiedAt TEXT
                    )";

                using (var cmd = new SQLiteCommand(checkTemplatesTable, conn))
                {
                    cmd.ExecuteNonQuery();
                    System.Diagnostics.Debug.WriteLine("Tabla CheckTemplates creada/verificada");
                }

                // Tabla historial de impresiones de cheques (por transacción de QB)
                System.Diagnostics.Debug.WriteLine("Creando tabla CheckPrintHistory...");
                // One row per payment transaction ID. PrintCount defaults to 0, but
                // RecordCheckPrinted inserts 1 directly, and GetCheckPrintCount reads it back.
                string checkPrintHistoryTable = @"
                    CREATE TABLE IF NOT EXISTS CheckPrintHistory (
                        PaymentTxnID TEXT PRIMARY KEY,
                        PrintCount INTEGER NOT NULL DEFAULT 0,
                        LastPrintedAt TEXT
                    )";
                using (var cmd = new SQLiteCommand(checkPrintHistoryTable, conn))
                {
                    cmd.ExecuteNonQuery();
                    System.Diagnostics.Debug.WriteLine("Tabla CheckPrintHistory creada/verificada");
                }

                System.Diagnostics.Debug.WriteLine("=== FIN CreateTables - EXITOSO ===");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("=== ERROR en CreateTables ===");
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                // A failing statement skips the ones after it, while tables created before it
                // remain, because these statements run without a transaction.
                throw new Exception($"Error creando tablas: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Migra la base de datos para agregar nuevas columnas si es necesario
        /// </summary>
        private void MigrateDatabase()
        {
            try
            {
                // Uses its own connection, separate from the one CreateTables used, which has
                // already been disposed.
                using (var conn = GetConnection())
                {
                    // Verificar si la columna TipoComprobanteE existe
                    bool columnExists = false;
                    try
                    {
                        // Probes for the column by selecting it. Even on an empty table this
                        // succeeds when the column exists, since SQLite resolves column names when
                        // it prepares the statement. Any exception, not only a missing column, is
                        // taken to mean the column is absent.
                        using (var testCmd = new SQLiteCommand("SELECT TipoComprobanteE FROM Templates LIMIT 1", conn))
                        {
                            testCmd.ExecuteScalar();
                            columnExists = true;
                            System.Diagnostics.Debug.WriteLine("Columna TipoComprobanteE ya existe");
                        }
                    }
                    catch
                    {
                        // La columna no existe, intentar agregarla
                        columnExists = false;
                    }

                    // Si la columna no existe, agregarla (con auto-backup previo al ALTER)
                    if (!columnExists)
                    {
                        // A backup of the current file is requested before the schema change; if
                        // it throws, the outer catch swallows the error and the column is not
                        // added on this run.
                        DatabaseInitializer.EnsureSafetyBackupBeforeSchemaUpdate(GetCurrentDatabasePath(), "templates-add-TipoComprobanteE");
                        System.Diagnostics.Debug.WriteLine("Agregando columna TipoComprobanteE a la tabla Templates...");
                        // The new column starts as NULL in every existing row.
                        using (var migrationCmd = new SQLiteCommand(
                            "ALTER TABLE Templates ADD COLUMN TipoComprobanteE TEXT", conn))
                        {
                            migrationCmd.ExecuteNonQuery();
                        }

                        // Inicializar valores por defecto
                        using (var updateCmd = new SQLiteCommand(
                            "UPDATE Templates SET TipoComprobanteE = '' WHERE TipoComprobanteE IS NULL", conn))
                        {
                            // Fills the new column with an empty string in every existing row
                            // instead of leaving NULL.
                            updateCmd.ExecuteNonQuery();
                        }
                        System.Diagnostics.Debug.WriteLine("Migración completada: columna TipoComprobanteE agregada");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged, so InitializeDatabase goes on and the manager can
                // be marked initialized even when the column was not added.
                System.Diagnostics.Debug.WriteLine($"Error en migración: {ex.Message}");
                // No lanzar excepción para no bloquear el inicio de la aplicación
            }
        }

        /// <summary>
        /// Verifica que la base de datos esté inicializada antes de hacer operaciones
        /// </summary>
        private void EnsureInitialized()
        {
            // Called first by the public data methods. In path mode it throws until
            // InitializeDatabase has reached its sixth step; in provider mode it never throws.
            if (!isInitialized)
            {
                throw new InvalidOperationException("La base de datos no ha sido inicializada. Llama a InitializeDatabase() primero.");
            }
        }

        /// <summary>
        /// Guarda un template individual
        /// </summary>
        public void SaveTemplate(TemplateInfo template)
        {
            // Runs before the try, so an uninitialized manager surfaces as
            // InvalidOperationException rather than the wrapped Exception below.
            EnsureInitialized();
            
            try
            {
                // A null template throws here, inside the try, and ends as the wrapped exception
                // below; the catch uses null-conditional access so its own log line still works in
                // that case.
                FileLogger.Debug($"Guardando template: {template.Name} (ListID: {template.ListID})");
                
                using (var conn = GetConnection())
                {
                    // INSERT OR REPLACE deletes any row with the same ListID and inserts a fresh
                    // one, so every column is overwritten, including ones the caller left null.
                    string sql = @"
                        INSERT OR REPLACE INTO Templates 
                        (ListID, Name, Type, ComprobanteType, Description, TipoComprobante607, TipoComprobanteE, LastModified)
                        VALUES (@ListID, @Name, @Type, @ComprobanteType, @Description, @TipoComprobante607, @TipoComprobanteE, @LastModified)";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@ListID", template.ListID);
                        cmd.Parameters.AddWithValue("@Name", template.Name);
                        cmd.Parameters.AddWithValue("@Type", template.Type);
                        cmd.Parameters.AddWithValue("@ComprobanteType", template.ComprobanteType);
                        cmd.Parameters.AddWithValue("@Description", template.Description);
                        cmd.Parameters.AddWithValue("@TipoComprobante607", template.TipoComprobante607);
                        cmd.Parameters.AddWithValue("@TipoComprobanteE", template.TipoComprobanteE);
                        // Local time in a fixed-width, zero-padded format, so text comparison
                        // orders the values by time; GetDatabaseStats relies on this for
                        // MAX(LastModified).
                        cmd.Parameters.AddWithValue("@LastModified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        cmd.ExecuteNonQuery();
                    }
                }
                
                FileLogger.Info($"✅ Template guardado exitosamente: {template.Name}");
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Error guardando template {template?.Name ?? "unknown"}", ex);
                // The rethrown exception carries only the message text, without the original as
                // inner exception; the original goes to the file log above.
                throw new Exception($"Error guardando template: {ex.Message}");
            }
        }

        /// <summary>
        /// Guarda múltiples templates en una transacción
        /// </summary>
        public void SaveTemplates(List<TemplateInfo> templates)
        {
            EnsureInitialized();
            
            try
            {
                FileLogger.Separator("GUARDADO MÚLTIPLES TEMPLATES");
                // The null-conditional count keeps this log line working for a null list; the
                // foreach below then throws inside the transaction and the rollback path runs.
                FileLogger.Info($"Guardando {templates?.Count ?? 0} templates en base de datos");
                
                using (var conn = GetConnection())
                {
                    // All rows commit together or none do: one failing template rolls back every
                    // row already written in this call.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            FileLogger.Debug("Iniciando transacción para guardado de templates");
                            
                            string sql = @"
                                INSERT OR REPLACE INTO Templates 
                                (ListID, Name, Type, ComprobanteType, Description, TipoComprobante607, TipoComprobanteE, LastModified)
                                VALUES (@ListID, @Name, @Type, @ComprobanteType, @Description, @TipoComprobante607, @TipoComprobanteE, @LastModified)";

                            // One command is reused for the whole batch; its parameters are
                            // cleared and added again for each template, so no value from the
                            // previous row carries over.
                            using (var cmd = new SQLiteCommand(sql, conn))
                            {
                                int savedCount = 0;
                                foreach (var template in templates)
                                {
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddWithValue("@ListID", template.ListID);
                                    cmd.Parameters.AddWithValue("@Name", template.Name);
                                    cmd.Parameters.AddWithValue("@Type", template.Type);
                                    cmd.Parameters.AddWithValue("@ComprobanteType", template.ComprobanteType);
                                    cmd.Parameters.AddWithValue("@Description", template.Description);
                                    cmd.Parameters.AddWithValue("@TipoComprobante607", template.TipoComprobante607);
                                    cmd.Parameters.AddWithValue("@TipoComprobanteE", template.TipoComprobanteE);
                                    // Each row gets its own timestamp, taken when it is written,
                                    // so rows in one batch can differ by a second.
                                    cmd.Parameters.AddWithValue("@LastModified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                                    cmd.ExecuteNonQuery();
                                    savedCount++;
                                    
                                    // Progress is logged every tenth row. With 25 templates it
                                    // logs at 10 and 20, and the final total appears in the
                                    // success message after commit.
                                    if (savedCount % 10 == 0)
                                        FileLogger.Debug($"Guardados {savedCount}/{templates.Count} templates...");
                                }
                            }

                            // Reached only after every template was written; an empty list commits
                            // nothing and still logs success with a count of 0.
                            transaction.Commit();
                            FileLogger.Info($"✅ {templates.Count} templates guardados exitosamente");
                            FileLogger.Separator("");
                        }
                        catch
                        {
                            FileLogger.Error("Error en transacción de templates, realizando rollback");
                            // Rolls back, then rethrows the original, which the outer catch logs
                            // and wraps once more.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Error("Error guardando templates", ex);
                throw new Exception($"Error guardando templates: {ex.Message}");
            }
        }

        /// <summary>
        /// Carga un template por su ListID
        /// </summary>
        public TemplateInfo LoadTemplate(string listID)
        {
            EnsureInitialized();
            
            try
            {
                using (var conn = GetConnection())
                {
                    string sql = "SELECT * FROM Templates WHERE ListID = @ListID";
                    
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        // An unknown ListID leaves the reader empty, and the method returns null
                        // rather than throwing.
                        cmd.Parameters.AddWithValue("@ListID", listID);
                        
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // NULL columns come back as empty strings, because the reader
                                // yields DBNull for them and DBNull converts to an empty string.
                                // LastModified is read by SELECT * but not copied into the result.
                                return new TemplateInfo
                                {
                                    ListID = reader["ListID"].ToString(),
                                    Name = reader["Name"].ToString(),
                                    Type = reader["Type"].ToString(),
                                    ComprobanteType = reader["ComprobanteType"].ToString(),
                                    Description = reader["Description"].ToString(),
                                    TipoComprobante607 = reader["TipoComprobante607"].ToString(),
                                    TipoComprobanteE = reader["TipoComprobanteE"]?.ToString() ?? string.Empty
                                };
                            }
                        }
                    }
                }
                
                return null; // No encontrado
            }
            catch (Exception ex)
            {
                // Any database error, including a missing Templates table, ends here wrapped with
                // this prefix; the not-found case never reaches this catch.
                throw new Exception($"Error cargando template: {ex.Message}");
            }
        }

        /// <summary>
        /// Carga todos los templates
        /// </summary>
        public List<TemplateInfo> LoadAllTemplates()
        {
            EnsureInitialized();
            
            try
            {
                var templates = new List<TemplateInfo>();
                
                using (var conn = GetConnection())
                {
                    // Sorted by Name with SQLite's default binary collation, so uppercase names
                    // come before lowercase ones; an empty table gives an empty list, not null.
                    string sql = "SELECT * FROM Templates ORDER BY Name";
                    
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                templates.Add(new TemplateInfo
                                {
                                    ListID = reader["ListID"].ToString(),
                                    Name = reader["Name"].ToString(),
                                    Type = reader["Type"].ToString(),
                                    ComprobanteType = reader["ComprobanteType"].ToString(),
                                    Description = reader["Description"].ToString(),
                                    TipoComprobante607 = reader["TipoComprobante607"].ToString(),
                                    TipoComprobanteE = reader["TipoComprobanteE"]?.ToString() ?? string.Empty
                                });
                            }
                        }
                    }
                }
                
                return templates;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error cargando templates: {ex.Message}");
            }
        }

        /// <summary>
        /// Actualiza únicamente el campo TipoComprobante607 de un template especifico
        /// </summary>
        public void UpdateTipoComprobante607(string listID, string tipoComprobante607)
        {
            EnsureInitialized();
            
            try
            {
                using (var conn = GetConnection())
                {
                    // Changes only the two named columns, unlike the save methods, which rewrite
                    // the whole row.
                    string sql = @"
                        UPDATE Templates 
                        SET TipoComprobante607 = @TipoComprobante607, LastModified = @LastModified
                        WHERE ListID = @ListID";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@ListID", listID);
                        cmd.Parameters.AddWithValue("@TipoComprobante607", tipoComprobante607);
                        cmd.Parameters.AddWithValue("@LastModified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        int rowsAffected = cmd.ExecuteNonQuery();
                        // Zero rows means no template has that ListID. The exception thrown here
                        // is caught just below and wrapped again, so callers see this method's
                        // prefix followed by the not-found message.
                        if (rowsAffected == 0)
                        {
                            throw new Exception($"No se encontró el template con ListID: {listID}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error actualizando tipo de comprobante 607: {ex.Message}");
            }
        }

        /// <summary>
        /// Actualiza el campo TipoComprobanteE de un template especifico
        /// </summary>
        public void UpdateTipoComprobanteE(string listID, string tipoComprobanteE)
        {
            EnsureInitialized();
            
            try
            {
                using (var conn = GetConnection())
                {
                    string sql = @"
                        UPDATE Templates 
                        SET TipoComprobanteE = @TipoComprobanteE, LastModified = @LastModified
                        WHERE ListID = @ListID";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@ListID", listID);
                        cmd.Parameters.AddWithValue("@TipoComprobanteE", tipoComprobanteE);
                        cmd.Parameters.AddWithValue("@LastModified", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        int rowsAffected = cmd.ExecuteNonQuery();
                        // Same pattern as UpdateTipoComprobante607 but for the E field; an unknown
                        // ListID fails the same way, with this method's own prefix.
                        if (rowsAffected == 0)
                        {
                            throw new Exception($"No se encontró el template con ListID: {listID}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error actualizando tipo de comprobante E: {ex.Message}");
            }
        }

        /// <summary>
        /// Elimina un template por su ListID
        /// </summary>
        public void DeleteTemplate(string listID)
        {
            EnsureInitialized();
            
            try
            {
                using (var conn = GetConnection())
                {
                    string sql = "DELETE FROM Templates WHERE ListID = @ListID";
                    
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@ListID", listID);
                        // Deleting a ListID that does not exist affects no rows and returns
                        // without error, unlike the update methods.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error eliminando template: {ex.Message}");
            }
        }

        /// <summary>
        /// Obtiene estadísticas de la base de datos
        /// </summary>
        public Dictionary<string, object> GetDatabaseStats()
        {
            EnsureInitialized();
            
            try
            {
                var stats = new Dictionary<string, object>();
                
                using (var conn = GetConnection())
                {
                    // Contar templates
                    string countSql = "SELECT COUNT(*) FROM Templates";
                    using (var cmd = new SQLiteCommand(countSql, conn))
                    {
                        // COUNT(*) always yields one row, so ExecuteScalar returns a number even
                        // for an empty table.
                        stats["TotalTemplates"] = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    
                    // Última actualización
                    string lastModSql = "SELECT MAX(LastModified) FROM Templates";
                    using (var cmd = new SQLiteCommand(lastModSql, conn))
                    {
                        var result = cmd.ExecuteScalar();
                        // MAX over no rows gives SQL NULL, which arrives as DBNull and is stored
                        // as plain null. Because LastModified is zero-padded text, the largest
                        // text value is also the latest time.
                        stats["LastModified"] = result != DBNull.Value ? result : null;
                    }
                    
                    // Tamaño del archivo
                    if (File.Exists(dbPath))
                    {
                        // Size is added only when a file exists at dbPath. In provider mode dbPath
                        // is null, File.Exists returns false, and the dictionary holds just the
                        // two other keys.
                        var fileInfo = new FileInfo(dbPath);
                        stats["DatabaseSize"] = fileInfo.Length;
                    }
                }
                
                return stats;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error obteniendo estadísticas: {ex.Message}");
            }
        }

        /// <summary>
        /// Prueba la conexión a la base de datos
        /// </summary>
        public bool TestDatabaseConnection()
        {
            // Returns false instead of throwing when uninitialized, unlike the data methods that
            // go through EnsureInitialized.
            if (!isInitialized)
            {
                System.Diagnostics.Debug.WriteLine("TestDatabaseConnection: Base de datos no inicializada");
                return false;
            }

            try
            {
                using (var conn = GetConnection())
                {
                    // Verificar que podemos hacer una consulta simple
                    string sql = "SELECT COUNT(*) FROM Templates";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        // Success only proves the Templates table can be counted; any exception,
                        // from opening to querying, gives false.
                        var result = cmd.ExecuteScalar();
                        System.Diagnostics.Debug.WriteLine($"TestDatabaseConnection: Tabla Templates tiene {result} registros");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"TestDatabaseConnection ERROR: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Ejecuta una consulta SQL sin retorno de datos (INSERT, UPDATE, DELETE)
        /// </summary>
        public void ExecuteNonQuery(string sql, params object[] parameters)
        {
            // Parameters bind by position as @0, @1 and so on, so SQL passed here must use those
            // names; RecordCheckPrinted, for example, uses @0 once and @1 twice.
            EnsureInitialized();
            
            try
            {
                using (var conn = GetConnection())
                {
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        if (parameters != null)
                        {
                            for (int i = 0; i < parameters.Length; i++)
                            {
                                // Null arguments are added as they are, without the DBNull
                                // substitution that ExecuteScalar does.
                                cmd.Parameters.AddWithValue($"@{i}", parameters[i]);
                            }
                        }
                        
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers get only the message text, wrapped with this prefix, without an inner
                // exception.
                throw new Exception($"Error ejecutando ExecuteNonQuery: {ex.Message}");
            }
        }

        /// <summary>
        /// Ejecuta una consulta SQL que retorna un valor escalar (COUNT, MAX, MIN, etc.)
        /// </summary>
        public object ExecuteScalar(string sql, params object[] parameters)
        {
            // Parameter names here are @param0, @param1 and so on, unlike the @0 form of
            // ExecuteNonQuery and ExecuteQuery, so the SQL must match the method it is sent to.
            EnsureInitialized();
            
            try
            {
                using (var conn = GetConnection())
                {
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        if (parameters != null)
                        {
                            for (int i = 0; i < parameters.Length; i++)
                            {
                                // Null arguments become DBNull.Value, so they bind as SQL NULL.
                                cmd.Parameters.AddWithValue($"@param{i}", parameters[i] ?? DBNull.Value);
                            }
                        }
                        
                        // Gives null when the query returns no row and DBNull when the first
                        // column of the first row is NULL; GetCheckPrintCount checks for both.
                        return cmd.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error executing scalar query: {ex.Message}");
                throw new Exception($"Error executing scalar query: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Retorna la cantidad de veces que se ha impreso el cheque de esta transacción. 0 = no impreso.
        /// </summary>
        public int GetCheckPrintCount(string paymentTxnID)
        {
            // A null or empty ID returns 0 without touching the database.
            if (string.IsNullOrEmpty(paymentTxnID)) return 0;
            try
            {
                // Uses the @param0 name that ExecuteScalar expects; a missing row comes back as
                // null and maps to 0.
                var result = ExecuteScalar("SELECT PrintCount FROM CheckPrintHistory WHERE PaymentTxnID = @param0", paymentTxnID);
                if (result == null || result == DBNull.Value) return 0;
                return Convert.ToInt32(result);
            }
            catch
            {
                // Every failure, including the uninitialized-manager error raised inside
                // ExecuteScalar, is reported as a count of 0, the same as never printed.
                return 0;
            }
        }

        /// <summary>
        /// Registra una impresión de cheque para la transacción. Primera impresión = 1, la segunda = 2.
        /// </summary>
        public void RecordCheckPrinted(string paymentTxnID)
        {
            // Null or empty IDs are ignored, so nothing is recorded for them.
            if (string.IsNullOrEmpty(paymentTxnID)) return;
            try
            {
                // Upsert keyed by PaymentTxnID: the first call inserts PrintCount 1 and each later
                // call for the same ID adds one, so the second print leaves 2. Both the insert and
                // the update store the same UTC round-trip timestamp, bound as @1.
                ExecuteNonQuery(@"
                    INSERT INTO CheckPrintHistory (PaymentTxnID, PrintCount, LastPrintedAt)
                    VALUES (@0, 1, @1)
                    ON CONFLICT(PaymentTxnID) DO UPDATE SET
                        PrintCount = PrintCount + 1,
                        LastPrintedAt = @1",
                    paymentTxnID, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception ex)
            {
                // Errors, including an uninitialized manager, are logged and dropped, so a failed
                // record leaves the count unchanged and the caller is not told.
                System.Diagnostics.Debug.WriteLine($"RecordCheckPrinted error: {ex.Message}");
            }
        }

        /// <summary>
        /// Verifica si una tabla existe en la base de datos
        /// </summary>
        public bool TableExists(string tableName)
        {
            EnsureInitialized();
            
            try
            {
                // Matches only entries of type table in sqlite_master, so a view or index with
                // that name gives false, and the name comparison is case-sensitive. The name binds
                // as @0, as ExecuteQuery expects.
                string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name=@0";
                // A null name is sent as an empty string, which matches no table.
                var result = ExecuteQuery(sql, tableName ?? string.Empty);
                return result != null && result.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error verificando existencia de tabla {tableName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Ejecuta una o varias operaciones dentro de una transacción. Si work lanza, se hace rollback.
        /// </summary>
        public void ExecuteInTransaction(System.Action<SQLiteConnection, SQLiteTransaction> work)
        {
            // The delegate is checked before initialization, so a null work argument fails with
            // ArgumentNullException even on an uninitialized manager.
            if (work == null) throw new ArgumentNullException(nameof(work));
            EnsureInitialized();
            using (var conn = GetConnection())
            {
                using (var transaction = conn.BeginTransaction())
                {
                    // work must run its commands on the connection and transaction it receives;
                    // the other public methods here open their own connection and take no
                    // transaction. Exceptions from work pass through unwrapped, Commit is skipped,
                    // and the transaction is disposed.
                    work(conn, transaction);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Obtiene los mapeos de métodos de pago (QuickBooks Payment Methods a Formato 607).
        /// Si la consulta falla, retorna una lista vacía.
        /// </summary>
        public List<PaymentMethodMapping> GetPaymentMethodMappings()
        {
            // Runs outside the try, so an uninitialized manager throws here instead of getting the
            // empty list that the catch returns for other failures.
            EnsureInitialized();
            
            try
            {
                // PaymentMethodMappings is not among the tables CreateTables builds; if it is
                // absent, the query throws and the method returns an empty list.
                string sql = "SELECT * FROM PaymentMethodMappings ORDER BY QBPaymentMethodName";
                
                DataTable result = ExecuteQuery(sql);
                
                List<PaymentMethodMapping> mappings = new List<PaymentMethodMapping>();
                foreach (DataRow row in result.Rows)
                {
                    // Convert.ToDateTime throws on a NULL or unparsable CreatedAt or UpdatedAt;
                    // since the catch covers the whole loop, one such row empties the entire
                    // result rather than being skipped.
                    mappings.Add(new PaymentMethodMapping
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        QBPaymentMethodListID = row["QBPaymentMethodListID"].ToString(),
                        QBPaymentMethodName = row["QBPaymentMethodName"].ToString(),
                        Formato607Category = row["Formato607Category"].ToString(),
                        CreatedAt = Convert.ToDateTime(row["CreatedAt"]),
                        UpdatedAt = Convert.ToDateTime(row["UpdatedAt"])
                    });
                }
                
                return mappings;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error obteniendo mapeos de métodos de pago: {ex.Message}");
                return new List<PaymentMethodMapping>();
            }
        }

        /// <summary>
        /// Ejecuta una consulta SQL y retorna un DataTable
        /// </summary>
        public DataTable ExecuteQuery(string sql, params object[] parameters)
        {
            EnsureInitialized();
            
            try
            {
                using (var conn = GetConnection())
                {
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        // Agregar parámetros si existen
                        if (parameters != null)
                        {
                            for (int i = 0; i < parameters.Length; i++)
                            {
                                // Positional names @0, @1 and so on, as in ExecuteNonQuery.
                                cmd.Parameters.AddWithValue($"@{i}", parameters[i]);
                            }
                        }
                        
                        DataTable dataTable = new DataTable();
                        using (var adapter = new SQLiteDataAdapter(cmd))
                        {
                            // Fill reads every row into memory before the connection is disposed,
                            // so the returned table stays usable after the method returns.
                            adapter.Fill(dataTable);
                        }
                        
                        return dataTable;
                    }
                }
            }
            catch (Exception ex)
            {
                // Like the other data methods, callers get only the message text under this
                // prefix.
                throw new Exception($"Error ejecutando ExecuteQuery: {ex.Message}");
            }
        }

        /// <summary>
        /// Holds no connection or other resource, because every method disposes its own connection,
        /// so calling this has no effect.
        /// </summary>
        public void Dispose()
        {
            // No es necesario hacer nada especial, las conexiones se cierran automáticamente
        }
    }
}
