/*
 * Builds a test environment for the AI service out of real processes. It seeds a SQLite tenant
 * database, starts the LLM process, then starts the service with the LLM's base URL and the tenant
 * folder passed as environment variables. It exposes an HttpClient aimed at the service. Both
 * servers bind port 0, and the fixture learns each address from the "Now listening on" line on
 * standard output, waiting up to 60 seconds. Dispose stops every started process tree, clears the
 * SQLite pools and deletes the folder.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace FentaZo.AI.Service.Tests;

/// <summary>
/// Starts the LLM stand-in and the service (its own Program.cs and appsettings.json) as processes on
/// free ports, the service pointed at the stand-in, over a tenant database in a fresh folder.
/// </summary>
public sealed class AiServiceFixture : IDisposable
{
    private readonly List<Process> _processes = new();

    public string Dir { get; } = Directory.CreateTempSubdirectory("fentazo-ai-").FullName;
    public string TenantDb => Path.Combine(Dir, "tenant.db");
    public HttpClient Http { get; }

    public AiServiceFixture()
    {
        CreateTenantDb();
        // Started first because its address goes into the service's environment.
        var llmUrl = Start("LlmStandIn.dll", new());
        // ASP.NET Core configuration reads a double underscore in an environment variable name as
        // a section separator. --contentRoot lets the service find appsettings.json in the test
        // output folder.
        var serviceUrl = Start("FentaZo.AI.Service.dll", new()
        {
            ["GROQ_API_KEY"] = "test-key",
            ["Groq__ApiBaseUrl"] = llmUrl,
            ["TenantsRoot"] = Dir,
        }, "--contentRoot", AppContext.BaseDirectory);
        Http = new HttpClient { BaseAddress = new Uri(serviceUrl) };
    }

    private string Start(string dll, Dictionary<string, string> env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args.Concat(["--urls", "http://127.0.0.1:0"]))
            psi.ArgumentList.Add(arg);
        foreach (var (key, value) in env)
            psi.Environment[key] = value;

        var process = Process.Start(psi)!;
        _processes.Add(process);
        var url = new TaskCompletionSource<string>();
        process.OutputDataReceived += (_, e) =>
        {
            var m = Regex.Match(e.Data ?? "", @"Now listening on: (http://\S+)");
            if (m.Success)
                url.TrySetResult(m.Groups[1].Value);
        };
        // The error stream is read and thrown away so a full pipe cannot stall the child.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Gives up after 60 seconds; the process is already in _processes, so Dispose still stops
        // it.
        if (!url.Task.Wait(TimeSpan.FromSeconds(60)))
            throw new TimeoutException(dll + " did not start");
        return url.Task.Result;
    }

    /// <summary>The tables and columns FiscalAggregateReader and ReadOnlyDbQueryService read, as the desktop names them.</summary>
    private void CreateTenantDb()
    {
        // Pooling=False, so closing this connection releases the file.
        using var conn = new SqliteConnection($"Data Source={TenantDb};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
CREATE TABLE Formato607_Periodos (PeriodoMes INTEGER, PeriodoAno INTEGER, TotalDocumentos INTEGER, TotalVentasLocal REAL, TotalImpuestosLocal REAL);
CREATE TABLE Formato606_Periodos (PeriodoMes INTEGER, PeriodoAno INTEGER, TotalDocumentos INTEGER, TotalFacturado REAL, TotalITBIS REAL, TotalRetenciones REAL);
CREATE TABLE Formato606_ResumenTipoBienesServicios (PeriodoMes INTEGER, PeriodoAno INTEGER, TipoBienesServicios TEXT, CantidadBienes INTEGER, CantidadServicios INTEGER, TotalFacturado REAL, TotalITBIS REAL);
CREATE TABLE Formato606_Facturas (PeriodoMes INTEGER, PeriodoAno INTEGER, TipoBienesServicios TEXT, TotalInvoicedAmount REAL, ITBISInvoiced REAL);
""";
        cmd.ExecuteNonQuery();
        // Each period table gets three months of 2025; the breakdown rows are for March and the
        // invoice rows for February.
        Insert(conn, "Formato607_Periodos", [1, 2025, 40, 100000, 18000], [2, 2025, 42, 110000, 19800], [3, 2025, 45, 150000, 27000]);
        Insert(conn, "Formato606_Periodos", [1, 2025, 20, 60000, 10800, 500], [2, 2025, 25, 70000, 12600, 700], [3, 2025, 30, 80000, 14400, 900]);
        Insert(conn, "Formato606_ResumenTipoBienesServicios", [3, 2025, "02", 0, 12, 50000, 9000], [3, 2025, "09", 18, 0, 30000, 5400]);
        Insert(conn, "Formato606_Facturas", [2, 2025, "01", 1000, 180], [2, 2025, "01", 2000, 360]);
    }

    private static void Insert(SqliteConnection conn, string table, params object[][] rows)
    {
        foreach (var row in rows)
        {
            using var cmd = conn.CreateCommand();
            // Values go in as $p0, $p1, and so on, one parameter per column; only the table name
            // is put into the SQL text.
            cmd.CommandText = $"INSERT INTO {table} VALUES ({string.Join(", ", row.Select((_, i) => "$p" + i))})";
            for (int i = 0; i < row.Length; i++) cmd.Parameters.AddWithValue("$p" + i, row[i]);
            cmd.ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        Http?.Dispose();
        foreach (var process in _processes)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
        }
        // Releases pooled connections that would otherwise keep tenant.db open when the folder is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}
