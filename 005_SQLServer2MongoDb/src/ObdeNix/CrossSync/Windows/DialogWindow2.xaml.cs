/*
 * Hosts a caller-supplied UserControl inside mainGrid and closes itself through callbacks it hands
 * to the control's DataContext once the control has loaded. When that DataContext implements
 * IDialogContent, the close action leaves the result false and the yes action sets it true. When
 * it implements ICaptureWindowEvent, the window's key presses are forwarded to it.
 * ShowCustomDialog runs the window modally and returns the result. ShowCustom shows it modelessly,
 * disables the owner, and re-enables the owner when the window closes.
 */
using SQLServer2MongoDb.Interfaces;
using SQLServer2MongoDb.Base;
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for DialogWindow2.xaml
    /// </summary>
    public partial class DialogWindow2 : Window
    {
        /// <summary>
        /// Stays false unless the content's OnYesClick callback runs; ShowCustomDialog returns it,
        /// and the closing check skips its prompt when it is true.
        /// </summary>
        private bool _dialogResult = false;
        public UserControl DialogContent { get; set; }
        /// <summary>
        /// Owner state saved by ShowCustom, so that after closing the owner gets back its earlier
        /// IsEnabled value rather than a blanket true; _customOwner stays null for modal use.
        /// </summary>
        private bool _customOwnerIsEnabled = true;
        private Window _customOwner = null;
        public DialogWindow2(UserControl dialogContent, string dialogTitle)
        {
            InitializeComponent();
            Title = dialogTitle;
            DialogContent = dialogContent;
            // The DataContext is inspected only when the content loads, so a DataContext assigned
            // after construction but before load is still picked up.
            mainGrid.Children.Add(dialogContent);
            dialogContent.Loaded += DialogContent_Loaded;
        }

        public DialogWindow2(UserControl dialogContent, string dialogTitle, Window owner) : this(dialogContent, dialogTitle)
        {
            Owner = owner;
        }

        private void DialogContent_Loaded(object sender, RoutedEventArgs e)
        {
            // Both callbacks close the window and differ only in the result they leave behind.
            if (DialogContent.DataContext is IDialogContent)
            {
                ((IDialogContent)DialogContent.DataContext).OnCloseClick = new Action(() =>
                {
                    _dialogResult = false;
                    this.Close();
                });
                ((IDialogContent)DialogContent.DataContext).OnYesClick = new Action(() =>
                {
                    _dialogResult = true;
                    this.Close();
                });
            }

            if (this.DialogContent.DataContext is ICaptureWindowEvent)
            {
                PreviewKeyDown += Window_PreviewKeyDown;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The modifier flags are masked, so Ctrl counts as pressed even while Shift or Alt are
            // also held.
            bool isCtrlPressed = (e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            ((ICaptureWindowEvent)DialogContent.DataContext).OnKeyDown(e.Key, isCtrlPressed);
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so the returned value reflects how it was
        /// closed.
        /// </summary>
        public bool ShowCustomDialog(int width, int height)
        {
            Width = width;
            Height = height;
            ShowDialog();
            return _dialogResult;
        }

        public void ShowCustom(int width, int height)
        {
            Width = width;
            Height = height;
            Show();
            // Show returns at once, so the owner is disabled afterwards to block it while this
            // window stays modeless.
            _customOwner = Owner;
            if (_customOwner != null)
            {
                _customOwnerIsEnabled = _customOwner.IsEnabled;
                _customOwner.IsEnabled = false;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Asks for confirmation only when the window is closing without a yes result and the
            // content opts in through ConfirmWhenClose. Any answer other than Yes cancels the
            // close. An exception while checking or asking lets the close proceed.
            if (!_dialogResult && DialogContent.DataContext is IDialogContent)
            {
                try
                {
                    if (((IDialogContent)DialogContent.DataContext).ConfirmWhenClose)
                    {
                        if (System.Windows.Forms.MessageBox.Show("Are you sure you want to close window?", "Message",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) !=
                            System.Windows.Forms.DialogResult.Yes)
                        {
                            e.Cancel = true;
                        }
                    }
                }
                catch { }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Detaches the hosted content from this window's grid.
            mainGrid.Children.Clear();

            if (_customOwner != null)
            {
                // Restores the owner's saved enabled state and returns focus to it only if it is
                // still visible; clearing the field keeps this step from running twice.
                _customOwner.IsEnabled = _customOwnerIsEnabled;
                if (_customOwner.IsVisible)
                    _customOwner.Focus();
                _customOwner = null;
            }
        }
    }
}
