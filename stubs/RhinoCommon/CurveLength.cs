// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: curve parameters by arc length.
using System;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>Parameter at the given arc length from the start, measured along the sample polyline; false outside [0, length].</summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = RhinoMath.UnsetValue;
            double total = GetLength();
            double eps = 1e-9 * Math.Max(1.0, total);
            if (P.Length < 2 || segmentLength < -eps || segmentLength > total + eps) return false;
            double s = Math.Max(0, Math.Min(total, segmentLength));
            double run = 0;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                double len = P[i].DistanceTo(P[i + 1]);
                if (run + len >= s || i + 2 == P.Length)
                {
                    double f = len > 0 ? Math.Max(0, Math.Min(1, (s - run) / len)) : 0;
                    t = T[i] + (T[i + 1] - T[i]) * f;
                    return true;
                }
                run += len;
            }
            return false;
        }

        /// <summary>Parameter at a fraction (0..1) of the curve's length; false outside [0, 1].</summary>
        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (s < -1e-9 || s > 1 + 1e-9) return false;
            return LengthParameter(Math.Max(0, Math.Min(1, s)) * GetLength(), out t);
        }

        public Point3d PointAtNormalizedLength(double length) =>
            NormalizedLengthParameter(length, out double t) ? PointAt(t) : Point3d.Unset;
    }
}
