/*
 * Builds the Spanish-language prompts sent to the language model and sorts user questions by
 * keyword. All keyword checks lowercase the prompt and use substring matches, so a keyword also
 * hits inside longer words. DetectChatIntent separates data, help and general questions, which
 * fits the two chat builders: one built around manual text and one that can carry a fiscal summary
 * and serialized aggregates. TryBuildDeterministicChatAnswer answers invoice-count questions
 * straight from the aggregates without the model. The projection prompts ask for a fixed JSON
 * schema, and the repair prompt resends that schema together with the rejected reply.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FentaZo.AI;
using FentaZo.AI.Contracts;
using FentaZo.AI.Service;

internal static class PromptFactory
{
    /// <summary>
    /// Because matching is by substring, "venta" also hits "ventas" and "607" hits any text that
    /// contains those digits; any month name counts as a fiscal request.
    /// </summary>
    private static readonly string[] AutoFiscalKeywords =
    {
        "factura", "facturas", "itbis", "retencion", "retenciones", "607", "606",
        "venta", "ventas", "compra", "compras", "ncf", "dgii", "periodo",
        "febrero", "enero", "marzo", "abril", "mayo", "junio", "julio",
        "agosto", "septiembre", "octubre", "noviembre", "diciembre"
    };

    /// <summary>
    /// Case-insensitive lookup from month word to number, used by ExtractTargetMonth only after its
    /// regex has matched a month word.
    /// </summary>
    private static readonly Dictionary<string, int> MonthMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["enero"] = 1, ["febrero"] = 2, ["marzo"] = 3, ["abril"] = 4, ["mayo"] = 5, ["junio"] = 6,
        ["julio"] = 7, ["agosto"] = 8, ["septiembre"] = 9, ["octubre"] = 10, ["noviembre"] = 11, ["diciembre"] = 12
    };

    /// <summary>
    /// Consulted only when no DbInsightKeywords entry matches; short entries such as "uso" or
    /// "como" also match inside other words.
    /// </summary>
    private static readonly string[] HelpKeywords =
    {
        "como", "cómo", "pasos", "proceso", "ayuda", "donde", "dónde", "menu", "menú", "hacer",
        "configurar", "configuración", "usar", "uso", "impresión", "cheques", "plantilla", "editor de plantillas",
        "donde está", "qué es", "paso a paso"
    };

    /// <summary>
    /// These take priority over help keywords: "cómo registro un gasto" contains "gasto" and is
    /// classified DbInsight, not HelpProcess.
    /// </summary>
    private static readonly string[] DbInsightKeywords =
    {
        "base de datos", "clasificacion", "clasificación", "tipo de gasto", "gasto", "consulta sql", "tabla"
    };

    /// <summary>Detecta si el usuario pregunta por datos de la base (clasificación, gastos) o por el proceso/uso de la app (cómo hacer X).</summary>
    public static ChatIntent DetectChatIntent(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            return ChatIntent.General;

        // ToLowerInvariant keeps accents, which is why both accented and unaccented spellings are
        // listed.
        var p = prompt.ToLowerInvariant();
        if (DbInsightKeywords.Any(k => p.Contains(k)))
            return ChatIntent.DbInsight;

        if (HelpKeywords.Any(k => p.Contains(k)))
            return ChatIntent.HelpProcess;

        return ChatIntent.General;
    }

    /// <summary>Construye el prompt para preguntas de ayuda del proceso: solo manual + referido a soporte.</summary>
    public static string BuildHelpChatPrompt(ChatRequest request, List<(string Role, string Text)> history)
    {
        // This prompt carries only the manual, the support referral, the UI context and the
        // history; no fiscal data is attached.
        var manual = FentaZoManualContent.GetManual();
        var supportReferral = FentaZoManualContent.GetSupportReferral();
        // Each history entry becomes a "Role: Text" line in list order; an empty list leaves the
        // block empty.
        var historyText = string.Join(Environment.NewLine, history.Select(m => $"{m.Role}: {m.Text}"));
        var windowName = request.UiContext?.WindowName ?? "N/D";
        var activeView = request.UiContext?.ActiveView ?? "N/D";
        var activeOperation = request.UiContext?.ActiveOperation ?? "N/D";
        var navigationHint = request.UiContext?.NavigationHint ?? "N/D";

        return $@"Eres el asistente de FENTAZO Desktop. El usuario hace una pregunta sobre cómo configurar o usar la aplicación.

--- MANUAL DE REFERENCIA (responde SOLO según este contenido) ---
{manual}
--- FIN DEL MANUAL ---

Reglas:
- Responde únicamente con la información que está en el manual de referencia. No inventes pasos ni opciones de menú que no aparezcan ahí.
- Si la pregunta no está cubierta por el manual, indícalo brevemente, sugiere revisar la sección más cercana y refiere SIEMPRE a: {supportReferral}
- Cuando el usuario pida consultor, asesoría, ayuda profesional, consultoría, entrenamiento o soporte (ej. ""necesito un consultor""), responde mencionando OBLIGATORIAMENTE: ""Consultores Fiscales Modelo"" y el teléfono ""(809) 555 01 00"". No inventes otros contactos ni ""Soporte Técnico de FENTAZO"" ni ""Equipo de Ventas/Consultoría"" genéricos; el único contacto a dar es Consultores Fiscales Modelo, (809) 555 01 00.
- Sé conciso y orientado a pasos cuando el usuario pida ""cómo"" o ""paso a paso"".

Contexto actual del usuario:
- Ventana: {windowName}
- Vista activa: {activeView}
- Operación activa: {activeOperation}
- Navegación: {navigationHint}
- Período: {request.Period ?? "N/D"}

Historial reciente:
{historyText}

Pregunta del usuario:
{request.Prompt}";
    }

    /// <summary>
    /// Indica si el prompt del usuario está pidiendo datos fiscales (facturas, ITBIS, 607/606, períodos).
    /// Si es así, conviene incluir siempre el resumen fiscal aunque ContextType sea "general".
    /// </summary>
    public static bool ShouldAutoUseFiscalContext(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            return false;
        var p = prompt.ToLowerInvariant();
        // Any listed substring returns true, e.g. "¿qué compras hice?" gives true even when the
        // request's context type is general.
        return AutoFiscalKeywords.Any(k => p.Contains(k));
    }

    /// <summary>
    /// Responde de forma determinista consultas de conteo de facturas 607/606 usando agregados de FentaZo.
    /// </summary>
    public static bool TryBuildDeterministicChatAnswer(string prompt, string? fallbackPeriod, FiscalAggregatePayload payload, out string answer)
    {
        answer = string.Empty;
        // With no periods there is nothing to count, so the method returns false and produces no
        // answer.
        if (string.IsNullOrWhiteSpace(prompt) || payload.Periods.Count == 0)
            return false;

        var p = prompt.ToLowerInvariant();
        // Both a count word and an invoice or document word plus a sales or purchase marker are
        // needed: "cuantas facturas de venta en marzo 2025" passes, while "cuanto vendi" does not.
        var asksCount = p.Contains("cuant") || p.Contains("cantidad");
        var asksVentas = (p.Contains("factura") || p.Contains("documento")) && (p.Contains("venta") || p.Contains("607"));
        var asksCompras = (p.Contains("factura") || p.Contains("documento")) && (p.Contains("compra") || p.Contains("606"));
        if (!asksCount || (!asksVentas && !asksCompras))
            return false;

        // A month is taken, in order, from the prompt, then from fallbackPeriod, then from the
        // partial current month; if none yields a month the method returns false.
        var targetMonth = ExtractTargetMonth(p, fallbackPeriod) ?? payload.CurrentMonthPartial?.Month;
        if (string.IsNullOrWhiteSpace(targetMonth))
            return false;

        // Completed periods are searched first, and CurrentMonthPartial is used only when its
        // Month equals the target.
        var period = payload.Periods.FirstOrDefault(x => string.Equals(x.Month, targetMonth, StringComparison.OrdinalIgnoreCase));
        if (period is null && payload.CurrentMonthPartial is not null &&
            string.Equals(payload.CurrentMonthPartial.Month, targetMonth, StringComparison.OrdinalIgnoreCase))
        {
            period = payload.CurrentMonthPartial;
        }

        if (period is null)
        {
            // A month with no data still returns true, so the user gets this fixed message instead
            // of a model answer.
            answer = $"No encuentro datos para el período {targetMonth}. Verifica que ese mes esté generado en los formatos 607/606.";
            return true;
        }

        // When the prompt mentions both sales and purchases, sales wins and only the 607 count is
        // given.
        if (asksVentas)
        {
            answer = $"En {targetMonth} tienes {period.SalesInvoiceCount} facturas de venta registradas (Formato 607).";
            return true;
        }

        answer = $"En {targetMonth} tienes {period.PurchaseInvoiceCount} comprobantes de compra registrados (Formato 606).";
        return true;
    }

    private static string? ExtractTargetMonth(string lowerPrompt, string? fallbackPeriod)
    {
        // The month must have two digits between 01 and 12: "2025/03" becomes "2025-03", with the
        // separator normalized to a dash, while "2025/3" does not match.
        var yyyyMmMatch = Regex.Match(lowerPrompt, @"\b(20\d{2})[-/](0[1-9]|1[0-2])\b");
        if (yyyyMmMatch.Success)
        {
            var year = yyyyMmMatch.Groups[1].Value;
            var month = yyyyMmMatch.Groups[2].Value;
            return $"{year}-{month}";
        }

        // The month word must be followed by a year: "marzo 2025" becomes "2025-03" through
        // MonthMap and :00 padding, while "marzo" alone falls through to the fallback.
        var monthWordMatch = Regex.Match(lowerPrompt, @"\b(enero|febrero|marzo|abril|mayo|junio|julio|agosto|septiembre|octubre|noviembre|diciembre)\s+(20\d{2})\b");
        if (monthWordMatch.Success &&
            MonthMap.TryGetValue(monthWordMatch.Groups[1].Value, out var monthNumber))
        {
            var year = monthWordMatch.Groups[2].Value;
            return $"{year}-{monthNumber:00}";
        }

        // The fallback is accepted only in the exact form 20YY-MM; anything else returns null.
        if (!string.IsNullOrWhiteSpace(fallbackPeriod) &&
            Regex.IsMatch(fallbackPeriod, @"^20\d{2}-\d{2}$"))
        {
            return fallbackPeriod;
        }

        return null;
    }

    /// <summary>
    /// Serializes the whole payload with default options after the rules and schema; the doubled
    /// braces in the interpolated string produce literal braces.
    /// </summary>
    public static string BuildProjectionPrompt(FiscalAggregatePayload payload)
    {
        var json = JsonSerializer.Serialize(payload);
        return $@"Eres FENTAZO AI. Reglas estrictas:
- No inventes datos.
- Usa solo periodos provistos.
- Si falta data, dilo en summary y baja confidence.
- Responde SOLO JSON válido conforme al schema exacto.

Schema esperado:
{{
  ""projection"": {{""itbis_payable_month_end"": number, ""confidence"": number}},
  ""comparison"": {{""vs_last_3_month_avg_pct"": number, ""vs_last_month_pct"": number}},
  ""risk"": {{""level"": ""low""|""moderate""|""high"", ""drivers"": string[]}},
  ""insights"": {{
    ""summary"": string,
    ""anomalies"": [{{""month"":""YYYY-MM"",""signal"":string,""details"":string}}],
    ""recommendations"": [{{""title"":string,""detail"":string,""priority"":1|2|3}}]
  }}
}}

Payload:
{json}";
    }

    /// <summary>
    /// Repeats the projection schema and embeds the rejected reply verbatim; this schema block is a
    /// separate copy, so an edit to one builder does not reach the other.
    /// </summary>
    public static string BuildProjectionSchemaRepairPrompt(FiscalAggregatePayload payload, string invalidJson)
    {
        var json = JsonSerializer.Serialize(payload);
        return $@"Tu respuesta anterior no fue válida. Devuelve SOLO JSON válido (sin markdown) conforme al schema exacto.
No agregues campos extra.

Schema esperado:
{{
  ""projection"": {{""itbis_payable_month_end"": number, ""confidence"": number}},
  ""comparison"": {{""vs_last_3_month_avg_pct"": number, ""vs_last_month_pct"": number}},
  ""risk"": {{""level"": ""low""|""moderate""|""high"", ""drivers"": string[]}},
  ""insights"": {{
    ""summary"": string,
    ""anomalies"": [{{""month"":""YYYY-MM"",""signal"":string,""details"":string}}],
    ""recommendations"": [{{""title"":string,""detail"":string,""priority"":1|2|3}}]
  }}
}}

Respuesta inválida anterior:
{invalidJson}

Payload:
{json}";
    }

    /// <summary>
    /// Genera un resumen en texto de los agregados fiscales por período (Month, Range, Sales, ITBIS) para que el LLM
    /// pueda responder preguntas como "¿cuáles facturas tuve en febrero 2025 con sus ITBIS?" de forma natural.
    /// </summary>
    public static string BuildFiscalSummaryText(FiscalAggregatePayload payload)
    {
        // Emits one line per Periods entry, in payload order, with amounts formatted N2 in the
        // current culture; CurrentMonthPartial is not included.
        var lines = payload.Periods.Select(p =>
            $"{p.Month}: {p.SalesInvoiceCount} facturas de venta, ventas {p.Sales:N2}, ITBIS ventas {p.ItbisSales:N2}; {p.PurchaseInvoiceCount} comprobantes de compra, compras {p.Purchases:N2}, ITBIS compras {p.ItbisPurchases:N2}, retenciones {p.Withholdings:N2}");
        return string.Join(Environment.NewLine, lines);
    }

    public static string BuildChatPrompt(ChatRequest request, List<(string Role, string Text)> history, string? fiscalDataJson = null, string? fiscalSummaryText = null)
    {
        var historyText = string.Join(Environment.NewLine, history.Select(m => $"{m.Role}: {m.Text}"));
        // Without fiscal JSON, the block tells the model to point the user to the fiscal context
        // options. Otherwise it embeds a must-use instruction, the summary (or "(ver JSON)" when
        // null) and the raw JSON, joined with CRLF.
        var fiscalBlock = string.IsNullOrEmpty(fiscalDataJson)
            ? "No se proporcionaron datos fiscales. Responde indicando que para preguntas sobre cifras concretas (facturas, ITBIS, etc.) el usuario debe elegir contexto \"Usar resumen fiscal del período actual\" o \"Usar históricos\" en FENTAZO AI, o revisar sus reportes en la aplicación."
            : "--- INSTRUCCIÓN OBLIGATORIA ---\r\nLos datos fiscales del usuario YA ESTÁN en este mensaje. Debes responder usando esos datos (resumen y JSON). PROHIBIDO: decir que no tienes acceso a la base de datos, pedir que suba archivos Excel/CSV/PDF o que pegue listados. Responde con las cifras que aparecen abajo.\r\n--- FIN INSTRUCCIÓN ---\r\n\r\nResumen por período (Month = AAAA-MM, facturas de venta, ventas, ITBIS, comprobantes de compra, compras, retenciones):\r\n"
              + (fiscalSummaryText ?? "(ver JSON)") + "\r\n\r\nJSON completo:\r\n" + fiscalDataJson;

        var supportReferral = FentaZoManualContent.GetSupportReferral();
        // Fixed reference text naming the 606 and 607 tables and fields, so the model reads
        // questions against these names.
        var glossary = @"--- GLOSARIO FORMATOS 606 Y 607 (DGII - República Dominicana) ---
Usa esta referencia para interpretar preguntas y dar resúmenes precisos. No inventes campos que no existan aquí.

FORMATO 607 = VENTAS (facturas emitidas)
- Tablas: Formato607_Facturas (detalle), Formato607_ResumenTipoComprobante, Formato607_ResumenTipoPago, Formato607_ResumenTipoIngreso, Formato607_Periodos.
- Campos clave en facturas: TxnID, RefNumber, TxnDate, CustomerFullName, CustomerAccountNo (RNC/cédula cliente), NCF (Número Comprobante Fiscal), AmountDue/Subtotal/SalesTaxTotal, AmountDueLocal/SubtotalLocal/SalesTaxTotalLocal, ITBISPercibido, ITBISRetenidoTerceros, RetencionTerceros, ISRPercibido, PaymentMethod (efectivo/cheque/tarjeta/crédito/etc.), DocumentType, IncomeAccount, Category (tipo de ingreso 01-06), ExchangeRate, Status.
- Resúmenes: por tipo de comprobante (Tipo, Descripcion, Cantidad, MontoTotal, MontoLocal), por método de pago (MetodoPago, Cantidad, MontoTotal), por tipo de ingreso (TipoIngreso, Cantidad, MontoTotal).
- Período: PeriodoMes (1-12), PeriodoAno; TotalDocumentos, TotalVentasUSD/TotalVentasLocal, TotalImpuestosUSD/TotalImpuestosLocal.

FORMATO 606 = COMPRAS Y GASTOS (comprobantes recibidos)
- Tablas: Formato606_Facturas (detalle), Formato606_ResumenTipoComprobante, Formato606_ResumenTipoBienesServicios, Formato606_ResumenTipoRetencion, Formato606_ResumenTipoPago, Formato606_Periodos.
- Campos clave en facturas: TxnID, RefNumber, TxnDate, DocumentType, VendorFullName, VendorTaxID (RNC proveedor), VendorTaxIDType, NCF, GoodsAndServicesType, PurchaseType, TipoBienesServicios, BienServicio, ServicesAmount, GoodsAmount, TotalInvoicedAmount, ITBISInvoiced, ITBISRetained (ITBIS retenido), ITBISProportional, ITBISCost, ITBISAdvance, ITBISReceived, ISRRetentionType, ISRRetentionAmount, LegalTipAmount, ISCAmount, OtrosImpuestosAmount, PaymentMethod, ExchangeRate, Status, Account, ExpenseAccount.
- Resúmenes: por tipo de comprobante, por tipo bienes/servicios (CantidadBienes, MontoBienes, CantidadServicios, MontoServicios, TotalFacturado, TotalITBIS, TotalITBISRetenido), por tipo retención (TipoRetencion, MontoRetenido, MontoBase), por método de pago.
- Período: TotalDocumentos, TotalBienes, TotalServicios, TotalFacturado, TotalITBIS, TotalITBISRetenido, TotalRetenciones.

TÉRMINOS COMUNES
- NCF: Número de Comprobante Fiscal (obligatorio en RD).
- ITBIS: Impuesto a la Transferencia de Bienes Industrializados y Servicios (16% o 18% según caso).
- ISR: Impuesto sobre la Renta (retenciones).
- PeriodoMes/PeriodoAno: identifican el período fiscal (ej. 3 y 2025 = marzo 2025).
- Montos en USD vs Local: AmountDue/Subtotal en moneda transacción; *Local en moneda local (DOP).
--- FIN GLOSARIO ---";

        // Unlike the help prompt, this one includes the glossary and the fiscal block and shows
        // ContextType, which defaults to "general".
        return $@"Eres el asistente de FENTAZO Desktop. El usuario tiene contexto fiscal cargado (formato 606/607, República Dominicana).

{glossary}

{fiscalBlock}

Regla importante: Si no sabes algo, o el usuario pide consultor, asesoría, ayuda profesional, consultoría, entrenamiento o soporte, debes mencionar OBLIGATORIAMENTE ""Consultores Fiscales Modelo"" y el teléfono ""(809) 555 01 00"". No inventes ""Soporte Técnico de FENTAZO"" ni ""Equipo de Ventas/Consultoría"" genéricos; el único contacto es Consultores Fiscales Modelo, (809) 555 01 00. Texto de referencia: {supportReferral}

Contexto solicitado: {request.ContextType ?? "general"}
Período de referencia: {request.Period ?? "N/D"}
Contexto UI:
- Ventana: {request.UiContext?.WindowName ?? "N/D"}
- Vista activa: {request.UiContext?.ActiveView ?? "N/D"}
- Operación activa: {request.UiContext?.ActiveOperation ?? "N/D"}
- Navegación: {request.UiContext?.NavigationHint ?? "N/D"}
Historial reciente:
{historyText}

Pregunta del usuario:
{request.Prompt}";
    }
}
