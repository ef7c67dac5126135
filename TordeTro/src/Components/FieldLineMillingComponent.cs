/*
 * Builds milling paths by tracing streamlines through a planar direction field inside each closed
 * region. Each region, and every attractor and repellor, is mapped into world XY. A grid of seeds
 * snapped to multiples of the seed spacing is tested for containment, and each inside seed is
 * traced backward and forward: EvaluateField gives the raw direction, and Trace smooths it and
 * stops at the boundary. Each joined trace is mapped back to its region's plane and then either
 * pulled onto the target Brep or set to the cut Z. OrderNearest sequences all paths greedily and
 * produces connecting preview lines. A connected milling stream can supply spacing, step and cut Z
 * for unwired inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Generates flowing milling paths from attractor/repellor fields inside closed regions.
    /// Paths are grouped by nearest-endpoint sorting for readable tool sequencing.
    /// </summary>
    public class FieldLineMillingComponent : GH_Component
    {
        public FieldLineMillingComponent()
            : base("Field Line Milling", "MillField",
                "Generates flowing milling paths from attractor and repellor fields inside closed regions, with optional closest-surface projection.",
                "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => TordeTro.Helpers.IconLoader.Load("MillFieldLineIcon.png");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Regions", "R", "Closed planar regions used for seed placement and field containment.", GH_ParamAccess.list);
            p.AddPointParameter("Attractors", "A", "Points that pull and optionally swirl field lines.", GH_ParamAccess.list);
            p.AddPointParameter("Repellors", "Rep", "Optional points that push field lines away.", GH_ParamAccess.list);
            p.AddBrepParameter("Target Surface", "Srf", "Optional Brep used to pull generated field lines onto a surface.", GH_ParamAccess.item);
            p.AddNumberParameter("Seed Spacing", "SS", "Spacing between streamline seed points.", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Step Length", "Step", "Tracing step length along the field.", GH_ParamAccess.item, 1.0);
            p.AddIntegerParameter("Max Steps", "Max", "Maximum tracing steps in each direction from each seed.", GH_ParamAccess.item, 80);
            p.AddNumberParameter("Base Angle", "A0", "Base field direction in degrees.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Influence Radius", "Rin", "Radius of attractor and repellor influence.", GH_ParamAccess.item, 30.0);
            p.AddNumberParameter("Attractor Strength", "AS", "Strength of attraction toward attractor points.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Repellor Strength", "RS", "Strength of repulsion away from repellor points.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Swirl Strength", "Sw", "Tangential rotation around attractors; useful for visible tooling flow.", GH_ParamAccess.item, 0.6);
            p.AddNumberParameter("Inertia", "I", "Direction smoothing from 0=no smoothing to 0.95=very smooth.", GH_ParamAccess.item, 0.65);
            p.AddNumberParameter("Cut Z", "Z", "Z value used when no target surface is connected.", GH_ParamAccess.item, -0.5);
            p.AddNumberParameter("Surface Offset", "Off", "Normal offset from Target Surface when surface projection is used.", GH_ParamAccess.item, 0.0);
            p.AddParameter(new Param_GCodeSettings(),
                "Milling Stream", "Stream",
                "Optional milling stream. When connected, unwired seed/step/depth inputs can inherit from tool diameter and current Z.",
                GH_ParamAccess.item);
            // Attractors, repellors, target surface and milling stream may be left unwired; the
            // regions list is required.
            p[1].Optional = true; p[2].Optional = true; p[3].Optional = true; p[15].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Field Paths", "P", "Generated field-line milling paths.", GH_ParamAccess.list);
            p.AddPointParameter("Seeds", "S", "Accepted seed points.", GH_ParamAccess.list);
            p.AddCurveParameter("Preview Links", "L", "Rapid-link preview between generated field paths.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "Sum", "Readable field-line generation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var regions = new List<Curve>();
            var attractors = new List<Point3d>();
            var repellors = new List<Point3d>();
            Brep targetSurface = null;
            double spacing = 5.0;
            double stepLength = 1.0;
            int maxSteps = 80;
            double baseAngle = 0.0;
            double influenceRadius = 30.0;
            double attractorStrength = 1.0;
            double repellorStrength = 1.0;
            double swirlStrength = 0.6;
            double inertia = 0.65;
            double cutZ = -0.5;
            double surfaceOffset = 0.0;
            GH_GCodeSettings streamValue = null;

            if (!DA.GetDataList(0, regions)) return;
            DA.GetDataList(1, attractors);
            DA.GetDataList(2, repellors);
            DA.GetData(3, ref targetSurface);
            DA.GetData(4, ref spacing);
            DA.GetData(5, ref stepLength);
            DA.GetData(6, ref maxSteps);
            DA.GetData(7, ref baseAngle);
            DA.GetData(8, ref influenceRadius);
            DA.GetData(9, ref attractorStrength);
            DA.GetData(10, ref repellorStrength);
            DA.GetData(11, ref swirlStrength);
            DA.GetData(12, ref inertia);
            DA.GetData(13, ref cutZ);
            DA.GetData(14, ref surfaceOffset);
            DA.GetData(15, ref streamValue);

            // A stream value that is not milling settings yields null here, so every
            // stream-derived default below is skipped.
            var stream = streamValue?.Value as MillingGCodeSettings;
            if ((stream?.Tool?.Diameter is double toolDiameter) && toolDiameter > 0)
            {
                // Inputs with no wire take tool-based values even if a value was typed on the
                // component. A tool of diameter 6 gives spacing 7.5 and step 2.1.
                if (Params.Input[4].SourceCount == 0) spacing = toolDiameter * 1.25;
                if (Params.Input[5].SourceCount == 0) stepLength = toolDiameter * 0.35;
            }
            // A stream Z of effectively zero is treated as unset, so the Cut Z input value is
            // kept.
            if (Params.Input[13].SourceCount == 0 && stream != null && Math.Abs(stream.CurrentPosition.Z) > 1e-9)
            {
                cutZ = stream.CurrentPosition.Z;
            }
            // Model tolerance, or 0.01 without an active document, sets the floor for spacing,
            // step and radius. It is also the containment tolerance used throughout.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            spacing = Math.Max(tolerance, spacing);
            stepLength = Math.Max(tolerance, stepLength);
            maxSteps = Math.Max(1, maxSteps);
            influenceRadius = Math.Max(tolerance, influenceRadius);
            // The 0.95 cap means the field always contributes at least 5 percent of each step's
            // direction, so traces can still turn.
            inertia = Math.Max(0.0, Math.Min(0.95, inertia));

            var paths = new List<Curve>();
            var accepted = new List<Point3d>();
            int skippedRegions = 0;
            int candidateSeeds = 0;
            int shortTraces = 0;
            int projected = 0;
            int rejectedSurfaceSamples = 0;
            // An invalid Brep is ignored, and every point uses Cut Z instead.
            bool surfaceProjection = targetSurface != null && targetSurface.IsValid;

            foreach (var source in regions)
            {
                // Open or invalid curves are counted and skipped; only a closed curve can give a
                // containment test.
                if (source == null || !source.IsValid || !source.IsClosed)
                {
                    skippedRegions++;
                    continue;
                }

                var localRegion = source.DuplicateCurve();
                // A closed curve that is not planar within tolerance is treated as lying in world
                // XY, which makes both transforms identity.
                if (!localRegion.TryGetPlane(out Plane regionPlane, tolerance))
                {
                    regionPlane = Plane.WorldXY;
                }

                // All seeding and tracing happen in world XY at Z = 0; toSource maps the results
                // back onto the region's plane.
                var toWorldXY = Transform.PlaneToPlane(regionPlane, Plane.WorldXY);
                var toSource = Transform.PlaneToPlane(Plane.WorldXY, regionPlane);
                var planarRegion = localRegion.DuplicateCurve();
                planarRegion.Transform(toWorldXY);

                // Done per region because each region may have its own plane. A point's distance
                // from that plane is discarded.
                var planarAttractors = ProjectPointsToPlane(attractors, toWorldXY);
                var planarRepellors = ProjectPointsToPlane(repellors, toWorldXY);

                var bbox = planarRegion.GetBoundingBox(true);
                // Snapping to whole multiples of spacing makes the grid cover the box. With
                // spacing 5 and X from 3.2 to 12.1, seeds run at X = 0, 5, 10 and 15.
                double xStart = Math.Floor(bbox.Min.X / spacing) * spacing;
                double xEnd = Math.Ceiling(bbox.Max.X / spacing) * spacing;
                double yStart = Math.Floor(bbox.Min.Y / spacing) * spacing;
                double yEnd = Math.Ceiling(bbox.Max.Y / spacing) * spacing;

                // The tolerance margin keeps the last column and row despite rounding drift from
                // repeated addition.
                for (double x = xStart; x <= xEnd + tolerance; x += spacing)
                {
                    for (double y = yStart; y <= yEnd + tolerance; y += spacing)
                    {
                        // Every grid point counts, including those rejected as outside.
                        candidateSeeds++;
                        var seed = new Point3d(x, y, 0.0);
                        if (!IsInside(planarRegion, seed, tolerance))
                        {
                            continue;
                        }

                        // Both traces start at the seed. The backward one follows the negated
                        // field, so together they extend the line both ways.
                        var backward = Trace(seed, -1.0, planarRegion, planarAttractors, planarRepellors, baseAngle,
                            influenceRadius, attractorStrength, repellorStrength, swirlStrength, inertia, stepLength, maxSteps, tolerance);
                        var forward = Trace(seed, 1.0, planarRegion, planarAttractors, planarRepellors, baseAngle,
                            influenceRadius, attractorStrength, repellorStrength, swirlStrength, inertia, stepLength, maxSteps, tolerance);

                        var flat = CombineBidirectional(backward, forward);
                        // A count below 2 means both traces stopped before their first step,
                        // leaving only the seed.
                        if (flat.Count < 2)
                        {
                            shortTraces++;
                            continue;
                        }

                        var sourcePoints = new List<Point3d>();
                        for (int i = 0; i < flat.Count; i++)
                        {
                            var wp = flat[i];
                            wp.Transform(toSource);

                            if (surfaceProjection)
                            {
                                // Samples with no closest point are dropped and counted, which can
                                // leave the path too short. Found points are lifted along the
                                // unitized normal by the surface offset, with Z used when the
                                // normal is zero.
                                if (targetSurface.ClosestPoint(wp, out Point3d closest, out _, out _, out _, 0.0, out Vector3d normal))
                                {
                                    if (!normal.Unitize()) normal = Vector3d.ZAxis;
                                    sourcePoints.Add(closest + normal * surfaceOffset);
                                    projected++;
                                }
                                else
                                {
                                    rejectedSurfaceSamples++;
                                }
                            }
                            else
                            {
                                // Without a surface, every point's world Z is replaced by Cut Z,
                                // so a path in a tilted region becomes horizontal.
                                wp.Z = cutZ;
                                sourcePoints.Add(wp);
                            }
                        }

                        if (sourcePoints.Count < 2)
                        {
                            shortTraces++;
                            continue;
                        }

                        var ordered = new PolylineCurve(sourcePoints);
                        // MarkIndex records generation order; OrderNearest changes the output
                        // order afterwards.
                        SetMarkMetadata(ordered, "FieldLine", paths.Count, cutZ, surfaceProjection);
                        paths.Add(ordered);

                        var seedTarget = seed;
                        seedTarget.Transform(toSource);
                        // With projection, the seed takes the Z of the middle sample, index
                        // Count/2, which is 3 for 7 points.
                        seedTarget.Z = surfaceProjection
                            ? sourcePoints[sourcePoints.Count / 2].Z
                            : cutZ;
                        accepted.Add(seedTarget);
                    }
                }
            }

            // Ordering runs over all regions together, so paths from different regions can
            // interleave.
            var orderedPaths = OrderNearest(paths, out var links);
            DA.SetDataList(0, orderedPaths);
            DA.SetDataList(1, accepted);
            DA.SetDataList(2, links);
            DA.SetData(3,
                $"Input Regions: {regions.Count}\n" +
                $"Skipped Regions: {skippedRegions}\n" +
                $"Candidate Seeds: {candidateSeeds}\n" +
                $"Accepted Seeds: {accepted.Count}\n" +
                $"Field Paths: {orderedPaths.Count}\n" +
                $"Short Traces: {shortTraces}\n" +
                $"Attractors: {attractors.Count}\n" +
                $"Repellors: {repellors.Count}\n" +
                $"Seed Spacing: {spacing:0.###}\n" +
                $"Step Length: {stepLength:0.###}\n" +
                $"Influence Radius: {influenceRadius:0.###}\n" +
                $"Surface Projection: {surfaceProjection}\n" +
                $"Projected Samples: {projected}\n" +
                $"Rejected Surface Samples: {rejectedSurfaceSamples}\n" +
                $"Stream Tool Diameter: {(stream?.Tool?.Diameter is double streamToolDiameter && streamToolDiameter > 0 ? streamToolDiameter.ToString("0.###") : "None")}\n" +
                $"Cut Z: {cutZ:0.###}");

            // The warning comes after the outputs are set, so the empty lists and the summary are
            // still delivered.
            if (orderedPaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Field Line Milling generated no paths. Check closed regions, seed spacing, field strengths, and influence radius.");
            }
        }

        /// <summary>
        /// Walks from the seed in fixed steps, returning the seed plus up to maxSteps points, all
        /// at Z = 0. It stops early when the field vanishes or when the next point would fall
        /// outside the region, so every returned point lies inside or on the outline.
        /// </summary>
        private static List<Point3d> Trace(Point3d seed, double directionSign, Curve planarRegion,
            List<Point3d> attractors, List<Point3d> repellors, double baseAngle, double influenceRadius,
            double attractorStrength, double repellorStrength, double swirlStrength, double inertia,
            double stepLength, int maxSteps, double tolerance)
        {
            var path = new List<Point3d> { seed };
            var current = seed;
            // Smoothing starts from the base direction signed like the field, so the backward
            // trace starts backward.
            var previous = BaseDirection(baseAngle) * directionSign;
            for (int i = 0; i < maxSteps; i++)
            {
                var field = EvaluateField(current, attractors, repellors, baseAngle, influenceRadius,
                    attractorStrength, repellorStrength, swirlStrength);
                // Negating before smoothing makes the backward trace follow the field in reverse.
                field *= directionSign;
                // Where the forces cancel to nothing, the trace ends.
                if (field.Length <= 1e-9) break;
                field.Unitize();

                // Blends the last step direction with the new field direction. At inertia 0.65 the
                // step is 65 percent previous and 35 percent field before unitizing. If opposed
                // vectors cancel, the raw field is used instead.
                var smooth = previous * inertia + field * (1.0 - inertia);
                if (!smooth.Unitize()) smooth = field;

                var next = new Point3d(current.X + smooth.X * stepLength, current.Y + smooth.Y * stepLength, 0.0);
                if (!IsInside(planarRegion, next, tolerance))
                {
                    break;
                }

                path.Add(next);
                current = next;
                previous = smooth;
            }
            return path;
        }

        /// <summary>
        /// Sums a weak constant base direction with contributions from each attractor and repellor
        /// within influenceRadius, each scaled by Falloff. The result is not unitized, so its
        /// length tells Trace whether any direction remains.
        /// </summary>
        private static Vector2d EvaluateField(Point3d point, List<Point3d> attractors, List<Point3d> repellors,
            double baseAngle, double influenceRadius, double attractorStrength, double repellorStrength, double swirlStrength)
        {
            // The 0.35 weight lets a nearby attractor or repellor at strength 1 outweigh the base
            // direction.
            var field = BaseDirection(baseAngle) * 0.35;

            foreach (var attractor in attractors)
            {
                var toward = new Vector2d(attractor.X - point.X, attractor.Y - point.Y);
                double dist = toward.Length;
                // A point exactly on an attractor, or beyond the radius, adds nothing; this also
                // avoids unitizing a zero vector.
                if (dist <= 1e-9 || dist > influenceRadius) continue;
                toward.Unitize();
                double falloff = Falloff(dist, influenceRadius);
                field += toward * attractorStrength * falloff;
                // Swirl turns the toward vector 90 degrees counterclockwise, so a positive
                // strength circles the attractor clockwise in planar coordinates; a negative
                // strength reverses it.
                field += new Vector2d(-toward.Y, toward.X) * swirlStrength * falloff;
            }

            foreach (var repellor in repellors)
            {
                var away = new Vector2d(point.X - repellor.X, point.Y - repellor.Y);
                double dist = away.Length;
                if (dist <= 1e-9 || dist > influenceRadius) continue;
                away.Unitize();
                field += away * repellorStrength * Falloff(dist, influenceRadius);
            }

            return field;
        }

        /// <summary>
        /// The angle is measured counterclockwise from +X in the region's planar coordinates.
        /// </summary>
        private static Vector2d BaseDirection(double angleDegrees)
        {
            double radians = RhinoMath.ToRadians(angleDegrees);
            var direction = new Vector2d(Math.Cos(radians), Math.Sin(radians));
            if (!direction.Unitize()) return new Vector2d(1.0, 0.0);
            return direction;
        }

        /// <summary>
        /// Smoothstep of the remaining fraction of the radius. It gives 1 at the point, 0 at the
        /// radius, 0.5 at half the radius and about 0.84 at a quarter.
        /// </summary>
        private static double Falloff(double distance, double radius)
        {
            double t = Math.Max(0.0, Math.Min(1.0, 1.0 - distance / radius));
            return t * t * (3.0 - 2.0 * t);
        }

        private static bool IsInside(Curve region, Point3d point, double tolerance)
        {
            // Points on the outline count as inside, so seeds and steps on the boundary are kept.
            // World XY is used because the region was moved there.
            var containment = region.Contains(point, Plane.WorldXY, tolerance);
            return containment == PointContainment.Inside || containment == PointContainment.Coincident;
        }

        private static List<Point3d> ProjectPointsToPlane(IEnumerable<Point3d> points, Transform toPlane)
        {
            var result = new List<Point3d>();
            if (points == null) return result;
            foreach (var point in points)
            {
                // Mapping into the plane and then zeroing Z projects each point orthogonally onto
                // the region's plane.
                var p = point;
                p.Transform(toPlane);
                p.Z = 0.0;
                result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Skips the backward list's copy of the seed so it appears once. Backward [S, b1, b2] and
        /// forward [S, f1] become [b2, b1, S, f1].
        /// </summary>
        private static List<Point3d> CombineBidirectional(List<Point3d> backward, List<Point3d> forward)
        {
            var combined = new List<Point3d>();
            for (int i = backward.Count - 1; i >= 1; i--)
            {
                combined.Add(backward[i]);
            }
            combined.AddRange(forward);
            return combined;
        }

        /// <summary>
        /// Greedy nearest-neighbour sequencing. Starting at the first valid curve's start point, so
        /// that curve comes first unreversed, each round picks the remaining curve whose start or
        /// end lies closest to the previous end. The curve is reversed when its end is closer. Ties
        /// keep the earlier curve and its start. Curves are duplicated first, so reversals never
        /// touch the caller's curves, and null or invalid curves are dropped. Cost grows with the
        /// square of the curve count.
        /// </summary>
        private static List<Curve> OrderNearest(IEnumerable<Curve> source, out List<Curve> links)
        {
            links = new List<Curve>();
            var remaining = new List<Curve>();
            foreach (var curve in source)
            {
                if (curve != null && curve.IsValid) remaining.Add(curve.DuplicateCurve());
            }

            var ordered = new List<Curve>();
            var previousEnd = remaining.Count > 0 ? remaining[0].PointAtStart : Point3d.Origin;

            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                bool bestReversed = false;
                double bestDistance = double.PositiveInfinity;

                for (int i = 0; i < remaining.Count; i++)
                {
                    double distStart = remaining[i].PointAtStart.DistanceTo(previousEnd);
                    double distEnd = remaining[i].PointAtEnd.DistanceTo(previousEnd);
                    if (distStart < bestDistance)
                    {
                        bestDistance = distStart;
                        bestIndex = i;
                        bestReversed = false;
                    }
                    if (distEnd < bestDistance)
                    {
                        bestDistance = distEnd;
                        bestIndex = i;
                        bestReversed = true;
                    }
                }

                var next = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
                if (bestReversed) next.Reverse();

                // A link is added for each gap between consecutive paths. None is added before the
                // first path, since it begins at the starting point.
                if (previousEnd.DistanceTo(next.PointAtStart) > 1e-9)
                {
                    links.Add(new LineCurve(previousEnd, next.PointAtStart));
                }

                ordered.Add(next);
                previousEnd = next.PointAtEnd;
            }

            return ordered;
        }

        /// <summary>
        /// Each key is set in its own try, so one failed write does not skip the rest.
        /// </summary>
        private static void SetMarkMetadata(Curve curve, string type, int index, double cutZ, bool surfaceProjected)
        {
            try { curve.UserDictionary.Set("MillingMarkType", type); } catch { }
            try { curve.UserDictionary.Set("MarkIndex", index); } catch { }
            try { curve.UserDictionary.Set("CutZ", cutZ); } catch { }
            try { curve.UserDictionary.Set("SurfaceProjected", surfaceProjected); } catch { }
        }

        public override Guid ComponentGuid => new Guid("A8C58877-5680-4767-BDD5-019FC74F5C7E");
    }
}
