/*
 * Keeps the panel's budget figures, budget document layout and PDF output in step with what the
 * user edits. Recalculate drives the chain: it refreshes the APU draft totals, the takeoff and
 * piece budget rows, then sums the budget rows into net, tax and grand totals and writes them into
 * the summary and PDF form boxes. The block-based document state moves both ways:
 * BuildBudgetNDocumentState turns the block list into a persisted document, and
 * ApplyBudgetNDocumentState rebuilds the blocks from one. Narration is generated asynchronously
 * under the shared _budgetNarrationCts. The PDF export reads back the text the other methods left
 * in the form boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NorviLin.Core.Dto;
using System.Threading;
using NorviLin.Core.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace NorviLin.UI.Panels
{
    public partial class ApuPanel : UserControl
    {
        /// <summary>
        /// Picks the most useful text from a server reply, in this order: a string "message", then
        /// a string "status", then any "odoo_id" value, then the raw body. For example
        /// {"status":"ok"} gives "ok", and {"odoo_id":42} gives "odoo_id=42". A non-string
        /// "message" is skipped, so the next key is tried.
        /// </summary>
        private static string ExtractServerMessage(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return string.Empty;
            }

            // A body that is not JSON, such as an HTML error page, makes Parse throw. The empty
            // catch lets that case fall through to the trimmed raw text. A JSON body with none of
            // the three keys ends up there too.
            try
            {
                using var doc = JsonDocument.Parse(responseBody);
                var root = doc.RootElement;

                if (root.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String)
                {
                    return messageProp.GetString() ?? string.Empty;
                }

                if (root.TryGetProperty("status", out var statusProp) && statusProp.ValueKind == JsonValueKind.String)
                {
                    return statusProp.GetString() ?? string.Empty;
                }

                if (root.TryGetProperty("odoo_id", out var odooProp))
                {
                    return $"odoo_id={odooProp}";
                }
            }
            catch
            {
            }

            return TrimError(responseBody);
        }

        /// <summary>
        /// Turns a multi-line body into one status line capped at 240 characters. Each CR and each
        /// LF becomes its own space, so CRLF turns into two spaces. The trim happens before the
        /// length check, so a 300-character body keeps its first 240 characters after the trim.
        /// </summary>
        private static string TrimError(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var trimmed = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return trimmed.Length <= 240 ? trimmed : trimmed.Substring(0, 240);
        }

        /// <summary>
        /// A null or blank message falls back to the ready text. The in-memory warning is appended
        /// whenever _usingInMemoryStore is set, so callers don't have to repeat it.
        /// </summary>
        private void UpdatePersistenceModeStatus(string? baseMessage = null)
        {
            var text = string.IsNullOrWhiteSpace(baseMessage)
                ? "APU listo."
                : baseMessage;

            if (_usingInMemoryStore)
            {
                text += " [Modo temporal: memoria. Exporta respaldo para no perder datos.]";
            }

            if (ApuStatusTextBlock != null)
            {
                ApuStatusTextBlock.Text = text;
            }
        }

        private void UpdateProjectFooterVisibility()
        {
            if (ProjectFooterBorder == null || ApuMainTabControl == null)
            {
                return;
            }

            // The tab header is translated into Spanish before the comparison, so the check
            // against "Resumen" runs on the Spanish form of the header. A missing tab or header
            // gives an empty string, and the footer then collapses.
            var selectedHeader = NorviLin.Core.Services.Ui.UiLocalizationService.Translate((ApuMainTabControl.SelectedItem as TabItem)?.Header?.ToString(), NorviLin.Core.Services.Ui.UiLanguage.Spanish) ?? string.Empty;
            ProjectFooterBorder.Visibility = string.Equals(selectedHeader, "Resumen", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void OnRecalculateClick(object sender, RoutedEventArgs e)
        {
            // Saving comes after recalculation, so the document stores the totals that were just
            // computed.
            Recalculate();
            SaveToDocument(null);
        }

        private void Recalculate()
        {
            // The APU draft, takeoff and piece-budget updates run first. The budget rows are
            // totalled only after these sources and the row identity/source sync have been
            // refreshed.
            UpdateApuDraftSummaryUi();
            UpdateTakeoffSummaryUi();
            RecalculatePieceBudgetRows();
            UpdatePieceBudgetSummaryUi();

            NormalizeBudgetIdentity();
            SyncBudgetRowSources();

            // The tax rate is used as a plain multiplier. With a subtotal of 1000 and a rate of
            // 0.19, the tax is 190 and the grand total is 1190.
            var subtotal = _budget.Sum(b => b.Total);
            var ivaRate = GetBudgetIvaRate();
            var iva = subtotal * ivaRate;
            var grand = subtotal + iva;

            if (BudgetNetTextBlock != null)
                BudgetNetTextBlock.Text = subtotal.ToString("N2", EsCl);
            if (BudgetIvaTextBlock != null)
                BudgetIvaTextBlock.Text = iva.ToString("N2", EsCl);
            if (BudgetGrandTextBlock != null)
                BudgetGrandTextBlock.Text = grand.ToString("N2", EsCl);

            // The same totals also go into the PDF form boxes. BuildBudgetFormData reads this text
            // back at export time.
            if (SubtotalTextBox != null)
                SubtotalTextBox.Text = subtotal.ToString("N2", EsCl);
            if (IvaTextBox != null)
                IvaTextBox.Text = iva.ToString("N2", EsCl);
            if (TotalTextBox != null)
                TotalTextBox.Text = grand.ToString("N2", EsCl);

            UpdateBudgetPdfHeader();

            // With an active APU code, the summary shows that APU's net and sale values from a
            // fresh draft definition. Otherwise the text depends on whether any APUs are loaded.
            if (!string.IsNullOrWhiteSpace(_selectedApuCode))
            {
                var draft = BuildDraftDefinition();
                var apuNetCost = ComputeApuNetCost(draft);
                var apuSaleValue = ComputeApuSaleValue(draft);
                ApuSummaryTextBlock.Text = $"APU neto: {apuNetCost.ToString("N2", EsCl)} | Venta: {apuSaleValue.ToString("N2", EsCl)}";
                if (ApuEditStateTextBlock != null)
                {
                    ApuEditStateTextBlock.Text = $"Modo: Editando APU '{_selectedApuCode}'";
                }
            }
            else
            {
                ApuSummaryTextBlock.Text = _apus.Count > 0
                    ? $"{_apus.Count} APUs cargadas. Ninguna APU activa seleccionada."
                    : "Sin APU seleccionado.";
                if (ApuEditStateTextBlock != null)
                {
                    ApuEditStateTextBlock.Text = _apus.Count > 0
                        ? "Modo: Catálogo cargado sin APU activa"
                        : "Modo: Borrador nuevo";
                }
            }

            // Only the non-Full table modes need their filtered view rebuilt after the totals
            // change.
            if (BudgetTableMode != BudgetTableViewMode.Full)
            {
                RefreshBudgetTableView();
            }

            // This line sets the status text directly, so the in-memory warning that
            // UpdatePersistenceModeStatus appends does not appear here.
            ApuStatusTextBlock.Text = $"Presupuesto -> Neto: {subtotal.ToString("N2", EsCl)} | IVA: {iva.ToString("N2", EsCl)} | Total: {grand.ToString("N2", EsCl)}";

            RefreshSummary(subtotal);
            UpdateSummaryControlGeneral(subtotal);
        }

        /// <summary>
        /// The instructions text is always replaced. The validity, UF value, date, title, company
        /// and narration fields are filled only when they are blank, so values the user typed
        /// survive.
        /// </summary>
        private void InitializeBudgetPdfDefaults()
        {
            UpdateBudgetPdfHeader();

            if (InstructionsTextBox != null)
            {
                InstructionsTextBox.Text = "Redacta un texto técnico breve, claro y profesional para informe de presupuesto. Describe ítems, cantidades y totales sin inventar valores.";
            }
            if (ValidityTextBox != null && string.IsNullOrWhiteSpace(ValidityTextBox.Text))
            {
                ValidityTextBox.Text = "15 días";
            }
            if (UfValueTextBox != null && string.IsNullOrWhiteSpace(UfValueTextBox.Text))
            {
                UfValueTextBox.Text = "0";
            }
            if (EmissionDateTextBox != null && string.IsNullOrWhiteSpace(EmissionDateTextBox.Text))
            {
                // The emission date uses the day-month-year pattern with the EsCl culture, for
                // example 05-03-2024.
                EmissionDateTextBox.Text = DateTime.Now.ToString("dd-MM-yyyy", EsCl);
            }
            if (QuoteTitleTextBox != null && string.IsNullOrWhiteSpace(QuoteTitleTextBox.Text))
            {
                QuoteTitleTextBox.Text = "Presupuesto";
            }
            if (CompanyNameTextBox != null && string.IsNullOrWhiteSpace(CompanyNameTextBox.Text))
            {
                CompanyNameTextBox.Text = "NorviLin";
            }
            if (NarrationTextBox != null && string.IsNullOrWhiteSpace(NarrationTextBox.Text))
            {
                NarrationTextBox.Text = BuildBudgetDefaultNarration();
            }
        }

        /// <summary>
        /// Starts from BudgetNTemplateStore.Clone of the stored document state. Modules are rebuilt
        /// from the current blocks in display order. The header and footer sections are enabled
        /// only when a visible block of that kind exists. Their settings come from that block's
        /// overrides, and the current document values are used wherever an override is missing or
        /// unparseable.
        /// </summary>
        private BudgetNDocumentState BuildBudgetNDocumentState()
        {
            var document = BudgetNTemplateStore.Clone(_budgetNDocumentState);
            document.Modules = _budgetNBlocks
                .Select(block => block.ToPersistedState())
                .ToList();

            // Only the first visible Encabezado block counts. Later header blocks do not affect
            // the header settings.
            var header = _budgetNBlocks.FirstOrDefault(x => x.Kind == CosteoPdfSectionKind.Encabezado && !IsBudgetNBlockHidden(x));
            document.Header.Enabled = header != null;
            if (header != null)
            {
                var overrides = header.DocumentOverrides;
                document.Header.ShowCompanyInfo = ReadBoolSetting(overrides, "ShowCompanyInfo", document.Header.ShowCompanyInfo);
                document.Header.ShowQuoteBox = ReadBoolSetting(overrides, "ShowQuoteBox", document.Header.ShowQuoteBox);
                document.Header.ShowEmissionDate = ReadBoolSetting(overrides, "ShowEmissionDate", document.Header.ShowEmissionDate);
                document.Header.LogoPath = ReadStringSetting(overrides, "LogoPath", document.Header.LogoPath);
                document.Header.LogoAssetId = ReadStringSetting(overrides, "LogoAssetId", document.Header.LogoAssetId);
                document.Header.QrValue = ReadStringSetting(overrides, "QrValue", document.Header.QrValue);
            }

            var footer = _budgetNBlocks.FirstOrDefault(x => x.Kind == CosteoPdfSectionKind.PiePagina && !IsBudgetNBlockHidden(x));
            document.Footer.Enabled = footer != null;
            if (footer != null)
            {
                var overrides = footer.DocumentOverrides;
                document.Footer.ShowWebsite = ReadBoolSetting(overrides, "ShowWebsite", document.Footer.ShowWebsite);
                document.Footer.ShowPageNumbers = ReadBoolSetting(overrides, "ShowPageNumbers", document.Footer.ShowPageNumbers);
                // The footer text comes from "FooterText" first, then "DefaultFooterText", and
                // finally the existing footer text.
                document.Footer.Text = ReadStringSetting(overrides, "FooterText", ReadStringSetting(overrides, "DefaultFooterText", document.Footer.Text));
                document.Footer.Appearance = footer.ToPersistedState().Appearance;
            }

            return document;
        }

        /// <summary>
        /// A block counts as hidden only when "EditorHidden" parses as true. bool.TryParse ignores
        /// case, so "True" and "true" both hide the block. A missing or unparseable value leaves
        /// the block visible.
        /// </summary>
        private static bool IsBudgetNBlockHidden(BudgetNBlockVm block)
        {
            return block.DocumentOverrides.TryGetValue("EditorHidden", out var raw)
                && bool.TryParse(raw, out var hidden)
                && hidden;
        }

        /// <summary>
        /// A missing key or unparseable text such as "yes" returns the fallback. Only "true" or
        /// "false", in any case, override it.
        /// </summary>
        private static bool ReadBoolSetting(IReadOnlyDictionary<string, string> settings, string key, bool fallback)
        {
            return settings.TryGetValue(key, out var raw)
                && bool.TryParse(raw, out var value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Any present key wins, even an empty string. An empty override therefore clears the value
        /// instead of keeping the fallback.
        /// </summary>
        private static string ReadStringSetting(IReadOnlyDictionary<string, string> settings, string key, string fallback)
        {
            return settings.TryGetValue(key, out var raw)
                ? raw
                : fallback;
        }

        private void CopyBudgetNDocumentMetadata(BudgetNDocumentState source)
        {
            // The schema version is never lowered below 3: a source at 2 is stored as 3, and one
            // at 5 stays 5.
            _budgetNDocumentState.SchemaVersion = Math.Max(3, source.SchemaVersion);
            _budgetNDocumentState.TemplateId = source.TemplateId;
            _budgetNDocumentState.TemplateName = source.TemplateName;
            // A null section in the source is replaced by a new default section, so later code can
            // read Style, Header and Footer without null checks.
            _budgetNDocumentState.Style = source.Style ?? new BudgetNDocumentStyleState();
            _budgetNDocumentState.Header = source.Header ?? new BudgetNHeaderState();
            _budgetNDocumentState.Footer = source.Footer ?? new BudgetNFooterState();
        }

        /// <summary>
        /// Applies only to Formulario blocks. A block matches the Cymeria layout when its StyleId
        /// is "Cymeria", or when StyleId is blank and the block has either no widgets or a 6-row by
        /// 4-column grid. A "Cymeria" block that already has widgets is left alone. Otherwise the
        /// layout is replaced and the old document overrides are reapplied. Returns true only when
        /// a replacement took place.
        /// </summary>
        private static bool EnsureCymeriaFormStructure(BudgetNBlockVm block)
        {
            if (block.Kind != CosteoPdfSectionKind.Formulario)
            {
                return false;
            }

            var looksCymeria =
                string.Equals(block.FormLayout.StyleId, "Cymeria", StringComparison.OrdinalIgnoreCase)
                || (string.IsNullOrWhiteSpace(block.FormLayout.StyleId)
                    && (block.FormLayout.Widgets.Count == 0
                        || (block.FormLayout.Rows == 6 && block.FormLayout.Columns == 4)));
            if (!looksCymeria)
            {
                return false;
            }

            var alreadyCymeriaLayout = string.Equals(block.FormLayout.StyleId, "Cymeria", StringComparison.OrdinalIgnoreCase)
                && block.FormLayout.Widgets.Count > 0;
            if (alreadyCymeriaLayout)
            {
                return false;
            }

            // The overrides are saved before the layout is replaced, because the new layout brings
            // its own override dictionary. For example, a blank-style 6×4 form with ten widgets
            // gets the factory layout but keeps its override keys.
            var overrides = new Dictionary<string, string>(block.FormLayout.DocumentOverrides, StringComparer.OrdinalIgnoreCase);
            block.FormLayout = BudgetNFormStyleFactory.CreateCymeriaLayout();
            foreach (var pair in overrides)
            {
                block.FormLayout.DocumentOverrides[pair.Key] = pair.Value;
            }

            return true;
        }

        /// <summary>
        /// A null document leaves the current state untouched. Otherwise the document is
        /// normalized, its metadata is copied, and the block list is rebuilt in module order. Null
        /// modules are skipped, and each form block is checked with EnsureCymeriaFormStructure.
        /// </summary>
        private void ApplyBudgetNDocumentState(BudgetNDocumentState? document)
        {
            if (document == null)
            {
                return;
            }

            document = BudgetNTemplateStore.Normalize(document);
            CopyBudgetNDocumentMetadata(document);
            _budgetNBlocks.Clear();
            foreach (var module in document.Modules)
            {
                if (module != null)
                {
                    var block = BudgetNBlockVm.FromPersistedState(module);
                    EnsureCymeriaFormStructure(block);
                    _budgetNBlocks.Add(block);
                }
            }

            // If no usable module remains, the default blocks are added. InitializeBudgetNDefaults
            // updates the header itself, so the method returns early.
            if (_budgetNBlocks.Count == 0)
            {
                InitializeBudgetNDefaults();
                return;
            }

            UpdateBudgetNHeader();
        }

        /// <summary>
        /// Adds the form, table and text blocks only when the list is empty, so calling this again
        /// never duplicates blocks.
        /// </summary>
        private void InitializeBudgetNDefaults()
        {
            if (_budgetNBlocks.Count == 0)
            {
                _budgetNBlocks.Add(new BudgetNBlockVm(CosteoPdfSectionKind.Formulario));
                _budgetNBlocks.Add(new BudgetNBlockVm(CosteoPdfSectionKind.Tabla));
                _budgetNBlocks.Add(new BudgetNBlockVm(CosteoPdfSectionKind.Texto));
            }

            UpdateBudgetNHeader();
        }

        private void UpdateBudgetPdfHeader()
        {
            if (BudgetPdfHeaderTextBlock == null)
            {
                return;
            }

            // Both headers fall back to "Proyecto" when the project name is missing or blank.
            var projectName = (ProjectNameTextBox?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(projectName))
            {
                projectName = "Proyecto";
            }

            BudgetPdfHeaderTextBlock.Text = $"{projectName} | {_budget.Count} fila(s) para redactar";
        }

        private void UpdateBudgetNHeader()
        {
            if (BudgetNHeaderTextBlock == null)
            {
                return;
            }

            var projectName = (ProjectNameTextBox?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(projectName))
            {
                projectName = "Proyecto";
            }

            BudgetNHeaderTextBlock.Text = $"PresupuestoN | {projectName} | {_budgetNBlocks.Count} bloque(s)";
        }

        /// <summary>
        /// Both headers show the project name, so each keystroke refreshes them.
        /// </summary>
        private void OnProjectNameTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateBudgetPdfHeader();
            UpdateBudgetNHeader();
        }

        private void OnToggleBudgetFormSizeClick(object sender, RoutedEventArgs e)
        {
            // The flag flips even when the controls are not yet available. The next toggle then
            // applies the opposite state.
            _isBudgetFormExpanded = !_isBudgetFormExpanded;
            if (BudgetFormBorder == null || ToggleBudgetFormSizeButton == null)
            {
                return;
            }

            // 980 and 192 are the expanded and collapsed height caps of the form area.
            BudgetFormBorder.MaxHeight = _isBudgetFormExpanded ? 980 : 192;
            ToggleBudgetFormSizeButton.Content = _isBudgetFormExpanded ? "⤡" : "⤢";
            ToggleBudgetFormSizeButton.ToolTip = _isBudgetFormExpanded
                ? "Reducir formulario"
                : "Agrandar formulario";
        }

        /// <summary>
        /// Runs as an async void event handler, so every failure is caught here and shown as status
        /// text instead of escaping. If there are no budget rows, no request is made.
        /// </summary>
        private async void OnGenerateBudgetNarrationClick(object sender, RoutedEventArgs e)
        {
            var rows = BuildBudgetNarrationRows();
            if (rows.Count == 0)
            {
                if (BudgetPdfStatusTextBlock != null)
                {
                    BudgetPdfStatusTextBlock.Text = "No hay filas en Presupuesto para redactar.";
                }
                return;
            }

            try
            {
                // Cancels and disposes any earlier generation before creating the new token
                // source. A second click therefore ends the first request, which then lands in the
                // OperationCanceledException branch.
                DisposeBudgetNarrationCts();
                _budgetNarrationCts = new CancellationTokenSource();

                // Both buttons stay disabled while the request is awaited, and the finally block
                // re-enables them whatever the outcome.
                if (GenerateBudgetNarrationButton != null)
                {
                    GenerateBudgetNarrationButton.IsEnabled = false;
                }
                if (ExportBudgetPdfButton != null)
                {
                    ExportBudgetPdfButton.IsEnabled = false;
                }
                if (BudgetPdfStatusTextBlock != null)
                {
                    BudgetPdfStatusTextBlock.Text = "Generando redacción con IA...";
                }

                var request = new CosteoNarrationRequest(
                    (ProjectNameTextBox.Text ?? "Proyecto").Trim(),
                    rows,
                    InstructionsTextBox?.Text ?? string.Empty);

                var result = await CosteoAiNarrationService.GenerateNarrationAsync(request, _budgetNarrationCts.Token);
                // The model name is remembered so a later PDF export can report which model
                // produced the text.
                _budgetPdfLastModelName = result.Model;
                if (NarrationTextBox != null)
                {
                    NarrationTextBox.Text = result.Text;
                }
                if (ExportBudgetPdfButton != null)
                {
                    ExportBudgetPdfButton.IsEnabled = true;
                }

                if (BudgetPdfStatusTextBlock != null)
                {
                    BudgetPdfStatusTextBlock.Text = "Texto generado con " + result.Model + ".";
                }
            }
            catch (OperationCanceledException)
            {
                if (BudgetPdfStatusTextBlock != null)
                {
                    BudgetPdfStatusTextBlock.Text = "Generación cancelada.";
                }
            }
            catch (Exception ex)
            {
                if (BudgetPdfStatusTextBlock != null)
                {
                    BudgetPdfStatusTextBlock.Text = ex.Message;
                }
            }
            finally
            {
                if (GenerateBudgetNarrationButton != null)
                {
                    GenerateBudgetNarrationButton.IsEnabled = true;
                }
                if (ExportBudgetPdfButton != null)
                {
                    ExportBudgetPdfButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Exports the current budget rows as a PDF. A blank narration is replaced by the default
        /// text and written back to the box, so the screen matches the exported file.
        /// </summary>
        private void OnExportBudgetPdfClick(object sender, RoutedEventArgs e)
        {
            var rows = BuildBudgetNarrationRows();
            if (rows.Count == 0)
            {
                if (BudgetPdfStatusTextBlock != null)
                {
                    BudgetPdfStatusTextBlock.Text = "No hay filas en Presupuesto para exportar.";
                }
                return;
            }

            var narration = (NarrationTextBox?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(narration))
            {
                narration = BuildBudgetDefaultNarration();
                if (NarrationTextBox != null)
                {
                    NarrationTextBox.Text = narration;
                }
            }

            // The file name comes from the quote number, or from the project name when that is
            // blank. Characters that are invalid in file names are dropped by splitting on them
            // and joining the pieces. On Windows, "OT/12:3" becomes "OT123". If nothing is left,
            // "Presupuesto" is used.
            var quoteNumber = (QuoteNumberTextBox?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(quoteNumber))
            {
                quoteNumber = (ProjectNameTextBox?.Text ?? "Presupuesto").Trim();
            }
            quoteNumber = string.Concat(quoteNumber.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (string.IsNullOrWhiteSpace(quoteNumber))
            {
                quoteNumber = "Presupuesto";
            }

            var dialog = new SaveFileDialog
            {
                Title = "Exportar PDF Presupuesto",
                Filter = "PDF (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                FileName = quoteNumber + ".pdf",
                OverwritePrompt = true
            };

            // A cancelled or closed dialog ends the export without changing the status text.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The model name is the one from the last narration. If no narration has been
                // generated, the configured default model is used.
                CosteoPdfExportService.Export(
                    dialog.FileName,
                    BuildBudgetFormData(),
                    rows,
                    narration,
                    string.IsNullOrWhiteSpace(_budgetPdfLastModelName) ? OpenAiSettingsService.GetModel() : _budgetPdfLastModelName);
                if (BudgetPdfStatusTextBlock != null)
                {
                    BudgetPdfStatusTextBlock.Text = "PDF exportado: " + dialog.FileName;
                }
            }
            catch (Exception ex)
            {
                if (BudgetPdfStatusTextBlock != null)
                {
                    BudgetPdfStatusTextBlock.Text = "Error al exportar PDF: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// The totals are read as the formatted text last written by Recalculate or typed by the
        /// user, not recomputed. They match the rows only if Recalculate ran after the last edit. A
        /// missing totals or UF box gives "0", and other missing boxes give an empty string.
        /// </summary>
        private CosteoBudgetFormData BuildBudgetFormData()
        {
            var subtotalText = SubtotalTextBox?.Text?.Trim() ?? "0";
            var ivaText = IvaTextBox?.Text?.Trim() ?? "0";
            var totalText = TotalTextBox?.Text?.Trim() ?? "0";

            return new CosteoBudgetFormData
            {
                CompanyName = CompanyNameTextBox?.Text?.Trim() ?? string.Empty,
                CompanyRut = CompanyRutTextBox?.Text?.Trim() ?? string.Empty,
                CompanyAddress = CompanyAddressTextBox?.Text?.Trim() ?? string.Empty,
                CompanyContact = CompanyContactTextBox?.Text?.Trim() ?? string.Empty,
                CompanyWebsite = CompanyWebsiteTextBox?.Text?.Trim() ?? string.Empty,
                QuoteTitle = QuoteTitleTextBox?.Text?.Trim() ?? string.Empty,
                QuoteNumber = QuoteNumberTextBox?.Text?.Trim() ?? string.Empty,
                EmissionDate = EmissionDateTextBox?.Text?.Trim() ?? string.Empty,
                ProjectName = ProjectNameTextBox?.Text?.Trim() ?? string.Empty,
                ExecutiveName = ExecutiveNameTextBox?.Text?.Trim() ?? string.Empty,
                ExecutiveEmail = ExecutiveEmailTextBox?.Text?.Trim() ?? string.Empty,
                ExecutivePhone = ExecutivePhoneTextBox?.Text?.Trim() ?? string.Empty,
                CustomerCompany = CustomerCompanyTextBox?.Text?.Trim() ?? string.Empty,
                CustomerRut = CustomerRutTextBox?.Text?.Trim() ?? string.Empty,
                CustomerBusiness = CustomerBusinessTextBox?.Text?.Trim() ?? string.Empty,
                CustomerContact = CustomerContactTextBox?.Text?.Trim() ?? string.Empty,
                CustomerAddress = CustomerAddressTextBox?.Text?.Trim() ?? string.Empty,
                CustomerEmail = CustomerEmailTextBox?.Text?.Trim() ?? string.Empty,
                CustomerPhone = CustomerPhoneTextBox?.Text?.Trim() ?? string.Empty,
                UfValueText = UfValueTextBox?.Text?.Trim() ?? "0",
                SubtotalText = subtotalText,
                IvaText = ivaText,
                TotalText = totalText,
                DeliveriesText = DeliveriesTextBox?.Text?.Trim() ?? string.Empty,
                AdditionalNotesText = AdditionalNotesTextBox?.Text?.Trim() ?? string.Empty,
                PaymentTermsText = PaymentTermsTextBox?.Text?.Trim() ?? string.Empty,
                ValidityText = ValidityTextBox?.Text?.Trim() ?? string.Empty
            };
        }

        /// <summary>
        /// Rows are numbered from 1 in list order. The quantity is the ceiling of
        /// EffectiveQuantityFactor, clamped at zero: 2.3 gives 3 and -1.5 gives 0. Rows whose
        /// SourceType is "Traslado", in any case, get no unit price and have that flag set. A blank
        /// PieceKey falls back to the description.
        /// </summary>
        private List<CosteoNarrationRow> BuildBudgetNarrationRows()
        {
            return _budget
                .Select((row, idx) => new CosteoNarrationRow(
                    idx + 1,
                    row.Descripcion,
                    0,
                    0,
                    0,
                    Math.Max(0, (int)Math.Ceiling(row.EffectiveQuantityFactor)),
                    0,
                    row.SourceType ?? string.Empty,
                    row.SourceType ?? string.Empty,
                    string.IsNullOrWhiteSpace(row.PieceKey) ? row.Descripcion : row.PieceKey,
                    string.Equals(row.SourceType, "Traslado", StringComparison.OrdinalIgnoreCase)
                        ? null
                        : row.PrecioUnitario,
                    row.Total,
                    string.Equals(row.SourceType, "Traslado", StringComparison.OrdinalIgnoreCase),
                    null,
                    null,
                    row.Discount))
                .ToList();
        }

        private static string BuildBudgetDefaultNarration()
        {
            return "Presupuesto generado desde la tabla principal de Presupuesto. Incluye los ítems consolidados, sus cantidades y totales según el estado actual del proyecto.";
        }

        /// <summary>
        /// Safe to call repeatedly: once the field is nulled, later calls return at once.
        /// Exceptions thrown by Cancel are swallowed so that Dispose still runs.
        /// </summary>
        private void DisposeBudgetNarrationCts()
        {
            if (_budgetNarrationCts == null)
            {
                return;
            }

            try
            {
                _budgetNarrationCts.Cancel();
            }
            catch
            {
            }

            _budgetNarrationCts.Dispose();
            _budgetNarrationCts = null;
        }

        /// <summary>
        /// Each resource list is recalculated and its grid refreshed before the lists are summed.
        /// Overhead is a percentage of the net total. Profit is a percentage of net plus overhead,
        /// and each is rounded. With a net of 1000, 10% overhead and 20% profit, overhead is 100,
        /// profit is 220 and the sale value is 1320.
        /// </summary>
        private void UpdateApuDraftSummaryUi()
        {
            RecalculateResources("materials", _materials);
            RecalculateResources("equipment", _equipments);
            RecalculateResources("labor", _labor);

            MaterialsGrid.Items.Refresh();
            EquipmentsGrid.Items.Refresh();
            LaborGrid.Items.Refresh();

            var materialTotal = SumResource(_materials, "materials");
            var equipmentTotal = SumResource(_equipments, "equipment");
            var laborTotal = SumResource(_labor, "labor");
            var grandTotal = materialTotal + equipmentTotal + laborTotal;
            var overheadPct = ParseDouble(ApuGgTextBox.Text);
            var profitPct = ParseDouble(ApuUtilTextBox.Text);
            var overheadAmount = Math.Round(grandTotal * (overheadPct / 100.0));
            var profitAmount = Math.Round((grandTotal + overheadAmount) * (profitPct / 100.0));
            var apuSaleValue = Math.Round(grandTotal + overheadAmount + profitAmount);
            // Shares of the sale value: 100/1320 gives about 7.6% and 220/1320 about 16.7%, shown
            // as 8 and 17. A zero sale value gives 0 instead of dividing by zero.
            var overheadSalePct = apuSaleValue > 0 ? overheadAmount / apuSaleValue * 100.0 : 0;
            var profitSalePct = apuSaleValue > 0 ? profitAmount / apuSaleValue * 100.0 : 0;

            ApuTotalMaterialsTextBox.Text = Math.Round(materialTotal).ToString("N0", EsCl);
            ApuTotalEquipmentTextBox.Text = Math.Round(equipmentTotal).ToString("N0", EsCl);
            ApuTotalLaborTextBox.Text = Math.Round(laborTotal).ToString("N0", EsCl);
            ApuGrandTotalTextBox.Text = Math.Round(grandTotal).ToString("N0", EsCl);
            // The net cost shown is the same rounded direct total as the grand total, because
            // overhead and profit are not included yet.
            ApuNetCostTextBox.Text = Math.Round(grandTotal).ToString("N0", EsCl);
            ApuOverheadAmountTextBox.Text = overheadAmount.ToString("N0", EsCl);
            ApuProfitAmountTextBox.Text = profitAmount.ToString("N0", EsCl);
            ApuSaleValueTextBox.Text = apuSaleValue.ToString("N0", EsCl);
            ApuOverheadSalePctTextBox.Text = Math.Round(overheadSalePct).ToString("N0", EsCl);
            ApuProfitSalePctTextBox.Text = Math.Round(profitSalePct).ToString("N0", EsCl);
            if (ApuFooterSummaryTextBlock != null)
            {
                ApuFooterSummaryTextBlock.Text = $"Costo unitario: {Math.Round(grandTotal).ToString("N0", EsCl)} | Venta: {apuSaleValue.ToString("N0", EsCl)}";
            }
        }

        /// <summary>
        /// A density that is zero, negative or unparseable to a positive number falls back to 2500.
        /// Each piece row loses its null and empty extras and gets default draft-extra values. Its
        /// unit price is then recomputed from the loaded APUs.
        /// </summary>
        private void RecalculatePieceBudgetRows()
        {
            var concreteDensity = ParseFlexibleNumber(PieceConcreteDensityTextBox?.Text);
            if (concreteDensity <= 0)
            {
                concreteDensity = 2500;
            }

            foreach (var item in _pieceBudget)
            {
                item.Extras = (item.Extras ?? new List<ApuPieceBudgetExtra>())
                    .Where(ex => ex != null && !IsEmptyExtra(ex))
                    .ToList();
                if (string.IsNullOrWhiteSpace(item.DraftExtraUnidad))
                {
                    item.DraftExtraUnidad = "und";
                }
                if (string.IsNullOrWhiteSpace(item.DraftExtraCantidad))
                {
                    item.DraftExtraCantidad = "1,00";
                }
                if (string.IsNullOrWhiteSpace(item.DraftExtraApuCodigo))
                {
                    // The default APU code is the first known code, or empty when no codes are
                    // loaded.
                    item.DraftExtraApuCodigo = _apuCodes.FirstOrDefault() ?? string.Empty;
                }

                item.ComputeUnitPrice(_apus);
                TrackPieceBudgetRowVariables(item);
                // Weight is volume times density plus the Fe total, with negatives clamped to
                // zero. A volume of 1.2 at density 2500 plus 80 of Fe gives 3080.
                item.SimulatedWeightKg = Math.Max(0.0, item.VolumenTotal) * concreteDensity + Math.Max(0.0, item.FeTotal);
            }

            RefreshPieceBudgetViews();
        }
    }
}
