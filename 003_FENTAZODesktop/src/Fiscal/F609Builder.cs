/*
 * Turns per-payment expense data and per-vendor settings into the records of the 609 filing for
 * one month, collecting blocking errors on the result and errors and warnings on each record.
 * Build keeps only sources whose vendor is configured as foreign and whose payment falls in the
 * period, orders them, and passes each to BuildRecord. BuildRecord converts amounts to RD$ with
 * the transaction's rate and separates withheld ISR from invoiced lines, then runs Validate for
 * errors and Review for warnings. FromRecords skips that pipeline and wraps records that are
 * already built. Both paths run ValidateHeader and the record-count limit on the shared
 * F609Result, which F609Txt later writes out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Báscula del 609: de las transacciones y la configuración de proveedores
    /// extranjeros construye los registros para el TXT.
    /// </summary>
    public static class F609Builder
    {
        /// <summary>
        /// Recibe ya las líneas de gasto de cada pago y la configuración. Los montos se
        /// convierten a RD$ con la tasa de cada transacción. El ISR retenido son las
        /// líneas de las cuentas de retención configuradas por el usuario.
        /// </summary>
        public static F609Result Build(
            int year,
            int month,
            string companyRnc,
            IEnumerable<F609Source> sources,
            IDictionary<string, F609VendorConfig> vendors,
            ICollection<string> isrAccounts)
        {
            // The header is filled first because ValidateHeader and BuildRecord read CompanyRnc,
            // Year, Month and Ir17Version from it; CompanyRnc keeps only digits, so "1-01-23456-7"
            // becomes "101234567".
            var result = new F609Result
            {
                Year = year,
                Month = month,
                CompanyRnc = Digits(companyRnc),
                Ir17Version = IR17CalculationService.SelectRuleSet(year, month)
            };

            // Null vendor or ISR-account collections become empty ones so later lookups need no
            // null checks; with an empty vendor map every source is skipped.
            vendors = vendors ?? new Dictionary<string, F609VendorConfig>();
            isrAccounts = isrAccounts ?? new List<string>();
            ValidateHeader(result);

            // With no ISR accounts, no line is treated as ISR, so every line counts as invoiced
            // and withheld stays 0; this is only a warning, not an error.
            if (isrAccounts.Count == 0)
            {
                result.Warnings.Add("No hay cuentas de retención de ISR marcadas en la configuración del 609: el ISR retenido saldrá en cero.");
            }

            // Null sources are dropped, and ordering by payment date then TxnID keeps record
            // order, and thus TXT line order, the same for the same input.
            foreach (var source in (sources ?? Enumerable.Empty<F609Source>())
                     .Where(s => s != null)
                     .OrderBy(s => s.PaymentDate)
                     .ThenBy(s => s.TxnID))
            {
                // A source is reported only when its vendor ListID is in the map and flagged
                // foreign; the empty-ID test runs first, so TryGetValue is never called with an
                // empty ID.
                if (string.IsNullOrEmpty(source.VendorListID)
                    || !vendors.TryGetValue(source.VendorListID, out var vendor)
                    || !vendor.IsForeign)
                {
                    continue; // local, o extranjero sin configurar
                }

                // The period test uses PaymentDate, not DocumentDate, so a document dated in an
                // earlier month but paid in this one is included.
                if (source.PaymentDate.Year != year || source.PaymentDate.Month != month)
                {
                    continue; // pagado fuera del período
                }

                result.Records.Add(BuildRecord(result, source, vendor, isrAccounts));
            }

            // Going over the limit adds a blocking error; all records are kept, nothing is
            // truncated.
            if (result.Records.Count > 5000)
            {
                result.BlockingErrors.Add($"El 609 admite hasta {5000:N0} registros por archivo; hay {result.Records.Count:N0}.");
            }

            // An empty result is only a warning here; F609Txt.Build refuses it through CanExport.
            if (result.Records.Count == 0)
            {
                result.Warnings.Add($"No hay pagos a proveedores del exterior en {month:00}/{year}. Si no los hubo, no se envía el 609.");
            }

            return result;
        }

        /// <summary>
        /// Arma un 609 a partir de registros ya construidos.
        /// </summary>
        public static F609Result FromRecords(int year, int month, string companyRnc, IEnumerable<F609Record> records)
        {
            // Records are used as given: no filtering, conversion, Validate or Review runs on
            // them, only the header checks and the count limit. A null sequence gives an empty
            // list.
            var result = new F609Result
            {
                Year = year,
                Month = month,
                CompanyRnc = Digits(companyRnc),
                Ir17Version = IR17CalculationService.SelectRuleSet(year, month),
                Records = (records ?? Enumerable.Empty<F609Record>()).ToList()
            };
            ValidateHeader(result);
            if (result.Records.Count > 5000)
            {
                result.BlockingErrors.Add($"El 609 admite hasta {5000:N0} registros por archivo; hay {result.Records.Count:N0}.");
            }
            return result;
        }

        private static F609Record BuildRecord(
            F609Result result,
            F609Source source,
            F609VendorConfig vendor,
            ICollection<string> isrAccounts)
        {
            // A missing, zero or negative exchange rate becomes 1, so amounts are taken as already
            // in RD$, and Review then adds no conversion warning.
            decimal rate = source.ExchangeRate > 0 ? source.ExchangeRate : 1m;

            // A line counts as ISR when either its account ListID or its full account name appears
            // in isrAccounts.
            bool IsIsr(F609SourceLine l) => isrAccounts.Contains(l.AccountListID ?? string.Empty)
                || isrAccounts.Contains(l.AccountFullName ?? string.Empty);

            // Example: lines of 1000 and an ISR line of -270 at rate 60 give normal 1000 and
            // withheld 270 (the absolute value of the ISR sum), which FiscalMoney.Round then turns
            // into 60000 and 16200.
            decimal normal = source.Lines.Where(l => !IsIsr(l)).Sum(l => l.Amount);
            decimal withheld = Math.Abs(source.Lines.Where(IsIsr).Sum(l => l.Amount));

            // The IR-17 box comes from the vendor's own box if set, else the detail code's catalog
            // box, else 10, mapped through Ir17BoxFor for the selected rule set. If no concept has
            // that number, or there is no rule set, Rate is 0 and Review skips its rate check.
            var detail = F609Catalog.Detail(vendor.DetailCode);
            var box = F609Catalog.Ir17BoxFor(vendor.Ir17Box ?? (detail?.Ir17Box ?? 10), result.Ir17Version);
            var concept = IR17CalculationService.Concepts.FirstOrDefault(c => c.Number == box);

            // The vendor's legal name wins over the QuickBooks name, and the document number falls
            // back to TxnID when RefNumber is blank.
            var record = new F609Record
            {
                SourceTxnID = source.TxnID,
                TxnType = source.TxnType,
                VendorListID = source.VendorListID,
                Name = F609Catalog.Clean(string.IsNullOrWhiteSpace(vendor.LegalName) ? source.VendorName : vendor.LegalName, 50),
                TaxIdType = vendor.TaxIdType,
                TaxId = F609Catalog.CleanId(vendor.TaxId, 50),
                CountryCode = (vendor.CountryCode ?? string.Empty).Trim(),
                ServiceCode = detail?.Service ?? 0,
                DetailCode = vendor.DetailCode,
                RelatedParty = vendor.RelatedParty,
                DocumentNumber = F609Catalog.Clean(string.IsNullOrWhiteSpace(source.RefNumber) ? source.TxnID : source.RefNumber, 30),
                DocumentDate = source.DocumentDate,
                InvoicedAmount = FiscalMoney.Round(normal * rate),
                IsrWithheld = FiscalMoney.Round(withheld * rate),
                RetentionDate = source.PaymentDate,
                Ir17Box = box,
                Rate = concept == null || (object)result.Ir17Version == null
                    ? 0m
                    : concept.RateFor(result.Ir17Version),
                CurrencyCode = source.CurrencyCode,
                ExchangeRate = rate
            };

            // Presumed income equals the invoiced amount only when ISR was withheld; otherwise it
            // is 0.
            record.PresumedIncome = record.IsrWithheld > 0m ? record.InvoicedAmount : 0m;

            // Validate runs only after PresumedIncome is set, because its range and sign checks
            // read it.
            Validate(record, result);
            Review(record, source, vendor);
            return record;
        }

        /// <summary>
        /// 999999999.99 is the largest amount that fits in 12 characters when written with two
        /// decimals.
        /// </summary>
        private static readonly decimal MaxAmount = 999_999_999.99m;

        private static void Validate(F609Record r, F609Result result)
        {
            // The number opening each message is the position of the field in the TXT record line,
            // from 1 (name) to 13 (ISR withheld).
            if (r.Name.Length == 0) r.Errors.Add("1. Nombre o razón social en blanco.");
            if (r.TaxIdType != 1 && r.TaxIdType != 2) r.Errors.Add("2. Tipo de ID tributaria inválido.");
            if (r.TaxId.Length == 0) r.Errors.Add("3. ID tributaria en blanco (pasaporte o NIT del exterior en la ficha del proveedor).");
            if (F609Catalog.Country(r.CountryCode) == null) r.Errors.Add("4. País de destino no está en la lista ISO 3166 de la DGII.");
            if (r.ServiceCode == 0 || F609Catalog.Detail(r.DetailCode) == null) r.Errors.Add("5-6. Tipo y detalle del servicio adquirido sin asignar.");
            if (r.DocumentNumber.Length == 0) r.Errors.Add("8. Número de documento en blanco.");
            // DateTime.MinValue is what F609QbParser.Date returns for a missing or unparseable
            // TxnDate.
            if (r.DocumentDate == DateTime.MinValue) r.Errors.Add("9. Fecha de documento en blanco.");
            if (r.InvoicedAmount <= 0m) r.Errors.Add("10. El monto facturado debe ser mayor que cero.");
            if (r.InvoicedAmount > MaxAmount || r.PresumedIncome > MaxAmount || r.IsrWithheld > MaxAmount) r.Errors.Add("10-13. Un monto supera los 12 caracteres que admite el formato.");
            // Whenever ISR is withheld, the retention date must fall in the filing month. For
            // Build records it is PaymentDate, which is already filtered, so this mainly catches
            // records passed to FromRecords.
            if (r.IsrWithheld > 0m && (!r.RetentionDate.HasValue || r.RetentionDate.Value.Year != result.Year || r.RetentionDate.Value.Month != result.Month))
            {
                r.Errors.Add($"11. La fecha de retención del ISR no corresponde al período {result.Period}.");
            }
            if (r.IsrWithheld < 0m || r.PresumedIncome < 0m) r.Errors.Add("12-13. La renta presunta y el ISR no pueden ser negativos.");
        }

        /// <summary>
        /// Review adds only warnings to the record; nothing it finds blocks export.
        /// </summary>
        private static void Review(F609Record r, F609Source source, F609VendorConfig vendor)
        {
            string original = (string.IsNullOrWhiteSpace(vendor.LegalName) ? source.VendorName : vendor.LegalName) ?? string.Empty;
            // The name is cleaned with a 500-character limit, so truncation to 50 does not trigger
            // this; any other change Clean makes to the trimmed original does.
            if (original.Length > 0 && !string.Equals(F609Catalog.Clean(original, 500), original.Trim(), StringComparison.Ordinal))
            {
                r.Warnings.Add($"El nombre se envía sin tildes ni signos: «{r.Name}».");
            }

            // Because of the else-if, the rate check runs only when ISR is nonzero or the invoiced
            // amount is not positive. Example: rate 0.27 and presumed income 60000 expect 16200; a
            // withholding of 16200.50 passes, but 16100 warns.
            if (r.IsrWithheld == 0m && r.InvoicedAmount > 0m)
            {
                r.Warnings.Add("Sin ISR retenido: confirme que el pago está exento o bajo convenio (R9C).");
            }
            else if (r.Rate > 0m && Math.Abs(r.IsrWithheld - FiscalMoney.Round(r.PresumedIncome * r.Rate)) > 1m)
            {
                r.Warnings.Add($"El ISR retenido no es el {(r.Rate * 100m).ToString("0.##", CultureInfo.InvariantCulture)} % de la renta presunta (casilla {r.Ir17Box} del IR-17).");
            }

            // Fires for bills paid more than one cent short of their document total.
            if (source.TxnType == "Bill" && source.PaidAmount.HasValue && source.DocumentTotal.HasValue
                && source.PaidAmount.Value + 0.01m < source.DocumentTotal.Value)
            {
                r.Warnings.Add("Pago parcial de la factura: se reporta el monto completo del documento.");
            }

            if (r.ExchangeRate != 1m)
            {
                r.Warnings.Add($"Convertido a RD$ con la tasa {r.ExchangeRate.ToString("0.####", CultureInfo.InvariantCulture)} de la transacción ({r.CurrencyCode}).");
            }

            // Publicidad desde julio 2026 se reparte entre el 10 % (casilla 10) y el 15 %
            // en línea (casilla 23).
            if (r.DetailCode == 52 && r.Ir17Box == 10)
            {
                r.Warnings.Add("Publicidad: si es publicidad en línea, desde julio 2026 va en la casilla 23 del IR-17 al 15 %. Ajuste la casilla en la ficha del proveedor.");
            }
        }

        /// <summary>
        /// A 9-digit number is checked as an RNC and an 11-digit one as a cédula; any other length,
        /// including empty, is always a blocking error.
        /// </summary>
        private static void ValidateHeader(F609Result result)
        {
            string rnc = result.CompanyRnc;
            if ((rnc.Length == 9 ? !HAnnexValidator.IsValidRnc(rnc) : rnc.Length == 11 ? !HAnnexValidator.IsValidCedula(rnc) : true))
            {
                result.BlockingErrors.Add("El RNC o la cédula de la empresa (Ajustes de empresa) no es válido; la DGII verifica el dígito.");
            }
            if (result.Year < 2018 || (result.Year == 2018 && result.Month < 5))
            {
                result.BlockingErrors.Add("El formato 609 de la Norma 07-2018 aplica desde mayo 2018.");
            }
        }

        private static string Digits(string value) => new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }
}
