/*
 * Builds the monthly IR-17 withholding checklist and the draft cross-checks it shows.
 * IR17Checks.Run reads counters and amounts from a DeclarationDraft's IR17 boxes and turns each
 * one into a warning-level check. IR17Guide.Build assembles the preparation, manual-capture,
 * validation, draft and filing steps through IT1Guide helpers. It draws company, 606,
 * previous-balance and 609 data from IR17GuideFacts and feeds the IR17Checks results into the
 * validation step. Texts and box numbers depend on the rule set chosen for the period. At the end,
 * manual tasks get their done marks from doneTasks, and then each step is evaluated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Cruces de la guía IR-17.</summary>
    public static class IR17Checks
    {
        /// <summary>Validaciones del borrador IR-17.</summary>
        public static List<IT1Check> Run(DeclarationDraft draft)
        {
            var checks = new List<IT1Check>();
            // With no draft or no rule-set version, an empty list is returned, so the guide shows
            // no cross-checks instead of failing.
            if (draft == null || draft.RuleSetVersion == null) return checks;
            Func<string, DeclarationLine> find = box => draft.Find("IR17", box);
            // A missing line counts as zero, and so does a line whose Count is null; find runs
            // twice per box, once for the null test and once for the read.
            Func<string, int> count = box => find(box) == null ? 0 : find(box).Count.GetValueOrDefault();
            // REV, CTASA and CRNC are counter boxes in the draft, and each check passes only when
            // its counter is exactly zero.
            var unclassified = count("REV");
            checks.Add(Check("CLASIFICADAS", "Todas las retenciones ISR del 606 tienen casilla del IR-17", unclassified == 0,
                unclassified + " retenciones por RD$" + IT1Checks.N(draft.Amount("IR17", "REV")) + " sin tipo de retención reconocido."));
            var tasaDiferente = count("CTASA");
            // Only the IR17-2026-07 version gets the newer template label; any other non-null
            // version string is labelled with the earlier template.
            checks.Add(Check("TASA", "Cada retención coincide con la tasa de su casilla (" + (draft.RuleSetVersion == "IR17-2026-07" ? "plantilla julio 2026, Ley 30-26" : "plantilla junio 2025") + ")", tasaDiferente == 0,
                tasaDiferente + " retenciones no son base × tasa. Vea los avisos del borrador."));
            var sinRnc = count("CRNC");
            checks.Add(Check("RNC", "Todos los beneficiarios tienen RNC o cédula (anexo IR-6)", sinRnc == 0,
                sinRnc + " retenciones sin identificación del beneficiario."));
            // Box maps a generic key to the box code of the draft's rule set, so the total and the
            // tax are read from the right box under either template.
            var totalIr = draft.Amount("IR17", IR17CalculationService.Box(draft.RuleSetVersion, "TOTAL"));
            var isr = draft.Amount("IR17", IR17CalculationService.Box(draft.RuleSetVersion, "IMPUESTO"));
            // The informational item is added only when both amounts are exactly zero; it is built
            // directly, so it has no Warn flag and no Detail.
            if (isr == 0 && totalIr == 0)
            {
                checks.Add(new IT1Check { Key = "CERO", Title = "Sin retenciones ni retribuciones en el período: no corresponde presentar el IR-17", Passed = true });
            }
            return checks;
        }

        static IT1Check Check(string key, string title, bool passed, string detail)
        {
            // Detail is kept only for a failed check, so passed items show no explanation; every
            // check built here is flagged Warn.
            return new IT1Check { Key = key, Title = title, Passed = passed, Detail = passed ? null : detail, Warn = true };
        }
    }

    /// <summary>Items de la guía IR-17.</summary>
    public sealed class IR17GuideFacts
    {
        public string CompanyRnc { get; set; }
        public string CompanyName { get; set; }
        public int PurchaseDocuments { get; set; }
        /// <summary>Con retención de ISR.</summary>
        public int Withholdings { get; set; }
        /// <summary>Saldo a favor anterior del IR-17 del mes inmediato anterior, si ese mes se guardó.</summary>
        public decimal? PreviousBalance { get; set; }
        /// <summary>
        /// Holds the previous balance the user entered by hand; the guide compares it with
        /// PreviousBalance to within one cent.
        /// </summary>
        public decimal CapturedPreviousBalance { get; set; }
        public DateTime? LastDraftAt { get; set; }
        /// <summary>Si el 609 del mes está guardado, aquí sus pagos al exterior.</summary>
        public int? F609Records { get; set; }
        public decimal F609Isr { get; set; }
        /// <summary>
        /// Defaults to the date at construction; setting it lets the lateness message be computed
        /// for another day.
        /// </summary>
        public DateTime Today { get; set; } = DateTime.Today;
    }

    /// <summary>Construye los ítems de la guía IR-17.</summary>
    public static class IR17Guide
    {
        /// <summary>Día de la fecha límite del IR-17.</summary>
        public const int DueDay = 10;
        public static List<IR2GuideStep> Build(int year, int month, IR17GuideFacts facts, DeclarationDraft draft, ICollection<string> doneTasks)
        {
            // Null inputs are replaced with defaults: an empty RNC then fails the RNC item, and
            // zero purchases fails the 606 item.
            facts = facts ?? new IR17GuideFacts();
            doneTasks = doneTasks ?? new List<string>();
            var steps = new List<IR2GuideStep>();
            var period = month.ToString("00") + "/" + year;
            // The rule set comes from the period and not from the draft, so the step texts still
            // match the period when draft is null.
            var version = IR17CalculationService.SelectRuleSet(year, month);
            var due = IT1Guide.DueDate(year, month, DueDay);
            var template = version == "IR17-2026-07" ? "IR-17-2026 (julio 2026 en adelante, casillas 1-37)"
                : version == "IR17-2025-06" ? "IR-17-2025 (junio 2025 a junio 2026, casillas 1-34)"
                : "sin plantilla en el programa";

            // Auto items carry a computed pass or fail; Task items are manual, and their Done flag
            // is restored from doneTasks in the loop at the end.
            var prep = IT1Guide.Step(steps, "PREP", "Retenciones de ISR del mes " + period + " según el 606 guardado. Plantilla: " + template + ".", "Formato 606 del programa y su configuración de cuentas; Ajustes de empresa", "COMPANY", "Ajustes de empresa", "Preparación del mes");
            // Passes only when both the RNC and the company name are non-blank, but the label
            // reports a missing RNC only when the RNC itself is blank.
            IT1Guide.Auto(prep, "RNC", "RNC y razón social en Ajustes de empresa" + (string.IsNullOrWhiteSpace(facts.CompanyRnc) ? " (falta el RNC)" : ": " + facts.CompanyRnc + " · " + facts.CompanyName), !string.IsNullOrWhiteSpace(facts.CompanyRnc) && !string.IsNullOrWhiteSpace(facts.CompanyName));
            // Passes when there is at least one purchase document; the withholding count is shown
            // only for information.
            IT1Guide.Auto(prep, "606", "Formato 606 del mes guardado (" + facts.PurchaseDocuments + " compras; " + facts.Withholdings + " con retención de ISR)", facts.PurchaseDocuments > 0);
            IT1Guide.Task(prep, "TIPOS", "Cada cuenta de gasto con retención tiene su tipo de retención ISR en la configuración del 606 (01 alquileres, 02 honorarios, 03 otras rentas, 04 rentas presuntas, 05-06 intereses, 07 proveedores del Estado, 08 juegos telefónicos).");
            IT1Guide.Task(prep, "FECHA", "Las retenciones están en el mes en que se pagó o acreditó el monto: la tasa y el período se toman de la fecha de pago, no de la factura.");
            if (version == "IR17-2026-07")
            {
                IT1Guide.Task(prep, "LEY30-26", "Ley 30-26: alquileres, honorarios y otras rentas (casillas 1, 2 y 16) se retienen al 15 %; las casillas 17 y 18 al 3 %. Confirme que QuickBooks ya retiene con las tasas nuevas.");
            }

            var wh = IT1Guide.Step(steps, "MANUAL", "Lo que no sale del 606. Se captura en «Ajustes manuales» con un motivo. En las casillas de concepto el ajuste es el impuesto retenido.", "Panel «Ajustes manuales» de esta ventana", null, null, "Datos que se capturan a mano");
            // When the previous month's balance is known, the comparison allows 0.01: 1,250.00
            // against 1,250.01 passes, and against 1,250.02 fails.
            if (facts.PreviousBalance.HasValue)
            {
                IT1Guide.Auto(wh, "SALDO", "Saldo a favor anterior igual al nuevo saldo a favor del IR-17 del mes anterior: RD$" + IT1Checks.N(facts.PreviousBalance.Value) + " (capturado: RD$" + IT1Checks.N(facts.CapturedPreviousBalance) + ").",
                    Math.Abs(facts.PreviousBalance.Value - facts.CapturedPreviousBalance) <= 0.01m);
            }
            else
            {
                // Uses the same key SALDO as the automatic item, so a saved done mark for SALDO
                // takes effect only in this manual branch.
                IT1Guide.Task(wh, "SALDO", "Saldo a favor anterior: tómelo del IR-17 presentado el mes anterior (no hay borrador de ese mes en el programa).");
            }
            if (facts.F609Records.HasValue)
            {
                // Passed is always true here, because the saved 609 supplies these amounts; the
                // 37-box template adds boxes 22 to 24 to the text.
                IT1Guide.Auto(wh, "EXTERIOR", "Pagos al exterior: 609 del mes guardado (" + facts.F609Records.Value + " pagos, ISR RD$" + IT1Checks.N(facts.F609Isr) +
                    "). El borrador los toma solo en las casillas 6 a 10" + (version == "IR17-2026-07" ? " y 22 a 24" : string.Empty) + "; no los capture a mano.", true);
            }
            else
            {
                // Without a saved 609 the user must capture these amounts by hand; the 37-box
                // template lists the extra boxes 24, 22 and 23.
                IT1Guide.Task(wh, "EXTERIOR", "Pagos al exterior y a no residentes: guarde el Formato 609 del mes para que se carguen solos; si no, capture remesas (10" + (version == "IR17-2026-07" ? " y 24" : string.Empty) +
                    "), intereses a no residentes (6 a 9)" + (version == "IR17-2026-07" ? ", regalías (22) y software, publicidad en línea o almacenamiento (23)" : string.Empty) + ".");
            }
            IT1Guide.Task(wh, "OTROS", "Otros conceptos sin 606: premios (3), transferencia de títulos (4), dividendos (5), ganancia de capital (14), juegos por internet (15), intereses de entidades financieras (20), ganadería bovina (21).");
            IT1Guide.Task(wh, "R9C", "Anexo R9C: solo pagos a residentes de España o Canadá con convenio. Capture su total (casilla 35) en la clave R9C; si no hubo, queda en cero.");
            IT1Guide.Task(wh, "IR9", "Retribuciones complementarias (anexo IR-9: vehículos, vivienda, personal doméstico, seguros, gastos personales…): capture el total del mes en la clave IR9; el impuesto es el 27 %.");
            IT1Guide.Task(wh, "COMP", "Saldos compensables y pagos computables a cuenta, solo si la DGII los autorizó.");

            var check = IT1Guide.Step(steps, "CHECK", "Cruces del borrador con el 606 y con las tasas de la plantilla del período. Se recalculan al abrir la guía y no guardan nada.", "Esta guía (botón Actualizar)", null, null, "Validaciones del borrador");
            // With no draft, the validation step gets only an explanatory detail and no items, so
            // nothing there can pass or fail.
            if (draft == null)
            {
                check.Detail = "No se pudo calcular el borrador del período.";
            }
            else
            {
                // Distinct drops repeated messages before counting, and at most three are shown:
                // with 5 distinct errors, three are joined and " (y 2 más)" is appended.
                var blockers = draft.BlockingErrors.Distinct().ToList();
                IT1Guide.Auto(check, "BLOCKING", "Sin errores críticos (plantilla del período, retenciones sin casilla, ajustes sin motivo)", blockers.Count == 0,
                    blockers.Count == 0 ? null : string.Join(" ", blockers.Take(3)) + (blockers.Count > 3 ? " (y " + (blockers.Count - 3) + " más)" : string.Empty));
                // Each IR17Checks result becomes an automatic item under its own Key, carrying
                // Detail only when it failed.
                foreach (var c in IR17Checks.Run(draft)) IT1Guide.Auto(check, c.Key, c.Title, c.Passed, c.Detail);
            }

            var generate = IT1Guide.Step(steps, "DECL", "Guarda una revisión del borrador (IR-17 e IR-6) y muestra los avisos.", "Botón «Generar borrador» de esta ventana", "GENERATE", "Generar borrador", "Generar y exportar el borrador");
            // Passes only when a saved draft timestamp exists; the text asks the user to
            // regenerate after later changes.
            IT1Guide.Auto(generate, "SAVED", facts.LastDraftAt.HasValue ? "Borrador guardado el " + facts.LastDraftAt.Value.ToString("dd/MM/yyyy HH:mm") + " (si cambió ajustes o el 606 después, genere otra vez)" : "Borrador del período generado", facts.LastDraftAt.HasValue);
            IT1Guide.Task(generate, "EXPORT", "Exporte el Excel o el PDF y conserve el detalle por beneficiario (IR-6): la DGII puede pedirlo.");

            var file = IT1Guide.Step(steps, "FILE", "El programa no presenta ni paga. Esto se hace en la Oficina Virtual.", "Oficina Virtual › Declaraciones juradas › Declaración interactiva › IR-17", null, null, "Presentación y pago");
            IT1Guide.Task(file, "ORDER", "Complete primero el anexo R9C (en cero si no hubo pagos con convenio) y después el IR-17.");
            IT1Guide.Task(file, "TYPE", "Tipo de declaración: normal, o rectificativa si este período ya se presentó.");
            IT1Guide.Task(file, "PAY", "Pague el total a pagar a más tardar el " + due.ToString("dd/MM/yyyy") + ".");
            IT1Guide.Task(file, "CERT", "Entregue a cada beneficiario el comprobante de la retención cuando lo pida (le sirve de crédito en su declaración).");
            IT1Guide.Task(file, "ACK", "Guarde el acuse. El nuevo saldo a favor pasa al saldo a favor anterior del mes siguiente.");
            // A result of zero is treated as not late; any other value is the number of months, or
            // part of a month, past the due date.
            var months = IT1Guide.MonthsLate(due, facts.Today);
            // When on time, the detail shows the days left, counted from the date part of Today.
            // When late, the surcharge is estimated as 10 + 4 × (months − 1): 1 month gives 10 %,
            // and 3 months give 18 %.
            file.Detail = months == 0
                ? "Fecha límite: " + due.ToString("dd/MM/yyyy") + " (" + (due - facts.Today.Date).Days + " días). Si cae en feriado, pasa al siguiente día laborable."
                : "Vencido el " + due.ToString("dd/MM/yyyy") + ": " + months + (months == 1 ? " mes" : " meses") + " o fracción. Recargo estimado " +
                    (10 + 4 * (months - 1)) + " % (10 % el primer mes y 4 % cada mes siguiente) e interés indemnizatorio de 1.10 % por mes; confirme las tasas con la DGII. Capture recargos e interés.";

            foreach (var step in steps)
            {
                // Done flags are restored only on manual tasks, by exact key match, so automatic
                // items keep their computed result.
                foreach (var task in step.Tasks.Where(t => !t.Automatic)) task.Done = doneTasks.Contains(task.Key);
                // Evaluate runs after the flags are restored, so each step's status reflects both
                // its automatic results and the user's marks.
                IT1Guide.Evaluate(step);
            }
            return steps;
        }
    }
}
