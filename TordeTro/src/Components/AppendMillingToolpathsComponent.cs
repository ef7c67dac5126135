/*
 * Appends milling curves to a duplicate of a connected milling stream. Unlike the FDM append,
 * SolveInstance drives a MillingGCodeWriter directly, one curve at a time. Before writing each
 * curve it reads MillingCurveMetadata keys, but only to tally summary counts. After the loop, the
 * writer's lines are appended to the duplicate's GCode builder. Invalid or short curves are
 * counted as skipped, and exceptions are counted as failures with a warning each. The summary ends
 * with the duplicate's CurrentPosition.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class AppendMillingToolpathsComponent : GH_Component
    {
        public AppendMillingToolpathsComponent()
          : base(
                "Append Milling Toolpaths",
                "AppendMill",
                "Appends finalized milling toolpaths to an existing milling stream without resetting its current G-code or machine position.",
                "TordeTro",
                "01 Stream")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddParameter(
                new Param_GCodeSettings(),
                "Milling Stream",
                "Stream",
                "Existing Milling G-code stream to append to.",
                GH_ParamAccess.item);
            p.AddCurveParameter(
                "Toolpaths",
                "TP",
                "Finalized milling toolpaths. Per-curve CutZ, FeedScale, and creative milling metadata are respected.",
                GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(
                new Param_GCodeSettings(),
                "Updated Stream",
                "Stream",
                "Duplicated milling stream with generated moves appended.",
                GH_ParamAccess.item);
            p.AddTextParameter(
                "GCode Block",
                "G",
                "Only the G-code appended by this component.",
                GH_ParamAccess.item);
            p.AddTextParameter(
                "Summary",
                "S",
                "Readable append diagnostics.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings streamGoo = null;
            var curves = new List<Curve>();

            if (!DA.GetData(0, ref streamGoo)) return;
            if (!DA.GetDataList(1, curves)) return;

            // Settings of any other type fail this cast and are reported as an error.
            var sourceSettings = streamGoo?.Value as MillingGCodeSettings;
            if (sourceSettings is null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Append Milling Toolpaths requires a Milling GCode Stream.");
                return;
            }

            // Duplicate returns the base type, so the cast is checked before the writer receives
            // it.
            var duplicate = sourceSettings.Duplicate() as MillingGCodeSettings;
            if (duplicate is null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Could not duplicate the connected milling stream.");
                return;
            }

            // Without an active document, 0.01 is used both as the minimum curve length and as the
            // tolerance passed to AddToolpath.
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // The writer receives the duplicate, not the source settings. Its lines are copied
            // into duplicate.GCode only after all curves are processed.
            var writer = new MillingGCodeWriter(duplicate);
            var generatedCount = 0;
            var skippedCount = 0;
            var failedCount = 0;
            var generatedLength = 0.0;
            var metadataPathCount = 0;
            var cutZPathCount = 0;
            var feedScaledPathCount = 0;
            var depthScaledPathCount = 0;
            var surfaceProjectedPathCount = 0;

            foreach (var curve in curves)
            {
                // Null curves, invalid curves and curves no longer than the tolerance are skipped
                // without a warning. For example, a 0.005-long curve with tolerance 0.01 is
                // skipped.
                if (curve is null || !curve.IsValid || curve.GetLength() <= tolerance)
                {
                    skippedCount++;
                    continue;
                }

                try
                {
                    // A curve counts once as a metadata path if any of the five keys is present. A
                    // MillingMarkType that is empty or whitespace does not count.
                    if (!string.IsNullOrWhiteSpace(MillingCurveMetadata.ReadString(curve, "MillingMarkType")) ||
                        MillingCurveMetadata.ReadDouble(curve, "FeedScale").HasValue ||
                        MillingCurveMetadata.ReadDouble(curve, "DepthScale").HasValue ||
                        MillingCurveMetadata.ReadDouble(curve, "CutZ").HasValue ||
                        MillingCurveMetadata.ReadBool(curve, "SurfaceProjected").HasValue)
                    {
                        metadataPathCount++;
                    }

                    if (MillingCurveMetadata.ReadDouble(curve, "CutZ").HasValue)
                    {
                        cutZPathCount++;
                    }

                    // A missing FeedScale is treated as 1.0. A path is counted only when the scale
                    // differs from 1 by more than 1e-9, so an explicit 1.0 counts as metadata but
                    // not as feed-scaled. DepthScale below follows the same rule.
                    if (Math.Abs((MillingCurveMetadata.ReadDouble(curve, "FeedScale") ?? 1.0) - 1.0) > 1e-9)
                    {
                        feedScaledPathCount++;
                    }

                    if (Math.Abs((MillingCurveMetadata.ReadDouble(curve, "DepthScale") ?? 1.0) - 1.0) > 1e-9)
                    {
                        depthScaledPathCount++;
                    }

                    // ReadBool returns a nullable value, so only a stored true counts; a stored
                    // false and a missing key both do not.
                    if (MillingCurveMetadata.ReadBool(curve, "SurfaceProjected") == true)
                    {
                        surfaceProjectedPathCount++;
                    }

                    // The tallies above run before writing, so a curve that throws inside
                    // AddToolpath still adds to the metadata counts while also being counted as
                    // failed. Its length is added only after a successful write.
                    writer.AddToolpath(curve, tolerance);
                    generatedCount++;
                    generatedLength += curve.GetLength();
                }
                catch (Exception exception)
                {
                    failedCount++;
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Warning,
                        "Skipped failed milling toolpath: " + exception.Message);
                }
            }

            // The lines are collected once after the loop, and the same list feeds both the stream
            // and the G-code block output.
            var appendedLines = writer.GetGCodeLines();
            foreach (var line in appendedLines)
            {
                duplicate.GCode.AppendLine(line);
            }

            DA.SetData(0, new GH_GCodeSettings(duplicate));
            // The block output holds only this component's lines, joined with the platform
            // newline.
            DA.SetData(1, string.Join(Environment.NewLine, appendedLines));
            // The position is read from the duplicate after writing, so it reflects wherever the
            // appended moves left it.
            DA.SetData(2,
                $"Toolpaths Supplied: {curves.Count}\n" +
                $"Toolpaths Appended: {generatedCount}\n" +
                $"Skipped Invalid/Short: {skippedCount}\n" +
                $"Failed: {failedCount}\n" +
                $"Appended Length: {generatedLength:0.###}\n" +
                $"Appended GCode Lines: {appendedLines.Count}\n" +
                $"Metadata Paths: {metadataPathCount}\n" +
                $"CutZ Paths: {cutZPathCount}\n" +
                $"Feed-Scaled Paths: {feedScaledPathCount}\n" +
                $"Depth-Scaled Paths: {depthScaledPathCount}\n" +
                $"Surface-Projected Paths: {surfaceProjectedPathCount}\n" +
                $"Current Position: X{duplicate.CurrentPosition.X:0.###}, Y{duplicate.CurrentPosition.Y:0.###}, Z{duplicate.CurrentPosition.Z:0.###}");
        }

        public override Guid ComponentGuid =>
            new Guid("F2D12C73-0C27-4DFB-8A7D-E5BD32EE0B49");

        protected override System.Drawing.Bitmap Icon =>
            IconLoader.Load("AppendMillingIcon.png");
    }
}
