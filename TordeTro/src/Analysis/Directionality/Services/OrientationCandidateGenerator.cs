/*
 * Builds candidate directions for a mesh from its dominant face orientations. Face normals are
 * grouped into clusters weighted by face area, and each cluster's mean direction and its opposite
 * are offered, heaviest cluster first. The six world axes and then Fibonacci-sphere samples fill
 * any remaining slots. Every candidate passes one shared dedupe test, so no two accepted
 * candidates lie within the dedupe angle, and the list stops at maxCandidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Services
{
    public static class OrientationCandidateGenerator
    {
        public static IReadOnlyList<Vector3d> GenerateDirections(Mesh analysisMesh, int maxCandidates = 24, double mergeAngleDegrees = 12.0)
        {
            if (analysisMesh is null)
                throw new ArgumentNullException(nameof(analysisMesh));

            if (maxCandidates <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxCandidates), "Maximum candidate count must be greater than zero.");

            // Keeping the angle under 90° keeps the merge cosine positive, so a cluster never
            // absorbs normals pointing away from it.
            if (mergeAngleDegrees <= 0.0 || mergeAngleDegrees >= 90.0)
                throw new ArgumentOutOfRangeException(nameof(mergeAngleDegrees), "Merge angle must be greater than 0 and less than 90 degrees.");

            var faceNormals = analysisMesh.FaceNormals;
            // Face normals are recomputed only when their count does not match the face count.
            if (faceNormals.Count != analysisMesh.Faces.Count)
                faceNormals.ComputeFaceNormals();

            var clusters = new List<DirectionCluster>();
            // With the default 12°, a face joins a cluster when its dot product with the cluster
            // is at least cos 12° ≈ 0.978. Candidates are deduped more finely, at 75% of the merge
            // angle but no less than 1°, which is 9° by default.
            var mergeDotThreshold = Math.Cos(RhinoMath.ToRadians(mergeAngleDegrees));
            var dedupeDotThreshold = Math.Cos(RhinoMath.ToRadians(Math.Max(1.0, mergeAngleDegrees * 0.75)));

            for (var faceIndex = 0; faceIndex < analysisMesh.Faces.Count; faceIndex++)
            {
                var direction = new Vector3d(faceNormals[faceIndex]);
                if (!direction.IsValid || direction.IsTiny())
                    continue;

                direction.Unitize();

                // Zero-area faces are skipped. Area is the cluster weight, so larger faces pull a
                // cluster's direction more.
                var area = AnalysisMeshFaceUtilities.GetFaceArea(analysisMesh, faceIndex);
                if (area <= 0.0)
                    continue;

                AddToClusters(clusters, direction, area, mergeDotThreshold);
            }

            var candidates = new List<Vector3d>(maxCandidates);

            // Heaviest clusters by total face area are offered first, so they claim slots before
            // the cap is reached.
            foreach (var cluster in clusters.OrderByDescending(cluster => cluster.Weight))
            {
                // The area-weighted sum gives the cluster's mean direction, and Seed, the first
                // normal, is the fallback when that sum is tiny.
                var clusterDirection = cluster.Sum;
                if (!clusterDirection.IsValid || clusterDirection.IsTiny())
                    clusterDirection = cluster.Seed;

                if (!clusterDirection.IsValid || clusterDirection.IsTiny())
                    continue;

                clusterDirection.Unitize();
                AddCandidate(candidates, clusterDirection, dedupeDotThreshold, maxCandidates);
                // Both orientations of each cluster are offered, and either may still be dropped
                // by the dedupe test.
                AddCandidate(candidates, -clusterDirection, dedupeDotThreshold, maxCandidates);

                if (candidates.Count >= maxCandidates)
                    break;
            }

            foreach (var axisDirection in GetAxisDirections())
            {
                AddCandidate(candidates, axisDirection, dedupeDotThreshold, maxCandidates);
                if (candidates.Count >= maxCandidates)
                    break;
            }

            if (candidates.Count < maxCandidates)
            {
                // Generates twice the cap in sphere samples, at least 12, so enough survive dedupe
                // against earlier candidates; 24 candidates give 48 samples.
                foreach (var sphereDirection in GenerateFibonacciSphereDirections(Math.Max(maxCandidates * 2, 12)))
                {
                    AddCandidate(candidates, sphereDirection, dedupeDotThreshold, maxCandidates);
                    if (candidates.Count >= maxCandidates)
                        break;
                }
            }

            return candidates.Count == 0 ? OrientationScorer.GetDefaultCandidateDirections() : candidates;
        }

        /// <summary>
        /// Merges the direction into the first cluster whose current mean lies within the merge
        /// angle, or else starts a new cluster. Because the first match wins and the mean shifts as
        /// faces join, the result depends on face order.
        /// </summary>
        private static void AddToClusters(List<DirectionCluster> clusters, Vector3d direction, double weight, double mergeDotThreshold)
        {
            for (var i = 0; i < clusters.Count; i++)
            {
                var cluster = clusters[i];
                var seed = cluster.Sum;
                if (!seed.IsValid || seed.IsTiny())
                    seed = cluster.Seed;

                if (!seed.IsValid || seed.IsTiny())
                    continue;

                seed.Unitize();
                if (Vector3d.Multiply(seed, direction) >= mergeDotThreshold)
                {
                    // DirectionCluster is a class, so updating it through this local changes the
                    // entry stored in the list.
                    cluster.Sum += direction * weight;
                    cluster.Weight += weight;
                    return;
                }
            }

            clusters.Add(new DirectionCluster
            {
                Seed = direction,
                Sum = direction * weight,
                Weight = weight
            });
        }

        private static void AddCandidate(List<Vector3d> candidates, Vector3d direction, double dedupeDotThreshold, int maxCandidates)
        {
            if (candidates.Count >= maxCandidates)
                return;

            if (!direction.IsValid || direction.IsTiny())
                return;

            direction.Unitize();

            foreach (var existing in candidates)
            {
                if (Vector3d.Multiply(existing, direction) >= dedupeDotThreshold)
                    return;
            }

            candidates.Add(direction);
        }

        private static IEnumerable<Vector3d> GetAxisDirections()
        {
            yield return Vector3d.XAxis;
            yield return -Vector3d.XAxis;
            yield return Vector3d.YAxis;
            yield return -Vector3d.YAxis;
            yield return Vector3d.ZAxis;
            yield return -Vector3d.ZAxis;
        }

        private static IEnumerable<Vector3d> GenerateFibonacciSphereDirections(int sampleCount)
        {
            if (sampleCount <= 0)
                yield break;

            // The golden angle, π(3 − √5) ≈ 2.39996 rad, turns each successive sample around the Z
            // axis.
            var goldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));

            if (sampleCount == 1)
            {
                yield return Vector3d.ZAxis;
                yield break;
            }

            for (var i = 0; i < sampleCount; i++)
            {
                // z steps evenly from 1 down to −1, and equal z-bands cover equal sphere area.
                // Sample i = 0 is (0, 0, 1) and the last is (0, 0, −1), and Math.Max guards
                // against a slightly negative value from rounding.
                var t = i / (double)(sampleCount - 1);
                var z = 1.0 - 2.0 * t;
                var radius = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                var theta = goldenAngle * i;

                var direction = new Vector3d(
                    Math.Cos(theta) * radius,
                    Math.Sin(theta) * radius,
                    z);

                if (direction.IsTiny())
                    continue;

                direction.Unitize();
                yield return direction;
            }
        }

        /// <summary>
        /// A mutable cluster: Seed is the first normal, Sum the area-weighted normal sum, and
        /// Weight the total face area.
        /// </summary>
        private sealed class DirectionCluster
        {
            public Vector3d Seed { get; set; }
            public Vector3d Sum { get; set; }
            public double Weight { get; set; }
        }
    }
}
