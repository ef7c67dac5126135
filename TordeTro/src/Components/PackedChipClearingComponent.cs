/*
 * Turns closed planar regions into textured milling toolpaths. Each region is inset by half the
 * tool diameter and then offset inward by the stepover again and again. Every ring is output
 * flattened at the cut depth and is also cut into short, evenly spaced chip curves. SolveInstance
 * reads the inputs, lets an optional milling stream supply tool diameter and Z when those inputs
 * are unwired, clamps the numbers against the document tolerance and runs the pass loop.
 * SplitIntoChips and FlattenCurveToZ build the geometry, SetMarkMetadata tags it, and OrderNearest
 * chains every chip into one sequence joined by link lines.
 */
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;
using System.Collections.Generic;

namespace TordeTro.Components
{
    public class PackedChipClearingComponent : GH_Component
    {
        public PackedChipClearingComponent()
            : base(
                "Packed Chip Clearing",
                "MillChips",
                "Creates inward offset clearing passes broken into short chip-sized milling gestures for textured, non-uniform material removal.",
                "TordeTro",
                "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Regions", "R", "Closed planar regions to clear with packed chip gestures.", GH_ParamAccess.list);
            p.AddNumberParameter("Tool Diameter", "D", "Tool diameter used for boundary inset and stepover defaults.", GH_ParamAccess.item, 3.175);
            p.AddNumberParameter("Step Over", "SO", "Distance between inward clearing passes. Values <= 0 use 45% of tool diameter.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Chip Length", "L", "Nominal cutting gesture length along each offset pass.", GH_ParamAccess.item, 8.0);
            p.AddNumberParameter("Gap", "G", "Nominal gap between chip gestures along each pass.", GH_ParamAccess.item, 1.0);
            p.AddIntegerParameter("Max Passes", "Max", "Maximum inward offset passes.", GH_ParamAccess.item, 80);
            p.AddBooleanParameter("Alternate Direction", "Alt", "Reverse every other chip/pass for a more broken clearing texture.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Cut Z", "Z", "Z value assigned to generated chip-clearing paths.", GH_ParamAccess.item, -0.5);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "Stream", "Optional milling stream providing tool diameter and current Z fallback.", GH_ParamAccess.item);
            // Index 8 is the milling stream, the ninth parameter registered above; the index must
            // follow the registration order. Marking it optional lets the component solve with
            // nothing connected there.
            Params.Input[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Chip Paths", "P", "Short chip-sized clearing gestures.", GH_ParamAccess.list);
            p.AddCurveParameter("Offset Passes", "O", "Full inward offset passes used as the source paths.", GH_ParamAccess.list);
            p.AddCurveParameter("Preview Links", "L", "Rapid-link preview between ordered chip paths.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable packed chip clearing summary.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Returns early with empty outputs when no region list arrives. Otherwise the clamped
        /// settings apply to every region, and chips from all regions are collected before a single
        /// ordering step.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var regions = new List<Curve>();
            double toolDiameter = 3.175;
            double stepOver = 0.0;
            double chipLength = 8.0;
            double gap = 1.0;
            int maxPasses = 80;
            bool alternateDirection = true;
            double cutZ = -0.5;
            GH_GCodeSettings streamWrapper = null;

            if (!DA.GetDataList(0, regions)) return;
            DA.GetData(1, ref toolDiameter);
            DA.GetData(2, ref stepOver);
            DA.GetData(3, ref chipLength);
            DA.GetData(4, ref gap);
            DA.GetData(5, ref maxPasses);
            DA.GetData(6, ref alternateDirection);
            DA.GetData(7, ref cutZ);
            DA.GetData(8, ref streamWrapper);

            // The cast gives null when the wrapper is empty or holds a different settings type,
            // and then neither stream fallback below applies.
            var stream = streamWrapper?.Value as MillingGCodeSettings;
            var streamToolDiameter = stream?.Tool?.Diameter;
            // The stream diameter wins only when nothing is wired into the diameter input, so a
            // wired value always takes precedence over the stream.
            if (streamToolDiameter is > 0 && Params.Input[1].SourceCount == 0)
            {
                toolDiameter = streamToolDiameter.Value;
            }

            // A stream Z within 1e-9 of zero is treated as unset, so the Cut Z input (default
            // -0.5) stays in effect in that case.
            if (Params.Input[7].SourceCount == 0 && stream != null && System.Math.Abs(stream.CurrentPosition.Z) > 1e-9)
            {
                cutZ = stream.CurrentPosition.Z;
            }

            // Falls back to 0.01 when no Rhino document is open; every length and area check below
            // is scaled by this value.
            var tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            toolDiameter = System.Math.Max(tol, toolDiameter);
            // Stepover at or below tolerance switches to 45% of the tool diameter; for example, D
            // = 3.175 gives 1.42875. Gap may be zero, which makes the chips touch end to end.
            stepOver = stepOver > tol ? stepOver : toolDiameter * 0.45;
            chipLength = System.Math.Max(tol, chipLength);
            gap = System.Math.Max(0.0, gap);
            maxPasses = System.Math.Max(1, maxPasses);

            var allOffsetPasses = new List<Curve>();
            var allChips = new List<Curve>();
            int validRegions = 0;
            int skippedRegions = 0;
            int offsetFailures = 0;
            int sourceChipSegments = 0;

            foreach (var source in regions)
            {
                // Null, invalid and open curves are counted as skipped and never reach the offset
                // code, which needs a closed boundary.
                if (source == null || !source.IsValid || !source.IsClosed)
                {
                    skippedRegions++;
                    continue;
                }

                validRegions++;
                // A curve that is not planar within tolerance is still processed, with WorldXY
                // used as its offset plane.
                if (!source.TryGetPlane(out var plane, tol))
                {
                    plane = Plane.WorldXY;
                }

                var currentRegions = new List<Curve>();
                var boundary = source.DuplicateCurve();
                // The negative offsets below go inward only on a counter-clockwise region.
                if (boundary.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise) boundary.Reverse();
                // The first inset keeps the tool edge on the boundary. If it fails outright, the
                // un-inset boundary is used instead and a failure is counted. If it succeeds but
                // every piece is filtered out, no pass runs for this region and no failure is
                // counted.
                var insetRegions = boundary.Offset(plane, -toolDiameter * 0.5, tol, CurveOffsetCornerStyle.Round);
                if (insetRegions != null && insetRegions.Length > 0)
                {
                    foreach (var inset in insetRegions)
                    {
                        if (inset != null && inset.IsValid && inset.IsClosed && inset.GetLength() > tol)
                        {
                            currentRegions.Add(inset);
                        }
                    }
                }
                else
                {
                    currentRegions.Add(boundary);
                    offsetFailures++;
                }

                // Stops after maxPasses or as soon as no ring survives the inward offset, so a
                // small region ends after only a few passes.
                for (int pass = 0; pass < maxPasses && currentRegions.Count > 0; pass++)
                {
                    var nextRegions = new List<Curve>();
                    foreach (var current in currentRegions)
                    {
                        if (current == null || !current.IsValid || current.GetLength() <= tol)
                            continue;

                        // The pass curve is flattened for output, but the chips are split from the
                        // unflattened ring, and the next offset is also taken from the unflattened
                        // ring.
                        var passCurve = FlattenCurveToZ(current, cutZ, tol);
                        if (passCurve != null && passCurve.GetLength() > tol)
                        {
                            // The index records the creation order across all regions, not the
                            // position in the later ordered output.
                            SetMarkMetadata(passCurve, "ChipPass", allOffsetPasses.Count, pass, cutZ);
                            allOffsetPasses.Add(passCurve);
                        }

                        foreach (var chip in SplitIntoChips(current, chipLength, gap, pass, alternateDirection, cutZ, tol))
                        {
                            SetMarkMetadata(chip, "PackedChip", allChips.Count, pass, cutZ);
                            allChips.Add(chip);
                            sourceChipSegments++;
                        }

                        // One inward offset may return several closed curves, for example when the
                        // ring pinches into separate islands; each one becomes its own region on
                        // the next pass.
                        var inward = current.Offset(plane, -stepOver, tol, CurveOffsetCornerStyle.Round);
                        if (inward == null || inward.Length == 0)
                        {
                            // An empty offset usually means the ring has shrunk away, which is why
                            // the summary labels this counter as failures or stops.
                            offsetFailures++;
                            continue;
                        }

                        foreach (var offset in inward)
                        {
                            if (offset != null && offset.IsValid && offset.IsClosed && offset.GetLength() > tol)
                            {
                                // The area must exceed tolerance squared (0.0001 at tol 0.01).
                                // This drops slivers that pass the length check but enclose almost
                                // nothing.
                                var area = AreaMassProperties.Compute(offset)?.Area ?? 0.0;
                                if (area > tol * tol)
                                {
                                    nextRegions.Add(offset);
                                }
                            }
                        }
                    }

                    currentRegions = nextRegions;
                }
            }

            // Chips are reordered, and reversed unless they alternate direction, only after all
            // regions are processed, so the order in the output does not follow region or pass
            // order.
            var orderedChips = OrderNearest(allChips, !alternateDirection, out var links);
            DA.SetDataList(0, orderedChips);
            DA.SetDataList(1, allOffsetPasses);
            DA.SetDataList(2, links);
            DA.SetData(3,
                $"Input Regions: {regions.Count}\n" +
                $"Valid Regions: {validRegions}\n" +
                $"Skipped Regions: {skippedRegions}\n" +
                $"Offset Failures/Stops: {offsetFailures}\n" +
                $"Offset Passes: {allOffsetPasses.Count}\n" +
                $"Source Chip Segments: {sourceChipSegments}\n" +
                $"Output Chip Paths: {orderedChips.Count}\n" +
                $"Stream Tool Diameter: {(streamToolDiameter is > 0 ? streamToolDiameter.Value.ToString("0.###") : "Unset")}\n" +
                $"Tool Diameter: {toolDiameter:0.###}\n" +
                $"Step Over: {stepOver:0.###}\n" +
                $"Chip Length: {chipLength:0.###}\n" +
                $"Gap: {gap:0.###}\n" +
                $"Cut Z: {cutZ:0.###}");

            // The summary is written even when no chips result; this warning is the only other
            // signal of that case.
            if (orderedChips.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Packed Chip Clearing generated no chip paths. Check closed regions, tool diameter, stepover, and chip length.");
            }
        }

        /// <summary>
        /// Chips are laid out from the curve start at a fixed pitch of chip length plus gap. With
        /// length 30, chip 8 and gap 1, the pitch is 9 and the count is 3, so the chips cover 0–8,
        /// 9–17 and 18–26 and the last 4 units stay uncut. A curve shorter than one pitch still
        /// yields one chip of its full length.
        /// </summary>
        private static IEnumerable<Curve> SplitIntoChips(Curve source, double chipLength, double gap, int passIndex, bool alternateDirection, double cutZ, double tolerance)
        {
            double length = source.GetLength();
            if (length <= tolerance)
                yield break;

            double advance = System.Math.Max(tolerance, chipLength + gap);
            int count = System.Math.Max(1, (int)System.Math.Floor(length / advance));

            for (int i = 0; i < count; i++)
            {
                double startDistance = i * advance;
                // The end is clipped to the curve length, which only matters for the single forced
                // chip on a short curve.
                double endDistance = System.Math.Min(length, startDistance + chipLength);
                if (endDistance - startDistance <= tolerance)
                    continue;

                // LengthParameter turns an arc-length distance into a curve parameter. A chip is
                // silently dropped if either conversion fails.
                if (!source.LengthParameter(startDistance, out var t0))
                    continue;
                if (!source.LengthParameter(endDistance, out var t1))
                    continue;

                var trimmed = source.Trim(t0, t1);
                if (trimmed == null || trimmed.GetLength() <= tolerance)
                    continue;

                var chip = FlattenCurveToZ(trimmed, cutZ, tolerance);
                if (chip == null || chip.GetLength() <= tolerance)
                    continue;

                // The reversal parity uses both the pass index and the chip index. On pass 0 the
                // odd-numbered chips run backwards; on pass 1 the even-numbered ones do. This
                // flips the texture from ring to ring.
                if (alternateDirection && ((passIndex + i) % 2 == 1))
                {
                    chip.Reverse();
                }

                yield return chip;
            }
        }

        /// <summary>
        /// Replaces the Z of every polyline vertex, so the result is a straight drop onto the plane
        /// Z = z rather than a projection along the region normal.
        /// </summary>
        private static Curve FlattenCurveToZ(Curve curve, double z, double tolerance)
        {
            if (curve == null)
                return null;

            double maxEdgeLength = System.Math.Max(tolerance, tolerance * 10.0);
            // Uses no minimum edge length and caps each edge at ten times tolerance, so curved
            // sections become dense vertex runs.
            var polylineCurve = curve.ToPolyline(tolerance, 0.03490658503988659, 0.0, maxEdgeLength);
            if (polylineCurve != null && polylineCurve.TryGetPolyline(out var polyline) && polyline.Count >= 2)
            {
                for (int i = 0; i < polyline.Count; i++)
                {
                    var point = polyline[i];
                    point.Z = z;
                    polyline[i] = point;
                }

                return new PolylineCurve(polyline);
            }

            // If polyline conversion fails, the fallback is a straight line between the endpoints.
            // For a closed curve this has zero length, and the callers' length checks then discard
            // it.
            var start = curve.PointAtStart;
            var end = curve.PointAtEnd;
            start.Z = z;
            end.Z = z;
            return new LineCurve(start, end);
        }

        /// <summary>
        /// This is a greedy nearest-neighbour tour. Each step picks the closest start or end from
        /// the current point, and reverses the chip when its end is closer, unless reversing is
        /// off, as it is when the chips alternate direction. Cost is quadratic in the chip count.
        /// </summary>
        private static List<Curve> OrderNearest(IEnumerable<Curve> source, bool allowReverse, out List<Curve> links)
        {
            // Only valid curves are kept. Duplicates are reordered and reversed, so the caller's
            // list is left as it was.
            links = new List<Curve>();
            var remaining = new List<Curve>();
            foreach (var curve in source)
            {
                if (curve != null && curve.IsValid)
                    remaining.Add(curve.DuplicateCurve());
            }

            var ordered = new List<Curve>();
            // Starting at the first chip's own start point makes that chip win first with zero
            // distance and without reversal.
            Point3d current = remaining.Count > 0 ? remaining[0].PointAtStart : Point3d.Origin;

            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                bool reverse = false;
                double best = double.PositiveInfinity;

                for (int i = 0; i < remaining.Count; i++)
                {
                    double startDist = remaining[i].PointAtStart.DistanceTo(current);
                    double endDist = remaining[i].PointAtEnd.DistanceTo(current);

                    // The strict comparisons mean ties go to the lower index, and a start point
                    // beats an end point at equal distance.
                    if (startDist < best)
                    {
                        best = startDist;
                        bestIndex = i;
                        reverse = false;
                    }

                    if (allowReverse && endDist < best)
                    {
                        best = endDist;
                        bestIndex = i;
                        reverse = true;
                    }
                }

                var next = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);

                if (reverse)
                    next.Reverse();

                // A link is added only when the previous end and the next start are more than 1e-9
                // apart, so touching chips produce no link and the links can number fewer than the
                // chips minus one.
                if (current.DistanceTo(next.PointAtStart) > 1e-9)
                {
                    links.Add(new LineCurve(current, next.PointAtStart));
                }

                ordered.Add(next);
                current = next.PointAtEnd;
            }

            return ordered;
        }

        /// <summary>
        /// Each key is set in its own try block, so a failure on one key neither stops the others
        /// nor reaches the solver.
        /// </summary>
        private static void SetMarkMetadata(Curve curve, string type, int index, int pass, double cutZ)
        {
            try { curve.UserDictionary.Set("MillingMarkType", type); } catch { }
            try { curve.UserDictionary.Set("MarkIndex", index); } catch { }
            try { curve.UserDictionary.Set("PassIndex", pass); } catch { }
            try { curve.UserDictionary.Set("CutZ", cutZ); } catch { }
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so changing it
        /// breaks existing files that use this component.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("E2F305B5-0675-4AB5-997B-A3D8416DE6A5");
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("TrochoidalClear.png");
    }
}
