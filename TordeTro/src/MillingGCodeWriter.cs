/*
 * Converts Grasshopper toolpath curves into milling G-code lines by extending the shared G-code
 * writer base. AddToolpath first adjusts each curve's depth and frame from metadata read through
 * MillingCurveMetadata, then turns it into a polyline. It emits G2/G3 arcs where consecutive
 * points fit a circle in XY, and G1 moves elsewhere. Feed words come from an engagement model
 * based on heading changes, scaled by the curve's FeedScale and capped by the machine limits. The
 * writer keeps the last emitted feed and the heading between moves, and it writes the final point
 * back to the machine settings so the next toolpath continues from there.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro
{
    /// <summary>
    /// Milling writer whose settings object is always a MillingGCodeSettings, because the only
    /// constructor takes that type and passes it to the base.
    /// </summary>
    public class MillingGCodeWriter : BaseGCodeWriter
    {
        /// <summary>
        /// Feed value most recently written as an F word. NaN means none is known yet, so the next
        /// feed is always emitted.
        /// </summary>
        private double _lastFeedEmitted = double.NaN;

        public MillingGCodeWriter(MillingGCodeSettings settings) : base(settings)
        {
        }


        /// <summary>
        /// Casts the base settings back to the milling type given to the constructor, so
        /// milling-only options are reachable.
        /// </summary>
        private MillingGCodeSettings MillingSettings => (MillingGCodeSettings)machineSettings;

        /// <summary>
        /// Stores the speed in the settings before emitting the M3 line, so the settings and the
        /// G-code agree.
        /// </summary>
        public void SetSpindleSpeed(double spindleSpeed)
        {
            MillingSettings.SpindleSpeed = spindleSpeed;
            gcodeLines.Add($"M3 S{spindleSpeed.ToString(NumberFormat, CultureInfo.InvariantCulture)} ; Spindle on");
        }

        /// <summary>
        /// Runs the base setup first, then turns the spindle on at the configured speed. It records
        /// the base FeedRate as already emitted, so a first cut at exactly that feed adds no F
        /// line.
        /// </summary>
        public override void SetInitialConditions(Point3d startPosition)
        {
            base.SetInitialConditions(startPosition);
            SetSpindleSpeed(MillingSettings.SpindleSpeed);

            _lastFeedEmitted = MillingSettings.FeedRate;
        }

        /// <summary>
        /// Prepares the curve in this order: depth metadata first, then an optional indexing
        /// transform, then polyline conversion, then the move loop. Depth handling therefore works
        /// in the curve's own frame. Moves start from the stored CurrentPosition, so the first
        /// segment runs from wherever the previous toolpath ended.
        /// </summary>
        public override void AddToolpath(Curve toolpath, double tolerance)
        {
            double angleTolerance = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
            double minimumLength = 0.0;
            double maximumLength = double.MaxValue;

            const double minFeedScale = 0.001;
            // The floor of 0.001 keeps a zero or negative FeedScale from producing a zero or
            // reversed feed. A missing value counts as 1.
            double feedScale = Math.Max(minFeedScale, MillingCurveMetadata.ReadDouble(toolpath, "FeedScale") ?? 1.0);

            double? cutZ = MillingCurveMetadata.ReadDouble(toolpath, "CutZ");
            const double minDepthScale = 0.001;
            double depthScale = Math.Max(minDepthScale, MillingCurveMetadata.ReadDouble(toolpath, "DepthScale") ?? 1.0);
            double depthReferenceZ = MillingCurveMetadata.ReadDouble(toolpath, "DepthReferenceZ") ?? 0.0;

            bool surfaceProjected = MillingCurveMetadata.ReadBool(toolpath, "SurfaceProjected") ?? false;

            // CutZ flattens the whole curve to one depth, after that depth has been scaled about
            // DepthReferenceZ. For example, CutZ -2 with reference 0 and scale 1.5 flattens the
            // curve to Z -3. Surface-projected curves keep their Z.
            if (cutZ.HasValue && !surfaceProjected)
            {
                Curve flattenedCurve = toolpath.DuplicateCurve();
                double dz = ScaleDepth(cutZ.Value, depthReferenceZ, depthScale);
                FlattenCurveToZ(flattenedCurve, dz);
                toolpath = flattenedCurve;
            }
            else if (!surfaceProjected && Math.Abs(depthScale - 1.0) > 1e-9)
            {
                // Without a CutZ, a non-unit DepthScale stretches the curve's existing Z values
                // about the reference. A duplicate is changed so the caller's curve is left
                // untouched.
                Curve scaledCurve = toolpath.DuplicateCurve();
                ScaleCurveZ(scaledCurve, depthReferenceZ, depthScale);
                toolpath = scaledCurve;
            }

            // The comment line reads the curve's metadata before the indexing transform is
            // applied.
            EmitMetadataComment(toolpath, feedScale, cutZ, surfaceProjected, depthScale, depthReferenceZ);

            if (MillingSettings.UseIndexingTransform)
            {
                // PlaneToPlane maps IndexingPlane onto world XY, so coordinates given relative to
                // the indexing plane come out in world coordinates.
                Transform indexingTransform = Transform.PlaneToPlane(MillingSettings.IndexingPlane, Plane.WorldXY);
                Curve transformedToolpath = toolpath.DuplicateCurve();
                transformedToolpath.Transform(indexingTransform);
                toolpath = transformedToolpath;
            }

            // Convert curve to polyline
            PolylineCurve polylineToolpath = toolpath.ToPolyline(tolerance, angleTolerance, minimumLength, maximumLength);

            // Get the polyline points
            if (!polylineToolpath.TryGetPolyline(out Polyline polyline))
                throw new InvalidOperationException("Failed to convert curve to polyline.");

            // Generate G-code from the polyline points
            Point3d prevPoint = machineSettings.CurrentPosition;

            // Track XY heading deterministically for the engagement model
            int i = 0;

            // Unset means there is no previous heading. The engagement model then sees no turn on
            // the first cutting move.
            Vector2d lastDir = Vector2d.Unset;

            // The index advances by one for a G1 move, or jumps past every point an arc absorbed.
            while (i < polyline.Count)
            {
                Point3d currentPoint = polyline[i];

                // Arc fitting in XY (plane == XY, constant Z, angle-based chain)
                if (MillingSettings.EnableArcFitting &&
                    Math.Abs(currentPoint.Z - prevPoint.Z) < 1e-6 &&
                    MillingSettings.Plane == PlaneSelection.XY &&
                    (i + 1) < polyline.Count)
                {
                    // An arc is only attempted when the next point is at the current Z, the plane
                    // is XY, and at least two points remain. The arc runs from prevPoint through
                    // polyline[i] to polyline[e].
                    if (TryFitArcXY(
                            start: prevPoint,
                            points: polyline,
                            startIdx: i,
                            tol: MillingSettings.ArcFitTolerance,
                            endIdx: out int e,
                            center: out Point3d center,
                            ccw: out bool ccw))
                    {
                        // Arc heading at entry
                        Vector2d curDir = Dir2D(prevPoint, polyline[e]);
                        // The arc's heading is the chord direction from its start to its end
                        // point. The engagement feed is multiplied by feedScale and then capped
                        // again, because scaling can push it past MaxFeedXY.
                        double feedForArc = ClampCuttingFeed(ComputeCuttingFeedWithEngagement(lastDir, curDir) * feedScale);
                        EmitFeedIfChanged(feedForArc);

                        // Emit G02/G03 (I,J relative to start)
                        Point3d end = polyline[e];
                        double I = center.X - prevPoint.X;
                        double J = center.Y - prevPoint.Y;
                        string cmd = ccw ? "G3" : "G2";

                        gcodeLines.Add($"{cmd} X{end.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{end.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{prevPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)} I{I.ToString(NumberFormat, CultureInfo.InvariantCulture)} J{J.ToString(NumberFormat, CultureInfo.InvariantCulture)}");

                        // Update tracking
                        lastDir = curDir;
                        // Skips every point the arc consumed, so the next move starts from the arc
                        // end.
                        prevPoint = end;
                        i = e + 1;
                        continue;
                    }
                }

                // Default behavior: emit linear move
                bool isPlunge = currentPoint.Z < prevPoint.Z - 1e-9;

                // A move counts as a plunge when Z drops by more than 1e-9. It uses the plunge
                // feed times feedScale, capped by MaxFeedZ when that limit is positive. Rising or
                // level moves use the cutting feed.
                double newFeed;
                if (isPlunge)
                {
                    newFeed = MillingSettings.PlungeFeedRate * feedScale;

                    // Leaving lastDir unchanged means the XY move after a plunge is compared with
                    // the heading from before the plunge.
                    if (MillingSettings.Machine?.MaxFeedZ is double maxZ && maxZ > 0)
                        newFeed = Math.Min(newFeed, maxZ);

                    // Do NOT change lastDir on plunge
                }
                else
                {
                    // A zero-length XY step gives a zero vector, which the engagement model
                    // ignores because of its length test.
                    Vector2d curDir = Dir2D(prevPoint, currentPoint);
                    newFeed = ClampCuttingFeed(ComputeCuttingFeedWithEngagement(lastDir, curDir) * feedScale);
                    lastDir = curDir;
                }

                // An F word is written only when the feed changes, so repeated moves at the same
                // feed produce bare G1 lines.
                EmitFeedIfChanged(newFeed);
                gcodeLines.Add($"G1 X{currentPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{currentPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{currentPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                prevPoint = currentPoint;

                i++;
            }

            // Stores the last emitted point, so the next AddToolpath call or move starts from
            // here.
            machineSettings.CurrentPosition = prevPoint;
        }


        /// <summary>
        /// Compares with a 1e-9 tolerance, so rounding noise in the computed feeds does not produce
        /// extra F lines.
        /// </summary>
        private void EmitFeedIfChanged(double newFeed)
        {
            if (double.IsNaN(_lastFeedEmitted) || Math.Abs(newFeed - _lastFeedEmitted) > 1e-9)
            {
                gcodeLines.Add($"F{newFeed.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                _lastFeedEmitted = newFeed;
            }
        }

        /// <summary>
        /// Returns a unit XY direction, or leaves a near-zero vector as it is, since unitizing it
        /// would not be meaningful.
        /// </summary>
        private Vector2d Dir2D(Point3d a, Point3d b)
        {
            var v = new Vector2d(b.X - a.X, b.Y - a.Y);
            if (v.Length > 1e-12) v.Unitize();
            return v;
        }

        /// <summary>
        /// Scales the base feed down as engagement rises. Engagement is the larger of the assumed
        /// radial width and the turn angle divided by π, so a straight move still slows to the
        /// width setting.
        /// </summary>
        private double ComputeCuttingFeedWithEngagement(Vector2d lastDir, Vector2d curDir)
        {
            double baseFeed = machineSettings.FeedRate;

            // With the modifier off, the result is only the base feed capped by a positive
            // MaxFeedXY.
            if (!MillingSettings.EnableEngagementFeedModifier)
            {
                // Still clamp to machine XY max if available
                if (MillingSettings.Machine?.MaxFeedXY is double maxXYLimit && maxXYLimit > 0)
                    return Math.Min(baseFeed, maxXYLimit);
                return baseFeed;
            }

            // Assumed radial width fraction w in [0..1] (controls when corner slow-down starts)
            double w = Clamp01(MillingSettings.AssumedRadialWidthFraction);

            // Heading turn fraction in [0..1]
            double turnFrac = 0.0;
            // Both headings must be real unit vectors. Unset or zero-length directions leave the
            // turn fraction at 0.
            if (lastDir.IsValid && curDir.IsValid && lastDir.Length > 0.5 && curDir.Length > 0.5)
            {
                double dot = lastDir.X * curDir.X + lastDir.Y * curDir.Y;
                dot = Math.Max(-1.0, Math.Min(1.0, dot));
                double angle = Math.Acos(dot); // radians [0, π]
                turnFrac = angle / Math.PI;    // 0..1
            }

            // Engagement fraction a in [0..1]
            double a = Math.Max(w, turnFrac);
            // Taking the larger value means turn angles below w·π do not slow the feed any further
            // than straight cutting does.
            a = Clamp01(a);

            // Scale settings
            double fMin = Clamp01(MillingSettings.MinFeedScaleAtFullSlot);
            double exponent = Math.Max(0.1, MillingSettings.EngagementExponent);

            // Scale falls from 1.0 towards fMin as engagement rises
            double engagementScale = 1.0 - (1.0 - fMin) * Math.Pow(a, exponent);
            engagementScale = Math.Max(fMin, Math.Min(1.2, engagementScale));

            // Example: with fMin 0.4, exponent 2, w 0.3 and a 90° turn, the turn fraction is 0.5
            // and a is 0.5. The scale is 1 − 0.6·0.25 = 0.85, so a 1000 base feed becomes 850.
            double feed = baseFeed * engagementScale;

            // Clamp to machine XY max
            if (MillingSettings.Machine?.MaxFeedXY is double maxXY && maxXY > 0)
                feed = Math.Min(feed, maxXY);

            return feed;
        }

        /// <summary>
        /// Applied after feedScale, because the engagement result was capped before that
        /// multiplication.
        /// </summary>
        private double ClampCuttingFeed(double feed)
        {
            // Enforce the machine's cutting feed limit
            if (MillingSettings.Machine?.MaxFeedXY is double maxXY && maxXY > 0)
            {
                return Math.Min(feed, maxXY);
            }
            return feed;
        }

        /// <summary>
        /// Limits x to the range 0 to 1. A NaN input fails both tests and is returned unchanged.
        /// </summary>
        private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);


        /// <summary>
        /// Grows one arc from start through points[startIdx] and onward. It accepts points while
        /// they stay at start's Z, lie within tol of the seed radius and keep turning in the
        /// predicted direction. It succeeds only if at least one point beyond startIdx is accepted
        /// and the total sweep reaches 5°.
        /// </summary>
        private static bool TryFitArcXY(
            Point3d start, Polyline points, int startIdx, double tol,
            out int endIdx, out Point3d center, out bool ccw)
        {
            endIdx = -1; center = Point3d.Unset; ccw = false;
            // The seed circle needs two polyline points after start.
            if (startIdx + 1 >= points.Count) return false;

            // Seed circle from the start point and the next two points (same Z enforced later)
            Point3d p0 = points[startIdx];      // after 'start' move already applied
            Point3d p1 = points[startIdx + 1];

            // The circle through start, p0 and p1 fixes the center and radius that later points
            // are tested against. Collinear seeds fail here.
            if (!CircleFrom3(start, p0, p1, out center, out double r)) return false;

            // require some minimum arc sweep so we don't fit tiny kinks
            const double minSweepDeg = 5.0;
            double minSweepRad = minSweepDeg * Math.PI / 180.0;

            // Predict winding from first step
            Vector2d s0 = new Vector2d(p0.X - start.X, p0.Y - start.Y);
            Vector2d s1 = new Vector2d(p1.X - p0.X, p1.Y - p0.Y);
            double cross = s0.X * s1.Y - s0.Y * s1.X;
            // A positive cross product of the first two steps means a left turn, which is
            // counter-clockwise seen from +Z.
            bool predCCW = cross > 0;

            // Grow arc: accept points while radius error <= tol and angle continues
            double aStart = PolarAngle(center, start);
            double aPrev = PolarAngle(center, p0);
            double sweepAccum = 0.0;

            // p1 is checked in the loop as well, so it must pass the same Z, radius and direction
            // tests as every later point.
            int i = startIdx + 1;
            for (; i < points.Count; i++)
            {
                Point3d p = points[i];
                if (Math.Abs(p.Z - start.Z) > 1e-6) break;

                double rad = Distance2D(center, p);
                if (Math.Abs(rad - r) > tol) break;

                double a = PolarAngle(center, p);
                double delta = NormalizeDelta(a - aPrev);
                // A point at the same angle adds no sweep and is accepted without a direction
                // test.
                if (Math.Abs(delta) < 1e-9) { aPrev = a; continue; }   // duplicate pt
                // A reversal of angular direction ends the arc, so an S-bend is never merged into
                // one arc.
                bool dirMatch = (delta > 0) == predCCW;
                if (!dirMatch) break;

                sweepAccum += Math.Abs(delta);
                aPrev = a;
            }

            // i is the first rejected index, or Count if every point passed, so i − 1 is the last
            // accepted point.
            int end = i - 1;
            if (end <= startIdx || sweepAccum < minSweepRad)
            {
                center = Point3d.Unset;
                return false;
            }

            endIdx = end;
            ccw = predCCW;
            return true;
        }

        /// <summary>
        /// Wraps an angle difference into the range −π to π, so a step across the atan2 seam is not
        /// read as a near-full turn. For example, 3π/2 becomes −π/2.
        /// </summary>
        private static double NormalizeDelta(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            return a;
        }

        // ===== Fitting Utilities =====
        private static double Distance2D(Point3d a, Point3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Finds the circumcircle of three points using only X and Y. The center takes p0's Z,
        /// because callers only fit at constant Z.
        /// </summary>
        private static bool CircleFrom3(
            Point3d p0, Point3d p1, Point3d p2,
            out Point3d c, out double r)
        {
            c = Point3d.Unset; r = 0;

            // Work in XY components only
            double x1 = p0.X, y1 = p0.Y;
            double x2 = p1.X, y2 = p1.Y;
            double x3 = p2.X, y3 = p2.Y;

            // d is twice the signed area of the triangle. A near-zero d means the points are
            // collinear and no circle exists.
            double d = x1 * (y2 - y3) - y1 * (x2 - x3) + (x2 * y3 - x3 * y2);
            if (Math.Abs(d) < 1e-12) return false;

            double x1s = x1 * x1 + y1 * y1;
            double x2s = x2 * x2 + y2 * y2;
            double x3s = x3 * x3 + y3 * y3;

            double cx = (x1s * (y2 - y3) + x2s * (y3 - y1) + x3s * (y1 - y2)) / (2 * d);
            double cy = (x1s * (x3 - x2) + x2s * (x1 - x3) + x3s * (x2 - x1)) / (2 * d);

            // The radius is measured in XY from p0. A degenerate radius reports failure.
            c = new Point3d(cx, cy, p0.Z);
            r = Distance2D(c, p0);
            return r > 1e-12;
        }

        /// <summary>
        /// Does nothing when the curve has no valid bounding box, and otherwise leaves the caller's
        /// curve at a single Z.
        /// </summary>
        private static void FlattenCurveToZ(Curve curve, double z)
        {
            BoundingBox bbox = curve.GetBoundingBox(true);

            if (!bbox.IsValid)
                return;

            // Projects every point of the curve onto the plane at z, so no Z variation remains.
            Plane zPlane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
            // Projection along the plane's normal moves every point vertically to z and keeps X
            // and Y.
            curve.Transform(Transform.PlanarProjection(zPlane));
        }

        /// <summary>
        /// Maps z linearly about referenceZ. Points at the reference stay where they are, and a
        /// scale of 1 returns z unchanged.
        /// </summary>
        private static double ScaleDepth(double z, double referenceZ, double depthScale)
        {
            return referenceZ + (z - referenceZ) * depthScale;
        }

        private static void ScaleCurveZ(Curve curve, double referenceZ, double depthScale)
        {
            Plane zPivotPlane = new Plane(new Point3d(0, 0, referenceZ), Vector3d.XAxis, Vector3d.YAxis);
            // The pivot plane's normal is Z, so only Z is scaled about referenceZ. The X and Y
            // factors of 1 keep the plan shape.
            curve.Transform(Transform.Scale(zPivotPlane, 1.0, 1.0, depthScale));
        }

        /// <summary>
        /// Writes one "; MM" comment line listing only the metadata that differs from the defaults.
        /// Nothing is written when every value is at its default.
        /// </summary>
        private void EmitMetadataComment(Curve toolpath, double feedScale, double? cutZ, bool surfaceProjected, double depthScale, double depthReferenceZ)
        {
            string markType = MillingCurveMetadata.ReadString(toolpath, "MillingMarkType");
            double? influence = MillingCurveMetadata.ReadDouble(toolpath, "FieldInfluence");
            double? stepOverScale = MillingCurveMetadata.ReadDouble(toolpath, "StepOverScale");

            if (string.IsNullOrWhiteSpace(markType)
                && Math.Abs(feedScale - 1.0) < 1e-9
                && cutZ == null
                && influence == null
                && Math.Abs(depthScale - 1.0) < 1e-9
                && stepOverScale == null
                && !surfaceProjected)
            {
                return;
            }

            List<string> parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(markType))
                parts.Add($"Type={SanitizeComment(markType)}");

            if (Math.Abs(feedScale - 1.0) > 1e-9)
                parts.Add($"FeedScale={feedScale:0.###}");

            if (Math.Abs(depthScale - 1.0) > 1e-9)
            {
                parts.Add($"DepthScale={depthScale:0.###}");
                parts.Add($"DepthRefZ={depthReferenceZ:0.###}");
            }

            if (stepOverScale != null)
                parts.Add($"StepOverScale={stepOverScale.Value:0.###}");

            if (influence != null)
                parts.Add($"Influence={influence.Value:0.###}");

            if (cutZ != null)
            {
                parts.Add($"CutZ={cutZ.Value:0.###}");

                // The effective depth is shown only when scaling actually changed the flattened Z,
                // which matches the branch in AddToolpath.
                if (Math.Abs(depthScale - 1.0) > 1e-9 && !surfaceProjected)
                {
                    parts.Add($"EffectiveCutZ={ScaleDepth(cutZ.Value, depthReferenceZ, depthScale):0.###}");
                }
            }

            if (surfaceProjected)
                parts.Add("SurfaceProjected=True");

            // The semicolon starts a G-code comment, so the controller ignores the whole line.
            gcodeLines.Add("; MM " + string.Join(", ", parts));
        }

        /// <summary>
        /// Replaces semicolons, parentheses and line breaks with spaces, so user text can neither
        /// open or close a G-code comment nor split the line.
        /// </summary>
        private static string SanitizeComment(string value)
        {
            return value
                .Replace(";", " ")
                .Replace("(", " ")
                .Replace(")", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }

        /// <summary>
        /// Returns the angle of p around c in XY, in the range −π to π, as given by Atan2.
        /// </summary>
        internal static double PolarAngle(Point3d c, Point3d p) => Math.Atan2(p.Y - c.Y, p.X - c.X);
    }
}
