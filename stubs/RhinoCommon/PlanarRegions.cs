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
    }
}
