/*
 * Edits a private clone of the incoming blocks, so the caller's objects stay unchanged until it
 * reads EditedBlocks, which clones again. Mutations such as AddContainer first push a full
 * snapshot of the block list onto the undo stack and clear redo. Undo and Redo then swap whole
 * snapshots between the two stacks and reselect the previously selected block by id. Nesting is
 * stored as ContainerId strings compared case-insensitively. Sibling order comes from LayoutOrder,
 * with list position as the fallback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using NorviLin.Core.Services;
using NorviLin.UI.Adorners;
using static NorviLin.UI.Panels.ApuPanel;

namespace NorviLin.UI.Windows;

public partial class BudgetNDocumentEditorWindow
{
    private const string BlockDragFormat = "NorviLin.BudgetN.BlockId";

    private readonly List<BudgetNBlockVm> _blocks;
    private readonly Action<IReadOnlyList<BudgetNBlockVm>>? _previewAction;
    private readonly Func<BudgetNBlockVm, IReadOnlyList<CosteoNarrationRow>>? _tableRowsProvider;
    /// <summary>
    /// Each entry is a complete cloned copy of the document rather than a diff, so one captured
    /// change costs one copy of every block.
    /// </summary>
    private readonly Stack<IReadOnlyList<BudgetNBlockVm>> _undoHistory = new();
    private readonly Stack<IReadOnlyList<BudgetNBlockVm>> _redoHistory = new();
    private readonly HashSet<string> _collapsedNavigatorIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<BudgetNValidationIssue>> _navigatorIssues = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _baseTitle;

    private BudgetNBlockVm? _selected;
    private BudgetNBlockVm? _dropTarget;
    private Border? _dropTargetBorder;
    private bool _dropAfter;
    private int _dropRow;
    private int _dropColumn;
    private bool _canvasDesignMode = true;
    private AdornerLayer? _canvasAdornerLayer;
    private BudgetNDragAdorner? _canvasDragAdorner;
    private Point? _libraryPointerDownPoint;
    private bool _libraryDragStarted;
    private Point _navigatorDragStartPoint;
    private BudgetNBlockVm? _navigatorDraggedBlock;
    private bool _loadingInspector;
    private bool _inspectorSnapshotCaptured;
    private ComboBox? _layoutModeComboBox;
    private TextBox? _columnRatiosTextBox;
    private TextBox? _layoutRowTextBox;
    private TextBox? _layoutColumnTextBox;
    private TextBox? _rowSpanTextBox;
    private TextBox? _columnSpanTextBox;

    public BudgetNDocumentEditorWindow(
        IEnumerable<BudgetNBlockVm> blocks,
        Action<IReadOnlyList<BudgetNBlockVm>>? previewAction = null,
        Func<BudgetNBlockVm, IReadOnlyList<CosteoNarrationRow>>? tableRowsProvider = null)
    {
        InitializeComponent();
        // A null sequence gives an empty document; cloning keeps edits away from the caller's
        // instances.
        _blocks = (blocks ?? Enumerable.Empty<BudgetNBlockVm>()).Select(block => block.Clone()).ToList();
        _previewAction = previewAction;
        _tableRowsProvider = tableRowsProvider;
        // Read after InitializeComponent so the XAML-defined title is the one MarkDirty appends
        // its asterisk to.
        _baseTitle = Title;
        // CanExecute reports false on an empty stack, so the command is disabled when there is
        // nothing to undo; Redo below is the mirror image.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (_, _) => RestoreHistory(_undoHistory, _redoHistory), (_, e) => e.CanExecute = _undoHistory.Count > 0));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, (_, _) => RestoreHistory(_redoHistory, _undoHistory), (_, e) => e.CanExecute = _redoHistory.Count > 0));
        // Deferred until Loaded so the initial mode switch and refresh run against a window whose
        // visual tree is already built.
        Loaded += (_, _) =>
        {
            ShowLibraryMode();
            RefreshAll();
        };
    }

    /// <summary>Copia de los bloques editados, en el orden del documento.</summary>
    public IReadOnlyList<BudgetNBlockVm> EditedBlocks => Snapshot();

    private IReadOnlyList<BudgetNBlockVm> Snapshot() => _blocks.Select(block => block.Clone()).ToList();

    private void CaptureHistory()
    {
        // Must run before the mutation, since the pushed snapshot is the state that undo returns
        // to; a new edit also drops any redo entries.
        _undoHistory.Push(Snapshot());
        _redoHistory.Clear();
    }

    private void RestoreHistory(Stack<IReadOnlyList<BudgetNBlockVm>> from, Stack<IReadOnlyList<BudgetNBlockVm>> to)
    {
        if (from.Count == 0) return;
        // The current state goes onto the opposite stack so this restore can itself be reversed.
        to.Push(Snapshot());
        var selectedId = _selected?.Id;
        _blocks.Clear();
        _blocks.AddRange(from.Pop().Select(block => block.Clone()));
        // Reselects by ordinal id match; if that id is absent from the restored state, the
        // selection becomes null.
        _selected = _blocks.FirstOrDefault(block => string.Equals(block.Id, selectedId, StringComparison.Ordinal));
        // Cleared so the inspector flag from before the restore does not carry over into the
        // restored state.
        _inspectorSnapshotCaptured = false;
        MarkDirty();
        // The stack's identity tells the direction: popping from the undo stack means undo.
        StatusTextBlock.Text = ReferenceEquals(from, _undoHistory) ? "Cambio deshecho." : "Cambio rehecho.";
        RefreshAll();
    }

    private void MarkDirty() => Title = _baseTitle + " *";

    /// <summary>Hijos directos de un contenedor, en su orden de layout.</summary>
    private List<BudgetNBlockVm> GetLayoutChildren(BudgetNBlockVm container) =>
        OrderForLayout(_blocks.Where(block => !ReferenceEquals(block, container)
            && string.Equals(block.ContainerId, container.Id, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Bloques de primer nivel; un bloque cuyo contenedor ya no existe cuelga de la raíz.</summary>
    private List<BudgetNBlockVm> GetRootBlocks()
    {
        var containers = _blocks.Where(block => block.IsContainer)
            .Select(block => block.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A block counts as root when it has no container id, names itself, or names a container
        // that no longer exists, so orphans stay visible instead of vanishing.
        return OrderForLayout(_blocks.Where(block =>
            string.IsNullOrWhiteSpace(block.ContainerId)
            || string.Equals(block.ContainerId, block.Id, StringComparison.OrdinalIgnoreCase)
            || !containers.Contains(block.ContainerId)));
    }

    /// <summary>
    /// Positive LayoutOrder wins, otherwise position+1, with ties broken by position. For
    /// LayoutOrder 5,0,1 at indices 0,1,2, the keys are 5,2,1, giving the order index 2, 1, 0.
    /// </summary>
    private List<BudgetNBlockVm> OrderForLayout(IEnumerable<BudgetNBlockVm> blocks) => blocks
        .Select(block => (Block: block, Index: _blocks.IndexOf(block)))
        .OrderBy(item => item.Block.LayoutOrder > 0 ? item.Block.LayoutOrder : item.Index + 1)
        .ThenBy(item => item.Index)
        .Select(item => item.Block)
        .ToList();

    /// <summary>
    /// Any kind not listed falls back to a bullet.
    /// </summary>
    private static string GetWidgetIcon(CosteoPdfSectionKind kind) => kind switch
    {
        CosteoPdfSectionKind.Seccion => "▦",
        CosteoPdfSectionKind.Encabezado or CosteoPdfSectionKind.Header => "▀",
        CosteoPdfSectionKind.Formulario => "☰",
        CosteoPdfSectionKind.Tabla => "▤",
        CosteoPdfSectionKind.Texto => "¶",
        CosteoPdfSectionKind.Totales => "Σ",
        CosteoPdfSectionKind.Entregas => "⇢",
        CosteoPdfSectionKind.FormaPago => "$",
        CosteoPdfSectionKind.DatosBancarios => "⌂",
        CosteoPdfSectionKind.Firma => "✎",
        CosteoPdfSectionKind.PiePagina => "▁",
        _ => "•"
    };

    private void Select(BudgetNBlockVm block) => SelectBlock(block);

    /// <summary>
    /// Returns false for a locked block after posting a status message, so callers can abort the
    /// move.
    /// </summary>
    private bool CanMove(BudgetNBlockVm block)
    {
        if (!IsLocked(block)) return true;
        StatusTextBlock.Text = "El elemento está bloqueado.";
        return false;
    }

    private void CopyBlock()
    {
        if (_selected is not null) DuplicateBlock(_selected);
    }

    private void ToggleHidden(BudgetNBlockVm block) => ToggleVisibility(block);

    private void ToggleLocked(BudgetNBlockVm block) => ToggleLock(block);

    private void RemoveSelected()
    {
        if (_selected is not null) DeleteBlock(_selected);
    }

    private void AddContainer()
    {
        // The new container nests inside the selection only when the selection is itself a
        // container; otherwise it is created at the root.
        var parent = _selected?.IsContainer == true ? _selected : null;
        if (parent is not null && IsLocked(parent))
        {
            StatusTextBlock.Text = "El contenedor está bloqueado.";
            return;
        }

        // History is captured only after the lock check, so a refused add leaves no undo entry.
        CaptureHistory();
        MarkDirty();
        var section = NewSection("Nuevo contenedor · 1 columna", 1);
        // An empty ContainerId is what GetRootBlocks treats as top level.
        section.ContainerId = parent?.Id ?? string.Empty;
        _blocks.Add(section);
        // Normalizes the sibling group the new section just joined.
        NormalizeContainerLayout(section.ContainerId);
        _selected = section;
        StatusTextBlock.Text = parent is null ? "Contenedor creado." : $"Contenedor creado dentro de {parent.DisplayTitle}.";
        RefreshAll();
    }
}
