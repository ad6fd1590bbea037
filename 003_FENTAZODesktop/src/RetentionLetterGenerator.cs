/*
 * Produces Word documents through the OpenXML SDK. GenerateFromTemplate copies a template to the
 * output path, overwriting any existing file. It then opens the copy and rewrites placeholder text
 * in the body, every header and every footer before saving. CreateSampleTemplate builds a new
 * document from scratch, grouping placeholders by section and ending with the full list from
 * GetAvailablePlaceholders. Replacement matches text inside single Text elements only, so a
 * placeholder is found only when all of it lies in one run's text. Failures inside either
 * operation are logged to Debug and rethrown wrapped with a prefixed message.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Retention Letter Generator for creating Word documents from templates
    /// </summary>
    public class RetentionLetterGenerator
    {
        // Available placeholders for templates
        private readonly Dictionary<string, string> availablePlaceholders;

        /// <summary>
        /// The placeholder list is built once here and read only by CreateSampleTemplate.
        /// GenerateFromTemplate relies solely on the caller's replacements dictionary.
        /// </summary>
        public RetentionLetterGenerator()
        {
            availablePlaceholders = GetAvailablePlaceholders();
        }

        /// <summary>
        /// Generate document from Word template with placeholders
        /// </summary>
        /// <param name="templatePath">Path to the template document</param>
        /// <param name="replacements">Dictionary of placeholder names and replacement values</param>
        /// <param name="outputPath">Path where to save the generated document</param>
        public void GenerateFromTemplate(string templatePath, Dictionary<string, string> replacements, string outputPath)
        {
            // These argument checks sit outside the try block, so their ArgumentException and
            // ArgumentNullException reach the caller unwrapped.
            if (string.IsNullOrEmpty(templatePath) || !File.Exists(templatePath))
                throw new ArgumentException("Template file not found or path is invalid", nameof(templatePath));
            
            if (replacements == null)
                throw new ArgumentNullException(nameof(replacements));

            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentException("Output path cannot be empty", nameof(outputPath));

            // The template itself is never opened for writing. All edits happen on the copy at
            // outputPath.
            try
            {
                // Copy template to output path
                File.Copy(templatePath, outputPath, true);

                // Open the copied document
                using (WordprocessingDocument doc = WordprocessingDocument.Open(outputPath, true))
                {
                    // Get the main document part
                    MainDocumentPart mainPart = doc.MainDocumentPart;
                    
                    // Thrown inside the try block, so the caller receives it wrapped in the
                    // generic Exception from the catch below.
                    if (mainPart?.Document?.Body == null)
                        throw new InvalidOperationException("Invalid Word document structure");

                    // Replace text in the main document body
                    ReplaceTextInElement(mainPart.Document.Body, replacements);

                    // Replace text in headers
                    foreach (var headerPart in mainPart.HeaderParts)
                    {
                        // A header part whose Header is null is passed through unchanged, because
                        // ReplaceTextInElement returns early on null.
                        ReplaceTextInElement(headerPart.Header, replacements);
                    }

                    // Replace text in footers
                    foreach (var footerPart in mainPart.FooterParts)
                    {
                        ReplaceTextInElement(footerPart.Footer, replacements);
                    }

                    // Save the document
                    mainPart.Document.Save();
                }

                // Debug output appears only in debug builds with a listener attached. It is not a
                // user-facing log.
                System.Diagnostics.Debug.WriteLine($"Retention letter generated successfully: {outputPath}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error generating retention letter: {ex.Message}");
                // The original exception is kept as InnerException, and its message is copied into
                // the new one.
                throw new Exception($"Error generating retention letter: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Create a sample template with placeholders for users to customize
        /// </summary>
        /// <param name="outputPath">Path where to save the sample template</param>
        public void CreateSampleTemplate(string outputPath)
        {
            try
            {
                // The new package is written straight to outputPath, with no template involved.
                using (WordprocessingDocument wordDoc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document))
                {
                    // Add main document part
                    MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
                    // The Document must exist before a Body can be appended to it on the next
                    // line.
                    mainPart.Document = new Document();

                    // Create document structure
                    Body body = mainPart.Document.AppendChild(new Body());

                    // Add title
                    AddParagraph(body, "CARTA DE RETENCIÓN - PLANTILLA DE EJEMPLO", true, true);
                    AddParagraph(body, "Esta plantilla contiene todos los placeholders disponibles", false, false);
                    // An empty string still produces a paragraph containing an empty Text, which
                    // renders as a blank line.
                    AddParagraph(body, "", false, false); // Empty line

                    // Add placeholder sections
                    AddParagraph(body, "INFORMACIÓN DE LA EMPRESA", true, false);
                    // Each placeholder is written inside one string and so inside one Text
                    // element. That lets GenerateFromTemplate find it if this sample is later used
                    // as a template.
                    AddParagraph(body, "Nombre: {{COMPANY_NAME}}", false, false);
                    AddParagraph(body, "RNC: {{COMPANY_RNC}}", false, false);
                    AddParagraph(body, "Dirección: {{COMPANY_ADDRESS}}", false, false);
                    AddParagraph(body, "Teléfono: {{COMPANY_PHONE}}", false, false);
                    AddParagraph(body, "Email: {{COMPANY_EMAIL}}", false, false);
                    AddParagraph(body, "", false, false);

                    AddParagraph(body, "INFORMACIÓN DEL PROVEEDOR", true, false);
                    AddParagraph(body, "Nombre: {{VENDOR_NAME}}", false, false);
                    AddParagraph(body, "RNC/Cédula: {{VENDOR_RNC}}", false, false);
                    AddParagraph(body, "Tipo de ID: {{VENDOR_ID_TYPE}}", false, false);
                    AddParagraph(body, "Número de Referencia: {{REF_NUMBER}}", false, false);
                    AddParagraph(body, "NCF: {{NCF}}", false, false);
                    AddParagraph(body, "", false, false);

                    AddParagraph(body, "FECHAS", true, false);
                    AddParagraph(body, "Fecha del Documento: {{DOCUMENT_DATE}}", false, false);
                    AddParagraph(body, "Fecha de Pago: {{PAYMENT_DATE}}", false, false);
                    AddParagraph(body, "Fecha Actual: {{CURRENT_DATE}}", false, false);
                    AddParagraph(body, "", false, false);

                    AddParagraph(body, "MONTOS", true, false);
                    AddParagraph(body, "Total Facturado: {{TOTAL_INVOICED}}", false, false);
                    AddParagraph(body, "Tipo de Retención ISR: {{ISR_RETENTION_TYPE}}", false, false);
                    AddParagraph(body, "Monto Retención ISR: {{ISR_RETENTION_AMOUNT}}", false, false);
                    AddParagraph(body, "ITBIS Retenido: {{ITBIS_RETAINED}}", false, false);
                    AddParagraph(body, "Total Retenido: {{TOTAL_RETAINED}}", false, false);
                    AddParagraph(body, "Monto Neto Pagado: {{NET_AMOUNT_PAID}}", false, false);
                    AddParagraph(body, "", false, false);

                    AddParagraph(body, "PERÍODO FISCAL", true, false);
                    AddParagraph(body, "Mes: {{PERIOD_MONTH}}", false, false);
                    AddParagraph(body, "Año: {{PERIOD_YEAR}}", false, false);
                    AddParagraph(body, "", false, false);

                    AddParagraph(body, "DESCRIPCIÓN DEL SERVICIO", true, false);
                    AddParagraph(body, "{{SERVICE_DESCRIPTION}}", false, false);
                    AddParagraph(body, "", false, false);

                    AddParagraph(body, "FIRMA AUTORIZADA", true, false);
                    AddParagraph(body, "Nombre: {{AUTHORIZED_NAME}}", false, false);
                    AddParagraph(body, "Cargo: {{AUTHORIZED_TITLE}}", false, false);
                    AddParagraph(body, "", false, false);

                    AddParagraph(body, "PLACEHOLDERS DISPONIBLES", true, false);
                    AddParagraph(body, "Los siguientes placeholders están disponibles para usar en su plantilla:", false, false);
                    AddParagraph(body, "", false, false);
                    
                    // Each entry prints the literal key, for example "• {{NCF}}: NCF". Filling
                    // this sample as a template would therefore replace those keys in the list
                    // too.
                    foreach (var placeholder in availablePlaceholders)
                    {
                        AddParagraph(body, $"• {placeholder.Key}: {placeholder.Value}", false, false);
                    }

                    // Save the document
                    mainPart.Document.Save();
                }

                System.Diagnostics.Debug.WriteLine($"Sample template created successfully: {outputPath}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creating sample template: {ex.Message}");
                throw new Exception($"Error creating sample template: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Get all available placeholders and their descriptions
        /// </summary>
        public Dictionary<string, string> GetAvailablePlaceholders()
        {
            // Returns a new dictionary on every call, so callers can edit it without affecting the
            // field. Its 24 keys include the double braces because they are the exact strings
            // searched for during replacement.
            return new Dictionary<string, string>
            {
                { "{{COMPANY_NAME}}", "Nombre de la empresa" },
                { "{{COMPANY_RNC}}", "RNC de la empresa" },
                { "{{COMPANY_ADDRESS}}", "Dirección de la empresa" },
                { "{{COMPANY_PHONE}}", "Teléfono de la empresa" },
                { "{{COMPANY_EMAIL}}", "Email de la empresa" },
                { "{{AUTHORIZED_NAME}}", "Nombre de la persona autorizada" },
                { "{{AUTHORIZED_TITLE}}", "Cargo de la persona autorizada" },
                { "{{VENDOR_NAME}}", "Nombre del proveedor" },
                { "{{VENDOR_RNC}}", "RNC/Cédula del proveedor" },
                { "{{VENDOR_ID_TYPE}}", "Tipo de ID del proveedor" },
                { "{{REF_NUMBER}}", "Número de referencia" },
                { "{{NCF}}", "NCF" },
                { "{{DOCUMENT_DATE}}", "Fecha del documento" },
                { "{{PAYMENT_DATE}}", "Fecha de pago" },
                { "{{SERVICE_DESCRIPTION}}", "Descripción del servicio/bien" },
                { "{{TOTAL_INVOICED}}", "Total facturado" },
                { "{{ISR_RETENTION_TYPE}}", "Tipo de retención ISR" },
                { "{{ISR_RETENTION_AMOUNT}}", "Monto de retención ISR" },
                { "{{ITBIS_RETAINED}}", "ITBIS retenido" },
                { "{{TOTAL_RETAINED}}", "Total retenido" },
                { "{{NET_AMOUNT_PAID}}", "Monto neto pagado" },
                { "{{PERIOD_MONTH}}", "Mes del período" },
                { "{{PERIOD_YEAR}}", "Año del período" },
                { "{{CURRENT_DATE}}", "Fecha actual" }
            };
        }

        /// <summary>
        /// Replace text placeholders in an OpenXml element and its descendants
        /// </summary>
        private void ReplaceTextInElement(OpenXmlElement element, Dictionary<string, string> replacements)
        {
            // Lets header and footer parts without a root element be skipped silently.
            if (element == null) return;

            // Get all text elements
            var textElements = element.Descendants<Text>().ToList();

            // The Text elements are snapshotted with ToList before any of their text is assigned
            // in the loop.
            foreach (var textElement in textElements)
            {
                if (!string.IsNullOrEmpty(textElement.Text))
                {
                    string originalText = textElement.Text;
                    string newText = originalText;

                    // Replace each placeholder
                    foreach (var replacement in replacements)
                    {
                        // Keys are applied in dictionary enumeration order on the growing string.
                        // A replacement value that itself contains a later key would be replaced
                        // again by that later pass.
                        if (newText.Contains(replacement.Key))
                        {
                            // A null value is treated as empty. For example, "NCF: {{NCF}}" with
                            // {{NCF}} mapped to null becomes "NCF: ".
                            newText = newText.Replace(replacement.Key, replacement.Value ?? "");
                        }
                    }

                    // Update text if changed
                    if (newText != originalText)
                    {
                        // The element is assigned only when some key matched, so elements without
                        // placeholders are left untouched.
                        textElement.Text = newText;
                    }
                }
            }
        }

        /// <summary>
        /// Add a formatted paragraph to the document
        /// </summary>
        private void AddParagraph(Body body, string text, bool bold, bool center)
        {
            // Builds one paragraph holding a single run. The boolean flags decide whether run
            // properties carry Bold and whether the paragraph is centered.
            Paragraph paragraph = new Paragraph();
            Run run = new Run();
            
            // Set formatting
            RunProperties runProps = new RunProperties();
            if (bold)
                runProps.Append(new Bold());
            
            if (center)
            {
                // Paragraph properties are appended before the run because the schema expects pPr
                // as the paragraph's first child.
                ParagraphProperties paraProps = new ParagraphProperties();
                paraProps.Append(new Justification() { Val = JustificationValues.Center });
                paragraph.Append(paraProps);
            }

            // Add text to run
            run.Append(runProps);
            run.Append(new Text(text));
            paragraph.Append(run);

            // Add paragraph to body
            body.Append(paragraph);
        }

        /// <summary>
        /// Format currency value as string
        /// </summary>
        public static string FormatCurrency(decimal amount)
        {
            // N2 uses the current culture's separators and always shows two decimals. Under en-US,
            // 1500.5 becomes "RD$1,500.50".
            return $"RD${amount:N2}";
        }

        /// <summary>
        /// Format date as string
        /// </summary>
        public static string FormatDate(DateTime date)
        {
            // No culture is passed, so "/" is replaced by the current culture's date separator
            // rather than always being a slash.
            return date.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Get Spanish month name from month number (1-12)
        /// </summary>
        public static string GetMonthName(int month)
        {
            // Index 0 is empty so the month number can index the array directly, with 1 mapping to
            // "Enero".
            string[] months = {
                "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
                "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"
            };
            
            // Any month outside 1–12, including 0 and negatives, returns an empty string instead
            // of throwing.
            return month >= 1 && month <= 12 ? months[month] : "";
        }
    }
}
