/*
 * Turns G-code text into colored preview curves. ParseGCode reads each line into a command with
 * absolute coordinates, and ConstructToolpaths chains those commands into line and arc curves,
 * each segment starting where the previous one ended. The curves are kept in _previewCurves, which
 * SolveInstance fills and DrawViewportWires reads, so the viewport shows the result of the latest
 * solve. Rapid, feed and arc moves get the three input colors, and the legend output repeats them
 * as RGB values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace TordeTro
{
    public class GCodeVisualizer : GH_Component
    {
        private List<ColoredCurve> _previewCurves = new List<ColoredCurve>();

        public GCodeVisualizer()
            : base("GCode Visualizer", "GCV", "Visualizes G-code with color-coded movements", "TordeTro", "01 Stream")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("GCode", "G", "G-code script as text", GH_ParamAccess.item);
            pManager.AddColourParameter("Rapid Movement Color", "RC", "Color for rapid movements (G0)", GH_ParamAccess.item, Color.Blue);
            pManager.AddColourParameter("Cutting Movement Color", "CC", "Color for cutting movements (G1)", GH_ParamAccess.item, Color.Red);
            pManager.AddColourParameter("Circular Movement Color", "CyC", "Color for circular movements (G2/G3)", GH_ParamAccess.item, Color.Green);
            pManager.AddNumberParameter("Scaling Factor", "S", "Scale the visualization", GH_ParamAccess.item, 1.0);
            pManager.AddPointParameter("Offset", "O", "Offset position in Rhino", GH_ParamAccess.item, Point3d.Origin);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Visualized Toolpaths", "V", "Toolpath curves", GH_ParamAccess.list);
            pManager.AddTextParameter("Legend", "L", "Color legend for movement types", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string gcodeText = string.Empty;
            Color rapidColor = Color.Blue;
            Color cuttingColor = Color.Red;
            Color circularColor = Color.Green;
            double scale = 1.0;
            Point3d offset = Point3d.Origin;

            if (!DA.GetData(0, ref gcodeText)) return;
            DA.GetData(1, ref rapidColor);
            DA.GetData(2, ref cuttingColor);
            DA.GetData(3, ref circularColor);
            DA.GetData(4, ref scale);
            DA.GetData(5, ref offset);

            var commands = ParseGCode(gcodeText);
            _previewCurves = ConstructToolpaths(commands, rapidColor, cuttingColor, circularColor, scale, offset);

            DA.SetDataList(0, _previewCurves.Select(c => c.Curve));
            DA.SetData(1, CreateLegend(rapidColor, cuttingColor, circularColor));
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            foreach (var curveData in _previewCurves)
                args.Display.DrawCurve(curveData.Curve, curveData.CurveColor, 2);
        }

        /// <summary>
        /// Drops the leading letter and reads the rest with the invariant culture, so "X-1.5" gives
        /// -1.5, while "X1,5" fails and that axis keeps its carried value.
        /// </summary>
        private static bool TryParseValue(string part, out double value) =>
            double.TryParse(part.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private List<GCodeCommand> ParseGCode(string gcodeText)
        {
            var commands = new List<GCodeCommand>();
            var last = new GCodeCommand();
            // Splitting on both '\r' and '\n' with empty entries removed handles Windows and Unix
            // line endings alike.
            var lines = gcodeText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                // Only text before the first ';' is read, and a line that is nothing but a comment
                // is skipped.
                var codePortion = line.Split(';')[0].Trim();
                if (string.IsNullOrWhiteSpace(codePortion)) continue;

                var parts = codePortion.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // I, J and K are not carried over: they start at zero on every line unless given.
                var command = new GCodeCommand { X = last.X, Y = last.Y, Z = last.Z };

                foreach (var part in parts)
                {
                    // A G word replaces the previous one, so only the last G on a line counts. A
                    // missing axis word carries over from the last move, so each move is absolute
                    // and unmentioned axes keep their position.
                    // Zero-padded codes such as G01 are read as G1.
                    if (part.StartsWith("G")) command.Movement = part.Length > 2 && part[1] == '0' ? "G" + part.Substring(2) : part.ToUpper();
                    else if (part.StartsWith("X") && TryParseValue(part, out var x)) command.X = x;
                    else if (part.StartsWith("Y") && TryParseValue(part, out var y)) command.Y = y;
                    else if (part.StartsWith("Z") && TryParseValue(part, out var z)) command.Z = z;
                    else if (part.StartsWith("I") && TryParseValue(part, out var i)) command.I = i;
                    else if (part.StartsWith("J") && TryParseValue(part, out var j)) command.J = j;
                    else if (part.StartsWith("K") && TryParseValue(part, out var k)) command.K = k;
                }

                // A line without any G word is dropped whole, and its coordinates do not become
                // the carried position for the lines after it.
                if (!string.IsNullOrEmpty(command.Movement)) commands.Add(last = command);
            }

            return commands;
        }

        private List<ColoredCurve> ConstructToolpaths(List<GCodeCommand> commands, Color rapidColor, Color cuttingColor, Color circularColor, double scale, Point3d offset)
        {
            var curves = new List<ColoredCurve>();
            // The first move starts at the offset point, so it runs from the program origin, as
            // placed by the offset, to the first target.
            var previousPoint = offset;

            foreach (var cmd in commands)
            {
                if (string.IsNullOrEmpty(cmd.Movement)) continue;

                // Coordinates are scaled about the program origin and then shifted: X10 Y5 Z0 with
                // scale 2 and offset (100, 0, 0) lands at (120, 10, 0).
                var currentPoint = new Point3d(cmd.X, cmd.Y, cmd.Z) * scale + offset;

                switch (cmd.Movement)
                {
                    // An unknown code draws nothing, yet it still moves previousPoint below.
                    case "G0":
                        curves.Add(new ColoredCurve(new LineCurve(previousPoint, currentPoint), rapidColor));
                        break;
                    case "G1":
                        curves.Add(new ColoredCurve(new LineCurve(previousPoint, currentPoint), cuttingColor));
                        break;
                    case "G2":
                    case "G3":
                        // I, J and K are read relative to the arc's start point. The center only
                        // sets the start tangent; the arc is fixed by start point, tangent and end
                        // point, so the radius implied by I, J, K is not checked against the end
                        // point.
                        var center = previousPoint + new Vector3d(cmd.I, cmd.J, cmd.K) * scale;
                        var radial = previousPoint - center;
                        // The tangent lies in the XY plane, perpendicular to the radius: starting
                        // at (10, 0, 0) with I-10 J0 puts the center at the origin, and G2 gives
                        // tangent (0, -10, 0), clockwise seen from above, while G3 gives (0, 10,
                        // 0).
                        var tangent = cmd.Movement == "G2"
                            ? Vector3d.CrossProduct(radial, Vector3d.ZAxis)
                            : Vector3d.CrossProduct(Vector3d.ZAxis, radial);
                        var arc = new Arc(previousPoint, tangent, currentPoint);
                        // When the tangent is zero, as when I, J and K are all zero so the center
                        // is the start point, the arc is not valid and nothing is drawn, yet the
                        // position still moves on to the end point.
                        if (arc.IsValid) curves.Add(new ColoredCurve(new ArcCurve(arc), circularColor));
                        break;
                }

                previousPoint = currentPoint;
            }

            return curves;
        }

        private string CreateLegend(Color rc, Color cc, Color cyc) =>
            $"G-code Movement Legend:\nG0: RGB({rc.R},{rc.G},{rc.B})\nG1: RGB({cc.R},{cc.G},{cc.B})\nG2/G3: RGB({cyc.R},{cyc.G},{cyc.B})";

        protected override Bitmap Icon => null;

        public override Guid ComponentGuid => new Guid("A3D4C9F4-5B3C-4C5F-9E7F-1D6B2A5F8C3E");

        /// <summary>
        /// One parsed line: Movement is the normalized G word, empty when none was found, and the
        /// axis and arc-offset values default to zero.
        /// </summary>
        private class GCodeCommand
        {
            public string Movement = string.Empty;
            public double X, Y, Z, I, J, K;
        }

        private class ColoredCurve
        {
            public Curve Curve;
            public Color CurveColor;
            public ColoredCurve(Curve c, Color color)
            {
                Curve = c;
                CurveColor = color;
            }
        }
    }
}
