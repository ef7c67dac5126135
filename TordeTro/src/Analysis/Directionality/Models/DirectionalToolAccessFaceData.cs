namespace TordeTro.Analysis.Directionality.Models;

/// <summary>
/// One face's tool access result; Accessibility is 0 for an inaccessible face.
/// </summary>
public class DirectionalToolAccessFaceData
{
    public int FaceIndex { get; set; }

    public DirectionalFaceData DirectionalFace { get; set; }

    public DirectionalVisibilityFaceData VisibilityFace { get; set; }

    public DirectionalUndercutFaceData UndercutFace { get; set; }

    public bool IsAccessible { get; set; }

    public double Accessibility { get; set; }

    public double FaceArea { get; set; }
}
