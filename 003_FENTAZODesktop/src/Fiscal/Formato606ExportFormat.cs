/*
 * Formats amounts and normalises ISR retention types for the 606 exports. Round2 is the common
 * step: FormatAmount and CsvInvariantAmount give fixed two decimals in invariant culture,
 * CsvGridAmount gives culture-specific grouped text quoted for CSV, and DgiiAmount drops trailing
 * zeros. IsrRetentionTypeCode turns either a numeric prefix or a descriptive label into a
 * two-digit code, first clearing "No Aplica" through NormalizeIsrRetentionType.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Utilitarios DGII 606: montos, CSV, TXT Oracle y formato del archivo <c>.606</c>.
    /// </summary>
    public static class Formato606ExportFormat
    {
        public static decimal Round2(decimal value)
        {
            // Rounds to two decimals, halves away from zero: 12.349 becomes 12.35 and -12.341
            // becomes -12.34, so negative credit-note amounts round symmetrically.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 1234.5 becomes "1234.50", with no thousands separator and a '.' decimal point whatever
        /// the machine culture.
        /// </summary>
        public static string FormatAmount(decimal value)
        {
            return Round2(value).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Tipo de retención ISR (1..9) como aparece en el Excel DGII.</summary>
        public static string NormalizeIsrRetentionType(string isrRetentionType)
        {
            // Blank input and "No Aplica" in any letter case both become an empty string; anything
            // else is returned trimmed.
            if (string.IsNullOrWhiteSpace(isrRetentionType)) return string.Empty;
            var t = isrRetentionType.Trim();
            return string.Equals(t, "No Aplica", StringComparison.OrdinalIgnoreCase) ? string.Empty : t;
        }

        /// <summary>
        /// Valor para TXT Oracle y DGII XML (<c>TipoRetencionISR</c>): código de dos dígitos
        /// («01» a «09») aunque en pantalla o clipboard venga el rubro completo.
        /// </summary>
        public static string IsrRetentionTypeCode(string isrRetentionType)
        {
            var normalized = NormalizeIsrRetentionType(isrRetentionType);
            if (normalized.Length == 0) return string.Empty;

            // A prefix of one or two digits counts only if it ends the string or is followed by a
            // non-digit: "4" and "04 - X" give "04", "123" is not read as a prefix, and "10 - X"
            // is outside 1..9 and falls through to text matching.
            int prefixLength = 0;
            while (prefixLength < normalized.Length && prefixLength < 2 && char.IsDigit(normalized[prefixLength]))
                prefixLength++;

            if (prefixLength > 0 && (prefixLength == normalized.Length || !char.IsDigit(normalized[prefixLength])))
            {
                int code = int.Parse(normalized.Substring(0, prefixLength), CultureInfo.InvariantCulture);
                if (code >= 1 && code <= 9)
                    return code.ToString("00", CultureInfo.InvariantCulture);
            }

            // Accents are removed and text upper-cased so spelling variants match. "PRESUNT" is
            // tested before "OTRAS RENTAS" because the label for code 04 contains both words.
            var text = QuitarTildes(normalized).ToUpperInvariant();
            if (text.Contains("ALQUILER")) return "01";
            if (text.Contains("HONORARIO")) return "02";
            if (text.Contains("PRESUNT")) return "04";
            if (text.Contains("OTRAS RENTAS")) return "03";
            if (text.Contains("INTERES") && text.Contains("JURIDICA")) return "05";
            if (text.Contains("INTERES") && text.Contains("FISICA")) return "06";
            if (text.Contains("PROVEEDORES DEL ESTADO")) return "07";
            if (text.Contains("JUEGOS")) return "08";

            // Unmatched text comes back unchanged rather than as a code, and MapIsrRetentionLabel
            // rejects it because it is not all digits.
            return normalized;
        }

        /// <summary>
        /// FormD splits "Ó" into "O" plus a combining accent, and dropping NonSpacingMark
        /// characters leaves the bare "O"; "Ñ" likewise becomes "N".
        /// </summary>
        private static string QuitarTildes(string valor)
        {
            var sb = new StringBuilder(valor.Length);
            var normalized = valor.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < normalized.Length; i++)
            {
                var c = normalized[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string CsvField(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Quotes are added only when a comma, quote, CR or LF is present; inner quotes are
            // always doubled, so a"b becomes "a""b" and 1,5 becomes "1,5" in quotes.
            bool requiresQuotes = value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r");
            value = value.Replace("\"", "\"\"");
            return requiresQuotes ? "\"" + value + "\"" : value;
        }

        /// <summary>
        /// A null culture falls back to the current culture; where N2 groups with commas, 1234.5
        /// becomes 1,234.50 and CsvField then wraps it in quotes.
        /// </summary>
        public static string CsvGridAmount(decimal value, CultureInfo culture)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            var formatted = Round2(value).ToString("N2", culture);
            return CsvField(formatted);
        }

        public static string CsvInvariantAmount(decimal value)
        {
            return FormatAmount(value);
        }

        /// <summary>Montos DGII en XML: sin ceros decimales sobrantes y sin separador de miles.</summary>
        public static string DgiiAmount(decimal value)
        {
            var rounded = Round2(value);
            if (rounded == 0m) return "0";
            return rounded.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
