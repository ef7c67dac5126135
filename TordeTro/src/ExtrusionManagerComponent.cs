/*
 * Turns a list of curves into one G-code string. Each curve is flattened to a polyline using the
 * active document's tolerances. ExtrusionManager then appends one G1 line per segment to a shared
 * StringBuilder, with E set to segment length times layer height times nozzle diameter, divided by
 * the filament's cross-section area.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;

namespace TordeTro
{
    public class ExtrusionManagerComponent : GH_Component
    {
        public ExtrusionManagerComponent()
          : base("Extrusion Manager", "ExtrusionMgr", "Manages extrusion calculations for tool paths", "TordeTro", "FDM")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Tool Paths", "TP", "Tool paths for extrusion calculation", GH_ParamAccess.list);
            // Because these inputs have defaults, GetData still succeeds when they are
            // unconnected.
            pManager.AddNumberParameter("Filament Diameter", "FD", "Filament diameter for extrusion", GH_ParamAccess.item, 1.75);
            pManager.AddNumberParameter("Nozzle Diameter", "ND", "Nozzle diameter for extrusion", GH_ParamAccess.item, 0.4);
            pManager.AddNumberParameter("Layer Height", "LH", "Layer height for extrusion", GH_ParamAccess.item, 0.2);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("G-code", "G", "Generated G-code", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> toolPaths = new List<Curve>();
            double filamentDiameter = 1.75;
            double nozzleDiameter = 0.4;
            double layerHeight = 0.2;

            // A failed read returns before the output is set.
            if (!DA.GetDataList(0, toolPaths)) return;
            if (!DA.GetData(1, ref filamentDiameter)) return;
            if (!DA.GetData(2, ref nozzleDiameter)) return;
            if (!DA.GetData(3, ref layerHeight)) return;

            // One manager holds the three sizes for all curves; for a 10 mm segment with 0.2 layer
            // height, 0.4 nozzle and 1.75 filament, E = 0.8 / 2.405 ≈ 0.333.
            ExtrusionManager manager = new ExtrusionManager(filamentDiameter, nozzleDiameter, layerHeight);
            System.Text.StringBuilder gcode = new System.Text.StringBuilder();

            foreach (Curve curve in toolPaths)
            {
                // When the flattened curve cannot be read as a polyline, the exception ends the
                // solve with no output.
                Polyline polyline = manager.ConvertCurveToPolyline(curve);
                manager.PrepareGcodeData(polyline, gcode);
            }

            // Curves are appended in input order, so their moves appear in that order in the
            // single output string.
            DA.SetData(0, gcode.ToString());
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.ExtrusionManager.png";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("208f9447-2d12-4db0-bda8-2e01ab860f9a");
    }
}
