/*
 * Grasshopper component that takes one G-code stream and outputs a version of it with an M0
 * program-pause line appended, along with a short text summary.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro
{
    public class PauseInserter : GH_Component
    {
        public PauseInserter()
            : base("Insert Pause", "Pause",
                "Inserts a Pause (M0)command into the G-code stream.",
                "TordeTro", "01 Stream")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "G-code stream", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated G-code stream with pause (M0) command", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable pause insertion summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gcodeInput = null;
            if (!DA.GetData(0, ref gcodeInput)) return;

            // Works on the result of Duplicate rather than on the input's value. A null wrapper,
            // value or duplicate stops the component with an error.
            var gcode = gcodeInput?.Value?.Duplicate();
            if (gcode == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid GCode Stream");
                return;
            }

            // Append the pause command M0
            gcode.GCode.AppendLine("M0 ; Pause");

            // Output 0 is the new wrapped stream and output 1 is a fixed summary string.
            DA.SetData(0, new GH_GCodeSettings(gcode));
            DA.SetData(1, "Inserted pause command. Appended: M0");
        }

        public override Guid ComponentGuid => new Guid("32e33431-ba1a-4507-9eb7-d4cc07a24a4d");
        protected override Bitmap Icon => IconLoader.Load("InsertPause.png");
    }
}
