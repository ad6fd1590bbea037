/*
 * Builds an A-1 style report from a ledger snapshot, an approved configuration and presentation
 * adjustments. All arithmetic is done in debit minus credit, and each amount is converted to the
 * box's presented sign only when it is posted. Calculate resolves the catalog and creates one
 * report line per catalog box. It then allocates mapped account balances to detail lines, places
 * the period result in the result box, posts adjustments and finally rebuilds every total from its
 * children. Data problems are appended to report.Issues as blocking issues or warnings rather than
 * thrown. Run adds reconciliation after calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Calcula el A-1 a partir de una foto del balance de comprobación de QuickBooks, la
    /// configuración aprobada y los ajustes de presentación.
    ///
    /// Orden del cálculo:
    ///   1. asignación de las cuentas del período a sus casillas;
    ///   2. resultado del período;
    ///   3. ajustes de presentación;
    ///   4. totales;
    ///   5. validación y bloqueos.
    ///
    /// Toda la aritmética se hace en débito - crédito y se traduce al signo de cada casilla
    /// con <see cref="A1BoxDefinition.FromNetDebit"/>.
    /// </summary>
    public static class A1Calculator
    {
        /// <summary>
        /// Calculation comes first, then A1Reconciliation.Validate runs on the finished report with
        /// the same input object, which by then carries the resolved catalog in input.Catalog.
        /// </summary>
        public static A1Report Run(A1CalculationInput input)
        {
            var report = Calculate(input);
            A1Reconciliation.Validate(report, input);
            return report;
        }

        public static A1Report Calculate(A1CalculationInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            // Unlike the data checks below, a missing configuration raises an exception rather
            // than an issue, since every later step reads company, year, tolerance and mappings
            // from it.
            var config = input.Config ?? throw new ArgumentException("Falta la configuración del A-1.", nameof(input));
            // Catalog precedence is an explicit input.Catalog, then the version named in the
            // configuration, then the A1 version in force for the fiscal year. The last lookup can
            // still yield null, which is handled below.
            var catalog = input.Catalog
                          ?? A1Catalog.ByVersion(config.CatalogVersion)
                          ?? A1Catalog.ForYear(config.FiscalYear, "A1");
            // Header fields are copied before the catalog check, so even a blocked report
            // identifies company, year, configuration and snapshot.
            var report = new A1Report
            {
                FormCode = catalog == null ? "A1" : catalog.FormCode,
                LinkedResult = input.LinkedResult,
                CompanyKey = config.CompanyKey,
                FiscalYear = config.FiscalYear,
                PeriodStart = config.PeriodStart,
                ClosingDate = config.ClosingDate,
                CatalogVersion = catalog?.Version,
                ConfigVersionId = config.Id,
                ConfigVersionNo = config.VersionNo,
                SnapshotId = input.Snapshot?.Id,
                Tolerance = config.Tolerance,
                ProfitAndLossNetIncome = input.Snapshot?.ProfitAndLossNetIncome
            };

            // Without a catalog there are no boxes, so the report comes back with no lines and a
            // single CATALOG_MISSING blocking issue.
            if (catalog == null)
            {
                A1Calculator.Block(report, "CATALOG_MISSING",
                    "No hay catálogo A-1 para el ejercicio " + config.FiscalYear + ".", null, null, null);
                return report;
            }

            // The resolved catalog is written back into the caller's input, so Run's later
            // validation sees the same version used here.
            input.Catalog = catalog;

            var order = 0;
            foreach (var box in catalog.Boxes)
            {
                // Level is 0 for total boxes and 1 for detail boxes. Lines keep the catalog's box
                // order, one per box, and every later step locates them by code through
                // report.Find.
                order = box.IsTotal ? 0 : 1;
                report.Lines.Add(new A1ReportLine
                {
                    Code = box.Code,
                    Section = box.Section,
                    Name = box.Name,
                    Kind = box.Kind,
                    Formula = box.Formula,
                    Level = order
                });
            }

            // Account allocation and the period result both need the snapshot. Without one, only
            // adjustments and totals are computed.
            if (input.Snapshot != null)
            {
                AllocateAccounts(report, input, catalog);
                // El resultado del período solo existe sobre la foto de QuickBooks.
                if (!string.IsNullOrEmpty(catalog.CurrentYearResultBox))
                {
                    AddCurrentYearResult(report, input.Snapshot, catalog.CurrentYearResultBox);
                }
            }

            // Adjustments go after allocations, and totals last. Recalculate resets each total
            // line before summing its children, so anything added to a total line earlier is
            // discarded.
            ApplyAdjustments(report, input, catalog);
            Recalculate(report, catalog);

            return report;
        }

        // ---------------------------------------------------------------------------------
        //  Cuentas de resultados
        // ---------------------------------------------------------------------------------
        private static void AllocateAccounts(A1Report report, A1CalculationInput input, A1CatalogVersion catalog)
        {
            // Mappings without an account id are dropped. The rest are grouped by trimmed id and
            // ordered by SortOrder then Id, which fixes the order of split rows and which row is
            // reported first in issues.
            var mappings = (input.Config.Mappings ?? new List<A1AccountMapping>())
                           .Where(m => m != null && !string.IsNullOrWhiteSpace(m.AccountListId))
                           .ToList();

            var byAccount = mappings
                            .GroupBy(m => m.AccountListId.Trim(), StringComparer.Ordinal)
                            .ToDictionary(g => g.Key, g => g.OrderBy(m => m.SortOrder).ThenBy(m => m.Id).ToList(),
                                StringComparer.Ordinal);

            var accountIds = new HashSet<string>(input.Snapshot.Accounts.Select(a => a.ListId), StringComparer.Ordinal);
            // A mapped id absent from the snapshot is only a warning. It is reported once per id,
            // in ordinal id order, using its first row's box and stored name.
            foreach (var abandoned in byAccount.Keys.Where(k => !accountIds.Contains(k)).OrderBy(k => k, StringComparer.Ordinal))
            {
                var row = byAccount[abandoned][0];
                Warn(report, "MAPPING_ORPHAN",
                    "La cuenta mapeada «" + row.AccountFullName + "» ya no existe en el plan de cuentas importado. " +
                    "Revise si se fusionó o eliminó en QuickBooks.",
                    box: row.BoxCode, accountId: abandoned, accountName: row.AccountFullName);
            }
            // Accounts are visited by name, ignoring case, then by id, so issues come out in the
            // same order between runs.
            foreach (var account in input.Snapshot.Accounts.OrderBy(a => a.FullName, StringComparer.OrdinalIgnoreCase).ThenBy(a => a.ListId, StringComparer.Ordinal))
            {
                if (A1AccountTypes.IsNonPosting(account.AccountType)) continue; // sin saldo

                byAccount.TryGetValue(account.ListId, out var rows);
                // An unmapped account gets an empty row list, so the checks below treat mapped and
                // unmapped accounts the same way.
                rows = rows ?? new List<A1AccountMapping>();

                // The rename and type-change checks compare each row's stored name and type with
                // the snapshot, and blank stored values skip the check. They run before the scope
                // test, so mapped out-of-scope accounts can also receive these warnings.
                foreach (var row in rows)
                {
                    if (!string.IsNullOrWhiteSpace(row.AccountFullName) &&
                        !string.Equals(row.AccountFullName, account.FullName, StringComparison.Ordinal))
                    {
                        Warn(report, "ACCOUNT_RENAMED",
                            "La cuenta cambió de nombre desde que se mapeó: «" + row.AccountFullName + "» ahora es «" +
                            account.FullName + "». Confirme que la casilla sigue siendo correcta.",
                            box: row.BoxCode, accountId: account.ListId, accountName: account.FullName);
                    }
                    if (!string.IsNullOrWhiteSpace(row.AccountType) &&
                        !string.Equals(A1AccountTypes.Normalize(row.AccountType), A1AccountTypes.Normalize(account.AccountType), StringComparison.OrdinalIgnoreCase))
                    {
                        Warn(report, "ACCOUNT_TYPE_CHANGED",
                            "La cuenta «" + account.FullName + "» cambió de tipo en QuickBooks (" +
                            row.AccountType + " → " + account.AccountType + "). Revise el mapeo.",
                            box: row.BoxCode, accountId: account.ListId, accountName: account.FullName);
                    }
                }

                if (!catalog.InScope(account))
                {
                    // Una cuenta del otro estado no debe estar mapeada: su saldo ya forma
                    // parte de la otra parte de la ecuación.
                    if (rows.Count > 0)
                    {
                        // The message depends on the form. The A1 form code means a balance sheet,
                        // where a mapped profit-and-loss account would be counted again through
                        // the result box; any other form is treated as an income statement.
                        // Unmapped out-of-scope accounts are skipped without any issue.
                        if (catalog.IsBalanceSheet)
                        {
                            Block(report, "PNL_ACCOUNT_MAPPED",
                                "La cuenta de resultados «" + account.FullName + "» está mapeada al balance. " +
                                "Su saldo ya forma parte del resultado del ejercicio (10.5); mapearla lo contaría dos veces.",
                                box: rows[0].BoxCode, accountId: account.ListId, accountName: account.FullName);
                        }
                        else
                        {
                            Block(report, "BS_ACCOUNT_MAPPED",
                                "La cuenta de balance «" + account.FullName + "» está mapeada al estado de resultados. " +
                                "Su saldo pertenece al A-1; en el B-1 solo van cuentas de ingresos, costos y gastos.",
                                box: rows[0].BoxCode, accountId: account.ListId, accountName: account.FullName);
                        }
                    }
                    continue;
                }

                // This single rounded debit-minus-credit figure is what every split of the account
                // must add up to.
                var netDebit = FiscalMoney.Round(account.NetDebit);

                if (rows.Count == 0)
                {
                    // Todo saldo debe tener casilla o ser bloqueante; nunca se absorbe en silencio.
                    if (netDebit != 0)
                    {
                        Block(report, "UNMAPPED_BALANCE",
                            "La cuenta «" + account.FullName + "» tiene saldo " + netDebit.ToString("N2") +
                            " (débito - crédito) y no está asignada a ninguna casilla.",
                            box: null, accountId: account.ListId, accountName: account.FullName, difference: netDebit);
                    }
                    // A zero-balance account with no mapping passes without any issue.
                    continue;
                }

                Allocate(report, input, catalog, account, rows, netDebit);
            }
        }

        /// <summary>
        /// Splits one account balance over its mapping rows in three passes: validate every target
        /// box, compute each part in debit minus credit, then post each part to its line in the
        /// box's sign. A target error, a duplicate Full row or several Remainder rows stop before
        /// anything is posted, so the account then contributes nothing and the blocking issue
        /// explains why.
        /// </summary>
        private static void Allocate(A1Report report, A1CalculationInput input, A1CatalogVersion catalog,
            A1LedgerAccount account, List<A1AccountMapping> rows, decimal netDebit)
        {
            // Validación previa de toda la distribución.
            var targets = new List<KeyValuePair<A1AccountMapping, A1BoxDefinition>>();
            // Only the first invalid row is reported, since each of these checks returns
            // immediately.
            foreach (var row in rows)
            {
                var box = catalog.Find(row.BoxCode);
                if (box == null)
                {
                    Block(report, "INVALID_TARGET",
                        "La cuenta «" + account.FullName + "» apunta a la casilla inexistente " + row.BoxCode + ".",
                        box: row.BoxCode, accountId: account.ListId, accountName: account.FullName);
                    return;
                }
                if (box.IsTotal)
                {
                    Block(report, "TOTAL_TARGET",
                        "La casilla " + box.Code + " es un total calculado y no admite cuentas. Cuenta: «" + account.FullName + "».",
                        box: box.Code, accountId: account.ListId, accountName: account.FullName);
                    return;
                }
                // The catalog builders remove QB_ACCOUNT from the current-year result box, hence
                // the dedicated message about duplicating the result.
                if (!box.AllowedSources.Contains("QB_ACCOUNT"))
                {
                    Block(report, "SOURCE_NOT_ALLOWED",
                        (box.Code == catalog.CurrentYearResultBox
                            ? "La casilla " + box.Code + " solo acepta el resultado del período y ajustes; " +
                              "la cuenta «" + account.FullName + "» duplicaría el resultado."
                            : "La casilla " + box.Code + " no admite cuentas de QuickBooks. Cuenta: «" + account.FullName + "»."),
                        box: box.Code, accountId: account.ListId, accountName: account.FullName);
                    return;
                }
                targets.Add(new KeyValuePair<A1AccountMapping, A1BoxDefinition>(row, box));
            }

            // A Full row takes the whole balance, so any other row would push the total past it.
            // Example: Full plus a 30% row on 1,000.00 would post 1,300.00. A single Full row is
            // the normal case.
            if (rows.Count > 1 && rows.Any(r => r.Mode == A1AllocationMode.Full))
            {
                Block(report, "DUPLICATE_ASSIGNMENT",
                    "La cuenta «" + account.FullName + "» está asignada " + rows.Count +
                    " veces y al menos una asignación toma el saldo completo. Use una distribución explícita (porcentaje, importe o resto).",
                    box: null, accountId: account.ListId, accountName: account.FullName, difference: netDebit);
                return;
            }

            // Solo una fila puede recibir el resto, para que el reparto sea determinista.
            var remainders = rows.Count(r => r.Mode == A1AllocationMode.Remainder);
            if (remainders > 1)
            {
                Block(report, "MULTIPLE_REMAINDER",
                    "La cuenta «" + account.FullName + "» tiene más de una fila «Resto». Solo una fila puede recibir el remanente.",
                    box: null, accountId: account.ListId, accountName: account.FullName);
                return;
            }

            // Cálculo de cada parte (en débito - crédito de la cuenta).
            var allocations = new decimal[targets.Count];
            // remainderIndex stays -1 when there is no Remainder row. The Remainder row's own slot
            // starts at 0 and is filled only after all other parts are known.
            var remainderIndex = -1;
            var percentIndexes = new List<int>();
            for (int i = 0; i < targets.Count; i++)
            {
                var row = targets[i].Key;
                var box = targets[i].Value;
                switch (row.Mode)
                {
                    case A1AllocationMode.Full:
                        allocations[i] = netDebit;
                        break;
                    case A1AllocationMode.Percent:
                        // An out-of-range percentage is blocked but still computed, so its effect
                        // on the line is visible next to the issue.
                        if (row.Value < 0 || row.Value > 100)
                        {
                            Block(report, "INVALID_PERCENT",
                                "El porcentaje " + row.Value.ToString("N4") + " de la cuenta «" + account.FullName +
                                "» debe estar entre 0 y 100.", box: box.Code,
                                accountId: account.ListId, accountName: account.FullName);
                        }
                        // Example: a balance of 1,234.56 at 25% gives 308.64.
                        allocations[i] = FiscalMoney.Round(netDebit * row.Value / 100m);
                        percentIndexes.Add(i);
                        break;
                    case A1AllocationMode.Amount:
                        // Importe expresado en el signo de la casilla.
                        allocations[i] = FiscalMoney.Round(box.ToNetDebit(row.Value));
                        break;
                    case A1AllocationMode.Auxiliary:
                        // Auxiliary rows take the box's auxiliary total rather than a share of the
                        // account balance, so the split only matches when ledger and auxiliary
                        // agree. A missing total is blocked and counts as 0.
                        var aux = AuxiliaryTotal(input, box.Code);
                        if (aux == null)
                        {
                            Block(report, "AUX_MISSING",
                                "La cuenta «" + account.FullName + "» toma la casilla " + box.Code +
                                " del auxiliar, pero no hay importe auxiliar registrado para esa casilla.",
                                box: box.Code, accountId: account.ListId, accountName: account.FullName);
                            allocations[i] = 0;
                        }
                        else
                        {
                            allocations[i] = FiscalMoney.Round(box.ToNetDebit(aux.Value));
                        }
                        break;
                    case A1AllocationMode.Remainder:
                        remainderIndex = i;
                        break;
                }
            }

            // The rounding step applies only when every row is a percentage, there are at least
            // two, and the raw percentages sum to exactly 100. Example: a balance of 10.00 split
            // at 33.3333, 33.3333 and 33.3334 percent. If the first two round to 3.33 each, the
            // last becomes 10.00 - 6.66 = 3.34 instead of its own rounded share.
            if (percentIndexes.Count == targets.Count && percentIndexes.Count > 1 &&
                targets.Sum(v => v.Key.Value) == 100m)
            {
                // La última parte absorbe el redondeo para que no quede residuo.
                var last = percentIndexes[percentIndexes.Count - 1];
                allocations[last] = netDebit - percentIndexes.Where(ix => ix != last).Sum(ix => allocations[ix]);
            }

            // The Remainder row absorbs whatever the other rows leave. Example: 1,000.00 with a
            // 30% row (300.00) and an Amount row of 200.00 on a debit box leaves 500.00. A
            // negative remainder is accepted.
            if (remainderIndex >= 0)
            {
                allocations[remainderIndex] = netDebit - allocations.Where((a, ix) => ix != remainderIndex).Sum();
            }

            // This catches splits without a remainder, such as Amount rows that do not add up. A
            // mismatch is blocked, but the parts are still posted below so the difference shows
            // line by line.
            var assigned = allocations.Sum();
            if (assigned != netDebit)
            {
                Block(report, "SPLIT_MISMATCH",
                    "La distribución de «" + account.FullName + "» suma " + assigned.ToString("N2") +
                    " y el saldo es " + netDebit.ToString("N2") + " (débito - crédito). Diferencia: " +
                    (netDebit - assigned).ToString("N2") + ".",
                    box: null, accountId: account.ListId, accountName: account.FullName, difference: netDebit - assigned);
            }

            for (int i = 0; i < targets.Count; i++)
            {
                var row = targets[i].Key;
                var box = targets[i].Value;
                // The line is present because the lines were created from the same catalog that
                // resolved the box.
                var line = report.Find(box.Code);
                // Parts are converted to the box's presented sign and accumulate in QbAmount, so
                // several accounts, or several rows of one account, can feed the same box.
                var amount = box.FromNetDebit(allocations[i]);
                line.QbAmount += amount;
                // Each part also leaves a component with the account's full balance in box sign
                // and the mode text, which is what explains a line's amount.
                line.Components.Add(new A1LineComponent
                {
                    SourceType = row.Mode == A1AllocationMode.Auxiliary
                        ? AuxiliarySource(input, box.Code)
                        : "QB_ACCOUNT",
                    AccountListId = account.ListId,
                    AccountName = account.Display,
                    AccountType = account.AccountType,
                    OriginalBalance = box.FromNetDebit(netDebit),
                    AllocatedAmount = amount,
                    Mode = ModeText(row),
                    Reference = row.Note
                });
            }
        }

        /// <summary>
        /// Fills the result box with the sum of credit minus debit over every profit-and-loss
        /// account, independent of mappings. Example: an income account with net debit -5,000.00
        /// and an expense account with 3,000.00 give 5,000.00 - 3,000.00 = 2,000.00 of profit. The
        /// total goes to ResultAmount, not QbAmount, and is also stored as
        /// report.CurrentYearResult.
        /// </summary>
        private static void AddCurrentYearResult(A1Report report, A1BalanceSnapshot snapshot, string resultBox)
        {
            var line = report.Find(resultBox);
            // If the catalog names a result box that has no line, the result stays at zero.
            if (line == null) return;

            decimal total = 0;
            foreach (var account in snapshot.Accounts
                                        .Where(a => a.IsProfitAndLoss)
                                        .OrderBy(a => a.FullName, StringComparer.OrdinalIgnoreCase)
                                        .ThenBy(a => a.ListId, StringComparer.Ordinal))
            {
                var amount = FiscalMoney.Round(-account.NetDebit); // resultado = crédito - débito
                // Zero amounts are not listed as components; they would not change the total
                // anyway.
                if (amount == 0) continue;
                total += amount;
                line.Components.Add(new A1LineComponent
                {
                    SourceType = "CURRENT_YEAR_RESULT",
                    AccountListId = account.ListId,
                    AccountName = account.Display,
                    AccountType = account.AccountType,
                    OriginalBalance = amount,
                    AllocatedAmount = amount,
                    Mode = "Resultado",
                    Reference = "Crédito - débito de la cuenta de resultados en el período"
                });
            }

            line.ResultAmount = total;
            report.CurrentYearResult = total;
        }

        // ---------------------------------------------------------------------------------
        //  Ajustes de presentación
        // ---------------------------------------------------------------------------------
        private static void ApplyAdjustments(A1Report report, A1CalculationInput input, A1CatalogVersion catalog)
        {
            // Los ajustes anulados (anulación lógica) no afectan el cálculo.
            var adjustments = (input.Adjustments ?? new List<A1PresentationAdjustment>())
                              .Where(a => a != null && !a.IsVoided)
                              .OrderBy(a => a.Id);

            // Adjustments are processed in Id order. A missing reason or support document is
            // blocked, but the adjustment is still posted. An adjustment without lines is skipped.
            foreach (var adjustment in adjustments)
            {
                var label = "Ajuste #" + adjustment.Id;
                if (string.IsNullOrWhiteSpace(adjustment.Reason))
                {
                    Block(report, "ADJ_NO_REASON", label + " no tiene motivo.", null, null, null);
                }
                if (string.IsNullOrWhiteSpace(adjustment.SupportDocument))
                {
                    Block(report, "ADJ_NO_SUPPORT", label + " no indica el documento de soporte.", null, null, null);
                }
                if (adjustment.Lines == null || adjustment.Lines.Count == 0)
                {
                    Block(report, "ADJ_EMPTY", label + " no tiene casillas afectadas.", null, null, null);
                    continue;
                }

                // Un ajuste debe ser cuadrado: el efecto neto en débito - crédito ha de
                // ser cero (reclasificación entre casillas).
                decimal netEffect = 0;
                // lineizable turns false when any line targets an unknown box, a total, or a box
                // that refuses adjustments. None of that adjustment's lines are then posted, not
                // even the valid ones.
                var lineizable = true;
                foreach (var line in adjustment.Lines)
                {
                    var box = catalog.Find(line.BoxCode);
                    if (box == null || box.IsTotal || !box.AllowedSources.Contains("PRESENTATION_ADJUSTMENT"))
                    {
                        Block(report, "ADJ_INVALID_TARGET",
                            label + " afecta la casilla " + line.BoxCode + ", que no existe, es un total o no admite ajustes.",
                            box: line.BoxCode, accountId: line.AccountListId, accountName: null);
                        lineizable = false;
                        continue;
                    }
                    // Each line is converted from the box's sign to debit minus credit. Example:
                    // +100.00 on 1.2 (debit side) and +100.00 on 7.2 (credit side) give 100 - 100
                    // = 0 and balance. So do +100.00 on 1.2 and -100.00 on 1.4.
                    netEffect += box.ToNetDebit(line.Amount);
                }

                if (!lineizable) continue;

                // An unbalanced adjustment is blocked yet still posted below, so the totals show
                // the imbalance it causes.
                if (netEffect != 0)
                {
                    Block(report, "ADJ_UNBALANCED",
                        label + " no cuadra: altera el balance en " + netEffect.ToString("N2") +
                        ". Un ajuste de presentación debe reclasificar entre casillas sin cambiar la igualdad 6 = 11.",
                        box: null, accountId: null, accountName: null, difference: netEffect);
                }

                // Amounts are posted as entered, in the box's presented sign, into
                // AdjustmentAmount. They stay separate from ledger and result amounts until
                // FinalAmount adds them.
                foreach (var line in adjustment.Lines)
                {
                    var target = report.Find(line.BoxCode);
                    var amount = FiscalMoney.Round(line.Amount);
                    target.AdjustmentAmount += amount;
                    A1LedgerAccount sourceAccount = null;
                    // The account is looked up only to label the component. When the line names no
                    // account, or one absent from the snapshot, the adjustment label is shown
                    // instead.
                    if (input.Snapshot != null && !string.IsNullOrWhiteSpace(line.AccountListId))
                    {
                        sourceAccount = input.Snapshot.Accounts.FirstOrDefault(a => a.ListId == line.AccountListId);
                    }

                    target.Components.Add(new A1LineComponent
                    {
                        SourceType = "PRESENTATION_ADJUSTMENT",
                        AccountListId = line.AccountListId,
                        AccountName = sourceAccount?.Display ?? label,
                        AccountType = sourceAccount?.AccountType,
                        OriginalBalance = 0,
                        AllocatedAmount = amount,
                        Mode = "Ajuste",
                        Reference = label + ": " + adjustment.Reason +
                                    " (soporte: " + adjustment.SupportDocument + ", " + adjustment.CreatedBy + ")"
                    });
                }
            }
        }

        // ---------------------------------------------------------------------------------
        //  Totales
        // ---------------------------------------------------------------------------------
        private static void Recalculate(A1Report report, A1CatalogVersion catalog)
        {
            // done marks finished totals, so a total is computed once even when several boxes
            // refer to it. Iterating every box lets totals appear in any catalog order, because
            // Total recurses into its children first.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var box in catalog.Boxes)
            {
                Total(report, catalog, box, done);
            }
        }

        /// <summary>
        /// Rebuilds a total line from scratch: its three amounts are reset, then each child's
        /// amounts are added with the child's sign, recursing first so child totals are current.
        /// Example: in A1-2026, box 6 has children 1, 2, 3, 4 and -5, so 100 + 50 + 0 + 0 - 30 =
        /// 120. Detail boxes return at once and keep their posted amounts.
        /// </summary>
        private static void Total(A1Report report, A1CatalogVersion catalog, A1BoxDefinition box, HashSet<string> done)
        {
            if (!box.IsTotal || done.Contains(box.Code)) return;

            var line = report.Find(box.Code);
            line.QbAmount = 0;
            line.ResultAmount = 0;
            line.AdjustmentAmount = 0;
            foreach (var child in box.Children)
            {
                var code = A1BoxDefinition.ChildCode(child);
                var sign = A1BoxDefinition.ChildSign(child);
                var childBox = catalog.Find(code);
                Total(report, catalog, childBox, done);
                var childLine = report.Find(code);
                line.QbAmount += sign * childLine.QbAmount;
                line.ResultAmount += sign * childLine.ResultAmount;
                line.AdjustmentAmount += sign * childLine.AdjustmentAmount;
            }
            done.Add(box.Code);
        }

        // ---------------------------------------------------------------------------------
        //  Auxiliares
        // ---------------------------------------------------------------------------------
        private static string AuxiliarySource(A1CalculationInput input, string boxCode)
        {
            // The source type comes from the first auxiliary entry for the box. With no entry, the
            // component is labelled as a plain ledger account.
            var entry = (input.AuxiliaryEntries ?? new List<A1AuxiliaryEntry>())
                        .FirstOrDefault(e => e != null && string.Equals(e.BoxCode, boxCode, StringComparison.OrdinalIgnoreCase));
            return entry == null ? "QB_ACCOUNT" : entry.SourceType;
        }

        /// <summary>Total auxiliar de una casilla en el signo de la casilla; null si no hay datos.</summary>
        internal static decimal? AuxiliaryTotal(A1CalculationInput input, string boxCode)
        {
            var entries = (input.AuxiliaryEntries ?? new List<A1AuxiliaryEntry>())
                          .Where(e => e != null && string.Equals(e.BoxCode, boxCode, StringComparison.OrdinalIgnoreCase))
                          .ToList();
            // Having no entry at all gives null, which Allocate treats as missing. Entries that
            // cancel out give 0, which is accepted.
            if (entries.Count == 0) return null;
            return FiscalMoney.Round(entries.Sum(e => e.Amount));
        }

        public static string ModeText(A1AccountMapping row)
        {
            switch (row.Mode)
            {
                case A1AllocationMode.Percent:
                    // Example: 33.3333 shows as "33.3333 %" and 25 shows as "25 %", since trailing
                    // zeros are dropped.
                    return row.Value.ToString("0.####") + " %";
                case A1AllocationMode.Amount:
                    return "Importe " + row.Value.ToString("N2");
                case A1AllocationMode.Remainder:
                    return "Resto";
                case A1AllocationMode.Auxiliary:
                    return "Según auxiliar";
                // Full, and any mode not listed above, is shown as the full-balance text.
                default:
                    return "Saldo completo";
            }
        }

        /// <summary>
        /// A blocking issue makes report.CanApprove false. Warn records the same shape of issue
        /// without affecting approval.
        /// </summary>
        internal static void Block(A1Report report, string code, string message,
            string box = null, string accountId = null, string accountName = null, decimal? difference = null)
        {
            Add(report, A1IssueSeverity.Blocking, code, message, box, accountId, accountName, difference);
        }

        internal static void Warn(A1Report report, string code, string message,
            string box = null, string accountId = null, string accountName = null, decimal? difference = null)
        {
            Add(report, A1IssueSeverity.Warning, code, message, box, accountId, accountName, difference);
        }

        private static void Add(A1Report report, A1IssueSeverity severity, string code, string message,
            string box, string accountId, string accountName, decimal? difference)
        {
            var issue = new A1Issue { Severity = severity, Code = code, Message = message, BoxCode = box, Difference = difference };
            // Blank account ids and names are left out, so the issue's lists hold only non-blank
            // entries.
            if (!string.IsNullOrWhiteSpace(accountId)) issue.AccountListIds.Add(accountId);
            if (!string.IsNullOrWhiteSpace(accountName)) issue.AccountNames.Add(accountName);
            report.Issues.Add(issue);
        }
    }
}
