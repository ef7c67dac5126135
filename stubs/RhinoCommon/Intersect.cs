// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: curve/curve intersections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    /// <summary>One crossing (a point) or one shared stretch (an overlap) of two curves.</summary>
    public class IntersectionEvent
    {
        public bool IsPoint { get; internal set; } = true;
        public bool IsOverlap => !IsPoint;
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        /// <summary>The end of an overlap on each curve (PointA and PointB are its start).</summary>
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> m_events;
        internal CurveIntersections(List<IntersectionEvent> events) { m_events = events; }
        public int Count => m_events.Count;
        public IntersectionEvent this[int index] => m_events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => m_events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class Intersection
    {

        /// <summary>
        /// Closest points of two lines (parameters 0 at From, 1 at To). False for parallel lines; with
        /// finiteSegments the parameters are clamped to the segments.
        /// </summary>
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            // With finiteSegments false this stub returns true for any pair that is not parallel
            // and ignores tolerance. RhinoCommon reports an intersection only when the closest
            // points lie within a positive tolerance.
            a = b = 0;
            Vector3d u = lineA.Direction, v = lineB.Direction, w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w;
            double den = uu * vv - uv * uv;
            if (uu <= 0 || vv <= 0 || Math.Abs(den) <= 1e-12 * uu * vv) return false;
            a = (uv * vw - vv * uw) / den;
            b = (uu * vw - uv * uw) / den;
            if (finiteSegments)
            {
                // Each parameter is clamped on its own rather than solving for the closest points
                // of the two segments. Points near segment ends can therefore come out farther
                // apart than the segments really are, and the call returns false.
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, b));
                return lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= Math.Max(tolerance, RhinoMath.ZeroTolerance);
            }
            return true;
        }

        /// <summary>
        /// Crossings of a curve's sample polyline with the finite line. Collinear stretches within
        /// overlapTolerance give overlap events (crossings at their ends are dropped); crossings closer than tolerance to the last one are merged.
        /// </summary>
        public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
        {
            // RhinoCommon intersects the curve with the infinite line. This stub keeps only
            // crossings within tolerance of the segment from From to To, and it tests the curve's
            // sample points rather than the exact curve.
            var events = new List<IntersectionEvent>();
            if (curve == null || curve.P.Length < 2 || !line.IsValid) return new CurveIntersections(events);
            Point3d a = line.From; Vector3d d = line.Direction;
            double len = d.Length;
            Vector3d u = d / len;
            Vector3d n = Vector3d.CrossProduct(Vector3d.ZAxis, u);
            if (!n.Unitize()) n = Vector3d.XAxis;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance), otol = Math.Max(overlapTolerance, tol);
            var p = curve.P; var t = curve.T;
            for (int i = 0; i + 1 < p.Length; i++)
            {
                double h0 = (p[i] - a) * n, h1 = (p[i + 1] - a) * n;
                double s0 = (p[i] - a) * u, s1 = (p[i + 1] - a) * u;
                if (Math.Abs(h0) <= otol && Math.Abs(h1) <= otol)
                {
                    double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(len, Math.Max(s0, s1));
                    // Overlap events here leave PointB, PointB2, OverlapA and OverlapB at their
                    // defaults, and ParameterA is the start parameter of the sample segment.
                    // RhinoCommon fills in the overlap on both curves.
                    if (hi - lo > tol)
                        events.Add(new IntersectionEvent { IsPoint = false, PointA = line.PointAt(lo / len), PointA2 = line.PointAt(hi / len), ParameterA = t[i], ParameterB = lo / len });
                    continue;
                }
                if ((h0 > tol && h1 > tol) || (h0 < -tol && h1 < -tol)) continue;
                double f = Math.Abs(h1 - h0) < 1e-15 ? 0 : h0 / (h0 - h1);
                f = Math.Max(0, Math.Min(1, f));
                Point3d q = p[i] + (p[i + 1] - p[i]) * f;
                double s = (q - a) * u;
                if (s < -tol || s > len + tol) continue;
                Point3d onLine = line.PointAt(Math.Max(0, Math.Min(len, s)) / len);
                if (Math.Abs((q - onLine) * Vector3d.ZAxis) > tol) continue;
                if (events.Count > 0 && events[events.Count - 1].PointA.DistanceTo(q) <= tol) continue;
                if (events.Count > 0 && curve.IsClosed && i == p.Length - 2 && events[0].PointA.DistanceTo(q) <= tol) continue;
                events.Add(new IntersectionEvent { PointA = q, PointB = onLine, ParameterA = t[i] + (t[i + 1] - t[i]) * f, ParameterB = s / len });
            }
            // A crossing at the end of an overlap belongs to the overlap.
            events.RemoveAll(e => e.IsPoint && events.Exists(o => o.IsOverlap && new Line(o.PointA, o.PointA2).DistanceTo(e.PointA, true) <= tol));
            return new CurveIntersections(events);
        }

        /// <summary>Section of the Brep's mesh with the plane, as closed or open polylines.</summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            // Section curves are polylines built from the Brep's backing triangles, not exact
            // surface sections, and intersectionPoints is always empty, unlike RhinoCommon.
            intersectionPoints = new Point3d[0];
            intersectionCurves = brep == null ? new Curve[0]
                : MeshGeo.PlaneSection(brep.Shape, brep.Tris, plane, tolerance).Select(pl => (Curve)new PolylineCurve(pl)).ToArray();
            return brep != null;
        }

        /// <summary>Segments where the triangles of the two meshes cross, chained into curves.</summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            // This uses the same triangle approximation as BrepPlane: results are polylines
            // through one segment per crossing triangle pair, and no isolated intersection points
            // are ever reported.
            intersectionPoints = new Point3d[0];
            intersectionCurves = new Curve[0];
            if (brepA == null || brepB == null) return false;
            var segs = new List<Line>();
            Mesh ma = brepA.Shape, mb = brepB.Shape;
            var boxesB = brepB.Tris.Select(t => new BoundingBox(new[] { MeshGeo.P(mb, t.A), MeshGeo.P(mb, t.B), MeshGeo.P(mb, t.C) })).ToList();
            foreach (var ta in brepA.Tris)
            {
                var pa = new[] { MeshGeo.P(ma, ta.A), MeshGeo.P(ma, ta.B), MeshGeo.P(ma, ta.C) };
                var boxA = new BoundingBox(pa);
                for (int j = 0; j < boxesB.Count; j++)
                {
                    var bb = boxesB[j];
                    if (boxA.Min.X > bb.Max.X + tolerance || bb.Min.X > boxA.Max.X + tolerance || boxA.Min.Y > bb.Max.Y + tolerance ||
                        bb.Min.Y > boxA.Max.Y + tolerance || boxA.Min.Z > bb.Max.Z + tolerance || bb.Min.Z > boxA.Max.Z + tolerance) continue;
                    var tb = brepB.Tris[j];
                    var pb = new[] { MeshGeo.P(mb, tb.A), MeshGeo.P(mb, tb.B), MeshGeo.P(mb, tb.C) };
                    var pts = new List<Point3d>();
                    EdgeHits(pa, pb, pts); EdgeHits(pb, pa, pts);
                    if (pts.Count < 2) continue;
                    Point3d s = pts[0], e = pts.OrderByDescending(p => p.DistanceTo(s)).First();
                    if (s.DistanceTo(e) > tolerance * 0.01) segs.Add(new Line(s, e));
                }
            }
            intersectionCurves = MeshGeo.Chain(segs, Math.Max(tolerance, 1e-9)).Select(pl => (Curve)new PolylineCurve(pl)).ToArray();
            return true;
        }

        private static void EdgeHits(Point3d[] edges, Point3d[] tri, List<Point3d> hits)
        {
            for (int i = 0; i < 3; i++)
            {
                Point3d a = edges[i], b = edges[(i + 1) % 3];
                double t = MeshGeo.RayTriangle(a, b - a, tri[0], tri[1], tri[2]);
                if (!double.IsNaN(t) && t >= -1e-9 && t <= 1 + 1e-9) hits.Add(a + (b - a) * t);
            }
        }

        /// <summary>
        /// Curve against the Brep's mesh: overlap curves are the pieces of the curve lying on the surface (within
        /// tolerance), intersection points are where it crosses the surface.
        /// </summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            // Crossings and overlaps are found against the Brep's triangles and the curve's
            // samples, so the results follow the mesh rather than being exact as in RhinoCommon.
            overlapCurves = new Curve[0]; intersectionPoints = new Point3d[0];
            if (curve == null || brep == null) return false;
            double tol = Math.Max(tolerance, 1e-6);
            var m = brep.Shape; var tris = brep.Tris;
            var crossings = new List<Point3d>();
            for (int i = 0; i + 1 < curve.P.Length; i++)
                foreach (var tr in tris)
                {
                    double s = MeshGeo.RayTriangle(curve.P[i], curve.P[i + 1] - curve.P[i], MeshGeo.P(m, tr.A), MeshGeo.P(m, tr.B), MeshGeo.P(m, tr.C));
                    if (!double.IsNaN(s) && s >= 0 && s <= 1)
                    {
                        Point3d p = curve.P[i] + (curve.P[i + 1] - curve.P[i]) * s;
                        if (!crossings.Any(q => q.DistanceTo(p) <= tol)) crossings.Add(p);
                    }
                }
            // Overlaps: sample the curve; runs of samples on the surface.
            double len = curve.GetLength();
            int n = Math.Max(2, Math.Min(2000, (int)Math.Ceiling(len / Math.Max(tol * 10, len / 2000))));
            var on = new List<(double t, bool on)>();
            for (int k = 0; k <= n; k++)
            {
                curve.LengthParameter(len * k / n, out double t);
                Point3d p = curve.PointAt(t);
                MeshGeo.ClosestPoint(m, tris, p, out Point3d q);
                on.Add((t, q.DistanceTo(p) <= tol));
            }
            var overlaps = new List<Curve>();
            for (int k = 0; k < on.Count;)
            {
                if (!on[k].on) { k++; continue; }
                int e = k;
                while (e + 1 < on.Count && on[e + 1].on) e++;
                if (e > k) { var piece = curve.Trim(on[k].t, on[e].t); if (piece != null) overlaps.Add(piece); }
                k = e + 1;
            }
            overlapCurves = overlaps.ToArray();
            intersectionPoints = crossings.Where(p => !overlaps.Any(o => o.ClosestPoint(p, out double t) && o.PointAt(t).DistanceTo(p) <= tol)).ToArray();
            return true;
        }

        /// <summary>
        /// Intersects the sample polylines of two curves segment by segment. Segments that come within
        /// tolerance give a point event (at their closest approach); segments lying along each other within
        /// overlapTolerance give an overlap event, and touching overlaps are merged. Points repeated where a
        /// crossing falls on a shared vertex are reported once. Events are sorted along curve A.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            if (curveA == null || curveB == null) return null;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            double otol = Math.Max(overlapTolerance, tol);
            Point3d[] pa = curveA.P, pb = curveB.P;
            double[] ta = curveA.T, tb = curveB.T;
            var points = new List<IntersectionEvent>();
            var overlaps = new List<IntersectionEvent>();

            for (int i = 0; i + 1 < pa.Length; i++)
            {
                var boxA = new BoundingBox(new[] { pa[i], pa[i + 1] });
                for (int j = 0; j + 1 < pb.Length; j++)
                {
                    if (!Near(boxA, pb[j], pb[j + 1], otol)) continue;
                    var a = new Line(pa[i], pa[i + 1]);
                    var b = new Line(pb[j], pb[j + 1]);
                    if (a.Length < RhinoMath.ZeroTolerance || b.Length < RhinoMath.ZeroTolerance) continue;

                    // Overlap: both ends of the shorter part of one segment lie on the other.
                    if (TryOverlap(a, b, otol, out double sa0, out double sa1, out double sb0, out double sb1))
                    {
                        // Overlap events leave PointA2, PointB2, ParameterA and ParameterB at
                        // their defaults, so the far end of an overlap is available only through
                        // OverlapA and OverlapB. RhinoCommon sets the end points as well.
                        overlaps.Add(new IntersectionEvent
                        {
                            IsPoint = false,
                            PointA = a.PointAt(sa0), PointB = b.PointAt(sb0),
                            OverlapA = new Interval(Lerp(ta, i, sa0), Lerp(ta, i, sa1)),
                            OverlapB = new Interval(Math.Min(Lerp(tb, j, sb0), Lerp(tb, j, sb1)), Math.Max(Lerp(tb, j, sb0), Lerp(tb, j, sb1))),
                        });
                        continue;
                    }

                    SegmentClosest(a, b, out double s, out double t);
                    Point3d qa = a.PointAt(s), qb = b.PointAt(t);
                    if (qa.DistanceTo(qb) > tol) continue;
                    points.Add(new IntersectionEvent
                    {
                        IsPoint = true, PointA = qa, PointB = qb,
                        ParameterA = Lerp(ta, i, s), ParameterB = Lerp(tb, j, t),
                        OverlapA = new Interval(Lerp(ta, i, s), Lerp(ta, i, s)),
                        OverlapB = new Interval(Lerp(tb, j, t), Lerp(tb, j, t)),
                    });
                }
            }

            // Merge overlaps that touch along A.
            overlaps.Sort((x, y) => x.OverlapA.T0.CompareTo(y.OverlapA.T0));
            var merged = new List<IntersectionEvent>();
            foreach (var o in overlaps)
            {
                var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && curveA.PointAt(last.OverlapA.T1).DistanceTo(curveA.PointAt(o.OverlapA.T0)) <= tol)
                {
                    last.OverlapA = new Interval(last.OverlapA.T0, Math.Max(last.OverlapA.T1, o.OverlapA.T1));
                    last.OverlapB = new Interval(Math.Min(last.OverlapB.T0, o.OverlapB.T0), Math.Max(last.OverlapB.T1, o.OverlapB.T1));
                }
                else merged.Add(o);
            }

            // Drop points inside an overlap, and repeated points.
            var result = new List<IntersectionEvent>(merged);
            foreach (var p in points.OrderBy(e => e.ParameterA))
            {
                if (merged.Any(o => p.ParameterA >= o.OverlapA.T0 - tol && p.ParameterA <= o.OverlapA.T1 + tol)) continue;
                if (result.Any(e => e.IsPoint && e.PointA.DistanceTo(p.PointA) <= tol)) continue;
                result.Add(p);
            }
            result.Sort((x, y) => (x.IsPoint ? x.ParameterA : x.OverlapA.T0).CompareTo(y.IsPoint ? y.ParameterA : y.OverlapA.T0));
            return new CurveIntersections(result);
        }

        private static double Lerp(double[] t, int i, double s) => t[i] + (t[i + 1] - t[i]) * s;

        private static bool Near(BoundingBox box, Point3d p, Point3d q, double tol) =>
            Math.Max(p.X, q.X) >= box.Min.X - tol && Math.Min(p.X, q.X) <= box.Max.X + tol &&
            Math.Max(p.Y, q.Y) >= box.Min.Y - tol && Math.Min(p.Y, q.Y) <= box.Max.Y + tol &&
            Math.Max(p.Z, q.Z) >= box.Min.Z - tol && Math.Min(p.Z, q.Z) <= box.Max.Z + tol;

        /// <summary>Parameters (0..1) of the closest points of two segments.</summary>
        private static void SegmentClosest(Line a, Line b, out double s, out double t)
        {
            Vector3d d1 = a.Direction, d2 = b.Direction, r = a.From - b.From;
            double aa = d1 * d1, ee = d2 * d2, f = d2 * r, c = d1 * r, bb = d1 * d2;
            double denom = aa * ee - bb * bb;
            s = denom > 1e-14 * aa * ee ? Clamp((bb * f - c * ee) / denom) : 0;
            t = (bb * s + f) / ee;
            if (t < 0) { t = 0; s = Clamp(-c / aa); }
            else if (t > 1) { t = 1; s = Clamp((bb - c) / aa); }
        }

        private static double Clamp(double x) => Math.Max(0, Math.Min(1, x));

        private static bool TryOverlap(Line a, Line b, double tol, out double sa0, out double sa1, out double sb0, out double sb1)
        {
            sa0 = sa1 = sb0 = sb1 = 0;
            // Both lines must lie along each other: b's ends within tolerance of a's infinite line and vice versa.
            if (a.DistanceTo(b.From, false) > tol || a.DistanceTo(b.To, false) > tol) return false;
            double u0 = a.ClosestParameter(b.From), u1 = a.ClosestParameter(b.To);
            double lo = Math.Max(0, Math.Min(u0, u1)), hi = Math.Min(1, Math.Max(u0, u1));
            if ((hi - lo) * a.Length <= tol) return false;
            sa0 = lo; sa1 = hi;
            sb0 = b.ClosestParameter(a.PointAt(lo)); sb1 = b.ClosestParameter(a.PointAt(hi));
            return true;
        }
    }
}
