/*
 * Grasshopper component that reports which faces of a Mesh or Brep are directly visible from a
 * direction. It checks inputs and builds the analysis mesh the same way as the undercut component,
 * then calls DirectionalVisibilitySolver.EvaluateFaces with the ray offset. The per-face results
 * are sorted into visible and occluded groups. Alongside flags and hit distances, it emits one
 * debug line per face so rays can be inspected in the viewport. Unify normals is an ordinary input
 * here rather than a stored menu option.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using TordeTro.Analysis.Directionality.Services;
using TordeTro.Analysis.Directionality.Models;

namespace TordeTro.Components
{
    public class DirectionalVisibilityComponent : GH_Component
    {
        public DirectionalVisibilityComponent()
            : base("Directional Visibility", "DirVis", "Test which analysis faces are directly visible from a direction.", "TordeTro", "Analyze")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
            p.AddVectorParameter("Direction", "D", "Direction to test visibility from.", GH_ParamAccess.item, Vector3d.ZAxis);
            // Must be strictly positive; it also sets the minimum drawn length of debug rays that
            // hit nothing.
            p.AddNumberParameter("Ray Offset", "O", "Offset distance used to start each visibility ray outside the face center.", GH_ParamAccess.item, 0.1);
            p.AddBooleanParameter("Unify Normals", "UN", "Unify and recompute mesh normals during analysis mesh preparation.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for directional visibility analysis.", GH_ParamAccess.item);
            // Visibility, hit distances and debug rays hold one entry per face in solver order.
            // The visible and occluded outputs split those same faces, so their combined count
            // equals the face count.
            p.AddBooleanParameter("Visibility", "V", "Per-face visibility flag.", GH_ParamAccess.list);
            p.AddPointParameter("Visible Centers", "VC", "Centers of visible faces.", GH_ParamAccess.list);
            p.AddPointParameter("Occluded Centers", "OC", "Centers of occluded faces.", GH_ParamAccess.list);
            p.AddIntegerParameter("Visible Indices", "VI", "Visible analysis mesh face indices.", GH_ParamAccess.list);
            p.AddIntegerParameter("Occluded Indices", "OI", "Occluded analysis mesh face indices.", GH_ParamAccess.list);
            p.AddNumberParameter("Hit Distances", "Hit", "Distance along each ray to the first mesh hit; negative means no hit.", GH_ParamAccess.list);
            p.AddLineParameter("Debug Rays", "R", "Debug rays from ray start to hit point or probe endpoint.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo geometryGoo = null;
            var direction = Vector3d.ZAxis;
            var rayOffset = 0.1;
            var unifyNormals = true;

            // When any GetData call returns false, the solve ends without outputs.
            if (!DA.GetData(0, ref geometryGoo))
            {
                return;
            }

            if (!DA.GetData(1, ref direction))
            {
                return;
            }

            if (!DA.GetData(2, ref rayOffset))
            {
                return;
            }

            if (!DA.GetData(3, ref unifyNormals))
            {
                return;
            }

            var geometry = DirectionalityComponentSupport.ResolveGeometry(geometryGoo);
            if (geometry == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input must be a Mesh or Brep.");
                return;
            }

            if (!direction.IsValid || direction.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direction must be a valid non-zero vector.");
                return;
            }

            if (rayOffset <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ray offset must be greater than zero.");
                return;
            }

            // Open geometry only warns; visibility is still computed.
            DirectionalityComponentSupport.WarnIfOpenGeometry(this, geometry, "Input geometry is open. Visibility will still run, but later undercut or draw analyses may require closed geometry.");

            var doc = Rhino.RhinoDoc.ActiveDoc;
            // Without an active document, the tolerances fall back to 0.01 units and 1 degree in
            // radians.
            var tolerance = doc?.ModelAbsoluteTolerance ?? 0.01;
            var angleTolerance = doc?.ModelAngleToleranceRadians ?? Rhino.RhinoMath.ToRadians(1.0);

            var analysisMesh = GeometryAnalysisMeshBuilder.Build(
                geometry,
                tolerance,
                angleTolerance,
                unifyNormals,
                out var meshError);

            if (analysisMesh == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, meshError ?? "Failed to build analysis mesh.");
                return;
            }

            var context = new Analysis.Directionality.Models.DirectionalContext
            {
                SourceGeometry = geometry,
                AnalysisMesh = analysisMesh,
                Direction = direction,
                DistanceTolerance = tolerance,
                AngleToleranceRadians = angleTolerance,
                UnifyMeshNormals = unifyNormals
            };

            IReadOnlyList<DirectionalVisibilityFaceData> visibilityFaces;
            try
            {
                // Solver exceptions become an error message and leave all outputs unset.
                visibilityFaces = DirectionalVisibilitySolver.EvaluateFaces(context, rayOffset);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            var visibilityFlags = new List<bool>(visibilityFaces.Count);
            var visibleCenters = new List<Point3d>();
            var occludedCenters = new List<Point3d>();
            var visibleIndices = new List<int>();
            var occludedIndices = new List<int>();
            var hitDistances = new List<double>(visibilityFaces.Count);
            var debugRays = new List<Line>(visibilityFaces.Count);

            // A unitized copy leaves the input direction untouched in the context, while making
            // probeDistance a true length.
            var rayDirection = direction;
            rayDirection.Unitize();

            // Length of debug rays without a hit: twice the offset, but never under ten model
            // tolerances. For example, offset 0.1 with tolerance 0.01 gives 0.2, while offset
            // 0.001 gives 0.1.
            var probeDistance = Math.Max(rayOffset * 2.0, tolerance * 10.0);

            foreach (var face in visibilityFaces)
            {
                visibilityFlags.Add(face.IsVisibleFromDirection);
                hitDistances.Add(face.HitDistance);

                if (face.IsVisibleFromDirection)
                {
                    visibleCenters.Add(face.Center);
                    visibleIndices.Add(face.FaceIndex);
                }
                else
                {
                    occludedCenters.Add(face.Center);
                    occludedIndices.Add(face.FaceIndex);
                }

                // With a recorded hit, the line ends at that point. Otherwise it is drawn from
                // RayStart by probeDistance, opposite to the input direction, because the unit
                // direction is subtracted.
                var rayEnd = face.HitPoint.IsValid
                    ? face.HitPoint
                    : face.RayStart - (rayDirection * probeDistance);

                debugRays.Add(new Line(face.RayStart, rayEnd));
            }

            DA.SetData(0, analysisMesh);
            DA.SetDataList(1, visibilityFlags);
            DA.SetDataList(2, visibleCenters);
            DA.SetDataList(3, occludedCenters);
            DA.SetDataList(4, visibleIndices);
            DA.SetDataList(5, occludedIndices);
            DA.SetDataList(6, hitDistances);
            DA.SetDataList(7, debugRays);
        }

        /// <summary>
        /// Fixed identifier Grasshopper uses to match saved instances to this class.
        /// </summary>
        public override Guid ComponentGuid => new Guid("770b1a36-4f26-42c9-a17c-9df3bb9b0a7d");
        protected override System.Drawing.Bitmap Icon => null;
    }
}
