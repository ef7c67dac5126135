/*
 * Builds a CNC machine profile from sixteen inputs plus capability flags held in component fields,
 * and outputs it with a short text summary. The inputs supply the work-area sizes, which have
 * defaults, and optional spindle, feed, rapid and slot values that change the profile only when
 * given. The arc, helical, coolant, air blast and tool-change flags and the default coolant are
 * set from the right-click menu. Each menu change records undo and triggers a new solve, and Write
 * and Read keep the flags in the saved document. SolveInstance merges both sources, clamps and
 * reconciles the values, and sends the profile and summary to the outputs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using TordeTro.Machines;
using TordeTro.Parameters;

namespace TordeTro.Components
{
    public class MachineProfileComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// These initial values apply to new components and to saved documents that lack the
        /// matching key.
        /// </summary>
        private bool m_supportsArcs = true;
        private bool m_supportsHelix = true;
        private bool m_mistCoolant = false;
        private bool m_floodCoolant = false;
        private bool m_airBlast = true;
        private bool m_automaticToolChange = false;
        private CoolantMode m_defaultCoolant = CoolantMode.Off;

        public MachineProfileComponent()
            : base("Machine Profile", "MachineProfile", "Creates a CNC machine profile with spindle, work envelope, coolant, and controller capabilities.", "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Inputs 0 to 4 carry defaults and stay required; their order fixes the indices used
            // by SolveInstance and by the optional loop below.
            p.AddTextParameter("Name", "N", "Machine profile name", GH_ParamAccess.item, "Generic CNC Router");
            p.AddTextParameter("Controller", "Ctrl", "Controller / post target", GH_ParamAccess.item, "GRBL");

            p.AddNumberParameter("Work Area X (mm)", "WX", "Machine travel X in mm", GH_ParamAccess.item, 600.0);
            p.AddNumberParameter("Work Area Y (mm)", "WY", "Machine travel Y in mm", GH_ParamAccess.item, 600.0);
            p.AddNumberParameter("Work Area Z (mm)", "WZ", "Machine travel Z in mm", GH_ParamAccess.item, 100.0);

            // No default is given, so when the input is unconnected GetData supplies nothing and
            // SolveInstance keeps its NaN marker.
            p.AddNumberParameter("Spindle Min RPM", "MinRPM", "Optional minimum controllable spindle RPM", GH_ParamAccess.item);
            p.AddNumberParameter("Spindle Max RPM", "MaxRPM", "Optional maximum spindle RPM", GH_ParamAccess.item);
            p.AddNumberParameter("Spindle Power (kW)", "Pkw", "Optional spindle rated power in kW", GH_ParamAccess.item);
            p.AddNumberParameter("Power Band Min RPM", "BandMin", "Optional lower RPM where spindle holds power best", GH_ParamAccess.item);
            p.AddNumberParameter("Power Band Max RPM", "BandMax", "Optional upper RPM where spindle holds power best", GH_ParamAccess.item);

            p.AddNumberParameter("Max Feed XY (mm/min)", "Fxy", "Optional max cutting feed XY", GH_ParamAccess.item);
            p.AddNumberParameter("Max Feed Z (mm/min)", "Fz", "Optional max plunge feed Z", GH_ParamAccess.item);
            p.AddNumberParameter("Max Rapid XY (mm/min)", "Rxy", "Optional max rapid XY", GH_ParamAccess.item);
            p.AddNumberParameter("Max Rapid Z (mm/min)", "Rz", "Optional max rapid Z", GH_ParamAccess.item);

            p.AddIntegerParameter("Tool Slots", "Slots", "Optional ATC tool slot count", GH_ParamAccess.item);
            p.AddTextParameter("Notes", "Note", "Optional free-text notes", GH_ParamAccess.item, string.Empty);

            // Indices 5 to 13 are the nine spindle, feed and rapid numbers, and 14 and 15 are
            // Slots and Notes. Adding or reordering inputs means updating these indices together
            // with the GetData calls.
            for (int i = 5; i <= 13; i++)
                p[i].Optional = true;
            p[14].Optional = true;
            p[15].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_MachineProfile(), "Machine", "Machine", "Structured machine profile", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable machine profile summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These local defaults mirror the input defaults, and NaN marks optional numbers that
            // were not supplied.
            string name = "Generic CNC Router";
            string controller = "GRBL";
            string notes = string.Empty;
            double workX = 600.0;
            double workY = 600.0;
            double workZ = 100.0;
            double minSpindle = double.NaN;
            double maxSpindle = double.NaN;
            double powerKw = double.NaN;
            double bandMin = double.NaN;
            double bandMax = double.NaN;
            double feedXy = double.NaN;
            double feedZ = double.NaN;
            double rapidXy = double.NaN;
            double rapidZ = double.NaN;
            int slots = 0;

            // A false return from a required input stops the solve with no outputs. The optional
            // reads ignore the result and keep their markers.
            if (!DA.GetData(0, ref name)) return;
            DA.GetData(1, ref controller);
            if (!DA.GetData(2, ref workX)) return;
            if (!DA.GetData(3, ref workY)) return;
            if (!DA.GetData(4, ref workZ)) return;
            DA.GetData(5, ref minSpindle);
            DA.GetData(6, ref maxSpindle);
            DA.GetData(7, ref powerKw);
            DA.GetData(8, ref bandMin);
            DA.GetData(9, ref bandMax);
            DA.GetData(10, ref feedXy);
            DA.GetData(11, ref feedZ);
            DA.GetData(12, ref rapidXy);
            DA.GetData(13, ref rapidZ);
            DA.GetData(14, ref slots);
            DA.GetData(15, ref notes);

            // This is checked before any profile is built, so a zero or negative size produces
            // only the error.
            if (workX <= 0.0 || workY <= 0.0 || workZ <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Work area dimensions must be > 0.");
                return;
            }

            // A local copy is used so the stored helix choice survives: turning arcs back on
            // restores helical output without touching that menu item again.
            bool supportsHelix = m_supportsHelix;
            if (!m_supportsArcs && supportsHelix)
            {
                supportsHelix = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Helical interpolation disabled because G2/G3 is disabled.");
            }

            // A blank name falls back to the input's default name, but a blank controller becomes
            // Generic rather than the GRBL input default. A slot count of zero, the default, or a
            // negative count such as -3 is stored as null.
            MachineProfile profile = new MachineProfile
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Generic CNC Router" : name.Trim(),
                Controller = string.IsNullOrWhiteSpace(controller) ? "Generic" : controller.Trim(),
                Notes = notes ?? string.Empty,
                WorkAreaX = workX,
                WorkAreaY = workY,
                WorkAreaZ = workZ,
                SupportsArcs = m_supportsArcs,
                SupportsHelicalMoves = supportsHelix,
                SupportsMistCoolant = m_mistCoolant,
                SupportsFloodCoolant = m_floodCoolant,
                SupportsAirBlast = m_airBlast,
                HasAutomaticToolChanger = m_automaticToolChange,
                ToolSlots = slots > 0 ? slots : null,
                DefaultCoolant = m_defaultCoolant
            };

            // Each optional value is written only when supplied, so unset ones keep the profile's
            // own defaults. Negative values are clamped, so a min RPM of -500 is stored as 0.
            if (!double.IsNaN(minSpindle)) profile.SpindleMinRPM = Math.Max(0.0, minSpindle);
            if (!double.IsNaN(maxSpindle)) profile.SpindleMaxRPM = Math.Max(0.0, maxSpindle);
            if (!double.IsNaN(powerKw)) profile.SpindlePowerKW = Math.Max(0.0, powerKw);
            if (!double.IsNaN(bandMin)) profile.PreferredPowerBandMinRPM = Math.Max(0.0, bandMin);
            if (!double.IsNaN(bandMax)) profile.PreferredPowerBandMaxRPM = Math.Max(0.0, bandMax);
            if (!double.IsNaN(feedXy)) profile.MaxFeedXY = Math.Max(0.0, feedXy);
            if (!double.IsNaN(feedZ)) profile.MaxFeedZ = Math.Max(0.0, feedZ);
            if (!double.IsNaN(rapidXy)) profile.MaxRapidXY = Math.Max(0.0, rapidXy);
            if (!double.IsNaN(rapidZ)) profile.MaxRapidZ = Math.Max(0.0, rapidZ);
            // This runs after every support flag is set on the profile, so the menu's default
            // coolant goes through the profile's SanitizeCoolant with those flags already in
            // place.
            profile.DefaultCoolant = profile.SanitizeCoolant(profile.DefaultCoolant);

            DA.SetData(0, new GH_MachineProfile(profile));
            DA.SetData(1, BuildSummary(profile));
        }

        /// <summary>
        /// Each item's check mark is read from the fields when the menu is built, so it shows the
        /// state that the next solve will use.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            var arcsItem = GH_DocumentObject.Menu_AppendItem(menu, "Supports G2/G3", ToggleSupportsArcs, true, m_supportsArcs);
            arcsItem.ToolTipText = "Machine/controller supports circular arcs.";

            var helixItem = GH_DocumentObject.Menu_AppendItem(menu, "Supports Helical", ToggleSupportsHelix, true, m_supportsHelix);
            helixItem.ToolTipText = "Machine/controller supports helical interpolation.";

            GH_DocumentObject.Menu_AppendSeparator(menu);

            var mist = GH_DocumentObject.Menu_AppendItem(menu, "Mist Coolant", ToggleMistCoolant, true, m_mistCoolant);
            mist.ToolTipText = "Machine has mist coolant.";
            var flood = GH_DocumentObject.Menu_AppendItem(menu, "Flood Coolant", ToggleFloodCoolant, true, m_floodCoolant);
            flood.ToolTipText = "Machine has flood coolant.";
            var air = GH_DocumentObject.Menu_AppendItem(menu, "Air Blast", ToggleAirBlast, true, m_airBlast);
            air.ToolTipText = "Machine has compressed air blast.";

            GH_DocumentObject.Menu_AppendSeparator(menu);
            // All three items set the same field, and the item that matches the field's current
            // value is shown checked.
            GH_DocumentObject.Menu_AppendItem(menu, "Default Coolant: Off", SetDefaultCoolantOff, true, m_defaultCoolant == CoolantMode.Off);
            GH_DocumentObject.Menu_AppendItem(menu, "Default Coolant: Mist", SetDefaultCoolantMist, true, m_defaultCoolant == CoolantMode.Mist);
            GH_DocumentObject.Menu_AppendItem(menu, "Default Coolant: Flood", SetDefaultCoolantFlood, true, m_defaultCoolant == CoolantMode.Flood);

            GH_DocumentObject.Menu_AppendSeparator(menu);
            var atc = GH_DocumentObject.Menu_AppendItem(menu, "Automatic Tool Change", ToggleAutomaticToolChange, true, m_automaticToolChange);
            atc.ToolTipText = "Machine supports automatic tool changes.";
        }

        private void ToggleSupportsArcs(object sender, EventArgs e) => Toggle(ref m_supportsArcs, "Toggle Supports G2/G3");
        private void ToggleSupportsHelix(object sender, EventArgs e) => Toggle(ref m_supportsHelix, "Toggle Supports Helical");
        private void ToggleMistCoolant(object sender, EventArgs e) => Toggle(ref m_mistCoolant, "Toggle Mist Coolant");
        private void ToggleFloodCoolant(object sender, EventArgs e) => Toggle(ref m_floodCoolant, "Toggle Flood Coolant");
        private void ToggleAirBlast(object sender, EventArgs e) => Toggle(ref m_airBlast, "Toggle Air Blast");
        private void ToggleAutomaticToolChange(object sender, EventArgs e) => Toggle(ref m_automaticToolChange, "Toggle Automatic Tool Change");

        /// <summary>
        /// Undo is recorded before the flip so that undo returns the prior value, and
        /// ExpireSolution(true) then rebuilds the profile with the new flag. The ref parameter lets
        /// one helper serve all six boolean fields.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        private void SetDefaultCoolantOff(object sender, EventArgs e) => SetDefaultCoolant(CoolantMode.Off);
        private void SetDefaultCoolantMist(object sender, EventArgs e) => SetDefaultCoolant(CoolantMode.Mist);
        private void SetDefaultCoolantFlood(object sender, EventArgs e) => SetDefaultCoolant(CoolantMode.Flood);

        /// <summary>
        /// Uses the same order as Toggle: record undo, change the field, then expire the solution.
        /// </summary>
        private void SetDefaultCoolant(CoolantMode mode)
        {
            RecordUndoEvent("Set Default Coolant");
            m_defaultCoolant = mode;
            ExpireSolution(true);
        }

        /// <summary>
        /// Menu state is stored under fixed keys before the base data. The coolant enum is saved as
        /// its integer value, so reordering CoolantMode members would change what saved files load
        /// as.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("SupportsArcs", m_supportsArcs);
            writer.SetBoolean("SupportsHelix", m_supportsHelix);
            writer.SetBoolean("MistCoolant", m_mistCoolant);
            writer.SetBoolean("FloodCoolant", m_floodCoolant);
            writer.SetBoolean("AirBlast", m_airBlast);
            writer.SetBoolean("AutomaticToolChange", m_automaticToolChange);
            writer.SetInt32("DefaultCoolant", (int)m_defaultCoolant);
            return base.Write(writer);
        }

        /// <summary>
        /// Each key is read only if present, so a document saved without it keeps the field's
        /// initial value. The coolant integer is cast straight back to CoolantMode.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader.ItemExists("SupportsArcs"))
                m_supportsArcs = reader.GetBoolean("SupportsArcs");
            if (reader.ItemExists("SupportsHelix"))
                m_supportsHelix = reader.GetBoolean("SupportsHelix");
            if (reader.ItemExists("MistCoolant"))
                m_mistCoolant = reader.GetBoolean("MistCoolant");
            if (reader.ItemExists("FloodCoolant"))
                m_floodCoolant = reader.GetBoolean("FloodCoolant");
            if (reader.ItemExists("AirBlast"))
                m_airBlast = reader.GetBoolean("AirBlast");
            if (reader.ItemExists("AutomaticToolChange"))
                m_automaticToolChange = reader.GetBoolean("AutomaticToolChange");
            if (reader.ItemExists("DefaultCoolant"))
                m_defaultCoolant = (CoolantMode)reader.GetInt32("DefaultCoolant");

            return base.Read(reader);
        }

        /// <summary>
        /// Returns six lines joined by newline characters with no trailing newline. Dimensions use
        /// 0.###, so 600 prints as 600 and 12.34567 prints as 12.346. Spindle, feed, rapid and slot
        /// values are not included.
        /// </summary>
        private static string BuildSummary(MachineProfile profile)
        {
            return $"{profile.Name} ({profile.Controller})\n" +
                   $"Work Area: {profile.WorkAreaX:0.###} x {profile.WorkAreaY:0.###} x {profile.WorkAreaZ:0.###} mm\n" +
                   $"Arcs: {(profile.SupportsArcs ? "On" : "Off")}, Helical: {(profile.SupportsHelicalMoves ? "On" : "Off")}\n" +
                   $"Coolant: {profile.DefaultCoolant} (Mist {(profile.SupportsMistCoolant ? "On" : "Off")}, Flood {(profile.SupportsFloodCoolant ? "On" : "Off")})\n" +
                   $"Air Blast: {(profile.SupportsAirBlast ? "On" : "Off")}\n" +
                   $"ATC: {(profile.HasAutomaticToolChanger ? "On" : "Off")}";
        }

        protected override Bitmap Icon => Helpers.IconLoader.Load("MachineProfileIcon.png");

        /// <summary>
        /// Grasshopper finds saved components by this GUID, so changing it stops existing documents
        /// from locating this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1d6b2d7b-5ef3-4ae8-b2b3-8f04ad4ec58d");
    }
}
