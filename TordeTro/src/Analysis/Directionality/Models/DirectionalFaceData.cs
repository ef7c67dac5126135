/*
 * Per-face record of face index, center, normal, angle in degrees to the analysis direction, and
 * its class.
 */
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Models;

public class DirectionalFaceData
{
    public int FaceIndex { get; set; }

    public Point3d Center { get; set; }

    public Vector3d Normal { get; set; }

    public double AngleToDirectionDegrees { get; set; }

    public DirectionClass Classification { get; set; }
}
