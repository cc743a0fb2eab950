/*
 * A WPF window lists rows in a DataGrid whose columns follow a set of check boxes, and it works in
 * two modes. The first constructor projects narration rows into preview rows, copies the column
 * flags from the options object into the check boxes and builds the grid. The second constructor
 * chains to the first with no rows and a new options object, then keeps a live budget row list and
 * the panel's callbacks. Each budget action runs its callback and then rebuilds preview rows and
 * columns from that list, so the grid shows whatever the callback changed. Toggling a check box
 * writes every flag back into the options instance the window was given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorviLin.Core.Services;
using NorviLin.UI.Panels;

namespace NorviLin.UI.Windows
{
    public partial class BudgetNTablePreviewWindow : Window
    {
        /// <summary>
        /// Not readonly because RefreshBudgetRows replaces it. It is the same list the grid uses as
        /// ItemsSource.
        /// </summary>
        private IReadOnlyList<BudgetNTablePreviewRow> _rows;
        /// <summary>
        /// The caller's instance, not a copy: OnColumnOptionChanged sets its properties directly.
        /// </summary>
        private readonly CosteoPdfTablaOptions _options;

        /// <summary>
        /// InitializeComponent has to run first, since everything after it touches named controls.
        /// RebuildColumns at the end reads the check boxes, not _options, so the flags must be
        /// seeded before it runs.
        /// </summary>
        internal BudgetNTablePreviewWindow(string source, IReadOnlyList<CosteoNarrationRow> rows, CosteoPdfTablaOptions options)
        {
            InitializeComponent();
            ApplyRhinoTheme();
            // ToList takes one snapshot, so the row count label and the grid see the same rows.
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

        /// <summary>
        /// These stay null when the narration constructor is used. The null-conditional calls and
        /// the empty fallback in RefreshBudgetRows let the shared handlers do nothing harmful then.
        /// </summary>
        private readonly IList<ApuPanel.BudgetRowVm>? _budgetRows;
        private readonly Action? _addRow;
        private readonly Action<IReadOnlyList<ApuPanel.BudgetRowVm>>? _deleteRows;
        private readonly Action? _clearRows;
        private readonly Action? _syncRows;
        private readonly Action<IReadOnlyList<ApuPanel.BudgetRowVm>>? _groupRows;
        private readonly Action<IReadOnlyList<ApuPanel.BudgetRowVm>>? _ungroupRows;
        private readonly Action<ApuPanel.BudgetTableViewMode>? _modeChanged;

        // Tabla del presupuesto (o del itemizado, solo lectura) con las acciones que el panel aplica a sus filas.
        internal BudgetNTablePreviewWindow(
            IList<ApuPanel.BudgetRowVm> rows,
            string source,
            ApuPanel.BudgetTableViewMode mode,
            Action addRow,
            Action<IReadOnlyList<ApuPanel.BudgetRowVm>> deleteRows,
            Action clearRows,
            Action syncRows,
            Action<IReadOnlyList<ApuPanel.BudgetRowVm>> groupRows,
            Action<IReadOnlyList<ApuPanel.BudgetRowVm>> ungroupRows,
            Action<ApuPanel.BudgetTableViewMode> modeChanged,
            bool isItemizado)
            : this(source, Array.Empty<CosteoNarrationRow>(), new CosteoPdfTablaOptions())
        {
            // By now the chained constructor has already built an empty grid from default options.
            // This body then adds the budget state on top of it.
            _budgetRows = rows;
            _addRow = addRow;
            _deleteRows = deleteRows;
            _clearRows = clearRows;
            _syncRows = syncRows;
            _groupRows = groupRows;
            _ungroupRows = ungroupRows;
            _modeChanged = modeChanged;
            // Weight and volume start hidden here, whatever the default options object holds.
            ShowWeightCheckBox.IsChecked = false;
            ShowVolumeCheckBox.IsChecked = false;
            ModeComboBox.ItemsSource = Enum.GetValues(typeof(ApuPanel.BudgetTableViewMode));
            ModeComboBox.SelectedItem = mode;
            // The handler is attached only after SelectedItem is set. Otherwise the initial
            // selection would call _modeChanged and refresh before the window is shown.
            ModeComboBox.SelectionChanged += OnModeChanged;
            // When isItemizado is true, the action buttons are hidden and the table is only
            // viewed.
            BudgetActionsPanel.Visibility = isItemizado ? Visibility.Collapsed : Visibility.Visible;
            RefreshBudgetRows();
        }

        private void RefreshBudgetRows()
        {
            // The preview rows are rebuilt from the live list each time, so rows added or removed
            // by a callback appear. A null list gives zero rows.
            _rows = (_budgetRows ?? Array.Empty<ApuPanel.BudgetRowVm>()).Select(BudgetNTablePreviewRow.From).ToList();
            RowCountTextBlock.Text = _rows.Count.ToString(CultureInfo.InvariantCulture);
            RebuildColumns();
        }

        /// <summary>
        /// OfType drops any selected item whose BudgetRow is null or is not a BudgetRowVm. Rows
        /// built from narration data therefore never reach the callbacks.
        /// </summary>
        private List<ApuPanel.BudgetRowVm> SelectedBudgetRows() =>
            TableGrid.SelectedItems.OfType<BudgetNTablePreviewRow>().Select(row => row.BudgetRow).OfType<ApuPanel.BudgetRowVm>().ToList();

        private void RunBudgetAction(Action? action)
        {
            // The refresh runs even when the action is null.
            action?.Invoke();
            RefreshBudgetRows();
        }

        private void OnAddRowClick(object sender, RoutedEventArgs e) => RunBudgetAction(_addRow);

        private void OnDeleteRowsClick(object sender, RoutedEventArgs e)
        {
            // The selection is read before RunBudgetAction, because the refresh replaces
            // ItemsSource and that resets the grid's selection.
            var selected = SelectedBudgetRows();
            if (selected.Count == 0)
            {
                StatusTextBlock.Text = "Selecciona las filas a eliminar.";
                return;
            }

            RunBudgetAction(() => _deleteRows?.Invoke(selected));
        }

        private void OnClearRowsClick(object sender, RoutedEventArgs e) => RunBudgetAction(_clearRows);

        private void OnSyncRowsClick(object sender, RoutedEventArgs e) => RunBudgetAction(_syncRows);

        private void OnGroupRowsClick(object sender, RoutedEventArgs e)
        {
            var selected = SelectedBudgetRows();
            // Unlike delete, the list goes to the callback even when nothing is selected.
            RunBudgetAction(() => _groupRows?.Invoke(selected));
        }

        private void OnUngroupRowsClick(object sender, RoutedEventArgs e)
        {
            var selected = SelectedBudgetRows();
            RunBudgetAction(() => _ungroupRows?.Invoke(selected));
        }

        private void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern check skips a null or non-mode SelectedItem, so clearing the combo box
            // triggers no refresh.
            if (ModeComboBox.SelectedItem is ApuPanel.BudgetTableViewMode mode)
                RunBudgetAction(() => _modeChanged?.Invoke(mode));
        }

        private void RebuildColumns()
        {
            // Columns are cleared and re-added in a fixed order, and unchecked ones are just
            // skipped. For example, with only Pieza and Total checked, the grid gets two columns
            // 260 and 110 wide, in that order.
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

            // The binding path is a property name on BudgetNTablePreviewRow, resolved when each
            // row is shown.
            TableGrid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Width = width,
                Binding = new System.Windows.Data.Binding(binding)
            });
        }

        private void OnColumnOptionChanged(object sender, RoutedEventArgs e)
        {
            // The guard returns when TableGrid is still null, so a notification that arrives
            // before the grid exists does nothing.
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
            // On a window opened with ShowDialog, setting DialogResult ends the dialog and returns
            // false to the caller.
            DialogResult = false;
            Close();
        }

        private void ApplyRhinoTheme()
        {
            // The theme is picked from the brightness of the panel background. For example, a
            // background of (30,30,30) has a brightness of about 0.12, so it counts as dark and
            // gets fixed grays 224 and 170. A light background instead reuses Rhino's enabled and
            // disabled text colors with alpha forced to 255.
            var background = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.PanelBackground);
            var panelBackground = System.Windows.Media.Color.FromArgb(background.A, background.R, background.G, background.B);
            var isDark = background.GetBrightness() < 0.5f;
            var foreground = isDark
                ? System.Windows.Media.Color.FromRgb(224, 224, 224)
                : System.Windows.Media.Color.FromArgb(255, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).R, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).G, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextEnabled).B);
            var mutedForeground = isDark
                ? System.Windows.Media.Color.FromRgb(170, 170, 170)
                : System.Windows.Media.Color.FromArgb(255, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).R, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).G, Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(Rhino.ApplicationSettings.PaintColor.TextDisabled).B);
            // The brushes go into this window's own resource dictionary, so the theme applies only
            // to this window.
            Resources["PanelBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(panelBackground);
            Resources["PanelForegroundBrush"] = new System.Windows.Media.SolidColorBrush(foreground);
            Resources["PanelMutedForegroundBrush"] = new System.Windows.Media.SolidColorBrush(mutedForeground);
        }
    }
}
