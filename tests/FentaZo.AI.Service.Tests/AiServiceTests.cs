/*
 * Tests the AI service over HTTP against a shared fixture that supplies an HttpClient, a tenant
 * database path and the service's working folder. Requests go out through Post, which returns the
 * status code and the parsed JSON reply. Projection and Chat fill in the fixed request fields.
 * Count then reads ai.db in the fixture folder to check what the service stored. Most tests use
 * their own company id, so row counts filtered by company or session stay separate even though
 * every test writes to the same ai.db.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;

namespace FentaZo.AI.Service.Tests;

/// <summary>The service's endpoints (/health, /ai/projection, /ai/chat) over HTTP, as the desktop's AiServiceClient sends them.</summary>
public sealed class AiServiceTests(AiServiceFixture fx) : IClassFixture<AiServiceFixture>
{
    [Fact]
    public async Task Health_answers_ok()
    {
        // GetFromJsonAsync throws on a non-success status, so a failing health endpoint fails the
        // test before the assertion runs.
        var body = await fx.Http.GetFromJsonAsync<JsonElement>("health");
        Assert.Equal("ok", body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Projection_is_computed_and_saved_then_served_from_cache()
    {
        // The first request for proj-cache has nothing cached, so it must compute the projection
        // and save exactly one row.
        var (status, first) = await Projection("proj-cache");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(first.GetProperty("fromCache").GetBoolean());
        // March 2025: ITBIS on sales 27000 less 14400 on purchases less 900 withheld.
        Assert.Equal(11700m, first.GetProperty("deterministic").GetProperty("itbisPayableEstimated").GetDecimal());
        // The model's projection must carry the same 11700 as the deterministic estimate.
        Assert.Equal(11700m, first.GetProperty("projection").GetProperty("projection").GetProperty("itbis_payable_month_end").GetDecimal());
        Assert.Equal(1, Count("SELECT COUNT(*) FROM ai_fiscal_projection WHERE company_id = $v", "proj-cache"));

        // The repeat must match the first reply in hash and raw projection JSON. Because the count
        // after the forced call is 2, this cached call saved no row.
        var (_, cached) = await Projection("proj-cache");
        Assert.True(cached.GetProperty("fromCache").GetBoolean());
        Assert.Equal(first.GetProperty("payloadHash").GetString(), cached.GetProperty("payloadHash").GetString());
        Assert.Equal(first.GetProperty("projection").GetRawText(), cached.GetProperty("projection").GetRawText());

        // forceRecalculate skips the cache and adds a second row instead of replacing the first.
        var (_, forced) = await Projection("proj-cache", force: true);
        Assert.False(forced.GetProperty("fromCache").GetBoolean());
        Assert.Equal(2, Count("SELECT COUNT(*) FROM ai_fiscal_projection WHERE company_id = $v", "proj-cache"));
    }

    [Fact]
    public async Task Projection_repairs_a_bad_first_answer_and_refuses_one_that_stays_bad()
    {
        // The expected outcome follows from the company id. schema-fail-once must end with 200 and
        // validation passing. schema-fail-always must return 400 with a detail naming risk.level
        // and save no row.
        var (repairedStatus, repaired) = await Projection("schema-fail-once");
        Assert.Equal(HttpStatusCode.OK, repairedStatus);
        Assert.True(repaired.GetProperty("schemaValidationOk").GetBoolean());

        var (status, body) = await Projection("schema-fail-always");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("risk.level", body.GetProperty("detail").GetString());
        Assert.Equal(0, Count("SELECT COUNT(*) FROM ai_fiscal_projection WHERE company_id = $v", "schema-fail-always"));
    }

    // Relative paths resolve in the service's working folder, which holds tenant.db.
    [Theory]
    [InlineData("ai/projection", "c", "missing.db", "Tenant DB not found.")]
    [InlineData("ai/chat", "", "tenant.db", "company_id is required")]
    [InlineData("ai/chat", "c", "", "tenantDbPath is required")]
    [InlineData("ai/chat", "c", "missing.db", "Tenant DB not found.")]
    [InlineData("ai/chat", "c", "tenant.db", "invalid tenantDbPath")]
    public async Task Bad_input_is_400(string path, string companyId, string tenantDbPath, string error)
    {
        // The same anonymous body is sent to both endpoints, so each endpoint also receives fields
        // it does not use.
        var (status, body) = await Post(path, new { companyId, tenantDbPath, period = "2025-03", prompt = "Hola" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // These failures are reported under "error", while the refused projection above reports
        // under "detail".
        Assert.Equal(error, body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_company_database_outside_the_tenants_folder_is_not_opened()
    {
        // The copy is a valid tenant database, so the only thing that differs is its folder.
        var outside = Directory.CreateTempSubdirectory("fentazo-outside-").FullName;
        var tenantDbPath = Path.Combine(outside, "tenant.db");
        File.Copy(fx.TenantDb, tenantDbPath);
        foreach (var path in new[] { "ai/projection", "ai/chat" })
        {
            var (status, body) = await Post(path, new { companyId = "c", tenantDbPath, period = "2025-03", promptVersion = "v1", prompt = "Hola" });
            Assert.Equal((HttpStatusCode.BadRequest, "Tenant DB not found."), (status, body.GetProperty("error").GetString()));
        }
        // No ai.db next to the copy shows the service did not open or create storage beside a
        // rejected path.
        Assert.False(File.Exists(Path.Combine(outside, "ai.db")));
        Directory.Delete(outside, recursive: true);
    }

    [Fact]
    public async Task Chat_continues_the_latest_session_and_stores_its_messages()
    {
        // Two turns for one company: the second must reuse the session, and 4 rows means two
        // messages stored per turn.
        var first = await Chat("chat-session", "Hola");
        var second = await Chat("chat-session", "Hola otra vez");
        var sessionId = first.GetProperty("sessionId").GetString()!;
        Assert.Equal(sessionId, second.GetProperty("sessionId").GetString());
        Assert.Equal(4, Count("SELECT COUNT(*) FROM ai_chat_messages WHERE session_id = $v", sessionId));
    }

    [Fact]
    public async Task Chat_answers_help_questions_from_the_manual()
    {
        var body = await Chat("chat-help", "¿Cómo imprimo cheques?");
        // schemaValidationResult records which path produced the answer.
        Assert.Equal("help-process-llm", body.GetProperty("schemaValidationResult").GetString());
        Assert.DoesNotContain("no encuentro", body.GetProperty("answer").GetString());
    }

    [Fact]
    public async Task Chat_db_insight_classifies_expenses_and_refuses_writes()
    {
        var summary = await Chat("chat-db", "clasificación por tipo de gasto de marzo 2025");
        // This model name marks an answer built from the database, with no model call.
        Assert.Equal("deterministic-db-v1", summary.GetProperty("modelName").GetString());
        Assert.Contains("- 02: ", summary.GetProperty("answer").GetString());
        Assert.Contains("Documentos 18", summary.GetProperty("answer").GetString());
        // February has no summary rows: the invoices are grouped instead.
        Assert.Contains("Documentos 2", Answer(await Chat("chat-db", "tipo de gasto 2025-02")));
        // A period with no data, a question with no period, and a write request each get their own
        // fixed opening.
        Assert.StartsWith("No encontré datos", Answer(await Chat("chat-db", "tipo de gasto 2024-05")));
        Assert.StartsWith("Para consultar", Answer(await Chat("chat-db", "clasificación de gastos")));
        Assert.StartsWith("No ejecuto SQL libre", Answer(await Chat("chat-db", "delete from Formato606_Facturas de la base de datos")));
    }

    [Fact]
    public async Task Chat_counts_invoices_from_fiscal_data()
    {
        // Here the period comes from the prompt text; in the next case it comes from the period
        // field.
        Assert.Equal("En 2025-02 tienes 42 facturas de venta registradas (Formato 607).",
            Answer(await Chat("chat-count", "¿Cuantas facturas de venta tuve en 2025-02?")));
        Assert.Equal("En 2025-03 tienes 30 comprobantes de compra registrados (Formato 606).",
            Answer(await Chat("chat-count", "¿Cuantas facturas de compra tengo?", "2025-03")));
        Assert.StartsWith("No encuentro datos para el período 2024-01",
            Answer(await Chat("chat-count", "cuantas facturas de venta en enero 2024")));
    }

    [Fact]
    public async Task Chat_sends_other_questions_to_the_llm_with_the_fiscal_summary()
    {
        // A question that is neither a count nor a help or database query goes to the model, which
        // reports tokens used, and the chat answer is not schema-validated.
        var body = await Chat("chat-llm", "¿Cuál fue el ITBIS de ventas en 2025-02?");
        // The stand-in quotes the prompt line that matches the question: the month's summary line.
        Assert.Contains("2025-02: 42 facturas de venta", body.GetProperty("answer").GetString());
        Assert.False(body.GetProperty("schemaValidationOk").GetBoolean());
        Assert.True(body.GetProperty("tokensIn").GetInt32() > 0);
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, object body)
    {
        using var response = await fx.Http.PostAsJsonAsync(path, body);
        // ReadFromJsonAsync throws if the body is not JSON, so even the 400 replies must be JSON.
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    private Task<(HttpStatusCode Status, JsonElement Body)> Projection(string companyId, bool force = false) =>
        Post("ai/projection", new { companyId, period = "2025-03", tenantDbPath = fx.TenantDb, promptVersion = "v1", forceRecalculate = force, monthsBack = 6 });

    private async Task<JsonElement> Chat(string companyId, string prompt, string? period = null)
    {
        // Help and database insight are both enabled, and a null period is still serialized as
        // null.
        var (status, body) = await Post("ai/chat", new
        {
            companyId, tenantDbPath = fx.TenantDb, prompt, period, historyMessages = 10, enableProcessHelp = true, enableDbInsight = true
        });
        Assert.Equal(HttpStatusCode.OK, status);
        return body;
    }

    private static string Answer(JsonElement body) => body.GetProperty("answer").GetString()!;

    private long Count(string sql, string value)
    {
        // The connection is read-only and unpooled, so the file handle closes on dispose, and
        // SQLite returns COUNT as a long.
        using var conn = new SqliteConnection($"Data Source={Path.Combine(fx.Dir, "ai.db")};Mode=ReadOnly;Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$v", value);
        return (long)cmd.ExecuteScalar()!;
    }
}
