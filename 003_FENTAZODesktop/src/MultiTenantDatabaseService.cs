/*
 * Provides one process-wide entry point that wires the multi-tenant database parts together: a
 * control plane, a company context, a connection provider over that context and a DatabaseManager
 * over the provider. One of the two initialize methods must run first. With QuickBooks it selects
 * the company behind the open file; without it, it selects a fixed default company. Both then
 * create all required tables through the DatabaseManager and mark the service initialized only
 * after every step succeeds. Later calls to either method return at once, so the first successful
 * one decides the company for the rest of the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop
{
    public sealed class MultiTenantDatabaseService
    {
        /// <summary>
        /// Created lazily by Instance.
        /// </summary>
        private static MultiTenantDatabaseService _instance;
        private static readonly object _lock = new object();
        
        /// <summary>
        /// Replaced on every initialize attempt that passes the _isInitialized check, so objects
        /// left by a failed attempt are overwritten by the next one.
        /// </summary>
        private ControlPlane _controlPlane;
        private CompanyContextManager _contextManager;
        private IConnectionProvider _connectionProvider;
        private DatabaseManager _databaseManager;
        /// <summary>
        /// Set last in each initialize method, so an exception leaves it false and a retry runs the
        /// whole sequence again.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Control explícito de la migración legacy desde TemplatesConfig.db hacia las DB multi-tenant.
        /// Por defecto está DESACTIVADA para no seguir tocando archivos legacy. Ver docs/LEGACY_DATABASE.md.
        /// </summary>
        private static readonly bool RunLegacyTemplatesConfigMigration = false;

        /// <summary>
        /// Instancia singleton del servicio
        /// </summary>
        public static MultiTenantDatabaseService Instance
        {
            get
            {
                // The outer test avoids locking once the instance exists. The inner test stops two
                // threads that both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new MultiTenantDatabaseService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// DatabaseManager disponible después de inicializar
        /// </summary>
        public DatabaseManager DatabaseManager => _databaseManager;

        /// <summary>
        /// Indica si el servicio está inicializado
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Obtiene la empresa actualmente activa
        /// </summary>
        public string CurrentCompanyKey => _contextManager?.CurrentCompanyKey;

        /// <summary>
        /// Private, so Instance is the only way to obtain the service.
        /// </summary>
        private MultiTenantDatabaseService() { }

        /// <summary>
        /// Inicializa el servicio con QuickBooks
        /// </summary>
        public void Initialize(QBSDKManager qbManager)
        {
            // A flag set by either initialize method makes both return immediately.
            if (_isInitialized)
            {
                Debug.WriteLine("[MultiTenantDatabaseService] Ya está inicializado");
                return;
            }

            try
            {
                Debug.WriteLine("=== MultiTenantDatabaseService.Initialize ===");
                FileLogger.Info("=== MultiTenantDatabaseService.Initialize (con QuickBooks) ===");
                
                // 1. Inicializar ControlPlane
                _controlPlane = new ControlPlane();
                
                // 2. Inicializar contexto del CompanyContextManager
                _contextManager = new CompanyContextManager(_controlPlane);
                // Throws when QuickBooks cannot report the company file path. The catch below logs
                // and rethrows, so the service stays uninitialized.
                var (companyKey, dbPath) = _contextManager.DetermineAndSetCurrentCompany(qbManager);
                
                Debug.WriteLine($"✓ Empresa activa: {companyKey}");
                Debug.WriteLine($"✓ DB Path: {dbPath}");
                FileLogger.Info($"Empresa activa: {companyKey}");
                FileLogger.Info($"Ruta de base de datos: {dbPath}");

                // 3. Migración opcional de TemplatesConfig.db legacy → tenants (ACTUALMENTE DESACTIVADA, SOLO ARCHIVO)
                if (RunLegacyTemplatesConfigMigration)
                {
                    // Checked in order, the shared data folder first and then AppData, and the
                    // first existing file is used. When GetSharedDataPath itself fell back to
                    // AppData, both entries are the same path.
                    var legacyCandidates = new[]
                    {
                        Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "TemplatesConfig.db"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENTAZO_Desktop", "TemplatesConfig.db")
                    };

                    string legacyPath = null;
                    foreach (var p in legacyCandidates)
                    {
                        if (File.Exists(p)) { legacyPath = p; break; }
                    }

                    if (!string.IsNullOrEmpty(legacyPath))
                    {
                        Debug.WriteLine("[MultiTenantDatabaseService] Detectada TemplatesConfig.db legacy...");
                        // The same tenant connection is checked by HasBeenMigrated and receives
                        // the copied data, and it is disposed when the block ends.
                        using (var target = _contextManager.OpenCompanyConnection(companyKey))
                        {
                            if (!LegacyMigrator.HasBeenMigrated(target))
                            {
                                Debug.WriteLine("[MultiTenantDatabaseService] Iniciando migración de datos legacy...");
                                MigrateLegacyDatabase(legacyPath, target);
                            }
                            else Debug.WriteLine("[MultiTenantDatabaseService] Migración legacy ya realizada anteriormente");
                        }
                    }
                    else Debug.WriteLine("[MultiTenantDatabaseService] No se encontró TemplatesConfig.db legacy");
                }
                else
                {
                    Debug.WriteLine("[MultiTenantDatabaseService] Migración legacy deshabilitada (RunLegacyTemplatesConfigMigration=false). Ver docs/LEGACY_DATABASE.md.");
                }

                // 4. Inicializar providers y DatabaseManager
                _connectionProvider = new MultiTenantConnectionProvider(_contextManager);
                // The manager is built over the provider instead of over a single connection.
                _databaseManager = new DatabaseManager(_connectionProvider);

                // Inicialización centralizada de todas las tablas y migraciones para la empresa actual
                DatabaseInitializer.CreateAllRequiredTables(_databaseManager);
                FileLogger.Info("Esquema y migraciones de la empresa aplicados (CreateAllRequiredTables)");

                // Reached only when company selection and table creation both succeeded; otherwise
                // the catch logs and rethrows.
                _isInitialized = true;

                Debug.WriteLine("=== Inicialización multi-tenant completada ===");
                FileLogger.Info("Base de datos multi-tenant inicializada correctamente");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"=== ERROR en inicialización multi-tenant ===");
                Debug.WriteLine($"Error: {ex.Message}");
                FileLogger.Error($"Error en inicialización multi-tenant (con QuickBooks)", ex);
                throw;
            }
        }

        /// <summary>
        /// Inicializa el servicio sin QuickBooks (modo fallback)
        /// </summary>
        public void InitializeWithoutQB()
        {
            if (_isInitialized)
            {
                Debug.WriteLine("[MultiTenantDatabaseService] Ya está inicializado");
                return;
            }

            try
            {
                Debug.WriteLine("=== MultiTenantDatabaseService.InitializeWithoutQB ===");
                FileLogger.Info("=== MultiTenantDatabaseService.InitializeWithoutQB (sin QuickBooks) ===");
                
                // 1. Inicializar ControlPlane
                _controlPlane = new ControlPlane();
                
                // 2. Establecer empresa por defecto
                _contextManager = new CompanyContextManager(_controlPlane);
                // SetDefaultCompany has already opened one connection, so the default database
                // file and its baseline exist before the tables are created.
                var (companyKey, dbPath) = _contextManager.SetDefaultCompany();
                
                Debug.WriteLine($"✓ Empresa por defecto: {companyKey}");
                Debug.WriteLine($"✓ DB Path: {dbPath}");
                FileLogger.Info($"Empresa por defecto: {companyKey}");
                FileLogger.Info($"Ruta de base de datos: {dbPath}");

                // 3. Inicializar providers y DatabaseManager
                _connectionProvider = new MultiTenantConnectionProvider(_contextManager);
                _databaseManager = new DatabaseManager(_connectionProvider);

                // Inicialización centralizada de todas las tablas y migraciones para la empresa actual
                DatabaseInitializer.CreateAllRequiredTables(_databaseManager);
                FileLogger.Info("Esquema y migraciones de la empresa aplicados (CreateAllRequiredTables, sin QB)");
                
                // Verificar que la conexión funciona
                if (_databaseManager.TestDatabaseConnection())
                {
                    Debug.WriteLine("[MultiTenantDatabaseService] Conexión verificada exitosamente");
                    FileLogger.Info("Conexión a la base de datos verificada correctamente");
                }
                else
                {
                    Debug.WriteLine("[MultiTenantDatabaseService] Advertencia: TestDatabaseConnection falló");
                    FileLogger.Warning("TestDatabaseConnection falló - la base de datos puede no estar lista");
                }

                _isInitialized = true;

                Debug.WriteLine("=== Inicialización multi-tenant sin QB completada ===");
                FileLogger.Info("Base de datos multi-tenant (sin QB) inicializada");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"=== ERROR en inicialización multi-tenant sin QB ===");
                Debug.WriteLine($"Error: {ex.Message}");
                FileLogger.Error($"Error en inicialización multi-tenant sin QuickBooks", ex);
                throw;
            }
        }

        /// <summary>
        /// Migra datos de la base de datos legacy a la nueva empresa
        /// </summary>
        private void MigrateLegacyDatabase(string legacyPath, System.Data.SQLite.SQLiteConnection targetConn)
        {
            try
            {
                // An exception from the copy is swallowed, so initialization continues. The rename
                // below is then skipped and the legacy file keeps its name.
                LegacyMigrator.MigrateAllTables(legacyPath, targetConn);
                
                // Renombrar la base de datos legacy para evitar migraciones futuras
                var backupPath = legacyPath + ".migrated";
                // Renaming to .migrated takes the file out of the candidate list on later runs. An
                // older .migrated copy is deleted first because File.Move fails when the target
                // already exists.
                try
                {
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }
                    File.Move(legacyPath, backupPath);
                    Debug.WriteLine($"[MultiTenantDatabaseService] Legacy DB renombrada a: {backupPath}");
                }
                catch (Exception renameEx)
                {
                    // Only logged, so the file stays a candidate on the next run.
                    Debug.WriteLine($"[MultiTenantDatabaseService] No se pudo renombrar legacy DB: {renameEx.Message}");
                }
                
                Debug.WriteLine("[MultiTenantDatabaseService] Migración completada exitosamente");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MultiTenantDatabaseService] ERROR en migración: {ex.Message}");
                // No fallar completamente, continuar sin migrar
            }
        }

        /// <summary>
        /// Obtiene la ruta de la base de datos actual
        /// </summary>
        public string GetCurrentDatabasePath()
        {
            try
            {
                // Returns null before a successful initialization, even if a failed attempt
                // already created a context manager.
                if (!IsInitialized || _contextManager == null)
                {
                    return null;
                }
                
                return _contextManager.GetCurrentDatabasePath();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MultiTenantDatabaseService] Error obteniendo ruta de BD actual: {ex.Message}");
                return null;
            }
        }
    }
}
