/*
 * Keeps a cleaned master list of strings and narrows the combo box's items to those containing the
 * typed text, ignoring case, each time the template's edit box changes. The full list returns when
 * the drop-down closes. A shared _updatingItems flag stops both handlers from reacting to their
 * own item and text changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Pelrenor.Plugin.AutoCAD.UI;

/// <summary>
/// Editable combo box that filters its drop-down while the user types.
/// </summary>
internal sealed class SearchableLookupComboBox : ComboBox
{
    /// <summary>
    /// Blank entries are dropped and the rest trimmed, and case-insensitive duplicates keep their
    /// first spelling, so "Wall" followed by "wall " yields only "Wall".
    /// </summary>
    private readonly string[] _allItems;
    private TextBox? _editor;
    private bool _updatingItems;

    public SearchableLookupComboBox(IEnumerable<string> items, string text)
    {
        _allItems = items
            .Where(static item => !string.IsNullOrWhiteSpace(item))
            .Select(static item => item.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        ItemsSource = _allItems;
        IsEditable = true;
        // Turned off so built-in prefix matching does not compete with the substring filter in
        // Editor_TextChanged.
        IsTextSearchEnabled = false;
        StaysOpenOnEdit = true;
        Text = text;
        MaxDropDownHeight = 240;
    }

    public override void OnApplyTemplate()
    {
        // Detaches the previous edit box so that reapplying the template does not leave a second
        // handler attached.
        if (_editor is not null)
        {
            _editor.TextChanged -= Editor_TextChanged;
        }

        base.OnApplyTemplate();

        _editor = GetTemplateChild("PART_EditableTextBox") as TextBox;
        if (_editor is not null)
        {
            _editor.TextChanged += Editor_TextChanged;
        }
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingItems || _editor is null)
        {
            return;
        }

        var searchText = _editor.Text;
        var caretIndex = _editor.CaretIndex;
        var filteredItems = string.IsNullOrWhiteSpace(searchText)
            ? _allItems
            : _allItems.Where(item => item.IndexOf(searchText, System.StringComparison.CurrentCultureIgnoreCase) >= 0).ToArray();

        // Setting the flag makes the TextChanged event raised by restoring the text below return
        // at once.
        _updatingItems = true;
        try
        {
            ItemsSource = filteredItems;
            // Puts back the typed text and caret in case swapping the items altered them.
            _editor.Text = searchText;
            _editor.CaretIndex = System.Math.Min(caretIndex, searchText.Length);
            if (_editor.IsKeyboardFocusWithin && filteredItems.Length > 0)
            {
                IsDropDownOpen = true;
            }
        }
        finally
        {
            _updatingItems = false;
        }
    }

    protected override void OnDropDownClosed(System.EventArgs e)
    {
        base.OnDropDownClosed(e);

        // A close that happens while items are being filtered leaves the narrowed list in place.
        if (_updatingItems)
        {
            return;
        }

        _updatingItems = true;
        try
        {
            ItemsSource = _allItems;
        }
        finally
        {
            _updatingItems = false;
        }
    }
}
