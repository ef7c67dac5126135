/*
 * Turns G-code text into ToolStep records for playback, one for each line left after comments and
 * blanks are stripped. Parse walks the lines in order and carries the last position and feed
 * forward, so axis words missing from a line keep their previous value and an F word stays in
 * force for later lines. Each step gets its target point, the cleaned line, a colour chosen from
 * the leading G number, and the running time in seconds. FromStream unwraps a settings value and
 * passes its text to Parse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Rhino.Geometry;


namespace TordeTro.Simulation
{
    public static class GCodeStepParser
    {
        public static List<ToolStep> Parse(string gcodeText, Point3d startPosition)
        {
            var result = new List<ToolStep>();
            // Splitting on both '\r' and '\n' with empty entries removed handles CRLF and LF
            // endings and drops blank lines.
            var gcodeLines = gcodeText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            var current = startPosition;
            // Declared outside the loop so that an F word carries over to every later line.
            double speed = 1000; // mm/min
            double elapsedSeconds = 0;

            foreach (var rawLine in gcodeLines)
            {
                var line = rawLine.Split(';')[0].Trim(); // remove comments
                if (string.IsNullOrWhiteSpace(line)) continue;

                double? x = null, y = null, z = null;
                // The number of a leading G word picks the colour, so G01 counts as G1 and G10 as
                // neither.
                Color color = Color.Gray;
                if (!line.StartsWith("G") || !int.TryParse(line.Split(' ')[0].Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int g)) g = -1;

                if (g == 0)
                    color = Color.Blue;
                else if (g == 1)
                    color = Color.Red;
                else if (g == 2 || g == 3)
                    color = Color.Green;

                // Words must be separated by single spaces and begin with an uppercase letter;
                // 'X10Y5' is one token, its X part fails to parse, and no axis is set.
                var tokens = line.Split(' ');

                foreach (var token in tokens)
                {
                    if (token.StartsWith("X") && double.TryParse(token.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double tx)) x = tx;
                    if (token.StartsWith("Y") && double.TryParse(token.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double ty)) y = ty;
                    if (token.StartsWith("Z") && double.TryParse(token.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double tz)) z = tz;
                    if (token.StartsWith("F") && double.TryParse(token.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double f)) speed = f;
                }

                // Axes absent from the line stay at the current value, so 'G1 Z-2' from (5,5,0)
                // targets (5,5,-2).
                var target = new Point3d(x ?? current.X, y ?? current.Y, z ?? current.Z);

                double distance = current.DistanceTo(target);
                double speedMmPerSec = speed / 60.0;
                // Time comes from the straight distance to the end point on every line, G2/G3
                // included; lines with no motion add zero, and so does a feed of zero or less,
                // which avoids a division by zero.
                double durationSeconds = speedMmPerSec > 0 ? (distance / speedMmPerSec) : 0;
                // Example: 10 mm at F600 is 10 mm/s, which adds 1.0.
                elapsedSeconds += durationSeconds;
                result.Add(new ToolStep
                {
                    Position = target,
                    GCodeLine = line,
                    Color = color,
                    Time = elapsedSeconds
                });

                current = target;
            }

            return result;
        }

        public static List<ToolStep> FromStream(GH_GCodeSettings stream, Point3d start)
        {
            // Returns an empty list when the settings object, its Value or its GCode is null.
            if (stream?.Value?.GCode == null)
                return new List<ToolStep>();
            return Parse(stream.Value!.GCode!.ToString(), start);
        }
    }
}
