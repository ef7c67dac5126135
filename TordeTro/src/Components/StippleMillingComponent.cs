/*
 * Generates circular stipple marks inside closed curves for milling, as closed circles at a fixed
 * cut height plus their centres, radii and a text summary. Each valid region is optionally inset,
 * moved into its own plane, and covered by a grid of candidate points snapped to multiples of the
 * spacing; a seeded random draw keeps each candidate with the given density and jitters its
 * position. Candidates that land inside or on the region become circles with a jittered radius,
 * placed back in world space at the cut Z. An optional milling stream supplies tool-based spacing,
 * radius and Z defaults when those inputs are left unwired. The same inputs and seed reproduce the
 * same marks.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace TordeTro.Components
{
    /// <summary>
    /// GH component: Stipple Milling.
    /// Fills closed planar regions with light circular stipple marks.
    /// </summary>
    public class StippleMillingComponent : GH_Component
    {
        public StippleMillingComponent()
          : base("Stipple Milling", "MillStipple",
              "Fills closed regions with seeded dot, peck, or circular stipple marks for textured milling and image-like material removal.",
              "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Regions", "R", "Closed planar regions to fill with stipple marks.", GH_ParamAccess.list);
            p.AddNumberParameter("Spacing", "S", "Candidate grid spacing.", GH_ParamAccess.item, 2.5);
            p.AddNumberParameter("Dot Radius", "Rad", "Nominal circular mark radius.", GH_ParamAccess.item, 0.45);
            p.AddNumberParameter("Radius Jitter", "RJ", "Random radius variation as a fraction of Dot Radius.", GH_ParamAccess.item, 0.35);
            p.AddNumberParameter("Density", "D", "Probability of keeping each candidate mark (0..1).", GH_ParamAccess.item, 0.65);
            p.AddNumberParameter("Inset", "I", "Inset from region boundary before filling.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Cut Z", "Z", "Z value assigned to generated stipple curves.", GH_ParamAccess.item, -0.5);
            p.AddIntegerParameter("Seed", "Seed", "Deterministic random seed.", GH_ParamAccess.item, 17);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream providing tool-aware spacing/radius defaults and current Z fallback.", GH_ParamAccess.item);

            p[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Stipple Paths", "P", "Circular stipple toolpaths at Cut Z.", GH_ParamAccess.list);
            p.AddPointParameter("Centers", "C", "Accepted stipple centers.", GH_ParamAccess.list);
            p.AddNumberParameter("Radii", "R", "Accepted stipple radii.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable stipple generation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Local defaults match the registered defaults, so these values stand when an input
            // yields nothing.
            var curves = new List<Curve>();
            double spacing = 2.5;
            double radius = 0.45;
            double radiusJitter = 0.35;
            double density = 0.65;
            double inset = 0.0;
            double cutZ = -0.5;
            int seed = 17;
            GH_GCodeSettings streamGoo = null;

            // Only the region list is required; with no regions the component stops before setting
            // any output.
            if (!DA.GetDataList(0, curves)) return;
            DA.GetData(1, ref spacing);
            DA.GetData(2, ref radius);
            DA.GetData(3, ref radiusJitter);
            DA.GetData(4, ref density);
            DA.GetData(5, ref inset);
            DA.GetData(6, ref cutZ);
            DA.GetData(7, ref seed);
            DA.GetData(8, ref streamGoo);

            var millingSettings = streamGoo?.Value as MillingGCodeSettings;
            double toolDiameter = millingSettings?.Tool?.Diameter ?? 0.0;
            // Tool-based values apply only to unwired inputs; e.g. a 3.0 tool diameter gives
            // spacing 2.4 and dot radius 0.75.
            if (toolDiameter > 0.0)
            {
                if (Params.Input[1].SourceCount == 0) spacing = toolDiameter * 0.8;
                if (Params.Input[2].SourceCount == 0) radius = toolDiameter * 0.25;
            }

            // The stream's current Z is used as the cut height only when Z is unwired and that
            // position is not zero to within 1e-9.
            if (Params.Input[6].SourceCount == 0 && millingSettings != null && Math.Abs(millingSettings.CurrentPosition.Z) > 1e-9)
            {
                cutZ = millingSettings.CurrentPosition.Z;
            }

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // Spacing and radius are held at least at the model tolerance, which keeps the grid
            // loops moving forward and circles non-degenerate.
            spacing = Math.Max(tol, spacing);
            radius = Math.Max(tol, radius);
            // Negative jitter is raised to zero and density is clamped to 0..1, so a density of
            // 1.5 keeps every candidate.
            radiusJitter = Math.Max(0.0, radiusJitter);
            density = Clamp01(density);

            // A single generator serves every region, so the draws for a region depend on how many
            // draws earlier regions used.
            var rng = new Random(seed);
            var stipplePaths = new List<Curve>();
            var centers = new List<Point3d>();
            var radii = new List<double>();
            int validRegions = 0, skippedRegions = 0, candidateCount = 0, rejectedByDensity = 0, insetFallbacks = 0;

            foreach (var sourceCrv in curves)
            {
                if (sourceCrv == null || !sourceCrv.IsValid || !sourceCrv.IsClosed)
                {
                    skippedRegions++;
                    continue;
                }

                var closed = sourceCrv.DuplicateCurve();
                // A curve that yields no plane is worked on world XY instead.
                if (!closed.TryGetPlane(out Plane plane, tol))
                    plane = Plane.WorldXY;

                // Optional inset. If inset collapses geometry, fall back to the original region.
                if (inset > tol)
                {
                    // The sign follows the curve's orientation so the offset moves inward; if it
                    // yields nothing, the uninset region is used and counted as a fallback.
                    double insetDistance = closed.ClosedCurveOrientation(plane.ZAxis) == CurveOrientation.Clockwise ? inset : -inset;
                    var insetted = closed.Offset(plane, insetDistance, tol, CurveOffsetCornerStyle.Sharp);
                    if (insetted != null && insetted.Length > 0)
                    {
                        closed = PickLargest(insetted);
                    }
                    else
                    {
                        insetFallbacks++;
                    }
                }

                validRegions++;

                // Work in local plane, then transform to world and set Z as a constant.
                var local = closed.DuplicateCurve();
                var planeToWorld = Transform.PlaneToPlane(Plane.WorldXY, plane);
                var worldToPlane = Transform.PlaneToPlane(plane, Plane.WorldXY);
                // Moving the region into plane coordinates lets the grid run in plain X and Y and
                // the containment test use world XY.
                local.Transform(worldToPlane);

                var bb = local.GetBoundingBox(true);
                // Grid bounds snap outward to multiples of the spacing; e.g. spacing 2.5 with X
                // from 3.7 to 9.1 gives 2.5 to 10, so columns at 2.5, 5, 7.5 and 10.
                double minX = Math.Floor(bb.Min.X / spacing) * spacing;
                double maxX = Math.Ceiling(bb.Max.X / spacing) * spacing;
                double minY = Math.Floor(bb.Min.Y / spacing) * spacing;
                double maxY = Math.Ceiling(bb.Max.Y / spacing) * spacing;

                // Adding tol to the end bound keeps the last grid line when accumulated
                // floating-point steps land just past it.
                for (double x = minX; x <= maxX + tol; x += spacing)
                {
                    for (double y = minY; y <= maxY + tol; y += spacing)
                    {
                        // Every grid point counts as a candidate, including those later found
                        // outside the region.
                        candidateCount++;

                        // One draw per candidate decides density; a rejected candidate uses no
                        // further draws.
                        if (rng.NextDouble() > density)
                        {
                            rejectedByDensity++;
                            continue;
                        }

                        // Each offset is up to 0.35 times the spacing either way, so neighbouring
                        // marks can move toward each other but the grid pattern stays visible.
                        double jx = (rng.NextDouble() * 2.0 - 1.0) * spacing * 0.35;
                        double jy = (rng.NextDouble() * 2.0 - 1.0) * spacing * 0.35;
                        var candidate = new Point3d(x + jx, y + jy, 0.0);
                        var contain = local.Contains(candidate, Plane.WorldXY, tol);

                        // Points on the boundary are kept as well as those inside; points outside
                        // use their jitter draws but add nothing.
                        if (contain != PointContainment.Inside &&
                            contain != PointContainment.Coincident)
                            continue;

                        // The point is mapped back to world space and its Z then replaced, so
                        // every mark lies at the cut height whatever the region's plane.
                        candidate.Transform(planeToWorld);
                        candidate.Z = cutZ;

                        // The radius varies by up to the jitter fraction either way; with radius
                        // 0.45 and jitter 0.35 it ranges from about 0.29 to 0.61, and jitter above
                        // 1 can drive it to the tolerance floor.
                        double r = radius * (1.0 + (rng.NextDouble() * 2.0 - 1.0) * radiusJitter);
                        r = Math.Max(tol, r);

                        // Circles lie in a plane normal to world Z, so on a tilted region they
                        // stay horizontal.
                        var circlePlane = new Plane(candidate, Vector3d.ZAxis);
                        var circle = new Circle(circlePlane, r).ToNurbsCurve();
                        // The mark's index is its position in the output list, counted across all
                        // regions.
                        SetMarkMetadata(circle, "Stipple", stipplePaths.Count, r, cutZ);

                        stipplePaths.Add(circle);
                        centers.Add(candidate);
                        radii.Add(r);
                    }
                }
            }

            DA.SetDataList(0, stipplePaths);
            DA.SetDataList(1, centers);
            DA.SetDataList(2, radii);

            // Spacing and radius in the summary are the values after stream defaults and clamping,
            // as actually used.
            DA.SetData(3,
                $"Input Regions: {curves.Count}\n" +
                $"Valid Regions: {validRegions}\n" +
                $"Skipped Regions: {skippedRegions}\n" +
                $"Inset Fallbacks: {insetFallbacks}\n" +
                $"Candidate Marks: {candidateCount}\n" +
                $"Rejected By Density: {rejectedByDensity}\n" +
                $"Output Marks: {stipplePaths.Count}\n" +
                $"Stream Tool Diameter: {(toolDiameter > 0.0 ? toolDiameter.ToString("0.###") : "Unset")}\n" +
                $"Spacing: {spacing:0.###}\n" +
                $"Dot Radius: {radius:0.###}\n" +
                $"Cut Z: {cutZ:0.###}");

            // A warning rather than an error, since empty output can come from valid but sparse
            // settings.
            if (stipplePaths.Count == 0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Stipple Milling generated no marks. Check closed regions, spacing, density, inset, and dot radius.");
            }
        }

        /// <summary>
        /// Chooses the offset piece with the greatest length; the caller passes only non-empty
        /// arrays, since curves[0] is read without a check.
        /// </summary>
        private static Curve PickLargest(Curve[] curves)
        {
            var best = curves[0];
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
        /// Each key is written in its own try so one failed write neither skips the rest nor stops
        /// the solve.
        /// </summary>
        private static void SetMarkMetadata(Curve curve, string type, int index, double radius, double cutZ)
        {
            try { curve.UserDictionary.Set("MillingMarkType", type); } catch { }
            try { curve.UserDictionary.Set("MarkIndex", index); } catch { }
            try { curve.UserDictionary.Set("MarkRadius", radius); } catch { }
            try { curve.UserDictionary.Set("CutZ", cutZ); } catch { }
        }

        private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));

        public override Guid ComponentGuid
            => new Guid("F28D17F1-7257-48B4-8F32-A36C4EA8B9EF");

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("MillStippleIcon.png");
    }
}
