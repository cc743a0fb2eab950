/*
 * Keeps an audit trail of advance-status changes as JSON in the Rhino document's string table, and
 * lets the user review it. The click handler loads the entries and two alias sets (one shared in
 * the document, one local), shows the audit window, and writes aliases and entries back only when
 * the window reports changes. AppendAdvanceAuditEntry loads the whole list, adds one stamped entry
 * and saves the list again, taking a per-object version from a version map.
 * AuditAdvanceHistoryChanges compares two history lists index by index and appends one audit entry
 * for each index that differs, was removed or was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviLin.UI.Models;
using NorviLin.UI.Rendering;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel
{
    /// <summary>
    /// Document string-table key for the JSON array of audit entries; SaveAdvanceAuditEntries
    /// deletes the key when the list is empty instead of storing an empty array.
    /// </summary>
    private const string AdvanceAuditKey = "NorviLin.Advance.Audit";
    private const string AdvanceAuditVersionKey = "NorviLin.Advance.Audit.VersionMap";
    private const string AdvanceAuditTeamAliasesKey = "NorviLin.Advance.Audit.TeamAliases";
    private const string AdvanceAuditLocalTeamAliasesSettingsKey = "NorviLin.AdvanceAudit.TeamAliases.Local";

    private void OnAdvanceAuditClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            StatusTextBlock.Text = "No hay documento activo en Rhino.";
            return;
        }

        var entries = LoadAdvanceAuditEntries(doc);
        var sharedAliases = LoadAdvanceAuditTeamAliases(doc);
        var localAliases = LoadAdvanceAuditLocalTeamAliases();
        var mergedAliases = MergeAdvanceAuditTeamAliases(sharedAliases, localAliases);
        var window = new UI.Windows.AdvanceAuditWindow(entries, mergedAliases)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        window.ShowDialog();

        if (window.HasAliasChanges)
        {
            var editedAliases = SanitizeAliasMap(window.TeamAliases);
            // Edited aliases only add keys that are missing from the shared map and never
            // overwrite one already there: shared {A:"Norte"} plus edits {A:"Sur", B:"Este"} saves
            // {A:"Norte", B:"Este"}.
            var sharedPayload = new Dictionary<string, string>(sharedAliases, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in editedAliases)
            {
                if (!sharedPayload.ContainsKey(pair.Key))
                {
                    // First local/offline alias becomes shared mapping for the rest of clients.
                    sharedPayload[pair.Key] = pair.Value;
                }
            }

            // The local map takes every edited value, and a blank value removes the key rather
            // than storing an empty alias.
            var localPayload = new Dictionary<string, string>(localAliases, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in editedAliases)
            {
                if (string.IsNullOrWhiteSpace(pair.Value))
                {
                    localPayload.Remove(pair.Key);
                    continue;
                }

                localPayload[pair.Key] = pair.Value;
            }

            SaveAdvanceAuditTeamAliases(doc, sharedPayload);
            SaveAdvanceAuditLocalTeamAliases(localPayload);
        }

        // Entries are saved only when the window reports entry changes; an edit that touches only
        // aliases updates the status text and returns here.
        if (!window.HasChanges)
        {
            if (window.HasAliasChanges)
            {
                StatusTextBlock.Text = $"Alias de equipos actualizados: {window.TeamAliases.Count}.";
            }

            return;
        }

        SaveAdvanceAuditEntries(doc, window.AuditItems);
        if (window.HasAliasChanges)
        {
            StatusTextBlock.Text = $"Auditoria actualizada: {window.AuditItems.Count} registro(s) | Alias:{window.TeamAliases.Count}.";
        }
        else
        {
            StatusTextBlock.Text = $"Auditoria actualizada: {window.AuditItems.Count} registro(s).";
        }
    }

    /// <summary>
    /// Each call reloads the full list from the document, appends a single entry and serializes the
    /// whole list back, so the cost grows with the size of the audit.
    /// </summary>
    private void AppendAdvanceAuditEntry(
        RhinoDoc doc,
        Guid objectId,
        string objectName,
        string action,
        AdvanceStatus? fromStatus = null,
        AdvanceStatus? toStatus = null,
        string? notes = null,
        string? observations = null)
    {
        // A null document or a blank action records nothing.
        if (doc is null || string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        var safeName = string.IsNullOrWhiteSpace(objectName) ? "(sin nombre)" : objectName.Trim();
        // An empty object id gets version 0 and never touches the version map, so no map entry is
        // created for it.
        var version = objectId == Guid.Empty
            ? 0
            : ResolveAdvanceVersion(doc, objectId, safeName);
        var entries = LoadAdvanceAuditEntries(doc);
        entries.Add(new AdvanceAuditEntry
        {
            AuditId = Guid.NewGuid(),
            TimestampUtc = DateTime.UtcNow,
            ObjectId = objectId,
            ObjectName = safeName,
            Version = version,
            Action = action,
            FromStatus = fromStatus.HasValue ? AdvanceStatusToLabel(fromStatus.Value) : string.Empty,
            ToStatus = toStatus.HasValue ? AdvanceStatusToLabel(toStatus.Value) : string.Empty,
            Notes = notes ?? string.Empty,
            Observations = observations ?? string.Empty,
            UserName = Environment.UserName ?? string.Empty,
            MachineName = Environment.MachineName ?? string.Empty
        });
        SaveAdvanceAuditEntries(doc, entries);
    }

    /// <summary>
    /// Pairs are matched by position, not by identity. Inserting one history entry at the front
    /// makes every later pair differ, so each shifted index is logged as edited and the last index
    /// is logged as added.
    /// </summary>
    private void AuditAdvanceHistoryChanges(
        RhinoDoc doc,
        Guid objectId,
        string objectName,
        IReadOnlyList<AdvanceHistoryEntry>? previousHistory,
        IReadOnlyList<AdvanceHistoryEntry> updatedHistory)
    {
        if (doc is null)
        {
            return;
        }

        var before = previousHistory ?? Array.Empty<AdvanceHistoryEntry>();
        var after = updatedHistory ?? Array.Empty<AdvanceHistoryEntry>();
        // The loop runs to the longer list. Indexes past the end of the shorter list are removals
        // when only the old entry exists, or additions when only the new one does.
        var max = Math.Max(before.Count, after.Count);

        for (var i = 0; i < max; i++)
        {
            var hasBefore = i < before.Count;
            var hasAfter = i < after.Count;

            if (hasBefore && hasAfter)
            {
                var oldEntry = before[i];
                var newEntry = after[i];
                if (HistoryEntryEquals(oldEntry, newEntry))
                {
                    continue;
                }

                var oldNotes = oldEntry.Notes ?? string.Empty;
                var newNotes = newEntry.Notes ?? string.Empty;
                var notesChanged = !string.Equals(oldNotes, newNotes, StringComparison.Ordinal);
                // A change is treated as notes-only when the status is equal and the dates are the
                // same moment. Any other difference falls through to the generic edit entry below.
                var onlyNotesChanged = notesChanged
                    && oldEntry.Status == newEntry.Status
                    && IsSameMoment(oldEntry.Date, newEntry.Date);

                if (onlyNotesChanged)
                {
                    AppendAdvanceAuditEntry(
                        doc,
                        objectId,
                        objectName,
                        "Cambio en observaciones",
                        oldEntry.Status,
                        newEntry.Status,
                        BuildObservationChangeNotes(oldNotes, newNotes),
                        newNotes);
                    continue;
                }

                // Status or date changes are logged with both dates and both notes, and the new
                // notes go into the observations field.
                AppendAdvanceAuditEntry(
                    doc,
                    objectId,
                    objectName,
                    "Historial editado",
                    oldEntry.Status,
                    newEntry.Status,
                    BuildHistoryDiffNotes(oldEntry, newEntry),
                    newEntry.Notes);
                continue;
            }

            if (hasBefore)
            {
                var oldEntry = before[i];
                AppendAdvanceAuditEntry(
                    doc,
                    objectId,
                    objectName,
                    "Historial eliminado",
                    oldEntry.Status,
                    null,
                    BuildHistoryEntryNotes(oldEntry),
                    oldEntry.Notes);
                continue;
            }

            if (hasAfter)
            {
                var newEntry = after[i];
                AppendAdvanceAuditEntry(
                    doc,
                    objectId,
                    objectName,
                    "Historial agregado",
                    null,
                    newEntry.Status,
                    BuildHistoryEntryNotes(newEntry),
                    newEntry.Notes);
            }
        }
    }

    private static string BuildHistoryEntryNotes(AdvanceHistoryEntry entry)
    {
        // Dates are formatted to whole seconds, so a difference of less than a second does not
        // show in the text.
        return $"Fecha:{entry.Date:yyyy-MM-dd HH:mm:ss} Notes:{entry.Notes ?? string.Empty}";
    }

    private static string BuildHistoryDiffNotes(AdvanceHistoryEntry before, AdvanceHistoryEntry after)
    {
        return $"Antes({before.Date:yyyy-MM-dd HH:mm:ss}|{before.Notes ?? string.Empty}) -> Despues({after.Date:yyyy-MM-dd HH:mm:ss}|{after.Notes ?? string.Empty})";
    }

    private static string BuildObservationChangeNotes(string oldNotes, string newNotes)
    {
        return $"Observaciones: \"{oldNotes}\" -> \"{newNotes}\"";
    }

    private static List<AdvanceAuditEntry> LoadAdvanceAuditEntries(RhinoDoc doc)
    {
        var raw = doc.Strings.GetValue(AdvanceAuditKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new List<AdvanceAuditEntry>();
        }

        // Malformed JSON or a null result gives an empty list, so the next append saves a list
        // that holds only the new entry.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<AdvanceAuditEntry>>(raw) ?? new List<AdvanceAuditEntry>();
        }
        catch
        {
            return new List<AdvanceAuditEntry>();
        }
    }

    private static void SaveAdvanceAuditEntries(RhinoDoc doc, IReadOnlyList<AdvanceAuditEntry> entries)
    {
        if (entries.Count == 0)
        {
            doc.Strings.Delete(AdvanceAuditKey);
            return;
        }

        var payload = System.Text.Json.JsonSerializer.Serialize(entries);
        doc.Strings.SetString(AdvanceAuditKey, payload);
    }

    /// <summary>
    /// For a known object id this returns the stored version, with a floor of 1, and first
    /// refreshes the stored name if it has changed. For a new id it takes one more than the highest
    /// version among entries whose name matches without regard to case. For example, "Muro" entries
    /// at versions 1 and 2 give a new "muro" object version 3.
    /// </summary>
    private static int ResolveAdvanceVersion(RhinoDoc doc, Guid objectId, string objectName)
    {
        var map = LoadAdvanceVersionMap(doc);
        var existing = map.FirstOrDefault(item => item.ObjectId == objectId);
        if (existing is not null)
        {
            // A rename is saved right away even though the version stays the same, so later
            // lookups by name see the current name.
            if (!string.IsNullOrWhiteSpace(objectName) && !string.Equals(existing.ObjectName, objectName, StringComparison.Ordinal))
            {
                existing.ObjectName = objectName;
                SaveAdvanceVersionMap(doc, map);
            }

            return Math.Max(existing.Version, 1);
        }

        // DefaultIfEmpty(0) means the first object with a given name gets version 1 instead of Max
        // failing on an empty sequence.
        var nextVersion = map
            .Where(item => string.Equals(item.ObjectName, objectName, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Version)
            .DefaultIfEmpty(0)
            .Max() + 1;

        map.Add(new AdvanceAuditVersionEntry
        {
            ObjectId = objectId,
            ObjectName = objectName,
            Version = nextVersion
        });
        SaveAdvanceVersionMap(doc, map);
        return nextVersion;
    }
}
