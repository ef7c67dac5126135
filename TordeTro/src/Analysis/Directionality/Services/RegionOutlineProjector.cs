/*
 * Flattens region meshes into outlines on a plane perpendicular to a direction. The plane passes
 * through the highest or lowest vertex along that direction; each mesh's boundary curves from
 * RegionBoundaryExtractor are projected onto it and joined, and each region reports curve lengths
 * and the area its closed curves enclose. CombineProjectedRegions then merges the closed curves of
 * all regions with a boolean union into one footprint and its area. projectionPlane is set on
 * every return, as Plane.Unset for empty input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeTro.Analysis.Directionality.Models;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Services;

public static class RegionOutlineProjector
{
    public static IReadOnlyList<DirectionalProjectedRegion> ProjectRegionMeshes(
        IEnumerable<Mesh> regionMeshes,
        Vector3d direction,
        bool anchorToMaximum,
        double minimumBoundaryLength,
        double tolerance,
        out Plane projectionPlane)
    {
        if (regionMeshes == null)
        {
            throw new ArgumentNullException(nameof(regionMeshes));
        }

        // The direction only has to be non-zero; it is unitized when the plane is built.
        if (!direction.IsValid || direction.IsTiny())
        {
            throw new ArgumentException("Projection direction must be a valid non-zero vector.", nameof(direction));
        }

        if (minimumBoundaryLength < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumBoundaryLength), "Minimum boundary length must be greater than or equal to zero.");
        }

        if (tolerance <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), "Tolerance must be greater than zero.");
        }

        var meshes = regionMeshes.ToList();
        // The out parameter must be assigned even on this early return.
        if (meshes.Count == 0)
        {
            projectionPlane = Plane.Unset;
            return Array.Empty<DirectionalProjectedRegion>();
        }

        projectionPlane = CreateProjectionPlane(meshes, direction, anchorToMaximum);
        // Invalid meshes have already made CreateProjectionPlane throw before extraction starts.
        var regionBoundaries = RegionBoundaryExtractor.ExtractBoundaries(meshes, minimumBoundaryLength);
        var projectedRegions = new List<DirectionalProjectedRegion>(regionBoundaries.Count);

        foreach (var regionBoundary in regionBoundaries)
        {
            // Joining can merge several projected pieces, so CurveCount can be lower than the
            // region's BoundaryCount.
            var projectedCurves = ProjectCurvesToPlane(regionBoundary.BoundaryCurves, projectionPlane, tolerance);
            var projectedCurveLengths = projectedCurves.Select(curve => curve.GetLength()).ToList();

            Curve largestCurve = null;
            double largestCurveLength = 0.0;
            // Strict comparison keeps the first curve on ties; with no curves LargestCurve stays
            // null.
            for (int i = 0; i < projectedCurves.Count; i++)
            {
                double curveLength = projectedCurveLengths[i];
                if (curveLength > largestCurveLength)
                {
                    largestCurveLength = curveLength;
                    largestCurve = projectedCurves[i];
                }
            }

            // Area counts only curves that are closed after projection and joining; open chains
            // add nothing.
            projectedRegions.Add(new DirectionalProjectedRegion
            {
                RegionIndex = regionBoundary.RegionIndex,
                Curves = projectedCurves,
                CurveLengths = projectedCurveLengths,
                CurveCount = projectedCurves.Count,
                TotalCurveLength = projectedCurveLengths.Sum(),
                LargestCurve = largestCurve,
                LargestCurveLength = largestCurveLength,
                Area = ComputeTotalClosedCurveArea(projectedCurves)
            });
        }

        return projectedRegions;
    }

    public static IReadOnlyList<Curve> CombineProjectedRegions(
        IEnumerable<DirectionalProjectedRegion> projectedRegions,
        double tolerance,
        out double combinedArea)
    {
        if (projectedRegions == null)
        {
            throw new ArgumentNullException(nameof(projectedRegions));
        }

        if (tolerance <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), "Tolerance must be greater than zero.");
        }

        // Open curves can't take part in a planar union, so regions with only open outlines
        // contribute nothing.
        var inputCurves = projectedRegions
            .SelectMany(region => region.Curves)
            .Where(curve => curve != null && curve.IsValid && curve.IsClosed)
            .ToList();

        if (inputCurves.Count == 0)
        {
            combinedArea = 0.0;
            return Array.Empty<Curve>();
        }

        var unioned = Curve.CreateBooleanUnion(inputCurves, tolerance);
        // If the union yields nothing, the closed input curves are returned as they are and their
        // areas summed.
        var resultCurves = unioned != null && unioned.Length > 0 ? unioned.ToList() : inputCurves;
        combinedArea = ComputeTotalClosedCurveArea(resultCurves);
        return resultCurves;
    }

    private static Plane CreateProjectionPlane(
        IReadOnlyList<Mesh> regionMeshes,
        Vector3d direction,
        bool anchorToMaximum)
    {
        var unitDirection = direction;
        unitDirection.Unitize();

        // Starting from the opposite infinity means the first vertex always replaces it.
        double anchorProjection = anchorToMaximum ? double.NegativeInfinity : double.PositiveInfinity;

        foreach (var mesh in regionMeshes)
        {
            if (mesh == null || !mesh.IsValid)
            {
                throw new ArgumentException("Region meshes must all be valid meshes.", nameof(regionMeshes));
            }

            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var vertex = new Point3d(mesh.Vertices[i]);
                // Dot product with the unit direction; direction (0,0,2) unitizes to +Z, so a
                // vertex at z=7 gives 7.
                double projection = vertex.X * unitDirection.X + vertex.Y * unitDirection.Y + vertex.Z * unitDirection.Z;

                if (anchorToMaximum)
                {
                    if (projection > anchorProjection)
                    {
                        anchorProjection = projection;
                    }
                }
                else
                {
                    if (projection < anchorProjection)
                    {
                        anchorProjection = projection;
                    }
                }
            }
        }

        // Still infinite only when no mesh has a vertex; the plane then passes through the origin.
        if (double.IsInfinity(anchorProjection))
        {
            anchorProjection = 0.0;
        }

        // This point lies on the plane through the extreme vertex perpendicular to the direction;
        // maximum 7 along +Z gives a plane at (0,0,7).
        var anchorPoint = Point3d.Origin + (unitDirection * anchorProjection);
        return new Plane(anchorPoint, unitDirection);
    }

    private static List<Curve> ProjectCurvesToPlane(IReadOnlyList<Curve> boundaryCurves, Plane projectionPlane, double tolerance)
    {
        var projected = new List<Curve>();

        foreach (var curve in boundaryCurves)
        {
            var projectedCurve = Curve.ProjectToPlane(curve, projectionPlane);
            if (projectedCurve != null && projectedCurve.IsValid)
            {
                projected.Add(projectedCurve);
            }
        }

        if (projected.Count == 0)
        {
            return projected;
        }

        // Joining reconnects pieces within tolerance; if it returns nothing, the unjoined
        // projections are used.
        var joined = Curve.JoinCurves(projected, tolerance);
        return joined != null && joined.Length > 0 ? joined.ToList() : projected;
    }

    private static double ComputeTotalClosedCurveArea(IEnumerable<Curve> curves)
    {
        double totalArea = 0.0;

        foreach (var curve in curves)
        {
            if (curve == null || !curve.IsClosed)
            {
                continue;
            }

            // The absolute value makes each closed curve add a non-negative amount; curves with no
            // computed properties add nothing.
            var areaMassProperties = AreaMassProperties.Compute(curve);
            if (areaMassProperties != null)
            {
                totalArea += Math.Abs(areaMassProperties.Area);
            }
        }

        return totalArea;
    }
}
