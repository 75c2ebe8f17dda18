using System;
using System.Globalization;
using System.Windows.Data;

namespace Com.Torbevex.Styx
{
    /// <summary>
    /// Formats the bound text with ConverterParameter: an object[] gives the arguments, any other
    /// value is the one argument.
    /// </summary>
    class StringFormatter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var format = value as string;
            if (format == null)
            {
                return value;
            }
            return string.Format(format, parameter as object[] ?? new object[] { parameter });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
