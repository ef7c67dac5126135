/*
 * Searches for good orientations by scoring a first set of mesh-derived candidate directions, then
 * refining around scored directions in three passes of shrinking angle (18°, 9°, 4.5°). Each
 * refinement round rotates up to expansionCount scored directions toward up to eight tangents. It
 * keeps only directions at least 4° from every existing one and rescores the whole list through
 * OrientationScorer. Refinement stops adding once the count reaches maxEvaluations, and the scores
 * from the last scoring are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeTro.Analysis.Directionality.Models;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Services
{
    public static class OrientationAutoSolver
    {
        public static IReadOnlyList<OrientationScore> Solve(
            DirectionalContext baseContext,
            ManufacturingProfile profile,
            int maxEvaluations)
        {
            if (baseContext is null)
                throw new ArgumentNullException(nameof(baseContext));

            if (baseContext.AnalysisMesh is null)
                throw new ArgumentException("DirectionalContext must include an analysis mesh.", nameof(baseContext));

            if (profile is null)
                throw new ArgumentNullException(nameof(profile));

            if (maxEvaluations <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxEvaluations), "Maximum evaluation count must be greater than zero.");

            // Spends about half the budget on initial candidates, at least 8 but never more than
            // maxEvaluations: 20 gives min(20, max(8, 10)) = 10, and 5 gives min(5, 8) = 5.
            var initialCount = Math.Min(maxEvaluations, Math.Max(8, (int)Math.Ceiling(maxEvaluations * 0.5)));
            var directions = OrientationCandidateGenerator
                .GenerateDirections(baseContext.AnalysisMesh!, initialCount)
                .ToList();
            if (directions.Count == 0)
                directions = OrientationScorer.GetDefaultCandidateDirections().ToList();

            double[] localAnglesDegrees = { 18.0, 9.0, 4.5 };
            // Sets how many scored directions are expanded per round, from one to four: 20
            // evaluations give 20 / 6 = 3, and anything under 12 gives 1.
            int expansionCount = Math.Max(1, Math.Min(4, maxEvaluations / 6));
            // A new direction whose dot product with an existing one is at least cos 4° ≈ 0.9976
            // lies within 4° of it and is dropped.
            var dedupeThreshold = Math.Cos(RhinoMath.ToRadians(4.0));
            var expandedDirectionKeys = new HashSet<string>(StringComparer.Ordinal);

            var scores = OrientationScorer.ScoreOrientations(baseContext, directions, profile).ToList();

            for (var angleIndex = 0; angleIndex < localAnglesDegrees.Length; angleIndex++)
            {
                // Repeats rounds at the current angle until the budget is used or a round adds
                // nothing, then moves on to the next, smaller angle.
                while (directions.Count < maxEvaluations)
                {
                    var currentDirectionCount = directions.Count;
                    var expandedThisRound = 0;

                    // Walks the scores in the order ScoreOrientations returns them, so that order
                    // decides which directions get expanded first.
                    foreach (var score in scores)
                    {
                        if (expandedThisRound >= expansionCount || directions.Count >= maxEvaluations)
                            break;

                        // The key pairs the stage with the score's CandidateIndex. Because the set
                        // persists across rounds, a given index is expanded at most once per
                        // angle.
                        var directionKey = $"{angleIndex}:{score.CandidateIndex}";
                        if (!expandedDirectionKeys.Add(directionKey))
                            continue;

                        expandedThisRound++;

                        foreach (var localDirection in GenerateLocalDirections(score.Direction, localAnglesDegrees[angleIndex]))
                        {
                            TryAddDirection(directions, localDirection, dedupeThreshold, maxEvaluations);
                            if (directions.Count >= maxEvaluations)
                                break;
                        }
                    }

                    // No growth means every neighbour was already covered or no unexpanded score
                    // remained, so rescoring would change nothing.
                    if (directions.Count == currentDirectionCount)
                        break;

                    // Rescoring the full list after every round that grew keeps the returned
                    // scores in step with every added direction.
                    scores = OrientationScorer.ScoreOrientations(baseContext, directions, profile).ToList();
                }
            }

            return scores;
        }

        /// <summary>
        /// Rotates the direction by angleDegrees toward each tangent. For a unit direction d and a
        /// unit perpendicular tangent t, d·cos + t·sin is unit length and exactly that angle away:
        /// 18° gives 0.951·d + 0.309·t. Invalid or tiny input yields nothing.
        /// </summary>
        private static IEnumerable<Vector3d> GenerateLocalDirections(Vector3d direction, double angleDegrees)
        {
            var unitDirection = direction;
            if (!unitDirection.IsValid || unitDirection.IsTiny())
                yield break;

            unitDirection.Unitize();
            BuildTangentBasis(unitDirection, out var tangentU, out var tangentV);

            var radians = RhinoMath.ToRadians(angleDegrees);
            var cosAngle = Math.Cos(radians);
            var sinAngle = Math.Sin(radians);

            foreach (var tangent in GetLocalTangents(tangentU, tangentV))
            {
                var localDirection = (unitDirection * cosAngle) + (tangent * sinAngle);
                if (!localDirection.IsValid || localDirection.IsTiny())
                    continue;

                localDirection.Unitize();
                yield return localDirection;
            }
        }

        /// <summary>
        /// Yields the two basis tangents and their negatives, then the two normalized diagonals and
        /// their negatives, giving up to eight directions spaced 45° apart around the axis.
        /// </summary>
        private static IEnumerable<Vector3d> GetLocalTangents(Vector3d tangentU, Vector3d tangentV)
        {
            yield return tangentU;
            yield return -tangentU;
            yield return tangentV;
            yield return -tangentV;

            var diagonalA = tangentU + tangentV;
            if (diagonalA.IsValid && !diagonalA.IsTiny())
            {
                diagonalA.Unitize();
                yield return diagonalA;
            }

            var diagonalB = tangentU - tangentV;
            if (diagonalB.IsValid && !diagonalB.IsTiny())
            {
                diagonalB.Unitize();
                yield return diagonalB;
            }

            // diagonalA and diagonalB were unitized above under the same test, so their negatives
            // are unit too.
            if (diagonalA.IsValid && !diagonalA.IsTiny())
                yield return -diagonalA;

            if (diagonalB.IsValid && !diagonalB.IsTiny())
                yield return -diagonalB;
        }

        private static void BuildTangentBasis(Vector3d direction, out Vector3d tangentU, out Vector3d tangentV)
        {
            // Uses Z as the cross-product reference unless the direction lies within about 25.8°
            // of ±Z (|Z| ≥ 0.9). In that case it uses X, so the cross product stays well away from
            // zero.
            var reference = Math.Abs(direction.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            tangentU = Vector3d.CrossProduct(direction, reference);
            if (!tangentU.IsValid || tangentU.IsTiny())
            {
                reference = Vector3d.YAxis;
                tangentU = Vector3d.CrossProduct(direction, reference);
            }

            tangentU.Unitize();
            // direction and tangentU are unit and perpendicular, so their cross product completes
            // an orthonormal frame around the axis.
            tangentV = Vector3d.CrossProduct(direction, tangentU);
            tangentV.Unitize();
        }

        private static void TryAddDirection(List<Vector3d> directions, Vector3d direction, double dedupeDotThreshold, int maxDirections)
        {
            if (directions.Count >= maxDirections)
                return;

            if (!direction.IsValid || direction.IsTiny())
                return;

            direction.Unitize();

            foreach (var existing in directions)
            {
                // Vector3d.Multiply is the dot product here, so only nearly parallel directions
                // are rejected and an opposite direction is still accepted.
                if (Vector3d.Multiply(existing, direction) >= dedupeDotThreshold)
                    return;
            }

            directions.Add(direction);
        }
    }
}
