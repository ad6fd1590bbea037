/*
 * Holds the data types and small helpers used by the Formato 606 window: fixed grid column
 * headings, an XPath text reader for XML nodes, purchase records with conversion to local
 * currency, account configuration lookups, journal entry rows, and a validation result with its
 * severity. The classes are property bags whose defaults mostly keep strings empty rather than
 * null. The only behaviour is CompraInfo's exchange-rate conversion and GetText returning an empty
 * string when a node or its text is absent.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;

using Microsoft.Win32;
using OfficeOpenXml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FENTAZO_Desktop
{
    public partial class Formato606Window : Window
    {
        /// <summary>
        /// Twenty-eight column headings in fixed order, beginning with a row counter "#" and ending
        /// with "Estado". Anything that pairs values with these headings by position must keep this
        /// order.
        /// </summary>
        private static readonly string[] GridHeaders = {
            "#", "RNC/Cédula", "Tipo ID", "Tipo Bienes/Servicios", "Bien/Servicio", "Número Ref.", "NCF Modificado",
            "Mes Comprobante", "Día Comprobante", "Mes Pago", "Día Pago", "Monto Servicios", "Monto Bienes",
            "Total Facturado", "ITBIS Facturado", "ITBIS Retenido", "ITBIS Proporcional", "ITBIS Costo",
            "ITBIS Adelantar", "ITBIS Percibido", "Tipo Retención ISR", "Monto Retención ISR",
            "ISR Percibido en compras", "ISC", "Otros Impuestos", "Propina Legal", "Forma de Pago", "Estado"
        };

        /// <summary>
        /// Selects the first node matching xpath, relative to scope.node, and returns its
        /// InnerText. When nothing matches, it returns an empty string, so callers never receive
        /// null. scope.node must be set, because SelectSingleNode is called on it directly.
        /// </summary>
        private static string GetNodeText(string xpath, ref XmlNodeScope scope)
        {
            XmlNode xmlNode = scope.node.SelectSingleNode(xpath);
            string text = (xmlNode != null) ? xmlNode.InnerText : null;
            if (text == null)
            {
                text = string.Empty;
            }
            return text;
        }

        /// <summary>
        /// Wraps node in an XmlNodeScope so callers with a plain XmlNode can use GetNodeText.
        /// </summary>
        private static string GetText(XmlNode node, string xpath)
        {
            var scope = new XmlNodeScope { node = node };
            return GetNodeText(xpath, ref scope);
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct XmlNodeScope
        {
            public XmlNode node;
        }

        /// <summary>
        /// Starts out valid at Success level, with the message "✓ Válido" and empty error and
        /// warning lists. Adding to Errors or Warnings does not update IsValid, Level or Message,
        /// so whoever fills the lists must set those too.
        /// </summary>
        public class ValidationResult
        {
            public bool IsValid { get; set; }
            public ValidationLevel Level { get; set; }
            public string Message { get; set; }
            public List<string> Errors { get; set; }
            public List<string> Warnings { get; set; }

            public ValidationResult()
            {
                IsValid = true;
                Level = ValidationLevel.Success;
                Message = "✓ Válido";
                Errors = new List<string>();
                Warnings = new List<string>();
            }
        }

        public class CompraInfo
        {
            public string TxnID { get; set; }
            public string RefNumber { get; set; }
            public DateTime TxnDate { get; set; }
            public string DocumentType { get; set; }
            public string VendorFullName { get; set; }
            public string VendorListID { get; set; }
            public string NCF { get; set; }
            public string VendorTaxID { get; set; }
            public string PurchaseType { get; set; }
            public string ExpenseAccount { get; set; }
            public decimal ExchangeRate { get; set; }
            public decimal Subtotal { get; set; }
            public decimal SalesTaxTotal { get; set; }
            public decimal AmountDue { get; set; }
            public string Status { get; set; }

            /// <summary>
            /// Treats a zero exchange rate as 1, so the Local amounts fall back to the original
            /// figures. For example, Subtotal 100 at rate 58.5 gives SubtotalLocal 5850, while at
            /// rate 0 it gives 100.
            /// </summary>
            private decimal EffectiveExchangeRate => ExchangeRate == 0m ? 1m : ExchangeRate;

            public decimal SubtotalLocal => Subtotal * EffectiveExchangeRate;
            public decimal SalesTaxTotalLocal => SalesTaxTotal * EffectiveExchangeRate;
            public decimal AmountDueLocal => AmountDue * EffectiveExchangeRate;

            /// <summary>
            /// Strings start empty except DocumentType, which stays null. ExchangeRate starts at 1,
            /// Status at "Pendiente", and TxnDate at DateTime.MinValue until set.
            /// </summary>
            public CompraInfo()
            {
                TxnID = string.Empty;
                RefNumber = string.Empty;
                VendorFullName = string.Empty;
                VendorListID = string.Empty;
                NCF = string.Empty;
                VendorTaxID = string.Empty;
                PurchaseType = string.Empty;
                ExpenseAccount = string.Empty;
                ExchangeRate = 1.0m;
                Status = "Pendiente";
            }
        }

        /// <summary>
        /// Two indexes over account configuration, one keyed by account ListID and one by account
        /// name. Both are case-insensitive, so "Gastos" and "GASTOS" find the same entry.
        /// </summary>
        private class AccountConfigLookup
        {
            public Dictionary<string, AccountConfigData> ByListId { get; } = new Dictionary<string, AccountConfigData>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, AccountConfigData> ByName { get; } = new Dictionary<string, AccountConfigData>(StringComparer.OrdinalIgnoreCase);
        }

        private class AccountConfigData
        {
            public int Itbis { get; set; }
            public int ItbisRetenido { get; set; }
            public int RetencionISR { get; set; }
            public string TipoBienesServicios { get; set; } = "";
            public string BienServicio { get; set; } = "";
            public string AccountNumber { get; set; } = "";
        }

        private class AccountInfo
        {
            public string ListID { get; set; } = "";
            public string Name { get; set; } = "";
            public string AccountType { get; set; } = "";
            public string AccountNumber { get; set; } = "";
        }

        /// <summary>
        /// Every string starts empty and every amount at zero. No member is derived from another,
        /// so Monto, Debit and Credit agree only if whoever fills them keeps them consistent.
        /// </summary>
        public class JournalEntry
        {
            public decimal Monto { get; set; }
            public decimal Debit { get; set; }
            public decimal Credit { get; set; }
            public string TxnID { get; set; } = string.Empty;
            public string RefNumber { get; set; } = string.Empty;
            public string Cuenta { get; set; } = string.Empty;
            public string AccountListID { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Memo { get; set; } = string.Empty;
            public string Tipo { get; set; } = string.Empty;
        }

        public enum ValidationLevel
        {
            Success,
            Warning,
            Error
        }
    }
}
