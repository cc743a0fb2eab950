/*
 * Shows the catalog of codes, names, units and sale values in an editable grid and hands every
 * real change to callbacks supplied by the caller. The window keeps its own copies of the rows,
 * and it changes that list only after a callback reports success or returns a row. Buttons inside
 * each row carry the row's code in their Tag, and each handler reads the code from there. Cell
 * edits are sent on as renames. The Rhino panel colors are written into the window's resources
 * right after the XAML loads.
 */
using Rhino.ApplicationSettings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace NorviLin.UI.Windows;

public partial class ApuCatalogBrowserWindow : Window
{
    /// <summary>
    /// Row shape shared with callers: callbacks receive and return these, and the grid binds to the
    /// window's own copies.
    /// </summary>
    public sealed class RowVm
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string SaleValue { get; set; } = "0";
    }

    /// <summary>
    /// Bound to the grid; replacing items in this collection is what refreshes the view.
    /// </summary>
    private readonly ObservableCollection<RowVm> _rows = new();
    /// <summary>
    /// Returns true when the edit was started, which closes the window.
    /// </summary>
    private readonly Func<string, bool> _onEdit;
    /// <summary>
    /// Returns the new row created from the given code, or null to cancel.
    /// </summary>
    private readonly Func<string, RowVm?> _onCopy;
    private readonly Func<string, bool> _onAddBudget;
    private readonly Func<string, bool> _onDelete;
    private readonly Action<string, string> _onRename;
    private readonly Func<RowVm?> _onAddNew;
    private readonly Action _onExport;
    private readonly Func<IEnumerable<RowVm>> _onImport;

    /// <summary>
    /// Each input row is copied into a new RowVm, so grid edits change the window's copies rather
    /// than the caller's objects. Initial order uses the default string comparer, while copy, add
    /// and import re-sort with ordinal case-insensitive order.
    /// </summary>
    public ApuCatalogBrowserWindow(
        IEnumerable<RowVm> rows,
        Func<string, bool> onEdit,
        Func<string, RowVm?> onCopy,
        Func<string, bool> onAddBudget,
        Func<string, bool> onDelete,
        Action<string, string> onRename,
        Func<RowVm?> onAddNew,
        Action onExport,
        Func<IEnumerable<RowVm>> onImport)
    {
        InitializeComponent();
        // Runs after InitializeComponent, so resources with the same keys that were loaded from
        // XAML already exist and get replaced.
        ApplyRhinoTheme();
        _onEdit = onEdit;
        _onCopy = onCopy;
        _onAddBudget = onAddBudget;
        _onDelete = onDelete;
        _onRename = onRename;
        _onAddNew = onAddNew;
        _onExport = onExport;
        _onImport = onImport;

        foreach (var r in rows.OrderBy(r => r.Code))
        {
            _rows.Add(new RowVm
            {
                Code = r.Code,
                Name = r.Name,
                Unit = r.Unit,
                SaleValue = r.SaleValue
            });
        }

        CatalogGrid.ItemsSource = _rows;
        CatalogGrid.CellEditEnding += OnCellEditEnding;
    }

    private void ApplyRhinoTheme()
    {
        // Each Rhino paint color is converted once and reused for several brush keys; surface is
        // the panel background again.
        var panelBackground = ToMediaColor(AppearanceSettings.GetPaintColor(PaintColor.PanelBackground));
        var panelText = ToMediaColor(AppearanceSettings.GetPaintColor(PaintColor.TextEnabled));
        var panelTextSecondary = ToMediaColor(AppearanceSettings.GetPaintColor(PaintColor.TextDisabled));
        var buttonBackground = ToMediaColor(AppearanceSettings.GetPaintColor(PaintColor.Button));

        var surface = panelBackground;
        var controlBackground = ToMediaColor(AppearanceSettings.GetPaintColor(PaintColor.ControlBackground));
        var line = ToMediaColor(AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
        var gridLine = ToMediaColor(AppearanceSettings.GetPaintColor(PaintColor.DarkShadow));
        var buttonFace = ToMediaColor(AppearanceSettings.GetPaintColor(PaintColor.NormalStart));

        SetBrushResource("PanelBackgroundBrush", panelBackground);
        SetBrushResource("PanelForegroundBrush", panelText);
        SetBrushResource("PanelMutedForegroundBrush", panelTextSecondary);
        SetBrushResource("SurfaceBackgroundBrush", surface);
        SetBrushResource("SurfaceElevatedBackgroundBrush", controlBackground);
        SetBrushResource("SurfaceBorderBrush", line);
        SetBrushResource("ControlBackgroundBrush", buttonBackground);
        SetBrushResource("ControlForegroundBrush", panelText);
        SetBrushResource("ControlBorderBrush", line);
        SetBrushResource("GridLineBrush", gridLine);
        SetBrushResource("HeaderBackgroundBrush", controlBackground);
        SetBrushResource("HeaderForegroundBrush", panelText);
        SetBrushResource("ButtonBackgroundBrush", buttonFace);
        SetBrushResource("ButtonForegroundBrush", panelText);
        SetBrushResource("ButtonBorderBrush", line);
    }

    /// <summary>
    /// Replaces an existing entry or adds a new one.
    /// </summary>
    private void SetBrushResource(string key, MediaColor color)
    {
        if (Resources.Contains(key))
        {
            Resources[key] = new MediaSolidColorBrush(color);
            return;
        }

        Resources.Add(key, new MediaSolidColorBrush(color));
    }

    /// <summary>
    /// Copies alpha and RGB channels one to one, so (255, 30, 30, 30) stays (255, 30, 30, 30).
    /// </summary>
    private static MediaColor ToMediaColor(System.Drawing.Color color) => MediaColor.FromArgb(color.A, color.R, color.G, color.B);

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        // Handlers return quietly unless the sender is a Button whose Tag holds the row code as a
        // string.
        if (sender is not Button button || button.Tag is not string code)
            return;
        if (_onEdit(code))
            Close();
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string sourceCode)
            return;

        // A null result means the copy was declined, and the grid is left unchanged.
        var copied = _onCopy(sourceCode);
        if (copied == null)
            return;

        _rows.Add(new RowVm
        {
            Code = copied.Code,
            Name = copied.Name,
            Unit = copied.Unit,
            SaleValue = copied.SaleValue
        });
        // ObservableCollection has no sort, so the list is sorted into a copy, cleared and
        // refilled. For example, codes B, a, C become a, B, C.
        var ordered = _rows.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase).ToList();
        _rows.Clear();
        foreach (var row in ordered)
            _rows.Add(row);

        // Looked up by code after the refill, with case ignored; if several rows share the code,
        // the first one is selected and scrolled to.
        var addedRow = _rows.FirstOrDefault(r => string.Equals(r.Code, copied.Code, StringComparison.OrdinalIgnoreCase));
        if (addedRow != null)
        {
            CatalogGrid.SelectedItem = addedRow;
            CatalogGrid.ScrollIntoView(addedRow);
        }
    }

    private void OnAddBudgetClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string code)
            return;
        _onAddBudget(code);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string code)
            return;

        // The local row is removed only after the callback confirms the delete, and only the first
        // code match, with case ignored.
        var deleted = _onDelete(code);
        if (!deleted)
            return;

        var row = _rows.FirstOrDefault(r => string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase));
        if (row != null)
            _rows.Remove(row);
    }

    /// <summary>
    /// Any committed text-box edit is treated as a new name for that row's code. Cancelled edits
    /// and blank or whitespace-only text are ignored.
    /// </summary>
    private void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Cancel)
            return;
        if (e.Row.Item is not RowVm row)
            return;
        if (e.EditingElement is not TextBox textBox)
            return;

        var name = (textBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
            return;

        // The callback runs before the local row is updated, and it receives the code along with
        // the trimmed name.
        _onRename(row.Code, name);
        row.Name = name;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnAddNewClick(object sender, RoutedEventArgs e)
    {
        var newRow = _onAddNew();
        if (newRow == null)
            return;

        _rows.Add(new RowVm
        {
            Code = newRow.Code,
            Name = newRow.Name,
            Unit = newRow.Unit,
            SaleValue = newRow.SaleValue
        });
        var ordered = _rows.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase).ToList();
        _rows.Clear();
        foreach (var row in ordered)
            _rows.Add(row);

        var addedRow = _rows.FirstOrDefault(r => string.Equals(r.Code, newRow.Code, StringComparison.OrdinalIgnoreCase));
        if (addedRow != null)
        {
            CatalogGrid.SelectedItem = addedRow;
            CatalogGrid.ScrollIntoView(addedRow);
        }
    }

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        _onExport();
    }

    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        // A null result counts as empty, so the grid is cleared. Otherwise the imported rows
        // replace every current row, copied and sorted by code.
        var imported = _onImport() ?? Enumerable.Empty<RowVm>();
        var ordered = imported.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase).ToList();
        _rows.Clear();
        foreach (var row in ordered)
        {
            _rows.Add(new RowVm
            {
                Code = row.Code,
                Name = row.Name,
                Unit = row.Unit,
                SaleValue = row.SaleValue
            });
        }
    }
}
