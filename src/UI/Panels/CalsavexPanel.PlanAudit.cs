/*
 * Keeps a log of plan audit records and a map from team codes to aliases for the active Rhino
 * document, plus helpers that turn cell values into tab-separated clipboard text. Audit records
 * and document aliases are stored as JSON in the document's string table. A second alias map is
 * kept in the plugin's persistent settings, outside the document. OnPlanAuditClick merges the two
 * maps with non-blank local values winning, shows PlanAuditWindow modally, then writes alias edits
 * back to both stores and saves the audit list only when the window reports record changes.
 */
using Microsoft.Data.Sqlite;
using NorviLin.UI;
using NorviLin.UI.Models;
using NorviLin.UI.Windows;
using PdfiumViewer;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using DrawingImage = System.Drawing.Image;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingRectangleF = System.Drawing.RectangleF;
using WpfClipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Passes false to the constructor overload that takes a bool.
        /// </summary>
        public CalsavexPanel() : this(false)
        {
        }

        /// <summary>
        /// Null and DBNull give empty text. With armGridFormat, numbers get exactly two decimals.
        /// Without it, numeric strings drop trailing zeros, so "3.500" becomes "3.5" under
        /// "0.############". All output uses GridCopyCulture, so that culture decides the decimal
        /// separator.
        /// </summary>
        private static string FormatClipboardValue(object value, bool armGridFormat)
        {
            if (value is null || ReferenceEquals(value, DBNull.Value)) return string.Empty;

            // Strings may hold locale-specific numbers (ES decimal comma) – detect invariant parseable numbers.
            if (value is string textValue)
            {
                // Parsing is invariant and NumberStyles.Float does not allow thousands separators,
                // so "1,5" fails to parse and is returned unchanged, while "2.5" with
                // armGridFormat becomes 2.50 in GridCopyCulture.
                if (double.TryParse(textValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedText))
                    return armGridFormat ? parsedText.ToString("0.00", GridCopyCulture) : parsedText.ToString("0.############", GridCopyCulture);
                return textValue;
            }

            // Only numeric type codes take this branch, so bool, char and DateTime fall through to
            // the general formatting below. Integers also get two decimals here, so 7 is written
            // with two zero decimals.
            if (armGridFormat && value is IConvertible convertible)
            {
                TypeCode typeCode = convertible.GetTypeCode();
                if (typeCode is TypeCode.Decimal or TypeCode.Double or TypeCode.Single or
                    TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 or TypeCode.UInt16 or
                    TypeCode.UInt32 or TypeCode.UInt64)
                {
                    // If the conversion throws, the value falls through to the IFormattable path
                    // instead of failing the copy.
                    try
                    {
                        double number = convertible.ToDouble(CultureInfo.InvariantCulture);
                        return number.ToString("0.00", GridCopyCulture);
                    }
                    catch { }
                }
            }

            // Reached by non-numeric formattable values, and by numbers when armGridFormat is
            // false; both use the default format in GridCopyCulture.
            if (value is IFormattable formattable)
                return formattable.ToString(null, GridCopyCulture) ?? string.Empty;

            return Convert.ToString(value, GridCopyCulture) ?? string.Empty;
        }

        // TSV escaping so tabs/newlines inside cell values do not break the row/column structure.
        private static string EscapeForClipboard(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Only values containing a tab, a line break or a quote get wrapped. The wrapping puts
            // quotes around the value and doubles any quote inside it, so a"b becomes "a""b".
            if (!(value.Contains('\t') || value.Contains('\n') || value.Contains('\r') || value.Contains('"')))
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private void OnPlanAuditClick(object sender, RoutedEventArgs e)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                StatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            List<PlanAuditEntry> loaded = LoadPlanAuditEntries(doc);
            Dictionary<string, string> teamAliases = LoadPlanAuditTeamAliases(doc);
            Dictionary<string, string> localAliases = LoadPlanAuditLocalTeamAliases();
            // A local alias overrides the document one only when it is not blank, so a blank local
            // entry never hides a document alias.
            Dictionary<string, string> activeAliases = MergePlanAuditTeamAliases(teamAliases, localAliases);

            PlanAuditWindow window = new(loaded, activeAliases)
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog blocks until the window closes, so every result below is read after the
            // user has finished.
            window.ShowDialog();

            if (window.HasAliasChanges)
            {
                // The document map only gains codes it lacks and never loses or overwrites one
                // here. For example, with document A→Alpha and an edit A→Beta, the document keeps
                // Alpha, the local store gets Beta, and the next merge shows Beta.
                Dictionary<string, string> edited = SanitizePlanAliasMap(window.TeamAliases);
                Dictionary<string, string> mergedDocAliases = new(teamAliases, StringComparer.OrdinalIgnoreCase);

                foreach (KeyValuePair<string, string> kv in edited)
                {
                    if (!mergedDocAliases.ContainsKey(kv.Key))
                        mergedDocAliases[kv.Key] = kv.Value;
                }

                // In the local store, a blank edited alias removes the code, so the document value
                // shows again on the next merge; any other value overwrites the old one.
                Dictionary<string, string> editedLocal = new(localAliases, StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> kv in edited)
                {
                    if (string.IsNullOrWhiteSpace(kv.Value))
                        editedLocal.Remove(kv.Key);
                    else
                        editedLocal[kv.Key] = kv.Value;
                }

                SavePlanAuditTeamAliases(doc, mergedDocAliases);
                SavePlanAuditLocalTeamAliases(editedLocal);
            }

            // Alias-only edits update the status and return here without rewriting the audit list.
            if (!window.HasChanges)
            {
                if (window.HasAliasChanges)
                    StatusTextBlock.Text = $"Alias de equipos (planos) actualizados: {window.TeamAliases.Count}.";
                return;
            }

            // Replaces the whole stored list with the window's items, so records removed in the
            // window are gone from the document.
            SavePlanAuditEntries(doc, window.AuditItems);

            if (window.HasAliasChanges)
                StatusTextBlock.Text = $"Auditoria de planos actualizada: {window.AuditItems.Count} registro(s) | Alias:{window.TeamAliases.Count}.";
            else
                StatusTextBlock.Text = $"Auditoria de planos actualizada: {window.AuditItems.Count} registro(s).";
        }

        /// <summary>
        /// Ignores a null document or a blank action. Each call reloads, appends and reserializes
        /// the full list. If the stored JSON cannot be read, the load yields an empty list, and the
        /// save then writes a list holding only this record.
        /// </summary>
        internal static void AppendPlanAuditEntry(
            RhinoDoc doc,
            Guid objectId,
            string pieceName,
            string planPath,
            string action,
            int? versionBefore = null,
            int? versionAfter = null,
            string? details = null)
        {
            if (doc is null || string.IsNullOrWhiteSpace(action))
                return;

            List<PlanAuditEntry> entries = LoadPlanAuditEntries(doc);
            // A blank piece name is stored as "(sin nombre)". A null path or details is stored as
            // empty text. The timestamp is in UTC.
            entries.Add(new PlanAuditEntry
            {
                AuditId = Guid.NewGuid(),
                TimestampUtc = DateTime.UtcNow,
                ObjectId = objectId,
                PieceName = string.IsNullOrWhiteSpace(pieceName) ? "(sin nombre)" : pieceName.Trim(),
                PlanPath = planPath?.Trim() ?? string.Empty,
                Action = action.Trim(),
                VersionBefore = versionBefore,
                VersionAfter = versionAfter,
                Details = details ?? string.Empty,
                UserName = Environment.UserName ?? string.Empty,
                MachineName = Environment.MachineName ?? string.Empty,
            });

            SavePlanAuditEntries(doc, entries);
        }

        /// <summary>
        /// A missing or blank value, JSON null, and a parse failure all give an empty list, so
        /// callers never receive null.
        /// </summary>
        private static List<PlanAuditEntry> LoadPlanAuditEntries(RhinoDoc doc)
        {
            string raw = doc.Strings.GetValue(PlanAuditKey);
            if (string.IsNullOrWhiteSpace(raw))
                return new List<PlanAuditEntry>();

            try
            {
                List<PlanAuditEntry>? parsed = JsonSerializer.Deserialize<List<PlanAuditEntry>>(raw);
                return parsed is null ? new List<PlanAuditEntry>() : parsed;
            }
            catch
            {
                return new List<PlanAuditEntry>();
            }
        }

        private static void SavePlanAuditEntries(RhinoDoc doc, IReadOnlyList<PlanAuditEntry> entries)
        {
            // An empty list deletes the key instead of storing "[]", so an empty log and an absent
            // log read the same.
            if (entries.Count == 0)
            {
                doc.Strings.Delete(PlanAuditKey);
                return;
            }

            string json = JsonSerializer.Serialize(entries);
            doc.Strings.SetString(PlanAuditKey, json);
        }

        /// <summary>
        /// Drops entries with a blank code and trims codes. For codes that differ only in case, the
        /// alias of the last such entry wins: [a→X, A→Y] gives a→Y, with the key taken from the
        /// first entry. Aliases are not trimmed here; the merge trims them later.
        /// </summary>
        private static Dictionary<string, string> LoadPlanAuditTeamAliases(RhinoDoc doc)
        {
            string raw = doc.Strings.GetValue(PlanAuditTeamAliasesKey);
            if (string.IsNullOrWhiteSpace(raw))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                List<PlanAuditTeamAliasEntry>? parsed = JsonSerializer.Deserialize<List<PlanAuditTeamAliasEntry>>(raw);
                return (parsed ?? new List<PlanAuditTeamAliasEntry>())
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
        /// Returns an empty map when there is no plugin instance, no settings, no stored text, or
        /// the JSON fails to parse. Unlike the document loader, it trims aliases here.
        /// </summary>
        private static Dictionary<string, string> LoadPlanAuditLocalTeamAliases()
        {
            try
            {
                PersistentSettings? settings = NorviLinPlugin.Instance?.Settings;
                if (settings is null)
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                string raw = settings.GetString(PlanAuditLocalTeamAliasesSettingsKey, string.Empty);
                if (string.IsNullOrWhiteSpace(raw))
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                List<PlanAuditTeamAliasEntry>? parsed = JsonSerializer.Deserialize<List<PlanAuditTeamAliasEntry>>(raw);
                return (parsed ?? new List<PlanAuditTeamAliasEntry>())
                    .Where(item => !string.IsNullOrWhiteSpace(item.Code))
                    .GroupBy(item => item.Code.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => string.IsNullOrWhiteSpace(group.Last().Alias) ? string.Empty : group.Last().Alias.Trim(),
                        StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Drops blank codes and sorts by code case-insensitively. Any exception is swallowed, so a
        /// failed write leaves the previous settings value in place without notice.
        /// </summary>
        private static void SavePlanAuditLocalTeamAliases(IReadOnlyDictionary<string, string> aliases)
        {
            try
            {
                PersistentSettings? settings = NorviLinPlugin.Instance?.Settings;
                if (settings is null)
                    return;

                List<PlanAuditTeamAliasEntry> payload = aliases
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                    .Select(pair => new PlanAuditTeamAliasEntry
                    {
                        Code = pair.Key.Trim(),
                        Alias = string.IsNullOrWhiteSpace(pair.Value) ? string.Empty : pair.Value.Trim(),
                    })
                    .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // An empty map writes empty text rather than removing the setting; the loader
                // treats that the same as no aliases.
                if (payload.Count == 0)
                {
                    settings.SetString(PlanAuditLocalTeamAliasesSettingsKey, string.Empty);
                    return;
                }

                string raw = JsonSerializer.Serialize(payload);
                settings.SetString(PlanAuditLocalTeamAliasesSettingsKey, raw);
            }
            catch
            {
            }
        }

        private static Dictionary<string, string> MergePlanAuditTeamAliases(
            IReadOnlyDictionary<string, string> docAliases,
            IReadOnlyDictionary<string, string> localAliases)
        {
            // Both inputs are sanitized first, so the merged map has trimmed, case-insensitive
            // keys whichever store they came from.
            Dictionary<string, string> merged = SanitizePlanAliasMap(docAliases);

            foreach (KeyValuePair<string, string> pair in SanitizePlanAliasMap(localAliases))
            {
                if (!string.IsNullOrWhiteSpace(pair.Value))
                    merged[pair.Key] = pair.Value;
            }

            return merged;
        }

        /// <summary>
        /// Trims keys and values, skips blank keys, and keeps blank values as empty strings. Keys
        /// that differ only in case or surrounding spaces collapse to one, and the later one in
        /// enumeration order wins.
        /// </summary>
        private static Dictionary<string, string> SanitizePlanAliasMap(IReadOnlyDictionary<string, string> aliases)
        {
            Dictionary<string, string> clean = new(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in aliases)
            {
                if (string.IsNullOrWhiteSpace(pair.Key))
                    continue;

                string key = pair.Key.Trim();
                string value = string.IsNullOrWhiteSpace(pair.Value) ? string.Empty : pair.Value.Trim();
                clean[key] = value;
            }

            return clean;
        }

        private static void SavePlanAuditTeamAliases(RhinoDoc doc, IReadOnlyDictionary<string, string> aliases)
        {
            // The count is checked before blank keys are filtered, so a map holding only blank
            // keys is saved as an empty JSON array rather than deleted.
            if (aliases.Count == 0)
            {
                doc.Strings.Delete(PlanAuditTeamAliasesKey);
                return;
            }

            List<PlanAuditTeamAliasEntry> payload = aliases
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .Select(pair => new PlanAuditTeamAliasEntry
                {
                    Code = pair.Key.Trim(),
                    Alias = string.IsNullOrWhiteSpace(pair.Value) ? string.Empty : pair.Value.Trim(),
                })
                .OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
                .ToList();

            string json = JsonSerializer.Serialize(payload);
            doc.Strings.SetString(PlanAuditTeamAliasesKey, json);
        }

    }
}
