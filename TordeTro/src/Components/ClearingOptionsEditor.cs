/*
 * Packs eight numeric inputs into a ClearingOptions value and wraps it as GH_ClearingOptions so
 * other milling components can take it through a Clearing Options input. Every input has a
 * registered default, and only the mode is range-limited; the other values are copied as given.
 */
using System;
using Grasshopper.Kernel;
using TordeTro.Parameters;

namespace TordeTro.Components
{
    public class ClearingOptionsEditor : GH_Component
    {
        public ClearingOptionsEditor()
            : base("Clearing Options Editor", "ClearOpts",
                "Create and edit ClearingOptions for milling components. Plug into inputs expecting 'Clearing Options'.",
                "TordeTro", "Parameters")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddIntegerParameter("Mode", "M", "0=Trochoidal, 1=ConstEngagement, 2=Peck", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Step Down", "SD", "Step down per layer (Z)", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Step Over", "SO", "Radial stepover (fraction or units)", GH_ParamAccess.item, 0.4);
            p.AddNumberParameter("Troch Radius", "TR", "Trochoidal radius (units)", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Troch Advance", "TA", "Trochoidal advance per loop (units)", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Target Engagement", "TE", "Constant engagement target (0..1)", GH_ParamAccess.item, 0.35);
            p.AddNumberParameter("Peck Depth", "PD", "Peck step (Z)", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Retract Clearance", "RC", "Retract clearance (Z)", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddParameter(new Param_ClearingOptions(), "Options", "Opt", "ClearingOptions value", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These local defaults match the registered defaults and apply if a fetch fails.
            int mode = 0; double stepDown = 1.0; double stepOver = 0.4; double troRadius = 1.0; double troAdvance = 0.5; double targetEng = 0.35; double peck = 2.0; double retract = 1.0;
            DA.GetData(0, ref mode);
            DA.GetData(1, ref stepDown);
            DA.GetData(2, ref stepOver);
            DA.GetData(3, ref troRadius);
            DA.GetData(4, ref troAdvance);
            DA.GetData(5, ref targetEng);
            DA.GetData(6, ref peck);
            DA.GetData(7, ref retract);

            var opt = new ClearingOptions
            {
                Mode = (ClearingMode)Math.Max(0, Math.Min(2, mode)),
                StepDown = stepDown,
                StepOver = stepOver,
                TrochRadius = troRadius,
                TrochAdvance = troAdvance,
                TargetEngagement = targetEng,
                PeckDepth = peck,
                RetractClearance = retract
            };

            // The value goes out wrapped in GH_ClearingOptions, the goo type Param_ClearingOptions
            // carries.
            DA.SetData(0, new GH_ClearingOptions(opt));
        }

        public override Guid ComponentGuid => new Guid("4F1D79B3-E2F7-4B6D-9A7C-9F1A6F3C2C55");

        protected override System.Drawing.Bitmap Icon => null;
    }
}
