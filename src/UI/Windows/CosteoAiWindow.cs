/*
 * Shows a cost-estimate quote window inside Rhino where the user edits quote and customer fields,
 * asks an AI narration service for a descriptive text about the given rows, and exports a PDF. The
 * constructor themes and localizes the window, then fills the form with defaults and a fixed
 * starting narration, so export works before any generation. Generate and export share two pieces
 * of state: the cancellation source of the current request and the model name reported by the last
 * successful generation. Export reads the form, the narration box and that model name at click
 * time, so any edits made after generating are included.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Ui;
using Rhino;
using Rhino.ApplicationSettings;
using WpfBrush = System.Windows.Media.SolidColorBrush;
using WpfColor = System.Windows.Media.Color;

namespace NorviLin.UI.Windows
{
    public partial class CosteoAiWindow : Window
    {
        /// <summary>
        /// Trimmed project name, or "Proyecto" when blank; it feeds the header, the default form
        /// data, the narration request and the default PDF name.
        /// </summary>
        private readonly string _projectName;
        /// <summary>
        /// The same row list is sent both to the narration service and to the PDF exporter, and its
        /// count appears in the header.
        /// </summary>
        private readonly IReadOnlyList<CosteoNarrationRow> _rows;
        /// <summary>
        /// Only displayed, through its DefaultView, in the rows grid; it is not passed to
        /// generation or export.
        /// </summary>
        private readonly DataTable _previewTable;
        /// <summary>
        /// Null until the first generation; each Generate click replaces it, and closing the window
        /// cancels and disposes it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Stays empty until a generation succeeds; while empty, export falls back to the
        /// configured model from OpenAiSettingsService.
        /// </summary>
        private string _lastModelName = string.Empty;

        public CosteoAiWindow(string projectName, IReadOnlyList<CosteoNarrationRow> rows, DataTable previewTable)
        {
            // Named controls exist only after this call, so every later step that touches them
            // must come after it.
            InitializeComponent();
            // Writes brushes into this window's Resources, replacing any entry with the same key.
            ApplyRhinoTheme();
            UiLocalizationService.ApplyToVisualTree(this, UiLocalizationService.GetLanguage());
            // For example, "  Casa  " becomes "Casa", and "" or "   " becomes "Proyecto".
            _projectName = string.IsNullOrWhiteSpace(projectName) ? "Proyecto" : projectName.Trim();
            _rows = rows;
            _previewTable = previewTable;
            // With three rows this reads "Casa | 3 fila(s) para redactar".
            HeaderTextBlock.Text = $"{_projectName} | {_rows.Count} fila(s) para redactar";
            RowsGrid.ItemsSource = _previewTable.DefaultView;
            // The form starts from defaults built for the project; the user's later edits are read
            // back only by BuildFormData at export time.
            var formData = CosteoBudgetFormData.CreateDefault(_projectName);
            LoadForm(formData);
            // A fixed text is preloaded so the export button can be enabled at once, without
            // waiting for a generation.
            NarrationTextBox.Text = BuildDefaultNarration();
            ExportPdfButton.IsEnabled = true;
        }

        /// <summary>
        /// Copies each field of the data object into its matching text box.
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
            // The instructions do not come from the data object; this fixed prompt is what
            // Generate sends unless the user edits it.
            InstructionsTextBox.Text = "Redacta un texto tecnico breve, claro y profesional para informe de costeo. Describe cantidades, repeticiones, dimensiones relevantes y volumen total sin inventar precios.";
        }

        /// <summary>
        /// Reverses LoadForm: each box is trimmed and a null Text becomes an empty string. The
        /// instructions box is not part of the result.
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

        private async void OnGenerateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Signals cancellation to any earlier request still tied to the old source before
                // that field is replaced.
                _cts?.Cancel();
                _cts = new CancellationTokenSource();
                // Both buttons stay disabled while the request is awaited; every outcome below
                // re-enables them.
                GenerateButton.IsEnabled = false;
                ExportPdfButton.IsEnabled = false;
                StatusTextBlock.Text = "Generando redaccion con IA...";

                var req = new CosteoNarrationRequest(
                    _projectName,
                    _rows,
                    InstructionsTextBox.Text ?? string.Empty);
                // The await resumes on the UI thread, so the controls below can be updated
                // directly.
                var result = await CosteoAiNarrationService.GenerateNarrationAsync(req, _cts.Token);
                _lastModelName = result.Model;
                NarrationTextBox.Text = result.Text;
                // Export is re-enabled only when the returned text is non-blank.
                ExportPdfButton.IsEnabled = !string.IsNullOrWhiteSpace(result.Text);
                StatusTextBlock.Text = "Texto generado con " + result.Model + ".";
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the narration box unchanged and lets the user export
                // whatever it already holds.
                StatusTextBlock.Text = "Generacion cancelada.";
                ExportPdfButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any other failure shows only the exception message, and the current narration is
                // kept.
                StatusTextBlock.Text = ex.Message;
                ExportPdfButton.IsEnabled = true;
            }
            finally
            {
                // Runs for success, cancellation and failure alike, so Generate can always be
                // retried.
                GenerateButton.IsEnabled = true;
            }
        }

        private void OnExportPdfClick(object sender, RoutedEventArgs e)
        {
            // A blank narration is replaced by the default text and written back to the box, so
            // the box shows exactly what gets exported.
            var narration = (NarrationTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(narration))
            {
                narration = BuildDefaultNarration();
                NarrationTextBox.Text = narration;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar PDF Costeo IA",
                Filter = "PDF (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                FileName = BuildDefaultPdfName(),
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool; both false and null mean the dialog was
            // dismissed, and nothing is written.
            if (saveDialog.ShowDialog() != true)
                return;

            try
            {
                // Form data is built at this moment, so edits made after generating are included.
                // The model name is the last generated one, or the configured setting if none
                // exists yet.
                CosteoPdfExportService.Export(
                    saveDialog.FileName,
                    BuildFormData(),
                    _rows,
                    narration,
                    string.IsNullOrWhiteSpace(_lastModelName) ? OpenAiSettingsService.GetModel() : _lastModelName);
                StatusTextBlock.Text = "PDF exportado: " + saveDialog.FileName;
            }
            catch (Exception ex)
            {
                // Export errors are shown in the status line and the window stays open for another
                // try.
                StatusTextBlock.Text = "Error al exportar PDF: " + ex.Message;
            }
        }

        private string BuildDefaultNarration()
        {
            return "Presupuesto referencial generado desde la tabla de Costeo del modelo Rhino. "
                + "El documento resume los elementos actualmente listados, sus dimensiones principales, "
                + "cantidades y volumenes asociados. Este texto base puede reemplazarse o complementarse "
                + "manualmente, o bien regenerarse con IA cuando se requiera una redaccion mas desarrollada.";
        }

        /// <summary>
        /// Uses the quote number when it is non-blank, otherwise the project name, and strips
        /// characters that are invalid in file names.
        /// </summary>
        private string BuildDefaultPdfName()
        {
            var quoteNumber = QuoteNumberTextBox.Text?.Trim();
            var baseName = !string.IsNullOrWhiteSpace(quoteNumber)
                ? quoteNumber
                : string.IsNullOrWhiteSpace(_projectName) ? "CosteoIA" : _projectName;
            // Splitting on invalid characters and rejoining the pieces drops those characters, so
            // "A/B:1" becomes "AB1".
            var safe = string.Concat(baseName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
            // If every character was invalid, the result is empty and "CosteoIA.pdf" is used
            // instead.
            return string.IsNullOrWhiteSpace(safe) ? "CosteoIA.pdf" : safe + ".pdf";
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnWindowHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, so the call is made only while
            // it is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancels a pending generation so its result is not applied after closing, then
            // releases the source.
            _cts?.Cancel();
            _cts?.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Picks one of two palettes depending on whether Rhino's panel background is dark. Both
        /// branches set the same fifteen resource keys. The dark branch uses fixed greys, while the
        /// light branch reads most colors from Rhino's paint settings.
        /// </summary>
        private void ApplyRhinoTheme()
        {
            var panel = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
            if (IsDarkColor(panel))
            {
                var foreground = Color.FromArgb(255, 224, 224, 224);
                var control = Color.FromArgb(255, 58, 58, 58);
                var controlForeground = Color.FromArgb(255, 232, 232, 232);
                var controlBorder = Color.FromArgb(255, 58, 58, 58);
                // In dark mode the grid lines use the panel background color itself.
                var grid = panel;
                var header = Color.FromArgb(255, 51, 51, 51);
                var headerFg = foreground;
                var selection = Color.FromArgb(255, 74, 106, 138);
                var selectionText = Color.FromArgb(255, 255, 255, 255);
                var buttonBg = Color.FromArgb(255, 58, 58, 58);
                var buttonFg = foreground;

                SetBrushResource("PanelBackgroundBrush", panel);
                SetBrushResource("PanelForegroundBrush", foreground);
                SetBrushResource("ControlBackgroundBrush", control);
                SetBrushResource("ControlForegroundBrush", controlForeground);
                SetBrushResource("ControlBorderBrush", controlBorder);
                SetBrushResource("GridLineBrush", grid);
                SetBrushResource("HeaderBackgroundBrush", header);
                SetBrushResource("HeaderForegroundBrush", headerFg);
                SetBrushResource("SelectionBrush", selection);
                SetBrushResource("SelectionTextBrush", selectionText);
                SetBrushResource("ButtonBackgroundBrush", buttonBg);
                SetBrushResource("ButtonForegroundBrush", buttonFg);
                SetBrushResource("ButtonBorderBrush", buttonBg);
                SetBrushResource(
                    "ButtonActiveBackgroundBrush",
                    Color.FromArgb(255, 0, 120, 215));
                SetBrushResource(
                    "ButtonActiveForegroundBrush",
                    Color.FromArgb(255, 255, 255, 255));
                // The early return keeps the light-theme assignments below from overwriting the
                // dark palette.
                return;
            }

            var rhinoForeground = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
            var rhinoControlBackground = AppearanceSettings.GetPaintColor(PaintColor.EditBoxBackground);

            SetBrushResource("PanelBackgroundBrush", panel);
            SetBrushResource("PanelForegroundBrush", rhinoForeground);
            SetBrushResource("ControlBackgroundBrush", rhinoControlBackground);
            SetBrushResource("ControlForegroundBrush", rhinoForeground);
            SetBrushResource("ControlBorderBrush", AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
            SetBrushResource("GridLineBrush", AppearanceSettings.GetPaintColor((PaintColor)21));
            SetBrushResource("HeaderBackgroundBrush", AppearanceSettings.GetPaintColor((PaintColor)23));
            SetBrushResource("HeaderForegroundBrush", rhinoForeground);

            var selectionBg = AppearanceSettings.GetPaintColor(PaintColor.ActiveCaption);
            SetBrushResource("SelectionBrush", selectionBg);
            // The selection text is black or white, chosen by the brightness of Rhino's caption
            // color.
            SetBrushResource("SelectionTextBrush", GetContrastingColor(selectionBg));

            var lightButtonBg = AppearanceSettings.GetPaintColor(PaintColor.NormalStart);
            SetBrushResource("ButtonBackgroundBrush", lightButtonBg);
            // The light branch uses black button text regardless of Rhino's text color.
            SetBrushResource("ButtonForegroundBrush", Color.Black);
            SetBrushResource(
                "ButtonBorderBrush",
                AppearanceSettings.GetPaintColor(PaintColor.NormalBorder));
            SetBrushResource(
                "ButtonActiveBackgroundBrush",
                Color.FromArgb(255, 0, 120, 215));
            SetBrushResource(
                "ButtonActiveForegroundBrush",
                Color.FromArgb(255, 255, 255, 255));
        }

        /// <summary>
        /// Weights the channels 0.2126, 0.7152 and 0.0722, which sum to 1, and ignores alpha. For
        /// example, grey (58,58,58) gives about 0.227 and counts as dark, while (128,128,128) gives
        /// about 0.502 and counts as light.
        /// </summary>
        private static bool IsDarkColor(Color color)
        {
            double r = color.R / 255.0;
            double g = color.G / 255.0;
            double b = color.B / 255.0;
            double luminance = (0.2126 * r) + (0.7152 * g) + (0.0722 * b);
            return luminance < 0.45;
        }

        /// <summary>
        /// Uses the same weighting with a higher threshold of 0.6. Grey 200 gives about 0.784, so
        /// it gets black text; grey 140 gives about 0.549, so it gets white text. Backgrounds
        /// between 0.45 and 0.6 therefore count as light for the theme but still get white text.
        /// </summary>
        private static Color GetContrastingColor(Color background)
        {
            double r = background.R / 255.0;
            double g = background.G / 255.0;
            double b = background.B / 255.0;
            double luminance = (0.2126 * r) + (0.7152 * g) + (0.0722 * b);
            return luminance > 0.6 ? Color.Black : Color.White;
        }

        /// <summary>
        /// Converts a System.Drawing color into a WPF brush, keeping alpha. Freezing the brush
        /// makes it immutable, so the shared resource cannot be altered through a control.
        /// </summary>
        private void SetBrushResource(string key, Color color)
        {
            var brush = new WpfBrush(WpfColor.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            Resources[key] = brush;
        }
    }
}
