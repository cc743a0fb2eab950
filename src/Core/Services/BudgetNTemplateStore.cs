/*
 * Reads and writes budget-mode document state as indented JSON at paths the caller chooses, and
 * repairs that state so the rest of the program can rely on it. Save, Load and Clone all pass
 * through Normalize. Normalize fills null parts with defaults, clamps numbers into ranges, gives
 * modules unique ids, drops invalid container links and renumbers LayoutOrder within each
 * container. Normalize changes the object it receives and returns that same object.
 */
using System.IO;
using System.Text.Json;
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services;

/// <summary>
/// Persistencia de plantillas portables del modo presupuesto.
/// Guarda el estado tipado completo de BudgetN.
/// </summary>
public static class BudgetNTemplateStore
{
    /// <summary>
    /// Pairs a label with a pattern, separated by '|', in the format file dialogs take: the
    /// template extension first, then plain JSON.
    /// </summary>
    public const string FileFilter = "Plantilla NorviLin (*.norvilin-template.json)|*.norvilin-template.json|JSON (*.json)|*.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static void Save(string filePath, BudgetNDocumentState document)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("La ruta de la plantilla es obligatoria.", nameof(filePath));
        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        var normalized = Normalize(document ?? new BudgetNDocumentState());
        File.WriteAllText(filePath, JsonSerializer.Serialize(normalized, JsonOptions));
    }

    public static BudgetNDocumentState Load(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("La ruta de la plantilla es obligatoria.", nameof(filePath));
        if (!File.Exists(filePath)) throw new FileNotFoundException("No se encontró la plantilla.", filePath);

        // A file that holds the JSON literal null deserializes to null and is rejected here
        // instead of being replaced with defaults.
        var loaded = JsonSerializer.Deserialize<BudgetNDocumentState>(File.ReadAllText(filePath), JsonOptions)
            ?? throw new InvalidDataException("La plantilla no contiene una configuración válida.");
        return Normalize(loaded);
    }

    public static BudgetNDocumentState Clone(BudgetNDocumentState document)
    {
        // Makes a deep copy by a JSON round trip, so the result shares no objects with the input;
        // only serialized members survive the copy.
        var json = JsonSerializer.Serialize(document ?? new BudgetNDocumentState(), JsonOptions);
        return Normalize(JsonSerializer.Deserialize<BudgetNDocumentState>(json, JsonOptions) ?? new BudgetNDocumentState());
    }

    public static BudgetNDocumentState Normalize(BudgetNDocumentState document)
    {
        document ??= new BudgetNDocumentState();
        // Versions below 3, including unset ones, are raised to 3; higher versions are kept.
        document.SchemaVersion = Math.Max(3, document.SchemaVersion);
        document.Style ??= new BudgetNDocumentStyleState();
        document.Header ??= new BudgetNHeaderState();
        document.Footer ??= new BudgetNFooterState();
        document.Footer.Appearance ??= new BudgetNModuleAppearanceState();
        NormalizeAppearance(document.Footer.Appearance);

        document.Modules = [.. (document.Modules ?? []).Where(module => module is not null)];
        var byId = new Dictionary<string, BudgetNModuleState>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in document.Modules)
        {
            // Blank ids and ids already taken by an earlier module get a fresh GUID, so the first
            // module with a given id keeps it.
            module.Id = string.IsNullOrWhiteSpace(module.Id) || byId.ContainsKey(module.Id)
                ? Guid.NewGuid().ToString("N")
                : module.Id.Trim();
            byId[module.Id] = module;
            module.ContainerId ??= string.Empty;
            module.StyleId ??= string.Empty;
            module.StyleSnapshotJson ??= string.Empty;
            // Dictionaries are copied with a case-insensitive comparer even when present, so
            // setting lookups ignore case whatever comparer came out of JSON.
            module.DocumentOverrides = module.DocumentOverrides is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(module.DocumentOverrides, StringComparer.OrdinalIgnoreCase);
            module.Settings = module.Settings is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(module.Settings, StringComparer.OrdinalIgnoreCase);
            module.FormLayout ??= new BudgetNFormLayoutState();
            module.TableLayout ??= new BudgetNTableLayoutState();
            module.SectionLayout ??= new BudgetNSectionLayoutState();
            module.Appearance ??= new BudgetNModuleAppearanceState();
            NormalizeAppearance(module.Appearance);
            module.FormLayout.DocumentOverrides ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            module.FormLayout.Widgets ??= [];
            // Widget positions follow the same rule as modules: row and column are at least 0, and
            // spans are at least 1.
            foreach (var widget in module.FormLayout.Widgets)
            {
                widget.Id = string.IsNullOrWhiteSpace(widget.Id) ? Guid.NewGuid().ToString("N") : widget.Id;
                widget.Settings ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                widget.Row = Math.Max(0, widget.Row);
                widget.Column = Math.Max(0, widget.Column);
                widget.RowSpan = Math.Max(1, widget.RowSpan);
                widget.ColumnSpan = Math.Max(1, widget.ColumnSpan);
            }
            module.LayoutRow = Math.Max(0, module.LayoutRow);
            module.LayoutColumn = Math.Max(0, module.LayoutColumn);
            module.LayoutRowSpan = Math.Max(1, module.LayoutRowSpan);
            module.LayoutColumnSpan = Math.Max(1, module.LayoutColumnSpan);
            module.SectionLayout.Columns = Math.Max(1, module.SectionLayout.Columns);
            module.SectionLayout.ColumnRatios ??= [];
        }

        // Evita contenedores circulares: un hijo no puede ser ancestro de su contenedor.
        foreach (var module in document.Modules)
        {
            // A container link is dropped when the target is missing, when it is the module
            // itself, or when the chain above the module loops. Links are checked in list order
            // against links already cleared: with A under B and B under A, A is cleared first and
            // B then stays under A.
            if (string.IsNullOrWhiteSpace(module.ContainerId)) continue;
            if (!byId.ContainsKey(module.ContainerId)
                || string.Equals(module.Id, module.ContainerId, StringComparison.OrdinalIgnoreCase)
                || CreatesCycle(module, byId))
                module.ContainerId = string.Empty;
        }
        // Siblings are grouped by container, ignoring case, and renumbered 1..n. A positive
        // LayoutOrder is the sort key, otherwise the list position plus one, with ties broken by
        // position: orders 0, 5, 0 at positions 0, 1, 2 give keys 1, 5, 3 and become 1, 3, 2.
        foreach (var group in document.Modules
            .Select((module, index) => new { Module = module, Index = index })
            .GroupBy(x => x.Module.ContainerId ?? string.Empty, StringComparer.OrdinalIgnoreCase))
        {
            var ordered = group.OrderBy(x => x.Module.LayoutOrder > 0 ? x.Module.LayoutOrder : x.Index + 1)
                .ThenBy(x => x.Index).ToList();
            for (var i = 0; i < ordered.Count; i++) ordered[i].Module.LayoutOrder = i + 1;
        }

        return document;
    }

    private static void NormalizeAppearance(BudgetNModuleAppearanceState appearance)
    {
        appearance.FontFamily ??= string.Empty;
        // The match is case-sensitive, so "center" becomes "Left".
        appearance.Alignment = appearance.Alignment is "Center" or "Right" or "Justify" ? appearance.Alignment : "Left";
        appearance.Foreground = NormalizeColor(appearance.Foreground, "#555555");
        appearance.TitleForeground = NormalizeColor(appearance.TitleForeground, "#666666");
        appearance.Background = NormalizeColor(appearance.Background, "#FFFFFF");
        appearance.BorderColor = NormalizeColor(appearance.BorderColor, "#D0D0D0");
        appearance.AccentColor ??= string.Empty;
        appearance.FontSize = Math.Clamp(appearance.FontSize, 0, 72);
        // A zero or negative size counts as unset and takes 8.8 before clamping; LineHeight below
        // uses 1.2 the same way, so 5 becomes 3 and 0 becomes 1.2.
        appearance.TitleFontSize = Math.Clamp(appearance.TitleFontSize <= 0 ? 8.8 : appearance.TitleFontSize, 6, 72);
        appearance.BorderWidth = Math.Clamp(appearance.BorderWidth, 0, 8);
        appearance.CornerRadius = Math.Clamp(appearance.CornerRadius, 0, 48);
        appearance.Padding = Math.Clamp(appearance.Padding, 0, 72);
        appearance.MarginTop = Math.Clamp(appearance.MarginTop, 0, 144);
        appearance.MarginBottom = Math.Clamp(appearance.MarginBottom, 0, 144);
        appearance.LineHeight = Math.Clamp(appearance.LineHeight <= 0 ? 1.2 : appearance.LineHeight, 0.8, 3);
    }

    private static string NormalizeColor(string? value, string fallback)
    {
        var color = (value ?? string.Empty).Trim();
        // Only the '#' prefix and a length of 7 or 9 after trimming are checked, so " #abcdef " is
        // kept in its trimmed form while "abc" takes the fallback.
        return color.StartsWith("#", StringComparison.Ordinal) && color.Length is 7 or 9 ? color : fallback;
    }

    /// <summary>
    /// Walks up from the module itself; seeing an id twice means the chain loops, whether or not
    /// the module is part of the loop. A container that is not in byId ends the walk with no cycle.
    /// </summary>
    private static bool CreatesCycle(BudgetNModuleState module, IReadOnlyDictionary<string, BudgetNModuleState> byId)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = module;
        while (!string.IsNullOrWhiteSpace(current.ContainerId))
        {
            if (!seen.Add(current.Id)) return true;
            if (!byId.TryGetValue(current.ContainerId, out current)) return false;
        }
        return false;
    }
}
