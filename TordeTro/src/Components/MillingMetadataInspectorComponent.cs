/*
 * Reads creative-milling metadata from each input curve's user dictionary and reports it per path
 * and in aggregate. Invalid curves are counted and dropped. Each remaining path gets default
 * values for any missing keys, an effective cut Z derived from CutZ, DepthScale and
 * DepthReferenceZ, and one entry in each of the parallel output lists, so all per-path outputs
 * share the same index. Non-positive scales are collected as issues. The optional stream is used
 * only to turn FeedScale into an absolute feed in the text reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class MillingMetadataInspectorComponent : GH_Component
    {
        public MillingMetadataInspectorComponent()
          : base("Milling Metadata Inspector", "MillInspect", "Inspects creative milling metadata such as mark type, feed scale, depth scale, cut Z, field influence, and surface projection.", "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "P", "Milling paths to inspect.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream used to resolve base feed/tool information.", GH_ParamAccess.item);
            // Without a stream, the reports show the effective feed as "n/a".
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "P", "Valid toolpaths passed through unchanged.", GH_ParamAccess.list);
            p.AddTextParameter("Mark Types", "T", "MillingMarkType per path.", GH_ParamAccess.list);
            p.AddNumberParameter("Feed Scales", "F", "Resolved FeedScale per path.", GH_ParamAccess.list);
            p.AddNumberParameter("Depth Scales", "D", "Resolved DepthScale per path.", GH_ParamAccess.list);
            p.AddNumberParameter("Field Influence", "I", "Resolved FieldInfluence per path.", GH_ParamAccess.list);
            p.AddNumberParameter("Cut Z", "Z", "Resolved CutZ per path when present.", GH_ParamAccess.list);
            p.AddNumberParameter("Effective Cut Z", "EZ", "CutZ after DepthScale is applied relative to DepthReferenceZ.", GH_ParamAccess.list);
            p.AddTextParameter("Path Reports", "R", "One readable metadata report per valid path.", GH_ParamAccess.list);
            p.AddTextParameter("Issues", "Issues", "Metadata consistency issues.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable metadata summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputPaths = new List<Rhino.Geometry.Curve>();
            GH_GCodeSettings streamWrap = null;

            // Without path input, nothing is output.
            if (!DA.GetDataList(0, inputPaths))
                return;
            // The return value is ignored; streamWrap stays null when no stream is connected.
            DA.GetData(1, ref streamWrap);

            // `as` yields null when the wrapped value is another settings type, which then behaves
            // like no stream.
            MillingGCodeSettings stream = streamWrap?.Value as MillingGCodeSettings;
            var validPaths = new List<Rhino.Geometry.Curve>();
            var markTypes = new List<string>();
            var feedScales = new List<double>();
            var depthScales = new List<double>();
            var influences = new List<double>();
            var cutZs = new List<double>();
            var effectiveCutZs = new List<double>();
            var reports = new List<string>();
            var issues = new List<string>();
            // Mark types are grouped case-insensitively, with the first spelling seen kept as the
            // key.
            var typeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            int invalidCount = 0;
            int annotatedCount = 0;
            int surfaceProjectedCount = 0;

            foreach (var path in inputPaths)
            {
                // Invalid curves are left out of every per-path list, so output indices count
                // valid paths only.
                if (path == null || !path.IsValid)
                {
                    invalidCount++;
                    continue;
                }

                // Missing keys fall back to neutral values: "(unset)", scales of 1, influence 0,
                // reference Z 0, and NaN for CutZ to mark it as absent.
                string markType = MillingCurveMetadata.ReadString(path, "MillingMarkType") ?? "(unset)";
                double feedScale = MillingCurveMetadata.ReadDouble(path, "FeedScale") ?? 1.0;
                double depthScale = MillingCurveMetadata.ReadDouble(path, "DepthScale") ?? 1.0;
                double influence = MillingCurveMetadata.ReadDouble(path, "FieldInfluence") ?? 0.0;
                double cutZ = MillingCurveMetadata.ReadDouble(path, "CutZ") ?? double.NaN;
                double refZ = MillingCurveMetadata.ReadDouble(path, "DepthReferenceZ") ?? 0.0;
                // Depth is scaled about the reference plane. With refZ 10, CutZ 4 and DepthScale
                // 1.5, the result is 10 + (−6 × 1.5) = 1. An unset CutZ stays NaN.
                double effectiveCutZ = double.IsNaN(cutZ) ? double.NaN : refZ + (cutZ - refZ) * depthScale;
                // Comparing with true treats a missing value as not projected.
                bool projected = MillingCurveMetadata.ReadBool(path, "SurfaceProjected") == true;
                double length = path.GetLength();

                validPaths.Add(path);
                markTypes.Add(markType);
                feedScales.Add(feedScale);
                depthScales.Add(depthScale);
                influences.Add(influence);
                cutZs.Add(cutZ);
                effectiveCutZs.Add(effectiveCutZ);

                // A path counts as annotated only if some value differs from its default; keys
                // stored with exactly the default values, and DepthReferenceZ, do not count.
                bool hasMetadata = markType != "(unset)" || feedScale != 1.0 || depthScale != 1.0 || influence != 0.0 || !double.IsNaN(cutZ) || projected;
                if (hasMetadata)
                    annotatedCount++;

                if (!typeCounts.ContainsKey(markType))
                    typeCounts[markType] = 0;
                typeCounts[markType]++;
                if (projected)
                    surfaceProjectedCount++;

                if (feedScale <= 0.0)
                    issues.Add($"Path {validPaths.Count - 1} has non-positive FeedScale.");
                if (depthScale <= 0.0)
                    issues.Add($"Path {validPaths.Count - 1} has non-positive DepthScale.");
                // StepOverScale is read only for this check, with 1 as the default.
                if ((MillingCurveMetadata.ReadDouble(path, "StepOverScale") ?? 1.0) <= 0.0)
                    issues.Add($"Path {validPaths.Count - 1} has non-positive StepOverScale.");

                // Absolute feed is the stream feed rate times FeedScale, so 1000 × 0.55 reports
                // 550.
                string effectiveFeed = stream == null ? "n/a" : (stream.FeedRate * feedScale).ToString("0.###");
                reports.Add($"{validPaths.Count - 1}: {markType}, Length {length:0.###}, FeedScale {feedScale:0.###}, EffectiveFeed {effectiveFeed}, DepthScale {depthScale:0.###}, DepthRefZ {refZ:0.###}, Influence {influence:0.###}, CutZ {(double.IsNaN(cutZ) ? "unset" : cutZ.ToString("0.###"))}, EffectiveCutZ {(double.IsNaN(effectiveCutZ) ? "unset" : effectiveCutZ.ToString("0.###"))}, SurfaceProjected {projected}");
            }

            DA.SetDataList(0, validPaths);
            DA.SetDataList(1, markTypes);
            DA.SetDataList(2, feedScales);
            DA.SetDataList(3, depthScales);
            DA.SetDataList(4, influences);
            DA.SetDataList(5, cutZs);
            DA.SetDataList(6, effectiveCutZs);
            DA.SetDataList(7, reports);
            // Duplicate issue texts are removed here and in the count in the summary.
            DA.SetDataList(8, issues.Distinct());
            DA.SetData(9, $"Input Paths: {inputPaths.Count}\n" +
                          $"Valid Paths: {validPaths.Count}\n" +
                          $"Invalid Paths: {invalidCount}\n" +
                          $"Paths With Metadata: {annotatedCount}\n" +
                          $"Surface Projected Paths: {surfaceProjectedCount}\n" +
                          $"Mark Type Groups: {typeCounts.Count}\n" +
                          $"Types: {string.Join(", ", typeCounts.Select(pair => $"{pair.Key}={pair.Value}"))}\n" +
                          $"Issues: {issues.Distinct().Count()}");
        }

        public override Guid ComponentGuid => new Guid("7DC38833-875F-43E9-985B-A1A15B28C19C");
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("MillingMetadataIcon.png");
    }
}
