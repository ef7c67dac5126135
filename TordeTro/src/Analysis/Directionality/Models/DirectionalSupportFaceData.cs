namespace TordeTro.Analysis.Directionality.Models;

/// <summary>
/// One face's support result; ReachabilityFace is the visibility along the reversed build direction.
/// </summary>
public class DirectionalSupportFaceData
{
    public int FaceIndex { get; set; }

    public DirectionalFaceData DirectionalFace { get; set; }

    public DirectionalVisibilityFaceData ReachabilityFace { get; set; }

    public bool RequiresSupport { get; set; }

    public bool ReachableFromBelow { get; set; }

    public double Severity { get; set; }

    public double FaceArea { get; set; }
}
