// Stand-in for the hosted LLM (Groq's chat-completions API), which cannot be had here. It is no
// model: it answers POST /chat/completions in the JSON shape GroqClient reads
// (choices[0].message.content, usage.prompt_tokens/completion_tokens), its reply computed from the
// prompt it gets. A projection prompt gets the schema's JSON with figures from the prompt's payload,
// a repair prompt the corrected JSON, any other prompt a short answer that quotes the question and
// the prompt line that best matches it. A request without a bearer key gets 401.
// Test-only words in the payload's company id: "schema-fail-once" makes the first projection answer
// non-conforming (the repair answer conforms), "schema-fail-always" makes the repair fail too.
// Start: dotnet run --project stubs/LlmStandIn -- --urls http://127.0.0.1:5168
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/chat/completions", (HttpRequest http, JsonObject body) =>
{
    var auth = http.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth[7..].Trim().Length == 0)
        return Results.Json(new { error = new { message = "Invalid API Key" } }, statusCode: 401);

    var prompt = body["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
    var content = Reply(prompt);
    return Results.Json(new
    {
        model = (string?)body["model"],
        choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
        usage = new { prompt_tokens = prompt.Length / 4 + 1, completion_tokens = content.Length / 4 + 1 }
    });
});

app.Run();

static string Reply(string prompt)
{
    var payloadAt = prompt.LastIndexOf("Payload:", StringComparison.Ordinal);
    if (prompt.Contains("Schema esperado:") && payloadAt >= 0)
    {
        var payload = JsonNode.Parse(prompt[(payloadAt + "Payload:".Length)..])!;
        var company = (string?)payload["CompanyId"] ?? "";
        var repair = prompt.Contains("Respuesta inválida anterior:");
        var projection = Projection(payload);
        if (company.Contains("schema-fail-always") || (company.Contains("schema-fail-once") && !repair))
        {
            // A model's typical slip: prose around the JSON, a level outside the set, no summary.
            projection["risk"]!["level"] = "medio";
            projection["insights"]!.AsObject().Remove("summary");
            return "Aquí está la proyección:\n" + projection.ToJsonString();
        }
        return projection.ToJsonString();
    }

    var questionAt = prompt.LastIndexOf("Pregunta del usuario:", StringComparison.Ordinal);
    var question = (questionAt >= 0 ? prompt[(questionAt + "Pregunta del usuario:".Length)..] : prompt).Trim();
    // The context is what stands before the history: the manual where the prompt holds one.
    var historyAt = prompt.IndexOf("Historial reciente:", StringComparison.Ordinal);
    var context = historyAt >= 0 ? prompt[..historyAt] : "";
    var manualAt = context.IndexOf("--- MANUAL DE REFERENCIA", StringComparison.Ordinal);
    var manualEnd = context.IndexOf("--- FIN DEL MANUAL ---", StringComparison.Ordinal);
    if (manualAt >= 0 && manualEnd > manualAt)
        context = context[manualAt..manualEnd];
    // The context line sharing the most words with the question, rarer words weighing more.
    var words = Words(question);
    var lines = context.Split('\n').Select(l => (Line: l.Trim(), Words: Words(l))).ToList();
    var best = lines
        .Select(l => (l.Line, Score: l.Words.Where(words.Contains).Sum(w => 1.0 / lines.Count(x => x.Words.Contains(w)))))
        .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Select(x => x.Line).FirstOrDefault();
    return best is null
        ? $"Sobre \"{question}\": no encuentro esa información en el contexto recibido."
        : $"Sobre \"{question}\": {best}";
}

// Words of five or more letters (dates such as 2025-02 included), cut to five letters so that
// "cheque" and "cheques" meet.
static HashSet<string> Words(string text) =>
    Regex.Matches(text.ToLowerInvariant(), @"\w[\w-]{4,}").Select(m => m.Value.Length > 5 && !char.IsDigit(m.Value[0]) ? m.Value[..5] : m.Value).ToHashSet();

// The schema's figures from the payload: the period's ITBIS payable (sales ITBIS less purchases ITBIS
// and withholdings) against the months before it.
static JsonNode Projection(JsonNode payload)
{
    static decimal Num(JsonNode? p, string name) => p?[name]?.GetValue<decimal>() ?? 0;
    static decimal Payable(JsonNode? p) => Num(p, "ItbisSales") - Num(p, "ItbisPurchases") - Num(p, "Withholdings");
    var period = (string?)payload["Period"] ?? "";
    var current = payload["CurrentMonthPartial"];
    var periods = payload["Periods"]!.AsArray().Select(p => p!).ToList();
    var before = periods.Where(p => string.CompareOrdinal((string?)p["Month"], period) < 0).ToList();
    var last3 = before.TakeLast(3).Select(Payable).ToList();
    var avg3 = last3.Count > 0 ? last3.Average() : 0;
    var last = before.Count > 0 ? Payable(before[^1]) : 0;
    var projected = Math.Max(Payable(current), 0);
    decimal Pct(decimal basis) => basis == 0 ? 0 : Math.Round((projected - basis) / Math.Abs(basis) * 100, 2);
    var vsAvg = Pct(avg3);
    var level = Math.Abs(vsAvg) >= 50 ? "high" : Math.Abs(vsAvg) >= 20 ? "moderate" : "low";
    var lowData = payload["Assumptions"]?["data_quality"] is not null;

    return JsonSerializer.SerializeToNode(new
    {
        projection = new { itbis_payable_month_end = projected, confidence = lowData ? 0.4m : 0.8m },
        comparison = new { vs_last_3_month_avg_pct = vsAvg, vs_last_month_pct = Pct(last) },
        risk = new
        {
            level,
            drivers = new[] { $"ITBIS ventas {Num(current, "ItbisSales"):F2}", $"ITBIS compras {Num(current, "ItbisPurchases"):F2}", $"Retenciones {Num(current, "Withholdings"):F2}" }
        },
        insights = new
        {
            summary = $"ITBIS a pagar proyectado para {period}: {projected:F2} ({vsAvg:F2}% frente al promedio de {last3.Count} meses previos)."
                + (lowData ? " Pocos períodos históricos: confianza baja." : ""),
            anomalies = periods.Where(p => Num(p, "ItbisPurchases") > Num(p, "ItbisSales")).Select(p => new
            {
                month = (string?)p["Month"],
                signal = "credito_fiscal",
                details = $"ITBIS compras {Num(p, "ItbisPurchases"):F2} supera ITBIS ventas {Num(p, "ItbisSales"):F2}."
            }),
            recommendations = new[]
            {
                new
                {
                    title = level == "low" ? "Mantener el control del ITBIS" : "Revisar el ITBIS del período",
                    detail = $"Estimado {projected:F2} frente a un promedio de {avg3:F2}.",
                    priority = level == "high" ? 1 : level == "moderate" ? 2 : 3
                }
            }
        }
    })!;
}
