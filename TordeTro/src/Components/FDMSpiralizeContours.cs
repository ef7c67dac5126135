/*
 * Turns an ordered list of closed contours into one continuous polyline that climbs from loop to
 * loop, the way vase-mode or coil printing needs. SolveInstance first keeps only valid closed
 * curves, copying each and optionally rotating its seam to the point nearest the previous loop's
 * start. It then samples every loop at equal arc-length fractions and ramps Z from that loop's
 * start height toward the next loop's, or by a fixed rise. The points become a PolylineCurve that
 * takes metadata from the first loop, and seams and a text summary are output with it. Input order
 * is the stacking order; nothing is sorted.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    /// <summary>
    /// Builds a continuous rising deposition path by walking through ordered
    /// closed contours with optional seam alignment.
    /// </summary>
    public class FDMSpiralizeContours : GH_Component
    {
        public FDMSpiralizeContours()
            : base("FDM Spiralize Contours", "FDMSpiralize",
                "Builds a continuous rising deposition path through ordered closed contours for vase-like and drawn coil printing.",
                "TordeTro", "FDM") { }

        /// <summary>
        /// Primary exposure places the component in the first section of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Ordered Contours", "C",
                "Closed contours ordered from bottom to top.", GH_ParamAccess.list);
            p.AddIntegerParameter("Samples Per Loop", "N",
                "Number of samples around each contour.", GH_ParamAccess.item, 160);
            p.AddBooleanParameter("Align Seams", "A",
                "Shift each contour seam near the previous contour's start point.",
                GH_ParamAccess.item, true);
            p.AddNumberParameter("Rise Per Loop", "Rise",
                "Optional forced rise per loop. Use 0 to interpolate toward each contour's existing Z.",
                GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Close Final Loop", "Close",
                "Append the final contour start point after the spiral path.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Spiral Path", "S", "Continuous rising spiral deposition path.", GH_ParamAccess.item);
            p.AddPointParameter("Seam Points", "P", "Resolved start/seam point for each contour.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable spiralize summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> contours = new List<Curve>();
            int samples = 160;
            bool alignSeams = true;
            double riseOverride = 0.0;
            bool closeFinal = false;

            if (!DA.GetDataList(0, contours)) return;
            DA.GetData(1, ref samples);
            DA.GetData(2, ref alignSeams);
            DA.GetData(3, ref riseOverride);
            DA.GetData(4, ref closeFinal);
            // Sample counts below 8, including zero and negatives, are raised to 8.
            samples = Math.Max(8, samples);

            var loops = new List<Curve>();
            var seams = new List<Point3d>();
            // Unset means the first valid loop keeps its own seam and only later loops are
            // aligned.
            Point3d previous = Point3d.Unset;

            foreach (Curve c in contours)
            {
                // Skipped curves leave previous unchanged, so the next valid loop aligns to the
                // last accepted one.
                if (c == null || !c.IsClosed || !c.IsValid) continue;
                // Working on a copy keeps the seam change from altering the caller's input curves.
                Curve loop = c.DuplicateCurve();
                if (alignSeams && previous.IsValid &&
                    loop.ClosestPoint(previous, out double t))
                {
                    // The result of the seam change is not checked; if it fails the loop keeps its
                    // original start.
                    loop.ChangeClosedCurveSeam(t);
                }
                previous = loop.PointAtStart;
                seams.Add(previous);
                loops.Add(loop);
            }

            if (loops.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid closed contours were supplied.");
                return;
            }

            var pts = new List<Point3d>(loops.Count * samples + 1);
            for (int k = 0; k < loops.Count; k++)
            {
                Curve loop = loops[k];
                // With a positive rise, loops stack from the bottom loop's Z so the path stays continuous.
                double z0 = riseOverride > 0
                    ? loops[0].PointAtStart.Z + k * riseOverride
                    : loop.PointAtStart.Z;
                // Each loop rises linearly from its start Z to the next loop's start Z. The
                // last loop uses the forced rise, so with rise 0 it stays flat.
                double z1 = k + 1 < loops.Count
                    ? loops[k + 1].PointAtStart.Z
                    : z0 + riseOverride;
                // A positive rise also replaces the next loop's Z, so every loop climbs exactly
                // that amount: with a bottom Z of 0 and rise 2, loop 1 runs from Z 2 to 4 whatever
                // its contour height.
                if (riseOverride > 0) z1 = z0 + riseOverride;

                for (int j = 0; j < samples; j++)
                {
                    // u runs from 0 up to (samples-1)/samples and never reaches 1, so a loop's end
                    // is not duplicated by the next loop's start; with 160 samples the last u is
                    // 159/160.
                    double u = (double)j / samples;
                    // A failed lookup drops that sample, but the others still take Z from their
                    // own u and stay on the ramp.
                    if (!loop.NormalizedLengthParameter(u, out double param)) continue;
                    Point3d p = loop.PointAt(param);
                    // The sampled Z is replaced; with z0 10, z1 12 and u 0.5 the point sits at Z
                    // 11.
                    p.Z = z0 + (z1 - z0) * u;
                    pts.Add(p);
                }
            }
            // The closing point uses the last contour's own start Z, not a ramped height.
            if (closeFinal && loops.Count > 0)
                pts.Add(loops[loops.Count - 1].PointAtStart);

            // With fewer than two points no curve is built and the output is null.
            Curve spiral = pts.Count >= 2 ? new PolylineCurve(pts) : null;
            if (spiral != null)
            {
                FDMCurveMetadata.CopyKnown(loops[0], spiral, true);
                FDMCurveMetadata.SetOperationOrModifier(spiral, "FDMSpiralize");
                FDMCurveMetadata.Set(spiral, "ContourCount", loops.Count);
            }

            DA.SetData(0, spiral);
            DA.SetDataList(1, seams);
            // Input Contours counts every supplied item, including the null, open or invalid ones
            // skipped above.
            DA.SetData(2, $"Input Contours: {contours.Count}\n" +
                $"Valid Contours: {loops.Count}\n" +
                $"Samples Per Loop: {samples}\n" +
                $"Output Points: {pts.Count}\n" +
                $"Align Seams: {(alignSeams ? "Yes" : "No")}\n" +
                $"Forced Rise Per Loop: {(riseOverride > 0 ? riseOverride.ToString("0.###") : "(use contour Z)")}");
        }

        /// <summary>
        /// Grasshopper uses this GUID to find the component in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5a38aeaf-c70b-4e84-b214-32ba90184806");

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("FDMVariableLayer.png");
    }
}
