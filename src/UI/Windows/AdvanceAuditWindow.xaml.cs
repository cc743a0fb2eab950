/*
 * Shows audit entries in a grid and lets the user filter, export and alias them, with row deletion
 * behind a keyboard unlock. Entries are sorted newest first into an observable collection, and the
 * grid reads them through a default collection view whose predicate, FilterAuditEntry, combines a
 * piece-text filter with criteria taken from selected cells. The filter text box restarts a
 * debounce timer on each change, and the timer fills a suggestion popup. The window's key handler
 * moves through a small state machine: repeated Shift triggers, then digit entry, then an unlocked
 * state that shows the delete button and accepts the Delete key. Callers read AuditItems,
 * TeamAliases, HasChanges and HasAliasChanges after the window closes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NorviLin.Core.Services;
using NorviLin.UI.Models;
using Rhino.ApplicationSettings;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using ApplicationSettings = Rhino.ApplicationSettings;
using Color = System.Drawing.Color;
using DataColumn = System.Data.DataColumn;
using DataTable = System.Data.DataTable;
using KeyboardKey = System.Windows.Input.Key;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace NorviLin.UI.Windows;

public sealed partial class AdvanceAuditWindow : Window
{
    /// <summary>
    /// How finely a selected Fecha cell groups timestamps; BuildDateCriterionKey turns each value
    /// into a key of matching precision.
    /// </summary>
    private enum DateFilterGranularity
    {
        Hour,
        Day,
        Week,
        Month,
        Year
    }

    /// <summary>
    /// Digit string compared ordinally with the typed buffer; its length also caps how many digits
    /// the buffer keeps.
    /// </summary>
    internal const string AdminUnlockCode = "001058076";
    /// <summary>
    /// Number of Shift+8 or Shift+Multiply presses in a row that TryRegisterUnlockTrigger must
    /// count before digit entry starts.
    /// </summary>
    internal const int AdminUnlockTriggerRequiredCount = 3;
    /// <summary>
    /// Backing list for the grid, newest first after construction; removing from it removes rows
    /// from the grid and the view.
    /// </summary>
    private readonly ObservableCollection<AdvanceAuditEntry> _items;
    /// <summary>
    /// Private copy of the caller's aliases, keyed case-insensitively by machine name, so an alias
    /// matches regardless of how a machine name is cased.
    /// </summary>
    private readonly Dictionary<string, string> _teamAliases;
    /// <summary>
    /// Default view over _items; calling Refresh re-runs FilterAuditEntry on every entry.
    /// </summary>
    private readonly ICollectionView _auditView;
    /// <summary>
    /// Debounce for suggestions: each text change restarts it, so RefreshPieceSuggestions runs once
    /// the user pauses typing.
    /// </summary>
    private readonly DispatcherTimer _pieceSuggestionTimer = new();
    /// <summary>
    /// Digits typed while entry is pending; trimmed to the code's length.
    /// </summary>
    private string _unlockBuffer = string.Empty;
    private string _pieceFilterText = string.Empty;
    private bool _selectionFilterActive;
    private bool _adminUnlocked;
    /// <summary>
    /// True between the last trigger press and either Enter, Escape, a match or a deletion.
    /// </summary>
    private bool _pendingDeleteRequest;
    /// <summary>
    /// Set while AcceptFilterSuggestion writes the text box, so that write does not restart the
    /// suggestion timer and reopen the popup.
    /// </summary>
    private bool _suppressSuggestionTextChanged;
    private int _unlockTriggerCount;
    /// <summary>
    /// Column header to allowed values; within a column any value may match, and every column must
    /// match.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _selectionTextCriteria = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Date keys built at _selectionDateGranularity; an entry passes if its own key is in the set.
    /// </summary>
    private readonly HashSet<string> _selectionDateCriteria = new(StringComparer.Ordinal);
    private DateFilterGranularity _selectionDateGranularity = DateFilterGranularity.Day;

    /// <summary>
    /// The view and its filter are assigned before UpdateStatusText, because that method counts
    /// rows through _auditView. ApplyTeamAliases fills MachineDisplay before the first status
    /// count.
    /// </summary>
    public AdvanceAuditWindow(IEnumerable<AdvanceAuditEntry> entries, IReadOnlyDictionary<string, string> teamAliases)
    {
        InitializeComponent();
        ApplyRhinoTheme();

        // The wrapping dictionary applies the case-insensitive comparer and keeps edits from
        // OnTeamsClick out of the caller's dictionary.
        _teamAliases = new Dictionary<string, string>(teamAliases, StringComparer.OrdinalIgnoreCase);
        _items = new ObservableCollection<AdvanceAuditEntry>(entries.OrderByDescending(item => item.TimestampUtc));
        AuditGrid.ItemsSource = _items;
        _auditView = CollectionViewSource.GetDefaultView(AuditGrid.ItemsSource);
        _auditView.Filter = FilterAuditEntry;
        _pieceSuggestionTimer.Interval = TimeSpan.FromMilliseconds(500);
        _pieceSuggestionTimer.Tick += (_, _) => RefreshPieceSuggestions();
        ApplyTeamAliases();
        UpdateStatusText();
    }

    /// <summary>
    /// Builds a new list on each read, in the collection's current order, so callers get a snapshot
    /// that later deletions do not change.
    /// </summary>
    public IReadOnlyList<AdvanceAuditEntry> AuditItems => _items.ToList();

    public IReadOnlyDictionary<string, string> TeamAliases => _teamAliases;

    /// <summary>
    /// Set by DeleteSelectedRows once at least one entry has been removed.
    /// </summary>
    public bool HasChanges { get; private set; }

    /// <summary>
    /// Set when the teams dialog is confirmed, even if the aliases it returns are the same as
    /// before.
    /// </summary>
    public bool HasAliasChanges { get; private set; }

    /// <summary>
    /// Gathers targets from full-row selection, from cell selection and, as a last resort, from
    /// SelectedItem, so deletion works in either grid selection mode. The HashSet removes each
    /// entry once even when it appears in several sources. Entries are collected before any
    /// removal, so the grid's selection collections are not enumerated while removals change them.
    /// A successful delete also clears any partial unlock entry but keeps the window unlocked.
    /// </summary>
    private void DeleteSelectedRows()
    {
        var toDelete = new HashSet<AdvanceAuditEntry>();

        foreach (var entry in AuditGrid.SelectedItems.Cast<AdvanceAuditEntry>())
        {
            toDelete.Add(entry);
        }

        foreach (var cellInfo in AuditGrid.SelectedCells)
        {
            if (cellInfo.Item is AdvanceAuditEntry entry)
            {
                toDelete.Add(entry);
            }
        }

        if (toDelete.Count == 0 && AuditGrid.SelectedItem is AdvanceAuditEntry selectedItemEntry)
        {
            toDelete.Add(selectedItemEntry);
        }

        // Nothing selected: the status line says so and HasChanges is left as it was.
        if (toDelete.Count == 0)
        {
            AuditStatusTextBlock.Text = "No hay filas seleccionadas para eliminar.";
            return;
        }

        foreach (var entry in toDelete)
        {
            _items.Remove(entry);
        }

        HasChanges = true;
        _pendingDeleteRequest = false;
        _unlockBuffer = string.Empty;
        _unlockTriggerCount = 0;
        UpdateStatusText();
    }

    /// <summary>
    /// The delete button is collapsed until unlock, and this guard refuses the click anyway if it
    /// is ever raised while locked.
    /// </summary>
    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (!_adminUnlocked)
        {
            return;
        }

        DeleteSelectedRows();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The dialog receives each machine code once, compared case-insensitively, with blank codes
    /// left out, plus the current alias map. Cancelling leaves aliases and flags untouched.
    /// </summary>
    private void OnTeamsClick(object sender, RoutedEventArgs e)
    {
        var teamDialog = new AdvanceAuditTeamsWindow(
            _items
                .Select(item => item.MachineName ?? string.Empty)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            _teamAliases)
        {
            Owner = this
        };
        if (teamDialog.ShowDialog() != true)
        {
            return;
        }

        // The map is replaced, not merged, so an alias the dialog dropped is removed here as well.
        _teamAliases.Clear();
        foreach (var pair in teamDialog.Aliases)
        {
            _teamAliases[pair.Key] = pair.Value;
        }

        HasAliasChanges = true;
        ApplyTeamAliases();
        // Rows are refreshed so they display the MachineDisplay values that ApplyTeamAliases just
        // rewrote.
        AuditGrid.Items.Refresh();
        UpdateStatusText();
    }

    private void OnFilterClick(object sender, RoutedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Clears both the text filter and the selection criteria, and closes the popup.
    /// _selectionDateGranularity is kept and becomes the default for the next date prompt.
    /// </summary>
    private void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        _pieceFilterText = string.Empty;
        _selectionFilterActive = false;
        _selectionTextCriteria.Clear();
        _selectionDateCriteria.Clear();
        AuditPieceFilterTextBox.Text = string.Empty;
        AuditFilterSuggestionsPopup.IsOpen = false;
        AuditFilterSuggestionsList.ItemsSource = null;
        _auditView.Refresh();
        UpdateStatusText();
    }

    /// <summary>
    /// When the suggestion popup is open with items, OnFilterTextBoxPreviewKeyDown marks Enter as
    /// handled first, so Enter then picks a suggestion and does not apply the filter.
    /// </summary>
    private void OnFilterTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != KeyboardKey.Enter)
        {
            return;
        }

        ApplyFilter();
        e.Handled = true;
    }

    private void OnFilterTextBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSuggestionTextChanged)
        {
            return;
        }

        // Stop then Start resets the interval, so the timer fires 500 ms after the last keystroke,
        // not the first.
        _pieceSuggestionTimer.Stop();
        _pieceSuggestionTimer.Start();
    }

    private void OnFilterTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Navigation keys are taken over only while suggestions are visible; otherwise they reach
        // the text box as usual.
        if (!AuditFilterSuggestionsPopup.IsOpen || AuditFilterSuggestionsList.Items.Count == 0)
        {
            return;
        }

        switch (e.Key)
        {
            case KeyboardKey.Down:
                // Clamped at the last item, so Down on the final suggestion stays there.
                AuditFilterSuggestionsList.SelectedIndex = Math.Min(
                    AuditFilterSuggestionsList.SelectedIndex + 1,
                    AuditFilterSuggestionsList.Items.Count - 1);
                AuditFilterSuggestionsList.ScrollIntoView(AuditFilterSuggestionsList.SelectedItem);
                e.Handled = true;
                break;
            case KeyboardKey.Up:
                // Clamped at zero: from index -1 (no selection), Max(-2, 0) selects the first
                // item.
                AuditFilterSuggestionsList.SelectedIndex = Math.Max(AuditFilterSuggestionsList.SelectedIndex - 1, 0);
                AuditFilterSuggestionsList.ScrollIntoView(AuditFilterSuggestionsList.SelectedItem);
                e.Handled = true;
                break;
            case KeyboardKey.Enter:
            case KeyboardKey.Tab:
                AcceptFilterSuggestion();
                e.Handled = true;
                break;
            case KeyboardKey.Escape:
                AuditFilterSuggestionsPopup.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Mouse click on a suggestion accepts it; handling the event stops the list from also
    /// processing the click.
    /// </summary>
    private void OnFilterSuggestionClick(object sender, MouseButtonEventArgs e)
    {
        AcceptFilterSuggestion();
        e.Handled = true;
    }

    private void OnFilterSuggestionKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is KeyboardKey.Enter or KeyboardKey.Tab)
        {
            AcceptFilterSuggestion();
            e.Handled = true;
            return;
        }

        if (e.Key == KeyboardKey.Escape)
        {
            AuditFilterSuggestionsPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Exports every loaded entry through BuildAuditTable, whatever the active filter. Cancelling
    /// the dialog writes nothing.
    /// </summary>
    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar auditoria de avance",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "auditoria_avance.xlsx"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var table = BuildAuditTable();
        ExportService.WriteXlsxSheets(new Dictionary<string, DataTable>
        {
            ["Auditoria"] = table
        }, dialog.FileName);

    }

    /// <summary>
    /// Lets the user move the window by dragging its header; DragMove is called only while the left
    /// button is down.
    /// </summary>
    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Unlock state machine. Escape cancels any partial trigger or digit entry. While locked and
    /// idle, keys count as triggers. Once unlocked, Delete removes rows. While entry is pending,
    /// digits build the buffer and Enter checks it.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == KeyboardKey.Escape)
        {
            // When nothing is in progress, Escape is not marked handled, so other handlers still
            // receive it.
            if (_pendingDeleteRequest || _unlockBuffer.Length > 0 || _unlockTriggerCount > 0)
            {
                _pendingDeleteRequest = false;
                _unlockBuffer = string.Empty;
                _unlockTriggerCount = 0;
                UpdateStatusText();
                e.Handled = true;
            }

            return;
        }

        // While locked and not entering digits, each key press either counts as a trigger or
        // resets the count.
        if (!_adminUnlocked && !_pendingDeleteRequest)
        {
            var wasUnlockTrigger = TryRegisterUnlockTrigger(e);
            if (wasUnlockTrigger)
            {
                // The counter reaches the required count on the third consecutive trigger, and
                // digit entry starts with an empty buffer.
                if (_unlockTriggerCount >= AdminUnlockTriggerRequiredCount)
                {
                    _pendingDeleteRequest = true;
                    _unlockBuffer = string.Empty;
                    _unlockTriggerCount = 0;
                    AuditStatusTextBlock.Text = "Ingreso de clave activo.";
                }
                // Trigger keys are consumed so the 8 or * does not reach the focused control.
                e.Handled = true;
                return;
            }

            // Shift is excluded because pressing it before each 8, and its auto-repeat, raise
            // their own key events, which would otherwise break the sequence.
            if (e.Key != KeyboardKey.LeftShift && e.Key != KeyboardKey.RightShift)
            {
                _unlockTriggerCount = 0;
            }

            return;
        }

        // With the window unlocked, Delete acts on the grid selection from anywhere in the window.
        if (_adminUnlocked && e.Key == KeyboardKey.Delete)
        {
            DeleteSelectedRows();
            e.Handled = true;
            return;
        }

        // Enter ends digit entry either way: a matching buffer unlocks the window, anything else
        // leaves entry mode and reports an invalid code.
        if (e.Key == KeyboardKey.Enter && _pendingDeleteRequest)
        {
            if (string.Equals(_unlockBuffer, AdminUnlockCode, StringComparison.Ordinal))
            {
                _adminUnlocked = true;
                _pendingDeleteRequest = false;
                _unlockBuffer = string.Empty;
                UpdateStatusText();
            }
            else
            {
                _pendingDeleteRequest = false;
                _unlockBuffer = string.Empty;
                AuditStatusTextBlock.Text = "Clave invalida.";
            }

            e.Handled = true;
            return;
        }

        // Beyond this point only digit entry remains; once unlocked, other keys pass through
        // untouched.
        if (!_pendingDeleteRequest)
        {
            return;
        }

        // Non-digit keys during entry are neither recorded nor handled.
        var digit = KeyToDigit(e.Key);
        if (digit == null)
        {
            return;
        }

        // The buffer is a sliding window over the last N digits, where N is the code's length.
        // Typing N+1 digits drops the first one, so a wrong leading digit needs no restart.
        _unlockBuffer += digit.Value;
        if (_unlockBuffer.Length > AdminUnlockCode.Length)
        {
            _unlockBuffer = _unlockBuffer[^AdminUnlockCode.Length..];
        }

        // An exact match unlocks at once, without Enter. Clearing the pending flag also skips the
        // masked prompt below.
        if (!_adminUnlocked && string.Equals(_unlockBuffer, AdminUnlockCode, StringComparison.Ordinal))
        {
            _adminUnlocked = true;
            _pendingDeleteRequest = false;
            UpdateStatusText();
        }

        if (_pendingDeleteRequest)
        {
            // Shows one asterisk per buffered digit, never the digits themselves.
            AuditStatusTextBlock.Text = $"Clave ingresada: {new string('*', _unlockBuffer.Length)} | Enter confirma | Esc cancela";
            e.Handled = true;
        }
    }

    /// <summary>
    /// Maps top-row and numeric-keypad digit keys to characters by their offset from D0 or NumPad0,
    /// which relies on each range being contiguous in the Key enum. D7 gives 7 and '0' + 7 gives
    /// '7'. Any other key returns null.
    /// </summary>
    internal static char? KeyToDigit(KeyboardKey key)
    {
        if (key is >= KeyboardKey.D0 and <= KeyboardKey.D9)
        {
            return (char)('0' + (key - KeyboardKey.D0));
        }

        if (key is >= KeyboardKey.NumPad0 and <= KeyboardKey.NumPad9)
        {
            return (char)('0' + (key - KeyboardKey.NumPad0));
        }

        return null;
    }

    /// <summary>
    /// Reads the modifier state from the static Keyboard class, not from the event arguments. The
    /// count is capped at the required count, so extra presses cannot push it past that.
    /// </summary>
    private bool TryRegisterUnlockTrigger(KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
        {
            return false;
        }

        var key = e.Key;
        if (key == KeyboardKey.D8 || key == KeyboardKey.Multiply)
        {
            _unlockTriggerCount = Math.Min(AdminUnlockTriggerRequiredCount, _unlockTriggerCount + 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Counts visible rows by enumerating the filtered view. The delete button's visibility is also
    /// set here, so each state change that calls this keeps the button in step with _adminUnlocked.
    /// Pending entry takes priority over the filter text. With 120 entries and 15 passing a filter,
    /// the text is "Reg:15/120 | Filtro activo".
    /// </summary>
    private void UpdateStatusText()
    {
        var visibleCount = _auditView.Cast<object>().Count();
        var hasActiveFilter = !string.IsNullOrWhiteSpace(_pieceFilterText) || _selectionFilterActive;
        AuditDeleteButton.Visibility = _adminUnlocked ? Visibility.Visible : Visibility.Collapsed;
        if (_pendingDeleteRequest)
        {
            AuditStatusTextBlock.Text = $"Reg:{visibleCount}/{_items.Count} | Clave...";
            return;
        }

        AuditStatusTextBlock.Text = hasActiveFilter
            ? $"Reg:{visibleCount}/{_items.Count} | Filtro activo"
            : $"Reg:{visibleCount}";
    }

    /// <summary>
    /// A non-blank alias, trimmed, replaces the raw machine name. A missing or blank alias falls
    /// back to the raw name, and a null name becomes empty, so MachineDisplay is never null.
    /// </summary>
    private void ApplyTeamAliases()
    {
        foreach (var item in _items)
        {
            if (!string.IsNullOrWhiteSpace(item.MachineName) &&
                _teamAliases.TryGetValue(item.MachineName, out var alias) &&
                !string.IsNullOrWhiteSpace(alias))
            {
                item.MachineDisplay = alias.Trim();
                continue;
            }

            item.MachineDisplay = item.MachineName ?? string.Empty;
        }
    }

    private void RefreshPieceSuggestions()
    {
        // Stopping the timer first makes each pause in typing produce a single refresh.
        _pieceSuggestionTimer.Stop();
        var partialFilter = NormalizeFilter(AuditPieceFilterTextBox.Text);
        if (string.IsNullOrWhiteSpace(partialFilter))
        {
            AuditFilterSuggestionsPopup.IsOpen = false;
            AuditFilterSuggestionsList.ItemsSource = null;
            return;
        }

        // An empty result closes the popup, so the user never sees an empty list.
        var suggestions = GetPieceSuggestions(partialFilter);
        if (suggestions.Count == 0)
        {
            AuditFilterSuggestionsPopup.IsOpen = false;
            AuditFilterSuggestionsList.ItemsSource = null;
            return;
        }

        AuditFilterSuggestionsList.ItemsSource = suggestions;
        AuditFilterSuggestionsList.SelectedIndex = 0;
        AuditFilterSuggestionsPopup.IsOpen = true;
    }

    /// <summary>
    /// Scans entries in collection order (newest first after construction) and checks ObjectName
    /// then PieceDisplay. It gathers at most three distinct trimmed values containing the filter,
    /// ignoring case. When two values differ only in case, the first one seen is kept.
    /// </summary>
    private List<string> GetPieceSuggestions(string filter)
    {
        var suggestions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _items)
        {
            foreach (var candidate in new[] { item.ObjectName ?? string.Empty, item.PieceDisplay ?? string.Empty })
            {
                var normalized = NormalizeFilter(candidate);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                if (normalized.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                suggestions.Add(normalized);
                if (suggestions.Count >= 3)
                {
                    return suggestions.ToList();
                }
            }
        }

        return suggestions.ToList();
    }

    private void AcceptFilterSuggestion()
    {
        // Returns without changes when no suggestion is selected.
        if (AuditFilterSuggestionsList.SelectedItem is not string value)
        {
            return;
        }

        // The flag is raised only around the text assignment, so the TextChanged that the
        // assignment fires is ignored.
        _suppressSuggestionTextChanged = true;
        AuditPieceFilterTextBox.Text = value;
        // Puts the caret after the inserted text so further typing appends to it. The filter
        // itself is applied later by Enter or the filter button.
        AuditPieceFilterTextBox.CaretIndex = AuditPieceFilterTextBox.Text.Length;
        _suppressSuggestionTextChanged = false;
        AuditFilterSuggestionsPopup.IsOpen = false;
        AuditPieceFilterTextBox.Focus();
    }

    private void ApplyPieceFilter()
    {
        // Whitespace-only text counts as no filter; otherwise the trimmed text is matched as a
        // substring in FilterAuditEntry.
        _pieceFilterText = string.IsNullOrWhiteSpace(AuditPieceFilterTextBox.Text)
            ? string.Empty
            : AuditPieceFilterTextBox.Text.Trim();

        _auditView.Refresh();
        UpdateStatusText();
    }

    /// <summary>
    /// Selected cells take precedence: if they yield criteria, the text filter is cleared. If the
    /// date prompt was cancelled, both existing filters stay as they were. With no usable
    /// selection, selection criteria are dropped and the text box drives the filter.
    /// </summary>
    private void ApplyFilter()
    {
        if (TryBuildSelectionCriteria(out var selectionCanceled))
        {
            _pieceFilterText = string.Empty;
            _auditView.Refresh();
            UpdateStatusText();
            return;
        }

        if (selectionCanceled)
        {
            UpdateStatusText();
            return;
        }

        _selectionFilterActive = false;
        _selectionTextCriteria.Clear();
        _selectionDateCriteria.Clear();
        ApplyPieceFilter();
    }

    /// <summary>
    /// Builds the criteria in local drafts and copies them into the fields only when something
    /// usable was found. An empty selection or a cancelled prompt therefore leaves the previous
    /// criteria in place. Returns true only after committing.
    /// </summary>
    private bool TryBuildSelectionCriteria(out bool canceled)
    {
        canceled = false;
        var selectedCells = AuditGrid.SelectedCells
            .Where(cell => cell.Item is AdvanceAuditEntry && cell.Column?.Header is not null)
            .ToList();

        if (selectedCells.Count == 0)
        {
            return false;
        }

        var draftTextCriteria = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var dateTimes = new List<DateTime>();
        foreach (var cell in selectedCells)
        {
            if (cell.Item is not AdvanceAuditEntry entry)
            {
                continue;
            }

            var headerValue = cell.Column?.Header?.ToString() ?? string.Empty;
            var header = headerValue.Trim();
            if (header.Length == 0)
            {
                continue;
            }

            // Fecha cells contribute local timestamps, not text, so dates can be grouped by the
            // granularity the user picks.
            if (string.Equals(header, "Fecha", StringComparison.OrdinalIgnoreCase))
            {
                dateTimes.Add(entry.TimestampUtc.ToLocalTime());
                continue;
            }

            // Headers that GetColumnValue does not know yield an empty string, so those cells are
            // skipped, as are blank values.
            var raw = GetColumnValue(entry, header);
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            if (!draftTextCriteria.TryGetValue(header, out var values))
            {
                values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                draftTextCriteria[header] = values;
            }

            values.Add(raw.Trim());
        }

        var draftDateCriteria = new HashSet<string>(StringComparer.Ordinal);
        // Starts from the last used granularity; it changes only if date cells were selected and
        // the prompt confirmed.
        var granularity = _selectionDateGranularity;
        if (dateTimes.Count > 0)
        {
            // The prompt appears only when at least one Fecha cell was selected; closing it
            // cancels the whole filter request.
            var selectedGranularity = PromptDateFilterGranularity();
            if (selectedGranularity == null)
            {
                canceled = true;
                return false;
            }

            granularity = selectedGranularity.Value;
            foreach (var dateTime in dateTimes)
            {
                draftDateCriteria.Add(BuildDateCriterionKey(dateTime, granularity));
            }
        }

        // Nothing usable: ApplyFilter then falls back to the text filter.
        if (draftDateCriteria.Count == 0 && draftTextCriteria.Count == 0)
        {
            return false;
        }

        _selectionTextCriteria.Clear();
        foreach (var pair in draftTextCriteria)
        {
            _selectionTextCriteria[pair.Key] = pair.Value;
        }

        _selectionDateCriteria.Clear();
        foreach (var value in draftDateCriteria)
        {
            _selectionDateCriteria.Add(value);
        }

        _selectionDateGranularity = granularity;
        _selectionFilterActive = true;
        return _selectionFilterActive;
    }

    /// <summary>
    /// The header must equal a grid column title exactly, since the switch compares ordinally and
    /// is case-sensitive. Any other header maps to an empty string.
    /// </summary>
    private static string GetColumnValue(AdvanceAuditEntry entry, string header)
    {
        return header switch
        {
            "Pieza" => entry.PieceDisplay,
            "Acción" => entry.Action,
            "Desde" => entry.FromStatus,
            "Hacia" => entry.ToStatus,
            "Detalle" => entry.Notes,
            "Usuario" => entry.UserName,
            "Equipo" => entry.MachineDisplay,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Predicate for the view. A non-blank text filter must occur, ignoring case, in ObjectName or
    /// PieceDisplay. Entries that pass must also satisfy MatchesSelectionCriteria.
    /// </summary>
    private bool FilterAuditEntry(object? item)
    {
        if (item is not AdvanceAuditEntry entry)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(_pieceFilterText))
        {
            return MatchesSelectionCriteria(entry);
        }

        var text = _pieceFilterText;
        if ((entry.ObjectName ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0
            && (entry.PieceDisplay ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        return MatchesSelectionCriteria(entry);
    }

    /// <summary>
    /// Dates and columns are combined with AND, and values within one column with OR. Two selected
    /// Usuario cells holding A and B, plus one Acción cell holding C, keep rows whose user is A or
    /// B and whose action is C.
    /// </summary>
    private bool MatchesSelectionCriteria(AdvanceAuditEntry entry)
    {
        if (!_selectionFilterActive)
        {
            return true;
        }

        if (_selectionDateCriteria.Count > 0)
        {
            // The entry is keyed at the same granularity as the stored keys, so all entries from
            // the chosen hour, day, week, month or year match.
            var key = BuildDateCriterionKey(entry.TimestampUtc.ToLocalTime(), _selectionDateGranularity);
            if (!_selectionDateCriteria.Contains(key))
            {
                return false;
            }
        }

        foreach (var filter in _selectionTextCriteria)
        {
            // Trimmed like the stored values, and compared case-insensitively through the set's
            // comparer. A blank value cannot match, because blanks are never stored.
            var value = (GetColumnValue(entry, filter.Key) ?? string.Empty).Trim();
            if (!filter.Value.Contains(value))
            {
                return false;
            }
        }

        return true;
    }

    private static string NormalizeFilter(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Builds a small modal dialog in code, styled from the window's brush resources with fixed
    /// fallbacks for any missing key. Dia is preselected. Returns null when the dialog is cancelled
    /// or closed without OK.
    /// </summary>
    private DateFilterGranularity? PromptDateFilterGranularity()
    {
        (string Label, DateFilterGranularity Value)[] options =
        {
            ("Hora", DateFilterGranularity.Hour),
            ("Dia", DateFilterGranularity.Day),
            ("Semana", DateFilterGranularity.Week),
            ("Mes", DateFilterGranularity.Month),
            ("Año", DateFilterGranularity.Year)
        };

        DateFilterGranularity? result = null;
        var panelBackground = (Brush)(Resources["PanelBackgroundBrush"] ?? Brushes.White);
        var panelForeground = (Brush)(Resources["PanelForegroundBrush"] ?? Brushes.Black);
        var controlBackground = (Brush)(Resources["ControlBackgroundBrush"] ?? Brushes.White);
        var controlForeground = (Brush)(Resources["ControlForegroundBrush"] ?? Brushes.Black);
        var controlBorder = (Brush)(Resources["ControlBorderBrush"] ?? Brushes.Gray);
        var buttonBackground = (Brush)(Resources["ButtonBackgroundBrush"] ?? controlBackground);
        var buttonForeground = (Brush)(Resources["ButtonForegroundBrush"] ?? controlForeground);
        var activeBackground = (Brush)(Resources["ButtonActiveBackgroundBrush"] ?? Brushes.DodgerBlue);
        var activeForeground = (Brush)(Resources["ButtonActiveForegroundBrush"] ?? Brushes.White);

        var combo = new ComboBox
        {
            Margin = new Thickness(0, 0, 0, 10),
            MinWidth = 180,
            Background = controlBackground,
            Foreground = controlForeground,
            BorderBrush = controlBorder,
            BorderThickness = new Thickness(1),
            ItemsSource = options.Select(option => option.Label).ToList(),
            SelectedIndex = 1
        };

        // Overrides the system brush keys inside the combo box so its dropdown and highlight
        // follow the theme instead of system colors.
        combo.Resources[SystemColors.WindowBrushKey] = controlBackground;
        combo.Resources[SystemColors.WindowTextBrushKey] = controlForeground;
        combo.Resources[SystemColors.HighlightBrushKey] = activeBackground;
        combo.Resources[SystemColors.HighlightTextBrushKey] = activeForeground;

        // The item style colors highlighted and selected items with the active brushes; other
        // items use the control colors.
        var itemStyle = new Style(typeof(ComboBoxItem));
        itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, controlBackground));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, controlForeground));
        itemStyle.Setters.Add(new Setter(Control.BorderBrushProperty, controlBackground));
        itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));

        var highlightedTrigger = new Trigger
        {
            Property = ComboBoxItem.IsHighlightedProperty,
            Value = true
        };
        highlightedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, activeBackground));
        highlightedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, activeForeground));
        itemStyle.Triggers.Add(highlightedTrigger);

        var selectedTrigger = new Trigger
        {
            Property = ComboBoxItem.IsSelectedProperty,
            Value = true
        };
        selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, activeBackground));
        selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, activeForeground));
        itemStyle.Triggers.Add(selectedTrigger);
        combo.ItemContainerStyle = itemStyle;

        var dialog = new Window
        {
            Title = "Filtrar fecha",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = panelBackground,
            Foreground = panelForeground
        };

        var okButton = new Button
        {
            Content = "Aceptar",
            Width = 90,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true,
            Background = buttonBackground,
            Foreground = buttonForeground,
            BorderBrush = buttonBackground,
            BorderThickness = new Thickness(0)
        };
        // An out-of-range index falls back to Dia, so OK always produces a value.
        okButton.Click += (_, _) =>
        {
            if (combo.SelectedIndex < 0 || combo.SelectedIndex >= options.Length)
            {
                combo.SelectedIndex = 1;
            }

            result = options[combo.SelectedIndex].Value;
            dialog.DialogResult = true;
            dialog.Close();
        };

        var cancelButton = new Button
        {
            Content = "Cancelar",
            Width = 90,
            IsCancel = true,
            Background = buttonBackground,
            Foreground = buttonForeground,
            BorderBrush = buttonBackground,
            BorderThickness = new Thickness(0)
        };
        cancelButton.Click += (_, _) =>
        {
            dialog.DialogResult = false;
            dialog.Close();
        };

        var buttonPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);

        var root = new StackPanel
        {
            Margin = new Thickness(14),
            MinWidth = 260
        };
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Filtrar columna Fecha por:",
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = panelForeground
        });
        root.Children.Add(combo);
        root.Children.Add(buttonPanel);

        var box = new System.Windows.Controls.Border
        {
            Background = panelBackground,
            BorderBrush = controlBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = root
        };

        dialog.Content = box;
        // result is set only in the OK handler, so any other way of closing the dialog returns
        // null.
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Keys are formatted date strings whose precision matches the granularity; two timestamps
    /// share a key when they fall in the same hour, day, week, month or year. A week is keyed by
    /// its Monday's date.
    /// </summary>
    private static string BuildDateCriterionKey(DateTime localTimestamp, DateFilterGranularity granularity)
    {
        return granularity switch
        {
            DateFilterGranularity.Hour => localTimestamp.ToString("yyyyMMddHH"),
            DateFilterGranularity.Day => localTimestamp.ToString("yyyyMMdd"),
            DateFilterGranularity.Week => GetWeekStart(localTimestamp).ToString("yyyyMMdd"),
            DateFilterGranularity.Month => localTimestamp.ToString("yyyyMM"),
            DateFilterGranularity.Year => localTimestamp.ToString("yyyy"),
            _ => localTimestamp.ToString("yyyyMMdd")
        };
    }

    /// <summary>
    /// Shifts DayOfWeek so Monday becomes 0: Monday goes back 0 days, Wednesday (3) goes back
    /// (3+6)%7 = 2, and Sunday (0) goes back 6. The result is that week's Monday at midnight.
    /// </summary>
    private static DateTime GetWeekStart(DateTime value)
    {
        var date = value.Date;
        var delta = ((int)date.DayOfWeek + 6) % 7;
        return date.AddDays(-delta);
    }

    /// <summary>
    /// Exports every entry, newest first. Beside the grid's columns it adds the raw machine code
    /// and both identifiers as text, so the sheet keeps values that aliases hide.
    /// </summary>
    private DataTable BuildAuditTable()
    {
        var table = new DataTable();
        table.Columns.Add("Fecha");
        table.Columns.Add("Pieza");
        table.Columns.Add("Acción");
        table.Columns.Add("Desde");
        table.Columns.Add("Hacia");
        table.Columns.Add("Detalle");
        table.Columns.Add("Usuario");
        table.Columns.Add("Equipo");
        table.Columns.Add("EquipoCodigo");
        table.Columns.Add("ObjectId");
        table.Columns.Add("AuditId");

        foreach (var entry in _items.OrderByDescending(x => x.TimestampUtc))
        {
            var row = table.NewRow();
            row["Fecha"] = entry.TimestampDisplay;
            row["Pieza"] = entry.PieceDisplay;
            row["Acción"] = entry.Action;
            row["Desde"] = entry.FromStatus;
            row["Hacia"] = entry.ToStatus;
            row["Detalle"] = entry.Notes;
            row["Usuario"] = entry.UserName;
            row["Equipo"] = entry.MachineDisplay;
            row["EquipoCodigo"] = entry.MachineName;
            row["ObjectId"] = entry.ObjectId.ToString();
            row["AuditId"] = entry.AuditId.ToString();
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Chooses a fixed dark palette when the host's panel color is dark; otherwise the brushes come
    /// from the host's paint colors. Both branches set the same resource keys, which
    /// PromptDateFilterGranularity reads.
    /// </summary>
    private void ApplyRhinoTheme()
    {
        var panel = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
        if (IsDarkColor(panel))
        {
            var overlayText = Color.FromArgb(255, 224, 224, 224);
            var overlayChrome = Color.FromArgb(255, 58, 58, 58);
            var overlayBackground = Color.FromArgb(255, 232, 232, 232);
            var overlayBorder = Color.FromArgb(255, 58, 58, 58);
            var gridLine = Color.FromArgb(255, 43, 43, 43);
            var headerBackground = Color.FromArgb(255, 51, 51, 51);
            var headerForeground = overlayText;
            var selectionBrush = Color.FromArgb(255, 74, 106, 138);
            var selectionTextBrush = Color.FromArgb(255, 255, 255, 255);
            var buttonBackground = Color.FromArgb(255, 58, 58, 58);
            var buttonForeground = overlayText;
            var buttonBorder = overlayBorder;

            SetBrushResource("PanelBackgroundBrush", panel);
            SetBrushResource("PanelForegroundBrush", overlayText);
            SetBrushResource("ControlBackgroundBrush", overlayChrome);
            SetBrushResource("ControlForegroundBrush", overlayBackground);
            SetBrushResource("ControlBorderBrush", overlayBorder);
            SetBrushResource("GridLineBrush", gridLine);
            SetBrushResource("HeaderBackgroundBrush", headerBackground);
            SetBrushResource("HeaderForegroundBrush", headerForeground);
            SetBrushResource("SelectionBrush", selectionBrush);
            SetBrushResource("SelectionTextBrush", selectionTextBrush);
            SetBrushResource("ButtonBackgroundBrush", buttonBackground);
            SetBrushResource("ButtonForegroundBrush", buttonForeground);
            SetBrushResource("ButtonBorderBrush", buttonBorder);
            SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(255, 255, 255, 255));
            return;
        }

        var darkText = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
        var controlFill = AppearanceSettings.GetPaintColor((PaintColor)20);
        SetBrushResource("PanelBackgroundBrush", panel);
        SetBrushResource("PanelForegroundBrush", darkText);
        SetBrushResource("ControlBackgroundBrush", controlFill);
        SetBrushResource("ControlForegroundBrush", darkText);
        SetBrushResource("ControlBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
        SetBrushResource("GridLineBrush", AppearanceSettings.GetPaintColor((PaintColor)21));
        SetBrushResource("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor((PaintColor)23));
        SetBrushResource("HeaderForegroundBrush", darkText);
        var selectedItem = AppearanceSettings.GetPaintColor(PaintColor.ActiveViewportTitle);
        SetBrushResource("SelectionBrush", selectedItem);
        // Selection text color is derived from the selection fill so it stays readable.
        SetBrushResource("SelectionTextBrush", GetContrastingColor(selectedItem));
        var commandFill = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
        SetBrushResource("ButtonBackgroundBrush", commandFill);
        SetBrushResource("ButtonForegroundBrush", Color.Black);
        SetBrushResource("ButtonBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
        SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(255, 0, 120, 215));
        SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(255, 255, 255, 255));
    }

    /// <summary>
    /// Weights the channels with the Rec. 709 luma coefficients and normalizes to 0–1. White (1.0)
    /// gets black text; pure red (0.2126) gets white text.
    /// </summary>
    private static Color GetContrastingColor(Color background)
    {
        var luminance = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255.0;
        return luminance > 0.6 ? Color.Black : Color.White;
    }

    /// <summary>
    /// Threshold 0.45 on the same luma scale: mid gray 128 gives about 0.502 and counts as light,
    /// while 100 gives about 0.392 and counts as dark.
    /// </summary>
    private static bool IsDarkColor(Color color)
    {
        var luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
        return luminance < 0.45;
    }

    /// <summary>
    /// Converts a System.Drawing color to a WPF brush, freezes it so it cannot change once stored,
    /// and replaces any existing resource under the key.
    /// </summary>
    private void SetBrushResource(string key, Color color)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        brush.Freeze();
        Resources[key] = brush;
    }
}
