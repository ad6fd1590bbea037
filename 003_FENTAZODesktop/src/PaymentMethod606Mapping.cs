/*
 * Holds two mapping records and a catalog of DGII 606 payment forms. The records link QuickBooks
 * payment methods or accounts to a 607 category or a DGII 606 code and label. The catalog turns
 * free-text payment values into one of seven canonical strings. Callers check input with IsValid
 * and store the result of NormalizeOrDefault, so saved values always use the canonical spelling or
 * the chosen default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Mapping entre métodos de pago de QuickBooks y categoría del Formato 607.
    /// </summary>
    public class PaymentMethodMapping
    {
        public int Id { get; set; }
        public string QBPaymentMethodListID { get; set; }
        public string QBPaymentMethodName { get; set; }
        public string Formato607Category { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Sets every string to empty rather than null so callers can read them without null
        /// checks; both timestamps come from the local clock at construction.
        /// </summary>
        public PaymentMethodMapping()
        {
            QBPaymentMethodListID = string.Empty;
            QBPaymentMethodName = string.Empty;
            Formato607Category = string.Empty;
            CreatedAt = DateTime.Now;
            UpdatedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// Mapping entre cuentas de QuickBooks (tabla Accounts) y catálogo DGII 606.
    /// </summary>
    public class PaymentMethod606AccountMapping
    {
        public int Id { get; set; }
        public string AccountListID { get; set; }
        public string AccountName { get; set; }
        public string AccountType { get; set; }
        public string DgiiPaymentCode { get; set; }
        public string DgiiPaymentLabel { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// As in the other mapping, strings start empty and both timestamps use local time when the
        /// object is built.
        /// </summary>
        public PaymentMethod606AccountMapping()
        {
            AccountListID = string.Empty;
            AccountName = string.Empty;
            AccountType = string.Empty;
            DgiiPaymentCode = string.Empty;
            DgiiPaymentLabel = string.Empty;
            CreatedAt = DateTime.Now;
            UpdatedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// Catálogo oficial de formas de pago DGII 606, con alias aceptados.
    /// </summary>
    public static class PaymentMethod606Catalog
    {
        /// <summary>
        /// These seven values are the only canonical outputs NormalizeOrDefault produces from a
        /// match; anything else returned is the caller's default.
        /// </summary>
        public const string Efectivo = "01 - EFECTIVO";
        public const string ChequeTransferenciaDeposito = "02 - CHEQUES/TRANSFERENCIAS/DEPOSITO";
        public const string Tarjeta = "03 - TARJETA CREDITO/DEBITO";
        public const string CompraCredito = "04 - COMPRA A CREDITO";
        public const string Permuta = "05 - PERMUTA";
        public const string NotaCredito = "06 - NOTA DE CREDITO";
        public const string Mixto = "07 - MIXTO";

        /// <summary>
        /// Keeps codes 01 to 07 in order, and All exposes this list read-only.
        /// </summary>
        private static readonly List<string> _all = new List<string>
        {
            Efectivo,
            ChequeTransferenciaDeposito,
            Tarjeta,
            CompraCredito,
            Permuta,
            NotaCredito,
            Mixto
        };

        /// <summary>
        /// Keys are matched ignoring case and accept the bare code, accented and singular
        /// spellings. Both "08" forms and "CUENTAS POR PAGAR" fold into 04, so "cuentas por pagar"
        /// normalizes to "04 - COMPRA A CREDITO".
        /// </summary>
        private static readonly Dictionary<string, string> _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["01"] = Efectivo,
            ["01 - EFECTIVO"] = Efectivo,
            ["02"] = ChequeTransferenciaDeposito,
            ["02 - CHEQUES/TRANSFERENCIAS/DEPOSITO"] = ChequeTransferenciaDeposito,
            ["02 - CHEQUES/TRANSFERENCIAS/DEPÓSITO"] = ChequeTransferenciaDeposito,
            ["02 - CHEQUE/TRANSFERENCIA/DEPOSITO"] = ChequeTransferenciaDeposito,
            ["02 - CHEQUE/TRANSFERENCIA/DEPÓSITO"] = ChequeTransferenciaDeposito,
            ["03"] = Tarjeta,
            ["03 - TARJETA CREDITO/DEBITO"] = Tarjeta,
            ["03 - TARJETA CRÉDITO/DÉBITO"] = Tarjeta,
            ["04"] = CompraCredito,
            ["04 - COMPRA A CREDITO"] = CompraCredito,
            ["04 - COMPRA A CRÉDITO"] = CompraCredito,
            ["05"] = Permuta,
            ["05 - PERMUTA"] = Permuta,
            ["06"] = NotaCredito,
            ["06 - NOTA DE CREDITO"] = NotaCredito,
            ["06 - NOTA DE CRÉDITO"] = NotaCredito,
            ["07"] = Mixto,
            ["07 - MIXTO"] = Mixto,
            ["08"] = CompraCredito,
            ["08 - CUENTAS POR PAGAR"] = CompraCredito,
            ["CUENTAS POR PAGAR"] = CompraCredito
        };

        public static IReadOnlyList<string> All => _all;

        /// <summary>
        /// Only alias keys count after trimming: " 05 " is valid, while "efectivo" is not, because
        /// only "01" or the full label is listed.
        /// </summary>
        public static bool IsValid(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return _aliases.ContainsKey(value.Trim());
        }

        /// <summary>
        /// Blank input returns the default. Otherwise the trimmed value is looked up as an alias,
        /// then in the canonical list. For example, " 03 " gives "03 - TARJETA CREDITO/DEBITO", and
        /// "transferencia" falls back to the default. A null default can therefore return null.
        /// </summary>
        public static string NormalizeOrDefault(string value, string defaultValue = CompraCredito)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            string normalized;
            if (_aliases.TryGetValue(value.Trim(), out normalized))
            {
                return normalized;
            }

            var safeValue = value.Trim();
            var canonical = _all.FirstOrDefault(x => x.Equals(safeValue, StringComparison.OrdinalIgnoreCase));
            return canonical ?? defaultValue;
        }
    }
}
