/*
 * Turns each guide curve into a polyline that oscillates sideways, and optionally vertically,
 * around it. Samples are spaced evenly by arc length. At each sample the tangent is flattened to
 * XY to give a horizontal side direction, and PatternValue maps the distance travelled, in
 * wavelengths plus phase, to a factor between -1 and 1. One factor drives both the side offset and
 * the Z offset. Each result carries the guide's metadata plus the pattern settings, and a text
 * summary reports counts and settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMWobblePath : GH_Component
    {
        public FDMWobblePath()
            : base("FDM Wobble Path", "FDMWobble", "Transforms guide curves into decorative sinusoidal, triangle, scallop, or noise-like deposition movements.", "TordeTro", "FDM") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Guide Curves", "G", "Curves that guide the patterned deposition path.", GH_ParamAccess.list);
            p.AddNumberParameter("Amplitude", "Amp", "Side-to-side movement amplitude.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Wavelength", "Wave", "Pattern wavelength along the guide curve.", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Sample Step", "Step", "Maximum distance between output path samples.", GH_ParamAccess.item, 0.5);
            p.AddTextParameter("Pattern", "P", "Pattern: Sine, Triangle, Scallop, or Noise.", GH_ParamAccess.item, "Sine");
            p.AddNumberParameter("Phase", "Ph", "Pattern phase in degrees.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Z Amplitude", "ZA", "Optional vertical pattern amplitude.", GH_ParamAccess.item, 0.0);
            p.AddIntegerParameter("Seed", "Seed", "Seed used by the Noise pattern.", GH_ParamAccess.item, 1);
            p.AddBooleanParameter("Clamp To Guide Z", "ClampZ", "When true, vertical wobble is not allowed to drop below the source guide curve's sampled Z. Useful for build plate and prior-layer paths.", GH_ParamAccess.item, false);
            p[p.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Wobble Paths", "W", "Patterned FDM paths.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable patterned movement summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var guides = new List<Curve>();
            double amplitude = 1.0;
            double wavelength = 5.0;
            double step = 0.5;
            string pattern = "Sine";
            double phaseDegrees = 0.0;
            double zAmplitude = 0.0;
            int seed = 1;
            bool clampToGuideZ = false;

            // Without a readable guide list the method returns before setting any output.
            if (!DA.GetDataList(0, guides)) return;
            DA.GetData(1, ref amplitude);
            DA.GetData(2, ref wavelength);
            DA.GetData(3, ref step);
            DA.GetData(4, ref pattern);
            DA.GetData(5, ref phaseDegrees);
            DA.GetData(6, ref zAmplitude);
            DA.GetData(7, ref seed);
            DA.GetData(8, ref clampToGuideZ);

            // Wavelength and step are later used as divisors, so they are kept above zero; a
            // negative amplitude becomes 0.
            amplitude = Math.Max(0.0, amplitude);
            wavelength = Math.Max(0.001, wavelength);
            step = Math.Max(0.001, step);
            // PatternValue turns this back into a fraction of a cycle, so 90 degrees shifts the
            // pattern by a quarter wavelength.
            var phase = phaseDegrees * Math.PI / 180.0;

            var output = new List<Curve>();
            int totalSamples = 0;
            foreach (var guide in guides)
            {
                // Skipped guides yield no path but still count in the summary's guide total.
                if (guide == null || !guide.IsValid) continue;
                double length = guide.GetLength();
                if (length <= 1e-9) continue;
                // Enough samples that no gap exceeds step. A 10-unit guide with step 0.5 gives
                // ceil(20)+1 = 21 samples; a 0.3-unit guide still gets the minimum of 2.
                int sampleCount = Math.Max(2, (int)Math.Ceiling(length / step) + 1);
                var points = new List<Point3d>(sampleCount);
                for (int i = 0; i < sampleCount; i++)
                {
                    double normalized = (double)i / (double)(sampleCount - 1);
                    // A failed lookup skips the sample, so a path can hold fewer points than
                    // sampleCount; the check after the loop covers this.
                    if (!guide.NormalizedLengthParameter(normalized, out double t)) continue;
                    var basePoint = guide.PointAt(t);
                    double guideZ = basePoint.Z;
                    var tangent = guide.TangentAt(t);
                    // If the tangent is vertical it cannot be unitized, so X is used and the side
                    // direction becomes +Y.
                    tangent.Z = 0.0;
                    if (!tangent.Unitize()) tangent = Vector3d.XAxis;
                    // The flattened tangent turned 90 degrees counterclockwise, so positive
                    // pattern values push the path to the left of the guide's direction.
                    var side = new Vector3d(-tangent.Y, tangent.X, 0.0);
                    side.Unitize();
                    double arcLength = normalized * length;
                    // Position in wavelengths: with wavelength 5, a sample 12.5 units along is at
                    // 2.5 cycles.
                    double pattern_value = PatternValue(pattern, arcLength / wavelength, phase, seed);
                    var point = basePoint + side * (amplitude * pattern_value);
                    point.Z += zAmplitude * pattern_value;
                    // The clamp only raises points, so the negative half of the vertical wobble is
                    // flattened onto the guide's own height.
                    if (clampToGuideZ && point.Z < guideZ)
                    {
                        point.Z = guideZ;
                    }
                    points.Add(point);
                }
                if (points.Count < 2) continue;
                var curve = new PolylineCurve(points);
                TordeTro.Helpers.FDMCurveMetadata.CopyKnown(guide, curve);
                TordeTro.Helpers.FDMCurveMetadata.SetOperationOrModifier(curve, "FDMWobble");
                // These keys are set after the helper calls, so they replace any same-named key
                // those calls wrote.
                TrySet(curve, "Pattern", pattern ?? "Sine");
                TrySet(curve, "Amplitude", amplitude);
                TrySet(curve, "Wavelength", wavelength);
                TrySet(curve, "ZAmplitude", zAmplitude);
                TrySet(curve, "ClampToGuideZ", clampToGuideZ);
                output.Add(curve);
                totalSamples += points.Count;
            }

            DA.SetDataList(0, output);
            DA.SetData(1,
                $"Guide Curves: {guides.Count}\n" +
                $"Output Paths: {output.Count}\n" +
                $"Samples: {totalSamples}\n" +
                $"Pattern: {pattern}\n" +
                $"Amplitude: {amplitude:0.###}\n" +
                $"Wavelength: {wavelength:0.###}\n" +
                $"Z Amplitude: {zAmplitude:0.###}\n" +
                $"Clamp To Guide Z: {(clampToGuideZ ? "Yes" : "No")}");
        }

        /// <summary>
        /// Pattern names match by prefix, ignoring case and surrounding spaces. Anything
        /// unrecognized, including null, falls back to Sine, which has a period of one unit of
        /// value.
        /// </summary>
        private static double PatternValue(string pattern, double cycles, double phase, int seed)
        {
            double value = cycles + phase / (2.0 * Math.PI);
            string p = (pattern ?? "Sine").Trim().ToLowerInvariant();
            if (p.StartsWith("tri"))
            {
                // f is the fractional cycle. The result is -1 at f = 0, +1 at f = 0.5, and falls
                // back toward -1 as f nears 1.
                double f = value - Math.Floor(value);
                return 1.0 - 4.0 * Math.Abs(f - 0.5);
            }
            if (p.StartsWith("scall"))
            {
                // |sin(pi*v)| repeats once per cycle, so the path touches -1 at each whole
                // wavelength and arcs up to +1 between them.
                return Math.Abs(Math.Sin(Math.PI * value)) * 2.0 - 1.0;
            }
            if (p.StartsWith("noise"))
            {
                // The fractional part of the scaled sine gives a value in [-1, 1). The same
                // position, phase and seed always give the same value, but neighbouring samples
                // are unrelated, so the movement is jagged rather than smooth.
                double h = Math.Sin((value + seed * 0.173) * 12.9898) * 43758.5453;
                return ((h - Math.Floor(h)) * 2.0) - 1.0;
            }
            return Math.Sin(2.0 * Math.PI * value);
        }

        /// <summary>
        /// Doubles, ints and bools use their typed overloads. Anything else is stored as text, with
        /// null stored as an empty string. Errors are swallowed, so a failed metadata write never
        /// drops the path.
        /// </summary>
        private static void TrySet(Curve curve, string key, object value)
        {
            try
            {
                if (value is double d) curve.UserDictionary.Set(key, d);
                else if (value is int i) curve.UserDictionary.Set(key, i);
                else if (value is bool b) curve.UserDictionary.Set(key, b);
                else curve.UserDictionary.Set(key, value?.ToString() ?? string.Empty);
            }
            catch { }
        }

        public override Guid ComponentGuid => new Guid("26E13B6D-2709-42F3-81C6-34F2ED78A9A1");
        protected override System.Drawing.Bitmap Icon => TordeTro.Helpers.IconLoader.Load("FDMWobble.png");
    }
}
