/*
 * Holds the data types and small helpers behind an invoice query window. A set of static readers
 * take an XmlNode wrapped in a scope struct passed by ref, run an XPath against it, and return the
 * first match's InnerText or a fallback. The window also gets a validation result model and a
 * shared static cache slot. The namespace adds invoice, payment and discount models, WPF
 * converters that turn a document type number or a fallback flag into a label or brush, and plain
 * report holders for the "Formato 607" summaries. Local-currency amounts are never stored; they
 * are computed on read by multiplying by ExchangeRate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using ExcelColor = System.Drawing.Color;
using ExcelFont = System.Drawing.Font;

namespace FENTAZO_Desktop
{
    public partial class InvoiceQueryWindow : Window
    {
        /// <summary>
        /// Static, so a single value is shared by every InvoiceQueryWindow instance in the process;
        /// it starts as null.
        /// </summary>
        private static string _cachedQBXMLVersion = null;
        /// <summary>
        /// Readonly static lock object that goes with the cache field above, so every thread that
        /// locks it locks the same instance.
        /// </summary>
        private static readonly object _versionCacheLock = new object();

        /// <summary>
        /// SelectSingleNode evaluates the XPath relative to scope.node and returns only the first
        /// match. A missing element gives "" so callers can concatenate or parse without null
        /// checks. A null scope.node throws a NullReferenceException here.
        /// </summary>
        private static string GetNodeText(string xpath, ref NodeScope scope) { XmlNode found = scope.node.SelectSingleNode(xpath); string text = ((found != null) ? found.InnerText : null); if (text == null) { text = ""; } return text; }
        /// <summary>
        /// Same lookup as GetNodeText, but typed to ItemNodeScope so it can only read from a node
        /// wrapped in that scope.
        /// </summary>
        private static string GetItemNodeText(string xpath, ref ItemNodeScope scope) { XmlNode found = scope.node.SelectSingleNode(xpath); string text = ((found != null) ? found.InnerText : null); if (text == null) { text = ""; } return text; }
        /// <summary>
        /// Same lookup against scope.paymentNode; a missing element yields "".
        /// </summary>
        private static string GetPaymentNodeText(string xpath, ref PaymentNodeScope scope) { XmlNode found = scope.paymentNode.SelectSingleNode(xpath); string text = ((found != null) ? found.InnerText : null); if (text == null) { text = ""; } return text; }
        /// <summary>
        /// The default applies only when no node matches. A matching element with empty text has an
        /// InnerText of "", never null, so "" comes back even if defaultValue is, for example, "0".
        /// </summary>
        private static string GetPaymentValue(string xpath, [Optional, DefaultParameterValue("")] string defaultValue, ref PaymentValueScope scope) { XmlNode found = scope.paymentNode.SelectSingleNode(xpath); string text = ((found != null) ? found.InnerText : null); if (text == null) { text = defaultValue; } return text; }
        /// <summary>
        /// Same rule as GetPaymentValue: defaultValue is used only for a missing node, and an empty
        /// element still returns "".
        /// </summary>
        private static string GetPaymentField(string xpath, [Optional, DefaultParameterValue("")] string defaultValue, ref PaymentFieldScope scope) { XmlNode found = scope.paymentNode.SelectSingleNode(xpath); string text = ((found != null) ? found.InnerText : null); if (text == null) { text = defaultValue; } return text; }
        /// <summary>
        /// Reads relative to scope.appliedTxnNode, with the same missing-node-only default rule as
        /// the payment readers.
        /// </summary>
        private static string GetAppliedTxnValue(string xpath, [Optional, DefaultParameterValue("")] string defaultValue, ref AppliedTxnScope scope) { XmlNode found = scope.appliedTxnNode.SelectSingleNode(xpath); string text = ((found != null) ? found.InnerText : null); if (text == null) { text = defaultValue; } return text; }
        /// <summary>
        /// Same lookup against LineNodeScope; a missing element gives "".
        /// </summary>
        private static string GetLineNodeText(string xpath, ref LineNodeScope scope) { XmlNode found = scope.node.SelectSingleNode(xpath); string text = ((found != null) ? found.InnerText : null); if (text == null) { text = ""; } return text; }
        /// <summary>
        /// Same lookup, but it also writes the XPath and the result, indented two spaces, to the
        /// debug output. Debug.WriteLine is conditional on the DEBUG symbol, so release builds only
        /// return the value.
        /// </summary>
        private static string GetTracedNodeText(string xpath, ref TracedNodeScope scope) { XmlNode found = scope.node.SelectSingleNode(xpath); string d = ((found != null) ? found.InnerText : null); if (d == null) { d = ""; } string text = d; System.Diagnostics.Debug.WriteLine("  " + xpath + ": '" + text + "'"); return text; }
        /// <summary>
        /// Same lookup against RecordNodeScope; a missing element gives "".
        /// </summary>
        private static string GetRecordNodeText(string xpath, ref RecordNodeScope scope) { XmlNode found = scope.node.SelectSingleNode(xpath); string text = ((found != null) ? found.InnerText : null); if (text == null) { text = ""; } return text; }

        /// <summary>
        /// A new instance starts valid, at Success, with a success message and empty, non-null
        /// lists. Nothing links the fields, so code that adds to Errors or Warnings must also set
        /// IsValid, Level and Message itself.
        /// </summary>
        public class ValidationResult
        {
            public ValidationResult() { this.IsValid = true; this.Level = ValidationLevel.Success; this.Message = "✓ Válido"; this.Errors = new List<string>(); this.Warnings = new List<string>(); }
            public bool IsValid { get; set; }
            public ValidationLevel Level { get; set; }
            public string Message { get; set; }
            public List<string> Errors { get; set; }
            public List<string> Warnings { get; set; }
        }

        /// <summary>
        /// Each scope struct only wraps one XmlNode. Passing it by ref avoids copying the wrapper,
        /// and the distinct types stop one reader helper from being handed another helper's scope.
        /// </summary>
        private struct NodeScope { public XmlNode node; }
        private struct ItemNodeScope { public XmlNode node; }
        private struct PaymentNodeScope { public XmlNode paymentNode; }
        private struct PaymentValueScope { public XmlNode paymentNode; }
        private struct PaymentFieldScope { public XmlNode paymentNode; }
        private struct AppliedTxnScope { public XmlNode appliedTxnNode; }
        private struct LineNodeScope { public XmlNode node; }
        private struct TracedNodeScope { public XmlNode node; }
        private struct RecordNodeScope { public XmlNode node; }

        /// <summary>
        /// The numeric values rise with severity, so levels can be compared with &lt; and &gt;.
        /// default(ValidationLevel) is Success.
        /// </summary>
        public enum ValidationLevel
        {
            Success = 0,
            Warning = 1,
            Error = 2
        }
    }

    #region Clases de datos

    /// <summary>
    /// Both strings start as "" rather than null, so bindings and comparisons need no null check.
    /// </summary>
    public class PaymentMethodInfo { public PaymentMethodInfo() { this.ListID = ""; this.Name = ""; } public string ListID { get; set; } public string Name { get; set; } }
    /// <summary>
    /// Strings default to "" and collections to empty, non-null instances. ExchangeRate starts at
    /// 1.0, so each *Local property equals its original amount until a rate is set. For example,
    /// TotalAmount 100 with ExchangeRate 58.5 gives TotalAmountLocal 5850. AmountDue, Subtotal,
    /// SalesTaxTotal and TxnDate are not set in the constructor, so they keep 0 and
    /// DateTime.MinValue. Tipo 0 shows as "Vacío" in red through the converters below.
    /// </summary>
    public class InvoiceInfo { public InvoiceInfo() { this.TxnID = ""; this.RefNumber = ""; this.Memo = ""; this.CustomerFullName = ""; this.CustomerListID = ""; this.TemplateListID = ""; this.TemplateName = ""; this.TemplateType = ""; this.TemplateMapping = ""; this.NCF = ""; this.ModifiedNCF = ""; this.RetentionDate = null; this.ITBISRetenidoTerceros = 0; this.ITBISPercibido = 0; this.RetencionTerceros = 0; this.ISRPercibido = 0; this.ImpuestoSelectivoConsumo = 0; this.OtrosImpuestosTasas = 0; this.MontoPropinaLegal = 0; this.DocumentType = ""; this.CustomerAccountNo = ""; this.IncomeAccount = ""; this.Category = ""; this.CategoryFromFallback = false; this.TotalAmount = 0; this.ExchangeRate = 1.0m; this.CurrencyCode = ""; this.PaymentMethod = ""; this.PaymentLinks = new List<InvoicePaymentLink>(); this.CashAmount = 0; this.CheckTransferAmount = 0; this.CardAmount = 0; this.CreditSaleAmount = 0; this.GiftVoucherAmount = 0; this.BarterAmount = 0; this.TotalDiscountApplied = 0; this.DiscountsByPaymentMethod = new Dictionary<string, decimal>(); this.RetentionAmount = 0; this.Status = "Pendiente"; this.Tipo = 0; } public string TxnID { get; set; } public string RefNumber { get; set; } public string Memo { get; set; } public DateTime TxnDate { get; set; } public string CustomerFullName { get; set; } public string CustomerListID { get; set; } public string TemplateListID { get; set; } public string TemplateName { get; set; } public string TemplateType { get; set; } public string TemplateMapping { get; set; } public string NCF { get; set; } public string ModifiedNCF { get; set; } public DateTime? RetentionDate { get; set; } public decimal ITBISRetenidoTerceros { get; set; } public decimal ITBISPercibido { get; set; } public decimal RetencionTerceros { get; set; } public decimal ISRPercibido { get; set; } public decimal ImpuestoSelectivoConsumo { get; set; } public decimal OtrosImpuestosTasas { get; set; } public decimal MontoPropinaLegal { get; set; } public string DocumentType { get; set; } public string CustomerAccountNo { get; set; } public string IncomeAccount { get; set; } public string Category { get; set; } public bool CategoryFromFallback { get; set; } public decimal TotalAmount { get; set; } public decimal ExchangeRate { get; set; } public string CurrencyCode { get; set; } public string PaymentMethod { get; set; } public decimal AmountDue { get; set; } public decimal Subtotal { get; set; } public decimal SalesTaxTotal { get; set; } public List<InvoicePaymentLink> PaymentLinks { get; set; } public decimal CashAmount { get; set; } public decimal CheckTransferAmount { get; set; } public decimal CardAmount { get; set; } public decimal CreditSaleAmount { get; set; } public decimal GiftVoucherAmount { get; set; } public decimal BarterAmount { get; set; } public decimal TotalDiscountApplied { get; set; } public Dictionary<string, decimal> DiscountsByPaymentMethod { get; set; } public decimal RetentionAmount { get; set; } public string Status { get; set; } public int Tipo { get; set; } public decimal TotalAmountLocal => TotalAmount * ExchangeRate; public decimal AmountDueLocal => AmountDue * ExchangeRate; public decimal SubtotalLocal => Subtotal * ExchangeRate; public decimal SalesTaxTotalLocal => SalesTaxTotal * ExchangeRate; public decimal CashAmountLocal => CashAmount * ExchangeRate; public decimal CheckTransferAmountLocal => CheckTransferAmount * ExchangeRate; public decimal CardAmountLocal => CardAmount * ExchangeRate; public decimal CreditSaleAmountLocal => CreditSaleAmount * ExchangeRate; public decimal GiftVoucherAmountLocal => GiftVoucherAmount * ExchangeRate; public decimal BarterAmountLocal => BarterAmount * ExchangeRate; }
    /// <summary>
    /// DiscountDate starts at DateTime.MinValue, which stands for no date set. DiscountsByType
    /// starts empty, not null.
    /// </summary>
    public class PaymentDiscountInfo { public PaymentDiscountInfo() { this.PaymentTxnID = ""; this.TotalDiscount = 0; this.DiscountsByType = new Dictionary<string, decimal>(); this.DiscountDate = DateTime.MinValue; this.DiscountReason = ""; } public string PaymentTxnID { get; set; } public decimal TotalDiscount { get; set; } public Dictionary<string, decimal> DiscountsByType { get; set; } public DateTime DiscountDate { get; set; } public string DiscountReason { get; set; } }
    /// <summary>
    /// AppliedAmount is not set in the constructor and stays 0 until it is assigned.
    /// </summary>
    public class InvoicePaymentLink { public InvoicePaymentLink() { this.PaymentTxnID = ""; } public string PaymentTxnID { get; set; } public decimal AppliedAmount { get; set; } }

    /// <summary>
    /// Turns an int document type into its display label for bindings. Instance lets XAML use one
    /// shared converter through x:Static instead of creating a resource.
    /// </summary>
    public class DocumentTypeDescriptionConverter : IValueConverter
    {
        public static readonly DocumentTypeDescriptionConverter Instance = new DocumentTypeDescriptionConverter();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            System.Diagnostics.Debug.WriteLine($"🔄 DocumentTypeDescriptionConverter.Convert llamado con valor: {value} (Tipo: {value?.GetType()})");
            // The pattern matches only a boxed int. A long, a string "1" or null all fall through
            // and give "Vacío".
            if (value is int tipoDocumento)
            {
                string result;
                switch (tipoDocumento)
                {
                    // Types 1 to 3 are shown as their own digit, and any other int, including the
                    // default 0, is shown as "Vacío".
                    case 1: result = "1"; break;
                    case 2: result = "2"; break;
                    case 3: result = "3"; break;
                    default: result = "Vacío"; break;
                }
                System.Diagnostics.Debug.WriteLine($"✅ Convertidor retornando: '{result}' para tipo {tipoDocumento}");
                return result;
            }
            System.Diagnostics.Debug.WriteLine($"❌ Valor no es int: {value?.GetType()}, retornando 'Vacío'");
            return "Vacío";
        }
        /// <summary>
        /// The converter only works one way. A TwoWay binding that writes back through it would
        /// throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
    }

    public class CategoryFallbackColorConverter : IValueConverter
    {
        public static readonly CategoryFallbackColorConverter Instance = new CategoryFallbackColorConverter();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A true flag gives a pale yellow background (255, 255, 200). False, null or a
            // non-bool value gives white. A new brush is created on every call.
            if (value is bool categoryFromFallback && categoryFromFallback) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 200));
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        }
        /// <summary>
        /// One-way only; ConvertBack throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
    }

    public class DocumentTypeColorConverter : IValueConverter
    {
        public static readonly DocumentTypeColorConverter Instance = new DocumentTypeColorConverter();
        /// <summary>
        /// Uses the same type cases as DocumentTypeDescriptionConverter, so the badge colour
        /// matches the label shown for the same value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int tipoDocumento)
            {
                System.Windows.Media.Color color;
                switch (tipoDocumento)
                {
                    case 1: color = System.Windows.Media.Color.FromRgb(40, 167, 69); break;    // Verde para 1
                    case 2: color = System.Windows.Media.Color.FromRgb(0, 123, 255); break;    // Azul para 2
                    case 3: color = System.Windows.Media.Color.FromRgb(255, 193, 7); break;    // Amarillo para 3
                    // Any int outside 1 to 3, including 0, gets the same red as the "Vacío" label.
                    default: color = System.Windows.Media.Color.FromRgb(220, 53, 69); break;   // Rojo para "Vacío"
                }
                return new System.Windows.Media.SolidColorBrush(color);
            }
            // A non-int value, null included, also gets red, matching the "Vacío" text the
            // description converter returns for it.
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 53, 69));
        }
        /// <summary>
        /// One-way only; ConvertBack throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
    }

    // Clases para el Formato 607
    public class Formato607Periodo { public int Mes { get; set; } public int Ano { get; set; } public DateTime FechaGeneracion { get; set; } public int TotalDocumentos { get; set; } public decimal TotalVentasUSD { get; set; } public decimal TotalVentasLocal { get; set; } public decimal TotalImpuestosUSD { get; set; } public decimal TotalImpuestosLocal { get; set; } }
    /// <summary>
    /// The three breakdown lists start empty and non-null, so callers can add to them right away.
    /// The totals default to 0.
    /// </summary>
    public class Formato607Resumenes { public Formato607Resumenes() { this.TipoComprobante = new List<ResumenTipoComprobante>(); this.TipoPago = new List<ResumenTipoPago>(); this.TipoIngreso = new List<ResumenTipoIngreso>(); } public List<ResumenTipoComprobante> TipoComprobante { get; set; } public List<ResumenTipoPago> TipoPago { get; set; } public List<ResumenTipoIngreso> TipoIngreso { get; set; } public int Documentos { get; set; } public decimal TotalVentas { get; set; } public decimal TotalImpuestos { get; set; } public decimal VentasMonedaExtranjera { get; set; } public decimal ImpuestosMonedaExtranjera { get; set; } }
    /// <summary>
    /// Porcentaje and MontoLocal are plain settable values. Nothing here derives them from
    /// MontoTotal.
    /// </summary>
    public class ResumenTipoComprobante { public string Tipo { get; set; } public string Descripcion { get; set; } public int Cantidad { get; set; } public decimal MontoTotal { get; set; } public decimal MontoLocal { get; set; } public decimal Porcentaje { get; set; } }
    /// <summary>
    /// Holds one row of the summary by payment method: a count, an amount, and the amount in local
    /// currency.
    /// </summary>
    public class ResumenTipoPago { public string MetodoPago { get; set; } public int Cantidad { get; set; } public decimal MontoTotal { get; set; } public decimal MontoLocal { get; set; } }
    /// <summary>
    /// Holds one row of the summary by income type, with the same count and amount fields as the
    /// payment row.
    /// </summary>
    public class ResumenTipoIngreso { public string TipoIngreso { get; set; } public int Cantidad { get; set; } public decimal MontoTotal { get; set; } public decimal MontoLocal { get; set; } }
    /// <summary>
    /// A plain holder; PromedioDocumento, TasaCambioPromedio and CrecimientoVsAnterior are not
    /// computed here and must be filled in by whoever builds the metrics.
    /// </summary>
    public class Formato607Metricas { public int TotalDocumentos { get; set; } public decimal TotalVentasUSD { get; set; } public decimal TotalVentasLocal { get; set; } public decimal TotalImpuestos { get; set; } public decimal PromedioDocumento { get; set; } public decimal TasaCambioPromedio { get; set; } public decimal CrecimientoVsAnterior { get; set; } }
    /// <summary>
    /// Metrics is not initialized and stays null until assigned.
    /// </summary>
    public class Formato607ResumenAnual { public int Mes { get; set; } public int Ano { get; set; } public Formato607Metricas Metricas { get; set; } }
    /// <summary>
    /// Both periods start null. DiferenciaPorcentual is stored as given and is not derived from the
    /// two periods.
    /// </summary>
    public class Formato607Comparativa { public Formato607Periodo PeriodoBase { get; set; } public Formato607Periodo PeriodoComparacion { get; set; } public decimal DiferenciaPorcentual { get; set; } }
    /// <summary>
    /// Holds one ranked entry with its count, amount and share. Porcentaje is stored as given and
    /// not computed from Monto.
    /// </summary>
    public class TopItem { public string Nombre { get; set; } public int Cantidad { get; set; } public decimal Monto { get; set; } public decimal Porcentaje { get; set; } }

    #endregion
}
