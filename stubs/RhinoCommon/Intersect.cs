// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: curve/curve intersection.
// Curves are their sample polylines: every pair of spans is tested, crossing spans give point events and
// collinear spans that share a stretch give overlap events.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        /// <summary>Parameter range of the overlap on curve A (on a point event, ParameterA twice).</summary>
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) { _events = events; }
        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class Intersection
    {
        /// <summary>
        /// Crossings and overlaps of two curves, in the order of curve A. Points closer than tolerance are
        /// one event; an overlap needs a common stretch longer than overlapTolerance.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            if (curveA == null || curveB == null) return null;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var events = new List<IntersectionEvent>();
            Point3d[] pa = curveA.P, pb = curveB.P;
            double[] ta = curveA.T, tb = curveB.T;
            for (int i = 0; i + 1 < pa.Length; i++)
            {
                Point3d a0 = pa[i], a1 = pa[i + 1];
                Vector3d da = a1 - a0;
                if (da.IsZero) continue;
                for (int j = 0; j + 1 < pb.Length; j++)
                {
                    Point3d b0 = pb[j], b1 = pb[j + 1];
                    Vector3d db = b1 - b0;
                    if (db.IsZero) continue;
                    Vector3d cross = Vector3d.CrossProduct(da, db);
                    bool parallel = cross.Length <= 1e-9 * da.Length * db.Length;
                    if (parallel)
                    {
                        if (new Line(a0, a1).DistanceTo(b0, false) > tol) continue;
                        // Collinear: the shared stretch in A's span coordinate s (0..1).
                        double sb0 = ((b0 - a0) * da) / da.SquareLength, sb1 = ((b1 - a0) * da) / da.SquareLength;
                        double s0 = Math.Max(0, Math.Min(sb0, sb1)), s1 = Math.Min(1, Math.Max(sb0, sb1));
                        if (s1 < s0 - tol / da.Length) continue;
                        double lenOverlap = (s1 - s0) * da.Length;
                        double u0 = (s0 - sb0) / (sb1 - sb0), u1 = (s1 - sb0) / (sb1 - sb0);
                        if (lenOverlap > Math.Max(overlapTolerance, tol))
                        {
                            events.Add(new IntersectionEvent
                            {
                                IsOverlap = true,
                                PointA = a0 + da * s0, PointB = b0 + db * u0,
                                ParameterA = Lerp(ta, i, s0), ParameterB = Lerp(tb, j, u0),
                                OverlapA = new Interval(Lerp(ta, i, s0), Lerp(ta, i, s1)),
                                OverlapB = new Interval(Math.Min(Lerp(tb, j, u0), Lerp(tb, j, u1)), Math.Max(Lerp(tb, j, u0), Lerp(tb, j, u1))),
                            });
                        }
                        else
                        {
                            double s = Math.Max(0, Math.Min(1, 0.5 * (s0 + s1))), u = Math.Max(0, Math.Min(1, 0.5 * (u0 + u1)));
                            AddPoint(events, a0 + da * s, b0 + db * u, Lerp(ta, i, s), Lerp(tb, j, u), tol);
                        }
                        continue;
                    }
                    // Closest points of the two spans.
                    Vector3d w = a0 - b0;
                    double aa = da * da, bb = db * db, ab = da * db, aw = da * w, bw = db * w;
                    double den = aa * bb - ab * ab;
                    double sc = Clamp((ab * bw - bb * aw) / den), uc = Clamp((ab * sc + bw) / bb);
                    sc = Clamp((ab * uc - aw) / aa);
                    Point3d qa = a0 + da * sc, qb = b0 + db * uc;
                    if (qa.DistanceTo(qb) <= tol) AddPoint(events, qa, qb, Lerp(ta, i, sc), Lerp(tb, j, uc), tol);
                }
            }
            events.Sort((x, y) => x.ParameterA.CompareTo(y.ParameterA));
            return new CurveIntersections(events);
        }

        private static double Clamp(double v) => double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(1, v));
        private static double Lerp(double[] t, int i, double s) => t[i] + (t[i + 1] - t[i]) * s;

        // A point met at a shared vertex of two spans is reported once.
        private static void AddPoint(List<IntersectionEvent> events, Point3d pa, Point3d pb, double ta, double tb, double tol)
        {
            foreach (var e in events)
                if (e.IsPoint && e.PointA.DistanceTo(pa) <= tol && e.PointB.DistanceTo(pb) <= tol) return;
            events.Add(new IntersectionEvent { PointA = pa, PointB = pb, ParameterA = ta, ParameterB = tb, OverlapA = new Interval(ta, ta), OverlapB = new Interval(tb, tb) });
        }
    }
}
