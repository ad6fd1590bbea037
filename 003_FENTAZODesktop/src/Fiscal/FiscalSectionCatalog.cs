/*
 * Defines which declaration boxes accept manual adjustments and groups computed declaration lines
 * into ordered display sections. EditableBoxes returns the box list for IR17, IR2 or, for any
 * other form value, the combined IT-1 and Anexo A list. Validate checks an adjustment against that
 * list, and FormsFor names the form codes that make up each declaration. Group sends each line
 * through Define, and through Ir2Section for IR-2 annexes, to get a section key, tab, title and
 * sort order. Nothing is cached; each call rebuilds its lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Casillas editables y agrupación por secciones de las declaraciones.</summary>
    public static class FiscalSectionCatalog
    {
        /// <summary>
        /// Form names are compared without regard to case, and any other value, including null,
        /// gets the IT-1 list at the end.
        /// </summary>
        public static List<FiscalBoxChoice> EditableBoxes(string declarationForm)
        {
            if (string.Equals(declarationForm, "IR17", StringComparison.OrdinalIgnoreCase))
            {
                // Each IR17 concept becomes one box whose code is its number as text; concepts
                // numbered 22 or higher get a dated suffix in the name. The fixed non-numeric
                // codes added below all share form code "IR17".
                var ir17 = IR17CalculationService.Concepts.Select(c =>
                    Box("IR17", c.Number.ToString(),
                        c.Name + (c.Number >= 22 ? " (desde julio 2026)" : string.Empty) + " · impuesto")).ToList();
                ir17.Add(Box("IR17", "R9C", "Total del anexo R9C (convenios España y Canadá)"));
                ir17.Add(Box("IR17", "IR9", "Total del anexo IR-9 (monto; el impuesto es el 27 %)"));
                ir17.Add(Box("IR17", "COMP", "Saldos compensables autorizados"));
                ir17.Add(Box("IR17", "PAGOS", "Pagos computables a cuenta"));
                ir17.Add(Box("IR17", "SALDO", "Saldo a favor anterior"));
                ir17.Add(Box("IR17", "RECARGO", "Recargos"));
                ir17.Add(Box("IR17", "INTERES", "Interés indemnizatorio"));
                return ir17;
            }

            // These IR2 boxes use the annex form codes B1, D, D1, D2, E, G and IR2, the same set
            // FormsFor returns for IR2.
            if (string.Equals(declarationForm, "IR2", StringComparison.OrdinalIgnoreCase))
                return new List<FiscalBoxChoice>
                {
                    Box("B1", "B101", "Ingresos por operaciones"),
                    Box("B1", "B104", "Otros ingresos"),
                    Box("B1", "B110", "Costo de ventas"),
                    Box("B1", "B111", "Gastos de personal"),
                    Box("B1", "B115", "Depreciación contable"),
                    Box("D", "D202", "Depreciación fiscal categoría II"),
                    Box("D", "D302", "Depreciación fiscal categoría III"),
                    Box("D1", "D101", "Amortización fiscal"),
                    Box("D2", "D2ND", "Gastos no deducibles"),
                    Box("D2", "D2EX", "Ingresos exentos"),
                    Box("E", "E01", "ISR retenido por clientes"),
                    Box("G", "G01", "Anticipos pagados"),
                    Box("G", "G02", "Saldo a favor anterior"),
                    Box("IR2", "R20", "Contribución Ley 225-20"),
                    Box("IR2", "R30", "Impuesto a los activos")
                };

            // This default list mixes ANEXOA and IT1 boxes, which matches the two form codes
            // FormsFor returns by default.
            return new List<FiscalBoxChoice>
            {
                Box("ANEXOA", "A9", "Otras operaciones positivas"),
                Box("ANEXOA", "A10", "Otras operaciones negativas"),
                Box("ANEXOA", "A28", "Pasajes aéreos"),
                Box("ANEXOA", "A29", "Otras retenciones"),
                Box("ANEXOA", "A30", "Paquetes de alojamiento"),
                Box("ANEXOA", "A31", "Retención entidades del Estado"),
                Box("ANEXOA", "A32", "ITBIS percibido"),
                Box("ANEXOA", "A43", "Notas de crédito con más de 30 días"),
                Box("ANEXOA", "A44", "Facturas de regímenes especiales (606)"),
                Box("ANEXOA", "A45", "ITBIS no deducible de productores exentos"),
                Box("ANEXOA", "A46", "ITBIS a incluir en activos"),
                Box("ANEXOA", "A47", "Otros ITBIS no deducibles"),
                Box("ANEXOA", "A56I", "ITBIS deducible importaciones"),
                Box("IT1", "2", "Exportaciones de bienes"),
                Box("IT1", "3", "Exportaciones de servicios"),
                Box("IT1", "4", "Ventas locales exentas"),
                Box("IT1", "5", "Ventas exentas por destino"),
                Box("IT1", "6", "No sujetas por construcción"),
                Box("IT1", "7", "No sujetas por comisiones"),
                Box("IT1", "8", "Bienes exentos Art. 343"),
                Box("IT1", "12", "Operaciones gravadas al 16%"),
                Box("IT1", "13", "Operaciones gravadas al 9%"),
                Box("IT1", "14", "Operaciones gravadas al 8%"),
                Box("IT1", "15", "Activos depreciables"),
                Box("IT1", "28", "Saldos compensables autorizados"),
                Box("IT1", "29", "Saldo a favor anterior"),
                Box("IT1", "31", "Otros pagos computables"),
                Box("IT1", "32", "Compensaciones o reembolsos"),
                Box("IT1", "35", "Recargos"),
                Box("IT1", "36", "Interés indemnizatorio"),
                Box("IT1", "37", "Sanciones"),
                Box("IT1", "39", "Servicios de personas físicas sujetos a retención"),
                Box("IT1", "40", "Servicios de entidades no lucrativas"),
                Box("IT1", "42", "Servicios de sociedades (Norma 07-09)"),
                Box("IT1", "43", "Servicios de sociedades (Normas 02-05 y 07-07)"),
                Box("IT1", "44", "Contribuyentes RST al 18%"),
                Box("IT1", "45", "Contribuyentes RST al 16%"),
                Box("IT1", "47", "Comprobante de compras al 18%"),
                Box("IT1", "48", "Comprobante de compras al 16%"),
                Box("IT1", "59", "ITBIS percibido en venta"),
                Box("IT1", "61", "Pagos computables a cuenta (retenciones)"),
                Box("IT1", "64", "Recargos (retenciones)"),
                Box("IT1", "65", "Interés indemnizatorio (retenciones)"),
                Box("IT1", "66", "Sanciones (retenciones)")
            };
        }

        /// <summary>
        /// Returns null when the adjustment is acceptable, otherwise the first failing message,
        /// checked in this order: null, zero amount, blank reason, reason length, box membership.
        /// </summary>
        public static string Validate(FiscalAdjustment adjustment, string declarationForm)
        {
            if (adjustment == null) return "El ajuste está vacío.";
            if (adjustment.Amount == 0) return "El monto del ajuste no puede ser cero.";
            var reason = (adjustment.Reason ?? string.Empty).Trim();
            if (reason.Length == 0) return "El ajuste requiere un motivo.";
            // Length is measured after trimming, so surrounding spaces do not count toward the 500
            // limit.
            if (reason.Length > 500) return "El motivo supera 500 caracteres.";
            // Form and box codes match without regard to case, so form "it1" with box "12" is
            // accepted for an IT-1 declaration. The box list is rebuilt on every call.
            var allowed = EditableBoxes(declarationForm).Any(b =>
                string.Equals(b.FormCode, adjustment.FormCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.BoxCode, adjustment.BoxCode, StringComparison.OrdinalIgnoreCase));
            if (!allowed) return "La casilla no admite ajuste en este formulario.";
            return null;
        }

        /// <summary>
        /// Form codes follow the same three-way choice as EditableBoxes, with ANEXOA and IT1 as the
        /// fallback.
        /// </summary>
        public static string[] FormsFor(string declarationForm)
        {
            if (string.Equals(declarationForm, "IR17", StringComparison.OrdinalIgnoreCase))
                return new[] { "IR17" };

            if (string.Equals(declarationForm, "IR2", StringComparison.OrdinalIgnoreCase))
                return new[] { "B1", "D", "D1", "D2", "E", "G", "IR2" };

            return new[] { "ANEXOA", "IT1" };
        }

        private static FiscalBoxChoice Box(string form, string code, string name)
        {
            return new FiscalBoxChoice { FormCode = form, BoxCode = code, Name = name };
        }

        public static List<FiscalSectionGroup> Group(IEnumerable<DeclarationLine> lines)
        {
            // Groups are keyed by section key; the first line to reach a key sets that group's
            // tab, title and order.
            var groups = new Dictionary<string, FiscalSectionGroup>();
            foreach (var line in lines ?? Enumerable.Empty<DeclarationLine>())
            {
                // Null lines are skipped without notice.
                if (line == null) continue;
                var section = Define(line);
                if (!groups.TryGetValue(section.Key, out var group))
                {
                    group = new FiscalSectionGroup { Tab = section.Tab, Title = section.Title, Order = section.Order };
                    groups.Add(section.Key, group);
                }
                group.Lines.Add(line);
            }

            // Groups sort by Order and then by Title, so sections sharing an order, such as the
            // three at 90, fall back to title order. Lines inside a group keep their input order.
            return groups.Values.OrderBy(g => g.Order).ThenBy(g => g.Title).ToList();
        }

        private readonly struct SectionDefinition
        {
            public SectionDefinition(string key, string tab, string title, int order)
            {
                Key = key;
                Tab = tab;
                Title = title;
                Order = order;
            }

            public string Key { get; }
            public string Tab { get; }
            public string Title { get; }
            public int Order { get; }
        }

        /// <summary>
        /// Form codes are compared exactly and with case, in a fixed order: IR-2 annexes first,
        /// then ANEXOA, IR6 and IR17, and only then the IT-1 box rules, which also catch any form
        /// code not named above.
        /// </summary>
        private static SectionDefinition Define(DeclarationLine line)
        {
            var box = line.BoxCode ?? string.Empty;

            // "A1" here is an IR-2 annex; Anexo A lines use form code "ANEXOA" and are handled
            // below.
            if (line.FormCode == "A1" || line.FormCode == "B1" || line.FormCode == "D" || line.FormCode == "D1" ||
                line.FormCode == "AD" || line.FormCode == "AD-1" || line.FormCode == "AD-2" || line.FormCode == "D2" ||
                line.FormCode == "E" || line.FormCode == "G" || line.FormCode == "IR2" || line.FormCode == "H")
            {
                return Ir2Section(line);
            }

            if (line.FormCode == "ANEXOA")
            {
                // Anexo A boxes in none of these lists, for example A34 to A42 or A45 to A47, land
                // in the ITBIS pagado section.
                if (Is(box, "A1", "A2", "A3", "A4", "A5", "A6", "A7", "A8", "A11"))
                    return new SectionDefinition("anexo-ncf", "Anexo A", "II. Operaciones por tipo de NCF", 20);
                if (Is(box, "A9", "A10", "A12", "A13", "A14", "A15", "A16", "A17", "A18", "A19"))
                    return new SectionDefinition("anexo-venta", "Anexo A", "III. Operaciones por tipo de venta", 30);
                if (Is(box, "A20", "A21", "A22", "A23", "A24", "A25", "A26"))
                    return new SectionDefinition("anexo-ingreso", "Anexo A", "IV. Operaciones por tipo de ingreso", 40);
                if (Is(box, "A27", "A28", "A29", "A30", "A31", "A32", "A33"))
                    return new SectionDefinition("anexo-retencion", "Anexo A", "V. Pagos computables por retenciones", 50);
                if (Is(box, "A43", "A44"))
                    return new SectionDefinition("anexo-informativo", "Anexo A", "VIII. Datos informativos", 55);
                return new SectionDefinition("anexo-itbis", "Anexo A", "IX. ITBIS pagado", 60);
            }

            if (line.FormCode == "IR6")
                return new SectionDefinition("ir6", "Anexo IR-6", "Detalle de retenciones por beneficiario (se conserva; no se envía)", 80);

            if (line.FormCode == "IR17")
            {
                // Sections match roman numerals exactly; any other value, including null or "I",
                // goes to the revision tab.
                switch (line.Section)
                {
                    case "II":
                        return new SectionDefinition("ir17-ii", "IR-17", "II. Otras retenciones", 70);
                    case "III":
                        return new SectionDefinition("ir17-iii", "IR-17", "III. Convenios para evitar la doble tributación (R9C)", 71);
                    case "IV":
                        return new SectionDefinition("ir17-iv", "IR-17", "IV. Total de otras retenciones", 72);
                    case "V":
                        return new SectionDefinition("ir17-v", "IR-17", "V. Retribuciones complementarias (IR-9)", 73);
                    case "VI":
                        return new SectionDefinition("ir17-vi", "IR-17", "VI. Liquidación", 74);
                    case "VII":
                        return new SectionDefinition("ir17-vii", "IR-17", "VII. Penalidades", 75);
                    case "VIII":
                        return new SectionDefinition("ir17-viii", "IR-17", "VIII. Monto a pagar", 76);
                    default:
                        return new SectionDefinition("ir17-revision", "Revisión", "Cruces con el 606", 90);
                }
            }

            // Reconciliation boxes are recognized by code or by a section labeled "Conciliación",
            // ahead of the numeric IT-1 rules.
            if (Is(box, "606R", "C607", "C606") || line.Section == "Conciliación")
                return new SectionDefinition("it1-conciliacion", "Conciliación", "Cruces con 606, 607 y 608", 90);

            // Numeric boxes of 39 and up belong to the withholding part: 39–63 go to A, 64–66 to B
            // and 67 or more to C. Box 61 lands in A, 65 in B and 70 in C.
            if (int.TryParse(box, out var number) && number >= 39)
            {
                if (number >= 67)
                    return new SectionDefinition("it1-ret-pagar", "IT-1", "C. Monto a pagar y total general", 170);
                if (number >= 64)
                    return new SectionDefinition("it1-ret-penalidades", "IT-1", "B. Penalidades (retenciones)", 160);
                return new SectionDefinition("it1-retenido", "IT-1", "A. ITBIS retenido / ITBIS percibido", 150);
            }

            // Is compares exact strings, so these lists match "12" but not "012". Boxes 1–9 are
            // non-taxed, 10–15 taxed, 35–37 penalties and 38 amount due; everything else, such as
            // 16–34 or non-numeric codes, goes to liquidation.
            if (Is(box, "1", "2", "3", "4", "5", "6", "7", "8", "9"))
                return new SectionDefinition("it1-nograbadas", "IT-1", "II.A Operaciones no gravadas", 100);
            if (Is(box, "10", "11", "12", "13", "14", "15"))
                return new SectionDefinition("it1-gravadas", "IT-1", "II.B Operaciones gravadas", 110);
            if (Is(box, "35", "36", "37"))
                return new SectionDefinition("it1-penalidades", "IT-1", "IV. Penalidades", 130);
            if (box == "38")
                return new SectionDefinition("it1-pagar", "IT-1", "V. Monto a pagar", 140);
            return new SectionDefinition("it1-liquidacion", "IT-1", "III. Liquidación", 120);
        }

        private static SectionDefinition Ir2Section(DeclarationLine line)
        {
            // A1 and B1 keep one group per catalog section, ordered by that section's position.
            // The D annexes keep one group per section but share a fixed order, so their sections
            // sort by title.
            int offset;
            switch (line.FormCode)
            {
                case "A1":
                    // If the section is third in the catalog, the offset is 2, giving order 3 for
                    // A1 and 22 for B1.
                    offset = SectionIndex("A1-2018", line.Section);
                    return new SectionDefinition("ir2-a1-" + line.Section, "Anexo A1", line.Section, 1 + offset);
                case "B1":
                    offset = SectionIndex("B1-2018", line.Section);
                    return new SectionDefinition("ir2-b1-" + line.Section, "Anexo B1", line.Section, 20 + offset);
                // D-2 is ordered before D-1, and D-1 before D.
                case "AD-2": return new SectionDefinition("ir2-ad2-" + line.Section, "Anexo D-2", line.Section, 55);
                case "AD-1": return new SectionDefinition("ir2-ad1-" + line.Section, "Anexo D-1", line.Section, 56);
                case "AD": return new SectionDefinition("ir2-ad-" + line.Section, "Anexo D", line.Section, 57);
                case "D": return new SectionDefinition("ir2-d", "Depreciación fiscal", "Depreciación fiscal (provisional)", 60);
                case "D1": return new SectionDefinition("ir2-d1", "Amortización", "Amortización fiscal (provisional)", 61);
                case "D2": return new SectionDefinition("ir2-d2", "Ajustes fiscales", "Ajustes fiscales (provisional; el formulario oficial usa el anexo G)", 62);
                case "E": return new SectionDefinition("ir2-e", "Anexo E", "Créditos", 63);
                case "G": return new SectionDefinition("ir2-g", "Anexo G", "Pagos a cuenta", 64);
                case "H": return new SectionDefinition("ir2-h", "Anexo H", "Beneficiario final", 65);
                // The key is fixed, so all lines of the IR2 form itself share one group, titled by
                // the Section of the first line that reaches it.
                default: return new SectionDefinition("ir2-form", "IR-2", line.Section, 90);
            }
        }

        private static int SectionIndex(string catalogVersion, string section)
        {
            // Distinct keeps first-appearance order, so the index follows the catalog's section
            // order.
            var sections = A1Catalog.ByVersion(catalogVersion).Boxes
                .Select(b => b.Section).Distinct().ToList();
            var index = sections.IndexOf(section ?? string.Empty);
            // An unknown or null section gets the section count as its index, which sorts it after
            // every known section of that annex.
            return index < 0 ? sections.Count : index;
        }

        private static bool Is(string box, params string[] values)
        {
            // The comparison is exact and with case, so "a9" does not match "A9".
            for (var i = 0; i < values.Length; i++)
                if (box == values[i]) return true;
            return false;
        }
    }
}
