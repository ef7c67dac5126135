// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: polyline conversion by meshing-style settings.
using System;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>Polyline by the meshing-style settings; the stand-in honours the tolerance, angle and edge lengths.</summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
            => ToPolyline(tolerance, maxAngleRadians, minEdgeLength, maxEdgeLength);
    }
}
