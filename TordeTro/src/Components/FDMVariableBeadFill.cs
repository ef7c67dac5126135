/*
 * Produces concentric inward offset paths for each closed planar curve, stepping the inset by the
 * nominal bead width. When one more step would leave no region, it sizes the final bead to the
 * remaining gap instead. SolveInstance drives the pass loop. InwardOffset produces each path by
 * offsetting both ways and keeping the largest inner closed result, and FindCollapseInset bisects
 * for the inset where offsetting stops yielding a curve. CurveArea feeds both the validity filters
 * and the choice of offset. Every emitted path carries its width, residual and pass index as
 * metadata, and counters from the loop feed the summary text and warnings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMVariableBeadFill : GH_Component
    {
        public FDMVariableBeadFill()
            : base("FDM Variable Bead Fill", "FDMVarBead",
                "Generates concentric fill paths and adapts the final bead width to reduce narrow residual center gaps.",
                "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Regions", "R", "Closed planar regions to fill.", GH_ParamAccess.list);
            p.AddNumberParameter("Nominal Width", "W", "Preferred extrusion bead width.", GH_ParamAccess.item, 0.45);
            p.AddNumberParameter("Minimum Width", "Min", "Minimum permitted adaptive bead width.", GH_ParamAccess.item, 0.30);
            p.AddNumberParameter("Maximum Width", "Max", "Maximum permitted adaptive bead width.", GH_ParamAccess.item, 0.80);
            p.AddIntegerParameter("Maximum Passes", "N", "Maximum concentric paths per region.", GH_ParamAccess.item, 100);
            p.AddPointParameter("Seam Point", "Seam", "Optional preferred seam point for closed paths.", GH_ParamAccess.item);
            // Index 5 is the seam point; marking it optional lets the component solve when it is
            // unconnected, and in that case hasSeam stays false.
            p[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Fill Paths", "P", "Concentric fill paths annotated with LineWidth.", GH_ParamAccess.list);
            p.AddNumberParameter("Bead Widths", "W", "Resolved line width per output path.", GH_ParamAccess.list);
            p.AddNumberParameter("Residual Widths", "R", "Estimated raw residual width before min/max clamping for final paths.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable variable-bead fill summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var regions = new List<Curve>();
            double nominal = 0.45, minimum = 0.30, maximum = 0.80;
            int maxPasses = 100;
            Point3d seam = Point3d.Unset;

            if (!DA.GetDataList(0, regions)) return;
            DA.GetData(1, ref nominal);
            DA.GetData(2, ref minimum);
            DA.GetData(3, ref maximum);
            DA.GetData(4, ref maxPasses);
            bool hasSeam = DA.GetData(5, ref seam) && seam.IsValid;

            // Inputs are normalised in this order so later code can rely on 0.001 ≤ minimum ≤
            // nominal ≤ maximum and at least one pass; e.g. W=0.2, Min=0.3, Max=0.25 becomes
            // maximum 0.3 and nominal 0.3.
            nominal = Math.Max(0.001, nominal);
            minimum = Math.Max(0.001, minimum);
            maximum = Math.Max(minimum, maximum);
            nominal = Clamp(nominal, minimum, maximum);
            maxPasses = Math.Max(1, maxPasses);

            var doc = RhinoDoc.ActiveDoc;
            // Without an active document the geometric tolerance falls back to 0.01 model units.
            double tolerance = doc?.ModelAbsoluteTolerance ?? 0.01;

            var fillPaths = new List<Curve>();
            var beadWidths = new List<double>();
            var residualWidths = new List<double>();

            int validRegions = 0;
            int skippedRegions = 0;
            int adaptiveCount = 0;
            int narrowClamps = 0;
            int wideClamps = 0;
            int discardedIslands = 0;

            foreach (var source in regions)
            {
                Plane plane;
                // TryGetPlane supplies the offset plane; open, invalid or non-planar curves are
                // counted as skipped rather than raising an error.
                if (source == null || !source.IsValid || !source.IsClosed || !source.TryGetPlane(out plane, tolerance))
                {
                    skippedRegions++;
                    continue;
                }

                double regionArea = CurveArea(source);
                // Area is compared to tolerance squared, so with a 0.01 tolerance any region under
                // 0.0001 square units counts as degenerate.
                if (regionArea <= tolerance * tolerance)
                {
                    skippedRegions++;
                    continue;
                }

                validRegions++;
                // The first bead centreline sits half a nominal width inside the boundary so the
                // bead's outer edge lands on the region edge; each later pass moves one full width
                // further inward.
                double inset = nominal * 0.5;

                for (int pass = 0; pass < maxPasses; pass++)
                {
                    // A null result means the region has no room left at this inset, which ends
                    // the passes for this region; only islands dropped at this inset feed the
                    // discarded count.
                    Curve current = InwardOffset(source, plane, inset, regionArea, tolerance, out int biggerDiscarded);
                    discardedIslands += biggerDiscarded;
                    if (current == null) break;

                    // Probing one width deeper decides whether the current path is the last one:
                    // if nothing survives there, the remaining gap is measured and this bead is
                    // resized.
                    Curve next = InwardOffset(source, plane, inset + nominal, regionArea, tolerance, out int nextDiscarded);

                    double width = nominal;
                    double residual = nominal;

                    if (next == null)
                    {
                        // The collapse inset is searched between the current inset, which still
                        // gives a curve, and one width further, which does not.
                        double collapseInset = FindCollapseInset(source, plane, inset, inset + nominal, regionArea, tolerance);
                        // The gap closes from both sides toward the centre, so the residual is
                        // twice the distance from this centreline to the collapse inset; e.g.
                        // nominal 0.45, inset 0.225 and collapse at 0.4 give residual 0.35, used
                        // unchanged, while collapse at 0.3 gives 0.15, clamped up to 0.30 and
                        // counted as narrow.
                        residual = Math.Max(0.0, (collapseInset - inset) * 2.0);
                        width = Clamp(residual, minimum, maximum);

                        adaptiveCount++;
                        // The tolerance margins keep residuals that sit on a limit within rounding
                        // from being counted as clamped.
                        if (residual < minimum - tolerance) narrowClamps++;
                        if (residual > maximum + tolerance) wideClamps++;
                    }

                    // The seam moves to the point nearest the requested seam before metadata is
                    // written; open paths keep their own start.
                    if (hasSeam && current.IsClosed && current.ClosestPoint(seam, out double seamT))
                        current.ChangeClosedCurveSeam(seamT);

                    // Known metadata keys from the source region are copied first, then the bead
                    // values are set; on every non-final pass the residual equals the nominal
                    // width.
                    FDMCurveMetadata.CopyKnown(source, current, true);
                    FDMCurveMetadata.Set(current, "LineWidth", width);
                    FDMCurveMetadata.Set(current, "FlowScale", 1.0);
                    FDMCurveMetadata.Set(current, "BeadIndex", pass);
                    FDMCurveMetadata.Set(current, "ResidualWidth", residual);
                    FDMCurveMetadata.SetOperationOrModifier(current, "FDMVariableBeadFill");

                    fillPaths.Add(current);
                    beadWidths.Add(width);
                    residualWidths.Add(residual);

                    // Stopping after the adaptive path ends the region once its last bead is
                    // emitted; otherwise the loop runs until maxPasses or until the current offset
                    // collapses.
                    if (next == null) break;
                    inset += nominal;
                }
            }

            DA.SetDataList(0, fillPaths);
            DA.SetDataList(1, beadWidths);
            DA.SetDataList(2, residualWidths);
            DA.SetData(3,
                $"Input Regions: {regions.Count}\n" +
                $"Valid Regions: {validRegions}\n" +
                $"Skipped Regions: {skippedRegions}\n" +
                $"Fill Paths: {fillPaths.Count}\n" +
                $"Adaptive Final Paths: {adaptiveCount}\n" +
                $"Nominal Width: {nominal:0.###}\n" +
                $"Allowed Width Range: {minimum:0.###} - {maximum:0.###}\n" +
                $"Residuals Clamped Narrow: {narrowClamps}\n" +
                $"Residuals Clamped Wide: {wideClamps}\n" +
                $"Discarded Split Islands: {discardedIslands}");
            if (discardedIslands > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{discardedIslands} smaller split-offset island(s) were discarded. Split complex regions before filling when all islands are required.");
            if (fillPaths.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "No variable-bead fill paths were generated.");
        }

        /// <summary>
        /// Which sign offsets inward depends on the curve's orientation relative to the plane, so
        /// both signs are tried and the area filter drops the outward result, which encloses more
        /// than the region. Of the remaining closed curves the largest by area is returned. When an
        /// offset splits into several islands, the others are dropped and counted in discarded.
        /// Returns null when no candidate qualifies.
        /// </summary>
        private static Curve InwardOffset(Curve region, Plane plane, double distance, double regionArea, double tolerance, out int discarded)
        {
            discarded = 0;
            var candidates = new List<Curve>();
            AppendCandidates(candidates, region.Offset(plane, distance, tolerance, CurveOffsetCornerStyle.Round), regionArea, tolerance);
            AppendCandidates(candidates, region.Offset(plane, -distance, tolerance, CurveOffsetCornerStyle.Round), regionArea, tolerance);

            if (candidates.Count == 0) return null;

            Curve best = null;
            double bestArea = double.NegativeInfinity;

            foreach (var candidate in candidates)
            {
                double area = CurveArea(candidate);
                if (area > bestArea)
                {
                    best = candidate;
                    bestArea = area;
                }
            }

            discarded = Math.Max(0, candidates.Count - 1);
            return best;
        }

        /// <summary>
        /// Keeps only valid closed curves whose area is above tolerance squared and below the
        /// region area less tolerance squared, so vanishing slivers and outward offsets never
        /// become candidates; a null offset array adds nothing.
        /// </summary>
        private static void AppendCandidates(List<Curve> target, Curve[] offsets, double regionArea, double tolerance)
        {
            if (offsets == null) return;

            foreach (var candidate in offsets)
            {
                if (candidate == null || !candidate.IsValid || !candidate.IsClosed)
                    continue;

                double area = CurveArea(candidate);
                if (area > tolerance * tolerance && area < regionArea - tolerance * tolerance)
                    target.Add(candidate);
            }
        }

        /// <summary>
        /// Bisection that treats offsets as existing up to some inset and not beyond: each step
        /// keeps lower at an inset that yields a curve and upper at one that does not. Eighteen
        /// halvings shrink a 0.45 interval to under 0.000002. Returning lower gives the deepest
        /// inset known to yield a curve.
        /// </summary>
        private static double FindCollapseInset(Curve region, Plane plane, double lower, double upper, double regionArea, double tolerance)
        {
            for (int i = 0; i < 18; i++)
            {
                double midpoint = (lower + upper) * 0.5;
                var offset = InwardOffset(region, plane, midpoint, regionArea, tolerance, out _);
                if (offset == null) upper = midpoint;
                else lower = midpoint;
            }
            return lower;
        }

        /// <summary>
        /// Area comes from AreaMassProperties; a null result or a thrown exception both yield 0,
        /// which the callers' filters treat as too small to keep.
        /// </summary>
        private static double CurveArea(Curve curve)
        {
            try
            {
                using var amp = AreaMassProperties.Compute(curve);
                return amp?.Area ?? 0.0;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Min is applied before Max, so if minimum exceeded maximum the result would be minimum;
        /// SolveInstance raises maximum to at least minimum before any call.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        public override Guid ComponentGuid => new Guid("B1D804DE-13A8-4949-B29A-E8E6F5694715");
        protected override Bitmap Icon => Helpers.IconLoader.Load("FDMPerimeter.png");
    }
}
