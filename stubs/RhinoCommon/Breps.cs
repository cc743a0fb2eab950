// Stand-in for RhinoCommon (Rhino 8): surfaces, planar-faced Breps, extrusions, meshes, mass properties, intersections.
// Every Brep face is planar: a list of closed loops (outer first, then holes), each loop an open array of corners.
using System.Collections;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    internal static class Facets
    {
        internal static Vector3d Newell(Point3d[] l)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < l.Length; i++)
            {
                var a = l[i]; var b = l[(i + 1) % l.Length];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z);
        }
        internal static Plane PlaneOf(Point3d[][] loops)
        {
            var o = loops[0];
            var n = Newell(o);
            for (int i = 0; i < o.Length; i++)
            {
                var x = o[(i + 1) % o.Length] - o[i];
                if (x.Unitize()) return new Plane(o[0], x, Vector3d.CrossProduct(n, x));
            }
            return Plane.Unset;
        }
        // Area moments of a face in its plane's coordinates: A, Su, Sv, Iuu, Iuv, Ivv (holes subtracted).
        internal static double[] Moments(Point3d[][] loops, Plane pl)
        {
            var m = new double[6];
            for (int k = 0; k < loops.Length; k++)
            {
                var q = loops[k].Select(pl.ToLocal).ToArray();
                var lm = new double[6];
                for (int i = 0; i < q.Length; i++)
                {
                    double x0 = q[i].X, y0 = q[i].Y, x1 = q[(i + 1) % q.Length].X, y1 = q[(i + 1) % q.Length].Y, c = x0 * y1 - x1 * y0;
                    lm[0] += c / 2; lm[1] += (x0 + x1) * c / 6; lm[2] += (y0 + y1) * c / 6;
                    lm[3] += (x0 * x0 + x0 * x1 + x1 * x1) * c / 12;
                    lm[4] += (x0 * y1 + 2 * x0 * y0 + 2 * x1 * y1 + x1 * y0) * c / 24;
                    lm[5] += (y0 * y0 + y0 * y1 + y1 * y1) * c / 12;
                }
                double sign = Math.Sign(lm[0]) * (k == 0 ? 1 : -1);
                for (int j = 0; j < 6; j++) m[j] += sign * lm[j];
            }
            return m;
        }
        internal static bool InLoops(Point3d[][] loops, Plane pl, Point3d p)
        {
            var t = pl.ToLocal(p);
            bool inside = false;
            foreach (var l in loops)
                for (int i = 0; i < l.Length; i++)
                {
                    var a = pl.ToLocal(l[i]); var b = pl.ToLocal(l[(i + 1) % l.Length]);
                    if ((a.Y > t.Y) != (b.Y > t.Y) && t.X < (b.X - a.X) * (t.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
                }
            return inside;
        }
        private static double SegDist(Point3d p, Point3d a, Point3d b)
        {
            var d = b - a; double l2 = d * d;
            return p.DistanceTo(l2 > 0 ? a + d * Math.Clamp(((p - a) * d) / l2, 0, 1) : a);
        }
        internal static IEnumerable<(Point3d A, Point3d B)> Segments(Point3d[] l) => l.Select((p, i) => (p, l[(i + 1) % l.Length]));
        internal static bool Closed(List<Point3d[][]> faces)
        {
            var uses = new Dictionary<(Point3d, Point3d), int>();
            foreach (var (a, b) in faces.SelectMany(f => f.SelectMany(Segments)))
            {
                var key = Less(a, b) ? (a, b) : (b, a);
                uses[key] = uses.GetValueOrDefault(key) + 1;
            }
            return faces.Count > 0 && uses.Values.All(n => n == 2);
        }
        internal static bool Less(Point3d a, Point3d b) => a.X != b.X ? a.X < b.X : a.Y != b.Y ? a.Y < b.Y : a.Z < b.Z;
        // Closed shells only: on a face (within tolerance) counts as inside unless strictlyIn; else ray parity.
        internal static bool Inside(List<Point3d[][]> faces, Point3d p, double tol, bool strictlyIn)
        {
            if (!Closed(faces)) return false;
            var d = new Vector3d(0.5772, 0.3718, 0.7268).Unit();
            int hits = 0;
            foreach (var f in faces)
            {
                var pl = PlaneOf(f);
                if (!pl.IsValid) continue;
                if (Math.Abs(pl.ToLocal(p).Z) <= tol && (InLoops(f, pl, p) || f.SelectMany(Segments).Any(s => SegDist(p, s.A, s.B) <= tol)))
                    return !strictlyIn;
                double den = d * pl.Normal;
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((pl.Origin - p) * pl.Normal) / den;
                if (t > 0 && InLoops(f, pl, p + d * t)) hits++;
            }
            return hits % 2 == 1;
        }
        // Signed volume and centroid of a closed shell by the divergence theorem over its planar faces.
        internal static (double V, Point3d C) Volume(List<Point3d[][]> faces)
        {
            double v = 0, cx = 0, cy = 0, cz = 0;
            foreach (var f in faces)
            {
                var pl = PlaneOf(f);
                if (!pl.IsValid) continue;
                var m = Moments(f, pl);
                Vector3d o = pl.Origin.V, x = pl.XAxis, y = pl.YAxis, n = pl.Normal;
                v += (o * n) * m[0] / 3;
                double Sq(double oi, double xi, double yi) => oi * oi * m[0] + 2 * oi * (xi * m[1] + yi * m[2]) + xi * xi * m[3] + 2 * xi * yi * m[4] + yi * yi * m[5];
                cx += n.X * Sq(o.X, x.X, y.X); cy += n.Y * Sq(o.Y, x.Y, y.Y); cz += n.Z * Sq(o.Z, x.Z, y.Z);
            }
            return v == 0 ? (0, Point3d.Unset) : (v, new Point3d(cx / (2 * v), cy / (2 * v), cz / (2 * v)));
        }
        // Chains segments end to end into polylines (closed ones repeat their first point).
        internal static List<List<Point3d>> Join(List<List<Point3d>> pieces, double tol)
        {
            var open = pieces.Where(p => p.Count >= 2).Select(p => p.ToList()).ToList();
            var result = new List<List<Point3d>>();
            while (open.Count > 0)
            {
                var chain = open[0]; open.RemoveAt(0);
                for (bool grown = true; grown && chain[0].DistanceTo(chain[^1]) > tol;)
                {
                    grown = false;
                    for (int i = 0; i < open.Count && !grown; i++)
                    {
                        var s = open[i];
                        if (s[0].DistanceTo(chain[^1]) <= tol) chain.AddRange(s.Skip(1));
                        else if (s[^1].DistanceTo(chain[^1]) <= tol) chain.AddRange(Enumerable.Reverse(s).Skip(1));
                        else if (s[^1].DistanceTo(chain[0]) <= tol) chain.InsertRange(0, s.Take(s.Count - 1));
                        else if (s[0].DistanceTo(chain[0]) <= tol) chain.InsertRange(0, Enumerable.Reverse(s).Take(s.Count - 1));
                        else continue;
                        open.RemoveAt(i); grown = true;
                    }
                }
                if (chain.Count > 2 && chain[0].DistanceTo(chain[^1]) <= tol) chain[^1] = chain[0];
                result.Add(chain);
            }
            return result;
        }
        // Corner triples of a face, by ear clipping in its plane after bridging each hole into the outer loop.
        internal static List<Point3d> Triangles(Point3d[][] loops)
        {
            var pl = PlaneOf(loops);
            var tris = new List<Point3d>();
            if (!pl.IsValid) return tris;
            static double Cross(Point3d o, Point3d a, Point3d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            double Area(List<Point3d> l) => l.Select((p, i) => Cross(Point3d.Origin, pl.ToLocal(p), pl.ToLocal(l[(i + 1) % l.Count]))).Sum();
            List<Point3d> Oriented(Point3d[] l, bool ccw) { var q = l.ToList(); if (Area(q) > 0 != ccw) q.Reverse(); return q; }
            bool Crosses(Point3d a, Point3d b) => loops.SelectMany(Segments).Any(s =>
            {
                if (s.A == a || s.A == b || s.B == a || s.B == b) return false;
                Point3d p = pl.ToLocal(a), q = pl.ToLocal(b), r = pl.ToLocal(s.A), t = pl.ToLocal(s.B);
                return Cross(p, q, r) * Cross(p, q, t) < 0 && Cross(r, t, p) * Cross(r, t, q) < 0;
            });
            var poly = Oriented(loops[0], true);
            foreach (var hole in loops.Skip(1).Select(h => Oriented(h, false)).OrderByDescending(h => h.Max(p => pl.ToLocal(p).X)))
            {
                int m = hole.IndexOf(hole.MaxBy(p => pl.ToLocal(p).X));
                var best = poly.Select((p, i) => (p, i)).Where(x => !Crosses(x.p, hole[m])).OrderBy(x => x.p.DistanceTo(hole[m])).Select(x => x.i + 1).FirstOrDefault();
                if (best > 0) poly.InsertRange(best, hole.Skip(m).Concat(hole.Take(m + 1)).Append(poly[best - 1]).ToList());
            }
            var pts = poly.Select(pl.ToLocal).ToList();
            var idx = Enumerable.Range(0, poly.Count).ToList();
            bool Corner(int j, params int[] abc) => abc.Any(k => j == k || poly[j] == poly[k]);
            bool InTri(Point3d p, Point3d a, Point3d b, Point3d c) => Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
            while (idx.Count >= 3)
            {
                int n = idx.Count, k = 0, a = 0, b = 0, c = 0;
                for (; k < n; k++)
                {
                    (a, b, c) = (idx[(k + n - 1) % n], idx[k], idx[(k + 1) % n]);
                    if (Cross(pts[a], pts[b], pts[c]) > 0 && !idx.Any(j => !Corner(j, a, b, c) && InTri(pts[j], pts[a], pts[b], pts[c]))) break;
                }
                if (k < n) tris.AddRange(new[] { poly[a], poly[b], poly[c] });
                else k = Enumerable.Range(0, n).FirstOrDefault(i => Math.Abs(Cross(pts[idx[(i + n - 1) % n]], pts[idx[i]], pts[idx[(i + 1) % n]])) < 1e-12, -1);
                if (k < 0) break;
                idx.RemoveAt(k);
            }
            return tris;
        }
        internal static Point3d[][] Clone(Point3d[][] f) => f.Select(l => (Point3d[])l.Clone()).ToArray();
        internal static Point3d[] Map(Point3d[] l, Transform x) => l.Select(p => x.Apply(p)).ToArray();
    }

    public abstract class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        public abstract Vector3d NormalAt(double u, double v);
        public abstract bool FrameAt(double u, double v, out Plane frame);
        public abstract bool TryGetPlane(out Plane plane, double tolerance);
        public abstract Brep? ToBrep();
        // The planar pieces whose area is this surface's area.
        internal abstract IEnumerable<Point3d[][]> Pieces();
    }

    public abstract class RuledSurface : Surface { private RuledSurface() { } }

    public class Text3d { private Text3d() { } }

    public class BrepVertex
    {
        internal BrepVertex(Point3d p) => Location = p;
        public Point3d Location { get; }
    }

    public class BrepEdge : Curve
    {
        internal BrepEdge(Point3d a, Point3d b) : base(new[] { a, b }, new[] { 0, a.DistanceTo(b) }) { }
        public Curve EdgeCurve => new LineCurve(P[0], P[1]);
    }

    public class BrepTrim
    {
        internal BrepTrim(BrepEdge edge) => Edge = edge;
        public BrepEdge Edge { get; }
    }

    public class BrepLoop
    {
        internal BrepLoop(BrepLoopType type, List<BrepTrim> trims) { LoopType = type; Trims = new BrepTrimList(trims); }
        public BrepLoopType LoopType { get; }
        public BrepTrimList Trims { get; }
    }

    // A planar face: the plane's u,v are the surface parameters; the domain spans the outer loop.
    public class BrepFace : Surface
    {
        private Point3d[][] _loops;
        private readonly BrepLoopList _loopList;
        internal BrepFace(Point3d[][] loops, List<BrepLoop> loopList) { _loops = Facets.Clone(loops); _loopList = new BrepLoopList(loopList); }
        private Plane Pl => Facets.PlaneOf(_loops);
        public BrepLoopList Loops => _loopList;
        internal override IEnumerable<Point3d> ExtentPoints() => _loops.SelectMany(l => l);
        internal override void Xform(Transform xform) => _loops = _loops.Select(l => Facets.Map(l, xform)).ToArray();
        internal override void DeepCopy() => _loops = Facets.Clone(_loops);
        internal override IEnumerable<Point3d[][]> Pieces() => new[] { _loops };
        public override Interval Domain(int direction)
        {
            var pl = Pl;
            var c = _loops[0].Select(pl.ToLocal).Select(p => direction == 0 ? p.X : p.Y).ToList();
            return new Interval(c.Min(), c.Max());
        }
        public override Point3d PointAt(double u, double v) => Pl.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => Pl.Normal;
        // A face here has no surface of its own: its normal is already the face's outward one.
        public bool OrientationIsReversed => false;
        public override bool FrameAt(double u, double v, out Plane frame)
        {
            var pl = Pl;
            frame = new Plane(pl.PointAt(u, v), pl.XAxis, pl.YAxis);
            return pl.IsValid;
        }
        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Pl;
            var p = plane;
            return plane.IsValid && _loops.All(l => l.All(q => Math.Abs(p.ToLocal(q).Z) <= Math.Max(tolerance, RhinoMath.ZeroTolerance)));
        }
        public Brep DuplicateFace(bool duplicateMeshes) => new(new[] { Facets.Clone(_loops) });
        public override Brep? ToBrep() => DuplicateFace(false);
    }

    public class Brep : GeometryBase
    {
        internal List<Point3d[][]> F;
        private (BrepFaceList Faces, BrepVertexList Vertices)? _topo;
        internal Brep(IEnumerable<Point3d[][]> faces) => F = faces.ToList();
        public Brep() : this(Array.Empty<Point3d[][]>()) { }
        // The other Brep's faces are copied in; nothing is joined.
        public void Append(Brep other) { F.AddRange(other.F.Select(Facets.Clone)); _topo = null; }
        internal override IEnumerable<Point3d> ExtentPoints() => F.SelectMany(f => f.SelectMany(l => l));
        internal override void Xform(Transform xform) { F = F.Select(f => f.Select(l => Facets.Map(l, xform)).ToArray()).ToList(); _topo = null; }
        internal override void DeepCopy() { F = F.Select(Facets.Clone).ToList(); _topo = null; }
        public override bool IsValid => F.Count > 0 && base.IsValid;
        public Brep DuplicateBrep() => (Brep)Duplicate();
        public bool IsSolid => Facets.Closed(F);
        public BrepFaceList Faces => Topology().Faces;
        public BrepVertexList Vertices => Topology().Vertices;
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) => Facets.Inside(F, point, tolerance, strictlyIn);

        // Vertices and edges are shared between faces by equal coordinates.
        private (BrepFaceList Faces, BrepVertexList Vertices) Topology()
        {
            if (_topo is { } t) return t;
            var verts = new List<Point3d>();
            var seen = new HashSet<Point3d>();
            var edges = new Dictionary<(Point3d, Point3d), BrepEdge>();
            var faces = new List<BrepFace>();
            foreach (var f in F)
            {
                var loops = f.Select((l, i) => new BrepLoop(i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner, Facets.Segments(l).Select(s =>
                {
                    if (seen.Add(s.A)) verts.Add(s.A);
                    var key = Facets.Less(s.A, s.B) ? (s.A, s.B) : (s.B, s.A);
                    if (!edges.TryGetValue(key, out var e)) edges[key] = e = new BrepEdge(s.A, s.B);
                    return new BrepTrim(e);
                }).ToList())).ToList();
                faces.Add(new BrepFace(f, loops));
            }
            _topo = (new BrepFaceList(faces), new BrepVertexList(verts.Select(p => new BrepVertex(p)).ToList()));
            return _topo.Value;
        }

        /// <summary>
        /// RhinoCommon builds a surface through four corners even when they are not coplanar. This
        /// stub stores the corners as one planar face loop, so corners that are not coplanar give a
        /// face whose plane comes only from the loop's Newell normal.
        /// </summary>
        public static Brep? CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            var pts = new List<Point3d> { corner1, corner2, corner3 };
            if (corner4.DistanceTo(corner3) > tolerance && corner4.DistanceTo(corner1) > tolerance) pts.Add(corner4);
            var loop = pts.ToArray();
            return Facets.Newell(loop).Length / 2 <= tolerance * tolerance ? null : new Brep(new[] { new[] { loop } });
        }

        // Closed (or joinable) planar curves become faces; a loop inside another coplanar loop is its hole.
        public static Brep[]? CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = Facets.Join(inputLoops.Where(c => c != null).Select(c => c.P.ToList()).ToList(), tolerance)
                .Where(c => c.Count > 3 && c[0] == c[^1]).Select(c => c.Take(c.Count - 1).ToArray())
                .OrderByDescending(l => Facets.Newell(l).Length).ToList();
            var regions = new List<List<Point3d[]>>();
            foreach (var l in loops)
            {
                var n = Facets.Newell(l);
                if (n.Length <= 2 * tolerance * tolerance) continue;
                var host = regions.FirstOrDefault(r =>
                {
                    var pl = Facets.PlaneOf(new[] { r[0] });
                    return l.All(p => Math.Abs(pl.ToLocal(p).Z) <= tolerance) && Facets.InLoops(new[] { r[0] }, pl, l[0]);
                });
                if (host == null) { regions.Add(new List<Point3d[]> { l }); continue; }
                host.Add(n * Facets.Newell(host[0]) > 0 ? Enumerable.Reverse(l).ToArray() : l);
            }
            return regions.Count == 0 ? null : regions.Select(r => new Brep(new[] { r.ToArray() })).ToArray();
        }

        // Host hook (RhinoCommon has it too): a closed box Brep with outward faces.
        public static Brep CreateFromBox(BoundingBox box)
        {
            var c = box.GetCorners();
            var profile = new PolylineCurve(new[] { c[0], c[1], c[2], c[3], c[0] });
            return new Extrusion(profile.P, c[4] - c[0], true).ToBrep();
        }
    }

    public class Extrusion : Surface
    {
        private Point3d[] _profile;
        private Vector3d _path;
        private readonly bool _cap, _closed;
        internal Extrusion(Point3d[] profile, Vector3d path, bool cap)
        {
            _closed = profile.Length > 3 && profile[0] == profile[^1];
            _profile = _closed ? profile.Take(profile.Length - 1).ToArray() : (Point3d[])profile.Clone();
            if (_closed && Facets.Newell(_profile) * path < 0) Array.Reverse(_profile);
            _path = path; _cap = cap;
        }
        // Host hook (RhinoCommon has it too): extrudes a planar curve along its plane's normal by height.
        public static Extrusion? Create(Curve planarCurve, double height, bool cap)
        {
            var n = Facets.Newell(planarCurve.P);
            return n.Unitize() && height != 0 ? new Extrusion(planarCurve.P, n * height, cap) : null;
        }
        public bool IsSolid => _cap && _closed;
        private Curve Rail() => new PolylineCurve(_closed ? _profile.Append(_profile[0]) : _profile);
        internal override IEnumerable<Point3d> ExtentPoints() => _profile.Concat(_profile.Select(p => p + _path));
        internal override void Xform(Transform xform)
        {
            var top = xform.Apply(_profile[0] + _path);
            _profile = Facets.Map(_profile, xform);
            _path = top - _profile[0];
        }
        internal override void DeepCopy() => _profile = (Point3d[])_profile.Clone();
        internal override IEnumerable<Point3d[][]> Pieces()
        {
            int n = _closed ? _profile.Length : _profile.Length - 1;
            for (int i = 0; i < n; i++)
            {
                Point3d a = _profile[i], b = _profile[(i + 1) % _profile.Length];
                yield return new[] { new[] { a, b, b + _path, a + _path } };
            }
        }
        public override Brep ToBrep()
        {
            var faces = Pieces().ToList();
            if (IsSolid)
            {
                faces.Add(new[] { Enumerable.Reverse(_profile).ToArray() });
                faces.Add(new[] { _profile.Select(p => p + _path).ToArray() });
            }
            return new Brep(faces);
        }
        public override Interval Domain(int direction) => direction == 0 ? Rail().Domain : new Interval(0, _path.Length);
        public override Point3d PointAt(double u, double v) => Rail().PointAt(u) + _path.Unit() * v;
        public override Vector3d NormalAt(double u, double v) => Vector3d.CrossProduct(Rail().TangentAt(u), _path).Unit();
        public override bool FrameAt(double u, double v, out Plane frame)
        {
            frame = new Plane(PointAt(u, v), Rail().TangentAt(u), _path);
            return frame.IsValid;
        }
        public override bool TryGetPlane(out Plane plane, double tolerance)
        {
            var rail = Rail();
            plane = rail.IsLinear(tolerance) ? new Plane(rail.PointAtStart, rail.PointAtEnd - rail.PointAtStart, _path) : Plane.Unset;
            return plane.IsValid;
        }
    }

    public class MeshingParameters
    {
        /// <summary>
        /// In this stub the object holds no settings, and Mesh.CreateFromBrep ignores it, keeping
        /// each face's polygon loops whole. RhinoCommon's meshing parameters control how densely
        /// and finely a Brep is meshed.
        /// </summary>
        public static MeshingParameters Default => new();
    }

    // A mesh of planar polygon facets.
    public class Mesh : GeometryBase
    {
        private List<Point3d[][]> _faces;
        private Mesh(List<Point3d[][]> faces) => _faces = faces;
        internal override IEnumerable<Point3d> ExtentPoints() => _faces.SelectMany(f => f.SelectMany(l => l));
        internal override void Xform(Transform xform) => _faces = _faces.Select(f => f.Select(l => Facets.Map(l, xform)).ToArray()).ToList();
        internal override void DeepCopy() => _faces = _faces.Select(Facets.Clone).ToList();
        public MeshVertexList Vertices => new(ExtentPoints().Distinct().ToList());
        // Triangles whose corners index Vertices.
        public MeshFaceList Faces
        {
            get
            {
                var at = Vertices.Select((p, i) => (p, i)).ToDictionary(x => x.p, x => x.i);
                return new(_faces.SelectMany(Facets.Triangles).Select(p => at[p]).ToList());
            }
        }
        // As in RhinoCommon, one mesh per Brep face.
        public static Mesh[]? CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
            brep?.F.Count > 0 ? brep.F.Select(f => new Mesh(new List<Point3d[][]> { Facets.Clone(f) })).ToArray() : null;
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) => Facets.Inside(_faces, point, tolerance, strictlyIn);
    }

    public class AreaMassProperties
    {
        private AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }
        public double Area { get; }
        public Point3d Centroid { get; }
        public static AreaMassProperties? Compute(Surface surface)
        {
            double a = 0; var c = new Vector3d();
            foreach (var f in surface.Pieces())
            {
                var pl = Facets.PlaneOf(f);
                if (!pl.IsValid) continue;
                var m = Facets.Moments(f, pl);
                if (m[0] == 0) continue;
                a += m[0];
                c += pl.PointAt(m[1] / m[0], m[2] / m[0]).V * m[0];
            }
            return a <= 0 ? null : new AreaMassProperties(a, Point3d.Origin + c * (1 / a));
        }
    }

    public class VolumeMassProperties
    {
        private VolumeMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }
        public double Volume { get; }
        public Point3d Centroid { get; }
        public static VolumeMassProperties? Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            var (v, c) = Facets.Volume(brep.F);
            return v == 0 ? null : new VolumeMassProperties(Math.Abs(v), c);
        }
    }

    // Hidden lines of planar-faced Breps seen in a parallel view. Each edge is cut where its projection crosses another
    // edge's; a piece is Hidden when a face lies in front of its middle, Duplicate when a nearer visible piece covers it,
    // else Visible; a visible piece with open space on one side is on the scene's outline. Flattened curves lie in the
    // view's frame (x right, y up, z 0).
    public class HiddenLineDrawingParameters
    {
        internal readonly List<Brep> Breps = new();
        internal ViewportInfo? Viewport;
        public double AbsoluteTolerance { get; set; }
        public bool Flatten { get; set; }
        public bool IncludeHiddenCurves { get; set; }
        /// <summary>
        /// Nothing in this stub reads this flag or IncludeTangentSeams, so Compute gives tangent
        /// edges and seams no special handling. RhinoCommon uses these flags to include or leave
        /// out such curves.
        /// </summary>
        public bool IncludeTangentEdges { get; set; }
        public bool IncludeTangentSeams { get; set; }
        /// <summary>
        /// RhinoCommon also accepts curves, meshes and other geometry, and keeps the tag with the
        /// object in the drawing. This stub keeps only Breps, extrusions and Brep faces, drops any
        /// other non-null geometry while still returning true, and ignores the tag.
        /// </summary>
        public bool AddGeometry(GeometryBase geometry, Transform xform, object tag)
        {
            var b = geometry switch { Brep br => br.DuplicateBrep(), Extrusion e => e.ToBrep(), BrepFace f => f.DuplicateFace(false), _ => null };
            if (b == null) return geometry != null;
            b.Transform(xform);
            Breps.Add(b);
            return true;
        }
        public bool SetViewport(ViewportInfo viewport) { Viewport = viewport; return viewport != null; }
    }

    public class HiddenLineDrawing : IDisposable
    {
        private readonly List<HiddenLineDrawingSegment> _segments = new();
        private HiddenLineDrawing() { }
        public IEnumerable<HiddenLineDrawingSegment> Segments => _segments;
        /// <summary>
        /// Does nothing here; in RhinoCommon, disposing a drawing releases its native memory.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Here multipleThreads is ignored and everything runs on the calling thread. No segment is
        /// ever marked Projecting or Clipped. Edges whose projection is no longer than the
        /// tolerance are dropped instead of being reported as projecting, which RhinoCommon does.
        /// </summary>
        public static HiddenLineDrawing? Compute(HiddenLineDrawingParameters parameters, bool multipleThreads)
        {
            var vp = parameters.Viewport;
            if (vp == null) return null;
            double tol = Math.Max(parameters.AbsoluteTolerance, 1e-9);
            var right = Vector3d.CrossProduct(vp.CameraDirection, vp.CameraUp);
            var view = new Plane(Point3d.Origin, right, Vector3d.CrossProduct(right.Unit(), vp.CameraDirection)); // z toward the camera
            var faces = parameters.Breps.SelectMany(b => b.F).Select(f => f.Select(l => l.Select(view.ToLocal).ToArray()).ToArray()).ToList();
            var normals = faces.Select(f => Facets.Newell(f[0]).Unit()).ToList();
            var edges = new Dictionary<(Point3d, Point3d), List<int>>();
            for (int i = 0; i < faces.Count; i++)
                foreach (var (a, b) in faces[i].SelectMany(Facets.Segments))
                {
                    var key = Facets.Less(a, b) ? (a, b) : (b, a);
                    if (!edges.TryGetValue(key, out var adj)) edges[key] = adj = new List<int>();
                    adj.Add(i);
                }
            var list = edges.Where(e => Flat(e.Key.Item1).DistanceTo(Flat(e.Key.Item2)) > tol).ToList();
            bool Seen(int f) => Math.Abs(normals[f].Z) > 1e-9;
            double DepthAt(int f, Point3d p)
            {
                var o = faces[f][0][0]; var n = normals[f];
                return o.Z - (n.X * (p.X - o.X) + n.Y * (p.Y - o.Y)) / n.Z;
            }
            bool Covers(int f, Point3d p, double margin) => Seen(f) && Facets.InLoops(faces[f], Plane.WorldXY, Flat(p))
                && faces[f].SelectMany(Facets.Segments).All(s => Dist2d(p, s.A, s.B) > margin);

            var pieces = new List<(Point3d A, Point3d B, List<int> Faces, bool Occluded)>();
            foreach (var e in list)
            {
                Point3d a = e.Key.Item1, b = e.Key.Item2;
                var cuts = new List<double> { 0, 1 };
                foreach (var o in list) cuts.AddRange(Crossings(a, b, o.Key.Item1, o.Key.Item2));
                cuts = cuts.Distinct().OrderBy(t => t).ToList();
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    Point3d p = a + (b - a) * cuts[i], q = a + (b - a) * cuts[i + 1], m = a + (b - a) * ((cuts[i] + cuts[i + 1]) / 2);
                    if (Flat(p).DistanceTo(Flat(q)) <= tol) continue;
                    bool hidden = Enumerable.Range(0, faces.Count).Any(f => !e.Value.Contains(f) && Covers(f, m, tol) && DepthAt(f, m) > m.Z + tol);
                    pieces.Add((p, q, e.Value, hidden));
                }
            }
            var hld = new HiddenLineDrawing();
            foreach (var pc in pieces)
            {
                var m = pc.A + (pc.B - pc.A) * 0.5;
                bool duplicate = pieces.Any(o => !o.Occluded && !ReferenceEquals(o.Faces, pc.Faces) && Dist2d(m, o.A, o.B) <= tol
                    && Math.Abs(Vector3d.CrossProduct(Flat(pc.B) - Flat(pc.A), Flat(o.B) - Flat(o.A)).Z) <= tol * Flat(o.A).DistanceTo(Flat(o.B))
                    && o.A.Z + (o.B.Z - o.A.Z) * Param(m, o.A, o.B) > m.Z + tol);
                var vis = duplicate ? HiddenLineDrawingSegment.Visibility.Duplicate
                    : pc.Occluded ? HiddenLineDrawingSegment.Visibility.Hidden : HiddenLineDrawingSegment.Visibility.Visible;
                if (vis == HiddenLineDrawingSegment.Visibility.Hidden && !parameters.IncludeHiddenCurves) continue;
                var side = Vector3d.CrossProduct(Vector3d.ZAxis, Flat(pc.B) - Flat(pc.A)).Unit() * (10 * tol);
                bool outline = vis == HiddenLineDrawingSegment.Visibility.Visible
                    && new[] { m + side, m - side }.Any(s => !Enumerable.Range(0, faces.Count).Any(f => Covers(f, s, 0)));
                Point3d from = parameters.Flatten ? Flat(pc.A) : pc.A, to = parameters.Flatten ? Flat(pc.B) : pc.B;
                hld._segments.Add(new HiddenLineDrawingSegment(new LineCurve(from, to), vis, outline,
                    new HiddenLineDrawingObjectCurve(pc.Faces.Count == 1 ? SilhouetteType.Boundary : SilhouetteType.Crease)));
            }
            return hld;
        }

        private static Point3d Flat(Point3d p) => new(p.X, p.Y, 0);
        private static double Param(Point3d p, Point3d a, Point3d b)
        {
            var d = Flat(b) - Flat(a); double l2 = d * d;
            return l2 > 0 ? Math.Clamp(((Flat(p) - Flat(a)) * d) / l2, 0, 1) : 0;
        }
        private static double Dist2d(Point3d p, Point3d a, Point3d b) => Flat(p).DistanceTo(Flat(a) + (Flat(b) - Flat(a)) * Param(p, a, b));
        // Parameters on a-b (strictly between 0 and 1) where the projection of c-d crosses or touches it.
        private static IEnumerable<double> Crossings(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            Vector3d r = Flat(b) - Flat(a), s = Flat(d) - Flat(c), w = Flat(c) - Flat(a);
            double den = Vector3d.CrossProduct(r, s).Z, rr = r * r;
            IEnumerable<double> ts;
            if (Math.Abs(den) > 1e-12 * rr)
            {
                double t = Vector3d.CrossProduct(w, s).Z / den, u = Vector3d.CrossProduct(w, r).Z / den;
                ts = u >= -1e-9 && u <= 1 + 1e-9 ? new[] { t } : Array.Empty<double>();
            }
            else ts = Math.Abs(Vector3d.CrossProduct(w, r).Z) <= 1e-9 * rr ? new[] { (w * r) / rr, ((Flat(d) - Flat(a)) * r) / rr } : Array.Empty<double>();
            return ts.Where(t => t > 1e-9 && t < 1 - 1e-9);
        }
    }

    public class HiddenLineDrawingSegment
    {
        internal HiddenLineDrawingSegment(Curve curve, Visibility visibility, bool sceneSilhouette, HiddenLineDrawingObjectCurve parent)
        { CurveGeometry = curve; SegmentVisibility = visibility; IsSceneSilhouette = sceneSilhouette; ParentCurve = parent; }
        public enum Visibility { Visible, Hidden, Duplicate, Projecting, Clipped }
        public Curve? CurveGeometry { get; }
        public bool IsSceneSilhouette { get; }
        public HiddenLineDrawingObjectCurve? ParentCurve { get; }
        public Visibility SegmentVisibility { get; }
    }

    public class HiddenLineDrawingObjectCurve
    {
        internal HiddenLineDrawingObjectCurve(SilhouetteType type) { SilhouetteType = type; ClippingPlaneIndex = -1; }
        public int ClippingPlaneIndex { get; }
        /// <summary>
        /// In this stub IsProjecting is always false and ClippingPlaneIndex is always -1, because
        /// no projecting curves or clipping planes are handled.
        /// </summary>
        public bool IsProjecting { get; }
        public SilhouetteType SilhouetteType { get; }
    }
}

namespace Rhino.Geometry.Collections
{
    public abstract class ReadOnlyItems<T> : IEnumerable<T>
    {
        private readonly List<T> _items;
        internal ReadOnlyItems(List<T> items) => _items = items;
        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepFaceList : ReadOnlyItems<BrepFace> { internal BrepFaceList(List<BrepFace> items) : base(items) { } }
    public class BrepLoopList : ReadOnlyItems<BrepLoop> { internal BrepLoopList(List<BrepLoop> items) : base(items) { } }
    public class BrepTrimList : ReadOnlyItems<BrepTrim> { internal BrepTrimList(List<BrepTrim> items) : base(items) { } }
    public class BrepVertexList : ReadOnlyItems<BrepVertex> { internal BrepVertexList(List<BrepVertex> items) : base(items) { } }
    public class MeshFaceList
    {
        private readonly List<int> _corners;
        internal MeshFaceList(List<int> corners) => _corners = corners;
        public int Count => _corners.Count / 3;
        // Triangles as A, B, C (asTriangles) or A, B, C, C (the quad form Rhino gives a triangle).
        public int[] ToIntArray(bool asTriangles) => asTriangles ? _corners.ToArray() : _corners.Chunk(3).SelectMany(t => t.Append(t[2])).ToArray();
    }
    public class MeshVertexList : ReadOnlyItems<Point3d>
    {
        internal MeshVertexList(List<Point3d> items) : base(items) { }
        public Point3d[] ToPoint3dArray() => this.ToArray();
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        // Each planar face cut by the plane gives segments between sorted loop crossings; they are then joined.
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            // Here intersectionPoints is always left empty. RhinoCommon can also report isolated
            // points where the plane only touches the Brep.
            intersectionPoints = Array.Empty<Point3d>();
            var pieces = new List<List<Point3d>>();
            foreach (var f in brep.F)
            {
                var fp = Facets.PlaneOf(f);
                var dir = Vector3d.CrossProduct(fp.Normal, plane.Normal);
                if (!fp.IsValid || !dir.Unitize()) continue; // parallel faces: no crossing curve (overlaps are not reported)
                double D(Point3d p) => (p - plane.Origin) * plane.Normal;
                var hits = f.SelectMany(Facets.Segments).Where(s => D(s.A) >= 0 != D(s.B) >= 0)
                    .Select(s => s.A + (s.B - s.A) * (D(s.A) / (D(s.A) - D(s.B)))).OrderBy(p => (p - plane.Origin) * dir).ToList();
                for (int i = 0; i + 1 < hits.Count; i += 2)
                    if (hits[i].DistanceTo(hits[i + 1]) > tolerance) pieces.Add(new List<Point3d> { hits[i], hits[i + 1] });
            }
            intersectionCurves = Facets.Join(pieces, tolerance).Select(c => (Curve)new PolylineCurve(c)).ToArray();
            return true;
        }

        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            a = b = RhinoMath.UnsetValue;
            Vector3d u = lineA.Direction, v = lineB.Direction, w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w, den = uu * vv - uv * uv;
            if (uu == 0 || vv == 0 || Math.Abs(den) <= 1e-12 * uu * vv) return false;
            double s = (uv * vw - vv * uw) / den, t = (uu * vw - uv * uw) / den;
            if (finiteSegments)
            {
                s = Math.Clamp(s, 0, 1); t = Math.Clamp((lineA.PointAt(s) - lineB.From) * v / vv, 0, 1);
                s = Math.Clamp((lineB.PointAt(t) - lineA.From) * u / uu, 0, 1);
            }
            if (tolerance > 0 && lineA.PointAt(s).DistanceTo(lineB.PointAt(t)) > tolerance) return false;
            a = s; b = t;
            return true;
        }
    }
}
