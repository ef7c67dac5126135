// Part of the stand-in for RhinoCommon written for this project's callers: curve queries, division,
// trimming, fillets, interpolation, planar booleans and curve areas, all computed on the curve's sample polyline.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{

    public abstract partial class Curve
    {

        /// <summary>Box of the sample points in the plane's coordinates (x along XAxis, y along YAxis, z along the normal).</summary>
        public BoundingBox GetBoundingBox(Plane plane) =>
            new BoundingBox(P.Select(p => { Vector3d d = p - plane.Origin; return new Point3d(d * plane.XAxis, d * plane.YAxis, d * plane.ZAxis); }));

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

        /// <summary>True when every sample lies within tolerance of the chord from start to end.</summary>
        public bool IsLinear(double tolerance)
        {
            if (P.Length < 2 || PointAtStart.DistanceTo(PointAtEnd) <= tolerance) return false;
            var chord = new Line(PointAtStart, PointAtEnd);
            return P.All(p => chord.DistanceTo(p, true) <= Math.Max(tolerance, RhinoMath.ZeroTolerance));
        }

        // Arc length from the start at each sample.
        private double[] CumulativeLengths()
        {
            var s = new double[P.Length];
            for (int i = 1; i < P.Length; i++) s[i] = s[i - 1] + P[i - 1].DistanceTo(P[i]);
            return s;
        }

        // Parameter at an arc length measured from the start (clamped to the curve).
        private double ParameterAtLength(double[] s, double length)
        {
            if (length <= 0) return T[0];
            int n = P.Length;
            if (length >= s[n - 1]) return T[n - 1];
            int i = Array.BinarySearch(s, length);
            if (i >= 0) return T[i];
            i = ~i;
            double f = (length - s[i - 1]) / (s[i] - s[i - 1]);
            return T[i - 1] + (T[i] - T[i - 1]) * f;
        }

        // Arc length from the start to parameter t.
        private double LengthAtParameter(double[] s, double t)
        {
            int i = SpanIndexOf(t);
            double f = T[i + 1] == T[i] ? 0 : Math.Max(0, Math.Min(1, (t - T[i]) / (T[i + 1] - T[i])));
            return s[i] + (s[i + 1] - s[i]) * f;
        }

        private int SpanIndexOf(double t)
        {
            int i = 0;
            while (i < T.Length - 2 && T[i + 1] <= t) i++;
            return i;
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByCount(segmentCount, includeEnds);
            points = t?.Select(PointAt).ToArray();
            return t;
        }

        /// <summary>Closes an open curve whose ends lie within tolerance (or any gap) by moving the end onto the start.</summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (P.Length < 3) return false;
            if (PointAtStart.DistanceTo(PointAtEnd) <= Math.Max(tolerance, RhinoMath.ZeroTolerance))
            {
                P[P.Length - 1] = P[0];
                return true;
            }
            var pts = P.ToList(); pts.Add(P[0]);
            var ts = T.ToList(); ts.Add(T[T.Length - 1] + P[P.Length - 1].DistanceTo(P[0]));
            var ks = K.ToList(); ks[ks.Count - 1] = true; ks.Add(true);
            SetSamples(pts, ts, ks);
            return true;
        }

        private void AppendPiece(List<Point3d> pts, double a, double b)
        {
            void Add(Point3d p) { if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-12) pts.Add(p); }
            Add(PointAt(a));
            for (int i = 0; i < T.Length; i++) if (T[i] > a && T[i] < b) Add(P[i]);
            Add(PointAt(b));
        }

        /// <summary>
        /// Rounds every corner of a polyline-like curve with an arc of the given radius, tangent to both
        /// neighbouring segments. Returns null when a corner's arc does not fit on its segments.
        /// </summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            if (curve == null || radius <= 0) return null;
            var v = new List<Point3d>();
            for (int i = 0; i < curve.P.Length; i++)
                if (curve.K[i] && (v.Count == 0 || v[v.Count - 1].DistanceTo(curve.P[i]) > tolerance)) v.Add(curve.P[i]);
            if (v.Count < 2) return null;
            bool closed = curve.IsClosed && v.Count > 3;
            if (closed) v.RemoveAt(v.Count - 1);
            int n = v.Count;
            // Trim distance along each side of each corner.
            var trim = new double[n];
            var arcs = new List<Point3d>[n];
            for (int i = 0; i < n; i++)
            {
                if (!closed && (i == 0 || i == n - 1)) continue;
                Point3d a = v[(i - 1 + n) % n], b = v[i], c = v[(i + 1) % n];
                Vector3d d0 = b - a, d1 = c - b;
                d0.Unitize(); d1.Unitize();
                double turn = Vector3d.VectorAngle(d0, d1);
                if (turn == RhinoMath.UnsetValue || turn <= angleTolerance || Math.PI - turn < 1e-9) continue;
                trim[i] = radius * Math.Tan(turn / 2);
                Point3d s = b - d0 * trim[i], e = b + d1 * trim[i];
                Vector3d toCenter = d1 - d0; toCenter.Unitize();
                Point3d center = b + toCenter * (radius / Math.Cos(turn / 2));
                Vector3d xs = s - center, xe = e - center;
                var pl = new Plane(center, xs, Vector3d.CrossProduct(Vector3d.CrossProduct(xs, xe), xs));
                var arc = new Arc(new Circle(pl, radius), turn);
                var pts = new List<Point3d>();
                int steps = Math.Max(2, (int)Math.Ceiling(turn / RhinoMath.ToRadians(2.0)));
                for (int k = 0; k <= steps; k++) pts.Add(arc.PointAt(turn * k / steps));
                arcs[i] = pts;
            }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (!closed && i == n - 1) break;
                if (trim[i] + trim[j] > v[i].DistanceTo(v[j]) + Math.Max(tolerance, 1e-9)) return null;
            }
            var outPts = new List<Point3d>();
            var kept = new List<bool>();
            for (int i = 0; i < n; i++)
            {
                if (arcs[i] == null) { outPts.Add(v[i]); kept.Add(true); continue; }
                for (int k = 0; k < arcs[i].Count; k++)
                {
                    if (outPts.Count > 0 && outPts[outPts.Count - 1].DistanceTo(arcs[i][k]) <= 1e-9) { kept[kept.Count - 1] = true; continue; }
                    outPts.Add(arcs[i][k]); kept.Add(k == 0 || k == arcs[i].Count - 1);
                }
            }
            if (closed) { outPts.Add(outPts[0]); kept.Add(true); }
            var result = NurbsCurve.FromPolyline(outPts);
            for (int i = 0; i < outPts.Count; i++) result.K[i] = kept[i];
            return result;
        }

    }

    internal static class PlanarArea
    {
        /// <summary>Signed area (counter-clockwise positive) of the points projected to the plane.</summary>
        internal static double Signed(IList<Point3d> pts, Plane plane)
        {
            double a = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector3d p = pts[i] - plane.Origin, q = pts[i + 1] - plane.Origin;
                a += (p * plane.XAxis) * (q * plane.YAxis) - (q * plane.XAxis) * (p * plane.YAxis);
            }
            return 0.5 * a;
        }
    }

}
