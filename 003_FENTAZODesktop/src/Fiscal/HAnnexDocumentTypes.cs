using System;
using System.Collections.Generic;
using System.Text;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Tipos de documento de identidad de los anexos H: cédula (11 dígitos), RNC (9 dígitos) y
    /// pasaporte. Los códigos se comparan tal cual (CED, RNC, PAS).
    /// </summary>
    public static class HAnnexDocumentTypes
    {
        public const string Cedula = "CED";
        public const string Rnc = "RNC";
        public const string Passport = "PAS";

        /// <summary>Opción del combo «Tipo»: el código se guarda y la etiqueta se muestra.</summary>
        public sealed class Option
        {
            public Option(string code, string label)
            {
                Code = code;
                Label = label;
            }

            public string Code { get; }

            public string Label { get; }
        }

        public static List<Option> Options()
        {
            return new List<Option>
            {
                new Option(Cedula, Label(Cedula)),
                new Option(Rnc, Label(Rnc)),
                new Option(Passport, Label(Passport))
            };
        }

        /// <summary>
        /// Any unknown code, including null, comes back unchanged.
        /// </summary>
        public static string Label(string documentType) => documentType switch
        {
            Cedula => "Cédula",
            Rnc => "RNC",
            Passport => "Pasaporte",
            _ => documentType
        };

        /// <summary>
        /// Infers the type from the document as typed, by length once dashes and spaces are
        /// removed: 11 digits is a cédula, 9 digits an RNC, anything else a passport. A blank
        /// document gives an empty type.
        /// </summary>
        public static string Infer(string documentId)
        {
            string clean = (documentId ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim();
            if (clean.Length == 0) return string.Empty;
            bool allDigits = Digits(clean).Length == clean.Length;
            if (allDigits && clean.Length == 11) return Cedula;
            if (allDigits && clean.Length == 9) return Rnc;
            return Passport;
        }

        /// <summary>Only the ASCII digits 0-9 of the text, in order; null gives an empty string.</summary>
        public static string Digits(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var digits = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c >= '0' && c <= '9') digits.Append(c);
            }
            return digits.ToString();
        }

        /// <summary>
        /// Identity of a person or company: the document type plus the document's digits, e.g.
        /// "CED:00100000001". A document without digits has no identity and gives an empty key.
        /// </summary>
        public static string IdentityKey(string documentType, string documentId)
        {
            string digits = Digits(documentId);
            if (digits.Length == 0) return string.Empty;
            return (documentType ?? string.Empty).Trim() + ":" + digits;
        }
    }

    /// <summary>Número máximo de filas de cada sección de los anexos H-1 y H-2.</summary>
    public static class HAnnexSections
    {
        /// <summary>B 15, C 30, D 15, E 5, F 10; any other section allows none.</summary>
        public static int Limit(string section)
        {
            switch ((section ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "B": return 15;
                case "C": return 30;
                case "D": return 15;
                case "E": return 5;
                case "F": return 10;
                default: return 0;
            }
        }
    }
}
