/*
 * Reads a DGII Formato 606 purchases TXT back into typed rows, collecting problems as it goes
 * rather than stopping at the first bad detail line. ParseFile decodes the bytes and splits them
 * into lines; Parse treats the first non-blank line as the pipe-separated header and each later
 * non-blank line as a 23-field detail row. ParseHeader fills the company RNC, period and declared
 * count on the shared result, and ParseRow validates each field, adding errors or warnings to that
 * same result and keeping the row only if it produced no new error. The remaining public methods
 * help resolve the Tipo de Bienes y Servicios label and code and guess goods versus services from
 * amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Lectura del TXT de DGII Formato 606: 23 campos, cabecera
    /// 606|RNC|AAAAMM|Cantidad. Lleva el TXT de vuelta a sus filas.
    /// </summary>
    public sealed class Formato606TxtImportResult
    {
        /// <summary>
        /// Only rows that produced no error are added here; rejected rows are left out but their
        /// messages stay in Errors.
        /// </summary>
        public List<Formato606TxtRow> Rows { get; } = new List<Formato606TxtRow>();
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public string CompanyRnc { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// Count taken from the header's fourth field; a mismatch with Rows.Count is reported only
        /// as a warning.
        /// </summary>
        public int DeclaredCount { get; set; }

        /// <summary>
        /// Year stays 0 unless the header parsed, so a file with a bad header or no accepted rows
        /// is never valid.
        /// </summary>
        public bool IsValid => Errors.Count == 0 && Year > 0 && Rows.Count > 0;

        /// <summary>
        /// Totals are recomputed on each access and cover accepted rows only.
        /// </summary>
        public decimal TotalInvoiced { get { decimal total = 0m; foreach (var r in Rows) total += r.TotalInvoicedAmount; return total; } }
        public decimal TotalItbis { get { decimal total = 0m; foreach (var r in Rows) total += r.ItbisInvoiced; return total; } }
    }

    public static class Formato606TxtImport
    {
        /// <summary>
        /// Each detail row must split into exactly this many pipe-separated fields, indexed 0 to
        /// 22.
        /// </summary>
        public const int FieldCount = 23;

        public static Formato606TxtImportResult ParseFile(string path)
        {
            var bytes = File.ReadAllBytes(path);
            string content;
            // The strict UTF-8 decoder throws on invalid byte sequences, which is what triggers
            // the fallback to the Windows-1252 code page.
            try { content = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { content = Encoding.GetEncoding(1252).GetString(bytes); }
            // A leading byte-order mark is removed so the header's first field compares equal to
            // "606".
            if (content.Length > 0 && content[0] == '\uFEFF') content = content.Substring(1);
            // Windows and lone carriage-return line endings are both normalized to a line feed
            // before splitting.
            return Parse(content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
        }

        public static Formato606TxtImportResult Parse(IEnumerable<string> lines)
        {
            var result = new Formato606TxtImportResult();
            // Counts every line, blank ones included, so messages point to the real line in the
            // file.
            int lineNumber = 0;
            bool headerSeen = false;

            foreach (var raw in lines ?? new string[0])
            {
                lineNumber++;
                var line = (raw ?? string.Empty).Trim();
                if (line.Length == 0) continue;

                if (!headerSeen)
                {
                    headerSeen = true;
                    // A bad header ends parsing at once and later lines are not read.
                    if (!ParseHeader(line, result)) return result;
                    continue;
                }

                ParseRow(line, lineNumber, result);
            }

            // Closing checks add at most one message: empty file, header but no rows and no
            // errors, or a declared count that differs from the accepted rows. The count check
            // runs only when there were no errors, e.g. a header declaring 5 with 4 clean rows
            // gives a warning.
            if (!headerSeen)
                result.Errors.Add("El archivo está vacío.");
            else if (result.Rows.Count == 0 && result.Errors.Count == 0)
                result.Errors.Add("El archivo no tiene líneas de detalle.");
            else if (result.Errors.Count == 0 && result.DeclaredCount != result.Rows.Count)
                result.Warnings.Add("La cabecera declara " + result.DeclaredCount + " registro(s) y el archivo trae " + result.Rows.Count + ".");

            return result;
        }

        private static bool ParseHeader(string line, Formato606TxtImportResult result)
        {
            var parts = line.Split('|');
            // Fields after the fourth are ignored; fewer than four, or a first field other than
            // 606, rejects the file.
            if (parts.Length < 4 || !string.Equals(parts[0].Trim(), "606", StringComparison.Ordinal))
            {
                result.Errors.Add("Línea 1: la cabecera debe ser 606|RNC|AAAAMM|cantidad. Este archivo no parece un TXT del Formato 606.");
                return false;
            }

            var rnc = parts[1].Trim();
            if (!IsDigits(rnc) || (rnc.Length != 9 && rnc.Length != 11))
            {
                result.Errors.Add("Línea 1: RNC de la cabecera inválido (" + rnc + "). Debe tener 9 u 11 dígitos.");
                return false;
            }

            var period = parts[2].Trim();
            // The period must be exactly six digits with year 2000 or later and month 1 to 12, so
            // "202413" and "199912" are both rejected.
            if (period.Length != 6
                || !IsDigits(period)
                || !int.TryParse(period.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var year)
                || !int.TryParse(period.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var month)
                || month < 1 || month > 12
                || year < 2000)
            {
                result.Errors.Add("Línea 1: período de la cabecera inválido (" + period + "). Debe ser AAAAMM.");
                return false;
            }

            // NumberStyles.None rejects signs and separators, so after trimming the count must be
            // plain digits.
            if (!int.TryParse(parts[3].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var declared))
            {
                result.Errors.Add("Línea 1: la cantidad de registros de la cabecera no es un número.");
                return false;
            }

            // Result fields are set only after every header check passed, leaving Year at 0
            // otherwise.
            result.CompanyRnc = rnc;
            result.Year = year;
            result.Month = month;
            result.DeclaredCount = declared;
            return true;
        }

        private static void ParseRow(string line, int lineNumber, Formato606TxtImportResult result)
        {
            var parts = line.Split('|');
            // A wrong field count is reported and the row is dropped without checking anything
            // else on it.
            if (parts.Length != FieldCount)
            {
                result.Errors.Add("Línea " + lineNumber + ": tiene " + parts.Length + " campos y deben ser " + FieldCount + ".");
                return;
            }

            // Errors added after this point belong to this row; comparing against this count at
            // the end decides whether the row is kept.
            int errorsBefore = result.Errors.Count;
            var row = new Formato606TxtRow
            {
                LineNumber = lineNumber,
                VendorTaxId = parts[0].Trim(),
                VendorTaxIdType = parts[1].Trim(),
                TipoBienesServicios = parts[2].Trim(),
                Ncf = parts[3].Trim(),
                ModifiedNcf = parts[4].Trim(),
                IsrRetentionType = parts[16].Trim(),
                PaymentMethod = parts[22].Trim()
            };

            if (!IsDigits(row.VendorTaxId) || (row.VendorTaxId.Length != 9 && row.VendorTaxId.Length != 11))
                result.Errors.Add("Línea " + lineNumber + ": RNC/cédula del proveedor inválido (" + row.VendorTaxId + ").");
            // A missing NCF is an error, but an unusual length is only a warning and the row can
            // still be kept.
            if (row.Ncf.Length == 0)
                result.Errors.Add("Línea " + lineNumber + ": falta el NCF.");
            else if (row.Ncf.Length != 11 && row.Ncf.Length != 13)
                result.Warnings.Add("Línea " + lineNumber + ": el NCF " + row.Ncf + " no tiene 11 ni 13 caracteres.");

            if (!TryParseDate(parts[5], out var documentDate))
                result.Errors.Add("Línea " + lineNumber + ": fecha del comprobante inválida (" + parts[5].Trim() + ").");
            row.DocumentDate = documentDate;

            // The payment date is optional: blank leaves PaymentDate unset, and only non-blank
            // text that fails the yyyyMMdd form is an error.
            if (parts[6].Trim().Length > 0)
            {
                if (TryParseDate(parts[6], out var paymentDate)) row.PaymentDate = paymentDate;
                else result.Errors.Add("Línea " + lineNumber + ": fecha de pago inválida (" + parts[6].Trim() + ").");
            }

            // Fields 16 and 22 are read as text above, so amounts skip from 15 to 17 and stop at
            // 21.
            row.ServicesAmount = Amount(parts[7], lineNumber, "servicios", result);
            row.GoodsAmount = Amount(parts[8], lineNumber, "bienes", result);
            row.TotalInvoicedAmount = Amount(parts[9], lineNumber, "total facturado", result);
            row.ItbisInvoiced = Amount(parts[10], lineNumber, "ITBIS facturado", result);
            row.ItbisRetained = Amount(parts[11], lineNumber, "ITBIS retenido", result);
            row.ItbisProportional = Amount(parts[12], lineNumber, "ITBIS proporcionalidad", result);
            row.ItbisCost = Amount(parts[13], lineNumber, "ITBIS al costo", result);
            row.ItbisAdvance = Amount(parts[14], lineNumber, "ITBIS por adelantar", result);
            row.ItbisReceived = Amount(parts[15], lineNumber, "ITBIS percibido", result);
            row.IsrRetentionAmount = Amount(parts[17], lineNumber, "retención ISR", result);
            row.IsrRetentionAdditionalAmount = Amount(parts[18], lineNumber, "ISR adicional/percibido", result);
            row.IscAmount = Amount(parts[19], lineNumber, "ISC", result);
            row.OtherTaxesAmount = Amount(parts[20], lineNumber, "otros impuestos", result);
            row.LegalTipAmount = Amount(parts[21], lineNumber, "propina legal", result);

            if (result.Errors.Count == errorsBefore)
                result.Rows.Add(row);
        }

        private static decimal Amount(string value, int lineNumber, string field, Formato606TxtImportResult result)
        {
            var text = (value ?? string.Empty).Trim();
            // Blank amount fields count as zero rather than as an error.
            if (text.Length == 0) return 0m;
            // Only an optional sign and a decimal point are allowed under the invariant culture,
            // so "-12.50" parses but "1,000.00" and "1e3" are errors.
            if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
            {
                result.Errors.Add("Línea " + lineNumber + ": monto inválido en " + field + " (" + text + ").");
                return 0m;
            }
            return amount;
        }

        /// <summary>
        /// Exact eight-digit year-month-day form, e.g. "20240315"; impossible dates such as
        /// "20240230" fail.
        /// </summary>
        private static bool TryParseDate(string value, out DateTime date) =>
            DateTime.TryParseExact((value ?? string.Empty).Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

        /// <summary>
        /// Accepts only ASCII 0 to 9 and treats null or empty as not digits.
        /// </summary>
        private static bool IsDigits(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            foreach (var ch in value)
                if (ch < '0' || ch > '9') return false;
            return true;
        }

        /// <summary>
        /// Resuelve el valor persistido de Tipo de Bienes y Servicios a su
        /// etiqueta visible. Acepta la etiqueta exacta o un valor que empiece
        /// por el código de dos dígitos.
        /// </summary>
        public static string ResolveTipoBienesServiciosLabel(string codeOrLabel, IEnumerable<string> displayLabels)
        {
            // Blank input resolves to an empty string without consulting the labels.
            if (string.IsNullOrWhiteSpace(codeOrLabel)) return string.Empty;
            var cleanValue = codeOrLabel.Trim();

            if (displayLabels != null)
            {
                // An exact label match, ignoring case, wins first and returns the label's own
                // spelling.
                foreach (var displayLabel in displayLabels)
                    if (string.Equals(displayLabel, cleanValue, StringComparison.OrdinalIgnoreCase))
                        return displayLabel;

                // Otherwise the leading two-digit code is matched against labels that begin with
                // that code plus " -", so "02" or "02 - anything" resolves to the first label
                // starting with "02 -".
                var code = ExtractTipoCode(cleanValue);
                if (code.Length == 2)
                {
                    var codePrefix = code + " -";
                    foreach (var displayLabel in displayLabels)
                        if (!string.IsNullOrEmpty(displayLabel)
                            && displayLabel.StartsWith(codePrefix, StringComparison.OrdinalIgnoreCase))
                            return displayLabel;
                }
            }
            // Values matching no label come back trimmed but otherwise as given.
            return cleanValue;
        }

        /// <summary>
        /// Inferencia del campo Bienes Servicios a partir de los montos.
        /// Devuelve vacío si ambos o ninguno tienen monto.
        /// </summary>
        public static string InferBienServicio(decimal servicesAmount, decimal goodsAmount)
        {
            // Any nonzero amount counts, negatives included; e.g. services 0 and goods -50 gives
            // "Bien".
            bool hasServices = servicesAmount != 0m;
            bool hasGoods = goodsAmount != 0m;
            if (hasServices && !hasGoods) return "Servicio";
            if (hasGoods && !hasServices) return "Bien";
            return string.Empty;
        }

        /// <summary>"01 - ..." → "01"; sin dos dígitos iniciales → vacío.</summary>
        public static string ExtractTipoCode(string tipoBienesServicios)
        {
            if (string.IsNullOrWhiteSpace(tipoBienesServicios)) return string.Empty;
            var value = tipoBienesServicios.Trim();
            // Only the first two characters are checked, so "012" still yields "01".
            if (value.Length >= 2 && char.IsDigit(value[0]) && char.IsDigit(value[1]))
                return value.Substring(0, 2);
            return string.Empty;
        }
    }
}
