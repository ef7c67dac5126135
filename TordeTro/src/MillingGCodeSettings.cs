/*
 * Holds milling machine and tool settings and writes the milling G-code preamble. Duplicate builds
 * an independent copy, cloning the tool, machine and tool geometry and starting a new G-code
 * buffer, so edits to the copy leave the original unchanged. InitializeGCodeStream appends homing,
 * units, positioning, plane, spindle, feed and coolant lines to the inherited GCode buffer.
 */
using Rhino.Geometry;
using System.Globalization;
using System.Text;
using TordeTro.Tools;
using TordeTro.Machines;

namespace TordeTro
{
    public class MillingGCodeSettings : BaseGCodeSettings
    {
        /// <summary>
        /// Zero or negative means unset, and the getter then derives the plunge feed from FeedRate.
        /// </summary>
        private double _plungeFeedRate = 0;

        public EndmillTool Tool { get; set; }
        public MachineProfile Machine { get; set; }
        public double SpindleSpeed { get; set; }
        public double PlungeFeedRate
        {
            // For example, FeedRate 1000 with no plunge feed set gives 500.
            get { return _plungeFeedRate > 0 ? _plungeFeedRate : FeedRate * 0.5; }
            set
            {
                _plungeFeedRate = value;
            }
        }

        public Brep ToolGeometry { get; set; }
        public Curve ToolProfile { get; set; }
        public Point3d ToolTipPoint { get; set; }
        public CoolantMode CoolantState { get; set; } = CoolantMode.Off;
        public int ToolNumberCounter { get; set; } = 1;

        // Indexing / toolpath transform
        public bool UseIndexingTransform { get; set; } = false;
        /// <summary>
        /// Fully qualified because inside this class the inherited Plane property, a
        /// PlaneSelection, hides the Rhino Plane type.
        /// </summary>
        public Plane IndexingPlane { get; set; } = Rhino.Geometry.Plane.WorldXY;

        // Optional arc fitting
        public bool EnableArcFitting { get; set; } = false;
        public double ArcFitTolerance { get; set; } = 0.05; // model units

        // Engagement-aware feed scaling
        public bool EnableEngagementFeedModifier { get; set; } = false;
        // Fraction of tool diameter representing assumed radial width when tangent width is small/zero.
        public double AssumedRadialWidthFraction { get; set; } = 0.5; // conservative default
        // Scale applied when engagement reaches the max (full slot). e.g., 0.4 => 40% of base feed.
        public double MinFeedScaleAtFullSlot { get; set; } = 0.4;
        // Curve exponent for scaling between tangent vs arc engagement. 1.0 = linear, 0.5 = sqrt, 2.0 = square.
        public double EngagementExponent { get; set; } = 1.0;

        public override BaseGCodeSettings Duplicate()
        {
            // Copies the backing field rather than PlungeFeedRate, so an unset plunge stays
            // derived and follows the copy's FeedRate. Point3d and Plane are structs, so
            // assignment copies them.
            return new MillingGCodeSettings
            {
                FeedRate = FeedRate,
                CoordMode = CoordMode,
                Plane = Plane,
                Unit = Unit,
                CurrentPosition = CurrentPosition,
                SafeHeight = SafeHeight,
                SpindleSpeed = SpindleSpeed,
                PlungeFeedRate = _plungeFeedRate,
                IncludeHoming = IncludeHoming,
                CoolantState = CoolantState,
                EnableArcFitting = EnableArcFitting,
                ArcFitTolerance = ArcFitTolerance,
                UseIndexingTransform = UseIndexingTransform,
                IndexingPlane = IndexingPlane,
                Tool = Tool?.Duplicate(),
                Machine = Machine?.Duplicate(),
                GCode = new StringBuilder(GCode.ToString()),

                ToolGeometry = ToolGeometry?.DuplicateBrep(),
                ToolProfile = ToolProfile?.DuplicateCurve(),
                ToolTipPoint = ToolTipPoint,
                ToolNumberCounter = ToolNumberCounter,
                EnableEngagementFeedModifier = EnableEngagementFeedModifier,
                AssumedRadialWidthFraction = AssumedRadialWidthFraction,
                MinFeedScaleAtFullSlot = MinFeedScaleAtFullSlot,
                EngagementExponent = EngagementExponent,
            };
        }

        /// <summary>
        /// Appends to GCode instead of replacing it, so the preamble lands after any content
        /// already there.
        /// </summary>
        public override void InitializeGCodeStream()
        {
            StringBuilder setupCode = new StringBuilder();
            if (IncludeHoming) setupCode.AppendLine("G28 ; Home all axes");
            setupCode.AppendLine(Unit == Units.Metric ? "G21 ; Set units to millimeters" : "G20 ; Set units to inches");
            setupCode.AppendLine(CoordMode == CoordinateMode.Absolute ? "G90 ; Set to Absolute Positioning" : "G91 ; Set to Incremental Positioning");
            setupCode.AppendLine(Plane == PlaneSelection.XY ? "G17 ; Select XY Plane" : (Plane == PlaneSelection.ZX ? "G18 ; Select ZX Plane" : "G19 ; Select YZ Plane"));
            // Spindle and initial feed
            setupCode.AppendLine($"M3 S{SpindleSpeed.ToString("0.###", CultureInfo.InvariantCulture)} ; Spindle on");
            // Invariant culture keeps "." as the decimal separator. "0.##" drops trailing zeros
            // and rounds to two decimals, so 1500 becomes F1500 and 1234.567 becomes F1234.57.
            setupCode.AppendLine($"F{FeedRate.ToString("0.##", CultureInfo.InvariantCulture)} ; Set feed rate");
            // Coolant selection (M7 mist, M8 flood, M9 off)
            switch (CoolantState)
            {
                // The coolant line comes last, and a CoolantState outside these three cases writes
                // none.
                case CoolantMode.Mist:
                    setupCode.AppendLine("M7 ; Coolant mist on");
                    break;
                case CoolantMode.Flood:
                    setupCode.AppendLine("M8 ; Coolant flood on");
                    break;
                case CoolantMode.Off:
                    setupCode.AppendLine("M9 ; Coolant off");
                    break;
            }
            GCode.Append(setupCode.ToString());
        }
    }
}
