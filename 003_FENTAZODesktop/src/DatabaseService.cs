using System;
using System.Data.SQLite;
using System.IO;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Servicio centralizado para acceso a la base de datos
    /// Proporciona una instancia singleton y métodos de acceso seguro
    /// @deprecated Este servicio está obsoleto. Use MultiTenantDatabaseService y DatabaseAccessHelper en su lugar.
    /// El sistema multi-tenant proporciona aislamiento de datos por empresa QuickBooks.
    /// </summary>
    [Obsolete("Este servicio está obsoleto. Use MultiTenantDatabaseService y DatabaseAccessHelper en su lugar. El sistema multi-tenant proporciona aislamiento de datos por empresa QuickBooks.", false)]
    public class DatabaseService
    {
        /// <summary>
        /// Created lazily on first access to Instance and kept for the life of the process. Dispose
        /// clears the manager but not this instance.
        /// </summary>
        private static DatabaseService _instance;
        private DatabaseManager _databaseManager;
        private bool _isInitialized;
        private string _databasePath;

        /// <summary>
        /// Instancia singleton del servicio de base de datos
        /// </summary>
        public static DatabaseService Instance
        {
            get { return _instance ?? (_instance = new DatabaseService()); }
        }

        /// <summary>
        /// Manager de base de datos
        /// </summary>
        public DatabaseManager DatabaseManager
        {
            get { return _databaseManager; }
        }

        /// <summary>
        /// Indica si la base de datos está inicializada
        /// </summary>
        public bool IsInitialized
        {
            get { return _isInitialized; }
        }

        /// <summary>
        /// Ruta de la base de datos
        /// </summary>
        public string DatabasePath
        {
            get { return _databasePath; }
        }

        /// <summary>
        /// Constructor privado (singleton)
        /// </summary>
        private DatabaseService()
        {
            _isInitialized = false;
        }

        /// <summary>
        /// Inicializa el servicio de base de datos con estrategia de fallback inteligente
        /// CRÍTICO: Este método debe ejecutarse en el hilo principal de arranque, nunca en hilos secundarios
        /// </summary>
        public void Initialize()
        {
            // Repeat calls do nothing once a run has succeeded. A failed run leaves the flag
            // false, so the next call starts over from step 1.
            if (_isInitialized)
            {
                System.Diagnostics.Debug.WriteLine("DatabaseService ya está inicializado");
                return;
            }

            System.Diagnostics.Debug.WriteLine("=== INICIO DatabaseService.Initialize ===");
            System.Diagnostics.Debug.WriteLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            try
            {
                // PASO 1: Inicializar base de datos con fallback inteligente
                System.Diagnostics.Debug.WriteLine("PASO 1: Inicializando base de datos con fallback...");
                _databaseManager = DatabaseInitializer.InitializeDatabaseWithFallback();

                // Obtener ruta de la base de datos (si existe)
                _databasePath = _databaseManager.DatabaseExists
                    ? Path.Combine(CompanyKeyUtil.GetSharedDataPath(), "TemplatesConfig.db")
                    : "Unknown";

                // The path is kept only for display and status. When the file does not exist it is
                // the literal "Unknown", not null.
                System.Diagnostics.Debug.WriteLine($"Base de datos inicializada en: {_databasePath}");

                // PASO 2: Crear todas las tablas necesarias que puedan estar faltando
                System.Diagnostics.Debug.WriteLine("PASO 2: Creando todas las tablas necesarias...");
                // This must follow step 1, because CreateAllRequiredTables throws unless the
                // manager exists and reports itself initialized.
                CreateAllRequiredTables();

                // PASO 3: Verificar integridad básica
                System.Diagnostics.Debug.WriteLine("PASO 3: Verificando integridad final...");
                // This check runs after table creation, so the flag below is set only when the
                // manager, its tables and a live connection have all succeeded.
                if (!_databaseManager.TestDatabaseConnection())
                {
                    throw new Exception("La base de datos no responde correctamente después de la inicialización");
                }

                _isInitialized = true;
                System.Diagnostics.Debug.WriteLine("=== FIN DatabaseService.Initialize - EXITOSO ===");
                System.Diagnostics.Debug.WriteLine($"Base de datos lista: {_databasePath}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"=== ERROR en DatabaseService.Initialize ===");
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"StackTrace: {ex.StackTrace}");

                // Limpiar en caso de error
                _databaseManager?.Dispose();
                // Nulling the manager makes GetDatabaseStatus report it as not initialized instead
                // of reaching a disposed object.
                _databaseManager = null;
                // The original exception stays as InnerException and the messages nest, for
                // example "Error crítico inicializando base de datos: Error creando tablas
                // requeridas: <cause>".
                _isInitialized = false;

                // Re-lanzar excepción con mensaje claro
                throw new Exception($"Error crítico inicializando base de datos: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Crea todas las tablas necesarias que puedan estar faltando
        /// </summary>
        private void CreateAllRequiredTables()
        {
            // This is a precondition and not a repair: this method never creates the manager
            // itself.
            if (_databaseManager == null || !_databaseManager.IsInitialized)
            {
                throw new InvalidOperationException("DatabaseManager no está inicializado");
            }

            System.Diagnostics.Debug.WriteLine("=== INICIO CreateAllRequiredTables ===");

            try
            {
                // Usar el inicializador para crear tablas faltantes
                DatabaseInitializer.CreateAllRequiredTables(_databaseManager);

                System.Diagnostics.Debug.WriteLine("=== FIN CreateAllRequiredTables - EXITOSO ===");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("=== ERROR en CreateAllRequiredTables ===");
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
                throw new Exception($"Error creando tablas requeridas: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Obtiene el estado de la base de datos
        /// </summary>
        public DatabaseStatus GetDatabaseStatus()
        {
            // This method never throws. Each failed check returns IsAvailable false with the first
            // reason found, and an exception becomes the message too.
            var status = new DatabaseStatus();
            
            try
            {
                if (_databaseManager == null)
                {
                    status.IsAvailable = false;
                    status.Message = "DatabaseManager no inicializado";
                    return status;
                }

                if (!_databaseManager.IsInitialized)
                {
                    status.IsAvailable = false;
                    status.Message = "Base de datos no inicializada";
                    return status;
                }

                if (!_databaseManager.DatabaseExists)
                {
                    status.IsAvailable = false;
                    status.Message = "Archivo de base de datos no existe";
                    return status;
                }

                // Verificar conexión
                if (!_databaseManager.TestDatabaseConnection())
                {
                    status.IsAvailable = false;
                    status.Message = "Conexión a base de datos fallida";
                    return status;
                }

                // Verificar tablas requeridas
                string[] requiredTables = { "Templates", "SystemConfig", "Accounts", "AccountConfig606" };
                // Tables are checked in array order, so only the first missing one is named.
                foreach (var table in requiredTables)
                {
                    if (!_databaseManager.TableExists(table))
                    {
                        status.IsAvailable = false;
                        status.Message = $"Tabla '{table}' no existe";
                        return status;
                    }
                }

                status.IsAvailable = true;
                status.Message = "Base de datos operativa";
                // DatabasePath and TablesCount are filled only on success. On any failure they
                // keep their defaults, null and 0.
                status.DatabasePath = _databasePath;
                // This is the number of tables required and verified, 4, not a count of the tables
                // in the file.
                status.TablesCount = requiredTables.Length;

                return status;
            }
            catch (Exception ex)
            {
                status.IsAvailable = false;
                status.Message = $"Error verificando estado: {ex.Message}";
                return status;
            }
        }

        /// <summary>
        /// Libera recursos
        /// </summary>
        public void Dispose()
        {
            // This resets the state so Initialize can run again on the same singleton.
            _databaseManager?.Dispose();
            _databaseManager = null;
            _isInitialized = false;
        }
    }

    /// <summary>
    /// Estado de la base de datos
    /// </summary>
    public class DatabaseStatus
    {
        public bool IsAvailable { get; set; }
        public string Message { get; set; }
        public string DatabasePath { get; set; }
        public int TablesCount { get; set; }
    }
}
