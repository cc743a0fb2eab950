/*
 * A WPF dialog that searches a product HTTP API through a saved profile, lists the hits in a left
 * grid, lets the user move rows to a right grid, and exposes that right-hand list as
 * ImportedItems. The constructor loads a ProductApiProfilesState into the inputs and restores the
 * draft selection. After that, user actions rebuild a state object from the controls and hand it
 * to the optional save callback. A search builds a GET URL from the profile and filters, sends it
 * with optional login and key headers, and flattens each object in the response's "data" array
 * into a row view model. Rhino appearance colors are written into named brush resources before the
 * grid styles are built, because those styles read the brushes from Resources at build time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using NorviLin.Core.Services.Products;
using Rhino;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows
{
    public partial class ProductApiWindow : Window
    {
        /// <summary>
        /// Optional persistence callback. When it is null, SafeSaveSettings invokes nothing.
        /// </summary>
        private readonly Action<ProductApiProfilesState> _saveSettings;
        /// <summary>
        /// Rows from the latest successful query, bound to ResultsGrid. Each search clears and
        /// refills it.
        /// </summary>
        private readonly ObservableCollection<ProductApiRowVm> _results = new();
        /// <summary>
        /// Rows chosen for import, bound to SelectedGrid. It is seeded from DraftSelection, written
        /// back as DraftSelection on every save, and projected into ImportedItems.
        /// </summary>
        private readonly ObservableCollection<ProductApiRowVm> _selected = new();
        /// <summary>
        /// One client per window, reused for every search request.
        /// </summary>
        private readonly HttpClient _httpClient = new();

        /// <summary>
        /// Working state. A search replaces it with a freshly built object, while profile edits and
        /// combo changes mutate it in place.
        /// </summary>
        private ProductApiProfilesState _state;
        /// <summary>
        /// Stays true until the constructor ends, so control events raised while inputs are
        /// populated neither touch _state nor trigger a save.
        /// </summary>
        private bool _isInitializing = true;

        public ProductApiWindow(ProductApiProfilesState settings, Action<ProductApiProfilesState> saveSettings = null)
        {
            InitializeComponent();

            // Must run before ApplyGridStyles, since the setters copy whatever brush objects sit
            // in Resources when each style is built.
            ApplyRhinoTheme();

            _saveSettings = saveSettings;
            _state = settings ?? new ProductApiProfilesState();

            ResultsGrid.ItemsSource = _results;
            SelectedGrid.ItemsSource = _selected;
            // The profile list object is shared with _state, so later in-place changes to
            // _state.Profiles use the same list.
            ApiProfilesComboBox.ItemsSource = _state.Profiles;

            // Columns are created in code first, because ApplyGridStyles assigns cell text styles
            // only to the text columns that exist when it runs.
            RebuildGridColumns(ResultsGrid);
            RebuildGridColumns(SelectedGrid);
            ApplyGridStyles(ResultsGrid);
            ApplyGridStyles(SelectedGrid);

            ApplyStateToInputs();
            // Restores the right-hand grid from the saved draft. The later add and remove handlers
            // keep it deduplicated by Key.
            LoadDraftSelection();

            _isInitializing = false;
        }

        /// <summary>
        /// Recomputed on every read from the current right-hand rows, so a caller reading it after
        /// the dialog closes gets the final selection.
        /// </summary>
        public IReadOnlyList<ProductSelectionItem> ImportedItems =>
            _selected.Select(x => x.ToSelectionItem()).ToList();

        /// <summary>
        /// Copies Rhino panel palette colors into the brush resources used by the styles below,
        /// then makes the Rhino main window this window's owner.
        /// </summary>
        private void ApplyRhinoTheme()
        {
            SetBrush("PanelBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelFill));
            SetBrush("PanelForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelLabelText));
            SetBrush("PanelMutedForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelLabel));
            SetBrush("SurfaceBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelFill));
            SetBrush("SurfaceElevatedBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.ListItemBackgroundHot));
            SetBrush("SurfaceBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelBorder));
            SetBrush("ButtonBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.ButtonFill));
            SetBrush("ButtonForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelLabelText));
            SetBrush("ButtonBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelBorder));
            SetBrush("GridLineBrush", AppearanceSettings.GetPaintColor(PaintColor.ListItemBackgroundDisabled));
            SetBrush("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.ListItemBackgroundHot));
            SetBrush("HeaderForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelLabelText));

            var owner = RhinoApp.MainWindowHandle();
            // A zero handle means there is no main window to attach to, so ownership is skipped.
            // Any failure while setting the owner is swallowed, so theming still completes.
            if (owner != IntPtr.Zero)
            {
                try
                {
                    var helper = new WindowInteropHelper(this);
                    helper.Owner = owner;
                }
                catch { }
            }
        }

        /// <summary>
        /// Converts a System.Drawing color to a WPF brush with alpha kept, replacing any resource
        /// already stored under the key.
        /// </summary>
        private void SetBrush(string key, System.Drawing.Color color)
            => Resources[key] = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));

        /// <summary>
        /// Each grid gets its own freshly built style instances, all pointing at the shared theme
        /// brushes.
        /// </summary>
        private void ApplyGridStyles(DataGrid grid)
        {
            grid.Background = (Brush)Resources["SurfaceBackgroundBrush"];
            grid.Foreground = (Brush)Resources["PanelForegroundBrush"];
            grid.BorderBrush = (Brush)Resources["SurfaceBorderBrush"];
            grid.RowBackground = (Brush)Resources["SurfaceBackgroundBrush"];
            grid.AlternatingRowBackground = (Brush)Resources["SurfaceElevatedBackgroundBrush"];
            grid.GridLinesVisibility = DataGridGridLinesVisibility.All;
            grid.HorizontalGridLinesBrush = (Brush)Resources["GridLineBrush"];
            grid.VerticalGridLinesBrush = (Brush)Resources["GridLineBrush"];
            grid.ColumnHeaderStyle = BuildHeaderStyle();
            grid.RowStyle = BuildRowStyle();
            grid.CellStyle = BuildCellStyle();

            // Only text columns get element styles. The columns created by RebuildGridColumns are
            // all DataGridTextColumn, so each one is covered.
            foreach (DataGridTextColumn column in grid.Columns.OfType<DataGridTextColumn>())
            {
                column.ElementStyle = BuildCellTextStyle();
                column.EditingElementStyle = BuildEditTextStyle();
            }
        }

        /// <summary>
        /// Display-mode cell text is vertically centered and cut with an ellipsis when a column is
        /// too narrow.
        /// </summary>
        private Style BuildCellTextStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Resources["PanelForegroundBrush"]));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            return style;
        }

        /// <summary>
        /// Edit-mode text box shares the surface colors, so an editing cell does not switch to
        /// default system colors.
        /// </summary>
        private Style BuildEditTextStyle()
        {
            var style = new Style(typeof(TextBox));
            style.Setters.Add(new Setter(TextBox.BackgroundProperty, Resources["SurfaceBackgroundBrush"]));
            style.Setters.Add(new Setter(TextBox.ForegroundProperty, Resources["PanelForegroundBrush"]));
            style.Setters.Add(new Setter(TextBox.BorderBrushProperty, Resources["SurfaceBorderBrush"]));
            style.Setters.Add(new Setter(TextBox.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(TextBox.PaddingProperty, new Thickness(4, 2, 4, 2)));
            return style;
        }

        /// <summary>
        /// Rows draw a one-unit bottom separator. A selected row gets a four-unit left accent
        /// border in the button border color and semibold text.
        /// </summary>
        private Style BuildRowStyle()
        {
            var style = new Style(typeof(DataGridRow));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Resources["SurfaceBackgroundBrush"]));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Resources["PanelForegroundBrush"]));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Resources["SurfaceBorderBrush"]));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));

            style.Triggers.Add(new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Resources["SurfaceElevatedBackgroundBrush"])
                }
            });

            // Added after the hover trigger, so when a row is both hovered and selected these
            // setters take precedence.
            style.Triggers.Add(new Trigger
            {
                Property = DataGridRow.IsSelectedProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Resources["SurfaceElevatedBackgroundBrush"]),
                    new Setter(Control.ForegroundProperty, Resources["PanelForegroundBrush"]),
                    new Setter(Control.BorderBrushProperty, Resources["ButtonBorderBrush"]),
                    new Setter(Control.BorderThicknessProperty, new Thickness(4, 0, 0, 1)),
                    new Setter(Control.FontWeightProperty, FontWeights.SemiBold)
                }
            });

            return style;
        }

        /// <summary>
        /// Only a right border is drawn per cell, which gives vertical separators. Horizontal lines
        /// come from the row border and the grid line brushes.
        /// </summary>
        private Style BuildCellStyle()
        {
            var style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Resources["SurfaceBackgroundBrush"]));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Resources["PanelForegroundBrush"]));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Resources["GridLineBrush"]));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 0)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 2, 6, 2)));

            style.Triggers.Add(new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Resources["SurfaceElevatedBackgroundBrush"])
                }
            });

            style.Triggers.Add(new Trigger
            {
                Property = DataGridCell.IsSelectedProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Resources["SurfaceElevatedBackgroundBrush"]),
                    new Setter(Control.ForegroundProperty, Resources["PanelForegroundBrush"]),
                    new Setter(Control.BorderBrushProperty, Resources["ButtonBorderBrush"])
                }
            });

            return style;
        }

        /// <summary>
        /// Column headers use the header palette with left-aligned text.
        /// </summary>
        private Style BuildHeaderStyle()
        {
            var style = new Style(typeof(DataGridColumnHeader));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Resources["HeaderBackgroundBrush"]));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Resources["HeaderForegroundBrush"]));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Resources["SurfaceBorderBrush"]));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 3, 8, 3)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            return style;
        }

        /// <summary>
        /// Writes numbers in invariant culture so that ParseIntOrDefault, which also parses
        /// invariantly, reads them back unchanged.
        /// </summary>
        private void ApplyStateToInputs()
        {
            CompanyIdTextBox.Text = _state.CompanyId.ToString(CultureInfo.InvariantCulture);
            DiameterTextBox.Text = _state.Diameter ?? string.Empty;
            LengthTextBox.Text = _state.Length ?? string.Empty;
            NameIlikeTextBox.Text = _state.NameIlike ?? string.Empty;
            LimitTextBox.Text = _state.Limit.ToString(CultureInfo.InvariantCulture);
            ApiProfilesComboBox.SelectedValue = _state.SelectedProfileId;
        }

        /// <summary>
        /// Builds a new state snapshot from the controls, sharing the same Profiles list. An
        /// unparsable company id falls back to 1 and an unparsable limit to 50; for example, a
        /// limit of "abc" yields 50. A limit of "0" stays 0, and BuildRequestUri then leaves it out
        /// of the query.
        /// </summary>
        private ProductApiProfilesState BuildStateFromInputs()
        {
            var state = new ProductApiProfilesState
            {
                Profiles = _state.Profiles,
                SelectedProfileId = ApiProfilesComboBox.SelectedValue as string ?? _state.SelectedProfileId,
                CompanyId = ParseIntOrDefault(CompanyIdTextBox.Text, 1),
                Diameter = (DiameterTextBox.Text ?? string.Empty).Trim(),
                Length = (LengthTextBox.Text ?? string.Empty).Trim(),
                NameIlike = (NameIlikeTextBox.Text ?? string.Empty).Trim(),
                Limit = ParseIntOrDefault(LimitTextBox.Text, 50),
                DraftSelection = _selected.Select(x => x.ToSelectionItem()).ToList()
            };

            return state;
        }

        /// <summary>
        /// Async void click handler. Both buttons stay disabled until the finally block, blocking a
        /// second search or a profile edit while the request is in flight. Every exception,
        /// including HTTP status and JSON errors, ends up only in the status text.
        /// </summary>
        private async void OnSearchApiClick(object sender, RoutedEventArgs e)
        {
            SearchApiButton.IsEnabled = false;
            OpenApiConfigButton.IsEnabled = false;
            StatusTextBlock.Text = "Consultando API de productos...";

            try
            {
                var state = BuildStateFromInputs();
                _state = state;
                // Saved before querying, so the filter values persist even when the request fails.
                SafeSaveSettings(_state);

                var profile = GetSelectedProfile(state);
                // A null profile means no saved profile id matches the current selection.
                if (profile == null)
                    throw new InvalidOperationException("Primero debes seleccionar una API guardada.");

                var rows = await QueryProductsAsync(profile, state);
                // The old results are cleared only after the query succeeded, so a failed search
                // leaves the previous rows visible.
                _results.Clear();
                foreach (var row in rows)
                    _results.Add(row);

                StatusTextBlock.Text = $"Resultados API: {_results.Count}. Pasa a la derecha lo que quieras importar.";
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "Error API: " + ex.Message;
            }
            finally
            {
                SearchApiButton.IsEnabled = true;
                OpenApiConfigButton.IsEnabled = true;
            }
        }

        private void OnOpenApiConfigClick(object sender, RoutedEventArgs e)
        {
            // Opens the profile editor as a modal child. Any result other than true discards its
            // edits.
            var configWindow = new ProductApiConfigWindow(_state.Profiles, _state.SelectedProfileId)
            {
                Owner = this
            };

            if (configWindow.ShowDialog() != true)
                return;

            _state.Profiles = configWindow.Profiles;
            // When the editor returns no selection, the first profile's id is used, or empty when
            // the list is empty.
            _state.SelectedProfileId = !string.IsNullOrWhiteSpace(configWindow.SelectedProfileId)
                ? configWindow.SelectedProfileId
                : _state.Profiles.FirstOrDefault()?.Id ?? string.Empty;

            // Clearing ItemsSource first forces the combo box to rebind even if the dialog hands
            // back the same list instance.
            ApiProfilesComboBox.ItemsSource = null;
            ApiProfilesComboBox.ItemsSource = _state.Profiles;
            ApiProfilesComboBox.SelectedValue = _state.SelectedProfileId;

            // Saves _state itself, so the filter values written are the ones from the last search
            // or from construction, not unsearched text box edits.
            SafeSaveSettings(_state);
            StatusTextBlock.Text = "APIs guardadas actualizadas para este usuario.";
        }

        /// <summary>
        /// Also fires when OnOpenApiConfigClick rebinds the combo box, which then saves again
        /// through this path.
        /// </summary>
        private void OnSelectedApiProfileChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing)
                return;

            _state.SelectedProfileId = ApiProfilesComboBox.SelectedValue as string ?? string.Empty;
            SafeSaveSettings(BuildStateFromInputs());
        }

        /// <summary>
        /// Adds the left grid's highlighted rows to the right grid, skipping any whose Key is
        /// already present, compared ignoring case. Because the set is updated as rows are added,
        /// two highlighted rows with the same Key add only the first. Rows are added by reference,
        /// so the same objects appear in both grids.
        /// </summary>
        private void OnAddSelectionClick(object sender, RoutedEventArgs e)
        {
            var selectedRows = ResultsGrid.SelectedItems.Cast<ProductApiRowVm>().ToList();
            if (selectedRows.Count == 0)
            {
                StatusTextBlock.Text = "Selecciona uno o más productos en la tabla izquierda.";
                return;
            }

            var existingKeys = new HashSet<string>(_selected.Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
            foreach (var row in selectedRows)
            {
                if (existingKeys.Add(row.Key))
                    _selected.Add(row);
            }

            SafeSaveSettings(BuildStateFromInputs());
            StatusTextBlock.Text = $"Seleccionados para importar: {_selected.Count}.";
        }

        /// <summary>
        /// Removes by reference. The highlighted items come from SelectedGrid, whose items are
        /// exactly the objects in _selected.
        /// </summary>
        private void OnRemoveSelectionClick(object sender, RoutedEventArgs e)
        {
            var selectedRows = SelectedGrid.SelectedItems.Cast<ProductApiRowVm>().ToList();
            if (selectedRows.Count == 0)
            {
                StatusTextBlock.Text = "Selecciona uno o más productos en la tabla derecha para quitarlos.";
                return;
            }

            foreach (var row in selectedRows)
                _selected.Remove(row);

            SafeSaveSettings(BuildStateFromInputs());
            StatusTextBlock.Text = $"Seleccionados para importar: {_selected.Count}.";
        }

        /// <summary>
        /// Refuses an empty import. Otherwise it saves the draft and closes with a true dialog
        /// result so the caller reads ImportedItems.
        /// </summary>
        private void OnImportSelectedClick(object sender, RoutedEventArgs e)
        {
            if (_selected.Count == 0)
            {
                StatusTextBlock.Text = "Primero agrega al menos un producto a la tabla de la derecha.";
                return;
            }

            SafeSaveSettings(BuildStateFromInputs());
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancel still saves, so the draft selection and filters survive until the next time the
        /// window opens.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            SafeSaveSettings(BuildStateFromInputs());
            DialogResult = false;
            Close();
        }

        private void LoadDraftSelection()
        {
            // A null DraftSelection is treated as empty.
            _selected.Clear();
            foreach (var item in _state.DraftSelection ?? new List<ProductSelectionItem>())
                _selected.Add(ProductApiRowVm.FromSelectionItem(item));
        }

        /// <summary>
        /// Matches profile ids ignoring case and returns null when none matches.
        /// </summary>
        private static ProductApiProfile GetSelectedProfile(ProductApiProfilesState state)
            => state.Profiles.FirstOrDefault(x => string.Equals(x.Id, state.SelectedProfileId, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Sends a single GET. Accept is always set, while the login and key headers are added only
        /// when non-blank. Non-success status codes throw through EnsureSuccessStatusCode and reach
        /// the search handler's catch.
        /// </summary>
        private async Task<List<ProductApiRowVm>> QueryProductsAsync(ProductApiProfile profile, ProductApiProfilesState state)
        {
            var url = BuildRequestUri(profile, state);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");

            if (!string.IsNullOrWhiteSpace(profile.Login))
                request.Headers.TryAddWithoutValidation("X-Login", profile.Login);

            if (!string.IsNullOrWhiteSpace(profile.ApiKey))
                request.Headers.TryAddWithoutValidation("X-api-key", profile.ApiKey);

            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            return ParseProductsResponse(json);
        }

        /// <summary>
        /// Joins the trimmed base and endpoint with exactly one slash and appends filters in a
        /// fixed order: diameter, length, company_id, name_ilike, limit. For example, base "base/",
        /// endpoint "/products", diameter "12", company 1 and limit 50 give
        /// "base/products?diameter=12&amp;company_id=1&amp;limit=50". Text filters are
        /// percent-escaped, and zero or negative numbers are omitted.
        /// </summary>
        private static string BuildRequestUri(ProductApiProfile profile, ProductApiProfilesState state)
        {
            var baseUrl = (profile.BaseUrl ?? string.Empty).Trim().TrimEnd('/');
            var endpoint = (profile.Endpoint ?? string.Empty).Trim().TrimStart('/');
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException("Base URL vacía.");
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new InvalidOperationException("Endpoint vacío.");

            var query = new List<string>();
            if (!string.IsNullOrWhiteSpace(state.Diameter))
                query.Add("diameter=" + Uri.EscapeDataString(state.Diameter));
            if (!string.IsNullOrWhiteSpace(state.Length))
                query.Add("length=" + Uri.EscapeDataString(state.Length));
            if (state.CompanyId > 0)
                query.Add("company_id=" + state.CompanyId.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(state.NameIlike))
                query.Add("name_ilike=" + Uri.EscapeDataString(state.NameIlike));
            if (state.Limit > 0)
                query.Add("limit=" + state.Limit.ToString(CultureInfo.InvariantCulture));

            var suffix = query.Count == 0 ? string.Empty : "?" + string.Join("&", query);
            return baseUrl + "/" + endpoint + suffix;
        }

        /// <summary>
        /// Column order for both grids. Each key needs a case in ToColumnHeader and in
        /// GetGridBindingPath; otherwise its header shows the raw key and the column binds to Name.
        /// </summary>
        private static readonly string[] GridColumnKeys =
        {
            "name",
            "uom.name",
            "category.name",
            "diameter_mm",
            "length_m",
            "weight_total_t",
            "kg_per_ml",
            "price_per_kg",
            "price_per_unit"
        };

        /// <summary>
        /// Expects a root object holding a "data" array, and returns an empty list when that
        /// property is missing or is not an array. Invalid JSON, or a root that is not an object,
        /// throws and surfaces as a status message.
        /// </summary>
        private static List<ProductApiRowVm> ParseProductsResponse(string json)
        {
            var list = new List<ProductApiRowVm>();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var row in data.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                    continue;

                // Text columns read from the flattened keys with fallbacks, while the prices read
                // only top-level properties of the raw row. For example, a row whose "name" is
                // blank and whose "default_code" is "A1" shows "A1". Weight falls back to
                // kg_per_ml when neither weight key has text.
                var fields = FlattenObject(row);
                list.Add(new ProductApiRowVm
                {
                    Fields = fields,
                    Name = ResolveFieldText(fields, "name", "default_code"),
                    Unit = ResolveFieldText(fields, "uom.name", "uom", "unit"),
                    Category = ResolveFieldText(fields, "category.name", "category.display_name", "category"),
                    Diameter = ResolveFieldText(fields, "diameter_mm", "diameter"),
                    Length = ResolveFieldText(fields, "length_m", "length"),
                    Weight = ResolveFieldText(fields, "weight_total_t", "weight", "kg_per_ml"),
                    KgPerMl = ResolveFieldText(fields, "kg_per_ml"),
                    PricePerKg = GetNullableDouble(row, "price_per_kg") ?? 0,
                    Value = GetBestValue(row)
                });
            }

            return list;
        }

        /// <summary>
        /// Returns the first candidate whose value is not blank, trimmed. Null values were
        /// flattened to empty and are therefore skipped. When no candidate has text, the result is
        /// "-".
        /// </summary>
        private static string ResolveFieldText(IReadOnlyDictionary<string, string> fields, params string[] candidateKeys)
        {
            foreach (var key in candidateKeys)
            {
                if (fields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "-";
        }

        /// <summary>
        /// The name column gets two star units and every other column one, so with nine columns the
        /// name takes 2/10 of the width. Sorting uses the same view model property the column
        /// displays.
        /// </summary>
        private void RebuildGridColumns(DataGrid grid)
        {
            grid.Columns.Clear();
            foreach (var key in GridColumnKeys)
            {
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = ToColumnHeader(key),
                    Binding = new System.Windows.Data.Binding(GetGridBindingPath(key)),
                    Width = key.Equals("name", StringComparison.OrdinalIgnoreCase)
                        ? new DataGridLength(2, DataGridLengthUnitType.Star)
                        : new DataGridLength(1, DataGridLengthUnitType.Star),
                    SortMemberPath = GetGridBindingPath(key)
                });
            }
        }

        /// <summary>
        /// Maps a column key to the view model property it shows. The two price columns bind to
        /// their display properties.
        /// </summary>
        private static string GetGridBindingPath(string key)
        {
            return key switch
            {
                "name" => nameof(ProductApiRowVm.Name),
                "uom.name" => nameof(ProductApiRowVm.Unit),
                "category.name" => nameof(ProductApiRowVm.Category),
                "diameter_mm" => nameof(ProductApiRowVm.Diameter),
                "length_m" => nameof(ProductApiRowVm.Length),
                "weight_total_t" => nameof(ProductApiRowVm.Weight),
                "kg_per_ml" => nameof(ProductApiRowVm.KgPerMl),
                "price_per_kg" => nameof(ProductApiRowVm.PricePerKgDisplay),
                "price_per_unit" => nameof(ProductApiRowVm.ValueDisplay),
                _ => nameof(ProductApiRowVm.Name)
            };
        }

        /// <summary>
        /// Keys compare ignoring case, so a lookup of "uom.name" also finds "UOM.Name".
        /// </summary>
        private static Dictionary<string, string> FlattenObject(JsonElement element)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            FlattenObjectInto(dict, string.Empty, element);
            return dict;
        }

        /// <summary>
        /// Nested objects become dotted keys, so {"uom":{"name":"kg"}} yields "uom.name" = "kg".
        /// Arrays are not descended: their elements' JSON text is joined with ", ". Null becomes
        /// empty, numbers keep their raw JSON text (12.50 stays "12.50"), and a key repeated later
        /// overwrites the earlier one. A non-object input adds nothing.
        /// </summary>
        private static void FlattenObjectInto(IDictionary<string, string> target, string prefix, JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
                return;

            foreach (var prop in element.EnumerateObject())
            {
                var key = string.IsNullOrWhiteSpace(prefix) ? prop.Name : prefix + "." + prop.Name;
                switch (prop.Value.ValueKind)
                {
                    case JsonValueKind.Object:
                        FlattenObjectInto(target, key, prop.Value);
                        break;
                    case JsonValueKind.Array:
                        target[key] = string.Join(", ", prop.Value.EnumerateArray().Select(item => item.ToString()));
                        break;
                    case JsonValueKind.String:
                        target[key] = prop.Value.GetString() ?? string.Empty;
                        break;
                    case JsonValueKind.Number:
                        target[key] = prop.Value.ToString();
                        break;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        target[key] = prop.Value.GetBoolean() ? "true" : "false";
                        break;
                    case JsonValueKind.Null:
                    case JsonValueKind.Undefined:
                        target[key] = string.Empty;
                        break;
                    default:
                        target[key] = prop.Value.ToString();
                        break;
                }
            }
        }

        /// <summary>
        /// Spanish header text per key, with the key itself for anything not listed.
        /// </summary>
        private static string ToColumnHeader(string key)
        {
            return key switch
            {
                "name" => "Nombre",
                "uom.name" => "Unidad",
                "category.name" => "Categoría",
                "diameter_mm" => "Diámetro",
                "length_m" => "Largo",
                "weight_total_t" => "Peso",
                "kg_per_ml" => "Kg/ml",
                "price_per_kg" => "Precio/kg",
                "price_per_unit" => "Valor Unitario",
                _ => key
            };
        }

        /// <summary>
        /// Reads only a top-level property. For a string, it tries invariant Float, then
        /// current-culture Any, then invariant Any. For example, "1,5" fails the first attempt,
        /// because Float disallows thousands separators, and under a comma-decimal culture the
        /// second attempt gives 1.5. Booleans, null and unparsable text give null.
        /// </summary>
        private static double? GetNullableDouble(JsonElement row, string propertyName)
        {
            if (!row.TryGetProperty(propertyName, out var prop))
                return null;

            if (prop.ValueKind == JsonValueKind.Number && prop.TryGetDouble(out var value))
                return value;

            if (prop.ValueKind == JsonValueKind.String)
            {
                var raw = prop.GetString() ?? string.Empty;
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return value;
                if (double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                    return value;
                if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    return value;
            }

            return null;
        }

        /// <summary>
        /// Takes the first price property that parses, in the order listed. A present zero wins
        /// over later candidates; for example, price_per_unit 0 with list_price 10 gives 0. When
        /// none parses, the result is 0, the same as a real zero price.
        /// </summary>
        private static double GetBestValue(JsonElement row)
        {
            return
                GetNullableDouble(row, "price_per_unit") ??
                GetNullableDouble(row, "list_price") ??
                GetNullableDouble(row, "latest_valuation") ??
                GetNullableDouble(row, "standard_price") ??
                GetNullableDouble(row, "price_per_kg") ?? 0d;
        }

        /// <summary>
        /// Trims the text and parses an invariant integer. Blank, decimal ("2.5") or out-of-range
        /// text returns the fallback, while " 25 " returns 25.
        /// </summary>
        private static int ParseIntOrDefault(string raw, int fallback)
        {
            return int.TryParse((raw ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Does nothing during construction. Callback exceptions are written to the Rhino command
        /// line instead of propagating, so a failed save never interrupts the UI action that
        /// triggered it.
        /// </summary>
        private void SafeSaveSettings(ProductApiProfilesState state)
        {
            if (_isInitializing)
                return;

            try
            {
                _saveSettings?.Invoke(state);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Calsavex APU] Error guardando estado de API productos: {ex}");
            }
        }
    }
}
