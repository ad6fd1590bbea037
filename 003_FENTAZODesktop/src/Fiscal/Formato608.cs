/*
 * Builds the monthly 608 list of voided sales documents. QueryVoided sends one qbXML request for
 * the month's invoices and credit memos, keeps those QuickBooks shows as voided, and takes each
 * NCF from the 607 table when it is there. The user then sets TipoAnulacion on each record. Save
 * replaces the month's rows in Formato608_Facturas, Load reads them back, and Txt turns a saved
 * list into the file text, taking each code from the start of TipoAnulacion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using FENTAZO_Desktop.QBSDK;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>Un comprobante anulado del 608.</summary>
    public sealed class Formato608Record
    {
        /// <summary>
        /// QuickBooks transaction ID, which QueryVoided uses to find the NCF the 607 stored for the
        /// same document.
        /// </summary>
        public string TxnID { get; set; }
        public string TxnType { get; set; }
        public string NCF { get; set; }
        public DateTime FechaComprobante { get; set; }
        public string Cliente { get; set; }
        /// <summary>Entrada de Formato608.TiposAnulacion, por ejemplo "04 - Corrección de la información".</summary>
        public string TipoAnulacion { get; set; }
    }

    /// <summary>
    /// Formato 608 — comprobantes anulados del mes. Consulta → revisión → guardar → TXT oficial.
    /// </summary>
    public static class Formato608
    {
        /// <summary>
        /// Each entry begins with its two-digit code and a space, which Txt relies on when it cuts
        /// the code off at the first space.
        /// </summary>
        public static readonly string[] TiposAnulacion =
        {
            "01 - Deterioro de factura pre-impresa",
            "02 - Errores de impresión (factura pre-impresa)",
            "03 - Impresión defectuosa",
            "04 - Corrección de la información",
            "05 - Cambio de productos",
            "06 - Devolución de productos",
            "07 - Omisión de productos",
            "08 - Errores en secuencia de NCF",
            "09 - Por cese de operaciones",
            "10 - Pérdida o hurto de talonarios"
        };

        /// <summary>
        /// Facturas y notas de crédito del mes que QuickBooks marca como anuladas: al anular, QuickBooks
        /// deja el documento en cero con el memo «VOID:» (la misma regla del 607). El NCF es el que el
        /// 607 guardó para el documento, para que el IT-1 lo excluya; si el 607 no lo tiene, el número
        /// del documento (RefNumber), como en el 606.
        /// </summary>
        public static List<Formato608Record> QueryVoided(QBSDKManager qb, int month, int year, DatabaseManager db = null)
        {
            if (qb == null || !qb.IsConnected)
                throw new InvalidOperationException("No hay conexión activa con QuickBooks.");
            // First and last day of the month: month 2 of 2024 gives 2024-02-01 to 2024-02-29. A
            // month outside 1–12 makes the DateTime constructor throw.
            var from = new DateTime(year, month, 1);
            var to = from.AddMonths(1).AddDays(-1);
            // Both queries go in one request. continueOnError lets the second one run when the
            // first fails, and each response's status is checked below.
            var request = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><?qbxml version=\"13.0\"?><QBXML><QBXMLMsgsRq onError=\"continueOnError\">");
            foreach (var rq in new[] { "InvoiceQueryRq", "CreditMemoQueryRq" })
                request.Append("<" + rq + "><TxnDateRangeFilter><FromTxnDate>").Append(from.ToString("yyyy-MM-dd"))
                    .Append("</FromTxnDate><ToTxnDate>").Append(to.ToString("yyyy-MM-dd"))
                    .Append("</ToTxnDate></TxnDateRangeFilter></" + rq + ">");
            request.Append("</QBXMLMsgsRq></QBXML>");

            var doc = new XmlDocument();
            doc.LoadXml(qb.ProcessRequest(request.ToString()));
            var records = new List<Formato608Record>();
            foreach (XmlElement rs in doc.SelectNodes("//InvoiceQueryRs|//CreditMemoQueryRs"))
            {
                // 1 es «sin resultados»; cualquier otro código distinto de 0 es un error.
                string status = rs.GetAttribute("statusCode");
                if (status != "0" && status != "1")
                    throw new InvalidOperationException("QuickBooks rechazó la consulta del 608 (" + status + ": " + rs.GetAttribute("statusMessage") + ").");
                foreach (XmlElement ret in rs.SelectNodes("InvoiceRet|CreditMemoRet"))
                {
                    // A document is kept only when its memo starts with VOID (ignoring case and
                    // leading spaces) and its subtotal is zero or cannot be read. A memo "VOID:"
                    // with Subtotal "0.00" is kept, with "150.00" it is skipped, and a missing
                    // memo reads as empty and is skipped.
                    if (!Text(ret, "Memo").TrimStart().StartsWith("VOID", StringComparison.OrdinalIgnoreCase)
                        || (decimal.TryParse(Text(ret, "Subtotal"), NumberStyles.Number, CultureInfo.InvariantCulture, out var subtotal) && subtotal != 0)) continue;
                    string txnId = Text(ret, "TxnID");
                    // Without a database no lookup is made. Convert.ToString turns a null or
                    // DBNull result into an empty string, so a document with no NCF in the 607
                    // falls back to its RefNumber.
                    string ncf607 = db == null ? null
                        : Convert.ToString(db.ExecuteScalar("SELECT NCF FROM Formato607_Facturas WHERE TxnID = @param0 AND TRIM(IFNULL(NCF, '')) <> '' LIMIT 1", txnId));
                    records.Add(new Formato608Record
                    {
                        TxnID = txnId,
                        TxnType = ret.Name == "InvoiceRet" ? "Invoice" : "CreditMemo",
                        NCF = string.IsNullOrEmpty(ncf607) ? Text(ret, "RefNumber").Trim() : ncf607,
                        FechaComprobante = DateTime.ParseExact(Text(ret, "TxnDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                        Cliente = Text(ret, "CustomerRef/FullName")
                    });
                }
            }
            // Sorted by document date and then NCF, so the order does not depend on the order
            // QuickBooks returned.
            return records.OrderBy(r => r.FechaComprobante).ThenBy(r => r.NCF).ToList();
        }

        /// <summary>Reemplaza lo guardado del mes, para que guardar otra vez no duplique.</summary>
        public static void Save(DatabaseManager db, int month, int year, IEnumerable<Formato608Record> records)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            db.ExecuteInTransaction((conn, tx) =>
            {
                // Runs one statement on the transaction's connection, binding args in order to @0,
                // @1 and so on. Null becomes DBNull, so the column is stored as NULL.
                Action<string, object[]> exec = (sql, args) =>
                {
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn, tx))
                    {
                        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@" + i, args[i] ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                };
                exec("DELETE FROM Formato608_Facturas WHERE PeriodoMes = @0 AND PeriodoAno = @1", new object[] { month, year });
                foreach (var r in records)
                    exec(@"INSERT INTO Formato608_Facturas (PeriodoMes, PeriodoAno, FechaGeneracion, TxnID, TxnType, NCF, FechaComprobante, Cliente, TipoAnulacion)
                           VALUES (@0,@1,@2,@3,@4,@5,@6,@7,@8)",
                        new object[] { month, year, now, r.TxnID, r.TxnType, r.NCF,
                            r.FechaComprobante.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.Cliente, r.TipoAnulacion });
            });
        }

        public static List<Formato608Record> Load(DatabaseManager db, int month, int year)
        {
            DataTable table = db.ExecuteQuery(
                "SELECT TxnID, TxnType, NCF, FechaComprobante, Cliente, TipoAnulacion FROM Formato608_Facturas WHERE PeriodoMes = @0 AND PeriodoAno = @1 ORDER BY Id",
                month, year);
            // Convert.ToString reads NULL columns as empty strings, so a record saved without a
            // type loads with an empty TipoAnulacion.
            return table.Rows.Cast<DataRow>().Select(row => new Formato608Record
            {
                TxnID = Convert.ToString(row["TxnID"]),
                TxnType = Convert.ToString(row["TxnType"]),
                NCF = Convert.ToString(row["NCF"]),
                FechaComprobante = DateTime.ParseExact(Convert.ToString(row["FechaComprobante"]), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Cliente = Convert.ToString(row["Cliente"]),
                TipoAnulacion = Convert.ToString(row["TipoAnulacion"])
            }).ToList();
        }

        /// <summary>
        /// Encabezado «608|RNC|AAAAMM|cantidad», luego una línea por NCF: «NCF|AAAAMMDD|tipo de anulación (2 dígitos)».
        /// </summary>
        public static string Txt(string rnc, int month, int year, IList<Formato608Record> records)
        {
            var sb = new StringBuilder();
            // For March 2025 with two records the header is 608|RNC|202503|2 followed by CRLF.
            sb.Append("608|").Append(rnc).Append('|').Append(year.ToString("0000")).Append(month.ToString("00"))
                .Append('|').Append(records.Count).Append("\r\n");
            foreach (var r in records)
                sb.Append(r.NCF).Append('|').Append(r.FechaComprobante.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
                    .Append('|').Append((r.TipoAnulacion ?? string.Empty).Split(' ')[0]).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Inner text of the first node at the path, or an empty string when there is none, so
        /// callers never see null.
        /// </summary>
        private static string Text(XmlNode node, string path) => node.SelectSingleNode(path)?.InnerText ?? string.Empty;
    }
}
