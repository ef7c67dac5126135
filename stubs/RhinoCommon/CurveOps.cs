// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for this project's callers: curve queries, trims, splits, projections and planar booleans on the sample polyline.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }

    [Flags]
    public enum CurveSimplifyOptions { None = 0, SplitAtFullyMultipleKnots = 1, RebuildLines = 2, RebuildArcs = 4, RebuildRationals = 8, AdjustG1 = 16, Merge = 32, All = 63 }

    public abstract partial class Curve
    {
        // A curve of the same kind of samples: exact polylines stay PolylineCurves, others become sampled NurbsCurves.
        internal static Curve FromSamples(IList<Point3d> p, IList<double> t, IList<bool> k)
        {
            Curve c = k.All(x => x) ? new PolylineCurve() : (Curve)new NurbsCurve();
            c.SetSamples(p, t, k);
            return c;
        }

        /// <summary>
        /// Copies the sample points, parameters and flags into a new NurbsCurve, so the result is
        /// only the sampled approximation; RhinoCommon returns an exact NURBS form of the curve.
        /// </summary>
        public NurbsCurve ToNurbsCurve()
        {
            var c = new NurbsCurve();
            c.SetSamples(P, T, K);
            CopyUserDataTo(c);
            return c;
        }

        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);

        public bool IsPlanar() => IsPlanar(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

        /// <summary>Orientation of a closed curve seen from the normal's side (Newell area of the samples).</summary>
        public CurveOrientation ClosedCurveOrientation(Vector3d upDirection)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            var n = Vector3d.Zero;
            for (int i = 0; i + 1 < P.Length; i++) n += Vector3d.CrossProduct((Vector3d)P[i], (Vector3d)P[i + 1]);
            double s = n * upDirection;
            return Math.Abs(s) < 1e-12 ? CurveOrientation.Undefined : s > 0 ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
        }
        public CurveOrientation ClosedCurveOrientation(Plane plane) => ClosedCurveOrientation(plane.ZAxis);
        public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Vector3d.ZAxis);

        // Arc length from the start to parameter t.
        internal double LengthAt(double t)
        {
            double len = 0;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                if (T[i + 1] <= t) { len += P[i].DistanceTo(P[i + 1]); continue; }
                if (T[i] < t) len += P[i].DistanceTo(PointAt(t));
                break;
            }
            return len;
        }

        public Point3d PointAtLength(double length) { LengthParameter(length, out double t); return PointAt(t); }

        /// <summary>Parameters dividing the curve into segmentCount pieces of equal length (ends included when asked; a closed curve's end is its start).</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || P.Length < 2) return null;
            double len = GetLength();
            var r = new List<double>();
            int last = IsClosed ? segmentCount - 1 : segmentCount;
            for (int i = 0; i <= last; i++)
            {
                if (!includeEnds && (i == 0 || i == segmentCount)) continue;
                LengthParameter(len * i / segmentCount, out double t);
                r.Add(t);
            }
            return r.ToArray();
        }

        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            if (segmentLength <= 0 || P.Length < 2) return null;
            double len = GetLength();
            var r = new List<double>();
            for (double d = includeEnds ? 0 : segmentLength; d < len - 1e-9 || (includeEnds && Math.Abs(d - len) < 1e-9); d += segmentLength)
            {
                LengthParameter(d, out double t);
                r.Add(t);
            }
            return r.ToArray();
        }

        public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);

        /// <summary>Pieces between the sorted parameters (inside the domain); a closed curve is cut into as many pieces as parameters.</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            Interval d = Domain;
            var ts = t.Where(x => x > d.T0 + 1e-9 && x < d.T1 - 1e-9).Distinct().OrderBy(x => x).ToList();
            if (ts.Count == 0) return IsClosed && t.Any() ? new[] { DuplicateCurve() } : new Curve[0];
            var r = new List<Curve>();
            if (IsClosed)
            {
                for (int i = 0; i + 1 < ts.Count; i++) r.Add(Trim(ts[i], ts[i + 1]));
                r.Add(Trim(ts[ts.Count - 1], ts[0]));
            }
            else
            {
                var all = new List<double> { d.T0 }; all.AddRange(ts); all.Add(d.T1);
                for (int i = 0; i + 1 < all.Count; i++) r.Add(Trim(all[i], all[i + 1]));
            }
            return r.Where(c => c != null).ToArray();
        }

        public Curve[] Split(double t) => Split(new[] { t });

        /// <summary>Splits where the curve crosses the Brep's surface.</summary>
        public Curve[] Split(Brep cutter, double tolerance, double angleToleranceRadians)
        {
            if (cutter == null) return null;
            var ts = new List<double>();
            var m = cutter.Shape;
            foreach (var tr in cutter.Tris)
                for (int i = 0; i + 1 < P.Length; i++)
                {
                    double s = MeshGeo.RayTriangle(P[i], P[i + 1] - P[i], MeshGeo.P(m, tr.A), MeshGeo.P(m, tr.B), MeshGeo.P(m, tr.C));
                    if (!double.IsNaN(s) && s >= 0 && s <= 1) ts.Add(T[i] + (T[i + 1] - T[i]) * s);
                }
            ts.Sort();
            var merged = new List<double>();
            foreach (var x in ts) if (merged.Count == 0 || x - merged[merged.Count - 1] > 1e-9) merged.Add(x);
            var r = Split(merged);
            return r.Length == 0 ? new[] { DuplicateCurve() } : r;
        }

        public PointContainment Contains(Point3d testPoint) => Contains(testPoint, Plane.WorldXY, RhinoMath.ZeroTolerance);

        /// <summary>A copy without the sample points lying on the line through their neighbours (as straight segments); null for a curve of fewer than two points.</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            // options and angleToleranceRadians are ignored here, so no line, arc or rational
            // rebuilds and no G1 adjustment happen, and the result is always a polyline of the
            // kept samples; RhinoCommon uses the options to choose which of these simplifications
            // to run.
            var keep = new List<int> { 0 };
            for (int i = 1; i + 1 < P.Length; i++)
                if (new Line(P[keep[keep.Count - 1]], P[i + 1]).DistanceTo(P[i], true) > distanceTolerance) keep.Add(i);
            if (P.Length < 2) return null;
            keep.Add(P.Length - 1);
            return FromSamples(keep.Select(i => P[i]).ToList(), keep.Select(i => T[i]).ToList(), keep.Select(i => true).ToList());
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

        /// <summary>Every sample moved onto the plane along its normal.</summary>
        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null) return null;
            var c = curve.DuplicateCurve();
            for (int i = 0; i < c.P.Length; i++) c.P[i] = plane.ClosestPoint(c.P[i]);
            return c;
        }

        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance) =>
            ProjectToBrep(new[] { curve }, new[] { brep }, direction, tolerance);

        public static Curve[] ProjectToBrep(Curve curve, IEnumerable<Brep> breps, Vector3d direction, double tolerance) =>
            ProjectToBrep(new[] { curve }, breps, direction, tolerance);

        /// <summary>
        /// Projection along a direction: the curve is sampled finely (at most 1/400 of the Brep's size apart) and every
        /// sample is cast along the line in both senses. The k-th hit of consecutive samples forms the k-th layer;
        /// a layer breaks where the number of hits changes.
        /// </summary>
        public static Curve[] ProjectToBrep(IEnumerable<Curve> curves, IEnumerable<Brep> breps, Vector3d direction, double tolerance)
        {
            var result = new List<Curve>();
            if (direction.IsZero) return result.ToArray();
            foreach (var brep in breps.Where(b => b != null))
            {
                double step = Math.Max(brep.GetBoundingBox(true).Diagonal.Length / 400, 1e-3);
                foreach (var curve in curves.Where(c => c != null && c.P.Length >= 2))
                {
                    var samples = new List<Point3d>();
                    for (int i = 0; i + 1 < curve.P.Length; i++)
                    {
                        int n = Math.Max(1, (int)Math.Ceiling(curve.P[i].DistanceTo(curve.P[i + 1]) / step));
                        for (int j = 0; j < n; j++) samples.Add(curve.P[i] + (curve.P[i + 1] - curve.P[i]) * ((double)j / n));
                    }
                    samples.Add(curve.PointAtEnd);
                    var layers = new List<List<Point3d>>();
                    int lastCount = -1;
                    var open = new List<List<Point3d>>();
                    List<Point3d> HitsAt(Point3d p) => MeshGeo.LineHits(brep.Shape, brep.Tris, p, direction).Select(h => p + direction * h.t).ToList();
                    Point3d prev = Point3d.Unset;
                    foreach (var s in samples)
                    {
                        var hits = HitsAt(s);
                        if (hits.Count != lastCount)
                        {
                            // Where the number of hits changes, the layers end and start at the change (found by bisection).
                            if (prev.IsValid)
                            {
                                Point3d lo = prev, hi = s;
                                for (int it = 0; it < 40; it++) { Point3d mid = 0.5 * (lo + hi); if (HitsAt(mid).Count == lastCount) lo = mid; else hi = mid; }
                                var end = HitsAt(lo);
                                if (end.Count == open.Count) for (int k = 0; k < end.Count; k++) open[k].Add(end[k]);
                                layers.AddRange(open);
                                var start = HitsAt(hi);
                                open = hits.Select(_ => new List<Point3d>()).ToList();
                                if (start.Count == hits.Count) for (int k = 0; k < hits.Count; k++) open[k].Add(start[k]);
                            }
                            else open = hits.Select(_ => new List<Point3d>()).ToList();
                            lastCount = hits.Count;
                        }
                        for (int k = 0; k < hits.Count; k++) open[k].Add(hits[k]);
                        prev = s;
                    }
                    layers.AddRange(open);
                    foreach (var l in layers)
                    {
                        var pts = MeshGeo.Simplify(l, Math.Max(tolerance * 0.1, 1e-9));
                        if (pts.Count >= 2) result.Add(new PolylineCurve(pts));
                    }
                }
            }
            return result.ToArray();
        }

        private const double UnionScale = 1e4;

        /// <summary>Union of closed planar curves (Clipper2, non-zero fill) in the plane of the first curve (world XY when it is parallel to it).</summary>
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            var list = curves?.Where(c => c != null && c.IsClosed).ToList();
            if (list == null || list.Count == 0) return new Curve[0];
            if (!list[0].TryGetPlane(out Plane plane, Math.Max(tolerance, 1e-6))) return new Curve[0];
            var paths = new PathsD();
            foreach (var c in list)
            {
                var path = new PathD();
                for (int i = 0; i + 1 < c.P.Length; i++) { plane.ClosestParameter(c.P[i], out double x, out double y); path.Add(new PointD(x, y)); }
                if (Clipper.Area(path) < 0) path.Reverse();
                paths.Add(path);
            }
            // The union is always returned as closed polylines through the sample points;
            // RhinoCommon's planar union keeps the geometry of the input curves, such as arcs.
            var union = Clipper.Union(paths, new PathsD(), FillRule.NonZero, 6);
            double z = (list[0].P[0] - plane.Origin) * plane.ZAxis;
            return union.Where(p => p.Count >= 3).Select(p =>
            {
                var pts = p.Select(q => plane.PointAt(q.x, q.y, z)).ToList();
                pts.Add(pts[0]);
                return (Curve)new PolylineCurve(pts);
            }).ToArray();
        }

        /// <summary>A smooth curve through the points (centripetal Catmull–Rom, 16 samples per span), parameterized by arc length.</summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            var dedup = new List<Point3d>();
            foreach (var p in points) if (dedup.Count == 0 || dedup[dedup.Count - 1].DistanceTo(p) > 1e-12) dedup.Add(p);
            if (dedup.Count < 2) return null;
            // degree only chooses between a polyline (two points or degree of 1 or less) and a
            // sampled Catmull–Rom curve; RhinoCommon builds a NURBS curve of the requested degree
            // through the points.
            if (dedup.Count == 2 || degree <= 1) return NurbsCurve.FromPolyline(dedup);
            var s = new List<Point3d>();
            for (int i = 0; i + 1 < dedup.Count; i++)
            {
                Point3d p0 = i > 0 ? dedup[i - 1] : dedup[i] + (dedup[i] - dedup[i + 1]), p1 = dedup[i], p2 = dedup[i + 1];
                Point3d p3 = i + 2 < dedup.Count ? dedup[i + 2] : p2 + (p2 - p1);
                for (int j = 0; j < 16; j++) s.Add(CatmullRom(p0, p1, p2, p3, j / 16.0));
            }
            s.Add(dedup[dedup.Count - 1]);
            var c = NurbsCurve.FromPolyline(s);
            for (int i = 1; i + 1 < c.K.Length; i++) c.K[i] = false;
            return c;
        }

        private static Point3d CatmullRom(Point3d p0, Point3d p1, Point3d p2, Point3d p3, double u)
        {
            double t0 = 0, t1 = t0 + Math.Sqrt(Math.Max(p0.DistanceTo(p1), 1e-12)), t2 = t1 + Math.Sqrt(Math.Max(p1.DistanceTo(p2), 1e-12)), t3 = t2 + Math.Sqrt(Math.Max(p2.DistanceTo(p3), 1e-12));
            double t = t1 + (t2 - t1) * u;
            Vector3d L(Point3d a, Point3d b, double ta, double tb) => (Vector3d)a * ((tb - t) / (tb - ta)) + (Vector3d)b * ((t - ta) / (tb - ta));
            Vector3d a1 = L(p0, p1, t0, t1), a2 = L(p1, p2, t1, t2), a3 = L(p2, p3, t2, t3);
            Vector3d b1 = a1 * ((t2 - t) / (t2 - t0)) + a2 * ((t - t0) / (t2 - t0));
            Vector3d b2 = a2 * ((t3 - t) / (t3 - t1)) + a3 * ((t - t1) / (t3 - t1));
            return (Point3d)(b1 * ((t2 - t) / (t2 - t1)) + b2 * ((t - t1) / (t2 - t1)));
        }
    }

    public struct ControlPoint
    {
        public ControlPoint(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
    }

    public partial class NurbsCurve
    {
        private Point3d[] _cv;

        /// <summary>Control points: those given to Create, else the sample points.</summary>
        public IReadOnlyList<ControlPoint> Points => (_cv ?? P).Select(p => new ControlPoint(p)).ToList();

        /// <summary>
        /// A uniform B-spline of the given degree on the control points: clamped at the ends, or closed and periodic. Sampled
        /// 16 times per span; parameter is the knot value.
        /// </summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var cv = points.ToList();
            if (cv.Count < 2 || degree < 1) return null;
            degree = Math.Min(degree, cv.Count - 1);
            if (periodic) { for (int i = 0; i < degree; i++) cv.Add(cv[i]); }
            int n = cv.Count;
            var knots = new List<double>();
            for (int i = 0; i < n + degree + 1; i++)
                knots.Add(periodic ? i - degree : Math.Max(0, Math.Min(i - degree, n - degree)));
            double a = knots[degree], b = knots[n];
            int samples = 16 * (n - degree);
            var pts = new List<Point3d>(); var ts = new List<double>(); var ks = new List<bool>();
            for (int s = 0; s <= samples; s++)
            {
                double t = a + (b - a) * s / samples;
                int span = degree;
                while (span < n - 1 && knots[span + 1] <= t) span++;
                var d = Enumerable.Range(0, degree + 1).Select(j => (Vector3d)cv[span - degree + j]).ToArray();
                for (int r = 1; r <= degree; r++)
                    for (int j = degree; j >= r; j--)
                    {
                        int i = span - degree + j;
                        double den = knots[i + degree + 1 - r] - knots[i];
                        double alpha = den == 0 ? 0 : (t - knots[i]) / den;
                        d[j] = d[j - 1] * (1 - alpha) + d[j] * alpha;
                    }
                pts.Add((Point3d)d[degree]); ts.Add(t); ks.Add(s == 0 || s == samples || degree == 1 && Math.Abs(t - Math.Round(t)) < 1e-12);
            }
            if (periodic) pts[pts.Count - 1] = pts[0];
            var c = new NurbsCurve { _cv = points.ToArray() };
            c.SetSamples(pts, ts, ks);
            return c;
        }
    }
}
