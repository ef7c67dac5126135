/*
 * Drapes guide curves onto a target Brep to build nonplanar polyline paths. Each guide is sampled
 * at even arc-length spacing no wider than the step. Every sample moves to its closest point on
 * the target and is pushed along the surface normal by the offset. Samples with no target point
 * within the max distance are collected as rejected instead. The accepted samples of one guide are
 * joined into a polyline that inherits the guide's metadata, plus an operation tag and the offset
 * written through TrySet.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMNonplanarWarp : Grasshopper.Kernel.GH_Component
    {
        public FDMNonplanarWarp()
            : base("FDM Nonplanar Warp", "FDMWarp",
                   "Samples guide curves and warps them onto the closest points of a target Brep for experimental nonplanar deposition.",
                   "TordeTro", "FDM")
        { }
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("186293DD-9BC1-4676-9D88-DAEAC006FF4A");
        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("FDMVariableLayer.png");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Guide Curves", "G", "Curves to warp onto the target surface.", GH_ParamAccess.list);
            p.AddBrepParameter("Target Surface", "S", "Brep or surface that defines the nonplanar deposition shape.", GH_ParamAccess.item);
            p.AddNumberParameter("Sample Step", "Step", "Maximum distance between warped path samples.", GH_ParamAccess.item, 0.75);
            p.AddNumberParameter("Normal Offset", "Off", "Offset from the target along its normal.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Max Distance", "Max", "Maximum allowed projection distance. Use 0 for unlimited.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Warped Paths", "W", "Nonplanar polyline paths.", GH_ParamAccess.list);
            p.AddPointParameter("Rejected Points", "R", "Samples rejected because no target point was found within Max Distance.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable nonplanar warp summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var guides = new List<Curve>();
            Brep target = null;
            double step = 0.75, offset = 0.0, maxDistance = 0.0;
            if (!DA.GetDataList(0, guides)) return;
            // Missing guides or a missing target stop the solve with no outputs.
            if (!DA.GetData(1, ref target) || target == null) return;
            DA.GetData(2, ref step);
            DA.GetData(3, ref offset);
            DA.GetData(4, ref maxDistance);
            step = Math.Max(0.001, step);
            // A negative max distance is treated as 0, which means no limit.
            maxDistance = Math.Max(0.0, maxDistance);

            var output = new List<Curve>();
            var rejected = new List<Point3d>();
            int accepted = 0;

            foreach (var guide in guides)
            {
                if (guide == null || !guide.IsValid) continue;
                double length = guide.GetLength();
                if (length <= 1e-9) continue;
                // The sample count includes both ends: a length of 10 with step 0.75 gives
                // ceil(13.33) + 1 = 15 samples, about 0.714 apart. The floor of 2 keeps both ends
                // for guides shorter than one step.
                int count = Math.Max(2, (int)Math.Ceiling(length / step) + 1);
                var points = new List<Point3d>();
                for (int i = 0; i < count; i++)
                {
                    double normalized = (double)i / (count - 1);
                    if (!guide.NormalizedLengthParameter(normalized, out double t)) continue;
                    var sample = guide.PointAt(t);
                    // Rhino's Brep.ClosestPoint treats a max distance of 0 or less as unlimited
                    // and otherwise fails beyond it, and the explicit check below repeats that
                    // limit on the returned point. Rejected points are the original samples, not
                    // projections.
                    if (!target.ClosestPoint(sample, out Point3d closest, out _, out _, out _, maxDistance, out Vector3d normal))
                    {
                        rejected.Add(sample);
                        continue;
                    }
                    if (maxDistance > 0.0 && sample.DistanceTo(closest) > maxDistance)
                    {
                        rejected.Add(sample);
                        continue;
                    }
                    // A zero-length normal cannot be unitized, so world Z is used instead; with a
                    // zero offset the normal has no effect.
                    if (!normal.Unitize()) normal = Vector3d.ZAxis;
                    points.Add(closest + normal * offset);
                    accepted++;
                }
                // Rejected samples are simply left out, so the polyline runs straight between the
                // remaining neighbours. A guide with fewer than two accepted samples gives no
                // path, but its accepted samples still count in the summary.
                if (points.Count < 2) continue;
                var path = new PolylineCurve(points);
                Helpers.FDMCurveMetadata.CopyKnown(guide, path);
                Helpers.FDMCurveMetadata.SetOperationOrModifier(path, "FDMNonplanarWarp");
                TrySet(path, "NormalOffset", offset);
                output.Add(path);
            }

            DA.SetDataList(0, output);
            DA.SetDataList(1, rejected);
            DA.SetData(2,
                $"Guide Curves: {guides.Count}\n" +
                $"Warped Paths: {output.Count}\n" +
                $"Accepted Samples: {accepted}\n" +
                $"Rejected Samples: {rejected.Count}\n" +
                $"Sample Step: {step:0.###}\n" +
                $"Normal Offset: {offset:0.###}\n" +
                $"Max Distance: {(maxDistance > 0.0 ? maxDistance.ToString("0.###") : "Unlimited")}");
        }

        /// <summary>
        /// Stores a value in the curve's user dictionary, keeping doubles, ints and bools as typed
        /// entries and anything else as text, with null stored as an empty string. Any exception is
        /// swallowed, so a metadata failure never stops the solve.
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
    }
}
