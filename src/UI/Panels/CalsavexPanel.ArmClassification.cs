/*
 * Classifies reinforcing-bar curves in a Rhino document and builds the tables that list them.
 * Curves are gathered from the model and from inside block definitions, keeping those whose name
 * matches a filter prefix and that carry a diameter. Each curve's diameter and segment lengths
 * form a signature that is the same whichever way the bar was drawn. Curves with the same
 * signature share a variant number and a mark, which are written back as user strings. The detail
 * table groups bars the same way to count pieces and lengths, and the summary helpers turn length,
 * kg/m and loss rows into weights.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using NorviLin;
using PdfiumViewer;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Controls;
using WinIOPath = System.IO.Path;

namespace NorviLin.UI.Panels;
public partial class CalsavexPanel : UserControl
{
    /// <summary>
    /// Builds one row per distinct bar shape, where the shape is the diameter plus the segment
    /// lengths in either direction. The columns at positions 5 to 11 (A to G) hold the segment
    /// lengths, and Ids and Refs keep the grouped instances so a row can be traced back to its
    /// objects.
    /// </summary>
    private DataTable BuildArmDetailTable(RhinoDoc doc, IEnumerable<ArmCandidate> candidates)
    {
        var table = new DataTable();
        table.Columns.Add("Item", typeof(int));
        table.Columns.Add("Marca", typeof(string));
        table.Columns.Add("Tipo", typeof(int));
        table.Columns.Add("D (mm)", typeof(int));
        table.Columns.Add("Cant.", typeof(int));
        table.Columns.Add("A", typeof(double));
        table.Columns.Add("B", typeof(double));
        table.Columns.Add("C", typeof(double));
        table.Columns.Add("D", typeof(double));
        table.Columns.Add("E", typeof(double));
        table.Columns.Add("F", typeof(double));
        table.Columns.Add("G", typeof(double));
        table.Columns.Add("Long. Unit.", typeof(double));
        table.Columns.Add("Long. Total", typeof(double));
        table.Columns.Add("Padre", typeof(string));
        table.Columns.Add("Observaciones", typeof(string));
        table.Columns.Add("Ids", typeof(List<System.Guid>));
        table.Columns.Add("Refs", typeof(List<ArmSelectionRef>));

        var persistedArmFathers = LoadArmFatherMap(doc);
        // The group value is a tuple, which is a value type, so changes to Count and Observation
        // made through a local copy must be stored back into the dictionary. The HashSets are
        // references and are shared by every copy.
        var grouped = new Dictionary<string, (string Marca, int Tipo, int? DiameterMm, List<double> Segments, HashSet<System.Guid> Ids, HashSet<ArmSelectionRef> Refs, int Count, (string Observation, HashSet<string> FatherNames) Notes)>();
        var tol = doc.ModelAbsoluteTolerance;
        foreach (var candidate in candidates)
        {
            var segments = NormalizeArmSegments(GetArmSegmentLengthsCm(doc, candidate.Curve, tol));
            var diameter = TryGetArmDiameterMm(candidate.Attributes, candidate.Curve);
            var sig = BuildArmSignature(diameter, segments);
            var reverseSegments = segments.AsEnumerable().Reverse().ToList();
            var reverseSig = BuildArmSignature(diameter, reverseSegments);
            var canonicalSig = sig;
            // A shape already stored in the reverse direction is reused, so a bar drawn end to
            // start joins the first-seen group instead of making a second row.
            if (!grouped.TryGetValue(sig, out var existing))
            {
                if (!grouped.TryGetValue(reverseSig, out existing))
                {
                    // The mark is looked up under ARM_Marca, ARM_MARCA and MARCA, first on the
                    // attributes and then on the geometry. If none is set, it comes from the
                    // object found through the candidate's id and part index.
                    var marca = GetUserText(candidate.Attributes, candidate.Curve, "ARM_Marca")
                        ?? GetUserText(candidate.Attributes, candidate.Curve, "ARM_MARCA")
                        ?? GetUserText(candidate.Attributes, candidate.Curve, "MARCA")
                        ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(marca))
                    {
                        marca = GetArmMarcaFromCandidate(doc, candidate) ?? string.Empty;
                    }
                    var typeRaw = GetUserText(candidate.Attributes, candidate.Curve, "ARM_Tipo")
                        ?? GetUserText(candidate.Attributes, candidate.Curve, "TIPO")
                        ?? string.Empty;
                    // A missing or non-numeric type gives tipo 0, because TryParse leaves the out
                    // value at zero.
                    _ = int.TryParse(typeRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tipo);
                    existing = (marca, tipo, diameter, segments, new HashSet<System.Guid>(), new HashSet<ArmSelectionRef>(), 0, (string.Empty, new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
                    grouped[sig] = existing;
                }
                else
                {
                    // The group lives under the reverse key, so the write-back below must use that
                    // key. Otherwise a second, stale entry would be created under the forward key.
                    canonicalSig = reverseSig;
                }
            }
            existing.Count++;
            existing.Ids.Add(candidate.InstanceId);
            existing.Refs.Add(new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex));
            var fatherName = GetArmFatherNameForCandidate(candidate, persistedArmFathers);
            if (!string.IsNullOrWhiteSpace(fatherName))
            {
                existing.Notes.FatherNames.Add(fatherName);
            }
            var obs = GetArmObservation(candidate.Attributes);
            // An empty stored observation takes this candidate's value. A different value clears
            // it, so the next candidate can set it again.
            if (existing.Notes.Observation.Length == 0)
            {
                existing.Notes.Observation = obs;
            }
            else if (!string.Equals(existing.Notes.Observation, obs, StringComparison.OrdinalIgnoreCase))
            {
                existing.Notes.Observation = string.Empty;
            }
            // Writes the modified tuple copy back so that Count and Observation persist.
            grouped[canonicalSig] = existing;
        }

        var item = 1;
        // Rows are sorted by mark, and Item numbers follow that order starting at 1.
        foreach (var group in grouped.Values.OrderBy(g => g.Marca))
        {
            var row = table.NewRow();
            row["Item"] = item++;
            row["Marca"] = group.Marca;
            row["Tipo"] = group.Tipo;
            if (group.DiameterMm.HasValue)
            {
                row["D (mm)"] = group.DiameterMm.Value;
            }
            row["Cant."] = group.Count;

            // Only the first seven segments fit the A to G columns. Unused columns stay DBNull.
            for (var i = 0; i < 7; i++)
            {
                if (i < group.Segments.Count)
                {
                    row[5 + i] = group.Segments[i];
                }
            }

            // Segments are in centimetres. For example, segments 20, 300 and 20 give 340 cm, so
            // 3.4 m per unit; with a count of 5 the total is 17 m.
            var totalCm = group.Segments.Sum();
            var totalM = totalCm / 100.0;
            row["Long. Unit."] = totalM;
            row["Long. Total"] = totalM * group.Count;
            // Several parent names are sorted case-insensitively and joined with " | ".
            var parentLabel = group.Notes.FatherNames.Count switch
            {
                0 => string.Empty,
                1 => group.Notes.FatherNames.First(),
                _ => string.Join(" | ", group.Notes.FatherNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            };
            row["Padre"] = parentLabel;
            row["Observaciones"] = group.Notes.Observation;
            row["Ids"] = group.Ids.ToList();
            row["Refs"] = group.Refs.ToList();
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Runs three passes over the same candidates: keep the variant numbers already stored, number
    /// the new shapes after the highest kept one, then write mark and variant. Returns the count of
    /// updated objects and the count of skipped ones.
    /// </summary>
    private ArmClassifyResult ClassifyArmatures(RhinoDoc doc, IReadOnlyList<string> armFilters)
    {
        var candidates = CollectArmCurves(doc, armFilters);
        if (candidates.Count == 0)
        {
            return new ArmClassifyResult(0, 0);
        }

        var tol = doc.ModelAbsoluteTolerance;
        var signatures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var skipped = 0;
        var maxVariant = 0;

        foreach (var candidate in candidates)
        {
            // The first candidate with a given signature that has a parseable ARM_Variante fixes
            // that signature's variant. Curves with no signature are counted as skipped here only.
            var signature = BuildArmCanonicalSignature(doc, candidate, tol);
            if (string.IsNullOrWhiteSpace(signature))
            {
                skipped++;
                continue;
            }

            if (int.TryParse(GetUserText(candidate.Obj, "ARM_Variante"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var existing)
                && !signatures.ContainsKey(signature))
            {
                signatures[signature] = existing;
                maxVariant = Math.Max(maxVariant, existing);
            }
        }

        foreach (var candidate in candidates)
        {
            var signature = BuildArmCanonicalSignature(doc, candidate, tol);
            // New shapes get consecutive numbers after the highest stored variant, in candidate
            // order. For example, with stored variants 1 and 4, the next two new shapes get 5 and
            // 6.
            if (!string.IsNullOrWhiteSpace(signature) && !signatures.TryGetValue(signature, out _))
            {
                maxVariant += 1;
                signatures[signature] = maxVariant;
            }
        }

        // The mark width follows the largest variant, with a minimum of two digits. A maximum of 7
        // gives 2 digits, and 123 gives 3.
        var digits = Math.Max(2, maxVariant.ToString(CultureInfo.InvariantCulture).Length);
        var updatedDefinitions = new Dictionary<int, Dictionary<Guid, (int Elemento, int Tipo, int Variante, string Marca)>>();
        var updated = 0;

        foreach (var candidate in candidates)
        {
            if (!TryParseArmName(candidate.Name, out var elemento, out var tipo))
            {
                // Sin elemento/tipo en el nombre: se conservan ARM_Elemento y ARM_Tipo guardados.
                elemento = -1;
                tipo = -1;
            }
            var signature = BuildArmCanonicalSignature(doc, candidate, tol);
            // Curves with no signature were already counted as skipped in the first pass, so they
            // are passed over here without counting again.
            if (string.IsNullOrWhiteSpace(signature) || !signatures.TryGetValue(signature, out var variante))
            {
                continue;
            }

            var baseDiameter = TryGetArmDiameterMm(candidate.Obj);
            if (!baseDiameter.HasValue)
            {
                skipped++;
                continue;
            }

            var marca = BuildArmMarca(baseDiameter.Value, variante, digits);

            // Block members are collected per definition so that each definition's geometry is
            // rebuilt only once, after all of its members are known.
            if (candidate.IsDefinitionObject)
            {
                if (!updatedDefinitions.TryGetValue(candidate.DefinitionIndex, out var byId))
                {
                    byId = new Dictionary<Guid, (int, int, int, string)>();
                    updatedDefinitions[candidate.DefinitionIndex] = byId;
                }

                byId[candidate.Id] = (elemento, tipo, variante, marca);
            }
            else
            {
                ApplyArmClassificationToAttributes(doc, candidate.Obj, elemento, tipo, variante, marca);
            }
            // Block members count as updated here, even though the definition is written later and
            // is skipped if its index no longer resolves.
            updated++;
        }

        foreach (var kv in updatedDefinitions)
        {
            var definition = doc.InstanceDefinitions[kv.Key];
            if (definition is null)
            {
                continue;
            }

            ApplyArmClassificationToDefinition(doc, definition, kv.Value);
        }

        return new ArmClassifyResult(updated, skipped);
    }

    /// <summary>
    /// Enumerates active, normal, locked, hidden and reference objects. An empty filter list falls
    /// back to the prefix "ARM". A curve needs both a matching name and a readable diameter to be
    /// collected.
    /// </summary>
    private static List<ArmCurveInfo> CollectArmCurves(RhinoDoc doc, IReadOnlyList<string> armFilters)
    {
        var results = new List<ArmCurveInfo>();
        var seenDefinitionObjects = new HashSet<System.Guid>();
        var filters = armFilters.Count == 0
            ? new[] { "ARM" }
            : armFilters;

        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            ReferenceObjects = true
        };

        foreach (var obj in doc.Objects.GetObjectList(settings))
        {
            if (obj is null || obj.IsDeleted)
            {
                continue;
            }

            if (obj.Geometry is Curve curve && ArmNameMatchesPrefixes(obj.Attributes?.Name, filters)
                && TryGetArmDiameterMm(obj.Attributes, obj.Geometry).HasValue)
            {
                // For top-level curves the last two arguments are false and -1.
                // CollectArmCurvesFromDefinition passes true and the definition index.
                results.Add(new ArmCurveInfo(obj.Id, obj, curve, obj.Attributes?.Name ?? string.Empty, false, -1));
            }

            if (obj is InstanceObject instance && instance.InstanceDefinition is not null)
            {
                // Every placed instance recurses into its definition, which is why the definition
                // pass below de-duplicates.
                CollectArmCurvesFromDefinition(instance.InstanceDefinition, results, seenDefinitionObjects, filters);
            }
        }

        return results;
    }

    /// <summary>
    /// Walks a block definition and its nested definitions. Each matching child curve is added
    /// once, however many instances place it, so its classification is written to the shared
    /// definition.
    /// </summary>
    private static void CollectArmCurvesFromDefinition(
        InstanceDefinition definition,
        List<ArmCurveInfo> results,
        HashSet<System.Guid> seenDefinitionObjects,
        IReadOnlyList<string> filters)
    {
        foreach (var child in definition.GetObjects())
        {
            if (child is InstanceObject nestedInstance && nestedInstance.InstanceDefinition is not null)
            {
                // Nested instances are followed and are never collected as curves themselves.
                CollectArmCurvesFromDefinition(nestedInstance.InstanceDefinition, results, seenDefinitionObjects, filters);
                continue;
            }

            if (child.Geometry is not Curve curve || !ArmNameMatchesPrefixes(child.Attributes?.Name, filters))
            {
                continue;
            }

            if (!TryGetArmDiameterMm(child.Attributes, child.Geometry).HasValue)
            {
                continue;
            }

            // HashSet.Add returns false for a child id that was already seen through another
            // instance.
            if (!seenDefinitionObjects.Add(child.Id))
            {
                continue;
            }

            results.Add(new ArmCurveInfo(child.Id, child, curve, child.Attributes?.Name ?? string.Empty, true, definition.Index));
        }
    }

    /// <summary>
    /// True when the name contains "ARM-" anywhere, ignoring case.
    /// </summary>
    private static bool IsArmCurveName(string name) => !string.IsNullOrWhiteSpace(name)
        && name.IndexOf("ARM-", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Reads the element from the first character after "ARM-" (F=1, M=2, P=3, V=4, L=5) and the
    /// type from a keyword, checked in the order ESTRIBO=0, BARRA=1, REFUERZO=2. For example,
    /// "ARM-P Estribo" gives elemento 3 and tipo 0. Returns false when either part is missing.
    /// </summary>
    private static bool TryParseArmName(string name, out int elemento, out int tipo)
    {
        elemento = 0;
        tipo = 0;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var trimmed = name.Trim();
        var idx = trimmed.IndexOf("ARM-", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return false;
        }

        // Four characters skips the "ARM-" marker itself.
        var rest = trimmed.Substring(idx + 4).Trim();
        if (string.IsNullOrWhiteSpace(rest))
        {
            return false;
        }

        var elementChar = rest[0];
        elemento = elementChar switch
        {
            'P' or 'p' => 3,
            'M' or 'm' => 2,
            'V' or 'v' => 4,
            'L' or 'l' => 5,
            'F' or 'f' => 1,
            _ => 0
        };
        if (elemento == 0)
        {
            return false;
        }

        var typeText = rest.ToUpperInvariant();
        if (typeText.Contains("ESTRIBO", StringComparison.OrdinalIgnoreCase))
        {
            tipo = 0;
        }
        else if (typeText.Contains("BARRA", StringComparison.OrdinalIgnoreCase))
        {
            tipo = 1;
        }
        else if (typeText.Contains("REFUERZO", StringComparison.OrdinalIgnoreCase))
        {
            tipo = 2;
        }
        else
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the lower of the forward and reverse signatures, using a case-insensitive ordinal
    /// compare. A bar therefore gets the same signature whichever end it starts from. A missing
    /// curve gives an empty string, which callers treat as skipped.
    /// </summary>
    private static string BuildArmCanonicalSignature(RhinoDoc doc, ArmCurveInfo info, double tolerance)
    {
        if (info.Curve is null)
        {
            return string.Empty;
        }

        var segments = NormalizeArmSegments(GetArmSegmentLengthsCm(doc, info.Curve, tolerance));
        var diameter = TryGetArmDiameterMm(info.Obj);
        var sig = BuildArmSignature(diameter, segments);
        var reverseSig = BuildArmSignature(diameter, segments.AsEnumerable().Reverse().ToList());
        return string.Compare(sig, reverseSig, StringComparison.OrdinalIgnoreCase) > 0 ? reverseSig : sig;
    }

    /// <summary>
    /// Appends the zero-padded variant to the diameter, so diameter 12, variant 3 and 2 digits give
    /// "1203".
    /// </summary>
    private static string BuildArmMarca(int diameterMm, int variante, int digits)
    {
        var variantText = variante.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        return $"{diameterMm.ToString(CultureInfo.InvariantCulture)}{variantText}";
    }

    private static void ApplyArmClassificationToAttributes(
        RhinoDoc doc,
        RhinoObject obj,
        int elemento,
        int tipo,
        int variante,
        string marca)
    {
        // The attributes are changed on a duplicate and then committed through ModifyAttributes
        // with the quiet flag set.
        var attributes = obj.Attributes.Duplicate();
        if (elemento >= 0)
        {
            attributes.SetUserString("ARM_Elemento", elemento.ToString(CultureInfo.InvariantCulture));
            attributes.SetUserString("ARM_Tipo", tipo.ToString(CultureInfo.InvariantCulture));
        }
        attributes.SetUserString("ARM_Variante", variante.ToString(CultureInfo.InvariantCulture));
        attributes.SetUserString("ARM_Marca", marca);
        doc.Objects.ModifyAttributes(obj, attributes, true);
    }

    /// <summary>
    /// Rebuilds the whole definition from copies of all its children. Only the children listed in
    /// updates get new user strings; the others keep their attributes as they were.
    /// </summary>
    private static void ApplyArmClassificationToDefinition(
        RhinoDoc doc,
        InstanceDefinition definition,
        Dictionary<Guid, (int Elemento, int Tipo, int Variante, string Marca)> updates)
    {
        var geometry = new List<GeometryBase>();
        var attributes = new List<ObjectAttributes>();

        foreach (var child in definition.GetObjects())
        {
            // Children without geometry are left out of the rebuilt definition.
            var geometryCopy = child.Geometry?.Duplicate();
            if (geometryCopy is null)
            {
                continue;
            }

            var attrCopy = child.Attributes.Duplicate();
            if (updates.TryGetValue(child.Id, out var update))
            {
                if (update.Elemento >= 0)
                {
                    attrCopy.SetUserString("ARM_Elemento", update.Elemento.ToString(CultureInfo.InvariantCulture));
                    attrCopy.SetUserString("ARM_Tipo", update.Tipo.ToString(CultureInfo.InvariantCulture));
                }
                attrCopy.SetUserString("ARM_Variante", update.Variante.ToString(CultureInfo.InvariantCulture));
                attrCopy.SetUserString("ARM_Marca", update.Marca);
            }

            geometry.Add(geometryCopy);
            attributes.Add(attrCopy);
        }

        // When nothing was copied, the definition is left as it is instead of being replaced with
        // empty content.
        if (geometry.Count == 0)
        {
            return;
        }

        doc.InstanceDefinitions.ModifyGeometry(definition.Index, geometry, attributes);
    }

    /// <summary>
    /// All six labelled rows must exist or nothing is recalculated. Column 0 holds the labels, and
    /// each further column is one diameter.
    /// </summary>
    private void RecalculateArmSummaryTable()
    {
        if (_armSummaryTable is not { Rows.Count: > 0 })
        {
            return;
        }

        var totalRow = FindArmSummaryRow("Total [m]");
        var steelRow = FindArmSummaryRow("Acero [kg/m]");
        var weightRow = FindArmSummaryRow("Peso por diametros");
        var lossRow = FindArmSummaryRow("%Pérdidas");
        var totalWeightRow = FindArmSummaryRow("Peso Total");
        var summaryRow = FindArmSummaryRow("TOTAL [kg]");
        if (totalRow is null || steelRow is null || weightRow is null || lossRow is null || totalWeightRow is null || summaryRow is null)
        {
            return;
        }

        double summaryTotal = 0;
        for (var col = 1; col < _armSummaryTable.Columns.Count; col++)
        {
            var totalLengthM = ReadArmSummaryValue(totalRow[col]);
            var steelKgM = ReadArmSummaryValue(steelRow[col]);
            // For example, 120 m at 0.888 kg/m gives 106.56 kg, and a 5% loss makes that 111.888
            // kg.
            var weightKg = totalLengthM * steelKgM;
            weightRow[col] = weightKg;

            var lossPercent = ReadArmSummaryValue(lossRow[col]);
            var totalWeight = weightKg * (1.0 + lossPercent / 100.0);
            totalWeightRow[col] = totalWeight;

            summaryTotal += totalWeight;
        }

        if (_armSummaryTable.Columns.Count > 1)
        {
            // The grand total of all diameter columns goes into the first value column of the
            // TOTAL row.
            summaryRow[1] = summaryTotal;
        }
    }

    /// <summary>
    /// Measures each column in characters, taking the longest of the header and every cell. A cell
    /// holding a double is measured as it would read formatted "N2" in the current culture.
    /// </summary>
    private void UpdateArmSummaryColumnWidths()
    {
        if (ArmSummaryGrid is null || _armSummaryTable is null)
        {
            return;
        }

        foreach (var column in ArmSummaryGrid.Columns.OfType<System.Windows.Controls.DataGridTextColumn>())
        {
            // Grid headers are mapped through SpanishHeader so they can be matched against the
            // table's column names. Columns that do not match are left unchanged.
            var header = SpanishHeader(column.Header) ?? string.Empty;
            if (!_armSummaryTable.Columns.Contains(header))
            {
                continue;
            }

            var width = header.Length;
            foreach (DataRow row in _armSummaryTable.Rows)
            {
                var value = row[header];
                if (value is null || value == DBNull.Value)
                {
                    continue;
                }

                var text = value is double d
                    ? d.ToString("N2", CultureInfo.CurrentCulture)
                    : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                if (text.Length > width)
                {
                    width = text.Length;
                }
            }

            // Allows about 7 units per character plus 18, with a floor of 60, so 10 characters
            // give 88. Star width then shares the extra space without going below that minimum.
            var computed = Math.Max(60, width * 7 + 18);
            column.MinWidth = computed;
            column.Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star);
        }
    }

    /// <summary>
    /// Returns the first row whose Fila cell equals the label, ignoring case. Returns null if no
    /// row matches or there is no table.
    /// </summary>
    private DataRow? FindArmSummaryRow(string label)
    {
        if (_armSummaryTable is null)
        {
            return null;
        }

        foreach (DataRow row in _armSummaryTable.Rows)
        {
            if (row["Fila"] is not string text)
            {
                continue;
            }

            if (string.Equals(text, label, StringComparison.OrdinalIgnoreCase))
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts double, float, int and numeric strings. Commas become points before an invariant
    /// parse, so "1,5" reads as 1.5. Any other value, including DBNull, reads as 0.
    /// </summary>
    private static double ReadArmSummaryValue(object? value)
    {
        if (value is double d)
        {
            return d;
        }
        if (value is float f)
        {
            return f;
        }
        if (value is int i)
        {
            return i;
        }
        if (value is string s && double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }
        return 0.0;
    }

    /// <summary>
    /// Returns the trimmed OBS_ARM user string, or an empty string when it is blank.
    /// </summary>
    private static string GetArmObservation(RhinoObject obj)
    {
        var observation = obj.Attributes.GetUserString("OBS_ARM");
        if (!string.IsNullOrWhiteSpace(observation))
        {
            return observation.Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Same as the overload above, but it also accepts null attributes.
    /// </summary>
    private static string GetArmObservation(ObjectAttributes? attributes)
    {
        var observation = attributes?.GetUserString("OBS_ARM");
        if (!string.IsNullOrWhiteSpace(observation))
        {
            return observation.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Blank values become null, so callers can chain lookups with ??.
    /// </summary>
    private static string? GetUserText(RhinoObject obj, string key)
    {
        if (obj is null)
        {
            return null;
        }

        var value = obj.Attributes.GetUserString(key);
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return null;
    }

    private static string? GetUserText(ObjectAttributes? attributes, string key)
    {
        if (attributes is null)
        {
            return null;
        }

        var value = attributes.GetUserString(key);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Falls back to the geometry's own user strings when the attribute value is blank.
    /// </summary>
    private static string? GetUserText(ObjectAttributes? attributes, GeometryBase? geometry, string key)
    {
        var value = attributes?.GetUserString(key);
        if (string.IsNullOrWhiteSpace(value) && geometry is not null)
        {
            value = geometry.GetUserString(key);
        }

        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// A candidate with a part index is a member of a block: the instance is found by id, and the
    /// definition object at that index supplies the mark. Without a part index, the id is looked up
    /// directly. Returns null when the object or the index cannot be resolved.
    /// </summary>
    private static string? GetArmMarcaFromCandidate(RhinoDoc doc, ArmCandidate candidate)
    {
        if (candidate.PartIndex is { } partIndex)
        {
            if (doc.Objects.FindId(candidate.InstanceId) is InstanceObject instance
                && instance.InstanceDefinition is { } definition)
            {
                var objs = definition.GetObjects();
                if (partIndex >= 0 && partIndex < objs.Length)
                {
                    var partObj = objs[partIndex];
                    return GetUserText(partObj.Attributes, partObj.Geometry, "ARM_Marca")
                        ?? GetUserText(partObj.Attributes, partObj.Geometry, "ARM_MARCA")
                        ?? GetUserText(partObj.Attributes, partObj.Geometry, "MARCA");
                }
            }
        }
        else if (doc.Objects.FindId(candidate.InstanceId) is RhinoObject logicalObj)
        {
            return GetUserText(logicalObj.Attributes, logicalObj.Geometry, "ARM_Marca")
                ?? GetUserText(logicalObj.Attributes, logicalObj.Geometry, "ARM_MARCA")
                ?? GetUserText(logicalObj.Attributes, logicalObj.Geometry, "MARCA");
        }

        return null;
    }
}
