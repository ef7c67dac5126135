/*
 * Adds lead-in and lead-out moves to each input toolpath through LeadInOutHelper and, when a
 * G-code stream is connected, writes the results into a copy of that stream. Boundaries and
 * Clearance switch the helper to its clearance-checking overload; otherwise only the curve and
 * options are passed. A writer matched to the stream's settings type converts every output curve,
 * its lines are appended to the copy, and the text becomes the preview.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro;
using TordeTro.Helpers;
using TordeTro.Parameters;
using Newtonsoft.Json;
using System.IO;



namespace TordeTro.Components
{
    public class LeadInOutInjector : GH_Component
    {
        public LeadInOutInjector()
            : base("Lead-In/Out Injector", "LeadIO",
                   "Adds lead-in and lead-out segments to toolpaths; can also write them to a G-code stream.",
                   "TordeTro", "Milling")
        { }

        /// <summary>
        /// Secondary exposure places the component in the second group of its tab.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "Toolpath curves (XY-planar recommended)", GH_ParamAccess.list);
            p.AddParameter(new Param_LeadOptions(), "Lead Options", "Lead", "Lead-in/out options", GH_ParamAccess.item);
            p.AddParameter(new Param_GCodeSettings(), "GCode Stream", "Stream", "Optional stream to write appended paths into", GH_ParamAccess.item);
            // Stream, Boundaries and Clearance are optional, so only Toolpaths and Lead Options
            // must be supplied.
            p[2].Optional = true;
            p.AddCurveParameter("Boundaries", "B", "Optional part boundaries for lead clearance checks (planar)", GH_ParamAccess.list);
            p[3].Optional = true;
            p.AddNumberParameter("Clearance", "Cl", "Offset clearance to keep outside boundaries (units)", GH_ParamAccess.item, 0.0);
            p[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("With Leads", "C", "Curves with lead-in/out segments added", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated G-code stream (if provided)", GH_ParamAccess.item);
            p.AddTextParameter("GCode", "G", "G-code preview (may be truncated on macOS panels)", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            GH_LeadOptions optionsGH = null;
            GH_GCodeSettings streamGH = null;
            var boundaries = new List<Curve>();
            double clearance = 0.0;
            // Without toolpaths or lead options the solve ends with no output set.
            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetData(1, ref optionsGH)) return;
            DA.GetData(2, ref streamGH);
            DA.GetDataList(3, boundaries);
            DA.GetData(4, ref clearance);

            // An options goo holding no value falls back to default LeadInOutOptions.
            var options = optionsGH?.Value ?? new LeadInOutOptions();
            var result = new List<Curve>();
            // The document's absolute tolerance, or 0.01 with no active document, is used for the
            // clearance checks and by the G-code writer.
            var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            foreach (var crv in curves)
            {
                if (crv == null) continue;
                // The clearance overload is used only when at least one boundary exists and
                // Clearance is positive; zero or negative clearance ignores the boundaries. Each
                // call may return several curves, all kept in order.
                var built = (boundaries != null && boundaries.Count > 0 && clearance > 0.0)
                    ? LeadInOutHelper.BuildWithLeads(crv, options, boundaries, clearance, tol)
                    : LeadInOutHelper.BuildWithLeads(crv, options);
                result.AddRange(built);
            }

            DA.SetDataList(0, result);

            string gcodePreview = string.Empty;
            if (streamGH?.Value != null)
            {
                // A copy is written, so that solving again does not append to the upstream stream.
                var s = streamGH.Value.Duplicate();
                // An unrecognized settings type leaves Updated Stream unset and only reports an
                // error.
                var writer = CreateWriter(s);
                if (writer == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unsupported G-code stream type for writing.");
                }
                else
                {
                    // Every output curve, leads included, goes to the writer in order with the
                    // same tolerance before its lines are read.
                    foreach (var crv in result) writer.AddToolpath(crv, tol);
                    var lines = writer.GetGCodeLines();
                    // New lines are appended to the copy's existing G-code, not written in place
                    // of it.
                    foreach (var ln in lines) s.GCode.AppendLine(ln);
                    var text = s.GCode.ToString();
                    // On macOS or Unix the preview is cut to its first 20000 characters plus a
                    // marker; the stream passed downstream keeps the full text.
                    if ((System.Environment.OSVersion.Platform == System.PlatformID.MacOSX ||
                         System.Environment.OSVersion.Platform == System.PlatformID.Unix) &&
                        text.Length > 20000)
                    {
                        text = text.Substring(0, 20000) + "\n... (truncated)";
                    }
                    gcodePreview = text;
                    DA.SetData(1, new GH_GCodeSettings(s));
                }
            }
            // The preview stays empty when no stream is given or no writer fits it.
            DA.SetData(2, gcodePreview);
        }

        /// <summary>
        /// Picks the writer by the concrete settings type, tested in this order; null means no
        /// writer fits.
        /// </summary>
        private BaseGCodeWriter CreateWriter(BaseGCodeSettings s)
        {
            if (s is MillingGCodeSettings millingGCodeSettings) return new MillingGCodeWriter(millingGCodeSettings);
            if (s is PrintingGCodeSettings printingGCodeSettings) return new PrintingGCodeWriter(printingGCodeSettings);
            if (s is DragKnifeGCodeSettings dragKnifeGCodeSettings) return new DragKnifeGCodeWriter(dragKnifeGCodeSettings);
            if (s is TangentialKnifeGCodeSettings tangentialKnifeGCodeSettings) return new TangentialKnifeGCodeWriter(tangentialKnifeGCodeSettings);
            if (s is LaserCuttingGCodeSettings laserCuttingGCodeSettings) return new LaserGCodeWriter(laserCuttingGCodeSettings);
            if (s is WaterjetGCodeSettings waterjetGCodeSettings) return new WaterjetGCodeWriter(waterjetGCodeSettings);
            return null;
        }

        public override Guid ComponentGuid => new Guid("C8BC2D73-86D0-4C5F-98C4-3C2C1D65D6F2");
        protected override System.Drawing.Bitmap Icon => null;
    }
}
