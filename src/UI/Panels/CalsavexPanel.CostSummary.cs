/*
 * Turns the cost grid's rows into per-name summary rows and back, keeps a snapshot of the
 * pre-summary rows so that they can be restored, and maps a selected summary row back to the Ids
 * of its original rows. Both button handlers follow the same sequence: build the next list,
 * capture undo while `_costItems` still holds the old rows, swap the list in, renumber it, rebind
 * the grid, update the status and totals, and sync the rows to the APU panel. Status updates
 * schedule a debounced save of the explorer state to the active Rhino document. The remaining
 * handlers drive the search box of the insertion table, which has debounced suggestions, keyboard
 * navigation in the popup, and adding the matching solids when a suggestion is accepted.
 */
using System.Data;
using System.Drawing;
using System.Dynamic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.FileIO;
using PdfiumViewer;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SharpGLTF.IO;
using SharpGLTF.Schema2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DrawingColor = System.Drawing.Color;
using DrawingBitmap = System.Drawing.Bitmap;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfButton = System.Windows.Controls.Button;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfMessageBox = System.Windows.MessageBox;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel
    {
        /// <summary>
        /// Merges two or more rows that share a base name into one row flagged as a summary. Id,
        /// dimensions and quantia settings come from the first row, so `rows` must not be empty.
        /// Each row adds at least one unit: counts of 0 and 3 give a Count of 1 + 3 = 4. Every
        /// total clamps negative values to zero before summing, and FeKgUnit and MoldUnitM2 carry
        /// group totals rather than per-unit values.
        /// </summary>
        private static CostItem BuildCostSummaryRow(string baseName, IReadOnlyList<CostItem> rows)
        {
            var first = rows[0];
            var totalUnits = Math.Max(1, rows.Sum(row => Math.Max(1, row.Count)));
            var summary = new CostItem
            {
                Id = first.Id,
                Name = baseName,
                A = first.A,
                B = first.B,
                H = first.H,
                Count = totalUnits,
                GroupCount = rows.Count,
                GroupIndex = 1,
                VolumeM3 = rows.Sum(row => Math.Max(0, row.TotalVolumeM3)),
                QuantiaKgM3 = first.QuantiaKgM3,
                QuantiaArmIds = first.QuantiaArmIds?.ToList() ?? new List<Guid>(),
                QuantiaArmRefs = first.QuantiaArmRefs?.ToList() ?? new List<ArmSelectionRef>(),
                IsSummaryRow = true,
                FeKgUnit = rows.Sum(row => Math.Max(0, row.TotalFeKg)),
                MoldUnitM2 = rows.Sum(row => Math.Max(0, row.TotalMoldM2)),
                TotalVolumeM3 = rows.Sum(row => Math.Max(0, row.TotalVolumeM3)),
                TotalFeKg = rows.Sum(row => Math.Max(0, row.TotalFeKg)),
                TotalMoldM2 = rows.Sum(row => Math.Max(0, row.TotalMoldM2)),
                IsLinkedToTakeoff = rows.Any(row => row.IsLinkedToTakeoff)
            };
            // The takeoff Id is rebuilt from the summary's own name and the first row's
            // dimensions, not copied from any single row.
            summary.TakeoffId = BuildCostTakeoffId(summary.Name, summary.A, summary.B, summary.H);
            return summary;
        }

        /// <summary>
        /// Keeps every current row whose base name is not selected and rebuilds each selected name
        /// from the snapshot rows, never from current rows. Summarizing a name that is already
        /// summarized therefore regroups the original rows instead of nesting summaries. A selected
        /// name that has no snapshot rows adds nothing to the result.
        /// </summary>
        private static List<CostItem> BuildCostSummarizedRows(IReadOnlyList<CostItem> current, IReadOnlyList<CostItem> snapshot, IReadOnlyCollection<string> namesToSummarize)
        {
            var namesSet = new HashSet<string>(namesToSummarize, StringComparer.OrdinalIgnoreCase);
            var otherRows = current.Where(row => !namesSet.Contains(GetCostBaseName(row.Name))).ToList();
            var summaryRows = new List<CostItem>();

            foreach (var name in namesSet.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                var originalRows = snapshot
                    .Where(row => string.Equals(GetCostBaseName(row.Name), name, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (originalRows.Count == 0)
                    continue;

                // A name with only one original row keeps that row unchanged and does not get a
                // summary flag.
                if (originalRows.Count == 1)
                {
                    summaryRows.Add(originalRows[0]);
                    continue;
                }

                summaryRows.Add(BuildCostSummaryRow(name, originalRows));
            }

            // Sorting by base name (ignoring case) and then by Id puts each summary row where its
            // group stood among the rows that were kept.
            return otherRows.Concat(summaryRows)
                .OrderBy(row => GetCostBaseName(row.Name), StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Id)
                .ToList();
        }

        /// <summary>
        /// Walks the base names in the order in which they first appear in the snapshot. Selected
        /// names are replaced by all their snapshot rows. Any other name keeps its current rows,
        /// whether those are summaries or originals. Current groups whose name never occurs in the
        /// snapshot, or occurs only as a blank name there, are added at the end.
        /// </summary>
        private static List<CostItem> BuildCostUnsummarizedRows(IReadOnlyList<CostItem> current, IReadOnlyList<CostItem> snapshot, IReadOnlyCollection<string> namesToExpand)
        {
            var namesSet = new HashSet<string>(namesToExpand, StringComparer.OrdinalIgnoreCase);
            var remainingRows = current.GroupBy(row => GetCostBaseName(row.Name), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            var result = new List<CostItem>();

            foreach (var name in snapshot.Select(row => GetCostBaseName(row.Name)).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                if (namesSet.Contains(name))
                {
                    result.AddRange(snapshot.Where(row => string.Equals(GetCostBaseName(row.Name), name, StringComparison.OrdinalIgnoreCase)));
                    // Removing the name stops the trailing loop from adding the current summary
                    // row next to the restored originals.
                    remainingRows.Remove(name);
                    continue;
                }

                if (remainingRows.TryGetValue(name, out var rows))
                {
                    result.AddRange(rows);
                    remainingRows.Remove(name);
                }
            }

            // Whatever is left holds only names that the snapshot loop never reached.
            foreach (var rows in remainingRows.Values)
            {
                result.AddRange(rows);
            }

            return result;
        }

        /// <summary>
        /// Summarizes the selected base names, or every non-blank base name when nothing is
        /// selected. The snapshot is taken only on the first summarize (`??=`), so later summaries
        /// are still built from the rows as they were before any summarizing. The snapshot is
        /// cleared only through `ResetCostSummaryState` after an unsummarize.
        /// </summary>
        private void OnCostSummarizeClick(object sender, RoutedEventArgs e)
        {
            if (_costItems.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay filas para resumir.";
                return;
            }

            _costSummarySnapshot ??= CloneCostItems(_costItems);

            var selectedNames = GetSelectedCostBaseNames();
            if (selectedNames.Count == 0)
                selectedNames = _costItems.Select(row => GetCostBaseName(row.Name)).Where(name => !string.IsNullOrWhiteSpace(name)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (selectedNames.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay nombres válidos para resumir.";
                return;
            }

            var nextItems = BuildCostSummarizedRows(_costItems, _costSummarySnapshot, selectedNames);
            // Undo is captured after the next list is built but before `_costItems` is replaced,
            // so it still sees the previous rows.
            CapturePanelUndoSnapshot();
            _costItems = nextItems;
            RenumberCostItems();
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            UpdateCostExportButtons();
            // Passing an empty Id list reports Sel:0 and skips reading the grid selection, which
            // still points at rows that were just replaced.
            UpdateCostState($"Resumen aplicado: {selectedNames.Count} nombre(s).", Array.Empty<Guid>());
            SyncCosteoRowsToApu();
        }

        /// <summary>
        /// Restores original rows from the snapshot for the selected names, or for every summary
        /// row's name when nothing is selected. When no summary rows remain afterwards, the summary
        /// state is reset, so the next summarize takes a new snapshot.
        /// </summary>
        private void OnCostUnsummarizeClick(object sender, RoutedEventArgs e)
        {
            if (_costSummarySnapshot == null || _costSummarySnapshot.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay resumen activo para des-resumir.";
                return;
            }

            var selectedNames = GetSelectedCostBaseNames();
            if (selectedNames.Count == 0)
                selectedNames = _costItems.Where(IsCostSummaryRow).Select(row => GetCostBaseName(row.Name)).Where(name => !string.IsNullOrWhiteSpace(name)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (selectedNames.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay filas resumidas seleccionadas.";
                return;
            }

            var nextItems = BuildCostUnsummarizedRows(_costItems, _costSummarySnapshot, selectedNames);
            CapturePanelUndoSnapshot();
            _costItems = nextItems;
            RenumberCostItems();
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            if (!HasCostSummaryRows())
                ResetCostSummaryState();
            UpdateCostExportButtons();
            UpdateCostState($"Des-resumen aplicado: {selectedNames.Count} nombre(s).", Array.Empty<Guid>());
            SyncCosteoRowsToApu();
        }

        /// <summary>
        /// Uses row selection first and falls back to selected cells when the grid is in
        /// cell-selection mode. Several cells on the same row collapse to one item through the
        /// grouping by Id.
        /// </summary>
        private List<CostItem> CollectSelectedCostItemsFromGrid()
        {
            var selectedItems = CostGrid.SelectedItems.OfType<CostItem>().ToList();
            if (selectedItems.Count == 0)
                selectedItems = CostGrid.SelectedCells.Select(cell => cell.Item).OfType<CostItem>().ToList();

            return selectedItems.GroupBy(item => item.Id).Select(group => group.First()).ToList();
        }

        private HashSet<Guid> GetSelectedCostRowIds()
        {
            var selectedItems = CollectSelectedCostItemsFromGrid();
            return ExpandCostSelectionIds(selectedItems).ToHashSet();
        }

        /// <summary>
        /// Replaces each summary row with the Ids of the non-summary rows that share its base name.
        /// It searches the snapshot when one exists and the current rows otherwise. For example, a
        /// summary of two "Viga" rows yields both of their Ids. If no such rows are found, the
        /// summary row's own Id is kept, which is the first grouped row's Id.
        /// </summary>
        private List<Guid> ExpandCostSelectionIds(IEnumerable<CostItem> selectedItems)
        {
            var idsToSelect = new HashSet<Guid>();
            var sourceRows = _costSummarySnapshot ?? _costItems;

            foreach (var selectedItem in selectedItems.Where(item => item != null))
            {
                if (IsCostSummaryRow(selectedItem))
                {
                    var baseName = GetCostBaseName(selectedItem.Name);
                    var groupedRows = sourceRows
                        .Where(row => !IsCostSummaryRow(row) && string.Equals(GetCostBaseName(row.Name), baseName, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (groupedRows.Count > 0)
                    {
                        foreach (var row in groupedRows)
                            idsToSelect.Add(row.Id);
                        continue;
                    }
                }

                idsToSelect.Add(selectedItem.Id);
            }

            return idsToSelect.ToList();
        }

        /// <summary>
        /// Counts the cost rows whose Rhino object still exists, is not deleted and is selected. A
        /// summary row is looked up by the Id it shares with its first original row.
        /// </summary>
        private int GetCostModelSelectedCount()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return 0;

            var count = 0;
            foreach (var row in _costItems)
            {
                var obj = doc.Objects.FindId(row.Id);
                if (obj == null || obj.IsDeleted)
                    continue;

                // `IsSelected` returns an int, and any non-zero value counts as selected.
                if (obj.IsSelected(false) != 0)
                    count++;
            }
            return count;
        }

        private void RenumberCostItems()
        {
            // Item numbers are 1-based and follow the current list order, so this must run after
            // any change to that order.
            for (var index = 0; index < _costItems.Count; index++)
            {
                _costItems[index].ItemNumber = index + 1;
            }
        }

        /// <summary>
        /// When no Ids are passed, the selection is read from the grid and summary rows are
        /// expanded, so Sel counts the underlying rows. For example, one selected summary of three
        /// rows shows Sel:3.
        /// </summary>
        private void UpdateCostState(string? action = null, IReadOnlyCollection<Guid>? selectedIds = null)
        {
            var sel = selectedIds == null ? GetSelectedCostRowIds() : new HashSet<Guid>(selectedIds);
            CostStatusTextBlock.Text = $"F:{_costItems.Count} | Sel:{sel.Count}";
            UpdateCostSummaryUi();
            RequestExplorerStatePersist();
        }

        private void SyncCosteoRowsToApu()
        {
            ApuPanelControl?.SyncCosteoRows(GetVisibleCosteoRowsForApuSync(), updateStatus: false);
        }

        /// <summary>
        /// Recomputes the footer totals from the visible rows with negative values clamped to zero.
        /// Because summary rows carry their group's totals, volume, steel and mold stay the same
        /// after summarizing.
        /// </summary>
        private void UpdateCostSummaryUi()
        {
            var visibleRows = GetVisibleCostRows();
            var totalVolume = visibleRows.Sum(row => Math.Max(0d, row.TotalVolumeM3));
            var totalFeKg = visibleRows.Sum(row => Math.Max(0d, row.TotalFeKg));
            var totalMoldM2 = visibleRows.Sum(row => Math.Max(0d, row.TotalMoldM2));
            var totalCount = visibleRows.Sum(row => Math.Max(0, row.Count));

            if (CostTotalVolumeTextBlock != null)
                CostTotalVolumeTextBlock.Text = totalVolume.ToString("N2", CultureInfo.GetCultureInfo("es-ES")) + " m3";
            if (CostTotalFeTextBlock != null)
                CostTotalFeTextBlock.Text = totalFeKg.ToString("N2", CultureInfo.GetCultureInfo("es-ES")) + " kg";
            if (CostTotalMoldTextBlock != null)
                CostTotalMoldTextBlock.Text = totalMoldM2.ToString("N2", CultureInfo.GetCultureInfo("es-ES")) + " m2";
            if (CostGeometriesTextBlock != null)
                CostGeometriesTextBlock.Text = visibleRows.Count.ToString("N0", CultureInfo.GetCultureInfo("es-ES"));
            if (CostUnitsTextBlock != null)
                CostUnitsTextBlock.Text = totalCount.ToString("N0", CultureInfo.GetCultureInfo("es-ES"));
        }

        /// <summary>
        /// Works like the cost status: explicit Ids are counted as given, otherwise the Ids under
        /// the selected cells are counted once each.
        /// </summary>
        private void UpdateInsState(string? action = null, IReadOnlyCollection<Guid>? selectedIds = null)
        {
            var selectedFromCells = selectedIds != null
                ? selectedIds.Count
                : GetSelectedIdsFromInsCells().Distinct().Count();
            var total = _insTable?.Rows.Count ?? 0;
            InsStatusTextBlock.Text = $"F:{total} | Sel:{selectedFromCells}";
            UpdateInsExportButtons();
            RequestExplorerStatePersist();
        }

        /// <summary>
        /// Same pattern as the insertion status, applied to the reinforcement table.
        /// </summary>
        private void UpdateArmState(string? action = null, IReadOnlyCollection<Guid>? selectedIds = null)
        {
            var selectedFromCells = selectedIds != null
                ? selectedIds.Count
                : GetSelectedIdsFromArmCells().Distinct().Count();
            var total = _armTable?.Rows.Count ?? 0;
            ArmStatusTextBlock.Text = $"F:{total} | Sel:{selectedFromCells}";
            UpdateArmExportButtons();
            RequestExplorerStatePersist();
        }

        /// <summary>
        /// Debounces saving: each call restarts the timer, so a burst of changes leads to a single
        /// save after the timer's interval. While explorer state is loading, nothing is scheduled,
        /// so loading does not write itself back.
        /// </summary>
        private void RequestExplorerStatePersist()
        {
            if (_isLoadingExplorerState)
                return;

            _explorerStatePersistPending = true;
            _explorerStatePersistTimer.Stop();
            _explorerStatePersistTimer.Start();
        }

        /// <summary>
        /// Saves at once only when a debounced save is still waiting, and does nothing otherwise.
        /// </summary>
        private void PersistExplorerStateIfPending()
        {
            if (!_explorerStatePersistPending)
                return;
            PersistExplorerStateNow();
        }

        private void PersistExplorerStateNow()
        {
            // Stopping the timer and clearing the flag first keeps a pending tick from saving a
            // second time. The flag is cleared even when loading or the missing document stops
            // this save.
            _explorerStatePersistTimer.Stop();
            _explorerStatePersistPending = false;

            if (_isLoadingExplorerState)
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            SaveExplorerStateToDocument(doc);
        }

        /// <summary>
        /// Enter runs the search, and marking the key handled stops it from reaching other
        /// handlers.
        /// </summary>
        private void OnInsSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
                return;

            OnInsSearchClick(sender, e);
            e.Handled = true;
        }

        private void OnInsSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set from code while the flag is raised, as in `AcceptInsSuggestion`, does not
            // trigger a suggestion refresh.
            if (_insSuggestionsSuppressTextChanged)
                return;

            // Restarting the timer debounces typing, so suggestions are fetched only after a
            // pause.
            _insSearchSuggestionTimer.Stop();
            _insSearchSuggestionTimer.Start();
        }

        /// <summary>
        /// Handles the keys only while the popup is open and has items. Down and Up clamp to the
        /// list bounds. From no selection (-1), Down goes to 0, and Up from 0 stays at 0.
        /// </summary>
        private void OnInsSearchPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!InsSearchSuggestionsPopup.IsOpen || InsSearchSuggestionsList.Items.Count == 0)
                return;

            if (e.Key == System.Windows.Input.Key.Down)
            {
                InsSearchSuggestionsList.SelectedIndex = Math.Min(InsSearchSuggestionsList.SelectedIndex + 1, InsSearchSuggestionsList.Items.Count - 1);
                InsSearchSuggestionsList.ScrollIntoView(InsSearchSuggestionsList.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Up)
            {
                InsSearchSuggestionsList.SelectedIndex = Math.Max(InsSearchSuggestionsList.SelectedIndex - 1, 0);
                InsSearchSuggestionsList.ScrollIntoView(InsSearchSuggestionsList.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Enter)
            {
                AcceptInsSuggestion();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                InsSearchSuggestionsPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        private void OnInsSearchSuggestionClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AcceptInsSuggestion();
        }

        private void OnInsSearchSuggestionKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                AcceptInsSuggestion();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                InsSearchSuggestionsPopup.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Puts the chosen name in the search box without starting a new suggestion refresh and
        /// moves the caret to the end. Undo is captured before any solids are added. A result of
        /// zero leaves the table untouched. Otherwise the container cache is invalidated before the
        /// table is refreshed, so the refresh picks up the new solids.
        /// </summary>
        private void AcceptInsSuggestion()
        {
            if (InsSearchSuggestionsList.SelectedItem is not string selectedName)
                return;

            _insSuggestionsSuppressTextChanged = true;
            InsSearchTextBox.Text = selectedName;
            InsSearchTextBox.CaretIndex = InsSearchTextBox.Text.Length;
            _insSuggestionsSuppressTextChanged = false;
            InsSearchSuggestionsPopup.IsOpen = false;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                InsStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            CapturePanelUndoSnapshot();
            var createdCount = AddInsContainersByExactName(doc, selectedName);
            if (createdCount == 0)
            {
                InsStatusTextBlock.Text = $"\"{selectedName}\" ya está en la tabla o no hay sólidos cerrados coincidentes.";
                return;
            }

            InvalidateInsContainerCache();
            RefreshInsTableFromCurrentData(doc);
            InsStatusTextBlock.Text = $"Añadidos {createdCount} sólido(s): {selectedName}.";
        }

        private void RefreshInsSearchSuggestions()
        {
            // Stopping the timer lets a direct call replace a pending debounced refresh instead of
            // running after it.
            _insSearchSuggestionTimer.Stop();

            // The controls may not exist yet while the panel is still initializing.
            if (InsSearchTextBox is null || InsSearchSuggestionsList is null || InsSearchSuggestionsPopup is null)
                return;

            var prefix = InsSearchTextBox.Text?.Trim();
            // A blank prefix, a missing document or an empty result each close the popup and clear
            // its list, so no stale entries stay visible.
            if (string.IsNullOrEmpty(prefix))
            {
                InsSearchSuggestionsPopup.IsOpen = false;
                InsSearchSuggestionsList.ItemsSource = null;
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                InsSearchSuggestionsPopup.IsOpen = false;
                InsSearchSuggestionsList.ItemsSource = null;
                return;
            }

            var suggestions = GetInsContainerSuggestions(doc, prefix);
            if (suggestions.Count == 0)
            {
                InsSearchSuggestionsPopup.IsOpen = false;
                InsSearchSuggestionsList.ItemsSource = null;
                return;
            }

            InsSearchSuggestionsList.ItemsSource = suggestions;
            // The first entry is preselected so that Enter accepts it right away.
            InsSearchSuggestionsList.SelectedIndex = 0;
            InsSearchSuggestionsPopup.IsOpen = true;
        }
    }
}
