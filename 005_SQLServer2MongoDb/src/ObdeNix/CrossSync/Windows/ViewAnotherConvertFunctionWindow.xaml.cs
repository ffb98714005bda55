/*
 * Shows converter function code from mapping columns so the user can copy it into another column.
 * The query combobox lists the current query first, then other open query tabs that have at least
 * one column with a non-empty converter body and a non-blank field. Picking a query fills the
 * field combobox with that query's qualifying columns. Picking a field writes its header and body
 * into the two text boxes. The button copies only the body to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;

namespace ObdeNix.CrossSync.Windows
{
    /// <summary>
    /// Interaction logic for ViewAnotherConvertFunctionWindow.xaml
    /// </summary>
    public partial class ViewAnotherConvertFunctionWindow : Window
    {
        private QueryViewModel _query;
        private MappingColumnInfo _column;
        public ViewAnotherConvertFunctionWindow(QueryViewModel query, MappingColumnInfo column)
        {
            InitializeComponent();

            this._query = query;
            this._column = column;

            InitializeCombobox();

            // These handlers are attached only after InitializeCombobox, so the selections made
            // during setup don't raise them. That is why the setup code calls the update methods
            // directly.
            this.queryCombobox.SelectionChanged += QueryCombobox_SelectionChanged;
            this.fieldCombobox.SelectionChanged += FieldCombobox_SelectionChanged;
        }

        private void FieldCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HandleFieldChange();
        }

        private void QueryCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateWhenQuerySelectionChange();
        }

        private void InitializeCombobox()
        {
            List<ComboboxItem<Guid>> querySource = new List<ComboboxItem<Guid>>();
            querySource.Add(ComboboxItem<Guid>.Make(_query.Query.Id, _query.Query.DisplayName));

            try
            {
                // Any exception during this scan ends it. The items added so far, at least the
                // current query, are still shown.
                foreach (QueryViewModel other in Global.LayoutViewModel.QueryTabs)
                {
                    if (other.Query.Id != _query.Query.Id)
                    {
                        bool found = false;
                        foreach (MappingColumnInfo otherColumn in other.MappingInfo.MappingColumnInfos)
                        {
                            // The same three-part test is used again when listing fields, so every
                            // query offered here has at least one qualifying column to show.
                            if (otherColumn.ConverterFunction != null && !String.IsNullOrEmpty(otherColumn.ConverterFunction.Content) && !String.IsNullOrWhiteSpace(otherColumn.SelectedFieldItemText))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (found)
                        {
                            querySource.Add(ComboboxItem<Guid>.Make(other.Query.Id, other.Query.DisplayName));
                        }
                    }
                }
            }
            catch
            {

            }

            queryCombobox.ItemsSource = querySource;
            queryCombobox.SelectedIndex = 0;

            UpdateWhenQuerySelectionChange();

        }


        private void UpdateWhenQuerySelectionChange()
        {
            // The old list and selection are cleared first, so an early return below leaves the
            // field box empty rather than showing another query's fields.
            fieldCombobox.ItemsSource = null;
            fieldCombobox.SelectedIndex = -1;

            ComboboxItem<Guid> selectedItem = queryCombobox.SelectedItem as ComboboxItem<Guid>;
            if (selectedItem == null)
                return;

            QueryViewModel queryModel = GetSelectedQueryModel(selectedItem.Value);
            if (queryModel == null)
                return;


            List<ComboboxItemMT<String>> source = new List<ComboboxItemMT<String>>();

            foreach (MappingColumnInfo otherColumn in queryModel.MappingInfo.MappingColumnInfos)
            {
                if (otherColumn.ConverterFunction != null && !String.IsNullOrEmpty(otherColumn.ConverterFunction.Content) && !String.IsNullOrWhiteSpace(otherColumn.SelectedFieldItemText))
                {
                    // The column being edited is left out of its own query's list, matched by
                    // field text. If it is that query's only qualifying column, the query is
                    // listed but no fields are.
                    if (queryModel.Query.Id == _query.Query.Id && otherColumn.SelectedFieldItemText == _column.SelectedFieldItemText)
                    {
                        continue;
                    }

                    ComboboxItemMT<String> item = new ComboboxItemMT<String>();
                    item.Text = otherColumn.SelectedFieldItemText;
                    item.Value = otherColumn.ConverterFunction.Content;
                    // Text holds the field name, Value holds the function body, and ExData holds
                    // the header. HandleFieldChange later reads Value and ExData.
                    item.ExData = otherColumn.ConverterFunction.Header;
                    source.Add(item);
                }
            }

            fieldCombobox.ItemsSource = source;
            fieldCombobox.SelectedIndex = source.Count > 0 ? 0 : -1;

            // Called directly because when the list is empty the selection stays at -1 and no
            // change event fires. The text boxes would otherwise keep stale content.
            HandleFieldChange();
        }

        private void HandleFieldChange()
        {
            contentTextBox.Text = "";
            headerFunction.Text = "";

            if (fieldCombobox.SelectedIndex == -1)
                return;

            ComboboxItemMT<String> selectedField = fieldCombobox.SelectedItem as ComboboxItemMT<String>;

            if (selectedField == null)
                return;

            // The header is followed by a newline and an opening brace. For example, a header
            // "string F(string v)" displays as two lines, ending with "{".
            headerFunction.Text = selectedField.ExData.ToString() + "\n{";

            contentTextBox.Text = selectedField.Value;
        }

        private QueryViewModel GetSelectedQueryModel(Guid id)
        {
            // The window's own query is returned directly. Other ids go through FindQueryById, and
            // the caller stops on a null result.
            if (_query.Query.Id == id)
            {
                return _query;
            }

            return Global.LayoutViewModel.FindQueryById(id);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(this.contentTextBox.Text);
        }
    }
}
