/*
 * Splits each input curve into short segments and, for each segment, works out how much volume per
 * second the nozzle can safely deliver, then picks a speed multiplier that keeps extrusion at a
 * chosen fraction of that capacity. SolveInstance reads and clamps the inputs, resolves feed, bead
 * size, flow and base capacity from the optional stream, and then loops over paths and their
 * segments. For each segment, four independent capacity factors are computed: slope, turn rate,
 * cooling metadata and obstacle clearance. The smallest of them scales the base capacity, and the
 * resulting speed and load values are written back onto the segment as metadata. Per-segment
 * lists, running min/max values and limiter counts accumulate across all paths and feed the
 * outputs and the text summary.
 */
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TordeTro.Components
{
    /// <summary>
    /// Grasshopper component that annotates FDM path segments with a SpeedScale and bead-load
    /// diagnostics.
    /// </summary>
    public class FDMBeadLoadPlanner : GH_Component
    {
        public FDMBeadLoadPlanner()
            : base("FDM Bead Load Planner", "BeadLoad",
                "Segments FDM paths and assigns slope-aware speed metadata to hold a target bead-load ratio against local volumetric capacity.",
                "TordeTro", "FDM")
        {
        }

        /// <summary>
        /// Placed in the secondary exposure band of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Input order defines the indices read in SolveInstance, so inserting or reordering a
        /// parameter here requires matching the DA.GetData indices there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "FDM paths to segment and annotate.", GH_ParamAccess.list);

            p.AddParameter(new Param_GCodeSettings(), "FDM Stream", "Stream", "Optional stream providing feed, width, height, flow, and volumetric defaults.", GH_ParamAccess.item);
            // The stream is optional; when it is absent, hard-coded defaults for feed, width,
            // height, flow and capacity are used instead.
            p[1].Optional = true;

            p.AddNumberParameter("Sample Length", "L", "Maximum segment length used for local bead-load planning.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Target Load", "Load", "Target bead-load ratio relative to local volumetric capacity.", GH_ParamAccess.item, 0.85);
            p.AddNumberParameter("Base Capacity", "Cap", "Base volumetric capacity in mm^3/s. Use 0 to take it from the stream or a 12 mm^3/s fallback.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Steep Capacity Factor", "Steep", "Capacity multiplier reached at or above Max Slope. Lower values slow steep regions more aggressively.", GH_ParamAccess.item, 0.6);
            p.AddNumberParameter("Max Slope", "Slope", "Slope angle in degrees that reaches the full steep-capacity reduction.", GH_ParamAccess.item, 75.0);
            p.AddNumberParameter("Slope Exponent", "Exp", "Shapes how quickly capacity falls as slope increases.", GH_ParamAccess.item, 1.5);
            p.AddBrepParameter("Obstacles", "O", "Optional printed part, fixtures, or other obstacles used for nozzle-body clearance capacity reduction.", GH_ParamAccess.list);
            // Addresses the obstacle parameter just added (index 8) without hard-coding its
            // position.
            p[p.ParamCount - 1].Optional = true;
            p.AddNumberParameter("Curvature Factor", "CurveF", "Capacity multiplier reached at or above Max Turn Rate. Lower values slow tight curves more aggressively.", GH_ParamAccess.item, 0.75);
            p.AddNumberParameter("Max Turn Rate", "Turn", "Turn-rate threshold in degrees per mm that reaches the full curvature reduction.", GH_ParamAccess.item, 25.0);
            p.AddNumberParameter("Bridge Factor", "BridgeF", "Cooling/unsupported capacity multiplier for bridge segments annotated with IsBridge.", GH_ParamAccess.item, 0.55);
            p.AddNumberParameter("Top Factor", "TopF", "Cooling capacity multiplier for top-surface segments annotated with IsTop.", GH_ParamAccess.item, 0.85);
            p.AddNumberParameter("Overhang Factor", "OverF", "Capacity multiplier used when OverhangSeverity or SupportSeverity metadata reaches 1.", GH_ParamAccess.item, 0.65);
            p.AddNumberParameter("Low Fan Factor", "FanF", "Cooling capacity multiplier at zero fan. Full fan restores the factor to 1.", GH_ParamAccess.item, 0.8);
            p.AddNumberParameter("Clearance Factor", "ClearF", "Capacity multiplier applied when the nozzle body is at or inside the obstacle clearance limit.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Clearance Margin", "ClearM", "Distance beyond the body radius where clearance capacity recovers to 1.", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Body Radius", "BodyR", "Approximate nozzle/body collision radius used for clearance capacity.", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Body Height", "BodyH", "Height above the nozzle tip at which body clearance is probed.", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Min Speed Scale", "Smin", "Lower clamp on planned SpeedScale.", GH_ParamAccess.item, 0.25);
            p.AddNumberParameter("Max Speed Scale", "Smax", "Upper clamp on planned SpeedScale.", GH_ParamAccess.item, 2.0);
        }

        /// <summary>
        /// Turn Rate and Limiter were registered after Summary, so they sit at indices 6 and 7, and
        /// SetData calls must follow this order.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Annotated Segments", "S", "Segmented paths carrying bead-load metadata and resolved SpeedScale.", GH_ParamAccess.list);
            p.AddNumberParameter("Slope Angle", "Slope", "Local path slope angle in degrees per segment.", GH_ParamAccess.list);
            p.AddNumberParameter("Local Capacity", "Cap", "Local volumetric capacity in mm^3/s per segment.", GH_ParamAccess.list);
            p.AddNumberParameter("Speed Scale", "Speed", "Resolved SpeedScale per segment.", GH_ParamAccess.list);
            p.AddNumberParameter("Bead Load", "Load", "Achieved bead-load ratio per segment after speed clamping.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable bead-load planning summary.", GH_ParamAccess.item);
            p.AddNumberParameter("Turn Rate", "Turn", "Local tangent turn-rate estimate in degrees per mm per segment.", GH_ParamAccess.list);
            p.AddTextParameter("Limiter", "Limit", "Dominant limiting factor for each segment.", GH_ParamAccess.list);
        }

        /// <summary>
        /// The local defaults mirror the registered defaults, so optional inputs that supply no
        /// data leave these values unchanged.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            GH_GCodeSettings streamIn = null;
            var obstacles = new List<Brep>();
            double sampleLength = 1.0;
            double targetLoad = 0.85;
            double baseCapacity = 0.0;
            double steepCapacityFactor = 0.6;
            double maxSlopeDeg = 75.0;
            double slopeExponent = 1.5;
            double curvatureFactor = 0.75;
            double maxTurnRateDegPerMM = 25.0;
            double bridgeFactor = 0.55;
            double topFactor = 0.85;
            double overhangFactor = 0.65;
            double lowFanFactor = 0.8;
            double clearanceFactor = 0.5;
            double clearanceMargin = 2.0;
            double bodyRadius = 5.0;
            double bodyHeight = 5.0;
            double minSpeedScale = 0.25;
            double maxSpeedScale = 2.0;

            // Without any paths there is nothing to plan, and the outputs are left unset.
            if (!DA.GetDataList(0, paths))
                return;

            DA.GetData(1, ref streamIn);
            DA.GetData(2, ref sampleLength);
            DA.GetData(3, ref targetLoad);
            DA.GetData(4, ref baseCapacity);
            DA.GetData(5, ref steepCapacityFactor);
            DA.GetData(6, ref maxSlopeDeg);
            DA.GetData(7, ref slopeExponent);
            DA.GetDataList(8, obstacles);
            DA.GetData(9, ref curvatureFactor);
            DA.GetData(10, ref maxTurnRateDegPerMM);
            DA.GetData(11, ref bridgeFactor);
            DA.GetData(12, ref topFactor);
            DA.GetData(13, ref overhangFactor);
            DA.GetData(14, ref lowFanFactor);
            DA.GetData(15, ref clearanceFactor);
            DA.GetData(16, ref clearanceMargin);
            DA.GetData(17, ref bodyRadius);
            DA.GetData(18, ref bodyHeight);
            DA.GetData(19, ref minSpeedScale);
            DA.GetData(20, ref maxSpeedScale);

            // Clamping keeps divisors positive and factors in a usable range: maxSlopeDeg stays
            // within 1 to 89.9, so slope normalization never divides by zero, and maxSpeedScale is
            // raised to at least minSpeedScale, so the clamp range is never inverted.
            sampleLength = Math.Max(0.001, sampleLength);
            targetLoad = Math.Max(0.01, Math.Min(2.0, targetLoad));
            steepCapacityFactor = Math.Max(0.05, Math.Min(1.0, steepCapacityFactor));
            maxSlopeDeg = Math.Max(1.0, Math.Min(89.9, maxSlopeDeg));
            slopeExponent = Math.Max(0.01, slopeExponent);
            curvatureFactor = Math.Max(0.05, Math.Min(1.0, curvatureFactor));
            maxTurnRateDegPerMM = Math.Max(0.01, maxTurnRateDegPerMM);
            bridgeFactor = Math.Max(0.05, Math.Min(1.0, bridgeFactor));
            topFactor = Math.Max(0.05, Math.Min(1.0, topFactor));
            overhangFactor = Math.Max(0.05, Math.Min(1.0, overhangFactor));
            lowFanFactor = Math.Max(0.05, Math.Min(1.0, lowFanFactor));
            clearanceFactor = Math.Max(0.05, Math.Min(1.0, clearanceFactor));
            clearanceMargin = Math.Max(0.001, clearanceMargin);
            bodyRadius = Math.Max(0.0, bodyRadius);
            bodyHeight = Math.Max(0.0, bodyHeight);
            minSpeedScale = Math.Max(0.01, minSpeedScale);
            maxSpeedScale = Math.Max(minSpeedScale, maxSpeedScale);

            // A stream carrying some other settings type yields null here and falls back to the
            // defaults exactly as a missing stream does.
            var settings = (streamIn?.Value as PrintingGCodeSettings);
            double streamFeed = Math.Max(1e-6, settings?.FeedRate ?? 2400.0);
            double streamWidth = Math.Max(0.001, settings?.EffectiveLineWidth() ?? 0.45);
            double streamHeight = Math.Max(0.001, settings?.LayerHeight ?? 0.2);
            double streamFlow = Math.Max(0.001, settings?.FlowMultiplier ?? 1.0);
            // A positive Base Capacity input overrides the stream; zero or negative defers to the
            // stream's effective maximum volumetric rate, or 12 mm^3/s without a stream.
            double streamCapacity = baseCapacity > 0.0
                ? baseCapacity
                : Math.Max(0.001, settings?.GetEffectiveMaxVolumetricRate() ?? 12.0);

            var segments = new List<Curve>();
            var slopeAngles = new List<double>();
            var capacities = new List<double>();
            var speedScales = new List<double>();
            var achievedLoads = new List<double>();
            var turnRates = new List<double>();
            var limiters = new List<string>();

            // Minimums start at +infinity and maximums at 0; all tracked values are non-negative,
            // so the first segment sets both, and FormatRange reports "None" when no segment was
            // added.
            double minSlope = double.PositiveInfinity;
            double maxSlope = 0.0;
            double minTurnRate = double.PositiveInfinity;
            double maxTurnRate = 0.0;
            double minCapacity = double.PositiveInfinity;
            double maxCapacity = 0.0;
            double minSpeed = double.PositiveInfinity;
            double maxSpeed = 0.0;
            double minLoad = double.PositiveInfinity;
            double maxLoad = 0.0;
            int clampedLow = 0;
            int clampedHigh = 0;
            int plannedPaths = 0;
            // Limiter names are compared case-insensitively, so differently cased names would
            // merge into one count.
            var limiterCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var path in paths)
            {
                // Null, invalid and zero-length paths are skipped and do not count toward
                // plannedPaths, so group indices stay consecutive over planned paths only.
                if (path == null || !path.IsValid)
                    continue;

                double pathLength = path.GetLength();
                if (pathLength <= 1e-9)
                    continue;

                plannedPaths++;

                // Segments are equal fractions of arc length, each no longer than sampleLength;
                // for example, a 10.3 mm path with L = 1 gives ceil(10.3) = 11 segments of about
                // 0.936 mm.
                int segmentCount = Math.Max(1, (int)Math.Ceiling(pathLength / sampleLength));
                var pathSegments = new List<Curve>();

                for (int i = 0; i < segmentCount; i++)
                {
                    // A failed trim drops only that piece, so the annotated output can have gaps
                    // where a segment could not be extracted.
                    if (!TryTrim(path, i / (double)segmentCount, (i + 1) / (double)segmentCount, out var segment))
                        continue;

                    // Parent path metadata is copied onto the segment before the reads below, so
                    // width, height, flow, bridge, top, overhang and fan values set on the whole
                    // path apply to each piece.
                    FDMCurveMetadata.CopyKnown(path, segment, true);

                    // Segment metadata overrides stream values for width and height, and FlowScale
                    // multiplies the stream flow rather than replacing it.
                    double lineWidth = Math.Max(0.001, FDMCurveMetadata.ReadDouble(segment, "LineWidth") ?? streamWidth);
                    double layerHeight = Math.Max(0.001, FDMCurveMetadata.ReadDouble(segment, "LayerHeight") ?? streamHeight);
                    double flowScale = Math.Max(0.001, FDMCurveMetadata.ReadDouble(segment, "FlowScale") ?? 1.0);
                    double beadArea = lineWidth * layerHeight;
                    double slopeDeg = ComputeSlopeAngleDeg(segment);
                    double turnRate = ComputeTurnRateDegPerMM(segment);
                    double slopeFactor = ResolveCapacityFactor(slopeDeg, steepCapacityFactor, maxSlopeDeg, slopeExponent);
                    // Turn rate reuses the slope curve with exponent 1, so curvature capacity
                    // falls linearly from 1 to curvatureFactor as the turn rate approaches
                    // maxTurnRateDegPerMM.
                    double curvatureCapacityFactor = ResolveCapacityFactor(turnRate, curvatureFactor, maxTurnRateDegPerMM, 1.0);
                    double coolingFactor = ResolveCoolingFactor(segment, bridgeFactor, topFactor, overhangFactor, lowFanFactor);
                    double clearanceCapacityFactor = ResolveClearanceFactor(segment, obstacles, clearanceFactor, clearanceMargin, bodyRadius, bodyHeight);
                    string limiter = ResolveLimiter(slopeFactor, curvatureCapacityFactor, coolingFactor, clearanceCapacityFactor);
                    // Only the most restrictive factor applies; the factors are not multiplied
                    // together.
                    double capacityFactor = Math.Min(Math.Min(slopeFactor, curvatureCapacityFactor), Math.Min(coolingFactor, clearanceCapacityFactor));
                    double localCapacity = streamCapacity * capacityFactor;
                    double targetVolumetricRate = localCapacity * targetLoad;
                    // Speed scale is solved from rate = area x flows x feed x scale / 60, with the
                    // 60 treating feed as per minute against capacity per second. With defaults
                    // (0.45 x 0.2 bead, feed 2400, capacity 12, load 0.85), the target is 10.2 and
                    // the requested scale is 612 / 216 ≈ 2.83.
                    double requestedSpeedScale = (targetVolumetricRate * 60.0) / Math.Max(1e-6, beadArea * flowScale * streamFlow * streamFeed);
                    double clampedSpeedScale = Clamp(requestedSpeedScale, minSpeedScale, maxSpeedScale);
                    // Volumetric rate is recomputed from the clamped scale, so the reported load
                    // reflects what the speed limits allow. In the default example the scale
                    // clamps to 2.0, giving 7.2 mm^3/s and an achieved load of 0.6 instead of
                    // 0.85.
                    double actualVolumetricRate = beadArea * flowScale * streamFlow * streamFeed * clampedSpeedScale / 60.0;
                    double achievedLoad = actualVolumetricRate / Math.Max(1e-6, localCapacity);

                    // A segment counts as clamped only when the request actually lay beyond the
                    // bound, not when it landed exactly on it.
                    if ((clampedSpeedScale <= minSpeedScale + 1e-9) && requestedSpeedScale < minSpeedScale)
                        clampedLow++;
                    if ((clampedSpeedScale >= maxSpeedScale - 1e-9) && requestedSpeedScale > maxSpeedScale)
                        clampedHigh++;

                    FDMCurveMetadata.Set(segment, "SpeedScale", clampedSpeedScale);
                    FDMCurveMetadata.Set(segment, "BeadLoadTarget", targetLoad);
                    FDMCurveMetadata.Set(segment, "TargetVolumetricRate", targetVolumetricRate);
                    FDMCurveMetadata.Set(segment, "LocalVolumetricCapacity", localCapacity);
                    FDMCurveMetadata.Set(segment, "CapacityFactor", capacityFactor);
                    FDMCurveMetadata.Set(segment, "SlopeAngleDeg", slopeDeg);
                    FDMCurveMetadata.Set(segment, "TurnRateDegPerMM", turnRate);
                    FDMCurveMetadata.Set(segment, "SlopeCapacityFactor", slopeFactor);
                    FDMCurveMetadata.Set(segment, "CurvatureCapacityFactor", curvatureCapacityFactor);
                    FDMCurveMetadata.Set(segment, "CoolingCapacityFactor", coolingFactor);
                    FDMCurveMetadata.Set(segment, "ClearanceCapacityFactor", clearanceCapacityFactor);
                    // LimitingCapacityFactor holds the same value as CapacityFactor.
                    FDMCurveMetadata.Set(segment, "LimitingCapacityFactor", capacityFactor);
                    FDMCurveMetadata.Set(segment, "CapacityLimiter", limiter);
                    FDMCurveMetadata.Set(segment, "BeadLoadAchieved", achievedLoad);
                    FDMCurveMetadata.SetOperationOrModifier(segment, "FDMBeadLoadPlanner");

                    segments.Add(segment);
                    pathSegments.Add(segment);
                    slopeAngles.Add(slopeDeg);
                    capacities.Add(localCapacity);
                    speedScales.Add(clampedSpeedScale);
                    achievedLoads.Add(achievedLoad);
                    turnRates.Add(turnRate);
                    limiters.Add(limiter);

                    minSlope = Math.Min(minSlope, slopeDeg);
                    maxSlope = Math.Max(maxSlope, slopeDeg);
                    minTurnRate = Math.Min(minTurnRate, turnRate);
                    maxTurnRate = Math.Max(maxTurnRate, turnRate);
                    minCapacity = Math.Min(minCapacity, localCapacity);
                    maxCapacity = Math.Max(maxCapacity, localCapacity);
                    minSpeed = Math.Min(minSpeed, clampedSpeedScale);
                    maxSpeed = Math.Max(maxSpeed, clampedSpeedScale);
                    minLoad = Math.Min(minLoad, achievedLoad);
                    maxLoad = Math.Max(maxLoad, achievedLoad);
                    IncrementCount(limiterCounts, limiter);
                }

                // The group tag uses the zero-based index among planned paths, not the input
                // index; if the first input is null, the second path becomes "BeadLoad-0".
                FDMCurveMetadata.MarkContinuousGroup(pathSegments, $"BeadLoad-{plannedPaths - 1}");
            }

            DA.SetDataList(0, segments);
            DA.SetDataList(1, slopeAngles);
            DA.SetDataList(2, capacities);
            DA.SetDataList(3, speedScales);
            DA.SetDataList(4, achievedLoads);
            // Ranges use segments.Count so an empty run prints "None" rather than the +infinity
            // and 0 starting values.
            DA.SetData(5,
                $"Input Paths: {paths.Count}\n" +
                $"Planned Paths: {plannedPaths}\n" +
                $"Annotated Segments: {segments.Count}\n" +
                $"Sample Length: {sampleLength:0.###}\n" +
                $"Base Capacity: {streamCapacity:0.###} mm^3/s\n" +
                $"Target Bead Load: {targetLoad:0.###}\n" +
                $"Slope Range: {FormatRange(minSlope, maxSlope, segments.Count, "deg")}\n" +
                $"Turn Rate Range: {FormatRange(minTurnRate, maxTurnRate, segments.Count, "deg/mm")}\n" +
                $"Local Capacity Range: {FormatRange(minCapacity, maxCapacity, segments.Count, "mm^3/s")}\n" +
                $"Speed Scale Range: {FormatRange(minSpeed, maxSpeed, segments.Count, string.Empty)}\n" +
                $"Achieved Load Range: {FormatRange(minLoad, maxLoad, segments.Count, string.Empty)}\n" +
                $"Limiter Counts: {FormatCounts(limiterCounts)}\n" +
                $"Clamped to Min Speed: {clampedLow}\n" +
                $"Clamped to Max Speed: {clampedHigh}");
            DA.SetDataList(6, turnRates);
            DA.SetDataList(7, limiters);

            // The warning takes priority; the clamp remark is only shown when at least one segment
            // was produced.
            if (segments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid segments were produced.");
            }
            else if (clampedLow > 0 || clampedHigh > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{clampedLow + clampedHigh} segment(s) hit speed-scale clamps.");
            }
        }

        /// <summary>
        /// Fractions of total length are converted to curve parameters first, so each segment
        /// covers an equal share of arc length even on curves with non-uniform parameterization.
        /// </summary>
        private static bool TryTrim(Curve path, double start, double end, out Curve segment)
        {
            segment = null;
            if (!path.NormalizedLengthParameter(start, out double t0) || !path.NormalizedLengthParameter(end, out double t1) || t1 <= t0)
                return false;

            segment = path.Trim(t0, t1);
            // Trims that return null, are invalid or are effectively zero length are rejected, so
            // callers only ever receive usable segments.
            return segment != null && segment.IsValid && segment.GetLength() > 1e-9;
        }

        /// <summary>
        /// Slope comes from the straight chord between the segment's endpoints, so any bending in
        /// between is ignored.
        /// </summary>
        private static double ComputeSlopeAngleDeg(Curve segment)
        {
            Point3d start = segment.PointAtStart;
            Point3d end = segment.PointAtEnd;
            Vector3d delta = end - start;
            double horizontal = Math.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y));
            if (delta.Length <= 1e-12)
                return 0.0;

            // Using the absolute Z change treats climbing and descending alike; a chord of (3, 4,
            // 5) has horizontal length 5 and gives atan2(5, 5) = 45 degrees. A purely vertical
            // chord reaches 90 degrees because horizontal is floored at 1e-12.
            return Math.Atan2(Math.Abs(delta.Z), Math.Max(1e-12, horizontal)) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Estimates curvature as the angle between the start and end tangents divided by segment
        /// length; a quarter arc of radius 1 gives 90 / 1.571 ≈ 57.3 deg/mm. An S-bend with
        /// parallel end tangents yields 0.
        /// </summary>
        private static double ComputeTurnRateDegPerMM(Curve segment)
        {
            if (segment == null || !segment.IsValid)
                return 0.0;

            double segmentLength = Math.Max(1e-9, segment.GetLength());
            var startTangent = segment.TangentAtStart;
            var endTangent = segment.TangentAtEnd;
            // Tangents that cannot be unitized leave the turn rate undefined, so 0 is returned and
            // curvature does not limit the segment.
            if (!startTangent.Unitize() || !endTangent.Unitize())
                return 0.0;

            var angleRad = Vector3d.VectorAngle(startTangent, endTangent);
            var angleDeg = angleRad * 180.0 / Math.PI;
            return angleDeg / segmentLength;
        }

        /// <summary>
        /// Normalizes the value against its threshold, applies the exponent and blends from full
        /// capacity toward the reduced factor. A 37.5 degree slope with max 75, exponent 1.5 and
        /// factor 0.6 gives 0.5^1.5 ≈ 0.354 and 1 - 0.4 x 0.354 ≈ 0.859; values at or above the
        /// threshold give the full reduction.
        /// </summary>
        private static double ResolveCapacityFactor(double slopeDeg, double steepCapacityFactor, double maxSlopeDeg, double exponent)
        {
            double normalized = Clamp(slopeDeg / maxSlopeDeg, 0.0, 1.0);
            double shaped = Math.Pow(normalized, exponent);
            return Lerp(1.0, steepCapacityFactor, shaped);
        }

        /// <summary>
        /// Each cooling condition can only lower the factor, and the strictest one wins, so a
        /// bridge that is also a top surface gets min(0.55, 0.85) = 0.55 with the default factors.
        /// </summary>
        private static double ResolveCoolingFactor(Curve segment, double bridgeFactor, double topFactor, double overhangFactor, double lowFanFactor)
        {
            double factor = 1.0;

            // Only a value of exactly 1 marks a bridge; a missing value reads as 0.
            if ((FDMCurveMetadata.ReadInt(segment, "IsBridge") ?? 0) == 1)
            {
                factor = Math.Min(factor, bridgeFactor);
            }

            if ((FDMCurveMetadata.ReadInt(segment, "IsTop") ?? 0) == 1)
            {
                factor = Math.Min(factor, topFactor);
            }

            // OverhangSeverity takes precedence, and SupportSeverity is used only when it is
            // absent; severity is clamped to 0..1, so the penalty stops growing at 1.
            double overhangSeverity = Clamp(
                FDMCurveMetadata.ReadDouble(segment, "OverhangSeverity") ?? FDMCurveMetadata.ReadDouble(segment, "SupportSeverity") ?? 0.0,
                0.0,
                1.0);
            if (overhangSeverity > 0.0)
            {
                factor = Math.Min(factor, Lerp(1.0, overhangFactor, overhangSeverity));
            }

            // Fan PWM is read on a 0..255 scale: 0 gives lowFanFactor and 255 gives 1. A value of
            // 128 gives about 0.502 and, with the default 0.8, a factor of about 0.900. Segments
            // without fan data skip this reduction.
            var fanPWM = FDMCurveMetadata.ReadInt(segment, "FanPWM");
            if (fanPWM.HasValue)
            {
                double fanNormalized = Clamp(fanPWM.Value / 255.0, 0.0, 1.0);
                factor = Math.Min(factor, Lerp(lowFanFactor, 1.0, fanNormalized));
            }

            return factor;
        }

        /// <summary>
        /// Measures the distance from the probe point to the nearest obstacle and blends from
        /// clearanceCapacityFactor at body contact up to 1 once the free space reaches
        /// clearanceMargin.
        /// </summary>
        private static double ResolveClearanceFactor(
            Curve segment,
            IList<Brep> obstacles,
            double clearanceCapacityFactor,
            double clearanceMargin,
            double bodyRadius,
            double bodyHeight)
        {
            // Without obstacles, or with a zero body radius, clearance never limits capacity.
            if (segment == null || obstacles == null || obstacles.Count == 0 || bodyRadius <= 0.0)
                return 1.0;

            // The probe point is the chord midpoint raised along world Z by bodyHeight, standing
            // in for the nozzle body above the tip.
            Point3d mid = new Line(segment.PointAtStart, segment.PointAtEnd).PointAt(0.5) + (Vector3d.ZAxis * bodyHeight);
            double closest = double.PositiveInfinity;

            foreach (var obstacle in obstacles)
            {
                if (obstacle == null || !obstacle.IsValid)
                    continue;

                // Passing double.MaxValue as the search distance means every valid obstacle
                // returns a closest point, however far away it is.
                if (obstacle.ClosestPoint(mid, out var point, out var ci, out var s, out var t, double.MaxValue, out var n))
                {
                    closest = Math.Min(closest, mid.DistanceTo(point));
                }
            }

            // If every obstacle was null or invalid, no distance was found and clearance is
            // treated as unrestricted.
            if (double.IsInfinity(closest))
                return 1.0;

            double freeSpace = closest - bodyRadius;
            if (freeSpace <= 0.0)
                return clearanceCapacityFactor;

            // With the defaults (radius 5, margin 2, factor 0.5), an obstacle 6 away leaves 1 unit
            // of free space, so t = 0.5 and the factor is 0.75.
            return Lerp(clearanceCapacityFactor, 1.0, Clamp(freeSpace / clearanceMargin, 0.0, 1.0));
        }

        /// <summary>
        /// Picks the smallest factor, checking in the order slope, curvature, cooling, clearance. A
        /// later factor replaces the current choice only if it is lower by more than 1e-9, so ties
        /// go to the earlier name, and "Slope" is reported when all factors are 1.
        /// </summary>
        private static string ResolveLimiter(double slopeFactor, double curvatureFactor, double coolingFactor, double clearanceFactor)
        {
            double minimum = slopeFactor;
            string limiter = "Slope";

            if (curvatureFactor < minimum - 1e-9)
            {
                minimum = curvatureFactor;
                limiter = "Curvature";
            }

            if (coolingFactor < minimum - 1e-9)
            {
                minimum = coolingFactor;
                limiter = "Cooling";
            }

            if (clearanceFactor < minimum - 1e-9)
            {
                limiter = "Clearance";
            }

            return limiter;
        }

        /// <summary>
        /// Blank keys are ignored; otherwise the key's count is created at 1 or incremented.
        /// </summary>
        private static void IncrementCount(IDictionary<string, int> counts, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;

            counts[key] = counts.TryGetValue(key, out var count) ? count + 1 : 1;
        }

        /// <summary>
        /// Values are shown with up to three decimals; a blank units string adds no trailing space.
        /// </summary>
        private static string FormatRange(double min, double max, int count, string units)
        {
            if (count == 0 || double.IsInfinity(min))
                return "None";

            string suffix = string.IsNullOrWhiteSpace(units) ? string.Empty : " " + units;
            return $"{min:0.###} - {max:0.###}{suffix}";
        }

        /// <summary>
        /// Produces "Name count" pairs joined by commas, in the dictionary's enumeration order.
        /// </summary>
        private static string FormatCounts(IReadOnlyDictionary<string, int> counts)
        {
            if (counts == null || counts.Count == 0)
                return "None";

            var parts = new List<string>();
            foreach (var kv in counts)
            {
                parts.Add($"{kv.Key} {kv.Value}");
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Linear blend where t = 0 yields a and t = 1 yields b; callers clamp t to 0..1 before
        /// passing it in.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + ((b - a) * t);

        private static double Clamp(double value, double min, double max)
            => Math.Max(min, Math.Min(max, value));

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B960B793-8370-4222-8A26-9295F39EE4FD");
        protected override Bitmap Icon => IconLoader.Load("FDMVolumetric.png");
    }
}
