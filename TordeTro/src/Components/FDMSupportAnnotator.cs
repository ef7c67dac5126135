/*
 * Splits each FDM path into pieces of roughly equal length and tags every piece with support and
 * overhang severities. These severities come from a build-direction analysis of a mesh or Brep.
 * SolveInstance checks the inputs, meshes the geometry, gets per-face data from
 * SupportRegionAnalyzer and copies it into three arrays indexed by mesh face. Each path is then
 * cut by TryTrim, and EvaluateSegment scores each piece against those arrays. The scores are
 * written both as curve metadata and as parallel output lists. Two menu toggles, saved through
 * Write and Read, are passed to the analysis along with the inputs.
 */
namespace TordeTro.Components
{
    using System;
    using System.Collections.Generic;
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Types;
    using TordeTro.Analysis.Directionality.Models;
    using TordeTro.Analysis.Directionality.Services;
    using TordeTro.Helpers;
    using Rhino;
    using Rhino.Geometry;

    public class FDMSupportAnnotator : GH_Component
    {
        /// <summary>
        /// Menu-controlled option passed to EvaluateFaces; ToggleBuildPlateOnly flips it, and it is
        /// saved under the key BuildPlateOnly.
        /// </summary>
        private bool m_buildPlateOnly = false;
        /// <summary>
        /// Menu-controlled option passed to the mesh builder and the analysis context; it starts on
        /// and is saved under the key UnifyNormals.
        /// </summary>
        private bool m_unifyNormals = true;

        public FDMSupportAnnotator() : base(
            "FDM Support Annotator",
            "FDMSupport",
            "Segments FDM paths and annotates per-segment support and overhang severity metadata from a build-direction support analysis.",
            "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "FDM paths to segment and annotate.", GH_ParamAccess.list);
            p.AddGeometryParameter("Geometry", "G", "Mesh or Brep used to evaluate local support and overhang risk.", GH_ParamAccess.item);
            p.AddVectorParameter("Build Direction", "D", "Build direction to evaluate against.", GH_ParamAccess.item, Vector3d.ZAxis);
            // The default of 135 lies inside the open range from 90 to 180 that SolveInstance
            // accepts; any value outside that range stops the solve with an error.
            p.AddNumberParameter("Support Angle", "A", "Faces at or beyond this angle are treated as overhang/support candidates.", GH_ParamAccess.item, 135.0);
            p.AddNumberParameter("Ray Offset", "O", "Offset distance used to start reachability rays outside each face center.", GH_ParamAccess.item, 0.1);
            p.AddNumberParameter("Sample Length", "L", "Maximum segment length used for local support annotation.", GH_ParamAccess.item, 1.0);
            // A zero or negative value becomes double.MaxValue in EvaluateSegment, which is how
            // the unlimited search works.
            p.AddNumberParameter("Search Distance", "R", "Maximum distance used to map segment samples onto the analysis mesh. Use 0 for unlimited search.", GH_ParamAccess.item, 2.0);
            p.AddIntegerParameter("Samples Per Segment", "N", "Number of samples used to average local support/overhang severity per output segment.", GH_ParamAccess.item, 3);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Outputs 0 to 4 are parallel lists: index k in each list refers to the same segment.
            p.AddCurveParameter("Annotated Segments", "S", "Segmented paths carrying SupportSeverity and OverhangSeverity metadata.", GH_ParamAccess.list);
            p.AddNumberParameter("Support Severity", "Sup", "Local support severity per annotated segment.", GH_ParamAccess.list);
            p.AddNumberParameter("Overhang Severity", "Over", "Local overhang severity per annotated segment.", GH_ParamAccess.list);
            p.AddNumberParameter("Face Angle", "Ang", "Average mapped face angle to build direction in degrees per annotated segment.", GH_ParamAccess.list);
            p.AddNumberParameter("Mapping Distance", "Dist", "Average distance from segment samples to the mapped analysis-mesh faces. Unmapped segments output NaN.", GH_ParamAccess.list);
            p.AddMeshParameter("Analysis Mesh", "AM", "Mesh used for support annotation.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "Sum", "Readable support-annotation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> paths = new List<Curve>();
            IGH_GeometricGoo geometryGoo = null;
            Vector3d buildDirection = Vector3d.ZAxis;
            double supportAngleDegrees = 135.0;
            double rayOffset = 0.1;
            double sampleLength = 1.0;
            double searchDistance = 2.0;
            int samplesPerSegment = 3;
            // The menu fields are copied once, so the whole solve, including the summary text,
            // uses one consistent pair of values.
            bool buildPlateOnly = m_buildPlateOnly;
            bool unifyNormals = m_unifyNormals;

            // Each input is required or has a default, so a false return means the data could not
            // be read, and the solve stops with no outputs.
            if (!DA.GetDataList(0, paths)) return;
            if (!DA.GetData(1, ref geometryGoo)) return;
            if (!DA.GetData(2, ref buildDirection)) return;
            if (!DA.GetData(3, ref supportAngleDegrees)) return;
            if (!DA.GetData(4, ref rayOffset)) return;
            if (!DA.GetData(5, ref sampleLength)) return;
            if (!DA.GetData(6, ref searchDistance)) return;
            if (!DA.GetData(7, ref samplesPerSegment)) return;

            GeometryBase geometry = DirectionalityComponentSupport.ResolveGeometry(geometryGoo);
            if (geometry == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input must be a Mesh or Brep.");
                return;
            }

            if (!buildDirection.IsValid || buildDirection.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Build direction must be a valid non-zero vector.");
                return;
            }

            // Both bounds are exclusive; keeping the angle below 180 also keeps the denominator in
            // NormalizeSeverity positive.
            if (supportAngleDegrees <= 90.0 || supportAngleDegrees >= 180.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Support angle must be greater than 90 and less than 180 degrees.");
                return;
            }

            if (rayOffset <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ray offset must be greater than zero.");
                return;
            }

            // These values are raised to a floor rather than rejected: a zero or negative sample
            // length becomes 0.001 so the step count below stays finite, and fewer than one sample
            // becomes one.
            sampleLength = Math.Max(0.001, sampleLength);
            samplesPerSegment = Math.Max(1, samplesPerSegment);

            DirectionalityComponentSupport.WarnIfOpenGeometry(
                this,
                geometry,
                "Input geometry is open. Support annotation is most reliable on closed geometry.");

            // Without an active Rhino document the tolerances fall back to 0.01 units and one
            // degree.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            double distanceTolerance = doc?.ModelAbsoluteTolerance ?? 0.01;
            double angleTolerance = doc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
            Mesh analysisMesh = GeometryAnalysisMeshBuilder.Build(
                geometry,
                distanceTolerance,
                angleTolerance,
                unifyNormals,
                out string meshError);
            // The builder reports failure through a null mesh and an optional message; if the
            // message is null, a generic text is shown instead.
            if (analysisMesh == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, meshError ?? "Failed to build analysis mesh.");
                return;
            }

            DirectionalContext ctx = new DirectionalContext
            {
                SourceGeometry = geometry,
                AnalysisMesh = analysisMesh,
                Direction = buildDirection,
                DistanceTolerance = distanceTolerance,
                AngleToleranceRadians = angleTolerance,
                UnifyMeshNormals = unifyNormals
            };

            IReadOnlyList<DirectionalSupportFaceData> faceData;
            // Exceptions from the analyzer become a component error instead of reaching
            // Grasshopper.
            try
            {
                faceData = SupportRegionAnalyzer.EvaluateFaces(ctx, supportAngleDegrees, rayOffset, buildPlateOnly);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            // Lookup tables indexed by mesh face; a face with no entry from the analyzer keeps 0
            // severity and 0 degrees, so a sample that lands there reads as zero severity.
            double[] supportByFace = new double[analysisMesh.Faces.Count];
            double[] overhangByFace = new double[analysisMesh.Faces.Count];
            double[] angleByFace = new double[analysisMesh.Faces.Count];

            foreach (DirectionalSupportFaceData item in faceData)
            {
                // Null entries and face indices outside the mesh are skipped, so EvaluateSegment
                // can index these arrays without bounds errors.
                if (item == null)
                    continue;

                int faceIndex = item.FaceIndex;
                if (faceIndex < 0 || faceIndex >= analysisMesh.Faces.Count)
                    continue;

                // A face without directional data is treated as 0 degrees, which NormalizeSeverity
                // maps to zero overhang because it is below the support angle.
                double angleDegrees = item.DirectionalFace?.AngleToDirectionDegrees ?? 0.0;

                // Support severity comes from the analyzer and is only clamped, while overhang
                // severity is computed here from the face angle; e.g. with a 135 degree support
                // angle, a 157.5 degree face gives (157.5 - 135) / 45 = 0.5.
                supportByFace[faceIndex] = Clamp01(item.Severity);
                overhangByFace[faceIndex] = NormalizeSeverity(angleDegrees, supportAngleDegrees);
                angleByFace[faceIndex] = angleDegrees;
            }

            List<Curve> annotatedSegments = new List<Curve>();
            List<double> supportSeverities = new List<double>();
            List<double> overhangSeverities = new List<double>();
            List<double> angles = new List<double>();
            List<double> mappingDistances = new List<double>();

            // Minimums start at +infinity so the first segment sets them; maximums start at 0, the
            // lowest value the clamped severities can take.
            double supportMin = double.PositiveInfinity;
            double supportMax = 0.0;
            double overhangMin = double.PositiveInfinity;
            double overhangMax = 0.0;
            double angleMin = double.PositiveInfinity;
            double angleMax = 0.0;
            double mappingMin = double.PositiveInfinity;
            double mappingMax = 0.0;
            // Counts only paths that pass the validity and length checks; it also supplies the
            // zero-based group number used below.
            int annotatedPathCount = 0;
            int unmappedSegments = 0;

            foreach (Curve path in paths)
            {
                if (path == null || !path.IsValid)
                    continue;

                double totalLength = path.GetLength();
                // Paths of near-zero length are dropped before the division, so the step count
                // never comes from a degenerate length.
                if (totalLength <= 1e-9)
                    continue;

                annotatedPathCount++;
                // The ceiling keeps every piece at most Sample Length long; e.g. a path 2.5 long
                // with a sample length of 1 gives 3 steps of about 0.833 each.
                int steps = Math.Max(1, (int)Math.Ceiling(totalLength / sampleLength));
                List<Curve> pathSegments = new List<Curve>();

                for (int i = 0; i < steps; i++)
                {
                    // The bounds are fractions of arc length; a failed trim drops only that piece,
                    // so the output has a gap there while the step numbering goes on.
                    if (!TryTrim(path, i / (double)steps, (i + 1) / (double)steps, out Curve segment))
                        continue;

                    // A segment that maps to no face still comes back with 0 severities, a 0 angle
                    // and a NaN distance, and it is output like any other segment.
                    EvaluateSegment(
                        segment,
                        analysisMesh,
                        supportByFace,
                        overhangByFace,
                        angleByFace,
                        searchDistance,
                        samplesPerSegment,
                        out double supportSeverity,
                        out double overhangSeverity,
                        out double averageAngle,
                        out double averageMappingDistance,
                        out int hitCount);

                    // The segment first takes the parent path's known metadata, then receives its
                    // own severity keys and an operation tag that names this component.
                    FDMCurveMetadata.CopyKnown(path, segment, true);
                    FDMCurveMetadata.Set(segment, "SupportSeverity", supportSeverity);
                    FDMCurveMetadata.Set(segment, "OverhangSeverity", overhangSeverity);
                    FDMCurveMetadata.SetOperationOrModifier(segment, "FDMSupportAnnotator");

                    annotatedSegments.Add(segment);
                    pathSegments.Add(segment);
                    supportSeverities.Add(supportSeverity);
                    overhangSeverities.Add(overhangSeverity);
                    angles.Add(averageAngle);
                    mappingDistances.Add(averageMappingDistance);

                    supportMin = Math.Min(supportMin, supportSeverity);
                    supportMax = Math.Max(supportMax, supportSeverity);
                    overhangMin = Math.Min(overhangMin, overhangSeverity);
                    overhangMax = Math.Max(overhangMax, overhangSeverity);
                    angleMin = Math.Min(angleMin, averageAngle);
                    angleMax = Math.Max(angleMax, averageAngle);

                    // Only finite distances from at least one hit feed the mapping range; every
                    // other segment counts as unmapped, which is why the range's count below is
                    // the annotated count minus the unmapped count.
                    if (hitCount > 0 && !double.IsNaN(averageMappingDistance) && !double.IsInfinity(averageMappingDistance))
                    {
                        mappingMin = Math.Min(mappingMin, averageMappingDistance);
                        mappingMax = Math.Max(mappingMax, averageMappingDistance);
                    }
                    else
                    {
                        unmappedSegments++;
                    }
                }

                // Segments from one path share a zero-based label that skips rejected paths; e.g.
                // inputs [valid, null, valid] give Support-0 and Support-1.
                FDMCurveMetadata.MarkContinuousGroup(pathSegments, $"Support-{annotatedPathCount - 1}");
            }

            DA.SetDataList(0, annotatedSegments);
            DA.SetDataList(1, supportSeverities);
            DA.SetDataList(2, overhangSeverities);
            DA.SetDataList(3, angles);
            DA.SetDataList(4, mappingDistances);
            DA.SetData(5, analysisMesh);

            // A range prints None when its count is zero or a bound is not finite, e.g. the
            // mapping range when every segment is unmapped.
            DA.SetData(
                6,
                $"Input Paths: {paths.Count}\n" +
                $"Annotated Paths: {annotatedPathCount}\n" +
                $"Annotated Segments: {annotatedSegments.Count}\n" +
                $"Support Angle: {supportAngleDegrees:0.###} deg\n" +
                $"Sample Length: {sampleLength:0.###}\n" +
                $"Samples Per Segment: {samplesPerSegment}\n" +
                $"Search Distance: {(searchDistance > 0.0 ? $"{searchDistance:0.###}" : "Unlimited")}\n" +
                $"Support Severity Range: {FormatRange(supportMin, supportMax, annotatedSegments.Count, string.Empty)}\n" +
                $"Overhang Severity Range: {FormatRange(overhangMin, overhangMax, annotatedSegments.Count, string.Empty)}\n" +
                $"Face Angle Range: {FormatRange(angleMin, angleMax, annotatedSegments.Count, "deg")}\n" +
                $"Mapping Distance Range: {FormatRange(mappingMin, mappingMax, annotatedSegments.Count - unmappedSegments, "mm")}\n" +
                $"Unmapped Segments: {unmappedSegments}\n" +
                $"Build Plate Only: {buildPlateOnly}\n" +
                $"Unify Normals: {unifyNormals}");

            // An empty result reports only the warning, so the unmapped remark appears only when
            // some segments exist.
            if (annotatedSegments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No support-annotated segments were produced.");
            }
            else if (unmappedSegments > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{unmappedSegments} segment(s) could not be mapped to the analysis mesh within the search distance.");
            }
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Each item shows a check mark taken from its field and flips that field through the
            // matching toggle handler.
            GH_DocumentObject.Menu_AppendItem(menu, "Build Plate Only", ToggleBuildPlateOnly, true, m_buildPlateOnly)
                .ToolTipText = "Only keep support candidates that are reachable from below.";

            GH_DocumentObject.Menu_AppendItem(menu, "Unify Normals", ToggleUnifyNormals, true, m_unifyNormals)
                .ToolTipText = "Unify and recompute mesh normals during analysis mesh preparation.";
        }

        private void ToggleBuildPlateOnly(object sender, EventArgs e)
        {
            // The undo record is taken before the flip, so undoing restores the previous value;
            // ExpireSolution(true) then recomputes with the new value.
            RecordUndoEvent("Toggle Build Plate Only");
            m_buildPlateOnly = !m_buildPlateOnly;
            ExpireSolution(true);
        }

        private void ToggleUnifyNormals(object sender, EventArgs e)
        {
            // Same order as ToggleBuildPlateOnly: record the undo, flip the field, recompute.
            RecordUndoEvent("Toggle Unify Normals");
            m_unifyNormals = !m_unifyNormals;
            ExpireSolution(true);
        }

        /// <summary>
        /// The keys written here must match the keys checked in Read.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("BuildPlateOnly", m_buildPlateOnly);
            writer.SetBoolean("UnifyNormals", m_unifyNormals);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // A missing key leaves the field at its initial default, so files saved without these
            // options still load.
            if (reader.ItemExists("BuildPlateOnly"))
            {
                m_buildPlateOnly = reader.GetBoolean("BuildPlateOnly");
            }
            if (reader.ItemExists("UnifyNormals"))
            {
                m_unifyNormals = reader.GetBoolean("UnifyNormals");
            }
            return base.Read(reader);
        }

     /// <summary>
     /// Samples the segment at evenly spaced arc-length fractions, maps each sample to the closest
     /// analysis-mesh face within the search distance, and averages that face's table values over
     /// the samples that hit; e.g. three samples with two hits of support 0.4 and 0.8 give 0.6.
     /// </summary>
     private static void EvaluateSegment(
            Curve segment,
            Mesh analysisMesh,
            IReadOnlyList<double> supportSeverityByFace,
            IReadOnlyList<double> overhangSeverityByFace,
            IReadOnlyList<double> angleByFace,
            double searchDistance,
            int samplesPerSegment,
            out double supportSeverity,
            out double overhangSeverity,
            out double faceAngle,
            out double mappingDistance,
            out int hitCount)
        {
            // The defaults describe an unmapped segment: zero severities and angle, a NaN distance
            // and no hits.
            supportSeverity = 0.0;
            overhangSeverity = 0.0;
            faceAngle = 0.0;
            mappingDistance = double.NaN;
            hitCount = 0;

            if (segment == null || analysisMesh == null || analysisMesh.Faces.Count == 0)
                return;

            double supportSum = 0.0;
            double overhangSum = 0.0;
            double angleSum = 0.0;
            double distanceSum = 0.0;
            // A search distance of zero or less means no limit, expressed as double.MaxValue.
            double maxSearchDistance = searchDistance > 0.0 ? searchDistance : double.MaxValue;

            for (int i = 0; i < samplesPerSegment; i++)
            {
                // The fractions include both ends: 3 samples give 0, 0.5 and 1; a single sample
                // uses the midpoint 0.5, which avoids dividing by zero.
                double t = samplesPerSegment == 1 ? 0.5 : i / (double)(samplesPerSegment - 1);
                if (!segment.NormalizedLengthParameter(t, out double parameter))
                    continue;

                Point3d samplePoint = segment.PointAt(parameter);
                // ClosestMeshPoint returns null when no point lies within the distance, and that
                // sample is skipped.
                MeshPoint meshPoint = analysisMesh.ClosestMeshPoint(samplePoint, maxSearchDistance);
                if (meshPoint == null)
                    continue;

                int faceIndex = meshPoint.FaceIndex;
                if (faceIndex < 0 || faceIndex >= analysisMesh.Faces.Count)
                    continue;

                supportSum += supportSeverityByFace[faceIndex];
                overhangSum += overhangSeverityByFace[faceIndex];
                angleSum += angleByFace[faceIndex];
                distanceSum += samplePoint.DistanceTo(meshPoint.Point);
                hitCount++;
            }

            // With no hits the defaults stand, and the caller counts the segment as unmapped.
            if (hitCount == 0)
                return;

            supportSeverity = supportSum / hitCount;
            overhangSeverity = overhangSum / hitCount;
            faceAngle = angleSum / hitCount;
            mappingDistance = distanceSum / hitCount;
        }

        /// <summary>
        /// Trims between two arc-length fractions, so equal fraction steps give pieces of equal
        /// length rather than pieces of equal parameter span.
        /// </summary>
        private static bool TryTrim(Curve path, double start, double end, out Curve segment)
        {
            segment = null;
            if (!path.NormalizedLengthParameter(start, out double t0) ||
                !path.NormalizedLengthParameter(end, out double t1) ||
                t1 <= t0)
            {
                return false;
            }

            segment = path.Trim(t0, t1);
            // A trimmed piece counts only if it is also valid and longer than 1e-9.
            return segment != null && segment.IsValid && segment.GetLength() > 1e-9;
        }

  /// <summary>
  /// Maps a face angle linearly from the support angle (0) to 180 degrees (1) and clamps the
  /// result; angles below the support angle give 0.
  /// </summary>
  private static double NormalizeSeverity(double angleToDirectionDegrees, double supportAngleDegrees)
        {
            double denom = 180.0 - supportAngleDegrees;
            // Guards the division; in this case the mapping becomes a step at the support angle.
            if (denom <= 1e-9)
                return angleToDirectionDegrees >= supportAngleDegrees ? 1.0 : 0.0;

            double value = (angleToDirectionDegrees - supportAngleDegrees) / denom;
            return Clamp01(value);
        }

        /// <summary>
        /// Replaces NaN or infinity with 0, so the formatting never prints those values.
        /// </summary>
        private static double FormatSafe(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value) ? value : 0.0;

        /// <summary>
        /// Prints "min - max" with up to three decimals and an optional unit suffix, e.g. 12.5 - 48
        /// deg; a zero count or a non-finite bound prints None.
        /// </summary>
        private static string FormatRange(double min, double max, int count, string units)
        {
            if (count <= 0 || double.IsNaN(min) || double.IsInfinity(min) || double.IsNaN(max) || double.IsInfinity(max))
                return "None";

            string suffix = string.IsNullOrWhiteSpace(units) ? string.Empty : $" {units}";
            return $"{FormatSafe(min):0.###} - {FormatSafe(max):0.###}{suffix}";
        }

        /// <summary>
        /// Clamps to the range 0 to 1, e.g. -0.2 becomes 0 and 1.3 becomes 1.
        /// </summary>
        private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));

        /// <summary>
        /// The GUID identifies this component in saved definitions and must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8FD58CC3-4535-48BE-8379-3BBC39676AA6");

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("SupportStruct.png");
    }
}
