/*
 * Groups toolpath curves into layers by their average Z, estimates each layer's print time from
 * its XY length at the nominal feed, and writes SpeedScale and FanPWM values onto duplicates of
 * the curves. SolveInstance reads and bounds the inputs, then buckets the curves in a sorted
 * dictionary keyed by Z rounded to the layer tolerance, so layers are processed from the lowest
 * key upward. Each layer gets one speed scale and one base fan value from its time. Bridge and top
 * flags read from each curve's metadata can only raise that fan value. The annotated copies are
 * returned in layer order, and null curves are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class FDMCoolingManager : GH_Component
    {
        public FDMCoolingManager()
            : base("Cooling Manager", "Cooling",
                  "Annotate per-layer SpeedScale to satisfy minimum layer time and set FanPWM (M106) with boosts for bridges/top surfaces.",
                  "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "Toolpath curves", GH_ParamAccess.list);
            p.AddNumberParameter("Nominal Feed", "F", "Nominal print feed (mm/min)", GH_ParamAccess.item, 2400);
            p.AddNumberParameter("Min Layer Time", "Tmin", "Minimum layer time (seconds)", GH_ParamAccess.item, 12.0);
            p.AddNumberParameter("Fan Min", "Fmin", "Min fan (0..1)", GH_ParamAccess.item, 0.2);
            p.AddNumberParameter("Fan Max", "Fmax", "Max fan (0..1)", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Ramp Low", "TL", "Layer time where fan starts rising (s)", GH_ParamAccess.item, 25);
            p.AddNumberParameter("Ramp High", "TH", "Layer time where fan minimal (s)", GH_ParamAccess.item, 60);
            p.AddNumberParameter("Bridge Boost", "BB", "Ensure fan at least this fraction on bridges (0..1)", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Top Boost", "TB", "Ensure fan at least this fraction on top surfaces (0..1)", GH_ParamAccess.item, 0.7);
            p.AddNumberParameter("Layer Z Tol", "Ztol", "Z grouping tolerance (mm)", GH_ParamAccess.item, 0.05);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Annotated", "A", "Curves with UserDictionary[SpeedScale] and [FanPWM] set", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            double nominalFeed = 2400, tMin = 12.0, fMin = 0.2, fMax = 1.0, tL = 25, tH = 60;
            double bridgeBoost = 1.0, topBoost = 0.7, zTol = 0.05;

            // Without a Paths list the component sets no output.
            if (!DA.GetDataList(0, paths)) return;
            DA.GetData(1, ref nominalFeed);
            DA.GetData(2, ref tMin);
            DA.GetData(3, ref fMin);
            DA.GetData(4, ref fMax);
            DA.GetData(5, ref tL);
            DA.GetData(6, ref tH);
            DA.GetData(7, ref bridgeBoost);
            DA.GetData(8, ref topBoost);
            DA.GetData(9, ref zTol);

            // The floor keeps the later length-over-feed division finite and positive.
            nominalFeed = Math.Max(0.001, nominalFeed); // mm/min
            fMin = Clamp01(fMin);
            fMax = Clamp01(fMax);
            // Swapping keeps fMin at or below fMax, because MapFan runs from fMax down to fMin as
            // layer time grows; for example Fmin 0.9 and Fmax 0.3 become 0.3 and 0.9.
            if (fMax < fMin) { var t = fMax; fMax = fMin; fMin = t; }
            tL = Math.Max(0.0, tL);
            // This keeps the ramp at a width of at least 0.001 s; for example TL 30 with TH 20
            // gives TH 30.001.
            tH = Math.Max(tL + 0.001, tH);

            // Group by Z (rounded to tolerance)
            var groups = new SortedDictionary<double, List<Curve>>();
            // Curves whose average Z rounds to the same multiple of zTol share a layer key; with
            // zTol 0.05, Z values of 0.198 and 0.212 both give 4 × 0.05. Keys are compared as
            // exact doubles.
            foreach (var c in paths)
            {
                if (c == null) continue;
                double z = AvgZ(c);
                double zKey = RoundToTol(z, zTol);
                if (!groups.TryGetValue(zKey, out var list)) { list = new List<Curve>(); groups[zKey] = list; }
                list.Add(c);
            }

            var annotated = new List<Curve>();

            // For each layer group, compute time at nominal, derive SpeedScale and FanPWM
            foreach (var kv in groups)
            {
                var layer = kv.Value;

                // path length in XY divided by nominalFeed -> time
                double lengthMM = 0.0;
                foreach (var c in layer) lengthMM += CurveXYLength(c);
                // Feed is in mm/min, so length over feed is minutes, and the factor 60 gives
                // seconds; for example 400 mm at 2400 mm/min takes 10 s.
                double timeSec = (lengthMM / nominalFeed) * 60.0;

                double speedScale = 1.0;
                // The scale is the fraction of speed that stretches the layer to tMin; for example
                // 10 s against 12 s gives 0.833, and 10 / 0.833 is 12 s. Empty layers, with a time
                // of about zero, keep 1.0.
                if (timeSec < tMin && timeSec > 1e-6)
                    speedScale = Math.Min(1.0, timeSec / Math.Max(1e-6, tMin)); // slow to meet tMin

                // Base fan by layer time (rising as faster/colder layers)
                double baseFan = MapFan(timeSec, tL, tH, fMax, fMin);

                // Annotate each path: apply boosts for bridges/top, copy metadata, set SpeedScale
                foreach (var c0 in layer)
                {
                    // The metadata is copied before the flags are read, because IsBridge and IsTop
                    // are read from the copy and only see what CopyKnown carried over.
                    var c = c0.DuplicateCurve();
                    Helpers.FDMCurveMetadata.CopyKnown(c0, c, true);
                    bool isBridge = Helpers.FDMCurveMetadata.ReadInt(c, "IsBridge") == 1;
                    bool isTop = Helpers.FDMCurveMetadata.ReadInt(c, "IsTop") == 1;

                    double desiredFan = baseFan;
                    // Each boost is scaled by fMax and can only raise the fan; for example a base
                    // of 0.2 with TB 0.7 and fMax 1 gives 0.7 on a top surface.
                    if (isBridge) desiredFan = Math.Max(desiredFan, Clamp01(bridgeBoost) * fMax);
                    if (isTop) desiredFan = Math.Max(desiredFan, Clamp01(topBoost) * fMax);

                    // The fraction maps onto 0..255; Math.Round rounds midpoints to even, so 0.5
                    // gives 127.5, which becomes 128.
                    int fanPwm = (int)Math.Round(255.0 * Clamp01(desiredFan));
                    Helpers.FDMCurveMetadata.Set(c, "FanPWM", fanPwm);
                    Helpers.FDMCurveMetadata.Set(c, "SpeedScale", speedScale);
                    Helpers.FDMCurveMetadata.SetOperationOrModifier(c, nameof(FDMCoolingManager));

                    annotated.Add(c);
                }
            }

            DA.SetDataList(0, annotated);
        }

        /// <summary>
        /// Averages the Z of the polyline vertices, using the model tolerance (0.01 without an
        /// active document) and a 2° angle tolerance. The average is not weighted by length, so
        /// densely sampled stretches count more. If the conversion fails, the result is 0 and the
        /// curve lands in the Z = 0 layer.
        /// </summary>
        private static double AvgZ(Curve c)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var pl = c.ToPolyline(tol, 2.0 * Math.PI / 180.0, 0.0, double.MaxValue);
            if (!pl.TryGetPolyline(out var poly) || poly.Count == 0) return 0.0;
            double sum = 0.0; for (int i = 0; i < poly.Count; i++) sum += poly[i].Z;
            return sum / poly.Count;
        }

        /// <summary>
        /// Sums the horizontal distances between consecutive vertices, so vertical movement adds no
        /// time; for example a segment from (0,0,0) to (3,4,2) adds 5. It returns 0 for fewer than
        /// two vertices.
        /// </summary>
        private static double CurveXYLength(Curve c)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var pl = c.ToPolyline(tol, 2.0 * Math.PI / 180.0, 0.0, double.MaxValue);
            if (!pl.TryGetPolyline(out var poly) || poly.Count < 2) return 0.0;

            double sum = 0.0;
            for (int i = 1; i < poly.Count; i++)
            {
                var a = poly[i - 1]; var b = poly[i];
                double dx = a.X - b.X, dy = a.Y - b.Y;
                sum += Math.Sqrt(dx * dx + dy * dy); // XY-only
            }
            return sum;
        }

        private static double RoundToTol(double z, double tol)
        {
            // The floor avoids dividing by a zero or negative tolerance.
            double t = Math.Max(1e-6, tol);
            return Math.Round(z / t) * t;
        }

        /// <summary>
        /// Worked example: with tl 25, th 60, fmax 1 and fmin 0.2, a layer time of 42.5 s gives u =
        /// 0.5 and a fan of 0.6. Zero-time layers get full fmax.
        /// </summary>
        private static double MapFan(double timeSec, double tl, double th, double fmax, double fmin)
        {
            // t <= tl => fmax; tl..th => linear to fmin; t >= th => fmin
            if (timeSec <= 0) return fmax; // robust
            if (timeSec <= tl) return fmax;
            if (timeSec >= th) return fmin;
            double u = (timeSec - tl) / Math.Max(1e-6, (th - tl));
            return fmax + (fmin - fmax) * u;
        }

        private static double Clamp01(double x) => (x < 0 ? 0 : (x > 1 ? 1 : x));

        /// <summary>
        /// Grasshopper identifies saved component instances by this GUID, so changing it detaches
        /// existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B3D935-9E48-4F05-9C3C-8E8C5C2B5E57");

        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("CoolingManager.png");
    }
}
