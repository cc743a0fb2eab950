/*
 * Collapses rows in the results grid that share a base name into one summary row and expands them
 * back again, and selects the objects behind grid rows in the active Rhino document. A base name
 * is the row name with a trailing "*" or a suffix matched by ObjSummaryCountSuffixRegex removed,
 * and rows are grouped on it case-insensitively. The first summarize call copies the current
 * results into _objSummarySnapshot, and later summarize, unsummarize and select calls read the
 * original rows from that copy. Each grid change captures an undo snapshot, renumbers the rows,
 * rebinds the grid and refreshes the export buttons and status text. Once no summary rows remain,
 * or the user confirms a new search, the snapshot is dropped.
 */
using Microsoft.VisualBasic;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Drawing2D;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPrintDialog = System.Windows.Controls.PrintDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DrawingBitmap = System.Drawing.Bitmap;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel
    {
        /// <summary>
        /// Turns selected grid rows into Rhino object ids. A summary row becomes the ids of every
        /// non-summary row with the same base name. The HashSet keeps each id once when a summary
        /// row and its members are both selected.
        /// </summary>
        private List<Guid> ExpandObjSelectionIds(IEnumerable<ObjectInfoDto> selectedDtos)
        {
            var expandedIds = new HashSet<Guid>();
            // The snapshot comes first because the current results no longer hold the rows that a
            // summary has collapsed.
            var lookupRows = _objSummarySnapshot ?? _lastResults;

            foreach (var dto in selectedDtos)
            {
                if (dto == null)
                    continue;

                if (IsObjSummaryRow(dto))
                {
                    string baseName = GetObjBaseName(dto.Name);
                    if (!string.IsNullOrWhiteSpace(baseName))
                    {
                        // Summary rows are left out so that only real object rows add ids.
                        var source = lookupRows.Where(row => !IsObjSummaryRow(row)
                            && string.Equals(GetObjBaseName(row.Name), baseName, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (source.Count > 0)
                        {
                            foreach (var row in source)
                                expandedIds.Add(row.Id);
                            continue;
                        }
                    }
                }

                // Plain rows land here, and so do summary rows with a blank base name or no
                // matching source rows, which use their own Id (the first source row's Id, copied
                // by BuildObjSummaryRow).
                expandedIds.Add(dto.Id);
            }

            return expandedIds.ToList();
        }

        /// <summary>
        /// Passing selectedIds sets the selection count from that set instead of reading the grid;
        /// the handlers pass the ids they have just selected, or an empty array after rebinding.
        /// </summary>
        private void UpdateObjState(string action = null, IReadOnlyCollection<Guid> selectedIds = null)
        {
            var selected = selectedIds == null
                ? GetSelectedObjectIds()
                : new HashSet<Guid>(selectedIds);
            StatusTextBlock.Text = $"F:{_lastResults.Count} | Sel:{selected.Count}";
            RequestExplorerStatePersist();
        }

        private void ResetObjSummaryState()
        {
            _objSummarySnapshot = null;
        }

        private bool HasObjSummaryRows()
        {
            return _lastResults.Any(IsObjSummaryRow);
        }

        /// <summary>
        /// A row counts as a summary if its flag is set, or if its name without trailing spaces
        /// ends in "*" or matches the count-suffix regex. A blank name never counts.
        /// </summary>
        private static bool IsObjSummaryRow(ObjectInfoDto dto)
        {
            if (dto == null)
                return false;

            if (dto.IsSummaryRow)
                return true;

            if (string.IsNullOrWhiteSpace(dto.Name))
                return false;

            string name = dto.Name.TrimEnd();
            return name.EndsWith("*", StringComparison.Ordinal)
                || ObjSummaryCountSuffixRegex.IsMatch(name);
        }

        /// <summary>
        /// A regex match wins over "*" and cuts the name at the start of the match. The trailing
        /// trim then removes any spaces left before the marker, so "Viga *" becomes "Viga".
        /// </summary>
        private static string GetObjBaseName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            string trimmed = name.Trim();
            var match = ObjSummaryCountSuffixRegex.Match(trimmed);
            if (match.Success)
                trimmed = trimmed.Substring(0, match.Index);
            else if (trimmed.EndsWith("*", StringComparison.Ordinal))
                trimmed = trimmed.Substring(0, trimmed.Length - "*".Length);

            return trimmed.TrimEnd();
        }

        /// <summary>
        /// Guard for a new search. It returns true without asking when no summary rows exist. On
        /// Yes it drops the snapshot so the next summary copies the fresh results. On No it leaves
        /// the state as it was.
        /// </summary>
        private bool ConfirmObjSearchWhenSummarized()
        {
            if (!HasObjSummaryRows())
                return true;

            var decision = MessageBox.Show(
                "La tabla contiene filas resumidas. Si haces una nueva búsqueda se perderá este resumen actual. ¿Deseas continuar?",
                "Nueva búsqueda",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (decision != MessageBoxResult.Yes)
            {
                StatusTextBlock.Text = "Búsqueda cancelada.";
                return false;
            }

            ResetObjSummaryState();
            return true;
        }

        /// <summary>
        /// Reads both whole-row and single-cell selections, because the grid can report either. The
        /// case-insensitive set merges duplicates such as "viga" and "Viga*".
        /// </summary>
        private HashSet<string> GetSelectedObjBaseNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var selectedDto in ResultsGrid.SelectedItems.OfType<ObjectInfoDto>())
            {
                string selectedBaseName = GetObjBaseName(selectedDto.Name);
                if (!string.IsNullOrWhiteSpace(selectedBaseName))
                    names.Add(selectedBaseName);
            }

            foreach (DataGridCellInfo cellInfo in ResultsGrid.SelectedCells)
            {
                if (cellInfo.Item is ObjectInfoDto dto)
                {
                    string baseName = GetObjBaseName(dto.Name);
                    if (!string.IsNullOrWhiteSpace(baseName))
                        names.Add(baseName);
                }
            }

            return names;
        }

        /// <summary>
        /// The Id, layer, type, user text and every dimension, volume and weight are copied from
        /// the first row only and are not summed. Quantity and NameTotal hold the row count, so
        /// three "Viga" rows become one row with Quantity 3, NameTotal 3 and NameIndex 1.
        /// </summary>
        private static ObjectInfoDto BuildObjSummaryRow(string baseName, IReadOnlyList<ObjectInfoDto> rows)
        {
            var source = rows[0];
            int count = Math.Max(1, rows.Count);
            return new ObjectInfoDto
            {
                Id = source.Id,
                Name = baseName,
                LayerPath = source.LayerPath,
                ObjectType = source.ObjectType,
                UserText = source.UserText,
                UserTextSummary = source.UserTextSummary,
                NameIndex = 1,
                NameTotal = count,
                Quantity = count,
                IsSummaryRow = true,
                ItemNumber = 0,
                ACm = source.ACm,
                BCm = source.BCm,
                HCm = source.HCm,
                VolumeM3 = source.VolumeM3,
                WeightKg = source.WeightKg
            };
        }

        /// <summary>
        /// Keeps the current rows whose base name is not being summarized. For each selected name
        /// it then takes the rows from the snapshot, not the current list, so summarizing a name
        /// that is already summarized rebuilds it from the original rows instead of nesting
        /// summaries. A name with only one row stays as that plain row.
        /// </summary>
        private static List<ObjectInfoDto> BuildObjSummarizedRows(
            IReadOnlyList<ObjectInfoDto> current,
            IReadOnlyList<ObjectInfoDto> snapshot,
            IReadOnlyCollection<string> namesToSummarize)
        {
            var selectedNames = new HashSet<string>(namesToSummarize, StringComparer.OrdinalIgnoreCase);
            var rows = new List<ObjectInfoDto>();

            foreach (var row in current)
            {
                string rowBase = GetObjBaseName(row.Name);
                if (!selectedNames.Contains(rowBase))
                {
                    rows.Add(row);
                }
            }

            foreach (string name in selectedNames.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                var rowsByName = snapshot
                    .Where(row => string.Equals(GetObjBaseName(row.Name), name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (rowsByName.Count == 0)
                    continue;

                if (rowsByName.Count == 1)
                    rows.Add(rowsByName[0]);
                else
                    rows.Add(BuildObjSummaryRow(name, rowsByName));
            }

            // The result is sorted by base name, then layer, then Id, so summary rows sit in
            // alphabetical place among the plain rows.
            return rows.OrderBy(row => GetObjBaseName(row.Name), StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.LayerPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Id)
                .ToList();
        }

        /// <summary>
        /// For each name to expand, it replaces that name's current rows with all of its snapshot
        /// rows; every other name keeps its current rows. Names follow the order of their first
        /// appearance in the snapshot, and this result is not re-sorted.
        /// </summary>
        private static List<ObjectInfoDto> BuildObjUnsummarizedRows(
            IReadOnlyList<ObjectInfoDto> current,
            IReadOnlyList<ObjectInfoDto> snapshot,
            IReadOnlyCollection<string> namesToExpand)
        {
            var expandSet = new HashSet<string>(namesToExpand, StringComparer.OrdinalIgnoreCase);
            // Groups the current rows by base name so each name's rows can be moved as a block.
            var summaryByName = current
                .GroupBy(row => GetObjBaseName(row.Name), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
            var restored = new List<ObjectInfoDto>();

            var allNames = snapshot.Select(row => GetObjBaseName(row.Name))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (string name in allNames)
            {
                if (expandSet.Contains(name))
                {
                    restored.AddRange(snapshot.Where(row =>
                        string.Equals(GetObjBaseName(row.Name), name, StringComparison.OrdinalIgnoreCase)));
                    // Removing the name stops the final loop from adding its collapsed summary row
                    // again.
                    summaryByName.Remove(name);
                    continue;
                }

                if (summaryByName.TryGetValue(name, out var summaryRows))
                {
                    restored.AddRange(summaryRows);
                    summaryByName.Remove(name);
                }
            }

            // Current rows whose base name does not appear in the snapshot would otherwise be
            // lost, so they are appended at the end.
            foreach (var rows in summaryByName.Values)
                restored.AddRange(rows);

            return restored;
        }

        private void OnObjSummarizeClick(object sender, RoutedEventArgs e)
        {
            if (_lastResults.Count == 0)
            {
                StatusTextBlock.Text = "No hay filas para resumir.";
                return;
            }

            // The snapshot is taken only once per summary session, so it keeps the rows as they
            // were before any summary was applied.
            if (_objSummarySnapshot == null)
                _objSummarySnapshot = _lastResults.ToList();

            var names = GetSelectedObjBaseNames();
            // With nothing selected, every base name in the current results is summarized.
            if (names.Count == 0)
            {
                names = _lastResults.Select(row => GetObjBaseName(row.Name))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            if (names.Count == 0)
            {
                StatusTextBlock.Text = "No hay nombres válidos para resumir.";
                return;
            }

            var summarized = BuildObjSummarizedRows(_lastResults, _objSummarySnapshot, names);
            // Called before _lastResults is replaced, so the undo state holds the list from before
            // the summary.
            CapturePanelUndoSnapshot();
            _lastResults = RenumberObjectResults(summarized);
            ResultsGrid.ItemsSource = _lastResults;
            ResultsGrid.Items.Refresh();
            UpdateObjExportButtons();
            // The empty array sets the selection count to 0, because the grid has just been
            // rebound.
            UpdateObjState($"Resumen aplicado: {names.Count} nombre(s).", Array.Empty<Guid>());
        }

        private void OnObjUnsummarizeClick(object sender, RoutedEventArgs e)
        {
            if (_objSummarySnapshot == null || _objSummarySnapshot.Count == 0)
            {
                StatusTextBlock.Text = "No hay resumen activo para des-resumir.";
                return;
            }

            var names = GetSelectedObjBaseNames();
            if (names.Count == 0)
            {
                // With nothing selected, only the names of the summary rows are expanded.
                names = _lastResults.Where(IsObjSummaryRow)
                    .Select(row => GetObjBaseName(row.Name))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            if (names.Count == 0)
            {
                StatusTextBlock.Text = "No hay filas resumidas seleccionadas.";
                return;
            }

            var rebuilt = BuildObjUnsummarizedRows(_lastResults, _objSummarySnapshot, names);
            CapturePanelUndoSnapshot();
            _lastResults = RenumberObjectResults(rebuilt);
            ResultsGrid.ItemsSource = _lastResults;
            ResultsGrid.Items.Refresh();

            // With no summary rows left, the snapshot is dropped so the next summary copies the
            // results fresh.
            if (!HasObjSummaryRows())
                ResetObjSummaryState();

            UpdateObjExportButtons();
            UpdateObjState($"Des-resumen aplicado: {names.Count} nombre(s).", Array.Empty<Guid>());
        }

        /// <summary>
        /// Splits on ";" and passes each part through NormalizeFilter, turning null into empty. It
        /// drops blank results and removes case-insensitive duplicates while keeping first-seen
        /// order.
        /// </summary>
        private static IReadOnlyList<string> ParseNameFilters(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<string>();

            return value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => NormalizeFilter(part) ?? string.Empty)
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Sorts by name, layer and Id, counts rows per full name (not base name) and gives each
        /// row a running 1-based index over that total. Two "Viga" rows and one "Losa" give Losa
        /// 1/1, Viga 1/2, Viga 2/2.
        /// </summary>
        private static IReadOnlyList<ObjectInfoDto> RebuildNameRatios(IReadOnlyCollection<ObjectInfoDto> items)
        {
            if (items.Count == 0)
                return Array.Empty<ObjectInfoDto>();
            var ordered = items
                .OrderBy(dto => dto.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(dto => dto.LayerPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(dto => dto.Id)
                .ToList();
            var totals = ordered
                .GroupBy(dto => dto.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
            var running = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var rebuilt = new List<ObjectInfoDto>(ordered.Count);
            foreach (var dto in ordered)
            {
                string name = dto.Name ?? string.Empty;
                running.TryGetValue(name, out int current);
                current += 1;
                running[name] = current;
                rebuilt.Add(WithNameRatio(dto, current, totals[name]));
            }
            return rebuilt;
        }

        /// <summary>
        /// The checks run in order: no results, no selected rows, no resolved ids, no active
        /// document. Each failure writes its own status message and stops.
        /// </summary>
        private void OnSelectClick(object sender, RoutedEventArgs e)
        {
            if (_lastResults.Count == 0)
            {
                StatusTextBlock.Text = "No hay resultados seleccionables.";
                return;
            }

            var selectedDtos = CollectSelectedObjectDtosFromGrid();
            if (selectedDtos.Count == 0)
            {
                StatusTextBlock.Text = "Selecciona filas en la tabla para resaltar en Rhino.";
                return;
            }

            var ids = ExpandObjSelectionIds(selectedDtos);
            if (ids.Count == 0)
            {
                StatusTextBlock.Text = "No se encontraron objetos asociados a la selección.";
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                StatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            // Clears the current Rhino selection first, so afterwards only the objects behind the
            // chosen rows are selected.
            doc.Objects.UnselectAll();
            foreach (var id in ids)
            {
                // Ids that no longer exist in the document are skipped, but the status count still
                // includes them.
                var obj = doc.Objects.FindId(id);
                if (obj != null)
                    obj.Select(true);
            }

            doc.Views.Redraw();
            UpdateObjState($"Seleccionados {ids.Count} objeto(s) en Rhino.", ids);
        }
    }
}
