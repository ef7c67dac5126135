namespace TordeTro.Analysis.Directionality.Models;

/// <summary>
/// One face's undercut result; Severity runs from 0 at the threshold to 1 at 180 degrees.
/// </summary>
public class DirectionalUndercutFaceData
{
    public int FaceIndex { get; set; }

    public DirectionalFaceData DirectionalFace { get; set; }

    public DirectionalVisibilityFaceData VisibilityFace { get; set; }

    public bool IsUndercut { get; set; }

    public double Severity { get; set; }
}
