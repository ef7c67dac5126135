/*
 * Flags faces that are undercuts relative to the context direction: the angle to the direction
 * must reach the threshold and, when requireOcclusion is set, the face must not be visible from
 * that direction. Classification and visibility results are paired by list position, and each
 * undercut gets a severity from 0 at the threshold to 1 at 180 degrees.
 */
using System;
using System.Collections.Generic;
using TordeTro.Analysis.Directionality.Models;

namespace TordeTro.Analysis.Directionality.Services;

public static class UndercutAnalyzer
{
    public static IReadOnlyList<DirectionalUndercutFaceData> EvaluateFaces(
        DirectionalContext context,
        double undercutAngleDegrees,
        double rayOffset,
        bool requireOcclusion)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        ValidateThreshold(undercutAngleDegrees);

        var directionalResults = DirectionClassifier.ClassifyFaces(context);
        var visibilityResults = DirectionalVisibilitySolver.EvaluateFaces(context, rayOffset);

        // Pairing by position needs both lists in the same face order and length.
        if (directionalResults.Count != visibilityResults.Count)
        {
            throw new InvalidOperationException("Directional and visibility result counts do not match.");
        }

        var evaluations = new List<DirectionalUndercutFaceData>(directionalResults.Count);
        for (int i = 0; i < directionalResults.Count; i++)
        {
            var directionalFace = directionalResults[i];
            var visibilityFace = visibilityResults[i];

            bool angleQualifies = directionalFace.AngleToDirectionDegrees >= undercutAngleDegrees;
            bool obscured = !visibilityFace.IsVisibleFromDirection;
            // Without requireOcclusion the angle alone decides; with it, a steep face that is
            // still visible is not an undercut.
            bool isUndercut = angleQualifies && (!requireOcclusion || obscured);

            evaluations.Add(new DirectionalUndercutFaceData
            {
                FaceIndex = directionalFace.FaceIndex,
                DirectionalFace = directionalFace,
                VisibilityFace = visibilityFace,
                IsUndercut = isUndercut,
                Severity = ComputeSeverity(directionalFace.AngleToDirectionDegrees, undercutAngleDegrees, isUndercut)
            });
        }

        return evaluations;
    }

    private static void ValidateThreshold(double undercutAngleDegrees)
    {
        // The lower bound is inclusive here, so 90 itself is accepted.
        if (undercutAngleDegrees < 90.0 || undercutAngleDegrees >= 180.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(undercutAngleDegrees),
                "Undercut angle must be greater than or equal to 90 and less than 180 degrees.");
        }
    }

    private static double ComputeSeverity(double angleToDirectionDegrees, double undercutAngleDegrees, bool isUndercut)
    {
        if (!isUndercut)
        {
            return 0.0;
        }

        double severityRange = 180.0 - undercutAngleDegrees;
        if (severityRange <= 0.0)
        {
            return 1.0;
        }

        // Threshold 90 and angle 135 give (135 - 90) / 90 = 0.5.
        double normalized = (angleToDirectionDegrees - undercutAngleDegrees) / severityRange;
        return normalized < 0.0 ? 0.0 : normalized > 1.0 ? 1.0 : normalized;
    }
}
