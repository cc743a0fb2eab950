/*
 * Drives the license block of the configuration tab, plus import, tab-layout, selection-merge and
 * number-parsing helpers of the same panel. RefreshConfigLicenseSummaryAsync reads the stored
 * cloud session and asks the license service to authorize and sync feature access. It caches the
 * result together with a fingerprint of the session. When the session cannot go online or the
 * request throws, it falls back to a cached validation that is still trusted and matches that
 * fingerprint. Each branch sets _cloudLicenseValidatedThisSession before calling
 * ApplyCloudLicenseGating, so gating always reads the flag just written.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorviLin.Core.Dto;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Ui;
using Rhino;
using Rhino.DocObjects;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel
{
    /// <summary>
    /// Runs one validation at a time: a call made while another is pending returns at once and does
    /// not wait for it. It ends in one of four ways: no session, a session that cannot be used
    /// online, an online answer (licensed or not), or an exception. Both failure branches keep the
    /// license only when the cached state is trusted now and carries the same session fingerprint.
    /// </summary>
    private async Task RefreshConfigLicenseSummaryAsync()
    {
        // The guard is cleared only in the finally block, so a run that throws or returns early
        // still releases it.
        if (_isConfigCloudRefreshInFlight)
        {
            return;
        }

        _isConfigCloudRefreshInFlight = true;

        try
        {
            // The button stays disabled for the whole run and is re-enabled in finally, including
            // after the early returns.
            if (ConfigLicenseRefreshButton is not null)
            {
                ConfigLicenseRefreshButton.IsEnabled = false;
            }

            CalsavexCloudSession? session = CalsavexCloudSettingsService.GetSession();
            // The fingerprint is built once from the session read here. It is stored with the
            // cache on success and compared with the cached fingerprint when the check cannot run
            // online.
            string sessionFingerprint = BuildSessionFingerprint(session);
            RestoreTrustedLicenseStateFromCache(session);
            // Gating is recomputed right after the cache restore, so the panel reflects the cached
            // state while the online check runs.
            ApplyCloudLicenseGating();
            SetCloudValidationProgressUi(
                "Validando licencia NorviLin...",
                "Consultando autorización y permisos del servicio NorviLin.",
                "Calsavex Cloud: validando licencia NorviLin...");

            // With no session the cache is cleared but asked to preserve the last known state, and
            // feature access is dropped. The flag is set to false before gating is reapplied.
            if (session is null)
            {
                UpdateConfigLicenseUnavailable("Inicia sesión en CalsavexCloudLogin para validar la licencia.");
                _cloudLicenseValidatedThisSession = false;
                CalsavexCloudSettingsService.ClearLicenseValidationCache(preserveLastKnown: true);
                CalsavexCloudSettingsService.ClearFeatureAccess();
                ApplyCloudLicenseGating();
                return;
            }

            // A session exists but cannot be used online. Feature access is cleared here even on
            // the path that keeps the cached license.
            if (!CanUseSessionForOnlineCloud(session))
            {
                string sessionUnavailableMessage = GetOnlineCloudSessionUnavailableMessage(session);
                CalsavexCloudSettingsService.CachedLicenseValidationState cachedState =
                    CalsavexCloudSettingsService.GetCachedLicenseValidationState();
                _cloudLicenseLastErrorMessage = sessionUnavailableMessage;
                CalsavexCloudSettingsService.ClearFeatureAccess();

                // A cached validation counts only for the same session. The ordinal comparison
                // rejects a fingerprint that differs in any character, including case.
                if (cachedState.IsTrustedNow &&
                    string.Equals(cachedState.SessionFingerprint, sessionFingerprint, StringComparison.Ordinal))
                {
                    _cloudLicenseValidatedThisSession = true;
                    CalsavexCloudSettingsService.SaveLastLicenseState(cachedState.IsActive, cachedState.Status);
                    ApplyCloudLicenseGating();
                    UpdateConfigLicenseUnavailable(
                        "Se mantiene la validación local vigente. " + sessionUnavailableMessage);
                    // TrustedUntilUtc is nullable; when it is null, the interpolated date is
                    // simply empty.
                    SetCloudValidationProgressUi(
                        "Sesion CalsavexCloudLogin vencida. Se mantiene licencia local.",
                        $"Sin validación online hasta renovar CalsavexCloudLogin. Licencia local vigente hasta {cachedState.TrustedUntilUtc?.LocalDateTime:g}.",
                        "Calsavex Cloud: sesion vencida. Usando licencia local.");
                    return;
                }

                _cloudLicenseValidatedThisSession = false;
                ApplyCloudLicenseGating();
                UpdateConfigLicenseUnavailable(sessionUnavailableMessage);
                SetCloudValidationProgressUi(
                    "Sesion CalsavexCloudLogin vencida.",
                    sessionUnavailableMessage,
                    "Calsavex Cloud: sesion vencida. Renueva CalsavexCloudLogin.");
                return;
            }

            // CancellationToken.None means neither call can be cancelled from here.
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            // Any exception from the two awaited calls goes to the catch block.
            CalsavexCloudLicenseService service = new("norvilin");
            (_, CalsavexCloudMyService authorizedService) =
                await service.EnsureAuthorizedServiceAsync(CancellationToken.None).ConfigureAwait(true);
            await service.SyncFeatureAccessAsync(CancellationToken.None).ConfigureAwait(true);
            CalsavexCloudServiceLicense license = authorizedService.License;

            // A missing device list counts as 0 and a missing limit prints "n/a". For example, two
            // device IDs with no limit give "Dispositivos: 2/n/a".
            int activeDevices = license.ActiveDeviceIds?.Count ?? 0;
            string deviceLimit = license.DeviceLimit?.ToString() ?? "n/a";
            // A blank status defaults to "active", but licensed comes from the Licensed flag and
            // not from this text. The panel can therefore show "inactiva" with status "active".
            string status = string.IsNullOrWhiteSpace(license.LicenseStatus)
                ? "active"
                : license.LicenseStatus.Trim();
            bool licensed = license.Licensed;

            // The flag means validation finished online, not that the license is active. The cache
            // is saved even when licensed is false.
            _cloudLicenseValidatedThisSession = true;
            _cloudLicenseLastErrorMessage = string.Empty;
            CalsavexCloudSettingsService.SaveLicenseValidationCache(
                licensed,
                status,
                sessionFingerprint,
                session.Email,
                DateTimeOffset.UtcNow);
            ApplyCloudLicenseGating();
            SetCloudValidationProgressUi(
                licensed ? "Licencia NorviLin validada." : $"Licencia NorviLin no activa ({status}).",
                licensed
                    ? $"Licencia validada para '{authorizedService.ServiceId}'."
                    : $"La cuenta se autenticó, pero el servicio '{authorizedService.ServiceId}' no quedó habilitado con estado activo.",
                licensed
                    ? "Calsavex Cloud: licencia NorviLin validada y panel habilitado."
                    : $"Calsavex Cloud: licencia NorviLin no activa ({status}).");

            // Each label goes through Translate with the current UI language. Interpolated text is
            // passed in whole, so the service, status and device values are part of the string
            // being translated.
            if (ConfigLicenseStatusTextBlock is not null)
            {
                ConfigLicenseStatusTextBlock.Text =
                    UiLocalizationService.Translate(licensed ? "Licencia: activa" : "Licencia: inactiva", _currentUiLanguage);
            }

            if (ConfigLicensePlanTextBlock is not null)
            {
                ConfigLicensePlanTextBlock.Text =
                    UiLocalizationService.Translate($"Servicio: {authorizedService.Name}", _currentUiLanguage);
            }

            if (ConfigLicenseDetailTextBlock is not null)
            {
                ConfigLicenseDetailTextBlock.Text =
                    UiLocalizationService.Translate($"Status: {status} | Dispositivos: {activeDevices}/{deviceLimit}", _currentUiLanguage);
            }

            if (ConfigLicenseMetaTextBlock is not null)
            {
                ConfigLicenseMetaTextBlock.Text =
                    UiLocalizationService.Translate($"Licencia validada para '{authorizedService.ServiceId}'.", _currentUiLanguage);
            }

            // The first brush set marks a licensed badge and the second an unlicensed one. The
            // text colour changes only when the status text block exists.
            if (ConfigLicenseStatusBadgeBorder is not null)
            {
                if (licensed)
                {
                    ConfigLicenseStatusBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(31, 45, 38));
                    ConfigLicenseStatusBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(47, 90, 70));
                    if (ConfigLicenseStatusTextBlock is not null)
                    {
                        ConfigLicenseStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(102, 229, 163));
                    }
                }
                else
                {
                    ConfigLicenseStatusBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(56, 47, 24));
                    ConfigLicenseStatusBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(130, 106, 50));
                    if (ConfigLicenseStatusTextBlock is not null)
                    {
                        ConfigLicenseStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(242, 211, 133));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The UI gets the normalized message, while the Rhino command line gets the full
            // exception text.
            string readableMessage = NormalizeLicenseErrorMessage(ex.Message);
            RhinoApp.WriteLine($"[NorviLin][CloudLicense] Validación fallida: {ex}");
            CalsavexCloudSettingsService.CachedLicenseValidationState cachedState =
                CalsavexCloudSettingsService.GetCachedLicenseValidationState();
            // session is scoped to the try block, so the fingerprint is rebuilt here from a fresh
            // GetSession call.
            if (cachedState.IsTrustedNow &&
                string.Equals(
                    cachedState.SessionFingerprint,
                    BuildSessionFingerprint(CalsavexCloudSettingsService.GetSession()),
                    StringComparison.Ordinal))
            {
                _cloudLicenseValidatedThisSession = true;
                _cloudLicenseLastErrorMessage = readableMessage;
                CalsavexCloudSettingsService.SaveLastLicenseState(
                    cachedState.IsActive,
                    cachedState.Status);
                ApplyCloudLicenseGating();
                UpdateConfigLicenseUnavailable(
                    "No se pudo revalidar online, pero se mantiene la validación local vigente. Detalle: " + readableMessage);
                SetCloudValidationProgressUi(
                    "Validación online pendiente. Se mantiene licencia local.",
                    $"No fue posible revalidar online. Se conserva la licencia local hasta {cachedState.TrustedUntilUtc?.LocalDateTime:g}.",
                    "Calsavex Cloud: usando licencia local vigente. Error online: " + readableMessage);
                return;
            }

            // With no trusted cache the whole cache is cleared, without preserving the last known
            // state. The last state is recorded as inactive with status "validation_error", and
            // the message also becomes the gate reason.
            _cloudLicenseLastErrorMessage = readableMessage;
            _cloudLicenseGateReason = readableMessage;
            UpdateConfigLicenseUnavailable(readableMessage);
            _cloudLicenseValidatedThisSession = false;
            CalsavexCloudSettingsService.ClearLicenseValidationCache(preserveLastKnown: false);
            CalsavexCloudSettingsService.SaveLastLicenseState(false, "validation_error");
            CalsavexCloudSettingsService.ClearFeatureAccess();
            ApplyCloudLicenseGating();
            SetCloudValidationProgressUi(
                "Error validando licencia NorviLin.",
                "No fue posible validar la licencia: " + readableMessage,
                "Calsavex Cloud: error validando licencia NorviLin: " + readableMessage);
        }
        finally
        {
            // This also runs after the early returns inside try, so every path re-enables the
            // button and releases the guard.
            if (ConfigLicenseRefreshButton is not null)
            {
                ConfigLicenseRefreshButton.IsEnabled = true;
            }

            _isConfigCloudRefreshInFlight = false;
        }
    }

    /// <summary>
    /// Fills the four license labels with a fixed error header and the reason as the detail line. A
    /// blank reason is replaced by a default before normalizing, so known server phrases still get
    /// friendlier text. It is also called by the branches that keep a cached license, which then
    /// show the same header with their explanation in the detail line.
    /// </summary>
    private void UpdateConfigLicenseUnavailable(string reason)
    {
        string normalizedReason = NormalizeLicenseErrorMessage(string.IsNullOrWhiteSpace(reason)
            ? "No se pudo validar la licencia NorviLin."
            : reason);

        if (ConfigLicenseStatusTextBlock is not null)
        {
            ConfigLicenseStatusTextBlock.Text = UiLocalizationService.Translate("Licencia: error", _currentUiLanguage);
        }

        if (ConfigLicensePlanTextBlock is not null)
        {
            ConfigLicensePlanTextBlock.Text = UiLocalizationService.Translate("Error validando licencia", _currentUiLanguage);
        }

        if (ConfigLicenseDetailTextBlock is not null)
        {
            ConfigLicenseDetailTextBlock.Text = UiLocalizationService.Translate(normalizedReason, _currentUiLanguage);
        }

        if (ConfigLicenseMetaTextBlock is not null)
        {
            ConfigLicenseMetaTextBlock.Text =
                UiLocalizationService.Translate("La sesión está conectada, pero la validación remota de NorviLin no terminó correctamente.", _currentUiLanguage);
        }

        if (ConfigLicenseStatusBadgeBorder is not null)
        {
            ApplyBadgeState(ConfigLicenseStatusBadgeBorder, ConfigLicenseStatusTextBlock, "error");
        }
    }

    /// <summary>
    /// Maps raw error text to user-facing Spanish messages. Null or whitespace gives the default
    /// message. Otherwise case-insensitive substrings are checked in order and the first match
    /// wins; for example "HTTP 401: Authentication required" becomes the authorization message. Any
    /// other text is returned trimmed.
    /// </summary>
    private static string NormalizeLicenseErrorMessage(string? message)
    {
        string cleanMessage = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanMessage))
        {
            return "No se pudo validar la licencia NorviLin.";
        }

        if (cleanMessage.IndexOf("Authentication required", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "La sesión está conectada, pero NorviLin todavía no pudo autorizarse contra CalsavexCloud. Vuelve a validar el estado.";
        }

        if (cleanMessage.IndexOf("servicio 'norvilin' asignado", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Tu cuenta está conectada, pero no tiene el servicio NorviLin asignado.";
        }

        if (cleanMessage.IndexOf("refresh token", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "La sesión de CalsavexCloudLogin no entregó un refresh token utilizable para NorviLin.";
        }

        return cleanMessage;
    }

    /// <summary>
    /// The cloud summary is redrawn before the license check and again after it, so it shows both
    /// the state going in and the result.
    /// </summary>
    private async void OnRefreshConfigCloudStatusClick(object sender, RoutedEventArgs e)
    {
        UpdateConfigCloudSummary();
        await RefreshConfigLicenseSummaryAsync().ConfigureAwait(true);
        UpdateConfigCloudSummary();
    }

    /// <summary>
    /// Imports cost rows from an .xlsx file, then replaces or merges them into _costItems. The
    /// whole import is wrapped so that any read or merge error ends up in the status text.
    /// </summary>
    private void OnCostImportSheetClick(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dlg = new()
        {
            Title = "Importar costeo",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            CheckFileExists = true
        };

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            List<CostItem> imported = ReadCostRowsFromExcel(dlg.FileName);
            // An empty import leaves the list and the undo history untouched.
            if (imported.Count == 0)
            {
                CostStatusTextBlock.Text = "El archivo no contiene filas válidas de Costeo.";
                return;
            }

            // Yes replaces, No merges by ID, and Cancel aborts. Closing a YesNoCancel box without
            // choosing also returns Cancel.
            MessageBoxResult mode = MessageBox.Show(
                "¿Cómo quieres importar Costeo?\n\nSí = Reemplazar todo\nNo = Fusionar (upsert por ID)\nCancelar = No importar",
                "Importar Costeo",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (mode == MessageBoxResult.Cancel)
            {
                CostStatusTextBlock.Text = "Importación cancelada.";
                return;
            }

            // The undo snapshot is taken only after the user confirms and before any change, so
            // cancelled or empty imports add no undo entry.
            CapturePanelUndoSnapshot();

            if (mode == MessageBoxResult.Yes)
            {
                _costItems = imported;
            }
            else
            {
                // Existing rows are indexed by trimmed TakeoffId, ignoring case; rows without an
                // ID are left out. For duplicates the first row wins: "c-01" and " C-01 " share
                // one key, and only the first of them gets updated.
                Dictionary<string, CostItem> byId = _costItems
                    .Where(item => !string.IsNullOrWhiteSpace(item.TakeoffId))
                    .GroupBy(item => item.TakeoffId!.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

                foreach (CostItem incoming in imported)
                {
                    // Incoming rows without an ID are always appended and never merged.
                    string key = (incoming.TakeoffId ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        _costItems.Add(incoming);
                        continue;
                    }

                    // A matched row is updated in place. Only the listed fields are copied; its
                    // other properties keep their values. It is marked linked and its derived
                    // fields are recalculated.
                    if (byId.TryGetValue(key, out CostItem? existing))
                    {
                        existing.Name = incoming.Name;
                        existing.A = incoming.A;
                        existing.B = incoming.B;
                        existing.H = incoming.H;
                        existing.Count = incoming.Count;
                        existing.VolumeM3 = incoming.VolumeM3;
                        existing.QuantiaKgM3 = incoming.QuantiaKgM3;
                        existing.FeKgUnit = incoming.FeKgUnit;
                        existing.MoldUnitM2 = incoming.MoldUnitM2;
                        existing.TotalVolumeM3 = incoming.TotalVolumeM3;
                        existing.TotalFeKg = incoming.TotalFeKg;
                        existing.TotalMoldM2 = incoming.TotalMoldM2;
                        existing.IsLinkedToTakeoff = true;
                        RecalculateCostTakeoffFields(existing);
                    }
                    else
                    {
                        _costItems.Add(incoming);
                        // Adding the new row to the index means a later row with the same ID in
                        // the same file updates it instead of being appended a second time.
                        byId[key] = incoming;
                    }
                }
            }

            // Both modes finish the same way: summary state reset, rows renumbered, grid rebound
            // and refreshed. The calculate and isolate buttons are enabled only when rows remain.
            ResetCostSummaryState();
            RenumberCostItems();
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            CostCalculateButton.IsEnabled = _costItems.Count > 0;
            CostIsolateButton.IsEnabled = _costItems.Count > 0;
            UpdateCostExportButtons();
            // The count shown is the number of imported rows, not the size of the resulting list.
            UpdateCostState($"Costeo importado ({imported.Count} fila(s)).");
            SyncCosteoRowsToApu();
        }
        catch (Exception exception)
        {
            CostStatusTextBlock.Text = "Error al importar: " + exception.Message;
        }
    }

    /// <summary>
    /// A key that is missing from the map counts as disabled.
    /// </summary>
    private static bool IsFeatureEnabled(Dictionary<string, bool> features, string key)
    {
        return features.TryGetValue(key, out bool value) && value;
    }

    // Tab and column headers are shown in the UI language; the code names them in Spanish.
    private static string? SpanishHeader(object? header) => UiLocalizationService.Translate(header?.ToString(), UiLanguage.Spanish);

    /// <summary>
    /// Headers are compared after translation to Spanish, so the lookup works in any UI language.
    /// The first matching tab wins, and an empty header returns null.
    /// </summary>
    private TabItem? FindTabByHeader(string header)
    {
        if (MainTabControl is null || string.IsNullOrWhiteSpace(header))
        {
            return null;
        }

        return MainTabControl.Items
            .OfType<TabItem>()
            .FirstOrDefault(t => string.Equals(SpanishHeader(t.Header), header, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Puts the APU tab directly before the Producción tab, keeping the earlier of their two
    /// positions. For example, with APU at 4 and Producción at 1, both are removed, APU is inserted
    /// at 1 and Producción at 2, and the tabs between them shift right by one. APU at 1 with
    /// Producción at 2 is left as is.
    /// </summary>
    private void EnsureApuThenCosteoTabOrder()
    {
        if (MainTabControl is null)
        {
            return;
        }

        // "APUs" is looked up first, then "APU".
        TabItem? apuTab = FindTabByHeader("APUs") ?? FindTabByHeader("APU");
        TabItem? costTab = FindTabByHeader("Producción");
        if (apuTab is null || costTab is null)
        {
            return;
        }

        int apuIndex = MainTabControl.Items.IndexOf(apuTab);
        int costIndex = MainTabControl.Items.IndexOf(costTab);
        if (apuIndex < 0 || costIndex < 0 || apuIndex == costIndex - 1)
        {
            return;
        }

        int targetStart = Math.Min(apuIndex, costIndex);
        MainTabControl.Items.Remove(apuTab);
        MainTabControl.Items.Remove(costTab);
        MainTabControl.Items.Insert(targetStart, apuTab);
        MainTabControl.Items.Insert(targetStart + 1, costTab);
    }

    /// <summary>
    /// Hides every tab except "Config." and selects the config tab.
    /// </summary>
    private void ApplyPlaceholderMode()
    {
        if (MainTabControl is null)
        {
            return;
        }

        foreach (TabItem tab in MainTabControl.Items.OfType<TabItem>())
        {
            // Only the first recorded visibility of each tab is kept, so a repeated call does not
            // overwrite it with Collapsed.
            if (!_tabVisibilityBeforePlaceholder.ContainsKey(tab))
            {
                _tabVisibilityBeforePlaceholder[tab] = tab.Visibility;
            }

            string header = SpanishHeader(tab.Header) ?? string.Empty;
            bool isConfig = string.Equals(header, "Config.", StringComparison.OrdinalIgnoreCase);
            tab.Visibility = isConfig ? Visibility.Visible : Visibility.Collapsed;
        }

        if (ConfigTab is not null)
        {
            MainTabControl.SelectedItem = ConfigTab;
        }
    }

    private void RestoreFromPlaceholderMode()
    {
        if (MainTabControl is null)
        {
            return;
        }

        foreach (TabItem tab in MainTabControl.Items.OfType<TabItem>())
        {
            // A tab with no recorded visibility, such as one added after placeholder mode began,
            // is made visible.
            if (_tabVisibilityBeforePlaceholder.TryGetValue(tab, out Visibility prev))
            {
                tab.Visibility = prev;
            }
            else
            {
                tab.Visibility = Visibility.Visible;
            }
        }
    }

    private void UpdateCosteoAiPanelData()
    {
        // Without the AI panel control this does nothing.
        if (CosteoAiPanelControl == null) return;
        CosteoAiPanelControl.SetData(ResolveCosteoProjectName(), BuildCosteoNarrationRows(), BuildCostPreviewTable());
    }

    /// <summary>
    /// Merges the selected Rhino objects that are not already in _lastResults, matched by Id, and
    /// sorts the rows by name, layer path and Id. Each row is then numbered within its name group.
    /// _lastResults must have unique Ids, since ToDictionary throws on a duplicate key. added
    /// counts only the new objects.
    /// </summary>
    private List<ObjectInfoDto> AppendSelectionToResults(
        RhinoDoc doc,
        IReadOnlyList<RhinoObject> selected,
        out int added)
    {
        Dictionary<Guid, ObjectInfoDto> byId = _lastResults.ToDictionary(item => item.Id);
        List<ObjectInfoDto> merged = new(_lastResults);
        added = 0;

        foreach (RhinoObject obj in selected)
        {
            if (byId.ContainsKey(obj.Id))
            {
                continue;
            }

            merged.Add(CreateDtoFromRhinoObject(doc, obj));
            added++;
        }

        List<ObjectInfoDto> sorted = merged
            .OrderBy(dto => dto.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(dto => dto.LayerPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(dto => dto.Id)
            .ToList();

        // Totals and running counts use case-insensitive names, so "Beam" and "beam" share one
        // counter, and a null name groups with "". Three "Beam" rows become 1/3, 2/3 and 3/3 in
        // sorted order.
        Dictionary<string, int> totals = sorted
            .GroupBy(dto => dto.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        Dictionary<string, int> runningCounts = new(StringComparer.OrdinalIgnoreCase);
        List<ObjectInfoDto> updated = new(sorted.Count);

        foreach (ObjectInfoDto dto in sorted)
        {
            string key = dto.Name ?? string.Empty;
            runningCounts.TryGetValue(key, out int currentIndex);
            currentIndex++;
            runningCounts[key] = currentIndex;

            // A new DTO is built for every row instead of mutating the existing ones.
            updated.Add(WithNameRatio(dto, currentIndex, totals[key]));
        }

        return updated;
    }

    private static ObjectInfoDto CreateDtoFromRhinoObject(RhinoDoc doc, RhinoObject obj)
    {
        string layerPath = GetLayerPath(doc, obj.Attributes.LayerIndex);
        IReadOnlyDictionary<string, string> userText = ToUserTextDictionary(obj);
        return ObjectInfoDto.FromRhinoObject(obj, layerPath, userText, 1, 1);
    }

    /// <summary>
    /// Copies Rhino user strings into a case-insensitive dictionary. Blank keys are skipped and
    /// null values become empty strings. A later key that differs from an earlier one only by case
    /// overwrites it.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ToUserTextDictionary(RhinoObject obj)
    {
        System.Collections.Specialized.NameValueCollection userStrings = obj.Attributes.GetUserStrings();
        if (userStrings is null || userStrings.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (string? key in userStrings.AllKeys)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            result[key] = userStrings[key] ?? string.Empty;
        }

        return result;
    }

    private static string GetLayerPath(RhinoDoc doc, int layerIndex)
    {
        // An index with no layer gives an empty path.
        return doc.Layers.FindIndex(layerIndex)?.FullPath ?? string.Empty;
    }

    /// <summary>
    /// Copies only the listed properties and sets the two numbering fields. Any ObjectInfoDto
    /// property not listed here gets its default value in the copy.
    /// </summary>
    private static ObjectInfoDto WithNameRatio(ObjectInfoDto dto, int nameIndex, int nameTotal)
    {
        return new ObjectInfoDto
        {
            Id = dto.Id,
            Name = dto.Name,
            LayerPath = dto.LayerPath,
            ObjectType = dto.ObjectType,
            UserText = dto.UserText,
            UserTextSummary = dto.UserTextSummary,
            NameIndex = nameIndex,
            NameTotal = nameTotal,
            Quantity = dto.Quantity,
            IsSummaryRow = dto.IsSummaryRow,
            ItemNumber = dto.ItemNumber,
            ACm = dto.ACm,
            BCm = dto.BCm,
            HCm = dto.HCm,
            WeightKg = dto.WeightKg,
            VolumeM3 = dto.VolumeM3
        };
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture, and zero or negative values are
    /// rejected. In a comma-decimal culture "2,5" gives 2.5 right away. "2.5" fails there, because
    /// NumberStyles.Float does not allow group separators, and then parses invariantly as 2.5. A
    /// value that parses in the current culture but is 0 or less returns false without the
    /// invariant retry.
    /// </summary>
    private bool TryParseDensity(out double density)
    {
        string densityText = DensityTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(densityText))
        {
            density = 0;
            return false;
        }

        if (double.TryParse(densityText, NumberStyles.Float, CultureInfo.CurrentCulture, out density))
        {
            return density > 0;
        }

        return double.TryParse(densityText, NumberStyles.Float, CultureInfo.InvariantCulture, out density) && density > 0;
    }

    /// <summary>
    /// A missing text box or blank text returns false with quantia 0. Otherwise the flexible parser
    /// must succeed and give a positive value.
    /// </summary>
    private bool TryParseCostQuantia(out double quantia)
    {
        quantia = 0;
        string text = CostQuantiaTextBox?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return TryParseFlexibleDouble(text, out quantia) && quantia > 0;
    }
}
