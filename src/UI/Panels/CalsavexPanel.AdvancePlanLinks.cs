/*
 * Stores, reads and versions the list of plan files linked to each Rhino object, and copies WPF
 * DataGrid contents to the clipboard as tab-separated text. Each object's links are saved as the
 * same JSON in two places: a user string on the object and a document string keyed by the object
 * id. Readers accept a newer item format (path, version, date, comments) and an older plain list
 * of paths. Version bumps, backups, audit entries and a tracking export are chained by path. On
 * the grid side, copy buttons and Ctrl+C lead to one routine that copies either the whole grid or
 * only the selected cells, and Escape clears the selection.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Microsoft.Win32;
using PdfiumViewer;
using QRCoder;
using NorviLin.Core.Services;
using NorviLin.UI.Windows;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Data.Common;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Counts distinct linked paths for an object, 0 for a null document or empty id. The
        /// object's own links are used first; otherwise the document-level copy is parsed directly,
        /// so a count can still come back when the object is not found in the document.
        /// </summary>
        internal static int GetAdvancePlanCount(RhinoDoc? doc, Guid objectId)
        {
            if (doc is null || objectId == Guid.Empty)
                return 0;

            var obj = doc.Objects.FindId(objectId);
            if (obj is not null)
            {
                var links = LoadAdvancePlanLinks(obj);
                if (links.Count > 0)
                    return links.Count;
            }

            // Reached when the object is missing or has no links; the document string is read
            // under the same per-object key that SaveAdvancePlanLinks writes.
            var raw = doc.Strings.GetValue(GetAdvancePlansDocKey(objectId));
            if (string.IsNullOrWhiteSpace(raw))
                return 0;

            try
            {
                // The item format is tried first. A JSON array of strings cannot bind to item
                // objects and throws, which is caught so the plain-path format is tried next.
                var legacyRows = JsonSerializer.Deserialize<List<AdvancePlanPersistItem>>(raw);
                if (legacyRows is not null)
                {
                    // Only distinct trimmed, non-blank paths are counted, ignoring case; for
                    // example "C:\a.pdf", "c:\A.PDF " and " " count as 1.
                    return legacyRows
                        .Select(x => x.Path?.Trim() ?? string.Empty)
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count();
                }
            }
            catch
            {
            }

            try
            {
                var legacyPaths = JsonSerializer.Deserialize<List<string>>(raw);
                if (legacyPaths is not null)
                {
                    return legacyPaths
                        .Select(path => path?.Trim() ?? string.Empty)
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count();
                }
            }
            catch
            {
            }

            // Both formats failed to parse, or the JSON was the literal null.
            return 0;
        }

        /// <summary>
        /// Returns new normalized item instances each call. The object's user string is preferred,
        /// and the document copy is read only when the user string is blank. Callers may change the
        /// returned items and hand them back to SaveAdvancePlanLinks.
        /// </summary>
        private static List<AdvancePlanPersistItem> LoadAdvancePlanLinks(RhinoObject obj)
        {
            var raw = obj.Attributes.GetUserString(AdvancePlansKey);
            if (string.IsNullOrWhiteSpace(raw))
            {
                var objectDoc = obj.Document;
                if (objectDoc is not null)
                    raw = objectDoc.Strings.GetValue(GetAdvancePlansDocKey(obj.Id));
            }
            if (string.IsNullOrWhiteSpace(raw))
                return new List<AdvancePlanPersistItem>();

            // Nuevo formato: items con versión.
            try
            {
                // Item format: paths are trimmed, a version below 1 becomes 1, null comments
                // become empty, blank paths are dropped, and duplicates that differ only in case
                // keep the last entry. For example [{a.pdf, v0}, {A.PDF, v3}] yields one item,
                // A.PDF at version 3.
                var rows = JsonSerializer.Deserialize<List<AdvancePlanPersistItem>>(raw);
                if (rows is not null)
                {
                    return rows
                        .Select(item => new AdvancePlanPersistItem
                        {
                            Path = item.Path?.Trim() ?? string.Empty,
                            Version = Math.Max(1, item.Version),
                            AddedOn = item.AddedOn,
                            Comments = item.Comments ?? string.Empty
                        })
                        .Where(item => !string.IsNullOrWhiteSpace(item.Path))
                        .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.Last())
                        .ToList();
                }
            }
            catch
            {
            }

            // Compatibilidad: formato anterior con List<string>.
            try
            {
                // Older format: each distinct path, first spelling kept, becomes version 1 with no
                // date and empty comments.
                var paths = JsonSerializer.Deserialize<List<string>>(raw);
                if (paths is not null)
                {
                    return paths
                        .Select(path => path?.Trim() ?? string.Empty)
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(path => new AdvancePlanPersistItem
                        {
                            Path = path,
                            Version = 1,
                            AddedOn = null,
                            Comments = string.Empty
                        })
                        .ToList();
                }
            }
            catch
            {
            }

            // Nothing readable in either format gives an empty list, never null.
            return new List<AdvancePlanPersistItem>();
        }

        /// <summary>
        /// Normalizes the same way the loader does, so a stored list reads back unchanged. The JSON
        /// goes to both the object and the document string, and both GetAdvancePlanCount and the
        /// loader fallback depend on that second copy. A null list is treated as empty.
        /// </summary>
        private static void SaveAdvancePlanLinks(RhinoDoc doc, RhinoObject obj, IReadOnlyList<AdvancePlanPersistItem> links)
        {
            var normalized = (links ?? Array.Empty<AdvancePlanPersistItem>())
                .Select(link => new AdvancePlanPersistItem
                {
                    Path = link.Path?.Trim() ?? string.Empty,
                    Version = Math.Max(1, link.Version),
                    AddedOn = link.AddedOn,
                    Comments = link.Comments ?? string.Empty
                })
                .Where(link => !string.IsNullOrWhiteSpace(link.Path))
                .GroupBy(link => link.Path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .ToList();

            // An empty result deletes both copies instead of storing an empty array, so later
            // loads and counts fall straight to their empty returns.
            if (normalized.Count == 0)
            {
                obj.Attributes.DeleteUserString(AdvancePlansKey);
                // ModifyAttributes commits the edited attributes to the document object.
                doc.Objects.ModifyAttributes(obj, obj.Attributes, false);
                doc.Strings.Delete(GetAdvancePlansDocKey(obj.Id));
                return;
            }

            var raw = JsonSerializer.Serialize(normalized);
            obj.Attributes.SetUserString(AdvancePlansKey, raw);
            doc.Objects.ModifyAttributes(obj, obj.Attributes, false);
            doc.Strings.SetString(GetAdvancePlansDocKey(obj.Id), raw);
        }

        /// <summary>
        /// The key is AdvancePlansKey, a dot, then the Guid in its default hyphenated form.
        /// </summary>
        private static string GetAdvancePlansDocKey(Guid objectId) => $"{AdvancePlansKey}.{objectId}";

        /// <summary>
        /// Builds a map from full path, compared case-insensitively, to the last write time in UTC
        /// of every existing file linked from any live object. When several links resolve to one
        /// path, the latest time is kept.
        /// </summary>
        internal static Dictionary<string, DateTime> CaptureAdvancePlanWriteTimes(RhinoDoc? doc)
        {
            var snapshot = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            if (doc is null)
                return snapshot;

            foreach (var obj in doc.Objects)
            {
                if (obj is null || obj.IsDeleted)
                    continue;

                foreach (var link in LoadAdvancePlanLinks(obj))
                {
                    var path = NormalizePlanPath(link.Path);
                    // Missing files are skipped, so a path absent from the map may be either
                    // unlinked or not on disk.
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        continue;

                    var ts = File.GetLastWriteTimeUtc(path);
                    if (!snapshot.TryGetValue(path, out var existing) || ts > existing)
                        snapshot[path] = ts;
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Bumps every link, on any live object, whose normalized path equals the normalized
        /// target, and returns how many links changed. A stored version of 0 is read as 1 and
        /// becomes 2, and version 3 becomes 4. lastBackupPath holds the last non-blank backup path
        /// produced, or stays empty.
        /// </summary>
        internal static int IncrementAdvancePlanVersionByPath(RhinoDoc? doc, string? filePath, out string lastBackupPath)
        {
            lastBackupPath = string.Empty;
            if (doc is null)
                return 0;

            var normalizedTarget = NormalizePlanPath(filePath);
            if (string.IsNullOrWhiteSpace(normalizedTarget))
                return 0;

            var updated = 0;
            foreach (var obj in doc.Objects)
            {
                if (obj is null || obj.IsDeleted)
                    continue;

                var links = LoadAdvancePlanLinks(obj);
                var changed = false;
                foreach (var link in links)
                {
                    var linkPath = NormalizePlanPath(link.Path);
                    if (!string.Equals(linkPath, normalizedTarget, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // prevVersion uses the same clamp as the new value, so the audit entry records
                    // the version as the loader would show it.
                    var prevVersion = Math.Max(1, link.Version);
                    link.Version = Math.Max(1, link.Version) + 1;
                    link.AddedOn = DateTime.Now;
                    // The backup is labelled with the object name, or its id when the name is
                    // blank, and takes the new version number.
                    if (AdvancePlanBackupService.TryCreateBackupIfEnabled(
                            doc,
                            string.IsNullOrWhiteSpace(obj.Name) ? obj.Id.ToString() : obj.Name,
                            linkPath,
                            link.Version,
                            out var backupPath) &&
                        !string.IsNullOrWhiteSpace(backupPath))
                    {
                        lastBackupPath = backupPath;
                    }

                    // One audit entry is written for each bumped link, even when several links on
                    // the same object match.
                    AppendPlanAuditEntry(
                        doc,
                        obj.Id,
                        string.IsNullOrWhiteSpace(obj.Name) ? "(sin nombre)" : obj.Name,
                        linkPath,
                        "Incrementar version (auto)",
                        prevVersion,
                        link.Version,
                        "Versionado automatico detectado despues de impresion/exportacion en Rhino.");
                    changed = true;
                    updated++;
                }

                // Only objects with a matching link are written back, so other objects keep their
                // stored JSON untouched.
                if (changed)
                    SaveAdvancePlanLinks(doc, obj, links);
            }

            // The tracking export runs once per call and only after at least one bump. A fixed
            // success line is printed instead of the returned message, and nothing is printed when
            // that message is blank.
            if (updated > 0)
            {
                var syncOk = TrackingSyncExportService.TryExportTrackingProject(doc, out var syncMessage);
                if (!string.IsNullOrWhiteSpace(syncMessage))
                    RhinoApp.WriteLine(syncOk ? "Calsavex_Tracking: sincronizacion OK despues de versionado automatico." : "Calsavex_Tracking: " + syncMessage);
            }

            return updated;
        }

        /// <summary>
        /// GetFullPath makes a relative path absolute against the current directory and collapses
        /// "..", so different spellings of one file compare equal. A path it rejects falls back to
        /// the trimmed input. Case is kept, and callers compare ignoring case.
        /// </summary>
        private static string NormalizePlanPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            try
            {
                return Path.GetFullPath(path.Trim());
            }
            catch
            {
                return path.Trim();
            }
        }

        /// <summary>
        /// Each copy handler passes its grid, a label used in status messages, and a setter for
        /// that tab's status text.
        /// </summary>
        private void OnObjCopyClick(object sender, RoutedEventArgs e)
        {
            CopyGridSelectionOrAll(ResultsGrid, "OBJ.explorer", text => StatusTextBlock.Text = text);
        }

        private void OnInsCopyClick(object sender, RoutedEventArgs e)
        {
            CopyGridSelectionOrAll(InsGrid, "INS.explorer", text => InsStatusTextBlock.Text = text);
        }

        private void OnArmCopyClick(object sender, RoutedEventArgs e)
        {
            // Tab index 0 selects the summary grid. A null tab control makes the comparison false,
            // so the detail grid and its label are used.
            var grid = ArmTabControl?.SelectedIndex == 0 ? ArmSummaryGrid : ArmGrid;
            var source = ArmTabControl?.SelectedIndex == 0 ? "Armadura/General" : "Armadura/Detalle";
            CopyGridSelectionOrAll(grid, source, text => ArmStatusTextBlock.Text = text);
        }

        private void OnAdvanceCopyClick(object sender, RoutedEventArgs e)
        {
            CopyGridSelectionOrAll(AdvanceGrid, "Avance", text => AdvanceStatusTextBlock.Text = text);
        }

        private void OnCostCopyClick(object sender, RoutedEventArgs e)
        {
            CopyGridSelectionOrAll(CostGrid, "Costeo", text => CostStatusTextBlock.Text = text);
        }

        private void OnProductsCopyClick(object sender, RoutedEventArgs e)
        {
            CopyGridSelectionOrAll(ProductsGrid, "Productos", text => ProductsStatusTextBlock.Text = text);
        }

        /// <summary>
        /// Control only has to be among the held modifiers, so Ctrl+Shift+C also copies. The event
        /// is marked handled for any DataGrid sender, including one not listed, so the grid's
        /// built-in copy does not also run.
        /// </summary>
        private void OnAnyGridCopyKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.C || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;
            if (sender is not DataGrid grid)
                return;

            if (ReferenceEquals(grid, ResultsGrid))
                OnObjCopyClick(grid, new RoutedEventArgs());
            else if (ReferenceEquals(grid, InsGrid))
                OnInsCopyClick(grid, new RoutedEventArgs());
            else if (ReferenceEquals(grid, ArmGrid) || ReferenceEquals(grid, ArmSummaryGrid))
                OnArmCopyClick(grid, new RoutedEventArgs());
            else if (ReferenceEquals(grid, AdvanceGrid))
                OnAdvanceCopyClick(grid, new RoutedEventArgs());
            else if (ReferenceEquals(grid, CostGrid))
                OnCostCopyClick(grid, new RoutedEventArgs());
            else if (ReferenceEquals(grid, ProductsGrid))
                OnProductsCopyClick(grid, new RoutedEventArgs());

            e.Handled = true;
        }

        private void OnAnyGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            if (sender is not DataGrid grid)
                return;

            // The collections are cleared before SelectedItem is set to null, so the grid ends
            // with no selected rows or cells.
            grid.SelectedItems.Clear();
            grid.SelectedCells.Clear();
            grid.SelectedItem = null;

            e.Handled = true;
        }

        /// <summary>
        /// Besides clearing the cost grid's selection, Escape removes highlights and the Rhino
        /// selection and resets the cost state, keeping the viewport in step with the empty grid.
        /// </summary>
        private void OnCostGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            CostGrid.SelectedItems.Clear();
            CostGrid.SelectedCells.Clear();
            CostGrid.SelectedItem = null;
            UpdateHighlightsByIds(Array.Empty<Guid>());
            ClearRhinoSelection();
            UpdateCostState(null, null);

            e.Handled = true;
        }

        /// <summary>
        /// Pending cell and then row edits are committed first, so text being typed is included in
        /// the copy.
        /// </summary>
        private void CopyGridSelectionOrAll(DataGrid grid, string sourceName, Action<string> setStatus)
        {
            if (grid is null)
                return;

            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            var armGridFormat = ReferenceEquals(grid, ArmSummaryGrid) || ReferenceEquals(grid, ArmGrid);
            var lines = BuildClipboardLines(grid, armGridFormat);
            if (lines.Count == 0)
            {
                setStatus($"Sin datos para copiar ({sourceName}).");
                return;
            }

            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            // The header line is not counted: 4 lines report 3 rows. A grid with visible columns
            // but no items copies only the header and reports 0 rows.
            setStatus($"Copiado: {sourceName} ({Math.Max(0, lines.Count - 1)} fila(s)).");
        }

        /// <summary>
        /// The first line holds the headers of the visible columns in display order. With no cells
        /// selected, every item is copied across all visible columns. With a selection, the copy is
        /// the bounding grid of the selected rows, in item order, and the selected columns, in
        /// display order. Rows in between that were not selected are left out, and unselected cells
        /// inside the grid are empty. Selecting (row 0, col 1) and (row 2, col 3) gives headers 1
        /// and 3 and the lines "v01\t" and "\tv23".
        /// </summary>
        private static List<string> BuildClipboardLines(DataGrid grid, bool armGridFormat)
        {
            var visibleColumns = grid.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            // Without visible columns an empty list is returned, and the caller reports that there
            // is nothing to copy.
            if (visibleColumns.Count == 0)
                return new List<string>();

            var lines = new List<string>();
            lines.Add(string.Join("\t", visibleColumns.Select(c => EscapeForClipboard(c.Header?.ToString() ?? string.Empty))));

            var selectedCells = grid.SelectedCells?.ToList() ?? new List<DataGridCellInfo>();
            if (selectedCells.Count == 0)
            {
                foreach (var item in EnumerateGridItems(grid))
                {
                    lines.Add(string.Join("\t", visibleColumns.Select(c => EscapeForClipboard(GetCellDisplayText(item, c, armGridFormat)))));
                }
                return lines;
            }

            var items = EnumerateGridItems(grid).ToList();
            var rowIndexByItem = new Dictionary<object, int>();
            // TryAdd keeps the first index when the same item appears twice, so a repeated item
            // maps to one row.
            for (var i = 0; i < items.Count; i++)
                rowIndexByItem.TryAdd(items[i], i);

            var rowIndices = selectedCells
                .Where(c => c.Item is not null && rowIndexByItem.ContainsKey(c.Item))
                .Select(c => rowIndexByItem[c.Item!])
                .Distinct()
                .OrderBy(i => i)
                .ToList();

            var colDisplayIndices = selectedCells
                .Where(c => c.Column is not null)
                .Select(c => c.Column!.DisplayIndex)
                .Distinct()
                .OrderBy(i => i)
                .ToList();

            var colByDisplayIndex = visibleColumns.ToDictionary(c => c.DisplayIndex);
            var headers = colDisplayIndices
                .Where(colByDisplayIndex.ContainsKey)
                .Select(i => EscapeForClipboard(colByDisplayIndex[i].Header?.ToString() ?? string.Empty));
            // With a selection, the full header line is replaced by headers for the selected
            // visible columns only.
            lines[0] = string.Join("\t", headers);

            // The set of (row, display index) pairs decides which cells inside the bounding grid
            // get a value.
            var selectedCellSet = new HashSet<(int Row, int Col)>(selectedCells
                .Where(c => c.Item is not null && c.Column is not null && rowIndexByItem.ContainsKey(c.Item))
                .Select(c => (rowIndexByItem[c.Item!], c.Column!.DisplayIndex)));

            foreach (var rowIdx in rowIndices)
            {
                var item = items[rowIdx];
                var cells = new List<string>();
                foreach (var colIdx in colDisplayIndices)
                {
                    if (!colByDisplayIndex.TryGetValue(colIdx, out var column))
                    {
                        cells.Add(string.Empty);
                        continue;
                    }

                    var value = selectedCellSet.Contains((rowIdx, colIdx))
                        ? GetCellDisplayText(item, column, armGridFormat)
                        : string.Empty;
                    cells.Add(EscapeForClipboard(value));
                }
                lines.Add(string.Join("\t", cells));
            }

            return lines;
        }

        /// <summary>
        /// The ItemsSource is enumerated directly when set, otherwise the grid's Items. Null
        /// entries and the new-row placeholder are skipped, so the blank entry row of an editable
        /// grid is never copied.
        /// </summary>
        private static IEnumerable<object> EnumerateGridItems(DataGrid grid)
        {
            var source = grid.ItemsSource ?? grid.Items;
            foreach (var item in source)
            {
                if (item is null || ReferenceEquals(item, CollectionView.NewItemPlaceholder))
                    continue;
                yield return item;
            }
        }

        /// <summary>
        /// Up to three lookups are tried in order until one gives a non-null value: the binding
        /// path of a bound column; for DataRowView items, a table column named from the header
        /// through SpanishHeader; and for template columns, SortMemberPath, or ItemNumber then Item
        /// when the header maps to "Item". The raw value, which may still be null, goes to
        /// FormatClipboardValue.
        /// </summary>
        private static string GetCellDisplayText(object item, DataGridColumn column, bool armGridFormat)
        {
            object? raw = null;
            if (column is DataGridBoundColumn boundColumn && boundColumn.Binding is Binding binding)
            {
                var path = binding.Path?.Path;
                if (!string.IsNullOrWhiteSpace(path))
                    raw = ResolvePathValue(item, path);
            }

            if (raw is null && item is DataRowView rowView)
            {
                var colName = SpanishHeader(column.Header);
                if (!string.IsNullOrWhiteSpace(colName) && rowView.Row.Table.Columns.Contains(colName))
                    raw = rowView.Row[colName];
            }

            if (raw is null && column is DataGridTemplateColumn templateColumn)
            {
                var memberPath = templateColumn.SortMemberPath;
                if (!string.IsNullOrWhiteSpace(memberPath))
                    raw = ResolvePathValue(item, memberPath);
                else if (string.Equals(SpanishHeader(templateColumn.Header), "Item", StringComparison.OrdinalIgnoreCase))
                    raw = ResolvePathValue(item, "ItemNumber") ?? ResolvePathValue(item, "Item");
            }

            return FormatClipboardValue(raw, armGridFormat);
        }

        /// <summary>
        /// For DataRowView items, the whole path is treated as one column name and null is returned
        /// when the table lacks it. Other items are walked through public properties by reflection,
        /// one dot-separated step at a time, so "Cost.Total" reads item.Cost and then .Total. Any
        /// missing property or null step along the way gives null.
        /// </summary>
        private static object? ResolvePathValue(object item, string path)
        {
            if (item is DataRowView rowView)
            {
                if (!rowView.Row.Table.Columns.Contains(path))
                    return null;
                return rowView.Row[path];
            }

            var current = item;
            foreach (var part in path.Split('.'))
            {
                if (current is null)
                    return null;
                var type = current.GetType();
                var prop = type.GetProperty(part);
                if (prop is null)
                    return null;
                current = prop.GetValue(current);
            }

            return current;
        }
    }
}
