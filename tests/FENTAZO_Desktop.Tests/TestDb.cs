using FENTAZO_Desktop;

/// <summary>
/// A fresh company (tenant) database, set up the way the app sets one up without QuickBooks:
/// control plane, default company, multi-tenant connection provider, then every table.
/// </summary>
internal static class TestDb
{
    public static DatabaseManager Create()
    {
        // The shared data folder (control.db and the tenant databases) lives under %PUBLIC%.
        Environment.SetEnvironmentVariable("PUBLIC", Path.Combine(Path.GetTempPath(), "fentazo_test_" + Guid.NewGuid().ToString("N")));
        var context = new CompanyContextManager(new ControlPlane());
        context.SetDefaultCompany();
        var db = new DatabaseManager(new MultiTenantConnectionProvider(context));
        DatabaseInitializer.CreateAllRequiredTables(db);
        return db;
    }
}
