/*
 * A modal dialog for choosing one code from a list of rows that is sorted by code, with case
 * ignored. A code passed in can be preselected and scrolled into view. The Select button and a
 * double-click on the grid both commit through the same path, which records the chosen code, sets
 * DialogResult to true and closes the window. Cancel sets DialogResult to false and leaves
 * SelectedCode null. The window applies the same Rhino panel colors to its resources as the
 * catalog browser does.
 */
using Rhino.ApplicationSettings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace NorviLin.UI.Windows;

public partial class ApuCodePickerWindow : Window
{
    public sealed class RowVm
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string SaleValue { get; set; } = "0";
    }

    private readonly ObservableCollection<RowVm> _rows = new();

    /// <summary>
    /// Input rows are copied, so the caller's objects are never changed by the grid.
    /// </summary>
    public ApuCodePickerWindow(IEnumerable<RowVm> rows, string? selectedCode = null)
    {
        InitializeComponent();
        ApplyRhinoTheme();

        foreach (var row in rows.OrderBy(r => r.Code, StringComparer.OrdinalIgnoreCase))
        {
            _rows.Add(new RowVm
            {
                Code = row.Code,
                Name = row.Name,
                Unit = row.Unit,
                SaleValue = row.SaleValue
            });
        }

        PickerGrid.ItemsSource = _rows;
        // A blank code, or one that matches no row, leaves nothing selected. A match is found with
        // case ignored.
        if (!string.IsNullOrWhiteSpace(selectedCode))
        {
            var selected = _rows.FirstOrDefault(r => string.Equals(r.Code, selectedCode, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                PickerGrid.SelectedItem = selected;
                PickerGrid.ScrollIntoView(selected);
            }
        }
    }

    /// <summary>
    /// Set only by CommitSelection; it stays null after Cancel or after closing the window some
    /// other way.
    /// </summary>
    public string? SelectedCode { get; private set; }

    /// <summary>
    /// Does nothing when no row is selected, so a double-click that selects nothing keeps the
    /// dialog open.
    /// </summary>
    private void CommitSelection()
    {
        var selected = PickerGrid.SelectedItem as RowVm;
        if (selected == null)
            return;

        SelectedCode = selected.Code;
        // DialogResult can be set only on a window opened with ShowDialog; setting it also ends
        // the dialog.
        DialogResult = true;
        Close();
    }

    private void OnSelectClick(object sender, RoutedEventArgs e) => CommitSelection();

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnGridMouseDoubleClick(object sender, MouseButtonEventArgs e) => CommitSelection();

    /// <summary>
    /// Reads the current Rhino paint colors and stores them as solid brushes under fixed resource
    /// keys.
    /// </summary>
    private void ApplyRhinoTheme()
    {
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
    /// Overwrites the key if it already exists in the window's resources, and adds it otherwise.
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
    /// Moves the alpha and RGB channels across unchanged.
    /// </summary>
    private static MediaColor ToMediaColor(System.Drawing.Color color) => MediaColor.FromArgb(color.A, color.R, color.G, color.B);
}
