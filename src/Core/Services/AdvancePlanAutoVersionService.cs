/*
 * Watches Rhino commands and offers to raise a plan's version when a Print, Export or PrintLayout
 * command rewrites tracked files. When one of those commands begins, OnBeginCommand arms the
 * service: it records the document serial, the command name and a path-to-write-time snapshot from
 * CalsavexPanel. OnEndCommand takes that armed state and resets it, then continues only for a
 * successful run of the same command. It takes a second snapshot, compares the two, and asks the
 * user per changed path before calling CalsavexPanel to increment. Initialize must run before
 * anything is detected, and Shutdown unsubscribes and clears the armed state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorviLin.UI.Panels;
using Rhino;
using Rhino.Commands;

namespace NorviLin.Core.Services;

internal static class AdvancePlanAutoVersionService
{
    /// <summary>
    /// Guards the subscription flag and the three armed fields, so the begin and end handlers and
    /// Initialize/Shutdown see them updated together.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static bool _isInitialized;
    /// <summary>
    /// Zero means nothing is armed; OnEndCommand returns at once in that case.
    /// </summary>
    private static uint _armedDocSerial;
    private static string _armedCommandName = string.Empty;
    /// <summary>
    /// Snapshot taken at command start, keyed by file path with case-insensitive comparison.
    /// </summary>
    private static Dictionary<string, DateTime> _beforeWriteTimes = new(StringComparer.OrdinalIgnoreCase);

    public static void Initialize()
    {
        lock (SyncRoot)
        {
            // Prevents subscribing the handlers twice, which would run each detection and prompt
            // twice per command.
            if (_isInitialized)
                return;

            Command.BeginCommand += OnBeginCommand;
            Command.EndCommand += OnEndCommand;
            _isInitialized = true;
        }
    }

    public static void Shutdown()
    {
        lock (SyncRoot)
        {
            if (!_isInitialized)
                return;

            Command.BeginCommand -= OnBeginCommand;
            Command.EndCommand -= OnEndCommand;
            _isInitialized = false;
            _armedDocSerial = 0;
            _armedCommandName = string.Empty;
            _beforeWriteTimes.Clear();
        }
    }

    private static void OnBeginCommand(object? sender, CommandEventArgs e)
    {
        if (!IsPdfOutputCommand(e.CommandEnglishName))
            return;

        var doc = e.Document ?? RhinoDoc.ActiveDoc;
        if (doc is null)
            return;

        lock (SyncRoot)
        {
            // A second matching command starting before the first ends overwrites this state, so
            // only one arming exists at a time.
            _armedDocSerial = doc.RuntimeSerialNumber;
            _armedCommandName = e.CommandEnglishName ?? string.Empty;
            _beforeWriteTimes = CalsavexPanel.CaptureAdvancePlanWriteTimes(doc);
        }
    }

    private static void OnEndCommand(object? sender, CommandEventArgs e)
    {
        Dictionary<string, DateTime> before;
        uint armedDocSerial;
        string armedCommand;

        lock (SyncRoot)
        {
            if (_armedDocSerial == 0)
                return;

            // Copies and resets the state inside the lock, so the dialogs below run without
            // holding it. Each arming is consumed by exactly one end event, even when the command
            // failed or does not match.
            before = _beforeWriteTimes;
            armedDocSerial = _armedDocSerial;
            armedCommand = _armedCommandName;
            _armedDocSerial = 0;
            _armedCommandName = string.Empty;
            _beforeWriteTimes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        }

        if (e.CommandResult != Result.Success)
            return;

        var endedCommand = e.CommandEnglishName ?? string.Empty;
        // The ending command must be the one that armed; for example, arming on Print and ending
        // on Export returns without prompting.
        if (!string.Equals(armedCommand, endedCommand, StringComparison.OrdinalIgnoreCase))
            return;

        var doc = e.Document;
        // If the event carries no document or a different one, the armed document is looked up
        // again by its serial number.
        if (doc is null || doc.RuntimeSerialNumber != armedDocSerial)
            doc = RhinoDoc.FromRuntimeSerialNumber(armedDocSerial);
        if (doc is null)
            return;

        var after = CalsavexPanel.CaptureAdvancePlanWriteTimes(doc);
        var changedPaths = GetChangedPaths(before, after);
        if (changedPaths.Count == 0)
            return;

        // One Yes/No dialog per changed path; answering No skips only that path.
        foreach (var path in changedPaths)
        {
            var answer = MessageBox.Show(
                "El archivo que modificaste se encuentra actualmente en el historial de planos, ¿deseas incrementar versionado?.",
                "Historial Planos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes)
                continue;

            var affected = CalsavexPanel.IncrementAdvancePlanVersionByPath(doc, path, out var backupPath);
            // A count of zero or less means no record was incremented, so nothing is logged.
            if (affected <= 0)
                continue;

            RhinoApp.WriteLine($"Historial Planos: versionado incrementado en {affected} registro(s).");
            if (!string.IsNullOrWhiteSpace(backupPath))
                RhinoApp.WriteLine($"Historial Planos: backup creado en {backupPath}");
        }
    }

    private static bool IsPdfOutputCommand(string? commandEnglishName)
    {
        if (string.IsNullOrWhiteSpace(commandEnglishName))
            return false;

        var cmd = commandEnglishName.Trim();
        return cmd.Equals("Print", StringComparison.OrdinalIgnoreCase)
               || cmd.Equals("Export", StringComparison.OrdinalIgnoreCase)
               || cmd.Equals("PrintLayout", StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> GetChangedPaths(
        IReadOnlyDictionary<string, DateTime> beforeSnapshot,
        IReadOnlyDictionary<string, DateTime> afterSnapshot)
    {
        var changed = new List<string>();
        foreach (var pair in afterSnapshot)
        {
            if (!afterSnapshot.TryGetValue(pair.Key, out var afterTime))
                continue;
            // A path counts as changed when it is new since the first snapshot or its write time
            // moved later. For example, 10:00 before and 10:05 after counts as changed. Paths
            // present only in the first snapshot are ignored.
            if (!beforeSnapshot.TryGetValue(pair.Key, out var beforeTime) || afterTime > beforeTime)
                changed.Add(pair.Key);
        }

        // Removes keys that differ only by case, which can only exist if the after dictionary
        // itself compares case-sensitively.
        return changed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
