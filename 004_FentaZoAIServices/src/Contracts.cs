/*
 * Defines the JSON bodies the AI service exchanges with the desktop and the interfaces of its
 * projection and chat steps. IFiscalAggregateReader reads a tenant database into a payload of
 * monthly totals plus a deterministic projection. IPayloadHashService hashes that payload together
 * with company, period and prompt version. IAiPersistenceRepository looks up and saves projections
 * by that hash and stores chat sessions in an AI database whose path each call passes.
 * IProjectionResponseValidator checks the model's reply before it is parsed.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using FentaZo.AI.Services;

namespace FentaZo.AI.Contracts;

/// <summary>
/// Request and response bodies of the service. They carry no JSON attributes: the web defaults give
/// the camelCase names the desktop's AiServiceClient uses. Only ProjectionResponse and its parts
/// carry the snake_case names of the schema that PromptFactory asks the model for.
/// </summary>
public sealed class ProjectionRequest
{
    public string CompanyId { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public string TenantDbPath { get; set; } = string.Empty;
    public string PromptVersion { get; set; } = string.Empty;
    public bool ForceRecalculate { get; set; }
    public int MonthsBack { get; set; }
}

public sealed class ProjectionEnvelope
{
    public ProjectionResponse Projection { get; set; } = new();
    /// <summary>
    /// False on the first projection for a payload, as the desktop tests assert. PayloadHash is the
    /// hash the cache lookup uses.
    /// </summary>
    public bool FromCache { get; set; }
    public string PayloadHash { get; set; } = string.Empty;
    /// <summary>
    /// Figures computed from the tenant's tables, returned next to the model's projection.
    /// </summary>
    public DeterministicProjection Deterministic { get; set; } = new();
    public string ModelName { get; set; } = string.Empty;
    public bool SchemaValidationOk { get; set; }
    public string SchemaValidationResult { get; set; } = string.Empty;
    public JsonNode? RawModelResponseJson { get; set; }
}

public sealed class ChatRequest
{
    public string CompanyId { get; set; } = string.Empty;
    public string TenantDbPath { get; set; } = string.Empty;
    /// <summary>
    /// The desktop sends null on its first question and afterwards the SessionId returned in
    /// ChatResponse, which the service keeps for that conversation.
    /// </summary>
    public string? SessionId { get; set; }
    public string? Prompt { get; set; }
    public string? Period { get; set; }
    public string? ContextType { get; set; }
    public int HistoryMessages { get; set; }
    public bool EnableProcessHelp { get; set; }
    public bool EnableDbInsight { get; set; }
    public UiContext? UiContext { get; set; }
}

/// <summary>Where the user is in the desktop app when asking.</summary>
public sealed class UiContext
{
    public string? WindowName { get; set; }
    public string? ActiveView { get; set; }
    public string? ActiveOperation { get; set; }
    public string? NavigationHint { get; set; }
}

public sealed class ChatResponse
{
    public string SessionId { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
    public ProjectionResponse? Structured { get; set; }
    public bool SchemaValidationOk { get; set; }
    public string SchemaValidationResult { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public int TokensIn { get; set; }
    public int TokensOut { get; set; }
}

/// <summary>The model's projection, in the schema of PromptFactory.BuildProjectionPrompt.</summary>
public sealed class ProjectionResponse
{
    /// <summary>
    /// Each part starts as a new instance, and ParseOrThrow validates before deserializing, so a
    /// parsed response never has a null part.
    /// </summary>
    [JsonPropertyName("projection")] public ProjectionFigures Projection { get; set; } = new();
    [JsonPropertyName("comparison")] public ProjectionComparison Comparison { get; set; } = new();
    [JsonPropertyName("risk")] public ProjectionRisk Risk { get; set; } = new();
    [JsonPropertyName("insights")] public ProjectionInsights Insights { get; set; } = new();
}

public sealed class ProjectionFigures
{
    [JsonPropertyName("itbis_payable_month_end")] public decimal ItbisPayableMonthEnd { get; set; }
    /// <summary>
    /// The validator accepts any number that fits a decimal here; no range is checked.
    /// </summary>
    [JsonPropertyName("confidence")] public decimal Confidence { get; set; }
}

public sealed class ProjectionComparison
{
    [JsonPropertyName("vs_last_3_month_avg_pct")] public decimal VsLast3MonthAvgPct { get; set; }
    [JsonPropertyName("vs_last_month_pct")] public decimal VsLastMonthPct { get; set; }
}

public sealed class ProjectionRisk
{
    /// <summary>
    /// The validator accepts only "low", "moderate" or "high", matched case-sensitively. Drivers
    /// must be strings and may be an empty list.
    /// </summary>
    [JsonPropertyName("level")] public string Level { get; set; } = string.Empty;
    [JsonPropertyName("drivers")] public List<string> Drivers { get; set; } = new();
}

public sealed class ProjectionInsights
{
    [JsonPropertyName("summary")] public string Summary { get; set; } = string.Empty;
    [JsonPropertyName("anomalies")] public List<ProjectionAnomaly> Anomalies { get; set; } = new();
    [JsonPropertyName("recommendations")] public List<ProjectionRecommendation> Recommendations { get; set; } = new();
}

public sealed class ProjectionAnomaly
{
    /// <summary>
    /// Must match YYYY-MM with a month from 01 to 12, so "2025-13" fails validation.
    /// </summary>
    [JsonPropertyName("month")] public string Month { get; set; } = string.Empty;
    [JsonPropertyName("signal")] public string Signal { get; set; } = string.Empty;
    [JsonPropertyName("details")] public string Details { get; set; } = string.Empty;
}

public sealed class ProjectionRecommendation
{
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("detail")] public string Detail { get; set; } = string.Empty;
    /// <summary>
    /// Must be the integer 1, 2 or 3.
    /// </summary>
    [JsonPropertyName("priority")] public int Priority { get; set; }
}

public sealed class LlmUsage
{
    public int TokensIn { get; set; }
    public int TokensOut { get; set; }
    public decimal? CostEstimate { get; set; }
}

/// <summary>What the projection prompt and the chat's fiscal context carry about a company.</summary>
public sealed class FiscalAggregatePayload
{
    public string CompanyId { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public List<FiscalPeriodAggregate> Periods { get; set; } = new();
    public FiscalPeriodAggregate? CurrentMonthPartial { get; set; }
    public Dictionary<string, string> Assumptions { get; set; } = new();
}

/// <summary>Totals of one month (yyyy-MM) from the 606 and 607 period tables.</summary>
public sealed class FiscalPeriodAggregate
{
    public string Month { get; set; } = string.Empty;
    /// <summary>
    /// In the desktop tests, the February 2025 row of the 607 table, with 42 documents, is what
    /// answers a question about sales invoices in 2025-02.
    /// </summary>
    public decimal Sales { get; set; }
    public decimal ItbisSales { get; set; }
    public decimal Purchases { get; set; }
    public decimal ItbisPurchases { get; set; }
    public decimal Withholdings { get; set; }
    public int SalesInvoiceCount { get; set; }
    public int PurchaseInvoiceCount { get; set; }
}

public sealed class DeterministicProjection
{
    public decimal ItbisSales { get; set; }
    public decimal ItbisPurchases { get; set; }
    public decimal Withholdings { get; set; }
    /// <summary>
    /// In the desktop tests, March 2025 with sales ITBIS 27000, purchase ITBIS 14400 and
    /// withholdings 900 yields 11700, that is 27000 − 14400 − 900.
    /// </summary>
    public decimal ItbisPayableEstimated { get; set; }
}

public interface IFiscalAggregateReader
{
    /// <summary>
    /// Returns both results of one read of the tenant database for the given company, period and
    /// number of months.
    /// </summary>
    Task<(FiscalAggregatePayload Payload, DeterministicProjection Deterministic)> BuildAsync(
        string companyId, string tenantDbPath, string period, int monthsBack, CancellationToken ct);
}

public interface IPayloadHashService
{
    string Compute(FiscalAggregatePayload payload, string companyId, string period, string promptVersion);
}

public interface IAiPersistenceRepository
{
    /// <summary>
    /// Each method takes the AI database path from its caller instead of holding one.
    /// </summary>
    Task EnsureSchemaAsync(string aiDbPath, CancellationToken ct);
    /// <summary>
    /// The nullable result lets a cache miss come back as null. The lookup is by company, period,
    /// payload hash and maximum age.
    /// </summary>
    Task<ProjectionCacheRecord?> GetProjectionCacheAsync(string aiDbPath, string companyId, string period, string payloadHash, TimeSpan maxAge, CancellationToken ct);
    Task SaveProjectionAsync(string aiDbPath, string companyId, string period, string payloadHash, DeterministicProjection deterministic,
        ProjectionResponse projection, string schemaResult, bool schemaOk, LlmUsage usage, string modelName, CancellationToken ct);
    Task<string> CreateSessionAsync(string aiDbPath, string companyId, string? title, CancellationToken ct);
    Task<string?> GetLatestSessionIdAsync(string aiDbPath, string companyId, CancellationToken ct);
    Task SaveChatMessageAsync(string aiDbPath, string sessionId, string role, string content, string contextType, string modelName,
        int tokensIn, int tokensOut, CancellationToken ct);
    /// <summary>
    /// At most take messages, as role and content pairs.
    /// </summary>
    Task<List<(string Role, string Content)>> GetSessionMessagesAsync(string aiDbPath, string sessionId, int take, CancellationToken ct);
}

public interface IProjectionResponseValidator
{
    /// <summary>Ok with "ok", or not Ok with the first fault found; never throws.</summary>
    (bool Ok, string Payload) Validate(string json);

    /// <summary>
    /// Throws when Validate reports a fault, as ProjectionResponseValidator implements it.
    /// </summary>
    ProjectionResponse ParseOrThrow(string json);
}
