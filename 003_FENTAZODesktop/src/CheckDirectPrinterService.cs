/*
 * Prints one check page straight to a printer through System.Drawing. PrintCheck builds a custom
 * paper size from the template's point dimensions and registers a PrintPage handler. It can show
 * the print dialog, then calls Print, which runs the handler for a single page. The handler undoes
 * any driver rotation and hard margin and stretches the optional background over the page. It then
 * writes each template field whose mapped data value is not blank. Template points (1/72 inch) are
 * converted to hundredths of an inch, the unit used by both PaperSize and GraphicsUnit.Display on
 * a printer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using FENTAZO_Desktop.Models;

namespace FENTAZO_Desktop
{
    public class CheckDirectPrinterService
    {
        /// <summary>
        /// Returns false only when the dialog is shown and not confirmed; otherwise it returns true
        /// after Print, and printing exceptions propagate to the caller.
        /// </summary>
        public bool PrintCheck(
            CheckTemplate template,
            Dictionary<string, string> checkData,
            bool includeBackground = false,
            bool showPrinterDialog = true)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            // With null data every field is skipped, so only the background, if any, is printed.
            if (checkData == null) checkData = new Dictionary<string, string>();

            // Zero or negative sizes fall back to 612 by 792 points, which is 8.5 by 11 inches at
            // 72 points per inch.
            var pageWidthPt = template.PageWidth > 0 ? template.PageWidth : 612;
            var pageHeightPt = template.PageHeight > 0 ? template.PageHeight : 792;
            // For example, 612 pt becomes 850 and 792 pt becomes 1100 hundredths of an inch.
            var pageWidthHundredths = PointsToHundredths(pageWidthPt);
            var pageHeightHundredths = PointsToHundredths(pageHeightPt);
            // A 432 by 198 point template gives 600 by 275 hundredths, so the paper is requested
            // in landscape.
            var wantsLandscape = pageWidthHundredths > pageHeightHundredths;

            using (var doc = new PrintDocument())
            {
                doc.DocumentName = "Cheque - FentaZo";
                // With OriginAtMargins false the drawing origin sits at the printable area's
                // corner; the hard-margin shift in the handler moves it to the paper's corner.
                doc.OriginAtMargins = false;
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                doc.DefaultPageSettings.Landscape = wantsLandscape;
                doc.DefaultPageSettings.PaperSize = new PaperSize(
                    "FentaZo_Check_Custom",
                    pageWidthHundredths,
                    pageHeightHundredths);

                doc.PrintPage += (sender, e) =>
                {
                    var g = e.Graphics;
                    if (g == null)
                        throw new InvalidOperationException("No se pudo obtener el contexto de impresión.");

                    // On a printer, Display units are hundredths of an inch, so every coordinate
                    // below is in hundredths.
                    g.PageUnit = GraphicsUnit.Display;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    // Ajusta la unidad base de coordenadas según orientación final del papel.
                    // Si el driver entrega el lienzo transpuesto, compensamos para evitar campos en blanco/fuera de lugar.
                    float graphicsWidth = e.PageBounds.Width;
                    float graphicsHeight = e.PageBounds.Height;
                    var printingLandscape = e.PageSettings.Landscape;
                    var graphicsLooksLandscape = graphicsWidth > graphicsHeight;
                    // Compensation is needed when the requested orientation and the shape of the
                    // page bounds disagree.
                    var needsOrientationCompensation = printingLandscape != graphicsLooksLandscape;

                    if (needsOrientationCompensation)
                    {
                        if (printingLandscape)
                        {
                            // Landscape was requested but the canvas is portrait: shift right by
                            // the width and turn a quarter clockwise so template x runs down the
                            // sheet from the top-right corner.
                            g.TranslateTransform(graphicsWidth, 0);
                            g.RotateTransform(90f);
                        }
                        else
                        {
                            // Portrait was requested but the canvas is landscape: shift down by
                            // the height and turn a quarter counter-clockwise so template x runs
                            // up from the bottom-left corner.
                            g.TranslateTransform(0, graphicsHeight);
                            g.RotateTransform(-90f);
                        }
                    }

                    // Compensación de margen duro del driver.
                    g.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);

                    // Dibuja escalando de template(pt) a unidad compensada.
                    float scaleX = pageWidthHundredths;
                    // scaleX and scaleY are the whole page size in hundredths, used only as the
                    // background's draw size, for example 850 by 1100 for Letter.
                    float scaleY = pageHeightHundredths;

                    if (includeBackground &&
                        !string.IsNullOrWhiteSpace(template.BackgroundImagePath) &&
                        File.Exists(template.BackgroundImagePath))
                    {
                        try
                        {
                            using (var bg = Image.FromFile(template.BackgroundImagePath))
                            {
                                // The image is stretched to the full page, ignoring its own aspect
                                // ratio.
                                g.DrawImage(bg, 0f, 0f, scaleX, scaleY);
                            }
                        }
                        catch
                        {
                            // Si falla fondo, seguimos con texto.
                        }
                    }

                    if (template.Fields != null)
                    {
                        foreach (var kvp in template.Fields)
                        {
                            var fieldKey = kvp.Key;
                            var coord = kvp.Value;
                            if (coord == null) continue;

                            // A template key such as PayeeName_2 reads checkData["PayeeName"], so
                            // several template fields can print the same value.
                            var dataKey = GetDataFieldKey(fieldKey);
                            string text;
                            // Missing, empty or whitespace-only values leave the field unprinted.
                            if (!checkData.TryGetValue(dataKey, out text) || string.IsNullOrWhiteSpace(text))
                                continue;

                            var fontFamily = string.IsNullOrWhiteSpace(coord.FontFamily) ? "Arial" : coord.FontFamily;
                            float fontSize = (float)(coord.FontSize > 0 ? coord.FontSize : 10);
                            // A MaxWidth of zero or less lets the text box span the full page
                            // width in points.
                            int maxW = coord.MaxWidth > 0 ? coord.MaxWidth : (int)pageWidthPt;

                            float x = PointsToHundredthsFloat(coord.X);
                            // Template Y is measured up from the bottom and becomes the top of the
                            // text box; on a 792 pt page, Y = 700 gives 92 pt, about 127.8
                            // hundredths from the top.
                            float yFromBottom = PointsToHundredthsFloat(pageHeightPt - coord.Y);
                            float w = PointsToHundredthsFloat(maxW);
                            // The box is two font sizes tall; 10 pt text gives 20 pt, about 27.8
                            // hundredths.
                            float h = PointsToHundredthsFloat(fontSize * 2.0);

                            // The font size is given in points, so it does not depend on the page
                            // unit set above.
                            using (var font = new Font(fontFamily, fontSize, FontStyle.Regular, GraphicsUnit.Point))
                            using (var brush = new SolidBrush(Color.Black))
                            using (var format = GetAlignment(coord.Alignment))
                            {
                                var rect = new RectangleF(x, yFromBottom, w, h);
                                g.DrawString(text, font, brush, rect, format);
                            }
                        }
                    }

                    // Only one page is ever produced.
                    e.HasMorePages = false;
                };

                if (showPrinterDialog)
                {
                    using (var dialog = new PrintDialog())
                    {
                        dialog.UseEXDialog = true;
                        // Attaching the document makes the printer chosen in the dialog apply to
                        // this print job.
                        dialog.Document = doc;
                        dialog.AllowSomePages = false;
                        dialog.AllowSelection = false;
                        dialog.ShowHelp = false;

                        var result = dialog.ShowDialog();
                        if (result != DialogResult.OK)
                            return false;
                    }
                }

                doc.Print();
            }

            return true;
        }

        /// <summary>
        /// Rounds half away from zero because PaperSize takes whole hundredths.
        /// </summary>
        private static int PointsToHundredths(double points)
        {
            return (int)Math.Round(points * 100.0 / 72.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Positions keep their fraction; only the paper size needs rounding.
        /// </summary>
        private static float PointsToHundredthsFloat(double points)
        {
            return (float)(points * 100.0 / 72.0);
        }

        /// <summary>
        /// Strips a trailing _number so PayeeName_2 becomes PayeeName; Memo_, _3 and Amount_x are
        /// returned unchanged.
        /// </summary>
        private static string GetDataFieldKey(string templateKey)
        {
            if (string.IsNullOrWhiteSpace(templateKey)) return templateKey;
            var u = templateKey.LastIndexOf('_');
            if (u > 0 && u < templateKey.Length - 1)
            {
                var suffix = templateKey.Substring(u + 1);
                int parsed;
                // NumberStyles.Integer allows a sign, so Memo_-1 also becomes Memo.
                if (int.TryParse(suffix, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    return templateKey.Substring(0, u);
            }
            return templateKey;
        }

        /// <summary>
        /// CENTER and RIGHT are matched case-insensitively after trimming; null or any other text
        /// gives left alignment, and text always hangs from the box top.
        /// </summary>
        private static StringFormat GetAlignment(string alignment)
        {
            var align = (alignment ?? string.Empty).Trim().ToUpperInvariant();
            // The typographic base drops the default padding GDI+ adds around strings.
            var format = new StringFormat(StringFormat.GenericTypographic)
            {
                LineAlignment = StringAlignment.Near
            };

            switch (align)
            {
                case "CENTER":
                    format.Alignment = StringAlignment.Center;
                    break;
                case "RIGHT":
                    format.Alignment = StringAlignment.Far;
                    break;
                default:
                    format.Alignment = StringAlignment.Near;
                    break;
            }

            return format;
        }
    }
}
