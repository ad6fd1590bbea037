/*
 * Reads QuickBooks Desktop XML responses into plain objects for the 609: vendors, bill payments,
 * and bills, checks and card charges as F609Source with their lines. Each public method loads the
 * whole response through Nodes and reads child elements through Text, Money and Date. Those
 * helpers turn missing or unparseable values into an empty string, 0 or DateTime.MinValue instead
 * of throwing. StatusError lets a caller check a response's status codes before parsing it.
 * Sources get PaymentDate equal to their own TxnDate, while BillPayments gives the separate
 * payment dates of each bill.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Vendor fields as read from VendorRet, plus a hint for spotting vendors that may need foreign
    /// configuration.
    /// </summary>
    public sealed class F609QbVendor
    {
        public string ListID { get; set; }
        public string Name { get; set; }
        public string CompanyName { get; set; }
        public string Country { get; set; }
        public string Currency { get; set; }
        public string TaxIdent { get; set; }
        public bool IsActive { get; set; }

        /// <summary>Señal de que el proveedor puede ser del exterior: país o moneda no dominicanos.</summary>
        public string ForeignHint
        {
            get
            {
                // Country is checked before currency: a non-empty, non-Dominican country such as
                // "USA" returns a hint even if the currency is pesos. When both are empty or
                // local, the result is null.
                var country = (Country ?? string.Empty).Trim().ToUpperInvariant();
                if (country.Length > 0 && !IsDominican(country))
                {
                    return "País en QuickBooks: " + Country;
                }
                var currency = (Currency ?? string.Empty).Trim().ToUpperInvariant();
                // Any currency name containing DOMINICAN, DOP or PESO counts as local.
                if (currency.Length > 0 && !(currency.Contains("DOMINICAN") || currency.Contains("DOP") || currency.Contains("PESO")))
                {
                    return "Moneda en QuickBooks: " + Currency;
                }
                return null;
            }
        }

        /// <summary>
        /// Expects trimmed, upper-cased input; RD, DO and DOM must match exactly, while the longer
        /// names match as substrings.
        /// </summary>
        private static bool IsDominican(string country)
        {
            return country.Contains("DOMINICAN") || country == "RD" || country == "DO" || country == "DOM"
                || country.Contains("REP. DOM") || country.Contains("REPUBLICA DOM") || country.Contains("REPÚBLICA DOM");
        }
    }

    /// <summary>
    /// One row per bill that a payment was applied to; a payment applied to several bills gives
    /// several rows.
    /// </summary>
    public sealed class F609BillPayment
    {
        public string BillTxnID { get; set; }
        public string VendorListID { get; set; }
        public DateTime PaymentDate { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Interpreta las respuestas de QuickBooks Desktop para el 609.
    /// </summary>
    public static class F609QbParser
    {
        public static List<F609QbVendor> Vendors(string responseXml)
        {
            var vendors = new List<F609QbVendor>();
            foreach (XmlNode node in Nodes(responseXml, "//VendorRet"))
            {
                vendors.Add(new F609QbVendor
                {
                    ListID = Text(node, "ListID"),
                    Name = Text(node, "Name"),
                    CompanyName = Text(node, "CompanyName"),
                    Country = Text(node, "VendorAddress/Country"),
                    Currency = Text(node, "CurrencyRef/FullName"),
                    TaxIdent = Text(node, "VendorTaxIdent"),
                    IsActive = !string.Equals(Text(node, "IsActive"), "false", StringComparison.OrdinalIgnoreCase)
                });
            }
            return vendors;
        }

        /// <summary>
        /// Pagos aplicados a facturas (BillPaymentCheckRet / BillPaymentCreditCardRet).
        /// </summary>
        public static List<F609BillPayment> BillPayments(string responseXml)
        {
            var payments = new List<F609BillPayment>();
            // Check and credit-card bill payments are read the same way, and both take the payee
            // ListID as the vendor.
            foreach (XmlNode node in Nodes(responseXml, "//BillPaymentCheckRet | //BillPaymentCreditCardRet"))
            {
                var date = Date(Text(node, "TxnDate"));
                var vendor = Text(node, "PayeeEntityRef/ListID");
                foreach (XmlNode applied in node.SelectNodes("AppliedToTxnRet"))
                {
                    var type = Text(applied, "TxnType");
                    // Applications to other transaction types are skipped, but a missing TxnType
                    // is kept as a bill.
                    if (type.Length > 0 && !string.Equals(type, "Bill", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    payments.Add(new F609BillPayment
                    {
                        BillTxnID = Text(applied, "TxnID"),
                        VendorListID = vendor,
                        PaymentDate = date,
                        Amount = Money(Text(applied, "PaymentAmount")) + Money(Text(applied, "DiscountAmount"))
                    });
                }
            }
            return payments;
        }

        public static List<F609Source> Transactions(string responseXml)
        {
            var list = new List<F609Source>();
            foreach (XmlNode node in Nodes(responseXml, "//BillRet | //CheckRet | //CreditCardChargeRet"))
            {
                // The element name sets the type; anything that is not BillRet or CheckRet is a
                // CreditCardCharge.
                var type = node.Name == "BillRet" ? "Bill" : (node.Name == "CheckRet" ? "Check" : "CreditCardCharge");
                // Bills name the vendor in VendorRef, while checks and card charges use
                // PayeeEntityRef.
                var entity = type == "Bill" ? "VendorRef" : "PayeeEntityRef";
                var date = Date(Text(node, "TxnDate"));
                // DocumentTotal reads AmountDue for bills and Amount for checks and charges.
                var source = new F609Source
                {
                    TxnType = type,
                    TxnID = Text(node, "TxnID"),
                    RefNumber = Text(node, "RefNumber"),
                    DocumentDate = date,
                    PaymentDate = date,
                    VendorListID = Text(node, entity + "/ListID"),
                    VendorName = Text(node, entity + "/FullName"),
                    CurrencyCode = Text(node, "CurrencyRef/FullName"),
                    ExchangeRate = Money(Text(node, "ExchangeRate")),
                    DocumentTotal = type == "Bill" ? Money(Text(node, "AmountDue")) : Money(Text(node, "Amount"))
                };

                foreach (XmlNode line in node.SelectNodes("ExpenseLineRet"))
                {
                    source.Lines.Add(new F609SourceLine
                    {
                        AccountListID = Text(line, "AccountRef/ListID"),
                        AccountFullName = Text(line, "AccountRef/FullName"),
                        Amount = Money(Text(line, "Amount"))
                    });
                }
                // Item lines, including those nested in item groups, have no account, so their
                // name carries an "Artículo: " prefix; they count as ISR only if that exact text
                // is among the ISR accounts.
                foreach (XmlNode line in node.SelectNodes("ItemLineRet | ItemGroupLineRet/ItemLineRet"))
                {
                    source.Lines.Add(new F609SourceLine
                    {
                        AccountListID = string.Empty,
                        AccountFullName = "Artículo: " + Text(line, "ItemRef/FullName"),
                        Amount = Money(Text(line, "Amount"))
                    });
                }

                list.Add(source);
            }
            return list;
        }

        /// <summary>Lee los statusCode de la respuesta; devuelve null si todo terminó correctamente.</summary>
        public static string StatusError(string responseXml)
        {
            foreach (XmlNode node in Nodes(responseXml, "//*[@statusCode]"))
            {
                var code = node.Attributes["statusCode"].Value;
                // Codes 0 and 1 are accepted; the first other code is returned with its message,
                // and the text after the colon is empty if there is no statusMessage.
                if (code != "0" && code != "1")
                {
                    return code + ": " + (node.Attributes["statusMessage"] == null ? string.Empty : node.Attributes["statusMessage"].Value);
                }
            }
            return null;
        }

        private static IEnumerable<XmlNode> Nodes(string xml, string xpath)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return Enumerable.Empty<XmlNode>();
            }
            // With XmlResolver set to null, external references are not resolved; malformed XML
            // makes LoadXml throw.
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            // The matches are copied into a list before the method returns.
            return doc.SelectNodes(xpath).Cast<XmlNode>().ToList();
        }

        private static string Text(XmlNode node, string path)
        {
            var child = node.SelectSingleNode(path);
            return child == null ? string.Empty : child.InnerText.Trim();
        }

        private static decimal Money(string value)
        {
            // Invariant culture with NumberStyles.Number accepts a sign and thousands separators;
            // any failure gives 0.
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
        }

        private static DateTime Date(string value)
        {
            // Only the exact yyyy-MM-dd form parses; anything else gives DateTime.MinValue, which
            // Validate reports as a blank date.
            return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.MinValue;
        }
    }
}
