/*
 * Turns an IT1SummaryResponse into either a comma-separated text report or a styled HTML page, and
 * checks a summary's period and content. Both public export methods create the target folder if it
 * is missing, hand the writing to a private builder, and rewrap any failure in a new Exception
 * whose message starts with a format-specific prefix, keeping the cause as InnerException. Both
 * formats walk the same six line lists in the same order, Header and then Collection1 to
 * Collection5. Name text is escaped for the format (quoted for CSV, entity-encoded for HTML),
 * while numbers and dates are formatted directly. ValidateIT1SummaryData only collects messages
 * and neither export calls it, so a caller that wants to reject bad data must run it before
 * exporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Diagnostics;
using Microsoft.Win32;

namespace FENTAZO_Desktop
{
    public static class ExportHelperIT1
    {
        /// <summary>
        /// Writes CSV, not a workbook. The output lands at filePath with its extension replaced by
        /// .csv, so "reportes/it1.xlsx" produces "reportes/it1.csv". Any exception, including the
        /// NullReferenceException from a null it1Summary, is logged and rethrown wrapped. Callers
        /// therefore catch a plain Exception whose message begins "Error exportando IT-1 a Excel:
        /// ".
        /// </summary>
        public static void ExportIT1ToExcel(IT1SummaryResponse it1Summary, string filePath)
        {
            try
            {
                Debug.WriteLine("=== EXPORTANDO IT-1 a Excel ===");
                Debug.WriteLine($"Archivo: {filePath}");

                // Ensure directory exists
                string directory = Path.GetDirectoryName(filePath);
                // Creating the folder first lets the StreamWriter open a file in a directory that
                // does not exist yet; CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Create Excel-compatible file in CSV format
                CreateExcelFile(it1Summary, filePath);
                
                Debug.WriteLine("✓ Exportación completada exitosamente");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"✗ Error exportando a Excel: {ex.Message}");
                throw new Exception("Error exportando IT-1 a Excel: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Passes straight through to CreateCSVExport, so the spreadsheet export and the CSV writer
        /// share one code path.
        /// </summary>
        private static void CreateExcelFile(IT1SummaryResponse it1Summary, string filePath)
        {
            // Create CSV format that Excel can open
            CreateCSVExport(it1Summary, filePath);
        }

        private static void CreateCSVExport(IT1SummaryResponse it1Summary, string filePath)
        {
            // Change extension to CSV for better Excel compatibility
            string csvPath = Path.ChangeExtension(filePath, ".csv");
            
            // The StreamWriter overwrites any existing file at csvPath. The using block disposes
            // it, which flushes what has been written even if a later line throws.
            using (StreamWriter writer = new StreamWriter(csvPath))
            {
                // Header information
                writer.WriteLine($"IT-1 Reporte Fiscal Consolidado - Período: {it1Summary.Month:D2}/{it1Summary.Year}");
                // The title line above and this line are not invariant-formatted, so the "/" in
                // dd/MM/yyyy becomes the current culture's date separator. Month:D2 pads the month
                // to two digits, e.g. Month 3 prints as "03".
                writer.WriteLine($"Fecha de Generación: {it1Summary.GeneratedAt:dd/MM/yyyy HH:mm}");
                writer.WriteLine(); // Empty line

                // Section 1: NCF Types (Header collection)
                writer.WriteLine("=== HOJA 1: OPERACIONES 607 POR TIPO DE NCF ===");
                // Each section is a title line, a column header row, one row per item and a blank
                // separator line. A section with no items still prints its title and header.
                writer.WriteLine("Tipo de Comprobante,Cantidad,Monto Total");
                foreach (var item in it1Summary.Header)
                {
                    // F2 gives two decimals with no grouping, e.g. 1234.5 gives "1234.50". The
                    // decimal mark is always a period (invariant culture). A null Count or Value
                    // leaves its field empty.
                    writer.WriteLine(FormattableString.Invariant($"{EscapeCSV(item.Name)},{item.Count},{item.Value:F2}"));
                }
                writer.WriteLine(); // Empty line

                // Section 2: Payment Methods (Collection1)
                writer.WriteLine("=== HOJA 2: OPERACIONES 607 POR TIPO DE PAGO ===");
                writer.WriteLine("Método de Pago,Monto");
                foreach (var item in it1Summary.Collection1)
                {
                    // The payment, income and tax sections write only Name and Value, leaving
                    // Count out even when it is set.
                    writer.WriteLine(FormattableString.Invariant($"{EscapeCSV(item.Name)},{item.Value:F2}"));
                }
                writer.WriteLine(); // Empty line

                // Section 3: Income Types (Collection2)
                writer.WriteLine("=== HOJA 3: OPERACIONES 607 POR TIPO DE INGRESO ===");
                writer.WriteLine("Tipo de Ingreso,Monto");
                foreach (var item in it1Summary.Collection2)
                {
                    writer.WriteLine(FormattableString.Invariant($"{EscapeCSV(item.Name)},{item.Value:F2}"));
                }
                writer.WriteLine(); // Empty line

                // Section 4: Taxes & Tips (Collection3)
                writer.WriteLine("=== HOJA 4: IMPUESTOS Y PROPINAS ===");
                writer.WriteLine("Concepto,Monto");
                foreach (var item in it1Summary.Collection3)
                {
                    writer.WriteLine(FormattableString.Invariant($"{EscapeCSV(item.Name)},{item.Value:F2}"));
                }
                writer.WriteLine(); // Empty line

                // Section 5: Expenses 606 (Collection4)
                writer.WriteLine("=== HOJA 5: GASTOS DEL 606 ===");
                writer.WriteLine("Concepto,Cantidad,Monto,Grupo");
                foreach (var item in it1Summary.Collection4)
                {
                    // Group is an int and is written as is, so a line whose group was never set
                    // shows 0. A null Count leaves an empty field between two commas.
                    writer.WriteLine(FormattableString.Invariant($"{EscapeCSV(item.Name)},{item.Count},{item.Value:F2},{item.Group}"));
                }
                writer.WriteLine(); // Empty line

                // Section 6: Final Determination (Collection5)
                writer.WriteLine("=== HOJA 6: DETERMINACIÓN FINAL ===");
                writer.WriteLine("Concepto,Monto,Grupo");
                foreach (var item in it1Summary.Collection5)
                {
                    writer.WriteLine(FormattableString.Invariant($"{EscapeCSV(item.Name)},{item.Value:F2},{item.Group}"));
                }
                writer.WriteLine(); // Empty line

                // Summary
                writer.WriteLine("=== RESUMEN GENERAL ===");
                // The summary rows reuse a label,value layout. Count is taken from the response
                // itself, not summed from the sections.
                writer.WriteLine($"Total de Registros,{it1Summary.Count}");
                writer.WriteLine($"Período,{it1Summary.Month:D2}/{it1Summary.Year}");
                writer.WriteLine($"Fecha de Generación,{it1Summary.GeneratedAt:dd/MM/yyyy HH:mm}");
            }

            // Logs csvPath rather than filePath because that is where the file was actually
            // written.
            Debug.WriteLine($"Archivo CSV creado: {csvPath}");
        }

        /// <summary>
        /// Follows the same flow as ExportIT1ToExcel, but writes to filePath exactly as given, with
        /// no extension change. Failures are wrapped with the prefix "Error exportando IT-1 a HTML:
        /// ".
        /// </summary>
        public static void ExportIT1ToHTML(IT1SummaryResponse it1Summary, string filePath)
        {
            try
            {
                Debug.WriteLine("=== EXPORTANDO IT-1 a HTML ===");
                Debug.WriteLine($"Archivo: {filePath}");

                // Ensure directory exists
                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                CreateHTMLFile(it1Summary, filePath);
                
                Debug.WriteLine("✓ Exportación HTML completada exitosamente");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"✗ Error exportando a HTML: {ex.Message}");
                throw new Exception("Error exportando IT-1 a HTML: " + ex.Message, ex);
            }
        }

        private static void CreateHTMLFile(IT1SummaryResponse it1Summary, string filePath)
        {
            // This is a verbatim interpolated string: CSS braces are doubled so they come out as
            // single literal braces, and each hole inserts a value or a generated block of rows.
            // Month, Year, Count and the dates go in unescaped as numbers and dates; only Name
            // text passes through EscapeHTML. The footer time is DateTime.Now at writing, so it
            // can differ from GeneratedAt shown in the subtitle.
            string htmlContent = $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <title>IT-1 Reporte Fiscal Consolidado - {it1Summary.Month:D2}/{it1Summary.Year}</title>
    <style>
        body {{ font-family: Arial, sans-serif; margin: 20px; background-color: #f5f5f5; }}
        .container {{ max-width: 1200px; margin: 0 auto; background: white; padding: 20px; border-radius: 8px; box-shadow: 0 2px 10px rgba(0,0,0,0.1); }}
        h1 {{ color: #2E7D32; text-align: center; border-bottom: 3px solid #4CAF50; padding-bottom: 10px; }}
        h2 {{ color: #2E7D32; border-bottom: 2px solid #A4E9C1; padding-bottom: 5px; margin-top: 30px; }}
        table {{ width: 100%; border-collapse: collapse; margin-bottom: 20px; }}
        th, td {{ border: 1px solid #ddd; padding: 8px; text-align: left; }}
        th {{ background-color: #2E7D32; color: white; font-weight: bold; }}
        tr:nth-child(even) {{ background-color: #f9f9f9; }}
        .total {{ font-weight: bold; background-color: #E8F5E8; }}
        .section {{ margin-bottom: 30px; }}
        .footer {{ text-align: center; margin-top: 40px; color: #666; font-style: italic; }}
        .currency {{ text-align: right; }}
    </style>
</head>
<body>
    <div class='container'>
        <h1>📊 IT-1 Reporte Fiscal Consolidado</h1>
        <p style='text-align: center; font-size: 18px; color: #666;'>
            Período: {it1Summary.Month:D2}/{it1Summary.Year} | 
            Generado: {it1Summary.GeneratedAt:dd/MM/yyyy HH:mm} | 
            Total Registros: {it1Summary.Count}
        </p>
        
        <!-- Sección 1: NCF Types -->
        <div class='section'>
            <h2>📋 Operaciones Reportadas en el 607 por Tipo de NCF</h2>
            <table>
                <tr><th>Tipo de Comprobante</th><th>Cantidad</th><th>Monto Total</th></tr>
                {GenerateTableRows(it1Summary.Header)}
            </table>
        </div>
        
        <!-- Sección 2: Payment Methods -->
        <div class='section'>
            <h2>💳 Operaciones por Tipo de Venta</h2>
            <table>
                <tr><th>Método de Pago</th><th>Monto</th></tr>
                {GenerateTableRows(it1Summary.Collection1)}
            </table>
        </div>
        
        <!-- Sección 3: Income Types -->
        <div class='section'>
            <h2>💰 Operaciones por Tipo de Ingreso</h2>
            <table>
                <tr><th>Tipo de Ingreso</th><th>Monto</th></tr>
                {GenerateTableRows(it1Summary.Collection2)}
            </table>
        </div>
        
        <!-- Sección 4: Taxes & Tips -->
        <div class='section'>
            <h2>🧾 Impuestos y Propinas</h2>
            <table>
                <tr><th>Concepto</th><th>Monto</th></tr>
                {GenerateTableRows(it1Summary.Collection3)}
            </table>
        </div>
        
        <!-- Sección 5: Expenses 606 -->
        <div class='section'>
            <h2>🛒 Resumen de Gastos (Reporte 606)</h2>
            <table>
                <tr><th>Concepto</th><th>Cantidad</th><th>Monto</th><th>Grupo</th></tr>
                {GenerateTableRowsWithGroup(it1Summary.Collection4)}
            </table>
        </div>
        
        <!-- Sección 6: Final Determination -->
        <div class='section'>
            <h2>⚖️ Determinación Final</h2>
            <table>
                <tr><th>Concepto</th><th>Monto</th><th>Grupo</th></tr>
                {GenerateTableRowsWithGroup(it1Summary.Collection5)}
            </table>
        </div>
        
        <div class='footer'>
            <p>Generado por FentaZo Desktop - Módulo IT-1</p>
            <p>Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}</p>
        </div>
    </div>
</body>
</html>";

            // WriteAllText creates or overwrites the file and writes UTF-8 without a byte-order
            // mark, which matches the charset declared in the meta tag.
            File.WriteAllText(filePath, htmlContent);
        }

        /// <summary>
        /// Builds one tr element per item with Name, Count and Value cells and joins them with
        /// newlines. An empty list yields an empty string, leaving only the header row in the
        /// table.
        /// </summary>
        private static string GenerateTableRows(List<IT1SummaryLine> items)
        {
            var rows = new List<string>();
            foreach (var item in items)
            {
                // A null Count gives an empty cell instead of 0.
                string countText = item.Count.HasValue ? item.Count.Value.ToString() : "";
                // Format "C" uses the current culture's currency symbol and grouping, so 1234.5
                // reads "$1,234.50" under en-US. Only a null Value gets the fixed text "RD$ 0.00",
                // whatever the culture.
                string valueText = item.Value.HasValue ? item.Value.Value.ToString("C") : "RD$ 0.00";
                rows.Add($"<tr><td>{EscapeHTML(item.Name)}</td><td>{countText}</td><td class='currency'>{valueText}</td></tr>");
            }
            return string.Join("\n", rows);
        }

        /// <summary>
        /// Works like GenerateTableRows plus a fourth Group cell. Group is a non-nullable int, so
        /// it always prints, showing 0 when unset.
        /// </summary>
        private static string GenerateTableRowsWithGroup(List<IT1SummaryLine> items)
        {
            var rows = new List<string>();
            foreach (var item in items)
            {
                string countText = item.Count.HasValue ? item.Count.Value.ToString() : "";
                string valueText = item.Value.HasValue ? item.Value.Value.ToString("C") : "RD$ 0.00";
                string groupText = item.Group.ToString();
                rows.Add($"<tr><td>{EscapeHTML(item.Name)}</td><td>{countText}</td><td class='currency'>{valueText}</td><td>{groupText}</td></tr>");
            }
            return string.Join("\n", rows);
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, double quote, CR or LF, and doubles any
        /// inner quotes: a,b becomes "a,b" and say "hi" becomes "say ""hi""". Null or empty text
        /// gives an empty field. Other text passes through unchanged, including leading spaces.
        /// </summary>
        private static string EscapeCSV(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            // If the value contains comma, quote, or newline, wrap it in quotes and escape internal quotes
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Null or empty input returns an empty string. Besides angle brackets, double quotes and
        /// apostrophes are also encoded, so the text can sit inside a quoted attribute value
        /// without ending it.
        /// </summary>
        private static string EscapeHTML(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            // "&" must be replaced first, otherwise the entities added by the later replacements
            // would be escaped again, e.g. "<" would end up as "&amp;lt;".
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Returns a list of messages that is empty when every check passes. A null summary stops
        /// at once with a single message; otherwise every check runs, so all problems are reported
        /// together. The bounds are inclusive: Month 1 to 12 and Year 2020 to 2030, so Year 2031
        /// fails.
        /// </summary>
        public static List<string> ValidateIT1SummaryData(IT1SummaryResponse it1Summary)
        {
            var errors = new List<string>();

            try
            {
                if (it1Summary == null)
                {
                    errors.Add("Los datos del IT-1 Summary son nulos");
                    return errors;
                }

                if (it1Summary.Month < 1 || it1Summary.Month > 12)
                {
                    errors.Add("El mes del período debe estar entre 1 y 12");
                }

                if (it1Summary.Year < 2020 || it1Summary.Year > 2030)
                {
                    errors.Add("El año del período debe estar entre 2020 y 2030");
                }

                // Only Header must have lines; empty Collection1 to Collection5 pass. If Header
                // was set to null, Any throws ArgumentNullException, which the catch below turns
                // into one more message.
                if (!it1Summary.Header.Any())
                {
                    errors.Add("No hay datos del Formato 607 disponibles");
                }

                if (it1Summary.Count < 0)
                {
                    errors.Add("El total de registros no puede ser negativo");
                }

                Debug.WriteLine($"Validación completada: {errors.Count} errores encontrados");
            }
            catch (Exception ex)
            {
                // The catch keeps validation from throwing. Messages added before the exception
                // stay in the list alongside the exception's own message.
                errors.Add($"Error durante la validación: {ex.Message}");
                Debug.WriteLine($"Error validando datos: {ex.Message}");
            }

            return errors;
        }
    }
}
