/*
 * Binds one bit flag of an Int32 to a bool. Convert stores the bound value and tests the flag
 * given as ConverterParameter. ConvertBack sets or clears that flag in the stored value. Example:
 * value 5 with flag 4 gives true, and unchecking returns 1.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SQLServer2MongoDb.Converters
{
    public class EnumBinaryToBool2Converter : IValueConverter
    {
        private Int32 val;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            val = (Int32)value;
            Int32 flag = (Int32)parameter;
            return (flag & val) == flag;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Int32 flag = (Int32)parameter;
            if (Boolean.Parse(value.ToString()))
            {
                return val | flag;
            }
            else
            {
                return val &= ~flag;
            }
        }
    }
}
