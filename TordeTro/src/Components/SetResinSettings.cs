/*
 * Gathers twenty-two print parameters from the component inputs and packs them into one
 * ResinPrintingSettings object, which is emitted wrapped in GH_ResinSettings through the single
 * output. The inputs fall into three groups: mask geometry, layer exposure and motion timing, and
 * output file naming. SolveInstance reads them by position, in the same order that
 * RegisterInputParams declares them. Nothing is derived here; each input value is copied straight
 * onto its matching settings property.
 */
using System;
using Grasshopper.Kernel;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class SetResinSettings : GH_Component
    {
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C8F1881C-1D5A-4D28-9B8E-6B9E61E986AA");

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("ResinJug.png");

        public SetResinSettings()
            : base("Set Resin Settings", "SetResin", "Creates ResinPrintingSettings for slicing and Z-motion writing.", "TordeTro", "Resin") { }

        /// <summary>
        /// Declaration order fixes the indices 0 to 21 that SolveInstance reads, so inserting or
        /// reordering a parameter here shifts every later index there. With the defaults, 120 mm
        /// over 2560 pixels and 68 mm over 1440 pixels both come to about 0.047 mm per pixel.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddNumberParameter("Build Size X", "BX", "Build size X (mm)", GH_ParamAccess.item, 120.0);
            p.AddNumberParameter("Build Size Y", "BY", "Build size Y (mm)", GH_ParamAccess.item, 68.0);
            p.AddIntegerParameter("Resolution X", "RX", "Pixels X", GH_ParamAccess.item, 2560);
            p.AddIntegerParameter("Resolution Y", "RY", "Pixels Y", GH_ParamAccess.item, 1440);
            p.AddNumberParameter("Origin X", "OX", "Origin X (mm)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Origin Y", "OY", "Origin Y (mm)", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Mirror X", "MX", "Mirror mask horizontally", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Mirror Y", "MY", "Mirror mask vertically", GH_ParamAccess.item, false);

            p.AddNumberParameter("Layer Height", "dz", "Layer height (mm)", GH_ParamAccess.item, 0.05);
            p.AddIntegerParameter("Bottom Layers", "BL", "Number of bottom layers", GH_ParamAccess.item, 6);
            p.AddNumberParameter("Bottom Exposure", "BExp", "Bottom exposure (s)", GH_ParamAccess.item, 25.0);
            p.AddNumberParameter("Exposure", "Exp", "Normal exposure (s)", GH_ParamAccess.item, 2.0);
            p.AddIntegerParameter("Wait Before Expose", "WB", "Wait before exposure (ms)", GH_ParamAccess.item, 500);
            p.AddIntegerParameter("Wait After Peel", "WA", "Wait after peel (ms)", GH_ParamAccess.item, 1000);
            p.AddIntegerParameter("Light Off Delay", "LOD", "Light-off delay after exposure (ms)", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Lift Distance", "Lift", "Peel lift distance (mm)", GH_ParamAccess.item, 6.0);
            p.AddNumberParameter("Lift Speed", "LSpd", "Lift speed (mm/min)", GH_ParamAccess.item, 120.0);
            p.AddNumberParameter("Retract Speed", "RSpd", "Lower/retract speed (mm/min)", GH_ParamAccess.item, 150.0);

            p.AddTextParameter("Output Folder", "Out", "Output folder for images and gcode", GH_ParamAccess.item, "resin_output");
            // In .NET composite formatting, {0:D6} zero-pads an integer to six digits, so with
            // this default the value 42 becomes L000042.png.
            p.AddTextParameter("Image Pattern", "Pat", "Image filename pattern (use {0:D6})", GH_ParamAccess.item, "L{0:D6}.png");
            p.AddTextParameter("Gcode File", "GCode", "G-code filename", GH_ParamAccess.item, "job.gcode");
            p.AddIntegerParameter("Supersample", "SS", "Supersample factor: 1, 2, or 4", GH_ParamAccess.item, 1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new Param_ResinSettings(), "Resin Settings", "Set", "Resin settings", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var s = new ResinPrintingSettings();
            // These locals repeat the registered defaults. The GetData return values below are
            // ignored, and a failed read leaves its local unchanged, so these values apply only
            // when a read fails. When you edit one set of defaults, edit both.
            double bx = 120.0, by = 68.0, dz = 0.05, bexp = 25.0, exp = 2.0, lift = 6.0, lspd = 120.0, rspd = 150.0;
            int resx = 2560, resy = 1440, bl = 6, wb = 500, wa = 1000, ss = 1, lod = 0;
            double ox = 0.0, oy = 0.0;
            bool mx = false, my = false;

            DA.GetData(0, ref bx);
            DA.GetData(1, ref by);
            DA.GetData(2, ref resx);
            DA.GetData(3, ref resy);
            DA.GetData(4, ref ox);
            DA.GetData(5, ref oy);
            DA.GetData(6, ref mx);
            DA.GetData(7, ref my);

            DA.GetData(8, ref dz);
            DA.GetData(9, ref bl);
            DA.GetData(10, ref bexp);
            DA.GetData(11, ref exp);
            DA.GetData(12, ref wb);
            DA.GetData(13, ref wa);
            DA.GetData(14, ref lod);
            DA.GetData(15, ref lift);
            DA.GetData(16, ref lspd);
            DA.GetData(17, ref rspd);

            // The text inputs follow the same rule: a failed read leaves each string at the value
            // declared here.
            string outFolder = "resin_output", pattern = "L{0:D6}.png", gcode = "job.gcode";
            DA.GetData(18, ref outFolder);
            DA.GetData(19, ref pattern);
            DA.GetData(20, ref gcode);
            DA.GetData(21, ref ss);

            // Each property receives its input unchanged, so units follow the input descriptions:
            // millimetres for sizes and distances, seconds for exposures, milliseconds for waits
            // and delays, and mm/min for speeds.
            s.BuildSizeX = bx;
            s.BuildSizeY = by;
            s.ResolutionX = resx;
            s.ResolutionY = resy;
            s.OriginX = ox;
            s.OriginY = oy;
            s.MirrorX = mx;
            s.MirrorY = my;

            s.LayerHeight = dz;
            s.BottomLayers = bl;
            s.BottomExposureSec = bexp;
            s.ExposureSec = exp;
            s.WaitBeforeExposeMs = wb;
            s.WaitAfterPeelMs = wa;
            s.LightOffDelayMs = lod;
            s.LiftDistance = lift;
            s.LiftSpeed = lspd;
            s.RetractSpeed = rspd;

            s.OutputFolder = outFolder;
            s.ImagePattern = pattern;
            s.JobGcodeFile = gcode;
            s.Supersample = ss;

            // Each solve builds and emits a fresh settings object rather than updating an earlier
            // one.
            DA.SetData(0, new GH_ResinSettings(s));
        }
    }
}
