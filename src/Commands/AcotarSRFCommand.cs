/*
 * Adds linear dimensions around selected surfaces, brep faces or polysurfaces. RunCommand loads
 * six persisted values, offers them as command-line options during selection, saves the chosen
 * values and sends every face to ProcessFace. ProcessFace builds a plane at the face's area
 * centroid whose X axis follows the longest outer edge. It takes the face's bounding rectangle in
 * that plane and adds up to three rows of dimensions pushed outward from the rectangle's sides.
 * Row 1 splits each side at inner-loop break points projected onto it, row 2 does the same with
 * outer-loop break points, and row 3 gives each side's full length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
#nullable enable

namespace NorviLin.Commands
{
    [System.Runtime.InteropServices.Guid("97F0A3B1-9C8E-4D23-AF74-2B8E6F7D0E44")]
    public sealed class AcotarSRFCommand : Command
    {
        /// <summary>
        /// Every key shares this prefix, so the six values read at the start of RunCommand and
        /// written by SaveSettings live together in the plugin's settings.
        /// </summary>
        private const string SettingsPrefix = "AcotarSRF";
        private const string KeyFirstOffset = SettingsPrefix + ".DistPrimeraCota";
        private const string KeyRowOffset = SettingsPrefix + ".DistEntreFilas";
        private const string KeyFilterDistance = SettingsPrefix + ".DistanciaFiltro";
        private const string KeyRow1Enabled = SettingsPrefix + ".Fila1";
        private const string KeyRow2Enabled = SettingsPrefix + ".Fila2";
        private const string KeyRow3Enabled = SettingsPrefix + ".Fila3";

        public override string EnglishName => "NorviLinAcotarSRF";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Defaults are given in centimeters and converted to model units; in a millimeter
            // model scale is 10, so the first row sits 150 from the face and each later row 100
            // further out.
            var scale = RhinoMath.UnitScale(UnitSystem.Centimeters, doc.ModelUnitSystem);
            var defaultOffset = scale * 15.0;
            var defaultRowOffset = scale * 10.0;
            var defaultFilterDistance = 0.0;
            // Floored at ZeroTolerance so the offset options below always have a positive lower
            // limit, even if the document tolerance is zero.
            var modelTol = Math.Max(doc.ModelAbsoluteTolerance, RhinoMath.ZeroTolerance);

            var firstOffset = GetSettingDouble(KeyFirstOffset, defaultOffset);
            var rowOffset = GetSettingDouble(KeyRowOffset, defaultRowOffset);
            var filterDistance = Math.Max(0.0, GetSettingDouble(KeyFilterDistance, defaultFilterDistance));
            var row1Enabled = GetSettingBool(KeyRow1Enabled, true);
            var row2Enabled = GetSettingBool(KeyRow2Enabled, true);
            var row3Enabled = GetSettingBool(KeyRow3Enabled, true);

            // A stored value below the lower limit is raised to it before it becomes the option's
            // initial value; the filter may be zero, which selects the automatic per-side
            // thresholds in MapPointsToEdgesInPlane.
            var optFirst = new OptionDouble(Math.Max(modelTol, firstOffset), true, modelTol);
            var optRow = new OptionDouble(Math.Max(modelTol, rowOffset), true, modelTol);
            var optFilter = new OptionDouble(filterDistance, true, 0.0);
            var optRow1 = new OptionToggle(row1Enabled, "No", "Si");
            var optRow2 = new OptionToggle(row2Enabled, "No", "Si");
            var optRow3 = new OptionToggle(row3Enabled, "No", "Si");

            var go = new GetObject();
            go.SetCommandPrompt("Selecciona una superficie o brep");
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
            // Allows picking a single face of a polysurface, which then takes the objRef.Face()
            // branch below; preselected objects are accepted as well.
            go.SubObjectSelect = true;
            go.EnablePreSelect(true, true);
            go.AddOptionDouble("DistPrimeraCota", ref optFirst);
            go.AddOptionDouble("DistEntreFilas", ref optRow);
            go.AddOptionDouble("DistanciaFiltro", ref optFilter);
            go.AddOptionToggle("Fila1", ref optRow1);
            go.AddOptionToggle("Fila2", ref optRow2);
            go.AddOptionToggle("Fila3", ref optRow3);

            while (true)
            {
                // Requires at least one object and sets no upper count.
                var rc = go.GetMultiple(1, 0);
                // Cancel or any other non-success result ends the command with that same result.
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                // Clicking an option only changes its value; the loop then prompts again with the
                // updated options.
                if (rc == GetResult.Option)
                    continue;

                var chosenFirstOffset = optFirst.CurrentValue;
                var chosenRowOffset = optRow.CurrentValue;
                // Filtro nunca negativo
                var chosenFilterDistance = optFilter.CurrentValue <= 0.0 ? 0.0 : optFilter.CurrentValue;
                var chosenRow1 = optRow1.CurrentValue;
                var chosenRow2 = optRow2.CurrentValue;
                var chosenRow3 = optRow3.CurrentValue;

                // Values are saved before any geometry is processed, so they persist even when no
                // dimension ends up being created.
                SaveSettings(chosenFirstOffset, chosenRowOffset, chosenFilterDistance, chosenRow1, chosenRow2, chosenRow3);

                var totalDimensions = 0;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var objRef = go.Object(i);
                    if (objRef is null)
                        continue;

                    // A picked face is dimensioned alone; otherwise a surface is converted to a
                    // brep, because ProcessFace works on BrepFace, and a whole brep contributes
                    // every one of its faces.
                    var brepFace = objRef.Face();
                    if (brepFace is not null)
                    {
                        totalDimensions += ProcessFace(doc, brepFace, chosenFirstOffset, chosenRowOffset, chosenFilterDistance, chosenRow1, chosenRow2, chosenRow3);
                        continue;
                    }

                    var srf = objRef.Surface();
                    if (srf is not null)
                    {
                        var surfaceBrep = srf.ToBrep();
                        if (surfaceBrep is not null)
                        {
                            foreach (var face in surfaceBrep.Faces)
                                totalDimensions += ProcessFace(doc, face, chosenFirstOffset, chosenRowOffset, chosenFilterDistance, chosenRow1, chosenRow2, chosenRow3);
                        }
                        continue;
                    }

                    var brep = objRef.Brep();
                    if (brep is not null)
                    {
                        foreach (var face in brep.Faces)
                            totalDimensions += ProcessFace(doc, face, chosenFirstOffset, chosenRowOffset, chosenFilterDistance, chosenRow1, chosenRow2, chosenRow3);
                    }
                }

                // Redraws only when something was added; returning Nothing tells Rhino that no
                // dimension was created.
                if (totalDimensions > 0)
                    doc.Views.Redraw();

                return totalDimensions > 0 ? Result.Success : Result.Nothing;
            }
        }

        /// <summary>
        /// Any exception while reaching the plugin settings yields the fallback, so the command
        /// still runs with its defaults.
        /// </summary>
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

        /// <summary>
        /// Same fallback rule as GetSettingDouble, applied to the row toggles.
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

        /// <summary>
        /// All six writes share one try block, so a failure partway leaves the earlier writes in
        /// place and skips the rest.
        /// </summary>
        private static void SaveSettings(double firstOffset, double rowOffset, double filterDistance, bool row1Enabled, bool row2Enabled, bool row3Enabled)
        {
            try
            {
                NorviLinPlugin.Instance.Settings.SetDouble(KeyFirstOffset, firstOffset);
                NorviLinPlugin.Instance.Settings.SetDouble(KeyRowOffset, rowOffset);
                NorviLinPlugin.Instance.Settings.SetDouble(KeyFilterDistance, filterDistance);
                NorviLinPlugin.Instance.Settings.SetBool(KeyRow1Enabled, row1Enabled);
                NorviLinPlugin.Instance.Settings.SetBool(KeyRow2Enabled, row2Enabled);
                NorviLinPlugin.Instance.Settings.SetBool(KeyRow3Enabled, row3Enabled);
            }
            catch
            {
                // Keep defaults when settings are unavailable.
            }
        }

        /// <summary>
        /// Returns how many dimensions were added for one face, or zero when no plane or outer loop
        /// is found. Enabled rows are stacked outward without gaps: with first offset 15 and row
        /// spacing 10, three rows sit at 15, 25 and 35, but with row 1 off, rows 2 and 3 sit at 15
        /// and 25.
        /// </summary>
        private static int ProcessFace(RhinoDoc doc,
            BrepFace face,
            double firstOffset,
            double rowOffset,
            double filterOverride,
            bool row1Enabled,
            bool row2Enabled,
            bool row3Enabled)
        {
            if (!TryGetOrientedPlane(doc, face, out var plane, out var centroid))
                return 0;

            var outerLoop = face.Loops.FirstOrDefault(loop => loop.LoopType == BrepLoopType.Outer);
            if (outerLoop is null)
                return 0;

            var outerPoints = GetLoopDiscontinuities(outerLoop, doc.ModelAbsoluteTolerance);
            var innerPoints = new List<Point3d>();

            foreach (var loop in face.Loops)
            {
                if (loop.LoopType == BrepLoopType.Inner)
                    innerPoints.AddRange(GetLoopDiscontinuities(loop, doc.ModelAbsoluteTolerance));
            }

            // Row 1 uses only inner-loop points, so on a face without holes it gets just one
            // full-length dimension per side.
            var rowPoints = new List<Point3d>();
            rowPoints.AddRange(innerPoints);

            var nextOffset = firstOffset;
            var rowOffset1 = 0.0;
            var rowOffset2 = 0.0;
            var rowOffset3 = 0.0;

            if (row1Enabled)
            {
                rowOffset1 = nextOffset;
                nextOffset += rowOffset;
            }
            if (row2Enabled)
            {
                rowOffset2 = nextOffset;
                nextOffset += rowOffset;
            }
            if (row3Enabled)
            {
                rowOffset3 = nextOffset;
            }

            // One rectangle is shared by all rows, so every row is laid along the same four sides.
            var baseBox = GetFaceBoundingBoxInPlane(face, plane);

            var created = 0;
            if (row1Enabled)
                created += BuildRowDimensions(doc, plane, centroid, baseBox, rowOffset1, rowPoints, filterOverride, doc.ModelAbsoluteTolerance);
            if (row2Enabled)
                created += BuildRowDimensions(doc, plane, centroid, baseBox, rowOffset2, outerPoints, filterOverride, doc.ModelAbsoluteTolerance);
            if (row3Enabled)
                created += BuildRow3Dimensions(doc, plane, baseBox, centroid, rowOffset3, doc.ModelAbsoluteTolerance);

            return created;
        }

        /// <summary>
        /// Takes the area centroid first, then a plane from the face: the exact plane for a planar
        /// face, otherwise the surface frame at parameters 0.5, 0.5. When a longest outer-edge
        /// direction exists, the plane is rebuilt at the centroid with X along it and Y as normal
        /// cross X, which keeps the original normal. If that direction is missing it still returns
        /// true with the unrotated plane, whose origin is then not moved to the centroid.
        /// </summary>
        private static bool TryGetOrientedPlane(RhinoDoc doc, BrepFace face, out Plane plane, out Point3d centroid)
        {
            plane = Plane.Unset;
            centroid = Point3d.Unset;

            var areaProps = AreaMassProperties.Compute(face);
            if (areaProps is null)
                return false;

            centroid = areaProps.Centroid;
            if (!face.TryGetPlane(out plane, doc.ModelAbsoluteTolerance) &&
                !face.FrameAt(0.5, 0.5, out plane))
                return false;

            var outerLoop = face.Loops.FirstOrDefault(loop => loop.LoopType == BrepLoopType.Outer);
            if (outerLoop is null)
                return true;

            var xAxis = GetLongestLoopDirection(outerLoop, plane.Normal);
            if (xAxis.IsTiny())
                return true;

            if (!xAxis.Unitize())
                return true;

            var yAxis = Vector3d.CrossProduct(plane.Normal, xAxis);
            if (!yAxis.Unitize())
                return true;

            plane = new Plane(centroid, xAxis, yAxis);
            return true;
        }

        /// <summary>
        /// Picks the longest edge of the loop whose tangent at its mid-domain survives projection
        /// onto the plane; for a curved edge only that one tangent counts. Returns Vector3d.Unset
        /// when no edge qualifies.
        /// </summary>
        private static Vector3d GetLongestLoopDirection(BrepLoop loop, Vector3d normal)
        {
            double bestLength = -1.0;
            var bestDir = Vector3d.Unset;

            foreach (var trim in loop.Trims)
            {
                var curve = trim.Edge?.DuplicateCurve();
                if (curve is null)
                    continue;

                var length = curve.GetLength();
                if (length <= bestLength)
                    continue;

                var tangent = curve.TangentAt(curve.Domain.Mid);
                if (tangent.IsTiny())
                    continue;

                // Removes the component along the unit normal (dot product times normal), leaving
                // only the in-plane direction.
                tangent = tangent - normal * Vector3d.Multiply(tangent, normal);
                if (tangent.IsTiny())
                    continue;

                bestLength = length;
                bestDir = tangent;
            }

            return bestDir;
        }

        /// <summary>
        /// Copies the face, moves it from the face plane to world XY and takes the accurate
        /// bounding box, so Min and Max are in the plane's local X and Y coordinates rather than
        /// world ones.
        /// </summary>
        private static BoundingBox GetFaceBoundingBoxInPlane(BrepFace face, Plane plane)
        {
            var geometry = face.DuplicateFace(false);
            var xform = Transform.PlaneToPlane(plane, Plane.WorldXY);
            geometry.Transform(xform);
            return geometry.GetBoundingBox(true);
        }

        /// <summary>
        /// Collects each edge's start and end plus every G1 break between them, in world
        /// coordinates, dropping any point within tol of one already kept.
        /// </summary>
        private static List<Point3d> GetLoopDiscontinuities(BrepLoop loop, double tol)
        {
            var points = new List<Point3d>();

            foreach (var trim in loop.Trims)
            {
                var curve = trim.Edge?.DuplicateCurve();
                if (curve is null)
                    continue;

                AddUnique(points, curve.PointAtStart, tol);
                AddUnique(points, curve.PointAtEnd, tol);

                var t0 = curve.Domain.T0;
                var t1 = curve.Domain.T1;
                var t = t0;
                // Each found break becomes the new search start, so the loop walks forward until
                // no break remains before t1.
                while (curve.GetNextDiscontinuity(Continuity.G1_continuous, t, t1, out var next))
                {
                    var actual = curve.PointAt(next);
                    AddUnique(points, actual, tol);
                    t = next;
                }
            }

            return points;
        }

        /// <summary>
        /// For each of the four rectangle sides, gathers the points mapped to that side plus its
        /// two ends, sorts them by parameter along the side and dimensions each consecutive pair.
        /// Example: a side 100 long with projected points at 30 and 70 gets three dimensions of 30,
        /// 40 and 30.
        /// </summary>
        private static int BuildRowDimensions(RhinoDoc doc,
            Plane plane,
            Point3d centroid,
            BoundingBox baseBox,
            double offset,
            List<Point3d> sourcePoints,
            double filterOverride,
            double tol)
        {
            var edges = BuildBaseEdges(plane, baseBox, centroid);
            var edgePoints = MapPointsToEdgesInPlane(plane, baseBox, sourcePoints, centroid, filterOverride, tol);

            var created = 0;
            for (int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
            {
                var edge = edges[edgeIndex].Edge;
                var points = new List<Point3d>();
                if (edgePoints.TryGetValue(edgeIndex, out var pts))
                {
                    foreach (var p in pts)
                        AddUnique(points, p, tol);
                }

                AddUnique(points, edge.PointAtStart, tol);
                AddUnique(points, edge.PointAtEnd, tol);

                var ordered = points
                    .Select(pt => new { Pt = pt, T = GetEdgeParameter(edge, pt) })
                    .OrderBy(item => item.T)
                    .ToList();

                for (int i = 0; i < ordered.Count - 1; i++)
                {
                    var p0 = ordered[i].Pt;
                    var p1 = ordered[i + 1].Pt;
                    // Coincident neighbours would produce a zero-length dimension, so they are
                    // skipped.
                    if (p0.DistanceTo(p1) <= tol)
                        continue;

                    var lineNormal = edges[edgeIndex].Normal;
                    // The normal is unit length, so an offset that is not positive leaves the
                    // dimension line one unit outside the side.
                    if (offset > 0.0)
                        lineNormal *= offset;

                    // The dimension line passes through the segment midpoint pushed outward by the
                    // row offset.
                    var linePoint = (p0 + p1) * 0.5 + lineNormal;

                    var dim = CreateEdgeDimension(
                        doc,
                        plane,
                        edge,
                        p0,
                        p1,
                        linePoint);

                    if (dim is null || ShouldSkipZeroDimension(dim, tol))
                        continue;

                    doc.Objects.AddLinearDimension(dim);
                    created++;
                }
            }

            return created;
        }

        /// <summary>
        /// Adds one full-length dimension per rectangle side, so opposite sides show the same width
        /// or height.
        /// </summary>
        private static int BuildRow3Dimensions(RhinoDoc doc,
            Plane plane,
            BoundingBox baseBox,
            Point3d centroid,
            double offset,
            double tol)
        {
            var edges = BuildBaseEdges(plane, baseBox, centroid);
            var created = 0;

            foreach (var edgeInfo in edges)
            {
                var edge = edgeInfo.Edge;
                var p0 = edge.PointAtStart;
                var p1 = edge.PointAtEnd;

                if (p0.DistanceTo(p1) <= tol)
                    continue;

                var lineNormal = edgeInfo.Normal;
                if (offset > 0.0)
                    lineNormal *= offset;

                var linePoint = (p0 + p1) * 0.5 + lineNormal;

                var dim = CreateEdgeDimension(
                    doc,
                    plane,
                    edge,
                    p0,
                    p1,
                    linePoint);

                if (dim is null || ShouldSkipZeroDimension(dim, tol))
                    continue;

                doc.Objects.AddLinearDimension(dim);
                created++;
            }

            return created;
        }

        /// <summary>
        /// Builds the four sides of the bounding rectangle in the face plane, each with an outward
        /// unit normal; the box's Z extent is ignored, so the rectangle lies on the plane itself.
        /// </summary>
        private static List<EdgeInfo> BuildBaseEdges(Plane plane, BoundingBox baseBox, Point3d centroid)
        {
            var rect = new Rectangle3d(Plane.WorldXY, baseBox.Min, baseBox.Max);
            // The closed polyline repeats its first corner, giving five points, so pts[i + 1] is
            // valid for i = 3.
            var pts = rect.ToPolyline().ToArray();

            // Pasaremos del plano local (bounding box) al plano real de la cara
            var toReal = Transform.PlaneToPlane(Plane.WorldXY, plane);

            // MapPointsToEdgesInPlane uses the same side indices 0 to 3, so both methods must keep
            // this order in step.
            var edges = new List<EdgeInfo>(4);

            // Normales "naturales" del bounding-box en mi convención:
            // 0: Sur, 1: Este, 2: Norte, 3: Oeste
            var naturalNormals = new[]
            {
                new Vector3d(0.0, -1.0, 0.0),
                new Vector3d(1.0, 0.0, 0.0),
                new Vector3d(0.0, 1.0, 0.0),
                new Vector3d(-1.0, 0.0, 0.0),
            };

            for (int i = 0; i < 4; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];

                a.Transform(toReal);
                b.Transform(toReal);

                // Normal en el plano real, usando los ejes de la UCS de la cara
                var normal = plane.XAxis * naturalNormals[i].X + plane.YAxis * naturalNormals[i].Y;
                // If the combined axis direction cannot be unitized, the plane normal becomes the
                // offset direction instead.
                if (!normal.Unitize())
                {
                    normal = plane.Normal;
                }

                var mid = 0.5 * (a + b);
                var toCentroid = centroid - mid;

                // Garantizar que la normal apunta hacia fuera de la cara
                if (normal * toCentroid > 0.0)
                    normal = -normal;

                // Index matches the position in the list, which BuildRowDimensions uses to look up
                // mapped points.
                edges.Add(new EdgeInfo(i, new LineCurve(a, b), normal));
            }

            return edges;
        }

        /// <summary>
        /// Assigns each point, in local coordinates, to the nearer of the bottom and top sides and
        /// to the nearer of the left and right sides, and keeps each assignment only within that
        /// side's threshold; a kept point is projected onto the side, so one point can feed two
        /// sides. Example: box 0..100 by 0..60, centroid (50, 30) and filter 0 give thresholds 30,
        /// 50, 30, 50; point (20, 10) lands at (20, 0) on side 0 and at (0, 10) on side 3.
        /// </summary>
        private static Dictionary<int, List<Point3d>> MapPointsToEdgesInPlane(
        Plane plane,
        BoundingBox baseBox,
        IEnumerable<Point3d> points,
        Point3d centroid,
        double filterOverride,
        double tol)
        {
            var map = new Dictionary<int, List<Point3d>>();

            // 1) Llevar los puntos y el centroide al plano local de la cara
            var toLocal = Transform.PlaneToPlane(plane, Plane.WorldXY);
            // Projected points are converted back to world coordinates so they can be compared
            // with the side curves from BuildBaseEdges.
            var fromLocal = Transform.PlaneToPlane(Plane.WorldXY, plane);

            var centroidLocal = centroid;
            centroidLocal.Transform(toLocal);

            // 2) Trabajamos con un rectángulo AABB en 2D (XY) en el plano local
            var xMin = baseBox.Min.X;
            var yMin = baseBox.Min.Y;
            var xMax = baseBox.Max.X;
            var yMax = baseBox.Max.Y;

            // Umbrales de proximidad para considerar que un punto “pertenece” a cada canto
            // Si mandan un valor > 0 en el diálogo, usamos ese valor; si no, el cálculo automático
            var distThresholds = new[]
            {
                filterOverride > 0.0 ? filterOverride : Math.Abs(centroidLocal.Y - yMin),
                filterOverride > 0.0 ? filterOverride : Math.Abs(xMax - centroidLocal.X),
                filterOverride > 0.0 ? filterOverride : Math.Abs(yMax - centroidLocal.Y),
                filterOverride > 0.0 ? filterOverride : Math.Abs(centroidLocal.X - xMin),
            };

            // With the automatic thresholds a point is kept for a side only if it is no farther
            // from that side than the centroid is, plus tol.
            foreach (var p in points)
            {
                // Punto en coordenadas locales de la cara
                var pLocal = p;
                pLocal.Transform(toLocal);

                // 3) Distancia mínima de ese punto a los cuatro topes del AABB en XY
                var distSouth = Math.Abs(pLocal.Y - yMin); // hasta el canto sur
                var distNorth = Math.Abs(yMax - pLocal.Y);
                var distWest = Math.Abs(pLocal.X - xMin); // hasta el canto oeste
                var distEast = Math.Abs(xMax - pLocal.X);

                // 4) Norte–Sur → puede corresponder al canto 0 o al 2
                var nsEdge = (distSouth <= distNorth) ? 0 : 2;
                // Ties go to side 0 here and to side 1 below, so a point exactly midway is still
                // mapped once per direction.
                var nsDist = Math.Min(distSouth, distNorth);

                if (nsDist <= distThresholds[nsEdge] + tol)
                {
                    // Miramos cuál de los dos cantos
                    var yLevel = (nsEdge == 0) ? yMin : yMax;

                    // Proyectamos el punto sobre la línea horizontal que define ese canto
                    var q0Local = new Point3d(pLocal.X, yLevel, 0.0);
                    // The projection sets local Z to 0, so mapped points are flattened onto the
                    // face plane.
                    var q0 = q0Local;
                    q0.Transform(fromLocal);

                    if (!map.TryGetValue(nsEdge, out var list0))
                    {
                        list0 = new List<Point3d>();
                        map[nsEdge] = list0;
                    }

                    AddUnique(list0, q0, tol);
                }

                // 5) Este–Oeste → puede corresponder al canto 1 o al 3
                var ewEdge = (distEast <= distWest) ? 1 : 3;
                var ewDist = Math.Min(distEast, distWest);

                if (ewDist <= distThresholds[ewEdge] + tol)
                {
                    // Cuál de los dos cantos verticales (East / West)
                    var xLevel = (ewEdge == 1) ? xMax : xMin;

                    // Proyectamos el punto sobre la línea vertical que define ese canto
                    var q1Local = new Point3d(xLevel, pLocal.Y, 0.0);
                    var q1 = q1Local;
                    q1.Transform(fromLocal);

                    if (!map.TryGetValue(ewEdge, out var list1))
                    {
                        list1 = new List<Point3d>();
                        map[ewEdge] = list1;
                    }

                    AddUnique(list1, q1, tol);
                }
            }

            return map;
        }

        /// <summary>
        /// Used only as a sort key; a failed ClosestPoint places the point at parameter 0, the
        /// start of the side.
        /// </summary>
        private static double GetEdgeParameter(LineCurve edge, Point3d point)
        {
            return edge.ClosestPoint(point, out var t) ? t : 0.0;
        }

        /// <summary>
        /// Linear scan where the first point kept wins, so insertion order decides which of two
        /// close points remains.
        /// </summary>
        private static void AddUnique(List<Point3d> points, Point3d candidate, double tol)
        {
            foreach (var existing in points)
            {
                if (existing.DistanceTo(candidate) <= tol)
                    return;
            }

            points.Add(candidate);
        }

        /// <summary>
        /// Creates a rotated dimension in the face plane whose angle, measured from the plane X
        /// axis about the normal, matches the side direction, so the dimension line runs parallel
        /// to the side. Returns null for a zero-length side.
        /// </summary>
        private static LinearDimension? CreateEdgeDimension(
        RhinoDoc doc,
        Plane plane,
        LineCurve edge,
        Point3d p0,
        Point3d p1,
        Point3d linePoint)
        {
            var dir = edge.Line.Direction;
            if (!dir.Unitize())
                return null;

            var dimStyle = doc.DimStyles.Current;
            var angle = Vector3d.VectorAngle(plane.XAxis, dir, plane.Normal);

            return LinearDimension.Create(
                AnnotationType.Rotated,
                dimStyle,
                plane,
                plane.XAxis,
                p0,
                p1,
                linePoint,
                angle);
        }

        /// <summary>
        /// Also skips dimensions that would read as zero after rounding. Example: LengthRoundoff
        /// 0.5 gives a threshold of 0.25; with no roundoff and LengthResolution 2 it is 0.005; the
        /// larger of that and tol decides.
        /// </summary>
        private static bool ShouldSkipZeroDimension(LinearDimension dim, double tol)
        {
            var abs = Math.Abs(dim.NumericValue);
            if (abs <= tol)
                return true;

            // Si la cota es demasiado corta y quedaría en cero debido al redondeo,
            // preferimos no dibujarla.
            var visualAccuracyThreshold = dim.LengthRoundoff > RhinoMath.ZeroTolerance
                ? dim.LengthRoundoff * 0.5
                : 0.5 * Math.Pow(10.0, -Math.Max(0, dim.LengthResolution));
            return abs < Math.Max(tol, visualAccuracyThreshold);
        }

        /// <summary>
        /// Holds one rectangle side and its outward unit normal as produced by BuildBaseEdges.
        /// </summary>
        private readonly struct EdgeInfo
        {
            public EdgeInfo(int index, LineCurve edge, Vector3d normal)
            {
                Index = index;
                Edge = edge;
                Normal = normal;
            }

            public int Index { get; }
            public LineCurve Edge { get; }
            public Vector3d Normal { get; }
        }
    }
}
