/*
 * Maps a Dominican fiscal receipt code to a fixed description string, or to null when the code
 * cannot be classified. Clasificar tries the reference number first and falls back to the NCF only
 * when that yields nothing. ClasificarUnCampo normalizes the text, then branches on its first
 * letter: "E" codes are looked up in Ecf by their first three characters, and "B" codes are looked
 * up in Paper by the two digits after the B.
 */
using System;
using System.Collections.Generic;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Clasifica la descripción oficial del tipo de comprobante (DGII / catálogos internos)
    /// según el prefijo del NCF (formularios «B» o e-CF «E»).
    /// </summary>
    public static class NcfComprobanteTipoHelper
    {
        /// <summary>
        /// Keyed by the two digits that follow the "B", without the letter itself, so "B01…" looks
        /// up "01".
        /// </summary>
        private static readonly Dictionary<string, string> Paper = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["01"] = "01 – Crédito Fiscal",
            ["02"] = "02 – Consumo",
            ["03"] = "03 – Nota de Débito",
            ["04"] = "04 – Nota de Crédito",
            ["11"] = "11 – Compras",
            ["12"] = "12 – Registro de Proveedores del Exterior",
            ["13"] = "13 – Gastos Menores",
            ["14"] = "14 – Régimen Especial",
            ["15"] = "15 – Gubernamental",
            ["16"] = "16 – Exportaciones",
            ["17"] = "17 – Pagos Únicos",
        };

        /// <summary>
        /// Keys keep the leading "E". The case-insensitive comparer is redundant here, because
        /// ClasificarUnCampo has already uppercased the key.
        /// </summary>
        private static readonly Dictionary<string, string> Ecf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["E31"] = "e31 – Crédito Fiscal",
            ["E32"] = "e32 – Consumo",
            ["E33"] = "e33 – Nota de Débito",
            ["E34"] = "e34 – Nota de Crédito",
            ["E41"] = "e41 – Compras",
            ["E42"] = "e42 – Proveedores del Exterior",
            ["E43"] = "e43 – Gastos Menores",
            ["E44"] = "e44 – Régimen Especial",
            ["E45"] = "e45 – Gubernamental",
            ["E46"] = "e46 – Exportaciones",
            ["E47"] = "e47 – Pagos Únicos",
        };

        /// <summary>
        /// Intenta deducir la descripción del tipo a partir del código del número de referencia y, si falta, del NCF.
        /// </summary>
        public static string Clasificar(string refNumber, string ncf = null)
        {
            // The reference number takes priority. The NCF is consulted only when this returns
            // null, and when both are blank or unknown the result is null.
            string fromRef = ClasificarUnCampo(refNumber);
            if (!string.IsNullOrEmpty(fromRef))
                return fromRef;
            return ClasificarUnCampo(ncf);
        }

        private static string ClasificarUnCampo(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // Removes inner spaces as well as outer whitespace and uppercases the text, so "b01
            // 00000001" becomes "B0100000001" and matches key "01".
            string t = raw.Trim()
                .Replace(" ", "")
                .ToUpperInvariant();

            // At least three characters are needed, and this check is what makes reading t[1] and
            // t[2] below safe.
            if (t.Length < 3)
                return null;

            // "E31…" yields key "E31". An E code that is missing from Ecf, such as "E50", returns
            // null and is never tried against Paper.
            if (t[0] == 'E' && char.IsDigit(t[1]) && char.IsDigit(t[2]))
            {
                string key = t.Substring(0, 3);
                return Ecf.TryGetValue(key, out var desc) ? desc : null;
            }

            if (t[0] == 'B' && char.IsDigit(t[1]) && char.IsDigit(t[2]))
            {
                string key = t.Substring(1, 2);
                // Characters 1–2 are used, so "B15…" gives "15", which maps to "15 –
                // Gubernamental". "B05" is not in Paper, so it returns null.
                return Paper.TryGetValue(key, out var desc) ? desc : null;
            }

            return null;
        }
    }
}
