// Part of the stand-in for RhinoCommon written for this project's callers: closest point, length parameters, seam,
// containment, trimming and clipping of curves, all computed on the curves' sample polylines.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }

    public abstract partial class Curve
    {
        public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0.0);

        /// <summary>Parameter of the nearest point on the polyline; a positive maximumDistance limits the search.</summary>
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = RhinoMath.UnsetValue;
            if (P.Length == 0 || !testPoint.IsValid) return false;
            if (P.Length == 1) { t = T[0]; return maximumDistance <= 0 || P[0].DistanceTo(testPoint) <= maximumDistance; }
            double best = double.MaxValue;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                Vector3d d = P[i + 1] - P[i];
                double len2 = d.SquareLength;
                double s = len2 <= 0 ? 0 : Math.Max(0, Math.Min(1, (testPoint - P[i]) * d / len2));
                double dist = (P[i] + d * s).DistanceTo(testPoint);
                if (dist < best) { best = dist; t = T[i] + (T[i + 1] - T[i]) * s; }
            }
            if (maximumDistance > 0 && best > maximumDistance) { t = RhinoMath.UnsetValue; return false; }
            return true;
        }

        /// <summary>Parameter at the fraction s (0..1) of the curve's length.</summary>
        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (P.Length < 2 || double.IsNaN(s)) return false;
            double total = GetLength();
            double target = Math.Max(0, Math.Min(1, s)) * total;
            double run = 0;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                double len = P[i].DistanceTo(P[i + 1]);
                if (run + len >= target && len > 0)
                {
                    t = T[i] + (T[i + 1] - T[i]) * ((target - run) / len);
                    return true;
                }
                run += len;
            }
            t = T[T.Length - 1];
            return true;
        }

        /// <summary>
        /// A closed curve starts again at parameter t: the samples are rotated, and the domain becomes
        /// [t, t + old domain length].
        /// </summary>
        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed || T.Length < 3) return false;
            Interval dom = Domain;
            if (!dom.IncludesParameter(t)) return false;
            if (t == dom.T0 || t == dom.T1) return true;
            int n = P.Length, i = 0;
            while (i + 2 < n && T[i + 1] <= t) i++;
            Point3d start = PointAt(t);
            var pts = new List<Point3d> { start }; var ts = new List<double> { t }; var ks = new List<bool> { true };
            for (int k = i + 1; k < n; k++)
            {
                if (k == i + 1 && T[k] - t <= 0) continue;
                pts.Add(P[k]); ts.Add(T[k]); ks.Add(k == n - 1 ? K[k] || K[0] : K[k]);
            }
            for (int k = 1; k <= i; k++) { pts.Add(P[k]); ts.Add(T[k] + dom.Length); ks.Add(K[k]); }
            if (pts[pts.Count - 1].DistanceTo(start) > 0) { pts.Add(start); ts.Add(t + dom.Length); ks.Add(true); }
            else { ts[ts.Count - 1] = t + dom.Length; ks[ks.Count - 1] = true; }
            SetSamples(pts, ts, ks);
            return true;
        }

        /// <summary>
        /// Where a point lies against a closed curve, in the plane: within tolerance of the polyline is Coincident,
        /// otherwise the even-odd crossing count decides Inside or Outside. Open curves give Unset.
        /// </summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !plane.IsValid || !testPoint.IsValid) return PointContainment.Unset;
            var poly = P.Select(p => UV(plane, p)).ToList();
            PointD q = UV(plane, testPoint);
            bool inside = false;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            for (int i = 0; i + 1 < poly.Count; i++)
            {
                PointD a = poly[i], b = poly[i + 1];
                if (DistanceToSegment(q, a, b) <= tol) return PointContainment.Coincident;
                if ((a.y > q.y) != (b.y > q.y) && q.x < a.x + (q.y - a.y) * (b.x - a.x) / (b.y - a.y)) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>
        /// The piece between parameters t0 and t1 (on a closed curve t0 > t1 wraps over the seam). A line stays a
        /// LineCurve; other curves give a curve made of the same samples.
        /// </summary>
        public Curve Trim(double t0, double t1)
        {
            if (T.Length < 2) return null;
            Interval dom = Domain;
            t0 = Math.Max(dom.T0, Math.Min(dom.T1, t0)); t1 = Math.Max(dom.T0, Math.Min(dom.T1, t1));
            if (t0 > t1 && IsClosed)
            {
                var wrapped = DuplicateCurve();
                wrapped.ChangeClosedCurveSeam(t0);
                return wrapped.Trim(t0, t1 + dom.Length);
            }
            if (t1 - t0 <= 0) return null;
            var pts = new List<Point3d> { PointAt(t0) }; var ts = new List<double> { t0 }; var ks = new List<bool> { true };
            for (int k = 0; k < P.Length; k++)
                if (T[k] > t0 && T[k] < t1) { pts.Add(P[k]); ts.Add(T[k]); ks.Add(K[k]); }
            pts.Add(PointAt(t1)); ts.Add(t1); ks.Add(true);
            Curve piece = this is LineCurve ? new LineCurve(pts[0], pts[pts.Count - 1]) : (Curve)new NurbsCurve();
            if (!(this is LineCurve)) piece.SetSamples(pts, ts, ks);
            else piece.Domain = new Interval(t0, t1);
            CopyUserDataTo(piece);
            return piece;
        }

        /// <summary>
        /// Two closed planar curves: the regions both enclose (Clipper2, in the plane of curve A). A closed and an
        /// open curve: the pieces of the open curve, taken onto the closed curve's plane, that lie inside the closed
        /// one (split at the crossings, each piece kept when its middle is inside; pieces along the boundary are not).
        /// </summary>
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null) return new Curve[0];
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            if (curveA.IsClosed && curveB.IsClosed) return ClosedIntersection(curveA, curveB, tol);
            Curve region = curveA.IsClosed ? curveA : curveB.IsClosed ? curveB : null;
            if (region == null || !region.TryGetPlane(out Plane plane, Math.Max(tol, 1e-6))) return new Curve[0];
            // The open curve is taken onto the region's plane, so the pieces lie in that plane.
            Curve open = (region == curveA ? curveB : curveA).DuplicateCurve();
            for (int i = 0; i < open.P.Length; i++) open.P[i] = plane.ClosestPoint(open.P[i]);
            var cuts = new List<double> { open.Domain.T0, open.Domain.T1 };
            foreach (var e in Intersect.Intersection.CurveCurve(open, region, tol, tol))
            {
                if (e.IsPoint) cuts.Add(e.ParameterA);
                else { cuts.Add(e.OverlapA.T0); cuts.Add(e.OverlapA.T1); }
            }
            cuts.Sort();
            var result = new List<Curve>();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                if (cuts[i + 1] - cuts[i] <= 1e-12) continue;
                var c = region.Contains(open.PointAt(0.5 * (cuts[i] + cuts[i + 1])), plane, tol);
                if (c != PointContainment.Inside) continue;
                var piece = open.Trim(cuts[i], cuts[i + 1]);
                if (piece == null || piece.GetLength() <= tol) continue;
                // Consecutive inside pieces (split at a touching point) are joined back into one.
                if (result.Count > 0 && result[result.Count - 1].PointAtEnd.DistanceTo(piece.PointAtStart) <= 1e-12)
                    result[result.Count - 1] = open.Trim(result[result.Count - 1].Domain.T0, cuts[i + 1]);
                else result.Add(piece);
            }
            return result.ToArray();
        }

        private static Curve[] ClosedIntersection(Curve a, Curve b, double tol)
        {
            if (!a.TryGetPlane(out Plane plane, Math.Max(tol, 1e-6))) return new Curve[0];
            PathD Loop(Curve c)
            {
                var pl = c.ToPolyline(tol * 0.1, 0, 0, 0).P;
                return new PathD(pl.Take(pl.Length - 1).Select(p => UV(plane, p)));
            }
            var solution = Clipper.Intersect(new PathsD { Loop(a) }, new PathsD { Loop(b) }, FillRule.NonZero, 6);
            var result = new List<Curve>();
            foreach (var loop in solution)
            {
                if (loop.Count < 3) continue;
                var pts = loop.Select(p => plane.PointAt(p.x, p.y)).ToList();
                pts.Add(pts[0]);
                result.Add(new PolylineCurve(pts));
            }
            return result.ToArray();
        }

        private static PointD UV(Plane plane, Point3d p)
        {
            Vector3d d = p - plane.Origin;
            return new PointD(d * plane.XAxis, d * plane.YAxis);
        }

        private static double DistanceToSegment(PointD q, PointD a, PointD b)
        {
            double dx = b.x - a.x, dy = b.y - a.y, len2 = dx * dx + dy * dy;
            double s = len2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((q.x - a.x) * dx + (q.y - a.y) * dy) / len2));
            double ex = a.x + dx * s - q.x, ey = a.y + dy * s - q.y;
            return Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
