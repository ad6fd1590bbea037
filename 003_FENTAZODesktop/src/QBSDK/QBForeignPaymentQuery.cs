using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using FENTAZO_Desktop.Fiscal;

namespace FENTAZO_Desktop.QBSDK
{
    /// <summary>
    /// Lectura del 609 sobre QuickBooks. Consultas acotadas a los proveedores exteriores,
    /// nunca un query global de bills/checks/credit cards:
    ///   1. Vendors: activos e inactivos.
    ///   2. BillPaymentCheckQueryRq/BillPaymentCreditCardQueryRq del período: fecha de pago y monto
    ///      aplicado por bill. Un bill admite parcial y varios pagos; toma la fecha del último y la
    ///      suma de los montos. Se filtra por vendor exterior ANTES de tocar bill alguno.
    ///   3. BillQueryRq por TxnID: solo bills que se pagaron en el período.
    /// Checks y credit card charges del período: filtrados por proveedor exterior.
    /// </summary>
    public sealed class QBForeignPaymentQuery
    {
        private const int BillChunk = 50;
        private readonly QBSDKManager _qb;

        public QBForeignPaymentQuery(QBSDKManager qbManager)
        {
            _qb = qbManager ?? throw new ArgumentNullException(nameof(qbManager));
        }

        public List<F609QbVendor> QueryVendors()
        {
            EnsureConnected();
            const string request = "<VendorQueryRq>\n" +
                "            <ActiveStatus>All</ActiveStatus>\n" +
                "            <IncludeRetElement>ListID</IncludeRetElement>\n" +
                "            <IncludeRetElement>Name</IncludeRetElement>\n" +
                "            <IncludeRetElement>CompanyName</IncludeRetElement>\n" +
                "            <IncludeRetElement>IsActive</IncludeRetElement>\n" +
                "            <IncludeRetElement>VendorAddress</IncludeRetElement>\n" +
                "            <IncludeRetElement>VendorTaxIdent</IncludeRetElement>\n" +
                "            <IncludeRetElement>CurrencyRef</IncludeRetElement>\n" +
                "        </VendorQueryRq>";
            return F609QbParser.Vendors(Send(request));
        }

        public List<F609Source> QueryPayments(int year, int month, ICollection<string> foreignVendorIds)
        {
            EnsureConnected();
            var sources = new List<F609Source>();
            var vendors = new HashSet<string>(foreignVendorIds ?? new string[0]);
            // An empty or null vendor list returns no sources and sends no query.
            if (vendors.Count == 0) return sources;
            var from = new DateTime(year, month, 1);
            // This is the last day of the month, so the range covers the whole month, for example
            // day 29 for February in a leap year.
            var to = from.AddMonths(1).AddDays(-1);

            // Un bill puede pagarse varias veces y con montos parciales; se toma la fecha
            // del último pago y la suma de lo pagado.
            var payments = new List<F609BillPayment>();
            foreach (var request in new[] { "BillPaymentCheckQueryRq", "BillPaymentCreditCardQueryRq" })
                payments.AddRange(F609QbParser.BillPayments(Send(DateRangeRequest(request, from, to, vendors))));
            // Only payments to foreign vendors that point at a bill are kept, so no other bill is
            // ever fetched. Payments are grouped per bill, keeping the latest date and the summed
            // amount. For example, 100 paid on day 5 and 50 on day 20 give day 20 and 150.
            var paidBills = payments.Where(p => vendors.Contains(p.VendorListID) && p.BillTxnID.Length > 0)
                .GroupBy(p => p.BillTxnID).ToDictionary(
                    g => g.Key, g => new { Date = g.Max(p => p.PaymentDate), Paid = g.Sum(p => p.Amount) });

            // This sends at most 50 TxnIDs per BillQueryRq. Positions 0–49 go in the first request
            // and 50–99 in the second, so 120 bills take three requests.
            foreach (var chunk in paidBills.Keys.Select((id, i) => new { id, i }).GroupBy(x => x.i / BillChunk, x => x.id))
            {
                var request = new StringBuilder("<BillQueryRq>");
                // IDs are escaped so that the request stays well-formed XML.
                foreach (var id in chunk) request.Append("<TxnID>").Append(SecurityElement.Escape(id)).Append("</TxnID>");
                request.Append("<IncludeLineItems>true</IncludeLineItems></BillQueryRq>");
                foreach (var bill in F609QbParser.Transactions(Send(request.ToString())))
                {
                    // This lookup throws if QuickBooks returns a bill whose TxnID was not
                    // requested.
                    var payment = paidBills[bill.TxnID];
                    bill.PaymentDate = payment.Date;
                    bill.PaidAmount = payment.Paid;
                    sources.Add(bill);
                }
            }

            foreach (var request in new[] { "CheckQueryRq", "CreditCardChargeQueryRq" })
                sources.AddRange(F609QbParser.Transactions(Send(DateRangeRequest(request, from, to, vendors, true)))
                    .Where(t => vendors.Contains(t.VendorListID)));
            return sources;
        }

        private static string DateRangeRequest(string request, DateTime from, DateTime to, ICollection<string> vendors, bool includeLines = false)
        {
            var sb = new StringBuilder("<" + request + ">");
            sb.Append("<TxnDateRangeFilter><FromTxnDate>").Append(from.ToString("yyyy-MM-dd"))
                .Append("</FromTxnDate><ToTxnDate>").Append(to.ToString("yyyy-MM-dd")).Append("</ToTxnDate></TxnDateRangeFilter>");
            sb.Append("<EntityFilter>");
            foreach (var vendor in vendors) sb.Append("<ListID>").Append(SecurityElement.Escape(vendor)).Append("</ListID>");
            sb.Append("</EntityFilter>");
            // BillPayment requests always ask for line items, whatever includeLines says.
            sb.Append("<IncludeLineItems>").Append((includeLines || request.StartsWith("BillPayment", StringComparison.Ordinal)) ? "true" : "false").Append("</IncludeLineItems>");
            sb.Append("</" + request + ">");
            return sb.ToString();
        }

        private string Send(string body)
        {
            var xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><?qbxml version=\"13.0\"?><QBXML><QBXMLMsgsRq onError=\"continueOnError\">" +
                      body + "</QBXMLMsgsRq></QBXML>";
            var response = _qb.ProcessRequest(xml);
            var status = F609QbParser.StatusError(response);
            // Any error status aborts the whole 609 read, even with continueOnError.
            if (status != null)
                throw new InvalidOperationException("QuickBooks rechazó la consulta del 609 (" + status + ").");
            return response;
        }

        private void EnsureConnected()
        {
            if (!_qb.IsConnected)
                throw new InvalidOperationException("No hay conexión activa con QuickBooks.");
        }
    }
}
