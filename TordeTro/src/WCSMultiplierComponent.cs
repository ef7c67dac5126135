using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;

namespace TordeTro
{
    /// <summary>
    /// Repeats one G-code snippet at each offset point, either by rewriting its coordinates or by
    /// moving there and running it in G91, then appends the whole result to the stream.
    /// </summary>
    public class WCSMultiplierComponent : GH_Component
    {
        // Toggle for injecting safe height moves.
        private bool injectSafeHeight = true;

        public WCSMultiplierComponent()
          : base("WCS Multiplier", "WCSMult",
              "Duplicates a G-code snippet for multiple offsets (without altering stored offsets G54-G59) and appends them to a G-code stream. " +
              "It injects safe height moves between snippets. Right-click to toggle safe height injection.",
              "TordeTro", "01 Stream")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCS", "G-code stream to append to", GH_ParamAccess.item);

            // G-code snippet to duplicate.
            pManager.AddTextParameter("GCode Snippet", "Snippet", "G-code snippet to duplicate for each offset", GH_ParamAccess.item);

            // List of offset points (one per copy).
            pManager.AddPointParameter("Offset Points", "Offsets", "List of offset coordinates", GH_ParamAccess.list);

            // Optional boolean: if true, bake (translate) the snippet’s coordinates;
            // if false, use relative mode commands (G91/G90).
            pManager.AddBooleanParameter("Bake Mode", "Bake", "If true, translates the snippet coordinates; if false, uses relative mode commands", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated GCode Stream", "Stream", "G-code stream with multiplied snippets appended", GH_ParamAccess.item);
            pManager.AddTextParameter("Multiplied GCode", "GCode", "The cumulative multiplied G-code", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- Retrieve Inputs ---
            GH_GCodeSettings ghSettings = null;
            // A stream wrapper with a null Value gets past this check and fails at the SafeHeight
            // read below.
            if (!DA.GetData(0, ref ghSettings) || ghSettings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "G-code stream input is required.");
                return;
            }
            // A copy of the connected settings, so the append below leaves the upstream stream as
            // it was and does not repeat with each recompute.
            BaseGCodeSettings settings = ghSettings.Value?.Duplicate();

            double safeHeight = settings.SafeHeight; // Use settings from the stream

            string snippet = string.Empty;
            if (!DA.GetData(1, ref snippet))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get G-code snippet");
                return;
            }

            List<Point3d> offsetPoints = new List<Point3d>();
            // At least one offset is required; duplicate points each get their own copy of the
            // snippet.
            if (!DA.GetDataList(2, offsetPoints) || offsetPoints.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No offset points provided");
                return;
            }

            bool bakeMode = false;
            DA.GetData(3, ref bakeMode);

            // --- Build Multiplied G-code ---
            StringBuilder multipliedGCode = new StringBuilder();

            foreach (Point3d offsetPoint in offsetPoints)
            {
                string adjustedSnippet = snippet;
                // With injection off this is an empty string, so each block still starts with a
                // blank line.
                string safeHeightMove = injectSafeHeight ? $"G90{Environment.NewLine}G0 Z{safeHeight.ToString("F2", CultureInfo.InvariantCulture)}" : "";

                // Bake mode writes the safe move and the rewritten snippet but no G90 after it, so
                // the snippet's own mode carries over.
                if (bakeMode)
                {
                    // Bake mode: translate the entire snippet’s coordinates by the offset vector.
                    adjustedSnippet = safeHeightMove + Environment.NewLine + TranslateSnippet(snippet, offsetPoint);
                }
                else
                {
                    // Relative mode: produce a command block that:
                    // (a) Moves to the target WCS position with absolute positioning (G90),
                    // (b) Switches to relative mode (G91) and executes the snippet,
                    // (c) Returns to absolute mode (G90).
                    StringBuilder relBlock = new StringBuilder();
                    // Prepend safe height move.
                    relBlock.AppendLine(safeHeightMove);
                    // Move to target offset.
                    relBlock.AppendLine("G90");
                    // The move to the offset is G1, so it runs at the active feed rate and is
                    // written with two decimals.
                    relBlock.AppendLine(FormattableString.Invariant($"G1 X{offsetPoint.X:F2} Y{offsetPoint.Y:F2} Z{offsetPoint.Z:F2};"));
                    // Switch to relative mode.
                    relBlock.AppendLine("G91");
                    // Insert the snippet unchanged.
                    relBlock.AppendLine(snippet);
                    // Return to absolute mode.
                    relBlock.AppendLine("G90");
                    adjustedSnippet = relBlock.ToString();
                }

                multipliedGCode.AppendLine(adjustedSnippet);
            }

            if (injectSafeHeight)
            {
                // A closing retract after the last copy, written only while injection is on.
                multipliedGCode.AppendLine($"G90{Environment.NewLine}G0 Z{safeHeight.ToString("F2", CultureInfo.InvariantCulture)}"); // Add final safe height move
            }

            // The appended text is the same string given on output 1.
            settings.GCode.AppendLine(multipliedGCode.ToString());

            DA.SetData(0, new GH_GCodeSettings(settings)); // Output updated stream
            DA.SetData(1, multipliedGCode.ToString());     // Output the multiplied snippet
        }

        /// <summary>
        /// Parses the snippet and adds the offset point’s coordinates to any X, Y, or Z values.
        /// This function is complex as it will parse the entire text to update any X, Y or Z values, even within comments, therefore use with caution. Best practice is to construct the snippet using WCS absolute format (ie. snippet includes G54 absolutes)
        /// </summary>
        /// <param name="snippet">The original G-code snippet.</param>
        /// <param name="offsetPoint">The offset point to add.</param>
        /// <returns>The translated snippet as a string.</returns>
        private string TranslateSnippet(string snippet, Point3d offsetPoint)
        {
            // Split the snippet into lines.
            string[] lines = snippet.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder adjustedLines = new StringBuilder();
            foreach (string line in lines)
            {
                string updatedLine = line;
                // Each axis is handled once per line, so only the first X, Y and Z on a line are
                // moved.
                foreach (char coordinate in new[] { 'X', 'Y', 'Z' })
                {
                    double offset = 0;
                    if (coordinate == 'X') offset = offsetPoint.X;
                    else if (coordinate == 'Y') offset = offsetPoint.Y;
                    else if (coordinate == 'Z') offset = offsetPoint.Z;
                    // Zero offsets still reformat any parsed value to two decimals, so X1.2345
                    // becomes X1.23.
                    updatedLine = UpdateCoordinateInLine(updatedLine, coordinate, offset);
                }
                adjustedLines.AppendLine(updatedLine);
            }
            return adjustedLines.ToString();
        }

        /// <summary>
        /// Parses a G-code line, finds the coordinate value for the given axis, adds the offset,
        /// and reconstructs the line with a fixed number format.
        /// </summary>
        /// <param name="line">A line from the G-code snippet.</param>
        /// <param name="coordinate">The axis to update ('X', 'Y', or 'Z').</param>
        /// <param name="offset">The amount to add to the coordinate.</param>
        /// <returns>The updated G-code line.</returns>
        private string UpdateCoordinateInLine(string line, char coordinate, double offset)
        {
            // The search is case-sensitive and matches the letter anywhere, including inside
            // comments, so lowercase x is left alone.
            int idx = line.IndexOf(coordinate);
            if (idx >= 0)
            {
                int start = idx + 1;
                int end = start;
                // The scan accepts digits, dots and minus signs, so a malformed run such as "1-2"
                // fails TryParse and the line is left as is.
                while (end < line.Length && (char.IsDigit(line[end]) || line[end] == '.' || line[end] == '-'))
                {
                    end++;
                }
                string numStr = line.Substring(start, end - start);
                // TryParse uses the invariant culture, so "1.5" is read the same way on every
                // machine and output always uses a dot.
                if (double.TryParse(numStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    double newValue = value + offset;
                    // Format new value with two decimals.
                    string newValueStr = newValue.ToString("F2", CultureInfo.InvariantCulture);
                    // Only the number is replaced; the axis letter and the rest of the line are
                    // kept, for example X10 with offset 5 becomes X15.00.
                    line = line.Substring(0, start) + newValueStr + line.Substring(end);
                }
            }
            return line;
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            Menu_AppendItem(menu, "Inject Safe Height Movements", Menu_SafeHeightClicked, true, injectSafeHeight);
        }

        private void Menu_SafeHeightClicked(object sender, EventArgs e)
        {
            // Flipping the flag expires the solution so the blocks are rebuilt with or without
            // retracts.
            injectSafeHeight = !injectSafeHeight;
            ExpireSolution(true); // Recompute when toggled
        }


        public override Guid ComponentGuid => new Guid("9fdf8852-2e1e-4b8b-85b0-03c62c0a7777");
        protected override Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.multiplierb24.png";
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                return null;
            }
        }

    }
}
