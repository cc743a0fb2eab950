/*
 * Assigns candidate objects to the closed container breps that enclose them and turns the results
 * into DataTables. For one candidate kind, ComputeInsMatches gives each container an oriented
 * frame, kept in _insContainerCache by id and runtime serial, and indexes candidate boxes in an
 * RTree. It then narrows each container's hits through world-box, oriented-box and point-in-box
 * checks before the exact brep inside test. ComputeArmMatches tests every candidate against every
 * container directly, sampling curves along their length. Both return container id → candidate
 * name (case-insensitive) → matched ids. The oriented frame comes from the container's largest
 * face, with a principal-axis fit of its points as fallback.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Filters in four stages, each cheaper than the next: RTree over world boxes, overlap of
        /// oriented boxes, candidate point inside the oriented box, then the exact brep test. Only
        /// candidates that pass every stage are recorded. A candidate may be recorded under several
        /// containers, since each container is searched on its own.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, List<Guid>>> ComputeInsMatches(
            RhinoDoc doc,
            IEnumerable<InsContainer> containers,
            IReadOnlyList<InsCandidate> candidates,
            CancellationToken cancellationToken,
            IProgress<InsMatchProgress>? progress)
        {
            var matches = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            // Tolerance is at least one millimetre in model units. In a millimetre model with
            // absolute tolerance 0.01, UnitScale gives 1, so the tolerance becomes 1. In a metre
            // model with tolerance 0.001, both values are 0.001.
            var tolerance = Math.Max(doc.ModelAbsoluteTolerance, RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem));
            var orientedBounds = new Dictionary<Guid, OrientedContainerBounds>();
            var containerList = containers as List<InsContainer> ?? containers.ToList();
            foreach (var container in containerList)
            {
                // Every container gets an entry, even one that ends up with no matches. Names are
                // compared ignoring case, so "Door" and "DOOR" share one list.
                matches[container.Id] = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
                // This loop must run before the matching loop, which reads
                // _insContainerCache[container.Id] directly and relies on each entry existing.
                var cache = GetOrCreateInsContainerCache(doc, container);
                orientedBounds[container.Id] = cache.Bounds;
            }

            var candidateList = candidates as List<InsCandidate> ?? candidates.ToList();
            // The RTree stores each candidate's list index as its id, so search hits map straight
            // back into candidateList.
            var worldTree = new RTree();
            for (int i = 0; i < candidateList.Count; i++)
            {
                var box = candidateList[i].WorldBox;
                if (!box.IsValid)
                {
                    // A candidate with no valid box is indexed as a zero-size box at its point, so
                    // it can still be found.
                    var pointBox = new BoundingBox(candidateList[i].Point, candidateList[i].Point);
                    worldTree.Insert(pointBox, i);
                }
                else
                {
                    worldTree.Insert(box, i);
                }
            }

            var candidateCount = candidateList.Count;
            var containerCount = containerList.Count;
            int totalCandidatesAfterRTree = 0;
            int totalCandidatesAfterObb = 0;
            int totalInside = 0;
            int containersProcessed = 0;
            var progressStopwatch = Stopwatch.StartNew();

            foreach (var container in containerList)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var bounds = orientedBounds[container.Id];
                var containerMeshes = _insContainerCache[container.Id].Meshes;
                var localBox = bounds.LocalBox;
                // Both boxes are grown by the tolerance so that candidates touching the container
                // boundary are not dropped by the coarse checks.
                localBox.Inflate(tolerance);
                var worldBox = bounds.WorldBox;
                worldBox.Inflate(tolerance);

                var rtreeIndices = new List<int>();
                worldTree.Search(worldBox, (sender, args) => rtreeIndices.Add(args.Id));
                totalCandidatesAfterRTree += rtreeIndices.Count;

                foreach (var idx in rtreeIndices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var candidate = candidateList[idx];
                    // The candidate's world box is mapped into the container frame by its eight
                    // corners. The result can be larger than the true box, so this check only
                    // rejects clear misses.
                    var candidateBox = candidate.WorldBox.IsValid
                        ? TransformBoundingBox(candidate.WorldBox, bounds.ToLocal)
                        : TransformBoundingBox(new BoundingBox(candidate.Point, candidate.Point), bounds.ToLocal);

                    if (!candidateBox.IsValid || !BoundingBoxesIntersect(localBox, candidateBox))
                    {
                        continue;
                    }

                    totalCandidatesAfterObb++;

                    var candidatePointLocal = candidate.Point;
                    candidatePointLocal.Transform(bounds.ToLocal);
                    // Only the candidate's point decides containment; the box checks above just
                    // prune.
                    if (!localBox.Contains(candidatePointLocal))
                    {
                        continue;
                    }

                    if (!IsPointInsideContainer(container.Brep, candidate.Point, tolerance, containerMeshes))
                    {
                        continue;
                    }

                    totalInside++;

                    var containerMatches = matches[container.Id];
                    if (!containerMatches.TryGetValue(candidate.Name, out var ids))
                    {
                        ids = new List<Guid>();
                        containerMatches[candidate.Name] = ids;
                    }

                    ids.Add(candidate.Id);
                }

                containersProcessed++;
                // Progress is reported at most about every 500 ms, and always after the last
                // container. The counters are running totals across all containers processed so
                // far.
                if (progress != null
                    && (progressStopwatch.ElapsedMilliseconds >= 500 || containersProcessed == containerCount))
                {
                    progress.Report(new InsMatchProgress
                    {
                        ContainersProcessed = containersProcessed,
                        ContainersTotal = containerCount,
                        CandidatesTotal = candidateCount,
                        CandidatesAfterRTree = totalCandidatesAfterRTree,
                        CandidatesAfterObb = totalCandidatesAfterObb,
                        InsideHits = totalInside
                    });
                    progressStopwatch.Restart();
                }
            }

            return matches;
        }

        /// <summary>
        /// Reuses the cached bounds when the container's runtime serial is unchanged. Otherwise it
        /// rebuilds the entry and overwrites the old one under the same id.
        /// </summary>
        private InsContainerCache GetOrCreateInsContainerCache(RhinoDoc doc, InsContainer container)
        {
            if (_insContainerCache.TryGetValue(container.Id, out var cache) && cache.RuntimeSerial == container.RuntimeSerial)
            {
                return cache;
            }

            var meshes = Array.Empty<Mesh>();
            var orientedBounds = BuildOrientedContainerBounds(container.Brep, meshes);
            var created = new InsContainerCache(meshes, orientedBounds, container.RuntimeSerial);
            _insContainerCache[container.Id] = created;
            return created;
        }

        /// <summary>
        /// Drops every cached container entry, so the next lookup rebuilds bounds for each
        /// container.
        /// </summary>
        private void InvalidateInsContainerCache()
        {
            _insContainerCache.Clear();
        }

        /// <summary>
        /// The container plane is chosen in this order: largest face, then principal axes of the
        /// brep points, then a world-aligned plane at the bounding-box centre. toLocal maps that
        /// plane onto WorldXY, so the local box is an oriented box of the container. The world box
        /// is the axis-aligned box around its eight rotated corners.
        /// </summary>
        private static OrientedContainerBounds BuildOrientedContainerBounds(Brep brep, Mesh[] meshes)
        {
            var points = CollectBrepPoints(brep, meshes);
            // The tolerance comes from the active document rather than a passed one; with no
            // active document it falls back to millimetres and a zero absolute tolerance.
            var tol = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.0, RhinoMath.UnitScale(UnitSystem.Millimeters, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Millimeters));

            Plane containerPlane;
            if (TryGetContainerPlaneFromLargestFace(brep, tol, out var largestFacePlane))
            {
                containerPlane = largestFacePlane;
            }
            else
            {
                if (!TryGetPrincipalPlane(points, out var fallbackPlane))
                {
                    var box = brep.GetBoundingBox(true);
                    fallbackPlane = new Plane(box.Center, Vector3d.XAxis, Vector3d.YAxis);
                }

                containerPlane = fallbackPlane;
            }

            var toLocal = Transform.PlaneToPlane(containerPlane, Plane.WorldXY);
            var localBox = ComputeBoundingBox(points, toLocal);
            var worldBox = ComputeWorldBoundingBox(localBox, containerPlane);
            return new OrientedContainerBounds(containerPlane, toLocal, localBox, worldBox);
        }

        /// <summary>
        /// Brep vertices come first. Mesh vertices are added only when fewer than 12 vertices
        /// exist; a plain box brep has 8, so it would take them. If still empty, the bounding-box
        /// centre is used so later steps always have at least one point.
        /// </summary>
        private static List<Point3d> CollectBrepPoints(Brep brep, Mesh[] meshes)
        {
            var points = new List<Point3d>();
            foreach (var vertex in brep.Vertices)
            {
                points.Add(vertex.Location);
            }

            if (points.Count < 12)
            {
                foreach (var mesh in meshes)
                {
                    if (mesh != null)
                    {
                        points.AddRange(mesh.Vertices.ToPoint3dArray());
                    }
                }
            }

            if (points.Count == 0)
            {
                points.Add(brep.GetBoundingBox(true).Center);
            }

            return points;
        }

        /// <summary>
        /// Unions each point after mapping it into the local frame. With no points the result stays
        /// BoundingBox.Empty, which is invalid.
        /// </summary>
        private static BoundingBox ComputeBoundingBox(IReadOnlyList<Point3d> points, Transform toLocal)
        {
            var box = BoundingBox.Empty;
            foreach (var point in points)
            {
                var p = point;
                p.Transform(toLocal);
                box.Union(p);
            }

            return box;
        }

        private static BoundingBox ComputeWorldBoundingBox(BoundingBox localBox, Plane plane)
        {
            // This is the inverse of toLocal: it maps WorldXY back onto the container plane.
            var fromLocal = Transform.PlaneToPlane(Plane.WorldXY, plane);
            var corners = localBox.GetCorners();
            var worldCorners = new Point3d[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                var pt = corners[i];
                pt.Transform(fromLocal);
                worldCorners[i] = pt;
            }

            return new BoundingBox(worldCorners);
        }

        /// <summary>
        /// Invalid boxes yield BoundingBox.Empty, which BoundingBoxesIntersect then treats as no
        /// overlap. Valid boxes are rebuilt from their eight transformed corners.
        /// </summary>
        private static BoundingBox TransformBoundingBox(BoundingBox box, Transform transform)
        {
            if (!box.IsValid)
            {
                return BoundingBox.Empty;
            }

            var corners = box.GetCorners();
            var transformed = new Point3d[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                var pt = corners[i];
                pt.Transform(transform);
                transformed[i] = pt;
            }

            return new BoundingBox(transformed);
        }

        /// <summary>
        /// Unions the boxes of all defined objects that have geometry, and returns
        /// BoundingBox.Empty when there are none.
        /// </summary>
        private static BoundingBox GetInstanceDefinitionBox(InstanceDefinition definition)
        {
            var result = BoundingBox.Empty;
            var objects = definition.GetObjects();
            foreach (var obj in objects)
            {
                if (obj?.Geometry == null)
                {
                    continue;
                }

                var box = obj.Geometry.GetBoundingBox(true);
                result.Union(box);
            }

            return result;
        }

        /// <summary>
        /// The comparisons are inclusive on every axis, so boxes that only touch count as
        /// intersecting.
        /// </summary>
        private static bool BoundingBoxesIntersect(BoundingBox left, BoundingBox right)
        {
            if (!left.IsValid || !right.IsValid)
            {
                return false;
            }

            return left.Min.X <= right.Max.X
                && left.Max.X >= right.Min.X
                && left.Min.Y <= right.Max.Y
                && left.Max.Y >= right.Min.Y
                && left.Min.Z <= right.Max.Z
                && left.Max.Z >= right.Min.Z;
        }

        /// <summary>
        /// Fits a plane through the point cloud's centroid, with X along the direction of greatest
        /// spread and Y along the next. It needs at least three points. Z is X×Y, and Y is then
        /// recomputed as Z×X so the three axes are exactly orthogonal.
        /// </summary>
        private static bool TryGetPrincipalPlane(IReadOnlyList<Point3d> points, out Plane plane)
        {
            plane = Plane.WorldXY;
            if (points.Count < 3)
            {
                return false;
            }

            var centroid = new Point3d(
                points.Average(p => p.X),
                points.Average(p => p.Y),
                points.Average(p => p.Z));

            var covariance = ComputeCovariance(points, centroid);
            if (!TryComputeEigenVectors(covariance, out var eigenVectors, out var eigenValues))
            {
                return false;
            }

            // The eigenvalue indices are sorted largest first, so order[0] picks the axis of
            // greatest variance.
            var order = new[] { 0, 1, 2 }
                .OrderByDescending(i => eigenValues[i])
                .ToArray();

            var xAxis = eigenVectors[order[0]];
            var yAxis = eigenVectors[order[1]];

            if (!xAxis.Unitize())
            {
                return false;
            }

            if (!yAxis.Unitize())
            {
                return false;
            }

            var zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            if (!zAxis.Unitize())
            {
                return false;
            }

            yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            if (!yAxis.Unitize())
            {
                return false;
            }

            plane = new Plane(centroid, xAxis, yAxis);
            return true;
        }

        /// <summary>
        /// Builds the plane of the largest face, placed at that face's area centroid, with X turned
        /// to follow the face's longest outer edge. If no edge direction can be used, the face
        /// plane's own axes are kept and only the origin moves. The method returns false only when
        /// no face has area properties or no plane or frame can be found.
        /// </summary>
        private static bool TryGetContainerPlaneFromLargestFace(Brep brep, double tol, out Plane plane)
        {
            plane = Plane.WorldXY;
            if (brep.Faces == null || brep.Faces.Count == 0)
            {
                return false;
            }

            BrepFace? largestFace = null;
            double largestArea = -1.0;

            foreach (var face in brep.Faces)
            {
                var mass = AreaMassProperties.Compute(face);
                if (mass == null)
                {
                    continue;
                }

                var area = mass.Area;
                // The strict comparison means the first face keeps the lead when two faces tie on
                // area.
                if (area > largestArea)
                {
                    largestArea = area;
                    largestFace = face;
                }
            }

            if (largestFace == null)
            {
                return false;
            }

            var faceMass = AreaMassProperties.Compute(largestFace);
            if (faceMass == null)
            {
                return false;
            }

            var centroid = faceMass.Centroid;
            // A non-planar face gets the frame at surface parameters (0.5, 0.5) instead.
            if (!largestFace.TryGetPlane(out plane, tol))
            {
                if (!largestFace.FrameAt(0.5, 0.5, out plane))
                {
                    return false;
                }
            }

            var outerLoop = largestFace.Loops?.FirstOrDefault(loop => loop.LoopType == BrepLoopType.Outer);
            if (outerLoop == null)
            {
                plane.Origin = centroid;
                return true;
            }

            var direction = GetLongestLoopDirection(outerLoop, plane.Normal);
            if (direction.IsTiny())
            {
                plane.Origin = centroid;
                return true;
            }

            var xAxis = direction;
            if (!xAxis.Unitize())
            {
                plane.Origin = centroid;
                return true;
            }

            var yAxis = Vector3d.CrossProduct(plane.Normal, xAxis);
            if (!yAxis.Unitize())
            {
                plane.Origin = centroid;
                return true;
            }

            plane = new Plane(centroid, xAxis, yAxis);
            return true;
        }

        /// <summary>
        /// Returns the mid-domain tangent of the longest edge in the loop, with its component along
        /// the normal removed so it lies in the face plane. Edges whose tangent or projected
        /// tangent is tiny are skipped. If no edge qualifies, Vector3d.Unset is returned.
        /// </summary>
        private static Vector3d GetLongestLoopDirection(BrepLoop loop, Vector3d normal)
        {
            double bestLength = -1.0;
            var bestDirection = Vector3d.Unset;

            foreach (var trim in loop.Trims)
            {
                var curve = trim.Edge?.DuplicateCurve();
                if (curve == null)
                {
                    continue;
                }

                double length = curve.GetLength();
                if (length <= bestLength)
                {
                    continue;
                }

                var direction = curve.TangentAt(curve.Domain.Mid);
                if (direction.IsTiny())
                {
                    continue;
                }

                // This subtracts the projection onto the normal, which assumes the normal is unit
                // length; a plane's Normal is.
                direction -= normal * Vector3d.Multiply(direction, normal);
                if (direction.IsTiny())
                {
                    continue;
                }

                bestLength = length;
                bestDirection = direction;
            }

            return bestDirection;
        }

        /// <summary>
        /// Builds the population covariance of the points around the centroid, dividing by N. For
        /// example, points (0,0,0) and (2,0,0) around centroid (1,0,0) give a [0,0] entry of
        /// (1+1)/2 = 1. Max(1, count) avoids dividing by zero on an empty list.
        /// </summary>
        private static double[,] ComputeCovariance(IReadOnlyList<Point3d> points, Point3d centroid)
        {
            var covariance = new double[3, 3];
            foreach (var point in points)
            {
                double dx = point.X - centroid.X;
                double dy = point.Y - centroid.Y;
                double dz = point.Z - centroid.Z;

                covariance[0, 0] += dx * dx;
                covariance[0, 1] += dx * dy;
                covariance[0, 2] += dx * dz;
                covariance[1, 1] += dy * dy;
                covariance[1, 2] += dy * dz;
                covariance[2, 2] += dz * dz;
            }

            int count = Math.Max(1, points.Count);
            covariance[0, 0] /= count;
            covariance[0, 1] /= count;
            covariance[0, 2] /= count;
            covariance[1, 1] /= count;
            covariance[1, 2] /= count;
            covariance[2, 2] /= count;
            // Only the upper triangle is accumulated; these lines mirror it to make the matrix
            // symmetric.
            covariance[1, 0] = covariance[0, 1];
            covariance[2, 0] = covariance[0, 2];
            covariance[2, 1] = covariance[1, 2];

            return covariance;
        }

        /// <summary>
        /// Applies Jacobi rotations to a copy of the symmetric 3×3 matrix. Each rotation targets
        /// the largest off-diagonal entry and turns it to zero. It stops once that entry is below
        /// 1e-9 or after 50 rotations, and returns true in either case. The diagonal then holds the
        /// eigenvalues, and the columns of v, which collect every rotation, hold the matching
        /// eigenvectors.
        /// </summary>
        private static bool TryComputeEigenVectors(double[,] matrix, out Vector3d[] vectors, out double[] values)
        {
            vectors = new Vector3d[3];
            values = new double[3];

            var a = (double[,])matrix.Clone();
            var v = new double[3, 3];
            v[0, 0] = 1.0;
            v[1, 1] = 1.0;
            v[2, 2] = 1.0;

            for (int iter = 0; iter < 50; iter++)
            {
                int p = 0;
                int q = 1;
                double max = Math.Abs(a[0, 1]);

                if (Math.Abs(a[0, 2]) > max)
                {
                    max = Math.Abs(a[0, 2]);
                    p = 0;
                    q = 2;
                }

                if (Math.Abs(a[1, 2]) > max)
                {
                    max = Math.Abs(a[1, 2]);
                    p = 1;
                    q = 2;
                }

                if (max < 1e-9)
                {
                    break;
                }

                double app = a[p, p];
                double aqq = a[q, q];
                double apq = a[p, q];
                // This angle makes entry [p,q] zero after the rotation: it solves tan 2φ = 2·apq /
                // (aqq − app).
                double phi = 0.5 * Math.Atan2(2.0 * apq, aqq - app);
                double c = Math.Cos(phi);
                double s = Math.Sin(phi);

                for (int i = 0; i < 3; i++)
                {
                    double aip = a[i, p];
                    double aiq = a[i, q];
                    a[i, p] = c * aip - s * aiq;
                    a[i, q] = s * aip + c * aiq;
                }

                for (int i = 0; i < 3; i++)
                {
                    double api = a[p, i];
                    double aqi = a[q, i];
                    a[p, i] = c * api - s * aqi;
                    a[q, i] = s * api + c * aqi;
                }

                for (int i = 0; i < 3; i++)
                {
                    double vip = v[i, p];
                    double viq = v[i, q];
                    v[i, p] = c * vip - s * viq;
                    v[i, q] = s * vip + c * viq;
                }
            }

            values[0] = a[0, 0];
            values[1] = a[1, 1];
            values[2] = a[2, 2];
            vectors[0] = new Vector3d(v[0, 0], v[1, 0], v[2, 0]);
            vectors[1] = new Vector3d(v[0, 1], v[1, 1], v[2, 1]);
            vectors[2] = new Vector3d(v[0, 2], v[1, 2], v[2, 2]);
            return true;
        }

        /// <summary>
        /// Tests each candidate against each container directly, with no spatial index. Each
        /// container's meshes are built once, up front, and reused. Curve candidates are judged by
        /// sampling along the curve; candidates without a curve are judged by their point.
        /// </summary>
        private static Dictionary<Guid, Dictionary<string, List<Guid>>> ComputeArmMatches(
            double tolerance,
            UnitSystem modelUnitSystem,
            IEnumerable<InsContainer> containers,
            IEnumerable<ArmCandidate> candidates,
            CancellationToken cancellationToken)
        {
            var matches = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            var containerMeshes = new Dictionary<Guid, Mesh[]>();
            foreach (var container in containers)
            {
                matches[container.Id] = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
                containerMeshes[container.Id] = CreateContainerMeshes(container.Brep);
            }

            foreach (var candidate in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var container in containers)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var meshes = containerMeshes[container.Id];
                    var isInside = candidate.Curve != null
                        ? IsCurveInsideContainer(container.Brep, candidate.Curve, tolerance, modelUnitSystem, meshes, cancellationToken)
                        : IsPointInsideContainer(container.Brep, candidate.Point, tolerance, meshes);
                    if (!isInside)
                    {
                        continue;
                    }

                    var containerMatches = matches[container.Id];
                    if (!containerMatches.TryGetValue(candidate.Name, out var ids))
                    {
                        ids = new List<Guid>();
                        containerMatches[candidate.Name] = ids;
                    }

                    ids.Add(candidate.Id);
                }
            }

            return matches;
        }

        /// <summary>
        /// First rejects the curve unless its bounding box lies inside the brep's. It then samples
        /// points evenly in parameter, not in arc length: 10 samples for a curve with length,
        /// otherwise 3. At least 70% of them must be inside.
        /// </summary>
        private static bool IsCurveInsideContainer(
            Brep brep,
            Curve curve,
            double tolerance,
            UnitSystem modelUnitSystem,
            Mesh[] meshes,
            CancellationToken cancellationToken)
        {
            if (curve == null)
            {
                return false;
            }

            var brepBox = brep.GetBoundingBox(true);
            if (!brepBox.Contains(curve.GetBoundingBox(true)))
            {
                return false;
            }

            int sampleCount = curve.GetLength() > 0.0 ? 10 : 3;
            int insideCount = 0;
            // With 10 samples this needs 7 inside. With 3 samples, ceil(2.1) = 3, so all of them
            // must be inside.
            int minimumInside = (int)Math.Ceiling(sampleCount * 0.7);
            for (int i = 0; i < sampleCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var t = i == sampleCount - 1 ? curve.Domain.T1 : curve.Domain.ParameterAt(i / (double)(sampleCount - 1));
                var point = curve.PointAt(t);
                if (IsPointInsideContainer(brep, point, tolerance, meshes))
                {
                    insideCount++;
                }

                // The method stops early once the target can't be reached. For example, if the
                // first four of ten samples are outside, then 0 + 6 < 7 and it returns false.
                int remaining = sampleCount - (i + 1);
                if (insideCount + remaining < minimumInside)
                {
                    return false;
                }
            }

            return insideCount / (double)sampleCount >= 0.7;
        }

        private static bool IsPointInsideContainer(Brep brep, Point3d point, double tolerance)
        {
            return IsPointInsideContainer(brep, point, tolerance, null);
        }

        /// <summary>
        /// A point counts as inside if the brep test passes strictly or non-strictly; the
        /// non-strict test also accepts points on the surface within tolerance. Only when both fail
        /// are the meshes tried, and any one mesh reporting inside is enough.
        /// </summary>
        private static bool IsPointInsideContainer(Brep brep, Point3d point, double tolerance, Mesh[]? meshes)
        {
            if (brep.IsPointInside(point, tolerance, strictlyIn: true))
            {
                return true;
            }

            if (brep.IsPointInside(point, tolerance, strictlyIn: false))
            {
                return true;
            }

            if (meshes == null || meshes.Length == 0)
            {
                return false;
            }

            foreach (var mesh in meshes)
            {
                if (mesh != null && mesh.IsPointInside(point, tolerance, false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one row per container, with Proyecto, Nombre and Id columns followed by one int
        /// column per name in insNames. The names must be distinct, because DataTable rejects
        /// duplicate column names.
        /// </summary>
        private static DataTable BuildInsTable(
            RhinoDoc? doc,
            IEnumerable<InsContainer> containers,
            IReadOnlyList<string> insNames,
            Dictionary<Guid, Dictionary<string, int>>? counts,
            ISet<Guid>? processedIds)
        {
            var table = new DataTable();
            table.Columns.Add("Proyecto", typeof(string));
            table.Columns.Add("Nombre", typeof(string));
            table.Columns.Add("Id", typeof(Guid));
            foreach (var name in insNames)
            {
                table.Columns.Add(name, typeof(int));
            }

            var projectValue = doc != null ? GetProjectValue(doc) : "-";
            foreach (var container in containers)
            {
                var row = table.NewRow();
                row["Proyecto"] = projectValue;
                row["Nombre"] = container.Name;
                row["Id"] = container.Id;
                // A null processedIds means every container counts as processed. For processed
                // containers a missing count shows 0; for the rest it is left as DBNull, so it
                // shows as not yet computed rather than as zero.
                bool hasProcessedState = processedIds == null || processedIds.Contains(container.Id);
                if (counts != null && counts.TryGetValue(container.Id, out var containerCounts))
                {
                    foreach (var name in insNames)
                    {
                        if (containerCounts.TryGetValue(name, out var count))
                        {
                            row[name] = count;
                        }
                        else
                        {
                            row[name] = hasProcessedState ? 0 : DBNull.Value;
                        }
                    }
                }
                else
                {
                    foreach (var name in insNames)
                    {
                        row[name] = hasProcessedState ? 0 : DBNull.Value;
                    }
                }

                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Sums curve length in metres per diameter, then lays out the rows in this order: total
        /// length, steel weight per metre, weight by diameter, losses, total weight, and a final
        /// TOTAL [kg] row.
        /// </summary>
        private DataTable BuildArmSummaryTable(RhinoDoc doc, IEnumerable<ArmCandidate> candidates)
        {
            var table = new DataTable();
            table.Columns.Add("Fila", typeof(string));
            foreach (var diameter in ArmDiameterOrder)
            {
                table.Columns.Add(diameter.ToString(CultureInfo.InvariantCulture), typeof(double));
            }

            var totals = ArmDiameterOrder.ToDictionary(d => d, _ => 0.0);
            foreach (var candidate in candidates)
            {
                var diameter = TryGetArmDiameterMm(candidate.Attributes, candidate.Curve);
                // Candidates with no diameter, or with a diameter not listed in ArmDiameterOrder,
                // add nothing to any column.
                if (!diameter.HasValue || !totals.ContainsKey(diameter.Value))
                {
                    continue;
                }

                // Model length is converted to metres. For example, 12000 in a millimetre model
                // gives 12 m.
                var lengthM = candidate.Curve.GetLength() * RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
                totals[diameter.Value] += lengthM;
            }

            var steelRow = CreateArmSummaryRow(table, "Acero [kg/m]", ArmDiameterOrder.Select(d => ArmSteelWeights.TryGetValue(d, out var value) ? value : 0.0));
            var totalRow = CreateArmSummaryRow(table, "Total [m]", ArmDiameterOrder.Select(d => totals[d]));
            // Weight is length times weight per metre, and a diameter with no weight entry gives
            // 0. For example, 12 m at 0.9 kg/m gives 10.8 kg.
            var diameterWeightRow = CreateArmSummaryRow(table, "Peso por diametros", ArmDiameterOrder.Select(d => totals[d] * ArmSteelWeights.GetValueOrDefault(d, 0.0)));
            var lossesRow = CreateArmSummaryRow(table, "%Pérdidas", ArmDiameterOrder.Select(_ => 0.0));
            var totalWeightRow = CreateArmSummaryRow(table, "Peso Total", ArmDiameterOrder.Select(d => totals[d] * ArmSteelWeights.GetValueOrDefault(d, 0.0)));

            // The rows are built first and added afterwards, so the order of these calls sets the
            // displayed row order, which differs from the order of creation.
            table.Rows.Add(totalRow);
            table.Rows.Add(steelRow);
            table.Rows.Add(diameterWeightRow);
            table.Rows.Add(lossesRow);
            table.Rows.Add(totalWeightRow);

            // Skip(1) leaves out the Fila label, and OfType<double> ignores any DBNull cells, so
            // only the numeric weights are summed.
            var grandTotal = totalWeightRow.ItemArray
                .Skip(1)
                .OfType<double>()
                .Sum();
            var totalsRow = table.NewRow();
            totalsRow["Fila"] = "TOTAL [kg]";
            if (table.Columns.Count > 1)
            {
                // The grand total goes into the first diameter column; the other cells of this row
                // stay DBNull.
                totalsRow[1] = grandTotal;
            }
            table.Rows.Add(totalsRow);
            return table;
        }

        /// <summary>
        /// Fills the cells from column 1 onward in the order the values arrive. Values beyond the
        /// last column are dropped, and if there are too few values the remaining cells stay
        /// DBNull. The row is returned without being added to the table.
        /// </summary>
        private static DataRow CreateArmSummaryRow(DataTable table, string label, IEnumerable<double> values)
        {
            var row = table.NewRow();
            row["Fila"] = label;
            var i = 1;
            foreach (var value in values)
            {
                if (i >= table.Columns.Count)
                {
                    break;
                }

                row[i] = value;
                i++;
            }

            return row;
        }
    }
}
