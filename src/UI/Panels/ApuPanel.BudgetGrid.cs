/*
 * Handles the budget tab of the APU panel: the piece-extra fields, the budget DataGrid's row
 * commands (add, remove, clear, sync from Itemizado, recalculate, group), which cells may be
 * edited and how typed values are committed or reverted, mouse selection and zoom of linked
 * geometry, and column-width fitting. Most handlers that change data follow one sequence: change
 * _budget or a row, call NormalizeBudgetIdentity, refresh the grid, then call SaveToDocument and
 * Recalculate. Several steps are posted through Dispatcher.BeginInvoke so that they run after the
 * DataGrid has finished its own click, edit or layout work. Column headers are passed through
 * UiLocalizationService.Translate with Spanish, so the header checks compare against Spanish text
 * such as "Item", "Cant." or "P.U.".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorviLin.Core.Dto;

namespace NorviLin.UI.Panels
{
    public partial class ApuPanel : UserControl
    {
        // ── Panel de extras por pieza ───────────────────────────────────────

        private void OnPieceExtraFieldLostFocus(object sender, RoutedEventArgs e)
        {
            // The extra comes from the sender's Tag, and the row whose Extras list holds it
            // becomes the active piece row. If no row holds it, the active row stays as it was,
            // but the recalculate, refresh, save sequence still runs.
            if ((sender as FrameworkElement)?.Tag is not ApuPieceBudgetExtra extra) return;
            var row = _pieceBudget.FirstOrDefault(r => r.Extras.Contains(extra));
            if (row != null) _activePieceBudgetRow = row;

            // Piece rows are recalculated before their views are refreshed, so the views show the
            // new totals. SaveToDocument then writes those totals before Recalculate runs.
            RecalculatePieceBudgetRows();
            RefreshPieceBudgetViews();
            SaveToDocument();
            Recalculate();
        }

        private void OnPieceExtraApuSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while _loading is set, so selection changes raised while the panel is
            // being filled do not recalculate or save.
            if (_loading) return;
            if ((sender as FrameworkElement)?.Tag is not ApuPieceBudgetExtra extra) return;
            var row = _pieceBudget.FirstOrDefault(r => r.Extras.Contains(extra));
            if (row != null) _activePieceBudgetRow = row;

            RecalculatePieceBudgetRows();
            RefreshPieceBudgetViews();
            SaveToDocument();
            Recalculate();
        }

        private void OnAddBudgetRowClick(object sender, RoutedEventArgs e)
        {
            // A new manual row starts with quantity and base quantity 1, unit price 0 and origin
            // "Manual", so its total starts at zero.
            var newRow = new BudgetRowVm(new ApuBudgetLine
            {
                Descripcion    = "Nueva línea",
                Unidad         = "und",
                Cantidad       = 1,
                CantidadBase   = 1,
                PrecioUnitario = 0,
                Origen         = "Manual",
            });

            _budget.Add(newRow);
            // NormalizeBudgetIdentity is called after each add, remove or clear of _budget in this
            // file, before the grid is refreshed.
            NormalizeBudgetIdentity();
            BudgetGrid.UnselectAll();
            BudgetGrid.Items.Refresh();

            // Posted at Loaded priority so that the grid has built a container for newRow before
            // ScrollIntoView and Focus run. SaveToDocument and Recalculate below run first,
            // synchronously.
            BudgetGrid.Dispatcher.BeginInvoke(new Action(() =>
            {
                BudgetGrid.UpdateLayout();
                BudgetGrid.ScrollIntoView(newRow);
                BudgetGrid.Focus();
            }), System.Windows.Threading.DispatcherPriority.Loaded);

            SaveToDocument();
            Recalculate();
        }

        private void OnRemoveBudgetRowClick(object sender, RoutedEventArgs e)
        {
            // Only the first selected row is removed, even when several are selected.
            // OnClearBudgetClick removes a multi-row selection.
            var selected = GetSelectedBudgetRows().FirstOrDefault();
            if (selected == null) { ApuStatusTextBlock.Text = "Selecciona una fila de presupuesto."; return; }
            _budget.Remove(selected);
            NormalizeBudgetIdentity();
            BudgetGrid.Items.Refresh();
            SaveToDocument();
            Recalculate();
        }

        private void OnClearBudgetClick(object sender, RoutedEventArgs e)
        {
            if (_budget.Count == 0) { ApuStatusTextBlock.Text = "No hay filas de presupuesto para limpiar."; return; }
            // With a selection, only the selected rows are removed, and the count includes only
            // rows that Remove actually found. For example, 3 selected rows of which 1 is already
            // gone gives "Limpiadas 2". With no selection, the whole table is emptied.
            var selected = GetSelectedBudgetRows();
            if (selected.Count > 0)
            {
                int removed = 0;
                foreach (var row in selected) if (_budget.Remove(row)) removed++;
                ApuStatusTextBlock.Text = $"Limpiadas {removed} fila(s) de presupuesto.";
            }
            else
            {
                _budget.Clear();
                ApuStatusTextBlock.Text = "Tabla de presupuesto limpiada.";
            }
            NormalizeBudgetIdentity();
            BudgetGrid.Items.Refresh();
            SaveToDocument();
            Recalculate();
        }

        private void OnSyncBudgetFromPieceRowsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Piece rows are recalculated first, so the quantities and prices copied below are
                // current.
                RecalculatePieceBudgetRows();
                var pieceRows = _pieceBudget.Where(r => r != null).ToList();
                if (pieceRows.Count == 0)
                {
                    ApuStatusTextBlock.Text = "No hay filas en Itemizado para sincronizar.";
                    return;
                }

                int added = 0;
                foreach (var row in pieceRows)
                {
                    // The match key is the trimmed Pieza, or the trimmed TakeoffId when Pieza is
                    // blank. Rows that have neither are skipped.
                    string pieceKey = (row.Pieza ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(pieceKey))
                        pieceKey = (row.TakeoffId ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(pieceKey))
                        continue;
                    // Matching is case-insensitive on the trimmed PieceKey, so a piece "viga a "
                    // is skipped when "Viga A" already exists. Because each new row is added at
                    // once, a later piece with the same key is also skipped. Sync only adds rows
                    // and never updates or removes existing ones.
                    if (_budget.Any(b => string.Equals((b.PieceKey ?? string.Empty).Trim(), pieceKey, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    // Negative quantities and prices are clamped to 0. The description keeps the
                    // untrimmed Pieza when it has text, and otherwise uses the key.
                    _budget.Add(new BudgetRowVm(new ApuBudgetLine
                    {
                        Descripcion = string.IsNullOrWhiteSpace(row.Pieza) ? pieceKey : row.Pieza,
                        Unidad = "und",
                        Cantidad = Math.Max(0, row.CantidadPiezas),
                        CantidadBase = Math.Max(0, row.CantidadPiezas),
                        PrecioUnitario = Math.Max(0, row.PrecioUnitarioItem),
                        Origen = "Piezas",
                        PieceKey = pieceKey,
                    }));
                    // The added count feeds the status message, and a run that adds nothing still
                    // saves and recalculates.
                    added++;
                }

                NormalizeBudgetIdentity();
                SyncBudgetRowSources();
                BudgetGrid.Items.Refresh();
                SaveToDocument();
                Recalculate();
                ApuStatusTextBlock.Text = $"Presupuesto sincronizado desde Itemizado ({added} fila(s) agregada(s)).";
            }
            catch (Exception ex)
            {
                // The full exception, stack trace included, is written to the Rhino command line.
                Rhino.RhinoApp.WriteLine($"[NorviLin][APU] Error en sincronización de presupuesto desde piezas: {ex}");
                ApuStatusTextBlock.Text = "Error al sincronizar presupuesto desde piezas. No se aplicaron cambios incompletos.";
            }
        }

        private void OnBudgetGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Posted to the dispatcher so that this runs after CellEditEnding has been processed.
            // By then the edited value has been committed to the bound row, and it is not still
            // pending in the editor.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var rows = GetSelectedBudgetRows();
                // EnsureManualBudgetRowFromSelection is called only when no budget row is
                // selected, because && short-circuits.
                bool createdManualRow = rows.Count == 0 && EnsureManualBudgetRowFromSelection();

                // The edited item is either a raw BudgetRowVm or a table row wrapping exactly one
                // underlying row. A grouped table row with two or more underlying rows falls to
                // the else branch and refreshes every selected row.
                if (e.Row.Item is BudgetRowVm rawRow)
                {
                    rawRow.RefreshPresentation();
                    if (createdManualRow)
                    {
                        // Refreshes rawRow a second time only when it is among the rows selected
                        // after the manual row was created.
                        GetSelectedBudgetRows()
                            .Where(r => ReferenceEquals(r, rawRow))
                            .ToList()
                            .ForEach(r => r.RefreshPresentation());
                    }
                }
                else if (e.Row.Item is BudgetTableRowVm groupedRow && groupedRow.UnderlyingRows.Count == 1)
                {
                    groupedRow.UnderlyingRows[0].RefreshPresentation();
                    if (createdManualRow)
                    {
                        GetSelectedBudgetRows().ToList().ForEach(r => r.RefreshPresentation());
                    }
                }
                else
                {
                    rows.ForEach(r => r.RefreshPresentation());
                }

                NormalizeBudgetIdentity();
                RefreshBudgetTableView();
                BudgetGrid.Items.Refresh();
                RefreshBudgetTotals();
                var selectedRows = GetSelectedBudgetRows();
                // The preview uses the deduplicated object ids of the selected rows, or, when no
                // row is selected, the ids from the selected cells. An empty list is passed as
                // null.
                var previewIds = selectedRows.Count > 0
                    ? selectedRows.SelectMany(GetBudgetRowObjectIds).Distinct().ToList()
                    : GetSelectedBudgetRowObjectIds().ToList();
                UpdateBudgetPreview(previewIds.Count > 0 ? previewIds : null);
                SaveToDocument();
                Recalculate();
            }));
        }

        private void OnRecalculateBudgetClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The order is piece rows first, then automatic rows, so automatic rows are
                // rebuilt from fresh piece values before identities are normalized.
                RecalculatePieceBudgetRows();
                RefreshAutomaticBudgetRows();
                NormalizeBudgetIdentity();
                BudgetGrid.Items.Refresh();
                SaveToDocument();
                Recalculate();
                ApuStatusTextBlock.Text = "Presupuesto recalculado desde valores reales.";
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"[NorviLin][APU] Error recalculando presupuesto: {ex}");
                ApuStatusTextBlock.Text = "Error al recalcular presupuesto.";
            }
        }

        private void OnBudgetGridSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Updates the geometry preview every time the cell selection changes.
            var objectIds = GetSelectedBudgetRowObjectIds();
            UpdateBudgetPreview(objectIds);
        }

        private void OnBudgetGridHostLoaded(object sender, RoutedEventArgs e) => QueueBudgetGridColumnAdjustment();

        private void OnBudgetGridHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height-only changes and width changes under one pixel do not queue a new column fit.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 1.0) return;
            QueueBudgetGridColumnAdjustment();
        }

        private void OnBudgetGridPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not DataGrid grid) return;

            // A click outside any cell clears the selection. A click inside a cell that is being
            // edited is left to the editor.
            var cell = FindParentDataGridCell(e.OriginalSource as DependencyObject);
            if (cell == null) { ClearBudgetSelection(); return; } // clic en zona vacía → deseleccionar
            if (cell.IsEditing) return;                            // no interceptar el editor

            var header = NorviLin.Core.Services.Ui.UiLocalizationService.Translate(cell.Column?.Header?.ToString()?.Trim(), NorviLin.Core.Services.Ui.UiLanguage.Spanish) ?? string.Empty;
            var rows = GetUnderlyingBudgetRows(cell.DataContext).OfType<BudgetRowVm>().ToList();
            if (rows.Count == 0) return;

            var row = rows[0];
            // A cell counts as an item cell when its column is "Item", or when it is "Producto" on
            // a row whose SourceType is "Piezas". For example, "Producto" on a "Manual" row is not
            // an item cell.
            bool isItemCell = string.Equals(header, "Item", StringComparison.OrdinalIgnoreCase)
                           || (string.Equals(header, "Producto", StringComparison.OrdinalIgnoreCase)
                               && string.Equals(row.SourceType, "Piezas", StringComparison.OrdinalIgnoreCase));

            bool ctrlOrShift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control
                            || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift)   == System.Windows.Input.ModifierKeys.Shift;

            // A double click on an item cell selects and zooms to the linked objects, and is
            // marked handled. When the rows have no object ids, the click falls through to normal
            // handling.
            if (e.ClickCount >= 2 && isItemCell)
            {
                // Dos clicks rápidos → seleccionar geometría asociada
                var objectIds = rows.SelectMany(GetBudgetRowObjectIds).Distinct().ToList();
                if (objectIds.Count > 0)
                {
                    SelectBudgetObjects(objectIds);
                    ZoomBudgetObjects(objectIds);
                    e.Handled = true;
                    return;
                }
            }

            if (ctrlOrShift) return; // deja que el DataGrid maneje la selección multi

            // Posted at Input priority and left unhandled, so the DataGrid applies its own click
            // selection first. SelectBudgetRowsByGeometry then runs on rows.
            grid.Dispatcher.BeginInvoke(
                new Action(() => SelectBudgetRowsByGeometry(rows)),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OnBudgetGridPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Only TextBox editors are affected. Focus and SelectAll are posted so that they run
            // after the grid has set up the editor, which means typing replaces the whole value.
            if (e.EditingElement is not TextBox textBox) return;
            textBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                textBox.Focus();
                textBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void QueueBudgetGridColumnAdjustment()
        {
            // The queued flag merges many Loaded and SizeChanged events into one adjustment. It is
            // cleared before AdjustBudgetGridColumnWidths runs, so a later resize can queue again.
            if (_budgetGridColumnAdjustmentQueued || BudgetGrid == null) return;
            _budgetGridColumnAdjustmentQueued = true;
            BudgetGrid.Dispatcher.BeginInvoke(new Action(() => {
                _budgetGridColumnAdjustmentQueued = false;
                AdjustBudgetGridColumnWidths();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void AdjustBudgetGridColumnWidths()
        {
            // _isAdjustingBudgetGridColumns blocks re-entry while widths are being changed. The
            // finally block clears it on every exit, including the early returns.
            if (_isAdjustingBudgetGridColumns || BudgetGridHostBorder == null || BudgetGrid.Columns.Count == 0) return;
            try
            {
                _isAdjustingBudgetGridColumns = true;
                // Each column is first sized to its cells, and layout is forced so that
                // ActualWidth holds the measured content width.
                foreach (var column in BudgetGrid.Columns)
                    column.Width = DataGridLength.SizeToCells;
                BudgetGrid.UpdateLayout();

                double viewportWidth = BudgetGridHostBorder.ActualWidth - 2;
                if (viewportWidth <= 0) return;

                // Each measured width is at least the column's MinWidth.
                var measured = BudgetGrid.Columns.Select(column => Math.Max(column.ActualWidth, column.MinWidth)).ToList();
                double measuredWidth = measured.Sum();
                if (measuredWidth <= 0) return;

                // When the content is as wide as the host or wider, columns are pinned at their
                // measured pixel widths and are never shrunk below them.
                if (viewportWidth <= measuredWidth)
                {
                    for (int i = 0; i < BudgetGrid.Columns.Count; i++)
                        BudgetGrid.Columns[i].Width = new DataGridLength(measured[i], DataGridLengthUnitType.Pixel);
                    return;
                }

                // Spare width is shared in proportion to each column's measured width. For
                // example, a viewport of 500 with columns of 100 and 300 gives extra 100, so the
                // targets are 125 and 375, which sum exactly to 500.
                double extra = viewportWidth - measuredWidth;
                for (int i = 0; i < BudgetGrid.Columns.Count; i++)
                {
                    double ratio = measured[i] / measuredWidth;
                    double targetWidth = measured[i] + extra * ratio;
                    BudgetGrid.Columns[i].Width = new DataGridLength(targetWidth, DataGridLengthUnitType.Pixel);
                }
            }
            finally { _isAdjustingBudgetGridColumns = false; }
        }

        private void OnBudgetGridPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (BudgetTabScrollViewer == null) return;
            // The wheel is forwarded to the tab's outer scroll viewer, and the event is marked
            // handled so the grid does not consume it. A positive Delta scrolls up. For example,
            // offset 50 with Delta 120 gives -70, which is clamped to 0.
            double offset = BudgetTabScrollViewer.VerticalOffset - e.Delta;
            offset = Math.Max(0, Math.Min(offset, BudgetTabScrollViewer.ScrollableHeight));
            BudgetTabScrollViewer.ScrollToVerticalOffset(offset);
            e.Handled = true;
        }

        private void OnBudgetEditingTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the text editor ends the row's inline edit. The quantity, discount and price
            // editors below instead commit or revert the typed text on losing focus.
            if (sender is TextBox textBox && textBox.DataContext is BudgetRowVm row)
                row.EndInlineEdit();
        }

        private void OnBudgetQuantityEditingTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is BudgetRowVm row)
                row.CommitOrRevertCantidadEdit(textBox.Text);
        }

        private void OnBudgetDiscountEditingTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is BudgetRowVm row)
                row.CommitOrRevertDiscountEdit(textBox.Text);
        }

        private void OnBudgetPriceEditingTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is BudgetRowVm row)
                row.CommitOrRevertPrecioUnitarioEdit(textBox.Text);
        }

        private void OnBudgetQuantityEditingTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.DataContext is not BudgetRowVm row) return;
            // Enter commits the typed quantity to the row, and then commits the cell and the row
            // edit on the grid when the editor sits inside a DataGridCell. It is marked handled so
            // the grid's own Enter handling does not run.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                row.CommitOrRevertCantidadEdit(textBox.Text);
                if (FindParentDataGridCell(sender as DependencyObject) is DataGridCell)
                {
                    var grid = FindParentDataGrid(sender as DependencyObject);
                    grid?.CommitEdit(DataGridEditingUnit.Cell, true);
                    grid?.CommitEdit(DataGridEditingUnit.Row, true);
                }
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape forces a revert of the row's quantity, whatever was typed, then cancels
                // the cell and row edit on the grid.
                row.CommitOrRevertCantidadEdit(textBox.Text, forceRevert: true);
                var grid = FindParentDataGrid(sender as DependencyObject);
                grid?.CancelEdit(DataGridEditingUnit.Cell);
                grid?.CancelEdit(DataGridEditingUnit.Row);
                e.Handled = true;
            }
        }

        private void OnBudgetDiscountEditingTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.DataContext is not BudgetRowVm row) return;
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Same Enter and Escape handling as for quantity, applied to the discount (Factor)
                // value, without the parent-cell check before committing.
                row.CommitOrRevertDiscountEdit(textBox.Text);
                var grid = FindParentDataGrid(sender as DependencyObject);
                grid?.CommitEdit(DataGridEditingUnit.Cell, true);
                grid?.CommitEdit(DataGridEditingUnit.Row, true);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                row.CommitOrRevertDiscountEdit(textBox.Text, forceRevert: true);
                var grid = FindParentDataGrid(sender as DependencyObject);
                grid?.CancelEdit(DataGridEditingUnit.Cell);
                grid?.CancelEdit(DataGridEditingUnit.Row);
                e.Handled = true;
            }
        }

        private void OnBudgetPriceEditingTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.DataContext is not BudgetRowVm row) return;
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Same Enter and Escape handling, applied to the unit price.
                row.CommitOrRevertPrecioUnitarioEdit(textBox.Text);
                var grid = FindParentDataGrid(sender as DependencyObject);
                grid?.CommitEdit(DataGridEditingUnit.Cell, true);
                grid?.CommitEdit(DataGridEditingUnit.Row, true);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                row.CommitOrRevertPrecioUnitarioEdit(textBox.Text, forceRevert: true);
                var grid = FindParentDataGrid(sender as DependencyObject);
                grid?.CancelEdit(DataGridEditingUnit.Cell);
                grid?.CancelEdit(DataGridEditingUnit.Row);
                e.Handled = true;
            }
        }

        private void OnBudgetGridMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var cell = FindParentDataGridCell(e.OriginalSource as DependencyObject);
            var rows = GetUnderlyingBudgetRows(cell?.DataContext).OfType<BudgetRowVm>().ToList();
            if (rows.Count == 0) return;

            var row = rows[0];
            var header = NorviLin.Core.Services.Ui.UiLocalizationService.Translate(cell?.Column?.Header?.ToString()?.Trim(), NorviLin.Core.Services.Ui.UiLanguage.Spanish) ?? string.Empty;
            // Uses the same item-cell rule as the mouse-down handler, but only zooms to the
            // objects and does not select them.
            if (!string.Equals(header, "Item", StringComparison.OrdinalIgnoreCase)
                && !(string.Equals(header, "Producto", StringComparison.OrdinalIgnoreCase)
                     && string.Equals(row.SourceType, "Piezas", StringComparison.OrdinalIgnoreCase)))
                return;

            var objectIds = rows.SelectMany(GetBudgetRowObjectIds).Distinct().ToList();
            if (objectIds.Count == 0) return;
            ZoomBudgetObjects(objectIds);
            e.Handled = true;
        }

        private void OnBudgetGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Compacto = tabla de totales, nunca editable
            if (BudgetTableMode == BudgetTableViewMode.Compacto)
            {
                // Compacto mode cancels every edit, whatever the row or column.
                e.Cancel = true;
                return;
            }

            // Libre + fila agrupada = solo lectura
            if (BudgetTableMode == BudgetTableViewMode.Libre
                && e.Row?.Item is BudgetTableRowVm groupedTableRow && groupedTableRow.IsGrouped)
            {
                e.Cancel = true;
                ApuStatusTextBlock.Text = "Las filas agrupadas en modo libre son de solo lectura.";
                return;
            }

            // Consolidar filas planas
            BudgetRowVm? row = e.Row?.Item as BudgetRowVm;
            // A table row that wraps a single underlying row is edited through that row. Grouped
            // rows outside Libre mode end with no row, and their edit is cancelled below.
            if (row == null && e.Row?.Item is BudgetTableRowVm flatTableRow && flatTableRow.UnderlyingRows.Count == 1)
                row = flatTableRow.UnderlyingRows[0];

            if (row == null) { e.Cancel = true; return; }

            // The checks run in order. Origen and Total are always blocked. Cant., Factor and P.U.
            // start the row's inline edit on any row. Every other column is allowed on manual
            // rows. On automatic rows only Producto is blocked, and any other column goes ahead.
            string header = NorviLin.Core.Services.Ui.UiLocalizationService.Translate(e.Column?.Header?.ToString(), NorviLin.Core.Services.Ui.UiLanguage.Spanish) ?? string.Empty;

            // Columnas nunca editables por diseño
            if (string.Equals(header, "Origen", StringComparison.OrdinalIgnoreCase)
                || string.Equals(header, "Total", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                return;
            }

            // Cant., Factor, P.U. = editables en filas auto y manuales
            if (string.Equals(header, "Cant.", StringComparison.OrdinalIgnoreCase))
            { row.BeginCantidadEdit(); return; }

            if (string.Equals(header, "Factor", StringComparison.OrdinalIgnoreCase))
            { row.BeginDiscountEdit(); return; }

            if (string.Equals(header, "P.U.", StringComparison.OrdinalIgnoreCase))
            { row.BeginPrecioUnitarioEdit(); return; }

            // Filas manuales: todas las columnas de texto son editables
            if (row.IsManual) return;

            // Filas automáticas: Producto bloqueado
            if (string.Equals(header, "Producto", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                ApuStatusTextBlock.Text = "En filas automáticas sólo puedes editar Cant., Factor y P.U.";
            }
        }

        private void OnShowBudgetRowsClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Switches the table to one line per budget row.
            BudgetTableMode = BudgetTableViewMode.Unitario;
            ApuStatusTextBlock.Text = "Mostrando filas individuales.";
            e.Handled = true;
        }

        private void OnGroupBudgetByTypeClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Switches the table to the compact view grouped by type, where editing is cancelled.
            BudgetTableMode = BudgetTableViewMode.Compacto;
            ApuStatusTextBlock.Text = "Mostrando presupuesto agrupado por tipo.";
            e.Handled = true;
        }

        private void OnGroupBudgetRowsClick(object sender, RoutedEventArgs e)
        {
            var rows = GetSelectedBudgetRows().Distinct().ToList();
            // Distinct removes repeated references, so two selections of the same row count as one
            // and cannot form a group.
            if (rows.Count < 2)
            {
                ApuStatusTextBlock.Text = "Selecciona al menos dos filas para agrupar.";
                return;
            }
            // All selected rows receive one new 32-character GUID as their group id, which
            // replaces any group id they already had.
            string groupId = Guid.NewGuid().ToString("N");
            foreach (var row in rows)
                row.BudgetGroupId = groupId;
            // Unitario mode switches to Libre, and in other modes the table view is refreshed
            // directly before saving.
            if (BudgetTableMode == BudgetTableViewMode.Unitario)
                BudgetTableMode = BudgetTableViewMode.Libre;
            else
                RefreshBudgetTableView();
            SaveToDocument();
            Recalculate();
            ApuStatusTextBlock.Text = $"Agrupadas {rows.Count} fila(s).";
        }
    }
}
