/*
 * Matches an integer value to one option: Convert is true when the value's text parses to the
 * parameter. ConvertBack writes the parameter only when checked and leaves the source untouched on
 * uncheck.
 */
using System;
using System.Windows.Data;

namespace SQLServer2MongoDb.Converters
{
    public class IntEnumBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return int.Parse(value.ToString()) == (int)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(bool)value) return Binding.DoNothing;
            return (int)parameter;
        }
    }
}
