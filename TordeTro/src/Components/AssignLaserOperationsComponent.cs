/*
 * Grasshopper component that copies each valid input curve and tags the copy with laser data:
 * operation type, pass index, power and speed scales, plus optional layer, color and line-weight
 * export styling, all via LaserCurveMetadata. SolveInstance reads all nine inputs, normalizes
 * blank or out-of-range values, annotates the copies, then reads each copy's resolved layer name
 * back. It outputs the copies, their layers in the same order, and a text summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class AssignLaserOperationsComponent : GH_Component
    {
        public AssignLaserOperationsComponent() : base(
            "Assign Laser Operations",
            "LaserOps",
            "Annotate laser curves with operation, layer, color, lineweight, and G-code metadata so the same preparation can feed DXF or laser G-code.",
            "TordeTro",
            "Laser")
        {
        }

        /// <summary>
        /// Places the component in the secondary group of its ribbon panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// SolveInstance reads these inputs by position 0–8, so reordering or inserting parameters
        /// here means updating those indices too.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Curves to annotate for laser export or laser G-code.", GH_ParamAccess.list);
            p.AddTextParameter("Operation Type", "Op", "Operation label such as Contour, Score, Hatch, Raster, Mark, or Engrave.", GH_ParamAccess.item, "Contour");
            p.AddTextParameter("Layer Name", "L", "Optional explicit export layer name. If empty, a layer is derived from the operation type.", GH_ParamAccess.item, string.Empty);
            p.AddColourParameter("Color", "Col", "Optional color used for DXF export styling. Defaults are derived from the operation type.", GH_ParamAccess.item, Color.Red);
            p.AddBooleanParameter("Apply Color", "AC", "Apply the Color input as explicit export metadata. If false, DXF export falls back to operation-based defaults.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Line Weight (mm)", "W", "Optional explicit plot/line weight in mm for DXF export. Set 0 to leave unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Power Scale", "Ps", "Per-curve laser power scale for the G-code path.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Speed Scale", "Vs", "Per-curve laser speed scale for the G-code path.", GH_ParamAccess.item, 1.0);
            p.AddIntegerParameter("Pass Index", "PI", "Optional pass index metadata. Use 0 for a single pass or unknown pass.", GH_ParamAccess.item, 0);
        }

        /// <summary>
        /// Output positions 0–2 match the SetData calls at the end of SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Annotated Curves", "A", "Curves annotated with shared laser operation and export metadata.", GH_ParamAccess.list);
            p.AddTextParameter("Resolved Layers", "RL", "Resolved export layer name for each curve.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable annotation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            string operation = "Contour";
            string layerName = string.Empty;
            Color color = Color.Red;
            bool applyColor = true;
            double lineWeight = 0.0;
            double powerScale = 1.0;
            double speedScale = 1.0;
            int passIndex = 0;

            // If any input fails to resolve, the method returns before setting any output.
            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetData(1, ref operation)) return;
            if (!DA.GetData(2, ref layerName)) return;
            if (!DA.GetData(3, ref color)) return;
            if (!DA.GetData(4, ref applyColor)) return;
            if (!DA.GetData(5, ref lineWeight)) return;
            if (!DA.GetData(6, ref powerScale)) return;
            if (!DA.GetData(7, ref speedScale)) return;
            if (!DA.GetData(8, ref passIndex)) return;

            var annotated = new List<Curve>(curves.Count);
            var layers = new List<string>(curves.Count);
            int count = 0;

            foreach (var curve in curves)
            {
                // Null or invalid curves are dropped, so the outputs can be shorter than the input
                // list; layers stays aligned with annotated, not with the original curves.
                if (curve == null || !curve.IsValid)
                    continue;

                // Annotating a duplicate leaves the upstream input curves untouched.
                var duplicate = curve.DuplicateCurve();
                // A blank operation becomes "Contour" and a negative pass index is clamped, e.g.
                // -2 becomes 0. Power and speed scales pass through unchanged.
                LaserCurveMetadata.Annotate(
                    duplicate,
                    string.IsNullOrWhiteSpace(operation) ? "Contour" : operation.Trim(),
                    Math.Max(0, passIndex),
                    powerScale,
                    speedScale);
                // Unset choices are passed as null: a blank layer name, Apply Color false, or a
                // line weight of 0 or less (e.g. 0.25 stays 0.25, -1 becomes null).
                LaserCurveMetadata.AnnotateExportStyle(
                    duplicate,
                    string.IsNullOrWhiteSpace(layerName) ? null : layerName.Trim(),
                    applyColor ? color : (Color?)null,
                    lineWeight > 0.0 ? lineWeight : (double?)null);

                annotated.Add(duplicate);
                // Read back after both annotation calls so the listed layer reflects the final
                // metadata on the copy, with "Laser" supplied as the fallback argument.
                layers.Add(LaserCurveMetadata.GetEffectiveLayerName(duplicate, "Laser"));
                count++;
            }

            // Uses the same blank-to-default rules as the annotation calls so the summary matches
            // what was written. Scales use format 0.###, e.g. 1.23456 prints as 1.235.
            string summary =
                $"Annotated {count} curve(s)\n" +
                $"Operation: {(string.IsNullOrWhiteSpace(operation) ? "Contour" : operation.Trim())}\n" +
                $"Layer: {(string.IsNullOrWhiteSpace(layerName) ? "(derived from operation)" : layerName.Trim())}\n" +
                $"Color: {(applyColor ? color.Name : "(derived from operation)")}\n" +
                $"Power Scale: {powerScale:0.###}\n" +
                $"Speed Scale: {speedScale:0.###}\n" +
                $"Pass Index: {Math.Max(0, passIndex)}";

            DA.SetDataList(0, annotated);
            DA.SetDataList(1, layers);
            DA.SetData(2, summary);
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("0A37A872-D4CD-4B83-90A8-8C442C42BB3D");

        protected override System.Drawing.Bitmap Icon =>
            IconLoader.Load("AssignLaserOpsIcon.png");
    }
}
