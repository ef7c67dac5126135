/*
 * Grasshopper component that takes a G-code stream wrapper and a number, and outputs a duplicated
 * stream whose FeedRate is set to that number, plus a one-line summary. Edits go to the object
 * returned by Duplicate, and a new GH_GCodeSettings wraps it for output, so the input wrapper's
 * Value is not the object changed. When the duplicate's text is blank, the stream is initialized
 * instead of getting an F command; otherwise a culture-invariant F word is appended as a new line.
 */
using System;
using Grasshopper.Kernel;
using System.Drawing;
using TordeTro.Helpers;

namespace TordeTro
{
    public class FeedRateUpdater : GH_Component
    {
        public FeedRateUpdater()
          : base("Update Feed Rate", "FeedRate",
              "Updates the feed rate in the G-code stream.",
              "TordeTro", "01 Stream")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "G-code stream", GH_ParamAccess.item);
            pManager.AddNumberParameter("Feed Rate", "FR", "New feed rate", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated G-code stream", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable feed rate update summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gcWrap = null;
            double feedRate = 0.0;

            // Both inputs are required; if either is missing, the solve ends with no outputs set.
            if (!DA.GetData(0, ref gcWrap))
                return;
            if (!DA.GetData(1, ref feedRate))
                return;

            // A null Value and a null duplicate lead to the same error.
            var duplicateStream = gcWrap.Value?.Duplicate();
            if (duplicateStream == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid GCode Stream");
                return;
            }

            var gcodeStreamData = duplicateStream;
            if (gcodeStreamData.GCode == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid GCode Stream");
                return;
            }

            gcodeStreamData.FeedRate = feedRate;
            // F2 under the invariant culture always gives a dot decimal and two places, e.g. 1200
            // becomes F1200.00 and 83.456 becomes F83.46.
            string feedCommand = FormattableString.Invariant($"F{feedRate:F2}");
            bool gcodeReset = false;
            // FeedRate is already set above, so an initialized empty stream still carries the rate
            // even though no F line is written.
            if (string.IsNullOrWhiteSpace(gcodeStreamData.GCode.ToString()))
            {
                gcodeStreamData.InitializeGCodeStream();
                gcodeReset = true;
            }
            if (!gcodeReset)
            {
                gcodeStreamData.GCode.AppendLine($"{feedCommand} ; Set feed rate");
            }

            DA.SetData(0, new GH_GCodeSettings(gcodeStreamData));
            // The format 0.### drops trailing zeros, e.g. 1200 shows as 1200 and 83.4567 as
            // 83.457.
            DA.SetData(1, $"Feed rate set to {feedRate:0.###}. Appended: {feedCommand}");
        }

        public override Guid ComponentGuid => new Guid("6b220e4f-4be2-4824-96ad-d3e093c5b950");

        protected override Bitmap Icon => IconLoader.Load("FeedRate.png");
    }
}
