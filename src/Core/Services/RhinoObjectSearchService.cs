/*
 * Scans the active document's objects and applies the filters in order: type, then name, then
 * layer, then user text. Each hit is collected with its layer path, its user text and the name
 * used to sort it. All text comparisons ignore case. The hits are then sorted and numbered before
 * they become ObjectInfoDto records.
 */
using NorviLin.Core.Dto;
using Rhino;
using Rhino.DocObjects;

namespace NorviLin.Core.Services;

/// <summary>
/// Busca objetos del documento activo por nombre, capa, user text y tipo.
/// Los resultados van ordenados por nombre, capa e id, numerados entre los de igual nombre.
/// </summary>
public sealed class RhinoObjectSearchService : IObjectSearchService
{
    public IReadOnlyList<ObjectInfoDto> Search(ObjectSearchCriteria criteria)
    {
        var doc = RhinoDoc.ActiveDoc;
        // A missing document or a missing criteria object gives an empty list instead of an error.
        if (doc == null || criteria == null)
            return Array.Empty<ObjectInfoDto>();

        var hits = new List<(RhinoObject Obj, string Name, string Layer, Dictionary<string, string> UserText)>();
        foreach (var obj in doc.Objects)
        {
            if (criteria.ObjectTypeEquals is ObjectType type && obj.ObjectType != type)
                continue;

            var name = obj.Name ?? string.Empty;
            // The definition name is fetched only when requested and only for block instances; an
            // object passes if either its own name or the definition name matches.
            var definitionName = criteria.NameMatchesInstanceDefinition ? (obj as InstanceObject)?.InstanceDefinition?.Name : null;
            if (!MatchesName(name, criteria) && (definitionName == null || !MatchesName(definitionName, criteria)))
                continue;

            var layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex)?.FullPath ?? string.Empty;
            // Layer is the full path. With LayerUseContains the trimmed filter may appear anywhere
            // in it; otherwise the whole path must equal the filter. A blank filter skips this
            // check.
            if (!string.IsNullOrWhiteSpace(criteria.LayerContains) && !(criteria.LayerUseContains
                    ? layer.Contains(criteria.LayerContains.Trim(), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(layer, criteria.LayerContains.Trim(), StringComparison.OrdinalIgnoreCase)))
                continue;

            var strings = obj.Attributes.GetUserStrings();
            // Copies user text into a case-insensitive map, so keys that differ only in case
            // collapse into the last one read.
            var userText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string? key in strings.AllKeys)
            {
                if (key != null)
                    userText[key] = strings[key] ?? string.Empty;
            }

            // The trimmed filter is matched against key=value text, so Mat=St matches key Mat with
            // value Steel.
            if (!string.IsNullOrWhiteSpace(criteria.UserTextContains)
                && !userText.Any(kv => $"{kv.Key}={kv.Value}".Contains(criteria.UserTextContains.Trim(), StringComparison.OrdinalIgnoreCase)))
                continue;

            // An unnamed block instance whose definition name was fetched is listed and grouped
            // under that definition name.
            hits.Add((obj, string.IsNullOrEmpty(name) && definitionName != null ? definitionName : name, layer, userText));
        }

        // Id breaks ties, so the order repeats across calls.
        var ordered = hits
            .OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Layer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Obj.Id)
            .ToList();
        var totals = ordered.GroupBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        var running = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var results = new List<ObjectInfoDto>(ordered.Count);
        foreach (var h in ordered)
        {
            // Running index against the group total: three objects named Beam get 1 of 3, 2 of 3
            // and 3 of 3. Unnamed objects form one group of their own.
            running[h.Name] = running.TryGetValue(h.Name, out var n) ? n + 1 : 1;
            results.Add(ObjectInfoDto.FromRhinoObject(h.Obj, h.Layer, h.UserText, running[h.Name], totals[h.Name], h.Name));
        }

        return results;
    }

    private static bool MatchesName(string name, ObjectSearchCriteria criteria)
    {
        // Without a name filter every name matches, including an empty one.
        if (string.IsNullOrWhiteSpace(criteria.NameContains))
            return true;

        var filter = criteria.NameContains.Trim();
        // Exact mode compares the trimmed name with the whole filter; otherwise the filter may
        // appear anywhere in the name.
        return criteria.NameExact
            ? string.Equals(name.Trim(), filter, StringComparison.OrdinalIgnoreCase)
            : name.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }
}
