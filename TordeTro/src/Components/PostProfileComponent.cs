/*
 * Builds a post processor profile from the component's inputs and a set of right-click menu flags,
 * then outputs the profile and a readable text summary. SolveInstance reads the 21 inputs by
 * index, trims and clamps them, fills blanks with fallbacks and combines them with nine boolean
 * fields into one PostProfile. The boolean fields are not inputs: the menu toggles flip them, each
 * toggle records an undo step and forces a re-solve, and Write and Read store them in the saved
 * document under fixed keys. After building the profile, helical support is switched off whenever
 * arc support is off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using TordeTro.Posts;

namespace TordeTro.Components
{
    /// <summary>
    /// Grasshopper component whose state lives partly in wired inputs and partly in the persisted
    /// menu flags below.
    /// </summary>
    public class PostProfileComponent : GH_Component
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Menu-driven flags copied into each profile on every solve. The initial values here are
        /// the defaults for a new component and for any saved document that lacks the matching key.
        /// </summary>
        private bool m_addLineNumbers = false;
        private bool m_forceUppercase = false;
        private bool m_stripBlankLines = false;
        private bool m_trimTrailingZeros = true;
        /// <summary>
        /// Arcs and helical moves start enabled. SolveInstance lets helical stay on only while arcs
        /// are also on.
        /// </summary>
        private bool m_supportsArcs = true;
        private bool m_supportsHelix = true;
        private bool m_knifeInvert = false;
        private bool m_knifeUnsigned = false;
        private bool m_knifeOscillateBeforePlunge = false;

        public PostProfileComponent()
          : base("Post Profile", "PostProfile",
              "Creates a post processor profile for adapting TordeTro G-code to a target controller.",
              "TordeTro", "01 Stream")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Registration order sets the input indices that SolveInstance and the Optional
            // assignments below rely on, so inserting or reordering a parameter shifts every later
            // index.
            p.AddTextParameter("Name", "N", "Post profile name", GH_ParamAccess.item, "GRBL (Default)");
            p.AddTextParameter("Controller", "Ctrl", "Controller family name", GH_ParamAccess.item, "GRBL");
            p.AddTextParameter("File Extension", "Ext", "Output file extension, e.g. .gcode, .nc", GH_ParamAccess.item, ".gcode");
            p.AddIntegerParameter("Line Start", "N0", "Starting line number", GH_ParamAccess.item, 10);
            p.AddIntegerParameter("Line Increment", "Ni", "Line number increment", GH_ParamAccess.item, 10);
            p.AddIntegerParameter("Comment Style", "C", "0=Semicolon, 1=Parentheses, 2=Remove", GH_ParamAccess.item, 0);
            p.AddTextParameter("Spindle On", "M3", "Spindle on command template; use {S} for spindle speed", GH_ParamAccess.item, "M3 S{S}");
            p.AddTextParameter("Spindle Off", "M5", "Spindle off command", GH_ParamAccess.item, "M5");
            p.AddTextParameter("Mist On", "M7", "Mist coolant on command", GH_ParamAccess.item, "M7");
            p.AddTextParameter("Flood On", "M8", "Flood coolant on command", GH_ParamAccess.item, "M8");
            p.AddTextParameter("Coolant Off", "M9", "Coolant off command", GH_ParamAccess.item, "M9");
            p.AddTextParameter("Program End", "M30", "Program end command", GH_ParamAccess.item, "M30");
            p.AddTextParameter("Header", "H", "Optional header block. Use \\n for multiple lines.", GH_ParamAccess.item, String.Empty);
            p.AddTextParameter("Footer", "F", "Optional footer block. Use \\n for multiple lines.", GH_ParamAccess.item, String.Empty);
            p.AddTextParameter("Notes", "Note", "Optional notes", GH_ParamAccess.item, String.Empty);

            p.AddTextParameter("Knife Rotary Axis", "KAxis", "Knife rotary axis letter for tangential knife posts, typically C.", GH_ParamAccess.item, "C");
            // Index 15 is the knife axis, the 16th parameter registered. Inputs 15 to 20 are
            // flagged optional; inputs 0 to 14 carry defaults but are not.
            p[15]!.Optional = true;
            p.AddNumberParameter("Knife Angle Offset", "KAO", "Angle offset in degrees between geometric heading zero and controller rotary-axis zero.", GH_ParamAccess.item, 0.0);
            p[16]!.Optional = true;
            p.AddTextParameter("Knife Oscillation On", "KOn", "Knife oscillation-on command for this controller.", GH_ParamAccess.item, String.Empty);
            p[17]!.Optional = true;
            p.AddTextParameter("Knife Oscillation Off", "KOff", "Knife oscillation-off command for this controller.", GH_ParamAccess.item, String.Empty);
            p[18]!.Optional = true;
            p.AddIntegerParameter("Decimal Places", "Dec", "Decimal places for posted coordinate/feed/spindle numeric words.", GH_ParamAccess.item, 3);
            p[19]!.Optional = true;
            // A list parameter with no default, so an unwired input yields an empty list and no
            // replacements.
            p.AddTextParameter("Command Replacements", "Map", "Optional line-level replacements, one per item, formatted as Find=>Replace. Example: M6=>M0 (Change tool).", GH_ParamAccess.list);
            p[20]!.Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output 0 carries the structured profile and output 1 the summary text; SolveInstance
            // sets them by these indices.
            p.AddParameter(new Param_PostProfile(), "Post", "Post", "Structured post profile", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable post profile summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The locals repeat the registration defaults so that each value still has a sensible
            // starting point before the GetData calls below.
            string name = "GRBL (Default)";
            string controller = "GRBL";
            string extension = ".gcode";
            int lineStart = 10;
            int lineIncrement = 10;
            int commentStyle = 0;
            string spindleOn = "M3 S{S}";
            string spindleOff = "M5";
            string mistOn = "M7";
            string floodOn = "M8";
            string coolantOff = "M9";
            string programEnd = "M30";
            string header = String.Empty;
            string footer = String.Empty;
            string notes = String.Empty;

            string knifeAxis = "C";
            double offset = 0.0;
            string knifeOn = String.Empty;
            string knifeOff = String.Empty;
            int decimalPlaces = 3;
            List<string> replacementLines = new List<string>();

            // Name, extension, line start, line increment and comment style gate the solve: if any
            // of them cannot be read, the method returns and sets no outputs. The other fetches
            // ignore their result.
            if (!DA.GetData(0, ref name)) return;
            DA.GetData(1, ref controller);
            if (!DA.GetData(2, ref extension)) return;
            if (!DA.GetData(3, ref lineStart)) return;
            if (!DA.GetData(4, ref lineIncrement)) return;
            if (!DA.GetData(5, ref commentStyle)) return;
            DA.GetData(6, ref spindleOn);
            DA.GetData(7, ref spindleOff);
            DA.GetData(8, ref mistOn);
            DA.GetData(9, ref floodOn);
            DA.GetData(10, ref coolantOff);
            DA.GetData(11, ref programEnd);
            DA.GetData(12, ref header);
            DA.GetData(13, ref footer);
            DA.GetData(14, ref notes);
            DA.GetData(15, ref knifeAxis);
            DA.GetData(16, ref offset);
            DA.GetData(17, ref knifeOn);
            DA.GetData(18, ref knifeOff);
            DA.GetData(19, ref decimalPlaces);
            DA.GetDataList(20, replacementLines);

            // A zero or negative increment is replaced with 10 and reported as a warning, for
            // example -5 becomes 10.
            if (lineIncrement <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Line increment must be > 0. Using 10.");
                lineIncrement = 10;
            }

            // Blank or whitespace name, controller, extension and knife axis become "Post",
            // "Generic", ".gcode" and "C"; other text is trimmed. A negative line start becomes 0.
            // Comment style 1 gives parentheses, 2 gives remove, and any other number, such as 0,
            // 5 or -1, gives semicolon. Decimal places are clamped to 0..8, so 12 becomes 8 and -2
            // becomes 0. Each replacement line is parsed and lines that parse to null are dropped,
            // so the count can be smaller than the input list. Null command strings fall back to
            // their defaults.
            PostProfile profile = new PostProfile
            {
                Name = String.IsNullOrWhiteSpace(name) ? "Post" : name.Trim(),
                Controller = String.IsNullOrWhiteSpace(controller) ? "Generic" : controller.Trim(),
                FileExtension = String.IsNullOrWhiteSpace(extension) ? ".gcode" : extension.Trim(),
                AddLineNumbers = m_addLineNumbers,
                LineNumberStart = Math.Max(0, lineStart),
                LineNumberIncrement = Math.Max(1, lineIncrement),
                CommentStyle = commentStyle switch
                {
                    1 => PostCommentStyle.Parentheses,
                    2 => PostCommentStyle.Remove,
                    _ => PostCommentStyle.Semicolon
                },
                SpindleOnCommand = spindleOn ?? "M3 S{S}",
                SpindleOffCommand = spindleOff ?? "M5",
                CoolantMistOnCommand = mistOn ?? "M7",
                CoolantFloodOnCommand = floodOn ?? "M8",
                CoolantOffCommand = coolantOff ?? "M9",
                ProgramEndCommand = programEnd ?? "M30",
                Header = header ?? String.Empty,
                Footer = footer ?? String.Empty,
                ForceUppercase = m_forceUppercase,
                StripBlankLines = m_stripBlankLines,
                DecimalPlaces = Math.Max(0, Math.Min(8, decimalPlaces)),
                TrimTrailingZeros = m_trimTrailingZeros,
                CommandReplacements = replacementLines
                    .Select(PostProfileSerialization.ParseReplacementLine)
                    .Where(r => r != null)
                    .ToList(),
                SupportsArcs = m_supportsArcs,
                SupportsHelicalMoves = m_supportsHelix,
                KnifeRotaryAxisLetter = String.IsNullOrWhiteSpace(knifeAxis)
                    ? "C"
                    : knifeAxis.Trim(),
                KnifeAngleOffsetDegrees = offset,
                KnifeInvertRotationDirection = m_knifeInvert,
                KnifeUseUnsignedAngles = m_knifeUnsigned,
                KnifeOscillationOnCommand = knifeOn ?? String.Empty,
                KnifeOscillationOffCommand = knifeOff ?? String.Empty,
                KnifeOscillationBeforePlunge = m_knifeOscillateBeforePlunge,
                Notes = notes ?? String.Empty
            };

            // Helical moves depend on arcs, so the arcs-off, helical-on combination is corrected
            // on the profile and reported. This runs after construction so the stored menu flag
            // keeps its value and takes effect again once arcs are turned back on.
            if (!profile.SupportsArcs && profile.SupportsHelicalMoves)
            {
                profile.SupportsHelicalMoves = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Helical interpolation disabled because arcs are disabled.");
            }

            // The profile is wrapped in its Grasshopper goo type for output 0, and output 1
            // receives the summary built from the already normalized profile.
            DA.SetData(0, new GH_PostProfile(profile));
            DA.SetData(1, BuildSummary(profile));
        }

        /// <summary>
        /// Adds one checkable item per flag, showing the field's current value as its checked
        /// state, with separators grouping the output-format, motion-capability and knife options.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Line Numbers", ToggleLineNumbers, true, m_addLineNumbers)!.ToolTipText = "Prefix output lines with N numbers.";
            Menu_AppendItem(menu, "Uppercase Output", ToggleUppercase, true, m_forceUppercase)!.ToolTipText = "Convert posted output to uppercase.";
            Menu_AppendItem(menu, "Strip Blank Lines", ToggleStripBlankLines, true, m_stripBlankLines)!.ToolTipText = "Remove blank lines from posted output.";
            Menu_AppendItem(menu, "Trim Trailing Zeros", ToggleTrimTrailingZeros, true, m_trimTrailingZeros)!.ToolTipText = "Trim posted numeric values such as X1.500 to X1.5.";
            Menu_AppendSeparator(menu);

            Menu_AppendItem(menu, "Supports Arcs", ToggleSupportsArcs, true, m_supportsArcs)!.ToolTipText = "Controller supports G2/G3 arcs.";
            Menu_AppendItem(menu, "Supports Helical", ToggleSupportsHelix, true, m_supportsHelix)!.ToolTipText = "Controller supports helical interpolation.";
            Menu_AppendSeparator(menu);

            Menu_AppendItem(menu, "Invert Knife Rotation", ToggleKnifeInvert, true, m_knifeInvert)!.ToolTipText = "Invert tangential knife rotary angle direction.";
            Menu_AppendItem(menu, "Unsigned Knife Angles", ToggleKnifeUnsigned, true, m_knifeUnsigned)!.ToolTipText = "Emit rotary angles in 0..360 instead of -180..180.";
            Menu_AppendItem(menu, "Oscillate Before Plunge", ToggleKnifeOscillateBeforePlunge, true, m_knifeOscillateBeforePlunge)!.ToolTipText = "Start oscillation before plunging instead of after reaching cut depth.";
        }

        /// <summary>
        /// Each handler matches the menu event signature and forwards its own field by reference,
        /// along with an undo label, to the shared Toggle.
        /// </summary>
        private void ToggleLineNumbers(object sender, EventArgs e) => Toggle(ref m_addLineNumbers, "Toggle Line Numbers");
        private void ToggleUppercase(object sender, EventArgs e) => Toggle(ref m_forceUppercase, "Toggle Uppercase Output");
        private void ToggleStripBlankLines(object sender, EventArgs e) => Toggle(ref m_stripBlankLines, "Toggle Strip Blank Lines");
        private void ToggleTrimTrailingZeros(object sender, EventArgs e) => Toggle(ref m_trimTrailingZeros, "Toggle Trim Trailing Zeros");
        private void ToggleSupportsArcs(object sender, EventArgs e) => Toggle(ref m_supportsArcs, "Toggle Supports Arcs");
        private void ToggleSupportsHelix(object sender, EventArgs e) => Toggle(ref m_supportsHelix, "Toggle Supports Helical");
        private void ToggleKnifeInvert(object sender, EventArgs e) => Toggle(ref m_knifeInvert, "Toggle Invert Knife Rotation");
        private void ToggleKnifeUnsigned(object sender, EventArgs e) => Toggle(ref m_knifeUnsigned, "Toggle Unsigned Knife Angles");
        private void ToggleKnifeOscillateBeforePlunge(object sender, EventArgs e) => Toggle(ref m_knifeOscillateBeforePlunge, "Toggle Oscillate Before Plunge");

        /// <summary>
        /// The undo event is recorded before the flip so that undoing restores the previous flag
        /// value. ExpireSolution(true) then recomputes the component so both outputs reflect the
        /// new flag at once.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        /// <summary>
        /// Stores each menu flag under a fixed key before the base state; the keys must match the
        /// ones Read looks up, or a flag will reset to its default on load.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("AddLineNumbers", m_addLineNumbers);
            writer.SetBoolean("ForceUppercase", m_forceUppercase);
            writer.SetBoolean("StripBlankLines", m_stripBlankLines);
            writer.SetBoolean("TrimTrailingZeros", m_trimTrailingZeros);
            writer.SetBoolean("SupportsArcs", m_supportsArcs);
            writer.SetBoolean("SupportsHelix", m_supportsHelix);
            writer.SetBoolean("KnifeInvert", m_knifeInvert);
            writer.SetBoolean("KnifeUnsigned", m_knifeUnsigned);
            writer.SetBoolean("KnifeOscillateBeforePlunge", m_knifeOscillateBeforePlunge);
            return base.Write(writer);
        }

        /// <summary>
        /// Each key is read only if present, so a document without, for example,
        /// "TrimTrailingZeros" keeps that field's initial value of true instead of failing to load.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("AddLineNumbers")) m_addLineNumbers = reader.GetBoolean("AddLineNumbers");
            if (reader.ItemExists("ForceUppercase")) m_forceUppercase = reader.GetBoolean("ForceUppercase");
            if (reader.ItemExists("StripBlankLines")) m_stripBlankLines = reader.GetBoolean("StripBlankLines");
            if (reader.ItemExists("TrimTrailingZeros")) m_trimTrailingZeros = reader.GetBoolean("TrimTrailingZeros");
            if (reader.ItemExists("SupportsArcs")) m_supportsArcs = reader.GetBoolean("SupportsArcs");
            if (reader.ItemExists("SupportsHelix")) m_supportsHelix = reader.GetBoolean("SupportsHelix");
            if (reader.ItemExists("KnifeInvert")) m_knifeInvert = reader.GetBoolean("KnifeInvert");
            if (reader.ItemExists("KnifeUnsigned")) m_knifeUnsigned = reader.GetBoolean("KnifeUnsigned");
            if (reader.ItemExists("KnifeOscillateBeforePlunge")) m_knifeOscillateBeforePlunge = reader.GetBoolean("KnifeOscillateBeforePlunge");
            return base.Read(reader);
        }

        /// <summary>
        /// Produces one newline-separated line per setting group, built from the normalized
        /// profile. The offset uses the format 0.###, so 12.34567 shows as 12.346 and 90.0 as 90. A
        /// null replacement list counts as 0. The oscillation line reports "Set" only from the On
        /// command, whatever the Off command holds.
        /// </summary>
        private static string BuildSummary(PostProfile profile)
        {
            return $"{profile.Name} ({profile.Controller})\n" +
                   $"Extension: {profile.FileExtension}\n" +
                   $"Comments: {profile.CommentStyle}\n" +
                   $"Line Numbers: {(profile.AddLineNumbers ? "On" : "Off")}\n" +
                   $"Decimals: {profile.DecimalPlaces}, Trim Zeros: {(profile.TrimTrailingZeros ? "On" : "Off")}\n" +
                   $"Custom Replacements: {profile.CommandReplacements?.Count ?? 0}\n" +
                   $"Arcs: {(profile.SupportsArcs ? "On" : "Off")}, Helical: {(profile.SupportsHelicalMoves ? "On" : "Off")}\n" +
                   $"Knife Axis: {profile.KnifeRotaryAxisLetter}, Offset {profile.KnifeAngleOffsetDegrees:0.###} deg\n" +
                   $"Oscillation Commands: {(String.IsNullOrWhiteSpace(profile.KnifeOscillationOnCommand) ? "Unset" : "Set")}";
        }

        /// <summary>
        /// The icon is loaded by its resource file name through the shared loader.
        /// </summary>
        protected override Bitmap Icon => IconLoader.Load("PostProfileIcon.png");
        /// <summary>
        /// Grasshopper matches saved component instances by this GUID, so changing it stops
        /// existing documents from resolving to this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5688D3F1-051E-4B3C-A03D-AB7E93315897");
    }
}
