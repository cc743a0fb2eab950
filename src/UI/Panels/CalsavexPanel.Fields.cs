/*
 * Holds the state of a Rhino-hosted WPF panel. It defines constant keys for document and settings
 * storage, and keeps caches, selections and context for the OBJ, INS, ARM, Costeo, Avance and
 * Productos sections. It also holds timers, cancellation sources, undo/redo stacks and
 * licence/session flags. Collections and result lists are initialised inline, so they start empty
 * instead of null. The nested types carry data: init-only export rows and drawing layouts, records
 * for computed geometry and container caches, and small mutable items for products and history.
 * Only two members compute anything: the default folder path, built once, and the product key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Products;
using NorviLin.Core.Services.Ui;
using NorviLin.UI.Models;
using NorviLin.UI.Rendering;
using NorviLin.UI.Windows;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorviLin.UI.Panels
{
    // The panel's state: fields, document/settings keys and the small nested types the other pieces use.
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// String keys under which values are stored and looked up; changing one means anything
        /// already saved under the old string is no longer found by that key.
        /// </summary>
        private const string DocumentProjectUserTextKey = "PROYECTO";
        private const string TrackingProjectNameDocKey = "NorviLin.Tracking.ProjectName";
        private const string AdvanceDocKey = "NorviLin.Advance.Items";
        private const string AdvanceHistoryKey = "NorviLin.Advance.History";
        private const string AdvanceStatusKey = "NorviLin.Advance.Status";
        private const string AdvancePlansKey = "NorviLin.Advance.Plans";
        private const string ExplorerStateDocKey = "NorviLin.Explorer.State";
        private const string ArmFatherMapDocKey = "NorviLin.Arm.FatherMap";
        private const string PlanAuditKey = "NorviLin.Plan.Audit";
        private const string PlanAuditTeamAliasesKey = "NorviLin.Plan.Audit.TeamAliases";
        private const string PlanAuditLocalTeamAliasesSettingsKey = "NorviLin.PlanAudit.TeamAliases.Local";
        private const string DrawTableColumnsSettingsKey = "NorviLin.DrawTable.Columns";
        private const string ObjSummaryFooterText = "*[n] = cantidad de objetos resumidos con el mismo nombre.";
        /// <summary>
        /// Built once when the type initialises, from the current user's Documents folder, for
        /// example Documents\NorviLin\Draw.Form; Path.Combine inserts the platform separator and
        /// nothing here creates the folder.
        /// </summary>
        private static readonly string InsDrawFormDefaultFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NorviLin", "Draw.Form");

        /// <summary>
        /// Get-only auto-property, so it can be assigned only during construction.
        /// </summary>
        private ApuPanel ApuPanelControl { get; }
        private ContentControl? _apuCurrentHost;
        private readonly bool _isFloatingWorkspaceHost;
        private readonly bool _isCosteoPanelHost;
        private bool _isCosteoStandaloneMode;
        private bool _isRedirectingApuTopLevelTab;
        private CalsavexWorkspaceWindow? _floatingWorkspaceWindow;
        private UiLanguage _currentUiLanguage;
        private bool _isApplyingLanguageSelection;
        /// <summary>
        /// Keys are TabItem instances, which compare by reference, so each tab gets its own entry
        /// even when two tabs look identical.
        /// </summary>
        private readonly Dictionary<TabItem, Visibility> _tabVisibilityBeforePlaceholder = new();

        private readonly IObjectSearchService _searchService = new RhinoObjectSearchService();
        private readonly RowHighlightConduit _highlightConduit = new();
        private readonly List<ObjectTypeOption> _objectTypeOptions = new()
        {
            new ObjectTypeOption("Todos", null),
            new ObjectTypeOption("Sólidos / polisuperficies", ObjectType.Brep),
            new ObjectTypeOption("Extrusiones", ObjectType.Extrusion),
            new ObjectTypeOption("Mallas", ObjectType.Mesh),
            new ObjectTypeOption("Superficies", ObjectType.Surface),
            new ObjectTypeOption("Curvas", ObjectType.Curve),
            new ObjectTypeOption("Bloques", ObjectType.InstanceReference),
            new ObjectTypeOption("Puntos", ObjectType.Point),
            new ObjectTypeOption("Anotaciones", ObjectType.Annotation)
        };
        private List<LayerOption> _layerOptions = new();

        // OBJ.explorer
        private IReadOnlyList<ObjectInfoDto> _lastResults = Array.Empty<ObjectInfoDto>();
        /// <summary>
        /// Nullable, so null (no snapshot taken) stays distinct from a snapshot that is an empty
        /// list.
        /// </summary>
        private List<ObjectInfoDto>? _objSummarySnapshot;
        private ObjectInfoDto? _objContextDto;
        private string? _objContextHeader;

        // INS.explorer
        private List<InsContainer> _insContainers = new();
        /// <summary>
        /// Nested map from a container Guid to string keys, each holding a list of Guids; it is
        /// reassignable, unlike the readonly cache below, so a whole new map can replace it in one
        /// assignment.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, List<Guid>>> _insMatchMap = new();
        /// <summary>
        /// Per-container cache keyed by Guid; each entry keeps the meshes, the oriented bounds and
        /// the Rhino runtime serial number they were taken with.
        /// </summary>
        private readonly Dictionary<Guid, InsContainerCache> _insContainerCache = new();
        /// <summary>
        /// Nullable and unset at construction, so it is null until a source is assigned.
        /// </summary>
        private CancellationTokenSource? _insFilterCts;
        private bool _insIsFiltering;
        private DataRow? _insLastSelectedRow;
        private readonly HashSet<Guid> _insLastSelectedRowIds = new();
        private DataRowView? _insContextRowView;
        private string? _insContextHeader;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread it was created on, here the
        /// panel's UI thread, so its handler may touch controls directly.
        /// </summary>
        private readonly DispatcherTimer _insSearchSuggestionTimer = new();
        private bool _insSuggestionsSuppressTextChanged;

        // ARM
        private List<InsContainer> _armContainers = new();
        /// <summary>
        /// Candidates keyed by Guid; reassignable, so the whole map can be swapped at once.
        /// </summary>
        private Dictionary<Guid, ArmCandidate> _armCandidateMap = new();
        private Dictionary<Guid, Dictionary<string, List<Guid>>> _armMatchMap = new();
        private Guid? _armSelectedContainerId;
        private CancellationTokenSource? _armFilterCts;
        private bool _armIsFiltering;
        private DataRowView? _armContextRow;
        private string? _armContextHeader;
        private readonly DispatcherTimer _armSearchSuggestionTimer = new();
        private bool _armSuggestionsSuppressTextChanged;
        private readonly DispatcherTimer _armBlockEditReloadTimer = new();
        /// <summary>
        /// The outer dictionary uses OrdinalIgnoreCase, so keys such as "Main" and "MAIN" land in
        /// the same entry; the comparer of each inner dictionary is whatever it is created with.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, bool>> _drawTableColumnVisibility = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts false, so the visibility dictionary above begins empty until this flag is set.
        /// </summary>
        private bool _drawTableColumnVisibilityLoaded;

        // Costeo
        private List<CostItem> _costItems = new();
        private IReadOnlyList<ObjectInfoDto> _costResults = Array.Empty<ObjectInfoDto>();
        private List<CostItem>? _costSummarySnapshot;
        private CostItem? _costContextItem;
        private string? _costContextHeader;
        /// <summary>
        /// Nullable Guid, null until an item has been clicked; kept together with the header field
        /// below.
        /// </summary>
        private Guid? _costLastClickedItemId;
        private string? _costLastClickedHeader;

        // Avance
        private readonly ObservableCollection<AdvanceItem> _advanceItems = new();
        private IReadOnlyList<TrackingSyncExportService.PendingChangeRequestInfo> _pendingAdvanceRequests =
            Array.Empty<TrackingSyncExportService.PendingChangeRequestInfo>();

        // Productos
        private readonly UserProductsStore _userProductsStore = new(UserProductsStore.DefaultPath());
        /// <summary>
        /// One client per panel instance with a 60-second timeout; a request that runs longer fails
        /// with a TaskCanceledException instead of hanging.
        /// </summary>
        private readonly HttpClient _productsHttpClient = new() { Timeout = TimeSpan.FromSeconds(60) };
        private List<ProductOdooItem> _productsCatalogItems = new();
        private List<ProductOdooItem> _productsItems = new();
        /// <summary>
        /// Case-insensitive set, so two product keys that differ only in letter case count as the
        /// same selection.
        /// </summary>
        private HashSet<string> _productsSelectedKeys = new(StringComparer.OrdinalIgnoreCase);
        private ICollectionView? _productsView;
        private DateTime? _productsLastSyncLocal;

        // Explorer state, undo/redo
        private readonly DispatcherTimer _explorerStatePersistTimer = new();
        private bool _explorerStatePersistPending;
        private bool _isLoadingExplorerState;
        /// <summary>
        /// Two LIFO stacks of snapshots: Pop on each returns the most recently pushed state first.
        /// </summary>
        private readonly Stack<PanelStateSnapshot> _panelUndoStack = new();
        private readonly Stack<PanelStateSnapshot> _panelRedoStack = new();
        private bool _isApplyingPanelHistory;

        // Calsavex Cloud licence and session
        private bool _cloudLicenseGateActive = true;
        /// <summary>
        /// Both message fields start as empty strings rather than null.
        /// </summary>
        private string _cloudLicenseGateReason = string.Empty;
        private string _cloudLicenseLastErrorMessage = string.Empty;
        private bool _cloudLicenseValidatedThisSession;
        private bool _isConfigCloudRefreshInFlight;
        private readonly DispatcherTimer _cloudSessionWatchdogTimer = new();
        private bool _lastSessionPresent;
        private string _lastSessionFingerprint = string.Empty;

        /// <summary>One Costeo row as the APU take-off receives it.</summary>
        public sealed class CosteoExportRow
        {
            public int Item { get; init; }
            public string TakeoffId { get; init; } = string.Empty;
            public string Elemento { get; init; } = string.Empty;
            public double A { get; init; }
            public double B { get; init; }
            public double H { get; init; }
            public int Cantidad { get; init; }
            public double VolumenM3 { get; init; }
            public double? QuantiaKgM3 { get; init; }
            public double FeKgUnit { get; init; }
            public double MoldUnitM2 { get; init; }
            public double TotalVolumeM3 { get; init; }
            public double TotalFeKg { get; init; }
            public double TotalMoldM2 { get; init; }
        }

        private sealed partial class CostItem
        {
            public string Name { get; set; } = string.Empty;
            public string TakeoffId { get; set; } = string.Empty;
            public List<Guid> QuantiaArmIds { get; set; } = new();
            /// <summary>
            /// Both lists start empty, so an item created without them can still be enumerated.
            /// </summary>
            public List<ArmSelectionRef> QuantiaArmRefs { get; set; } = new();
        }

        private sealed partial record ArmSelectionRef
        {
            // Internal, so that JSON keeps using the (InstanceId, PartIndex) constructor.
            internal ArmSelectionRef(Guid instanceId) : this(instanceId, null) { }
        }

        private sealed class ProductOdooItem
        {
            public string Name { get; set; } = string.Empty;
            public string Unit { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string Diameter { get; set; } = string.Empty;
            public string Length { get; set; } = string.Empty;
            public string Weight { get; set; } = string.Empty;
            public string KgPerMl { get; set; } = string.Empty;
            public double PricePerKg { get; set; }
            public double Value { get; set; }
            /// <summary>
            /// Recomputed on every read from six text fields only. PricePerKg, Value and KgPerMl
            /// are left out, so two items that differ only in price or value produce the same key.
            /// </summary>
            public string Key => BuildProductKey(Name, Unit, Category, Diameter, Length, Weight);
        }

        private sealed class AdvanceHistoryPersistItem
        {
            public AdvanceStatus Status { get; set; }
            public DateTime Date { get; set; }
            public string Notes { get; set; } = string.Empty;
        }

        private sealed record CostCalc(Guid Id, string Name, double AModel, double BModel, double HModel, double VolumeModel);

        private sealed record ArmCurveInfo(Guid Id, RhinoObject Obj, Curve Curve, string Name, bool IsDefinitionObject, int DefinitionIndex);

        /// <summary>
        /// A readonly record struct: a value type with value equality, so two results with equal
        /// Classified and Skipped counts compare equal.
        /// </summary>
        private readonly record struct ArmClassifyResult(int Classified, int Skipped);

        /// <summary>
        /// Init-only counters, so each progress report is a fixed object built in one step.
        /// </summary>
        private sealed class InsMatchProgress
        {
            public int ContainersProcessed { get; init; }
            public int ContainersTotal { get; init; }
            public int CandidatesTotal { get; init; }
            public int CandidatesAfterRTree { get; init; }
            public int CandidatesAfterObb { get; init; }
            public int InsideHits { get; init; }
        }

        /// <summary>
        /// Keeps the container plane, the Transform into its local coordinates and the box both in
        /// local and in world coordinates, so callers need not rebuild them.
        /// </summary>
        private sealed record OrientedContainerBounds(Plane Plane, Transform ToLocal, BoundingBox LocalBox, BoundingBox WorldBox);

        private sealed record InsContainerCache(Mesh[] Meshes, OrientedContainerBounds Bounds, uint RuntimeSerial);

        private sealed class ArmPlacedForm
        {
            /// <summary>
            /// null! only silences the nullable warning; an instance created without setting Curve
            /// holds null.
            /// </summary>
            public Curve Curve { get; init; } = null!;
            public string Marca { get; init; } = string.Empty;
            public Point3d MarcaPoint { get; init; }
            /// <summary>
            /// Each label pairs a point and text with a rotation value; the list defaults to empty,
            /// not null.
            /// </summary>
            public IReadOnlyList<(Point3d Point, string Text, double Rotation)> SegmentLabels { get; init; } =
                Array.Empty<(Point3d, string, double)>();
        }

        private sealed class ArmFormLayout
        {
            /// <summary>
            /// Plane falls back to world XY when it is not set at creation.
            /// </summary>
            public Plane Plane { get; init; } = Plane.WorldXY;
            public double MinU { get; init; }
            public double MinV { get; init; }
            public double MaxU { get; init; }
            public double MaxV { get; init; }
            public double TextHeight { get; init; }
            public IReadOnlyList<ArmPlacedForm> Forms { get; init; } = Array.Empty<ArmPlacedForm>();
        }

        private sealed class ArmTableLayout
        {
            public Plane Plane { get; init; } = Plane.WorldXY;
            public double MinU { get; init; }
            public double MinV { get; init; }
            public double MaxU { get; init; }
            public double MaxV { get; init; }
            public double TextHeight { get; init; }
            public double RowHeight { get; init; }
            /// <summary>
            /// Nothing here ties the lengths together: ColumnWidths, Headers and each entry of Rows
            /// can differ in count.
            /// </summary>
            public double[] ColumnWidths { get; init; } = Array.Empty<double>();
            public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
            public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } = Array.Empty<IReadOnlyList<string>>();
            public string FooterNote { get; init; } = string.Empty;
        }
    }
}
