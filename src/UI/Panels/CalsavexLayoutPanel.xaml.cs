/*
 * Code-behind for a WPF panel inside Rhino that sets up a 2D layout step. It holds curve-style
 * rows, view-to-destination mapping rows, per-face toggles, a separation value, a view padding and
 * a template file and block selection. The constructor binds the grids to observable collections,
 * then InitializeM2D builds the default rows, and only after that LoadM2DUserSettings overwrites
 * those defaults from stored values. Values are kept in two stores: plugin-wide user settings
 * under the Key* constants, and strings in the active Rhino document for the template block.
 * SaveM2DUserSettings writes every value back at once, after cell edits and template changes.
 */
using System.Windows.Controls;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using NorviLin.Core.Services.Ui;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry.Intersect;
using Rhino.DocObjects;
using NorviLin.Commands;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexLayoutPanel : UserControl
    {
        private const string KeyTemplatePath = "NorviLin.M2D.Panel.TemplatePath";
        private const string KeyTemplateLayout = "NorviLin.M2D.Panel.TemplateLayout";
        private const string KeyLayoutName = "NorviLin.M2D.Panel.LayoutName";
        /// <summary>
        /// This prefix is joined with a row's ViewKey to make one setting per view row, for example
        /// "NorviLin.M2D.Panel.Map.Front".
        /// </summary>
        private const string KeyMapPrefix = "NorviLin.M2D.Panel.Map.";
        private const string KeyLayoutViewPadding = "NorviLin.M2D.Panel.LayoutViewPadding";
        /// <summary>
        /// This key goes to the active document's string table, not to user settings, so each .3dm
        /// file keeps its own block choice. SaveM2DUserSettings writes the same value under
        /// KeyTemplateLayout as well.
        /// </summary>
        private const string DocKeyTemplateBlock = "NorviLin.Layout.M2D.TemplateBlock";
        private const string KeySep = "NorviLin.M2D.Panel.Sep";
        private const string KeyFaceFront = "NorviLin.M2D.Panel.Face.Front";
        private const string KeyFaceBack = "NorviLin.M2D.Panel.Face.Back";
        private const string KeyFaceRight = "NorviLin.M2D.Panel.Face.Right";
        private const string KeyFaceLeft = "NorviLin.M2D.Panel.Face.Left";
        private const string KeyFaceTop = "NorviLin.M2D.Panel.Face.Top";
        private const string KeyFaceBottom = "NorviLin.M2D.Panel.Face.Bottom";
        public const string PanelTitle = "Calsavex-Layout";
        /// <summary>
        /// Bound to LayoutsGrid in the constructor; other rows feed the M2D grids and dialogs.
        /// </summary>
        private readonly ObservableCollection<LayoutRow> _layouts = new ObservableCollection<LayoutRow>();
        private readonly ObservableCollection<M2DCurveRow> _m2dCurveRows = new ObservableCollection<M2DCurveRow>();
        private readonly ObservableCollection<M2DViewMapRow> _m2dViewMapRows = new ObservableCollection<M2DViewMapRow>();
        /// <summary>
        /// Object ids held by the panel for the layout preview.
        /// </summary>
        private readonly List<Guid> _m2dLayoutPreviewObjectIds = new List<Guid>();
        private Window? _m2dCurveConfigWindow;
        private Window? _m2dLayoutPreviewWindow;
        private Canvas? _m2dLayoutPreviewWindowCanvas;
        private TextBlock? _m2dLayoutPreviewWindowStatus;
        private Button? _m2dLayoutPreviewResetButton;
        private TextBox? _m2dLayoutPreviewPaddingTextBox;
        private string? _layoutPreviewHoverDestination;
        /// <summary>
        /// Clamped to zero or more when loaded, with 15 as the stored default.
        /// </summary>
        private double _m2dLayoutViewPadding;
        private Guid _m2dSelectedObjectId = Guid.Empty;
        private TextBox? _m2dSepConfigTextBox;
        private ComboBox? _m2dFrontFaceConfigComboBox;
        private CheckBox? _m2dFaceFrontConfigCheckBox;
        private CheckBox? _m2dFaceBackConfigCheckBox;
        private CheckBox? _m2dFaceRightConfigCheckBox;
        private CheckBox? _m2dFaceLeftConfigCheckBox;
        private CheckBox? _m2dFaceTopConfigCheckBox;
        private CheckBox? _m2dFaceBottomConfigCheckBox;
        /// <summary>
        /// "Top" holds only until LoadM2DUserSettings replaces it with
        /// Make2DPlusCommand.GetFrontFaceForPanel().
        /// </summary>
        private string _m2dFrontFace = "Top";

        public ObservableCollection<string> M2DAvailableDestinations { get; } = new ObservableCollection<string>();
        /// <summary>
        /// The 100.0 default matches the fallback used in LoadM2DUserSettings, so a missing setting
        /// and a fresh panel give the same value.
        /// </summary>
        private double _m2dSep = 100.0;
        /// <summary>
        /// Lookups ignore case, so "front" and "Front" hit the same entry. Bottom is the only face
        /// off by default, which matches its load fallback of false.
        /// </summary>
        private readonly Dictionary<string, bool> _m2dFacesEnabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["Front"] = true,
            ["Back"] = true,
            ["Right"] = true,
            ["Left"] = true,
            ["Top"] = true,
            ["Bottom"] = false
        };
        private readonly ObservableCollection<string> _m2dTemplateBlockNames = new ObservableCollection<string>();
        /// <summary>
        /// Both maps are keyed by name and ignore case, like the face map.
        /// </summary>
        private readonly Dictionary<string, TemplateLayoutInfo> _m2dTemplateLayoutsByName =
            new Dictionary<string, TemplateLayoutInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ViewLayoutAdjustment> _m2dViewLayoutAdjustments =
            new Dictionary<string, ViewLayoutAdjustment>(StringComparer.OrdinalIgnoreCase);

        public ObservableCollection<string> M2DAvailableColors { get; } = new ObservableCollection<string>
        {
            "White",
            "Cyan",
            "Yellow",
            "Magenta",
            "Lime",
            "Orange",
            "LightGray",
            "Red"
        };
        public ObservableCollection<string> M2DAvailablePatterns { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Each placed curve is paired with the destination name it was placed under.
        /// </summary>
        private List<(Curve Curve, string Destination)> _layoutPreviewPlacedCurves = new List<(Curve Curve, string Destination)>();
        private TemplateLayoutInfo? _layoutPreviewTemplate;

        public CalsavexLayoutPanel()
        {
            InitializeComponent();
            // Setting the control as its own DataContext lets XAML bind to public collections such
            // as M2DAvailableDestinations and M2DAvailableColors.
            DataContext = this;

            LayoutsGrid.ItemsSource = _layouts;
            LayoutsGrid.SelectionChanged += OnLayoutSelectionChanged;

            M2DViewMappingGrid.ItemsSource = _m2dViewMapRows;
            ConfigureViewMappingDestinationItemsSource();
            InitializeM2D();
            ApplyDarkComboBoxStyle(M2DTemplateBlockComboBox);
            // Every mapping cell edit recomputes the row statuses and then saves all panel
            // settings, not just the edited row.
            M2DViewMappingGrid.CellEditEnding += (_, _) =>
            {
                RefreshViewMappingStatuses();
                SaveM2DUserSettings();
            };
            // This must run after InitializeM2D, because it writes stored destinations into the
            // six rows that method creates.
            LoadM2DUserSettings();

            // WPF can raise Loaded more than once if the panel leaves and re-enters the visual
            // tree, so layouts, cloud summary and localization are redone each time.
            Loaded += (_, _) =>
            {
                RefreshLayouts();
                UpdateLayoutCloudSummary();
                UiLocalizationService.ApplyToVisualTree(this, UiLocalizationService.GetLanguage());
            };
            Unloaded += (_, _) =>
            {
                // Closes the curve configuration window with the panel so it is not left open on
                // its own.
                _m2dCurveConfigWindow?.Close();
            };
            // The template preview is redrawn on every resize of its border, using whichever
            // template is selected at that moment.
            M2DTemplatePreviewBorder.SizeChanged += (_, _) => RenderTemplatePreview(GetSelectedTemplateInfo());
        }

        /// <summary>
        /// Any exception from the plugin settings is swallowed, and the fallback is returned.
        /// </summary>
        private static string GetUserSettingString(string key, string fallback = "")
        {
            try { return NorviLinPlugin.Instance.Settings.GetString(key, fallback); } catch { return fallback; }
        }

        private static void SetUserSettingString(string key, string value)
        {
            // A null value is stored as an empty string; write errors are ignored.
            try { NorviLinPlugin.Instance.Settings.SetString(key, value ?? string.Empty); } catch { }
        }

        /// <summary>
        /// With no active document, a thrown exception, or a missing key (GetValue returning null),
        /// the fallback is returned.
        /// </summary>
        private static string GetDocSettingString(string key, string fallback = "")
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return fallback;
                return doc.Strings.GetValue(key) ?? fallback;
            }
            catch { return fallback; }
        }

        private static void SetDocSettingString(string key, string value)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return;
                doc.Strings.SetString(key, value ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Only "1", "true", "0" and "false" are understood, ignoring case. Any other text, such as
        /// "yes", gives the fallback. When the key is missing, the default passed in is "1" or "0",
        /// so it also resolves to the fallback.
        /// </summary>
        private static bool GetUserSettingBool(string key, bool fallback)
        {
            try
            {
                var raw = NorviLinPlugin.Instance.Settings.GetString(key, fallback ? "1" : "0");
                if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase) || string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            catch { }
            return fallback;
        }

        private static void SetUserSettingBool(string key, bool value)
        {
            // Booleans are stored as "1" or "0", which GetUserSettingBool reads back.
            SetUserSettingString(key, value ? "1" : "0");
        }

        private static double GetUserSettingDouble(string key, double fallback)
        {
            // Invariant parsing is tried first, then the current culture. "100.5" parses
            // invariantly as 100.5. "1,5" fails invariantly, because NumberStyles.Float has no
            // thousands separator, but under a comma-decimal culture it becomes 1.5. Text that
            // neither culture parses gives the fallback.
            var raw = GetUserSettingString(key, fallback.ToString(CultureInfo.InvariantCulture));
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var dInv))
                return dInv;
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out var dCur))
                return dCur;
            return fallback;
        }

        private void LoadM2DUserSettings()
        {
            _m2dSep = GetUserSettingDouble(KeySep, 100.0);
            // A negative stored padding is clamped, so -5 becomes 0.
            _m2dLayoutViewPadding = Math.Max(0.0, GetUserSettingDouble(KeyLayoutViewPadding, 15.0));
            _m2dFrontFace = Make2DPlusCommand.GetFrontFaceForPanel();
            _m2dFacesEnabled["Front"] = GetUserSettingBool(KeyFaceFront, true);
            _m2dFacesEnabled["Back"] = GetUserSettingBool(KeyFaceBack, true);
            _m2dFacesEnabled["Right"] = GetUserSettingBool(KeyFaceRight, true);
            _m2dFacesEnabled["Left"] = GetUserSettingBool(KeyFaceLeft, true);
            _m2dFacesEnabled["Top"] = GetUserSettingBool(KeyFaceTop, true);
            _m2dFacesEnabled["Bottom"] = GetUserSettingBool(KeyFaceBottom, false);

            // The path is shown even if the file no longer exists, but template layouts are loaded
            // only when File.Exists confirms it.
            var templatePath = GetUserSettingString(KeyTemplatePath, string.Empty);
            if (!string.IsNullOrWhiteSpace(templatePath))
            {
                M2DTemplatePathTextBox.Text = templatePath;
                if (File.Exists(templatePath))
                {
                    LoadTemplateLayouts(templatePath);
                }
            }

            var docTemplateBlock = GetDocSettingString(DocKeyTemplateBlock, string.Empty);
            // The document's block is selected only if it appears in _m2dTemplateBlockNames after
            // the template load. Otherwise the selection is cleared, so a block from another
            // template is never shown.
            if (!string.IsNullOrWhiteSpace(docTemplateBlock) && _m2dTemplateBlockNames.Contains(docTemplateBlock))
            {
                M2DTemplateBlockComboBox.SelectedItem = docTemplateBlock;
            }
            else
            {
                M2DTemplateBlockComboBox.SelectedItem = null;
            }
            M2DLayoutNameTextBox.Text = GetUserSettingString(KeyLayoutName, string.Empty);

            // An empty or whitespace stored value leaves that row's current destination as it is.
            foreach (var row in _m2dViewMapRows)
            {
                var value = GetUserSettingString(KeyMapPrefix + row.ViewKey, string.Empty);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    row.DestinationName = value;
                }
            }

            // Statuses are recomputed once, after all destinations have been applied.
            RefreshViewMappingStatuses();
        }

        private void SaveM2DUserSettings()
        {
            // Up to six decimals, written invariantly: 100.0 is saved as "100" and 12.3456789 as
            // "12.345679".
            SetUserSettingString(KeySep, _m2dSep.ToString("0.######", CultureInfo.InvariantCulture));
            // A face missing from the dictionary is saved as false.
            SetUserSettingBool(KeyFaceFront, _m2dFacesEnabled.TryGetValue("Front", out var faceFront) && faceFront);
            SetUserSettingBool(KeyFaceBack, _m2dFacesEnabled.TryGetValue("Back", out var faceBack) && faceBack);
            SetUserSettingBool(KeyFaceRight, _m2dFacesEnabled.TryGetValue("Right", out var faceRight) && faceRight);
            SetUserSettingBool(KeyFaceLeft, _m2dFacesEnabled.TryGetValue("Left", out var faceLeft) && faceLeft);
            SetUserSettingBool(KeyFaceTop, _m2dFacesEnabled.TryGetValue("Top", out var faceTop) && faceTop);
            SetUserSettingBool(KeyFaceBottom, _m2dFacesEnabled.TryGetValue("Bottom", out var faceBottom) && faceBottom);
            SetUserSettingString(KeyTemplatePath, M2DTemplatePathTextBox.Text ?? string.Empty);
            // A null selection is saved as an empty string in both the user setting and the
            // document string.
            SetUserSettingString(KeyTemplateLayout, M2DTemplateBlockComboBox.SelectedItem as string ?? string.Empty);
            SetDocSettingString(DocKeyTemplateBlock, M2DTemplateBlockComboBox.SelectedItem as string ?? string.Empty);
            SetUserSettingString(KeyLayoutName, M2DLayoutNameTextBox.Text ?? string.Empty);
            // Padding keeps at most three decimals: 15 is saved as "15" and 2.5 as "2.5".
            SetUserSettingString(KeyLayoutViewPadding, _m2dLayoutViewPadding.ToString("0.###", CultureInfo.InvariantCulture));

            // One setting is written per view row; an empty destination is stored as an empty
            // string.
            foreach (var row in _m2dViewMapRows)
            {
                SetUserSettingString(KeyMapPrefix + row.ViewKey, row.DestinationName ?? string.Empty);
            }
        }

        /// <summary>
        /// Local values set on the combo win over the Style setters for the same properties, so the
        /// Style matters mainly for the replaced control template. The item container style
        /// supplies the dark item colours.
        /// </summary>
        private static void ApplyDarkComboBoxStyle(ComboBox combo)
        {
            if (combo == null) return;

            var bg = new SolidColorBrush(Color.FromRgb(52, 52, 54));
            var border = new SolidColorBrush(Color.FromRgb(78, 78, 80));
            var fg = new SolidColorBrush(Color.FromRgb(245, 245, 245));
            var accent = new SolidColorBrush(Color.FromRgb(0, 120, 215));

            combo.Background = bg;
            combo.BorderBrush = border;
            combo.Foreground = fg;
            combo.BorderThickness = new Thickness(1);
            combo.Padding = new Thickness(4, 2, 4, 2);

            var comboStyle = new Style(typeof(ComboBox));
            comboStyle.Setters.Add(new Setter(Control.BackgroundProperty, bg));
            comboStyle.Setters.Add(new Setter(Control.ForegroundProperty, fg));
            comboStyle.Setters.Add(new Setter(Control.BorderBrushProperty, border));
            comboStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            comboStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
            // The whole ComboBox template is replaced, so the look depends entirely on
            // BuildDarkComboTemplate.
            comboStyle.Setters.Add(new Setter(Control.TemplateProperty, BuildDarkComboTemplate()));
            combo.Style = comboStyle;

            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, fg));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, bg));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
            itemStyle.Setters.Add(new Setter(Control.TemplateProperty, BuildDarkComboBoxItemTemplate()));
            // IsHighlighted covers both mouse hover and keyboard movement in the drop-down list.
            var hoverTrigger = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, accent));
            hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            itemStyle.Triggers.Add(hoverTrigger);
            // ComboBoxItem derives from ListBoxItem, so ListBoxItem.IsSelectedProperty is the
            // property the selected item actually sets.
            var selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, accent));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            itemStyle.Triggers.Add(selectedTrigger);
            combo.ItemContainerStyle = itemStyle;
        }

        /// <summary>
        /// The template has a bordered text showing SelectionBoxItem, a 20-pixel toggle on the
        /// right and a popup that holds the items. It has no editable text box, so the combo can
        /// only show the current selection.
        /// </summary>
        private static ControlTemplate BuildDarkComboTemplate()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));

            var border = new FrameworkElementFactory(typeof(Border));
            // TemplateBinding passes the combo's own Background, BorderBrush, BorderThickness and
            // Padding to the border.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));

            var selectionTextBlock = new FrameworkElementFactory(typeof(TextBlock));
            selectionTextBlock.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            selectionTextBlock.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
            selectionTextBlock.SetBinding(
                TextBlock.TextProperty,
                new System.Windows.Data.Binding("SelectionBoxItem")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                });
            border.AppendChild(selectionTextBlock);
            grid.AppendChild(border);

            var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            toggle.Name = "DropDownToggle";
            toggle.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            toggle.SetValue(WidthProperty, 20.0);
            toggle.SetValue(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(63, 63, 70)));
            toggle.SetValue(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(78, 78, 80)));
            toggle.SetValue(Control.BorderThicknessProperty, new Thickness(1, 0, 0, 0));
            toggle.SetValue(ContentControl.ContentProperty, "▼");
            toggle.SetValue(Control.ForegroundProperty, Brushes.White);
            // The toggle is bound two-way to IsDropDownOpen, so clicking it opens and closes the
            // drop-down, and closing the combo unchecks it.
            toggle.SetBinding(
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("IsDropDownOpen")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                    Mode = System.Windows.Data.BindingMode.TwoWay
                });
            grid.AppendChild(toggle);

            var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
            // ComboBox looks for a popup with the template part name PART_Popup.
            popup.Name = "PART_Popup";
            popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
            popup.SetBinding(
                System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                new System.Windows.Data.Binding("IsDropDownOpen")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                });

            var popupBorder = new FrameworkElementFactory(typeof(Border));
            popupBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(52, 52, 54)));
            popupBorder.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(78, 78, 80)));
            popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            var scrollViewer = new FrameworkElementFactory(typeof(ScrollViewer));
            scrollViewer.SetValue(ScrollViewer.CanContentScrollProperty, true);
            // The ItemsPresenter is where the ComboBox places its item containers; the
            // ScrollViewer around it lets a long list scroll.
            var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
            scrollViewer.AppendChild(itemsPresenter);
            popupBorder.AppendChild(scrollViewer);

            popup.AppendChild(popupBorder);
            grid.AppendChild(popup);

            var template = new ControlTemplate(typeof(ComboBox))
            {
                VisualTree = grid
            };
            return template;
        }

        /// <summary>
        /// The background is template-bound, so the accent brush set by the hover and selected
        /// triggers in the item style shows through the border.
        /// </summary>
        private static ControlTemplate BuildDarkComboBoxItemTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            border.AppendChild(content);

            var template = new ControlTemplate(typeof(ComboBoxItem))
            {
                VisualTree = border
            };
            return template;
        }

        private void InitializeM2D()
        {
            // Both row collections are cleared first, so calling this again rebuilds the rows
            // instead of adding more.
            _m2dCurveRows.Clear();
            foreach (var (key, label, color, pattern, thickness) in NorviLin.Commands.Make2DPlusCommand.GetCurveStyleSpecsForPanel())
            {
                _m2dCurveRows.Add(new M2DCurveRow
                {
                    Key = key,
                    Label = label,
                    Enabled = string.Equals(key, "Hidden", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(key, "SilhouetteBoundary", StringComparison.OrdinalIgnoreCase),
                    Color = color,
                    Pattern = pattern,
                    Thickness = thickness
                });
            }

            RefreshM2DAvailableLineTypes();
            M2DTemplateBlockComboBox.ItemsSource = _m2dTemplateBlockNames;
            ConfigureViewMappingDestinationItemsSource();

            _m2dViewMapRows.Clear();
            // Six rows in a fixed order, each with no destination and the status "Sin destino".
            // Their ViewKey values also form the per-view setting keys.
            foreach (var view in new[] { "Front", "Back", "Right", "Left", "Top", "Bottom" })
            {
                _m2dViewMapRows.Add(new M2DViewMapRow
                {
                    ViewKey = view,
                    DestinationName = string.Empty,
                    Status = "Sin destino"
                });
            }
        }

        private void OnM2DTemplateBrowseClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Seleccionar archivo plantilla M2D",
                Filter = "Rhino 3DM (*.3dm)|*.3dm",
                CheckFileExists = true,
                Multiselect = false
            };

            // Cancelling the dialog leaves the path, layouts and settings as they were.
            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // The text box is updated before saving, because SaveM2DUserSettings reads the path
            // from it.
            M2DTemplatePathTextBox.Text = dlg.FileName;
            LoadTemplateLayouts(dlg.FileName);
            SaveM2DUserSettings();
        }

        private void OnM2DTemplateRefreshClick(object sender, RoutedEventArgs e)
        {
            var path = (M2DTemplatePathTextBox.Text ?? string.Empty).Trim();
            // An empty path shows a message and returns without reloading or saving.
            if (string.IsNullOrWhiteSpace(path))
            {
                LayoutStatusText.Text = "Selecciona un archivo plantilla .3dm.";
                return;
            }

            // The current selection is kept before the reload and restored only if that name is
            // still in the reloaded list. Otherwise the combo is left as the reload leaves it.
            var previousLayout = M2DTemplateBlockComboBox.SelectedItem as string;
            LoadTemplateLayouts(path);

            if (!string.IsNullOrWhiteSpace(previousLayout) && _m2dTemplateBlockNames.Contains(previousLayout))
            {
                M2DTemplateBlockComboBox.SelectedItem = previousLayout;
            }

            SaveM2DUserSettings();
            LayoutStatusText.Text = "Plantilla actualizada desde archivo.";
        }
    }
}
