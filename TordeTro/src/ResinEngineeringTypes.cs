/*
 * Holds printer, exposure, motion and output settings for resin printing and lets Grasshopper
 * carry them between components. ResinPrintingSettings is a plain settings bag with defaults and
 * two derived pixel sizes. GH_ResinSettings wraps one instance as Grasshopper data, and
 * Param_ResinSettings is the parameter that stores and passes those wrappers, filling in default
 * settings when a value is set from its menu.
 */
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;

namespace TordeTro
{
    /// Printer/job parameters for resin 3D printing.
    public class ResinPrintingSettings
    {
        // Printer / optics
        public double BuildSizeX { get; set; } = 120.0; // mm
        public double BuildSizeY { get; set; } = 68.0;  // mm
        public int ResolutionX { get; set; } = 2560;    // px
        public int ResolutionY { get; set; } = 1440;    // px
        public double OriginX { get; set; } = 0.0;      // mm
        public double OriginY { get; set; } = 0.0;      // mm
        public bool MirrorX { get; set; } = false;
        public bool MirrorY { get; set; } = false;

        // Layers / exposure
        public double LayerHeight { get; set; } = 0.05;     // mm
        public int BottomLayers { get; set; } = 6;
        public double BottomExposureSec { get; set; } = 25.0;
        public double ExposureSec { get; set; } = 2.0;
        public int WaitBeforeExposeMs { get; set; } = 500;
        public int WaitAfterPeelMs { get; set; } = 1000;
        public int LightOffDelayMs { get; set; } = 0;

        // Motion / lift
        public double LiftDistance { get; set; } = 6.0;   // mm
        public double LiftSpeed { get; set; } = 120.0; // mm/min
        public double RetractSpeed { get; set; } = 150.0; // mm/min

        // Output
        public string OutputFolder { get; set; } = "resin_output";
        /// <summary>
        /// Format pattern for layer image names: layer 12 gives L000012.png.
        /// </summary>
        public string ImagePattern { get; set; } = "L{0:D6}.png";
        public string JobGcodeFile { get; set; } = "job.gcode";

        // Misc
        public int Supersample { get; set; } = 1;

        /// <summary>
        /// Millimetres per pixel, returning 0 for a zero or negative resolution. With the defaults,
        /// 120 / 2560 = 0.046875.
        /// </summary>
        public double PixelSizeX => ResolutionX > 0 ? BuildSizeX / ResolutionX : 0.0;
        /// <summary>
        /// With the defaults, 68 / 1440 is about 0.0472; since this can differ from the X value,
        /// pixels need not be square.
        /// </summary>
        public double PixelSizeY => ResolutionY > 0 ? BuildSizeY / ResolutionY : 0.0;
    }

    /// Goo wrapper for ResinPrintingSettings.
    public class GH_ResinSettings : GH_Goo<ResinPrintingSettings>
    {
        /// <summary>
        /// A wrapper with a null Value is invalid and prints as having no settings.
        /// </summary>
        public GH_ResinSettings() : this(null) { }
        public GH_ResinSettings(ResinPrintingSettings v) { Value = v; }

        /// <summary>
        /// The new wrapper holds the same settings object, not a copy, so edits through either
        /// wrapper show in both.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_ResinSettings(Value);
        public override bool IsValid => Value != null;
        public override string TypeName => "ResinSettings";
        public override string TypeDescription => "Resin printing job settings";

        public override string ToString()
        {
            if (Value == null) return "No Resin Settings";
            // With the defaults this prints 2560x1440 px, 120x68 mm, dz=0.05 mm.
            return $"{Value.ResolutionX}x{Value.ResolutionY} px, {Value.BuildSizeX:0.##}x{Value.BuildSizeY:0.##} mm, dz={Value.LayerHeight:0.###} mm";
        }
    }

    /// Grasshopper param for ResinPrintingSettings.
    public class Param_ResinSettings : GH_PersistentParam<GH_ResinSettings>
    {
        public Param_ResinSettings()
            : base("Resin Settings", "Resin", "Resin printing job settings", "TordeTro", "Resin") { }

        /// <summary>
        /// No prompt is shown: setting one value stores a fresh default settings object, and
        /// Prompt_Plural does the same with a one-item list.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_ResinSettings value)
        {
            value = new GH_ResinSettings(new ResinPrintingSettings());
            return GH_GetterResult.success;
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_ResinSettings> values)
        {
            values = new List<GH_ResinSettings> { new GH_ResinSettings(new ResinPrintingSettings()) };
            return GH_GetterResult.success;
        }
        /// <summary>
        /// Grasshopper finds this parameter type in saved files by this identifier, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B5C7A2E7-5E1D-45C6-9E6A-16A369D2E3B1");
        protected override Bitmap Icon => Helpers.IconLoader.Load("ResinParamIcon.png");
    }
}
