/*
 * A dialog that collects the settings for a Make2D+ run: a block, layout units, padding, preview
 * spacing, dimensioning, the bottom view, and one target frame per face. The constructor copies
 * the inputs, applies Rhino's panel colors, and fills the combo boxes while _suppressEvents is
 * set. It then selects the first block. Choosing a block refills every face's frame list and then
 * restores the targets saved for that block and face. TryBuildOptions checks the fields and builds
 * the result. OK, Preview and TryGetCurrentOptions all use it, so they share the same rules.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rhino;
using Rhino.ApplicationSettings;
using Color = System.Drawing.Color;

namespace NorviLin.UI.Windows;

public partial class Make2DPlusOptionsWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// One block the user can pick. Key is the first half of each saved-target key, and FrameNames
    /// becomes every face's list of frames.
    /// </summary>
    public sealed class BlockChoice
    {
        public string Key { get; init; } = string.Empty;
        public Guid InstanceId { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public IReadOnlyList<string> FrameNames { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// One view row in the dialog. PropertyChanged is raised only when a value really changes, and
    /// the window subscribes to it for every face in its constructor.
    /// </summary>
    public sealed class FaceOption : INotifyPropertyChanged
    {
        private bool _enabled;
        private string _targetFrameName = string.Empty;

        public string Key { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;

                _enabled = value;
                OnPropertyChanged();
            }
        }

        public string TargetFrameName
        {
            get => _targetFrameName;
            set
            {
                // A null value becomes empty. The comparison ignores case, so setting "FRAME A"
                // over "Frame A" keeps the old spelling and raises no change.
                string normalized = value ?? string.Empty;
                if (string.Equals(_targetFrameName, normalized, StringComparison.OrdinalIgnoreCase))
                    return;

                _targetFrameName = normalized;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// ApplyFramesForCurrentBlock refills this list on each block change. The property is
        /// getter-only, so bindings keep the same collection instance.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> AvailableFrames { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The result built by TryBuildOptions. PaddingMillimeters takes the padding number as typed,
    /// with no conversion for the chosen LayoutUnitSystem.
    /// </summary>
    public sealed class Make2DPlusOptions
    {
        public Guid SelectedBlockInstanceId { get; init; }
        public string SelectedBlockKey { get; init; } = string.Empty;
        public UnitSystem LayoutUnitSystem { get; init; } = UnitSystem.Millimeters;
        public double PaddingMillimeters { get; init; } = 10d;
        public double PreviewSpacingModelUnits { get; init; } = 100d;
        public bool DimensionEnabled { get; init; } = true;
        public bool IncludeBottomView { get; init; } = true;
        public IReadOnlyList<FaceAssignment> Assignments { get; init; } = Array.Empty<FaceAssignment>();
    }

    /// <summary>
    /// A snapshot of one FaceOption at build time. Enabled is forced to false for the Bottom face
    /// when the bottom view is excluded.
    /// </summary>
    public sealed class FaceAssignment
    {
        public string FaceKey { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public bool Enabled { get; init; }
        public string TargetFrameName { get; init; } = string.Empty;
    }

    public sealed class PreviewChangedEventArgs : EventArgs
    {
        public PreviewChangedEventArgs(Make2DPlusOptions options)
        {
            Options = options;
        }

        public Make2DPlusOptions Options { get; }
    }

    /// <summary>
    /// Raised only when the current fields pass validation. Invalid input raises nothing and shows
    /// no message.
    /// </summary>
    public event EventHandler<PreviewChangedEventArgs>? PreviewRequested;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The same list is the block combo's ItemsSource, so its order sets which block is selected
    /// first.
    /// </summary>
    private readonly List<BlockChoice> _blockChoices;
    /// <summary>
    /// Keys have the form "blockKey|faceKey" and match without regard to case. The dictionary is a
    /// copy, so later changes to the caller's dictionary don't reach it.
    /// </summary>
    private readonly Dictionary<string, string> _savedFaceTargets;
    /// <summary>
    /// True while the window changes its own combo boxes or face properties, so handlers that check
    /// it skip those changes.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// Assigned only by a successful OK. After Cancel it stays null.
    /// </summary>
    public Make2DPlusOptionsWindow.Make2DPlusOptions SelectedOptions { get; private set; }
    public bool Accepted { get; private set; }
    public ObservableCollection<FaceOption> FaceOptions { get; }

    public Make2DPlusOptionsWindow(
        IEnumerable<BlockChoice> blockChoices,
        IEnumerable<FaceOption> faceOptions,
        IReadOnlyDictionary<string, string> savedFaceTargets = null,
        UnitSystem layoutUnitSystem = UnitSystem.Millimeters)
    {
        // Null block or face sequences become empty lists, so the window still opens, but
        // TryBuildOptions then fails with the block error.
        _blockChoices = blockChoices?.ToList() ?? new List<BlockChoice>();
        _savedFaceTargets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Two incoming keys that differ only in case collapse to one entry, and the later value
        // wins.
        foreach (KeyValuePair<string, string> pair in savedFaceTargets ?? new Dictionary<string, string>())
            _savedFaceTargets[pair.Key] = pair.Value;
        FaceOptions = new ObservableCollection<FaceOption>(faceOptions ?? Array.Empty<FaceOption>());
        foreach (FaceOption face in FaceOptions)
            face.PropertyChanged += OnFaceOptionPropertyChanged;

        // InitializeComponent creates the named controls, so it has to run before the theme and
        // combo-box code below.
        InitializeComponent();
        ApplyRhinoTheme();

        // A unit other than these three leaves no unit selected, so TryBuildOptions reports the
        // units error until the user picks one.
        _suppressEvents = true;
        LayoutUnitsComboBox.ItemsSource = new[] { UnitSystem.Millimeters, UnitSystem.Centimeters, UnitSystem.Meters };
        LayoutUnitsComboBox.SelectedItem = layoutUnitSystem;
        VignetteBlockComboBox.ItemsSource = _blockChoices;
        // Suppression ends before the first block is selected, so that selection change runs as
        // normal.
        _suppressEvents = false;
        if (_blockChoices.Count > 0)
            VignetteBlockComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Builds frozen brushes under fixed resource keys. A dark panel gets a fixed grey palette, and
    /// a light panel reads Rhino's paint colors. The method then points the WPF system-color keys
    /// at the same brushes.
    /// </summary>
    private void ApplyRhinoTheme()
    {
        Color panelBackground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
        bool isDark = IsDarkColor(panelBackground);

        // Fixed greys are used here. Only the panel background comes from Rhino.
        if (isDark)
        {
            Color panelForeground = Color.FromArgb(255, 224, 224, 224);
            Color controlBackground = Color.FromArgb(255, 58, 58, 58);
            Color controlForeground = Color.FromArgb(255, 232, 232, 232);
            Color controlBorder = Color.FromArgb(255, 58, 58, 58);
            Color gridLine = Color.FromArgb(255, 43, 43, 43);
            Color headerBackground = Color.FromArgb(255, 51, 51, 51);
            Color selection = Color.FromArgb(255, 74, 106, 138);
            Color selectionText = Color.FromArgb(255, 255, 255, 255);
            Color buttonBackground = Color.FromArgb(255, 58, 58, 58);
            Color buttonForeground = panelForeground;
            Color buttonBorder = controlBorder;

            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", panelForeground);
            SetBrushResource("ControlBackgroundBrush", controlBackground);
            SetBrushResource("ControlForegroundBrush", controlForeground);
            SetBrushResource("ControlBorderBrush", controlBorder);
            SetBrushResource("GridLineBrush", gridLine);
            SetBrushResource("HeaderBackgroundBrush", headerBackground);
            SetBrushResource("SelectionBrush", selection);
            SetBrushResource("SelectionTextBrush", selectionText);
            SetBrushResource("ButtonBackgroundBrush", buttonBackground);
            SetBrushResource("ButtonForegroundBrush", buttonForeground);
            SetBrushResource("ButtonBorderBrush", buttonBorder);
            SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(255, 255, 255, 255));
        }
        else
        {
            Color panelForeground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
            Color controlBackground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor((PaintColor)20);
            Color controlBorder = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(PaintColor.NormalBorder);
            Color gridLine = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor((PaintColor)21);
            Color headerBackground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor((PaintColor)23);
            Color selection = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(PaintColor.ActiveCaption);
            // The selection text color is picked for contrast with the selection background,
            // because Rhino gives no matching text color.
            Color selectionText = GetContrastingColor(selection);
            Color buttonBackground = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
            Color buttonForeground = panelForeground;
            Color buttonBorder = controlBorder;

            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", panelForeground);
            SetBrushResource("ControlBackgroundBrush", controlBackground);
            // In the light theme, control text and button text both reuse the panel foreground.
            SetBrushResource("ControlForegroundBrush", panelForeground);
            SetBrushResource("ControlBorderBrush", controlBorder);
            SetBrushResource("GridLineBrush", gridLine);
            SetBrushResource("HeaderBackgroundBrush", headerBackground);
            SetBrushResource("SelectionBrush", selection);
            SetBrushResource("SelectionTextBrush", selectionText);
            SetBrushResource("ButtonBackgroundBrush", buttonBackground);
            SetBrushResource("ButtonForegroundBrush", panelForeground);
            SetBrushResource("ButtonBorderBrush", buttonBorder);
            SetBrushResource("ButtonActiveBackgroundBrush", Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", Color.FromArgb(255, 255, 255, 255));
        }

        // Controls whose templates look up these system brush keys take the theme colors. Gray
        // text is mapped to the normal foreground, so disabled text reads the same as enabled
        // text.
        Resources[SystemColors.WindowBrushKey] = Resources["ControlBackgroundBrush"];
        Resources[SystemColors.WindowTextBrushKey] = Resources["ControlForegroundBrush"];
        Resources[SystemColors.HighlightBrushKey] = Resources["ButtonActiveBackgroundBrush"];
        Resources[SystemColors.HighlightTextBrushKey] = Resources["ButtonActiveForegroundBrush"];
        Resources[SystemColors.ControlBrushKey] = Resources["ControlBackgroundBrush"];
        Resources[SystemColors.ControlTextBrushKey] = Resources["ControlForegroundBrush"];
        Resources[SystemColors.GrayTextBrushKey] = Resources["ControlForegroundBrush"];
    }

    private static bool IsDarkColor(Color color)
    {
        // Weighted luminance from 0 to 1. For example, (50, 50, 50) gives 0.196, which counts as
        // dark, and (128, 128, 128) gives 0.502, which counts as light.
        double luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
        return luminance < 0.45;
    }

    private static Color GetContrastingColor(Color background)
    {
        double luminance = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255.0;
        // For example, (0, 120, 215) gives about 0.397, so the text is white. A background above
        // 0.6 gets black text.
        return luminance > 0.6 ? Color.Black : Color.White;
    }

    private void SetBrushResource(string key, Color color)
    {
        SolidColorBrush brush = new(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        // A frozen brush can't be changed, so one instance can be shared by every control that
        // uses the key.
        brush.Freeze();
        Resources[key] = brush;
    }

    private void OnFaceOptionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressEvents)
            return;
    }

    /// <summary>
    /// Frames must be refilled first, because the saved targets are only accepted if they appear in
    /// the new frame list.
    /// </summary>
    private void OnVignetteBlockChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFramesForCurrentBlock();
        ApplySavedTargetsForCurrentBlock();
    }

    /// <summary>
    /// With no block selected, the frame lists are emptied and every target that isn't blank is
    /// cleared.
    /// </summary>
    private void ApplyFramesForCurrentBlock()
    {
        IReadOnlyList<string> frames = GetSelectedBlock()?.FrameNames ?? Array.Empty<string>();

        _suppressEvents = true;
        try
        {
            foreach (FaceOption face in FaceOptions)
            {
                face.AvailableFrames.Clear();
                foreach (string frame in frames)
                    face.AvailableFrames.Add(frame);

                // A blank target is left as it is. A target missing from the new list, compared
                // without regard to case, is cleared.
                if (!string.IsNullOrWhiteSpace(face.TargetFrameName) &&
                    !face.AvailableFrames.Contains(face.TargetFrameName, StringComparer.OrdinalIgnoreCase))
                {
                    face.TargetFrameName = string.Empty;
                }
            }
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    /// <summary>
    /// For each face, a saved target that exists in the frames replaces the current choice.
    /// Otherwise a blank target takes the first frame, and a target that isn't blank is kept.
    /// </summary>
    private void ApplySavedTargetsForCurrentBlock()
    {
        BlockChoice? block = GetSelectedBlock();
        // With no block selected, the targets left by ApplyFramesForCurrentBlock stay unchanged.
        if (block is null)
            return;

        _suppressEvents = true;
        try
        {
            foreach (FaceOption face in FaceOptions)
            {
                string key = BuildMappingKey(block.Key, face.Key);
                if (_savedFaceTargets.TryGetValue(key, out string? savedTarget) &&
                    face.AvailableFrames.Contains(savedTarget, StringComparer.OrdinalIgnoreCase))
                {
                    face.TargetFrameName = savedTarget;
                    continue;
                }

                // Only blank targets get this default, so a valid choice the user already made
                // survives a block change.
                if (face.AvailableFrames.Count > 0 && string.IsNullOrWhiteSpace(face.TargetFrameName))
                    face.TargetFrameName = face.AvailableFrames[0];
            }
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    private void OnOptionsValueChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressEvents)
            return;
    }

    private void RaisePreviewRequested()
    {
        if (!TryBuildOptions(out Make2DPlusOptions? options, out _))
            return;

        // options is not null here, because TryBuildOptions returned true.
        PreviewRequested?.Invoke(this, new PreviewChangedEventArgs(options!));
    }

    /// <summary>
    /// Lets the host read the current settings without closing the dialog. The validation message
    /// is discarded, and false means no options.
    /// </summary>
    public bool TryGetCurrentOptions(out Make2DPlusOptions? options)
    {
        return TryBuildOptions(out options, out _);
    }

    /// <summary>
    /// Checks run in order: block, units, padding of at least 0, and preview spacing above 0. The
    /// first failure sets its message and returns false with options left null.
    /// </summary>
    private bool TryBuildOptions(out Make2DPlusOptions? options, out string error)
    {
        options = null;
        error = string.Empty;

        BlockChoice? block = GetSelectedBlock();
        if (block is null)
        {
            error = "Selecciona un bloque viñeta.";
            return false;
        }

        if (LayoutUnitsComboBox.SelectedItem is not UnitSystem layoutUnits)
        {
            error = "Selecciona unidades de layout.";
            return false;
        }

        if (!TryParseDouble(PaddingTextBox.Text, out double padding) || padding < 0d)
        {
            error = "Padding inválido. Usa un número >= 0.";
            return false;
        }

        // Padding may be 0, but a spacing of 0 is rejected.
        if (!TryParseDouble(PreviewSpacingTextBox.Text, out double previewSpacing) || previewSpacing <= 0d)
        {
            error = "Separación preview inválida. Usa una distancia > 0.";
            return false;
        }

        // An indeterminate (null) check state counts as unchecked. The same holds for
        // AcotarCheckBox below.
        bool includeBottomView = IncludeBottomViewCheckBox.IsChecked == true;

        List<FaceAssignment> assignments = new(FaceOptions.Count);
        foreach (FaceOption face in FaceOptions)
        {
            bool enabled = face.Enabled;
            // When the bottom view is excluded, the Bottom face is turned off whatever its own
            // checkbox says. The key match ignores case.
            if (!includeBottomView && string.Equals(face.Key, "Bottom", StringComparison.OrdinalIgnoreCase))
                enabled = false;

            assignments.Add(new FaceAssignment
            {
                FaceKey = face.Key,
                Label = face.Label,
                Enabled = enabled,
                TargetFrameName = (face.TargetFrameName ?? string.Empty).Trim()
            });
        }

        options = new Make2DPlusOptions
        {
            SelectedBlockInstanceId = block.InstanceId,
            SelectedBlockKey = block.Key,
            LayoutUnitSystem = layoutUnits,
            PaddingMillimeters = padding,
            PreviewSpacingModelUnits = previewSpacing,
            DimensionEnabled = AcotarCheckBox.IsChecked == true,
            IncludeBottomView = includeBottomView,
            Assignments = assignments
        };

        return true;
    }

    /// <summary>
    /// Commas become periods before an invariant parse, so "12,5" and "12.5" both give 12.5.
    /// "1,234.5" becomes "1.234.5" and fails. Empty or blank text returns false with a value of 0.
    /// </summary>
    private static bool TryParseDouble(string? text, out double value)
    {
        value = 0d;
        string normalized = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return false;

        normalized = normalized.Replace(',', '.');
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private BlockChoice? GetSelectedBlock()
    {
        // Null when nothing is selected.
        return VignetteBlockComboBox.SelectedItem as BlockChoice;
    }

    /// <summary>
    /// On a validation failure the message is shown and the dialog stays open. DialogResult can
    /// only be set on a window opened with ShowDialog, and setting it ends that modal loop.
    /// </summary>
    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (!TryBuildOptions(out Make2DPlusOptions? options, out string error))
        {
            MessageBox.Show(error, "Make2D+", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SelectedOptions = options!;
        Accepted = true;
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        DialogResult = false;
        Close();
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "Flujo Make2D+:\n" +
            "1) Selecciona bloque viñeta y unidades del layout.\n" +
            "2) Ajusta padding.\n" +
            "3) Activa/desactiva vistas y asigna una curva destino por vista.\n" +
            "4) OK para generar curvas y layout.",
            "Make2D+",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        RaisePreviewRequested();
    }

    /// <summary>
    /// For example, block "V1" and face "Front" give "V1|Front", the form that the saved targets
    /// dictionary is keyed by.
    /// </summary>
    private static string BuildMappingKey(string blockKey, string faceKey)
    {
        return $"{blockKey}|{faceKey}";
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
