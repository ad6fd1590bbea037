/*
 * Answers a narrow set of Spanish expense-classification prompts from a tenant SQLite file opened
 * read-only. TryHandleAsync lowercases the prompt and returns null unless a keyword phrase
 * appears. It refuses when a write-style SQL token appears, then resolves a year and month, and
 * for expense wording calls BuildExpenseClassificationAsync. That method reads the 606 per-type
 * summary, falls back to invoice rows only when the summary gives nothing, and lists the rows as
 * bullets. Null means the prompt was not handled here; each non-null result sets only Answer.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace FentaZo.AI.Service;

internal sealed class ReadOnlyDbQueryService : IReadOnlyDbQueryService
{
    private static readonly string[] BlockedSqlTokens =
    [
        "insert ", "update ", "delete ", "drop ", "alter ", "attach ", "detach ",
        "vacuum", "pragma", "create ", "replace "
    ];

    /// <summary>
    /// Keys must match the month-name regex in TryExtractPeriod, since a regex match is used only
    /// when this lookup succeeds.
    /// </summary>
    private static readonly Dictionary<string, int> MonthMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["enero"] = 1, ["febrero"] = 2, ["marzo"] = 3, ["abril"] = 4, ["mayo"] = 5, ["junio"] = 6,
        ["julio"] = 7, ["agosto"] = 8, ["septiembre"] = 9, ["octubre"] = 10, ["noviembre"] = 11, ["diciembre"] = 12
    };

    public async Task<DbInsightResult?> TryHandleAsync(
        string prompt,
        string tenantDbPath,
        string fallbackPeriod,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(prompt) || !File.Exists(tenantDbPath))
            return null;

        var p = prompt.ToLowerInvariant();
        if (!IsDbInsightPrompt(p))
            return null;

        // This runs after the keyword test, so "drop table" with no keyword phrase returns null,
        // not this refusal.
        if (BlockedSqlTokens.Any(p.Contains))
        {
            return new DbInsightResult
            {
                Answer = "No ejecuto SQL libre ni comandos de escritura. Solo consultas read-only predefinidas y seguras."
            };
        }

        // The period is resolved before the expense wording is checked. An admitted prompt with no
        // period, even one only about "base de datos", gets this request.
        if (!TryExtractPeriod(p, fallbackPeriod, out var year, out var month))
        {
            return new DbInsightResult
            {
                Answer = "Para consultar clasificación de gastos, indica el período (por ejemplo: diciembre 2025 o 2025-12)."
            };
        }

        // "tipo de gasto" contains "gasto", so this is in effect "clasific" or "gasto". Prompts
        // admitted only for the other phrases end at null.
        if (p.Contains("clasific") || p.Contains("tipo de gasto") || p.Contains("gasto"))
            return await BuildExpenseClassificationAsync(tenantDbPath, year, month, ct);

        return null;
    }

    private static bool IsDbInsightPrompt(string prompt)
    {
        return prompt.Contains("base de datos") || prompt.Contains("clasific") || prompt.Contains("tipo de gasto") ||
               prompt.Contains("gasto") || prompt.Contains("consulta sql") || prompt.Contains("tabla ");
    }

    private static async Task<DbInsightResult> BuildExpenseClassificationAsync(string tenantDbPath, int year, int month, CancellationToken ct)
    {
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = tenantDbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared
        };

        // Nothing is caught here: a failed open or a missing table propagates, and await using
        // still disposes the connection.
        await using var conn = new SqliteConnection(csb.ToString());
        await conn.OpenAsync(ct);

        var rows = await QuerySummaryTableAsync(conn, year, month, ct);
        if (rows.Count == 0)
            rows = await QueryInvoiceTableAsync(conn, year, month, ct);

        if (rows.Count == 0)
        {
            return new DbInsightResult
            {
                Answer = $"No encontré datos de clasificación de gastos para {year}-{month:00}. Verifica que el período 606 esté generado."
            };
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Clasificación por tipo de gasto ({year}-{month:00}):");
        // N2 follows the current culture, so 1234.5 prints as 1,234.50 under en-US.
        foreach (var r in rows)
            sb.AppendLine($"- {r.Type}: Monto {r.Amount:N2}, ITBIS {r.Itbis:N2}, Documentos {r.Documents}");

        return new DbInsightResult { Answer = sb.ToString().Trim() };
    }

    private static async Task<List<ExpenseRow>> QuerySummaryTableAsync(SqliteConnection conn, int year, int month, CancellationToken ct)
    {
        // Null types and a stored "Sin clasificar" merge into one group, null amounts add zero,
        // and at most the 30 largest groups are kept.
        const string sql = """
SELECT
    COALESCE(TipoBienesServicios, 'Sin clasificar') AS tipo,
    SUM(COALESCE(TotalFacturado, 0)) AS monto,
    SUM(COALESCE(TotalITBIS, 0)) AS itbis,
    SUM(COALESCE(CantidadBienes, 0) + COALESCE(CantidadServicios, 0)) AS docs
FROM Formato606_ResumenTipoBienesServicios
WHERE PeriodoAno = $year AND PeriodoMes = $month
GROUP BY COALESCE(TipoBienesServicios, 'Sin clasificar')
ORDER BY monto DESC
LIMIT 30;
""";
        return await ExecuteRowsAsync(conn, sql, year, month, ct);
    }

    private static async Task<List<ExpenseRow>> QueryInvoiceTableAsync(SqliteConnection conn, int year, int month, CancellationToken ct)
    {
        const string sql = """
SELECT
    COALESCE(TipoBienesServicios, 'Sin clasificar') AS tipo,
    SUM(COALESCE(TotalInvoicedAmount, 0)) AS monto,
    SUM(COALESCE(ITBISInvoiced, 0)) AS itbis,
    COUNT(*) AS docs
FROM Formato606_Facturas
WHERE PeriodoAno = $year AND PeriodoMes = $month
GROUP BY COALESCE(TipoBienesServicios, 'Sin clasificar')
ORDER BY monto DESC
LIMIT 30;
""";
        return await ExecuteRowsAsync(conn, sql, year, month, ct);
    }

    /// <summary>
    /// Both queries must return type, amount, ITBIS and count in this order, because values are
    /// read by ordinal. Convert accepts either the integer or the real value SQLite returns for
    /// SUM.
    /// </summary>
    private static async Task<List<ExpenseRow>> ExecuteRowsAsync(SqliteConnection conn, string sql, int year, int month, CancellationToken ct)
    {
        var rows = new List<ExpenseRow>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$year", year);
        cmd.Parameters.AddWithValue("$month", month);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            rows.Add(new ExpenseRow
            {
                Type = reader.GetString(0),
                Amount = Convert.ToDecimal(reader.GetValue(1)),
                Itbis = Convert.ToDecimal(reader.GetValue(2)),
                Documents = Convert.ToInt32(reader.GetValue(3))
            });
        }

        return rows;
    }

    /// <summary>
    /// Tries yyyy-mm or yyyy/mm, then a Spanish month name and year, then the fallback. "gastos
    /// 2025/12" gives 2025 and 12, but "diciembre de 2025" misses the second pattern and uses the
    /// fallback.
    /// </summary>
    private static bool TryExtractPeriod(string prompt, string fallbackPeriod, out int year, out int month)
    {
        year = 0;
        month = 0;

        var m = Regex.Match(prompt, @"\b(20\d{2})[-/](0[1-9]|1[0-2])\b");
        if (m.Success)
        {
            year = int.Parse(m.Groups[1].Value);
            month = int.Parse(m.Groups[2].Value);
            return true;
        }

        var mText = Regex.Match(prompt, @"\b(enero|febrero|marzo|abril|mayo|junio|julio|agosto|septiembre|octubre|noviembre|diciembre)\s+(20\d{2})\b");
        if (mText.Success && MonthMap.TryGetValue(mText.Groups[1].Value, out var numericMonth))
        {
            year = int.Parse(mText.Groups[2].Value);
            month = numericMonth;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(fallbackPeriod) && Regex.IsMatch(fallbackPeriod, @"^20\d{2}-\d{2}$"))
        {
            // The slices rely on the seven-character shape checked above, so "2025-03" gives 2025
            // and 3.
            year = int.Parse(fallbackPeriod[..4]);
            month = int.Parse(fallbackPeriod[5..7]);
            return true;
        }

        return false;
    }

    private sealed class ExpenseRow
    {
        public string Type { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal Itbis { get; set; }
        public int Documents { get; set; }
    }
}
