// Stand-in for RhinoCommon (Rhino 8): Rhino.Geometry value types (points, vectors, planes, transforms, boxes) and Rhino.Collections.
using System.Collections;
using Rhino.Collections;

namespace Rhino.Collections
{
    public class RhinoList<T> : List<T>
    {
        public RhinoList() { }
        public RhinoList(int initialCapacity) : base(initialCapacity) { }
    }
}

namespace Rhino.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static Point2d Origin => new(0, 0);
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new(0, 0, 0);
        public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public void Transform(Transform xform) => this = xform.Apply(this);
        public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
        public static Point3d operator *(double t, Point3d a) => a * t;
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object? obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
        internal Vector3d V => new(X, Y, Z);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny() => Math.Abs(X) <= RhinoMath.ZeroTolerance && Math.Abs(Y) <= RhinoMath.ZeroTolerance && Math.Abs(Z) <= RhinoMath.ZeroTolerance;
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool Unitize()
        {
            var l = Length;
            if (!IsValid || l <= 0 || double.IsNaN(l) || double.IsInfinity(l)) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        // Angle from a to b measured counter-clockwise around vNormal, in [0, 2*pi).
        public static double VectorAngle(Vector3d a, Vector3d b, Vector3d vNormal)
        {
            var n = vNormal; if (!n.Unitize()) return RhinoMath.UnsetValue;
            var pa = a - n * (a * n); var pb = b - n * (b * n);
            if (!pa.Unitize() || !pb.Unitize()) return RhinoMath.UnsetValue;
            var ang = Math.Atan2(CrossProduct(pa, pb) * n, pa * pb);
            return ang < 0 ? ang + 2 * Math.PI : ang;
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static double operator *(Vector3d a, Vector3d b) => Multiply(a, b);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
        public bool Equals(Vector3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object? obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
        internal Vector3d Unit() { var v = this; return v.Unitize() ? v : Unset; }
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => (T0 + T1) * 0.5;
        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Vector3d Direction => To - From;
        public double Length => Direction.Length;
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Point3d PointAt(double t) => From + (To - From) * t;
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            var x = xDirection.Unit();
            var z = Vector3d.CrossProduct(x, yDirection).Unit();
            XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x).Unit();
        }
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal.Unit();
            var x = Math.Abs(z.Z) < 0.9 ? Vector3d.CrossProduct(Vector3d.ZAxis, z) : Vector3d.CrossProduct(Vector3d.YAxis, z);
            this = new Plane(origin, x, Vector3d.CrossProduct(z, x));
        }
        public Plane(Plane other) => this = other;
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; private set; }
        public Vector3d YAxis { get; private set; }
        public Vector3d ZAxis { get; private set; }
        public Vector3d Normal => ZAxis;
        public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        /// <summary>
        /// Only the X and Y axes are tested here: that they are unit length and perpendicular.
        /// RhinoCommon's Plane.IsValid also requires the Z axis to complete a right-handed
        /// orthonormal frame.
        /// </summary>
        public bool IsValid => Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid
            && Math.Abs(XAxis.Length - 1) < 1e-9 && Math.Abs(YAxis.Length - 1) < 1e-9 && Math.Abs(XAxis * YAxis) < 1e-9;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        internal Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            var d = testPoint - Origin; s = d * XAxis; t = d * YAxis;
            return IsValid;
        }
        public Point3d ClosestPoint(Point3d testPoint) => ClosestParameter(testPoint, out var s, out var t) ? PointAt(s, t) : Point3d.Unset;
        internal Point3d ToLocal(Point3d p) { var d = p - Origin; return new Point3d(d * XAxis, d * YAxis, d * ZAxis); }
        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, Origin));
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            var o = xform.Apply(Origin);
            var p = new Plane(o, xform.Apply(Origin + XAxis) - o, xform.Apply(Origin + YAxis) - o);
            if (!p.IsValid) return false;
            this = p;
            return true;
        }
    }

    public struct Transform
    {
        // Row-major 4x4 matrix m[row, col]; points are column vectors, so (a * b) applies b first.
        private double[,]? _m;
        /// <summary>
        /// A default Transform acts as the identity here, because the matrix is filled in lazily on
        /// first use. In RhinoCommon, Transform is a struct whose default value is the all-zero
        /// matrix.
        /// </summary>
        private double[,] M => _m ??= Id();
        private static double[,] Id() => new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
        public static Transform Identity => new() { _m = Id() };
        public static Transform Translation(double dx, double dy, double dz)
        {
            var m = Id(); m[0, 3] = dx; m[1, 3] = dy; m[2, 3] = dz;
            return new Transform { _m = m };
        }
        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Scale(Point3d anchor, double scaleFactor) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), scaleFactor, scaleFactor, scaleFactor);
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var m = new double[4, 4];
            m[0, 0] = xScaleFactor; m[1, 1] = yScaleFactor; m[2, 2] = zScaleFactor; m[3, 3] = 1;
            return PlaneToPlane(Plane.WorldXY, plane) * new Transform { _m = m } * PlaneToPlane(plane, Plane.WorldXY);
        }
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis.Unit();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var m = new double[,]
            {
                { t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y, 0 },
                { t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X, 0 },
                { t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c, 0 },
                { 0, 0, 0, 1 }
            };
            return Translation(rotationCenter.X, rotationCenter.Y, rotationCenter.Z) * new Transform { _m = m }
                * Translation(-rotationCenter.X, -rotationCenter.Y, -rotationCenter.Z);
        }
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            // x -> O1 + sum_i ((x - O0) . A0_i) A1_i
            Vector3d[] a0 = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, a1 = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            var m = new double[4, 4]; m[3, 3] = 1;
            double[] A(Vector3d v) => new[] { v.X, v.Y, v.Z };
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    for (int i = 0; i < 3; i++) m[r, c] += A(a1[i])[r] * A(a0[i])[c];
            var o0 = A(plane0.Origin.V); var o1 = A(plane1.Origin.V);
            for (int r = 0; r < 3; r++) m[r, 3] = o1[r] - (m[r, 0] * o0[0] + m[r, 1] * o0[1] + m[r, 2] * o0[2]);
            return new Transform { _m = m };
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var m = new double[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++) m[r, c] += a.M[r, k] * b.M[k, c];
            return new Transform { _m = m };
        }
        internal Point3d Apply(Point3d p)
        {
            var m = M;
            double w = m[3, 0] * p.X + m[3, 1] * p.Y + m[3, 2] * p.Z + m[3, 3];
            if (w == 0) w = 1;
            return new Point3d((m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3]) / w,
                (m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3]) / w,
                (m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]) / w);
        }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) * 0.5;
        public Vector3d Diagonal => Max - Min;
        public bool Contains(BoundingBox box) => IsValid && box.IsValid
            && box.Min.X >= Min.X && box.Min.Y >= Min.Y && box.Min.Z >= Min.Z
            && box.Max.X <= Max.X && box.Max.Y <= Max.Y && box.Max.Z <= Max.Z;
        public bool Contains(Point3d point) => Contains(new BoundingBox(point, point));
        public void Inflate(double amount)
        {
            if (!IsValid) return;
            Min = new Point3d(Min.X - amount, Min.Y - amount, Min.Z - amount);
            Max = new Point3d(Max.X + amount, Max.Y + amount, Max.Z + amount);
        }
        public Point3d[] GetCorners()
        {
            Point3d a = Min, b = Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z)
            };
        }
        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            if (!IsValid) { Min = Max = point; return; }
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            Union(other.Min); Union(other.Max);
        }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
    }

    public struct Rectangle3d
    {
        private readonly Plane _plane;
        private readonly Interval _x, _y;
        public Rectangle3d(Plane plane, Interval width, Interval height) { _plane = plane; _x = width; _y = height; }
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            plane.ClosestParameter(cornerA, out var a0, out var a1);
            plane.ClosestParameter(cornerB, out var b0, out var b1);
            this = new Rectangle3d(plane, new Interval(a0, b0), new Interval(a1, b1));
        }
        private Point3d[] Corners() => new[]
        {
            _plane.PointAt(_x.T0, _y.T0), _plane.PointAt(_x.T1, _y.T0), _plane.PointAt(_x.T1, _y.T1), _plane.PointAt(_x.T0, _y.T1), _plane.PointAt(_x.T0, _y.T0)
        };
        public Polyline ToPolyline() { var p = new Polyline(5); p.AddRange(Corners()); return p; }
        public NurbsCurve ToNurbsCurve() => new(Corners());
    }

    public class Polyline : RhinoList<Point3d>
    {
        public Polyline() { }
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public int SegmentCount => Math.Max(0, Count - 1);
        public Line SegmentAt(int index) => new(this[index], this[index + 1]);
    }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
    }

    // InvalidType (0) marks a reference to a whole object.
    public enum ComponentIndexType { InvalidType = 0, BrepFace = 3, InstanceDefinitionPart = 28 }
    public enum AnnotationType { Rotated = 2 }
    public enum BrepLoopType { Outer = 1, Inner = 2 }
    public enum Continuity { G1_continuous = 12 }
    public enum SilhouetteType { None = 0, Tangent, Crease, SectionCut, Boundary, SmoothTangent, HatchCover, NormalCover, HatchBoundary, FeatureCurve, FeatureCrossing }
    public enum TextJustification { MiddleCenter = 1, MiddleRight }

    /// <summary>
    /// These event arguments carry only the element id. RhinoCommon's RTreeEventArgs also has a
    /// Cancel flag that lets a callback stop the search, and this stub has no such flag.
    /// </summary>
    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) => Id = id;
        public int Id { get; }
    }

    public class RTree
    {
        private readonly List<(BoundingBox Box, int Id)> _items = new();
        public bool Insert(BoundingBox box, int elementId) { if (!box.IsValid) return false; _items.Add((box, elementId)); return true; }
        /// <summary>
        /// Search tests every inserted box against the query in insertion order and always returns
        /// true. A stored box counts as a hit when it touches the query on every axis, so boxes
        /// that only share a face or an edge are reported.
        /// </summary>
        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            foreach (var (b, id) in _items.ToList())
                if (b.Min.X <= box.Max.X && b.Max.X >= box.Min.X && b.Min.Y <= box.Max.Y && b.Max.Y >= box.Min.Y && b.Min.Z <= box.Max.Z && b.Max.Z >= box.Min.Z)
                    callback(this, new RTreeEventArgs(id));
            return true;
        }
    }
}
