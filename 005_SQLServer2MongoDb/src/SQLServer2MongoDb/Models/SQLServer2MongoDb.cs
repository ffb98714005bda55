/*
 * Holds a tree-node model for picking SQL tables and views, plus WPF attached properties for text
 * boxes. Nodes are built by the static factories, and MakeChild copies a node and attaches a
 * callback that the IsChecked setter invokes. ResetChecked briefly turns that callback off.
 * TextBoxHelper's Hint and CornerRadius properties only store values. Its Placeholder property
 * wires focus and load events so that an empty TextBox shows the placeholder in gray and clears it
 * on focus.
 */
using SQLServer2MongoDb.Helpers;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Models
{
    public class SQLTableAndViewModel : BaseModel
    {
        #region Members

        private bool _isChecked;
        /// <summary>
        /// Starts true and is false only for the span of ResetChecked, which is how a reset avoids
        /// calling OnChecked.
        /// </summary>
        private bool _isRaiseCheckedEvent = true;

        #endregion Members

        #region Properties
        public List<SQLTableAndViewModel> Children { get; } = new List<SQLTableAndViewModel>();

        public string Name { get; set; }

        public string NaturalName { get; set; }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
                // Runs on every set, even when the value is unchanged, so the callback can fire
                // repeatedly for the same state.
                if (_isRaiseCheckedEvent && OnChecked != null) OnChecked(this);
            }
        }

        public bool IsTable { get; set; }

        public bool VisibleCheckBox { get; set; }

        public Action<SQLTableAndViewModel> OnChecked { get; set; }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Clears the check without invoking OnChecked, though PropertyChanged is still raised so
        /// bindings update.
        /// </summary>
        public void ResetChecked()
        {
            _isRaiseCheckedEvent = false;
            IsChecked = false;
            _isRaiseCheckedEvent = true;
        }

        public static SQLTableAndViewModel MakeRoot(string name)
        {
            // A root has no checkbox, a null NaturalName and IsTable false.
            return new SQLTableAndViewModel { IsChecked = false, Name = name, VisibleCheckBox = false };
        }

        /// <summary>
        /// Example: schema "dbo", name "Order$" gives "[dbo].[Order]", or "`dbo`.`Order`" when
        /// isMySql is set. Only the name loses '$' and apostrophes, not the schema. With an empty
        /// schema, Name is the raw name, and NaturalName always keeps it.
        /// </summary>
        public static SQLTableAndViewModel MakeTable(string schema, string name, bool isMySql = false)
        {
            return new SQLTableAndViewModel
            {
                IsChecked = false,
                Name = string.IsNullOrEmpty(schema) ? name : string.Format("{2}{0}{3}.{2}{1}{3}", schema, name.Replace("$", "").Replace("'", ""), isMySql ? "`" : "[", isMySql ? "`" : "]"),
                NaturalName = name,
                VisibleCheckBox = true,
                IsTable = true
            };
        }

        /// <summary>
        /// Views always use bracket quoting, and their names are not stripped of any characters.
        /// </summary>
        public static SQLTableAndViewModel MakeView( string schema, string name)
        {
            return new SQLTableAndViewModel
            {
                IsChecked = false,
                Name = string.IsNullOrEmpty(schema) ? name : string.Format("[{0}].[{1}]", schema, name),
                NaturalName = name,
                VisibleCheckBox = true,
                IsTable = false
            };
        }

        /// <summary>
        /// Children are not copied. OnChecked is assigned after IsChecked in the initializer, so
        /// building the copy never calls it.
        /// </summary>
        public static SQLTableAndViewModel MakeChild(SQLTableAndViewModel src, Action<SQLTableAndViewModel> onChecked)
        {
            return new SQLTableAndViewModel
            {
                IsChecked = false,
                Name = src.Name,
                NaturalName = src.NaturalName,
                VisibleCheckBox = src.VisibleCheckBox,
                IsTable=src.IsTable,
                OnChecked = onChecked
            };
        }
        #endregion Methods
    }
}

namespace SQLServer2MongoDb.Helpers
{
	public class TextBoxHelper
	{
		/// <summary>
		/// Registered without metadata or a change callback, so this class does nothing when it is
		/// set.
		/// </summary>
		public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached("Hint", typeof(string), typeof(TextBoxHelper));

		public static string GetHint(UIElement control)
		{
			return (string)control.GetValue(HintProperty);
		}

		public static void SetHint(UIElement control, string value)
		{
			control.SetValue(HintProperty, value);
		}

		public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(TextBoxHelper));

		public static CornerRadius GetCornerRadius(UIElement control)
		{
			return (CornerRadius)control.GetValue(CornerRadiusProperty);
		}

		public static void SetCornerRadius(UIElement control, CornerRadius value)
		{
			control.SetValue(CornerRadiusProperty, value);
		}

		public static readonly DependencyProperty PlaceholderProperty =
			DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(TextBoxHelper), new PropertyMetadata(string.Empty, OnPlaceholderChanged));

		public static string GetPlaceholder(DependencyObject obj)
		{
			return (string)obj.GetValue(PlaceholderProperty);
		}

		public static void SetPlaceholder(DependencyObject obj, string value)
		{
			obj.SetValue(PlaceholderProperty, value);
		}

		/// <summary>
		/// Detaching first keeps repeated placeholder changes from stacking duplicate handlers.
		/// Removing a handler that was never added has no effect.
		/// </summary>
		private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var tb = d as TextBox;
			if (tb != null)
			{
				// Always remove any possible events we might have attached to this TextBox
				tb.GotFocus -= RemovePlaceholder;
				tb.LostFocus -= ShowPlaceholder;
				tb.Loaded -= ShowPlaceholder;

				// If a new placeholder isn't specified, don't do anything else
				if (string.IsNullOrEmpty((string)e.NewValue))
					return;

				// Attach our events to handle showing/removing the placeholder
				tb.GotFocus += RemovePlaceholder;
				tb.LostFocus += ShowPlaceholder;
				tb.Loaded += ShowPlaceholder;
				// Applied at once as well, since Loaded may already have fired for this TextBox.
				ShowPlaceholder(tb, null);
			}
		}

		private static void RemovePlaceholder(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			// Whether the placeholder is showing is judged only from the current text matching it.
			if (tb != null && tb.Text == GetPlaceholder(tb))
			{
				tb.Text = string.Empty;
				tb.Foreground = Brushes.Black;
			}
		}

		private static void ShowPlaceholder(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			// Fills the box only when it is empty, so typed text survives losing focus.
			if (tb != null && string.IsNullOrEmpty(tb.Text))
			{
				tb.Text = GetPlaceholder(tb);
				tb.Foreground = Brushes.Gray;
			}
		}
	}
}
