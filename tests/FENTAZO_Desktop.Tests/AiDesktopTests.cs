/*
 * Runs the desktop's AI path against a real service process. Before each test, the constructor
 * starts an LLM stub, points the service at it through an environment variable, picks a free local
 * port, and writes the service URL, executable path and API key into settings. After each test,
 * Dispose stops the service and the stub. One test checks that the sidecar starts and stops the
 * service; the other sends chat and projection requests over a small tenant database.
 */
using System.Net;
using System.Net.Sockets;
using FENTAZO_Desktop.AI.Infrastructure;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The AI chat panel's path (AiAssistantControl): AiSidecarManager starts the AI service built from the
/// repository when it is down, and AiServiceClient talks to it through the DTOs; the service asks
/// the LLM stand-in (stubs/LlmStandIn).
/// </summary>
public sealed class AiDesktopTests : IDisposable
{
    private readonly System.Diagnostics.Process llm;
    private readonly AiSidecarManager sidecar = new AiSidecarManager(new AiFeatureGate());
    private readonly string baseUrl;

    public AiDesktopTests()
    {
        (llm, string llmUrl) = TestHost.StartStub("LlmStandIn");
        // The double underscore maps to the Groq:ApiBaseUrl configuration key of a .NET host.
        Environment.SetEnvironmentVariable("Groq__ApiBaseUrl", llmUrl);
        // Port 0 lets the OS pick a free port, and the listener is stopped at once so the service
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        baseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // AppContext.BaseDirectory ends in a separator, which is trimmed so that Parent names the
        // configuration folder above the framework folder.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        TestHost.SetSetting("AiServiceBaseUrl", baseUrl);
        TestHost.SetSetting("AiServiceExecutablePath", Path.Combine(TestHost.RepoRoot, "001_Service", "bin", configuration, "net10.0", "FentaZo.AI.Service"));
        TestHost.SetSetting("GroqApiKey", "test-key");
    }

    public void Dispose()
    {
        sidecar.Stop();
        llm.Kill(true);
        Environment.SetEnvironmentVariable("Groq__ApiBaseUrl", null);
    }

    [Fact]
    public async Task Sidecar_StartsTheServiceWhenDown_SeesItHealthy_AndStopEndsIt()
    {
        var client = new AiServiceClient(baseUrl, 5);
        // Nothing listens on the port yet, so the health call fails with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.IsHealthyAsync());

        await sidecar.EnsureRunningAsync();
        Assert.True(await client.IsHealthyAsync());

        sidecar.Stop();
        await Assert.ThrowsAsync<HttpRequestException>(() => client.IsHealthyAsync());
        // A second Stop on a stopped service must not throw; Dispose calls it once more.
        sidecar.Stop();
    }

    [Fact]
    public async Task Client_ChatAndProjection_RoundTripThroughTheDtos()
    {
        var db = TestDb.Create();
        const string sales = "INSERT INTO Formato607_Periodos (PeriodoMes, PeriodoAno, FechaGeneracion, TotalDocumentos, TotalVentasLocal, TotalImpuestosLocal) VALUES (@0, @1, @2, @3, @4, @5)";
        const string purchases = "INSERT INTO Formato606_Periodos (PeriodoMes, PeriodoAno, FechaGeneracion, TotalDocumentos, TotalFacturado, TotalITBIS, TotalRetenciones) VALUES (@0, @1, @2, @3, @4, @5, @6)";
        db.ExecuteNonQuery(sales, 2, 2025, "2025-03-01", 42, 110000, 19800);
        db.ExecuteNonQuery(sales, 3, 2025, "2025-04-01", 45, 150000, 27000);
        db.ExecuteNonQuery(purchases, 2, 2025, "2025-03-01", 25, 70000, 12600, 700);
        db.ExecuteNonQuery(purchases, 3, 2025, "2025-04-01", 30, 80000, 14400, 900);
        await sidecar.EnsureRunningAsync();
        var client = new AiServiceClient(baseUrl);

        var ask = new ChatRequestDto { CompanyId = "acme", TenantDbPath = db.GetCurrentDatabasePath(), Period = "2025-03", Prompt = "¿Cuántas facturas de venta tuve en 2025-02?", EnableProcessHelp = true, EnableDbInsight = true };
        var first = await client.ChatAsync(ask);
        // 42 is the TotalDocumentos of the 607 row for month 2 of 2025.
        Assert.Contains("42 facturas de venta", first.Answer);
        Assert.NotEmpty(first.ModelName);
        ask.SessionId = first.SessionId;
        // Sending the returned SessionId back keeps the same session.
        Assert.Equal(first.SessionId, (await client.ChatAsync(ask)).SessionId);

        var envelope = await client.GetProjectionAsync(new ProjectionRequestDto { CompanyId = "acme", TenantDbPath = db.GetCurrentDatabasePath(), Period = "2025-03", PromptVersion = "v1", MonthsBack = 6 });
        Assert.True(envelope.SchemaValidationOk);
        Assert.False(envelope.FromCache);
        Assert.NotEmpty(envelope.PayloadHash);
        // Deterministic uses camelCase names and Projection the model's snake_case ones. 11700 is
        // March's sales ITBIS 27000 minus purchase ITBIS 14400 minus withholdings 900.
        Assert.Equal(11700m, envelope.Deterministic["itbisPayableEstimated"]!.Value<decimal>());
        Assert.Equal(11700m, envelope.Projection["projection"]!["itbis_payable_month_end"]!.Value<decimal>());
    }
}
