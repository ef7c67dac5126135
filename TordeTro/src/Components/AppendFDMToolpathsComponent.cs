/*
 * Appends curves to a copy of an FDM printing stream. SolveInstance accepts only
 * PrintingGCodeSettings and works on a duplicate rather than the connected settings object. It
 * passes the curves and the document tolerance to FDMPrintJobComposer.AppendToolpaths. The
 * composer's result supplies the appended G-code block, counts, length and failure messages, which
 * are turned into warnings and a summary text.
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
    public class AppendFDMToolpathsComponent : GH_Component
    {
        public AppendFDMToolpathsComponent()
          : base(
                "Append FDM Toolpaths",
                "AppendFDM",
                "Appends finalized FDM toolpaths to an existing printing stream without resetting its current G-code or extrusion state.",
                "TordeTro",
                "01 Stream")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddParameter(
                new Param_GCodeSettings(),
                "FDM Stream",
                "Stream",
                "Existing Printing/FDM stream to append to.",
                GH_ParamAccess.item);
            p.AddCurveParameter(
                "Toolpaths",
                "TP",
                "Finalized FDM toolpaths. Per-curve LayerHeight, LineWidth, SpeedScale, FlowScale, and FanPWM metadata is respected.",
                GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(
                new Param_GCodeSettings(),
                "Updated Stream",
                "Stream",
                "Duplicated FDM stream with the generated moves appended.",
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
            // An unreadable curve list ends the solve with no outputs set.
            if (!DA.GetDataList(1, curves)) return;

            // Settings of any other type fail the cast to null and are reported as an error.
            var sourceSettings = streamGoo?.Value as PrintingGCodeSettings;
            if (sourceSettings is null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Append FDM Toolpaths requires a Printing/FDM GCode Stream.");
                return;
            }

            // Duplicate returns the base settings type, so the cast is checked again before the
            // duplicate is handed to the composer.
            var duplicate = sourceSettings.Duplicate() as PrintingGCodeSettings;
            if (duplicate is null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Could not duplicate the connected FDM stream.");
                return;
            }

            // Without an active document, 0.01 is used as the model tolerance passed to the
            // composer.
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var result = FDMPrintJobComposer.AppendToolpaths(
                duplicate,
                curves,
                tolerance);

            // Failed toolpaths do not stop the solve. Each failure message becomes a warning, and
            // the duplicate is still output below.
            foreach (var message in result.FailureMessages)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Skipped failed FDM toolpath: " + message);
            }

            // The output wraps the duplicate the composer modified, not the original settings.
            DA.SetData(0, new GH_GCodeSettings(duplicate));
            DA.SetData(1, result.BlockText);
            // The last summary line reads "Yes" when UseRelativeExtrusion is false, and otherwise
            // states that relative extrusion is enabled.
            DA.SetData(2,
                $"Toolpaths Supplied: {curves.Count}\n" +
                $"Toolpaths Appended: {result.GeneratedCount}\n" +
                $"Skipped Invalid/Short: {result.SkippedCount}\n" +
                $"Failed: {result.FailedCount}\n" +
                $"Appended Length: {result.GeneratedLength:0.###}\n" +
                $"Appended GCode Lines: {result.Lines.Count}\n" +
                $"Absolute Extrusion Preserved: {(duplicate.UseRelativeExtrusion ? "Relative extrusion enabled" : "Yes")}");
        }

        public override Guid ComponentGuid =>
            new Guid("AAB6EE31-72DD-45C7-B5A0-D18E11813F5E");

        protected override System.Drawing.Bitmap Icon =>
            IconLoader.Load("GenerateGCodeIcon.png");
    }
}
