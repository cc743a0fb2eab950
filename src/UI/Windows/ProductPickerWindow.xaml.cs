/*
 * Runs a dialog for building a product list: the left grid shows a searchable catalog and the
 * right grid holds the chosen items. Items move across with the add and remove handlers, and
 * custom lines can be typed in with a live total preview. The constructor first pushes Rhino's
 * appearance colors into window resources, then builds column styles from those brushes, then
 * binds both grids. The caller gets the result through SelectedItems after Save or Cancel has set
 * DialogResult.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using NorviLin.Core.Services.Products;
using Rhino;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows;

public partial class ProductPickerWindow : Window
{
    /// <summary>
    /// Both colors are cast from raw enum numbers rather than named members, and are used like any
    /// other PaintColor in ApplyRhinoTheme.
    /// </summary>
    private const PaintColor GridLinePaintColor = (PaintColor)21;
    private const PaintColor ElevatedPaintColor = (PaintColor)23;

    private readonly ObservableCollection<ProductSelectionItem> _catalog;
    private readonly ObservableCollection<ProductSelectionItem> _selected;
    /// <summary>
    /// Default view of the catalog collection; because the grid binds to that same view, setting
    /// its Filter narrows what CatalogGrid shows.
    /// </summary>
    private readonly ICollectionView _catalogView;

    /// <summary>
    /// Returns a new list on each call, so later edits in the window do not change a list a caller
    /// already holds.
    /// </summary>
    public IReadOnlyList<ProductSelectionItem> SelectedItems => _selected.ToList();

    public ProductPickerWindow(IEnumerable<ProductSelectionItem> catalog, IEnumerable<ProductSelectionItem> selected)
    {
        InitializeComponent();
        // Must run before ApplyGridColumnStyles, since BuildGridTextStyle reads brushes from
        // Resources that SetBrush stores here.
        ApplyRhinoTheme();

        _catalog = new ObservableCollection<ProductSelectionItem>(catalog);
        _selected = new ObservableCollection<ProductSelectionItem>(selected);

        ApplyGridColumnStyles(CatalogGrid);
        ApplyGridColumnStyles(SelectedGrid);

        CatalogGrid.ItemsSource = _catalog;
        SelectedGrid.ItemsSource = _selected;

        _catalogView = CollectionViewSource.GetDefaultView(CatalogGrid.ItemsSource);
        _catalogView.Filter = CatalogFilter;
        // Fills the total box once so it matches the starting text of the custom fields before any
        // edit.
        RefreshCustomTotalPreview();
    }

    private void ApplyRhinoTheme()
    {
        SetBrush("PanelBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelBackground));
        SetBrush("PanelForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.TextEnabled));
        SetBrush("PanelMutedForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.TextDisabled));
        SetBrush("SurfaceBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.PanelBackground));
        SetBrush("SurfaceElevatedBackgroundBrush", AppearanceSettings.GetPaintColor(ElevatedPaintColor));
        SetBrush("SurfaceBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
        SetBrush("ButtonBackgroundBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalStart));
        SetBrush("ButtonForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.TextEnabled));
        SetBrush("ButtonBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
        SetBrush("GridLineBrush", AppearanceSettings.GetPaintColor(GridLinePaintColor));
        SetBrush("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor(ElevatedPaintColor));
        SetBrush("HeaderForegroundBrush", AppearanceSettings.GetPaintColor(PaintColor.TextEnabled));

        var ownerHandle = RhinoApp.MainWindowHandle();
        if (ownerHandle != System.IntPtr.Zero)
        {
            // Owning the window to Rhino's main window keeps it above that window; any failure is
            // swallowed and the window opens unowned.
            try { new WindowInteropHelper(this).Owner = ownerHandle; } catch { }
        }
    }

    private void SetBrush(string key, System.Drawing.Color color)
    {
        // Copies alpha as well as RGB, and replaces any brush already stored under the key.
        Resources[key] = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
    }

    private void ApplyGridColumnStyles(DataGrid grid)
    {
        foreach (var col in grid.Columns.OfType<DataGridTextColumn>())
        {
            col.ElementStyle = BuildGridTextStyle(editing: false);
            col.EditingElementStyle = BuildGridTextStyle(editing: true);
        }
    }

    /// <summary>
    /// Setters hold the brush objects present in Resources at call time. When editing is true the
    /// TextBox style is returned and the TextBlock style built above goes unused.
    /// </summary>
    private Style BuildGridTextStyle(bool editing)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Resources["PanelForegroundBrush"]));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));

        if (editing)
        {
            var editStyle = new Style(typeof(TextBox));
            editStyle.Setters.Add(new Setter(Control.BackgroundProperty, Resources["SurfaceBackgroundBrush"]));
            editStyle.Setters.Add(new Setter(Control.ForegroundProperty, Resources["PanelForegroundBrush"]));
            editStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Resources["SurfaceBorderBrush"]));
            editStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            editStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
            return editStyle;
        }

        return style;
    }

    /// <summary>
    /// Non-item rows are hidden, and a blank or whitespace query shows every row. Otherwise a row
    /// stays when any of the six text fields contains the query as a case-insensitive substring,
    /// e.g. "m12" matches a Diameter of "M12".
    /// </summary>
    private bool CatalogFilter(object obj)
    {
        if (obj is not ProductSelectionItem item) return false;
        var query = SearchTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(query)) return true;
        return item.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || item.Unit.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || item.Category.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || item.Diameter.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || item.Length.Contains(query, System.StringComparison.OrdinalIgnoreCase)
            || item.Weight.Contains(query, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The filter reads the search box each time it runs, so a refresh is needed to re-apply it
    /// after every keystroke.
    /// </summary>
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e) => _catalogView.Refresh();

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        // Snapshot of the grid selection, kept in the order the grid reports it.
        var selected = CatalogGrid.SelectedItems.Cast<ProductSelectionItem>().ToList();
        if (selected.Count == 0) return;

        var existing = new HashSet<string>(_selected.Select(x => x.Key), System.StringComparer.OrdinalIgnoreCase);
        foreach (var item in selected)
        {
            // The set also collects keys added in this loop, so an item already listed on the
            // right is skipped, and keys differing only in case count as the same item.
            if (existing.Add(item.Key))
            {
                _selected.Add(item);
            }
        }
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // Copied first because removing rows changes SelectedGrid.SelectedItems while it would be
        // enumerated.
        var selected = SelectedGrid.SelectedItems.Cast<ProductSelectionItem>().ToList();
        foreach (var item in selected)
        {
            _selected.Remove(item);
        }
    }

    private void OnAddCustomClick(object sender, RoutedEventArgs e)
    {
        var name = (CustomNameTextBox.Text ?? string.Empty).Trim();
        // A blank name aborts without adding or clearing anything.
        if (string.IsNullOrWhiteSpace(name)) return;

        var unit = (CustomUnitTextBox.Text ?? string.Empty).Trim();
        var category = "Custom";
        var qtyText = (CustomQtyTextBox.Text ?? string.Empty).Trim();
        var discountText = (CustomDiscountTextBox.Text ?? string.Empty).Trim();
        var valueText = (CustomValueTextBox.Text ?? string.Empty).Trim();

        // Current culture is tried first and invariant second; text that fails both, such as an
        // empty box, falls back to quantity 1, and likewise discount and value fall back to 0.
        if (!double.TryParse(qtyText, NumberStyles.Any, CultureInfo.CurrentCulture, out var quantity)
            && !double.TryParse(qtyText, NumberStyles.Any, CultureInfo.InvariantCulture, out quantity))
        {
            quantity = 1d;
        }

        if (!double.TryParse(discountText, NumberStyles.Any, CultureInfo.CurrentCulture, out var discountPct)
            && !double.TryParse(discountText, NumberStyles.Any, CultureInfo.InvariantCulture, out discountPct))
        {
            discountPct = 0d;
        }

        if (!double.TryParse(valueText, NumberStyles.Any, CultureInfo.CurrentCulture, out var value)
            && !double.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
        {
            value = 0d;
        }

        // Same inputs give the same key, so adding an identical custom line twice is rejected by
        // the check below.
        var key = BuildCustomKey(name, unit, category, quantity, discountPct, value);
        if (_selected.Any(x => string.Equals(x.Key, key, System.StringComparison.OrdinalIgnoreCase))) return;

        _selected.Add(new ProductSelectionItem
        {
            Key = key,
            Name = name,
            Unit = unit,
            Category = category,
            Quantity = quantity,
            DiscountPct = discountPct,
            Value = value
        });

        // The fields reset to the same defaults the parsers fall back to, and the preview is
        // recomputed to match.
        CustomNameTextBox.Text = string.Empty;
        CustomUnitTextBox.Text = string.Empty;
        CustomQtyTextBox.Text = "1";
        CustomDiscountTextBox.Text = "0";
        CustomValueTextBox.Text = string.Empty;
        RefreshCustomTotalPreview();
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // SelectedItems reflects the right-hand list at this moment; Cancel sets false and leaves
        // the list as it is.
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnCustomInputsChanged(object sender, TextChangedEventArgs e)
    {
        RefreshCustomTotalPreview();
    }

    /// <summary>
    /// The null-conditional reads and the null check let this run while the text boxes are not yet
    /// assigned. With quantity 2, value 50 and discount 10, the total is 2 × 50 × 0.9 = 90, shown
    /// as "90.00" where the decimal mark is a period.
    /// </summary>
    private void RefreshCustomTotalPreview()
    {
        var quantity = ParseNumberOrDefault(CustomQtyTextBox?.Text, 1d);
        var discountPct = ParseNumberOrDefault(CustomDiscountTextBox?.Text, 0d);
        var value = ParseNumberOrDefault(CustomValueTextBox?.Text, 0d);
        var total = quantity * value * (1.0 - (discountPct / 100d));
        if (CustomTotalTextBox != null)
        {
            CustomTotalTextBox.Text = total.ToString("N2", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Uses the same current-then-invariant order as OnAddCustomClick, so the preview and the added
    /// item read the text the same way.
    /// </summary>
    private static double ParseNumberOrDefault(string? text, double fallback)
    {
        var t = (text ?? string.Empty).Trim();
        if (double.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out var value))
        {
            return value;
        }
        if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
        {
            return value;
        }
        return fallback;
    }

    /// <summary>
    /// Text parts are trimmed and lowercased, and numbers are written with the invariant culture
    /// and up to six decimals. For example, name " Bolt ", unit "pcs", quantity 2, discount 0 and
    /// value 3.5 give "custom|bolt|pcs|custom|2|0|3.5".
    /// </summary>
    private static string BuildCustomKey(string name, string unit, string category, double quantity, double discountPct, double value)
    {
        string N(string x) => x.Trim().ToLowerInvariant();
        return $"custom|{N(name)}|{N(unit)}|{N(category)}|{quantity.ToString("0.######", CultureInfo.InvariantCulture)}|{discountPct.ToString("0.######", CultureInfo.InvariantCulture)}|{value.ToString("0.######", CultureInfo.InvariantCulture)}";
    }
}
