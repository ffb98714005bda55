/*
 * Shows a query's log in a text editor whose multi-line entries are colored by
 * MultiLineLogColorizer. While the editor has focus, auto-scroll is turned off so the user can
 * read without the view jumping, and losing focus turns it back on. When the DataContext becomes a
 * QueryViewModel, the editor is handed to it. Clicking a text block copies its text to the
 * clipboard and may also start an action.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdeNix.CrossSync.Helpers;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for QueryUserControl.xaml
    /// </summary>
    public partial class QueryUserControl : UserControl
    {
        public QueryUserControl()
        {
            InitializeComponent();

            LogEditor.TextArea.TextView.LineTransformers.Add(new MultiLineLogColorizer());
            LogEditor.TextArea.GotFocus += TextArea_GotFocus;
			LogEditor.TextArea.LostFocus += TextArea_LostFocus;

			

			DataContextChanged += QueryUserControl_DataContextChanged;
		}

		private void TextArea_LostFocus(object sender, RoutedEventArgs e)
		{
			var wizardViewModel = DataContext as ViewModels.QueryViewModel;
			if (wizardViewModel != null)
			{
				wizardViewModel.AutoScrollLog = true;
			}
		}

		private void TextArea_GotFocus(object sender, RoutedEventArgs e)
		{
			var wizardViewModel = DataContext as ViewModels.QueryViewModel;
			if (wizardViewModel != null)
			{
				wizardViewModel.AutoScrollLog = false;
			}
		}

		private void QueryUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var queryVm = DataContext as ViewModels.QueryViewModel;
			if (queryVm != null)
			{
				queryVm.LogEditor = LogEditor;
				// The tabs share this control: the editor is refilled with this job's log.
				queryVm.AddLog(Util.LogItem.TriggerLoadLog());
			}
		}

		/// <summary>
		/// Export text such as "Export successful file: out.json" opens "out.json", and the stop
		/// text sets IsNeedStopAutoResumeQuery. Any exception, for example from the clipboard or
		/// from starting the file, is caught and ignored.
		/// </summary>
		private void TextBlock_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                System.Windows.Controls.TextBlock txtBlck = sender as System.Windows.Controls.TextBlock;
                System.Windows.Forms.Clipboard.SetText(txtBlck.Text);

                if (txtBlck.Text != null && txtBlck.Text.StartsWith("Export successful file: "))
                {
                    System.Diagnostics.Process.Start(txtBlck.Text.Substring("Export successful file: ".Length));
                }
				else if(txtBlck.Text != null && txtBlck.Text.Contains("click here if you want to stop"))
				{
					(DataContext as ViewModels.QueryViewModel).IsNeedStopAutoResumeQuery = true;
				}
            }
            catch (Exception)
            {

            }
        }
    }
}
