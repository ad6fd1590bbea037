/*
 * Applies DGII 607 sales rules to single documents: deriving the voucher type from the NCF prefix,
 * naming that type, deciding whether a document is a credit note and signing amounts to match.
 * TipoComprobante feeds DescripcionTipoComprobante, and EsNotaCredito drives the sign used by
 * ImporteConSigno and, through it, ImporteMonedaExtranjera. The exchange-rate average is a
 * separate helper over many rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Rules for the DGII 607 (sales) TXT: voucher type, its description,
    /// credit-note sign and average foreign exchange rate.
    /// </summary>
    public static class Formato607Totals
    {
        /// <summary>
        /// Rates of 1 or less are treated as local currency and left out; with none left the result
        /// is 0, e.g. 1, 58.5 and 59.5 average to 59.
        /// </summary>
        public static decimal TasaCambioPromedioExtranjera(IEnumerable<decimal> tasas) =>
            (tasas ?? Enumerable.Empty<decimal>()).Where(tasa => tasa > 1m).DefaultIfEmpty(0m).Average();

        public static string TipoComprobante(string ncf)
        {
            // NCFs shorter than three characters, including null or blank ones, map to "000",
            // which the description shows as having no NCF.
            var prefix = (ncf ?? string.Empty).Trim().ToUpperInvariant();
            return prefix.Length >= 3 ? prefix.Substring(0, 3) : "000";
        }

        public static string DescripcionTipoComprobante(string tipoComprobante)
        {
            var normalized = (tipoComprobante ?? string.Empty).Trim().ToUpperInvariant();

            // Two-character codes get a trailing zero, so "00" becomes "000"; any code not listed
            // returns "Tipo X (No clasificado)" with the normalized code.
            if (normalized.Length == 2) normalized += "0";
            switch (normalized)
            {
                // Fiscales
                case "B01": return "Factura de crédito Fiscal";
                case "B02": return "Factura de consumo";
                case "B03": return "Nota de débito";
                case "B04": return "Nota de crédito";
                case "B11": return "Comprobante de compras";
                case "B12": return "Registro Único de Ingresos";
                case "B13": return "Gastos menores";
                case "B14": return "Regímenes especiales";
                case "B15": return "Gubernamental";
                case "B16": return "Exportaciones";
                case "B17": return "Pagos al exterior";
                // e-CF
                case "E31": return "Factura de crédito Fiscal (e-CF)";
                case "E32": return "Factura de consumo (e-CF)";
                case "E33": return "Nota de débito (e-CF)";
                case "E34": return "Nota de crédito (e-CF)";
                case "E41": return "Comprobante de compras (e-CF)";
                case "E43": return "Gastos menores (e-CF)";
                case "E44": return "Regímenes especiales (e-CF)";
                case "E45": return "Gubernamental (e-CF)";
                case "E46": return "Exportaciones (e-CF)";
                case "E47": return "Pagos al exterior (e-CF)";
                case "000": return "Sin NCF";
                default: return "Tipo " + normalized + " (No clasificado)";
            }
        }

        public static bool EsNotaCredito(string ncf, string documentType)
        {
            var prefix = (ncf ?? string.Empty).Trim().ToUpperInvariant();
            // The NCF prefix decides first; the document type text is consulted only when the
            // prefix is not B04 or E34.
            if (prefix.StartsWith("B04") || prefix.StartsWith("E34")) return true;
            // Decomposing accents and keeping only letters reduces "Nota de Crédito" to
            // "notadecredito" and "Credit Memo" to "creditmemo", so spacing, punctuation, accents
            // and case do not matter.
            var normalizedType = new string((documentType ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD)
                .Where(char.IsLetter)
                .ToArray()).ToLowerInvariant();
            return normalizedType.Contains("notadecredito") || normalizedType.Contains("creditmemo");
        }

        /// <summary>
        /// A foreign-currency amount is reported only when the rate is above 1, matching the
        /// average's filter, and is otherwise 0; e.g. 100 at rate 58 on a B04 NCF gives -100.
        /// </summary>
        public static decimal ImporteMonedaExtranjera(string ncf, string documentType, decimal importeOriginal, decimal tasaCambio) =>
            tasaCambio > 1m ? ImporteConSigno(ncf, documentType, importeOriginal) : 0m;

        // Nota de crédito = -, nota de débito / factura = +.
        public static decimal ImporteConSigno(string ncf, string documentType, decimal importeLocal) =>
            (EsNotaCredito(ncf, documentType) ? -1m : 1m) * Math.Abs(importeLocal);
    }
}
