/*
 * Naked-edge boundary curves of one region mesh, with per-curve lengths, their sum and the longest
 * curve; RegionIndex is the mesh's position in the input sequence.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Models;

public class DirectionalRegionBoundary
{
    public int RegionIndex { get; set; }

    public IReadOnlyList<Curve> BoundaryCurves { get; set; }

    public IReadOnlyList<double> BoundaryLengths { get; set; }

    public int BoundaryCount { get; set; }

    public double TotalBoundaryLength { get; set; }

    public Curve LargestBoundary { get; set; }

    public double LargestBoundaryLength { get; set; }
}
