/*
 * Audits a post profile on its own, before it is paired with any stream. SolveInstance runs eight
 * validators in a fixed sequence, and each appends errors or warnings to one shared list. Errors
 * mark values the profile cannot use as given, such as negative decimal places or multi-line
 * commands. Warnings flag mappings that are empty or look incomplete. Emit then writes a validity
 * flag that fails only on errors, the issue rows, a capability listing and a short summary, and
 * the last two also accept a null profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;

namespace TordeTro.Components;

public class ValidatePostProfileComponent : GH_Component
{
    public ValidatePostProfileComponent()
        : base("Validate Post Profile", "ValidatePostProfile",
            "Checks a post profile for incomplete mappings, suspicious file extension settings, and knife/arc capability conflicts.",
            "TordeTro", "01 Stream") { }

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddParameter(new Parameters.Param_PostProfile(), "Post Profile", "Post", "Post profile to audit before pairing with a stream.", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBooleanParameter("Valid", "V", "True when no error-level post profile issues were found.", GH_ParamAccess.item);
        p.AddTextParameter("Issues", "I", "Post profile issues and warnings.", GH_ParamAccess.list);
        p.AddTextParameter("Capabilities", "C", "Readable capability and command summary.", GH_ParamAccess.item);
        p.AddTextParameter("Summary", "S", "Short post profile validation summary.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Parameters.GH_PostProfile? ghPost = null;
        // No input means no outputs. A wrapper whose Value is null instead falls through to the
        // error branch below.
        if (!DA.GetData(0, ref ghPost)) return;

        var post = ghPost?.Value;
        var issues = new List<Issue>();

        if (post == null)
        {
            issues.Add(Error("Post profile is null or invalid."));
            // Emit accepts a null post, so the capability and summary outputs still show
            // placeholder text.
            Emit(DA, null, issues);
            return;
        }

        // None of the validators stops the sequence, so one profile can collect issues from all
        // eight. The order only decides the order of the issue rows.
        ValidateIdentity(post, issues);
        ValidateExtension(post, issues);
        ValidateLineNumbers(post, issues);
        ValidateCommandMappings(post, issues);
        ValidateFormatting(post, issues);
        ValidateReplacements(post, issues);
        ValidateCapabilities(post, issues);
        ValidateKnifeSettings(post, issues);

        Emit(DA, post, issues);
    }

    /// <summary>
    /// The runtime message follows the worst level present. Outputs are written by index: 0 valid,
    /// 1 rows, 2 capabilities, 3 summary.
    /// </summary>
    private void Emit(IGH_DataAccess DA, Posts.PostProfile? post, IReadOnlyList<Issue> issues)
    {
        int errors = issues.Count(issue => issue.Level == IssueLevel.Error);
        int warnings = issues.Count(issue => issue.Level == IssueLevel.Warning);
        bool valid = errors == 0;

        if (errors > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Post profile validation found {errors} error(s).");
        else if (warnings > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Post profile validation found {warnings} warning(s).");
        else AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Post profile validation passed.");

        List<string> issueRows = issues.Count == 0
            ? new List<string> { "OK: No post profile issues found." }
            : issues.Select(issue => $"{issue.Level}: {issue.Message}").ToList();

        DA.SetData(0, valid);
        DA.SetDataList(1, issueRows);
        DA.SetData(2, BuildCapabilities(post));
        DA.SetData(3, BuildSummary(post, valid, errors, warnings));
    }

    private static void ValidateIdentity(Posts.PostProfile post, List<Issue> issues)
    {
        if (string.IsNullOrWhiteSpace(post.Name))
            issues.Add(Warning("Post name is empty."));

        if (string.IsNullOrWhiteSpace(post.Controller))
            issues.Add(Warning("Controller name is empty."));
    }

    /// <summary>
    /// An empty extension is only a warning and ends the checks. Otherwise whitespace and the
    /// listed filename characters are tested separately, so an extension holding both a space and
    /// '?' produces two errors.
    /// </summary>
    private static void ValidateExtension(Posts.PostProfile post, List<Issue> issues)
    {
        string extension = post.NormalizedExtension();
        if (string.IsNullOrWhiteSpace(extension))
        {
            issues.Add(Warning("File extension is empty; export will fall back to .gcode."));
            return;
        }

        if (extension.Any(char.IsWhiteSpace))
            issues.Add(Error($"File extension '{extension}' contains whitespace."));

        if (extension.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            issues.Add(Error($"File extension '{extension}' contains invalid filename characters."));
    }

    private static void ValidateLineNumbers(Posts.PostProfile post, List<Issue> issues)
    {
        // Start and increment are checked only when numbering is on. A start of 0 is accepted, and
        // the increment must be at least 1.
        if (!post.AddLineNumbers) return;
        if (post.LineNumberStart < 0)
            issues.Add(Error("Line number start cannot be negative."));
        if (post.LineNumberIncrement <= 0)
            issues.Add(Error("Line number increment must be greater than zero."));
    }

    private static void ValidateCommandMappings(Posts.PostProfile post, List<Issue> issues)
    {
        // An empty mapping warns once. Otherwise the {S} test is a case-insensitive substring
        // search, so "M3 S{s}" passes while "M3" alone warns.
        if (string.IsNullOrWhiteSpace(post.SpindleOnCommand))
            issues.Add(Warning("Spindle-on mapping is empty. M3/M4 lines may be removed."));
        else if (post.SpindleOnCommand.IndexOf("{S}", StringComparison.OrdinalIgnoreCase) < 0)
            issues.Add(Warning("Spindle-on mapping does not include {S}; spindle speed values may be dropped."));

        if (string.IsNullOrWhiteSpace(post.SpindleOffCommand))
            issues.Add(Warning("Spindle-off mapping is empty. Shutdown may rely on footer/program end only."));

        if (string.IsNullOrWhiteSpace(post.ProgramEndCommand))
            issues.Add(Warning("Program-end mapping is empty. Exported files may not terminate explicitly."));

        // Coolant-off is required only when a mist or flood on command is mapped, so a profile
        // with no coolant mappings raises nothing here.
        if (string.IsNullOrWhiteSpace(post.CoolantOffCommand) &&
            (!string.IsNullOrWhiteSpace(post.CoolantMistOnCommand) || !string.IsNullOrWhiteSpace(post.CoolantFloodOnCommand)))
        {
            issues.Add(Warning("Coolant on commands are mapped but coolant-off command is empty."));
        }

        // The single-line checks run regardless of the warnings above, and empty values are
        // skipped inside ValidateSingleLine.
        ValidateSingleLine("Spindle-on command", post.SpindleOnCommand, issues);
        ValidateSingleLine("Spindle-off command", post.SpindleOffCommand, issues);
        ValidateSingleLine("Program-end command", post.ProgramEndCommand, issues);
        ValidateSingleLine("Coolant-off command", post.CoolantOffCommand, issues);
    }

    private static void ValidateFormatting(Posts.PostProfile post, List<Issue> issues)
    {
        // Values 0 through 8 raise nothing; for example, 10 warns and -1 errors.
        if (post.DecimalPlaces < 0)
            issues.Add(Error("Decimal places cannot be negative."));

        if (post.DecimalPlaces > 8)
            issues.Add(Warning("Decimal places above 8 are probably unnecessary for machine G-code."));
    }

    /// <summary>
    /// Walks the replacement rules in order and uses zero-based indexes in its messages. Null
    /// entries and blank Find values are skipped with a warning. Find values are trimmed and
    /// compared case-insensitively, so " m3" after "M3" is reported as a duplicate. The first
    /// occurrence stays in the set, and duplicates still get their single-line checks.
    /// </summary>
    private static void ValidateReplacements(Posts.PostProfile post, List<Issue> issues)
    {
        if (post.CommandReplacements == null || post.CommandReplacements.Count == 0) return;

        var findValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < post.CommandReplacements.Count; i++)
        {
            Posts.PostCommandReplacement? replacement = post.CommandReplacements[i];
            if (replacement == null)
            {
                issues.Add(Warning($"Command replacement {i} is null and will be ignored."));
                continue;
            }

            if (string.IsNullOrWhiteSpace(replacement.Find))
            {
                issues.Add(Warning($"Command replacement {i} has an empty find value and will be ignored."));
                continue;
            }

            string find = replacement.Find.Trim();
            if (!findValues.Add(find))
                issues.Add(Warning($"Duplicate command replacement for '{find}'. Later rules may be unreachable."));

            // The untrimmed Find is checked here. A trailing newline that Trim removed for the
            // duplicate test still raises an error.
            ValidateSingleLine($"Command replacement {i} find value", replacement.Find, issues);
            ValidateSingleLine($"Command replacement {i} replace value", replacement.Replace, issues);
        }
    }

    private static void ValidateCapabilities(Posts.PostProfile post, List<Issue> issues)
    {
        // Only the disabled-arcs, enabled-helical combination is flagged; the other three
        // combinations raise nothing.
        if (!post.SupportsArcs && post.SupportsHelicalMoves)
            issues.Add(Warning("Helical moves are enabled while arcs are disabled. Helical interpolation requires arc support."));

        // Fires when comments are removed and either header or footer has text, whatever that text
        // holds.
        if (post.CommentStyle == Posts.PostCommentStyle.Remove &&
            (!string.IsNullOrWhiteSpace(post.Header) || !string.IsNullOrWhiteSpace(post.Footer)))
            issues.Add(Warning("Comments are removed, but header/footer may still contain comment-only setup notes."));
    }

    /// <summary>
    /// The axis is trimmed and upper-cased first, and an empty value means no axis and raises
    /// nothing. "C1" warns because it is longer than one letter, "x" becomes "X" and errors, and
    /// "c" passes. A multi-letter value only warns, even when its first letter is not A, B or C.
    /// </summary>
    private static void ValidateKnifeSettings(Posts.PostProfile post, List<Issue> issues)
    {
        string axis = (post.KnifeRotaryAxisLetter ?? string.Empty).Trim().ToUpperInvariant();
        if (axis.Length > 1)
            issues.Add(Warning("Knife rotary axis should usually be a single axis letter such as C."));
        if (axis.Length == 1 && axis[0] is not ('A' or 'B' or 'C'))
            issues.Add(Error("Knife rotary axis must be A, B, or C when supplied."));

        // Both on and off commands must be mapped when oscillation before plunge is enabled, and
        // one missing command yields a single warning.
        if (post.KnifeOscillationBeforePlunge &&
            (string.IsNullOrWhiteSpace(post.KnifeOscillationOnCommand) || string.IsNullOrWhiteSpace(post.KnifeOscillationOffCommand)))
        {
            issues.Add(Warning("Oscillation-before-plunge is enabled but oscillation on/off commands are incomplete."));
        }

        ValidateSingleLine("Knife oscillation-on command", post.KnifeOscillationOnCommand, issues);
        ValidateSingleLine("Knife oscillation-off command", post.KnifeOscillationOffCommand, issues);
    }

    /// <summary>
    /// Null or empty values are ignored. Any '\n' or '\r' anywhere in the value, including a
    /// trailing one, adds an error.
    /// </summary>
    private static void ValidateSingleLine(string label, string? value, List<Issue> issues)
    {
        if (string.IsNullOrEmpty(value)) return;
        if (value!.Contains('\n') || value.Contains('\r'))
            issues.Add(Error($"{label} must be a single command line."));
    }

    /// <summary>
    /// Lists the profile settings one per line, with empty commands shown as "(empty)" via Display.
    /// A null profile returns a single placeholder line.
    /// </summary>
    private static string BuildCapabilities(Posts.PostProfile? post)
    {
        if (post == null) return "Post: (invalid)";

        var sb = new StringBuilder();
        sb.AppendLine($"Name: {post.Name}");
        sb.AppendLine($"Controller: {post.Controller}");
        sb.AppendLine($"Extension: {post.NormalizedExtension()}");
        sb.AppendLine($"Comments: {post.CommentStyle}");
        // For example, numbering on with start 10 and increment 5 prints "On, N10, step 5".
        sb.AppendLine($"Line Numbers: {(post.AddLineNumbers ? $"On, N{post.LineNumberStart}, step {post.LineNumberIncrement}" : "Off")}");
        sb.AppendLine($"Decimals: {post.DecimalPlaces}, trim zeros {(post.TrimTrailingZeros ? "yes" : "no")}");
        sb.AppendLine($"Command Replacements: {post.CommandReplacements?.Count ?? 0}");
        sb.AppendLine($"Arcs: {(post.SupportsArcs ? "Yes" : "No")}");
        sb.AppendLine($"Helical: {(post.SupportsHelicalMoves ? "Yes" : "No")}");
        sb.AppendLine($"Spindle On: {Display(post.SpindleOnCommand)}");
        sb.AppendLine($"Spindle Off: {Display(post.SpindleOffCommand)}");
        sb.AppendLine($"Coolant: mist {Display(post.CoolantMistOnCommand)}, flood {Display(post.CoolantFloodOnCommand)}, off {Display(post.CoolantOffCommand)}");
        sb.AppendLine($"Program End: {Display(post.ProgramEndCommand)}");
        sb.AppendLine($"Knife Axis: {Display(post.KnifeRotaryAxisLetter)}");
        // The offset uses format 0.###, so 12.34567 prints as 12.346 and 90 as 90. The unsigned
        // flag is shown as the angle range it selects.
        sb.AppendLine($"Knife Angles: offset {post.KnifeAngleOffsetDegrees:0.###}, {(post.KnifeUseUnsignedAngles ? "0..360" : "-180..180")}, invert {(post.KnifeInvertRotationDirection ? "yes" : "no")}");
        sb.Append($"Knife Oscillation: on {Display(post.KnifeOscillationOnCommand)}, off {Display(post.KnifeOscillationOffCommand)}, before plunge {(post.KnifeOscillationBeforePlunge ? "yes" : "no")}");
        return sb.ToString();
    }

    /// <summary>
    /// Status has three states: "Invalid" when any error exists, otherwise "Valid with warnings" or
    /// "Valid". Lines are joined with '\n', unlike the AppendLine output in BuildCapabilities,
    /// which uses Environment.NewLine.
    /// </summary>
    private static string BuildSummary(Posts.PostProfile? post, bool valid, int errors, int warnings)
    {
        return $"Status: {(valid ? (warnings > 0 ? "Valid with warnings" : "Valid") : "Invalid")}\n" +
               $"Post: {(post == null ? "(invalid)" : post.Name)}\n" +
               $"Controller: {(post == null ? "(unknown)" : post.Controller)}\n" +
               $"Extension: {(post == null ? "(unknown)" : post.NormalizedExtension())}\n" +
               $"Errors: {errors}\n" +
               $"Warnings: {warnings}";
    }

    /// <summary>
    /// Null or whitespace values print as "(empty)", and other values are trimmed.
    /// </summary>
    private static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "(empty)" : value.Trim();

    private static Issue Error(string message) => new(IssueLevel.Error, message);
    private static Issue Warning(string message) => new(IssueLevel.Warning, message);

    private enum IssueLevel { Error, Warning }

    /// <summary>
    /// Immutable pair of level and message, collected by the validators and formatted by Emit.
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

    public override Guid ComponentGuid => new Guid("7F2483F8-D24D-40C8-9192-F423630464F8");
    protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("ValidatePostProfileIcon.png");
}
