/*
 * Lets the user enter a group's name and integer index. The constructor fills the two boxes from
 * the given GroupInfo, or sets index "0" when none is given. The button builds a new GroupInfo
 * from the trimmed inputs and closes the window. Callers read the result from Group; it still
 * holds the object passed in if the button never succeeded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdeNix.CrossSync.Models;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for GroupInfoWindow.xaml
    /// </summary>
    public partial class GroupInfoWindow : Window
    {
        public GroupInfoWindow(GroupInfo _group)
        {
            this.Group = _group;

            InitializeComponent();

            if (this.Group != null)
            {
                nameTextBox.Text = this.Group.Name;
                indexTextBox.Text = this.Group.Index.ToString();
            }
            else
            {
                indexTextBox.Text = "0";
            }

            // Activated fires on every activation, not just the first, so the name is refocused
            // and fully selected whenever the window comes back to the front.
            this.Activated += GroupInfoWindow_Activated;
        }

        public GroupInfo Group { get; private set; }

        private void GroupInfoWindow_Activated(object sender, EventArgs e)
        {
            nameTextBox.Focus();
            nameTextBox.SelectAll();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string name = nameTextBox.Text.Trim();
            // A blank name or index returns with no message and leaves the window open.
            if (String.IsNullOrWhiteSpace(name))
                return;

            string indexText = indexTextBox.Text.Trim();
            if (String.IsNullOrWhiteSpace(indexText))
                return;

            int index;
            // Digit-only text can still fail here, for example "99999999999" is beyond Int32 range
            // and shows the message.
            if (!Int32.TryParse(indexText, out index))
            {
                MessageBox.Show("index must be an integer");
                return;
            }


            // A fresh object is assigned rather than editing the one passed in, so the caller's
            // original keeps its values.
            Group = new GroupInfo();

            Group.Name = name;
            Group.Index = index;

            Close();

        }

        private void indexTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handled is set when the typed text contains any non-digit, which cancels that input.
            // "7" passes, while "a" or "-" is blocked, so a negative index cannot be typed.
            e.Handled = System.Text.RegularExpressions.Regex.IsMatch(e.Text, "[^0-9]+");
        }

        private void indexTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            indexTextBox.SelectAll();
        }
    }
}
