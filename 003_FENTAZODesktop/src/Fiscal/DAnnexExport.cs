/*
 * Writes a D-annex report to an Excel workbook through EPPlus. The workbook gets one sheet per
 * annex in the order D-2, D-1, D, and each sheet has the shared three-row header and a line table;
 * the D-1 sheet also lists its items. A final reconciliation sheet holds two totals and the
 * report's issues. Header, WriteLines and WriteIssues fix the layout the sheets share: the title
 * block fills rows 1–3, tables start at row 5, and WriteLines returns the next free row so more
 * content can be added below it.
 */
namespace FENTAZO_Desktop.Fiscal
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using OfficeOpenXml;
    using OfficeOpenXml.Style;

    public static class DAnnexExport
    {
        /// <summary>
        /// Two-part number format: positive values get thousands separators and two decimals, and
        /// negative values show in red with a minus sign, so -1234.5 appears as -1,234.50 in red.
        /// </summary>
        internal const string MoneyFormat = "#,##0.00;[Red]-#,##0.00";

        /// <summary>
        /// Builds the whole workbook in memory, and only the final SaveAs writes to path, so an
        /// exception in any earlier step leaves no file.
        /// </summary>
        public static void ExportExcel(DAnnexReport report, A1RunInfo run, string path)
        {
            using (var package = new ExcelPackage())
            {
                // The order of this array sets the order of the sheets, so D-2 is the first sheet.
                // Each annex code also picks that sheet's lines through report.Form.
                foreach (string annex in new[] { "D-2", "D-1", "D" })
                {
                    ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Anexo " + annex);
                    Header(sheet, "Anexo " + annex + " — IR-2 " + report.FiscalYear, run);
                    int row = WriteLines(sheet, report.Form(annex));

                    // Only the D-1 sheet gets the item list. It starts two rows below the line
                    // table: if the lines end at row 20, row is 21, rows 21–22 stay blank and the
                    // title goes in row 23.
                    if (annex == "D-1")
                    {
                        row += 2;
                        sheet.Cells[row, 1].Value = "Partidas";
                        sheet.Cells[row, 1].Style.Font.Bold = true;
                        row++;
                        string[] header = { "Sección", "Descripción", "Fecha", "Valor", "Base depreciable", "Proporción no depreciada", "Depreciación", "Costo final" };
                        for (int i = 0; i < header.Length; i++)
                        {
                            sheet.Cells[row, i + 1].Value = header[i];
                        }

                        sheet.Cells[row, 1, row, header.Length].Style.Font.Bold = true;
                        row++;
                        // Items are grouped by section and sorted by asset date within each
                        // section. The default comparer for a nullable date puts items without a
                        // date first.
                        foreach (D1Item item in report.Items.OrderBy(i => i.Section).ThenBy(i => i.AssetDate))
                        {
                            sheet.Cells[row, 1].Value = item.SectionText;
                            sheet.Cells[row, 2].Value = item.Description;
                            // The date is written as text, not as an Excel date value, and the
                            // cell stays empty when there is no date.
                            sheet.Cells[row, 3].Value = item.AssetDate.HasValue ? item.AssetDate.Value.ToString("dd/MM/yyyy") : null;
                            sheet.Cells[row, 4].Value = item.Value;
                            sheet.Cells[row, 5].Value = item.Base;
                            sheet.Cells[row, 6].Value = item.Unrecovered;
                            sheet.Cells[row, 7].Value = item.Depreciation;
                            sheet.Cells[row, 8].Value = item.FinalCost;
                            sheet.Cells[row, 4, row, 8].Style.Numberformat.Format = MoneyFormat;
                            row++;
                        }
                    }
                }

                WriteIssues(package, "Conciliación de los anexos D — IR-2 " + report.FiscalYear, run, report, new Dictionary<string, decimal>
                {
                    { "Depreciación fiscal total (D 14+22+30 y D-1)", report.FiscalDepreciation },
                    { "Costo de venta para el B-1 (D 39 + 52)", report.CostOfSales }
                });

                package.SaveAs(new FileInfo(path));
            }
        }

        /// <summary>
        /// Writes the seven column headers in row 5 and one line per row from row 6, then returns
        /// the row after the last line; with no lines it returns 6.
        /// </summary>
        internal static int WriteLines(ExcelWorksheet sheet, IEnumerable<WorksheetLine> lines)
        {
            string[] headers = { "Casilla", "Columna", "Concepto", "Sección", "Tipo", "Importe", "Origen / fórmula" };
            for (int i = 0; i < headers.Length; i++)
            {
                sheet.Cells[5, i + 1].Value = headers[i];
            }

            sheet.Cells[5, 1, 5, 7].Style.Font.Bold = true;
            int row = 6;
            foreach (WorksheetLine line in lines)
            {
                sheet.Cells[row, 1].Value = line.Code;
                sheet.Cells[row, 2].Value = line.Column;
                sheet.Cells[row, 3].Value = line.Label;
                sheet.Cells[row, 4].Value = line.Section;
                sheet.Cells[row, 5].Value = line.KindText;
                sheet.Cells[row, 6].Value = line.Amount;
                // Percent lines show four decimals followed by the literal text " %". The value is
                // not multiplied by 100 the way Excel's % code would do it. Count lines show whole
                // numbers, and all other lines use MoneyFormat. If both flags are set, IsPercent
                // wins.
                sheet.Cells[row, 6].Style.Numberformat.Format = line.IsPercent ? "0.0000\" %\"" : (line.IsCount ? "0" : MoneyFormat);
                sheet.Cells[row, 7].Value = line.Source;
                row++;
            }

            sheet.Column(1).Width = 10;
            sheet.Column(2).Width = 16;
            sheet.Column(3).Width = 60;
            sheet.Column(4).Width = 38;
            sheet.Column(5).Width = 22;
            sheet.Column(6).Width = 18;
            sheet.Column(7).Width = 60;
            // Freezes rows 1–5 and no columns, so the title block and the column headers stay in
            // view while scrolling.
            sheet.View.FreezePanes(6, 1);
            return row;
        }

        internal static void WriteIssues(ExcelPackage package, string title, A1RunInfo run, WorksheetReport report, IDictionary<string, decimal> totals)
        {
            ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Conciliación");
            Header(sheet, title, run);
            int row = 5;
            foreach (KeyValuePair<string, decimal> pair in totals)
            {
                sheet.Cells[row, 1].Value = pair.Key;
                sheet.Cells[row, 2].Value = pair.Value;
                sheet.Cells[row, 2].Style.Numberformat.Format = MoneyFormat;
                row++;
            }

            // Leaves one blank row between the totals and the issues. With two totals in rows 5–6,
            // row 7 is blank and the issues start at row 8.
            row++;
            // OrderBy is a stable sort, so issues with equal severity keep the report's order.
            foreach (A1Issue issue in report.Issues.OrderBy(i => i.Severity))
            {
                sheet.Cells[row, 1].Value = issue.SeverityText;
                sheet.Cells[row, 2].Value = issue.Code;
                sheet.Cells[row, 3].Value = issue.BoxCode;
                sheet.Cells[row, 4].Value = issue.Message;
                row++;
            }

            sheet.Column(1).Width = 44;
            sheet.Column(2).Width = 18;
            sheet.Column(4).Width = 110;
        }

        internal static void Header(ExcelWorksheet sheet, string title, A1RunInfo run)
        {
            sheet.Cells[1, 1].Value = title;
            sheet.Cells[1, 1].Style.Font.Bold = true;
            sheet.Cells[1, 1].Style.Font.Size = 13;
            sheet.Cells[2, 1].Value = "BORRADOR DE TRABAJO — no presentado ante DGII. Formato según «IR-2, Vers. 2026.xls». Requiere revisión del contador.";
            sheet.Cells[2, 1].Style.Font.Color.SetColor(System.Drawing.Color.DarkRed);
            // With no run the line says so. Otherwise it shows the approver or "Borrador", then
            // the revision and the stored payload hash, e.g. "Borrador · revisión 3 · SHA-256 …".
            sheet.Cells[3, 1].Value = run == null ? "Sin corrida guardada" : (run.IsApproved ? "Aprobado por " + run.ApprovedBy : "Borrador") + " · revisión " + run.Revision + " · SHA-256 " + run.PayloadHash;
        }
    }
}
