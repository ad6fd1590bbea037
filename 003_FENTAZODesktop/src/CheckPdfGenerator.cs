using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Generates a PDF from a check template and check data using PdfSharp.
    /// </summary>
    public class CheckPdfGenerator
    {
        /// <summary>
        /// Generates a PDF file with the check (optional background image and positioned text fields).
        /// </summary>
        /// <param name="template">Check template (page size, background, fields with X, Y, MaxWidth, FontSize, Alignment).</param>
        /// <param name="checkData">Dictionary of field names to values (e.g. CheckNumber, IssueDate, PayeeName, AmountNumeric, AmountWords, Memo).</param>
        /// <param name="outputPath">Full path for the output PDF file.</param>
        /// <param name="includeBackground">If true, draws the template background image first.</param>
        public void GenerateCheckPdf(CheckTemplate template, Dictionary<string, string> checkData, string outputPath, bool includeBackground = false)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (checkData == null) checkData = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentException("Output path is required.", nameof(outputPath));

            // Page size: template PageWidth/PageHeight are in points (1 pt = 1/72 inch). PdfSharp uses points for XUnit.FromPoint.
            var pageWidthPt = template.PageWidth > 0 ? template.PageWidth : 612;   // 8.5" * 72
            var pageHeightPt = template.PageHeight > 0 ? template.PageHeight : 792;  // 11" * 72

            using (var document = new PdfDocument())
            {
                document.Info.Title = "Cheque - FentaZo";
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(pageWidthPt);
                page.Height = XUnit.FromPoint(pageHeightPt);

                using (var gfx = XGraphics.FromPdfPage(page))
                {
                    // Optional background image (e.g. scanned check layout)
                    if (includeBackground && !string.IsNullOrEmpty(template.BackgroundImagePath) && File.Exists(template.BackgroundImagePath))
                    {
                        try
                        {
                            using (var image = XImage.FromFile(template.BackgroundImagePath))
                            {
                                // Stretched to the full page, so the image's aspect ratio is not
                                // kept. It is drawn before the fields so the text lands on top.
                                gfx.DrawImage(image, 0, 0, pageWidthPt, pageHeightPt);
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine("CheckPdfGenerator: no se pudo cargar imagen de fondo: " + ex.Message);
                        }
                    }

                    // Draw each field at its mapped coordinate
                    if (template.Fields != null)
                    {
                        foreach (var kvp in template.Fields)
                        {
                            var fieldKey = kvp.Key;
                            var coord = kvp.Value;
                            if (coord == null) continue;

                            // Template keys may include an underscore counter (e.g. PayeeName_2).
                            // checkData uses canonical field names (PayeeName, AmountNumeric).
                            var dataKey = GetDataFieldKey(fieldKey);
                            // A field with no value, or an empty one, is skipped. Keys in
                            // checkData that have no template field are never drawn.
                            var text = checkData.ContainsKey(dataKey) ? (checkData[dataKey] ?? "") : "";
                            if (string.IsNullOrEmpty(text))
                                continue;

                            var fontFamily = string.IsNullOrEmpty(coord.FontFamily) ? "Arial" : coord.FontFamily;
                            var fontSize = coord.FontSize > 0 ? coord.FontSize : 10;
                            // A bad font or drawing error skips only this field; the others are
                            // still drawn.
                            try
                            {
                                var font = new XFont(fontFamily, fontSize, XFontStyleEx.Regular);
                                var brush = XBrushes.Black;
                                double x = coord.X;
                                // Template Y is measured up from the bottom edge, while XGraphics
                                // puts the origin at the top left, so Y is flipped here. The box
                                // hangs below that line: on a 792 pt page, Y = 700 puts the top of
                                // the text 92 pt from the top, in a box twice the font size high
                                // (20 pt at size 10).
                                double yFromBottom = pageHeightPt - coord.Y;
                                // Without MaxWidth, the box is as wide as the whole page, counted
                                // from X.
                                int maxW = coord.MaxWidth > 0 ? coord.MaxWidth : (int)pageWidthPt;
                                var stringFormat = GetAlignment(coord.Alignment);
                                var rect = new XRect(x, yFromBottom, maxW, fontSize * 2);
                                gfx.DrawString(text, font, brush, rect, stringFormat);
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine("CheckPdfGenerator: error dibujando campo '" + fieldKey + "': " + ex.Message);
                            }
                        }
                    }
                }

                // Overwrites any existing file at this path.
                using (var stream = File.Create(outputPath))
                {
                    document.Save(stream, false);
                }
            }
        }

        /// <summary>
        /// Strips a numeric suffix after the last underscore, so "PayeeName_2" gives "PayeeName".
        /// "Memo_x", "_2" and "Name_" stay as they are, because the suffix must parse as a number
        /// and needs at least one character on each side of the underscore. Parsing uses the
        /// current culture.
        /// </summary>
        private static string GetDataFieldKey(string templateKey)
        {
            if (string.IsNullOrEmpty(templateKey)) return templateKey;
            var u = templateKey.LastIndexOf('_');
            if (u > 0 && u < templateKey.Length - 1)
            {
                var suffix = templateKey.Substring(u + 1);
                if (int.TryParse(suffix, out _))
                    return templateKey.Substring(0, u);
            }
            return templateKey;
        }

        /// <summary>
        /// Case and surrounding spaces are ignored, and any unrecognised value gives left
        /// alignment. The text is always anchored to the top of the box.
        /// </summary>
        private static XStringFormat GetAlignment(string alignment)
        {
            if (string.IsNullOrEmpty(alignment)) return XStringFormats.TopLeft;
            switch (alignment.Trim().ToUpperInvariant())
            {
                case "CENTER":
                    return XStringFormats.TopCenter;
                case "RIGHT":
                    return XStringFormats.TopRight;
                default:
                    return XStringFormats.TopLeft;
            }
        }
    }
}
