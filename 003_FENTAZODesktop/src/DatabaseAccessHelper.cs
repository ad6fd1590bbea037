using System;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Acceso estático a la base de datos de la empresa actual, a través de
    /// MultiTenantDatabaseService.
    /// </summary>
    public static class DatabaseAccessHelper
    {
        /// <summary>
        /// Throws InvalidOperationException while no company database has been initialized.
        /// </summary>
        public static DatabaseManager GetDatabaseManager()
        {
            var service = MultiTenantDatabaseService.Instance;
            if (!service.IsInitialized || service.DatabaseManager == null)
                throw new InvalidOperationException("No hay empresa activa. Conecte a QuickBooks primero.");
            return service.DatabaseManager;
        }

        public static string GetCurrentCompanyInfo()
        {
            var service = MultiTenantDatabaseService.Instance;
            return service.IsInitialized
                ? $"{service.CurrentCompanyKey} ({service.GetCurrentDatabasePath()})"
                : "(sin empresa activa)";
        }

        public static void ExecuteDatabaseOperation(Action<DatabaseManager> operation)
        {
            operation(GetDatabaseManager());
        }
    }
}
