/*
 * A modal picker that moves products from a catalog grid into a selected grid. The constructor
 * copies both inputs into observable collections, binds them to the grids and installs a filter on
 * the catalog's default view. Typing in the search box refreshes that view. The optional sync
 * callback replaces the catalog contents. Add and remove edit only the selected list, which is
 * de-duplicated by Key. After Save sets DialogResult to true, the caller reads SelectedItems.
 * ProductSelectionItem is the row model, with aliased properties and derived, formatted totals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;

namespace NorviLin.UI.Windows
{
    public partial class ProductSelectionWindow : Window
    {
        private readonly ObservableCollection<ProductSelectionItem> _catalog;
        private readonly ObservableCollection<ProductSelectionItem> _selected;
        /// <summary>
        /// This is the default view of _catalog, so filtering hides rows in the grid while the
        /// collection itself keeps every item.
        /// </summary>
        private readonly ICollectionView _catalogView;
        /// <summary>
        /// When this is null, the sync button is disabled and OnSyncClick returns at once.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task<IReadOnlyList<ProductSelectionItem>>>? _syncCatalogAsync;

        /// <summary>
        /// ToList hands out a copy, so later edits in the window do not change a list a caller
        /// already holds.
        /// </summary>
        public IReadOnlyList<ProductSelectionItem> SelectedItems => _selected.ToList();

        public ProductSelectionWindow(
            IEnumerable<ProductSelectionItem> catalog,
            IEnumerable<ProductSelectionItem> selected,
            Func<System.Threading.Tasks.Task<IReadOnlyList<ProductSelectionItem>>>? syncCatalogAsync = null)
        {
            InitializeComponent();
            ApplyRhinoTheme();

            _catalog = new ObservableCollection<ProductSelectionItem>(catalog);
            _selected = new ObservableCollection<ProductSelectionItem>(selected);
            _syncCatalogAsync = syncCatalogAsync;

            CatalogGrid.ItemsSource = _catalog;
            SelectedGrid.ItemsSource = _selected;
            // GetDefaultView returns the same view the grid displays, so the filter set here
            // affects what CatalogGrid shows.
            _catalogView = CollectionViewSource.GetDefaultView(CatalogGrid.ItemsSource);
            _catalogView.Filter = obj => CatalogFilter(obj as ProductSelectionItem);
            if (SyncButton != null)
                SyncButton.IsEnabled = _syncCatalogAsync != null;
        }

        private void ApplyRhinoTheme()
        {
            // These lines overwrite window resource entries with brushes built from Rhino's
            // current paint colors. Panel and surface backgrounds both come from PanelBackground.
            SetBrush("PanelBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground));
            SetBrush("PanelForegroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled));
            SetBrush("PanelMutedForegroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled));
            SetBrush("SurfaceBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground));
            SetBrush("SurfaceElevatedBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackgroundEmphasized));
            SetBrush("SurfaceBorderBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalBorder));
            SetBrush("ButtonBackgroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalStart));
            SetBrush("ButtonForegroundBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled));
            SetBrush("ButtonBorderBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.NormalBorder));
            SetBrush("GridLineBrush", Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.GroupBorder));

            // Making Rhino's main window the owner ties this window to it. A zero handle, or any
            // failure while assigning it, leaves the window without an owner.
            var main = Rhino.RhinoApp.MainWindowHandle();
            if (main != IntPtr.Zero)
            {
                try
                {
                    new WindowInteropHelper(this).Owner = main;
                }
                catch
                {
                }
            }
        }

        private void SetBrush(string key, System.Drawing.Color color)
        {
            // Converts a System.Drawing color to a WPF color channel by channel, keeping alpha.
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        /// <summary>
        /// Null items are hidden. A blank or whitespace-only query shows everything. Otherwise an
        /// item passes when the trimmed query is a case-insensitive substring of any of six text
        /// fields. For example, " 12 " becomes "12" and matches Diameter "12mm". Key, KgPerMl and
        /// the prices are not searched.
        /// </summary>
        private bool CatalogFilter(ProductSelectionItem? item)
        {
            if (item == null)
                return false;
            var query = SearchTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(query))
                return true;
            return item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   item.Unit.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   item.Category.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   item.Diameter.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   item.Length.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   item.Weight.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The view does not rerun its filter when the text changes, so Refresh re-evaluates every
        /// item.
        /// </summary>
        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
            => _catalogView.Refresh();

        private async void OnSyncClick(object sender, RoutedEventArgs e)
        {
            if (_syncCatalogAsync == null)
                return;
            // The button stays disabled while the await is pending, which stops overlapping sync
            // calls.
            SyncButton.IsEnabled = false;
            try
            {
                var products = await _syncCatalogAsync();
                // Clearing happens only after the callback returns, so if the callback throws, the
                // old catalog stays and a warning is shown.
                _catalog.Clear();
                foreach (var item in products)
                    _catalog.Add(item);
                _catalogView.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo sincronizar el catalogo." + Environment.NewLine + ex.Message, "Calsavex Costeo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                SyncButton.IsEnabled = true;
            }
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            // The grid can have several rows selected, and all of them are added in one click.
            var selected = CatalogGrid.SelectedItems.Cast<ProductSelectionItem>().ToList();
            if (selected.Count == 0)
                return;

            // Keys are compared case-insensitively, so "AB-1" blocks "ab-1". Duplicates within a
            // single multi-selection also collapse, because Add returns false the second time.
            var existing = new HashSet<string>(_selected.Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
            foreach (var item in selected)
            {
                if (existing.Add(item.Key))
                    _selected.Add(item);
            }
        }

        private void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            // The selection is copied first, because removing items from _selected changes
            // SelectedGrid.SelectedItems during the loop. Remove matches by reference, since the
            // item class does not override Equals.
            var selected = SelectedGrid.SelectedItems.Cast<ProductSelectionItem>().ToList();
            foreach (var item in selected)
                _selected.Remove(item);
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // True tells the ShowDialog caller to read SelectedItems. Cancel returns false, and
            // the caller decides what to do with the list.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Description shares storage with Name, and Price shares storage with Value, so either name
    /// can be bound. The Display properties format numbers with N2, two decimals plus group
    /// separators; in en-US, 1234.5 becomes "1,234.50".
    /// </summary>
    public sealed class ProductSelectionItem
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description
        {
            get => Name;
            set => Name = value;
        }
        public string Unit { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Diameter { get; set; } = string.Empty;
        public string Length { get; set; } = string.Empty;
        public string Weight { get; set; } = string.Empty;
        public string KgPerMl { get; set; } = string.Empty;
        /// <summary>
        /// Quantity defaults to 1, so a newly built item totals its price.
        /// </summary>
        public double Quantity { get; set; } = 1.0;
        public double PricePerKg { get; set; }
        public string PricePerKgDisplay => PricePerKg.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        public double Value { get; set; }
        public double Price
        {
            get => Value;
            set => Value = value;
        }
        public string PriceDisplay => Price.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        public double DiscountPct { get; set; }
        /// <summary>
        /// DiscountPct is a percentage. Quantity 2, Price 50 and DiscountPct 10 give 2 × 50 × 0.9 =
        /// 90, and a discount of 100 gives 0.
        /// </summary>
        public double Total => Quantity * Price * (1.0 - (DiscountPct / 100.0));
        public string TotalDisplay => Total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        public string ValueDisplay => Value.ToString("N2");
    }
}
