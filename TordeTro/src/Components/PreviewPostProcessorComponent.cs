/*
 * Previews a post profile against a G-code stream without changing the stream. It reads the
 * settings' G-code text and a post profile, then runs PostProcessor.Apply with a spindle speed
 * taken from milling settings. BuildDiff compares original and posted text position by position,
 * capped at a maximum number of entries. BuildSummary describes the line counts, the enabled post
 * options and how much of the diff was shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using TordeTro.Posts;

namespace TordeTro.Components
{
    public class PreviewPostProcessorComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;

        public PreviewPostProcessorComponent()
            : base(
                "Preview Post Processor",
                "PreviewPost",
                "Previews how a post profile changes a G-code stream before applying it.",
                "TordeTro",
                "01 Stream"
            )
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "Input G-code settings stream to preview.", GH_ParamAccess.item);
            p.AddParameter(new Param_PostProfile(), "Post Profile", "Post", "Post profile used to preview controller-specific output.", GH_ParamAccess.item);
            p.AddIntegerParameter("Max Diff Lines", "Max", "Maximum changed line entries to output in the diff preview.", GH_ParamAccess.item, 80);
            // Only the diff limit is optional; a missing stream or profile makes SolveInstance
            // return with no outputs.
            p[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Original GCode", "Original", "Incoming G-code text before post processing.", GH_ParamAccess.item);
            p.AddTextParameter("Posted GCode", "Posted", "G-code text after post processing.", GH_ParamAccess.item);
            p.AddTextParameter("Diff", "Diff", "Compact line-by-line change preview.", GH_ParamAccess.list);
            p.AddIntegerParameter("Changed Lines", "Changed", "Number of line positions changed by the post processor.", GH_ParamAccess.item);
            p.AddTextParameter("Extension", "Ext", "Suggested file extension from the post profile.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable summary of post changes.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings ghSettings = null;
            GH_PostProfile ghPost = null;
            int maxDiffLines = 80;

            if (!DA.GetData(0, ref ghSettings)) return;
            if (!DA.GetData(1, ref ghPost)) return;
            // The return value is ignored, so the default of 80 stays when nothing is connected.
            DA.GetData(2, ref maxDiffLines);

            BaseGCodeSettings settings = ghSettings?.Value;
            PostProfile post = ghPost?.Value;

            if (settings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid G-code settings input.");
                return;
            }

            if (post == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid post profile input.");
                return;
            }

            // Zero or negative limits are raised to 1 so the diff always shows at least one entry
            // when something changed.
            maxDiffLines = Math.Max(1, maxDiffLines);

            // A null G-code buffer is treated as empty text.
            PostProcessResult result = PostProcessor.Apply(settings.GCode?.ToString() ?? string.Empty, post, DefaultSpindle(settings));
            List<string> diff = BuildDiff(result.OriginalGCode, result.PostedGCode, maxDiffLines, out int omitted);

            DA.SetData(0, result.OriginalGCode);
            DA.SetData(1, result.PostedGCode);
            DA.SetDataList(2, diff);
            DA.SetData(3, result.ChangedLineCount);
            DA.SetData(4, result.SuggestedExtension);
            DA.SetData(5, BuildSummary(post, result, diff.Count, omitted));
        }

        /// <summary>
        /// Compares lines by index, not by alignment, so one inserted header line shifts every
        /// later line and each shifted position counts as changed. For example, one header added to
        /// a three-line program gives four changed positions. The limit applies to output entries.
        /// A changed line needs two entries ("-" then "+"), while omitted counts positions. The
        /// trailing note can push the list one entry past the limit.
        /// </summary>
        private static List<string> BuildDiff(string original, string posted, int maxLines, out int omitted)
        {
            IReadOnlyList<string> originalLines = PostProcessor.SplitLines(original ?? string.Empty);
            IReadOnlyList<string> postedLines = PostProcessor.SplitLines(posted ?? string.Empty);
            int maxCount = Math.Max(originalLines.Count, postedLines.Count);

            var diff = new List<string>();
            omitted = 0;

            for (int i = 0; i < maxCount; i++)
            {
                // Null marks a position beyond the end of one side; it never equals an actual
                // line, so added or dropped lines are always reported.
                string before = i < originalLines.Count ? originalLines[i] : null;
                string after = i < postedLines.Count ? postedLines[i] : null;
                // The comparison is ordinal, so a change only in letter case still counts as a
                // difference.
                if (string.Equals(before, after, StringComparison.Ordinal)) continue;

                if (diff.Count >= maxLines)
                {
                    omitted++;
                    continue;
                }

                string lineNumber = (i + 1).ToString();
                if (before == null)
                    diff.Add("line " + lineNumber + ": + " + after);
                else if (after == null)
                    diff.Add("line " + lineNumber + ": - " + before);
                else
                {
                    diff.Add("line " + lineNumber + ": - " + before);
                    // If only the "-" entry fits, the position is also counted as omitted even
                    // though its old line is already shown.
                    if (diff.Count >= maxLines)
                    {
                        omitted++;
                    }
                    else
                    {
                        diff.Add("line " + lineNumber + ": + " + after);
                    }
                }
            }

            if (diff.Count == 0) diff.Add("No post changes detected.");
            if (omitted > 0) diff.Add($"... {omitted} additional changed line positions omitted.");
            return diff;
        }

        private static string BuildSummary(PostProfile post, PostProcessResult result, int diffLineCount, int omitted)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Post: {post.Name} ({post.Controller})");
            sb.AppendLine($"Extension: {result.SuggestedExtension}");
            sb.AppendLine($"Lines: {result.OriginalLineCount} original -> {result.PostedLineCount} posted; {result.ChangedLineCount} changed positions.");

            var options = new List<string>();
            if (result.InsertedHeaderLineCount > 0) options.Add($"{result.InsertedHeaderLineCount} header line(s)");
            if (result.InsertedFooterLineCount > 0) options.Add($"{result.InsertedFooterLineCount} footer line(s)");
            if (result.RemovedBlankLineCount > 0) options.Add($"{result.RemovedBlankLineCount} blank line(s) removed");
            // The clamped values shown here are what the summary displays, not necessarily what
            // the post used.
            if (post.AddLineNumbers) options.Add($"line numbers N{Math.Max(0, post.LineNumberStart)} step {Math.Max(1, post.LineNumberIncrement)}");
            if (post.ForceUppercase) options.Add("uppercase output");
            // The semicolon style is not listed; any other style is named.
            if (post.CommentStyle != PostCommentStyle.Semicolon) options.Add($"comment style {post.CommentStyle}");
            // Decimal settings are always listed, whatever other options are enabled.
            options.Add($"{Math.Max(0, post.DecimalPlaces)} decimal place(s), trim zeros {(post.TrimTrailingZeros ? "on" : "off")}");
            if (post.CommandReplacements != null && post.CommandReplacements.Count > 0) options.Add($"{post.CommandReplacements.Count} custom replacement(s)");
            sb.AppendLine(options.Count == 0 ? "Post options: no structural post options enabled." : "Post options: " + string.Join(", ", options) + ".");
            // The count includes the "No post changes" or omission note when one was appended.
            sb.Append($"Diff preview: {diffLineCount} output line(s)");
            if (omitted > 0) sb.Append($", {omitted} changed position(s) omitted");
            sb.Append(".");
            return sb.ToString();
        }

        private static double DefaultSpindle(BaseGCodeSettings settings)
        {
            // Settings that are not milling settings pass a spindle speed of 0.
            return settings is MillingGCodeSettings milling ? milling.SpindleSpeed : 0.0;
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("PreviewPostIcon.png");

        public override Guid ComponentGuid => new Guid("A4E7B3B5-DA91-48E4-A12E-64F98B8C18F4");
    }
}
