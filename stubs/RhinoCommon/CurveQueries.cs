// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: closest point, seam,
// trimming, containment, planar curve relationships, joining in place and curve areas. All work on the sample polyline.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
    public enum RegionContainment { Disjoint = 0, MutualIntersection = 1, AInsideB = 2, BInsideA = 3 }

    public abstract partial class Curve
    {
        /// <summary>Parameter of the nearest point on the curve.</summary>
        public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0.0);

        /// <summary>As above; fails when maximumDistance is positive and the curve is farther than that.</summary>
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            t = RhinoMath.UnsetValue;
            if (P.Length == 0 || !testPoint.IsValid) return false;
            if (P.Length == 1) { t = T[0]; return maximumDistance <= 0 || P[0].DistanceTo(testPoint) <= maximumDistance; }
            double best = double.MaxValue;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                Vector3d d = P[i + 1] - P[i];
                double s = d.IsZero ? 0 : Math.Max(0, Math.Min(1, ((testPoint - P[i]) * d) / d.SquareLength));
                double dist = (P[i] + d * s).DistanceTo(testPoint);
                if (dist < best) { best = dist; t = T[i] + (T[i + 1] - T[i]) * s; }
            }
            return maximumDistance <= 0 || best <= maximumDistance;
        }

        /// <summary>Moves the start of a closed curve to parameter t; the domain becomes [t, t + old length].</summary>
        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            Interval dom = Domain;
            if (t < dom.T0 || t > dom.T1) return false;
            double period = dom.Length;
            var pts = new List<Point3d>(); var ts = new List<double>(); var ks = new List<bool>();
            Point3d seam = PointAt(t);
            pts.Add(seam); ts.Add(t); ks.Add(true);
            for (int i = 0; i < P.Length; i++)
                if (T[i] > t + 1e-12) { pts.Add(P[i]); ts.Add(T[i]); ks.Add(K[i] || i == P.Length - 1); }
            for (int i = 1; i < P.Length; i++)
                if (T[i] < t - 1e-12) { pts.Add(P[i]); ts.Add(T[i] + period); ks.Add(K[i]); }
            if (pts[pts.Count - 1].DistanceTo(seam) > RhinoMath.ZeroTolerance || pts.Count == 1) { pts.Add(seam); ts.Add(t + period); ks.Add(true); }
            else { pts[pts.Count - 1] = seam; ts[ts.Count - 1] = t + period; ks[ks.Count - 1] = true; }
            SetSamples(pts, ts, ks);
            return true;
        }

        /// <summary>
        /// The piece between two parameters. On a closed curve t0 greater than t1 wraps over the seam;
        /// on an open curve the parameters are ordered. Null for an empty piece.
        /// </summary>
        public Curve Trim(double t0, double t1)
        {
            Interval dom = Domain;
            if (!dom.IsValid) return null;
            if (t0 > t1 && !IsClosed) { double s = t0; t0 = t1; t1 = s; }
            var pts = new List<Point3d>(); var ts = new List<double>(); var ks = new List<bool>();
            void AddRange(double a, double b, double shift)
            {
                if (pts.Count == 0) { pts.Add(PointAt(a)); ts.Add(a + shift); ks.Add(true); }
                for (int i = 0; i < P.Length; i++)
                    if (T[i] > a + 1e-12 && T[i] < b - 1e-12 && (pts.Count == 0 || P[i].DistanceTo(pts[pts.Count - 1]) > 0)) { pts.Add(P[i]); ts.Add(T[i] + shift); ks.Add(K[i]); }
                pts.Add(PointAt(b)); ts.Add(b + shift); ks.Add(true);
            }
            t0 = Math.Max(dom.T0, Math.Min(dom.T1, t0)); t1 = Math.Max(dom.T0, Math.Min(dom.T1, t1));
            if (t0 <= t1) AddRange(t0, t1, 0);
            else { AddRange(t0, dom.T1, 0); pts.RemoveAt(pts.Count - 1); ts.RemoveAt(ts.Count - 1); ks.RemoveAt(ks.Count - 1); AddRange(dom.T0, t1, dom.Length); }
            if (pts.Count < 2 || ts[ts.Count - 1] - ts[0] <= 0) return null;
            Curve piece = this is LineCurve ? new LineCurve(pts[0], pts[pts.Count - 1]) : new NurbsCurve();
            if (!(piece is LineCurve)) piece.SetSamples(pts, ts, ks);
            else piece.Domain = new Interval(ts[0], ts[ts.Count - 1]);
            CopyUserDataTo(piece);
            return piece;
        }

        /// <summary>
        /// Inside, outside or on (within tolerance) a closed curve, tested in the plane's coordinates; Unset for an open curve.
        /// </summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !testPoint.IsValid || !plane.IsValid) return PointContainment.Unset;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var uv = P.Select(p => Uv(plane, p)).ToArray();
            var q = Uv(plane, testPoint);
            bool inside = false;
            for (int i = 0, j = uv.Length - 1; i < uv.Length; j = i++)
            {
                var a = uv[j]; var b = uv[i];
                var d = b - a;
                double dd = d * d;
                double s = dd <= 0 ? 0 : Math.Max(0, Math.Min(1, ((q - a) * d) / dd));
                if ((a + d * s - q).Length <= tol) return PointContainment.Coincident;
                if ((a.Y > q.Y) != (b.Y > q.Y) && q.X < a.X + (q.Y - a.Y) * d.X / d.Y) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        private static Vector2d Uv(Plane plane, Point3d p)
        {
            Vector3d d = p - plane.Origin;
            return new Vector2d(d * plane.XAxis, d * plane.YAxis);
        }

        /// <summary>How two closed curves lie in a plane: crossing, one inside the other, or apart.</summary>
        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            if (curveA == null || curveB == null || !curveA.IsClosed || !curveB.IsClosed)
                throw new ArgumentException("Both curves must be closed.");
            Curve a = curveA.DuplicateCurve(), b = curveB.DuplicateCurve();
            for (int i = 0; i < a.P.Length; i++) a.P[i] = testPlane.ClosestPoint(a.P[i]);
            for (int i = 0; i < b.P.Length; i++) b.P[i] = testPlane.ClosestPoint(b.P[i]);
            var events = Intersection.CurveCurve(a, b, tolerance, tolerance);
            if (events != null && events.Count > 0) return RegionContainment.MutualIntersection;
            if (a.Contains(a.PointAtStart, testPlane, tolerance) != PointContainment.Unset && b.Contains(a.PointAtStart, testPlane, tolerance) == PointContainment.Inside)
                return RegionContainment.AInsideB;
            if (a.Contains(b.PointAtStart, testPlane, tolerance) == PointContainment.Inside)
                return RegionContainment.BInsideA;
            return RegionContainment.Disjoint;
        }

        /// <summary>Joins curves; with preserveDirection no piece is reversed, so only end-to-start meetings join.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            if (!preserveDirection) return JoinCurves(inputCurves, joinTolerance);
            if (inputCurves == null) return new Curve[0];
            var pool = inputCurves.Where(c => c != null && c.P.Length >= 2).Select(c => c.DuplicateCurve()).ToList();
            double tol = Math.Max(joinTolerance, RhinoMath.ZeroTolerance);
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] };
                pool.RemoveAt(0);
                for (int found = 0; found >= 0 && !(chain.Count > 1 && chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol); )
                {
                    found = pool.FindIndex(c => c.PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol);
                    if (found >= 0) { chain.Add(pool[found]); pool.RemoveAt(found); continue; }
                    found = pool.FindIndex(c => c.PointAtEnd.DistanceTo(chain[0].PointAtStart) <= tol);
                    if (found >= 0) { chain.Insert(0, pool[found]); pool.RemoveAt(found); }
                }
                result.Add(chain.Count == 1 ? chain[0] : JoinCurves(chain, tol)[0]);
            }
            return result.ToArray();
        }
    }

    /// <summary>Area and centroid of a closed planar curve (shoelace formula in the curve's plane).</summary>
    public class AreaMassProperties : IDisposable
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out Plane plane, 1e-6)) return null;
            var p = closedPlanarCurve.P;
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < p.Length; i++)
            {
                Vector3d d0 = p[i] - plane.Origin, d1 = p[i + 1] - plane.Origin;
                double x0 = d0 * plane.XAxis, y0 = d0 * plane.YAxis, x1 = d1 * plane.XAxis, y1 = d1 * plane.YAxis;
                double cr = x0 * y1 - x1 * y0;
                a += cr; cx += (x0 + x1) * cr; cy += (y0 + y1) * cr;
            }
            a *= 0.5;
            if (Math.Abs(a) <= 1e-300) return null;
            return new AreaMassProperties { Area = Math.Abs(a), Centroid = plane.PointAt(cx / (6 * a), cy / (6 * a)) };
        }

        public void Dispose() { }
    }
}
