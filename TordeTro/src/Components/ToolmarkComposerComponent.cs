/*
 * Takes a list of curves, drops null or invalid ones, and can reorder the rest by a greedy
 * nearest-endpoint walk, then reports each path's stored metadata. SolveInstance picks a start
 * point in priority order: the explicit Start Point if valid, else the stream's current position,
 * else none. It passes copies of the valid curves to Compose. Compose returns them unchanged,
 * orders them all through OrderNearest, or orders each MillingMarkType group in turn, starting
 * each group where the previous one ended. ReadString and ReadDouble swallow exceptions and return
 * null, so missing or broken metadata falls back to defaults in the reports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class ToolmarkComposerComponent : GH_Component
    {
        public ToolmarkComposerComponent()
            : base("Toolmark Composer", "MillCompose",
                  "Merges, sorts, and reports milling toolmark path sets while preserving mark metadata.",
                  "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolmark Paths", "P", "Milling toolmark paths to compose.", GH_ParamAccess.list);
            p.AddPointParameter("Start Point", "S", "Optional start point for nearest sorting.", GH_ParamAccess.item);
            // Index 1 is Start Point; when it is unwired, GetData returns false and no explicit
            // start is used.
            p[1].Optional = true;
            p.AddBooleanParameter("Sort Nearest", "Sort", "Greedily sort paths by nearest next start.", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Preserve Groups", "Group", "If true, sort within each MillingMarkType group instead of mixing all paths.", GH_ParamAccess.item, true);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream used as the sorting start point when Start Point is unwired.", GH_ParamAccess.item);
            p[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Composed Paths", "P", "Composed milling toolmark paths.", GH_ParamAccess.list);
            p.AddCurveParameter("Preview Links", "L", "Rapid-link preview between composed paths.", GH_ParamAccess.list);
            p.AddTextParameter("Mark Types", "T", "Resolved MillingMarkType per path.", GH_ParamAccess.list);
            p.AddTextParameter("Path Reports", "R", "One readable report per composed path.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable composition summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var input = new List<Curve>();
            var startInput = Point3d.Unset;
            bool sortNearest = true;
            bool preserveGroups = true;
            GH_GCodeSettings? streamInput = null;

            if (!DA.GetDataList(0, input)) return;
            // An explicit start counts only if it was read and is valid; an unread value stays
            // Point3d.Unset, which is not valid.
            bool haveExplicitStart = DA.GetData(1, ref startInput) && startInput.IsValid;
            DA.GetData(2, ref sortNearest);
            DA.GetData(3, ref preserveGroups);
            DA.GetData(4, ref streamInput);

            // The "as" cast yields null for any other settings type, which disables the stream
            // fallback.
            var stream = streamInput?.Value as MillingGCodeSettings;
            Point3d start = startInput;
            bool haveStart = haveExplicitStart;
            bool startFromStream = false;
            // The stream position is used only when no explicit start exists and the position
            // itself is valid.
            if (!haveStart && stream != null && stream.CurrentPosition.IsValid)
            {
                start = stream.CurrentPosition;
                haveStart = true;
                startFromStream = true;
            }

            var valid = new List<Curve>();
            int invalid = 0;
            foreach (var curve in input)
            {
                if (curve == null || !curve.IsValid)
                {
                    invalid++;
                    continue;
                }
                // Copies are composed, so the reordered outputs are separate curve objects from
                // the wired inputs.
                valid.Add(curve.DuplicateCurve());
            }

            // A null start makes OrderNearest begin at the first path's own start point.
            List<Curve> ordered = Compose(valid, haveStart ? start : (Point3d?)null, sortNearest, preserveGroups, out var links);
            var markTypes = new List<string>();
            var pathReports = new List<string>();
            // Case-insensitive keys merge labels like "Cut" and "cut" into one count, matching the
            // grouping comparer in Compose.
            var typeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            double totalLength = 0;

            for (int i = 0; i < ordered.Count; i++)
            {
                var curve = ordered[i];
                // A missing type is labelled "(unset)", the same label Compose groups such paths
                // under.
                string type = ReadString(curve, "MillingMarkType") ?? "(unset)";
                // NaN marks a missing CutZ so the report prints "unset" instead of a number.
                double cutZ = MillingCurveMetadata.ReadDouble(curve, "CutZ") ?? double.NaN;
                bool projected = MillingCurveMetadata.ReadBool(curve, "SurfaceProjected") ?? false;
                double influence = ReadDouble(curve, "FieldInfluence") ?? 0;
                double feedScale = ReadDouble(curve, "FeedScale") ?? 1;
                double depthScale = ReadDouble(curve, "DepthScale") ?? 1;
                double length = curve.GetLength();
                totalLength += length;

                markTypes.Add(type);
                // Example: "2: TopographicTexture, Length 12.5, Influence 0, FeedScale 1,
                // DepthScale 1, CutZ -0.5, SurfaceProjected False".
                pathReports.Add($"{i}: {type}, Length {length:0.###}, Influence {influence:0.###}, FeedScale {feedScale:0.###}, DepthScale {depthScale:0.###}, CutZ {(double.IsNaN(cutZ) ? "unset" : cutZ.ToString("0.###"))}, SurfaceProjected {projected}");
                if (!typeCounts.ContainsKey(type)) typeCounts[type] = 0;
                typeCounts[type]++;
            }

            DA.SetDataList(0, ordered);
            DA.SetDataList(1, links);
            DA.SetDataList(2, markTypes);
            DA.SetDataList(3, pathReports);
            // The Start Source line shows which start was chosen even when Sort Nearest is off and
            // no start was used.
            DA.SetData(4,
                $"Input Paths: {input.Count}\n" +
                $"Valid Paths: {valid.Count}\n" +
                $"Invalid Paths: {invalid}\n" +
                $"Composed Paths: {ordered.Count}\n" +
                $"Preview Links: {links.Count}\n" +
                $"Sort Nearest: {sortNearest}\n" +
                $"Preserve Groups: {preserveGroups}\n" +
                $"Start Source: {(startFromStream ? "Milling Stream Current Position" : haveStart ? "Start Point" : "First Path")}\n" +
                $"Mark Type Groups: {typeCounts.Count}\n" +
                $"Total Cut Length: {totalLength:0.###}\n" +
                $"Types: {string.Join(", ", typeCounts.Select(pair => $"{pair.Key}={pair.Value}"))}");
        }

        /// <summary>
        /// With sorting off, the input list itself is returned and links stay empty. With groups
        /// kept, GroupBy visits types in the order their first path appears, not by distance. Types
        /// A, B, A in the input give group A with two paths, then group B. Each group starts at the
        /// end of the previous group, so OrderNearest also emits the rapid link between groups.
        /// </summary>
        private static List<Curve> Compose(List<Curve> input, Point3d? start, bool sortNearest, bool preserveGroups, out List<Curve> links)
        {
            links = new List<Curve>();
            if (!sortNearest)
                return input;

            if (!preserveGroups)
                return OrderNearest(input, start, out links);

            var ordered = new List<Curve>();
            var currentStart = start;
            foreach (var group in input.GroupBy(curve => ReadString(curve, "MillingMarkType") ?? "(unset)", StringComparer.OrdinalIgnoreCase))
            {
                var part = OrderNearest(group, currentStart, out var partLinks);
                ordered.AddRange(part);
                links.AddRange(partLinks);
                // An empty result leaves currentStart unchanged, so the next group chains from the
                // last real path end.
                if (part.Count > 0)
                {
                    currentStart = part[part.Count - 1].PointAtEnd;
                }
            }

            return ordered;
        }

        /// <summary>
        /// Greedy ordering: from the current point, every remaining curve's start and end are
        /// measured, and the closest wins. If the end is closest, the curve is reversed so it runs
        /// toward its far end. Strict "&lt;" means ties go to the lower index and to the start end.
        /// Example: current (0,0,0) and a curve from (5,0,0) to (1,0,0) give start distance 5 and
        /// end distance 1. The curve is reversed, and a link runs from (0,0,0) to (1,0,0). The scan
        /// is quadratic in the path count.
        /// </summary>
        private static List<Curve> OrderNearest(IEnumerable<Curve> source, Point3d? start, out List<Curve> links)
        {
            links = new List<Curve>();
            // Filtering and duplicating here mean Reverse only ever changes this method's own
            // copies.
            var remaining = source
                .Where(curve => curve != null && curve.IsValid)
                .Select(curve => curve.DuplicateCurve())
                .ToList();
            var ordered = new List<Curve>();
            // The origin fallback applies only when nothing remains, in which case the loop below
            // does not run.
            var current = start ?? (remaining.Count > 0 ? remaining[0].PointAtStart : Point3d.Origin);

            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                bool bestReverse = false;
                double best = double.PositiveInfinity;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double startDistance = remaining[i].PointAtStart.DistanceTo(current);
                    double endDistance = remaining[i].PointAtEnd.DistanceTo(current);
                    if (startDistance < best)
                    {
                        best = startDistance;
                        bestIndex = i;
                        bestReverse = false;
                    }
                    if (endDistance < best)
                    {
                        best = endDistance;
                        bestIndex = i;
                        bestReverse = true;
                    }
                }

                var next = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
                if (bestReverse) next.Reverse();

                // No link is added when the gap is within 1e-9, so there can be fewer links than
                // paths.
                if (current.DistanceTo(next.PointAtStart) > 1e-9)
                {
                    links.Add(new LineCurve(current, next.PointAtStart));
                }
                ordered.Add(next);
                current = next.PointAtEnd;
            }

            return ordered;
        }

        /// <summary>
        /// Returns the stored value's ToString, or null when the key is absent, the value is null,
        /// or the read throws.
        /// </summary>
        private static string? ReadString(Curve curve, string key)
        {
            try
            {
                if (curve.UserDictionary.ContainsKey(key))
                    return curve.UserDictionary[key]?.ToString();
            }
            catch
            {
                // Metadata must not block toolpath composition.
            }
            return null;
        }

        /// <summary>
        /// Accepts double, float and int values directly. Otherwise it parses the value's text with
        /// the current culture, returning null for non-numeric text, a missing key or any
        /// exception.
        /// </summary>
        private static double? ReadDouble(Curve curve, string key)
        {
            try
            {
                if (!curve.UserDictionary.ContainsKey(key)) return null;
                object? value = curve.UserDictionary[key];
                if (value is double doubleValue) return doubleValue;
                if (value is float floatValue) return floatValue;
                if (value is int intValue) return intValue;
                if (double.TryParse(value?.ToString(), out double parsed)) return parsed;
            }
            catch
            {
                // Metadata must not block toolpath composition.
            }
            return null;
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AB19B452-D288-40B3-81F7-83AD760C7FC2");

        protected override Bitmap? Icon => IconLoader.Load("ToolmarkComposerIcon.png");
    }
}
