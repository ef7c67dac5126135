/*
 * Builds a PrintingGCodeSettings for one material. It parses the material text and fills fixed
 * absolute, XY and metric defaults together with the given nozzle and layer height. It then sets
 * bed temperature, extruder temperature and fan PWM from a per-material switch. The active fan and
 * temperature values are copied from those results last, so the stream starts in the preset state.
 */
using System;
using Grasshopper.Kernel;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    /// <summary>
    /// Emits a PrintingGCodeSettings with recommended nozzle temps, bed temps,
    /// fan, flow multipliers, and volumetric limits for a given material.
    /// </summary>
    public class FDMMaterialPreset : GH_Component
    {
        public FDMMaterialPreset()
            : base("FDM Material Preset", "MatPreset",
                "Outputs a PrintingGCodeSettings with recommended temps, fan, flow, and volumetric limits for a material.",
                "TordeTro", "FDM")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Material", "Mat", "Filament material. Connect FDM Filament Material Selector or type PLA, PETG, ABS, ASA, Nylon, or TPU.", GH_ParamAccess.item, "PLA");
            p.AddNumberParameter("Nozzle Ø", "Noz", "Nozzle diameter (mm)", GH_ParamAccess.item, 0.4);
            p.AddNumberParameter("Layer Height", "LH", "Layer height (mm)", GH_ParamAccess.item, 0.2);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_GCodeSettings(), "Preset", "P", "Printing settings preset", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string matStr = "PLA";
            double noz = 0.4;
            double lh = 0.2;
            // Only an unreadable material aborts. Nozzle and layer height keep 0.4 and 0.2 when
            // unread, and neither value is range-checked.
            if (!DA.GetData(0, ref matStr)) return;
            DA.GetData(1, ref noz);
            DA.GetData(2, ref lh);

            // PLA is passed as the fallback for text that Parse does not accept.
            PrintingMaterial mat = FDMFilamentMaterials.Parse(matStr, PrintingMaterial.PLA);

            var s = new PrintingGCodeSettings
            {
                CoordMode = CoordinateMode.Absolute,
                Plane = PlaneSelection.XY,
                Unit = Units.Metric,
                NozzleDiameter = noz,
                LayerHeight = lh,
                Material = mat,
                AutoMaxVolumetric = true,
                NozzleRefDiameter = 0.4,
                NozzleFlowExponent = 1.0,
                TempGainPerDeg = 0.01,
                FlowMultiplier = 1.0,
                UseRelativeExtrusion = false
            };

            // Materials without a case here leave BedTemp, ExtruderTemp and DefaultFanPwm
            // untouched. Fan values use a 0–255 PWM scale: 255 is full fan, 153 is 60%, and 0
            // turns the fan off for ABS and ASA.
            switch (mat)
            {
                case PrintingMaterial.PLA:
                    s.BedTemp = 60;  s.ExtruderTemp = 205; s.DefaultFanPwm = 255; break;
                case PrintingMaterial.PETG:
                    s.BedTemp = 80;  s.ExtruderTemp = 240; s.DefaultFanPwm = 153; break;
                case PrintingMaterial.ABS:
                case PrintingMaterial.ASA:
                    s.BedTemp = 100; s.ExtruderTemp = 245; s.DefaultFanPwm = 0; break;
                case PrintingMaterial.Nylon:
                    s.BedTemp = 70;  s.ExtruderTemp = 255; s.DefaultFanPwm = 64;  break;
                case PrintingMaterial.TPU:
                    s.BedTemp = 50;  s.ExtruderTemp = 225; s.DefaultFanPwm = 96;  break;
            }
            // These copies must follow the switch; copying earlier would capture the pre-switch
            // values.
            s.ActiveFanPwm = s.DefaultFanPwm;
            s.ActiveExtruderTemp = s.ExtruderTemp;

            // The settings are wrapped in GH_GCodeSettings to match the Param_GCodeSettings
            // output.
            DA.SetData(0, new GH_GCodeSettings(s));
        }

        public override Guid ComponentGuid => new Guid("E2D7F6C2-8E61-4B8C-9B13-3664B7D0B1A2");
        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("FDMMaterial.png");
    }
}
