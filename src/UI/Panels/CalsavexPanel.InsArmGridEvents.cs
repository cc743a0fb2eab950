/*
 * Connects the panel's InsGrid, ArmGrid, summary grid and search box to the active Rhino document.
 * Grid selections, double-clicks and button clicks collect object Guids or ArmSelectionRef values
 * and pass them to the shared selection and highlight helpers, while Escape or a click outside any
 * cell clears both the grid and the Rhino selection. Typing restarts _armSearchSuggestionTimer,
 * and RefreshArmSearchSuggestions then fills a popup with at most three matching object names.
 * Right-click handlers store the clicked row and header in fields that the later context-menu
 * opening and click handlers read, so the right-click must be handled first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Brushes = System.Windows.Media.Brushes;
using MenuItem = System.Windows.Controls.MenuItem;

namespace NorviLin.UI.Panels
{
  public partial class CalsavexPanel
  {
    /// <summary>
    /// Rebuilds the cached row and id list on every change. The row falls back from SelectedItem to
    /// CurrentItem to the first selected cell, so cell-only selection still yields a row.
    /// </summary>
    private void OnInsGridSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
      _insLastSelectedRow = null;
      _insLastSelectedRowIds.Clear();
      if (InsGrid.SelectedItem is DataRowView selectedRowView)
        _insLastSelectedRow = selectedRowView.Row;
      else if (InsGrid.CurrentItem is DataRowView currentRow)
        _insLastSelectedRow = currentRow.Row;

      if (_insLastSelectedRow == null)
      {
        foreach (DataGridCellInfo cell in InsGrid.SelectedCells)
        {
          if (cell.Item is DataRowView rowView)
          {
            _insLastSelectedRow = rowView.Row;
            break;
          }
        }
      }

      // Ids come from both SelectedCells and SelectedItems because, depending on selection mode,
      // either collection can be empty while the other is not. Non-Guid cell values such as DBNull
      // are skipped.
      if (_insTable != null && _insTable.Columns.Contains("Id"))
      {
        foreach (DataGridCellInfo cell in InsGrid.SelectedCells)
        {
          if (cell.Item is DataRowView rowView)
          {
            var value = rowView.Row["Id"];
            if (value is Guid g)
              _insLastSelectedRowIds.Add(g);
          }
        }

        foreach (DataRowView row in InsGrid.SelectedItems.OfType<DataRowView>())
        {
          var value = row.Row["Id"];
          if (value is Guid g)
            _insLastSelectedRowIds.Add(g);
        }
      }

      // Highlighting is driven by GetSelectedIdsFromInsCells, not by the list built above. An
      // empty result also clears the Rhino selection.
      var selected = GetSelectedIdsFromInsCells();

      UpdateHighlightsByIds(selected);

      if (selected.Count == 0)
        ClearRhinoSelection();
    }

    private void OnArmGridSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
      var selectedArmRefs = GetSelectedArmSelectionRefs();
      // An empty result leaves Rhino untouched, so losing the grid selection does not clear the
      // document selection here. Escape and clicks outside a cell do that instead.
      if (selectedArmRefs.Count == 0)
        return;

      SelectArmSelectionRefs(selectedArmRefs);
    }

    private void OnArmFilterKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Enter)
        return;

      // Enter in the filter box acts as the search button. Marking the key handled stops it from
      // reaching further KeyDown handlers.
      OnArmSearchClick(sender, new RoutedEventArgs());
      e.Handled = true;
    }

    private void OnArmSearchTextChanged(object sender, TextChangedEventArgs e)
    {
      // Set while AcceptArmSuggestion writes the chosen name, so that programmatic change neither
      // restarts the timer nor forgets the chosen container.
      if (_armSuggestionsSuppressTextChanged)
        return;

      // A manual edit invalidates any container remembered by OnArmSelectPanelClick. Restarting
      // the timer delays the refresh until typing pauses.
      _armSelectedContainerId = null;
      _armSearchSuggestionTimer.Stop();
      _armSearchSuggestionTimer.Start();
    }

    private void OnArmSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Only reacts while suggestions are showing, so the arrow keys otherwise keep their normal
      // caret behaviour in the text box.
      if (!ArmSearchSuggestionsPopup.IsOpen || ArmSearchSuggestionsList.Items.Count == 0)
        return;

      if (e.Key == Key.Down)
      {
        // Clamped to the last item. From -1 (no selection), Down moves to index 0.
        ArmSearchSuggestionsList.SelectedIndex = Math.Min(
          ArmSearchSuggestionsList.SelectedIndex + 1,
          ArmSearchSuggestionsList.Items.Count - 1);
        ArmSearchSuggestionsList.ScrollIntoView(ArmSearchSuggestionsList.SelectedItem);
        e.Handled = true;
        return;
      }

      if (e.Key == Key.Up)
      {
        // Clamped at 0. From index 0 or from -1, Up gives Max(-1, 0) or Max(-2, 0), which is 0 in
        // both cases.
        ArmSearchSuggestionsList.SelectedIndex = Math.Max(
          ArmSearchSuggestionsList.SelectedIndex - 1,
          0);
        ArmSearchSuggestionsList.ScrollIntoView(ArmSearchSuggestionsList.SelectedItem);
        e.Handled = true;
        return;
      }

      if (e.Key == Key.Enter)
      {
        AcceptArmSuggestion();
        e.Handled = true;
      }
    }

    private void OnArmSearchSuggestionClick(object sender, MouseButtonEventArgs e)
    {
      AcceptArmSuggestion();
    }

    private void OnArmSearchSuggestionKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter)
      {
        AcceptArmSuggestion();
        e.Handled = true;
        return;
      }

      if (e.Key == Key.Escape)
      {
        ArmSearchSuggestionsPopup.IsOpen = false;
        e.Handled = true;
      }
    }

    private void AcceptArmSuggestion()
    {
      // Without a selected string item nothing happens and the popup stays open.
      if (ArmSearchSuggestionsList.SelectedItem is not string text)
        return;

      // WPF raises TextChanged synchronously during the Text assignment, so the flag must bracket
      // it. Without the flag, the timer would restart and reopen the popup.
      _armSuggestionsSuppressTextChanged = true;
      ArmSearchTextBox.Text = text;
      ArmSearchTextBox.CaretIndex = ArmSearchTextBox.Text.Length;
      _armSuggestionsSuppressTextChanged = false;

      ArmSearchSuggestionsPopup.IsOpen = false;
      // The find is queued at Background priority so the popup closes and the text box finishes
      // updating before the search runs.
      base.Dispatcher.BeginInvoke(
        DispatcherPriority.Background,
        new Action(() => OnArmFindClick(this, new RoutedEventArgs())));
    }

    private void RefreshArmSearchSuggestions()
    {
      // Stopped first so the timer does not fire again until the next keystroke restarts it.
      _armSearchSuggestionTimer.Stop();

      // Guards against a call before these named controls exist.
      if (ArmSearchTextBox is null || ArmSearchSuggestionsList is null ||
          ArmSearchSuggestionsPopup is null)
        return;

      var filter = ArmSearchTextBox.Text?.Trim();
      if (string.IsNullOrEmpty(filter))
      {
        // Empty text, a missing document and no matches all close the popup and drop the old
        // ItemsSource, so stale names are never offered.
        ArmSearchSuggestionsPopup.IsOpen = false;
        ArmSearchSuggestionsList.ItemsSource = null;
        return;
      }

      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
      {
        ArmSearchSuggestionsPopup.IsOpen = false;
        ArmSearchSuggestionsList.ItemsSource = null;
        return;
      }

      var suggestions = GetArmPanelSuggestions(doc, filter);
      if (suggestions.Count == 0)
      {
        ArmSearchSuggestionsPopup.IsOpen = false;
        ArmSearchSuggestionsList.ItemsSource = null;
        return;
      }

      ArmSearchSuggestionsList.ItemsSource = suggestions;
      // Preselecting the first item lets Enter accept it without any arrow key.
      ArmSearchSuggestionsList.SelectedIndex = 0;
      ArmSearchSuggestionsPopup.IsOpen = true;
    }

    /// <summary>
    /// Walks doc.Objects and keeps visible, non-deleted objects that TryGetSolidBrep accepts and
    /// whose trimmed name contains the filter, ignoring case. The case-insensitive set collapses
    /// names that differ only in case and keeps the first spelling seen. For example, filter "p1"
    /// over P10, p10, P11, P12, P13 yields P10, P11 and P12, and the loop stops at the third
    /// distinct name.
    /// </summary>
    private static List<string> GetArmPanelSuggestions(RhinoDoc doc, string filter)
    {
      var suggestions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      foreach (var obj in doc.Objects)
      {
        if (obj.IsDeleted || !obj.Visible)
          continue;

        if (!TryGetSolidBrep(obj.Geometry, out _))
          continue;

        var name = obj.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name) ||
            name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
          continue;

        suggestions.Add(name);
        if (suggestions.Count >= 3)
          break;
      }

      return suggestions.ToList();
    }

    private void OnArmSelectPanelClick(object sender, RoutedEventArgs e)
    {
      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
      {
        ArmStatusTextBlock.Text = "No hay documento activo en Rhino.";
        return;
      }

      var containers = GetArmContainersFromPanelSearch(doc);
      if (containers.Count == 0)
        return;

      bool selectContainedParts = ArmPanelContainsCheckBox?.IsChecked == true;
      // The container id is remembered only when exactly one container was found and the
      // contained-parts box is unchecked. Otherwise it is cleared.
      _armSelectedContainerId = selectContainedParts || containers.Count != 1
        ? null
        : containers[0].Id;

      // Replaces rather than extends the current Rhino selection.
      doc.Objects.UnselectAll();
      int selected = 0;
      foreach (var container in containers)
      {
        var rhinoObj = doc.Objects.FindId(container.Id);
        if (rhinoObj is null)
          continue;

        // Select returns how many objects it selected. Only positive counts are added to the
        // status total.
        int count = rhinoObj.Select(true);
        if (count > 0)
          selected += count;
      }

      doc.Views.Redraw();
      // With exactly one selected object the message shows the first container's name. Otherwise
      // it shows the count, which may be 0.
      ArmStatusTextBlock.Text = selected == 1
        ? $"Panel seleccionado: {containers[0].Name}."
        : $"Paneles seleccionados: {selected}.";
    }

    /// <summary>
    /// The "Fila" label column binds raw values at auto width. Every other column formats with N2
    /// and shares the remaining width by star sizing, with at least 60 units each; for example,
    /// 1234.5 shows as 1,234.50 in an en-US format. The "[name]" path indexes the DataRowView by
    /// column name, so names with spaces or symbols still bind.
    /// </summary>
    private void OnArmSummaryGridAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
      if (e.Column is not DataGridTextColumn textColumn)
        return;

      if (string.Equals(e.PropertyName, "Fila", StringComparison.OrdinalIgnoreCase))
      {
        textColumn.Binding = new System.Windows.Data.Binding($"[{e.PropertyName}]");
        textColumn.Width = DataGridLength.Auto;
      }
      else
      {
        textColumn.Binding = new System.Windows.Data.Binding($"[{e.PropertyName}]")
        {
          StringFormat = "N2"
        };
        textColumn.MinWidth = 60d;
        textColumn.Width = new DataGridLength(1d, DataGridLengthUnitType.Star);
      }

      var centerStyle = new Style(typeof(TextBlock));
      centerStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
      centerStyle.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center));
      textColumn.ElementStyle = centerStyle;
    }

    private void OnArmSummaryGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
      var headerText = SpanishHeader(e.Column?.Header);
      var isFilaColumn = string.Equals(headerText, "Fila", StringComparison.OrdinalIgnoreCase);

      // Edits are refused on the label column and on any row that IsArmSummaryEditableRow rejects.
      if (isFilaColumn || !IsArmSummaryEditableRow(e.Row?.Item))
      {
        e.Cancel = true;
      }
    }

    private void OnArmSummaryGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
      if (e.EditAction == DataGridEditAction.Cancel)
        return;
      if (!IsArmSummaryEditableRow(e.Row?.Item))
        return;

      if (e.EditingElement is not TextBox textBox ||
          e.Row?.Item is not DataRowView rowView)
        return;

      var rawValue = textBox.Text?.Trim();
      // Blank input returns without cancelling, leaving the commit to the grid itself.
      if (string.IsNullOrEmpty(rawValue))
        return;

      var columnName = SpanishHeader(e.Column?.Header);
      if (string.IsNullOrWhiteSpace(columnName) || !rowView.Row.Table.Columns.Contains(columnName))
        return;

      // Setting Cancel on CellEditEnding keeps the cell in edit mode, so the user can correct the
      // text.
      if (!TryParseFlexibleDouble(rawValue, out var parsedValue))
      {
        ArmStatusTextBlock.Text = "General: valor numerico invalido.";
        e.Cancel = true;
        return;
      }

      // The snapshot is taken before any value changes, so it holds the prior state.
      CapturePanelUndoSnapshot();
      // Rewrites the text in round-trip form using the TextBox's own culture, so the grid's
      // binding commit parses the same number accepted here. For example, "1.234,5" becomes
      // "1234.5" under en-US.
      textBox.Text = parsedValue.ToString("R", textBox.Language.GetSpecificCulture());

      // Deferred so the grid completes its own commit first. The parsed double is then written
      // straight to the row and the find reruns, which is skipped when _armTable is null.
      base.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
      {
        rowView[columnName] = parsedValue;
        rowView.EndEdit();

        if (_armTable is null)
          return;

        OnArmFindClick(this, new RoutedEventArgs());
      }));
    }

    /// <summary>
    /// A row is editable only if its trimmed "Fila" label matches one of three labels, ignoring
    /// case; "%Pérdidas" is accepted with or without the accent.
    /// </summary>
    private static bool IsArmSummaryEditableRow(object item)
    {
      if (item is not DataRowView rowView)
        return false;

      var rowLabel = rowView.Row["Fila"]?.ToString()?.Trim() ?? string.Empty;
      return string.Equals(rowLabel, "Acero [kg/m]", StringComparison.OrdinalIgnoreCase)
             || string.Equals(rowLabel, "%Pérdidas", StringComparison.OrdinalIgnoreCase)
             || string.Equals(rowLabel, "%Perdidas", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseFlexibleDouble(string text, out double value)
    {
      value = 0d;
      if (string.IsNullOrWhiteSpace(text))
        return false;

      // Tries the current culture, then the invariant culture, and falls back to the manual
      // normalisation below only if both fail.
      if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        return true;
      if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        return true;

      // Spaces and apostrophes are removed as possible group separators, so "1 234'5" becomes
      // "12345".
      var normalized = text.Trim().Replace(" ", string.Empty).Replace("'", string.Empty);
      var lastComma = normalized.LastIndexOf(',');
      var lastDot = normalized.LastIndexOf('.');

      // When both separators appear, the last one is the decimal point. For example, "1.234,5"
      // becomes "1234.5", and "1,234.5" also becomes "1234.5".
      if (lastComma >= 0 && lastDot >= 0)
      {
        if (lastComma > lastDot)
          normalized = normalized.Replace(".", string.Empty).Replace(',', '.');
        else
          normalized = normalized.Replace(",", string.Empty);
      }
      else if (lastComma >= 0)
      {
        // With commas only, dots are dropped and the comma becomes the decimal point, so "12,5"
        // becomes "12.5".
        normalized = normalized.Replace(".", string.Empty).Replace(',', '.');
      }
      else if (normalized.Count(ch => ch == '.') > 1)
      {
        var idx = normalized.LastIndexOf('.');
        normalized = normalized.Substring(0, idx).Replace(".", string.Empty) + normalized.Substring(idx);
      }

      // On failure TryParse leaves value at 0 and the method returns false.
      return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Replaces the Rhino selection with the objects behind the selected cells. Ids with no object
    /// in the document are skipped because FindId returns null for them.
    /// </summary>
    private void OnInsGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      var ids = GetSelectedIdsFromInsCells();
      if (ids.Count == 0)
        return;

      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
        return;

      doc.Objects.UnselectAll();
      foreach (var id in ids)
      {
        var obj = doc.Objects.FindId(id);
        obj?.Select(true);
      }

      doc.Views.Redraw();
    }

    private void OnArmGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      var selectedArmRefs = GetSelectedArmSelectionRefs();
      if (selectedArmRefs.Count == 0)
      {
        // With no ArmSelectionRef values, falls back to the plain object ids in the selected
        // cells.
        var selectedIds = GetSelectedIdsFromArmCells();
        SelectObjectsByIds(selectedIds);
        return;
      }

      SelectArmSelectionRefs(selectedArmRefs);
    }

    /// <summary>
    /// Does the same as the double-click, but shows a message when no cells are selected. With no
    /// active document it returns silently.
    /// </summary>
    private void OnInsSelectClick(object sender, RoutedEventArgs e)
    {
      var ids = GetSelectedIdsFromInsCells();
      if (ids.Count == 0)
      {
        InsStatusTextBlock.Text = "Selecciona celdas para seleccionar insertos.";
        return;
      }

      var doc = RhinoDoc.ActiveDoc;
      if (doc is null)
        return;

      doc.Objects.UnselectAll();
      foreach (var id in ids)
      {
        var obj = doc.Objects.FindId(id);
        obj?.Select(true);
      }

      doc.Views.Redraw();
    }

    private void OnArmSelectClick(object sender, RoutedEventArgs e)
    {
      var selectedArmRefs = GetSelectedArmSelectionRefs();
      // With nothing selected, falls back to every reference in the current table. The status
      // reports the number of references, not the number of Rhino objects.
      if (selectedArmRefs.Count == 0)
        selectedArmRefs = GetAllArmSelectionRefsFromCurrentTable();

      if (selectedArmRefs.Count == 0)
      {
        ArmStatusTextBlock.Text = "No hay armaduras en la tabla para seleccionar.";
        return;
      }

      SelectArmSelectionRefs(selectedArmRefs);
      ArmStatusTextBlock.Text = $"Armaduras seleccionadas: {selectedArmRefs.Count}.";
    }

    private void OnInsGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Escape)
        return;

      // All three selection views are reset before highlights and the Rhino selection are cleared.
      // Handling the key in Preview keeps the grid from also acting on this Escape.
      InsGrid.SelectedItems.Clear();
      InsGrid.SelectedCells.Clear();
      InsGrid.SelectedItem = null;

      UpdateHighlightsByIds(Array.Empty<Guid>());
      ClearRhinoSelection();
      e.Handled = true;
    }

    /// <summary>
    /// Same as the InsGrid Escape handler, applied to ArmGrid.
    /// </summary>
    private void OnArmGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Escape)
        return;

      ArmGrid.SelectedItems.Clear();
      ArmGrid.SelectedCells.Clear();
      ArmGrid.SelectedItem = null;

      UpdateHighlightsByIds(Array.Empty<Guid>());
      ClearRhinoSelection();
      e.Handled = true;
    }

    private void OnInsGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      // A press anywhere the helper does not treat as a cell, such as empty space, deselects
      // everything.
      if (IsClickOnDataGridCell(e.OriginalSource))
        return;

      InsGrid.SelectedItems.Clear();
      InsGrid.SelectedCells.Clear();
      InsGrid.SelectedItem = null;
      _insLastSelectedRow = null;
      _insLastSelectedRowIds.Clear();

      UpdateHighlightsByIds(Array.Empty<Guid>());
      ClearRhinoSelection();
    }

    private void OnInsGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      // The clicked cell's row and header are stored for the context menu. A right-click outside
      // any cell clears both, which disables the sort items.
      var cell = FindParentControl<DataGridCell>(e.OriginalSource as DependencyObject);
      if (cell is null)
      {
        _insContextRowView = null;
        _insContextHeader = null;
        return;
      }

      _insContextRowView = cell.DataContext as DataRowView;
      _insContextHeader = SpanishHeader(cell.Column?.Header);

      if (_insContextRowView is not null)
      {
        // Makes the clicked row the selected item and ensures it is in SelectedItems, so the menu
        // acts on the row under the pointer.
        InsGrid.SelectedItem = _insContextRowView;
        if (!InsGrid.SelectedItems.Contains(_insContextRowView))
          InsGrid.SelectedItems.Add(_insContextRowView);
      }
    }

    private void OnInsGridContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      // Ascending and descending sorts need a header under the pointer. Reset needs a table with
      // at least one row.
      var hasHeader = !string.IsNullOrWhiteSpace(_insContextHeader);
      InsSortAscMenuItem.IsEnabled = hasHeader;
      InsSortDescMenuItem.IsEnabled = hasHeader;
      InsSortResetMenuItem.IsEnabled = _insTable != null && _insTable.Rows.Count > 0;
    }

    private void OnInsSortAscendingClick(object sender, RoutedEventArgs e)
    {
      ApplyInsSort(_insContextHeader, ascending: true);
    }

    private void OnInsSortDescendingClick(object sender, RoutedEventArgs e)
    {
      ApplyInsSort(_insContextHeader, ascending: false);
    }

    private void OnInsSortResetClick(object sender, RoutedEventArgs e)
    {
      if (_insTable is null)
        return;

      // If the order column is created here, rows are numbered in DataTable.Rows order, which
      // sorting the DefaultView never changes.
      EnsureInsOriginalOrderColumn();
      _insTable.DefaultView.Sort = "[__CalsavexOrder] ASC";
      InsGrid.Items.Refresh();
      InsStatusTextBlock.Text = "Orden restaurado.";
    }

    private void ApplyInsSort(string header, bool ascending)
    {
      // The header must match a column name exactly once trimmed; otherwise nothing happens.
      if (_insTable is null || string.IsNullOrWhiteSpace(header))
        return;

      var columnName = header.Trim();
      if (!_insTable.Columns.Contains(columnName))
        return;

      // Created before the first sort so a later reset can restore the load order.
      EnsureInsOriginalOrderColumn();

      // Closing brackets are doubled for the DataView sort syntax, so column a]b gives "[a]]b]
      // ASC".
      var escapedColumn = columnName.Replace("]", "]]");
      var direction = ascending ? "ASC" : "DESC";
      _insTable.DefaultView.Sort = $"[{escapedColumn}] {direction}";
      InsGrid.Items.Refresh();
      InsStatusTextBlock.Text = $"Ordenado por {columnName} ({(ascending ? "ascendente" : "descendente")}).";
    }

    private void EnsureInsOriginalOrderColumn()
    {
      if (_insTable is null)
        return;

      // Created only once. Existing rows get numbers 1 to n, while rows added later take
      // DefaultValue 0 and sort first on reset.
      if (!_insTable.Columns.Contains("__CalsavexOrder"))
      {
        var orderColumn = _insTable.Columns.Add("__CalsavexOrder", typeof(int));
        orderColumn.DefaultValue = 0;
        for (int i = 0; i < _insTable.Rows.Count; i++)
          _insTable.Rows[i][orderColumn] = i + 1;
      }
    }

    private void OnArmGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      // Unlike the InsGrid version, this does not reset the stored right-click row or header.
      if (IsClickOnDataGridCell(e.OriginalSource))
        return;

      ArmGrid.SelectedItems.Clear();
      ArmGrid.SelectedCells.Clear();
      ArmGrid.SelectedItem = null;

      UpdateHighlightsByIds(Array.Empty<Guid>());
      ClearRhinoSelection();
    }

    private void OnArmGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      var cell = FindParentControl<DataGridCell>(e.OriginalSource as DependencyObject);
      if (cell is null)
      {
        _armContextRow = null;
        _armContextHeader = null;
        return;
      }

      // Stores the row and header that OnArmGridContextMenuOpening and OnArmSelectByMarcaClick
      // read.
      _armContextRow = cell.DataContext as DataRowView;
      _armContextHeader = SpanishHeader(cell.Column?.Header);

      if (_armContextRow is not null)
      {
        ArmGrid.SelectedItem = _armContextRow;
        if (!ArmGrid.SelectedItems.Contains(_armContextRow))
          ArmGrid.SelectedItems.Add(_armContextRow);
      }
    }

    private void OnArmGridContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      // Select-by-mark is enabled when grid-selected marks exist, or when the right-click was on a
      // mark header cell whose row has a non-blank "Marca".
      var selectedMarcas = GetSelectedArmMarcas();
      var isMarcaHeader = IsArmMarcaHeader(_armContextHeader);
      var contextMarcaOk = _armContextRow != null &&
                           _armContextRow.Row.Table.Columns.Contains("Marca") &&
                           !string.IsNullOrWhiteSpace(Convert.ToString(_armContextRow.Row["Marca"], CultureInfo.CurrentCulture));

      ArmSelectByMarcaMenuItem.IsEnabled = selectedMarcas.Count > 0 || (isMarcaHeader && contextMarcaOk);
    }

    private void OnArmSelectByMarcaClick(object sender, RoutedEventArgs e)
    {
      var selectedMarcas = GetSelectedArmMarcas();
      // With no grid-selected marks, falls back to the right-clicked row's mark. Unlike the
      // menu-enabling check, this does not require the mark header.
      if (selectedMarcas.Count == 0 &&
          _armContextRow != null &&
          _armContextRow.Row.Table.Columns.Contains("Marca"))
      {
        var contextMarca = Convert.ToString(_armContextRow.Row["Marca"], CultureInfo.CurrentCulture) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(contextMarca))
          selectedMarcas.Add(contextMarca);
      }

      if (selectedMarcas.Count == 0)
      {
        ArmStatusTextBlock.Text = "Selecciona una celda de MARCA.";
        return;
      }

      // Collects references from every table row with a chosen mark. The set collapses repeats
      // according to ArmSelectionRef equality.
      var selectionRefs = new HashSet<ArmSelectionRef>();
      if (_armTable != null &&
          _armTable.Columns.Contains("Marca") &&
          _armTable.Columns.Contains("Refs"))
      {
        foreach (DataRow row in _armTable.Rows)
        {
          var marca = Convert.ToString(row["Marca"], CultureInfo.CurrentCulture) ?? string.Empty;
          if (!selectedMarcas.Contains(marca))
            continue;

          // The "Refs" cell must hold a List<ArmSelectionRef>. DBNull or any other type is
          // skipped.
          var refs = row["Refs"] as System.Collections.Generic.List<ArmSelectionRef>;
          if (refs is null)
            continue;

          foreach (var r in refs)
            selectionRefs.Add(r);
        }
      }

      if (selectionRefs.Count == 0)
      {
        ArmStatusTextBlock.Text = "No se encontraron elementos para la marca seleccionada.";
        return;
      }

      SelectArmSelectionRefs(selectionRefs);
      // The count shown is the number of distinct references gathered.
      ArmStatusTextBlock.Text = $"Seleccionados {selectionRefs.Count} elemento(s) por marca.";
    }
  }
}
