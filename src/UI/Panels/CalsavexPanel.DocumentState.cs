/*
 * Persists each object's advance (progress) status history and the panel's advance and explorer
 * state in the active Rhino document, and restores them into the panel's grids. A history is
 * written both to the object's attribute user strings and to document strings keyed by the object
 * id, and its last entry decides the object's current status. Loading advance items keeps only
 * stored objects that still exist, sorts them by name and adds history, plan-link and export
 * details to each. The project name is resolved from document strings with fallbacks, and advance
 * data is saved only when a usable name exists, after which the tracking export runs. Explorer
 * state covers object results, the insert table, arm state and cost rows, and is stored as a
 * single JSON document string that is read back while _isLoadingExplorerState is held true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.UI.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using PdfiumViewer;
using SharpGLTF.Schema2;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using GltfMesh = SharpGLTF.Schema2.Mesh;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Writes the history to two places: the object's attribute user strings, applied through
        /// ModifyAttributes, and document strings keyed by the object Guid. The stored status
        /// always mirrors the last entry, so the list must be in append order.
        /// </summary>
        private static void SaveAdvanceHistory(RhinoDoc doc, RhinoObject obj, IReadOnlyList<AdvanceHistoryEntry> history)
        {
            // An empty history removes both keys from the object and from the document instead of
            // storing an empty array.
            if (history.Count == 0)
            {
                obj.Attributes.DeleteUserString(AdvanceHistoryKey);
                obj.Attributes.DeleteUserString(AdvanceStatusKey);
                doc.Objects.ModifyAttributes(obj, obj.Attributes, quiet: false);
                doc.Strings.Delete(GetAdvanceHistoryDocKey(obj.Id));
                doc.Strings.Delete(GetAdvanceStatusDocKey(obj.Id));
                return;
            }

            // Null notes become empty strings, so the JSON never holds null notes.
            var json = JsonSerializer.Serialize(history.Select(item => new AdvanceHistoryPersistItem
            {
                Status = item.Status,
                Date = item.Date,
                Notes = item.Notes ?? string.Empty
            }).ToList(), AdvanceHistoryJsonOptions);
            obj.Attributes.SetUserString(AdvanceHistoryKey, json);
            // history[^1] is the newest entry: with entries [A, B], the status text stored is B's.
            obj.Attributes.SetUserString(AdvanceStatusKey, AdvanceStatusToUserText(history[^1].Status));
            doc.Objects.ModifyAttributes(obj, obj.Attributes, quiet: false);
            doc.Strings.SetString(GetAdvanceHistoryDocKey(obj.Id), json);
            doc.Strings.SetString(GetAdvanceStatusDocKey(obj.Id), AdvanceStatusToUserText(history[^1].Status));
        }

        /// <summary>
        /// Picks the status in this order: the last history entry, then the object's status user
        /// string, then the caller's fallback. For example, with no history and no user string, a
        /// fallback of Terminado is returned unchanged.
        /// </summary>
        private static AdvanceStatus GetStatusFromHistory(RhinoObject obj, AdvanceStatus fallback)
        {
            var history = LoadAdvanceHistory(obj);
            if (history.Count > 0)
                return history[^1].Status;

            // ParseStatusLabel returns None for unknown or blank text, which falls through to the
            // fallback.
            var current = ParseStatusLabel(obj.Attributes.GetUserString(AdvanceStatusKey) ?? string.Empty);
            if (current != AdvanceStatus.None)
                return current;

            return fallback;
        }

        /// <summary>
        /// Loads the whole history, appends one entry and rewrites it, returning the timestamp it
        /// used. If the id no longer resolves to an object, nothing is written and the current time
        /// is still returned.
        /// </summary>
        private static DateTime AppendAdvanceHistoryEntry(RhinoDoc doc, Guid objectId, AdvanceStatus status)
        {
            var obj = doc.Objects.FindId(objectId);
            if (obj == null)
                return DateTime.Now;

            var now = DateTime.Now;
            var history = LoadAdvanceHistory(obj);
            history.Add(new AdvanceHistoryEntry
            {
                Status = status,
                Date = now,
                Notes = string.Empty
            });

            SaveAdvanceHistory(doc, obj, history);
            return now;
        }

        /// <summary>
        /// Gives the label stored in the status user string. None and any value not listed become
        /// "Vacio", which ParseStatusLabel reads back as None.
        /// </summary>
        private static string AdvanceStatusToUserText(AdvanceStatus status)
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

        /// <summary>
        /// Reverses AdvanceStatusToUserText on trimmed text and also accepts a second label for two
        /// statuses; for example, "Solicitado" and "Atrasado" both give Atrasado. Matching is
        /// case-sensitive.
        /// </summary>
        private static AdvanceStatus ParseStatusLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return AdvanceStatus.None;

            var trimmed = value.Trim();
            return trimmed switch
            {
                "En ejecuciÃ³n" => AdvanceStatus.EnEjecucion,
                "Plano de fabricaciÃ³n" => AdvanceStatus.EnEjecucion,
                "Terminado" => AdvanceStatus.Terminado,
                "Atrasado" => AdvanceStatus.Atrasado,
                "Solicitado" => AdvanceStatus.Atrasado,
                "Modificar" => AdvanceStatus.Modificar,
                "Vacio" => AdvanceStatus.None,
                _ => AdvanceStatus.None
            };
        }

        /// <summary>
        /// Tolerance is under one second in either direction: 10:00:00.4 and 10:00:01.2 differ by
        /// 0.8 s and match, while a gap of exactly 1.0 s does not.
        /// </summary>
        private static bool IsSameMoment(DateTime left, DateTime right)
        {
            return Math.Abs((left - right).TotalSeconds) < 1.0;
        }

        /// <summary>
        /// Unlike IsSameMoment, this needs the dates to be exactly equal. Null and empty notes
        /// count as equal.
        /// </summary>
        private static bool HistoryEntryEquals(AdvanceHistoryEntry left, AdvanceHistoryEntry right)
        {
            return left.Status == right.Status
                && left.Date == right.Date
                && string.Equals(left.Notes ?? string.Empty, right.Notes ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Appending the object Guid to the key gives each object its own entry in doc.Strings.
        /// </summary>
        private static string GetAdvanceHistoryDocKey(Guid objectId)
        {
            return $"{AdvanceHistoryKey}.{objectId}";
        }

        private static string GetAdvanceStatusDocKey(Guid objectId)
        {
            return $"{AdvanceStatusKey}.{objectId}";
        }

        /// <summary>
        /// Parses enum member names, where ParseStatusLabel parses display labels. Null or any
        /// other text gives None, and matching is case-sensitive.
        /// </summary>
        private static AdvanceStatus ParseAdvanceStatus(string? value)
        {
            return value switch
            {
                "EnEjecucion" => AdvanceStatus.EnEjecucion,
                "Terminado" => AdvanceStatus.Terminado,
                "Atrasado" => AdvanceStatus.Atrasado,
                "Modificar" => AdvanceStatus.Modificar,
                _ => AdvanceStatus.None
            };
        }

        /// <summary>
        /// The walk starts at child itself, so child is returned if it is already a T. The result
        /// is null when the root is reached without a match.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T match)
                    return match;

                child = VisualTreeHelper.GetParent(child);
            }

            return null;
        }

        /// <summary>
        /// Rebuilds _advanceItems from the JSON list stored under AdvanceDocKey. The grid and its
        /// selection are cleared first, so a missing document or missing data leaves an empty grid.
        /// </summary>
        private void LoadAdvanceFromDocument()
        {
            var doc = RhinoDoc.ActiveDoc;
            _advanceItems.Clear();
            AdvanceGrid.Items.Refresh();
            if (AdvanceGrid != null)
            {
                AdvanceGrid.SelectedItems.Clear();
                AdvanceGrid.SelectedCells.Clear();
                AdvanceGrid.SelectedItem = null;
            }
            UpdateAdvanceState(null, null);
            if (doc == null)
                return;

            string json = doc.Strings.GetValue(AdvanceDocKey);
            // With no stored list, the request news and the APU panel are still refreshed before
            // returning.
            if (string.IsNullOrWhiteSpace(json))
            {
                RefreshAdvanceRequestsNews();
                ApuPanelControl?.LoadFromDocument(RhinoDoc.ActiveDoc);
                return;
            }

            try
            {
                // A null result returns without refreshing anything, and exceptions caught below
                // also leave the list cleared.
                var items = JsonSerializer.Deserialize<List<AdvancePersistItem>>(json);
                if (items == null)
                    return;

                _advanceItems.Clear();
                // Items are sorted by name, ignoring case, before renumbering, so the row numbers
                // follow alphabetical order.
                foreach (var item in items.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var obj = doc.Objects.FindId(item.Id);
                    // Entries whose object was removed from the document are dropped from the
                    // list.
                    if (obj == null || obj.IsDeleted)
                        continue;

                    // The stored CurrentStatus is used only as a fallback; the object's own
                    // history takes precedence.
                    var status = GetStatusFromHistory(obj, item.CurrentStatus);
                    var history = LoadAdvanceHistory(obj);

                    _advanceItems.Add(new AdvanceItem
                    {
                        Id = item.Id,
                        Name = item.Name,
                        CurrentStatus = status,
                        CurrentDate = history.Count > 0 ? history[^1].Date : null,
                        HasPlanLinks = HasAdvancePlanLinks(doc, item.Id),
                        PlanCount = GetAdvancePlanCount(doc, item.Id),
                        HasModel3dExport = TrackingSyncExportService.HasPieceModelExport(doc, item.Id)
                    });
                }
                RenumberAdvanceItems();
                UpdateAdvanceState(null, null);
                RefreshAdvanceRequestsNews();
                ApuPanelControl?.LoadFromDocument(RhinoDoc.ActiveDoc);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses the project name from the PROYECTO document key, then the tracking key, then the
        /// file name. It then syncs the two keys: a usable PROYECTO value is copied to the tracking
        /// key; otherwise a usable tracking value is written to both. A name such as "ABC" is too
        /// short to be usable.
        /// </summary>
        private void InitializeAdvanceProjectNameEditor()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (AdvanceProjectNameTextBox == null)
                return;

            if (doc == null)
            {
                AdvanceProjectNameTextBox.Text = "DocumentoSinGuardar";
                return;
            }

            var documentProjectName = (doc.Strings.GetValue(DocumentProjectUserTextKey) ?? string.Empty).Trim();
            var trackingProjectName = (doc.Strings.GetValue(TrackingProjectNameDocKey) ?? string.Empty).Trim();
            var current = documentProjectName;
            if (!IsUsableLogicalProjectName(current))
                current = trackingProjectName;
            if (!IsUsableLogicalProjectName(current))
                current = ResolveProjectNameFromDocPath(doc);

            // A name that comes only from the file path is shown but never written back to the
            // document.
            if (IsUsableLogicalProjectName(documentProjectName))
            {
                if (!string.Equals(trackingProjectName, documentProjectName, StringComparison.Ordinal))
                    doc.Strings.SetString(TrackingProjectNameDocKey, documentProjectName);
            }
            else if (IsUsableLogicalProjectName(trackingProjectName))
            {
                doc.Strings.SetString(DocumentProjectUserTextKey, trackingProjectName);
                doc.Strings.SetString(TrackingProjectNameDocKey, trackingProjectName);
                current = trackingProjectName;
            }

            AdvanceProjectNameTextBox.Text = current;
        }

        /// <summary>
        /// Refreshes the editor, requires a usable PROYECTO value, then runs the tracking export.
        /// On failure, the error text returned by the export is shown.
        /// </summary>
        private void OnAdvanceProjectRefreshClick(object sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            InitializeAdvanceProjectNameEditor();
            if (doc == null)
            {
                AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            var projectName = (doc.Strings.GetValue(DocumentProjectUserTextKey) ?? string.Empty).Trim();
            if (!IsUsableLogicalProjectName(projectName))
            {
                AdvanceStatusTextBlock.Text = "Define PROYECTO en DocumentUserText para vincular este documento al workflow.";
                MessageBox.Show(
                    "No se puede vincular Avance al workflow si no defines un nombre de proyecto valido en DocumentUserText con la clave PROYECTO.",
                    "Proyecto requerido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (TrackingSyncExportService.TryExportTrackingProject(doc, out var trackingError))
            {
                AdvanceStatusTextBlock.Text = "Proyecto actualizado desde PROYECTO: " + projectName;
                RefreshAdvanceRequestsNews();
                ApuPanelControl?.LoadFromDocument(RhinoDoc.ActiveDoc);
                return;
            }

            AdvanceStatusTextBlock.Text = trackingError;
        }

        /// <summary>
        /// After trimming, the name must not be blank, must not be "*", and must be longer than
        /// three characters: "ABCD" passes and " ABC " fails.
        /// </summary>
        private static bool IsUsableLogicalProjectName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var text = value!.Trim();
            if (string.Equals(text, "*", StringComparison.Ordinal))
                return false;

            return text.Length > 3;
        }

        /// <summary>
        /// Edit distance kept in one row of m+1 ints, where d[j] is the distance from the current
        /// prefix of left to the first j characters of right, and prev holds the diagonal value
        /// from the previous row. "kitten" against "sitting" gives 3. An empty or null side gives
        /// the other side's length, with null counted as 0.
        /// </summary>
        private static int LevenshteinDistance(string? left, string? right)
        {
            if (string.IsNullOrEmpty(left))
                return right?.Length ?? 0;
            if (string.IsNullOrEmpty(right))
                return left.Length;

            var n = left.Length;
            var m = right.Length;
            var d = new int[m + 1];

            for (var j = 0; j <= m; j++)
                d[j] = j;

            for (var i = 1; i <= n; i++)
            {
                var prev = d[0];
                d[0] = i;
                for (var j = 1; j <= m; j++)
                {
                    var current = d[j];
                    var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                    // The three terms are deletion, insertion and substitution; cost is 0 when the
                    // characters match.
                    d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), prev + cost);
                    prev = current;
                }
            }

            return d[m];
        }

        /// <summary>
        /// Uses the file name without its extension, then the document name, then a placeholder.
        /// For example, a path ending in Obra1.3dm gives "Obra1".
        /// </summary>
        private static string ResolveProjectNameFromDocPath(RhinoDoc doc)
        {
            if (!string.IsNullOrWhiteSpace(doc.Path))
            {
                var byPath = Path.GetFileNameWithoutExtension(doc.Path);
                if (!string.IsNullOrWhiteSpace(byPath))
                    return byPath.Trim();
            }

            if (!string.IsNullOrWhiteSpace(doc.Name))
                return Path.GetFileNameWithoutExtension(doc.Name.Trim());

            return "DocumentoSinGuardar";
        }

        /// <summary>
        /// Guards every change to advance data. When the name is unusable, the status text is
        /// always set and the message box appears only if showWarning is true. With no active
        /// document, the text is set only if showWarning is true.
        /// </summary>
        private bool EnsureAdvanceProjectConfigured(bool showWarning = true)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                if (showWarning)
                    AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return false;
            }

            var projectName = (doc.Strings.GetValue(DocumentProjectUserTextKey) ?? string.Empty).Trim();
            if (IsUsableLogicalProjectName(projectName))
                return true;

            var message = "No se puede modificar Avance si no defines un nombre de proyecto valido en DocumentUserText con la clave PROYECTO.";
            AdvanceStatusTextBlock.Text = message;
            if (showWarning)
            {
                MessageBox.Show(
                    message,
                    "Proyecto requerido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return false;
        }

        /// <summary>
        /// Saving is skipped silently when no usable project name exists. Only the id, name and
        /// current status are stored, because dates live in each object's history. The result of
        /// the tracking export is ignored.
        /// </summary>
        private void SaveAdvanceToDocument()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            if (!EnsureAdvanceProjectConfigured(showWarning: false))
                return;

            var list = _advanceItems.Select(item => new AdvancePersistItem
            {
                Id = item.Id,
                Name = item.Name,
                CurrentStatus = item.CurrentStatus
            }).ToList();

            var json = JsonSerializer.Serialize(list);
            doc.Strings.SetString(AdvanceDocKey, json);

            TrackingSyncExportService.TryExportTrackingProject(doc, out _);
        }

        /// <summary>
        /// Captures every explorer tab in one JSON string. Any exception is swallowed, so the value
        /// previously stored in the document stays unchanged.
        /// </summary>
        private void SaveExplorerStateToDocument(RhinoDoc doc)
        {
            try
            {
                var state = new ExplorerPersistState
                {
                    ObjRows = _lastResults.ToList(),
                    ObjSummaryRows = _objSummarySnapshot?.ToList(),
                    Ins = SerializeInsState(),
                    Arm = SerializeArmState(),
                    CostRows = CloneCostItems(_costItems),
                    CostSummaryRows = _costSummarySnapshot == null ? null : CloneCostItems(_costSummarySnapshot)
                };

                var json = JsonSerializer.Serialize(state, AdvanceHistoryJsonOptions);
                doc.Strings.SetString(ExplorerStateDocKey, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// _isLoadingExplorerState stays true for the whole restore. The finally block clears it,
        /// drops any pending persist flag and stops the timer, so persist requests raised during
        /// the restore are discarded.
        /// </summary>
        private void LoadExplorerStateFromDocument()
        {
            _isLoadingExplorerState = true;
            var doc = RhinoDoc.ActiveDoc;
            try
            {
                if (doc == null)
                {
                    ClearExplorerStateInMemory();
                    return;
                }

                var json = doc.Strings.GetValue(ExplorerStateDocKey);
                if (string.IsNullOrWhiteSpace(json))
                {
                    ClearExplorerStateInMemory();
                    return;
                }

                try
                {
                    var state = JsonSerializer.Deserialize<ExplorerPersistState>(json, AdvanceHistoryJsonOptions);
                    if (state == null)
                    {
                        ClearExplorerStateInMemory();
                        return;
                    }

                    // Missing object rows become an empty list, so the grid is never bound to
                    // null.
                    _lastResults = state.ObjRows ?? new List<ObjectInfoDto>();
                    _objSummarySnapshot = state.ObjSummaryRows;
                    ResultsGrid.ItemsSource = _lastResults;
                    ResultsGrid.Items.Refresh();
                    UpdateObjState(null, null);

                    RestoreInsState(state.Ins);
                    RestoreArmState(state.Arm);

                    _costItems = state.CostRows ?? new List<CostItem>();
                    _costSummarySnapshot = state.CostSummaryRows;
                    // Cost rows are renumbered before they are bound to the grid.
                    RenumberCostItems();
                    CostGrid.ItemsSource = _costItems;
                    CostGrid.Items.Refresh();
                    UpdateCostState(null, null);
                    SyncCosteoRowsToApu();
                }
                catch
                {
                    // Any failure while deserializing or restoring resets every tab rather than
                    // leaving a partial restore.
                    ClearExplorerStateInMemory();
                }
            }
            finally
            {
                _isLoadingExplorerState = false;
                _explorerStatePersistPending = false;
                _explorerStatePersistTimer.Stop();
            }
        }

        /// <summary>
        /// Resets the object, insert, arm and cost tabs together, including their lookup maps. The
        /// insert and arm status lines are reset to "F:0 | Sel:0".
        /// </summary>
        private void ClearExplorerStateInMemory()
        {
            _lastResults = Array.Empty<ObjectInfoDto>();
            _objSummarySnapshot = null;
            ResultsGrid.ItemsSource = _lastResults;
            ResultsGrid.Items.Refresh();
            UpdateObjState(null, null);

            _insContainers = new List<InsContainer>();
            _insTable = null;
            _insMatchMap = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            _insDisplayNameMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            InsGrid.ItemsSource = null;
            InsGrid.Items.Refresh();
            InsStatusTextBlock.Text = "F:0 | Sel:0";

            _armContainers = new List<InsContainer>();
            _armSummaryTable = null;
            _armTable = null;
            _armMatchMap = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            _armCandidateMap = new Dictionary<Guid, ArmCandidate>();
            ArmSummaryGrid.ItemsSource = null;
            ArmGrid.ItemsSource = null;
            ArmSummaryGrid.Items.Refresh();
            ArmGrid.Items.Refresh();
            ArmStatusTextBlock.Text = "F:0 | Sel:0";

            _costItems = new List<CostItem>();
            _costSummarySnapshot = null;
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            UpdateCostState(null, null);
        }

        /// <summary>
        /// Returns null when there is no table or it has no rows, and RestoreInsState treats that
        /// as an empty tab. Counts are coerced as follows: an int is kept, a double is rounded with
        /// Math.Round's default to-even rule (2.5 gives 2), other values are parsed as text, and
        /// DBNull or unparsable text gives 0.
        /// </summary>
        private InsPersistState? SerializeInsState()
        {
            if (_insTable == null || _insTable.Rows.Count == 0)
                return null;

            var insertColumns = GetInsColumns(_insTable).ToList();

            var rows = new List<InsPersistRow>();
            foreach (DataRow row in _insTable.Rows)
            {
                var item = new InsPersistRow
                {
                    Proyecto = row["Proyecto"]?.ToString() ?? string.Empty,
                    Nombre = row["Nombre"]?.ToString() ?? string.Empty,
                    Id = row.Table.Columns.Contains("Id") ? (row["Id"] is Guid g ? g : Guid.Empty) : Guid.Empty
                };

                foreach (var col in insertColumns)
                {
                    var count = 0;
                    var raw = row[col];
                    if (raw is int i)
                        count = i;
                    else if (raw is double d)
                        count = (int)Math.Round(d);
                    else if (raw is not DBNull && int.TryParse(raw?.ToString(), out var parsed))
                        count = parsed;

                    item.Counts[col] = count;
                }

                rows.Add(item);
            }

            return new InsPersistState
            {
                InsertColumns = insertColumns,
                Rows = rows,
                MatchMap = _insMatchMap,
                DisplayNameMap = _insDisplayNameMap
            };
        }

        /// <summary>
        /// Rebuilds the DataTable with a fixed column order: Proyecto, Nombre, the insert columns,
        /// then Id. Insert names that differ only by case are added as one column, and counts
        /// missing from a row default to 0.
        /// </summary>
        private void RestoreInsState(InsPersistState? state)
        {
            if (state == null || state.Rows.Count == 0)
            {
                _insTable = null;
                _insMatchMap = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
                _insDisplayNameMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                InsGrid.ItemsSource = null;
                InsGrid.Items.Refresh();
                return;
            }

            var table = new DataTable();
            table.Columns.Add("Proyecto", typeof(string));
            table.Columns.Add("Nombre", typeof(string));
            foreach (var col in state.InsertColumns.Distinct(StringComparer.OrdinalIgnoreCase))
                table.Columns.Add(col, typeof(int));
            table.Columns.Add("Id", typeof(Guid));

            foreach (var item in state.Rows)
            {
                var dr = table.NewRow();
                dr["Proyecto"] = item.Proyecto ?? string.Empty;
                dr["Nombre"] = item.Nombre ?? string.Empty;
                // This loop runs over every listed name, including case variants, each of which
                // writes to the single column added above.
                foreach (var col in state.InsertColumns)
                    dr[col] = item.Counts.TryGetValue(col, out var value) ? value : 0;
                dr["Id"] = item.Id;
                table.Rows.Add(dr);
            }

            _insTable = table;
            _insMatchMap = state.MatchMap ?? new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            _insDisplayNameMap = state.DisplayNameMap ?? new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            InsGrid.ItemsSource = table.DefaultView;
            InsGrid.Items.Refresh();
            UpdateInsState(null, null);
        }
    }
}
