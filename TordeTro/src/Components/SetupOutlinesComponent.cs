/*
 * Projects a list of clustered region meshes onto one setup plane and reports their outlines both
 * per region and combined. SolveInstance hands the meshes, direction, minimum boundary length and
 * tolerance to RegionOutlineProjector.ProjectRegionMeshes. It then passes the per-region results
 * to CombineProjectedRegions, which returns the unioned outlines and the total area. Per-region
 * outputs are written in the projector's order, so index i in Outlines, Largest Outlines and
 * Region Areas describes the same region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;

namespace TordeTro.Components
{
    /// <summary>
    /// Component that projects clustered setup regions onto the setup plane.
    /// Pairs with the analysis + clustering pipeline before toolpath generation.
    /// </summary>
    public class SetupOutlinesComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public SetupOutlinesComponent()
            : base(
                "Extract Setup Outlines",
                "SetupOut",
                "Project clustered setup-region meshes onto the setup plane to create milling outlines.",
                "TordeTro",
                "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Region Meshes", "RM", "Clustered setup-region meshes, typically from Cluster Face Regions.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Setup Direction", "D", "Setup/tool direction used to anchor the outline plane.", GH_ParamAccess.item, Vector3d.ZAxis);
            pManager.AddNumberParameter("Min Boundary Length", "L", "Discard projected boundaries shorter than this length.", GH_ParamAccess.item, 0.0);
            // This default is read from the active document when the input is registered, so a
            // document opened later with another tolerance does not change it; 0.01 applies when
            // no document is open.
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance used to join and combine projected curves.", GH_ParamAccess.item, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Setup Plane", "P", "Projection plane anchored at the maximum extent along the setup direction.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outlines", "O", "Projected setup outlines grouped by region.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Largest Outlines", "LO", "Largest projected outline per region.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Combined Outlines", "CO", "Boolean-unioned setup outlines across all regions.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Region Areas", "RA", "Projected area per region.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Combined Area", "CA", "Total combined projected outline area.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var regionMeshes = new List<Mesh>();
            Vector3d setupDirection = Vector3d.ZAxis;
            double minBoundaryLength = 0.0;
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            // A failed read on any input returns before anything is output, leaving all six
            // outputs empty.
            if (!DA.GetDataList(0, regionMeshes)) return;
            if (!DA.GetData(1, ref setupDirection)) return;
            if (!DA.GetData(2, ref minBoundaryLength)) return;
            if (!DA.GetData(3, ref tolerance)) return;

            // An empty list raises a warning rather than an error, and nothing is output.
            if (regionMeshes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No region meshes supplied.");
                return;
            }

            try
            {
                // The same tolerance is used here and in the union below, and the plane returned
                // through setupPlane becomes the Setup Plane output.
                var projected = RegionOutlineProjector.ProjectRegionMeshes(
                    regionMeshes,
                    setupDirection,
                    anchorToMaximum: true,
                    minimumBoundaryLength: minBoundaryLength,
                    tolerance: tolerance,
                    projectionPlane: out var setupPlane);

                // The union is built from the projected results, not from the input meshes, and
                // reports the total area through combinedArea.
                var combined = RegionOutlineProjector.CombineProjectedRegions(projected, tolerance, out double combinedArea);

                var setupOutlines = new GH_Structure<GH_Curve>();
                var largestOutlines = new List<Curve>(projected.Count);
                var regionAreas = new List<double>(projected.Count);

                for (int i = 0; i < projected.Count; i++)
                {
                    var region = projected[i];
                    // Branch {i} holds every curve of region i; with three regions, the tree has
                    // branches {0}, {1} and {2}, aligned with entries 0 to 2 of the two lists.
                    var path = new GH_Path(i);

                    largestOutlines.Add(region.LargestCurve);
                    regionAreas.Add(region.Area);

                    foreach (var curve in region.Curves)
                        setupOutlines.Append(new GH_Curve(curve), path);
                }

                DA.SetData(0, setupPlane);
                DA.SetDataTree(1, setupOutlines);
                DA.SetDataList(2, largestOutlines);
                DA.SetDataList(3, combined);
                DA.SetDataList(4, regionAreas);
                DA.SetData(5, combinedArea);
            }
            catch (Exception ex)
            {
                // Any exception from projection or combining is shown as an error, and no outputs
                // are set.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Grasshopper keys saved definitions to this GUID, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8C428A55-9836-4A57-B9C7-942CA1C32E07");
    }
}
