/*
 * Holds one simulated tool position together with its source line, display colour and cumulative
 * time, and derives hover text and an event label from that line.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;


namespace TordeTro.Simulation{
    public class ToolStep
    {
        public Point3d Position { get; set; }
        public string GCodeLine { get; set; }
        public Color Color { get; set; }
        public double Time { get; set; }

        /// <summary>
        /// Linearly interpolates position between two steps; other values are taken from the second step.
        /// </summary>
        public static ToolStep GetInterpolatedStep(ToolStep a, ToolStep b, double t)
        {
            // Only the position is blended, and Time is left at zero. Example: X from 0 to 10 at t
            // = 0.25 gives 2.5. t is not clamped, so values outside 0..1 extrapolate.
            return new ToolStep
            {
                Position = new Point3d(
                    LinearInterpolate(a.Position.X, b.Position.X, t),
                    LinearInterpolate(a.Position.Y, b.Position.Y, t),
                    LinearInterpolate(a.Position.Z, b.Position.Z, t)
                ),
                Color = b.Color,
                GCodeLine = b.GCodeLine,
                IsKeyEvent = b.IsKeyEvent,
                DwellTimeMs = b.DwellTimeMs
            };
        }



        private static double LinearInterpolate(double start, double end, double t)
        {
            return start + (end - start) * t;
        }

        /// <summary>
        /// Coordinates are rounded to two decimals for display.
        /// </summary>
        public string ToolTip => $"{GCodeLine} @ ({Position.X:F2}, {Position.Y:F2}, {Position.Z:F2})";

        public string? Label
        {
            get
            {
                // This is a case-insensitive prefix test on the stored line; the first matching
                // prefix in this order decides, and any other line gives null.
                if (GCodeLine.StartsWith("M6", StringComparison.OrdinalIgnoreCase)) return "Tool Change";
                else if (GCodeLine.StartsWith("M7", StringComparison.OrdinalIgnoreCase)) return "Mist On";
                else if (GCodeLine.StartsWith("M8", StringComparison.OrdinalIgnoreCase)) return "Flood On";
                else if (GCodeLine.StartsWith("M9", StringComparison.OrdinalIgnoreCase)) return "Coolant Off";
                else if (GCodeLine.StartsWith("M3", StringComparison.OrdinalIgnoreCase)) return "Spindle On";
                else if (GCodeLine.StartsWith("M5", StringComparison.OrdinalIgnoreCase)) return "Spindle Off";

                return null;
            }
        }


        /// <summary>
        /// The dwell defaults to 50 ms with no key event; interpolated steps copy both values from
        /// their end step.
        /// </summary>
        public double DwellTimeMs { get; set; } = 50;
        public bool IsKeyEvent { get; set; } = false;

    }

}
