/*
 * Supplies the default G-code settings type. Its copy method carries every shared setting along
 * with the text written so far. Its header method opens the stream with optional homing, then
 * units, positioning mode, plane and feed rate.
 */
using System.Globalization;
using System.Text;
using Rhino.Geometry;

namespace TordeTro
{
    public class DefaultGCodeSettings : BaseGCodeSettings
    {
        /// <summary>
        /// The StringBuilder is rebuilt from the text, so later appends to the copy leave the
        /// original's G-code untouched.
        /// </summary>
        public override BaseGCodeSettings Duplicate()
        {
            return new DefaultGCodeSettings
            {
                FeedRate = this.FeedRate,
                CoordMode = this.CoordMode,
                Plane = this.Plane,
                Unit = this.Unit,
                CurrentPosition = this.CurrentPosition,
                SafeHeight = this.SafeHeight,
                IncludeHoming = this.IncludeHoming,
                GCode = new StringBuilder(this.GCode.ToString())
            };
        }

        /// <summary>
        /// Appends to whatever GCode already holds, so calling this twice writes the header twice.
        /// </summary>
        public override void InitializeGCodeStream()
        {
            // Initialize with a default header
            StringBuilder initialCommands = new StringBuilder();

            if (this.IncludeHoming)
            {
                initialCommands.AppendLine("G28 ; Home all axes");
            }

            initialCommands.AppendLine(this.Unit == Units.Metric ? "G21 ; Set units to millimeters" : "G20 ; Set units to inches");
            initialCommands.AppendLine(this.CoordMode == CoordinateMode.Absolute ? "G90 ; Set to Absolute Positioning" : "G91 ; Set to Incremental Positioning");
            // Any plane value other than XY or ZX falls through to G19.
            initialCommands.AppendLine(this.Plane switch
            {
                PlaneSelection.XY => "G17 ; Select XY Plane",
                PlaneSelection.ZX => "G18 ; Select ZX Plane",
                _ => "G19 ; Select YZ Plane"
            });
            // Invariant culture with two decimals keeps a dot separator whatever the system
            // locale; for example, a feed rate of 1500 writes F1500.00.
            initialCommands.AppendLine($"F{this.FeedRate.ToString("F2", CultureInfo.InvariantCulture)} ; Set feed rate");

            this.GCode.Append(initialCommands.ToString());
        }
    }
}
