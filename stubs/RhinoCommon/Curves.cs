// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: geometry base and curves.
// Every curve keeps a polyline of sample points with a parameter per point; all curve queries work on it.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Geometry
{
    public abstract class CommonObject
    {
        private ArchivableDictionary _userDictionary;
        public ArchivableDictionary UserDictionary => _userDictionary ?? (_userDictionary = new ArchivableDictionary());

        /// <summary>Copies the user dictionary of this object into a fresh clone.</summary>
        internal void CopyUserDataTo(CommonObject clone) => clone._userDictionary = _userDictionary?.Clone();

        private System.Collections.Generic.Dictionary<string, string> _userStrings;

        /// <summary>Keeps a named text on the object; a null value removes it.</summary>
        public bool SetUserString(string key, string value)
        {
            if (key == null) return false;
            _userStrings = _userStrings ?? new System.Collections.Generic.Dictionary<string, string>();
            if (value == null) _userStrings.Remove(key); else _userStrings[key] = value;
            return true;
        }
    }

    public abstract class GeometryBase : CommonObject
    {
        /// <summary>Deep copy, including the user dictionary.</summary>
        public virtual GeometryBase Duplicate()
        {
            var copy = (GeometryBase)MemberwiseClone();
            CopyUserDataTo(copy);
            copy.DeepenCopy();
            return copy;
        }

        /// <summary>Called on a memberwise clone to give it its own copies of mutable state.</summary>
        internal virtual void DeepenCopy() { }

        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
        public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(x, y, z));

        /// <summary>World-aligned box; the stand-in's boxes are always computed from the sample points.</summary>
        public abstract BoundingBox GetBoundingBox(bool accurate);

        public virtual bool IsValid => true;
    }

    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }

    /// <summary>
    /// Base of all curves. P holds the sample points, T their increasing parameters and K marks the
    /// "kept" points (polyline vertices and segment joints). A span between two kept points is an exact
    /// straight segment; any other span is a piece of a finely sampled smooth curve.
    /// </summary>
    public abstract partial class Curve : GeometryBase
    {
        internal Point3d[] P = new Point3d[0];
        internal double[] T = new double[0];
        internal bool[] K = new bool[0];

        internal void SetSamples(IList<Point3d> points, IList<double> parameters, IList<bool> kept)
        {
            P = points.ToArray();
            T = parameters.ToArray();
            K = kept.ToArray();
        }

        internal override void DeepenCopy()
        {
            P = (Point3d[])P.Clone(); T = (double[])T.Clone(); K = (bool[])K.Clone();
        }

        internal bool IsExactPolyline => K.Length >= 2 && K.All(k => k);

        public Curve DuplicateCurve() => (Curve)Duplicate();

        public Interval Domain
        {
            get => T.Length == 0 ? Interval.Unset : new Interval(T[0], T[T.Length - 1]);
            set
            {
                Interval old = Domain;
                if (T.Length < 2 || !value.IsIncreasing) return;
                for (int i = 0; i < T.Length; i++) T[i] = value.ParameterAt(old.NormalizedParameterAt(T[i]));
            }
        }

        public Point3d PointAtStart => P.Length > 0 ? P[0] : Point3d.Unset;
        public Point3d PointAtEnd => P.Length > 0 ? P[P.Length - 1] : Point3d.Unset;
        public bool IsClosed => P.Length >= 3 && P[0].DistanceTo(P[P.Length - 1]) <= RhinoMath.ZeroTolerance;
        public override bool IsValid => P.Length >= 2 && GetLength() > RhinoMath.ZeroTolerance; // a curve with no length is not valid

        public double GetLength()
        {
            double len = 0;
            for (int i = 1; i < P.Length; i++) len += P[i - 1].DistanceTo(P[i]);
            return len;
        }

        // Index i of the span [T[i], T[i+1]] holding t (clamped to the domain).
        private int SpanIndex(double t)
        {
            int n = T.Length;
            if (n < 2 || t <= T[0]) return 0;
            if (t >= T[n - 1]) return n - 2;
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (T[mid] <= t) lo = mid; else hi = mid;
            }
            return lo;
        }

        public Point3d PointAt(double t)
        {
            if (P.Length == 0) return Point3d.Unset;
            if (P.Length == 1) return P[0];
            int i = SpanIndex(t);
            double s = (t - T[i]) / (T[i + 1] - T[i]);
            s = Math.Max(0, Math.Min(1, s));
            return P[i] + (P[i + 1] - P[i]) * s;
        }

        /// <summary>
        /// Unit tangent: the span direction on straight spans; on smooth spans the tangents estimated at the
        /// span's two sample points are blended.
        /// </summary>
        public Vector3d TangentAt(double t)
        {
            if (P.Length < 2) return Vector3d.Zero;
            int i = SpanIndex(t);
            Vector3d d = Unit(P[i + 1] - P[i]);
            if (K[i] && K[i + 1]) return d;
            double s = Math.Max(0, Math.Min(1, (t - T[i]) / (T[i + 1] - T[i])));
            Vector3d v = SampleTangent(i, i + 1) * (1 - s) + SampleTangent(i + 1, i) * s;
            return v.Unitize() ? v : d;
        }

        // Tangent at sample i of a smooth span towards sample j = i ± 1: central difference inside a smooth run,
        // mirrored about the span chord at a kept point (exact for sampled circles).
        private Vector3d SampleTangent(int i, int j)
        {
            int lo = Math.Min(i, j), hi = Math.Max(i, j);
            Vector3d chord = Unit(P[hi] - P[lo]);
            if (!K[i] && i > 0 && i < P.Length - 1) return Unit(P[i + 1] - P[i - 1]);
            if (K[j] || j == 0 || j == P.Length - 1) return chord;
            Vector3d tj = Unit(P[j + 1] - P[j - 1]);
            Vector3d ti = chord * (2 * (chord * tj)) - tj;
            return Unit(ti);
        }

        private static Vector3d Unit(Vector3d v) { v.Unitize(); return v; }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < P.Length; i++) P[i] = xform * P[i];
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(P);

        /// <summary>Reverses direction; the domain becomes [-T1, -T0].</summary>
        public virtual bool Reverse()
        {
            Array.Reverse(P); Array.Reverse(K); Array.Reverse(T);
            for (int i = 0; i < T.Length; i++) T[i] = -T[i];
            return true;
        }

        /// <summary>True when the curve is made only of straight segments.</summary>
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = IsExactPolyline ? new Polyline(P) : null;
            return polyline != null;
        }

        /// <summary>
        /// Polyline approximation: kept points stay; smooth runs are reduced so that the chord deviation stays
        /// within tolerance and the chord turns at most angleTolerance from the sampled direction.
        /// Segments longer than maximumSegmentLength (when positive and finite) are subdivided.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumSegmentLength, double maximumSegmentLength)
        {
            if (P.Length < 2) return null;
            double maxLen = maximumSegmentLength > 0 && !double.IsInfinity(maximumSegmentLength) && maximumSegmentLength < 1e300
                ? maximumSegmentLength : double.MaxValue;
            var idx = new List<int> { 0 };
            int a = 0;
            while (a < P.Length - 1)
            {
                int b = a + 1;
                while (b < P.Length - 1 && !K[b]) b++;
                if (b > a + 1) ReduceRun(a, b, Math.Max(tolerance, 1e-9), angleTolerance, maxLen, idx);
                else idx.Add(b);
                a = b;
            }
            var pts = new List<Point3d> { P[0] };
            for (int j = 1; j < idx.Count; j++)
            {
                Point3d p0 = P[idx[j - 1]], p1 = P[idx[j]];
                int pieces = maxLen < double.MaxValue ? (int)Math.Ceiling(p0.DistanceTo(p1) / maxLen) : 1;
                for (int k = 1; k < pieces; k++) pts.Add(p0 + (p1 - p0) * ((double)k / pieces));
                pts.Add(p1);
            }
            var result = new PolylineCurve(pts);
            CopyUserDataTo(result);
            return result;
        }

        // Greedy chord reduction of the smooth run a..b (a and b kept); appends the chosen indices after a.
        private void ReduceRun(int a, int b, double tol, double angTol, double maxLen, List<int> idx)
        {
            int i = a;
            while (i < b)
            {
                int j = i + 1;
                while (j < b && ChordOk(i, j + 1, tol, angTol, maxLen)) j++;
                idx.Add(j);
                i = j;
            }
        }

        private bool ChordOk(int i, int j, double tol, double angTol, double maxLen)
        {
            var chord = new Line(P[i], P[j]);
            if (chord.Length > maxLen) return false;
            Vector3d dir = chord.Direction;
            for (int k = i + 1; k < j; k++)
                if (chord.DistanceTo(P[k], true) > tol) return false;
            if (angTol > 0 && !dir.IsZero)
                for (int k = i; k < j; k++)
                {
                    Vector3d s = P[k + 1] - P[k];
                    if (!s.IsZero && Vector3d.VectorAngle(dir, s) > angTol) return false;
                }
            return true;
        }

        /// <summary>
        /// Plane of a planar curve (all samples within tolerance). A plane parallel to world XY gets the
        /// world X and Y axes; the origin is the average of the sample points.
        /// </summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            if (P.Length < 2) return false;
            int count = IsClosed ? P.Length - 1 : P.Length;
            Point3d c = Point3d.Origin;
            for (int i = 0; i < count; i++) c += (Vector3d)P[i];
            c /= count;
            Vector3d n = PlaneNormal(c);
            if (n.IsZero) return false;
            if (Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12) n = Vector3d.ZAxis;
            plane = n == Vector3d.ZAxis ? new Plane(c, Vector3d.XAxis, Vector3d.YAxis) : new Plane(c, n);
            foreach (var p in P)
                if (Math.Abs(plane.DistanceTo(p)) > Math.Max(tolerance, RhinoMath.ZeroTolerance)) { plane = Plane.Unset; return false; }
            return true;
        }

        // Newell normal of the samples; for straight samples a normal perpendicular to the line (world Z if possible).
        private Vector3d PlaneNormal(Point3d c)
        {
            var n = Vector3d.Zero;
            for (int i = 0; i < P.Length; i++)
            {
                Vector3d a = P[i] - c, b = P[(i + 1) % P.Length] - c;
                n += Vector3d.CrossProduct(a, b);
            }
            if (n.Length > 1e-9 * Math.Max(1.0, GetLength() * GetLength())) { n.Unitize(); return n; }
            // Degenerate or collinear: take the farthest point pair direction and any off-line point.
            Vector3d d = P[P.Length - 1] - P[0];
            for (int i = 1; i < P.Length && d.Length < 1e-12; i++) d = P[i] - P[0];
            if (d.IsZero) return Vector3d.Zero;
            foreach (var p in P)
            {
                var cr = Vector3d.CrossProduct(d, p - P[0]);
                if (cr.Length > 1e-9 * d.SquareLength) { cr.Unitize(); return cr; }
            }
            if (Math.Abs(Unit(d) * Vector3d.ZAxis) < 1e-9) return Vector3d.ZAxis;
            var perp = Vector3d.Zero; perp.PerpendicularTo(d);
            return perp;
        }

        /// <summary>
        /// Offsets the curve in the plane. A positive distance offsets to the side of tangent × plane normal
        /// (the right-hand side seen from the normal; outward for a counter-clockwise closed curve).
        /// Closed curves go through Clipper2; open curves are offset segment by segment with mitred joints.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (P.Length < 2 || !plane.IsValid) return null;
            if (Math.Abs(distance) < RhinoMath.ZeroTolerance) return new[] { DuplicateCurve() };
            var result = IsClosed ? PlanarOps.OffsetClosed(this, plane, distance, tolerance, cornerStyle)
                                  : PlanarOps.OffsetOpen(this, plane, distance);
            if (result == null) return null;
            foreach (var r in result) CopyUserDataTo(r);
            return result.ToArray();
        }

        /// <summary>
        /// Joins curves whose ends meet within tolerance, reversing pieces where needed. Each chain grows at
        /// its end first, then at its start. A chain of one curve is returned as a copy; longer chains as PolyCurves.
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            if (inputCurves == null) return new Curve[0];
            var pool = inputCurves.Where(c => c != null && c.P.Length >= 2).Select(c => c.DuplicateCurve()).ToList();
            double tol = Math.Max(joinTolerance, RhinoMath.ZeroTolerance);
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] };
                pool.RemoveAt(0);
                for (bool atEnd = true; ; )
                {
                    if (chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol && (chain.Count > 1 || chain[0].IsClosed)) break;
                    Point3d end = atEnd ? chain[chain.Count - 1].PointAtEnd : chain[0].PointAtStart;
                    int found = -1;
                    for (int i = 0; i < pool.Count && found < 0; i++)
                    {
                        Point3d s = atEnd ? pool[i].PointAtStart : pool[i].PointAtEnd;
                        Point3d e = atEnd ? pool[i].PointAtEnd : pool[i].PointAtStart;
                        if (s.DistanceTo(end) <= tol) found = i;
                        else if (e.DistanceTo(end) <= tol) { pool[i].Reverse(); found = i; }
                    }
                    if (found < 0)
                    {
                        if (atEnd) { atEnd = false; continue; }
                        break;
                    }
                    if (atEnd) chain.Add(pool[found]); else chain.Insert(0, pool[found]);
                    pool.RemoveAt(found);
                }
                if (chain.Count == 1) { result.Add(chain[0]); continue; }
                var joined = new PolyCurve(chain);
                // A chain whose ends meet within tolerance is closed exactly.
                if (joined.PointAtStart.DistanceTo(joined.PointAtEnd) <= tol) joined.P[joined.P.Length - 1] = joined.P[0];
                result.Add(joined);
            }
            return result.ToArray();
        }
    }

    /// <summary>Straight segments through the points; parameter i at point i.</summary>
    public class PolylineCurve : Curve
    {
        public PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            var pts = points.ToList();
            SetSamples(pts, Enumerable.Range(0, pts.Count).Select(i => (double)i).ToList(), pts.Select(_ => true).ToList());
        }

        public int PointCount => P.Length;
        public Point3d Point(int index) => P[index];
    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line) { Init(line); }
        public LineCurve(Point3d from, Point3d to) { Init(new Line(from, to)); }

        private void Init(Line line) =>
            SetSamples(new[] { line.From, line.To }, new[] { 0.0, line.Length }, new[] { true, true });

        public Line Line => new Line(PointAtStart, PointAtEnd);
    }

    /// <summary>A circular arc or circle; parameters are angles in radians.</summary>
    public class ArcCurve : Curve
    {
        private Arc _arc;

        public ArcCurve(Arc arc) { _arc = arc; Curve.SampleArc(this, arc, false); }
        public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }

        public Arc Arc => _arc;
        public double Radius => _arc.Radius;

        public override bool Transform(Transform xform)
        {
            base.Transform(xform);
            _arc.Transform(xform);
            return true;
        }

        public override bool Reverse()
        {
            base.Reverse();
            var pl = _arc.Plane;
            // Mirror the angular direction: flip the Y axis (and so the normal), and negate the angles.
            _arc = new Arc(new Circle(new Plane { Origin = pl.Origin, XAxis = pl.XAxis, YAxis = -pl.YAxis, ZAxis = -pl.ZAxis }, _arc.Radius),
                           new Interval(-_arc.EndAngle, -_arc.StartAngle));
            return true;
        }
    }

    /// <summary>
    /// Curves made from lines, arcs and polylines (and later interpolated or control point curves).
    /// Parameters are arc length from the start.
    /// </summary>
    public partial class NurbsCurve : Curve
    {
        internal NurbsCurve() { }

        internal static NurbsCurve FromLine(Line line)
        {
            var c = new NurbsCurve();
            c.SetSamples(new[] { line.From, line.To }, new[] { 0.0, line.Length }, new[] { true, true });
            return c;
        }

        internal static NurbsCurve FromPolyline(IList<Point3d> points)
        {
            var c = new NurbsCurve();
            var t = new List<double> { 0 };
            for (int i = 1; i < points.Count; i++) t.Add(t[i - 1] + points[i - 1].DistanceTo(points[i]));
            c.SetSamples(points, t, points.Select(_ => true).ToList());
            return c;
        }

        internal static NurbsCurve FromArc(Arc arc)
        {
            var c = new NurbsCurve();
            SampleArc(c, arc, true);
            return c;
        }
    }

    /// <summary>A chain of curves joined end to end; each segment keeps its own parameter length.</summary>
    public partial class PolyCurve : Curve
    {
        private List<Curve> _segments = new List<Curve>();

        public PolyCurve() { }

        internal PolyCurve(IEnumerable<Curve> segments)
        {
            foreach (var s in segments) _segments.Add(s);
            Rebuild();
        }

        internal IReadOnlyList<Curve> Segments => _segments;

        /// <summary>Adds a copy of the curve as the last segment.</summary>
        public bool Append(Curve curve)
        {
            if (curve == null || !curve.IsValid) return false;
            _segments.Add(curve.DuplicateCurve());
            Rebuild();
            return true;
        }

        // Concatenates the segments' samples; joints are kept points, and segment domains are shifted to follow each other.
        private void Rebuild()
        {
            var pts = new List<Point3d>(); var ts = new List<double>(); var ks = new List<bool>();
            foreach (var s in _segments)
            {
                double shift = ts.Count == 0 ? 0 : ts[ts.Count - 1] - s.T[0];
                for (int i = 0; i < s.P.Length; i++)
                {
                    if (i == 0 && pts.Count > 0) { ks[ks.Count - 1] = true; continue; }
                    pts.Add(s.P[i]); ts.Add(s.T[i] + shift); ks.Add(s.K[i] || i == 0 || i == s.P.Length - 1);
                }
            }
            SetSamples(pts, ts, ks);
        }

        internal override void DeepenCopy()
        {
            base.DeepenCopy();
            _segments = _segments.Select(s => s.DuplicateCurve()).ToList();
        }

        public override bool Transform(Transform xform)
        {
            foreach (var s in _segments) s.Transform(xform);
            return base.Transform(xform);
        }

        public override bool Reverse()
        {
            _segments.Reverse();
            foreach (var s in _segments) s.Reverse();
            return base.Reverse();
        }
    }

    // Sampling shared by the curve kinds.
    public abstract partial class Curve
    {
        /// <summary>Sample step: at most 2 degrees and a chord deviation of at most 1e-4 (model units).</summary>
        internal static void SampleArc(Curve target, Arc arc, bool arcLengthParameters)
        {
            double r = Math.Abs(arc.Radius), angle = arc.Angle;
            double step = RhinoMath.ToRadians(2.0);
            if (r > 1e-4) step = Math.Min(step, 2 * Math.Acos(1 - 1e-4 / r));
            int n = Math.Max(4, Math.Min(4096, (int)Math.Ceiling(Math.Abs(angle) / step)));
            var pts = new List<Point3d>(n + 1); var ts = new List<double>(n + 1); var ks = new List<bool>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double a = arc.StartAngle + angle * i / n;
                pts.Add(arc.PointAt(a));
                ts.Add(arcLengthParameters ? r * (a - arc.StartAngle) : a);
                ks.Add(i == 0 || i == n);
            }
            if (Math.Abs(angle - 2 * Math.PI) < 1e-12) pts[n] = pts[0];
            target.SetSamples(pts, ts, ks);
        }
    }
}
