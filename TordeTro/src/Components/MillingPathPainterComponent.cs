/*
 * Splits milling curves into short segments of equal arc length and writes attractor-driven
 * process metadata onto each segment. For each segment, the distance from its midpoint to the
 * nearest attractor is turned into a shaped influence between 0 and 1, and that influence
 * interpolates FeedScale, DepthScale and, optionally, StepOverScale within the user ranges. Known
 * metadata keys are first copied from the source curve and then overwritten by the painted values.
 * The segments and their influences are output as parallel lists, together with a text summary of
 * counts and ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class MillingPathPainterComponent : GH_Component
    {
        public MillingPathPainterComponent()
          : base("Milling Path Painter", "MillPainter", "Segments milling paths and paints attractor-driven feed, depth, stepover, and mark-intensity metadata onto each segment.", "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "Milling paths to paint with metadata.", GH_ParamAccess.list);
            p.AddPointParameter("Attractors", "A", "Points that control milling mark intensity.", GH_ParamAccess.list);
            p.AddNumberParameter("Sample Length", "L", "Length of each painted output segment.", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Radius", "R", "Attractor influence radius.", GH_ParamAccess.item, 25.0);
            p.AddNumberParameter("Min Feed Scale", "Fmin", "FeedScale at high influence.", GH_ParamAccess.item, 0.55);
            p.AddNumberParameter("Max Feed Scale", "Fmax", "FeedScale outside influence.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Min Depth Scale", "Dmin", "DepthScale outside influence.", GH_ParamAccess.item, 0.6);
            p.AddNumberParameter("Max Depth Scale", "Dmax", "DepthScale at high influence.", GH_ParamAccess.item, 1.2);
            p.AddNumberParameter("Min StepOver Scale", "SOmin", "StepOverScale at high influence. Use 0 to leave unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Max StepOver Scale", "SOmax", "StepOverScale outside influence. Use 0 to leave unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Exponent", "Exp", "Influence shaping exponent. Above 1 tightens influence near attractors.", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("Invert", "Inv", "Invert attractor influence.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Painted Segments", "S", "Milling path segments annotated with process metadata.", GH_ParamAccess.list);
            p.AddNumberParameter("Influence", "I", "Normalized attractor influence per segment.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable milling path-painting summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            var attractors = new List<Point3d>();
            // The same values as the registered input defaults; GetData overwrites them below.
            double sampleLength = 2.0;
            double radius = 25.0;
            double minFeed = 0.55;
            double maxFeed = 1.0;
            double minDepth = 0.6;
            double maxDepth = 1.2;
            double minStepOver = 0.0;
            double maxStepOver = 0.0;
            double exponent = 1.0;
            bool invert = false;

            if (!DA.GetDataList(0, paths))
                return;
            // Influence needs a nearest distance, so an empty attractor list stops the solve with
            // an error.
            if (!DA.GetDataList(1, attractors) || attractors.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least one attractor point is required.");
                return;
            }

            DA.GetData(2, ref sampleLength);
            DA.GetData(3, ref radius);
            DA.GetData(4, ref minFeed);
            DA.GetData(5, ref maxFeed);
            DA.GetData(6, ref minDepth);
            DA.GetData(7, ref maxDepth);
            DA.GetData(8, ref minStepOver);
            DA.GetData(9, ref maxStepOver);
            DA.GetData(10, ref exponent);
            DA.GetData(11, ref invert);

            // Lengths are kept positive because they are divisors below. Feed and depth maxima are
            // raised to at least their minima, and the exponent is kept above zero. StepOver
            // bounds are not ordered here.
            sampleLength = Math.Max(0.001, sampleLength);
            radius = Math.Max(0.001, radius);
            minFeed = Math.Max(0.001, minFeed);
            maxFeed = Math.Max(minFeed, maxFeed);
            minDepth = Math.Max(0.0, minDepth);
            maxDepth = Math.Max(minDepth, maxDepth);
            exponent = Math.Max(0.01, exponent);

            var painted = new List<Curve>();
            var influences = new List<double>();
            // The range starts inverted so that the first segment sets both ends; the summary
            // shows "None" when no segments were painted.
            double minObserved = 1.0;
            double maxObserved = 0.0;
            int invalidCount = 0;
            // Counts only paths that pass both checks below, so it numbers painted sources rather
            // than input positions.
            int sourceIndex = 0;

            foreach (var path in paths)
            {
                if (path == null || !path.IsValid)
                {
                    invalidCount++;
                    continue;
                }

                double length = path.GetLength();
                // Zero-length curves are skipped without being counted as invalid.
                if (length <= 1e-9)
                    continue;

                // A length of 9 with a sample length of 2 gives ceil(4.5) = 5 segments of 1.8
                // each; short curves still give one segment.
                int count = Math.Max(1, (int)Math.Ceiling(length / sampleLength));
                for (int i = 0; i < count; i++)
                {
                    // Fractions of total arc length, so segments are equal in length even where
                    // the curve parameter is uneven.
                    double start = i / (double)count;
                    double end = (i + 1) / (double)count;
                    // A failed trim is skipped but still uses its index i, so SegmentIndex values
                    // can have gaps.
                    if (!TryTrim(path, start, end, out Curve segment))
                        continue;

                    Point3d mid = segment.PointAtNormalizedLength(0.5);
                    double distance = NearestDistance(mid, attractors);
                    // Linear falloff to zero at the radius, then raised to the exponent. A
                    // distance of 10 with a radius of 25 gives 0.6, and 0.36 with an exponent of
                    // 2. Points beyond the radius get 0, and a point on an attractor gets 1.
                    double influence = Math.Pow(Clamp01(1.0 - distance / radius), exponent);
                    if (invert)
                        influence = 1.0 - influence;

                    // The copy must come first so that the painted keys below replace any copied
                    // values of the same name.
                    CopyMillingMetadata(path, segment);
                    TrySet(segment, "MillingMarkType", "PaintedMillingPath");
                    TrySet(segment, "SourcePathIndex", sourceIndex);
                    TrySet(segment, "SegmentIndex", i);
                    TrySet(segment, "FieldInfluence", influence);
                    // Influence 0 gives maxFeed, and 1 gives minFeed. With the defaults and an
                    // influence of 0.36, feed is 1 − 0.45 × 0.36 = 0.838 and depth is 0.6 + 0.6 ×
                    // 0.36 = 0.816.
                    TrySet(segment, "FeedScale", Lerp(maxFeed, minFeed, influence));
                    TrySet(segment, "DepthScale", Lerp(minDepth, maxDepth, influence));
                    // When the maximum is 0, no StepOverScale is written, so any value copied from
                    // the source stays. Otherwise it runs from the maximum at influence 0 to the
                    // minimum at influence 1.
                    if (maxStepOver > 0.0)
                    {
                        TrySet(segment, "StepOverScale", Lerp(Math.Max(0.0, minStepOver), maxStepOver, 1.0 - influence));
                    }

                    painted.Add(segment);
                    influences.Add(influence);
                    minObserved = Math.Min(minObserved, influence);
                    maxObserved = Math.Max(maxObserved, influence);
                }

                sourceIndex++;
            }

            DA.SetDataList(0, painted);
            DA.SetDataList(1, influences);
            DA.SetData(2, $"Input Paths: {paths.Count}\n" +
                          $"Invalid Paths: {invalidCount}\n" +
                          $"Attractors: {attractors.Count}\n" +
                          $"Painted Segments: {painted.Count}\n" +
                          $"Sample Length: {sampleLength:0.###}\n" +
                          $"Influence Radius: {radius:0.###}\n" +
                          $"Observed Influence: {(painted.Count == 0 ? "None" : $"{minObserved:0.###} - {maxObserved:0.###}")}\n" +
                          $"Feed Scale Range: {minFeed:0.###} - {maxFeed:0.###}\n" +
                          $"Depth Scale Range: {minDepth:0.###} - {maxDepth:0.###}\n" +
                          $"StepOver Scale: {(maxStepOver > 0.0 ? $"{minStepOver:0.###} - {maxStepOver:0.###}" : "Unset")}");
        }

        /// <summary>
        /// Converts both arc-length fractions to curve parameters and rejects failed or
        /// non-increasing conversions, and trims that return null or have near-zero length.
        /// </summary>
        private static bool TryTrim(Curve path, double start, double end, out Curve segment)
        {
            segment = null;
            if (!path.NormalizedLengthParameter(start, out double t0) ||
                !path.NormalizedLengthParameter(end, out double t1) ||
                t1 <= t0)
                return false;

            segment = path.Trim(t0, t1);
            return segment != null && segment.GetLength() > 1e-9;
        }

        /// <summary>
        /// Linear scan over all attractors; an empty list would return positive infinity.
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
        /// Copies only the listed keys that the source has. Each key has its own try, so one
        /// failing key does not stop the rest.
        /// </summary>
        private static void CopyMillingMetadata(Curve source, Curve target)
        {
            string[] keys =
            {
                "MillingMarkType",
                "MarkIndex",
                "PassIndex",
                "CutZ",
                "FieldInfluence",
                "FeedScale",
                "DepthScale",
                "DepthReferenceZ",
                "StepOverScale",
                "CurvatureScore",
                "NormalOffset",
                "SurfaceProjected",
                "ScallopHeight"
            };

            foreach (var key in keys)
            {
                try
                {
                    if (source.UserDictionary.ContainsKey(key))
                    {
                        SetDictionaryValue(target, key, source.UserDictionary[key]);
                    }
                }
                catch
                {
                    // Preserve best-effort behavior for curves without a writable dictionary.
                }
            }
        }

        /// <summary>
        /// Stores doubles, ints and bools as their own types and widens floats to double; any other
        /// value is stored as its text form.
        /// </summary>
        private static void SetDictionaryValue(Curve curve, string key, object value)
        {
            switch (value)
            {
                case double d:
                    curve.UserDictionary.Set(key, d);
                    break;
                case float f:
                    curve.UserDictionary.Set(key, (double)f);
                    break;
                case int i:
                    curve.UserDictionary.Set(key, i);
                    break;
                case bool b:
                    curve.UserDictionary.Set(key, b);
                    break;
                default:
                    curve.UserDictionary.Set(key, value?.ToString() ?? string.Empty);
                    break;
            }
        }

        /// <summary>
        /// Same storage rules as SetDictionaryValue except that a float falls through to its text
        /// form; any exception is swallowed.
        /// </summary>
        private static void TrySet(Curve curve, string key, object value)
        {
            try
            {
                switch (value)
                {
                    case double d:
                        curve.UserDictionary.Set(key, d);
                        break;
                    case int i:
                        curve.UserDictionary.Set(key, i);
                        break;
                    case bool b:
                        curve.UserDictionary.Set(key, b);
                        break;
                    default:
                        curve.UserDictionary.Set(key, value?.ToString() ?? string.Empty);
                        break;
                }
            }
            catch
            {
                // Preserve best-effort metadata writes for curves without dictionaries.
            }
        }

        /// <summary>
        /// t is clamped, so the result always stays between a and b.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
        private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));

        public override Guid ComponentGuid => new Guid("3F181D71-D26C-4B42-9D9F-11F5808A8A27");
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("PaintBrush.png");
    }
}
