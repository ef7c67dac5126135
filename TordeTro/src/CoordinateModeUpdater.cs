/*
 * Sets a G-code stream's coordinate mode. The component reads a stream and a boolean and
 * duplicates the stream. It records Absolute or Incremental on the copy's CoordMode and appends
 * the matching G90 or G91 line to the copy's G-code text. It then outputs the copy with a one-line
 * summary. The icon is read from an embedded PNG resource each time it is requested.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TordeTro
{
    public class CoordinateModeUpdater : GH_Component
    {
        public CoordinateModeUpdater()
    : base("Update Coordinate Mode", "CoordMode",
        "Updates the coordinate mode in the G-code stream.",
        "TordeTro", "01 Stream")
        {
        }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input indices follow registration order: 0 is the stream and 1 the boolean read in
            // SolveInstance. The boolean defaults to true, so an unconnected input gives G90.
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "G-code stream", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Absolute Mode", "Abs", "Set to Absolute mode (G90). If false, sets to Incremental mode (G91).", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "Updated Stream", "Stream", "Updated G-code stream", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable coordinate mode update summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings ghSettings = null;
            bool absoluteMode = true;

            // A failed read ends the solve with no runtime message and no output.
            if (!DA.GetData(0, ref ghSettings)) return;
            if (!DA.GetData(1, ref absoluteMode)) return;

            // The stream is duplicated, so the upstream stream keeps its mode and text and a
            // recompute does not append again.
            BaseGCodeSettings settings = ghSettings.Value?.Duplicate();
            if (settings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid GCode Stream");
                return;
            }

            // Example: with Abs false, CoordMode becomes Incremental and the line "G91 ; Set to
            // Incremental Positioning" is appended. The summary reads "Coordinate mode set to
            // Incremental. Appended: G91".
            settings.CoordMode = absoluteMode ? CoordinateMode.Absolute : CoordinateMode.Incremental;
            
            string commandText = absoluteMode ? "G90" : "G91";
            settings.GCode.AppendLine(absoluteMode ? "G90 ; Set to Absolute Positioning" : "G91 ; Set to Incremental Positioning");

            DA.SetData(0, new GH_GCodeSettings(settings));
            DA.SetData(1, "Coordinate mode set to " + (absoluteMode ? "Absolute" : "Incremental") + ". Appended: " + commandText);
        }

        public override Guid ComponentGuid => new Guid("5b220e4f-4be2-4824-96ad-d3e093c5b949");
        protected override Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.G90G91.png";
                // If this resource name is not embedded in the assembly, the stream is null and
                // the component shows no icon.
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
