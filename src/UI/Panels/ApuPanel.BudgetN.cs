/*
 * Handlers for the PresupuestoN block list. They save and load templates through file dialogs and
 * BudgetNTemplateStore, apply the Cymeria kit or form style, open per-block editor, fill and
 * preview windows, and reorder or delete blocks. They also insert palette widgets or move existing
 * blocks by drag and drop, with adorner feedback. Shared state sits in _budgetNBlocks and the
 * _budgetNDrag*, _budgetNDropIndex, _budgetNSelectedContainerId and _budgetNActivePaletteKind
 * fields. A drag needs this order: mouse-down records the start point and block, mouse-move past
 * the system threshold runs DoDragDrop, and the drop uses the last preview index. Most changes end
 * with SaveToDocument and a status message.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Cloud;
using NorviLin.UI.Adorners;
using NorviLin.UI.Windows;

namespace NorviLin.UI.Panels;

public partial class ApuPanel
{
    /// <summary>
    /// Builds a default file name from the project name, asks where to save, then writes the
    /// current document state with TemplateId and TemplateName taken from the chosen file.
    /// </summary>
    private void OnSaveBudgetNTemplateClick(object sender, RoutedEventArgs e)
    {
        // Any exception, from the dialog, state building or the store, is reported in the status
        // text and not rethrown.
        try
        {
            var baseName = (ProjectNameTextBox?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "NorviLin_Presupuesto";
            // Splitting on invalid file-name characters and joining the pieces removes those
            // characters. For example, "Obra: A/B" splits into "Obra", " A" and "B", giving "Obra
            // AB".
            baseName = string.Concat(baseName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
            // Second fallback for names made only of invalid characters, such as "///", which
            // become empty after the split.
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "NorviLin_Presupuesto";

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar plantilla de PresupuestoN",
                Filter = "Plantilla NorviLin (*.norvilin-template.json)|*.norvilin-template.json|JSON (*.json)|*.json",
                DefaultExt = "norvilin-template.json",
                AddExtension = true,
                FileName = baseName + ".norvilin-template.json",
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool, so both cancel and null leave without building
            // or saving anything.
            if (dialog.ShowDialog() != true) return;

            var document = BuildBudgetNDocumentState();
            // GetFileNameWithoutExtension strips only the last extension.
            // "Casa.norvilin-template.json" gives "Casa.norvilin-template" for both the id and the
            // name.
            document.TemplateId = Path.GetFileNameWithoutExtension(dialog.FileName);
            document.TemplateName = Path.GetFileNameWithoutExtension(dialog.FileName);
            BudgetNTemplateStore.Save(dialog.FileName, document);
            BudgetNPdfStatusTextBlock.Text = $"Plantilla guardada: {dialog.FileName}";
        }
        catch (Exception ex)
        {
            BudgetNPdfStatusTextBlock.Text = $"Error al guardar plantilla: {ex.Message}";
        }
    }

    private void OnLoadBudgetNTemplateClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Cargar plantilla de PresupuestoN",
                Filter = "Plantilla NorviLin (*.norvilin-template.json)|*.norvilin-template.json|JSON (*.json)|*.json",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true) return;

            // The loaded state is applied first. The list is then refreshed so bound items redraw,
            // and the result is saved before the header is updated.
            var document = BudgetNTemplateStore.Load(dialog.FileName);
            ApplyBudgetNDocumentState(document);
            BudgetNBlocksListBox?.Items.Refresh();
            SaveToDocument();
            UpdateBudgetNHeader();
            BudgetNPdfStatusTextBlock.Text = $"Plantilla cargada: {document.TemplateName}";
        }
        catch (Exception ex)
        {
            BudgetNPdfStatusTextBlock.Text = $"Error al cargar plantilla: {ex.Message}";
        }
    }

    private void OnApplyCymeriaDocumentStyleClick(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only when blocks already exist. An empty composition receives the
        // kit directly.
        if (_budgetNBlocks.Count > 0)
        {
            var result = MessageBox.Show(
                "Aplicar Cymeria reemplazará la composición actual por el kit completo: encabezado, cliente, tabla, totales, condiciones y pie. " +
                "Los datos del proyecto se conservan en sus campos, pero la estructura actual será reemplazada.\n\n¿Continuar?",
                "Aplicar kit Cymeria",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
        }

        // The factory document replaces the whole block structure through the same apply path used
        // for loaded templates.
        var document = BudgetNCymeriaDocumentFactory.Create();
        ApplyBudgetNDocumentState(document);
        BudgetNBlocksListBox?.Items.Refresh();
        SaveToDocument();
        UpdateBudgetNHeader();
        BudgetNPdfStatusTextBlock.Text = "Kit Cymeria aplicado. Completa los datos del proyecto desde Preview en cada módulo.";
    }

    private void OnEditBudgetNDocumentSettingsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The window receives the Clone result of the freshly built state, and the panel
            // applies only window.EditedDocument, and only after the dialog returns true.
            var window = new BudgetNDocumentSettingsWindow(
                BudgetNTemplateStore.Clone(BuildBudgetNDocumentState()),
                CalsavexCloudSettingsService.GetConfig(),
                CalsavexCloudSettingsService.GetSession())
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() != true) return;
            ApplyBudgetNDocumentState(window.EditedDocument);
            SaveToDocument();
            BudgetNPdfStatusTextBlock.Text = "Estilo general de PresupuestoN actualizado.";
        }
        catch (Exception ex)
        {
            BudgetNPdfStatusTextBlock.Text = $"Error al editar estilo: {ex.Message}";
        }
    }

    private void OnResetBudgetNBlocksClick(object sender, RoutedEventArgs e)
    {
        // Clearing first lets InitializeBudgetNDefaults repopulate from an empty list instead of
        // adding to existing blocks.
        _budgetNBlocks.Clear();
        InitializeBudgetNDefaults();
        SaveToDocument();
        BudgetNPdfStatusTextBlock.Text = "Bloques de PresupuestoN restablecidos.";
    }

    private void OnBudgetNBlockMoveUpClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;
        // -1 moves the block one position toward the start of the list. The buttons take their
        // block from the DataContext of the clicked template element.
        MoveBudgetNBlock(block, -1);
    }

    private void OnBudgetNBlockMoveDownClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;
        MoveBudgetNBlock(block, 1);
    }

    private void OnBudgetNBlockDeleteClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;
        // Deletion is refused while only one block remains, so the composition never becomes empty
        // through this button.
        if (_budgetNBlocks.Count <= 1) return;
        _budgetNBlocks.Remove(block);
        UpdateBudgetNHeader();
        SaveToDocument();
        BudgetNPdfStatusTextBlock.Text = $"Bloque {block.DisplayTitle} eliminado.";
    }

    private void OnBudgetNBlockOpenClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;
        // EnsureCymeriaFormStructure reports whether it changed the block, and that change is
        // saved before the editor opens.
        if (EnsureCymeriaFormStructure(block))
            SaveToDocument();

        var owner = Window.GetWindow(this);
        // The editor receives block.Clone(). The live block is written only through CopyFrom when
        // the dialog returns true, so cancelling leaves it as it was.
        var editor = new BudgetNBlockEditorWindow(block.Clone()) { Owner = owner };
        if (editor.ShowDialog() != true) return;

        block.CopyFrom(editor.EditedBlock);
        BudgetNBlocksListBox?.Items.Refresh();
        UpdateBudgetNHeader();
        SaveToDocument();
        BudgetNPdfStatusTextBlock.Text = $"Bloque {block.DisplayTitle} actualizado.";
    }

    private void OnBudgetNStyleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Deselection events with no added item are ignored, as are controls not bound to a block.
        if (e.AddedItems.Count == 0 || (sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;
        if (e.AddedItems[0] is not string selectedStyle || string.IsNullOrWhiteSpace(selectedStyle)) return;
        // Style changes matter only for Formulario blocks. Among style names, only "Cymeria" is
        // handled below, and any other value changes nothing.
        if (block.Kind != CosteoPdfSectionKind.Formulario) return;

        if (string.Equals(selectedStyle, "Cymeria", StringComparison.OrdinalIgnoreCase))
        {
            // The document overrides are copied with a case-insensitive comparer before the layout
            // is replaced, so per-document values survive the switch to the new Cymeria layout.
            var previousOverrides = new Dictionary<string, string>(block.FormLayout.DocumentOverrides, StringComparer.OrdinalIgnoreCase);
            block.FormLayout = BudgetNFormStyleFactory.CreateCymeriaLayout();
            block.FormLayout.StyleId = "Cymeria";
            block.FormLayout.DocumentOverrides = previousOverrides;
            block.StyleId = "Cymeria";
            // The block's StyleVersion follows the version of the layout the factory just
            // produced.
            block.StyleVersion = block.FormLayout.StyleVersion;
            SaveToDocument();
            BudgetNPdfStatusTextBlock.Text = "Estilo Cymeria aplicado al formulario.";
        }
    }

    private void OnBudgetNBlockTitleLostFocus(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;
        // A blank title is replaced with DisplayTitle, so the module keeps a visible name after
        // editing.
        if (string.IsNullOrWhiteSpace(block.Title))
        {
            block.Title = block.DisplayTitle;
        }

        SaveToDocument();
        BudgetNPdfStatusTextBlock.Text = $"Nombre del módulo '{block.DisplayTitle}' guardado.";
    }

    private void OnBudgetNCanvasBlockClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;
        BudgetNBlocksListBox.SelectedItem = block;

        // Clicking a Section makes it the target container. Palette drops that can be nested are
        // then placed inside it; see the ContainerId assignment in the drop handler.
        if (block.Kind == CosteoPdfSectionKind.Section)
        {
            _budgetNSelectedContainerId = block.Id;
            BudgetNPdfStatusTextBlock.Text = $"Sección '{block.DisplayTitle}' seleccionada. Los próximos widgets se añadirán dentro de ella.";
            return;
        }

        // Clicking any other kind clears the container, so later drops go to the top level.
        _budgetNSelectedContainerId = string.Empty;
        BudgetNPdfStatusTextBlock.Text = $"Módulo '{block.DisplayTitle}' seleccionado. Usa Editar para configurar Contenido, Estilo y Layout.";
    }

    private void OnBudgetNBlockPreviewClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;

        // Tabla blocks open a table preview. A DataSource of "Itemizado", compared without case,
        // shows rows built from the piece budget in Unitario mode. Otherwise the live _budget rows
        // are shown in the panel's current BudgetTableMode.
        if (block.Kind == CosteoPdfSectionKind.Tabla)
        {
            var isItemizado = string.Equals(block.TableLayout.DataSource, "Itemizado", StringComparison.OrdinalIgnoreCase);
            var previewRows = isItemizado
                ? BuildBudgetNItemizadoPreviewRows()
                : _budget;

            // The arguments after the mode are callbacks in this order: add row, remove selected,
            // clear, sync from pieces, group, ungroup and mode change, followed by the Itemizado
            // flag. Each callback edits _budget and then saves and recalculates.
            var previewWindow = new BudgetNTablePreviewWindow(
                previewRows,
                isItemizado ? "Itemizado" : "Presupuesto",
                isItemizado ? ApuPanel.BudgetTableViewMode.Unitario : BudgetTableMode,
                () =>
                {
                    var newRow = new BudgetRowVm(new ApuBudgetLine
                    {
                        Descripcion = "Nueva línea",
                        Unidad = "und",
                        Cantidad = 1,
                        CantidadBase = 1,
                        PrecioUnitario = 0,
                        Origen = "Manual"
                    });
                    _budget.Add(newRow);
                    // NormalizeBudgetIdentity runs after every add, remove or clear of _budget
                    // rows, before saving and recalculating.
                    NormalizeBudgetIdentity();
                    SaveToDocument();
                    Recalculate();
                },
                selectedRows =>
                {
                    foreach (var row in selectedRows)
                        _budget.Remove(row);

                    NormalizeBudgetIdentity();
                    SaveToDocument();
                    Recalculate();
                },
                () =>
                {
                    _budget.Clear();
                    NormalizeBudgetIdentity();
                    SaveToDocument();
                    Recalculate();
                },
                () => OnSyncBudgetFromPieceRowsClick(this, new RoutedEventArgs()),
                selectedRows =>
                {
                    // Grouping needs at least two distinct rows. A single row, or the same row
                    // selected twice, is ignored.
                    var rows = selectedRows.Distinct().ToList();
                    if (rows.Count < 2) return;

                    // The "N" format gives a 32-digit hexadecimal GUID without hyphens, shared by
                    // every selected row.
                    var sharedGroupId = Guid.NewGuid().ToString("N");
                    foreach (var rowVm in rows)
                        rowVm.BudgetGroupId = sharedGroupId;

                    // Sencillo mode is switched to Libre when rows are grouped. In any other mode
                    // the table view is refreshed explicitly.
                    if (BudgetTableMode == BudgetTableViewMode.Sencillo)
                        BudgetTableMode = BudgetTableViewMode.Libre;
                    else
                        RefreshBudgetTableView();

                    SaveToDocument();
                    Recalculate();
                },
                selectedRows =>
                {
                    // Collects the distinct, non-blank group ids of the selected rows, compared
                    // without case.
                    var selectedGroupIds = selectedRows
                        .Select(row => row.BudgetGroupId ?? string.Empty)
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Every row in _budget whose id matches is cleared, so ungrouping one row
                    // dissolves its whole group. With A, B and C in group g1, selecting only A
                    // clears B and C as well.
                    foreach (var rowVm in _budget)
                    {
                        if (selectedGroupIds.Any(id => string.Equals(id, rowVm.BudgetGroupId, StringComparison.OrdinalIgnoreCase)))
                            rowVm.BudgetGroupId = string.Empty;
                    }

                    RefreshBudgetTableView();
                    SaveToDocument();
                    Recalculate();
                },
                mode =>
                {
                    // The mode change is stored both on the panel and as text in the block's
                    // TableLayout.RowMode.
                    BudgetTableMode = mode;
                    block.TableLayout.RowMode = mode.ToString();
                    SaveToDocument();
                    Recalculate();
                },
                isItemizado)
            {
                Owner = Window.GetWindow(this)
            };

            previewWindow.ShowDialog();

            // After the preview closes, RowMode is resynced from BudgetTableMode and saved
            // whatever the dialog result was, because the callbacks already applied their changes.
            block.TableLayout.RowMode = BudgetTableMode.ToString();
            BudgetNBlocksListBox?.Items.Refresh();
            SaveToDocument();
            BudgetNPdfStatusTextBlock.Text = "Preview de tabla cerrado. Los cambios quedaron guardados.";
            return;
        }

        if (block.Kind == CosteoPdfSectionKind.Formulario)
        {
            if (EnsureCymeriaFormStructure(block))
                SaveToDocument();

            // Current panel form data, with the form widget values applied to it, is passed to the
            // preview together with the block.
            var currentPanelForm = BuildBudgetFormData();
            ApplyBudgetNFormWidgetValues(currentPanelForm);
            var formWindow = new BudgetNFormPreviewWindow(block, currentPanelForm)
            {
                Owner = Window.GetWindow(this)
            };
            if (formWindow.ShowDialog() == true)
                SaveToDocument();
            return;
        }

        if (block.Kind == CosteoPdfSectionKind.Texto)
        {
            var textWindow = new BudgetNTextPreviewWindow(block)
            {
                Owner = Window.GetWindow(this)
            };
            if (textWindow.ShowDialog() == true)
                SaveToDocument();
            return;
        }

        // Kinds other than Tabla, Formulario and Texto only show an information message.
        MessageBox.Show(
            $"El preview específico para {block.DisplayTitle} se incorporará en su propio editor.",
            "PresupuestoN",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Builds a throwaway collection for the Itemizado preview, one row per piece, after
    /// RecalculatePieceBudgetRows has run over _pieceBudget.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<BudgetRowVm> BuildBudgetNItemizadoPreviewRows()
    {
        RecalculatePieceBudgetRows();
        var rows = new System.Collections.ObjectModel.ObservableCollection<BudgetRowVm>();
        foreach (var piece in _pieceBudget)
        {
            // Negative piece counts become 0, and negative unit prices are clamped the same way
            // below.
            var qty = Math.Max(0d, piece.CantidadPiezas);
            var row = new BudgetRowVm(new ApuBudgetLine
            {
                Descripcion = string.IsNullOrWhiteSpace(piece.Pieza) ? piece.TakeoffId : piece.Pieza,
                Unidad = "und",
                Cantidad = qty,
                CantidadBase = qty,
                PrecioUnitario = Math.Max(0d, piece.PrecioUnitarioItem),
                Origen = "Itemizado",
                PieceKey = piece.TakeoffId
            })
            {
                // Items are numbered from 1 in insertion order, so the third piece gets Item 3.
                Item = rows.Count + 1
            };
            rows.Add(row);
        }
        return rows;
    }

    private void OnBudgetNFormFillClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BudgetNBlockVm block) return;
        // Only Formulario blocks have a fill window. Every other kind shows a message and returns.
        if (block.Kind != CosteoPdfSectionKind.Formulario)
        {
            MessageBox.Show("El botón Preview para un Formulario tendrá una vista específica del formulario.", "PresupuestoN", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var window = new BudgetNFormFillWindow(block) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true) return;
        BudgetNBlocksListBox?.Items.Refresh();
        SaveToDocument();
        BudgetNPdfStatusTextBlock.Text = "Valores del formulario guardados.";
    }

    private void OnBudgetNBlocksListBoxPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A press that FindAncestor places within a ButtonBase cancels the drag candidate, so
        // button clicks inside list items never start a drag.
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null) { _budgetNDraggedBlock = null; return; }
        // The start point is taken relative to the window root (null), the same reference that the
        // mouse-move handler uses, so the difference between them is meaningful.
        _budgetNDragStartPoint = e.GetPosition(null);
        _budgetNDraggedBlock = GetBudgetNBlockFromInput(e.OriginalSource as DependencyObject);
    }

    private void OnBudgetNRootPreviewDragOver(object sender, DragEventArgs e)
    {
        // Root-level drag events are forwarded to the list handlers only while the pointer is
        // within the list's bounds. Outside them the effect is set to None.
        if (!IsPointerInsideBudgetNBlocksList(e.GetPosition(BudgetNBlocksListBox)))
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        OnBudgetNBlocksListBoxDragOver(BudgetNBlocksListBox, e);
    }

    private void OnBudgetNRootPreviewDrop(object sender, DragEventArgs e)
    {
        if (!IsPointerInsideBudgetNBlocksList(e.GetPosition(BudgetNBlocksListBox))) return;
        OnBudgetNBlocksListBoxDrop(BudgetNBlocksListBox, e);
    }

    /// <summary>
    /// The bounds are inclusive and measured from the list's top-left corner, using its ActualWidth
    /// and ActualHeight.
    /// </summary>
    private bool IsPointerInsideBudgetNBlocksList(Point point) =>
        point.X >= 0 && point.Y >= 0 &&
        point.X <= BudgetNBlocksListBox.ActualWidth &&
        point.Y <= BudgetNBlocksListBox.ActualHeight;

    private void OnBudgetNBlocksListBoxMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _budgetNDraggedBlock is null) return;

        var position = e.GetPosition(null);
        var difference = _budgetNDragStartPoint - position;
        // A drag begins only after movement reaches the system minimum on at least one axis.
        // Smaller movements count as a click.
        if (Math.Abs(difference.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(difference.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The block is copied to a local because the finally block nulls the field. DoDragDrop
        // blocks until the drop or cancel finishes.
        var dragged = _budgetNDraggedBlock;
        BeginBudgetNDragVisual(dragged);
        try
        {
            DragDrop.DoDragDrop(BudgetNBlocksListBox, dragged, DragDropEffects.Move);
        }
        finally
        {
            // The finally block restores opacity and removes adorners even when the drag operation
            // throws.
            EndBudgetNDragVisual();
            _budgetNDraggedBlock = null;
        }
    }

    private void OnBudgetNBlocksListBoxDrop(object sender, DragEventArgs e)
    {
        // Palette kind is resolved in priority order: BudgetNDragSession.ActiveModule, then
        // _budgetNActivePaletteKind, then the palette data format string parsed without case.
        var paletteKind = NorviLin.UI.Windows.BudgetNDragSession.ActiveModule ?? _budgetNActivePaletteKind;
        if (paletteKind is null &&
            e.Data.GetDataPresent(BudgetNPaletteFormat) &&
            e.Data.GetData(BudgetNPaletteFormat) is string paletteName &&
            Enum.TryParse<CosteoPdfSectionKind>(paletteName, true, out var parsedKind))
        {
            paletteKind = parsedKind;
        }

        if (paletteKind is { } paletteKindValue)
        {
            // A negative drop index (no preview computed) appends the widget. Otherwise the index
            // is clamped to [0, Count], so 7 with 5 blocks becomes 5.
            var insertIndex = _budgetNDropIndex < 0 ? _budgetNBlocks.Count : Math.Clamp(_budgetNDropIndex, 0, _budgetNBlocks.Count);
            var newWidget = new BudgetNBlockVm(paletteKindValue);
            // Sections, headers and footers are never nested. Every other widget joins the
            // selected Section when one is set.
            if (paletteKindValue != CosteoPdfSectionKind.Section &&
                paletteKindValue != CosteoPdfSectionKind.Encabezado &&
                paletteKindValue != CosteoPdfSectionKind.PiePagina &&
                !string.IsNullOrWhiteSpace(_budgetNSelectedContainerId))
            {
                newWidget.ContainerId = _budgetNSelectedContainerId;
            }
            _budgetNBlocks.Insert(insertIndex, newWidget);
            UpdateBudgetNHeader();
            SaveToDocument();
            BudgetNPdfStatusTextBlock.Text = $"Widget {paletteKindValue} añadido en la posición seleccionada.";
            // Palette state is cleared after insertion so a later drop of an existing block isn't
            // taken for a new widget.
            _budgetNActivePaletteKind = null;
            NorviLin.UI.Windows.BudgetNDragSession.Clear();
            e.Handled = true;
            return;
        }

        if (!e.Data.GetDataPresent(typeof(BudgetNBlockVm))) return;
        if (e.Data.GetData(typeof(BudgetNBlockVm)) is not BudgetNBlockVm dragged) return;

        // A reorder uses the preview index when one was set during drag-over, and otherwise
        // computes it from the drop position.
        var targetIndex = _budgetNDropIndex >= 0
            ? _budgetNDropIndex
            : CalculateBudgetNDropIndex(e.GetPosition(BudgetNBlocksListBox));

        MoveBudgetNBlockToIndex(dragged, targetIndex);
        SaveToDocument();
        _budgetNDraggedBlock = null;
        e.Handled = true;
    }

    /// <summary>
    /// Removes leftover adorners and fades the dragged item. When an adorner layer exists, it adds
    /// a ghost adorner with a placeholder at the item's rectangle and fades the item almost fully.
    /// Without a layer it returns early with the item at 0.28 opacity.
    /// </summary>
    private void BeginBudgetNDragVisual(BudgetNBlockVm dragged)
    {
        RemoveBudgetNDragAdorners();

        var draggedContainer = BudgetNBlocksListBox.ItemContainerGenerator.ContainerFromItem(dragged) as ListBoxItem;
        if (draggedContainer is not null)
        {
            draggedContainer.Opacity = 0.28d;
        }

        _budgetNDragAdornerLayer = AdornerLayer.GetAdornerLayer(BudgetNBlocksListBox);
        if (_budgetNDragAdornerLayer is null) return;

        _budgetNDragAdorner = new BudgetNDragAdorner(BudgetNBlocksListBox, dragged, showGhost: true);
        _budgetNDragAdornerLayer.Add(_budgetNDragAdorner);
        if (draggedContainer is not null)
        {
            var draggedPoint = draggedContainer.TranslatePoint(new Point(0, 0), BudgetNBlocksListBox);
            _budgetNDragAdorner.SetPlaceholder(new Rect(draggedPoint.X, draggedPoint.Y, draggedContainer.ActualWidth, draggedContainer.ActualHeight));
            draggedContainer.Opacity = 0.04d;
        }
        // The drop index is reset so that a drop with no drag-over preview falls back to computing
        // its position.
        _budgetNDropIndex = -1;
    }

    private void EndBudgetNDragVisual()
    {
        // Clears all drag state and restores full opacity on each block whose container is
        // currently realized.
        RemoveBudgetNDragAdorners();
        _budgetNDragAdorner = null;
        _budgetNDragAdornerLayer = null;
        _budgetNDropIndex = -1;
        _budgetNActivePaletteKind = null;

        foreach (var block in _budgetNBlocks)
        {
            if (BudgetNBlocksListBox.ItemContainerGenerator.ContainerFromItem(block) is ListBoxItem container)
            {
                container.Opacity = 1d;
            }
        }
    }

    private void RemoveBudgetNDragAdorners()
    {
        // Removes only BudgetNDragAdorner instances. The list is copied with ToList before
        // removal, so the layer isn't changed while it is being enumerated.
        var layer = AdornerLayer.GetAdornerLayer(BudgetNBlocksListBox);
        if (layer is null) return;

        var adorners = layer.GetAdorners(BudgetNBlocksListBox);
        if (adorners is null) return;

        foreach (var adorner in adorners.OfType<BudgetNDragAdorner>().ToList())
            layer.Remove(adorner);
    }

    /// <summary>
    /// Stores the drop index for the drop handler and moves the adorner's insertion line to match
    /// it.
    /// </summary>
    private void UpdateBudgetNDropPreview(Point pointer)
    {
        _budgetNDropIndex = CalculateBudgetNDropIndex(pointer);
        var insertionY = CalculateBudgetNInsertionY(pointer, _budgetNDropIndex);
        _budgetNDragAdorner?.Update(pointer, insertionY, showInsertion: true);
    }

    /// <summary>
    /// Returns the index of the first realized item whose vertical midpoint lies below the pointer,
    /// or Count when there is none. With items at Y 0 and Y 40, each 40 high (midpoints 20 and 60),
    /// a pointer at Y 50 gives 1. Unrealized containers are skipped.
    /// </summary>
    private int CalculateBudgetNDropIndex(Point pointer)
    {
        for (var i = 0; i < _budgetNBlocks.Count; i++)
        {
            if (BudgetNBlocksListBox.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem container) continue;

            var point = container.TranslatePoint(new Point(0, 0), BudgetNBlocksListBox);
            var middleY = point.Y + (container.ActualHeight / 2d);

            if (pointer.Y < middleY)
                return i;
        }
        return _budgetNBlocks.Count;
    }

    /// <summary>
    /// The insertion line sits 4 px above the target item's top. For example, an item at Y 40 gives
    /// 36.
    /// </summary>
    private double CalculateBudgetNInsertionY(Point pointer, int index)
    {
        if (index < _budgetNBlocks.Count && BudgetNBlocksListBox.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
        {
            var point = item.TranslatePoint(new Point(0, 0), BudgetNBlocksListBox);
            return point.Y - 4d;
        }

        // For an index past the end, the line sits 4 px below the bottom of the last realized
        // item.
        if (_budgetNBlocks.Count > 0 && BudgetNBlocksListBox.ItemContainerGenerator.ContainerFromIndex(_budgetNBlocks.Count - 1) is ListBoxItem lastItem)
        {
            var point = lastItem.TranslatePoint(new Point(0, lastItem.ActualHeight), BudgetNBlocksListBox);
            return point.Y + 4d;
        }

        // With no realized containers, the line follows the pointer's Y.
        return pointer.Y;
    }
}
