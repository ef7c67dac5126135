/*
 * Decides per face whether a tool along the context direction can reach it, combining three
 * results paired by position: the classification angle, visibility along the direction, and
 * UndercutAnalyzer's result with occlusion required. A face is accessible when its angle is within
 * the access cone and, as the flags require, it is visible and not an undercut. Accessibility is 1
 * for a face aligned with the direction and falls linearly to 0 at the cone edge.
 */
using System;
using System.Collections.Generic;
using TordeTro.Analysis.Directionality.Models;

namespace TordeTro.Analysis.Directionality.Services;

public static class ToolAccessAnalyzer
{
    public static IReadOnlyList<DirectionalToolAccessFaceData> EvaluateFaces(
        DirectionalContext context,
        double accessAngleDegrees,
        double undercutAngleDegrees,
        double rayOffset,
        bool requireVisibility,
        bool rejectUndercuts)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Only the access angle is checked here; UndercutAnalyzer throws for an undercut angle
        // outside [90, 180) even when rejectUndercuts is false.
        ValidateThreshold(accessAngleDegrees);

        var directionalResults = DirectionClassifier.ClassifyFaces(context);
        var visibilityResults = DirectionalVisibilitySolver.EvaluateFaces(context, rayOffset);
        // Occlusion is always required here, so an undercut needs both a steep angle and failed
        // visibility.
        var undercutResults = UndercutAnalyzer.EvaluateFaces(context, undercutAngleDegrees, rayOffset, true);

        if (directionalResults.Count != visibilityResults.Count || directionalResults.Count != undercutResults.Count)
        {
            throw new InvalidOperationException("Tool access analysis result counts do not match.");
        }

        var evaluations = new List<DirectionalToolAccessFaceData>(directionalResults.Count);
        for (int i = 0; i < directionalResults.Count; i++)
        {
            var directionalFace = directionalResults[i];
            var visibilityFace = visibilityResults[i];
            var undercutFace = undercutResults[i];

            bool withinAccessCone = directionalFace.AngleToDirectionDegrees <= accessAngleDegrees;
            bool visibilityPass = !requireVisibility || visibilityFace.IsVisibleFromDirection;
            bool undercutPass = !rejectUndercuts || !undercutFace.IsUndercut;
            // Angle 20 in a 45-degree cone with an invisible face and requireVisibility true gives
            // not accessible.
            bool isAccessible = withinAccessCone && visibilityPass && undercutPass;

            evaluations.Add(new DirectionalToolAccessFaceData
            {
                FaceIndex = directionalFace.FaceIndex,
                DirectionalFace = directionalFace,
                VisibilityFace = visibilityFace,
                UndercutFace = undercutFace,
                IsAccessible = isAccessible,
                Accessibility = ComputeAccessibility(directionalFace.AngleToDirectionDegrees, accessAngleDegrees, isAccessible),
                FaceArea = AnalysisMeshFaceUtilities.GetFaceArea(context.AnalysisMesh, directionalFace.FaceIndex)
            });
        }

        return evaluations;
    }

    private static void ValidateThreshold(double accessAngleDegrees)
    {
        if (accessAngleDegrees <= 0.0 || accessAngleDegrees > 180.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(accessAngleDegrees),
                "Access angle must be greater than 0 and less than or equal to 180 degrees.");
        }
    }

    private static double ComputeAccessibility(double angleToDirectionDegrees, double accessAngleDegrees, bool isAccessible)
    {
        if (!isAccessible)
        {
            return 0.0;
        }

        if (accessAngleDegrees <= 0.0)
        {
            return 1.0;
        }

        // Cone 60 and angle 15 give 1 - 15/60 = 0.75; a face exactly on the cone edge scores 0.
        double normalized = 1.0 - (angleToDirectionDegrees / accessAngleDegrees);
        return normalized < 0.0 ? 0.0 : normalized > 1.0 ? 1.0 : normalized;
    }
}
