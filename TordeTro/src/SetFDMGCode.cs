/*
 * Collects 3D-printing parameters from 22 wired inputs and a set of menu-held options, and merges
 * them into one PrintingGCodeSettings object. It starts that object's G-code stream and outputs it
 * as the component's single result. The input wires supply the numbers. The private fields hold
 * the choices made through the context menu: coordinate mode, plane, units and seven on/off flags.
 * Each menu handler records an undo step, changes one field and expires the solution, so
 * SolveInstance runs again and reads the new field values. Write and Read save and restore those
 * fields with the document, under matching string keys.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;
using System.Linq;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component whose output is a freshly initialized settings object; it holds no
    /// geometry, only the configuration that later stream components consume.
    /// </summary>
    public class SetFDMGCode : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// These fields are the only configuration not supplied by input wires. The values given
        /// here are the defaults for a new component, and also for any flag whose key is absent
        /// when an older document is read.
        /// </summary>
        private CoordinateMode m_coordMode = CoordinateMode.Absolute;
        private PlaneSelection m_plane = PlaneSelection.XY;
        private Units m_units = Units.Metric;
        private bool m_includeHoming = true;
        /// <summary>
        /// False means absolute extrusion; the menu item labels the true state as M83.
        /// </summary>
        private bool m_useRelativeExtrusion = false;
        private bool m_autoMaxVolumetric = false;
        private bool m_enableRetraction = false;
        private bool m_useSafeHeightForTravels = false;
        private bool m_enableCornerCompensation = false;
        private bool m_enableArcFitting = false;

        public SetFDMGCode()
          : base("Set Printing GCode Stream", "SetPrintingGCodeStream",
              "Sets the G-code settings for 3D Printing operations.",
              "TordeTro", "01 Stream")
        { }

        /// <summary>
        /// SolveInstance reads these inputs by position, 0 through 21, in exactly this order.
        /// Inserting, removing or reordering a parameter shifts every later index and silently
        /// feeds values into the wrong settings.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Feed Rate is registered without a default. Unless it is wired, the read at index 0
            // fails and the component produces no output.
            pManager.AddNumberParameter("Feed Rate", "FR", "Feed rate", GH_ParamAccess.item);
            pManager.AddNumberParameter("Bed Temp", "BT", "Bed temperature", GH_ParamAccess.item, 60);
            pManager.AddNumberParameter("Extruder Temp", "ET", "Extruder temperature", GH_ParamAccess.item, 220);
            pManager.AddNumberParameter("Safe Height", "SH", "Safe height", GH_ParamAccess.item, 15);
            pManager.AddNumberParameter("Filament Diameter", "FD", "Filament diameter in mm", GH_ParamAccess.item, 1.75);
            pManager.AddNumberParameter("Nozzle Diameter", "ND", "Nozzle diameter", GH_ParamAccess.item, 0.4);
            pManager.AddNumberParameter("Layer Height", "LH", "Layer height", GH_ParamAccess.item, 0.2);

            // Cross-section / flow controls
            pManager.AddNumberParameter("Extrusion Width", "EW", "Line width (<=0 for auto ~1.05x nozzle)", GH_ParamAccess.item, 0.0);
            // Index ParamCount - 1 refers to the parameter just added, so each Optional line must
            // come directly after its own Add call.
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Flow Multiplier", "Flow", "Extrusion multiplier (1.0 = 100%)", GH_ParamAccess.item, 1.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Max Volumetric (mm³/s)", "Vmax", "Cap flow by limiting speed to this volumetric rate (0 disables)", GH_ParamAccess.item, 12.0);
            pManager[pManager.ParamCount - 1].Optional = true;

            // The text is free-form; SolveInstance parses it and falls back to PLA when it cannot
            // be matched.
            pManager.AddTextParameter("Material", "Mat", "Filament material. Connect FDM Filament Material Selector or type PLA, PETG, ABS, ASA, Nylon, or TPU.", GH_ParamAccess.item, "PLA");
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Retraction Length", "RLen", "Retraction length (mm)", GH_ParamAccess.item, 0.8);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Retraction Speed", "RSpd", "Retraction speed (mm/min)", GH_ParamAccess.item, 1800.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Min Travel for Retract", "RMin", "Minimum XY travel distance to retract (mm)", GH_ParamAccess.item, 2.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Z-hop Height", "ZHop", "Z hop height (mm, 0 to disable)", GH_ParamAccess.item, 0.4);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Z-hop Speed", "ZSpd", "Z hop speed (mm/min)", GH_ParamAccess.item, 1200.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Coasting Distance", "Coast", "Stop extruding for last N mm of a path (0 to disable)", GH_ParamAccess.item, 0.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Wipe Distance", "Wipe", "Non-extruding wipe move after path end (mm)", GH_ParamAccess.item, 0.0);
            pManager[pManager.ParamCount - 1].Optional = true;

            // Corner compensation
            pManager.AddNumberParameter("Corner Angle (deg)", "CAng", "Apply compensation at turns sharper than this angle", GH_ParamAccess.item, 60.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Corner Speed Scale", "CSpeed", "Speed scale during corner (0..1)", GH_ParamAccess.item, 0.7);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Corner Flow Scale", "CFlow", "Flow scale during corner (0..1; 1 = speed-only)", GH_ParamAccess.item, 1.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Arc Tolerance", "ATol", "Max radial deviation for arc fitting (units)", GH_ParamAccess.item, 0.05);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        /// <summary>
        /// Single output: the settings object wrapped in the goo type that Param_GCodeSettings
        /// carries.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Initialized Stream", "Stream", "Initialized G-code settings", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads all inputs, combines them with the menu fields and emits one initialized settings
        /// object per solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double fr = 0.0;
            double bedTemp = 0.0;
            double extruderTemp = 0.0;
            double safeHeight = 0.0;
            double filDia = 0.0;
            double nozzleDia = 0.0;
            double layerHeight = 0.0;
            // These locals repeat the registered input defaults. A failed optional read therefore
            // leaves the same value the input would have supplied.
            double lineW = 0.0;                // <=0 => auto
            double flow = 1.0;
            double vMax = 12.0;       // mm^3/s
            // Menu flags are copied into locals here. A toggle takes effect only on the next
            // solve, which the handler triggers by expiring the solution.
            bool useRelE = m_useRelativeExtrusion;
            string materialText = "PLA";
            bool autoVMax = m_autoMaxVolumetric;
            bool enableRetract = m_enableRetraction;
            double retractLength = 0.8;
            double retractSpeed = 1800.0;
            double minTravel = 2.0;
            double zHop = 0.4;
            double zHopSpeed = 1200.0;
            double coast = 0.0;
            double wipe = 0.0;
            bool enableCornerComp = m_enableCornerCompensation;
            double cornerAngleDeg = 60.0;
            double cornerSpeedScale = 0.7;
            double cornerFlowScale = 1.0;
            bool enableArcFit = m_enableArcFitting;
            double arcTol = 0.05;

            // The first seven reads are treated as required. If any of them fails, the method
            // returns before anything is set, so the output stays empty for this solve.
            if (!DA.GetData(0, ref fr)) return;
            if (!DA.GetData(1, ref bedTemp)) return;
            if (!DA.GetData(2, ref extruderTemp)) return;
            if (!DA.GetData(3, ref safeHeight)) return;
            if (!DA.GetData(4, ref filDia)) return;
            if (!DA.GetData(5, ref nozzleDia)) return;
            if (!DA.GetData(6, ref layerHeight)) return;

            // Return values are ignored from here on: a missing optional input keeps the local
            // default. For example, an unwired Flow stays 1.0 and an unwired Vmax stays 12.0.
            DA.GetData(7, ref lineW);
            DA.GetData(8, ref flow);
            DA.GetData(9, ref vMax);
            DA.GetData(10, ref materialText);
            DA.GetData(11, ref retractLength);
            DA.GetData(12, ref retractSpeed);
            DA.GetData(13, ref minTravel);
            DA.GetData(14, ref zHop);
            DA.GetData(15, ref zHopSpeed);
            DA.GetData(16, ref coast);
            DA.GetData(17, ref wipe);
            DA.GetData(18, ref cornerAngleDeg);
            DA.GetData(19, ref cornerSpeedScale);
            DA.GetData(20, ref cornerFlowScale);
            DA.GetData(21, ref arcTol);

            // Values are passed through without range checks; for example, Extrusion Width 0 is
            // stored as 0, and Material text that cannot be parsed becomes PLA. CurrentPosition
            // starts at the origin on every solve, so each new stream begins from a fresh
            // position.
            var settings = new PrintingGCodeSettings
            {
                FeedRate = fr,
                BedTemp = bedTemp,
                ExtruderTemp = extruderTemp,
                SafeHeight = safeHeight,
                CoordMode = m_coordMode,
                Plane = m_plane,
                Unit = m_units,
                FilamentDiameter = filDia,
                NozzleDiameter = nozzleDia,
                LayerHeight = layerHeight,
                ExtrusionWidth = lineW,
                FlowMultiplier = flow,
                MaxVolumetricRate = vMax,
                UseRelativeExtrusion = useRelE,
                Material = FDMFilamentMaterials.Parse(materialText, PrintingMaterial.PLA),
                AutoMaxVolumetric = autoVMax,
                IncludeHoming = m_includeHoming,
                EnableRetraction = enableRetract,
                RetractionLength = retractLength,
                RetractionSpeed = retractSpeed,
                MinTravelBeforeRetract = minTravel,
                ZHopHeight = zHop,
                ZHopSpeed = zHopSpeed,
                CoastingDistance = coast,
                WipeDistance = wipe,
                UseSafeHeightForTravels = m_useSafeHeightForTravels,
                EnableCornerCompensation = enableCornerComp,
                CornerAngleThresholdDeg = cornerAngleDeg,
                CornerSpeedScale = cornerSpeedScale,
                CornerFlowScale = cornerFlowScale,
                EnableArcFittingFDM = enableArcFit,
                ArcFitToleranceFDM = arcTol,
                CurrentPosition = Point3d.Origin
            };

            // Runs only after the initializer has assigned every property. The same object, with
            // its stream started, is then wrapped for output at index 0.
            settings.InitializeGCodeStream();
            DA.SetData(0, new GH_GCodeSettings(settings));
        }

        /// <summary>
        /// Each checkable item shows the current field value as its checked state. The menu is
        /// rebuilt each time it opens, so the checks always match the fields.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // The handler is passed as a method group, and the fifth argument is the item's
            // checked state.
            var mi = Menu_AppendItem(menu, "Include Homing", ToggleIncludeHoming, true, m_includeHoming);
            mi.ToolTipText = "Enable or disable the initial homing (G28) command.";

            mi = Menu_AppendItem(menu, "Relative Extrusion (M83)", ToggleRelativeExtrusion, true, m_useRelativeExtrusion);
            mi.ToolTipText = "Use relative extrusion instead of absolute extrusion.";

            mi = Menu_AppendItem(menu, "Auto Max Volumetric", ToggleAutoMaxVolumetric, true, m_autoMaxVolumetric);
            mi.ToolTipText = "Estimate max volumetric rate from material, nozzle, and temperature.";

            mi = Menu_AppendItem(menu, "Enable Retraction", ToggleRetraction, true, m_enableRetraction);
            mi.ToolTipText = "Enable retraction on travel moves.";

            mi = Menu_AppendItem(menu, "Travel via Safe Height", ToggleUseSafeHeightForTravels, true, m_useSafeHeightForTravels);
            mi.ToolTipText = "Lift to the stream Safe Height for non-continuous XY travels instead of relying only on local Z-hop.";

            mi = Menu_AppendItem(menu, "Corner Compensation", ToggleCornerCompensation, true, m_enableCornerCompensation);
            mi.ToolTipText = "Enable corner speed/flow compensation at sharp turns.";

            mi = Menu_AppendItem(menu, "Arc Fitting (G2/G3)", ToggleArcFitting, true, m_enableArcFitting);
            mi.ToolTipText = "Enable arc fitting for planar XY FDM moves.";

            // The three submenus work like radio groups. Each lambda captures one fixed enum
            // value, and exactly one item in each group is checked because each check compares
            // against a single field.
            var coordMenu = Menu_AppendItem(menu, "Coordinate Mode");
            Menu_AppendItem(coordMenu.DropDown, "Absolute", (s, e) => SetCoordinateMode(CoordinateMode.Absolute), true, m_coordMode == CoordinateMode.Absolute);
            Menu_AppendItem(coordMenu.DropDown, "Incremental", (s, e) => SetCoordinateMode(CoordinateMode.Incremental), true, m_coordMode == CoordinateMode.Incremental);

            var planeMenu = Menu_AppendItem(menu, "Plane");
            Menu_AppendItem(planeMenu.DropDown, "XY", (s, e) => SetPlane(PlaneSelection.XY), true, m_plane == PlaneSelection.XY);
            Menu_AppendItem(planeMenu.DropDown, "ZX", (s, e) => SetPlane(PlaneSelection.ZX), true, m_plane == PlaneSelection.ZX);
            Menu_AppendItem(planeMenu.DropDown, "YZ", (s, e) => SetPlane(PlaneSelection.YZ), true, m_plane == PlaneSelection.YZ);

            var unitsMenu = Menu_AppendItem(menu, "Units");
            Menu_AppendItem(unitsMenu.DropDown, "Metric", (s, e) => SetUnits(Units.Metric), true, m_units == Units.Metric);
            Menu_AppendItem(unitsMenu.DropDown, "Imperial", (s, e) => SetUnits(Units.Imperial), true, m_units == Units.Imperial);
        }

        /// <summary>
        /// Every handler follows the same order. RecordUndoEvent runs before the field changes, so
        /// undo restores the previous value. ExpireSolution(true) then schedules a new solve that
        /// rebuilds the settings with the changed field.
        /// </summary>
        private void ToggleIncludeHoming(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Include Homing");
            m_includeHoming = !m_includeHoming;
            ExpireSolution(true);
        }

        /// <summary>
        /// Flips between absolute and relative extrusion for the next solve.
        /// </summary>
        private void ToggleRelativeExtrusion(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Relative Extrusion");
            m_useRelativeExtrusion = !m_useRelativeExtrusion;
            ExpireSolution(true);
        }

        /// <summary>
        /// Flips automatic volumetric estimation. The Vmax input is still read and stored either
        /// way, together with this flag.
        /// </summary>
        private void ToggleAutoMaxVolumetric(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Auto Max Volumetric");
            m_autoMaxVolumetric = !m_autoMaxVolumetric;
            ExpireSolution(true);
        }

        /// <summary>
        /// Flips retraction. The retraction, Z-hop, coasting and wipe inputs are stored regardless,
        /// alongside this flag.
        /// </summary>
        private void ToggleRetraction(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Retraction");
            m_enableRetraction = !m_enableRetraction;
            ExpireSolution(true);
        }

        /// <summary>
        /// Flips whether travels are recorded to use the Safe Height input.
        /// </summary>
        private void ToggleUseSafeHeightForTravels(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Travel via Safe Height");
            m_useSafeHeightForTravels = !m_useSafeHeightForTravels;
            ExpireSolution(true);
        }

        /// <summary>
        /// Flips corner compensation. The CAng, CSpeed and CFlow inputs are stored regardless.
        /// </summary>
        private void ToggleCornerCompensation(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Corner Compensation");
            m_enableCornerCompensation = !m_enableCornerCompensation;
            ExpireSolution(true);
        }

        /// <summary>
        /// Flips arc fitting. The ATol input is stored regardless.
        /// </summary>
        private void ToggleArcFitting(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Arc Fitting");
            m_enableArcFitting = !m_enableArcFitting;
            ExpireSolution(true);
        }

        /// <summary>
        /// Sets rather than toggles, because the mode has more than two values. Choosing the
        /// already-active mode still records an undo step and triggers a new solve.
        /// </summary>
        private void SetCoordinateMode(CoordinateMode mode)
        {
            RecordUndoEvent("Change Coordinate Mode");
            m_coordMode = mode;
            ExpireSolution(true);
        }

        /// <summary>
        /// Same set, undo and expire pattern as SetCoordinateMode, applied to the plane field.
        /// </summary>
        private void SetPlane(PlaneSelection plane)
        {
            RecordUndoEvent("Change Plane");
            m_plane = plane;
            ExpireSolution(true);
        }

        /// <summary>
        /// Same pattern again, applied to the units field.
        /// </summary>
        private void SetUnits(Units units)
        {
            RecordUndoEvent("Change Units");
            m_units = units;
            ExpireSolution(true);
        }

        /// <summary>
        /// Enums are stored as their integer values, so reordering or renumbering the enum members
        /// would change what saved documents load as. The key strings here must match those in Read
        /// exactly.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("CoordinateMode", (int)m_coordMode);
            writer.SetInt32("Plane", (int)m_plane);
            writer.SetInt32("Units", (int)m_units);
            writer.SetBoolean("IncludeHoming", m_includeHoming);
            writer.SetBoolean("UseRelativeExtrusion", m_useRelativeExtrusion);
            writer.SetBoolean("AutoMaxVolumetric", m_autoMaxVolumetric);
            writer.SetBoolean("EnableRetraction", m_enableRetraction);
            writer.SetBoolean("UseSafeHeightForTravels", m_useSafeHeightForTravels);
            writer.SetBoolean("EnableCornerCompensation", m_enableCornerCompensation);
            writer.SetBoolean("EnableArcFitting", m_enableArcFitting);
            // The base call saves the component's standard data after the custom keys are written.
            return base.Write(writer);
        }

        /// <summary>
        /// The three enum values are read without an existence check, while each boolean is read
        /// only if its key is present. A missing boolean key keeps the field's current value, which
        /// for a newly created component is the declared default.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // An integer with no matching enum member is still cast and stored, because the cast
            // does not validate the value.
            m_coordMode = (CoordinateMode)reader.GetInt32("CoordinateMode");
            m_plane = (PlaneSelection)reader.GetInt32("Plane");
            m_units = (Units)reader.GetInt32("Units");
            if (reader.ItemExists("IncludeHoming"))
            {
                m_includeHoming = reader.GetBoolean("IncludeHoming");
            }

            if (reader.ItemExists("UseRelativeExtrusion"))
            {
                m_useRelativeExtrusion = reader.GetBoolean("UseRelativeExtrusion");
            }

            if (reader.ItemExists("AutoMaxVolumetric"))
            {
                m_autoMaxVolumetric = reader.GetBoolean("AutoMaxVolumetric");
            }

            if (reader.ItemExists("EnableRetraction"))
            {
                m_enableRetraction = reader.GetBoolean("EnableRetraction");
            }

            if (reader.ItemExists("UseSafeHeightForTravels"))
            {
                m_useSafeHeightForTravels = reader.GetBoolean("UseSafeHeightForTravels");
            }

            if (reader.ItemExists("EnableCornerCompensation"))
            {
                m_enableCornerCompensation = reader.GetBoolean("EnableCornerCompensation");
            }

            if (reader.ItemExists("EnableArcFitting"))
            {
                m_enableArcFitting = reader.GetBoolean("EnableArcFitting");
            }

            // Restores the base component state after the custom fields have been read.
            return base.Read(reader);
        }

        /// <summary>
        /// Grasshopper uses this fixed identifier to match saved instances to this class. Changing
        /// it would stop existing documents from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3879c113-0904-4edb-9949-e9b706d32d61");

        protected override Bitmap Icon
        {
            get
            {
                // The name follows the embedded-resource form of default namespace plus folder
                // path plus file name. It must match how the image is embedded in the assembly.
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.FDM.png";

                // GetManifestResourceStream returns null when no resource has this name. In that
                // case the getter returns null and the component has no icon.
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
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
