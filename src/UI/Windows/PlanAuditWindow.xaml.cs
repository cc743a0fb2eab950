/*
 * Shows the plan audit entries newest first, replacing each machine name with its team alias, and
 * lets the user edit those aliases through the advance-audit teams dialog. An administrator can
 * delete rows once a hidden key sequence is entered. Key handling runs as a small state machine:
 * count the trigger presses, then collect digits, then stay unlocked, where Delete or the delete
 * button removes the selected rows. The entry list and the alias map belong to the window, which
 * exposes them through AuditItems, TeamAliases, HasChanges and HasAliasChanges. ApplyTeamAliases
 * refreshes the display names, the delete button's visibility and the status line after each
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorviLin.UI.Models;

namespace NorviLin.UI.Windows;

// Registro de auditoria de planos y alias de los equipos que lo escribieron; el administrador puede eliminar
// filas con la misma clave que la auditoria de avance (Shift+* tres veces, clave, Enter).
public sealed partial class PlanAuditWindow : Window
{
    /// <summary>
    /// Sorted newest first once at construction; the grid is bound to this list itself, so removals
    /// only show after Items.Refresh.
    /// </summary>
    private readonly List<PlanAuditEntry> _items;
    private readonly Dictionary<string, string> _teamAliases;
    private string _unlockBuffer = string.Empty;
    private bool _adminUnlocked;
    private bool _pendingDeleteRequest;
    private int _unlockTriggerCount;

    public PlanAuditWindow(IEnumerable<PlanAuditEntry> entries, IReadOnlyDictionary<string, string> teamAliases)
    {
        InitializeComponent();
        _items = entries.OrderByDescending(item => item.TimestampUtc).ToList();
        // Copied with case-insensitive keys, so machine names that differ only in case share one
        // alias, and the dictionary passed in is left unchanged.
        _teamAliases = new Dictionary<string, string>(teamAliases, StringComparer.OrdinalIgnoreCase);
        ApplyTeamAliases();
        AuditGrid.ItemsSource = _items;
    }

    public IReadOnlyList<PlanAuditEntry> AuditItems => _items;

    public IReadOnlyDictionary<string, string> TeamAliases => _teamAliases;

    public bool HasChanges { get; private set; }

    public bool HasAliasChanges { get; private set; }

    private void OnTeamsClick(object sender, RoutedEventArgs e)
    {
        // Every row's machine name is passed to the dialog, duplicates included, with an empty
        // string for rows that have no name.
        var codes = _items.Select(item => item.MachineName ?? string.Empty).ToList();
        var teamDialog = new AdvanceAuditTeamsWindow(codes, _teamAliases) { Owner = this };
        if (teamDialog.ShowDialog() != true)
            return;

        // The dialog's Aliases replace the whole map, so any alias it does not return is dropped.
        _teamAliases.Clear();
        foreach (var pair in teamDialog.Aliases)
            _teamAliases[pair.Key] = pair.Value;

        HasAliasChanges = true;
        ApplyTeamAliases();
        AuditGrid.Items.Refresh();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (_adminUnlocked)
            DeleteSelectedRows();
    }

    private void DeleteSelectedRows()
    {
        var toDelete = AuditGrid.SelectedItems.OfType<PlanAuditEntry>().ToList();
        if (toDelete.Count == 0)
        {
            AuditStatusTextBlock.Text = "No hay filas seleccionadas para eliminar.";
            return;
        }

        // Rows are removed only from this window's list; HasChanges tells whoever reads AuditItems
        // that the list now differs from the entries given.
        _items.RemoveAll(toDelete.Contains);
        HasChanges = true;
        AuditGrid.Items.Refresh();
        ApplyTeamAliases();
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Esc cancels any unlock in progress and swallows the key; when there is nothing to
            // cancel, the key is left unhandled.
            if (_pendingDeleteRequest || _unlockBuffer.Length > 0 || _unlockTriggerCount > 0)
            {
                _pendingDeleteRequest = false;
                _unlockBuffer = string.Empty;
                _unlockTriggerCount = 0;
                ApplyTeamAliases();
                e.Handled = true;
            }

            return;
        }

        // Stage one counts Shift+8 or Shift+numpad-* presses. Any other key except Shift itself
        // resets the count, so the presses must come in a row, though releasing and pressing Shift
        // again between them does not break the run.
        if (!_adminUnlocked && !_pendingDeleteRequest)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && (e.Key == Key.D8 || e.Key == Key.Multiply))
            {
                if (++_unlockTriggerCount >= AdvanceAuditWindow.AdminUnlockTriggerRequiredCount)
                {
                    _pendingDeleteRequest = true;
                    _unlockTriggerCount = 0;
                    AuditStatusTextBlock.Text = "Ingreso de clave activo.";
                }

                e.Handled = true;
            }
            else if (e.Key != Key.LeftShift && e.Key != Key.RightShift)
            {
                _unlockTriggerCount = 0;
            }

            return;
        }

        // Nothing sets the window back to locked, so once unlocked it stays unlocked for the
        // window's lifetime.
        if (_adminUnlocked && e.Key == Key.Delete)
        {
            DeleteSelectedRows();
            e.Handled = true;
            return;
        }

        if (!_pendingDeleteRequest)
            return;

        if (e.Key == Key.Enter)
        {
            // Enter checks the whole buffer; a wrong code keeps the window locked and sends entry
            // back to the trigger stage.
            _adminUnlocked = string.Equals(_unlockBuffer, AdvanceAuditWindow.AdminUnlockCode, StringComparison.Ordinal);
            _pendingDeleteRequest = false;
            _unlockBuffer = string.Empty;
            ApplyTeamAliases();
            if (!_adminUnlocked)
                AuditStatusTextBlock.Text = "Clave invalida.";
            e.Handled = true;
            return;
        }

        // Keys that KeyToDigit does not map are ignored and do not end digit entry.
        if (AdvanceAuditWindow.KeyToDigit(e.Key) is not { } digit)
            return;

        // Only the last code-length digits are kept, so a mistyped leading digit drops off: for a
        // code of n digits, typing n+1 keeps the last n.
        _unlockBuffer += digit;
        if (_unlockBuffer.Length > AdvanceAuditWindow.AdminUnlockCode.Length)
            _unlockBuffer = _unlockBuffer[^AdvanceAuditWindow.AdminUnlockCode.Length..];
        // A matching buffer unlocks at once, without waiting for Enter.
        if (string.Equals(_unlockBuffer, AdvanceAuditWindow.AdminUnlockCode, StringComparison.Ordinal))
        {
            _adminUnlocked = true;
            _pendingDeleteRequest = false;
            ApplyTeamAliases();
            return;
        }

        // Only the number of digits typed is shown, masked as asterisks.
        AuditStatusTextBlock.Text = $"Clave ingresada: {new string('*', _unlockBuffer.Length)} | Enter confirma | Esc cancela";
        e.Handled = true;
    }

    private void ApplyTeamAliases()
    {
        foreach (var item in _items)
        {
            // An alias is used only when it is not blank, and it is shown trimmed; otherwise the
            // raw machine name, or an empty string, is shown.
            item.MachineDisplay = !string.IsNullOrWhiteSpace(item.MachineName) &&
                                  _teamAliases.TryGetValue(item.MachineName, out var alias) &&
                                  !string.IsNullOrWhiteSpace(alias)
                ? alias.Trim()
                : item.MachineName ?? string.Empty;
        }

        // This also overwrites the status line, which is why any message meant to outlive it is
        // set after the call.
        AuditDeleteButton.Visibility = _adminUnlocked ? Visibility.Visible : Visibility.Collapsed;
        AuditStatusTextBlock.Text = $"{_items.Count} registro(s) | Alias: {_teamAliases.Count}";
    }
}
