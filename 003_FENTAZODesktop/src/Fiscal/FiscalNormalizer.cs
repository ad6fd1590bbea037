/*
 * Turns source sale and purchase documents into FiscalTransaction records and collects them, with
 * warnings and blocking errors, in a FiscalNormalizationResult. Normalize sends each document
 * through Map, which normalizes the NCF, kind, payment method and income category and rounds every
 * amount. Normalize then drops repeated TxnIDs, zeroes voided documents, forces credit amounts
 * negative, recomputes Total and checks the NCF format. The public helpers keep no shared state,
 * and each Normalize call builds its own lookup sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Convierte los documentos de origen (ventas y compras) en transacciones fiscales normalizadas,
    /// aplicando anulaciones, signos de notas de crédito y validación de NCF.
    /// </summary>
    public static class FiscalNormalizer
    {
        public static FiscalNormalizationResult Normalize(IEnumerable<FiscalSourceDocument> sources, IEnumerable<string> voidedNcfs)
        {
            var result = new FiscalNormalizationResult();
            // Voided NCFs are normalized the same way as transaction NCFs so that formatting
            // differences still match, for example "b01-0000 0001" becomes "B0100000001". Entries
            // that normalize to empty are dropped, and a null list counts as empty.
            var voided = new HashSet<string>(
                (voidedNcfs ?? Enumerable.Empty<string>()).Select(NormalizeNcf).Where(v => v.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            // The key joins direction and TxnID, so the same TxnID may appear once as a sale and
            // once as a purchase.
            var seenTxns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var src in sources ?? Enumerable.Empty<FiscalSourceDocument>())
            {
                if (src == null)
                {
                    result.Warnings.Add("Se omitió un documento nulo.");
                    continue;
                }

                var tx = Map(src);

                var txnKey = tx.Direction.ToString() + "|" + tx.SourceTxnId;
                // The first document with a given key wins; any later one is excluded before
                // voiding or sign handling runs.
                if (!seenTxns.Add(txnKey))
                {
                    result.Warnings.Add("TxnID duplicado excluido del cálculo: " + tx.SourceTxnId);
                    continue;
                }

                // A document counts as voided if its normalized NCF is in the 608 list, if its own
                // flag is set, or if its status text reads as cancelled.
                if (voided.Contains(tx.Ncf) || src.IsVoided || IsVoidStatus(src.Status))
                {
                    tx.IsVoided = true;
                    tx.Kind = FiscalDocumentKind.Voided;
                    // Only subtotal, ITBIS, total and payments are cleared here; withholding and
                    // goods/services amounts keep their mapped values.
                    tx.Subtotal = 0m;
                    tx.Itbis = 0m;
                    tx.Total = 0m;
                    tx.PaymentAmounts.Clear();
                    tx.Warnings.Add("Comprobante anulado (608 o estado). No entra en la base imponible.");
                }

                // This runs after voiding, so a voided credit stays at zero: -Abs(0) is 0 and the
                // recomputed Total is 0.
                if (tx.IsCredit)
                {
                    // Abs before negation makes the source sign irrelevant, so a subtotal of 100
                    // or -100 both become -100.
                    tx.Subtotal = -Math.Abs(tx.Subtotal);
                    tx.Itbis = -Math.Abs(tx.Itbis);
                    tx.GoodsAmount = -Math.Abs(tx.GoodsAmount);
                    tx.ServicesAmount = -Math.Abs(tx.ServicesAmount);
                    tx.ItbisWithheld = -Math.Abs(tx.ItbisWithheld);
                    tx.IsrWithheld = -Math.Abs(tx.IsrWithheld);
                    tx.ItbisCost = -Math.Abs(tx.ItbisCost);
                    tx.ItbisProportional = -Math.Abs(tx.ItbisProportional);
                    tx.ItbisAdvance = -Math.Abs(tx.ItbisAdvance);
                    // Total is rebuilt from the negated parts: subtotal -100 and ITBIS -18 give
                    // -118. Withholdings are not part of Total.
                    tx.Total = FiscalMoney.Round(tx.Subtotal + tx.Itbis);
                    tx.PaymentAmounts = tx.PaymentAmounts.ToDictionary(p => p.Key, p => -Math.Abs(p.Value));
                }
                else if (!tx.IsVoided)
                {
                    // Map does not copy a total from the source, so Total for ordinary documents
                    // comes only from this sum.
                    tx.Total = FiscalMoney.Round(tx.Subtotal + tx.Itbis);
                }

                // An invalid sale NCF blocks the result, while an invalid purchase NCF only warns,
                // and adjustments are exempt. Voided documents skip both checks.
                if (tx.Direction == FiscalDirection.Sale && !tx.IsVoided
                    && !IsValidNcf(tx.Ncf))
                {
                    var warn = "NCF de venta inválido o ausente en TxnID " + tx.SourceTxnId + ".";
                    tx.Warnings.Add(warn);
                    result.BlockingErrors.Add(warn);
                }
                else if (tx.Direction == FiscalDirection.Purchase && !tx.IsVoided
                    && !IsValidNcf(tx.Ncf) && tx.Kind != FiscalDocumentKind.Adjustment)
                {
                    tx.Warnings.Add("NCF de compra ausente o inválido en TxnID " + tx.SourceTxnId + ".");
                    // The purchase warning is added to the result here, so the de-duplicating
                    // AddRange below does not add it again.
                    result.Warnings.Add(tx.Warnings.Last());
                }

                if (tx.LegalTip != 0m)
                {
                    tx.Warnings.Add("La propina legal permanece separada y no se trata como retención de renta.");
                }

                result.Transactions.Add(tx);
                // Messages already present in the result warnings are skipped, so a repeated text
                // such as the void notice appears there once.
                result.Warnings.AddRange(tx.Warnings.Where(w => !result.Warnings.Contains(w)));
            }

            // This is checked once after the loop and uses the normalized set, so a list holding
            // only blank entries also triggers it.
            if (voided.Any() == false)
            {
                result.Warnings.Add("No hay comprobantes 608 persistidos para conciliar anulaciones.");
            }

            return result;
        }

        /// <summary>
        /// Clasifica un documento según el tipo indicado en su encabezado y su dirección.
        /// </summary>
        public static FiscalDocumentKind Classify(string documentType, FiscalDirection direction)
        {
            var t = (documentType ?? string.Empty).Trim().ToUpperInvariant();
            // Vendor credits are tested before the generic CREDIT match, which would otherwise
            // catch them. "NOTA DE CREDITO" becomes VendorCredit only on purchases; on a sale it
            // falls through to CreditMemo.
            if (t.Contains("VENDORCREDIT") || t.Contains("CREDITO PROVEEDOR") || (t.Contains("NOTA DE CREDITO") && direction == FiscalDirection.Purchase))
                return FiscalDocumentKind.VendorCredit;
            // The matches are substrings anywhere in the type, so a text containing "B04" or "E34"
            // counts as a credit. Purchases map to DebitMemo and sales to CreditMemo.
            if (t.Contains("CREDIT") || t.Contains("CRÉDITO") || t.Contains("CREDITO") || t.Contains("B04") || t.Contains("E34"))
                return direction == FiscalDirection.Purchase ? FiscalDocumentKind.DebitMemo : FiscalDocumentKind.CreditMemo;
            if (t.Contains("DEBIT") || t.Contains("DÉBITO") || t.Contains("DEBITO"))
                return FiscalDocumentKind.DebitMemo;
            if (t.Contains("SALESRECEIPT") || t.Contains("RECIBO"))
                return FiscalDocumentKind.SalesReceipt;
            // The fallback kind depends only on direction: purchases become Bill, sales become
            // Invoice.
            if (direction == FiscalDirection.Purchase)
                return FiscalDocumentKind.Bill;
            return FiscalDocumentKind.Invoice;
        }

        public static string NormalizeNcf(string ncf)
        {
            if (string.IsNullOrWhiteSpace(ncf)) return string.Empty;
            // Keeps only letters and digits, so "e31-0000000001" becomes "E310000000001".
            var chars = ncf.Where(char.IsLetterOrDigit).ToArray();
            return new string(chars).ToUpperInvariant();
        }

        public static string Prefix(string ncf)
        {
            var n = NormalizeNcf(ncf);
            // Prefix works on the normalized form, so "B01-00000001" gives "B01".
            if (n.Length < 3) return string.Empty;
            return n.Substring(0, 3);
        }

        public static bool IsValidNcf(string ncf)
        {
            var n = NormalizeNcf(ncf);
            // A valid NCF has 11 or 13 characters, starts with B or E and has only digits after
            // that. "B0100000001" passes; "B01ABC00001" fails.
            if (n.Length != 11 && n.Length != 13) return false;
            if (n[0] != 'B' && n[0] != 'E') return false;
            return n.Skip(1).All(char.IsDigit);
        }

        public static string NormalizePayment(string paymentMethod)
        {
            // Checks run in order and match substrings, so "TARJETA DE CREDITO" and "CREDIT CARD"
            // both give "tarjeta" because card is tested before CRED. Transfers and deposits are
            // grouped with cheque.
            var s = (paymentMethod ?? string.Empty).ToUpperInvariant();
            if (s.Contains("EFECT") || s.Contains("CASH")) return "efectivo";
            if (s.Contains("CHEQU") || s.Contains("TRANSF") || s.Contains("DEPOS") || s.Contains("CHECK")) return "cheque";
            if (s.Contains("TARJ") || s.Contains("CARD")) return "tarjeta";
            if (s.Contains("CRED")) return "credito";
            if (s.Contains("BONO") || s.Contains("GIFT") || s.Contains("CERT")) return "bono";
            if (s.Contains("PERM")) return "permuta";
            // Blank input and unrecognized text both end in "otras".
            if (string.IsNullOrWhiteSpace(s)) return "otras";
            return "otras";
        }

        public static string NormalizeIncome(string category)
        {
            var s = (category ?? string.Empty).Trim().ToUpperInvariant();
            // A leading code counts only with exactly two digits, so "01 - Ventas" maps by code
            // but "012" does not. A code outside 01–06 falls through to the text checks.
            var two = s.Length >= 2 && char.IsDigit(s[0]) && char.IsDigit(s[1]) && (s.Length == 2 || !char.IsDigit(s[2]));
            if (two)
            {
                switch (s.Substring(0, 2))
                {
                    case "01": return "operaciones";
                    case "02": return "financieros";
                    case "03": return "extraordinarios";
                    case "04": return "arrendamientos";
                    case "05": return "activos";
                    case "06": return "otros";
                }
            }
            // "NO FINANC" must be tested before "FINANC", otherwise "NO FINANCIEROS" would map to
            // financieros.
            if (s.Contains("NO FINANC")) return "operaciones";
            if (s.Contains("FINANC")) return "financieros";
            if (s.Contains("EXTRA")) return "extraordinarios";
            if (s.Contains("ARREND") || s.Contains("ALQUIL")) return "arrendamientos";
            if (s.Contains("ACTIVO")) return "activos";
            if (s.Contains("OTRO")) return "otros";
            if (s.Contains("EXENT")) return "exentos";
            // Text that matches nothing but is not blank defaults to "operaciones".
            if (string.IsNullOrWhiteSpace(s) || s.Contains("NINGUNO")) return "ninguno";
            return "operaciones";
        }

        private static FiscalTransaction Map(FiscalSourceDocument s)
        {
            // When the document's own NCF is blank, the modified NCF is used, and both NcfPrefix
            // and the void lookup rely on it.
            var ncf = NormalizeNcf(string.IsNullOrWhiteSpace(s.Ncf) ? s.ModifiedNcf : s.Ncf);
            var kind = Classify(s.DocumentType, s.Direction);
            // Amounts are rounded through FiscalMoney.Round, zero payment entries are dropped and
            // null strings become empty. Total is left for Normalize to compute.
            return new FiscalTransaction
            {
                SourceTxnId = s.SourceTxnId ?? string.Empty,
                Direction = s.Direction,
                Kind = kind,
                TxnDate = s.TxnDate,
                RelatedDocumentDate = s.RelatedDocumentDate,
                Ncf = ncf,
                NcfPrefix = Prefix(ncf),
                CounterpartyTaxId = s.CounterpartyTaxId ?? string.Empty,
                CounterpartyName = s.CounterpartyName ?? string.Empty,
                IncomeCategory = NormalizeIncome(s.IncomeCategory),
                PaymentMethod = NormalizePayment(s.PaymentMethod),
                PaymentAmounts = s.PaymentAmounts == null
                    ? new Dictionary<string, decimal>()
                    : s.PaymentAmounts.Where(p => p.Value != 0m)
                        .ToDictionary(p => p.Key, p => FiscalMoney.Round(p.Value)),
                Subtotal = FiscalMoney.Round(s.Subtotal),
                Itbis = FiscalMoney.Round(s.Itbis),
                ItbisWithheld = FiscalMoney.Round(s.ItbisWithheld),
                ItbisPerceived = FiscalMoney.Round(s.ItbisPerceived),
                IsrWithheld = FiscalMoney.Round(s.IsrWithheld),
                IsrPerceived = FiscalMoney.Round(s.IsrPerceived),
                Isc = FiscalMoney.Round(s.Isc),
                OtherTaxes = FiscalMoney.Round(s.OtherTaxes),
                LegalTip = FiscalMoney.Round(s.LegalTip),
                GoodsAmount = FiscalMoney.Round(s.GoodsAmount),
                ServicesAmount = FiscalMoney.Round(s.ServicesAmount),
                ItbisCost = FiscalMoney.Round(s.ItbisCost),
                ItbisProportional = FiscalMoney.Round(s.ItbisProportional),
                ItbisAdvance = FiscalMoney.Round(s.ItbisAdvance),
                IsrRetentionType = s.IsrRetentionType ?? string.Empty,
                Status = s.Status ?? string.Empty,
                AccountFullName = s.AccountFullName ?? string.Empty
            };
        }

        private static bool IsVoidStatus(string status)
        {
            // Matches substrings regardless of case, so statuses such as "Anulada", "Voided" or
            // "Cancelled" all count as void.
            var s = (status ?? string.Empty).ToUpperInvariant();
            return s.Contains("ANUL") || s.Contains("VOID") || s.Contains("CANCEL");
        }
    }
}
