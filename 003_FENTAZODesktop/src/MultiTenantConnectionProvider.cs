/*
 * Hands out SQLite connections for whichever company CompanyContextManager currently marks as
 * active. The key is read on every call, so connections requested after a company switch go to the
 * new company's database. Each call opens a fresh connection that the caller must dispose.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;

namespace FENTAZO_Desktop
{
    public sealed class MultiTenantConnectionProvider : IConnectionProvider
    {
        private readonly CompanyContextManager _contextManager;
        private long _connectionsOpened;

        public MultiTenantConnectionProvider(CompanyContextManager contextManager)
        {
            _contextManager = contextManager ?? throw new ArgumentNullException(nameof(contextManager));
            Debug.WriteLine("[MultiTenantConnectionProvider] Initialized");
        }

        public SQLiteConnection GetConnection()
        {
            var companyKey = _contextManager.CurrentCompanyKey;
            if (string.IsNullOrEmpty(companyKey))
                throw new InvalidOperationException("No hay empresa activa. Conecte a QuickBooks primero.");

            // Counts requests over the provider's lifetime and never decreases, so it is not the
            // number of connections open now.
            _connectionsOpened++;
            Debug.WriteLine($"[MultiTenantConnectionProvider] Getting connection for company: {companyKey}. Open count={_connectionsOpened}");
            FileLogger.Debug($"Conexión SQLite solicitada para empresa {companyKey}. Total conexiones abiertas por provider: {_connectionsOpened}");
            
            return _contextManager.OpenCompanyConnection(companyKey);
        }

        public string GetCurrentCompanyKey() => _contextManager.CurrentCompanyKey;

        public string GetCurrentDatabasePath() => _contextManager.GetCurrentDatabasePath();
    }
}
