/*
 * Holds the fixed data of a bank's bulk third-party payment layout and turns a payment batch into
 * a TXT file of 320-character records. BpdLayout keeps the catalogs (destination banks with their
 * check digits, account kinds and ID types) and the text helpers. Its static constructor checks
 * every catalog bank's digit before any of its members can be used. BpdTxt.TryBuild walks a
 * BpdFileRequest and validates each BpdPayment against those catalogs, collecting every problem
 * instead of stopping at the first. It builds the detail lines, then a header whose count and
 * total come from the same loop, and returns content only when no error was collected.
 */
using System;
using System.Globalization;
using System.Text;

namespace FENTAZO_Desktop.Bank.Bpd
{
    /// <summary>
    /// Datos del layout de pago masivo a terceros - Banco Popular Dominicano.
    /// </summary>
    public static class BpdLayout
    {
        /// <summary>
        /// Width of every record; TryBuild compares both the header and each detail line to it and
        /// reports an error on a mismatch instead of emitting a short or long line.
        /// </summary>
        public const int RecordLength = 320;

        /// <summary>Clave de servicio que identifica pagos directos a terceros en TXT.</summary>
        public const string ServiceSuppliers = "02";

        /// <summary>
        /// The only three currency codes TryBuild accepts on a payment; MapCurrency returns one of
        /// these or an empty string.
        /// </summary>
        public const string CurrencyDop = "214";
        public const string CurrencyUsd = "840";
        public const string CurrencyEur = "978";

        /// <summary>
        /// Destination for which TryBuild does not require an identification; its catalog digit 8
        /// is the one traced in CheckDigit.
        /// </summary>
        public const string PopularBankCode = "10101070";

        /// <summary>Pesos posicionales para el dígito de chequeo del código de banco.</summary>
        private static readonly int[] CheckDigitWeights = { 3, 7, 1, 3, 7, 1, 3, 7 };

        /// <summary>Catálogo de entidades destino con su dígito de chequeo esperado.</summary>
        public static System.Collections.Generic.IReadOnlyList<BpdBank> Banks { get; } =
            new BpdBank[]
            {
                new BpdBank(PopularBankCode, "Banco Popular", 8),
                new BpdBank("10101010", "Banco de Reservas", 6),
                new BpdBank("10101110", "Banco del Progreso", 5),
                new BpdBank("10101230", "Banco BHD León", 8),
                new BpdBank("10101300", "Banco ADEMI", 6),
                new BpdBank("10101340", "Banco Santa Cruz", 4),
                new BpdBank("10101060", "Citibank", 1),
                new BpdBank("10101030", "Scotiabank", 0),
                new BpdBank("47940900", "Asociación Popular", 9),
                new BpdBank("10101390", "Banco López de Haro", 9),
                new BpdBank("10171228", "Bancamerica", 4),
                new BpdBank("10101360", "BDI", 8),
                new BpdBank("44405900", "Promérica", 2),
                new BpdBank("10101350", "Banco Caribe", 1),
                new BpdBank("10101380", "Banco Vimenca", 2),
                new BpdBank("48991200", "Asociación Cibao", 7),
                new BpdBank("11102328", "Banesco", 0),
                new BpdBank("10231034", "Asociación La Nacional", 2),
                new BpdBank("11121214", "Banco Múltiple Lafise", 3),
                new BpdBank("10172714", "Banco Empire", 3),
                new BpdBank("11101012", "Banco Atlántico", 5),
                new BpdBank("10171214", "Banco de Ahorro y Crédito Federal", 5),
            };

        /// <summary>Tipos de cuenta del beneficiario con su código de operación.</summary>
        public static System.Collections.Generic.IReadOnlyList<BpdAccountKind> AccountKinds { get; } =
            new BpdAccountKind[]
            {
                new BpdAccountKind("1", "1 · Corriente", "22"),
                new BpdAccountKind("2", "2 · Ahorro", "32"),
            };

        /// <summary>Tipos de identificación del beneficiario admitidos por el archivo.</summary>
        public static System.Collections.Generic.IReadOnlyList<BpdOption> IdTypes { get; } =
            new BpdOption[]
            {
                new BpdOption(string.Empty, string.Empty),
                new BpdOption("RN", "RN · RNC"),
                new BpdOption("CE", "CE · Cédula"),
                new BpdOption("PS", "PS · Pasaporte"),
            };

        /// <summary>
        /// Runs once before the first use of BpdLayout, after the field initializers above, so
        /// CheckDigitWeights and Banks are already set. A catalog entry whose stored digit differs
        /// from the computed one makes type initialization fail, which surfaces as
        /// TypeInitializationException on every later access, so a wrong catalog edit is caught at
        /// first use instead of being written into a file.
        /// </summary>
        static BpdLayout()
        {
            foreach (BpdBank bank in Banks)
            {
                int digit = CheckDigit(bank.Code);
                if (digit != bank.ExpectedDigit)
                {
                    throw new InvalidOperationException("El dígito de " + bank.Code + " no coincide con el catálogo (" + digit.ToString() + ").");
                }
            }
        }

        /// <summary>
        /// Weighted modulo-10 digit: each of the 8 digits is multiplied by 3, 7, 1 repeating, the
        /// products are summed, and the result is what brings the sum up to the next multiple of
        /// 10. For 10101070: 3+0+1+0+7+0+21+0 = 32, 32 % 10 = 2, (10 - 2) % 10 = 8. The outer % 10
        /// turns a sum already ending in 0 into 0 instead of 10. Null, a length other than 8, or
        /// any non-ASCII-digit character throws ArgumentException.
        /// </summary>
        public static int CheckDigit(string bankCode)
        {
            if (string.IsNullOrEmpty(bankCode) || bankCode.Length != 8)
            {
                throw new ArgumentException("El código de banco tiene 8 dígitos.", nameof(bankCode));
            }

            int sum = 0;
            for (int i = 0; i < 8; i++)
            {
                char c = bankCode[i];
                // A range check is used instead of char.IsDigit because the c - '0' arithmetic
                // below only gives the digit value for ASCII '0' to '9'.
                if (c < '0' || c > '9')
                {
                    throw new ArgumentException("El código de banco es numérico.", nameof(bankCode));
                }
                sum += (c - '0') * CheckDigitWeights[i];
            }
            return (10 - (sum % 10)) % 10;
        }

        /// <summary>
        /// Exact, case-sensitive linear match against the catalog with no trimming, so a code with
        /// surrounding spaces returns null, as do null and empty input; TryBuild treats null as an
        /// unknown destination.
        /// </summary>
        public static BpdBank FindBank(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            foreach (BpdBank bank in Banks)
            {
                if (string.Equals(bank.Code, code, StringComparison.Ordinal))
                {
                    return bank;
                }
            }
            return null;
        }

        /// <summary>Destino interno: el campo de identificación es obligatorio salvo cuando el banco es el popular.</summary>
        public static bool IsPopular(string bankCode)
        {
            // Ordinal comparison with PopularBankCode; null returns false.
            return string.Equals(bankCode, PopularBankCode, StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps an account-type code to its operation code from AccountKinds: "1" gives "22" and
        /// "2" gives "32". Any other value, including null or " 1", returns null, which TryBuild
        /// reports and replaces with "00" to keep the line width.
        /// </summary>
        public static string OperationCode(string accountType)
        {
            foreach (BpdAccountKind kind in AccountKinds)
            {
                if (string.Equals(kind.Code, accountType, StringComparison.Ordinal))
                {
                    return kind.OperationCode;
                }
            }
            return null;
        }

        /// <summary>Convierte la moneda guardada por el sistema al código numérico que exige el archivo.</summary>
        /// <returns>El código ISO o <c>string.Empty</c> cuando la moneda no está relacionada; quien llama decide.</returns>
        public static string MapCurrency(string quickBooksName)
        {
            // Blank input defaults to the peso code, not to empty; only a non-blank name that
            // matches nothing returns empty.
            if (string.IsNullOrWhiteSpace(quickBooksName))
            {
                return CurrencyDop;
            }
            // The tests below use the trimmed, upper-cased name, so "usd" and " Usd " both match.
            string normalized = quickBooksName.Trim().ToUpperInvariant();
            // A value that is already one of the numeric codes passes through unchanged.
            if (normalized == CurrencyDop || normalized == CurrencyUsd || normalized == CurrencyEur)
            {
                return normalized;
            }
            // Order matters: the dollar and euro tests run before the peso test, so a name
            // containing both "USD" and "RD" maps to 840. For example, "US Dollar" becomes "US
            // DOLLAR", which contains "DOLLAR" and gives 840.
            if (normalized.Contains("USD") || normalized.Contains("DOLLAR") || normalized.Contains("DOLAR"))
            {
                return CurrencyUsd;
            }
            if (normalized.Contains("EUR"))
            {
                return CurrencyEur;
            }
            // These are plain substring tests, so any remaining name that contains "RD" anywhere
            // lands here.
            if (normalized.Contains("DOP") || normalized.Contains("PESO") || normalized.Contains("RD"))
            {
                return CurrencyDop;
            }
            return string.Empty;
        }

        /// <summary>Clave estable de un beneficiario a partir de su ListID o, si no hay, de su nombre normalizado.</summary>
        public static string PayeeKey(string listId, string name)
        {
            // A non-blank ListID wins and is only trimmed.
            if (!string.IsNullOrWhiteSpace(listId))
            {
                return listId.Trim();
            }
            // Without a ListID the key is the ASCII-folded name with a "name:" prefix, so "José
            // Pérez" gives "name:Jose Perez"; a name that folds to nothing gives an empty key.
            string folded = ToAscii(name);
            return folded.Length == 0 ? string.Empty : ("name:" + folded);
        }

        /// <summary>Clasifica una identificación por su forma: RN 9 dígitos, CE 11 dígitos, PS letras y dígitos.</summary>
        /// <returns>El código del tipo, o <c>string.Empty</c> cuando no se distingue.</returns>
        public static string InferIdType(string taxId)
        {
            if (string.IsNullOrWhiteSpace(taxId))
            {
                return string.Empty;
            }
            // Separators such as hyphens, spaces and dots are dropped first, so "001-1234567-8"
            // becomes "00112345678".
            StringBuilder compact = new StringBuilder(taxId.Length);
            foreach (char c in taxId)
            {
                if (char.IsLetterOrDigit(c))
                {
                    compact.Append(c);
                }
            }
            string value = compact.ToString();
            int digits = 0;
            foreach (char c in value)
            {
                if (char.IsDigit(c))
                {
                    digits++;
                }
            }
            // Only values made entirely of digits are measured: 9 digits give RN and 11 give CE,
            // so the example above yields CE.
            if (digits == value.Length && digits == 9)
            {
                return "RN";
            }
            if (digits == value.Length && digits == 11)
            {
                return "CE";
            }
            // Anything else with at least one letter counts as PS; all-digit values of other
            // lengths, such as 10 digits, fall through to empty.
            foreach (char c in value)
            {
                if (char.IsLetter(c))
                {
                    return "PS";
                }
            }
            return string.Empty;
        }

        /// <summary>Aplana a ASCII imprimible para los campos de texto del archivo.</summary>
        public static string ToAscii(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Canonical decomposition splits an accented letter into its base letter plus
            // combining marks, so dropping the marks keeps the base letter: "Peña" becomes "Pena".
            string decomposed = value.Normalize(NormalizationForm.FormD);
            StringBuilder clean = new StringBuilder(decomposed.Length);
            foreach (char c in decomposed)
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(c);
                if (category == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                // Line breaks and tabs become spaces so that no text can break a fixed-width
                // record across lines.
                if (c == '\r' || c == '\n' || c == '\t')
                {
                    clean.Append(' ');
                    continue;
                }
                // Any remaining non-ASCII character, such as a symbol or a letter with no
                // decomposition, is dropped rather than replaced, so the text can get shorter.
                if (c > 127)
                {
                    continue;
                }
                clean.Append(c);
            }
            // Trim removes spaces left at the edges, including ones that came from converted line
            // breaks.
            return clean.ToString().Trim();
        }

        /// <summary>Indica si una secuencia ya fue usada para la fecha indicada, según lo registrado al generarla.</summary>
        public static bool SequenceAlreadyUsed(string storedDate, string storedSequences, DateTime sentAt, int sequence)
        {
            // The stored date is compared as yyyyMMdd text; a record from any other day, or a null
            // date, means no sequence is used yet.
            string expectedDate = sentAt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            if (!string.Equals(storedDate ?? string.Empty, expectedDate, StringComparison.Ordinal))
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(storedSequences))
            {
                return false;
            }
            // The stored list is comma-separated; entries are trimmed and parsed with the
            // invariant culture, and any entry that does not parse is skipped. With "1, 2,x",
            // sequence 2 returns true and sequence 3 returns false.
            string[] parts = storedSequences.Split(',');
            foreach (string part in parts)
            {
                int value;
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
                    value == sequence)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Entidad del catálogo con su código de 8 dígitos y el dígito de chequeo esperado.
    /// </summary>
    public sealed class BpdBank
    {
        public BpdBank(string code, string name, int expectedDigit)
        {
            Code = code;
            Name = name;
            ExpectedDigit = expectedDigit;
        }

        public string Code { get; }

        public string Name { get; }

        /// <summary>
        /// BpdLayout's static constructor checks this value against CheckDigit(Code), and TryBuild
        /// writes it into each detail line as one character.
        /// </summary>
        public int ExpectedDigit { get; }

        /// <summary>Nombre y código en una sola línea, para los combos.</summary>
        public string Display
        {
            get { return Name + " · " + Code; }
        }
    }

    /// <summary>Tipo de cuenta del beneficiario y el código de operación único que la representa.</summary>
    public sealed class BpdAccountKind
    {
        public BpdAccountKind(string code, string name, string operationCode)
        {
            Code = code;
            Name = name;
            OperationCode = operationCode;
        }

        /// <summary>Código del tipo en la fila de cada cheque: <c>1</c> corriente, <c>2</c> ahorro.</summary>
        public string Code { get; }

        /// <summary>Texto que se muestra en el combo.</summary>
        public string Name { get; }

        /// <summary>Código que el archivo relaciona con este tipo de cuenta de beneficiario.</summary>
        public string OperationCode { get; }
    }

    /// <summary>Opción simple de un combo, con código y texto a mostrar.</summary>
    public sealed class BpdOption
    {
        public BpdOption(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public string Code { get; }

        public string Name { get; }
    }

    /// <summary>
    /// Pago listo para incluirse en el archivo, con la moneda ya resuelta a su código numérico.
    /// </summary>
    public sealed class BpdPayment
    {
        /// <summary>
        /// TryBuild removes spaces and hyphens, then requires 1 to 20 ASCII digits.
        /// </summary>
        public string DestinationAccount { get; set; }

        /// <summary>Tipo de la cuenta del beneficiario: <c>1</c> corriente, <c>2</c> ahorro.</summary>
        public string AccountType { get; set; }

        /// <summary>Código de 8 dígitos del banco destino.</summary>
        public string BankCode { get; set; }

        /// <summary>RN, CE o PS. Vacío cuando no se registró.</summary>
        public string IdType { get; set; }

        /// <summary>Identificación del beneficiario.</summary>
        public string Identification { get; set; }

        /// <summary>
        /// Serves as the label on this payment's error messages and is written ASCII-folded into 35
        /// characters, truncated if longer.
        /// </summary>
        public string BeneficiaryName { get; set; }

        /// <summary>Número de cheque; viaja en la referencia de la fila.</summary>
        public string Reference { get; set; }

        /// <summary>Concepto del pago.</summary>
        public string Description { get; set; }

        /// <summary>Correo de notificación; vacío cuando no hay.</summary>
        public string Email { get; set; }

        /// <summary>Monto en la moneda de la cuenta.</summary>
        public decimal Amount { get; set; }

        /// <summary>Código ISO numérico de la moneda (<see cref="BpdLayout.CurrencyDop"/> y afines).</summary>
        public string CurrencyCode { get; set; }
    }

    /// <summary>
    /// Datos para armar un archivo completo.
    /// </summary>
    public sealed class BpdFileRequest
    {
        /// <summary>
        /// Must be exactly 5 ASCII digits; it is used in the file name, not inside the records.
        /// </summary>
        public string CompanyNumber { get; set; }

        /// <summary>RNC de la empresa emisora.</summary>
        public string CompanyRnc { get; set; }

        /// <summary>Razón social de la empresa emisora.</summary>
        public string CompanyName { get; set; }

        /// <summary>Secuencia del archivo en su fecha de envío.</summary>
        public int Sequence { get; set; }

        /// <summary>Fecha de efecto del pago.</summary>
        public DateTime EffectiveDate { get; set; }

        /// <summary>Fecha y hora de envío del archivo.</summary>
        public DateTime SentAt { get; set; }

        /// <summary>
        /// A trimmed length above 40 is reported as an error; Fit writes at most 40 characters into
        /// the header.
        /// </summary>
        public string HeaderEmail { get; set; }

        /// <summary>
        /// Null is treated as an empty list, which is itself reported as an error.
        /// </summary>
        public System.Collections.Generic.IList<BpdPayment> Payments { get; set; }
    }

    /// <summary>
    /// Resultado de construir un archivo: contenido ASCII o razón por la que no se generó.
    /// </summary>
    public sealed class BpdBuildResult
    {
        /// <summary>
        /// True only when the error list exists and is empty and content was produced.
        /// </summary>
        public bool Ok
        {
            get { return Errors != null && Errors.Count == 0 && Content != null; }
        }

        public System.Collections.Generic.IList<string> Errors { get; set; }

        /// <summary>
        /// Set whenever the company number and sequence are valid, even when other errors kept
        /// Content null.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Null whenever TryBuild collected any error.
        /// </summary>
        public string Content { get; set; }
    }

    /// <summary>
    /// Arma y valida el archivo plano (.TXT) de pago masivo a terceros, BPD.
    /// </summary>
    /// <remarks>
    /// Estructura PE: encabezado tipo <c>H</c> con control del archivo y N filas tipo <c>N</c>
    /// de 320 caracteres con una sola sentencia cada una, en la misma moneda y precedidas del
    /// encabezado, todo separado por CRLF. Nombre <c>PE</c> + compañía + <c>02</c> + MMDD +
    /// secuencia de 7 dígitos + <c>E.TXT</c>. ASCII imprimible.
    /// </remarks>
    public static class BpdTxt
    {
        /// <summary>Nombre del archivo según el patrón exigido.</summary>
        public static string FileName(string companyNumber, DateTime sentAt, int sequence)
        {
            // Both checks throw instead of collecting messages; TryBuild checks the same
            // conditions first, so it never reaches these exceptions.
            if (!IsCompanyNumber(companyNumber))
            {
                throw new ArgumentException("El número de compañía tiene 5 dígitos.", nameof(companyNumber));
            }
            if (sequence < 1 || sequence > 9999999)
            {
                throw new ArgumentException("La secuencia va de 1 a 9999999.", nameof(sequence));
            }
            // Company "12345" with sequence 42 gives "PE12345" + "02" + the send month and day as
            // MMdd + "0000042" + "E.TXT"; the year and time of SentAt are not used.
            return "PE" + companyNumber + BpdLayout.ServiceSuppliers +
                   sentAt.ToString("MMdd", CultureInfo.InvariantCulture) +
                   sequence.ToString("D7", CultureInfo.InvariantCulture) + "E.TXT";
        }

        /// <summary>Construye el archivo devolviendo todos los problemas de datos encontrados.</summary>
        public static BpdBuildResult TryBuild(BpdFileRequest request)
        {
            // A null request throws; every data problem after this point is collected as a message
            // instead.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var errors = new System.Collections.Generic.List<string>();
            string fileName = null;
            // Only one of these two problems is reported: an invalid company number takes
            // precedence and hides an out-of-range sequence. The file name is built only when both
            // are valid.
            if (IsCompanyNumber(request.CompanyNumber) && request.Sequence >= 1 && request.Sequence <= 9999999)
            {
                fileName = FileName(request.CompanyNumber, request.SentAt, request.Sequence);
            }
            else if (!IsCompanyNumber(request.CompanyNumber))
            {
                errors.Add("Indique el número de compañía de 5 dígitos que asignó el banco.");
            }
            else
            {
                errors.Add("La secuencia del archivo tiene 7 dígitos, de 1 a 9999999.");
            }

            // Non-digits are stripped, so "1-01-12345-6" becomes "101123456"; the result must have
            // 1 to 15 digits.
            string rnc = DigitsOnly(request.CompanyRnc);
            if (rnc.Length == 0)
            {
                errors.Add("El RNC de la empresa está vacío.");
            }
            else if (rnc.Length > 15)
            {
                errors.Add("El RNC de la empresa supera 15 caracteres.");
            }

            if ((request.HeaderEmail ?? string.Empty).Trim().Length > 40)
            {
                errors.Add("El correo del encabezado supera 40 caracteres.");
            }

            System.Collections.Generic.IList<BpdPayment> payments =
                request.Payments ?? new System.Collections.Generic.List<BpdPayment>();
            if (payments.Count == 0)
            {
                errors.Add("No hay cheques incluidos.");
            }

            string currency = string.Empty;
            bool currencyMixed = false;
            long total = 0;
            var lines = new System.Collections.Generic.List<string>();
            // An out-of-range sequence is written as zeros so every line keeps its width; the
            // error above already rejects the file.
            string sequenceText = request.Sequence >= 1 && request.Sequence <= 9999999
                ? request.Sequence.ToString("D7", CultureInfo.InvariantCulture)
                : "0000000";

            // Each payment is checked against every rule independently, so one payment can add
            // several messages, and its line is still built with placeholders.
            for (int i = 0; i < payments.Count; i++)
            {
                BpdPayment payment = payments[i];
                // A null entry adds an error but no line, so the header's line count can differ
                // from the payment count; the remaining rows keep i + 1 as their row number.
                if (payment == null)
                {
                    errors.Add("Hay un pago vacío.");
                    continue;
                }
                // Messages are prefixed with the ASCII-folded beneficiary name, or with "Fila" and
                // the 1-based position when the name is blank.
                string review = string.IsNullOrWhiteSpace(payment.BeneficiaryName)
                    ? "Fila " + (i + 1).ToString()
                    : BpdLayout.ToAscii(payment.BeneficiaryName);

                string account = NormalizeAccount(payment.DestinationAccount);
                if (account.Length == 0)
                {
                    errors.Add(review + ": falta la cuenta destino.");
                }
                else if (account.Length > 20)
                {
                    errors.Add(review + ": la cuenta destino supera 20 dígitos.");
                }
                else if (!AllDigits(account))
                {
                    errors.Add(review + ": la cuenta destino solo admite dígitos.");
                }

                string operation = BpdLayout.OperationCode(payment.AccountType);
                if (operation == null)
                {
                    errors.Add(review + ": el tipo de cuenta debe ser 1 (corriente) o 2 (ahorro).");
                    operation = "00";
                }

                BpdBank bank = BpdLayout.FindBank(payment.BankCode);
                // An unknown bank gets zero placeholders for its code and digit so the line still
                // measures 320 characters.
                string bancoDestino = bank == null ? "00000000" : bank.Code;
                string digitoBanco = bank == null ? "0" : bank.ExpectedDigit.ToString(CultureInfo.InvariantCulture);
                if (bank == null)
                {
                    errors.Add(review + ": el banco destino no está en el catálogo verificado.");
                }

                // The first valid currency fixes the file's currency, and a later different one
                // sets a flag that is reported once after the loop. Invalid codes are reported per
                // payment and do not touch the flag.
                string currencyCode = payment.CurrencyCode ?? string.Empty;
                if (currencyCode != BpdLayout.CurrencyDop &&
                    currencyCode != BpdLayout.CurrencyUsd &&
                    currencyCode != BpdLayout.CurrencyEur)
                {
                    errors.Add(review + ": la moneda no está admitida (214, 840 o 978).");
                }
                else if (currency.Length == 0)
                {
                    currency = currencyCode;
                }
                else if (!string.Equals(currency, currencyCode, StringComparison.Ordinal))
                {
                    currencyMixed = true;
                }

                long cents;
                string amountError;
                if (!TryCents(payment.Amount, out cents, out amountError))
                {
                    errors.Add(review + ": " + amountError);
                    // An invalid amount is written as thirteen zeros and adds nothing to the
                    // total.
                    cents = 0;
                }
                else if (total > 9999999999999L - cents)
                {
                    errors.Add("El monto total de créditos supera 13 dígitos.");
                    total = 9999999999999L;
                }
                else
                {
                    total += cents;
                }

                // The ID type is trimmed and upper-cased, so " ce " is accepted as CE; an empty
                // type is allowed only when there is no identification.
                string idType = (payment.IdType ?? string.Empty).Trim().ToUpperInvariant();
                string identification = CompactId(payment.Identification);
                if (idType.Length > 0 && idType != "RN" && idType != "CE" && idType != "PS")
                {
                    errors.Add(review + ": el tipo de identificación debe ser RN, CE o PS.");
                }
                // Identification is required for every catalog bank except PopularBankCode;
                // unknown banks skip this check because they are already reported.
                bool popular = bank != null && BpdLayout.IsPopular(bank.Code);
                if (!popular && bank != null && identification.Length == 0)
                {
                    errors.Add(review + ": la identificación es obligatoria cuando el banco destino no es Popular.");
                }
                if (identification.Length > 15)
                {
                    errors.Add(review + ": la identificación supera 15 caracteres.");
                }
                if (identification.Length > 0 && idType.Length == 0)
                {
                    errors.Add(review + ": indique el tipo de identificación.");
                }

                string email = (payment.Email ?? string.Empty).Trim();
                // The notification flag is "1" when an email is present and a space otherwise.
                string flag = " ";
                if (email.Length > 0)
                {
                    flag = "1";
                    if (email.Length > 40)
                    {
                        errors.Add(review + ": el correo supera 40 caracteres.");
                    }
                }

                // The check number is measured after ASCII folding, the same form Fit writes, so
                // characters dropped by ToAscii do not count toward the 12.
                string reference = BpdLayout.ToAscii(payment.Reference);
                if (reference.Length == 0)
                {
                    errors.Add(review + ": falta el número de cheque.");
                }
                else if (reference.Length > 12)
                {
                    errors.Add(review + ": el número de cheque supera 12 caracteres.");
                }

                // Field widths add up to 320: 1 type, 15 RNC, 7 file sequence, 7 row number, 20
                // account, 1 account type, 3 currency, 8 bank, 1 digit, 2 operation, 13 cents, 2
                // ID type, 15 ID, 35 name, 12 reference, 40 description, 4 blanks, 1 email flag
                // and 40 email, then 12 zeros, "00" and 79 blanks. Fit pads or truncates the text
                // fields; the other fields rely on the checks above for their width.
                string line =
                    "N" +
                    Fit(rnc, 15) +
                    sequenceText +
                    (i + 1).ToString("D7", CultureInfo.InvariantCulture) +
                    Fit(account, 20) +
                    Fit(payment.AccountType, 1) +
                    Fit(currencyCode.Length == 3 ? currencyCode : BpdLayout.CurrencyDop, 3) +
                    bancoDestino +
                    digitoBanco +
                    operation +
                    cents.ToString("D13", CultureInfo.InvariantCulture) +
                    Fit(idType, 2) +
                    Fit(identification, 15) +
                    Fit(payment.BeneficiaryName, 35) +
                    Fit(payment.Reference, 12) +
                    Fit(payment.Description, 40) +
                    new string(' ', 4) +
                    flag +
                    Fit(email, 40) +
                    new string('0', 12) +
                    "00" +
                    new string(' ', 15) +
                    new string(' ', 3) +
                    new string(' ', 3) +
                    new string(' ', 3) +
                    "   " +
                    new string(' ', 52);
                // Catches any width slip in fields not passed through Fit, such as a row number
                // that needs more than 7 digits.
                if (line.Length != BpdLayout.RecordLength)
                {
                    errors.Add(review + ": la línea no mide 320 caracteres.");
                }
                lines.Add(line);
            }

            // A single message, however many payments differ.
            if (currencyMixed)
            {
                errors.Add("El archivo admite una sola moneda.");
            }

            // Header widths add up to 320: 1 type, 15 RNC, 35 company name, 7 sequence, 2 service,
            // 8 effective date, zero fields of 11 and 13, 11 line count, 13 total in cents, 15
            // zeros, 8 send date, 4 send time as HHmm and 40 email, then 137 blanks. The count
            // starts at 0-based offset 92 and the total at offset 103.
            string header =
                "H" +
                Fit(rnc, 15) +
                Fit(request.CompanyName, 35) +
                sequenceText +
                BpdLayout.ServiceSuppliers +
                request.EffectiveDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
                new string('0', 11) +
                new string('0', 13) +
                lines.Count.ToString("D11", CultureInfo.InvariantCulture) +
                total.ToString("D13", CultureInfo.InvariantCulture) +
                new string('0', 15) +
                request.SentAt.ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
                request.SentAt.ToString("HHmm", CultureInfo.InvariantCulture) +
                Fit(request.HeaderEmail, 40) +
                " " +
                new string(' ', 136);
            if (header.Length != BpdLayout.RecordLength)
            {
                errors.Add("El encabezado no mide 320 caracteres.");
            }
            else if (lines.Count > 0)
            {
                // Reads the count and total back from their fixed offsets, so if any earlier field
                // changed width these slices would no longer hold the values just written and the
                // mismatch is reported. Only built lines are counted, so null payments are
                // excluded.
                string declaredCount = header.Substring(92, 11);
                string declaredTotal = header.Substring(103, 13);
                if (declaredCount != lines.Count.ToString("D11", CultureInfo.InvariantCulture) ||
                    declaredTotal != total.ToString("D13", CultureInfo.InvariantCulture))
                {
                    errors.Add("El total de créditos del encabezado no coincide con la suma de los montos incluidos.");
                }
            }

            // Any error discards the content, but FileName is still returned whenever it could be
            // built.
            if (errors.Count > 0)
            {
                return new BpdBuildResult { Errors = errors, FileName = fileName, Content = null };
            }

            // The header comes first, then the lines in payment order, and every record is
            // followed by CRLF, including the last one.
            var content = new StringBuilder();
            content.Append(header);
            content.Append("\r\n");
            foreach (string line in lines)
            {
                content.Append(line);
                content.Append("\r\n");
            }
            return new BpdBuildResult { Errors = errors, FileName = fileName, Content = content.ToString() };
        }

        /// <summary>Convierte el monto en unidades monetarias a centavos enteros exactos.</summary>
        public static bool TryCents(decimal amount, out long cents, out string error)
        {
            // Zero and negative amounts are rejected.
            if (amount <= 0m)
            {
                cents = 0L;
                error = "el monto debe ser mayor que cero.";
                return false;
            }
            // Scaling by 100 and comparing with the truncated value rejects more than two
            // decimals: 12.34 gives 1234 and passes, while 12.345 gives 1234.5 and fails.
            decimal scaled = amount * 100m;
            if (scaled != decimal.Truncate(scaled))
            {
                cents = 0L;
                error = "el monto tiene más de dos decimales.";
                return false;
            }
            // Caps the amount at 13 digits of cents, which also keeps the cast to long below in
            // range.
            if (scaled > 9999999999999m)
            {
                cents = 0L;
                error = "el monto supera 13 dígitos.";
                return false;
            }
            cents = (long)scaled;
            if (cents <= 0)
            {
                error = "el monto debe ser mayor que cero.";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Requires exactly five ASCII digits; null, empty or any other length fails.
        /// </summary>
        private static bool IsCompanyNumber(string value)
        {
            return value != null && value.Length == 5 && AllDigits(value);
        }

        /// <summary>
        /// Null and empty count as not all digits.
        /// </summary>
        private static bool AllDigits(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            foreach (char c in value)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps ASCII digits only and drops separators and every other character.
        /// </summary>
        private static string DigitsOnly(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c >= '0' && c <= '9')
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>Quita espacios y guiones de una cuenta.</summary>
        private static string NormalizeAccount(string value)
        {
            // Only spaces and hyphens are removed; letters, dots and other characters stay so that
            // AllDigits can reject them.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == ' ' || c == '-')
                {
                    continue;
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>Identificación sin separadores, solo letras y dígitos.</summary>
        private static string CompactId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(value.Length);
            // ToAscii runs first so accented letters keep their base letter before
            // non-alphanumerics are removed: "001-1234567-8" becomes "00112345678".
            foreach (char c in BpdLayout.ToAscii(value))
            {
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>Toma un campo de texto y lo deja del ancho fijo: recorta por la derecha o rellena con espacios.</summary>
        private static string Fit(string value, int width)
        {
            // Null gives an all-space field; Fit("Peña", 6) gives "Pena  ", and a longer text
            // keeps only its first width characters.
            string text = BpdLayout.ToAscii(value);
            if (text.Length > width)
            {
                text = text.Substring(0, width);
            }
            return text.PadRight(width, ' ');
        }
    }

    /// <summary>
    /// Relación de un beneficiario con su cuenta destino, guardada aparte del proveedor.
    /// </summary>
    public sealed class BpdVendorPayee
    {
        /// <summary>Clave de la empresa a la que pertenece el registro.</summary>
        public string CompanyKey { get; set; }

        /// <summary>ListID del proveedor en QuickBooks.</summary>
        public string VendorListId { get; set; }

        public string DestinationAccount { get; set; }

        public string AccountType { get; set; }

        public string BankCode { get; set; }

        public string IdType { get; set; }

        public string TaxId { get; set; }

        public string Email { get; set; }
    }
}
