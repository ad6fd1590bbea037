/*
 * Builds the six-step IT-1 preparation checklist for one period from three inputs: program facts
 * in IT1GuideFacts, the computed DeclarationDraft, and the task keys the user has ticked. Build
 * creates the steps in display order through Step. It adds tasks the user ticks through Task and
 * tasks whose state is computed at once through Auto. It then copies the user's ticks onto the
 * non-automatic tasks and calls Evaluate to set each step's state. Task keys take the form
 * "STEP:TASK", so the same task id can appear under different steps. DueDate and MonthsLate give
 * the deadline and lateness shown in the last step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    // Datos que la guía de preparación del IT-1 lee del programa y que no están en DeclarationDraft
    // (que solo guarda los totales ya clasificados). Los cálculos por casilla viven en DeclarationDraft
    // y IT1Checks: aquí solo se decide qué pasos se cumplieron.
    public sealed class IT1GuideFacts
    {
        /// <summary>
        /// A blank or whitespace RNC leaves the RNC task pending and switches its text to the
        /// missing-RNC wording.
        /// </summary>
        public string CompanyRnc { get; set; }
        public string CompanyName { get; set; }
        public int SalesDocuments { get; set; }
        public int PurchaseDocuments { get; set; }
        public int VoidDocuments { get; set; }
        /// <summary>
        /// Null means there is no previous-month balance to compare against, so box 29 becomes a
        /// manual task; with a value, it is compared with CapturedPreviousBalance within one cent.
        /// </summary>
        public decimal? PreviousBalance { get; set; }
        public decimal CapturedPreviousBalance { get; set; }
        /// <summary>
        /// Null leaves the SAVED task of the DECL step pending.
        /// </summary>
        public DateTime? LastDraftAt { get; set; }
        /// <summary>
        /// Set when the object is created; Build uses its date part for the days left or the months
        /// late.
        /// </summary>
        public DateTime Today { get; set; } = DateTime.Today;
    }

    public static class IT1Guide
    {
        // Identificadores de los pasos.
        public const string Prep = "PREP";
        public const string Send = "SEND";
        public const string Manual = "MANUAL";
        public const string Checks = "CHECK";
        public const string Draft = "DECL";
        public const string Filing = "FILE";

        /// <summary>
        /// StepTitle falls back to the id itself for any id not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            { Prep, "Preparación del mes" },
            { Send, "Envío de los formatos 606, 607 y 608" },
            { Manual, "Datos que se capturan a mano" },
            { Checks, "Validaciones del borrador" },
            { Draft, "Generar y exportar el borrador" },
            { Filing, "Presentación y pago" },
        };

        public static string StepTitle(string id)
        {
            string title;
            return Titles.TryGetValue(id, out title) ? title : id;
        }

        // Clave única de cada tarea.
        public static string TaskKey(string stepId, string taskId)
        {
            // The step prefix keeps keys apart where task ids repeat: "608" exists under both PREP
            // and SEND, and "EXPORT" under both MANUAL and DECL.
            return stepId + ":" + taskId;
        }

        // Fecha límite del IT-1: 20 del mes siguiente al de las operaciones. Si cae en fin de semana se
        // mueve al primer día laborable; los feriados no se tienen en cuenta.
        public static DateTime DueDate(int year, int month, int day = 20)
        {
            // The day is built in the operations month and then moved one month ahead, so December
            // rolls into January of the next year; a day the operations month lacks, such as 31 in
            // April, makes the DateTime constructor throw.
            var date = new DateTime(year, month, day).AddMonths(1);
            // If the 20th of the following month is a Saturday, the loop stops on Monday the 22nd.
            while (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
                date = date.AddDays(1);
            return date;
        }

        // Meses de mora o fracción de mes.
        public static int MonthsLate(DateTime due, DateTime date)
        {
            // Nothing is late on or before the due day itself, and the time of day is ignored.
            if (date.Date <= due.Date) return 0;
            // Counts calendar months and adds one when the day is past the due day, so a started
            // month counts: due on the 20th and dated the 25th of the next month gives 1 + 1 = 2.
            int months = (date.Year - due.Year) * 12 + date.Month - due.Month;
            if (date.Day > due.Day) months++;
            return Math.Max(1, months);
        }

        public static List<IR2GuideStep> Build(int year, int month, IT1GuideFacts facts, DeclarationDraft draft,
            ICollection<string> doneTasks)
        {
            // Null facts or null ticked keys are replaced by empty defaults, so the guide still
            // builds, with those tasks pending.
            facts = facts ?? new IT1GuideFacts();
            doneTasks = doneTasks ?? new List<string>();
            var steps = new List<IR2GuideStep>();
            // Period text is MM/yyyy: month 3 gives "03/" followed by the year.
            string period = month.ToString("00") + "/" + year;
            // First day of the following month; it supplies the month and year of the 15th
            // deadline in the SEND text.
            var next = new DateTime(year, month, 1).AddMonths(1);
            var due = DueDate(year, month);

            var prep = Step(steps, Prep, "Datos del mes " + period + " que el borrador toma de los formatos guardados.",
                "Formatos 606, 607 y 608 del programa; Ajustes de empresa", "COMPANY", "Ajustes de empresa");
            // Done only when both the RNC and the company name are non-blank, although the text
            // flags only a missing RNC.
            Auto(prep, "RNC", "RNC y razón social en Ajustes de empresa" +
                (string.IsNullOrWhiteSpace(facts.CompanyRnc) ? " (falta el RNC)" : ": " + facts.CompanyRnc + " · " + facts.CompanyName),
                !string.IsNullOrWhiteSpace(facts.CompanyRnc) && !string.IsNullOrWhiteSpace(facts.CompanyName));
            Auto(prep, "607", "Formato 607 del mes guardado (" + facts.SalesDocuments + " comprobantes de venta)", facts.SalesDocuments > 0);
            Auto(prep, "606", "Formato 606 del mes guardado (" + facts.PurchaseDocuments + " comprobantes de compra)", facts.PurchaseDocuments > 0);
            Task(prep, "608", "Formato 608: anulaciones del mes guardadas, o confirmado que no hubo (hay " + facts.VoidDocuments + " en el programa).");
            Task(prep, "QB", "Ventas, notas de crédito y compras del mes registradas en QuickBooks con NCF, forma de pago, tipo de ingreso y retenciones de ITBIS.");
            Task(prep, "NCF", "Secuencias de NCF autorizadas y sin vencer para los comprobantes emitidos.");

            var send = Step(steps, Send, "La DGII precarga el Anexo A con lo que usted envió: primero los formatos, después la declaración.",
                "Oficina Virtual de la DGII");
            Task(send, "606-607", "Envíe el 606 y el 607 de " + period + " a más tardar el 15/" + next.Month.ToString("00") + "/" + next.Year + ".");
            Task(send, "608", "Envíe el 608 si hubo comprobantes anulados.");
            Task(send, "ACK", "Guarde los acuses. Si corrige un formato después de generar el borrador, vuelva a guardarlo en el programa y regenere.");

            var manual = Step(steps, Manual, "Lo que no está en los formatos. Se captura en «Ajustes manuales» con un motivo y se guarda antes de generar.",
                "Panel «Ajustes manuales» de esta ventana");
            // With a known prior balance this becomes an automatic task that passes when the
            // captured value is within RD$0.01; otherwise the user confirms box 29 by hand.
            if (facts.PreviousBalance.HasValue)
                Auto(manual, "SALDO", "Saldo a favor anterior (casilla 29) igual a la casilla 34 del mes anterior: RD$" +
                    IT1Checks.N(facts.PreviousBalance.Value) + " (capturado: RD$" + IT1Checks.N(facts.CapturedPreviousBalance) + ").",
                    Math.Abs(facts.PreviousBalance.Value - facts.CapturedPreviousBalance) <= 0.01M);
            else
                Task(manual, "SALDO", "Saldo a favor anterior (casilla 29): tómelo de la casilla 34 del IT-1 presentado el mes anterior (no hay borrador de ese mes en el programa).");
            Task(manual, "IMPORT", "ITBIS pagado en importaciones (A56I → casilla 24) según las liquidaciones de la DGA del mes.");
            Task(manual, "RATES", "Ventas gravadas al 16 %, 9 % u 8 % (casillas 12-14) y ventas de activos depreciables de categorías 2 y 3 (casilla 15). El resto queda al 18 %.");
            Task(manual, "EXPORT", "Exportaciones: la casilla 2 trae todo el 16/46; pase a la casilla 3 lo que sea exportación de servicios.");
            Task(manual, "NONDED", "ITBIS no deducible: la casilla 45 es para productores exentos. Si su actividad es gravada, páselo a la 47. Capture la 46 (activos de categoría I).");
            Task(manual, "RET-SALES", "Retenciones que no salen del 607: pasajes aéreos (28), otras de la Norma 02-05 (29), alojamiento (30) y retenciones del Estado (31).");
            Task(manual, "SECTION-A", "Sección A: servicios de entidades no lucrativas (40), compras a contribuyentes del RST (44-45), comprobantes de compras al 16 % (48), ITBIS percibido (59) y pagos a cuenta (61).");
            Task(manual, "SPECIAL", "Constructoras y comisionistas: capture las casillas 6 y 7 del IT-1; las secciones VI y VII del Anexo A se llenan en la Oficina Virtual.");
            Task(manual, "COMP", "Saldos compensables (28), otros pagos a cuenta (31) y compensaciones o reembolsos (32), solo si la DGII los autorizó.");

            var checks = Step(steps, Checks, "Cruces del borrador con los formatos y con las fórmulas de la plantilla IT-1-2020. Se recalculan al abrir la guía y no guardan nada.",
                "Esta guía (botón Actualizar)");
            // Without a draft the CHECK step gets no tasks, so Evaluate reports it as "0 de 0"
            // rather than as stale.
            if (draft == null)
            {
                checks.Detail = "No se pudo calcular el borrador del período.";
            }
            else
            {
                // Duplicate messages collapse, and the note shows the first three and counts the
                // rest: five distinct errors show three, then " (y 2 más)".
                var blocking = draft.BlockingErrors.Distinct().ToList();
                Auto(checks, "BLOCKING", "Sin errores críticos (NCF de venta inválidos, ajustes sin motivo)",
                    blocking.Count == 0,
                    blocking.Count == 0 ? null : string.Join(" ", blocking.Take(3)) + (blocking.Count > 3 ? " (y " + (blocking.Count - 3) + " más)" : string.Empty));
                // Each IT1Check becomes an automatic task keyed by its Key, with its Detail as the
                // note, which is null when the check passed.
                foreach (var check in IT1Checks.Run(draft))
                    Auto(checks, check.Key, check.Title, check.Passed, check.Detail);
            }

            var declaration = Step(steps, Draft, "Guarda una revisión del borrador y muestra los avisos. Exporte para la revisión del contador.",
                "Botón «Generar borrador» de esta ventana", "GENERATE", "Generar borrador");
            // Done once a draft timestamp exists; the text then shows that timestamp as dd/MM/yyyy
            // HH:mm.
            Auto(declaration, "SAVED", facts.LastDraftAt.HasValue ? "Borrador guardado el " + facts.LastDraftAt.Value.ToString("dd/MM/yyyy HH:mm") +
                " (si cambió ajustes o formatos después, genere otra vez)" : "Borrador del período generado", facts.LastDraftAt.HasValue);
            Task(declaration, "EXPORT", "Exporte el Excel o el PDF y revíselo con el contador.");

            var filing = Step(steps, Filing, "El programa no presenta ni paga. Esto se hace en la Oficina Virtual.",
                "Oficina Virtual › Declaraciones juradas › Declaración interactiva › IT-1");
            Task(filing, "ORDER", "Complete primero el Anexo A (ITA) y después el IT-1.");
            Task(filing, "COMPARE", "Compare lo precargado desde el 606 y el 607 con el borrador. Si no coincide, corrija y reenvíe el formato antes de declarar.");
            Task(filing, "TYPE", "Tipo de declaración: normal, o rectificativa si este período ya se presentó.");
            Task(filing, "PAY", "Pague el total general (casilla 68 = IT-1 más retenciones) a más tardar el " + due.ToString("dd/MM/yyyy") + ".");
            Task(filing, "ACK", "Guarde el acuse. El nuevo saldo a favor (casilla 34) pasa a la casilla 29 del mes siguiente.");
            // Lateness compares facts.Today with the weekend-adjusted due date, not with the plain
            // 20th.
            int late = MonthsLate(due, facts.Today);
            // When not late, the days shown are the due date minus today's date, so 0 on the due
            // day; when late, the surcharge is 10 plus 4 per extra month: late = 3 gives 10 + 4 ×
            // 2 = 18 %.
            filing.Detail = late == 0
                ? "Fecha límite: " + due.ToString("dd/MM/yyyy") + " (" + (due - facts.Today.Date).Days + " días). Si cae en feriado, pasa al siguiente día laborable."
                : "Vencido el " + due.ToString("dd/MM/yyyy") + ": " + late + (late == 1 ? " mes" : " meses") + " o fracción. Recargo estimado " +
                    (10 + 4 * (late - 1)) + " % (10 % el primer mes y 4 % cada mes siguiente) e interés indemnizatorio de 1.10 % por mes; confirme las tasas con la DGII. Capture las casillas 35 y 36 (y 64 y 65 si hay retenciones).";

            foreach (var step in steps)
            {
                // Only manual tasks take their state from the ticked keys; automatic tasks keep
                // what Build computed, even if their key appears in the list.
                foreach (var task in step.Tasks.Where(t => !t.Automatic))
                    task.Done = doneTasks.Contains(task.Key);
                // Must run after the ticks are applied, because Evaluate counts Done.
                Evaluate(step);
            }
            return steps;
        }

        // El paso de cruces es el único que queda «por revisar» mientras quede algo automático sin cumplirse.
        internal static void Evaluate(IR2GuideStep step)
        {
            // Totals include both automatic and manual tasks.
            int total = step.Tasks.Count;
            int done = step.Tasks.Count(t => t.Done);
            int automaticPending = step.Tasks.Count(t => t.Automatic && !t.Done);
            // Only CHECK can go stale, and it stays stale while any automatic check fails, even if
            // every manual task is ticked.
            if (step.Id == Checks && automaticPending > 0)
            {
                step.State = IR2StepState.Stale;
                step.StateText = automaticPending + " por revisar";
            }
            else if (total > 0 && done == total)
            {
                step.State = IR2StepState.Approved;
                step.StateText = "Hecho";
            }
            else
            {
                // Shows progress over all tasks, for example "3 de 5".
                step.State = IR2StepState.Manual;
                step.StateText = done + " de " + total;
            }
        }

        internal static IR2GuideStep Step(List<IR2GuideStep> steps, string id, string summary, string where,
            string actionKey = null, string actionText = null, string title = null)
        {
            // Order is the 1-based position at creation, so it follows the call order in Build; a
            // non-null title overrides the table title.
            var step = new IR2GuideStep
            {
                Id = id, Order = steps.Count + 1, Title = title ?? StepTitle(id),
                Summary = summary, Where = where, ActionKey = actionKey, ActionText = actionText,
            };
            steps.Add(step);
            return step;
        }

        internal static void Task(IR2GuideStep step, string id, string text)
        {
            // Manual tasks start as not done; Build later sets Done from the ticked keys.
            step.Tasks.Add(new IR2GuideTask { Key = TaskKey(step.Id, id), Text = text });
        }

        internal static void Auto(IR2GuideStep step, string id, string text, bool done, string note = null)
        {
            // Automatic tasks keep their computed Done and optional note; Build's tick loop skips
            // them.
            step.Tasks.Add(new IR2GuideTask { Key = TaskKey(step.Id, id), Text = text, Done = done, Automatic = true, Note = note });
        }
    }
}
