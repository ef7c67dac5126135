// Part of the stand-in for RhinoCommon written for this project's callers: curve queries, division,
// trimming, fillets, interpolation, planar booleans and curve areas, all computed on the curve's sample polyline.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }

    public abstract partial class Curve
    {
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);

        /// <summary>Box of the sample points in the plane's coordinates (x along XAxis, y along YAxis, z along the normal).</summary>
        public BoundingBox GetBoundingBox(Plane plane) =>
            new BoundingBox(P.Select(p => { Vector3d d = p - plane.Origin; return new Point3d(d * plane.XAxis, d * plane.YAxis, d * plane.ZAxis); }));

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

        /// <summary>True when every sample lies within tolerance of the chord from start to end.</summary>
        public bool IsLinear(double tolerance)
        {
            if (P.Length < 2 || PointAtStart.DistanceTo(PointAtEnd) <= tolerance) return false;
            var chord = new Line(PointAtStart, PointAtEnd);
            return P.All(p => chord.DistanceTo(p, true) <= Math.Max(tolerance, RhinoMath.ZeroTolerance));
        }

        // Arc length from the start at each sample.
        private double[] CumulativeLengths()
        {
            var s = new double[P.Length];
            for (int i = 1; i < P.Length; i++) s[i] = s[i - 1] + P[i - 1].DistanceTo(P[i]);
            return s;
        }

        // Parameter at an arc length measured from the start (clamped to the curve).
        private double ParameterAtLength(double[] s, double length)
        {
            if (length <= 0) return T[0];
            int n = P.Length;
            if (length >= s[n - 1]) return T[n - 1];
            int i = Array.BinarySearch(s, length);
            if (i >= 0) return T[i];
            i = ~i;
            double f = (length - s[i - 1]) / (s[i] - s[i - 1]);
            return T[i - 1] + (T[i] - T[i - 1]) * f;
        }

        // Arc length from the start to parameter t.
        private double LengthAtParameter(double[] s, double t)
        {
            int i = SpanIndexOf(t);
            double f = T[i + 1] == T[i] ? 0 : Math.Max(0, Math.Min(1, (t - T[i]) / (T[i + 1] - T[i])));
            return s[i] + (s[i + 1] - s[i]) * f;
        }

        private int SpanIndexOf(double t)
        {
            int i = 0;
            while (i < T.Length - 2 && T[i + 1] <= t) i++;
            return i;
        }

        /// <summary>Parameter at the given arc length from the start; false when the length lies outside the curve.</summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (P.Length < 2) return false;
            var s = CumulativeLengths();
            if (segmentLength < -RhinoMath.SqrtEpsilon || segmentLength > s[s.Length - 1] + RhinoMath.SqrtEpsilon) return false;
            t = ParameterAtLength(s, segmentLength);
            return true;
        }

        /// <summary>Parameters of count equal-length pieces: count + 1 points on an open curve, count on a closed one; ends optional.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || P.Length < 2) return null;
            var s = CumulativeLengths();
            double total = s[s.Length - 1];
            var result = new List<double>();
            int last = IsClosed ? segmentCount - 1 : segmentCount;
            for (int i = 0; i <= last; i++)
            {
                if (!includeEnds && !IsClosed && (i == 0 || i == segmentCount)) continue;
                result.Add(ParameterAtLength(s, total * i / segmentCount));
            }
            return result.ToArray();
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByCount(segmentCount, includeEnds);
            points = t?.Select(PointAt).ToArray();
            return t;
        }

        /// <summary>Parameter of the point on the curve nearest to testPoint.</summary>
        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (P.Length == 0) return false;
            if (P.Length == 1) { t = T[0]; return true; }
            double best = double.MaxValue;
            for (int i = 0; i < P.Length - 1; i++)
            {
                var seg = new Line(P[i], P[i + 1]);
                double f = seg.Length < 1e-15 ? 0 : Math.Max(0, Math.Min(1, seg.ClosestParameter(testPoint)));
                double d = seg.PointAt(f).DistanceTo(testPoint);
                if (d < best) { best = d; t = T[i] + (T[i + 1] - T[i]) * f; }
            }
            return true;
        }

        /// <summary>Closes an open curve whose ends lie within tolerance (or any gap) by moving the end onto the start.</summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (P.Length < 3) return false;
            if (PointAtStart.DistanceTo(PointAtEnd) <= Math.Max(tolerance, RhinoMath.ZeroTolerance))
            {
                P[P.Length - 1] = P[0];
                return true;
            }
            var pts = P.ToList(); pts.Add(P[0]);
            var ts = T.ToList(); ts.Add(T[T.Length - 1] + P[P.Length - 1].DistanceTo(P[0]));
            var ks = K.ToList(); ks[ks.Count - 1] = true; ks.Add(true);
            SetSamples(pts, ts, ks);
            return true;
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 0.0);

        /// <summary>
        /// The piece between parameters t0 and t1; on a closed curve t0 &gt; t1 wraps across the seam.
        /// The piece is a polyline through the samples in between.
        /// </summary>
        public Curve Trim(double t0, double t1)
        {
            if (P.Length < 2) return null;
            var pts = new List<Point3d>();
            if (t0 < t1)
                AppendPiece(pts, t0, t1);
            else if (IsClosed && t0 > t1)
            {
                AppendPiece(pts, t0, T[T.Length - 1]);
                AppendPiece(pts, T[0], t1);
            }
            else return null;
            if (pts.Count < 2 || new PolylineCurve(pts).GetLength() <= RhinoMath.ZeroTolerance) return null;
            var result = IsExactPolyline ? (Curve)new PolylineCurve(pts) : NurbsCurve.FromPolyline(pts);
            if (!IsExactPolyline) for (int i = 1; i < pts.Count - 1; i++) result.K[i] = false;
            CopyUserDataTo(result);
            return result;
        }

        private void AppendPiece(List<Point3d> pts, double a, double b)
        {
            void Add(Point3d p) { if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-12) pts.Add(p); }
            Add(PointAt(a));
            for (int i = 0; i < T.Length; i++) if (T[i] > a && T[i] < b) Add(P[i]);
            Add(PointAt(b));
        }

        /// <summary>Orientation of a closed curve seen from the plane's normal, from the signed area of its samples.</summary>
        public CurveOrientation ClosedCurveOrientation(Plane upPlane)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double a = PlanarArea.Signed(P, upPlane);
            return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
        }

        /// <summary>
        /// Smooth curve through the points (uniform Catmull-Rom, sampled 16 times per span; the degree is not used).
        /// Every input point is kept; parameters are arc length.
        /// </summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            var q = new List<Point3d>();
            foreach (var p in points) if (q.Count == 0 || q[q.Count - 1].DistanceTo(p) > RhinoMath.ZeroTolerance) q.Add(p);
            if (q.Count < 2) return null;
            if (q.Count == 2 || degree <= 1) return NurbsCurve.FromPolyline(q);
            var pts = new List<Point3d> { q[0] };
            var input = new List<bool> { true };
            for (int i = 0; i < q.Count - 1; i++)
            {
                Point3d p0 = i > 0 ? q[i - 1] : q[i] + (q[i] - q[i + 1]), p1 = q[i], p2 = q[i + 1];
                Point3d p3 = i + 2 < q.Count ? q[i + 2] : p2 + (p2 - p1);
                for (int k = 1; k <= 16; k++)
                {
                    double u = k / 16.0, u2 = u * u, u3 = u2 * u;
                    var v = 0.5 * ((Vector3d)(2 * p1) + (p2 - p0) * u + ((Vector3d)(2 * p0) - (Vector3d)(5 * p1) + (Vector3d)(4 * p2) - (Vector3d)p3) * u2
                                   + ((Vector3d)(3 * p1) - (Vector3d)p0 - (Vector3d)(3 * p2) + (Vector3d)p3) * u3);
                    pts.Add(new Point3d(v.X, v.Y, v.Z));
                    input.Add(k == 16);
                }
            }
            var c = NurbsCurve.FromPolyline(pts);
            for (int i = 1; i < pts.Count - 1; i++) c.K[i] = false;
            return c;
        }

        /// <summary>
        /// Rounds every corner of a polyline-like curve with an arc of the given radius, tangent to both
        /// neighbouring segments. Returns null when a corner's arc does not fit on its segments.
        /// </summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            if (curve == null || radius <= 0) return null;
            var v = new List<Point3d>();
            for (int i = 0; i < curve.P.Length; i++)
                if (curve.K[i] && (v.Count == 0 || v[v.Count - 1].DistanceTo(curve.P[i]) > tolerance)) v.Add(curve.P[i]);
            if (v.Count < 2) return null;
            bool closed = curve.IsClosed && v.Count > 3;
            if (closed) v.RemoveAt(v.Count - 1);
            int n = v.Count;
            // Trim distance along each side of each corner.
            var trim = new double[n];
            var arcs = new List<Point3d>[n];
            for (int i = 0; i < n; i++)
            {
                if (!closed && (i == 0 || i == n - 1)) continue;
                Point3d a = v[(i - 1 + n) % n], b = v[i], c = v[(i + 1) % n];
                Vector3d d0 = b - a, d1 = c - b;
                d0.Unitize(); d1.Unitize();
                double turn = Vector3d.VectorAngle(d0, d1);
                if (turn == RhinoMath.UnsetValue || turn <= angleTolerance || Math.PI - turn < 1e-9) continue;
                trim[i] = radius * Math.Tan(turn / 2);
                Point3d s = b - d0 * trim[i], e = b + d1 * trim[i];
                Vector3d toCenter = d1 - d0; toCenter.Unitize();
                Point3d center = b + toCenter * (radius / Math.Cos(turn / 2));
                Vector3d xs = s - center, xe = e - center;
                var pl = new Plane(center, xs, Vector3d.CrossProduct(Vector3d.CrossProduct(xs, xe), xs));
                var arc = new Arc(new Circle(pl, radius), turn);
                var pts = new List<Point3d>();
                int steps = Math.Max(2, (int)Math.Ceiling(turn / RhinoMath.ToRadians(2.0)));
                for (int k = 0; k <= steps; k++) pts.Add(arc.PointAt(turn * k / steps));
                arcs[i] = pts;
            }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (!closed && i == n - 1) break;
                if (trim[i] + trim[j] > v[i].DistanceTo(v[j]) + Math.Max(tolerance, 1e-9)) return null;
            }
            var outPts = new List<Point3d>();
            var kept = new List<bool>();
            for (int i = 0; i < n; i++)
            {
                if (arcs[i] == null) { outPts.Add(v[i]); kept.Add(true); continue; }
                for (int k = 0; k < arcs[i].Count; k++)
                {
                    if (outPts.Count > 0 && outPts[outPts.Count - 1].DistanceTo(arcs[i][k]) <= 1e-9) { kept[kept.Count - 1] = true; continue; }
                    outPts.Add(arcs[i][k]); kept.Add(k == 0 || k == arcs[i].Count - 1);
                }
            }
            if (closed) { outPts.Add(outPts[0]); kept.Add(true); }
            var result = NurbsCurve.FromPolyline(outPts);
            for (int i = 0; i < outPts.Count; i++) result.K[i] = kept[i];
            return result;
        }

        /// <summary>
        /// Planar boolean difference of two closed curves in the first curve's plane (world XY when it has
        /// none), through Clipper2. Each result loop is a closed polyline at the first curve's height.
        /// </summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null || !curveA.IsClosed || !curveB.IsClosed) return new Curve[0];
            if (!curveA.TryGetPlane(out Plane plane, Math.Max(tolerance, 1e-6))) plane = Plane.WorldXY;
            PathD ToPath(Curve c) => new PathD(c.ToPolyline(Math.Max(tolerance * 0.1, 1e-5), 0, 0, 0).P.Select(p => { Vector3d d = p - plane.Origin; return new PointD(d * plane.XAxis, d * plane.YAxis); }));
            var solution = Clipper.Difference(new PathsD { ToPath(curveA) }, new PathsD { ToPath(curveB) }, FillRule.NonZero, 6);
            var result = new List<Curve>();
            foreach (var loop in solution)
            {
                if (loop.Count < 3) continue;
                var pts = loop.Select(q => plane.PointAt(q.x, q.y)).ToList();
                pts.Add(pts[0]);
                result.Add(new PolylineCurve(pts));
            }
            return result.ToArray();
        }
    }

    internal static class PlanarArea
    {
        /// <summary>Signed area (counter-clockwise positive) of the points projected to the plane.</summary>
        internal static double Signed(IList<Point3d> pts, Plane plane)
        {
            double a = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector3d p = pts[i] - plane.Origin, q = pts[i + 1] - plane.Origin;
                a += (p * plane.XAxis) * (q * plane.YAxis) - (q * plane.XAxis) * (p * plane.YAxis);
            }
            return 0.5 * a;
        }
    }

    /// <summary>Area and centroid of a closed planar curve.</summary>
    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>Null for a curve that is open or not planar.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            if (!closedPlanarCurve.TryGetPlane(out Plane plane, 1e-6)) return null;
            var p = closedPlanarCurve.P;
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < p.Length; i++)
            {
                Vector3d u = p[i] - plane.Origin, w = p[i + 1] - plane.Origin;
                double x0 = u * plane.XAxis, y0 = u * plane.YAxis, x1 = w * plane.XAxis, y1 = w * plane.YAxis;
                double cr = x0 * y1 - x1 * y0;
                a += cr; cx += (x0 + x1) * cr; cy += (y0 + y1) * cr;
            }
            a *= 0.5;
            if (Math.Abs(a) < 1e-15) return new AreaMassProperties { Area = 0, Centroid = plane.Origin };
            return new AreaMassProperties { Area = Math.Abs(a), Centroid = plane.PointAt(cx / (6 * a), cy / (6 * a)) };
        }
    }
}
