/*
 * Gives selected solids in a Rhino document sequential names, either by classifying each piece
 * from its geometry or, in manual mode, from a user prefix and level. RunInternal loads persisted
 * limits, lets the user change them as options while picking objects, and turns each usable Brep,
 * extrusion or block instance into a PieceCandidate carrying oriented-box measurements. The
 * automatic path then runs ClassifyPieces, AssignLevels and BuildCounters in that order, because
 * each reads what the previous one set. The manual path orders pieces by height or along a clicked
 * route. Names already in the document seed the counters and a shared name set, and each name
 * written is added to that set so later pieces skip it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace NorviLin.Commands
{
    /// <summary>
    /// Command registered with Rhino. RunCommand always takes the automatic path, and manual mode
    /// is reached only through the internal RunInternal entry point.
    /// </summary>
    public sealed class IDPlusCommand : Command
    {
        /// <summary>
        /// Keys for values kept in the plugin settings between runs. Each key is the prefix plus a
        /// dotted suffix, so the first key is "IDPlus.ForzarNombre".
        /// </summary>
        private const string SettingsPrefix = "IDPlus";
        private const string KeyForceName = SettingsPrefix + ".ForzarNombre";
        private const string KeyManualPrefix = SettingsPrefix + ".PrefijoManual";
        private const string KeyManualLevel = SettingsPrefix + ".NivelManual";
        private const string KeyManualUseRoute = SettingsPrefix + ".Manual.UsarRecorrido";
        private const string KeyManualReverseRoute = SettingsPrefix + ".Manual.InvertirRecorrido";
        private const string KeySlabSlopePct = SettingsPrefix + ".PendienteLosaPct";
        private const string KeyWallThicknessMinCm = SettingsPrefix + ".EspesorMuroMinCm";
        private const string KeyWallThicknessMaxCm = SettingsPrefix + ".EspesorMuroMaxCm";
        private const string KeyFoundationBandCm = SettingsPrefix + ".BandaFundacionCm";
        private const string KeyMinFoundationCount = SettingsPrefix + ".MinFundaciones";
        private const string KeyBeamAspectMin = SettingsPrefix + ".RelVigaMin";
        private const string KeyColumnAspectMin = SettingsPrefix + ".RelColumnaMin";

        /// <summary>
        /// Matches a whole name made of F and one or more digits, and captures the digits. "F07"
        /// gives 7, while "F", "f07" and "F07A" do not match because the pattern is anchored and
        /// case-sensitive.
        /// </summary>
        private static readonly Regex FoundationNameRegex = new Regex(
            "^F(?<corr>\\d+)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches M, V, P or L, then a level, then a correlative of at least two digits. The level
        /// group is greedy and gives back only enough digits to leave two for the correlative. So
        /// "P203" reads as level 2, number 3, but "V1203" reads as level 12, number 3, and "V1100"
        /// as level 11, number 0.
        /// </summary>
        private static readonly Regex TypedNameRegex = new Regex(
            "^(?<type>[MVPL])(?<level>\\d+)(?<corr>\\d{2,})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Pairs one extent of the oriented box with the unit axis it was measured along, so the
        /// three extents can be sorted by length without losing their directions.
        /// </summary>
        private readonly struct AxisDimension
        {
            public AxisDimension(double length, Vector3d axis)
            {
                Length = length;
                Axis = axis;
            }

            public double Length { get; }
            public Vector3d Axis { get; }
        }

        /// <summary>
        /// Geometry summary of one piece. The three oriented-box extents are stored sorted, so
        /// Small &lt;= Medium &lt;= Large, once in model units and once in centimetres, each with
        /// its unit axis. BottomZ, TopZ and VerticalHeightCm come instead from the world-aligned
        /// box, so for a tilted piece the height need not equal any of the sorted extents.
        /// </summary>
        private readonly struct PieceFeature
        {
            public PieceFeature(
                Point3d centroid,
                double small,
                double medium,
                double large,
                Vector3d smallAxis,
                Vector3d mediumAxis,
                Vector3d largeAxis,
                double smallCm,
                double mediumCm,
                double largeCm,
                double bottomZ,
                double topZ,
                double verticalHeightCm)
            {
                Centroid = centroid;
                Small = small;
                Medium = medium;
                Large = large;
                SmallAxis = smallAxis;
                MediumAxis = mediumAxis;
                LargeAxis = largeAxis;
                SmallCm = smallCm;
                MediumCm = mediumCm;
                LargeCm = largeCm;
                BottomZ = bottomZ;
                TopZ = topZ;
                VerticalHeightCm = verticalHeightCm;
            }

            public Point3d Centroid { get; }
            public double Small { get; }
            public double Medium { get; }
            public double Large { get; }
            public Vector3d SmallAxis { get; }
            public Vector3d MediumAxis { get; }
            public Vector3d LargeAxis { get; }
            /// <summary>
            /// Centimetre copies of Small, Medium and Large. Every centimetre threshold in
            /// ClassifyPieces is compared against these, not against the model-unit values.
            /// </summary>
            public double SmallCm { get; }
            public double MediumCm { get; }
            public double LargeCm { get; }
            /// <summary>
            /// World Z of the lowest and highest points of the axis-aligned box, in model units.
            /// AssignLevels clusters slab TopZ values, and ClassifyPieces compares BottomZ with the
            /// lowest bottom in the selection.
            /// </summary>
            public double BottomZ { get; }
            public double TopZ { get; }
            public double VerticalHeightCm { get; }
        }

        /// <summary>
        /// Per-object working record shared by all later steps. The geometry and the slab decision
        /// are fixed when it is built, while TypeCode and Level are written by ClassifyPieces and
        /// AssignLevels in the automatic path; manual mode reads neither.
        /// </summary>
        private sealed class PieceCandidate
        {
            public PieceCandidate(RhinoObject obj, PieceFeature feature, bool isSlabCandidate)
            {
                Obj = obj;
                Feature = feature;
                IsSlabCandidate = isSlabCandidate;
                // Default while building candidate set; may be replaced during classification.
                TypeCode = 'M';
            }

            public RhinoObject Obj { get; }
            public PieceFeature Feature { get; }
            public bool IsSlabCandidate { get; }
            public char TypeCode { get; set; }
            /// <summary>
            /// Stays null until AssignLevels runs, and is set back to null for foundations.
            /// BuildNextName treats a null level as 1, and the naming sort treats it as 0.
            /// </summary>
            public int? Level { get; set; }
        }

        /// <summary>
        /// Immutable bundle of the user-tunable limits handed to ClassifyPieces. The centimetre
        /// members are compared with the centimetre fields of PieceFeature.
        /// </summary>
        private readonly struct ClassificationThresholds
        {
            public ClassificationThresholds(
                double wallThicknessMinCm,
                double wallThicknessMaxCm,
                double foundationBandCm,
                int minFoundationCount,
                double beamAspectMin,
                double columnAspectMin)
            {
                WallThicknessMinCm = wallThicknessMinCm;
                WallThicknessMaxCm = wallThicknessMaxCm;
                FoundationBandCm = foundationBandCm;
                MinFoundationCount = minFoundationCount;
                BeamAspectMin = beamAspectMin;
                ColumnAspectMin = columnAspectMin;
            }

            public double WallThicknessMinCm { get; }
            public double WallThicknessMaxCm { get; }
            public double FoundationBandCm { get; }
            public int MinFoundationCount { get; }
            public double BeamAspectMin { get; }
            public double ColumnAspectMin { get; }
        }

        /// <summary>
        /// Command name typed at the Rhino command line.
        /// </summary>
        public override string EnglishName => "NorviLinIDPlus";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return RunInternal(doc, mode, manualMode: false);
        }

        /// <summary>
        /// Runs the whole command: load settings, pick objects with options, build candidates,
        /// optionally collect a route, save settings, then write names. Returns Success only when
        /// at least one name was written and Nothing when nothing was named. Returns Cancel when a
        /// prompt is cancelled, and the getter's own result for any other unsuccessful selection.
        /// </summary>
        internal static Result RunInternal(RhinoDoc doc, RunMode mode, bool manualMode)
        {
            // Defaults used when nothing is stored yet. The thickness values and the foundation
            // band are in centimetres whatever the model unit system is.
            const double defaultSlabSlopePct = 3.0;
            const double defaultWallMinCm = 12.0;
            const double defaultWallMaxCm = 22.0;
            const double defaultFoundationBandCm = 100.0;
            const int defaultMinFoundations = 2;
            const double defaultBeamAspectMin = 2.0;
            const double defaultColumnAspectMin = 2.0;

            // Loaded values get the same clamps as option input later on. Level and foundation
            // count are at least 1, lengths and slope are not negative, and aspect ratios are at
            // least 1. A stored wall maximum below the minimum is raised to the minimum.
            bool forceName = GetSettingBool(KeyForceName, false);
            string manualPrefix = NormalizeManualPrefix(GetSettingString(KeyManualPrefix, "ID"));
            int manualLevel = Math.Max(1, GetSettingInt(KeyManualLevel, 1));
            bool manualUseRoute = GetSettingBool(KeyManualUseRoute, false);
            bool manualReverseRoute = GetSettingBool(KeyManualReverseRoute, false);
            double slopePct = Math.Max(0.0, GetSettingDouble(KeySlabSlopePct, defaultSlabSlopePct));
            double wallMinCm = Math.Max(0.0, GetSettingDouble(KeyWallThicknessMinCm, defaultWallMinCm));
            double wallMaxCm = Math.Max(wallMinCm, GetSettingDouble(KeyWallThicknessMaxCm, defaultWallMaxCm));
            double foundationBandCm = Math.Max(0.0, GetSettingDouble(KeyFoundationBandCm, defaultFoundationBandCm));
            int minFoundations = Math.Max(1, GetSettingInt(KeyMinFoundationCount, defaultMinFoundations));
            double beamAspectMin = Math.Max(1.0, GetSettingDouble(KeyBeamAspectMin, defaultBeamAspectMin));
            double columnAspectMin = Math.Max(1.0, GetSettingDouble(KeyColumnAspectMin, defaultColumnAspectMin));

            var selection = new List<RhinoObject>();
            {
                // Accepts breps, extrusions and block instances, preselected or picked, as whole
                // objects only. Whether they are solid is checked later in TryBuildCandidate, not
                // by this filter.
                var go = new GetObject();
                go.SetCommandPrompt("Selecciona solidos para nombrar (ID+)");
                go.GeometryFilter = ObjectType.Brep | ObjectType.InstanceReference | ObjectType.Extrusion;
                go.EnablePreSelect(true, true);
                go.SubObjectSelect = false;

                var forceNameToggle = new OptionToggle(forceName, "No", "Si");
                go.AddOptionToggle("ForzarNombre", ref forceNameToggle);

                // Every option object is created in both modes so the read-back after the loop can
                // use all of them. Only the manual or the automatic group is added to the prompt.
                var manualLevelOption = new OptionInteger(manualLevel, true, 1);
                var manualUseRouteOption = new OptionToggle(manualUseRoute, "No", "Si");
                var manualReverseRouteOption = new OptionToggle(manualReverseRoute, "No", "Si");
                var slopePctOption = new OptionDouble(slopePct, true, 0.0);
                var wallMinOption = new OptionDouble(wallMinCm, true, 0.0);
                var wallMaxOption = new OptionDouble(wallMaxCm, true, 0.0);
                var foundationBandOption = new OptionDouble(foundationBandCm, true, 0.0);
                var minFoundationOption = new OptionInteger(minFoundations, true, 1);
                var beamAspectOption = new OptionDouble(beamAspectMin, true, 1.0);
                var columnAspectOption = new OptionDouble(columnAspectMin, true, 1.0);

                // PrefijoManual is a plain option without a stored value, so its index is kept to
                // recognise a click on it and then ask for text separately.
                int? manualPrefixOptionIndex = null;
                if (manualMode)
                {
                    manualPrefixOptionIndex = go.AddOption("PrefijoManual");
                    go.AddOptionInteger("NivelManual", ref manualLevelOption);
                    go.AddOptionToggle("UsarRecorrido", ref manualUseRouteOption);
                    go.AddOptionToggle("InvertirRecorrido", ref manualReverseRouteOption);
                }
                else
                {
                    go.AddOptionDouble("PendienteLosaPct", ref slopePctOption);
                    go.AddOptionDouble("EspesorMuroMinCm", ref wallMinOption);
                    go.AddOptionDouble("EspesorMuroMaxCm", ref wallMaxOption);
                    go.AddOptionDouble("BandaFundacionCm", ref foundationBandOption);
                    go.AddOptionInteger("MinFundaciones", ref minFoundationOption);
                    go.AddOptionDouble("RelVigaMin", ref beamAspectOption);
                    go.AddOptionDouble("RelColumnaMin", ref columnAspectOption);
                }

                // Each option click returns GetResult.Option and re-prompts. The loop ends when
                // objects are picked, and any unsuccessful command result, such as Cancel, ends
                // the whole command with that result.
                while (true)
                {
                    // Requires at least one object and sets no upper limit.
                    var selectionResult = go.GetMultiple(1, 0);
                    if (go.CommandResult() != Result.Success)
                        return go.CommandResult();

                    if (selectionResult != GetResult.Option)
                        break;

                    // Option values are copied back after every click with the same clamps as at
                    // load time, so the prefix prompt and the final values always see them in
                    // range.
                    forceName = forceNameToggle.CurrentValue;
                    manualLevel = Math.Max(1, manualLevelOption.CurrentValue);
                    manualUseRoute = manualUseRouteOption.CurrentValue;
                    manualReverseRoute = manualReverseRouteOption.CurrentValue;
                    if (!manualMode)
                    {
                        slopePct = Math.Max(0.0, slopePctOption.CurrentValue);
                        wallMinCm = Math.Max(0.0, wallMinOption.CurrentValue);
                        wallMaxCm = Math.Max(wallMinCm, wallMaxOption.CurrentValue);
                        foundationBandCm = Math.Max(0.0, foundationBandOption.CurrentValue);
                        minFoundations = Math.Max(1, minFoundationOption.CurrentValue);
                        beamAspectMin = Math.Max(1.0, beamAspectOption.CurrentValue);
                        columnAspectMin = Math.Max(1.0, columnAspectOption.CurrentValue);
                    }

                    // Only a click on PrefijoManual opens the text prompt, pre-filled with the
                    // current prefix. Cancelling it cancels the whole command.
                    if (manualMode && manualPrefixOptionIndex.HasValue && go.OptionIndex() == manualPrefixOptionIndex.Value)
                    {
                        string prefixInput = manualPrefix;
                        var prefixResult = RhinoGet.GetString("Prefijo manual", true, ref prefixInput);
                        if (prefixResult == Result.Cancel)
                            return Result.Cancel;

                        manualPrefix = NormalizeManualPrefix(prefixInput);
                    }
                }

                // Read back once more after the loop, so the final values come from the option
                // objects even when selection ends without any option click.
                forceName = forceNameToggle.CurrentValue;
                manualLevel = Math.Max(1, manualLevelOption.CurrentValue);
                manualUseRoute = manualUseRouteOption.CurrentValue;
                manualReverseRoute = manualReverseRouteOption.CurrentValue;
                if (!manualMode)
                {
                    slopePct = Math.Max(0.0, slopePctOption.CurrentValue);
                    wallMinCm = Math.Max(0.0, wallMinOption.CurrentValue);
                    wallMaxCm = Math.Max(wallMinCm, wallMaxOption.CurrentValue);
                    foundationBandCm = Math.Max(0.0, foundationBandOption.CurrentValue);
                    minFoundations = Math.Max(1, minFoundationOption.CurrentValue);
                    beamAspectMin = Math.Max(1.0, beamAspectOption.CurrentValue);
                    columnAspectMin = Math.Max(1.0, columnAspectOption.CurrentValue);
                }

                // Resolves the picked references to document objects, dropping any that come back
                // null or are already deleted.
                selection = Enumerable.Range(0, go.ObjectCount)
                    .Select(index => go.Object(index)?.Object())
                    .Where(obj => obj != null && !obj.IsDeleted)
                    .Cast<RhinoObject>()
                    .ToList();
            }

            // In manual mode the prefix is asked for once more after selection, pre-filled with
            // the current value. A blank entry, or one with no allowed characters, falls back to
            // "ID".
            manualPrefix = NormalizeManualPrefix(manualPrefix);
            if (manualMode)
            {
                string manualPrefixInput = manualPrefix;
                var prefixResult = RhinoGet.GetString("Prefijo manual", true, ref manualPrefixInput);
                if (prefixResult == Result.Cancel)
                    return Result.Cancel;

                manualPrefix = NormalizeManualPrefix(manualPrefixInput);
            }

            // Factor from model units to centimetres. In a millimetre model it is 0.1, so a 200 mm
            // thickness becomes 20 cm.
            double toCm = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters);
            var thresholds = new ClassificationThresholds(
                wallMinCm,
                wallMaxCm,
                foundationBandCm,
                minFoundations,
                beamAspectMin,
                columnAspectMin);

            var pieces = new List<PieceCandidate>();
            int skippedAlreadyNamed = 0;
            int skippedNoSolid = 0;

            foreach (var obj in selection)
            {
                // Objects with a non-blank name are left alone unless ForzarNombre is on.
                if (!forceName && !string.IsNullOrWhiteSpace(obj.Name))
                {
                    skippedAlreadyNamed++;
                    continue;
                }

                PieceCandidate candidate;
                // Fails when the object yields no closed brep, or when its oriented box has an
                // extent at or below ZeroTolerance. Both cases are counted as non-solid.
                if (!TryBuildCandidate(doc, obj, toCm, slopePct, out candidate))
                {
                    skippedNoSolid++;
                    continue;
                }

                pieces.Add(candidate);
            }

            // Nothing to name: the command reports why, including the skip counts when there are
            // any, and returns Nothing without saving settings.
            if (pieces.Count == 0)
            {
                RhinoApp.WriteLine("ID+: No hay piezas validas para nombrar.");
                if (skippedAlreadyNamed > 0 || skippedNoSolid > 0)
                    RhinoApp.WriteLine($"ID+: Omitidas sin renombrar={skippedAlreadyNamed}, no solidas={skippedNoSolid}.");
                return Result.Nothing;
            }

            // Set of every non-blank name in the document, trimmed and compared without regard to
            // case. With ForzarNombre on, the old names of the pieces being renamed are in it too,
            // so no piece gets its own previous name back.
            var usedNames = new HashSet<string>(
                doc.Objects.GetObjectList(ObjectType.AnyObject)
                    .Where(o => o != null && !o.IsDeleted && !string.IsNullOrWhiteSpace(o.Name))
                    .Select(o => o.Name.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // A route is asked for only in manual mode with UsarRecorrido on. The route prompt can
            // also change the level, so it has to run before settings are saved and the counter is
            // built. A skipped route, or one with fewer than two points, leaves the curve null and
            // ordering falls back to height.
            Curve manualRouteCurve = null;
            if (manualMode && manualUseRoute)
            {
                var routeResult = GetManualRouteFromClicks(
                    pieces,
                    manualPrefix,
                    ref manualLevel,
                    usedNames,
                    manualReverseRoute,
                    out manualRouteCurve);
                if (routeResult == Result.Cancel)
                    return Result.Cancel;
            }

            // Saved before renaming, so option changes are kept even when no object ends up named.
            SaveSettings(
                forceName,
                manualPrefix,
                manualLevel,
                manualUseRoute,
                manualReverseRoute,
                slopePct,
                wallMinCm,
                wallMaxCm,
                foundationBandCm,
                minFoundations,
                beamAspectMin,
                columnAspectMin);

            int assigned = 0;
            var assignedByType = new Dictionary<char, int>();

            if (manualMode)
            {
                // Continues from the highest number already used with this prefix and level. With
                // ID105 and ID112 in the document at level 1, the counter starts at 12, so the
                // first new name is ID113.
                int manualCounter = BuildManualCounter(usedNames, manualPrefix, manualLevel);
                // Without a route, pieces go bottom-up by centroid Z. The object Guid breaks ties,
                // so the order repeats between runs.
                var manualCandidates = manualRouteCurve != null
                    ? OrderManualCandidatesByRoute(pieces, manualRouteCurve, manualReverseRoute)
                    : pieces
                        .OrderBy(c => c.Feature.Centroid.Z)
                        .ThenBy(c => c.Obj.Id)
                        .ToList();

                foreach (var piece in manualCandidates)
                {
                    string newName = BuildNextManualName(manualPrefix, manualLevel, ref manualCounter, usedNames);
                    if (string.IsNullOrWhiteSpace(newName))
                        continue;

                    // The attributes are duplicated, renamed and written back quietly. A name is
                    // added to the used set and counted only when the write succeeds, though the
                    // counter has already moved past it.
                    var attr = piece.Obj.Attributes.Duplicate();
                    attr.Name = newName;
                    if (doc.Objects.ModifyAttributes(piece.Obj, attr, true))
                    {
                        usedNames.Add(newName);
                        assigned++;
                    }
                }
            }
            else
            {
                // Order matters here. ClassifyPieces sets TypeCode, and AssignLevels reads it to
                // leave foundations unlevelled and to find slabs. The counters are then seeded
                // from the names already present.
                ClassifyPieces(pieces, doc, thresholds);
                AssignLevels(pieces, doc);
                var counters = BuildCounters(usedNames);

                // Groups by type code in char order F, L, M, P, V, then by level with foundations
                // as 0, then by height and Guid. So numbers within one type and level rise from
                // bottom to top.
                foreach (var piece in pieces
                             .OrderBy(c => c.TypeCode)
                             .ThenBy(c => c.Level ?? 0)
                             .ThenBy(c => c.Feature.Centroid.Z)
                             .ThenBy(c => c.Obj.Id))
                {
                    string newName = BuildNextName(piece.TypeCode, piece.Level, counters, usedNames);
                    if (string.IsNullOrWhiteSpace(newName))
                        continue;

                    var attr = piece.Obj.Attributes.Duplicate();
                    attr.Name = newName;
                    if (doc.Objects.ModifyAttributes(piece.Obj, attr, true))
                    {
                        usedNames.Add(newName);
                        assigned++;

                        int current;
                        // Per-type tally for the summary line. Only successful writes are counted.
                        assignedByType[piece.TypeCode] = assignedByType.TryGetValue(piece.TypeCode, out current) ? current + 1 : 1;
                    }
                }
            }

            doc.Views.Redraw();

            if (manualMode)
            {
                RhinoApp.WriteLine($"ID+: Modo Manual ({manualPrefix}, N{manualLevel}). Nombradas {assigned}. Omitidas sin renombrar={skippedAlreadyNamed}, no solidas={skippedNoSolid}.");
            }
            else
            {
                RhinoApp.WriteLine($"ID+: Modo Auto. Nombradas {assigned}. M:{GetTypeCount(assignedByType, 'M')} V:{GetTypeCount(assignedByType, 'V')} P:{GetTypeCount(assignedByType, 'P')} L:{GetTypeCount(assignedByType, 'L')} F:{GetTypeCount(assignedByType, 'F')}. Omitidas sin renombrar={skippedAlreadyNamed}, no solidas={skippedNoSolid}.");
            }

            return assigned > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>
        /// Count for one type code in the summary, or 0 when no piece of that type was named.
        /// </summary>
        private static int GetTypeCount(IReadOnlyDictionary<char, int> assignedByType, char typeCode)
        {
            return assignedByType.TryGetValue(typeCode, out int value) ? value : 0;
        }

        /// <summary>
        /// Collects a polyline route by clicks and writes the chosen level back through manualLevel
        /// on every exit except Cancel. The first prompt accepts Enter to skip the route. Each
        /// later prompt draws a rubber-band line and a live preview of the names the pieces would
        /// receive. Returns Success with a curve only for at least two distinct points, Nothing
        /// when the route is skipped or too short, and Cancel when any prompt is cancelled.
        /// </summary>
        private static Result GetManualRouteFromClicks(
            IReadOnlyList<PieceCandidate> candidates,
            string manualPrefix,
            ref int manualLevel,
            IReadOnlyCollection<string> existingNames,
            bool reverseRoute,
            out Curve routeCurve)
        {
            routeCurve = null;

            var points = new List<Point3d>();
            int currentLevel = Math.Max(1, manualLevel);

            var firstGet = new GetPoint();
            firstGet.SetCommandPrompt("Recorrido: primer punto (Enter para omitir)");
            firstGet.AcceptNothing(true);
            var firstLevelOption = new OptionInteger(currentLevel, true, 1);
            firstGet.AddOptionInteger("NivelManual", ref firstLevelOption);
            GetResult firstResult;
            // NivelManual clicks only update the level and re-prompt. The loop ends on any other
            // result.
            while (true)
            {
                firstResult = firstGet.Get();
                if (firstResult != GetResult.Option)
                    break;
                currentLevel = Math.Max(1, firstLevelOption.CurrentValue);
            }

            // Enter at the first prompt means no route, not cancel. The level chosen so far is
            // kept, and RunInternal orders pieces by height.
            if (firstResult == GetResult.Nothing)
            {
                manualLevel = currentLevel;
                return Result.Nothing;
            }

            if (firstResult == GetResult.Cancel)
                return Result.Cancel;

            // Any other result, such as a non-point input, is treated like a skip.
            if (firstResult != GetResult.Point)
            {
                manualLevel = currentLevel;
                return Result.Nothing;
            }

            points.Add(firstGet.Point());

            // A new GetPoint is made for each vertex, so its base point, rubber-band line and
            // level option start from the last fixed point and the current level.
            while (true)
            {
                var nextGet = new GetPoint();
                nextGet.SetCommandPrompt("Recorrido: siguiente punto (Enter para terminar)");
                nextGet.AcceptNothing(true);
                nextGet.SetBasePoint(points[points.Count - 1], true);
                nextGet.DrawLineFromPoint(points[points.Count - 1], true);

                var nextLevelOption = new OptionInteger(currentLevel, true, 1);
                nextGet.AddOptionInteger("NivelManual", ref nextLevelOption);
                // The handler captures points and currentLevel themselves, not copies of them. So
                // a level changed through the option shows in the next redraw of the same prompt.
                nextGet.DynamicDraw += (_, e) =>
                {
                    DrawManualRoutePreview(
                        e,
                        points,
                        candidates,
                        manualPrefix,
                        currentLevel,
                        existingNames,
                        reverseRoute);
                };

                GetResult nextResult;
                while (true)
                {
                    nextResult = nextGet.Get();
                    if (nextResult != GetResult.Option)
                        break;
                    currentLevel = Math.Max(1, nextLevelOption.CurrentValue);
                }

                // Enter finishes the route, and Cancel abandons the command.
                if (nextResult == GetResult.Nothing)
                    break;
                if (nextResult == GetResult.Cancel)
                    return Result.Cancel;
                if (nextResult == GetResult.Point)
                {
                    var point = nextGet.Point();
                    // A click closer than ZeroTolerance to the previous vertex is dropped, so the
                    // polyline has no zero-length segment.
                    if (point.DistanceTo(points[points.Count - 1]) > RhinoMath.ZeroTolerance)
                        points.Add(point);
                }
            }

            // Reached when Enter follows the first point directly, or when every later click
            // repeated the last vertex.
            if (points.Count < 2)
            {
                RhinoApp.WriteLine("ID+: Recorrido omitido (se requieren al menos 2 puntos).");
                manualLevel = currentLevel;
                return Result.Nothing;
            }

            routeCurve = new PolylineCurve(points);
            manualLevel = currentLevel;
            return Result.Success;
        }

        /// <summary>
        /// Draws the fixed vertices plus the cursor point as a thick line, and puts a dot with the
        /// prospective name at each piece centroid. Order and names are recomputed from scratch on
        /// every draw event using a copy of the name set, so the preview reserves nothing.
        /// </summary>
        private static void DrawManualRoutePreview(
            GetPointDrawEventArgs e,
            IReadOnlyList<Point3d> fixedPoints,
            IReadOnlyList<PieceCandidate> candidates,
            string manualPrefix,
            int manualLevel,
            IReadOnlyCollection<string> existingNames,
            bool reverseRoute)
        {
            if (fixedPoints.Count == 0)
                return;

            var previewPoints = new List<Point3d>(fixedPoints.Count + 1);
            previewPoints.AddRange(fixedPoints);
            previewPoints.Add(e.CurrentPoint);
            if (previewPoints.Count < 2)
                return;

            var routeColor = Color.DeepSkyBlue;
            for (int i = 0; i < previewPoints.Count - 1; i++)
            {
                e.Display.DrawLine(previewPoints[i], previewPoints[i + 1], routeColor, 3);
            }

            // The cursor point is part of the temporary curve, so the dots show the order the
            // route would give if the user clicked here.
            var previewRoute = new PolylineCurve(previewPoints);
            var previewNames = BuildPreviewManualNames(
                candidates,
                previewRoute,
                reverseRoute,
                manualPrefix,
                manualLevel,
                existingNames);

            foreach ((PieceCandidate piece, string name) in previewNames)
            {
                e.Display.DrawDot(piece.Feature.Centroid, name, Color.White, routeColor);
            }
        }

        /// <summary>
        /// Mirrors the manual naming loop in RunInternal, assuming every write succeeds: same route
        /// ordering, same counter seed and same collision skipping. Names go into a local copy of
        /// the set, so two pieces in the preview never share a name and the caller's set is
        /// untouched.
        /// </summary>
        private static List<(PieceCandidate Piece, string Name)> BuildPreviewManualNames(
            IReadOnlyList<PieceCandidate> candidates,
            Curve routeCurve,
            bool reverseRoute,
            string manualPrefix,
            int manualLevel,
            IReadOnlyCollection<string> existingNames)
        {
            var ordered = OrderManualCandidatesByRoute(candidates, routeCurve, reverseRoute);
            var used = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            int counter = BuildManualCounter(existingNames, manualPrefix, manualLevel);
            var preview = new List<(PieceCandidate, string)>(ordered.Count);

            foreach (var piece in ordered)
            {
                var name = BuildNextManualName(manualPrefix, manualLevel, ref counter, used);
                used.Add(name);
                preview.Add((piece, name));
            }

            return preview;
        }

        /// <summary>
        /// Orders pieces by the curve parameter of the route point closest to each centroid, which
        /// follows the direction the route was drawn. Pieces projecting onto the same parameter,
        /// such as several lying past one end of the route, are ordered by distance to the route
        /// and then by Guid. Reversing flips the whole sequence, ties included. Pieces whose
        /// closest point cannot be found are appended afterwards, bottom-up by centroid Z, so the
        /// result holds every input piece.
        /// </summary>
        private static List<PieceCandidate> OrderManualCandidatesByRoute(
            IEnumerable<PieceCandidate> candidates,
            Curve routeCurve,
            bool reverseRoute)
        {
            var withPositions = new List<(PieceCandidate piece, double t, double distance)>();
            foreach (var piece in candidates)
            {
                var p = piece.Feature.Centroid;
                if (!routeCurve.ClosestPoint(p, out double t))
                    continue;

                var nearest = routeCurve.PointAt(t);
                double distance = p.DistanceTo(nearest);
                withPositions.Add((piece, t, distance));
            }

            var ordered = withPositions
                .OrderBy(item => item.t)
                .ThenBy(item => item.distance)
                .ThenBy(item => item.piece.Obj.Id)
                .ToList();

            if (reverseRoute)
                ordered.Reverse();

            var orderedPieces = ordered.Select(item => item.piece).ToList();
            // Leftovers are found by comparing each candidate's object Id with every ordered
            // piece.
            var unresolved = candidates
                .Where(c => orderedPieces.All(o => o.Obj.Id != c.Obj.Id))
                .OrderBy(c => c.Feature.Centroid.Z)
                .ThenBy(c => c.Obj.Id)
                .ToList();

            orderedPieces.AddRange(unresolved);
            return orderedPieces;
        }

        /// <summary>
        /// Block instances are merged from their definition's solid members, while breps and
        /// extrusions must be solid themselves. The slab decision is made once here from the
        /// measured features and stored on the candidate.
        /// </summary>
        private static bool TryBuildCandidate(
            RhinoDoc doc,
            RhinoObject obj,
            double toCm,
            double slopePct,
            out PieceCandidate candidate)
        {
            candidate = null;

            Brep brep;
            var instance = obj as InstanceObject;
            if (instance != null)
            {
                if (!TryGetInstanceSolidBrep(instance, out brep))
                    return false;
            }
            else if (!TryGetSolidBrep(obj.Geometry, out brep))
                return false;

            PieceFeature feature;
            if (!TryGetOrientedFeatures(brep, toCm, out feature))
                return false;

            bool isSlabCandidate = IsSlabCandidate(feature, slopePct);
            candidate = new PieceCandidate(obj, feature, isSlabCandidate);
            return true;
        }

        /// <summary>
        /// Builds one Brep from every solid member of the instance definition. Each member is
        /// duplicated and moved by the instance transform, so the definition's own geometry is left
        /// unchanged. Members that are not closed breps or extrusions, including nested instances,
        /// are skipped. Fails when the definition is missing or contributes no faces, and the
        /// object then counts as non-solid.
        /// </summary>
        private static bool TryGetInstanceSolidBrep(InstanceObject instance, out Brep brep)
        {
            brep = null;
            var definition = instance.InstanceDefinition;
            if (definition == null)
                return false;

            var combined = new Brep();
            foreach (var member in definition.GetObjects())
            {
                if (member?.Geometry == null)
                    continue;

                Brep part;
                if (!TryGetSolidBrep(member.Geometry, out part))
                    continue;

                part = part.DuplicateBrep();
                part.Transform(instance.InstanceXform);
                combined.Append(part);
            }

            if (combined.Faces.Count == 0)
                return false;

            brep = combined;
            return true;
        }

        /// <summary>
        /// Returns a closed Brep as it is, or an Extrusion converted to a Brep when the conversion
        /// is closed. Open breps, open extrusions and every other geometry type return false.
        /// </summary>
        private static bool TryGetSolidBrep(GeometryBase geometry, out Brep brep)
        {
            brep = null;

            var asBrep = geometry as Brep;
            if (asBrep != null && asBrep.IsSolid)
            {
                brep = asBrep;
                return true;
            }

            var extrusion = geometry as Extrusion;
            if (extrusion != null)
            {
                var converted = extrusion.ToBrep();
                if (converted != null && converted.IsSolid)
                {
                    brep = converted;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Measures the brep in a plane fitted to its largest face, so a rotated beam or wall gets
        /// its own thickness rather than the size of a world-aligned box. The three extents are
        /// sorted together with their axes. For example, a wall box of 5 x 0.2 x 3 m becomes Small
        /// 0.2, Medium 3 and Large 5, with the small axis along the face normal. Boxes with an
        /// extent at or below ZeroTolerance are rejected.
        /// </summary>
        private static bool TryGetOrientedFeatures(Brep brep, double toCm, out PieceFeature feature)
        {
            feature = default(PieceFeature);

            Plane referencePlane;
            if (!TryGetReferencePlane(brep, out referencePlane))
                return false;

            // The box is expressed in plane coordinates: X runs along the reference edge, Y across
            // it within the face, and Z along the face normal.
            BoundingBox oriented = brep.GetBoundingBox(referencePlane);
            if (!oriented.IsValid)
                return false;

            double dx = Math.Abs(oriented.Max.X - oriented.Min.X);
            double dy = Math.Abs(oriented.Max.Y - oriented.Min.Y);
            double dz = Math.Abs(oriented.Max.Z - oriented.Min.Z);

            if (dx <= RhinoMath.ZeroTolerance || dy <= RhinoMath.ZeroTolerance || dz <= RhinoMath.ZeroTolerance)
                return false;

            var dims = new[]
            {
                new AxisDimension(dx, Unitized(referencePlane.XAxis)),
                new AxisDimension(dy, Unitized(referencePlane.YAxis)),
                new AxisDimension(dz, Unitized(referencePlane.ZAxis))
            }.OrderBy(item => item.Length).ToArray();

            Point3d centroid;
            var massProps = VolumeMassProperties.Compute(brep);
            // Uses the volume centroid when mass properties can be computed, otherwise the centre
            // of the world bounding box.
            centroid = massProps?.Centroid ?? brep.GetBoundingBox(true).Center;

            BoundingBox world = brep.GetBoundingBox(true);
            feature = new PieceFeature(
                centroid,
                dims[0].Length,
                dims[1].Length,
                dims[2].Length,
                dims[0].Axis,
                dims[1].Axis,
                dims[2].Axis,
                dims[0].Length * toCm,
                dims[1].Length * toCm,
                dims[2].Length * toCm,
                world.Min.Z,
                world.Max.Z,
                Math.Abs(world.Max.Z - world.Min.Z) * toCm);
            return true;
        }

        /// <summary>
        /// Returns a unit-length copy of the axis, or Vector3d.Unset when it has zero length.
        /// Unitize changes the local copy of the struct argument, and that copy is what gets
        /// returned.
        /// </summary>
        private static Vector3d Unitized(Vector3d axis)
        {
            return axis.Unitize() ? axis : Vector3d.Unset;
        }

        /// <summary>
        /// Builds a plane whose Z axis is the normal at the middle of the largest face's parameter
        /// domain, and whose X axis follows the mid-length tangent of that face's longest edge. X
        /// falls back to normal x world Z, or to normal x world X when the normal is vertical. The
        /// fallback is used when no edge tangent is usable, or when it lies within about 11.5
        /// degrees of the normal (|dot| above 0.98). Returns false for a brep with no face of
        /// positive area, or when the axes cannot be unitized.
        /// </summary>
        private static bool TryGetReferencePlane(Brep brep, out Plane plane)
        {
            plane = Plane.WorldXY;

            BrepFace largestFace = null;
            double largestArea = 0.0;

            foreach (var face in brep.Faces)
            {
                var props = AreaMassProperties.Compute(face);
                double area = props?.Area ?? 0.0;
                if (area > largestArea)
                {
                    largestArea = area;
                    largestFace = face;
                }
            }

            if (largestFace == null)
                return false;

            double u = largestFace.Domain(0).Mid;
            double v = largestFace.Domain(1).Mid;
            Point3d origin = largestFace.PointAt(u, v);
            Vector3d normal = largestFace.NormalAt(u, v);
            if (!normal.Unitize())
                return false;

            // Usa el lado mas largo de la cara principal como referencia.
            Vector3d longestEdgeAxis = Vector3d.Unset;
            double longestEdgeLen = 0.0;

            // Every trim of every loop, inner loops included, is considered. A longer edge
            // replaces the current one only when its mid-length tangent is valid and non-zero.
            foreach (var loop in largestFace.Loops)
            {
                foreach (var trim in loop.Trims)
                {
                    var edgeCurve = trim.Edge?.EdgeCurve;
                    if (edgeCurve == null)
                        continue;

                    double len = edgeCurve.GetLength();
                    if (len <= longestEdgeLen)
                        continue;

                    if (!edgeCurve.NormalizedLengthParameter(0.5, out double t))
                        continue;

                    Vector3d tangent = edgeCurve.TangentAt(t);
                    if (!tangent.IsValid || tangent.IsZero)
                        continue;

                    longestEdgeAxis = tangent;
                    longestEdgeLen = len;
                }
            }

            if (longestEdgeAxis == Vector3d.Unset || !longestEdgeAxis.Unitize() || Math.Abs(longestEdgeAxis * normal) > 0.98)
            {
                longestEdgeAxis = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
                if (longestEdgeAxis.IsZero)
                    longestEdgeAxis = Vector3d.CrossProduct(normal, Vector3d.XAxis);

                if (!longestEdgeAxis.Unitize())
                    return false;
            }

            // Y completes a right-handed frame with the normal, so the plane's Z axis comes out
            // along the face normal.
            Vector3d secondAxis = Vector3d.CrossProduct(normal, longestEdgeAxis);
            if (!secondAxis.Unitize())
                return false;

            plane = new Plane(origin, longestEdgeAxis, secondAxis);
            return plane.IsValid;
        }

        /// <summary>
        /// A piece counts as a slab when its smallest extent is at most 35% of the middle one and
        /// its thickness axis lies within the slope angle of vertical. The dot of a unit axis with
        /// Z is the cosine of its tilt. So the default 3% gives a limit of atan(0.03), about 1.72
        /// degrees, which means a dot of at least about 0.99955. A 0.2 x 4 x 6 m box lying flat
        /// passes (0.2 &lt;= 1.4), while the same box standing up fails on alignment.
        /// </summary>
        private static bool IsSlabCandidate(
            in PieceFeature feature,
            double slopePct)
        {
            double alignmentZ = Math.Abs(feature.SmallAxis * Vector3d.ZAxis);
            double maxSlopeRad = Math.Atan(Math.Max(0.0, slopePct) / 100.0);
            double minAlignmentZ = Math.Cos(maxSlopeRad);

            // Losa: una dimension claramente menor y direccion principal casi horizontal.
            return feature.Small <= feature.Medium * 0.35 && alignmentZ >= minAlignmentZ;
        }

        /// <summary>
        /// Gives each piece one type code in a fixed priority: 'F' by the foundation tests, 'L' for
        /// slab candidates, 'P' by the column test, 'V' by the beam test, and 'M' for all the rest.
        /// The foundation tests include a gate counted over the whole selection, so adding or
        /// removing pieces can change another piece's type.
        /// </summary>
        private static void ClassifyPieces(
            List<PieceCandidate> pieces,
            RhinoDoc doc,
            ClassificationThresholds thresholds)
        {
            if (pieces.Count == 0)
                return;

            // The band and the fixed 100 cm height cap are converted to model units. In a metre
            // model the default band becomes 1.0.
            double foundationBand = RhinoMath.UnitScale(UnitSystem.Centimeters, doc.ModelUnitSystem) * thresholds.FoundationBandCm;
            double foundationHeightMax = RhinoMath.UnitScale(UnitSystem.Centimeters, doc.ModelUnitSystem) * 100.0;
            double lowestBottom = pieces.Min(p => p.Feature.BottomZ);

            // Non-slab pieces whose bottom lies within the band above the lowest bottom in the
            // selection. With the default minimum of 2, a lone such piece is never typed 'F'.
            var provisionalFoundationBase = pieces
                .Where(p => !p.IsSlabCandidate && p.Feature.BottomZ <= lowestBottom + foundationBand)
                .ToList();

            var possibleFoundationColumns = provisionalFoundationBase
                .Where(p => p.Feature.SmallCm > thresholds.WallThicknessMaxCm * 1.15 ||
                            p.Feature.MediumCm > thresholds.WallThicknessMaxCm * 1.35)
                .ToList();

            int foundationCandidateCount = Math.Max(provisionalFoundationBase.Count, possibleFoundationColumns.Count);

            foreach (var piece in pieces)
            {
                bool nearBottom = piece.Feature.BottomZ <= lowestBottom + foundationBand;
                // An absolute test against world Z, not one relative to the lowest bottom. A piece
                // centred above the equivalent of 100 cm over the model origin is never a
                // foundation, however low it sits in the selection.
                bool worldLow = piece.Feature.Centroid.Z <= foundationHeightMax;
                // With the default wall maximum of 22 cm, thick means a smallest side over 25.3 cm
                // or a middle side over 29.7 cm.
                bool thick = piece.Feature.SmallCm > thresholds.WallThicknessMaxCm * 1.15 ||
                             piece.Feature.MediumCm > thresholds.WallThicknessMaxCm * 1.35;

                bool foundation = foundationCandidateCount >= thresholds.MinFoundationCount &&
                                  !piece.IsSlabCandidate &&
                                  nearBottom &&
                                  worldLow &&
                                  thick;

                if (foundation)
                {
                    piece.TypeCode = 'F';
                    // Foundations carry no level. Their names have none, and AssignLevels skips
                    // them.
                    piece.Level = null;
                    continue;
                }

                if (piece.IsSlabCandidate)
                {
                    piece.TypeCode = 'L';
                    continue;
                }

                // Absolute dot products of the unit axes with world Z, where 1 is vertical and 0
                // is horizontal.
                double verticalAlignSmall = Math.Abs(piece.Feature.SmallAxis * Vector3d.ZAxis);
                double verticalAlignMedium = Math.Abs(piece.Feature.MediumAxis * Vector3d.ZAxis);
                double verticalAlignLarge = Math.Abs(piece.Feature.LargeAxis * Vector3d.ZAxis);

                // Longest over middle extent, guarded against division by zero. A 0.4 x 0.4 x 3 m
                // post gives 7.5.
                double largeMediumRatio = piece.Feature.Large / Math.Max(piece.Feature.Medium, RhinoMath.ZeroTolerance);
                double smallCm = piece.Feature.SmallCm;
                bool thicknessInWallRange = smallCm >= thresholds.WallThicknessMinCm && smallCm <= thresholds.WallThicknessMaxCm;

                // Column test: the longest axis lies within about 41 degrees of vertical (dot at
                // least 0.75) and the piece is elongated enough. So the 0.4 x 0.4 x 3 m post
                // standing up becomes 'P'.
                if (verticalAlignLarge >= 0.75 &&
                    largeMediumRatio >= thresholds.ColumnAspectMin)
                {
                    piece.TypeCode = 'P';
                    continue;
                }

                // Any piece not already a column that is elongated by at least RelVigaMin and no
                // more than 150 cm tall in world Z becomes 'V'. A 0.3 x 0.5 x 6 m beam lying flat
                // has a ratio of 12 and a height of 50 cm.
                if ((verticalAlignSmall >= 0.6 &&
                     largeMediumRatio >= thresholds.BeamAspectMin &&
                     piece.Feature.VerticalHeightCm <= 150.0) ||
                    (largeMediumRatio >= thresholds.BeamAspectMin &&
                     piece.Feature.VerticalHeightCm <= 150.0))
                {
                    piece.TypeCode = 'V';
                    continue;
                }

                // Every piece reaching this point is typed 'M'. A 2 x 2 x 2 m block, being neither
                // a slab nor elongated, ends here.
                if (verticalAlignMedium >= 0.6 && thicknessInWallRange)
                {
                    piece.TypeCode = 'M';
                    continue;
                }

                if (thicknessInWallRange)
                {
                    piece.TypeCode = 'M';
                    continue;
                }

                piece.TypeCode = 'M';
            }
        }

        /// <summary>
        /// Numbers the storey of each non-foundation piece. With slabs present, their top heights
        /// are clustered within 20 cm, and a piece's level is 1 plus the number of clusters its
        /// centroid sits more than 20 cm above. Without slabs, centroid heights are clustered
        /// within 150 cm, and each piece takes the position of its nearest cluster, counting from
        /// 1.
        /// </summary>
        private static void AssignLevels(List<PieceCandidate> pieces, RhinoDoc doc)
        {
            var aerial = pieces.Where(p => p.TypeCode != 'F').ToList();
            if (aerial.Count == 0)
                return;

            var slabs = aerial.Where(p => p.TypeCode == 'L').ToList();
            double levelTopTolerance = RhinoMath.UnitScale(UnitSystem.Centimeters, doc.ModelUnitSystem) * 20.0;

            if (slabs.Count > 0)
            {
                // Slab tops at 3.0 and 6.0 m give two clusters. A column centred at 1.5 m stays at
                // level 1, and so does the 3.0 m slab itself, whose centroid is at 2.9 m when it
                // is 20 cm thick. A column centred at 4.5 m gets level 2.
                var levelCenters = ClusterSortedValues(slabs.Select(p => p.Feature.TopZ), levelTopTolerance);
                foreach (var piece in aerial)
                {
                    int level = 1;
                    foreach (double slabZ in levelCenters)
                    {
                        if (piece.Feature.Centroid.Z > slabZ + levelTopTolerance)
                            level++;
                    }

                    piece.Level = Math.Max(1, level);
                }

                return;
            }

            double floorTolerance = RhinoMath.UnitScale(UnitSystem.Centimeters, doc.ModelUnitSystem) * 150.0;
            var fallbackLevelCenters = ClusterSortedValues(aerial.Select(p => p.Feature.Centroid.Z), floorTolerance);
            if (fallbackLevelCenters.Count == 0)
            {
                foreach (var piece in aerial)
                    piece.Level = 1;
                return;
            }

            // Picks the nearest cluster by absolute Z distance. On a tie the lower cluster wins,
            // because only a strictly smaller distance replaces the best.
            foreach (var piece in aerial)
            {
                int bestIndex = 0;
                double bestDist = double.MaxValue;
                for (int i = 0; i < fallbackLevelCenters.Count; i++)
                {
                    double dz = Math.Abs(piece.Feature.Centroid.Z - fallbackLevelCenters[i]);
                    if (dz < bestDist)
                    {
                        bestDist = dz;
                        bestIndex = i;
                    }
                }

                piece.Level = bestIndex + 1;
            }
        }

        /// <summary>
        /// Groups sorted values where each one is within tolerance of the one before it, not of the
        /// group's first. So 0, 0.15 and 0.30 with tolerance 0.2 form one group averaging 0.15.
        /// Returns the group averages in ascending order, and empty input gives an empty list.
        /// </summary>
        private static List<double> ClusterSortedValues(IEnumerable<double> values, double tolerance)
        {
            var sorted = values.OrderBy(v => v).ToList();
            var clusters = new List<double>();
            if (sorted.Count == 0)
                return clusters;

            var group = new List<double> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                if (Math.Abs(sorted[i] - group[group.Count - 1]) <= tolerance)
                {
                    group.Add(sorted[i]);
                    continue;
                }

                clusters.Add(group.Average());
                group.Clear();
                group.Add(sorted[i]);
            }

            clusters.Add(group.Average());
            return clusters;
        }

        /// <summary>
        /// Seeds next-number counters from existing names. F names raise key "F", and typed names
        /// raise the key made of type plus level, so "P203" and "P207" leave "P2" at 7. Keys ignore
        /// case, but both patterns are case-sensitive, so a name like "p203" is not counted here.
        /// Numbers too large for int fail TryParse and are ignored.
        /// </summary>
        private static Dictionary<string, int> BuildCounters(IReadOnlyCollection<string> existingNames)
        {
            var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawName in existingNames)
            {
                string name = rawName.Trim();

                var fMatch = FoundationNameRegex.Match(name);
                if (fMatch.Success && int.TryParse(fMatch.Groups["corr"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fCorr))
                {
                    int current;
                    counters["F"] = Math.Max(counters.TryGetValue("F", out current) ? current : 0, fCorr);
                    continue;
                }

                var typedMatch = TypedNameRegex.Match(name);
                if (!typedMatch.Success)
                    continue;

                string type = typedMatch.Groups["type"].Value;
                string level = typedMatch.Groups["level"].Value;
                if (!int.TryParse(
                        typedMatch.Groups["corr"].Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int corr))
                {
                    continue;
                }

                string key = type + level;
                int typedCurrent;
                counters[key] = Math.Max(counters.TryGetValue(key, out typedCurrent) ? typedCurrent : 0, corr);
            }

            return counters;
        }

        /// <summary>
        /// Takes the larger of the stored counter and a fresh scan of the name set, adds one, and
        /// steps up until the candidate is not in the set, then stores the number used. Foundations
        /// get "F" and at least two digits, with no level. Other types get type, level and at least
        /// two digits, with a null level counting as 1. With "P2" at 7 the next level-2 column is
        /// "P208", and number 100 on level 1 gives "V1100".
        /// </summary>
        private static string BuildNextName(
            char typeCode,
            int? level,
            IDictionary<string, int> counters,
            ISet<string> existingNames)
        {
            if (typeCode == 'F')
            {
                string key = "F";
                int counter = counters.TryGetValue(key, out var foundationCounter) ? foundationCounter : 0;
                int maxFromName = GetMaxFoundationCorrelation(existingNames);
                int provisional = Math.Max(counter, maxFromName) + 1;

                while (true)
                {
                    string candidate = "F" + provisional.ToString("D2", CultureInfo.InvariantCulture);
                    if (!existingNames.Contains(candidate))
                    {
                        counters[key] = provisional;
                        return candidate;
                    }

                    provisional++;
                }
            }

            level = level ?? 1;
            string typeLevelKey = $"{typeCode}{level.Value}";
            int currentCounter = counters.TryGetValue(typeLevelKey, out int counterValue) ? counterValue : 0;
            int maxForTypeLevel = GetMaxTypedCorrelation(existingNames, typeCode, level.Value);
            int provisionalTyped = Math.Max(currentCounter, maxForTypeLevel) + 1;

            while (true)
            {
                string correlation = provisionalTyped.ToString("D2", CultureInfo.InvariantCulture);
                string candidate = $"{typeCode}{level.Value}{correlation}";

                if (!existingNames.Contains(candidate))
                {
                    counters[typeLevelKey] = provisionalTyped;
                    return candidate;
                }

                provisionalTyped++;
            }
        }

        /// <summary>
        /// Largest number in any trimmed name made of F and digits, or 0 when there is none. Null
        /// entries are treated as empty.
        /// </summary>
        private static int GetMaxFoundationCorrelation(IEnumerable<string> existingNames)
        {
            int maxValue = 0;

            foreach (var existing in existingNames)
            {
                string name = existing?.Trim() ?? string.Empty;
                var match = FoundationNameRegex.Match(name);
                if (!match.Success)
                    continue;

                if (int.TryParse(match.Groups["corr"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int correlation))
                    maxValue = Math.Max(maxValue, correlation);
            }

            return maxValue;
        }

        /// <summary>
        /// Largest all-digit tail of at least two characters after the type and level prefix,
        /// matched without case. The match is a plain prefix, so for V and level 1 the name "V1203"
        /// counts as 203. Likewise "v105" counts as 5 even though BuildCounters skips it.
        /// </summary>
        private static int GetMaxTypedCorrelation(IEnumerable<string> existingNames, char typeCode, int level)
        {
            int maxValue = 0;
            string prefix = $"{typeCode}{level}";

            foreach (var existing in existingNames)
            {
                string name = existing?.Trim() ?? string.Empty;
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                string correlation = name.Substring(prefix.Length);
                if (correlation.Length < 2 || !correlation.All(char.IsDigit))
                    continue;

                if (int.TryParse(correlation, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    maxValue = Math.Max(maxValue, value);
            }

            return maxValue;
        }

        /// <summary>
        /// Highest number used so far with this prefix and level, or 0. The prefix is escaped so
        /// characters such as '-' match literally, and case is ignored. Any digit count is taken
        /// after the level, so with prefix ID and level 1 both "ID105" (5) and "id1105" (105)
        /// count.
        /// </summary>
        private static int BuildManualCounter(IReadOnlyCollection<string> existingNames, string prefix, int level)
        {
            string escapedPrefix = Regex.Escape(prefix);
            var regex = new Regex(
                $"^{escapedPrefix}{level}(?<corr>\\d+)$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

            int maxValue = 0;
            foreach (var existing in existingNames)
            {
                var match = regex.Match(existing.Trim());
                if (match.Success && int.TryParse(match.Groups["corr"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int corr))
                    maxValue = Math.Max(maxValue, corr);
            }

            return maxValue;
        }

        /// <summary>
        /// Advances the caller's counter at least once, then past every name already in the set, so
        /// the counter ends on the number used. Starting from 4 with ID105 taken, it returns ID106
        /// and leaves the counter at 6. Both callers pass case-insensitive sets.
        /// </summary>
        private static string BuildNextManualName(
            string prefix,
            int level,
            ref int counter,
            ISet<string> existingNames)
        {
            string candidate;
            do
            {
                counter++;
                candidate = $"{prefix}{level}" + counter.ToString("D2", CultureInfo.InvariantCulture);
            } while (existingNames.Contains(candidate));

            return candidate;
        }

        /// <summary>
        /// Keeps only letters, digits, '_' and '-', upper-cased with the invariant culture. Blank
        /// input, or input with none of those characters, becomes "ID", and " ab c.1 " becomes
        /// "ABC1".
        /// </summary>
        private static string NormalizeManualPrefix(string prefix)
        {
            string raw = string.IsNullOrWhiteSpace(prefix) ? "ID" : prefix.Trim();
            string normalized = new string(raw.Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray());
            return string.IsNullOrWhiteSpace(normalized) ? "ID" : normalized.ToUpperInvariant();
        }

        /// <summary>
        /// Reading the plugin settings may throw. This getter and the three below return the given
        /// fallback in that case, and also hand it to the store as the default.
        /// </summary>
        private static bool GetSettingBool(string key, bool fallback)
        {
            try
            {
                return NorviLinPlugin.Instance.Settings.GetBool(key, fallback);
            }
            catch
            {
                return fallback;
            }
        }

        private static double GetSettingDouble(string key, double fallback)
        {
            try
            {
                return NorviLinPlugin.Instance.Settings.GetDouble(key, fallback);
            }
            catch
            {
                return fallback;
            }
        }

        private static int GetSettingInt(string key, int fallback)
        {
            try
            {
                return NorviLinPlugin.Instance.Settings.GetInteger(key, fallback);
            }
            catch
            {
                return fallback;
            }
        }

        private static string GetSettingString(string key, string fallback)
        {
            try
            {
                return NorviLinPlugin.Instance.Settings.GetString(key, fallback);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Writes every option of both modes on each run. Values the current mode did not expose
        /// are written back as they were loaded and clamped. Any exception is swallowed, so a
        /// failed save does not stop the renaming.
        /// </summary>
        private static void SaveSettings(
            bool forceName,
            string manualPrefix,
            int manualLevel,
            bool manualUseRoute,
            bool manualReverseRoute,
            double slopePct,
            double wallMinCm,
            double wallMaxCm,
            double foundationBandCm,
            int minFoundations,
            double beamAspectMin,
            double columnAspectMin)
        {
            try
            {
                NorviLinPlugin.Instance.Settings.SetBool(KeyForceName, forceName);
                NorviLinPlugin.Instance.Settings.SetString(KeyManualPrefix, manualPrefix);
                NorviLinPlugin.Instance.Settings.SetInteger(KeyManualLevel, Math.Max(1, manualLevel));
                NorviLinPlugin.Instance.Settings.SetBool(KeyManualUseRoute, manualUseRoute);
                NorviLinPlugin.Instance.Settings.SetBool(KeyManualReverseRoute, manualReverseRoute);
                NorviLinPlugin.Instance.Settings.SetDouble(KeySlabSlopePct, slopePct);
                NorviLinPlugin.Instance.Settings.SetDouble(KeyWallThicknessMinCm, wallMinCm);
                NorviLinPlugin.Instance.Settings.SetDouble(KeyWallThicknessMaxCm, wallMaxCm);
                NorviLinPlugin.Instance.Settings.SetDouble(KeyFoundationBandCm, foundationBandCm);
                NorviLinPlugin.Instance.Settings.SetInteger(KeyMinFoundationCount, minFoundations);
                NorviLinPlugin.Instance.Settings.SetDouble(KeyBeamAspectMin, beamAspectMin);
                NorviLinPlugin.Instance.Settings.SetDouble(KeyColumnAspectMin, columnAspectMin);
            }
            catch
            {
            }
        }
    }
}
