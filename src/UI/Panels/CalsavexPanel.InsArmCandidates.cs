/*
 * Scans a Rhino document for three kinds of objects. The first is closed solid containers that
 * match a free-text search. The second is insert candidates: block instances, plus named solids
 * when asked, whose names match filters. The third is arm candidates: named curves that have a
 * diameter, including curves nested inside block definitions, which are transformed into world
 * space. Grid-selection helpers map selected rows back to the cached container lists through each
 * row's "Id" column. Static helpers then turn per-container match results into counts, sorted
 * distinct names, and display names with the primary filter prefix stripped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

#nullable disable
namespace NorviLin.UI.Panels;
public partial class CalsavexPanel : UserControl
{
    /// <summary>
    /// Collects every non-deleted, visible object whose geometry is a solid Brep or a solid
    /// extrusion and which passes MatchesInsSearch, in document enumeration order. Extrusions are
    /// stored as their converted Brep, and unnamed objects get "-" as their name.
    /// </summary>
    private static List<CalsavexPanel.InsContainer> FindClosedBrepContainers(RhinoDoc doc, string search)
    {
        List<CalsavexPanel.InsContainer> closedBrepContainers = new List<CalsavexPanel.InsContainer>();
        foreach (RhinoObject rhinoObject in doc.Objects)
        {
            Brep brep;
            if (!rhinoObject.IsDeleted && rhinoObject.Visible && CalsavexPanel.TryGetSolidBrep(rhinoObject.Geometry, out brep) && CalsavexPanel.MatchesInsSearch(search, doc, rhinoObject))
            {
                string name = string.IsNullOrWhiteSpace(rhinoObject.Name) ? "-" : rhinoObject.Name;
                closedBrepContainers.Add(new CalsavexPanel.InsContainer(rhinoObject.Id, name, brep, rhinoObject.RuntimeSerialNumber));
            }
        }
        return closedBrepContainers;
    }

    /// <summary>
    /// A blank filter matches everything. Otherwise the trimmed filter is tested as a
    /// case-insensitive substring against the object name, then the full layer path, then each
    /// user-string key or value, and the first hit wins. For example, " wall " matches an object on
    /// layer "Structure::Walls".
    /// </summary>
    private static bool MatchesInsSearch(string filter, RhinoDoc doc, RhinoObject obj)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return true;
        string normalized = filter.Trim();
        if ((obj.Name ?? string.Empty).IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        // The layer lookup may return null, in which case the path is treated as empty and cannot
        // match.
        Layer layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
        if ((layer?.FullPath ?? string.Empty).IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        NameValueCollection userStrings = obj.Attributes.GetUserStrings();
        // With no user strings there is nothing left to test, so the object does not match.
        if (userStrings == null || userStrings.Count == 0)
            return false;
        return userStrings.AllKeys.Any(key =>
        {
            string str = userStrings[key] ?? string.Empty;
            return key?.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0 || str.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0;
        });
    }

    /// <summary>
    /// Takes the fully selected rows of InsGrid, reads each row's "Id" column as a Guid and keeps
    /// the containers whose Id is in that set. The result follows _insContainers order, not
    /// selection order. Every selected item must be a DataRowView for the Cast to succeed.
    /// </summary>
    private List<CalsavexPanel.InsContainer> GetSelectedInsContainers()
    {
        List<CalsavexPanel.InsContainer> selectedInsContainers = new List<CalsavexPanel.InsContainer>();
        List<DataRowView> list = this.InsGrid.SelectedItems.Cast<DataRowView>().ToList<DataRowView>();
        if (list.Count == 0)
            return selectedInsContainers;
        HashSet<Guid> selectedIds = new HashSet<Guid>(list.Select(row => (Guid)row["Id"]));
        foreach (CalsavexPanel.InsContainer insContainer in this._insContainers)
        {
            if (selectedIds.Contains(insContainer.Id))
                selectedInsContainers.Add(insContainer);
        }
        return selectedInsContainers;
    }

    /// <summary>
    /// Cell-selection variant: it takes the rows owning any selected cell and de-duplicates them,
    /// so three selected cells in one row yield that row once. Items that are not DataRowView are
    /// dropped by OfType instead of throwing.
    /// </summary>
    private List<CalsavexPanel.InsContainer> GetSelectedInsContainersFromCells()
    {
        List<DataRowView> list = this.InsGrid.SelectedCells.Select(cell => cell.Item).OfType<DataRowView>().Distinct<DataRowView>().ToList<DataRowView>();
        if (list.Count == 0)
            return new List<CalsavexPanel.InsContainer>();
        HashSet<Guid> selectedIds = new HashSet<Guid>(list.Select(row => (Guid)row["Id"]));
        return this._insContainers.Where(container => selectedIds.Contains(container.Id)).ToList<CalsavexPanel.InsContainer>();
    }

    /// <summary>
    /// Same as GetSelectedInsContainers, but reads ArmGrid and filters _armContainers.
    /// </summary>
    private List<CalsavexPanel.InsContainer> GetSelectedArmContainers()
    {
        List<CalsavexPanel.InsContainer> armContainers = new List<CalsavexPanel.InsContainer>();
        List<DataRowView> list = this.ArmGrid.SelectedItems.Cast<DataRowView>().ToList<DataRowView>();
        if (list.Count == 0)
            return armContainers;
        HashSet<Guid> selectedIds = new HashSet<Guid>(list.Select(row => (Guid)row["Id"]));
        foreach (CalsavexPanel.InsContainer armContainer in this._armContainers)
        {
            if (selectedIds.Contains(armContainer.Id))
                armContainers.Add(armContainer);
        }
        return armContainers;
    }

    /// <summary>
    /// Same cell-based lookup as GetSelectedInsContainersFromCells, but against ArmGrid and
    /// _armContainers.
    /// </summary>
    private List<CalsavexPanel.InsContainer> GetSelectedArmContainersFromCells()
    {
        List<DataRowView> list = this.ArmGrid.SelectedCells.Select(cell => cell.Item).OfType<DataRowView>().Distinct<DataRowView>().ToList<DataRowView>();
        if (list.Count == 0)
            return new List<CalsavexPanel.InsContainer>();
        HashSet<Guid> selectedIds = new HashSet<Guid>(list.Select(row => (Guid)row["Id"]));
        return this._armContainers.Where(container => selectedIds.Contains(container.Id)).ToList<CalsavexPanel.InsContainer>();
    }

    /// <summary>
    /// Returns the insert candidates and the number of non-block solids that passed the name and
    /// solid checks. That count is taken before the centroid check, so it can exceed the number of
    /// solids actually added. Locked, hidden and reference objects are all enumerated, so
    /// visibility does not affect the result here.
    /// </summary>
    private async Task<(List<CalsavexPanel.InsCandidate>, int)> FindInsertCandidatesAsync(
        RhinoDoc doc,
        IReadOnlyList<string> insFilters,
        bool includeNonBlockSolids,
        CancellationToken cancellationToken)
    {
        List<CalsavexPanel.InsCandidate> candidates = new List<CalsavexPanel.InsCandidate>();
        int nonBlockCount = 0;
        // An empty filter list falls back to "INS", and any "*" entry turns every name test into a
        // match.
        IReadOnlyList<string> filters = insFilters.Count > 0 ? insFilters : new[] { "INS" };
        bool matchAll = filters.Any(filter => string.Equals(filter, "*", StringComparison.OrdinalIgnoreCase));
        // Keyed by definition index, so a block inserted many times has its definition box
        // computed once.
        Dictionary<int, BoundingBox> definitionBoxCache = new Dictionary<int, BoundingBox>();
        ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings()
        {
            ActiveObjects = true,
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            ReferenceObjects = true,
        };
        int index = 0;
        foreach (RhinoObject rhinoObject in doc.Objects.GetObjectList(settings))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Yields when index is 0, 200, 400 and so on, before the increment, so the very first
            // object also yields. Cancellation is checked for every object.
            if (index % 200 == 0)
                await Task.Yield();
            index++;
            if (rhinoObject != null && !rhinoObject.IsDeleted)
            {
                if (rhinoObject is InstanceObject instanceObject)
                {
                    InstanceDefinition instanceDefinition = instanceObject.InstanceDefinition;
                    string instanceName = rhinoObject.Attributes?.Name?.Trim() ?? string.Empty;
                    string definitionName;
                    if (instanceDefinition is null)
                    {
                        definitionName = null;
                    }
                    else
                    {
                        string name = instanceDefinition.Name;
                        definitionName = name != null ? name.Trim() : null;
                    }
                    string definitionNameOrEmpty = definitionName ?? string.Empty;
                    // A block qualifies if either its own name or its definition name contains a
                    // filter. For example, an unnamed instance of definition "INS-45" with filter
                    // "INS" passes, and its display name becomes "INS-45".
                    bool passesFilter = CalsavexPanel.NameMatchesFilters(instanceName, filters, matchAll);
                    bool definitionPasses = CalsavexPanel.NameMatchesFilters(definitionNameOrEmpty, filters, matchAll);
                    if (!(passesFilter | definitionPasses))
                        continue;
                    string displayName = !string.IsNullOrWhiteSpace(instanceName) ? instanceName : definitionNameOrEmpty;
                    // This can only trigger when "*" matched, for an unnamed instance of an
                    // unnamed definition.
                    if (string.IsNullOrWhiteSpace(displayName))
                        continue;
                    BoundingBox definitionBox = BoundingBox.Empty;
                    if (instanceDefinition != (InstanceDefinition)null)
                    {
                        int definitionIndex = instanceDefinition.Index;
                        if (!definitionBoxCache.TryGetValue(definitionIndex, out definitionBox))
                        {
                            definitionBox = CalsavexPanel.GetInstanceDefinitionBox(instanceDefinition);
                            definitionBoxCache[definitionIndex] = definitionBox;
                        }
                    }
                    Point3d centroid;
                    if (!CalsavexPanel.TryGetInstanceCentroid(instanceObject, definitionBox, out centroid))
                        continue;
                    // The definition box is moved into world space by the instance transform. If
                    // there is no usable box, a zero-size box at the centroid is used, so every
                    // candidate carries a valid box.
                    BoundingBox instanceBox = definitionBox.IsValid ? CalsavexPanel.TransformBoundingBox(definitionBox, instanceObject.InstanceXform) : new BoundingBox(centroid, centroid);
                    if (!instanceBox.IsValid)
                        instanceBox = new BoundingBox(centroid, centroid);
                    candidates.Add(new CalsavexPanel.InsCandidate(rhinoObject.Id, displayName, centroid, instanceBox));
                }
                else if (includeNonBlockSolids
                    && CalsavexPanel.NameMatchesFilters(rhinoObject.Attributes?.Name, filters, matchAll))
                {
                    // This branch runs only when includeNonBlockSolids is set and the attribute
                    // name matched. Blank names and non-solid geometry are skipped here.
                    string rawName = rhinoObject.Attributes?.Name;
                    if (string.IsNullOrWhiteSpace(rawName))
                        continue;
                    string solidName = rawName.Trim();
                    Brep solidBrep;
                    if (string.IsNullOrWhiteSpace(solidName) || !CalsavexPanel.TryGetSolidBrep(rhinoObject.Geometry, out solidBrep))
                        continue;
                    // Counted before the centroid is computed, so a solid whose centroid fails is
                    // counted but not added.
                    nonBlockCount++;
                    Point3d brepCentroid;
                    if (!CalsavexPanel.TryGetBrepCentroid(solidBrep, out brepCentroid))
                        continue;
                    BoundingBox brepBox = solidBrep.GetBoundingBox(true);
                    if (!brepBox.IsValid)
                        brepBox = new BoundingBox(brepCentroid, brepCentroid);
                    candidates.Add(new CalsavexPanel.InsCandidate(rhinoObject.Id, solidName, brepCentroid, brepBox));
                }
            }
        }
        return (candidates, nonBlockCount);
    }

    /// <summary>
    /// Empty filters fall back to "ARM", and names are matched by prefix, not substring. With
    /// visibleOnly, locked and hidden objects are left out of the enumeration and invisible ones
    /// are skipped. Top-level curves use their own Id as both candidate id and source id with no
    /// part index. Block instances are searched recursively for nested curves.
    /// </summary>
    private List<CalsavexPanel.ArmCandidate> FindArmCandidates(
        RhinoDoc doc,
        IReadOnlyList<string> armFilters,
        bool visibleOnly)
    {
        List<CalsavexPanel.ArmCandidate> armCandidates = new List<CalsavexPanel.ArmCandidate>();
        IReadOnlyList<string> filters = armFilters.Count > 0 ? armFilters : new[] { "ARM" };
        ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings()
        {
            ActiveObjects = true,
            NormalObjects = true,
            LockedObjects = !visibleOnly,
            HiddenObjects = !visibleOnly,
            ReferenceObjects = true,
        };
        foreach (RhinoObject rhinoObject in doc.Objects.GetObjectList(settings))
        {
            if (rhinoObject == null || rhinoObject.IsDeleted)
                continue;
            if (visibleOnly)
            {
                if (!rhinoObject.Visible)
                    continue;
            }

            string attrName = CalsavexPanel.ResolveArmObjectName(rhinoObject.Attributes?.Name, rhinoObject.Name);
            if (rhinoObject.Geometry is Curve curve
                && CalsavexPanel.ArmNameMatchesPrefixes(attrName, filters)
                && CalsavexPanel.TryGetArmDiameterMm(rhinoObject.Attributes, rhinoObject.Geometry).HasValue
                && !string.IsNullOrWhiteSpace(attrName))
            {
                // The midpoint is taken at the middle of the curve's parameter domain, which need
                // not be the middle of its length.
                var midPoint = curve.PointAt(curve.Domain.Mid);
                armCandidates.Add(new CalsavexPanel.ArmCandidate(rhinoObject.Id, attrName, midPoint, curve, rhinoObject.Attributes ?? new ObjectAttributes(), rhinoObject.Id, null));
            }
            if (rhinoObject is InstanceObject instanceObject)
            {
                if (visibleOnly)
                {
                    if (!instanceObject.Visible)
                        continue;
                }

                InstanceDefinition def = instanceObject.InstanceDefinition;
                if (def != null)
                {
                    // The instance Id is passed down as the source for every curve found at any
                    // nesting depth under this instance.
                    CalsavexPanel.CollectArmCandidatesFromDefinition(def, instanceObject.InstanceXform, instanceObject.Id, filters, armCandidates);
                }
            }
        }
        return armCandidates;
    }

    /// <summary>
    /// Walks a definition's objects, recursing into nested instances. A curve that matches is
    /// duplicated, moved by the accumulated transform and added with a fresh Guid. partIndex is the
    /// curve's position in the GetObjectIds order of the definition that directly holds it. Curves
    /// whose id is not in that list are skipped.
    /// </summary>
    private static void CollectArmCandidatesFromDefinition(
        InstanceDefinition definition,
        Transform accumulatedTransform,
        Guid instanceId,
        IReadOnlyList<string> filters,
        List<CalsavexPanel.ArmCandidate> candidates)
    {
        Guid[] objectIds = definition.GetObjectIds();
        Dictionary<Guid, int> partIndexById = new Dictionary<Guid, int>();
        for (int index = 0; index < objectIds.Length; ++index)
            partIndexById[objectIds[index]] = index;
        foreach (RhinoObject rhinoObject in definition.GetObjects())
        {
            switch (rhinoObject)
            {
                case InstanceObject instanceObject:
                    InstanceDefinition nestedDefinition = instanceObject.InstanceDefinition;
                    if (nestedDefinition != null)
                    {
                        // The parent transform is applied after the child. For example, an outer
                        // move of (10,0,0) and an inner move of (0,5,0) place a definition point
                        // at (10,5,0).
                        Transform nestedTransform = accumulatedTransform * instanceObject.InstanceXform;
                        CalsavexPanel.CollectArmCandidatesFromDefinition(nestedDefinition, nestedTransform, instanceId, filters, candidates);
                        break;
                    }
                    break;
                case RhinoObject _ when rhinoObject.Geometry is Curve geometry:
                    string objectName = CalsavexPanel.ResolveArmObjectName(rhinoObject.Attributes?.Name, rhinoObject.Name);
                    if (CalsavexPanel.ArmNameMatchesPrefixes(objectName, filters)
                        && CalsavexPanel.TryGetArmDiameterMm(rhinoObject.Attributes, rhinoObject.Geometry).HasValue
                        && !string.IsNullOrWhiteSpace(objectName)
                        && partIndexById.TryGetValue(rhinoObject.Id, out int partIndex)
                        && geometry.DuplicateCurve() is Curve curve)
                    {
                        // The transform is applied to the duplicate, so the definition's own curve
                        // stays untouched; if Transform fails, the curve is skipped.
                        if (curve.Transform(accumulatedTransform))
                        {
                            var midPoint = curve.PointAt(curve.Domain.Mid);
                            // A new Guid per occurrence keeps the same definition curve distinct
                            // in each instance, but these ids change between calls.
                            candidates.Add(new CalsavexPanel.ArmCandidate(Guid.NewGuid(), objectName, midPoint, curve, rhinoObject.Attributes ?? new ObjectAttributes(), instanceId, partIndex));
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The attribute name wins when it is not blank, then the object name; both are trimmed, and an
    /// empty string is returned when both are blank.
    /// </summary>
    private static string ResolveArmObjectName(string attrName, string objectName)
    {
        if (!string.IsNullOrWhiteSpace(attrName))
            return attrName.Trim();
        return !string.IsNullOrWhiteSpace(objectName) ? objectName.Trim() : string.Empty;
    }

    /// <summary>
    /// A case-insensitive prefix test that skips blank filters; "*" accepts any non-blank name. For
    /// example, filter "arm" accepts "ARM_12" but not "X-ARM".
    /// </summary>
    private static bool ArmNameMatchesPrefixes(string name, IReadOnlyList<string> filters)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        string trimmedName = name.Trim();
        if (filters.Any(filter => string.Equals(filter, "*", StringComparison.OrdinalIgnoreCase)))
            return true;
        foreach (string filter in filters)
        {
            if (!string.IsNullOrWhiteSpace(filter) && trimmedName.StartsWith(filter.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Defaults to substring (contains) matching.
    /// </summary>
    private static bool NameMatchesFilters(string name, IReadOnlyList<string> filters, bool matchAll) => CalsavexPanel.NameMatchesFilters(name, filters, matchAll, true);

    /// <summary>
    /// matchAll is checked before the blank-name test, so with "*" even blank names pass. Only the
    /// name is trimmed, not the filters. Contains mode is a case-insensitive substring test, and
    /// the other mode requires case-insensitive equality.
    /// </summary>
    private static bool NameMatchesFilters(
        string name,
        IReadOnlyList<string> filters,
        bool matchAll,
        bool containsMode)
    {
        if (matchAll)
            return true;
        if (string.IsNullOrWhiteSpace(name))
            return false;
        string normalizedName = name.Trim();
        return !containsMode ? filters.Any(filter => string.Equals(normalizedName, filter, StringComparison.OrdinalIgnoreCase)) : filters.Any(filter => normalizedName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Shows a Yes/No warning with No as the default and returns true only when the user picks Yes.
    /// </summary>
    private static bool AskIncludeNonBlockInsert(int count)
    {
        return MessageBox.Show($"Se han encontrado {count} elemento(s) que no son bloques.\n\n" + "Si seleccionas añadir se consideraran aunque no sean bloques, si descartas no se consideraran los elementos encontrados.", "Elementos no bloque", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Prefers the definition box centre moved by the instance transform. Next it uses the centre
    /// of the instance geometry's box, which is already in world space. Last it uses the definition
    /// origin moved by the transform, which is the insertion point. Success depends only on the
    /// resulting point being valid.
    /// </summary>
    private static bool TryGetInstanceCentroid(
        InstanceObject instance,
        BoundingBox definitionBox,
        out Point3d point)
    {
        point = Point3d.Unset;
        if (definitionBox.IsValid)
        {
            point = definitionBox.Center;
            point.Transform(instance.InstanceXform);
            return point.IsValid;
        }
        BoundingBox instanceBox = instance.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
        if (instanceBox.IsValid)
        {
            point = instanceBox.Center;
            return point.IsValid;
        }
        point = Point3d.Origin;
        point.Transform(instance.InstanceXform);
        return point.IsValid;
    }

    /// <summary>
    /// Checks for a solid Brep or a solid extrusion without converting the extrusion.
    /// </summary>
    private static bool IsClosedSolidContainerGeometry(GeometryBase geometry)
    {
        if (geometry is Brep brep && brep.IsSolid)
            return true;
        return geometry is Extrusion extrusion && extrusion.IsSolid;
    }

    /// <summary>
    /// A solid Brep is returned as the same object, while a solid extrusion is converted with
    /// ToBrep and checked again. The conversion must also be solid.
    /// </summary>
    private static bool TryGetSolidBrep(GeometryBase geometry, out Brep brep)
    {
        brep = null;
        if (geometry is Brep brep1 && brep1.IsSolid)
        {
            brep = brep1;
            return true;
        }
        if (geometry is Extrusion extrusion && extrusion.IsSolid)
        {
            Brep brep2 = extrusion.ToBrep();
            if (brep2 != null && brep2.IsSolid)
            {
                brep = brep2;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the volume centroid when mass properties compute with a positive volume; otherwise it
    /// falls back to the accurate bounding-box centre, failing only if that box is invalid.
    /// </summary>
    private static bool TryGetBrepCentroid(Brep brep, out Point3d point)
    {
        point = Point3d.Unset;
        VolumeMassProperties volumeMassProperties = VolumeMassProperties.Compute(brep);
        if (volumeMassProperties != null && volumeMassProperties.Volume > 0.0)
        {
            point = volumeMassProperties.Centroid;
            return true;
        }
        BoundingBox boundingBox = brep.GetBoundingBox(true);
        if (!boundingBox.IsValid)
            return false;
        point = boundingBox.Center;
        return true;
    }

    /// <summary>
    /// Collapses names case-insensitively, keeping the first spelling seen, then sorts them. For
    /// example, "INS-1" followed by "ins-1" yields just "INS-1".
    /// </summary>
    private static List<string> GetDistinctInsNames(IEnumerable<CalsavexPanel.InsCandidate> candidates)
    {
        Dictionary<string, string> uniqueNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (CalsavexPanel.InsCandidate insCandidate in candidates)
        {
            if (!uniqueNames.ContainsKey(insCandidate.Name))
                uniqueNames[insCandidate.Name] = insCandidate.Name;
        }
        return uniqueNames.Values.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList<string>();
    }

    /// <summary>
    /// Same collapse and sort over every container's names, ignoring names whose count is zero or
    /// less.
    /// </summary>
    private static List<string> GetDistinctInsNamesFromCounts(
        Dictionary<Guid, Dictionary<string, int>> counts)
    {
        Dictionary<string, string> uniqueNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, int> dictionary in counts.Values)
        {
            foreach (KeyValuePair<string, int> keyValuePair in dictionary)
            {
                if (keyValuePair.Value > 0 && !uniqueNames.ContainsKey(keyValuePair.Key))
                    uniqueNames[keyValuePair.Key] = keyValuePair.Key;
            }
        }
        return uniqueNames.Values.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList<string>();
    }

    /// <summary>
    /// Re-keys each container's counts by display name and sums names that collapse together. For
    /// example, with filter "INS", "INS-A":2 and "INS_A":1 become "A":3.
    /// </summary>
    private static Dictionary<Guid, Dictionary<string, int>> MapInsCountsForDisplay(
        Dictionary<Guid, Dictionary<string, int>> counts,
        IReadOnlyList<string> filters)
    {
        Dictionary<Guid, Dictionary<string, int>> insCountsForDisplay = new Dictionary<Guid, Dictionary<string, int>>();
        foreach (KeyValuePair<Guid, Dictionary<string, int>> keyValuePair in counts)
        {
            Dictionary<string, int> displayCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int> nameCount in keyValuePair.Value)
            {
                string displayName = CalsavexPanel.BuildInsertDisplayName(nameCount.Key, filters);
                if (!displayCounts.ContainsKey(displayName))
                    displayCounts[displayName] = 0;
                displayCounts[displayName] += nameCount.Value;
            }
            insCountsForDisplay[keyValuePair.Key] = displayCounts;
        }
        return insCountsForDisplay;
    }

    /// <summary>
    /// Strips the primary filter prefix, then any leading '.', '-', '_' or space. For example,
    /// "INS-45" with "INS" gives "45". If nothing would remain, or there is no prefix match, the
    /// original name is returned untrimmed.
    /// </summary>
    private static string BuildInsertDisplayName(string name, IReadOnlyList<string> filters)
    {
        if (string.IsNullOrWhiteSpace(name))
            return name;
        string primaryFilter = CalsavexPanel.ExtractPrimaryFilter(filters);
        if (string.IsNullOrWhiteSpace(primaryFilter))
            return name;
        string trimmedName = name.Trim();
        string trimmedFilter = primaryFilter.Trim();
        if (trimmedName.StartsWith(trimmedFilter, StringComparison.OrdinalIgnoreCase))
        {
            string suffix = trimmedName.Substring(trimmedFilter.Length).TrimStart('.', '-', '_', ' ');
            if (!string.IsNullOrWhiteSpace(suffix))
                return suffix;
        }
        return name;
    }

    /// <summary>
    /// Returns the first non-blank filter other than "*", trimmed. When there is none it returns
    /// empty, so BuildInsertDisplayName leaves names unchanged.
    /// </summary>
    private static string ExtractPrimaryFilter(IReadOnlyList<string> filters)
    {
        foreach (string filter in filters)
        {
            string trimmedFilter = filter?.Trim();
            if (!string.IsNullOrWhiteSpace(trimmedFilter) && !string.Equals(trimmedFilter, "*", StringComparison.OrdinalIgnoreCase))
                return trimmedFilter;
        }
        return string.Empty;
    }

    /// <summary>
    /// Maps each display name back to the original names across all containers, de-duplicated
    /// case-insensitively, so a display column can be traced to its source names.
    /// </summary>
    private static Dictionary<string, List<string>> BuildInsDisplayNameMap(
        Dictionary<Guid, Dictionary<string, List<Guid>>> matches,
        IReadOnlyList<string> filters)
    {
        Dictionary<string, List<string>> insDisplayNameMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, List<Guid>> dictionary in matches.Values)
        {
            foreach (string key in dictionary.Keys)
            {
                string displayName = CalsavexPanel.BuildInsertDisplayName(key, filters);
                List<string> originalNames;
                if (!insDisplayNameMap.TryGetValue(displayName, out originalNames))
                {
                    originalNames = new List<string>();
                    insDisplayNameMap[displayName] = originalNames;
                }
                if (!originalNames.Contains<string>(key, StringComparer.OrdinalIgnoreCase))
                    originalNames.Add(key);
            }
        }
        return insDisplayNameMap;
    }

    /// <summary>
    /// Each name's count is the length of its id list, so any repeated ids in a list are counted
    /// each time.
    /// </summary>
    private static Dictionary<Guid, Dictionary<string, int>> BuildCountsFromMatches(
        Dictionary<Guid, Dictionary<string, List<Guid>>> matches)
    {
        Dictionary<Guid, Dictionary<string, int>> countsFromMatches = new Dictionary<Guid, Dictionary<string, int>>();
        foreach (KeyValuePair<Guid, Dictionary<string, List<Guid>>> match in matches)
        {
            Dictionary<string, int> countsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<Guid>> keyValuePair in match.Value)
                countsByName[keyValuePair.Key] = keyValuePair.Value.Count;
            countsFromMatches[match.Key] = countsByName;
        }
        return countsFromMatches;
    }
}
