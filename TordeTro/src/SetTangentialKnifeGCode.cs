/*
 * Builds a tangential knife G-code settings object from the inputs, an optional machine setup and
 * an optional post profile, and outputs it as an initialized stream. SolveInstance layers values
 * in a fixed order: machine values first, then the post profile's rotary-axis and oscillation
 * conventions, then any wired inputs, and last the clamps and fallbacks, before
 * InitializeGCodeStream runs. Flags and modes with no input socket live in fields set from the
 * context menu. Each menu change records an undo event and expires the solution. Write and Read
 * persist those fields with the document.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using TordeTro.Helpers;
using TordeTro.Machines;
using TordeTro.Posts;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component that initializes tangential knife G-code settings.
    /// </summary>
    public class SetTangentialKnifeGCode : GH_Component
    {
        /// <summary>
        /// Menu-only state, read by SolveInstance, changed by the menu handlers and saved by Write.
        /// The initializers also stand for any flag whose key is missing when a file is read.
        /// </summary>
        private CoordinateMode m_coordMode = CoordinateMode.Absolute;
        private PlaneSelection m_plane = PlaneSelection.XY;
        private Units m_units = Units.Metric;
        private bool m_includeHoming = true;
        private bool m_liftBetweenPaths = true;
        private bool m_liftAtSharpTurns = true;
        /// <summary>
        /// Off by default, so oscillation commands are carried into the settings while
        /// EnableOscillation stays false until it is toggled from the menu.
        /// </summary>
        private bool m_enableOscillation = false;

        public SetTangentialKnifeGCode()
            : base(
                "Set Tangential Knife GCode Stream",
                "SetTangentialKnife",
                "Sets the G-code settings for tangential knife operations with an optional rotary axis and oscillation commands.",
                "TordeTro",
                "01 Stream")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads inputs by index 0 to 9 in this registration order, so inserting
            // or reordering a parameter shifts every GetData index.
            pManager.AddNumberParameter("Feed Rate", "FR", "Cutting feed rate.", GH_ParamAccess.item, 500.0);
            pManager.AddNumberParameter("Safe Height", "SH", "Safe travel height.", GH_ParamAccess.item, 15.0);
            // These defaults reach the settings only when no machine is connected or the socket is
            // wired; otherwise the machine value wins.
            pManager.AddNumberParameter("Cut Depth", "CD", "Cutting depth for knife-down moves.", GH_ParamAccess.item, 0.0);

            pManager.AddTextParameter("Rotation Axis", "Axis", "Rotary axis letter, typically C.", GH_ParamAccess.item, "C");
            pManager.AddNumberParameter("Angle Offset", "AO", "Angular offset in degrees between geometric heading zero and machine rotary-axis zero.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Sharp Turn Angle", "STA", "Corner angle threshold in degrees for lift-rotate-replunge behavior.", GH_ParamAccess.item, 45.0);

            pManager.AddTextParameter("Oscillation On", "On", "Optional oscillation-on G-code command.", GH_ParamAccess.item, string.Empty);
            pManager[6].Optional = true;
            pManager.AddTextParameter("Oscillation Off", "Off", "Optional oscillation-off G-code command.", GH_ParamAccess.item, string.Empty);
            pManager[7].Optional = true;

            // Machine is index 8 and post is index 9; both are optional, so the solve goes on with
            // null values.
            pManager.AddParameter(new Parameters.Param_FabricationMachineProfile(), "Machine Setup", "Machine", "Optional fabrication machine setup to provide tangential knife defaults.", GH_ParamAccess.item);
            pManager[8].Optional = true;

            pManager.AddParameter(new Parameters.Param_PostProfile(), "Post Profile", "Post", "Optional post profile to provide tangential knife controller conventions.", GH_ParamAccess.item);
            pManager[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Initialized Stream", "Stream", "Initialized tangential knife G-code settings.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Machine and post are read first because whether they are present decides which of
            // inputs 0 to 7 are read at all; when nothing arrives, each variable stays null.
            Parameters.GH_FabricationMachineProfile gMachine = null;
            DA.GetData(8, ref gMachine);
            var machine = gMachine?.Value;

            Parameters.GH_PostProfile gPost = null;
            DA.GetData(9, ref gPost);
            var post = gPost?.Value;

            // Start from machine values, with fallbacks equal to the registered defaults for axis,
            // offset and sharp-turn angle. Feed, height and depth fall back to 0, but inputs 0 to
            // 2 overwrite them whenever no machine is connected.
            double feedRate = machine?.DragKnifeFeedRate ?? 0.0;
            double safeHeight = machine?.SafeHeight ?? 0.0;
            double cutDepth = machine?.KnifeCutDepth ?? 0.0;
            bool liftBetweenPaths = m_liftBetweenPaths;
            string axisLetter = machine?.TangentialAxisLetter ?? "C";
            double angleOffsetDegrees = machine?.TangentialAngleOffsetDegrees ?? 0.0;
            bool liftAtSharpTurns = m_liftAtSharpTurns;
            double sharpTurnAngleDegrees = machine?.TangentialSharpTurnAngleDegrees ?? 45.0;
            bool enableOscillation = m_enableOscillation;
            string oscillationOnCommand = machine?.OscillationOnCommand ?? string.Empty;
            string oscillationOffCommand = machine?.OscillationOffCommand ?? string.Empty;
            // These three have no input socket and get a value only from the post profile.
            bool invertRotationDirection = false;
            bool useUnsignedAngles = false;
            bool oscillationBeforePlunge = false;

            // The post overrides the machine's axis letter, angle offset and oscillation commands
            // unconditionally, even with null or blank values, which are normalized when the
            // settings are built.
            if (post != null)
            {
                axisLetter = post.KnifeRotaryAxisLetter;
                angleOffsetDegrees = post.KnifeAngleOffsetDegrees;
                invertRotationDirection = post.KnifeInvertRotationDirection;
                useUnsignedAngles = post.KnifeUseUnsignedAngles;
                oscillationOnCommand = post.KnifeOscillationOnCommand;
                oscillationOffCommand = post.KnifeOscillationOffCommand;
                oscillationBeforePlunge = post.KnifeOscillationBeforePlunge;
            }

            // An unwired input is read only when no machine is connected. A wired input always
            // overrides, and a failed read of inputs 0 to 5 ends the solve with no output.
            if ((machine == null || Params.Input[0].SourceCount > 0) && !DA.GetData(0, ref feedRate)) return;
            // Traced: with a machine whose SafeHeight is 20, an unwired SH keeps 20 and a wired 10
            // gives 10. With no machine, the unwired default 15 is used.
            if ((machine == null || Params.Input[1].SourceCount > 0) && !DA.GetData(1, ref safeHeight)) return;
            if ((machine == null || Params.Input[2].SourceCount > 0) && !DA.GetData(2, ref cutDepth)) return;
            // The axis letter and angle offset yield to the post or the machine: unwired, they are
            // read only when neither is connected.
            if (((post == null && machine == null) || Params.Input[3].SourceCount > 0) && !DA.GetData(3, ref axisLetter)) return;
            if (((post == null && machine == null) || Params.Input[4].SourceCount > 0) && !DA.GetData(4, ref angleOffsetDegrees)) return;
            if ((machine == null || Params.Input[5].SourceCount > 0) && !DA.GetData(5, ref sharpTurnAngleDegrees)) return;
            // Oscillation reads may fail without stopping the solve; the machine or post value
            // then stays.
            if ((post == null && machine == null) || Params.Input[6].SourceCount > 0) DA.GetData(6, ref oscillationOnCommand);
            if ((post == null && machine == null) || Params.Input[7].SourceCount > 0) DA.GetData(7, ref oscillationOffCommand);

            // Clamping runs after the inputs, so a wired feed rate also passes through
            // ClampFeedXY. The support warning does not block output.
            if (machine != null)
            {
                feedRate = machine.ClampFeedXY(feedRate);
                if (!machine.SupportsTangentialKnife)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connected machine setup is marked as not supporting tangential knife operation.");
                }
            }

            // Normalized here: a null or whitespace axis letter becomes C and others are trimmed
            // (" c " gives "c"). A negative sharp-turn angle becomes 0 (-10 gives 0), and null
            // oscillation commands become empty.
            var settings = new TangentialKnifeGCodeSettings
            {
                FeedRate = feedRate,
                SafeHeight = safeHeight,
                CutDepth = cutDepth,

                LiftBetweenPaths = liftBetweenPaths,
                RotationAxisLetter = string.IsNullOrWhiteSpace(axisLetter) ? "C" : axisLetter.Trim(),
                AngleOffsetDegrees = angleOffsetDegrees,
                InvertRotationDirection = invertRotationDirection,
                UseUnsignedAngles = useUnsignedAngles,
                LiftAtSharpTurns = liftAtSharpTurns,
                SharpTurnAngleDegrees = Math.Max(0.0, sharpTurnAngleDegrees),

                EnableOscillation = enableOscillation,
                OscillationOnCommand = oscillationOnCommand ?? string.Empty,
                OscillationOffCommand = oscillationOffCommand ?? string.Empty,
                OscillationBeforePlunge = oscillationBeforePlunge,

                CoordMode = m_coordMode,
                Plane = m_plane,
                Unit = m_units,
                CurrentPosition = Point3d.Origin,
                IncludeHoming = m_includeHoming
            };

            // InitializeGCodeStream is called only after every property is set, and the result
            // fills the single output at index 0.
            settings.InitializeGCodeStream();
            DA.SetData(0, new GH_GCodeSettings(settings));
        }

        /// <summary>
        /// Each check mark mirrors its field's current value; enum choices sit in submenus, with
        /// the item matching the field checked.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Include Homing", ToggleIncludeHoming, true, m_includeHoming).ToolTipText = "Enable or disable the initial homing (G28) command.";
            Menu_AppendItem(menu, "Lift Between Paths", ToggleLiftBetweenPaths, true, m_liftBetweenPaths).ToolTipText = "Raise to safe height between separate tangential knife paths.";
            Menu_AppendItem(menu, "Lift At Sharp Turns", ToggleLiftAtSharpTurns, true, m_liftAtSharpTurns).ToolTipText = "Lift, rotate, and re-plunge when a heading change exceeds the sharp-turn threshold.";
            Menu_AppendItem(menu, "Enable Oscillation", ToggleEnableOscillation, true, m_enableOscillation).ToolTipText = "Emit oscillation on/off commands around tangential knife cutting moves.";

            var coordItem = Menu_AppendItem(menu, "Coordinate Mode");
            Menu_AppendItem(coordItem.DropDown, "Absolute", (s, e) => SetCoordinateMode(CoordinateMode.Absolute), true, m_coordMode == CoordinateMode.Absolute);
            Menu_AppendItem(coordItem.DropDown, "Incremental", (s, e) => SetCoordinateMode(CoordinateMode.Incremental), true, m_coordMode == CoordinateMode.Incremental);

            var planeItem = Menu_AppendItem(menu, "Plane");
            Menu_AppendItem(planeItem.DropDown, "XY", (s, e) => SetPlane(PlaneSelection.XY), true, m_plane == PlaneSelection.XY);
            Menu_AppendItem(planeItem.DropDown, "ZX", (s, e) => SetPlane(PlaneSelection.ZX), true, m_plane == PlaneSelection.ZX);
            Menu_AppendItem(planeItem.DropDown, "YZ", (s, e) => SetPlane(PlaneSelection.YZ), true, m_plane == PlaneSelection.YZ);

            var unitsItem = Menu_AppendItem(menu, "Units");
            Menu_AppendItem(unitsItem.DropDown, "Metric", (s, e) => SetUnits(Units.Metric), true, m_units == Units.Metric);
            Menu_AppendItem(unitsItem.DropDown, "Imperial", (s, e) => SetUnits(Units.Imperial), true, m_units == Units.Imperial);
        }

        private void ToggleIncludeHoming(object sender, EventArgs e)
        {
            // Every handler records the undo event before changing the field, so undo restores the
            // prior value, then calls ExpireSolution(true) to recompute with the new one.
            RecordUndoEvent("Toggle Include Homing");
            m_includeHoming = !m_includeHoming;
            ExpireSolution(true);
        }

        private void ToggleLiftBetweenPaths(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Lift Between Paths");
            m_liftBetweenPaths = !m_liftBetweenPaths;
            ExpireSolution(true);
        }

        private void ToggleLiftAtSharpTurns(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Lift At Sharp Turns");
            m_liftAtSharpTurns = !m_liftAtSharpTurns;
            ExpireSolution(true);
        }

        private void ToggleEnableOscillation(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Enable Oscillation");
            m_enableOscillation = !m_enableOscillation;
            ExpireSolution(true);
        }

        private void SetCoordinateMode(CoordinateMode mode)
        {
            RecordUndoEvent("Change Coordinate Mode");
            m_coordMode = mode;
            ExpireSolution(true);
        }

        private void SetPlane(PlaneSelection plane)
        {
            RecordUndoEvent("Change Plane");
            m_plane = plane;
            ExpireSolution(true);
        }

        private void SetUnits(Units units)
        {
            RecordUndoEvent("Change Units");
            m_units = units;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Enums are stored as integers, so renumbering CoordinateMode, PlaneSelection or Units
            // would change how saved files load.
            writer.SetInt32("CoordinateMode", (int)m_coordMode);
            writer.SetInt32("Plane", (int)m_plane);
            writer.SetInt32("Units", (int)m_units);
            writer.SetBoolean("IncludeHoming", m_includeHoming);
            writer.SetBoolean("LiftBetweenPaths", m_liftBetweenPaths);
            writer.SetBoolean("LiftAtSharpTurns", m_liftAtSharpTurns);
            writer.SetBoolean("EnableOscillation", m_enableOscillation);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The three enum keys are read without an existence check, while each flag keeps its
            // field initializer when its key is absent.
            m_coordMode = (CoordinateMode)reader.GetInt32("CoordinateMode");
            m_plane = (PlaneSelection)reader.GetInt32("Plane");
            m_units = (Units)reader.GetInt32("Units");
            if (reader.ItemExists("IncludeHoming"))
            {
                m_includeHoming = reader.GetBoolean("IncludeHoming");
            }
            if (reader.ItemExists("LiftBetweenPaths"))
            {
                m_liftBetweenPaths = reader.GetBoolean("LiftBetweenPaths");
            }
            if (reader.ItemExists("LiftAtSharpTurns"))
            {
                m_liftAtSharpTurns = reader.GetBoolean("LiftAtSharpTurns");
            }
            if (reader.ItemExists("EnableOscillation"))
            {
                m_enableOscillation = reader.GetBoolean("EnableOscillation");
            }
            return base.Read(reader);
        }

        /// <summary>
        /// This GUID identifies the component in saved definitions; changing it stops existing
        /// files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1944C305-AB6E-4F0A-B062-0B367A1EC78D");
        protected override Bitmap Icon => IconLoader.Load("SetTangentialKnifeIcon.png");
    }
}
