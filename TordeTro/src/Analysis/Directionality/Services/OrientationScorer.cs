/*
 * Ranks candidate directions for one mesh under a manufacturing profile and returns them from best
 * to worst. Each direction is unitized and given its own copy of the base context. The tool-access
 * and support analyzers run on that copy, and bed contact and projected height are measured
 * alongside them. The results are folded into area-weighted ratios on an OrientationScore. Height
 * can only be scored once every candidate is known, so it is normalized after the loop. Only then
 * is each final weighted score computed and the list sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeTro.Analysis.Directionality.Models;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Services;

public static class OrientationScorer
{
    /// <summary>
    /// Throws if the context, its mesh or the profile is null, or if any candidate vector is
    /// invalid or zero-length. A null or empty candidate list scores the six axis directions
    /// instead.
    /// </summary>
    public static IReadOnlyList<OrientationScore> ScoreOrientations(
        DirectionalContext baseContext,
        IEnumerable<Vector3d> candidateDirections,
        ManufacturingProfile profile)
    {
        if (baseContext == null)
        {
            throw new ArgumentNullException(nameof(baseContext));
        }

        if (baseContext.AnalysisMesh == null)
        {
            throw new ArgumentException("DirectionalContext must include an analysis mesh.", nameof(baseContext));
        }

        if (profile == null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        profile.Validate();

        List<(int CandidateIndex, Vector3d Direction)> preparedDirections = PrepareDirections(candidateDirections);
        var results = new List<OrientationScore>(preparedDirections.Count);

        foreach ((int candidateIndex, Vector3d direction) in preparedDirections)
        {
            // Only Direction differs between candidates, so every analyzer call sees the same mesh
            // and tolerances.
            DirectionalContext directionContext = CreateContextForDirection(baseContext, direction);
            IReadOnlyList<DirectionalToolAccessFaceData> toolAccessFaces = ToolAccessAnalyzer.EvaluateFaces(
                directionContext,
                profile.AccessAngleDegrees,
                profile.UndercutAngleDegrees,
                profile.RayOffset,
                profile.RequireVisibility,
                profile.RejectUndercuts);
            IReadOnlyList<DirectionalSupportFaceData> supportFaces = SupportRegionAnalyzer.EvaluateFaces(
                directionContext,
                profile.SupportAngleDegrees,
                profile.RayOffset,
                profile.BuildPlateOnly);

            double bedContactAreaRatio = ComputeBedContactAreaRatio(directionContext, profile);
            double projectedHeight = ComputeProjectedHeight(baseContext.AnalysisMesh, direction);

            // This total from the tool-access faces is also the denominator for both support
            // metrics, so support ratios are fractions of the same face area.
            double totalArea = toolAccessFaces.Sum(face => face.FaceArea);
            double accessibleArea = toolAccessFaces
                .Where(face => face.IsAccessible)
                .Sum(face => face.FaceArea);
            double undercutArea = toolAccessFaces
                .Where(face => face.UndercutFace.IsUndercut)
                .Sum(face => face.FaceArea);
            // Accessibility is weighted by face area. For example, faces of area 2 and 3 with
            // accessibility 1 and 0 give (2*1 + 3*0) / 5 = 0.4.
            double averageAccessibility = totalArea > 0.0
                ? toolAccessFaces.Sum(face => face.Accessibility * face.FaceArea) / totalArea
                : 0.0;

            double supportArea = supportFaces
                .Where(face => face.RequiresSupport)
                .Sum(face => face.FaceArea);
            double averageSupportSeverity = totalArea > 0.0
                ? supportFaces.Sum(face => face.Severity * face.FaceArea) / totalArea
                : 0.0;

            results.Add(new OrientationScore
            {
                CandidateIndex = candidateIndex,
                Direction = direction,
                AccessibleAreaRatio = totalArea > 0.0 ? accessibleArea / totalArea : 0.0,
                AverageAccessibility = averageAccessibility,
                UndercutAreaRatio = totalArea > 0.0 ? undercutArea / totalArea : 0.0,
                SupportAreaRatio = totalArea > 0.0 ? supportArea / totalArea : 0.0,
                AverageSupportSeverity = averageSupportSeverity,
                BedContactAreaRatio = bedContactAreaRatio,
                ProjectedHeight = projectedHeight
            });
        }

        // Must run after every candidate is collected, because it uses their min and max height.
        // Must also run before ComputeFinalScore, which reads HeightScore.
        ApplyHeightScores(results);

        foreach (OrientationScore result in results)
        {
            result.Score = ComputeFinalScore(result, profile);
        }

        // Equal scores keep their input order through CandidateIndex.
        return results
            .OrderByDescending(result => result.Score)
            .ThenBy(result => result.CandidateIndex)
            .ToList();
    }

    /// <summary>
    /// The six signed axis directions, in the order +X, -X, +Y, -Y, +Z, -Z; their positions become
    /// the candidate indices when they are used.
    /// </summary>
    public static IReadOnlyList<Vector3d> GetDefaultCandidateDirections()
    {
        return new[]
        {
            Vector3d.XAxis,
            -Vector3d.XAxis,
            Vector3d.YAxis,
            -Vector3d.YAxis,
            Vector3d.ZAxis,
            -Vector3d.ZAxis
        };
    }

    /// <summary>
    /// CandidateIndex is the position in the caller's list, or in the default list when that
    /// fallback is taken. One bad vector rejects the whole call rather than being skipped.
    /// </summary>
    private static List<(int CandidateIndex, Vector3d Direction)> PrepareDirections(IEnumerable<Vector3d> candidateDirections)
    {
        List<Vector3d> source = candidateDirections?.ToList() ?? new List<Vector3d>();
        if (source.Count == 0)
        {
            source = GetDefaultCandidateDirections().ToList();
        }

        var prepared = new List<(int CandidateIndex, Vector3d Direction)>(source.Count);
        for (int i = 0; i < source.Count; i++)
        {
            Vector3d direction = source[i];
            if (!direction.IsValid || direction.IsTiny())
            {
                throw new ArgumentException($"Candidate direction at index {i} is invalid or zero-length.");
            }

            // Vector3d is a struct, so unitizing this local copy leaves the caller's collection
            // untouched.
            direction.Unitize();
            prepared.Add((i, direction));
        }

        return prepared;
    }

    /// <summary>
    /// Copies every setting of the base context by reference or value and replaces only the
    /// direction.
    /// </summary>
    private static DirectionalContext CreateContextForDirection(DirectionalContext baseContext, Vector3d direction)
    {
        return new DirectionalContext
        {
            SourceGeometry = baseContext.SourceGeometry,
            AnalysisMesh = baseContext.AnalysisMesh,
            Direction = direction,
            StrongAngleDegrees = baseContext.StrongAngleDegrees,
            PerpendicularBandDegrees = baseContext.PerpendicularBandDegrees,
            DistanceTolerance = baseContext.DistanceTolerance,
            AngleToleranceRadians = baseContext.AngleToleranceRadians,
            UnifyMeshNormals = baseContext.UnifyMeshNormals
        };
    }

    /// <summary>
    /// Counts a face as bed contact when it is at least BedContactAngleDegrees from the direction
    /// and is visible when looking along the opposite direction. Returns that area over the whole
    /// mesh area, or 0 for a mesh with no area.
    /// </summary>
    private static double ComputeBedContactAreaRatio(DirectionalContext context, ManufacturingProfile profile)
    {
        DirectionalContext bedDirectionContext = CreateContextForDirection(context, -context.Direction);
        IReadOnlyList<DirectionalVisibilityFaceData> bedVisibilityFaces = DirectionalVisibilitySolver.EvaluateFaces(
            bedDirectionContext,
            profile.RayOffset);
        IReadOnlyList<DirectionalFaceData> orientedFaces = DirectionClassifier.ClassifyFaces(context);
        // Face i in both lists is matched to mesh face i for its area, so differing counts would
        // misalign them.
        if (bedVisibilityFaces.Count != orientedFaces.Count)
        {
            throw new InvalidOperationException("Directional and bed contact reachability result counts do not match.");
        }

        double totalArea = 0.0;
        double contactArea = 0.0;

        for (int i = 0; i < orientedFaces.Count; i++)
        {
            double faceArea = AnalysisMeshFaceUtilities.GetFaceArea(context.AnalysisMesh, i);
            totalArea += faceArea;

            DirectionalFaceData face = orientedFaces[i];
            // With a threshold of 170, a face at 175 degrees passes this test and one at 120
            // degrees is skipped.
            if (face.AngleToDirectionDegrees < profile.BedContactAngleDegrees)
            {
                continue;
            }

            if (!bedVisibilityFaces[i].IsVisibleFromDirection)
            {
                continue;
            }

            contactArea += faceArea;
        }

        return totalArea > 0.0 ? contactArea / totalArea : 0.0;
    }

    /// <summary>
    /// Extent of the mesh vertices along the unit direction. For example, vertices with z 0 and 10
    /// projected on -Z give -10 and 0, so the height is 10.
    /// </summary>
    private static double ComputeProjectedHeight(Mesh mesh, Vector3d direction)
    {
        double minProjection = double.PositiveInfinity;
        double maxProjection = double.NegativeInfinity;

        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = new Point3d(mesh.Vertices[i]);
            double projection = point.X * direction.X + point.Y * direction.Y + point.Z * direction.Z;
            if (projection < minProjection)
            {
                minProjection = projection;
            }

            if (projection > maxProjection)
            {
                maxProjection = projection;
            }
        }

        // Both bounds stay infinite only when the mesh has no vertices.
        if (double.IsInfinity(minProjection) || double.IsInfinity(maxProjection))
        {
            return 0.0;
        }

        return maxProjection - minProjection;
    }

    /// <summary>
    /// Min-max normalizes heights and inverts them, so the shortest candidate gets 1 and the
    /// tallest 0. Heights 10, 20 and 30 give 1, 0.5 and 0; when all are equal, every candidate gets
    /// 1.
    /// </summary>
    private static void ApplyHeightScores(List<OrientationScore> results)
    {
        if (results.Count == 0)
        {
            return;
        }

        double minHeight = results.Min(result => result.ProjectedHeight);
        double maxHeight = results.Max(result => result.ProjectedHeight);
        double range = maxHeight - minHeight;

        foreach (OrientationScore result in results)
        {
            result.HeightScore = range <= 0.0
                ? 1.0
                : 1.0 - ((result.ProjectedHeight - minHeight) / range);
        }
    }

    /// <summary>
    /// Weighted mean of seven metrics in [0,1], where the undercut and support metrics are inverted
    /// so that higher is always better. For example, an accessible ratio of 0.8 with weight 2 and a
    /// height score of 0.5 with weight 1, all other weights 0, give (1.6 + 0.5) / 3 = 0.7. With no
    /// positive weight the score is 0.
    /// </summary>
    private static double ComputeFinalScore(OrientationScore result, ManufacturingProfile profile)
    {
        double numerator = 0.0;
        double denominator = 0.0;

        AddWeightedMetric(result.AccessibleAreaRatio, profile.AccessibleAreaWeight, ref numerator, ref denominator);
        AddWeightedMetric(result.AverageAccessibility, profile.AccessibilityWeight, ref numerator, ref denominator);
        AddWeightedMetric(1.0 - result.UndercutAreaRatio, profile.UndercutPenaltyWeight, ref numerator, ref denominator);
        AddWeightedMetric(1.0 - result.SupportAreaRatio, profile.SupportFreeWeight, ref numerator, ref denominator);
        AddWeightedMetric(1.0 - result.AverageSupportSeverity, profile.SupportSeverityWeight, ref numerator, ref denominator);
        AddWeightedMetric(result.BedContactAreaRatio, profile.BedContactWeight, ref numerator, ref denominator);
        AddWeightedMetric(result.HeightScore, profile.HeightWeight, ref numerator, ref denominator);

        return denominator > 0.0 ? numerator / denominator : 0.0;
    }

    /// <summary>
    /// A non-positive weight leaves the metric out of both sums, so it does not dilute the mean.
    /// Metrics are clamped to [0,1] before weighting.
    /// </summary>
    private static void AddWeightedMetric(double metric, double weight, ref double numerator, ref double denominator)
    {
        if (weight <= 0.0)
        {
            return;
        }

        double clampedMetric = metric;
        if (clampedMetric < 0.0)
        {
            clampedMetric = 0.0;
        }

        if (clampedMetric > 1.0)
        {
            clampedMetric = 1.0;
        }

        numerator += clampedMetric * weight;
        denominator += weight;
    }
}
