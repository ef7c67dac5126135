/*
 * Runs a Grasshopper solve that turns a Mesh or Brep into support pads. It checks the inputs,
 * builds an analysis mesh and flags the faces that need support relative to the build direction.
 * It then clusters those faces into region meshes, projects them onto a build plane, merges the
 * footprints, expands them outward and fills each pad with inward perimeter passes. Each stage
 * takes the previous stage's result inside one try block. The tolerances from the active Rhino
 * document, or fixed fallbacks, go to every stage. The result of each stage is also sent to its
 * own output, so the pipeline can be inspected step by step.
 */
using System;
using System.Linq;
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
    public class SupportRegionsToPadsComponent : GH_Component
    {
        public SupportRegionsToPadsComponent()
          : base("Support Regions To Pads", "SupportFlow",
              "Run support-region analysis through clustering, footprint projection, and pad perimeter generation.",
              "TordeTro", "FDM")
        {
        }

        public override Guid ComponentGuid => new Guid("3C6D544D-B94B-4F55-8468-58C4C744534B");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon =>
            IconLoader.Load("RegionsC.png");

        /// <summary>
        /// SolveInstance reads inputs by index 0 to 11 in this registration order, so inserting or
        /// reordering parameters here must be matched there and at p[11].
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
            p.AddVectorParameter("Build Direction", "D", "Build direction used for support analysis.", GH_ParamAccess.item, Vector3d.ZAxis);
            p.AddNumberParameter("Support Angle", "A", "Faces at or beyond this angle are treated as support candidates.", GH_ParamAccess.item, 135.0);
            p.AddNumberParameter("Ray Offset", "O", "Offset distance used to start reachability rays outside each face center.", GH_ParamAccess.item, 0.1);
            p.AddBooleanParameter("Build Plate Only", "BPO", "Only keep support candidates that are reachable from below.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Min Region Area", "MRA", "Discard clustered support regions smaller than this area.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Min Boundary Length", "MBL", "Discard projected footprint boundaries shorter than this length.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Pad Expansion", "E", "Outward pad expansion distance.", GH_ParamAccess.item, 0.6);
            p.AddNumberParameter("Line Width", "W", "Support extrusion line width.", GH_ParamAccess.item, 0.45);
            p.AddIntegerParameter("Perimeter Count", "N", "Number of inward perimeter passes to generate.", GH_ParamAccess.item, 3);
            p.AddBooleanParameter("Unify Normals", "UN", "Unify and recompute mesh normals during analysis mesh preparation.", GH_ParamAccess.item, true);
            p.AddPointParameter("Seam Point", "S", "Optional seam anchor for closed-loop starts.", GH_ParamAccess.item);

            // Only the seam point is optional. Every other input has a default or, for Geometry,
            // must be wired.
            p[11].Optional = true;
        }

        /// <summary>
        /// Output indices 0 to 6 are the ones written by the SetData calls at the end of
        /// SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for support analysis.", GH_ParamAccess.item);
            p.AddMeshParameter("Region Meshes", "RM", "Clustered support-region meshes.", GH_ParamAccess.list);
            p.AddPlaneParameter("Build Plane", "P", "Projection plane anchored at the minimum extent along the build direction.", GH_ParamAccess.item);
            p.AddCurveParameter("Footprints", "F", "Combined support footprints on the build plane.", GH_ParamAccess.list);
            p.AddCurveParameter("Pad Boundaries", "B", "Expanded support pad boundaries.", GH_ParamAccess.list);
            p.AddCurveParameter("Perimeters", "TP", "Support perimeter toolpaths grouped from outer to inner.", GH_ParamAccess.tree);
            p.AddCurveParameter("Core Boundaries", "C", "Innermost remaining boundaries after perimeter generation.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These locals repeat the registered defaults, and each GetData overwrites one of them
            // only when a value arrives.
            IGH_GeometricGoo? geometryGoo = null;
            var buildDirection = Vector3d.ZAxis;
            var supportAngle = 135.0;
            var rayOffset = 0.1;
            var buildPlateOnly = false;
            var minRegionArea = 0.0;
            var minBoundaryLength = 0.0;
            var expansion = 0.6;
            var perimeterLineWidth = 0.45;
            var perimeterCount = 3;
            var unifyMeshNormals = true;
            var seamPoint = Point3d.Unset;
            var hasSeamPoint = false;

            // If any required input yields no value, such as an unwired Geometry, the solve
            // returns before any output is set, so every output stays empty.
            if (!DA.GetData(0, ref geometryGoo)) return;
            if (!DA.GetData(1, ref buildDirection)) return;
            if (!DA.GetData(2, ref supportAngle)) return;
            if (!DA.GetData(3, ref rayOffset)) return;
            if (!DA.GetData(4, ref buildPlateOnly)) return;
            if (!DA.GetData(5, ref minRegionArea)) return;
            if (!DA.GetData(6, ref minBoundaryLength)) return;
            if (!DA.GetData(7, ref expansion)) return;
            if (!DA.GetData(8, ref perimeterLineWidth)) return;
            if (!DA.GetData(9, ref perimeterCount)) return;
            if (!DA.GetData(10, ref unifyMeshNormals)) return;
            // The seam point's GetData result is kept as a flag instead of ending the solve. When
            // the input is unwired, seamPoint stays Point3d.Unset and hasSeamPoint is false, and
            // both are passed on together.
            hasSeamPoint = DA.GetData(11, ref seamPoint);

            // A null result means the input could not be used as a Mesh or Brep, and the solve
            // stops with an error.
            var sourceGeometry = DirectionalityComponentSupport.ResolveGeometry(geometryGoo);
            if (sourceGeometry is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input must be a Mesh or Brep.");
                return;
            }

            // A zero or near-zero vector gives no usable direction for face angles or projection,
            // so it is rejected before any mesh work.
            if (!buildDirection.IsValid || buildDirection.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Build direction must be a valid non-zero vector.");
                return;
            }

            // Open geometry only raises a warning, and the analysis still runs on it.
            DirectionalityComponentSupport.WarnIfOpenGeometry(
                this,
                sourceGeometry,
                "Input geometry is open. Support analysis is most reliable on closed geometry.");

            var doc = RhinoDoc.ActiveDoc;
            // With no active document, the tolerances fall back to 0.01 model units and 1 degree.
            // These values go to mesh building, projection, offsets and perimeter passes.
            var distanceTolerance = doc?.ModelAbsoluteTolerance ?? 0.01;
            var angleTolerance = doc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);

            var analysisMesh = GeometryAnalysisMeshBuilder.Build(
                sourceGeometry,
                distanceTolerance,
                angleTolerance,
                unifyMeshNormals,
                out var meshError);
            // The builder's own error text is shown when it gives one, and a generic message is
            // used otherwise.
            if (analysisMesh is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, meshError ?? "Failed to build analysis mesh.");
                return;
            }

            var context = new DirectionalContext
            {
                SourceGeometry = sourceGeometry,
                AnalysisMesh = analysisMesh,
                Direction = buildDirection,
                DistanceTolerance = distanceTolerance,
                AngleToleranceRadians = angleTolerance,
                UnifyMeshNormals = unifyMeshNormals
            };

            // An exception from any stage below goes to the catch, so either all outputs are
            // written at the end or none are.
            try
            {
                var faces = SupportRegionAnalyzer.EvaluateFaces(context, supportAngle, rayOffset, buildPlateOnly);
                // Only faces flagged RequiresSupport reach clustering, and only their indices are
                // passed on together with the analysis mesh and minRegionArea.
                var supportFaceIndices = faces.Where(face => face.RequiresSupport).Select(face => face.FaceIndex).ToList();
                var regions = RegionClusterer.ClusterFaces(analysisMesh, supportFaceIndices, minRegionArea);
                var regionMeshes = regions.Select(region => region.RegionMesh).ToList();

                // The projector also returns the build plane through an out parameter. That same
                // plane is used for every offset and perimeter step below, so all output curves
                // share one plane.
                var projectedRegions = RegionOutlineProjector.ProjectRegionMeshes(
                    regionMeshes,
                    buildDirection,
                    false,
                    minBoundaryLength,
                    distanceTolerance,
                    out var buildPlane);
                // Projected outlines are merged into combined footprints, and the second result of
                // the call is discarded.
                var footprints = RegionOutlineProjector.CombineProjectedRegions(
                        projectedRegions,
                        distanceTolerance,
                        out _);
                // The footprints grow outward by the expansion distance with round corners to form
                // the pad boundaries.
                var padBoundaries = PlanarRegionToolpathBuilder.OffsetRegionLoops(
                    footprints,
                    buildPlane,
                    expansion,
                    distanceTolerance,
                    CurveOffsetCornerStyle.Round);
                // Passes are built inward from the pad boundaries using perimeterLineWidth and
                // perimeterCount. The seam point is used only together with its flag, and whatever
                // remains inside the passes comes back through coreBoundaries.
                var perimeterPasses = PlanarRegionToolpathBuilder.BuildPerimeterPasses(
                    padBoundaries,
                    buildPlane,
                    perimeterLineWidth,
                    perimeterCount,
                    distanceTolerance,
                    CurveOffsetCornerStyle.Round,
                    seamPoint,
                    hasSeamPoint,
                    out var coreBoundaries);

                // Each pass becomes one branch: pass i goes to path {i}. With 3 passes the tree
                // has branches {0}, {1} and {2}, each holding every curve of that pass.
                var perimeterTree = new GH_Structure<GH_Curve>();
                for (var i = 0; i < perimeterPasses.Count; i++)
                {
                    var path = new GH_Path(i);
                    foreach (var curve in perimeterPasses[i])
                        perimeterTree.Append(new GH_Curve(curve), path);
                }

                DA.SetData(0, analysisMesh);
                DA.SetDataList(1, regionMeshes);
                DA.SetData(2, buildPlane);
                DA.SetDataList(3, footprints);
                DA.SetDataList(4, padBoundaries);
                DA.SetDataTree(5, perimeterTree);
                DA.SetDataList(6, coreBoundaries);
            }
            catch (Exception ex)
            {
                // Only the exception message is reported, and no output is written for this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }
    }
}
