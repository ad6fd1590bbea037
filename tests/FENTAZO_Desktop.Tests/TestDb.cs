using FENTAZO_Desktop;

/// <summary>
/// A fresh tenant database set up the way the app sets one up.
/// </summary>
internal static class TestDb
{
    public static DatabaseManager Create()
    {
        string path = Path.Combine(Path.GetTempPath(), "fentazo_test_" + Guid.NewGuid().ToString("N") + ".db");
#pragma warning disable CS0618 // the path constructor is the one a single-file database takes
        var db = new DatabaseManager(path);
#pragma warning restore CS0618
        db.InitializeDatabase();
        DatabaseInitializer.CreateAllRequiredTables(db);
        return db;
    }
}
