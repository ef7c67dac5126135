/*
 * Maps a workflow name and a nozzle diameter to suggested ranges for sample length, FlowScale,
 * LineWidth and SpeedScale, plus a text summary. The name is trimmed, lowercased and tested in a
 * fixed order with prefix and substring checks, and the first match wins. Names that match nothing
 * keep the Image values. Lengths and widths scale with the nozzle, while flows and speeds are
 * fixed fractions.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMExperimentalPreset : GH_Component
    {
        public FDMExperimentalPreset()
            : base("FDM Experimental Preset", "FDMPreset",
                  "Outputs practical starter values for experimental FDM workflows such as image paths, pulse extrusion, path painting, and variable bead fill.",
                  "TordeTro", "FDM")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Workflow", "W", "Workflow: Image, Painter, Pulse, Nonplanar, BeadFill, or Fine.", GH_ParamAccess.item, "Image");
            p.AddNumberParameter("Nozzle Diameter", "Noz", "Nozzle diameter in mm.", GH_ParamAccess.item, 0.4);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddNumberParameter("Sample Length", "L", "Suggested segmentation/sample length.", GH_ParamAccess.item);
            p.AddNumberParameter("Min Flow", "Fmin", "Suggested minimum FlowScale.", GH_ParamAccess.item);
            p.AddNumberParameter("Max Flow", "Fmax", "Suggested maximum FlowScale.", GH_ParamAccess.item);
            p.AddNumberParameter("Min Width", "Wmin", "Suggested minimum LineWidth.", GH_ParamAccess.item);
            p.AddNumberParameter("Max Width", "Wmax", "Suggested maximum LineWidth.", GH_ParamAccess.item);
            p.AddNumberParameter("Min Speed", "Vmin", "Suggested minimum SpeedScale.", GH_ParamAccess.item);
            p.AddNumberParameter("Max Speed", "Vmax", "Suggested maximum SpeedScale.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable preset summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string workflow = "Image";
            double nozzle = 0.4;
            DA.GetData(0, ref workflow);
            DA.GetData(1, ref nozzle);
            // The floor keeps every length and width positive, even for zero or negative input.
            nozzle = Math.Max(0.05, nozzle);

            // A null workflow counts as Image, and matching ignores case and surrounding spaces.
            string mode = (workflow ?? "Image").Trim().ToLowerInvariant();
            // These are the Image values; with a 0.4 nozzle the sample length is 0.8 and the width
            // range is 0.34–0.58.
            double sample = nozzle * 2.0;
            double flowMin = 0.45, flowMax = 1.35;
            double widthMin = nozzle * 0.85, widthMax = nozzle * 1.45;
            double speedMin = 0.55, speedMax = 1.0;
            string label = "Image / tone mapping";

            // Any name starting with "paint", such as "Painter", takes this branch.
            if (mode.StartsWith("paint"))
            {
                sample = nozzle * 2.5; flowMin = 0.6; flowMax = 1.4; widthMin = nozzle; widthMax = nozzle * 1.6; speedMin = 0.6; speedMax = 1.0; label = "Attractor path painting";
            }
            else if (mode.StartsWith("pulse") || (mode.StartsWith("bead") && !mode.Contains("fill")))
            {
                // "bead" without "fill" lands here, while "BeadFill" falls through to the variable
                // fill branch below.
                sample = nozzle * 1.5; flowMin = 0.25; flowMax = 1.6; widthMin = nozzle * 0.8; widthMax = nozzle * 1.8; speedMin = 0.45; speedMax = 1.0; label = "Pulse / bead deposition";
            }
            else if (mode.StartsWith("non"))
            {
                // This is tested before the fill check, so a name like "nonvariable" counts as
                // nonplanar.
                sample = nozzle * 2.5; flowMin = 0.75; flowMax = 1.15; widthMin = nozzle; widthMax = nozzle * 1.25; speedMin = 0.45; speedMax = 0.8; label = "Conservative nonplanar";
            }
            else if (mode.Contains("fill") || mode.Contains("var"))
            {
                // Any name containing "fill" or "var" that no earlier branch caught lands here.
                sample = nozzle * 2.0; flowMin = 0.9; flowMax = 1.05; widthMin = nozzle * 0.75; widthMax = nozzle * 1.8; speedMin = 0.65; speedMax = 1.0; label = "Variable bead fill";
            }
            else if (mode.StartsWith("fine"))
            {
                // The sample length equals the nozzle, for example 0.4 mm, the shortest of all
                // presets.
                sample = nozzle; flowMin = 0.35; flowMax = 1.2; widthMin = nozzle * 0.75; widthMax = nozzle * 1.2; speedMin = 0.5; speedMax = 0.9; label = "Fine detail";
            }

            DA.SetData(0, sample);
            DA.SetData(1, flowMin);
            DA.SetData(2, flowMax);
            DA.SetData(3, widthMin);
            DA.SetData(4, widthMax);
            DA.SetData(5, speedMin);
            DA.SetData(6, speedMax);
            // The summary shows the chosen label and every suggested value, rounded to three
            // decimals.
            DA.SetData(7,
                $"Workflow: {label}\n" +
                $"Nozzle: {nozzle:0.###}\n" +
                $"Sample Length: {sample:0.###}\n" +
                $"Flow: {flowMin:0.###} - {flowMax:0.###}\n" +
                $"Width: {widthMin:0.###} - {widthMax:0.###}\n" +
                $"Speed: {speedMin:0.###} - {speedMax:0.###}");
        }

        public override Guid ComponentGuid => new Guid("576628E1-BD0F-4E3F-8422-D123BC4C31B1");

        protected override Bitmap Icon => IconLoader.Load("FDMMaterial.png");
    }
}
