/*
 * Appends a milling end block to a G-code stream. The component accepts only MillingGCodeSettings,
 * duplicates it and trims trailing whitespace from the text. It then writes a header comment and,
 * for each enabled flag, M5, M9, a G0 move to the stream's SafeHeight, G28 and M30, in that fixed
 * order. Five flags are toggled from the right-click menu and saved with the document through
 * Write and Read. The outputs are the extended stream, its full text and a summary built from the
 * flags.
 */
using System;
using System.Reflection;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TordeTro
{
    public class EndMillingGCodeComponent : GH_Component
    {
        /// <summary>
        /// These flags are stored by the Write and Read overrides, so they keep their state when a
        /// file is reopened.
        /// </summary>
        private bool _spindleOff = true;
        /// <summary>
        /// All flags default to true, so a new component writes every end command.
        /// </summary>
        private bool _coolantOff = true;
        private bool _moveToSafeZ = true;
        private bool _homeAxes = true;
        private bool _addM30 = true;

        public EndMillingGCodeComponent()
            : base("End Milling GCode", "EndMillGCode",
                "Appends milling-specific end commands to the G-code stream (stop spindle, coolant off, safe height, home).",
                "TordeTro", "01 Stream")
        {
        }

        /// <summary>
        /// Tertiary exposure places the component in the third group of its ribbon panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "Current milling G-code stream", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Finalized Stream", "Stream", "Milling G-code stream with end commands", GH_ParamAccess.item);
            pManager.AddTextParameter("GCode", "GCode", "Final milling G-code text", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable milling end-block summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings ghStream = null;
            if (!DA.GetData(0, ref ghStream) || ghStream?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid G-code settings input.");
                return;
            }

            // An FDM or other non-milling stream casts to null here and is rejected.
            var input = ghStream.Value as MillingGCodeSettings;
            if (input == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component only supports Milling G-code settings.");
                return;
            }

            var settings = input.Duplicate() as MillingGCodeSettings;
            // Trimming first, then appending a bare line break, ends the last existing line and
            // puts the header directly after it, however many blank lines the input had. Text
            // ending in "G1 X0" and three line breaks becomes "G1 X0", one line break, then the
            // header. Empty input makes the block start with one empty line.
            string existing = settings.GCode.ToString().TrimEnd();
            // A new builder replaces the duplicate's GCode, so everything below appends to the
            // trimmed text.
            settings.GCode = new StringBuilder(existing);
            settings.GCode.AppendLine();
            settings.GCode.AppendLine("; --- End of Milling Program ---");
            if (_spindleOff) settings.GCode.AppendLine("M5 ; Stop spindle");
            if (_coolantOff) settings.GCode.AppendLine("M9 ; Coolant off");
            // Invariant formatting with two decimals always writes a dot, so SafeHeight 12.5 gives
            // "G0 Z12.50 ; Move to safe height".
            if (_moveToSafeZ) settings.GCode.AppendLine(FormattableString.Invariant($"G0 Z{settings.SafeHeight:F2} ; Move to safe height"));
            if (_homeAxes) settings.GCode.AppendLine("G28 ; Home all axes");
            // M30 comes after every other end command; in standard G-code it ends the program, so
            // lines placed after it would not run.
            if (_addM30) settings.GCode.AppendLine("M30 ; Program end");

            DA.SetData(0, new GH_GCodeSettings(settings));
            DA.SetData(1, settings.GCode.ToString());
            DA.SetData(2, BuildSummary(settings));
        }

        /// <summary>
        /// The summary mirrors the flags, not the written text. SafeHeight uses up to three
        /// decimals in the current culture, so 12.5 shows as "safe Z 12.5" while the G-code line
        /// reads Z12.50.
        /// </summary>
        private string BuildSummary(MillingGCodeSettings settings)
        {
            var enabled = new System.Collections.Generic.List<string>();
            if (_spindleOff) enabled.Add("M5 spindle off");
            if (_coolantOff) enabled.Add("M9 coolant off");
            if (_moveToSafeZ) enabled.Add($"safe Z {settings.SafeHeight:0.###}");
            if (_homeAxes) enabled.Add("G28 home");
            if (_addM30) enabled.Add("M30 program end");

            return enabled.Count == 0
                ? "No milling end commands enabled."
                : "Milling end block appended: " + string.Join(", ", enabled) + ".";
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // Each item is enabled and checked when its flag is true, and clicking it calls the
            // matching toggle below.
            Menu_AppendItem(menu, "Spindle Off (M5)", ToggleSpindle, true, _spindleOff);
            Menu_AppendItem(menu, "Coolant Off (M9)", ToggleCoolant, true, _coolantOff);
            Menu_AppendItem(menu, "Move to Safe Z", ToggleSafeZ, true, _moveToSafeZ);
            Menu_AppendItem(menu, "Home Axes (G28)", ToggleHome, true, _homeAxes);
            Menu_AppendItem(menu, "End Program (M30)", ToggleM30, true, _addM30);
        }

        /// <summary>
        /// Each toggle flips one flag and expires the solution with recompute, so the outputs
        /// follow the menu at once.
        /// </summary>
        private void ToggleSpindle(object sender, EventArgs e) { _spindleOff = !_spindleOff; ExpireSolution(true); }
        private void ToggleCoolant(object sender, EventArgs e) { _coolantOff = !_coolantOff; ExpireSolution(true); }
        private void ToggleSafeZ(object sender, EventArgs e) { _moveToSafeZ = !_moveToSafeZ; ExpireSolution(true); }
        private void ToggleHome(object sender, EventArgs e) { _homeAxes = !_homeAxes; ExpireSolution(true); }
        private void ToggleM30(object sender, EventArgs e) { _addM30 = !_addM30; ExpireSolution(true); }

        public override bool Write(GH_IWriter writer)
        {
            // These keys must match those in Read, or saved files lose their settings on load.
            writer.SetBoolean("SpindleOff", _spindleOff);
            writer.SetBoolean("CoolantOff", _coolantOff);
            writer.SetBoolean("MoveToSafeZ", _moveToSafeZ);
            writer.SetBoolean("HomeAxes", _homeAxes);
            writer.SetBoolean("AddM30", _addM30);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // TryGetBoolean leaves the field unchanged when a key is missing, so a file without
            // that key keeps the current value.
            reader.TryGetBoolean("SpindleOff", ref _spindleOff);
            reader.TryGetBoolean("CoolantOff", ref _coolantOff);
            reader.TryGetBoolean("MoveToSafeZ", ref _moveToSafeZ);
            reader.TryGetBoolean("HomeAxes", ref _homeAxes);
            reader.TryGetBoolean("AddM30", ref _addM30);
            return base.Read(reader);
        }

        protected override Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.EndGCodeC.png";
                // A missing embedded resource gives a null stream and no icon.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                return null;
            }
        }
        public override Guid ComponentGuid => new Guid("C789E5A4-9546-47A3-9A51-3F6B7E50A820");
    }
}
