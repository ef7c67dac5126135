/*
 * Classifies each face of a mesh or Brep by the angle between its normal and a chosen direction.
 * SolveInstance resolves the geometry through DirectionalityComponentSupport, validates the
 * direction and builds an analysis mesh using document tolerances and the unify-normals flag. It
 * then passes a DirectionalContext to DirectionClassifier.ClassifyFaces and unpacks the per-face
 * results into parallel output lists plus a text summary. The unify-normals flag is a context-menu
 * toggle that is saved and loaded through Write and Read and read once at the start of each solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Analysis.Directionality.Models;
using TordeTro.Analysis.Directionality.Services;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class ClassifyByDirectionComponent : GH_Component
    {
        /// <summary>
        /// This option is set from the context menu rather than an input. It is saved under
        /// "UnifyNormals" and stays true when a file lacks that key.
        /// </summary>
        private bool m_unifyNormals = true;

        public ClassifyByDirectionComponent()
            : base("Classify By Direction", "DirClass",
                  "Classify mesh or Brep faces relative to a direction vector.",
                  "TordeTro", "Analyze")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "G", "Mesh or Brep to analyze.", GH_ParamAccess.item);
            p.AddVectorParameter("Direction", "D", "Direction vector to classify against.", GH_ParamAccess.item, Vector3d.ZAxis);
            p.AddNumberParameter("Strong Angle", "A", "Faces within this angle of the direction are strongly aligned/opposed.", GH_ParamAccess.item, 30.0);
            p.AddNumberParameter("Perp Band", "P", "Faces within 90 +/- band degrees are classified as perpendicular.", GH_ParamAccess.item, 15.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for directional analysis.", GH_ParamAccess.item);
            p.AddPointParameter("Face Centers", "C", "Center point for each analysis face.", GH_ParamAccess.list);
            p.AddVectorParameter("Face Normals", "N", "Normal for each analysis face.", GH_ParamAccess.list);
            p.AddNumberParameter("Angles", "Ang", "Angle between face normal and direction, in degrees.", GH_ParamAccess.list);
            p.AddTextParameter("Classes", "Class", "Direction class per analysis face.", GH_ParamAccess.list);
            p.AddIntegerParameter("Face Indices", "I", "Analysis mesh face indices.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable directional classification summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo inputGoo = null;
            var direction = Vector3d.ZAxis;
            double strongAngleDegrees = 30.0;
            double perpendicularBandDegrees = 15.0;
            bool unifyNormals = m_unifyNormals;

            // All four inputs are required, and any failed fetch ends the solve with no outputs
            // and no message.
            if (!DA.GetData(0, ref inputGoo)) return;
            if (!DA.GetData(1, ref direction)) return;
            if (!DA.GetData(2, ref strongAngleDegrees)) return;
            if (!DA.GetData(3, ref perpendicularBandDegrees)) return;

            var geometry = DirectionalityComponentSupport.ResolveGeometry(inputGoo);
            if (geometry == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input must be a Mesh or Brep.");
                return;
            }

            // A zero or invalid vector has no defined angle to a face normal, so classification
            // cannot proceed.
            if (!direction.IsValid || direction.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direction must be a valid non-zero vector.");
                return;
            }

            // Open geometry only raises a warning; the classification below still runs.
            DirectionalityComponentSupport.WarnIfOpenGeometry(
                this,
                geometry,
                "Input geometry is open. Direction classification will still run, but later undercut or draw analyses may require closed geometry.");

            var doc = Rhino.RhinoDoc.ActiveDoc;
            var tolerance = doc?.ModelAbsoluteTolerance ?? 0.01;
            // Without an active document the fallbacks are 0.01 distance and 1 degree of angle
            // tolerance.
            var angleTolerance = doc?.ModelAngleToleranceRadians ?? Rhino.RhinoMath.ToRadians(1.0);

            // When the builder returns null, its error text is reported, or a generic message when
            // it gives none.
            var analysisMesh = Analysis.Directionality.Services.GeometryAnalysisMeshBuilder.Build(geometry, tolerance, angleTolerance, unifyNormals, out var meshBuildError);
            if (analysisMesh == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, meshBuildError ?? "Failed to build analysis mesh.");
                return;
            }

            var context = new DirectionalContext
            {
                SourceGeometry = geometry,
                AnalysisMesh = analysisMesh,
                Direction = direction,
                StrongAngleDegrees = strongAngleDegrees,
                PerpendicularBandDegrees = perpendicularBandDegrees,
                DistanceTolerance = tolerance,
                AngleToleranceRadians = angleTolerance,
                UnifyMeshNormals = unifyNormals
            };

            IReadOnlyList<DirectionalFaceData> faceData;
            // Exceptions from the classifier become an error message instead of escaping the
            // solve.
            try
            {
                faceData = DirectionClassifier.ClassifyFaces(context);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            var centers = new List<Point3d>(faceData.Count);
            var normals = new List<Vector3d>(faceData.Count);
            var angles = new List<double>(faceData.Count);
            var classes = new List<string>(faceData.Count);
            var faceIndices = new List<int>(faceData.Count);

            // The five lists are parallel: item k in each describes the same face, and FaceIndex
            // ties it back to the analysis mesh.
            foreach (var data in faceData)
            {
                centers.Add(data.Center);
                normals.Add(data.Normal);
                angles.Add(data.AngleToDirectionDegrees);
                // The classification is emitted as its enum name, which is also what BuildSummary
                // groups on.
                classes.Add(data.Classification.ToString());
                faceIndices.Add(data.FaceIndex);
            }

            DA.SetData(0, analysisMesh);
            DA.SetDataList(1, centers);
            DA.SetDataList(2, normals);
            DA.SetDataList(3, angles);
            DA.SetDataList(4, classes);
            DA.SetDataList(5, faceIndices);
            // The summary reports the flag value captured at the start of this solve.
            DA.SetData(6, BuildSummary(faceData.Count, classes, direction, strongAngleDegrees, perpendicularBandDegrees, unifyNormals));
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // The checked state mirrors the field, and clicking the item calls ToggleUnifyNormals.
            Menu_AppendItem(menu, "Unify Normals", ToggleUnifyNormals, true, m_unifyNormals)
                .ToolTipText = "Unify and recompute mesh normals before classification.";
        }

        private void ToggleUnifyNormals(object sender, EventArgs e)
        {
            // The undo event is recorded before the flip so that undo restores the earlier value.
            // ExpireSolution(true) then reruns the component with the new setting.
            RecordUndoEvent("Toggle Unify Normals");
            m_unifyNormals = !m_unifyNormals;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("UnifyNormals", m_unifyNormals);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Files saved without the key keep the current value instead of failing to load.
            if (reader.ItemExists("UnifyNormals"))
            {
                m_unifyNormals = reader.GetBoolean("UnifyNormals");
            }

            return base.Read(reader);
        }

        /// <summary>
        /// Builds the summary with one count line per class label, ordered case-insensitively.
        /// Classes [A, B, A] give "A: 2" then "B: 1". With no faces there are no count lines, so
        /// the text ends with the newline after the Unify Normals line.
        /// </summary>
        private static string BuildSummary(
            int faceCount,
            IReadOnlyList<string> classes,
            Vector3d direction,
            double strongAngleDegrees,
            double perpendicularBandDegrees,
            bool unifyNormals)
        {
            var classCountsText = string.Join(
                "\n",
                classes
                    .GroupBy(value => value)
                    .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(group => $"{group.Key}: {group.Count()}"));

            return $"Faces: {faceCount}\n" +
                   $"Direction: ({direction.X:0.###}, {direction.Y:0.###}, {direction.Z:0.###})\n" +
                   $"Strong Angle: {strongAngleDegrees:0.###} deg\n" +
                   $"Perp Band: +/- {perpendicularBandDegrees:0.###} deg\n" +
                   $"Unify Normals: {unifyNormals}\n" +
                   classCountsText;
        }

        public override Guid ComponentGuid => new Guid("3F8E6D4A-5D7D-4B18-BE9A-68C5B65BB2A1");
        protected override Bitmap Icon => null;
    }
}
