/*
 * Grasshopper component that turns closed setup outlines into offset milling boundaries and then
 * into depth passes along the setup plane's negative normal. SolveInstance reads the eight inputs
 * and maps the two integer options onto the builder's offset mode and corner style. It sends the
 * outlines through PlanarRegionToolpathBuilder.BuildOffsetContours and feeds that result into
 * BuildSteppedPasses. Each pass group becomes one branch of the toolpath tree. Any exception along
 * the way, including an unknown offset option, is reported as a component error instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using TordeTro.Analysis.Directionality.Services;

namespace TordeTro.Components
{
    public class GenerateSetupBoundaryToolpathsComponent : GH_Component
    {
        public GenerateSetupBoundaryToolpathsComponent()
          : base(
                "Generate Setup Boundary Toolpaths",
                "SetupPaths",
                "Turn setup outlines into offset milling boundaries with optional stepped depth passes.",
                "TordeTro",
                "Milling")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Registration order fixes the indices that SolveInstance reads with GetData, so inserting
        /// or reordering an input here means renumbering every read there.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Outlines", "O", "Closed setup outline curves, typically from Extract Setup Outlines.", GH_ParamAccess.list);
            p.AddPlaneParameter("Setup Plane", "P", "Setup plane whose negative normal defines cut direction.", GH_ParamAccess.item, Plane.WorldXY);
            p.AddNumberParameter("Tool Diameter", "TD", "Tool diameter used for inside/center/outside offsetting.", GH_ParamAccess.item, 6.0);
            p.AddIntegerParameter("Offset Option", "O", "Offset option: 0 = Inside, 1 = Centered, 2 = Outside.", GH_ParamAccess.item, 2);
            p.AddIntegerParameter("Corner Style", "CS", "Corner style: 0 = Sharp, 1 = Round.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Tolerance", "T", "Tolerance used for boolean unions and offsets.", GH_ParamAccess.item, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01);
            p.AddNumberParameter("Cut Depth", "CD", "Total cut depth along the negative setup normal.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Stepdown", "SD", "Depth increment between passes. If 0, a single full-depth pass is generated.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Offset Outlines", "OO", "Offset setup outlines before depth stepping.", GH_ParamAccess.list);
            p.AddCurveParameter("Toolpaths", "TP", "Setup boundary toolpaths grouped by depth pass.", GH_ParamAccess.tree);
            p.AddNumberParameter("Pass Depths", "D", "Positive depth values for each pass.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var outlines = new List<Curve>();
            var plane = Plane.WorldXY;
            double toolDiameter = 6.0;
            int offsetOption = 2;
            int cornerStyle = 0;
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            double cutDepth = 0.0;
            double stepdown = 0.0;

            // Each read returns early when its input cannot be obtained, leaving every output
            // empty for this solve; the locals above only seed values before the reads.
            if (!DA.GetDataList(0, outlines)) return;
            if (!DA.GetData(1, ref plane)) return;
            if (!DA.GetData(2, ref toolDiameter)) return;
            if (!DA.GetData(3, ref offsetOption)) return;
            if (!DA.GetData(4, ref cornerStyle)) return;
            if (!DA.GetData(5, ref tolerance)) return;
            if (!DA.GetData(6, ref cutDepth)) return;
            if (!DA.GetData(7, ref stepdown)) return;

            // An empty list is a warning rather than an error, and the builder is never called.
            if (outlines.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No setup outlines supplied.");
                return;
            }

            try
            {
                // Any value outside 0 to 2 throws here, and the catch below turns it into an error
                // message on the component.
                PlanarRegionOffsetMode mode = offsetOption switch
                {
                    0 => PlanarRegionOffsetMode.Inside,
                    1 => PlanarRegionOffsetMode.Centered,
                    2 => PlanarRegionOffsetMode.Outside,
                    _ => throw new ArgumentOutOfRangeException(nameof(offsetOption), "Offset option must be 0, 1, or 2.")
                };

                // Unlike the offset option, every corner style other than 1, including negative
                // numbers, falls back to Sharp instead of failing.
                var offsetStyle = cornerStyle == 1 ? CurveOffsetCornerStyle.Round : CurveOffsetCornerStyle.Sharp;

                var offsetOutlines = PlanarRegionToolpathBuilder.BuildOffsetContours(
                    outlines,
                    plane,
                    mode,
                    toolDiameter,
                    tolerance,
                    offsetStyle);

                // The direction is the reversed plane normal, so with the default WorldXY plane
                // the passes go toward negative Z; passDepths is filled by the builder alongside
                // the groups.
                var passGroups = PlanarRegionToolpathBuilder.BuildSteppedPasses(
                    offsetOutlines,
                    -plane.Normal,
                    cutDepth,
                    stepdown,
                    out var passDepths);

                // Pass group i goes to branch {i}, so the first group returned is branch {0}, the
                // second {1}, and so on.
                var tree = new GH_Structure<GH_Curve>();
                for (int i = 0; i < passGroups.Count; i++)
                {
                    var path = new GH_Path(i);
                    foreach (var curve in passGroups[i])
                    {
                        tree.Append(new GH_Curve(curve), path);
                    }
                }

                // Outputs are set only after every step has succeeded, so a failure part way
                // through leaves all three outputs empty.
                DA.SetDataList(0, offsetOutlines);
                DA.SetDataTree(1, tree);
                DA.SetDataList(2, passDepths);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E1143879-AE4B-4E73-ABCA-8B857B9204EC");
        protected override Bitmap Icon => null;
    }
}
