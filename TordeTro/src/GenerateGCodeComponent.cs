/*
 * Takes a G-code settings stream and a list of toolpath curves, duplicates the settings, and picks
 * a process-specific writer by the settings' runtime type. Each valid curve goes to that writer
 * with the document's absolute tolerance. The writer's collected lines are appended once, after
 * the loop, to the duplicate's builder. The component outputs the updated settings, the full
 * G-code text and a summary of counts and total length. All appending is done on the result of
 * Duplicate rather than on the incoming goo's value.
 */
using Grasshopper.Kernel;
using TordeTro.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Rhino.Geometry;

namespace TordeTro
{
    public class GenerateGCodeComponent : GH_Component
    {
        public GenerateGCodeComponent() : base("Generate GCode", "GenGCode", "Generates G-code from settings and toolpaths.", "TordeTro", "01 Stream") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads these inputs by index (settings at 0, curves at 1), so
            // reordering them here needs matching changes there.
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "Stream", "G-code settings", GH_ParamAccess.item);
            pManager.AddCurveParameter("Toolpaths", "TP", "Toolpath curves", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0 to 2 match the three SetData calls at the end of SolveInstance.
            pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated G-code settings", GH_ParamAccess.item);
            pManager.AddTextParameter("GCode", "GCode", "The generated G-code", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable G-code generation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings wrappedSettings = null;
            List<Curve> curves = new List<Curve>();

            // The || short-circuits, so the curve list is not read when the settings input fails,
            // and nothing is output either way.
            if (!DA.GetData(0, ref wrappedSettings) || !DA.GetDataList(1, curves))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get inputs");
                return;
            }

            // Value?.Duplicate yields null when the goo wraps nothing; that case, like an empty
            // curve list, falls into the invalid-input branch.
            var gCodeSettings = wrappedSettings.Value?.Duplicate();
            if (gCodeSettings == null || curves == null || curves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid inputs");
                return;
            }

            // A null builder is replaced so the ToString and AppendLine calls below cannot fail on
            // it.
            if (gCodeSettings.GCode == null)
                gCodeSettings.GCode = new StringBuilder();

            // The header is written only when the builder is empty or whitespace, so a stream that
            // already holds commands from upstream is extended rather than re-initialised.
            if (string.IsNullOrWhiteSpace(gCodeSettings.GCode.ToString()))
                gCodeSettings.InitializeGCodeStream();

            // Settings subclasses not listed in CreateWriter give null here and stop the solve
            // with an error.
            BaseGCodeWriter gCodeWriter = CreateWriter(gCodeSettings);
            if (gCodeWriter == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unsupported GCodeSettings type");
                return;
            }

            // Falls back to 0.01 when no Rhino document is active.
            double modelTolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            int generatedCount = 0;
            int skippedCount = 0;
            int failedCount = 0;
            double totalLength = 0.0;

            foreach (var curve in curves)
            {
                // Null or invalid curves count as skipped; "failed" is kept for curves where the
                // writer threw.
                if (curve == null || !curve.IsValid)
                {
                    skippedCount++;
                    continue;
                }

                try
                {
                    // The generated count and length are updated only after AddToolpath returns,
                    // so a curve that throws adds only to failedCount.
                    gCodeWriter.AddToolpath(curve, modelTolerance);
                    generatedCount++;
                    totalLength += curve.GetLength();
                }
                catch (Exception ex)
                {
                    failedCount++;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Skipped failed toolpath: " + ex.Message);
                }
            }

            // The writer accumulates lines across every AddToolpath call, so they are read once
            // here and land after any header or earlier content.
            var toolpathGCode = gCodeWriter.GetGCodeLines();
            foreach (string line in toolpathGCode)
                gCodeSettings.GCode.AppendLine(line);

            // Any Unix platform ID is treated the same as MacOSX by this check.
            bool isMac = System.Environment.OSVersion.Platform == System.PlatformID.MacOSX || System.Environment.OSVersion.Platform == System.PlatformID.Unix;
            string gcode = gCodeSettings.GCode.ToString();
            // This only warns, for text over 50,000 characters or ending in an ellipsis; the
            // output itself is unchanged.
            if (isMac && (gcode.Length > 50000 || gcode.EndsWith("...") || gcode.EndsWith("…")))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "GCode output may be truncated in Grasshopper panels on macOS. Use ExportGCode for safe saving.");
            }

            DA.SetData(0, new GH_GCodeSettings(gCodeSettings));
            DA.SetData(1, gcode);
            // Supplied counts every list entry, so it equals generated + skipped + failed; for
            // example 5 curves with one null and one throwing give 5, 3, 1, 1.
            DA.SetData(2, BuildSummary(gCodeSettings, curves.Count, generatedCount, skippedCount, failedCount, totalLength, gcode));
        }

        private static string BuildSummary(
            BaseGCodeSettings settings,
            int suppliedCount,
            int generatedCount,
            int skippedCount,
            int failedCount,
            double totalLength,
            string gcode)
        {
            // Splitting on both CR and LF with empties removed counts a CRLF pair once and ignores
            // blank lines; "G21\r\n\r\nG90\r\n" gives 2.
            var lineCount = string.IsNullOrEmpty(gcode) ? 0 : gcode.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            return $"Process: {GetProcessName(settings)}\n" +
                   $"Toolpaths Supplied: {suppliedCount}\n" +
                   $"Toolpaths Generated: {generatedCount}\n" +
                   $"Skipped Invalid: {skippedCount}\n" +
                   $"Failed: {failedCount}\n" +
                   $"Total Toolpath Length: {totalLength:0.###}\n" +
                   $"GCode Lines: {lineCount}";
        }

        /// <summary>
        /// Unlisted subclasses are labelled by their class name and a null settings object by
        /// "Unknown".
        /// </summary>
        private static string GetProcessName(BaseGCodeSettings settings)
            => settings switch
            {
                MillingGCodeSettings => "Milling",
                PrintingGCodeSettings => "FDM",
                DragKnifeGCodeSettings => "Drag Knife",
                TangentialKnifeGCodeSettings => "Tangential Knife",
                LaserCuttingGCodeSettings => "Laser",
                WaterjetGCodeSettings => "Waterjet",
                _ => settings?.GetType().Name ?? "Unknown"
            };

        /// <summary>
        /// Each case builds the writer that matches the settings subclass; the default yields null,
        /// which SolveInstance checks.
        /// </summary>
        private BaseGCodeWriter CreateWriter(BaseGCodeSettings gCodeSettings) => gCodeSettings switch
        {
            MillingGCodeSettings milling => new MillingGCodeWriter(milling),
            PrintingGCodeSettings printing => new PrintingGCodeWriter(printing),
            DragKnifeGCodeSettings dragKnife => new DragKnifeGCodeWriter(dragKnife),
            TangentialKnifeGCodeSettings tangential => new TangentialKnifeGCodeWriter(tangential),
            LaserCuttingGCodeSettings laser => new LaserGCodeWriter(laser),
            WaterjetGCodeSettings waterjet => new WaterjetGCodeWriter(waterjet),
            _ => null!
        };

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("GenerateGCodeIcon.png");

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("dbf0868c-8b84-4d99-9c73-0775c79ef6ea");
    }
}
