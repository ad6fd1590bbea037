/*
 * Turns internal 606 values into the exact cell text and codes the official sheet uses.
 * Goods/services type, ISR retention type and payment method each have a label table indexed by
 * code minus one. Tipo bienes and payment method take their code from the leading digits via
 * ExtractTwoDigitCode, while ISR retention first goes through
 * Formato606ExportFormat.IsrRetentionTypeCode so descriptive text is recognised too. Any code
 * outside a table yields an empty string, which WriteRow treats as "leave the cell blank". The
 * remaining helpers derive the id type, a year*100+month integer and a digits-only string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Mapea valores internos de FentaZo al formato de la hoja oficial DGII «Formato de Envío 606».
    /// </summary>
    public static class Formato606DgiiExcelMap
    {
        /// <summary>
        /// The entry at index n-1 is the label for code n; the strings, including trailing spaces
        /// and the uneven spacing around the dashes, are written to the cell exactly as they stand.
        /// </summary>
        private static readonly string[] TipoBienesLabels =
        {
            "01-GASTOS DE PERSONAL ",
            "02-GASTOS POR TRABAJOS, SUMINISTROS Y SERVICIOS ",
            "03-ARRENDAMIENTOS ",
            "04-GASTOS DE ACTIVOS FIJO ",
            "05 -GASTOS DE REPRESENTACIÓN ",
            "06 -OTRAS DEDUCCIONES ADMITIDAS ",
            "07 -GASTOS FINANCIEROS ",
            "08 -GASTOS EXTRAORDINARIOS ",
            "09 -COMPRAS Y GASTOS QUE FORMARAN PARTE DEL COSTO DE VENTA ",
            "10 -ADQUISICIONES DE ACTIVOS ",
            "11- GASTOS DE SEGUROS"
        };

        private static readonly string[] IsrRetentionLabels =
        {
            "01 - ALQUILERES",
            "02 - HONORARIOS POR SERVICIOS",
            "03 - OTRAS RENTAS",
            "04 - OTRAS RENTAS (Rentas Presuntas)",
            "05 - INTERESES PAGADOS A PERSONAS JURIDICAS RESIDENTES",
            "06 - INTERESES PAGADOS A PERSONAS FISICAS RESIDENTES",
            "07 - RETENCION POR PROVEEDORES DEL ESTADO",
            "08 - JUEGOS TELEFONICOS",
            "09 - RETENCIONES SUBSECTOR DE GANADERÍA DE CARNE BOVINA"
        };

        /// <summary>
        /// Entry 05 contains a no-break space after the dash, which is written to the cell
        /// unchanged.
        /// </summary>
        private static readonly string[] PaymentMethodLabels =
        {
            "01 - EFECTIVO",
            "02 - CHEQUES/TRANSFERENCIAS/DEPÓSITO",
            "03 - TARJETA CRÉDITO/DÉBITO",
            "04 - COMPRA A CREDITO",
            "05 -\u00A0 PERMUTA",
            "06 - NOTA DE CREDITO",
            "07 - MIXTO"
        };

        /// <summary>
        /// "04 - Activos" yields code "04", index 3 and "04-GASTOS DE ACTIVOS FIJO "; "0" gives
        /// index -1 and "12" gives index 11, and both return an empty string.
        /// </summary>
        public static string MapTipoBienesLabel(string tipoBienesServicios)
        {
            string code = ExtractTwoDigitCode(tipoBienesServicios);
            if (code.Length == 0) return string.Empty;
            int idx = int.Parse(code, CultureInfo.InvariantCulture) - 1;
            if (idx < 0 || idx >= TipoBienesLabels.Length) return string.Empty;
            return TipoBienesLabels[idx];
        }

        public static string MapIsrRetentionLabel(string isrRetentionType)
        {
            var code = Formato606ExportFormat.IsrRetentionTypeCode(isrRetentionType);
            // IsrRetentionTypeCode returns unrecognised text unchanged, so anything that is not
            // all digits is rejected here before int.Parse.
            if (string.IsNullOrWhiteSpace(code) || !code.All(char.IsDigit))
                return string.Empty;
            int idx = int.Parse(code, CultureInfo.InvariantCulture) - 1;
            if (idx < 0 || idx >= IsrRetentionLabels.Length) return string.Empty;
            return IsrRetentionLabels[idx];
        }

        /// <summary>
        /// "7" is padded to "07" and maps to "07 - MIXTO"; codes above 07 or equal to 00 give an
        /// empty string.
        /// </summary>
        public static string MapPaymentMethodLabel(string paymentMethod)
        {
            string code = ExtractTwoDigitCode(paymentMethod);
            if (code.Length == 0) return string.Empty;
            int idx = int.Parse(code, CultureInfo.InvariantCulture) - 1;
            if (idx < 0 || idx >= PaymentMethodLabels.Length) return string.Empty;
            return PaymentMethodLabels[idx];
        }

        /// <summary>
        /// Tipo identificación DGII: 1 = RNC (9), 2 = Cédula (11).
        /// </summary>
        public static int? MapTipoId(string vendorTaxIdType, string vendorTaxId)
        {
            // An explicit type wins when it is exactly "1"/"2" or starts with the digit followed
            // by a space; "1-RNC" matches neither and falls through to the digit count.
            if (!string.IsNullOrWhiteSpace(vendorTaxIdType))
            {
                var t = vendorTaxIdType.Trim();
                if (t == "1" || t.StartsWith("1 ", StringComparison.Ordinal)) return 1;
                if (t == "2" || t.StartsWith("2 ", StringComparison.Ordinal)) return 2;
            }

            // Fallback by digit count after stripping separators: 9 digits gives 1, 11 digits
            // gives 2, and any other length gives null.
            var digits = SoloDigitos(vendorTaxId);
            if (digits.Length == 9) return 1;
            if (digits.Length == 11) return 2;
            return null;
        }

        public static int ToYearMonth(DateTime date)
        {
            return date.Year * 100 + date.Month;
        }

        /// <summary>
        /// Keeps only ASCII 0-9, so letters, dashes, spaces and other scripts' digits are dropped;
        /// null or empty input yields an empty string.
        /// </summary>
        public static string SoloDigitos(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c >= '0' && c <= '9') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the trimmed NCF, or the trimmed reference number when the NCF is blank, or an
        /// empty string when both are blank.
        /// </summary>
        public static string PreferNcf(string ncf, string refNumber)
        {
            if (!string.IsNullOrWhiteSpace(ncf)) return ncf.Trim();
            return string.IsNullOrWhiteSpace(refNumber) ? string.Empty : refNumber.Trim();
        }

        /// <summary>Extrae «NN» de «NN - Descripción» (p. ej. «04 - OTRAS RENTAS»).</summary>
        private static string ExtractTwoDigitCode(string value)
        {
            // Reads at most two leading digits after trimming and re-pads them: "4 - X" gives
            // "04", "123" gives "12", and "A1" gives an empty string.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var t = value.Trim();
            int i = 0;
            while (i < t.Length && i < 2 && char.IsDigit(t[i])) i++;
            if (i == 0) return string.Empty;
            int n = int.Parse(t.Substring(0, i), CultureInfo.InvariantCulture);
            return n.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
