using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>One step of a preparation guide (IR-2, IT-1, IR-17, 609).</summary>
    public sealed class IR2GuideStep
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Where { get; set; }
        /// <summary>Key of the editor the step's «Abrir» button opens; null hides the button.</summary>
        public string ActionKey { get; set; }
        public string ActionText { get; set; }
        public string Detail { get; set; }
        public IR2StepState State { get; set; }
        public string StateText { get; set; }
        public List<IR2GuideTask> Tasks { get; set; } = new List<IR2GuideTask>();
    }

    /// <summary>A task of a guide step: automatic ones are computed from saved data, the others are ticked by hand.</summary>
    public sealed class IR2GuideTask
    {
        public string Key { get; set; }
        public string Text { get; set; }
        public bool Done { get; set; }
        public bool Automatic { get; set; }
        public string Note { get; set; }
        public string Label { get { return string.IsNullOrEmpty(Note) ? Text : Text + " (" + Note + ")"; } }
    }

    /// <summary>Saved state of one annex of the IR-2: whether it has runs and its latest approval.</summary>
    public sealed class IR2StepStatus
    {
        public bool HasRuns { get; set; }
        public int? ApprovedRevision { get; set; }
        public DateTime? ApprovedAt { get; set; }
    }

    /// <summary>Data of the program that the IR-2 guide reads besides the annex runs.</summary>
    public sealed class IR2GuideFacts
    {
        public string CompanyRnc { get; set; }
        public string CompanyName { get; set; }
        public int SalesDocuments { get; set; }
        public int PurchaseDocuments { get; set; }
        public int MonthsWithFormats { get; set; }
    }

    /// <summary>
    /// Order of the IR-2 annexes (A-1, D, B-1, G/E and liquidation, J and ACTIVO, H) with the
    /// state of each one's runs. An annex waits for the approved annexes it links, and an
    /// approval older than one of those goes stale: it was made with figures that changed.
    /// </summary>
    public static class IR2Guide
    {
        public const string Prep = "PREP";
        public const string Draft = "GENERATE";
        public const string Filing = "FILE";

        /// <summary>Annex steps in filling order: key, title, the approved annexes it links, where it is done.</summary>
        private static readonly string[][] Annexes =
        {
            new[] { "A1", "Balance general A-1", "", "Balance A-1" },
            new[] { "D", "Anexos D, D-1 y D-2", "A1", "Anexos D" },
            new[] { "B1", "Estado de resultados B-1", "A1,D", "Estado de resultados B-1" },
            new[] { "LIQ", "Anexos G y E y liquidación", "B1,D", "Liquidación IR-2" },
            new[] { "JACT", "Anexo J e impuesto a los activos", "A1,LIQ", "Anexo J y ACTIVO" },
            new[] { "H", "Anexos H-1 y H-2", "", "Anexos H" },
        };

        public static List<IR2GuideStep> Build(int year, IDictionary<string, IR2StepStatus> statuses, IR2GuideFacts facts,
            ICollection<string> doneTasks)
        {
            statuses = statuses ?? new Dictionary<string, IR2StepStatus>();
            facts = facts ?? new IR2GuideFacts();
            doneTasks = doneTasks ?? new List<string>();
            var steps = new List<IR2GuideStep>();

            var prep = IT1Guide.Step(steps, Prep, "Datos del ejercicio " + year + " que los anexos toman del programa y de QuickBooks.",
                "Ajustes de empresa; formatos 606 y 607 del programa", "COMPANY", "Ajustes de empresa", "Preparación del ejercicio");
            IT1Guide.Auto(prep, "RNC", "RNC y razón social en Ajustes de empresa" +
                (string.IsNullOrWhiteSpace(facts.CompanyRnc) ? " (falta el RNC)" : ": " + facts.CompanyRnc + " · " + facts.CompanyName),
                !string.IsNullOrWhiteSpace(facts.CompanyRnc) && !string.IsNullOrWhiteSpace(facts.CompanyName));
            IT1Guide.Auto(prep, "FORMATS", "Formatos 606 y 607 guardados de los 12 meses (" + facts.MonthsWithFormats + " de 12; "
                + facts.SalesDocuments + " ventas y " + facts.PurchaseDocuments + " compras)", facts.MonthsWithFormats == 12);
            IT1Guide.Task(prep, "CLOSE", "Cierre contable del ejercicio en QuickBooks: conciliaciones, depreciación e inventario final registrados.");

            var stepOf = new Dictionary<string, IR2GuideStep>();
            foreach (string[] annex in Annexes)
            {
                IR2StepStatus status = Status(statuses, annex[0]);
                string[] links = annex[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var step = IT1Guide.Step(steps, annex[0], links.Length == 0 ? "Se prepara con los saldos del ejercicio."
                    : "Toma los importes aprobados de " + string.Join(" y ", links.Select(l => stepOf[l].Title)) + ".",
                    "Declaración fiscal › IR-2 › «" + annex[3] + "»", annex[0], annex[3], annex[1]);
                stepOf[annex[0]] = step;
                IT1Guide.Auto(step, "APPROVED", status.ApprovedRevision.HasValue
                    ? "Aprobado, revisión " + status.ApprovedRevision.Value + (status.ApprovedAt.HasValue ? " del " + status.ApprovedAt.Value.ToString("dd/MM/yyyy HH:mm") : string.Empty)
                    : "Generado y aprobado", status.ApprovedRevision.HasValue);

                List<string> missing = links.Where(l => !Status(statuses, l).ApprovedRevision.HasValue).ToList();
                // A link approved after this annex means the approval was made with older figures.
                List<string> newer = links.Where(l => Status(statuses, l).ApprovedAt > status.ApprovedAt).ToList();
                if (status.ApprovedRevision.HasValue && newer.Count > 0)
                {
                    step.State = IR2StepState.Stale;
                    step.StateText = "Por revisar: " + string.Join(", ", newer.Select(l => stepOf[l].Title)) + " se aprobó después. Genere y apruebe otra vez.";
                }
                else if (status.ApprovedRevision.HasValue)
                {
                    step.State = IR2StepState.Approved;
                    step.StateText = "Aprobado (revisión " + status.ApprovedRevision.Value + ")";
                }
                else if (status.HasRuns)
                {
                    step.State = IR2StepState.Draft;
                    step.StateText = "Borrador sin aprobar";
                }
                else if (missing.Count > 0)
                {
                    step.State = IR2StepState.Waiting;
                    step.StateText = "Espera: " + string.Join(", ", missing.Select(l => stepOf[l].Title)) + " sin aprobar";
                }
                else
                {
                    step.State = IR2StepState.Pending;
                    step.StateText = "Pendiente";
                }
            }

            var draft = IT1Guide.Step(steps, Draft, "Genera el borrador del IR-2 con los anexos aprobados y muestra lo que falta.",
                "Botón «Generar borrador» de esta ventana", Draft, "Generar borrador", "Generar y exportar el borrador");
            IT1Guide.Task(draft, "EXPORT", "Exporte el Excel o el PDF y revíselo con el contador.");

            // The IR-2 is due 120 days after the close of the fiscal year; a weekend moves it to Monday.
            DateTime due = new DateTime(year, 12, 31).AddDays(120);
            while (due.DayOfWeek == DayOfWeek.Saturday || due.DayOfWeek == DayOfWeek.Sunday)
                due = due.AddDays(1);
            var filing = IT1Guide.Step(steps, Filing, "El programa no presenta ni paga. Esto se hace en la Oficina Virtual.",
                "Oficina Virtual › Declaraciones juradas › IR-2", null, null, "Presentación y pago");
            IT1Guide.Task(filing, "COPY", "Copie los anexos aprobados y el borrador en la declaración y compare los totales.");
            IT1Guide.Task(filing, "PAY", "Presente y pague a más tardar el " + due.ToString("dd/MM/yyyy") + ".");
            IT1Guide.Task(filing, "ACK", "Guarde el acuse y el recibo de pago.");
            filing.Detail = "Fecha límite: " + due.ToString("dd/MM/yyyy") + " (120 días después del cierre).";

            foreach (var step in steps)
            {
                foreach (var task in step.Tasks.Where(t => !t.Automatic))
                    task.Done = doneTasks.Contains(task.Key);
                // The annex steps keep the state of their runs; the others count their tasks.
                if (!stepOf.ContainsKey(step.Id))
                {
                    int done = step.Tasks.Count(t => t.Done);
                    step.State = IR2StepState.Manual;
                    step.StateText = done + " de " + step.Tasks.Count;
                }
            }
            return steps;
        }

        private static IR2StepStatus Status(IDictionary<string, IR2StepStatus> statuses, string key)
        {
            IR2StepStatus status;
            return statuses.TryGetValue(key, out status) && status != null ? status : new IR2StepStatus();
        }
    }
}
