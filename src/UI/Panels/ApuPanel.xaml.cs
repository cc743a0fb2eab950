/*
 * Holds the state and startup wiring of the APU costing panel: observable collections bound to its
 * grids, debounce timers, undo/redo stacks for resource tables, drag-and-drop fields for the
 * document block editor, and cloud workspace data. The constructor runs in a fixed order. It
 * localizes and binds, picks the state store, attaches each grid to its collection, applies
 * project, PDF and document defaults, and configures the combos. It then hooks collection and load
 * events and starts the budget table view. Every panel instance also joins one static save event,
 * so panels in the same process are notified of each other's saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Apu;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Products;
using NorviLin.Core.Services.Ui;
using NorviLin.UI.Adorners;
using NorviLin.UI.Rendering;
using NorviLin.UI.Windows;

namespace NorviLin.UI.Panels;

public partial class ApuPanel : UserControl
{
    private ICollectionView? _pieceBudgetCardsView;

    /// <summary>
    /// Static, so one invocation list is shared by all ApuPanel instances; each constructor adds
    /// its own OnSharedStateSaved handler, and any raise reaches every subscribed panel with the
    /// same uint value.
    /// </summary>
    private static event Action<ApuPanel, uint>? SharedStateSaved;

    /// <summary>
    /// Assigned by the hosting code; stays null unless set.
    /// </summary>
    public Action<string>? OpenApuInFloatingWorkspaceAction { get; set; }

    private Func<IReadOnlyList<UserProductRow>>? _userProductSourceProvider;

    /// <summary>
    /// Chosen once by BuildConfiguredStateStore in the constructor; _usingInMemoryStore records
    /// whether that choice was the in-memory store.
    /// </summary>
    private readonly IApuStateStore _stateStore;
    private readonly UserApuCatalogStore _userApuCatalogStore;
    private readonly ObservableCollection<ApuDefinition> _apus = [];
    private readonly ObservableCollection<ApuResourceItem> _materials = [];
    private readonly ObservableCollection<ApuResourceItem> _equipments = [];
    private readonly ObservableCollection<ApuResourceItem> _labor = [];
    private readonly ObservableCollection<ApuQuickSearchSuggestionVm> _apuQuickSearchSuggestions = [];
    private readonly ObservableCollection<BudgetRowVm> _budget = [];
    private readonly ObservableCollection<BudgetTableRowVm> _budgetTableRows = [];
    private readonly ObservableCollection<BudgetNBlockVm> _budgetNBlocks = [];
    /// <summary>
    /// Starts with one built-in style name; RefreshBudgetNFormStyleNames appends stored template
    /// names and never removes entries.
    /// </summary>
    private readonly ObservableCollection<string> _budgetNFormStyleNames = ["Cymeria"];
    private BudgetNDocumentState _budgetNDocumentState = new();
    private readonly ObservableCollection<TakeoffRowVm> _takeoff = [];
    private readonly ObservableCollection<PieceBudgetRowVm> _pieceBudget = [];
    private readonly HashSet<PieceVariableRowVm> _trackedPieceVariableRows = [];
    private readonly ObservableCollection<string> _apuCodes = [];
    private readonly ObservableCollection<string> _budgetPieceKeys = [];
    /// <summary>
    /// Four fixed source types; nothing in this part adds to or removes from the list.
    /// </summary>
    private readonly ObservableCollection<string> _budgetSourceTypes = ["Manual", "APU", "Piezas", "Traslado"];
    private readonly ObservableCollection<SummaryRowVm> _summaryStructure = [];
    private readonly ObservableCollection<UsageRowVm> _summaryMaterials = [];
    private readonly ObservableCollection<UsageRowVm> _summaryEquipment = [];
    private readonly ObservableCollection<UsageRowVm> _summaryLabor = [];
    private readonly ObservableCollection<TransportRateVm> _transportRates = [];
    private readonly List<ApuResourceItem> _catalogMaterials = [];
    private readonly List<ApuResourceItem> _catalogEquipment = [];
    private readonly List<ApuResourceItem> _catalogLabor = [];
    private readonly UserProductsStore _userProductsStore = new(UserProductsStore.DefaultPath());
    private readonly ApuCatalogService _apuCatalogService = new();
    private readonly RowHighlightConduit _highlightConduit = new();
    private readonly List<UserProductRow> _selectedUserProducts = [];
    /// <summary>
    /// The intervals for these timers are set in the constructor: 250 ms for quick search, 160 ms
    /// for the card filter and 30 s for the cloud heartbeat. The heartbeat is configured only when
    /// the panel is not a floating editor.
    /// </summary>
    private readonly DispatcherTimer _apuQuickSearchDebounceTimer = new();
    private readonly DispatcherTimer _pieceBudgetSearchDebounceTimer = new();
    private readonly DispatcherTimer _cloudPresenceHeartbeatTimer = new();
    /// <summary>
    /// Built from the machine name and the current process id, so it differs between machines and
    /// processes, but two panels in one process share the same id.
    /// </summary>
    private readonly string _cloudPresenceClientId = $"rhino-{Environment.MachineName}-{Process.GetCurrentProcess().Id}";

    private string _selectedApuCode = "";
    private string _pieceBudgetCardFilterText = string.Empty;
    /// <summary>
    /// Holds the latest filter text until the card-filter debounce tick passes it to
    /// ApplyPieceBudgetCardFilter.
    /// </summary>
    private string _pendingPieceBudgetCardFilterText = string.Empty;
    private string _budgetPdfLastModelName = "";
    private TakeoffRowVm? _takeoffContextRow;
    private PieceBudgetRowVm? _activePieceBudgetRow;
    private bool _loading;
    private bool _isApplyingApuCatalogBulkSurcharges;
    private bool _usingInMemoryStore;
    private bool _isApplyingGridEdit;
    private bool _isApuCatalogDuplicateWarningOpen;
    private bool _suppressApuQuickSearchLookup;
    private bool _suppressApuQuickSearchCommit;
    private bool _isApplyingResourceSnapshot;
    private bool _isBudgetFormExpanded;
    private bool _isAdjustingBudgetGridColumns;
    private bool _budgetGridColumnAdjustmentQueued;
    private BudgetTableViewMode _budgetTableViewMode = BudgetTableViewMode.Full;
    private CancellationTokenSource? _budgetNarrationCts;
    private Point _budgetNDragStartPoint;
    private BudgetNBlockVm? _budgetNDraggedBlock;
    private BudgetNDragAdorner? _budgetNDragAdorner;
    private AdornerLayer? _budgetNDragAdornerLayer;
    private Point _budgetNPaletteStartPoint;
    private const string BudgetNPaletteFormat = "NorviLin.PresupuestoN.PaletteWidget";
    private CosteoPdfSectionKind? _budgetNPaletteKind;
    private CosteoPdfSectionKind? _budgetNActivePaletteKind;
    private BudgetNElementLibraryWindow? _budgetNElementLibraryWindow;
    private int _budgetNDropIndex = -1;
    private string _budgetNSelectedContainerId = string.Empty;
    /// <summary>
    /// Undo and redo keep separate stacks of resource-table snapshots.
    /// </summary>
    private readonly Stack<ResourceTablesSnapshot> _resourceUndoStack = new();
    private readonly Stack<ResourceTablesSnapshot> _resourceRedoStack = new();
    private List<TakeoffRowVm>? _takeoffSummarySnapshot;
    private readonly List<CalsavexCloudLicenseService.CalsavexCloudOrganizationInfo> _calsavexOrganizations = [];
    private readonly List<CalsavexCloudLicenseService.CalsavexCloudProjectInfo> _calsavexProjects = [];
    private string _selectedOrganizationId = string.Empty;
    private bool _cloudWorkspaceAuthorized;
    private bool _cloudPresenceHeartbeatInFlight;
    private const string BackupFileKind = "calsavex-costeo/apu-backup";
    private const int BackupFileVersion = 1;
    private const string TransportBudgetPieceKey = "Varios";
    private const string CalsavexCloudPayloadKind = "calsavex-costeo/oriolcloud-project-export";
    /// <summary>
    /// Readonly and set first in the constructor; it decides whether the cloud presence heartbeat
    /// is wired.
    /// </summary>
    private readonly bool _isFloatingEditor;
    private bool _sharedStateSyncDisposed;

    public ApuPanel(bool isFloatingEditor = false)
    {
        _isFloatingEditor = isFloatingEditor;
        InitializeComponent();
        // Subscribing here means this panel also receives saves raised by any other panel
        // instance.
        SharedStateSaved += OnSharedStateSaved;
        NorviLin.Core.Services.Ui.UiLocalizationService.ApplyToVisualTree(this, NorviLin.Core.Services.Ui.UiLocalizationService.GetLanguage());
        // Setting DataContext to the panel itself lets XAML bindings reach its public properties
        // such as ApuCodesLookup and BudgetNBlocks.
        DataContext = this;
        _stateStore = BuildConfiguredStateStore();
        _userApuCatalogStore = new UserApuCatalogStore(UserApuCatalogStore.DefaultPath());
        _usingInMemoryStore = _stateStore is InMemoryApuStateStore;
        ApuQuickSearchSuggestionsListBox.ItemsSource = _apuQuickSearchSuggestions;
        _apuQuickSearchDebounceTimer.Interval = TimeSpan.FromMilliseconds(250);
        _apuQuickSearchDebounceTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once per start, so the suggestions refresh
            // once, 250 ms after the last restart.
            _apuQuickSearchDebounceTimer.Stop();
            RefreshApuQuickSearchSuggestions();
        };
        _pieceBudgetSearchDebounceTimer.Interval = TimeSpan.FromMilliseconds(160);
        _pieceBudgetSearchDebounceTimer.Tick += (_, _) =>
        {
            // Same one-shot pattern; the filter applied is whatever pending text was stored last,
            // not the text present when the timer started.
            _pieceBudgetSearchDebounceTimer.Stop();
            ApplyPieceBudgetCardFilter(_pendingPieceBudgetCardFilterText);
        };

        // ItemsSource receives a List copy projected through ToCatalogVm, not the observable
        // collection. Later changes to _apus do not show until ItemsSource is reassigned, and
        // since _apus is still empty here, the catalog grid starts empty.
        ApuCatalogGrid.ItemsSource = _apus.Select(ToCatalogVm).ToList();
        UpdateApuCatalogBulkSelectionSummary();
        // These grids are bound straight to their observable collections, so adds and removes
        // appear without reassignment.
        MaterialsGrid.ItemsSource = _materials;
        EquipmentsGrid.ItemsSource = _equipments;
        LaborGrid.ItemsSource = _labor;
        BudgetGrid.ItemsSource = _budget;
        BudgetNBlocksListBox.ItemsSource = _budgetNBlocks;
        TakeoffGrid.ItemsSource = _takeoff;
        PieceBudgetGrid.ItemsSource = _pieceBudget;
        ConfigurePieceBudgetCardsView();
        SummaryStructureGrid.ItemsSource = _summaryStructure;
        SummaryMaterialsGrid.ItemsSource = _summaryMaterials;
        SummaryEquipmentGrid.ItemsSource = _summaryEquipment;
        SummaryLaborGrid.ItemsSource = _summaryLabor;

        SeedTransportRates();
        SetProjectDefaults();
        InitializeBudgetPdfDefaults();
        InitializeBudgetNDefaults();
        RefreshBudgetNFormStyleNames();
        ConfigurePieceBudgetApuCombos();
        ConfigureBudgetCombos();
        LoadSelectedUserProducts();
        UpdateSummaryControlGeneral(0);
        UpdateProjectFooterVisibility();
        UpdatePersistenceModeStatus(null);
        // The cloud workspace starts unavailable, with a status message saying the license is not
        // validated yet.
        SetCloudWorkspaceAvailability(false, "Licencia NorviLin no validada aún.");
        _highlightConduit.Enabled = true;
        // Every change to the budget rows queues a column-width adjustment. In any view mode other
        // than Full, the derived table rows are also rebuilt so they stay in step with _budget.
        _budget.CollectionChanged += (_, _) =>
        {
            QueueBudgetGridColumnAdjustment();
            if (BudgetTableMode != BudgetTableViewMode.Full)
            {
                RefreshBudgetTableView();
            }
        };
        _budgetNBlocks.CollectionChanged += (_, _) => UpdateBudgetNHeader();
        // Column widths are queued again once the control has loaded.
        Loaded += (_, _) => QueueBudgetGridColumnAdjustment();
        if (!_isFloatingEditor)
        {
            _cloudPresenceHeartbeatTimer.Interval = TimeSpan.FromSeconds(30);
            // ConfigureAwait(true) resumes on the UI thread, where the panel's controls and fields
            // are used.
            _cloudPresenceHeartbeatTimer.Tick += async (_, _) =>
            {
                await PublishCloudPresenceHeartbeatAsync().ConfigureAwait(true);
            };
            // Publishes once on load as well, so presence is sent before the first 30-second tick.
            Loaded += async (_, _) => await PublishCloudPresenceHeartbeatAsync().ConfigureAwait(true);
        }

        // Runs last, after every collection is bound and defaults are set, so the table view and
        // grid mode start from the initial state.
        RefreshBudgetTableView();
        ConfigureBudgetGridMode();
    }

    /// <summary>
    /// Each property exposes the same collection instance the panel mutates, so bound controls see
    /// its changes.
    /// </summary>
    public ObservableCollection<string> ApuCodesLookup => _apuCodes;
    public ObservableCollection<BudgetTableRowVm> BudgetTableRows => _budgetTableRows;
    public ObservableCollection<BudgetNBlockVm> BudgetNBlocks => _budgetNBlocks;
    public ObservableCollection<string> BudgetNFormStyleNames => _budgetNFormStyleNames;

    private void RefreshBudgetNFormStyleNames()
    {
        // Blank or whitespace names are skipped. Duplicates are checked without regard to case, so
        // a stored name "cymeria" is not added because "Cymeria" is already present. Calling the
        // method again adds only names not seen before.
        foreach (string name in BudgetNFormTemplateStore.List()
                     .Select(x => x.Name)
                     .Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            if (!_budgetNFormStyleNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                _budgetNFormStyleNames.Add(name);
            }
        }
    }
}
