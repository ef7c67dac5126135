/*
 * Turns each input curve into a tangential-knife cut path. It picks a plane, flattens the curve to
 * points and detects closed loops. It can rotate a closed loop so it starts on the edge that best
 * matches a preferred direction, then appends the closing point and an overcut before building a
 * PolylineCurve. The plane only steers the seam choice and the start angle; the cut points keep
 * the curve's own coordinates. Curves that fail any step are skipped without error, so the result
 * lists stay aligned with each other but not with the input. Heading rays and counters are
 * collected in the same pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace TordeTro.Helpers
{
    /// <summary>
    /// Pure geometry helper for tangential-knife toolpath generation from 2D base curves.
    /// Handles plane resolution, optional preferred-plane override, polyline extraction,
    /// cut-curve generation with overcut, closed-curve start adjustment, and heading ray
    /// creation. Tip offset and blade heading vector are NOT applied here.
    /// </summary>
    public static class TangentialKnifeToolpathBuilder
    {
        /// <summary>
        /// Holds the outputs of one Build call. Toolpaths, StartAnglesDegrees and StartPoints share
        /// one index per produced toolpath. HeadingRays is a flat list with one ray per usable
        /// segment of every toolpath, so it does not line up with them.
        /// </summary>
        public sealed class BuildResult
        {
            /// <summary>Generated toolpath curves (absolute coordinates on resolved plane).</summary>
            public IReadOnlyList<Curve> Toolpaths { get; set; }
            /// <summary>Heading ray curves from cutting path base points.</summary>
            public IReadOnlyList<Curve> HeadingRays { get; set; }
            /// <summary>First-segment angle in degrees for each toolpath, in the resolved plane.</summary>
            public IReadOnlyList<double> StartAnglesDegrees { get; set; }
            /// <summary>Starting points of each toolpath.</summary>
            public IReadOnlyList<Point3d> StartPoints { get; set; }
            /// <summary>Total number of input curves received.</summary>
            public int InputCurveCount { get; set; }
            /// <summary>Number of curves successfully converted to toolpaths.</summary>
            public int ValidCurveCount { get; set; }
            /// <summary>Number of curves that used the fallback plane.</summary>
            public int FallbackPlaneCount { get; set; }
            /// <summary>Number of closed curves processed.</summary>
            public int ClosedCurveCount { get; set; }
            /// <summary>Number of closed curves that were re-indexed (seam moved).</summary>
            public int SeamShiftCount { get; set; }
        }

        /// <summary>Build cut toolpaths from curves, overcut, plane resolution, and heading rays.</summary>
        /// <param name="curves">Input curves (already expanded from trees).</param>
        /// <param name="preferredPlane">When valid, used for every curve instead of per-curve plane.</param>
        /// <param name="preferredStartDirection">Optional direction for closed-curve start indexing.</param>
        /// <param name="overcutLength">Overcut extension length in absolute units.</param>
        /// <param name="polylineTolerance">Chord tolerance for curve discretization.</param>
        /// <param name="headingRayLength">Length of heading ray curves to generate (0 = none).</param>
        /// <param name="documentTolerance">Document absolute tolerance.</param>
        public static BuildResult Build(
            IReadOnlyList<Curve> curves,
            Plane? preferredPlane,
            Vector3d? preferredStartDirection,
            double overcutLength,
            double polylineTolerance,
            double headingRayLength,
            double documentTolerance)
        {
            var toolpaths = new List<Curve>();
            var headingRays = new List<Curve>();
            var startAngles = new List<double>();
            var startPoints = new List<Point3d>();
            int validCount = 0;
            int fallbackCount = 0;
            int closedCount = 0;
            int seamShiftCount = 0;

            // Floors the tolerance at RhinoMath.ZeroTolerance so a zero or negative document
            // tolerance still gives a positive threshold for every distance and length comparison
            // below.
            double effectiveTolerance = Math.Max(documentTolerance, RhinoMath.ZeroTolerance);

            // Discretization never uses a chord tolerance finer than the working tolerance; a
            // polylineTolerance of 0.0001 with a document tolerance of 0.01 becomes 0.01.
            double chordTol = polylineTolerance > effectiveTolerance
                ? polylineTolerance
                : effectiveTolerance;

            // A preferred plane that is present but invalid is ignored, so each curve resolves its
            // own plane.
            bool hasPreferred = preferredPlane.HasValue && preferredPlane.Value.IsValid;

            // A zero-length or invalid start direction turns seam shifting off instead of feeding
            // an undefined direction into the projection.
            bool usePreferredStartDir = preferredStartDirection.HasValue
                && preferredStartDirection.Value.IsValid
                && preferredStartDirection.Value.Length > RhinoMath.ZeroTolerance;

            // Ray lengths at or below the tolerance become 0.0, which turns ray output off
            // entirely.
            var headingRayLenSafe = headingRayLength > effectiveTolerance ? headingRayLength : 0.0;

            // A null list returns empty lists with every count at zero rather than throwing.
            if (curves == null)
            {
                return new BuildResult
                {
                    Toolpaths = toolpaths,
                    HeadingRays = headingRays,
                    StartAnglesDegrees = startAngles,
                    StartPoints = startPoints,
                    InputCurveCount = 0,
                    ValidCurveCount = 0
                };
            }

            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (curve == null || !curve.IsValid)
                    continue;

                if (!TryResolvePlane(curve, preferredPlane, hasPreferred,
                        effectiveTolerance, out Plane plane, out bool usedFallbackPlane))
                    continue;

                if (!TryGetPolylinePoints(curve, chordTol, out List<Point3d> points))
                    continue;

                if (points.Count < 2)
                    continue;

                // A curve counts as closed either by its own flag or because its discretized ends
                // meet within tolerance, which also catches open curves whose ends touch.
                bool isClosed = curve.IsClosed ||
                    points[0].DistanceTo(points[points.Count - 1]) <= effectiveTolerance;

                // Drops the repeated closing point so the loop is a ring of distinct vertices;
                // seam reindexing relies on that, and BuildCutPathPoints adds the first point back
                // to close the path.
                NormalizeClosedPoints(points, isClosed, effectiveTolerance);
                // Removing the closing point can leave fewer than two points, for example a
                // two-point polyline whose ends coincide collapses to one vertex.
                if (points.Count < 2)
                    continue;

                bool seamShifted = false;
                // Open curves keep their natural start; only closed loops have a seam that can
                // move.
                if (isClosed && usePreferredStartDir)
                {
                    seamShifted = ReindexClosedPolyline(
                        points, plane, preferredStartDirection.Value);
                }

                // After this the list holds the full cut order, including the closing point and
                // overcut, with near-duplicate neighbours removed.
                List<Point3d> cutPathPoints = BuildCutPathPoints(
                    points, isClosed, overcutLength, effectiveTolerance);

                if (cutPathPoints.Count < 2)
                    continue;

                // Build toolpath as PolylineCurve in absolute coordinates.
                // No tip offset applied.
                var toolpath = new PolylineCurve(cutPathPoints);
                if (!toolpath.IsValid)
                    continue;

                // The start angle is taken from the final cut path, so after a seam shift it
                // reflects the edge chosen by ReindexClosedPolyline.
                if (!TryGetFirstHeadingAngle(cutPathPoints, plane, effectiveTolerance,
                        out double angleDeg))
                    continue;

                // Lists and counters are updated only after every check has passed, so
                // FallbackPlaneCount, ClosedCurveCount and SeamShiftCount count produced
                // toolpaths, not input curves.
                toolpaths.Add(toolpath);
                startAngles.Add(angleDeg);
                startPoints.Add(cutPathPoints[0]);
                validCount++;

                if (headingRayLenSafe > 0.0)
                {
                    AppendHeadingRays(headingRays, cutPathPoints, plane,
                        headingRayLenSafe, effectiveTolerance);
                }

                if (usedFallbackPlane) fallbackCount++;
                if (isClosed) closedCount++;
                if (seamShifted) seamShiftCount++;
            }

            return new BuildResult
            {
                Toolpaths = toolpaths,
                HeadingRays = headingRays,
                StartAnglesDegrees = startAngles,
                StartPoints = startPoints,
                InputCurveCount = curves.Count,
                ValidCurveCount = validCount,
                FallbackPlaneCount = fallbackCount,
                ClosedCurveCount = closedCount,
                SeamShiftCount = seamShiftCount
            };
        }

        /// <summary>
        /// Chooses the plane per curve. A valid preferred plane wins; next comes the curve's own
        /// plane if it is planar within tolerance; otherwise World XY is used, with
        /// usedFallbackPlane set so the caller can count it.
        /// </summary>
        private static bool TryResolvePlane(
            Curve curve,
            Plane? preferredPlane,
            bool hasPreferredPlane,
            double tolerance,
            out Plane plane,
            out bool usedFallbackPlane)
        {
            if (hasPreferredPlane)
            {
                plane = preferredPlane.Value;
                usedFallbackPlane = false;
                return true;
            }

            if (curve.TryGetPlane(out plane, tolerance))
            {
                usedFallbackPlane = false;
                return true;
            }

            plane = Plane.WorldXY;
            usedFallbackPlane = true;
            return true;
        }

        /// <summary>
        /// Reads vertices without loss when the curve already is a polyline. Otherwise it
        /// approximates the curve with ToPolyline, using the given chord tolerance and the active
        /// document's angle tolerance, or one degree when no document is open, with no minimum edge
        /// length and no practical maximum.
        /// </summary>
        private static bool TryGetPolylinePoints(Curve curve, double chordTolerance, out List<Point3d> points)
        {
            points = null;

            if (curve.TryGetPolyline(out Polyline polylineExact))
            {
                points = polylineExact.ToList();
                return true;
            }

            double angleToleranceRadians = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians
                ?? RhinoMath.ToRadians(1.0);

            PolylineCurve polylineCurve = curve.ToPolyline(chordTolerance, angleToleranceRadians, 0.0, double.MaxValue);
            if (polylineCurve is null)
                return false;

            if (!polylineCurve.TryGetPolyline(out Polyline approximatedPolyline))
                return false;

            points = approximatedPolyline.ToList();
            // Only the approximated branch checks the point count; the exact branch leaves that to
            // the caller.
            return points.Count >= 2;
        }

        /// <summary>
        /// Removes the last point of a closed list when it repeats the first within tolerance; open
        /// lists, and closed lists whose ends are already apart, are left unchanged.
        /// </summary>
        private static void NormalizeClosedPoints(List<Point3d> points, bool isClosed, double tolerance)
        {
            if (!isClosed || points.Count < 2)
                return;

            if (points[0].DistanceTo(points[points.Count - 1]) <= tolerance)
            {
                points.RemoveAt(points.Count - 1);
            }
        }

        /// <summary>
        /// Rotates a closed ring of points in place so its first edge points most nearly along the
        /// preferred direction, and reports whether the order changed; needs at least three
        /// vertices.
        /// </summary>
        private static bool ReindexClosedPolyline(
            List<Point3d> points, Plane plane, Vector3d preferredStartDirection)
        {
            if (points.Count < 3)
                return false;

            // Projects the preferred direction onto the plane by keeping only its plane X and Y
            // components; a direction along the plane normal projects to zero, fails Unitize and
            // leaves the order untouched.
            Vector3d desiredDirection =
                (plane.XAxis * (preferredStartDirection * plane.XAxis)) +
                (plane.YAxis * (preferredStartDirection * plane.YAxis));

            if (!desiredDirection.Unitize())
                return false;

            int bestIndex = 0;
            double bestScore = double.NegativeInfinity;

            // Scores every edge, including the wrap-around edge from the last vertex to the first,
            // by its dot product with the desired unit direction, skipping zero-length edges. For
            // the square (0,0),(1,0),(1,1),(0,1) on World XY with direction +Y the scores are 0,
            // 1, -1, -1, so index 1 wins.
            for (int i = 0; i < points.Count; i++)
            {
                int next = (i + 1) % points.Count;
                Vector3d edge = points[next] - points[i];
                if (!edge.Unitize())
                    continue;

                double score = edge * desiredDirection;
                // Strict greater-than keeps the earliest edge among equal scores.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }

            // When the best edge already starts at index 0 nothing moves, and the curve is not
            // counted as seam-shifted.
            if (bestIndex == 0)
                return false;

            // Continuing the square example, bestIndex 1 yields (1,0),(1,1),(0,1),(0,0).
            var rotated = new List<Point3d>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                rotated.Add(points[(bestIndex + i) % points.Count]);
            }

            points.Clear();
            points.AddRange(rotated);
            return true;
        }

        /// <summary>
        /// Builds the ordered cut points and needs at least two base points, which Build ensures. A
        /// closed ring gets its first point appended to close the loop, then an overcut point
        /// further along the first edge so the blade recuts the start. An open path gets its last
        /// segment extended past its end. Example: ring (0,0),(1,0),(1,1),(0,1) with overcut 0.2
        /// becomes (0,0),(1,0),(1,1),(0,1),(0,0),(0.2,0).
        /// </summary>
        private static List<Point3d> BuildCutPathPoints(
            List<Point3d> basePoints, bool isClosed, double overcutLength, double tolerance)
        {
            var cutPathPoints = new List<Point3d>(basePoints.Count + 2);
            cutPathPoints.AddRange(basePoints);

            if (isClosed)
            {
                cutPathPoints.Add(basePoints[0]);
                // Overcuts at or below tolerance are skipped, which also covers zero and negative
                // lengths.
                if (overcutLength > tolerance)
                {
                    var startDir = basePoints[1] - basePoints[0];
                    if (startDir.Unitize())
                        cutPathPoints.Add(basePoints[0] + (startDir * overcutLength));
                }
            }
            else if (overcutLength > tolerance)
            {
                var endDir = basePoints[basePoints.Count - 1] - basePoints[basePoints.Count - 2];
                if (endDir.Unitize())
                    cutPathPoints.Add(basePoints[basePoints.Count - 1] + (endDir * overcutLength));
            }

            // Removes zero-length steps, such as repeated vertices in the base list, so heading
            // angles and rays come from real segments.
            RemoveConsecutiveDuplicates(cutPathPoints, tolerance);
            return cutPathPoints;
        }

        /// <summary>
        /// Takes the angle of the first segment with nonzero length and fails only when every
        /// segment is degenerate.
        /// </summary>
        private static bool TryGetFirstHeadingAngle(
            IReadOnlyList<Point3d> cutPathPoints, Plane plane, double tolerance, out double angleDegrees)
        {
            angleDegrees = 0.0;

            for (int i = 0; i < cutPathPoints.Count - 1; i++)
            {
                var dir = cutPathPoints[i + 1] - cutPathPoints[i];
                if (!dir.Unitize())
                    continue;

                angleDegrees = ComputeAngleDegrees(dir, plane);
                return true;
            }

            return false;
        }

        private static void AppendHeadingRays(
            List<Curve> headingRays,
            IReadOnlyList<Point3d> cutPathPoints,
            Plane plane,
            double rayLength,
            double tolerance)
        {
            // Each ray starts at a segment's start point and runs along that segment for the fixed
            // ray length, whatever the segment's own length; degenerate segments give no ray.
            for (int i = 0; i < cutPathPoints.Count - 1; i++)
            {
                var dir = cutPathPoints[i + 1] - cutPathPoints[i];
                if (!dir.Unitize())
                    continue;

                var rayEnd = cutPathPoints[i] + (dir * rayLength);
                if (cutPathPoints[i].DistanceTo(rayEnd) <= tolerance)
                    continue;

                headingRays.Add(new LineCurve(cutPathPoints[i], rayEnd));
            }
        }

        /// <summary>
        /// Projects the tangent onto the plane axes and takes atan2, giving degrees in (-180, 180]:
        /// along XAxis gives 0, YAxis 90, -XAxis 180 and -YAxis -90. Any component along the normal
        /// is ignored.
        /// </summary>
        private static double ComputeAngleDegrees(Vector3d tangent, Plane plane)
        {
            double xComp = tangent * plane.XAxis;
            double yComp = tangent * plane.YAxis;
            return Math.Atan2(yComp, xComp) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Walks backward so each RemoveAt only shifts entries already visited; each point is
        /// compared with its current predecessor, so a run of close points collapses to its first
        /// member.
        /// </summary>
        private static void RemoveConsecutiveDuplicates(List<Point3d> points, double tolerance)
        {
            if (points.Count < 2)
                return;

            for (int i = points.Count - 1; i > 0; i--)
            {
                if (points[i].DistanceTo(points[i - 1]) <= tolerance)
                    points.RemoveAt(i);
            }
        }
    }
}
