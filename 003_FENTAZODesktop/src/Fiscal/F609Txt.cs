/*
 * Writes an exportable F609Result as pipe-separated text: a header line "609|RNC|period|count"
 * followed by one line of 13 fields per record, with CRLF between lines and none at the end. Build
 * refuses any result whose CanExport is false.
 */
using System;
using System.Globalization;
using System.Text;

namespace FENTAZO_Desktop.Fiscal
{
    /// <summary>
    /// Escritura del TXT del formato 609 — Norma 07-2018.
    /// </summary>
    public static class F609Txt
    {
        /// <summary>DGII_F_609_RNC_AAAAMM.txt</summary>
        public static string FileName(F609Result result) => $"DGII_F_609_{result.CompanyRnc}_{result.Period}.txt";

        public static string Build(F609Result result)
        {
            if (!result.CanExport)
            {
                throw new InvalidOperationException("El 609 tiene errores o está vacío; corríjalos antes de generar el TXT.");
            }

            var sb = new StringBuilder();
            // The count in the header is the number of record lines that follow.
            sb.Append($"609|{result.CompanyRnc}|{result.Period}|{result.Records.Count}");

            foreach (var r in result.Records)
            {
                // The line break is written before each record, so the text has no trailing
                // newline.
                sb.Append("\r\n");
                // The retention date is written only when ISR was withheld and a date exists;
                // otherwise that field is empty.
                sb.Append(string.Join("|", new[]
                {
                    r.Name,
                    r.TaxIdType.ToString(CultureInfo.InvariantCulture),
                    r.TaxId,
                    r.CountryCode,
                    r.ServiceCode.ToString(CultureInfo.InvariantCulture),
                    r.DetailCode.ToString(CultureInfo.InvariantCulture),
                    r.RelatedParty ? "1" : "0",
                    r.DocumentNumber,
                    r.DocumentDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                    Amount(r.InvoicedAmount),
                    r.IsrWithheld > 0m && r.RetentionDate.HasValue ? r.RetentionDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty,
                    Amount(r.PresumedIncome),
                    Amount(r.IsrWithheld)
                }));
            }

            return sb.ToString();
        }

        // Los montos se informan con dos decimales y punto decimal.
        private static string Amount(decimal value) => FiscalMoney.Round(value).ToString("0.00", CultureInfo.InvariantCulture);
    }
}
