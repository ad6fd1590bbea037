/*
 * Builds the accountant-facing exports of a computed A-1 or B-1 report: a multi-sheet Excel
 * workbook through EPPlus and a paginated PDF summary through PdfSharp. ExportExcel opens one
 * package, fills seven worksheets in a fixed order, each through its own Write method, and saves
 * to the given path. ExportPdf draws a heading, the report lines and the issues, and starts a new
 * page whenever the vertical cursor nears the bottom. The form kind comes from FormCode alone,
 * through IsIncomeStatement. That choice sets titles, the first sheet name, the control checks and
 * the box column of the balances sheet. The Excel helpers share one layout: title on row 1,
 * disclaimer on row 2, header on row 3 and data from row 4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace FENTAZO_Desktop.Fiscal
{
    public static class A1ExportService
    {
        /// <summary>
        /// Two-section Excel format: positives get thousands separators and two decimals, and
        /// negatives are shown red with a minus sign, so -1234.5 displays as a red -1,234.50.
        /// </summary>
        private const string MoneyFormat = "#,##0.00;[Red]-#,##0.00";
        /// <summary>
        /// Written on row 2 of every worksheet and under the PDF heading, whether or not the run is
        /// approved.
        /// </summary>
        private const string Disclaimer = "BORRADOR DE TRABAJO — no presentado ante DGII. Requiere revisión y aprobación del contador.";

        /// <summary>
        /// Only an exact, case-sensitive "B1" selects the income statement; any other code,
        /// including null, is treated as the A-1 balance sheet.
        /// </summary>
        private static bool IsIncomeStatement(A1Report report)
        {
            return report.FormCode == "B1";
        }

        /// <summary>
        /// Used as the heading of the main worksheet and, followed by the fiscal year, as the PDF
        /// heading.
        /// </summary>
        public static string Title(A1Report report)
        {
            return IsIncomeStatement(report)
                ? "Anexo B-1 — Estado de Resultados (IR-2)"
                : "Anexo A-1 — Balance General (IR-2)";
        }

        /// <summary>
        /// Names the first worksheet and the final-amount column, and appears in the PDF document
        /// title.
        /// </summary>
        private static string Short(A1Report report)
        {
            return IsIncomeStatement(report) ? "B-1" : "A-1";
        }

        /// <summary>
        /// The report sheet is added first, so it is the first tab the user sees.
        /// </summary>
        public static void ExportExcel(A1CalculationInput input, A1Report report, A1RunInfo run, string path)
        {
            using (var package = new ExcelPackage())
            {
                WriteReport(package.Workbook.Worksheets.Add(Short(report)), input, report, run);
                WriteBreakdown(package.Workbook.Worksheets.Add("Desglose por cuenta"), report);
                WriteBalances(package.Workbook.Worksheets.Add("Saldos QBD"), input, report);
                WriteMappings(package.Workbook.Worksheets.Add("Mapeo"), input);
                WriteAdjustments(package.Workbook.Worksheets.Add("Ajustes"), input);
                WriteAuxiliary(package.Workbook.Worksheets.Add("Auxiliares"), input);
                WriteIssues(package.Workbook.Worksheets.Add("Conciliación"), report);

                package.SaveAs(new FileInfo(path));
            }
        }

        /// <summary>
        /// Writes the main sheet with a running row cursor: metadata block, blank row, table
        /// header, lines grouped by section, blank row, control checks and issue counts. Each
        /// block's position depends on the size of the blocks before it.
        /// </summary>
        private static void WriteReport(ExcelWorksheet sheet, A1CalculationInput input, A1Report report, A1RunInfo run)
        {
            // A missing run counts as a draft; only an approved run shows the approver and
            // revision.
            string state = run != null && run.IsApproved
                ? "APROBADO por " + run.ApprovedBy + " (revisión " + run.Revision + ")"
                : "BORRADOR";
            sheet.Cells[1, 1].Value = Title(report);
            sheet.Cells[1, 1].Style.Font.Bold = true;
            sheet.Cells[1, 1].Style.Font.Size = 14;
            sheet.Cells[2, 1].Value = Disclaimer;
            sheet.Cells[2, 1].Style.Font.Color.SetColor(System.Drawing.Color.DarkRed);

            // Values are typed as object so numbers stay numeric in the cells and a null value
            // leaves the cell empty.
            var pairs = new List<KeyValuePair<string, object>>();
            pairs.Add(Pair("Empresa", report.CompanyKey));
            pairs.Add(Pair("Ejercicio", report.FiscalYear));
            pairs.Add(Pair("Período", report.PeriodStart.ToString("dd/MM/yyyy") + " al " + report.ClosingDate.ToString("dd/MM/yyyy")));
            pairs.Add(Pair("Catálogo", report.CatalogVersion));
            pairs.Add(Pair("Versión de configuración", report.ConfigVersionNo));
            // Without a snapshot this cell shows a placeholder text and the QBD file cell below
            // stays empty.
            pairs.Add(Pair("Snapshot QBD", input.Snapshot == null ? "(sin saldos)" : "#" + input.Snapshot.Id + " importado " + input.Snapshot.ImportedAt.ToString("dd/MM/yyyy HH:mm") + " por " + input.Snapshot.ImportedBy));
            pairs.Add(Pair("Archivo QBD", input.Snapshot == null ? null : input.Snapshot.QbCompanyFile));
            pairs.Add(Pair("Estado", state));
            pairs.Add(Pair("Huella SHA-256", run == null ? "(sin guardar)" : run.PayloadHash));
            pairs.Add(Pair("Moneda", "RD$"));

            // The ten pairs fill rows 4 to 13, row 14 stays blank and the table header lands on
            // row 15, with the lines from row 16.
            int row = 4;
            foreach (var pair in pairs)
            {
                sheet.Cells[row, 1].Value = pair.Key;
                sheet.Cells[row, 1].Style.Font.Bold = true;
                sheet.Cells[row, 2].Value = pair.Value;
                row++;
            }
            row++;

            string[] headers = new string[] { "Casilla", "Descripción", "Saldo QBD / resultado", "Ajustes de presentación", "Importe " + Short(report), "Auxiliar", "Diferencia vs auxiliar" };
            Header(sheet, row, headers);
            row++;

            // A bold italic heading row is inserted each time a non-total line has a different
            // Section from the last heading. Total lines never open or reset a section, so lines
            // X1, X2, Total, Y1 print heading X, X1, X2, Total, heading Y, Y1.
            string currentSection = null;
            foreach (var line in report.Lines)
            {
                if (!line.IsTotal && line.Section != currentSection)
                {
                    currentSection = line.Section;
                    sheet.Cells[row, 1].Value = currentSection;
                    sheet.Cells[row, 1].Style.Font.Bold = true;
                    sheet.Cells[row, 1].Style.Font.Italic = true;
                    row++;
                }
                sheet.Cells[row, 1].Value = line.Code;
                sheet.Cells[row, 2].Value = line.Name;
                sheet.Cells[row, 3].Value = line.OriginalAmount;
                sheet.Cells[row, 4].Value = line.AdjustmentAmount;
                sheet.Cells[row, 5].Value = line.FinalAmount;
                // Columns 6 and 7 are filled only when an auxiliary amount exists; a final
                // 1,000.00 against an auxiliary 950.00 gives a difference of 50.00.
                if (line.AuxiliaryAmount.HasValue)
                {
                    sheet.Cells[row, 6].Value = line.AuxiliaryAmount.Value;
                    sheet.Cells[row, 7].Value = line.FinalAmount - line.AuxiliaryAmount.Value;
                }
                if (line.IsTotal)
                {
                    sheet.Cells[row, 1, row, 7].Style.Font.Bold = true;
                    sheet.Cells[row, 1, row, 7].Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                }
                // The money format covers columns 3 to 7 of every line, including auxiliary cells
                // left empty.
                sheet.Cells[row, 3, row, 7].Style.Numberformat.Format = MoneyFormat;
                row++;
            }
            row++;

            sheet.Cells[row, 1].Value = "Control";
            sheet.Cells[row, 1].Style.Font.Bold = true;
            row++;
            // Each control prints a difference, so a zero means the two figures tie. The B-1
            // checks box 15 against box 4, and box 14 against P&L net income and against the
            // linked approved A-1 result. The A-1 checks box 6 against box 11 and box 10.5 against
            // net income. Missing optional figures print "sin dato".
            if (IsIncomeStatement(report))
            {
                Control(sheet, ref row, "Casilla 15 - casilla 4", report.Amount("15") - report.Amount("4"));
                Control(sheet, ref row, "Casilla 14 - utilidad neta del estado de resultados", report.ProfitAndLossNetIncome.HasValue ? report.Amount("14") - report.ProfitAndLossNetIncome.Value : (decimal?)null);
                Control(sheet, ref row, "Casilla 14 - casilla 10.5 del A-1 aprobado", report.LinkedResult.HasValue ? report.Amount("14") - report.LinkedResult.Value : (decimal?)null);
            }
            else
            {
                Control(sheet, ref row, "Casilla 6 - casilla 11", report.Amount("6") - report.Amount("11"));
                Control(sheet, ref row, "Casilla 10.5 - utilidad neta del estado de resultados", report.ProfitAndLossNetIncome.HasValue ? report.Amount("10.5") - report.ProfitAndLossNetIncome.Value : (decimal?)null);
            }
            // The trial-balance check needs the snapshot totals, so it is skipped when no balances
            // were imported.
            if (input.Snapshot != null)
            {
                Control(sheet, ref row, "Débitos - créditos del balance de comprobación", input.Snapshot.TrialBalanceDebitTotal - input.Snapshot.TrialBalanceCreditTotal);
            }
            // Control has already advanced the row, so the counts follow the last check directly.
            sheet.Cells[row, 1].Value = "Bloqueos";
            sheet.Cells[row, 2].Value = report.BlockingIssues.Count();
            row++;
            sheet.Cells[row, 1].Value = "Advertencias";
            sheet.Cells[row, 2].Value = report.Warnings.Count();

            // Widths are fixed here instead of calling Finish, because this sheet's table does not
            // start on row 3.
            sheet.Column(1).Width = 26;
            sheet.Column(2).Width = 60;
            for (int c = 3; c <= 7; c++) sheet.Column(c).Width = 20;
        }

        /// <summary>
        /// Writes one row per component of each non-total line and repeats the box code on every
        /// row, so the rows can be filtered by box. Total lines are skipped.
        /// </summary>
        private static void WriteBreakdown(ExcelWorksheet sheet, A1Report report)
        {
            Title(sheet, "Desglose por cuenta");
            Header(sheet, 3, new string[] { "Casilla", "Fuente", "ListID", "Cuenta", "Tipo QBD", "Saldo de la cuenta (signo casilla)", "Distribución", "Importe asignado", "Nota / referencia" });
            int row = 4;
            foreach (var line in report.Lines.Where(l => !l.IsTotal))
            {
                foreach (var component in line.Components)
                {
                    sheet.Cells[row, 1].Value = line.Code;
                    sheet.Cells[row, 2].Value = component.SourceType;
                    sheet.Cells[row, 3].Value = component.AccountListId;
                    sheet.Cells[row, 4].Value = component.AccountName;
                    sheet.Cells[row, 5].Value = component.AccountType;
                    sheet.Cells[row, 6].Value = component.OriginalBalance;
                    sheet.Cells[row, 7].Value = component.Mode;
                    sheet.Cells[row, 8].Value = component.AllocatedAmount;
                    sheet.Cells[row, 9].Value = component.Reference;
                    row++;
                }
            }
            // row is the first unused row; when there are no components it is still 4, and Money
            // formats nothing.
            Money(sheet, 6, 4, row);
            Money(sheet, 8, 4, row);
            Finish(sheet, 9, row);
        }

        /// <summary>
        /// Lists every snapshot account, sorted by full name ignoring case. Column 10 marks
        /// accounts that belong to the other form. On the B-1, balance-sheet accounts are labelled
        /// as A-1; on the A-1, P&amp;L accounts are labelled as flowing into result box 10.5. Every
        /// other account lists the box codes of its mappings with the same ListID, comma-separated,
        /// or nothing when unmapped.
        /// </summary>
        private static void WriteBalances(ExcelWorksheet sheet, A1CalculationInput input, A1Report report)
        {
            Title(sheet, "Saldos de QuickBooks al cierre (Trial Balance)");
            Header(sheet, 3, new string[] { "ListID", "Número", "Cuenta", "Tipo QBD", "Activa", "Moneda", "Débito", "Crédito", "Neto (D - C)", "Casillas" });
            int row = 4;
            var incomeStatement = IsIncomeStatement(report);
            if (input.Snapshot != null)
            {
                // A null mapping list is replaced by an empty one, so unmapped accounts get an
                // empty string in column 10.
                var mappings = input.Config.Mappings ?? new List<A1AccountMapping>();
                foreach (var account in input.Snapshot.Accounts.OrderBy(a => a.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    sheet.Cells[row, 1].Value = account.ListId;
                    sheet.Cells[row, 2].Value = account.AccountNumber;
                    sheet.Cells[row, 3].Value = account.FullName;
                    sheet.Cells[row, 4].Value = account.AccountType;
                    sheet.Cells[row, 5].Value = account.IsActive ? "Sí" : "No";
                    sheet.Cells[row, 6].Value = account.Currency;
                    sheet.Cells[row, 7].Value = account.Debit;
                    sheet.Cells[row, 8].Value = account.Credit;
                    sheet.Cells[row, 9].Value = account.NetDebit;
                    bool isPrimary = incomeStatement ? !account.IsProfitAndLoss : account.IsProfitAndLoss;
                    sheet.Cells[row, 10].Value = isPrimary
                        ? (incomeStatement ? "A-1 (balance)" : "10.5 (resultado)")
                        : string.Join(", ", mappings.Where(m => m.AccountListId == account.ListId).Select(m => m.BoxCode));
                    row++;
                }
                // The totals row uses the snapshot's trial-balance totals, not a sum of the rows
                // above.
                sheet.Cells[row, 3].Value = "Totales del reporte";
                sheet.Cells[row, 7].Value = input.Snapshot.TrialBalanceDebitTotal;
                sheet.Cells[row, 8].Value = input.Snapshot.TrialBalanceCreditTotal;
                sheet.Cells[row, 1, row, 10].Style.Font.Bold = true;
                row++;
            }
            // Without a snapshot row is still 4, so these calls format nothing and Finish only
            // freezes the panes.
            Money(sheet, 7, 4, row);
            Money(sheet, 8, 4, row);
            Money(sheet, 9, 4, row);
            Finish(sheet, 10, row);
        }

        /// <summary>
        /// Lists every configured mapping; the title shows the configuration version and status.
        /// input.Config is dereferenced directly here, so it must be set.
        /// </summary>
        private static void WriteMappings(ExcelWorksheet sheet, A1CalculationInput input)
        {
            Title(sheet, "Mapeo de cuentas — versión " + input.Config.VersionNo + " (" + input.Config.Status + ")");
            Header(sheet, 3, new string[] { "ListID", "Cuenta al mapear", "Tipo al mapear", "Casilla", "Distribución", "Valor", "Nota", "Confirmado por", "Fecha" });
            int row = 4;
            foreach (var m in input.Config.Mappings ?? new List<A1AccountMapping>())
            {
                sheet.Cells[row, 1].Value = m.AccountListId;
                sheet.Cells[row, 2].Value = m.AccountFullName;
                sheet.Cells[row, 3].Value = m.AccountType;
                sheet.Cells[row, 4].Value = m.BoxCode;
                // The distribution text comes from A1Calculator.ModeText, the same text source the
                // calculator uses for the mapping.
                sheet.Cells[row, 5].Value = A1Calculator.ModeText(m);
                sheet.Cells[row, 6].Value = m.Value;
                sheet.Cells[row, 7].Value = m.Note;
                sheet.Cells[row, 8].Value = m.ConfirmedBy;
                // An unconfirmed mapping leaves the date cell empty.
                sheet.Cells[row, 9].Value = m.ConfirmedAt.HasValue ? m.ConfirmedAt.Value.ToString("dd/MM/yyyy HH:mm") : null;
                row++;
            }
            Finish(sheet, 9, row);
        }

        /// <summary>
        /// Flattens the adjustments: each line of each adjustment is one row, and the adjustment's
        /// fields are repeated on every row. Voided adjustments stay listed, marked "Anulado", and
        /// an adjustment without lines produces no row.
        /// </summary>
        private static void WriteAdjustments(ExcelWorksheet sheet, A1CalculationInput input)
        {
            Title(sheet, "Ajustes de presentación (no se registran en QuickBooks)");
            Header(sheet, 3, new string[] { "#", "Estado", "Casilla", "ListID", "Importe", "Motivo", "Soporte", "Usuario", "Fecha", "Anulación" });
            int row = 4;
            foreach (var adjustment in input.Adjustments ?? new List<A1PresentationAdjustment>())
            {
                foreach (var line in adjustment.Lines)
                {
                    sheet.Cells[row, 1].Value = adjustment.Id;
                    sheet.Cells[row, 2].Value = adjustment.IsVoided ? "Anulado" : "Vigente";
                    sheet.Cells[row, 3].Value = line.BoxCode;
                    sheet.Cells[row, 4].Value = line.AccountListId;
                    sheet.Cells[row, 5].Value = line.Amount;
                    sheet.Cells[row, 6].Value = adjustment.Reason;
                    sheet.Cells[row, 7].Value = adjustment.SupportDocument;
                    sheet.Cells[row, 8].Value = adjustment.CreatedBy;
                    sheet.Cells[row, 9].Value = adjustment.CreatedAt.ToString("dd/MM/yyyy HH:mm");
                    // Void details read "user date: reason"; the date part is empty when VoidedAt
                    // has no value.
                    sheet.Cells[row, 10].Value = adjustment.IsVoided
                        ? adjustment.VoidedBy + " " + (adjustment.VoidedAt.HasValue ? adjustment.VoidedAt.Value.ToString("dd/MM/yyyy") : string.Empty) + ": " + adjustment.VoidReason
                        : null;
                    row++;
                }
            }
            Money(sheet, 5, 4, row);
            Finish(sheet, 10, row);
        }

        /// <summary>
        /// Writes one row per auxiliary entry. The amount is already in the box's sign, so it can
        /// be compared directly with the box amounts.
        /// </summary>
        private static void WriteAuxiliary(ExcelWorksheet sheet, A1CalculationInput input)
        {
            Title(sheet, "Auxiliares conciliados (inventario y activos fijos)");
            Header(sheet, 3, new string[] { "Fuente", "Casilla", "Importe (signo de la casilla)", "Fecha", "Documento", "Referencia", "Usuario" });
            int row = 4;
            foreach (var entry in input.AuxiliaryEntries ?? new List<A1AuxiliaryEntry>())
            {
                sheet.Cells[row, 1].Value = entry.SourceType;
                sheet.Cells[row, 2].Value = entry.BoxCode;
                sheet.Cells[row, 3].Value = entry.Amount;
                sheet.Cells[row, 4].Value = entry.AsOfDate.ToString("dd/MM/yyyy");
                sheet.Cells[row, 5].Value = entry.Document;
                sheet.Cells[row, 6].Value = entry.Reference;
                sheet.Cells[row, 7].Value = entry.CreatedBy;
                row++;
            }
            Money(sheet, 3, 4, row);
            Finish(sheet, 7, row);
        }

        /// <summary>
        /// Sorts issues by ascending severity value; OrderBy is stable, so issues of equal severity
        /// keep their report order.
        /// </summary>
        private static void WriteIssues(ExcelWorksheet sheet, A1Report report)
        {
            Title(sheet, "Conciliación y validaciones");
            Header(sheet, 3, new string[] { "Tipo", "Código", "Casilla", "Diferencia", "Detalle", "Cuentas", "ListID" });
            int row = 4;
            foreach (var issue in report.Issues.OrderBy(i => i.Severity))
            {
                sheet.Cells[row, 1].Value = issue.SeverityText;
                sheet.Cells[row, 2].Value = issue.Code;
                sheet.Cells[row, 3].Value = issue.BoxCode;
                // Issues without a difference leave column 4 empty instead of showing zero.
                if (issue.Difference.HasValue)
                {
                    sheet.Cells[row, 4].Value = issue.Difference.Value;
                }
                sheet.Cells[row, 5].Value = issue.Message;
                sheet.Cells[row, 6].Value = issue.AccountsText;
                sheet.Cells[row, 7].Value = string.Join(", ", issue.AccountListIds);
                if (issue.Severity == A1IssueSeverity.Blocking)
                {
                    sheet.Cells[row, 1].Style.Font.Color.SetColor(System.Drawing.Color.DarkRed);
                }
                row++;
            }
            Money(sheet, 4, 4, row);
            Finish(sheet, 7, row);
            // Set after Finish so the message column stays wider than the 70 maximum used by
            // auto-fit.
            sheet.Column(5).Width = 90;
        }

        /// <summary>
        /// Draws a compact summary from the report and run only, with fixed x positions: code at
        /// 40, name at 90, and amounts right-aligned at 430, 490 and 560. A continuation page
        /// starts at y 40 without repeating the column header.
        /// </summary>
        public static void ExportPdf(A1Report report, A1RunInfo run, string path)
        {
            PdfDocument document = new PdfDocument();
            document.Info.Title = "Anexo " + Short(report) + " " + report.FiscalYear;
            XFont normal = new XFont("Arial", 9);
            XFont bold = new XFont("Arial", 9, XFontStyleEx.Bold);
            XFont heading = new XFont("Arial", 14, XFontStyleEx.Bold);

            var page = document.AddPage();
            var gfx = XGraphics.FromPdfPage(page);
            double y = 40;
            gfx.DrawString(Title(report) + " " + report.FiscalYear, heading, XBrushes.Black, 40, y);
            y += 18;
            gfx.DrawString(Disclaimer, normal, XBrushes.DarkRed, 40, y);
            y += 14;
            string state = run != null && run.IsApproved ? "Aprobado por " + run.ApprovedBy + " · revisión " + run.Revision : "Borrador";
            gfx.DrawString("Empresa " + report.CompanyKey + " · cierre " + report.ClosingDate.ToString("dd/MM/yyyy") + " · catálogo " + report.CatalogVersion + " · " + state, normal, XBrushes.Black, 40, y);
            y += 22;
            gfx.DrawString("Casilla", bold, XBrushes.Black, 40, y);
            gfx.DrawString("Descripción", bold, XBrushes.Black, 90, y);
            DrawRight(gfx, "Saldo QBD", bold, 430, y);
            DrawRight(gfx, "Ajustes", bold, 490, y);
            DrawRight(gfx, "Importe " + Short(report), bold, 560, y);
            y += 14;

            foreach (var line in report.Lines)
            {
                // The check runs before each line is drawn, so a line can start just above the
                // 50-point bottom margin.
                if (y > page.Height - 50)
                {
                    // The old page's graphics are disposed before the next page gets its own
                    // graphics object.
                    gfx.Dispose();
                    page = document.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    y = 40;
                }
                XFont font = line.IsTotal ? bold : normal;
                // Names over 62 characters are cut to 60 plus an ellipsis, so a 70-character name
                // becomes 61 characters, while names of 61 or 62 characters print whole.
                string name = line.Name.Length > 62 ? line.Name.Substring(0, 60) + "…" : line.Name;
                gfx.DrawString(line.Code, font, XBrushes.Black, 40, y);
                gfx.DrawString(name, font, XBrushes.Black, 90, y);
                DrawRight(gfx, line.OriginalAmount.ToString("N2"), font, 430, y);
                DrawRight(gfx, line.AdjustmentAmount.ToString("N2"), font, 490, y);
                DrawRight(gfx, line.FinalAmount.ToString("N2"), font, 560, y);
                // Total lines get 16 points of spacing instead of 13, leaving a small gap after
                // each total.
                y += line.IsTotal ? 16 : 13;
            }

            y += 10;
            // The page break is checked once per issue, not per wrapped line, so a long multi-line
            // issue can run into the bottom margin.
            foreach (var issue in report.Issues.OrderBy(i => i.Severity))
            {
                if (y > page.Height - 50)
                {
                    gfx.Dispose();
                    page = document.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    y = 40;
                }
                string textLine = issue.SeverityText + ": " + issue.Message;
                // Messages wrap at 120 characters; each wrapped line moves down 12 points.
                // Blocking issues print dark red and others dim gray.
                foreach (string wrapped in Wrap(textLine, 120))
                {
                    gfx.DrawString(wrapped, normal, issue.Severity == A1IssueSeverity.Blocking ? XBrushes.DarkRed : XBrushes.DimGray, 40, y);
                    y += 12;
                }
            }

            gfx.Dispose();
            document.Save(path);
        }

        /// <summary>
        /// Greedy word wrap by character count. The guard on current.Length keeps the first yielded
        /// line from being empty, and a single word longer than width is emitted unsplit on its own
        /// line. With width 10, "aaaa bbbb cccc" yields "aaaa bbbb" and then "cccc". Null text
        /// yields nothing.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int width)
        {
            var words = (text ?? string.Empty).Split(new[] { ' ' });
            string current = string.Empty;
            foreach (var word in words)
            {
                if ((current + " " + word).Trim().Length > width && current.Length > 0)
                {
                    yield return current;
                    current = word;
                }
                else
                {
                    // Trim drops the leading space on the first word and collapses empty words
                    // that come from repeated spaces.
                    current = (current + " " + word).Trim();
                }
            }
            if (current.Length > 0) yield return current;
        }

        /// <summary>
        /// Measures the text and starts it at right minus its width, so the amounts in a column end
        /// on the same x. The brush is always black.
        /// </summary>
        private static void DrawRight(XGraphics gfx, string text, XFont font, double right, double y)
        {
            var size = gfx.MeasureString(text, font);
            gfx.DrawString(text, font, XBrushes.Black, right - size.Width, y);
        }

        private static KeyValuePair<string, object> Pair(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }

        /// <summary>
        /// Advances the caller's row through ref. A missing difference writes "sin dato"; the money
        /// format is still applied but leaves that text unchanged.
        /// </summary>
        private static void Control(ExcelWorksheet sheet, ref int row, string label, decimal? difference)
        {
            sheet.Cells[row, 1].Value = label;
            if (difference.HasValue) sheet.Cells[row, 2].Value = difference.Value; else sheet.Cells[row, 2].Value = "sin dato";
            sheet.Cells[row, 2].Style.Numberformat.Format = MoneyFormat;
            row++;
        }

        /// <summary>
        /// The same heading and disclaimer layout as the main sheet, at font size 13.
        /// </summary>
        private static void Title(ExcelWorksheet sheet, string text)
        {
            sheet.Cells[1, 1].Value = text;
            sheet.Cells[1, 1].Style.Font.Bold = true;
            sheet.Cells[1, 1].Style.Font.Size = 13;
            sheet.Cells[2, 1].Value = Disclaimer;
            sheet.Cells[2, 1].Style.Font.Color.SetColor(System.Drawing.Color.DarkRed);
        }

        /// <summary>
        /// Fills cells from column 1 across as many columns as there are headers, then makes that
        /// range bold on a light blue-grey background.
        /// </summary>
        private static void Header(ExcelWorksheet sheet, int row, string[] headers)
        {
            for (int i = 0; i < headers.Length; i++)
            {
                sheet.Cells[row, i + 1].Value = headers[i];
            }
            using (var range = sheet.Cells[row, 1, row, headers.Length])
            {
                range.Style.Font.Bold = true;
                range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                range.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(230, 230, 240));
            }
        }

        private static void Money(ExcelWorksheet sheet, int column, int fromRow, int toRow)
        {
            // Only formats when there is at least one data row, that is when the first unused row
            // is past fromRow.
            if (toRow > fromRow) sheet.Cells[fromRow, column, toRow, column].Style.Numberformat.Format = MoneyFormat;
        }

        /// <summary>
        /// lastRow is the first unused row, so the filter covers the header on row 3 through the
        /// last data row, and column auto-fit stays between 10 and 70. With no data rows both steps
        /// are skipped.
        /// </summary>
        private static void Finish(ExcelWorksheet sheet, int columns, int lastRow)
        {
            if (lastRow > 4)
            {
                sheet.Cells[3, 1, lastRow - 1, columns].AutoFilter = true;
                sheet.Cells[3, 1, lastRow - 1, columns].AutoFitColumns(10, 70);
            }
            // Always freezes rows 1 to 3, so the title, disclaimer and header stay visible while
            // scrolling.
            sheet.View.FreezePanes(4, 1);
        }
    }
}
