/*
 * Turns each region mesh into its boundary outlines. Naked-edge polylines become PolylineCurves,
 * curves shorter than the minimum length are dropped, and the rest are summarized by count, total
 * length and longest curve. Results keep input order, and RegionIndex is the position in the input
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeTro.Analysis.Directionality.Models;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Services;

public static class RegionBoundaryExtractor
{
    public static IReadOnlyList<DirectionalRegionBoundary> ExtractBoundaries(IEnumerable<Mesh> regionMeshes, double minimumBoundaryLength = 0.0)
    {
        if (regionMeshes == null)
        {
            throw new ArgumentNullException(nameof(regionMeshes));
        }

        if (minimumBoundaryLength < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumBoundaryLength), "Minimum boundary length must be greater than or equal to zero.");
        }

        // The sequence is enumerated once so that indices match positions.
        var meshes = regionMeshes.ToList();
        var boundaries = new List<DirectionalRegionBoundary>(meshes.Count);

        for (int i = 0; i < meshes.Count; i++)
        {
            var regionMesh = meshes[i];
            // One bad mesh aborts the whole call instead of being skipped, so RegionIndex never
            // has gaps.
            if (regionMesh == null || !regionMesh.IsValid)
            {
                throw new ArgumentException($"Region mesh at index {i} is null or invalid.", nameof(regionMeshes));
            }

            var boundaryCurves = ExtractBoundaryCurves(regionMesh, minimumBoundaryLength);
            // Lengths stay parallel to the curve list, index for index.
            var boundaryLengths = boundaryCurves.Select(boundary => boundary.GetLength()).ToList();

            Curve largestBoundary = null;
            double largestBoundaryLength = 0.0;

            // Strict greater-than keeps the first curve on ties; with no curves, or only
            // zero-length ones, LargestBoundary stays null and its length 0.
            for (int j = 0; j < boundaryCurves.Count; j++)
            {
                double length = boundaryLengths[j];
                if (length > largestBoundaryLength)
                {
                    largestBoundaryLength = length;
                    largestBoundary = boundaryCurves[j];
                }
            }

            boundaries.Add(new DirectionalRegionBoundary
            {
                RegionIndex = i,
                BoundaryCurves = boundaryCurves,
                BoundaryLengths = boundaryLengths,
                BoundaryCount = boundaryCurves.Count,
                TotalBoundaryLength = boundaryLengths.Sum(),
                LargestBoundary = largestBoundary,
                LargestBoundaryLength = largestBoundaryLength
            });
        }

        return boundaries;
    }

    private static List<Curve> ExtractBoundaryCurves(Mesh regionMesh, double minimumBoundaryLength)
    {
        // A closed mesh has no naked edges, so the result is an empty list.
        var nakedEdges = regionMesh.GetNakedEdges();
        var boundaryCurves = new List<Curve>();

        if (nakedEdges == null || nakedEdges.Length == 0)
        {
            return boundaryCurves;
        }

        for (int i = 0; i < nakedEdges.Length; i++)
        {
            var edgePolyline = nakedEdges[i];
            // A polyline with fewer than two points has no segment to build a curve from.
            if (edgePolyline.Count < 2)
            {
                continue;
            }

            var boundaryCurve = new PolylineCurve(edgePolyline);
            double boundaryLength = boundaryCurve.GetLength();

            // Inclusive test: with the default 0 every curve is kept; with minimum 5, a 5-unit
            // loop stays and a 4.9-unit loop is dropped.
            if (boundaryLength >= minimumBoundaryLength)
            {
                boundaryCurves.Add(boundaryCurve);
            }
        }

        return boundaryCurves;
    }
}
