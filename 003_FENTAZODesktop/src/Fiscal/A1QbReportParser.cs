/*
 * Builds QBXML requests for QuickBooks Desktop summary reports and turns their responses into
 * per-account debit and credit totals and a net income figure. The trial balance and profit and
 * loss requests share one template. ParseTrialBalance and ParseNetIncome both go through
 * LoadReport, which checks the response status before any column or row is read. Merge then
 * assigns each trial balance row to a chart account: BuildLookup indexes every account under
 * several key spellings, and Resolve tries those keys from most to least exact. Mismatches,
 * unbalanced totals and ambiguous names come back as a list of messages, while malformed reports
 * and amounts throw FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// A-1 anual: respuestas TrialBalance y ProfitAndLossStandard de QuickBooks.
    /// Las solicitudes se arman en QBXML 13.0.
    /// </summary>
    public static class A1QbReportParser
    {
        /// <summary>
        /// Written into the qbxml processing instruction of every request; as a public const, its
        /// value is compiled into any assembly that reads it.
        /// </summary>
        public const string QbXmlVersion = "13.0";

        /// <summary>Balance de comprobación QBD: una fila por cuenta con débito y
        /// crédito del ejercicio. Fechas completas: con un rango vacío QuickBooks
        /// devuelve todas las transacciones, incluidas las de años anteriores, y el
        /// anexo detalla solo las del ejercicio.</summary>
        public static string BuildTrialBalanceRequest(DateTime periodStart, DateTime closingDate)
        {
            return BuildSummaryReport("TrialBalance", periodStart, closingDate, "A1-TB");
        }

        /// <summary>Estado de resultados en base devengado, para validar la utilidad
        /// neta del ejercicio contra el balance.</summary>
        public static string BuildProfitAndLossRequest(DateTime periodStart, DateTime closingDate)
        {
            return BuildSummaryReport("ProfitAndLossStandard", periodStart, closingDate, "A1-PL");
        }

        /// <summary>
        /// Only the report type, dates and request ID vary. The request ID is XML-escaped but the
        /// report type and dates are inserted as they are, so callers must pass a plain report-type
        /// token. Dates go out as invariant yyyy-MM-dd, so the time part is dropped: 2024-12-31
        /// 23:59 is sent as 2024-12-31.
        /// </summary>
        private static string BuildSummaryReport(string type, DateTime from, DateTime to, string requestId)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            sb.Append("<?qbxml version=\"" + QbXmlVersion + "\"?>\n");
            sb.Append("<QBXML>\n");
            // stopOnError makes QuickBooks stop at the first failing request in the message set;
            // this set holds a single request.
            sb.Append("  <QBXMLMsgsRq onError=\"stopOnError\">\n");
            sb.Append("    <GeneralSummaryReportQueryRq requestID=\"" + System.Security.SecurityElement.Escape(requestId) + "\">\n");
            sb.Append("      <GeneralSummaryReportType>" + type + "</GeneralSummaryReportType>\n");
            sb.Append("      <DisplayReport>false</DisplayReport>\n");
            sb.Append("      <ReportPeriod>\n");
            sb.Append("        <FromReportDate>" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "</FromReportDate>\n");
            sb.Append("        <ToReportDate>" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "</ToReportDate>\n");
            sb.Append("      </ReportPeriod>\n");
            // TotalOnly asks for no per-period breakdown, which is why the parsers look for one
            // debit/credit pair or one amount column rather than repeated columns.
            sb.Append("      <SummarizeColumnsBy>TotalOnly</SummarizeColumnsBy>\n");
            sb.Append("      <ReportBasis>Accrual</ReportBasis>\n");
            sb.Append("    </GeneralSummaryReportQueryRq>\n");
            sb.Append("  </QBXMLMsgsRq>\n");
            sb.Append("</QBXML>");
            return sb.ToString();
        }

        /// <summary>
        /// Reads the column descriptions first to find the debit and credit column IDs, then walks
        /// only the direct children of ReportData, summing rows per account name. It throws
        /// FormatException when neither title matching nor the two-column fallback yields both
        /// columns. The message lists every column as id:type:dataType[titles] so that an
        /// unrecognized layout can be diagnosed.
        /// </summary>
        public static A1TrialBalance ParseTrialBalance(string responseXml)
        {
            var report = LoadReport(responseXml);
            var result = new A1TrialBalance { ReportBasis = Text(report, "ReportBasis") };

            // These stay null until a column is recognized; a null left after the loop triggers
            // the fallback or the exception.
            string debitCol = null, creditCol = null;
            var titledColumns = new List<string>();
            var rejected = new List<string>();
            foreach (XmlNode col in report.SelectNodes("ColDesc"))
            {
                var id = Attr(col, "colID");
                var type = Text(col, "ColType");
                var titles = col.SelectNodes("ColTitle").Cast<XmlNode>()
                    .Select(t => Attr(t, "value").Trim()).Where(t => t.Length > 0).ToList();
                // Every column is recorded here, recognized or not; the list is used only in the
                // exception message.
                rejected.Add(id + ":" + type + ":" + Attr(col, "dataType") + "[" + string.Join("|", titles) + "]");

                // Any monetary column counts toward the fallback, including one already picked as
                // debit or credit.
                if (string.Equals(Attr(col, "dataType"), "AMTTYPE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "Amount", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "Debit", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "Credit", StringComparison.OrdinalIgnoreCase))
                    titledColumns.Add(id);

                // A title must equal one of the words exactly, ignoring case, so "Debit Amount"
                // does not match. A column is tested for credit only if it was not classed as
                // debit, and the ?? keeps the first column found for each side.
                if (string.Equals(type, "Debit", StringComparison.OrdinalIgnoreCase)
                    || titles.Any(t => IsTitle(t, "debit", "débito", "debito", "debe", "dr")))
                    debitCol = debitCol ?? id;
                else if (string.Equals(type, "Credit", StringComparison.OrdinalIgnoreCase)
                    || titles.Any(t => IsTitle(t, "credit", "crédito", "credito", "haber", "cr")))
                    creditCol = creditCol ?? id;
                // ColType/dataType varían entre versiones del SDK; si hay exactamente
                // dos columnas monetarias, se toman como débito y crédito.
            }

            // The fallback replaces both IDs, even one already found by type or title, and takes
            // debit then credit in ColDesc order; with one, three or more monetary columns it does
            // not apply.
            if ((debitCol == null || creditCol == null) && titledColumns.Count == 2)
            {
                debitCol = titledColumns[0];
                creditCol = titledColumns[1];
            }
            if (debitCol == null || creditCol == null)
                throw new FormatException("El balance de comprobación de QuickBooks no trae columnas Debit y Credit. Columnas recibidas: " + string.Join("; ", rejected));

            // The case-insensitive key makes "Caja" and "caja" one row, and the order list keeps
            // first appearance so output follows the report.
            var byName = new Dictionary<string, A1TrialBalanceRow>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();

            var dataLists = report.SelectSingleNode("ReportData");
            if (dataLists != null)
            {
                foreach (XmlNode child in dataLists.ChildNodes)
                {
                    // Non-element children such as comments are skipped, as are DataRow elements
                    // without RowData below.
                    if (child.NodeType != XmlNodeType.Element) continue;
                    if (child.Name == "DataRow")
                    {
                        var rowData = child.SelectSingleNode("RowData");
                        if (rowData == null || !string.Equals(Attr(rowData, "rowType"), "account", StringComparison.OrdinalIgnoreCase))
                            continue; // cabecera o grupo: las cuentas reales vienen como hojas con indentación
                        var name = Attr(rowData, "value");
                        A1TrialBalanceRow row;
                        // A name seen twice is summed into one row: debit 100 under "Caja" then 50
                        // under "CAJA" gives one row "Caja" with debit 150.
                        if (!byName.TryGetValue(name, out row))
                        {
                            row = new A1TrialBalanceRow { FullName = name };
                            byName.Add(name, row);
                            order.Add(name);
                        }
                        // A row with no ColData for a column yields null, which Money turns into
                        // 0.
                        row.Debit += Money(ColValue(child, debitCol));
                        row.Credit += Money(ColValue(child, creditCol));
                    }
                    else if (child.Name == "TotalRow")
                    {
                        // If several TotalRow elements are present, the amounts of the last one
                        // remain.
                        result.HasTotalRow = true;
                        result.TotalDebit = Money(ColValue(child, debitCol));
                        result.TotalCredit = Money(ColValue(child, creditCol));
                    }
                }
            }

            result.Rows = order.Select(n => byName[n]).ToList();
            // Without a TotalRow the totals are recomputed from the account rows, so Merge can
            // still check the balance.
            if (!result.HasTotalRow)
            {
                result.TotalDebit = result.Rows.Sum(r => r.Debit);
                result.TotalCredit = result.Rows.Sum(r => r.Credit);
            }
            return result;
        }

        /// <summary>Utilidad (negativa, pérdida) del estado de resultados. Usa la
        /// primera columna monetaria de la última fila total.</summary>
        public static decimal? ParseNetIncome(string responseXml)
        {
            var report = LoadReport(responseXml);
            string colId = null;
            // Takes the first column, in ColDesc order, whose ColType is Amount or whose dataType
            // is AMTTYPE; with no such column the result is null rather than an exception.
            foreach (XmlNode col in report.SelectNodes("ColDesc"))
            {
                var type = Text(col, "ColType");
                if (string.Equals(type, "Amount", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Attr(col, "dataType"), "AMTTYPE", StringComparison.OrdinalIgnoreCase))
                {
                    colId = Attr(col, "colID");
                    break;
                }
            }
            if (colId == null) return null;

            // Only TotalRow elements that are direct children of ReportData are seen.
            var totals = report.SelectNodes("ReportData/TotalRow");
            if (totals == null || totals.Count == 0)
            {
                // Sin total explícito: ejercicio sin movimientos reales en resultados.
                var dataLists = report.SelectSingleNode("ReportData");
                // Rows without a total make the figure unknown, so null is returned; only a
                // missing or empty ReportData counts as zero income.
                if (dataLists != null && dataLists.HasChildNodes) return null;
                return 0m;
            }
            var raw = ColValue(totals[totals.Count - 1], colId);
            // A blank or missing value in that total row gives 0, not null.
            return string.IsNullOrWhiteSpace(raw) ? 0m : Money(raw);
        }

        /// <summary>Casa el balance de QBD con el plan de cuentas. Las que no casan
        /// se devuelven en la lista de problemas; nunca se descartan en silencio.</summary>
        public static List<string> Merge(IList<A1LedgerAccount> chart, A1TrialBalance trialBalance)
        {
            var problems = new List<string>();
            // Null entries and blank names are left out of matching, yet they still count in the
            // final sums, which read chart directly. Matched amounts are added to the Debit and
            // Credit of the chart's own objects, so the chart is changed in place.
            var accounts = chart.Where(a => a != null && !string.IsNullOrWhiteSpace(a.FullName)).ToList();

            // Duplicates are only reported: BuildLookup keeps the first for ancestor lookups, and
            // Resolve skips any key that points to more than one account.
            foreach (var dup in accounts.GroupBy(a => a.FullName, StringComparer.OrdinalIgnoreCase)
                                        .Where(g => g.Count() > 1))
                problems.Add("Hay dos cuentas con el nombre «" + dup.Key + "»: no se puede asociar su saldo a un ListID.");

            var lookup = BuildLookup(accounts);

            // An unmatched row whose amounts are both zero is dropped without a message; any other
            // is reported with its amounts.
            foreach (var row in trialBalance.Rows)
            {
                var match = Resolve(lookup, row.FullName);
                if (match == null)
                {
                    if (row.Debit != 0m || row.Credit != 0m)
                        problems.Add("La cuenta «" + row.FullName + "» del balance de comprobación no se encontró en el plan de cuentas (débito " + row.Debit.ToString("N2") + ", crédito " + row.Credit.ToString("N2") + ").");
                    continue;
                }
                // Amounts are added rather than assigned, so two labels resolving to one account,
                // such as "Ventas" and "4000 · Ventas", accumulate into it.
                match.Debit += row.Debit;
                match.Credit += row.Credit;
                match.FoundInTrialBalance = true;
            }

            // Exact decimal comparison with no tolerance: 1000.00 against 999.99 is reported.
            if (trialBalance.TotalDebit != trialBalance.TotalCredit)
                problems.Add("El balance de comprobación no cuadra: débitos " + trialBalance.TotalDebit.ToString("N2") + ", créditos " + trialBalance.TotalCredit.ToString("N2") + ".");

            // Los saldos por cuenta deben sumar exactamente el total del balance.
            var accTotalDebit = chart.Where(a => a != null).Sum(a => a.Debit);
            var accTotalCredit = chart.Where(a => a != null).Sum(a => a.Credit);
            // The sums differ from the totals when a row with amounts went unmatched, when a
            // TotalRow disagrees with its own rows, or when chart accounts already held amounts
            // before Merge.
            if (accTotalDebit != trialBalance.TotalDebit || accTotalCredit != trialBalance.TotalCredit)
                problems.Add("Los saldos por cuenta (" + accTotalDebit.ToString("N2") + " / " + accTotalCredit.ToString("N2") + ") no suman el total del balance de comprobación (" + trialBalance.TotalDebit.ToString("N2") + " / " + trialBalance.TotalCredit.ToString("N2") + ").");

            return problems;
        }

        /// <summary>
        /// Indexes each account under up to four normalized keys: its full name, its path with
        /// every level prefixed by that level's account number, and, when it has a number, that
        /// number before the full name and before the leaf alone. For example, Ingresos (4000) with
        /// child Ingresos:Ventas (4100) gives "Ingresos:Ventas", "4000 · Ingresos:4100 · Ventas",
        /// "4100 · Ingresos:Ventas" and "leaf:4100 · Ventas". Each key maps to a list, so Resolve
        /// can see when a key is ambiguous.
        /// </summary>
        private static Dictionary<string, List<A1LedgerAccount>> BuildLookup(List<A1LedgerAccount> accounts)
        {
            var byFullName = new Dictionary<string, A1LedgerAccount>(StringComparer.OrdinalIgnoreCase);
            foreach (var account in accounts)
            {
                if (!byFullName.ContainsKey(account.FullName))
                    byFullName.Add(account.FullName, account); // el primero gana; los duplicados ya se avisaron
            }

            var lookup = new Dictionary<string, List<A1LedgerAccount>>(StringComparer.OrdinalIgnoreCase);
            foreach (var account in accounts)
            {
                // QBD puede devolver la ruta como «4000 · Ventas», «Ventas», o mezclar
                // ambas. Se genera toda la familia de claves aceptables.
                var segments = account.FullName.Split(':');
                var numbered = new List<string>();
                for (var i = 0; i < segments.Length; i++)
                {
                    // Each prefix of the path is looked up as a full account name; a missing
                    // ancestor, or one without a number, leaves that segment unnumbered.
                    byFullName.TryGetValue(string.Join(":", segments.Take(i + 1)), out var ancestor);
                    var number = ancestor == null ? null : ancestor.AccountNumber;
                    numbered.Add(string.IsNullOrWhiteSpace(number) ? segments[i] : number.Trim() + " · " + segments[i]);
                }

                var leaf = segments[segments.Length - 1];
                var accountNumber = (account.AccountNumber ?? string.Empty).Trim();
                AddKey(lookup, Normalize(account.FullName), account);
                // When no level has a number, this key equals the previous one, so the same
                // account is added twice under it.
                AddKey(lookup, Normalize(string.Join(":", numbered)), account);
                if (accountNumber.Length > 0)
                {
                    AddKey(lookup, Normalize(accountNumber + " · " + account.FullName), account);
                    // The leaf: prefix keeps a bare numbered leaf apart from a one-level full path
                    // with the same text; an unnumbered leaf name is never indexed alone.
                    AddKey(lookup, "leaf:" + Normalize(accountNumber + " · " + leaf), account);
                }
            }
            return lookup;
        }

        /// <summary>
        /// Returns the account from the first key whose list holds a single account, else null.
        /// Because leaf keys exist only for numbered accounts, "Otro:4100 · Ventas" fails the first
        /// two keys but resolves through "leaf:4100 · Ventas", while a bare "Ventas" under another
        /// parent cannot.
        /// </summary>
        private static A1LedgerAccount Resolve(Dictionary<string, List<A1LedgerAccount>> lookup, string label)
        {
            // Orden de confianza: ruta completa exacta, ruta sinónima, nombre hoja.
            var keys = new[]
            {
                Normalize(label),
                Normalize(StripNumbers(label)),
                "leaf:" + Normalize(label.Split(':').Last())
            };
            foreach (var key in keys)
            {
                if (!lookup.TryGetValue(key, out var list)) continue;
                // Distinct collapses the repeated entries that BuildLookup adds when two key
                // spellings of one account coincide.
                var distinct = list.Distinct().ToList();
                if (distinct.Count == 1) return distinct[0];
                // Misma clave para dos cuentas: no se adivina, se prueba la clave siguiente.
            }
            return null;
        }

        /// <summary>
        /// Creates the list on the first use of a key; accounts are appended without checking for
        /// repeats.
        /// </summary>
        private static void AddKey(Dictionary<string, List<A1LedgerAccount>> lookup, string key, A1LedgerAccount account)
        {
            if (!lookup.TryGetValue(key, out var list)) { list = new List<A1LedgerAccount>(); lookup.Add(key, list); }
            list.Add(account);
        }

        /// <summary>Elimina los prefijos de número que QBD antepone cuando la
        /// preferencia Account Numbers está activa.</summary>
        private static string StripNumbers(string label)
        {
            // A segment keeps only the text after its first '·' when something non-blank precedes
            // it, so "4000 · Ventas:4100 · Caja" becomes " Ventas: Caja", and Normalize trims the
            // spaces later. A segment with no '·', or one starting with it, stays unchanged.
            return string.Join(":", (label ?? string.Empty).Split(':')
                .Select(segment =>
                {
                    var dot = segment.IndexOf('·');
                    return dot > 0 && segment.Substring(0, dot).Trim().Length > 0 ? segment.Substring(dot + 1) : segment;
                }));
        }

        private static string Normalize(string value)
        {
            // Turns '•' into '·', trims every path segment and every part around '·', and rejoins
            // the parts with " · ": "4000·Ventas : Caja" becomes "4000 · Ventas:Caja". Letter case
            // is kept, because the dictionaries already compare while ignoring case.
            var segments = (value ?? string.Empty).Replace('•', '·').Split(':');
            var cleaned = segments.Select(p => string.Join(" · ", p.Split('·').Select(x => x.Trim())));
            return string.Join(":", cleaned).Trim();
        }

        /// <summary>Los importes se interpretan con cultura invariante y no se
        /// redondean.</summary>
        public static decimal Money(string value)
        {
            // Null or blank reads as 0, which is how missing ColData cells become zero amounts.
            if (string.IsNullOrWhiteSpace(value)) return 0m;
            // NumberStyles.Number accepts a leading sign, comma thousands separators and a period
            // decimal point: "-1,234.50" gives -1234.50. Parenthesized negatives and comma
            // decimals such as "1.234,50" throw.
            if (!decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                throw new FormatException("Importe no válido en el reporte de QuickBooks: " + value);
            return amount;
        }

        /// <summary>
        /// Returns the ReportRet of the first GeneralSummaryReportQueryRs found anywhere in the
        /// document. Malformed XML makes LoadXml throw its own XmlException. An absent statusCode
        /// is accepted, but any value other than "0" throws InvalidOperationException carrying the
        /// status message, so no partial report is parsed.
        /// </summary>
        private static XmlNode LoadReport(string responseXml)
        {
            if (string.IsNullOrWhiteSpace(responseXml))
                throw new FormatException("QuickBooks devolvió una respuesta vacía.");

            var doc = new XmlDocument();
            doc.LoadXml(responseXml);
            var rs = doc.SelectSingleNode("//GeneralSummaryReportQueryRs");
            if (rs == null)
                throw new FormatException("La respuesta no contiene GeneralSummaryReportQueryRs.");

            var statusCode = Attr(rs, "statusCode");
            if (!string.IsNullOrEmpty(statusCode) && statusCode != "0")
                throw new InvalidOperationException("QuickBooks rechazó el reporte (" + statusCode + "): " + Attr(rs, "statusMessage"));

            var report = rs.SelectSingleNode("ReportRet");
            if (report == null)
                throw new FormatException("La respuesta no contiene ReportRet.");
            return report;
        }

        /// <summary>
        /// Returns the value of the first ColData whose colID equals colId, or null when the row
        /// has none.
        /// </summary>
        private static string ColValue(XmlNode row, string colId)
        {
            foreach (XmlNode data in row.SelectNodes("ColData"))
            {
                if (Attr(data, "colID") == colId)
                    return Attr(data, "value");
            }
            return null;
        }

        private static bool IsTitle(string title, params string[] names)
        {
            return names.Any(n => string.Equals(title, n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A missing attribute, or a node with no attribute collection, reads as an empty string
        /// and never as null, so callers compare and concatenate without null checks.
        /// </summary>
        private static string Attr(XmlNode node, string name)
        {
            var attr = node.Attributes == null ? null : node.Attributes[name];
            return attr == null ? string.Empty : attr.Value;
        }

        /// <summary>
        /// Returns the trimmed inner text of the first matching child, or an empty string when
        /// there is none.
        /// </summary>
        private static string Text(XmlNode node, string child)
        {
            var found = node.SelectSingleNode(child);
            return found == null ? string.Empty : found.InnerText.Trim();
        }
    }
}
