/*
 * Computes a hotwire feed rate for a named foam. The feed starts from the material's reference
 * feed, which is scaled down for thickness and a density factor. It is then optionally capped by
 * the feed that the available heated power can sustain. Material data comes from
 * HotwireMaterialLibrary; thickness input and feed output are in mm or inches according to the
 * Metric flag.
 */
using Grasshopper.Kernel;
using System;
using Newtonsoft.Json;
using Grasshopper.Kernel.Special;
using System.Linq;
using TordeTro.Helpers;
using TordeTro;

namespace TordeTro
{
    /// <summary>
    /// Grasshopper component with a single output: the feed rate, rounded to two decimals.
    /// </summary>
    public class HotwireFeedRate : GH_Component
    {
        public HotwireFeedRate()
            : base("Hotwire Feed Rate", "HW Feed",
                "Calculates hotwire feed rate from material presets, foam thickness, and optional available power.",
                "TordeTro", "Hotwire")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Foam Type", "FT", "Type of foam for CNC hotwire foam cutting.", GH_ParamAccess.item);
            // Interpreted as millimetres or inches according to the Metric input.
            pManager.AddNumberParameter("Foam Thickness", "TH", "Thickness of foam in millimeters or inches.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Metric", "M", "True for metric input and output. False for inches.", GH_ParamAccess.item, true);
            // Divides the feed, so 2 halves it; zero or negative values are rejected in
            // SolveInstance.
            pManager.AddNumberParameter("Density Adjustment Factor", "DAF", "Optional density adjustment factor. Values above 1 slow the feed.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Available Power (W)", "Pavail", "Optional available heated power in watts.", GH_ParamAccess.item, 0.0);
            pManager[pManager.ParamCount - 1].Optional = true;
            // An explicit positive value overrides the material's stored energyPerMM.
            pManager.AddNumberParameter("Energy per mm", "E'", "Optional material energy requirement in J/mm. If omitted, the material preset is used.", GH_ParamAccess.item, 0.0);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Feed Rate", "FR", "Calculated feed rate in mm/min or in/min.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string foamType = string.Empty;
            double foamThicknessInput = 0.0;
            bool isMetric = true;
            double densityAdjustment = 1.0;
            double availablePowerW = 0.0;
            double energyPerMM = 0.0;

            // The first four inputs are required, and a missing one ends the run with no output
            // set.
            if (!DA.GetData(0, ref foamType)) return;
            if (!DA.GetData(1, ref foamThicknessInput)) return;
            if (!DA.GetData(2, ref isMetric)) return;
            if (!DA.GetData(3, ref densityAdjustment)) return;
            // Optional inputs stay at 0 when unset, and 0 means the input is not used.
            DA.GetData(4, ref availablePowerW);
            DA.GetData(5, ref energyPerMM);

            if (string.IsNullOrWhiteSpace(foamType))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Foam Type is empty.");
                return;
            }

            if (foamThicknessInput <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Foam Thickness must be greater than zero.");
                return;
            }

            if (densityAdjustment <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Density Adjustment Factor must be greater than zero.");
                return;
            }

            // Errors from the material library are passed on unchanged as the component's error
            // message.
            if (!HotwireMaterialLibrary.TryLoad(out HotwireMaterialsConfig cfg, out string error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            HotwireMaterial material = HotwireMaterialLibrary.FindMaterial(cfg, foamType);
            if (material == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Foam type '{foamType}' was not found in hotwire_materials.json.");
                return;
            }

            // Thickness is converted to inches for the scaling: 50.8 mm becomes 2 in.
            double foamThicknessInInches = isMetric ? foamThicknessInput / 25.4 : foamThicknessInput;
            // Clamped at 1 inch, so thinner foam never runs faster than the reference feed. For
            // example, 10 mm is about 0.39 in and is treated as 1.
            double safeThickness = Math.Max(1.0, foamThicknessInInches);
            double referenceFeedMmPerMin = HotwireMaterialLibrary.GetBaseFeedRateMmPerMin(material);

            // Reference base feed is inverse-scaled with thickness and density.
            double feedMmPerMin = referenceFeedMmPerMin / safeThickness / densityAdjustment;
            // Thickness and factor are already positive, so only a non-positive reference feed can
            // fail this check.
            if (feedMmPerMin <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Material base feed rate must be greater than zero.");
                return;
            }

            if (energyPerMM <= 0.0 && material.energyPerMM > 0.0)
            {
                energyPerMM = material.energyPerMM;
            }

            // The power cap can only lower the feed, never raise it above the thickness-scaled
            // value.
            if (availablePowerW > 0.0 && energyPerMM > 0.0)
            {
                double powerLimitedFeed = HotwireElectricalModel.ComputePowerLimitedFeedMmPerMin(availablePowerW, energyPerMM);
                feedMmPerMin = Math.Min(feedMmPerMin, powerLimitedFeed);
            }
            else if (availablePowerW > 0.0 && energyPerMM <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Available Power was supplied, but energy per mm is missing so no power-based feed cap was applied.");
            }

            // Inch output divides by 25.4, so 320 mm/min becomes about 12.6 in/min.
            double output = isMetric ? feedMmPerMin : feedMmPerMin / 25.4;
            DA.SetData(0, Math.Round(output, 2));
        }

        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("HotWireFeed.png");

        public override Guid ComponentGuid => new Guid("99afb5e6-354a-4b39-8d27-b5c00480270a");
    }
}
