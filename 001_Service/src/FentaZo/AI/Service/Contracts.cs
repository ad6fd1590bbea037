using System.ComponentModel.DataAnnotations;
using FentaZo.AI.Contracts;

namespace FentaZo.AI.Service;

/// <summary>
/// Values are numbered explicitly, so adding or reordering members keeps existing ones unchanged.
/// </summary>
internal enum ChatIntent
{
    General = 0,
    HelpProcess = 1,
    DbInsight = 2
}

internal interface IClock
{
    DateTimeOffset UtcNow { get; }
}

internal interface IReadOnlyDbQueryService
{
    Task<DbInsightResult?> TryHandleAsync(
        string prompt,
        string tenantDbPath,
        string fallbackPeriod,
        CancellationToken ct);
}

internal interface IGroqClient
{
    string ModelName { get; }

    /// <summary>
    /// Returns the JSON part of the reply, the reply's whole text and the token usage.
    /// </summary>
    Task<(string Json, string Text, LlmUsage Usage)> GetChatTextAsync(
        string prompt,
        CancellationToken ct);

    Task<(string Json, string Text, LlmUsage Usage)> GetProjectionJsonAsync(
        string prompt,
        CancellationToken ct);
}
