// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: point containment and trimming of curves.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }

    public abstract partial class Curve
    {
        /// <summary>
        /// Where a point lies with respect to a closed curve, both seen in the plane: Coincident within
        /// tolerance of the curve, else Inside or Outside by the crossing rule. Unset for an open curve.
        /// </summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !testPoint.IsValid || !plane.IsValid) return PointContainment.Unset;
            plane.ClosestParameter(testPoint, out double px, out double py);
            var uv = new List<Point2d>(P.Length);
            foreach (var p in P) { plane.ClosestParameter(p, out double u, out double v); uv.Add(new Point2d(u, v)); }
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            bool inside = false;
            for (int i = 0; i + 1 < uv.Count; i++)
            {
                Point2d a = uv[i], b = uv[i + 1];
                var seg = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
                if (seg.DistanceTo(new Point3d(px, py, 0), true) <= tol) return PointContainment.Coincident;
                if ((a.Y > py) != (b.Y > py) && px < a.X + (py - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>
        /// The part of the curve between two parameters, keeping the curve's own parameters (domain [t0, t1]).
        /// On a closed curve t0 greater than t1 gives the part across the seam. Line and polyline curves stay
        /// their kind; others become a sampled curve. User data is not carried over. Null when the part is empty.
        /// </summary>
        public Curve Trim(double t0, double t1)
        {
            if (P.Length < 2) return null;
            Interval dom = Domain;
            t0 = Math.Max(dom.T0, Math.Min(dom.T1, t0));
            t1 = Math.Max(dom.T0, Math.Min(dom.T1, t1));
            var pts = new List<Point3d>(); var ts = new List<double>(); var ks = new List<bool>();
            if (t0 < t1) Collect(t0, t1, 0, pts, ts, ks);
            else if (t0 > t1 && IsClosed)
            {
                // Across the seam: the end part, then the start part shifted by the domain length.
                Collect(t0, dom.T1, 0, pts, ts, ks);
                var rest = new List<Point3d>(); var rts = new List<double>(); var rks = new List<bool>();
                Collect(dom.T0, t1, dom.Length, rest, rts, rks);
                for (int i = 1; i < rest.Count; i++) { pts.Add(rest[i]); ts.Add(rts[i]); ks.Add(rks[i]); }
            }
            if (pts.Count < 2) return null;
            Curve result = this is LineCurve ? new LineCurve(pts[0], pts[pts.Count - 1])
                         : this is PolylineCurve ? new PolylineCurve() : (Curve)new NurbsCurve();
            result.SetSamples(pts, ts, ks);
            return result;
        }

        // Samples from t0 to t1 (t0 < t1): the end points, and every sample strictly between them.
        private void Collect(double t0, double t1, double shift, List<Point3d> pts, List<double> ts, List<bool> ks)
        {
            pts.Add(PointAt(t0)); ts.Add(t0 + shift); ks.Add(true);
            for (int i = 0; i < T.Length; i++)
                if (T[i] > t0 && T[i] < t1) { pts.Add(P[i]); ts.Add(T[i] + shift); ks.Add(K[i]); }
            pts.Add(PointAt(t1)); ts.Add(t1 + shift); ks.Add(true);
        }
    }
}
