/*
 * Drives a WPF panel that plans a transport trip. It autocompletes origin and destination
 * addresses, computes a driving route, draws a pannable static map, and turns distance, load and a
 * chosen rate into a trip cost. Address and route lookups go first to a cloud maps service; when
 * its error qualifies, they go to direct Google Maps Platform calls that use a local API key. Host
 * code supplies rate, load and piece-count providers and a budget callback through the public
 * setters. The last route distance, trip count and costs are kept in fields that later
 * recalculations read. The form is saved as JSON in the active Rhino document and restored when
 * the panel loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Ui;
using Rhino;
using System.Windows.Threading;

namespace NorviLin.UI.Panels
{
    public partial class TrasladoPanel : UserControl
    {
        /// <summary>
        /// Key under which the panel's state JSON is stored in the Rhino document's string table,
        /// read in LoadStateFromDocument and written in SaveStateToDocument.
        /// </summary>
        private const string TrasladoStateDocKey = "NorviLin.Traslado.State";
        /// <summary>
        /// Origin written into the origin box whenever a restored or about-to-be-saved origin is
        /// blank.
        /// </summary>
        private const string DefaultOriginText = "Planta Principal - Avenida Ejemplo 1200, Santiago, Chile";

        /// <summary>
        /// One static client shared by every fallback request of every panel instance, instead of
        /// one client per call.
        /// </summary>
        private static readonly HttpClient Http = new();

        /// <summary>
        /// Restarted on every keystroke, so a lookup fires only once the text has been still for
        /// 350 ms.
        /// </summary>
        private readonly DispatcherTimer _originDebounceTimer;
        private readonly DispatcherTimer _destinationDebounceTimer;
        /// <summary>
        /// Rows of the leg grid; exposed through RouteLegs for XAML binding and replaced wholesale
        /// on each simulated route.
        /// </summary>
        private readonly ObservableCollection<RouteLegVm> _routeLegs = new();
        private readonly ObservableCollection<AutocompletePredictionVm> _originSuggestions = new();
        private readonly ObservableCollection<AutocompletePredictionVm> _destinationSuggestions = new();
        private readonly ObservableCollection<TransportOptionVm> _equipmentTypes = new();
        private readonly ObservableCollection<string> _mapStyles = new();
        private readonly CalsavexCloudLicenseService _cloudMapsService = new("norvilin");

        /// <summary>
        /// While true, a text change in the origin box neither clears the selected place id nor
        /// starts a lookup; set while code writes a chosen suggestion into the box.
        /// </summary>
        private bool _suppressOriginLookup;
        /// <summary>
        /// Same role as the origin flag, for the destination box.
        /// </summary>
        private bool _suppressDestinationLookup;
        /// <summary>
        /// Set while arrow keys move the highlighted suggestion, so the list's SelectionChanged
        /// handlers do not commit it as the chosen address.
        /// </summary>
        private bool _suppressSuggestionCommit;
        /// <summary>
        /// Set while code writes the unit-cost override box, so OnTrasladoPreferenceChanged ignores
        /// the resulting change events instead of recalculating and saving.
        /// </summary>
        private bool _suppressTrasladoUiUpdate;
        /// <summary>
        /// True only inside LoadStateFromDocument; blocks saving and preference recalculation while
        /// controls are filled piece by piece.
        /// </summary>
        private bool _isRestoringState;
        /// <summary>
        /// Place id of the suggestion chosen for the origin; cleared when the user edits the text,
        /// and when set the route can be resolved by id rather than by address text.
        /// </summary>
        private string? _selectedOriginPlaceId;
        private string? _selectedDestinationPlaceId;
        /// <summary>
        /// Host callbacks, invoked on each use rather than cached, so every estimate reads the
        /// host's current rates, weight and piece count.
        /// </summary>
        private Func<List<TransportRateRef>>? _transportRatesProvider;
        private Func<double>? _totalLoadProvider;
        private Func<int>? _pieceCountProvider;
        private Action<TransportBudgetPayload>? _applyTransportToBudgetAction;
        /// <summary>
        /// Distance in km of the last successful route; 0 means no route yet, which disables
        /// recalculation, skips cost refreshes and blocks sending to the budget.
        /// </summary>
        private double _lastDistanceKm;
        private double _lastUnitCost;
        private double _lastEstimatedCost;
        /// <summary>
        /// Automatic base cost (distance × rate per km, before the factor) from the last estimate;
        /// shown in the override box whenever the override is off.
        /// </summary>
        private double _lastAutomaticUnitCost;
        /// <summary>
        /// Last base cost typed by hand, kept so turning the override back on restores it instead
        /// of the automatic value.
        /// </summary>
        private double _lastManualUnitCostBase;
        /// <summary>
        /// Trip count from RefreshLoadSummary: trips needed for the weight plus the extra-trips
        /// delta.
        /// </summary>
        private int _tripsRequired;
        private WebBrowser? _routeMapBrowser;
        /// <summary>
        /// False when the WebBrowser could not be created; map and placeholder rendering then
        /// return at once.
        /// </summary>
        private bool _mapBrowserAvailable;
        /// <summary>
        /// Set at the end of the constructor; the text-change handlers and SaveStateToDocument do
        /// nothing before it.
        /// </summary>
        private bool _isFullyInitialized;
        /// <summary>
        /// Address opened by the Google Maps button; replaced with each rendered route's link.
        /// </summary>
        private string _lastExternalRouteUrl = "https://www.google.com/maps";

        /// <summary>
        /// Builds the panel: applies localization, binds lists, wires the two debounce timers,
        /// fills map styles, creates the map host, shows sample legs and a placeholder, and defers
        /// state restore to Loaded.
        /// </summary>
        public TrasladoPanel()
        {
            InitializeComponent();
            UiLocalizationService.ApplyToVisualTree(this, UiLocalizationService.GetLanguage());

            // Makes the public collections RouteLegs, EquipmentTypes and MapStyles reachable by
            // XAML bindings on this control.
            DataContext = this;
            OriginSuggestionsListBox.ItemsSource = _originSuggestions;
            DestinationSuggestionsListBox.ItemsSource = _destinationSuggestions;

            _originDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // The handler stops its own timer before querying, so one burst of typing produces a
            // single lookup rather than one every 350 ms.
            _originDebounceTimer.Tick += async (_, _) =>
            {
                _originDebounceTimer.Stop();
                await RefreshOriginSuggestionsAsync();
            };
            _destinationDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _destinationDebounceTimer.Tick += async (_, _) =>
            {
                _destinationDebounceTimer.Stop();
                await RefreshDestinationSuggestionsAsync();
            };

            // Values match the map types accepted by the static map request; GetSelectedMapStyle
            // falls back to roadmap for anything else.
            _mapStyles.Add("roadmap");
            _mapStyles.Add("satellite");
            _mapStyles.Add("terrain");
            _mapStyles.Add("hybrid");
            if (MapStyleComboBox != null)
            {
                MapStyleComboBox.SelectedIndex = 0;
            }

            InitializeMapHost();
            // Fixed sample legs so the grid is not empty before the first simulation;
            // OnSimulateRouteClick clears them.
            SeedRouteMock();
            RenderMapPlaceholder(UiLocalizationService.Translate("Simula una ruta para visualizar el trazado.", UiLocalizationService.GetLanguage()));
            SetStatus("Autocompletado listo. Requiere sesion CalsavexCloud activa.");
            // Set only after setup, so text changes raised while the panel is being built neither
            // start lookups nor save state.
            _isFullyInitialized = true;
            // Restore runs on Loaded and reads whichever Rhino document is active at that moment.
            Loaded += (_, _) => LoadStateFromDocument();
        }

        public ObservableCollection<RouteLegVm> RouteLegs => _routeLegs;
        public ObservableCollection<TransportOptionVm> EquipmentTypes => _equipmentTypes;
        public ObservableCollection<string> MapStyles => _mapStyles;

        /// <summary>
        /// Rebuilding the equipment list keeps the current selection when its key still exists,
        /// then refreshes which action buttons are enabled.
        /// </summary>
        public void SetTransportRatesProvider(Func<List<TransportRateRef>>? provider)
        {
            _transportRatesProvider = provider;
            RefreshEquipmentTypes();
            UpdateActionButtonsState();
        }

        public void SetApplyTransportToBudgetAction(Action<TransportBudgetPayload>? action)
        {
            _applyTransportToBudgetAction = action;
        }

        /// <summary>
        /// Recomputes weight and trip count at once so the load summary matches the new provider.
        /// </summary>
        public void SetTotalLoadProvider(Func<double>? provider)
        {
            _totalLoadProvider = provider;
            RefreshLoadSummary();
        }

        /// <summary>
        /// Read only when a payload is sent to the budget.
        /// </summary>
        public void SetPieceCountProvider(Func<int>? provider)
        {
            _pieceCountProvider = provider;
        }

        /// <summary>
        /// Creating the WebBrowser can throw; then the host shows the error text instead and
        /// _mapBrowserAvailable turns every later map render into a no-op.
        /// </summary>
        private void InitializeMapHost()
        {
            try
            {
                _routeMapBrowser = new WebBrowser();
                if (RouteMapHost != null)
                {
                    RouteMapHost.Content = _routeMapBrowser;
                }
                _mapBrowserAvailable = true;
            }
            catch (Exception ex)
            {
                _mapBrowserAvailable = false;
                if (RouteMapHost != null)
                {
                    RouteMapHost.Content = new TextBlock
                    {
                        Text = "Visor de mapa no disponible: " + ex.Message,
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = 0.8
                    };
                }
            }
        }

        private void SeedRouteMock()
        {
            _routeLegs.Clear();
            _routeLegs.Add(new RouteLegVm { Step = "Salida", DistanceKm = "3,2 km", DurationMin = "8 min" });
            _routeLegs.Add(new RouteLegVm { Step = "Tramo urbano", DistanceKm = "10,6 km", DurationMin = "17 min" });
            _routeLegs.Add(new RouteLegVm { Step = "Ruta principal", DistanceKm = "12,9 km", DurationMin = "14 min" });
            _routeLegs.Add(new RouteLegVm { Step = "Arribo", DistanceKm = "1,7 km", DurationMin = "3 min" });
        }

        /// <summary>
        /// Skipped while a chosen suggestion is being written into the box, since that text is
        /// already resolved.
        /// </summary>
        private async Task RefreshOriginSuggestionsAsync()
        {
            if (_suppressOriginLookup)
            {
                return;
            }

            // Null text is treated as empty; trimming means spaces alone never reach the
            // three-character minimum.
            var input = (OriginTextBox.Text ?? string.Empty).Trim();
            await RefreshSuggestionsAsync(input, _originSuggestions, OriginSuggestionsListBox, OriginSuggestionsPopup)
                .ConfigureAwait(true);
        }

        private async Task RefreshDestinationSuggestionsAsync()
        {
            if (_suppressDestinationLookup)
            {
                return;
            }

            var input = (DestinationTextBox.Text ?? string.Empty).Trim();
            await RefreshSuggestionsAsync(input, _destinationSuggestions, DestinationSuggestionsListBox, DestinationSuggestionsPopup)
                .ConfigureAwait(true);
        }

        /// <summary>
        /// Shared by both address boxes. It clears old predictions and closes the popup before any
        /// check, so stale suggestions vanish even when the new lookup is skipped.
        /// </summary>
        private async Task RefreshSuggestionsAsync(
            string input,
            ObservableCollection<AutocompletePredictionVm> target,
            ListBox listBox,
            System.Windows.Controls.Primitives.Popup popup)
        {
            target.Clear();
            popup.IsOpen = false;

            // Fewer than three trimmed characters sends no request; "ab" stops here with only a
            // status hint.
            if (input.Length < 3)
            {
                SetStatus("Escribe al menos 3 caracteres para sugerencias.");
                return;
            }

            // A stored cloud session is required even though the request may end up on the local
            // fallback.
            if (!HasCloudMapsAccess(out var accessMessage))
            {
                SetStatus(accessMessage);
                return;
            }

            try
            {
                SetStatus("Consultando sugerencias de direccion...");
                // Predictions are added in the order returned; the description becomes the text
                // put in the box and the place id is kept for routing.
                var results = await TryGetTrasladoSuggestionsAsync(input).ConfigureAwait(true);
                foreach (var item in results)
                {
                    target.Add(new AutocompletePredictionVm
                    {
                        Description = item.Description,
                        PlaceId = item.PlaceId
                    });
                }

                // List and popup are shown only when at least one prediction arrived.
                listBox.Visibility = target.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                popup.IsOpen = target.Count > 0;
                SetStatus(target.Count > 0 ? $"{target.Count} sugerencia(s) encontrada(s)." : "Sin sugerencias para ese texto.");
            }
            catch (Exception ex)
            {
                popup.IsOpen = false;
                SetStatus("Error al consultar sugerencias: " + ex.Message);
            }
        }

        /// <summary>
        /// Async void click handler: every await after the guards sits inside the try, so errors
        /// become status text. Order is selection check, session check, length check, route call,
        /// then totals, cost, legs, map and save.
        /// </summary>
        private async void OnSimulateRouteClick(object sender, RoutedEventArgs e)
        {
            if (!HasTransportSelection())
            {
                SetStatus("Selecciona un transporte antes de simular la ruta.");
                return;
            }

            if (!HasCloudMapsAccess(out var accessMessage))
            {
                SetStatus(accessMessage);
                return;
            }

            var originText = (OriginTextBox.Text ?? string.Empty).Trim();
            var destinationText = (DestinationTextBox.Text ?? string.Empty).Trim();
            // Both texts must reach three trimmed characters, the same minimum used for
            // suggestions.
            if (originText.Length < 3 || destinationText.Length < 3)
            {
                SetStatus("Origen y destino deben tener al menos 3 caracteres.");
                return;
            }

            try
            {
                SetStatus("Calculando ruta con CalsavexCloud Maps...");
                // Chosen suggestion ids are passed along so a picked address can be routed by id;
                // both are null after the user edits the text.
                var route = await ComputeRouteAsync(originText, destinationText, _selectedOriginPlaceId, _selectedDestinationPlaceId)
                    .ConfigureAwait(true);

                DistanceValueTextBlock.Text = route.DistanceText;
                DurationValueTextBlock.Text = route.DurationText;
                // The estimate takes the distance as an argument, but _lastDistanceKm must be set
                // before UpdateActionButtonsState, which enables Recalculate only when it is
                // positive.
                var estimatedCost = EstimateRouteCost(route.DistanceKmValue);
                _lastDistanceKm = route.DistanceKmValue;
                ApplyEstimatedCostResult(estimatedCost);
                UpdateActionButtonsState();

                _routeLegs.Clear();
                // With no legs from the service, a single row summarizes the whole route.
                if (route.Legs.Count == 0)
                {
                    _routeLegs.Add(new RouteLegVm
                    {
                        Step = "Ruta principal",
                        DistanceKm = route.DistanceText,
                        DurationMin = route.DurationText
                    });
                }
                else
                {
                    // Legs are labelled in order from "Tramo 1".
                    var idx = 1;
                    foreach (var leg in route.Legs)
                    {
                        _routeLegs.Add(new RouteLegVm
                        {
                            Step = $"Tramo {idx++}",
                            DistanceKm = leg.DistanceText,
                            DurationMin = leg.DurationText
                        });
                    }
                }

                await RenderRouteMapAsync(route.MapImageDataUri, route.ExternalRouteUrl).ConfigureAwait(true);
                SetStatus("Ruta calculada correctamente. " + estimatedCost.SourceHint);
                // State is saved only on success; when the route call throws, _lastDistanceKm and
                // the cost fields keep their previous values.
                SaveStateToDocument();
            }
            catch (Exception ex)
            {
                // The placeholder replaces whatever map was shown before.
                RenderMapPlaceholder("No se pudo renderizar la ruta.");
                SetStatus("Error al calcular ruta: " + ex.Message);
                UpdateActionButtonsState();
            }
        }

        /// <summary>
        /// Recomputes cost from the stored distance with the current selection, factor and load,
        /// without any network call.
        /// </summary>
        private void OnRecalculateClick(object sender, RoutedEventArgs e)
        {
            if (!HasTransportSelection())
            {
                SetStatus("Selecciona un transporte antes de recalcular.");
                return;
            }

            if (_lastDistanceKm <= 0d)
            {
                SetStatus("Primero simula una ruta para obtener distancia.");
                return;
            }

            var recalculated = EstimateRouteCost(_lastDistanceKm);
            ApplyEstimatedCostResult(recalculated);
            if (!string.IsNullOrWhiteSpace(recalculated.SourceHint))
            {
                SetStatus("Costo recalculado. " + recalculated.SourceHint);
            }
            SaveStateToDocument();
        }

        /// <summary>
        /// Runs when load inputs change. Trips are recounted at once, cost is refreshed only if a
        /// route exists, and state is saved either way.
        /// </summary>
        private void OnLoadInputsChanged(object sender, TextChangedEventArgs e)
        {
            RefreshLoadSummary();
            if (_lastDistanceKm > 0d)
            {
                var estimated = EstimateRouteCost(_lastDistanceKm);
                ApplyEstimatedCostResult(estimated);
            }
            SaveStateToDocument();
        }

        /// <summary>
        /// Pulls the total weight from the host again and, if a route exists, reprices it with the
        /// new trip count.
        /// </summary>
        private void OnTotalLoadClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RefreshLoadSummary();
            // The trip count is zero only when there is no weight and the extra-trips delta is
            // zero.
            if (_tripsRequired <= 0)
            {
                SetStatus("Sin peso en Itemizado. Revisa el footer 'Peso total piezas' y vuelve a hacer click en CargaTotal.");
                return;
            }

            if (_lastDistanceKm > 0d)
            {
                var estimated = EstimateRouteCost(_lastDistanceKm);
                ApplyEstimatedCostResult(estimated);
            }

            SetStatus($"Carga actualizada desde Itemizado (Peso total piezas). N.Viajes={_tripsRequired}.");
            SaveStateToDocument();
        }

        /// <summary>
        /// Fetches a route, corrects implausibly short durations, and copies the result into the
        /// panel's own view model. ConfigureAwait(false) is fine here because the only UI read, the
        /// map style, happens before the first await.
        /// </summary>
        private async Task<RouteResultVm> ComputeRouteAsync(
            string originText,
            string destinationText,
            string? originPlaceId,
            string? destinationPlaceId)
        {
            var mapStyle = GetSelectedMapStyle();
            var computed = await TryComputeTrasladoRouteAsync(
                originText,
                destinationText,
                originPlaceId,
                destinationPlaceId,
                mapStyle).ConfigureAwait(false);

            // Non-destructive copy that replaces only the total duration text and the leg list
            // with their corrected versions.
            computed = computed with
            {
                DurationText = NormalizeRouteDuration(computed.DistanceKmValue, computed.DurationText),
                Legs = NormalizeRouteLegDurations(computed.Legs)
            };

            return new RouteResultVm
            {
                DistanceText = computed.DistanceText,
                DistanceKmValue = computed.DistanceKmValue,
                DurationText = computed.DurationText,
                TollsText = computed.TollsText,
                TollsCostValue = computed.TollsCostValue,
                EncodedPolyline = computed.EncodedPolyline,
                ExternalRouteUrl = computed.ExternalRouteUrl,
                MapImageDataUri = computed.MapImageDataUri,
                CostText = "-",
                Legs = computed.Legs.Select(leg => new RouteLegResultVm
                {
                    DistanceText = leg.DistanceText,
                    DurationText = leg.DurationText
                }).ToList()
            };
        }

        /// <summary>
        /// Completes synchronously despite returning a Task. With no browser it returns before
        /// storing the link, so the Google Maps button keeps its previous address.
        /// </summary>
        private Task RenderRouteMapAsync(string mapImageDataUri, string externalRouteUrl)
        {
            if (!_mapBrowserAvailable)
            {
                return Task.CompletedTask;
            }

            // A blank link falls back to the generic maps page.
            _lastExternalRouteUrl = string.IsNullOrWhiteSpace(externalRouteUrl)
                ? "https://www.google.com/maps"
                : externalRouteUrl.Trim();

            // Without an image a placeholder with a link is shown; the message contains "<a ", so
            // RenderMapPlaceholder inserts it as HTML instead of encoding it.
            if (string.IsNullOrWhiteSpace(mapImageDataUri))
            {
                RenderMapPlaceholder("No se pudo cargar la imagen de mapa.<br/>Abre ruta: <a href='" + _lastExternalRouteUrl + "'>Google Maps</a>");
                return Task.CompletedTask;
            }

            if (_routeMapBrowser == null)
            {
                return Task.CompletedTask;
            }

            // The page script waits for the image, then fits it: scale = min(view/image) clamped
            // to 0.35–6, centered. A 2560×1440 image in an 800×450 view gives 0.3125, clamped to
            // 0.35, so 896×504 drawn at x −48, y −27. Dragging moves the offset; each wheel notch
            // multiplies or divides scale by 1.12, recomputing the offset so the point under the
            // cursor stays put. Wheel input is ignored until the first fit. IE=edge and the legacy
            // wheel and load hooks suit the Internet Explorer engine behind WPF WebBrowser.
            var html =
                "<!doctype html>\n" +
                "<html>\n" +
                "<head>\n" +
                "  <meta http-equiv='X-UA-Compatible' content='IE=edge' />\n" +
                "  <meta charset='utf-8' />\n" +
                "  <style>\n" +
                "    html, body { height: 100%; margin: 0; padding: 0; background: #1f2937; overflow: hidden; }\n" +
                "    .wrap {\n" +
                "      height: 100%;\n" +
                "      width: 100%;\n" +
                "      overflow: hidden;\n" +
                "      box-sizing: border-box;\n" +
                "      position: relative;\n" +
                "      cursor: grab;\n" +
                "    }\n" +
                "    .inner {\n" +
                "      width: 100%;\n" +
                "      height: 100%;\n" +
                "      padding: 0;\n" +
                "      box-sizing: border-box;\n" +
                "      position: relative;\n" +
                "    }\n" +
                "    img {\n" +
                "      display: block;\n" +
                "      width: auto;\n" +
                "      height: auto;\n" +
                "      max-width: none;\n" +
                "      max-height: none;\n" +
                "      position: absolute;\n" +
                "      left: 0;\n" +
                "      top: 0;\n" +
                "      margin: 0;\n" +
                "      image-rendering: auto;\n" +
                "      -ms-interpolation-mode: bicubic;\n" +
                "      transform-origin: 0 0;\n" +
                "    }\n" +
                "  </style>\n" +
                "  <script type='text/javascript'>\n" +
                "    (function () {\n" +
                "      var wrap = null;\n" +
                "      var img = null;\n" +
                "      var state = {\n" +
                "        scale: 1,\n" +
                "        x: 0,\n" +
                "        y: 0,\n" +
                "        dragging: false,\n" +
                "        startX: 0,\n" +
                "        startY: 0,\n" +
                "        startTx: 0,\n" +
                "        startTy: 0,\n" +
                "        initialized: false\n" +
                "      };\n" +
                "\n" +
                "      function clamp(value, min, max) {\n" +
                "        return Math.max(min, Math.min(max, value));\n" +
                "      }\n" +
                "\n" +
                "      function apply() {\n" +
                "        if (!img) return;\n" +
                "        img.style.transform = 'translate(' + state.x + 'px,' + state.y + 'px) scale(' + state.scale + ')';\n" +
                "      }\n" +
                "\n" +
                "      function fitToViewport() {\n" +
                "        if (!wrap || !img || !img.naturalWidth || !img.naturalHeight) return;\n" +
                "        var vw = wrap.clientWidth || 1;\n" +
                "        var vh = wrap.clientHeight || 1;\n" +
                "        var iw = img.naturalWidth || 1;\n" +
                "        var ih = img.naturalHeight || 1;\n" +
                "        state.scale = Math.min(vw / iw, vh / ih);\n" +
                "        state.scale = clamp(state.scale, 0.35, 6);\n" +
                "        var scaledW = iw * state.scale;\n" +
                "        var scaledH = ih * state.scale;\n" +
                "        state.x = Math.round((vw - scaledW) / 2);\n" +
                "        state.y = Math.round((vh - scaledH) / 2);\n" +
                "        apply();\n" +
                "        state.initialized = true;\n" +
                "      }\n" +
                "\n" +
                "      function getPoint(evt) {\n" +
                "        var rect = wrap.getBoundingClientRect();\n" +
                "        return {\n" +
                "          x: evt.clientX - rect.left,\n" +
                "          y: evt.clientY - rect.top\n" +
                "        };\n" +
                "      }\n" +
                "\n" +
                "      function zoomAt(point, delta) {\n" +
                "        var factor = delta < 0 ? 1.12 : 1 / 1.12;\n" +
                "        var newScale = clamp(state.scale * factor, 0.35, 6);\n" +
                "        if (newScale === state.scale) return;\n" +
                "\n" +
                "        var worldX = (point.x - state.x) / state.scale;\n" +
                "        var worldY = (point.y - state.y) / state.scale;\n" +
                "        state.scale = newScale;\n" +
                "        state.x = point.x - worldX * state.scale;\n" +
                "        state.y = point.y - worldY * state.scale;\n" +
                "        apply();\n" +
                "      }\n" +
                "\n" +
                "      function onMouseDown(evt) {\n" +
                "        state.dragging = true;\n" +
                "        state.startX = evt.clientX;\n" +
                "        state.startY = evt.clientY;\n" +
                "        state.startTx = state.x;\n" +
                "        state.startTy = state.y;\n" +
                "        wrap.style.cursor = 'grabbing';\n" +
                "        evt.preventDefault();\n" +
                "      }\n" +
                "\n" +
                "      function onMouseMove(evt) {\n" +
                "        if (!state.dragging) return;\n" +
                "        state.x = state.startTx + (evt.clientX - state.startX);\n" +
                "        state.y = state.startTy + (evt.clientY - state.startY);\n" +
                "        apply();\n" +
                "        evt.preventDefault();\n" +
                "      }\n" +
                "\n" +
                "      function onMouseUp() {\n" +
                "        if (!state.dragging) return;\n" +
                "        state.dragging = false;\n" +
                "        wrap.style.cursor = 'grab';\n" +
                "      }\n" +
                "\n" +
                "      function onWheel(evt) {\n" +
                "        if (!state.initialized) return;\n" +
                "        var delta = evt.wheelDelta || -evt.detail || 0;\n" +
                "        if (!delta) return;\n" +
                "        var point = getPoint(evt);\n" +
                "        zoomAt(point, delta);\n" +
                "        if (evt.preventDefault) evt.preventDefault();\n" +
                "        evt.returnValue = false;\n" +
                "      }\n" +
                "\n" +
                "      function attach() {\n" +
                "        wrap = document.getElementById('wrap');\n" +
                "        img = document.getElementById('routeImg');\n" +
                "        if (!wrap || !img) return;\n" +
                "\n" +
                "        if (img.complete && img.naturalWidth > 0) {\n" +
                "          fitToViewport();\n" +
                "        } else {\n" +
                "          img.onload = fitToViewport;\n" +
                "        }\n" +
                "\n" +
                "        wrap.onmousedown = onMouseDown;\n" +
                "        wrap.onmousemove = onMouseMove;\n" +
                "        wrap.onmouseup = onMouseUp;\n" +
                "        wrap.onmouseleave = onMouseUp;\n" +
                "        wrap.onmousewheel = onWheel;\n" +
                "        wrap.addEventListener('DOMMouseScroll', onWheel, false);\n" +
                "      }\n" +
                "\n" +
                "      if (document.readyState === 'complete' || document.readyState === 'interactive') {\n" +
                "        setTimeout(attach, 0);\n" +
                "      } else if (window.addEventListener) {\n" +
                "        window.addEventListener('load', attach, false);\n" +
                "      } else {\n" +
                "        window.attachEvent('onload', attach);\n" +
                "      }\n" +
                "    })();\n" +
                "  </script>\n" +
                "</head>\n" +
                "<body>\n" +
                "  <div class='wrap' id='wrap'>\n" +
                "    <div class='inner'>\n" +
                "      <img alt='Ruta' id='routeImg' src='" + mapImageDataUri + "' />\n" +
                "    </div>\n" +
                "  </div>\n" +
                "</body>\n" +
                "</html>";

            // The page is loaded from memory and the image travels inside it as a data URI.
            NavigateHtml(html);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cloud first. Only an InvalidOperationException whose message passes
        /// IsMapsEndpointFallbackEligible switches to the local fallback; any other exception
        /// reaches RefreshSuggestionsAsync. ConfigureAwait(true) keeps the catch on the UI thread,
        /// which SetStatus needs because it writes a TextBlock.
        /// </summary>
        private async Task<IReadOnlyList<CalsavexCloudTrasladoSuggestion>> TryGetTrasladoSuggestionsAsync(string input)
        {
            try
            {
                return await _cloudMapsService.GetTrasladoSuggestionsAsync(input, System.Threading.CancellationToken.None).ConfigureAwait(true);
            }
            catch (InvalidOperationException ex) when (IsMapsEndpointFallbackEligible(ex))
            {
                SetStatus("CalsavexCloud Maps no respondió; usando fallback local de desarrollo.");
                return await QueryGoogleAutocompleteFallbackAsync(input).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same cloud-then-fallback pattern as suggestions, for a full route with map image; other
        /// exceptions reach OnSimulateRouteClick.
        /// </summary>
        private async Task<CalsavexCloudTrasladoRouteResult> TryComputeTrasladoRouteAsync(
            string originText,
            string destinationText,
            string? originPlaceId,
            string? destinationPlaceId,
            string mapStyle)
        {
            try
            {
                return await _cloudMapsService.ComputeTrasladoRouteAsync(
                        originText,
                        destinationText,
                        originPlaceId,
                        destinationPlaceId,
                        mapStyle,
                        System.Threading.CancellationToken.None)
                    .ConfigureAwait(true);
            }
            catch (InvalidOperationException ex) when (IsMapsEndpointFallbackEligible(ex))
            {
                SetStatus("CalsavexCloud Maps no respondió; usando fallback local de desarrollo.");
                return await ComputeRouteFallbackAsync(originText, destinationText, originPlaceId, destinationPlaceId, mapStyle)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Case-insensitive substring test on the message: "404", "503", "maps" or the cloud
        /// service's error marker text. For example, "HTTP 503 Service Unavailable" qualifies; an
        /// unrelated timeout message does not.
        /// </summary>
        private static bool IsMapsEndpointFallbackEligible(Exception ex)
        {
            var message = ex.Message ?? string.Empty;
            return message.Contains("404", StringComparison.OrdinalIgnoreCase)
                || message.Contains("503", StringComparison.OrdinalIgnoreCase)
                || message.Contains("maps", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Calsavex Cloud error", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs an API key from the environment or throws. Places API (New) is asked first. An
        /// empty answer, which includes any HTTP failure there, falls through to the legacy Places
        /// Autocomplete endpoint, whose errors do throw.
        /// </summary>
        private static async Task<IReadOnlyList<CalsavexCloudTrasladoSuggestion>> QueryGoogleAutocompleteFallbackAsync(string input)
        {
            var apiKey = ResolveMapsApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("No hay Google Maps API key local disponible para fallback.");
            }

            // First attempt: Places API (New) autocomplete.
            var v1 = await QueryGoogleAutocompleteV1Async(input, apiKey).ConfigureAwait(false);
            if (v1.Count > 0)
            {
                return v1.Select(x => new CalsavexCloudTrasladoSuggestion(x.Description, x.PlaceId)).ToArray();
            }

            // Fallback for older projects: Places Autocomplete (legacy).
            var legacy = await QueryGoogleAutocompleteLegacyAsync(input, apiKey).ConfigureAwait(false);
            return legacy.Select(x => new CalsavexCloudTrasladoSuggestion(x.Description, x.PlaceId)).ToArray();
        }

        /// <summary>
        /// Computes the route, then fetches a static map for its polyline; a failed map only yields
        /// an empty image, not an exception.
        /// </summary>
        private static async Task<CalsavexCloudTrasladoRouteResult> ComputeRouteFallbackAsync(
            string originText,
            string destinationText,
            string? originPlaceId,
            string? destinationPlaceId,
            string mapStyle)
        {
            var apiKey = ResolveMapsApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("No hay Google Maps API key local disponible para fallback.");
            }

            var route = await ComputeRouteLegacyAsync(apiKey, originText, destinationText, originPlaceId, destinationPlaceId)
                .ConfigureAwait(false);

            var imageDataUri = await RenderRouteMapFallbackAsync(
                    apiKey,
                    route.EncodedPolyline,
                    originText,
                    destinationText,
                    mapStyle)
                .ConfigureAwait(false);

            // Rewrapped in the cloud result type so ComputeRouteAsync treats both sources alike.
            return new CalsavexCloudTrasladoRouteResult(
                route.DistanceText,
                route.DistanceKmValue,
                route.DurationText,
                route.TollsText,
                route.TollsCostValue,
                route.EncodedPolyline,
                route.ExternalRouteUrl,
                imageDataUri,
                route.Legs.Select(x => new CalsavexCloudTrasladoRouteLeg(x.DistanceText, x.DurationText)).ToArray());
        }

        /// <summary>
        /// The product-specific variable wins over GOOGLE_MAPS_API_KEY; when neither is set the
        /// result is empty and both fallbacks throw.
        /// </summary>
        private static string ResolveMapsApiKey()
        {
            var env = Environment.GetEnvironmentVariable("CALSAVEX_GOOGLE_MAPS_API_KEY");
            if (!string.IsNullOrWhiteSpace(env))
            {
                return env.Trim();
            }

            env = Environment.GetEnvironmentVariable("GOOGLE_MAPS_API_KEY");
            return env?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// POST to Places API (New) autocomplete in Spanish, limited to Chile. The field mask
        /// restricts the response to place id and text.
        /// </summary>
        private static async Task<List<AutocompletePredictionVm>> QueryGoogleAutocompleteV1Async(string input, string apiKey)
        {
            const string endpoint = "https://places.googleapis.com/v1/places:autocomplete";
            var request = new
            {
                input,
                languageCode = "es",
                includedRegionCodes = new[] { "CL" }
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Headers.Add("X-Goog-Api-Key", apiKey);
            req.Headers.Add("X-Goog-FieldMask", "suggestions.placePrediction.placeId,suggestions.placePrediction.text");
            req.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");

            using var res = await Http.SendAsync(req).ConfigureAwait(false);
            var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A non-success status returns an empty list instead of throwing, so
            // QueryGoogleAutocompleteFallbackAsync moves on to the legacy endpoint.
            if (!res.IsSuccessStatusCode)
            {
                return new List<AutocompletePredictionVm>();
            }

            using var doc = JsonDocument.Parse(json);
            var result = new List<AutocompletePredictionVm>();
            var root = doc.RootElement;
            if (!root.TryGetProperty("suggestions", out var suggestions) || suggestions.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (var item in suggestions.EnumerateArray())
            {
                if (!item.TryGetProperty("placePrediction", out var prediction) || prediction.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var description = string.Empty;
                // The readable address sits at placePrediction.text.text.
                if (prediction.TryGetProperty("text", out var textObj)
                    && textObj.ValueKind == JsonValueKind.Object
                    && textObj.TryGetProperty("text", out var raw))
                {
                    description = raw.GetString() ?? string.Empty;
                }

                var placeId = prediction.TryGetProperty("placeId", out var pid)
                    ? (pid.GetString() ?? string.Empty)
                    : string.Empty;
                // Predictions without text are dropped; a missing place id is kept as empty, and
                // BuildWaypoint then routes by address.
                if (!string.IsNullOrWhiteSpace(description))
                {
                    result.Add(new AutocompletePredictionVm { Description = description, PlaceId = placeId });
                }
            }

            return result;
        }

        /// <summary>
        /// GET to legacy Places Autocomplete in Spanish, restricted to country CL; input and key
        /// are URL-escaped into the query string.
        /// </summary>
        private static async Task<List<AutocompletePredictionVm>> QueryGoogleAutocompleteLegacyAsync(string input, string apiKey)
        {
            var url = "https://maps.googleapis.com/maps/api/place/autocomplete/json" +
                      "?input=" + Uri.EscapeDataString(input) +
                      "&language=es" +
                      "&components=country:cl" +
                      "&key=" + Uri.EscapeDataString(apiKey);

            using var res = await Http.GetAsync(url).ConfigureAwait(false);
            var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"HTTP {(int)res.StatusCode}");
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var status = root.TryGetProperty("status", out var statusRaw) ? (statusRaw.GetString() ?? string.Empty) : string.Empty;
            // Any status other than OK or ZERO_RESULTS throws; ZERO_RESULTS ends with an empty
            // list.
            if (!string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(status, "ZERO_RESULTS", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("HTTP 403");
            }

            var result = new List<AutocompletePredictionVm>();
            if (!root.TryGetProperty("predictions", out var predictions) || predictions.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (var p in predictions.EnumerateArray())
            {
                var description = p.TryGetProperty("description", out var d) ? (d.GetString() ?? string.Empty) : string.Empty;
                var placeId = p.TryGetProperty("place_id", out var pid) ? (pid.GetString() ?? string.Empty) : string.Empty;
                if (!string.IsNullOrWhiteSpace(description))
                {
                    result.Add(new AutocompletePredictionVm { Description = description, PlaceId = placeId });
                }
            }

            return result;
        }

        /// <summary>
        /// Calls Routes API computeRoutes for one traffic-aware driving route in metric units. The
        /// field mask asks only for distance, duration, polyline, legs and toll info.
        /// </summary>
        private static async Task<RouteResultVm> ComputeRouteLegacyAsync(
            string apiKey,
            string originText,
            string destinationText,
            string? originPlaceId,
            string? destinationPlaceId)
        {
            const string endpoint = "https://routes.googleapis.com/directions/v2:computeRoutes";
            const string fieldMask =
                "routes.distanceMeters,routes.duration,routes.polyline.encodedPolyline,routes.legs.distanceMeters,routes.legs.duration,routes.travelAdvisory.tollInfo";

            var payload = new Dictionary<string, object?>
            {
                ["origin"] = BuildWaypoint(originText, originPlaceId),
                ["destination"] = BuildWaypoint(destinationText, destinationPlaceId),
                ["travelMode"] = "DRIVE",
                ["routingPreference"] = "TRAFFIC_AWARE",
                ["languageCode"] = "es-CL",
                ["units"] = "METRIC",
                ["computeAlternativeRoutes"] = false
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.Add("X-Goog-Api-Key", apiKey);
            request.Headers.Add("X-Goog-FieldMask", fieldMask);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is cut to 220 characters by TrimError.
                throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {TrimError(json)}");
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing or empty routes array is an error, not an empty result.
            if (!root.TryGetProperty("routes", out var routes) || routes.ValueKind != JsonValueKind.Array || routes.GetArrayLength() == 0)
            {
                throw new InvalidOperationException("Google Routes no devolvió rutas.");
            }

            // Only the first route is read; alternatives are not requested.
            var route = routes[0];
            var distanceMeters = route.TryGetProperty("distanceMeters", out var dist) ? dist.GetDouble() : 0d;
            // Routes returns durations as seconds strings such as "812s", which
            // ParseDurationSeconds reads.
            var durationSeconds = route.TryGetProperty("duration", out var dur) ? ParseDurationSeconds(dur.GetString()) : 0d;

            var legs = new List<RouteLegResultVm>();
            if (route.TryGetProperty("legs", out var routeLegs) && routeLegs.ValueKind == JsonValueKind.Array)
            {
                foreach (var leg in routeLegs.EnumerateArray())
                {
                    var legDistance = leg.TryGetProperty("distanceMeters", out var ld) ? ld.GetDouble() : 0d;
                    var legDuration = leg.TryGetProperty("duration", out var ldur) ? ParseDurationSeconds(ldur.GetString()) : 0d;
                    legs.Add(new RouteLegResultVm
                    {
                        DistanceText = FormatKm(legDistance),
                        DurationText = FormatDuration(legDuration)
                    });
                }
            }

            var hasTolls = false;
            var tollCost = 0d;
            var tollCurrency = string.Empty;
            // The presence of a tollInfo object alone marks the route as tolled, even without
            // prices. Prices are summed regardless of currency, and the first currency code seen
            // is kept.
            if (route.TryGetProperty("travelAdvisory", out var advisory)
                && advisory.ValueKind == JsonValueKind.Object
                && advisory.TryGetProperty("tollInfo", out var tollInfo)
                && tollInfo.ValueKind == JsonValueKind.Object)
            {
                hasTolls = true;
                if (tollInfo.TryGetProperty("estimatedPrice", out var prices) && prices.ValueKind == JsonValueKind.Array)
                {
                    foreach (var p in prices.EnumerateArray())
                    {
                        var units = p.TryGetProperty("units", out var u) ? ParseFlexibleDoubleOrZero(u.GetString()) : 0d;
                        // Each price is units (a string) plus nanos over 10^9: units "2500" and
                        // nanos 500000000 give 2500.5.
                        var nanos = p.TryGetProperty("nanos", out var n) ? (n.GetDouble() / 1_000_000_000d) : 0d;
                        tollCost += units + nanos;
                        if (string.IsNullOrWhiteSpace(tollCurrency) && p.TryGetProperty("currencyCode", out var cur))
                        {
                            tollCurrency = cur.GetString() ?? string.Empty;
                        }
                    }
                }
            }

            // 37,400 m becomes DistanceKmValue 37.4. Tolls read "No", "Sí", or the rounded amount
            // with its currency. The external link is built from the address texts, not the place
            // ids.
            return new RouteResultVm
            {
                DistanceText = FormatKm(distanceMeters),
                DistanceKmValue = Math.Max(0, distanceMeters) / 1000d,
                DurationText = FormatDuration(durationSeconds),
                TollsText = hasTolls ? (tollCost > 0 ? $"{tollCost:N0} {tollCurrency}".Trim() : "Sí") : "No",
                TollsCostValue = tollCost,
                EncodedPolyline = route.TryGetProperty("polyline", out var poly) && poly.TryGetProperty("encodedPolyline", out var encoded)
                    ? (encoded.GetString() ?? string.Empty)
                    : string.Empty,
                ExternalRouteUrl =
                    $"https://www.google.com/maps/dir/?api=1&origin={Uri.EscapeDataString(originText)}&destination={Uri.EscapeDataString(destinationText)}&travelmode=driving",
                MapImageDataUri = string.Empty,
                CostText = "-",
                Legs = legs
            };
        }

        /// <summary>
        /// Returns a base64 PNG data URI of the route, or an empty string when the key or polyline
        /// is blank or both image requests fail.
        /// </summary>
        private static async Task<string> RenderRouteMapFallbackAsync(
            string apiKey,
            string encodedPolyline,
            string originText,
            string destinationText,
            string mapStyle)
        {
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(encodedPolyline))
            {
                return string.Empty;
            }

            var encodedPath = Uri.EscapeDataString(encodedPolyline);
            var safeMapType = Uri.EscapeDataString(mapStyle);
            var safeKey = Uri.EscapeDataString(apiKey);
            var safeOrigin = Uri.EscapeDataString(originText);
            var safeDestination = Uri.EscapeDataString(destinationText);
            // 1280×720 at scale 2 yields a 2560×1440 image with the encoded polyline drawn five
            // pixels wide.
            var pathUrl =
                $"https://maps.googleapis.com/maps/api/staticmap?" +
                $"size=1280x720&scale=2&maptype={safeMapType}" +
                $"&path=weight:5|color:0x2E86DEFF|enc:{encodedPath}" +
                $"&key={safeKey}";

            try
            {
                var bytes = await Http.GetByteArrayAsync(pathUrl).ConfigureAwait(false);
                return "data:image/png;base64," + Convert.ToBase64String(bytes);
            }
            catch
            {
                // When the path map fails, a second map with green O and red D markers at the two
                // addresses is tried.
                var fallbackUrl =
                    $"https://maps.googleapis.com/maps/api/staticmap?" +
                    $"size=1280x720&scale=2&maptype={safeMapType}" +
                    $"&markers=color:green|label:O|{safeOrigin}" +
                    $"&markers=color:red|label:D|{safeDestination}" +
                    $"&key={safeKey}";

                try
                {
                    var bytes = await Http.GetByteArrayAsync(fallbackUrl).ConfigureAwait(false);
                    return "data:image/png;base64," + Convert.ToBase64String(bytes);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// The combo item's text is lowercased; any value outside the four map types becomes
        /// roadmap.
        /// </summary>
        private string GetSelectedMapStyle()
        {
            var value = MapStyleComboBox?.SelectedItem?.ToString() ?? "roadmap";
            var normalized = value.Trim().ToLowerInvariant();
            return normalized is "roadmap" or "satellite" or "terrain" or "hybrid"
                ? normalized
                : "roadmap";
        }

        /// <summary>
        /// Messages containing "&lt;a " are inserted as HTML so the link works; all others are
        /// HTML-encoded and show characters like &lt; or &amp; literally.
        /// </summary>
        private void RenderMapPlaceholder(string message)
        {
            if (!_mapBrowserAvailable)
            {
                return;
            }

            var safeMessage = message ?? string.Empty;
            var htmlMessage = safeMessage.Contains("<a ", StringComparison.OrdinalIgnoreCase)
                ? safeMessage
                : WebUtility.HtmlEncode(safeMessage);

            var html =
                "<!doctype html>\n" +
                "<html>\n" +
                "<head>\n" +
                "  <meta http-equiv='X-UA-Compatible' content='IE=edge' />\n" +
                "  <meta charset='utf-8' />\n" +
                "  <style>\n" +
                "    html, body { height: 100%; margin: 0; background: #111827; color: #e5e7eb; font-family: Segoe UI, sans-serif; }\n" +
                "    .wrap { height: 100%; display: flex; align-items: center; justify-content: center; text-align: center; padding: 16px; box-sizing: border-box; overflow: hidden; }\n" +
                "    a { color: #93c5fd; }\n" +
                "  </style>\n" +
                "</head>\n" +
                "<body><div class='wrap'>" + htmlMessage + "</div></body>\n" +
                "</html>";

            NavigateHtml(html);
        }

        private void NavigateHtml(string html)
        {
            // Does nothing when no browser was created.
            _routeMapBrowser?.NavigateToString(html);
        }

        /// <summary>
        /// Only an absolute http or https address is opened; anything else opens the generic maps
        /// page. Shell execute hands the address to the default browser, and failures go to the
        /// status line.
        /// </summary>
        private void OnOpenInGoogleMapsClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var isWebUrl = Uri.TryCreate(_lastExternalRouteUrl, UriKind.Absolute, out var routeUri)
                    && (routeUri.Scheme == Uri.UriSchemeHttps || routeUri.Scheme == Uri.UriSchemeHttp);
                Process.Start(new ProcessStartInfo
                {
                    FileName = !isWebUrl || string.IsNullOrWhiteSpace(_lastExternalRouteUrl)
                        ? "https://www.google.com/maps"
                        : _lastExternalRouteUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                SetStatus("No se pudo abrir Google Maps: " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes the trip count, then checks distance, rate table, selection and rate per km in
        /// that order; the first failing check returns cost "-" with a hint. Example: 250 km ×
        /// 1,500/km = 375,000 base; factor 1.2 gives 450,000 per trip; 3 trips give 1,350,000.
        /// </summary>
        private EstimatedCostResultVm EstimateRouteCost(double distanceKm)
        {
            RefreshLoadSummary();

            if (distanceKm <= 0)
            {
                return new EstimatedCostResultVm { CostText = "-", SourceHint = "Sin distancia para estimar costo.", CostValue = 0d };
            }

            // The rate table is only checked for being non-empty; the per-km value comes from the
            // selected option built by RefreshEquipmentTypes.
            var rates = _transportRatesProvider?.Invoke() ?? new List<TransportRateRef>();
            if (rates.Count == 0)
            {
                return new EstimatedCostResultVm { CostText = "-", SourceHint = "No hay tabla de transporte en APU para estimar.", CostValue = 0d };
            }

            if (EquipmentComboBox?.SelectedItem is not TransportOptionVm selected)
            {
                return new EstimatedCostResultVm { CostText = "-", SourceHint = "Selecciona un transporte para estimar costo.", CostValue = 0d };
            }

            var valuePerKm = Math.Max(0d, selected.ValueByKm);
            if (valuePerKm <= 0d)
            {
                return new EstimatedCostResultVm { CostText = "-", SourceHint = "La alternativa de transporte seleccionada no tiene valor por km válido.", CostValue = 0d };
            }

            var trips = Math.Max(0, _tripsRequired);
            // A blank, unparseable or non-positive factor counts as 1.
            var factor = Math.Max(0d, ParsePositiveDouble(CostFactorTextBox?.Text, 1d));
            var automaticBase = distanceKm * valuePerKm;
            var useOverride = UnitCostOverrideCheckBox?.IsChecked == true;
            // The override replaces only the base; the factor still multiplies it. An unparseable
            // or non-positive override falls back to the automatic base.
            var appliedBase = useOverride
                ? ParseClpAmount(UnitCostOverrideTextBox?.Text, automaticBase)
                : automaticBase;
            var unitCost = appliedBase * factor;
            var totalCost = unitCost * trips;
            // Hint shown in the status line after simulating or recalculating.
            var source = $"Tarifa: {selected.TipoEquipo} / {selected.Destino} ({valuePerKm:N0}/km). Viajes={trips}, Factor={factor:0.##}.";

            return new EstimatedCostResultVm
            {
                BaseUnitCostText = Math.Round(appliedBase).ToString("N0"),
                BaseUnitCostValue = appliedBase,
                AppliedUnitCostText = FormatClpAmount(unitCost),
                AppliedUnitCostValue = unitCost,
                CostText = FormatClpAmount(totalCost),
                SourceHint = source,
                CostValue = totalCost,
                FactorValue = factor,
                AutomaticBaseUnitCostText = Math.Round(automaticBase).ToString("N0"),
                AutomaticBaseUnitCostValue = automaticBase
            };
        }

        /// <summary>
        /// Pushes an estimate into the override box, unit-cost, total and trip labels, and stores
        /// the values later used for sending to the budget and for toggling the override.
        /// </summary>
        private void ApplyEstimatedCostResult(EstimatedCostResultVm result)
        {
            var overrideActive = UnitCostOverrideCheckBox?.IsChecked == true;
            // The override box is rewritten unless the override is on and the user is typing in
            // it, so an edit in progress is never overwritten.
            var shouldUpdateOverrideTextBox =
                UnitCostOverrideTextBox != null
                && (!overrideActive || !UnitCostOverrideTextBox.IsKeyboardFocusWithin);

            if (shouldUpdateOverrideTextBox && UnitCostOverrideTextBox != null)
            {
                // Without this flag the programmatic text change could trigger another
                // recalculation and save through OnTrasladoPreferenceChanged.
                _suppressTrasladoUiUpdate = true;
                try
                {
                    UnitCostOverrideTextBox.Text = result.BaseUnitCostText;
                }
                finally
                {
                    _suppressTrasladoUiUpdate = false;
                }
                UnitCostOverrideTextBox.IsReadOnly = UnitCostOverrideCheckBox?.IsChecked != true;
            }

            if (AppliedUnitCostTextBlock != null)
            {
                AppliedUnitCostTextBlock.Text = result.AppliedUnitCostText;
            }

            if (EstimatedCostValueTextBlock != null)
            {
                EstimatedCostValueTextBlock.Text = result.CostText;
            }

            if (TripsValueTextBlock != null)
            {
                TripsValueTextBlock.Text = _tripsRequired.ToString(CultureInfo.InvariantCulture);
            }

            _lastAutomaticUnitCost = result.AutomaticBaseUnitCostValue;
            _lastUnitCost = result.AppliedUnitCostValue;
            _lastEstimatedCost = result.CostValue;
            UpdateAppliedUnitCostVisualState(result.FactorValue);
        }

        /// <summary>
        /// A factor differing from 1 by more than 0.0001 paints the applied unit cost with the
        /// warning brush, then the accent brush, then dark orange. At 1, ClearValue returns the
        /// text to its styled color.
        /// </summary>
        private void UpdateAppliedUnitCostVisualState(double factor)
        {
            if (AppliedUnitCostTextBlock == null)
            {
                return;
            }

            if (Math.Abs(factor - 1d) > 0.0001)
            {
                var warningBrush = TryFindResource("WarningForegroundBrush") as Brush;
                if (warningBrush == null)
                {
                    warningBrush = TryFindResource("PanelAccentBrush") as Brush ?? Brushes.DarkOrange;
                }
                AppliedUnitCostTextBlock.Foreground = warningBrush;
            }
            else
            {
                AppliedUnitCostTextBlock.ClearValue(TextBlock.ForegroundProperty);
            }
        }

        /// <summary>
        /// Chilean culture used for peso amounts and override text.
        /// </summary>
        private static readonly CultureInfo EsCl = new("es-CL");

        /// <summary>
        /// Rounds to whole pesos with es-CL grouping: 1,349,999.6 shows as "$ 1.350.000".
        /// </summary>
        private static string FormatClpAmount(double value)
        {
            return "$ " + Math.Round(value).ToString("N0", EsCl);
        }

        /// <summary>
        /// Needs a budget callback plus a positive stored cost and distance, so a route must have
        /// been simulated and priced first.
        /// </summary>
        private void OnSendToBudgetClick(object sender, RoutedEventArgs e)
        {
            if (_applyTransportToBudgetAction == null)
            {
                SetStatus("No hay conexión con APU para enviar presupuesto.");
                return;
            }

            if (_lastEstimatedCost <= 0d || _lastDistanceKm <= 0d)
            {
                SetStatus("Primero simula la ruta para calcular costo.");
                return;
            }

            // Piece count is at least 1 and the factor is re-read from its box. Round trip and new
            // line are always false here, overriding the payload defaults.
            var payload = new TransportBudgetPayload
            {
                Origin = (OriginTextBox.Text ?? string.Empty).Trim(),
                Destination = (DestinationTextBox.Text ?? string.Empty).Trim(),
                PieceCount = Math.Max(1, _pieceCountProvider?.Invoke() ?? 1),
                EquipmentType = EquipmentComboBox.SelectedItem is TransportOptionVm option
                    ? option.TipoEquipo + " / " + option.Destino
                    : string.Empty,
                DistanceKm = _lastDistanceKm,
                TotalCost = _lastEstimatedCost,
                Trips = Math.Max(0, _tripsRequired),
                Factor = Math.Max(0d, ParsePositiveDouble(CostFactorTextBox?.Text, 1d)),
                RoundTrip = false,
                ValueByKm = GetSelectedValueByKm(),
                AddAsNewLine = false
            };

            _applyTransportToBudgetAction(payload);
            SetStatus("Costo de traslado enviado a APU > Presupuesto.");
        }

        /// <summary>
        /// Rebuilds the transport options from the host's rates, keeping the current selection when
        /// its key survives, then refreshes the buttons.
        /// </summary>
        private void RefreshEquipmentTypes()
        {
            var previous = (EquipmentComboBox?.SelectedItem as TransportOptionVm)?.Key ?? string.Empty;
            _equipmentTypes.Clear();

            // Rows missing a type or destination are skipped; the rest are ordered
            // case-insensitively by type, then destination.
            var rates = (_transportRatesProvider?.Invoke() ?? new List<TransportRateRef>())
                .Where(r => !string.IsNullOrWhiteSpace(r.TipoEquipo) && !string.IsNullOrWhiteSpace(r.Destino))
                .OrderBy(r => r.TipoEquipo, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Destino, StringComparer.OrdinalIgnoreCase);

            foreach (var rate in rates)
            {
                var tipo = (rate.TipoEquipo ?? string.Empty).Trim();
                var destino = (rate.Destino ?? string.Empty).Trim();
                var valuePerKm = Math.Max(0d, rate.ValorPorKm);
                // Without an explicit rate per km one is derived: price 900,000 over 600 km gives
                // 1,500/km.
                if (valuePerKm <= 0d && rate.Km > 0d && rate.PrecioVenta > 0d)
                {
                    valuePerKm = rate.PrecioVenta / rate.Km;
                }

                // Rows that still have no positive rate are left out of the list.
                if (valuePerKm <= 0d)
                {
                    continue;
                }

                // Key is type|destination|rate rounded to four decimals; rows with the same key,
                // ignoring case, appear once.
                var key = $"{tipo}|{destino}|{Math.Round(valuePerKm, 4):0.####}";
                if (_equipmentTypes.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                _equipmentTypes.Add(new TransportOptionVm
                {
                    Key = key,
                    TipoEquipo = tipo,
                    Destino = destino,
                    ValueByKm = valuePerKm,
                    Display = $"{tipo} - {destino} ({valuePerKm:N0}/km)"
                });
            }

            // The previous option is selected again by key if still present; otherwise the
            // selection is cleared, which disables Simulate.
            if (EquipmentComboBox != null)
            {
                if (!string.IsNullOrWhiteSpace(previous)
                    && _equipmentTypes.Any(t => string.Equals(t.Key, previous, StringComparison.OrdinalIgnoreCase)))
                {
                    SelectTransportOptionByKey(previous);
                }
                else
                {
                    EquipmentComboBox.SelectedIndex = -1;
                }
            }

            UpdateActionButtonsState();
        }

        /// <summary>
        /// Waypoint in Routes API shape: a place id when one was chosen, otherwise the free address
        /// text.
        /// </summary>
        private static object BuildWaypoint(string address, string? placeId)
        {
            if (!string.IsNullOrWhiteSpace(placeId))
            {
                return new Dictionary<string, object>
                {
                    ["placeId"] = placeId.Trim()
                };
            }

            return new Dictionary<string, object>
            {
                ["address"] = address
            };
        }

        /// <summary>
        /// 12,900 m gives "12.9 km", using the current culture's decimal separator.
        /// </summary>
        private static string FormatKm(double meters)
        {
            var km = Math.Max(0d, meters) / 1000d;
            return $"{km:0.0} km";
        }

        /// <summary>
        /// Rounds to whole minutes with a one-minute floor: 20 s gives "1 min", 3,600 s gives "1
        /// h", and 5,400 s gives "1 h 30 min".
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            var totalMin = (int)Math.Round(Math.Max(0d, seconds) / 60d);
            if (totalMin < 60)
            {
                return $"{Math.Max(1, totalMin)} min";
            }

            var h = totalMin / 60;
            var m = totalMin % 60;
            return m == 0 ? $"{h} h" : $"{h} h {m} min";
        }

        /// <summary>
        /// Routes over 80 km whose time is below 35% of a drive at 80 km/h get that drive time
        /// instead. For 400 km the minimum is 18,000 s; a reported "1 h 30 min" (5,400 s) is under
        /// 6,300 s, so "5 h" is shown.
        /// </summary>
        private static string NormalizeRouteDuration(double distanceKm, string durationText)
        {
            var parsed = ParseDurationSeconds(durationText);
            var minimumReasonable = distanceKm <= 0
                ? parsed
                : (distanceKm / 80d) * 3600d;
            if (distanceKm > 80d && parsed < minimumReasonable * 0.35)
            {
                return FormatDuration(minimumReasonable);
            }

            return string.IsNullOrWhiteSpace(durationText)
                ? FormatDuration(parsed)
                : durationText;
        }

        /// <summary>
        /// Applies the same 80 km/h floor per leg. A leg with blank or zero duration gets
        /// distance/80 hours; other legs pass through unchanged.
        /// </summary>
        private static IReadOnlyList<CalsavexCloudTrasladoRouteLeg> NormalizeRouteLegDurations(
            IReadOnlyList<CalsavexCloudTrasladoRouteLeg> legs)
        {
            if (legs == null || legs.Count == 0)
            {
                return legs ?? Array.Empty<CalsavexCloudTrasladoRouteLeg>();
            }

            var normalized = new List<CalsavexCloudTrasladoRouteLeg>(legs.Count);
            foreach (var leg in legs)
            {
                var distanceKm = ParseDistanceKm(leg.DistanceText);
                var durationSeconds = ParseDurationSeconds(leg.DurationText);
                // On long inter-city segments, duration tends to be much better estimated using distance/80km/h.
                var minimumDuration = distanceKm > 80 ? (distanceKm / 80d) * 3600d : 0d;
                if (distanceKm > 80 && durationSeconds < minimumDuration * 0.35)
                {
                    normalized.Add(leg with { DurationText = FormatDuration(minimumDuration) });
                }
                else if (string.IsNullOrWhiteSpace(leg.DurationText) || durationSeconds <= 0)
                {
                    normalized.Add(leg with { DurationText = FormatDuration((distanceKm / 80d) * 3600d) });
                }
                else
                {
                    normalized.Add(leg);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Strips "km" and parses with invariant culture: "120 km" gives 120; unparseable text
        /// gives 0.
        /// </summary>
        private static double ParseDistanceKm(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0d;
            }

            var normalized = text.Trim().ToLowerInvariant().Replace("km", string.Empty).Trim();
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : 0d;
        }

        /// <summary>
        /// Accepts four forms: seconds with an "s" suffix, ISO 8601 "PT…", spoken "1 h 30 min", and
        /// a bare number of seconds. Anything else gives 0.
        /// </summary>
        private static double ParseDurationSeconds(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0d;
            }

            var normalized = text.Trim();
            // "812s" gives 812.
            if (normalized.EndsWith("s", StringComparison.OrdinalIgnoreCase)
                && double.TryParse(normalized[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var secondsSuffix))
            {
                return secondsSuffix;
            }

            // Digits collect in a buffer until a designator: "PT1H30M" gives 3600 + 1800 = 5400.
            // Unknown designators reset the buffer without storing a value.
            if (normalized.StartsWith("PT", StringComparison.OrdinalIgnoreCase))
            {
                double hours = 0, minutes = 0, seconds = 0;
                var buffer = string.Empty;
                foreach (char c in normalized[2..])
                {
                    if (char.IsDigit(c) || c == '.')
                    {
                        buffer += c;
                        continue;
                    }

                    if (!double.TryParse(buffer, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        buffer = string.Empty;
                        continue;
                    }

                    switch (c)
                    {
                        case 'H': hours = value; break;
                        case 'M': minutes = value; break;
                        case 'S': seconds = value; break;
                    }

                    buffer = string.Empty;
                }

                return hours * 3600d + minutes * 60d + seconds;
            }

            // Each number followed by a token starting with h or min is kept: "1 h 30 min" gives
            // 5400 and "45 min" gives 2700.
            if (normalized.Contains("h", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("min", StringComparison.OrdinalIgnoreCase))
            {
                var hourValue = 0d;
                var minuteValue = 0d;
                var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                for (var i = 0; i < parts.Length - 1; i++)
                {
                    if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        continue;
                    }

                    var suffix = parts[i + 1];
                    if (suffix.StartsWith("h", StringComparison.OrdinalIgnoreCase))
                    {
                        hourValue = value;
                    }
                    else if (suffix.StartsWith("min", StringComparison.OrdinalIgnoreCase))
                    {
                        minuteValue = value;
                    }
                }

                // With no number found this falls through to the bare-number parse.
                if (hourValue > 0d || minuteValue > 0d)
                {
                    return hourValue * 3600d + minuteValue * 60d;
                }
            }

            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var fallback)
                ? fallback
                : 0d;
        }

        /// <summary>
        /// Short enough for a status message; an empty body reads "sin detalle".
        /// </summary>
        private static string TrimError(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return "sin detalle";
            }

            return json.Length <= 220 ? json : json[..220];
        }

        /// <summary>
        /// A user edit drops the chosen place id, since the text may no longer match it, restarts
        /// the debounce and saves. Edits before setup finishes or during suggestion commits are
        /// ignored.
        /// </summary>
        private void OnOriginTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isFullyInitialized)
            {
                return;
            }

            if (_suppressOriginLookup)
            {
                return;
            }

            _selectedOriginPlaceId = null;
            _originDebounceTimer.Stop();
            _originDebounceTimer.Start();
            SaveStateToDocument();
        }

        private void OnDestinationTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isFullyInitialized)
            {
                return;
            }

            if (_suppressDestinationLookup)
            {
                return;
            }

            _selectedDestinationPlaceId = null;
            _destinationDebounceTimer.Stop();
            _destinationDebounceTimer.Start();
            SaveStateToDocument();
        }

        /// <summary>
        /// Commits a clicked origin suggestion. The suppress flag keeps the text write from
        /// clearing the new place id or starting another lookup.
        /// </summary>
        private void OnOriginSuggestionSelected(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSuggestionCommit)
            {
                return;
            }

            if (OriginSuggestionsListBox.SelectedItem is not AutocompletePredictionVm item)
            {
                return;
            }

            _suppressOriginLookup = true;
            OriginTextBox.Text = item.Description;
            _selectedOriginPlaceId = item.PlaceId;
            // Clearing the selection lets the same item be picked again; the resulting re-entry
            // stops at the type check above.
            OriginSuggestionsListBox.SelectedItem = null;
            OriginSuggestionsPopup.IsOpen = false;
            _suppressOriginLookup = false;
            SetStatus("Origen seleccionado desde CalsavexCloud Maps.");
            SaveStateToDocument();
        }

        private void OnDestinationSuggestionSelected(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSuggestionCommit)
            {
                return;
            }

            if (DestinationSuggestionsListBox.SelectedItem is not AutocompletePredictionVm item)
            {
                return;
            }

            _suppressDestinationLookup = true;
            DestinationTextBox.Text = item.Description;
            _selectedDestinationPlaceId = item.PlaceId;
            DestinationSuggestionsListBox.SelectedItem = null;
            DestinationSuggestionsPopup.IsOpen = false;
            _suppressDestinationLookup = false;
            SetStatus("Destino seleccionado desde CalsavexCloud Maps.");
            SaveStateToDocument();
        }

        /// <summary>
        /// Arrow, Enter and Escape handling for the origin box while its suggestion list is open.
        /// </summary>
        private void OnOriginTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleSuggestionKeyNavigation(OriginSuggestionsListBox, OriginSuggestionsPopup, true, e);
        }

        private void OnDestinationTextBoxPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleSuggestionKeyNavigation(DestinationSuggestionsListBox, DestinationSuggestionsPopup, false, e);
        }

        /// <summary>
        /// Returns early when the list is empty or the popup is closed, so keys behave normally in
        /// the text box.
        /// </summary>
        private void HandleSuggestionKeyNavigation(
            ListBox listBox,
            System.Windows.Controls.Primitives.Popup popup,
            bool isOrigin,
            System.Windows.Input.KeyEventArgs e)
        {
            if (listBox == null || listBox.Items.Count == 0)
            {
                return;
            }

            if (!popup.IsOpen)
            {
                return;
            }

            if (e.Key == System.Windows.Input.Key.Down)
            {
                _suppressSuggestionCommit = true;
                try
                {
                    // Down from no selection goes to the first item and stops at the last.
                    var nextIndex = listBox.SelectedIndex < 0 ? 0 : Math.Min(listBox.SelectedIndex + 1, listBox.Items.Count - 1);
                    listBox.SelectedIndex = nextIndex;
                    listBox.ScrollIntoView(listBox.SelectedItem);
                }
                finally
                {
                    _suppressSuggestionCommit = false;
                }

                e.Handled = true;
                return;
            }

            if (e.Key == System.Windows.Input.Key.Up)
            {
                _suppressSuggestionCommit = true;
                try
                {
                    // Up stops at the first item.
                    var prevIndex = listBox.SelectedIndex <= 0 ? 0 : listBox.SelectedIndex - 1;
                    listBox.SelectedIndex = prevIndex;
                    listBox.ScrollIntoView(listBox.SelectedItem);
                }
                finally
                {
                    _suppressSuggestionCommit = false;
                }

                e.Handled = true;
                return;
            }

            // Enter commits the highlighted prediction or, with none, the first one. The key is
            // marked handled even when nothing could be committed.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                var selected = listBox.SelectedItem as AutocompletePredictionVm
                    ?? listBox.Items[0] as AutocompletePredictionVm;

                if (selected != null)
                {
                    if (isOrigin)
                    {
                        _suppressOriginLookup = true;
                        OriginTextBox.Text = selected.Description;
                        _selectedOriginPlaceId = selected.PlaceId;
                        OriginSuggestionsListBox.SelectedItem = null;
                        OriginSuggestionsPopup.IsOpen = false;
                        _suppressOriginLookup = false;
                        SetStatus("Origen seleccionado desde CalsavexCloud Maps.");
                    }
                    else
                    {
                        _suppressDestinationLookup = true;
                        DestinationTextBox.Text = selected.Description;
                        _selectedDestinationPlaceId = selected.PlaceId;
                        DestinationSuggestionsListBox.SelectedItem = null;
                        DestinationSuggestionsPopup.IsOpen = false;
                        _suppressDestinationLookup = false;
                        SetStatus("Destino seleccionado desde CalsavexCloud Maps.");
                    }
                    SaveStateToDocument();
                }

                e.Handled = true;
                return;
            }

            // Escape only closes the popup; the text and suggestion list stay as they are.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                popup.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shared handler for preference controls. Ignored during restore and programmatic override
        /// writes; otherwise it refreshes buttons, reprices when a route exists, remembers a manual
        /// base, reports the hint and saves.
        /// </summary>
        private void OnTrasladoPreferenceChanged(object sender, RoutedEventArgs e)
        {
            if (_isRestoringState || _suppressTrasladoUiUpdate)
            {
                return;
            }

            UpdateActionButtonsState();

            if (_lastDistanceKm > 0)
            {
                var estimated = EstimateRouteCost(_lastDistanceKm);
                ApplyEstimatedCostResult(estimated);

                if (UnitCostOverrideCheckBox?.IsChecked == true && UnitCostOverrideTextBox != null)
                {
                    // Records the manual base so unchecking and rechecking the override restores
                    // it; unparseable text records 0.
                    _lastManualUnitCostBase = ParseClpAmount(UnitCostOverrideTextBox.Text, 0d);
                }

                if (!string.IsNullOrWhiteSpace(estimated.SourceHint))
                {
                    SetStatus("Costo actualizado. " + estimated.SourceHint);
                }
            }
            SaveStateToDocument();
        }

        /// <summary>
        /// Returns 0 when the host has no rates, even if an option is still selected.
        /// </summary>
        private double GetSelectedValueByKm()
        {
            var rates = _transportRatesProvider?.Invoke() ?? new List<TransportRateRef>();
            if (rates.Count == 0)
            {
                return 0d;
            }

            if (EquipmentComboBox?.SelectedItem is not TransportOptionVm selected)
            {
                return 0d;
            }

            return Math.Max(0d, selected.ValueByKm);
        }

        private bool HasTransportSelection()
        {
            return EquipmentComboBox?.SelectedItem is TransportOptionVm;
        }

        /// <summary>
        /// Simulate needs a transport; Recalculate also needs a distance from a prior route.
        /// </summary>
        private void UpdateActionButtonsState()
        {
            var hasTransport = HasTransportSelection();

            if (SimulateRouteButton != null)
            {
                SimulateRouteButton.IsEnabled = hasTransport;
            }

            if (RecalculateButton != null)
            {
                RecalculateButton.IsEnabled = hasTransport && _lastDistanceKm > 0d;
            }
        }

        /// <summary>
        /// Restores the saved form. It returns quietly with no active document or no stored JSON,
        /// and swallows bad JSON. The finally block always clears the restore flag and recounts
        /// trips.
        /// </summary>
        private void LoadStateFromDocument()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            var json = doc.Strings.GetValue(TrasladoStateDocKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            try
            {
                var state = JsonSerializer.Deserialize<TrasladoDocState>(json);
                if (state == null)
                {
                    return;
                }

                // Raised before any control is set, so handlers fired by these writes neither save
                // nor recalculate a half-restored form.
                _isRestoringState = true;
                OriginTextBox.Text = string.IsNullOrWhiteSpace(state.Origin) ? DefaultOriginText : state.Origin;
                // A null destination keeps whatever the box already holds.
                DestinationTextBox.Text = state.Destination ?? DestinationTextBox.Text;
                // Matching by key comes first and the older EquipmentType text second; either can
                // only pick options already in the list.
                SelectTransportOptionByKey(state.TransportKey);
                if (EquipmentComboBox.SelectedItem == null)
                {
                    SelectTransportOptionFromLegacyValue(state.EquipmentType);
                }
                SelectComboByValue(MapStyleComboBox, state.MapStyle);
                // Stored values of zero or less fall back to 20,000 kg and factor 1.
                MaxLoadTextBox.Text = state.MaxLoadKg > 0 ? state.MaxLoadKg.ToString("0.##", CultureInfo.InvariantCulture) : "20000";
                CostFactorTextBox.Text = state.Factor > 0 ? state.Factor.ToString("0.##", CultureInfo.InvariantCulture) : "1";
                if (UnitCostOverrideCheckBox != null)
                {
                    UnitCostOverrideCheckBox.IsChecked = state.UseUnitCostOverride;
                }
                if (UnitCostOverrideTextBox != null)
                {
                    var stateFactor = Math.Max(0d, ParsePositiveDouble(CostFactorTextBox.Text, 1d));
                    var displayOverride = state.UnitCostOverride;
                    // JSON without a Version reads as 2, the class default. Such states stored the
                    // override with the factor applied, so it is divided out: 600,000 with factor
                    // 1.2 becomes 500,000.
                    if (state.Version < 3 && state.UseUnitCostOverride && state.UnitCostOverride > 0d && stateFactor > 0d)
                    {
                        // Legacy state stored override including factor; normalize to per-km/base override for current model.
                        displayOverride = state.UnitCostOverride / stateFactor;
                    }

                    // With the override off the box shows the last automatic base, or "-" before
                    // any estimate.
                    UnitCostOverrideTextBox.Text = state.UseUnitCostOverride && state.UnitCostOverride > 0
                        ? displayOverride.ToString("N0", EsCl)
                        : (_lastAutomaticUnitCost > 0 ? _lastAutomaticUnitCost.ToString("N0", EsCl) : "-");
                    UnitCostOverrideTextBox.IsReadOnly = !state.UseUnitCostOverride;
                    _lastManualUnitCostBase = state.UseUnitCostOverride ? displayOverride : 0d;
                }
                // Assigned after the text boxes because OnOriginTextChanged and
                // OnDestinationTextChanged clear the ids when the text changes.
                _selectedOriginPlaceId = state.OriginPlaceId;
                _selectedDestinationPlaceId = state.DestinationPlaceId;
            }
            catch
            {
            }
            finally
            {
                _isRestoringState = false;
                RefreshLoadSummary();
                UpdateActionButtonsState();
            }
        }

        /// <summary>
        /// Writes the form as version-3 JSON, with the override stored as a base before the factor.
        /// Skipped during restore, before setup, when a control is missing or with no active
        /// document.
        /// </summary>
        private void SaveStateToDocument()
        {
            if (_isRestoringState)
            {
                return;
            }

            if (!_isFullyInitialized)
            {
                return;
            }

            if (OriginTextBox == null || DestinationTextBox == null || EquipmentComboBox == null || MapStyleComboBox == null
                || MaxLoadTextBox == null || CostFactorTextBox == null || UnitCostOverrideCheckBox == null || UnitCostOverrideTextBox == null)
            {
                return;
            }

            // A blank origin is replaced in the box itself, not only in the saved state.
            if (string.IsNullOrWhiteSpace(OriginTextBox.Text))
            {
                OriginTextBox.Text = DefaultOriginText;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            // EquipmentType holds the option's display text for older readers; TransportKey is
            // what restore tries first.
            var state = new TrasladoDocState
            {
                Origin = string.IsNullOrWhiteSpace(OriginTextBox.Text) ? DefaultOriginText : OriginTextBox.Text,
                Destination = DestinationTextBox.Text,
                EquipmentType = EquipmentComboBox.SelectedItem?.ToString() ?? string.Empty,
                TransportKey = (EquipmentComboBox.SelectedItem as TransportOptionVm)?.Key ?? string.Empty,
                MapStyle = MapStyleComboBox.SelectedItem?.ToString() ?? "roadmap",
                MaxLoadKg = ParsePositiveDouble(MaxLoadTextBox.Text, 20000d),
                Version = 3,
                Factor = ParsePositiveDouble(CostFactorTextBox.Text, 1d),
                UseUnitCostOverride = UnitCostOverrideCheckBox.IsChecked == true,
                UnitCostOverride = UnitCostOverrideCheckBox.IsChecked == true ? ParseClpAmount(UnitCostOverrideTextBox.Text, 0d) : 0d,
                OriginPlaceId = _selectedOriginPlaceId,
                DestinationPlaceId = _selectedDestinationPlaceId
            };

            var json = JsonSerializer.Serialize(state);
            doc.Strings.SetString(TrasladoStateDocKey, json);
        }

        /// <summary>
        /// Selects the first item whose text matches case-insensitively; a blank value leaves the
        /// selection unchanged.
        /// </summary>
        private static void SelectComboByValue(System.Windows.Controls.ComboBox combo, string value)
        {
            if (combo == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            foreach (var item in combo.Items)
            {
                if (string.Equals(item?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Selects the option whose key matches case-insensitively; no match leaves the current
        /// selection unchanged.
        /// </summary>
        private void SelectTransportOptionByKey(string key)
        {
            if (EquipmentComboBox == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            foreach (var item in _equipmentTypes)
            {
                if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    EquipmentComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Picks the first option whose type or destination occurs anywhere in the stored text,
        /// ignoring case.
        /// </summary>
        private void SelectTransportOptionFromLegacyValue(string legacy)
        {
            if (EquipmentComboBox == null || string.IsNullOrWhiteSpace(legacy))
            {
                return;
            }

            // Support previous persisted state where EquipmentType stored only tipo_equipo.
            var normalized = legacy.Trim();
            var found = _equipmentTypes.FirstOrDefault(i =>
                normalized.IndexOf(i.TipoEquipo, StringComparison.OrdinalIgnoreCase) >= 0
                || normalized.IndexOf(i.Destino, StringComparison.OrdinalIgnoreCase) >= 0);

            if (found != null)
            {
                EquipmentComboBox.SelectedItem = found;
            }
        }

        /// <summary>
        /// Invariant integer of zero or more; anything else returns the fallback.
        /// </summary>
        private static int ParseNonNegativeInt(string? text, int fallback)
        {
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var val) && val >= 0
                ? val
                : fallback;
        }

        /// <summary>
        /// Flexible parse that rejects zero and negatives: "0" or "abc" return the fallback.
        /// </summary>
        private static double ParsePositiveDouble(string? text, double fallback)
        {
            return TryParseFlexibleDouble(text, out var val) && val > 0
                ? val
                : fallback;
        }

        /// <summary>
        /// Strips $, spaces, dots and commas, then parses an integer: "$ 1.250.000" gives 1250000.
        /// Blank, invalid or non-positive text returns the fallback.
        /// </summary>
        private static double ParseClpAmount(string? text, double fallback)
        {
            var value = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            value = value.Replace("$", string.Empty)
                .Replace(" ", string.Empty)
                .Replace(".", string.Empty)
                .Replace(",", string.Empty);

            return double.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var clp) && clp > 0
                ? clp
                : fallback;
        }

        private static double ParseFlexibleDoubleOrZero(string? text)
        {
            return TryParseFlexibleDouble(text, out var val) ? val : 0d;
        }

        /// <summary>
        /// Treats the last of comma or dot as the decimal mark when both occur: "1.234,5" and
        /// "1,234.5" both give 1234.5. A lone comma is decimal ("1,22" gives 1.22), and with no
        /// comma a dot is decimal.
        /// </summary>
        private static bool TryParseFlexibleDouble(string? text, out double value)
        {
            value = 0d;
            var raw = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            var normalized = raw;
            var lastComma = normalized.LastIndexOf(',');
            var lastDot = normalized.LastIndexOf('.');

            if (lastComma >= 0 && lastDot >= 0)
            {
                // Decide decimal separator by which one appears last.
                var decimalSeparator = lastComma > lastDot ? ',' : '.';
                var thousandsSeparator = decimalSeparator == ',' ? '.' : ',';
                normalized = normalized.Replace(thousandsSeparator.ToString(), string.Empty);
                normalized = normalized.Replace(decimalSeparator, '.');
            }
            else if (lastComma >= 0)
            {
                // Single decimal separator fallback: comma -> dot.
                normalized = normalized.Replace(".", string.Empty).Replace(',', '.');
            }
            else
            {
                normalized = normalized.Replace(",", string.Empty);
            }

            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Every message is prefixed with "Estado: ".
        /// </summary>
        private void SetStatus(string message)
        {
            if (StatusTextBlock != null)
            {
                StatusTextBlock.Text = "Estado: " + message;
            }
        }

        /// <summary>
        /// Only checks that a session with a refresh token is stored, not that it is still valid.
        /// </summary>
        private bool HasCloudMapsAccess(out string message)
        {
            var session = CalsavexCloudSettingsService.GetSession();
            if (session == null || string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                message = "Necesitas una sesion CalsavexCloud activa para usar Traslado.";
                return false;
            }

            message = string.Empty;
            return true;
        }

        /// <summary>
        /// Trips = ceil(weight / max load) + delta. Example: 45,000 kg with a 20,000 kg limit gives
        /// 3, plus the default delta of 2, for 5. Max load is at least 1 kg, and a blank or invalid
        /// delta counts as 2.
        /// </summary>
        private void RefreshLoadSummary()
        {
            var totalKg = Math.Max(0d, _totalLoadProvider?.Invoke() ?? 0d);
            var maxKg = Math.Max(1d, ParsePositiveDouble(MaxLoadTextBox?.Text, 20000d));
            var delta = ParseNonNegativeInt(TripsDeltaTextBox?.Text, 2);

            var baseTrips = totalKg <= 0 ? 0 : (int)Math.Ceiling(totalKg / maxKg);
            _tripsRequired = Math.Max(0, baseTrips) + Math.Max(0, delta);

            if (TotalLoadTextBlock != null)
            {
                TotalLoadTextBlock.Text = $"{Math.Round(totalKg, 0):N0} kg";
            }

            if (TripsRequiredTextBlock != null)
            {
                TripsRequiredTextBlock.Text = _tripsRequired.ToString(CultureInfo.InvariantCulture);
            }

            if (TripsValueTextBlock != null)
            {
                TripsValueTextBlock.Text = _tripsRequired.ToString(CultureInfo.InvariantCulture);
            }

            // With the override off the box stays read-only and mirrors the last automatic base;
            // the flag keeps the preference handler quiet.
            if (UnitCostOverrideCheckBox?.IsChecked != true && UnitCostOverrideTextBox != null)
            {
                _suppressTrasladoUiUpdate = true;
                try
                {
                    UnitCostOverrideTextBox.IsReadOnly = true;
                    if (_lastAutomaticUnitCost > 0)
                    {
                        UnitCostOverrideTextBox.Text = _lastAutomaticUnitCost.ToString("N0", EsCl);
                    }
                }
                finally
                {
                    _suppressTrasladoUiUpdate = false;
                }
            }
        }

        /// <summary>
        /// On unchecking, the typed value is stashed as the manual base and the automatic base is
        /// shown. On checking, the stored manual base is shown, or distance × rate when none
        /// exists. The factor color and full preference update follow.
        /// </summary>
        private void OnUnitCostOverrideCheckedChanged(object sender, RoutedEventArgs e)
        {
            if (UnitCostOverrideTextBox != null)
            {
                var enabled = UnitCostOverrideCheckBox?.IsChecked == true;
                UnitCostOverrideTextBox.IsReadOnly = !enabled;

                _suppressTrasladoUiUpdate = true;
                try
                {
                    if (!enabled)
                    {
                        _lastManualUnitCostBase = ParseClpAmount(UnitCostOverrideTextBox.Text, _lastManualUnitCostBase);
                    }

                    if (!enabled)
                    {
                        if (_lastAutomaticUnitCost > 0)
                        {
                            UnitCostOverrideTextBox.Text = _lastAutomaticUnitCost.ToString("N0", EsCl);
                        }
                    }
                    else
                    {
                        var automaticBase = _lastDistanceKm > 0
                            ? _lastDistanceKm * GetSelectedValueByKm()
                            : 0d;
                        var baseToShow = _lastManualUnitCostBase > 0
                            ? _lastManualUnitCostBase
                            : (automaticBase > 0 ? automaticBase : 0d);
                        if (baseToShow > 0)
                        {
                            UnitCostOverrideTextBox.Text = baseToShow.ToString("N0", EsCl);
                        }
                    }
                }
                finally
                {
                    _suppressTrasladoUiUpdate = false;
                }
            }

            // Recolors immediately, then runs the preference pipeline, which reprices and saves
            // unless a restore is running.
            UpdateAppliedUnitCostVisualState(ParsePositiveDouble(CostFactorTextBox?.Text, 1d));
            OnTrasladoPreferenceChanged(sender, e);
        }

        /// <summary>
        /// Row of the leg grid; all values are preformatted display text.
        /// </summary>
        public sealed class RouteLegVm
        {
            public string Step { get; set; } = string.Empty;
            public string DistanceKm { get; set; } = string.Empty;
            public string DurationMin { get; set; } = string.Empty;
        }

        /// <summary>
        /// One autocomplete hit; the place id may be empty when the source gave none.
        /// </summary>
        private sealed class AutocompletePredictionVm
        {
            public string Description { get; set; } = string.Empty;
            public string PlaceId { get; set; } = string.Empty;
        }

        /// <summary>
        /// Panel-side route built from both cloud and fallback results.
        /// </summary>
        private sealed class RouteResultVm
        {
            public string DistanceText { get; set; } = "-";
            public double DistanceKmValue { get; set; }
            public string DurationText { get; set; } = "-";
            public string TollsText { get; set; } = "-";
            public double TollsCostValue { get; set; }
            public string EncodedPolyline { get; set; } = string.Empty;
            public string ExternalRouteUrl { get; set; } = string.Empty;
            public string MapImageDataUri { get; set; } = string.Empty;
            public string CostText { get; set; } = "-";
            public List<RouteLegResultVm> Legs { get; set; } = new();
        }

        private sealed class RouteLegResultVm
        {
            public string DistanceText { get; set; } = "-";
            public string DurationText { get; set; } = "-";
        }

        /// <summary>
        /// Rate row supplied by the host; ValorPorKm is used when positive, otherwise PrecioVenta
        /// divided by Km.
        /// </summary>
        public sealed class TransportRateRef
        {
            public string TipoEquipo { get; set; } = string.Empty;
            public string Destino { get; set; } = string.Empty;
            public double PrecioVenta { get; set; }
            public double Km { get; set; }
            public double ValorPorKm { get; set; }
        }

        /// <summary>
        /// ToString returns Display, which the combo box shows and which is saved as EquipmentType.
        /// </summary>
        public sealed class TransportOptionVm
        {
            public string Key { get; set; } = string.Empty;
            public string TipoEquipo { get; set; } = string.Empty;
            public string Destino { get; set; } = string.Empty;
            public double ValueByKm { get; set; }
            public string Display { get; set; } = string.Empty;
            public override string ToString() => Display;
        }

        /// <summary>
        /// Result of EstimateRouteCost. Base is before the factor, applied is after it, and
        /// CostValue covers all trips.
        /// </summary>
        private sealed class EstimatedCostResultVm
        {
            public double BaseUnitCostValue { get; set; }
            public double AppliedUnitCostValue { get; set; }
            public double CostValue { get; set; }
            public double AutomaticBaseUnitCostValue { get; set; }
            public string BaseUnitCostText { get; set; } = "-";
            public string AppliedUnitCostText { get; set; } = "-";
            public string CostText { get; set; } = "-";
            public string SourceHint { get; set; } = string.Empty;
            public double FactorValue { get; set; } = 1d;
            public string AutomaticBaseUnitCostText { get; set; } = "-";
        }

        /// <summary>
        /// Data handed to the budget callback; OnSendToBudgetClick sets every field, so these
        /// defaults apply only to other creators.
        /// </summary>
        public sealed class TransportBudgetPayload
        {
            public string Origin { get; set; } = string.Empty;
            public string Destination { get; set; } = string.Empty;
            public int PieceCount { get; set; } = 1;
            public string EquipmentType { get; set; } = string.Empty;
            public double DistanceKm { get; set; }
            public double TotalCost { get; set; }
            public int Trips { get; set; } = 1;
            public double Factor { get; set; } = 1.22;
            public bool RoundTrip { get; set; } = true;
            public double ValueByKm { get; set; }
            public bool AddAsNewLine { get; set; }
        }

        /// <summary>
        /// Saved JSON shape. Version defaults to 2 so states written without it restore as the
        /// older format; current saves write 3, and a missing Factor reads as 1.22.
        /// </summary>
        private sealed class TrasladoDocState
        {
            public int Version { get; set; } = 2;
            public string? Origin { get; set; }
            public string? Destination { get; set; }
            public string? EquipmentType { get; set; }
            public string? TransportKey { get; set; }
            public string? MapStyle { get; set; }
            public double MaxLoadKg { get; set; } = 20000d;
            public double Factor { get; set; } = 1.22;
            public bool UseUnitCostOverride { get; set; }
            public double UnitCostOverride { get; set; }
            public string? OriginPlaceId { get; set; }
            public string? DestinationPlaceId { get; set; }
        }
    }
}
