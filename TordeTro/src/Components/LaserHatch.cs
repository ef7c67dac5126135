/*
 * Fills closed curves with straight hatch segments for laser work. SolveInstance validates the
 * spacing, skips null, invalid and open regions, and optionally insets each region. For every pass
 * it then rotates the hatch angle by a fixed step. MakeStripeLines covers the region's bounding
 * box with parallel lines, and ClipStripeToRegion keeps only the spans whose midpoints lie inside
 * the region. Each kept segment is annotated with the Hatch label, its pass index and the power
 * and speed scales. A summary string reports counts of processed, skipped and fallback regions,
 * candidate stripes and segments.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using System.Drawing;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro.Components
{
    public class LaserHatch : GH_Component
    {
        public LaserHatch()
            : base("Laser Hatch", "LHatch", "Generates laser hatch lines with angle stepping and optional power/speed scaling.", "TordeTro", "Laser") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Regions", "R", "Closed regions to hatch", GH_ParamAccess.list);
            p.AddNumberParameter("Spacing", "S", "Hatch spacing (mm)", GH_ParamAccess.item, 0.30);
            p.AddNumberParameter("Start Angle", "A0", "Start angle (deg)", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Angle Step", "dA", "Angle step (deg) for multiple passes", GH_ParamAccess.item, 45.0);
            p.AddIntegerParameter("Passes", "N", "Number of angular passes", GH_ParamAccess.item, 2);
            p.AddNumberParameter("Power Scale", "Ps", "Scale laser power for hatching (0..2)", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Speed Scale", "Vs", "Scale speed for hatching (0..2)", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Inset", "WO", "Inset inward before hatching (mm)", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Hatch", "H", "Hatch line segments annotated with laser metadata.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable hatch generation diagnostics.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var regions = new List<Curve>();
            double spacing = 0.30, startDeg = 0.0, stepDeg = 45.0, power = 1.0, speed = 1.0, inset = 0.0;
            int passes = 2;

            // Only Regions is required; the other inputs keep their defaults when no value is
            // read.
            if (!DA.GetDataList(0, regions)) return;
            DA.GetData(1, ref spacing);
            DA.GetData(2, ref startDeg);
            DA.GetData(3, ref stepDeg);
            DA.GetData(4, ref passes);
            DA.GetData(5, ref power);
            DA.GetData(6, ref speed);
            DA.GetData(7, ref inset);

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var totalSegments = new List<Curve>();
            int suppliedRegions = regions.Count;
            int nullOrInvalidRegions = 0;
            int openCurveRegions = 0;
            int insetFallbackCount = 0;
            int processedClosedRegions = 0;
            int stripeCount = 0;

            // Spacing at or below model tolerance stops the solve; only the Summary is set, with
            // zero processed regions, stripes and segments.
            if (spacing <= tol)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Spacing must be greater than model tolerance ({tol:0.###}).");
                DA.SetData(1, BuildSummary(suppliedRegions, 0, nullOrInvalidRegions, openCurveRegions, insetFallbackCount, 0, 0, spacing, passes));
                return;
            }

            // A zero or negative pass count is clamped to one pass rather than rejected.
            passes = Math.Max(1, passes);

            foreach (var sourceRegion in regions)
            {
                if (sourceRegion is null || !sourceRegion.IsValid)
                {
                    nullOrInvalidRegions++;
                    continue;
                }

                if (!sourceRegion.IsClosed)
                {
                    openCurveRegions++;
                    continue;
                }

                // Hatching works on a copy, so the inset and clipping never alter the input curve.
                Curve region = sourceRegion.DuplicateCurve();

                // Insets no larger than tolerance are ignored. The offset sign is taken from the
                // region's winding in WorldXY, so clockwise and counter-clockwise regions are
                // offset toward the same side of their interior.
                if (inset > tol)
                {
                    double insetDistance = sourceRegion.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise ? inset : -inset;
                    var offsetCurves = sourceRegion.Offset(Plane.WorldXY, insetDistance, tol, CurveOffsetCornerStyle.Sharp);
                    // If Offset returns nothing, the region is hatched without inset and counted
                    // as a fallback.
                    if (offsetCurves is null || offsetCurves.Length == 0)
                    {
                        insetFallbackCount++;
                    }
                    else
                    {
                        // When the offset splits into several curves, only the longest is hatched.
                        region = PickLargest(offsetCurves);
                    }
                }

                processedClosedRegions++;

                // The box of the possibly inset region bounds the stripes; it is computed once and
                // reused for every pass angle.
                BoundingBox bb = region.GetBoundingBox(true);

                for (int p = 0; p < passes; p++)
                {
                    // Example: start 0, step 45 and 2 passes give hatch angles of 0 and 45
                    // degrees; the pass index p is also written into each segment's metadata.
                    double angleDeg = startDeg + p * stepDeg;
                    var stripes = MakeStripeLines(bb, spacing, angleDeg);
                    // Counts candidate stripes before clipping, including those that miss the
                    // region.
                    stripeCount += stripes.Count;

                    foreach (var stripe in stripes)
                    {
                        foreach (var seg in ClipStripeToRegion(region, stripe, tol))
                        {
                            LaserCurveMetadata.Annotate(seg, "Hatch", p, power, speed);
                            totalSegments.Add(seg);
                        }
                    }
                }
            }

            if (totalSegments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Laser Hatch generated no segments. Check that input regions are valid closed planar curves, spacing is not too large, and inset does not collapse the region.");
            }
            else if (nullOrInvalidRegions > 0 || openCurveRegions > 0 || insetFallbackCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Laser Hatch completed with skipped or fallback inputs. See Summary output.");
            }

            DA.SetDataList(0, totalSegments);
            DA.SetData(1, BuildSummary(suppliedRegions, processedClosedRegions, nullOrInvalidRegions, openCurveRegions, insetFallbackCount, stripeCount, totalSegments.Count, spacing, passes));
        }

        /// <summary>
        /// Passes is clamped here as well because the spacing error path reports the raw input
        /// value.
        /// </summary>
        private static string BuildSummary(int supplied, int processedRegions, int nullOrInvalid, int openCurves, int insetFallbacks, int stripes, int segments, double spacing, int passes)
        {
            return $"Input Regions: {supplied}\n" +
                   $"Processed Closed Regions: {processedRegions}\n" +
                   $"Skipped Null/Invalid: {nullOrInvalid}\n" +
                   $"Skipped Open Curves: {openCurves}\n" +
                   $"Inset Fallbacks: {insetFallbacks}\n" +
                   $"Passes: {Math.Max(1, passes)}\n" +
                   $"Spacing: {spacing:0.###}\n" +
                   $"Candidate Stripes: {stripes}\n" +
                   $"Hatch Segments: {segments}";
        }

        /// <summary>
        /// Splits one stripe at every crossing with the region and yields the pieces whose
        /// midpoints are inside or on the region boundary. Example: a stripe with domain 0 to 10
        /// crossing a square at t = 2 and t = 8 gives split values 0, 2, 8 and 10. The midpoints 1,
        /// 5 and 9 test outside, inside and outside, so only the span from 2 to 8 is returned.
        /// Pieces are produced lazily as the caller iterates.
        /// </summary>
        static IEnumerable<Curve> ClipStripeToRegion(Curve region, LineCurve stripe, double tol)
        {
            if (!region.TryGetPlane(out Plane regionPlane, tol))
            {
                // Fallback to an XY hatch plane for near-planar or mildly non-canonical
                // closed curves. This keeps the generator fail-safe for simple sketches.
                regionPlane = Plane.WorldXY;
            }

            var splitTs = new List<double>
            {
                stripe.Domain.T0,
                stripe.Domain.T1
            };

            // The stripe is curve B, so ParameterB and OverlapB are parameters on the stripe.
            var ev = Intersection.CurveCurve(region, stripe, tol, tol);
            if (ev is not null)
            {
                foreach (var e in ev)
                {
                    if (e.IsPoint)
                    {
                        splitTs.Add(e.ParameterB);
                    }
                    else
                    {
                        // Include overlap boundaries as split parameters to preserve all interior spans.
                        splitTs.Add(e.OverlapB.T0);
                        splitTs.Add(e.OverlapB.T1);
                    }
                }
            }

            // Sorting and then dropping values within tol of the previous kept one merges
            // near-coincident crossings before the spans are tested.
            splitTs.Sort();
            var uniqueTs = new List<double>();
            foreach (var t in splitTs)
            {
                if (uniqueTs.Count == 0 || Math.Abs(t - uniqueTs[uniqueTs.Count - 1]) > tol)
                    uniqueTs.Add(t);
            }

            for (int i = 0; i < uniqueTs.Count - 1; i++)
            {
                double t0 = uniqueTs[i];
                double t1 = uniqueTs[i + 1];
                if (t1 - t0 <= tol) continue;

                Point3d mid = stripe.PointAt((t0 + t1) * 0.5);
                // Testing only the midpoint works because no crossing lies inside the span;
                // Coincident keeps spans that run along the boundary.
                var contain = region.Contains(mid, regionPlane, tol);
                if (contain == PointContainment.Inside || contain == PointContainment.Coincident)
                {
                    var crv = stripe.Trim(t0, t1);
                    // Pieces no longer than tolerance are dropped.
                    if (crv != null && crv.GetLength() > tol)
                        yield return crv;
                }
            }
        }

        /// <summary>
        /// Returns the curve with the greatest length, keeping the first one on ties; the caller
        /// guarantees at least one curve.
        /// </summary>
        private static Curve PickLargest(Curve[] curves)
        {
            Curve best = curves[0];
            double bestLen = best.GetLength();
            for (int i = 1; i < curves.Length; i++)
            {
                double len = curves[i].GetLength();
                if (len > bestLen)
                {
                    best = curves[i];
                    bestLen = len;
                }
            }
            return best;
        }

        /// <summary>
        /// Builds parallel lines at angleDeg that sweep the bounding box in the XY plane. Positions
        /// step along the normal n from the lowest projection of the box corners, one line per
        /// spacing, with margin lines before and after. Example: corner projections spanning 10
        /// with spacing 3 give steps = ceil(3.33) + 2 = 6, so i runs from -1 to 6 and 8 lines are
        /// made at minProj - 3 through minProj + 18. All lines lie at the box's centre height.
        /// </summary>
        static List<LineCurve> MakeStripeLines(BoundingBox bb, double spacing, double angleDeg)
        {
            var lines = new List<LineCurve>();
            // Non-positive spacing returns no lines, which also guards the division below.
            if (spacing <= 0.0) return lines;

            double theta = RhinoMath.ToRadians(angleDeg);
            Vector2d d = new Vector2d(Math.Cos(theta), Math.Sin(theta)); // stripe direction
            if (d.Length < 1e-12) return lines;
            d.Unitize();
            Vector2d n = new Vector2d(-d.Y, d.X); // normal direction for stepping

            // Project bbox corners onto normal to get stepping range
            var pts = new[]
            {
                new Point2d(bb.Min.X, bb.Min.Y),
                new Point2d(bb.Min.X, bb.Max.Y),
                new Point2d(bb.Max.X, bb.Min.Y),
                new Point2d(bb.Max.X, bb.Max.Y),
            };

            double zRef = bb.Center.Z;

            double minProj = double.PositiveInfinity;
            double maxProj = double.NegativeInfinity;

            foreach (var p in pts)
            {
                double t = p.X * n.X + p.Y * n.Y;
                if (t < minProj) minProj = t;
                if (t > maxProj) maxProj = t;
            }

            // Generate stripe lines across swept normal distance
            int steps = (int)Math.Ceiling((maxProj - minProj) / spacing) + 2;
            // Twice the box's XY diagonal, so each line extends one full diagonal to either side
            // of its centre and always spans the box.
            double bigLen = Math.Sqrt(bb.Diagonal.X * bb.Diagonal.X + bb.Diagonal.Y * bb.Diagonal.Y) * 2.0;

            for (int i = -1; i <= steps; i++)
            {
                double tOffset = minProj + i * spacing;

                // Point on the normal axis, moved along d to the box centre so the stripe crosses the box
                double along = bb.Center.X * d.X + bb.Center.Y * d.Y;
                // Because d and n are perpendicular unit vectors, p0 projects to tOffset on n and
                // to the box centre's value on d.
                Point2d p0 = new Point2d(n.X * tOffset + d.X * along, n.Y * tOffset + d.Y * along);

                // Stripe along direction d through p0
                Vector2d v = d * bigLen * 0.5;
                Point2d a = new Point2d(p0.X - v.X, p0.Y - v.Y);
                Point2d b = new Point2d(p0.X + v.X, p0.Y + v.Y);

                var line = new LineCurve(new Point3d(a.X, a.Y, zRef), new Point3d(b.X, b.Y, zRef));
                lines.Add(line);
            }

            return lines;
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0E272B64-51E2-47F2-9AF0-4C1C83E6B5EE");
        protected override Bitmap Icon => IconLoader.Load("LaserHatchIcon.png");
    }
}
