/*
 * Checks a G-code stream against a post profile before export and reports the problems it finds as
 * errors or warnings. SolveInstance reads both inputs, splits the stream text into lines and
 * strips comments from each line. It then counts arc lines, arc lines that carry a Z word, and the
 * rotary axis letters used. Those counts are compared with the post's arc and helical flags, and
 * ValidateKnifeAxis and ValidatePostMapping add to the same issue list. Emit turns that list into
 * the three outputs, and only error-level issues make the stream incompatible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;

namespace TordeTro.Components;

public class ValidatePostCompatibilityComponent : GH_Component
{
    /// <summary>
    /// Matches G2, G3, G02 or G03 as a whole word: it must start the line or follow whitespace, and
    /// be followed by whitespace or the line end. "G02 X1 Y2" matches, while "G2X1Y2" with nothing
    /// after the code word does not.
    /// </summary>
    private static readonly Regex ArcPattern = new(
        @"(^|\s)G0?[23](\s|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches a Z word such as "Z-1.5" or "Z.5" at the line start or after whitespace. It is
    /// applied only to arc lines, and the value is never compared, so any Z word marks the arc as
    /// helical.
    /// </summary>
    private static readonly Regex ZWordPattern = new(
        @"(^|\s)Z[-+]?\d*\.?\d+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Captures the letter of each A, B or C word that has a numeric value, such as "C90" or
    /// "a-45", through the named group axis.
    /// </summary>
    private static readonly Regex RotaryWordPattern = new(
        @"(^|\s)(?<axis>[ABC])[-+]?\d*\.?\d+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public ValidatePostCompatibilityComponent()
        : base("Validate Post Compatibility", "ValidatePost",
            "Checks whether a G-code stream appears compatible with a selected post profile before export.",
            "TordeTro", "01 Stream") { }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "G-code settings stream to check.", GH_ParamAccess.item);
        p.AddParameter(new Parameters.Param_PostProfile(), "Post Profile", "Post", "Post profile to check against the stream.", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBooleanParameter("Compatible", "OK", "True when no error-level post compatibility issues were found.", GH_ParamAccess.item);
        p.AddTextParameter("Issues", "I", "Post compatibility issues and warnings.", GH_ParamAccess.list);
        p.AddTextParameter("Summary", "S", "Readable post compatibility summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_GCodeSettings? ghGCode = null;
        Parameters.GH_PostProfile? ghPost = null;
        // GetData returns false when the input has no data, so the component exits without setting
        // outputs. A wrapper that is present but holds a null Value is reported as an error below
        // instead.
        if (!DA.GetData(0, ref ghGCode)) return;
        if (!DA.GetData(1, ref ghPost)) return;

        var settings = ghGCode?.Value;
        var post = ghPost?.Value;
        var issues = new List<Issue>();

        // Each early exit still goes through Emit, so the outputs show the error with zero counts
        // rather than staying empty.
        if (settings == null)
        {
            issues.Add(Error("Stream is null or invalid."));
            Emit(DA, issues, "Unknown", "Unknown", 0, 0, 0);
            return;
        }

        if (post == null)
        {
            issues.Add(Error("Post profile is null or invalid."));
            Emit(DA, issues, settings.GetType().Name, "Unknown", 0, 0, 0);
            return;
        }

        IReadOnlyList<string> lines = Posts.PostProcessor.SplitLines(settings.GCode?.ToString() ?? string.Empty);
        int arcLines = 0;
        int helicalArcLines = 0;
        // Letters are upper-cased on insert, so "c10" and "C20" collapse to one entry, "C".
        var rotaryAxesInStream = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string rawLine in lines)
        {
            // Comments are removed first, so that words inside them, like "(G2 note)", are not
            // counted as arcs or axes.
            var line = StripComment(rawLine);
            if (string.IsNullOrWhiteSpace(line)) continue;

            bool isArc = ArcPattern.IsMatch(line);
            if (isArc)
            {
                arcLines++;
                // Helical lines are a subset of arc lines: "G3 X5 Y5 Z-2 I1 J0" raises both
                // counters, while "G3 X5 Y5 I1 J0" raises only arcLines.
                if (ZWordPattern.IsMatch(line)) helicalArcLines++;
            }

            foreach (Match match in RotaryWordPattern.Matches(line))
                rotaryAxesInStream.Add(match.Groups["axis"].Value.ToUpperInvariant());
        }

        if (!post.SupportsArcs && arcLines > 0)
            issues.Add(Error($"Stream contains {arcLines} G2/G3 arc line(s), but post '{post.Name}' does not support arcs."));

        if (!post.SupportsHelicalMoves && helicalArcLines > 0)
            issues.Add(Error($"Stream contains {helicalArcLines} helical arc line(s) with Z motion, but post '{post.Name}' does not support helical interpolation."));

        ValidateKnifeAxis(settings, post, rotaryAxesInStream, issues);
        ValidatePostMapping(post, issues);

        // This checks the size of the split list, not how many lines survived comment stripping.
        if (lines.Count == 0)
            issues.Add(Warning("Stream contains no G-code text to check."));

        // lineCount is the raw split count, so "Lines Checked" in the summary also includes the
        // blank and comment-only lines that the loop skipped.
        Emit(DA, issues, settings.GetType().Name, post.Name, lines.Count, arcLines, helicalArcLines);
    }

    /// <summary>
    /// Runs two independent checks. A tangential knife stream with no axis letter is an error, and
    /// one whose axis differs from the post's knife axis gets a warning. Separately, any stream
    /// whose rotary words never use the post's knife axis is warned about. An empty post axis
    /// disables both comparisons.
    /// </summary>
    private static void ValidateKnifeAxis(
        BaseGCodeSettings settings,
        Posts.PostProfile post,
        HashSet<string> rotaryAxes,
        List<Issue> issues)
    {
        string postKnifeAxis = NormalizeAxis(post.KnifeRotaryAxisLetter);
        if (settings is TangentialKnifeGCodeSettings tangential)
        {
            string settingsAxis = NormalizeAxis(tangential.RotationAxisLetter);
            if (string.IsNullOrWhiteSpace(settingsAxis))
            {
                issues.Add(Error("Tangential knife stream has no rotary axis letter."));
            }
            else if (!string.IsNullOrWhiteSpace(postKnifeAxis) &&
                     !string.Equals(settingsAxis, postKnifeAxis, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(Warning(
                    $"Tangential stream uses rotary axis {settingsAxis}, but post profile expects {postKnifeAxis}. " +
                    "Rebuild the stream from the selected post before export."));
            }
        }

        // Example: the words A10 and B5 with post axis C give a warning listing "A, B". Adding C20
        // to the stream clears it, because only membership of the post axis is tested.
        if (rotaryAxes.Count > 0 &&
            !string.IsNullOrWhiteSpace(postKnifeAxis) &&
            !rotaryAxes.Contains(postKnifeAxis))
        {
            issues.Add(Warning(
                $"Stream contains rotary axis word(s) {string.Join(", ", rotaryAxes.OrderBy(x => x))}, while post profile knife axis is {postKnifeAxis}."));
        }
    }

    /// <summary>
    /// Looks only at the post's own settings and ignores stream content, and every finding here is
    /// a warning.
    /// </summary>
    private static void ValidatePostMapping(Posts.PostProfile post, List<Issue> issues)
    {
        if (string.IsNullOrWhiteSpace(post.NormalizedExtension()))
            issues.Add(Warning("Post profile has no file extension; export will fall back to .gcode."));

        if (string.IsNullOrWhiteSpace(post.SpindleOnCommand))
            issues.Add(Warning("Spindle-on command mapping is empty. M3 commands may be removed by post processing."));

        if (string.IsNullOrWhiteSpace(post.ProgramEndCommand))
            issues.Add(Warning("Program-end command mapping is empty. M30 commands may be removed by post processing."));

        if (post.CommentStyle == Posts.PostCommentStyle.Remove)
            issues.Add(Warning("Post profile removes comments; setup notes and metadata comments will not appear in exported code."));
    }

    /// <summary>
    /// Counts issues by level and sets one runtime message whose severity follows the worst level
    /// present. It then writes output 0 (compatible), 1 (issue rows) and 2 (summary). It is an
    /// instance method because AddRuntimeMessage belongs to the component.
    /// </summary>
    private void Emit(
        IGH_DataAccess DA,
        IReadOnlyList<Issue> issues,
        string streamType,
        string postName,
        int lineCount,
        int arcLines,
        int helicalArcLines)
    {
        int errors = issues.Count(i => i.Level == IssueLevel.Error);
        int warnings = issues.Count(i => i.Level == IssueLevel.Warning);
        bool compatible = errors == 0;

        if (errors > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Post compatibility found {errors} error(s).");
        else if (warnings > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Post compatibility found {warnings} warning(s).");
        else AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Post compatibility check passed.");

        // Rows are prefixed with the enum name, for example "Warning: ...". An empty list yields a
        // single OK row, so the Issues output is never empty.
        List<string> issueRows = issues.Count == 0
            ? new List<string> { "OK: No post compatibility issues found." }
            : issues.Select(i => $"{i.Level}: {i.Message}").ToList();

        DA.SetData(0, compatible);
        DA.SetDataList(1, issueRows);
        DA.SetData(2, BuildSummary(compatible, streamType, postName, lineCount, arcLines, helicalArcLines, errors, warnings));
    }

    private static string BuildSummary(
        bool compatible,
        string streamType,
        string postName,
        int lineCount,
        int arcLines,
        int helicalArcLines,
        int errors,
        int warnings)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Status: {(compatible ? "Compatible" : "Not compatible")}");
        sb.AppendLine($"Stream Type: {streamType}");
        sb.AppendLine($"Post: {postName}");
        sb.AppendLine($"Lines Checked: {lineCount}");
        sb.AppendLine($"Arc Lines: {arcLines}");
        sb.AppendLine($"Helical Arc Lines: {helicalArcLines}");
        sb.AppendLine($"Errors: {errors}");
        // Append rather than AppendLine, so the summary ends without a trailing newline.
        sb.Append($"Warnings: {warnings}");
        return sb.ToString();
    }

    /// <summary>
    /// Drops everything from the first ';' onward, then repeatedly removes each "(...)" span and
    /// trims the result. For example, "G1 X1 (feed) Y2 ; note" becomes "G1 X1  Y2". A '(' with no
    /// later ')' ends the loop and leaves the rest of the text in place.
    /// </summary>
    private static string StripComment(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return string.Empty;

        int semi = line.IndexOf(';');
        string withoutSemiComment = semi >= 0 ? line[..semi] : line;
        int paren = withoutSemiComment.IndexOf('(');
        int close = withoutSemiComment.IndexOf(')', paren + 1);
        while (paren >= 0 && close > paren)
        {
            withoutSemiComment = withoutSemiComment.Remove(paren, close - paren + 1);
            paren = withoutSemiComment.IndexOf('(');
            close = withoutSemiComment.IndexOf(')', paren + 1);
        }

        return withoutSemiComment.Trim();
    }

    /// <summary>
    /// Reduces an axis setting to its first character in upper case, so " c2 " gives "C". Null,
    /// empty or whitespace input gives an empty string, which callers treat as no axis.
    /// </summary>
    private static string NormalizeAxis(string? axis)
    {
        if (string.IsNullOrWhiteSpace(axis)) return string.Empty;
        string value = axis.Trim().ToUpperInvariant();
        return value.Length == 0 ? string.Empty : value[0].ToString();
    }

    private static Issue Error(string message) => new(IssueLevel.Error, message);
    private static Issue Warning(string message) => new(IssueLevel.Warning, message);

    private enum IssueLevel { Error, Warning }

    /// <summary>
    /// Immutable pair of level and message, collected in the issue list and formatted by Emit.
    /// </summary>
    private readonly struct Issue
    {
        public Issue(IssueLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public IssueLevel Level { get; }
        public string Message { get; }
    }

    protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("ValidatePostIcon.png");

    public override Guid ComponentGuid => new Guid("7AFB5817-6C35-4673-A135-28928C6BE7A3");
}
