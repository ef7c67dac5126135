/*
 * Fills closed curves with short, randomly jittered straight strokes for a milling toolpath and
 * returns them in a travel-friendly order. SolveInstance resolves the inputs, letting an optional
 * milling stream supply spacing, stroke length and cut depth where those inputs are unwired. For
 * each region it builds parallel stripes over the bounding box with MakeStripeLines, cuts them to
 * the region with ClipStripeToRegion, and places strokes along each clipped run. Each stroke is
 * clipped again, flattened to the cut Z and tagged with metadata. OrderNearest then chains all
 * strokes and produces rapid-link preview lines, alongside a text summary of the counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro.Components
{
    /// <summary>
    /// Grasshopper component whose geometry work is done in SolveInstance and private static
    /// helpers that keep no state between solutions.
    /// </summary>
    public class PackedHatchMillingComponent : GH_Component
    {
        public PackedHatchMillingComponent()
            : base("Packed Hatch Milling", "MillPackedHatch", "Fills closed regions with short packed hatch strokes for expressive clearing, engraving, or visible tool-mark textures.", "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// SolveInstance reads inputs by index and checks SourceCount on inputs 1, 2 and 8, so
        /// reordering these registrations would change which values the stream can override.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Regions", "R", "Closed planar regions to fill with packed milling marks.", GH_ParamAccess.list);
            p.AddNumberParameter("Spacing", "S", "Distance between hatch rows.", GH_ParamAccess.item, 1.5);
            p.AddNumberParameter("Stroke Length", "L", "Nominal length of each short hatch stroke.", GH_ParamAccess.item, 6.0);
            p.AddNumberParameter("Angle", "A", "Base hatch angle in degrees.", GH_ParamAccess.item, 45.0);
            p.AddNumberParameter("Angle Jitter", "AJ", "Random angular variation in degrees.", GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Position Jitter", "PJ", "Random XY position variation.", GH_ParamAccess.item, 0.25);
            p.AddNumberParameter("Density", "D", "Probability of keeping each candidate stroke (0..1).", GH_ParamAccess.item, 0.85);
            p.AddNumberParameter("Inset", "I", "Inset from boundary before filling.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Cut Z", "Z", "Z value assigned to generated strokes.", GH_ParamAccess.item, -0.5);
            p.AddIntegerParameter("Seed", "Seed", "Deterministic random seed.", GH_ParamAccess.item, 1);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream providing tool-aware spacing/stroke defaults and current Z fallback.", GH_ParamAccess.item);
            // Only the stream input is optional; the numeric inputs carry defaults, while Regions
            // has none, so an empty or unwired Regions input ends the solve with no output.
            p[10].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Strokes", "S", "Packed short milling strokes.", GH_ParamAccess.list);
            p.AddCurveParameter("Preview Links", "L", "Rapid-link preview between generated strokes.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable packed hatch summary.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Every random draw comes from one Random seeded by Seed and is taken in loop order, so
        /// identical inputs repeat exactly, but any change that alters the number of runs or
        /// strokes shifts all later draws.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputRegions = new List<Curve>();
            double spacing = 1.5;
            double strokeLength = 6.0;
            double angleDegrees = 45.0;
            double angleJitter = 10.0;
            double positionJitter = 0.25;
            double density = 0.85;
            double inset = 0.0;
            double cutZ = -0.5;
            int seed = 1;
            GH_GCodeSettings millingStreamGoo = null;

            if (!DA.GetDataList(0, inputRegions)) return;
            DA.GetData(1, ref spacing);
            DA.GetData(2, ref strokeLength);
            DA.GetData(3, ref angleDegrees);
            DA.GetData(4, ref angleJitter);
            DA.GetData(5, ref positionJitter);
            DA.GetData(6, ref density);
            DA.GetData(7, ref inset);
            DA.GetData(8, ref cutZ);
            DA.GetData(9, ref seed);
            DA.GetData(10, ref millingStreamGoo);

            // A stream value that is not a MillingGCodeSettings is treated as absent, so tool
            // diameter and current Z come from the inputs instead.
            var millingStream = millingStreamGoo?.Value as MillingGCodeSettings;
            var streamToolDiameter = millingStream?.Tool?.Diameter;
            // With a tool of diameter D, unwired spacing becomes 0.45·D and unwired stroke length
            // 2.5·D; for D = 2 that gives 0.9 and 5. A wired value wins even if it equals the
            // default, since only SourceCount is checked.
            if (streamToolDiameter.GetValueOrDefault() > 0.0)
            {
                if (Params.Input[1].SourceCount == 0)
                    spacing = streamToolDiameter.Value * 0.45;
                if (Params.Input[2].SourceCount == 0)
                    strokeLength = streamToolDiameter.Value * 2.5;
            }

            // A stream Z within 1e-9 of zero is treated as unset, so the default or wired Cut Z is
            // kept.
            if (Params.Input[8].SourceCount == 0 && millingStream != null && Math.Abs(millingStream.CurrentPosition.Z) > 1e-9)
            {
                cutZ = millingStream.CurrentPosition.Z;
            }

            // Without an active document the tolerance is 0.01; flooring spacing and stroke length
            // to it keeps the row and slot divisions below from dividing by zero or a negative
            // value.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            spacing = Math.Max(tolerance, spacing);
            strokeLength = Math.Max(tolerance, strokeLength);
            density = Clamp01(density);
            positionJitter = Math.Max(0.0, positionJitter);
            angleJitter = Math.Max(0.0, angleJitter);

            var rng = new Random(seed);
            var generatedStrokes = new List<Curve>();
            int validRegionCount = 0;
            int skippedRegionCount = 0;
            int candidateRowCount = 0;
            int clippedRunCount = 0;
            int candidateStrokeCount = 0;
            int densityRejectedCount = 0;
            int insetFallbackCount = 0;

            foreach (var sourceRegion in inputRegions)
            {
                // Null, invalid or open curves only raise the skipped count and produce no
                // stripes.
                if (sourceRegion == null || !sourceRegion.IsValid || !sourceRegion.IsClosed)
                {
                    skippedRegionCount++;
                    continue;
                }

                var region = sourceRegion.DuplicateCurve();
                // A non-planar curve falls back to WorldXY, which then governs both the inset and
                // every containment test.
                if (!region.TryGetPlane(out var plane, tolerance))
                {
                    plane = Plane.WorldXY;
                }

                // Insets at or below tolerance are ignored.
                if (inset > tolerance)
                {
                    // The offset is taken from the source curve, not the copy. The sign follows
                    // the curve's orientation in the plane so the offset moves inward.
                    double insetDistance = sourceRegion.ClosedCurveOrientation(plane.ZAxis) == CurveOrientation.Clockwise ? inset : -inset;
                    var insetCurves = sourceRegion.Offset(plane, insetDistance, tolerance, CurveOffsetCornerStyle.Sharp);
                    // Several offset curves reduce to the longest one; when the offset yields
                    // none, the un-inset copy is filled and the fallback is counted.
                    if (insetCurves != null && insetCurves.Length > 0)
                    {
                        region = PickLargest(insetCurves);
                    }
                    else
                    {
                        insetFallbackCount++;
                    }
                }

                validRegionCount++;
                // Stripes come from the world-aligned bounding box of the possibly inset region;
                // rows that miss the region just produce no runs.
                var stripeLines = MakeStripeLines(region.GetBoundingBox(true), spacing, angleDegrees);
                candidateRowCount += stripeLines.Count;

                foreach (var stripe in stripeLines)
                {
                    // Each run is one inside span of a stripe, so a row crossing a concave region
                    // yields several runs.
                    IEnumerable<Curve> clippedRuns = ClipStripeToRegion(region, stripe, plane, tolerance);
                    foreach (var run in clippedRuns)
                    {
                        double runLength = run.GetLength();
                        if (runLength <= tolerance)
                            continue;

                        clippedRunCount++;
                        // The run is split into equal slots no shorter than the stroke length: a
                        // 14-unit run with strokes of 6 gives floor(14/6) = 2 slots of 7, and a
                        // run shorter than one stroke still gets one slot.
                        int targetStrokeCount = Math.Max(1, (int)Math.Floor(runLength / strokeLength));
                        double lengthStep = runLength / targetStrokeCount;
                        for (int strokeIndex = 0; strokeIndex < targetStrokeCount; strokeIndex++)
                        {
                            candidateStrokeCount++;
                            // Density is tested first, so a rejected candidate uses one random
                            // draw and a kept one uses three.
                            if (rng.NextDouble() > density)
                            {
                                densityRejectedCount++;
                                continue;
                            }

                            // The stroke centre is the slot midpoint plus uniform jitter in [-PJ,
                            // PJ] along the run; in the example above slot 0 centres at 3.5 ± PJ,
                            // clamped onto the run.
                            double runParameter = ((strokeIndex + 0.5) * lengthStep) + (((rng.NextDouble() * 2.0) - 1.0) * positionJitter);
                            runParameter = Math.Max(0.0, Math.Min(runLength, runParameter));
                            // LengthParameter turns the arc length into the run's own parameter;
                            // on failure the candidate is dropped after its draws were already
                            // taken.
                            if (!run.LengthParameter(runParameter, out double t))
                                continue;

                            Point3d point = run.PointAt(t);
                            // The tangent is flattened to XY so strokes stay level, with the X
                            // axis used when a vertical tangent leaves nothing to unitize.
                            Vector3d direction = run.TangentAt(t);
                            direction.Z = 0.0;
                            if (!direction.Unitize())
                                direction = Vector3d.XAxis;

                            // Angle jitter is uniform in [-AJ, AJ] degrees and rotates about world
                            // Z, so the direction stays horizontal.
                            double jitterRadians = RhinoMath.ToRadians(((rng.NextDouble() * 2.0) - 1.0) * angleJitter);
                            direction.Rotate(jitterRadians, Vector3d.ZAxis);

                            // A stroke is centred on the sampled point and never longer than its
                            // run, yet it can still overhang the boundary near run ends or after
                            // jitter.
                            double len = Math.Min(strokeLength, runLength);
                            Point3d start = point - (direction * (len * 0.5));
                            Point3d end = point + (direction * (len * 0.5));
                            start.Z = point.Z;
                            end.Z = point.Z;

                            var fullStroke = new LineCurve(start, end);
                            // Clipping the finished stroke again trims any overhang and can split
                            // a stroke crossing a concave notch into pieces that share one index.
                            foreach (var materialized in ClipStripeToRegion(region, fullStroke, plane, tolerance))
                            {
                                if (materialized.GetLength() <= tolerance)
                                    continue;
                                // The piece is rebuilt as a straight line between its endpoints at
                                // the cut height.
                                var moved = MoveSegmentToZ(materialized, cutZ);
                                if (moved == null || moved.GetLength() <= tolerance)
                                    continue;
                                // MarkIndex is the slot index within its run, so values repeat
                                // across runs and regions.
                                SetMarkMetadata(moved, "PackedHatch", strokeIndex, cutZ);
                                generatedStrokes.Add(moved);
                            }
                        }
                    }
                }
            }

            // The output count is taken after OrderNearest, which drops invalid curves, so it can
            // be lower than the number generated.
            var ordered = OrderNearest(generatedStrokes, out var links);
            DA.SetDataList(0, ordered);
            DA.SetDataList(1, links);
            DA.SetData(2,
                $"Input Regions: {inputRegions.Count}\n" +
                $"Valid Regions: {validRegionCount}\n" +
                $"Skipped Regions: {skippedRegionCount}\n" +
                $"Inset Fallbacks: {insetFallbackCount}\n" +
                $"Candidate Rows: {candidateRowCount}\n" +
                $"Clipped Runs: {clippedRunCount}\n" +
                $"Candidate Strokes: {candidateStrokeCount}\n" +
                $"Rejected By Density: {densityRejectedCount}\n" +
                $"Output Strokes: {ordered.Count}\n" +
                $"Stream Tool Diameter: {(streamToolDiameter.GetValueOrDefault() > 0.0 ? streamToolDiameter.Value.ToString("0.###") : "Unset")}\n" +
                $"Spacing: {spacing:0.###}\n" +
                $"Stroke Length: {strokeLength:0.###}\n" +
                $"Cut Z: {cutZ:0.###}");

            if (ordered.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Packed Hatch Milling generated no strokes. Check closed regions, spacing, density, inset, and stroke length.");
            }
        }

        /// <summary>
        /// Returns the spans of stripe that lie inside or on region, in stripe parameter order. Cut
        /// points are the stripe's two ends plus each intersection point and both ends of each
        /// overlap, all measured on the stripe. After sorting, values within tolerance of the last
        /// kept one are merged, and each interval is kept only if its midpoint tests Inside or
        /// Coincident. For a stripe on [0, 12] crossing a convex region at 3 and 8, intervals
        /// [0,3], [3,8] and [8,12] are tested and only [3,8] is returned.
        /// </summary>
        private static IEnumerable<Curve> ClipStripeToRegion(Curve region, Curve stripe, Plane plane, double tolerance)
        {
            var parameters = new List<double> { stripe.Domain.T0, stripe.Domain.T1 };
            var events = Intersection.CurveCurve(region, stripe, tolerance, tolerance);
            if (events != null)
            {
                foreach (IntersectionEvent ev in events)
                {
                    if (ev.IsPoint)
                    {
                        parameters.Add(ev.ParameterB);
                    }
                    else
                    {
                        parameters.Add(ev.OverlapB.T0);
                        parameters.Add(ev.OverlapB.T1);
                    }
                }
            }

            parameters.Sort();

            var uniqueParameters = new List<double>();
            foreach (double p in parameters)
            {
                if (uniqueParameters.Count == 0 || Math.Abs(p - uniqueParameters[uniqueParameters.Count - 1]) > tolerance)
                {
                    uniqueParameters.Add(p);
                }
            }

            for (int i = 0; i < uniqueParameters.Count - 1; i++)
            {
                double t0 = uniqueParameters[i];
                double t1 = uniqueParameters[i + 1];
                if (t1 - t0 <= tolerance) continue;

                Point3d mid = stripe.PointAt((t0 + t1) * 0.5);
                PointContainment containment = region.Contains(mid, plane, tolerance);
                if (containment != PointContainment.Inside && containment != PointContainment.Coincident)
                    continue;

                Curve piece = stripe.Trim(t0, t1);
                if (piece != null && piece.GetLength() > tolerance)
                    yield return piece;
            }
        }

        /// <summary>
        /// Builds parallel lines at angleDegrees, spacing apart along their normal, covering bounds
        /// in XY. Projecting the box corners onto the normal gives the range to cover; rows start
        /// one spacing below its minimum and end at least two spacings past its maximum. A 10-unit
        /// range with spacing 1.5 gives rowCount = ceil(6.67) + 2 = 9, and rows -1..9 give 11
        /// lines. Each line is 2.5 times the XY diagonal long, centred on the box centre's
        /// projection, at the box centre's Z.
        /// </summary>
        private static List<LineCurve> MakeStripeLines(BoundingBox bounds, double spacing, double angleDegrees)
        {
            var stripes = new List<LineCurve>();
            double angleRadians = RhinoMath.ToRadians(angleDegrees);
            Vector2d direction = new Vector2d(Math.Cos(angleRadians), Math.Sin(angleRadians));
            if (!direction.Unitize()) return stripes;
            Vector2d normal = new Vector2d(-direction.Y, direction.X);

            double minNormal = double.PositiveInfinity;
            double maxNormal = double.NegativeInfinity;
            foreach (var corner in bounds.GetCorners())
            {
                double n = corner.X * normal.X + corner.Y * normal.Y;
                minNormal = Math.Min(minNormal, n);
                maxNormal = Math.Max(maxNormal, n);
            }

            double diagonal = Math.Sqrt(bounds.Diagonal.X * bounds.Diagonal.X + bounds.Diagonal.Y * bounds.Diagonal.Y) * 2.5;
            int rowCount = (int)Math.Ceiling((maxNormal - minNormal) / spacing) + 2;
            double centerAlong = bounds.Center.X * direction.X + bounds.Center.Y * direction.Y;

            for (int row = -1; row <= rowCount; row++)
            {
                double n = minNormal + (row * spacing);
                Point2d center = new Point2d(direction.X * centerAlong + normal.X * n, direction.Y * centerAlong + normal.Y * n);
                Vector2d halfStep = direction * (diagonal * 0.5);
                stripes.Add(new LineCurve(
                    new Point3d(center.X - halfStep.X, center.Y - halfStep.Y, bounds.Center.Z),
                    new Point3d(center.X + halfStep.X, center.Y + halfStep.Y, bounds.Center.Z)));
            }

            return stripes;
        }

        /// <summary>
        /// Chains curves greedily from the first curve's start, each time taking the unused curve
        /// whose start or end lies nearest the current point and reversing it when its end is
        /// nearer. Ties keep the earlier curve, and a start beats an equally near end. A link is
        /// added only for gaps over 1e-9, so the first curve gets none. Null or invalid curves are
        /// dropped, the rest are duplicated before any reversal, and the search grows quadratically
        /// with the curve count.
        /// </summary>
        private static List<Curve> OrderNearest(IEnumerable<Curve> source, out List<Curve> links)
        {
            links = new List<Curve>();
            var remaining = new List<Curve>();
            foreach (var curve in source)
            {
                if (curve != null && curve.IsValid) remaining.Add(curve.DuplicateCurve());
            }

            var ordered = new List<Curve>();
            Point3d currentPoint = remaining.Count > 0 ? remaining[0].PointAtStart : Point3d.Origin;
            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                bool reverse = false;
                double bestDistance = double.PositiveInfinity;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double start = remaining[i].PointAtStart.DistanceTo(currentPoint);
                    double end = remaining[i].PointAtEnd.DistanceTo(currentPoint);
                    if (start < bestDistance)
                    {
                        bestDistance = start;
                        bestIndex = i;
                        reverse = false;
                    }
                    if (end < bestDistance)
                    {
                        bestDistance = end;
                        bestIndex = i;
                        reverse = true;
                    }
                }

                Curve chosen = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
                if (reverse) chosen.Reverse();
                if (currentPoint.DistanceTo(chosen.PointAtStart) > 1e-9)
                {
                    links.Add(new LineCurve(currentPoint, chosen.PointAtStart));
                }
                ordered.Add(chosen);
                currentPoint = chosen.PointAtEnd;
            }

            return ordered;
        }

        /// <summary>
        /// Returns the longest curve, the first on ties; the array must not be empty.
        /// </summary>
        private static Curve PickLargest(Curve[] curves)
        {
            Curve best = curves[0];
            double bestLength = best.GetLength();
            for (int i = 1; i < curves.Length; i++)
            {
                double length = curves[i].GetLength();
                if (length > bestLength)
                {
                    best = curves[i];
                    bestLength = length;
                }
            }
            return best;
        }

        /// <summary>
        /// Only the endpoints survive, which suits the straight pieces passed in here; null yields
        /// null.
        /// </summary>
        private static Curve MoveSegmentToZ(Curve curve, double z)
        {
            if (curve == null) return null;
            Point3d start = curve.PointAtStart;
            Point3d end = curve.PointAtEnd;
            start.Z = z;
            end.Z = z;
            return new LineCurve(start, end);
        }

        /// <summary>
        /// Each key is set in its own try, so a failure on one leaves the others in place.
        /// </summary>
        private static void SetMarkMetadata(Curve curve, string type, int index, double cutZ)
        {
            try { curve.UserDictionary.Set("MillingMarkType", type); } catch { }
            try { curve.UserDictionary.Set("MarkIndex", index); } catch { }
            try { curve.UserDictionary.Set("CutZ", cutZ); } catch { }
        }

        /// <summary>
        /// With NextDouble in [0, 1), a clamped density of 1 keeps every candidate stroke.
        /// </summary>
        private static double Clamp01(double value)
        {
            return Math.Max(0.0, Math.Min(1.0, value));
        }

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this Guid, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AD56BAF7-7270-48D0-810A-2216B3BA6AE4");

        protected override Bitmap Icon => Helpers.IconLoader.Load("LaserHatchIcon.png");
    }
}
