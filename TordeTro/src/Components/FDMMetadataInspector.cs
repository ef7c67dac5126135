/*
 * Reads per-curve workflow metadata through FDMCurveMetadata: operation, modifier, continuous
 * group, end marker, flow, speed, width and height. It emits each as a list index-aligned with the
 * valid curves it passes through. Missing width, height and flow are resolved from an optional
 * settings stream or from fixed fallbacks, while missing speed is always 1.0. Continuous groups
 * are tallied in a dictionary during the loop and checked afterwards for exactly one end marker
 * each. All problems go into an issue list that is deduplicated before output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Reads explicit FDM workflow metadata without mutating the incoming
    /// curve geometry.
    /// </summary>
    public class FDMMetadataInspector : GH_Component
    {
        public FDMMetadataInspector()
            : base("FDM Metadata Inspector", "FDMInspect",
                "Inspects writer-facing and workflow metadata on composed FDM toolpaths.",
                "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "FDM toolpaths to inspect.", GH_ParamAccess.list);
            // Without a stream, the defaults are width 0.45, height 0.2 and flow 1.0.
            p.AddParameter(new Param_GCodeSettings(), "FDM Stream", "Stream", "Optional stream used to resolve default width, height, flow, and speed.", GH_ParamAccess.item);
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "Valid toolpaths passed through unchanged.", GH_ParamAccess.list);
            p.AddTextParameter("Operations", "Op", "OperationType per path.", GH_ParamAccess.list);
            p.AddTextParameter("Modifiers", "Mod", "ModifierType per path.", GH_ParamAccess.list);
            p.AddTextParameter("Groups", "G", "ContinuousGroup per path.", GH_ParamAccess.list);
            p.AddNumberParameter("Flow Scales", "F", "Resolved FlowScale per path.", GH_ParamAccess.list);
            p.AddNumberParameter("Speed Scales", "V", "Resolved SpeedScale per path.", GH_ParamAccess.list);
            p.AddNumberParameter("Line Widths", "W", "Resolved LineWidth per path.", GH_ParamAccess.list);
            p.AddNumberParameter("Layer Heights", "H", "Resolved LayerHeight per path.", GH_ParamAccess.list);
            p.AddTextParameter("Path Report", "R", "One readable metadata report per valid path.", GH_ParamAccess.list);
            p.AddTextParameter("Issues", "I", "Metadata consistency issues.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable metadata summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            GH_GCodeSettings settingsWrapper = null;
            // If the toolpath list cannot be read, the method returns before any output is set.
            if (!DA.GetDataList(0, curves)) return;
            DA.GetData(1, ref settingsWrapper);

            // The `as` cast yields null when the wrapper holds another type, and this leads to the
            // same fallbacks as having no stream.
            PrintingGCodeSettings settings = settingsWrapper?.Value as PrintingGCodeSettings;
            double defaultWidth = settings?.EffectiveLineWidth() ?? 0.45;
            double defaultHeight = settings?.LayerHeight ?? 0.2;
            double defaultFlow = settings?.FlowMultiplier ?? 1.0;
            var valid = new List<Curve>();
            var operations = new List<string>();
            var modifiers = new List<string>();
            var groups = new List<string>();
            var flows = new List<double>();
            var speeds = new List<double>();
            var widths = new List<double>();
            var heights = new List<double>();
            var reports = new List<string>();
            var issues = new List<string>();
            // Ordinal comparison counts group names that differ only in case as separate groups.
            var groupStats = new Dictionary<string, GroupStats>(StringComparer.Ordinal);
            int metadataPaths = 0;
            int invalid = 0;

            foreach (Curve curve in curves)
            {
                // Invalid curves are skipped entirely, so every index in the outputs and reports
                // refers to the valid list, not the input position. For example, with the input
                // [bad, a, b], curve a is reported as path 0.
                if (curve == null || !curve.IsValid) { invalid++; continue; }
                string operation = FDMCurveMetadata.ReadString(curve, "OperationType") ?? "(unset)";
                string modifier = FDMCurveMetadata.ReadString(curve, "ModifierType") ?? "(unset)";
                string group = FDMCurveMetadata.ReadString(curve, "ContinuousGroup") ?? "(none)";
                // Only a stored value of exactly 1 counts as an end marker; a missing value or any
                // other number does not.
                int groupEnd = FDMCurveMetadata.ReadInt(curve, "ContinuousGroupEnd") ?? 0;
                double flow = FDMCurveMetadata.ReadDouble(curve, "FlowScale") ?? defaultFlow;
                double speed = FDMCurveMetadata.ReadDouble(curve, "SpeedScale") ?? 1.0;
                double width = FDMCurveMetadata.ReadDouble(curve, "LineWidth") ?? defaultWidth;
                double height = FDMCurveMetadata.ReadDouble(curve, "LayerHeight") ?? defaultHeight;
                // Presence is judged on the raw stored values, not the resolved ones. A curve with
                // no keys therefore counts as having no metadata even though it receives stream
                // defaults. Because the strings are compared against placeholder text, a stored
                // value equal to "(unset)" or "(none)" also counts as absent.
                bool hasMetadata = operation != "(unset)" || modifier != "(unset)" || group != "(none)" ||
                    FDMCurveMetadata.ReadDouble(curve, "FlowScale").HasValue ||
                    FDMCurveMetadata.ReadDouble(curve, "SpeedScale").HasValue ||
                    FDMCurveMetadata.ReadDouble(curve, "LineWidth").HasValue ||
                    FDMCurveMetadata.ReadDouble(curve, "LayerHeight").HasValue;
                if (hasMetadata) metadataPaths++;

                valid.Add(curve);
                operations.Add(operation);
                modifiers.Add(modifier);
                groups.Add(group);
                flows.Add(flow);
                speeds.Add(speed);
                widths.Add(width);
                heights.Add(height);
                // After the Add, valid.Count - 1 is this path's position in every output list.
                reports.Add($"{valid.Count - 1}: Op {operation}, Modifier {modifier}, Group {group}{(groupEnd == 1 ? " [end]" : string.Empty)}, Flow {flow:0.###}, Speed {speed:0.###}, Width {width:0.###}, Height {height:0.###}");
                // The check uses resolved values, so a non-positive default from the stream raises
                // an issue for every path that relies on it.
                if (flow <= 0 || speed <= 0 || width <= 0 || height <= 0)
                    issues.Add($"Path {valid.Count - 1} has non-positive writer metadata.");

                // Curves without a group are left out of the end-marker tally.
                if (group != "(none)")
                {
                    GroupStats stats;
                    if (!groupStats.TryGetValue(group, out stats)) { stats = new GroupStats(); groupStats.Add(group, stats); }
                    stats.Count++;
                    if (groupEnd == 1) stats.EndCount++;
                }
            }

            // A group with no end markers and a group with several both raise an issue. For
            // example, three paths with end markers on two of them report 2.
            foreach (KeyValuePair<string, GroupStats> pair in groupStats)
                if (pair.Value.EndCount != 1)
                    issues.Add($"Continuous group '{pair.Key}' has {pair.Value.EndCount} end markers; expected exactly 1.");

            DA.SetDataList(0, valid);
            DA.SetDataList(1, operations);
            DA.SetDataList(2, modifiers);
            DA.SetDataList(3, groups);
            DA.SetDataList(4, flows);
            DA.SetDataList(5, speeds);
            DA.SetDataList(6, widths);
            DA.SetDataList(7, heights);
            DA.SetDataList(8, reports);
            // Distinct removes repeated identical messages, and the summary count below uses the
            // same deduplication.
            DA.SetDataList(9, issues.Distinct());
            // The operation count is case-insensitive and includes "(unset)" as one value, while
            // the modifier count excludes "(unset)".
            DA.SetData(10,
                $"Input Paths: {curves.Count}\n" +
                $"Valid Paths: {valid.Count}\n" +
                $"Invalid Paths: {invalid}\n" +
                $"Paths With Metadata: {metadataPaths}\n" +
                $"Continuous Groups: {groupStats.Count}\n" +
                $"Operations: {operations.Distinct(StringComparer.OrdinalIgnoreCase).Count()}\n" +
                $"Modifiers: {modifiers.Where(x => x != "(unset)").Distinct(StringComparer.OrdinalIgnoreCase).Count()}\n" +
                $"Issues: {issues.Distinct().Count()}");
        }

        public override Guid ComponentGuid => new Guid("A15C0E56-0AF9-4FA0-9646-9A55319359D9");
        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("Inspector.png");

        /// <summary>
        /// Tallies the paths of one continuous group; EndCount counts the paths that carry an end
        /// marker.
        /// </summary>
        private sealed class GroupStats
        {
            public int Count { get; set; }
            public int EndCount { get; set; }
        }
    }
}
