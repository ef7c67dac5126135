/*
 * Smooths per-path flow, width and speed values within runs of consecutive paths, leaving geometry
 * where it is. Valid input curves are duplicated, and their metadata is read into parallel
 * PathValues. The ordered list is then split into runs by SameBlock. Each path's values are
 * blended toward a triangular-weighted average of its neighbours in the same run, using only
 * unsmoothed values. The results are written onto the copies as metadata. Demand before and after,
 * per-path change and the largest in-run transitions are reported.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Smooths abrupt extrusion-demand changes within a connected logical run
    /// without moving geometry. The writer consumes the resulting metadata.
    /// </summary>
    public class FDMPressureSmoother : GH_Component
    {
        public FDMPressureSmoother()
            : base("FDM Pressure Smoother", "FDMSmooth",
                "Blends abrupt flow, width, and speed changes within logical deposition runs to reduce pressure-related blobs and gaps.",
                "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Ordered Toolpaths", "TP", "Ordered segmented FDM paths to smooth.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "FDM Stream", "Stream",
                "Optional stream providing default flow, width, height, and speed.", GH_ParamAccess.item);
            // Without a stream, the fallbacks below are width 0.45, height 0.2, feed 2400 and flow
            // 1.0.
            p[1].Optional = true;
            p.AddIntegerParameter("Window Radius", "R", "Number of neighboring paths sampled on each side.", GH_ParamAccess.item, 2);
            p.AddNumberParameter("Strength", "S", "Blend strength from original values toward neighborhood averages (0..1).", GH_ParamAccess.item, 0.65);
            p.AddNumberParameter("Max Ungrouped Gap", "Gap", "Maximum endpoint gap for adjacent ungrouped paths to be smoothed together.", GH_ParamAccess.item, 0.05);
            p.AddBooleanParameter("Smooth Flow", "Flow", "Smooth FlowScale metadata.", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Smooth Width", "Width", "Smooth LineWidth metadata.", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Smooth Speed", "Speed", "Smooth SpeedScale metadata.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Smoothed Toolpaths", "TP", "Duplicated paths with smoothed writer metadata.", GH_ParamAccess.list);
            p.AddNumberParameter("Demand Before", "DB", "Estimated volumetric demand before smoothing.", GH_ParamAccess.list);
            p.AddNumberParameter("Demand After", "DA", "Estimated volumetric demand after smoothing.", GH_ParamAccess.list);
            p.AddNumberParameter("Relative Change", "Change", "Relative demand change introduced by smoothing per path.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable pressure smoothing summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputPaths = new List<Curve>();
            GH_GCodeSettings stream = null;
            int radius = 2;
            double strength = 0.65;
            double maxGap = 0.05;
            bool smoothFlow = true, smoothWidth = true, smoothSpeed = true;
            if (!DA.GetDataList(0, inputPaths)) return;
            DA.GetData(1, ref stream);
            DA.GetData(2, ref radius);
            DA.GetData(3, ref strength);
            DA.GetData(4, ref maxGap);
            DA.GetData(5, ref smoothFlow);
            DA.GetData(6, ref smoothWidth);
            DA.GetData(7, ref smoothSpeed);
            // A radius of at least 1 makes every window include neighbours. A strength of 0 leaves
            // values unchanged, and 1 replaces them with the average.
            radius = Math.Max(1, radius);
            strength = Clamp01(strength);
            maxGap = Math.Max(0.0, maxGap);

            var settings = stream?.Value as PrintingGCodeSettings;
            // The stream's flow multiplier only scales the reported demands; it is never written
            // into FlowScale.
            double defaultFlow = Math.Max(0.001, settings?.FlowMultiplier ?? 1.0);
            double defaultWidth = Math.Max(0.001, settings?.EffectiveLineWidth() ?? 0.45);
            double defaultHeight = Math.Max(0.001, settings?.LayerHeight ?? 0.2);
            double defaultFeed = Math.Max(0.001, settings?.FeedRate ?? 2400);

            var paths = new List<Curve>();
            var values = new List<PathValues>();
            foreach (Curve source in inputPaths)
            {
                // Skipping happens for copy and values together, keeping paths[i] and values[i]
                // aligned.
                if (source == null || !source.IsValid || source.GetLength() <= 1e-9) continue;
                // The output curves are duplicates, so the input curves receive no metadata
                // writes; values are read from the source.
                var copy = source.DuplicateCurve();
                FDMCurveMetadata.CopyKnown(source, copy, true);
                paths.Add(copy);
                // Height is read only for demand and is never smoothed.
                values.Add(new PathValues
                {
                    Flow = Math.Max(0.001, FDMCurveMetadata.ReadDouble(source, "FlowScale") ?? 1.0),
                    Width = Math.Max(0.001, FDMCurveMetadata.ReadDouble(source, "LineWidth") ?? defaultWidth),
                    Height = Math.Max(0.001, FDMCurveMetadata.ReadDouble(source, "LayerHeight") ?? defaultHeight),
                    Speed = Math.Max(0.001, FDMCurveMetadata.ReadDouble(source, "SpeedScale") ?? 1.0),
                    Group = FDMCurveMetadata.ReadString(source, "ContinuousGroup"),
                    Operation = FDMCurveMetadata.ReadString(source, "OperationType")
                });
            }

            var blocks = BuildBlocks(paths, values, maxGap);
            var smoothed = new List<PathValues>(values.Count);
            // Seeding with the originals gives a list of the right length to index by i. Every
            // index lies in exactly one run and is overwritten below.
            foreach (PathValues value in values) smoothed.Add(value);
            foreach (Block block in blocks)
            {
                for (int i = block.Start; i <= block.End; i++)
                {
                    // The window is clipped to the run's bounds, so values never mix across runs.
                    // Near a run edge the window is one-sided.
                    int min = Math.Max(block.Start, i - radius);
                    int max = Math.Min(block.End, i + radius);
                    double wsum = 0, f = 0, w = 0, sp = 0;
                    for (int j = min; j <= max; j++)
                    {
                        // Weights fall off linearly with distance. With radius 2, offsets 0, 1 and
                        // 2 weigh 3, 2 and 1.
                        double weight = radius + 1 - Math.Abs(i - j);
                        wsum += weight;
                        f += values[j].Flow * weight;
                        w += values[j].Width * weight;
                        sp += values[j].Speed * weight;
                    }
                    // PathValues is a struct, so this is a copy, and values[i] stays unchanged.
                    // Because every sum reads from values, each result depends only on unsmoothed
                    // neighbours, and the order of i does not matter.
                    var result = values[i];
                    // Example, flows 1, 1, 2 with i at the run end and radius 2: weights 1, 2, 3
                    // give 9 / 6 = 1.5. At strength 0.65 the result is 2 + (1.5 - 2) x 0.65 =
                    // 1.675.
                    if (smoothFlow) result.Flow = Lerp(values[i].Flow, f / wsum, strength);
                    if (smoothWidth) result.Width = Lerp(values[i].Width, w / wsum, strength);
                    if (smoothSpeed) result.Speed = Lerp(values[i].Speed, sp / wsum, strength);
                    smoothed[i] = result;
                }
            }

            var before = new List<double>();
            var after = new List<double>();
            var change = new List<double>();
            int changed = 0;
            double maxBefore = 0, maxAfter = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                // defaultFlow scales both demands, so it cancels out of the relative change e.
                double b = Demand(values[i], defaultFeed) * defaultFlow;
                double a = Demand(smoothed[i], defaultFeed) * defaultFlow;
                double e = Math.Abs(a - b) / Math.Max(0.001, b);
                before.Add(b); after.Add(a); change.Add(e);
                // A relative change above one millionth counts the path as changed.
                if (e > 0.000001) changed++;
                // All three keys are written even when their smoothing is off; in that case they
                // hold the read or default values.
                FDMCurveMetadata.Set(paths[i], "FlowScale", smoothed[i].Flow);
                FDMCurveMetadata.Set(paths[i], "LineWidth", smoothed[i].Width);
                FDMCurveMetadata.Set(paths[i], "SpeedScale", smoothed[i].Speed);
                FDMCurveMetadata.SetOperationOrModifier(paths[i], "FDMPressureSmoother");
                // This is the same test BuildBlocks uses, so the transition maxima only compare
                // neighbours inside a run.
                if (i > 0 && SameBlock(values[i - 1], values[i], paths[i - 1], paths[i], maxGap))
                {
                    maxBefore = Math.Max(maxBefore, RelativeTransition(before[i - 1], before[i]));
                    maxAfter = Math.Max(maxAfter, RelativeTransition(after[i - 1], after[i]));
                }
            }

            DA.SetDataList(0, paths);
            DA.SetDataList(1, before);
            DA.SetDataList(2, after);
            DA.SetDataList(3, change);
            DA.SetData(4,
                $"Input Paths: {inputPaths.Count}\n" +
                $"Smoothed Paths: {paths.Count}\n" +
                $"Logical Runs: {blocks.Count}\n" +
                $"Paths Changed: {changed}\n" +
                $"Window Radius: {radius}\n" +
                $"Strength: {strength:P0}\n" +
                $"Maximum Transition Before: {maxBefore:P1}\n" +
                $"Maximum Transition After: {maxAfter:P1}\n" +
                $"Smoothed Metadata: {(smoothFlow ? "Flow " : string.Empty)}{(smoothWidth ? "Width " : string.Empty)}{(smoothSpeed ? "Speed" : string.Empty)}");
        }

        /// <summary>
        /// Splits the ordered paths into inclusive index ranges. A new range starts wherever
        /// SameBlock fails between neighbours, so the ranges cover every index exactly once. Empty
        /// input gives no ranges.
        /// </summary>
        private static List<Block> BuildBlocks(IReadOnlyList<Curve> paths, IReadOnlyList<PathValues> values, double maxGap)
        {
            var blocks = new List<Block>();
            if (paths.Count == 0) return blocks;
            int start = 0;
            for (int i = 1; i < paths.Count; i++)
            {
                if (!SameBlock(values[i - 1], values[i], paths[i - 1], paths[i], maxGap))
                {
                    blocks.Add(new Block(start, i - 1));
                    start = i;
                }
            }
            // The last open range is closed at the final index.
            blocks.Add(new Block(start, paths.Count - 1));
            return blocks;
        }

        /// <summary>
        /// Decides whether two consecutive paths belong to the same run.
        /// </summary>
        private static bool SameBlock(PathValues a, PathValues b, Curve pathA, Curve pathB, double maxGap)
        {
            bool aHasGroup = !string.IsNullOrWhiteSpace(a.Group);
            bool bHasGroup = !string.IsNullOrWhiteSpace(b.Group);
            // Grouping wins whenever either path has a group. Both paths need non-blank groups,
            // and the names must match exactly and case-sensitively. A grouped path never joins an
            // ungrouped one.
            if (aHasGroup || bHasGroup) return aHasGroup && bHasGroup && a.Group == b.Group;
            // Ungrouped paths join when their operation types match, ignoring case and treating
            // null as empty, and the end-to-start gap is within maxGap. With the default of 0.05,
            // a 0.03 gap joins.
            return string.Equals(a.Operation ?? string.Empty, b.Operation ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                pathA.PointAtEnd.DistanceTo(pathB.PointAtStart) <= maxGap;
        }

        /// <summary>
        /// Uses the same formula as the pressure preview but without the stream flow multiplier,
        /// which the caller applies.
        /// </summary>
        private static double Demand(PathValues values, double feed)
        {
            return values.Width * values.Height * values.Flow * values.Speed * feed / 60.0;
        }

        /// <summary>
        /// Relative change measured against the first value, with a 0.001 floor so a tiny a cannot
        /// divide by zero.
        /// </summary>
        private static double RelativeTransition(double a, double b)
        {
            return Math.Abs(b - a) / Math.Max(0.001, a);
        }

        /// <summary>
        /// The t argument is clamped, so strength can never extrapolate past the average.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
        private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));

        public override Guid ComponentGuid => new Guid("{DC6FCB50-6119-4D37-85D2-0494FF909670}");
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("PressureSmoother.png");

        /// <summary>
        /// Inclusive start and end indexes into the aligned paths and values lists.
        /// </summary>
        private readonly struct Block
        {
            public Block(int start, int end) { Start = start; End = end; }
            public int Start { get; }
            public int End { get; }
        }

        /// <summary>
        /// A mutable struct, so assigning it copies all six fields. Smoothing can therefore edit a
        /// copy while the originals stay readable.
        /// </summary>
        private struct PathValues
        {
            public double Flow, Width, Height, Speed;
            public string Group, Operation;
        }
    }
}
