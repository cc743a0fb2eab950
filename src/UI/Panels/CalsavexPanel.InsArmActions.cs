using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel
    {
        /// <summary>
        /// Keeps only the selected INS rows. It filters the containers and the match map to the
        /// selected Ids, recomputes counts with the current filter text, then rebuilds the table
        /// and the display-name map. It returns before taking an undo snapshot when there is no
        /// table or nothing is selected.
        /// </summary>
        private void OnInsIsolateClick(object sender, RoutedEventArgs e)
        {
            if (_insTable == null)
            {
                return;
            }

            // SelectedItems can be empty when the grid selects by cell, so the rows are then taken
            // from the selected cells.
            var selectedRows = InsGrid.SelectedItems.Cast<DataRowView>().ToList();
            if (selectedRows.Count == 0)
            {
                // Distinct merges cells from the same row. For example, three selected cells
                // spread over two rows give two row views.
                selectedRows = InsGrid.SelectedCells
                    .Select(cell => cell.Item)
                    .OfType<DataRowView>()
                    .Distinct()
                    .ToList();
            }

            if (selectedRows.Count == 0)
            {
                InsStatusTextBlock.Text = "Selecciona filas para aislar.";
                return;
            }

            var isolatedIds = new HashSet<Guid>();
            foreach (var rowView in selectedRows)
            {
                // Rows whose Id is not a Guid are skipped. If no selected row carries a Guid, the
                // set is empty and the filters below leave no containers.
                if (rowView?.Row is DataRow row && row["Id"] is Guid id)
                {
                    isolatedIds.Add(id);
                }
            }
            // The snapshot is taken after the Ids are read but before any state is replaced, so
            // undo gets back the pre-isolation containers and map.
            CapturePanelUndoSnapshot();

            _insContainers = _insContainers
                .Where(c => isolatedIds.Contains(c.Id))
                .ToList();
            // Called every time _insContainers is replaced, as the clear paths below also do.
            InvalidateInsContainerCache();

            // Passing the old comparer keeps key lookups in the filtered map behaving the same as
            // before.
            _insMatchMap = _insMatchMap
                .Where(kvp => isolatedIds.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, _insMatchMap.Comparer);

            // Counts come from the already filtered match map and are then mapped for display with
            // the filter text. That text is parsed again for the display-name map below.
            var insCounts = MapInsCountsForDisplay(BuildCountsFromMatches(_insMatchMap), ParseInsFilters(InsFilterTextBox.Text));
            var insNames = GetDistinctInsNamesFromCounts(insCounts);

            // The isolated Ids go to BuildInsTable together with the filtered containers, names
            // and counts.
            _insTable = BuildInsTable(
                RhinoDoc.ActiveDoc,
                _insContainers,
                insNames,
                insCounts,
                isolatedIds);

            // Binding the new DefaultView replaces the grid contents, so the previous selection no
            // longer applies.
            InsGrid.ItemsSource = _insTable.DefaultView;
            _insDisplayNameMap = BuildInsDisplayNameMap(
                _insMatchMap,
                ParseInsFilters(InsFilterTextBox.Text));
            InsStatusTextBlock.Text = $"Aisladas {_insContainers.Count} fila(s).";
            UpdateInsExportButtons();
        }

        /// <summary>
        /// ARM counterpart of the INS isolate. It uses the same selection fallback and filtering,
        /// but takes counts straight from the match map without filter mapping, and has no
        /// display-name map or container-cache step.
        /// </summary>
        private void OnArmIsolateClick(object sender, RoutedEventArgs e)
        {
            if (_armTable == null)
            {
                return;
            }

            var selectedRows = ArmGrid.SelectedItems.Cast<DataRowView>().ToList();
            if (selectedRows.Count == 0)
            {
                selectedRows = ArmGrid.SelectedCells
                    .Select(cell => cell.Item)
                    .OfType<DataRowView>()
                    .Distinct()
                    .ToList();
            }

            if (selectedRows.Count == 0)
            {
                ArmStatusTextBlock.Text = "Selecciona filas para aislar.";
                return;
            }

            // Boxed Guid values pass OfType<Guid>. DBNull or other values are dropped without
            // error.
            var isolatedIds = new HashSet<Guid>(selectedRows
                .Select(row => row.Row["Id"])
                .OfType<Guid>());
            CapturePanelUndoSnapshot();

            _armContainers = _armContainers
                .Where(c => isolatedIds.Contains(c.Id))
                .ToList();
            _armMatchMap = _armMatchMap
                .Where(kvp => isolatedIds.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, _armMatchMap.Comparer);

            var armCounts = BuildCountsFromMatches(_armMatchMap);
            var armNames = GetDistinctInsNamesFromCounts(armCounts);

            // The ARM table is built by the same BuildInsTable as the INS table.
            _armTable = BuildInsTable(
                RhinoDoc.ActiveDoc,
                _armContainers,
                armNames,
                armCounts,
                isolatedIds);

            ArmGrid.ItemsSource = _armTable.DefaultView;

            ArmStatusTextBlock.Text = $"Aisladas {_armContainers.Count} fila(s).";
            UpdateArmExportButtons();
        }

        /// <summary>
        /// Works in two modes. When the table has rows and an Id can be resolved, only those rows
        /// are removed. Otherwise the whole INS panel state is reset.
        /// </summary>
        private void OnInsClearClick(object sender, RoutedEventArgs e)
        {
            // The snapshot is taken only when there is a table row or container to lose, so
            // clearing an already empty panel records nothing.
            if ((_insTable != null && _insTable.Rows.Count > 0) || _insContainers.Count > 0)
            {
                CapturePanelUndoSnapshot();
            }

            if (_insTable != null && _insTable.Rows.Count > 0)
            {
                // Ids from selected items and from selected cells go into one HashSet, which
                // merges the same row reached both ways.
                var selectedIds = new HashSet<Guid>();
                if (_insTable.Columns.Contains("Id"))
                {
                    foreach (var rowView in InsGrid.SelectedItems.OfType<DataRowView>())
                    {
                        if (rowView.Row["Id"] is Guid id)
                        {
                            selectedIds.Add(id);
                        }
                    }

                    foreach (var cellInfo in InsGrid.SelectedCells)
                    {
                        if (cellInfo.Item is DataRowView rowView
                            && rowView.Row["Id"] is Guid id)
                        {
                            selectedIds.Add(id);
                        }
                    }

                    // Fallback chain when nothing is selected: current item, then the current
                    // cell's row, then the last selected row, then the stored last-selected Ids.
                    // The first source that gives an Id wins, and only the last one can add
                    // several.
                    if (selectedIds.Count == 0)
                    {
                        if (InsGrid.CurrentItem is DataRowView rowView
                            && rowView.Row["Id"] is Guid id)
                        {
                            selectedIds.Add(id);
                        }
                        else if (InsGrid.CurrentCell.Item is DataRowView cellRowView
                            && cellRowView.Row["Id"] is Guid cellId)
                        {
                            selectedIds.Add(cellId);
                        }
                        else if (_insLastSelectedRow != null
                            && _insLastSelectedRow["Id"] is Guid lastId)
                        {
                            selectedIds.Add(lastId);
                        }
                        else if (_insLastSelectedRowIds.Count > 0)
                        {
                            foreach (var lastSelectedId in _insLastSelectedRowIds)
                            {
                                selectedIds.Add(lastSelectedId);
                            }
                        }
                    }
                }

                // With no resolvable Id, or no Id column, control skips to the full reset below.
                if (selectedIds.Count > 0)
                {
                    // Indexes are collected first, because removing rows from a DataRowCollection
                    // while enumerating it with foreach throws.
                    var rowsToRemove = new List<(int Index, Guid? Id)>();
                    foreach (DataRow row in _insTable.Rows)
                    {
                        if (row["Id"] is Guid id && selectedIds.Contains(id))
                        {
                            var index = _insTable.Rows.IndexOf(row);
                            if (index >= 0)
                            {
                                rowsToRemove.Add((index, id));
                            }
                        }
                    }

                    if (rowsToRemove.Count > 0)
                    {
                        // Containers and match-map entries are removed for each matched Id before
                        // any table row is deleted.
                        foreach (var entry in rowsToRemove.OrderByDescending(r => r.Index))
                        {
                            if (entry.Id is Guid selectedId)
                            {
                                _insContainers = _insContainers
                                    .Where(c => c.Id != selectedId)
                                    .ToList();
                                _insMatchMap.Remove(selectedId);
                            }
                        }

                        InvalidateInsContainerCache();
                        // Removing in descending order keeps the stored indexes valid. Deleting
                        // row 5 and then row 2 works, while deleting row 2 first would shift row 5
                        // to index 4.
                        foreach (var entry in rowsToRemove.OrderByDescending(r => r.Index))
                        {
                            if (entry.Index >= 0 && entry.Index < _insTable.Rows.Count)
                            {
                                _insTable.Rows.RemoveAt(entry.Index);
                            }
                        }
                    }

                    // Selection, highlights and the Rhino selection are reset so nothing still
                    // points at a removed row.
                    InsGrid.SelectedItems.Clear();
                    InsGrid.SelectedCells.Clear();
                    InsGrid.SelectedItem = null;
                    UpdateHighlightsByIds(Array.Empty<Guid>());
                    ClearRhinoSelection();

                    // When the last row is removed, the table is dropped and find, isolate and
                    // select are disabled, the same end state the full reset reaches.
                    if (_insTable.Rows.Count == 0)
                    {
                        InsGrid.ItemsSource = null;
                        _insTable = null;
                        InsStatusTextBlock.Text = "Filtros limpiados.";
                        InsFindButton.IsEnabled = false;
                        InsIsolateButton.IsEnabled = false;
                        InsSelectButton.IsEnabled = false;
                        UpdateInsExportButtons();
                        return;
                    }

                    // After a partial removal, isolate and select stay enabled and the find button
                    // keeps its current state.
                    InsStatusTextBlock.Text = "Filas eliminadas.";
                    InsIsolateButton.IsEnabled = true;
                    InsSelectButton.IsEnabled = true;
                    UpdateInsExportButtons();
                    return;
                }
            }

            // Si no hay selección válida, limpia filtros del panel actual.
            _insSearchSuggestionTimer.Stop();
            // The full reset replaces containers, table, match map and display-name map with new
            // empty instances instead of clearing them.
            InsSearchSuggestionsPopup.IsOpen = false;
            InsSearchSuggestionsList.ItemsSource = null;
            InsSearchTextBox.Text = string.Empty;
            InsGrid.ItemsSource = null;
            _insContainers = new List<InsContainer>();
            InvalidateInsContainerCache();
            _insTable = null;
            _insMatchMap = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            // The display-name map is recreated with case-insensitive keys.
            _insDisplayNameMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            _insLastSelectedRow = null;
            // Clearing both last-selection fields stops the fallback chain above from resolving
            // rows of the discarded table.
            _insLastSelectedRowIds.Clear();
            InsStatusTextBlock.Text = "Filtros limpiados.";
            InsFindButton.IsEnabled = false;
            InsIsolateButton.IsEnabled = false;
            InsSelectButton.IsEnabled = false;
            UpdateInsExportButtons();

            InsGrid.SelectedItems.Clear();
            InsGrid.SelectedCells.Clear();
            InsGrid.SelectedItem = null;

            UpdateHighlightsByIds(Array.Empty<Guid>());
            ClearRhinoSelection();
        }

        /// <summary>
        /// Unlike the INS handler, this one ignores the selection and always resets the whole ARM
        /// panel. That includes the summary grid and the selected container Id.
        /// </summary>
        private void OnArmClearClick(object sender, RoutedEventArgs e)
        {
            if ((_armTable != null && _armTable.Rows.Count > 0) || _armContainers.Count > 0)
            {
                CapturePanelUndoSnapshot();
            }

            ArmSearchTextBox.Text = string.Empty;
            ArmGrid.ItemsSource = null;
            ArmSummaryGrid.ItemsSource = null;
            _armContainers = new List<InsContainer>();
            _armSummaryTable = null;
            _armTable = null;
            _armMatchMap = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            _armSelectedContainerId = null;
            ArmStatusTextBlock.Text = "Filtros limpiados.";
            ArmFindButton.IsEnabled = false;
            ArmSelectButton.IsEnabled = false;
            ArmSelectPanelButton.IsEnabled = false;
            UpdateArmExportButtons();
            ArmGrid.SelectedItems.Clear();
            ArmGrid.SelectedCells.Clear();
            ArmGrid.SelectedItem = null;
            UpdateHighlightsByIds(Array.Empty<Guid>());
            ClearRhinoSelection();
        }

        /// <summary>
        /// Links every loaded ARM candidate to a father piece and stores the links in the document.
        /// It loads the stored map, drops entries for every loaded ref, resolves each candidate
        /// again, saves the map and refreshes the tables.
        /// </summary>
        private void OnArmMatchFatherClick(object sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                ArmStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            // An empty candidate map means no ARM data is loaded, so nothing is matched or saved.
            if (_armCandidateMap.Count == 0)
            {
                ArmStatusTextBlock.Text = "No hay armaduras cargadas para relacionar.";
                return;
            }

            try
            {
                // The finally block turns the progress indicator off on every exit, including the
                // early return when no fathers are found and any exception.
                SetArmProgress(true);

                CapturePanelUndoSnapshot();

                var preferredContainers = TryGetPreferredArmFatherContainers(doc);
                var fatherCandidates = BuildArmFatherCandidates(doc, preferredContainers);
                if (fatherCandidates.Count == 0)
                {
                    ArmStatusTextBlock.Text = "No se encontraron piezas padre candidatas.";
                    return;
                }

                var fatherMap = LoadArmFatherMap(doc);
                // Candidates that share an instance and part index produce one ref. Distinct
                // relies on ArmSelectionRef equality.
                var allRefs = _armCandidateMap.Values
                    .Select(candidate => new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex))
                    .Distinct()
                    .ToList();

                // Old entries for loaded refs are removed first, so a candidate that no longer
                // resolves ends with no father rather than its old one. Entries for refs not
                // currently loaded are kept.
                foreach (var armRef in allRefs)
                {
                    fatherMap.Remove(armRef);
                }

                var matchedCount = 0;
                var unresolvedCount = 0;
                // With exactly one father candidate, every ARM candidate gets it without
                // ResolveArmFatherCandidate being called. For example, one father and 40
                // candidates give 40 matched and 0 unresolved.
                var singleFather = fatherCandidates.Count == 1
                    ? fatherCandidates[0]
                    : null;

                foreach (var candidate in _armCandidateMap.Values)
                {
                    var armRef = new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex);
                    var father = singleFather
                        ?? ResolveArmFatherCandidate(doc, candidate, fatherCandidates);

                    if (father == null)
                    {
                        unresolvedCount++;
                        continue;
                    }

                    // The entry is keyed by ref, so two candidates with the same ref leave the
                    // later father in the map while both add to matchedCount. The timestamp uses
                    // the round-trip "o" format in invariant culture.
                    fatherMap[armRef] = new ArmFatherPersistEntry
                    {
                        InstanceId = armRef.InstanceId,
                        PartIndex = armRef.PartIndex,
                        FatherId = father.Id,
                        FatherName = father.Name,
                        MatchedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    };
                    matchedCount++;
                }

                // Saving happens only after the loop ends. An exception while resolving skips both
                // SaveArmFatherMap and the refresh.
                SaveArmFatherMap(doc, fatherMap);
                RefreshArmTablesAfterFatherMatch(doc);
                ArmStatusTextBlock.Text = $"Match Father completo. Relacionadas: {matchedCount}. Sin padre: {unresolvedCount}.";
            }
            catch (Exception ex)
            {
                // The undo snapshot was already captured before the failure. The exception message
                // is only shown in the status text.
                ArmStatusTextBlock.Text = $"Error al relacionar padres: {ex.Message}";
            }
            finally
            {
                SetArmProgress(false);
            }
        }

        /// <summary>
        /// Hides the Id column and leaves Proyecto and Nombre with their default binding and style.
        /// Every other text column gets an indexer binding and centered text.
        /// </summary>
        private void OnInsGridAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (string.Equals(e.PropertyName, "Id", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                return;
            }

            if (string.Equals(e.PropertyName, "Proyecto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.PropertyName, "Nombre", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (e.Column is System.Windows.Controls.DataGridTextColumn textColumn)
            {
                // The "[name]" indexer path binds through the DataRowView indexer. This also
                // reaches column names containing spaces, dots or parentheses, which a plain
                // property path would misread.
                textColumn.Binding = new System.Windows.Data.Binding($"[{e.PropertyName}]");
                var elementStyle = new Style(typeof(TextBlock));
                elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                elementStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                textColumn.ElementStyle = elementStyle;
            }
        }

        /// <summary>
        /// Hides Id, Ids and Refs. Ids holds the row's List&lt;Guid&gt;, which the Observaciones
        /// edit handler reads.
        /// </summary>
        private void OnArmGridAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (string.Equals(e.PropertyName, "Id", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.PropertyName, "Ids", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.PropertyName, "Refs", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                return;
            }

            if (e.Column is System.Windows.Controls.DataGridTextColumn textColumn)
            {
                var name = e.PropertyName ?? string.Empty;
                var isObservacionesColumn = string.Equals(name, "Observaciones", StringComparison.OrdinalIgnoreCase);
                // Columns A to G are treated as metrics and get one decimal instead of two.
                var isMetricsColumn = string.Equals(name, "A", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "B", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "C", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "D", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "E", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "F", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "G", StringComparison.OrdinalIgnoreCase);

                // Only double columns are formatted. For example, 12.345 shows as 12.3 in column A
                // and as 12.35 in Long. Total, using the current culture's separators.
                textColumn.Binding = new System.Windows.Data.Binding($"[{e.PropertyName}]")
                {
                    StringFormat = e.PropertyType == typeof(double)
                        ? (isMetricsColumn ? "N1" : "N2")
                        : null
                };
                // Known names are shown in upper case, and any other name keeps its header. The
                // edit handlers below test this header rather than the column name.
                textColumn.Header = name switch
                {
                    "Item" => "ITEM",
                    "Marca" => "MARCA",
                    "Tipo" => "TIPO",
                    "D (mm)" => "D (mm)",
                    "Cant." => "CANT.",
                    "Long. Unit." => "LONG. UNIT.",
                    "Long. Total" => "LONG. TOTAL",
                    "Observaciones" => "OBSERVACIONES",
                    _ => name
                };

                // Observaciones is left-aligned because it holds free text. All other columns are
                // centered.
                var elementStyle = new Style(typeof(TextBlock));
                elementStyle.Setters.Add(new Setter(
                    TextBlock.TextAlignmentProperty,
                    isObservacionesColumn ? TextAlignment.Left : TextAlignment.Center));
                elementStyle.Setters.Add(new Setter(
                    FrameworkElement.HorizontalAlignmentProperty,
                    isObservacionesColumn ? HorizontalAlignment.Left : HorizontalAlignment.Center));
                textColumn.ElementStyle = elementStyle;
            }
        }

        /// <summary>
        /// Cancels the edit for any column whose header, passed through SpanishHeader, is not
        /// OBSERVACIONES, the header assigned when the column is generated.
        /// </summary>
        private void OnArmGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Permite editar solo la columna Observaciones en ARM.
            if (string.Equals(SpanishHeader(e.Column?.Header), "OBSERVACIONES", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            e.Cancel = true;
        }

        /// <summary>
        /// Commits a finished Observaciones edit to the row and writes the text as the OBS_ARM user
        /// string on every Rhino object listed in the row's Ids.
        /// </summary>
        private void OnArmGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit changes neither the row nor the document.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            if (!string.Equals(SpanishHeader(e.Column?.Header), "OBSERVACIONES", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (e.Row.Item is not DataRowView rowView)
            {
                return;
            }

            // Rows from a table without an Ids column are skipped entirely, including the row
            // value.
            if (!rowView.Row.Table.Columns.Contains("Ids"))
            {
                return;
            }

            if (e.EditingElement is not TextBox editor)
            {
                return;
            }

            // The text is trimmed, and a null Text becomes an empty string.
            var text = editor.Text?.Trim() ?? string.Empty;
            CapturePanelUndoSnapshot();
            rowView.Row["Observaciones"] = text;
            // The row already holds the new text here, so a missing Ids list or document skips
            // only the Rhino write.
            if (rowView.Row["Ids"] is not List<Guid> ids || ids.Count == 0)
            {
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            foreach (var id in ids)
            {
                // Ids that are no longer in the document are skipped without a message.
                var rhinoObject = doc.Objects.FindId(id);
                if (rhinoObject == null)
                {
                    continue;
                }

                // The attributes are duplicated, changed and passed to ModifyAttributes with quiet
                // set to true.
                var attributes = rhinoObject.Attributes.Duplicate();
                attributes.SetUserString("OBS_ARM", text);
                doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
            }
        }
    }
}
