/*
 * Turns clustered region meshes into support footprints on a build plane, handing projection and
 * merging to RegionOutlineProjector. The first call projects each mesh and returns the plane, and
 * its result feeds the second call, which unions the regions and reports the combined area. The
 * loop then spreads each projected region into a tree branch of curves, a largest curve and an
 * area, all keyed by the region's index in the projected list. Any exception from these steps is
 * shown as an error message on the component.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class SupportFootprintsComponent : GH_Component
    {
        public SupportFootprintsComponent()
            : base("Find Support Footprints", "SupportFeet",
                "Project clustered support-region meshes onto the build plane to create support footprints.",
                "TordeTro", "FDM")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddMeshParameter("Region Meshes", "RM", "Clustered support-region meshes, typically from Cluster Face Regions.", GH_ParamAccess.list);
            p.AddVectorParameter("Build Direction", "D", "Build direction used to anchor the footprint plane.", GH_ParamAccess.item, Vector3d.ZAxis);
            p.AddNumberParameter("Min Boundary Length", "L", "Discard projected boundaries shorter than this length.", GH_ParamAccess.item, 0.0);
            // The tolerance default comes from the active document when one is open, otherwise
            // 0.01.
            p.AddNumberParameter("Tolerance", "T", "Tolerance used to join and combine projected curves.", GH_ParamAccess.item, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddPlaneParameter("Build Plane", "P", "Projection plane anchored at the minimum extent along the build direction.", GH_ParamAccess.item);
            p.AddCurveParameter("Footprints", "F", "Projected support footprints grouped by region.", GH_ParamAccess.tree);
            p.AddCurveParameter("Largest Footprints", "LF", "Largest projected footprint per region.", GH_ParamAccess.list);
            p.AddCurveParameter("Combined Footprints", "CF", "Boolean-unioned support footprints across all regions.", GH_ParamAccess.list);
            p.AddNumberParameter("Region Areas", "RA", "Projected area per region.", GH_ParamAccess.list);
            p.AddNumberParameter("Combined Area", "CA", "Total combined projected footprint area.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var regionMeshes = new List<Mesh>();
            var buildDirection = Vector3d.ZAxis;
            double minBoundaryLength = 0d;
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            // Any input that cannot be read stops the solve with no outputs set.
            if (!DA.GetDataList(0, regionMeshes)) return;
            if (!DA.GetData(1, ref buildDirection)) return;
            if (!DA.GetData(2, ref minBoundaryLength)) return;
            if (!DA.GetData(3, ref tolerance)) return;

            // An empty list gets an explicit warning because the required input can still be
            // satisfied by an empty list.
            if (regionMeshes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No region meshes supplied.");
                return;
            }

            try
            {
                var projected = RegionOutlineProjector.ProjectRegionMeshes(
                    regionMeshes,
                    buildDirection,
                    false,
                    minBoundaryLength,
                    tolerance,
                    out Plane buildPlane);

                var combined = RegionOutlineProjector.CombineProjectedRegions(
                    projected,
                    tolerance,
                    out double combinedArea);

                // Branch {i} holds every curve of projected region i, while the largest and areas
                // lists use the same index, so all three outputs line up region by region.
                var footprintTree = new GH_Structure<GH_Curve>();
                var largest = new List<Curve>(projected.Count);
                var areas = new List<double>(projected.Count);

                for (int i = 0; i < projected.Count; i++)
                {
                    DirectionalProjectedRegion region = projected[i];
                    GH_Path path = new GH_Path(i);
                    largest.Add(region.LargestCurve);
                    areas.Add(region.Area);
                    foreach (Curve curve in region.Curves)
                    {
                        footprintTree.Append(new GH_Curve(curve), path);
                    }
                }

                DA.SetData(0, buildPlane);
                DA.SetDataTree(1, footprintTree);
                DA.SetDataList(2, largest);
                DA.SetDataList(3, combined);
                DA.SetDataList(4, areas);
                DA.SetData(5, combinedArea);
            }
            catch (Exception ex)
            {
                // Only the message is shown and no outputs are set, so downstream components see
                // no data for this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        public override Guid ComponentGuid
            => new Guid("818B3BF4-4D41-45A5-BC2B-2A3EB50E465A");

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("FootPrintC.png");
    }
}
