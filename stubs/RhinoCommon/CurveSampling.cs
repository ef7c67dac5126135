// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: parameters by length and polyline conversion by counts.
using System;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>The parameter at a given length along the curve from its start.</summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (P.Length < 2 || segmentLength < 0 || segmentLength > GetLength() + RhinoMath.ZeroTolerance) return false;
            double walked = 0;
            for (int i = 1; i < P.Length; i++)
            {
                double span = P[i - 1].DistanceTo(P[i]);
                if (walked + span >= segmentLength || i == P.Length - 1)
                {
                    double s = span > 0 ? Math.Min(1, (segmentLength - walked) / span) : 0;
                    t = T[i - 1] + s * (T[i] - T[i - 1]);
                    return true;
                }
                walked += span;
            }
            return false;
        }

        /// <summary>Polyline by the meshing-style settings; the stand-in honours the tolerance, angle and edge lengths.</summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
            => ToPolyline(tolerance, maxAngleRadians, minEdgeLength, maxEdgeLength);
    }
}
