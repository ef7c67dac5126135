/*
 * Turns closed boundary loops lying in a plane into planar toolpath curves. NormalizeClosedCurves
 * keeps valid closed loops and merges overlapping outer loops, and every public builder runs it
 * first. OffsetRegionLoops moves each loop in or out depending on whether its nesting depth is
 * even or odd, so boundaries and holes shift consistently. It then normalizes the results again.
 * Perimeter passes repeat an inward offset by the spacing, contours offset by half the tool
 * diameter, and stepped passes translate copies along a direction for each depth step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Services;

public static class PlanarRegionToolpathBuilder
{
    /// <summary>
    /// Throws on a null sequence or a non-positive tolerance. Null, invalid and open curves are
    /// dropped, and an empty list is returned when none remain. The plane is used only for the
    /// nesting test.
    /// </summary>
    public static IReadOnlyList<Curve> NormalizeClosedCurves(IEnumerable<Curve> curves, Plane plane, double tolerance)
    {
        if (curves == null)
        {
            throw new ArgumentNullException(nameof(curves));
        }

        if (tolerance <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), "Tolerance must be greater than zero.");
        }

        var sourceCurves = curves
            .Where(curve => curve != null && curve.IsValid && curve.IsClosed)
            .Select(curve => curve.DuplicateCurve())
            .ToList();

        if (sourceCurves.Count == 0)
        {
            return Array.Empty<Curve>();
        }

        // Overlapping loops are merged so that nesting depth and offsets see disjoint regions.
        // Loops inside another loop are holes or islands, which the union would absorb, so they
        // are kept out of it as they are. If the union returns nothing, the input copies are used
        // unchanged.
        var nestedCurves = sourceCurves
            .Where(curve => ComputeNestingDepth(curve, sourceCurves, plane, tolerance) > 0)
            .ToList();
        // Nesting is tested against the full source list, so any loop lying inside another loop
        // stays out of the union.
        Curve[] unioned = Curve.CreateBooleanUnion(sourceCurves.Except(nestedCurves), tolerance);
        List<Curve> normalized = unioned != null && unioned.Length > 0
            ? unioned.Concat(nestedCurves).ToList()
            : sourceCurves;

        // Filters union output as well as the nested loops, so only valid closed curves leave this
        // method.
        return normalized.Where(curve => curve != null && curve.IsValid && curve.IsClosed).ToList();
    }

    /// <summary>
    /// A positive offset grows the region and a negative one shrinks it.
    /// </summary>
    public static IReadOnlyList<Curve> OffsetRegionLoops(
        IEnumerable<Curve> curves,
        Plane plane,
        double signedRegionOffset,
        double tolerance,
        CurveOffsetCornerStyle cornerStyle)
    {
        // Offsets within tolerance count as zero. With a tolerance of 0.01, an offset of 0.005
        // returns the normalized loops unmoved.
        if (Math.Abs(signedRegionOffset) <= tolerance)
        {
            return NormalizeClosedCurves(curves, plane, tolerance);
        }

        IReadOnlyList<Curve> normalized = NormalizeClosedCurves(curves, plane, tolerance);
        if (normalized.Count == 0)
        {
            return Array.Empty<Curve>();
        }

        double distance = Math.Abs(signedRegionOffset);
        bool expandOuterLoops = signedRegionOffset > 0.0;
        var projectedCurves = new List<Curve>();

        foreach (Curve curve in normalized)
        {
            // Even depth means a boundary (0 for the outermost, 2 for an island inside a hole) and
            // odd depth means a hole. Shrinking the region therefore contracts boundaries and
            // expands holes.
            int depth = ComputeNestingDepth(curve, normalized, plane, tolerance);
            bool isOuterLoop = depth % 2 == 0;
            bool expandThisLoop = expandOuterLoops ? isOuterLoop : !isOuterLoop;
            IReadOnlyList<Curve> projectedLoops = OffsetSingleLoop(
                curve,
                plane,
                distance,
                expandThisLoop,
                tolerance,
                cornerStyle);

            projectedCurves.AddRange(projectedLoops);
        }

        if (projectedCurves.Count == 0)
        {
            return Array.Empty<Curve>();
        }

        // Expanded outer loops can now overlap, so normalizing again merges them and drops invalid
        // or open results.
        return NormalizeClosedCurves(projectedCurves, plane, tolerance);
    }

    /// <summary>
    /// Pass i is the region shrunk by i times the spacing; for example, spacing 0.4 and count 3
    /// give passes at 0.4, 0.8 and 1.2. If the region vanishes early, fewer passes are returned and
    /// coreBoundaries is empty. With count 0 it is the normalized input.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Curve>> BuildPerimeterPasses(
        IEnumerable<Curve> boundaries,
        Plane plane,
        double spacing,
        int count,
        double tolerance,
        CurveOffsetCornerStyle cornerStyle,
        Point3d seamPoint,
        bool useSeam,
        out IReadOnlyList<Curve> coreBoundaries)
    {
        if (spacing <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(spacing), "Spacing must be greater than zero.");
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "Count must be greater than or equal to zero.");
        }

        IReadOnlyList<Curve> currentLoops = NormalizeClosedCurves(boundaries, plane, tolerance);
        var perimeterPasses = new List<IReadOnlyList<Curve>>(count);

        for (int i = 0; i < count; i++)
        {
            currentLoops = OffsetRegionLoops(currentLoops, plane, -spacing, tolerance, cornerStyle);
            if (currentLoops.Count == 0)
            {
                break;
            }

            // Seams are applied to copies only, so the next offset and coreBoundaries use the
            // loops without seam changes.
            var seamAlignedLoops = currentLoops
                .Select(curve => ApplySeam(curve, seamPoint, useSeam))
                .ToList();
            perimeterPasses.Add(seamAlignedLoops);
        }

        coreBoundaries = currentLoops;
        return perimeterPasses;
    }

    /// <summary>
    /// For example, a diameter of 6 gives an offset of -3 for Inside and +3 for Outside. Centered
    /// and any unlisted mode leave the boundary where it is.
    /// </summary>
    public static IReadOnlyList<Curve> BuildOffsetContours(
        IEnumerable<Curve> boundaries,
        Plane plane,
        PlanarRegionOffsetMode offsetMode,
        double toolDiameter,
        double tolerance,
        CurveOffsetCornerStyle cornerStyle)
    {
        if (toolDiameter < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(toolDiameter), "Tool diameter must be greater than or equal to zero.");
        }

        IReadOnlyList<Curve> normalizedBoundary = NormalizeClosedCurves(boundaries, plane, tolerance);
        if (normalizedBoundary.Count == 0)
        {
            return Array.Empty<Curve>();
        }

        double signedRegionOffset = offsetMode switch
        {
            PlanarRegionOffsetMode.Inside => -(toolDiameter * 0.5),
            PlanarRegionOffsetMode.Centered => 0.0,
            PlanarRegionOffsetMode.Outside => toolDiameter * 0.5,
            _ => 0.0
        };

        return OffsetRegionLoops(normalizedBoundary, plane, signedRegionOffset, tolerance, cornerStyle);
    }

    /// <summary>
    /// Throws on null contours, a bad direction or a negative depth; contours need not be closed
    /// here. With a total depth of 5 and a stepdown of 2, ceil(2.5) = 3 gives depths 2, 4 and 5. A
    /// stepdown of zero or less gives one pass at full depth, and a total depth of 0 gives one
    /// untranslated pass at depth 0.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Curve>> BuildSteppedPasses(
        IEnumerable<Curve> contours,
        Vector3d stepDirection,
        double totalDepth,
        double stepdown,
        out IReadOnlyList<double> passDepths)
    {
        if (contours == null)
        {
            throw new ArgumentNullException(nameof(contours));
        }

        if (!stepDirection.IsValid || stepDirection.IsTiny())
        {
            throw new ArgumentException("Step direction must be a valid non-zero vector.", nameof(stepDirection));
        }

        if (totalDepth < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalDepth), "Total depth must be greater than or equal to zero.");
        }

        var sourceContours = contours
            .Where(curve => curve != null && curve.IsValid)
            .Select(curve => curve.DuplicateCurve())
            .ToList();

        if (sourceContours.Count == 0)
        {
            passDepths = Array.Empty<double>();
            return Array.Empty<IReadOnlyList<Curve>>();
        }

        if (totalDepth <= 0.0)
        {
            passDepths = new[] { 0.0 };
            return new[] { sourceContours };
        }

        // Unitizing makes each depth a true distance whatever the length of stepDirection.
        Vector3d direction = stepDirection;
        direction.Unitize();

        var depths = new List<double>();
        var passes = new List<IReadOnlyList<Curve>>();

        if (stepdown <= 0.0)
        {
            depths.Add(totalDepth);
        }
        else
        {
            int stepCount = (int)Math.Ceiling(totalDepth / stepdown);
            for (int i = 1; i <= stepCount; i++)
            {
                // Caps the last step so the deepest pass lands exactly on totalDepth.
                depths.Add(Math.Min(i * stepdown, totalDepth));
            }
        }

        foreach (double depth in depths)
        {
            var passCurves = new List<Curve>(sourceContours.Count);
            var translation = Transform.Translation(direction * depth);

            foreach (Curve curve in sourceContours)
            {
                // Each pass gets its own copies, so passes never share curve objects.
                Curve translated = curve.DuplicateCurve();
                translated.Transform(translation);
                passCurves.Add(translated);
            }

            passes.Add(passCurves);
        }

        passDepths = depths;
        return passes;
    }

    /// <summary>
    /// Offsets to both sides and chooses by enclosed area, so the choice does not depend on which
    /// side a positive distance lands. For example, when expanding a loop of area 100 whose
    /// positive offset has area 80 and negative offset 120, the negative one is chosen. If the
    /// chosen side produced nothing, the other side is returned.
    /// </summary>
    private static IReadOnlyList<Curve> OffsetSingleLoop(
        Curve curve,
        Plane plane,
        double distance,
        bool expandCurve,
        double tolerance,
        CurveOffsetCornerStyle cornerStyle)
    {
        List<Curve> positive = PrepareOffsets(curve, plane, distance, tolerance, cornerStyle);
        List<Curve> negative = PrepareOffsets(curve, plane, -distance, tolerance, cornerStyle);

        double sourceArea = ComputeAbsoluteArea(curve);
        double positiveArea = ComputeAbsoluteArea(positive);
        double negativeArea = ComputeAbsoluteArea(negative);

        if (expandCurve)
        {
            if (positiveArea > sourceArea + tolerance || negativeArea <= sourceArea + tolerance)
            {
                return positive.Count > 0 ? positive : negative;
            }

            return negative.Count > 0 ? negative : positive;
        }

        if (positiveArea < sourceArea - tolerance || negativeArea >= sourceArea - tolerance)
        {
            return positive.Count > 0 ? positive : negative;
        }

        return negative.Count > 0 ? negative : positive;
    }

    /// <summary>
    /// Joins offset pieces and keeps only valid closed results. It falls back to the raw pieces
    /// when joining yields nothing, and returns an empty list when the offset fails.
    /// </summary>
    private static List<Curve> PrepareOffsets(
        Curve curve,
        Plane plane,
        double distance,
        double tolerance,
        CurveOffsetCornerStyle cornerStyle)
    {
        Curve[] offsetResult = curve.Offset(plane, distance, tolerance, cornerStyle);
        if (offsetResult == null || offsetResult.Length == 0)
        {
            return new List<Curve>();
        }

        Curve[] joined = Curve.JoinCurves(offsetResult, tolerance);
        IEnumerable<Curve> candidates = joined != null && joined.Length > 0 ? joined : offsetResult;
        return candidates
            .Where(offset => offset != null && offset.IsValid && offset.IsClosed)
            .ToList();
    }

    /// <summary>
    /// Counts the other loops that contain this one; for example, an island inside a hole inside a
    /// boundary has depth 2. The loop itself is skipped by reference. Every loop is compared with
    /// every other, so the cost grows with the square of the loop count.
    /// </summary>
    internal static int ComputeNestingDepth(Curve curve, IReadOnlyList<Curve> allCurves, Plane plane, double tolerance)
    {
        int depth = 0;

        foreach (Curve candidate in allCurves)
        {
            if (ReferenceEquals(curve, candidate))
            {
                continue;
            }

            RegionContainment relation = Curve.PlanarClosedCurveRelationship(curve, candidate, plane, tolerance);
            if (relation == RegionContainment.AInsideB)
            {
                depth++;
            }
        }

        return depth;
    }

    /// <summary>
    /// Null, open or unmeasurable curves count as zero area.
    /// </summary>
    private static double ComputeAbsoluteArea(Curve? curve)
    {
        if (curve == null || !curve.IsClosed)
        {
            return 0.0;
        }

        AreaMassProperties? properties = AreaMassProperties.Compute(curve);
        return properties != null ? Math.Abs(properties.Area) : 0.0;
    }

    /// <summary>
    /// An empty offset list sums to 0, which the side selection reads as a collapsed region.
    /// </summary>
    private static double ComputeAbsoluteArea(IEnumerable<Curve> curves)
    {
        return curves.Sum(ComputeAbsoluteArea);
    }

    /// <summary>
    /// Always returns a copy, and moves the seam to the point closest to seamPoint. If no closest
    /// point is found, the copy keeps its seam.
    /// </summary>
    private static Curve ApplySeam(Curve curve, Point3d seamPoint, bool useSeam)
    {
        Curve result = curve.DuplicateCurve();
        if (!useSeam || !seamPoint.IsValid || !result.IsClosed)
        {
            return result;
        }

        if (result.ClosestPoint(seamPoint, out double parameter))
        {
            result.ChangeClosedCurveSeam(parameter);
        }

        return result;
    }
}
