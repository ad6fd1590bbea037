/*
 * Fills a copy of the official 606 workbook template with one period's purchase records.
 * ResolveTemplatePath looks for the template in a fixed set of folders around the application base
 * directory, and its result can be passed straight to FillTemplate. FillTemplate checks its inputs
 * and copies the template to the output path. It then opens the copy with EPPlus, makes sure the
 * period is listed in the periods sheet, writes the header cells and writes one worksheet row per
 * record. Codes and labels come from Formato606DgiiExcelMap and rounding from
 * Formato606ExportFormat.Round2. Empty text, unset dates and most zero amounts are left as blank
 * cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using OfficeOpenXml;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// One purchase record as WriteRow consumes it, with each property filling one column from B
    /// through Z; amounts are rounded to two decimals but their sign is written as given.
    /// </summary>
    public sealed class Formato606DgiiExcelRow
    {
        /// <summary>
        /// Non-digits are stripped before it goes into column B; MapTipoId also counts its digits
        /// to infer the id type when VendorTaxIdType does not decide it.
        /// </summary>
        public string VendorTaxId { get; set; }
        public string VendorTaxIdType { get; set; }
        public string TipoBienesServicios { get; set; }
        public string Ncf { get; set; }
        public string ModifiedNcf { get; set; }
        /// <summary>
        /// Split into a year*100+month value in column G and the day of month in column H; an unset
        /// value leaves both cells blank.
        /// </summary>
        public DateTime DocumentDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public decimal ServicesAmount { get; set; }
        public decimal GoodsAmount { get; set; }
        public decimal TotalInvoicedAmount { get; set; }
        public decimal ItbisInvoiced { get; set; }
        public decimal ItbisRetained { get; set; }
        public decimal ItbisProportional { get; set; }
        public decimal ItbisCost { get; set; }
        public decimal ItbisAdvance { get; set; }
        public decimal ItbisReceived { get; set; }
        public string IsrRetentionType { get; set; }
        public decimal IsrRetentionAmount { get; set; }
        public decimal IsrRetentionAdditionalAmount { get; set; }
        public decimal IscAmount { get; set; }
        public decimal OtrosImpuestosAmount { get; set; }
        public decimal LegalTipAmount { get; set; }
        public string PaymentMethod { get; set; }
    }

    /// <summary>
    /// Exporta el Excel oficial DGII «Formato de Envío 606» (plantilla .xlsm) con datos del período.
    /// </summary>
    public static class Formato606DgiiExcelExport
    {
        public const string TemplateFileName = "Formato-de-Envio-606.xlsm";
        public const string SheetName = "Herramienta Formato 606";
        /// <summary>
        /// Optional sheet whose column A lists periods as year*100+month integers;
        /// EnsurePeriodAvailable does nothing when the sheet is absent.
        /// </summary>
        public const string PeriodsSheetName = "UtilitarioP";
        /// <summary>
        /// Record i goes to row 12+i, so with MaxDataRows at 10000 the last row that can be written
        /// is 10011.
        /// </summary>
        public const int FirstDataRow = 12;
        public const int MaxDataRows = 10000;

        /// <summary>
        /// Candidates are tried in order and the first existing file wins; returns null when none
        /// exists.
        /// </summary>
        public static string ResolveTemplatePath()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            var candidates = new[]
            {
                Path.Combine(baseDir, "Templates", TemplateFileName),
                Path.Combine(baseDir, TemplateFileName),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Templates", TemplateFileName)),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "Templates", TemplateFileName))
            };

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    return candidate;
            }

            return null;
        }

        public static void FillTemplate(
            string templatePath,
            string outputPath,
            string companyRnc,
            int year,
            int month,
            IList<Formato606DgiiExcelRow> rows)
        {
            // All three checks run before anything touches the output path, so a rejected call
            // creates no output file.
            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
                throw new FileNotFoundException("No se encontró la plantilla oficial Formato-de-Envio-606.xlsm.", templatePath);
            if (rows == null) throw new ArgumentNullException("rows");
            if (rows.Count > MaxDataRows)
                throw new InvalidOperationException("La plantilla DGII admite como máximo " + MaxDataRows.ToString(CultureInfo.InvariantCulture) + " registros. Hay " + rows.Count.ToString(CultureInfo.InvariantCulture) + ".");

            var outDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outDir))
                Directory.CreateDirectory(outDir);

            // The template is copied over outputPath, replacing any file already there; every
            // later edit goes to the copy, and the template itself is only read.
            File.Copy(templatePath, outputPath, overwrite: true);

            using (var package = new ExcelPackage(new FileInfo(outputPath)))
            {
                var ws = package.Workbook.Worksheets[SheetName];
                if (ws == null)
                    throw new InvalidOperationException("La plantilla no contiene la hoja «" + SheetName + "».");

                // Runs against the periods sheet of the same package, so the row it may insert
                // there does not shift the data rows of the main sheet.
                EnsurePeriodAvailable(package, year, month);

                ws.Cells[4, 3].Value = Formato606DgiiExcelMap.SoloDigitos(companyRnc);
                // Period stored as one integer: month 7 of year Y becomes Y*100+7, a value ending
                // in 07.
                ws.Cells[5, 3].Value = year * 100 + month;
                // Record count in C6 matches the number of data rows written by the loop below.
                ws.Cells[6, 3].Value = rows.Count;

                for (int i = 0; i < rows.Count; i++)
                    WriteRow(ws, FirstDataRow + i, rows[i]);

                package.Save();
            }
        }

        /// <summary>
        /// Writes one record into columns B..Z of excelRow; each optional value is written only
        /// when present, so the template's own cell content stays in place for the rest.
        /// </summary>
        private static void WriteRow(ExcelWorksheet ws, int excelRow, Formato606DgiiExcelRow row)
        {
            ws.Cells[excelRow, 2].Value = Formato606DgiiExcelMap.SoloDigitos(row.VendorTaxId);

            // Null when neither the given type nor the digit count decides it, and column C is
            // then left untouched.
            var tipoId = Formato606DgiiExcelMap.MapTipoId(row.VendorTaxIdType, row.VendorTaxId);
            if (tipoId.HasValue)
                ws.Cells[excelRow, 3].Value = tipoId.Value;

            var tipoBienes = Formato606DgiiExcelMap.MapTipoBienesLabel(row.TipoBienesServicios);
            if (tipoBienes.Length > 0)
                ws.Cells[excelRow, 4].Value = tipoBienes;

            if (!string.IsNullOrWhiteSpace(row.Ncf))
                ws.Cells[excelRow, 5].Value = row.Ncf.Trim();

            if (!string.IsNullOrWhiteSpace(row.ModifiedNcf))
                ws.Cells[excelRow, 6].Value = row.ModifiedNcf.Trim();

            // Document date goes to G/H and payment date to I/J, each as a year-month integer plus
            // a day.
            WriteYearMonthDay(ws, excelRow, 7, 8, row.DocumentDate);
            WriteYearMonthDay(ws, excelRow, 9, 10, row.PaymentDate);

            WriteAmountOrBlank(ws, excelRow, 11, row.ServicesAmount);
            WriteAmountOrBlank(ws, excelRow, 12, row.GoodsAmount);
            // The total is written even when it is zero, unlike the other amounts, which go
            // through WriteAmountOrBlank.
            ws.Cells[excelRow, 13].Value = Formato606ExportFormat.Round2(row.TotalInvoicedAmount);
            WriteAmountOrBlank(ws, excelRow, 14, row.ItbisInvoiced);
            WriteAmountOrBlank(ws, excelRow, 15, row.ItbisRetained);
            WriteAmountOrBlank(ws, excelRow, 16, row.ItbisProportional);
            WriteAmountOrBlank(ws, excelRow, 17, row.ItbisCost);
            WriteAmountOrBlank(ws, excelRow, 18, row.ItbisAdvance);
            WriteAmountOrBlank(ws, excelRow, 19, row.ItbisReceived);

            // Empty label when the retention type is blank, "No Aplica" or unrecognised, leaving
            // column T blank.
            var retLabel = Formato606DgiiExcelMap.MapIsrRetentionLabel(row.IsrRetentionType);
            if (retLabel.Length > 0)
                ws.Cells[excelRow, 20].Value = retLabel;

            WriteAmountOrBlank(ws, excelRow, 21, row.IsrRetentionAmount);
            WriteAmountOrBlank(ws, excelRow, 22, row.IsrRetentionAdditionalAmount);
            WriteAmountOrBlank(ws, excelRow, 23, row.IscAmount);
            WriteAmountOrBlank(ws, excelRow, 24, row.OtrosImpuestosAmount);
            WriteAmountOrBlank(ws, excelRow, 25, row.LegalTipAmount);

            var payLabel = Formato606DgiiExcelMap.MapPaymentMethodLabel(row.PaymentMethod);
            if (payLabel.Length > 0)
                ws.Cells[excelRow, 26].Value = payLabel;
        }

        /// <summary>
        /// Day 15 of month 3 in year Y writes Y*100+3 into yearMonthCol and 15 into dayCol; an
        /// unset date writes neither cell.
        /// </summary>
        private static void WriteYearMonthDay(ExcelWorksheet ws, int row, int yearMonthCol, int dayCol, DateTime date)
        {
            if (date == default(DateTime) || date == DateTime.MinValue) return;
            ws.Cells[row, yearMonthCol].Value = Formato606DgiiExcelMap.ToYearMonth(date);
            ws.Cells[row, dayCol].Value = date.Day;
        }

        /// <summary>
        /// Zero is tested before rounding, so 0.004 is still written and shows as 0.00, while
        /// exactly 0 leaves the cell blank.
        /// </summary>
        private static void WriteAmountOrBlank(ExcelWorksheet ws, int row, int col, decimal value)
        {
            if (value == 0m) return;
            ws.Cells[row, col].Value = Formato606ExportFormat.Round2(value);
        }

        /// <summary>
        /// Scans column A for the period and, if no cell holds it, inserts a new row 1 and writes
        /// the period there, pushing earlier entries down by one row.
        /// </summary>
        private static void EnsurePeriodAvailable(ExcelPackage package, int year, int month)
        {
            var ws = package.Workbook.Worksheets[PeriodsSheetName];
            if (ws == null) return;

            int yearMonth = year * 100 + month;
            // An empty sheet has a null Dimension, which makes lastRow 0, so the loop is skipped
            // and the period is inserted at once.
            int lastRow = ws.Dimension != null ? ws.Dimension.End.Row : 0;
            for (int r = 1; r <= lastRow; r++)
            {
                object raw = ws.Cells[r, 1].Value;
                if (raw == null) continue;

                int existing;
                // Numbers read from a workbook arrive as double and are truncated to int; other
                // values count only if they parse as invariant integers, and the rest are skipped.
                if (raw is double)
                    existing = (int)(double)raw;
                else if (!int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out existing))
                    continue;

                if (existing == yearMonth)
                    return;
            }

            ws.InsertRow(1, 1);
            ws.Cells[1, 1].Value = yearMonth;
        }
    }
}
