/*
 * A WPF user control hosted in Rhino that builds a tabbed costing workspace around an embedded
 * ApuPanel and keeps it in step with the active Rhino document and a cloud session. The
 * constructor runs a fixed setup sequence; if any step throws, the content is replaced by an error
 * message. A two-second watchdog timer compares the cloud session with the last one seen and, on a
 * change, clears license state and queues a revalidation on the dispatcher. A docked instance and
 * one floating-window instance share state through the active document: the docked panel flushes
 * before opening the window, the window flushes on deactivation and close and reloads on
 * activation, and the docked panel reloads after the window closes. Loaded and Unloaded attach and
 * detach the static Rhino document events and the timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Ui;
using NorviLin.UI.Models;
using NorviLin.Core.Services.Products;
using NorviLin.UI.Rendering;
using NorviLin.UI.Windows;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Protected, so instances come from derived types such as the NorviLineoPanel created for
        /// the floating window. The flag marks a copy that lives inside that window; it is also
        /// passed to the ApuPanel. ApuPanelControl is created before the try, so every later step
        /// can rely on it being non-null.
        /// </summary>
        protected CalsavexPanel(bool isFloatingWorkspaceHost)
        {
            _isFloatingWorkspaceHost = isFloatingWorkspaceHost;
            ApuPanelControl = new ApuPanel(isFloatingWorkspaceHost);
            try
            {
                // Lets the embedded ApuPanel ask for the floating workspace through this panel,
                // which holds the window reference.
                ApuPanelControl.OpenApuInFloatingWorkspaceAction = OpenFloatingWorkspace;
                // An exact type comparison, not an 'is' test, so only a NorviLineoPanel itself,
                // not the base type or a further subclass, gets the products setup below.
                _isCosteoPanelHost = GetType() == typeof(NorviLineoPanel);
                InitializeComponent();
                // A floating host is already inside the workspace window, so its button is hidden;
                // the null check covers a layout without that button.
                if (_isFloatingWorkspaceHost && OpenFloatingWorkspaceButton != null)
                {
                    OpenFloatingWorkspaceButton.Visibility = Visibility.Collapsed;
                }
                AttachApuPanelToHost(ApuMainHost, ApuPanel.SurfaceMode.Apu);
                ApplyRhinoTheme();
                _currentUiLanguage = UiLocalizationService.GetLanguage();
                LoadGeneralUiSettings();
                ConfigureObjectTypeCombo();
                LoadLayerCombo();
                ConfigureCostControls();
                if (_isCosteoPanelHost)
                {
                    // The products grid and filter are configured only for the costing host; the
                    // products root is then given to the ApuPanel.
                    ConfigureProductsControls();
                    ApuPanelControl.SetProductsContent(ProductsContentRoot);
                }
                // The Products tab is removed from the tab control for every host, including the
                // costing host whose products root was just passed to ApuPanel.
                if (MainTabControl != null && ProductsTab != null)
                {
                    MainTabControl.Items.Remove(ProductsTab);
                }
                EnsureApuThenCosteoTabOrder();
                SyncProduccionSurfaceFromSelection();
                // The default folder is written only when the box is empty or whitespace, so a
                // value already present is kept.
                if (InsFormFolderTextBox != null && string.IsNullOrWhiteSpace(InsFormFolderTextBox.Text))
                {
                    InsFormFolderTextBox.Text = InsDrawFormDefaultFolder;
                }

                _highlightConduit.Enabled = true;
                // Bound before LoadAdvanceFromDocument runs; the grid shows whatever that
                // collection holds afterwards.
                AdvanceGrid.ItemsSource = _advanceItems;
                LoadAdvanceFromDocument();
                InitializeAdvanceProjectNameEditor();
                // The state updaters are event handlers called directly with null sender and args
                // to compute their initial state.
                UpdateObjState(null, null);
                UpdateAdvanceState(null, null);
                RefreshAdvanceRequestsNews();
                // ActiveDoc is passed as is, and it is null when Rhino has no active document.
                ApuPanelControl?.LoadFromDocument(Rhino.RhinoDoc.ActiveDoc);
                UpdateAdvanceExportButtons();
                UpdateObjExportButtons();
                UpdateInsExportButtons();
                UpdateArmExportButtons();
                UpdateCostExportButtons();
                ConfigureTrasladoDependencies();
                ApplyCloudLicenseGating();
                EnsureConfigTabVisible();
                UpdateConfigCloudSummary();
                ApplyUiLanguage();
                // Only intervals and Tick handlers are set here; none of these three timers is
                // started in the constructor.
                _insSearchSuggestionTimer.Interval = TimeSpan.FromMilliseconds(500);
                _insSearchSuggestionTimer.Tick += (_, _) => RefreshInsSearchSuggestions();
                _armSearchSuggestionTimer.Interval = TimeSpan.FromMilliseconds(500);
                _armSearchSuggestionTimer.Tick += (_, _) => RefreshArmSearchSuggestions();
                _armBlockEditReloadTimer.Interval = TimeSpan.FromMilliseconds(500);
                _armBlockEditReloadTimer.Tick += OnArmBlockEditReloadTimerTick;
                // Ticks every 2 seconds once OnPanelLoaded starts it. It acts only when session
                // presence flips or the fingerprint string differs by ordinal comparison, so an
                // unchanged session costs one GetSession and one fingerprint build per tick.
                _cloudSessionWatchdogTimer.Interval = TimeSpan.FromSeconds(2);
                _cloudSessionWatchdogTimer.Tick += (_, _) =>
                {
                    var session = CalsavexCloudSettingsService.GetSession();
                    var hasSession = session != null;
                    var fingerprint = BuildSessionFingerprint(session);
                    if (hasSession != _lastSessionPresent || !string.Equals(fingerprint, _lastSessionFingerprint, StringComparison.Ordinal))
                    {
                        _lastSessionPresent = hasSession;
                        _lastSessionFingerprint = fingerprint;
                        // A session exists but cannot be used online: cached license state is
                        // restored, the reason is recorded, feature access is dropped, and the
                        // handler returns without scheduling a revalidation.
                        if (hasSession && !CanUseSessionForOnlineCloud(session))
                        {
                            RestoreTrustedLicenseStateFromCache(session);
                            _cloudLicenseLastErrorMessage = GetOnlineCloudSessionUnavailableMessage(session);
                            CalsavexCloudSettingsService.ClearFeatureAccess();
                            ApplyCloudLicenseGating();
                            UpdateConfigCloudSummary();
                            SetCloudValidationProgressUi(
                                "Sesion CalsavexCloudLogin vencida.",
                                _cloudLicenseLastErrorMessage,
                                "Calsavex Cloud: sesion vencida. Renueva CalsavexCloudLogin.");
                            return;
                        }
                        // Any other change, including a session that disappeared, resets
                        // validation: the cache is cleared without keeping the last-known result,
                        // features are removed and the cloud workspace is marked unavailable.
                        _cloudLicenseValidatedThisSession = false;
                        _cloudLicenseLastErrorMessage = string.Empty;
                        CalsavexCloudSettingsService.ClearLicenseValidationCache(preserveLastKnown: false);
                        CalsavexCloudSettingsService.ClearFeatureAccess();
                        ApuPanelControl?.SetCloudWorkspaceAvailability(false, "Licencia NorviLin no validada aún.");
                        ApplyCloudLicenseGating();
                        UpdateConfigCloudSummary();

                        SetCloudValidationProgressUi(
                            "Validando licencia NorviLin...",
                            "Sesión detectada. Consultando autorización del servicio NorviLin.",
                            "Calsavex Cloud: validando licencia NorviLin...");
                        // A revalidation is queued only with a session and while
                        // _isConfigCloudRefreshInFlight is not set, so repeated ticks do not start
                        // a second refresh on top of a running one.
                        if (hasSession && !_isConfigCloudRefreshInFlight)
                        {
                            // Queued at Background priority, so the tick handler returns first.
                            // ConfigureAwait(true) resumes on the dispatcher thread, where the
                            // summary after the await can update controls; the summary is
                            // refreshed both before and after the refresh.
                            Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                UpdateConfigCloudSummary();
                                await RefreshConfigLicenseSummaryAsync().ConfigureAwait(true);
                                UpdateConfigCloudSummary();
                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                };
                // Seeds the watchdog baseline with the current session, so the first tick does not
                // treat it as a change; the constructor handles the initial session itself below.
                var initialSession = CalsavexCloudSettingsService.GetSession();
                _lastSessionPresent = initialSession != null;
                _lastSessionFingerprint = BuildSessionFingerprint(initialSession);
                // Cached license state is restored before ApplyCloudLicenseGating, so gating
                // starts from the cached state rather than from none.
                RestoreTrustedLicenseStateFromCache(initialSession);
                ApplyCloudLicenseGating();
                // Three cases: an expired session shows the expiry message; a usable session
                // queues validation unless a refresh is already in flight; no session leaves only
                // the cached gating applied above.
                if (initialSession != null && !CanUseSessionForOnlineCloud(initialSession))
                {
                    _cloudLicenseLastErrorMessage = GetOnlineCloudSessionUnavailableMessage(initialSession);
                    UpdateConfigCloudSummary();
                    SetCloudValidationProgressUi(
                        "Sesion CalsavexCloudLogin vencida.",
                        _cloudLicenseLastErrorMessage,
                        "Calsavex Cloud: sesion vencida. Renueva CalsavexCloudLogin.");
                }
                else if (initialSession != null && !_isConfigCloudRefreshInFlight)
                {
                    SetCloudValidationProgressUi(
                        "Validando licencia NorviLin...",
                        "Sesión detectada al abrir el panel. Consultando autorización del servicio NorviLin.",
                        "Calsavex Cloud: validando licencia NorviLin...");
                    Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        UpdateConfigCloudSummary();
                        await RefreshConfigLicenseSummaryAsync().ConfigureAwait(true);
                        UpdateConfigCloudSummary();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                // The tick calls PersistExplorerStateIfPending; on unload the state is written
                // directly with PersistExplorerStateNow before this timer is stopped.
                _explorerStatePersistTimer.Interval = TimeSpan.FromMilliseconds(900);
                _explorerStatePersistTimer.Tick += (_, _) => PersistExplorerStateIfPending();
                ResetPanelHistory();
                // OnPanelLoaded starts the watchdog and subscribes to Rhino events, and
                // OnPanelUnloaded undoes both, so a panel that is loaded and unloaded repeatedly
                // stays subscribed once.
                Loaded += OnPanelLoaded;
                Unloaded += OnPanelUnloaded;
            }
            catch (Exception ex)
            {
                // The full exception goes to the Rhino command line and the whole XAML content is
                // replaced by a message grid. If the failure came before the Loaded and Unloaded
                // subscriptions, no Rhino events are attached and the watchdog never starts.
                Rhino.RhinoApp.WriteLine($"[NorviLin][PanelInit] Error inicializando panel: {ex}");
                var host = new Grid();
                host.Children.Add(new TextBlock
                {
                    Text = "Error al cargar Calsavex-Costeo. Revisa consola de Rhino para detalle.",
                    Margin = new Thickness(12),
                    TextWrapping = TextWrapping.Wrap
                });
                Content = host;
            }
        }

        private void OnOpenFloatingWorkspaceClick(object sender, RoutedEventArgs e)
        {
            // Inside the workspace window the button toggles that window's maximized state.
            // Window.GetWindow returns null when the panel has no window yet, and that case falls
            // through to OpenFloatingWorkspace, which returns early for a floating host.
            if (_isFloatingWorkspaceHost
                && Window.GetWindow(this) is CalsavexWorkspaceWindow existingHostWindow)
            {
                existingHostWindow.ToggleMaximize();
                return;
            }
            OpenFloatingWorkspace();
        }

        /// <summary>
        /// Abre el panel de costeo en una ventana flotante sobre Rhino.
        /// Solo puede existir una instancia simultánea (_floatingWorkspaceWindow).
        /// Si ya existe, la trae al frente en lugar de abrir una segunda.
        /// </summary>
        private void OpenFloatingWorkspace(string? apuCode = null)
        {
            // A floating host opens no further window; a non-blank code only switches its own
            // panel to the APU editor.
            if (_isFloatingWorkspaceHost)
            {
                if (!string.IsNullOrWhiteSpace(apuCode))
                {
                    NavigateToApuEditor(apuCode);
                }
                return;
            }

            // Stop the Rhino-docked instance from competing with the floating
            // window for the shared document state (explorer state and APU)
            // that FlushSharedWorkspaceState writes. Flush whatever it had in
            // memory, then let the floating window re-load fresh.
            FlushSharedWorkspaceState();

            // Only one window is kept per docked panel: an existing window optionally navigates to
            // the code, then is restored and brought to the front.
            if (_floatingWorkspaceWindow != null)
            {
                if (!string.IsNullOrWhiteSpace(apuCode))
                {
                    _floatingWorkspaceWindow.Workspace.NavigateToApuEditor(apuCode);
                }
                _floatingWorkspaceWindow.RestoreAndActivate();
                return;
            }

            // The new host builds its own ApuPanel; ReloadSharedWorkspaceState makes it read the
            // document that was just flushed, and navigation runs before the window exists, so it
            // opens on the requested editor.
            var workspaceHost = new NorviLineoPanel(isFloatingWorkspaceHost: true);
            workspaceHost.ReloadSharedWorkspaceState();
            if (!string.IsNullOrWhiteSpace(apuCode))
            {
                workspaceHost.NavigateToApuEditor(apuCode);
            }
            var window = new CalsavexWorkspaceWindow(workspaceHost);
            _floatingWorkspaceWindow = window;
            // The window re-reads the document each time it gains focus and writes back each time
            // it loses focus, so its state reaches the document before focus moves elsewhere.
            window.Activated += (_, _) => workspaceHost.ReloadSharedWorkspaceState();
            window.Deactivated += (_, _) => workspaceHost.FlushSharedWorkspaceState();
            // Order matters: the last flush runs before synchronization is disposed, the reference
            // is cleared so the next request creates a new window, and the docked panel then
            // reloads what the window wrote.
            window.Closed += (_, _) =>
            {
                workspaceHost.FlushSharedWorkspaceState();
                workspaceHost.DisposeSharedWorkspace();
                _floatingWorkspaceWindow = null;
                // Re-bind the docked instance to the now-clean shared state.
                ReloadSharedWorkspaceState();
            };
            window.Show();
        }

        internal void NavigateToApuEditor(string code)
        {
            // The APU tab is made visible and selected, and the ApuPanel is attached to the main
            // host in APU surface mode before the code is loaded; without the tab control or tab
            // the code is still loaded.
            if (MainTabControl != null && ApuTab != null)
            {
                ApuTab.Visibility = Visibility.Visible;
                MainTabControl.SelectedItem = ApuTab;
                AttachApuPanelToHost(ApuMainHost, ApuPanel.SurfaceMode.Apu);
            }

            ApuPanelControl.LoadApuForEditing(code, forceReload: true);
        }

        internal void FlushSharedWorkspaceState()
        {
            // Writes explorer state immediately rather than waiting for the persist timer, then
            // saves the APU data into the active document; both the docked and the floating panels
            // use this.
            PersistExplorerStateNow();
            ApuPanelControl.SaveToDocument(Rhino.RhinoDoc.ActiveDoc);
        }

        internal void ReloadSharedWorkspaceState()
        {
            // RefreshAdvanceUiFromActiveDocument also reloads explorer state and the ApuPanel, so
            // this single call covers both kinds of shared state.
            RefreshAdvanceUiFromActiveDocument();
        }

        internal void DisposeSharedWorkspace()
        {
            // Called only from the floating window's Closed handler, after the final flush.
            ApuPanelControl.DisposeSharedSynchronization();
        }

        /// <summary>
        /// Conecta la pestaña Traslado con las tarifas y el envío al presupuesto
        /// del APU activo. La conexión es opcional: si no hay panel de traslado
        /// o no tenemos el APU panel, no se ejecuta nada.
        /// </summary>
        private void ConfigureTrasladoDependencies()
        {
            if (TrasladoPanelControl == null || ApuPanelControl == null) return;

            // The provider is a lambda, so the rates are taken again on every call and copied into
            // TransportRateRef objects; an empty snapshot gives an empty list.
            TrasladoPanelControl.SetTransportRatesProvider(() =>
                ApuPanelControl.GetTransportRatesSnapshot()
                    .Select(r => new TrasladoPanel.TransportRateRef
                    {
                        TipoEquipo = r.TipoEquipo,
                        Destino = r.Destino,
                        PrecioVenta = r.PrecioVenta,
                        Km = r.Km,
                        ValorPorKm = r.ValorPorKm
                    })
                    .ToList());

            // The payload is passed through unchanged; the ApuPanel decides how the budget line is
            // added or updated.
            TrasladoPanelControl.SetApplyTransportToBudgetAction(payload =>
                ApuPanelControl.UpsertTransportBudgetLine(payload));

            // Wire live-injection providers so the panel recomputes inmediatamente
            // cuando cambies la carga desde cualquier APU, sin tener que pulsar
            // por separado "Cargar viaje" / contar piezas.
            TrasladoPanelControl.SetTotalLoadProvider(() =>
                ApuPanelControl.GetItemizadoTotalWeightKg());
            TrasladoPanelControl.SetPieceCountProvider(() =>
                ApuPanelControl.GetItemizadoTotalPieceCount());
        }

        /// <summary>
        /// Ajusta el panel embebido para el flujo de "Costeo": conserva las
        /// pestañas Costeo, Costeo IA, PDF Gen., APU, Producción, Presupuesto,
        /// PresupuestoN, Resumen, Productos y Config., y elimina el resto.
        /// Selecciona la pestaña Costeo y oculta el botón de Costeo IA.
        /// </summary>
        public void ConfigureAsCosteoOnlyPanel()
        {
            // Runs once: the flag turns later calls into no-ops. A missing tab control returns
            // before the flag is set, so a later call can still try.
            if (_isCosteoStandaloneMode || MainTabControl == null)
            {
                return;
            }

            _isCosteoStandaloneMode = true;

            TabItem? costeoTab = null;
            var tabsToRemove = new List<TabItem>();
            // Each header goes through SpanishHeader and is compared ignoring case; a null result
            // becomes an empty string, matches no name and is removed. For example, "apus" matches
            // the APU branch and is kept.
            foreach (var tab in MainTabControl.Items.OfType<TabItem>())
            {
                var headerText = SpanishHeader(tab.Header) ?? string.Empty;
                if (string.Equals(headerText, "Costeo", StringComparison.OrdinalIgnoreCase))
                {
                    costeoTab = tab;
                    continue;
                }

                if (string.Equals(headerText, "Costeo IA", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(headerText, "PDF Gen.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(headerText, "APU", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(headerText, "APUs", StringComparison.OrdinalIgnoreCase))
                {
                    // The tab is kept by its header match, but visibility is set on the named
                    // field rather than on the loop variable.
                    if (ApuTab != null)
                    {
                        ApuTab.Visibility = Visibility.Visible;
                    }
                    continue;
                }

                if (string.Equals(headerText, "Producción", StringComparison.OrdinalIgnoreCase))
                {
                    if (ProduccionTab != null)
                    {
                        ProduccionTab.Visibility = Visibility.Visible;
                    }
                    continue;
                }

                if (string.Equals(headerText, "Presupuesto", StringComparison.OrdinalIgnoreCase))
                {
                    if (ApuPresupuestoTab != null)
                    {
                        ApuPresupuestoTab.Visibility = Visibility.Visible;
                    }
                    continue;
                }

                if (string.Equals(headerText, "PresupuestoN", StringComparison.OrdinalIgnoreCase))
                {
                    if (ApuPresupuestoNTab != null)
                    {
                        ApuPresupuestoNTab.Visibility = Visibility.Visible;
                    }
                    continue;
                }

                if (string.Equals(headerText, "Resumen", StringComparison.OrdinalIgnoreCase))
                {
                    if (ApuResumenTab != null)
                    {
                        ApuResumenTab.Visibility = Visibility.Visible;
                    }
                    continue;
                }

                if (string.Equals(headerText, "Productos", StringComparison.OrdinalIgnoreCase))
                {
                    if (ProductsTab != null)
                    {
                        ProductsTab.Visibility = Visibility.Visible;
                    }
                    continue;
                }

                if (string.Equals(headerText, "Config.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                tabsToRemove.Add(tab);
            }

            // Tabs are collected first and removed afterwards, because the Items collection cannot
            // change while it is being enumerated.
            foreach (var tab in tabsToRemove)
            {
                MainTabControl.Items.Remove(tab);
            }

            // Runs after the removals, so the Config tab is still shown even when its header did
            // not match "Config.".
            EnsureConfigTabVisible();

            if (costeoTab != null)
            {
                MainTabControl.SelectedItem = costeoTab;
            }

            if (CostAiButton != null)
            {
                CostAiButton.Visibility = Visibility.Collapsed;
            }

            // The tab set has changed, so gating, the AI costing data and the APU contents are
            // reapplied for the remaining tabs.
            ApplyCloudLicenseGating();
            UpdateCosteoAiPanelData();
            ApuPanelControl?.LoadFromDocument(Rhino.RhinoDoc.ActiveDoc);
        }

        private void LoadGeneralUiSettings()
        {
        }

        private void SaveGeneralUiSettings()
        {
        }

        private void OnEnableHintsCheckBoxChanged(object sender, RoutedEventArgs e)
        {
        }

        private void ApplyUiLanguage()
        {
            _currentUiLanguage = UiLocalizationService.GetLanguage();
            // The flag makes OnUiLanguageSelectionChanged ignore the selection set below; the
            // finally block clears it even if applying the language throws.
            _isApplyingLanguageSelection = true;
            try
            {
                if (UiLanguageComboBox != null)
                {
                    // English maps to the "en" tag and any other language to "es"; if no item
                    // carries that tag, the selection is left unchanged.
                    var selectedTag = _currentUiLanguage == UiLanguage.English ? "en" : "es";
                    foreach (var item in UiLanguageComboBox.Items.OfType<ComboBoxItem>())
                    {
                        if (string.Equals(item.Tag?.ToString(), selectedTag, StringComparison.OrdinalIgnoreCase))
                        {
                            UiLanguageComboBox.SelectedItem = item;
                            break;
                        }
                    }
                }

                UiLocalizationService.ApplyToVisualTree(this, _currentUiLanguage);
                UpdateConfigCloudSummary();
            }
            finally
            {
                _isApplyingLanguageSelection = false;
            }
        }

        private void OnUiLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made by ApplyUiLanguage and anything that is not a ComboBoxItem.
            if (_isApplyingLanguageSelection || UiLanguageComboBox?.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            // A missing tag becomes "es", and any tag other than "en" (ignoring case) selects
            // Spanish; for example, "EN" gives English and "fr" gives Spanish.
            var tag = item.Tag?.ToString() ?? "es";
            var language = string.Equals(tag, "en", StringComparison.OrdinalIgnoreCase)
                ? UiLanguage.English
                : UiLanguage.Spanish;

            // The choice is stored first, because ApplyUiLanguage reads the language back from the
            // service.
            UiLocalizationService.SetLanguage(language);
            ApplyUiLanguage();
            UpdateConfigCloudSummary();
        }

        private void OnPanelLoaded(object sender, RoutedEventArgs e)
        {
            // RhinoDoc events are static, so each handler is removed before it is added to avoid a
            // double subscription when Loaded fires again, and all are removed on unload.
            Rhino.RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;
            Rhino.RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;
            Rhino.RhinoDoc.ActiveDocumentChanged -= OnRhinoActiveDocumentChanged;
            Rhino.RhinoDoc.ActiveDocumentChanged += OnRhinoActiveDocumentChanged;
            Rhino.RhinoDoc.NewDocument -= OnRhinoNewDocument;
            Rhino.RhinoDoc.NewDocument += OnRhinoNewDocument;
            Rhino.RhinoDoc.EndOpenDocument -= OnRhinoEndOpenDocument;
            Rhino.RhinoDoc.EndOpenDocument += OnRhinoEndOpenDocument;
            Rhino.RhinoDoc.BeginSaveDocument -= OnRhinoBeginSaveDocument;
            Rhino.RhinoDoc.BeginSaveDocument += OnRhinoBeginSaveDocument;
            // Only presence is reset here, not the fingerprint, so the next tick acts only if
            // presence or the fingerprint changed since the last comparison.
            _lastSessionPresent = CalsavexCloudSettingsService.GetSession() != null;
            _cloudSessionWatchdogTimer.Start();

            RefreshAdvanceUiFromActiveDocument();
            // Queued at Background priority on every load, without checking
            // _isConfigCloudRefreshInFlight.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                UpdateConfigCloudSummary();
                await RefreshConfigLicenseSummaryAsync().ConfigureAwait(true);
                UpdateConfigCloudSummary();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnPanelUnloaded(object sender, RoutedEventArgs e)
        {
            // Pending explorer state is written before the persist timer is stopped, so it is not
            // lost on unload.
            PersistExplorerStateNow();
            Rhino.RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;
            Rhino.RhinoDoc.ActiveDocumentChanged -= OnRhinoActiveDocumentChanged;
            Rhino.RhinoDoc.NewDocument -= OnRhinoNewDocument;
            Rhino.RhinoDoc.EndOpenDocument -= OnRhinoEndOpenDocument;
            Rhino.RhinoDoc.BeginSaveDocument -= OnRhinoBeginSaveDocument;
            _explorerStatePersistTimer.Stop();
            _cloudSessionWatchdogTimer.Stop();
            _armBlockEditReloadTimer.Stop();
        }

        private void OnRhinoActiveDocumentChanged(object? sender, Rhino.DocumentEventArgs e)
        {
            // The refresh is queued on the dispatcher at Background priority rather than run
            // inline, so it happens after Rhino's event dispatch returns and on the panel's
            // thread.
            _ = Dispatcher.BeginInvoke(new Action(RefreshAdvanceUiFromActiveDocument), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnRhinoNewDocument(object? sender, Rhino.DocumentEventArgs e)
        {
            _ = Dispatcher.BeginInvoke(new Action(RefreshAdvanceUiFromActiveDocument), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnRhinoEndOpenDocument(object? sender, Rhino.DocumentOpenEventArgs e)
        {
            _ = Dispatcher.BeginInvoke(new Action(RefreshAdvanceUiFromActiveDocument), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs before Rhino writes the file, so the explorer state and APU data saved into the
        /// document are included in the saved file; with no active document nothing is written.
        /// </summary>
        private void OnRhinoBeginSaveDocument(object? sender, Rhino.DocumentSaveEventArgs e)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            SaveExplorerStateToDocument(doc);
            ApuPanelControl?.SaveToDocument(doc);
        }

        private void RefreshAdvanceUiFromActiveDocument()
        {
            // Advance items and explorer state are loaded first, because the name editor, export
            // buttons and request news that follow are recomputed from them.
            LoadAdvanceFromDocument();
            LoadExplorerStateFromDocument();
            InitializeAdvanceProjectNameEditor();
            UpdateAdvanceExportButtons();
            UpdateObjExportButtons();
            UpdateInsExportButtons();
            UpdateArmExportButtons();
            UpdateCostExportButtons();
            RefreshAdvanceRequestsNews();
            ApuPanelControl?.LoadFromDocument(Rhino.RhinoDoc.ActiveDoc);
        }

        private void ConfigureObjectTypeCombo()
        {
            // Shares the same _objectTypeOptions list as the cost combo and selects Brep by
            // default; if Brep is not in the list, FindIndex returns -1 and nothing is selected.
            ObjectTypeComboBox.ItemsSource = _objectTypeOptions;
            ObjectTypeComboBox.DisplayMemberPath = nameof(ObjectTypeOption.Label);
            ObjectTypeComboBox.SelectedValuePath = nameof(ObjectTypeOption.Type);
            ObjectTypeComboBox.SelectedIndex = _objectTypeOptions
                .FindIndex(option => option.Type == Rhino.DocObjects.ObjectType.Brep);
        }

        private void ConfigureCostControls()
        {
            // Same options and Brep default as the object-type combo, so both start in the same
            // state.
            CostObjectTypeComboBox.ItemsSource = _objectTypeOptions;
            CostObjectTypeComboBox.DisplayMemberPath = nameof(ObjectTypeOption.Label);
            CostObjectTypeComboBox.SelectedValuePath = nameof(ObjectTypeOption.Type);
            CostObjectTypeComboBox.SelectedIndex = _objectTypeOptions
                .FindIndex(option => option.Type == Rhino.DocObjects.ObjectType.Brep);
        }

        private void ConfigureProductsControls()
        {
            // Products are loaded before binding. The filter is set on the default view of the
            // bound collection, and then applied before the status is updated.
            LoadProductsFromUserStore();
            ProductsGrid.ItemsSource = _productsItems;
            _productsView = CollectionViewSource.GetDefaultView(ProductsGrid.ItemsSource);
            _productsView.Filter = ProductFilter;
            ApplyProductsFilter();
            UpdateProductsStatus();
        }
    }
}
