/*
 * Turns an HAnnexData and the company's RNC into an HAnnexReport whose issues are each Blocking or
 * Warning and carry a code, a box label and a Spanish message. Validate runs the header checks
 * (the «sin cambios» pair and contact data), then per-section row limits, per-row completeness and
 * document checks through ValidateRow, and duplicates within a section. After that come the
 * shareholder percentage total, cross-checks between sections B and C, the company's own RNC and
 * the presence of a beneficial owner. No check stops the others: each appends through Add, so one
 * row can yield several issues. The check-digit methods are public and serve both the rows and the
 * company RNC.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Checks for the ISR H-1/H-2 corporate annexes. Pure data-in/report-out — no database,
    /// no window. Every message is in Spanish and names the box it is about.
    /// </summary>
    public static class HAnnexValidator
    {
        public static HAnnexReport Validate(HAnnexData data, int fiscalYear, string companyRnc)
        {
            // The report carries the year and a fixed catalog version string.
            var report = new HAnnexReport { FiscalYear = fiscalYear, CatalogVersion = "H-2026.1" };
            // A null form is checked as an empty one, which raises H_CONTACT_MISSING and
            // H_NO_BENEFICIAL_OWNER as blocking issues.
            var value = data ?? new HAnnexData();
            if (value.Entries == null) value.Entries = new List<HAnnexEntry>();

            // Both fields are needed for «sin cambios»; with a number but no date, noChange is
            // false and partialNoChange is true, which blocks.
            bool noChange = !string.IsNullOrWhiteSpace(value.NoChangeNumber) && value.NoChangeDate.HasValue;
            bool partialNoChange = !noChange && (!string.IsNullOrWhiteSpace(value.NoChangeNumber) || value.NoChangeDate.HasValue);
            if (partialNoChange)
            {
                Add(report, A1IssueSeverity.Blocking, "H_NOCHANGE_INCOMPLETE", "H-2",
                    "«Sin cambios» necesita el número de declaración y la fecha, o ninguno de los dos.");
            }

            // Without any contact data the return is only acceptable as a complete «sin cambios».
            bool hasContact = !string.IsNullOrWhiteSpace(value.Phone1) || !string.IsNullOrWhiteSpace(value.Email)
                || !string.IsNullOrWhiteSpace(value.Street);
            // Any one of Phone1, Email or Street is enough; Phone2 alone does not count as
            // contact.
            if (!hasContact && !noChange)
            {
                Add(report, A1IssueSeverity.Blocking, "H_CONTACT_MISSING", "A",
                    "Falta el contacto de la sociedad (teléfono 1, correo y calle), y «sin cambios» no está completo.");
            }

            // Format only.
            WarnEmail(report, "A", value.Email);
            WarnPhone(report, "A", value.Phone1);
            WarnPhone(report, "A", value.Phone2);

            foreach (var section in new[] { "B", "C", "D", "E", "F" })
            {
                // Rows match case-insensitively, but the uppercase constant is what ValidateRow
                // receives, so its exact comparisons still see "B" for a row saved as "b".
                var rows = value.Entries.Where(e => e != null && string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase)).ToList();
                int limit = HAnnexSections.Limit(section);
                // The overflow is reported once, and every row is still validated.
                if (rows.Count > limit)
                {
                    Add(report, A1IssueSeverity.Blocking, "H_ROWS_EXCEEDED", section,
                        "La sección " + section + " tiene " + rows.Count + " filas y el máximo es " + limit + ".");
                }

                // Duplicates are tracked per section, so the same person in B and in C is not a
                // duplicate.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                for (int index = 0; index < rows.Count; index++)
                {
                    var row = rows[index];
                    // The label is the row's position among that section's entries, e.g. "B 3",
                    // not its stored RowNo.
                    string box = section + " " + (index + 1);
                    ValidateRow(report, section, row, box);

                    string key = NormalizeDocument(row.DocumentType, row.DocumentId);
                    // Identity is the document type plus its digits.
                    if (key.Length > 0 && !seen.Add(key))
                    {
                        // Rows with an empty key are skipped so blank documents never collide; the
                        // second and each later repeat get their own issue.
                        Add(report, A1IssueSeverity.Blocking, "H_DUPLICATE_ID", box,
                            "El documento " + row.DocumentId + " está repetido en la sección " + section + ".");
                    }
                }
            }

            var shareholders = Rows(value, "B");
            decimal participation = 0m;
            // A missing percentage adds zero.
            foreach (var holder in shareholders) participation += holder.Participation ?? 0m;
            // Exactly 100 raises nothing; 60 + 50 = 110 blocks and 60 + 30 = 90 warns. A negative
            // total gets no total message, since each out-of-range row is flagged in ValidateRow.
            if (shareholders.Count > 0 && participation > 100m)
            {
                Add(report, A1IssueSeverity.Blocking, "H_SHAREHOLDERS_OVER_100", "B",
                    "La participación de los accionistas suma " + participation.ToString("0.00") + " %, más de 100.00 %.");
            }
            else if (shareholders.Count > 0 && participation >= 0m && participation < 100m)
            {
                Add(report, A1IssueSeverity.Warning, "H_SHAREHOLDERS_UNDER_100", "B",
                    "La participación de los accionistas suma " + participation.ToString("0.00") + " %, menos de 100.00 %.");
            }

            // Comparison uses the normalized document, not document type alone.
            var bfKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var bf in Rows(value, "C"))
            {
                // Only non-empty keys go into the set, so a C row without a usable document can
                // never match a shareholder.
                string key = NormalizeDocument(bf.DocumentType, bf.DocumentId);
                if (key.Length > 0) bfKeys.Add(key);
                // Below 20 % the beneficial owner belongs in box D (control efectivo).
                if (bf.Participation.HasValue && bf.Participation.Value < 20m)
                {
                    Add(report, A1IssueSeverity.Warning, "H_BF_UNDER_20", BoxOf(value, "C", bf),
                        "La participación es menor que 20 %. Ese beneficiario final corresponde a la sección D (control efectivo).");
                }
            }

            // A natural-person shareholder with 20 % or more should also appear in C. A missing
            // percentage is left to the operator, and the note is only a warning.
            foreach (var holder in shareholders)
            {
                // Only the exact codes "CED" and "PAS" count as natural persons; other types are
                // skipped.
                bool natural = string.Equals(holder.DocumentType, "CED", StringComparison.Ordinal)
                    || string.Equals(holder.DocumentType, "PAS", StringComparison.Ordinal);
                if (!natural || !holder.Participation.HasValue || holder.Participation.Value < 20m) continue;
                string key = NormalizeDocument(holder.DocumentType, holder.DocumentId);
                // An empty key is skipped rather than warned, since it could never match a C row.
                if (key.Length > 0 && !bfKeys.Contains(key))
                {
                    Add(report, A1IssueSeverity.Warning, "H_BF_MISSING_FROM_SHAREHOLDERS", BoxOf(value, "B", holder),
                        "El accionista " + holder.Name + " tiene " + holder.Participation.Value.ToString("0.##")
                        + " % y no aparece en la sección C con el mismo documento.");
                }
            }

            // Own RNC: the return belongs to a company; without it the own-RNC check cannot run.
            string ownRnc = HAnnexDocumentTypes.Digits(companyRnc);
            // A missing RNC only warns, and the own-RNC scan below is skipped.
            if (ownRnc.Length == 0)
            {
                Add(report, A1IssueSeverity.Warning, "H_COMPANY_RNC_MISSING", "H-1",
                    "La empresa no tiene RNC configurado (Ajustes de empresa). El encabezado del H-1 lo requiere y no se puede detectar a la propia empresa como accionista.");
            }
            else
            {
                // Needs both nine digits and a matching check digit.
                if (ownRnc.Length != 9 || !IsValidRnc(ownRnc))
                {
                    Add(report, A1IssueSeverity.Warning, "H_COMPANY_RNC_FORMAT", "H-1",
                        "El RNC de la empresa (Ajustes de empresa) no tiene 9 dígitos o su verificador no cuadra: " + companyRnc.Trim() + ".");
                }
            }
            // Compares digits with every B DocumentId regardless of its document type.
            if (ownRnc.Length > 0)
            {
                foreach (var holder in shareholders)
                {
                    if (HAnnexDocumentTypes.Digits(holder.DocumentId) == ownRnc)
                    {
                        Add(report, A1IssueSeverity.Warning, "H_OWN_RNC", BoxOf(value, "B", holder),
                            "El RNC de la propia empresa aparece como accionista.");
                    }
                }
            }

            // With «sin cambios» complete, no beneficial owners are needed.
            var c = Rows(value, "C");
            var d = Rows(value, "D");
            // One row in either C or D is enough, and a complete «sin cambios» waives the need.
            if (c.Count == 0 && d.Count == 0 && !noChange)
            {
                Add(report, A1IssueSeverity.Blocking, "H_NO_BENEFICIAL_OWNER", "C",
                    "No hay beneficiario final en C ni en D, y «sin cambios» no está completo.");
            }
            // «Sin cambios» is complete but rows were captured as well.
            if (noChange && value.Entries.Any(e => e != null && !string.IsNullOrWhiteSpace(e.Section)))
            {
                Add(report, A1IssueSeverity.Warning, "H_NOCHANGE_WITH_DATA", "H-2",
                    "«Sin cambios» está completo y además hay filas capturadas. Confirme cuál de las dos aplica.");
            }

            return report;
        }

        /// <summary>
        /// Cédula check digit: the first ten digits are multiplied position by position by
        /// 1,2,1,2,… from the left; two-digit products are split (a+b) and summed; the check
        /// digit completes the total to a multiple of 10. Exposed for the tests.
        /// </summary>
        public static int CedulaCheckDigit(string first10Digits)
        {
            // Needs at least ten characters, since the loop indexes positions 0–9. For
            // "1234567890" the products are 1,4,3,8,5,12,7,16,9,0, reduced to 1,4,3,8,5,3,7,7,9,0,
            // totalling 47, so the digit is 3.
            int total = 0;
            for (int index = 0; index < 10; index++)
            {
                int product = (first10Digits[index] - '0') * (index % 2 == 0 ? 1 : 2);
                // The largest product is 9 × 2 = 18, which becomes 1 + 8 = 9, so one split always
                // leaves a single digit.
                if (product > 9) product = product / 10 + (product % 10);
                total += product;
            }
            // The outer modulo turns a total that is already a multiple of 10 into 0 rather than
            // 10.
            return (10 - total % 10) % 10;
        }

        /// <summary>
        /// The full 11-digit cédula check: eleven digits whose last one matches
        /// <c>CedulaCheckDigit</c> over the first ten.
        /// </summary>
        public static bool IsValidCedula(string document)
        {
            string digits = HAnnexDocumentTypes.Digits(document);
            // Anything but exactly eleven digits is rejected here, which also keeps
            // CedulaCheckDigit from reading past the end.
            if (digits.Length != 11) return false;
            return (digits[10] - '0') == CedulaCheckDigit(digits.Substring(0, 10));
        }

        /// <summary>
        /// RNC check digit: weights 7,9,8,6,5,4,3,2 over the first eight digits; remainder mod 11;
        /// 0 → 2, 1 → 1, otherwise 11 − remainder.
        /// </summary>
        public static int RncCheckDigit(string first8Digits)
        {
            // For "12345678" the weighted sum is 7+18+24+24+25+24+21+16 = 159; 159 mod 11 is 5, so
            // the digit is 11 − 5 = 6.
            int[] weights = { 7, 9, 8, 6, 5, 4, 3, 2 };
            int total = 0;
            for (int index = 0; index < 8; index++)
            {
                total += (first8Digits[index] - '0') * weights[index];
            }
            int remainder = total % 11;
            // These two remainders are mapped because 11 − 0 and 11 − 1 would not be single
            // digits.
            if (remainder == 0) return 2;
            if (remainder == 1) return 1;
            return 11 - remainder;
        }

        /// <summary>The full-RNC counterpart to <c>IsValidCedula</c> — nine digits, weights 7,9,8,6,5,4,3,2, remainder mod 11.</summary>
        public static bool IsValidRnc(string document)
        {
            string digits = HAnnexDocumentTypes.Digits(document);
            // Anything but nine digits is rejected before RncCheckDigit indexes eight positions.
            if (digits.Length != 9) return false;
            return (digits[8] - '0') == RncCheckDigit(digits.Substring(0, 8));
        }

        private static void ValidateRow(HAnnexReport report, string section, HAnnexEntry row, string box)
        {
            // Each missing field adds its label, so a shareholder without name or percentage gets
            // one issue listing both, e.g. "Al accionista B 2 le falta: nombre, participación."
            if (section == "B")
            {
                Incomplete(report, box, "Al accionista " + box,
                    Field(row.DocumentId, "identificación"), Field(row.Name, "nombre"),
                    row.Participation.HasValue ? null : "participación");
            }
            else if (section == "C" || section == "D")
            {
                Incomplete(report, box, "Al beneficiario final " + box,
                    Field(row.DocumentId, "identificación"), Field(row.Name, "nombre"),
                    Field(row.Nationality, "nacionalidad"), Field(row.Address, "domicilio"));
                // An RNC in C or D blocks even when the row is otherwise complete.
                if (string.Equals(row.DocumentType, "RNC", StringComparison.Ordinal))
                {
                    // A beneficial owner is a natural person.
                    Add(report, A1IssueSeverity.Blocking, "H_BF_NOT_NATURAL_PERSON", box,
                        "El beneficiario final es una persona física. Un RNC no puede ir en la sección " + section + ".");
                }
            }
            else if (section == "E")
            {
                Incomplete(report, box, "A la actividad " + box,
                    Field(row.Name, "nombre de la actividad"));
            }
            else if (section == "F")
            {
                Incomplete(report, box, "A la sucursal " + box,
                    Field(row.Name, "nombre comercial"), Field(row.Street, "dirección"));
            }

            // The range check applies only to B, C and D; a percentage on an E or F row is not
            // checked.
            if (row.Participation.HasValue && (row.Participation.Value < 0m || row.Participation.Value > 100m)
                && (section == "B" || section == "C" || section == "D"))
            {
                Add(report, A1IssueSeverity.Blocking, "H_PARTICIPATION_RANGE", box,
                    "La participación debe estar entre 0 y 100.");
            }

            string digitsOnly = HAnnexDocumentTypes.Digits(row.DocumentId);
            // Counts only digits, so hyphens do not matter. A blank id gets no format issue here,
            // since B, C and D already report it as missing. A wrong length blocks, while the
            // right length with a bad check digit only warns.
            if (string.Equals(row.DocumentType, "CED", StringComparison.Ordinal) && digitsOnly.Length != 11 && !string.IsNullOrWhiteSpace(row.DocumentId))
            {
                Add(report, A1IssueSeverity.Blocking, "H_DOCUMENT_FORMAT", box,
                    "La cédula debe tener 11 dígitos, sin contar guiones.");
            }
            else if (string.Equals(row.DocumentType, "CED", StringComparison.Ordinal) && digitsOnly.Length == 11 && !IsValidCedula(digitsOnly))
            {
                // A bad check digit is only a warning.
                Add(report, A1IssueSeverity.Warning, "H_DOCUMENT_CHECK_DIGIT", box,
                    "El dígito verificador de la cédula no cuadra.");
            }
            // Same pair of checks for RNC; any other document type gets no document check at all.
            if (string.Equals(row.DocumentType, "RNC", StringComparison.Ordinal) && digitsOnly.Length != 9 && !string.IsNullOrWhiteSpace(row.DocumentId))
            {
                Add(report, A1IssueSeverity.Blocking, "H_DOCUMENT_FORMAT", box,
                    "El RNC debe tener 9 dígitos, sin contar guiones.");
            }
            else if (string.Equals(row.DocumentType, "RNC", StringComparison.Ordinal) && digitsOnly.Length == 9 && !IsValidRnc(digitsOnly))
            {
                // Same role for the 9-digit RNC.
                Add(report, A1IssueSeverity.Warning, "H_DOCUMENT_CHECK_DIGIT", box,
                    "El dígito verificador del RNC no cuadra.");
            }

            // Row contact fields reuse the header format checks under the row's own box label.
            WarnEmail(report, box, row.Email);
            WarnPhone(report, box, row.Phone);
        }

        private static void WarnEmail(HAnnexReport report, string box, string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return;
            // The shape — one @, no empty halves, a dot in the part after it, nothing awkward at
            // its ends — and nothing more.
            int at = email.IndexOf('@');
            string domain = at >= 0 ? email.Substring(at + 1) : string.Empty;
            if (!(at > 0
                && at == email.LastIndexOf('@')
                && !string.IsNullOrWhiteSpace(domain)
                && domain.Contains(".")
                && !domain.StartsWith(".", StringComparison.Ordinal)
                && !domain.EndsWith(".", StringComparison.Ordinal)))
            {
                Add(report, A1IssueSeverity.Warning, "H_EMAIL_FORMAT", box, "El correo no tiene un formato válido.");
            }
        }

        private static void WarnPhone(HAnnexReport report, string box, string phone)
        {
            if (string.IsNullOrWhiteSpace(phone)) return;
            // Only digits are counted, so spaces, dashes or parentheses do not matter; nine digits
            // or fewer warns.
            if (HAnnexDocumentTypes.Digits(phone).Length < 10)
            {
                Add(report, A1IssueSeverity.Warning, "H_PHONE_FORMAT", box, "El teléfono tiene menos de 10 dígitos.");
            }
        }

        // --- Helpers ---

        private static List<HAnnexEntry> Rows(HAnnexData data, string section)
        {
            // The same filter Validate and Save use: null entries skipped, section matched
            // case-insensitively.
            return data.Entries.Where(e => e != null && string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static string BoxOf(HAnnexData data, string section, HAnnexEntry row)
        {
            var rows = Rows(data, section);
            // If the row is not found in the list, the label falls back to position 1.
            int index = rows.IndexOf(row);
            return section + " " + (index < 0 ? 1 : index + 1);
        }

        private static string Field(string value, string label)
        {
            // Returns the label only when the value is blank, so Incomplete collects just the
            // missing fields.
            return string.IsNullOrWhiteSpace(value) ? label : null;
        }

        private static void Incomplete(HAnnexReport report, string box, string subject, params string[] missing)
        {
            var list = new List<string>();
            if (missing != null)
            {
                // Null or empty labels are dropped; when none remain, no issue is added.
                foreach (string value in missing) if (!string.IsNullOrEmpty(value)) list.Add(value);
            }
            if (list.Count == 0) return;
            Add(report, A1IssueSeverity.Blocking, "H_ROW_INCOMPLETE", box, subject + " le falta: " + string.Join(", ", list) + ".");
        }

        private static string NormalizeDocument(string documentType, string documentId)
        {
            // The identity comes from HAnnexDocumentTypes.IdentityKey; callers treat an empty
            // result as having no identity and skip it.
            return HAnnexDocumentTypes.IdentityKey(documentType, documentId);
        }

        private static void Add(HAnnexReport report, A1IssueSeverity severity, string code, string box, string message)
        {
            // Issues keep the order in which the checks run.
            report.Issues.Add(new A1Issue { Severity = severity, Code = code, BoxCode = box, Message = message });
        }
    }
}
