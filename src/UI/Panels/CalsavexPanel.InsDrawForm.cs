/*
 * Builds Rhino block definitions from per-name .3dm files and places scaled instances of them
 * inside the form outlines of an ARM layout, and prepares the INS and ARM tables for export and
 * drawing. INS column headers resolve through `_insDisplayNameMap` to raw names, and then to
 * lookup names that are both the dictionary keys and the .3dm file stems.
 * `LoadInsDrawFormDefinitions` has to run before `DrawInsBlocksFromArmLayout`, because the drawing
 * step only places forms whose lookup name is a key in the definitions dictionary built from that
 * load. Imported geometry is scaled to the document's units, its annotations are given document
 * dimension styles, and it is centered on the block origin so each instance can be fitted around a
 * form's center. The export builders read the panel's INS and ARM tables and fall back to empty
 * tables with fixed columns when no data is loaded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PdfiumViewer;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Text3d = Rhino.Geometry.Text3d;
using Point3d = Rhino.Geometry.Point3d;
using Transform = Rhino.Geometry.Transform;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using TextAlignment = System.Windows.TextAlignment;
using UserControl = System.Windows.Controls.UserControl;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
	{
        /// <summary>
        /// INS data read by `BuildInsExportTableOrEmpty`; a null value makes the export use a
        /// two-column empty table.
        /// </summary>
        private DataTable _insTable;
        /// <summary>
        /// Maps an INS column header to one or more raw source names, ignoring case; a missing
        /// entry or an empty list makes `ResolveInsSourceNames` fall back to the header itself.
        /// </summary>
        private Dictionary<string, List<string>> _insDisplayNameMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ARM summary rows; callers receive copies, so changes to exported or drawn tables never
        /// reach this field.
        /// </summary>
        private DataTable _armSummaryTable;
        /// <summary>
        /// ARM detail rows; the `Ids` and `Refs` columns are removed before export or drawing.
        /// </summary>
        private DataTable _armTable;


        /// <summary>
        /// Turns a table cell into a positive whole count, rounding half away from zero (2.5
        /// becomes 3, 0.4 rounds to 0 and is rejected). A long is capped at `int.MaxValue`. Zero
        /// and negative numbers, and types not listed in the switch, fall through to text parsing,
        /// which also rejects values that are not positive.
        /// </summary>
        private static bool TryGetPositiveCountFromValue(object value, out int count)
        {
            count = 0;
            if (value == null || value == DBNull.Value)
            {
                return false;
            }

            switch (value)
            {
                case int i when i > 0:
                    count = i;
                    return true;
                case long longValue when longValue > 0L:
                    count = (int)Math.Min(int.MaxValue, longValue);
                    return true;
                case double doubleValue when doubleValue > 0:
                    count = (int)Math.Round(doubleValue, MidpointRounding.AwayFromZero);
                    return count > 0;
                case float floatValue when floatValue > 0f:
                    count = (int)Math.Round(floatValue, MidpointRounding.AwayFromZero);
                    return count > 0;
                case decimal decimalValue when decimalValue > 0m:
                    count = (int)Math.Round(decimalValue, MidpointRounding.AwayFromZero);
                    return count > 0;
            }

            // The text is parsed in the current culture first and in the invariant culture second,
            // so "3.6" reads as 3.6 and gives 4 even where the current culture uses a comma
            // decimal separator.
            var text = Convert.ToString(value, CultureInfo.CurrentCulture);
            if ((double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
                 || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                && parsed > 0)
            {
                count = (int)Math.Round(parsed, MidpointRounding.AwayFromZero);
                return count > 0;
            }

            return false;
        }

        /// <summary>
        /// A missing column gives 0; cells that are empty, not numeric or not positive add nothing,
        /// so a column holding 2, "x" and 3.4 sums to 5.
        /// </summary>
        private static int SumPositiveCountsInInsColumn(DataTable table, string header)
        {
            if (!table.Columns.Contains(header))
            {
                return 0;
            }

            var total = 0;
            foreach (DataRow row in table.Rows)
            {
                if (TryGetPositiveCountFromValue(row[header], out var count))
                {
                    total += count;
                }
            }

            return total;
        }

        /// <summary>
        /// Adds `baseCount`, floored at 1, to every lookup name the header resolves to. For
        /// example, a header mapped to `INS.A1` and `INS.B2` with `baseCount` 3 adds 3 to both A1
        /// and B2, and a `baseCount` of 0 still adds 1. Names repeated across headers accumulate,
        /// and how keys are compared is set by the caller's dictionary.
        /// </summary>
        private void AddInsDrawFormCountsFromHeader(string header, int baseCount, Dictionary<string, int> counts)
        {
            foreach (var rawName in ResolveInsSourceNames(header))
            {
                var lookupName = ExtractInsLookupName(rawName);
                // A raw name that is only "INS." or blank leaves nothing to look up and is skipped
                // rather than counted under an empty key.
                if (string.IsNullOrWhiteSpace(lookupName))
                {
                    continue;
                }

                if (!counts.ContainsKey(lookupName))
                {
                    counts[lookupName] = 0;
                }

                counts[lookupName] += Math.Max(1, baseCount);
            }
        }

        private IReadOnlyList<string> ResolveInsSourceNames(string header)
        {
            if (_insDisplayNameMap.TryGetValue(header, out var names) && names.Count > 0)
            {
                return names;
            }

            return new[] { header };
        }

        /// <summary>
        /// Strips the INS prefix to get the name used as a file stem and definition key. "Muro
        /// INS.A-12" becomes "A-12", because the text after the first "INS." is taken wherever it
        /// occurs. Without a dot, a leading "INS" and any following dots, dashes, underscores or
        /// spaces are removed, so "INS_A12" becomes "A12". Any other name is only trimmed.
        /// </summary>
        private static string ExtractInsLookupName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName))
            {
                return string.Empty;
            }

            var trimmed = rawName.Trim();
            var insIndex = trimmed.IndexOf("INS.", StringComparison.OrdinalIgnoreCase);
            if (insIndex >= 0)
            {
                trimmed = trimmed.Substring(insIndex + 4);
            }
            else if (trimmed.StartsWith("INS", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(3).TrimStart('.', '-', '_', ' ');
            }

            return trimmed.Trim();
        }

        /// <summary>
        /// Resolves each request to a top-level .3dm file in `folderPath` whose name without
        /// extension equals the lookup name, ignoring case. The folder must exist, because
        /// `Directory.EnumerateFiles` throws otherwise. Every request with no file, or whose
        /// definition cannot be built, goes to `missingNames`. The returned list keeps request
        /// order and holds one entry for each request that succeeded, so a repeated request is
        /// loaded again.
        /// </summary>
        private static List<InsDrawFormDefinition> LoadInsDrawFormDefinitions(
            RhinoDoc doc,
            string folderPath,
            IReadOnlyList<InsDrawFormRequest> requests,
            out List<string> missingNames)
        {
            missingNames = new List<string>();
            var definitions = new List<InsDrawFormDefinition>();
            // Stems that differ only in case collapse to one group, and the first file enumerated
            // wins, so the dictionary never throws on duplicate keys.
            var filesByStem = Directory.EnumerateFiles(folderPath, "*.3dm", SearchOption.TopDirectoryOnly)
                .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var request in requests)
            {
                if (!filesByStem.TryGetValue(request.LookupName, out var filePath))
                {
                    missingNames.Add(request.LookupName);
                    continue;
                }

                if (!TryEnsureInsDrawFormDefinition(doc, request.LookupName, filePath, out var definition))
                {
                    missingNames.Add(request.LookupName);
                    continue;
                }

                definitions.Add(definition);
            }

            return definitions;
        }

        /// <summary>
        /// Creates or refreshes the block named from `lookupName` with the file's geometry and
        /// reports its base width and height. An unreadable file, or one with no usable geometry,
        /// falls back to the size of an existing block of that name when there is one. An existing
        /// block has its geometry replaced in place, so instances already in the document change
        /// with it. Otherwise a new block is added with its base point at the geometry's center.
        /// </summary>
        private static bool TryEnsureInsDrawFormDefinition(RhinoDoc doc, string lookupName, string filePath, out InsDrawFormDefinition definition)
        {
            // On failure the caller receives this placeholder, whose index of -1 marks it as
            // unusable.
            definition = new InsDrawFormDefinition(lookupName, -1, 0, 0);
            var blockName = BuildInsDrawFormBlockName(lookupName);
            var existingDefinition = doc.InstanceDefinitions.Find(blockName);

            // A null result means the file could not be read. That case is not an error while an
            // earlier import of the same block is still in the document.
            var file3dm = File3dm.Read(filePath);
            if (file3dm == null)
            {
                if (existingDefinition != null
                    && existingDefinition.Index >= 0
                    && TryGetInstanceDefinitionSize(existingDefinition, out var existingWidth, out var existingHeight))
                {
                    definition = new InsDrawFormDefinition(lookupName, existingDefinition.Index, existingWidth, existingHeight);
                    return true;
                }

                return false;
            }

            // For example, a file in meters read into a millimeter document scales by 1000 about
            // the world origin. A factor within tolerance of 1 skips transforming entirely.
            var fileToDocScale = GetFileToDocUnitScale(file3dm, doc.ModelUnitSystem);
            var applyScale = Math.Abs(fileToDocScale - 1.0) > RhinoMath.ZeroTolerance;
            var fileToDocTransform = applyScale
                ? Transform.Scale(Point3d.Origin, fileToDocScale)
                : Transform.Identity;
            // The document's current dimension style is the fallback for annotations whose file
            // style could not be mapped; `Guid.Empty` means no fallback is available.
            var targetDimensionStyleId = doc.DimStyles?.Current?.Id ?? Guid.Empty;
            var importedDimensionStyleIds = EnsureImportedInsDimensionStyles(doc, file3dm);

            var geometryList = new List<GeometryBase>();
            var attributesList = new List<ObjectAttributes>();
            var bbox = BoundingBox.Empty;
            foreach (var sourceObject in file3dm.Objects)
            {
                // The geometry is duplicated so the file's objects stay unchanged. Objects without
                // geometry are skipped.
                var duplicatedGeometry = sourceObject.Geometry?.Duplicate();
                if (duplicatedGeometry == null)
                {
                    continue;
                }

                // An object whose scaling fails is dropped, so the block never mixes scaled and
                // unscaled parts.
                if (applyScale && !duplicatedGeometry.Transform(fileToDocTransform))
                {
                    continue;
                }

                if (duplicatedGeometry is AnnotationBase duplicatedAnnotation)
                {
                    // An annotation first takes the imported copy of its own file style, then the
                    // document's current style, and keeps its original style ID only when neither
                    // exists.
                    if (importedDimensionStyleIds.TryGetValue(duplicatedAnnotation.DimensionStyleId, out var mappedStyleId)
                        && mappedStyleId != Guid.Empty)
                    {
                        duplicatedAnnotation.DimensionStyleId = mappedStyleId;
                    }
                    else if (targetDimensionStyleId != Guid.Empty)
                    {
                        duplicatedAnnotation.DimensionStyleId = targetDimensionStyleId;
                    }
                }

                geometryList.Add(duplicatedGeometry);
                // Attributes stay parallel to `geometryList` by index, as `ModifyGeometry` and
                // `Add` both expect; missing attributes become defaults.
                attributesList.Add(sourceObject.Attributes?.Duplicate() ?? new ObjectAttributes());

                var geometryBounds = duplicatedGeometry.GetBoundingBox(true);
                if (geometryBounds.IsValid)
                {
                    // The first valid box seeds the union. Objects with invalid bounds still go
                    // into the block but do not affect its center.
                    bbox = bbox.IsValid ? BoundingBox.Union(bbox, geometryBounds) : geometryBounds;
                }
            }

            // Every object was skipped or failed to scale, so the same fallback as an unreadable
            // file applies.
            if (geometryList.Count == 0)
            {
                if (existingDefinition != null
                    && existingDefinition.Index >= 0
                    && TryGetInstanceDefinitionSize(existingDefinition, out var existingWidth, out var existingHeight))
                {
                    definition = new InsDrawFormDefinition(lookupName, existingDefinition.Index, existingWidth, existingHeight);
                    return true;
                }

                return false;
            }

            // Block geometry is stored relative to the block origin. Moving the bounding-box
            // center onto the origin gives the same layout as the new-block path, which uses that
            // center as its base point. `TryBuildInsBlockTransform` relies on this when it scales
            // about the origin and moves the result to a form's center.
            if (existingDefinition != null && existingDefinition.Index >= 0)
            {
                if (bbox.IsValid)
                {
                    var recenterTransform = Transform.Translation(Point3d.Origin - bbox.Center);
                    foreach (var geometry in geometryList)
                    {
                        geometry.Transform(recenterTransform);
                    }
                }

                // A failed replacement returns false, and the old geometry's size is not used as a
                // fallback here.
                if (!doc.InstanceDefinitions.ModifyGeometry(existingDefinition.Index, geometryList, attributesList))
                {
                    return false;
                }

                // The definition is re-read so the reported size comes from the geometry now
                // stored, not from the bounds computed before recentering.
                var updatedDefinition = doc.InstanceDefinitions[existingDefinition.Index];
                if (updatedDefinition == null || !TryGetInstanceDefinitionSize(updatedDefinition, out var updatedWidth, out var updatedHeight))
                {
                    return false;
                }

                definition = new InsDrawFormDefinition(lookupName, updatedDefinition.Index, updatedWidth, updatedHeight);
                return true;
            }

            // Without a valid box, the base point is the world origin and the geometry is stored
            // as it came from the file.
            var insertionBasePoint = bbox.IsValid ? bbox.Center : Point3d.Origin;
            var newIndex = doc.InstanceDefinitions.Add(
                blockName,
                $"INS Draw.Form: {Path.GetFileName(filePath)}",
                insertionBasePoint,
                geometryList,
                attributesList);
            if (newIndex < 0)
            {
                return false;
            }

            // The lookup by index is backed up by a lookup by the block name just added.
            var finalDefinition = doc.InstanceDefinitions[newIndex] ?? doc.InstanceDefinitions.Find(blockName);
            if (finalDefinition == null || !TryGetInstanceDefinitionSize(finalDefinition, out var width, out var height))
            {
                return false;
            }

            definition = new InsDrawFormDefinition(lookupName, finalDefinition.Index, width, height);
            return true;
        }

        /// <summary>
        /// Returns the factor that converts lengths in the file's units to the document's units;
        /// inches to millimeters gives 25.4. Unset or `None` units on either side, or a factor that
        /// is NaN, infinite or not positive, give 1, so the geometry keeps its raw coordinates.
        /// </summary>
        private static double GetFileToDocUnitScale(File3dm file3dm, UnitSystem targetUnits)
        {
            var sourceUnits = file3dm.Settings.ModelUnitSystem;
            if (sourceUnits == UnitSystem.None || sourceUnits == UnitSystem.Unset)
            {
                return 1.0;
            }

            if (targetUnits == UnitSystem.None || targetUnits == UnitSystem.Unset)
            {
                return 1.0;
            }

            var scale = RhinoMath.UnitScale(sourceUnits, targetUnits);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= RhinoMath.ZeroTolerance)
            {
                return 1.0;
            }

            return scale;
        }

        /// <summary>
        /// Maps each dimension style ID in the file to a style in the document. Each file style
        /// gets a document name built from its sanitized name and the start of its ID. A document
        /// style with that name, compared ignoring case, is reused, so importing the same file
        /// again adds no duplicates. Otherwise a copy is added under that name. Styles that cannot
        /// be copied or added are left out of the map, so their annotations use the document's
        /// current style instead.
        /// </summary>
        private static Dictionary<Guid, Guid> EnsureImportedInsDimensionStyles(RhinoDoc doc, File3dm file3dm)
        {
            var map = new Dictionary<Guid, Guid>();
            foreach (var style in EnumerateFileDimensionStyles(file3dm))
            {
                if (style == null)
                {
                    continue;
                }

                var sourceId = style.Id;
                if (sourceId == Guid.Empty)
                {
                    continue;
                }

                // Blank file style names are imported under the base name "DimStyle".
                var sourceName = string.IsNullOrWhiteSpace(style.Name) ? "DimStyle" : style.Name.Trim();
                var targetName = BuildImportedDimStyleName(sourceName, sourceId);
                var existingStyle = doc.DimStyles.FirstOrDefault(candidate =>
                    string.Equals(candidate.Name, targetName, StringComparison.OrdinalIgnoreCase));
                if (existingStyle != null)
                {
                    map[sourceId] = existingStyle.Id;
                    continue;
                }

                var styleClone = style.Duplicate();
                if (styleClone == null)
                {
                    continue;
                }

                styleClone.Name = targetName;
                // Clearing the ID lets the document assign a fresh ID instead of carrying the
                // file's ID into the document's style table.
                styleClone.ClearId();
                var insertedStyleId = TryAddDimensionStyle(doc, styleClone);
                if (insertedStyleId != Guid.Empty)
                {
                    map[sourceId] = insertedStyleId;
                }
            }

            return map;
        }

        /// <summary>
        /// Reads the file's dimension styles through reflection, trying the properties `DimStyles`,
        /// `AllDimStyles` and `AllDimensionStyles` in that order. The first one that exists and is
        /// not null is used. A missing or non-enumerable value yields an empty sequence, and items
        /// that are not `DimensionStyle` are skipped.
        /// </summary>
        private static IEnumerable<DimensionStyle> EnumerateFileDimensionStyles(File3dm file3dm)
        {
            var type = file3dm.GetType();
            object styleContainer = type.GetProperty("DimStyles")?.GetValue(file3dm)
                ?? type.GetProperty("AllDimStyles")?.GetValue(file3dm)
                ?? type.GetProperty("AllDimensionStyles")?.GetValue(file3dm);

            if (styleContainer is not System.Collections.IEnumerable enumerable)
            {
                yield break;
            }

            foreach (var item in enumerable)
            {
                if (item is DimensionStyle style)
                {
                    yield return style;
                }
            }
        }

        /// <summary>
        /// Characters outside letters, digits, underscore, dot and dash become underscores, and the
        /// first eight hex digits of the ID are appended. For example, "Arial 2.5" with an ID
        /// beginning 1a2b3c4d gives "Arial_2.5_imp_1a2b3c4d". Only an empty input reaches the
        /// "DimStyle" fallback, because spaces are already replaced.
        /// </summary>
        private static string BuildImportedDimStyleName(string sourceName, Guid sourceId)
        {
            var normalized = Regex.Replace(sourceName ?? string.Empty, @"[^A-Za-z0-9_.-]", "_");
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = "DimStyle";
            }

            var shortId = sourceId.ToString("N", CultureInfo.InvariantCulture).Substring(0, 8);
            return $"{normalized}_imp_{shortId}";
        }

        /// <summary>
        /// Finds, through reflection, a public `Add` method on the dimension style table that takes
        /// a single parameter accepting a `DimensionStyle`, and calls it. Only an int result of 0
        /// or more is treated as the new index, and the returned ID is read back from the table.
        /// Any other outcome gives `Guid.Empty`, which the caller treats as not imported.
        /// </summary>
        private static Guid TryAddDimensionStyle(RhinoDoc doc, DimensionStyle style)
        {
            var table = doc.DimStyles;
            var addMethod = table.GetType()
                .GetMethods()
                .FirstOrDefault(method =>
                    string.Equals(method.Name, "Add", StringComparison.Ordinal)
                    && method.GetParameters().Length == 1
                    && method.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(DimensionStyle)));
            if (addMethod == null)
            {
                return Guid.Empty;
            }

            var result = addMethod.Invoke(table, new object[] { style });
            if (result is int insertedIndex && insertedIndex >= 0)
            {
                var inserted = doc.DimStyles[insertedIndex];
                if (inserted != null)
                {
                    return inserted.Id;
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Block names use the same sanitizing as dimension style names, so "A 12/B" becomes
        /// "CALSAVEX_INSFORM_A_12_B". The name is the key that later loads use to find and refresh
        /// the same block.
        /// </summary>
        private static string BuildInsDrawFormBlockName(string lookupName)
        {
            var normalized = Regex.Replace(lookupName ?? string.Empty, @"[^A-Za-z0-9_.-]", "_");
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = "INS";
            }

            return $"CALSAVEX_INSFORM_{normalized}";
        }

        /// <summary>
        /// Measures a block's extent on the world X and Y axes from the union of its objects'
        /// bounds. A flat side falls back to the largest other extent: width 0, height 5 and depth
        /// 2 give width 5. Height is then checked against that updated width. A block with no valid
        /// bounds, or with no extent on any axis, such as a single point, returns false.
        /// </summary>
        private static bool TryGetInstanceDefinitionSize(InstanceDefinition definition, out double width, out double height)
        {
            width = 0;
            height = 0;
            var bbox = BoundingBox.Empty;

            foreach (var obj in definition.GetObjects())
            {
                var geometryBounds = obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
                if (!geometryBounds.IsValid)
                {
                    continue;
                }

                bbox = bbox.IsValid ? BoundingBox.Union(bbox, geometryBounds) : geometryBounds;
            }

            if (!bbox.IsValid)
            {
                return false;
            }

            width = Math.Abs(bbox.Max.X - bbox.Min.X);
            height = Math.Abs(bbox.Max.Y - bbox.Min.Y);
            var depth = Math.Abs(bbox.Max.Z - bbox.Min.Z);
            if (width <= RhinoMath.ZeroTolerance)
            {
                width = Math.Max(height, depth);
            }

            if (height <= RhinoMath.ZeroTolerance)
            {
                height = Math.Max(width, depth);
            }

            return width > RhinoMath.ZeroTolerance && height > RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// Returns a closed rectangle centered on the world origin in the XY plane; 4 by 2 gives
        /// corners (-2,-1) and (2,1). Each side is at least ten times the zero tolerance, so the
        /// curve never degenerates.
        /// </summary>
        private static Curve BuildCenteredRectangleCurve(double width, double height)
        {
            var halfWidth = Math.Max(width, RhinoMath.ZeroTolerance * 10.0) * 0.5;
            var halfHeight = Math.Max(height, RhinoMath.ZeroTolerance * 10.0) * 0.5;
            var rectangle = new Rectangle3d(
                Plane.WorldXY,
                new Interval(-halfWidth, halfWidth),
                new Interval(-halfHeight, halfHeight));

            return rectangle.ToNurbsCurve();
        }

        /// <summary>
        /// Places one instance for each layout form whose marca, with any count suffix removed,
        /// matches a definition key. The key's case sensitivity comes from the caller's dictionary.
        /// Forms with no definition, with an outline that cannot be fitted, or whose insertion
        /// fails are skipped without error. The return value counts only the instances actually
        /// added.
        /// </summary>
        private static int DrawInsBlocksFromArmLayout(
            RhinoDoc doc,
            ArmFormLayout layout,
            IReadOnlyDictionary<string, InsDrawFormDefinition> definitions,
            bool isPageSpace)
        {
            var drawnCount = 0;
            foreach (var form in layout.Forms)
            {
                var lookupName = ExtractLookupNameFromPlacedMarca(form.Marca);
                if (!definitions.TryGetValue(lookupName, out var definition))
                {
                    continue;
                }

                if (!TryBuildInsBlockTransform(
                        form.Curve,
                        layout.Plane,
                        definition.SourceWidth,
                        definition.SourceHeight,
                        out var transform))
                {
                    continue;
                }

                var objectId = doc.Objects.AddInstanceObject(definition.DefinitionIndex, transform);
                if (objectId == Guid.Empty)
                {
                    continue;
                }

                // The instance is added first and then moved to page space by changing a copy of
                // its attributes; the final `true` makes the change quietly.
                if (isPageSpace)
                {
                    var inserted = doc.Objects.FindId(objectId);
                    if (inserted != null)
                    {
                        var attributes = inserted.Attributes.Duplicate();
                        attributes.Space = ActiveSpace.PageSpace;
                        doc.Objects.ModifyAttributes(inserted, attributes, true);
                    }
                }

                drawnCount++;
            }

            return drawnCount;
        }

        /// <summary>
        /// Removes a trailing " (xN)" count from a placed marca, so "A-12 (x3)" becomes "A-12". The
        /// suffix must come after at least one character and the text must end in ")"; otherwise
        /// the marca is only trimmed.
        /// </summary>
        private static string ExtractLookupNameFromPlacedMarca(string marca)
        {
            if (string.IsNullOrWhiteSpace(marca))
            {
                return string.Empty;
            }

            var countSuffix = " (x";
            var suffixIndex = marca.LastIndexOf(countSuffix, StringComparison.OrdinalIgnoreCase);
            if (suffixIndex > 0 && marca.EndsWith(")", StringComparison.Ordinal))
            {
                return marca.Substring(0, suffixIndex).Trim();
            }

            return marca.Trim();
        }

        /// <summary>
        /// Builds the transform that fits a block centered on its origin inside a placed outline,
        /// keeping the block's proportions. The outline's bounds are measured in the arm plane's
        /// coordinates, and the smaller of the width and height ratios is used. For example, a 10
        /// by 5 source in a 4 by 4 outline gives ratios 0.4 and 0.8. The scale is then 0.4, and a 4
        /// by 2 block is centered in the outline.
        /// </summary>
        private static bool TryBuildInsBlockTransform(
            Curve placedCurve,
            Plane plane,
            double sourceWidth,
            double sourceHeight,
            out Transform transform)
        {
            transform = Transform.Identity;
            if (placedCurve == null)
            {
                return false;
            }

            var bounds = placedCurve.GetBoundingBox(plane);
            if (!bounds.IsValid)
            {
                return false;
            }

            var targetWidth = Math.Abs(bounds.Max.X - bounds.Min.X);
            var targetHeight = Math.Abs(bounds.Max.Y - bounds.Min.Y);
            if (targetWidth <= RhinoMath.ZeroTolerance || targetHeight <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            // Source sizes are floored at ten times the tolerance so a flat definition cannot
            // cause a division by zero.
            sourceWidth = Math.Max(sourceWidth, RhinoMath.ZeroTolerance * 10.0);
            sourceHeight = Math.Max(sourceHeight, RhinoMath.ZeroTolerance * 10.0);
            var scaleX = targetWidth / sourceWidth;
            var scaleY = targetHeight / sourceHeight;
            var uniformScale = Math.Min(scaleX, scaleY);
            if (uniformScale <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            // Z is dropped so the instance lies in the plane itself rather than at the outline's
            // height above it.
            var placedCenter = new Point3d(
                (bounds.Min.X + bounds.Max.X) * 0.5,
                (bounds.Min.Y + bounds.Max.Y) * 0.5,
                0.0);

            var scaleToPlaced = Transform.Scale(Point3d.Origin, uniformScale);
            var translateToPlaced = Transform.Translation(placedCenter.X, placedCenter.Y, placedCenter.Z);
            var worldToArmPlane = Transform.PlaneToPlane(Plane.WorldXY, plane);
            // The transforms apply from right to left: scale about the block origin, move to the
            // outline's center in plane coordinates, then carry those plane coordinates into world
            // space.
            transform = worldToArmPlane * translateToPlaced * scaleToPlaced;
            return true;
        }

        /// <summary>
        /// Copies every column except `Id` as text. `DBNull` cells become empty strings through
        /// `ToString`, so the export has no null cells.
        /// </summary>
        private static DataTable BuildInsExportTable(DataTable table)
        {
            var exportTable = new DataTable();
            foreach (DataColumn column in table.Columns)
            {
                if (string.Equals(column.ColumnName, "Id", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                exportTable.Columns.Add(column.ColumnName, typeof(string));
            }

            foreach (DataRow row in table.Rows)
            {
                var exportRow = exportTable.NewRow();
                foreach (DataColumn column in exportTable.Columns)
                {
                    exportRow[column.ColumnName] = row[column.ColumnName]?.ToString() ?? string.Empty;
                }

                exportTable.Rows.Add(exportRow);
            }

            return exportTable;
        }

        /// <summary>
        /// With no INS data loaded, returns an empty table with the `Proyecto` and `Nombre`
        /// columns, so an export still gets headers.
        /// </summary>
        private DataTable BuildInsExportTableOrEmpty()
        {
            if (_insTable != null)
            {
                return BuildInsExportTable(_insTable);
            }

            return new DataTable
            {
                Columns =
                {
                    { "Proyecto", typeof(string) },
                    { "Nombre", typeof(string) }
                }
            };
        }

        /// <summary>
        /// The fallback has a `Fila` text column plus one double column per entry in
        /// `ArmDiameterOrder`, named with the invariant culture so headers do not depend on the
        /// user's locale.
        /// </summary>
        private DataTable BuildArmSummaryExportTableOrEmpty()
        {
            if (_armSummaryTable != null)
            {
                return _armSummaryTable.Copy();
            }

            var table = new DataTable();
            table.Columns.Add("Fila", typeof(string));
            foreach (var diameter in ArmDiameterOrder)
            {
                table.Columns.Add(diameter.ToString(CultureInfo.InvariantCulture), typeof(double));
            }

            return table;
        }

        /// <summary>
        /// Copies the ARM detail rows with their column types, leaving out the `Ids` and `Refs`
        /// columns. With no detail table, returns an empty table with the fixed detail headers.
        /// </summary>
        private DataTable BuildArmDetailExportTableOrEmpty()
        {
            if (_armTable != null)
            {
                var exportTable = new DataTable();
                foreach (DataColumn column in _armTable.Columns)
                {
                    if (string.Equals(column.ColumnName, "Ids", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(column.ColumnName, "Refs", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    exportTable.Columns.Add(column.ColumnName, column.DataType);
                }

                foreach (DataRow row in _armTable.Rows)
                {
                    var exportRow = exportTable.NewRow();
                    foreach (DataColumn column in exportTable.Columns)
                    {
                        exportRow[column.ColumnName] = row[column.ColumnName];
                    }

                    exportTable.Rows.Add(exportRow);
                }

                return exportTable;
            }

            return new DataTable
            {
                Columns =
                {
                    { "Item", typeof(int) },
                    { "Marca", typeof(int) },
                    { "Tipo", typeof(int) },
                    { "D (mm)", typeof(int) },
                    { "Cant.", typeof(int) },
                    { "A", typeof(double) },
                    { "B", typeof(double) },
                    { "C", typeof(double) },
                    { "D", typeof(double) },
                    { "E", typeof(double) },
                    { "F", typeof(double) },
                    { "G", typeof(double) },
                    { "Long. Unit.", typeof(double) },
                    { "Long. Total", typeof(double) },
                    { "Observaciones", typeof(string) }
                }
            };
        }

        /// <summary>
        /// The first tab selects the summary ("General"); any other tab, or a null tab control,
        /// selects the detail ("Detalle"). A missing or empty source gives a null table but still
        /// names the mode. Both non-null results are copies.
        /// </summary>
        private (DataTable Table, string Mode) GetArmDrawingTable()
        {
            if (ArmTabControl != null && ArmTabControl.SelectedIndex == 0)
            {
                if (_armSummaryTable == null || _armSummaryTable.Rows.Count == 0)
                {
                    return (null, "General");
                }

                return (_armSummaryTable.Copy(), "General");
            }

            if (_armTable == null || _armTable.Rows.Count == 0)
            {
                return (null, "Detalle");
            }

            return (BuildArmDetailExportTableOrEmpty(), "Detalle");
        }

        /// <summary>
        /// Asks the user for a point snapped to the active construction plane; cancelling, or any
        /// result other than a point, gives null.
        /// </summary>
        private static Point3d? GetPointOnActivePlane(string prompt)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.ConstrainToConstructionPlane(true);
            var result = gp.Get();
            return result == GetResult.Point ? gp.Point() : (Point3d?)null;
        }

        /// <summary>
        /// Unit systems not listed show their enum name as the label.
        /// </summary>
        private static string GetUnitLabel(UnitSystem unitSystem)
        {
            return unitSystem switch
            {
                UnitSystem.Millimeters => "mm",
                UnitSystem.Centimeters => "cm",
                UnitSystem.Meters => "m",
                UnitSystem.Inches => "in",
                UnitSystem.Feet => "ft",
                UnitSystem.Yards => "yd",
                UnitSystem.Kilometers => "km",
                _ => unitSystem.ToString()
            };
        }

        /// <summary>
        /// 12.345 in millimeters shows as "12.35 [mm]", using the current culture's separators.
        /// </summary>
        private static string FormatDimension(double value, string unitLabel)
        {
            return $"{value.ToString("N2", CultureInfo.CurrentCulture)} [{unitLabel}]";
        }

        /// <summary>
        /// Columns A to G show one decimal place and all other numeric columns show two. For
        /// example, 1234.56 in column A shows as "1,234.6" under an English culture. Null and
        /// `DBNull` give an empty string, and non-decimal types use their plain culture text.
        /// </summary>
        private static string FormatTableValue(object value, string columnName = null)
        {
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            var isLongColumn = string.Equals(columnName, "A", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnName, "B", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnName, "C", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnName, "D", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnName, "E", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnName, "F", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnName, "G", StringComparison.OrdinalIgnoreCase);

            return value switch
            {
                double number => number.ToString(isLongColumn ? "N1" : "N2", CultureInfo.CurrentCulture),
                float number => number.ToString(isLongColumn ? "N1" : "N2", CultureInfo.CurrentCulture),
                decimal number => number.ToString(isLongColumn ? "N1" : "N2", CultureInfo.CurrentCulture),
                _ => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty
            };
        }

        /// <summary>
        /// Succeeds only for a curve that yields a polyline with at least two points. The second
        /// check applies only when the first conversion fails.
        /// </summary>
        private static bool TryGetCurvePolyline(Curve curve, out Polyline polyline)
        {
            polyline = new Polyline();
            if (curve == null)
            {
                return false;
            }

            if (curve.TryGetPolyline(out polyline))
            {
                return polyline.Count > 1;
            }

            return curve is PolylineCurve polylineCurve &&
                polylineCurve.TryGetPolyline(out polyline) &&
                polyline.Count > 1;
        }

        /// <summary>
        /// The attributes carry only the chosen space, page or model, and all other attribute
        /// values keep their defaults for the drawn table.
        /// </summary>
        private static void DrawArmTable(RhinoDoc doc, ArmTableLayout layout, bool isPageSpace)
        {
            var attributes = new ObjectAttributes
            {
                Space = isPageSpace ? ActiveSpace.PageSpace : ActiveSpace.ModelSpace
            };

            DrawLayoutGeometry(doc, layout, attributes);
        }
	}
}
