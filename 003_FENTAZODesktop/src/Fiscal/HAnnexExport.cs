/*
 * Builds an XLSX workbook with three sheets from one H annex payload: "Anexo H-1" (company block,
 * contact data, sections B and C), "Anexo H-2" (company block, sections D, E and F, and the
 * no-change declaration), and "Validación" (the report's findings). Writing on each sheet runs top
 * to bottom through a running row number. WriteCompany, WriteContact and WriteTable each take the
 * row to start on and return the row where the next block starts. WriteTable fills its section
 * through a per-section WriteRow callback, and Rows picks that section's entries out of the
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using OfficeOpenXml;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Exportación a XLSX de los anexos H y de su validación.
    /// </summary>
    public static class HAnnexExport
    {
        /// <summary>
        /// A null payload, or one missing Data or Report, still produces a workbook. Empty data and
        /// an empty report are used, the year prints as 0, and RNC and name are blank.
        /// </summary>
        public static void ExportExcel(HAnnexPayload payload, A1RunInfo run, string path)
        {

            var data = payload == null || payload.Data == null ? new HAnnexData() : payload.Data;
            var report = payload == null || payload.Report == null ? new HAnnexReport() : payload.Report;
            int year = payload == null ? 0 : payload.FiscalYear;
            string rnc = payload == null ? string.Empty : payload.CompanyRnc;
            string name = payload == null ? string.Empty : payload.CompanyName;

            using (var package = new ExcelPackage())
            {
                // Every sheet starts its own content at row 5, under whatever DAnnexExport.Header
                // puts at the top.
                var h1 = package.Workbook.Worksheets.Add("Anexo H-1");
                DAnnexExport.Header(h1, "Anexo H-1 — IR-2 " + year.ToString(CultureInfo.InvariantCulture), run);
                // WriteCompany fills rows 5 to 7 and returns 9, so one blank row separates it from
                // the note written next.
                int row = WriteCompany(h1, 5, rnc, name, year);

                h1.Cells[row, 1].Value = "En caso de no tener cambios en los datos registrados " +
                    "de la Sociedad, complete el cuadro \"Actualización de Datos sin Cambios\" " +
                    "que se encuentra en el Anexo H-2.";
                // Skips the note row plus one blank row.
                row += 2;

                row = WriteContact(h1, row, data);
                // The shareholder table is written into section B's columns in the order
                // WriteShareholder expects. Changing these headers without changing the writer
                // misaligns them.
                row = WriteTable(h1, row, "B. Participación de los accionistas de la sociedad o entidad",
                                 new[] { "Identificación", "Nombre", "Domicilio", "Participación %", "Cargo" },
                                 Rows(data, "B"), WriteShareholder);

                // La plantilla titula la columna «PARTICIPACIÓN ACCIONARIA $»; aquí se exporta en %.
                h1.Cells[row, 1].Value = "La plantilla dice «PARTICIPACIÓN ACCIONARIA $». Aquí es un " +
                                          "porcentaje.";
                row += 2;
                // The return value is not used because nothing else is written below section C on
                // this sheet.
                WriteTable(h1, row, "C. Beneficiario(s) final(es) por control accionario",
                           new[] { "Identificación", "Nombre", "Nacionalidad", "Domicilio",
                                   "Teléfono", "Participación %" },
                           Rows(data, "C"), WritePerson);
                // Fits every used column to its content, bounded to widths between 12 and 42.
                h1.Cells.AutoFitColumns(12, 42);

                var h2 = package.Workbook.Worksheets.Add("Anexo H-2");
                DAnnexExport.Header(h2, "Anexo H-2 — IR-2 " + year.ToString(CultureInfo.InvariantCulture), run);
                // H-2 restarts at row 5 with its own company block, so the sheet reads on its own.
                row = WriteCompany(h2, 5, rnc, name, year);
                row = WriteTable(h2, row, "D. Beneficiario(s) final(es) por control efectivo",
                                 new[] { "Identificación", "Nombre", "Nacionalidad", "Domicilio",
                                         "Teléfono", "Participación %" },
                                 Rows(data, "D"), WritePerson);
                row = WriteTable(h2, row, "E. Actividad económica",
                                 new[] { "Nombre de la actividad", "Descripción" },
                                 Rows(data, "E"), WriteActivity);
                row = WriteTable(h2, row, "F. Sucursales",
                                 new[] { "Nombre comercial", "Correo electrónico", "Teléfono",
                                         "Calle", "Número", "Edificio/apartamento/local",
                                         "Sector", "Municipio", "Provincia" },
                                 Rows(data, "F"), WriteBranch);

                // The "no changes" declaration comes after section F. Its number goes in column B
                // of the next row, and its date goes in column B of the row after that.
                h2.Cells[row, 1].Value =
                    "Para el caso de sociedades que no hayan sufrido ninguno de los cambios de " +
                    "este anexo dentro del plazo de un año, desde su última declaración, favor " +
                    "indique:";
                row++;
                h2.Cells[row, 1].Value = "Se reitera información de la Declaración Jurada No:";
                h2.Cells[row, 2].Value = data.NoChangeNumber;
                row++;
                h2.Cells[row, 1].Value = "Fecha";
                // A missing date leaves the cell empty. Otherwise the date is written as text in
                // yyyy-MM-dd form under the invariant culture, so the output does not depend on
                // the machine's regional settings.
                h2.Cells[row, 2].Value = data.NoChangeDate == null
                    ? string.Empty
                    : data.NoChangeDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                h2.Cells.AutoFitColumns(12, 42);

                var validation = package.Workbook.Worksheets.Add("Validación");
                DAnnexExport.Header(validation, "Validación de los anexos H — IR-2 " +
                                    year.ToString(CultureInfo.InvariantCulture), run);
                int line = 5;
                validation.Cells[line, 1].Value = "Tipo";
                validation.Cells[line, 2].Value = "Código";
                validation.Cells[line, 3].Value = "Sección";
                validation.Cells[line, 4].Value = "Detalle";
                validation.Cells[line, 1, line, 4].Style.Font.Bold = true;
                line++;
                // Findings are listed by severity, then by section code. That keeps findings of
                // the same kind together no matter what order the validator produced them in.
                foreach (var issue in report.Issues.OrderBy(i => i.Severity).ThenBy(i => i.BoxCode))
                {
                    validation.Cells[line, 1].Value = issue.SeverityText;
                    validation.Cells[line, 2].Value = issue.Code;
                    validation.Cells[line, 3].Value = issue.BoxCode;
                    validation.Cells[line, 4].Value = issue.Message;
                    line++;
                }
                // With no findings, the row right under the header (row 6) gets a single "Sin
                // hallazgos." marker.
                if (report.Issues.Count == 0)
                    validation.Cells[line, 1].Value = "Sin hallazgos.";
                // Column widths are fixed here rather than auto-fitted, so long messages wrap
                // within a wide Detalle column.
                validation.Column(1).Width = 16;
                validation.Column(2).Width = 32;
                validation.Column(3).Width = 12;
                validation.Column(4).Width = 88;

                package.SaveAs(new FileInfo(path));
            }
        }

        /// <summary>
        /// Writes three label/value rows and returns the row after one blank line. Starting at 5,
        /// it writes rows 5, 6 and 7 and returns 9.
        /// </summary>
        private static int WriteCompany(ExcelWorksheet sheet, int row, string rnc,
                                        string name, int year)
        {
            sheet.Cells[row, 1].Value = "RNC";
            sheet.Cells[row, 2].Value = rnc;
            row++;
            sheet.Cells[row, 1].Value = "Razón social";
            sheet.Cells[row, 2].Value = name;
            row++;
            sheet.Cells[row, 1].Value = "Año fiscal";
            sheet.Cells[row, 2].Value = year;
            return row + 2;
        }

        /// <summary>
        /// Writes the section A title, then ten label/value rows, in the order of the pairs array.
        /// Starting at row r, the pairs fill r+1 to r+10 and the method returns r+12, leaving one
        /// blank row.
        /// </summary>
        private static int WriteContact(ExcelWorksheet sheet, int row, HAnnexData data)
        {
            sheet.Cells[row, 1].Value = "A. Datos de contacto de la sociedad o entidad";
            sheet.Cells[row, 1].Style.Font.Bold = true;
            row++;
            var pairs = new[]
            {
                new[] { "Teléfono 1", data.Phone1 },
                new[] { "Teléfono 2", data.Phone2 },
                new[] { "Correo electrónico", data.Email },
                new[] { "Calle", data.Street },
                new[] { "Número", data.StreetNumber },
                new[] { "Edificio/apartamento/local", data.Building },
                new[] { "Sector", data.Sector },
                new[] { "Municipio", data.Municipality },
                new[] { "Provincia", data.Province },
                new[] { "Referencia", data.Reference }
            };
            foreach (var pair in pairs)
            {
                sheet.Cells[row, 1].Value = pair[0];
                sheet.Cells[row, 2].Value = pair[1];
                row++;
            }
            return row + 1;
        }

        /// <summary>
        /// Callback that fills one table row for one entry. Each implementation owns the column
        /// layout matching its headers array.
        /// </summary>
        private delegate void WriteRow(ExcelWorksheet sheet, int row, HAnnexEntry entry);

        /// <summary>
        /// Writes the title, then a bold header row, then one row per entry, and returns the row
        /// after one blank line. Starting at r with n entries, data rows are r+2 to r+n+1 and the
        /// result is r+n+3. With no entries, the title and headers still appear, followed by one
        /// blank row.
        /// </summary>
        private static int WriteTable(ExcelWorksheet sheet, int row, string title,
                                      string[] headers, HAnnexEntry[] entries, WriteRow write)
        {
            sheet.Cells[row, 1].Value = title;
            sheet.Cells[row, 1].Style.Font.Bold = true;
            row++;
            for (int i = 0; i < headers.Length; i++)
            {
                sheet.Cells[row, i + 1].Value = headers[i];
                sheet.Cells[row, i + 1].Style.Font.Bold = true;
            }
            row++;
            foreach (var entry in entries)
            {
                write(sheet, row, entry);
                row++;
            }
            return row + 1;
        }

        /// <summary>
        /// Fills columns A to E for a section B shareholder. Participation goes in column D with
        /// two decimals.
        /// </summary>
        private static void WriteShareholder(ExcelWorksheet sheet, int row, HAnnexEntry entry)
        {
            sheet.Cells[row, 1].Value = Identification(entry);
            sheet.Cells[row, 2].Value = entry.Name;
            sheet.Cells[row, 3].Value = entry.Address;
            sheet.Cells[row, 4].Value = Percent(entry);
            // The format is applied even when the value is null, so a later typed value in that
            // cell still shows two decimals.
            sheet.Cells[row, 4].Style.Numberformat.Format = "0.00";
            sheet.Cells[row, 5].Value = entry.BoardPosition;
        }

        /// <summary>
        /// Shared by sections C and D, which use the same six-column layout. Participation goes in
        /// column F.
        /// </summary>
        private static void WritePerson(ExcelWorksheet sheet, int row, HAnnexEntry entry)
        {
            sheet.Cells[row, 1].Value = Identification(entry);
            sheet.Cells[row, 2].Value = entry.Name;
            sheet.Cells[row, 3].Value = entry.Nationality;
            sheet.Cells[row, 4].Value = entry.Address;
            sheet.Cells[row, 5].Value = entry.Phone;
            sheet.Cells[row, 6].Value = Percent(entry);
            sheet.Cells[row, 6].Style.Numberformat.Format = "0.00";
        }

        private static void WriteActivity(ExcelWorksheet sheet, int row, HAnnexEntry entry)
        {
            sheet.Cells[row, 1].Value = entry.Name;
            sheet.Cells[row, 2].Value = entry.Description;
        }

        /// <summary>
        /// Writes the nine section F columns, in the same order as the F headers in ExportExcel.
        /// </summary>
        private static void WriteBranch(ExcelWorksheet sheet, int row, HAnnexEntry entry)
        {
            sheet.Cells[row, 1].Value = entry.Name;
            sheet.Cells[row, 2].Value = entry.Email;
            sheet.Cells[row, 3].Value = entry.Phone;
            sheet.Cells[row, 4].Value = entry.Street;
            sheet.Cells[row, 5].Value = entry.StreetNumber;
            sheet.Cells[row, 6].Value = entry.Building;
            sheet.Cells[row, 7].Value = entry.Sector;
            sheet.Cells[row, 8].Value = entry.Municipality;
            sheet.Cells[row, 9].Value = entry.Province;
        }

        /// <summary>
        /// Joins the document type label with the number, separated by a space. A blank label gives
        /// the number alone, which may be null. A blank number gives the label alone. For example,
        /// label "X" and number "123" give "X 123".
        /// </summary>
        private static string Identification(HAnnexEntry entry)
        {
            string label = HAnnexDocumentTypes.Label(entry.DocumentType);
            if (string.IsNullOrWhiteSpace(label)) return entry.DocumentId;
            return string.IsNullOrWhiteSpace(entry.DocumentId) ? label : label + " " + entry.DocumentId;
        }

        /// <summary>
        /// Returns null instead of 0 when participation is missing, so the cell stays empty rather
        /// than claiming 0.00%.
        /// </summary>
        private static object Percent(HAnnexEntry entry)
        {
            return entry.Participation == null ? (object)null : entry.Participation.Value;
        }

        /// <summary>
        /// Section matching ignores case, so entries tagged "b" land in table B. A null Entries
        /// list gives an empty table, and null entries are skipped.
        /// </summary>
        private static HAnnexEntry[] Rows(HAnnexData data, string section)
        {
            return (data.Entries ?? new List<HAnnexEntry>())
                .Where(e => e != null && string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }
}
