/*
 * Closes an FDM G-code stream. The component accepts only PrintingGCodeSettings and works on a
 * duplicate. It passes the duplicate to FDMPrintJobComposer.AppendEndBlock with options built from
 * seven on/off flags. Each right-click menu item flips one flag and recomputes, and Write and Read
 * save and restore the flags with the Grasshopper document. The outputs are the duplicated stream,
 * its full G-code text and a summary built from the same flags.
 */
using Grasshopper.Kernel;
using TordeTro.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace TordeTro
{
    public class EndFDMGCodeComponent : GH_Component
    {
        /// <summary>
        /// Every flag defaults to true, so a newly placed component enables each end command. Each
        /// flag maps one-to-one to an FDMEndBlockOptions property in BuildEndOptions.
        /// </summary>
        private bool _extruderOff = true;
        private bool _bedOff = true;
        private bool _retractFilament = true;
        private bool _moveToSafeZ = true;
        private bool _homeAxes = true;
        private bool _fanOff = true;
        private bool _disableMotors = true;

        public EndFDMGCodeComponent()
            : base("End FDM GCode", "EndFDMCODE",
                "Appends FDM-specific end commands to the G-code stream (turn off heaters, retract, move to Z, home, etc).",
                "TordeTro", "01 Stream")
        {
        }

        /// <summary>
        /// Secondary exposure places the component in the second group of its ribbon panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "Current FDM G-code stream", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Finalized Stream", "Stream", "FDM G-code stream with end commands", GH_ParamAccess.item);
            pManager.AddTextParameter("GCode", "GCode", "Final FDM G-code text", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable FDM end-block summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings ghStream = null;
            // Catches both an unconnected input and a connected wrapper that holds no settings.
            if (!DA.GetData(0, ref ghStream) || ghStream?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid G-code settings input.");
                return;
            }

            // A milling or other non-printing stream casts to null here and is rejected instead of
            // being given FDM commands.
            var input = ghStream.Value as PrintingGCodeSettings;
            if (input == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component only supports FDM G-code settings.");
                return;
            }

            // Working on a duplicate leaves the upstream stream untouched, so each recompute
            // starts again from the input instead of adding a second end block.
            var settings = input.Duplicate() as PrintingGCodeSettings;
            if (settings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not duplicate the connected FDM stream.");
                return;
            }
            FDMPrintJobComposer.AppendEndBlock(settings, BuildEndOptions());

            StringBuilder gcode = settings.GCode;

            DA.SetData(0, new GH_GCodeSettings(settings));
            // This output is the whole stream text after the end block, not only the appended
            // lines.
            DA.SetData(1, gcode.ToString());
            DA.SetData(2, BuildSummary(settings));
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Keys differ from field names: TurnOffFan holds _fanOff, TurnOffExtruder holds
            // _extruderOff and TurnOffBed holds _bedOff. If a key is renamed, saved files no
            // longer match it on load.
            writer.SetBoolean("RetractFilament", _retractFilament);
            writer.SetBoolean("MoveToSafeZ", _moveToSafeZ);
            writer.SetBoolean("HomeAxes", _homeAxes);
            writer.SetBoolean("TurnOffFan", _fanOff);
            writer.SetBoolean("TurnOffExtruder", _extruderOff);
            writer.SetBoolean("TurnOffBed", _bedOff);
            writer.SetBoolean("DisableMotors", _disableMotors);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each flag is read only if its key exists, so a file saved without that key keeps the
            // field's current value, which is true on a fresh component.
            if (reader.ItemExists("RetractFilament")) _retractFilament = reader.GetBoolean("RetractFilament");
            if (reader.ItemExists("MoveToSafeZ")) _moveToSafeZ = reader.GetBoolean("MoveToSafeZ");
            if (reader.ItemExists("HomeAxes")) _homeAxes = reader.GetBoolean("HomeAxes");
            if (reader.ItemExists("TurnOffFan")) _fanOff = reader.GetBoolean("TurnOffFan");
            if (reader.ItemExists("TurnOffExtruder")) _extruderOff = reader.GetBoolean("TurnOffExtruder");
            if (reader.ItemExists("TurnOffBed")) _bedOff = reader.GetBoolean("TurnOffBed");
            if (reader.ItemExists("DisableMotors")) _disableMotors = reader.GetBoolean("DisableMotors");
            return base.Read(reader);
        }

        /// <summary>
        /// The summary comes from the flags alone, not from the appended G-code. Example: with only
        /// _homeAxes and _bedOff on, it reads "FDM end block appended: G28 home, M140 S0 bed off.";
        /// with all flags off, it reads "No FDM end commands enabled."
        /// </summary>
        private string BuildSummary(PrintingGCodeSettings settings)
        {
            var enabled = new List<string>();
            if (_retractFilament) enabled.Add("retract filament");
            // SafeHeight is shown with up to three decimals and the current culture's separator,
            // so 5.25 becomes "safe Z 5.25" and 10 becomes "safe Z 10".
            if (_moveToSafeZ) enabled.Add($"safe Z {settings.SafeHeight:0.###}");
            if (_homeAxes) enabled.Add("G28 home");
            if (_fanOff) enabled.Add("M107 fan off");
            if (_extruderOff) enabled.Add("M104 S0 extruder off");
            if (_bedOff) enabled.Add("M140 S0 bed off");
            if (_disableMotors) enabled.Add("M84 motors off");

            return enabled.Count == 0
                ? "No FDM end commands enabled."
                : "FDM end block appended: " + string.Join(", ", enabled) + ".";
        }

        private FDMEndBlockOptions BuildEndOptions()
        {
            return new FDMEndBlockOptions
            {
                RetractFilament = _retractFilament,
                MoveToSafeZ = _moveToSafeZ,
                HomeAxes = _homeAxes,
                TurnOffFan = _fanOff,
                TurnOffExtruder = _extruderOff,
                TurnOffBed = _bedOff,
                DisableMotors = _disableMotors,
            };
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // The arguments after the handler keep each item enabled and check it when its flag is
            // true.
            Menu_AppendItem(menu, "Retract Filament", ToggleRetract, true, _retractFilament);
            Menu_AppendItem(menu, "Move to Safe Z", ToggleSafeZ, true, _moveToSafeZ);
            Menu_AppendItem(menu, "Home Axes (G28)", ToggleHome, true, _homeAxes);
            Menu_AppendItem(menu, "Turn Off Fan (M107)", ToggleFan, true, _fanOff);
            Menu_AppendItem(menu, "Turn Off Extruder (M104 S0)", ToggleExtruder, true, _extruderOff);
            Menu_AppendItem(menu, "Turn Off Bed (M140 S0)", ToggleBed, true, _bedOff);
            Menu_AppendItem(menu, "Disable Motors (M84)", ToggleM84, true, _disableMotors);
        }

        /// <summary>
        /// Each handler flips one flag and expires the solution with recompute, so the outputs
        /// change as soon as the menu item is clicked.
        /// </summary>
        private void ToggleExtruder(object sender, EventArgs e) { _extruderOff = !_extruderOff; ExpireSolution(true); }
        private void ToggleBed(object sender, EventArgs e) { _bedOff = !_bedOff; ExpireSolution(true); }
        private void ToggleRetract(object sender, EventArgs e) { _retractFilament = !_retractFilament; ExpireSolution(true); }
        private void ToggleSafeZ(object sender, EventArgs e) { _moveToSafeZ = !_moveToSafeZ; ExpireSolution(true); }
        private void ToggleHome(object sender, EventArgs e) { _homeAxes = !_homeAxes; ExpireSolution(true); }
        private void ToggleFan(object sender, EventArgs e) { _fanOff = !_fanOff; ExpireSolution(true); }
        private void ToggleM84(object sender, EventArgs e) { _disableMotors = !_disableMotors; ExpireSolution(true); }

        protected override Bitmap Icon => IconLoader.Load("EndFDMIcon.png");
        public override Guid ComponentGuid => new Guid("C964B3D7-2A4E-4C2E-A4A2-79F3B4A1D41A");
    }
}
