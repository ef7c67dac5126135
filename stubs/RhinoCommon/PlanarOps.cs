// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: planar curve offsets (Clipper2).
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    /// <summary>Planar curve operations: curves are mapped into plane coordinates, processed in 2D and mapped back.</summary>
    internal static class PlanarOps
    {
        private const int Precision = 6;

        private static PointD ToUV(Plane plane, Point3d p)
        {
            Vector3d d = p - plane.Origin;
            return new PointD(d * plane.XAxis, d * plane.YAxis);
        }

        private static double SignedArea(IList<PointD> path)
        {
            double a = 0;
            for (int i = 0; i < path.Count; i++)
            {
                PointD p = path[i], q = path[(i + 1) % path.Count];
                a += p.x * q.y - q.x * p.y;
            }
            return 0.5 * a;
        }

        /// <summary>
        /// Closed curve: Clipper2 inflation of the polygon. The results keep the input's orientation, lie at the
        /// input's mean height above the plane and start at the vertex nearest the offset start point.
        /// </summary>
        internal static List<Curve> OffsetClosed(Curve curve, Plane plane, double distance, double tolerance, CurveOffsetCornerStyle style)
        {
            var pl = curve.ToPolyline(Math.Max(tolerance * 0.1, 1e-5), 0, 0, 0);
            var src = pl.P.Take(pl.P.Length - 1).ToList();
            if (src.Count < 3) return null;
            var path = new PathD(src.Select(p => ToUV(plane, p)));
            double area = SignedArea(path);
            if (Math.Abs(area) < 1e-12) return null;
            double w = src.Average(p => (p - plane.Origin) * plane.ZAxis);

            // Positive distance goes to tangent × normal: outward for counter-clockwise, inward for clockwise.
            double delta = distance * Math.Sign(area);
            JoinType join = style == CurveOffsetCornerStyle.Round || style == CurveOffsetCornerStyle.Smooth ? JoinType.Round
                          : style == CurveOffsetCornerStyle.Chamfer ? JoinType.Bevel : JoinType.Miter;
            var solution = Clipper.InflatePaths(new PathsD { path }, delta, join, EndType.Polygon, 1000.0, Precision,
                                                Math.Max(tolerance, 1e-4));

            Vector3d startDir = curve.TangentAt(curve.Domain.T0);
            Point3d startTarget = curve.PointAtStart + Vector3d.CrossProduct(startDir, plane.ZAxis) * distance;
            PointD target = ToUV(plane, startTarget);

            var result = new List<Curve>();
            bool exact = curve.IsExactPolyline && (join == JoinType.Miter || join == JoinType.Bevel);
            foreach (var loop in solution)
            {
                if (loop.Count < 3) continue;
                var pts = loop.ToList();
                if (Math.Sign(SignedArea(pts)) != Math.Sign(area)) pts.Reverse();
                int best = 0;
                for (int i = 1; i < pts.Count; i++)
                    if (Dist2(pts[i], target) < Dist2(pts[best], target)) best = i;
                pts = pts.Skip(best).Concat(pts.Take(best)).ToList();
                pts.Add(pts[0]);
                var pts3 = pts.Select(p => plane.PointAt(p.x, p.y, w)).ToList();
                result.Add(MakeResult(pts3, exact));
            }
            return result;
        }

        private static double Dist2(PointD a, PointD b) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y);

        /// <summary>
        /// Open curve: every segment moves sideways by distance; neighbouring offset segments meet at the
        /// intersection of their lines (mitre), capped at 100 × distance. Self-intersections are not removed.
        /// </summary>
        internal static List<Curve> OffsetOpen(Curve curve, Plane plane, double distance)
        {
            // Drop repeated points.
            var src = new List<Point3d>();
            foreach (var p in curve.P)
                if (src.Count == 0 || src[src.Count - 1].DistanceTo(p) > 1e-9) src.Add(p);
            if (src.Count < 2) return null;

            int n = src.Count;
            var normals = new List<Vector3d>();
            for (int i = 0; i < n - 1; i++)
            {
                Vector3d d = src[i + 1] - src[i];
                d -= plane.ZAxis * (d * plane.ZAxis);
                Vector3d side = Vector3d.CrossProduct(d, plane.ZAxis);
                side.Unitize();
                normals.Add(side);
            }
            var outPts = new List<Point3d> { src[0] + normals[0] * distance };
            for (int i = 1; i < n - 1; i++)
            {
                Vector3d a = normals[i - 1], b = normals[i];
                Vector3d bis = a + b;
                double cos = a * b;
                if (bis.Length < 1e-9) { outPts.Add(src[i] + a * distance); outPts.Add(src[i] + b * distance); continue; }
                bis.Unitize();
                double scale = Math.Min(100.0, 1.0 / Math.Max(1e-2, Math.Sqrt((1 + cos) / 2)));
                outPts.Add(src[i] + bis * (distance * scale));
            }
            outPts.Add(src[n - 1] + normals[n - 2] * distance);
            return new List<Curve> { MakeResult(outPts, curve.IsExactPolyline) };
        }

        // Exact polylines stay polylines; otherwise the result is a sampled smooth curve with corners (turns over 10°) kept.
        private static Curve MakeResult(List<Point3d> pts, bool exact)
        {
            var c = new PolylineCurve(pts);
            if (exact) return c;
            var nc = NurbsCurve.FromPolyline(pts);
            for (int i = 1; i < pts.Count - 1; i++)
            {
                Vector3d a = pts[i] - pts[i - 1], b = pts[i + 1] - pts[i];
                double ang = Vector3d.VectorAngle(a, b);
                nc.K[i] = ang != RhinoMath.UnsetValue && ang > RhinoMath.ToRadians(10);
            }
            return nc;
        }
    }
}
