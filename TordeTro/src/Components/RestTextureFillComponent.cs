/*
 * Finds the parts of closed stock regions not yet cleared and fills them with short hatch strokes.
 * Each valid closed stock curve has every closed cleared curve subtracted from it in turn, and the
 * closed pieces that remain at or above the minimum area become rest regions. Each rest region is
 * then crossed by parallel stripe lines at the given angle and spacing. Each stripe is clipped to
 * the inside of its region, and each clipped run is split into evenly pitched line strokes that
 * are flattened to the cut Z and tagged with user-dictionary metadata. A connected milling stream
 * can supply spacing, stroke length and cut Z when those inputs have no wires.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro.Components
{
    /// <summary>
    /// Finds closed stock/pocket areas that were not cleared and fills those rest islands with short texture strokes.
    /// </summary>
    public class RestTextureFillComponent : GH_Component
    {
        public RestTextureFillComponent()
          : base("Rest Texture Fill", "MillRestTex",
              "Finds remaining closed 2D areas after subtracting cleared regions and fills those rest islands with short texture hatch marks.",
              "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Stock Regions", "S", "Closed stock or pocket regions to consider.", GH_ParamAccess.list);
            p.AddCurveParameter("Cleared Regions", "C", "Closed regions already cleared by a prior operation.", GH_ParamAccess.list);
            p.AddNumberParameter("Spacing", "Sp", "Rest texture hatch row spacing.", GH_ParamAccess.item, 1.25);
            p.AddNumberParameter("Stroke Length", "L", "Nominal short hatch stroke length.", GH_ParamAccess.item, 4.0);
            p.AddNumberParameter("Angle", "A", "Hatch angle in degrees.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Cut Z", "Z", "Z value assigned to generated rest texture strokes.", GH_ParamAccess.item, -0.5);
            p.AddNumberParameter("Min Area", "Area", "Ignore rest islands smaller than this area.", GH_ParamAccess.item, 0.0);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream. When connected, unwired spacing/length/depth inputs can inherit from tool diameter and current Z.", GH_ParamAccess.item);
            // Only the cleared regions (index 1) and the stream (index 7) may be left empty. With
            // no cleared regions, every valid closed stock curve passes through unchanged as a
            // rest region, subject only to the area filter.
            p[1].Optional = true;
            p[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Rest Regions", "R", "Closed rest regions after subtracting cleared areas.", GH_ParamAccess.list);
            p.AddCurveParameter("Texture Strokes", "T", "Short hatch strokes clipped to rest regions.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable rest texture summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> stockRegions = new List<Curve>();
            List<Curve> clearedRegions = new List<Curve>();
            double spacing = 1.25;
            double strokeLength = 4.0;
            double angleDegrees = 0.0;
            double cutZ = -0.5;
            double minArea = 0;
            GH_GCodeSettings stream = null;

            // Without stock regions the solve ends here and no output is set.
            if (!DA.GetDataList(0, stockRegions)) return;
            DA.GetDataList(1, clearedRegions);
            DA.GetData(2, ref spacing);
            DA.GetData(3, ref strokeLength);
            DA.GetData(4, ref angleDegrees);
            DA.GetData(5, ref cutZ);
            DA.GetData(6, ref minArea);
            DA.GetData(7, ref stream);

            // If the stream is absent or not milling settings, settings is null, so no value below
            // is inherited.
            MillingGCodeSettings settings = stream?.Value as MillingGCodeSettings;
            double? streamDiameter = settings?.Tool?.Diameter;
            // A missing diameter becomes 0, which skips the inheritance block.
            double toolDiameter = streamDiameter.GetValueOrDefault();
            if (toolDiameter > 0)
            {
                // SourceCount counts wires only, so a value typed into an unwired input is still
                // replaced. For example, a 6 mm tool gives a spacing of 2.7 and a stroke length of
                // 12.
                if (Params.Input[2].SourceCount == 0) spacing = toolDiameter * 0.45;
                if (Params.Input[3].SourceCount == 0) strokeLength = toolDiameter * 2.0;
            }
            // The stream Z is taken only when it is nonzero beyond 1e-9, so a current Z of exactly
            // 0 leaves the input or default -0.5 in place.
            if (Params.Input[5].SourceCount == 0 && settings != null && Math.Abs(settings.CurrentPosition.Z) > 1e-9)
            {
                cutZ = settings.CurrentPosition.Z;
            }

            // Clamping spacing and stroke length to at least the tolerance keeps the row count and
            // the piece division later on from using zero or negative divisors.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            spacing = Math.Max(tol, spacing);
            strokeLength = Math.Max(tol, strokeLength);
            minArea = Math.Max(0.0, minArea);

            // Open or invalid cleared curves are dropped silently and do not count toward skipped
            // regions.
            List<Curve> cleared = FilterClosed(clearedRegions);
            List<Curve> restRegions = new List<Curve>();
            int skippedRegions = 0;
            int booleanFallbacks = 0;

            foreach (Curve stock in stockRegions)
            {
                // Only stock curves are counted as skipped, and this count appears in the summary.
                if (stock == null || !stock.IsValid || !stock.IsClosed)
                {
                    skippedRegions++;
                    continue;
                }

                // The stock is duplicated so that a region surviving unchanged is output as a
                // separate object from the input curve.
                List<Curve> current = new List<Curve> { stock.DuplicateCurve() };
                // Each cleared region is subtracted from every current piece. A difference can
                // split a piece into several, and all of them carry on to the next cleared region.
                foreach (Curve clear in cleared)
                {
                    List<Curve> next = new List<Curve>();
                    foreach (Curve region in current)
                    {
                        Curve[] difference = Curve.CreateBooleanDifference(region, clear, tol);
                        // When the boolean returns nothing the region is kept unchanged and
                        // counted as a fallback, unless it lies wholly inside the cleared region
                        // and so has nothing left to machine.
                        if (difference == null || difference.Length == 0)
                        {
                            if (Curve.PlanarClosedCurveRelationship(region, clear, Plane.WorldXY, tol) == RegionContainment.AInsideB)
                                continue;
                            next.Add(region);
                            booleanFallbacks++;
                            continue;
                        }

                        // Open or invalid pieces returned by the boolean are discarded.
                        foreach (Curve result in difference)
                        {
                            if (result != null && result.IsValid && result.IsClosed)
                            {
                                next.Add(result);
                            }
                        }
                    }
                    current = next;
                }

                foreach (Curve rest in current)
                {
                    if (rest == null || !rest.IsValid || !rest.IsClosed) continue;
                    // If the area computation fails, the area counts as 0, so such a region is
                    // still kept when Min Area is 0 (0 < 0 is false).
                    double area = AreaMassProperties.Compute(rest)?.Area ?? 0.0;
                    if (area < minArea) continue;
                    restRegions.Add(rest);
                }
            }

            List<Curve> strokes = new List<Curve>();
            int candidateRows = 0;
            int clippedRuns = 0;
            foreach (Curve region in restRegions)
            {
                // A region that is not planar within tolerance falls back to world XY for the
                // containment tests.
                if (!region.TryGetPlane(out Plane plane, tol)) plane = Plane.WorldXY;
                List<LineCurve> stripes = MakeStripeLines(region.GetBoundingBox(true), spacing, angleDegrees);
                // The row count includes every stripe over the bounding box, even ones that never
                // touch the region.
                candidateRows += stripes.Count;
                foreach (LineCurve stripe in stripes)
                {
                    foreach (Curve run in ClipStripeToRegion(region, stripe, plane, tol))
                    {
                        double runLength = run.GetLength();
                        if (runLength <= tol) continue;
                        clippedRuns++;

                        // Worked example: a run of 10 with a stroke length of 4 gives floor(2.5) =
                        // 2 pieces and a pitch of 5. The centres fall at 2.5 and 7.5, giving
                        // strokes from 0.5 to 4.5 and from 5.5 to 9.5. A run of 3 gives 1 piece,
                        // which is shortened to 3 and spans the whole run.
                        int pieces = Math.Max(1, (int)Math.Floor(runLength / strokeLength));
                        double pitch = runLength / pieces;
                        for (int i = 0; i < pieces; i++)
                        {
                            double t = (i + 0.5) * pitch;
                            // The arc-length position is converted to a curve parameter, and a
                            // piece whose conversion fails is skipped.
                            if (!run.LengthParameter(t, out double localT)) continue;
                            Point3d point = run.PointAt(localT);
                            Vector3d tangent = run.TangentAt(localT);
                            // The tangent is flattened to XY. A vertical tangent cannot be
                            // unitized and falls back to the X axis.
                            tangent.Z = 0.0;
                            if (!tangent.Unitize()) tangent = Vector3d.XAxis;
                            double pieceLength = Math.Min(strokeLength, runLength);
                            Point3d start = point - tangent * (pieceLength * 0.5);
                            Point3d end = point + tangent * (pieceLength * 0.5);
                            // Both ends are forced to the cut Z, so strokes lie flat at cut depth
                            // whatever the height of the region.
                            start.Z = cutZ;
                            end.Z = cutZ;
                            LineCurve stroke = new LineCurve(start, end);
                            // The mark index is the stroke's position in the output list, counted
                            // across all regions.
                            SetMarkMetadata(stroke, "RestTexture", strokes.Count, cutZ);
                            strokes.Add(stroke);
                        }
                    }
                }
            }

            DA.SetDataList(0, restRegions);
            DA.SetDataList(1, strokes);
            DA.SetData(2,
                $"Stock Regions: {stockRegions.Count}\n" +
                $"Cleared Regions: {cleared.Count}\n" +
                $"Skipped Stock Regions: {skippedRegions}\n" +
                $"Boolean Fallbacks: {booleanFallbacks}\n" +
                $"Rest Regions: {restRegions.Count}\n" +
                $"Candidate Rows: {candidateRows}\n" +
                $"Clipped Runs: {clippedRuns}\n" +
                $"Texture Strokes: {strokes.Count}\n" +
                $"Spacing: {spacing:0.###}\n" +
                $"Stroke Length: {strokeLength:0.###}\n" +
                $"Stream Tool Diameter: {(toolDiameter > 0 ? toolDiameter.ToString("0.###") : "None")}\n" +
                $"Cut Z: {cutZ:0.###}");

            // This warning also fires when every stock curve was skipped or every piece fell below
            // Min Area.
            if (restRegions.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Rest Texture Fill found no rest regions. Check closed stock/cleared curves and Min Area.");
            }
        }

        /// <summary>
        /// Returns a new list holding only the non-null, valid, closed curves. A null input gives
        /// an empty list.
        /// </summary>
        private static List<Curve> FilterClosed(IEnumerable<Curve> curves)
        {
            List<Curve> result = new List<Curve>();
            if (curves == null) return result;
            foreach (Curve curve in curves)
            {
                if (curve != null && curve.IsValid && curve.IsClosed)
                {
                    result.Add(curve);
                }
            }
            return result;
        }

        /// <summary>
        /// Splits a stripe at both of its ends and at every crossing with the region, using both
        /// ends of any overlap. It sorts and merges these parameters, then yields the spans whose
        /// midpoint lies inside or on the region. Between consecutive crossings a span is wholly
        /// inside or wholly outside, so the midpoint test classifies the whole span. Because it
        /// yields lazily, the work runs as the caller enumerates.
        /// </summary>
        private static IEnumerable<Curve> ClipStripeToRegion(Curve region, Curve stripe, Plane plane, double tolerance)
        {
            List<double> cuts = new List<double> { stripe.Domain.T0, stripe.Domain.T1 };
            CurveIntersections hits = Intersection.CurveCurve(region, stripe, tolerance, tolerance);
            if (hits != null)
            {
                foreach (IntersectionEvent hit in hits)
                {
                    if (hit.IsPoint)
                    {
                        cuts.Add(hit.ParameterB);
                    }
                    else
                    {
                        cuts.Add(hit.OverlapB.T0);
                        cuts.Add(hit.OverlapB.T1);
                    }
                }
            }

            cuts.Sort();
            List<double> unique = new List<double>();
            foreach (double cut in cuts)
            {
                // Each cut is compared with the last kept value only, so a chain of cuts each
                // within tolerance of the one before collapses into its first value.
                if (unique.Count == 0 || Math.Abs(cut - unique[unique.Count - 1]) > tolerance)
                {
                    unique.Add(cut);
                }
            }

            for (int i = 0; i < unique.Count - 1; i++)
            {
                double t0 = unique[i];
                double t1 = unique[i + 1];
                // Spans no longer than the tolerance are skipped before the more costly
                // containment test.
                if (t1 - t0 <= tolerance) continue;
                Point3d mid = stripe.PointAt((t0 + t1) * 0.5);
                PointContainment containment = region.Contains(mid, plane, tolerance);
                if (containment != PointContainment.Inside && containment != PointContainment.Coincident) continue;
                Curve run = stripe.Trim(t0, t1);
                if (run != null && run.GetLength() > tolerance)
                {
                    yield return run;
                }
            }
        }

        /// <summary>
        /// Builds parallel lines along the angle direction that cover the box. The box corners are
        /// projected onto the normal to find the offset range, and rows are laid from one spacing
        /// below that range to past its top. Example: at angle 0 the normal is Y. For a box with Y
        /// from 0 to 10 and a spacing of 3, rows = ceil(10/3) + 2 = 6, and i runs from -1 to 6,
        /// giving 8 lines at Y = -3, 0, 3, … 18.
        /// </summary>
        private static List<LineCurve> MakeStripeLines(BoundingBox bounds, double spacing, double angleDegrees)
        {
            List<LineCurve> lines = new List<LineCurve>();
            double angle = RhinoMath.ToRadians(angleDegrees);
            Vector2d direction = new Vector2d(Math.Cos(angle), Math.Sin(angle));
            // If the direction cannot be unitized, no lines are returned.
            if (!direction.Unitize()) return lines;
            Vector2d normal = new Vector2d(-direction.Y, direction.X);

            double minD = double.PositiveInfinity;
            double maxD = double.NegativeInfinity;
            foreach (Point3d corner in bounds.GetCorners())
            {
                double d = corner.X * normal.X + corner.Y * normal.Y;
                minD = Math.Min(minD, d);
                maxD = Math.Max(maxD, d);
            }

            // Each line is 2.5 times the box's XY diagonal long and centred on the box centre
            // along the direction. It therefore reaches past every corner at any angle.
            double diagonal = Math.Sqrt(bounds.Diagonal.X * bounds.Diagonal.X + bounds.Diagonal.Y * bounds.Diagonal.Y) * 2.5;
            int rows = (int)Math.Ceiling((maxD - minD) / spacing) + 2;
            double sourceAlong = bounds.Center.X * direction.X + bounds.Center.Y * direction.Y;
            for (int i = -1; i <= rows; i++)
            {
                double d = minD + i * spacing;
                // Each line centre uses the along-direction position of the box centre and the
                // row's offset along the normal.
                Point2d center = new Point2d(direction.X * sourceAlong + normal.X * d, direction.Y * sourceAlong + normal.Y * d);
                Vector2d half = direction * (diagonal * 0.5);
                lines.Add(new LineCurve(
                    new Point3d(center.X - half.X, center.Y - half.Y, bounds.Center.Z),
                    new Point3d(center.X + half.X, center.Y + half.Y, bounds.Center.Z)));
            }
            return lines;
        }

        private static void SetMarkMetadata(Curve curve, string type, int index, double cutZ)
        {
            // Each key is written in its own try, so one failed write does not stop the others.
            // Failures are ignored.
            try { curve.UserDictionary.Set("MillingMarkType", type); } catch { }
            try { curve.UserDictionary.Set("MarkIndex", index); } catch { }
            try { curve.UserDictionary.Set("CutZ", cutZ); } catch { }
        }

        public override Guid ComponentGuid => new Guid("1381F89D-6C03-4D29-A2F0-99AF3CB2F5B7");

        protected override Bitmap Icon => IconLoader.Load("RestMachining.png");
    }
}
