using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Models;

/// <summary>
/// One scored candidate direction; ratios are of the analysis mesh area, Score is the weighted mean
/// of the profile's metrics.
/// </summary>
public class OrientationScore
{
    public int CandidateIndex { get; set; }

    public Vector3d Direction { get; set; }

    public double AccessibleAreaRatio { get; set; }

    public double AverageAccessibility { get; set; }

    public double UndercutAreaRatio { get; set; }

    public double SupportAreaRatio { get; set; }

    public double AverageSupportSeverity { get; set; }

    public double BedContactAreaRatio { get; set; }

    public double ProjectedHeight { get; set; }

    public double HeightScore { get; set; }

    public double Score { get; set; }
}
