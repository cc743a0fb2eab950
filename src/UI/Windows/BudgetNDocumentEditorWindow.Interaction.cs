/*
 * Drag-and-drop and editing commands for the block canvas: library items become new blocks by
 * click or drag, and existing blocks can be dragged, hidden, locked, deleted or duplicated. Each
 * drag starts a ghost adorner over PageBorder, runs the blocking WPF DoDragDrop loop through
 * RunTrackedDrag, then removes the ghost in a finally block. Edits that change blocks first call
 * CaptureHistory and MarkDirty, then change _blocks, then call RefreshAll. Grid positions inside a
 * container are rebuilt by NormalizeContainerLayout after a delete or duplicate. Hidden and locked
 * states live as string flags in each block's DocumentOverrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using NorviLin.UI.Adorners;
using BudgetNBlockVm = NorviLin.UI.Panels.ApuPanel.BudgetNBlockVm;

namespace NorviLin.UI.Windows;

public partial class BudgetNDocumentEditorWindow
{
    private void OnLibraryItemMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only records the press point; whether this becomes a click or a drag is decided later,
        // in MouseMove or MouseUp.
        if (!_canvasDesignMode || (sender as FrameworkElement)?.Tag is not LibraryItem)
            return;
        _libraryPointerDownPoint = e.GetPosition(this);
        _libraryDragStarted = false;
    }

    private void OnLibraryItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Reads the flag before clearing it, so a release that ends a drag does not also add a
        // block the way a plain click would.
        bool dragStarted = _libraryDragStarted;
        _libraryDragStarted = false;
        _libraryPointerDownPoint = null;
        if (dragStarted)
        {
            e.Handled = true;
            return;
        }
        if (_canvasDesignMode && (sender as FrameworkElement)?.Tag is LibraryItem item)
        {
            AddBlock(item.Kind);
            e.Handled = true;
        }
    }

    private void OnLibraryItemMouseMove(object sender, MouseEventArgs e)
    {
        // A drag starts only after a recorded press on a library item, with the left button still
        // down, and only once per press.
        if (!_canvasDesignMode || _libraryDragStarted || _libraryPointerDownPoint is null
            || e.LeftButton != MouseButtonState.Pressed
            || (sender as FrameworkElement)?.Tag is not LibraryItem libraryItem)
            return;

        var current = e.GetPosition(this);
        var origin = _libraryPointerDownPoint.Value;
        // The pointer must pass the system drag distance on at least one axis. For example, if the
        // threshold is 4 px, moving 3 px right and 2 px down still counts as a click.
        if (Math.Abs(current.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(current.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        _libraryDragStarted = true;
        BeginCanvasDragGhost(new BudgetNBlockVm(libraryItem.Kind));
        // DoDragDrop blocks until the drop or cancel happens, so the finally block runs only after
        // the whole drag has ended.
        try
        {
            RunTrackedDrag(sender as UIElement, new DataObject(typeof(LibraryItem), libraryItem), DragDropEffects.Copy);
        }
        finally
        {
            EndCanvasDragGhost();
            _libraryPointerDownPoint = null;
        }
    }

    private void OnCanvasDragEnter(object sender, DragEventArgs e)
    {
        CanvasStateTextBlock.Text = e.Data.GetDataPresent(typeof(LibraryItem))
            ? "Arrastra hacia una sección o widget para definir el destino"
            : "Reordena dentro de la sección indicada";
    }

    private void OnCanvasDragOver(object sender, DragEventArgs e)
    {
        // Library items are copied and canvas blocks are moved. Any other data shows the no-drop
        // cursor.
        e.Effects = e.Data.GetDataPresent(typeof(LibraryItem)) ? DragDropEffects.Copy
            : e.Data.GetDataPresent(BlockDragFormat) ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnCanvasDragLeave(object sender, DragEventArgs e) => CanvasStateTextBlock.Text = "Selecciona un elemento o arrastra desde la biblioteca";

    private void OnCanvasDrop(object sender, DragEventArgs e)
    {
        CanvasStateTextBlock.Text = "Elemento incorporado al canvas";
        // A library item becomes a new block, and a dragged block id is moved to the end. Both
        // cases are marked handled, even when the data matches neither type.
        if (e.Data.GetData(typeof(LibraryItem)) is LibraryItem item)
            AddBlock(item.Kind);
        else if (e.Data.GetData(BlockDragFormat) is string blockId)
            MoveBlockToEnd(blockId);
        e.Handled = true;
    }

    private void BeginBlockDrag(BudgetNBlockVm block, MouseEventArgs e)
    {
        // Locked blocks never start a drag from here.
        if (e.LeftButton != MouseButtonState.Pressed || IsLocked(block)) return;
        BeginCanvasDragGhost(block);
        try
        {
            RunTrackedDrag(this, new DataObject(BlockDragFormat, block.Id), DragDropEffects.Move);
        }
        finally
        {
            EndCanvasDragGhost();
        }
    }

    private Button CreateCanvasAction(string content, string tooltip, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = content,
            ToolTip = tooltip,
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(2),
            FontSize = 11
        };
        button.Click += click;
        return button;
    }

    private FrameworkElement CreateCanvasMoveHandle(BudgetNBlockVm block)
    {
        var handle = new Border
        {
            ToolTip = "Mover este widget",
            Cursor = Cursors.SizeAll,
            Padding = new Thickness(5, 2, 5, 2),
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromRgb(47, 112, 190)),
            Child = new TextBlock { Text = "⠿", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };

        // The drag state is captured by these lambdas, so each handle tracks its own press
        // separately from the library fields.
        Point? dragOrigin = null;
        bool dragging = false;
        handle.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A locked block leaves dragOrigin null, so the move handler below never starts a
            // drag.
            if (IsLocked(block))
            {
                StatusTextBlock.Text = "El widget está bloqueado.";
                e.Handled = true;
                return;
            }
            dragOrigin = e.GetPosition(this);
            // Marking the preview press handled keeps ancestor handlers for the same press from
            // running.
            e.Handled = true;
        };
        handle.PreviewMouseMove += (_, e) =>
        {
            if (dragging || dragOrigin is null || e.LeftButton != MouseButtonState.Pressed) return;
            var current = e.GetPosition(this);
            if (Math.Abs(current.X - dragOrigin.Value.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(current.Y - dragOrigin.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            dragging = true;
            BeginCanvasDragGhost(block);
            try
            {
                RunTrackedDrag(handle, new DataObject(BlockDragFormat, block.Id), DragDropEffects.Move);
            }
            finally
            {
                EndCanvasDragGhost();
                // Clears the state after every drag, even when DoDragDrop throws, so the next
                // press starts fresh.
                dragOrigin = null;
                dragging = false;
            }
            e.Handled = true;
        };
        handle.PreviewMouseLeftButtonUp += (_, e) =>
        {
            dragOrigin = null;
            e.Handled = true;
        };
        return handle;
    }

    private void BeginSelectedDrag(BudgetNBlockVm block)
    {
        if (IsLocked(block)) { StatusTextBlock.Text = "El elemento está bloqueado."; return; }
        BeginCanvasDragGhost(block);
        try { RunTrackedDrag(this, new DataObject(BlockDragFormat, block.Id), DragDropEffects.Move); }
        finally { EndCanvasDragGhost(); }
    }

    /// <summary>
    /// Selects the section, switches to the first tab and focuses the search box. The status text
    /// tells the user that new widgets go inside this section.
    /// </summary>
    private void OpenWidgetLibraryForSection(BudgetNBlockVm section)
    {
        _selected = section;
        LeftTabControl.SelectedIndex = 0;
        StatusTextBlock.Text = $"Añadiendo dentro de: {section.DisplayTitle}. Selecciona o arrastra un widget.";
        RefreshAll();
        LibrarySearchTextBox.Focus();
    }

    /// <summary>
    /// A flag counts as set only if the key exists and its value parses as true, ignoring case. A
    /// missing or unparsable value reads as false.
    /// </summary>
    private static bool ReadEditorFlag(BudgetNBlockVm block, string key)
        => block.DocumentOverrides.TryGetValue(key, out var value) && bool.TryParse(value, out var result) && result;
    private static bool IsHidden(BudgetNBlockVm block) => ReadEditorFlag(block, "EditorHidden");
    private static bool IsLocked(BudgetNBlockVm block) => ReadEditorFlag(block, "EditorLocked");

    private void ToggleVisibility(BudgetNBlockVm block)
    {
        CaptureHistory(); MarkDirty();
        // bool.ToString stores "True" or "False", which ReadEditorFlag reads back. The status line
        // reads the new value back after the write.
        block.DocumentOverrides["EditorHidden"] = (!IsHidden(block)).ToString();
        StatusTextBlock.Text = IsHidden(block) ? $"{block.DisplayTitle} oculto del documento." : $"{block.DisplayTitle} visible.";
        RefreshAll();
    }

    private void ToggleLock(BudgetNBlockVm block)
    {
        CaptureHistory(); MarkDirty();
        block.DocumentOverrides["EditorLocked"] = (!IsLocked(block)).ToString();
        StatusTextBlock.Text = IsLocked(block) ? $"{block.DisplayTitle} bloqueado." : $"{block.DisplayTitle} desbloqueado.";
        RefreshAll();
    }

    private void DeleteBlock(BudgetNBlockVm block)
    {
        if (IsLocked(block)) { StatusTextBlock.Text = "El widget está bloqueado."; return; }

        // A container gets three choices: Yes keeps its children, No deletes them too, Cancel
        // aborts. Other blocks get only Yes or No.
        var answer = MessageBox.Show(block.IsContainer
                ? $"¿Eliminar la sección '{block.DisplayTitle}'?\n\nSí: conservar widgets y moverlos al documento.\nNo: eliminar también sus widgets.\nCancelar: no modificar nada."
                : $"¿Eliminar '{block.DisplayTitle}' del documento? Esta acción se aplica al guardar.",
            "Eliminar elemento", block.IsContainer ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Closing the dialog or cancelling changes nothing. A non-container is deleted only on
        // Yes.
        if (answer == MessageBoxResult.None || answer == MessageBoxResult.Cancel || (!block.IsContainer && answer != MessageBoxResult.Yes)) return;

        CaptureHistory(); MarkDirty();
        var parentId = block.ContainerId;
        // Only direct children are collected. Promotion moves them up one level and carries their
        // own subtrees along.
        var children = _blocks.Where(x => x.ContainerId == block.Id).ToList();
        if (block.IsContainer && answer == MessageBoxResult.No)
        {
            // GetDescendants walks the whole subtree, so grandchildren are removed as well.
            foreach (var item in GetDescendants(block.Id)) _blocks.Remove(item);
        }
        else
        {
            // Promoted children take the deleted block's place in order. For example, a block at
            // order 3 with children at orders 2 and 1 gives the child at 1 order 3 and the child
            // at 2 order 4. NormalizeContainerLayout then renumbers any clashes with siblings.
            var order = Math.Max(1, block.LayoutOrder);
            foreach (var child in children.OrderBy(child => child.LayoutOrder))
            {
                child.ContainerId = parentId;
                child.LayoutOrder = order++;
            }
        }

        _blocks.Remove(block);
        NormalizeContainerLayout(parentId);
        _selected = null;
        StatusTextBlock.Text = block.IsContainer && answer == MessageBoxResult.Yes ? "Contenedor eliminado; sus elementos fueron promovidos al nivel superior." : "Elemento eliminado.";
        RefreshAll();
    }

    /// <summary>
    /// Depth-first pre-order: each child is listed and then its own children, before the next
    /// sibling. The visited set stops cyclic ContainerId links from recursing forever.
    /// </summary>
    private List<BudgetNBlockVm> GetDescendants(string containerId)
    {
        var result = new List<BudgetNBlockVm>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        void Visit(string parentId)
        {
            if (!visited.Add(parentId)) return;
            // ToList takes a snapshot, so callers may change _blocks while they iterate the
            // result.
            foreach (var child in _blocks.Where(x => string.Equals(x.ContainerId, parentId, StringComparison.Ordinal)).ToList())
            {
                result.Add(child);
                Visit(child.Id);
            }
        }
        Visit(containerId);
        return result;
    }

    private void NormalizeContainerLayout(string containerId)
    {
        // A null or blank id means the top level. It is always laid out as one column, one row per
        // block. An unknown container id does nothing.
        var isRoot = string.IsNullOrWhiteSpace(containerId);
        var container = isRoot ? null : _blocks.FirstOrDefault(x => x.Id == containerId);
        if (!isRoot && container is null) return;

        // A container with no layout mode is treated as "Grid". Column modes force a single
        // column, and other modes use at least one column.
        var mode = isRoot ? "FlexColumn" : container!.SectionLayout.LayoutMode ?? "Grid";
        var columns = isRoot || mode.Equals("FlexColumn", StringComparison.OrdinalIgnoreCase)
            || mode.Equals("Column", StringComparison.OrdinalIgnoreCase)
            ? 1 : Math.Max(1, container!.SectionLayout.Columns);
        var occupied = new HashSet<(int Row, int Column)>();

        // Blocks without a positive LayoutOrder sort by their list position plus one. Ties keep
        // list order, so the sort is stable and repeatable.
        var ordered = _blocks
            .Select((block, rawIndex) => new { Block = block, RawIndex = rawIndex })
            .Where(item => string.Equals(item.Block.ContainerId ?? "", containerId ?? "", StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Block.LayoutOrder > 0 ? item.Block.LayoutOrder : item.RawIndex + 1)
            .ThenBy(item => item.RawIndex)
            .Select(item => item.Block)
            .ToList();

        for (int i = 0; i < ordered.Count; i++)
        {
            var block = ordered[i];
            int row = isRoot ? i : Math.Max(0, block.LayoutRow);
            int column = isRoot ? 0 : Math.Clamp(block.LayoutColumn, 0, columns - 1);
            int rowSpan = isRoot ? 1 : Math.Max(1, block.LayoutRowSpan);
            int columnSpan = isRoot ? 1 : Math.Clamp(block.LayoutColumnSpan, 1, columns - column);

            // A block keeps its requested cell if that area is free. Otherwise it searches from
            // its row-major index. For example, with 2 columns, block i=3 starts at row 1, column
            // 1, and if that is taken it wraps to row 2, column 0.
            if (!FitsLayout(occupied, row, column, rowSpan, columnSpan))
            {
                row = i / columns;
                column = i % columns;
                rowSpan = Math.Max(1, rowSpan);
                columnSpan = Math.Clamp(columnSpan, 1, columns - column);
                while (!FitsLayout(occupied, row, column, rowSpan, columnSpan))
                {
                    column++;
                    if (column >= columns) { column = 0; row++; }
                    // The span is clamped again at each new column so the block never spills past
                    // the last column. The search always ends because rows are unbounded and only
                    // a finite number of cells are taken.
                    columnSpan = Math.Clamp(columnSpan, 1, columns - column);
                }
            }

            block.LayoutRow = row;
            block.LayoutColumn = column;
            block.LayoutRowSpan = rowSpan;
            block.LayoutColumnSpan = columnSpan;
            // Orders are rewritten as 1..n in the final sorted order.
            block.LayoutOrder = i + 1;
            for (int r = row; r < row + rowSpan; r++)
                for (int c = column; c < column + columnSpan; c++)
                    occupied.Add((r, c));
        }
    }

    /// <summary>
    /// Every cell the rectangle covers must be free. One clash rejects the whole placement.
    /// </summary>
    private static bool FitsLayout(IReadOnlySet<(int Row, int Column)> occupied, int row, int column, int rowSpan, int columnSpan)
    {
        for (int r = row; r < row + rowSpan; r++)
            for (int c = column; c < column + columnSpan; c++)
                if (occupied.Contains((r, c))) return false;
        return true;
    }

    private void DuplicateBlock(BudgetNBlockVm source)
    {
        CaptureHistory(); MarkDirty();
        var items = new List<BudgetNBlockVm> { source };
        // A container is copied with its whole subtree. A leaf block is copied alone.
        if (source.IsContainer) items.AddRange(GetDescendants(source.Id));

        var cloneById = new Dictionary<string, BudgetNBlockVm>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var clone = new BudgetNBlockVm(item.Kind);
            clone.CopyFrom(item);
            // Copies always start visible and unlocked. Only the top copy gets the " (copia)"
            // suffix.
            clone.DocumentOverrides.Remove("EditorHidden");
            clone.DocumentOverrides.Remove("EditorLocked");
            if (ReferenceEquals(item, source)) clone.Title = item.Title + " (copia)";
            cloneById[item.Id] = clone;
        }

        var parentId = source.ContainerId;
        var ordered = _blocks.Where(x => x.ContainerId == parentId)
            .OrderBy(x => x.LayoutOrder).ThenBy(x => x.LayoutRow).ThenBy(x => x.LayoutColumn).ThenBy(x => x.Id).ToList();
        // Siblings are sorted by order and then position, and the copy takes the slot after the
        // source. For example, if the source is at index 1, the copy gets order 3, and every
        // sibling from index 2 on has its order raised by one.
        var sourceSiblingIndex = Math.Max(0, ordered.IndexOf(source));
        var duplicateLayoutOrder = sourceSiblingIndex + 2;
        foreach (var sibling in ordered.Skip(sourceSiblingIndex + 1)) sibling.LayoutOrder++;

        foreach (var item in items)
        {
            var clone = cloneById[item.Id];
            // A descendant copy points at the copy of its own parent. The top copy, whose parent
            // was not copied, stays in the source's container.
            clone.ContainerId = cloneById.TryGetValue(item.ContainerId, out var mapped) ? mapped.Id : parentId;
            if (ReferenceEquals(item, source)) clone.LayoutOrder = duplicateLayoutOrder;
            // Copies are inserted directly after the source in pre-order, so each copied subtree
            // stays together in _blocks.
            _blocks.Insert(Math.Min(_blocks.Count, _blocks.IndexOf(source) + 1 + items.IndexOf(item)), clone);
        }

        var sourceClone = cloneById[source.Id];
        // Both the parent container and the new copy's own container are renumbered and laid out
        // again.
        NormalizeContainerLayout(parentId);
        NormalizeContainerLayout(sourceClone.Id);
        _selected = sourceClone;
        StatusTextBlock.Text = source.IsContainer ? $"{sourceClone.DisplayTitle} y su contenido fueron duplicados." : $"{sourceClone.DisplayTitle} duplicado.";
        RefreshAll();
    }

    private void BeginCanvasDragGhost(BudgetNBlockVm block)
    {
        // Removes any earlier ghost first, so at most one adorner exists. With no adorner layer,
        // the drag still runs without a ghost.
        EndCanvasDragGhost();
        _canvasAdornerLayer = AdornerLayer.GetAdornerLayer(PageBorder);
        if (_canvasAdornerLayer is null) return;
        _canvasDragAdorner = new BudgetNDragAdorner(PageBorder, block, true);
        _canvasAdornerLayer.Add(_canvasDragAdorner);
        _canvasDragAdorner.UpdatePointer(Mouse.GetPosition(PageBorder));
    }

    private DragDropEffects RunTrackedDrag(UIElement source, IDataObject data, DragDropEffects allowedEffects)
    {
        // During DoDragDrop, normal mouse move events are not delivered, so these repeated drag
        // callbacks on the source move the ghost instead.
        QueryContinueDragEventHandler queryHandler = (_, _) => _canvasDragAdorner?.UpdatePointer(Mouse.GetPosition(PageBorder));
        GiveFeedbackEventHandler feedbackHandler = (_, feedback) =>
        {
            _canvasDragAdorner?.UpdatePointer(Mouse.GetPosition(PageBorder));
            feedback.UseDefaultCursors = true;
            feedback.Handled = true;
        };
        source.QueryContinueDrag += queryHandler;
        source.GiveFeedback += feedbackHandler;
        try { return DragDrop.DoDragDrop(source, data, allowedEffects); }
        finally
        {
            // Handlers are removed after each drag so repeated drags on the same element do not
            // stack them.
            source.QueryContinueDrag -= queryHandler;
            source.GiveFeedback -= feedbackHandler;
        }
    }

    /// <summary>
    /// Safe to call more than once; it also clears the drop target highlight left from the drag.
    /// </summary>
    private void EndCanvasDragGhost()
    {
        if (_canvasAdornerLayer is not null && _canvasDragAdorner is not null)
            _canvasAdornerLayer.Remove(_canvasDragAdorner);
        _canvasDragAdorner = null;
        _canvasAdornerLayer = null;
        ClearDropTarget();
    }
}
