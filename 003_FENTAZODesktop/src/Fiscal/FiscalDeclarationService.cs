/*
 * Builds draft tax declarations for one company and period, and can save them or export them to
 * Excel or PDF. Generate and Preview share Build, which loads the period's source documents,
 * normalizes them, reads manual adjustments and hands everything to the IR2, IR17 or IT1
 * calculator chosen by form code. Only Generate writes anything: it saves the normalized
 * transactions and the draft, with status "Borrador", through FiscalLedgerStore. The export
 * methods take any finished draft and touch no database.
 */
using OfficeOpenXml;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    public static class FiscalDeclarationService
    {
        /// <summary>
        /// Month is passed by ref into Build, so for IR2 the transactions and draft are saved under
        /// month 0, the same period key Build used.
        /// </summary>
        public static DeclarationDraft Generate(DatabaseManager database, string companyKey, int month, int year, string formCode)
        {
            List<FiscalTransaction> transactions;
            DeclarationDraft draft = Build(database, companyKey, ref month, year, formCode, out transactions);
            FiscalLedgerStore store = new FiscalLedgerStore(database, companyKey);
            store.SaveTransactions(month, year, transactions);
            store.SaveDraft(draft, "Borrador");
            return draft;
        }

        /// <summary>
        /// Runs the same pipeline as Generate but saves nothing; the normalized transactions are
        /// built and then dropped.
        /// </summary>
        public static DeclarationDraft Preview(DatabaseManager database, string companyKey, int month, int year, string formCode)
        {
            List<FiscalTransaction> transactions;
            return Build(database, companyKey, ref month, year, formCode, out transactions);
        }

        private static DeclarationDraft Build(DatabaseManager database, string companyKey, ref int month, int year, string formCode, out List<FiscalTransaction> transactions)
        {
            // Runs before any other read in this method, including the adjustment query and the
            // account-map lookup.
            DatabaseInitializer.CreateFiscalLedgerTables(database);
            // The form code match ignores case, so "ir2" is also annual; setting month to 0
            // changes the adjustment period key and the caller's month.
            bool isAnnual = string.Equals(formCode, "IR2", StringComparison.OrdinalIgnoreCase);
            if (isAnnual) month = 0;
            List<string> missing;
            // The loader fills missing, which goes on to the normalizer and can show up in its
            // errors or warnings.
            List<FiscalSourceDocument> documents = isAnnual ? FiscalPeriodLoader.LoadYear(database, year, out missing) : FiscalPeriodLoader.Load(database, month, year, out missing);
            FiscalNormalizationResult normalized = FiscalNormalizer.Normalize(documents, missing);
            List<FiscalAdjustment> adjustments = LoadAdjustments(database, companyKey, month, year);
            FiscalLedgerStore store = new FiscalLedgerStore(database, companyKey);
            DeclarationDraft draft;
            if (isAnnual)
            {
                // A missing approved report comes back as null and is passed with a matching
                // presence flag, so the calculator can tell a missing report from one that has
                // values.
                A1Report c1 = A1Service.LoadApprovedReport(A1Service.OpenStore(database, "A1"), year);
                A1Report b1 = A1Service.LoadApprovedReport(A1Service.OpenStore(database, "B1"), year);
                A1RunInfo dInfo;
                HAnnexPayload hPayload = HAnnexService.LoadApproved(HAnnexService.OpenStore(database), year, out dInfo);
                // With no approved payload the beneficiary count is 0, and the revision is only
                // set when both the payload and its run info are present.
                int beneficiaryCount = hPayload == null ? 0 : HAnnexService.BeneficiaryCount(hPayload);
                int? h1Revision = hPayload != null && dInfo != null ? dInfo.Revision : (int?)null;
                A1RunInfo iRun;
                A1RunInfo lInfo, mInfo;
                draft = IR2CalculationService.Calculate(year, normalized.Transactions, store.LoadAccountMaps("B1"), adjustments,
                    beneficiaryCount, c1, c1 != null, b1, b1 != null,
                    DAnnexService.LoadApproved(DAnnexService.OpenStore(database), year, out lInfo),
                    LiquidationService.LoadApproved(LiquidationService.OpenStore(database), year, out mInfo),
                    h1Revision,
                    ComplementaryService.LoadApproved(ComplementaryService.OpenStore(database), year, out iRun));
            }
            else if (string.Equals(formCode, "IR17", StringComparison.OrdinalIgnoreCase))
            {
                // Warnings from merging foreign payments are kept apart and added after the
                // calculation, so they come after the calculator's own warnings.
                List<string> formWarnings = new List<string>();
                List<FiscalTransaction> annualTransactions = AddForeignPayments(database, month, year, normalized.Transactions, formWarnings);
                draft = IR17CalculationService.Calculate(year, month, annualTransactions, adjustments);
                draft.Warnings.AddRange(formWarnings);
            }
            else
            {
                // Any other form code, including null or an unknown code, is computed as IT1.
                draft = IT1CalculationService.Calculate(year, month, normalized.Transactions, adjustments);
            }
            // Inserting at index 0 puts normalization errors ahead of the calculator's own
            // blocking errors, while its warnings go after them.
            draft.BlockingErrors.InsertRange(0, normalized.BlockingErrors);
            draft.Warnings.AddRange(normalized.Warnings);
            // The out value is the normalized list, not the IR17 list with foreign payments merged
            // in, so Generate saves transactions without those records.
            transactions = normalized.Transactions;
            return draft;
        }

        /// <summary>
        /// Merges the period's captured Formato 609 records into the
        /// transactions used for the IR-17 calculation.
        /// </summary>
        public static List<FiscalTransaction> AddForeignPayments(DatabaseManager database, int month, int year, IList<FiscalTransaction> transactions, List<string> warnings)
        {
            // Copies into a new list, with null treated as empty, so the merge never adds to the
            // caller's list.
            List<FiscalTransaction> all = (transactions ?? new List<FiscalTransaction>()).ToList();
            // With no database or no Formato609_Registros table, the copy comes back unmerged and
            // no warning is added.
            if (database == null || !database.TableExists("Formato609_Registros"))
            {
                return all;
            }
            List<F609Record> records = new F609Store(database).LoadRecords(month, year);
            return IR17CalculationService.MergeForeignPayments(all, records, warnings);
        }

        /// <summary>
        /// Writes one worksheet per section group, with headers on row 5 and lines from row 6, and
        /// then a Conciliacion sheet. The month is shown with two digits, so an annual draft shows
        /// "00/" before the year.
        /// </summary>
        public static void ExportExcel(DeclarationDraft draft, string path)
        {
            using (ExcelPackage package = new ExcelPackage())
            {
                // Shared by all groups so each sheet gets a distinct name, since two sheets in one
                // workbook cannot share a name.
                HashSet<string> usedNames = new HashSet<string>();
                foreach (FiscalSectionGroup group in FiscalSectionCatalog.Group(draft.Lines))
                {
                    string worksheetName = WorksheetName(group.Tab + " " + group.Title, usedNames);
                    var worksheet = package.Workbook.Worksheets.Add(worksheetName);
                    worksheet.Cells[1, 1].Value = "BORRADOR — no presentado ante DGII";
                    worksheet.Cells[2, 1].Value = group.Tab + " · " + group.Title;
                    worksheet.Cells[3, 1].Value = draft.RuleSetVersion + " " + draft.Month.ToString("00") + "/" + draft.Year;
                    worksheet.Cells[5, 1].Value = "Casilla"; worksheet.Cells[5, 2].Value = "Nombre"; worksheet.Cells[5, 3].Value = "Fórmula"; worksheet.Cells[5, 4].Value = "Automático"; worksheet.Cells[5, 5].Value = "Ajuste"; worksheet.Cells[5, 6].Value = "Total"; worksheet.Cells[5, 7].Value = "Estado"; worksheet.Cells[5, 8].Value = "TxnID"; worksheet.Cells[5, 9].Value = "Monto imponible";
                    int row = 6;
                    foreach (DeclarationLine line in group.Lines)
                    {
                        worksheet.Cells[row, 1].Value = line.BoxCode; worksheet.Cells[row, 2].Value = line.Name; worksheet.Cells[row, 3].Value = line.Formula; worksheet.Cells[row, 4].Value = line.AutomaticAmount; worksheet.Cells[row, 5].Value = line.AdjustmentAmount; worksheet.Cells[row, 6].Value = line.Total; worksheet.Cells[row, 7].Value = line.LineStatus; worksheet.Cells[row, 8].Value = line.SourceTxnIds; worksheet.Cells[row, 9].Value = line.TaxableBase;
                        row++;
                    }
                }
                var reconciliation = package.Workbook.Worksheets.Add("Conciliacion");
                reconciliation.Cells[1, 1].Value = "BORRADOR — no presentado ante DGII";
                int rowReconciliation = 3;
                // Messages start on row 3 with errors first. Warnings are de-duplicated with
                // Distinct, but errors are written as they are.
                foreach (string error in draft.BlockingErrors) reconciliation.Cells[rowReconciliation++, 1].Value = "ERROR: " + error;
                foreach (string warning in draft.Warnings.Distinct()) reconciliation.Cells[rowReconciliation++, 1].Value = "AVISO: " + warning;
                package.SaveAs(new System.IO.FileInfo(path));
            }
        }

        /// <summary>
        /// Lays lines out top to bottom, 16 points apart, starting at 40 points and leaving the
        /// same margin at the bottom.
        /// </summary>
        public static void ExportPdf(DeclarationDraft draft, string path)
        {
            PdfDocument document = new PdfDocument();
            document.Info.Title = "Borrador " + draft.FormCode;
            PdfPage page = document.AddPage();
            XGraphics graphics = XGraphics.FromPdfPage(page);
            XFont normal = new XFont("Arial", 10);
            XFont title = new XFont("Arial", 14, XFontStyleEx.Bold);
            double y = 40;
            graphics.DrawString("BORRADOR — no presentado ante DGII", title, XBrushes.DarkRed, 40, y);
            y += 24;
            graphics.DrawString(draft.FormCode + " " + draft.RuleSetVersion + " " + draft.Month.ToString("00") + "/" + draft.Year, normal, XBrushes.Black, 40, y);
            y += 22;
            foreach (DeclarationLine line in draft.Lines)
            {
                // When the next line would pass the bottom margin, the old graphics object is
                // disposed and a new one is opened on a fresh page, and y goes back to the top
                // margin.
                if (y > page.Height - 40) { page = document.AddPage(); graphics.Dispose(); graphics = XGraphics.FromPdfPage(page); y = 40; }
                graphics.DrawString(line.FormCode + " " + line.BoxCode + "  " + line.Name + "  " + line.Total.ToString("N2"), normal, XBrushes.Black, 40, y);
                y += 16;
            }
            graphics.Dispose();
            document.Save(path);
        }

        /// <summary>
        /// Keeps only letters, digits, spaces and hyphens, trims the result and cuts it to 31
        /// characters, Excel's limit for sheet names. Empty input becomes "Seccion". On a clash a
        /// numbered suffix is added and the base is shortened to fit; for example, a second
        /// 31-character name becomes its first 29 characters plus " 2".
        /// </summary>
        private static string WorksheetName(string value, HashSet<string> usedNames)
        {
            string clean = new string((value ?? "Seccion").Where(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-').ToArray()).Trim();
            if (clean.Length > 31) clean = clean.Substring(0, 31);
            if (clean.Length == 0) clean = "Seccion";
            string name = clean;
            int suffix = 2;
            // HashSet.Add returns false for a name already used, so the loop tries " 2", " 3" and
            // so on until a name is free.
            while (!usedNames.Add(name))
            {
                string marker = " " + (suffix++);
                name = clean.Substring(0, Math.Min(clean.Length, 31 - marker.Length)) + marker;
            }
            return name;
        }

        private static List<FiscalAdjustment> LoadAdjustments(DatabaseManager database, string companyKey, int month, int year)
        {
            System.Data.DataTable table = database.ExecuteQuery(@"
                SELECT FormCode, BoxCode, Amount, Reason
                FROM FiscalAdjustments
                WHERE CompanyKey = @0 AND PeriodoMes = @1 AND PeriodoAno = @2", companyKey ?? string.Empty, month, year);
            List<FiscalAdjustment> result = new List<FiscalAdjustment>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                result.Add(new FiscalAdjustment { FormCode = Convert.ToString(row["FormCode"]), BoxCode = Convert.ToString(row["BoxCode"]), Amount = Convert.ToDecimal(row["Amount"]), Reason = Convert.ToString(row["Reason"]) });
            }
            return result;
        }
    }
}
