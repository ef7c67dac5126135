/*
 * Collects statistics from G-code that arrives as settings goo, a string or other goo. It walks
 * the text line by line and reports line count, command inventory, rapid and feed lengths, an
 * estimated motion time and XY bounds. Each line has its comments removed, is upper-cased, and is
 * split into letter–number words by a regex. G and M words are tallied, F updates a modal feed
 * rate, and X/Y/Z values move a modal position that begins at the Start input. The motion mode set
 * by the last G0–G3 persists across lines, and G92 resets the position without adding distance.
 * Distances are straight lines between endpoints, and all results collect in a Stats object that
 * BuildSummary formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class GCodeStatsComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Matches a letter followed by an optional sign, digits and an optional fraction;
        /// "G1X10.5Y-2" yields G 1, X 10.5 and Y -2, while ".5" after a letter reads as 0.5.
        /// Exponents are not matched.
        /// </summary>
        private static readonly Regex WordPattern = new Regex(
            @"(?<letter>[A-Z])(?<value>[-+]?\d*\.?\d+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public GCodeStatsComponent()
          : base("GCode Stats", "GStats",
                 "Audits G-code text or a G-code stream for line counts, motion counts, approximate travel lengths, bounds, and command inventory.",
                 "TordeTro", "01 Stream")
        {
        }

        // ---------------------------------------------------------------------
        // Parameters
        // ---------------------------------------------------------------------

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("GCode", "G", "G-code stream or raw G-code text to audit.", GH_ParamAccess.item);
            p.AddPointParameter("Start", "S", "Optional starting position for modal coordinate parsing.", GH_ParamAccess.item, Point3d.Origin);
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Summary", "S", "Readable G-code statistics summary.", GH_ParamAccess.item);
            p.AddTextParameter("Commands", "C", "Command inventory as command: count.", GH_ParamAccess.list);
            p.AddRectangleParameter("Bounds", "B", "Approximate XY bounds reached by parsed X/Y motion.", GH_ParamAccess.item);
            p.AddIntegerParameter("Line Count", "L", "Total non-empty G-code line count.", GH_ParamAccess.item);
            p.AddNumberParameter("Rapid Length", "RL", "Approximate G0 travel length.", GH_ParamAccess.item);
            p.AddNumberParameter("Feed Length", "FL", "Approximate G1/G2/G3 feed length. Arc moves are measured by endpoint chord.", GH_ParamAccess.item);
            p.AddNumberParameter("Estimated Time (min)", "T", "Approximate motion time from F words and distances.", GH_ParamAccess.item);
        }

        // ---------------------------------------------------------------------
        // Solve
        // ---------------------------------------------------------------------

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object raw = null;
            Point3d start = Point3d.Origin;

            if (!DA.GetData(0, ref raw)) return;
            // The return value is ignored, so start stays at the origin when nothing is supplied.
            DA.GetData(1, ref start);

            string gcode = ExtractGCode(raw);
            // On empty input every output still gets a neutral value (zero, an unset rectangle or
            // an empty list) next to the warning.
            if (string.IsNullOrWhiteSpace(gcode))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid G-code text found.");
                DA.SetData(0, "No valid G-code text found.");
                DA.SetDataList(1, Array.Empty<string>());
                DA.SetData(2, Rectangle3d.Unset);
                DA.SetData(3, 0);
                DA.SetData(4, 0.0);
                DA.SetData(5, 0.0);
                DA.SetData(6, 0.0);
                return;
            }

            // An invalid Start point is replaced with the origin before parsing.
            var stats = Analyze(gcode, start.IsValid ? start : Point3d.Origin);

            DA.SetData(0, BuildSummary(stats));
            // The sort compares keys as text, so "G10" comes before "G2".
            DA.SetDataList(1, stats.CommandCounts
                .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kvp => $"{kvp.Key}: {kvp.Value}"));
            DA.SetData(2, BuildBoundsRectangle(stats.Bounds));
            DA.SetData(3, stats.LineCount);
            DA.SetData(4, stats.RapidLength);
            DA.SetData(5, stats.FeedLength);
            DA.SetData(6, stats.EstimatedMinutes);
        }

        // ---------------------------------------------------------------------
        // Analysis
        // ---------------------------------------------------------------------

        private static string ExtractGCode(object input)
        {
            // Settings goo is checked first and its GCode value is turned into text with ToString.
            if (input is GH_GCodeSettings settings && settings.Value?.GCode != null)
                return settings.Value.GCode.ToString();

            if (input is string s)
                return s;

            if (input is GH_String text)
                return text.Value;

            // Other goo is unwrapped through ScriptVariable, which may give either a string or
            // settings goo.
            if (input is IGH_Goo goo)
            {
                if (goo.ScriptVariable() is string casted)
                    return casted;
                if (goo.ScriptVariable() is GH_GCodeSettings settingsGoo && settingsGoo.Value?.GCode != null)
                    return settingsGoo.Value.GCode.ToString();
            }

            // Any other input yields an empty string, which leads to the warning path in
            // SolveInstance.
            return string.Empty;
        }

        private static Stats Analyze(string gcode, Point3d start)
        {
            var stats = new Stats();
            var current = start;
            var bounds = BoundingBox.Empty;
            bool hasMove = false;
            // A value of -1 means no G0–G3 has appeared yet.
            int activeMotionCommand = -1;
            // The feed of 1000 is used for time until a positive F word appears; time is distance
            // divided by feed, so it is in minutes when F is in units per minute.
            double currentFeed = 1000.0;

            foreach (var rawLine in SplitLines(gcode))
            {
                string line = StripComment(rawLine);
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // A line counts as soon as it has content after comment removal, even if it holds
                // no recognizable words.
                stats.LineCount++;

                var words = ParseWords(line);
                if (words.Count == 0)
                    continue;

                foreach (var commandWord in words.Where(w => w.Letter == 'G'))
                {
                    // Codes are rounded to integers, so G92.1 counts as G92; when one line has
                    // several G0–G3 words, the last one becomes the motion mode.
                    int code = (int)Math.Round(commandWord.Value);
                    Count(stats.CommandCounts, "G" + code.ToString(CultureInfo.InvariantCulture));
                    if (code is 0 or 1 or 2 or 3)
                        activeMotionCommand = code;
                }

                foreach (var commandWord in words.Where(w => w.Letter == 'M'))
                {
                    int code = (int)Math.Round(commandWord.Value);
                    Count(stats.CommandCounts, "M" + code.ToString(CultureInfo.InvariantCulture));
                }

                // LastOrDefault returns a Word whose Letter is '\0' when the line has no F, which
                // the letter check catches. An F of zero or less leaves the feed unchanged.
                var feedWord = words.LastOrDefault(w => w.Letter == 'F');
                if (feedWord.Letter == 'F' && feedWord.Value > 0)
                    currentFeed = feedWord.Value;

                // When an axis repeats on one line, its last value wins.
                double? x = LastValue(words, 'X');
                double? y = LastValue(words, 'Y');
                double? z = LastValue(words, 'Z');

                // A line without axis words causes no motion, although its G, M and F words have
                // already taken effect above.
                if (x == null && y == null && z == null)
                    continue;

                // G92 sets the position without moving, and the motion mode stays as it was.
                if (words.Any(w => w.Letter == 'G' && (int)Math.Round(w.Value) == 92))
                {
                    // The reset adds no length or time and does not extend the bounds.
                    current = new Point3d(x ?? current.X, y ?? current.Y, z ?? current.Z);
                    continue;
                }

                // Axis words seen before any G0–G3 are ignored entirely, and the position is not
                // updated.
                if (activeMotionCommand < 0)
                    continue;

                // Missing axes keep their current values, which is the modal behavior.
                var target = new Point3d(x ?? current.X, y ?? current.Y, z ?? current.Z);
                double distance = current.DistanceTo(target);

                // A zero-length move adds no count, length or time, but its target still enters
                // the bounds.
                if (distance > 0)
                {
                    if (activeMotionCommand == 0)
                    {
                        stats.RapidMoveCount++;
                        stats.RapidLength += distance;
                    }
                    else if (activeMotionCommand is 1 or 2 or 3)
                    {
                        // G2 and G3 are measured by chord, so a half circle of radius 10 adds 20
                        // rather than about 31.4.
                        if (activeMotionCommand == 1)
                            stats.LinearFeedMoveCount++;
                        else
                            stats.ArcMoveCount++;

                        stats.FeedLength += distance;
                    }

                    // Rapid moves also use the current feed; for example, 500 units at F1500 adds
                    // about 0.333 minutes.
                    if (currentFeed > 0)
                        stats.EstimatedMinutes += distance / currentFeed;
                }

                // The box starts at the first move target, so the start point is not included in
                // it.
                if (!hasMove)
                {
                    bounds = new BoundingBox(target, target);
                    hasMove = true;
                }
                else
                {
                    bounds.Union(target);
                }

                current = target;
            }

            stats.Bounds = hasMove ? bounds : BoundingBox.Empty;
            return stats;
        }

        private static string BuildSummary(Stats stats)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Lines: {stats.LineCount}");
            sb.AppendLine($"Moves: G0 {stats.RapidMoveCount}, G1 {stats.LinearFeedMoveCount}, G2/G3 {stats.ArcMoveCount}");
            sb.AppendLine($"Rapid Length: {stats.RapidLength:0.###}");
            sb.AppendLine($"Feed Length: {stats.FeedLength:0.###}");
            sb.AppendLine($"Estimated Motion Time: {stats.EstimatedMinutes:0.###} min");
            // An empty box is invalid, which makes the summary print Unset when no move occurred.
            if (stats.Bounds.IsValid)
            {
                sb.AppendLine($"Bounds XY: {stats.Bounds.Min.X:0.###},{stats.Bounds.Min.Y:0.###} to {stats.Bounds.Max.X:0.###},{stats.Bounds.Max.Y:0.###}");
                sb.Append($"Size XY: {stats.Bounds.Max.X - stats.Bounds.Min.X:0.###} x {stats.Bounds.Max.Y - stats.Bounds.Min.Y:0.###}");
            }
            else
            {
                sb.Append("Bounds XY: Unset");
            }

            // The bounds text above ends without a line break, so the note is placed on its own
            // line here.
            if (stats.ArcMoveCount > 0)
                sb.AppendLine().Append("Note: arc lengths/bounds are approximated by endpoint chord.");

            return sb.ToString();
        }

        private static IReadOnlyList<string> SplitLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
            // CRLF and lone CR endings are normalized to LF; the empty strings left by blank lines
            // are skipped later.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        private static string StripComment(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return string.Empty;
            // Everything after a ';' is dropped.
            int semi = line.IndexOf(';');
            string code = semi >= 0 ? line.Substring(0, semi) : line;

            int paren = code.IndexOf('(');
            // Parenthesized comments are removed one pair at a time, so "G1 (a) X5 (b)" becomes
            // "G1  X5". An unclosed '(' stops the loop and leaves the rest of the line in place.
            int close = code.IndexOf(')', paren + 1);
            while (paren >= 0 && close > paren)
            {
                code = code.Remove(paren, close - paren + 1);
                paren = code.IndexOf('(');
                close = code.IndexOf(')', paren + 1);
            }

            return code.Trim().ToUpperInvariant();
        }

        private static List<Word> ParseWords(string code)
        {
            var result = new List<Word>();
            foreach (Match match in WordPattern.Matches(code))
            {
                char letter = char.ToUpperInvariant(match.Groups["letter"].Value[0]);
                // Values that fail to parse are skipped rather than stored as zero.
                if (!double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    continue;
                result.Add(new Word(letter, value));
            }
            return result;
        }

        /// <summary>
        /// Returns the last value for the letter, or null when the letter is absent.
        /// </summary>
        private static double? LastValue(IEnumerable<Word> words, char letter)
        {
            double? value = null;
            foreach (var word in words)
            {
                if (word.Letter == letter)
                    value = word.Value;
            }
            return value;
        }

        /// <summary>
        /// Only X and Y are used; the box's Z range is dropped in favor of the world XY plane.
        /// </summary>
        private static Rectangle3d BuildBoundsRectangle(BoundingBox bounds)
        {
            if (!bounds.IsValid)
                return Rectangle3d.Unset;

            return new Rectangle3d(Plane.WorldXY, new Interval(bounds.Min.X, bounds.Max.X), new Interval(bounds.Min.Y, bounds.Max.Y));
        }

        private static void Count(Dictionary<string, int> counts, string key)
        {
            // The dictionary compares keys without case, so "g1" and "G1" share one count.
            if (counts.ContainsKey(key))
                counts[key]++;
            else
                counts[key] = 1;
        }

        protected override System.Drawing.Bitmap Icon
            => IconLoader.Load("GCodeStatsIcon.png");

        public override Guid ComponentGuid =>
              new Guid("D2F08F71-165E-4AE3-8C2B-DF8C599FA742");

        private readonly struct Word
        {
            public Word(char letter, double value)
            {
                Letter = letter;
                Value = value;
            }

            public char Letter { get; }

            public double Value { get; }
        }

        /// <summary>
        /// A mutable accumulator that Analyze fills in a single pass and BuildSummary reads.
        /// </summary>
        private class Stats
        {
            public int LineCount { get; set; }

            public int RapidMoveCount { get; set; }

            public int LinearFeedMoveCount { get; set; }

            public int ArcMoveCount { get; set; }

            public double RapidLength { get; set; }

            public double FeedLength { get; set; }

            public double EstimatedMinutes { get; set; }

            /// <summary>
            /// Bounds stays Empty and therefore invalid unless at least one move target was
            /// recorded.
            /// </summary>
            public BoundingBox Bounds { get; set; } = BoundingBox.Empty;

            public Dictionary<string, int> CommandCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
