/*
 * Shows the selected scale and its object count, and offers confirm and cancel buttons that raise
 * events for the caller. The window blocks every close attempt except one made through
 * RequestClose, which both buttons call after raising their event. At construction it reads
 * Rhino's panel color and fills the window's brush resources with dark or light colors to match.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows
{
    public sealed record ScaleOption(double Scale, int Count)
    {
        public string Display => $"Escala {Scale} - {Count} objeto(s)";
    }

    public partial class EditModeWindow : System.Windows.Window
    {
        /// <summary>
        /// Stays false until RequestClose; while false, OnWindowClosing cancels the close, so the
        /// title-bar close button or Alt+F4 cannot dismiss the window.
        /// </summary>
        private bool _allowClose;

        /// <summary>
        /// Handlers run before RequestClose, so they still see the window open.
        /// </summary>
        public event EventHandler? ConfirmRequested;
        public event EventHandler? CancelRequested;

        public EditModeWindow(double scale, int count)
        {
            InitializeComponent();
            ApplyRhinoTheme();
            ScaleTextBlock.Text = $"Escala seleccionada: {scale} — {count} objeto(s)";
            // Without this hook the _allowClose flag would have no effect.
            Closing += OnWindowClosing;
        }

        private void OnConfirmClick(object sender, System.Windows.RoutedEventArgs e)
        {
            ConfirmRequested?.Invoke(this, EventArgs.Empty);
            RequestClose();
        }

        private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
            RequestClose();
        }

        /// <summary>
        /// The owner can call this to dismiss the window in code. The flag must be set before Close
        /// so that OnWindowClosing lets the close go through.
        /// </summary>
        public void RequestClose()
        {
            _allowClose = true;
            Close();
        }

        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
            }
        }

        private void OnWindowHeaderMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so this check guards the call.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void ApplyRhinoTheme()
        {
            var panel = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            // Dark themes use fixed grays. Light themes read their colors from Rhino's settings,
            // except that button text is forced to black.
            if (IsDarkColor(panel))
            {
                var foreground = Color.FromArgb(255, 224, 224, 224);
                var headerBg = Color.FromArgb(255, 51, 51, 51);
                var buttonBg = Color.FromArgb(255, 58, 58, 58);
                var buttonFg = foreground;
                SetBrushResource("PanelBackgroundBrush", panel);
                SetBrushResource("PanelForegroundBrush", foreground);
                SetBrushResource("HeaderBackgroundBrush", headerBg);
                SetBrushResource("ButtonBackgroundBrush", buttonBg);
                SetBrushResource("ButtonForegroundBrush", buttonFg);
                SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(255, 0, 120, 215));
                SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(255, 255, 255, 255));
            }
            else
            {
                var foreground = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
                SetBrushResource("PanelBackgroundBrush", panel);
                SetBrushResource("PanelForegroundBrush", foreground);
                SetBrushResource("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor((PaintColor)23));

                var buttonBg = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
                SetBrushResource("ButtonBackgroundBrush", buttonBg);
                SetBrushResource("ButtonForegroundBrush", Color.Black);
                SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(255, 0, 120, 215));
                SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(255, 255, 255, 255));
            }
        }

        private void SetBrushResource(string key, Color color)
        {
            // Copies each channel, alpha included, from the System.Drawing color into a WPF brush.
            Resources[key] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        private static bool IsDarkColor(Color color)
        {
            double r = color.R / 255.0;
            double g = color.G / 255.0;
            double b = color.B / 255.0;
            // Weighted sum of the channels scaled to 0–1, with green weighted most; e.g. a panel
            // of (128,128,128) gives about 0.502, so it counts as light.
            double luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            return luminance < 0.5;
        }
    }
}
