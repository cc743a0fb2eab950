/*
 * A WPF panel that shows costing rows in a grid, collects budget form data, asks an AI service for
 * a narrative text and exports all of it to a PDF. SetData must run first: it fills the rows, the
 * preview grid, the default form values and the default narration, and until then both generation
 * and export stop at their empty-row checks. A successful generation stores the text in the
 * narration box and keeps the model name, and a later export reads both. One cancellation source
 * is shared: each generation replaces it, which cancels the previous token, and unloading the
 * panel cancels and disposes it. The grid can also be copied to the clipboard as tab-separated
 * text, either the selected cells or every row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using Microsoft.Win32;
using WpfBrush = System.Windows.Media.Brush;
using WpfMessageBox = System.Windows.MessageBox;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfColors = System.Windows.Media.Colors;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace NorviLin.UI.Panels
{
    public partial class CosteoAiPanel : UserControl
    {
        /// <summary>
        /// Formats non-string cell values when copying, so numbers use Chilean Spanish conventions,
        /// e.g. a double 12.5 is copied as "12,5".
        /// </summary>
        private static readonly CultureInfo GridCopyCulture = new("es-CL");
        /// <summary>
        /// Null when no source exists yet or after disposal; each generation creates a new one.
        /// </summary>
        private CancellationTokenSource? _cts;
        private string _projectName = "Proyecto";
        /// <summary>
        /// Rows sent to the AI request and the PDF export; while empty, both actions exit early
        /// with a status message.
        /// </summary>
        private IReadOnlyList<CosteoNarrationRow> _rows = System.Array.Empty<CosteoNarrationRow>();
        /// <summary>
        /// Bound to the grid; clipboard copies read the grid's view of this table, not _rows.
        /// </summary>
        private DataTable _previewTable = new DataTable();
        private bool _isBudgetFormExpanded;
        /// <summary>
        /// Model that produced the last generated text; empty means export falls back to the
        /// configured model. SetData does not clear it, so it carries over when data is reloaded.
        /// </summary>
        private string _lastModelName = string.Empty;

        public CosteoAiPanel()
        {
            InitializeComponent();
            Unloaded += OnPanelUnloaded;
        }

        /// <summary>
        /// Resets the form to defaults and overwrites the narration box with the default text, so
        /// calling it again discards any user edits. A blank project name falls back to "Proyecto".
        /// </summary>
        public void SetData(string projectName, IReadOnlyList<CosteoNarrationRow> rows, DataTable previewTable)
        {
            _projectName = string.IsNullOrWhiteSpace(projectName) ? "Proyecto" : projectName.Trim();
            _rows = rows;
            _previewTable = previewTable;
            HeaderTextBlock.Text = $"{_projectName} | {_rows.Count} fila(s) para redactar";
            RowsGrid.ItemsSource = _previewTable.DefaultView;

            var form = CosteoBudgetFormData.CreateDefault(_projectName);
            LoadForm(form);
            NarrationTextBox.Text = BuildDefaultNarration();
            // Export needs rows; the narration box is never empty at this point because the
            // default text was just written.
            ExportPdfButton.IsEnabled = _rows.Count > 0;
            StatusTextBlock.Text = _rows.Count > 0 ? "Listo." : "No hay filas para Costeo IA.";
        }

        /// <summary>
        /// Copies each form field into its text box; the instruction prompt is not part of the form
        /// data, so it is reset to a fixed prompt on every load.
        /// </summary>
        private void LoadForm(CosteoBudgetFormData data)
        {
            CompanyNameTextBox.Text = data.CompanyName;
            CompanyRutTextBox.Text = data.CompanyRut;
            CompanyAddressTextBox.Text = data.CompanyAddress;
            CompanyContactTextBox.Text = data.CompanyContact;
            CompanyWebsiteTextBox.Text = data.CompanyWebsite;
            QuoteTitleTextBox.Text = data.QuoteTitle;
            QuoteNumberTextBox.Text = data.QuoteNumber;
            EmissionDateTextBox.Text = data.EmissionDate;
            ExecutiveNameTextBox.Text = data.ExecutiveName;
            ExecutiveEmailTextBox.Text = data.ExecutiveEmail;
            ExecutivePhoneTextBox.Text = data.ExecutivePhone;
            CustomerCompanyTextBox.Text = data.CustomerCompany;
            CustomerRutTextBox.Text = data.CustomerRut;
            CustomerBusinessTextBox.Text = data.CustomerBusiness;
            CustomerContactTextBox.Text = data.CustomerContact;
            CustomerAddressTextBox.Text = data.CustomerAddress;
            CustomerEmailTextBox.Text = data.CustomerEmail;
            CustomerPhoneTextBox.Text = data.CustomerPhone;
            UfValueTextBox.Text = data.UfValueText;
            SubtotalTextBox.Text = data.SubtotalText;
            IvaTextBox.Text = data.IvaText;
            TotalTextBox.Text = data.TotalText;
            DeliveriesTextBox.Text = data.DeliveriesText;
            AdditionalNotesTextBox.Text = data.AdditionalNotesText;
            PaymentTermsTextBox.Text = data.PaymentTermsText;
            ValidityTextBox.Text = data.ValidityText;
            InstructionsTextBox.Text = "Redacta un texto tecnico breve, claro y profesional para informe de costeo. " +
                "Describe cantidades, repeticiones, dimensiones relevantes y volumen total sin inventar precios.";
        }

        /// <summary>
        /// Reverse of LoadForm: reads each box, trims it and turns a null Text into an empty
        /// string. The instruction text is left out; it is only used by the generation request.
        /// </summary>
        private CosteoBudgetFormData BuildFormData()
        {
            return new CosteoBudgetFormData
            {
                CompanyName = CompanyNameTextBox.Text?.Trim() ?? string.Empty,
                CompanyRut = CompanyRutTextBox.Text?.Trim() ?? string.Empty,
                CompanyAddress = CompanyAddressTextBox.Text?.Trim() ?? string.Empty,
                CompanyContact = CompanyContactTextBox.Text?.Trim() ?? string.Empty,
                CompanyWebsite = CompanyWebsiteTextBox.Text?.Trim() ?? string.Empty,
                QuoteTitle = QuoteTitleTextBox.Text?.Trim() ?? string.Empty,
                QuoteNumber = QuoteNumberTextBox.Text?.Trim() ?? string.Empty,
                EmissionDate = EmissionDateTextBox.Text?.Trim() ?? string.Empty,
                ExecutiveName = ExecutiveNameTextBox.Text?.Trim() ?? string.Empty,
                ExecutiveEmail = ExecutiveEmailTextBox.Text?.Trim() ?? string.Empty,
                ExecutivePhone = ExecutivePhoneTextBox.Text?.Trim() ?? string.Empty,
                CustomerCompany = CustomerCompanyTextBox.Text?.Trim() ?? string.Empty,
                CustomerRut = CustomerRutTextBox.Text?.Trim() ?? string.Empty,
                CustomerBusiness = CustomerBusinessTextBox.Text?.Trim() ?? string.Empty,
                CustomerContact = CustomerContactTextBox.Text?.Trim() ?? string.Empty,
                CustomerAddress = CustomerAddressTextBox.Text?.Trim() ?? string.Empty,
                CustomerEmail = CustomerEmailTextBox.Text?.Trim() ?? string.Empty,
                CustomerPhone = CustomerPhoneTextBox.Text?.Trim() ?? string.Empty,
                UfValueText = UfValueTextBox.Text?.Trim() ?? string.Empty,
                SubtotalText = SubtotalTextBox.Text?.Trim() ?? string.Empty,
                IvaText = IvaTextBox.Text?.Trim() ?? string.Empty,
                TotalText = TotalTextBox.Text?.Trim() ?? string.Empty,
                DeliveriesText = DeliveriesTextBox.Text?.Trim() ?? string.Empty,
                AdditionalNotesText = AdditionalNotesTextBox.Text?.Trim() ?? string.Empty,
                PaymentTermsText = PaymentTermsTextBox.Text?.Trim() ?? string.Empty,
                ValidityText = ValidityTextBox.Text?.Trim() ?? string.Empty
            };
        }

        /// <summary>
        /// An async void event handler, so every exception is caught here; nothing may escape to
        /// the dispatcher.
        /// </summary>
        private async void OnGenerateClick(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
            {
                StatusTextBlock.Text = "No hay filas para redactar.";
                return;
            }

            try
            {
                // Replacing the source cancels the token of any earlier request still pending.
                ReplaceCancellationTokenSource();
                GenerateButton.IsEnabled = false;
                ExportPdfButton.IsEnabled = false;
                StatusTextBlock.Text = "Generando redaccion con IA...";

                var request = new CosteoNarrationRequest(_projectName, _rows, InstructionsTextBox.Text ?? string.Empty);
                // Guard only: ReplaceCancellationTokenSource set _cts just above.
                var cancellation = _cts ?? throw new InvalidOperationException("No se pudo inicializar la cancelacion de la solicitud.");
                var result = await CosteoAiNarrationService.GenerateNarrationAsync(request, cancellation.Token);
                // Kept so the exported PDF names the model that actually wrote the text.
                _lastModelName = result.Model;
                NarrationTextBox.Text = result.Text;
                ExportPdfButton.IsEnabled = !string.IsNullOrWhiteSpace(result.Text);
                StatusTextBlock.Text = $"Texto generado con {result.Model}.";
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled, either by a newer generation or by
                // unloading the panel.
                StatusTextBlock.Text = "Generacion cancelada.";
            }
            catch (Exception ex)
            {
                // Any other failure shows only its message; the narration box keeps its previous
                // text.
                StatusTextBlock.Text = ex.Message;
            }
            finally
            {
                GenerateButton.IsEnabled = true;
                // Overrides the earlier setting: export depends on what the box holds now, so
                // after a failure or cancellation the previous narration can still be exported.
                ExportPdfButton.IsEnabled = !string.IsNullOrWhiteSpace(NarrationTextBox.Text);
            }
        }

        private void OnPanelUnloaded(object sender, RoutedEventArgs e)
        {
            // Cancels any pending generation when the panel leaves the visual tree.
            DisposeCancellationTokenSource();
        }

        private void ReplaceCancellationTokenSource()
        {
            DisposeCancellationTokenSource();
            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Safe to call repeatedly: after the first call _cts is null and later calls return at
        /// once.
        /// </summary>
        private void DisposeCancellationTokenSource()
        {
            if (_cts is null)
                return;

            try
            {
                // Cancel can throw if a registered callback throws; the empty catch makes sure
                // disposal in the finally block still runs.
                _cts.Cancel();
            }
            catch
            {
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Export does not need a generated text: an empty box is filled with the default narration
        /// first.
        /// </summary>
        private void OnExportPdfClick(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
            {
                StatusTextBlock.Text = "No hay filas para exportar.";
                return;
            }

            var narrationText = (NarrationTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(narrationText))
            {
                narrationText = BuildDefaultNarration();
                // Written back so the user sees the text that went into the PDF.
                NarrationTextBox.Text = narrationText;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Exportar PDF Costeo IA",
                Filter = "PDF (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                FileName = BuildDefaultPdfName(),
                OverwritePrompt = true
            };

            // Closing the dialog without a file ends the export with the status left unchanged.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // Falls back to the configured model when no generation has succeeded in this
                // panel.
                var modelToWrite = string.IsNullOrWhiteSpace(_lastModelName)
                    ? OpenAiSettingsService.GetModel()
                    : _lastModelName;

                // Form values are read at click time, so edits made after generation are included.
                CosteoPdfExportService.Export(
                    dialog.FileName,
                    BuildFormData(),
                    _rows,
                    narrationText,
                    modelToWrite);

                StatusTextBlock.Text = $"PDF exportado: {dialog.FileName}";
            }
            catch (Exception ex)
            {
                // Export failures are reported in the status line and are not rethrown.
                StatusTextBlock.Text = $"Error al exportar PDF: {ex.Message}";
            }
        }

        private static string BuildDefaultNarration()
        {
            return "Presupuesto referencial generado desde la tabla de Costeo del modelo Rhino. " +
                   "El documento resume los elementos actualmente listados, sus dimensiones principales, " +
                   "cantidades y volumenes asociados. Este texto base puede reemplazarse o complementarse " +
                   "manualmente, o bien regenerarse con IA cuando se requiera una redaccion mas desarrollada.";
        }

        /// <summary>
        /// Uses the quote number if given, otherwise the project name, otherwise "CosteoIA".
        /// Invalid file-name characters are removed by splitting on them and joining the pieces,
        /// e.g. "COT/12:3" becomes "COT123.pdf"; if nothing remains, "CosteoIA.pdf" is used.
        /// </summary>
        private string BuildDefaultPdfName()
        {
            var quote = QuoteNumberTextBox.Text?.Trim();
            var baseName = string.Concat((string.IsNullOrWhiteSpace(quote) ? (string.IsNullOrWhiteSpace(_projectName) ? "CosteoIA" : _projectName) : quote)
                .Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
            return string.IsNullOrWhiteSpace(baseName) ? "CosteoIA.pdf" : baseName + ".pdf";
        }

        private void OnToggleBudgetFormLightboxClick(object sender, RoutedEventArgs e)
        {
            SetBudgetFormExpanded(!_isBudgetFormExpanded);
        }

        /// <summary>
        /// Clicking the backdrop only collapses an expanded form; marking the event handled stops
        /// the click from routing further.
        /// </summary>
        private void OnBudgetFormLightboxBackdropMouseDown(object sender, WpfMouseButtonEventArgs e)
        {
            if (!_isBudgetFormExpanded)
                return;

            SetBudgetFormExpanded(false);
            e.Handled = true;
        }

        /// <summary>
        /// The flag is updated before the null check, so a call made before the named elements
        /// exist still records the requested state.
        /// </summary>
        private void SetBudgetFormExpanded(bool expanded)
        {
            _isBudgetFormExpanded = expanded;

            if (BudgetFormBorder is null || BudgetFormLightboxBackdrop is null || ToggleBudgetFormLightboxButton is null)
                return;

            // Expanded: the border spans rows 0 through 8 with a margin and blue outline, and
            // z-index 50 draws it above the rest of the panel and the visible backdrop.
            if (expanded)
            {
                BudgetFormLightboxBackdrop.Visibility = Visibility.Visible;
                Grid.SetRow(BudgetFormBorder, 0);
                Grid.SetRowSpan(BudgetFormBorder, 9);
                BudgetFormBorder.Margin = new Thickness(20);
                BudgetFormBorder.VerticalAlignment = VerticalAlignment.Stretch;
                BudgetFormBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
                BudgetFormBorder.BorderBrush = new WpfSolidColorBrush(WpfColor.FromRgb(0x00, 0x78, 0xD7));
                BudgetFormBorder.BorderThickness = new Thickness(2);
                Panel.SetZIndex(BudgetFormBorder, 50);
                ToggleBudgetFormLightboxButton.Content = "⮽";
                ToggleBudgetFormLightboxButton.ToolTip = "Reducir formulario";
            }
            else
            {
                // Collapsed: restores the inline position in row 2 with no outline and z-index 0,
                // and hides the backdrop.
                BudgetFormLightboxBackdrop.Visibility = Visibility.Collapsed;
                Grid.SetRow(BudgetFormBorder, 2);
                Grid.SetRowSpan(BudgetFormBorder, 1);
                BudgetFormBorder.Margin = new Thickness(0, 0, 0, 10);
                BudgetFormBorder.VerticalAlignment = VerticalAlignment.Stretch;
                BudgetFormBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
                BudgetFormBorder.BorderBrush = null;
                BudgetFormBorder.BorderThickness = new Thickness(0);
                Panel.SetZIndex(BudgetFormBorder, 0);
                ToggleBudgetFormLightboxButton.Content = "⛶";
                ToggleBudgetFormLightboxButton.ToolTip = "Agrandar formulario";
            }
        }

        private void OnCopyTableClick(object sender, RoutedEventArgs e)
        {
            CopyRowsGridSelectionOrAll();
        }

        /// <summary>
        /// Only Ctrl+C is intercepted; marking it handled stops further routing of the key, so only
        /// this copy runs.
        /// </summary>
        private void OnRowsGridKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                CopyRowsGridSelectionOrAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Without a selection, copies a header line plus every row across all visible columns in
        /// display order. With a selection, copies only the rows and columns that hold a selected
        /// cell and leaves unselected cells in that block blank. Example: selecting (row 0, column
        /// 1) and (row 2, column 3) gives a header with columns 1 and 3, then "value&lt;TAB&gt;"
        /// for row 0 and "&lt;TAB&gt;value" for row 2; row 1 is skipped.
        /// </summary>
        private void CopyRowsGridSelectionOrAll()
        {
            // Commits a pending cell edit and then its row, so the copy includes values still
            // being edited.
            RowsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            RowsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            var columns = RowsGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();

            // With no visible columns there is nothing to copy, not even a header.
            if (columns.Count == 0)
            {
                StatusTextBlock.Text = "Sin datos para copiar.";
                return;
            }

            var lines = new List<string>();
            lines.Add(string.Join("\t", columns.Select(c => EscapeForClipboard(c.Header?.ToString() ?? string.Empty))));

            var selectedCells = RowsGrid.SelectedCells?.ToList() ?? new List<DataGridCellInfo>();
            // Prefers the bound source over Items; the placeholder for adding a new row is not
            // data and is dropped.
            var items = (RowsGrid.ItemsSource ?? RowsGrid.Items)
                .Cast<object>()
                .Where(i => i != CollectionView.NewItemPlaceholder)
                .ToList();

            if (selectedCells.Count == 0)
            {
                foreach (var item in items)
                {
                    lines.Add(string.Join("\t", columns.Select(c => EscapeForClipboard(GetDisplayValue(item, c)))));
                }
            }
            else
            {
                // Maps each item to its position; TryAdd keeps the first index if an item appears
                // twice.
                var rowIndexByItem = new Dictionary<object, int>();
                for (var i = 0; i < items.Count; i++)
                    rowIndexByItem.TryAdd(items[i], i);

                var rowIndexes = selectedCells
                    .Where(c => c.Item is not null && rowIndexByItem.ContainsKey(c.Item))
                    .Select(c => rowIndexByItem[c.Item!])
                    .Distinct()
                    .OrderBy(i => i)
                    .ToList();

                var colIndexes = selectedCells
                    .Where(c => c.Column is not null)
                    .Select(c => c.Column!.DisplayIndex)
                    .Distinct()
                    .OrderBy(i => i)
                    .ToList();

                var colByDisplayIndex = columns.ToDictionary(c => c.DisplayIndex, c => c);
                // With a selection, the full header line is replaced by headers for the selected
                // columns only.
                lines[0] = string.Join("\t",
                    colIndexes
                        .Where(colByDisplayIndex.ContainsKey)
                        .Select(i => EscapeForClipboard(colByDisplayIndex[i].Header?.ToString() ?? string.Empty)));

                // Row and column pairs that are actually selected; other cells in the block are
                // written as empty strings.
                var selectedLookup = new HashSet<(int Row, int Col)>(
                    selectedCells
                        .Where(c => c.Item is not null && c.Column is not null && rowIndexByItem.ContainsKey(c.Item))
                        .Select(c => (Row: rowIndexByItem[c.Item!], Col: c.Column!.DisplayIndex)));

                foreach (var rowIndex in rowIndexes)
                {
                    var item = items[rowIndex];
                    var cells = new List<string>();

                    foreach (var colIndex in colIndexes)
                    {
                        if (!colByDisplayIndex.TryGetValue(colIndex, out var column))
                        {
                            cells.Add(string.Empty);
                            continue;
                        }

                        var isSelected = selectedLookup.Contains((rowIndex, colIndex));
                        var value = isSelected ? GetDisplayValue(item, column) : string.Empty;
                        cells.Add(EscapeForClipboard(value));
                    }

                    lines.Add(string.Join("\t", cells));
                }
            }

            // The status count leaves out the header line; lines always holds the header, so the
            // count is never negative.
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            StatusTextBlock.Text = $"Copiado: tabla Costeo IA ({Math.Max(0, lines.Count - 1)} fila(s)).";
        }

        /// <summary>
        /// Only cells of a DataRowView under a bound column with a Binding yield a value; template
        /// columns, other item types or unknown column names give an empty string.
        /// </summary>
        private static string GetDisplayValue(object item, DataGridColumn column)
        {
            if (item is DataRowView rowView && column is DataGridBoundColumn boundColumn && boundColumn.Binding is Binding binding)
            {
                var path = binding.Path?.Path;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // An indexer path such as "[X]" becomes the column name "X"; a plain path is
                    // used as it is.
                    var propertyName = path.StartsWith("[") && path.EndsWith("]")
                        ? path[1..^1]
                        : path;

                    if (rowView.Row.Table.Columns.Contains(propertyName))
                        return FormatValue(rowView.Row[propertyName]);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// DBNull and null become empty strings; strings are returned unchanged; other values use
        /// their general format in the es-CL culture.
        /// </summary>
        private static string FormatValue(object? value)
        {
            if (value is null || value == DBNull.Value)
                return string.Empty;

            if (value is string s)
                return s;

            if (value is IFormattable formattable)
                return formattable.ToString(null, GridCopyCulture) ?? string.Empty;

            return Convert.ToString(value, GridCopyCulture) ?? string.Empty;
        }

        /// <summary>
        /// Quotes a value that contains a tab, line break or quote and doubles the inner quotes, so
        /// a pasted cell stays whole: a"b becomes "a""b".
        /// </summary>
        private static string EscapeForClipboard(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var needsQuotes = value.Contains('\t') || value.Contains('\n') || value.Contains('\r') || value.Contains('"');
            if (!needsQuotes)
                return value;

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
