/*
 * Bindable row of a piece's status history: status, date and notes. Notes in the form "Solicitud
 * app [id] (user): comment" are parsed into request parts for display. The computed properties
 * re-run the regex on each read and have no stored state. The Status and Notes setters raise
 * notifications for the computed values that depend on them, so bindings refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace NorviLin.UI.Models;

public sealed class AdvanceHistoryEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Anchored at both ends, so any text before "Solicitud app" fails. For example, "Solicitud app
    /// [R7] (user): cambiar medida" gives id R7, user "user" and comment "cambiar medida".
    /// </summary>
    private static readonly Regex AppRequestRegex = new(
        @"^Solicitud app \[(?<id>[^\]]+)\] \((?<user>[^)]+)\): (?<comment>.+)$",
        RegexOptions.Compiled);

    private AdvanceStatus _status;
    private DateTime _date;
    private string _notes = string.Empty;

    public AdvanceStatus Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusLabel));
        }
    }

    /// <summary>
    /// Any status other than the four listed, including the default value, shows "Vacio".
    /// </summary>
    public string StatusLabel => _status switch
    {
        AdvanceStatus.EnEjecucion => "Plano de fabricación",
        AdvanceStatus.Terminado => "Terminado",
        AdvanceStatus.Atrasado => "Solicitado",
        AdvanceStatus.Modificar => "Modificar",
        _ => "Vacio"
    };

    public DateTime Date
    {
        get => _date;
        set
        {
            if (_date == value) return;
            _date = value;
            OnPropertyChanged();
        }
    }

    public string Notes
    {
        get => _notes;
        set
        {
            if (_notes == value) return;
            _notes = value ?? string.Empty;
            OnPropertyChanged();
            // All five derived properties are computed from _notes, so each is notified whenever
            // the notes change.
            OnPropertyChanged(nameof(IsAppRequest));
            OnPropertyChanged(nameof(RequestId));
            OnPropertyChanged(nameof(RequestUser));
            OnPropertyChanged(nameof(RequestComment));
            OnPropertyChanged(nameof(NotesPreview));
        }
    }

    public bool IsAppRequest => TryParseAppRequest(out _);

    public string RequestId => TryParseAppRequest(out var match) ? match.Groups["id"].Value : string.Empty;

    public string RequestUser => TryParseAppRequest(out var match) ? match.Groups["user"].Value : string.Empty;

    public string RequestComment => TryParseAppRequest(out var match) ? match.Groups["comment"].Value : string.Empty;

    public string NotesPreview
    {
        get
        {
            if (!TryParseAppRequest(out _))
                return Notes;

            var comment = RequestComment;
            // The comment group needs at least one character, but a whitespace-only comment still
            // reaches this branch.
            if (string.IsNullOrWhiteSpace(comment))
                return $"Solicitud app · {RequestUser}";

            // Comments over 70 characters are cut to 67 plus "...", giving 70 characters in total.
            var preview = comment.Length > 70 ? comment[..67] + "..." : comment;
            return $"Solicitud app · {RequestUser} · {preview}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool TryParseAppRequest(out Match match)
    {
        match = AppRequestRegex.Match(_notes ?? string.Empty);
        return match.Success;
    }
}
