/*
 * Convert remembers the last Int32 and reports whether every bit of the parameter flag is set in
 * it. ConvertBack returns that remembered value with the flag added or removed. With value 6 and
 * flag 2, checking yields 6 and unchecking yields 4.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace SQLServer2MongoDb.Converters
{
    /// <summary>
    /// 一个将B1111转换成bool类型的转换器
    /// </summary>
    public class EnumBinaryToBoolConverter : IValueConverter
    {
        private Int32 val;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            val = (Int32)value;
            Int32 flag = (Int32)parameter;
            return (flag & val) == flag;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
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
