// Stand-in for RhinoCommon (Rhino 8): Rhino.Geometry base geometry, curves (all piecewise linear) and annotations.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    /// <summary>
    /// Every shape is stored as a list of points: curves are polylines, and annotations are placed
    /// by their plane. Bounding boxes, transforms and validity checks all use the points each type
    /// reports. Duplicate makes a copy with its own user-string table, then lets each type copy its
    /// arrays.
    /// </summary>
    public abstract class GeometryBase
    {
        private Dictionary<string, string> _userStrings = new();
        // Points whose box is the geometry's box (every shape here is bounded by its vertices).
        internal abstract IEnumerable<Point3d> ExtentPoints();
        internal abstract void Xform(Transform xform);
        internal virtual void DeepCopy() { }
        public virtual bool IsValid => ExtentPoints().Any() && ExtentPoints().All(p => p.IsValid);
        public GeometryBase Duplicate()
        {
            var g = (GeometryBase)MemberwiseClone();
            g._userStrings = new Dictionary<string, string>(_userStrings);
            g.DeepCopy();
            return g;
        }
        /// <summary>
        /// The accurate flag is ignored in this stub. The box spans the reported points, which for
        /// the polylines here is already tight; RhinoCommon uses the flag to choose between a fast
        /// box and a tight one.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new(ExtentPoints());
        // The box in the plane's coordinates, as RhinoCommon returns it.
        public BoundingBox GetBoundingBox(Plane plane) => new(ExtentPoints().Select(plane.ToLocal));
        /// <summary>
        /// This stub reports success for every transform, unlike RhinoCommon, which returns false
        /// when the transform cannot be applied.
        /// </summary>
        public bool Transform(Transform xform) { Xform(xform); return true; }
        public string? GetUserString(string key) => _userStrings.TryGetValue(key, out var v) ? v : null;
        // Host hook (RhinoCommon has it too): user text on geometry, read back by GetUserString.
        public bool SetUserString(string key, string? value)
        {
            if (value == null) return _userStrings.Remove(key);
            _userStrings[key] = value;
            return true;
        }
    }

    // Every curve the stand-in builds is a polyline: vertices P at increasing parameters K.
    public abstract class Curve : GeometryBase
    {
        internal Point3d[] P;
        internal double[] K;
        internal Curve(Point3d[] points, double[] parameters) { P = points; K = parameters; }
        internal static double[] ByLength(Point3d[] p)
        {
            var k = new double[p.Length];
            for (int i = 1; i < p.Length; i++) k[i] = k[i - 1] + p[i].DistanceTo(p[i - 1]);
            return k;
        }
        internal override IEnumerable<Point3d> ExtentPoints() => P;
        internal override void Xform(Transform xform) { for (int i = 0; i < P.Length; i++) P[i] = xform.Apply(P[i]); }
        internal override void DeepCopy() { P = (Point3d[])P.Clone(); K = (double[])K.Clone(); }
        public override bool IsValid => P.Length >= 2 && P.All(p => p.IsValid) && GetLength() > 0;
        public Curve DuplicateCurve() => (Curve)Duplicate();
        public Interval Domain => new(K[0], K[^1]);
        public Point3d PointAtStart => P[0];
        public Point3d PointAtEnd => P[^1];
        public bool IsClosed => P.Length > 2 && P[0].DistanceTo(P[^1]) <= RhinoMath.ZeroTolerance;
        public double GetLength() { double l = 0; for (int i = 1; i < P.Length; i++) l += P[i].DistanceTo(P[i - 1]); return l; }
        private int Segment(double t)
        {
            for (int i = 0; i < P.Length - 2; i++) if (t < K[i + 1]) return i;
            return P.Length - 2;
        }
        public Point3d PointAt(double t)
        {
            t = Math.Clamp(t, K[0], K[^1]);
            int i = Segment(t);
            double d = K[i + 1] - K[i];
            return d <= 0 ? P[i] : P[i] + (P[i + 1] - P[i]) * ((t - K[i]) / d);
        }
        public Vector3d TangentAt(double t)
        {
            int i = Segment(Math.Clamp(t, K[0], K[^1]));
            for (int j = i; j < P.Length - 1; j++) { var v = P[j + 1] - P[j]; if (v.Unitize()) return v; }
            for (int j = i - 1; j >= 0; j--) { var v = P[j + 1] - P[j]; if (v.Unitize()) return v; }
            return new Vector3d();
        }
        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = K[0];
            double best = double.MaxValue;
            for (int i = 0; i < P.Length - 1; i++)
            {
                var d = P[i + 1] - P[i];
                double l2 = d * d, s = l2 > 0 ? Math.Clamp(((testPoint - P[i]) * d) / l2, 0, 1) : 0;
                double dist = (P[i] + d * s).DistanceTo(testPoint);
                if (dist < best) { best = dist; t = K[i] + s * (K[i + 1] - K[i]); }
            }
            return P.Length >= 2;
        }
        // Parameter at arc length s (absolute).
        private double ParameterAtLength(double s)
        {
            for (int i = 0; i < P.Length - 1; i++)
            {
                double l = P[i + 1].DistanceTo(P[i]);
                if (s <= l || i == P.Length - 2) return l <= 0 ? K[i] : K[i] + Math.Clamp(s / l, 0, 1) * (K[i + 1] - K[i]);
                s -= l;
            }
            return K[^1];
        }
        public bool NormalizedLengthParameter(double s, out double t)
        {
            double l = GetLength();
            t = l > 0 ? ParameterAtLength(s * l) : K[0];
            return l > 0;
        }
        public double[]? DivideByCount(int segmentCount, bool includeEnds) => DivideByCount(segmentCount, includeEnds, out _);
        public double[]? DivideByCount(int segmentCount, bool includeEnds, out Point3d[]? points)
        {
            points = null;
            double l = GetLength();
            if (segmentCount < 1 || l <= 0) return null;
            int first = includeEnds ? 0 : 1, last = includeEnds && !IsClosed ? segmentCount : segmentCount - 1;
            var ts = Enumerable.Range(first, Math.Max(0, last - first + 1)).Select(k => ParameterAtLength(l * k / segmentCount)).ToArray();
            points = ts.Select(PointAt).ToArray();
            return ts;
        }
        public Curve[] DuplicateSegments() => Enumerable.Range(0, P.Length - 1).Where(i => P[i] != P[i + 1])
            .Select(i => (Curve)new LineCurve(P[i], P[i + 1])).ToArray();
        public bool IsLinear(double tolerance)
        {
            if (IsClosed || !IsValid) return false;
            var c = new LineCurve(P[0], P[^1]);
            return P.All(p => c.ClosestPoint(p, out var t) && c.PointAt(t).DistanceTo(p) <= tolerance);
        }
        public bool IsShort(double tolerance) => GetLength() <= tolerance;
        // Interior vertices where the direction turns are the curve's G1 discontinuities.
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            // In this stub continuityType is never read, so every kind of continuity request finds
            // the same turning vertices, unlike RhinoCommon, where the requested continuity
            // decides what counts as a discontinuity.
            t = RhinoMath.UnsetValue;
            double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
            var found = Enumerable.Range(1, Math.Max(0, P.Length - 2))
                .Where(i => K[i] > lo && K[i] < hi && Kink(i)).Select(i => K[i]).ToList();
            if (found.Count == 0) return false;
            t = t0 <= t1 ? found.Min() : found.Max();
            return true;
        }
        private bool Kink(int i)
        {
            var a = P[i] - P[i - 1]; var b = P[i + 1] - P[i];
            return a.Unitize() && b.Unitize() && a * b < Math.Cos(RhinoMath.ToRadians(1.0));
        }
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(P.Length);
            polyline.AddRange(P);
            return P.Length >= 2;
        }
    }

    // A point object (host hook: ObjectTable.AddPoint).
    public class Point : GeometryBase
    {
        public Point(Point3d location) => Location = location;
        public Point3d Location { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Location };
        internal override void Xform(Transform xform) => Location = xform.Apply(Location);
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }, new[] { 0, from.DistanceTo(to) }) { }
        public Line Line => new(P[0], P[1]);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points.ToArray(), Array.Empty<double>())
            => K = Enumerable.Range(0, P.Length).Select(i => (double)i).ToArray();
    }

    // Degree-1 NURBS (rectangles); parameterised by arc length.
    public class NurbsCurve : Curve
    {
        internal NurbsCurve(Point3d[] points) : base(points, ByLength(points)) { }
    }

    // Stands behind InstanceObject.Geometry: the definition's geometry placed by the instance transform.
    internal sealed class InstanceReferenceGeometry : GeometryBase
    {
        internal InstanceDefinition Definition;
        internal Transform Xf;
        internal InstanceReferenceGeometry(InstanceDefinition definition, Transform xform) { Definition = definition; Xf = xform; }
        internal override IEnumerable<Point3d> ExtentPoints() => Definition.GetObjects()
            .SelectMany(o => o.Geometry.ExtentPoints()).Select(p => Xf.Apply(p)).ToList();
        internal override void Xform(Transform xform) => Xf = xform * Xf;
    }

    public abstract class AnnotationBase : GeometryBase
    {
        public Guid DimensionStyleId { get; set; }
        public string PlainText { get; set; } = string.Empty;
        public Plane Plane { get; set; } = Plane.WorldXY;
        public double TextHeight { get; set; } = 1.0;
        /// <summary>
        /// The box of text or a dimension collapses to its plane origin in this stub, while
        /// RhinoCommon's box covers the drawn text.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { Plane.Origin };
        internal override void Xform(Transform xform) { var p = Plane; p.Transform(xform); Plane = p; }
    }

    public class TextEntity : AnnotationBase
    {
        public TextJustification Justification { get; set; }
    }

    public abstract class Dimension : AnnotationBase
    {
        public abstract double NumericValue { get; }
    }

    public class LinearDimension : Dimension
    {
        private Point3d _p1, _p2, _line;
        private Vector3d _dir;
        private LinearDimension() { }
        // A rotated dimension measures along 'horizontal' turned by rotationInPlane around the plane normal.
        public static LinearDimension? Create(AnnotationType dimType, DimensionStyle dimStyle, Plane plane, Vector3d horizontal,
            Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint, double rotationInPlane)
        {
            if (!plane.IsValid) return null;
            var h = horizontal - plane.Normal * (horizontal * plane.Normal);
            var dir = h * Math.Cos(rotationInPlane) + Vector3d.CrossProduct(plane.Normal, h) * Math.Sin(rotationInPlane);
            if (!dir.Unitize()) return null;
            return new LinearDimension
            {
                Plane = new Plane(plane.Origin, h, Vector3d.CrossProduct(plane.Normal, h)),
                DimensionStyleId = dimStyle?.Id ?? Guid.Empty,
                _p1 = defpoint1, _p2 = defpoint2, _line = dimlinepoint, _dir = dir
            };
        }
        public override double NumericValue => Math.Abs((_p2 - _p1) * _dir);
        // Rhino's default dimension style: two decimals, no round-off.
        public int LengthResolution => 2;
        public double LengthRoundoff => 0.0;
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { _p1, _p2, _line };
        internal override void Xform(Transform xform)
        {
            var o = xform.Apply(_p1);
            _dir = (xform.Apply(_p1 + _dir) - o).Unit();
            _p1 = o; _p2 = xform.Apply(_p2); _line = xform.Apply(_line);
            base.Xform(xform);
        }
    }
}
