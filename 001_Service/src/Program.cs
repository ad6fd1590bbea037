/*
 * Runs a small web service that answers fiscal projection and chat requests for one tenant at a
 * time, using a SQLite tenant database, a per-tenant "ai.db" store and a Groq chat model. Both AI
 * endpoints first confirm that the tenant database exists under the configured tenants root, then
 * ensure the AI schema before they read or write. The projection path builds an aggregate payload
 * and hashes it to look up a cached answer. On a cache miss it calls the model, validates the JSON
 * once, repairs it once if needed and persists it. The chat path picks a session and stores the
 * user turn, then tries a help answer, a database answer and a fiscal answer before a general
 * model reply.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http.Headers;
using Polly;
using Polly.Retry;
using FentaZo.AI.Contracts;
using FentaZo.AI.Services;
using FentaZo.AI.Service;

var builder = WebApplication.CreateBuilder(args);
// Removes the default providers so console logging is the only output.
builder.Logging.ClearProviders();
builder.Logging.AddConsole();
builder.Services.Configure<GroqOptions>(builder.Configuration.GetSection("Groq"));
// Every service is registered as a singleton, so one instance serves all concurrent requests for
// the app's lifetime and must tolerate parallel calls.
builder.Services.AddSingleton<IFiscalAggregateReader, FiscalAggregateReader>();
builder.Services.AddSingleton<IPayloadHashService, PayloadHashService>();
builder.Services.AddSingleton<IProjectionResponseValidator, ProjectionResponseValidator>();
builder.Services.AddSingleton<IAiPersistenceRepository, AiPersistenceRepository>();
builder.Services.AddSingleton<IGroqClient, GroqClient>();
builder.Services.AddSingleton<IClock, SystemClock>();
builder.Services.AddSingleton<IReadOnlyDbQueryService, ReadOnlyDbQueryService>();

var app = builder.Build();

// Tenant databases are opened only inside this folder, the desktop's tenants folder; unset, none is.
var tenantsRoot = app.Configuration["TenantsRoot"];
// Appending a separator to the trimmed root stops sibling folders from matching; with root
// "/data/tenants", "/data/tenants2/x.db" is rejected while "/data/tenants/a/x.db" passes. The
// comparison is ordinal, so case differences fail, and an unset root rejects every path.
bool InTenantsRoot(string path) => !string.IsNullOrEmpty(tenantsRoot)
    && Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(tenantsRoot)) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

app.MapPost("/ai/projection", async (
    ProjectionRequest request,
    IFiscalAggregateReader aggregateReader,
    IPayloadHashService hashService,
    IAiPersistenceRepository repository,
    IProjectionResponseValidator validator,
    IGroqClient groqClient,
    IClock clock,
    ILoggerFactory loggerFactory,
    CancellationToken ct) =>
{
    var logger = loggerFactory.CreateLogger("AiProjectionEndpoint");

    try
    {
        // File.Exists returns false for a null or empty path, so a missing TenantDbPath also ends
        // here with 400.
        if (!File.Exists(request.TenantDbPath) || !InTenantsRoot(request.TenantDbPath))
        {
            return Results.BadRequest(new { error = "Tenant DB not found." });
        }

        // The AI store sits beside the tenant database as "ai.db", so each tenant folder keeps its
        // own cache and chat history.
        var aiDbPath = Path.Combine(Path.GetDirectoryName(request.TenantDbPath)!, "ai.db");
        await repository.EnsureSchemaAsync(aiDbPath, ct);
        var (payload, deterministic) = await aggregateReader.BuildAsync(request.CompanyId, request.TenantDbPath, request.Period, request.MonthsBack, ct);
        // The hash covers the payload, company, period and prompt version. Changing any of them,
        // including the prompt version, misses earlier cache rows.
        var payloadHash = hashService.Compute(payload, request.CompanyId, request.Period, request.PromptVersion);

        if (!request.ForceRecalculate)
        {
            // Only rows whose hash matches and that are younger than 24 hours count as hits.
            var cached = await repository.GetProjectionCacheAsync(aiDbPath, request.CompanyId, request.Period, payloadHash, TimeSpan.FromHours(24), ct);
            if (cached is not null)
            {
                // A stored response that no longer passes the schema is skipped rather than
                // parsed. Execution then falls through to a fresh model call instead of throwing.
                var (ok, _) = validator.Validate(cached.RawResponseJson);
                if (ok)
                {
                    var parsedCached = validator.ParseOrThrow(cached.RawResponseJson);
                    return Results.Ok(new ProjectionEnvelope
                    {
                        Projection = parsedCached,
                        FromCache = true,
                        PayloadHash = payloadHash,
                        Deterministic = deterministic,
                        ModelName = groqClient.ModelName,
                        SchemaValidationOk = true,
                        SchemaValidationResult = "cache-hit"
                    });
                }
            }
        }

        var prompt = PromptFactory.BuildProjectionPrompt(payload);
        // The middle element of the result is not used here; the raw JSON and token usage are
        // kept.
        var (rawJson, _, usage) = await groqClient.GetProjectionJsonAsync(prompt, ct);
        var validation = validator.Validate(rawJson);
        var finalJson = rawJson;

        if (!validation.Ok)
        {
            // Reparación: el modelo devolvió JSON no conforme. Se pide corregir el mismo JSON
            // a estricta conformidad con el esquema.
            logger.LogWarning("Projection schema failed first pass: {Reason}", validation.Payload);
            // Exactly one repair round is attempted, sending the original payload together with
            // the nonconforming JSON.
            var repairPrompt = PromptFactory.BuildProjectionSchemaRepairPrompt(payload, rawJson);
            var repaired = await groqClient.GetProjectionJsonAsync(repairPrompt, ct);
            finalJson = repaired.Json;
            validation = validator.Validate(finalJson);
            // Usage is replaced by the repair call's figures, so only the second call's tokens
            // reach storage and the response.
            usage = repaired.Usage;
        }

        // If the repaired output still fails, the validator's reason is returned as a 400 and
        // nothing is persisted.
        if (!validation.Ok)
        {
            return Results.BadRequest(new
            {
                error = "Model response did not match required schema",
                detail = validation.Payload
            });
        }
        // Parsing can still throw after validation; that exception goes to the outer catch and is
        // mapped to a status code.
        var projection = validator.ParseOrThrow(finalJson);

        // Rows are saved only after validation passed, so the stored validation flag is true for
        // every row written here.
        await repository.SaveProjectionAsync(
            aiDbPath,
            request.CompanyId,
            request.Period,
            payloadHash,
            deterministic,
            projection,
            validation.Payload,
            validation.Ok,
            usage,
            groqClient.ModelName,
            ct);

        var envelope = new ProjectionEnvelope
        {
            Projection = projection,
            FromCache = false,
            PayloadHash = payloadHash,
            Deterministic = deterministic,
            ModelName = groqClient.ModelName,
            SchemaValidationOk = validation.Ok,
            SchemaValidationResult = validation.Payload,
            RawModelResponseJson = JsonNode.Parse(finalJson)
        };

        return Results.Ok(envelope);
    }
    catch (Exception ex)
    {
        logger.LogError(ex, "Error en /ai/projection");
        // Status and message come from the exception text, and the raw exception message is also
        // returned as detail.
        var (statusCode, message) = MapExceptionToHttpResponse(ex);
        return Results.Json(new { error = message, detail = ex.Message }, statusCode: statusCode);
    }
});

app.MapPost("/ai/chat", async (
    ChatRequest request,
    IFiscalAggregateReader aggregateReader,
    IAiPersistenceRepository repository,
    IReadOnlyDbQueryService readOnlyDbQueryService,
    IGroqClient groqClient,
    IProjectionResponseValidator validator,
    ILoggerFactory loggerFactory,
    CancellationToken ct) =>
{
    var logger = loggerFactory.CreateLogger("AiChatEndpoint");

    try
    {
        if (string.IsNullOrWhiteSpace(request.CompanyId))
        {
            return Results.BadRequest(new { error = "company_id is required" });
        }

        if (string.IsNullOrWhiteSpace(request.TenantDbPath))
        {
            return Results.BadRequest(new { error = "tenantDbPath is required" });
        }

        if (!File.Exists(request.TenantDbPath) || !InTenantsRoot(request.TenantDbPath))
        {
            return Results.BadRequest(new { error = "Tenant DB not found." });
        }

        var tenantDir = Path.GetDirectoryName(request.TenantDbPath);
        if (string.IsNullOrWhiteSpace(tenantDir))
        {
            return Results.BadRequest(new { error = "invalid tenantDbPath" });
        }

        var aiDbPath = Path.Combine(tenantDir, "ai.db");
        await repository.EnsureSchemaAsync(aiDbPath, ct);

        // Cargar contexto fiscal si el contexto es relevante
        string? fiscalDataJson = null;
        string? fiscalSummaryText = null;
        FiscalAggregatePayload? fiscalPayload = null;
        // A blank context becomes "general", and others are trimmed and lowercased, so "
        // Historical " matches "historical".
        var normalizedContextType = string.IsNullOrWhiteSpace(request.ContextType) ? "general" : request.ContextType.Trim().ToLowerInvariant();
        var autoDetectFiscal = PromptFactory.ShouldAutoUseFiscalContext(request.Prompt);
        // Auto-detection upgrades only the "general" context; an explicit context type is kept as
        // sent.
        var effectiveContextType = autoDetectFiscal && normalizedContextType == "general"
            ? "period_summary"
            : normalizedContextType;

        logger.LogInformation(
            "Chat request context={ContextType}, effectiveContext={EffectiveContext}, autoFiscal={AutoFiscal}, period={Period}, db={TenantDbPath}",
            normalizedContextType,
            effectiveContextType,
            autoDetectFiscal && normalizedContextType == "general",
            request.Period,
            request.TenantDbPath);
        // Fiscal data is also loaded when the prompt looks fiscal under a non-fiscal explicit
        // context.
        if (effectiveContextType == "period_summary" || effectiveContextType == "historical" || autoDetectFiscal)
        {
            try
            {
                // Historical context reads twelve months back and every other case reads six.
                var monthsBack = effectiveContextType == "historical" ? 12 : 6;
                var (agg, _) = await aggregateReader.BuildAsync(
                    request.CompanyId,
                    request.TenantDbPath,
                    request.Period ?? "",
                    monthsBack,
                    ct);
                fiscalPayload = agg;
                fiscalDataJson = JsonSerializer.Serialize(agg);
                fiscalSummaryText = PromptFactory.BuildFiscalSummaryText(agg);
                logger.LogInformation(
                    "Fiscal context loaded. Periods={Periods}, CurrentMonth={CurrentMonth}, CurrentSalesInvoices={CurrentSalesInvoiceCount}",
                    agg.Periods.Count,
                    agg.CurrentMonthPartial?.Month,
                    agg.CurrentMonthPartial?.SalesInvoiceCount ?? 0);
            }
            catch (Exception fiscalEx)
            {
                // A failed fiscal load is logged and swallowed; fiscalPayload stays null, which
                // later disables the deterministic fiscal answer.
                logger.LogWarning(fiscalEx, "No se pudo cargar resumen fiscal para chat, se usará contexto general.");
            }
        }

        // Calcular título de sesión desde el inicio del prompt
        var promptPreview = string.IsNullOrEmpty(request.Prompt) ? "Consulta" : 
                            request.Prompt.Length <= 50 ? request.Prompt : 
                            request.Prompt.Substring(0, 50);

        // Usar la sesión indicada o la más reciente; si no hay ninguna, crear una nueva
        var sessionId = request.SessionId;
        // An explicit session wins; otherwise the company's latest session is reused, and a new
        // one is created only if none exists.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            sessionId = await repository.GetLatestSessionIdAsync(aiDbPath, request.CompanyId, ct);
        }

        if (string.IsNullOrWhiteSpace(sessionId))
        {
            sessionId = await repository.CreateSessionAsync(aiDbPath, request.CompanyId, promptPreview, ct);
        }

        // The request is updated in place so the prompt builders that receive it see the effective
        // context type, not the one sent.
        request.ContextType = effectiveContextType;

        // Obtener historial
        var historyMessages = await repository.GetSessionMessagesAsync(aiDbPath, sessionId, request.HistoryMessages, ct);

        // Guardar mensaje del usuario
        await repository.SaveChatMessageAsync(aiDbPath, sessionId, "user", request.Prompt ?? string.Empty, effectiveContextType, groqClient.ModelName, 0, 0, ct);

        // Intents are tried in order: process help, then database insight, then the deterministic
        // fiscal answer, then a general model reply.
        var intent = PromptFactory.DetectChatIntent(request.Prompt);

        if (intent == ChatIntent.HelpProcess && request.EnableProcessHelp)
        {
            var helpPrompt = PromptFactory.BuildHelpChatPrompt(request, historyMessages);
            var (_, helpAnswer, helpUsage) = await groqClient.GetChatTextAsync(helpPrompt, ct);
            // Help answers are stored under the "help_process" context rather than the effective
            // context type.
            await repository.SaveChatMessageAsync(aiDbPath, sessionId, "assistant", helpAnswer, "help_process", groqClient.ModelName, helpUsage.TokensIn, helpUsage.TokensOut, ct);
            return Results.Ok(new ChatResponse
            {
                SessionId = sessionId,
                Answer = helpAnswer,
                Structured = null,
                SchemaValidationOk = true,
                SchemaValidationResult = "help-process-llm",
                ModelName = groqClient.ModelName,
                TokensIn = helpUsage.TokensIn,
                TokensOut = helpUsage.TokensOut
            });
        }

        if (intent == ChatIntent.DbInsight && request.EnableDbInsight)
        {
            // A null result means the query service could not answer, and the flow falls through
            // to the later branches.
            var dbInsight = await readOnlyDbQueryService.TryHandleAsync(request.Prompt, request.TenantDbPath, request.Period ?? string.Empty, ct);
            if (dbInsight is not null)
            {
                await repository.SaveChatMessageAsync(aiDbPath, sessionId, "assistant", dbInsight.Answer, dbInsight.Intent, "deterministic-db-v1", 0, 0, ct);
                return Results.Ok(new ChatResponse
                {
                    SessionId = sessionId,
                    Answer = dbInsight.Answer,
                    Structured = null,
                    SchemaValidationOk = true,
                    SchemaValidationResult = "deterministic-db-answer",
                    ModelName = "deterministic-db-v1",
                    TokensIn = 0,
                    TokensOut = 0
                });
            }
        }

        // A deterministic fiscal answer skips the model entirely, so token counts are zero and the
        // model label marks its source.
        if (fiscalPayload is not null && PromptFactory.TryBuildDeterministicChatAnswer(request.Prompt, request.Period, fiscalPayload, out var deterministicAnswer))
        {
            await repository.SaveChatMessageAsync(aiDbPath, sessionId, "assistant", deterministicAnswer, effectiveContextType, "deterministic-fiscal-v1", 0, 0, ct);
            return Results.Ok(new ChatResponse
            {
                SessionId = sessionId,
                Answer = deterministicAnswer,
                Structured = null,
                SchemaValidationOk = true,
                SchemaValidationResult = "deterministic-fiscal-answer",
                ModelName = "deterministic-fiscal-v1",
                TokensIn = 0,
                TokensOut = 0
            });
        }

        // Construir prompt
        var chatPrompt = PromptFactory.BuildChatPrompt(
            request,
            historyMessages,
            fiscalDataJson,
            fiscalSummaryText);

        // The raw reply feeds the schema check, while the extracted answer text is what is stored
        // and returned.
        var (rawReply, answer, usage) = await groqClient.GetChatTextAsync(chatPrompt, ct);

        // The chat reply is checked against the projection schema; only a reply that passes and
        // parses is returned as Structured.
        var schemaCheck = validator.Validate(rawReply);
        ProjectionResponse? structured = null;
        if (schemaCheck.Ok)
        {
            try
            {
                structured = validator.ParseOrThrow(rawReply);
            }
            catch
            {
                // Si falla el parsing, el mensaje se guarda como texto plano
            }
        }

        var chatAnswer = answer;

        // Guardar respuesta del asistente
        await repository.SaveChatMessageAsync(
            aiDbPath,
            sessionId,
            "assistant",
            chatAnswer,
            effectiveContextType,
            groqClient.ModelName,
            usage.TokensIn,
            usage.TokensOut,
            ct);

        return Results.Ok(new ChatResponse
        {
            SessionId = sessionId,
            Answer = chatAnswer,
            Structured = structured,
            SchemaValidationOk = schemaCheck.Ok,
            SchemaValidationResult = schemaCheck.Payload,
            ModelName = groqClient.ModelName,
            TokensIn = usage.TokensIn,
            TokensOut = usage.TokensOut
        });
    }
    catch (Exception ex)
    {
        logger.LogError(ex, "Error en /ai/chat");
        var (statusCode, message) = MapExceptionToHttpResponse(ex);
        return Results.Json(new { error = message, detail = ex.Message }, statusCode: statusCode);
    }
});

// Blocks until shutdown, so all routes must be mapped before this call.
app.Run();

/// <summary>Clasifica errores conocidos de Groq para dar mensajes útiles (403, 401, etc.).</summary>
static (int statusCode, string message) MapExceptionToHttpResponse(Exception ex)
{
    // Only the outer and first inner messages are checked. "403" is tested before "401", so a
    // message containing both yields 403. Any other exception becomes a 500 with a generic
    // message.
    var msg = ex.Message ?? "";
    var inner = ex.InnerException?.Message ?? "";
    if (msg.Contains("403") || inner.Contains("403"))
        return (403, "Groq: clave API inválida, revocada o sin permiso. Verifique Groq:ApiKey o GROQ_API_KEY en https://console.groq.com/keys");
    if (msg.Contains("401") || inner.Contains("401"))
        return (401, "Groq: clave API no configurada o inválida. Configure Groq:ApiKey en appsettings o la variable GROQ_API_KEY.");
    return (500, "Error interno en el servicio AI.");
}

internal sealed class SystemClock : IClock
{
    /// <summary>
    /// Reads the system clock on every access, giving IClock the real UTC time.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>
/// Bound from the "Groq" configuration section; each property keeps its default when the section
/// omits that key. The timeout is in seconds.
/// </summary>
internal sealed class GroqOptions
{
    public string ApiBaseUrl { get; set; } = "https://api.groq.com/openai/v1";
    public string ApiKey { get; set; } = string.Empty;
    public string ModelName { get; set; } = "meta-llama/llama-4-scout-17b-16e-instruct";
    public double Temperature { get; set; } = 0.2;
    public int TimeoutSeconds { get; set; } = 25;
}
