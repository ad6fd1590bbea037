using System;
using System.Collections.Generic;

namespace FENTAZO_Desktop.Fiscal
{
    // ---------------------------------------------------------------------
    // Núcleo común de las liquidaciones propias.
    // ---------------------------------------------------------------------

    /// <summary>Contexto de integración de las liquidaciones: correspondencias de origen y sus etiquetas.</summary>
    public sealed class LiquidationContext
    {
        public int FiscalYear { get; set; }
        /// <summary>«Rubro:forma-código» → importe.</summary>
        public Dictionary<string, decimal> Links { get; set; } = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Etiqueta material de cada link.</summary>
        public Dictionary<string, string> LinkLabels { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Entradas manuales de una liquidación («forma:código» → importe).</summary>
    public sealed class LiquidationInputs
    {
        public Dictionary<string, decimal> Values { get; set; } = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Resultado de la liquidación IR-2 con sus casillas principales.</summary>
    public sealed class LiquidationReport : WorksheetReport
    {
        /// <summary>
        /// These read through Amount, so a box that was never placed yields 0 rather than an error.
        /// </summary>
        public decimal TaxableIncome => Amount("IR-2:11");
        public decimal TaxLiquidated => Amount("IR-2:12");
        /// <summary>
        /// The box holds a percentage, so a value of 25 gives 0.25.
        /// </summary>
        public decimal TaxRate => Amount("IR-2:12-RATE") / 100m;
        public decimal AmountDue => Amount("IR-2:31");
        public decimal CreditBalance => Amount("IR-2:24");
        public decimal NewCreditBalance => Amount("IR-2:33");
    }
}
