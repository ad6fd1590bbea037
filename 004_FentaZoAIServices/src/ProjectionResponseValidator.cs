/*
 * Validate parses the reply with JsonDocument and runs Check, which walks the schema in a fixed
 * order and returns the first fault as text, or null when every field passes. ParseOrThrow turns a
 * fault into a JsonException and only then deserializes into ProjectionResponse, so the typed
 * parse never meets a missing or mistyped part.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FentaZo.AI.Contracts;

namespace FentaZo.AI.Services;

/// <summary>
/// Checks a model reply against the schema of PromptFactory.BuildProjectionPrompt: every field
/// present with its type (the ones ai.db stores NOT NULL included), the risk level and priority
/// within their sets, anomaly months as YYYY-MM. Extra fields are ignored.
/// </summary>
public sealed class ProjectionResponseValidator : IProjectionResponseValidator
{
    public (bool Ok, string Payload) Validate(string json)
    {
        try
        {
            // The elements Check reads belong to this document, so Check must run before the
            // document is disposed.
            using var doc = JsonDocument.Parse(json);
            var fault = Check(doc.RootElement);
            return fault is null ? (true, "ok") : (false, fault);
        }
        catch (Exception ex)
        {
            // Chat sends every plain-text reply through here, so bad input is a result, not a throw.
            return (false, "invalid JSON: " + ex.Message);
        }
    }

    public ProjectionResponse ParseOrThrow(string json)
    {
        var (ok, fault) = Validate(json);
        if (!ok)
            throw new JsonException("Projection response does not match the schema: " + fault);
        // Validate has already required an object root with every part present, so the result is
        // not null.
        return JsonSerializer.Deserialize<ProjectionResponse>(json)!;
    }

    private static string? Check(JsonElement root)
    {
        // Checks run top-down and stop at the first failure, so a reply missing both projection
        // and risk reports only projection.
        if (root.ValueKind != JsonValueKind.Object)
            return "the response must be a JSON object";
        if (!Member(root, "projection", JsonValueKind.Object, out var projection) ||
            !IsNumber(projection, "itbis_payable_month_end") || !IsNumber(projection, "confidence"))
            return "projection needs numbers itbis_payable_month_end and confidence";
        if (!Member(root, "comparison", JsonValueKind.Object, out var comparison) ||
            !IsNumber(comparison, "vs_last_3_month_avg_pct") || !IsNumber(comparison, "vs_last_month_pct"))
            return "comparison needs numbers vs_last_3_month_avg_pct and vs_last_month_pct";
        if (!Member(root, "risk", JsonValueKind.Object, out var risk) ||
            !Member(risk, "level", JsonValueKind.String, out var level) || level.GetString() is not ("low" or "moderate" or "high"))
            return "risk.level must be low, moderate or high";
        if (!Member(risk, "drivers", JsonValueKind.Array, out var drivers) ||
            drivers.EnumerateArray().Any(d => d.ValueKind != JsonValueKind.String))
            return "risk.drivers must be an array of strings";
        if (!Member(root, "insights", JsonValueKind.Object, out var insights) ||
            !Member(insights, "summary", JsonValueKind.String, out _))
            return "insights.summary must be a string";
        if (!Member(insights, "anomalies", JsonValueKind.Array, out var anomalies) ||
            anomalies.EnumerateArray().Any(a => a.ValueKind != JsonValueKind.Object ||
                !Member(a, "month", JsonValueKind.String, out var month) || !Regex.IsMatch(month.GetString()!, @"^\d{4}-(0[1-9]|1[0-2])$") ||
                !Member(a, "signal", JsonValueKind.String, out _) || !Member(a, "details", JsonValueKind.String, out _)))
            return "insights.anomalies must be objects with month (YYYY-MM), signal and details";
        if (!Member(insights, "recommendations", JsonValueKind.Array, out var recommendations) ||
            recommendations.EnumerateArray().Any(r => r.ValueKind != JsonValueKind.Object ||
                !Member(r, "title", JsonValueKind.String, out _) || !Member(r, "detail", JsonValueKind.String, out _) ||
                !Member(r, "priority", JsonValueKind.Number, out var priority) || !priority.TryGetInt32(out var p) || p is < 1 or > 3))
            return "insights.recommendations must be objects with title, detail and priority 1, 2 or 3";
        return null;
    }

    /// <summary>
    /// TryGetProperty matches names case-sensitively, so "Projection" does not count as
    /// "projection".
    /// </summary>
    private static bool Member(JsonElement parent, string name, JsonValueKind kind, out JsonElement value)
        => parent.TryGetProperty(name, out value) && value.ValueKind == kind;

    /// <summary>
    /// TryGetDecimal fails for numbers beyond decimal's range, such as 1e300, so those count as
    /// missing.
    /// </summary>
    private static bool IsNumber(JsonElement parent, string name)
        => Member(parent, name, JsonValueKind.Number, out var value) && value.TryGetDecimal(out _);
}
