/*
 * Grasshopper component that finds faces of a Mesh or Brep that point away from a chosen direction
 * and, optionally, are also hidden from it. SolveInstance reads and checks four inputs, builds an
 * analysis mesh at the active document's tolerances, and passes a DirectionalContext to
 * UndercutAnalyzer.EvaluateFaces. It then splits the per-face results into seven list outputs plus
 * a text summary. Two options, require occlusion and unify normals, are kept in fields rather than
 * inputs. The context menu toggles them, each toggle records an undo step and re-solves, and
 * Write/Read store them with the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Geometry;
using TordeTro.Analysis.Directionality.Services;

namespace TordeTro.Components
{
    public class DetectUndercutsComponent : GH_Component
    {
        /// <summary>
        /// Menu option passed to UndercutAnalyzer as requireOcclusion; the menu tooltip describes
        /// it as flagging candidates only when they are also occluded. Defaults to true unless Read
        /// restores a saved value.
        /// </summary>
        private bool m_requireOcclusion = true;
        /// <summary>
        /// Menu option forwarded both to GeometryAnalysisMeshBuilder.Build and into the context's
        /// UnifyMeshNormals, and echoed in the summary.
        /// </summary>
        private bool m_unifyNormals = true;

        public DetectUndercutsComponent()
            : base("Detect Undercuts", "Undercuts", "Detect reverse-facing and occluded regions relative to a direction.", "TordeTro", "Analyze")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
            p.AddVectorParameter("Direction", "D", "Direction to test undercuts against.", GH_ParamAccess.item, Vector3d.ZAxis);
            // Passed unchanged to UndercutAnalyzer; no range check is made on it here.
            p.AddNumberParameter("Undercut Angle", "A", "Faces at or beyond this angle are treated as reverse-facing candidates.", GH_ParamAccess.item, 95.0);
            // SolveInstance rejects zero or negative values with an error before any meshing takes
            // place.
            p.AddNumberParameter("Ray Offset", "O", "Offset distance used to start visibility rays outside each face center.", GH_ParamAccess.item, 0.1);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for undercut analysis.", GH_ParamAccess.item);
            // Flags, angles, visibility and severity hold one entry per evaluated face in analyzer
            // order. Centers and indices hold only undercut faces, so they are shorter and line up
            // only with each other.
            p.AddBooleanParameter("Undercut Flags", "U", "Per-face undercut flag.", GH_ParamAccess.list);
            p.AddPointParameter("Undercut Centers", "UC", "Centers of faces detected as undercuts.", GH_ParamAccess.list);
            p.AddIntegerParameter("Undercut Indices", "UI", "Analysis mesh face indices detected as undercuts.", GH_ParamAccess.list);
            p.AddNumberParameter("Angles", "Ang", "Angle between face normal and direction, in degrees.", GH_ParamAccess.list);
            p.AddBooleanParameter("Visibility", "V", "Per-face visibility flag used during undercut analysis.", GH_ParamAccess.list);
            p.AddNumberParameter("Severity", "S", "Normalized undercut severity per face.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable undercut detection summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo geometryGoo = null;
            var direction = Vector3d.ZAxis;
            var undercutAngleDegrees = 95.0;
            var rayOffset = 0.1;
            // The local copies of the menu options are what reach the mesh builder, the analyzer
            // and the summary for this solve.
            var requireOcclusion = m_requireOcclusion;
            var unifyNormals = m_unifyNormals;

            // When any GetData call returns false, the solve ends with no outputs set and no
            // message from this component.
            if (!DA.GetData(0, ref geometryGoo))
            {
                return;
            }

            if (!DA.GetData(1, ref direction))
            {
                return;
            }

            if (!DA.GetData(2, ref undercutAngleDegrees))
            {
                return;
            }

            if (!DA.GetData(3, ref rayOffset))
            {
                return;
            }

            var geometry = DirectionalityComponentSupport.ResolveGeometry(geometryGoo);
            if (geometry == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input must be a Mesh or Brep.");
                return;
            }

            // IsTiny rejects a zero or near-zero vector. The vector is not unitized here, so the
            // summary prints the components as entered.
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

            // Open input only produces a warning; the analysis still runs.
            DirectionalityComponentSupport.WarnIfOpenGeometry(this, geometry, "Input geometry is open. Undercut detection is most reliable on closed geometry.");

            var doc = Rhino.RhinoDoc.ActiveDoc;
            // Without an active Rhino document, the tolerances fall back to 0.01 units and 1
            // degree, converted to radians.
            var tolerance = doc?.ModelAbsoluteTolerance ?? 0.01;
            var angleTolerance = doc?.ModelAngleToleranceRadians ?? Rhino.RhinoMath.ToRadians(1.0);

            var analysisMesh = GeometryAnalysisMeshBuilder.Build(
                geometry,
                tolerance,
                angleTolerance,
                unifyNormals,
                out var meshError);

            // Build signals failure by returning null, with an optional message in meshError; the
            // generic text covers a null message.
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

            IReadOnlyList<Analysis.Directionality.Models.DirectionalUndercutFaceData> faces;
            // Any exception from the analyzer becomes an error message and leaves every output
            // unset.
            try
            {
                faces = UndercutAnalyzer.EvaluateFaces(context, undercutAngleDegrees, rayOffset, requireOcclusion);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            // Per-face lists are pre-sized to faces.Count; the undercut-only lists grow as needed.
            var undercutFlags = new List<bool>(faces.Count);
            var undercutCenters = new List<Point3d>();
            var undercutIndices = new List<int>();
            var angles = new List<double>(faces.Count);
            var visibilityFlags = new List<bool>(faces.Count);
            var severities = new List<double>(faces.Count);
            double severitySum = 0.0;

            foreach (var face in faces)
            {
                undercutFlags.Add(face.IsUndercut);
                angles.Add(face.DirectionalFace.AngleToDirectionDegrees);
                visibilityFlags.Add(face.VisibilityFace.IsVisibleFromDirection);
                severities.Add(face.Severity);
                // Severity is summed over every face, not just undercuts, so the summary's mean
                // averages over all faces. For example, severities 0.8 and 0 give a mean of 0.4.
                severitySum += face.Severity;

                if (face.IsUndercut)
                {
                    undercutCenters.Add(face.DirectionalFace.Center);
                    // FaceIndex comes from the analyzer's data and refers to the Analysis Mesh
                    // output, matching that output's description.
                    undercutIndices.Add(face.FaceIndex);
                }
            }

            DA.SetData(0, analysisMesh);
            DA.SetDataList(1, undercutFlags);
            DA.SetDataList(2, undercutCenters);
            DA.SetDataList(3, undercutIndices);
            DA.SetDataList(4, angles);
            DA.SetDataList(5, visibilityFlags);
            DA.SetDataList(6, severities);
            DA.SetData(7, BuildSummary(faces.Count, undercutIndices.Count, severitySum, direction, undercutAngleDegrees, requireOcclusion, unifyNormals));
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // The check mark mirrors the current field value each time the menu is built.
            Menu_AppendItem(menu, "Require Occlusion", ToggleRequireOcclusion, true, m_requireOcclusion)
                .ToolTipText = "Only flag reverse-facing candidates as undercuts when they are also occluded.";

            Menu_AppendItem(menu, "Unify Normals", ToggleUnifyNormals, true, m_unifyNormals)
                .ToolTipText = "Unify and recompute mesh normals during analysis mesh preparation.";
        }

        private void ToggleRequireOcclusion(object sender, EventArgs e)
        {
            // The undo record is taken before the flip, so undo returns the previous value.
            // ExpireSolution(true) then re-runs SolveInstance with the new setting.
            RecordUndoEvent("Toggle Require Occlusion");
            m_requireOcclusion = !m_requireOcclusion;
            ExpireSolution(true);
        }

        private void ToggleUnifyNormals(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Unify Normals");
            m_unifyNormals = !m_unifyNormals;
            ExpireSolution(true);
        }

        public override bool Write(GH_IWriter writer)
        {
            // Both options are stored under fixed keys next to the base component state; Read
            // looks up the same keys.
            writer.SetBoolean("RequireOcclusion", m_requireOcclusion);
            writer.SetBoolean("UnifyNormals", m_unifyNormals);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Each key is checked first, so a file without these entries keeps the field defaults
            // of true.
            if (reader.ItemExists("RequireOcclusion"))
            {
                m_requireOcclusion = reader.GetBoolean("RequireOcclusion");
            }

            if (reader.ItemExists("UnifyNormals"))
            {
                m_unifyNormals = reader.GetBoolean("UnifyNormals");
            }

            return base.Read(reader);
        }

        /// <summary>
        /// Ratio and mean severity divide by faceCount and fall back to 0 when there are no faces.
        /// For example, 3 undercuts among 12 faces print a ratio of 0.25. Numbers show at most
        /// three decimals.
        /// </summary>
        private static string BuildSummary(int faceCount, int undercutCount, double severitySum, Vector3d direction, double undercutAngle, bool requireOcclusion, bool unifyNormals)
        {
            var ratio = faceCount > 0 ? (double)undercutCount / faceCount : 0.0;
            var meanSeverity = faceCount > 0 ? severitySum / faceCount : 0.0;
            return
                $"Faces: {faceCount}\n" +
                $"Undercut Faces: {undercutCount}\n" +
                $"Undercut Face Ratio: {ratio:0.###}\n" +
                $"Mean Severity: {meanSeverity:0.###}\n" +
                $"Direction: ({direction.X:0.###}, {direction.Y:0.###}, {direction.Z:0.###})\n" +
                $"Undercut Angle: {undercutAngle:0.###} deg\n" +
                $"Require Occlusion: {requireOcclusion}\n" +
                $"Unify Normals: {unifyNormals}";
        }

        /// <summary>
        /// Fixed identifier Grasshopper uses to match saved component instances to this class.
        /// </summary>
        public override Guid ComponentGuid => new Guid("832c99a3-7edc-43e8-8f11-6a5a38c20d3b");
        protected override Bitmap Icon => null;
    }
}
