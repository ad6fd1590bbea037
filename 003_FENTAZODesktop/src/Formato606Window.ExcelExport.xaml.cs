/*
 * Turns the purchase list comprasList into export files: two Excel layouts and a CSV.
 * ExportToExcelComoGrid builds a fixed 26-column sheet field by field, then may add a per-type
 * summary that the database returns for the saved period. ExportToExcel and ExportToCsv both take
 * their rows from GetGridRowValues, so they share one column order. ExportToExcel also adds a
 * goods-and-services sheet computed from comprasList itself, using the databaseManager field or,
 * failing that, one from DatabaseAccessHelper. Each Excel path saves the package only after all of
 * its sheets have been added, and BuildExportSuccessMessage reports the row count afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using FENTAZO_Desktop.QBSDK;
using FENTAZO_Desktop.Fiscal;
using static FENTAZO_Desktop.QBSDK.QBBillQuery;
using static FENTAZO_Desktop.QBSDK.QBAccountQuery;
using System.Data;
using Microsoft.Win32;

namespace FENTAZO_Desktop
{
    public partial class Formato606Window : Window
    {
        private void ExportToExcelComoGrid(string filePath)
        {

            // Drops header positions 4 and 27, which in GetGridRowValues order hold BienServicio
            // and Status, so the 26 headers left line up with the 26 columns written below.
            string[] headers = GridHeaders.Where((h, i) => i != 4 && i != 27).ToArray();

            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("Formato Excel 606");

                for (int i = 0; i < headers.Length; i++)
                    worksheet.Cells[1, i + 1].Value = headers[i];

                // The styled range is fixed at 26 columns to match the filtered header count
                // rather than GridHeaders.Length.
                using (var headerRange = worksheet.Cells[1, 1, 1, 26])
                {
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
                    headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                }

                // Column 20 (ISR retention type code) and column 26 (payment method text) are left
                // out of both lists, so they keep Excel's general format.
                int[] moneyCols = { 11, 12, 13, 14, 15, 16, 17, 18, 19, 21, 22, 23, 24, 25 };
                int[] integerCols = { 7, 8, 9, 10 };

                for (int i = 0; i < comprasList.Count; i++)
                {
                    var c = comprasList[i];
                    int row = i + 2;

                    // An unset payment date writes 0 to both columns 9 and 10, not an empty cell.
                    bool hasPaymentDate = c.PaymentDate != default && c.PaymentDate != DateTime.MinValue;

                    // A RowNumber of zero or less falls back to the 1-based position in
                    // comprasList, so the first bill gets 1.
                    worksheet.Cells[row, 1].Value = c.RowNumber > 0 ? c.RowNumber : i + 1;
                    worksheet.Cells[row, 2].Value = c.VendorTaxID ?? "";
                    worksheet.Cells[row, 3].Value = c.VendorTaxIDType ?? "";
                    worksheet.Cells[row, 4].Value = c.TipoBienesServicios ?? "";
                    worksheet.Cells[row, 5].Value = c.RefNumber ?? "";
                    worksheet.Cells[row, 6].Value = c.ModifiedNCF ?? "";
                    // Year times 100 plus month keeps the month as the last two digits, so month 7
                    // of a year Y becomes Y07 and month 11 becomes Y11; an unset date gives 0.
                    worksheet.Cells[row, 7].Value = c.DocumentDate == default ? 0 : c.DocumentDate.Year * 100 + c.DocumentDate.Month; // Formato YYYYMM
                    worksheet.Cells[row, 8].Value = c.DocumentDate == default ? 0 : c.DocumentDate.Day; // Día (06) — columna dedicada
                    worksheet.Cells[row, 9].Value = hasPaymentDate ? c.PaymentDate.Year * 100 + c.PaymentDate.Month : 0;
                    worksheet.Cells[row, 10].Value = hasPaymentDate ? c.PaymentDate.Day : 0;

                    // Every amount goes through Round2 before it is stored, so the cell holds the
                    // rounded value and not only a formatted display.
                    worksheet.Cells[row, 11].Value = Formato606ExportFormat.Round2(c.ServicesAmount);
                    worksheet.Cells[row, 12].Value = Formato606ExportFormat.Round2(c.GoodsAmount);
                    worksheet.Cells[row, 13].Value = Formato606ExportFormat.Round2(c.TotalInvoicedAmount);
                    worksheet.Cells[row, 14].Value = Formato606ExportFormat.Round2(c.ITBISInvoiced);
                    worksheet.Cells[row, 15].Value = Formato606ExportFormat.Round2(c.ITBISRetained);
                    worksheet.Cells[row, 16].Value = Formato606ExportFormat.Round2(c.ITBISProportional);
                    worksheet.Cells[row, 17].Value = Formato606ExportFormat.Round2(c.ITBISCost);
                    worksheet.Cells[row, 18].Value = Formato606ExportFormat.Round2(c.ITBISAdvance);
                    worksheet.Cells[row, 19].Value = Formato606ExportFormat.Round2(c.ITBISReceived);
                    // The ISR retention type is written as the code IsrRetentionTypeCode returns
                    // for it, not as the raw field.
                    worksheet.Cells[row, 20].Value = Formato606ExportFormat.IsrRetentionTypeCode(c.ISRRetentionType);
                    worksheet.Cells[row, 21].Value = Formato606ExportFormat.Round2(c.ISRRetentionAmount);
                    worksheet.Cells[row, 22].Value = Formato606ExportFormat.Round2(c.ISRRetentionAdditionalAmount);
                    worksheet.Cells[row, 23].Value = Formato606ExportFormat.Round2(c.ISCAmount);
                    worksheet.Cells[row, 24].Value = Formato606ExportFormat.Round2(c.OtrosImpuestosAmount);
                    worksheet.Cells[row, 25].Value = Formato606ExportFormat.Round2(c.LegalTipAmount);
                    // The credit-purchase label is passed as the default that NormalizeOrDefault
                    // can fall back to.
                    worksheet.Cells[row, 26].Value = PaymentMethod606Catalog.NormalizeOrDefault(c.PaymentMethod, "04 - COMPRA A CREDITO");

                    // Number formats are set cell by cell on each data row, so the header row
                    // keeps its text style.
                    foreach (var col in moneyCols)
                        worksheet.Cells[row, col].Style.Numberformat.Format = "#,##0.00";
                    foreach (var col in integerCols)
                        worksheet.Cells[row, col].Style.Numberformat.Format = "0";
                }

                // Auto-fit runs before the summary sheet exists, so it sizes only this sheet's
                // columns.
                worksheet.Cells.AutoFitColumns();
                // Adds a sheet only when the database returns rows for the saved period; otherwise
                // the workbook has just the one sheet.
                AddResumenTipoBienesServiciosWorksheet(package);
                package.SaveAs(new FileInfo(filePath));
            }
        }

        /// <summary>
        /// Writes the grid as shown, one column per GridHeaders entry, in the layout that
        /// LeerFormato606DesdeExcel reads back, plus the goods and services sheet.
        /// </summary>
        private void ExportToExcel(string filePath)
        {
            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("Formato 606");
                for (int i = 0; i < GridHeaders.Length; i++)
                    worksheet.Cells[1, i + 1].Value = GridHeaders[i];

                using (var headerRange = worksheet.Cells[1, 1, 1, GridHeaders.Length])
                {
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
                }

                for (int i = 0; i < comprasList.Count; i++)
                {
                    // The values come in GridHeaders order, so column col + 1 always sits under
                    // header col.
                    object[] values = GetGridRowValues(comprasList[i], i);
                    for (int col = 0; col < values.Length; col++)
                    {
                        var cell = worksheet.Cells[i + 2, col + 1];
                        // Only decimal values are rounded and given the money format; the integer
                        // date parts and the row number stay plain numbers.
                        if (values[col] is decimal amount)
                        {
                            cell.Value = Formato606ExportFormat.Round2(amount);
                            cell.Style.Numberformat.Format = "#,##0.00";
                        }
                        else
                        {
                            // A null string field becomes an empty cell value rather than a null.
                            cell.Value = values[col] ?? "";
                        }
                    }
                }

                worksheet.Cells.AutoFitColumns();
                // This layout gets the sheet built from comprasList, not the database period
                // summary used by ExportToExcelComoGrid.
                AddBienesServiciosWorksheetFromCompras(package);
                package.SaveAs(new FileInfo(filePath));
            }
        }

        /// <summary>
        /// Same columns as ExportToExcel; amounts as the grid shows them in the current culture.
        /// </summary>
        private void ExportToCsv(string filePath)
        {
            // Header names pass through CsvField just like text values, so any quoting or escaping
            // it applies covers them too.
            var lines = new List<string> { string.Join(",", GridHeaders.Select(Formato606ExportFormat.CsvField)) };
            for (int i = 0; i < comprasList.Count; i++)
            {
                // Decimals are written with the current culture, as the grid shows them, so the
                // decimal and group separators depend on the user's settings; other values go
                // through ToString and CsvField, with null passed on as null.
                lines.Add(string.Join(",", GetGridRowValues(comprasList[i], i).Select(v => v is decimal amount
                    ? Formato606ExportFormat.CsvGridAmount(amount, System.Globalization.CultureInfo.CurrentCulture)
                    : Formato606ExportFormat.CsvField(v?.ToString()))));
            }

            // UTF8Encoding(true) writes a byte order mark at the start of the file, which helps
            // spreadsheet programs read accented headers such as "Descripción" as UTF-8.
            File.WriteAllLines(filePath, lines, new System.Text.UTF8Encoding(true));
        }

        /// <summary>
        /// One value per GridHeaders entry. Dates go as YYYYMM plus day, 0 when unset, as in the
        /// Formato Excel 606 sheet.
        /// </summary>
        private static object[] GetGridRowValues(BillInfo c, int index)
        {
            // Only the payment date is also compared with DateTime.MinValue; the document date
            // needs just the default check.
            bool hasDocumentDate = c.DocumentDate != default;
            bool hasPaymentDate = c.PaymentDate != default && c.PaymentDate != DateTime.MinValue;
            // Returns 28 values; position 4 (BienServicio) and position 27 (Status) are the two
            // that ExportToExcelComoGrid leaves out.
            return new object[]
            {
                c.RowNumber > 0 ? c.RowNumber : index + 1, c.VendorTaxID, c.VendorTaxIDType, c.TipoBienesServicios,
                c.BienServicio, c.RefNumber, c.ModifiedNCF,
                hasDocumentDate ? c.DocumentDate.Year * 100 + c.DocumentDate.Month : 0, hasDocumentDate ? c.DocumentDate.Day : 0,
                hasPaymentDate ? c.PaymentDate.Year * 100 + c.PaymentDate.Month : 0, hasPaymentDate ? c.PaymentDate.Day : 0,
                c.ServicesAmount, c.GoodsAmount, c.TotalInvoicedAmount, c.ITBISInvoiced, c.ITBISRetained,
                c.ITBISProportional, c.ITBISCost, c.ITBISAdvance, c.ITBISReceived, c.ISRRetentionType,
                c.ISRRetentionAmount, c.ISRRetentionAdditionalAmount, c.ISCAmount, c.OtrosImpuestosAmount,
                c.LegalTipAmount, c.PaymentMethod, c.Status
            };
        }

        private string BuildExportSuccessMessage()
        {
            // The count is the whole of comprasList at the time of the call, so it must run after
            // the export and before the list changes.
            var mensaje = $"Exportación completada exitosamente.\nRegistros exportados: {comprasList.Count}";
            // Adds the last provider-exclusion note on its own line only when one is set.
            return string.IsNullOrEmpty(_ultimaExclusionProveedores) ? mensaje : mensaje + "\n" + _ultimaExclusionProveedores;
        }

        /// <summary>
        /// The saved period's summary by type of goods and services, with its TOTAL row and the
        /// company's proportional ITBIS rule for goods. Empty without a database.
        /// </summary>
        private List<DatabaseManager.ResumenTipoBienesServicios> GetResumenTipoBienesServiciosParaPeriodoActual()
        {
            // A missing database manager or a period that TryGetPeriodo606 cannot read gives an
            // empty list, which makes AddResumenTipoBienesServiciosWorksheet skip its sheet.
            if (databaseManager == null || !TryGetPeriodo606(out int mes, out int ano))
                return new List<DatabaseManager.ResumenTipoBienesServicios>();

            return databaseManager.GetFormato606ReporteTipoBienesServicios(mes, ano, includeTotalRow: true, includeTaxApportionment: true);
        }

        private void AddResumenTipoBienesServiciosWorksheet(ExcelPackage package)
        {
            var resumen = GetResumenTipoBienesServiciosParaPeriodoActual();
            // No sheet is created at all when the summary is empty.
            if (!resumen.Any()) return;

            var summarySheet = package.Workbook.Worksheets.Add("Resumen 606 Tipos");
            var headers = new[]
            {
                "Tipo",
                "Descripción",
                "Monto Facturado en Servicios",
                "Monto Facturado en Bienes",
                "Total Monto Facturado",
                "ITBIS Facturado",
                "ITBIS Retenido",
                "ITBIS Sujeto a Proporcionalidad (Art. 349)"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                summarySheet.Cells[1, i + 1].Value = headers[i];
            }

            using (var headerRange = summarySheet.Cells[1, 1, 1, headers.Length])
            {
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
                headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            }

            for (int i = 0; i < resumen.Count; i++)
            {
                int row = i + 2;
                var item = resumen[i];
                summarySheet.Cells[row, 1].Value = item.TipoBienesServicios;
                summarySheet.Cells[row, 2].Value = item.Descripcion;
                summarySheet.Cells[row, 3].Value = item.MontoServicios;
                summarySheet.Cells[row, 4].Value = item.MontoBienes;
                summarySheet.Cells[row, 5].Value = item.TotalFacturado;
                summarySheet.Cells[row, 6].Value = item.TotalITBIS;
                summarySheet.Cells[row, 7].Value = item.TotalITBISRetenido;
                summarySheet.Cells[row, 8].Value = item.TotalITBISProporcional;

                // The TOTAL row comes from the query itself, so it is found by its label, compared
                // case-insensitively, and highlighted in place.
                if (string.Equals(item.TipoBienesServicios, "TOTAL", StringComparison.OrdinalIgnoreCase))
                {
                    using var totalRange = summarySheet.Cells[row, 1, row, 8];
                    totalRange.Style.Font.Bold = true;
                    totalRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    totalRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(230, 244, 255));
                }
            }

            // The money format covers data rows 2 through Count + 1, so a summary of five items
            // formats rows 2 to 6 in columns 3 to 8.
            for (int col = 3; col <= 8; col++)
            {
                summarySheet.Cells[2, col, resumen.Count + 1, col].Style.Numberformat.Format = "#,##0.00";
            }

            summarySheet.Cells.AutoFitColumns();
        }

        private void AddBienesServiciosWorksheetFromCompras(ExcelPackage package)
        {
            // Prefers the window's own manager and only asks DatabaseAccessHelper when that field
            // is null.
            var dbMgr = databaseManager;
            if (dbMgr == null)
            {
                // Only InvalidOperationException is caught and turned into "no database"; any
                // other exception from the helper reaches the caller and the file is not saved.
                try { dbMgr = DatabaseAccessHelper.GetDatabaseManager(); }
                catch (InvalidOperationException) { dbMgr = null; }
            }

            var summarySheet = package.Workbook.Worksheets.Add("Bienes y Servicios");
            var headers = new[]
            {
                "Tipo",
                "Descripción",
                "Monto Facturado en Servicios",
                "Monto Facturado en Bienes",
                "Total Monto Facturado",
                "ITBIS Facturado",
                "ITBIS Retenido",
                "ITBIS en Servicios",
                "ITBIS en Bienes",
                "ITBIS Sujeto a Proporcionalidad (Art. 349)",
                "Total Propina Legal"
            };

            // Without a database the sheet is still added, with a notice in row 1 and bold grey
            // headers in row 2, so this workbook layout always has a "Bienes y Servicios" sheet.
            if (dbMgr == null)
            {
                summarySheet.Cells[1, 1].Value = "Resumen no disponible: se requiere base de datos multi-tenant (catálogo DGII).";
                for (int i = 0; i < headers.Length; i++) summarySheet.Cells[2, i + 1].Value = headers[i];
                using (var noDbRange = summarySheet.Cells[2, 1, 2, headers.Length])
                {
                    noDbRange.Style.Font.Bold = true;
                    noDbRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    noDbRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                }
                summarySheet.Cells.AutoFitColumns();
                return;
            }

            // A null comprasList is treated as an empty list both here and in the grouping below.
            var rows = dbMgr.BuildResumenTipoBienesServiciosFromCompras(comprasList ?? new List<QBBillQuery.BillInfo>());
            // Groups bills by trimmed type, ignoring case, and sums ITBISInvoiced by BienServicio:
            // two bills of one type, a "Servicio" with 18 and a "Bien" with 36, give
            // ItbisServicios 18 and ItbisBienes 36; any other BienServicio value counts in neither
            // sum, but its legal tip still counts.
            var servicioBienPorTipo = (comprasList ?? new List<QBBillQuery.BillInfo>())
                .Where(c => !string.IsNullOrWhiteSpace(c.TipoBienesServicios))
                .GroupBy(c => c.TipoBienesServicios.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => new
                    {
                        ItbisServicios = g.Sum(x => string.Equals(x.BienServicio, "Servicio", StringComparison.OrdinalIgnoreCase) ? x.ITBISInvoiced : 0m),
                        ItbisBienes = g.Sum(x => string.Equals(x.BienServicio, "Bien", StringComparison.OrdinalIgnoreCase) ? x.ITBISInvoiced : 0m),
                        PropinaLegal = g.Sum(x => x.LegalTipAmount)
                    },
                    StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < headers.Length; i++) summarySheet.Cells[1, i + 1].Value = headers[i];
            using (var headerRange = summarySheet.Cells[1, 1, 1, headers.Length])
            {
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
                headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            }

            // Data rows start at row 2, just under the header row.
            int firstByCol = 2;
            for (int i = 0; i < rows.Count; i++)
            {
                int row = firstByCol + i;
                var item = rows[i];
                summarySheet.Cells[row, 1].Value = item.TipoBienesServicios;
                summarySheet.Cells[row, 2].Value = item.Descripcion;
                summarySheet.Cells[row, 3].Value = item.MontoServicios;
                summarySheet.Cells[row, 4].Value = item.MontoBienes;
                summarySheet.Cells[row, 5].Value = item.TotalFacturado;
                summarySheet.Cells[row, 6].Value = item.TotalITBIS;
                summarySheet.Cells[row, 7].Value = item.TotalITBISRetenido;
                // The lookup uses the row's type untrimmed but ignores case; when no group
                // matches, sb stays null and columns 8, 9 and 11 get 0.
                servicioBienPorTipo.TryGetValue(item.TipoBienesServicios ?? string.Empty, out var sb);
                summarySheet.Cells[row, 8].Value = sb?.ItbisServicios ?? 0m;
                summarySheet.Cells[row, 9].Value = sb?.ItbisBienes ?? 0m;
                summarySheet.Cells[row, 10].Value = item.TotalITBISProporcional;
                summarySheet.Cells[row, 11].Value = sb?.PropinaLegal ?? 0m;
            }

            // The total row sits right after the data rows; with no rows it lands on row 2 and
            // holds zeros.
            int totalRow = firstByCol + rows.Count;
            summarySheet.Cells[totalRow, 1].Value = "TOTAL";
            summarySheet.Cells[totalRow, 2].Value = "";
            summarySheet.Cells[totalRow, 3].Value = rows.Sum(x => x.MontoServicios);
            summarySheet.Cells[totalRow, 4].Value = rows.Sum(x => x.MontoBienes);
            summarySheet.Cells[totalRow, 5].Value = rows.Sum(x => x.TotalFacturado);
            summarySheet.Cells[totalRow, 6].Value = rows.Sum(x => x.TotalITBIS);
            summarySheet.Cells[totalRow, 7].Value = rows.Sum(x => x.TotalITBISRetenido);
            // These three totals add every grouped type from comprasList, whether or not that type
            // appears in rows, while the other totals add only what rows holds.
            summarySheet.Cells[totalRow, 8].Value = servicioBienPorTipo.Values.Sum(x => x.ItbisServicios);
            summarySheet.Cells[totalRow, 9].Value = servicioBienPorTipo.Values.Sum(x => x.ItbisBienes);
            summarySheet.Cells[totalRow, 10].Value = rows.Sum(x => x.TotalITBISProporcional);
            summarySheet.Cells[totalRow, 11].Value = servicioBienPorTipo.Values.Sum(x => x.PropinaLegal);

            using (var totalRange = summarySheet.Cells[totalRow, 1, totalRow, 11])
            {
                totalRange.Style.Font.Bold = true;
                totalRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                totalRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(230, 244, 255));
            }

            int lastRow = totalRow;
            // Formats columns 3 to 11 from row 2 through the total row, so the totals share the
            // money format with the data.
            for (int col = 3; col <= 11; col++)
                summarySheet.Cells[firstByCol, col, lastRow, col].Style.Numberformat.Format = "#,##0.00";

            summarySheet.Cells.AutoFitColumns();
        }
    }
}
