// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for this project's callers: intersections computed on sample polylines and triangle meshes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Section of the Brep's mesh with the plane, as closed or open polylines.</summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionPoints = new Point3d[0];
            intersectionCurves = brep == null ? new Curve[0]
                : MeshGeo.PlaneSection(brep.Shape, brep.Tris, plane, tolerance).Select(pl => (Curve)new PolylineCurve(pl)).ToArray();
            return brep != null;
        }

        /// <summary>Segments where the triangles of the two meshes cross, chained into curves.</summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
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
        /// Crossings of the two sample polylines: segment pairs whose closest points lie within tolerance. Collinear
        /// pieces closer than the overlap tolerance over a length give overlap events.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curveA == null || curveB == null) return new CurveIntersections(events);
            Point3d[] a = curveA.P, b = curveB.P;
            double[] ta = curveA.T, tb = curveB.T;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            for (int i = 0; i + 1 < a.Length; i++)
            {
                var ba = new BoundingBox(new[] { a[i], a[i + 1] });
                for (int j = 0; j + 1 < b.Length; j++)
                {
                    var bb = new BoundingBox(new[] { b[j], b[j + 1] });
                    if (ba.Min.X > bb.Max.X + tol || bb.Min.X > ba.Max.X + tol || ba.Min.Y > bb.Max.Y + tol ||
                        bb.Min.Y > ba.Max.Y + tol || ba.Min.Z > bb.Max.Z + tol || bb.Min.Z > ba.Max.Z + tol) continue;
                    Vector3d da = a[i + 1] - a[i], db = b[j + 1] - b[j];
                    var cr = Vector3d.CrossProduct(da, db);
                    if (cr.Length <= 1e-9 * da.Length * db.Length)
                    {
                        // Parallel: overlap when the lines are within tolerance and the projections overlap.
                        var la = new Line(a[i], a[i + 1]);
                        if (la.DistanceTo(b[j], false) > Math.Max(overlapTolerance, tol)) continue;
                        double s0 = Math.Max(0, Math.Min(la.ClosestParameter(b[j]), la.ClosestParameter(b[j + 1])));
                        double s1 = Math.Min(1, Math.Max(la.ClosestParameter(b[j]), la.ClosestParameter(b[j + 1])));
                        if (s1 < s0) continue;
                        var lb = new Line(b[j], b[j + 1]);
                        Point3d p0 = la.PointAt(s0), p1 = la.PointAt(s1);
                        double u0 = Math.Max(0, Math.Min(1, lb.ClosestParameter(p0))), u1 = Math.Max(0, Math.Min(1, lb.ClosestParameter(p1)));
                        double A0 = ta[i] + (ta[i + 1] - ta[i]) * s0, A1 = ta[i] + (ta[i + 1] - ta[i]) * s1;
                        double B0 = tb[j] + (tb[j + 1] - tb[j]) * u0, B1 = tb[j] + (tb[j + 1] - tb[j]) * u1;
                        if (p0.DistanceTo(p1) <= tol)
                            events.Add(new IntersectionEvent { PointA = p0, PointB = lb.PointAt(u0), ParameterA = A0, ParameterB = B0 });
                        else
                            events.Add(new IntersectionEvent { IsPoint = false, PointA = p0, PointA2 = p1, PointB = lb.PointAt(u0), PointB2 = lb.PointAt(u1), ParameterA = A0, ParameterB = B0, OverlapA = new Interval(A0, A1), OverlapB = new Interval(B0, B1) });
                        continue;
                    }
                    // Closest points of the two segments.
                    Vector3d r = a[i] - b[j];
                    double aa = da * da, bbv = db * db, ab = da * db, ar = da * r, br = db * r;
                    double den = aa * bbv - ab * ab;
                    double s = den > 0 ? Math.Max(0, Math.Min(1, (ab * br - bbv * ar) / den)) : 0;
                    double u = (ab * s + br) / bbv;
                    if (u < 0) { u = 0; s = Math.Max(0, Math.Min(1, -ar / aa)); }
                    else if (u > 1) { u = 1; s = Math.Max(0, Math.Min(1, (ab - ar) / aa)); }
                    Point3d pa = a[i] + da * s, pb = b[j] + db * u;
                    if (pa.DistanceTo(pb) > tol) continue;
                    events.Add(new IntersectionEvent { PointA = pa, PointB = pb, ParameterA = ta[i] + (ta[i + 1] - ta[i]) * s, ParameterB = tb[j] + (tb[j + 1] - tb[j]) * u });
                }
            }
            // A crossing at a shared sample point is found by both neighbouring segments: keep one.
            var unique = new List<IntersectionEvent>();
            foreach (var e in events.OrderBy(e => e.ParameterA))
                if (!e.IsPoint || !unique.Any(x => x.IsPoint && x.PointA.DistanceTo(e.PointA) <= tol)) unique.Add(e);
            return new CurveIntersections(unique);
        }

        /// <summary>
        /// Curve against the Brep's mesh: overlap curves are the pieces of the curve lying on the surface (within
        /// tolerance), intersection points are where it crosses the surface.
        /// </summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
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
    }
}
