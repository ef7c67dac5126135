// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: area and centroid of closed planar curves.
using System;

namespace Rhino.Geometry
{
    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>Area (positive) and centroid of the region a closed planar curve bounds; null for an open or non-planar curve.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out Plane plane, 1e-6)) return null;
            var p = closedPlanarCurve.P;
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < p.Length; i++)
            {
                plane.ClosestParameter(p[i], out double x0, out double y0);
                plane.ClosestParameter(p[i + 1], out double x1, out double y1);
                double cr = x0 * y1 - x1 * y0;
                a += cr; cx += (x0 + x1) * cr; cy += (y0 + y1) * cr;
            }
            a *= 0.5;
            if (Math.Abs(a) < 1e-14) return null;
            return new AreaMassProperties { Area = Math.Abs(a), Centroid = plane.PointAt(cx / (6 * a), cy / (6 * a)) };
        }
    }
}
