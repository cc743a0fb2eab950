/*
 * Shows an editable working copy of an item's advance history in a dialog themed from the host
 * application's panel colors. The constructor copies each entry's status, date and notes into an
 * observable collection bound to the grid, so edits and removals land only in that copy. Save or
 * Cancel sets DialogResult, and HistoryItems hands out the edited copy. Entries flagged as app
 * requests cannot be edited or removed and open a read-only detail window instead. The current
 * list can be exported as a single-sheet xlsx file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorviLin.Core.Services;
using NorviLin.UI.Models;
using Microsoft.Win32;
using Rhino.ApplicationSettings;

namespace NorviLin.UI.Windows
{
    public sealed partial class AdvanceHistoryWindow : Window
    {
        /// <summary>
        /// Working copy bound straight to the grid as its ItemsSource, so grid edits and removals
        /// change this collection and nothing the constructor received.
        /// </summary>
        private readonly ObservableCollection<AdvanceHistoryEntry> _history;
        private readonly string _itemName;
        /// <summary>
        /// Label and status pairs, in the order listed in the constructor, exposed for binding
        /// through DataContext = this.
        /// </summary>
        public IReadOnlyList<StatusOption> StatusOptions { get; }
        /// <summary>
        /// Builds a new list snapshot on each read, so later changes to the collection do not show
        /// up in a list already returned.
        /// </summary>
        public IReadOnlyList<AdvanceHistoryEntry> HistoryItems => _history.ToList();

        public AdvanceHistoryWindow(IEnumerable<AdvanceHistoryEntry> history, string itemName)
        {
            InitializeComponent();
            // Runs after InitializeComponent so the Resources dictionary loaded from XAML already
            // exists, and the brushes written here replace any entries with the same keys.
            ApplyRhinoTheme();
            DataContext = this;
            // Blank or null names fall back to "Historial". The trimmed name is reused for the
            // title, the suggested file name and the export sheet name.
            _itemName = string.IsNullOrWhiteSpace(itemName) ? "Historial" : itemName.Trim();
            Title = $"Historial de avance - {_itemName}";

            StatusOptions = new[]
            {
                new StatusOption("Vacio", AdvanceStatus.None),
                new StatusOption("Solicitado", AdvanceStatus.Atrasado),
                new StatusOption("Plano de fabricación", AdvanceStatus.EnEjecucion),
                new StatusOption("Modificar", AdvanceStatus.Modificar),
                new StatusOption("Terminado", AdvanceStatus.Terminado)
            };

            // Copies only Status, Date and Notes into new entries, with null notes turned into
            // empty strings.
            _history = new ObservableCollection<AdvanceHistoryEntry>(history.Select(item => new AdvanceHistoryEntry
            {
                Status = item.Status,
                Date = item.Date,
                Notes = item.Notes ?? string.Empty
            }));
            HistoryGrid.ItemsSource = _history;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog also ends the dialog, and
            // true tells the opener to keep the edited list.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so the state is checked before
            // calling it.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnHistoryWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // This is a tunnelling (preview) handler, so it sees the click before any child
            // control does. A click on a cell or row keeps the selection, and a click anywhere
            // else in the window clears it.
            if (IsClickOnHistoryGrid(e.OriginalSource))
                return;

            HistoryGrid.SelectedItems.Clear();
            HistoryGrid.SelectedItem = null;
        }

        private void OnHistoryWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            HistoryGrid.SelectedItems.Clear();
            HistoryGrid.SelectedItem = null;
            // Marking the key handled stops Escape from reaching other handlers after the
            // selection is cleared.
            e.Handled = true;
        }

        private void OnHistoryGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its row, so a right-click first selects that
            // row and selection-based commands then act on it. A right-click on a header or empty
            // area finds no row and changes nothing.
            var row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null)
                return;

            HistoryGrid.SelectedItem = row.Item;
        }

        private void OnHistoryGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // App-request rows are read-only. Every other entry goes through the grid's normal
            // editing.
            if (e.Row.Item is not AdvanceHistoryEntry entry || !entry.IsAppRequest)
                return;

            e.Cancel = true;
            MessageBox.Show(
                "Las solicitudes hechas desde celular quedan persistidas como registro de app y no se editan desde este historial.",
                "Registro persistente",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void OnHistoryRemoveClick(object sender, RoutedEventArgs e)
        {
            // Copied to a list first because removing items from _history changes the grid's
            // SelectedItems while it is being read. SelectedItem is the fallback when the
            // multi-selection is empty.
            var selected = HistoryGrid.SelectedItems.Cast<AdvanceHistoryEntry>().ToList();
            if (selected.Count == 0 && HistoryGrid.SelectedItem is AdvanceHistoryEntry singleSelected)
                selected.Add(singleSelected);
            if (selected.Count == 0)
                return;

            // In a mixed selection, app requests are quietly kept and the rest are removed. The
            // message appears only when every selected entry is an app request.
            var removable = selected.Where(item => !item.IsAppRequest).ToList();
            if (removable.Count == 0)
            {
                MessageBox.Show(
                    "Las solicitudes hechas desde celular quedan persistidas como registro de app y no se eliminan desde este historial.",
                    "Registro persistente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            foreach (var entry in removable)
                _history.Remove(entry);
        }

        private void OnViewRequestClick(object sender, RoutedEventArgs e)
        {
            // The sender is a control inside a row, so its DataContext is that row's entry. Clicks
            // on entries that are not app requests are ignored.
            if (sender is not FrameworkElement { DataContext: AdvanceHistoryEntry entry } ||
                !entry.IsAppRequest)
                return;

            // Opened as a modal child with this window as owner, so it stays on top and blocks
            // this dialog until it is closed.
            var detail = new AdvanceRequestDetailWindow(entry.RequestId, entry.RequestUser, entry.RequestComment)
            {
                Owner = this
            };
            detail.ShowDialog();
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                Title = "Exportar historial",
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"{SanitizeFileName(_itemName)}_historial.xlsx"
            };

            // Nothing is built or written if the user cancels the save dialog.
            if (saveDialog.ShowDialog() != true)
                return;

            var table = BuildHistoryTable();
            // One sheet, named after the item and holding the current working copy, including
            // unsaved edits.
            var sheets = new Dictionary<string, DataTable> { [_itemName] = table };
            ExportService.WriteXlsxSheets(sheets, saveDialog.FileName);
        }

        private DataTable BuildHistoryTable()
        {
            // Every column holds text, so the export shows the status label and a preformatted
            // date and not the raw values.
            var table = new DataTable();
            table.Columns.Add("Estado");
            table.Columns.Add("Fecha");
            table.Columns.Add("Observaciones");

            foreach (var entry in _history)
            {
                var row = table.NewRow();
                row["Estado"] = entry.StatusLabel;
                // Day, month, two-digit year and 24-hour time. The "/" in a custom .NET format is
                // swapped for the current culture's date separator.
                row["Fecha"] = entry.Date.ToString("dd/MM/yy HH:mm");
                row["Observaciones"] = entry.Notes ?? string.Empty;
                table.Rows.Add(row);
            }

            return table;
        }

        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each character that Path.GetInvalidFileNameChars reports is replaced with '_', so
            // "A/B" becomes "A_B". If the result is blank, the name falls back to "historial".
            var safe = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
            return string.IsNullOrWhiteSpace(safe) ? "historial" : safe;
        }

        private void ApplyRhinoTheme()
        {
            // The panel background decides between the two branches, and it is used as the window
            // background in both.
            var panelBackground = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            if (IsDarkColor(panelBackground))
            {
                // The dark branch uses fixed greys with a blue accent and returns early, so
                // nothing from the light branch is applied.
                var panelForeground = System.Drawing.Color.FromArgb(255, 224, 224, 224);
                var controlBackground = System.Drawing.Color.FromArgb(255, 58, 58, 58);
                var rowForeground = System.Drawing.Color.FromArgb(255, 232, 232, 232);
                var rowBorder = System.Drawing.Color.FromArgb(255, 58, 58, 58);
                var gridLine = System.Drawing.Color.FromArgb(255, 43, 43, 43);
                var headerBackground = System.Drawing.Color.FromArgb(255, 51, 51, 51);
                var headerForeground = panelForeground;
                var selectionBackground = System.Drawing.Color.FromArgb(255, 74, 106, 138);
                var selectionForeground = System.Drawing.Color.FromArgb(255, 255, 255, 255);
                var buttonBackground = System.Drawing.Color.FromArgb(255, 58, 58, 58);
                var buttonForeground = panelForeground;
                var buttonBorder = rowBorder;
                var accentBackground = System.Drawing.Color.FromArgb(255, 0x00, 0x78, 0xD7);
                var accentText = System.Drawing.Color.FromArgb(255, 255, 255, 255);

                SetBrushResource("PanelBackgroundBrush", panelBackground);
                SetBrushResource("PanelForegroundBrush", panelForeground);
                SetBrushResource("ControlBackgroundBrush", controlBackground);
                SetBrushResource("ControlForegroundBrush", rowForeground);
                SetBrushResource("ControlBorderBrush", rowBorder);
                SetBrushResource("GridLineBrush", gridLine);
                SetBrushResource("HeaderBackgroundBrush", headerBackground);
                SetBrushResource("HeaderForegroundBrush", headerForeground);
                SetBrushResource("SelectionBrush", selectionBackground);
                SetBrushResource("SelectionTextBrush", selectionForeground);
                SetBrushResource("ButtonBackgroundBrush", buttonBackground);
                SetBrushResource("ButtonForegroundBrush", buttonForeground);
                SetBrushResource("ButtonBorderBrush", buttonBorder);
                SetBrushResource("ButtonActiveBackgroundBrush", accentBackground);
                SetBrushResource("ButtonActiveForegroundBrush", accentText);
                SetBrushResource("ComboBoxItemForegroundBrush", panelForeground);
                return;
            }

            // The light branch reads most of its colors from the application's paint settings, and
            // computes the rest from them.
            var panelForegroundLight = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
            var controlBackgroundLight = AppearanceSettings.GetPaintColor((PaintColor)20);

            SetBrushResource("PanelBackgroundBrush", panelBackground);
            SetBrushResource("PanelForegroundBrush", panelForegroundLight);
            SetBrushResource("ControlBackgroundBrush", controlBackgroundLight);
            // Combo box item text is the panel text scaled down to 20% of each channel.
            SetBrushResource("ComboBoxItemForegroundBrush", DarkenColor(panelForegroundLight, 0.2));
            SetBrushResource("ControlForegroundBrush", panelForegroundLight);
            SetBrushResource("ControlBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
            SetBrushResource("GridLineBrush", AppearanceSettings.GetPaintColor((PaintColor)21));
            SetBrushResource("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor((PaintColor)23));
            SetBrushResource("HeaderForegroundBrush", panelForegroundLight);
            var selectionBackgroundLight = AppearanceSettings.GetPaintColor(PaintColor.ActiveCaption);
            SetBrushResource("SelectionBrush", selectionBackgroundLight);
            // Selection text is black or white, whichever contrasts with the selection background.
            SetBrushResource("SelectionTextBrush", GetContrastingColor(selectionBackgroundLight));
            var buttonBackgroundLight = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
            SetBrushResource("ButtonBackgroundBrush", buttonBackgroundLight);
            SetBrushResource("ButtonForegroundBrush", System.Drawing.Color.Black);
            SetBrushResource("ButtonBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
            SetBrushResource("ButtonActiveBackgroundBrush", System.Drawing.Color.FromArgb(255, 0, 120, 215));
            SetBrushResource("ButtonActiveForegroundBrush", System.Drawing.Color.FromArgb(255, 255, 255, 255));
        }

        private static System.Drawing.Color DarkenColor(System.Drawing.Color color, double factor)
        {
            // Each RGB channel is multiplied by a factor clamped to 0..1, and alpha is kept. For
            // example, (200,100,50) with 0.2 gives (40,20,10).
            factor = Math.Clamp(factor, 0.0, 1.0);
            var r = (int)Math.Round(color.R * factor);
            var g = (int)Math.Round(color.G * factor);
            var b = (int)Math.Round(color.B * factor);
            return System.Drawing.Color.FromArgb(color.A, r, g, b);
        }

        private static System.Drawing.Color GetContrastingColor(System.Drawing.Color background)
        {
            // The weights add up to 1, so a grey of value v gives v/255. (74,106,138) gives about
            // 0.40, which is below 0.6, so the result is white.
            var luminance = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255.0;
            return luminance > 0.6 ? System.Drawing.Color.Black : System.Drawing.Color.White;
        }

        private static bool IsDarkColor(System.Drawing.Color color)
        {
            var luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
            // A grey of 100 gives about 0.39 and counts as dark. A grey of 128 gives about 0.50
            // and counts as light.
            return luminance < 0.45;
        }

        /// <summary>
        /// The check includes the starting element itself, then moves up through visual parents. It
        /// returns null when the source is null or no ancestor has the type.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? source) where T : DependencyObject
        {
            var current = source;
            while (current != null)
            {
                if (current is T typed)
                    return typed;
                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        private static bool IsClickOnHistoryGrid(object originalSource)
        {
            var current = originalSource as DependencyObject;
            while (current != null)
            {
                // Both a cell and a row count, so clicks on padding inside a row still count as
                // grid clicks, while headers and empty grid space do not.
                if (current is DataGridCell || current is DataGridRow)
                    return true;
                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        private void SetBrushResource(string key, System.Drawing.Color color)
        {
            // Converts the System.Drawing color into a WPF color, keeping alpha. The brush is
            // frozen, which makes it unmodifiable and lets WPF skip tracking changes to it.
            var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            Resources[key] = brush;
        }

        /// <summary>
        /// Nested record pairing a display label with its status for the status picker.
        /// </summary>
        public sealed record StatusOption(string Label, AdvanceStatus Status);
    }
}
