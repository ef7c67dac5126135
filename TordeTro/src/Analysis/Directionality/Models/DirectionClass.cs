namespace TordeTro.Analysis.Directionality.Models;

/// <summary>
/// The five angle bands of DirectionClassifier.ClassifyAngle, from along the direction to against it.
/// </summary>
public enum DirectionClass
{
    StronglyAligned,
    ShallowAligned,
    Perpendicular,
    ShallowOpposed,
    StronglyOpposed
}
