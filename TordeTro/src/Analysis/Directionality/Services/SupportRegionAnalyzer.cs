/*
 * Decides per face whether it needs support when built along the context direction. A face needs
 * it when its angle to the direction reaches the threshold and, in build-plate-only mode, it is
 * also visible from the opposite direction. Faces are classified with the original context,
 * visibility is solved on a copy with the direction negated, and the two result lists are paired
 * by position. Each face also gets a 0 to 1 severity and its area.
 */
using System;
using System.Collections.Generic;
using TordeTro.Analysis.Directionality.Models;

namespace TordeTro.Analysis.Directionality.Services;

public static class SupportRegionAnalyzer
{
    public static IReadOnlyList<DirectionalSupportFaceData> EvaluateFaces(
        DirectionalContext context,
        double supportAngleDegrees,
        double rayOffset,
        bool buildPlateOnly)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // The threshold must lie strictly between 90 and 180 degrees, so only faces turned back
        // against the direction can qualify.
        ValidateThreshold(supportAngleDegrees);

        var directionalResults = DirectionClassifier.ClassifyFaces(context);
        // Every property is copied and only Direction is negated, so a property added to
        // DirectionalContext must also be copied here.
        var reverseContext = new DirectionalContext
        {
            SourceGeometry = context.SourceGeometry,
            AnalysisMesh = context.AnalysisMesh,
            Direction = -context.Direction,
            StrongAngleDegrees = context.StrongAngleDegrees,
            PerpendicularBandDegrees = context.PerpendicularBandDegrees,
            DistanceTolerance = context.DistanceTolerance,
            AngleToleranceRadians = context.AngleToleranceRadians,
            UnifyMeshNormals = context.UnifyMeshNormals
        };
        var reachabilityResults = DirectionalVisibilitySolver.EvaluateFaces(reverseContext, rayOffset);

        // Results are paired by list position, so both lists must have the same length and face
        // order.
        if (directionalResults.Count != reachabilityResults.Count)
        {
            throw new InvalidOperationException("Support region analysis result counts do not match.");
        }

        var evaluations = new List<DirectionalSupportFaceData>(directionalResults.Count);
        for (int i = 0; i < directionalResults.Count; i++)
        {
            var directionalFace = directionalResults[i];
            var reachabilityFace = reachabilityResults[i];

            bool requiresByAngle = directionalFace.AngleToDirectionDegrees >= supportAngleDegrees;
            bool reachableFromBelow = reachabilityFace.IsVisibleFromDirection;
            // Below the threshold no face needs support; above it, a face always needs it when
            // buildPlateOnly is false, and only if it is reachable in reverse when true.
            bool requiresSupport = requiresByAngle && (!buildPlateOnly || reachableFromBelow);

            evaluations.Add(new DirectionalSupportFaceData
            {
                FaceIndex = directionalFace.FaceIndex,
                DirectionalFace = directionalFace,
                ReachabilityFace = reachabilityFace,
                RequiresSupport = requiresSupport,
                ReachableFromBelow = reachableFromBelow,
                Severity = ComputeSeverity(directionalFace.AngleToDirectionDegrees, supportAngleDegrees, requiresSupport),
                FaceArea = AnalysisMeshFaceUtilities.GetFaceArea(context.AnalysisMesh, directionalFace.FaceIndex)
            });
        }

        return evaluations;
    }

    private static void ValidateThreshold(double supportAngleDegrees)
    {
        if (supportAngleDegrees <= 90.0 || supportAngleDegrees >= 180.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(supportAngleDegrees),
                "Support angle must be greater than 90 and less than 180 degrees.");
        }
    }

    private static double ComputeSeverity(
        double angleToDirectionDegrees,
        double supportAngleDegrees,
        bool requiresSupport)
    {
        if (!requiresSupport)
        {
            return 0.0;
        }

        // Severity scales the excess angle over the range up to 180; threshold 135 and angle 157.5
        // give (157.5 - 135) / 45 = 0.5.
        double severityRange = 180.0 - supportAngleDegrees;
        if (severityRange <= 0.0)
        {
            return 1.0;
        }

        double normalized = (angleToDirectionDegrees - supportAngleDegrees) / severityRange;
        // Clamped to [0, 1]; a face exactly at the threshold needs support but scores 0.
        return normalized < 0.0 ? 0.0 : normalized > 1.0 ? 1.0 : normalized;
    }
}
