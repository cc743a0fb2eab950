/*
 * Turns selections in the insertion, ARM and advance DataGrids into Rhino object ids or
 * ArmSelectionRef values, then highlights or selects those objects in the active Rhino document.
 * Insertion and ARM cells are resolved through per-row match maps keyed by the row's Id, with
 * column headers first passed through SpanishHeader. ARM resolution tries a "Refs" column of
 * ArmSelectionRef lists first, then an "Ids" column, then the match map. Advance grid events send
 * the selected ids to the highlight conduit and recompute the status text and progress bar. Panel
 * undo and redo are two stacks of state snapshots, with the undo stack capped at 60 entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

using Microsoft.Win32;

using NorviLin.Core.Dto;
using NorviLin.UI.Models;
using NorviLin.UI.Rendering;

using Rhino;
using Rhino.UI;

using PdfiumViewer;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel
    {
        // ===== UI helpers

        private DataTable BuildAdvanceExportTable()
        {
            // Every column is string-typed, so the date is pre-formatted as "yyyy-MM-dd HH:mm" and
            // a missing date becomes an empty string rather than DBNull.
            var table = new DataTable();
            table.Columns.Add("Nombre", typeof(string));
            table.Columns.Add("Estado actual", typeof(string));
            table.Columns.Add("Fecha ultimo estado", typeof(string));

            // One row per advance item, in the list's current order.
            foreach (var item in _advanceItems)
            {
                var row = table.NewRow();
                row["Nombre"] = item.Name;
                row["Estado actual"] = AdvanceStatusToLabel(item.CurrentStatus);
                row["Fecha ultimo estado"] = item.CurrentDate?.ToString("yyyy-MM-dd HH:mm") ?? string.Empty;
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Any status not listed, including an undefined enum value, falls through to "Vacio".
        /// </summary>
        private static string AdvanceStatusToLabel(AdvanceStatus status)
        {
            return status switch
            {
                AdvanceStatus.EnEjecucion => "Plano de fabricaciÃ³n",
                AdvanceStatus.Terminado => "Terminado",
                AdvanceStatus.Atrasado => "Solicitado",
                AdvanceStatus.Modificar => "Modificar",
                _ => "Vacio"
            };
        }

        // Obtiene Ids válidos desde celdas seleccionadas en el DataGrid de inserciones
        private List<Guid> GetSelectedIdsFromInsCells()
        {
            // Evitar duplicados
            var set = new HashSet<Guid>();

            // Cells whose item is not a DataRowView are skipped, as are headers SpanishHeader maps
            // to null. The "Proyecto" and "Id" columns never contribute ids.
            foreach (var cell in InsGrid.SelectedCells)
            {
                if (cell.Item is not DataRowView drv) continue;
                var colHeader = SpanishHeader(cell.Column?.Header as string);
                if (colHeader is null) continue;
                if (string.Equals(colHeader, "Proyecto", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(colHeader, "Id", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The explicit cast requires each row's "Id" cell to hold a Guid.
                var rowId = (Guid)drv["Id"];

                // Si es la columna Nombre => seleccionar RowId
                if (string.Equals(colHeader, "Nombre", StringComparison.OrdinalIgnoreCase))
                {
                    // A "Nombre" cell yields the row's own id rather than any matched ids.
                    set.Add(rowId);
                    continue;
                }

                // Para otras columnas buscamos el símbolo real en el mapa
                if (_insMatchMap.TryGetValue(rowId, out var map))
                {
                    // Si aquí hay un mapeo displayName -> symbol guardado, usamos eso:
                    if (_insDisplayNameMap.TryGetValue(colHeader, out var candidateSymbols))
                    {
                        // The display-name map lets one header stand for several symbols, and the
                        // id lists found under each symbol in this row's map are unioned. For
                        // example, with the header mapped to symbols A and B, and the row map
                        // holding A→{x} and B→{y, z}, the result gains {x, y, z}.
                        foreach (var sym in candidateSymbols)
                        {
                            if (map.TryGetValue(sym, out var ids))
                                foreach (var id in ids) set.Add(id);
                        }
                    }
                    else
                    {
                        // intento directo: header podría coincidir con el símbolo
                        if (map.TryGetValue(colHeader, out var ids))
                            foreach (var id in ids) set.Add(id);
                    }
                }
            }

            // The list follows HashSet enumeration order, not the order in which cells were
            // selected.
            return set.ToList();
        }

        // Obtiene Ids para ARM (colapsado o vacio)
        private List<Guid> GetSelectedIdsFromArmCells()
        {
            // Three strategies are tried in turn, and the first one that applies decides the
            // result: selection refs, then an "Ids" column, then the match map.
            var set = new HashSet<Guid>();
            var selectionRefs = GetSelectedArmSelectionRefs();

            // Only instance ids are kept here. Refs that point to different parts of the same
            // instance collapse to one id.
            if (selectionRefs.Count > 0)
            {
                foreach (var selectionRef in selectionRefs)
                    set.Add(selectionRef.InstanceId);

                return set.ToList();
            }

            // With an "Ids" column, the id lists of selected cells and selected rows are merged.
            // The `as` cast skips cells whose value is not a List<Guid>.
            if (_armTable != null && _armTable.Columns.Contains("Ids"))
            {
                foreach (var cellInfo in ArmGrid.SelectedCells)
                {
                    if (cellInfo.Item is not DataRowView drv) continue;

                    var ids = drv.Row["Ids"] as List<Guid>;
                    if (ids != null)
                        foreach (var id in ids) set.Add(id);
                }

                foreach (var row in ArmGrid.SelectedItems.OfType<DataRowView>())
                {
                    var rowIds = row.Row["Ids"] as List<Guid>;
                    if (rowIds != null)
                        foreach (var id in rowIds) set.Add(id);
                }

                // The current (focused) row is used only when the selection produced nothing, so a
                // focused row alone still yields ids.
                if (set.Count == 0 && ArmGrid.CurrentItem is DataRowView current)
                {
                    var currentIds = current.Row["Ids"] as List<Guid>;
                    if (currentIds != null)
                        foreach (var id in currentIds) set.Add(id);
                }

                return set.ToList();
            }

            // The match-map path follows the same header rules as the insertion grid, but it looks
            // the header up directly and does not use a display-name map.
            if (_armMatchMap.Count == 0) return new List<Guid>();

            foreach (var cell in ArmGrid.SelectedCells)
            {
                if (cell.Item is not DataRowView drv) continue;
                var colHeader = SpanishHeader(cell.Column?.Header as string);
                if (colHeader is null) continue;
                if (string.Equals(colHeader, "Proyecto", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(colHeader, "Id", StringComparison.OrdinalIgnoreCase))
                    continue;

                var rowId = (Guid)drv["Id"];

                // si es Nombre => seleccionar id principal
                if (string.Equals(colHeader, "Nombre", StringComparison.OrdinalIgnoreCase))
                {
                    set.Add(rowId);
                    continue;
                }

                if (_armMatchMap.TryGetValue(rowId, out var map))
                {
                    if (map.TryGetValue(colHeader, out var ids))
                        foreach (var id in ids) set.Add(id);
                }
            }

            return set.ToList();
        }

        private List<ArmSelectionRef> GetAllArmSelectionRefsFromCurrentTable()
        {
            // Reads the whole table, not the selection. Duplicates are dropped according to
            // ArmSelectionRef's own equality.
            var set = new HashSet<ArmSelectionRef>();
            if (_armTable == null)
                return set.ToList();

            if (_armTable.Columns.Contains("Refs"))
            {
                foreach (DataRow row in _armTable.Rows)
                {
                    if (row["Refs"] is not List<ArmSelectionRef> refs) continue;
                    foreach (var selectionRef in refs)
                        set.Add(selectionRef);
                }
            }

            // The "Ids" column is consulted only when no refs were found. Its ids are wrapped
            // using the single-argument ArmSelectionRef constructor.
            if (set.Count != 0)
                return set.ToList();

            if (_armTable.Columns.Contains("Ids"))
            {
                foreach (DataRow row in _armTable.Rows)
                {
                    if (row["Ids"] is not List<Guid> ids) continue;
                    foreach (var id in ids)
                        set.Add(new ArmSelectionRef(id));
                }
            }

            return set.ToList();
        }

        private List<ArmSelectionRef> GetSelectedArmSelectionRefs()
        {
            // Gathers refs from selected cells, then selected rows, then the current row if the
            // set is still empty. The same pattern is repeated over "Ids" only when the "Refs"
            // pass produced nothing.
            var set = new HashSet<ArmSelectionRef>();

            if (_armTable != null && _armTable.Columns.Contains("Refs"))
            {
                foreach (var cellInfo in ArmGrid.SelectedCells)
                {
                    if (cellInfo.Item is not DataRowView drv) continue;
                    if (drv.Row["Refs"] is not List<ArmSelectionRef> refs) continue;

                    foreach (var selectionRef in refs)
                        set.Add(selectionRef);
                }

                foreach (var row in ArmGrid.SelectedItems.OfType<DataRowView>())
                {
                    if (row.Row["Refs"] is not List<ArmSelectionRef> refs) continue;
                    foreach (var selectionRef in refs)
                        set.Add(selectionRef);
                }

                if (set.Count == 0 && ArmGrid.CurrentItem is DataRowView current &&
                    current.Row["Refs"] is List<ArmSelectionRef> currentRefs)
                {
                    foreach (var selectionRef in currentRefs)
                        set.Add(selectionRef);
                }
            }

            // A non-empty result from "Refs" returns early, so the "Ids" pass never mixes its
            // entries with refs.
            if (set.Count > 0)
                return set.ToList();

            if (_armTable != null && _armTable.Columns.Contains("Ids"))
            {
                foreach (var cellInfo in ArmGrid.SelectedCells)
                {
                    if (cellInfo.Item is not DataRowView drv) continue;
                    if (drv.Row["Ids"] is not List<Guid> ids) continue;

                    foreach (var id in ids)
                        set.Add(new ArmSelectionRef(id));
                }

                foreach (var row in ArmGrid.SelectedItems.OfType<DataRowView>())
                {
                    if (row.Row["Ids"] is not List<Guid> ids) continue;
                    foreach (var id in ids)
                        set.Add(new ArmSelectionRef(id));
                }

                if (set.Count == 0 && ArmGrid.CurrentItem is DataRowView current &&
                    current.Row["Ids"] is List<Guid> currentIds)
                {
                    foreach (var id in currentIds)
                        set.Add(new ArmSelectionRef(id));
                }
            }

            return set.ToList();
        }

        private static bool TryGetCurveFromArmSelectionRef(RhinoDoc doc, ArmSelectionRef selectionRef, out Rhino.Geometry.Curve? curve)
        {
            // Produces a world-space copy of the curve a ref points to. A missing or deleted
            // object yields false, with curve left null.
            curve = null;
            var rhObj = doc.Objects.FindId(selectionRef.InstanceId);
            if (rhObj == null || rhObj.IsDeleted) return false;

            // With a part index, the ref must point to a block instance. The index selects an
            // entry in the definition's object-id list, and the member with that id must itself be
            // a curve.
            if (selectionRef.PartIndex is int partIndex)
            {
                if (rhObj is not Rhino.DocObjects.InstanceObject instanceObj)
                    return false;

                var definition = instanceObj.InstanceDefinition;
                if (definition == null)
                    return false;

                var objectIds = definition.GetObjectIds();
                // For a definition with 3 objects, only part indexes 0 to 2 are accepted.
                if (partIndex < 0 || partIndex >= objectIds.Length)
                    return false;

                var targetId = objectIds[partIndex];
                foreach (var member in definition.GetObjects())
                {
                    if (member.Id != targetId)
                        continue;
                    if (member.Geometry is not Rhino.Geometry.Curve memberCurve)
                        return false;

                    // The duplicate is transformed by the instance transform so the definition's
                    // shared geometry stays untouched. A failed transform returns false.
                    var transformed = memberCurve.DuplicateCurve();
                    if (!transformed.Transform(instanceObj.InstanceXform))
                        return false;

                    curve = transformed;
                    return true;
                }

                return false;
            }

            // Without a part index, a plain curve object is duplicated as is. Otherwise the first
            // curve found in the instance's definition tree is used.
            if (rhObj.Geometry is Rhino.Geometry.Curve simpleCurve)
            {
                curve = simpleCurve.DuplicateCurve();
                return true;
            }

            if (rhObj is Rhino.DocObjects.InstanceObject instance &&
                instance.InstanceDefinition != null &&
                TryGetFirstCurveFromDefinition(instance.InstanceDefinition, instance.InstanceXform, out var fallbackCurve))
            {
                curve = fallbackCurve;
                return true;
            }

            return false;
        }

        private static bool TryGetFirstCurveFromDefinition(
            Rhino.DocObjects.InstanceDefinition definition,
            Rhino.Geometry.Transform accumulatedTransform,
            out Rhino.Geometry.Curve? curve)
        {
            // Searches depth-first in member order and returns the first curve reached, moved by
            // the accumulated transform.
            curve = null;

            foreach (var member in definition.GetObjects())
            {
                if (member.Geometry is Rhino.Geometry.Curve memberCurve)
                {
                    var transformed = memberCurve.DuplicateCurve();
                    // A failed transform on the first curve found ends the search with false;
                    // later members are not tried.
                    if (!transformed.Transform(accumulatedTransform))
                        return false;

                    curve = transformed;
                    return true;
                }

                if (member is Rhino.DocObjects.InstanceObject nestedInstance &&
                    nestedInstance.InstanceDefinition != null)
                {
                    // The outer transform multiplies on the left, so nested geometry is first
                    // placed by the inner instance transform and then by the enclosing ones. A
                    // nested definition without a curve returns false, and the loop moves on to
                    // the next member.
                    var nestedTransform = accumulatedTransform * nestedInstance.InstanceXform;
                    if (TryGetFirstCurveFromDefinition(nestedInstance.InstanceDefinition, nestedTransform, out curve))
                        return true;
                }
            }

            return false;
        }

        private static void SelectArmSelectionRefs(IEnumerable<ArmSelectionRef> selectionRefs, bool replaceSelection = true, bool preview = false)
        {
            // Does nothing when no document is active. When replaceSelection is true, the existing
            // selection is cleared first.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            if (replaceSelection)
                doc.Objects.UnselectAll();

            foreach (var selectionRef in selectionRefs)
            {
                var rhObj = doc.Objects.FindId(selectionRef.InstanceId);
                if (rhObj == null)
                    continue;

                // A ref with a part index selects only that instance-definition part as a
                // sub-object. Preview mode makes that sub-selection non-persistent. Refs without a
                // part index select the whole object.
                if (selectionRef.PartIndex is int partIndex)
                {
                    var selection = new Rhino.Geometry.ComponentIndex(
                        Rhino.Geometry.ComponentIndexType.InstanceDefinitionPart,
                        partIndex);
                    rhObj.SelectSubObject(selection, select: true, syncHighlight: true, persistentSelect: !preview);
                    continue;
                }

                rhObj.Select(true);
            }

            // Redraws once after all refs are processed, not once per object.
            doc.Views.Redraw();
        }

        private void UpdateHighlightsByIds(IReadOnlyList<Guid> ids)
        {
            // The conduit draws the highlights, and the redraw makes the change visible. No redraw
            // happens without an active document.
            _highlightConduit.SetHighlights(ids);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private static void SelectObjectsByIds(IEnumerable<Guid> ids)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            // Always replaces the current selection. Ids that are not found in the document are
            // skipped.
            doc.Objects.UnselectAll();
            foreach (var id in ids)
            {
                var rhObj = doc.Objects.FindId(id);
                if (rhObj != null) rhObj.Select(true);
            }
            doc.Views.Redraw();
        }

        // ===== Eventos UI
        private void OnAdvanceGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both the row-selection and cell-selection events run the same steps, so highlights
            // and counts stay in sync in either grid selection mode.
            var selectedIds = GetSelectedAdvanceIds();
            UpdateHighlightsByIds(selectedIds);
            UpdateAdvanceState(selectedIds: selectedIds);
        }

        private void OnAdvanceGridSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            var selectedIds = GetSelectedAdvanceIds();
            UpdateHighlightsByIds(selectedIds);
            UpdateAdvanceState(selectedIds: selectedIds);
        }

        private void OnAdvanceGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var ids = GetSelectedAdvanceIds();
            // A double click with nothing selected leaves the model selection unchanged.
            if (ids.Count == 0)
                return;

            SelectObjectsByIds(ids);
            UpdateAdvanceState("Seleccion en modelo actualizada.", selectedIds: ids);
        }

        private List<Guid> GetSelectedAdvanceIds()
        {
            var idSet = new HashSet<Guid>();

            // SelectedItems covers full-row selection and SelectedCells covers cell selection. The
            // set merges both, so a row is counted once.
            foreach (var row in AdvanceGrid.SelectedItems.Cast<AdvanceItem>())
                idSet.Add(row.Id);

            foreach (var cell in AdvanceGrid.SelectedCells)
            {
                // Cells whose item is not an AdvanceItem are ignored.
                if (cell.Item is not AdvanceItem row)
                    continue;

                idSet.Add(row.Id);
            }

            return idSet.ToList();
        }

        private void RenumberAdvanceItems()
        {
            // Numbers follow list order starting at 1, so three items become 1, 2 and 3.
            for (int i = 0; i < _advanceItems.Count; i++)
                _advanceItems[i].ItemNumber = i + 1;
        }

        private void UpdateAdvanceState(
            string? statusMessage = null,
            IReadOnlyCollection<Guid>? selectedIds = null)
        {
            RefreshAdvanceModel3dAvailability();

            // Reuses the caller's ids when given, and otherwise recomputes them from the grid.
            var selectedCount = selectedIds?.Count ?? GetSelectedAdvanceIds().Count;
            var total = _advanceItems.Count;
            var finished = _advanceItems.Count(item => item.CurrentStatus == AdvanceStatus.Terminado);
            // Progress is the percentage of items marked Terminado; an empty list gives 0 instead
            // of dividing by zero. With 3 of 8 finished the label reads "Av: 37.5%", and with 1 of
            // 3 the "0.#" format shows "Av: 33.3%".
            var progress = total > 0 ? (finished * 100.0 / total) : 0;

            AdvanceStatusTextBlock.Text =
                $"F:{total} | Sel:{selectedCount}";

            // Progress controls are null-checked because they may be absent.
            if (AdvanceProgressLabel != null)
                AdvanceProgressLabel.Text = $"Av: {progress:0.#}%";

            if (AdvanceProgressBar != null)
                AdvanceProgressBar.Value = progress;
        }

        private void ResetPanelHistory()
        {
            _panelUndoStack.Clear();
            _panelRedoStack.Clear();
        }

        private void CapturePanelUndoSnapshot()
        {
            // No snapshot is taken while a history state is being applied, so an undo or redo does
            // not record itself.
            if (_isApplyingPanelHistory)
                return;

            _panelUndoStack.Push(CreatePanelStateSnapshot());
            // A new edit invalidates everything that could have been redone.
            _panelRedoStack.Clear();

            // Stack enumeration starts at the top, so Take(60) keeps the 60 newest snapshots.
            // Pushing them back in reverse leaves the newest on top again. With 61 entries, the
            // oldest is dropped.
            if (_panelUndoStack.Count > 60)
            {
                var trimmed = _panelUndoStack.Take(60).ToList();
                _panelUndoStack.Clear();
                for (int i = trimmed.Count - 1; i >= 0; i--)
                    _panelUndoStack.Push(trimmed[i]);
            }
        }

        private bool TryUndoPanelSnapshot()
        {
            if (_panelUndoStack.Count == 0)
                return false;

            // The current state is captured before the pop so the matching redo can return to it.
            // Redo mirrors this into the undo stack.
            var current = CreatePanelStateSnapshot();
            var previous = _panelUndoStack.Pop();
            _panelRedoStack.Push(current);
            ApplyPanelStateSnapshot(previous);
            return true;
        }

        private bool TryRedoPanelSnapshot()
        {
            if (_panelRedoStack.Count == 0)
                return false;

            var current = CreatePanelStateSnapshot();
            var next = _panelRedoStack.Pop();
            _panelUndoStack.Push(current);
            ApplyPanelStateSnapshot(next);
            return true;
        }

        private PanelStateSnapshot CreatePanelStateSnapshot()
        {
            // Lists are taken with ToList, so the snapshot holds new lists that share the same
            // items. Tables are copied with DataTable.Copy, and a null table stays null. The maps
            // and the cost and advance items go through the clone helpers, while the candidate map
            // is rebuilt into a new dictionary.
            return new PanelStateSnapshot
            {
                ObjResults = _lastResults.ToList(),
                ObjSummarySnapshot = _objSummarySnapshot?.ToList(),
                InsContainers = _insContainers.ToList(),
                InsTable = _insTable?.Copy(),
                InsMatchMap = CloneMatchMap(_insMatchMap),
                InsDisplayNameMap = CloneDisplayNameMap(_insDisplayNameMap),
                ArmContainers = _armContainers.ToList(),
                ArmSummaryTable = _armSummaryTable?.Copy(),
                ArmTable = _armTable?.Copy(),
                ArmMatchMap = CloneMatchMap(_armMatchMap),
                ArmCandidateMap = _armCandidateMap.ToDictionary(pair => pair.Key, pair => pair.Value),
                CostItems = CloneCostItems(_costItems),
                CostSummarySnapshot = _costSummarySnapshot == null ? null : CloneCostItems(_costSummarySnapshot),
                AdvanceItems = CloneAdvanceItems(_advanceItems)
            };
        }

    }
}
