/*
 * Holds the settings that PostProcessor.Apply reads: line numbering, comment style, M-code
 * templates, header and footer text, numeric formatting and replacement rules. The arc and helical
 * flags and the knife settings are not read by PostProcessor. Duplicate returns a separate copy of
 * every setting, including a new replacement list made of copied rules. NormalizedExtension
 * supplies the SuggestedExtension reported in each PostProcessResult.
 */
using System;
using System.Collections.Generic;

namespace TordeTro.Posts
{
    /// <summary>
    /// Controller/post-processor profile.
    ///
    /// It is applied after toolpath generation, so machine commands, numeric formatting and envelope code
    /// can change without teaching every generator about GRBL/Mach/LinuxCNC dialect details.
    /// </summary>
    public class PostProfile
    {
        public string Name { get; set; } = "Generic (GRBL)";
        public string Controller { get; set; } = "GRBL";
        public string FileExtension { get; set; } = ".gcode";
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Numbering is off by default. Start and increment are clamped by AddLineNumbers to at
        /// least 0 and at least 1.
        /// </summary>
        public bool AddLineNumbers { get; set; } = false;
        public int LineNumberStart { get; set; } = 10;
        public int LineNumberIncrement { get; set; } = 10;
        /// <summary>
        /// Selects how a line's split-off comment is written back. Remove drops it entirely.
        /// </summary>
        public PostCommentStyle CommentStyle { get; set; } = PostCommentStyle.Semicolon;

        /// <summary>
        /// "{S}" is replaced with the spindle speed. A blank value falls back to "M3 S{S}".
        /// </summary>
        public string SpindleOnCommand { get; set; } = "M3 S{S}";
        /// <summary>
        /// These map whole-line M5, M7, M8, M9 and M30. A null or empty value leaves an empty line,
        /// which StripBlankLines can then drop.
        /// </summary>
        public string SpindleOffCommand { get; set; } = "M5";
        public string CoolantMistOnCommand { get; set; } = "M7";
        public string CoolantFloodOnCommand { get; set; } = "M8";
        public string CoolantOffCommand { get; set; } = "M9";
        public string ProgramEndCommand { get; set; } = "M30";

        /// <summary>Newline- or literal-\n-separated text inserted before the toolpath body.</summary>
        public string Header { get; set; } = string.Empty;

        /// <summary>Newline- or literal-\n-separated text inserted after the toolpath body.</summary>
        public string Footer { get; set; } = string.Empty;

        /// <summary>
        /// Uppercasing is applied to body lines after their comment is merged back, and to header
        /// and footer lines.
        /// </summary>
        public bool ForceUppercase { get; set; } = false;
        public bool StripBlankLines { get; set; } = false;
        /// <summary>
        /// Clamped to 0..8 when formatting, and TrimTrailingZeros then removes padding zeros and a
        /// bare ".".
        /// </summary>
        public int DecimalPlaces { get; set; } = 3;
        public bool TrimTrailingZeros { get; set; } = true;
        /// <summary>
        /// Applied in list order after M-code mapping and before numeric formatting.
        /// </summary>
        public List<PostCommandReplacement> CommandReplacements { get; set; } = new List<PostCommandReplacement>();

        public bool SupportsArcs { get; set; } = true;
        public bool SupportsHelicalMoves { get; set; } = true;

        // Knife settings: rotary axis address, angle handling and oscillation commands.
        public string KnifeRotaryAxisLetter { get; set; } = "C";
        public double KnifeAngleOffsetDegrees { get; set; } = 0.0;
        public bool KnifeInvertRotationDirection { get; set; } = false;
        public bool KnifeUseUnsignedAngles { get; set; } = false;
        public string KnifeOscillationOnCommand { get; set; } = string.Empty;
        public string KnifeOscillationOffCommand { get; set; } = string.Empty;
        public bool KnifeOscillationBeforePlunge { get; set; } = false;

        /// <summary>
        /// Strings are immutable, so they are shared directly. The replacement list is rebuilt from
        /// copies of each rule, null entries are dropped, and a null list becomes an empty one, so
        /// editing the copy's rules never changes this profile.
        /// </summary>
        public PostProfile Duplicate()
        {
            return new PostProfile
            {
                Name = Name,
                Controller = Controller,
                FileExtension = FileExtension,
                Notes = Notes,
                AddLineNumbers = AddLineNumbers,
                LineNumberStart = LineNumberStart,
                LineNumberIncrement = LineNumberIncrement,
                CommentStyle = CommentStyle,
                SpindleOnCommand = SpindleOnCommand,
                SpindleOffCommand = SpindleOffCommand,
                CoolantMistOnCommand = CoolantMistOnCommand,
                CoolantFloodOnCommand = CoolantFloodOnCommand,
                CoolantOffCommand = CoolantOffCommand,
                ProgramEndCommand = ProgramEndCommand,
                Header = Header,
                Footer = Footer,
                ForceUppercase = ForceUppercase,
                StripBlankLines = StripBlankLines,
                DecimalPlaces = DecimalPlaces,
                TrimTrailingZeros = TrimTrailingZeros,
                CommandReplacements = CommandReplacements == null
                    ? new List<PostCommandReplacement>()
                    : new List<PostCommandReplacement>(CommandReplacements.ConvertAll(r => r?.Duplicate()).FindAll(r => r != null)),
                SupportsArcs = SupportsArcs,
                SupportsHelicalMoves = SupportsHelicalMoves,
                KnifeRotaryAxisLetter = KnifeRotaryAxisLetter,
                KnifeAngleOffsetDegrees = KnifeAngleOffsetDegrees,
                KnifeInvertRotationDirection = KnifeInvertRotationDirection,
                KnifeUseUnsignedAngles = KnifeUseUnsignedAngles,
                KnifeOscillationOnCommand = KnifeOscillationOnCommand,
                KnifeOscillationOffCommand = KnifeOscillationOffCommand,
                KnifeOscillationBeforePlunge = KnifeOscillationBeforePlunge
            };
        }

        /// <summary>
        /// Trims the value, adds a leading dot if it is missing, and uses ".gcode" when blank. For
        /// example "nc" gives ".nc".
        /// </summary>
        public string NormalizedExtension()
        {
            string ext = (FileExtension ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(ext))
                return ".gcode";
            return ext.StartsWith(".", StringComparison.Ordinal) ? ext : "." + ext;
        }
    }

    /// <summary>
    /// A single find/replace rule, applied by PostProcessor to each body line's code part without
    /// its comment.
    /// </summary>
    public class PostCommandReplacement
    {
        public string Find { get; set; } = string.Empty;
        public string Replace { get; set; } = string.Empty;
        /// <summary>
        /// When true, the whole trimmed line must equal Find, ignoring case, and is replaced as a
        /// whole. When false, every case-insensitive literal occurrence of Find is replaced within
        /// the line.
        /// </summary>
        public bool MatchWholeLine { get; set; } = true;

        /// <summary>
        /// A field-by-field copy, used by PostProfile.Duplicate so the copied profile does not
        /// share rule objects.
        /// </summary>
        public PostCommandReplacement Duplicate()
        {
            return new PostCommandReplacement
            {
                Find = Find,
                Replace = Replace,
                MatchWholeLine = MatchWholeLine
            };
        }
    }
}
