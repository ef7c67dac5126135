using System;
using Grasshopper.Kernel;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component that adds a G28 (Home All Axes) command to the G-code stream.
    /// </summary>
    public class HomeGCode : GH_Component
    {
        /// <summary>
        /// Appends G28 to a duplicate of the incoming settings, so the upstream stream is left
        /// unchanged.
        /// </summary>
        public HomeGCode() : base("Add Homing Command", "AddG28", "Adds a G28 homing command to the G-code stream.", "TordeTro", "01 Stream") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream", "GCode", "G-code stream", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GCodeSettings(), "GCode Stream+", "Stream+", "Updated G-code stream", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable homing command summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings wrapper = null;
            if (!DA.GetData(0, ref wrapper)) return;

            var settings = wrapper.Value?.Duplicate();
            if (settings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid GCode Stream");
                return;
            }

            // There is no check for an uninitialised builder here; this line assumes GCode is not
            // null.
            settings.GCode.AppendLine("G28 ; Home all axes");

            DA.SetData(0, new GH_GCodeSettings(settings));
            DA.SetData(1, "Inserted homing command. Appended: G28");
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The resource name has to match the embedded file's namespace path exactly, or
                // the icon comes back null.
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.G28Shade.png";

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

        public override Guid ComponentGuid => new Guid("7b220e4f-4be2-4824-96ad-d3e093c5b951");
    }
}
