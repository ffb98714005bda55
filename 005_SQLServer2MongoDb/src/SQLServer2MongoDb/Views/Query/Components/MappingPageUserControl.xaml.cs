/*
 * Code-behind for a WPF page that lists MappingColumnInfo rows in mappingColumnListBox and passes
 * edits to the MappingModelUI found in DataContext. Mouse handlers keep a multi-row selection,
 * using a shift-click anchor and ctrl-click toggling. Context-menu actions (check, uncheck, map
 * empty fields, delete) act on that selection, or on the row the menu belongs to. Bulk edits store
 * a one-step undo closure along with the selection it was made for; Ctrl+Z runs it once, and a
 * different selection, a new DataContext, a delete or a check-all discards it. Pasting into
 * destination combo boxes can spread a multi-line clipboard text over consecutive rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Views.Query.Components
{
    public partial class MappingPageUserControl : UserControl
    {
        /// <summary>
        /// Row of the last plain or ctrl click; a shift-click selects from here to the clicked row.
        /// Null after a reset.
        /// </summary>
        private MappingColumnInfo _selectionAnchor;
        /// <summary>
        /// Re-entrancy guard, set while code assigns SQLColumnDataTypeChange, so the data-type
        /// combo handler ignores the selection changes those assignments cause.
        /// </summary>
        private bool _isUpdatingSelectedDataTypes;
        /// <summary>
        /// The single pending undo step; null means Ctrl+Z does nothing.
        /// </summary>
        private Action _mappingUndoAction;
        /// <summary>
        /// Copy of the list selection taken when the undo was stored; the undo stays valid only
        /// while the current selection holds the same rows, in any order.
        /// </summary>
        private List<MappingColumnInfo> _mappingUndoSelection;

        /// <summary>
        /// Snapshot of one row's destination mapping, taken before MapEmptyFields runs; the
        /// converter is stored as a new ConvertInfo built from the row's converter.
        /// </summary>
        private sealed class DestinationMappingUndoValue
        {
            public MongoDBFieldInfo SelectedFieldItem { get; set; }
            public string SelectedFieldItemText { get; set; }
            public MongoDBFieldInfo SelectedFieldDataTypeItem { get; set; }
            public ConvertInfo ConverterFunction { get; set; }
        }

        public MappingPageUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Scrolls the outer ScrollViewer by the raw wheel Delta unless the wheel is over a combo
        /// box part (a drop-down item's border, the combo itself, or the named text blocks or grid)
        /// or a combo holds mouse capture; those cases return unhandled so the combo gets the
        /// wheel. Example: Delta 120 moves VerticalOffset back by 120.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.OriginalSource != null)
            {
                if (e.OriginalSource is Border)
                {
                    var borderObject = (Border)e.OriginalSource;
                    if (borderObject.TemplatedParent != null && borderObject.TemplatedParent is ComboBoxItem)
                        return;
                }
                else if (e.OriginalSource is ComboBox)
                {
                    return;
                }
                else if (e.OriginalSource is TextBlock)
                {
                    var tbmain = (TextBlock)e.OriginalSource;
                    if (tbmain.Name == "cbbTextBlock2" || tbmain.Name == "cbbTextBlock1")
                        return;
                }
                else if (e.OriginalSource is Grid)
                {
                    var mygr = (Grid)e.OriginalSource;
                    if (mygr.Name == "cbbGrid")
                        return;
                }
            }
            else if (e.MouseDevice != null && e.MouseDevice.Captured != null)
            {
                // Capture is checked only when OriginalSource is null.
                if (e.MouseDevice.Captured is ComboBox)
                {
                    return;
                }
            }

            var scrollViewer = (ScrollViewer)sender;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            // Marking the event handled keeps inner controls from scrolling as well.
            e.Handled = true;
        }

        /// <summary>
        /// A shift-click selects a range and stops the ListBox's own handling. A ctrl-click toggles
        /// only the clicked row. A plain click is left unhandled so the ListBox selects the row
        /// normally.
        /// </summary>
        private void MappingRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var element = sender as FrameworkElement;
            var column = element?.DataContext as MappingColumnInfo;
            if (column == null)
            {
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                SelectMappingRange(column);
                e.Handled = true;
                return;
            }

            // The anchor moves on both plain and ctrl clicks, before the ctrl test.
            _selectionAnchor = column;
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (mappingColumnListBox.SelectedItems.Contains(column))
                {
                    mappingColumnListBox.SelectedItems.Remove(column);
                }
                else
                {
                    mappingColumnListBox.SelectedItems.Add(column);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Range selection uses positions in Items, so it follows the list's current display order.
        /// If the clicked row is not listed, nothing happens. If there is no anchor, or the anchor
        /// is no longer listed, only the clicked row is selected and it becomes the anchor.
        /// Otherwise the inclusive span is selected and the anchor stays put, so repeated
        /// shift-clicks pivot on the same row. Example: anchor at 5, click at 2, so rows 2, 3, 4
        /// and 5 are selected.
        /// </summary>
        private void SelectMappingRange(MappingColumnInfo column)
        {
            var targetIndex = mappingColumnListBox.Items.IndexOf(column);
            if (targetIndex < 0)
            {
                return;
            }

            var anchorIndex = _selectionAnchor != null ? mappingColumnListBox.Items.IndexOf(_selectionAnchor) : -1;
            // Clearing first makes the range replace the previous selection rather than extend it.
            mappingColumnListBox.UnselectAll();

            if (anchorIndex < 0)
            {
                mappingColumnListBox.SelectedItems.Add(column);
                _selectionAnchor = column;
                return;
            }

            var startIndex = Math.Min(anchorIndex, targetIndex);
            var endIndex = Math.Max(anchorIndex, targetIndex);
            for (var i = startIndex; i <= endIndex; i++)
            {
                mappingColumnListBox.SelectedItems.Add(mappingColumnListBox.Items[i]);
            }
        }

        /// <summary>
        /// Clears both the ListBox selection and the anchor, so the next shift-click starts fresh;
        /// the null check covers a ListBox field that is not yet set.
        /// </summary>
        private void ResetMappingSelection()
        {
            if (mappingColumnListBox != null)
            {
                mappingColumnListBox.UnselectAll();
            }
            _selectionAnchor = null;
        }

        /// <summary>
        /// Responds only to user edits: it skips while the guard flag is set and when the combo
        /// lacks keyboard focus. If the edited row is part of a multi-row selection, the new type
        /// is copied to every other selected row of the same group whose SQLColumnDataTypeChange
        /// differs. Old values are collected for one undo that also restores the edited row.
        /// </summary>
        private void SourceDataTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingSelectedDataTypes)
            {
                return;
            }

            var comboBox = sender as ComboBox;
            var column = comboBox?.DataContext as MappingColumnInfo;
            // IsKeyboardFocusWithin screens out selection changes that come from bindings while
            // rows load or refresh.
            if (comboBox == null || column == null || !comboBox.IsKeyboardFocusWithin)
            {
                return;
            }

            // The selection is captured here so the undo can be tied to exactly these rows.
            var selectedColumns = mappingColumnListBox.SelectedItems.Cast<MappingColumnInfo>().ToList();
            var selectedDataType = comboBox.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(selectedDataType))
            {
                return;
            }

            // The old type comes from the Tag of the removed ComboBoxItem; if there is none, the
            // row's SQLColumnDataType is used instead.
            var removedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as ComboBoxItem : null;
            var oldDataType = removedItem != null ? removedItem.Tag as string : column.SQLColumnDataType;
            // When the value did not really change, no undo is recorded.
            if (oldDataType == selectedDataType)
            {
                return;
            }

            var undoValues = new Dictionary<MappingColumnInfo, string>
            {
                [column] = oldDataType
            };
            // The flag stays set until the finally block, even if an assignment throws.
            _isUpdatingSelectedDataTypes = true;
            try
            {
                // With a single-row selection, or when the edited row is outside the selection,
                // only the edited row's old value goes into the undo.
                if (selectedColumns.Count > 1 && selectedColumns.Contains(column))
                {
                    foreach (var selectedColumn in selectedColumns)
                    {
                        if (!ReferenceEquals(selectedColumn, column) &&
                            selectedColumn.SQLColumnDataTypeChange != selectedDataType &&
                            IsSameSourceDataTypeGroup(column, selectedColumn))
                        {
                            undoValues[selectedColumn] = selectedColumn.SQLColumnDataTypeChange;
                            selectedColumn.SQLColumnDataTypeChange = selectedDataType;
                        }
                    }
                }
            }
            finally
            {
                _isUpdatingSelectedDataTypes = false;
            }

            // The undo is stored even for a single row; SetMappingUndo drops it at once if the
            // current selection already differs.
            SetMappingUndo(() => RestoreSourceDataTypes(undoValues), selectedColumns);
        }

        /// <summary>
        /// Join columns only group with join columns. Any other column groups only with a non-join
        /// target when both allow SQL type changes. Example: a normal changeable source and a
        /// changeable join target give false.
        /// </summary>
        private bool IsSameSourceDataTypeGroup(MappingColumnInfo sourceColumn, MappingColumnInfo targetColumn)
        {
            if (sourceColumn.IsJoinColumn)
            {
                return targetColumn.IsJoinColumn;
            }

            return sourceColumn.AllowChangeSQLDataType &&
                   targetColumn.AllowChangeSQLDataType &&
                   !targetColumn.IsJoinColumn;
        }

        /// <summary>
        /// Rows no longer in MappingColumnInfos (deleted or replaced) are skipped. The guard flag
        /// keeps the combos updated by these assignments from propagating or recording a new undo.
        /// </summary>
        private void RestoreSourceDataTypes(Dictionary<MappingColumnInfo, string> undoValues)
        {
            if (!(DataContext is MappingModelUI mappingModel) || mappingModel.MappingColumnInfos == null)
            {
                return;
            }

            _isUpdatingSelectedDataTypes = true;
            try
            {
                foreach (var undoValue in undoValues)
                {
                    if (mappingModel.MappingColumnInfos.Contains(undoValue.Key))
                    {
                        undoValue.Key.SQLColumnDataTypeChange = undoValue.Value;
                    }
                }
            }
            finally
            {
                _isUpdatingSelectedDataTypes = false;
            }
        }

        /// <summary>
        /// Delete needs no modifiers and no focused input control, so Delete still edits text
        /// inside text boxes and combos. Passing null makes GetSelectedColumns use the list
        /// selection alone. The event is handled whenever rows were selected, even if the dialog is
        /// declined.
        /// </summary>
        private void MappingPageUserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Delete && !IsMappingInputControlFocused())
            {
                if (DeleteSelectedColumns(null))
                {
                    e.Handled = true;
                }
                return;
            }

            // Ctrl+Z must be pressed with Ctrl alone. It is left to text boxes for their own undo,
            // and ignored when nothing is pending.
            if (Keyboard.Modifiers != ModifierKeys.Control || e.Key != Key.Z ||
                Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase || _mappingUndoAction == null)
            {
                return;
            }

            // The undo is cleared before it runs, so it fires once; a second Ctrl+Z does nothing.
            var undoAction = _mappingUndoAction;
            ClearMappingUndo();
            undoAction();
            e.Handled = true;
        }

        /// <summary>
        /// ButtonBase also covers check boxes and toggle buttons, so Delete does not remove rows
        /// while one of them has focus.
        /// </summary>
        private bool IsMappingInputControlFocused()
        {
            return Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase ||
                   Keyboard.FocusedElement is ComboBox ||
                   Keyboard.FocusedElement is ComboBoxItem ||
                   Keyboard.FocusedElement is PasswordBox ||
                   Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase;
        }

        /// <summary>
        /// Stored closures refer to rows of the previous model, so they are dropped when the
        /// DataContext changes.
        /// </summary>
        private void MappingPageUserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ClearMappingUndo();
        }

        /// <summary>
        /// Stores the closure and a copy of the selection. If the live selection already differs,
        /// for example when GetSelectedColumns used the menu's row instead, the undo is dropped at
        /// once. A null selection is stored as an empty list, which matches only an empty
        /// selection.
        /// </summary>
        private void SetMappingUndo(Action undoAction, IEnumerable<MappingColumnInfo> selectedColumns)
        {
            _mappingUndoAction = undoAction;
            _mappingUndoSelection = selectedColumns != null ? selectedColumns.ToList() : new List<MappingColumnInfo>();
            if (!IsMappingUndoSelectionCurrent())
            {
                ClearMappingUndo();
            }
        }

        /// <summary>
        /// Public so other code can discard the pending undo.
        /// </summary>
        public void ClearMappingUndo()
        {
            _mappingUndoAction = null;
            _mappingUndoSelection = null;
        }

        /// <summary>
        /// Any change that leaves a different set of selected rows discards the undo; reselecting
        /// the same rows keeps it.
        /// </summary>
        private void MappingColumnListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_mappingUndoAction == null || _mappingUndoSelection == null)
            {
                return;
            }

            if (!IsMappingUndoSelectionCurrent())
            {
                ClearMappingUndo();
            }
        }

        /// <summary>
        /// Compares as sets: same count and every selected row present in the stored copy. Example:
        /// stored {A,B}, current {B,A} gives true; current {A} gives false.
        /// </summary>
        private bool IsMappingUndoSelectionCurrent()
        {
            if (_mappingUndoSelection == null)
            {
                return false;
            }

            var selectedColumns = mappingColumnListBox.SelectedItems.Cast<MappingColumnInfo>().ToList();
            return selectedColumns.Count == _mappingUndoSelection.Count &&
                   selectedColumns.All(x => _mappingUndoSelection.Contains(x));
        }

        /// <summary>
        /// Right-clicking an unselected row makes it the only selected row and the anchor, so the
        /// context menu acts on it. Right-clicking inside the selection keeps the multi-row
        /// selection.
        /// </summary>
        private void MappingRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var element = sender as FrameworkElement;
            var column = element?.DataContext as MappingColumnInfo;
            if (column != null && !mappingColumnListBox.SelectedItems.Contains(column))
            {
                ResetMappingSelection();
                mappingColumnListBox.SelectedItem = column;
                _selectionAnchor = column;
            }
        }

        /// <summary>
        /// Returns a new list. If the MenuItem's Tag row is outside the selection, the list holds
        /// just that row. A null or non-MenuItem sender yields the plain selection.
        /// </summary>
        private List<MappingColumnInfo> GetSelectedColumns(object sender)
        {
            var selectedColumns = mappingColumnListBox.SelectedItems.Cast<MappingColumnInfo>().ToList();
            var menuItem = sender as MenuItem;
            var clickedColumn = menuItem?.Tag as MappingColumnInfo;
            if (clickedColumn != null && !selectedColumns.Contains(clickedColumn))
            {
                selectedColumns.Clear();
                selectedColumns.Add(clickedColumn);
            }
            return selectedColumns;
        }

        private void MenuItem_CheckSelectedClicked(object sender, MouseButtonEventArgs e)
        {
            SetSelectedColumnsCheckStatus(sender, true);
        }

        private void MenuItem_UncheckSelectedClicked(object sender, MouseButtonEventArgs e)
        {
            SetSelectedColumnsCheckStatus(sender, false);
        }

        /// <summary>
        /// Records only rows whose IsChecked will actually flip, lets the model apply the change to
        /// all target rows, and stores an undo only when something flips.
        /// </summary>
        private void SetSelectedColumnsCheckStatus(object sender, bool isChecked)
        {
            if (!(DataContext is MappingModelUI mappingModel))
            {
                return;
            }

            var selectedColumns = GetSelectedColumns(sender);
            if (selectedColumns.Count == 0)
            {
                return;
            }

            // Old values must be read before SetCheckStatus changes them.
            var undoValues = new Dictionary<MappingColumnInfo, bool>();
            foreach (var column in selectedColumns)
            {
                if (column.IsChecked != isChecked)
                {
                    undoValues[column] = column.IsChecked;
                }
            }

            mappingModel.SetCheckStatus(selectedColumns, isChecked);
            if (undoValues.Count > 0)
            {
                SetMappingUndo(() => RestoreSelectedColumnsCheckStatus(undoValues), selectedColumns);
            }
        }

        /// <summary>
        /// Writes each surviving row's old IsChecked back directly; rows removed from the model are
        /// skipped.
        /// </summary>
        private void RestoreSelectedColumnsCheckStatus(Dictionary<MappingColumnInfo, bool> undoValues)
        {
            if (!(DataContext is MappingModelUI mappingModel) || mappingModel.MappingColumnInfos == null)
            {
                return;
            }

            foreach (var undoValue in undoValues)
            {
                if (mappingModel.MappingColumnInfos.Contains(undoValue.Key))
                {
                    undoValue.Key.IsChecked = undoValue.Value;
                }
            }
        }

        private void MenuItem_DeleteSelectedClicked(object sender, MouseButtonEventArgs e)
        {
            DeleteSelectedColumns(sender);
        }

        /// <summary>
        /// Asks for confirmation, then removes the rows through the model, clears the undo, and
        /// resets the selection and anchor. Returns false only when no rows were targeted; a
        /// declined dialog or a non-MappingModelUI context still returns true.
        /// </summary>
        private bool DeleteSelectedColumns(object sender)
        {
            var selectedColumns = GetSelectedColumns(sender);
            if (selectedColumns.Count == 0)
            {
                return false;
            }

            // Example: a single row with Index 7 asks "delete column index 7?"; three rows ask
            // about "the 3 selected columns".
            var message = selectedColumns.Count == 1
                ? "Are you sure you want to delete column index " + selectedColumns[0].Index + "?"
                : "Are you sure you want to delete the " + selectedColumns.Count + " selected columns?";
            if (MessageBox.Show(message, "Notification", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                if (DataContext is MappingModelUI mappingModel)
                {
                    mappingModel.RemoveColumns(selectedColumns);
                    ClearMappingUndo();
                    ResetMappingSelection();
                }
            }
            return true;
        }

        /// <summary>
        /// Check-all records no undo and drops any pending one.
        /// </summary>
        private void MenuItem_CheckAllClicked(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MappingModelUI mappingModel)
            {
                ClearMappingUndo();
                mappingModel.SetCheckStatus(true);
            }
        }

        /// <summary>
        /// Same as check-all: no undo is recorded and any pending one is dropped.
        /// </summary>
        private void MenuItem_UnCheckAllClicked(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MappingModelUI mappingModel)
            {
                ClearMappingUndo();
                mappingModel.SetCheckStatus(false);
            }
        }

        /// <summary>
        /// With more than one targeted row, only those rows are mapped; with one or none, every row
        /// in MappingColumnInfos is. Example: three rows selected maps three; one row selected maps
        /// all. Rows with blank SelectedFieldItemText and non-null MongoDbCollectionFields are
        /// snapshotted first. The undo is tied to selectedColumns, not targetColumns.
        /// </summary>
        private void MenuItem_MapEmptyFieldClicked(object sender, MouseButtonEventArgs e)
        {
            if (!(DataContext is MappingModelUI mappingModel) || mappingModel.MappingColumnInfos == null)
            {
                return;
            }

            var selectedColumns = GetSelectedColumns(sender);
            var targetColumns = selectedColumns.Count > 1
                ? selectedColumns
                : mappingModel.MappingColumnInfos.ToList();
            if (targetColumns.Count == 0)
            {
                return;
            }

            // Only rows whose destination text is blank are captured; other rows have nothing to
            // restore.
            var undoValues = new Dictionary<MappingColumnInfo, DestinationMappingUndoValue>();
            foreach (var column in targetColumns)
            {
                if (string.IsNullOrWhiteSpace(column.SelectedFieldItemText) && column.MongoDbCollectionFields != null)
                {
                    undoValues[column] = new DestinationMappingUndoValue
                    {
                        SelectedFieldItem = column.SelectedFieldItem,
                        SelectedFieldItemText = column.SelectedFieldItemText,
                        SelectedFieldDataTypeItem = column.SelectedFieldDataTypeItem,
                        ConverterFunction = column.ConverterFunction != null ? new ConvertInfo(column.ConverterFunction) : null
                    };
                }
            }

            mappingModel.MapEmptyFields(targetColumns);
            if (undoValues.Count > 0)
            {
                SetMappingUndo(() => RestoreDestinationMappings(undoValues), selectedColumns);
            }
        }

        /// <summary>
        /// Writes back the four snapshot values on each surviving row with PreventRaiseEvent set,
        /// and restores that flag's prior value even if an assignment throws. It then calls
        /// ErrorValueChanged(true) once for the whole batch. The converter is rebuilt as a new
        /// ConvertInfo from the snapshot.
        /// </summary>
        private void RestoreDestinationMappings(Dictionary<MappingColumnInfo, DestinationMappingUndoValue> undoValues)
        {
            if (!(DataContext is MappingModelUI mappingModel) || mappingModel.MappingColumnInfos == null)
            {
                return;
            }

            foreach (var undoValue in undoValues)
            {
                if (mappingModel.MappingColumnInfos.Contains(undoValue.Key))
                {
                    var preventRaiseEvent = undoValue.Key.PreventRaiseEvent;
                    undoValue.Key.PreventRaiseEvent = true;
                    try
                    {
                        undoValue.Key.SelectedFieldItem = undoValue.Value.SelectedFieldItem;
                        undoValue.Key.SelectedFieldItemText = undoValue.Value.SelectedFieldItemText;
                        undoValue.Key.SelectedFieldDataTypeItem = undoValue.Value.SelectedFieldDataTypeItem;
                        undoValue.Key.ConverterFunction = undoValue.Value.ConverterFunction != null
                            ? new ConvertInfo(undoValue.Value.ConverterFunction)
                            : null;
                    }
                    finally
                    {
                        undoValue.Key.PreventRaiseEvent = preventRaiseEvent;
                    }
                }
            }

            mappingModel.ErrorValueChanged(true);
        }

        /// <summary>
        /// The MenuItem's Tag must hold an integer row index. Duplicating records no undo.
        /// </summary>
        private void MenuItem_DuplicateClicked(object sender, MouseButtonEventArgs e)
        {
            var index = int.Parse((sender as MenuItem).Tag.ToString());
            (DataContext as MappingModelUI).DuplicateColumn(index);
        }

        /// <summary>
        /// Same Tag rule as duplicate; the model converts the indexed row into a custom column.
        /// </summary>
        private void MenuItem_MakeCustomColumnClicked(object sender, MouseButtonEventArgs e)
        {
            var index = int.Parse((sender as MenuItem).Tag.ToString());
            (DataContext as MappingModelUI).MakeCustomColumn(index);
        }

        /// <summary>
        /// Same Tag rule; the model converts the indexed row into a join column.
        /// </summary>
        private void MenuItem_MakeJoinColumnClicked(object sender, MouseButtonEventArgs e)
        {
            var index = int.Parse((sender as MenuItem).Tag.ToString());
            (DataContext as MappingModelUI).MakeJoinColumn(index);
        }

        /// <summary>
        /// Copies the SQL name of the first row whose Index matches the Tag; nothing is copied if
        /// no row matches.
        /// </summary>
        private void MenuItem_CopyColumnNameClicked(object sender, MouseButtonEventArgs e)
        {
            var menu = sender as MenuItem;
            var index = int.Parse(menu.Tag.ToString());
            var mapInfo = ((DataContext as MappingModelUI).MappingColumnInfos.Where(x => x.Index == index)).FirstOrDefault();
            if (mapInfo != null)
            {
                Clipboard.SetText(mapInfo.SQLColumnName);
            }
        }

        /// <summary>
        /// Enter runs the column search. The selection is reset first because the search changes
        /// which rows are listed. IsLoading wraps the await, and focus returns to the box
        /// afterwards.
        /// </summary>
        private async void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var textbox = sender as TextBox;
                var mappingModel = DataContext as MappingModelUI;
                ResetMappingSelection();
                mappingModel.IsLoading = true;
                await mappingModel.SearchColumnAsync(textbox.Text);
                mappingModel.IsLoading = false;
                textbox.Focus();
            }
        }

        /// <summary>
        /// A double-click copies the TextBlock's text through the Windows Forms clipboard; any
        /// clipboard error, such as another process holding it, is ignored.
        /// </summary>
        private void TextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetText((sender as TextBlock).Text);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Converts Excel column letters to a 1-based number in bijective base 26. Null, empty, or
        /// any character outside uppercase A to Z returns -1. Examples: "A" is 1, "Z" is 26, "AA"
        /// is 27 (1*26+1), "AB" is 28.
        /// </summary>
        public static int ExcelColumnNameToIndex(string columnName)
        {
            if (string.IsNullOrEmpty(columnName)) { return -1; }
            if (!System.Text.RegularExpressions.Regex.IsMatch(columnName, @"^[A-Z]+$")) { return -1; }
            int sum = 0;
            for (int i = 0; i < columnName.Length; i++)
            {
                sum *= 26;
                sum += (columnName[i] - 'A' + 1);
            }
            return sum;
        }

        /// <summary>
        /// The text box's Tag holds its row; the model re-reads that row's data index on every
        /// keystroke.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var columnInfo = (sender as TextBox).Tag as MappingColumnInfo;
            (DataContext as MappingModelUI).HandleWhenDataIndexChanged(columnInfo);
        }

        /// <summary>
        /// Computes the viewport's bottom position and notifies the model only from 320 onward.
        /// Example: offset 100 plus viewport 250 is 350, which is passed on.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var lastRowLocation = e.VerticalOffset + e.ViewportHeight;
            if (lastRowLocation < 320)
                return;
            (DataContext as MappingModelUI).HandleWhenScrollChange(lastRowLocation);
        }

        /// <summary>
        /// Same check as the scroll event, but it reads the named scrollViewer directly so it can
        /// be called outside a scroll event.
        /// </summary>
        public void HandleWhenScrollChange()
        {
            var lastRowLocation = scrollViewer.VerticalOffset + scrollViewer.ViewportHeight;
            if (lastRowLocation < 320)
                return;
            (DataContext as MappingModelUI).HandleWhenScrollChange(lastRowLocation);
        }

        /// <summary>
        /// Resets the selection because the set of listed rows changes when the filter is switched
        /// on.
        /// </summary>
        private void ShowSelectedCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (DataContext is MappingModelUI mappingModel)
            {
                ResetMappingSelection();
                mappingModel.UpdateShowSelectedColumn(true);
            }
        }

        /// <summary>
        /// Resets the selection for the same reason when the filter is switched off.
        /// </summary>
        private void ShowSelectedCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (DataContext is MappingModelUI mappingModel)
            {
                ResetMappingSelection();
                mappingModel.UpdateShowSelectedColumn(false);
            }
        }

        /// <summary>
        /// If the user answers No, the raw clipboard text goes into the combo. If Yes, the text is
        /// split on the separator; each piece is trimmed, stripped of newlines, carriage returns,
        /// tabs and commas, and dropped if empty. One piece becomes the combo text. Several pieces
        /// are mapped one by one onto rows, starting at the combo's Tag index.
        /// </summary>
        private void PasteName(ComboBox cbb, string clipboardText, char pat)
        {
            var result = MessageBox.Show("Do you want to add the lines below yourself?", "Message", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Get the new content copied from the clipboard
                var contents = clipboardText.Split(pat);
                var list = new List<string>();
                foreach (var item in contents)
                {
                    var st = item.Trim().Replace("\n", "").Replace("\r", "").Replace("\t", "").Replace(",", "");
                    if (st.Length == 0) continue;
                    list.Add(st);
                }
                if (list.Count == 1)
                {
                    cbb.Text = list[0];
                }
                else if (list.Count > 1)
                {
                    // The row index advances on every attempt, but the next name is taken only
                    // when MapEmptyField returns true. Example: names [x,y] from index 3; row 3
                    // takes x, row 4 refuses, row 5 takes y.
                    var index = int.Parse(cbb.Tag.ToString());
                    var mappingModel = DataContext as MappingModelUI;
                    var count = 0;
                    var i = 0;
                    while (i < list.Count)
                    {
                        if (mappingModel.MapEmptyField(list[i], index)) { i++; }
                        index++;
                        count++;
                        // Caps the loop at 10001 attempts, in case rows keep refusing names.
                        if (count > 10000) break;
                    }
                }
            }
            else
            {
                cbb.Text = clipboardText;
            }
        }

        /// <summary>
        /// Ctrl+V with text on the clipboard is always handled here, so the combo's own paste never
        /// runs. A failed GetText leaves an empty string, which clears the combo. Any other
        /// exception is ignored.
        /// </summary>
        private void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.V)
            {
                try
                {
                    // Determine if there is text on the clipboard
                    if (Clipboard.ContainsText(TextDataFormat.Text))
                    {
                        e.Handled = true;
                        var cbb = sender as ComboBox;
                        var clipboardText = "";
                        try
                        {
                            clipboardText = Clipboard.GetText(TextDataFormat.Text).Trim();
                        }
                        catch
                        {
                        }
                        // A newline takes precedence over a tab, and a tab over a comma. Example:
                        // "a\tb\nc\td" splits on newlines, and PasteName strips the tabs, giving
                        // "ab" and "cd".
                        if (clipboardText.Contains("\n") || clipboardText.Contains("\t") || clipboardText.Contains(","))
                        {
                            if (clipboardText.Contains("\n"))
                            {
                                // New line
                                PasteName(cbb, clipboardText, '\n');
                            }
                            else if (clipboardText.Contains("\t"))
                            {
                                // Tab
                                PasteName(cbb, clipboardText, '\t');
                            }
                            else if (clipboardText.Contains(","))
                            {
                                // Comma
                                PasteName(cbb, clipboardText, ',');
                            }
                        }
                        else
                        {
                            cbb.Text = clipboardText;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A left press adds one new field; a press with any other button calls the plural add
        /// handler instead.
        /// </summary>
        private void Button_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                var mappingModel = DataContext as MappingModelUI;
                mappingModel?.HandleAddNewFieldClick();
            }
            else
            {
                var mappingModel = DataContext as MappingModelUI;
                mappingModel?.HandleAddNewFieldsClick();
            }
        }

        /// <summary>
        /// For Excel sources, non-numeric text is read as column letters; "C" sets DataIndex to 3
        /// and notifies the model. Numeric text is left to TextChanged, and invalid letters such as
        /// lowercase "c" change nothing.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            var columnInfo = textBox.Tag as MappingColumnInfo;
            var mappingModel = DataContext as MappingModelUI;
            if (mappingModel.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel && !int.TryParse(textBox.Text.Trim(), out var index))
            {
                index = ExcelColumnNameToIndex(textBox.Text.Trim());
                if (index != -1)
                {
                    columnInfo.DataIndex = index;
                    mappingModel.HandleWhenDataIndexChanged(columnInfo);
                }
            }
        }
    }
}
