/*
 * Builds one G92 line, which sets the current position without motion, from optional X, Y, Z and E
 * values and appends it to a copy of the incoming stream. A NaN value means the axis was not
 * supplied and is left out. Numbers are formatted with invariant culture and up to three decimals.
 * If no axis is given, the component only warns and sets no outputs.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace TordeTro.Components;

public class SetG92PositionComponent : GH_Component
{
        public SetG92PositionComponent()
            : base("Set G92 Position", "G92Pos", "Set the current position using G92 without moving the machine", "TordeTro", "01 Stream")
        {
        }

        public override Guid ComponentGuid => new("A9F74D87-1B35-44F2-9E99-8AE7B94FAEDF");
        protected override Bitmap? Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.G92.png";
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    return new Bitmap(stream);
                }
                return null;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "G-code stream to append G92 to", GH_ParamAccess.item);
            // NaN defaults mark each axis as not supplied, so an unconnected input adds nothing to
            // the command.
            pManager.AddNumberParameter("X", "X", "Optional X position", GH_ParamAccess.item, double.NaN);
            pManager.AddNumberParameter("Y", "Y", "Optional Y position", GH_ParamAccess.item, double.NaN);
            pManager.AddNumberParameter("Z", "Z", "Optional Z position", GH_ParamAccess.item, double.NaN);
            pManager.AddNumberParameter("E", "E", "Optional extruder position (FDM)", GH_ParamAccess.item, double.NaN);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated GCode", "GCode", "G-code stream with G92 command added", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable G92 position summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings? gcode = null;
            if (!DA.GetData(0, ref gcode)) return;

            double x = double.NaN, y = double.NaN, z = double.NaN, e = double.NaN;
            // The return values are ignored because every axis is optional, and an axis that is
            // not fetched keeps NaN.
            DA.GetData(1, ref x);
            DA.GetData(2, ref y);
            DA.GetData(3, ref z);
            DA.GetData(4, ref e);

            var sb = new StringBuilder();
            sb.Append("G92");

            // Invariant culture always uses "." as the decimal separator. For example, X = 10.5
            // and E = 0 with Y and Z unset give "G92 X10.5 E0".
            if (!double.IsNaN(x)) sb.AppendFormat(CultureInfo.InvariantCulture, " X{0:0.###}", x);
            if (!double.IsNaN(y)) sb.AppendFormat(CultureInfo.InvariantCulture, " Y{0:0.###}", y);
            if (!double.IsNaN(z)) sb.AppendFormat(CultureInfo.InvariantCulture, " Z{0:0.###}", z);
            if (!double.IsNaN(e)) sb.AppendFormat(CultureInfo.InvariantCulture, " E{0:0.###}", e);

            // A length of 3 is exactly "G92", which means no axis was appended.
            if (sb.Length <= 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid axis values provided for G92.");
                return;
            }

            // A copy of the incoming stream is changed and passed on, so the upstream stream keeps
            // its text.
            var updated = gcode!.Value!.Duplicate();
            updated.GCode.AppendLine(sb.ToString());

            DA.SetData(0, new GH_GCodeSettings(updated));
            // The summary repeats the exact command text that was appended.
            DA.SetData(1, $"Set current position without motion. Appended: {sb}");
        }
}
