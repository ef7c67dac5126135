using System;
using System.Globalization;
using System.Text;
using Rhino.Geometry;

namespace TordeTro
{
    public class LaserCuttingGCodeSettings : BaseGCodeSettings
    {
        public double LaserPower { get; set; }

        // Kerf compensation
        public string Material { get; set; } = "Generic";
        public double Thickness { get; set; } = 3.0; // mm
        public bool EnableKerfCompensation { get; set; } = false;
        /// <summary>
        /// Center disables the offset even when compensation is on.
        /// </summary>
        public KerfCompSide KerfSide { get; set; } = KerfCompSide.Center;
        public double KerfA { get; set; } = 0.15; // base kerf in mm
        public double KerfB { get; set; } = 0.01; // kerf per mm thickness

        // Corner compensation (power/speed tuning)
        public bool EnableCornerCompensation { get; set; } = false;
        public double CornerAngleThresholdDeg { get; set; } = 60; // classify as a sharp corner from this angle on
        /// <summary>
        /// Clamped to 0..2 when applied at a corner.
        /// </summary>
        public double CornerPowerScale { get; set; } = 0.7; // scale laser power at corners (0-2)
        /// <summary>
        /// Clamped to at least 0.01 when applied, so a corner never stalls the feed.
        /// </summary>
        public double CornerSpeedScale { get; set; } = 1.0; // scale feedrate at corners (min 0.01)

        // Lead-in/out for cleaner edges
        public bool EnableLeadInOut { get; set; } = false;
        public double LeadInLength { get; set; } = 1.0; // mm (tangent extension before start)
        public double LeadOutLength { get; set; } = 1.0; // mm (extension after end)

        // Pierce timing (optional pre-dwell)
        public int PierceDwellMs { get; set; } = 0; // milliseconds

        /// <summary>
        /// Copies every setting plus the G-code written so far into a new StringBuilder, so
        /// appending to the copy leaves this stream untouched. New properties must be added here or
        /// the copy silently takes their default.
        /// </summary>
        public override BaseGCodeSettings Duplicate()
        {
            return new LaserCuttingGCodeSettings
            {
                FeedRate = this.FeedRate,
                CoordMode = this.CoordMode,
                Plane = this.Plane,
                Unit = this.Unit,
                CurrentPosition = this.CurrentPosition,
                SafeHeight = this.SafeHeight,
                LaserPower = this.LaserPower,
                Material = this.Material,
                Thickness = this.Thickness,
                EnableKerfCompensation = this.EnableKerfCompensation,
                KerfSide = this.KerfSide,
                KerfA = this.KerfA,
                KerfB = this.KerfB,
                EnableCornerCompensation = this.EnableCornerCompensation,
                CornerAngleThresholdDeg = this.CornerAngleThresholdDeg,
                CornerPowerScale = this.CornerPowerScale,
                CornerSpeedScale = this.CornerSpeedScale,
                EnableLeadInOut = this.EnableLeadInOut,
                LeadInLength = this.LeadInLength,
                LeadOutLength = this.LeadOutLength,
                PierceDwellMs = this.PierceDwellMs,
                IncludeHoming = this.IncludeHoming,
                GCode = new StringBuilder(this.GCode.ToString())
            };
        }

        /// <summary>
        /// Writes the preamble once: optional homing, units, positioning mode, plane, laser off,
        /// then the feed rate. The writer issues the first move later, at the toolpath start.
        /// </summary>
        public override void InitializeGCodeStream()
        {
            // We don't align to current position here; the writer will
            // set the actual start point at the toolpath start.
            var sb = new StringBuilder();
            if (IncludeHoming)
            {
                sb.AppendLine("G28 ; Home all axes");
            }
            sb.AppendLine(Unit == Units.Metric ? "G21 ; Set units to millimeters" : "G20 ; Set units to inches");
            sb.AppendLine(CoordMode == CoordinateMode.Absolute ? "G90 ; Set to Absolute Positioning" : "G91 ; Set to Incremental Positioning");
            // Anything other than XY or ZX falls through to G19.
            sb.AppendLine(Plane == PlaneSelection.XY ? "G17 ; Select XY Plane" : (Plane == PlaneSelection.ZX ? "G18 ; Select ZX Plane" : "G19 ; Select YZ Plane"));
            // Laser is forced off before any motion so the first rapid cannot burn.
            sb.AppendLine("M5 ; Laser off");
            sb.AppendLine($"F{FeedRate.ToString("F2", CultureInfo.InvariantCulture)} ; Set feed rate");
            GCode.Append(sb.ToString());
        }

        /// <summary>
        /// Kerf grows linearly with thickness; negative thickness counts as zero and the result
        /// never drops below zero. With defaults 0.15 + 0.01 * 3.0 gives 0.18 mm.
        /// </summary>
        public double KerfWidth() => Math.Max(0, KerfA + KerfB * Math.Max(0, Thickness));
    }
}
