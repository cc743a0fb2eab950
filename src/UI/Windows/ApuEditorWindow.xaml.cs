/*
 * Hosts an ApuPanel in a standalone WPF window styled after the current Rhino theme. The
 * constructor fills the window's resource dictionary with named brushes before putting the panel
 * in EditorHost, then tries to make Rhino's main window its Win32 owner. ApplyRhinoTheme picks a
 * palette from the luminance of Rhino's panel background, and SetBrushResource stores each colour
 * under a fixed key after converting it from System.Drawing to a WPF colour. A custom header lets
 * the user drag the window unless the press lands on a button, and the close button just closes
 * it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NorviLin.UI.Panels;
using Rhino;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows
{
    /// <summary>
    /// Editor dedicado de APU, hospedado dentro de una ventana WPF propia.
    /// </summary>
    public partial class ApuEditorWindow : Window
    {
        public ApuEditorWindow(ApuPanel editorPanel)
        {
            InitializeComponent();
            // Runs before the panel is assigned, so every brush key already exists in the window
            // resources when EditorHost receives the panel.
            ApplyRhinoTheme();
            EditorHost.Content = editorPanel;

            // Make Rhino the owner so the editor stays in front of it.
            var rhinoHandle = RhinoApp.MainWindowHandle();
            // A zero handle means Rhino reported no main window; the owner is then skipped and the
            // editor opens unowned.
            if (rhinoHandle != System.IntPtr.Zero)
            {
                try
                {
                    var helper = new WindowInteropHelper(this);
                    helper.Owner = rhinoHandle;
                }
                catch
                {
                    // ignored – window will still open.
                }
            }
        }

        /// <summary>
        /// Both branches write the same set of brush keys, so any lookup of those keys finds a
        /// value whichever theme is active.
        /// </summary>
        private void ApplyRhinoTheme()
        {
            // Mirror the Rhino theme into the editor window resources so the
            // inner ApuPanel picks up the chrome colours.
            var background = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);

            // Example: a background of (40, 40, 40) gives a luminance of about 0.16, so the dark
            // branch runs; (240, 240, 240) gives about 0.94, so the Rhino-derived branch runs.
            bool darkTheme = IsDarkColor(background);
            if(darkTheme)
            {
                // Rhino dark mode: use fixed design tokens.
                System.Drawing.Color pageBackground = background;
                System.Drawing.Color sectionBackground = System.Drawing.Color.FromArgb(255, 40, 40, 40);
                System.Drawing.Color controlBg = System.Drawing.Color.FromArgb(255, 51, 51, 51);
                System.Drawing.Color primaryText = System.Drawing.Color.FromArgb(255, 224, 224, 224);
                System.Drawing.Color border = System.Drawing.Color.FromArgb(255, 72, 72, 72);
                System.Drawing.Color tabBg = System.Drawing.Color.FromArgb(255, 58, 58, 58);

                SetBrushResource("PanelBackgroundBrush", pageBackground);
                SetBrushResource("PanelForegroundBrush", primaryText);
                SetBrushResource("PanelMutedForegroundBrush", System.Drawing.Color.FromArgb(255, 170, 170, 170));
                SetBrushResource("SurfaceBackgroundBrush", pageBackground);
                SetBrushResource("SurfaceElevatedBackgroundBrush", controlBg);
                SetBrushResource("SurfaceBorderBrush", border);
                SetBrushResource("HeaderBackgroundBrush", sectionBackground);
                SetBrushResource("TabActiveBackgroundBrush", controlBg);
                SetBrushResource("TabInactiveBackgroundBrush", pageBackground);
                SetBrushResource("TabActiveForegroundBrush", primaryText);
                SetBrushResource("TabInactiveForegroundBrush", primaryText);
                SetBrushResource("ButtonBackgroundBrush", tabBg);
                SetBrushResource("ButtonForegroundBrush", primaryText);
                SetBrushResource("ButtonBorderBrush", border);
                SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
                SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
                // Returns early so the light-mode assignments below never overwrite the dark
                // palette.
                return;
            }

            // Light mode: keep the usual Rhino derived palette.
            var foreground = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
            var secondaryFg = AppearanceSettings.GetPaintColor(PaintColor.TextDisabled);
            var controlBackground = AppearanceSettings.GetPaintColor((PaintColor)23);
            var controlBorder = AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);
            // The same numbered paint colour feeds both the elevated surface and the header
            // background.
            var headerBg = AppearanceSettings.GetPaintColor((PaintColor)23);
            var buttonBg = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
            SetBrushResource("PanelBackgroundBrush", background);
            SetBrushResource("PanelForegroundBrush", foreground);
            SetBrushResource("PanelMutedForegroundBrush", secondaryFg);
            SetBrushResource("SurfaceBackgroundBrush", background);
            SetBrushResource("SurfaceElevatedBackgroundBrush", controlBackground);
            SetBrushResource("SurfaceBorderBrush", controlBorder);
            SetBrushResource("HeaderBackgroundBrush", headerBg);
            SetBrushResource("TabActiveBackgroundBrush", controlBackground);
            SetBrushResource("TabInactiveBackgroundBrush", background);
            SetBrushResource("TabActiveForegroundBrush", foreground);
            SetBrushResource("TabInactiveForegroundBrush", foreground);
            SetBrushResource("ButtonBackgroundBrush", buttonBg);
            // Button text is fixed black in this branch rather than read from Rhino, while the
            // active-button colours match the dark branch.
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.Black);
            SetBrushResource("ButtonBorderBrush", controlBorder);
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }

        /// <summary>
        /// Copies all four ARGB channels into a new WPF brush and either replaces the existing
        /// entry or adds a new one, so calling this again for the same key updates the entry
        /// instead of failing on a duplicate key.
        /// </summary>
        private void SetBrushResource(string key, System.Drawing.Color color)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));

            if(Resources.Contains(key))
            {
                Resources[key] = brush;
            }
            else
            {
                Resources.Add(key, brush);
            }
        }

        private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press starts a drag; DragMove itself raises an exception when the left button
            // is not down.
            if(e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }

            // A press on a button, or on anything inside one, found by walking up from the
            // original source, is left to that button, so the header's close button still clicks
            // instead of starting a drag.
            if(FindParent<ButtonBase>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            // Any exception from DragMove is swallowed, so a failed drag never escapes the event
            // handler.
            try
            {
                DragMove();
            }
            catch
            {
                // ignored
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns true for luminance below one half: pure blue (0, 0, 255) gives 0.07 and counts
        /// as dark, while pure green (0, 255, 0) gives 0.72 and counts as light.
        /// </summary>
        private static bool IsDarkColor(System.Drawing.Color color)
        {
            // Perceptual luminance (ITU-R BT.709)
            double lum = ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255.0;
            return lum < 0.5;
        }

        /// <summary>
        /// Walks up the visual tree, starting with the element itself, and returns the first
        /// element of type T; it returns null when the start is null or the root is reached without
        /// a match.
        /// </summary>
        private static T FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while(child != null)
            {
                if(child is T typed)
                {
                    return typed;
                }

                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }

            return null!;
        }
    }
}
