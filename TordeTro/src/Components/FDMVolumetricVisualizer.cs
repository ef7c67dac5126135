/*
 * Estimates volumetric flow for each toolpath from its layer height, line width, speed and flow
 * metadata, falling back to the printing settings. The flow is plotted against cumulative path
 * length across all inputs. Each curve gets one flow value, applied to every segment of its
 * tessellation. Segments are compared against the tighter of the global maximum rate and any
 * per-curve local capacity. Capacity and bead-load statistics from the loop are formatted by
 * BuildSummary, which uses FormatRange for ranges that may be empty.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class FDMVolumetricVisualizer : GH_Component
    {
        public FDMVolumetricVisualizer()
          : base("FDM Volumetric Visualizer", "VolViz",
            "Plots volumetric flow (mm^3/s) along toolpaths and flags over-limit regions.",
            "TordeTro", "FDM")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddParameter(new Param_GCodeSettings(), "GCode Settings", "Set", "Printing G-code settings (requires PrintingGCodeSettings)", GH_ParamAccess.item);
            p.AddCurveParameter("Toolpaths", "TP", "Toolpath curves", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Plot", "Plot", "Polyline plot: X=cumulative mm, Y=mm^3/s", GH_ParamAccess.item);
            p.AddNumberParameter("Max Allowed", "MaxA", "Effective max volumetric rate (mm^3/s)", GH_ParamAccess.item);
            p.AddNumberParameter("Max Observed", "MaxO", "Maximum observed volumetric (mm^3/s)", GH_ParamAccess.item);
            p.AddIntegerParameter("Over Limit Count", "Nover", "Number of segments exceeding the limit", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable volumetric flow summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gs = null;
            var curves = new List<Curve>();
            if (!DA.GetData(0, ref gs) || !DA.GetDataList(1, curves)) return;
            var settings = gs?.Value as PrintingGCodeSettings;
            // The settings input must hold a PrintingGCodeSettings instance; any other value stops
            // the solve with an error and no outputs.
            if (settings == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide PrintingGCodeSettings"); return; }

            var doc = RhinoDoc.ActiveDoc;
            double tol = doc?.ModelAbsoluteTolerance ?? 0.01;
            // This rate is output unchanged and, when positive, serves as the global per-segment
            // limit.
            double maxAllowed = settings.GetEffectiveMaxVolumetricRate();
            double cumulative = 0.0;
            double maxObserved = 0.0;
            int overCount = 0;
            int sampledPaths = 0;
            int sampledSegments = 0;
            int localCapacityCount = 0;
            int targetLoadCount = 0;
            // Minimums start at positive infinity so the first recorded value replaces them;
            // FormatRange shows "None" while they stay infinite.
            double minLocalCapacity = double.PositiveInfinity;
            double maxLocalCapacity = 0.0;
            double maxBeadLoad = 0.0;
            double minTargetLoad = double.PositiveInfinity;
            double maxTargetLoad = 0.0;
            var pts = new List<Point3d>();
            foreach (var c in curves)
            {
                if (c == null) continue;
                // Per-curve metadata overrides the settings, but FlowScale multiplies the global
                // flow multiplier instead of replacing it.
                double layerHeight =
                    FDMCurveMetadata.ReadDouble(c, "LayerHeight") ?? settings.LayerHeight;
                double lineWidth =
                    FDMCurveMetadata.ReadDouble(c, "LineWidth") ?? settings.EffectiveLineWidth();
                double speedScale =
                    FDMCurveMetadata.ReadDouble(c, "SpeedScale") ?? 1.0;
                double flowScale =
                    (FDMCurveMetadata.ReadDouble(c, "FlowScale") ?? 1.0) * settings.FlowMultiplier;
                double? localCapacity =
                    FDMCurveMetadata.ReadDouble(c, "LocalVolumetricCapacity");
                double? beadLoadTarget =
                    FDMCurveMetadata.ReadDouble(c, "BeadLoadTarget");

                // The cross section is treated as a rectangle of layer height by line width;
                // negative products are floored at zero.
                double crossSection = Math.Max(0.0, layerHeight * lineWidth);
                double feedRate = Math.Max(0.0, settings.FeedRate * speedScale);
                // The limit is the smaller of the global rate and the local capacity when both are
                // positive, whichever one is positive when only one is, and null when neither is,
                // in which case no segment of this curve counts as over; e.g. global 15 with local
                // 12 gives 12.
                double? allowed = localCapacity != null && localCapacity > 0
                    ? (maxAllowed > 0 ? Math.Min(maxAllowed, localCapacity.Value) : localCapacity.Value)
                    : (maxAllowed > 0 ? maxAllowed : (double?)null);
                // Capacity and target ranges are recorded before tessellation, so a curve that
                // fails to sample still contributes to them.
                if (localCapacity != null && localCapacity > 0)
                {
                    localCapacityCount++;
                    minLocalCapacity = Math.Min(minLocalCapacity, localCapacity.Value);
                    maxLocalCapacity = Math.Max(maxLocalCapacity, localCapacity.Value);
                }
                if (beadLoadTarget != null && beadLoadTarget > 0)
                {
                    targetLoadCount++;
                    minTargetLoad = Math.Min(minTargetLoad, beadLoadTarget.Value);
                    maxTargetLoad = Math.Max(maxTargetLoad, beadLoadTarget.Value);
                }

                // Sampling uses a one-degree angle tolerance; curves yielding fewer than two
                // points are skipped and add nothing to the plot or the segment counts.
                var polyCurve = c.ToPolyline(tol, Math.PI / 180.0, 0, double.MaxValue);
                if (!polyCurve.TryGetPolyline(out var poly) || poly.Count < 2)
                    continue;
                sampledPaths++;

                for (int i = 1; i < poly.Count; i++)
                {
                    double seg = poly[i - 1].DistanceTo(poly[i]);
                    // The value is the same for every segment of a curve, and dividing the feed
                    // rate by 60 turns a per-minute speed into per-second; e.g. 0.2 × 0.45 = 0.09
                    // mm² at 3000 gives 0.09 · 50 = 4.5 mm³/s with flow 1.
                    double volumetric = crossSection * feedRate / 60.0 * flowScale;
                    // Each point sits at the length where its segment starts, and length keeps
                    // accumulating across curves, so all paths are plotted end to end with no
                    // point at the final end.
                    pts.Add(new Point3d(cumulative, volumetric, 0.0));
                    cumulative += seg;
                    sampledSegments++;
                    if (volumetric > maxObserved) maxObserved = volumetric;
                    // Over-limit is counted per segment, with a 1e-9 margin so a value equal to
                    // the limit is not flagged.
                    if (allowed != null && (volumetric - allowed.Value) > 1e-9) overCount++;
                    if (localCapacity != null && localCapacity.Value > 1e-9)
                    {
                        // Bead load is flow divided by local capacity; a ratio above 1 means the
                        // curve's flow exceeds its own capacity.
                        maxBeadLoad = Math.Max(maxBeadLoad, volumetric / localCapacity.Value);
                    }
                }
            }

            // Each segment adds one point, so fewer than two sampled segments across all inputs
            // yields no plot and a warning.
            var plot = pts.Count >= 2 ? new PolylineCurve(pts) : null;
            if (plot == null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid points for plot");

            DA.SetData(0, plot);
            DA.SetData(1, maxAllowed);
            DA.SetData(2, maxObserved);
            DA.SetData(3, overCount);
            DA.SetData(4, BuildSummary(
                curves.Count, sampledPaths, sampledSegments, cumulative, maxAllowed,
                maxObserved, overCount, localCapacityCount, minLocalCapacity,
                maxLocalCapacity, maxBeadLoad, targetLoadCount, minTargetLoad,
                maxTargetLoad));
        }

        /// <summary>
        /// Assembles the multi-line summary; the bead load ratio stays 0 when no sampled segment
        /// had a local capacity above 1e-9.
        /// </summary>
        private static string BuildSummary(
            int suppliedPaths,
            int validPaths,
            int sampledSegments,
            double sampledLength,
            double maxAllowed,
            double maxObserved,
            int overLimitCount,
            int localCapacityCount,
            double minLocalCapacity,
            double maxLocalCapacity,
            double maxBeadLoad,
            int targetLoadCount,
            double minTargetLoad,
            double maxTargetLoad)
        {
            return
                $"Input Paths: {suppliedPaths}\n" +
                $"Sampled Paths: {validPaths}\n" +
                $"Sampled Segments: {sampledSegments}\n" +
                $"Sampled Length: {sampledLength:0.###}\n" +
                $"Max Allowed: {maxAllowed:0.###} mm^3/s\n" +
                $"Local Capacity Range: {FormatRange(localCapacityCount, minLocalCapacity, maxLocalCapacity, "mm^3/s")}\n" +
                $"Max Observed: {maxObserved:0.###} mm^3/s\n" +
                $"Target Load Range: {FormatRange(targetLoadCount, minTargetLoad, maxTargetLoad, string.Empty)}\n" +
                $"Max Bead Load Ratio: {maxBeadLoad:0.###}\n" +
                $"Over Limit Segments: {overLimitCount}";
        }

        private static string FormatRange(int count, double min, double max, string units)
        {
            // Empty ranges print "None"; units get a leading space only when non-blank, so the
            // target-load range prints bare numbers.
            if (count == 0 || double.IsInfinity(min))
                return "None";

            string suffix = string.IsNullOrWhiteSpace(units) ? string.Empty : " " + units;
            return $"{min:0.###} - {max:0.###}{suffix}";
        }

        public override Guid ComponentGuid => new Guid("6A5E2C9C-4D6E-4C2F-9E1E-1235B3B11A10");
        protected override Bitmap Icon => Helpers.IconLoader.Load("FDMVolumetric.png");
    }
}
