/*
 * Builds laser-cutting G-code settings for Grasshopper from three sources: the component's inputs,
 * an optional machine profile wired to the last input, and flags kept in private fields and
 * changed from the right-click menu. SolveInstance seeds feed rate, power, safe height and the
 * kerf terms from the profile when one is present. Any of those inputs with a connected wire
 * overrides the profile value. It then sanitizes every value, builds a LaserCuttingGCodeSettings,
 * calls InitializeGCodeStream, and outputs the result wrapped in GH_GCodeSettings. Menu handlers
 * record an undo step, change a field and re-solve, while Write and Read store those fields in the
 * saved document.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Rhino.Geometry;
using TordeTro.Parameters;
using TordeTro.Machines;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component for configuring laser cutting G-code generation settings.
    /// </summary>
    public class SetLaserGCode : GH_Component
    {
        /// <summary>
        /// Coordinate mode, plane, units and homing have no input; they change only through the
        /// menu and persist through Write and Read.
        /// </summary>
        private CoordinateMode m_coordMode = CoordinateMode.Absolute;
        private PlaneSelection m_plane = PlaneSelection.XY;
        private Units m_units = Units.Metric;
        private bool m_includeHoming = true;

        // Extended laser settings
        private bool m_enableLeadInOut = false;
        /// <summary>
        /// No input exposes these three flags; SolveInstance copies them into the settings as they
        /// stand, so the menu toggles are the only way to enable these features.
        /// </summary>
        private bool m_enableKerfCompensation = false;
        private bool m_enableCornerCompensation = false;

        /// <summary>
        /// Grasshopper matches saved components to this class by this GUID, so it must stay
        /// constant or existing definitions will no longer find the component.
        /// </summary>
        public override Guid ComponentGuid { get => new Guid("b647ba0c-4d81-4d5a-945d-b9b24600a7df"); }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The icon is reloaded from the embedded resource on every access; if the resource
                // name does not match, the getter returns null and no icon is shown.
                var myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.SetLaser.png";
                using (var stream = myAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                return null;
            }
        }

        public SetLaserGCode()
          : base("Set Laser GCode Stream", "SetLaserGCode",
              "Sets the G-code settings for Laser Cutting operations.",
              "TordeTro", "01 Stream")
        {
        }

        /// <summary>
        /// SolveInstance reads inputs by position (0 to 14), so the registration order here must
        /// stay in step with those indices; the machine profile must remain at index 14.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Required parameters
            pManager.AddNumberParameter("Feed Rate", "FR", "Feed rate", GH_ParamAccess.item, DefaultGCodeValues.DefaultFeedRate);
            pManager.AddNumberParameter("Laser Power", "LP", "Laser power", GH_ParamAccess.item, DefaultGCodeValues.DefaultLaserPower);
            pManager.AddNumberParameter("Safe Height", "SH", "Safe height", GH_ParamAccess.item, DefaultGCodeValues.DefaultSafeHeight);
            pManager.AddNumberParameter("Lead In Length", "LIn", "Lead-in length (units)", GH_ParamAccess.item, 1.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Lead Out Length", "LOut", "Lead-out length (units)", GH_ParamAccess.item, 1.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddIntegerParameter("Pierce Dwell (ms)", "PD", "Optional pierce dwell before path start (milliseconds)", GH_ParamAccess.item, DefaultGCodeValues.DefaultPierceDwellMs);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddTextParameter("Material", "Mat", "Material label for the laser job.", GH_ParamAccess.item, "Generic");
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Thickness", "Th", "Material thickness in mm for kerf estimation.", GH_ParamAccess.item, DefaultGCodeValues.DefaultMaterialThicknessMm);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddTextParameter("Kerf Side", "Side", "Compensation side: Center, Left, or Right.", GH_ParamAccess.item, "Center");
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Kerf A", "KA", "Base kerf width term in mm.", GH_ParamAccess.item, 0.15);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Kerf B", "KB", "Additional kerf width per mm of thickness.", GH_ParamAccess.item, 0.01);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Corner Angle", "CA", "Apply corner compensation at turns sharper than this angle.", GH_ParamAccess.item, 60.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Corner Power Scale", "CP", "Power scale during corner compensation.", GH_ParamAccess.item, 0.7);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Corner Speed Scale", "CS", "Speed scale during corner compensation.", GH_ParamAccess.item, 1.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            // The machine profile is registered last so it lands at index 14, which is where
            // SolveInstance reads it.
            pManager.AddParameter(new Param_FabricationMachineProfile(),
                "Machine Setup", "Machine", "Optional fabrication machine setup to provide laser defaults.",
                GH_ParamAccess.item);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Initialized Stream", "Stream", "Initialized G-code settings", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Declare all variables first to avoid "use of unassigned local variable" errors
            GH_FabricationMachineProfile machineGoo = null;
            // GetData returns false when nothing is wired, leaving machineGoo null, so
            // machineProfile below is null and every value comes from the inputs.
            DA.GetData(14, ref machineGoo);
            FabricationMachineProfile machineProfile = machineGoo?.Value;

            // With a profile these start from its values; without one the 0.0 is only a
            // placeholder, because the checks below then always read the inputs, which have
            // defaults.
            double feedRate = machineProfile?.LaserFeedRate ?? 0.0;
            double laserPower = machineProfile?.LaserPower ?? 0.0;
            double safeHeight = machineProfile?.SafeHeight ?? 0.0;

            // Extended parameters (declare with defaults first)
            bool leadInOut = m_enableLeadInOut;
            double leadInLength = 1.0;
            double leadOutLength = 1.0;
            int pierceDwellMs = 0;
            string material = "Generic";
            double thickness = 3.0;
            bool kerfComp = m_enableKerfCompensation;
            string kerfSide = "Center";
            // The fallbacks 0.15 and 0.01 match the Kerf A and Kerf B input defaults, so a missing
            // profile and an unwired input give the same kerf terms.
            double kerfA = machineProfile?.KerfA ?? 0.15;
            double kerfB = machineProfile?.KerfB ?? 0.01;
            bool cornerComp = m_enableCornerCompensation;
            double cornerAngle = 60.0;
            double cornerPowerScale = 0.7;
            double cornerSpeedScale = 1.0;

            // Only read inputs if no machine OR if the corresponding wire is connected
            if (machineProfile == null || Params.Input[0].SourceCount > 0)
            {
                if (!DA.GetData(0, ref feedRate)) return;
            }
            if (machineProfile == null || Params.Input[1].SourceCount > 0)
            {
                if (!DA.GetData(1, ref laserPower)) return;
            }
            if (machineProfile == null || Params.Input[2].SourceCount > 0)
            {
                if (!DA.GetData(2, ref safeHeight)) return;
            }

            // Extended optional reads
            DA.GetData(3, ref leadInLength);
            DA.GetData(4, ref leadOutLength);
            DA.GetData(5, ref pierceDwellMs);
            DA.GetData(6, ref material);
            DA.GetData(7, ref thickness);
            DA.GetData(8, ref kerfSide);
            // Kerf A and B need explicit handling - they're at indices 9 and 10
            if (machineProfile == null || Params.Input[9].SourceCount > 0)
                DA.GetData(9, ref kerfA);
            if (machineProfile == null || Params.Input[10].SourceCount > 0)
                DA.GetData(10, ref kerfB);
            DA.GetData(11, ref cornerAngle);
            DA.GetData(12, ref cornerPowerScale);
            DA.GetData(13, ref cornerSpeedScale);

            // Validate and sanitize input values before creating settings
            if (machineProfile != null)
            {
                // Clamp feed rate to machine limits
                feedRate = machineProfile.ClampFeedXY(feedRate);
                
                // Warn if machine doesn't support laser but laser component is being used
                if (!machineProfile.SupportsLaserGCode)
                {
                    // This is only a warning: the settings are still built and output.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Connected machine setup is marked as not supporting laser G-code.");
                }
            }
            
            // Values are sanitized here. Negative lengths, dwell, thickness, kerf terms and scales
            // become 0, so a lead-in of -2 becomes 0. The speed scale is floored at 0.01, so 0
            // becomes 0.01. A blank material becomes "Generic" and " Steel " becomes "Steel". The
            // stream starts at the origin.
            LaserCuttingGCodeSettings settings = new LaserCuttingGCodeSettings
            {
                FeedRate = feedRate,
                LaserPower = laserPower,
                SafeHeight = safeHeight,
                CoordMode = m_coordMode,
                Plane = m_plane,
                Unit = m_units,
                CurrentPosition = Point3d.Origin,
                IncludeHoming = m_includeHoming,

                // Laser specific features
                EnableLeadInOut = leadInOut,
                LeadInLength = Math.Max(0.0, leadInLength),
                LeadOutLength = Math.Max(0.0, leadOutLength),
                PierceDwellMs = Math.Max(0, pierceDwellMs),
                Material = string.IsNullOrWhiteSpace(material) ? "Generic" : material.Trim(),
                Thickness = Math.Max(0.0, thickness),
                EnableKerfCompensation = kerfComp,
                KerfSide = ParseKerfSide(kerfSide),
                KerfA = Math.Max(0.0, kerfA),
                KerfB = Math.Max(0.0, kerfB),
                EnableCornerCompensation = cornerComp,
                CornerAngleThresholdDeg = Math.Max(0.0, cornerAngle),
                CornerPowerScale = Math.Max(0.0, cornerPowerScale),
                CornerSpeedScale = Math.Max(0.01, cornerSpeedScale)
            };

            // This is called only after every property is assigned, so initialization sees the
            // final values, and the output carries the initialized stream.
            settings.InitializeGCodeStream();
            DA.SetData(0, new GH_GCodeSettings(settings));
        }

        /// <summary>
        /// Only the first letter of the trimmed, lowercased text decides the side: "Right", "r" and
        /// "RIGHT" give Right, "left" gives Left, and "", null or "both" fall back to Center.
        /// </summary>
        private static KerfCompSide ParseKerfSide(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return KerfCompSide.Center;
            value = value.Trim().ToLowerInvariant();
            if (value.StartsWith("l")) return KerfCompSide.Left;
            if (value.StartsWith("r")) return KerfCompSide.Right;
            return KerfCompSide.Center;
        }

        /// <summary>
        /// Each item's check state is read from the current field when the menu opens, so the menu
        /// always shows the stored settings. Submenu lambdas pass a fixed enum value to the shared
        /// setters.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            var homingItem = Menu_AppendItem(menu, "Include Homing", ToggleIncludeHoming, true, m_includeHoming);
            homingItem.ToolTipText = "Enable or disable the initial homing (G28) command.";

            var leadItem = Menu_AppendItem(menu, "Lead In/Out", ToggleLeadInOut, true, m_enableLeadInOut);
            leadItem.ToolTipText = "Enable linear lead-in and lead-out moves.";

            var kerfItem = Menu_AppendItem(menu, "Kerf Compensation", ToggleKerfCompensation, true, m_enableKerfCompensation);
            kerfItem.ToolTipText = "Enable kerf compensation in the laser writer.";

            var cornerItem = Menu_AppendItem(menu, "Corner Compensation", ToggleCornerCompensation, true, m_enableCornerCompensation);
            cornerItem.ToolTipText = "Reduce power and/or speed on sharp corners.";

            var cm = Menu_AppendItem(menu, "Coordinate Mode");
            Menu_AppendItem(cm.DropDown, "Absolute", (s, e) => SetCoordinateMode(CoordinateMode.Absolute), true, m_coordMode == CoordinateMode.Absolute);
            Menu_AppendItem(cm.DropDown, "Incremental", (s, e) => SetCoordinateMode(CoordinateMode.Incremental), true, m_coordMode == CoordinateMode.Incremental);

            var pm = Menu_AppendItem(menu, "Plane");
            Menu_AppendItem(pm.DropDown, "XY", (s, e) => SetPlane(PlaneSelection.XY), true, m_plane == PlaneSelection.XY);
            Menu_AppendItem(pm.DropDown, "ZX", (s, e) => SetPlane(PlaneSelection.ZX), true, m_plane == PlaneSelection.ZX);
            Menu_AppendItem(pm.DropDown, "YZ", (s, e) => SetPlane(PlaneSelection.YZ), true, m_plane == PlaneSelection.YZ);

            var um = Menu_AppendItem(menu, "Units");
            Menu_AppendItem(um.DropDown, "Metric", (s, e) => SetUnits(Units.Metric), true, m_units == Units.Metric);
            Menu_AppendItem(um.DropDown, "Imperial", (s, e) => SetUnits(Units.Imperial), true, m_units == Units.Imperial);
        }

        /// <summary>
        /// The undo event is recorded before the field changes so that undoing returns to the
        /// previous value.
        /// </summary>
        private void ToggleIncludeHoming(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Include Homing");
            m_includeHoming = !m_includeHoming;
            // ExpireSolution(true) schedules a new solve, so the output settings pick up the
            // changed flag right away.
            ExpireSolution(true);
        }

        /// <summary>
        /// Toggles the lead-in/out flag using the same pattern: record undo, flip the flag,
        /// re-solve.
        /// </summary>
        private void ToggleLeadInOut(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Lead In/Out");
            m_enableLeadInOut = !m_enableLeadInOut;
            ExpireSolution(true);
        }

        /// <summary>
        /// Same record-flip-resolve pattern for the kerf flag, which SolveInstance copies into
        /// EnableKerfCompensation.
        /// </summary>
        private void ToggleKerfCompensation(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Kerf Compensation");
            m_enableKerfCompensation = !m_enableKerfCompensation;
            ExpireSolution(true);
        }

        /// <summary>
        /// Same record-flip-resolve pattern for the corner flag, which controls whether the corner
        /// angle and scale inputs take effect in the settings.
        /// </summary>
        private void ToggleCornerCompensation(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Corner Compensation");
            m_enableCornerCompensation = !m_enableCornerCompensation;
            ExpireSolution(true);
        }

        /// <summary>
        /// Shared by the Coordinate Mode submenu items; choosing the already-selected mode still
        /// records undo and re-solves.
        /// </summary>
        private void SetCoordinateMode(CoordinateMode mode)
        {
            RecordUndoEvent("Change Coordinate Mode");
            m_coordMode = mode;
            ExpireSolution(true);
        }

        /// <summary>
        /// Shared by the three Plane submenu items; each passes its own PlaneSelection value.
        /// </summary>
        private void SetPlane(PlaneSelection plane)
        {
            RecordUndoEvent("Change Plane");
            m_plane = plane;
            ExpireSolution(true);
        }

        /// <summary>
        /// Shared by the Units submenu items; the chosen unit is passed to the settings as Unit.
        /// </summary>
        private void SetUnits(Units units)
        {
            RecordUndoEvent("Change Units");
            m_units = units;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The enums are stored as integers, so reordering or renumbering their members would
            // change what saved files load as.
            writer.SetInt32("CoordinateMode", (int)m_coordMode);
            writer.SetInt32("Plane", (int)m_plane);
            writer.SetInt32("Units", (int)m_units);
            writer.SetBoolean("IncludeHoming", m_includeHoming);
            writer.SetBoolean("EnableLeadInOut", m_enableLeadInOut);
            writer.SetBoolean("EnableKerfCompensation", m_enableKerfCompensation);
            writer.SetBoolean("EnableCornerCompensation", m_enableCornerCompensation);

            // The base call writes the standard component data after the custom keys.
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The three enum keys are read without an existence check, while each boolean is read
            // only if its key exists. A file lacking a boolean key keeps that field's initializer
            // value.
            m_coordMode = (CoordinateMode)reader.GetInt32("CoordinateMode");
            m_plane = (PlaneSelection)reader.GetInt32("Plane");
            m_units = (Units)reader.GetInt32("Units");

            if (reader.ItemExists("IncludeHoming"))
                m_includeHoming = reader.GetBoolean("IncludeHoming");

            if (reader.ItemExists("EnableLeadInOut"))
                m_enableLeadInOut = reader.GetBoolean("EnableLeadInOut");
            if (reader.ItemExists("EnableKerfCompensation"))
                m_enableKerfCompensation = reader.GetBoolean("EnableKerfCompensation");
            if (reader.ItemExists("EnableCornerCompensation"))
                m_enableCornerCompensation = reader.GetBoolean("EnableCornerCompensation");

            // The base call restores the standard component data, such as inputs and outputs,
            // after the custom fields.
            return base.Read(reader);
        }
    }
}
