using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    // ---------------------------------------------------------------------
    // Núcleo común de las hojas de trabajo.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Resultado de una hoja de trabajo: casillas e incidencias. Las casillas
    /// se leen por su clave «forma:código».
    /// </summary>
    public abstract class WorksheetReport
    {
        public int FiscalYear { get; set; }
        public string CatalogVersion { get; set; }
        public DateTime GeneratedAt { get; set; }
        public string GeneratedBy { get; set; }

        public List<WorksheetLine> Lines { get; set; } = new List<WorksheetLine>();
        public List<A1Issue> Issues { get; set; } = new List<A1Issue>();

        /// <summary>
        /// Approval is blocked only by Blocking issues, so warnings never block it, and an empty
        /// list allows approval.
        /// </summary>
        public bool CanApprove => !Issues.Any(i => i.Severity == A1IssueSeverity.Blocking);
        public IEnumerable<A1Issue> BlockingIssues => Issues.Where(i => i.Severity == A1IssueSeverity.Blocking);
        public IEnumerable<A1Issue> Warnings => Issues.Where(i => i.Severity == A1IssueSeverity.Warning);

        /// <summary>Busca una casilla por su clave «forma:código»; null si no existe.</summary>
        public WorksheetLine Find(string key)
            => Lines.FirstOrDefault(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));

        public decimal Amount(string key)
        {
            var l = Find(key);
            // An absent box reads as 0, the same as a box placed with zero.
            return l == null ? 0m : l.Amount;
        }

        /// <summary>
        /// This form match is case-sensitive, unlike the match in Find.
        /// </summary>
        public IEnumerable<WorksheetLine> Form(string form)
            => Lines.Where(l => l.Form == form).OrderBy(l => l.Order);
    }

    /// <summary>
    /// Base para los motores de las hojas propias. Centraliza las entradas manuales, los
    /// valores vinculados, el redondeo, el orden de las líneas y las incidencias.
    /// </summary>
    public abstract class WorksheetBuilder
    {
        private readonly IDictionary<string, decimal> _inputs;
        private readonly IDictionary<string, decimal> _links;
        private readonly WorksheetReport _report;
        private int _order;
        private readonly Dictionary<string, decimal> _values = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Orígenes sin dato (se reportan como un aviso único).</summary>
        protected List<string> Missing { get; } = new List<string>();

        protected WorksheetBuilder(WorksheetReport report, IDictionary<string, decimal> inputs, IDictionary<string, decimal> links)
        {
            _report = report;
            // A null argument gets a case-insensitive dictionary. A dictionary that is passed in
            // keeps its own comparer for key lookups.
            _inputs = inputs ?? new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            _links = links ?? new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Correspondencias del contexto «rubro:forma-código» → valor (sin redondear).</summary>
        protected decimal? Link(string key) => _links.TryGetValue(key, out var v) ? v : (decimal?)null;

        /// <summary>True si existe algún dato de un origen concreto (por prefijo de rubro o de casilla).</summary>
        protected bool HasLinks(string prefix) => _links.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Indica si existe una entrada manual para <paramref name="form"/> + <paramref name="code"/>,
        /// sin usar valores de enlace como sustituto.
        /// </summary>
        protected bool HasInput(string form, string code) => _inputs.ContainsKey(form + ":" + code);

        /// <summary>Suma los valores presentes; null sólo si ninguno está presente.</summary>
        protected static decimal? Sum(params decimal?[] values)
            => values.All(v => !v.HasValue) ? (decimal?)null : values.Sum(v => v ?? 0m);

        /// <summary>Diferencia a − b (un operando ausente cuenta como cero); null si faltan ambos.</summary>
        protected static decimal? Diff(decimal? a, decimal? b)
            => (a.HasValue || b.HasValue) ? (decimal?)((a ?? 0m) - (b ?? 0m)) : null;

        /// <summary>Valor ya redondeado y corregido de una casilla (0 si aún no se ha colocado).</summary>
        protected decimal V(string form, string code)
            => _values.TryGetValue(form + ":" + code, out var v) ? v : 0m;

        private WorksheetLine Add(string form, string code, string display, string column, string label,
            string section, WorksheetBoxKind kind, decimal amount, string source, bool overridden, bool exact)
        {
            var line = new WorksheetLine
            {
                Form = form,
                Key = form + ":" + code,
                Code = display,
                Column = column,
                Label = label,
                Section = section,
                Kind = kind,
                Amount = exact ? amount : FiscalMoney.Round(amount),
                Source = source,
                IsOverridden = overridden,
                Order = ++_order
            };
            // Later formulas read the rounded or overridden amount through V, not the raw input.
            // Placing the same key twice overwrites this value but adds a second line to the
            // report.
            _values[line.Key] = line.Amount;
            _report.Lines.Add(line);
            return line;
        }

        /// <summary>Casilla capturada (editable).</summary>
        protected WorksheetLine Input(string form, string code, string label, string section)
            => Input(form, code, code, null, label, section);

        protected WorksheetLine Input(string form, string code, string display, string column, string label, string section)
        {
            // With no entry, TryGetValue leaves v at 0, so the box is placed as zero.
            _inputs.TryGetValue(form + ":" + code, out var v);
            return Add(form, code, display, column, label, section, WorksheetBoxKind.Input, v, "Captura", false, false);
        }

        /// <summary>Casilla vinculada a un origen (admite corrección manual con traza).</summary>
        protected WorksheetLine Linked(string form, string code, string label, string section,
            decimal? link, string source)
            => Linked(form, code, code, null, label, section, link, source);

        protected WorksheetLine Linked(string form, string code, string display, string column, string label,
            string section, decimal? link, string source, bool withRow = false)
        {
            // Casilla opcional sin dato de origen: nace como dato capturable
            if (withRow && !link.HasValue)
                return Input(form, code, display, column, label, section);
            _inputs.TryGetValue(form + ":" + code, out var manual);
            // A manual entry always wins over the link, even when the link has a value. The link
            // value stays in the source text, for example «Manual; reemplaza «X» = 1,234.50», and
            // the line is flagged as overridden.
            if (_inputs.ContainsKey(form + ":" + code))
                return Add(form, code, display, column, label, section, WorksheetBoxKind.Linked, manual,
                           "Manual; reemplaza «" + source + "»" + (link.HasValue ? " = " + link.Value.ToString("N2") : string.Empty), true, false);
            // A missing link places 0 so dependent formulas keep working. The gap is noted in
            // Missing; for form "IR-2", display "12" and no column, the entry is "IR-2 12".
            if (!link.HasValue)
            {
                Missing.Add(form + " " + display + (column == null ? string.Empty : " " + column));
                return Add(form, code, display, column, label, section, WorksheetBoxKind.Linked, 0m, "Sin dato: " + source, false, false);
            }
            return Add(form, code, display, column, label, section, WorksheetBoxKind.Linked, link.Value, source, false, false);
        }

        /// <summary>Casilla calculada con su fórmula autoexplicativa.</summary>
        protected WorksheetLine Formula(string form, string code, string label, string section, string formula, decimal amount)
            => Formula(form, code, code, null, label, section, formula, amount);

        protected WorksheetLine Formula(string form, string code, string display, string column, string label, string section, string formula, decimal amount)
            => Add(form, code, display, column, label, section, WorksheetBoxKind.Formula, amount, formula, false, false);

        /// <summary>Fórmula expuesta sin redondear (p.ej., coeficientes de proporcionalidad).</summary>
        protected WorksheetLine Percent(string form, string code, string display, string column, string label, string section, string formula, decimal percent)
        {
            // exact is true here, so the value skips FiscalMoney.Round and keeps its full
            // precision.
            var l = Add(form, code, display, column, label, section, WorksheetBoxKind.Formula, percent, formula, false, true);
            l.IsPercent = true;
            return l;
        }

        protected void Block(string code, string message, string form, string box, decimal? difference = null)
            => _report.Issues.Add(new A1Issue
            {
                Severity = A1IssueSeverity.Blocking, Code = code, Message = message,
                BoxCode = form == null ? box : form + " " + box, Difference = difference
            });

        protected void Warn(string code, string message, string form, string box)
            => _report.Issues.Add(new A1Issue
            {
                Severity = A1IssueSeverity.Warning, Code = code, Message = message,
                BoxCode = form == null ? box : form + " " + box
            });

        /// <summary>Aviso único con todos los orígenes sin dato.</summary>
        protected void WarnMissingLinks()
        {
            // Call this after every Linked box has been placed; boxes placed later will not appear
            // in the warning.
            if (Missing.Count > 0)
                Warn("LINK_MISSING", "Sin dato de origen (capture o apruebe el anexo de origen): "
                    + string.Join(", ", Missing) + ".", null, null);
        }
    }
}
