/*
 * Result of projecting one region's boundary onto a plane: the joined projected curves, their
 * lengths and total, the longest curve, and the summed area of its closed curves.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Models;

public class DirectionalProjectedRegion
{
    public int RegionIndex { get; set; }

    public IReadOnlyList<Curve> Curves { get; set; }

    public IReadOnlyList<double> CurveLengths { get; set; }

    public int CurveCount { get; set; }

    public double TotalCurveLength { get; set; }

    public Curve LargestCurve { get; set; }

    public double LargestCurveLength { get; set; }

    public double Area { get; set; }
}
