/*
 * Manages the takeoff (cubicación) table of the APU panel and the piece budget built from it.
 * Takeoff rows come from Rhino solids, whose bounding-box extents are sorted largest first,
 * converted to centimeters and rounded, or from tab-separated clipboard text; existing rows can be
 * re-measured from their source object. Most changes to the table end with the same sequence:
 * NormalizeTakeoffIdentity, grid refresh, summary update, SaveToDocument and Recalculate. Piece
 * budget sync rebuilds every piece row from the current Costeo contract rows while keeping earlier
 * APU codes and extra variable rows by takeoff id. Keyboard and mouse handlers clear selections
 * across the panel's grids on Escape or on clicks outside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorviLin.Core.Dto;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using NorviLin.Core.Services;
using NorviLin.UI.Models;

namespace NorviLin.UI.Panels
{
    /// <summary>
    /// Panel APU con precios propuestos, cubicación (takeoff) y presupuesto por piezas (takeoff × APU).
    /// </summary>
    public partial class ApuPanel : UserControl
    {
        /// <summary>
        /// Lets the user pick Breps or extrusions in Rhino and appends one takeoff row per picked
        /// object, taking the row's name and dimensions from that object.
        /// </summary>
        private void OnAddTakeoffFromSelectionClick(object sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) return;

            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("Selecciona sólidos para cubicación APU");
            go.GeometryFilter = ObjectType.Brep | ObjectType.Extrusion;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // At least one object is required and there is no upper limit; group selection expands
            // to all members of a group.
            go.GetMultiple(1, 0);
            // A cancelled or failed pick returns here, so the takeoff table is left unchanged.
            if (go.CommandResult() != Rhino.Commands.Result.Success) return;

            var count = 0;
            for (var i = 0; i < go.ObjectCount; i++)
            {
                var obj = go.Object(i)?.Object();
                if (obj?.Geometry is null) continue;
                // The box is world-aligned, so a rotated solid reports its axis-aligned extents
                // rather than its own edge lengths.
                var bb = obj.Geometry.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                var d = bb.Max - bb.Min;
                // Sorting descending makes A the longest side, B the middle and H the shortest,
                // whatever the object's orientation. For example, an extent of 300 in X, 20 in Y
                // and 50 in Z gives A=300, B=50 and H=20 before unit conversion.
                var dims = new[] { Math.Abs(d.X), Math.Abs(d.Y), Math.Abs(d.Z) }.OrderByDescending(x => x).ToArray();
                var a = UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(0));
                var b = UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(1));
                var h = UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(2));
                var name = string.IsNullOrWhiteSpace(obj.Name) ? "Elemento" : obj.Name;
                // Item is the 1-based position at append time, quantity starts at 1 and Fe at 250;
                // SourceObjectId keeps the Rhino id so the row can later be selected or
                // re-measured.
                var row = new TakeoffRowVm
                {
                    SourceObjectId = obj.Id.ToString(),
                    Item = _takeoff.Count + 1,
                    Elemento = name,
                    A = Math.Round(a, 1),
                    B = Math.Round(b, 1),
                    H = Math.Round(h, 1),
                    Cantidad = 1,
                    Fe = 250,
                };
                // Derived values are computed before the row enters the list, so the summary and
                // save below see complete rows.
                row.Recalculate();
                _takeoff.Add(row);
                count++;
            }

            // Runs once, after the whole batch has been added.
            NormalizeTakeoffIdentity();
            TakeoffGrid.Items.Refresh();
            UpdateTakeoffSummaryUi();
            SaveToDocument();
            Recalculate();
            // count includes only objects that had geometry and a valid bounding box; skipped
            // objects are not reported.
            ApuStatusTextBlock.Text = $"Cargadas {count} fila(s) desde selección.";
        }

        /// <summary>
        /// Selects the source object of the highlighted row in the Rhino viewport; it returns
        /// silently when there is no document, no selected row, an empty or unparsable id, or the
        /// object no longer exists.
        /// </summary>
        private void OnSelectTakeoffObjectClick(object sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || TakeoffGrid.SelectedItem is not TakeoffRowVm rowVm || string.IsNullOrWhiteSpace(rowVm.SourceObjectId)) return;
            if (!Guid.TryParse(rowVm.SourceObjectId, out var objId)) return;
            var obj = doc.Objects.FindId(objId);
            if (obj is null) return;
            // Everything else is unselected first so only this object stays selected, and Redraw
            // makes the highlight visible.
            doc.Objects.UnselectAll();
            obj.Select(true);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Re-measures the highlighted row from its source object. Only Elemento, A, B and H
        /// change; quantity, Fe and modes keep their values, and Elemento is kept when the object
        /// has no name.
        /// </summary>
        private void OnRefreshTakeoffObjectClick(object sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || TakeoffGrid.SelectedItem is not TakeoffRowVm rowVm || string.IsNullOrWhiteSpace(rowVm.SourceObjectId)) return;
            if (!Guid.TryParse(rowVm.SourceObjectId, out var objId)) return;
            var obj = doc.Objects.FindId(objId);
            if (obj?.Geometry is null) return;
            var bb = obj.Geometry.GetBoundingBox(true);
            if (!bb.IsValid) return;

            var d = bb.Max - bb.Min;
            var dims = new[] { Math.Abs(d.X), Math.Abs(d.Y), Math.Abs(d.Z) }.OrderByDescending(x => x).ToArray();
            rowVm.Elemento = string.IsNullOrWhiteSpace(obj.Name) ? rowVm.Elemento : obj.Name;
            rowVm.A = Math.Round(UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(0)), 1);
            rowVm.B = Math.Round(UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(1)), 1);
            rowVm.H = Math.Round(UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(2)), 1);
            rowVm.Recalculate();
            NormalizeTakeoffIdentity();
            TakeoffGrid.Items.Refresh();
            UpdateTakeoffSummaryUi();
            SaveToDocument();
            Recalculate();
            ApuStatusTextBlock.Text = "Fila actualizada desde objeto fuente.";
        }

        /// <summary>
        /// Static form of the same re-measure. It returns false at each failure point (no document,
        /// no id, bad Guid, missing geometry, invalid box). It does not recalculate, refresh, save
        /// or normalize, so the caller must do those after a true result.
        /// </summary>
        private static bool TryRefreshTakeoffRowFromSource(RhinoDoc doc, TakeoffRowVm row)
        {
            if (doc is null || string.IsNullOrWhiteSpace(row.SourceObjectId))
            {
                return false;
            }

            if (!Guid.TryParse(row.SourceObjectId, out var objId))
            {
                return false;
            }

            var obj = doc.Objects.FindId(objId);
            if (obj?.Geometry is null)
            {
                return false;
            }

            var bb = obj.Geometry.GetBoundingBox(true);
            if (!bb.IsValid)
            {
                return false;
            }

            var d = bb.Max - bb.Min;
            var dims = new[] { Math.Abs(d.X), Math.Abs(d.Y), Math.Abs(d.Z) }.OrderByDescending(x => x).ToArray();
            row.Elemento = string.IsNullOrWhiteSpace(obj.Name) ? row.Elemento : obj.Name;
            row.A = Math.Round(UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(0)), 1);
            row.B = Math.Round(UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(1)), 1);
            row.H = Math.Round(UnitScaleToCentimeters(doc, dims.ElementAtOrDefault(2)), 1);
            return true;
        }

        /// <summary>
        /// Rebuilds the piece budget list from the rows currently in Costeo, one piece per contract
        /// row.
        /// </summary>
        private void OnSyncPieceBudgetClick(object sender, RoutedEventArgs e)
        {
            List<TakeoffContractRow> sourceRows;
            try
            {
                // ToList forces the full read inside the try block, so any exception while reading
                // the rows is caught here and not later during the loop.
                sourceRows = GetCurrentTakeoffContractRows().ToList();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Calsavex APU] No se pudieron leer elementos de Costeo para sincronizar: {ex}");
                ApuStatusTextBlock.Text = "No se pudieron leer los elementos de Costeo.";
                return;
            }

            // With nothing to sync, the existing piece budget is left untouched.
            if (sourceRows.Count == 0)
            {
                MessageBox.Show(
                    "No hay elementos en Costeo para sincronizar.\n\n" +
                    "Agrega o sincroniza elementos en la pestaña Costeo y vuelve a intentarlo.",
                    "Sin elementos para sincronizar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Snapshot of earlier choices keyed by TakeoffId, ignoring case, with null mapped to
            // empty. The Volumen, Fe and Molde codes come from the first variable row of that
            // type, or else from the row's own ApuVolumenCodigo, ApuFeCodigo and ApuMoldeCodigo
            // properties. All other variable rows are copied into new instances. Two pieces
            // sharing a TakeoffId, ignoring case, make ToDictionary throw.
            var existing = _pieceBudget.ToDictionary(
                p => p.TakeoffId ?? string.Empty,
                p => (Vol: p.VariableRows.FirstOrDefault(v => string.Equals(v.Tipo, "Volumen", StringComparison.OrdinalIgnoreCase))?.ApuCodigo ?? p.ApuVolumenCodigo,
                      Fe: p.VariableRows.FirstOrDefault(v => string.Equals(v.Tipo, "Fe", StringComparison.OrdinalIgnoreCase))?.ApuCodigo ?? p.ApuFeCodigo,
                      Molde: p.VariableRows.FirstOrDefault(v => string.Equals(v.Tipo, "Molde", StringComparison.OrdinalIgnoreCase))?.ApuCodigo ?? p.ApuMoldeCodigo,
                      Vars: p.VariableRows
                          .Where(v => !string.Equals(v.Tipo, "Volumen", StringComparison.OrdinalIgnoreCase) &&
                                      !string.Equals(v.Tipo, "Fe", StringComparison.OrdinalIgnoreCase) &&
                                      !string.Equals(v.Tipo, "Molde", StringComparison.OrdinalIgnoreCase))
                          .Select(v => new PieceVariableRowVm
                          {
                              Tipo = v.Tipo,
                              Nombre = v.Nombre,
                              Cantidad = v.Cantidad,
                              Unidad = v.Unidad,
                              ApuCodigo = v.ApuCodigo,
                          }).ToList()),
                StringComparer.OrdinalIgnoreCase);

            // Cleared only after the snapshot is taken, so pieces whose takeoff row no longer
            // exists in Costeo are dropped.
            _pieceBudget.Clear();
            foreach (var src in sourceRows)
            {
                // On a miss, prev stays at its default: all three codes resolve through the
                // fallback and Vars is null.
                existing.TryGetValue(src.Id, out var prev);
                // The piece name falls back to the takeoff id when the element name is blank.
                var row = new PieceBudgetRowVm
                {
                    TakeoffId = src.Id,
                    SourceObjectId = src.SourceObjectId,
                    Pieza = string.IsNullOrWhiteSpace(src.Elemento) ? src.Id : src.Elemento,
                    CantidadPiezas = src.Cantidad,
                    VolumenUnitario = src.VolumenUnitario,
                    FeUnitario = src.FeUnitario,
                    MoldeUnitario = src.MoldeUnitario,
                    ApuVolumenCodigo = ResolvePieceBudgetApuCode(prev.Vol, "Volumen"),
                    ApuFeCodigo = ResolvePieceBudgetApuCode(prev.Fe, "Fe"),
                    ApuMoldeCodigo = ResolvePieceBudgetApuCode(prev.Molde, "Molde"),
                };
                // Rows produced by RebuildVariableRowsFromLegacy come first, and the preserved
                // custom rows are appended after them.
                row.RebuildVariableRowsFromLegacy();
                // The null-conditional comparison is false when Vars is null, so new pieces get no
                // extra rows.
                if (prev.Vars?.Count > 0)
                {
                    row.VariableRows.AddRange(prev.Vars);
                }

                _pieceBudget.Add(row);
            }

            // The first piece becomes the active one, and the extras grid is bound to its Extras
            // collection.
            if (_pieceBudget.Count > 0)
            {
                _activePieceBudgetRow = _pieceBudget[0];
                PieceBudgetGrid.SelectedIndex = 0;
                PieceExtrasGrid.ItemsSource = _activePieceBudgetRow.Extras;
            }
            else
            {
                _activePieceBudgetRow = null;
                PieceExtrasGrid.ItemsSource = null;
            }

            // Piece totals are recalculated before the combos and views are rebuilt, then the
            // result is saved and the panel recalculated.
            RecalculatePieceBudgetRows();
            ConfigureBudgetCombos();
            RefreshPieceBudgetViews();
            SaveToDocument();
            Recalculate();
            ApuStatusTextBlock.Text = $"Sincronizado: {_pieceBudget.Count} pieza(s).";
        }

        /// <summary>
        /// Chooses an APU code in three steps. The first is the trimmed preferred code if it exists
        /// in _apuCodes, ignoring case; the preferred spelling is returned, so "ha-01 " matching
        /// "HA-01" gives "ha-01". The second is the first APU with a non-empty code whose name or
        /// code prefix fits the tipo. The third is the first entry of _apuCodes, or empty.
        /// </summary>
        private string ResolvePieceBudgetApuCode(string? preferredCode, string tipo)
        {
            var preferred = (preferredCode ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(preferred) &&
                _apuCodes.Any(c => string.Equals(c?.Trim(), preferred, StringComparison.OrdinalIgnoreCase)))
            {
                return preferred;
            }

            var matched = _apus.FirstOrDefault(a =>
            {
                var code = (a.Codigo ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(code))
                    return false;
                var name = a.Nombre ?? string.Empty;
                // Volumen matches a name containing "hormig" or a code starting with "HA"; Fe
                // matches "armad" or "AR"; Molde matches "mold" or any code starting with "M". An
                // unknown tipo never matches.
                if (string.Equals(tipo, "Volumen", StringComparison.OrdinalIgnoreCase))
                    return name.IndexOf("hormig", StringComparison.OrdinalIgnoreCase) >= 0 || code.StartsWith("HA", StringComparison.OrdinalIgnoreCase);
                if (string.Equals(tipo, "Fe", StringComparison.OrdinalIgnoreCase))
                    return name.IndexOf("armad", StringComparison.OrdinalIgnoreCase) >= 0 || code.StartsWith("AR", StringComparison.OrdinalIgnoreCase);
                if (string.Equals(tipo, "Molde", StringComparison.OrdinalIgnoreCase))
                    return name.IndexOf("mold", StringComparison.OrdinalIgnoreCase) >= 0 || code.StartsWith("M", StringComparison.OrdinalIgnoreCase);
                return false;
            })?.Codigo ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(matched))
            {
                return matched.Trim();
            }

            // This last step can return a code unrelated to the tipo, and it returns an empty
            // string when there are no codes.
            return (_apuCodes.FirstOrDefault() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Sets every takeoff row to Manual or Auto volume from the header checkbox; an unchecked
        /// or indeterminate box means Auto.
        /// </summary>
        private void OnTakeoffManualVolAllChanged(object sender, RoutedEventArgs e)
        {
            var manual = sender is CheckBox cb && cb.IsChecked == true;
            foreach (var row in _takeoff)
            {
                row.VolumeMode = manual ? "Manual" : "Auto";
                row.Recalculate();
            }
            TakeoffGrid.Items.Refresh();
            UpdateTakeoffSummaryUi();
            SaveToDocument();
            Recalculate();
        }

        /// <summary>
        /// Same as the volume toggle, but for the Fe mode, where the non-manual value is Ratio.
        /// Rows are neither added nor removed, so identity normalization is not needed.
        /// </summary>
        private void OnTakeoffManualFeAllChanged(object sender, RoutedEventArgs e)
        {
            var manual = sender is CheckBox cb && cb.IsChecked == true;
            foreach (var row in _takeoff)
            {
                row.FeMode = manual ? "Manual" : "Ratio";
                row.Recalculate();
            }
            TakeoffGrid.Items.Refresh();
            UpdateTakeoffSummaryUi();
            SaveToDocument();
            Recalculate();
        }

        /// <summary>
        /// Any edit ending, whether committed or cancelled, switches the row off imported computed
        /// values, because EditAction is not checked.
        /// </summary>
        private void OnTakeoffGridCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row?.Item is TakeoffRowVm row)
            {
                // Si el usuario editó celdas relevantes, desactiva cálculo importado para
                // respetar sus cambios y recalcular con lógica Auto/Manual o Ratio/Manual.
                row.UseImportedComputed = false;
            }

            // The recalculation is deferred rather than run inside the edit-ending event.
            QueueSafeTakeoffRecalculate();
        }

        /// <summary>
        /// Background priority is below input and render, so the queued work runs after the edit
        /// transaction and its bindings have finished. Each row is recalculated, then the table is
        /// refreshed, saved and the panel recalculated.
        /// </summary>
        private void QueueSafeTakeoffRecalculate()
        {
            // Evita cambiar colecciones mientras WPF todavía está cerrando la transacción
            // de edición (bindings checked/modo/celda).
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    foreach (var row in _takeoff)
                    {
                        row.Recalculate();
                    }

                    TakeoffGrid.Items.Refresh();
                    UpdateTakeoffSummaryUi();
                    SaveToDocument();
                    Recalculate();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[NorviLin][APU] Error en edición de cubicación: {ex}");
                    // The status text block may be null here, since the action runs later on the
                    // dispatcher.
                    if (ApuStatusTextBlock is not null)
                    {
                        ApuStatusTextBlock.Text = "Error al cambiar modo/celda en cubicación. El cambio no se aplicó.";
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// On Escape, clears the takeoff selection, the current cell and the active piece budget
        /// row. Ctrl is tested as a bit, so Ctrl+Shift+V also pastes.
        /// </summary>
        private void OnTakeoffGridKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                TakeoffGrid.UnselectAll();
                TakeoffGrid.SelectedItem = null;
                TakeoffGrid.SelectedCells.Clear();
                TakeoffGrid.CurrentCell = default;
                PieceBudgetGrid.SelectedItem = null;
                _activePieceBudgetRow = null;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PasteTakeoffFromClipboard();
                e.Handled = true;
            }
        }

        /// <summary>
        /// As a tunneling handler it runs before the grid's own key handling, so Escape cancels any
        /// open cell or row edit first and then clears selection, focus and the active piece row.
        /// </summary>
        private void OnTakeoffGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            try
            {
                TakeoffGrid.CancelEdit(DataGridEditingUnit.Cell);
                TakeoffGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch
            {
                // Ignorar: no siempre hay una celda en edición activa.
            }

            TakeoffGrid.UnselectAll();
            TakeoffGrid.SelectedItem = null;
            TakeoffGrid.SelectedCells.Clear();
            TakeoffGrid.CurrentCell = default;
            Keyboard.ClearFocus();

            PieceBudgetGrid.SelectedItem = null;
            _activePieceBudgetRow = null;

            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to its DataGridRow, so the context
        /// menu acts on the row under the pointer and that row also becomes the selected one. A
        /// click outside any row clears the remembered context row.
        /// </summary>
        private void OnTakeoffGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? current = e.OriginalSource as DependencyObject;
            while (current is not null && current is not DataGridRow)
            {
                current = VisualTreeHelper.GetParent(current);
            }

            if (current is DataGridRow dataGridRow && dataGridRow.Item is TakeoffRowVm row)
            {
                _takeoffContextRow = row;
                TakeoffGrid.SelectedItem = row;
                dataGridRow.IsSelected = true;
            }
            else
            {
                _takeoffContextRow = null;
            }
        }

        /// <summary>
        /// A mouse press inside the takeoff area but outside the grid clears the grid's selection;
        /// a press anywhere under TakeoffGrid returns early.
        /// </summary>
        private void OnTakeoffAreaPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            DependencyObject? current = source;
            while (current is not null)
            {
                if (ReferenceEquals(current, TakeoffGrid))
                {
                    return;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            TakeoffGrid.UnselectAll();
            TakeoffGrid.SelectedItem = null;
        }

        /// <summary>
        /// Panel-wide Escape closes the quick-search suggestions and clears the budget, takeoff and
        /// resource selections.
        /// </summary>
        private void OnPanelPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            CloseApuQuickSearchSuggestions();
            ClearBudgetSelection();
            ClearTakeoffSelection();
            ClearResourceSelections();
            e.Handled = true;
        }

        /// <summary>
        /// Clears every selection on a click anywhere except buttons, the quick-search controls and
        /// the data grids. Buttons are excluded so a button such as clear can still read the
        /// current grid selection when it runs.
        /// </summary>
        private void OnPanelPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            DependencyObject? current = source;
            while (current is not null)
            {
                if (current is Button)
                {
                    return;
                }

                if (ReferenceEquals(current, ApuQuickSearchTextBox) ||
                    ReferenceEquals(current, ApuQuickSearchSuggestionsListBox))
                {
                    return;
                }

                if (ReferenceEquals(current, BudgetGrid))
                {
                    return;
                }

                if (ReferenceEquals(current, TakeoffGrid) ||
                    ReferenceEquals(current, MaterialsGrid) ||
                    ReferenceEquals(current, EquipmentsGrid) ||
                    ReferenceEquals(current, LaborGrid))
                {
                    return;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            CloseApuQuickSearchSuggestions();
            ClearBudgetSelection();
            ClearTakeoffSelection();
            ClearResourceSelections();
        }

        private void ClearBudgetSelection()
        {
            // The model selection is then updated with an empty id list.
            ClearGridSelection(BudgetGrid);

            UpdateBudgetModelSelection(Array.Empty<Guid>());
        }

        /// <summary>
        /// Unlike the Escape handlers, this leaves the piece budget selection alone, but it does
        /// drop the context-menu row and keyboard focus.
        /// </summary>
        private void ClearTakeoffSelection()
        {
            try
            {
                TakeoffGrid.CancelEdit(DataGridEditingUnit.Cell);
                TakeoffGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch
            {
                // Ignorar: no siempre hay una celda en edición activa.
            }

            TakeoffGrid.UnselectAll();
            TakeoffGrid.SelectedItem = null;
            TakeoffGrid.SelectedCells.Clear();
            TakeoffGrid.CurrentCell = default;
            _takeoffContextRow = null;
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Appends one row per tab-separated clipboard line; lines with fewer than seven columns
        /// are skipped and column 0 is ignored. The columns are Id, Elemento, A, B, H, Cantidad
        /// (clamped at 0), a volume-manual flag, the manual volume, the ratio (default 250), an
        /// Fe-manual flag and Fe kg per unit. For example, "1\tV1\tViga\t30\t60\t500\t2" gives
        /// quantity 2, Auto volume and Ratio Fe at 250. Pasted A, B and H are used as given,
        /// without sorting or unit conversion.
        /// </summary>
        private void PasteTakeoffFromClipboard()
        {
            var text = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(text)) return;
            // Windows line endings are normalized first, and blank lines are dropped.
            var lines = text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var cols = line.Split('\t');
                if (cols.Length < 7) continue; // compat mínimo
                var row = new TakeoffRowVm
                {
                    Item = _takeoff.Count + 1,
                    Id = cols.Length > 1 ? cols[1].Trim() : $"IT{_takeoff.Count + 1:000}",
                    Elemento = cols.Length > 2 ? cols[2].Trim() : "Elemento",
                    A = cols.Length > 3 ? ParseDouble(cols[3]) : 0,
                    B = cols.Length > 4 ? ParseDouble(cols[4]) : 0,
                    H = cols.Length > 5 ? ParseDouble(cols[5]) : 0,
                    Cantidad = cols.Length > 6 ? Math.Max(0, ParseDouble(cols[6])) : 1,
                    VolumeMode = cols.Length > 7 && ParseBool(cols[7]) ? "Manual" : "Auto",
                    VolumenManual = cols.Length > 8 ? ParseDouble(cols[8]) : 0,
                    RatioKgM3 = cols.Length > 9 ? ParseDouble(cols[9]) : 250,
                    FeMode = cols.Length > 10 && ParseBool(cols[10]) ? "Manual" : "Ratio",
                    FeKgUnit = cols.Length > 11 ? ParseDouble(cols[11]) : 0,
                };
                row.Recalculate();
                _takeoff.Add(row);
            }
            NormalizeTakeoffIdentity();
            TakeoffGrid.Items.Refresh();
            UpdateTakeoffSummaryUi();
            SaveToDocument();
            Recalculate();
            ApuStatusTextBlock.Text = "Cubicación pegada desde portapapeles.";
        }

        private void OnRemoveTakeoffRowClick(object sender, RoutedEventArgs e)
        {
            // The row to remove is carried in the button's Tag.
            if (sender is not Button { Tag: TakeoffRowVm row }) return;
            RemoveTakeoffRow(row);
        }

        private void OnRemoveTakeoffRowFromContextClick(object sender, RoutedEventArgs e)
        {
            // The row under the last right-click takes priority over the grid selection and is
            // forgotten after removal.
            var row = _takeoffContextRow ?? TakeoffGrid.SelectedItem as TakeoffRowVm;
            if (row is null) return;
            RemoveTakeoffRow(row);
            _takeoffContextRow = null;
        }

        /// <summary>
        /// Removes the rows selected in the takeoff grid, or every row when none is selected.
        /// </summary>
        private void OnClearTakeoffClick(object sender, RoutedEventArgs e)
        {
            if (_takeoff.Count == 0)
            {
                ApuStatusTextBlock.Text = "No hay filas para limpiar.";
                return;
            }

            // Ctrl+clic selecciona las filas y el botón solo limpia esas filas.
            // Sin selección múltiple, mantiene el comportamiento histórico: limpiar todo.
            var selectedRows = GetSelectedTakeoffRows();
            int removedCount;

            if (selectedRows.Count > 0)
            {
                removedCount = 0;
                // The selection is copied before removal; Remove returns false for rows already
                // gone, so those are not counted.
                foreach (var row in selectedRows.ToList())
                {
                    if (_takeoff.Remove(row))
                    {
                        removedCount++;
                    }
                }
            }
            else
            {
                removedCount = _takeoff.Count;
                _takeoff.Clear();
            }

            NormalizeTakeoffIdentity();
            // The summary snapshot is discarded only when no summary rows remain.
            if (!HasTakeoffSummaryRows())
            {
                _takeoffSummarySnapshot = null;
            }
            TakeoffGrid.Items.Refresh();
            UpdateTakeoffSummaryUi();
            SaveToDocument();
            Recalculate();
            // The message reflects whether a selection was removed or the whole table was cleared.
            ApuStatusTextBlock.Text = selectedRows.Count > 0
                ? $"Limpiadas {removedCount} fila(s) en cubicación."
                : "Tabla de cubicación limpiada.";
        }
    }
}
