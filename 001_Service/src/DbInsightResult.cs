using FentaZo.AI.Contracts;

/// <summary>
/// Resultado de un intento de consulta en BD (clasificación, tipos de gasto, etc.).
/// </summary>
internal sealed class DbInsightResult
{
    /// <summary>
    /// Defaults the intent so callers need not set it.
    /// </summary>
    public string Intent { get; set; } = "db_insight";
    public string Answer { get; set; } = string.Empty;
}
