/*
 * Provides a modal dialog for editing display aliases for team codes. The constructor turns the
 * given codes into a sorted, deduplicated, editable list pre-filled with existing aliases and
 * binds it to the grid. Save rebuilds the Aliases dictionary from the edited rows and closes with
 * DialogResult true. Cancel closes with false and leaves Aliases as the empty dictionary it starts
 * with. Theme brushes are stored in the window's resources before the rows are built, chosen from
 * Rhino's panel colors depending on whether the panel background is dark or light.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Drawing;
using System.Windows.Media;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows;

public sealed partial class AdvanceAuditTeamsWindow : Window
{
    /// <summary>
    /// Row objects shown in the grid. Save reads these same instances, so edits made in the grid
    /// are what get saved.
    /// </summary>
    private readonly ObservableCollection<TeamAliasItem> _items;

    /// <summary>
    /// Callers should read this only after DialogResult is true; before Save it is an empty,
    /// case-insensitive dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Aliases { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public AdvanceAuditTeamsWindow(IEnumerable<string> codes, IReadOnlyDictionary<string, string> aliases)
    {
        InitializeComponent();
        ApplyRhinoTheme();
        // Blank codes are dropped, and codes that differ only by letter case collapse to the first
        // one seen. The list is then sorted case-insensitively. A code without an alias gets an
        // empty string.
        _items = new ObservableCollection<TeamAliasItem>(
            codes
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
                .Select(code => new TeamAliasItem
                {
                    Code = code,
                    Alias = aliases.TryGetValue(code, out var alias) ? alias : string.Empty
                }));

        TeamsGrid.ItemsSource = _items;
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Rows with blank codes are skipped. Keys are trimmed codes compared case-insensitively.
        // Blank aliases are kept as empty strings rather than removed, so every listed code
        // appears in the result.
        Aliases = _items
            .Where(item => !string.IsNullOrWhiteSpace(item.Code))
            .ToDictionary(
                item => item.Code.Trim(),
                item => string.IsNullOrWhiteSpace(item.Alias) ? string.Empty : item.Alias.Trim(),
                StringComparer.OrdinalIgnoreCase);

        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be held down, so the window is only dragged while
        // it is pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Both branches set the same thirteen brush keys, so every key has a value whichever branch
    /// runs. The dark branch uses a fixed palette and keeps only Rhino's panel background. The
    /// light branch reads its colors from Rhino's paint settings.
    /// </summary>
    private void ApplyRhinoTheme()
    {
        System.Drawing.Color panelBack = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
        if (IsDarkColor(panelBack))
        {
            var panelFore = System.Drawing.Color.FromArgb(0xE0, 0xE0, 0xE0);
            var rowBack = System.Drawing.Color.FromArgb(0x3A, 0x3A, 0x3A);
            var rowFore = System.Drawing.Color.FromArgb(0xE8, 0xE8, 0xE8);
            var border = System.Drawing.Color.FromArgb(0x3A, 0x3A, 0x3A);
            var headerBack = System.Drawing.Color.FromArgb(0x33, 0x33, 0x33);
            var headerFore = panelFore;
            var selectBack = System.Drawing.Color.FromArgb(0x4A, 0x6A, 0x8A);
            var selectFore = System.Drawing.Color.White;
            var buttonBack = System.Drawing.Color.FromArgb(0x3A, 0x3A, 0x3A);
            var buttonFore = panelFore;

            SetBrushResource("PanelBackgroundBrush", panelBack);
            SetBrushResource("PanelForegroundBrush", panelFore);
            SetBrushResource("ControlBackgroundBrush", rowBack);
            SetBrushResource("ControlForegroundBrush", rowFore);
            SetBrushResource("ControlBorderBrush", border);
            SetBrushResource("HeaderBackgroundBrush", headerBack);
            SetBrushResource("HeaderForegroundBrush", headerFore);
            SetBrushResource("SelectionBrush", selectBack);
            SetBrushResource("SelectionTextBrush", selectFore);
            SetBrushResource("ButtonBackgroundBrush", buttonBack);
            SetBrushResource("ButtonForegroundBrush", buttonFore);
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(0xFF, 0x00, 0x78, 0xD7));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.White);
            return;
        }

        var panelForeLight = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
        var rowBackLight = AppearanceSettings.GetPaintColor(PaintColor.EditBoxBackground);
        var rowForeLight = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
        var borderBrushLight = AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);
        var headerBackLight = AppearanceSettings.GetPaintColor(PaintColor.HighlightFill);
        var headerForeLight = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
        var selectBackLight = AppearanceSettings.GetPaintColor(PaintColor.ActiveViewportTitle);
        // The selection text is black or white depending on the selection background's brightness,
        // rather than taken from a Rhino setting.
        var selectForeLight = GetContrastingColor(selectBackLight);
        var buttonBackLight = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
        var buttonForeLight = System.Drawing.Color.Black;

        SetBrushResource("PanelBackgroundBrush", panelBack);
        SetBrushResource("PanelForegroundBrush", panelForeLight);
        SetBrushResource("ControlBackgroundBrush", rowBackLight);
        SetBrushResource("ControlForegroundBrush", rowForeLight);
        SetBrushResource("ControlBorderBrush", borderBrushLight);
        SetBrushResource("HeaderBackgroundBrush", headerBackLight);
        SetBrushResource("HeaderForegroundBrush", headerForeLight);
        SetBrushResource("SelectionBrush", selectBackLight);
        SetBrushResource("SelectionTextBrush", selectForeLight);
        SetBrushResource("ButtonBackgroundBrush", buttonBackLight);
        SetBrushResource("ButtonForegroundBrush", buttonForeLight);
        SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(0xFF, 0x00, 0x78, 0xD7));
        SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.White);
    }

    /// <summary>
    /// Uses the standard Rec. 709 luminance weights. For example, a background of (40, 40, 40)
    /// gives luminance 40, and 40/255 ≈ 0.16, which is below 0.45, so it counts as dark.
    /// </summary>
    private static bool IsDarkColor(System.Drawing.Color color)
    {
        var luminance = (0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B);
        return (luminance / 255.0) < 0.45;
    }

    /// <summary>
    /// Backgrounds are tested against a higher 0.6 threshold. For example, (200, 200, 200) gives
    /// 200/255 ≈ 0.78, which returns black, while (100, 100, 100) gives ≈ 0.39, which returns
    /// white.
    /// </summary>
    private static System.Drawing.Color GetContrastingColor(System.Drawing.Color background)
    {
        var luminance = (0.2126 * background.R) + (0.7152 * background.G) + (0.0722 * background.B);
        return (luminance / 255.0) > 0.6 ? System.Drawing.Color.Black : System.Drawing.Color.White;
    }

    private void SetBrushResource(string key, System.Drawing.Color color)
    {
        // Alpha is copied along with RGB. Freezing makes the brush read-only, so it can be shared
        // without tracking changes.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        brush.Freeze();
        // Assigning by key replaces any brush already stored under the same key in this window's
        // resources.
        Resources[key] = brush;
    }

    /// <summary>
    /// Both properties have setters so edits made through the bound grid reach the objects that
    /// Save reads.
    /// </summary>
    public sealed class TeamAliasItem
    {
        public string Code { get; set; } = string.Empty;
        public string Alias { get; set; } = string.Empty;
    }
}
