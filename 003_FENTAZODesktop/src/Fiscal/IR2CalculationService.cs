/*
 * Builds an annual income-tax declaration draft as a flat list of lines. Each line carries a form
 * code, box code, automatic amount, adjustment amount and status, and the draft also collects
 * warnings and blocking errors. Approved annex reports supply those lines when they are passed in;
 * otherwise manual placeholders and totals of mapped purchase and sale transactions stand in for
 * them. Calculate runs a fixed sequence: balance sheet, income statement or its estimate, manual
 * boxes, depreciation annexes, mapped amounts, liquidation and complementary annexes, user
 * adjustments, then Refresh and cross-checks. The remaining types classify ledger account types
 * and hold the data records for ledger imports, mappings, auxiliary entries and presentation
 * adjustments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Stateless: every Calculate call builds and returns a fresh draft. The helpers share only
    /// that draft, adding lines first and later overwriting their automatic amounts by box code.
    /// </summary>
    public static class IR2CalculationService
    {
        public const string RuleSetVersion = "IR2-2018";
        /// <summary>
        /// Applied in Refresh to positive net taxable income only; for example 1,050,000 × 0.27
        /// gives 283,500.
        /// </summary>
        public const decimal IsrRate = 0.27m;
        /// <summary>
        /// Month 0 marks the draft as annual rather than tied to a calendar month.
        /// </summary>
        public const int AnnualMonth = 0;

        /// <summary>
        /// A null report means that annex is still pending and adds a warning; an income statement
        /// is used only when it is present and approved. The helpers run in a dependent order:
        /// boxes must exist before Set or ApplyAdjustments can reach them, and Refresh needs every
        /// input box filled in.
        /// </summary>
        public static DeclarationDraft Calculate(int year, IList<FiscalTransaction> transactions,
            IList<FiscalAccountMap> maps, IList<FiscalAdjustment> adjustments, int beneficiaryCount,
            A1Report balanceSheet = null, bool balanceSheetApproved = false,
            A1Report incomeStatement = null, bool incomeStatementApproved = false,
            DAnnexReport fiscalAnnexes = null,
            LiquidationReport liquidation = null,
            int? hApprovedRevision = null,
            ComplementaryReport complementary = null)
        {
            var draft = new DeclarationDraft { FormCode = "IR2", RuleSetVersion = RuleSetVersion, Year = year, Month = AnnualMonth };
            // Years below the rule set's first year return at once with a single blocking error
            // and no lines at all.
            if (year < 2018)
            {
                draft.BlockingErrors.Add("El ruleset IR-2-2018 no aplica antes del ejercicio 2018.");
                return draft;
            }

            // A B-1 that is supplied but not approved is treated like a missing one: the legacy B1
            // boxes are estimated from transactions instead.
            bool useIncomeStatement = incomeStatement != null && incomeStatementApproved;

            // The balance sheet is added even when unapproved, with a draft status on every line,
            // so its lines always come first in the draft.
            AddBalanceSheet(draft, balanceSheet, balanceSheetApproved);
            if (useIncomeStatement)
            {
                AddIncomeStatement(draft, incomeStatement);
            }
            else
            {
                AddLegacyIncomeStatement(draft);
                draft.Warnings.Add(incomeStatement == null
                    ? "Anexo B-1 pendiente: el B1 se estima con 606/607. Genérelo y apruébelo en Estado de resultados B-1 con los saldos de QuickBooks."
                    : "El Anexo B-1 no está aprobado: el B1 se estima con 606/607.");
            }
            // Adds the manual boxes, including H0, which the beneficiary block at the end looks up
            // without a null check. It also adds R30, which AddComplementary may later remove.
            AddManualStructure(draft, useIncomeStatement, fiscalAnnexes != null, liquidation != null);
            if (fiscalAnnexes != null)
            {
                AddFiscalAnnexes(draft, fiscalAnnexes);
            }
            else
            {
                draft.Warnings.Add("Anexos D, D-1 y D-2 pendientes: la depreciación fiscal se toma de las casillas manuales. Apruébelos en Anexos D.");
            }
            // Mapped transaction totals feed only the legacy B1 boxes. When the approved B-1 is
            // used, those boxes were never created.
            if (!useIncomeStatement)
            {
                ApplyMappedAmounts(draft, transactions, maps);
            }
            if (liquidation != null)
            {
                AddLiquidation(draft, liquidation, incomeStatement, useIncomeStatement, fiscalAnnexes);
            }
            else
            {
                draft.Warnings.Add("Anexos G, E y liquidación pendientes: la liquidación R01-R11 es provisional (27 % sobre la utilidad con ajustes manuales). Apruébela en Liquidación IR-2.");
            }
            if (complementary != null)
            {
                AddComplementary(draft, complementary, liquidation);
            }
            else
            {
                draft.Warnings.Add("Anexo J e impuesto a los activos pendientes: apruébelos en «Anexo J y ACTIVO».");
            }
            // Runs after every annex line exists, so adjustments can target any of them. It also
            // runs before Refresh recomputes the derived boxes.
            ApplyAdjustments(draft, adjustments);
            Refresh(draft, useIncomeStatement, fiscalAnnexes);

            // Runs after Refresh so that B120 already holds its recomputed value when it is
            // compared.
            CrossCheckBalanceSheet(draft, balanceSheet, useIncomeStatement);

            // Línea informativa, no entra en la liquidación.
            draft.Lines.Add(new DeclarationLine
            {
                FormCode = "IR2",
                BoxCode = "IR17C",
                Section = "Conciliación",
                Name = "ISR retenido a terceros (IR-17)",
                Formula = "Control anual del 606. No es crédito del IR-2.",
                AutomaticAmount = FiscalMoney.Round((transactions ?? new List<FiscalTransaction>())
                    .Where(t => t != null && !t.IsVoided && t.Direction == FiscalDirection.Purchase).Sum(t => t.IsrWithheld)),
                LineStatus = "Control"
            });

            // An approved H-1/H-2 revision marks H0 OK whatever the count. Without one, a count of
            // zero or less only warns and marks H0 incomplete; it is not a blocking error.
            if (hApprovedRevision != null)
            {
                var hLine = draft.Find("H0");
                hLine.LineStatus = "OK";
                hLine.Count = beneficiaryCount;
                hLine.Formula = "Anexos H-1 y H-2 aprobados, revisión "
                    + hApprovedRevision.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (beneficiaryCount <= 0)
            {
                draft.Warnings.Add("H-1 y H-2 incompletos: falta el beneficiario final. La Oficina Virtual lo exige; este borrador sí se puede exportar.");
                draft.Find("H0").LineStatus = "Incompleto";
            }
            else
            {
                draft.Find("H0").LineStatus = "OK";
                draft.Find("H0").Count = beneficiaryCount;
            }
            return draft;
        }

        /// <summary>
        /// Sales are keyed by income category with the "607:" prefix; every other direction is
        /// keyed by account name with "606:". Blank names share one placeholder key, and a null
        /// transaction gives an empty key. Example: a purchase on account " Rent " gives
        /// "606:Rent".
        /// </summary>
        public static string AccountKey(FiscalTransaction txn)
        {
            if (txn == null) return string.Empty;
            if (txn.Direction == FiscalDirection.Sale)
            {
                string category = string.IsNullOrWhiteSpace(txn.IncomeCategory) ? "(sin cuenta)" : txn.IncomeCategory.Trim();
                return "607:" + category;
            }
            string account = string.IsNullOrWhiteSpace(txn.AccountFullName) ? "(sin cuenta)" : txn.AccountFullName.Trim();
            return "606:" + account;
        }

        /// <summary>
        /// Null or voided transactions count as zero. Sales use the subtotal. Purchases use goods
        /// plus services and fall back to the subtotal only when that sum is exactly zero. Example:
        /// goods 300 and services 200 give 500; goods 0, services 0 and subtotal 450 give 450.
        /// </summary>
        public static decimal BookAmount(FiscalTransaction txn)
        {
            if (txn == null || txn.IsVoided) return 0m;
            if (txn.Direction == FiscalDirection.Sale) return txn.Subtotal;
            decimal sourceAmount = txn.GoodsAmount + txn.ServicesAmount;
            return sourceAmount == 0m ? txn.Subtotal : sourceAmount;
        }

        /// <summary>
        /// Only the ten legacy B1 detail boxes accept account mappings. The totals B105, B116 and
        /// B120 are excluded because Refresh derives them.
        /// </summary>
        public static bool IsMappableBox(string boxCode)
        {
            switch (boxCode)
            {
                case "B101":
                case "B102":
                case "B103":
                case "B104":
                case "B110":
                case "B111":
                case "B112":
                case "B113":
                case "B114":
                case "B115":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sums the book amounts of non-voided transactions per target box through the account map.
        /// Each unmapped account key becomes one blocking error.
        /// </summary>
        private static void ApplyMappedAmounts(DeclarationDraft draft, IList<FiscalTransaction> transactions, IList<FiscalAccountMap> maps)
        {
            // Keys match case-insensitively after trimming. A later map for the same key
            // overwrites an earlier one. A map pointing at a non-mappable box is dropped, so its
            // account shows up as unmapped.
            var mapByAccount = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (FiscalAccountMap map in maps ?? new List<FiscalAccountMap>())
            {
                if (map == null || string.IsNullOrWhiteSpace(map.AccountKey) || !IsMappableBox(map.TargetCode)) continue;
                mapByAccount[map.AccountKey.Trim()] = map.TargetCode;
            }

            var totals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var unmapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FiscalTransaction txn in transactions ?? new List<FiscalTransaction>())
            {
                if (txn == null || txn.IsVoided) continue;
                string key = AccountKey(txn);
                string box;
                if (!mapByAccount.TryGetValue(key, out box))
                {
                    // HashSet.Add returns false for a key already seen, so each unmapped account
                    // is reported once however many transactions use it. Its transactions are left
                    // out of every total.
                    if (unmapped.Add(key)) draft.BlockingErrors.Add("La cuenta " + key + " no está mapeada a una casilla del Anexo B1.");
                    continue;
                }
                decimal current;
                // On the first transaction for a box, TryGetValue leaves current at zero.
                totals.TryGetValue(box, out current);
                totals[box] = current + BookAmount(txn);
            }

            // Each total replaces the box's automatic amount and is rounded once per box, not per
            // transaction. Boxes that received no transactions keep zero and their ManualRequired
            // status.
            foreach (KeyValuePair<string, decimal> item in totals)
            {
                var line = draft.Find(item.Key);
                // Find returns null for a box absent from the draft; such totals are skipped.
                if (line != null)
                {
                    line.AutomaticAmount = FiscalMoney.Round(item.Value);
                    line.LineStatus = "OK";
                }
            }
        }

        /// <summary>
        /// Anexo A-1 (Balance general) como primera sección del IR-2.
        /// </summary>
        private static void AddBalanceSheet(DeclarationDraft draft, A1Report balanceSheet, bool approved)
        {
            // With no catalog for the year and form, no A-1 lines and no A-1 warning are added.
            A1CatalogVersion catalog = A1Catalog.ForYear(draft.Year, AnnexForms.BalanceSheet);
            if (catalog == null) return;

            // One status covers every A-1 line: Pendiente without a report, OK when approved,
            // otherwise the draft label.
            string status = balanceSheet == null
                ? "Pendiente"
                : (approved ? "OK" : "Borrador A-1");
            foreach (A1BoxDefinition box in catalog.Boxes)
            {
                // Catalog boxes missing from the report, or every box when there is no report, get
                // zero amounts.
                A1ReportLine line = balanceSheet == null ? null : balanceSheet.Find(box.Code);
                draft.Lines.Add(new DeclarationLine
                {
                    FormCode = AnnexForms.BalanceSheet,
                    BoxCode = box.Code,
                    Section = box.Section,
                    Name = box.Name,
                    Formula = box.IsTotal ? box.Formula : "Balance A-1 (saldos QBD al cierre)",
                    AutomaticAmount = line == null ? 0m : line.OriginalAmount,
                    AdjustmentAmount = line == null ? 0m : line.AdjustmentAmount,
                    LineStatus = status
                });
            }

            if (balanceSheet == null)
            {
                draft.Warnings.Add("Anexo A-1 pendiente: genérelo y apruébelo en Balance A-1 con los saldos de QuickBooks al cierre.");
            }
            else if (!approved)
            {
                // The warning includes the number of blocking issues on the unapproved report.
                draft.Warnings.Add("El Anexo A-1 mostrado es un borrador sin aprobar (" + balanceSheet.BlockingIssues.Count() + " bloqueos).");
            }
        }

        /// <summary>
        /// Compares the profit used by the draft with balance sheet box 10.5 and warns on any
        /// difference. The comparison is exact decimal equality with no tolerance, so a 0.01 gap
        /// still warns.
        /// </summary>
        private static void CrossCheckBalanceSheet(DeclarationDraft draft, A1Report balanceSheet, bool useIncomeStatement)
        {
            // Con B-1 aprobado, la comparación es contra la casilla 14.
            DeclarationLine net = useIncomeStatement ? draft.Find("B1", "14") : draft.Find("B120");
            // A zero profit, such as an empty legacy B1, skips the check entirely, so no warning
            // appears even when box 10.5 is nonzero.
            if (balanceSheet == null || net == null || net.Total == 0m) return;

            decimal expected = balanceSheet.Amount("10.5");
            if (net.Total != expected)
            {
                draft.Warnings.Add("La utilidad del Anexo B1 (" + net.Total.ToString("N2") + ") difiere del resultado del ejercicio del A-1, casilla 10.5 ("
                    + expected.ToString("N2") + ")."
                    + (useIncomeStatement ? string.Empty : " El B1 solo toma 606/607 mapeados;") + " Concilie antes de presentar.");
            }
        }

        /// <summary>
        /// Estado de resultados (Anexo B-1) aprobado.
        /// </summary>
        private static void AddIncomeStatement(DeclarationDraft draft, A1Report incomeStatement)
        {
            // The catalog version stored on the report takes precedence, so a report built on
            // another catalog keeps its own boxes. The year's catalog is the fallback.
            A1CatalogVersion catalog = A1Catalog.ByVersion(incomeStatement.CatalogVersion)
                ?? A1Catalog.ForYear(draft.Year, AnnexForms.IncomeStatement);
            foreach (A1BoxDefinition box in catalog.Boxes)
            {
                // Catalog boxes the report lacks are added with zero amounts but still marked OK,
                // because the report itself is approved.
                A1ReportLine line = incomeStatement.Find(box.Code);
                draft.Lines.Add(new DeclarationLine
                {
                    FormCode = AnnexForms.IncomeStatement,
                    BoxCode = box.Code,
                    Section = box.Section,
                    Name = box.Name,
                    Formula = box.IsTotal ? box.Formula : "Estado de resultados B-1 (saldos QBD)",
                    AutomaticAmount = line == null ? 0m : line.OriginalAmount,
                    AdjustmentAmount = line == null ? 0m : line.AdjustmentAmount,
                    LineStatus = "OK"
                });
            }
        }

        /// <summary>
        /// Detail boxes start as ManualRequired and turn OK only when ApplyMappedAmounts writes a
        /// total into them. The three total boxes are filled later by Refresh.
        /// </summary>
        private static void AddLegacyIncomeStatement(DeclarationDraft draft)
        {
            Line(draft, "B1", "B101", "Ingresos", "Ingresos por operaciones", "607 mapeado, sin ITBIS", "ManualRequired");
            Line(draft, "B1", "B102", "Ingresos", "Ingresos financieros", "607 mapeado, sin ITBIS", "ManualRequired");
            Line(draft, "B1", "B103", "Ingresos", "Ingresos extraordinarios", "607 mapeado, sin ITBIS", "ManualRequired");
            Line(draft, "B1", "B104", "Ingresos", "Otros ingresos", "Solo si la cuenta está mapeada aquí", "ManualRequired");
            Line(draft, "B1", "B105", "Ingresos", "Total ingresos", "B101+B102+B103+B104", "OK");
            Line(draft, "B1", "B110", "Gastos", "Costo de ventas", "606 mapeado, sin ITBIS", "ManualRequired");
            Line(draft, "B1", "B111", "Gastos", "Gastos de personal", "606 mapeado. La nómina sin NCF se ajusta a mano.", "ManualRequired");
            Line(draft, "B1", "B112", "Gastos", "Gastos de ventas", "606 mapeado, sin ITBIS", "ManualRequired");
            Line(draft, "B1", "B113", "Gastos", "Gastos financieros", "606 mapeado, sin ITBIS", "ManualRequired");
            Line(draft, "B1", "B114", "Gastos", "Otros gastos", "Solo si la cuenta está mapeada aquí", "ManualRequired");
            Line(draft, "B1", "B115", "Gastos", "Depreciación contable", "606 mapeado. No es la depreciación fiscal.", "ManualRequired");
            Line(draft, "B1", "B116", "Gastos", "Total costos y gastos", "B110+B111+B112+B113+B114+B115", "OK");
            Line(draft, "B1", "B120", "Resultado", "Utilidad o pérdida contable", "B105-B116", "OK");
        }

        /// <summary>
        /// Lines are added in the report's Order. Form "D" becomes AD and "D-1" becomes AD-1; every
        /// other form becomes AD-2.
        /// </summary>
        private static void AddFiscalAnnexes(DeclarationDraft draft, DAnnexReport annexes)
        {
            foreach (WorksheetLine line in annexes.Lines.OrderBy(l => l.Order))
            {
                draft.Lines.Add(new DeclarationLine
                {
                    FormCode = line.Form == "D" ? "AD" : line.Form == "D-1" ? "AD-1" : "AD-2",
                    BoxCode = (line.Code ?? line.Key.Substring(line.Key.IndexOf(':') + 1)) + (string.IsNullOrEmpty(line.Column) ? string.Empty : " " + line.Column),
                    Section = line.Section,
                    Name = line.Label,
                    Formula = line.Source,
                    AutomaticAmount = line.Amount,
                    LineStatus = line.Kind == WorksheetBoxKind.Formula ? "OK" : line.KindText
                });
            }
        }

        /// <summary>
        /// Copies forms G, E and IR-2 in that order; G and E gain an "A" prefix. Box codes drop the
        /// form prefix from the key, so "G:2.2" becomes "2.2". Columns go into the line name rather
        /// than the code.
        /// </summary>
        private static void AddLiquidation(DeclarationDraft draft, LiquidationReport liquidation, A1Report incomeStatement, bool useIncomeStatement, DAnnexReport fiscalAnnexes)
        {
            foreach (string form in new[] { "G", "E", "IR-2" })
            {
                foreach (WorksheetLine line in liquidation.Form(form))
                {
                    draft.Lines.Add(new DeclarationLine
                    {
                        FormCode = form == "IR-2" ? "IR-2" : "A" + form,
                        BoxCode = line.Key.Substring(line.Key.IndexOf(':') + 1),
                        Section = line.Section,
                        Name = line.Label + (string.IsNullOrEmpty(line.Column) ? string.Empty : " · " + line.Column),
                        Formula = line.Source,
                        AutomaticAmount = line.Amount,
                        LineStatus = line.Kind == WorksheetBoxKind.Formula ? "OK" : line.KindText
                    });
                }
            }
            // Only when the approved B-1 is in use, IR-2 box 1 of the liquidation must equal B-1
            // box 14. A mismatch warns but does not block.
            if (useIncomeStatement && incomeStatement.Amount("14") != liquidation.Amount("IR-2:1"))
            {
                draft.Warnings.Add("La liquidación aprobada usa un resultado (IR-2 casilla 1: " + liquidation.Amount("IR-2:1").ToString("N2")
                    + ") distinto del B-1 aprobado vigente (casilla 14: " + incomeStatement.Amount("14").ToString("N2") + "). Regenérela y apruébela de nuevo.");
            }
            // The inventory adjustment in G box 2.2 must equal D-2 box 37-A. The check is skipped
            // when no depreciation annexes were supplied.
            if (fiscalAnnexes != null && fiscalAnnexes.Amount("D-2:37-A") != liquidation.Amount("G:2.2"))
            {
                draft.Warnings.Add("El ajuste de inventario del anexo G (2.2: " + liquidation.Amount("G:2.2").ToString("N2")
                    + ") no coincide con la casilla 37 del D-2 aprobado (" + fiscalAnnexes.Amount("D-2:37-A").ToString("N2") + "). Regenere la liquidación.");
            }
        }

        /// <summary>
        /// Copies forms J and ACTIVO, with J renamed AJ. Removing the IR2 R30 line afterwards means
        /// any later adjustment aimed at IR2 R30 is ignored with a warning.
        /// </summary>
        private static void AddComplementary(DeclarationDraft draft, ComplementaryReport complementary, LiquidationReport liquidation)
        {
            foreach (string form in new[] { "J", "ACTIVO" })
            {
                foreach (WorksheetLine line in complementary.Form(form))
                {
                    draft.Lines.Add(new DeclarationLine
                    {
                        FormCode = form == "J" ? "AJ" : "ACTIVO",
                        BoxCode = line.Key.Substring(line.Key.IndexOf(':') + 1),
                        Section = line.Section,
                        Name = line.Label + (string.IsNullOrEmpty(line.Column) ? string.Empty : " · " + line.Column),
                        Formula = line.Source,
                        AutomaticAmount = line.Amount,
                        LineStatus = line.Kind == WorksheetBoxKind.Formula ? "OK" : line.KindText
                    });
                }
            }
            // El formulario ACTIVO sustituye la casilla manual R30.
            draft.Lines.RemoveAll(l => l.FormCode == "IR2" && l.BoxCode == "R30");
            // Requires ACTIVO box 40 to equal the tax liquidated in the approved liquidation; it
            // is checked only when a liquidation is supplied.
            if (liquidation != null && liquidation.TaxLiquidated != complementary.Amount("ACTIVO:40"))
            {
                draft.Warnings.Add("El crédito por ISR del ACTIVO (casilla 40: " + complementary.Amount("ACTIVO:40").ToString("N2")
                    + ") no coincide con la casilla 12 de la liquidación aprobada (" + liquidation.TaxLiquidated.ToString("N2")
                    + "). Regenere y apruebe el anexo J y el ACTIVO.");
            }
        }

        /// <summary>
        /// Creates the placeholder boxes the annexes have not supplied. Without depreciation
        /// annexes, the four category boxes are added; DDEP and D101 are always added. With an
        /// approved liquidation, only R20, R30 and H0 are added. The D2, E, G and R01–R11 boxes are
        /// then not created, and Refresh's Set skips any box that Find does not locate.
        /// </summary>
        private static void AddManualStructure(DeclarationDraft draft, bool useIncomeStatement, bool hasFiscalAnnexes, bool hasLiquidation)
        {
            if (!hasFiscalAnnexes)
            {
            Line(draft, "D", "D201", "Categoría II", "Costo fiscal categoría II", "Manual. Requiere el costo del año anterior.", "ManualRequired");
            Line(draft, "D", "D202", "Categoría II", "Depreciación fiscal categoría II", "Manual", "ManualRequired");
            Line(draft, "D", "D301", "Categoría III", "Costo fiscal categoría III", "Manual", "ManualRequired");
            Line(draft, "D", "D302", "Categoría III", "Depreciación fiscal categoría III", "Manual", "ManualRequired");
            }
            // DDEP's label depends on its source, but its amount is set later in Refresh from the
            // annex or from D202 + D302.
            Line(draft, "D", "DDEP", "Total", "Depreciación fiscal admitida", hasFiscalAnnexes
                ? "Anexos D (14 + 22 + 30) y D-1 aprobados" : "D202+D302", "OK");
            Line(draft, "D1", "D101", "Amortización", "Amortización fiscal", "Manual", "ManualRequired");
            if (hasLiquidation)
            {
                Line(draft, "IR2", "R20", "Otras", "Contribución Ley 225-20", "Casilla aparte. La tasa del ejercicio no se infiere.", "ManualRequired");
                Line(draft, "IR2", "R30", "Otras", "Impuesto a los activos", "Revisión. No se elige solo entre el 1% y el 27%.", "ManualRequired");
                Line(draft, "H", "H0", "Beneficiario", "Beneficiarios finales H-1 y H-2", "Dato societario, no contable", "Incompleto");
            }
            else
            {
                Line(draft, "D2", "D2UTIL", "Conciliación", "Utilidad contable", useIncomeStatement ? "Anexo B-1 casilla 14" : "Anexo B1 casilla B120", "OK");
                Line(draft, "D2", "D2ND", "Conciliación", "Gastos no deducibles", "Ajuste manual documentado", "ManualRequired");
                Line(draft, "D2", "D2EX", "Conciliación", "Ingresos exentos", "Ajuste manual documentado. Resta la renta neta.", "ManualRequired");
                Line(draft, "D2", "D2NETA", "Conciliación", "Renta neta imponible", "Utilidad + no deducibles - exentos; la depreciación fiscal sustituye a la contable solo si el anexo D tiene monto", "OK");
                Line(draft, "E", "E01", "Créditos", "ISR retenido por clientes", "Manual. No se toma del IR-17.", "ManualRequired");
                // R01-R11 se calculan en Refresh.
                Line(draft, "G", "G01", "Pagos", "Anticipos pagados", "Manual", "ManualRequired");
                Line(draft, "G", "G02", "Pagos", "Saldo a favor del ejercicio anterior", "Manual", "ManualRequired");
                Line(draft, "IR2", "R01", "Liquidación", "Renta neta imponible", "Anexo D2", "OK");
                Line(draft, "IR2", "R02", "Liquidación", "ISR 27%", "27% de la renta neta positiva", "OK");
                Line(draft, "IR2", "R03", "Liquidación", "Anticipos y saldo anterior", "Anexo G", "OK");
                Line(draft, "IR2", "R04", "Liquidación", "Retenciones sufridas", "Anexo E", "OK");
                Line(draft, "IR2", "R10", "Liquidación", "Impuesto a pagar", "R02-R03-R04 si es positivo", "OK");
                Line(draft, "IR2", "R11", "Liquidación", "Saldo a favor", "Exceso de créditos sobre el ISR", "OK");
                Line(draft, "IR2", "R20", "Otras", "Contribución Ley 225-20", "Casilla aparte. La tasa del ejercicio no se infiere.", "ManualRequired");
                Line(draft, "IR2", "R30", "Otras", "Impuesto a los activos", "Revisión. No se elige solo entre el 1% y el 27%.", "ManualRequired");
                Line(draft, "H", "H0", "Beneficiario", "Beneficiarios finales H-1 y H-2", "Dato societario, no contable", "Incompleto");
            }
        }

        /// <summary>
        /// Recomputes the derived boxes in dependency order: B1 totals, fiscal depreciation, the D2
        /// reconciliation, then R01–R11. Example: profit 1,000,000, non-deductible 50,000 and
        /// exempt 20,000 give 1,030,000. Adding back book depreciation of 100,000 and subtracting
        /// DDEP of 80,000 gives 1,050,000. That yields R02 = 283,500; credits of 150,000 then leave
        /// R10 = 133,500 and R11 = 0.
        /// </summary>
        private static void Refresh(DeclarationDraft draft, bool useIncomeStatement, DAnnexReport fiscalAnnexes)
        {
            // When the approved B-1 is used, these legacy boxes do not exist and the three Set
            // calls do nothing.
            Set(draft, "B105", draft.Amount("B101") + draft.Amount("B102") + draft.Amount("B103") + draft.Amount("B104"));
            Set(draft, "B116", draft.Amount("B110") + draft.Amount("B111") + draft.Amount("B112") + draft.Amount("B113") + draft.Amount("B114") + draft.Amount("B115"));
            Set(draft, "B120", draft.Amount("B105") - draft.Amount("B116"));
            Set(draft, "DDEP", fiscalAnnexes != null ? fiscalAnnexes.FiscalDepreciation : (draft.Amount("D202") + draft.Amount("D302")));
            // Profit comes from B-1 box 14 when that statement is used, otherwise from the B120
            // just computed.
            decimal profit = useIncomeStatement ? draft.Amount("B1", "14") : draft.Amount("B120");
            decimal contableDep = useIncomeStatement
                ? B1Catalog.BookDepreciationBoxes.Sum(code => draft.Amount("B1", code))
                : draft.Amount("B115");
            Set(draft, "D2UTIL", profit);
            decimal net = draft.Amount("D2UTIL") + draft.Amount("D2ND") - draft.Amount("D2EX");
            // Book depreciation is swapped for fiscal depreciation and amortization only when one
            // of them is nonzero. With both at zero, the accounting profit passes through
            // unchanged.
            if (draft.Amount("DDEP") != 0m || draft.Amount("D101") != 0m)
            {
                net = net + contableDep - draft.Amount("DDEP") - draft.Amount("D101");
            }
            Set(draft, "D2NETA", net);
            Set(draft, "R01", draft.Amount("D2NETA"));
            // A loss or a zero income yields no tax, never a negative one.
            decimal tax = draft.Amount("R01") > 0m ? draft.Amount("R01") * IsrRate : 0m;
            Set(draft, "R02", tax);
            Set(draft, "R03", draft.Amount("G01") + draft.Amount("G02"));
            Set(draft, "R04", draft.Amount("E01"));
            // The balance lands in only one of R10 and R11. With R02 at 0 and credits of 30,000,
            // R10 is 0 and R11 is 30,000.
            decimal liquidation = draft.Amount("R02") - draft.Amount("R03") - draft.Amount("R04");
            Set(draft, "R10", liquidation > 0m ? liquidation : 0m);
            Set(draft, "R11", liquidation < 0m ? Math.Abs(liquidation) : 0m);
        }

        /// <summary>
        /// Each adjustment goes to the first line whose form and box codes match
        /// case-insensitively. Adjustments with no matching box only warn. Adjustments without a
        /// reason are blocking errors and are not applied. Several adjustments to one box add up,
        /// so 500 and -200 leave 300, and their reasons are joined with spaces in the notes.
        /// </summary>
        private static void ApplyAdjustments(DeclarationDraft draft, IList<FiscalAdjustment> adjustments)
        {
            foreach (FiscalAdjustment adjustment in adjustments ?? new List<FiscalAdjustment>())
            {
                if (adjustment == null) continue;
                DeclarationLine line = draft.Lines.FirstOrDefault(l =>
                    string.Equals(l.FormCode, adjustment.FormCode, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(l.BoxCode, adjustment.BoxCode, StringComparison.OrdinalIgnoreCase));
                if (line == null)
                {
                    draft.Warnings.Add("Ajuste ignorado para casilla inexistente " + adjustment.BoxCode);
                    continue;
                }
                if (string.IsNullOrWhiteSpace(adjustment.Reason))
                {
                    draft.BlockingErrors.Add("El ajuste de " + adjustment.BoxCode + " requiere motivo.");
                    continue;
                }
                line.AdjustmentAmount = FiscalMoney.Round(line.AdjustmentAmount + adjustment.Amount);
                line.Notes = (line.Notes + " " + adjustment.Reason).Trim();
            }
        }

        /// <summary>
        /// Rounds through FiscalMoney. Find looks the box up by its code only, and a box it does
        /// not locate is skipped without any message.
        /// </summary>
        private static void Set(DeclarationDraft draft, string box, decimal amount)
        {
            DeclarationLine line = draft.Find(box);
            if (line != null) line.AutomaticAmount = FiscalMoney.Round(amount);
        }

        /// <summary>
        /// New lines start with zero automatic and adjustment amounts until Set or an adjustment
        /// fills them.
        /// </summary>
        private static void Line(DeclarationDraft draft, string form, string box, string section,
            string name, string formula, string status)
        {
            draft.Lines.Add(new DeclarationLine { FormCode = form, BoxCode = box, Section = section, Name = name, Formula = formula, LineStatus = status });
        }
    }

    public static class AnnexForms
    {
        /// <summary>A-1: Balance general.</summary>
        public const string BalanceSheet = "A1";
        /// <summary>B-1: Estado de resultados.</summary>
        public const string IncomeStatement = "B1";

        /// <summary>
        /// Any code other than B1, compared case-insensitively, maps to A1, including null and
        /// unknown codes. So "b1" gives "B1" and "X" gives "A1".
        /// </summary>
        public static string Normalize(string formCode)
        {
            return string.Equals(formCode, IncomeStatement, StringComparison.OrdinalIgnoreCase)
                ? IncomeStatement : BalanceSheet;
        }
    }

    public static class A1AccountTypes
    {
        /// <summary>
        /// Account types counted as profit and loss, compared case-insensitively after Normalize
        /// removes spaces.
        /// </summary>
        private static readonly HashSet<string> ProfitAndLoss = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Income", "CostOfGoodsSold", "Expense", "OtherIncome", "OtherExpense" };

        public static bool IsProfitAndLoss(string accountType)
        {
            return ProfitAndLoss.Contains(Normalize(accountType));
        }

        public static bool IsNonPosting(string accountType)
        {
            return string.Equals(Normalize(accountType), "NonPosting", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Anything that is neither profit-and-loss nor non-posting counts as balance sheet,
        /// including empty or unknown types.
        /// </summary>
        public static bool IsBalanceSheet(string accountType)
        {
            return !IsProfitAndLoss(accountType) && !IsNonPosting(accountType);
        }

        /// <summary>
        /// Removes every space and turns null into empty, so "Other Income" matches "OtherIncome".
        /// </summary>
        public static string Normalize(string accountType)
        {
            return (accountType ?? string.Empty).Replace(" ", string.Empty).Trim();
        }
    }

    public sealed class A1LedgerAccount
    {
        public string ListId { get; set; }
        public string FullName { get; set; }
        public string AccountNumber { get; set; }
        public string AccountType { get; set; }
        /// <summary>
        /// New accounts count as active unless IsActive is set false.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public string Currency { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public bool FoundInTrialBalance { get; set; }
        /// <summary>
        /// Positive for debit balances and negative for credit balances; Debit 500 and Credit 200
        /// give 300.
        /// </summary>
        public decimal NetDebit { get { return Debit - Credit; } }
        public bool IsProfitAndLoss { get { return A1AccountTypes.IsProfitAndLoss(AccountType); } }
        public string Display
        {
            // The account number, when present, prefixes the name with a middle dot, for example
            // "1100 · Cash".
            get { return string.IsNullOrWhiteSpace(AccountNumber) ? FullName : AccountNumber + " · " + FullName; }
        }
    }

    public sealed class A1BalanceSnapshot
    {
        public long Id { get; set; }
        public string Uid { get; set; }
        public string CompanyKey { get; set; }
        public int FiscalYear { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime ClosingDate { get; set; }
        public DateTime ImportedAt { get; set; }
        public string ImportedBy { get; set; }
        public string SourceDescription { get; set; }
        public string QbCompanyFile { get; set; }
        public decimal TrialBalanceDebitTotal { get; set; }
        public decimal TrialBalanceCreditTotal { get; set; }
        /// <summary>
        /// Nullable, so a missing profit-and-loss figure stays distinguishable from a zero one.
        /// </summary>
        public decimal? ProfitAndLossNetIncome { get; set; }
        public List<string> ImportErrors { get; set; } = new List<string>();
        public List<A1LedgerAccount> Accounts { get; set; } = new List<A1LedgerAccount>();
        /// <summary>
        /// Depends only on ImportErrors: the snapshot is complete exactly when no import error was
        /// recorded.
        /// </summary>
        public bool IsComplete { get { return ImportErrors.Count == 0; } }
    }

    public sealed class A1AccountMapping
    {
        public long Id { get; set; }
        public string AccountListId { get; set; }
        public string AccountFullName { get; set; }
        public string AccountType { get; set; }
        public string BoxCode { get; set; }
        public A1AllocationMode Mode { get; set; }
        public decimal Value { get; set; }
        public string Note { get; set; }
        public string ConfirmedBy { get; set; }
        public DateTime? ConfirmedAt { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// MemberwiseClone copies every field. All of them are value types or immutable strings, so
        /// the copy shares no mutable state with the original.
        /// </summary>
        public A1AccountMapping Clone() { return (A1AccountMapping)MemberwiseClone(); }
    }

    public sealed class A1ConfigVersion
    {
        public long Id { get; set; }
        public string CompanyKey { get; set; }
        public int FiscalYear { get; set; }
        public int VersionNo { get; set; }
        public string CatalogVersion { get; set; }
        /// <summary>
        /// New versions start in draft status.
        /// </summary>
        public string Status { get; set; } = "Borrador";
        public DateTime PeriodStart { get; set; }
        public DateTime ClosingDate { get; set; }
        /// <summary>
        /// Defaults to one cent.
        /// </summary>
        public decimal Tolerance { get; set; } = 0.01m;
        public long? CopiedFromId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? LockedAt { get; set; }
        public string LockedBy { get; set; }
        /// <summary>
        /// Locked only when Status equals "Cerrada", ignoring case; any other status, including the
        /// draft default, leaves the version editable.
        /// </summary>
        public bool IsLocked { get { return string.Equals(Status, "Cerrada", StringComparison.OrdinalIgnoreCase); } }
        public List<A1AccountMapping> Mappings { get; set; } = new List<A1AccountMapping>();
    }

    public sealed class A1AuxiliaryEntry
    {
        public long Id { get; set; }
        public string SourceType { get; set; }
        public string BoxCode { get; set; }
        public decimal Amount { get; set; }
        public DateTime AsOfDate { get; set; }
        public string Document { get; set; }
        public string Reference { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class A1AdjustmentLine
    {
        public string BoxCode { get; set; }
        public string AccountListId { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class A1PresentationAdjustment
    {
        public long Id { get; set; }
        public string Reason { get; set; }
        public string SupportDocument { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Voiding is recorded by flag, user, time and reason rather than by deleting the
        /// adjustment.
        /// </summary>
        public bool IsVoided { get; set; }
        public string VoidedBy { get; set; }
        public DateTime? VoidedAt { get; set; }
        public string VoidReason { get; set; }
        public List<A1AdjustmentLine> Lines { get; set; } = new List<A1AdjustmentLine>();
        public string Summary
        {
            // Joins each line as box code and amount with two decimals, separated by semicolons,
            // for example "10.5 1,234.00; 2.1 -50.00". The number format follows the current
            // culture.
            get { return string.Join("; ", Lines.Select(l => l.BoxCode + " " + l.Amount.ToString("N2"))); }
        }
    }
}
