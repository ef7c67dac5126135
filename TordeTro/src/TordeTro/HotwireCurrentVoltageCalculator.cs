/*
 * Grasshopper component that works out the current and voltage needed to drive a foam-cutting hot
 * wire. It reads four required inputs and ten optional ones, and loads the foam profiles through
 * HotwireMaterialLibrary. It then finds the requested foam, converts both lengths to millimetres,
 * packs everything into HotwireElectricalInputs and hands it to HotwireElectricalModel.Evaluate.
 * The model's warnings and errors are passed on as runtime messages, and on success its nine
 * result values are written to the outputs. The profile library must load before the foam lookup,
 * and any failure stops the solve before an output is set.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;

namespace TordeTro
{
    /// <summary>
    /// CNC hotwire foam-cutting calculator.
    ///
    /// The user supplies the material being cut (foam type), wire gauge, heated
    /// length and the PSU constraints. The component calculates the electrical
    /// current and voltage required for the cut as well as the heated-wire
    /// resistance at the modeled target temperature.
    /// </summary>
    public class HotwireCurrentVoltageCalculator : GH_Component
    {
        /// <summary>
        /// The last two base arguments place the component under the TordeTro tab in the Hotwire
        /// group.
        /// </summary>
        public HotwireCurrentVoltageCalculator()
            : base(
                "Hotwire Current & Voltage Calculator",
                "HW CV Calc",
                "Calculates hotwire current and voltage from material energy, target wire temperature, wire resistance, and PSU limits.",
                "TordeTro",
                "Hotwire")
        {
        }

        /// <summary>
        /// SolveInstance reads every input by its full name, so renaming a parameter here without
        /// changing the matching GetData string silently leaves that value at its local default.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Foam Type, Wire Gauge, Heated Length and Metric are never marked optional, so the
            // solve only proceeds once all four have data.
            pManager.AddTextParameter(
                "Foam Type",
                "FT",
                "Type of foam for CNC hotwire foam cutting.",
                GH_ParamAccess.item);

            pManager.AddIntegerParameter(
                "Wire Gauge",
                "WG",
                "Gauge of the hotwire.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Heated Length",
                "HL",
                "Length of the heated span in millimeters or inches.",
                GH_ParamAccess.item);

            pManager.AddBooleanParameter(
                "Metric",
                "M",
                "True when Heated Length and Lead Length are provided in millimeters. False uses inches.",
                GH_ParamAccess.item,
                true);

            pManager.AddTextParameter(
                "Wire Material",
                "WM",
                "Wire material, typically Nichrome or Kanthal.",
                GH_ParamAccess.item,
                "Nichrome");
            // ParamCount - 1 always points at the parameter just added, so this line stays correct
            // if inputs are inserted above it.
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddNumberParameter(
                "Ambient Temp C",
                "Tamb",
                "Ambient temperature in degrees Celsius.",
                GH_ParamAccess.item,
                20.0);
            pManager[pManager.ParamCount - 1].Optional = true;

            // The zero sentinel is not interpreted here; SolveInstance forwards the raw value
            // unchanged in TemperatureCoefficientOverride.
            pManager.AddNumberParameter(
                "TCR Override",
                "alpha",
                "Optional temperature coefficient override in 1/°C. Use 0 to use the selected wire material default.",
                GH_ParamAccess.item,
                0.0);
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddNumberParameter(
                "PSU Vmax",
                "Vmax",
                "Power supply max voltage in volts. Use 0 to skip the voltage-limit check.",
                GH_ParamAccess.item,
                24.0);
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddNumberParameter(
                "PSU Imax",
                "Imax",
                "Power supply max current in amps. Use 0 to skip the current-limit check.",
                GH_ParamAccess.item,
                20.0);
            pManager[pManager.ParamCount - 1].Optional = true;

            // Lead Length follows the same Metric flag as Heated Length and is scaled by the same
            // 25.4 factor.
            pManager.AddNumberParameter(
                "Lead Length",
                "LL",
                "Total non-cutting lead length in the same units as Heated Length.",
                GH_ParamAccess.item,
                0.0);
            pManager[pManager.ParamCount - 1].Optional = true;

            // Only lengths are unit-converted; resistivity is forwarded in Ω·m whatever the Metric
            // flag says.
            pManager.AddNumberParameter(
                "Lead Resistivity",
                "rhoL",
                "Lead resistivity in Ω·m. Copper is about 1.68e-8.",
                GH_ParamAccess.item,
                1.68e-8);
            pManager[pManager.ParamCount - 1].Optional = true;

            // Feed is always read as mm/min, independent of the Metric flag.
            pManager.AddNumberParameter(
                "Planned Feed",
                "F",
                "Optional planned feed in mm/min. Use 0 to fall back to the material base feed.",
                GH_ParamAccess.item,
                0.0);
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddIntegerParameter(
                "Lead Gauge",
                "LG",
                "Optional lead wire gauge. Use 0 to assume the same gauge as the hot wire.",
                GH_ParamAccess.item,
                0);
            pManager[pManager.ParamCount - 1].Optional = true;

            pManager.AddNumberParameter(
                "Lead Resistance Override",
                "Rlead",
                "Optional total lead resistance override in ohms. Use 0 to calculate from lead length and gauge.",
                GH_ParamAccess.item,
                0.0);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        /// <summary>
        /// SolveInstance writes these by name, and on any error it returns before writing, so all
        /// outputs stay empty rather than partly filled.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Current",
                "I",
                "Calculated current in amperes required for the material and planned feed.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Voltage",
                "V",
                "Calculated voltage in volts required for the wire and lead resistance.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Heated Resistance",
                "Rhot",
                "Heated span resistance at the modeled target temperature in ohms.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Total Resistance",
                "Rtot",
                "Total resistance including leads in ohms.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Power (Heated)",
                "P",
                "Heated span power in watts required by the material/feed model.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Power per meter",
                "P/L",
                "Heated span power density in watts per meter.",
                GH_ParamAccess.item);

            pManager.AddBooleanParameter(
                "Within PSU",
                "PSU_OK",
                "True when the required current/voltage fits within the PSU limits.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Suggested I",
                "Isug",
                "Suggested current in amps after PSU limiting.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter(
                "Suggested V",
                "Vsug",
                "Voltage in volts at the suggested current.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // These locals mirror the registered defaults, so an optional input whose GetData
            // fails still has a sensible value.
            string foamType = string.Empty;
            int wireGauge = 0;
            double heatedLength = 0.0;
            bool metric = true;
            string wireMaterialName = "Nichrome";
            double ambientTempC = 20.0;
            double tcrOverride = 0.0;
            double psuMaxVoltage = 24.0;
            double psuMaxCurrent = 20.0;
            double leadLength = 0.0;
            double leadResistivity = 1.68e-8;
            double plannedFeedRate = 0.0;
            int leadGauge = 0;
            double leadResistanceOverride = 0.0;

            // A missing required input ends the solve here with no message of the component's own.
            if (!DA.GetData("Foam Type", ref foamType)) return;
            if (!DA.GetData("Wire Gauge", ref wireGauge)) return;
            if (!DA.GetData("Heated Length", ref heatedLength)) return;
            if (!DA.GetData("Metric", ref metric)) return;

            // Return values are ignored on purpose: an optional input that yields nothing keeps
            // the default set above.
            DA.GetData("Wire Material", ref wireMaterialName);
            DA.GetData("Ambient Temp C", ref ambientTempC);
            DA.GetData("TCR Override", ref tcrOverride);
            DA.GetData("PSU Vmax", ref psuMaxVoltage);
            DA.GetData("PSU Imax", ref psuMaxCurrent);
            DA.GetData("Lead Length", ref leadLength);
            DA.GetData("Lead Resistivity", ref leadResistivity);
            DA.GetData("Planned Feed", ref plannedFeedRate);
            DA.GetData("Lead Gauge", ref leadGauge);
            DA.GetData("Lead Resistance Override", ref leadResistanceOverride);

            // An empty or whitespace-only text input still passes GetData, so it is rejected here
            // before the material file is read.
            if (string.IsNullOrWhiteSpace(foamType))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Foam Type is empty.");
                return;
            }

            // Load the foam-cutting profiles from the hotwire_materials.json library.
            HotwireMaterialsConfig matConfig;
            string configError;
            // The library is loaded on every solve of this component, and TryLoad's error text is
            // shown to the user as it is.
            if (!HotwireMaterialLibrary.TryLoad(out matConfig, out configError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, configError);
                return;
            }

            // Matching rules for the foam name belong to FindMaterial; a null result means no
            // profile matched.
            HotwireMaterial material = HotwireMaterialLibrary.FindMaterial(matConfig, foamType);
            if (material == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Foam type '{foamType}' was not found in hotwire_materials.json.");
                return;
            }

            // Normalise to mm for the wire model (the electrical helper works in mm).
            double heatedLengthMm = metric ? heatedLength : heatedLength * 25.4;
            // Example: with Metric false, 36 in heated and 10 in of lead become 914.4 mm and 254
            // mm.
            double leadLengthMm = metric ? leadLength : leadLength * 25.4;

            // The field names carry the units the model expects: lengths in mm, feed in mm/min,
            // resistance in ohms.
            var inputs = new HotwireElectricalInputs
            {
                Material = material,
                WireGauge = wireGauge,
                HeatedLengthMm = heatedLengthMm,
                WireMaterialName = wireMaterialName,
                AmbientTemperatureC = ambientTempC,
                TemperatureCoefficientOverride = tcrOverride,
                PsuMaxVoltage = psuMaxVoltage,
                PsuMaxCurrent = psuMaxCurrent,
                LeadLengthMm = leadLengthMm,
                LeadResistivity = leadResistivity,
                PlannedFeedRateMmPerMin = plannedFeedRate,
                LeadGauge = leadGauge,
                LeadResistanceOverrideOhms = leadResistanceOverride
            };

            HotwireElectricalResult result = HotwireElectricalModel.Evaluate(inputs);

            // Warnings are reported before Success is checked, so they still appear when the
            // evaluation fails.
            foreach (var warning in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);

            // Returning before any SetData keeps a failed evaluation from leaving stale or partial
            // outputs.
            if (!result.Success)
            {
                foreach (var error in result.Errors)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            // Output names must match those registered in RegisterOutputParams exactly.
            DA.SetData("Current", result.CurrentA);
            DA.SetData("Voltage", result.VoltageV);
            DA.SetData("Heated Resistance", result.HeatedResistanceOhms);
            DA.SetData("Total Resistance", result.TotalResistanceOhms);
            DA.SetData("Power (Heated)", result.HeatedPowerW);
            DA.SetData("Power per meter", result.PowerPerMeterW);
            DA.SetData("Within PSU", result.WithinPsuLimits);
            DA.SetData("Suggested I", result.SuggestedCurrentA);
            DA.SetData("Suggested V", result.SuggestedVoltageV);
        }

        /// <summary>
        /// The icon comes through the shared IconLoader helper by file name.
        /// </summary>
        protected override Bitmap Icon => IconLoader.Load("HotWireCalc.png");

        /// <summary>
        /// Grasshopper identifies saved instances of the component by this GUID, so changing it
        /// breaks existing definitions that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9bdeb9e8-60d6-4c0c-bd5f-97e64a7b7617");
    }
}
