/*
 * Shows any UserControl as the body of a window and reports whether it ended by a "yes" or by a
 * close. When the content loads, a DataContext that implements IDialogContent gets callbacks that
 * set the result and close the window, and one that implements ICaptureWindowEvent receives every
 * key press. The Show methods size the window from explicit pixels, from a ratio of SizeManager's
 * dialog size or from a ratio of the screen work area. Closing may ask for confirmation first, and
 * a query wizard's registration is dropped on close.
 */
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.Styles;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views.Query;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace SQLServer2MongoDb.Windows
{
    /// <summary>
    /// Interaction logic for DialogWindow.xaml
    /// </summary>
    public partial class DialogWindow : Window
    {
        /// <summary>
        /// Stays false unless the content's OnYesClick runs or ShowCustomDialog2 sets it;
        /// Window_Closing reads it to decide whether to confirm.
        /// </summary>
        private bool _dialogResult = false;
        public UserControl DialogContent { get; set; }
        public bool IsOkClicked
        {
            get { return _dialogResult; }
        }
        public DialogWindow(UserControl dialogContent, string dialogTitle)
        {
            InitializeComponent();
            this.Title = dialogTitle;
            this.DialogContent = dialogContent;
            this.mainGrid.Children.Add(dialogContent);
            // DataContext is read only when the content raises Loaded, so the view model must be
            // assigned by then or no callbacks are hooked.
            dialogContent.Loaded += DialogContent_Loaded;
        }

        public DialogWindow(UserControl dialogContent, string dialogTitle, Window owner)
        {
            InitializeComponent();
            this.Owner = owner;
            this.Title = dialogTitle;
            this.DialogContent = dialogContent;
            this.mainGrid.Children.Add(dialogContent);
            dialogContent.Loaded += DialogContent_Loaded;
        }

        private void DialogContent_Loaded(object sender, RoutedEventArgs e)
        {
            // The callbacks set the result before calling Close, so Window_Closing sees true after
            // "yes" and skips the confirmation prompt.
            if (this.DialogContent.DataContext is IDialogContent)
            {
                ((IDialogContent)this.DialogContent.DataContext).OnCloseClick = new Action(() =>
                {
                    this._dialogResult = false;
                    this.Close();
                });
                ((IDialogContent)this.DialogContent.DataContext).OnYesClick = new Action(() =>
                {
                    this._dialogResult = true;
                    this.Close();
                });
            }
            
            if (this.DialogContent.DataContext is ICaptureWindowEvent)
            {
                this.PreviewKeyDown += Window_PreviewKeyDown;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Bitmask test, so Ctrl held together with Shift or Alt still counts as Ctrl pressed.
            bool isCtrlPressed = (e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            ((ICaptureWindowEvent)this.DialogContent.DataContext).OnKeyDown(e.Key, isCtrlPressed);
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so the value returned is the final result.
        /// </summary>
        public bool ShowCustomDialog(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            this.ShowDialog();
            return _dialogResult;
        }
        
        public bool ShowCustomDialog(float ratioWidth, float ratioHeight)
        {
            // The cast truncates: a dialog width of 1000 with ratio 0.333 gives 333.
            this.Width = (int)(SizeManager.Instance.Dialog.Width * ratioWidth);
            this.Height = (int)(SizeManager.Instance.Dialog.Height * ratioHeight);
            
            this.ShowDialog();
            return _dialogResult;
        }
        
        public bool ShowCustomDialog()
        {
            this.Width = SizeManager.Instance.Dialog.Width;
            this.Height = SizeManager.Instance.Dialog.Height;
            this.ShowDialog();

            return _dialogResult;
        }

        /// <summary>
        /// Show returns at once, so there is no result to return; callers can read IsOkClicked
        /// after the window closes.
        /// </summary>
        public void ShowCustom()
        {
            this.Width = SizeManager.Instance.Dialog.Width;
            this.Height = SizeManager.Instance.Dialog.Height;
            this.Show();
        }

        public void ShowCustom(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            this.Show();
        }

        public void ShowCustomDialog2(float ratioWidth, float ratioHeight)
        {
            this.Width = (int)(SystemParameters.WorkArea.Width * ratioWidth);
            this.Height = (int)(SystemParameters.WorkArea.Height * ratioHeight);
            this.ResizeMode = System.Windows.ResizeMode.CanResize;
            // Setting the result to true before showing makes Window_Closing skip the close
            // confirmation for this window.
            this._dialogResult = true;
            this.Show();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs only for closes that did not come through OnYesClick; any exception thrown
            // while checking or prompting is ignored and the close goes on.
            if (!_dialogResult && this.DialogContent.DataContext is IDialogContent)
            {
                try
                {
                    if (((IDialogContent)this.DialogContent.DataContext).ConfirmWhenClose)
                    {
                        if (System.Windows.Forms.MessageBox.Show("Are you sure you want to close window?", "Message", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                        {
                            e.Cancel = true;
                        }
                    }
                }
                catch { }
            }
            // Only an owned wizard window unregisters its query, and only when the close was not
            // cancelled above.
            if (!e.Cancel && this.Owner != null && this.DialogContent is CreateQueryWizardUserControl && this.DialogContent.DataContext is QueryViewModel)
            {
                CreateQueryWizardUserControl.RemoveQueryDialog((this.DialogContent.DataContext as QueryViewModel).Query.Id);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Removing the content from the grid detaches the UserControl from this window, so the
            // same instance can be placed in another panel.
            this.mainGrid.Children.Clear();
        }
    }
}
