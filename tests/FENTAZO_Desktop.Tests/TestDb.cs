using System.Data.SQLite;
using FENTAZO_Desktop;

/// <summary>
/// A fresh tenant database set up the way the app sets one up: a DatabaseManager over a connection
/// provider for the company's file (as MultiTenantDatabaseService does), then CreateAllRequiredTables.
/// The path constructor's InitializeDatabase sets Windows ACLs, which .NET 10 on Linux lacks.
/// </summary>
internal static class TestDb
{
    public static DatabaseManager Create()
    {
        string path = Path.Combine(Path.GetTempPath(), "fentazo_test_" + Guid.NewGuid().ToString("N") + ".db");
        var db = new DatabaseManager(new FileProvider(path));
        DatabaseInitializer.CreateAllRequiredTables(db);
        return db;
    }

    private sealed class FileProvider(string path) : IConnectionProvider
    {
        public SQLiteConnection GetConnection()
        {
            var connection = new SQLiteConnection("Data Source=" + path + ";Version=3;");
            connection.Open();
            return connection;
        }

        public string GetCurrentCompanyKey() => "TEST";

        public string GetCurrentDatabasePath() => path;
    }
}
