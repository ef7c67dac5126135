/*
 * Builds a milling G-code settings object from feed, spindle and height inputs, an optional
 * endmill tool and an optional machine profile, together with options chosen from the right-click
 * menu. SolveInstance reads the inputs, clamps spindle and feed values to the profile's limits,
 * fills a MillingGCodeSettings, turns arc fitting off when the profile lacks arc support, calls
 * InitializeGCodeStream and outputs the wrapped result. Each menu handler changes a private field,
 * records an undo step and expires the solution, so the next SolveInstance uses the new value.
 * Write and Read store those fields with the document.
 */
using System;
using System.Drawing;
using System.IO;               // NEW: for embedded resource stream
using System.Reflection;       // NEW: for Assembly.GetExecutingAssembly
using System.Windows.Forms;
using Grasshopper.Kernel;
using TordeTro.Parameters;
using TordeTro.Machines;

namespace TordeTro
{
    public class SetMillingGCode : GH_Component
    {
        /// <summary>
        /// Places the component in the fourth exposure group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        /// <summary>
        /// These three options are set only through the menu, stored by Write/Read, and copied into
        /// the settings on every solve.
        /// </summary>
        private CoordinateMode m_coordMode = CoordinateMode.Absolute;
        private PlaneSelection m_plane = PlaneSelection.XY;
        private Units m_units = Units.Metric;

        // NEW: Homing option
        private bool m_includeHoming = true;

        // NEW: Optional arc fitting controls (kept local so we don't modify core settings type)
        private bool m_enableArcs = false;      // when true & Machine.SupportsArcs -> set EnableArcFitting on output
        /// <summary>
        /// Fallback tolerance, used when the ATol input is empty or not positive; the menu cycles
        /// it through 0.01, 0.05 and 0.1.
        /// </summary>
        private double m_arcTol = 0.05;         // default tolerance
        /// <summary>
        /// Switched only from the menu; inputs 6 to 8 still set the engagement parameters whether
        /// or not this flag is on.
        /// </summary>
        private bool m_enableEngagementModifier = false;

        public SetMillingGCode()
          : base("Set Milling GCode Stream", "SetMillingGCodeStream",
                 "Sets the G-code settings for Milling operations.", "TordeTro", "01 Stream")
        {
        }

        /// <summary>
        /// SolveInstance reads inputs by index 0 to 9, so the registration order here and the
        /// indices given to Optional must stay in step with it.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Feed Rate", "FR", "Feed rate", GH_ParamAccess.item, 500);
            pManager.AddNumberParameter("Spindle Speed", "SS", "Spindle speed", GH_ParamAccess.item, 10000);
            pManager.AddNumberParameter("Safe Height", "SH", "Safe height", GH_ParamAccess.item, 15);

            // NEW optional endmill tool parameter
            pManager.AddParameter(new Parameters.Param_EndmillTool(), "Initial Tool", "Tool", "Initial endmill tool configuration", GH_ParamAccess.item);
            // Index 3 is the tool parameter added just above; inserting a parameter earlier would
            // shift every later index.
            pManager[3].Optional = true;

            // NEW input: plunge feed (optional)
            pManager.AddNumberParameter("Plunge Feed", "PF", "Plunge feed rate (units/min). If empty, cutting FeedRate is used.", GH_ParamAccess.item);
            // Plunge feed has no default, so when it is empty GetData fails and plungeFeed stays
            // 0, which later means "not given".
            pManager[4].Optional = true;

            // NEW optional inputs for arc fitting on output settings
            pManager.AddNumberParameter("Arc Tolerance", "ATol", "Max radial deviation for arc fitting (units)", GH_ParamAccess.item);
            // No default here either, so hasArcTol in SolveInstance is false when nothing is
            // wired.
            pManager[5].Optional = true;

            // NEW optional inputs for engagement modifier
            pManager.AddNumberParameter("WOC Fraction", "WOC", "Assumed radial width-of-cut as fraction of diameter (0..1)", GH_ParamAccess.item, 0.5);
            // These three carry defaults, so they normally yield a value even when unwired; their
            // has-flags then come out true and the defaults pass through the clamps below.
            pManager[6].Optional = true;
            pManager.AddNumberParameter("Min Scale @ Slot", "MinS", "Minimum feed scale when slotting (engagement≈1)", GH_ParamAccess.item, 0.4);
            pManager[7].Optional = true;
            pManager.AddNumberParameter("Engagement Exponent", "EExp", "Exponent shaping the scaling curve (>=0.1)", GH_ParamAccess.item, 1.0);
            pManager[8].Optional = true;

            // NEW optional machine profile input for global capabilities
            pManager.AddParameter(new Param_MachineProfile(),
                "Machine Profile", "Machine",
                "Optional machine profile to enforce limits and capability constraints.",
                GH_ParamAccess.item);
            pManager[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Initialized Stream", "Stream", "Initialized G-code stream", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double feedRate = 0.0;
            double spindleSpeed = 0.0;
            double safeHeightLocal = 0.0;

            // init local arc params with component defaults
            bool localEnableArcs = m_enableArcs;
            // Working copies start from the menu fields so inputs can override them for this solve
            // without changing persisted state.
            double localArcTol = m_arcTol;

            bool localEnableEngagement = m_enableEngagementModifier;
            double localWOC = 0.5;
            double localMinS = 0.4;
            // Start values match the input defaults and are replaced whenever the matching GetData
            // call succeeds.
            double localExp = 1.0;

            // Without all three required values the solve stops early and the output stays empty.
            if (!DA.GetData(0, ref feedRate)) return;
            if (!DA.GetData(1, ref spindleSpeed)) return;
            if (!DA.GetData(2, ref safeHeightLocal)) return;

            // Optional tool
            GH_EndmillTool toolGoo = null;
            // The return value is ignored; toolGoo stays null when nothing is wired.
            DA.GetData(3, ref toolGoo);

            // NEW optional plunge feed
            double plungeFeed = 0.0;
            DA.GetData(4, ref plungeFeed); // no error if missing

            // NEW: optional overrides from inputs
            bool hasArcTol = DA.GetData(5, ref localArcTol);

            bool hasWOC = DA.GetData(6, ref localWOC);
            bool hasMinS = DA.GetData(7, ref localMinS);
            bool hasExp = DA.GetData(8, ref localExp);

            // NEW optional machine profile input
            GH_MachineProfile machineGoo = null;
            DA.GetData(9, ref machineGoo);
            // machine is null when no profile is wired or the wrapper holds no value, and every
            // profile step below is then skipped.
            MachineProfile machine = machineGoo?.Value;

            // The minimum is applied before the maximum, so when a profile's minimum exceeds its
            // maximum the maximum wins: min 8000, max 6000, input 5000 gives 8000, then 6000.
            if (machine != null)
            {
                // The pattern matches only when the limit is set; a zero or negative limit is
                // treated as no limit.
                if (machine.SpindleMinRPM is { } minRpm && minRpm > 0 && spindleSpeed < minRpm)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Spindle RPM raised to machine minimum ({minRpm:0.##}).");
                    spindleSpeed = minRpm;
                }

                if (machine.SpindleMaxRPM is { } maxRpm && maxRpm > 0 && spindleSpeed > maxRpm)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Spindle RPM clamped to machine maximum ({maxRpm:0.##}).");
                    spindleSpeed = maxRpm;
                }

                // Only the cutting feed is checked against the XY limit: FR 1200 with MaxFeedXY
                // 1000 becomes 1000 and a remark is shown.
                if (machine.MaxFeedXY is { } maxFeedXY && maxFeedXY > 0 && feedRate > maxFeedXY)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Feed rate clamped to machine XY max feed ({maxFeedXY:0.##}).");
                    feedRate = maxFeedXY;
                }

                // Runs only for a positive plunge input; an empty plunge is handled by the
                // fallback further down.
                if (plungeFeed > 0 && machine.MaxFeedZ is { } maxFeedZLocal && maxFeedZLocal > 0 && plungeFeed > maxFeedZLocal)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Plunge feed clamped to machine Z max feed ({maxFeedZLocal:0.##}).");
                    plungeFeed = maxFeedZLocal;
                }
            }

            // Instantiate MillingGCodeSettings
            var millingGCodeSettings = new MillingGCodeSettings
            {
                FeedRate = feedRate,
                SpindleSpeed = spindleSpeed,
                SafeHeight = safeHeightLocal,
                CoordMode = m_coordMode,
                Plane = m_plane,
                Unit = m_units,
                CurrentPosition = new Rhino.Geometry.Point3d(0, 0, 0),
                IncludeHoming = m_includeHoming,
            };

            // NEW: Assign machine profile if supplied
            if (machine != null)
            {
                // Always clone, so downstream logic is protected from mutation
                millingGCodeSettings.Machine = machine.Duplicate();
            }

            // apply new optional inputs
            if (plungeFeed > 0) millingGCodeSettings.PlungeFeedRate = plungeFeed;

            // assign tool if provided
            if (toolGoo != null && toolGoo.Value != null)
            {
                // Tool stays unset when no tool is wired or the wrapper is empty.
                millingGCodeSettings.Tool = toolGoo.Value;
            }

            // NEW: decide arc fitting capability gating
            bool localEnableArcsEffective = localEnableArcs;
            // Arc support is checked only when a profile is present; without one the menu toggle
            // applies unchanged.
            if (machine != null && localEnableArcsEffective && !machine.SupportsArcs)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Arc fitting disabled because the selected machine profile does not support G2/G3.");
                localEnableArcsEffective = false;
            }

            // set arc fitting based on inputs
            millingGCodeSettings.EnableArcFitting = localEnableArcsEffective;
            // A non-positive input falls back to the menu value: ATol -1 with the menu at 0.05
            // gives 0.05.
            if (hasArcTol) millingGCodeSettings.ArcFitTolerance = localArcTol > 0 ? localArcTol : m_arcTol;
            else millingGCodeSettings.ArcFitTolerance = m_arcTol; // keep default from component

            // apply engagement modifier settings
            millingGCodeSettings.EnableEngagementFeedModifier = localEnableEngagement;

            // Width-of-cut fraction is kept within 0..1, so 1.4 becomes 1.0.
            if (hasWOC) millingGCodeSettings.AssumedRadialWidthFraction = Math.Max(0.0, Math.Min(1.0, localWOC));
            // Minimum slot scale is kept within 0.05..1, so 0 becomes 0.05.
            if (hasMinS) millingGCodeSettings.MinFeedScaleAtFullSlot = Math.Max(0.05, Math.Min(1.0, localMinS));
            // The exponent has a floor of 0.1 and no upper bound.
            if (hasExp) millingGCodeSettings.EngagementExponent = Math.Max(0.1, localExp);

            // NEW: If machine profile provided, apply some sane defaults
            if (machine != null)
            {
                // Applies only when no positive plunge was given. It takes half of the already
                // clamped cutting feed, capped at the Z limit: feed 800 with MaxFeedZ 300 gives
                // min(400, 300) = 300.
                if (machine.MaxFeedZ is double maxFeedZ && maxFeedZ > 0 && plungeFeed <= 0)
                {
                    // Conservative fallback: half feed
                    millingGCodeSettings.PlungeFeedRate = Math.Min(millingGCodeSettings.FeedRate * 0.5, maxFeedZ);
                }
                // Coolant comes from the profile's default after SanitizeCoolant; without a
                // profile CoolantState is left as the settings type sets it.
                millingGCodeSettings.CoolantState = machine.SanitizeCoolant(machine.DefaultCoolant);
            }

            // Initialize the G-code stream based on the configured settings
            millingGCodeSettings.InitializeGCodeStream();

            // Store in the Goo wrapper
            var outGoo = new GH_GCodeSettings(millingGCodeSettings);

            // Output is always a fresh settings object built on this solve.
            DA.SetData(0, outGoo);
        }

        // Right-click menu options
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Homing toggle
            var homingItem = Menu_AppendItem(menu, "Include Homing", (s, e) => ToggleIncludeHoming(), true, m_includeHoming);
            // The checked state mirrors m_includeHoming at the moment the menu is built.
            homingItem.ToolTipText = "Enable or disable homing (G28) command.";

            // Arc fitting toggle (only effective if output uses an arc-capable controller)
            var arcToggle = Menu_AppendItem(menu, "Enable Arc Fitting (G2/G3)", (s, e) => ToggleArcFitting(), true, m_enableArcs);
            // The tooltip text only advises. Actual gating against the machine profile happens in
            // SolveInstance.
            arcToggle.ToolTipText = "Emit arcs on planar XY moves (controllers without arc support should leave this off).";

            // The label is formatted when the menu is built, so it shows the current tolerance
            // with up to three decimals.
            var arcTolItem = Menu_AppendItem(menu, $"Arc Tolerance: {m_arcTol:0.###}", (s, e) => CycleArcTolerance());
            // The cycle order is implemented in CycleArcTolerance.
            arcTolItem.ToolTipText = "Click to cycle arc fit tolerance (0.01 / 0.05 / 0.1)";

            // Engagement modifier toggle
            var engageItem = Menu_AppendItem(menu, "Engagement Feed Modifier", (s, e) => ToggleEngagementModifier(), true, m_enableEngagementModifier);
            engageItem.ToolTipText = "Enable engagement-aware feed scaling.";


            // coordinate mode submenu
            var coordModeMenu = Menu_AppendItem(menu, "Coordinate Mode");
            // Each submenu entry is checked when it matches the current field value.
            Menu_AppendItem(coordModeMenu.DropDown, "Absolute", (s, e) => SetCoordinateMode(CoordinateMode.Absolute), true, m_coordMode == CoordinateMode.Absolute);
            Menu_AppendItem(coordModeMenu.DropDown, "Incremental", (s, e) => SetCoordinateMode(CoordinateMode.Incremental), true, m_coordMode == CoordinateMode.Incremental);

            // plane selection submenu
            var planeMenu = Menu_AppendItem(menu, "Plane");
            Menu_AppendItem(planeMenu.DropDown, "XY", (s, e) => SetPlane(PlaneSelection.XY), true, m_plane == PlaneSelection.XY);
            Menu_AppendItem(planeMenu.DropDown, "ZX", (s, e) => SetPlane(PlaneSelection.ZX), true, m_plane == PlaneSelection.ZX);
            Menu_AppendItem(planeMenu.DropDown, "YZ", (s, e) => SetPlane(PlaneSelection.YZ), true, m_plane == PlaneSelection.YZ);

            // units submenu
            var unitsMenu = Menu_AppendItem(menu, "Units");
            Menu_AppendItem(unitsMenu.DropDown, "Metric", (s, e) => SetUnits(Units.Metric), true, m_units == Units.Metric);
            Menu_AppendItem(unitsMenu.DropDown, "Imperial", (s, e) => SetUnits(Units.Imperial), true, m_units == Units.Imperial);
        }

        // NEW: Homing toggle handler
        private void ToggleIncludeHoming()
        {
            // The undo step is recorded before the field changes so that undo restores the prior
            // value; ExpireSolution(true) then reruns SolveInstance.
            RecordUndoEvent("Toggle Include Homing");
            m_includeHoming = !m_includeHoming;
            ExpireSolution(true);
        }

        // NEW: arc fitting toggle
        private void ToggleArcFitting()
        {
            RecordUndoEvent("Toggle Arc Fitting");
            m_enableArcs = !m_enableArcs;
            ExpireSolution(true);
        }

        // NEW: engagement modifier toggle
        private void ToggleEngagementModifier()
        {
            RecordUndoEvent("Toggle Engagement Modifier");
            m_enableEngagementModifier = !m_enableEngagementModifier;
            ExpireSolution(true);
        }

        // NEW: cycle arc tolerance
        private void CycleArcTolerance()
        {
            RecordUndoEvent("Cycle Arc Tolerance");
            // Cycles 0.01 → 0.05 → 0.1 → 0.01. Any value at or below 0.01 goes to 0.05, and any
            // other value not near 0.05 (for example 0.2 read from a file) goes to 0.01. The 1e-9
            // margin avoids an exact floating-point equality test.
            if (m_arcTol <= 0.01) m_arcTol = 0.05;
            else if (Math.Abs(m_arcTol - 0.05) < 1e-9) m_arcTol = 0.1;
            else m_arcTol = 0.01;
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

        //
        // Persistence of component options
        //
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Enums are stored as integers, so renumbering an enum member would change what saved
            // files load as.
            writer.SetInt32("CoordinateMode", (int)m_coordMode);
            writer.SetInt32("Plane", (int)m_plane);
            writer.SetInt32("Units", (int)m_units);
            writer.SetBoolean("IncludeHoming", m_includeHoming);

            // persist arc fitting toggles
            writer.SetBoolean("EnableArcs", m_enableArcs);
            // Only the menu tolerance is stored; values from the ATol input live in the wired
            // data.
            writer.SetDouble("ArcTol", m_arcTol);

            writer.SetBoolean("EnableEngagementModifier", m_enableEngagementModifier);

            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // These four keys are read without an existence check, unlike the three below.
            m_coordMode = (CoordinateMode)reader.GetInt32("CoordinateMode");
            m_plane = (PlaneSelection)reader.GetInt32("Plane");
            m_units = (Units)reader.GetInt32("Units");
            m_includeHoming = reader.GetBoolean("IncludeHoming");

            // Guarded reads let files without these keys keep the field initializer values.
            if (reader.ItemExists("EnableArcs")) m_enableArcs = reader.GetBoolean("EnableArcs");
            if (reader.ItemExists("ArcTol")) m_arcTol = reader.GetDouble("ArcTol");
            if (reader.ItemExists("EnableEngagementModifier")) m_enableEngagementModifier = reader.GetBoolean("EnableEngagementModifier");

            return base.Read(reader);
        }

        /// <summary>
        /// The GUID ties saved definitions to this component type and must stay fixed for them to
        /// load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7b220e4f-4be2-4824-96ad-d3e093c5b946");

        /// <summary>
        /// Icon: embedded resource instead of Properties.Resources.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The resource is looked up and a new Bitmap is created every time the getter
                // runs.
                Assembly asm = Assembly.GetExecutingAssembly();
                // Must be  "<DefaultNamespace>.<FolderName>.<FileName>"
                const string iconResourceName = "TordeTro.Properties.GearB.png";

                // GetManifestResourceStream returns null when the name does not match an embedded
                // resource, and the getter then falls through to return null.
                using (Stream stream = asm.GetManifestResourceStream(iconResourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                return null;

            }
        }
    }
}
