/*
 * A modal WPF dialog lists scale options, preselects the first one and hands the user's pick back
 * through SelectedOption, with DialogResult true on confirm and false on cancel. Before the list
 * is bound, the constructor themes the window from Rhino's paint colors by writing brushes into
 * the window's Resources under fixed keys. A note shows how many objects lack CALSAVEX_SCALE, or
 * is collapsed when that count is not positive. Pressing the left button on the header lets the
 * borderless window be dragged.
 */
using Rhino.ApplicationSettings;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace NorviLin.UI.Windows;

public partial class EditScaleSelectionWindow : Window
{
    /// <summary>
    /// Stays null until a confirm with a selection succeeds, so callers should read it only after
    /// ShowDialog returns true.
    /// </summary>
    public ScaleOption? SelectedOption { get; private set; }

    public EditScaleSelectionWindow(IReadOnlyList<ScaleOption> options, int ignoredCount)
    {
        InitializeComponent();
        ApplyRhinoTheme();

        this.ScaleListBox.ItemsSource = options;

        // An empty list gets -1 (no selection), so Confirm then shows the prompt instead of
        // closing.
        this.ScaleListBox.SelectedIndex = options.Count > 0 ? 0 : -1;

        // Zero or a negative count collapses the note instead of showing it.
        if (ignoredCount > 0)
        {
            this.IgnoredTextBlock.Text = $"Objetos sin CALSAVEX_SCALE: {ignoredCount} (se ignorarán).";
            return;
        }

        this.IgnoredTextBlock.Visibility = Visibility.Collapsed;
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // The as-cast gives null when nothing is selected, which keeps the dialog open below.
        this.SelectedOption = this.ScaleListBox.SelectedItem as ScaleOption;
        if (this.SelectedOption is null)
        {
            MessageBox.Show("Selecciona una escala para continuar.",
                "Modo edición",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        this.DialogResult = true;
        this.Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }

    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is called only while pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }

    private void ApplyRhinoTheme()
    {
        var panelBackground = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);

        // A dark panel gets a fixed grey palette, while a light panel takes most of its colors
        // from Rhino's paint settings.
        if (IsDarkColor(panelBackground))
        {
            var panelForeground = Color.FromArgb(255, 224, 224, 224);
            var headerBackground = Color.FromArgb(255, 51, 51, 51);
            var buttonBackground = Color.FromArgb(255, 58, 58, 58);
            var buttonForeground = panelForeground;
            var listBackground = Color.FromArgb(255, 42, 42, 42);
            var listBorder = Color.FromArgb(255, 58, 58, 58);
            var listSelection = Color.FromArgb(255, 74, 106, 138);

            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", panelForeground);
            SetBrushResource("HeaderBackgroundBrush", headerBackground);
            SetBrushResource("ButtonBackgroundBrush", buttonBackground);
            SetBrushResource("ButtonForegroundBrush", buttonForeground);
            SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(255, 255, 255, 255));
            SetBrushResource("ListBackgroundBrush", listBackground);
            SetBrushResource("ListBorderBrush", listBorder);
            SetBrushResource("ListSelectionBrush", listSelection);
            return;
        }

        var panelForegroundLight = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);

        SetBrushResource("PanelBackgroundBrush", panelBackground);
        SetBrushResource("PanelForegroundBrush", panelForegroundLight);
        SetBrushResource("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor((PaintColor)23));

        var buttonBackgroundLight = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);

        SetBrushResource("ButtonBackgroundBrush", buttonBackgroundLight);
        SetBrushResource("ButtonForegroundBrush", Color.Black);
        SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(255, 0, 120, 215));
        SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(255, 255, 255, 255));
        SetBrushResource("ListBackgroundBrush", AppearanceSettings.GetPaintColor((PaintColor)20));
        SetBrushResource("ListBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));

        var listSelectionLight = AppearanceSettings.GetPaintColor(PaintColor.ActiveViewportTitle);

        SetBrushResource("ListSelectionBrush", listSelectionLight);
    }

    private void SetBrushResource(string key, Color color)
    {
        // Copies the System.Drawing color into a WPF color channel by channel, alpha included, and
        // replaces any brush already stored under the key.
        this.Resources[key] = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
    }

    private static bool IsDarkColor(Color color)
    {
        // Rec. 709 weights on raw 0–255 channels, scaled to 0–1. For example, (60,60,60) gives
        // about 0.235, so it counts as dark, while a mid grey of 128 gives about 0.502, so it does
        // not.
        var luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255d;
        return luminance < 0.5;
    }
}
