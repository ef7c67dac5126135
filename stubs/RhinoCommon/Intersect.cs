// Part of the stand-in for RhinoCommon written for this project's callers: curve/curve intersection on the curves' polylines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint { get; internal set; }
        public bool IsOverlap => !IsPoint;
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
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
        IEnumerator IEnumerable.GetEnumerator() => _events.GetEnumerator();
    }

    public static class Intersection
    {
        /// <summary>
        /// Every span of curve A against every span of curve B: spans closer than the tolerance give a point event;
        /// parallel spans lying within the overlap tolerance of each other over a length give an overlap event.
        /// Hits at a shared vertex of consecutive spans are reported once. Events are sorted along curve A.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curveA == null || curveB == null) return new CurveIntersections(events);
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            double otol = Math.Max(overlapTolerance, tol);
            Point3d[] pa = curveA.P, pb = curveB.P;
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
                        // Overlap when B's line lies within the overlap tolerance of A's line: clip B's ends to A's span.
                        if (new Line(a0, a1).DistanceTo(b0, false) > otol) continue;
                        double len2 = da.SquareLength;
                        double s0 = (b0 - a0) * da / len2, s1 = (b1 - a0) * da / len2;
                        double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
                        if (hi < lo - tol / da.Length) continue;
                        if ((hi - lo) * da.Length <= tol)
                        {
                            Point3d p = a0 + da * ((lo + hi) / 2);
                            AddPoint(events, curveA, i, p, curveB, j, ClosestOnSpan(b0, b1, p), tol);
                            continue;
                        }
                        Point3d pLo = a0 + da * lo, pHi = a0 + da * hi;
                        double u0 = SpanParam(curveB, j, ClosestOnSpan(b0, b1, pLo)), u1 = SpanParam(curveB, j, ClosestOnSpan(b0, b1, pHi));
                        events.Add(new IntersectionEvent
                        {
                            IsPoint = false,
                            PointA = pLo, PointB = pHi,
                            ParameterA = SpanParam(curveA, i, lo), ParameterB = u0,
                            OverlapA = new Interval(SpanParam(curveA, i, lo), SpanParam(curveA, i, hi)),
                            OverlapB = new Interval(Math.Min(u0, u1), Math.Max(u0, u1)),
                        });
                        continue;
                    }
                    // Closest points of the two spans (clamped to the spans).
                    SegmentClosest(a0, da, b0, db, out double s, out double u);
                    Point3d ptA = a0 + da * s, ptB = b0 + db * u;
                    if (ptA.DistanceTo(ptB) <= tol) AddPoint(events, curveA, i, ptA, curveB, j, u, tol);
                }
            }
            events.Sort((x, y) => x.ParameterA.CompareTo(y.ParameterA));
            return new CurveIntersections(events);
        }

        private static void AddPoint(List<IntersectionEvent> events, Curve a, int i, Point3d pA, Curve b, int j, double u, double tol)
        {
            Point3d pB = b.P[j] + (b.P[j + 1] - b.P[j]) * u;
            foreach (var e in events)
                if (e.IsPoint && e.PointA.DistanceTo(pA) <= tol && e.PointB.DistanceTo(pB) <= tol) return;
            double s = ClosestOnSpan(a.P[i], a.P[i + 1], pA);
            double tA = SpanParam(a, i, s), tB = SpanParam(b, j, u);
            events.Add(new IntersectionEvent
            {
                IsPoint = true, PointA = pA, PointB = pB, ParameterA = tA, ParameterB = tB,
                OverlapA = new Interval(tA, tA), OverlapB = new Interval(tB, tB),
            });
        }

        private static double SpanParam(Curve c, int i, double s) => c.T[i] + (c.T[i + 1] - c.T[i]) * s;

        private static double ClosestOnSpan(Point3d p0, Point3d p1, Point3d p)
        {
            Vector3d d = p1 - p0;
            double len2 = d.SquareLength;
            return len2 <= 0 ? 0 : Math.Max(0, Math.Min(1, (p - p0) * d / len2));
        }

        // Parameters s, u in [0, 1] of the closest points of segments a0 + s·da and b0 + u·db.
        private static void SegmentClosest(Point3d a0, Vector3d da, Point3d b0, Vector3d db, out double s, out double u)
        {
            Vector3d r = a0 - b0;
            double a = da * da, e = db * db, f = db * r, c = da * r, b = da * db;
            double denom = a * e - b * b;
            s = denom > 1e-18 ? Math.Max(0, Math.Min(1, (b * f - c * e) / denom)) : 0;
            u = (b * s + f) / e;
            if (u < 0) { u = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
            else if (u > 1) { u = 1; s = Math.Max(0, Math.Min(1, (b - c) / a)); }
        }
    }
}
