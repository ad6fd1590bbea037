/*
 * Runs the cross-checks on a computed A-1 report and records blocking alerts or warnings on it.
 * Validate is the single entry point: it first checks the imported QuickBooks source, and stops
 * there if there is no snapshot or the report has no lines. Otherwise it branches on whether the
 * catalog is a balance sheet or an income statement. It then reconciles auxiliary entries and
 * linked-annex boxes, and finally adds account-level warnings. Most checks compare an absolute
 * difference against one tolerance. ValidateAuxiliaries also writes each reconciled sum into the
 * report line's AuxiliaryAmount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Tolerancias y comprobaciones cruzadas del A-1. Cada control que falla genera una alerta
    /// bloqueante o una advertencia en el reporte.
    /// </summary>
    public static class A1Reconciliation
    {
        public static void Validate(A1Report report, A1CalculationInput input)
        {
            var config = input.Config;
            var snapshot = input.Snapshot;
            // A negative configured tolerance is used as its absolute value, so every later
            // comparison stays meaningful. Example: with tolerance -0.50, a difference of 0.40
            // passes and 0.60 fails.
            var tolerance = Math.Abs(config.Tolerance);

            // Runs before the early return so that a missing snapshot is still reported as
            // SOURCE_MISSING.
            ValidateSource(report, config, snapshot);

            // Every later step reads snapshot members, so none of them run without a snapshot. An
            // empty report is also left with only the source alerts.
            if (snapshot == null || report.Lines.Count == 0)
            {
                return;
            }

            if (input.Catalog.IsBalanceSheet)
            {
                // Box 6 must equal box 11 within tolerance. Example: assets 1,000.40 against
                // 1,000.00 with tolerance 0.50 gives a difference of 0.40, so nothing is blocked.
                // Against 999.00 the difference is 1.40 and the check blocks, with a positive
                // difference because assets are larger.
                var assets = report.Amount("6");
                var passivo = report.Amount("11");
                if (Math.Abs(assets - passivo) > tolerance)
                {
                    A1Calculator.Block(
                        report,
                        "BALANCE_MISMATCH",
                        "Total activos (casilla 6) " + assets.ToString("N2") + " no es igual a pasivo y patrimonio (casilla 11) " + passivo.ToString("N2") + ". Diferencia: " + (assets - passivo).ToString("N2") + ".",
                        box: "6",
                        difference: assets - passivo);
                }

                // Only the balance-sheet branch checks box 10.5. The income-statement branch
                // checks box 14 instead.
                ValidateCurrentYearResult(report, snapshot, tolerance);
            }
            else
            {
                ValidateIncomeStatement(report, input, tolerance);
            }

            // These three steps run for both catalog kinds, after the kind-specific checks have
            // already added their issues.
            ValidateAuxiliaries(report, input, tolerance);
            ValidateLinkedBoxes(report, input, tolerance);
            AddWarnings(report, input);
        }

        /// <summary>
        /// En la plantilla oficial algunas casillas no se sacan de los saldos de QuickBooks, sino que
        /// se toman de otro anexo. Si ese anexo da un número distinto, el A-1 no puede salir como si cuadrara.
        /// </summary>
        private static void ValidateLinkedBoxes(A1Report report, A1CalculationInput input, decimal tolerance)
        {
            // A null map is treated as empty. Sorting the keys case-insensitively makes the issue
            // order the same on every run.
            var linked = input.LinkedBoxValues ?? new Dictionary<string, decimal>();
            foreach (var entry in linked.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                var line = report.Find(entry.Key);
                // A linked value for a box the report does not contain is skipped without any
                // alert.
                if (line == null)
                {
                    continue;
                }

                // The difference is report minus annex. Example: box 1,200.00 against an annex
                // value of 1,150.00 with tolerance 1 gives +50.00, which blocks.
                var diferencia = line.FinalAmount - entry.Value;
                if (Math.Abs(diferencia) <= tolerance)
                {
                    continue;
                }

                // The issue is built here rather than through A1Calculator.Block so the
                // contributing QuickBooks accounts can be attached to it.
                var issue = new A1Issue
                {
                    Severity = A1IssueSeverity.Blocking,
                    Code = "LINKED_ANNEX_DIFF",
                    Message = "La casilla " + entry.Key + " (" + line.FinalAmount.ToString("N2") + ") no coincide con " + (input.LinkedBoxLabel ?? "el anexo vinculado") + " (" + entry.Value.ToString("N2") + "). En la plantilla oficial esta casilla se toma de ese anexo.",
                    BoxCode = entry.Key,
                    Difference = diferencia
                };
                // Only components that carry an account ListId are listed, and the names are kept
                // in the same order as the ids.
                foreach (var comp in line.Components.Where(c => !string.IsNullOrWhiteSpace(c.AccountListId)))
                {
                    issue.AccountListIds.Add(comp.AccountListId);
                    issue.AccountNames.Add(comp.AccountName);
                }

                report.Issues.Add(issue);
            }

            // Sin importes del anexo D, las casillas que se toman de él y tienen importe se advierten.
            if (!input.Catalog.Verified || linked.Count > 0)
            {
                return;
            }

            var conRespaldo = input.Catalog.IsBalanceSheet
                ? new[] { "1.5", "1.6", "1.7" }
                : new[] { "5" };
            // Boxes with a zero amount need no annex, so they are dropped. The first remaining box
            // becomes the warning's box reference.
            var conImporte = conRespaldo.Where(c => report.Amount(c) != 0m).ToList();
            if (conImporte.Count > 0)
            {
                A1Calculator.Warn(
                    report,
                    "ANNEX_D_NOT_APPROVED",
                    "En la plantilla oficial las casillas " + string.Join(", ", conImporte) + " se toman del anexo D. Apruebe el anexo D para conciliarlas.",
                    conImporte[0]);
            }
        }

        private static void ValidateIncomeStatement(A1Report report, A1CalculationInput input, decimal tolerance)
        {
            // Box 15 must equal total income in box 4. The difference is reported as 15 minus 4.
            var ingresos = report.Amount("4");
            var total = report.Amount("15");
            if (Math.Abs(total - ingresos) > tolerance)
            {
                A1Calculator.Block(
                    report,
                    "COLUMN_MISMATCH",
                    "La casilla 15 (" + total.ToString("N2") + ") no es igual al total de ingresos, casilla 4 (" + ingresos.ToString("N2") + ").",
                    box: "15",
                    difference: total - ingresos);
            }

            var resultado = report.Amount("14");
            var snapshot = input.Snapshot;
            // A missing P&L net income blocks on its own, because without it box 14 cannot be
            // checked at all.
            if (snapshot.ProfitAndLossNetIncome == null)
            {
                A1Calculator.Block(
                    report,
                    "RESULT_SOURCE_MISSING",
                    "No se obtuvo la utilidad neta del estado de resultados de QuickBooks para comprobar la casilla 14.",
                    "14");
            }
            else if (Math.Abs(resultado - snapshot.ProfitAndLossNetIncome.Value) > tolerance)
            {
                A1Calculator.Block(
                    report,
                    "RESULT_MISMATCH",
                    "La casilla 14 (" + resultado.ToString("N2") + ") no coincide con la utilidad neta del estado de resultados de QuickBooks ("
                    + snapshot.ProfitAndLossNetIncome.Value.ToString("N2") + "). Revise que el año fiscal de QuickBooks empiece el " + report.PeriodStart.ToString("dd/MM/yyyy") + ".",
                    box: "14",
                    difference: resultado - snapshot.ProfitAndLossNetIncome.Value);
            }

            // A missing approved A-1 result is only a warning. A result that is present but
            // differs beyond tolerance blocks.
            if (input.LinkedResult == null)
            {
                A1Calculator.Warn(
                    report,
                    "A1_NOT_APPROVED",
                    "No hay un Anexo A-1 aprobado para " + report.FiscalYear + ": la casilla 14 no se pudo cruzar con la 10.5 del balance.",
                    "14");
            }
            else if (Math.Abs(resultado - input.LinkedResult.Value) > tolerance)
            {
                A1Calculator.Block(
                    report,
                    "A1_RESULT_MISMATCH",
                    "La casilla 14 (" + resultado.ToString("N2") + ") no es igual al resultado del ejercicio del A-1, casilla 10.5 (" + input.LinkedResult.Value.ToString("N2") + (string.IsNullOrEmpty(input.LinkedResultLabel) ? string.Empty : ", " + input.LinkedResultLabel) + ").",
                    box: "14",
                    difference: resultado - input.LinkedResult.Value);
            }

            // The unverified-catalog warning is attached to box 11.3.
            if (!input.Catalog.Verified)
            {
                A1Calculator.Warn(report, "CATALOG_UNVERIFIED", "Esta versión del B-1 (" + input.Catalog.Version + ") no está cotejada con la plantilla oficial. Cree una versión nueva para usar el catálogo 2026.", "11.3");
            }
        }

        private static void ValidateSource(A1Report report, A1ConfigVersion config, A1BalanceSnapshot snapshot)
        {
            if (snapshot == null)
            {
                // Without a snapshot nothing else can be compared, so the method returns after
                // this single block.
                A1Calculator.Block(report, "SOURCE_MISSING", "No hay saldos de QuickBooks importados para el cierre " + config.ClosingDate.ToString("dd/MM/yyyy") + ". Use «Importar de QuickBooks».");
                return;
            }

            // Each import error becomes its own SOURCE_INCOMPLETE block.
            foreach (var error in snapshot.ImportErrors)
            {
                A1Calculator.Block(report, "SOURCE_INCOMPLETE", "Fuente incompleta: " + error);
            }

            // Only the calendar dates are compared, so different times of day on the same date
            // still match.
            if (snapshot.ClosingDate.Date != config.ClosingDate.Date)
            {
                A1Calculator.Block(report, "CUTOFF_MISMATCH", "Los saldos importados son al " + snapshot.ClosingDate.ToString("dd/MM/yyyy") + " y el cierre configurado es " + config.ClosingDate.ToString("dd/MM/yyyy") + ".");
            }

            if (snapshot.PeriodStart.Date != config.PeriodStart.Date)
            {
                A1Calculator.Block(report, "PERIOD_MISMATCH", "El resultado importado empieza el " + snapshot.PeriodStart.ToString("dd/MM/yyyy") + " y el ejercicio configurado empieza el " + config.PeriodStart.ToString("dd/MM/yyyy") + ".");
            }

            var diferenciaTb = snapshot.TrialBalanceDebitTotal - snapshot.TrialBalanceCreditTotal;
            // Unlike the box checks, the trial balance must match exactly, with no tolerance
            // applied.
            if (diferenciaTb != 0m)
            {
                A1Calculator.Block(
                    report,
                    "TB_UNBALANCED",
                    "El balance de comprobación importado no cuadra: débitos " + snapshot.TrialBalanceDebitTotal.ToString("N2") + ", créditos " + snapshot.TrialBalanceCreditTotal.ToString("N2") + ".",
                    difference: diferenciaTb);
            }

            // Comprobación cruzada: si el balance de comprobación de QuickBooks cuadra, la suma de
            // los saldos netos por cuenta debe ser cero. Si no lo es, el plan de cuentas está incompleto
            // y el A-1 parecería cuadrar cuando en realidad faltan cuentas.
            var sumaFuente = snapshot.Accounts.Sum(a => a.NetDebit);
            // The account-sum check runs only when the trial balance totals match. An unbalanced
            // trial balance is already reported above and would make this check meaningless.
            // Example: debits 500 and credits 500, but account nets summing to 30, blocks with a
            // difference of 30.
            if (sumaFuente != 0m && diferenciaTb == 0m)
            {
                A1Calculator.Block(
                    report,
                    "TB_ACCOUNTS_INCOMPLETE",
                    "La suma de los saldos por cuenta no cuadra (" + sumaFuente.ToString("N2") + "): falta alguna cuenta del balance de comprobación en el plan de cuentas.",
                    difference: sumaFuente);
            }
        }

        private static void ValidateCurrentYearResult(A1Report report, A1BalanceSnapshot snapshot, decimal tolerance)
        {
            // The line is looked up before the null check on net income, but it is used only after
            // that check passes.
            var line = report.Find("10.5");
            if (snapshot.ProfitAndLossNetIncome == null)
            {
                A1Calculator.Block(report, "RESULT_SOURCE_MISSING", "No se obtuvo la utilidad neta del estado de resultados de QuickBooks para comprobar la casilla 10.5.", "10.5");
                // Returning here also skips the zero-result warning, because that warning needs
                // the P&L figure.
                return;
            }

            var profitAndLossNetIncome = snapshot.ProfitAndLossNetIncome.Value;
            var diferencia = line.FinalAmount - profitAndLossNetIncome;
            if (Math.Abs(diferencia) > tolerance)
            {
                A1Calculator.Block(
                    report,
                    "RESULT_MISMATCH",
                    "La casilla 10.5 (" + line.FinalAmount.ToString("N2") + ") no coincide con la utilidad neta del estado de resultados (" + profitAndLossNetIncome.ToString("N2") + "). Revise que el año fiscal de QuickBooks empiece el " + report.PeriodStart.ToString("dd/MM/yyyy") + ".",
                    box: "10.5",
                    difference: diferencia);
            }

            // The zero-result warning needs both the report's current-year result and the
            // QuickBooks net income to be zero.
            if (report.CurrentYearResult == 0m && profitAndLossNetIncome == 0m)
            {
                A1Calculator.Warn(report, "RESULT_ZERO", "El resultado del ejercicio es cero. Si en QuickBooks se registró un asiento de cierre, el resultado quedó dentro de 10.4: reclasifíquelo con un ajuste de presentación documentado.", "10.5");
            }
        }

        private static void ValidateAuxiliaries(A1Report report, A1CalculationInput input, decimal tolerance)
        {
            // Se descartan las entradas nulas.
            var entries = (input.AuxiliaryEntries ?? new List<A1AuxiliaryEntry>()).Where(e => e != null).ToList();

            // Each entry is checked on its own, and several blocks can come from one entry. An
            // entry with an invalid target is still counted in the per-box reconciliation below.
            foreach (var entry in entries)
            {
                var box = input.Catalog.Find(entry.BoxCode);
                // A null SourceType is looked up as the empty string. A missing box or a total box
                // is always an invalid target.
                if (box == null || box.IsTotal || !box.AllowedSources.Contains(entry.SourceType ?? string.Empty))
                {
                    A1Calculator.Block(report, "AUX_INVALID_TARGET", "El auxiliar " + entry.SourceType + " no puede alimentar la casilla " + entry.BoxCode + ".", entry.BoxCode);
                }

                if (entry.AsOfDate.Date != input.Config.ClosingDate.Date)
                {
                    A1Calculator.Block(report, "AUX_CUTOFF_MISMATCH", "El auxiliar de la casilla " + entry.BoxCode + " es al " + entry.AsOfDate.ToString("dd/MM/yyyy") + " y el cierre es " + input.Config.ClosingDate.ToString("dd/MM/yyyy") + ".", entry.BoxCode);
                }

                if (string.IsNullOrWhiteSpace(entry.Document))
                {
                    A1Calculator.Block(report, "AUX_NO_DOCUMENT", "El auxiliar de la casilla " + entry.BoxCode + " no indica el documento de soporte.", entry.BoxCode);
                }
            }

            // Cada casilla con auxiliar se concilia de forma independiente contra el saldo que va en
            // esa casilla. No se compara la suma global de auxiliares contra ninguna casilla.
            foreach (var grupo in entries.GroupBy(e => e.BoxCode, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var line = report.Find(grupo.Key);
                // Boxes that are absent from the report, and total lines, are not reconciled.
                if (line == null || line.IsTotal)
                {
                    continue;
                }

                // The rounded sum is stored on the line before any comparison, so it is recorded
                // whether or not the box reconciles. Example: entries of 600 and 400 against a
                // line of 1,050 with tolerance 1 give a difference of +50, which blocks.
                var esperado = FiscalMoney.Round(grupo.Sum(e => e.Amount));
                line.AuxiliaryAmount = esperado;
                var diferencia = line.FinalAmount - esperado;
                if (Math.Abs(diferencia) > tolerance)
                {
                    // The alert code comes only from the first entry's source type. Any source
                    // type other than ANEXO_D or INVENTORY_AUX is reported as a fixed-asset
                    // difference.
                    var sourceType = grupo.First().SourceType;
                    string code, donde;
                    if (string.Equals(sourceType, "ANEXO_D", StringComparison.OrdinalIgnoreCase))
                    {
                        code = "ANNEX_D_DIFF";
                        donde = "el costo de ventas del anexo D";
                    }
                    else if (string.Equals(sourceType, "INVENTORY_AUX", StringComparison.OrdinalIgnoreCase))
                    {
                        code = "INVENTORY_AUX_DIFF";
                        donde = "el auxiliar de inventarios";
                    }
                    else
                    {
                        code = "FIXED_ASSET_AUX_DIFF";
                        donde = "el auxiliar de activos fijos";
                    }

                    var issue = new A1Issue
                    {
                        Severity = A1IssueSeverity.Blocking,
                        Code = code,
                        Message = "La casilla " + grupo.Key + " (" + line.FinalAmount.ToString("N2") + ") no concilia con " + donde + " (" + esperado.ToString("N2") + "). Diferencia: " + diferencia.ToString("N2") + ".",
                        BoxCode = grupo.Key,
                        Difference = diferencia
                    };
                    // The contributing accounts are attached the same way as in
                    // ValidateLinkedBoxes.
                    foreach (var comp in line.Components.Where(c => !string.IsNullOrWhiteSpace(c.AccountListId)))
                    {
                        issue.AccountListIds.Add(comp.AccountListId);
                        issue.AccountNames.Add(comp.AccountName);
                    }

                    report.Issues.Add(issue);
                }
            }

            // Casillas con importe que deben conciliarse con un anexo o auxiliar y no tienen con qué.
            if (!input.Catalog.IsBalanceSheet)
            {
                var casilla5 = report.Find("5");
                var anexoD = input.LinkedBoxValues != null && input.LinkedBoxValues.ContainsKey("5");
                // For the income statement, box 5 is warned only when it has an amount, has no
                // linked annex value, has no auxiliary entry, and the catalog is unverified.
                // Verified catalogs get ANNEX_D_NOT_APPROVED instead.
                if (casilla5 != null && casilla5.FinalAmount != 0m && !anexoD && !input.Catalog.Verified
                    && !entries.Any(e => string.Equals(e.BoxCode, "5", StringComparison.OrdinalIgnoreCase)))
                {
                    A1Calculator.Warn(report, "ANNEX_D_MISSING", "La casilla 5 debe provenir del anexo D y no hay importe del anexo D para conciliarla. Regístrelo en Auxiliares cuando el anexo D esté listo.", "5");
                }
            }
            else
            {
                // Nonzero inventory boxes without any auxiliary entry are gathered into one
                // warning, attached to the first such box.
                var sinAux = report.Lines
                    .Where(l => A1Catalog.IsInventoryBox(l.Code) && l.FinalAmount != 0m && !entries.Any(e => string.Equals(e.BoxCode, l.Code, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (sinAux.Count > 0)
                {
                    A1Calculator.Warn(report, "INVENTORY_AUX_MISSING", "Las casillas de inventario " + string.Join(", ", sinAux.Select(l => l.Code)) + " no tienen auxiliar para conciliar. El contador debe confirmar la clasificación (terminados, materia prima, en proceso).", sinAux[0].Code);
                }

                // Fixed-asset and depreciation boxes follow the same rule, with their own separate
                // warning.
                var sinAuxAf = report.Lines
                    .Where(l => A1Catalog.IsFixedAssetBox(l.Code) && l.FinalAmount != 0m && !entries.Any(e => string.Equals(e.BoxCode, l.Code, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (sinAuxAf.Count > 0)
                {
                    A1Calculator.Warn(report, "FIXED_ASSET_AUX_MISSING", "Las casillas de activos fijos / depreciación " + string.Join(", ", sinAuxAf.Select(l => l.Code)) + " no tienen auxiliar para conciliar la categoría fiscal.", sinAuxAf[0].Code);
                }
            }
        }

        private static void AddWarnings(A1Report report, A1CalculationInput input)
        {
            var catalog = input.Catalog;
            var snapshot = input.Snapshot;
            // A null mapping list is treated as empty, so only the per-account checks below run.
            var mappings = input.Config.Mappings ?? new List<A1AccountMapping>();

            // Only accounts in the catalog's scope are checked, in name order, so the warnings
            // come out in a stable order.
            foreach (var account in snapshot.Accounts.Where(catalog.InScope).OrderBy(a => a.FullName, StringComparer.OrdinalIgnoreCase))
            {
                // Net is debit minus credit, so a positive value is a debit balance. Accounts with
                // zero balance produce no warnings.
                var net = account.NetDebit;
                if (net == 0m)
                {
                    continue;
                }

                if (!account.IsActive)
                {
                    A1Calculator.Warn(report, "INACTIVE_WITH_BALANCE", "La cuenta inactiva «" + account.FullName + "» tiene saldo " + net.ToString("N2") + " (débito - crédito).", accountId: account.ListId, accountName: account.FullName, difference: net);
                }

                // A null or blank currency is trimmed to the empty string, which is in
                // HomeCurrencies, so such an account counts as home currency.
                if (!HomeCurrencies.Contains((account.Currency ?? string.Empty).Trim()))
                {
                    A1Calculator.Warn(report, "FOREIGN_CURRENCY", "La cuenta «" + account.FullName + "» está en " + account.Currency + ". El anexo va en RD$: confirme que el saldo está revaluado a la tasa de cierre.", accountId: account.ListId, accountName: account.FullName);
                }

                var tipo = A1AccountTypes.Normalize(account.AccountType);
                // A credit balance on receivables is flagged as possible customer advances. The
                // amount is shown as positive in the message but stored as the negative net.
                if (tipo == "AccountsReceivable" && net < 0m)
                {
                    A1Calculator.Warn(report, "ADVANCE_MISCLASSIFIED", "«" + account.FullName + "» tiene saldo acreedor " + (-net).ToString("N2") + ": pueden ser anticipos de clientes que se presentan en 7.5 con un ajuste de presentación.", accountId: account.ListId, accountName: account.FullName, difference: net);
                }

                if (tipo == "AccountsPayable" && net > 0m)
                {
                    A1Calculator.Warn(report, "ADVANCE_MISCLASSIFIED", "«" + account.FullName + "» tiene saldo deudor " + net.ToString("N2") + ": pueden ser anticipos a proveedores que se presentan como activo con un ajuste de presentación.", accountId: account.ListId, accountName: account.FullName, difference: net);
                }

                // The equity name check uses the plain form of the name, matching either phrase.
                // The balance is shown negated so that a credit reads as positive.
                if (tipo == "Equity" && A1AccountSuggester.Has(A1AccountSuggester.Plain(account.FullName), "opening balance", "saldo inicial"))
                {
                    A1Calculator.Warn(report, "OPENING_BALANCE_EQUITY", "«" + account.FullName + "» tiene saldo " + (-net).ToString("N2") + ". Es una cuenta técnica de QuickBooks: el contador debe reclasificarla.", accountId: account.ListId, accountName: account.FullName);
                }
            }

            // Mappings are grouped by exact ListId, so one account with several box assignments is
            // evaluated once. Null mappings and mappings without an id are ignored.
            foreach (var group in mappings.Where(m => m != null && !string.IsNullOrWhiteSpace(m.AccountListId)).GroupBy(m => m.AccountListId, StringComparer.Ordinal))
            {
                var account = snapshot.Accounts.FirstOrDefault(a => a.ListId == group.Key);
                // Unknown accounts, zero-balance accounts and out-of-scope accounts are skipped,
                // consistent with the first loop.
                if (account == null || account.NetDebit == 0m || !catalog.InScope(account))
                {
                    continue;
                }

                var asignaciones = group.ToList();
                var nombrePlano = A1AccountSuggester.Plain(account.FullName);
                var tipo = A1AccountTypes.Normalize(account.AccountType);

                // La cuenta puede aportar valores a varias casillas (por ejemplo porciones
                // corriente y no corriente de un mismo préstamo); cada casilla se revisa por separado.
                foreach (var asignacion in asignaciones)
                {
                    var box = catalog.Find(asignacion.BoxCode);
                    // Boxes with ExpectedSign 0 have no expected direction and are skipped. That
                    // also skips the classification checks for them.
                    if (box == null || box.IsTotal || box.ExpectedSign == 0)
                    {
                        continue;
                    }

                    var line = report.Find(box.Code);
                    // Presentation adjustments are excluded, so only the account's own allocation
                    // is compared with the box's expected sign. Example: ExpectedSign 1 and an
                    // allocation of -250 give Math.Sign -1, which differs, so UNUSUAL_SIGN is
                    // raised.
                    var aportado = line.Components.FirstOrDefault(c => c.AccountListId == account.ListId && c.SourceType != "PRESENTATION_ADJUSTMENT");
                    if (aportado != null && aportado.AllocatedAmount != 0m && Math.Sign(aportado.AllocatedAmount) != box.ExpectedSign)
                    {
                        A1Calculator.Warn(report, "UNUSUAL_SIGN", "«" + account.FullName + "» aporta " + aportado.AllocatedAmount.ToString("N2") + " a la casilla " + box.Code + ", que normalmente es " + (box.ExpectedSign > 0 ? "positiva" : "negativa") + ".", box.Code, account.ListId, account.FullName, aportado.AllocatedAmount);
                    }

                    // Clasificaciones sospechosas (solo se mira el plan de cuentas; son avisos, no cambian nada).
                    if (!catalog.IsBalanceSheet)
                    {
                        continue;
                    }

                    var esActivo = tipo == "Bank" || tipo == "AccountsReceivable" || tipo == "OtherCurrentAsset" || tipo == "FixedAsset" || tipo == "OtherAsset";
                    var esPasivo = tipo == "AccountsPayable" || tipo == "CreditCard" || tipo == "OtherCurrentLiability" || tipo == "LongTermLiability";

                    if (box.Code == "7.5" && esActivo)
                    {
                        A1Calculator.Warn(report, "ADVANCE_MISCLASSIFIED", "La cuenta de activo «" + account.FullName + "» está en 7.5 (cobros anticipados, un pasivo). Revise la clasificación.", box.Code, account.ListId, account.FullName);
                    }

                    if ((box.Code == "1.10" || box.Code == "1.12") && esPasivo)
                    {
                        A1Calculator.Warn(report, "ADVANCE_MISCLASSIFIED", "La cuenta de pasivo «" + account.FullName + "» está en " + box.Code + " (activo). Revise la clasificación.", box.Code, account.ListId, account.FullName);
                    }

                    // The tax-advance check needs "anticipo" and at least one of the tax words in
                    // the plain name.
                    if (box.Code == "1.10" && A1AccountSuggester.Has(nombrePlano, "anticipo") && A1AccountSuggester.Has(nombrePlano, "isr", "impuesto", "renta"))
                    {
                        A1Calculator.Warn(report, "ADVANCE_MISCLASSIFIED", "«" + account.FullName + "» parece un anticipo de impuesto y está en 1.10 (gastos pagados por adelantado). Revise si corresponde a 1.11.", box.Code, account.ListId, account.FullName);
                    }
                }

                // Loan checks consider only this account's assignments to loan boxes, and only on
                // a balance sheet.
                var prestamos = catalog.IsBalanceSheet ? asignaciones.Where(r => A1Catalog.IsLoanBox(r.BoxCode)).ToList() : new List<A1AccountMapping>();
                if (prestamos.Count > 0)
                {
                    var tieneTotal = prestamos.Any(r => r.BoxCode == "7.1");
                    var tieneNoCorriente = prestamos.Any(r => r.BoxCode.StartsWith("8.", StringComparison.Ordinal));
                    var documentada = prestamos.All(r => !string.IsNullOrWhiteSpace(r.Note));
                    // A split means at least one assignment to 7.1 and at least one to an 8.x box.
                    // If every loan assignment has a note, no loan warning is raised, whether or
                    // not the loan is split. An unsplit loan without notes on all assignments gets
                    // LOAN_NO_SPLIT. A split loan without notes on all assignments gets
                    // LOAN_SPLIT_UNDOCUMENTED.
                    if (!(tieneTotal && tieneNoCorriente) && !documentada)
                    {
                        A1Calculator.Warn(report, "LOAN_NO_SPLIT", "El préstamo «" + account.FullName + "» va completo a " + string.Join(", ", prestamos.Select(r => r.BoxCode).Distinct()) + " sin separar porción corriente y no corriente. Divídalo o documente en la nota por qué no aplica.", prestamos[0].BoxCode, account.ListId, account.FullName);
                    }
                    else if (tieneTotal && tieneNoCorriente && !documentada)
                    {
                        A1Calculator.Warn(report, "LOAN_SPLIT_UNDOCUMENTED", "La separación corriente / no corriente de «" + account.FullName + "» no tiene nota de soporte (tabla de amortización, contrato).", prestamos[0].BoxCode, account.ListId, account.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// The comparison is case-insensitive. The empty string is included so that accounts
        /// without a currency are treated as home currency.
        /// </summary>
        private static readonly HashSet<string> HomeCurrencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            string.Empty, "DOP", "RD$", "Dominican Peso", "Peso dominicano", "Peso Dominicano", "Dominican Republic Peso"
        };
    }
}
