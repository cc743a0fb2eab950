/*
 * Shows a floating palette of module and form-widget buttons that the user can filter by search
 * text and drag out through a custom, cursor-following drag instead of WPF DragDrop. A press arms
 * a tagged payload, and moving past the system drag threshold starts the drag. From then on a 16
 * ms timer polls the cursor and the left button through user32, moves a ghost window and reports
 * screen points. When the button is found released, the drag ends and the drop callback fires. The
 * drag fields are shared between the mouse handlers, the timer tick and EndCustomDrag, and the
 * colors follow Rhino's panel paint settings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NorviLin.Core.Services;

namespace NorviLin.UI.Windows;

/// <summary>
/// Biblioteca flotante de elementos BudgetN. Los usuarios arrastran bloques de la paleta
/// hacia los viewports mediante un arrastre personalizado que sigue al cursor.
/// </summary>
public partial class BudgetNElementLibraryWindow : Window
{
    /// <summary>
    /// Each tag picks the button color and becomes the drag payload, and the label is what is shown
    /// and searched. Having a section kind is what gives these buttons the "Module:" prefix.
    /// </summary>
    private static readonly (string Tag, string Label, CosteoPdfSectionKind Section)[] Modules =
    {
        ("Seccion",       "Sección contenedora", CosteoPdfSectionKind.Seccion),
        ("Encabezado",    "Encabezado",     CosteoPdfSectionKind.Encabezado),
        ("Formulario",    "Formulario",     CosteoPdfSectionKind.Formulario),
        ("Tabla",         "Tabla",          CosteoPdfSectionKind.Tabla),
        ("Texto",         "Texto",          CosteoPdfSectionKind.Texto),
        ("Totales",       "Totales",        CosteoPdfSectionKind.Totales),
        ("Entregas",      "Entregas",       CosteoPdfSectionKind.Entregas),
        ("FormaPago",     "Forma de pago",  CosteoPdfSectionKind.FormaPago),
        ("DatosBancarios","Datos bancarios",CosteoPdfSectionKind.DatosBancarios),
        ("Firma",         "Firma",          CosteoPdfSectionKind.Firma),
        ("PiePagina",     "Pie de página",  CosteoPdfSectionKind.PiePagina),
    };

    /// <summary>
    /// These entries carry no section kind, so their buttons get the "FormWidget:" prefix.
    /// </summary>
    private static readonly (string Tag, string Label)[] FormWidgets =
    {
        ("Logo", "Logo"),
        ("QuoteNumber", "Nº cotización"),
        ("Date", "Fecha"),
        ("Company", "Empresa"),
        ("Customer", "Cliente"),
        ("Project", "Proyecto"),
        ("TextField", "Campo de texto"),
        ("RichText", "Texto enriquecido"),
        ("Text", "Texto simple"),
        ("Qr", "Código QR"),
        ("Separator", "Separador"),
        ("Field", "Campo dato"),
        ("QuoteBox", "Caja cotización"),
    };

    /// <summary>
    /// Window-relative position at mouse-down, compared against later moves to apply the drag
    /// threshold.
    /// </summary>
    private System.Windows.Point _dragStart;
    /// <summary>
    /// Payload armed by mouse-down and cleared as soon as a drag begins, so one press starts at
    /// most one drag.
    /// </summary>
    private string? _dragTag;
    private readonly Action<string> _onCustomDragStart;
    private readonly Action<System.Windows.Point> _onCustomDragMove;
    private readonly Action<string, System.Windows.Point> _onCustomDrop;
    /// <summary>
    /// The timer, ghost and tag exist only while a custom drag runs; EndCustomDrag resets all
    /// three.
    /// </summary>
    private DispatcherTimer? _customDragTimer;
    private BudgetNCustomDragGhostWindow? _customGhost;
    private string? _customDragTag;

    /// <summary>
    /// Polled with VK_LBUTTON (0x01); the high bit (0x8000) is set while the physical left button
    /// is down, even when the mouse is outside this window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKeyCode);

    /// <summary>
    /// Fills the cursor position in physical screen pixels.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    /// <summary>
    /// The callbacks are invoked in the order start, move once per timer tick, then drop once; each
    /// receives the prefixed tag and raw screen points.
    /// </summary>
    public BudgetNElementLibraryWindow(Action<string> onCustomDragStart, Action<System.Windows.Point> onCustomDragMove, Action<string, System.Windows.Point> onCustomDrop)
    {
        InitializeComponent();

        _onCustomDragStart = onCustomDragStart;
        _onCustomDragMove = onCustomDragMove;
        _onCustomDrop = onCustomDrop;

        ApplyRhinoTheme();
        PopulatePalettes();
    }

    private void PopulatePalettes()
    {
        // Clearing first keeps a second call from duplicating buttons.
        ModulePalettePanel.Children.Clear();
        FormWidgetPalettePanel.Children.Clear();

        foreach (var module in Modules)
        {
            ModulePalettePanel.Children.Add(CreatePaletteButton(module.Tag, module.Label, module.Section));
        }

        foreach (var widget in FormWidgets)
        {
            FormWidgetPalettePanel.Children.Add(CreatePaletteButton(widget.Tag, widget.Label, null));
        }
    }

    private Button CreatePaletteButton(string tag, string label, CosteoPdfSectionKind? kind)
    {
        // The Tag prefixes the raw tag, so "Tabla" becomes "Module:Tabla". The background uses the
        // tag's color at alpha 28 of 255, and the border uses it fully opaque.
        var button = new Button
        {
            Tag = (kind is null ? "FormWidget:" : "Module:") + tag,
            Content = label,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(28, GetColor(tag).R, GetColor(tag).G, GetColor(tag).B)),
            BorderBrush = new SolidColorBrush(GetColor(tag))
        };

        // Preview (tunneling) events reach these handlers before the button processes the press
        // itself.
        button.PreviewMouseLeftButtonDown += OnPaletteMouseDown;
        button.PreviewMouseMove += OnPaletteMouseMove;

        return button;
    }

    private void OnPaletteMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is Button b)
        {
            var payload = b.Tag as string;
            if (payload is null) return;

            // GetPosition(null) measures relative to the window root, the same reference used in
            // OnPaletteMouseMove.
            _dragStart = e.GetPosition(null);
            _dragTag = payload;
        }
    }

    private void OnPaletteMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // A drag needs the button still held and a payload armed by mouse-down.
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || string.IsNullOrWhiteSpace(_dragTag))
        {
            return;
        }

        if (sender is not Button)
        {
            return;
        }

        var current = e.GetPosition(null);
        var delta = _dragStart - current;
        // Both axes must stay under the threshold to be ignored. If the thresholds were 4, a delta
        // of (5, 0) would start the drag.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // The armed tag is cleared before the drag starts, so further move events during the same
        // press return early.
        var dragTag = _dragTag;
        _dragTag = null;
        BeginCustomDrag(dragTag);
    }

    /// <summary>
    /// The start callback gets the prefixed tag, while the ghost shows the stripped tag (for
    /// example "FormaPago"), not the display label.
    /// </summary>
    private void BeginCustomDrag(string tag)
    {
        _customDragTag = tag;
        _onCustomDragStart(tag);

        _customGhost = new BudgetNCustomDragGhostWindow(StripTagPrefix(tag));
        _customGhost.Show();

        // Input priority with a 16 ms interval gives roughly 60 position updates per second.
        _customDragTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _customDragTimer.Tick += OnCustomDragTimerTick;
        _customDragTimer.Start();
    }

    private void OnCustomDragTimerTick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_customDragTag))
        {
            EndCustomDrag();
            return;
        }

        // If the cursor cannot be read, the drag is cancelled without calling drop.
        if (!GetCursorPos(out var point))
        {
            EndCustomDrag();
            return;
        }

        var screenPoint = new System.Windows.Point(point.X, point.Y);
        // Ghost Left/Top are device-independent units, so physical pixels are divided by the DPI
        // scale. At 150% scale, cursor (300, 150) places the ghost at (200, 100), while the move
        // callback still gets (300, 150).
        var dpi = VisualTreeHelper.GetDpi(this);
        _customGhost?.MoveTo(new System.Windows.Point(point.X / dpi.DpiScaleX, point.Y / dpi.DpiScaleY));
        _onCustomDragMove(screenPoint);

        // Release is detected by polling rather than by a mouse event, and the drop uses the point
        // sampled on this tick. The tag is copied first because EndCustomDrag nulls it, and the
        // drag is ended before the callback so the ghost is already closed.
        if ((GetAsyncKeyState(0x01) & 0x8000) == 0)
        {
            var tag = _customDragTag;
            EndCustomDrag();
            _onCustomDrop(tag!, screenPoint);
        }
    }

    private void EndCustomDrag()
    {
        _customDragTimer?.Stop();
        _customDragTimer = null;
        _customGhost?.Close();
        _customGhost = null;
        _customDragTag = null;
    }

    /// <summary>
    /// Any tag not containing "Module:" is treated as having the "FormWidget:" prefix. For example,
    /// "FormWidget:Qr" becomes "Qr".
    /// </summary>
    private static string StripTagPrefix(string tag)
    {
        return tag.Contains("Module:", StringComparison.Ordinal)
            ? tag["Module:".Length..]
            : tag["FormWidget:".Length..];
    }

    /// <summary>
    /// Filtering compares the displayed label, not the tag; a blank query shows every button in
    /// both panels.
    /// </summary>
    private void OnSearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var query = (SearchTextBox.Text ?? string.Empty).Trim();

        foreach (var child in ModulePalettePanel.Children.OfType<Button>())
        {
            child.Visibility = Matches(child.Content?.ToString(), query) ? Visibility.Visible : Visibility.Collapsed;
        }

        foreach (var child in FormWidgetPalettePanel.Children.OfType<Button>())
        {
            child.Visibility = Matches(child.Content?.ToString(), query) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Case-insensitive ordinal substring match, so "tab" matches "Tabla"; a blank or whitespace
    /// query matches everything.
    /// </summary>
    private static bool Matches(string? text, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return (text ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Several tags share a color in pairs. Tags not listed, such as "Seccion", "Encabezado" or
    /// "Text", fall to the orange default, the same orange the ghost uses.
    /// </summary>
    private static System.Windows.Media.Color GetColor(string tag)
    {
        return tag switch
        {
            "Formulario" or "Logo" => System.Windows.Media.Color.FromRgb(76, 141, 255),
            "Tabla" or "Company" => System.Windows.Media.Color.FromRgb(46, 184, 114),
            "Date" or "Texto" => System.Windows.Media.Color.FromRgb(227, 163, 59),
            "Totales" or "Project" => System.Windows.Media.Color.FromRgb(155, 107, 255),
            "Entregas" or "Qr" => System.Windows.Media.Color.FromRgb(27, 166, 166),
            "Customer" or "FormaPago" => System.Windows.Media.Color.FromRgb(216, 107, 155),
            "DatosBancarios" => System.Windows.Media.Color.FromRgb(44, 156, 219),
            "Firma" or "Separator" => System.Windows.Media.Color.FromRgb(139, 149, 167),
            "QuoteBox" or "QuoteNumber" => System.Windows.Media.Color.FromRgb(227, 69, 69),
            _ => System.Windows.Media.Color.FromRgb(255, 122, 48)
        };
    }

    /// <summary>
    /// Rhino's panel brightness below 0.5 counts as dark. Dark themes get fixed grays (224 normal,
    /// 170 muted), while light themes copy Rhino's enabled and disabled text colors. The panel
    /// background copies the paint color including its alpha.
    /// </summary>
    private void ApplyRhinoTheme()
    {
        var panelColor = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground);
        var isDark = panelColor.GetBrightness() < 0.5f;

        Resources["PanelBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(panelColor.A, panelColor.R, panelColor.G, panelColor.B));
        Resources["PanelForegroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255,
            isDark ? (byte)224 : Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).R,
            isDark ? (byte)224 : Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).G,
            isDark ? (byte)224 : Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).B));

        Resources["PanelMutedForegroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255,
            isDark ? (byte)170 : Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).R,
            isDark ? (byte)170 : Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).G,
            isDark ? (byte)170 : Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).B));
    }

    /// <summary>
    /// Two sequential 32-bit ints, the layout GetCursorPos writes.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}

/// <summary>
/// Ventana sin marco, semitransparente y siempre al frente que sigue al cursor mientras dura
/// una operación de arrastre personalizado iniciada desde la paleta BudgetN.
/// </summary>
internal sealed class BudgetNCustomDragGhostWindow : Window
{
    /// <summary>
    /// A borderless, transparent, topmost window that is not activated and not hit-testable, so it
    /// does not take focus and the cursor stays on its real target.
    /// </summary>
    public BudgetNCustomDragGhostWindow(string title)
    {
        Width = 170;
        Height = 38;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;

        var shell = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(225, 255, 122, 48)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 170, 100)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 7, 12, 7)
        };

        shell.Child = new TextBlock
        {
            Text = title,
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        Content = shell;
    }

    /// <summary>
    /// Offsets the ghost 14 units right and down so it sits beside the cursor instead of under it.
    /// </summary>
    public void MoveTo(System.Windows.Point screenPoint)
    {
        Left = screenPoint.X + 14;
        Top = screenPoint.Y + 14;
    }
}
