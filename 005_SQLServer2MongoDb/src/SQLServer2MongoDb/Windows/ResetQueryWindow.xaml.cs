/*
 * Lets the user change a query's LastOrderValue through either a number box or a date-time picker.
 * The constructor picks the editor from the stored value's runtime type and the order column's
 * settings. Saving converts the input back in the same form. The query is persisted and the reset
 * logged only when the value's text changed. Date text is read and written with the format found
 * in the column's converter code, or a default format.
 */
using MongoDB.Driver;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for ResetQueryWindow.xaml
    /// </summary>

    public partial class ResetQueryWindow : Window
    {
        private QueryViewModel _query;
        public ResetQueryWindow(QueryViewModel query)
        {
            _query = query;
            InitializeComponent();
            var type = _query.LastOrderValue.GetType();
            if (type == typeof(int) || type == typeof(long) || type == typeof(int) || query.InsertAndUpdateInfo.OrderColumnSelected.IsMongoIntegerField)
            {
                // Stored text that is not a whole number shows as 0.
                intValueTxt.Value = long.TryParse(_query.LastOrderValue.ToString(), out long number) ? number : 0;
            }else
            {
                object dateValue;
                if (query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                {
                    // String columns hold dates as text, so that text is parsed with the format
                    // the converter uses.
                    string format = FindDateTimeFormatFromConverter();
                    if (_query.LastOrderValue.GetType() == typeof(string))
                        dateValue = DateTime.ParseExact(query.LastOrderValue.ToString(), format, System.Globalization.CultureInfo.InvariantCulture);
                    else
                        dateValue = _query.LastOrderValue;
                }
                else
                {
                    dateValue = _query.LastOrderValue;
                }
                dateTimeValueDp.Visibility = Visibility.Visible;
                intValueTxt.Visibility = Visibility.Collapsed;
                // The cast throws if the stored value is neither a DateTime nor parseable date
                // text, and the exception escapes the constructor.
                dateTimeValueDp.Value = (DateTime)dateValue;
            }
        }
        /// <summary>
        /// Returns the first quoted literal after "DateTime.ParseExact(" in the converter source.
        /// Example: for DateTime.ParseExact(x, "dd/MM/yyyy", c) the opening quote is found, the
        /// closing search starts two characters later, and dd/MM/yyyy is returned. Any missing
        /// piece yields yyyy-MM-dd HH:mm:ss.
        /// </summary>
        private string FindDateTimeFormatFromConverter()
        {
            if (!_query.InsertAndUpdateInfo.OrderColumnSelected.EnableConverter)
                return "yyyy-MM-dd HH:mm:ss";
            int indexFunc = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("DateTime.ParseExact(");
            if(indexFunc == -1)
                return "yyyy-MM-dd HH:mm:ss";
            int indexFormatBegin = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", indexFunc);
            if (indexFormatBegin == -1)
                return "yyyy-MM-dd HH:mm:ss";
            int indexFormatEnd = _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.IndexOf("\"", indexFormatBegin + 2);
            if (indexFormatEnd == -1)
                return "yyyy-MM-dd HH:mm:ss";
            return _query.InsertAndUpdateInfo.OrderColumnSelected.ConverterFunction.Content.Substring(indexFormatBegin+1, indexFormatEnd - (indexFormatBegin + 1));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Changing the value is refused while a sync is running.
            if(_query.IsSyncing)
            {
                MessageBox.Show("Query is syncing. Please wait!");
                return;
            }
            try
            {
                var oldValue = _query.LastOrderValue;
                // The visible editor shows which branch the constructor took.
                if (intValueTxt.Visibility == Visibility.Visible)
                {
                    _query.LastOrderValue = intValueTxt.Value.Value;
                }
                else
                {
                    string format = FindDateTimeFormatFromConverter();
                    object dateValue;
                    if( _query.InsertAndUpdateInfo.OrderColumnSelected.IsStringColumn)
                    {
                        // For string columns the date is written back as text in the converter's
                        // format, matching the form the constructor parsed.
                        dateValue = dateTimeValueDp.Value.Value.ToString(format);
                    }
                    else
                    {
                        dateValue = dateTimeValueDp.Value.Value;
                    }
                    _query.LastOrderValue = dateValue;
                }
                // Values are compared by their text, so values equal in text but different in
                // type, such as int 5 and long 5, are neither saved nor logged.
                if(oldValue.ToString() != _query.LastOrderValue.ToString())
                {
                    AppSetting.Instance.SaveDetailQuery(_query.Query.Id);
                    _query.AddLog(LogItem.Success("Reset order value to {0}", _query.LastOrderValue.ToString()));
                }
                Close();
            }
            catch(Exception ex)
            {
                // Conversion errors, including an empty editor, are shown to the user and the
                // window stays open.
                MessageBox.Show(ex.Message);
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
