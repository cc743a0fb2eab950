/*
 * Bindable model of one tracked piece: its number, name, current status and date, plan-link
 * information and 3D-export flags. Every setter ignores unchanged values and raises
 * PropertyChanged with only its own name, since no property is derived from another.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorviLin.UI.Models;

public sealed class AdvanceItem : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private AdvanceStatus _currentStatus;
    private DateTime? _currentDate;
    private int _itemNumber;
    /// <summary>
    /// Independent of PlanCount; setting one never updates the other.
    /// </summary>
    private bool _hasPlanLinks;
    private int _planCount;
    private bool _isModel3dExporting;
    private bool _hasModel3dExport;

    /// <summary>
    /// Set only at initialization, so it needs no change notification.
    /// </summary>
    public Guid Id { get; init; }

    public int ItemNumber
    {
        get => _itemNumber;
        set
        {
            if (_itemNumber == value) return;
            _itemNumber = value;
            OnPropertyChanged();
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            OnPropertyChanged();
        }
    }

    public AdvanceStatus CurrentStatus
    {
        get => _currentStatus;
        set
        {
            if (_currentStatus == value) return;
            _currentStatus = value;
            OnPropertyChanged();
        }
    }

    public DateTime? CurrentDate
    {
        get => _currentDate;
        set
        {
            // Comparison of nullable values: assigning null when the date is already null raises
            // no event.
            if (_currentDate == value) return;
            _currentDate = value;
            OnPropertyChanged();
        }
    }

    public bool HasPlanLinks
    {
        get => _hasPlanLinks;
        set
        {
            if (_hasPlanLinks == value) return;
            _hasPlanLinks = value;
            OnPropertyChanged();
        }
    }

    public int PlanCount
    {
        get => _planCount;
        set
        {
            if (_planCount == value) return;
            _planCount = value;
            OnPropertyChanged();
        }
    }

    public bool IsModel3dExporting
    {
        get => _isModel3dExporting;
        set
        {
            if (_isModel3dExporting == value) return;
            _isModel3dExporting = value;
            OnPropertyChanged();
        }
    }

    public bool HasModel3dExport
    {
        get => _hasModel3dExport;
        set
        {
            if (_hasModel3dExport == value) return;
            _hasModel3dExport = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling setter's property name.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
