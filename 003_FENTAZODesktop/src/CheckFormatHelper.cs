using System;
using System.Globalization;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Helper class for formatting check amounts and dates
    /// </summary>
    public static class CheckFormatHelper
    {
        /// <summary>
        /// Format amount as Dominican Peso currency
        /// </summary>
        public static string FormatCurrency(decimal amount)
        {
            // Same output as RetentionLetterGenerator.FormatCurrency, and just as
            // culture-dependent.
            return $"RD${amount:N2}";
        }

        /// <summary>
        /// Format date as string
        /// </summary>
        public static string FormatDate(DateTime date)
        {
            // Culture-dependent separator, unlike the invariant day/month/year parts below.
            return date.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Format date day (01-31)
        /// </summary>
        public static string FormatDateDay(DateTime date)
        {
            return date.ToString("dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Format date month (01-12)
        /// </summary>
        public static string FormatDateMonth(DateTime date)
        {
            return date.ToString("MM", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Format date year (YYYY)
        /// </summary>
        public static string FormatDateYear(DateTime date)
        {
            return date.ToString("yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert amount to words in Spanish (for check format)
        /// Example: 1500.50 -> "MIL QUINIENTOS PESOS CON 50/100"
        /// </summary>
        public static string AmountToWordsSpanish(decimal amount)
        {
            // The sign is dropped, so -5 and 5 produce the same words.
            if (amount < 0) amount = -amount;
            
            // Casting a decimal above long.MaxValue to long throws OverflowException.
            long enteredInteger = (long)Math.Floor(amount);
            // Midpoints round away from zero, as N2 does: 2.125 gives 12.5 cents, which rounds to
            // 13.
            int cents = (int)Math.Round((amount - enteredInteger) * 100, MidpointRounding.AwayFromZero);

            // Ensure cents is properly rounded (handle cases like 2.999 -> 3.00)
            if (cents >= 100)
            {
                // 2.999 gives 99.9 cents, which rounds to 100, so the amount becomes 3 pesos with
                // 00 cents.
                enteredInteger++;
                cents = 0;
            }

            // Convert integer part to words (lowercase from NumberToWordsSpanish)
            string integerPartInWords = NumberToWordsSpanish(enteredInteger);
            
            // Fall back to CERO when the integer part yields no words
            string result;
            if (string.IsNullOrEmpty(integerPartInWords))
            {
                result = "CERO";
            }
            else
            {
                // Amounts of one billion or more come back as digits, e.g. 1500000000 gives
                // "1500000000 PESOS CON 00/100".
                result = integerPartInWords.ToUpperInvariant();
            }
            
            // Add "PESOS" and cents format
            result += " PESOS CON " + cents.ToString("00", CultureInfo.InvariantCulture) + "/100";
            
            return result;
        }

        /// <summary>
        /// Aplica la apócope de "uno" a la forma en mil: "un mil", "veintiún mil".
        /// </summary>
        private static string ApocopeUnoParaMil(string words)
        {
            if (string.IsNullOrEmpty(words)) return words;
            // The shortened form is needed before "mil" or "millones": 21 becomes "veintiún mil",
            // 31 becomes "treinta y un mil", and 101 becomes "ciento un mil".
            if (words == "uno") return "un";
            if (words == "veintiuno") return "veintiún";
            if (words.EndsWith(" uno"))
                return words.Substring(0, words.Length - 4) + " un";
            return words;
        }

        /// <summary>
        /// Convert number to words in Spanish (basic implementation)
        /// Returns words in lowercase (e.g., "mil quinientos")
        /// </summary>
        private static string NumberToWordsSpanish(long n)
        {
            if (n == 0)
                return "cero";

            if (n < 0)
                return "menos " + NumberToWordsSpanish(-n);

            string[] ones = { "", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve" };
            string[] tens = { "", "", "veinte", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa" };
            string[] teens = { "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve" };
            string[] hundreds = { "", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos", "seiscientos", "setecientos", "ochocientos", "novecientos" };

            if (n < 10)
                return ones[n];

            if (n < 20)
                return teens[n - 10];

            if (n < 100)
            {
                int ten = (int)(n / 10);
                int one = (int)(n % 10);
                // Exactly 20 falls through and gives "veinte" from the tens table.
                if (ten == 2 && one > 0)
                    return "veinti" + ones[one];
                return tens[ten] + (one > 0 ? " y " + ones[one] : "");
            }

            if (n < 1000)
            {
                int hundred = (int)(n / 100);
                long remainder = n % 100;
                // "cien" is used only for exactly 100. For 101–199 it is "ciento ..."; 150 gives
                // "ciento cincuenta".
                string hundredWord = hundred == 1 && remainder == 0 ? "cien" : hundreds[hundred];
                return hundredWord + (remainder > 0 ? " " + NumberToWordsSpanish(remainder) : "");
            }

            if (n < 1000000)
            {
                long thousands = n / 1000;
                long remainder = n % 1000;
                string thousandWord;
                // 1000 reads "mil", not "un mil"; 1500 gives "mil quinientos".
                if (thousands == 1)
                    thousandWord = "mil";
                else
                    thousandWord = ApocopeUnoParaMil(NumberToWordsSpanish(thousands)) + " mil";
                return thousandWord + (remainder > 0 ? " " + NumberToWordsSpanish(remainder) : "");
            }

            if (n < 1000000000)
            {
                long millions = n / 1000000;
                long remainder = n % 1000000;
                // 1000000 gives "un millón" and 2000000 gives "dos millones". A remainder is
                // appended, e.g. 1000500 gives "un millón quinientos".
                string millionWord = millions == 1 ? "un millón" : ApocopeUnoParaMil(NumberToWordsSpanish(millions)) + " millones";
                return millionWord + (remainder > 0 ? " " + NumberToWordsSpanish(remainder) : "");
            }

            // Anything from one billion up is returned as plain digits.
            return n.ToString();
        }
    }
}
