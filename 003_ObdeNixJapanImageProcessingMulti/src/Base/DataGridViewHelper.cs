/*
 * Builds data-bound DataGridView columns through extension methods, so a form can add one with a
 * single call. Each public overload fills in defaults (the header is the bound property name, the
 * width is -1 so the grid keeps its default, the column is editable and not fill) and passes them
 * to one private factory. The factory creates and configures the column, and the overload adds it
 * to the grid's Columns collection, so columns appear in the order of the calls.
 */
using System.Windows.Forms;

namespace ObdeNix.Japan.ImageProcessing.MultiServerManager.Base
{
    public static class DataGridViewHelper
    {
        /// <summary>
        /// Creates a text column bound to dataPropertyName. Any width of zero or less, such as the
        /// -1 the overloads pass, leaves the grid's default width in place.
        /// </summary>
        private static DataGridViewTextBoxColumn GenTextColumn(string dataPropertyName, string headerText, int width,
            bool readOnly, bool isFillColumn = false)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = headerText,
                DataPropertyName = dataPropertyName
            };
            if (width > 0)
            {
                col.Width = width;
            }

            col.ReadOnly = readOnly;
            // A fill column takes a share of the grid's spare width. MinimumWidth 20 stops it from
            // shrinking to nothing when the other columns use up the space.
            if (isFillColumn)
            {
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                col.MinimumWidth = 20;
            }

            return col;
        }

        /// <summary>
        /// Works like GenTextColumn but creates a check-box cell, which is suited to bool
        /// properties. There is no fill option, and width follows the same rule: zero or less keeps
        /// the default.
        /// </summary>
        private static DataGridViewCheckBoxColumn GenCheckBoxColumn
            (string dataPropertyName, string headerText, int width, bool readOnly)
        {
            var col = new DataGridViewCheckBoxColumn
            {
                HeaderText = headerText,
                DataPropertyName = dataPropertyName
            };
            if (width > 0)
            {
                col.Width = width;
            }

            col.ReadOnly = readOnly;
            return col;
        }

        /// <summary>
        /// The property name doubles as the header, so AddTextColumn("Port") gives a column headed
        /// "Port" that shows each row's Port value.
        /// </summary>
        public static void AddTextColumn(this DataGridView dataGridView, string dataPropertyName)
        {
            var col = GenTextColumn(dataPropertyName, dataPropertyName, -1, false, false);
            dataGridView.Columns.Add(col);
        }

        public static void AddTextColumn(this DataGridView dataGridView, string dataPropertyName, string headerText)
        {
            var col = GenTextColumn(dataPropertyName, headerText, -1, false, false);
            dataGridView.Columns.Add(col);
        }

        public static void AddTextColumn(this DataGridView dataGridView, string dataPropertyName, string headerText,
            int width)
        {
            var col = GenTextColumn(dataPropertyName, headerText, width, false, false);
            dataGridView.Columns.Add(col);
        }

        public static void AddTextColumn(this DataGridView dataGridView, string dataPropertyName, int width)
        {
            var col = GenTextColumn(dataPropertyName, dataPropertyName, width, false, false);
            dataGridView.Columns.Add(col);
        }

        public static void AddTextColumn(this DataGridView dataGridView, string dataPropertyName, string headerText,
            int width, bool readOnly)
        {
            var col = GenTextColumn(dataPropertyName, headerText, width, readOnly, false);
            dataGridView.Columns.Add(col);
        }

        public static void AddTextColumn(this DataGridView dataGridView, string dataPropertyName, string headerText,
            int width, bool readOnly, bool isFillColumn)
        {
            var col = GenTextColumn(dataPropertyName, headerText, width, readOnly, isFillColumn);
            dataGridView.Columns.Add(col);
        }

        /// <summary>
        /// isFillColumn is left to its default of false, so this gives a fixed-width text column
        /// with only read-only chosen by the caller.
        /// </summary>
        public static void AddTextColumn(this DataGridView dataGridView, string dataPropertyName, string headerText,
            bool readOnly)
        {
            var col = GenTextColumn(dataPropertyName, headerText, -1, readOnly);
            dataGridView.Columns.Add(col);
        }

        /// <summary>
        /// The check-box overloads always make an editable column. A read-only check-box column
        /// cannot be built through this class.
        /// </summary>
        public static void AddCheckBoxColumn(this DataGridView dataGridView, string dataPropertyName, string headerText)
        {
            var col = GenCheckBoxColumn(dataPropertyName, headerText, -1, false);
            dataGridView.Columns.Add(col);
        }

        public static void AddCheckBoxColumn(this DataGridView dataGridView, string dataPropertyName, string headerText,
            int width)
        {
            var col = GenCheckBoxColumn(dataPropertyName, headerText, width, false);
            dataGridView.Columns.Add(col);
        }
    }
}
