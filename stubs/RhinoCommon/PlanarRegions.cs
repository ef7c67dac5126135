// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: planar curve booleans (Clipper2).
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>
        /// The region of closed curve A less closed curve B, both seen in A's plane (world XY when A is not
        /// planar): every outer and hole boundary of the result as a closed polyline at A's height in its plane.
        /// Empty when nothing is left; null when either curve is not closed.
        /// </summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null || !curveA.IsClosed || !curveB.IsClosed) return null;
            if (!curveA.TryGetPlane(out Plane plane, Math.Max(tolerance, RhinoMath.ZeroTolerance))) plane = Plane.WorldXY;
            double w = curveA.P.Average(p => plane.DistanceTo(p));
            PathD Flat(Curve c) => new PathD(c.P.Take(c.P.Length - 1).Select(p => { plane.ClosestParameter(p, out double u, out double v); return new PointD(u, v); }));
            int precision = Math.Max(0, Math.Min(8, (int)Math.Ceiling(-Math.Log10(Math.Max(tolerance, 1e-8)))));
            var result = Clipper.Difference(new PathsD { Flat(curveA) }, new PathsD { Flat(curveB) }, FillRule.NonZero, precision);
            var curves = new List<Curve>();
            foreach (var path in result)
            {
                if (path.Count < 3) continue;
                var pts = path.Select(q => plane.PointAt(q.x, q.y, w)).ToList();
                pts.Add(pts[0]);
                curves.Add(new PolylineCurve(pts));
            }
            return curves.ToArray();
        }

        /// <summary>
        /// Two closed planar curves: the regions both enclose (Clipper2, in the plane of curve A). As in the host,
        /// an open curve gives no result.
        /// </summary>
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null || !curveA.IsClosed || !curveB.IsClosed) return new Curve[0];
            return ClosedIntersection(curveA, curveB, Math.Max(tolerance, RhinoMath.ZeroTolerance));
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
    }
}
