using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorviLin.Core.Services;

namespace NorviLin.UI.Windows
{
    public partial class BudgetNTablePreviewWindow : Window
    {
        private readonly IReadOnlyList<BudgetNTablePreviewRow> _rows;
        private readonly CosteoPdfTablaOptions _options;

        internal BudgetNTablePreviewWindow(string source, IReadOnlyList<CosteoNarrationRow> rows, CosteoPdfTablaOptions options)
        {
            InitializeComponent();
            ApplyRhinoTheme();
            _rows = rows.Select(BudgetNTablePreviewRow.From).ToList();
            _options = options;
            SourceTextBlock.Text = source;
            RowCountTextBlock.Text = _rows.Count.ToString(CultureInfo.InvariantCulture);

            ShowItemCheckBox.IsChecked = options.ShowItemColumn;
            ShowOriginCheckBox.IsChecked = options.ShowOriginColumn;
            ShowPieceCheckBox.IsChecked = options.ShowPieceColumn;
            ShowQuantityCheckBox.IsChecked = options.ShowQuantityColumn;
            ShowUnitPriceCheckBox.IsChecked = options.ShowUnitPriceColumn;
            ShowTotalCheckBox.IsChecked = options.ShowTotalColumn;
            ShowWeightCheckBox.IsChecked = options.ShowWeight;
            ShowVolumeCheckBox.IsChecked = options.ShowVolume;
            RebuildColumns();
        }

        private void RebuildColumns()
        {
            TableGrid.Columns.Clear();
            AddColumn("Item", "Item", 55, ShowItemCheckBox.IsChecked == true);
            AddColumn("Origen", "Origin", 100, ShowOriginCheckBox.IsChecked == true);
            AddColumn("Pieza", "Piece", 260, ShowPieceCheckBox.IsChecked == true);
            AddColumn("Cantidad", "Quantity", 90, ShowQuantityCheckBox.IsChecked == true);
            AddColumn("P.U.", "UnitPrice", 110, ShowUnitPriceCheckBox.IsChecked == true);
            AddColumn("Total", "Total", 110, ShowTotalCheckBox.IsChecked == true);
            AddColumn("Peso kg", "Weight", 100, ShowWeightCheckBox.IsChecked == true);
            AddColumn("Volumen m3", "Volume", 110, ShowVolumeCheckBox.IsChecked == true);
            TableGrid.ItemsSource = _rows;
        }

        private void AddColumn(string header, string binding, double width, bool visible)
        {
            if (!visible)
            {
                return;
            }

            TableGrid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Width = width,
                Binding = new System.Windows.Data.Binding(binding)
            });
        }

        private void OnColumnOptionChanged(object sender, RoutedEventArgs e)
        {
            if (TableGrid == null)
            {
                return;
            }

            _options.ShowItemColumn = ShowItemCheckBox.IsChecked == true;
            _options.ShowOriginColumn = ShowOriginCheckBox.IsChecked == true;
            _options.ShowPieceColumn = ShowPieceCheckBox.IsChecked == true;
            _options.ShowQuantityColumn = ShowQuantityCheckBox.IsChecked == true;
            _options.ShowUnitPriceColumn = ShowUnitPriceCheckBox.IsChecked == true;
            _options.ShowTotalColumn = ShowTotalCheckBox.IsChecked == true;
            _options.ShowWeight = ShowWeightCheckBox.IsChecked == true;
            _options.ShowVolume = ShowVolumeCheckBox.IsChecked == true;
            RebuildColumns();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ApplyRhinoTheme()
        {
            var background = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground);
            var panelBackground = System.Windows.Media.Color.FromArgb(background.A, background.R, background.G, background.B);
            var isDark = background.GetBrightness() < 0.5f;
            var foreground = isDark
                ? System.Windows.Media.Color.FromRgb(224, 224, 224)
                : System.Windows.Media.Color.FromArgb(255, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).R, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).G, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).B);
            var mutedForeground = isDark
                ? System.Windows.Media.Color.FromRgb(170, 170, 170)
                : System.Windows.Media.Color.FromArgb(255, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).R, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).G, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).B);
            Resources["PanelBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(panelBackground);
            Resources["PanelForegroundBrush"] = new System.Windows.Media.SolidColorBrush(foreground);
            Resources["PanelMutedForegroundBrush"] = new System.Windows.Media.SolidColorBrush(mutedForeground);
        }
    }
}
