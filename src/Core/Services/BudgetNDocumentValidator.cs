/*
 * Checks a flat list of section definitions for structural errors and returns every issue found
 * instead of stopping at the first. Null definitions are dropped, and an empty list yields a
 * single document.empty error. A first pass indexes definitions by Id, ignoring case, and reports
 * missing or duplicate Ids. A second pass uses that index to check each node's container, cycles,
 * grid placement, column count and table columns. A last pass adds a Warning when the tree is
 * deeper than 12 levels.
 */
namespace NorviLin.Core.Services;

/// <summary>
/// NodeId stays empty when no single node is involved, as for document.empty and node.id.missing.
/// </summary>
public sealed record BudgetNValidationIssue(
    BudgetNValidationSeverity Severity,
    string Code,
    string Message,
    string NodeId = "");

public static class BudgetNDocumentValidator
{
    public static IReadOnlyList<BudgetNValidationIssue> Validate(
        IEnumerable<CosteoPdfSectionDefinition> definitions)
    {
        // A null collection and null entries both count as absent, so a null argument yields the
        // document.empty error.
        var items = (definitions ?? Enumerable.Empty<CosteoPdfSectionDefinition>())
            .Where(definition => definition != null)
            .ToList();
        var issues = new List<BudgetNValidationIssue>();
        if (items.Count == 0)
        {
            issues.Add(new BudgetNValidationIssue(
                BudgetNValidationSeverity.Error,
                "document.empty",
                "El documento no contiene elementos.",
                ""));
            return issues;
        }

        // On a duplicate Id the first definition stays indexed; later ones are only reported, so
        // any parent lookup by that Id resolves to the first.
        var byId = new Dictionary<string, CosteoPdfSectionDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in items)
        {
            if (string.IsNullOrWhiteSpace(definition.Id))
            {
                issues.Add(Error("node.id.missing", "Hay un elemento sin identificador estable."));
            }
            else if (!byId.TryAdd(definition.Id, definition))
            {
                issues.Add(Error("node.id.duplicate", $"El identificador '{definition.Id}' está duplicado.", definition.Id));
            }
        }

        foreach (var definition in items)
        {
            if (!string.IsNullOrWhiteSpace(definition.ContainerId))
            {
                // Checked in order, stopping at the first failure: unknown container, container
                // that is not a Seccion, then a cycle.
                if (!byId.TryGetValue(definition.ContainerId, out var container))
                {
                    issues.Add(Error("node.parent.missing", "El contenedor asignado ya no existe.", definition.Id));
                }
                else if (container.Kind != CosteoPdfSectionKind.Seccion)
                {
                    issues.Add(Error("node.parent.invalid", "Un widget sólo puede pertenecer a un contenedor.", definition.Id));
                }
                else if (CreatesCycle(definition, byId))
                {
                    issues.Add(Error("node.cycle", "La jerarquía contiene un ciclo.", definition.Id));
                }
            }

            // Row and column are zero-based and spans at least 1; LayoutRow 0 with span 1 passes,
            // while LayoutColumn -1 or a span of 0 fails.
            if (definition.LayoutRow < 0 ||
                definition.LayoutColumn < 0 ||
                definition.LayoutRowSpan < 1 ||
                definition.LayoutColumnSpan < 1)
            {
                issues.Add(Error("layout.invalid", "La posición o el span del elemento no es válido.", definition.Id));
            }

            if (definition.Kind == CosteoPdfSectionKind.Seccion)
            {
                // Taken from SectionLayout, then from Simple, then 1 when neither exists; only 1
                // to 12 passes.
                int columns = definition.SectionLayout?.Columns
                              ?? definition.Simple?.Columns
                              ?? 1;
                if (columns < 1 || columns > 12)
                {
                    issues.Add(Error("container.columns", "El contenedor debe tener entre 1 y 12 columnas.", definition.Id));
                }
            }

            // A table passes when any of the ten flags in HasVisibleTableColumn is true.
            if (definition.Kind == CosteoPdfSectionKind.Tabla && !HasVisibleTableColumn(definition.Tabla))
            {
                issues.Add(Error("table.columns.empty", "La tabla no tiene columnas visibles.", definition.Id));
            }
        }

        // Only definitions with no ContainerId are visited here, and this check adds a Warning,
        // not an Error.
        foreach (var root in items.Where(definition => string.IsNullOrWhiteSpace(definition.ContainerId)))
        {
            if (GetDepth(root, byId) > 12)
            {
                issues.Add(new BudgetNValidationIssue(
                    BudgetNValidationSeverity.Warning,
                    "tree.depth",
                    "La composición supera 12 niveles y puede resultar difícil de mantener.",
                    root.Id));
            }
        }

        return issues;
    }

    private static bool HasVisibleTableColumn(CosteoPdfTablaOptions options)
        => options.ShowItemColumn ||
           options.ShowOriginColumn ||
           options.ShowPieceColumn ||
           options.ShowQuantityColumn ||
           options.ShowUnitPriceColumn ||
           options.ShowTotalColumn ||
           options.ShowWeight ||
           options.ShowUnitWeight ||
           options.ShowVolume ||
           options.ShowDiscount;

    /// <summary>
    /// Walks up the ContainerId chain, recording each Id. Meeting an Id twice returns true; a node
    /// without ContainerId or an unindexed container returns false. For A→B→A it records A and B,
    /// meets A again, and returns true.
    /// </summary>
    private static bool CreatesCycle(
        CosteoPdfSectionDefinition definition,
        IReadOnlyDictionary<string, CosteoPdfSectionDefinition> byId)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = definition;
        while (!string.IsNullOrWhiteSpace(current.ContainerId))
        {
            if (!visited.Add(current.Id))
            {
                return true;
            }

            if (!byId.TryGetValue(current.ContainerId, out current))
            {
                return false;
            }
        }

        return false;
    }

    private static int GetDepth(
        CosteoPdfSectionDefinition root,
        IReadOnlyDictionary<string, CosteoPdfSectionDefinition> byId)
    {
        // Depth counts nodes on a chain: a lone node is 1 and its child 2. Starting from each
        // indexed definition, it follows ContainerId upward. It stops at a node without one, at an
        // unindexed parent, or at a repeated Id, which the seen set uses to end cycles. The
        // largest count wins.
        int result = 1;
        foreach (var definition in byId.Values)
        {
            int depth = 1;
            var current = definition;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrWhiteSpace(current.ContainerId) &&
                   seen.Add(current.Id) &&
                   byId.TryGetValue(current.ContainerId, out current))
            {
                depth++;
            }

            result = Math.Max(result, depth);
        }

        return result;
    }

    /// <summary>
    /// Builds an Error-severity issue; nodeId defaults to empty for problems not tied to one node.
    /// </summary>
    private static BudgetNValidationIssue Error(
        string code,
        string message,
        string nodeId = "")
        => new(BudgetNValidationSeverity.Error, code, message, nodeId);
}
