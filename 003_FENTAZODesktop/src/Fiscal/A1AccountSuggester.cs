/*
 * Suggests a fiscal form box code for a ledger account, together with a confidence label ("Alta",
 * "Media" or "Baja") and a reason text. It normalizes the account type, reduces the full name to
 * lowercase text without accents, and then runs ordered keyword tests in which the first match
 * wins. Balance-sheet accounts go through Suggest. Profit-and-loss accounts go through
 * SuggestIncomeStatement and its expense helper. The two-argument Suggest chooses between these by
 * form code.
 */
using System;
using System.Linq;
using System.Text;

namespace FENTAZO_Desktop.Fiscal;

public static class A1AccountSuggester
{
    /// <summary>
    /// Handles balance-sheet accounts. It returns null for a null account, for profit-and-loss or
    /// non-posting types, and for any normalized type that the switch does not list.
    /// </summary>
    public static A1Suggestion? Suggest(A1LedgerAccount account)
    {
        if (account == null)
            return null;

        var type = A1AccountTypes.Normalize(account.AccountType);
        // Names are folded before matching so that the lowercase, accent-free fragments below can
        // match. For example, "Depreciación Edificio" becomes "depreciacion edificio".
        var name = Plain(account.FullName);

        // Income and expense accounts get no balance-sheet box here. SuggestIncomeStatement
        // handles them instead.
        if (A1AccountTypes.IsProfitAndLoss(type) || A1AccountTypes.IsNonPosting(type))
            return null;

        switch (type)
        {
            case "Bank":
                return S("1.1", "Alta", "Tipo QB Bank");
            case "AccountsReceivable":
                // A receivable whose name points to a related party goes to 1.3 rather than 1.2,
                // and its confidence drops from Alta to Media.
                if (Has(name, "relacionad", "vinculad", "accionista", "socio", "related"))
                    return S("1.3", "Media", "CxC con nombre de relacionada");
                return S("1.2", "Alta", "Tipo QB AccountsReceivable");
            case "OtherCurrentAsset":
                // The order of these tests decides overlaps. "provision inventario obsoleto" stops
                // at 5.5, and "inventario en transito" stops at 1.9 before the general inventory
                // test can reach it.
                if (Has(name, "provision", "incobrable", "allowance", "doubtful"))
                    return S("5.5", "Media", "Nombre de provisión de incobrables");
                if (Has(name, "materia prima", "raw material"))
                    return S("1.6", "Media", "Nombre de materia prima");
                if (Has(name, "en proceso", "work in process", "wip"))
                    return S("1.7", "Media", "Nombre de productos en proceso");
                if (Has(name, "transito", "transit"))
                    return S("1.9", "Media", "Nombre de mercancías en tránsito");
                if (Has(name, "inventario", "inventory", "mercancia"))
                    return S("1.5", "Media", "Nombre de inventario; confirme con el auxiliar");
                if (Has(name, "dividendo"))
                    return S("1.12", "Baja", "Nombre de dividendos");
                // Both tests must hit. "anticipo isr" goes to 1.11, but a name with "anticipo"
                // alone falls through to the later tests.
                if (Has(name, "anticipo") && Has(name, "isr", "impuesto", "renta"))
                    return S("1.11", "Baja", "Anticipo de impuesto; no es gasto pagado por adelantado");
                if (Has(name, "pagado por adelantado", "pagados por adelantado", "prepaid", "seguro"))
                    return S("1.10", "Media", "Nombre de gasto pagado por adelantado");
                if (Has(name, "relacionad", "vinculad", "accionista", "socio"))
                    return S("1.3", "Baja", "Nombre de relacionada");
                if (Has(name, "cobrar", "receivable", "prestamo a empleado", "avance"))
                    return S("1.4", "Baja", "Nombre de otra cuenta por cobrar");
                // The fallback shares box 1.11 with tax advances and differs only in its reason
                // text.
                return S("1.11", "Baja", "Otro activo corriente");
            case "FixedAsset":
                // Depreciation is checked before the asset-kind names. That way "depreciacion
                // acumulada edificio" lands in 5.1 and not in 2.1.
                if (Has(name, "depreciacion", "depreciation", "deprec"))
                {
                    // "agropecuari" is tested before "edific", so "depreciacion edificacion
                    // agropecuaria" gives 5.2 rather than 5.1.
                    if (Has(name, "agropecuari")) return S("5.2", "Baja", "Depreciación de edificación agropecuaria");
                    if (Has(name, "edific", "building", "local", "nave")) return S("5.1", "Baja", "Depreciación de edificaciones");
                    if (Has(name, "vehiculo", "automovil", "vehicle", "computadora", "computo", "camion")) return S("5.3", "Baja", "Depreciación categoría II; confirme con el auxiliar");
                    return S("5.4", "Baja", "Depreciación categoría III; confirme con el auxiliar");
                }
                if (Has(name, "revalu"))
                    return S("2.7", "Media", "Nombre de revaluación");
                if (Has(name, "terreno", "land", "solar"))
                    return S(Has(name, "rural", "finca") ? "2.6" : "2.5", "Baja", "Terreno; confirme urbano o rural");
                if (Has(name, "agropecuari"))
                    return S("2.2", "Baja", "Edificación agropecuaria");
                if (Has(name, "edific", "building", "local", "nave"))
                    return S("2.1", "Baja", "Edificación categoría I");
                if (Has(name, "vehiculo", "automovil", "vehicle", "computadora", "computo", "camion"))
                    return S("2.3", "Baja", "Categoría II; confirme con el auxiliar");
                return S("2.4", "Baja", "Categoría III; confirme con el auxiliar");
            case "OtherAsset":
                // Deferred items are tested first, so a name that also contains an investment word
                // still lands in 4.2.
                if (Has(name, "diferido", "deferred"))
                    return S("4.2", "Baja", "Nombre de ISR diferido");
                if (Has(name, "accion", "share", "stock"))
                    return S("3.2", "Baja", "Nombre de acciones");
                if (Has(name, "certificado", "deposito a plazo", "inversion"))
                    return S("3.1", "Baja", "Nombre de depósito o inversión");
                if (Has(name, "amortiz", "software", "intangible", "licencia", "mejora"))
                    return S("4.3", "Baja", "Activo amortizable");
                return S("4.1", "Baja", "Otro activo");
            case "AccountsPayable":
                return S("7.2", "Alta", "Tipo QB AccountsPayable");
            case "CreditCard":
                // Credit cards share box 7.4 with the fallback for other current liabilities, but
                // with Media confidence instead of Baja.
                return S("7.4", "Media", "Tarjeta de crédito");
            case "OtherCurrentLiability":
                // Capitalization contributions are tested before the loan and tax words, so their
                // names cannot fall into 7.1 or 7.3.
                if (Has(name, "futura capitaliz"))
                    return S("7.6", "Media", "Aportes para futura capitalización");
                if (Has(name, "prestamo", "loan", "financiamiento", "sobregiro"))
                    return S("7.1", "Media", "Préstamo corriente; documente la porción corriente");
                if (Has(name, "itbis", "isr", "impuesto", "tax", "retenc", "dgii", "tss"))
                    return S("7.3", "Media", "Impuesto o retención por pagar");
                if (Has(name, "anticipo", "advance", "deposito de cliente", "cobro anticipado"))
                    return S("7.5", "Media", "Anticipo recibido de clientes");
                return S("7.4", "Baja", "Otra cuenta por pagar");
            case "LongTermLiability":
                if (Has(name, "hipotec", "mortgage"))
                    return S("8.1", "Media", "Préstamo hipotecario");
                // Shareholder words are tested before related-party words, so "prestamo socio
                // relacionado" gives 8.8 and not 8.4.
                if (Has(name, "accionista", "socio", "shareholder"))
                    return S("8.8", "Media", "Préstamo de accionistas");
                if (Has(name, "relacionad", "vinculad"))
                    return S(Has(name, "exterior", "extranjer") ? "8.5" : "8.4", "Baja", "Préstamo de relacionada");
                if (Has(name, "exterior", "extranjer"))
                    return S("8.3", "Baja", "Institución financiera del exterior");
                return S("8.2", "Baja", "Institución financiera local; documente la porción corriente");
            case "Equity":
                // "reserva legal" must come before the generic "reserva" test, or legal reserves
                // would drop to 10.6.
                if (Has(name, "reserva legal", "legal reserve"))
                    return S("10.2", "Alta", "Reserva legal");
                if (Has(name, "superavit", "revalu"))
                    return S("10.3", "Media", "Superávit por revaluación");
                // Retained earnings, opening balance and dividends all map to 10.4. They differ
                // only in confidence and reason.
                if (Has(name, "retained", "retenid", "acumulad", "anteriores"))
                    return S("10.4", "Media", "Resultados de ejercicios anteriores. El resultado del año va aparte en 10.5");
                if (Has(name, "opening balance", "saldo inicial"))
                    return S("10.4", "Baja", "Opening Balance Equity: revise y reclasifique antes de presentar");
                if (Has(name, "dividendo"))
                    return S("10.4", "Baja", "Dividendos declarados contra resultados acumulados");
                if (Has(name, "capital", "acciones comunes", "common stock"))
                    return S("10.1", "Media", "Capital suscrito y pagado");
                if (Has(name, "reserva"))
                    return S("10.6", "Baja", "Otra reserva");
                return S("10.6", "Baja", "Otra cuenta de patrimonio");
        }

        return null;
    }

    /// <summary>
    /// Only the normalized code "B1" routes to the income-statement rules. Every other code,
    /// including an unknown one, uses the balance-sheet rules.
    /// </summary>
    public static A1Suggestion? Suggest(A1LedgerAccount account, string formCode)
    {
        return AnnexForms.Normalize(formCode) == "B1" ? SuggestIncomeStatement(account) : Suggest(account);
    }

    /// <summary>
    /// Eligibility comes from the account's IsProfitAndLoss flag, not from the type string. A
    /// non-null account with that flag false returns null even when its type is "Income".
    /// </summary>
    public static A1Suggestion? SuggestIncomeStatement(A1LedgerAccount account)
    {
        if (account == null || !account.IsProfitAndLoss)
            return null;

        var type = A1AccountTypes.Normalize(account.AccountType);
        var name = Plain(account.FullName);

        switch (type)
        {
            case "Income":
                // Returns and discounts are tested before "export", so "devoluciones export" gives
                // 1.3.
                if (Has(name, "devoluc", "return")) return S("1.3", "Media", "Devoluciones sobre ventas");
                if (Has(name, "descuento", "discount")) return S("1.4", "Media", "Descuentos sobre ventas");
                if (Has(name, "export")) return S("1.2", "Media", "Ventas de exportación");
                if (Has(name, "otros ingresos", "other income")) return S("1.5", "Baja", "Otros ingresos de operaciones");
                return S("1.1", "Media", "Tipo QB Income; confirme que son ventas locales");
            case "OtherIncome":
                if (Has(name, "dividend")) return S("2.3", "Media", "Dividendos recibidos");
                // Exchange differences are tested before "interes" and the sale-of-asset words,
                // and the first matching test decides the box.
                if (Has(name, "cambiari", "cambio", "exchange")) return S("3.3", "Media", "Diferencia cambiaria positiva");
                if (Has(name, "venta de activo", "ganancia en venta", "gain on sale")) return S("3.1", "Baja", "Venta de activos; confirme si es depreciable o bien de capital");
                if (Has(name, "interes", "interest", "rendimiento")) return S("2.1", "Baja", "Intereses ganados; confirme si la institución es regulada o relacionada");
                if (Has(name, "ejercicios anteriores", "prior year")) return S("3.4", "Media", "Ingresos de otros ejercicios");
                return S("3.5", "Baja", "Otro ingreso no operacional");
            case "CostOfGoodsSold":
                // Every cost-of-goods-sold account gets box 5, whatever its name.
                return S("5", "Media", "Costo de ventas; debe conciliar con el anexo D");
            case "Expense":
            case "OtherExpense":
                // Both expense types share one rule list. The flag changes only the fallback box.
                return SuggestExpense(name, type == "OtherExpense");
        }

        return null;
    }

    /// <summary>
    /// Never returns null. An unmatched name gets 13.6 for OtherExpense and 7.7 otherwise. The
    /// order sends "aporte afp nomina" to 6.4 before the salary test can catch it. "seguro medico"
    /// goes to 6.3 before the generic insurance test at 11.1.
    /// </summary>
    private static A1Suggestion SuggestExpense(string name, bool other)
    {
        if (Has(name, "infotep")) return S("6.5", "Alta", "Aporte INFOTEP");
        if (Has(name, "tss", "seguridad social", "sfs", "afp", "srl", "riesgos laborales")) return S("6.4", "Media", "Aportes a la seguridad social");
        if (Has(name, "sueldo", "salario", "salaries", "wages", "payroll", "nomina")) return S("6.1", "Media", "Sueldos y salarios");
        if (Has(name, "bonific", "regalia", "vacacion", "horas extra", "incentivo", "bonus", "prestaciones")) return S("6.2", "Media", "Retribuciones complementarias");
        if (Has(name, "seguro medico", "seguro de salud", "health insurance")) return S("6.3", "Baja", "Seguro del personal; si es seguro de bienes use 11.1");
        if (Has(name, "proporcionalidad")) return S("7.8", "Baja", "ITBIS en proporcionalidad; elija la sección del gasto que lo originó");
        if (Has(name, "honorario", "professional fee", "legal", "contab", "auditor")) return S("7.2", "Baja", "Honorarios; confirme persona física, jurídica o exterior");
        // "seguridad" would also match "seguridad social", but that name already returned 6.4
        // above.
        if (Has(name, "seguridad", "vigilancia", "mensajer", "transporte", "flete", "courier")) return S("7.6", "Baja", "Seguridad, mensajería o transporte; confirme persona física o jurídica");
        if (Has(name, "alquiler", "arrendamiento", "renta de local", "rent")) return S("8.2", "Baja", "Arrendamiento de inmueble; confirme persona física o jurídica");
        if (Has(name, "depreciac", "depreciation")) return S("9.2", "Baja", "Depreciación; separe por categoría I, II y III");
        if (Has(name, "amortiz", "amortization")) return S("9.7", "Baja", "Amortización; confirme intangible o mejora en propiedad arrendada");
        if (Has(name, "reparac", "repair")) return S("9.5", "Baja", "Reparaciones; confirme la categoría");
        if (Has(name, "mantenimiento", "maintenance")) return S("9.6", "Baja", "Mantenimiento de activos fijos");
        if (Has(name, "publicidad", "advertising", "marketing", "propaganda")) return S("10.2", "Media", "Publicidad");
        if (Has(name, "viaje", "travel", "viatico", "pasaje", "hotel")) return S("10.3", "Media", "Viajes");
        if (Has(name, "donac", "donation")) return S("10.4", "Media", "Donaciones");
        if (Has(name, "promocion")) return S("10.7", "Media", "Promociones");
        if (Has(name, "representac", "relaciones publicas", "atenciones", "entertainment", "meals")) return S("10.1", "Baja", "Gastos de representación");
        if (Has(name, "prima de seguro", "seguro", "insurance")) return S("11.1", "Baja", "Primas de seguros");
        if (Has(name, "cuota", "membresia", "dues", "contribucion")) return S("11.2", "Baja", "Cuotas y contribuciones");
        if (Has(name, "0.15", "impuesto a cheque", "impuesto cheque", "transferencias electronicas")) return S("12.8", "Alta", "Impuesto a cheques y transferencias");
        // Interest is tested after the check and transfer tax test and before bank charges. So
        // "interes y cargos bancarios" gives 12.1.
        if (Has(name, "interes", "interest")) return S("12.1", "Baja", "Intereses pagados; confirme el tipo de acreedor");
        if (Has(name, "cargo bancario", "cargos bancarios", "comision bancaria", "comisiones bancarias", "bank charge", "bank service")) return S("12.10", "Media", "Otros gastos financieros");
        if (Has(name, "cambiari", "cambio", "exchange")) return S("13.5", "Media", "Diferencia cambiaria negativa");
        if (Has(name, "incobrable", "bad debt")) return S("13.3", "Baja", "Incobrables; confirme pérdida o provisión (13.4)");
        // Only names without "incobrable" reach this test, so bad-debt provisions stay in 13.3.
        if (Has(name, "provision")) return S("13.8", "Baja", "Otras provisiones");
        return other ? S("13.6", "Baja", "Otro gasto extraordinario") : S("7.7", "Baja", "Otro gasto por trabajos, suministros y servicios");
    }

    /// <summary>
    /// Folds text for keyword matching. It lowercases with invariant culture, decomposes to FormD,
    /// drops non-spacing marks, then recomposes. Null becomes an empty string. For example,
    /// "Nómina" becomes "nomina", and "Ñ" becomes "n" because its combining tilde is removed.
    /// </summary>
    public static string Plain(string? value)
    {
        var decomposed = (value ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var result = new System.Text.StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                result.Append(ch);
        }
        return result.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Ordinal substring test that returns true when any fragment appears anywhere in the text,
    /// including inside longer words. An empty fragment list returns false. The text must be
    /// non-null and already passed through Plain, because the fragments are lowercase and
    /// unaccented.
    /// </summary>
    public static bool Has(string plainText, params string[] fragments)
    {
        return fragments.Any(f => plainText.IndexOf(f, StringComparison.Ordinal) >= 0);
    }

    /// <summary>
    /// Wraps the three strings into a new suggestion object for the return statements above.
    /// </summary>
    private static A1Suggestion S(string box, string confidence, string reason)
    {
        return new A1Suggestion { BoxCode = box, Confidence = confidence, Reason = reason };
    }
}
