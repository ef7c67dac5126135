/*
 * Grasshopper component that appends one dwell line to a copy of an incoming G-code stream and
 * returns that copy with a short summary. The input stream is duplicated before writing, so the
 * upstream settings and text stay unchanged. A negative dwell time is made positive with a
 * warning.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro
{
    public class DwellInserter : GH_Component
    {
        public DwellInserter()
            : base("Insert Dwell", "Dwell",
                "Inserts a dwell command into the G-code stream.",
                "TordeTro", "01 Stream")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "G-code stream", GH_ParamAccess.item);
            // Defaults to one second when nothing is connected.
            pManager.AddNumberParameter("Dwell Time", "DT", "Dwell time in seconds", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated G-code stream with dwell command", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable dwell insertion summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gcodeStreamInput = null;
            double dwellTime = 0.0;

            if (!DA.GetData(0, ref gcodeStreamInput)) return;
            if (!DA.GetData(1, ref dwellTime)) return;

            // A missing wrapper and a missing inner value both end as null here, and either stops
            // the solve with an error.
            var gcodeStream = gcodeStreamInput?.Value?.Duplicate();

            if (gcodeStream == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid GCode Stream");
                return;
            }

            if (dwellTime < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Dwell time cannot be negative. Using absolute value.");
                // Example: -2 becomes 2, and the line then reads G4 S2.000.
                dwellTime = Math.Abs(dwellTime);
            }

            // Invariant formatting with three decimals keeps a dot separator; for example, 1.5
            // becomes G4 S1.500. The trailing comment and the summary below use the current
            // culture instead.
            string dwellCommand = FormattableString.Invariant($"G4 S{dwellTime:F3}");
            gcodeStream.GCode.AppendLine($"{dwellCommand} ; Dwell for {dwellTime} seconds");

            // Wrapped in a new goo so that downstream components receive the duplicated settings.
            DA.SetData(0, new GH_GCodeSettings(gcodeStream));
            DA.SetData(1, $"Inserted dwell of {dwellTime:0.###} second(s). Appended: {dwellCommand}");
        }

        public override Guid ComponentGuid => new Guid("e1a2b3c4-d5e6-7890-abcd-ef1234567890");

        protected override Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Embedded resource name; if no resource matches, the getter returns null.
                var resourceName = "TordeTro.Properties.ClockB.png";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }

                return null;
            }
        }
    }
}
