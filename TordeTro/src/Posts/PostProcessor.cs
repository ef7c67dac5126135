/*
 * Rewrites a whole generated G-code text into the dialect described by a PostProfile. Apply splits
 * the input into lines and adds the header block's lines unchanged apart from uppercasing and
 * blank filtering. Each body line then goes through TransformBodyLine: the comment is split off,
 * whole-line spindle, coolant and end M-codes are mapped, replacement rules run, numeric words are
 * reformatted, and the comment is merged back. The footer is added, lines are optionally numbered,
 * and everything is joined with Environment.NewLine. The only shared state is the static compiled
 * regexes, which are never modified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TordeTro.Posts
{
    /// <summary>
    /// Controller-specific output post-processor.
    ///
    /// This post-processes the fully generated G-code string instead of rewriting each generator.
    /// That keeps the generators reusable and lets the same output target GRBL, Mach3, LinuxCNC, or custom
    /// dialects without duplicating contour/toolpath code across machines.
    /// </summary>
    public static class PostProcessor
    {
        /// <summary>
        /// Anchored at both ends, so only a line that is nothing but M3 or M03, with an optional S
        /// word, is mapped; "M3 S1000 G1" stays as written. The named group s captures the speed.
        /// </summary>
        private static readonly Regex SpindleOnPattern = new Regex(@"^\s*M0?3(?:\s+S(?<s>[-+]?\d*\.?\d+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SpindleOffPattern = new Regex(@"^\s*M0?5\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex MistPattern = new Regex(@"^\s*M0?7\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex FloodPattern = new Regex(@"^\s*M0?8\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex CoolantOffPattern = new Regex(@"^\s*M0?9\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ProgramEndPattern = new Regex(@"^\s*M0?30\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Has no word boundaries, so any listed letter directly followed by a number is rewritten
        /// wherever it appears. G, M and N are not in the set, so "G01" and "M03" keep their
        /// digits.
        /// </summary>
        private static readonly Regex NumericWordPattern = new Regex(@"(?<letter>[XYZIJKABCRFPQS])(?<value>[-+]?\d*\.?\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static PostProcessResult Apply(string input, PostProfile post, double defaultSpindle)
        {
            // A null profile falls back to the defaults, so GRBL-style output is produced.
            if (post == null)
                post = new PostProfile();

            string original = input ?? string.Empty;
            var inputLines = SplitLines(original).ToList();
            var outputLines = new List<string>();
            // Shared by the header, body and footer passes, and by AppendLiteralLine through ref,
            // so it holds the total number of blank lines dropped.
            int removedBlankLines = 0;

            var headerLines = ExpandBlock(post.Header).ToList();
            foreach (string headerLine in headerLines)
                AppendLiteralLine(outputLines, headerLine, post, ref removedBlankLines);

            foreach (string rawLine in inputLines)
            {
                // A mapped command can become empty, for example a null SpindleOffCommand. That
                // line is dropped only when StripBlankLines is set; otherwise it stays as an empty
                // line.
                string mapped = TransformBodyLine(rawLine, post, defaultSpindle);
                if (post.StripBlankLines && string.IsNullOrWhiteSpace(mapped))
                { removedBlankLines++; continue; }
                outputLines.Add(mapped);
            }

            var footerLines = ExpandBlock(post.Footer).ToList();
            foreach (string footerLine in footerLines)
                AppendLiteralLine(outputLines, footerLine, post, ref removedBlankLines);

            // Runs after the header and footer are added, so those lines are numbered as well.
            if (post.AddLineNumbers)
                outputLines = AddLineNumbers(outputLines, post.LineNumberStart, post.LineNumberIncrement, post.StripBlankLines);

            string posted = string.Join(Environment.NewLine, outputLines);
            // Line counts come from the split lists. A null or empty input therefore gives
            // OriginalLineCount 0.
            return new PostProcessResult
            {
                OriginalGCode = original,
                PostedGCode = posted,
                OriginalLineCount = inputLines.Count,
                PostedLineCount = outputLines.Count,
                ChangedLineCount = CountChangedLines(inputLines, outputLines),
                InsertedHeaderLineCount = CountNonRemovedLiteralLines(headerLines, post),
                InsertedFooterLineCount = CountNonRemovedLiteralLines(footerLines, post),
                RemovedBlankLineCount = removedBlankLines,
                SuggestedExtension = post.NormalizedExtension()
            };
        }

        /// <summary>
        /// CRLF is replaced before lone CR so that one CRLF does not become two breaks. A trailing
        /// newline leaves a final empty element.
        /// </summary>
        public static IReadOnlyList<string> SplitLines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Array.Empty<string>();
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            return normalized.Split('\n');
        }

        /// <summary>
        /// The escaped two-character sequences are replaced before real CR/LF, and "\\r\\n" before
        /// "\\n", so a literal backslash-r is not left behind. A null or whitespace-only block
        /// yields no lines at all.
        /// </summary>
        private static IEnumerable<string> ExpandBlock(string block)
        {
            if (string.IsNullOrWhiteSpace(block))
                yield break;
            // Escaped newline forms are accepted as line breaks as well.
            string normalized = block
                .Replace("\\r\\n", "\n")
                .Replace("\\n", "\n")
                .Replace("\r\n", "\n")
                .Replace('\r', '\n');
            foreach (string line in normalized.Split('\n'))
                yield return line;
        }

        /// <summary>
        /// Header and footer lines are not mapped, replaced or number-formatted. Only uppercasing
        /// and blank filtering apply to them.
        /// </summary>
        private static void AppendLiteralLine(List<string> output, string line, PostProfile post, ref int removedBlankLines)
        {
            string value = line ?? string.Empty;
            if (post.ForceUppercase)
                value = value.ToUpperInvariant();
            if (post.StripBlankLines && string.IsNullOrWhiteSpace(value))
            { removedBlankLines++; return; }
            output.Add(value);
        }

        /// <summary>
        /// Example: with start 10 and increment 10, the lines "G0 X0", "" and "M30" become "N10 G0
        /// X0", "" and "N20 M30", because blank lines consume no number. The start is clamped to at
        /// least 0 and the step to at least 1.
        /// </summary>
        private static List<string> AddLineNumbers(List<string> lines, int start, int increment, bool stripBlankLines)
        {
            var result = new List<string>(lines.Count);
            int lineNumber = Math.Max(0, start);
            int step = Math.Max(1, increment);
            foreach (string line in lines)
            {
                // Blank lines never get a line number.
                if (string.IsNullOrWhiteSpace(line))
                {
                    if (!stripBlankLines)
                        result.Add(line);
                    continue;
                }
                result.Add($"N{lineNumber} {line}");
                lineNumber += step;
            }
            return result;
        }

        /// <summary>
        /// The order matters: replacement rules see the already mapped M-codes, and their output is
        /// still number-formatted. Uppercasing runs last, so it also affects the comment text.
        /// </summary>
        private static string TransformBodyLine(string line, PostProfile post, double defaultSpindle)
        {
            SplitCodeAndComment(line ?? string.Empty, out string code, out string comment);

            string mapped = MapCommands(code, post, defaultSpindle);
            mapped = ApplyCommandReplacements(mapped, post);
            mapped = FormatNumericWords(mapped, post);

            string result = MergeCodeAndComment(mapped, comment, post.CommentStyle);
            if (post.ForceUppercase)
                result = result.ToUpperInvariant();
            return result;
        }

        /// <summary>
        /// A null or whitespace-only code part is returned untouched. The tests are exclusive, and
        /// the first match returns.
        /// </summary>
        private static string MapCommands(string code, PostProfile post, double defaultSpindle)
        {
            if (string.IsNullOrWhiteSpace(code))
                return code;

            if (SpindleOnPattern.IsMatch(code))
            {
                Match match = SpindleOnPattern.Match(code);
                double spindle = defaultSpindle;
                // If the S word is missing or does not parse, defaultSpindle is used. Example:
                // "M03 S12000" with the default template gives "M3 S12000", and a bare "M3" with
                // defaultSpindle 8000 gives "M3 S8000".
                if (match.Groups["s"].Success && double.TryParse(match.Groups["s"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    spindle = parsed;
                return ExpandSpindleOn(post.SpindleOnCommand, spindle);
            }
            // A null target command yields an empty string rather than null.
            if (SpindleOffPattern.IsMatch(code)) return post.SpindleOffCommand ?? string.Empty;
            if (MistPattern.IsMatch(code)) return post.CoolantMistOnCommand ?? string.Empty;
            if (FloodPattern.IsMatch(code)) return post.CoolantFloodOnCommand ?? string.Empty;
            if (CoolantOffPattern.IsMatch(code)) return post.CoolantOffCommand ?? string.Empty;
            if (ProgramEndPattern.IsMatch(code)) return post.ProgramEndCommand ?? string.Empty;

            return code;
        }

        /// <summary>
        /// Rules run in list order, and each one sees the result of the previous one. Null rules
        /// and rules with a blank Find are skipped.
        /// </summary>
        private static string ApplyCommandReplacements(string code, PostProfile post)
        {
            if (string.IsNullOrWhiteSpace(code) || post?.CommandReplacements == null || post.CommandReplacements.Count == 0)
                return code;

            string current = code;
            foreach (PostCommandReplacement rule in post.CommandReplacements)
            {
                if (rule == null || string.IsNullOrWhiteSpace(rule.Find))
                    continue;
                string find = rule.Find.Trim();
                string replace = rule.Replace ?? string.Empty;
                if (rule.MatchWholeLine)
                {
                    // The whole trimmed line is compared with the trimmed Find, ignoring case, and
                    // on a match the entire line is replaced.
                    if (string.Equals(current.Trim(), find, StringComparison.OrdinalIgnoreCase))
                        current = replace;
                }
                else
                {
                    // Find is escaped so it matches as literal text, ignoring case. Every "$" in
                    // the replacement is doubled so it is inserted literally instead of being read
                    // as a group reference.
                    current = Regex.Replace(current, Regex.Escape(find), replace.Replace("$", "$$"), RegexOptions.IgnoreCase);
                }
            }
            return current;
        }

        private static string FormatNumericWords(string code, PostProfile post)
        {
            if (string.IsNullOrWhiteSpace(code) || post == null)
                return code;

            // DecimalPlaces is clamped to 0..8.
            int decimals = Math.Max(0, Math.Min(8, post.DecimalPlaces));
            return NumericWordPattern.Replace(code, match =>
            {
                string letter = match.Groups["letter"].Value.ToUpperInvariant();
                string valueText = match.Groups["value"].Value;
                if (!double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    return match.Value;

                // Example with 3 places and trimming: "X1.50000" becomes "1.500" and then "X1.5",
                // and "Z-0.0001" becomes "-0.000", then "-0", then "Z0". With 0 places no "." is
                // printed, so nothing is trimmed, and "X12.6" becomes "X13". The letter is
                // uppercased even when ForceUppercase is off.
                string text = value.ToString("F" + decimals.ToString(), CultureInfo.InvariantCulture);
                if (post.TrimTrailingZeros && text.Contains("."))
                {
                    text = text.TrimEnd('0').TrimEnd('.');
                    if (text == "-0") text = "0";
                }
                return letter + text;
            });
        }

        /// <summary>
        /// A blank template falls back to "M3 S{S}". The speed is printed with at most three
        /// decimals, so 12000.5 gives "12000.5". A template without {S} is returned unchanged.
        /// </summary>
        private static string ExpandSpindleOn(string template, double spindle)
        {
            string basePart = string.IsNullOrWhiteSpace(template) ? "M3 S{S}" : template.Trim();
            return basePart.Replace("{S}", spindle.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// For a comment-only line the style gives "(c)" or "; c". Remove leaves just the code,
        /// which may be empty. Any style other than Parentheses or Remove produces the semicolon
        /// form " ; c".
        /// </summary>
        private static string MergeCodeAndComment(string code, string comment, PostCommentStyle style)
        {
            code = code ?? string.Empty;
            if (string.IsNullOrWhiteSpace(comment))
                return code.TrimEnd();

            comment = comment.Trim();
            return style switch
            {
                PostCommentStyle.Parentheses => string.IsNullOrWhiteSpace(code) ? "(" + comment + ")" : code.TrimEnd() + " (" + comment + ")",
                PostCommentStyle.Remove => code.TrimEnd(),
                _ => string.IsNullOrWhiteSpace(code) ? "; " + comment : code.TrimEnd() + " ; " + comment
            };
        }

        private static void SplitCodeAndComment(string line, out string code, out string comment)
        {
            code = line ?? string.Empty;
            comment = null;

            // The first ';' wins: everything after it is the comment, even text inside
            // parentheses.
            int semicolon = code.IndexOf(';');
            if (semicolon >= 0)
            {
                comment = code.Substring(semicolon + 1).Trim();
                code = code.Substring(0, semicolon).TrimEnd();
                return;
            }

            string trimmed = code.Trim();
            // A line is treated as a whole-line comment only if its first ')' is the last
            // character. So "(A) (B)" is not taken as a single comment here.
            if (trimmed.StartsWith("(", StringComparison.Ordinal) && trimmed.EndsWith(")", StringComparison.Ordinal) && trimmed.Length >= 2
                && trimmed.IndexOf(')') == trimmed.Length - 1)
            {
                code = string.Empty;
                comment = trimmed.Substring(1, trimmed.Length - 2).Trim();
                return;
            }

            // Trailing parenthesized comments: "G1 X1 Y1 (COMMENT)".
            int open = code.LastIndexOf(" (", StringComparison.Ordinal);
            // Only the last " (" counts, and the space is required. "G1 X1 (CUT)" splits into "G1
            // X1" and "CUT", while "G1(CUT)" stays entirely code.
            if (open >= 0 && code.TrimEnd().EndsWith(")", StringComparison.Ordinal))
            {
                string possibleComment = code.Substring(open + 2).TrimEnd();
                if (possibleComment.EndsWith(")", StringComparison.Ordinal))
                {
                    code = code.Substring(0, open).TrimEnd();
                    comment = possibleComment.Substring(0, possibleComment.Length - 1).Trim();
                }
            }
        }

        /// <summary>
        /// The comparison is by position. Inserted header lines shift every body line, so the
        /// shifted lines usually count as changed, and each index present in only one list counts
        /// once.
        /// </summary>
        private static int CountChangedLines(IReadOnlyList<string> originalLines, IReadOnlyList<string> postedLines)
        {
            int count = Math.Max(originalLines.Count, postedLines.Count);
            int changed = 0;
            for (int i = 0; i < count; i++)
            {
                string original = i < originalLines.Count ? originalLines[i] : null;
                string posted = i < postedLines.Count ? postedLines[i] : null;
                if (!string.Equals(original, posted, StringComparison.Ordinal))
                    changed++;
            }
            return changed;
        }

        /// <summary>
        /// Counts the header or footer lines that survive blank filtering. This matches what
        /// AppendLiteralLine kept, because uppercasing never turns a line blank.
        /// </summary>
        private static int CountNonRemovedLiteralLines(IEnumerable<string> lines, PostProfile post)
        {
            if (!post.StripBlankLines)
                return lines.Count();
            return lines.Count(line => !string.IsNullOrWhiteSpace(line));
        }
    }
}
