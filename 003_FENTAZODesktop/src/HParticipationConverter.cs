using System;
using System.Globalization;
using System.Windows.Data;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Converter decimal? ↔ string pro TextBox %. Zobrazení: "0.01" (ne "1%"). Parse: pokud končí "%",
    /// stripne se - defensiva pro paste: "1,02%" chytí bez křiku.
    /// </summary>
    public sealed class HParticipationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;
            // 2.50m shows as "2.5", and 3m as "3".
            return ((decimal)value).ToString("0.##", CultureInfo.CurrentCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = System.Convert.ToString(value);
            if (string.IsNullOrWhiteSpace(s))
                return null;
            if (TryParse(s, out decimal d))
                return d;
            // DoNothing keeps the source value when the text is invalid.
            return Binding.DoNothing;
        }

        /// <summary>
        /// Pure parse helper: stripne "%", normalizuje desetinný separator, vrátí true/false.
        /// Unit-test friendly (bez WPF dependencies).
        /// </summary>
        public static bool TryParse(string text, out decimal parsed)
        {
            parsed = 0m;
            string cleaned = (text ?? string.Empty).Trim();
            if (cleaned.EndsWith("%", StringComparison.Ordinal))
                cleaned = cleaned.Substring(0, cleaned.Length - 1).TrimEnd();
            // A lone "%" ends here as false, so the bound value stays unchanged rather than being
            // cleared.
            if (cleaned.Length == 0)
                return false;
            var styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            // Invariant is tried first, and thousands separators are not allowed, so "1,02" fails
            // there and is then parsed as 1.02 in a comma-decimal local culture.
            return decimal.TryParse(cleaned, styles, CultureInfo.InvariantCulture, out parsed)
                || decimal.TryParse(cleaned, styles, CultureInfo.CurrentCulture, out parsed);
        }
    }
}
