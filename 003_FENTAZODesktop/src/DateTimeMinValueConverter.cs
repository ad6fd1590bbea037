using System;
using System.Globalization;
using System.Windows.Data;

namespace FENTAZO_Desktop
{
    /// <summary>
    /// Devuelve la fecha, o null si la fecha es DateTime.MinValue o el valor por
    /// defecto (0001-01-01). Así un DatePicker enlazado a un DateTime sin asignar
    /// muestra el campo vacío en lugar de esa fecha.
    /// </summary>
    public sealed class DateTimeMinValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-DateTime value also yields null, which shows an empty field.
            if (value is DateTime d && d != default(DateTime) && d != DateTime.MinValue)
                return d;
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Una fecha seleccionada se normaliza a día entero (.Date);
            // un campo vacío vuelve como DateTime.MinValue.
            if (value is DateTime d)
                return d.Date;
            // A cleared picker sends null back as MinValue. Convert turns that into empty again,
            // so the round trip stays blank.
            return System.DateTime.MinValue;
        }
    }
}
