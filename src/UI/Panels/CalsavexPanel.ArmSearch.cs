/*
 * Click handlers for the armature (Arm), container (Ins) and costing (Cost) sections of the panel.
 * An armature search either resolves the typed panel name and hands off to the find handler, or
 * lists matching bars into a summary grid and a detail grid. Classification assigns marks and then
 * rebuilds the current detail grid, limited to the bars it already showed. The add-selection
 * handlers append closed solids from the Rhino selection to a container or cost list, skipping ids
 * already listed, and rebuild the grid. Handlers that change panel data capture an undo snapshot
 * before they do so.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Controls;
using NorviLin;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel : UserControl
{
        #region Handlers

            /// <summary>
            /// Runs a new armature search. With a panel filter it resolves the panels and defers
            /// the actual search to OnArmFindClick. Without one it builds the summary and detail
            /// tables directly from the bar candidates.
            /// </summary>
            private void OnArmSearchClick(object? sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                ArmStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            try
            {
                // The progress indicator is cleared in the finally block, so every early return
                // and exception inside the try still turns it off.
                SetArmProgress(true);
                // The snapshot is taken before the container list and match map are replaced, so
                // undo can restore the previous search.
                CapturePanelUndoSnapshot();
                var panelSearch = NormalizeFilter(ArmSearchTextBox.Text);
                var searchInsideRhinoPanelContainers = ArmPanelContainsCheckBox?.IsChecked == true;

                // Containers are rediscovered on every search; the three buttons are enabled only
                // when at least one closed solid was found.
                _armContainers = FindClosedBrepContainers(doc, null);
                ArmFindButton.IsEnabled = _armContainers.Count > 0;
                ArmSelectButton.IsEnabled = _armContainers.Count > 0;
                ArmSelectPanelButton.IsEnabled = _armContainers.Count > 0;
                // Matches from an earlier search are dropped, so stale container results cannot
                // mix with the new ones.
                _armMatchMap = new Dictionary<Guid, Dictionary<string, List<Guid>>>();

                if (!string.IsNullOrWhiteSpace(panelSearch))
                {
                    if (!TryResolveArmPanels(
                        doc,
                        panelSearch,
                        searchInsideRhinoPanelContainers,
                        out var resolvedPanels,
                        out var message))
                    {
                        // When several panels match and no containment search is requested,
                        // ask the user to pick exactly one panel from all candidates.
                        if (!searchInsideRhinoPanelContainers && resolvedPanels.Count > 1)
                        {
                            var selected = PromptArmPanelSelection(doc, resolvedPanels, panelSearch!);
                            if (selected is null)
                            {
                                ArmStatusTextBlock.Text = "Seleccion de panel cancelada.";
                                return;
                            }

                            // The list is narrowed to the user's choice, so the code below takes
                            // the single-panel path.
                            resolvedPanels = new List<InsContainer> { selected };
                        }
                        else
                        {
                            ArmStatusTextBlock.Text = message;
                            // Only a "no panel matched" message dashes the tables; other failures
                            // leave the previous tables as they were.
                            if (IsArmNoPanelMatchMessage(message))
                            {
                                SetArmTablesDashNoResults();
                            }

                            return;
                        }
                    }

                    // A container id is kept only in single-panel mode with exactly one resolved
                    // panel. For example, containment mode with 3 panels stores null and shows
                    // "Paneles encontrados: 3".
                    _armSelectedContainerId = searchInsideRhinoPanelContainers || resolvedPanels.Count != 1
                        ? null
                        : resolvedPanels[0].Id;
                    ArmStatusTextBlock.Text = searchInsideRhinoPanelContainers
                        ? $"Paneles encontrados: {resolvedPanels.Count}. Buscando armaduras..."
                        : $"Panel unico definido: {resolvedPanels[0].Name}. Buscando armaduras...";

                    // The find runs at Background priority after this handler returns, so the
                    // status text is drawn first and the finally block has already cleared
                    // progress. From the resolution, only _armSelectedContainerId is carried
                    // forward by this method.
                    Dispatcher.BeginInvoke(new Action(() => OnArmFindClick(this, new RoutedEventArgs())), DispatcherPriority.Background);
                    return;
                }

                // With no panel filter, no container restricts the search.
                _armSelectedContainerId = null;

                var filters = ParseArmFilters(ArmFilterTextBox.Text);
                var visibleOnly = ArmVisibleOnlyCheckBox?.IsChecked == true;
                var candidates = FindArmCandidates(doc, filters, visibleOnly);
                // ToDictionary throws if two candidates share an Id; the catch below then shows
                // that as an error instead of a table.
                _armCandidateMap = candidates.ToDictionary(candidate => candidate.Id, candidate => candidate);
                _armSummaryTable = BuildArmSummaryTable(doc, candidates);
                ArmSummaryGrid.ItemsSource = _armSummaryTable.DefaultView;
                // Column widths are recomputed at Background priority so they apply after the grid
                // has laid out the new rows.
                Dispatcher.BeginInvoke(new Action(UpdateArmSummaryColumnWidths), DispatcherPriority.Background);
                Dispatcher.BeginInvoke(new Action(UpdateArmSummaryColumnWidths), DispatcherPriority.Background);
                _armTable = BuildArmDetailTable(doc, candidates);
                ArmGrid.ItemsSource = _armTable.DefaultView;
                ArmStatusTextBlock.Text = $"Armaduras encontradas: {candidates.Count}.";
                UpdateArmExportButtons();
            }
            catch (Exception ex)
            {
                ArmStatusTextBlock.Text = $"Error: {ex.Message}";
            }
            finally
            {
                SetArmProgress(false);
            }
        }

        /// <summary>
        /// Assigns marks to the filtered bars, then tries to refresh the detail grid so it shows
        /// the new marks without changing which bars it lists.
        /// </summary>
        private void OnArmClassifyClick(object? sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                ArmStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            try
            {
                SetArmProgress(true);
                CapturePanelUndoSnapshot();
                var filters = ParseArmFilters(ArmFilterTextBox.Text);
                var result = ClassifyArmatures(doc, filters);
                // When refresh fails (no table, missing columns or no refs), the status reports
                // only the classification counts.
                var refreshed = TryRefreshCurrentArmTableAfterClassification(doc, filters, out var refreshedRows);
                ArmStatusTextBlock.Text = refreshed
                    ? $"Clasificacion completa: {result.Classified} barras, {result.Skipped} omitidas. Tabla refrescada ({refreshedRows} fila(s))."
                    : $"Clasificacion completa: {result.Classified} barras, {result.Skipped} omitidas.";
            }
            catch (Exception ex)
            {
                ArmStatusTextBlock.Text = $"Error: {ex.Message}";
            }
            finally
            {
                SetArmProgress(false);
            }
        }

        /// <summary>
        /// Returns false without touching the grid unless the current detail table has rows, both
        /// "Refs" and "Marca" columns, and at least one bar reference. Otherwise it searches again
        /// with the same filters and visibility flag, and keeps only candidates whose (InstanceId,
        /// PartIndex) appeared in the old table.
        /// </summary>
        private bool TryRefreshCurrentArmTableAfterClassification(
            RhinoDoc doc,
            IReadOnlyList<string> armFilters,
            out int refreshedRows)
        {
            refreshedRows = 0;
            if (_armTable is null || _armTable.Rows.Count == 0)
            {
                return false;
            }

            if (!_armTable.Columns.Contains("Refs") || !_armTable.Columns.Contains("Marca"))
            {
                return false;
            }

            var currentRefs = GetArmSelectionRefsFromTable(_armTable);
            if (currentRefs.Count == 0)
            {
                return false;
            }

            var visibleOnly = ArmVisibleOnlyCheckBox?.IsChecked == true;
            var candidates = FindArmCandidates(doc, armFilters, visibleOnly);
            // The candidate map gets every candidate found, not just the ones kept for the
            // refreshed table.
            _armCandidateMap = candidates.ToDictionary(candidate => candidate.Id, candidate => candidate);
            // A bar that matched before but no longer passes the filters is dropped from the
            // refreshed table.
            var refreshedCandidates = candidates
                .Where(candidate => currentRefs.Contains(new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex)))
                .ToList();

            _armTable = BuildArmDetailTable(doc, refreshedCandidates);
            ArmGrid.ItemsSource = _armTable.DefaultView;
            Dispatcher.BeginInvoke(new Action(UpdateArmSummaryColumnWidths), DispatcherPriority.Background);
            UpdateArmExportButtons();
            // This counts table rows, not bars: each row holds a list of refs, so one row can
            // stand for several bars.
            refreshedRows = _armTable.Rows.Count;
            return true;
        }

        /// <summary>
        /// Gathers every bar reference listed in the table's "Refs" cells. Rows whose cell is not a
        /// List&lt;ArmSelectionRef&gt;, such as DBNull, are skipped. Repeats collapse in the set,
        /// and lookups depend on how ArmSelectionRef compares for equality.
        /// </summary>
        private static HashSet<ArmSelectionRef> GetArmSelectionRefsFromTable(DataTable table)
        {
            var refs = new HashSet<ArmSelectionRef>();
            if (!table.Columns.Contains("Refs"))
            {
                return refs;
            }

            foreach (DataRow row in table.Rows)
            {
                if (row["Refs"] is not List<ArmSelectionRef> rowRefs)
                {
                    continue;
                }

                foreach (var rowRef in rowRefs)
                {
                    refs.Add(rowRef);
                }
            }

            return refs;
        }

                /// <summary>
                /// Shows fixed help text about mark assignment. Nothing here reads the document or
                /// the classification code, so the text has to be kept in step with that code by
                /// hand.
                /// </summary>
                private void OnArmCriteriaInfoClick(object? sender, RoutedEventArgs e)
        {
            Dialogs.ShowMessage(string.Join(
                    Environment.NewLine,
                    "Criterios actuales de asignacion de MARCA (Armadura):",
                    string.Empty,
                    "Regla de inclusion:",
                    "- Solo se consideran curvas cuyo nombre inicia con el prefijo buscado en N.Armadura (por defecto ARM).",
                    "- Solo se consideran curvas que tienen UserText key 'Ø' con un valor valido.",
                    string.Empty,
                    "Formato de marca:",
                    "- MARCA = Diametro + Variante (ej: 1003 para Ø10, variante 03).",
                    string.Empty,
                    "Variante:",
                    "- Se define por firma geometrica canonica (diametro + segmentos),",
                    "  incluyendo equivalencia por orden inverso de segmentos.",
                    "- La variante existente (ARM_Variante) se reutiliza cuando coincide la firma."),
                "Criterios de marca - Armadura",
                ShowMessageButton.OK,
                ShowMessageIcon.Information);
        }

        /// <summary>
        /// Reloads only the detail grid from the current filters and visibility flag. The summary
        /// table and container state are left as they are.
        /// </summary>
        private void OnArmDetailClick(object? sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                ArmStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            try
            {
                SetArmProgress(true);
                CapturePanelUndoSnapshot();
                var filters = ParseArmFilters(ArmFilterTextBox.Text);
                var visibleOnly = ArmVisibleOnlyCheckBox?.IsChecked == true;
                var candidates = FindArmCandidates(doc, filters, visibleOnly);
                _armCandidateMap = candidates.ToDictionary(candidate => candidate.Id, candidate => candidate);
                _armTable = BuildArmDetailTable(doc, candidates);
                ArmGrid.ItemsSource = _armTable.DefaultView;
                ArmStatusTextBlock.Text = $"Detalle cargado: {candidates.Count} barra(s).";
                UpdateArmExportButtons();
            }
            catch (Exception ex)
            {
                ArmStatusTextBlock.Text = $"Error: {ex.Message}";
            }
            finally
            {
                SetArmProgress(false);
            }
        }

        /// <summary>
        /// Adds selected closed solids to the container list, then rebuilds the container table
        /// around the existing match results.
        /// </summary>
        private void OnInsAddSelectionClick(object? sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                InsStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            // The two false arguments leave lights and grips out of the selection; deleted objects
            // are filtered out as well.
            var selected = doc.Objects.GetSelectedObjects(false, false)
                .Where(obj => obj is not null && !obj.IsDeleted)
                .ToList();

            if (selected.Count == 0)
            {
                InsStatusTextBlock.Text = "No hay objetos seleccionados en el modelo.";
                return;
            }

            CapturePanelUndoSnapshot();
            var existingIds = new HashSet<Guid>(_insContainers.Select(c => c.Id));
            var added = 0;

            foreach (var obj in selected)
            {
                // Objects that are not closed solids are ignored without a message; only the total
                // added is reported.
                if (!TryGetSolidBrep(obj.Geometry, out var brep))
                {
                    continue;
                }

                // HashSet.Add returns false for ids already listed or seen earlier in this same
                // selection, so each object is added at most once.
                if (!existingIds.Add(obj.Id))
                {
                    continue;
                }

                var name = string.IsNullOrWhiteSpace(obj.Name) ? "-" : obj.Name;
                _insContainers.Add(new InsContainer(obj.Id, name, brep, obj.RuntimeSerialNumber));
                added++;
            }

            if (added == 0)
            {
                InsStatusTextBlock.Text = "No se anadieron solidos cerrados nuevos.";
                return;
            }

            // The container cache is invalidated after the list changes, so later lookups see the
            // new solids.
            InvalidateInsContainerCache();
            // Counts exist only if a search already produced matches; otherwise the new table
            // shows the containers with no counts.
            var counts = _insMatchMap.Count > 0 ? BuildCountsFromMatches(_insMatchMap) : null;
            var displayed = counts != null ? MapInsCountsForDisplay(counts, ParseInsFilters(InsFilterTextBox.Text)) : null;

            // An existing table keeps its column set. With no table, columns come from the
            // displayed counts, or are empty if nothing has been searched.
            var columns = _insTable == null
                ? (displayed != null ? GetDistinctInsNamesFromCounts(displayed) : new List<string>())
                : GetInsColumns(_insTable);

            // Only containers present in the match map count as already searched; newly added
            // solids are not among them.
            var containerIds = new HashSet<Guid>(_insMatchMap.Keys);
            _insTable = BuildInsTable(doc, _insContainers, columns, displayed ?? counts, containerIds);
            InsGrid.ItemsSource = _insTable.DefaultView;
            _insDisplayNameMap = BuildInsDisplayNameMap(_insMatchMap, ParseInsFilters(InsFilterTextBox.Text));
            InsStatusTextBlock.Text = $"AÃ±adidos {added} solido(s) desde la seleccion.";
            InsFindButton.IsEnabled = _insContainers.Count > 0;
            InsIsolateButton.IsEnabled = _insContainers.Count > 0;
            InsSelectButton.IsEnabled = _insContainers.Count > 0;
            UpdateInsExportButtons();
        }

        /// <summary>
        /// Same flow as the container version, but it uses the armature lists, shows raw counts
        /// without display mapping, and has no cache invalidation.
        /// </summary>
        private void OnArmAddSelectionClick(object? sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                ArmStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            var selected = doc.Objects.GetSelectedObjects(false, false)
                .Where(obj => obj is not null && !obj.IsDeleted)
                .ToList();

            if (selected.Count == 0)
            {
                ArmStatusTextBlock.Text = "No hay objetos seleccionados en el modelo.";
                return;
            }

            CapturePanelUndoSnapshot();
            var existingIds = new HashSet<Guid>(_armContainers.Select(c => c.Id));
            var added = 0;

            foreach (var obj in selected)
            {
                if (!TryGetSolidBrep(obj.Geometry, out var brep))
                {
                    continue;
                }

                if (!existingIds.Add(obj.Id))
                {
                    continue;
                }

                var name = string.IsNullOrWhiteSpace(obj.Name) ? "-" : obj.Name;
                _armContainers.Add(new InsContainer(obj.Id, name, brep, obj.RuntimeSerialNumber));
                added++;
            }

            if (added == 0)
            {
                ArmStatusTextBlock.Text = "No se anadieron solidos cerrados nuevos.";
                return;
            }

            var counts = _armMatchMap.Count > 0 ? BuildCountsFromMatches(_armMatchMap) : null;
            var columns = _armTable == null
                ? (counts != null ? GetDistinctInsNamesFromCounts(counts) : new List<string>())
                : GetInsColumns(_armTable);

            var containerIds = new HashSet<Guid>(_armMatchMap.Keys);
            _armTable = BuildInsTable(doc, _armContainers, columns, counts, containerIds);
            ArmGrid.ItemsSource = _armTable.DefaultView;
            ArmStatusTextBlock.Text = $"AÃ±adidos {added} solido(s) desde la seleccion.";
            ArmFindButton.IsEnabled = _armContainers.Count > 0;
            ArmSelectButton.IsEnabled = _armContainers.Count > 0;
            UpdateArmExportButtons();
        }

        /// <summary>
        /// Adds selected closed solids to the costing list as single-count rows, then renumbers the
        /// rows and pushes them to the APU view.
        /// </summary>
        private void OnCostAddSelectionClick(object? sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                CostStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            var selected = doc.Objects.GetSelectedObjects(false, false)
                .Where(obj => obj is not null && !obj.IsDeleted)
                .ToList();

            if (selected.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay objetos seleccionados en el modelo.";
                return;
            }

            CapturePanelUndoSnapshot();
            var existingIds = new HashSet<Guid>(_costItems.Select(i => i.Id));
            var added = 0;

            foreach (var obj in selected)
            {
                // The solid check only filters the objects; the brep itself is discarded.
                if (!TryGetSolidBrep(obj.Geometry, out _))
                {
                    continue;
                }

                if (!existingIds.Add(obj.Id))
                {
                    continue;
                }

                var name = string.IsNullOrWhiteSpace(obj.Name) ? "-" : obj.Name;
                _costItems.Add(new CostItem
                {
                    Id = obj.Id,
                    Name = name,
                    Count = 1
                });
                // Each new row is the last list element, so ^1 recalculates its takeoff fields
                // right after it is added.
                RecalculateCostTakeoffFields(_costItems[^1]);
                added++;
            }

            if (added == 0)
            {
                CostStatusTextBlock.Text = "No se anadieron solidos cerrados nuevos.";
                return;
            }

            // Any stored summary snapshot is dropped, since the row set has changed.
            ResetCostSummaryState();
            RenumberCostItems();

            // The list raises no change notifications, so the source is reassigned and
            // Items.Refresh forces the grid to redraw.
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            UpdateCostState($"AÃ±adidos {added} solido(s) desde la seleccion.");
            CostCalculateButton.IsEnabled = _costItems.Count > 0;
            UpdateCostExportButtons();
            CostIsolateButton.IsEnabled = _costItems.Count > 0;
            SyncCosteoRowsToApu();
        }

        /// <summary>
        /// Keeps only the selected rows. The summary snapshot survives unless no summary row is
        /// left among them.
        /// </summary>
        private void OnCostIsolateClick(object? sender, RoutedEventArgs e)
        {
            if (_costItems.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay resultados para aislar.";
                return;
            }

            var selectedIds = GetSelectedCostRowIds();
            if (selectedIds.Count == 0)
            {
                CostStatusTextBlock.Text = "Selecciona filas para aislar.";
                return;
            }

            CapturePanelUndoSnapshot();
            // A new list is built instead of removing in place, so _costItems now refers to a
            // different instance, which is bound to the grid again below.
            _costItems = _costItems.Where(item => selectedIds.Contains(item.Id)).ToList();
            RenumberCostItems();
            if (!HasCostSummaryRows())
            {
                ResetCostSummaryState();
            }
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            UpdateCostState($"Aisladas {_costItems.Count} fila(s).", _costItems.Select(item => item.Id).ToList());
            CostCalculateButton.IsEnabled = _costItems.Count > 0;
            CostIsolateButton.IsEnabled = _costItems.Count > 0;
            UpdateCostExportButtons();
            SyncCosteoRowsToApu();
        }

        /// <summary>
        /// Removes the selected rows, or every row if none is selected. For example, with 10 rows
        /// and 3 selected, 7 remain and the status reports 3.
        /// </summary>
        private void OnCostClearClick(object? sender, RoutedEventArgs e)
        {
            if (_costItems.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay filas para limpiar.";
                return;
            }

            var selectedIds = GetSelectedCostRowIds();
            CapturePanelUndoSnapshot();
            int removedCount;
            if (selectedIds.Count > 0)
            {
                var before = _costItems.Count;
                _costItems = _costItems.Where(item => !selectedIds.Contains(item.Id)).ToList();
                // The removed count is taken as before minus after, so rows sharing a selected id
                // are all counted.
                removedCount = before - _costItems.Count;
            }
            else
            {
                removedCount = _costItems.Count;
                _costItems.Clear();
            }

            RenumberCostItems();
            if (!HasCostSummaryRows())
            {
                ResetCostSummaryState();
            }
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            CostCalculateButton.IsEnabled = _costItems.Count > 0;
            CostIsolateButton.IsEnabled = _costItems.Count > 0;
            UpdateCostExportButtons();
            if (selectedIds.Count > 0)
            {
                UpdateCostState($"Limpiadas {removedCount} fila(s).");
            }
            else
            {
                UpdateCostState("Tabla de costeo limpiada.");
            }
            SyncCosteoRowsToApu();
        }

        /// <summary>
        /// Only the stored snapshot is discarded; any summary rows still in the list are left in
        /// place.
        /// </summary>
        private void ResetCostSummaryState()
        {
            _costSummarySnapshot = null;
        }

        private bool HasCostSummaryRows()
        {
            return _costItems.Any(IsCostSummaryRow);
        }

        /// <summary>
        /// A null item counts as a non-summary row instead of throwing.
        /// </summary>
        private static bool IsCostSummaryRow(CostItem item)
        {
            return item?.IsSummaryRow == true;
        }

        /// <summary>
        /// Returns the trimmed name, or an empty string for null or whitespace, so callers can test
        /// emptiness without null checks.
        /// </summary>
        private static string GetCostBaseName(string? name)
        {
            return string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
        }

        /// <summary>
        /// Returns true at once when no summary rows exist. Otherwise it asks for confirmation: No
        /// sets a cancelled status and returns false, while Yes clears the snapshot and returns
        /// true. The summary rows themselves are not removed here.
        /// </summary>
        private bool ConfirmCostSearchWhenSummarized()
        {
            if (!HasCostSummaryRows())
            {
                return true;
            }

            var result = MessageBox.Show(
                "La tabla de costeo contiene filas resumidas. Si haces una nueva b?squeda se perder? este resumen actual. ?Deseas continuar?",
                "Nueva b?squeda",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                CostStatusTextBlock.Text = "B?squeda cancelada.";
                return false;
            }

            ResetCostSummaryState();
            return true;
        }
        /// <summary>
        /// Builds a case-insensitive set of trimmed names from the selected grid rows, skipping
        /// blank ones. For example, "Losa " and "losa" become one entry.
        /// </summary>
        private HashSet<string> GetSelectedCostBaseNames()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in CollectSelectedCostItemsFromGrid())
            {
                var baseName = GetCostBaseName(source.Name);
                if (!string.IsNullOrWhiteSpace(baseName))
                {
                    result.Add(baseName);
                }
            }

            return result;
        }

        #endregion
}
