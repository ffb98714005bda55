/*
 * Runs a MongoDB script on a background thread and shows its output in a dialog.
 * MongoDbHelper.ExecScript gets two callbacks: normal messages are appended as plain lines and
 * error messages in red. Each callback uses Dispatcher.Invoke to update the text on the UI thread,
 * and each message is followed by a line break. The thread is started before the dialog is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Styles;
using SQLServer2MongoDb.Windows;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for TestMongoScriptUserControl.xaml
    /// </summary>
    public partial class TestMongoScriptUserControl : UserControl
    {
        public TestMongoScriptUserControl()
        {
            InitializeComponent();
        }

        public void ShowCustomDialog(string script, ViewModels.QueryViewModel query)
        {
            new System.Threading.Thread(new System.Threading.ThreadStart(() => {

                MongoDbHelper.ExecScript(script, query, (msg) =>
                {
                    // Invoke blocks the worker until the line is added, so messages appear in the
                    // order the script reports them.
                    Dispatcher.Invoke(() =>
                    {
                        txtMessage.Inlines.Add(new Run(msg));
                        txtMessage.Inlines.Add(new LineBreak());
                    });
                },
                (msg) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        txtMessage.Inlines.Add(new Run(msg) {
                            Foreground = System.Windows.Media.Brushes.Red
                        });
                        txtMessage.Inlines.Add(new LineBreak());
                    });
                });

            })).Start();

            var dialog = new DialogWindow(this, "test script");
            // The dialog is 90% of the standard dialog size; a width of 800 gives 720.
            dialog.ShowCustomDialog((int)(SizeManager.Instance.Dialog.Width * 0.9),(int)(SizeManager.Instance.Dialog.Height * 0.9));
        }

       
    }
}
