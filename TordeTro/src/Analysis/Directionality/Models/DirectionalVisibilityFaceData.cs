using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Models;

/// <summary>
/// One face's ray test; on a miss HitPoint is unset and HitDistance negative.
/// </summary>
public class DirectionalVisibilityFaceData
{
    public int FaceIndex { get; set; }

    public Point3d Center { get; set; }

    public Point3d RayStart { get; set; }

    public Point3d HitPoint { get; set; }

    public double HitDistance { get; set; }

    public bool IsVisibleFromDirection { get; set; }

    public int[] IntersectedFaceIndices { get; set; }
}
