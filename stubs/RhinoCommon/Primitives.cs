// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Interval, BoundingBox, Line, Arc, Circle, Polyline.
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Collections;

namespace Rhino.Geometry
{
    public struct Interval : IEquatable<Interval>
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        /// <summary>T1 - T0 (negative for a decreasing interval).</summary>
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => T0 < T1;
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
        public double NormalizedParameterAt(double intervalParameter) => T1 == T0 ? 0 : (intervalParameter - T0) / (T1 - T0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;

        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public bool Equals(Interval other) => this == other;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }

    /// <summary>World-axis aligned box. Empty (invalid) when Min is greater than Max.</summary>
    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        { Min = new Point3d(minX, minY, minZ); Max = new Point3d(maxX, maxY, maxZ); }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            if (points != null) foreach (var p in points) Union(p);
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

        /// <summary>The common part of two boxes; Empty when they do not overlap.</summary>
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                                    new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => 0.5 * (Min + Max);
        public Vector3d Diagonal => Max - Min;

        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            if (!IsValid) { Min = point; Max = point; return; }
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            Union(other.Min); Union(other.Max);
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }

        public bool Contains(Point3d point) =>
            IsValid && point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;

        /// <summary>Corners: bottom (z = min) counter-clockwise from Min, then top.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            double x0 = Min.X, y0 = Min.Y, z0 = Min.Z, x1 = Max.X, y1 = Max.Y, z1 = Max.Z;
            return new[]
            {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1),
            };
        }

        /// <summary>Replaces the box with the bounding box of its transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            var corners = GetCorners();
            if (corners == null) return false;
            var b = Empty;
            foreach (var c in corners) b.Union(xform * c);
            this = b;
            return true;
        }

        public override string ToString() => $"{Min} - {Max}";
    }

    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1)
        { From = new Point3d(x0, y0, z0); To = new Point3d(x1, y1, z1); }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        /// <summary>Lengthens the line by the given distances before From and after To.</summary>
        public bool Extend(double startLength, double endLength)
        {
            Vector3d d = UnitTangent;
            if (d.IsZero || !d.IsValid) return false;
            Point3d from = From - d * startLength, to = To + d * endLength;
            From = from; To = to;
            return true;
        }
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

        public Point3d PointAt(double t) => From + (To - From) * t;

        /// <summary>Parameter (0 at From, 1 at To) of the closest point on the infinite line.</summary>
        public double ClosestParameter(Point3d point)
        {
            Vector3d d = Direction;
            double len2 = d.SquareLength;
            return len2 <= 0 ? 0 : ((point - From) * d) / len2;
        }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) => ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);

        public void Flip() { var f = From; From = To; To = f; }
        public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }

        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.FromLine(this) : null;

        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line other) => this == other;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ (To.GetHashCode() * 397);
        public override string ToString() => $"{From},{To}";
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        /// <summary>The plane is moved to the center, keeping its axes.</summary>
        public Circle(Plane plane, Point3d center, double radius)
            : this(new Plane { Origin = center, XAxis = plane.XAxis, YAxis = plane.YAxis, ZAxis = plane.ZAxis }, radius) { }

        /// <summary>Angle in [0, 2pi) of the point's projection on the circle's plane; false at the center.</summary>
        public bool ClosestParameter(Point3d testPoint, out double t)
        {
            Plane.ClosestParameter(testPoint, out double u, out double v);
            t = 0;
            if (Math.Abs(u) < 1e-12 && Math.Abs(v) < 1e-12) return false;
            t = Math.Atan2(v, u);
            if (t < 0) t += 2 * Math.PI;
            return true;
        }

        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Point3d center, double radius)
            : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public double Circumference => 2 * Math.PI * Math.Abs(Radius);
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;

        /// <summary>Point at angle t (radians) from the plane's X axis.</summary>
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        /// <summary>
        /// Only the plane is transformed, and Plane.Transform re-unitizes its axes, so Radius never
        /// changes: scaling by 2 moves the center but keeps the size. Rhino's Circle.Transform
        /// scales the radius along with the circle.
        /// </summary>
        public bool Transform(Transform xform) { var p = Plane; bool ok = p.Transform(xform); Plane = p; return ok; }
        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.FromArc(new Arc(this, 2 * Math.PI)) : null;
    }

    /// <summary>A circular arc: a plane, a radius and an angle interval in radians measured from the plane's X axis.</summary>
    public struct Arc
    {
        /// <summary>Arc on the plane's axes moved to center, from angle 0 to angleRadians.</summary>
        public Arc(Plane plane, Point3d center, double radius, double angleRadians)
            : this(new Circle(plane, center, radius), angleRadians) { }

        public static Arc Unset => new Arc { Plane = Plane.Unset, Radius = RhinoMath.UnsetValue, AngleDomain = Interval.Unset };

        public Arc(Plane plane, double radius, double angleRadians)
        { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }

        public Arc(Circle circle, double angleRadians)
        { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = new Interval(0, angleRadians); }

        public Arc(Circle circle, Interval angleIntervalRadians)
        { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }

        /// <summary>The arc from start through interior to end; invalid (radius 0) when the points are collinear.</summary>
        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            Vector3d a = pointOnInterior - startPoint, b = endPoint - startPoint;
            Vector3d n = Vector3d.CrossProduct(a, b);
            if (n.Length <= 1e-12 * Math.Max(1e-300, a.Length * b.Length))
            {
                Plane = Plane.WorldXY; Radius = 0; AngleDomain = new Interval(0, 0);
                return;
            }
            // Circumcentre of the three points.
            Vector3d cen = (Vector3d.CrossProduct(n, a) * b.SquareLength + Vector3d.CrossProduct(b, n) * a.SquareLength) / (2 * n.SquareLength);
            Point3d center = startPoint + cen;
            Vector3d x = startPoint - center;
            Vector3d y = Vector3d.CrossProduct(n, x);
            var plane = new Plane(center, x, y);
            double end = Math.Atan2((endPoint - center) * plane.YAxis, (endPoint - center) * plane.XAxis);
            if (end <= 0) end += 2 * Math.PI;
            Plane = plane; Radius = x.Length; AngleDomain = new Interval(0, end);
        }

        /// <summary>
        /// The arc that leaves pointA along tangentA and ends at pointB. Invalid (unset plane) when
        /// the tangent is zero, the points coincide or pointB lies on the tangent line.
        /// </summary>
        public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
        {
            Plane = Plane.Unset; Radius = 0; AngleDomain = new Interval(0, 0);
            Vector3d t = tangentA, chord = pointB - pointA;
            if (!t.Unitize() || chord.Length <= RhinoMath.ZeroTolerance) return;
            Vector3d n = Vector3d.CrossProduct(t, chord);
            if (n.Length <= RhinoMath.ZeroTolerance * chord.Length) return;
            Vector3d toCenter = Vector3d.CrossProduct(n, t); toCenter.Unitize();
            double r = (chord * chord) / (2 * (toCenter * chord));
            Point3d center = pointA + toCenter * r;
            Plane = new Plane(center, pointA - center, t);
            Radius = r;
            Vector3d e = pointB - center;
            double angle = Math.Atan2(e * Plane.YAxis, e * Plane.XAxis);
            if (angle <= 0) angle += 2 * Math.PI;
            AngleDomain = new Interval(0, angle);
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public double StartAngle => AngleDomain.T0;
        public double EndAngle => AngleDomain.T1;
        public double Angle => AngleDomain.Length;
        public Point3d Center => Plane.Origin;
        public double Length => Math.Abs(Angle * Radius);
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public bool IsValid => Plane.IsValid && Radius > 0 && Angle > 0 && Angle <= 2 * Math.PI + RhinoMath.ZeroTolerance;

        /// <summary>Point at angle t in radians.</summary>
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        /// <summary>
        /// As with Circle, Radius is left untouched and Plane.Transform re-unitizes the axes, so a
        /// scale moves the arc without resizing it. Rhino's Arc.Transform changes the radius with
        /// the scale.
        /// </summary>
        public bool Transform(Transform xform) { var p = Plane; bool ok = p.Transform(xform); Plane = p; return ok; }
        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.FromArc(this) : null;
    }

    /// <summary>An ordered list of points; closed when the last point equals the first.</summary>
    public class Polyline : Point3dList
    {
        public Polyline() { }
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        /// <summary>
        /// Only the point count is checked here. RhinoCommon's Polyline.IsValid also rejects
        /// invalid points and zero-length segments, so a list of two equal points is valid in this
        /// stub but not in Rhino.
        /// </summary>
        public bool IsValid => Count >= 2;
        public bool IsClosed => Count >= 3 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);

        public double Length
        {
            get
            {
                double len = 0;
                for (int i = 1; i < Count; i++) len += this[i - 1].DistanceTo(this[i]);
                return len;
            }
        }

        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
        public Polyline Duplicate() => new Polyline(this);

        /// <summary>Degree 1 curve through the points, parameterized by arc length.</summary>
        public NurbsCurve ToNurbsCurve() => Count >= 2 ? NurbsCurve.FromPolyline(this) : null;
        public PolylineCurve ToPolylineCurve() => Count >= 2 ? new PolylineCurve(this) : null;
    }
}

namespace Rhino.Collections
{
    using Rhino.Geometry;

    public class Point3dList : List<Point3d>
    {
        public Point3dList() { }
        public Point3dList(int initialCapacity) : base(initialCapacity) { }
        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }

        public Point3d First { get => this[0]; set => this[0] = value; }
        public Point3d Last { get => this[Count - 1]; set => this[Count - 1] = value; }
        public BoundingBox BoundingBox => new BoundingBox(this);

        public void Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++) this[i] = xform * this[i];
        }
    }

    /// <summary>String-keyed user data kept on geometry. Values keep the type they were stored with.</summary>
    public class ArchivableDictionary
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public int Count => _items.Count;
        public ICollection<string> Keys => _items.Keys;
        public ICollection<object> Values => _items.Values;

        /// <summary>Throws KeyNotFoundException for a missing key.</summary>
        public object this[string key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public bool ContainsKey(string key) => key != null && _items.ContainsKey(key);
        public bool TryGetValue(string key, out object value) => _items.TryGetValue(key, out value);
        /// <summary>True when the key holds a bool.</summary>
        public bool TryGetBool(string key, out bool value)
        {
            value = false;
            if (key == null || !_items.TryGetValue(key, out object o) || !(o is bool b)) return false;
            value = b;
            return true;
        }
        /// <summary>True when the key holds an int.</summary>
        public bool TryGetInteger(string key, out int value)
        {
            value = 0;
            if (key == null || !_items.TryGetValue(key, out object o) || !(o is int i)) return false;
            value = i;
            return true;
        }
        public bool Remove(string key) => _items.Remove(key);
        public void Clear() => _items.Clear();

        public bool Set(string key, bool val) => Put(key, val);
        public bool Set(string key, int val) => Put(key, val);
        public bool Set(string key, long val) => Put(key, val);
        public bool Set(string key, float val) => Put(key, val);
        public bool Set(string key, double val) => Put(key, val);
        public bool Set(string key, string val) => Put(key, val);
        public bool Set(string key, Guid val) => Put(key, val);
        public bool Set(string key, Point3d val) => Put(key, val);
        public bool Set(string key, Vector3d val) => Put(key, val);

        private bool Put(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            _items[key] = value;
            return true;
        }

        /// <summary>Copy of the dictionary; values are value types or strings, so a shallow copy suffices.</summary>
        public ArchivableDictionary Clone()
        {
            var d = new ArchivableDictionary();
            foreach (var kv in _items) d._items[kv.Key] = kv.Value;
            return d;
        }
    }
}
