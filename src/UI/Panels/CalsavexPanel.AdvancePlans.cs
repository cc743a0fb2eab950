/*
 * Stores and restores the audit data behind the advance grid's "Planos" column, and opens the plan
 * history dialog for one advance row. The version map and the team aliases are kept as JSON in the
 * Rhino document's string table. A second alias map is kept in the plugin's persistent settings,
 * and local entries that are not blank win when the two maps are merged. Opening the history reads
 * an object's plan links and shows them in the dialog. It then audits the plans the user used,
 * and, only if the dialog is accepted, saves the new links, audits the differences, refreshes the
 * row and exports tracking.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Mail;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;
using PdfiumViewer;
using NorviLin.Core.Services;
using NorviLin.UI.Models;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using DrawingColor = System.Drawing.Color;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingRectangle = System.Drawing.Rectangle;
using RhinoApp = Rhino.RhinoApp;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel
    {
        /// <summary>
        /// Reads the version map from the document strings; a missing, blank or unparsable value
        /// gives an empty list, so callers never see null.
        /// </summary>
        private static List<AdvanceAuditVersionEntry> LoadAdvanceVersionMap(RhinoDoc doc)
        {
            string json = doc.Strings.GetValue(AdvanceAuditVersionKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<AdvanceAuditVersionEntry>();
            }

            try
            {
                // JSON "null" deserializes to null, which is turned into an empty list here as
                // well.
                return JsonSerializer.Deserialize<List<AdvanceAuditVersionEntry>>(json) ?? new List<AdvanceAuditVersionEntry>();
            }
            catch
            {
                return new List<AdvanceAuditVersionEntry>();
            }
        }

        /// <summary>
        /// Pairs with LoadAdvanceVersionMap under the same key.
        /// </summary>
        private static void SaveAdvanceVersionMap(RhinoDoc doc, IReadOnlyList<AdvanceAuditVersionEntry> map)
        {
            // An empty map removes the key instead of storing "[]", so a later load takes the
            // blank-value path.
            if (map.Count == 0)
            {
                doc.Strings.Delete(AdvanceAuditVersionKey);
                return;
            }

            string json = JsonSerializer.Serialize(map);
            doc.Strings.SetString(AdvanceAuditVersionKey, json);
        }

        /// <summary>
        /// Builds a case-insensitive code-to-alias map from the document strings, with the same
        /// fallback to an empty map on missing or bad JSON.
        /// </summary>
        private static Dictionary<string, string> LoadAdvanceAuditTeamAliases(RhinoDoc doc)
        {
            string json = doc.Strings.GetValue(AdvanceAuditTeamAliasesKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                List<AdvanceAuditTeamAliasEntry> entries = JsonSerializer.Deserialize<List<AdvanceAuditTeamAliasEntry>>(json)
                    ?? new List<AdvanceAuditTeamAliasEntry>();

                // Entries with blank codes are dropped and codes are trimmed; when codes collide
                // ignoring case, the last entry in the JSON wins. For example, "a1" then "A1 "
                // keep only the second alias. Unlike the local loader, aliases here are not
                // trimmed.
                return entries
                    .Where(item => !string.IsNullOrWhiteSpace(item.Code))
                    .GroupBy(item => item.Code.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Last().Alias ?? string.Empty,
                        StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Same parse as the document loader, but it reads the plugin's persistent settings, so
        /// these aliases belong to this machine rather than to the model.
        /// </summary>
        private static Dictionary<string, string> LoadAdvanceAuditLocalTeamAliases()
        {
            try
            {
                // Without a plugin instance or settings there is nowhere to read from, so the
                // result is an empty map.
                Rhino.PersistentSettings? settings = NorviLinPlugin.Instance?.Settings;
                if (settings == null)
                {
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                string json = settings.GetString(AdvanceAuditLocalTeamAliasesSettingsKey, string.Empty) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                List<AdvanceAuditTeamAliasEntry> entries = JsonSerializer.Deserialize<List<AdvanceAuditTeamAliasEntry>>(json)
                    ?? new List<AdvanceAuditTeamAliasEntry>();

                return entries
                    .Where(item => !string.IsNullOrWhiteSpace(item.Code))
                    .GroupBy(item => item.Code.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => string.IsNullOrWhiteSpace(group.Last().Alias) ? string.Empty : group.Last().Alias!.Trim(),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Writes the local aliases back to plugin settings sorted by code; any failure is
        /// swallowed, so a caller cannot tell whether the write happened.
        /// </summary>
        private static void SaveAdvanceAuditLocalTeamAliases(IReadOnlyDictionary<string, string> aliases)
        {
            try
            {
                Rhino.PersistentSettings? settings = NorviLinPlugin.Instance?.Settings;
                if (settings == null)
                {
                    return;
                }

                List<AdvanceAuditTeamAliasEntry> entries = aliases
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                    .Select(pair => new AdvanceAuditTeamAliasEntry
                    {
                        Code = pair.Key.Trim(),
                        Alias = string.IsNullOrWhiteSpace(pair.Value) ? string.Empty : pair.Value.Trim()
                    })
                    .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Unlike the document save, which deletes its key, this clears the setting by
                // storing an empty string.
                if (entries.Count == 0)
                {
                    settings.SetString(AdvanceAuditLocalTeamAliasesSettingsKey, string.Empty);
                    return;
                }

                string json = JsonSerializer.Serialize(entries);
                settings.SetString(AdvanceAuditLocalTeamAliasesSettingsKey, json);
            }
            catch
            {
                // Ignore local preference persistence failures.
            }
        }

        /// <summary>
        /// Starts from the document aliases and lets each local alias that is not blank replace the
        /// entry for the same code. For example, doc {A1:"Norte"} with local {A1:"", B2:"Sur"}
        /// merges to {A1:"Norte", B2:"Sur"}, so a blank local alias never erases a document one.
        /// </summary>
        private static Dictionary<string, string> MergeAdvanceAuditTeamAliases(
            IReadOnlyDictionary<string, string> docAliases,
            IReadOnlyDictionary<string, string> localAliases)
        {
            Dictionary<string, string> merged = SanitizeAliasMap(docAliases);
            foreach (KeyValuePair<string, string> pair in SanitizeAliasMap(localAliases))
            {
                if (!string.IsNullOrWhiteSpace(pair.Value))
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            return merged;
        }

        /// <summary>
        /// Drops blank keys and trims keys and values. Keys that become equal after trimming,
        /// ignoring case, collapse to the last one seen.
        /// </summary>
        private static Dictionary<string, string> SanitizeAliasMap(IReadOnlyDictionary<string, string> aliases)
        {
            var cleaned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in aliases)
            {
                if (string.IsNullOrWhiteSpace(pair.Key))
                {
                    continue;
                }

                string key = pair.Key.Trim();
                string value = string.IsNullOrWhiteSpace(pair.Value) ? string.Empty : pair.Value.Trim();
                cleaned[key] = value;
            }

            return cleaned;
        }

        /// <summary>
        /// The count check runs before blank keys are filtered, so a map that holds only blank keys
        /// is written as an empty JSON array rather than deleted.
        /// </summary>
        private static void SaveAdvanceAuditTeamAliases(RhinoDoc doc, IReadOnlyDictionary<string, string> aliases)
        {
            if (aliases.Count == 0)
            {
                doc.Strings.Delete(AdvanceAuditTeamAliasesKey);
                return;
            }

            List<AdvanceAuditTeamAliasEntry> entries = aliases
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .Select(pair => new AdvanceAuditTeamAliasEntry
                {
                    Code = pair.Key.Trim(),
                    Alias = string.IsNullOrWhiteSpace(pair.Value) ? string.Empty : pair.Value.Trim()
                })
                .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
                .ToList();

            string json = JsonSerializer.Serialize(entries);
            doc.Strings.SetString(AdvanceAuditTeamAliasesKey, json);
        }

        private void OnAdvanceEditPlanHistoryClick(object sender, RoutedEventArgs e)
        {
            // The current cell's row comes first; the first selected row is the fallback when
            // there is no current item.
            AdvanceItem? item = AdvanceGrid.CurrentItem as AdvanceItem
                ?? AdvanceGrid.SelectedItems.Cast<AdvanceItem>().FirstOrDefault();
            if (item == null)
            {
                AdvanceStatusTextBlock.Text = "Selecciona una fila de avance.";
                return;
            }

            OpenAdvancePlanHistory(item);
        }

        /// <summary>
        /// Double-clicking opens the history only from the column whose Spanish header is "Planos";
        /// any other cell keeps its normal double-click behaviour.
        /// </summary>
        private void OnAdvanceGridPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The click source can be an inner element of the cell, so the handler walks up the
            // visual tree to the DataGridCell.
            DataGridCell? cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell == null || cell.DataContext is not AdvanceItem item)
            {
                return;
            }

            string header = SpanishHeader(cell.Column?.Header) ?? string.Empty;
            bool isPlansColumn = string.Equals(header, "Planos", StringComparison.OrdinalIgnoreCase);
            if (!isPlansColumn)
            {
                return;
            }

            OpenAdvancePlanHistory(item);
            // Marking the event handled stops the grid from also starting its own edit on the
            // double-click.
            e.Handled = true;
        }

        /// <summary>
        /// Looks up the row's Rhino object by id. Both a missing document and a missing object are
        /// reported in the status text without opening the dialog.
        /// </summary>
        private void OpenAdvancePlanHistory(AdvanceItem item)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AdvanceStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            RhinoObject? rhinoObject = doc.Objects.FindId(item.Id);
            if (rhinoObject == null)
            {
                AdvanceStatusTextBlock.Text = "No se encontro el objeto en el modelo.";
                return;
            }

            // The original links are kept unchanged, to be compared with the dialog's result after
            // an accept.
            List<AdvancePlanPersistItem> original = LoadAdvancePlanLinks(rhinoObject);
            var links = original.Select(link => new NorviLin.UI.Windows.AdvancePlanHistoryWindow.PlanLinkData
            {
                FilePath = link.Path,
                Version = Math.Max(1, link.Version),
                AddedOn = link.AddedOn,
                Comments = link.Comments ?? string.Empty
            }).ToList();

            NorviLin.UI.Windows.AdvancePlanHistoryWindow dialog;
            // A failure while building the dialog is reported in the status text and on the Rhino
            // command line instead of being thrown.
            try
            {
                dialog = new NorviLin.UI.Windows.AdvancePlanHistoryWindow(links, item.Name, doc)
                {
                    Owner = Window.GetWindow(this)
                };
            }
            catch (Exception ex)
            {
                AdvanceStatusTextBlock.Text = "No se pudo abrir Historial de planos: " + ex.Message;
                RhinoApp.WriteLine($"NorviLin: error al abrir Historial de planos. {ex}");
                return;
            }

            bool accepted = dialog.ShowDialog() == true;
            // Usage events are audited before the accept check, so plans the user worked with are
            // recorded even when the dialog is cancelled.
            AppendPlanUsageAuditEvents(doc, item.Id, item.Name, dialog.UsageEvents);

            if (!accepted)
            {
                return;
            }

            var persisted = dialog.PlanLinks.Select(link => new AdvancePlanPersistItem
            {
                Path = link.FilePath,
                Version = Math.Max(1, link.Version),
                AddedOn = link.AddedOn,
                Comments = link.Comments ?? string.Empty
            }).ToList();

            // The undo snapshot is taken before saving, so an undo restores the links as they were
            // before this edit.
            CapturePanelUndoSnapshot();
            SaveAdvancePlanLinks(doc, rhinoObject, persisted);
            AuditAdvancePlanLinkChanges(doc, item.Id, item.Name, original, persisted);
            // The row's flag and count are set from the dialog directly instead of being reloaded,
            // and the grid refresh makes them visible.
            item.HasPlanLinks = dialog.PlanLinks.Count > 0;
            item.PlanCount = dialog.PlanLinks.Count;
            AdvanceGrid.Items.Refresh();

            // The tracking export runs after the save, so it sees the new links. Its message is
            // added only when it is not blank, with a fixed success text when the export succeeds.
            bool trackingExported = TrackingSyncExportService.TryExportTrackingProject(doc, out string trackingMessage);
            string message = "Historial de planos actualizado.";
            if (!string.IsNullOrWhiteSpace(trackingMessage))
            {
                message += trackingExported
                    ? " Sincronizacion Calsavex_Tracking OK."
                    : " " + trackingMessage;
            }

            UpdateAdvanceState(message, new[] { item.Id });
        }

        private static void AppendPlanUsageAuditEvents(
            RhinoDoc doc,
            Guid objectId,
            string pieceName,
            IReadOnlyList<NorviLin.UI.Windows.AdvancePlanHistoryWindow.PlanUsageEvent> usageEvents)
        {
            // A null event list is treated as empty; events with no action are skipped.
            foreach (NorviLin.UI.Windows.AdvancePlanHistoryWindow.PlanUsageEvent usageEvent in usageEvents ?? Array.Empty<NorviLin.UI.Windows.AdvancePlanHistoryWindow.PlanUsageEvent>())
            {
                if (string.IsNullOrWhiteSpace(usageEvent.Action))
                {
                    continue;
                }

                AppendPlanAuditEntry(
                    doc,
                    objectId,
                    pieceName,
                    usageEvent.FilePath,
                    usageEvent.Action,
                    usageEvent.VersionBefore,
                    usageEvent.VersionAfter,
                    usageEvent.Details);
            }
        }

        /// <summary>
        /// Compares plan links by file name only, ignoring folder and case, and writes one audit
        /// entry per kind of change, with names processed in alphabetical order.
        /// </summary>
        private static void AuditAdvancePlanLinkChanges(
            RhinoDoc doc,
            Guid objectId,
            string pieceName,
            IReadOnlyList<AdvancePlanPersistItem> beforeLinks,
            IReadOnlyList<AdvancePlanPersistItem> afterLinks)
        {
            // When several links share a file name, the one with the highest version stands for
            // it; ties go to the latest AddedOn, and a missing date counts as earliest. For
            // example, A.pdf v2 and A.pdf v3 reduce to the v3 link.
            Dictionary<string, AdvancePlanPersistItem> beforeByName = (beforeLinks ?? Array.Empty<AdvancePlanPersistItem>())
                .Where(link => !string.IsNullOrWhiteSpace(link.Path))
                .GroupBy(link => Path.GetFileName(link.Path), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .OrderBy(item => item.Version)
                        .ThenBy(item => item.AddedOn ?? DateTime.MinValue)
                        .Last(),
                    StringComparer.OrdinalIgnoreCase);
            Dictionary<string, AdvancePlanPersistItem> afterByName = (afterLinks ?? Array.Empty<AdvancePlanPersistItem>())
                .Where(link => !string.IsNullOrWhiteSpace(link.Path))
                .GroupBy(link => Path.GetFileName(link.Path), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .OrderBy(item => item.Version)
                        .ThenBy(item => item.AddedOn ?? DateTime.MinValue)
                        .Last(),
                    StringComparer.OrdinalIgnoreCase);

            // The union of both sides' names lets additions and removals show up as a name found
            // on one side only.
            var allNames = new HashSet<string>(beforeByName.Keys, StringComparer.OrdinalIgnoreCase);
            allNames.UnionWith(afterByName.Keys);
            foreach (string name in allNames.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            {
                beforeByName.TryGetValue(name, out AdvancePlanPersistItem? before);
                afterByName.TryGetValue(name, out AdvancePlanPersistItem? after);

                if (before == null && after != null)
                {
                    AppendPlanAuditEntry(doc, objectId, pieceName, after.Path, "Agregar plano", null, after.Version, "Plano agregado al historial.");
                    continue;
                }

                if (before != null && after == null)
                {
                    AppendPlanAuditEntry(doc, objectId, pieceName, before.Path, "Eliminar plano", before.Version, null, "Plano eliminado del historial.");
                    continue;
                }

                if (before != null && after != null)
                {
                    // Paths are compared after NormalizePlanPath and ignoring case, so differences
                    // that normalize away are not logged as a path change.
                    string beforePath = NormalizePlanPath(before.Path);
                    string afterPath = NormalizePlanPath(after.Path);
                    bool pathChanged = !string.Equals(beforePath, afterPath, StringComparison.OrdinalIgnoreCase);
                    bool versionChanged = before.Version != after.Version;
                    string beforeComments = before.Comments ?? string.Empty;
                    string afterComments = after.Comments ?? string.Empty;
                    bool commentsChanged = !string.Equals(beforeComments, afterComments, StringComparison.Ordinal);

                    // A version change is logged once, and its details mention the path when that
                    // moved too. Only a path change without a new version is logged as an
                    // overwrite. For example, C:\a\A.pdf v1 to D:\b\A.pdf v2 writes one
                    // "Incrementar version" entry that shows both paths.
                    if (versionChanged)
                    {
                        string versionDetails = pathChanged
                            ? $"Ruta actualizada: \"{before.Path}\" -> \"{after.Path}\""
                            : "Version incrementada manualmente.";

                        AppendPlanAuditEntry(
                            doc,
                            objectId,
                            pieceName,
                            after.Path,
                            "Incrementar version",
                            before.Version,
                            after.Version,
                            versionDetails);
                    }
                    else if (pathChanged)
                    {
                        AppendPlanAuditEntry(
                            doc,
                            objectId,
                            pieceName,
                            after.Path,
                            "Sobrescribir link sin subir version",
                            before.Version,
                            after.Version,
                            $"Ruta: \"{before.Path}\" -> \"{after.Path}\"");
                    }

                    // Comment edits are compared case-sensitively and logged independently, so a
                    // single plan can produce two entries.
                    if (commentsChanged)
                    {
                        AppendPlanAuditEntry(
                            doc,
                            objectId,
                            pieceName,
                            after.Path,
                            "Editar comentarios",
                            before.Version,
                            after.Version,
                            $"Comentarios: \"{beforeComments}\" -> \"{afterComments}\"");
                    }
                }
            }
        }

        /// <summary>
        /// An empty object id or a null document returns false without reading the plan count.
        /// </summary>
        private static bool HasAdvancePlanLinks(RhinoDoc doc, Guid objectId)
        {
            if (doc == null || objectId == Guid.Empty)
            {
                return false;
            }

            return GetAdvancePlanCount(doc, objectId) > 0;
        }
    }
}
