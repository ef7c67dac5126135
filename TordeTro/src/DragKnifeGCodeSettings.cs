/*
 * Holds drag-knife settings on top of the shared G-code settings. These cover cut depth, knife
 * offset, whether to lift between paths, and optional oscillation commands with their timing
 * around the plunge. Duplicate copies all of them plus the accumulated G-code.
 * InitializeGCodeStream writes the same header lines as the default settings type.
 */
using System.Text;

namespace TordeTro
{
    public class DragKnifeGCodeSettings : BaseGCodeSettings
    {
        public double KnifeOffset { get; set; }
        /// <summary>
        /// The Z value the knife plunges to and cuts at; the writer replaces every path vertex's Z
        /// with it.
        /// </summary>
        public double CutDepth { get; set; }
        /// <summary>
        /// Defaults to retracting to safe height after each path and before the next travel move.
        /// </summary>
        public bool LiftBetweenPaths { get; set; } = true;
        /// <summary>
        /// Empty by default rather than null; the writer never emits a blank command.
        /// </summary>
        public string OscillationOnCommand { get; set; } = string.Empty;
        public string OscillationOffCommand { get; set; } = string.Empty;
        /// <summary>
        /// Oscillation lines are written only when this is true and the on command is not blank.
        /// </summary>
        public bool EnableOscillation { get; set; }
        /// <summary>
        /// True switches oscillation on before plunging; false switches it on after reaching cut
        /// depth.
        /// </summary>
        public bool OscillationBeforePlunge { get; set; }

        /// <summary>
        /// Every setting, the knife ones included, is copied, and GCode gets a new builder so the
        /// two streams change independently.
        /// </summary>
        public override BaseGCodeSettings Duplicate()
        {
            return new DragKnifeGCodeSettings
            {
                FeedRate = this.FeedRate,
                CoordMode = this.CoordMode,
                Plane = this.Plane,
                Unit = this.Unit,
                CurrentPosition = this.CurrentPosition,
                SafeHeight = this.SafeHeight,
                KnifeOffset = this.KnifeOffset,
                CutDepth = this.CutDepth,
                LiftBetweenPaths = this.LiftBetweenPaths,
                EnableOscillation = this.EnableOscillation,
                OscillationOnCommand = this.OscillationOnCommand,
                OscillationOffCommand = this.OscillationOffCommand,
                OscillationBeforePlunge = this.OscillationBeforePlunge,
                IncludeHoming = this.IncludeHoming,
                GCode = new StringBuilder(this.GCode.ToString())
            };
        }

        public override void InitializeGCodeStream()
        {
            StringBuilder initialCommands = new StringBuilder();

            if (this.IncludeHoming)
            {
                initialCommands.AppendLine("G28 ; Home all axes");
            }

            initialCommands.AppendLine(this.Unit == Units.Metric ? "G21 ; Set units to millimeters" : "G20 ; Set units to inches");
            initialCommands.AppendLine(this.CoordMode == CoordinateMode.Absolute ? "G90 ; Set to Absolute Positioning" : "G91 ; Set to Incremental Positioning");
            initialCommands.AppendLine(this.Plane switch
            {
                PlaneSelection.XY => "G17 ; Select XY Plane",
                PlaneSelection.ZX => "G18 ; Select ZX Plane",
                _ => "G19 ; Select YZ Plane"
            });
            initialCommands.AppendLine($"F{this.FeedRate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} ; Set feed rate");

            this.GCode.Append(initialCommands.ToString());
        }
    }
}
