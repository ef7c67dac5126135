/*
 * Produces milling polylines that follow each Brep face along the parameter direction whose
 * surface normal turns more, or less in low-curvature mode. For each face, EstimateNormalVariation
 * scores the u and v directions. Evenly spaced lines are then sampled across the other direction
 * and split where they leave the trimmed face. Each sample is moved along the normal by the
 * offset. FlushPath stores each run with its score and an index in the curve's user dictionary.
 * OrderNearest then chains the runs by nearest endpoint and returns link lines for preview. A
 * connected milling stream only feeds the tool diameter shown in the summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Creates surface-following milling paths aligned with the more or less curved local face direction.
    /// A connected milling stream is only used to report the tool diameter.
    /// </summary>
    public class CurvatureFlowMillingComponent : GH_Component
    {
        public CurvatureFlowMillingComponent()
            : base("Curvature Flow Milling", "MillCurvFlow",
                   "Generates surface-following milling paths that align with the higher or lower local curvature-flow direction of Brep faces.",
                   "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Surface", "Srf", "Brep surface to sample for curvature-flow toolpaths.", GH_ParamAccess.item);
            p.AddIntegerParameter("Path Count", "N", "Number of flow paths per face.", GH_ParamAccess.item, 24);
            p.AddIntegerParameter("Samples", "S", "Samples per flow path.", GH_ParamAccess.item, 80);
            p.AddBooleanParameter("High Curvature", "Hi", "If true, follow the direction with more normal variation. If false, follow the quieter direction.", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Alternate Direction", "Alt", "Reverse every other output path for serpentine preview/order.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Normal Offset", "Off", "Offset paths along the sampled surface normal.", GH_ParamAccess.item, 0.0);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream used for reporting tool context alongside surface-flow paths.", GH_ParamAccess.item);
            // Only the stream input is optional. The other inputs fall back to their registered
            // defaults.
            p[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Flow Paths", "P", "Surface-following curvature-flow milling paths.", GH_ParamAccess.list);
            p.AddNumberParameter("Curvature Scores", "C", "Normal-variation score used for each generated path.", GH_ParamAccess.list);
            p.AddCurveParameter("Preview Links", "L", "Rapid-link preview between generated paths.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable curvature-flow summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep surface = null;
            int count = 24;
            int samples = 80;
            bool highCurvature = true;
            bool alternate = true;
            double normalOffset = 0.0;
            GH_GCodeSettings streamWrapper = null;

            if (!DA.GetData(0, ref surface)) return;
            DA.GetData(1, ref count);
            DA.GetData(2, ref samples);
            DA.GetData(3, ref highCurvature);
            DA.GetData(4, ref alternate);
            DA.GetData(5, ref normalOffset);
            DA.GetData(6, ref streamWrapper);

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            if (surface == null || !surface.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Surface must be a valid Brep.");
                return;
            }

            // Clamped so each face gets at least one path and each line at least two samples,
            // enough to form a polyline.
            count = Math.Max(1, count);
            samples = Math.Max(2, samples);

            var stream = streamWrapper?.Value as MillingGCodeSettings;
            // Stays 0 without a milling stream, and the summary then shows "None".
            double toolDiameter = stream?.Tool?.Diameter ?? 0.0;

            var paths = new List<Curve>();
            var scores = new List<double>();
            int skippedFaces = 0;
            int brokenSegments = 0;

            foreach (var face in surface.Faces)
            {
                if (face == null) continue;
                var uDomain = face.Domain(0);
                var vDomain = face.Domain(1);
                // The parameter-domain lengths are compared against the model tolerance. Faces at
                // or below it are counted as skipped and get no paths.
                if (uDomain.Length <= tol || vDomain.Length <= tol)
                {
                    skippedFaces++;
                    continue;
                }

                double uVariation = EstimateNormalVariation(face, uDomain, vDomain, true);
                double vVariation = EstimateNormalVariation(face, uDomain, vDomain, false);
                // In high mode a tie goes to U. In low mode a tie goes to V, because the test is a
                // strict less-than.
                bool flowsAlongU = highCurvature ? uVariation >= vVariation : uVariation < vVariation;
                double selectedScore = flowsAlongU ? uVariation : vVariation;

                // Samples run along passDomain within one path, and the separate paths are spaced
                // across stepDomain.
                var passDomain = flowsAlongU ? uDomain : vDomain;
                var stepDomain = flowsAlongU ? vDomain : uDomain;

                for (int p = 0; p < count; p++)
                {
                    // Puts paths at the centres of count equal bands. For count = 4, stepT is
                    // 0.125, 0.375, 0.625 and 0.875.
                    double stepT = count == 1 ? 0.5 : (p + 0.5) / count;
                    double stepParameter = stepDomain.ParameterAt(stepT);
                    var candidatePoints = new List<Point3d>();

                    for (int s = 0; s < samples; s++)
                    {
                        // Spans the whole pass domain, ends included. For samples = 5, t is 0,
                        // 0.25, 0.5, 0.75 and 1.
                        double t = samples == 1 ? 0.0 : s / (double)(samples - 1);
                        double passParameter = passDomain.ParameterAt(t);
                        double u = flowsAlongU ? passParameter : stepParameter;
                        double v = flowsAlongU ? stepParameter : passParameter;

                        // An exterior sample ends the current run. The points so far are flushed
                        // as a broken segment, and the next sample on the face starts a new run.
                        // Boundary points are kept.
                        if (face.IsPointOnFace(u, v) == PointFaceRelation.Exterior)
                        {
                            FlushPath(candidatePoints, paths, scores, selectedScore, alternate, paths.Count, normalOffset, true, ref brokenSegments);
                            candidatePoints.Clear();
                            continue;
                        }

                        var point = face.PointAt(u, v);
                        var normal = face.NormalAt(u, v);
                        // Falls back to world Z when the normal cannot be unitized, so the offset
                        // point is still defined.
                        if (!normal.Unitize()) normal = Vector3d.ZAxis;
                        candidatePoints.Add(point + normal * normalOffset);
                    }

                    // The last run of a line is flushed without the broken flag, so only runs cut
                    // off by an exterior sample count as broken segments.
                    FlushPath(candidatePoints, paths, scores, selectedScore, alternate, paths.Count, normalOffset, false, ref brokenSegments);
                }
            }

            // The paths are reordered and may be reversed here, so each score is looked up by the
            // MarkIndex stored on its path to keep score index i matching output path i.
            var ordered = OrderNearest(paths, out var links);
            DA.SetDataList(0, ordered);
            // MarkIndex was paths.Count when the path was flushed, which matches its slot in
            // scores because FlushPath appends to both lists together. A missing or out-of-range
            // index gives 0.0.
            DA.SetDataList(1, ordered.ConvertAll(c => c.UserDictionary.TryGetInteger("MarkIndex", out var index) && index >= 0 && index < scores.Count ? scores[index] : 0.0));
            DA.SetDataList(2, links);
            DA.SetData(3,
                $"Faces: {surface.Faces.Count}\n" +
                $"Skipped Faces: {skippedFaces}\n" +
                $"Output Paths: {ordered.Count}\n" +
                $"Broken Trim Segments: {brokenSegments}\n" +
                $"Path Count / Face: {count}\n" +
                $"Samples / Path: {samples}\n" +
                $"Mode: {(highCurvature ? "High curvature direction" : "Low curvature direction")}\n" +
                $"Stream Tool Diameter: {(toolDiameter > 0 ? toolDiameter.ToString("0.###") : "None")}\n" +
                $"Normal Offset: {normalOffset:0.###}");

            if (ordered.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Curvature Flow Milling generated no paths. Check the Brep face domains and sample settings.");
            }
        }

        /// <summary>
        /// Averages, in radians, the angle between normals at five pairs of points on the face's
        /// middle line in the other direction. The pairs sit at fractions a = i/6 for i = 1..5 and
        /// b = a + 0.02, so i = 1 compares about 0.167 and 0.187. Pairs whose normals cannot be
        /// unitized are left out, and if all five are left out the score is 0.
        /// </summary>
        private static double EstimateNormalVariation(BrepFace face, Interval uDomain, Interval vDomain, bool alongU)
        {
            double sum = 0.0;
            int n = 0;
            for (int i = 1; i <= 5; i++)
            {
                double a = i / 6.0;
                double b = Math.Min(0.98, a + 0.02);
                double u1 = alongU ? uDomain.ParameterAt(a) : uDomain.Mid;
                double v1 = alongU ? vDomain.Mid : vDomain.ParameterAt(a);
                double u2 = alongU ? uDomain.ParameterAt(b) : uDomain.Mid;
                double v2 = alongU ? vDomain.Mid : vDomain.ParameterAt(b);
                var n1 = face.NormalAt(u1, v1);
                var n2 = face.NormalAt(u2, v2);
                if (!n1.Unitize() || !n2.Unitize()) continue;
                sum += Vector3d.VectorAngle(n1, n2);
                n++;
            }

            return n == 0 ? 0.0 : sum / n;
        }

        /// <summary>
        /// Runs with fewer than two points are dropped with no score. pathIndex counts paths across
        /// all faces and runs, so the alternation follows output order, not pass number within a
        /// face. Reversing does not change the index, and scores stays aligned with paths.
        /// </summary>
        private static void FlushPath(List<Point3d> points, List<Curve> paths, List<double> scores, double score, bool alternateDirection, int pathIndex, double normalOffset, bool broken, ref int brokenSegments)
        {
            if (points.Count < 2) return;
            var pl = new PolylineCurve(points);
            if (alternateDirection && pathIndex % 2 == 1)
            {
                pl.Reverse();
            }

            SetMarkMetadata(pl, "CurvatureFlow", pathIndex, score, normalOffset);
            paths.Add(pl);
            scores.Add(score);
            if (broken) brokenSegments++;
        }

        /// <summary>
        /// Greedy chaining: it starts at the first valid curve's start point and each step takes
        /// the remaining curve whose start or end is nearest the cursor. A curve whose end is
        /// strictly nearer is reversed, which can undo FlushPath's alternation. Ties keep the start
        /// and the lower index. Gaps over 1e-9 become link lines. The cost grows with the square of
        /// the path count.
        /// </summary>
        private static List<Curve> OrderNearest(IEnumerable<Curve> source, out List<Curve> links)
        {
            links = new List<Curve>();
            var remaining = new List<Curve>();
            foreach (var c in source)
            {
                if (c != null && c.IsValid) remaining.Add(c.DuplicateCurve());
            }

            var ordered = new List<Curve>();
            var cursor = remaining.Count > 0 ? remaining[0].PointAtStart : Point3d.Origin;
            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                bool bestReverse = false;
                double best = double.PositiveInfinity;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double ds = remaining[i].PointAtStart.DistanceTo(cursor);
                    double de = remaining[i].PointAtEnd.DistanceTo(cursor);
                    if (ds < best) { best = ds; bestIndex = i; bestReverse = false; }
                    if (de < best) { best = de; bestIndex = i; bestReverse = true; }
                }

                var next = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
                if (bestReverse) next.Reverse();
                if (cursor.DistanceTo(next.PointAtStart) > 1e-9)
                {
                    links.Add(new LineCurve(cursor, next.PointAtStart));
                }

                ordered.Add(next);
                cursor = next.PointAtEnd;
            }

            return ordered;
        }

        /// <summary>
        /// Each Set is wrapped on its own so one failure still lets the other keys be written.
        /// SolveInstance reads MarkIndex back to match scores to paths.
        /// </summary>
        private static void SetMarkMetadata(Curve curve, string type, int index, double score, double normalOffset)
        {
            try { curve.UserDictionary.Set("MillingMarkType", type); } catch { }
            try { curve.UserDictionary.Set("MarkIndex", index); } catch { }
            try { curve.UserDictionary.Set("CurvatureScore", score); } catch { }
            try { curve.UserDictionary.Set("NormalOffset", normalOffset); } catch { }
        }

        /// <summary>
        /// Identifies this component in saved Grasshopper files; changing it breaks existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("118904C6-55D4-413F-BEA4-14404D256111");
        protected override Bitmap Icon => IconLoader.Load("MillCurvatureIcon.png");
    }
}
