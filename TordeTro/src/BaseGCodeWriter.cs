using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TordeTro
{
    public abstract class BaseGCodeWriter
    {
        protected BaseGCodeSettings machineSettings;
        protected List<string> gcodeLines;
        /// <summary>
        /// Two decimals are used for coordinates, while feed is written with four. Both use the
        /// invariant culture, so a comma never becomes the decimal mark.
        /// </summary>
        protected const string NumberFormat = "F2";

        public BaseGCodeSettings CurrentMachineSettings => machineSettings;

        protected BaseGCodeWriter(BaseGCodeSettings settings)
        {
            machineSettings = settings ?? throw new ArgumentNullException(nameof(settings));
            gcodeLines = new List<string>();
        }

        public void SetFeedRate(double feedRate)
        {
            machineSettings.FeedRate = feedRate;
            // This updates the stored feed and emits an F word at once.
            gcodeLines.Add("F" + feedRate.ToString("F4", CultureInfo.InvariantCulture));
        }

        public virtual void SetInitialConditions(Point3d startPosition)
        {
            // The tool first rises to SafeHeight and then rapids straight to the start point, Z
            // included. Without the rise, the XY rapid could cut through stock.
            machineSettings.CurrentPosition = startPosition;

            // Add initial commands
            gcodeLines.Add("G0 Z" + machineSettings.SafeHeight.ToString(NumberFormat, CultureInfo.InvariantCulture));
            gcodeLines.Add($"G0 X{startPosition.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{startPosition.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{startPosition.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
        }


        //helper method to get G-code string
        public string GetGCode()
        {
            // Join all G-code lines into a single string separated by newline characters
            return string.Join("\n", gcodeLines);
        }


        public string GetLastGCodeLine()
        {
            // Return the last G-code line or null if the list is empty
            return gcodeLines.LastOrDefault();
        }

        public List<string> GetGCodeLines()
        {
            // Return a copy of the G-code lines to prevent external modification
            return new List<string>(gcodeLines);
        }


        // Abstract method for adding toolpaths – implement in subclasses
        public abstract void AddToolpath(Curve curve, double tolerance);

        /// <summary>
        /// The extrusion flag is ignored here. Subclasses override this to use it.
        /// </summary>
        public virtual void AddToolpath(Curve curve, double tolerance, bool extrusion = false)
        {
            AddToolpath(curve, tolerance);
        }
    }
}
