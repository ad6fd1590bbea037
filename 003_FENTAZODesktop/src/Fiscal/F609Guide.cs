/*
 * Turns stored facts about one month's 609 (payments abroad) into an ordered checklist of guide
 * steps: preparation, query, validations, file and submission, and the link to the IR-17. Build
 * creates each step through IT1Guide.Step, which receives the shared list. It then attaches
 * automatic checks whose pass/fail comes from the facts, and manual tasks that the user ticks off.
 * Due dates for the 609 and the IR-17 come from IT1Guide.DueDate. After every step exists, Build
 * copies the user's completed task keys onto the manual tasks and only then asks IT1Guide.Evaluate
 * to judge each step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Steps of the 609 guide: preparation, query, validations, submission
    /// and the relation to the IR-17.</summary>
    public static class F609Guide
    {
        /// <summary>
        /// Day of the month on which the 609 falls due.
        /// </summary>
        public const int DueDay = 15;

        /// <summary>
        /// Keys of the five steps that Build creates, listed in the order the steps are added.
        /// </summary>
        public const string Prep = "PREP";
        public const string Query = "QUERY";
        public const string Checks = "CHECK";
        public const string Send = "SEND";
        public const string Ir17 = "IR17";

        /// <summary>
        /// Returns the steps in a fixed order. The done state of a manual task comes only from
        /// doneTasks, and an automatic check's state comes only from facts. The month is 1-based
        /// and is used both in labels and in the TXT file name.
        /// </summary>
        public static List<IR2GuideStep> Build(int year, int month, F609GuideFacts facts, ICollection<string> doneTasks)
        {
            // A null argument becomes an empty one, so every automatic check simply fails and
            // every manual task reads as not done, rather than throwing.
            facts = facts ?? new F609GuideFacts();
            doneTasks = doneTasks ?? new List<string>();

            var steps = new List<IR2GuideStep>();
            // The label is the two-digit month, then the year; month 3 gives "03/" followed by the
            // year.
            string period = month.ToString("00") + "/" + year;
            DateTime dueDate = IT1Guide.DueDate(year, month, 15);
            // The ISR of the 609 is paid with the IR-17, due on day 10.
            DateTime ir17Date = IT1Guide.DueDate(year, month, 10);
            // Only digits are kept, so dashes or spaces in the stored setting do not affect the
            // length test below. The same digits are used in the TXT file name.
            string rnc = new string((facts.CompanyRnc ?? string.Empty).Where(char.IsDigit).ToArray());

            IR2GuideStep prep = IT1Guide.Step(steps, Prep,
                "Datos que QuickBooks no guarda y el 609 exige.",
                "Botón «Proveedores del exterior» de la ventana del 609", "VENDORS", "Proveedores del exterior",
                "Preparación");
            // A 9-digit value is validated as an RNC and an 11-digit value as a cédula. Any other
            // length, including empty, fails the check.
            IT1Guide.Auto(prep, "RNC", "RNC o cédula de la empresa válido (la DGII verifica el dígito)" + (rnc.Length == 0 ? " (falta en Ajustes de empresa)" : ": " + rnc),
                rnc.Length == 9 ? HAnnexValidator.IsValidRnc(rnc) : rnc.Length == 11 && HAnnexValidator.IsValidCedula(rnc), null);
            // This check passes only when at least one foreign vendor is marked and none is
            // incomplete. The hint to mark vendors appears only when there are none.
            IT1Guide.Auto(prep, "VENDORS", "Proveedores del exterior marcados en FentaZo: " + facts.ForeignVendors +
                (facts.IncompleteVendors > 0 ? " (" + facts.IncompleteVendors + " sin ID tributaria, país o detalle del servicio)" : string.Empty),
                facts.ForeignVendors > 0 && facts.IncompleteVendors == 0,
                facts.ForeignVendors == 0 ? "Marque los proveedores del exterior; FentaZo sugiere los que tienen otra moneda o país en QuickBooks." : null);
            IT1Guide.Auto(prep, "ISR-ACCOUNT", "Cuenta de retención de ISR a pagos al exterior marcada (" + facts.IsrAccounts + ")",
                facts.IsrAccounts > 0, facts.IsrAccounts == 0 ? "Sin esta cuenta el ISR retenido sale en cero." : null);
            IT1Guide.Task(prep, "B17", "Cada pago al exterior tiene su comprobante B17 (o E47) registrado en QuickBooks: va también en el 606, pero sin la retención de ISR.");
            IT1Guide.Task(prep, "RELATED", "Parte relacionada marcada según el Art. 281 del Código Tributario (párrafos I y IV).");
            // The Ley 30-26 task is added only when this period selects that rule set, so earlier
            // months never show it.
            if (IR17CalculationService.SelectRuleSet(year, month) == "IR17-2026-07")
            {
                IT1Guide.Task(prep, "LEY30-26", "Ley 30-26: regalías (casilla 22), software, publicidad en línea y almacenamiento (23) al 15 %; remesas mayores a RD$1,000 millones (24) al 30 %. Elija la casilla en la ficha del proveedor si no es la sugerida.");
            }

            IR2GuideStep query = IT1Guide.Step(steps, Query, "Facturas pagadas, cheques y cargos de tarjeta del mes a proveedores del exterior. La fecha del pago es la fecha de retención.",
                "Botón «Consultar QuickBooks» y luego «Guardar»", Query, "Consultar QuickBooks", "Consultar y guardar el mes");
            // Without a saved period the text gives no date or totals, and the check fails.
            IT1Guide.Auto(query, "SAVED", facts.Period == null
                ? "609 de " + period + " guardado en FentaZo"
                : "609 de " + period + " guardado el " + facts.Period.SavedAt.ToString("dd/MM/yyyy HH:mm") + ": " + facts.Period.Records + " pagos, ISR RD$" + IT1Checks.N(facts.Period.TotalIsr),
                facts.Period != null, null);

            IR2GuideStep checks = IT1Guide.Step(steps, Checks, "Reglas de la herramienta oficial de la DGII y cruces con el 606 y el IR-17.",
                "Esta guía (botón Actualizar)", null, null, "Validaciones");
            // With nothing saved, this step gets only a detail message and no automatic checks, so
            // Evaluate judges it with no checks at all.
            if (facts.Period == null)
            {
                checks.Detail = "Consulte y guarde el mes para validar.";
            }
            else
            {
                int withErrors;
                int otherRate;
                int noIsr;
                // The detail lists at most three distinct error messages, joined with spaces,
                // taken from the invalid records in list order.
                withErrors = facts.Records.Count(r => !r.IsValid);
                IT1Guide.Auto(checks, "DGII", "Todos los registros pasan las validaciones de la herramienta de la DGII", withErrors == 0,
                    withErrors == 0 ? null : withErrors + " registros con errores: " + string.Join(" ", facts.Records.Where(r => !r.IsValid).SelectMany(r => r.Errors).Distinct().Take(3)));
                // A record counts as having another rate when any of its warnings begins with this
                // exact text, compared ordinally. Changing the warning wording elsewhere would
                // silently zero this count.
                otherRate = facts.Records.Count(r => r.Warnings.Any(w => w.StartsWith("El ISR retenido no es", StringComparison.Ordinal)));
                IT1Guide.Auto(checks, "TASA", "El ISR retenido es la tasa de su casilla del IR-17 sobre la renta presunta", otherRate == 0,
                    otherRate == 0 ? null : otherRate + " pagos con otra tasa: revise la casilla en la ficha del proveedor o la retención en QuickBooks.");
                // Only an exact zero counts; any positive withholding, however small, passes.
                noIsr = facts.Records.Count(r => r.IsrWithheld == 0);
                IT1Guide.Auto(checks, "SIN-ISR", "Todos los pagos tienen ISR retenido", noIsr == 0,
                    noIsr == 0 ? null : noIsr + " pagos sin retención: confirme exención o convenio (anexo R9C del IR-17).");
                // The limit is inclusive: exactly 5000 records passes and 5001 fails.
                IT1Guide.Auto(checks, "LIMITE", "No pasa de " + 5000.ToString("N0") + " registros",
                    facts.Records.Count <= 5000, null);
                IT1Guide.Auto(checks, "606", "Las facturas del 609 están en el 606 del mes (comprobante B17)",
                    facts.BillsMissingIn606 == 0, facts.BillsMissingIn606 == 0 ? null : facts.BillsMissingIn606 + " facturas del 609 no están en el 606 guardado.");
                IT1Guide.Auto(checks, "606-ISR", "El 606 no incluye la retención de ISR de los pagos al exterior",
                    facts.BillsWithIsrIn606 == 0, facts.BillsWithIsrIn606 == 0 ? null : facts.BillsWithIsrIn606 + " facturas del 609 llevan ISR retenido en el 606: la DGII pide reportarlo solo en el 609 y el IR-17.");
            }

            IR2GuideStep send = IT1Guide.Step(steps, Send, "El programa genera el TXT; el envío se hace en la Oficina Virtual.",
                "Botón «Generar TXT» y Oficina Virtual › Enviar archivos › 609 – Pagos al exterior", "TXT", "Generar TXT", "Archivo y envío");
            // The check passes only after a TXT has been generated for the saved period. The name
            // shown is built from the RNC digits, a four-digit year and a two-digit month.
            IT1Guide.Auto(send, "TXT", facts.Period == null || facts.Period.TxtAt == null ? "TXT generado con los datos guardados"
                : "TXT generado el " + facts.Period.TxtAt.Value.ToString("dd/MM/yyyy HH:mm") + " (DGII_F_609_" + rnc + "_" + year.ToString("0000") + month.ToString("00") + ".txt)",
                facts.Period != null && facts.Period.TxtAt != null, null);
            IT1Guide.Task(send, "UPLOAD", "Envíe el TXT a más tardar el " + dueDate.ToString("dd/MM/yyyy") + " y guarde el «Resumen de envío de datos».");
            IT1Guide.Task(send, "RECTIFY", "Si corrige un pago después de enviar, regenere y reenvíe el 609 del período.");
            // When IT1Guide.MonthsLate returns zero, the detail shows the days left until the due
            // date, counted from today's date. Otherwise it shows the overdue notice.
            if (IT1Guide.MonthsLate(dueDate, facts.Today) == 0)
            {
                send.Detail = "Fecha límite del 609: " + dueDate.ToString("dd/MM/yyyy") + " (" + ((dueDate - facts.Today.Date).Days) + " días).";
            }
            else
            {
                send.Detail = "Vencido el " + dueDate.ToString("dd/MM/yyyy") + ": el envío tardío de formatos tiene sanción por incumplimiento de deberes formales.";
            }

            IR2GuideStep link = IT1Guide.Step(steps, Ir17, "El ISR retenido del 609 se declara y paga en el IR-17, que vence antes (día 10).",
                "Declaración fiscal › IR-17", null, null, "Relación con el IR-17");
            // The cross-check exists only when the saved 609 has a positive ISR total; with zero
            // ISR, only the payment task remains.
            if (facts.Period != null && facts.Period.TotalIsr > 0)
            {
                // One cent of tolerance applies: a 609 total of 1000.00 against IR-17 boxes of
                // 999.99 gives 1000.00 >= 1000.00 and passes, while 999.98 fails. A null IR-17
                // total always fails and shows the hint to generate the draft.
                IT1Guide.Auto(link, "INCLUDED", "El borrador IR-17 del mes incluye el ISR del 609 (RD$" + IT1Checks.N(facts.Period.TotalIsr) + ")" +
                    (facts.Ir17ForeignIsr != null ? "; casillas de pagos al exterior: RD$" + IT1Checks.N(facts.Ir17ForeignIsr.Value) : string.Empty),
                    facts.Ir17ForeignIsr != null && facts.Ir17ForeignIsr.Value + 0.01m >= facts.Period.TotalIsr,
                    facts.Ir17ForeignIsr == null ? "Genere el borrador del IR-17 del mes después de guardar el 609." : null);
            }
            IT1Guide.Task(link, "PAY", "Pague el IR-17 a más tardar el " + ir17Date.ToString("dd/MM/yyyy") + "; el 609 se envía después, hasta el día 15.");

            // Done flags must be set before Evaluate runs, because the step is judged on its
            // tasks' final state. Automatic checks are skipped here so that stored keys cannot
            // override them.
            foreach (IR2GuideStep step in steps)
            {
                foreach (IR2GuideTask task in step.Tasks.Where(t => !t.Automatic))
                {
                    task.Done = doneTasks.Contains(task.Key);
                }
                IT1Guide.Evaluate(step);
            }
            return steps;
        }
    }
}
