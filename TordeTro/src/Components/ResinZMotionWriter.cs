/*
 * Writes a Z-only G-code file for a resin job and outputs its path. For each layer from L0 to L1
 * it moves the platform to the top of that layer at the retract speed. It then dwells for the
 * exposure time and lifts by the lift distance at the lift speed, with optional millisecond waits
 * in between. Bottom layers use their own exposure time. Every number written comes from the resin
 * settings.
 */
using System;
using System.IO;
using Grasshopper.Kernel;

namespace TordeTro.Components
{
    public class ResinZMotionWriter : GH_Component
    {
        public ResinZMotionWriter() : base(
            "Resin Z Motion Writer",
            "ResinZ",
            "Writes a generic Z-only G-code file for resin jobs (lift/peel/retract + exposure waits).",
            "TordeTro", "Resin")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddParameter(new Param_ResinSettings(), "Resin Settings", "Set", "Resin printing job settings", GH_ParamAccess.item);
            p.AddIntegerParameter("Start Layer", "L0", "Start layer index (0-based)", GH_ParamAccess.item, 0);
            // End Layer has no automatic value here, so with both defaults at 0 exactly one layer
            // is written.
            p.AddIntegerParameter("End Layer", "L1", "End layer index (inclusive)", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddTextParameter("GCode Path", "Path", "Path to the written G-code file", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_ResinSettings? setWrap = null;
            int L0 = 0, L1 = 0;
            if (!DA.GetData(0, ref setWrap)) return;
            DA.GetData(1, ref L0);
            DA.GetData(2, ref L1);

            var set = setWrap?.Value; // underlying resin settings
            if (set is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Missing resin settings");
                return;
            }

            Directory.CreateDirectory(set.OutputFolder);
            // The file name from the settings is joined to the output folder, and the writer below
            // overwrites any existing file.
            string path = Path.Combine(set.OutputFolder, set.JobGcodeFile);

            using var sw = new StreamWriter(path);
            sw.WriteLine("%; Resin Z Motion");
            sw.WriteLine("G21"); // mm
            sw.WriteLine("G90"); // absolute

            double z = 0.0;
            for (int i = L0; i <= L1; i++)
            {
                // decide exposure seconds
                double sec = (i < set.BottomLayers) ? set.BottomExposureSec : set.ExposureSec;

                // Indices below BottomLayers count as bottom layers, so with BottomLayers = 5,
                // layers 0 to 4 use BottomExposureSec.
                sw.WriteLine($"; Layer {i}");
                // Move to next Z (absolute top-of-layer position)
                z = (i + 1) * set.LayerHeight;
                // Z depends only on the index, not on L0: at 0.05 mm layers, layer 2 goes to 0.15
                // mm. Invariant formatting keeps a dot as the decimal separator and at most three
                // decimals.
                sw.WriteLine(FormattableString.Invariant($"G1 Z{z:0.###} F{set.RetractSpeed:0.###}"));

                if (set.WaitBeforeExposeMs > 0)
                    sw.WriteLine($"G4 P{set.WaitBeforeExposeMs}");

                // Placeholder for exposure wait; real controllers implement light control via M-codes/IO
                sw.WriteLine(FormattableString.Invariant($"; EXPOSE {sec:0.###} s"));
                // G4 P takes milliseconds, so 2.5 s becomes P2500. An exposure that rounds to 0 ms
                // writes no dwell.
                int dwell = (int)Math.Round(sec * 1000.0);
                if (dwell > 0) sw.WriteLine($"G4 P{dwell}");

                if (set.LightOffDelayMs > 0)
                    sw.WriteLine($"G4 P{set.LightOffDelayMs}");

                // Peel lift
                double liftZ = z + set.LiftDistance;
                // The lift is measured from this layer's height, for example 0.15 + 5 = 5.15 mm.
                // The next layer's G1 then moves back down to its own height.
                sw.WriteLine(FormattableString.Invariant($"G1 Z{liftZ:0.###} F{set.LiftSpeed:0.###}"));

                if (set.WaitAfterPeelMs > 0)
                    sw.WriteLine($"G4 P{set.WaitAfterPeelMs}");
            }

            // The end code and the closing % follow the last layer. The using declaration flushes
            // and closes the file when SolveInstance returns.
            sw.WriteLine("M30");
            sw.WriteLine("%");

            DA.SetData(0, path);
        }

        public override Guid ComponentGuid => new Guid("7A31A3C4-2D9F-4C7E-8D8A-6C2F6E6AF7C2");
        protected override System.Drawing.Bitmap Icon => global::TordeTro.Helpers.IconLoader.Load("Ladder.png");
    }
}
