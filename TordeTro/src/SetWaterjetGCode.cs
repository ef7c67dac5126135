/*
 * Builds waterjet G-code settings from fourteen inputs plus menu-controlled flags and outputs them
 * as an initialized stream. Feed rate, water pressure and safe height must be read or the solve
 * stops; the other inputs are optional and fall back to local defaults that match their registered
 * ones. Pierce type and kerf side text is parsed into enums by prefix, numeric values are clamped
 * to ranges, and InitializeGCodeStream runs once every property is set. Kerf, taper and tab
 * switches, modes and homing live in fields set from the context menu, each change recording undo
 * and expiring the solution, and Write and Read persist them.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component that initializes waterjet G-code settings.
    /// </summary>
    public class SetWaterjetGCode : GH_Component
    {
        /// <summary>
        /// Menu-only state with no input socket, read by SolveInstance and saved by Write. The
        /// initializer stands for any flag whose key is absent when a file is read.
        /// </summary>
        private CoordinateMode m_coordMode = CoordinateMode.Absolute;
        private PlaneSelection m_plane = PlaneSelection.XY;
        private Units m_units = Units.Metric;
        private bool m_includeHoming = true;

        // Kerf/Taper/Tabs
        private bool m_enableKerfCompensation = false;
        private bool m_enableTaperCompensation = false;
        private bool m_enableAutoTabs = false;

        public SetWaterjetGCode()
            : base(
                "Set Waterjet GCode Stream",
                "SetWaterjetGCodeStream",
                "Sets the G-code settings for Waterjet operations.",
                "TordeTro",
                "01 Stream")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs 0 to 2 are required and a failed read aborts the solve; 3 to 13 are optional.
            // SolveInstance reads all of them by hard-coded index, so this order must stay in step
            // with it.
            pManager.AddNumberParameter("Feed Rate", "FR", "Feed rate", GH_ParamAccess.item, 500.0);
            pManager.AddNumberParameter("Water Pressure", "WP", "Water pressure", GH_ParamAccess.item, 3000.0);
            pManager.AddNumberParameter("Safe Height", "SH", "Safe height", GH_ParamAccess.item, 15.0);
            // Values outside 1 to 5 are clamped when the settings are built, not rejected.
            pManager.AddIntegerParameter("Quality", "Q", "Quality level 1..5 (feeds are scaled)", GH_ParamAccess.item, 2);
            pManager[3].Optional = true;

            // Pierce configuration
            pManager.AddTextParameter("Pierce Type", "Pierce", "Pierce type: Drill/Tap/LowPressure", GH_ParamAccess.item, "Drill");
            pManager[4].Optional = true;
            // A negative dwell becomes 0 when the settings are built.
            pManager.AddNumberParameter("Pierce Dwell (s)", "PDwell", "Pierce dwell seconds for Drill/LP", GH_ParamAccess.item, 0.5);
            pManager[5].Optional = true;

            // Kerf compensation
            pManager.AddTextParameter("Kerf Side", "Side", "Comp side: Center/Left/Right", GH_ParamAccess.item, "Center");
            pManager[6].Optional = true;
            // The three kerf terms are passed through without clamping.
            pManager.AddNumberParameter("Kerf A", "KA", "Kerf width base term (units)", GH_ParamAccess.item, 0.9);
            pManager[7].Optional = true;
            pManager.AddNumberParameter("Kerf B", "KB", "Kerf width speed coeff", GH_ParamAccess.item, 0.0);
            pManager[8].Optional = true;
            pManager.AddNumberParameter("Kerf Exp", "KE", "Kerf width speed exponent", GH_ParamAccess.item, 1.0);
            pManager[9].Optional = true;

            // Taper compensation
            pManager.AddNumberParameter("Taper Min Radius", "TR", "Radius below which speed reduces", GH_ParamAccess.item, 2.0);
            pManager[10].Optional = true;
            // When the settings are built, the scale is clamped to 0.1 to 1 and the radius to at
            // least 0.1.
            pManager.AddNumberParameter("Taper Min Scale", "TS", "Minimum speed scale at tightest radius", GH_ParamAccess.item, 0.5);
            pManager[11].Optional = true;

            // Tabs
            pManager.AddNumberParameter("Tab Interval", "TI", "Distance between tabs (units)", GH_ParamAccess.item, 100.0);
            pManager[12].Optional = true;
            // Interval and length are raised to at least 0.001, so neither reaches zero or goes
            // negative.
            pManager.AddNumberParameter("Tab Length", "TL", "Length of jet-off gap (units)", GH_ParamAccess.item, 3.0);
            pManager[13].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Initialized Stream", "Stream", "Initialized G-code stream", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Local defaults repeat the registered defaults, so an optional read that fails leaves
            // the same value an unwired socket gives. Feed, pressure and height start at 0 but are
            // overwritten, or the solve returns.
            double feedRate = 0.0;
            double waterPressure = 0.0;
            double safeHeight = 0.0;
            int quality = 2;
            string pierce = "Drill";
            double pierceDwell = 0.5;
            // The menu switches only gate the features; their numeric parameters from inputs 6 to
            // 13 are stored whether a switch is on or off.
            bool kerfComp = m_enableKerfCompensation;
            string side = "Center";
            double kerfA = 0.9;
            double kerfB = 0.0;
            double kerfE = 1.0;
            bool taperComp = m_enableTaperCompensation;
            double taperR = 2.0;
            double taperS = 0.5;
            bool tabs = m_enableAutoTabs;
            double tabInt = 100.0;
            double tabLen = 3.0;

            // Only these three reads can abort; the optional reads below ignore their result.
            if (!DA.GetData(0, ref feedRate)) return;
            if (!DA.GetData(1, ref waterPressure)) return;
            if (!DA.GetData(2, ref safeHeight)) return;
            DA.GetData(3, ref quality);
            DA.GetData(4, ref pierce);
            DA.GetData(5, ref pierceDwell);
            DA.GetData(6, ref side);
            DA.GetData(7, ref kerfA);
            DA.GetData(8, ref kerfB);
            DA.GetData(9, ref kerfE);
            DA.GetData(10, ref taperR);
            DA.GetData(11, ref taperS);
            DA.GetData(12, ref tabInt);
            DA.GetData(13, ref tabLen);

            // Clamps traced: quality 7 gives 5 and 0 gives 1; taper scale 1.5 gives 1 and 0.02
            // gives 0.1; taper radius 0 gives 0.1; tab length 0 gives 0.001; dwell -1 gives 0.
            var settings = new WaterjetGCodeSettings
            {
                FeedRate = feedRate,
                WaterPressure = waterPressure,
                SafeHeight = safeHeight,
                CoordMode = m_coordMode,
                Plane = m_plane,
                Unit = m_units,
                CurrentPosition = Point3d.Origin,
                IncludeHoming = m_includeHoming,
                DefaultQuality = Math.Max(1, Math.Min(5, quality)),
                PierceType = ParsePierce(pierce),
                PierceDwellSeconds = Math.Max(0.0, pierceDwell),
                EnableKerfCompensation = kerfComp,
                KerfSide = ParseKerfSide(side),
                KerfA = kerfA,
                KerfB = kerfB,
                KerfExp = kerfE,
                EnableTaperCompensation = taperComp,
                TaperMinRadius = Math.Max(0.1, taperR),
                TaperMinScale = Math.Max(0.1, Math.Min(1.0, taperS)),
                EnableAutoTabs = tabs,
                TabInterval = Math.Max(0.001, tabInt),
                TabLength = Math.Max(0.001, tabLen)
            };

            // InitializeGCodeStream is called only after every property is set, and the result
            // fills the single output.
            settings.InitializeGCodeStream();
            DA.SetData(0, new GH_GCodeSettings(settings));
        }

        /// <summary>
        /// Case-insensitive prefix match after trimming. "Tap" or "tapping" gives Tap, and
        /// "LowPressure" or "low" gives LowPressure. Null, blank, "Drill" or any unrecognized text
        /// such as "LP" gives Drill.
        /// </summary>
        private static WaterjetPierceType ParsePierce(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return WaterjetPierceType.Drill;
            s = s.Trim().ToLowerInvariant();
            if (s.StartsWith("tap")) return WaterjetPierceType.Tap;
            if (s.StartsWith("low")) return WaterjetPierceType.LowPressure;
            return WaterjetPierceType.Drill;
        }

        /// <summary>
        /// Only the first letter after trimming decides: "Left" or "l" gives Left, "Right" or "r"
        /// gives Right, and null, blank, "Center" or anything else gives Center.
        /// </summary>
        private static KerfCompSide ParseKerfSide(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return KerfCompSide.Center;
            s = s.Trim().ToLowerInvariant();
            if (s.StartsWith("l")) return KerfCompSide.Left;
            if (s.StartsWith("r")) return KerfCompSide.Right;
            return KerfCompSide.Center;
        }

        /// <summary>
        /// Each check mark mirrors its field; enum choices sit in submenus, with the current value
        /// checked.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Include Homing", ToggleIncludeHoming, true, m_includeHoming).ToolTipText = "Enable or disable homing (G28) command.";
            Menu_AppendItem(menu, "Kerf Compensation", ToggleKerfCompensation, true, m_enableKerfCompensation).ToolTipText = "Enable waterjet kerf compensation.";
            Menu_AppendItem(menu, "Taper Compensation", ToggleTaperCompensation, true, m_enableTaperCompensation).ToolTipText = "Enable simple taper speed reduction in tight radii.";
            Menu_AppendItem(menu, "Auto Tabs", ToggleAutoTabs, true, m_enableAutoTabs).ToolTipText = "Enable automatic tabs on closed contours.";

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
            // Each handler records undo before changing its field, so undo restores the prior
            // value, then calls ExpireSolution(true) to recompute.
            RecordUndoEvent("Toggle Include Homing");
            m_includeHoming = !m_includeHoming;
            ExpireSolution(true);
        }

        private void ToggleKerfCompensation(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Kerf Compensation");
            m_enableKerfCompensation = !m_enableKerfCompensation;
            ExpireSolution(true);
        }

        private void ToggleTaperCompensation(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Taper Compensation");
            m_enableTaperCompensation = !m_enableTaperCompensation;
            ExpireSolution(true);
        }

        private void ToggleAutoTabs(object sender, EventArgs e)
        {
            RecordUndoEvent("Toggle Auto Tabs");
            m_enableAutoTabs = !m_enableAutoTabs;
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
            // changes how saved files load.
            writer.SetInt32("CoordinateMode", (int)m_coordMode);
            writer.SetInt32("Plane", (int)m_plane);
            writer.SetInt32("Units", (int)m_units);
            writer.SetBoolean("IncludeHoming", m_includeHoming);
            writer.SetBoolean("EnableKerfCompensation", m_enableKerfCompensation);
            writer.SetBoolean("EnableTaperCompensation", m_enableTaperCompensation);
            writer.SetBoolean("EnableAutoTabs", m_enableAutoTabs);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Enum keys are read without an existence check; each flag keeps its initializer when
            // its key is absent.
            m_coordMode = (CoordinateMode)reader.GetInt32("CoordinateMode");
            m_plane = (PlaneSelection)reader.GetInt32("Plane");
            m_units = (Units)reader.GetInt32("Units");
            if (reader.ItemExists("IncludeHoming"))
            {
                m_includeHoming = reader.GetBoolean("IncludeHoming");
            }
            if (reader.ItemExists("EnableKerfCompensation"))
            {
                m_enableKerfCompensation = reader.GetBoolean("EnableKerfCompensation");
            }
            if (reader.ItemExists("EnableTaperCompensation"))
            {
                m_enableTaperCompensation = reader.GetBoolean("EnableTaperCompensation");
            }
            if (reader.ItemExists("EnableAutoTabs"))
            {
                m_enableAutoTabs = reader.GetBoolean("EnableAutoTabs");
            }
            return base.Read(reader);
        }

        /// <summary>
        /// This GUID identifies the component in saved definitions; changing it stops existing
        /// files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6b220e4f-4be2-4824-96ad-d3e093c5b947");
        protected override Bitmap Icon => IconLoader.Load("SetWaterjetIcon.png");
    }
}
