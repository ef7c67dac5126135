/*
 * Checks G-code text inside a Grasshopper component and reports what it finds. SolveInstance gets
 * the text from a stream wrapper or a string. Validate then walks it line by line: it strips
 * comments, splits each line into letter-number words, tracks the modal motion mode and the
 * current position, and collects Issue values at Error or Warning level. Emit turns the collected
 * issues into the Valid flag, the issue strings, a summary and a runtime message. Six context-menu
 * flags switch individual checks on or off; they are saved through Write/Read, and each toggle
 * records an undo step and re-solves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class ValidateGCodeTextComponent : GH_Component
    {
        private enum IssueLevel
        {
            Error,
            Warning
        }

        /// <summary>
        /// One letter-number pair from a line, such as G 1 or X -2.5; ParseWords stores the letter
        /// upper-cased.
        /// </summary>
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
        /// One finding. Only an Error-level issue makes the Valid output false.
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

        /// <summary>
        /// Matches a letter followed by an optional sign and digits with an optional decimal point,
        /// so "G1X-2.5" yields G=1 and X=-2.5. A bare letter, an exponent or a trailing point is
        /// not captured: "X5." yields X=5.
        /// </summary>
        private static readonly Regex WordPattern = new Regex(
            @"(?<letter>[A-Z])(?<value>[-+]?\d*\.?\d+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// All check flags start true, and Read leaves them true when a saved file lacks the
        /// matching key.
        /// </summary>
        private bool m_requireUnits = true;
        private bool m_requireCoordinateMode = true;
        private bool m_requirePlane = true;
        private bool m_requireProgramEnd = true;
        private bool m_checkShutdown = true;
        private bool m_checkSafeRapids = true;

        public ValidateGCodeTextComponent()
            : base("Validate GCode Text", "ValidateGText", "Checks emitted G-code text for missing modal setup, suspicious rapids, missing shutdown, and panel truncation risk.", "TordeTro", "01 Stream")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // A generic parameter lets the component accept either the stream wrapper or plain
            // text, which ExtractGCode tells apart.
            p.AddGenericParameter("GCode", "G", "G-code stream or raw G-code text to validate.", GH_ParamAccess.item);
            p.AddNumberParameter("Safe Z", "SZ", "Minimum Z considered safe for rapid XY motion checks.", GH_ParamAccess.item, 0.0);
            p[1].Optional = true;
            p.AddPointParameter("Start", "S", "Optional starting position for modal coordinate parsing.", GH_ParamAccess.item, Point3d.Origin);
            p[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Valid", "V", "True when no error-level G-code text issues were found.", GH_ParamAccess.item);
            p.AddTextParameter("Issues", "I", "G-code text issues and warnings.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable G-code text validation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object input = null;
            double safeZ = 0.0;
            Point3d start = Point3d.Origin;

            // Without a G-code input the component sets no outputs at all.
            if (!DA.GetData(0, ref input)) return;
            DA.GetData(1, ref safeZ);
            DA.GetData(2, ref start);

            var gcode = ExtractGCode(input);
            var issues = new List<Issue>();
            int lineCount = 0;
            int rapidCount = 0;
            int feedCount = 0;

            // Emit still runs here, so all outputs are set, with zero counts and this single
            // error.
            if (string.IsNullOrWhiteSpace(gcode))
            {
                issues.Add(Error("No valid G-code text found."));
                Emit(DA, issues, lineCount, rapidCount, feedCount);
                return;
            }

            // An invalid Start point falls back to the origin, so the position tracking always has
            // a defined starting point.
            Validate(gcode, start.IsValid ? start : Point3d.Origin, safeZ, issues, out lineCount, out rapidCount, out feedCount);
            Emit(DA, issues, lineCount, rapidCount, feedCount);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Require Units (G20/G21)", ToggleRequireUnits, true, m_requireUnits);
            Menu_AppendItem(menu, "Require Coordinate Mode (G90/G91)", ToggleRequireCoordinateMode, true, m_requireCoordinateMode);
            Menu_AppendItem(menu, "Require Plane (G17/G18/G19)", ToggleRequirePlane, true, m_requirePlane);
            Menu_AppendItem(menu, "Require Program End (M2/M30)", ToggleRequireProgramEnd, true, m_requireProgramEnd);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Check Shutdown Commands", ToggleCheckShutdown, true, m_checkShutdown).ToolTipText =
                "Warn when spindle/laser/coolant commands are left on at the end of the text.";
            Menu_AppendItem(menu, "Check Safe Rapids", ToggleCheckSafeRapids, true, m_checkSafeRapids).ToolTipText =
                "Warn when G0 XY motion occurs below Safe Z.";
        }

        private void ToggleRequireUnits(object sender, EventArgs e) => Toggle(ref m_requireUnits, "Toggle Require Units");
        private void ToggleRequireCoordinateMode(object sender, EventArgs e) => Toggle(ref m_requireCoordinateMode, "Toggle Require Coordinate Mode");
        private void ToggleRequirePlane(object sender, EventArgs e) => Toggle(ref m_requirePlane, "Toggle Require Plane");
        private void ToggleRequireProgramEnd(object sender, EventArgs e) => Toggle(ref m_requireProgramEnd, "Toggle Require Program End");
        private void ToggleCheckShutdown(object sender, EventArgs e) => Toggle(ref m_checkShutdown, "Toggle Check Shutdown Commands");
        private void ToggleCheckSafeRapids(object sender, EventArgs e) => Toggle(ref m_checkSafeRapids, "Toggle Check Safe Rapids");

        /// <summary>
        /// The undo event is recorded before the flip, so undoing restores the previous value;
        /// ExpireSolution(true) re-runs the component with the new setting.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("RequireUnits", m_requireUnits);
            writer.SetBoolean("RequireCoordinateMode", m_requireCoordinateMode);
            writer.SetBoolean("RequirePlane", m_requirePlane);
            writer.SetBoolean("RequireProgramEnd", m_requireProgramEnd);
            writer.SetBoolean("CheckShutdown", m_checkShutdown);
            writer.SetBoolean("CheckSafeRapids", m_checkSafeRapids);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each key is read only if present, so files saved without it keep the field's current
            // value.
            if (reader.ItemExists("RequireUnits")) m_requireUnits = reader.GetBoolean("RequireUnits");
            if (reader.ItemExists("RequireCoordinateMode")) m_requireCoordinateMode = reader.GetBoolean("RequireCoordinateMode");
            if (reader.ItemExists("RequirePlane")) m_requirePlane = reader.GetBoolean("RequirePlane");
            if (reader.ItemExists("RequireProgramEnd")) m_requireProgramEnd = reader.GetBoolean("RequireProgramEnd");
            if (reader.ItemExists("CheckShutdown")) m_checkShutdown = reader.GetBoolean("CheckShutdown");
            if (reader.ItemExists("CheckSafeRapids")) m_checkSafeRapids = reader.GetBoolean("CheckSafeRapids");
            return base.Read(reader);
        }

        private void Validate(
            string gcode,
            Point3d start,
            double safeZ,
            List<Issue> issues,
            out int lineCount,
            out int rapidCount,
            out int feedCount)
        {
            lineCount = 0;
            rapidCount = 0;
            feedCount = 0;

            bool hasUnits = false;
            bool hasCoordinateMode = false;
            bool hasPlane = false;
            bool hasProgramEnd = false;
            bool spindleOn = false;
            bool coolantOn = false;
            // -1 means no G0-G3 has been seen yet. Coordinate lines before the first motion word
            // are not counted as moves, and they do not move the tracked position.
            int modalMotion = -1;
            var current = start;

            // The truncation test runs once on the raw text, before comments are stripped. Parsing
            // continues after it fires, so the counts still appear in the summary.
            if (LooksTruncated(gcode))
                issues.Add(Error("G-code text appears truncated. Connect the full stream to Export GCode instead of copying from a Panel."));

            foreach (var originalLine in SplitLines(gcode))
            {
                string line = StripComment(originalLine);
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The count includes only lines that still have text after comments are removed.
                // Because the messages use it as their line number, blank and comment-only lines
                // are not counted.
                lineCount++;

                var words = ParseWords(line);
                // A line such as "%" is still counted but carries no words, so it changes no
                // state.
                if (words.Count == 0) continue;

                foreach (var word in words)
                {
                    if (word.Letter == 'G')
                    {
                        // G words are rounded to an integer before comparison, e.g. G17.1 rounds
                        // to 17 and counts as a plane selection. If a line holds several motion
                        // codes, the last one wins as modalMotion.
                        int value = (int)Math.Round(word.Value);
                        if (value == 20 || value == 21) hasUnits = true;
                        if (value == 90 || value == 91) hasCoordinateMode = true;
                        if (value == 17 || value == 18 || value == 19) hasPlane = true;
                        if (value == 0 || value == 1 || value == 2 || value == 3) modalMotion = value;
                    }
                    else if (word.Letter == 'M')
                    {
                        int value = (int)Math.Round(word.Value);
                        if (value == 2 || value == 30) hasProgramEnd = true;
                        // Words are applied in order, so a line "M3 M5" leaves the spindle off. M4
                        // counts as on just like M3.
                        if (value == 3 || value == 4) spindleOn = true;
                        if (value == 5) spindleOn = false;
                        if (value == 7 || value == 8) coolantOn = true;
                        if (value == 9) coolantOn = false;
                    }
                    else if (word.Letter == 'F')
                    {
                        // Each F word that is zero or negative adds its own error, even if there
                        // are several on one line.
                        if (word.Value <= 0)
                            issues.Add(Error($"Line {lineCount}: feed rate must be greater than zero."));
                    }
                }

                // If an axis letter repeats on a line, LastValue keeps its final value.
                var x = LastValue(words, 'X');
                var y = LastValue(words, 'Y');
                var z = LastValue(words, 'Z');
                // G92 sets the position without moving, and the motion mode stays as it was.
                if (words.Any(w => w.Letter == 'G' && (int)Math.Round(w.Value) == 92))
                {
                    // Axes missing from the G92 line keep their current value. The continue skips
                    // the move counting and the rapid check for this line.
                    current = new Point3d(x ?? current.X, y ?? current.Y, z ?? current.Z);
                    continue;
                }
                // && binds tighter than ||, so the line is skipped when it has no X/Y/Z word, or
                // when no motion mode has been set yet.
                if (!x.HasValue && !y.HasValue && !z.HasValue || modalMotion < 0)
                    continue;

                // Axis values are taken as absolute end positions; missing axes keep the previous
                // coordinate. G91 only sets hasCoordinateMode and does not change this arithmetic.
                var next = new Point3d(
                    x ?? current.X,
                    y ?? current.Y,
                    z ?? current.Z);

                if (modalMotion == 0)
                {
                    rapidCount++;
                    if (m_checkSafeRapids)
                        ValidateRapidSafety(lineCount, current, next, safeZ, issues);
                }
                else if (modalMotion == 1 || modalMotion == 2 || modalMotion == 3)
                {
                    feedCount++;
                }

                // The position advances for every counted move, including moves that raised a
                // warning.
                current = next;
            }

            // This is reached when every line was blank or comment-only. The early return skips
            // the setup and shutdown warnings, which would only repeat this error.
            if (lineCount == 0)
            {
                issues.Add(Error("G-code text has no non-empty command lines."));
                return;
            }

            // Presence checks look anywhere in the text, even though the messages say near the
            // start, and each one is only a warning.
            if (m_requireUnits && !hasUnits) issues.Add(Warning("No units command found. Expected G20 or G21 near the start of the file."));
            if (m_requireCoordinateMode && !hasCoordinateMode) issues.Add(Warning("No coordinate mode command found. Expected G90 or G91 near the start of the file."));
            if (m_requirePlane && !hasPlane) issues.Add(Warning("No plane selection found. Expected G17, G18, or G19 near the start of the file."));
            if (m_requireProgramEnd && !hasProgramEnd) issues.Add(Warning("No program end command found. Expected M2 or M30."));
            if (m_checkShutdown && spindleOn) issues.Add(Warning("Spindle/laser appears to be left on at the end of the G-code. Expected M5."));
            if (m_checkShutdown && coolantOn) issues.Add(Warning("Coolant appears to be left on at the end of the G-code. Expected M9."));
            // These two count checks have no menu flag and always run once there is at least one
            // command line.
            if (rapidCount == 0) issues.Add(Warning("No rapid moves found."));
            if (feedCount == 0) issues.Add(Warning("No feed/cut moves found."));
        }

        /// <summary>
        /// Moves shorter than 1e-9 on an axis count as no motion on that axis. With Safe Z 5, a
        /// rapid from Z 2 to (10,0,2) warns as an XY move. A pure Z drop from 10 to 2 gets the
        /// second warning. A diagonal from Z 10 to Z 2 with XY travel gets neither, because its
        /// start is above Safe Z and it moves in XY.
        /// </summary>
        private static void ValidateRapidSafety(int lineNumber, Point3d current, Point3d next, double safeZ, List<Issue> issues)
        {
            bool moveXY = Math.Abs(next.X - current.X) > 1e-9 || Math.Abs(next.Y - current.Y) > 1e-9;
            bool moveZ = Math.Abs(next.Z - current.Z) > 1e-9;

            if (moveXY && current.Z < safeZ && next.Z < safeZ)
            {
                issues.Add(Warning($"Line {lineNumber}: G0 XY rapid occurs below Safe Z ({safeZ:0.###})."));
            }
            else if (moveZ && next.Z < safeZ && !moveXY)
            {
                issues.Add(Warning($"Line {lineNumber}: G0 moves Z below Safe Z ({safeZ:0.###}). Confirm this is intentional."));
            }
        }

        private void Emit(IGH_DataAccess DA, IReadOnlyList<Issue> issues, int lineCount, int rapidCount, int feedCount)
        {
            // Only errors decide validity; any number of warnings still gives Valid = true.
            int errorCount = issues.Count(i => i.Level == IssueLevel.Error);
            int warningCount = issues.Count(i => i.Level == IssueLevel.Warning);
            bool isValid = errorCount == 0;

            // At most one runtime message is added: errors take priority over warnings. Blank
            // level marks a clean pass without flagging the component.
            if (errorCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"G-code text validation found {errorCount} error(s).");
            else if (warningCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"G-code text validation found {warningCount} warning(s).");
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "G-code text validation passed.");

            DA.SetData(0, isValid);
            // A single OK line is output when there are no issues, so the list never comes out
            // empty.
            DA.SetDataList(1, issues.Count == 0
                ? new[] { "OK: No G-code text issues found." }
                : issues.Select(i => $"{i.Level}: {i.Message}"));
            DA.SetData(2, BuildSummary(isValid, lineCount, rapidCount, feedCount, errorCount, warningCount));
        }

        private static string BuildSummary(bool valid, int lineCount, int rapidCount, int feedCount, int errors, int warnings)
        {
            // Three states: Invalid when any error exists, Valid with warnings, or Valid.
            string state = valid ? (warnings > 0 ? "Valid with warnings" : "Valid") : "Invalid";
            return $"Status: {state}\n" +
                   $"Lines Checked: {lineCount}\n" +
                   $"Rapid Moves: {rapidCount}\n" +
                   $"Feed Moves: {feedCount}\n" +
                   $"Errors: {errors}\n" +
                   $"Warnings: {warnings}";
        }

        private static string ExtractGCode(object input)
        {
            // The wrapper is checked first; plain strings and GH_String come next, and any other
            // goo whose ScriptVariable is a string comes last. Anything else yields an empty
            // string, which SolveInstance reports as an error.
            if (input is GH_GCodeSettings wrapper && wrapper.Value?.GCode != null)
                return wrapper.Value.GCode.ToString();
            if (input is string s) return s;
            if (input is GH_String str) return str.Value;
            if (input is IGH_Goo goo && goo.ScriptVariable() is string sv) return sv;
            return string.Empty;
        }

        /// <summary>
        /// Trailing whitespace is ignored. The text counts as truncated if it ends with three dots,
        /// the single ellipsis character, or "(truncated)" in any letter case.
        /// </summary>
        private static bool LooksTruncated(string gcode)
        {
            string trimmed = (gcode ?? string.Empty).TrimEnd();
            return trimmed.EndsWith("...", StringComparison.Ordinal)
                || trimmed.EndsWith("…", StringComparison.Ordinal)
                || trimmed.EndsWith("(truncated)", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// CRLF is replaced first so it is not split twice, then lone CR becomes LF. A trailing
        /// newline produces a final empty entry, which Validate skips.
        /// </summary>
        private static IReadOnlyList<string> SplitLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
            return text
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n');
        }

        /// <summary>
        /// Example: "g1 (move) x5 ; end" becomes "G1  X5". The upper-casing makes the later letter
        /// comparisons work for lowercase input.
        /// </summary>
        private static string StripComment(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return string.Empty;

            int semi = line.IndexOf(';');
            // A semicolon ends the line's code, so any parentheses after it are already gone.
            string withoutTail = semi >= 0 ? line.Substring(0, semi) : line;

            int paren = withoutTail.IndexOf('(');
            // Searching from paren + 1 finds the ")" that closes this "(". When paren is -1 the
            // loop condition stops at once, so an unmatched "(" and the text after it stay in the
            // line.
            int close = withoutTail.IndexOf(')', paren + 1);
            while (paren >= 0 && close > paren)
            {
                // Each pass removes the leftmost pair, parentheses included, and then searches the
                // shortened string again.
                withoutTail = withoutTail.Remove(paren, close - paren + 1);
                paren = withoutTail.IndexOf('(');
                close = withoutTail.IndexOf(')', paren + 1);
            }

            return withoutTail.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Non-matching text between words, such as spaces or symbols, is skipped. The invariant
        /// culture makes "." the decimal separator whatever the system locale.
        /// </summary>
        private static List<Word> ParseWords(string code)
        {
            var words = new List<Word>();
            foreach (Match match in WordPattern.Matches(code))
            {
                char letter = char.ToUpperInvariant(match.Groups["letter"].Value[0]);
                // A match that fails to parse is dropped instead of stopping the line.
                if (double.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    words.Add(new Word(letter, value));
            }
            return words;
        }

        /// <summary>
        /// Returns null when the letter is absent, which callers use to keep the previous
        /// coordinate.
        /// </summary>
        private static double? LastValue(IEnumerable<Word> words, char letter)
        {
            double? value = null;
            foreach (var word in words)
            {
                if (word.Letter == letter) value = word.Value;
            }
            return value;
        }

        private static Issue Error(string message) => new Issue(IssueLevel.Error, message);
        private static Issue Warning(string message) => new Issue(IssueLevel.Warning, message);

        protected override Bitmap Icon => IconLoader.Load("Notes.png");
        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so it must stay
        /// fixed for existing files to load.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B407C5B3-61EE-4C41-8B49-335650E0F3AA");
    }
}
