namespace TordeTro.Analysis.Directionality.Services;

/// <summary>
/// Where a tool runs against a closed outline: inside it, on it, or outside it (inputs 0, 1, 2).
/// </summary>
public enum PlanarRegionOffsetMode
{
    Inside,
    Centered,
    Outside
}
