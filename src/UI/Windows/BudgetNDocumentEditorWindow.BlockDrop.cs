/*
 * Handles drag-and-drop placement of blocks on the document canvas and the edit commands for the
 * selected block. While a drag hovers, OnBlockDragOver stores the hovered block, whether the drop
 * lands after it, and a grid cell in shared fields. OnBlockDrop copies those fields before
 * ClearDropTarget resets them, then inserts a new library block or moves an existing one. Each
 * mutating path captures undo history and marks the document dirty before changing anything, then
 * renumbers sibling LayoutOrder, normalizes the affected containers and refreshes. Dialog edits
 * push a snapshot taken before the dialog opened, and only when the dialog confirms.
 */
using NorviLin.Core.Services;
using NorviLin.UI.Adorners;
using NorviLin.UI.Panels;
using static NorviLin.UI.Panels.ApuPanel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorviLin.UI.Windows;

public partial class BudgetNDocumentEditorWindow : Window
{
    /// <summary>
    /// Runs repeatedly during a drag. It sets the drag effect, stores the drop state that
    /// OnBlockDrop reads later, and paints the hover feedback on the border and the canvas adorner.
    /// </summary>
    private void OnBlockDragOver(BudgetNBlockVm target, Border border, DragEventArgs e)
    {
        var isLibraryDrag = e.Data.GetDataPresent(typeof(LibraryItem));
        var isBlockDrag = e.Data.GetDataPresent(BlockDragFormat);
        // Library items are copied in as new blocks and block-id drags move an existing block. Any
        // other data is refused and returns before the previous highlight is touched.
        e.Effects = isLibraryDrag ? DragDropEffects.Copy : isBlockDrag ? DragDropEffects.Move : DragDropEffects.None;
        if (e.Effects == DragDropEffects.None)
        {
            return;
        }

        // Restores the previous target's styling first, so only one block shows drop feedback at a
        // time.
        ClearDropTarget();
        _dropTarget = target;
        _dropTargetBorder = border;
        var point = e.GetPosition(border);
        // On a plain block, the lower half of the border means insert after it. Containers never
        // use before/after and take a grid cell instead.
        _dropAfter = !target.IsContainer && point.Y >= border.ActualHeight / 2;
        if (target.IsContainer)
        {
            var mode = target.SectionLayout.LayoutMode ?? "Grid";
            // Column-style layouts count as a single column, so every X position maps to column 0.
            var columns = string.Equals(mode, "FlexColumn", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "Column", StringComparison.OrdinalIgnoreCase)
                ? 1
                : Math.Max(1, target.SectionLayout.Columns);
            // Maps pointer X proportionally onto the columns. With width 300 and 3 columns, X=250
            // gives 2.5, truncated to column 2. Max(1, width) avoids dividing by zero before
            // layout.
            _dropColumn = Math.Clamp((int)(point.X / Math.Max(1, border.ActualWidth) * columns), 0, columns - 1);
            // maxRow is the first row below every child (row plus span), or 1 when the container
            // is empty. A child at row 1 spanning 2 rows gives 3.
            var maxRow = GetLayoutChildren(target).Select(child => Math.Max(0, child.LayoutRow) + Math.Max(1, child.LayoutRowSpan)).DefaultIfEmpty(1).Max();
            // The height is split into maxRow+1 bands so the pointer can reach one row past the
            // existing children. The result is clamped to 0..maxRow.
            _dropRow = Math.Clamp((int)(point.Y / Math.Max(1, border.ActualHeight) * Math.Max(1, maxRow + 1)), 0, maxRow);
            border.BorderThickness = new Thickness(2);
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(231, 123, 46));
            border.Background = new SolidColorBrush(Color.FromArgb(32, 231, 123, 46));
        }
        else
        {
            // A thick bottom or top edge shows which side of the target the block will land on.
            border.BorderThickness = _dropAfter ? new Thickness(1, 1, 1, 4) : new Thickness(1, 4, 1, 1);
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(231, 123, 46));
        }

        if (_canvasDragAdorner is not null)
        {
            var pagePoint = e.GetPosition(PageBorder);
            var targetPoint = border.TranslatePoint(new Point(0, 0), PageBorder);
            // For containers the insertion line sits just inside the top edge. For plain blocks it
            // sits at the top or bottom edge, depending on _dropAfter.
            var insertY = target.IsContainer
                ? targetPoint.Y + 6
                : targetPoint.Y + (_dropAfter ? border.ActualHeight : 0);
            _canvasDragAdorner.Update(pagePoint, insertY, !target.IsContainer);
            if (target.IsContainer)
            {
                var columns = Math.Max(1, target.SectionLayout.Columns);
                var cellWidth = Math.Max(40, border.ActualWidth / columns);
                // Cell height is the border height divided among rows up to the hovered one, kept
                // between 34 and 80. For example, height 300 with _dropRow 1 gives 150, which is
                // capped to 80.
                var cellHeight = Math.Max(34, Math.Min(80, border.ActualHeight / Math.Max(1, _dropRow + 1)));
                // The placeholder's Y is limited so it stays inside the container's border.
                _canvasDragAdorner.SetPlaceholder(new Rect(
                    targetPoint.X + _dropColumn * cellWidth,
                    targetPoint.Y + Math.Min(Math.Max(0, border.ActualHeight - cellHeight), _dropRow * cellHeight),
                    cellWidth,
                    cellHeight));
            }
            else
            {
                _canvasDragAdorner.SetPlaceholder(new Rect(
                    targetPoint.X,
                    targetPoint.Y,
                    Math.Max(40, border.ActualWidth),
                    Math.Max(30, border.ActualHeight)));
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// Undoes the hover styling and zeroes all drop state. Styling is restored only when both the
    /// border and the block are known, because the background depends on whether the block is a
    /// container.
    /// </summary>
    private void ClearDropTarget()
    {
        if (_dropTargetBorder is not null && _dropTarget is not null)
        {
            _dropTargetBorder.BorderThickness = new Thickness(1);
            // A target that is also the selected block gets the selection border back, not the
            // neutral one.
            _dropTargetBorder.BorderBrush = ReferenceEquals(_dropTarget, _selected)
                ? new SolidColorBrush(Color.FromRgb(231, 123, 46))
                : new SolidColorBrush(Color.FromRgb(205, 212, 218));
            _dropTargetBorder.Background = _dropTarget.IsContainer
                ? new SolidColorBrush(Color.FromRgb(248, 250, 251))
                : Brushes.White;
        }

        _dropTargetBorder = null;
        _dropTarget = null;
        _dropAfter = false;
        _dropColumn = 0;
        _dropRow = 0;
    }

    private void OnBlockDrop(BudgetNBlockVm target, DragEventArgs e)
    {
        // The hover results are copied first because ClearDropTarget, called next, zeroes them.
        var dropAfter = _dropAfter;
        var dropColumn = _dropColumn;
        var dropRow = _dropRow;
        ClearDropTarget();
        // Locked targets refuse both library drops and block moves, with a message in the status
        // bar.
        if (IsLocked(target))
        {
            StatusTextBlock.Text = "El destino está bloqueado.";
            e.Handled = true;
            return;
        }

        if (e.Data.GetData(typeof(LibraryItem)) is LibraryItem item)
        {
            AddPaletteBlockAtDrop(item.Kind, target, dropAfter, dropRow, dropColumn);
            e.Handled = true;
            return;
        }

        // Data that is neither a library item nor a block id is left unhandled.
        if (e.Data.GetData(BlockDragFormat) is not string sourceId)
        {
            return;
        }

        var source = _blocks.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.Ordinal));
        // Dropping a block onto itself does nothing.
        if (source is null || ReferenceEquals(source, target))
        {
            return;
        }

        // Dropping on a container nests the source inside it. Dropping on a plain block makes the
        // source a sibling in that block's container.
        var newContainerId = target.IsContainer ? target.Id : target.ContainerId;
        var newParent = _blocks.FirstOrDefault(block => string.Equals(block.Id, newContainerId, StringComparison.OrdinalIgnoreCase));
        // The refused case, as the status message states, is moving a container into one of its
        // own descendants. The check only runs when the new parent exists.
        if (source.IsContainer && newParent is not null && !CanContain(newParent, source))
        {
            StatusTextBlock.Text = "No puedes mover un contenedor dentro de uno de sus descendientes.";
            e.Handled = true;
            return;
        }

        // History is captured before any field changes, so undo returns to the pre-drop state.
        CaptureHistory();
        MarkDirty();
        var oldContainerId = source.ContainerId;
        source.ContainerId = newContainerId;
        // The source is excluded so its old slot does not shift the insertion index. Ties in
        // LayoutOrder fall back to row, column and id, which keeps the order stable.
        var siblings = _blocks
            .Where(x => x.ContainerId == newContainerId && !ReferenceEquals(x, source))
            .OrderBy(x => x.LayoutOrder)
            .ThenBy(x => x.LayoutRow)
            .ThenBy(x => x.LayoutColumn)
            .ThenBy(x => x.Id)
            .ToList();
        // Container targets use the hovered grid cell. Plain targets use the target's index, plus
        // one when dropping after. If the target is absent, IndexOf returns -1 and Max(0, …)
        // clamps the result to 0, the front.
        var insertionIndex = target.IsContainer
            ? FindGridInsertionIndex(siblings, dropRow, dropColumn)
            : Math.Max(0, siblings.IndexOf(target) + (dropAfter ? 1 : 0));
        // Siblings from the insertion point onward shift down one slot. LayoutOrder is 1-based, so
        // the source takes insertionIndex + 1.
        foreach (var sibling in siblings.Skip(insertionIndex))
        {
            sibling.LayoutOrder++;
        }
        source.LayoutOrder = insertionIndex + 1;
        // Inside a container the source takes the hovered cell. Beside a block it shares that
        // block's row and column.
        source.LayoutColumn = target.IsContainer ? dropColumn : Math.Max(0, target.LayoutColumn);
        source.LayoutRow = target.IsContainer ? dropRow : Math.Max(0, target.LayoutRow);

        // The flat list is reordered too, so the source sits next to the target. If the source
        // came earlier, removing it shifts the target left by one. For example, source 2 and
        // target 5 put the target at 4, so the source is inserted at 4, or at 5 when dropping
        // after.
        var sourceFlatIndex = _blocks.IndexOf(source);
        var targetFlatIndex = _blocks.IndexOf(target);
        if (sourceFlatIndex >= 0 && targetFlatIndex >= 0)
        {
            _blocks.RemoveAt(sourceFlatIndex);
            if (sourceFlatIndex < targetFlatIndex)
            {
                targetFlatIndex--;
            }
            _blocks.Insert(Math.Min(_blocks.Count, targetFlatIndex + (dropAfter ? 1 : 0)), source);
        }
        _selected = source;
        // The old container is normalized only when it differs, because the new one is always
        // normalized on the next step.
        if (!string.Equals(oldContainerId, newContainerId, StringComparison.OrdinalIgnoreCase))
        {
            NormalizeContainerLayout(oldContainerId);
        }
        NormalizeContainerLayout(source.ContainerId);
        StatusTextBlock.Text = source.DisplayTitle + " reubicado.";
        RefreshAll();
        e.Handled = true;
    }

    /// <summary>
    /// Moves a block to the top level and to the end of the flat list, then normalizes both its
    /// former container and the top level.
    /// </summary>
    private void MoveBlockToEnd(string sourceId)
    {
        var source = _blocks.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.Ordinal));
        if (source is null)
        {
            return;
        }

        CaptureHistory();
        MarkDirty();
        var previousContainerId = source.ContainerId;
        // An empty ContainerId is the top level, and the same empty id is passed to
        // NormalizeContainerLayout below.
        source.ContainerId = string.Empty;
        _blocks.Remove(source);
        _blocks.Add(source);
        NormalizeContainerLayout(previousContainerId);
        NormalizeContainerLayout(string.Empty);
        _selected = source;
        StatusTextBlock.Text = source.DisplayTitle + " movido al final del documento.";
        RefreshAll();
    }

    /// <summary>
    /// Follows the same placement steps as a block move in OnBlockDrop. No sibling needs excluding
    /// because the new block is not in the list yet.
    /// </summary>
    private void AddPaletteBlockAtDrop(CosteoPdfSectionKind kind, BudgetNBlockVm target, bool dropAfter, int dropRow, int dropColumn)
    {
        CaptureHistory();
        MarkDirty();
        var block = new BudgetNBlockVm(kind);
        var containerId = target.IsContainer ? target.Id : target.ContainerId;
        var siblings = _blocks
            .Where(x => x.ContainerId == containerId)
            .OrderBy(x => x.LayoutOrder)
            .ThenBy(x => x.LayoutRow)
            .ThenBy(x => x.LayoutColumn)
            .ThenBy(x => x.Id)
            .ToList();
        var insertionIndex = target.IsContainer
            ? FindGridInsertionIndex(siblings, dropRow, dropColumn)
            : Math.Max(0, siblings.IndexOf(target) + (dropAfter ? 1 : 0));
        foreach (var sibling in siblings.Skip(insertionIndex))
        {
            sibling.LayoutOrder++;
        }

        block.ContainerId = containerId;
        block.LayoutOrder = insertionIndex + 1;
        block.LayoutColumn = target.IsContainer ? dropColumn : Math.Max(0, target.LayoutColumn);
        block.LayoutRow = target.IsContainer ? dropRow : Math.Max(0, target.LayoutRow);

        // In the flat list, the new block goes at the end for container targets, otherwise beside
        // the target. The clamp turns an absent target's -1 into 0.
        var flatIndex = target.IsContainer ? _blocks.Count : _blocks.IndexOf(target) + (dropAfter ? 1 : 0);
        _blocks.Insert(Math.Clamp(flatIndex, 0, _blocks.Count), block);
        NormalizeContainerLayout(containerId);
        _selected = block;
        StatusTextBlock.Text = block.DisplayTitle + " añadido en el destino seleccionado.";
        RefreshAll();
    }

    /// <summary>
    /// Returns the index of the first sibling at or past the (row, column) cell in the list's
    /// order, or Count if none is. For siblings at (0,0), (0,1), (1,0), the cell row 0 column 1
    /// returns 1.
    /// </summary>
    private static int FindGridInsertionIndex(IReadOnlyList<BudgetNBlockVm> siblings, int row, int column)
    {
        for (var i = 0; i < siblings.Count; i++)
        {
            var sibling = siblings[i];
            if (sibling.LayoutRow > row || (sibling.LayoutRow == row && sibling.LayoutColumn >= column))
            {
                return i;
            }
        }
        return siblings.Count;
    }

    /// <summary>
    /// Appends a block. Its container is the explicit id if given, otherwise the selected block
    /// when that is a container, otherwise the top level.
    /// </summary>
    private void AddBlock(CosteoPdfSectionKind kind, string? targetContainerId = null, int? targetColumn = null)
    {
        CaptureHistory();
        MarkDirty();
        var block = new BudgetNBlockVm(kind);
        if (!string.IsNullOrWhiteSpace(targetContainerId))
        {
            block.ContainerId = targetContainerId;
        }
        else if (_selected?.IsContainer == true)
        {
            block.ContainerId = _selected.Id;
        }
        if (!string.IsNullOrWhiteSpace(block.ContainerId))
        {
            var container = _blocks.FirstOrDefault(x => x.Id == block.ContainerId);
            // Places the block in the next slot by sibling count. With 3 columns and 4 siblings it
            // goes to row 1, column 1 (4/3 and 4%3). An explicit column is clamped into range, but
            // the row still comes from the count.
            var columns = Math.Max(1, container?.SectionLayout.Columns ?? 1);
            var siblingCount = _blocks.Count(x => x.ContainerId == block.ContainerId);
            block.LayoutOrder = siblingCount + 1;
            block.LayoutRow = siblingCount / columns;
            block.LayoutColumn = targetColumn is null ? siblingCount % columns : Math.Clamp(targetColumn.Value, 0, columns - 1);
        }
        _blocks.Add(block);
        NormalizeContainerLayout(block.ContainerId);
        _selected = block;
        StatusTextBlock.Text = block.DisplayTitle + " añadido. Configúralo desde el inspector.";
        RefreshAll();
    }

    /// <summary>
    /// On any inspector change, writes every inspector field back to the selected block.
    /// _loadingInspector suppresses this while the inspector is being filled.
    /// </summary>
    private void OnInspectorValueChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingInspector || _selected is null)
        {
            return;
        }

        if (IsLocked(_selected))
        {
            StatusTextBlock.Text = "El widget está bloqueado. Desbloquéalo para editarlo.";
            // Refreshing puts the locked block's current values back into the inspector controls.
            RefreshInspector();
            return;
        }

        // Only the first change since the last external snapshot records history, so a run of
        // inspector edits undoes as a single step.
        CaptureInspectorHistoryOnce();
        MarkDirty();

        _selected.Title = BlockTitleTextBox.Text;
        if (ContainerComboBox.SelectedItem is ComboBoxItem containerItem)
        {
            // An empty tag means the top level. A missing parent skips the containment check.
            var parentId = containerItem.Tag as string ?? string.Empty;
            var parent = _blocks.FirstOrDefault(x => string.Equals(x.Id, parentId, StringComparison.Ordinal));
            if (parent is null || CanContain(parent, _selected))
            {
                if (!string.Equals(_selected.ContainerId, parentId, StringComparison.OrdinalIgnoreCase))
                {
                    var previousContainerId = _selected.ContainerId;
                    _selected.ContainerId = parentId;
                    // ContainerId is already reassigned, so this count includes the block itself
                    // and places it last in the new parent before normalization.
                    _selected.LayoutOrder = _blocks.Count(block => string.Equals(block.ContainerId, parentId, StringComparison.OrdinalIgnoreCase));
                    NormalizeContainerLayout(previousContainerId);
                    NormalizeContainerLayout(parentId);
                }
            }
        }
        if (DataSourceComboBox.SelectedItem is ComboBoxItem sourceItem)
        {
            // The data source is the item's displayed content, or "Documento" when it has none.
            _selected.TableLayout.DataSource = sourceItem.Content?.ToString() ?? "Documento";
        }
        _selected.StyleId = StyleComboBox.Text?.Trim() ?? string.Empty;
        if (_selected.IsContainer)
        {
            // Unparsable or out-of-range entries fall back to 1 column, gap 8 and padding 10.
            _selected.SectionLayout.Columns = ReadPositiveInt(ColumnsTextBox.Text, 1);
            _selected.SectionLayout.Gap = ReadNonNegativeDouble(GapTextBox.Text, 8);
            _selected.SectionLayout.Padding = ReadNonNegativeDouble(PaddingTextBox.Text, 10);
            // Appearance padding is kept equal to the section padding.
            _selected.Appearance.Padding = _selected.SectionLayout.Padding;
            _selected.SectionLayout.ShowTitle = ShowSectionTitleCheckBox.IsChecked == true;
            _selected.SectionLayout.KeepTogether = KeepTogetherCheckBox.IsChecked == true;
            _selected.SectionLayout.PageBreakBefore = PageBreakCheckBox.IsChecked == true;
            NormalizeContainerLayout(_selected.Id);
        }

        RefreshCanvas();
        RefreshLeftPanel();
    }

    private void CaptureInspectorHistoryOnce()
    {
        if (_inspectorSnapshotCaptured)
        {
            return;
        }

        CaptureHistory();
        _inspectorSnapshotCaptured = true;
    }

    /// <summary>
    /// Pushes deep copies of the pre-edit snapshot and clears redo. It also resets the inspector
    /// flag so the next inspector change records its own undo step.
    /// </summary>
    private void PushExternalEditSnapshot(IReadOnlyList<BudgetNBlockVm> snapshot)
    {
        _undoHistory.Push(snapshot.Select(block => block.Clone()).ToList());
        _redoHistory.Clear();
        _inspectorSnapshotCaptured = false;
    }

    private void OnOpenProjectValuesClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null || IsLocked(_selected))
        {
            StatusTextBlock.Text = _selected is null ? "Selecciona un widget para completar sus valores." : "El widget está bloqueado. Desbloquéalo para editarlo.";
            return;
        }

        // These dialogs receive the selected block itself, not a clone. The snapshot is taken
        // beforehand and pushed only when a dialog returns true.
        var before = Snapshot();
        bool edited;
        if (_selected.Kind == CosteoPdfSectionKind.Formulario)
        {
            edited = new BudgetNFormFillWindow(_selected) { Owner = this }.ShowDialog() == true;
        }
        else if (_selected.Kind == CosteoPdfSectionKind.Texto)
        {
            edited = new BudgetNTextPreviewWindow(_selected) { Owner = this }.ShowDialog() == true;
        }
        else if (_selected.Kind is CosteoPdfSectionKind.Encabezado or CosteoPdfSectionKind.Header or CosteoPdfSectionKind.Totales or CosteoPdfSectionKind.Lista or CosteoPdfSectionKind.Card or CosteoPdfSectionKind.Kpi)
        {
            edited = new BudgetNModuleValuesWindow(_selected) { Owner = this }.ShowDialog() == true;
        }
        else
        {
            StatusTextBlock.Text = "Este widget obtiene su contenido desde la fuente configurada.";
            return;
        }

        if (!edited)
        {
            return;
        }
        PushExternalEditSnapshot(before);
        MarkDirty();
        StatusTextBlock.Text = "Valores de " + _selected.DisplayTitle + " actualizados para este documento.";
        RefreshAll();
    }

    /// <summary>
    /// The integer reader uses the current culture. The double reader uses the invariant culture,
    /// so "8.5" parses as 8.5, while "-1" or text returns the fallback.
    /// </summary>
    private static int ReadPositiveInt(string value, int fallback)
        => int.TryParse(value, out var result) && result > 0 ? result : fallback;
    private static double ReadNonNegativeDouble(string value, double fallback)
        => double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) && result >= 0 ? result : fallback;

    private void OnOpenDetailedEditorClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        if (IsLocked(_selected))
        {
            StatusTextBlock.Text = "El widget está bloqueado. Desbloquéalo para editarlo.";
            return;
        }

        var before = Snapshot();
        // The detailed editor works on a clone. Its result is copied back with CopyFrom only on
        // confirmation, so cancelling leaves the block unchanged.
        var detailWindow = new BudgetNBlockEditorWindow(_selected.Clone()) { Owner = this };
        if (detailWindow.ShowDialog() != true)
        {
            return;
        }

        PushExternalEditSnapshot(before);
        _selected.CopyFrom(detailWindow.EditedBlock);
        MarkDirty();
        StatusTextBlock.Text = "Configuración de " + _selected.DisplayTitle + " actualizada.";
        RefreshAll();
    }

    private void OnDuplicateClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        DuplicateBlock(_selected);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            return;
        }

        DeleteBlock(_selected);
    }

    private void OnZoomChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the window is still being built. The IsLoaded check
        // skips those calls.
        if (!IsLoaded)
        {
            return;
        }

        // Index 0 maps to 0.75, 1 to 0.90 and 3 to 1.25. Index 2 and any other index fall to 1.00.
        var scale = ZoomComboBox.SelectedIndex switch
        {
            0 => 0.75,
            1 => 0.90,
            3 => 1.25,
            _ => 1.00
        };
        CanvasViewbox.LayoutTransform = new ScaleTransform(scale, ZoomComboBox.SelectedIndex switch
        {
            0 => 0.75,
            1 => 0.90,
            3 => 1.25,
            _ => 1.00
        });
    }

    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        // Nothing happens if validation fails. Otherwise the callback, if any, receives
        // EditedBlocks; without one, the status bar says to save and use the preview from the tab.
        if (!ValidateWorkingDocument())
        {
            return;
        }
        _previewAction?.Invoke(EditedBlocks);
        StatusTextBlock.Text = _previewAction is null ? "Guarda y usa Preview.PDF desde la pestaña." : "Cambios aplicados para generar Preview.PDF.";
    }
}
