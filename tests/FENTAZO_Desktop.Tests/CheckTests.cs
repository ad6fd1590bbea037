/*
 * Two xUnit facts cover check printing. The first lays a template out into a PDF through PDFsharp
 * and reads the page's raw content stream back to find where the text landed. The second
 * round-trips templates through an exported package under each import conflict mode. The first
 * needs a font resolver in place before any drawing, which the nested resolver supplies. The
 * second works on a fresh company database from TestDb, which also points %PUBLIC% at the temp
 * folder the shared templates file is read from.
 */
using System.Text;
using FENTAZO_Desktop.Models;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using Xunit;

namespace FENTAZO_Desktop.Tests
{
    public class CheckTests
    {
        [Fact]
        public void ACheckIsLaidOutIntoAPdf()
        {
            // Assigns only when no resolver is set yet, so a resolver already installed in this
            // process is kept.
            GlobalFontSettings.FontResolver ??= new MachineFonts();
            var template = new CheckTemplate { TemplateId = "bpd", BankName = "Banco Popular", PageWidth = 432, PageHeight = 198 };
            template.Fields["payee_name"] = new FieldCoordinate { X = 40, Y = 120, FontSize = 10 };
            template.Fields["amount_numeric"] = new FieldCoordinate { X = 300, Y = 120, FontSize = 10, MaxWidth = 100, Alignment = "Right" };
            template.Fields["memo"] = new FieldCoordinate { X = 40, Y = 30, FontSize = 10 };
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");

            new CheckPdfGenerator().GenerateCheckPdf(template, new Dictionary<string, string>
            {
                ["payee_name"] = "Papeleria Central", ["amount_numeric"] = CheckFormatHelper.FormatCurrency(1500m)
            }, pdf);

            var page = PdfReader.Open(pdf, PdfDocumentOpenMode.Import).Pages[0];
            // With its filters removed, the first content stream holds the PDF text operators as
            // plain bytes, which the regex below matches.
            string content = Encoding.ASCII.GetString(page.Contents.Elements.GetDictionary(0)!.Stream.UnfilteredValue);
            // Page size is taken from the template in points: 432 by 198 is 6 by 2.75 inches at 72
            // points an inch.
            Assert.Equal((432d, 198d), (page.Width.Point, page.Height.Point));
            // Template Y counts up from the bottom and the text hangs below it; the memo has no value and is left out.
            var payee = System.Text.RegularExpressions.Regex.Match(content, @"40 ([\d.]+) Td\s+\(Papeleria Central\) Tj\s+[\d.]+ 0 Td\s+\(RD\$1,500\.00\) Tj\s+ET");
            Assert.True(payee.Success, content);
            // In PDF a Td moves relative to the last text position, so the amount's "x 0 Td" keeps
            // the payee's baseline. The captured payee y must sit at or under 120 and no more than
            // 20 points below it.
            Assert.InRange(double.Parse(payee.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 100, 120);
            // A half cent rounds up in the words as it does in the figure.
            Assert.Equal(("RD$1,500.13", "MIL QUINIENTOS PESOS CON 13/100"), (CheckFormatHelper.FormatCurrency(1500.125m), CheckFormatHelper.AmountToWordsSpanish(1500.125m)));
        }

        [Fact]
        public void TemplatesExportedAsAPackageComeBackUnderEachConflictResolution()
        {
            // TestDb.Create also sets %PUBLIC%, which the shared templates path further down is
            // built from.
            var manager = new CheckTemplateManager(TestDb.Create());
            var template = new CheckTemplate { TemplateId = "bpd", BankName = "Banco Popular", PageWidth = 432, PageHeight = 198 };
            template.Fields["payee_name"] = new FieldCoordinate { X = 40, Y = 120, FontSize = 10 };
            manager.SaveTemplate(template);
            string package = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            manager.ExportTemplates(package, new List<CheckTemplate> { template });
            // The stored copy now differs from the package, so each import below shows which side
            // wins.
            template.BankName = "Cambiada";
            manager.SaveTemplate(template);

            manager.ImportTemplates(package, ImportConflictResolution.Skip, out int imported, out int skipped);
            Assert.Equal((0, 1, "Cambiada"), (imported, skipped, manager.GetTemplateById("bpd").BankName));
            // Rename keeps the stored bpd and adds the package's copy under a new id, carrying the
            // package's values.
            manager.ImportTemplates(package, ImportConflictResolution.Rename, out imported, out skipped);
            Assert.Equal((1, 0), (imported, skipped));
            var renamed = manager.GetTemplateById("bpd_import_1");
            Assert.Equal(("Banco Popular", 120d), (renamed.BankName, renamed.Fields["payee_name"].Y));
            manager.ImportTemplates(package, ImportConflictResolution.Overwrite, out imported, out skipped);
            Assert.Equal((1, 0, "Banco Popular"), (imported, skipped, manager.GetTemplateById("bpd").BankName));
            // Overwrite replaced bpd in place, so after all three imports only two ids exist.
            Assert.Equal(new[] { "bpd", "bpd_import_1" }, manager.GetAvailableTemplates().Select(t => t.TemplateId).OrderBy(id => id));

            // A shared templates file that cannot be read is not replaced by one holding only the saved template.
            string shared = Path.Combine(Environment.GetEnvironmentVariable("PUBLIC")!, "FENTAZO_Desktop", "Templates", "CheckTemplates.shared.json");
            File.WriteAllText(shared, "{ dañado");
            Assert.ThrowsAny<Exception>(() => manager.SaveTemplate(new CheckTemplate { TemplateId = "otra", BankName = "Otra" }));
            Assert.Equal("{ dañado", File.ReadAllText(shared));
        }

        /// <summary>PDFsharp finds no fonts on Linux by itself: every family is this machine's DejaVu Sans.</summary>
        private sealed class MachineFonts : IFontResolver
        {
            /// <summary>
            /// Bold and italic are ignored, so styled text comes out in the regular face.
            /// </summary>
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new FontResolverInfo("DejaVuSans");
            public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        }
    }
}
