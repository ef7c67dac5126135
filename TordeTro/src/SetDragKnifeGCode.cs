/*
 * Builds a drag-knife G-code settings object, starts its stream and outputs it. Values are
 * layered: a connected machine profile seeds feed, offset, safe height, cut depth and oscillation
 * commands; a post profile then replaces the oscillation commands and sets the before-plunge flag;
 * and any wired input overrides both. Coordinate mode, plane, units, homing, lift and oscillation
 * come only from fields set through the context menu. Each menu handler records undo, changes a
 * field and re-solves. Write and Read carry these fields through saved documents.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using TordeTro.Machines;
using TordeTro.Parameters;
using TordeTro.Posts;

namespace TordeTro
{
    public class SetDragKnifeGCode : GH_Component
    {
        /// <summary>
        /// Menu-only state with no matching input. Write saves these three as integers, and Read
        /// casts them straight back.
        /// </summary>
        private CoordinateMode m_coordMode = CoordinateMode.Absolute;
        private PlaneSelection m_plane = PlaneSelection.XY;
        private Units m_units = Units.Metric;

        /// <summary>
        /// These defaults remain after Read whenever a saved document lacks the matching key.
        /// </summary>
        private bool m_includeHoming = true;
        private bool m_liftBetweenPaths = true;
        /// <summary>
        /// Off by default, so commands resolved in SolveInstance are stored but EnableOscillation
        /// stays false until toggled from the menu.
        /// </summary>
        private bool m_enableOscillation = false;

        public SetDragKnifeGCode()
            : base("Set Drag Knife GCode Stream", "SetDragKnifeGCodeStream",
                  "Sets the G-code settings for Drag Knife Cutting operations.",
                  "TordeTro", "01 Stream")
        {
        }

        /// <summary>
        /// SolveInstance reads inputs by position 0 to 7, so the registration order here must stay
        /// in step with those indices.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Feed Rate", "FR", "Feed rate", GH_ParamAccess.item);
            pManager.AddNumberParameter("Knife Offset", "KO", "Knife offset", GH_ParamAccess.item);
            pManager.AddNumberParameter("Safe Height", "SH", "Safe height", GH_ParamAccess.item);
            // Optional so that a machine setup alone can supply them; without one, SolveInstance names each missing one and stops.
            pManager[0].Optional = pManager[1].Optional = pManager[2].Optional = true;
            // With no machine profile, an unwired Cut Depth yields this 0.0 default. With a
            // profile, the unwired input is never read and the profile's KnifeCutDepth stands.
            pManager.AddNumberParameter("Cut Depth", "CD", "Cutting depth for knife-down moves. Typically 0 or a small negative value depending on your machine zero.", GH_ParamAccess.item, 0.0);
            pManager[3].Optional = true;
            // An empty default means that, with neither profile connected, the stored command is
            // empty unless text is wired in.
            pManager.AddTextParameter("Oscillation On", "On", "Optional oscillation-on G-code command.", GH_ParamAccess.item, string.Empty);
            pManager[4].Optional = true;
            pManager.AddTextParameter("Oscillation Off", "Off", "Optional oscillation-off G-code command.", GH_ParamAccess.item, string.Empty);
            pManager[5].Optional = true;
            // Index 6; read first in SolveInstance because every later read depends on whether it
            // is present.
            pManager.AddParameter(new Parameters.Param_FabricationMachineProfile(), "Machine Setup", "Machine", "Optional fabrication machine setup to provide drag knife defaults.", GH_ParamAccess.item);
            pManager[6].Optional = true;
            pManager.AddParameter(new Parameters.Param_PostProfile(), "Post Profile", "Post", "Optional post profile to provide knife oscillation controller conventions.", GH_ParamAccess.item);
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Initialized Stream", "Stream", "Initialized G-code settings", GH_ParamAccess.item);
        }

        /// <summary>
        /// Profiles are read before any numeric input, because their presence decides which inputs
        /// are read at all.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Parameters.GH_FabricationMachineProfile machineProfileGoo = null;
            DA.GetData(6, ref machineProfileGoo);
            FabricationMachineProfile machineProfile = machineProfileGoo?.Value;

            Parameters.GH_PostProfile postGoo = null;
            DA.GetData(7, ref postGoo);
            PostProfile postProfile = postGoo?.Value;

            // Seeds from the profile or 0.0. Without a profile, inputs 0 to 2 are always read and
            // a failure stops the solve, so these zeros never reach the output for those three.
            double feedRate = machineProfile?.DragKnifeFeedRate ?? 0.0;
            double knifeOffset = machineProfile?.KnifeOffset ?? 0.0;
            double safeHeight = machineProfile?.SafeHeight ?? 0.0;
            double cutDepth = machineProfile?.KnifeCutDepth ?? 0.0;
            // Lift and oscillation come only from the menu fields; no input or profile changes
            // them.
            bool liftBetweenPaths = m_liftBetweenPaths;
            bool enableOscillation = m_enableOscillation;
            string oscillationOnCommand = machineProfile?.OscillationOnCommand ?? string.Empty;
            string oscillationOffCommand = machineProfile?.OscillationOffCommand ?? string.Empty;
            // Only a post profile can set this; otherwise it stays false.
            bool oscillationBeforePlunge = false;

            if (postProfile != null)
            {
                oscillationOnCommand = postProfile.KnifeOscillationOnCommand;
                oscillationOffCommand = postProfile.KnifeOscillationOffCommand;
                oscillationBeforePlunge = postProfile.KnifeOscillationBeforePlunge;
            }

            // With a machine profile attached, an unwired input keeps the profile value instead of
            // its default; a wired input always overrides the profile. An input read here that
            // gives nothing is named, as the host does for a required input, and the solve stops.
            bool missing = false;
            // Example: a profile with feed 1200 and FR unwired skips the read and keeps 1200; FR
            // wired to 800 gives 800. With no profile and FR unwired, GetData fails and the input
            // is flagged. The flag is only ever set, never cleared, so all three checks run before
            // the single return.
            if ((machineProfile == null || Params.Input[0].SourceCount > 0) &&
                !DA.GetData(0, ref feedRate))
                missing = MissingInput(0);
            if ((machineProfile == null || Params.Input[1].SourceCount > 0) &&
                !DA.GetData(1, ref knifeOffset))
                missing = MissingInput(1);
            if ((machineProfile == null || Params.Input[2].SourceCount > 0) &&
                !DA.GetData(2, ref safeHeight))
                missing = MissingInput(2);
            if (missing)
                return;

            // Cut depth is never treated as missing; a failed read leaves the profile value or 0.0
            // in place.
            if (machineProfile == null || Params.Input[3].SourceCount > 0)
                DA.GetData(3, ref cutDepth);
            // Oscillation inputs yield to a post or machine profile: unwired, they are read only
            // when neither is connected.
            if ((postProfile == null && machineProfile == null) || Params.Input[4].SourceCount > 0)
                DA.GetData(4, ref oscillationOnCommand);
            // Example: a post profile alone with Off unwired keeps the post's command; with no
            // profile at all, the input's empty default is read.
            if ((postProfile == null && machineProfile == null) || Params.Input[5].SourceCount > 0)
                DA.GetData(5, ref oscillationOffCommand);

            // Clamping applies only with a profile and covers wired feed values too, so the output
            // feed can differ from the input. Without a profile, the feed is passed through
            // unchanged.
            if (machineProfile != null)
            {
                feedRate = machineProfile.ClampFeedXY(feedRate);
            }

            // The new stream starts at the world origin as its current position.
            var settings = new DragKnifeGCodeSettings
            {
                FeedRate = feedRate,
                KnifeOffset = knifeOffset,
                SafeHeight = safeHeight,
                CutDepth = cutDepth,
                LiftBetweenPaths = liftBetweenPaths,
                EnableOscillation = enableOscillation,
                OscillationOnCommand = oscillationOnCommand ?? string.Empty,
                OscillationOffCommand = oscillationOffCommand ?? string.Empty,
                OscillationBeforePlunge = oscillationBeforePlunge,
                CoordMode = m_coordMode,
                Plane = m_plane,
                Unit = m_units,
                CurrentPosition = Rhino.Geometry.Point3d.Origin,
                IncludeHoming = m_includeHoming
            };

            // Called after the initializer has set every property, so the stream is started from
            // the final resolved values.
            settings.InitializeGCodeStream();

            // Wrapped in GH_GCodeSettings to match the Param_GCodeSettings output registered
            // above.
            DA.SetData(0, new GH_GCodeSettings(settings));
        }

        /// <summary>
        /// Always returns true so callers can assign it directly to the missing flag. It reports at
        /// Warning level and uses the input's nickname, for example "FR".
        /// </summary>
        private bool MissingInput(int index)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {Params.Input[index].NickName} failed to collect data");
            return true;
        }

        /// <summary>
        /// Each item's check state mirrors the current field, and the lambdas capture fixed enum
        /// values, so a selection sets that value rather than toggling it.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            var homingItem = Menu_AppendItem(menu, "Include Homing", ToggleIncludeHoming, true, m_includeHoming);
            homingItem.ToolTipText = "Enable or disable the initial homing (G28) command.";
            var liftItem = Menu_AppendItem(menu, "Lift Between Paths", ToggleLiftBetweenPaths, true, m_liftBetweenPaths);
            liftItem.ToolTipText = "Raise to safe height between separate drag knife paths.";
            var oscillationItem = Menu_AppendItem(menu, "Enable Oscillation", ToggleEnableOscillation, true, m_enableOscillation);
            oscillationItem.ToolTipText = "Emit oscillation on/off commands around drag knife cutting moves.";

            var coordModeMenu = Menu_AppendItem(menu, "Coordinate Mode");
            Menu_AppendItem(coordModeMenu.DropDown, "Absolute", (s, e) => SetCoordinateMode(CoordinateMode.Absolute), true, m_coordMode == CoordinateMode.Absolute);
            Menu_AppendItem(coordModeMenu.DropDown, "Incremental", (s, e) => SetCoordinateMode(CoordinateMode.Incremental), true, m_coordMode == CoordinateMode.Incremental);

            var planeMenu = Menu_AppendItem(menu, "Plane");
            Menu_AppendItem(planeMenu.DropDown, "XY", (s, e) => SetPlane(PlaneSelection.XY), true, m_plane == PlaneSelection.XY);
            Menu_AppendItem(planeMenu.DropDown, "ZX", (s, e) => SetPlane(PlaneSelection.ZX), true, m_plane == PlaneSelection.ZX);
            Menu_AppendItem(planeMenu.DropDown, "YZ", (s, e) => SetPlane(PlaneSelection.YZ), true, m_plane == PlaneSelection.YZ);

            var unitsMenu = Menu_AppendItem(menu, "Units");
            Menu_AppendItem(unitsMenu.DropDown, "Metric", (s, e) => SetUnits(Units.Metric), true, m_units == Units.Metric);
            Menu_AppendItem(unitsMenu.DropDown, "Imperial", (s, e) => SetUnits(Units.Imperial), true, m_units == Units.Imperial);
        }

        /// <summary>
        /// Undo is recorded before the field changes so that undo restores the prior value.
        /// ExpireSolution(true) then re-runs SolveInstance with the new state.
        /// </summary>
        private void ToggleIncludeHoming(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Include Homing");
            m_includeHoming = !m_includeHoming;
            ExpireSolution(true);
        }

        /// <summary>
        /// Same undo-then-change-then-expire order as the other menu handlers.
        /// </summary>
        private void ToggleLiftBetweenPaths(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Lift Between Paths");
            m_liftBetweenPaths = !m_liftBetweenPaths;
            ExpireSolution(true);
        }

        private void ToggleEnableOscillation(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Enable Oscillation");
            m_enableOscillation = !m_enableOscillation;
            ExpireSolution(true);
        }

        /// <summary>
        /// Shared by both coordinate-mode menu items; selecting the current mode still records undo
        /// and re-solves.
        /// </summary>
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

        /// <summary>
        /// The keys written here must match those in Read exactly, or the values fall back to their
        /// defaults on load.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("CoordinateMode", (int)m_coordMode);
            writer.SetInt32("Plane", (int)m_plane);
            writer.SetInt32("Units", (int)m_units);
            writer.SetBoolean("IncludeHoming", m_includeHoming);
            writer.SetBoolean("LiftBetweenPaths", m_liftBetweenPaths);
            writer.SetBoolean("EnableOscillation", m_enableOscillation);
            return base.Write(writer);
        }

        /// <summary>
        /// The three enum keys are read without an existence check, while the booleans are guarded
        /// so that documents lacking them keep the field defaults.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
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
            if (reader.ItemExists("EnableOscillation"))
            {
                m_enableOscillation = reader.GetBoolean("EnableOscillation");
            }
            return base.Read(reader);
        }

        /// <summary>
        /// Grasshopper identifies the component in saved documents by this GUID, so changing it
        /// stops existing files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("663f0947-23cc-465b-822b-635e839c98da");

        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("SetDragKnifeIcon.png");
    }
}
