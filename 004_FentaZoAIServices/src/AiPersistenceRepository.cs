/*
 * Stores and reads AI results in a SQLite file kept apart from the tenant data. It holds fiscal
 * projection rows, which act as a cache keyed by company, period and payload hash, plus chat
 * sessions and their messages. Every public method takes the database path, builds the same
 * connection string through BuildReadWriteConnectionString, opens its own connection and runs one
 * command, so no connection or transaction is shared between calls. EnsureSchemaAsync must have
 * run against a path before the other methods, which assume its three tables exist.
 * SaveProjectionAsync writes projection rows, and GetProjectionCacheAsync reads them back as
 * ProjectionCacheRecord.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FentaZo.AI.Contracts;

namespace FentaZo.AI.Services;

/// <summary>
/// Subset of one ai_fiscal_projection row returned on a cache hit; RawResponseJson holds the whole
/// ProjectionResponse exactly as SaveProjectionAsync serialized it.
/// </summary>
public sealed class ProjectionCacheRecord
{
    public long Id { get; set; }
    public string PayloadHash { get; set; } = string.Empty;
    public string RawResponseJson { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public int TokensIn { get; set; }
    public int TokensOut { get; set; }
    /// <summary>
    /// Null when the stored cost_estimate is SQL NULL, which SaveProjectionAsync writes when the
    /// usage carries no cost.
    /// </summary>
    public decimal? CostEstimate { get; set; }
}

public sealed class AiPersistenceRepository : IAiPersistenceRepository
{
    /// <summary>
    /// Web defaults give camelCase property names; the recommendations column and the raw response
    /// column both use these options, so they share one JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Creates the three tables and their indexes if absent; IF NOT EXISTS makes repeated calls
    /// harmless, and the whole script runs as a single command.
    /// </summary>
    public async Task EnsureSchemaAsync(string aiDbPath, CancellationToken ct)
    {
        var cs = BuildReadWriteConnectionString(aiDbPath);
        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync(ct);

        // created_at defaults to datetime('now'), a UTC text value with whole seconds; the cache
        // cutoff and the session ordering both compare against this format, and the projection
        // index covers exactly the columns the cache lookup filters and sorts on.
        var sql = """
CREATE TABLE IF NOT EXISTS ai_fiscal_projection (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    company_id TEXT NOT NULL,
    period TEXT NOT NULL,
    payload_hash TEXT NOT NULL,
    created_at TEXT NOT NULL DEFAULT (datetime('now')),
    deterministic_itbis_sales REAL NOT NULL,
    deterministic_itbis_purchases REAL NOT NULL,
    deterministic_withholdings REAL NOT NULL,
    deterministic_itbis_payable_est REAL NOT NULL,
    ai_projection_itbis_payable REAL NOT NULL,
    ai_variation_vs_avg REAL NOT NULL,
    ai_risk_level TEXT NOT NULL,
    ai_explanation TEXT,
    ai_recommendations_json TEXT NOT NULL,
    schema_validation_result TEXT NOT NULL,
    schema_validation_ok INTEGER NOT NULL,
    raw_response_json TEXT NOT NULL,
    model_name TEXT NOT NULL,
    tokens_in INTEGER DEFAULT 0,
    tokens_out INTEGER DEFAULT 0,
    cost_estimate REAL
);
CREATE INDEX IF NOT EXISTS ix_ai_projection_hash ON ai_fiscal_projection(company_id, period, payload_hash, created_at DESC);

CREATE TABLE IF NOT EXISTS ai_chat_sessions (
    id TEXT PRIMARY KEY,
    company_id TEXT NOT NULL,
    created_at TEXT NOT NULL DEFAULT (datetime('now')),
    title TEXT
);
CREATE INDEX IF NOT EXISTS ix_ai_chat_sessions_company_created ON ai_chat_sessions(company_id, created_at DESC);

CREATE TABLE IF NOT EXISTS ai_chat_messages (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    session_id TEXT NOT NULL,
    role TEXT NOT NULL,
    content TEXT NOT NULL,
    created_at TEXT NOT NULL DEFAULT (datetime('now')),
    context_type TEXT,
    model_name TEXT,
    tokens_in INTEGER DEFAULT 0,
    tokens_out INTEGER DEFAULT 0,
    FOREIGN KEY(session_id) REFERENCES ai_chat_sessions(id)
);
CREATE INDEX IF NOT EXISTS ix_ai_chat_messages_session_created ON ai_chat_messages(session_id, created_at DESC);
""";
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the newest projection for the exact company, period and payload hash that is no
    /// older than maxAge, or null on a miss.
    /// </summary>
    public async Task<ProjectionCacheRecord?> GetProjectionCacheAsync(
        string aiDbPath,
        string companyId,
        string period,
        string payloadHash,
        TimeSpan maxAge,
        CancellationToken ct)
    {
        var cs = BuildReadWriteConnectionString(aiDbPath);
        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // id grows with each insert, so id DESC with LIMIT 1 picks the most recently saved
        // projection when the same hash was stored more than once.
        cmd.CommandText = """
SELECT id, payload_hash, raw_response_json, created_at, tokens_in, tokens_out, cost_estimate
FROM ai_fiscal_projection
WHERE company_id = $companyId
  AND period = $period
  AND payload_hash = $payloadHash
  AND datetime(created_at) >= datetime($notOlderThan)
ORDER BY id DESC
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$companyId", companyId);
        cmd.Parameters.AddWithValue("$period", period);
        cmd.Parameters.AddWithValue("$payloadHash", payloadHash);
        // The cutoff is built in UTC and in the same text shape as datetime('now'), so both sides
        // compare alike; with maxAge of 6 hours at 15:00 UTC the cutoff is 09:00, and a row
        // created at 08:59 is a miss. Fractional seconds are dropped, so a zero maxAge still
        // matches rows written within the current second.
        cmd.Parameters.AddWithValue("$notOlderThan", DateTimeOffset.UtcNow.Subtract(maxAge).ToString("yyyy-MM-dd HH:mm:ss"));

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }

        return new ProjectionCacheRecord
        {
            Id = reader.GetInt64(0),
            PayloadHash = reader.GetString(1),
            RawResponseJson = reader.GetString(2),
            CreatedAt = DateTimeOffset.Parse(reader.GetString(3)),
            TokensIn = reader.GetInt32(4),
            TokensOut = reader.GetInt32(5),
            CostEstimate = reader.IsDBNull(6) ? null : Convert.ToDecimal(reader.GetValue(6)),
        };
    }

    /// <summary>
    /// Always appends a new row and never updates an earlier row for the same key, so repeated
    /// saves keep history and the cache read takes the newest.
    /// </summary>
    public async Task SaveProjectionAsync(
        string aiDbPath,
        string companyId,
        string period,
        string payloadHash,
        DeterministicProjection deterministic,
        ProjectionResponse projection,
        string schemaResult,
        bool schemaOk,
        LlmUsage usage,
        string modelName,
        CancellationToken ct)
    {
        var cs = BuildReadWriteConnectionString(aiDbPath);
        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync(ct);

        // Recommendations get their own JSON column in addition to appearing inside rawJson, which
        // holds the full response.
        var recommendationsJson = JsonSerializer.Serialize(projection.Insights.Recommendations, JsonOptions);
        var rawJson = JsonSerializer.Serialize(projection, JsonOptions);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO ai_fiscal_projection (
    company_id, period, payload_hash, deterministic_itbis_sales, deterministic_itbis_purchases,
    deterministic_withholdings, deterministic_itbis_payable_est, ai_projection_itbis_payable,
    ai_variation_vs_avg, ai_risk_level, ai_explanation, ai_recommendations_json,
    schema_validation_result, schema_validation_ok, raw_response_json, model_name, tokens_in, tokens_out, cost_estimate
)
VALUES (
    $companyId, $period, $payloadHash, $detSales, $detPurchases, $detWithholdings, $detPayable,
    $aiPayable, $aiVariation, $riskLevel, $explanation, $recommendations, $schemaResult, $schemaOk,
    $rawResponseJson, $modelName, $tokensIn, $tokensOut, $costEstimate
);
""";

        cmd.Parameters.AddWithValue("$companyId", companyId);
        cmd.Parameters.AddWithValue("$period", period);
        cmd.Parameters.AddWithValue("$payloadHash", payloadHash);
        cmd.Parameters.AddWithValue("$detSales", deterministic.ItbisSales);
        cmd.Parameters.AddWithValue("$detPurchases", deterministic.ItbisPurchases);
        cmd.Parameters.AddWithValue("$detWithholdings", deterministic.Withholdings);
        cmd.Parameters.AddWithValue("$detPayable", deterministic.ItbisPayableEstimated);
        cmd.Parameters.AddWithValue("$aiPayable", projection.Projection.ItbisPayableMonthEnd);
        cmd.Parameters.AddWithValue("$aiVariation", projection.Comparison.VsLast3MonthAvgPct);
        cmd.Parameters.AddWithValue("$riskLevel", projection.Risk.Level);
        cmd.Parameters.AddWithValue("$explanation", projection.Insights.Summary);
        cmd.Parameters.AddWithValue("$recommendations", recommendationsJson);
        cmd.Parameters.AddWithValue("$schemaResult", schemaResult);
        // SQLite has no boolean type; the column stores 1 for a passing schema check and 0
        // otherwise.
        cmd.Parameters.AddWithValue("$schemaOk", schemaOk ? 1 : 0);
        cmd.Parameters.AddWithValue("$rawResponseJson", rawJson);
        cmd.Parameters.AddWithValue("$modelName", modelName);
        cmd.Parameters.AddWithValue("$tokensIn", usage.TokensIn);
        cmd.Parameters.AddWithValue("$tokensOut", usage.TokensOut);
        // A missing cost is written as SQL NULL rather than 0, which keeps "no estimate" distinct
        // from a zero cost when GetProjectionCacheAsync reads it back.
        cmd.Parameters.AddWithValue("$costEstimate", usage.CostEstimate.HasValue ? usage.CostEstimate.Value : DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Generates the session id before inserting, so the caller gets it back without a second
    /// query.
    /// </summary>
    public async Task<string> CreateSessionAsync(string aiDbPath, string companyId, string? title, CancellationToken ct)
    {
        // Format N gives 32 hex digits with no hyphens.
        var sessionId = Guid.NewGuid().ToString("N");
        var cs = BuildReadWriteConnectionString(aiDbPath);
        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO ai_chat_sessions(id, company_id, title) VALUES ($id, $companyId, $title);";
        cmd.Parameters.AddWithValue("$id", sessionId);
        cmd.Parameters.AddWithValue("$companyId", companyId);
        // A null, empty or whitespace title becomes the default title; any other title is stored
        // trimmed.
        cmd.Parameters.AddWithValue("$title", string.IsNullOrWhiteSpace(title) ? "Consulta AI" : title.Trim());
        await cmd.ExecuteNonQueryAsync(ct);
        return sessionId;
    }

    /// <summary>
    /// Returns the id of the company's newest session by creation time, or null when the company
    /// has none.
    /// </summary>
    public async Task<string?> GetLatestSessionIdAsync(string aiDbPath, string companyId, CancellationToken ct)
    {
        var cs = BuildReadWriteConnectionString(aiDbPath);
        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT id
FROM ai_chat_sessions
WHERE company_id = $companyId
ORDER BY datetime(created_at) DESC
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$companyId", companyId);
        var result = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalarAsync yields null when no row matches, and a DBNull value is mapped to null
        // as well.
        return result is null or DBNull ? null : Convert.ToString(result);
    }

    /// <summary>
    /// Appends one message row; session_id refers to ai_chat_sessions, and role and contextType are
    /// stored as given.
    /// </summary>
    public async Task SaveChatMessageAsync(
        string aiDbPath,
        string sessionId,
        string role,
        string content,
        string contextType,
        string modelName,
        int tokensIn,
        int tokensOut,
        CancellationToken ct)
    {
        var cs = BuildReadWriteConnectionString(aiDbPath);
        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
INSERT INTO ai_chat_messages(session_id, role, content, context_type, model_name, tokens_in, tokens_out)
VALUES ($sessionId, $role, $content, $contextType, $modelName, $tokensIn, $tokensOut);
""";
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$role", role);
        cmd.Parameters.AddWithValue("$content", content);
        cmd.Parameters.AddWithValue("$contextType", contextType);
        cmd.Parameters.AddWithValue("$modelName", modelName);
        cmd.Parameters.AddWithValue("$tokensIn", tokensIn);
        cmd.Parameters.AddWithValue("$tokensOut", tokensOut);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns at most the last take messages of a session, in the order they were written.
    /// </summary>
    public async Task<List<(string Role, string Content)>> GetSessionMessagesAsync(string aiDbPath, string sessionId, int take, CancellationToken ct)
    {
        var cs = BuildReadWriteConnectionString(aiDbPath);
        await using var conn = new SqliteConnection(cs);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT role, content
FROM ai_chat_messages
WHERE session_id = $sessionId
ORDER BY id DESC
LIMIT $take;
""";
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        // take is forced into the range 1 to 20: a value of 0 or less reads one message, and 50
        // reads twenty.
        cmd.Parameters.AddWithValue("$take", Math.Clamp(take, 1, 20));

        var messages = new List<(string, string)>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            messages.Add((reader.GetString(0), reader.GetString(1)));
        }

        // The query reads newest first so that LIMIT keeps the latest messages, and reversing
        // restores oldest-first order; with ids 1 to 5 and take 3, the reader yields 5, 4, 3 and
        // the list returned is 3, 4, 5.
        messages.Reverse();
        return messages;
    }

    /// <summary>
    /// Builds the connection string used by every method; ReadWriteCreate creates the database file
    /// on first use, and shared cache lets connections in this process share one page cache.
    /// </summary>
    private static string BuildReadWriteConnectionString(string aiDbPath)
    {
        var dir = Path.GetDirectoryName(aiDbPath);
        // Creates the parent directory first so the file can be created there; a bare file name
        // has no directory part, and this step is skipped.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = aiDbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };

        return builder.ToString();
    }
}
