// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: curve/curve, line/line and
// curve/Brep intersections, computed on the curves' samples and the Brep's triangle mesh.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB2 { get; internal set; }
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
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        /// <summary>
        /// Closest points of two lines (parameters 0 at From, 1 at To). False for parallel lines; with
        /// finiteSegments the parameters are clamped to the segments.
        /// </summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            a = b = 0;
            Vector3d u = lineA.Direction, v = lineB.Direction, w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w;
            double den = uu * vv - uv * uv;
            if (uu <= 0 || vv <= 0 || Math.Abs(den) <= 1e-12 * uu * vv) return false;
            a = (uv * vw - vv * uw) / den;
            b = (uu * vw - uv * uw) / den;
            if (finiteSegments)
            {
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, b));
                return lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= Math.Max(tolerance, RhinoMath.ZeroTolerance);
            }
            return true;
        }

        /// <summary>
        /// Crossings of the two sampled curves: every pair of spans whose closest points lie within tolerance
        /// gives an event (repeats at the same place merged). Parallel spans that overlap by more than the
        /// overlap tolerance give an overlap event.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curveA == null || curveB == null) return new CurveIntersections(events);
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            Point3d[] pa = curveA.P, pb = curveB.P;
            double[] ta = curveA.T, tb = curveB.T;
            for (int i = 0; i + 1 < pa.Length; i++)
            {
                var sa = new Line(pa[i], pa[i + 1]);
                if (sa.Length <= 0) continue;
                for (int j = 0; j + 1 < pb.Length; j++)
                {
                    var sb = new Line(pb[j], pb[j + 1]);
                    if (sb.Length <= 0) continue;
                    if (LineLine(sa, sb, out double s, out double r, tol, true))
                    {
                        Point3d qa = sa.PointAt(s), qb = sb.PointAt(r);
                        double parA = ta[i] + (ta[i + 1] - ta[i]) * s, parB = tb[j] + (tb[j + 1] - tb[j]) * r;
                        if (events.Any(e => !e.IsOverlap && e.PointA.DistanceTo(qa) <= tol)) continue;
                        events.Add(new IntersectionEvent { PointA = qa, PointB = qb, PointA2 = qa, PointB2 = qb, ParameterA = parA, ParameterB = parB });
                    }
                    else if (sa.DistanceTo(sb.From, false) <= tol && sa.DistanceTo(sb.To, false) <= tol)
                    {
                        // Collinear spans: the overlap of their parameter ranges along span A.
                        double s0 = Math.Max(0, Math.Min(sa.ClosestParameter(sb.From), sa.ClosestParameter(sb.To)));
                        double s1 = Math.Min(1, Math.Max(sa.ClosestParameter(sb.From), sa.ClosestParameter(sb.To)));
                        if ((s1 - s0) * sa.Length <= Math.Max(overlapTolerance, tol)) continue;
                        double r0 = sb.ClosestParameter(sa.PointAt(s0)), r1 = sb.ClosestParameter(sa.PointAt(s1));
                        events.Add(new IntersectionEvent
                        {
                            IsOverlap = true,
                            PointA = sa.PointAt(s0), PointA2 = sa.PointAt(s1), PointB = sb.PointAt(r0), PointB2 = sb.PointAt(r1),
                            ParameterA = ta[i] + (ta[i + 1] - ta[i]) * s0, ParameterB = tb[j] + (tb[j + 1] - tb[j]) * r0,
                            OverlapA = new Interval(ta[i] + (ta[i + 1] - ta[i]) * s0, ta[i] + (ta[i + 1] - ta[i]) * s1),
                            OverlapB = new Interval(tb[j] + (tb[j + 1] - tb[j]) * Math.Min(r0, r1), tb[j] + (tb[j + 1] - tb[j]) * Math.Max(r0, r1)),
                        });
                    }
                }
            }
            return new CurveIntersections(events.OrderBy(e => e.ParameterA).ToList());
        }

        /// <summary>
        /// Points where the curve's spans cross the Brep's triangles, and the parts of the curve lying on the
        /// Brep (samples refined to about a hundredth of the curve, within tolerance of the mesh).
        /// </summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            if (curve == null || brep == null) return false;
            var tris = brep.Tris;
            var points = new List<Point3d>();
            for (int i = 0; i + 1 < curve.P.Length; i++)
            {
                Vector3d d = curve.P[i + 1] - curve.P[i];
                foreach (var t in tris)
                {
                    double s = MeshHits.LineTriangle(curve.P[i], d, t[0], t[1], t[2]);
                    if (double.IsNaN(s) || s < 0 || s > 1) continue;
                    Point3d p = curve.P[i] + d * s;
                    if (!points.Any(q => q.DistanceTo(p) <= tolerance)) points.Add(p);
                }
            }
            var overlaps = new List<Curve>();
            var run = new List<Point3d>();
            foreach (var p in curve.RefinedSamples(curve.GetLength() / 100.0))
            {
                var near = MeshHits.ClosestPoint(tris, p);
                if (near.IsValid && near.DistanceTo(p) <= Math.Max(tolerance, RhinoMath.ZeroTolerance)) { run.Add(p); continue; }
                if (run.Count >= 2) overlaps.Add(new PolylineCurve(run));
                run = new List<Point3d>();
            }
            if (run.Count >= 2) overlaps.Add(new PolylineCurve(run));
            overlapCurves = overlaps.ToArray();
            intersectionPoints = points.ToArray();
            return true;
        }
    }
}
