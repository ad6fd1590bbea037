/*
 * Runs a fixed series of cross-checks over a DeclarationDraft's box amounts and counts and returns
 * one IT1Check per comparison, in a fixed order. Run reads each box through the draft's Amount
 * method and a local count helper. It compares values with Near, using either a fixed tolerance or
 * one that grows with the number of documents. Results are built through Check, which keeps Detail
 * only for failures. N formats the RD$ figures in the messages, and IT1Guide also uses it;
 * IT1Guide turns each result into an automatic task of its CHECK step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    // Validaciones del borrador del IT-1 (plantilla IT-1-2020). Son verificaciones de lo que el borrador
    // contiene, no consultas a la DGII: una diferencia indica que falta clasificar operaciones.
    public sealed class IT1Check
    {
        /// <summary>
        /// Short identifier such as "NCF" or "ITBIS"; IT1Guide uses it as the task id under the
        /// CHECK step, so it must stay unique within one Run.
        /// </summary>
        public string Key { get; set; }
        public string Title { get; set; }
        public bool Passed { get; set; }
        /// <summary>
        /// Null whenever Passed is true, because Check drops the detail text for passing checks.
        /// </summary>
        public string Detail { get; set; }
        /// <summary>
        /// Set to true by Run for every check except NCF, A11 and PROPORCION.
        /// </summary>
        public bool Warn { get; set; }
    }

    public static class IT1Checks
    {
        /// <summary>
        /// Returns an empty list for a null draft; otherwise nine checks in a fixed order, plus a
        /// tenth informational one when box A53 is nonzero.
        /// </summary>
        public static List<IT1Check> Run(DeclarationDraft draft)
        {
            var result = new List<IT1Check>();
            if (draft == null) return result;

            Func<string, decimal> amount = draft.Amount;
            // Treats a missing line, or a line with no Count, as zero, so the count-based checks
            // pass when the draft has nothing for that box.
            Func<string, int> count = box =>
            {
                var line = draft.Find(box);
                return line == null ? 0 : (line.Count ?? 0);
            };

            // The NCF check passes only when the CNCF count is zero; the failure text reports that
            // count together with the CNCF amount.
            int notAnexoA = count("CNCF");
            result.Add(Check("NCF", "Todas las ventas del 607 tienen casilla del Anexo A (NCF de tipo 01, 02, 03, 04, 12, 14, 15 o 16)",
                notAnexoA == 0,
                notAnexoA == 0 ? null : notAnexoA + " ventas por RD$" + N(amount("CNCF")) + " no entran en la casilla 11."));

            // Fixed RD$1 tolerance: 100.50 against 101.40 passes, while 100.00 against 101.01
            // fails.
            result.Add(Check("A11", "El total de operaciones (casilla 11) coincide con el subtotal del 607",
                Near(amount("A11"), amount("C607"), 1M),
                "Casilla 11: RD$" + N(amount("A11")) + " · subtotal 607: RD$" + N(amount("C607")) + ". La diferencia viene de ventas sin casilla o de las casillas 9 y 10."));

            result.Add(Check("A19", "Las formas de venta (casilla 19) suman el total del 607 con impuestos",
                Near(amount("A19"), amount("C607T"), 1M),
                "Casilla 19: RD$" + N(amount("A19")) + " · 607 con impuestos: RD$" + N(amount("C607T")) + ". Revise las columnas de forma de pago del 607.",
                warn: true));

            result.Add(Check("A26", "El total por tipo de ingreso (casilla 26) coincide con el total de operaciones (casilla 11)",
                Near(amount("A26"), amount("A11"), 1M),
                "Casilla 26: RD$" + N(amount("A26")) + " · casilla 11: RD$" + N(amount("A11")) + ".",
                warn: true));

            // One cent per 607 document, with a floor of RD$1: 50 documents give 1.00, and 250
            // give 2.50.
            decimal itbisTolerance = Math.Max(1M, count("C607") * 0.01M);
            result.Add(Check("ITBIS", "El ITBIS cobrado (casilla 21) coincide con el ITBIS facturado en el 607",
                Near(amount("21"), amount("C607I"), itbisTolerance),
                "Casilla 21: RD$" + N(amount("21")) + " · ITBIS del 607: RD$" + N(amount("C607I")) + ". Revise ventas exentas facturadas con ITBIS, tasas distintas del 18 % o exportaciones.",
                warn: true));

            // One-sided comparison: any amount to advance below the invoiced ITBIS passes, and up
            // to one cent above it is still allowed.
            result.Add(Check("ADELANTAR", "El ITBIS por adelantar del 606 no supera el ITBIS facturado",
                amount("C606A") <= amount("C606I") + 0.01M,
                "Por adelantar: RD$" + N(amount("C606A")) + " · facturado: RD$" + N(amount("C606I")) + ".",
                warn: true));

            int withheldUnmapped = count("CRET");
            result.Add(Check("RETENCIONES", "Todo el ITBIS retenido del 606 tiene casilla en la sección A del IT-1",
                withheldUnmapped == 0,
                withheldUnmapped == 0 ? null : withheldUnmapped + " compras con RD$" + N(amount("CRET")) + " retenidos no se pudieron clasificar. Captúrelos en la sección A.",
                warn: true));

            // The section A total is boxes 50, 51, 52 and 56; the tolerance follows the same
            // per-document rule as ITBIS but counts 606 documents (C606).
            decimal sectionA = amount("50") + amount("51") + amount("52") + amount("56");
            result.Add(Check("SECCION-A", "El ITBIS de la sección A coincide con el retenido en el 606",
                Near(sectionA, amount("CRETA"), Math.Max(1M, count("C606") * 0.01M)),
                "Casillas 50+51+52+56: RD$" + N(sectionA) + " · retenido del 606 clasificado: RD$" + N(amount("CRETA")) + ".",
                warn: true));

            int cn30NoRef = count("CNC30");
            result.Add(Check("NC30", "Todas las notas de crédito tienen la fecha de la factura que modifican (casilla 43)",
                cn30NoRef == 0,
                cn30NoRef == 0 ? null : cn30NoRef + " notas de crédito sin factura de origen en el 607 guardado.",
                warn: true));

            // Added only when A53 is nonzero, and always reported as passed.
            if (amount("A53") != 0)
                result.Add(Check("PROPORCION", "Proporcionalidad aplicada: coeficiente " + N(amount("A54")) + " %",
                    true,
                    "Se admite RD$" + N(amount("A55")) + " de RD$" + N(amount("A53")) + " sujeto a proporcionalidad."));

            return result;
        }

        private static IT1Check Check(string key, string title, bool passed, string detail, bool warn = false)
        {
            return new IT1Check { Key = key, Title = title, Passed = passed, Detail = passed ? null : detail, Warn = warn };
        }

        private static bool Near(decimal x, decimal y, decimal tolerance)
        {
            // Inclusive bound: a difference exactly equal to the tolerance passes.
            return Math.Abs(x - y) <= tolerance;
        }

        public static string N(decimal value)
        {
            // Two decimals with es-DO group and decimal separators, whatever culture the machine
            // runs under.
            return value.ToString("N2", CultureInfo.GetCultureInfo("es-DO"));
        }
    }
}
