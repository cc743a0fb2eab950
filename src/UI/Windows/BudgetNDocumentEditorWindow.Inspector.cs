/*
 * Builds the canvas previews for signature and footer blocks, and drives the inspector that edits
 * the selected block. The preview builders read per-block string overrides through
 * ReadPreviewValue and ReadPreviewFlag, and read Appearance through the brush and font helpers;
 * missing or invalid values fall back to defaults. Selecting a block stores it in _selected,
 * switches the side panel to inspector mode and refreshes everything. RefreshInspector copies the
 * block into the controls while _loadingInspector is set, so change handlers such as
 * OnDynamicLayoutChanged ignore those programmatic writes. The layout controls added in code write
 * back into _selected, normalize the parent container and redraw the canvas.
 */
using Microsoft.Win32;
using NorviLin.Core.Services;
using static NorviLin.UI.Panels.ApuPanel;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NorviLin.UI.Windows
{
    public partial class BudgetNDocumentEditorWindow : Window
    {
        /// <summary>
        /// Returns a fixed-width stack: an optional title, a horizontal rule drawn as a Border,
        /// then the name, title and company lines, all in one ink brush.
        /// </summary>
        private static FrameworkElement BuildSignaturePreview(BudgetNBlockVm block)
        {
            var ink = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray);
            // Compact spacing halves the top margin (14 to 7) and the gap under the rule (4 to 2).
            var compact = ReadPreviewFlag(block, "CompactSpacing", false);
            var stack = new StackPanel
            {
                Width = 210,
                HorizontalAlignment = GetCanvasHorizontalAlignment(block.Appearance.Alignment),
                Margin = new Thickness(5, compact ? 7 : 14, 7, 4),
            };
            if (ReadPreviewFlag(block, "ShowTitle", false))
                stack.Children.Add(new TextBlock
                {
                    Text = block.DisplayTitle,
                    TextAlignment = TextAlignment.Center,
                    FontSize = GetTitleFontSize(block, 9),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ParseCanvasBrush(block.Appearance.TitleForeground, Brushes.DimGray),
                    Margin = new Thickness(0, 0, 0, 4)
                });
            stack.Children.Add(new Border
            {
                Height = Math.Max(1, block.Appearance.BorderWidth),
                Background = ParseCanvasBrush(block.Appearance.BorderColor, Brushes.Gray)
            });
            stack.Children.Add(new TextBlock
            {
                Text = ReadPreviewValue(
                    block,
                    "SignatureName",
                    ReadPreviewValue(block, "DefaultSignatureName", "Nombre y cargo responsable")),
                TextAlignment = TextAlignment.Center,
                FontSize = GetTitleFontSize(block, 8.4),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, compact ? 2 : 4, 0, 0),
                Foreground = ink,
            });
            stack.Children.Add(new TextBlock
            {
                Text = ReadPreviewValue(
                    block,
                    "SignatureTitle",
                    ReadPreviewValue(block, "DefaultSignatureTitle", string.Empty)),
                TextAlignment = TextAlignment.Center,
                FontSize = GetBodyFontSize(block, 8),
                Foreground = ink,
            });
            stack.Children.Add(new TextBlock
            {
                Text = ReadPreviewValue(
                    block,
                    "SignatureCompany",
                    ReadPreviewValue(block, "DefaultSignatureCompany", string.Empty)),
                TextAlignment = TextAlignment.Center,
                FontSize = GetBodyFontSize(block, 8),
                Foreground = ink,
            });
            return stack;
        }

        /// <summary>
        /// Lays out the page-number text docked right, with the joined footer items filling the
        /// rest of the row.
        /// </summary>
        private static FrameworkElement BuildFooterPreview(BudgetNBlockVm block)
        {
            var footer = new DockPanel { Margin = new Thickness(6, 12, 6, 2), LastChildFill = true };
            var leftText = ReadPreviewValue(
                block,
                "FooterText",
                ReadPreviewValue(block, "DefaultFooterText", string.Empty));
            // Parts are joined with " | "; for example, the website plus a footer text gives
            // "website | text". If both are absent, the text block is empty.
            var items = new List<string>();
            // The website and page-number flags default to true, so they show unless an override
            // parses to false.
            if (ReadPreviewFlag(block, "ShowWebsite", true))
                items.Add("www.empresa.cl");
            if (!string.IsNullOrWhiteSpace(leftText))
                items.Add(leftText);
            if (ReadPreviewFlag(block, "ShowPageNumbers", true))
            {
                var pageText = new TextBlock
                {
                    Text = "Página 1 / 1",
                    FontSize = GetBodyFontSize(block, 8),
                    Foreground = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray),
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                // The page number is added before the text block because LastChildFill stretches
                // only the last child; reversing the order would let the docked text take the
                // remaining space instead.
                DockPanel.SetDock(pageText, Dock.Right);
                footer.Children.Add(pageText);
            }
            footer.Children.Add(new TextBlock
            {
                Text = string.Join(" | ", items),
                FontSize = GetBodyFontSize(block, 8),
                Foreground = ParseCanvasBrush(block.Appearance.Foreground, Brushes.DimGray),
            });
            return footer;
        }

        /// <summary>
        /// Returns the override for key when it exists and is not blank. Whitespace-only overrides
        /// fall through to the fallback, the same as a missing key.
        /// </summary>
        private static string ReadPreviewValue(BudgetNBlockVm block, string key, string fallback)
        {
            return block.DocumentOverrides.TryGetValue(key, out var value) &&
                   !string.IsNullOrWhiteSpace(value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Uses bool.TryParse, so only "true" or "false" in any letter case counts. Any other text,
        /// or a missing key, yields the fallback.
        /// </summary>
        private static bool ReadPreviewFlag(
            BudgetNBlockVm block,
            string key,
            bool fallback)
        {
            return block.DocumentOverrides.TryGetValue(key, out var value) &&
                   bool.TryParse(value, out var parsed)
                ? parsed
                : fallback;
        }

        /// <summary>
        /// Accepts anything ColorConverter understands, such as named colors or hex strings. Blank
        /// input returns the fallback, and any conversion exception also returns the fallback
        /// instead of failing the preview.
        /// </summary>
        private static Brush ParseCanvasBrush(string value, Brush fallback)
        {
            try
            {
                return string.IsNullOrWhiteSpace(value)
                    ? fallback
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// The property pattern also rejects a null Appearance, so null, zero or negative sizes all
        /// use the fallback.
        /// </summary>
        private static double GetBodyFontSize(BudgetNBlockVm block, double fallback) =>
            block.Appearance is { FontSize: > 0 } value ? value.FontSize : fallback;
        private static double GetTitleFontSize(BudgetNBlockVm block, double fallback) =>
            block.Appearance is { TitleFontSize: > 0 } value ? value.TitleFontSize : fallback;

        /// <summary>
        /// Comparison is trimmed and case-insensitive; null or unrecognised text gives Left.
        /// </summary>
        private static TextAlignment GetCanvasTextAlignment(string alignment) =>
            alignment?.Trim().ToLowerInvariant() switch
            {
                "center" => TextAlignment.Center,
                "right" => TextAlignment.Right,
                "justify" => TextAlignment.Justify,
                _ => TextAlignment.Left
            };

        /// <summary>
        /// Null or unrecognised text gives Right, not Left, so a block with no alignment set sits
        /// on the right.
        /// </summary>
        private static HorizontalAlignment GetCanvasHorizontalAlignment(string alignment) =>
            alignment?.Trim().ToLowerInvariant() switch
            {
                "left" => HorizontalAlignment.Left,
                "center" => HorizontalAlignment.Center,
                _ => HorizontalAlignment.Right
            };

        /// <summary>
        /// The table summary embeds the data source name; kinds not listed here show the block's
        /// own DisplayHint.
        /// </summary>
        private static string GetCanvasSummary(BudgetNBlockVm block) =>
            block.Kind switch
            {
                CosteoPdfSectionKind.Formulario => "Campos y estructura del estilo activo.",
                CosteoPdfSectionKind.Tabla => "Tabla · fuente: " + block.TableLayout.DataSource + ".",
                CosteoPdfSectionKind.Texto => "Contenido específico del proyecto.",
                CosteoPdfSectionKind.Encabezado => "Elementos de identidad y correlativo.",
                CosteoPdfSectionKind.PiePagina => "Información repetida al pie de página.",
                _ => block.DisplayHint
            };

        /// <summary>
        /// Selection entry point: it records the block, resets the snapshot flag, switches to the
        /// inspector, updates the status texts and then calls RefreshAll.
        /// </summary>
        private void SelectBlock(BudgetNBlockVm block)
        {
            _selected = block;
            _inspectorSnapshotCaptured = false;
            ShowInspectorMode();

            // Mostrar breadcrumb en la barra de estado
            var parent = _blocks.FirstOrDefault(x =>
                string.Equals(x.Id, block.ContainerId, StringComparison.Ordinal));
            StatusTextBlock.Text = parent is null
                ? "Página A4 / " + block.DisplayTitle
                : "Página A4 / " + parent.DisplayTitle + " / " + block.DisplayTitle;
            CanvasStateTextBlock.Text = block.IsContainer
                ? "Sección seleccionada · configura su estructura desde el inspector"
                : block.DisplayTitle + " seleccionado · usa el handle ⠿ para moverlo";
            RefreshAll();
        }

        /// <summary>
        /// Library mode hides the inspector and keeps it in column 2, while the right column stays
        /// collapsed at zero width.
        /// </summary>
        private void ShowLibraryMode()
        {
            LibraryPanel.Visibility = Visibility.Visible;
            InspectorPanel.Visibility = Visibility.Collapsed;
            Grid.SetColumn(InspectorPanel, 2);
            RightPanelColumn.Width = new GridLength(0);
        }

        private void ShowInspectorMode()
        {
            LibraryPanel.Visibility = Visibility.Collapsed;
            InspectorPanel.Visibility = Visibility.Visible;
            // In inspector mode the inspector moves into column 0, taking the library's place.
            Grid.SetColumn(InspectorPanel, 0);
            RightPanelColumn.Width = new GridLength(0);
        }

        private void OnBackToLibraryClick(object sender, RoutedEventArgs e)
        {
            // Clearing _selected makes RefreshInspector show the empty state and disable the tabs.
            _selected = null;
            ShowLibraryMode();
            CanvasStateTextBlock.Text = "Selecciona un elemento o arrastra desde la biblioteca";
            RefreshAll();
        }

        /// <summary>
        /// Copies the selected block into every inspector control. _loadingInspector stays true for
        /// the whole copy so that SelectionChanged and LostFocus handlers see programmatic writes
        /// and skip them.
        /// </summary>
        private void RefreshInspector()
        {
            _loadingInspector = true;
            var block = _selected;
            var hasBlock = block is not null;
            InspectorTabs.IsEnabled = hasBlock;
            if (!hasBlock)
            {
                InspectorTitleTextBlock.Text = "Selecciona un widget";
                InspectorTypeTextBlock.Text = "El lienzo muestra el flujo real del documento.";
                // The flag is reset on this early path too; otherwise every later edit would be
                // ignored.
                _loadingInspector = false;
                return;
            }
            InspectorTitleTextBlock.Text = block!.DisplayTitle;
            InspectorTypeTextBlock.Text = block.DisplayType + " · " + GetInspectorHint(block);
            BlockTitleTextBox.Text = block.Title;
            ContainerComboBox.Items.Clear();
            // The root entry carries an empty Tag, standing for a block with no container.
            ContainerComboBox.Items.Add(new ComboBoxItem { Content = "Documento (raíz)", Tag = string.Empty });

            // Only containers that pass CanContain are offered, which excludes the block itself
            // and its own descendants.
            foreach (var candidate in _blocks.Where(x => x.IsContainer && CanContain(x, block)))
                ContainerComboBox.Items.Add(new ComboBoxItem { Content = candidate.DisplayTitle, Tag = candidate.Id });

            // If no Tag matches ContainerId (for example, ContainerId is null, which does not
            // equal the empty root Tag), the root entry is selected.
            ContainerComboBox.SelectedItem = ContainerComboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(x =>
                string.Equals(x.Tag as string, block.ContainerId, StringComparison.Ordinal))
                ?? ContainerComboBox.Items[0];

            // Maps the data source to a fixed combo index, ignoring case: Itemizado gives 2,
            // Presupuesto gives 1, and anything else gives 0. Reordering the combo items in XAML
            // would break this mapping.
            DataSourceComboBox.SelectedIndex = block.TableLayout.DataSource.Equals("Itemizado", StringComparison.OrdinalIgnoreCase)
                ? 2
                : block.TableLayout.DataSource.Equals("Presupuesto", StringComparison.OrdinalIgnoreCase)
                    ? 1
                    : 0;
            SourceLabel.Visibility = block.Kind == CosteoPdfSectionKind.Tabla ? Visibility.Visible : Visibility.Collapsed;
            DataSourceComboBox.Visibility = block.Kind == CosteoPdfSectionKind.Tabla ? Visibility.Visible : Visibility.Collapsed;
            ProjectValuesButton.Visibility =
                block.Kind is CosteoPdfSectionKind.Encabezado
                    or CosteoPdfSectionKind.Formulario
                    or CosteoPdfSectionKind.Texto
                    or CosteoPdfSectionKind.Entregas
                    or CosteoPdfSectionKind.FormaPago
                    or CosteoPdfSectionKind.DatosBancarios
                    or CosteoPdfSectionKind.Firma
                    or CosteoPdfSectionKind.PiePagina
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            ProjectValuesButton.Content = block.Kind == CosteoPdfSectionKind.Texto
                ? "Editar texto del proyecto"
                : block.Kind == CosteoPdfSectionKind.Formulario
                    ? "Completar formulario del proyecto"
                    : "Completar valores del proyecto";
            DetailedEditorButton.Content = block.IsContainer
                ? "Editar estructura del contenedor"
                : "Editar estructura y estilo";
            // An empty StyleId displays a fixed default style name.
            StyleComboBox.Text = string.IsNullOrWhiteSpace(block.StyleId) ? "Cymeria" : block.StyleId;
            ColumnsTextBox.Text = block.SectionLayout.Columns.ToString(CultureInfo.InvariantCulture);
            GapTextBox.Text = block.SectionLayout.Gap.ToString(CultureInfo.InvariantCulture);
            PaddingTextBox.Text = block.SectionLayout.Padding.ToString(CultureInfo.InvariantCulture);
            ShowSectionTitleCheckBox.IsChecked = block.SectionLayout.ShowTitle;
            KeepTogetherCheckBox.IsChecked = block.SectionLayout.KeepTogether;
            PageBreakCheckBox.IsChecked = block.SectionLayout.PageBreakBefore;

            // The dynamic controls are created lazily here; they can stay null if the structure
            // tab lacks the expected shape, hence the null checks below.
            BuildDynamicInspectorControls();
            if (_layoutModeComboBox is not null) _layoutModeComboBox.SelectedValue = block.SectionLayout.LayoutMode;
            // Ratios are shown with up to two decimals, so [3, 7.125] appears as "3, 7.13".
            if (_columnRatiosTextBox is not null) _columnRatiosTextBox.Text = string.Join(", ", block.SectionLayout.ColumnRatios.Select(x => x.ToString("0.##", CultureInfo.InvariantCulture)));
            if (_layoutRowTextBox is not null) _layoutRowTextBox.Text = block.LayoutRow.ToString(CultureInfo.InvariantCulture);
            if (_layoutColumnTextBox is not null) _layoutColumnTextBox.Text = block.LayoutColumn.ToString(CultureInfo.InvariantCulture);
            if (_rowSpanTextBox is not null) _rowSpanTextBox.Text = block.LayoutRowSpan.ToString(CultureInfo.InvariantCulture);
            if (_columnSpanTextBox is not null) _columnSpanTextBox.Text = block.LayoutColumnSpan.ToString(CultureInfo.InvariantCulture);

            // Habilitar/deshabilitar campos de estructura si no es contenedor
            ColumnsTextBox.IsEnabled = block.IsContainer;
            GapTextBox.IsEnabled = block.IsContainer;
            PaddingTextBox.IsEnabled = block.IsContainer;
            ShowSectionTitleCheckBox.IsEnabled = block.IsContainer;
            KeepTogetherCheckBox.IsEnabled = block.IsContainer;
            PageBreakCheckBox.IsEnabled = block.IsContainer;
            _loadingInspector = false;
        }

        private static string GetInspectorHint(BudgetNBlockVm block) =>
            block.IsContainer ? "estructura" : "propiedades del bloque";

        private bool _dynamicInspectorBuilt;

        /// <summary>
        /// Creates the layout mode, ratio, position and span controls once, inserting them at
        /// indices 0 to 7 so they appear above the structure tab's existing content.
        /// </summary>
        private void BuildDynamicInspectorControls()
        {
            if (_dynamicInspectorBuilt || InspectorTabs is null) return;
            // Requires the third tab to hold a ScrollViewer wrapping a StackPanel; if it does not,
            // the method returns without setting the built flag, so it is retried on the next
            // refresh.
            if (InspectorTabs.Items.Count < 3 ||
                InspectorTabs.Items[2] is not TabItem structureTab ||
                structureTab.Content is not ScrollViewer scroll ||
                scroll.Content is not StackPanel panel)
            {
                return;
            }

            panel.Children.Insert(0, new TextBlock { Text = "Modo de contenedor", Style = (Style)FindResource("InspectorLabel") });
            // The items are ComboBoxItems used as data, so SelectedValue is the Tag string (for
            // example "Grid") that is stored in SectionLayout.LayoutMode.
            _layoutModeComboBox = new ComboBox
            {
                DisplayMemberPath = "Content",
                SelectedValuePath = "Tag",
                ItemsSource = new[]
                {
                    new ComboBoxItem { Content = "Flex · columna", Tag = "FlexColumn" },
                    new ComboBoxItem { Content = "Flex · fila", Tag = "FlexRow" },
                    new ComboBoxItem { Content = "Grid", Tag = "Grid" },
                },
            };
            // The one handler serves both SelectionChanged and LostFocus, because its
            // RoutedEventArgs parameter accepts both argument types.
            _layoutModeComboBox.SelectionChanged += OnDynamicLayoutChanged;
            panel.Children.Insert(1, _layoutModeComboBox);
            panel.Children.Insert(2, new TextBlock { Text = "Ratios de columnas (ej. 3,7)", Style = (Style)FindResource("InspectorLabel") });
            _columnRatiosTextBox = new TextBox();
            _columnRatiosTextBox.LostFocus += OnDynamicLayoutChanged;
            panel.Children.Insert(3, _columnRatiosTextBox);
            panel.Children.Insert(4, new TextBlock { Text = "Posición del widget: fila / columna", Style = (Style)FindResource("InspectorLabel") });
            var positionRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            _layoutRowTextBox = new TextBox { Width = 55, Margin = new Thickness(0, 0, 5, 0) };
            _layoutColumnTextBox = new TextBox { Width = 65 };
            _layoutRowTextBox.LostFocus += OnDynamicLayoutChanged;
            _layoutColumnTextBox.LostFocus += OnDynamicLayoutChanged;
            positionRow.Children.Add(_layoutRowTextBox);
            positionRow.Children.Add(_layoutColumnTextBox);
            panel.Children.Insert(5, positionRow);
            panel.Children.Insert(6, new TextBlock { Text = "Span de widget: filas / columnas", Style = (Style)FindResource("InspectorLabel") });
            var spanRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            _rowSpanTextBox = new TextBox { Width = 55, Margin = new Thickness(0, 0, 5, 0) };
            _columnSpanTextBox = new TextBox { Width = 65 };
            _rowSpanTextBox.LostFocus += OnDynamicLayoutChanged;
            _columnSpanTextBox.LostFocus += OnDynamicLayoutChanged;
            spanRow.Children.Add(_rowSpanTextBox);
            spanRow.Children.Add(_columnSpanTextBox);
            panel.Children.Insert(7, spanRow);
            _dynamicInspectorBuilt = true;
        }

        /// <summary>
        /// Writes every dynamic field back to _selected at once, whichever control raised the
        /// event. It is ignored while the inspector is loading or when nothing is selected.
        /// </summary>
        private void OnDynamicLayoutChanged(object sender, RoutedEventArgs e)
        {
            if (_loadingInspector || _selected is null) return;
            CaptureInspectorHistoryOnce();
            MarkDirty();
            // Layout mode and ratios apply only to containers; row, column and spans apply to any
            // block.
            if (_selected.IsContainer && _layoutModeComboBox?.SelectedValue is string mode) _selected.SectionLayout.LayoutMode = mode;
            if (_selected.IsContainer && _columnRatiosTextBox is not null) _selected.SectionLayout.ColumnRatios = ParseRatios(_columnRatiosTextBox.Text);
            // A missing text box is read as "0" for position and "1" for span.
            _selected.LayoutRow = ReadPositiveInt(_layoutRowTextBox?.Text ?? "0", 0);
            _selected.LayoutColumn = ReadPositiveInt(_layoutColumnTextBox?.Text ?? "0", 0);
            // Spans are clamped to at least 1 after parsing.
            _selected.LayoutRowSpan = Math.Max(1, ReadPositiveInt(_rowSpanTextBox?.Text ?? "1", 1));
            _selected.LayoutColumnSpan = Math.Max(1, ReadPositiveInt(_columnSpanTextBox?.Text ?? "1", 1));
            // The parent container is normalized after the values are written, then the canvas is
            // redrawn.
            NormalizeContainerLayout(_selected.ContainerId);
            RefreshCanvas();
        }

        /// <summary>
        /// Splits on commas and drops tokens that fail to parse or are not positive. For example,
        /// "3, x, -2, 7" gives [3, 7] and null gives an empty list. Parsing uses the invariant
        /// culture, so "1.5" means one and a half.
        /// </summary>
        private static List<double> ParseRatios(string value) =>
            (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(token => double.TryParse(token.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var ratio) ? ratio : 0)
                .Where(ratio => ratio > 0)
                .ToList();

        /// <summary>
        /// Rejects the block itself and any candidate nested somewhere below the child, since
        /// nesting the child there would form a cycle.
        /// </summary>
        private bool CanContain(BudgetNBlockVm candidateParent, BudgetNBlockVm child)
        {
            if (string.Equals(candidateParent.Id, child.Id, StringComparison.Ordinal)) return false;
            var current = candidateParent;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Walks up the candidate's ancestors. The seen set stops the walk if ContainerIds
            // already loop, and the walk ends at a root or a missing parent. For example, with
            // child A and candidate C inside B inside A, the step at B finds ContainerId A and
            // returns false.
            while (!string.IsNullOrWhiteSpace(current.ContainerId) && seen.Add(current.Id))
            {
                if (string.Equals(current.ContainerId, child.Id, StringComparison.Ordinal)) return false;
                current = _blocks.FirstOrDefault(x => string.Equals(x.Id, current.ContainerId, StringComparison.Ordinal));
                if (current is null) break;
            }
            return true;
        }

        private void OnLeftTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // The IsLoaded guard ignores selection events raised while the window is still being
            // initialised.
            if (IsLoaded) RefreshLeftPanel();
        }

        private void OnLibrarySearchChanged(object sender, TextChangedEventArgs e)
        {
            // The search box refreshes the list only while the first (library) tab is active.
            if (IsLoaded && LeftTabControl.SelectedIndex == 0)
                RefreshLeftPanel();
        }

        private void OnInspectorTabChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
