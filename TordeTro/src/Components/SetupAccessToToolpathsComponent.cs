/*
 * Chains tool-access analysis, region clustering, outline projection, contour offsetting and depth
 * stepping into one Grasshopper solve. SolveInstance reads every input and turns the geometry into
 * an analysis mesh. It scores the mesh faces against the setup direction, clusters the accessible
 * faces into region meshes and projects them onto one setup plane shared by all regions. Each
 * region's outlines are then offset and stepped separately, and the passes are merged into buckets
 * by depth, which requires every region to report the same pass depths. Outputs are set only after
 * the whole chain succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using TordeTro.Analysis.Directionality;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Composite setup-flow component: runs tool-access analysis,
    /// clusters access regions, projects setup outlines, and builds
    /// stepped milling toolpaths in a single solve.
    /// </summary>
    public class SetupAccessToToolpathsComponent : GH_Component
    {
        /// <summary>
        /// Secondary exposure places the component in the second group of its tab.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public SetupAccessToToolpathsComponent()
            : base(
                "Setup Access To Toolpaths",
                "SetupFlow",
                "Run tool-access analysis through clustering, setup-outline extraction, and stepped milling boundary generation.",
                "TordeTro",
                "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Setup Direction", "D", "Setup/tool direction to evaluate.", GH_ParamAccess.item, Vector3d.ZAxis);
            pManager.AddNumberParameter("Access Angle", "A", "Faces at or below this angle are treated as angle-accessible.", GH_ParamAccess.item, 90.0);
            pManager.AddNumberParameter("Undercut Angle", "U", "Faces at or beyond this angle are treated as undercut candidates.", GH_ParamAccess.item, 95.0);
            pManager.AddNumberParameter("Ray Offset", "O", "Offset distance used for visibility rays.", GH_ParamAccess.item, 0.1);
            pManager.AddBooleanParameter("Require Visibility", "Vis", "Require faces to be directly visible from the setup direction.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Reject Undercuts", "Rej", "Reject faces that are classified as undercuts.", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Min Region Area", "MRA", "Discard clustered access regions smaller than this area.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Min Boundary Length", "MBL", "Discard projected setup boundaries shorter than this length.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Tool Diameter", "TD", "Tool diameter used for inside/center/outside offsetting.", GH_ParamAccess.item, 6.0);
            // Read as an integer and mapped to an offset mode in SolveInstance; any value other
            // than 0, 1 or 2 throws, and the throw surfaces as an error message.
            pManager.AddIntegerParameter("Offset Option", "Off", "Offset option: 0 = Inside, 1 = Centered, 2 = Outside.", GH_ParamAccess.item, 2);
            pManager.AddIntegerParameter("Corner Style", "CS", "Corner style: 0 = Sharp, 1 = Round.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Cut Depth", "CD", "Total cut depth along the negative setup normal.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Stepdown", "SD", "Depth increment between passes. If 0, a single full-depth pass is generated.", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Unify Normals", "UN", "Unify and recompute mesh normals during analysis mesh preparation.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for tool-access analysis.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Region Meshes", "RM", "Clustered accessible-region meshes.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Setup Plane", "P", "Projection plane anchored at the maximum extent along the setup direction.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outlines", "O", "Projected setup outlines on the setup plane, preserved per accessible region.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Offset Outlines", "OO", "Offset setup outlines generated region-by-region before depth stepping.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Toolpaths", "TP", "Stepped milling boundary toolpaths built conservatively from separate accessible regions, grouped by depth pass.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Pass Depths", "D", "Positive depth values for each pass.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These locals hold fallbacks only. Each read below returns on failure, so a missing
            // value on any of the fifteen inputs leaves every output empty. The corner style local
            // starts from the None enum value cast to int, but only 1 is treated specially later,
            // so this fallback behaves as Sharp.
            IGH_GeometricGoo? geometryGoo = null;
            Vector3d setupDirection = Vector3d.ZAxis;
            double accessAngle = 90;
            double undercutAngle = 95;
            double rayOffset = 0.1;
            bool requireVisibility = true;
            bool rejectUndercuts = true;
            double minRegionArea = 0;
            double minBoundaryLength = 0;
            double toolDiameter = 6.0;
            int offsetOption = 2;
            int cornerStyle = (int)CurveOffsetCornerStyle.None;
            double cutDepth = 0;
            double stepdown = 0;
            bool unifyMeshNormals = true;

            if (!DA.GetData(0, ref geometryGoo)) return;
            if (!DA.GetData(1, ref setupDirection)) return;
            if (!DA.GetData(2, ref accessAngle)) return;
            if (!DA.GetData(3, ref undercutAngle)) return;
            if (!DA.GetData(4, ref rayOffset)) return;
            if (!DA.GetData(5, ref requireVisibility)) return;
            if (!DA.GetData(6, ref rejectUndercuts)) return;
            if (!DA.GetData(7, ref minRegionArea)) return;
            if (!DA.GetData(8, ref minBoundaryLength)) return;
            if (!DA.GetData(9, ref toolDiameter)) return;
            if (!DA.GetData(10, ref offsetOption)) return;
            if (!DA.GetData(11, ref cornerStyle)) return;
            if (!DA.GetData(12, ref cutDepth)) return;
            if (!DA.GetData(13, ref stepdown)) return;
            if (!DA.GetData(14, ref unifyMeshNormals)) return;

            // A null result from resolving the goo is reported as an error before any meshing
            // starts.
            var geometry = DirectionalityComponentSupport.ResolveGeometry(geometryGoo);
            if (geometry == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input must be a Mesh or Brep.");
                return;
            }

            // IsTiny rejects zero-length vectors, which give no direction to measure face angles
            // or project outlines against.
            if (!setupDirection.IsValid || setupDirection.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Setup direction must be a valid non-zero vector.");
                return;
            }

            DirectionalityComponentSupport.WarnIfOpenGeometry(this, geometry, "Input geometry is open. Tool-access analysis is most reliable on closed geometry.");

            // Without an active Rhino document, the tolerances fall back to 0.01 units and one
            // degree. Both feed meshing and the analysis context, and the distance tolerance also
            // feeds projection, offsetting and the depth comparison.
            var doc = RhinoDoc.ActiveDoc;
            double distanceTolerance = doc?.ModelAbsoluteTolerance ?? 0.01;
            double angleToleranceRadians = doc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);

            var analysisMesh = GeometryAnalysisMeshBuilder.Build(
                geometry,
                distanceTolerance,
                angleToleranceRadians,
                unifyMeshNormals,
                out string meshError);

            if (analysisMesh == null)
            {
                // When the builder supplies no message, a generic one is shown instead.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, meshError ?? "Failed to build analysis mesh.");
                return;
            }

            var context = new DirectionalContext
            {
                SourceGeometry = geometry,
                AnalysisMesh = analysisMesh,
                Direction = setupDirection,
                DistanceTolerance = distanceTolerance,
                AngleToleranceRadians = angleToleranceRadians,
                UnifyMeshNormals = unifyMeshNormals
            };

            // Everything from face evaluation to output assignment runs in one try block. A
            // failure in any service, an invalid offset option or mismatched region depths
            // therefore ends the solve with a single error.
            try
            {
                var faceData = ToolAccessAnalyzer.EvaluateFaces(
                    context,
                    accessAngle,
                    undercutAngle,
                    rayOffset,
                    requireVisibility,
                    rejectUndercuts);

                // Only faces flagged accessible go on to clustering; EvaluateFaces has already
                // applied the angle, visibility and undercut settings.
                var accessibleFaceIndices = faceData
                    .Where(face => face.IsAccessible)
                    .Select(face => face.FaceIndex)
                    .ToList();

                // The region meshes list keeps the clusterer's order and serves both as the Region
                // Meshes output and as the projection input.
                var regions = RegionClusterer.ClusterFaces(analysisMesh, accessibleFaceIndices, minRegionArea);
                var regionMeshes = regions.Select(region => region.RegionMesh).ToList();

                // All regions project onto one plane anchored at the maximum extent along the
                // setup direction, returned through setupPlane. Every later offset and pass
                // therefore shares the same reference plane and normal.
                var projectedRegions = RegionOutlineProjector.ProjectRegionMeshes(
                    regionMeshes,
                    setupDirection,
                    anchorToMaximum: true,
                    minimumBoundaryLength: minBoundaryLength,
                    tolerance: distanceTolerance,
                    projectionPlane: out var setupPlane);

                var allSetupOutlines = new List<Curve>();
                var allOffsetClosedOutlines = new List<Curve>();
                // Both stay null until the first region yields passes; after that they hold the
                // shared depth list and one curve bucket per pass.
                List<double>? passDepths = null;
                List<List<Curve>>? toolpathGroupsByPass = null;

                // For example, 1 selects Centered and 3 throws. The throw happens after analysis
                // and projection have already run, and the catch block turns it into an error.
                PlanarRegionOffsetMode offsetMode = offsetOption switch
                {
                    0 => PlanarRegionOffsetMode.Inside,
                    1 => PlanarRegionOffsetMode.Centered,
                    2 => PlanarRegionOffsetMode.Outside,
                    _ => throw new ArgumentOutOfRangeException(nameof(offsetOption), "Offset option must be 0, 1, or 2.")
                };

                // Only 1 selects Round; 0, the None fallback and any other integer all give Sharp.
                var offsetStyle = cornerStyle == 1
                    ? CurveOffsetCornerStyle.Round
                    : CurveOffsetCornerStyle.Sharp;

                foreach (var projectedRegion in projectedRegions)
                {
                    // Regions whose projection produced no curves contribute nothing to any
                    // output.
                    if (projectedRegion.Curves == null || projectedRegion.Curves.Count == 0)
                        continue;

                    // Outlines are collected before offsetting, so the Outlines output can include
                    // regions that later yield no offset contours or passes.
                    allSetupOutlines.AddRange(projectedRegion.Curves);

                    // Offsetting runs once per region, so the builder never receives curves from
                    // different regions in the same call.
                    var offsetContours = PlanarRegionToolpathBuilder.BuildOffsetContours(
                        projectedRegion.Curves,
                        setupPlane,
                        offsetMode,
                        toolDiameter,
                        distanceTolerance,
                        offsetStyle);

                    if (offsetContours.Count == 0)
                        continue;

                    allOffsetClosedOutlines.AddRange(offsetContours);

                    // Passes step along the negative setup-plane normal, and regionDepths receives
                    // the depth of each pass, which later becomes the Pass Depths output.
                    var regionPasses = PlanarRegionToolpathBuilder.BuildSteppedPasses(
                        offsetContours,
                        -setupPlane.Normal,
                        cutDepth,
                        stepdown,
                        out var regionDepths);

                    if (regionPasses.Count == 0)
                        continue;

                    // The first region with passes fixes the depth list and creates one empty
                    // bucket per depth. Each later region must match that list within the distance
                    // tolerance; otherwise the whole solve fails.
                    if (passDepths == null)
                    {
                        passDepths = regionDepths.ToList();
                        toolpathGroupsByPass = passDepths.Select(_ => new List<Curve>()).ToList();
                    }
                    else if (!DepthsMatch(passDepths, regionDepths, distanceTolerance))
                    {
                        throw new InvalidOperationException("Region step-pass depths do not match.");
                    }

                    // Pass i of every region is appended to bucket i, so one bucket collects the
                    // curves of all regions at the same depth.
                    for (int i = 0; i < regionPasses.Count; i++)
                        toolpathGroupsByPass[i].AddRange(regionPasses[i]);
                }

                var toolpathTree = new GH_Structure<GH_Curve>();
                if (toolpathGroupsByPass != null)
                {
                    // Bucket i becomes branch {i}; with two regions of three passes each, the tree
                    // holds three branches, each containing curves from both regions.
                    for (int passIndex = 0; passIndex < toolpathGroupsByPass.Count; passIndex++)
                    {
                        var path = new GH_Path(passIndex);
                        foreach (var toolpath in toolpathGroupsByPass[passIndex])
                            toolpathTree.Append(new GH_Curve(toolpath), path);
                    }
                }

                DA.SetData(0, analysisMesh);
                DA.SetDataList(1, regionMeshes);
                DA.SetData(2, setupPlane);
                DA.SetDataList(3, allSetupOutlines);
                DA.SetDataList(4, allOffsetClosedOutlines);
                DA.SetDataTree(5, toolpathTree);
                // When no region produced passes, Pass Depths is an empty list and the toolpath
                // tree is empty.
                DA.SetDataList(6, passDepths ?? new List<double>());
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the user, and the outputs are left unset for
                // this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Compares depth lists element by element. Two nulls match, one null does not, differing
        /// counts never match, and any pair further apart than the tolerance fails. With a
        /// tolerance of 0.01, [1.0, 2.0] matches [1.0, 2.005] but not [1.0, 2.02].
        /// </summary>
        private static bool DepthsMatch(IReadOnlyList<double> expectedDepths, IReadOnlyList<double> actualDepths, double tolerance)
        {
            if (expectedDepths == null || actualDepths == null)
                return expectedDepths == actualDepths;

            if (expectedDepths.Count != actualDepths.Count)
                return false;

            for (int i = 0; i < expectedDepths.Count; i++)
            {
                if (Math.Abs(expectedDepths[i] - actualDepths[i]) > tolerance)
                    return false;
            }

            return true;
        }

        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Grasshopper keys saved definitions to this GUID, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F86F5DD9-68B6-4EA9-BA17-6CB1200CC0A9");
    }
}
