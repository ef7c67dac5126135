/*
 * Adds a peck drilling cycle to a G-code stream. It reads an upstream settings object, drills each
 * point by repeatedly plunging deeper and retracting, and appends the new text to a duplicate of
 * the settings. It outputs both the updated stream and the peck G-code on its own. The safe height
 * comes from the incoming settings, while the depth, retract height, peck step and dwell come from
 * inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro
{
    public class Peck : GH_Component
    {
        /// <summary>
        /// Secondary exposure places the component in the second group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public Peck()
          : base("Peck Cycle", "Peck",
                 "Generates G-code for peck drilling operations and appends it to a G-code stream.",
                 "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCS", "Input G-code stream",
                GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "P", "The points to be drilled.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Drilling Depth", "DD", "The depth of each drilling operation.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Retract Height", "RH", "The height to retract to between peck cycles at each point.", GH_ParamAccess.item);
            // The peck depth must be negative to step down; zero or any positive value gives a
            // single plunge to full depth.
            pManager.AddNumberParameter("Peck Depth", "PD", "The depth increment for each peck (negative value). Leave empty for no pecking.",
                GH_ParamAccess.item, -1.0);
            pManager.AddNumberParameter("Dwell Time", "D", "Optional dwell time in seconds after each peck retraction", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated GCode Stream", "Stream",
                "G-code stream with peck cycle commands appended", GH_ParamAccess.item);
            pManager.AddTextParameter("Peck GCode", "GCode", "The generated peck cycle G-code", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gcodeInput = null;
            // Without an upstream stream, there is no safe height to use and nothing to append to.
            if (!DA.GetData(0, ref gcodeInput) || gcodeInput == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "G-code stream input is required.");
                return;
            }

            BaseGCodeSettings settings = gcodeInput.Value.Duplicate();

            List<Point3d> points = new List<Point3d>();
            if (!DA.GetDataList(1, points)) return;

            double drillingDepth = 0;
            if (!DA.GetData(2, ref drillingDepth)) return;

            double retractHeight = 0;
            if (!DA.GetData(3, ref retractHeight)) return;

            double peckDepth = -1; // Default value
            DA.GetData(4, ref peckDepth);

            double dwellTime = 0; // Default value
            DA.GetData(5, ref dwellTime);

            StringBuilder gcode = new StringBuilder();

            double safeHeight = settings.SafeHeight;

            // Generate safe height
            gcode.AppendLine(FormattableString.Invariant($"G0 Z{safeHeight:F2}"));

            foreach (var pt in points)
            {
                // The tool moves to the point at safe height first, then rapids down to the
                // retract height, so the XY travel happens above the work.
                gcode.AppendLine(FormattableString.Invariant($"G0 X{pt.X:F2} Y{pt.Y:F2} Z{safeHeight:F2}"));
                gcode.AppendLine(FormattableString.Invariant($"G0 X{pt.X:F2} Y{pt.Y:F2} Z{retractHeight:F2}"));

                List<double> intermediateDepths = new List<double>();
                // Worked example with peck -1 and depth 2.5: the loop adds -1 and -2, then stops
                // at -3. The depth is treated as positive, and the bottom sits at -depth.
                for (double d = peckDepth; peckDepth < 0 && d >= -drillingDepth; d += peckDepth)
                {
                    intermediateDepths.Add(d);
                }

                // Ensure we drill to the bottom
                if (intermediateDepths.Count == 0 || intermediateDepths.Last() > -drillingDepth)
                {
                    intermediateDepths.Add(-drillingDepth);
                }

                foreach (var depth in intermediateDepths)
                {
                    // Each peck is a feed move (G1) to its depth, followed by a rapid retract.
                    gcode.AppendLine(FormattableString.Invariant($"G1 X{pt.X:F2} Y{pt.Y:F2} Z{depth:F2}"));
                    gcode.AppendLine(FormattableString.Invariant($"G0 X{pt.X:F2} Y{pt.Y:F2} Z{retractHeight:F2}"));

                    // Add dwell time after each peck if specified
                    if (dwellTime > 0)
                    {
                        // The dwell value is written as the P word of G4, using the same
                        // two-decimal format.
                        gcode.AppendLine(FormattableString.Invariant($"G4 P{dwellTime:F2}"));
                    }
                }

                // The tool returns to safe height before moving to the next point.
                gcode.AppendLine(FormattableString.Invariant($"G0 X{pt.X:F2} Y{pt.Y:F2} Z{safeHeight:F2}"));
            }

            // A copy of the incoming settings is changed, so the upstream stream keeps its text.
            settings.GCode.AppendLine(gcode.ToString());
            DA.SetData(0, new GH_GCodeSettings(settings));
            // The second output holds only this cycle's text, without the upstream G-code.
            DA.SetData(1, gcode.ToString());
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The icon is read from an embedded PNG, or null is returned if the resource is
                // missing.
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.Peck.png";
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                return null;
            }
        }

        public override Guid ComponentGuid => new Guid("fece7fed-3c89-40ae-8d58-3db1ac05d258");
    }
}
