/*
 * Sorts each face of an analysis mesh into one of five angle bands, using the angle between the
 * face normal and a reference direction. ClassifyFaces checks the context, makes sure the mesh has
 * one normal per face, measures each angle from 0 to 180 degrees and passes it to ClassifyAngle,
 * which can also be called on its own. Thresholds are checked before the mesh is read, so
 * inconsistent values throw before any normals are recomputed.
 */
using System;
using System.Collections.Generic;
using TordeTro.Analysis.Directionality.Models;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace TordeTro.Analysis.Directionality.Services
{
    public static class DirectionClassifier
    {
        public static IReadOnlyList<DirectionalFaceData> ClassifyFaces(DirectionalContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (context.AnalysisMesh == null)
            {
                throw new ArgumentException("DirectionalContext must include an analysis mesh.", nameof(context));
            }

            if (!context.Direction.IsValid || context.Direction.IsTiny())
            {
                throw new ArgumentException("DirectionalContext must include a valid non-zero direction.", nameof(context));
            }

            ValidateThresholds(context.StrongAngleDegrees, context.PerpendicularBandDegrees);

            Vector3d dir = context.Direction;
            // dir is a struct copy, so unitizing it leaves context.Direction unchanged.
            dir.Unitize();

            var results = new List<DirectionalFaceData>(context.AnalysisMesh.Faces.Count);

            // Need this to make sure the mesh normal list is accurate.
            MeshFaceNormalList normals = context.AnalysisMesh.FaceNormals;

            // Recomputes normals on the context's own mesh whenever the counts differ, for example
            // when it stores no face normals, so normals[i] below is valid for every face.
            if (normals.Count != context.AnalysisMesh.Faces.Count)
            {
                normals.ComputeFaceNormals();
            }

            for (int i = 0; i < context.AnalysisMesh.Faces.Count; i++)
            {
                // Using the mesh normals is faster than evaluating each face normal manually
                Vector3f meshNormal = normals[i];
                // The indexer returns a copy, so unitizing here does not alter the mesh's stored
                // normal.
                meshNormal.Unitize();

                double angleRadians = Vector3d.VectorAngle((Vector3d)meshNormal, dir);

                double angleDegrees = RhinoMath.ToDegrees(angleRadians);

                results.Add(new DirectionalFaceData
                {
                    FaceIndex = i,
                    Center = AnalysisMeshFaceUtilities.GetFaceCenter(context.AnalysisMesh, i),
                    Normal = (Vector3d)meshNormal,
                    AngleToDirectionDegrees = angleDegrees,
                    Classification = ClassifyAngle(
                        angleDegrees,
                        context.StrongAngleDegrees,
                        context.PerpendicularBandDegrees)
                });
            }

            return results;
        }

        /// <summary>
        /// With strong 30 and band 10, an angle of 30 or less is StronglyAligned, under 80 is
        /// ShallowAligned, up to and including 100 is Perpendicular, under 150 is ShallowOpposed,
        /// and 150 or more is StronglyOpposed. So exactly 80 counts as Perpendicular and exactly
        /// 150 as StronglyOpposed, and the opposed bands mirror the aligned ones about 90 degrees.
        /// </summary>
        public static DirectionClass ClassifyAngle(
            double angleDegrees,
            double strongAngleDegrees,
            double perpendicularBandDegrees)
        {
            ValidateThresholds(strongAngleDegrees, perpendicularBandDegrees);

            if (angleDegrees <= strongAngleDegrees)
            {
                return DirectionClass.StronglyAligned;
            }

            if (angleDegrees < 90.0 - perpendicularBandDegrees)
            {
                return DirectionClass.ShallowAligned;
            }

            if (angleDegrees <= 90.0 + perpendicularBandDegrees)
            {
                return DirectionClass.Perpendicular;
            }

            if (angleDegrees < 180.0 - strongAngleDegrees)
            {
                return DirectionClass.ShallowOpposed;
            }

            return DirectionClass.StronglyOpposed;
        }

        /// <summary>
        /// Requiring strong &lt; 90 − band keeps the aligned bands ordered and non-empty, and by
        /// symmetry the opposed bands too. A band of 0 leaves Perpendicular at exactly 90 degrees,
        /// and strong 45 with band 45 throws because 45 ≥ 45.
        /// </summary>
        private static void ValidateThresholds(double strongAngleDegrees, double perpendicularBandDegrees)
        {
            if (strongAngleDegrees <= 0.0 || strongAngleDegrees >= 90.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(strongAngleDegrees),
                    "Strong angle must be greater than 0 and less than 90 degrees.");
            }

            if (perpendicularBandDegrees < 0.0 || perpendicularBandDegrees >= 90.0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(perpendicularBandDegrees),
                    "Perpendicular band must be greater than or equal to 0 and less than 90 degrees.");
            }

            if (strongAngleDegrees >= 90.0 - perpendicularBandDegrees)
            {
                throw new ArgumentException(
                    "Strong angle and perpendicular band overlap. Reduce one of the thresholds.");
            }
        }
    }
}
