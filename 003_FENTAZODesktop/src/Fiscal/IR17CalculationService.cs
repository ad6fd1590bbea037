/*
 * Builds a monthly IR-17 withholding declaration draft from purchase transactions and manual
 * adjustments. Calculate is the entry point. It picks a rule set from the period, sorts each
 * withheld purchase into a numbered concept box with ConceptFor, and emits one line per concept.
 * It then adds the liquidation lines, the IR6 detail lines and the review controls, applies
 * adjustments, and recomputes the totals. Box numbers for the liquidation lines are not fixed:
 * they follow the concept count of the rule set, so every lookup goes through Box.
 * MergeForeignPayments must run on the transaction list before Calculate so that foreign payments
 * are counted once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FENTAZO_Desktop.Fiscal
{
    public static class IR17CalculationService
    {
        public const string Version2025 = "IR17-2025-06";
        public const string Version2026 = "IR17-2026-07";
        /// <summary>
        /// Status stamped on the synthetic rows built by MergeForeignPayments. Rows with this
        /// status skip the RNC/cédula check and are labelled as a document rather than an NCF in
        /// the IR6 lines.
        /// </summary>
        public const string ForeignStatus = "609";

        public const decimal ComplementaryRate = 0.27m;

        public const string KeyTotalOther = "TOTAL";
        public const string KeyTreaty = "R9C";
        public const string KeyTotalWithTreaty = "TOTALOTRAS";
        public const string KeyComplementary = "IR9";
        public const string KeyTax = "IMPUESTO";
        public const string KeyOffset = "COMP";
        public const string KeyPayments = "PAGOS";
        public const string KeyPreviousBalance = "SALDO";
        public const string KeyDifference = "DIF";
        public const string KeyNewBalance = "NUEVO";
        public const string KeySurcharge = "RECARGO";
        public const string KeyInterest = "INTERES";
        public const string KeyTotalDue = "PAGAR";

        /// <summary>
        /// Only these liquidation keys can be targeted by name in Apply. Computed totals such as
        /// TOTAL or PAGAR are rejected there with a blocking error.
        /// </summary>
        public static readonly string[] EditableKeys = { KeyTreaty, KeyComplementary, KeyOffset, KeyPayments,
                                                         KeyPreviousBalance, KeySurcharge, KeyInterest };
        /// <summary>
        /// The position in this array fixes each line's box number through Box, so reordering or
        /// inserting keys renumbers every liquidation box.
        /// </summary>
        private static readonly string[] LiquidationKeys = {
            KeyTotalOther, KeyTreaty, KeyTotalWithTreaty, KeyComplementary, KeyTax, KeyOffset, KeyPayments,
            KeyPreviousBalance, KeyDifference, KeyNewBalance, KeySurcharge, KeyInterest, KeyTotalDue };

        /// <summary>
        /// Concepts 22 to 24 have a zero earlier rate, and ConceptsFor only includes them under
        /// Version2026. Code606 is the two-digit retention code that ConceptFor recognises at the
        /// start of a retention type. A null Code606 means the concept is reached only through a
        /// "CASILLA n" marker or a keyword.
        /// </summary>
        public static readonly IList<Ir17Concept> Concepts = new List<Ir17Concept>
        {
            C(1, "Alquileres", 0.10m, 0.15m, "01"),
            C(2, "Honorarios por servicios independientes", 0.10m, 0.15m, "02"),
            C(3, "Premios (Ley 253-12)", 0.25m, 0.25m, null),
            C(4, "Transferencia de título y propiedades", 0.02m, 0.02m, null),
            C(5, "Dividendos (Ley 253-12)", 0.10m, 0.10m, null),
            C(6, "Intereses a personas jurídicas o entidades no residentes (Ley 253-12)", 0.10m, 0.10m, null),
            C(7, "Intereses a personas jurídicas o entidades no residentes (Ley 57-2007)", 0.05m, 0.05m, null),
            C(8, "Intereses a personas físicas no residentes (Ley 253-12)", 0.10m, 0.10m, null),
            C(9, "Intereses a personas físicas no residentes (Leyes 57-2007 y 253-12)", 0.05m, 0.05m, null),
            C(10, "Remesas al exterior (Ley 253-12)", 0.27m, 0.27m, null),
            C(11, "Intereses pagados por entidades no financieras a personas físicas residentes", 0.10m, 0.10m, "06"),
            C(12, "Pagos a proveedores del Estado (Ley 253-12)", 0.05m, 0.05m, "07"),
            C(13, "Juegos telefónicos (Norma 08-2011)", 0.05m, 0.05m, "08"),
            C(14, "Ganancia de capital (Norma 07-2011)", 0.01m, 0.01m, null),
            C(15, "Juegos vía internet (Ley 139-11, Art. 7)", 0.10m, 0.10m, null),
            C(16, "Otras rentas (Ley 11-92, Art. 309 lit. f)", 0.10m, 0.15m, "03"),
            C(17, "Otras rentas (Decreto 139-98, Art. 70 lit. a y b)", 0.02m, 0.03m, "04"),
            C(18, "Otras retenciones (Norma 07-2007)", 0.02m, 0.03m, null),
            C(19, "Intereses pagados por entidades financieras a personas jurídicas residentes (Norma 13-2011)", 0.01m, 0.01m, "05"),
            C(20, "Intereses pagados por entidades financieras a personas físicas residentes (Ley 253-12)", 0.10m, 0.10m, null),
            C(21, "Bienes de ganadería de carne bovina a proveedores informales (Norma 04-25)", 0.01m, 0.01m, null),
            C(22, "Regalías o derechos pagados a no residentes (Art. 305-1, Ley 30-26)", 0m, 0.15m, null),
            C(23, "Licencias de software, publicidad en línea y almacenamiento de datos a no residentes (Art. 305-2, Ley 30-26)", 0m, 0.15m, null),
            C(24, "Remesas al exterior mayores a RD$1,000 millones (Ley 30-26)", 0m, 0.30m, null)
        };

        public static string SelectRuleSet(int year, int month)
        {
            // Packs year and month into one comparable integer, which assumes month is 1 to 12.
            // Periods below the earlier threshold get null, and Calculate then stops with a
            // blocking error.
            int period = year * 100 + month;
            if (period >= 202607) return Version2026;
            return period >= 202506 ? Version2025 : null;
        }

        public static List<Ir17Concept> ConceptsFor(string version)
        {
            // Version2026 gets all 24 concepts. Any other value, including null, gets concepts 1
            // to 21.
            return Concepts.Where(c => version == Version2026 || c.Number <= 21).ToList();
        }

        public static string Box(string version, string key)
        {
            // The box number continues after the concepts. Version2025 has 21 concepts, so TOTAL
            // is 21+1+0 = 22 and R9C is 23. Under Version2026 TOTAL becomes 25. Returns null for
            // an unknown key or a null version.
            int index = Array.IndexOf(LiquidationKeys, key);
            return index < 0 || version == null
                ? null
                : (ConceptsFor(version).Count + 1 + index).ToString(CultureInfo.InvariantCulture);
        }

        public static DeclarationDraft Calculate(int year, int month,
            System.Collections.Generic.IList<FiscalTransaction> transactions,
            System.Collections.Generic.IList<FiscalAdjustment> adjustments)
        {
            string version = SelectRuleSet(year, month);
            // On an unsupported period the draft carries only the error and has no lines.
            var draft = new DeclarationDraft { FormCode = "IR17", RuleSetVersion = version, Year = year, Month = month };
            if (version == null)
            {
                draft.BlockingErrors.Add("No hay plantilla IR-17 en el programa para " + month.ToString("00") + "/" + year + ". Use junio 2025 en adelante.");
                return draft;
            }

            var concepts = ConceptsFor(version);
            // Only non-voided purchases with a nonzero ISR withholding take part. A null
            // transaction list is treated as empty.
            var retained = (transactions ?? new System.Collections.Generic.List<FiscalTransaction>()).Where(t => t != null && t.Direction == FiscalDirection.Purchase && !t.IsVoided && t.IsrWithheld != 0m).ToList();
            // One bucket per concept of this version. A concept number from another version has no
            // bucket and is sent to unmapped.
            var boxes = concepts.ToDictionary(c => c.Number, c => new System.Collections.Generic.List<FiscalTransaction>());
            var unmapped = new System.Collections.Generic.List<FiscalTransaction>();
            int amountMismatch = 0;
            foreach (var purchase in retained)
            {
                int? number = ConceptFor(purchase.IsrRetentionType, version);
                // This covers a blank or unrecognised type, and also a valid number outside the
                // version, such as CASILLA 24 under Version2025.
                if (number == null || !boxes.ContainsKey(number.Value)) { unmapped.Add(purchase); continue; }
                boxes[number.Value].Add(purchase);
                var concept = concepts.Single(c => c.Number == number.Value);
                decimal rate = concept.RateFor(version);
                // The tolerance is RD$1 on absolute values. For example, a base of 10,000 at 10 %
                // expects 1,000. A withholding of 1,000.80 passes and 1,002 is counted and warned.
                decimal expected = FiscalMoney.Round(Math.Abs(Base(purchase)) * rate);
                if (Math.Abs(Math.Abs(purchase.IsrWithheld) - expected) > 1m)
                {
                    amountMismatch++;
                    // This only flags a mismatch that matches the earlier rate. For example, under
                    // Version2026, rent on 10,000 withheld at 1,000 misses 1,500 but lies within
                    // RD$1 of 10,000 × 10 %, so the message adds the rate-change note.
                    bool latePre2026Rate = version == Version2026 && concept.Rate2026 != concept.Rate2025 &&
                        Math.Abs(Math.Abs(purchase.IsrWithheld) - FiscalMoney.Round(Math.Abs(Base(purchase)) * concept.Rate2025)) <= 1m;
                    draft.Warnings.Add("Casilla " + concept.Number + ": la retención de " + Who(purchase) + " (RD$" + N(purchase.IsrWithheld) + ") no es el " + Percent(rate) + " de RD$" + N(Base(purchase)) +
                        (latePre2026Rate ? ". Se retuvo con la tasa anterior (" + Percent(concept.Rate2025) + "); desde julio 2026 es " + Percent(rate) + " (Ley 30-26)." : "."));
                }
                if (number.Value == 19)
                    draft.Warnings.Add("Casilla 19: el 1 % aplica a intereses pagados por entidades financieras. Si su empresa no es financiera, revise la retención a " + Who(purchase) + ".");
            }
            // One blocking error counts all unmapped withholdings. The individual transaction ids
            // appear in the REV control line.
            if (unmapped.Count > 0)
                draft.BlockingErrors.Add("Hay " + unmapped.Count + " retenciones ISR del 606 sin casilla del IR-17. Asigne el tipo de retención en la configuración del 606; no se infiere por el porcentaje.");

            // Concept lines are added in concept order with box codes equal to the concept number.
            // Refresh later finds them by that code, so the codes must stay plain integers.
            foreach (var concept in concepts)
            {
                var rows = boxes[concept.Number];
                draft.Lines.Add(new DeclarationLine { FormCode = "IR17", BoxCode = concept.Number.ToString(CultureInfo.InvariantCulture), Section = "II",
                    Name = concept.Name, Formula = "Tasa " + Percent(concept.RateFor(version)) + (concept.Code606 != null ? " · 606 tipo " + concept.Code606 : " · captura manual"),
                    TaxableBase = FiscalMoney.Round(rows.Sum(Base)), AutomaticAmount = FiscalMoney.Round(rows.Sum(r => r.IsrWithheld)),
                    Count = rows.Count, LineStatus = "OK", SourceTxnIds = string.Join(",", rows.Select(r => r.SourceTxnId)) });
            }
            // The liquidation lines start with zero amounts. Refresh fills them in after Apply,
            // and lines marked ManualRequired get their value only from adjustments.
            Line(draft, version, KeyTotalOther, "II", "Total otras retenciones", "Casillas 1 a " + concepts.Count);
            Line(draft, version, KeyTreaty, "III", "Otras retenciones en convenios y acuerdos internacionales", "Casilla 35 del anexo R9C (España y Canadá), captura manual", "ManualRequired");
            Line(draft, version, KeyTotalWithTreaty, "IV", "Total de otras retenciones", Box(version, KeyTotalOther) + "+" + Box(version, KeyTreaty));
            Line(draft, version, KeyComplementary, "V", "Retribuciones complementarias", "27 % del total del anexo IR-9 (vehículos, vivienda, personal doméstico…), captura manual", "ManualRequired");
            Line(draft, version, KeyTax, "VI", "Impuesto a pagar", Box(version, KeyTotalWithTreaty) + "+" + Box(version, KeyComplementary));
            Line(draft, version, KeyOffset, "VI", "Saldos compensables autorizados (otros impuestos)", "Captura manual", "ManualRequired");
            Line(draft, version, KeyPayments, "VI", "Pagos computables a cuenta", "Captura manual", "ManualRequired");
            Line(draft, version, KeyPreviousBalance, "VI", "Saldo a favor anterior", "Nuevo saldo a favor del IR-17 del mes anterior, captura manual", "ManualRequired");
            Line(draft, version, KeyDifference, "VI", "Diferencia a pagar", "Impuesto menos saldos, pagos y saldo anterior, si es positivo");
            Line(draft, version, KeyNewBalance, "VI", "Nuevo saldo a favor", "Saldos, pagos y saldo anterior menos el impuesto, si es positivo");
            Line(draft, version, KeySurcharge, "VII", "Recargos", "Captura manual", "ManualRequired");
            Line(draft, version, KeyInterest, "VII", "Interés indemnizatorio", "Captura manual", "ManualRequired");
            Line(draft, version, KeyTotalDue, "VIII", "Total a pagar", Box(version, KeyDifference) + "+" + Box(version, KeySurcharge) + "+" + Box(version, KeyInterest));
            // Each withheld purchase becomes one IR6 line. Because they use FormCode IR6, Find and
            // Amount calls for IR17 never see them.
            foreach (var entry in boxes.Where(b => b.Value.Count > 0))
                foreach (var purchase in entry.Value)
                    draft.Lines.Add(new DeclarationLine { FormCode = "IR6", BoxCode = entry.Key.ToString(CultureInfo.InvariantCulture), Section = "IR-6",
                        Name = (purchase.CounterpartyTaxId + " " + purchase.CounterpartyName).Trim(),
                        Formula = (purchase.TxnDate == DateTime.MinValue ? string.Empty : purchase.TxnDate.ToString("dd/MM/yyyy") + " · ") + (purchase.Status == ForeignStatus ? "609 · doc. " : "NCF ") + purchase.Ncf,
                        TaxableBase = FiscalMoney.Round(Base(purchase)), AutomaticAmount = FiscalMoney.Round(purchase.IsrWithheld),
                        Count = 1, LineStatus = purchase.Status == ForeignStatus || ValidTaxId(purchase.CounterpartyTaxId) ? "OK" : "Review",
                        SourceTxnIds = purchase.SourceTxnId });

            Control(draft, "REV", "Retenciones del 606 sin casilla", "Tipo de retención vacío o no reconocido", unmapped.Sum(r => r.IsrWithheld), unmapped.Count, unmapped.Count == 0 ? "OK" : "Review", string.Join(",", unmapped.Select(r => r.SourceTxnId)));
            // This control reports only the number of mismatches, not their total.
            Control(draft, "CTASA", "Retenciones que no coinciden con la tasa", "Retenido distinto de base × tasa de la casilla (± RD$1)", 0m, amountMismatch, amountMismatch == 0 ? "OK" : "Review", null);
            var invalidIds = retained.Where(p => p.Status != ForeignStatus && !ValidTaxId(p.CounterpartyTaxId)).ToList();
            Control(draft, "CRNC", "Retenciones sin RNC (9 dígitos) o cédula (11 dígitos) válidos", "El IR-6 requiere identificar al beneficiario", 0m, invalidIds.Count, invalidIds.Count == 0 ? "OK" : "Review", string.Join(",", invalidIds.Select(p => p.SourceTxnId)));
            Control(draft, "C606R", "ISR retenido en el 606", "Suma de retenciones ISR del mes", retained.Sum(p => p.IsrWithheld), retained.Count, "OK", null);
            // Apply must come before Refresh. Refresh turns the accumulated adjustment amounts
            // into bases and totals.
            Apply(draft, version, adjustments);
            Refresh(draft, version);
            // This warning is added after all the lines, so even an empty period still gets a full
            // draft with zero amounts.
            if (!retained.Any()) draft.Warnings.Add("No hay retenciones ISR en el 606 del período. Si tampoco hubo retribuciones complementarias ni pagos al exterior, no corresponde presentar el IR-17.");
            return draft;
        }

        /// <summary>
        /// Mutates and returns the same list. A purchase whose SourceTxnId matches a 609 record has
        /// its ISR zeroed, and each 609 record with nonzero ISR is appended as a synthetic
        /// purchase. The synthetic ids carry the "609:" prefix, so a second call on the same list
        /// would append them again.
        /// </summary>
        public static List<FiscalTransaction> MergeForeignPayments(List<FiscalTransaction> transactions,
            System.Collections.Generic.IList<F609Record> records, List<string> warnings)
        {
            var foreignIds = new System.Collections.Generic.HashSet<string>(records.Select(r => r.SourceTxnID));
            // ToList takes a snapshot of the matches before they are changed.
            foreach (var purchase in transactions.Where(t => t.Direction == FiscalDirection.Purchase && t.IsrWithheld != 0m && foreignIds.Contains(t.SourceTxnId)).ToList())
            {
                warnings.Add("La factura " + (string.IsNullOrEmpty(purchase.Ncf) ? purchase.SourceTxnId : purchase.Ncf) + " es un pago al exterior del 609: su ISR del 606 (RD$" + purchase.IsrWithheld.ToString("N2") + ") no se suma y se toma del 609. La DGII pide no incluir esa retención en el 606.");
                purchase.IsrWithheld = 0m;
            }
            foreach (var foreign in records.Where(r => r.IsrWithheld != 0m))
                transactions.Add(new FiscalTransaction { SourceTxnId = "609:" + foreign.SourceTxnID, Direction = FiscalDirection.Purchase, Kind = FiscalDocumentKind.Bill,
                    TxnDate = foreign.RetentionDate ?? foreign.DocumentDate, Ncf = foreign.DocumentNumber, CounterpartyTaxId = foreign.TaxId,
                    CounterpartyName = foreign.Name, Subtotal = foreign.PresumedIncome, IsrWithheld = foreign.IsrWithheld,
                    IsrRetentionType = "CASILLA " + foreign.Ir17Box, Status = ForeignStatus });
            return transactions;
        }

        public static int? ConceptFor(string retentionType, string version)
        {
            // The checks are ordered and the first match wins. An explicit CASILLA number comes
            // first, then a leading two-digit 606 code, then keywords.
            string text = (retentionType ?? string.Empty).Trim().ToUpperInvariant();
            if (text.Length == 0) return null;
            // Matches anywhere in the text, for example "VER CASILLA 7" gives 7. The number is not
            // checked against the version here. Calculate rejects numbers that have no bucket.
            var marked = Regex.Match(text, @"CASILLA\s*(\d{1,2})");
            if (marked.Success) return int.Parse(marked.Groups[1].Value, CultureInfo.InvariantCulture);
            // "01 ALQUILER" gives 1. "011" does not match because of the lookahead, so it falls
            // through to the keywords. A two-digit code with no concept returns null without
            // trying any keyword.
            var code = Regex.Match(text, @"^(\d{2})(?!\d)");
            if (code.Success) { var c = Concepts.FirstOrDefault(x => x.Code606 == code.Groups[1].Value); return c == null ? (int?)null : c.Number; }
            if (text.Contains("ALQUIL") || text.Contains("ARREND")) return 1;
            if (text.Contains("HONORAR")) return 2;
            if (text.Contains("PREMIO")) return 3;
            if (text.Contains("DIVIDEND")) return 5;
            // Only Version2026 has concept 24, so "MAYOR" is honoured only there. Otherwise every
            // remittance goes to 10.
            if (text.Contains("REMESA")) return version == Version2026 && text.Contains("MAYOR") ? 24 : 10;
            if (text.Contains("ESTADO")) return 12;
            if (text.Contains("JUEGOS TELEF")) return 13;
            if (text.Contains("PRESUNT")) return 17;
            if (text.Contains("OTRAS RENTAS") || text.Contains("OTRA RENTA")) return 16;
            // KeyInterest ("INTERES") doubles as the keyword here, so "INTERESES" also matches.
            // "JUR" selects box 19, and any other interest text gets 11.
            if (text.Contains(KeyInterest) && text.Contains("JUR")) return 19;
            if (text.Contains(KeyInterest)) return 11;
            return null;
        }

        public static bool ValidTaxId(string taxId)
        {
            // Only hyphens and spaces are removed. "001-1234567-8" becomes 11 digits and is
            // accepted, while a 10-digit value fails.
            string text = (taxId ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
            return (text.Length == 9 || text.Length == 11) && text.All(char.IsDigit);
        }

        private static decimal Base(FiscalTransaction purchase)
        {
            // Falls back to Subtotal only when goods plus services is exactly zero. For example, 0
            // + 0 with a Subtotal of 5,000 gives 5,000.
            decimal operation = purchase.GoodsAmount + purchase.ServicesAmount;
            return operation != 0m ? operation : purchase.Subtotal;
        }

        private static void Apply(DeclarationDraft draft, string version,
            System.Collections.Generic.IList<FiscalAdjustment> adjustments)
        {
            // Adjustments for other forms, and null adjustments, are skipped silently. A null
            // adjustments list is treated as empty.
            foreach (var adjustment in adjustments ?? new System.Collections.Generic.List<FiscalAdjustment>())
            {
                if (adjustment == null || !string.Equals(adjustment.FormCode, "IR17", StringComparison.OrdinalIgnoreCase)) continue;
                string key = (adjustment.BoxCode ?? string.Empty).Trim().ToUpperInvariant();
                DeclarationLine target = null;
                int number;
                // NumberStyles.None and the round-trip comparison reject signs, spaces and leading
                // zeros. "7" reaches concept 7, but "07" is then tried as a named key, which
                // fails, and it becomes a blocking error.
                if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
                    key == number.ToString(CultureInfo.InvariantCulture) &&
                    ConceptsFor(version).Any(c => c.Number == number))
                    target = draft.Find("IR17", key);
                else if (Array.IndexOf(EditableKeys, key) >= 0)
                    target = draft.Find("IR17", Box(version, key));
                // A box that is neither a concept of this version nor an editable key, and any
                // adjustment without a reason, blocks the draft. Several valid adjustments on one
                // box add up, and their reasons are joined with spaces.
                if (target == null) draft.BlockingErrors.Add("El ajuste IR-17 «" + adjustment.BoxCode + "» no corresponde a una casilla de la plantilla " + version + ". Vuelva a capturarlo.");
                else if (string.IsNullOrWhiteSpace(adjustment.Reason)) draft.BlockingErrors.Add("El ajuste IR-17 de la casilla " + target.BoxCode + " requiere motivo.");
                else { target.AdjustmentAmount = FiscalMoney.Round(target.AdjustmentAmount + adjustment.Amount); target.Notes = (target.Notes + " " + adjustment.Reason).Trim(); }
            }
        }

        private static void Refresh(DeclarationDraft draft, string version)
        {
            // Each Set must run before any amount call that reads its result, so the order of the
            // statements below is the order of the form's arithmetic.
            Func<string, decimal> amount = key => draft.Amount("IR17", Box(version, key));
            var concepts = ConceptsFor(version);
            foreach (var concept in concepts)
            {
                var line = draft.Find("IR17", concept.Number.ToString(CultureInfo.InvariantCulture));
                decimal rate = concept.RateFor(version);
                // The base is grossed up by the adjusted tax. Adding 150 at 15 % raises the base
                // by 1,000. At a zero rate the base is left unchanged.
                if (line.AdjustmentAmount != 0m && rate != 0m) line.TaxableBase = FiscalMoney.Round((line.TaxableBase ?? 0m) + line.AdjustmentAmount / rate);
            }
            Set(draft, version, KeyTotalOther, concepts.Sum(c => draft.Amount("IR17", c.Number.ToString(CultureInfo.InvariantCulture))));
            Set(draft, version, KeyTotalWithTreaty, amount(KeyTotalOther) + amount(KeyTreaty));
            var complementary = draft.Find("IR17", Box(version, KeyComplementary));
            // The complementary adjustment is taken as the IR-9 base, not as tax. For example,
            // 10,000 becomes an AutomaticAmount of 2,700 at 27 %. The adjustment is then zeroed,
            // so a second Refresh would compute zero.
            decimal baseAmount = complementary.AdjustmentAmount;
            complementary.TaxableBase = baseAmount == 0m ? (decimal?)null : baseAmount;
            complementary.AdjustmentAmount = 0m;
            complementary.AutomaticAmount = FiscalMoney.Round(baseAmount * ComplementaryRate);
            complementary.Formula = "27 % de RD$" + N(baseAmount) + " (total del anexo IR-9)";
            Set(draft, version, KeyTax, amount(KeyTotalWithTreaty) + amount(KeyComplementary));
            // At most one of Difference and NewBalance is positive. A tax of 5,000 against 3,000
            // available gives a Difference of 2,000 and a NewBalance of 0. Reversing the figures
            // gives 0 and 2,000.
            decimal available = amount(KeyOffset) + amount(KeyPayments) + amount(KeyPreviousBalance);
            Set(draft, version, KeyDifference, Math.Max(0m, amount(KeyTax) - available));
            Set(draft, version, KeyNewBalance, Math.Max(0m, available - amount(KeyTax)));
            Set(draft, version, KeyTotalDue, amount(KeyDifference) + amount(KeySurcharge) + amount(KeyInterest));
        }

        private static void Set(DeclarationDraft draft, string version, string key, decimal amount)
        {
            // A key without a line is ignored, so Set never throws for a missing box.
            var line = draft.Find("IR17", Box(version, key));
            if (line != null) line.AutomaticAmount = FiscalMoney.Round(amount);
        }

        private static void Line(DeclarationDraft draft, string version, string key, string section, string name, string formula, string status = "OK")
        {
            draft.Lines.Add(new DeclarationLine { FormCode = "IR17", BoxCode = Box(version, key), Section = section, Name = name, Formula = formula, LineStatus = status });
        }

        private static void Control(DeclarationDraft draft, string box, string name, string formula, decimal amount, int count, string status, string txns)
        {
            draft.Lines.Add(new DeclarationLine { FormCode = "IR17", BoxCode = box, Section = "Revisión", Name = name, Formula = formula, AutomaticAmount = FiscalMoney.Round(amount), Count = count, LineStatus = status, SourceTxnIds = txns });
        }

        private static Ir17Concept C(int number, string name, decimal rate2025, decimal rate2026, string code606)
        {
            return new Ir17Concept { Number = number, Name = name, Rate2025 = rate2025, Rate2026 = rate2026, Code606 = code606 };
        }

        /// <summary>
        /// Falls back from name to tax id to the transaction id, so the warnings always name
        /// something.
        /// </summary>
        private static string Who(FiscalTransaction purchase)
        {
            string name = string.IsNullOrWhiteSpace(purchase.CounterpartyName) ? purchase.CounterpartyTaxId : purchase.CounterpartyName;
            return string.IsNullOrWhiteSpace(name) ? "TxnID " + purchase.SourceTxnId : name;
        }

        private static string Percent(decimal rate)
        {
            // 0.15 gives "15 %" and 0.275 gives "27.5 %". Trailing zeros are dropped.
            return (rate * 100m).ToString("0.##", CultureInfo.InvariantCulture) + " %";
        }

        private static string N(decimal value)
        {
            // Amounts in messages use Dominican grouping and decimal separators with two decimals,
            // whatever the machine culture is.
            return value.ToString("N2", CultureInfo.GetCultureInfo("es-DO"));
        }
    }
}
