/*
 * Turns a Mesh or Brep and a setup direction into per-face tool-access results on the Grasshopper
 * canvas. SolveInstance reads five inputs and checks the geometry, direction and ray offset. It
 * then builds an analysis mesh using the active Rhino document's tolerances and passes a
 * DirectionalContext to ToolAccessAnalyzer.EvaluateFaces. The per-face records that come back are
 * split into parallel output lists, an area ratio and a text summary. Three boolean modes are kept
 * in fields and toggled from the context menu, and Write/Read store them with the definition; they
 * feed both the mesh builder and the analyzer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Evaluates 3-axis tool accessibility relative to a setup direction using the shared directionality pipeline.
    /// </summary>
    public class AnalyzeToolAccessComponent : GH_Component
    {
        /// <summary>
        /// These three modes are not wired inputs: they are read on every solve, flipped only by
        /// the menu handlers, and restored by Read, all starting as true on a new instance.
        /// </summary>
        private bool m_requireVisibility = true;
        private bool m_rejectUndercuts = true;
        /// <summary>
        /// Unify-normals reaches both GeometryAnalysisMeshBuilder.Build and the DirectionalContext,
        /// so toggling it can change the analysis mesh itself and not just the classification.
        /// </summary>
        private bool m_unifyNormals = true;

        /// <summary>
        /// Declares the component under the "TordeTro" tab, "Analyze" panel; the name and
        /// nickname shown on the canvas come from here.
        /// </summary>
        public AnalyzeToolAccessComponent()
          : base(
              "Analyze Tool Access",
              "ToolAccess",
              "Evaluate conservative 3-axis tool access relative to a setup direction.",
              "TordeTro",
              "Analyze")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Registration order fixes the indices SolveInstance reads: 0 geometry, 1 direction, 2
        /// access angle, 3 undercut angle, 4 ray offset. Every input after geometry carries a
        /// default value.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter(
                "Geometry",
                "G",
                "Mesh or Brep to analyze.",
                GH_ParamAccess.item);

            p.AddVectorParameter(
                "Direction",
                "D",
                "Spindle/setup direction to evaluate.",
                GH_ParamAccess.item,
                Vector3d.ZAxis);

            p.AddNumberParameter(
                "Access Angle",
                "A",
                "Faces at or below this angle are treated as angle-accessible.",
                GH_ParamAccess.item,
                90.0);

            p.AddNumberParameter(
                "Undercut Angle",
                "U",
                "Faces at or beyond this angle are treated as undercut candidates.",
                GH_ParamAccess.item,
                95.0);

            p.AddNumberParameter(
                "Ray Offset",
                "O",
                "Offset distance used to start visibility rays outside each face center.",
                GH_ParamAccess.item,
                0.1);
        }

        /// <summary>
        /// Registration order matches the SetData indices 0 to 11 at the end of SolveInstance. Acc,
        /// Ang, V, U and S are parallel lists with one entry per analyzed face in analyzer order.
        /// AC/AI and IC/II split those same faces into two groups.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter(
                "Analysis Mesh",
                "AM",
                "Mesh used for tool access analysis.",
                GH_ParamAccess.item);

            p.AddBooleanParameter(
                "Access Flags",
                "Acc",
                "Per-face access flag.",
                GH_ParamAccess.list);

            p.AddPointParameter(
                "Accessible Centers",
                "AC",
                "Centers of faces treated as accessible.",
                GH_ParamAccess.list);

            p.AddPointParameter(
                "Inaccessible Centers",
                "IC",
                "Centers of faces treated as inaccessible.",
                GH_ParamAccess.list);

            p.AddIntegerParameter(
                "Accessible Indices",
                "AI",
                "Accessible analysis mesh face indices.",
                GH_ParamAccess.list);

            p.AddIntegerParameter(
                "Inaccessible Indices",
                "II",
                "Inaccessible analysis mesh face indices.",
                GH_ParamAccess.list);

            p.AddNumberParameter(
                "Angles",
                "Ang",
                "Angle between face normal and direction, in degrees.",
                GH_ParamAccess.list);

            p.AddBooleanParameter(
                "Visibility",
                "V",
                "Per-face visibility flag used during tool access analysis.",
                GH_ParamAccess.list);

            p.AddBooleanParameter(
                "Undercuts",
                "U",
                "Per-face undercut flag used during tool access analysis.",
                GH_ParamAccess.list);

            p.AddNumberParameter(
                "Accessibility",
                "S",
                "Per-face normalized accessibility score.",
                GH_ParamAccess.list);

            p.AddNumberParameter(
                "Accessible Area Ratio",
                "AR",
                "Accessible face area divided by total face area.",
                GH_ParamAccess.item);

            p.AddTextParameter(
                "Summary",
                "Sum",
                "Readable tool access analysis summary.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These locals repeat the registered defaults and are overwritten whenever GetData
            // succeeds.
            IGH_GeometricGoo inputGeometry = null;
            var direction = Vector3d.ZAxis;
            var accessAngle = 90.0;
            var undercutAngle = 95.0;
            var rayOffset = 0.1;

            // Each failed read ends the solve without adding a message of this component's own and
            // leaves every output empty.
            if (!DA.GetData(0, ref inputGeometry))
            {
                return;
            }

            if (!DA.GetData(1, ref direction))
            {
                return;
            }

            if (!DA.GetData(2, ref accessAngle))
            {
                return;
            }

            if (!DA.GetData(3, ref undercutAngle))
            {
                return;
            }

            if (!DA.GetData(4, ref rayOffset))
            {
                return;
            }

            // `requireVisibility`, `rejectUndercuts`, and `unifyNormals` are currently component-level modes rather than SolveInstance inputs.
            var visibilityRequired = m_requireVisibility;
            var rejectUndercuts = m_rejectUndercuts;
            var unifyMeshNormals = m_unifyNormals;

            // A null result is reported as input that is neither a Mesh nor a Brep.
            var geometry = DirectionalityComponentSupport.ResolveGeometry(inputGeometry);
            if (geometry is null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Geometry input must be a Mesh or Brep.");
                return;
            }

            // IsTiny rejects zero and near-zero vectors. The direction is not unitized here, so
            // its length passes unchanged into the context and the summary.
            if (!direction.IsValid || direction.IsTiny())
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Direction must be a valid non-zero vector.");
                return;
            }

            // A zero or negative offset is rejected, because the offset sets where visibility rays
            // start outside each face center.
            if (rayOffset <= 0.0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Ray offset must be greater than zero.");
                return;
            }

            // Open geometry only produces a warning, and the analysis still continues.
            DirectionalityComponentSupport.WarnIfOpenGeometry(
                this,
                geometry,
                "Input geometry is open. Tool access analysis is most reliable on closed geometry.");

            // Without an active Rhino document, the code falls back to a distance tolerance of
            // 0.01 and an angle tolerance of 1 degree, converted to radians.
            var doc = RhinoDoc.ActiveDoc;
            var distanceTolerance = doc?.ModelAbsoluteTolerance ?? 0.01;
            var angleToleranceRadians = doc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);

            // The builder signals failure by returning null with an out message. If that message
            // is also null, a generic error text is used instead.
            var analysisMesh = TordeTro.Analysis.Directionality.Services.GeometryAnalysisMeshBuilder.Build(
                geometry,
                distanceTolerance,
                angleToleranceRadians,
                unifyMeshNormals,
                out var meshFailureMessage);
            if (analysisMesh is null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    meshFailureMessage ?? "Failed to build analysis mesh.");
                return;
            }

            // The context bundles the source geometry, analysis mesh, direction and tolerances so
            // the analyzer receives them together.
            var context = new DirectionalContext
            {
                SourceGeometry = geometry,
                AnalysisMesh = analysisMesh,
                Direction = direction,
                DistanceTolerance = distanceTolerance,
                AngleToleranceRadians = angleToleranceRadians,
                UnifyMeshNormals = unifyMeshNormals,
            };

            IReadOnlyList<DirectionalToolAccessFaceData> faceData;
            // Any exception from the analyzer becomes one error message carrying its text, and no
            // outputs are set.
            try
            {
                faceData = TordeTro.Analysis.Directionality.Services.ToolAccessAnalyzer.EvaluateFaces(
                    context,
                    accessAngle,
                    undercutAngle,
                    rayOffset,
                    visibilityRequired,
                    rejectUndercuts);
            }
            catch (Exception exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
                return;
            }

            // The per-face lists are presized to the face count. The center and index lists split
            // faces by access, so their final sizes are not known in advance.
            var accessFlags = new List<bool>(faceData.Count);
            var accessibleCenters = new List<Point3d>();
            var inaccessibleCenters = new List<Point3d>();
            var accessibleIndices = new List<int>();
            var inaccessibleIndices = new List<int>();
            var angles = new List<double>(faceData.Count);
            var visibilityFlags = new List<bool>(faceData.Count);
            var undercutFlags = new List<bool>(faceData.Count);
            var accessibilityScores = new List<double>(faceData.Count);
            var totalArea = 0.0;
            var accessibleArea = 0.0;
            var accessibilitySum = 0.0;
            var visibleCount = 0;
            var undercutCount = 0;

            // Visibility and undercut counts are tallied independently of the access flag, so one
            // face can be counted as visible, as an undercut and as inaccessible at once.
            foreach (var item in faceData)
            {
                accessFlags.Add(item.IsAccessible);
                angles.Add(item.DirectionalFace.AngleToDirectionDegrees);
                visibilityFlags.Add(item.VisibilityFace.IsVisibleFromDirection);
                undercutFlags.Add(item.UndercutFace.IsUndercut);
                accessibilityScores.Add(item.Accessibility);
                accessibilitySum += item.Accessibility;

                if (item.VisibilityFace.IsVisibleFromDirection)
                {
                    visibleCount++;
                }

                if (item.UndercutFace.IsUndercut)
                {
                    undercutCount++;
                }

                // The total area includes every face, so the ratio below compares accessible area
                // against the whole mesh.
                totalArea += item.FaceArea;

                if (item.IsAccessible)
                {
                    accessibleArea += item.FaceArea;
                    accessibleCenters.Add(item.DirectionalFace.Center);
                    accessibleIndices.Add(item.FaceIndex);
                    // The continue skips the inaccessible branch, so each face lands in exactly
                    // one of the two center/index groups.
                    continue;
                }

                inaccessibleCenters.Add(item.DirectionalFace.Center);
                inaccessibleIndices.Add(item.FaceIndex);
            }

            // Example: faces of area 2, 3 and 5 where only the first two are accessible give 5 /
            // 10 = 0.5. A total area of zero, such as with no faces, yields 0 instead of dividing
            // by zero.
            var accessibleAreaRatio = totalArea > 0.0 ? accessibleArea / totalArea : 0.0;

            DA.SetData(0, analysisMesh);
            DA.SetDataList(1, accessFlags);
            DA.SetDataList(2, accessibleCenters);
            DA.SetDataList(3, inaccessibleCenters);
            DA.SetDataList(4, accessibleIndices);
            DA.SetDataList(5, inaccessibleIndices);
            DA.SetDataList(6, angles);
            DA.SetDataList(7, visibilityFlags);
            DA.SetDataList(8, undercutFlags);
            DA.SetDataList(9, accessibilityScores);
            DA.SetData(10, accessibleAreaRatio);
            DA.SetData(
                11,
                BuildSummary(
                    faceData.Count,
                    accessibleIndices.Count,
                    inaccessibleIndices.Count,
                    visibleCount,
                    undercutCount,
                    accessibleAreaRatio,
                    accessibilitySum,
                    direction,
                    accessAngle,
                    undercutAngle,
                    visibilityRequired,
                    rejectUndercuts,
                    unifyMeshNormals));
        }

        /// <summary>
        /// The face ratio counts faces, while the area ratio passed in weights by area. For
        /// instance, 1 accessible face out of 4 that covers 6 of 8 area units reports 0.25 and
        /// 0.75. Mean accessibility is the score sum over the face count. Both are guarded to 0
        /// when there are no faces. The 0.### format rounds to at most three decimals and drops
        /// trailing zeros.
        /// </summary>
        private static string BuildSummary(
            int faceCount,
            int accessibleCount,
            int inaccessibleCount,
            int visibleCount,
            int undercutCount,
            double accessibleAreaRatio,
            double accessibilitySum,
            Vector3d direction,
            double accessAngle,
            double undercutAngle,
            bool requireVisibility,
            bool rejectUndercuts,
            bool unifyNormals)
        {
            var accessibleFaceRatio = faceCount > 0 ? accessibleCount / (double)faceCount : 0.0;
            var meanAccessibility = faceCount > 0 ? accessibilitySum / faceCount : 0.0;
            return
                $"Faces: {faceCount}\n" +
                $"Accessible Faces: {accessibleCount}\n" +
                $"Inaccessible Faces: {inaccessibleCount}\n" +
                $"Visible Faces: {visibleCount}\n" +
                $"Undercut Faces: {undercutCount}\n" +
                $"Accessible Face Ratio: {accessibleFaceRatio:0.###}\n" +
                $"Accessible Area Ratio: {accessibleAreaRatio:0.###}\n" +
                $"Mean Accessibility: {meanAccessibility:0.###}\n" +
                $"Direction: ({direction.X:0.###}, {direction.Y:0.###}, {direction.Z:0.###})\n" +
                $"Access Angle: {accessAngle:0.###} deg\n" +
                $"Undercut Angle: {undercutAngle:0.###} deg\n" +
                $"Require Visibility: {requireVisibility}\n" +
                $"Reject Undercuts: {rejectUndercuts}\n" +
                $"Unify Normals: {unifyNormals}";
        }

        /// <summary>
        /// Each item is shown checked according to the current field value. Clicking it runs the
        /// matching toggle handler.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            var requireVisibilityItem = Menu_AppendItem(
                menu,
                "Require Visibility",
                ToggleRequireVisibility,
                true,
                m_requireVisibility);
            requireVisibilityItem.ToolTipText = "Require faces to be directly visible from the setup direction.";

            var rejectUndercutsItem = Menu_AppendItem(
                menu,
                "Reject Undercuts",
                ToggleRejectUndercuts,
                true,
                m_rejectUndercuts);
            rejectUndercutsItem.ToolTipText = "Reject faces that are classified as undercuts.";

            var unifyNormalsItem = Menu_AppendItem(
                menu,
                "Unify Normals",
                ToggleUnifyNormals,
                true,
                m_unifyNormals);
            unifyNormalsItem.ToolTipText = "Unify and recompute mesh normals during analysis mesh preparation.";
        }

        /// <summary>
        /// The undo event is recorded before the flip, so undo restores the previous mode.
        /// ExpireSolution(true) then reruns the solve with the new value.
        /// </summary>
        private void ToggleRequireVisibility(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Require Visibility");
            m_requireVisibility = !m_requireVisibility;
            ExpireSolution(true);
        }

        private void ToggleRejectUndercuts(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Reject Undercuts");
            m_rejectUndercuts = !m_rejectUndercuts;
            ExpireSolution(true);
        }

        private void ToggleUnifyNormals(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Unify Normals");
            m_unifyNormals = !m_unifyNormals;
            ExpireSolution(true);
        }

        /// <summary>
        /// The keys written here must match the ones Read looks for, or the modes will not
        /// round-trip.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("RequireVisibility", m_requireVisibility);
            writer.SetBoolean("RejectUndercuts", m_rejectUndercuts);
            writer.SetBoolean("UnifyNormals", m_unifyNormals);
            return base.Write(writer);
        }

        /// <summary>
        /// A missing key leaves that field at its current value, which on a fresh instance is true.
        /// Base Read runs last, after the modes are restored.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("RequireVisibility"))
            {
                m_requireVisibility = reader.GetBoolean("RequireVisibility");
            }

            if (reader.ItemExists("RejectUndercuts"))
            {
                m_rejectUndercuts = reader.GetBoolean("RejectUndercuts");
            }

            if (reader.ItemExists("UnifyNormals"))
            {
                m_unifyNormals = reader.GetBoolean("UnifyNormals");
            }

            return base.Read(reader);
        }

        /// <summary>
        /// Grasshopper uses this GUID to match saved definitions to this component type, so
        /// changing it stops existing files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("67E2C856-E6B4-4C8D-9F33-A9E163CC0D3E");
        protected override Bitmap Icon => null;
    }
}
