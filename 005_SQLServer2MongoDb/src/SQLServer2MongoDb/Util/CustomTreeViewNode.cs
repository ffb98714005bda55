/*
 * Bindable tree node whose Name and IsChecked setters raise a property-change notification and
 * then call optional callbacks passed to the constructor. The parameterless constructor leaves
 * both callbacks null, so setters only notify. Children holds nested nodes.
 */
using System;
using System.Collections.Generic;
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Util;

public class CustomTreeViewNode : BindableBase
{
    private string? _name;

    public string? Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged("Name");
            // Runs on every assignment, even when the new name equals the old one.
            _onTextChanged?.Invoke(this);
        }
    }

    private bool _isChecked;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            OnPropertyChanged("IsChecked");
            if (_onCheckChanged != null && _preventRaiseCheckChangeEvent == false) _onCheckChanged(this);
        }
    }

    public bool VisibleTextBox { get; set; }
    public List<CustomTreeViewNode> Children { get; } = [];
    public bool VisibleTextBlock { get; set; } = true;
    private readonly Action<CustomTreeViewNode>? _onCheckChanged;
    private readonly Action<CustomTreeViewNode>? _onTextChanged;

    public CustomTreeViewNode()
    {
    }

    public CustomTreeViewNode(Action<CustomTreeViewNode> onCheckChanged)
    {
        _onCheckChanged = onCheckChanged;
    }

    public CustomTreeViewNode(Action<CustomTreeViewNode> onCheckChanged, Action<CustomTreeViewNode> onTextChanged)
    {
        _onCheckChanged = onCheckChanged;
        _onTextChanged = onTextChanged;
    }

    private bool _preventRaiseCheckChangeEvent;

    public void ResetChecked()
    {
        // The flag suppresses only the check callback for this one assignment. The IsChecked
        // notification still fires, so bound views update without the handler running.
        _preventRaiseCheckChangeEvent = true;
        IsChecked = false;
        _preventRaiseCheckChangeEvent = false;
    }
}
