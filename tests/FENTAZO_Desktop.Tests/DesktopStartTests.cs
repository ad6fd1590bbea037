/*
 * Five xUnit facts run the desktop's start-up paths against real files and local server processes.
 * The constructor points %PUBLIC% at a folder of its own and sets the licence context. xUnit
 * builds a new instance for every test, so each test gets a fresh shared-data folder. Server
 * processes a test starts go into a list that Dispose kills, and the app settings set through
 * TestHost aim the code under test at those servers. The assembly-level setting in TestHost.cs
 * turns off parallel runs, which these process-wide variables and settings need.
 */
using System.Data.SQLite;
using FENTAZO_Desktop;
using FENTAZO_Desktop.Services.Update;
using Xunit;

/// <summary>
/// Start-up of the desktop: sign-in, company database set-up, backup on close, company settings and
/// the update check.
/// </summary>
public sealed class DesktopStartTests : IDisposable
{
    private readonly string sharedData = Path.Combine(Path.GetTempPath(), "fentazo_shared_" + Guid.NewGuid().ToString("N"));
    private readonly List<System.Diagnostics.Process> servers = new();

    public DesktopStartTests()
    {
        // The shared data folder (control.db, tenant databases) lives under %PUBLIC%.
        Environment.SetEnvironmentVariable("PUBLIC", sharedData);
        // Runs before every test; the company-limit test below expects the licence set here to
        // admit a single company.
        AppLicenseContext.Set(1);
    }

    public void Dispose()
    {
        // Kill(true) takes the whole process tree, so a server that started children of its own is
        // stopped too.
        foreach (var server in servers) server.Kill(true);
        Environment.SetEnvironmentVariable("PUBLIC", null);
    }

    [Fact]
    public async Task SignIn_IsRefusedByTheLicenceServer()
    {
        // StartStub runs the stub project's built dll and returns the address it reported once
        // listening; the setting then sends sign-in there.
        var (server, url) = TestHost.StartStub("LicenseServer");
        servers.Add(server);
        TestHost.SetSetting("PocketBaseUrl", url);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new PocketBaseLicenseService().SignInAsync("usuario@empresa.do", "clave"));
        Assert.Equal("Credenciales inválidas.", error.Message);
    }

    [Fact]
    public void NewCompany_GetsItsTenantDatabase_AndTheLicenceLimitRefusesOneMore()
    {
        var controlPlane = new ControlPlane();
        var context = new CompanyContextManager(controlPlane);
        var (_, dbPath) = context.SetDefaultCompany();

        using (var conn = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
        {
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT Version FROM __Migrations", conn);
            Assert.Equal("baseline-1", cmd.ExecuteScalar());
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name = 'IX_AccountConfig606_ListID'";
            // System.Data.SQLite returns COUNT(*) as a 64-bit integer, hence 1L; an int 1 would
            // not compare equal to the boxed long.
            Assert.Equal(1L, cmd.ExecuteScalar());
        }

        // The next start finds the same company in its database, not a new empty one.
        Assert.Equal(dbPath, context.SetDefaultCompany().dbPath);

        // The licence allows one company: the one registered above.
        var error = Assert.Throws<InvalidOperationException>(
            () => controlPlane.EnsureCompanyRegistered("otra-empresa", "Otra Empresa SRL", Path.Combine(sharedData, "otra.QBW")));
        Assert.Contains("Límite de empresas", error.Message);
    }

    [Fact]
    public void CompanySettings_AreKept_AndFillTheRetentionLetterTemplate()
    {
        var db = TestDb.Create();
        string template = Path.Combine(sharedData, "plantilla.docx");
        Directory.CreateDirectory(sharedData);
        var generator = new RetentionLetterGenerator();
        generator.CreateSampleTemplate(template);
        db.SaveCompanySetting("Company_Name", "EMPRESA DEMO SRL");
        db.SaveCompanySetting("RetentionLetter_TemplatePath", template);

        string letter = Path.Combine(sharedData, "carta.docx");
        // The letter is filled from setting values read back from the database, so the text checks
        // also prove they were stored.
        generator.GenerateFromTemplate(db.GetCompanySetting("RetentionLetter_TemplatePath"),
            new Dictionary<string, string> { ["{{COMPANY_NAME}}"] = db.GetCompanySetting("Company_Name") }, letter);

        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(letter, false);
        string text = doc.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("Nombre: EMPRESA DEMO SRL", text);
        Assert.DoesNotContain("{{COMPANY_NAME}}", text);
    }

    [Fact]
    public void BackupOnClose_CopiesEveryIntervalClosesAndKeepsTheRetainedNumber()
    {
        var db = TestDb.Create();
        string dbPath = db.GetCurrentDatabasePath();
        string backups = Path.Combine(Path.GetDirectoryName(dbPath)!, "backups");
        string name = Path.GetFileNameWithoutExtension(dbPath);
        Directory.CreateDirectory(backups);
        // Two empty copies stand for earlier close backups; only their names and creation times
        // matter here.
        File.WriteAllText(Path.Combine(backups, name + "_onclose_20240101_000000.db"), "");
        Thread.Sleep(1100); // cleanup orders the copies by creation time, which may be kept in whole seconds
        File.WriteAllText(Path.Combine(backups, name + "_onclose_20240102_000000.db"), "");
        DatabaseBackupScheduler.SaveSettings(new ControlPlane(), interval: 3, retention: 2);

        // With interval 3, the first and second closes only count: the close count goes to 1, then
        // 2, and the folder still holds the two seeded copies.
        DatabaseBackupScheduler.OnApplicationClosing(() => dbPath);
        DatabaseBackupScheduler.OnApplicationClosing(() => dbPath);
        Assert.Equal(2, Directory.GetFiles(backups, "*_onclose_*").Length);

        // The third close reaches the interval and writes a new copy, making three. Retention 2
        // then drops the one created first (20240101), and the count starts again from 0.
        DatabaseBackupScheduler.OnApplicationClosing(() => dbPath);
        var kept = Directory.GetFiles(backups, "*_onclose_*").Select(Path.GetFileName).ToList();
        Assert.Equal(2, kept.Count);
        Assert.DoesNotContain(name + "_onclose_20240101_000000.db", kept);
        Assert.Equal(0, DatabaseBackupScheduler.GetCloseCount(new ControlPlane()));
    }

    [Fact]
    public async Task UpdateCheck_FindsTheNewerVersionAndDownloadsIt_AndAnEqualVersionIsNone()
    {
        string updates = Path.Combine(TestHost.RepoRoot, "stubs", "UpdateServer");
        var (server, url) = TestHost.StartStaticServer(updates);
        servers.Add(server);
        TestHost.SetSetting("UpdateManifestUrl", url + "manifest.json");

        // The served manifest names version 1.1.0, newer than the running build, so CheckAsync
        // returns it.
        var manifest = await UpdateService.CheckAsync(CancellationToken.None);
        Assert.Equal("1.1.0", manifest!.Version);
        Assert.False(UpdateRules.IsMandatory(manifest, UpdateService.CurrentVersion));
        double last = 0;
        // SyncProgress calls back on the reporting thread, unlike Progress<T>, which posts to the
        // captured context. So last holds the final report by the time DownloadAsync returns.
        string file = await UpdateService.DownloadAsync(manifest, new SyncProgress(p => last = p), CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(Path.Combine(updates, "FENTAZO_Setup.exe")), File.ReadAllBytes(file));
        Assert.Equal(1, last);

        string same = Path.Combine(sharedData, "same");
        Directory.CreateDirectory(same);
        // This manifest's version equals the running build, so the check must find no update.
        File.WriteAllText(Path.Combine(same, "manifest.json"),
            "{\"version\":\"" + UpdateService.CurrentVersion + "\",\"url\":\"FENTAZO_Setup.exe\"}");
        var (sameServer, sameUrl) = TestHost.StartStaticServer(same);
        servers.Add(sameServer);
        TestHost.SetSetting("UpdateManifestUrl", sameUrl + "manifest.json");
        Assert.Null(await UpdateService.CheckAsync(CancellationToken.None));
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
