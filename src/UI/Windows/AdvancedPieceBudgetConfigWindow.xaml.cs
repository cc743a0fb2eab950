/*
 * Gathers the settings for adding one new variable to piece budget cards: name, unit, APU code,
 * quantity, template and which cards it targets. The constructor first styles the window from
 * Rhino's panel colors. It then wraps each card descriptor in a checkable TargetItemVm row and
 * fills the APU list with cleaned, sorted codes. OnApplyClick validates the input, stores the
 * quantity and template in fields and closes with DialogResult true, after which the caller reads
 * the public properties. Close and Cancel both close with DialogResult false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rhino.ApplicationSettings;
using static NorviLin.UI.Panels.ApuPanel;

namespace NorviLin.UI.Windows;

public partial class AdvancedPieceBudgetConfigWindow : Window
{
    /// <summary>
    /// Row model for one target card: copies the descriptor's id, piece, count and display name
    /// once, and only IsSelected can change afterwards.
    /// </summary>
    private sealed class TargetItemVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts true, so every card is checked when the window opens.
        /// </summary>
        private bool _isSelected = true;

        public TargetItemVm(PieceBudgetCardDescriptor descriptor)
        {
            TakeoffId = descriptor.TakeoffId;
            Pieza = descriptor.Pieza;
            CantidadPiezas = descriptor.CantidadPiezas;
            Label = descriptor.DisplayName;
        }

        public string TakeoffId { get; }
        public string Pieza { get; }
        public double CantidadPiezas { get; }
        public string Label { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notification is raised only on a real change, so "select all" on rows that are
                // already checked raises nothing.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Paint color used for the elevated surface and header brushes in the light theme, built from
    /// its numeric enum value.
    /// </summary>
    private const PaintColor ElevatedSurfacePaintColor = (PaintColor)23;

    private readonly System.Collections.ObjectModel.ObservableCollection<TargetItemVm> _targets;
    /// <summary>
    /// Stays 1.0 until OnApplyClick parses the quantity box, which also falls back to 1.0 on bad
    /// input.
    /// </summary>
    private double _variableQuantity = 1.0;
    /// <summary>
    /// Default template label, also used when the combo box has no ComboBoxItem selected.
    /// </summary>
    private string _selectedTemplate = "Plantilla actual";

    public AdvancedPieceBudgetConfigWindow(
        IReadOnlyList<PieceBudgetCardDescriptor> cards,
        IReadOnlyList<string> availableApuCodes,
        string? initialApuCode)
    {
        InitializeComponent();
        // Writes the brush resources right after the controls are created and before any data is
        // bound.
        ApplyRhinoTheme();

        // A null card list gives an empty target list rather than an exception.
        _targets = new System.Collections.ObjectModel.ObservableCollection<TargetItemVm>(
            (cards ?? Array.Empty<PieceBudgetCardDescriptor>())
            .Select(card => new TargetItemVm(card)));
        DataContext = this;
        TargetsItemsControl.ItemsSource = _targets;

        // Codes are trimmed, blanks dropped, duplicates removed ignoring case, then sorted: ["
        // A1", "a1", "", "B2"] becomes ["A1", "B2"], because Distinct keeps the first spelling it
        // sees.
        VariableApuComboBox.ItemsSource = (availableApuCodes ?? Array.Empty<string>())
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(code => code, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A given initial code goes into the box as text; otherwise the first code is selected
        // when the list has any.
        if (!string.IsNullOrWhiteSpace(initialApuCode))
            VariableApuComboBox.Text = initialApuCode.Trim();
        else if (VariableApuComboBox.Items.Count > 0)
            VariableApuComboBox.SelectedIndex = 0;
        // If nothing is selected yet but codes exist, the first code is selected and its text is
        // then copied into the box.
        if (VariableApuComboBox.SelectedIndex < 0 && VariableApuComboBox.Items.Count > 0)
            VariableApuComboBox.SelectedIndex = 0;
        if (VariableApuComboBox.SelectedItem is string selectedApu)
            VariableApuComboBox.Text = selectedApu;
        // Selects the first template entry, which OnApplyClick reads as a ComboBoxItem's content.
        TemplateComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// These read the controls at call time, trimmed, and give an empty string when the text is
    /// null.
    /// </summary>
    public string VariableName => VariableNameTextBox.Text?.Trim() ?? string.Empty;
    public string VariableUnit => VariableUnitTextBox.Text?.Trim() ?? string.Empty;
    public string VariableApuCode
    {
        get
        {
            // Typed text takes priority over the selected item, so a code not in the list can
            // still be returned.
            var text = VariableApuComboBox.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(text))
                return text;
            return VariableApuComboBox.SelectedItem as string ?? string.Empty;
        }
    }
    public double VariableQuantity => _variableQuantity;
    public bool ApplyToAllCards => ApplyToAllCardsCheckBox.IsChecked == true;
    /// <summary>
    /// Recomputed on every access: checked rows only, with blank ids dropped, so checked cards that
    /// lack an id do not count as targets.
    /// </summary>
    public IReadOnlyList<string> SelectedTakeoffIds =>
        _targets.Where(target => target.IsSelected)
            .Select(target => target.TakeoffId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToList();
    public string TemplateSelection => _selectedTemplate;

    private void ApplyRhinoTheme()
    {
        // Rhino's panel background chooses the branch, and in both branches it is also the panel
        // brush.
        var rhinoPaneBackground = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
        var isDark = IsDarkColor(rhinoPaneBackground);
        if (isDark)
        {
            var foreground = System.Drawing.Color.FromArgb(255, 0xE0, 0xE0, 0xE0);
            var mutedForeground = System.Drawing.Color.FromArgb(255, 0xAA, 0xAA, 0xAA);
            var background = rhinoPaneBackground;
            var tabActiveBackground = System.Drawing.Color.FromArgb(255, 0x33, 0x33, 0x33);
            var tabInactiveBackground = System.Drawing.Color.FromArgb(255, 0x28, 0x28, 0x28);
            var inputBackground = System.Drawing.Color.FromArgb(255, 0x2A, 0x2A, 0x2A);
            var buttonBackground = System.Drawing.Color.FromArgb(255, 0x3A, 0x3A, 0x3A);
            var surfaceBorder = System.Drawing.Color.FromArgb(255, 0x48, 0x48, 0x48);
            var targetsContainerBackground = System.Drawing.Color.FromArgb(255, 0x22, 0x22, 0x22);
            var inputBorder = System.Drawing.Color.FromArgb(255, 0x4E, 0x4E, 0x4E);
            var buttonForeground = foreground;

            SetBrushResource("PanelBackgroundBrush", rhinoPaneBackground);
            SetBrushResource("PanelForegroundBrush", foreground);
            SetBrushResource("PanelMutedForegroundBrush", mutedForeground);
            SetBrushResource("SurfaceBackgroundBrush", background);
            SetBrushResource("SurfaceElevatedBackgroundBrush", tabActiveBackground);
            SetBrushResource("TargetsContainerBrush", targetsContainerBackground);
            SetBrushResource("InputBackgroundBrush", inputBackground);
            SetBrushResource("InputBorderBrush", inputBorder);
            SetBrushResource("SurfaceBorderBrush", surfaceBorder);
            SetBrushResource("HeaderBackgroundBrush", tabInactiveBackground);
            SetBrushResource("TabActiveBackgroundBrush", tabActiveBackground);
            SetBrushResource("TabInactiveBackgroundBrush", background);
            SetBrushResource("TabActiveForegroundBrush", foreground);
            SetBrushResource("TabInactiveForegroundBrush", foreground);
            SetBrushResource("ButtonBackgroundBrush", buttonBackground);
            SetBrushResource("ButtonForegroundBrush", buttonForeground);
            SetBrushResource("ButtonBorderBrush", surfaceBorder);
            // The active-button accent and its white text are the same in both themes.
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0x00, 0x78, 0xD7));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.White);
            return;
        }

        // The light branch takes most colors from Rhino's own paint settings, with black button
        // text.
        var lightForeground = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
        var lightMuted = AppearanceSettings.GetPaintColor(PaintColor.TextDisabled);
        var lightTabActive = AppearanceSettings.GetPaintColor(ElevatedSurfacePaintColor);
        var lightTabInactive = rhinoPaneBackground;
        var lightInput = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
        var lightButton = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
        var lightBorder = AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);
        var lightSurfaceBorder = AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);
        var lightTargetsContainerBackground = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
        var lightHeaderBackground = AppearanceSettings.GetPaintColor(ElevatedSurfacePaintColor);
        var lightButtonForeground = System.Drawing.Color.Black;

        SetBrushResource("PanelBackgroundBrush", rhinoPaneBackground);
        SetBrushResource("PanelForegroundBrush", lightForeground);
        SetBrushResource("PanelMutedForegroundBrush", lightMuted);
        SetBrushResource("SurfaceBackgroundBrush", rhinoPaneBackground);
        SetBrushResource("SurfaceElevatedBackgroundBrush", lightTabActive);
        SetBrushResource("TargetsContainerBrush", lightTargetsContainerBackground);
        SetBrushResource("InputBackgroundBrush", lightInput);
        SetBrushResource("InputBorderBrush", lightBorder);
        SetBrushResource("SurfaceBorderBrush", lightSurfaceBorder);
        SetBrushResource("HeaderBackgroundBrush", lightHeaderBackground);
        SetBrushResource("TabActiveBackgroundBrush", lightTabActive);
        SetBrushResource("TabInactiveBackgroundBrush", lightTabInactive);
        SetBrushResource("TabActiveForegroundBrush", lightForeground);
        SetBrushResource("TabInactiveForegroundBrush", lightForeground);
        SetBrushResource("ButtonBackgroundBrush", lightButton);
        SetBrushResource("ButtonForegroundBrush", lightButtonForeground);
        SetBrushResource("ButtonBorderBrush", lightBorder);
        SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0x00, 0x78, 0xD7));
        SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.White);
    }

    private void SetBrushResource(string key, System.Drawing.Color color)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
            color.A,
            color.R,
            color.G,
            color.B));

        // Replaces an existing key or adds a new one, so the method can be called again without a
        // duplicate-key error.
        if (Resources.Contains(key))
            Resources[key] = brush;
        else
            Resources.Add(key, brush);
    }

    private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drags only while the left button is actually down.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // A press that starts inside any button in the header is left to the button instead of
        // starting a drag.
        if (FindParent<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as System.Windows.DependencyObject) != null) return;
        // Any exception from DragMove is ignored, so a failed drag does not escape the handler.
        try { DragMove(); } catch { }
    }
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // The name is checked first; when it is blank nothing else is stored and the window stays
        // open.
        if (string.IsNullOrWhiteSpace(VariableName))
        {
            MessageBox.Show(this, "Ingresa un nombre para la nueva variable.", "Config. avanzada",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // TryParse writes into the field even when it fails, so a failed parse, zero or a negative
        // number is reset to 1.0: "0" or "abc" both give 1.0.
        if (!TryParseFlexibleNumber(VariableQuantityTextBox.Text, out _variableQuantity) || _variableQuantity <= 0)
            _variableQuantity = 1.0;

        // Quantity and template are stored before the target check, so they keep these values even
        // if that check keeps the window open.
        _selectedTemplate = (TemplateComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Plantilla actual";

        // The target check is skipped when "apply to all" is on, whatever rows are checked.
        if (!ApplyToAllCards && SelectedTakeoffIds.Count == 0)
        {
            MessageBox.Show(this, "Selecciona al menos una tarjeta objetivo o activa 'Aplicar a todas las tarjetas'.",
                "Config. avanzada", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only this path returns true, and only after the name and target checks pass.
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnSelectAllTargetsClick(object sender, RoutedEventArgs e)
    {
        foreach (var target in _targets) target.IsSelected = true;
    }

    private void OnClearTargetsClick(object sender, RoutedEventArgs e)
    {
        foreach (var target in _targets) target.IsSelected = false;
    }

    private static bool TryParseFlexibleNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var clean = text.Trim();
        // Cultures are tried in order. "1,5" parses as 1.5 under es-CL. "1.5" fails there because
        // Float does not allow group separators, then succeeds under the current or invariant
        // culture.
        var cultures = new[] { CultureInfo.GetCultureInfo("es-CL"), CultureInfo.CurrentCulture, CultureInfo.InvariantCulture };
        foreach (var culture in cultures)
        {
            if (double.TryParse(clean, NumberStyles.Float, culture, out value)) return true;
        }
        // Last attempt: every dot and comma becomes the current decimal separator, then parsing
        // uses NumberStyles.Any.
        return double.TryParse(
            clean.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                 .Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator),
            NumberStyles.Any,
            CultureInfo.CurrentCulture,
            out value);
    }

    private static bool IsDarkColor(System.Drawing.Color color)
    {
        // Weighted sum of the channels using the BT.709 coefficients. They add up to 1, so a grey
        // of 0x33 (51) gives 0.2, which is dark, and 0x80 (128) gives about 0.502, which is light.
        var luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
        return luminance < 0.5;
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            // The start node itself is checked first, then each visual parent, and the first node
            // of type T is returned; null when the tree runs out.
            if (child is T parent)
                return parent;
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }
}
