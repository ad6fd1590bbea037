using System;

namespace FENTAZO_Desktop.Fiscal
{
    // Un concepto de la F313 IR-17 con su tasa por versión del formulario.
    public sealed class Ir17Concept
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public decimal Rate2025 { get; set; }
        public decimal Rate2026 { get; set; }
        public string Code606 { get; set; }

        public decimal RateFor(string version)
        {
            // Only the exact, case-sensitive version "IR17-2026-07" uses Rate2026. Any other
            // value, including null, uses Rate2025.
            return string.Equals(version, "IR17-2026-07", StringComparison.Ordinal) ? Rate2026 : Rate2025;
        }
    }
}
