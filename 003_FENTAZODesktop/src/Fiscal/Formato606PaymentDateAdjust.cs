/*
 * Moves the automatically derived payment date of 606 records that carry a retention so it is
 * neither missing nor earlier than the document date. Apply walks Formato606PaymentDateState rows,
 * calls Evaluate on each and writes the reason, and any new payment date, back onto the row in
 * place. Each changed row adds one item and one reason count to the returned
 * Formato606PaymentDateAdjustments. DescribeReason turns a reason into display text. Rows with a
 * manual payment date, no positive retention or no usable document date are never changed.
 */
using System;
using System.Collections.Generic;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Mutable input for Apply, which overwrites PaymentDate and Reason on each row it evaluates.
    /// </summary>
    public sealed class Formato606PaymentDateState
    {
        public string Key { get; set; }
        public string DisplayRef { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime TxnDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public decimal ItbisRetained { get; set; }
        public decimal IsrRetentionAmount { get; set; }
        /// <summary>
        /// When true, Evaluate returns None and the payment date is kept whatever it holds.
        /// </summary>
        public bool PaymentDateIsManual { get; set; }
        public Formato606PaymentDateAdjustReason Reason { get; set; }
    }

    public sealed class Formato606PaymentDateAdjustmentItem
    {
        public string Key { get; set; }
        public string DisplayRef { get; set; }
        public Formato606PaymentDateAdjustReason Reason { get; set; }
        public DateTime PreviousPaymentDate { get; set; }
        public DateTime NewPaymentDate { get; set; }
    }

    public sealed class Formato606PaymentDateAdjustments
    {
        /// <summary>
        /// One item per changed row, in the order of the input list.
        /// </summary>
        public List<Formato606PaymentDateAdjustmentItem> Items { get; } = new List<Formato606PaymentDateAdjustmentItem>();
        /// <summary>
        /// Evaluate returns only None or one of the two adjustment reasons, so the two counts
        /// always add up to Items.Count.
        /// </summary>
        public int MissingPaymentDateCount { get; set; }
        public int PaymentBeforeDocumentCount { get; set; }

        public bool HasAdjustments => Items.Count > 0;
    }

    public static class Formato606PaymentDateRules
    {
        /// <summary>
        /// Only positive amounts count: a row whose retentions are 0 or negative, such as -50 on a
        /// signed credit note, is treated as having none.
        /// </summary>
        public static bool HasRetention(decimal itbisRetained, decimal isrRetentionAmount)
        {
            return itbisRetained > 0m || isrRetentionAmount > 0m;
        }

        /// <summary>
        /// Also used to test document and transaction dates, not just payment dates.
        /// </summary>
        public static bool IsMissingPaymentDate(DateTime paymentDate)
        {
            return paymentDate == default(DateTime) || paymentDate == DateTime.MinValue;
        }

        /// <summary>
        /// Fecha del comprobante fiscal (factura/NC). TxnDate es inicio de mes en QBO; preferir DocumentDate real.
        /// </summary>
        public static DateTime ResolveDocumentDate(DateTime documentDate, DateTime txnDate)
        {
            // Time of day is dropped; DocumentDate wins over TxnDate, and when both are unset
            // MinValue is returned, which Evaluate treats as missing.
            if (!IsMissingPaymentDate(documentDate))
                return documentDate.Date;
            if (!IsMissingPaymentDate(txnDate))
                return txnDate.Date;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Solo adelanta la fecha cuando hay retención: sin pago → fecha del documento;
        /// pago anterior al documento (anticipo) → se iguala a la fecha del documento.
        /// No altera pagos en o después del documento (pagos parciales o posteriores).
        /// </summary>
        public static Formato606PaymentDateAdjustReason Evaluate(
            bool paymentDateIsManual,
            decimal itbisRetained,
            decimal isrRetentionAmount,
            DateTime documentDate,
            DateTime txnDate,
            DateTime paymentDate,
            out DateTime newPaymentDate)
        {
            // Starts as the input date, so every None outcome hands back the date unchanged.
            newPaymentDate = paymentDate;

            if (paymentDateIsManual)
                return Formato606PaymentDateAdjustReason.None;

            var retention = itbisRetained;
            var isr = isrRetentionAmount;
            if (!HasRetention(retention, isr))
                return Formato606PaymentDateAdjustReason.None;

            var doc = ResolveDocumentDate(documentDate, txnDate);
            if (IsMissingPaymentDate(doc))
                return Formato606PaymentDateAdjustReason.None;

            if (IsMissingPaymentDate(paymentDate))
            {
                newPaymentDate = doc;
                return Formato606PaymentDateAdjustReason.MissingPaymentDateWithRetention;
            }

            // Compared by date only: a document on day 10 with payment on day 5 moves the payment
            // to day 10, while a payment on day 10 at a later hour or on day 12 is left as is.
            if (paymentDate.Date < doc.Date)
            {
                newPaymentDate = doc;
                return Formato606PaymentDateAdjustReason.PaymentBeforeDocumentWithRetention;
            }

            return Formato606PaymentDateAdjustReason.None;
        }

        public static Formato606PaymentDateAdjustments Apply(IList<Formato606PaymentDateState> rows)
        {
            var result = new Formato606PaymentDateAdjustments();
            // Null or empty input gives an empty result with both counts at zero.
            if (rows == null || rows.Count == 0) return result;

            foreach (var row in rows)
            {
                if (row == null) continue;

                var previous = row.PaymentDate;
                var reason = Evaluate(
                    row.PaymentDateIsManual,
                    row.ItbisRetained,
                    row.IsrRetentionAmount,
                    row.DocumentDate,
                    row.TxnDate,
                    row.PaymentDate,
                    out var newDate);

                // Reason is written even when it is None, so running Apply again over adjusted
                // rows resets their Reason, because their dates now match the document.
                row.Reason = reason;
                if (reason == Formato606PaymentDateAdjustReason.None)
                    continue;

                row.PaymentDate = newDate;
                result.Items.Add(new Formato606PaymentDateAdjustmentItem
                {
                    Key = row.Key,
                    DisplayRef = string.IsNullOrWhiteSpace(row.DisplayRef) ? row.Key : row.DisplayRef,
                    Reason = reason,
                    PreviousPaymentDate = previous,
                    NewPaymentDate = newDate
                });

                if (reason == Formato606PaymentDateAdjustReason.MissingPaymentDateWithRetention)
                    result.MissingPaymentDateCount++;
                else if (reason == Formato606PaymentDateAdjustReason.PaymentBeforeDocumentWithRetention)
                    result.PaymentBeforeDocumentCount++;
            }

            return result;
        }

        /// <summary>
        /// Spanish text for the two adjustment reasons and an empty string for None or any other
        /// value.
        /// </summary>
        public static string DescribeReason(Formato606PaymentDateAdjustReason reason)
        {
            switch (reason)
            {
                case Formato606PaymentDateAdjustReason.MissingPaymentDateWithRetention:
                    return "Sin fecha de pago → se usó la del comprobante";
                case Formato606PaymentDateAdjustReason.PaymentBeforeDocumentWithRetention:
                    return "Pago anterior al comprobante (anticipo) → se igualó al comprobante";
                default:
                    return string.Empty;
            }
        }
    }
}
