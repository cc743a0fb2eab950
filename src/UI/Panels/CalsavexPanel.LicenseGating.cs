/*
 * Keeps the panel's controls in line with the data it holds and with whether the cloud license
 * allows the full workspace. The grid handlers clear the grid selection, the viewport highlights,
 * the Rhino selection and the advance state together. The Update*ExportButtons methods recompute
 * each tab's buttons from the shared result collections (_lastResults, _insTable, _armTable,
 * _armSummaryTable, _advanceItems, _costItems). RestoreTrustedLicenseStateFromCache can set
 * _cloudLicenseValidatedThisSession, so it has to run before ApplyCloudLicenseGating for a cached
 * validation to count. The gating sets _cloudLicenseGateActive and _cloudLicenseGateReason and
 * switches placeholder mode, and the Config tab is then rendered from that same state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Net.Http;
using System.Windows.Input;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.VariantTypes;
using DocumentFormat.OpenXml.Wordprocessing;
using OxWorkbook = DocumentFormat.OpenXml.Spreadsheet.Workbook;
using OxSheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using OxSheets = DocumentFormat.OpenXml.Spreadsheet.Sheets;
using OxRow = DocumentFormat.OpenXml.Spreadsheet.Row;
using OxCell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using OxRun = DocumentFormat.OpenXml.Spreadsheet.Run;
using OxText = DocumentFormat.OpenXml.Spreadsheet.Text;
using OxCellValue = DocumentFormat.OpenXml.Spreadsheet.CellValues;
using NorviLin.UI.Models;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Apu;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Ui;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Gumball;
using WinForms = System.Windows.Forms;
using WinDrawing = System.Drawing;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaApplication = System.Windows.Application;
using MediaPenLineCap = System.Windows.Media.PenLineCap;
using MediaSweepDirection = System.Windows.Media.SweepDirection;
using MediaFontFamily = System.Windows.Media.FontFamily;
using RhinoObject = Rhino.DocObjects.RhinoObject;
using RhinoSystem = Rhino.RhinoSystem;
using NorviLin.UI.Panels;
using DrawingMedia = System.Windows.Media;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Collects the distinct Marca values of the selected cells, counting only cells in the
        /// marca column, so a row contributes only if its marca cell itself is selected. The set
        /// ignores case, so "A1" and "a1" are stored once.
        /// </summary>
        private HashSet<string> GetSelectedArmMarcas()
        {
            var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var cellInfo in ArmGrid.SelectedCells)
            {
                // The header object is run through SpanishHeader, and the marca check is made on
                // that result rather than on the raw header.
                var header = SpanishHeader(cellInfo.Column?.Header);
                if (!IsArmMarcaHeader(header))
                    continue;

                // Any item that is not a DataRowView is skipped, because the value is read by
                // column name from its DataRow.
                if (cellInfo.Item is not DataRowView rowView)
                    continue;

                if (!rowView.Row.Table.Columns.Contains("Marca"))
                    continue;

                // Convert.ToString turns DBNull into an empty string, so empty cells fall out at
                // the whitespace check below.
                var value = Convert.ToString(rowView.Row["Marca"], CultureInfo.CurrentCulture) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(value))
                    selected.Add(value);
            }

            return selected;
        }

        /// <summary>
        /// Both comparisons ignore case, so any casing of the word matches, while a null header
        /// never does.
        /// </summary>
        private static bool IsArmMarcaHeader(string? header)
        {
            return string.Equals(header, "MARCA", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(header, "Marca", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Escape clears everything tied to the current advance selection: grid rows and cells,
        /// viewport highlights, the Rhino selection and the advance detail state. Other keys return
        /// at once and keep their default handling.
        /// </summary>
        private void OnAdvanceGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            AdvanceGrid.SelectedItems.Clear();
            AdvanceGrid.SelectedCells.Clear();
            AdvanceGrid.SelectedItem = null;
            UpdateHighlightsByIds(Array.Empty<Guid>());
            ClearRhinoSelection();
            UpdateAdvanceState(null, null);
            // Marking the key as handled keeps Escape from travelling on to other handlers once
            // the selection has been cleared.
            e.Handled = true;
        }

        /// <summary>
        /// A press whose source is not a grid cell, such as empty grid space, clears the selection
        /// the same way Escape does. The event is not marked handled, so the click still goes on to
        /// normal processing.
        /// </summary>
        private void OnAdvanceGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsClickOnDataGridCell(e.OriginalSource))
                return;

            AdvanceGrid.SelectedItems.Clear();
            AdvanceGrid.SelectedCells.Clear();
            AdvanceGrid.SelectedItem = null;

            UpdateHighlightsByIds(Array.Empty<Guid>());
            ClearRhinoSelection();
            UpdateAdvanceState(null, null);
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected item is not an
        /// ObjectTypeOption.
        /// </summary>
        private Rhino.DocObjects.ObjectType? GetSelectedObjectType()
        {
            return (ObjectTypeComboBox.SelectedItem as ObjectTypeOption)?.Type;
        }

        private string? GetSelectedLayerPath()
        {
            // Returns null whenever SelectedValue is not a string, including when no layer is
            // chosen.
            return LayerComboBox.SelectedValue as string;
        }

        /// <summary>
        /// Search, Clear and the grid simply follow the flag. Select, weight, isolate and refresh
        /// also need at least one result, so with no results they stay disabled even when the UI is
        /// enabled.
        /// </summary>
        private void ToggleUi(bool enabled)
        {
            SearchButton.IsEnabled = enabled;
            ClearButton.IsEnabled = enabled;
            ResultsGrid.IsEnabled = enabled;
            SelectButton.IsEnabled = enabled && _lastResults.Count > 0;
            WeightButton.IsEnabled = enabled && _lastResults.Count > 0;
            ObjIsolateButton.IsEnabled = enabled && _lastResults.Count > 0;
            ObjRefreshButton.IsEnabled = enabled && _lastResults.Count > 0;
            // Export buttons are recomputed from the data rather than from the flag.
            UpdateObjExportButtons();
        }

        private void UpdateHighlights(IReadOnlyList<ObjectInfoDto> selectedDtos)
        {
            // The selected DTOs are expanded into the full set of ids to highlight before being
            // applied.
            var highlightIds = ExpandObjSelectionIds(selectedDtos);

            UpdateHighlightsByIds(highlightIds);
        }

        /// <summary>
        /// Blank input becomes null and anything else is trimmed, for example "  x " becomes "x".
        /// </summary>
        private static string? NormalizeFilter(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Splits on ';', trims each part, drops blanks and removes case-insensitive duplicates,
        /// keeping the first spelling. For example, "ins; INS ;X" gives ["ins","X"]. Blank input
        /// gives the default ["INS"].
        /// </summary>
        private static IReadOnlyList<string> ParseInsFilters(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new[] { "INS" };
            }

            var filters = value
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A "*" anywhere overrides every other entry, so "INS;*" gives just ["*"].
            if (filters.Any(part => string.Equals(part, "*", StringComparison.OrdinalIgnoreCase)))
            {
                return new[] { "*" };
            }

            // The list is only empty when every part was whitespace, for example "; ;", and that
            // input also falls back to "INS".
            return filters.Count > 0 ? filters : new[] { "INS" };
        }

        /// <summary>
        /// Works like ParseInsFilters but defaults to "ARM". For example, "arm;*" gives ["*"] and
        /// ";;" gives ["ARM"].
        /// </summary>
        private static IReadOnlyList<string> ParseArmFilters(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new[] { "ARM" };
            }

            var filters = value
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (filters.Any(part => string.Equals(part, "*", StringComparison.OrdinalIgnoreCase)))
            {
                return new[] { "*" };
            }

            return filters.Count > 0 ? filters : new[] { "ARM" };
        }

        /// <summary>
        /// Returns early when the progress bar element is null, so the method can be called without
        /// it. Busy shows an indeterminate bar, and idle collapses it.
        /// </summary>
        private void SetInsProgress(bool isBusy)
        {
            if (InsProgressBar == null)
                return;

            InsProgressBar.IsIndeterminate = isBusy;
            InsProgressBar.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;

            // Invoke is synchronous, so it returns only after queued work at higher priority than
            // Background, such as layout and render, has run. This lets the bar appear before the
            // caller's synchronous work continues.
            if (isBusy)
            {
                // Forzar repintado rápido para animación visual.
                InsProgressBar.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void SetArmProgress(bool isBusy)
        {
            // Same pattern as SetInsProgress, applied to the ARM tab's bar.
            if (ArmProgressBar == null)
                return;

            ArmProgressBar.IsIndeterminate = isBusy;
            ArmProgressBar.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;

            if (isBusy)
            {
                // Forzar repintado rápido para animación visual.
                ArmProgressBar.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Drawing, sheet export and summarize need object results. Export-all is enabled if any
        /// tab has data.
        /// </summary>
        private void UpdateObjExportButtons()
        {
            var hasObjects = _lastResults.Count > 0;
            var hasIns = _insTable != null && _insTable.Rows.Count > 0;
            var hasAdvance = _advanceItems.Count > 0;
            var hasCosteo = _costItems.Count > 0;
            var hasArm = _armTable != null && _armTable.Rows.Count > 0;
            var hasObjSummary = HasObjSummaryRows();

            ObjDrawingButton.IsEnabled = hasObjects;
            ObjExportSheetButton.IsEnabled = hasObjects;
            ObjExportAllButton.IsEnabled = hasObjects || hasIns || hasAdvance || hasCosteo || hasArm;
            ObjSummarizeButton.IsEnabled = hasObjects;
            // Unsummarize also needs either a saved snapshot or summary rows already in the
            // results, so there is something to undo.
            ObjUnsummarizeButton.IsEnabled = hasObjects && (_objSummarySnapshot != null || hasObjSummary);
        }

        /// <summary>
        /// For these buttons, ARM data counts when either the detail table or the summary table has
        /// rows.
        /// </summary>
        private void UpdateInsExportButtons()
        {
            var hasIns = _insTable != null && _insTable.Rows.Count > 0;
            var hasAdvance = _advanceItems.Count > 0;
            var hasCosteo = _costItems.Count > 0;
            var hasArm = (_armTable != null && _armTable.Rows.Count > 0) || (_armSummaryTable != null && _armSummaryTable.Rows.Count > 0);
            InsDrawingButton.IsEnabled = hasIns;
            InsDrawingFormButton.IsEnabled = hasIns;
            InsExportSheetButton.IsEnabled = hasIns;
            InsExportAllButton.IsEnabled = hasIns || _lastResults.Count > 0 || hasAdvance || hasCosteo || hasArm;
        }

        private void UpdateArmExportButtons()
        {
            var hasArm = (_armTable != null && _armTable.Rows.Count > 0) || (_armSummaryTable != null && _armSummaryTable.Rows.Count > 0);
            var hasObjects = _lastResults.Count > 0;
            var hasIns = _insTable != null && _insTable.Rows.Count > 0;
            var hasAdvance = _advanceItems.Count > 0;
            var hasCosteo = _costItems.Count > 0;
            ArmExportSheetButton.IsEnabled = hasArm;
            ArmExportAllButton.IsEnabled = hasArm || hasObjects || hasIns || hasAdvance || hasCosteo;
            ArmDrawingButton.IsEnabled = hasArm;
            ArmDrawingFormButton.IsEnabled = hasArm;
            // Father matching is also offered when candidates exist, even if neither ARM table has
            // rows.
            ArmMatchFatherButton.IsEnabled = hasArm || _armCandidateMap.Count > 0;
        }

        private void UpdateAdvanceExportButtons()
        {
            var hasAdvance = _advanceItems.Count > 0;
            var hasIns = _insTable != null && _insTable.Rows.Count > 0;
            var hasCosteo = _costItems.Count > 0;
            var hasArm = (_armTable != null && _armTable.Rows.Count > 0) || (_armSummaryTable != null && _armSummaryTable.Rows.Count > 0);
            AdvanceExport3dButton.IsEnabled = hasAdvance;
            AdvanceExportSheetButton.IsEnabled = hasAdvance;
            AdvanceExportAllButton.IsEnabled = hasAdvance || _lastResults.Count > 0 || hasIns || hasCosteo || hasArm;
        }

        /// <summary>
        /// Recomputes each advance item's 3D-export flag against the current active document, so
        /// the flags follow whichever document is active now.
        /// </summary>
        private void RefreshAdvanceModel3dAvailability()
        {
            var doc = RhinoDoc.ActiveDoc;
            foreach (var item in _advanceItems)
            {
                item.HasModel3dExport = TrackingSyncExportService.HasPieceModelExport(doc, item.Id);
            }
        }

        /// <summary>
        /// Apart from toggling buttons, each call also refreshes the AI panel data and reloads the
        /// APU panel from the active document.
        /// </summary>
        private void UpdateCostExportButtons()
        {
            var hasCosteo = _costItems.Count > 0;
            var hasIns = _insTable != null && _insTable.Rows.Count > 0;
            var hasAdvance = _advanceItems.Count > 0;
            var hasObjects = _lastResults.Count > 0;
            var hasArm = (_armTable != null && _armTable.Rows.Count > 0) || (_armSummaryTable != null && _armSummaryTable.Rows.Count > 0);
            CostExportSheetButton.IsEnabled = hasCosteo;
            CostExportAllButton.IsEnabled = hasCosteo || hasObjects || hasIns || hasAdvance || hasArm;
            // The AI action needs cost items and also an inactive license gate.
            CostAiButton.IsEnabled = hasCosteo && !_cloudLicenseGateActive;
            CostSummarizeButton.IsEnabled = hasCosteo;
            // Unlike the other cost buttons, unsummarize does not require cost items, only a
            // snapshot or summary rows.
            CostUnsummarizeButton.IsEnabled = _costSummarySnapshot != null || HasCostSummaryRows();
            UpdateCosteoAiPanelData();
            ApuPanelControl?.LoadFromDocument(RhinoDoc.ActiveDoc);
        }

        /// <summary>
        /// The gate is open only when the stored session has a refresh token, the license was
        /// validated in this panel session and the last saved state is active. If any of these
        /// fails, the panel drops into placeholder mode.
        /// </summary>
        private void ApplyCloudLicenseGating()
        {
            var session = CalsavexCloudSettingsService.GetSession();
            var (isActive, status) = CalsavexCloudSettingsService.GetLastLicenseState();
            var features = CalsavexCloudSettingsService.GetFeatureAccess();
            var hasUsableSession = session != null && !string.IsNullOrWhiteSpace(session.RefreshToken);
            var isVerified = _cloudLicenseValidatedThisSession && isActive;

            _cloudLicenseGateActive = !hasUsableSession || !isVerified;
            // The reason follows the order of the checks. For example, a usable, validated session
            // whose saved state is inactive with status "suspended" yields the "no está activa
            // (suspended)" text.
            _cloudLicenseGateReason = !hasUsableSession
                ? "No hay una sesión utilizable de CalsavexCloudLogin para este panel."
                : !_cloudLicenseValidatedThisSession
                    ? "La sesión fue detectada, pero la licencia NorviLin todavía no se ha validado en esta sesión."
                    : !isActive
                        ? $"La licencia NorviLin no está activa ({(string.IsNullOrWhiteSpace(status) ? "sin estado" : status)})."
                        : string.Empty;

            if (_cloudLicenseGateActive)
            {
                ApplyPlaceholderMode();
                ApuPanelControl?.SetCloudWorkspaceAvailability(false, _cloudLicenseGateReason);
                if (CostAiButton != null)
                {
                    CostAiButton.IsEnabled = false;
                }

                // A status of "suspended" gives the suffix " (suspended)". A blank status adds
                // nothing.
                var reasonSuffix = string.IsNullOrWhiteSpace(status) ? string.Empty : $" ({status})";
                // The status line tells a missing or incomplete session apart from an inactive
                // license, and the cost tab mirrors it.
                StatusTextBlock.Text = hasUsableSession
                    ? $"Calsavex Cloud: licencia inactiva. Solo Config. disponible{reasonSuffix}."
                    : "Calsavex Cloud: sesion incompleta o no iniciada. Revisa Config.";
                CostStatusTextBlock.Text = StatusTextBlock.Text;
            }
            else
            {
                // Leaving placeholder mode re-enables the cloud workspace in the APU panel and
                // brings back the hidden tabs.
                RestoreFromPlaceholderMode();
                ApuPanelControl?.SetCloudWorkspaceAvailability(true, null);
                ShowCloudWorkspaceTabs();
                if (AdvanceExport3dButton != null)
                {
                    // 3D export still needs advance items, but the drawing-form buttons are
                    // enabled here whether or not INS or ARM data exist.
                    AdvanceExport3dButton.IsEnabled = _advanceItems.Count > 0;
                }

                if (InsDrawingFormButton != null)
                {
                    InsDrawingFormButton.IsEnabled = true;
                }

                if (ArmDrawingFormButton != null)
                {
                    ArmDrawingFormButton.IsEnabled = true;
                }

                if (CostAiButton != null)
                {
                    CostAiButton.IsEnabled = _costItems.Count > 0;
                }

                StatusTextBlock.Text = isActive
                    ? "Calsavex Cloud: sesion y licencia activas."
                    : "Calsavex Cloud: sesion activa.";
                CostStatusTextBlock.Text = StatusTextBlock.Text;
            }

            // Both branches finish by showing the Config tab and refreshing its summary, so
            // settings stay reachable while the gate is active.
            EnsureConfigTabVisible();
            UpdateConfigCloudSummary();
        }

        /// <summary>
        /// Makes the tabs visible one at a time, skipping any that are null. The advance tab is
        /// looked up by its header text.
        /// </summary>
        private void ShowCloudWorkspaceTabs()
        {
            if (ProduccionTab != null)
            {
                ProduccionTab.Visibility = Visibility.Visible;
            }

            if (ApuTab != null)
            {
                ApuTab.Visibility = Visibility.Visible;
            }

            if (ApuPresupuestoTab != null)
            {
                ApuPresupuestoTab.Visibility = Visibility.Visible;
            }

            if (ApuResumenTab != null)
            {
                ApuResumenTab.Visibility = Visibility.Visible;
            }

            var avanceTab = FindTabByHeader("Avance");
            if (avanceTab != null)
            {
                avanceTab.Visibility = Visibility.Visible;
            }

            // If Config is the current tab, selection moves to the first non-null tab in the order
            // production, APU, budget, summary, so the user lands in the restored workspace.
            if (MainTabControl != null && ReferenceEquals(MainTabControl.SelectedItem, ConfigTab))
            {
                MainTabControl.SelectedItem = ProduccionTab ?? ApuTab ?? ApuPresupuestoTab ?? (object?)ApuResumenTab;
            }
        }

        private void EnsureConfigTabVisible()
        {
            if (ConfigTab != null)
            {
                ConfigTab.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Joins email, display name, refresh token and, only when there is no refresh token, the
        /// access token, using '|'. For example, Email "a", DisplayName "b" and RefreshToken "r"
        /// give "a|b|r|". A null session gives an empty fingerprint, which the cache check treats
        /// as no match.
        /// </summary>
        private static string BuildSessionFingerprint(CalsavexCloudSession? session)
        {
            if (session == null)
            {
                return string.Empty;
            }

            return string.Join("|",
                session.Email ?? string.Empty,
                session.DisplayName ?? string.Empty,
                session.RefreshToken ?? string.Empty,
                string.IsNullOrWhiteSpace(session.RefreshToken) ? session.AccessToken ?? string.Empty : string.Empty);
        }

        /// <summary>
        /// Needs a non-blank access token that expires more than one minute from now. A token due
        /// to expire in 30 seconds is refused.
        /// </summary>
        private static bool CanUseSessionForOnlineCloud(CalsavexCloudSession? session)
        {
            return session != null &&
                   !string.IsNullOrWhiteSpace(session.AccessToken) &&
                   session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1);
        }

        /// <summary>
        /// Checks the same conditions as CanUseSessionForOnlineCloud, in the same order, and
        /// returns the first message that applies. The final message covers a session that passes
        /// all of them.
        /// </summary>
        private static string GetOnlineCloudSessionUnavailableMessage(CalsavexCloudSession? session)
        {
            if (session == null)
            {
                return "No hay sesión de CalsavexCloudLogin disponible para validar NorviLin.";
            }

            if (string.IsNullOrWhiteSpace(session.AccessToken))
            {
                return "La sesión de CalsavexCloudLogin no entregó un access token utilizable para NorviLin.";
            }

            if (session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                return "La sesión de CalsavexCloudLogin expiró. Abre CalsavexCloudLogin y renueva la autenticación para recuperar sincronización cloud.";
            }

            return "La sesión de CalsavexCloudLogin no está lista para sincronización cloud.";
        }

        /// <summary>
        /// Compares the cached validation with the current session's fingerprint. If they do not
        /// match, or the cache is outside its trust window, the validated flag is set false, which
        /// also clears any earlier validation.
        /// </summary>
        private void RestoreTrustedLicenseStateFromCache(CalsavexCloudSession? session)
        {
            var cache = CalsavexCloudSettingsService.GetCachedLicenseValidationState();
            var expectedFingerprint = BuildSessionFingerprint(session);
            var cacheMatchesSession = !string.IsNullOrWhiteSpace(expectedFingerprint) &&
                string.Equals(cache.SessionFingerprint, expectedFingerprint, StringComparison.Ordinal);

            _cloudLicenseValidatedThisSession = cacheMatchesSession && cache.IsTrustedNow;
            if (!cacheMatchesSession || !cache.IsTrustedNow)
            {
                return;
            }

            _cloudLicenseLastErrorMessage = string.Empty;
            // On a match, the cached result is saved as the last license state so that
            // ApplyCloudLicenseGating reads it. The last error is cleared and the gate reason is
            // set to describe the cached outcome.
            CalsavexCloudSettingsService.SaveLastLicenseState(cache.IsActive, cache.Status);
            _cloudLicenseGateReason = cache.IsActive
                ? "Licencia NorviLin validada localmente dentro de la ventana de confianza."
                : $"La última validación local indica licencia no activa ({(string.IsNullOrWhiteSpace(cache.Status) ? "sin estado" : cache.Status)}).";
        }

        /// <summary>
        /// Builds a display model from the stored session and translates each text into the current
        /// UI language. The license part is then filled from the saved state and the validation
        /// cache.
        /// </summary>
        private void UpdateConfigCloudSummary()
        {
            var session = CalsavexCloudSettingsService.GetSession();
            var uiLanguage = _currentUiLanguage;
            var model = HelperConector.BuildConfigState(session);
            var (isActive, status) = CalsavexCloudSettingsService.GetLastLicenseState();
            var licenseCache = CalsavexCloudSettingsService.GetCachedLicenseValidationState();

            if (ConfigCloudUserNameTextBlock != null)
            {
                ConfigCloudUserNameTextBlock.Text = UiLocalizationService.Translate(model.UserName, uiLanguage);
            }

            if (ConfigCloudUserEmailTextBlock != null)
            {
                ConfigCloudUserEmailTextBlock.Text = UiLocalizationService.Translate(model.UserEmail, uiLanguage);
            }

            if (ConfigCloudStatusTextBlock != null)
            {
                ConfigCloudStatusTextBlock.Text = UiLocalizationService.Translate(model.StatusBadge, uiLanguage);
            }

            if (ConfigCloudStatusBadgeBorder != null)
            {
                // The badge shows success only when the session is connected and neither degraded
                // nor expired. Every other case shows a warning.
                if (model.IsConnected && !model.IsSessionDegraded && !model.IsSessionExpired)
                {
                    ApplyBadgeState(ConfigCloudStatusBadgeBorder, ConfigCloudStatusTextBlock, "success");
                }
                else
                {
                    ApplyBadgeState(ConfigCloudStatusBadgeBorder, ConfigCloudStatusTextBlock, "warning");
                }
            }

            if (ConfigCloudFeaturesTextBlock != null)
            {
                ConfigCloudFeaturesTextBlock.Text = UiLocalizationService.Translate(model.Instructions, uiLanguage);
            }

            if (ApiSettingsButton != null)
            {
                ApiSettingsButton.Content = UiLocalizationService.Translate(model.ButtonLabel, uiLanguage);
            }

            if (ConfigCloudFooterStatusTextBlock != null)
            {
                ConfigCloudFooterStatusTextBlock.Text = UiLocalizationService.Translate(model.FooterStatus, uiLanguage);
            }

            UpdateConfigLicenseSummaryFromCache(isActive, status, licenseCache);
        }

        /// <summary>
        /// The texts follow one precedence: active, then error, then validation in progress, then
        /// pending. A blank status is shown as "not_validated".
        /// </summary>
        private void UpdateConfigLicenseSummaryFromCache(bool isActive, string? status, CalsavexCloudSettingsService.CachedLicenseValidationState cache)
        {
            var uiLanguage = _currentUiLanguage;
            var normalizedStatus = string.IsNullOrWhiteSpace(status) ? "not_validated" : status.Trim();
            var session = CalsavexCloudSettingsService.GetSession();
            var hasSession = session != null;
            // A refresh in flight only counts as validation in progress when a session exists.
            var validationInProgress = hasSession && _isConfigCloudRefreshInFlight;
            // An error is shown only when the license is inactive, no refresh is in flight and an
            // error message is stored. For example, an inactive license with a refresh in flight
            // shows "validando" with the info badge, even if an older error is stored.
            var hasError = !isActive && !validationInProgress && !string.IsNullOrWhiteSpace(_cloudLicenseLastErrorMessage);
            // The trust-window text appears only while the cache is trusted and has an end time,
            // formatted in local time.
            var validationWindowText = cache.IsTrustedNow && cache.TrustedUntilUtc.HasValue
                ? $"Validación local vigente hasta {cache.TrustedUntilUtc.Value.LocalDateTime:g}."
                : "Sin ventana local vigente.";
            var planText = isActive
                ? "Licencia activa"
                : hasError
                    ? "Error validando licencia"
                    : validationInProgress
                        ? "Licencia en validación"
                        : "Licencia pendiente";

            var subtitleText = isActive
                ? $"Estado guardado: {normalizedStatus}."
                : hasError
                    ? _cloudLicenseLastErrorMessage
                    : validationInProgress
                        ? "Sesión detectada. Esperando validación remota de licencia en la sesión actual."
                        : $"Último estado conocido: {normalizedStatus}.";
            // For an inactive, error-free state, the gate reason is preferred over the window text
            // when it is set.
            var metaText = isActive
                ? validationWindowText
                : hasError
                    ? "La sesión está conectada, pero la validación remota del servicio NorviLin falló."
                    : !string.IsNullOrWhiteSpace(_cloudLicenseGateReason)
                        ? _cloudLicenseGateReason
                        : validationWindowText;

            if (ConfigLicenseStatusTextBlock != null)
            {
                ConfigLicenseStatusTextBlock.Text = UiLocalizationService.Translate(
                    isActive ? "Licencia: activa" : hasError ? "Licencia: error" : validationInProgress ? "Licencia: validando" : "Licencia: no validada",
                    uiLanguage);
            }

            if (ConfigLicensePlanTextBlock != null)
            {
                ConfigLicensePlanTextBlock.Text = UiLocalizationService.Translate(planText, uiLanguage);
            }

            if (ConfigLicenseDetailTextBlock != null)
            {
                ConfigLicenseDetailTextBlock.Text = UiLocalizationService.Translate(subtitleText, uiLanguage);
            }

            if (ConfigLicenseMetaTextBlock != null)
            {
                ConfigLicenseMetaTextBlock.Text = UiLocalizationService.Translate(
                    metaText,
                    uiLanguage);
            }

            // Badge order: success when active, info while validating, error on failure, and
            // warning otherwise. Because hasError excludes validation in progress, the info and
            // error cases cannot overlap.
            if (ConfigLicenseStatusBadgeBorder != null)
            {
                if (isActive)
                {
                    ApplyBadgeState(ConfigLicenseStatusBadgeBorder, ConfigLicenseStatusTextBlock, "success");
                }
                else if (validationInProgress)
                {
                    ApplyBadgeState(ConfigLicenseStatusBadgeBorder, ConfigLicenseStatusTextBlock, "info");
                }
                else if (hasError)
                {
                    ApplyBadgeState(ConfigLicenseStatusBadgeBorder, ConfigLicenseStatusTextBlock, "error");
                }
                else
                {
                    ApplyBadgeState(ConfigLicenseStatusBadgeBorder, ConfigLicenseStatusTextBlock, "warning");
                }
            }
        }

        /// <summary>
        /// Updates the footer and license meta texts during a validation. The panel status line,
        /// and the cost tab's copy of it, change only when a non-blank status is passed.
        /// </summary>
        private void SetCloudValidationProgressUi(string footerStatus, string licenseMeta, string? panelStatus = null)
        {
            if (ConfigCloudFooterStatusTextBlock != null)
            {
                ConfigCloudFooterStatusTextBlock.Text = UiLocalizationService.Translate(footerStatus, _currentUiLanguage);
            }

            if (ConfigLicenseMetaTextBlock != null)
            {
                ConfigLicenseMetaTextBlock.Text = UiLocalizationService.Translate(licenseMeta, _currentUiLanguage);
            }

            if (!string.IsNullOrWhiteSpace(panelStatus))
            {
                StatusTextBlock.Text = UiLocalizationService.Translate(panelStatus, _currentUiLanguage);
                CostStatusTextBlock.Text = StatusTextBlock.Text;
            }
        }
    }
}
