/*
 * A WPF window that shows one request's id, user and comment, with colors taken from Rhino's
 * appearance settings. The constructor loads the XAML, stores theme brushes in the window's own
 * resource dictionary, cleans up the three strings with placeholder fallbacks, and then makes the
 * window its own data context. The only interactions are dragging the window by its header and
 * closing it.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows
{
    public partial class AdvanceRequestDetailWindow : Window
    {
        public string RequestId { get; }
        public string RequestUser { get; }
        public string RequestComment { get; }

        public AdvanceRequestDetailWindow(
            string requestId,
            string requestUser,
            string requestComment)
        {
            InitializeComponent();
            ApplyRhinoTheme();

            // Null, empty or whitespace-only input becomes "-". Any other input is trimmed, so "
            // ab " becomes "ab".
            RequestId = string.IsNullOrWhiteSpace(requestId) ? "-" : requestId.Trim();
            RequestUser = string.IsNullOrWhiteSpace(requestUser) ? "-" : requestUser.Trim();
            RequestComment = string.IsNullOrWhiteSpace(requestComment)
                ? "Sin detalle."
                : requestComment.Trim();

            // This is set after the get-only properties are filled, so bindings read the final
            // values.
            DataContext = this;
        }

        private void OnWindowHeaderMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is down, so the
            // call is guarded.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ApplyRhinoTheme()
        {
            System.Drawing.Color panelColor = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            // On a dark panel, a fixed gray palette replaces Rhino's other paint colors. On a
            // light panel, Rhino's colors are used, except that button text is black. The
            // active-button colors are the same in both branches.
            if (IsDarkColor(panelColor))
            {
                SetBrushResource("PanelBackgroundBrush", panelColor);
                SetBrushResource("PanelForegroundBrush", System.Drawing.Color.FromArgb(255, 224, 224, 224));
                SetBrushResource("ControlBackgroundBrush", System.Drawing.Color.FromArgb(255, 58, 58, 58));
                SetBrushResource("ControlBorderBrush", System.Drawing.Color.FromArgb(255, 58, 58, 58));
                SetBrushResource("HeaderBackgroundBrush", System.Drawing.Color.FromArgb(255, 51, 51, 51));
                SetBrushResource("ButtonBackgroundBrush", System.Drawing.Color.FromArgb(255, 58, 58, 58));
                SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.FromArgb(255, 224, 224, 224));
                SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
                SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
                return;
            }

            SetBrushResource("PanelBackgroundBrush", panelColor);
            SetBrushResource("PanelForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelText));
            SetBrushResource("ControlBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.StandardControlBackground));
            SetBrushResource("ControlBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.ButtonShadow));
            SetBrushResource("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.ContentHeaderBackground));
            SetBrushResource("ButtonBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.ButtonFace));
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.Black);
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }

        private static bool IsDarkColor(System.Drawing.Color color)
        {
            // Rec. 709 weights are applied to the 0–255 channels and scaled to 0–1. Alpha is
            // ignored. The weights sum to 1, so a gray (60,60,60) gives about 0.235 and counts as
            // dark, while (200,200,200) gives about 0.784 and counts as light.
            double luminance = ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255d;
            return luminance < 0.45;
        }

        private void SetBrushResource(string key, System.Drawing.Color color)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            // Freezing makes the brush immutable and usable from any thread.
            brush.Freeze();
            // The indexer replaces any existing resource with the same key.
            Resources[key] = brush;
        }
    }
}
