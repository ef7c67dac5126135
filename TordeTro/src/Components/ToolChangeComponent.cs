/*
 * Produces a tool-change block for a milling G-code stream and returns a duplicate of the stream
 * with the new tool installed. The tool takes the next number from the stream's counter, and the
 * stream's tool, geometry, profile and tip point are replaced from it. The text block holds an
 * optional retract and pause, the tool select, M6 and the spindle start. It is appended to the
 * duplicate's G-code log and also output on its own, together with a summary.
 */
using System;
using System.Reflection;
using System.Text;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

using TordeTro.Helpers;
using TordeTro.Parameters;

namespace TordeTro.Components
{
    public class ToolChangeComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        public ToolChangeComponent()
          : base("Tool Change", "ToolChange",
              "Inserts a tool change command (M6) into the G-code stream using a tool definition.",
              "TordeTro", "01 Stream")
        {
        }

        public override Guid ComponentGuid => new Guid("1F5291F2-A3DA-468E-A410-84A780F1322C");
        /// <summary>
        /// The icon is read from the embedded resource on every access, and null is returned when
        /// the resource is not found.
        /// </summary>
        protected override System.Drawing.Bitmap? Icon
        {
            get
            {
                var asm = Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.ToolChange.png";
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                        return new System.Drawing.Bitmap(stream);
                }
                return null;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "G-code stream to update", GH_ParamAccess.item);
            pManager.AddParameter(new Param_EndmillTool(), "Tool", "Tool", "Tool definition to switch to", GH_ParamAccess.item);
            // NaN is the default and means that no retract move is written.
            pManager.AddNumberParameter("Retract Z", "Z", "Optional Z retract height before tool change", GH_ParamAccess.item, double.NaN);
            pManager.AddBooleanParameter("Pause", "P", "Pause for manual tool change (M0)", GH_ParamAccess.item, true);

            pManager[2].Optional = true; // retract height
            pManager[3].Optional = true; // pause
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("GCode", "GCode", "Tool change G-code block", GH_ParamAccess.item);
            pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "G-code stream with updated tool info", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable tool change summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gcodeStreamGoo = null;
            GH_EndmillTool toolGoo = null;
            double retractZ = double.NaN;
            bool pause = true;

            // Both the stream and the tool are required, and a missing one ends the solve without
            // output.
            if (!DA.GetData(0, ref gcodeStreamGoo)) return;
            if (!DA.GetData(1, ref toolGoo)) return;
            DA.GetData(2, ref retractZ);
            DA.GetData(3, ref pause);

            // Streams of any other settings type are rejected, because only milling settings carry
            // the tool fields set below.
            if (!(gcodeStreamGoo.Value is MillingGCodeSettings stream))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Expected a milling G-code stream.");
                return;
            }

            // All edits below go to the objects returned by Duplicate, not to the input stream and
            // tool objects.
            MillingGCodeSettings updatedStream = stream.Duplicate() as MillingGCodeSettings;
            var tool = toolGoo.Value.Duplicate();

            // Allocate a unique tool number from the stream's counter
            var toolNum = updatedStream.ToolNumberCounter;
            // The counter is read before it is incremented. A counter of 3 gives T3 and leaves 4
            // for the next tool change downstream.
            updatedStream.ToolNumberCounter++;
            // The number is set on a copy of the input tool, so the upstream tool keeps its own.
            tool.ToolNumber = toolNum;

            // Update stream tool parameters from the new tool
            updatedStream.Tool = tool;
            // Geometry and profile are duplicated from the tool, and a null on the tool stays null
            // on the stream.
            updatedStream.ToolGeometry = tool.Geometry?.DuplicateBrep();
            updatedStream.ToolProfile = tool.Profile?.DuplicateCurve();
            updatedStream.ToolTipPoint = tool.TipPoint;

            var sb = new StringBuilder();

            // Retract before changing tool (optional)
            if (!double.IsNaN(retractZ))
            {
                // Invariant formatting keeps a dot as the decimal separator, so a Z of 12.5 writes
                // G0 Z12.5 in any culture.
                sb.AppendLine(FormattableString.Invariant($"G0 Z{retractZ:0.###} ; Retract before tool change"));
            }

            // Pause for manual tool change
            if (pause)
            {
                sb.AppendLine("M0 ; Pause for tool change");
            }

            // Tool info comment
            if (!string.IsNullOrWhiteSpace(tool.Name))
                sb.AppendLine($"; Tool: {tool.Name}");

            // Select the tool number before executing M6
            sb.AppendLine($"T{toolNum}");
            sb.AppendLine("M6");
            // The spindle speed comes from the stream, not from the new tool.
            sb.AppendLine(FormattableString.Invariant($"S{updatedStream.SpindleSpeed:0.###} M3 ; Spindle on"));

            // Track in G-code log
            updatedStream.GCode.AppendLine(sb.ToString());

            // The block already ends in a newline, so the log entry above gains a trailing blank
            // line, while the output copy is trimmed.
            DA.SetData(0, sb.ToString().Trim());
            DA.SetData(1, new GH_GCodeSettings(updatedStream));
            DA.SetData(2, $"Tool change to T{toolNum}" +
                          (string.IsNullOrWhiteSpace(tool.Name) ? string.Empty : $" ({tool.Name})") +
                          $". Pause: {(pause ? "On" : "Off")}. Retract: {(double.IsNaN(retractZ) ? "(none)" : retractZ.ToString("0.###"))}");
        }
    }
}
