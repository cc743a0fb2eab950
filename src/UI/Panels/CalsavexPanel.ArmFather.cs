/*
 * Keeps, for each arm reference (instance id plus optional part index), a chosen father entry
 * stored as JSON in the document strings, and finds father candidates by testing which solid
 * container holds an arm curve. Candidates come from the panel's search results when the arm
 * search box has a filter, otherwise from a scan of visible document solids whose names start with
 * one of a few letters; either way they are sorted by bounding-box volume so the tightest
 * container is tested first. Diameter parsing, segment measurement in centimeters and signature
 * building describe each arm. Data tables and insert draw-form requests are built from the last
 * results and the Ins grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;
using NorviLin.Core.Dto;
using NorviLin.UI.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel : UserControl
{
    /// <summary>
    /// Reads the JSON list under ArmFatherMapDocKey and returns an empty map when the value is
    /// blank or fails to deserialize, so a bad stored value never throws here.
    /// </summary>
    private Dictionary<ArmSelectionRef, ArmFatherPersistEntry> LoadArmFatherMap(RhinoDoc doc)
    {
        var raw = doc.Strings.GetValue(ArmFatherMapDocKey);
        if (string.IsNullOrWhiteSpace(raw))
            return new Dictionary<ArmSelectionRef, ArmFatherPersistEntry>();

        try
        {
            // Entries whose InstanceId is Guid.Empty are dropped, and when two entries share the
            // same (InstanceId, PartIndex) key the later one in the stored list wins.
            return (JsonSerializer.Deserialize<List<ArmFatherPersistEntry>>(raw) ?? new List<ArmFatherPersistEntry>())
                .Where(entry => entry.InstanceId != Guid.Empty)
                .GroupBy(entry => new ArmSelectionRef(entry.InstanceId, entry.PartIndex))
                .ToDictionary(group => group.Key, group => group.Last());
        }
        catch
        {
            return new Dictionary<ArmSelectionRef, ArmFatherPersistEntry>();
        }
    }

    /// <summary>
    /// Replaces the whole stored value. Sorting by father name (case-insensitive), then instance
    /// id, then part index with null treated as -1 gives the same JSON for the same map regardless
    /// of dictionary order.
    /// </summary>
    private static void SaveArmFatherMap(RhinoDoc doc, Dictionary<ArmSelectionRef, ArmFatherPersistEntry> fatherMap)
    {
        var serialized = fatherMap.Values
            .OrderBy(entry => entry.FatherName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.InstanceId)
            .ThenBy(entry => entry.PartIndex ?? -1)
            .ToList();

        doc.Strings.SetString(ArmFatherMapDocKey, JsonSerializer.Serialize(serialized));
    }

    /// <summary>
    /// Looks up by the candidate's (InstanceId, PartIndex) key; a missing entry or a null
    /// FatherName both give an empty string, otherwise the trimmed name.
    /// </summary>
    private static string GetArmFatherNameForCandidate(ArmCandidate candidate, IReadOnlyDictionary<ArmSelectionRef, ArmFatherPersistEntry> fatherMap)
    {
        var key = new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex);
        return fatherMap.TryGetValue(key, out var entry)
            ? (entry.FatherName ?? string.Empty).Trim()
            : string.Empty;
    }

    /// <summary>
    /// Search-derived containers are used only when the search box exists and its normalized text
    /// is non-blank. Any exception from the search gives an empty list, which makes
    /// BuildArmFatherCandidates fall back to scanning the document.
    /// </summary>
    private List<InsContainer> TryGetPreferredArmFatherContainers(RhinoDoc doc)
    {
        if (ArmSearchTextBox is null)
            return new List<InsContainer>();

        var filter = NormalizeFilter(ArmSearchTextBox.Text);
        if (string.IsNullOrWhiteSpace(filter))
            return new List<InsContainer>();

        try
        {
            return GetArmContainersFromPanelSearch(doc);
        }
        catch
        {
            return new List<InsContainer>();
        }
    }

    /// <summary>
    /// seenIds keeps each object id from being added twice. A preferred container's display name
    /// comes from the matching _advanceItems entry when that name is non-blank, otherwise from the
    /// container's own trimmed name.
    /// </summary>
    private List<ArmFatherCandidate> BuildArmFatherCandidates(RhinoDoc doc, IReadOnlyList<InsContainer>? preferredContainers = null)
    {
        var candidates = new List<ArmFatherCandidate>();
        var seenIds = new HashSet<Guid>();

        if (preferredContainers is { Count: > 0 })
        {
            foreach (var container in preferredContainers)
            {
                if (!seenIds.Add(container.Id))
                    continue;

                var advanceName = _advanceItems.FirstOrDefault(item => item.Id == container.Id)?.Name;
                candidates.Add(new ArmFatherCandidate(
                    container.Id,
                    string.IsNullOrWhiteSpace(advanceName) ? container.Name.Trim() : advanceName.Trim(),
                    container.Brep,
                    CreateContainerMeshes(container.Brep),
                    GetBoundingBoxVolume(container.Brep.GetBoundingBox(true))));
            }

            // When the preferred containers produced any candidate, the document scan is skipped
            // entirely. Ascending volume order makes ResolveArmFatherCandidate return the smallest
            // container that holds the arm.
            if (candidates.Count > 0)
                return candidates.OrderBy(candidate => candidate.Volume).ToList();
        }

        // The first token is the text before the first '_', '-' or space. It must start with one
        // of these letters, ignoring case: "M_01" gives "M" and passes, "Col-3" gives "Col" and
        // passes, "Beam 2" gives "Beam" and is skipped.
        var prefixes = new[] { "M", "V", "C", "L", "F" };
        // Locked and reference objects are included, hidden ones are not.
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            NormalObjects = true,
            HiddenObjects = false,
            LockedObjects = true,
            ReferenceObjects = true
        };

        foreach (var obj in doc.Objects.GetObjectList(settings))
        {
            if (obj is null || obj.IsDeleted || !seenIds.Add(obj.Id))
                continue;

            // Block instances are skipped, and so is any geometry that TryGetSolidBrep does not
            // turn into a solid brep.
            if (obj is InstanceObject || !TryGetSolidBrep(obj.Geometry, out var brep))
                continue;

            // The attribute name is preferred over obj.Name, and objects with no usable name are
            // skipped.
            var objectName = (obj.Attributes?.Name ?? obj.Name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(objectName))
                continue;

            var firstToken = objectName.Split(new[] { '_', '-', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? objectName;
            if (!prefixes.Any(prefix => firstToken.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                continue;

            candidates.Add(new ArmFatherCandidate(
                obj.Id,
                objectName,
                brep,
                CreateContainerMeshes(brep),
                GetBoundingBoxVolume(brep.GetBoundingBox(true))));
        }

        return candidates.OrderBy(candidate => candidate.Volume).ToList();
    }

    private ArmFatherCandidate? ResolveArmFatherCandidate(
        RhinoDoc doc,
        ArmCandidate candidate,
        IReadOnlyList<ArmFatherCandidate> fatherCandidates)
    {
        // Tolerance is the larger of the model tolerance and one millimeter in model units. In
        // meters with tolerance 0.001 it stays 0.001; in millimeters with tolerance 0.01 it
        // becomes 1.
        var tolerance = Math.Max(doc.ModelAbsoluteTolerance, RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem));

        // The first container holding the curve wins, so the order of fatherCandidates decides the
        // result. The test cannot be cancelled, and null is returned when no container holds the
        // curve.
        foreach (var father in fatherCandidates)
        {
            if (IsCurveInsideContainer(father.Brep, candidate.Curve, tolerance, doc.ModelUnitSystem, father.Meshes, CancellationToken.None))
                return father;
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the arm table from every cached candidate. When the current table has a Refs column
    /// listing references, only those candidates are kept, so rows already filtered out stay out;
    /// an empty list keeps them all.
    /// </summary>
    private void RefreshArmTablesAfterFatherMatch(RhinoDoc doc)
    {
        var candidates = _armCandidateMap.Values.ToList();
        if (_armTable is not null && _armTable.Columns.Contains("Refs"))
        {
            var currentRefs = GetArmSelectionRefsFromTable(_armTable);
            if (currentRefs.Count > 0)
            {
                candidates = candidates
                    .Where(candidate => currentRefs.Contains(new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex)))
                    .ToList();
            }
        }

        _armTable = BuildArmDetailTable(doc, candidates);
        ArmGrid.ItemsSource = _armTable.DefaultView;
        // Column widths are updated through the dispatcher at Background priority rather than
        // inline, so higher-priority work for the newly bound view, such as layout, runs first.
        _ = Dispatcher.BeginInvoke(new Action(UpdateArmSummaryColumnWidths), System.Windows.Threading.DispatcherPriority.Background);
        UpdateArmExportButtons();
    }

    /// <summary>
    /// An invalid box returns double.MaxValue so it sorts after every real candidate. A diagonal of
    /// (2, 3, 4) gives 24 cubic model units.
    /// </summary>
    private static double GetBoundingBoxVolume(BoundingBox boundingBox)
    {
        if (!boundingBox.IsValid)
            return double.MaxValue;

        var diagonal = boundingBox.Diagonal;
        return Math.Abs(diagonal.X * diagonal.Y * diagonal.Z);
    }

    /// <summary>
    /// The first two overloads pass no geometry, so only the attribute user strings are consulted;
    /// the third also passes the geometry to GetObjectUserString.
    /// </summary>
    private static int? TryGetArmDiameterMm(RhinoObject obj)
    {
        var raw = GetDiameterUserString(obj.Attributes, geometry: null);
        return TryParseDiameter(raw);
    }

    private static int? TryGetArmDiameterMm(ObjectAttributes? attributes)
    {
        var raw = GetDiameterUserString(attributes, geometry: null);
        return TryParseDiameter(raw);
    }

    private static int? TryGetArmDiameterMm(ObjectAttributes? attributes, GeometryBase? geometry)
    {
        var raw = GetDiameterUserString(attributes, geometry);
        return TryParseDiameter(raw);
    }

    private static string? GetDiameterUserString(ObjectAttributes? attributes, GeometryBase? geometry)
    {
        // Keys are tried in this order and the first non-blank value wins, so a value under an
        // earlier key hides one under a later key such as "D".
        var keys = new[] { "Ø", "Ã˜", "DIAM", "DIAMETRO", "DIÁMETRO", "D" };

        foreach (var key in keys)
        {
            var value = GetObjectUserString(attributes, geometry, key);
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    private static int? TryParseDiameter(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Takes the first number in the text, with a comma or dot as the decimal mark. "12,5 mm"
        // matches "12,5", parses as 12.5 and rounds away from zero to 13; a leading minus is kept.
        var match = Regex.Match(raw, @"-?\d+(?:[.,]\d+)?");
        if (!match.Success)
            return null;

        return double.TryParse(
            match.Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? (int)Math.Round(value, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>
    /// Returns lengths in centimeters by multiplying model-unit lengths by UnitScale(model, cm), so
    /// 1.25 m gives 125. A curve that converts to a polyline yields one length per polyline
    /// segment.
    /// </summary>
    private static List<double> GetArmSegmentLengthsCm(RhinoDoc doc, Curve curve, double tolerance)
    {
        var segments = new List<double>();

        if (curve.TryGetPolyline(out var poly))
        {
            for (var i = 0; i < poly.SegmentCount; i++)
                segments.Add(poly.SegmentAt(i).Length * RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters));

            return segments;
        }

        // Otherwise only the linear pieces are kept, and non-linear ones such as arcs are dropped.
        // Each kept line's ends move to where it meets its neighbor in the list, so straights are
        // measured to the corner they would form. Straights ending 2 units short of a filleted
        // corner each gain 2 units.
        var split = curve.DuplicateSegments();
        if (split is not null && split.Length > 0)
        {
            var lines = new List<Line>();
            foreach (var segment in split)
            {
                if (TryGetLineFromCurve(segment, tolerance, out var line))
                    lines.Add(line);
            }

            if (lines.Count > 0)
            {
                var adjusted = new List<(Point3d From, Point3d To)>();
                for (var i = 0; i < lines.Count; i++)
                {
                    var from = lines[i].From;
                    var to = lines[i].To;

                    // When neighboring lines do not meet within tolerance, for example when they
                    // are parallel, the original endpoint is kept.
                    if (i > 0 && TryIntersectLines(lines[i - 1], lines[i], tolerance, out var startIntersection))
                        from = startIntersection;

                    if (i < lines.Count - 1 && TryIntersectLines(lines[i], lines[i + 1], tolerance, out var endIntersection))
                        to = endIntersection;

                    adjusted.Add((from, to));
                }

                foreach (var (from, to) in adjusted)
                    segments.Add(from.DistanceTo(to) * RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters));

                return segments;
            }
        }

        // When no linear piece was found, the whole curve length is returned as a single segment.
        segments.Add(curve.GetLength() * RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters));
        return segments;
    }

    /// <summary>
    /// A curve straight within tolerance becomes the chord from its start to its end. A degenerate
    /// chord fails Line.IsValid and returns false.
    /// </summary>
    private static bool TryGetLineFromCurve(Curve curve, double tolerance, out Line line)
    {
        line = default;

        if (curve is null)
            return false;

        if (!curve.IsLinear(tolerance))
            return false;

        line = new Line(curve.PointAtStart, curve.PointAtEnd);
        return line.IsValid;
    }

    private static bool TryIntersectLines(Line lineA, Line lineB, double tolerance, out Point3d point)
    {
        point = Point3d.Unset;
        // Passing false for the finite-segments flag treats both lines as infinite, so segments
        // that stop short of each other still meet. The point is taken on lineA at its parameter.
        if (!Rhino.Geometry.Intersect.Intersection.LineLine(lineA, lineB, out var parameterA, out _, tolerance, false))
            return false;

        point = lineA.PointAt(parameterA);
        return point.IsValid;
    }

    /// <summary>
    /// Drops non-positive lengths and rounds to 2 decimals. With more than seven values the first
    /// six are kept and the rest are summed into a seventh: nine segments become six plus the sum
    /// of the last three.
    /// </summary>
    private static List<double> NormalizeArmSegments(List<double> segments)
    {
        var normalized = segments
            .Where(length => length > 0)
            .Select(length => Math.Round(length, 2))
            .ToList();

        if (normalized.Count > 7)
        {
            var consolidated = normalized.Take(6).ToList();
            consolidated.Add(normalized.Skip(6).Sum());
            normalized = consolidated;
        }

        return normalized;
    }

    /// <summary>
    /// Produces "diameter|lengths" with "N/A" for a missing diameter and "0.##" formatting, so
    /// diameter 12 and lengths 30.00 and 45.5 give "12|30,45.5".
    /// </summary>
    private static string BuildArmSignature(int? diameterMm, IReadOnlyList<double> segments)
    {
        var diameterText = diameterMm.HasValue
            ? diameterMm.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "N/A";
        var segmentsText = string.Join(",",
            segments.Select(value => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));

        return $"{diameterText}|{segmentsText}";
    }

    /// <summary>
    /// Tries DocumentProjectUserTextKey, then "PROJECT", and falls back to "-" when neither has a
    /// non-blank value.
    /// </summary>
    private static string GetProjectValue(RhinoDoc doc)
    {
        var direct = GetDocStringValue(doc, DocumentProjectUserTextKey);
        if (!string.IsNullOrWhiteSpace(direct))
            return direct;

        direct = GetDocStringValue(doc, "PROJECT");
        if (!string.IsNullOrWhiteSpace(direct))
            return direct;

        return "-";
    }

    /// <summary>
    /// An unsectioned lookup comes first. After that every section is scanned for an entry whose
    /// name matches case-insensitively, and the first non-blank value found is returned.
    /// </summary>
    private static string? GetDocStringValue(RhinoDoc doc, string key)
    {
        var direct = doc.Strings.GetValue(key);
        if (!string.IsNullOrWhiteSpace(direct))
            return direct;

        foreach (var section in doc.Strings.GetSectionNames())
        {
            foreach (var entry in doc.Strings.GetEntryNames(section))
            {
                if (!string.Equals(entry, key, StringComparison.OrdinalIgnoreCase))
                    continue;

                var value = doc.Strings.GetValue(section, entry);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }

        return null;
    }

    /// <summary>
    /// The remaining columns are treated as insert-count columns. The same three names are excluded
    /// in IsInsInsertHeader, so the two lists stay consistent.
    /// </summary>
    private static IReadOnlyList<string> GetInsColumns(DataTable table)
    {
        return table.Columns
            .Cast<DataColumn>()
            .Select(col => col.ColumnName)
            .Where(name => !string.Equals(name, "Proyecto", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "Nombre", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "Id", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Display table: every cell is a string, numbers use the current culture, and there is one row
    /// per _lastResults item in its existing order.
    /// </summary>
    private DataTable BuildObjDrawingTable()
    {
        var table = new DataTable();
        table.Columns.Add("Item", typeof(string));
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Cant.", typeof(string));
        table.Columns.Add("ObjectType", typeof(string));
        table.Columns.Add("A [cm]", typeof(string));
        table.Columns.Add("B [cm]", typeof(string));
        table.Columns.Add("h [cm]", typeof(string));
        table.Columns.Add("Vol.[m3]", typeof(string));
        table.Columns.Add("Peso[Kg]", typeof(string));
        table.Columns.Add("NameRatio", typeof(string));

        foreach (var item in _lastResults)
        {
            var row = table.NewRow();
            row["Item"] = item.ItemNumber.ToString(CultureInfo.CurrentCulture);
            row["Name"] = item.Name;
            row["Cant."] = item.Quantity.ToString(CultureInfo.CurrentCulture);
            row["ObjectType"] = item.ObjectType;
            row["A [cm]"] = item.ADisplay;
            row["B [cm]"] = item.BDisplay;
            row["h [cm]"] = item.HDisplay;
            row["Vol.[m3]"] = item.VolumeDisplay;
            row["Peso[Kg]"] = item.WeightDisplay;
            row["NameRatio"] = item.NameRatio;
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Export table: measures are typed doubles, and missing values become DBNull so the cells stay
    /// empty instead of showing zero.
    /// </summary>
    private DataTable BuildObjExportTable()
    {
        var table = new DataTable();
        table.Columns.Add("Id", typeof(string));
        table.Columns.Add("X | Y", typeof(string));
        table.Columns.Add("Nombre", typeof(string));
        table.Columns.Add("Cant.", typeof(int));
        table.Columns.Add("Capa", typeof(string));
        table.Columns.Add("Tipo", typeof(string));
        table.Columns.Add("A [cm]", typeof(double));
        table.Columns.Add("B [cm]", typeof(double));
        table.Columns.Add("h [cm]", typeof(double));
        table.Columns.Add("Vol [mÂ³]", typeof(double));
        table.Columns.Add("Peso [Kg]", typeof(double));

        foreach (var item in _lastResults)
        {
            var row = table.NewRow();
            row["Id"] = item.Id.ToString();
            row["X | Y"] = item.NameRatio;
            row["Nombre"] = item.Name;
            row["Cant."] = item.Quantity;
            row["Capa"] = item.LayerPath;
            row["Tipo"] = item.ObjectType;
            row["A [cm]"] = item.ACm.HasValue ? item.ACm.Value : (object)DBNull.Value;
            row["B [cm]"] = item.BCm.HasValue ? item.BCm.Value : (object)DBNull.Value;
            row["h [cm]"] = item.HCm.HasValue ? item.HCm.Value : (object)DBNull.Value;
            row["Vol [mÂ³]"] = item.VolumeM3.HasValue ? item.VolumeM3.Value : (object)DBNull.Value;
            row["Peso [Kg]"] = item.WeightKg.HasValue ? item.WeightKg.Value : (object)DBNull.Value;
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Counts from the selected grid cells take priority. Only when they yield nothing is each Ins
    /// column's positive-count total over the whole table used instead.
    /// </summary>
    private List<InsDrawFormRequest> BuildInsDrawFormRequests()
    {
        // The case-insensitive comparer merges headers that differ only in case into one request.
        var requestedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var selectedHeaderCounts = GetSelectedInsDrawFormHeaders();
        if (selectedHeaderCounts.Count > 0)
        {
            foreach (var (header, count) in selectedHeaderCounts)
                AddInsDrawFormCountsFromHeader(header, count, requestedCounts);
        }

        if (requestedCounts.Count == 0 && _insTable is not null)
        {
            foreach (var column in GetInsColumns(_insTable))
            {
                var count = SumPositiveCountsInInsColumn(_insTable, column);
                if (count > 0)
                    AddInsDrawFormCountsFromHeader(column, count, requestedCounts);
            }
        }

        // Blank names are dropped, each count is raised to at least 1, and requests are ordered by
        // lookup name, ignoring case.
        return requestedCounts
            .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key))
            .Select(kvp => new InsDrawFormRequest(kvp.Key, Math.Max(1, kvp.Value)))
            .OrderBy(req => req.LookupName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private List<(string Header, int Count)> GetSelectedInsDrawFormHeaders()
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Only cells backed by a DataRowView are read. The column header is mapped through
        // SpanishHeader and must match a column name in the row.
        foreach (var cell in InsGrid.SelectedCells)
        {
            if (cell.Item is not System.Data.DataRowView rowView)
                continue;

            var header = SpanishHeader(cell.Column?.Header) ?? string.Empty;
            if (!IsInsInsertHeader(header))
                continue;

            // Positive counts are summed per header, so two selected cells holding 2 and 3 in the
            // same column give a count of 5.
            if (TryGetPositiveCountFromValue(rowView.Row[header], out var count))
            {
                if (!counts.ContainsKey(header))
                    counts[header] = 0;

                counts[header] += count;
            }
        }

        return counts.Select(kvp => (kvp.Key, kvp.Value)).ToList();
    }

    /// <summary>
    /// A blank header is never an insert column; any other header qualifies unless it is Proyecto,
    /// Nombre or Id.
    /// </summary>
    private static bool IsInsInsertHeader(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return false;

        return !string.Equals(header, "Proyecto", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(header, "Nombre", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(header, "Id", StringComparison.OrdinalIgnoreCase);
    }
}
