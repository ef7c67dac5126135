/*
 * Collects a fabrication machine's settings from 21 inputs and emits them as one
 * FabricationMachineProfile plus a readable text summary. SolveInstance reads the inputs by the
 * same indices that RegisterInputParams creates them in, so the order of the two lists must stay
 * in step. It rejects non-positive work areas, clamps most other numbers to zero or above, and
 * falls back to defaults for blank text. Four boolean options come from context-menu toggles
 * rather than inputs. Write and Read save those flags with the document, and each toggle records
 * an undo step and re-solves.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Machines;
using TordeTro.Parameters;

namespace TordeTro.Components
{
    public class FabricationMachineSetupComponent : GH_Component
    {
        /// <summary>
        /// Menu-driven flags copied into every profile; these initial values are what a fresh
        /// component or an older file without the saved keys uses: true, false, true, false.
        /// </summary>
        private bool m_liftBetweenPaths = true;
        private bool m_supportsTangentialKnife;
        private bool m_liftAtSharpTurns = true;
        private bool m_supportsOscillation;

        /// <summary>
        /// Arguments follow the GH_Component order of name, nickname, description, category and
        /// subcategory.
        /// </summary>
        public FabricationMachineSetupComponent()
            : base(
                "Fabrication Machine Setup",
                "FabMachine",
                "Creates a shared machine setup for laser, drag knife, and tangential knife workflows.",
                "TordeTro",
                "01 Stream")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Registration order fixes each input's index: Name is 0 and Notes is 20, and the
            // p[n].Optional lines and the GetData calls in SolveInstance depend on those numbers.
            p.AddTextParameter("Name", "N", "Machine setup name.", GH_ParamAccess.item, "Generic Fabrication Machine");
            p.AddTextParameter("Controller", "Ctrl", "Controller or downstream software target.", GH_ParamAccess.item, "Generic");
            p.AddNumberParameter("Work Area X", "WX", "Work area X in mm.", GH_ParamAccess.item, 600.0);
            p.AddNumberParameter("Work Area Y", "WY", "Work area Y in mm.", GH_ParamAccess.item, 600.0);
            p.AddNumberParameter("Work Area Z", "WZ", "Work area Z in mm.", GH_ParamAccess.item, 100.0);
            p.AddNumberParameter("Safe Height", "SH", "Default safe height.", GH_ParamAccess.item, 15.0);
            // Registered without a default, so an unconnected Max Feed XY makes GetData return
            // false and leaves the local at NaN, which later becomes a null limit.
            p.AddNumberParameter("Max Feed XY", "Fxy", "Optional maximum XY feed.", GH_ParamAccess.item);
            // Index 6 is Max Feed XY, the seventh parameter registered above; inserting an input
            // earlier would make this mark the wrong one.
            p[6].Optional = true;
            p.AddNumberParameter("Max Rapid XY", "Rxy", "Optional maximum XY rapid feed.", GH_ParamAccess.item);
            p[7].Optional = true;
            p.AddNumberParameter("Laser Feed", "LF", "Default laser feed rate.", GH_ParamAccess.item, 1200.0);
            p.AddNumberParameter("Laser Power", "LP", "Default laser power.", GH_ParamAccess.item, 1000.0);
            p.AddNumberParameter("Kerf A", "KA", "Default laser kerf base term.", GH_ParamAccess.item, 0.15);
            p.AddNumberParameter("Kerf B", "KB", "Default laser kerf thickness term.", GH_ParamAccess.item, 0.01);
            p.AddNumberParameter("Knife Feed", "KF", "Default knife feed rate.", GH_ParamAccess.item, 500.0);
            p.AddNumberParameter("Knife Offset", "KO", "Default drag knife offset.", GH_ParamAccess.item, 0.25);
            p.AddNumberParameter("Knife Cut Depth", "KD", "Default knife cut depth.", GH_ParamAccess.item, 0.0);
            p.AddTextParameter("Tangential Axis", "Axis", "Tangential knife rotary axis letter.", GH_ParamAccess.item, "C");
            p.AddNumberParameter("Angle Offset", "AO", "Tangential knife angle offset in degrees.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Sharp Turn Angle", "STA", "Tangential sharp-turn lift threshold in degrees.", GH_ParamAccess.item, 45.0);
            // The oscillation commands and notes default to empty strings and are optional, so
            // leaving them unconnected does not stop the solve.
            p.AddTextParameter("Oscillation On", "On", "Oscillation-on command.", GH_ParamAccess.item, string.Empty);
            p[18].Optional = true;
            p.AddTextParameter("Oscillation Off", "Off", "Oscillation-off command.", GH_ParamAccess.item, string.Empty);
            p[19].Optional = true;
            p.AddTextParameter("Notes", "Note", "Optional notes.", GH_ParamAccess.item, string.Empty);
            p[20].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output 0 carries the structured profile and output 1 the summary text, matching the
            // SetData indices at the end of SolveInstance.
            p.AddParameter(new Param_FabricationMachineProfile(), "Machine", "Machine", "Structured fabrication machine setup.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable setup summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These locals repeat the registered defaults; they survive only where GetData fails
            // without returning, i.e. for inputs 1, 6, 7, 18, 19 and 20.
            string name = "Generic Fabrication Machine";
            string controller = "Generic";
            string tangentialAxis = "C";
            string oscillationOn = string.Empty;
            string oscillationOff = string.Empty;
            string notes = string.Empty;
            double workAreaX = 600.0;
            double workAreaY = 600.0;
            double workAreaZ = 100.0;
            double safeHeight = 15.0;
            // NaN marks "not supplied" for the two optional speed limits, so any real number the
            // user gives, even zero, is kept as a value.
            double maxFeedXY = double.NaN;
            double maxRapidXY = double.NaN;
            double laserFeedRate = 1200.0;
            double laserPower = 1000.0;
            double kerfA = 0.15;
            double kerfB = 0.01;
            double dragKnifeFeedRate = 500.0;
            double knifeOffset = 0.25;
            double knifeCutDepth = 0.0;
            double tangentialAngleOffset = 0.0;
            double tangentialSharpTurnAngle = 45.0;

            // A failed read on a required input ends the solve with no outputs set, while the
            // optional reads below ignore their result and keep the local default.
            if (!DA.GetData(0, ref name)) return;
            DA.GetData(1, ref controller);
            if (!DA.GetData(2, ref workAreaX)) return;
            if (!DA.GetData(3, ref workAreaY)) return;
            if (!DA.GetData(4, ref workAreaZ)) return;
            if (!DA.GetData(5, ref safeHeight)) return;
            DA.GetData(6, ref maxFeedXY);
            DA.GetData(7, ref maxRapidXY);
            if (!DA.GetData(8, ref laserFeedRate)) return;
            if (!DA.GetData(9, ref laserPower)) return;
            if (!DA.GetData(10, ref kerfA)) return;
            if (!DA.GetData(11, ref kerfB)) return;
            if (!DA.GetData(12, ref dragKnifeFeedRate)) return;
            if (!DA.GetData(13, ref knifeOffset)) return;
            if (!DA.GetData(14, ref knifeCutDepth)) return;
            if (!DA.GetData(15, ref tangentialAxis)) return;
            if (!DA.GetData(16, ref tangentialAngleOffset)) return;
            if (!DA.GetData(17, ref tangentialSharpTurnAngle)) return;
            DA.GetData(18, ref oscillationOn);
            DA.GetData(19, ref oscillationOff);
            DA.GetData(20, ref notes);

            // Only the work area is rejected outright; an X of 0 or -10 raises an error and
            // produces no profile, whereas other negative numbers are clamped below.
            if (workAreaX <= 0.0 || workAreaY <= 0.0 || workAreaZ <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Work area dimensions must be greater than zero.");
                return;
            }

            // Text is trimmed and whitespace-only values revert to defaults, so "  " for the axis
            // gives "C". Negative numbers clamp to zero, so a safe height of -5 becomes 0 and a
            // max feed of -100 becomes 0 rather than null. Knife cut depth and tangential angle
            // offset pass through unclamped and may stay negative.
            var profile = new FabricationMachineProfile
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Generic Fabrication Machine" : name.Trim(),
                Controller = string.IsNullOrWhiteSpace(controller) ? "Generic" : controller.Trim(),
                WorkAreaX = workAreaX,
                WorkAreaY = workAreaY,
                WorkAreaZ = workAreaZ,
                SafeHeight = Math.Max(0.0, safeHeight),
                MaxFeedXY = double.IsNaN(maxFeedXY) ? (double?)null : Math.Max(0.0, maxFeedXY),
                MaxRapidXY = double.IsNaN(maxRapidXY) ? (double?)null : Math.Max(0.0, maxRapidXY),
                LaserFeedRate = Math.Max(0.0, laserFeedRate),
                LaserPower = Math.Max(0.0, laserPower),
                KerfA = Math.Max(0.0, kerfA),
                KerfB = Math.Max(0.0, kerfB),
                DragKnifeFeedRate = Math.Max(0.0, dragKnifeFeedRate),
                KnifeOffset = Math.Max(0.0, knifeOffset),
                KnifeCutDepth = knifeCutDepth,
                KnifeLiftBetweenPaths = m_liftBetweenPaths,
                SupportsTangentialKnife = m_supportsTangentialKnife,
                TangentialAxisLetter = string.IsNullOrWhiteSpace(tangentialAxis) ? "C" : tangentialAxis.Trim(),
                TangentialAngleOffsetDegrees = tangentialAngleOffset,
                TangentialLiftAtSharpTurns = m_liftAtSharpTurns,
                TangentialSharpTurnAngleDegrees = Math.Max(0.0, tangentialSharpTurnAngle),
                SupportsOscillation = m_supportsOscillation,
                OscillationOnCommand = oscillationOn ?? string.Empty,
                OscillationOffCommand = oscillationOff ?? string.Empty,
                Notes = notes ?? string.Empty,
            };

            // The profile is wrapped in its Grasshopper goo type so it can flow through
            // Param_FabricationMachineProfile wires.
            DA.SetData(0, new GH_FabricationMachineProfile(profile));
            DA.SetData(1, BuildSummary(profile));
        }

        /// <summary>
        /// Each item's checked state shows its field's current value, and clicking it calls the
        /// matching handler, which flips that field.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Lift Between Paths", ToggleLiftBetweenPaths, true, m_liftBetweenPaths)
                .ToolTipText = "Default drag/tangential knife lift-between-paths behavior.";
            Menu_AppendItem(menu, "Tangential Knife", ToggleTangentialKnife, true, m_supportsTangentialKnife)
                .ToolTipText = "Machine supports tangential knife operation.";
            Menu_AppendItem(menu, "Lift At Sharp Turns", ToggleLiftAtSharpTurns, true, m_liftAtSharpTurns)
                .ToolTipText = "Default tangential sharp-turn lift behavior.";
            Menu_AppendItem(menu, "Oscillation", ToggleOscillation, true, m_supportsOscillation)
                .ToolTipText = "Machine supports oscillating knife commands.";
        }

        /// <summary>
        /// Each handler passes its own field by reference, so one Toggle routine serves all four
        /// flags.
        /// </summary>
        private void ToggleLiftBetweenPaths(object sender, EventArgs e) => Toggle(ref m_liftBetweenPaths, "Toggle Lift Between Paths");
        private void ToggleTangentialKnife(object sender, EventArgs e) => Toggle(ref m_supportsTangentialKnife, "Toggle Tangential Knife");
        private void ToggleLiftAtSharpTurns(object sender, EventArgs e) => Toggle(ref m_liftAtSharpTurns, "Toggle Lift At Sharp Turns");
        private void ToggleOscillation(object sender, EventArgs e) => Toggle(ref m_supportsOscillation, "Toggle Oscillation");

        /// <summary>
        /// The undo event is recorded before the flip so undoing restores the earlier value;
        /// ExpireSolution(true) then re-runs SolveInstance so the outputs pick up the new flag at
        /// once.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        /// <summary>
        /// The keys written here must match those Read looks for, or saved flags would silently
        /// fall back to their initial values on reload; base.Write stores the rest of the
        /// component's state.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("LiftBetweenPaths", m_liftBetweenPaths);
            writer.SetBoolean("SupportsTangentialKnife", m_supportsTangentialKnife);
            writer.SetBoolean("LiftAtSharpTurns", m_liftAtSharpTurns);
            writer.SetBoolean("SupportsOscillation", m_supportsOscillation);
            return base.Write(writer);
        }

        /// <summary>
        /// Each ItemExists check lets files that lack a key keep the field's current value instead
        /// of failing the whole read.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader.ItemExists("LiftBetweenPaths")) m_liftBetweenPaths = reader.GetBoolean("LiftBetweenPaths");
            if (reader.ItemExists("SupportsTangentialKnife")) m_supportsTangentialKnife = reader.GetBoolean("SupportsTangentialKnife");
            if (reader.ItemExists("LiftAtSharpTurns")) m_liftAtSharpTurns = reader.GetBoolean("LiftAtSharpTurns");
            if (reader.ItemExists("SupportsOscillation")) m_supportsOscillation = reader.GetBoolean("SupportsOscillation");
            return base.Read(reader);
        }

        /// <summary>
        /// The "0.###" format shows up to three decimals and drops trailing zeros, so 600.0 prints
        /// as "600" and 0.25 as "0.25". Kerf terms, speed limits, angle settings, lift flags and
        /// notes are left out of the summary.
        /// </summary>
        private static string BuildSummary(FabricationMachineProfile profile)
        {
            return $"{profile.Name} ({profile.Controller})\n" +
                   $"Work Area: {profile.WorkAreaX:0.###} x {profile.WorkAreaY:0.###} x {profile.WorkAreaZ:0.###} mm\n" +
                   $"Safe Height: {profile.SafeHeight:0.###}\n" +
                   $"Laser: F{profile.LaserFeedRate:0.###}, Power {profile.LaserPower:0.###}\n" +
                   $"Drag Knife: F{profile.DragKnifeFeedRate:0.###}, Offset {profile.KnifeOffset:0.###}, Depth {profile.KnifeCutDepth:0.###}\n" +
                   $"Tangential: {(profile.SupportsTangentialKnife ? "On" : "Off")} Axis {profile.TangentialAxisLetter}\n" +
                   $"Oscillation: {(profile.SupportsOscillation ? "On" : "Off")}";
        }

        /// <summary>
        /// Grasshopper uses this fixed GUID to match saved documents to this component, so it must
        /// not change between builds.
        /// </summary>
        public override Guid ComponentGuid => new Guid("68FDD08F-12E6-4B46-A4DF-9E71CBE9E40A");

        /// <summary>
        /// The icon is looaded by file name through the project's IconLoader.
        /// </summary>
        protected override Bitmap Icon => IconLoader.Load("FabricationSetupIcon.png");
    }
}
