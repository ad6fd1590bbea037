/*
 * Builds normalized FiscalSourceDocument lists from the sales and purchase tables stored for a
 * month, and collects the voided NCFs of that month. Load maps the sales rows, then the purchase
 * rows, into one list. It then sets the original document date on sales that modify another NCF,
 * and finally reads the voided NCFs if that table exists. LoadYear runs Load for each month of a
 * year and concatenates the results. The private helpers read columns defensively: a missing
 * column or a NULL value becomes an empty string, zero or DateTime.MinValue instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Carga lo ya registrado en el sistema (606, 607, 608) y lo convierte en
    /// documentos fiscales normalizados.
    /// </summary>
    public static class FiscalPeriodLoader
    {
        /// <summary>
        /// Calls Load once per month, January to December, so a year runs the full set of per-month
        /// queries twelve times. Documents and voided NCFs are returned in month order.
        /// </summary>
        public static List<FiscalSourceDocument> LoadYear(DatabaseManager database, int year,
            out List<string> voidedNcfs)
        {
            var all = new List<FiscalSourceDocument>();
            var voids = new List<string>();
            for (int month = 1; month <= 12; month++)
            {
                all.AddRange(Load(database, month, year, out var monthVoids));
                voids.AddRange(monthVoids);
            }
            voidedNcfs = voids;
            return all;
        }

        /// <summary>
        /// Returns sales first, then purchases, for the given month and year. The voided NCFs come
        /// back through the out list.
        /// </summary>
        public static List<FiscalSourceDocument> Load(DatabaseManager database, int month, int year,
            out List<string> voidedNcfs)
        {
            var documents = new List<FiscalSourceDocument>();
            voidedNcfs = new List<string>();
            // Without a database, the result is two empty lists instead of an exception.
            if (database == null) return documents;

            // Sales rows always have the Sale direction. The payment method is derived from the
            // six payment amount columns instead of being read from a single column.
            DataTable salesTable = database.ExecuteQuery(@"
                SELECT TxnID, TxnDate, DocumentType, NCF, ModifiedNCF, CustomerFullName, CustomerAccountNo,
                       Category, Status, SubtotalLocal, SalesTaxTotalLocal, ITBISRetenidoTerceros, ITBISPercibido,
                       RetencionTerceros, ISRPercibido, ImpuestoSelectivoConsumo, OtrosImpuestosTasas, MontoPropinaLegal,
                       CashAmount, CheckTransferAmount, CardAmount, CreditSaleAmount, GiftVoucherAmount, BarterAmount
                FROM Formato607_Facturas
                WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                month, year);

            foreach (DataRow row in salesTable.Rows)
            {
                documents.Add(new FiscalSourceDocument
                {
                    SourceTxnId = Text(row, "TxnID"),
                    Direction = FiscalDirection.Sale,
                    DocumentType = Text(row, "DocumentType"),
                    TxnDate = Date(row, "TxnDate"),
                    Ncf = Text(row, "NCF"),
                    ModifiedNcf = Text(row, "ModifiedNCF"),
                    CounterpartyName = Text(row, "CustomerFullName"),
                    CounterpartyTaxId = Text(row, "CustomerAccountNo"),
                    IncomeCategory = Text(row, "Category"),
                    PaymentMethod = DominantPayment(row),
                    PaymentAmounts = PaymentAmounts(row),
                    Status = Text(row, "Status"),
                    Subtotal = Money(row, "SubtotalLocal"),
                    Itbis = Money(row, "SalesTaxTotalLocal"),
                    ItbisWithheld = Money(row, "ITBISRetenidoTerceros"),
                    ItbisPerceived = Money(row, "ITBISPercibido"),
                    IsrWithheld = Money(row, "RetencionTerceros"),
                    IsrPerceived = Money(row, "ISRPercibido"),
                    Isc = Money(row, "ImpuestoSelectivoConsumo"),
                    OtherTaxes = Money(row, "OtrosImpuestosTasas"),
                    LegalTip = Money(row, "MontoPropinaLegal")
                });
            }

            // Purchase rows take PaymentMethod and ISRRetentionType as stored text. Subtotal comes
            // from TotalInvoicedAmount, and no per-method payment amounts are filled in.
            DataTable purchasesTable = database.ExecuteQuery(@"
                SELECT TxnID, TxnDate, DocumentType, NCF, ModifiedNCF, VendorFullName, VendorTaxID,
                       Status, TotalInvoicedAmount, GoodsAmount, ServicesAmount, ITBISInvoiced, ITBISRetained,
                       ITBISCost, ITBISProportional, ITBISAdvance, ISRRetentionType, ISRRetentionAmount,
                       LegalTipAmount, ISCAmount, OtrosImpuestosAmount, PaymentMethod, ExpenseAccount
                FROM Formato606_Facturas
                WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                month, year);

            foreach (DataRow row in purchasesTable.Rows)
            {
                documents.Add(new FiscalSourceDocument
                {
                    SourceTxnId = Text(row, "TxnID"),
                    Direction = FiscalDirection.Purchase,
                    DocumentType = Text(row, "DocumentType"),
                    TxnDate = Date(row, "TxnDate"),
                    Ncf = Text(row, "NCF"),
                    ModifiedNcf = Text(row, "ModifiedNCF"),
                    CounterpartyName = Text(row, "VendorFullName"),
                    CounterpartyTaxId = Text(row, "VendorTaxID"),
                    PaymentMethod = Text(row, "PaymentMethod"),
                    Status = Text(row, "Status"),
                    Subtotal = Money(row, "TotalInvoicedAmount"),
                    GoodsAmount = Money(row, "GoodsAmount"),
                    ServicesAmount = Money(row, "ServicesAmount"),
                    Itbis = Money(row, "ITBISInvoiced"),
                    ItbisWithheld = Money(row, "ITBISRetained"),
                    ItbisCost = Money(row, "ITBISCost"),
                    ItbisProportional = Money(row, "ITBISProportional"),
                    ItbisAdvance = Money(row, "ITBISAdvance"),
                    IsrRetentionType = Text(row, "ISRRetentionType"),
                    IsrWithheld = Money(row, "ISRRetentionAmount"),
                    LegalTip = Money(row, "LegalTipAmount"),
                    Isc = Money(row, "ISCAmount"),
                    OtherTaxes = Money(row, "OtrosImpuestosAmount"),
                    AccountFullName = Text(row, "ExpenseAccount")
                });
            }

            // Marcar notas crédito/débito con la fecha del comprobante modificado.
            foreach (FiscalSourceDocument doc in documents)
            {
                // Only sales that name a modified NCF are looked up. This is one extra query for
                // each such document.
                if (doc.Direction != FiscalDirection.Sale || string.IsNullOrWhiteSpace(doc.ModifiedNcf)) continue;
                // The search covers every period, not only the current one, and excludes the
                // document itself by TxnID. If several rows carry that NCF, the earliest date is
                // used.
                object origenFecha = database.ExecuteScalar(
                    "SELECT MIN(TxnDate) FROM Formato607_Facturas WHERE NCF = @param0 AND TxnID <> @param1",
                    doc.ModifiedNcf.Trim(), doc.SourceTxnId ?? string.Empty);
                // If no original is found, or its date text does not parse, RelatedDocumentDate
                // keeps its default.
                if (origenFecha != null && origenFecha != System.DBNull.Value
                    && DateTime.TryParse(Convert.ToString(origenFecha, CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime origen))
                {
                    doc.RelatedDocumentDate = origen;
                }
            }

            // Comprobantes anulados del período. Si la tabla no existe,
            // la lista simplemente queda vacía.
            if (TableExists(database, "Formato608_Facturas"))
            {
                // Each NCF is read through Text, so a NULL NCF adds an empty string to the list.
                DataTable voidTable = database.ExecuteQuery(
                    "SELECT NCF FROM Formato608_Facturas WHERE PeriodoMes = @0 AND PeriodoAno = @1",
                    month, year);
                foreach (DataRow row in voidTable.Rows)
                    voidedNcfs.Add(Text(row, "NCF"));
            }

            return documents;
        }

        /// <summary>
        /// Looks the name up in sqlite_master, so the check applies to SQLite databases.
        /// </summary>
        private static bool TableExists(DatabaseManager database, string table)
        {
            object count = database.ExecuteScalar(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @param0",
                table);
            return Convert.ToInt32(count) > 0;
        }

        /// <summary>
        /// Builds a map from payment method to amount, containing only the non-zero columns. For
        /// example, cash 500 and card 0 give {efectivo: 500}.
        /// </summary>
        private static Dictionary<string, decimal> PaymentAmounts(DataRow row)
        {
            var amounts = new Dictionary<string, decimal>();
            AddPayment(amounts, "efectivo", Money(row, "CashAmount"));
            AddPayment(amounts, "cheque", Money(row, "CheckTransferAmount"));
            AddPayment(amounts, "tarjeta", Money(row, "CardAmount"));
            AddPayment(amounts, "credito", Money(row, "CreditSaleAmount"));
            AddPayment(amounts, "bono", Money(row, "GiftVoucherAmount"));
            AddPayment(amounts, "permuta", Money(row, "BarterAmount"));
            return amounts;
        }

        private static void AddPayment(Dictionary<string, decimal> amounts, string method, decimal amount)
        {
            // Negative amounts are kept here, unlike in DominantPayment, which ignores anything
            // not positive.
            if (amount != 0m) amounts[method] = amount;
        }

        /// <summary>
        /// Returns the single payment method with a positive amount. It returns "otras" when two or
        /// more methods are positive or when none is.
        /// </summary>
        private static string DominantPayment(DataRow row)
        {
            var amounts = new[]
            {
                Tuple.Create("efectivo", Money(row, "CashAmount")),
                Tuple.Create("cheque", Money(row, "CheckTransferAmount")),
                Tuple.Create("tarjeta", Money(row, "CardAmount")),
                Tuple.Create("credito", Money(row, "CreditSaleAmount")),
                Tuple.Create("bono", Money(row, "GiftVoucherAmount")),
                Tuple.Create("permuta", Money(row, "BarterAmount"))
            };
            string payment = "otras";
            decimal best = 0m;
            int used = 0;
            foreach (var part in amounts)
            {
                // Zero and negative amounts count neither toward the number of methods used nor as
                // the largest.
                if (part.Item2 <= 0m) continue;
                used++;
                if (part.Item2 > best)
                {
                    best = part.Item2;
                    payment = part.Item1;
                }
            }
            // For example, cash 500 alone gives "efectivo", while cash 500 with card 200 gives
            // "otras" even though cash is larger.
            return used > 1 ? "otras" : payment;
        }

        /// <summary>
        /// A missing column and a NULL value both become an empty string, so the callers never
        /// receive null text.
        /// </summary>
        private static string Text(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value
                ? Convert.ToString(row[column])
                : string.Empty;
        }

        /// <summary>
        /// Missing or NULL amounts become 0, and values are converted with the invariant culture.
        /// </summary>
        private static decimal Money(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0m;
            return Convert.ToDecimal(row[column], CultureInfo.InvariantCulture);
        }

        private static DateTime Date(DataRow row, string column)
        {
            // DateTime.MinValue stands for a missing or NULL date, so callers must not treat it as
            // a real date.
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return DateTime.MinValue;
            // Convert.ToDateTime parses a string value with the current culture.
            return Convert.ToDateTime(row[column]);
        }
    }
}
