/*
 * Emits peck-drilling G-code for a list of points and appends it to a duplicate of an incoming
 * G-code stream. For each point it rapids over it at the stream's safe height, drops to the
 * retract height, then plunges in depth steps with a rapid retract after each, optionally
 * dwelling, before rising back to safe height. The same text is added to the duplicate's GCode and
 * also output on its own.
 */
using System;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Collections.Generic;

namespace TordeTro.Components
{
    public class Peck : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public Peck()
          : base("Peck Cycle", "Peck",
              "Generates G-code for peck drilling operations and appends it to a G-code stream.",
              "TordeTro", "Milling")
        {
        }
        /// <summary>
        /// Stream, points, drilling depth and retract height have no defaults and end the solve
        /// when missing; Peck Depth defaults to -1 and Dwell Time to 0.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCS", "Input G-code stream", GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "P", "The points to be drilled.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Drilling Depth", "DD", "The depth of each drilling operation.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Retract Height", "RH", "The height to retract to between peck cycles at each point.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Peck Depth", "PD", "The depth increment for each peck (negative value). Leave empty for no pecking.", GH_ParamAccess.item, -1);
            pManager.AddNumberParameter("Dwell Time", "D", "Optional dwell time in seconds after each peck retraction", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated GCode Stream", "Stream", "G-code stream with peck cycle commands appended", GH_ParamAccess.item);
            pManager.AddTextParameter("Peck GCode", "GCode", "The generated peck cycle G-code", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gcsInput = null;
            if (!DA.GetData(0, ref gcsInput) || gcsInput == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "G-code stream input is required.");
                return;
            }
            // Appending and output go to the object returned by Duplicate(), not to
            // gcsInput.Value.
            var settings = gcsInput.Value.Duplicate();

            var points = new List<Point3d>();
            if (!DA.GetDataList(1, points)) return;

            double drillingDepth = 0.0;
            if (!DA.GetData(2, ref drillingDepth)) return;

            double retractHeight = 0.0;
            if (!DA.GetData(3, ref retractHeight)) return;

            double pecDepth = -1.0;
            DA.GetData(4, ref pecDepth);

            double dwellTime = 0.0;
            DA.GetData(5, ref dwellTime);

            var gcodeBuilder = new StringBuilder();

            double safeHeight = settings.SafeHeight;

            // Values are written with two decimals under the invariant culture, so a period is the
            // decimal mark whatever the system locale.
            gcodeBuilder.AppendLine(FormattableString.Invariant($"G0 Z{safeHeight:F2}"));

            foreach (Point3d point in points)
            {
                gcodeBuilder.AppendLine(FormattableString.Invariant($"G0 X{point.X:F2} Y{point.Y:F2} Z{safeHeight:F2}"));
                gcodeBuilder.AppendLine(FormattableString.Invariant($"G0 X{point.X:F2} Y{point.Y:F2} Z{retractHeight:F2}"));

                // Depths are absolute Z levels stepping down by the negative peck depth: depth 5
                // with peck -2 gives -2, -4 and then -5 is appended, while depth 4 gives -2, -4
                // with nothing appended. A peck depth of zero or more skips the loop, leaving one
                // plunge to -drillingDepth.
                var peckDepths = new List<double>();
                for (double depth = pecDepth; pecDepth < 0 && depth >= -drillingDepth; depth += pecDepth)
                    peckDepths.Add(depth);

                if (peckDepths.Count == 0 || peckDepths.Last() > -drillingDepth)
                    peckDepths.Add(-drillingDepth);

                foreach (double currentDepth in peckDepths)
                {
                    gcodeBuilder.AppendLine(FormattableString.Invariant($"G1 X{point.X:F2} Y{point.Y:F2} Z{currentDepth:F2}"));

                    gcodeBuilder.AppendLine(FormattableString.Invariant($"G0 X{point.X:F2} Y{point.Y:F2} Z{retractHeight:F2}"));

                    // The dwell follows every retract, the last included, and is written in
                    // seconds as P.
                    if (dwellTime > 0)
                    {
                        gcodeBuilder.AppendLine(FormattableString.Invariant($"G4 P{dwellTime:F2}"));
                    }
                }

                gcodeBuilder.AppendLine(FormattableString.Invariant($"G0 X{point.X:F2} Y{point.Y:F2} Z{safeHeight:F2}"));
            }

            settings.GCode.AppendLine(gcodeBuilder.ToString());

            DA.SetData(0, new GH_GCodeSettings(settings));
            DA.SetData(1, gcodeBuilder.ToString());
        }

        /// <summary>
        /// Read from an embedded resource on each access, returning null when the resource is
        /// missing.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // local assembly
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.Peck.png";
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this Guid, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("fece7fed-3c89-40ae-8d58-3db1ac05d258"); }
        }
    }
}
