/*
 * Turns a flat list of PDF section definitions into a tree for rendering, repairing the input as
 * it goes and reporting each repair as a warning. Build first gives every definition a unique id.
 * It then links each node under its ContainerId, sending nodes with missing or circular containers
 * to the root, sorts every level, and finally places the children of simple sections on a grid
 * without overlap. Ids, container ids and layout cells are written back onto the definition
 * objects passed in, so callers see the repaired values.
 */
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services;

public sealed class BudgetNRenderNode
{
    public CosteoPdfSectionDefinition Definition { get; }
    public List<BudgetNRenderNode> Children { get; } = [];
    public BudgetNRenderNode(CosteoPdfSectionDefinition definition) => Definition = definition;
}

/// <summary>
/// Roots holds the top-level nodes; Warnings gets one message for each repair made during Build.
/// </summary>
public sealed class BudgetNRenderModel
{
    public List<BudgetNRenderNode> Roots { get; } = [];
    public List<string> Warnings { get; } = [];
}

public static class BudgetNRenderModelBuilder
{
    public static BudgetNRenderModel Build(IEnumerable<CosteoPdfSectionDefinition> definitions)
    {
        var model = new BudgetNRenderModel();
        var nodes = (definitions ?? []).Where(x => x is not null).Select(x => new BudgetNRenderNode(x)).ToList();
        var byId = new Dictionary<string, BudgetNRenderNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes)
        {
            if (string.IsNullOrWhiteSpace(node.Definition.Id))
            {
                node.Definition.Id = Guid.NewGuid().ToString("N");
                model.Warnings.Add("Se reparó un módulo sin identificador estable.");
            }
            // A duplicate keeps its definition but gets a new id, while byId keeps the first node,
            // so children pointing at that id attach to the first node.
            if (byId.ContainsKey(node.Definition.Id))
            {
                var oldId = node.Definition.Id;
                node.Definition.Id = Guid.NewGuid().ToString("N");
                model.Warnings.Add($"Se reparó el identificador duplicado '{oldId}'.");
            }
            byId[node.Definition.Id] = node;
        }

        // Nodes are linked in input order, and promotion clears ContainerId at once, which changes
        // later checks: with A under B and B under A, A is promoted first, then B's walk reaches
        // A, which has no container, and B becomes A's child.
        foreach (var node in nodes)
        {
            var containerId = node.Definition.ContainerId;
            if (string.IsNullOrWhiteSpace(containerId)) { model.Roots.Add(node); continue; }
            if (!byId.TryGetValue(containerId, out var parent))
            {
                PromoteToRoot(model, node, $"El módulo '{node.Definition.Id}' tenía un contenedor inexistente y se movió a raíz.");
            }
            else if (ReferenceEquals(parent, node) || CreatesCycle(node, parent, byId))
            {
                PromoteToRoot(model, node, $"El módulo '{node.Definition.Id}' tenía una jerarquía circular y se movió a raíz.");
            }
            else
            {
                parent.Children.Add(node);
            }
        }
        SortTree(model.Roots);
        foreach (var root in model.Roots) NormalizeLayout(root);
        return model;
    }

    private static void PromoteToRoot(BudgetNRenderModel model, BudgetNRenderNode node, string warning)
    {
        node.Definition.ContainerId = string.Empty;
        model.Roots.Add(node);
        model.Warnings.Add(warning);
    }

    /// <summary>
    /// Walks upward from the proposed parent through ContainerId links, and reaching the child
    /// means linking would close a loop. The seen set stops an endless walk; a loop above that
    /// never meets the child also returns true, because the loop exits with current still set.
    /// </summary>
    private static bool CreatesCycle(BudgetNRenderNode child, BudgetNRenderNode parent, IReadOnlyDictionary<string, BudgetNRenderNode> byId)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = parent;
        while (current is not null && seen.Add(current.Definition.Id))
        {
            if (string.Equals(current.Definition.Id, child.Definition.Id, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrWhiteSpace(current.Definition.ContainerId) || !byId.TryGetValue(current.Definition.ContainerId, out current)) return false;
        }
        return current is not null;
    }

    /// <summary>
    /// Orders siblings by LayoutOrder, then LayoutRow, then LayoutColumn, with the id as a
    /// case-insensitive tie-breaker, and then sorts each level below.
    /// </summary>
    private static void SortTree(List<BudgetNRenderNode> nodes)
    {
        nodes.Sort((a, b) =>
        {
            var result = a.Definition.LayoutOrder.CompareTo(b.Definition.LayoutOrder); if (result != 0) return result;
            result = a.Definition.LayoutRow.CompareTo(b.Definition.LayoutRow); if (result != 0) return result;
            result = a.Definition.LayoutColumn.CompareTo(b.Definition.LayoutColumn);
            return result != 0 ? result : string.Compare(a.Definition.Id, b.Definition.Id, StringComparison.OrdinalIgnoreCase);
        });
        foreach (var node in nodes) SortTree(node.Children);
    }

    /// <summary>
    /// Only SimpleSection nodes place their children; other kinds just recurse. Children are placed
    /// in the order SortTree left them, so an earlier sibling keeps a contested cell.
    /// </summary>
    private static void NormalizeLayout(BudgetNRenderNode node)
    {
        if (node.Definition.Kind == CosteoPdfSectionKind.SimpleSection)
        {
            var simple = node.Definition.Simple ?? new CosteoPdfSimpleOptions();
            var layoutMode = node.Definition.SectionLayout?.LayoutMode ?? "Grid";
            // FlexColumn or Column stacks everything in one column; other modes use the section's
            // Columns, at least 1.
            var forcedColumns = string.Equals(layoutMode, "FlexColumn", StringComparison.OrdinalIgnoreCase) || string.Equals(layoutMode, "Column", StringComparison.OrdinalIgnoreCase)
                ? 1
                : Math.Max(1, simple.Columns);
            var occupied = new HashSet<(int Row, int Column)>();
            foreach (var child in node.Children)
            {
                var row = string.Equals(layoutMode, "FlexRow", StringComparison.OrdinalIgnoreCase) || string.Equals(layoutMode, "Row", StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : Math.Max(0, child.Definition.LayoutRow);
                var column = string.Equals(layoutMode, "FlexColumn", StringComparison.OrdinalIgnoreCase) || string.Equals(layoutMode, "Column", StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : Math.Clamp(child.Definition.LayoutColumn, 0, forcedColumns - 1);
                var rowSpan = Math.Max(1, child.Definition.LayoutRowSpan);
                // The column is clamped first, so the span never runs past the last column: with 3
                // columns, a child at column 1 asking for span 5 gets span 2.
                var colSpan = Math.Clamp(child.Definition.LayoutColumnSpan, 1, forcedColumns - column);
                // Moves down one row at a time until every cell is free; in row modes the column
                // resets to 0. With 3 columns, A at (0,1) span 2 takes (0,1) and (0,2); B at (0,2)
                // span 1 collides and lands at (1,2).
                while (!Fits(occupied, row, column, rowSpan, colSpan))
                {
                    row++;
                    if (string.Equals(layoutMode, "FlexRow", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(layoutMode, "Row", StringComparison.OrdinalIgnoreCase))
                        column = 0;
                }
                child.Definition.LayoutRow = row; child.Definition.LayoutColumn = column;
                child.Definition.LayoutRowSpan = rowSpan; child.Definition.LayoutColumnSpan = colSpan;
                for (var y = row; y < row + rowSpan; y++)
                    for (var x = column; x < column + colSpan; x++) occupied.Add((y, x));
            }
        }
        foreach (var child in node.Children) NormalizeLayout(child);
    }

    private static bool Fits(HashSet<(int Row, int Column)> occupied, int row, int column, int rowSpan, int colSpan)
    {
        for (var y = row; y < row + rowSpan; y++) for (var x = column; x < column + colSpan; x++) if (occupied.Contains((y, x))) return false;
        return true;
    }
}
