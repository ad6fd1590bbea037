/*
 * Builds a draft of the IT-1 declaration and its Anexo A from one month's fiscal transactions and
 * manual adjustments. Calculate keeps only the non-voided sales and purchases. Each section method
 * then appends one DeclarationLine per box, holding either a computed amount or a zero
 * placeholder, in a fixed order, so every box exists before ApplyAdjustments looks lines up by box
 * code. After the adjustments for both forms are merged, RefreshDerivedTotals recomputes every
 * total, rate and balance box from the stored amounts, and failed IT1Checks flagged as warnings
 * are appended. All state travels in the DeclarationDraft passed along: its Lines, Warnings and
 * BlockingErrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Cálculo automático del Anexo A (IT-1) y del formulario IT-1.
    ///
    /// Todas las casillas que dependen solo de los datos fiscales del período
    /// (606/607) se calculan aquí. Quedan en cero como "captura manual" las que
    /// exigen información que no existe en el sistema: saldos a favor,
    /// compensaciones con notas de crédito regulatorias, exportaciones de
    /// servicios, pasajes aéreos, liquidaciones de importación y operaciones
    /// no sujetas específicas.
    /// </summary>
    public static class IT1CalculationService
    {
        /// <summary>
        /// Stamped on every draft that Calculate returns, including the drafts rejected for years
        /// before 2020.
        /// </summary>
        public const string RuleSetVersion = "IT1-2020";

        /// <summary>Equivalencias de NCF según la Norma 05-18 para el Anexo A del IT-1.</summary>
        private static readonly Dictionary<string, string> NcfBoxes = new Dictionary<string, string>
        {
            { "B01", "A1" }, { "E31", "A1" },
            { "B02", "A2" }, { "E32", "A2" },
            { "B03", "A3" }, { "E33", "A3" },
            { "B04", "A4" }, { "E34", "A4" },
            { "B12", "A5" },
            { "B14", "A6" }, { "E44", "A6" },
            { "B15", "A7" }, { "E45", "A7" },
            { "B16", "A8" }, { "E46", "A8" },
        };

        /// <summary>
        /// Tipos de NCF que el comprador emite según la Norma 05-18. Un NCF de esta
        /// lista en una venta se reporta en el 606, no en el 607.
        /// </summary>
        private static readonly HashSet<string> BuyerIssued = new HashSet<string> { "B11", "E41", "B13", "E43", "B17", "E47" };

        /// <summary>
        /// Entry point. Null transaction or adjustment lists are treated as empty, and a draft is
        /// always returned. A year before 2020 yields a draft with one blocking error and no lines.
        /// The month is passed through without any range check.
        /// </summary>
        public static DeclarationDraft Calculate(
            int year,
            int month,
            IList<FiscalTransaction> transactions,
            IList<FiscalAdjustment> adjustments)
        {
            var draft = new DeclarationDraft { FormCode = "IT1", RuleSetVersion = RuleSetVersion, Year = year, Month = month };
            if (year < 2020)
            {
                draft.BlockingErrors.Add("El ruleset IT-1-2020 no aplica antes de enero 2020.");
                return draft;
            }

            // Both lists drop null entries, voided transactions and the other direction. Every
            // section below works only on these filtered copies.
            var sales = Active(transactions, FiscalDirection.Sale);
            var purchases = Active(transactions, FiscalDirection.Purchase);
            var adj = adjustments ?? new List<FiscalAdjustment>();

            // Order matters here. Every line must be added before ApplyAdjustments looks it up,
            // and the totals added here as zero are only filled in by RefreshDerivedTotals.
            AddNcfSection(draft, sales);
            AddPaymentSection(draft, sales);
            AddIncomeSection(draft, sales);
            AddComputableSection(draft, sales);
            AddInformativeSection(draft, sales, purchases);
            AddItbisPaidSection(draft, purchases);
            AddIt1Section(draft, sales);
            AddWithholdingSection(draft, purchases);
            Reconcile(draft, sales, purchases);
            // Adjustments are merged only after all lines exist. One that names no existing box
            // only adds a warning, and one without a reason adds a blocking error.
            ApplyAdjustments(draft, adj, "ANEXOA");
            ApplyAdjustments(draft, adj, "IT1");
            // Runs after the adjustments, so manually entered amounts flow into every total, rate
            // and balance.
            RefreshDerivedTotals(draft);
            // Only checks that failed and carry the Warn flag are added. Failed checks without
            // that flag add nothing here.
            foreach (var check in IT1Checks.Run(draft).Where(c => !c.Passed && c.Warn))
            {
                draft.Warnings.Add("Revise: " + check.Detail);
            }
            return draft;
        }

        /// <summary>
        /// Casillas 1 a 11: distribución por tipo de NCF y neto de operaciones.
        /// </summary>
        private static void AddNcfSection(DeclarationDraft draft, List<FiscalTransaction> sales)
        {
            // Both maps are pre-filled for A1 to A8, so the Line calls below can index them
            // directly even when a box has no sales.
            var counts = new Dictionary<string, int>();
            var amounts = new Dictionary<string, decimal>();
            foreach (string box in new[] { "A1", "A2", "A3", "A4", "A5", "A6", "A7", "A8" })
            {
                counts[box] = 0;
                amounts[box] = 0m;
            }

            int unclassified = 0;
            decimal unclassifiedAmount = 0m;
            foreach (var s in sales)
            {
                // A null prefix becomes empty so the lookups below cannot fail. An empty prefix is
                // counted as unclassified but gets no warning.
                string prefix = s.NcfPrefix ?? string.Empty;
                string box;
                // A sale with no matching box is counted and summed into the CNCF reconciliation
                // line instead, and the continue keeps it out of every A box.
                if (!NcfBoxes.TryGetValue(prefix, out box))
                {
                    unclassified++;
                    unclassifiedAmount += s.Subtotal;
                    // Buyer-issued types get a warning that names the source transaction. Any
                    // other non-empty unknown prefix gets a generic warning.
                    if (BuyerIssued.Contains(prefix))
                    {
                        draft.Warnings.Add(
                            "El NCF " + s.NcfPrefix + " lo emite el comprador y se reporta en el 606, no en el 607. " +
                            "Revise el TxnID " + s.SourceTxnId + ".");
                    }
                    else if (!string.IsNullOrEmpty(s.NcfPrefix))
                    {
                        draft.Warnings.Add(
                            "NCF " + s.NcfPrefix + " no tiene casilla del Anexo A y queda en revisión.");
                    }

                    continue;
                }

                // Example: a B04 note with subtotal -500 and another with 200 both add to A4,
                // giving 700, which RefreshDerivedTotals later subtracts in A11.
                counts[box]++;
                // La casilla 4 resta del total, así que se acumula en magnitud positiva.
                amounts[box] += (box == "A4" ? Math.Abs(s.Subtotal) : s.Subtotal);
            }

            // Counts appear next to the amounts. A9 and A10 start at zero marked ManualRequired,
            // and A11 is a placeholder recalculated later.
            Line(draft, "ANEXOA", "A1", "II", "Crédito fiscal (01 y 31)", "Monto facturado B01+E31", amounts["A1"], counts["A1"]);
            Line(draft, "ANEXOA", "A2", "II", "Consumo (02 y 32)", "Monto facturado B02+E32", amounts["A2"], counts["A2"]);
            Line(draft, "ANEXOA", "A3", "II", "Notas de débito (03 y 33)", "Monto facturado B03+E33", amounts["A3"], counts["A3"]);
            Line(draft, "ANEXOA", "A4", "II", "Notas de crédito (04 y 34)", "Magnitud B04+E34; se resta en la casilla 11", amounts["A4"], counts["A4"]);
            Line(draft, "ANEXOA", "A5", "II", "Registro único de ingresos (12)", "Monto facturado B12", amounts["A5"], counts["A5"]);
            Line(draft, "ANEXOA", "A6", "II", "Regímenes especiales (14 y 44)", "Monto facturado B14+E44", amounts["A6"], counts["A6"]);
            Line(draft, "ANEXOA", "A7", "II", "Gubernamentales (15 y 45)", "Monto facturado B15+E45", amounts["A7"], counts["A7"]);
            Line(draft, "ANEXOA", "A8", "II", "Exportaciones (16 y 46)", "Monto facturado B16+E46", amounts["A8"], counts["A8"]);
            Line(draft, "ANEXOA", "A9", "II", "Otras operaciones (positivas)", "Ajuste manual documentado", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A10", "II", "Otras operaciones (negativas)", "Ajuste manual documentado", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A11", "II", "Total operaciones", "1+2+3-4+5+6+7+8+9-10", 0m, null);
            // CNCF belongs to the IT1 form as a reconciliation line. Its amount is the signed
            // subtotal of the sales that reached no box.
            Line(draft, "IT1", "CNCF", "Conciliación", "Ventas del 607 sin casilla del Anexo A", "NCF vacío, de compras o sin tipo reconocido", unclassifiedAmount, unclassified);
        }

        /// <summary>
        /// Casillas 12 a 19: el total del 607 distribuido por forma de pago.
        /// </summary>
        private static void AddPaymentSection(DeclarationDraft draft, List<FiscalTransaction> sales)
        {
            // Keys are the payment method names stored on the transactions. Only the seven exact
            // names read below ever reach a box.
            var totals = new Dictionary<string, decimal>();
            foreach (var s in sales)
            {
                // When a sale carries a per-method breakdown, each entry is added under its own
                // key and the invoice total is not used.
                if (s.PaymentAmounts != null && s.PaymentAmounts.Count > 0)
                {
                    foreach (var kvp in s.PaymentAmounts)
                    {
                        Accumulate(totals, kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    // El 607 exige desglose por forma de pago. Si la factura no trae
                    // montopago se usa el total facturado, que es el monto incluyendo
                    // impuestos que pide la casilla, en la forma de pago registrada.
                    Accumulate(totals, s.PaymentMethod ?? "otras", GrossAmount(s));
                }
            }

            // A missing key reads as zero. Example: a sale with no breakdown and no payment
            // method, with subtotal 100, ITBIS 18 and tip 10, adds 128 under otras, which lands in
            // A18.
            Func<string, decimal> amount = method => totals.ContainsKey(method) ? totals[method] : 0m;
            Line(draft, "ANEXOA", "A12", "III", "Efectivo", "Monto total incluyendo impuestos", amount("efectivo"));
            Line(draft, "ANEXOA", "A13", "III", "Cheque / transferencia", "Monto total incluyendo impuestos", amount("cheque"));
            Line(draft, "ANEXOA", "A14", "III", "Tarjeta débito / crédito", "Monto total incluyendo impuestos", amount("tarjeta"));
            Line(draft, "ANEXOA", "A15", "III", "A crédito", "Saldo de venta a crédito, no venta exenta", amount("credito"));
            Line(draft, "ANEXOA", "A16", "III", "Bonos o certificados de regalo", "Monto total incluyendo impuestos", amount("bono"));
            Line(draft, "ANEXOA", "A17", "III", "Permutas", "Monto total incluyendo impuestos", amount("permuta"));
            Line(draft, "ANEXOA", "A18", "III", "Otras formas de venta", "Monto total incluyendo impuestos", amount("otras"));
            Line(draft, "ANEXOA", "A19", "III", "Total por tipo de venta", "12+13+14+15+16+17+18", 0m, null);
        }

        /// <summary>
        /// Casillas 20 a 26: el subtotal del 607 distribuido por tipo de ingreso.
        /// Sin impuestos.
        /// </summary>
        private static void AddIncomeSection(DeclarationDraft draft, List<FiscalTransaction> sales)
        {
            // Sums signed subtotals for one exact income category, so credit notes with negative
            // subtotals reduce their category.
            Func<string, decimal> amount = category => sales
                .Where(s => s.IncomeCategory == category)
                .Sum(s => s.Subtotal);
            // Both operaciones and ninguno feed A20. A category matching none of the names used in
            // this method, including null, reaches no income box.
            decimal operations = sales
                .Where(s => s.IncomeCategory == "operaciones" || s.IncomeCategory == "ninguno")
                .Sum(s => s.Subtotal);

            Line(draft, "ANEXOA", "A20", "IV", "Ingresos por operaciones (no financieros)", "Sin impuestos", operations);
            Line(draft, "ANEXOA", "A21", "IV", "Ingresos financieros", "Sin impuestos", amount("financieros"));
            Line(draft, "ANEXOA", "A22", "IV", "Ingresos extraordinarios", "Sin impuestos", amount("extraordinarios"));
            Line(draft, "ANEXOA", "A23", "IV", "Ingresos por arrendamientos", "Sin impuestos", amount("arrendamientos"));
            Line(draft, "ANEXOA", "A24", "IV", "Ingresos por venta de activos depreciables", "Sin impuestos", amount("activos"));
            // Los ingresos exentos se suman a otros ingresos.
            Line(draft, "ANEXOA", "A25", "IV", "Otros ingresos", "Sin impuestos", amount("otros") + amount("exentos"));
            Line(draft, "ANEXOA", "A26", "IV", "Total por tipo de ingreso", "20+21+22+23+24+25", 0m, null);
        }

        /// <summary>
        /// Casillas 27 a 33. La 27 (ITBIS retenido por terceros) y la 32 (ITBIS
        /// percibido) salen del 607; las 28 a 31 quedan en cero como captura manual.
        /// </summary>
        private static void AddComputableSection(DeclarationDraft draft, List<FiscalTransaction> sales)
        {
            // Signed sums over all active sales. A28 to A31 stay at zero unless adjusted.
            decimal withheldBySales = sales.Sum(s => s.ItbisWithheld);
            Line(draft, "ANEXOA", "A27", "V", "Retenciones (Norma 08-04)", "ITBIS retenido por terceros en ventas (607)", withheldBySales);
            Line(draft, "ANEXOA", "A28", "V", "Pasajes aéreos (Norma 02-05, BSP-IATA)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A29", "V", "Otras retenciones (Norma 02-05)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A30", "V", "Paquetes de alojamiento y ocupación", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A31", "V", "Retención de entidades del Estado", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A32", "V", "ITBIS percibido", "ITBIS percibido en ventas (607)", sales.Sum(s => s.ItbisPerceived));
            Line(draft, "ANEXOA", "A33", "V", "Total pagos computables", "27+28+29+30+31+32", 0m, null);
        }

        /// <summary>
        /// Casillas 43 y 44: notas de crédito del 607 emitidas más de 30 días
        /// después de la factura modificada, y facturas de regímenes especiales
        /// (B14/E44) recibidas en el 606.
        /// </summary>
        private static void AddInformativeSection(DeclarationDraft draft, List<FiscalTransaction> sales, List<FiscalTransaction> purchases)
        {
            // Credit notes are recognized only by the prefixes B04 and E34.
            var creditNotes = sales.Where(s => s.NcfPrefix == "B04" || s.NcfPrefix == "E34").ToList();
            // Only calendar dates are compared. A note 31 days after its invoice counts, but one
            // exactly 30 days after does not. Notes without a related date are left out here and
            // counted in CNC30 instead.
            var lateNotes = creditNotes.Where(s => s.RelatedDocumentDate.HasValue
                && (s.TxnDate.Date - s.RelatedDocumentDate.Value.Date).TotalDays > 30d).ToList();
            int withoutOriginalDate = creditNotes.Count(s => !s.RelatedDocumentDate.HasValue);
            // A43 reports magnitudes, so negative note subtotals add as positive amounts.
            Line(draft, "ANEXOA", "A43", "VIII",
                "Notas de crédito con más de 30 días desde la factura (Art. 338 CT)",
                "Fecha de la NC menos fecha de la factura modificada (607)",
                lateNotes.Sum(s => Math.Abs(s.Subtotal)), lateNotes.Count);

            // Purchases, not sales, with special-regime prefixes feed A44 as a signed subtotal,
            // together with their count.
            var specialRegime = purchases.Where(p => p.NcfPrefix == "B14" || p.NcfPrefix == "E44").ToList();
            Line(draft, "ANEXOA", "A44", "VIII", "Facturas de regímenes especiales recibidas", "Monto facturado B14+E44 del 606", specialRegime.Sum(p => p.Subtotal), specialRegime.Count);
            // CNC30 carries only a count, and its amount is zero.
            Line(draft, "IT1", "CNC30", "Conciliación", "Notas de crédito sin fecha de la factura original", "La casilla 43 no las puede evaluar", 0m, withoutOriginalDate);
        }

        /// <summary>
        /// Casilla 45: ITBIS llevado al costo en el 606. Casillas 52 a 56: ITBIS
        /// deducible, separado en bienes y servicios.
        /// </summary>
        private static void AddItbisPaidSection(DeclarationDraft draft, List<FiscalTransaction> purchases)
        {
            // All ITBIS carried to cost goes to A45 by default. Moving it to A47 is left to a
            // manual adjustment.
            decimal itbisCost = purchases.Sum(p => p.ItbisCost);
            Line(draft, "ANEXOA", "A45", "IX",
                "No deducible: operaciones de productores exentos",
                "ITBIS llevado al costo del 606 (muévalo a la 47 si su actividad es gravada)",
                itbisCost);
            Line(draft, "ANEXOA", "A46", "IX", "No deducible: a incluir en activos (categoría I)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A47", "IX", "Otros ITBIS pagados no deducibles", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A48", "IX", "Total ITBIS no deducible", "45+46+47", 0m, null);

            // Cada compra va a bienes o a servicios según el monto mayor de la factura.
            var advanceGoods = purchases.Where(p => p.GoodsAmount >= p.ServicesAmount).ToList();
            // The two filters are complementary. A tie, including a purchase whose two amounts are
            // both zero, goes to goods, so each purchase lands in exactly one column.
            var advanceServices = purchases.Where(p => p.ServicesAmount > p.GoodsAmount).ToList();
            // The C and S lines hold the goods and services columns. A52, A53, A55 and A56 are
            // their totals, filled in later.
            Line(draft, "ANEXOA", "A52C", "IX", "Deducible no sujeto a proporcionalidad · compras locales",
                "ITBIS por adelantar del 606, compras de bienes (filas 49-51 según su actividad)", advanceGoods.Sum(p => p.ItbisAdvance), advanceGoods.Count);
            Line(draft, "ANEXOA", "A52S", "IX", "Deducible no sujeto a proporcionalidad · servicios",
                "ITBIS por adelantar del 606, servicios (filas 49-51 según su actividad)", advanceServices.Sum(p => p.ItbisAdvance), advanceServices.Count);
            Line(draft, "ANEXOA", "A52", "IX", "Total deducible no sujeto a proporcionalidad", "49+50+51", 0m, null);

            // Proportional ITBIS is split using the same goods or services assignment as the
            // advance ITBIS.
            Line(draft, "ANEXOA", "A53C", "IX", "Sujeto a proporcionalidad · compras locales",
                "ITBIS sujeto a proporcionalidad del 606, bienes", advanceGoods.Sum(p => p.ItbisProportional));
            Line(draft, "ANEXOA", "A53S", "IX", "Sujeto a proporcionalidad · servicios",
                "ITBIS sujeto a proporcionalidad del 606, servicios", advanceServices.Sum(p => p.ItbisProportional));
            Line(draft, "ANEXOA", "A53", "IX", "Total sujeto a proporcionalidad (Art. 349 CT)", "Columnas compras + servicios", 0m, null);
            // A54 to A56 are placeholders. RefreshDerivedTotals computes them after the IT-1 boxes
            // they depend on.
            Line(draft, "ANEXOA", "A54", "IX", "Coeficiente de proporcionalidad", "((IT-1 2 + 5 + 10) / IT-1 1) × 100", 0m, null);
            Line(draft, "ANEXOA", "A55C", "IX", "Admitido por proporcionalidad · compras locales", "53 compras × 54", 0m, null);
            Line(draft, "ANEXOA", "A55S", "IX", "Admitido por proporcionalidad · servicios", "53 servicios × 54", 0m, null);
            Line(draft, "ANEXOA", "A55", "IX", "Total admitido por proporcionalidad", "53 × 54", 0m, null);

            Line(draft, "ANEXOA", "A56C", "IX", "Total ITBIS deducible · compras locales", "52 + 55, columna compras", 0m, null);
            Line(draft, "ANEXOA", "A56S", "IX", "Total ITBIS deducible · servicios", "52 + 55, columna servicios", 0m, null);
            // Import ITBIS has no source among the transactions, so it is set only by an
            // adjustment.
            Line(draft, "ANEXOA", "A56I", "IX", "Total ITBIS deducible · importaciones", "Liquidaciones de la DGA, captura manual", 0m, null, "ManualRequired");
            Line(draft, "ANEXOA", "A56", "IX", "Total ITBIS deducible", "Compras + servicios + importaciones", 0m, null);
        }

        /// <summary>
        /// Casillas 1 a 38 del formulario IT-1.
        /// </summary>
        private static void AddIt1Section(DeclarationDraft draft, List<FiscalTransaction> sales)
        {
            // All exports are placed in box 2. The warning asks for an adjustment when they were
            // services.
            decimal exportGoods = sales.Where(s => s.NcfPrefix == "B16" || s.NcfPrefix == "E46").Sum(s => s.Subtotal);
            if (exportGoods != 0m)
            {
                draft.Warnings.Add(
                    "Las exportaciones (16/46) se asignan a bienes (casilla 2). " +
                    "Si fueron servicios, muévalas a la casilla 3 con un ajuste.");
            }

            // Special-regime sales go to box 5 by prefix, whatever their income category.
            decimal specialRegime = sales.Where(s => s.NcfPrefix == "B14" || s.NcfPrefix == "E44").Sum(s => s.Subtotal);
            // Las ventas con tipo de ingreso exento que no son B14/E44 ni B16/E46
            // van a la casilla 4.
            decimal exempt = sales
                .Where(s => s.IncomeCategory == "exentos" && s.NcfPrefix != "B14" && s.NcfPrefix != "E44" && s.NcfPrefix != "B16" && s.NcfPrefix != "E46")
                .Sum(s => s.Subtotal);

            // Boxes written without an amount start at zero with status OK and are derived
            // entirely in RefreshDerivedTotals. The ManualRequired boxes stay at zero unless
            // adjusted.
            Line(draft, "IT1", "1", "II", "Total de operaciones del período", "Casilla 11 del Anexo A");
            Line(draft, "IT1", "2", "II.A", "Exportaciones de bienes (Art. 342 CT)", "B16/E46", exportGoods);
            Line(draft, "IT1", "3", "II.A", "Exportaciones de servicios (Art. 344 CT)", "Ajuste desde la casilla 2", 0m, null);
            Line(draft, "IT1", "4", "II.A", "Ventas locales exentas (Art. 343 y 344 CT)", "Tipo de ingreso exento, sin B14/B16. No usa saldo pendiente.", exempt);
            Line(draft, "IT1", "5", "II.A", "Ventas exentas por destino", "B14/E44 (zonas francas y regímenes especiales)", specialRegime);
            Line(draft, "IT1", "6", "II.A", "No sujetas por servicios de construcción", "Casilla 38 del Anexo A, captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "7", "II.A", "No sujetas por comisiones", "Casilla 42 del Anexo A, captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "8", "II.A", "Bienes exentos Art. 343 párrafos III y IV", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "9", "II.A", "Total no gravadas", "2+3+4+5+6+7+8");
            Line(draft, "IT1", "10", "II.B", "Total ingresos gravados", "1-9");
            Line(draft, "IT1", "11", "II.B", "Operaciones gravadas al 18%", "10 menos las casillas 12 a 15");
            Line(draft, "IT1", "12", "II.B", "Operaciones gravadas al 16%", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "13", "II.B", "Operaciones gravadas al 9% (Ley 690-16)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "14", "II.B", "Operaciones gravadas al 8% (Ley 690-16)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "15", "II.B", "Ventas de activos depreciables (categorías 2 y 3)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "16", "III", "ITBIS cobrado 18%", "18% de la casilla 11");
            Line(draft, "IT1", "17", "III", "ITBIS cobrado 16%", "16% de la casilla 12");
            Line(draft, "IT1", "18", "III", "ITBIS cobrado 9%", "9% de la casilla 13");
            Line(draft, "IT1", "19", "III", "ITBIS cobrado 8%", "8% de la casilla 14");
            Line(draft, "IT1", "20", "III", "ITBIS cobrado por activos depreciables", "18% de la casilla 15");
            Line(draft, "IT1", "21", "III", "Total ITBIS cobrado", "16+17+18+19+20");
            Line(draft, "IT1", "22", "III", "ITBIS pagado en compras locales", "Casilla 56 del Anexo A, compras");
            Line(draft, "IT1", "23", "III", "ITBIS pagado por servicios deducibles", "Casilla 56 del Anexo A, servicios");
            Line(draft, "IT1", "24", "III", "ITBIS pagado en importaciones", "Casilla 56 del Anexo A, importaciones");
            Line(draft, "IT1", "25", "III", "Total ITBIS deducible", "22+23+24");
            // Boxes 26 and 27 split one signed balance into a payable part and a credit part, and
            // at most one of the two ends up nonzero.
            Line(draft, "IT1", "26", "III", "Impuesto a pagar", "21-25 si es positivo");
            Line(draft, "IT1", "27", "III", "Saldo a favor", "21-25 si es negativo");
            Line(draft, "IT1", "28", "III", "Saldos compensables autorizados y/o reembolsos", "Captura manual (±)", 0m, null, "ManualRequired");
            Line(draft, "IT1", "29", "III", "Saldo a favor anterior", "Casilla 34 del IT-1 del mes anterior, captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "30", "III", "Pagos computables por retenciones", "Casilla 33 del Anexo A");
            Line(draft, "IT1", "31", "III", "Otros pagos computables a cuenta", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "32", "III", "Compensaciones y/o reembolsos autorizados", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "33", "III", "Diferencia a pagar", "26-28-29-30-31-32 si es positivo");
            Line(draft, "IT1", "34", "III", "Nuevo saldo a favor", "26-28-29-30-31-32 si es negativo, o 27+28+29+30+31+32");
            Line(draft, "IT1", "35", "IV", "Recargos", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "36", "IV", "Interés indemnizatorio", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "37", "IV", "Sanciones", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "38", "V", "Total a pagar", "33+35+36+37");
        }

        /// <summary>
        /// Casillas 39 a 68.
        /// </summary>
        private static void AddWithholdingSection(DeclarationDraft draft, List<FiscalTransaction> purchases)
        {
            // Both maps are pre-filled with the four boxes WithholdingBox can return, so indexing
            // by its result never misses.
            var bases = new Dictionary<string, decimal> { { "39", 0m }, { "42", 0m }, { "43", 0m }, { "47", 0m } };
            var withheld = new Dictionary<string, decimal> { { "39", 0m }, { "42", 0m }, { "43", 0m }, { "47", 0m } };
            int unassigned = 0;
            decimal unassignedWithheld = 0m;
            // Solo se clasifican las compras con ITBIS retenido distinto de cero.
            foreach (var p in purchases.Where(p => p.ItbisWithheld != 0m))
            {
                // A purchase that no rule places is counted and summed into CRET rather than into
                // a box.
                string box = WithholdingBox(p);
                if (box == null)
                {
                    unassigned++;
                    unassignedWithheld += p.ItbisWithheld;
                    continue;
                }

                // The base grows by the goods or services amount, while the withheld ITBIS is
                // tracked separately for CRETA.
                bases[box] += WithholdingBase(p, box);
                withheld[box] += p.ItbisWithheld;
            }

            // Any nonzero withholding in box 42, positive or negative, raises a warning asking for
            // confirmation.
            if (withheld["42"] != 0m)
            {
                draft.Warnings.Add(
                    "Hay retenciones del 100 % a sociedades (casilla 42, Norma 07-09). " +
                    "Confirme que aplica esa norma.");
            }

            // Only boxes 39, 42, 43 and 47 take bases from the 606. The tax and total boxes are
            // computed later from these bases.
            Line(draft, "IT1", "39", "A", "Servicios sujetos a retención · personas físicas", "606: proveedor con cédula", bases["39"]);
            Line(draft, "IT1", "40", "A", "Servicios sujetos a retención · entidades no lucrativas (Norma 01-11)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "41", "A", "Total servicios a personas físicas y entidades no lucrativas", "39+40");
            Line(draft, "IT1", "42", "A", "Servicios sujetos a retención · sociedades (Norma 07-09)", "606: RNC con retención del 100 %", bases["42"]);
            Line(draft, "IT1", "43", "A", "Servicios sujetos a retención · sociedades (Normas 02-05 y 07-07)", "606: RNC con retención del 30 %", bases["43"]);
            Line(draft, "IT1", "44", "A", "Bienes o servicios de contribuyentes RST (18%)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "45", "A", "Bienes o servicios de contribuyentes RST (16%)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "46", "A", "Total RST", "44+45");
            Line(draft, "IT1", "47", "A", "Bienes con comprobante de compras (18%) (Normas 08-10 y 05-19)", "606: B11/E41 de bienes", bases["47"]);
            Line(draft, "IT1", "48", "A", "Bienes con comprobante de compras (16%)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "49", "A", "Total bienes con comprobante de compras", "47+48");
            Line(draft, "IT1", "50", "A", "ITBIS retenido · personas físicas y no lucrativas", "18% de la casilla 41");
            Line(draft, "IT1", "51", "A", "ITBIS retenido · sociedades (Norma 07-09)", "18% de la casilla 42");
            Line(draft, "IT1", "52", "A", "ITBIS retenido · sociedades (Normas 02-05 y 07-07)", "18% de la casilla 43 × 0.30");
            Line(draft, "IT1", "53", "A", "ITBIS retenido · RST 18%", "18% de la casilla 44");
            Line(draft, "IT1", "54", "A", "ITBIS retenido · RST 16%", "16% de la casilla 45");
            Line(draft, "IT1", "55", "A", "Total ITBIS retenido RST", "53+54");
            Line(draft, "IT1", "56", "A", "ITBIS retenido · comprobante de compras 18%", "18% de la casilla 47");
            Line(draft, "IT1", "57", "A", "ITBIS retenido · comprobante de compras 16%", "16% de la casilla 48");
            Line(draft, "IT1", "58", "A", "Total comprobante de compras", "56+57");
            Line(draft, "IT1", "59", "A", "Total ITBIS percibido en venta", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "60", "A", "Impuesto a pagar (retenciones)", "50+51+52+55+58+59");
            Line(draft, "IT1", "61", "A", "Pagos computables a cuenta", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "62", "A", "Diferencia a pagar (retenciones)", "60-61 si es positivo");
            Line(draft, "IT1", "63", "A", "Nuevo saldo a favor (retenciones)", "60-61 si es negativo");
            Line(draft, "IT1", "64", "B", "Recargos (retenciones)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "65", "B", "Interés indemnizatorio (retenciones)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "66", "B", "Sanciones (retenciones)", "Captura manual", 0m, null, "ManualRequired");
            Line(draft, "IT1", "67", "C", "Total a pagar (retenciones)", "62+64+65+66");
            Line(draft, "IT1", "68", "C", "Total general", "38+67");
            Line(draft, "IT1", "CRET", "Conciliación", "ITBIS retenido del 606 sin casilla de la sección A", "Ni cédula, ni B11, ni 30 % o 100 % del ITBIS facturado", unassignedWithheld, unassigned);
            // CRETA sums the withheld ITBIS of the four classified boxes. Comparing it with boxes
            // 50, 51, 52 and 56 shows whether the withheld amounts agree with the rates applied to
            // the bases.
            Line(draft, "IT1", "CRETA", "Conciliación", "ITBIS retenido del 606 clasificado", "Debe coincidir con 50+51+52+56 (± redondeo)", withheld.Values.Sum());
        }

        /// <summary>
        /// Casilla de retención de una compra. El comprobante B11/E41 de bienes va
        /// a la 47; el de servicios o el proveedor con cédula (11 dígitos), a la 39;
        /// el 30 % del ITBIS facturado, a la 43; y el 100 % del ITBIS facturado,
        /// a la 42 (sociedades, Norma 07-09).
        /// Null significa que el monto no corresponde a ninguna regla objetiva.
        /// </summary>
        public static string WithholdingBox(FiscalTransaction purchase)
        {
            // The rules run in a fixed order and the first match wins: a purchase voucher for
            // goods, then a voucher for services or an 11-digit individual ID, then the 30 %
            // ratio, then the 100 % ratio.
            string prefix = purchase.NcfPrefix ?? string.Empty;
            bool vendorVoucher = prefix == "B11" || prefix == "E41";

            // Un comprobante de compras con más bienes que servicios va a la casilla de bienes.
            if (vendorVoucher && purchase.GoodsAmount >= purchase.ServicesAmount)
            {
                return "47";
            }

            // Non-digit characters are removed before counting, so an ID written with dashes still
            // counts if its digits number 11. Any other length falls through to the ratio tests.
            string taxId = new string((purchase.CounterpartyTaxId ?? string.Empty).Where(char.IsDigit).ToArray());
            if (vendorVoucher || taxId.Length == 11)
            {
                return "39";
            }

            // Magnitudes are compared, so credit notes with negative amounts are classified like
            // invoices.
            decimal itbis = Math.Abs(purchase.Itbis);
            decimal withheld = Math.Abs(purchase.ItbisWithheld);
            if (itbis == 0m)
            {
                return null;
            }

            // Each ratio test allows a tolerance of one currency unit. Example: ITBIS 180 with 54
            // withheld matches 30 % and returns 43, while 180 withheld returns 42. Because 30 % is
            // tested first, ITBIS 1 with 1 withheld falls within 1 of the rounded 30 % and returns
            // 43.
            if (Math.Abs(withheld - FiscalMoney.Round(itbis * 0.30m)) <= 1m)
            {
                return "43";
            }

            if (Math.Abs(withheld - itbis) <= 1m)
            {
                return "42";
            }

            return null;
        }

        /// <summary>
        /// Example: box 47 with goods of 1000 gives a base of 1000. Box 39 with services of 0 and a
        /// subtotal of 500 gives 500.
        /// </summary>
        private static decimal WithholdingBase(FiscalTransaction purchase, string box)
        {
            // La casilla 47 toma el monto de bienes y las demás el de servicios;
            // si ese monto es cero se usa el subtotal.
            decimal services = box == "47" ? purchase.GoodsAmount : purchase.ServicesAmount;
            return services != 0m ? services : purchase.Subtotal;
        }

        /// <summary>
        /// Repeats the raw signed totals of the filtered 606 and 607 as IT1 reconciliation lines,
        /// so the boxes can be checked against the source data. The subtotal lines also carry
        /// counts.
        /// </summary>
        private static void Reconcile(DeclarationDraft draft, List<FiscalTransaction> sales, List<FiscalTransaction> purchases)
        {
            Line(draft, "IT1", "C607", "Conciliación", "Subtotal 607", "Suma firmada de ventas no anuladas", sales.Sum(s => s.Subtotal), sales.Count);
            // Uses the same gross formula as the payment fallback. Before any adjustment, C607T
            // therefore equals A19 when no sale has a breakdown and every payment method is one of
            // the seven names.
            Line(draft, "IT1", "C607T", "Conciliación", "Total 607 con impuestos", "Subtotal + ITBIS + ISC + otros impuestos + propina", sales.Sum(GrossAmount));
            Line(draft, "IT1", "C607I", "Conciliación", "ITBIS facturado 607", "Suma firmada", sales.Sum(s => s.Itbis));
            Line(draft, "IT1", "C606", "Conciliación", "Subtotal 606", "Suma firmada de compras no anuladas", purchases.Sum(p => p.Subtotal), purchases.Count);
            Line(draft, "IT1", "C606I", "Conciliación", "ITBIS facturado 606", "Suma firmada", purchases.Sum(p => p.Itbis));
            Line(draft, "IT1", "C606A", "Conciliación", "ITBIS por adelantar 606", "Suma firmada", purchases.Sum(p => p.ItbisAdvance));
            // The signed total of all withheld ITBIS, classified or not. Before rounding, it
            // equals CRET plus CRETA.
            Line(draft, "IT1", "606R", "Conciliación", "ITBIS retenido reportado en 606", "Se declara en la sección A (casillas 39 a 68)", purchases.Sum(p => p.ItbisWithheld));
        }

        /// <summary>
        /// The sum is signed, so a credit note with negative amounts lowers the gross total.
        /// </summary>
        private static decimal GrossAmount(FiscalTransaction sale)
        {
            return sale.Subtotal + sale.Itbis + sale.Isc + sale.OtherTaxes + sale.LegalTip;
        }

        /// <summary>
        /// TryGetValue leaves current at zero for a new key, so the first amount simply starts the
        /// entry.
        /// </summary>
        private static void Accumulate(Dictionary<string, decimal> totals, string key, decimal amount)
        {
            decimal current;
            totals.TryGetValue(key, out current);
            totals[key] = current + amount;
        }

        /// <summary>
        /// A null list gives an empty result. Null entries, voided entries and the other direction
        /// are dropped.
        /// </summary>
        private static List<FiscalTransaction> Active(IList<FiscalTransaction> transactions, FiscalDirection direction)
        {
            return (transactions ?? new List<FiscalTransaction>())
                .Where(t => t != null && t.Direction == direction && !t.IsVoided)
                .ToList();
        }

        /// <summary>
        /// Recalcula totales y coeficiente de proporcionalidad. Se ejecuta después
        /// de los ajustes porque depende de casillas capturadas a mano.
        /// </summary>
        private static void RefreshDerivedTotals(DeclarationDraft draft)
        {
            // Every formula reads through draft.Amount, so each box must be set before a later
            // statement reads it. For example, A11 is set before box 1, and box 10 before box 11
            // and the coefficient.
            Func<string, decimal> amount = box => draft.Amount(box);
            // Example: A1 of 1000, A2 of 500 and A4 of 200, with every other box at zero, give A11
            // = 1300.
            SetAutomatic(draft, "A11", amount("A1") + amount("A2") + amount("A3") - amount("A4") + amount("A5") + amount("A6") + amount("A7") + amount("A8") + amount("A9") - amount("A10"));
            SetAutomatic(draft, "A19", amount("A12") + amount("A13") + amount("A14") + amount("A15") + amount("A16") + amount("A17") + amount("A18"));
            SetAutomatic(draft, "A26", amount("A20") + amount("A21") + amount("A22") + amount("A23") + amount("A24") + amount("A25"));
            SetAutomatic(draft, "A33", amount("A27") + amount("A28") + amount("A29") + amount("A30") + amount("A31") + amount("A32"));
            SetAutomatic(draft, "A48", amount("A45") + amount("A46") + amount("A47"));
            SetAutomatic(draft, "A52", amount("A52C") + amount("A52S"));
            SetAutomatic(draft, "A53", amount("A53C") + amount("A53S"));

            SetAutomatic(draft, "1", amount("A11"));
            SetAutomatic(draft, "9", amount("2") + amount("3") + amount("4") + amount("5") + amount("6") + amount("7") + amount("8"));
            SetAutomatic(draft, "10", amount("1") - amount("9"));
            // Example: box 10 at 1000 while boxes 12 to 15 add up to 1200 gives a gross of -200.
            // The warning fires and box 11 is clamped to zero.
            decimal gross = amount("10") - amount("12") - amount("13") - amount("14") - amount("15");
            if (gross < 0m)
            {
                draft.Warnings.Add("Las casillas 12 a 15 superan el total gravado (casilla 10). Revise las tasas capturadas.");
            }

            SetAutomatic(draft, "11", gross > 0m ? gross : 0m);
            // Each ITBIS box applies its rate to the base stored above. Box 11 at 1000, for
            // example, gives 180 in box 16.
            SetAutomatic(draft, "16", amount("11") * 0.18m);
            SetAutomatic(draft, "17", amount("12") * 0.16m);
            SetAutomatic(draft, "18", amount("13") * 0.09m);
            SetAutomatic(draft, "19", amount("14") * 0.08m);
            SetAutomatic(draft, "20", amount("15") * 0.18m);
            SetAutomatic(draft, "21", amount("16") + amount("17") + amount("18") + amount("19") + amount("20"));

            // Si las operaciones no gravadas superan el total de operaciones,
            // la casilla 10 queda negativa.
            if (amount("10") < 0m)
            {
                draft.Warnings.Add("Las operaciones no gravadas (casilla 9) superan el total del Anexo A (casilla 1). Revise la clasificación.");
            }

            // Sin ITBIS sujeto a proporcionalidad o sin operaciones el coeficiente queda en cero.
            decimal coefficient = amount("A53") == 0m || amount("1") == 0m
                ? 0m
                : (amount("2") + amount("5") + amount("10")) / amount("1") * 100m;
            // Example: box 1 at 1000, box 2 at 0, box 5 at 100 and box 10 at 800 give (0 + 100 +
            // 800) / 1000 × 100 = 90. An A53C of 50 then admits 45 in A55C.
            SetAutomatic(draft, "A54", coefficient);
            SetAutomatic(draft, "A55C", amount("A53C") * amount("A54") / 100m);
            SetAutomatic(draft, "A55S", amount("A53S") * amount("A54") / 100m);
            SetAutomatic(draft, "A55", amount("A55C") + amount("A55S"));
            // Deductible ITBIS per column is the non-proportional part plus the admitted share.
            // IT-1 boxes 22 to 24 copy these columns.
            SetAutomatic(draft, "A56C", amount("A52C") + amount("A55C"));
            SetAutomatic(draft, "A56S", amount("A52S") + amount("A55S"));
            SetAutomatic(draft, "A56", amount("A56C") + amount("A56S") + amount("A56I"));
            SetAutomatic(draft, "22", amount("A56C"));
            SetAutomatic(draft, "23", amount("A56S"));
            SetAutomatic(draft, "24", amount("A56I"));
            SetAutomatic(draft, "25", amount("22") + amount("23") + amount("24"));

            // Box 30 copies the Anexo A total of computable payments.
            SetAutomatic(draft, "30", amount("A33"));
            // Example: collected ITBIS of 180 and deductible ITBIS of 200 give a balance of -20,
            // so box 26 is 0 and box 27 is 20.
            decimal balance = amount("21") - amount("25");
            SetAutomatic(draft, "26", balance > 0m ? balance : 0m);
            SetAutomatic(draft, "27", balance < 0m ? -balance : 0m);
            decimal pending = amount("26") - amount("28") - amount("29") - amount("30") - amount("31") - amount("32");
            SetAutomatic(draft, "33", pending > 0m ? pending : 0m);
            // When box 27 already holds a credit, boxes 28 to 32 are added to it. Otherwise only a
            // negative pending amount becomes the new credit.
            decimal newBalance = amount("27") > 0m ? amount("27") + amount("28") + amount("29") + amount("30") + amount("31") + amount("32") : (pending < 0m ? -pending : 0m);
            SetAutomatic(draft, "34", newBalance);
            SetAutomatic(draft, "38", amount("33") + amount("35") + amount("36") + amount("37"));

            SetAutomatic(draft, "41", amount("39") + amount("40"));
            SetAutomatic(draft, "46", amount("44") + amount("45"));
            SetAutomatic(draft, "49", amount("47") + amount("48"));
            SetAutomatic(draft, "50", amount("41") * 0.18m);
            SetAutomatic(draft, "51", amount("42") * 0.18m);
            // Box 52 takes 30 % of the 18 % tax, so a base of 1000 in box 43 gives 54.
            SetAutomatic(draft, "52", amount("43") * 0.18m * 0.30m);
            SetAutomatic(draft, "53", amount("44") * 0.18m);
            SetAutomatic(draft, "54", amount("45") * 0.16m);
            SetAutomatic(draft, "55", amount("53") + amount("54"));
            SetAutomatic(draft, "56", amount("47") * 0.18m);
            SetAutomatic(draft, "57", amount("48") * 0.16m);
            SetAutomatic(draft, "58", amount("56") + amount("57"));
            SetAutomatic(draft, "60", amount("50") + amount("51") + amount("52") + amount("55") + amount("58") + amount("59"));
            // The same payable-or-credit split as boxes 26 and 27, applied to the withholding
            // section.
            decimal withholdingBalance = amount("60") - amount("61");
            SetAutomatic(draft, "62", withholdingBalance > 0m ? withholdingBalance : 0m);
            SetAutomatic(draft, "63", withholdingBalance < 0m ? -withholdingBalance : 0m);
            SetAutomatic(draft, "67", amount("62") + amount("64") + amount("65") + amount("66"));
            // Grand total: the ITBIS section plus the withholding section.
            SetAutomatic(draft, "68", amount("38") + amount("67"));
        }

        private static void SetAutomatic(DeclarationDraft draft, string box, decimal amount)
        {
            // A box missing from the draft is skipped without any error, so a misspelled box code
            // in a formula changes nothing.
            DeclarationLine line = draft.Find(box);
            if (line == null)
            {
                return;
            }

            // Only the automatic part is overwritten. The adjustment amount and the notes stay as
            // ApplyAdjustments left them.
            line.AutomaticAmount = FiscalMoney.Round(amount);
        }

        private static void ApplyAdjustments(DeclarationDraft draft, IList<FiscalAdjustment> adjustments, string formCode)
        {
            // Form codes match ignoring case, but the line is then found by its box code alone.
            foreach (var adjustment in (adjustments ?? new List<FiscalAdjustment>()).Where(a => a != null && string.Equals(a.FormCode, formCode, StringComparison.OrdinalIgnoreCase)))
            {
                var line = draft.Find(adjustment.BoxCode);
                if (line == null)
                {
                    draft.Warnings.Add("Ajuste ignorado para casilla inexistente " + adjustment.BoxCode);
                    continue;
                }
                // An adjustment without a reason is not applied, and it blocks the draft.
                if (string.IsNullOrWhiteSpace(adjustment.Reason))
                {
                    draft.BlockingErrors.Add("El ajuste de " + adjustment.BoxCode + " requiere motivo.");
                    continue;
                }
                // Several adjustments to the same box add up, rounded after each addition, and
                // their reasons are appended to the notes separated by spaces.
                line.AdjustmentAmount = FiscalMoney.Round(line.AdjustmentAmount + adjustment.Amount);
                line.Notes = (line.Notes + " " + adjustment.Reason).Trim();
            }
        }

        /// <summary>
        /// Appends one line with its amount rounded on entry. The default status OK marks computed
        /// boxes, and callers pass ManualRequired for boxes that only adjustments can fill.
        /// </summary>
        private static void Line(DeclarationDraft draft, string form, string box, string section, string name, string formula, decimal amount = 0m, int? count = null, string status = "OK")
        {
            draft.Lines.Add(new DeclarationLine
            {
                FormCode = form,
                BoxCode = box,
                Section = section,
                Name = name,
                Formula = formula,
                AutomaticAmount = FiscalMoney.Round(amount),
                Count = count,
                LineStatus = status
            });
        }
    }
}
