/*
 * Grasshopper component that grows closed support footprints into pad boundaries and fills them
 * with inward perimeter loops. PlanarRegionToolpathBuilder.OffsetRegionLoops first offsets the
 * footprints outward by the expansion distance with round corners. BuildPerimeterPasses then takes
 * those pad boundaries with the line width, perimeter count and optional seam point, and also
 * hands back the core boundaries left inside. Perimeter groups become tree branches, and the pad
 * area is summed from the same boundaries with holes subtracted. Errors from either builder call
 * are caught and shown on the component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using TordeTro.Analysis.Directionality.Services;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class GenerateSupportPadToolpathsComponent : GH_Component
    {
        public GenerateSupportPadToolpathsComponent()
          : base(
                "Generate Support Pad Toolpaths",
                "SupportPads",
                "Turn support footprints into expanded pad boundaries and inward perimeter toolpaths.",
                "TordeTro",
                "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Footprints", "F", "Closed support footprint curves, typically from Find Support Footprints.", GH_ParamAccess.list);
            p.AddPlaneParameter("Build Plane", "P", "Build plane used for offsetting and seam placement.", GH_ParamAccess.item, Plane.WorldXY);
            p.AddNumberParameter("Expansion", "E", "Outward pad expansion distance.", GH_ParamAccess.item, 0.6);
            p.AddNumberParameter("Line Width", "W", "Support extrusion line width.", GH_ParamAccess.item, 0.45);
            p.AddIntegerParameter("Perimeter Count", "N", "Number of inward perimeter passes to generate.", GH_ParamAccess.item, 3);
            p.AddNumberParameter("Tolerance", "T", "Tolerance used for boolean unions and offsets.", GH_ParamAccess.item, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01);
            p.AddPointParameter("Seam Point", "S", "Optional seam anchor for closed-loop starts.", GH_ParamAccess.item);
            // Marking the seam input optional lets the component solve without it; GetData then
            // returns false and the seam stays Point3d.Unset.
            p[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Pad Boundaries", "B", "Expanded support pad boundaries.", GH_ParamAccess.list);
            p.AddCurveParameter("Perimeters", "P", "Support perimeter toolpaths grouped from outer to inner.", GH_ParamAccess.tree);
            p.AddCurveParameter("Core Boundaries", "C", "Innermost remaining boundaries after perimeter generation.", GH_ParamAccess.list);
            p.AddNumberParameter("Pad Area", "A", "Total area of the expanded support pads.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var footprints = new List<Curve>();
            var plane = Plane.WorldXY;
            double expansion = 0.6;
            double lineWidth = 0.45;
            int count = 3;
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var seedPoint = Point3d.Unset;
            var hasSeedPoint = false;

            if (!DA.GetDataList(0, footprints)) return;
            if (!DA.GetData(1, ref plane)) return;
            if (!DA.GetData(2, ref expansion)) return;
            if (!DA.GetData(3, ref lineWidth)) return;
            if (!DA.GetData(4, ref count)) return;
            if (!DA.GetData(5, ref tolerance)) return;
            // Unlike the other reads this one does not return on failure; its result goes to the
            // builder as hasSeedPoint, so the builder is told explicitly whether seedPoint holds a
            // real point.
            hasSeedPoint = DA.GetData(6, ref seedPoint);

            // An empty list is only a warning, and neither builder call runs.
            if (footprints.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No support footprints supplied.");
                return;
            }

            try
            {
                var padBoundaries = PlanarRegionToolpathBuilder.OffsetRegionLoops(
                    footprints,
                    plane,
                    expansion,
                    tolerance,
                    CurveOffsetCornerStyle.Round);

                // The perimeters are built from padBoundaries rather than the raw footprints, so
                // they are laid inside the expanded pads; the same round corner style is used as
                // for the expansion.
                var perimeters = PlanarRegionToolpathBuilder.BuildPerimeterPasses(
                    padBoundaries,
                    plane,
                    lineWidth,
                    count,
                    tolerance,
                    CurveOffsetCornerStyle.Round,
                    seedPoint,
                    hasSeedPoint,
                    out var coreBoundaries);

                var tree = new GH_Structure<GH_Curve>();
                // Group i goes to branch {i}, so branch order mirrors the order of the list the
                // builder returned.
                for (int i = 0; i < perimeters.Count; i++)
                {
                    var path = new GH_Path(i);
                    foreach (var curve in perimeters[i])
                    {
                        tree.Append(new GH_Curve(curve), path);
                    }
                }

                // For an outer pad of area 100 holding one hole of area 20, the outer loop has
                // nesting depth 0 and adds 100, the hole has depth 1 and subtracts 20, giving 80;
                // a loop of area 5 inside that hole would have depth 2 and add 5 back.
                double totalArea = 0.0;
                foreach (var curve in padBoundaries)
                {
                    // Curves whose area cannot be computed are skipped rather than failing the
                    // solve; the absolute value keeps the winding from mattering, and a loop
                    // inside an odd number of other loops is a hole, whose area is taken away.
                    var amp = AreaMassProperties.Compute(curve);
                    // The nesting depth is computed for every curve, even one whose area comes
                    // back null, by comparing it against the whole padBoundaries list.
                    bool isHole = PlanarRegionToolpathBuilder.ComputeNestingDepth(curve, padBoundaries, plane, tolerance) % 2 == 1;
                    if (amp != null)
                        totalArea += isHole ? -Math.Abs(amp.Area) : Math.Abs(amp.Area);
                }

                DA.SetDataList(0, padBoundaries);
                DA.SetDataTree(1, tree);
                DA.SetDataList(2, coreBoundaries);
                DA.SetData(3, totalArea);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks files that already use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("79B67263-5D27-40EF-9DD1-6E9A54C3EACB");
        protected override Bitmap Icon => IconLoader.Load("RegionsA.png");
    }
}
