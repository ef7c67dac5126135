/*
 * For each valid input path of nonzero length, takes evenly spaced samples and moves each one
 * sideways (perpendicular to the flattened tangent) and vertically. The offsets come from seeded
 * random values, each blended with the previous sample's value, and the moved samples are joined
 * into a polyline that is tagged with metadata. The random generator is reseeded for each accepted
 * path from the seed and a running path index, so the same inputs always give the same texture.
 * Side offsets from every path go into one flat list, in path and sample order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class FDMFuzzySkin : GH_Component
    {
        public FDMFuzzySkin()
            : base("FDM Fuzzy Skin", "FDMFuzzy", "Adds controlled side and vertical texture to deposition paths for fuzzy, stippled, or rough printed surfaces.", "TordeTro", "FDM")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "Paths to texture.", GH_ParamAccess.list);
            p.AddNumberParameter("Sample Step", "Step", "Maximum distance between textured samples.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Side Amplitude", "Side", "Maximum sideways displacement.", GH_ParamAccess.item, 0.25);
            p.AddNumberParameter("Z Amplitude", "Z", "Maximum vertical displacement.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Smoothness", "Sm", "Noise smoothing from 0 (sharp) to 1 (smooth).", GH_ParamAccess.item, 0.35);
            p.AddIntegerParameter("Seed", "Seed", "Deterministic random seed.", GH_ParamAccess.item, 1);
            p.AddBooleanParameter("Alternate Side", "Alt", "Alternate displacement sides instead of fully random signed offsets.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Textured Paths", "T", "Fuzzy-skin deposition paths.", GH_ParamAccess.list);
            p.AddNumberParameter("Displacements", "D", "Signed side displacement values.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable fuzzy-skin summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            double sampleStep = 0.5, sideAmplitude = 0.25, zAmplitude = 0.0, smooth = 0.35;
            int seed = 1;
            bool alternate = false;
            // Returns with no outputs when the path list cannot be read.
            if (!DA.GetDataList(0, paths)) return;
            DA.GetData(1, ref sampleStep);
            DA.GetData(2, ref sideAmplitude);
            DA.GetData(3, ref zAmplitude);
            DA.GetData(4, ref smooth);
            DA.GetData(5, ref seed);
            DA.GetData(6, ref alternate);
            // A floor on the step avoids a division by zero below. Negative amplitudes become
            // zero, which switches that displacement off.
            sampleStep = Math.Max(0.001, sampleStep);
            sideAmplitude = Math.Max(0.0, sideAmplitude);
            zAmplitude = Math.Max(0.0, zAmplitude);
            smooth = Clamp01(smooth);
            var output = new List<Curve>();
            var displacementValues = new List<double>();
            int sampleCount = 0;
            int pathIndex = 0;
            foreach (var path in paths)
            {
                if (path == null || !path.IsValid) continue;
                double length = path.GetLength();
                if (length <= 1e-9) continue;
                // Example: a 10-unit path with step 0.5 gives ceil(20) + 1 = 21 samples, 0.5 apart
                // including both ends. Very short paths still get at least two samples.
                int steps = Math.Max(2, (int)Math.Ceiling(length / sampleStep) + 1);
                var pts = new List<Point3d>(steps);
                // Multiplication binds tighter than XOR, so this is (seed*397) ^ (pathIndex*7919).
                // The index counts only paths that passed the checks above.
                var rng = new Random(seed * 397 ^ pathIndex * 7919);
                double previousSide = 0, previousZ = 0;
                for (int i = 0; i < steps; i++)
                {
                    double t = (double)i / (steps - 1);
                    // If a sample's parameter cannot be found, that sample is dropped, so a path
                    // can yield fewer points than steps.
                    if (!path.NormalizedLengthParameter(t, out double curveT)) continue;
                    var pt = path.PointAt(curveT);
                    var tangent = path.TangentAt(curveT);
                    // The tangent is flattened to XY. A vertical tangent unitizes to nothing and
                    // falls back to the X axis, which makes the side direction Y.
                    tangent.Z = 0;
                    if (!tangent.Unitize()) tangent = Vector3d.XAxis;
                    // Rotates the flat tangent 90 degrees counterclockwise, giving the left-hand
                    // side of the travel direction.
                    var side = new Vector3d(-tangent.Y, tangent.X, 0);
                    side.Unitize();
                    // In alternate mode, even samples fall in [0,1) and odd ones in (-1,0].
                    // Otherwise the value is uniform in [-1,1).
                    double rawSide = alternate ? (i % 2 == 0 ? 1 : -1) * rng.NextDouble() : rng.NextDouble() * 2 - 1;
                    // A Z value is drawn even when Z amplitude is zero, so the side sequence for a
                    // given seed does not depend on Z amplitude.
                    double rawZ = rng.NextDouble() * 2 - 1;
                    // Smoothness 0 uses the raw value, and 1 repeats the previous value. Example:
                    // raw 0.8, previous 0.2, smoothness 0.35 gives 0.59, times amplitude 0.25 =
                    // 0.1475.
                    double offsetSide = Lerp(rawSide, previousSide, smooth) * sideAmplitude;
                    double offsetZ = Lerp(rawZ, previousZ, smooth) * zAmplitude;
                    // Stores the blended value, not the raw one, so smoothing carries forward from
                    // sample to sample. The zero-amplitude guard prevents a division by zero.
                    previousSide = sideAmplitude > 0 ? offsetSide / sideAmplitude : 0;
                    previousZ = zAmplitude > 0 ? offsetZ / zAmplitude : 0;
                    pt += side * offsetSide;
                    pt.Z += offsetZ;
                    pts.Add(pt);
                    // Values are recorded per sample before the point-count check below, so they
                    // are not tied to which polylines get output.
                    displacementValues.Add(offsetSide);
                }
                if (pts.Count >= 2)
                {
                    var textured = new PolylineCurve(pts);
                    FDMCurveMetadata.CopyKnown(path, textured, true);
                    FDMCurveMetadata.SetOperationOrModifier(textured, "FDMFuzzySkin");
                    // Amplitudes are written with TrySet, so a failure to store them leaves the
                    // curve without these keys instead of throwing.
                    TrySet(textured, "FuzzySideAmplitude", sideAmplitude);
                    TrySet(textured, "FuzzyZAmplitude", zAmplitude);
                    output.Add(textured);
                    sampleCount += pts.Count;
                }
                pathIndex++;
            }
            DA.SetDataList(0, output);
            DA.SetDataList(1, displacementValues);
            // Input Paths counts every supplied item, including null, invalid and zero-length
            // paths that were skipped.
            DA.SetData(2,
                $"Input Paths: {paths.Count}\n" +
                $"Textured Paths: {output.Count}\n" +
                $"Samples: {sampleCount}\n" +
                $"Sample Step: {sampleStep:0.###}\n" +
                $"Side Amplitude: {sideAmplitude:0.###}\n" +
                $"Z Amplitude: {zAmplitude:0.###}\n" +
                $"Smoothness: {smooth:0.###}");
        }

        /// <summary>
        /// Any exception from writing to the user dictionary is swallowed.
        /// </summary>
        private static void TrySet(Curve curve, string key, string value) { try { curve.UserDictionary.Set(key, value); } catch { } }
        private static void TrySet(Curve curve, string key, double value) { try { curve.UserDictionary.Set(key, value); } catch { } }
        /// <summary>
        /// Only t is clamped, so results stay between a and b.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
        private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);
        public override Guid ComponentGuid => new Guid("0E81222B-1943-45D9-AB25-14985F718B91");
        protected override Bitmap Icon => IconLoader.Load("FuzzySkin.png");
    }
}
