/*
 * Runs a stream's G-code text through a post profile. SolveInstance duplicates the settings and,
 * when Apply is true, passes the text to PostProcessor.Apply along with a spindle speed. The
 * posted text then replaces the duplicate's G-code. When Apply is false, the duplicate and its
 * unchanged text pass through. In both cases the profile's normalized extension is output. The
 * spindle speed comes from milling settings, and every other stream type uses 0.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using TordeTro.Posts;

namespace TordeTro.Components
{
    /// <summary>
    /// Applies a post profile to an existing gcode stream.
    /// </summary>
    public class ApplyPostProcessorComponent : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;

        public ApplyPostProcessorComponent()
          : base(
              "Apply Post Processor",
              "ApplyPost",
              "Applies a post profile to a G-code stream (command mapping, comment style, line numbering, header/footer).",
              "TordeTro",
              "01 Stream")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "Input G-code settings stream", GH_ParamAccess.item);
            p.AddParameter(new Parameters.Param_PostProfile(), "Post Profile", "Post", "Post profile used to transform output", GH_ParamAccess.item);
            // Apply is optional and defaults to true. Its read result is not checked, so the local
            // default of true stands if the read fails.
            p.AddBooleanParameter("Apply", "A", "Apply post processing when true", GH_ParamAccess.item, true);
            p[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_GCodeSettings(), "Posted Stream", "Stream", "Updated G-code settings stream", GH_ParamAccess.item);
            p.AddTextParameter("GCode", "GCode", "Post-processed G-code text", GH_ParamAccess.item);
            p.AddTextParameter("Extension", "Ext", "Suggested file extension from post profile", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings streamGoo = null;
            Parameters.GH_PostProfile postGoo = null;
            var apply = true;

            if (!DA.GetData(0, ref streamGoo)) return;
            if (!DA.GetData(1, ref postGoo)) return;
            DA.GetData(2, ref apply);

            var settings = streamGoo?.Value;
            var postProfile = postGoo?.Value;

            if (settings is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid G-code settings input.");
                return;
            }

            if (postProfile is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid post profile input.");
                return;
            }

            // The duplicate is made before the branch, so both the bypass and the posted path
            // output a copy rather than the connected settings.
            var outputSettings = settings.Duplicate();
            var extension = postProfile.NormalizedExtension();

            // In bypass, the profile still has to be valid, because it supplies the extension
            // output.
            if (!apply)
            {
                DA.SetData(0, new GH_GCodeSettings(outputSettings));
                DA.SetData(1, outputSettings.GCode.ToString());
                DA.SetData(2, extension);
                return;
            }

            // The posted text replaces the duplicate's G-code with a new StringBuilder instead of
            // appending to it.
            var result = PostProcessor.Apply(outputSettings.GCode.ToString(), postProfile, DefaultSpindle(outputSettings));
            outputSettings.GCode = new System.Text.StringBuilder(result.PostedGCode);
            DA.SetData(0, new GH_GCodeSettings(outputSettings));
            DA.SetData(1, result.PostedGCode);
            DA.SetData(2, extension);
        }

        /// <summary>
        /// Only milling streams carry a spindle speed here; every other settings type passes 0.0 to
        /// the post processor.
        /// </summary>
        private static double DefaultSpindle(BaseGCodeSettings settings)
        {
            return settings is MillingGCodeSettings mill ? mill.SpindleSpeed : 0.0;
        }

        protected override Bitmap Icon => IconLoader.Load("ApplyPostIcon.png");

        public override Guid ComponentGuid => new Guid("BF371F43-9672-406E-9D69-E49AE7A6C955");
    }
}
