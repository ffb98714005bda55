/*
 * Clickable panel that draws a two-part layout preview from three TextBlocks and colours them by
 * state. Update rebuilds the children whenever IsHorizontal changes. UpdateActivate only recolours
 * the first and third blocks when IsActivate or the hover flag changes. Colours come from
 * GetBackgroundColor, where IsActivate takes priority over hovering. A left mouse press runs
 * ClickCommand if its CanExecute allows it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace SQLServer2MongoDb.CustomControls
{
    public class LayoutTypeItem : StackPanel
    {
        /// <summary>
        /// Defaults to true, so the first Update in the constructor builds the stacked preview
        /// before any binding applies.
        /// </summary>
        public static readonly DependencyProperty IsHorizontalProperty = DependencyProperty.Register("IsHorizontal", typeof(bool), typeof(LayoutTypeItem), new PropertyMetadata(true, IsHorizontalChanged));
        public static readonly DependencyProperty IsActivateProperty = DependencyProperty.Register("IsActivate", typeof(bool), typeof(LayoutTypeItem), new PropertyMetadata(false, IsActivateChanged));
        public static readonly DependencyProperty ClickCommandProperty = DependencyProperty.Register("ClickCommand", typeof(ICommand), typeof(LayoutTypeItem), new PropertyMetadata(null, OnCommandPropertyChanged));

        /// <summary>
        /// Set by the MouseEnter and MouseLeave handlers; GetBackgroundColor reads it to pick the
        /// hover shade.
        /// </summary>
        private bool _isMouseOver;

        public LayoutTypeItem()
        {
            Update();
            Cursor = Cursors.Hand;
            AssignEventHanlder();
        }

        static LayoutTypeItem()
        {
            // Points the default style lookup at this type, so a theme style keyed to
            // LayoutTypeItem is applied if one exists.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LayoutTypeItem), new FrameworkPropertyMetadata(typeof(LayoutTypeItem)));
        }

        private void AssignEventHanlder()
        {
            MouseEnter += LayoutTypeItem_MouseEnter;
            MouseLeave += LayoutTypeItem_MouseLeave;
        }

        private void LayoutTypeItem_MouseLeave(object sender, MouseEventArgs e)
        {
            // The guard skips recolouring when the flag already matches.
            if (_isMouseOver)
            {
                _isMouseOver = false;
                UpdateActivate();
            }
        }

        private void LayoutTypeItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!_isMouseOver)
            {
                _isMouseOver = true;
                UpdateActivate();
            }
        }

        public bool IsHorizontal
        {
            get { return (bool)GetValue(IsHorizontalProperty); }
            set { SetValue(IsHorizontalProperty, value); }
        }

        private static void IsHorizontalChanged(DependencyObject obj, DependencyPropertyChangedEventArgs ev)
        {
            LayoutTypeItem layoutTypeItem = obj as LayoutTypeItem;
            if (layoutTypeItem != null)
            {
                layoutTypeItem.Update();
            }
        }

        public bool IsActivate
        {
            get { return (bool)GetValue(IsActivateProperty); }
            set { SetValue(IsActivateProperty, value); }
        }

        private static void IsActivateChanged(DependencyObject obj, DependencyPropertyChangedEventArgs ev)
        {
            LayoutTypeItem layoutTypeItem = obj as LayoutTypeItem;
            if (layoutTypeItem != null)
            {
                layoutTypeItem.UpdateActivate();
            }
        }

        public ICommand ClickCommand
        {
            get { return (ICommand)GetValue(ClickCommandProperty); }
            set { SetValue(ClickCommandProperty, value); }
        }

        private static void OnCommandPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LayoutTypeItem control = d as LayoutTypeItem;
            if (control == null)
            {
                return;
            }
            // Removing the handler before adding it keeps a single handler per control even when
            // ClickCommand is set several times. The handler is static and reads the current
            // command from the sender at click time.
            control.MouseLeftButtonDown -= OnControlLeftClick;
            control.MouseLeftButtonDown += OnControlLeftClick;
        }

        private static void OnControlLeftClick(object sender, MouseButtonEventArgs e)
        {
            var control = sender as LayoutTypeItem;
            if (control == null || control.ClickCommand == null)
            {
                return;
            }
            ICommand command = control.ClickCommand;
            // Both calls pass null, so the bound command gets no parameter from this control.
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        public void Update()
        {
            // True gives a vertical stack: a 35x5 bar, a 3-pixel transparent gap and a 35x15
            // block. False lays them side by side: a 10-wide bar, a 5-wide gap and a 20-wide
            // block, all 23 high.
            if (IsHorizontal)
            {
                Orientation = Orientation.Vertical;
                // Clearing first keeps exactly three children, which UpdateActivate relies on by
                // index.
                Children.Clear();
                TextBlock tb1 = new TextBlock();
                tb1.Text = string.Empty;
                tb1.Background = GetBackgroundColor();
                tb1.Width = 35;
                tb1.Height = 5;
                this.Children.Add(tb1);
                TextBlock tb2 = new TextBlock();
                tb2.Text = string.Empty;
                // The gap stays transparent; only the first and third blocks take state colours.
                tb2.Background = Brushes.Transparent;
                tb2.Width = 35;
                tb2.Height = 3;
                this.Children.Add(tb2);
                TextBlock tb3 = new TextBlock();
                tb3.Text = string.Empty;
                tb3.Background = GetBackgroundColor();
                tb3.Width = 35;
                tb3.Height = 15;
                this.Children.Add(tb3);
            }
            else
            {
                Orientation = Orientation.Horizontal;
                Children.Clear();
                TextBlock tb1 = new TextBlock();
                tb1.Text = string.Empty;
                tb1.Background = GetBackgroundColor();
                tb1.Width = 10;
                tb1.Height = 23;
                this.Children.Add(tb1);
                TextBlock tb2 = new TextBlock();
                tb2.Text = string.Empty;
                tb2.Background = Brushes.Transparent;
                tb2.Width = 5;
                tb2.Height = 23;
                this.Children.Add(tb2);
                TextBlock tb3 = new TextBlock();
                tb3.Text = string.Empty;
                tb3.Background = GetBackgroundColor();
                tb3.Width = 20;
                tb3.Height = 23;
                this.Children.Add(tb3);
            }
        }

        public void UpdateActivate()
        {
            // Index access assumes the layout built by Update, and any other child count is left
            // untouched. Index 1, the gap, keeps its transparent background.
            if (Children.Count == 3)
            {
                ((this.Children[0] as TextBlock)).Background = GetBackgroundColor();
                ((this.Children[2] as TextBlock)).Background = GetBackgroundColor();
            }
        }

        private Brush GetBackgroundColor()
        {
            // Active gives dark blue regardless of hover. Otherwise hovering gives near-black RGB
            // 10,10,10, and the default is grey RGB 80,80,80. Both of these brushes are created
            // anew on each call.
            if (IsActivate)
            {
                return Brushes.DarkBlue;
            }
            if (_isMouseOver)
            {
                return new SolidColorBrush(Color.FromRgb(10, 10, 10));
            }
            return new SolidColorBrush(Color.FromRgb(80, 80, 80));
        }
    }
}
