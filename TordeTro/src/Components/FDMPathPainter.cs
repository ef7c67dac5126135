/*
 * Cuts FDM paths into short pieces and tags each piece with print settings driven by how close it
 * lies to attractor points. For each piece, the distance from its midpoint to the nearest
 * attractor becomes an influence from 0 to 1, shaped by the exponent and optionally inverted. That
 * influence is mapped linearly into flow, speed and optional line-width values, stored on the
 * piece alongside the source path's metadata. Pieces of one path are grouped together, and all
 * pieces and their influences are output in path order with a summary.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMPathPainter : Grasshopper.Kernel.GH_Component
    {
        public FDMPathPainter()
            : base("FDM Path Painter", "FDMPainter",
                   "Maps proximity to attractor points into per-segment flow, line-width, and speed metadata.",
                   "TordeTro", "FDM")
        { }
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("86FE0209-E00F-43A8-BD89-C0E0CF49C697");
        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("PaintBrush.png");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "FDM paths to paint with metadata.", GH_ParamAccess.list);
            p.AddPointParameter("Attractors", "A", "Points that control deposition intensity.", GH_ParamAccess.list);
            p.AddNumberParameter("Sample Length", "L", "Length of each painted output segment.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Radius", "R", "Attractor influence radius.", GH_ParamAccess.item, 20.0);
            p.AddNumberParameter("Min Flow", "Fmin", "FlowScale outside attractor influence.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Max Flow", "Fmax", "FlowScale at attractors.", GH_ParamAccess.item, 1.5);
            p.AddNumberParameter("Min Width", "Wmin", "LineWidth outside attractor influence. Use 0 to leave width unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Max Width", "Wmax", "LineWidth at attractors. Use 0 to leave width unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Min Speed", "Vmin", "SpeedScale at attractors.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Max Speed", "Vmax", "SpeedScale outside attractor influence.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Exponent", "Exp", "Influence shaping exponent. Above 1 tightens influence near attractors.", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("Invert", "Inv", "Invert attractor influence.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Painted Segments", "S", "Segments annotated with FlowScale, SpeedScale, and optional LineWidth.", GH_ParamAccess.list);
            p.AddNumberParameter("Influence", "I", "Normalized attractor influence per segment.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable path-painting summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            var attractors = new List<Point3d>();
            double sampleLength = 1.0, radius = 20.0, minFlow = 0.5, maxFlow = 1.5;
            double minWidth = 0.0, maxWidth = 0.0, minSpeed = 0.5, maxSpeed = 1.0, exponent = 1.0;
            bool invert = false;
            if (!DA.GetDataList(0, paths)) return;
            // Attractors are required, because NearestDistance over an empty list would return
            // infinity.
            if (!DA.GetDataList(1, attractors) || attractors.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least one attractor point is required.");
                return;
            }
            DA.GetData(2, ref sampleLength);
            DA.GetData(3, ref radius);
            DA.GetData(4, ref minFlow);
            DA.GetData(5, ref maxFlow);
            DA.GetData(6, ref minWidth);
            DA.GetData(7, ref maxWidth);
            DA.GetData(8, ref minSpeed);
            DA.GetData(9, ref maxSpeed);
            DA.GetData(10, ref exponent);
            DA.GetData(11, ref invert);

            // The floors keep the divisions and powers finite. Each max is raised to at least its
            // min, so the flow and speed ranges cannot run backwards; the width pair is not
            // reordered.
            sampleLength = Math.Max(0.001, sampleLength);
            radius = Math.Max(0.001, radius);
            minFlow = Math.Max(0.0, minFlow);
            maxFlow = Math.Max(minFlow, maxFlow);
            minSpeed = Math.Max(0.01, minSpeed);
            maxSpeed = Math.Max(minSpeed, maxSpeed);
            exponent = Math.Max(0.01, exponent);

            var output = new List<Curve>();
            var influences = new List<double>();
            // Starting min at 1 and max at 0 lets the first segment set both; the summary prints
            // None when nothing was painted.
            double observedMin = 1.0, observedMax = 0.0;
            // Counts only the paths that pass the checks below, so the Painter-N labels stay
            // consecutive over skipped inputs.
            int pathIndex = 0;

            foreach (var path in paths)
            {
                if (path == null || !path.IsValid) continue;
                double length = path.GetLength();
                if (length <= 1e-9) continue;
                // The pieces share the path length equally, each no longer than sampleLength: a
                // length of 10 with a sample length of 3 gives ceil(3.33) = 4 pieces of 2.5. A
                // path shorter than one sample becomes a single piece.
                int segmentCount = Math.Max(1, (int)Math.Ceiling(length / sampleLength));
                var painted = new List<Curve>();

                for (int i = 0; i < segmentCount; i++)
                {
                    // Start and end are fractions of arc length, not curve parameters; TryTrim
                    // converts them.
                    double start = (double)i / segmentCount;
                    double end = (double)(i + 1) / segmentCount;
                    if (!TryTrim(path, start, end, out Curve segment)) continue;
                    var mid = segment.PointAtNormalizedLength(0.5);
                    double nearest = NearestDistance(mid, attractors);
                    // Influence falls linearly from 1 at an attractor to 0 at the radius and
                    // beyond, and the exponent then shapes it. With radius 20 and nearest distance
                    // 5, 1 - 0.25 = 0.75, and exponent 2 gives 0.5625.
                    double influence = Math.Pow(Clamp01(1.0 - nearest / radius), exponent);
                    if (invert) influence = 1.0 - influence;

                    // Known metadata is copied first, so the values set next replace any
                    // same-named ones that were copied.
                    Helpers.FDMCurveMetadata.CopyKnown(path, segment);
                    // Flow rises with influence while speed runs from max down to min, so pieces
                    // near attractors get more flow and lower speed. With the defaults and
                    // influence 0.5625, flow is 0.5 + 1.0 × 0.5625 = 1.0625 and speed is 1.0 - 0.5
                    // × 0.5625 ≈ 0.719.
                    TrySet(segment, "FlowScale", Lerp(minFlow, maxFlow, influence));
                    TrySet(segment, "SpeedScale", Lerp(maxSpeed, minSpeed, influence));
                    TrySet(segment, "PaintInfluence", influence);
                    Helpers.FDMCurveMetadata.SetOperationOrModifier(segment, "FDMPathPainter");
                    // Width is written only when maxWidth is positive, and a negative minWidth is
                    // raised to 0 first.
                    if (maxWidth > 0.0)
                    {
                        TrySet(segment, "LineWidth", Lerp(Math.Max(0.0, minWidth), maxWidth, influence));
                    }
                    output.Add(segment);
                    painted.Add(segment);
                    influences.Add(influence);
                    observedMin = Math.Min(observedMin, influence);
                    observedMax = Math.Max(observedMax, influence);
                }
                // This runs even when a path produced no pieces, in which case it receives an
                // empty list.
                Helpers.FDMCurveMetadata.MarkContinuousGroup(painted, $"Painter-{pathIndex}");
                pathIndex++;
            }

            DA.SetDataList(0, output);
            DA.SetDataList(1, influences);
            DA.SetData(2,
                $"Input Paths: {paths.Count}\n" +
                $"Attractors: {attractors.Count}\n" +
                $"Painted Segments: {output.Count}\n" +
                $"Sample Length: {sampleLength:0.###}\n" +
                $"Influence Radius: {radius:0.###}\n" +
                $"Observed Influence: {(output.Count == 0 ? "None" : $"{observedMin:0.###} - {observedMax:0.###}")}\n" +
                $"Flow Range: {minFlow:0.###} - {maxFlow:0.###}\n" +
                $"Width Range: {(maxWidth > 0.0 ? $"{minWidth:0.###} - {maxWidth:0.###}" : "Unset")}\n" +
                $"Speed Range: {minSpeed:0.###} - {maxSpeed:0.###}");
        }

        /// <summary>
        /// Returns the straight-line distance to the closest attractor, or positive infinity when
        /// there are none.
        /// </summary>
        private static double NearestDistance(Point3d point, IEnumerable<Point3d> attractors)
        {
            double best = double.PositiveInfinity;
            foreach (var attractor in attractors)
            {
                best = Math.Min(best, point.DistanceTo(attractor));
            }
            return best;
        }

        /// <summary>
        /// Converts the arc-length fractions to curve parameters and trims between them. It fails
        /// when either conversion fails, when the parameters do not increase, or when the trimmed
        /// piece is missing or of near-zero length, and the caller then skips that piece.
        /// </summary>
        private static bool TryTrim(Curve path, double start, double end, out Curve segment)
        {
            segment = null;
            if (!path.NormalizedLengthParameter(start, out double t0) ||
                !path.NormalizedLengthParameter(end, out double t1) || t1 <= t0) return false;
            segment = path.Trim(t0, t1);
            return segment != null && segment.GetLength() > 1e-9;
        }

        /// <summary>
        /// Stores doubles as numbers and anything else as text, with null as an empty string.
        /// Exceptions are swallowed, so a failed write never stops painting.
        /// </summary>
        private static void TrySet(Curve curve, string key, object value)
        {
            try
            {
                if (value is double d) curve.UserDictionary.Set(key, d);
                else curve.UserDictionary.Set(key, value?.ToString() ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Lerp clamps t, so the result always lies between a and b; when a is greater than b it
        /// runs downward, as it does for speed.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
        private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));
    }
}
