/*
 * Slices a Brep with horizontal planes from the top of its bounding box down to the bottom, one
 * step-down apart, and turns each slice into milling rings. Each slice's closed sections are split
 * into outer regions with holes. The regions are scaled to Clipper2 integer paths and offset into
 * concentric rings plus contour rings around islands. SolveInstance then groups the curves by Z
 * from highest to lowest, orders each layer by nearest endpoint and passes it to
 * ToolpathOptimizerClass.OptimizeCurves. Two persisted menu toggles decide whether a layer is
 * seeded from the previous layer's last end point and which curve an unseeded layer starts from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Clipper2Lib;
using GH_IO.Serialization;

using GH_RuntimeMessageLevel = Grasshopper.Kernel.GH_RuntimeMessageLevel;
using System.Diagnostics;
using Rhino.DocObjects;
using System.Threading;

namespace TordeTro
{
    public class RoughingToolpathComponent : GH_Component
    {
        /// <summary>
        /// Places the component in the secondary section of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // --- Component-scoped toggles (persisted to GH file) ---
        private bool _alternateInOut = true;        // alternate: outside → inside → outside ...
        /// <summary>
        /// Used only when a layer has no seed point: true starts the layer at its largest-area
        /// curve, false at its smallest.
        /// </summary>
        private bool _startOutsideFirstLayer = true; // on first layer, begin outside if no seed

        /// <summary>
        /// Registers the component under the tab "TordeTro" and panel "Milling".
        /// </summary>
        public RoughingToolpathComponent()
          : base("Roughing Toolpath Generator", "RTG",
                 "Generates island-aware roughing toolpaths for milling away material (Clipper2 Paths64).",
                 "TordeTro", "Milling")
        { }

        // Persist settings
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The keys written here must match the ones Read looks up, or saved toggles are
            // silently lost on reopen.
            writer.SetBoolean("AltInOut", _alternateInOut);
            writer.SetBoolean("StartOutside", _startOutsideFirstLayer);
            return base.Write(writer);
        }

        /// <summary>
        /// A missing key or failed read leaves the field at its current value, which is true on a
        /// freshly built instance.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // defaults
            var alt = _alternateInOut;
            if (reader.ItemExists("AltInOut"))
                if (reader.TryGetBoolean("AltInOut", ref alt)) _alternateInOut = alt;

            var so = _startOutsideFirstLayer;
            if (reader.ItemExists("StartOutside"))
                if (reader.TryGetBoolean("StartOutside", ref so)) _startOutsideFirstLayer = so;

            return base.Read(reader);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            GH_DocumentObject.Menu_AppendSeparator(menu);
            // Each menu item flips its field and expires the solution so outputs recompute at
            // once; the last argument shows the current state as a check mark.
            GH_DocumentObject.Menu_AppendItem(
                menu, "Alternate In/Out", (s, e) =>
                {
                    _alternateInOut = !_alternateInOut;
                    ExpireSolution(true);
                }, true, _alternateInOut);

            GH_DocumentObject.Menu_AppendItem(
                menu, "Start Outside First Layer", (s, e) =>
                {
                    _startOutsideFirstLayer = !_startOutsideFirstLayer;
                    ExpireSolution(true);
                }, true, _startOutsideFirstLayer);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Brep representing material to remove", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "D", "Cutter diameter", GH_ParamAccess.item);
            // Default 0.8; SolveInstance rejects anything outside 0.1–1.0 rather than clamping it.
            pManager.AddNumberParameter("Step Over", "SO", "Step-over as 0.1-1.0 (fraction of diameter)", GH_ParamAccess.item, 0.8);
            pManager.AddNumberParameter("Step Down", "SD", "Z step-down per layer", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Roughing toolpath curves (ordered)", GH_ParamAccess.list);
            // Parallel to Toolpaths: entry i is the Z of curve i.
            pManager.AddNumberParameter("Z Heights", "Z", "Z height per toolpath curve", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The toggles are copied into locals so one solve uses a single consistent setting
            // even if the menu is clicked meanwhile.
            Brep brep = null;
            double toolDiameter = 0, rawStepOver = 0, stepDown = 0;
            
            // Use component-scoped directly:
            bool alternateInOut = _alternateInOut;
            bool startOutsideFirst = _startOutsideFirstLayer;

            // Every failed check adds an error and returns before any output is set, so the
            // outputs stay empty.
            if (!DA.GetData(0, ref brep) || brep == null)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input Brep is null or missing."); return; }

            if (!DA.GetData(1, ref toolDiameter) ||
                !DA.GetData(2, ref rawStepOver) ||
                !DA.GetData(3, ref stepDown))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to retrieve tool parameters."); return; }

            if (toolDiameter <= 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool diameter must be greater than zero."); return; }

            if (rawStepOver < 0.1 || rawStepOver > 1.0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step over must be between 0.1 and 1.0 (fraction of diameter)."); return; }

            if (stepDown <= 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step down must be greater than zero."); return; }

            // Falls back to 0.001 when no Rhino document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Clipper offset increment is diameter scaled by step-over (in world units)
            double toolRadius = toolDiameter / 2.0;
            // Example: D = 10, SO = 0.8 gives -8. GenerateWithClipper only uses its absolute
            // value, so the sign does not change the spacing.
            double offsetIncrementWorld = -(toolDiameter * rawStepOver); // negative = inward steps per pass

            using var cts = new CancellationTokenSource();
            var token = cts.Token;
            var timeout = TimeSpan.FromSeconds(20);
            // Cancellation only takes effect at the ThrowIfCancellationRequested checks inside the
            // slicing and ordering loops.
            cts.CancelAfter(timeout); // bounds runtime (OperationCanceledException if exceeded)

            // Esc key handling
            EventHandler escHandler = (_, __) => { try { cts.Cancel(); } catch { } };
            // Esc cancels the same token as the timeout; the handler is detached in the finally
            // block so it never outlives this solve.
            RhinoApp.EscapeKeyPressed += escHandler;

            var allCurves = new List<Curve>();
            var layerZs = new List<double>();

            // If cancellation fires inside GenerateWithClipper, its lists never come back and both
            // outputs stay empty. If it fires in the layer loop below, the layers already finished
            // are kept.
            try
            {
                (var slabCurves, var slabZs) = GenerateWithClipper(
                    brep, toolRadius, offsetIncrementWorld, stepDown, tol, token);

                // Group by Z to preserve "rings per layer" order
                var byZ = slabCurves.Select((c, i) => new { Curve = c, Z = slabZs[i] })
                                    .GroupBy(x => x.Z)
                                    .OrderByDescending(g => g.Key)
                                    .ToList();

                // Track last stitch point per layer for alternating IN/OUT seeding
                Point3d? lastStitch = null;

                // Layers arrive highest Z first because of OrderByDescending. Grouping on the
                // exact double works because every curve of a slice was tagged with the same
                // zPlane value.
                foreach (var layerGrp in byZ)
                {
                    token.ThrowIfCancellationRequested();

                    var layerCurves = layerGrp.Select(x => x.Curve).ToList();

                    // Seed per layer if we're alternating; otherwise no seed (ring order)
                    Point3d? seed = alternateInOut ? lastStitch : (Point3d?)null;

                    // First layer may start outside if no seed
                    bool preferOutside = !seed.HasValue ? startOutsideFirst : false;

                    // preferOutside only matters when seed is null. That is the first layer when
                    // alternating, and every layer when alternation is off.
                    var ordered = OrderLayerByNearest(layerCurves, seed, preferOutside);

                    // Stitch/rotate this layer's curves to cut efficiently end-to-end
                    ordered = ToolpathOptimizerClass.OptimizeCurves(ordered);

                    // Z is added once per curve so the two output lists stay index-aligned.
                    foreach (var crv in ordered)
                    {
                        allCurves.Add(crv);
                        layerZs.Add(layerGrp.Key);
                    }

                    // Update seed for alternating behavior
                    if (alternateInOut && ordered.Count > 0)
                        lastStitch = ordered[ordered.Count - 1].PointAtEnd;
                }
            }
            catch (OperationCanceledException)
            {
                // The outputs below are still set, with whatever curves were collected before the
                // exception.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Toolpath generation was canceled (ESC or timeout). Partial result returned.");
            }
            finally
            {
                // Runs on success, cancellation or any other exception.
                RhinoApp.EscapeKeyPressed -= escHandler;
            }

            // Lists are emitted in the order built above: layer by layer from the top, each layer
            // in optimized order.
            DA.SetDataList(0, allCurves);
            DA.SetDataList(1, layerZs);
        }

        // ------- Clipper2-based pocketing -------

        // Returns (CurvesInWorld, Z_for_curve). Each region generates:
        //  - Concentric rings inside the outer boundary (minus holes) until none remain.
        private Tuple<List<Curve>, List<double>> GenerateWithClipper(
            Brep brep,
            double toolRadius,               // world units
            double offsetIncrementWorld,     // negative world units (inward)
            double stepDown,                 // world units
            double tol,                      // slicing tolerance
            CancellationToken token)
        {
            // Slicing tolerance tol and this model tolerance come from the same document value
            // unless a caller passes something else.
            double tolModel = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Integer scale derived from model tolerance and tool size, clamped to a sane range
            double resolution = Math.Max(tolModel, Math.Max(1e-5, toolRadius * 0.02));
            // Scale is integer units per world unit, clamped to 10–20000. Example: tool radius 5,
            // tolerance 0.001 gives resolution max(0.001, 0.1) = 0.1, so round(10) = 10. Radius
            // 0.5 gives resolution 0.01 and scale 100.
            long scale = (long)Math.Max(10.0, Math.Min(20000.0, Math.Round(1.0 / resolution)));

            // delta is the tool radius in scaled units. Offsetting a boundary by delta puts the
            // cutter centre exactly one radius from the wall. With scale 10 and radius 5, delta =
            // 50.
            long delta = ToDelta(toolRadius, scale);
            // With scale 10, D = 10 and SO = 0.8, stepAbs = 80. Very small tools can round this to
            // 0, which the ring loop checks.
            long stepAbs = ToDelta(Math.Abs(offsetIncrementWorld), scale);

            var outCurves = new List<Curve>();
            var outZ = new List<double>();

            // The accurate bounding box is used so the first and last slices sit on the real top
            // and bottom of the Brep.
            var bbox = brep.GetBoundingBox(true);
            double minZ = bbox.Min.Z, maxZ = bbox.Max.Z;

            // Cheap time guard so slicing never hangs
            var sw = Stopwatch.StartNew();

            double zPlane = maxZ;
            // Example: maxZ 10, minZ 0, step 3 slices at 10, 7, 4 and 1. The next value, -2, is
            // snapped up to 0, and the loop breaks after the slice at 0, so the floor is always
            // cut once.
            for (; ; )
            {
                token.ThrowIfCancellationRequested();
                // ***** restart the stopwatch for each Z‑slice *****
                sw.Restart();
                // A plane through (0, 0, zPlane) with a Z normal is horizontal at zPlane wherever
                // the Brep lies in XY.
                var plane = new Plane(new Point3d(0, 0, zPlane), Vector3d.ZAxis);
                // Intersection points are discarded; only section curves are used.
                bool ok = Rhino.Geometry.Intersect.Intersection.BrepPlane(brep, plane, tol, out Curve[] xsets, out _);

                // A slice that fails or hits nothing emits no curves, and the loop still moves on
                // to the next Z.
                if (ok && xsets != null && xsets.Length > 0)
                {
                    // Flatten any skewed closed curves to XY, keep only closed
                    var flatClosed = xsets
                        .Where(c => c != null && c.IsClosed)
                        .Select(c => Curve.ProjectToPlane(c, Plane.WorldXY))
                        .Where(c => c != null && c.IsClosed)
                        .ToList();

                    // Only closed sections can bound a pocket, so open pieces are dropped both
                    // before and after projection.
                    if (flatClosed.Count > 0)
                    {
                        // Build regions: outers and their holes
                        var regions = BuildRegions(flatClosed, tol);

                        // Each region is processed independently; its holes never affect another
                        // region.
                        foreach (var reg in regions)
                        {
                            token.ThrowIfCancellationRequested();

                            // Z is dropped here and restored at zPlane when paths are converted
                            // back.
                            var outer = CurveToPath64(reg.Outer, scale);

                            // Guard: skip slivers that become invalid when scaled
                            if (outer.Count < 3) continue;

                            // Holes with fewer than 3 points after scaling are skipped, just like
                            // sliver outers.
                            Paths64 fill = new Paths64();
                            foreach (var hole in reg.Holes)
                            {
                                var hp = CurveToPath64(hole, scale);
                                if (hp.Count >= 3) fill.Add(hp);
                            }

                            // Normalize orientation on each of these once before any boolean/offsets
                            NormalizeOuterAndHoles(ref outer, fill);

                            // Overlapping holes are merged so their grown copies do not produce
                            // doubled rings.
                            if (fill.Count > 1)
                                fill = Clipper.Union(fill, FillRule.NonZero);

                            var inflateHoles = new Paths64();
                            if (fill.Count > 0)
                            {
                                // Holes are grown by the tool radius: this is the area the cutter
                                // centre must avoid around each island.
                                var upd = OffsetOutward(fill, delta, JoinType.Miter, EndType.Polygon);
                                if (upd.Count > 0)
                                    inflateHoles = Clipper.Union(upd, FillRule.NonZero);
                            }

                            // 1) Boundaries around holes: offset OUTWARD for each hole if present
                            if (fill.Count > 0)
                            {
                                // These are the grown holes above, kept within the area the
                                // cutter centre may reach inside the outer boundary. Each result
                                // is emitted as a contour ring around its island.
                                var offHolesBoundaries = Clipper.Intersect(
                                    inflateHoles,
                                    OffsetInward(new Paths64 { outer }, delta, JoinType.Miter, EndType.Polygon),
                                    FillRule.NonZero);
                                // These island contours are emitted before the concentric rings of
                                // the same region.
                                foreach (var hp in offHolesBoundaries)
                                {
                                    var hc = Path64ToRhinoCurve(hp, scale, zPlane);
                                    if (hc != null) { outCurves.Add(hc); outZ.Add(zPlane); }
                                }
                            }

                            // 2) Subsequent boundaries: offset inward
                            {
                                // First ring sits one tool radius inside the outer boundary
                                var currentPath = OffsetInward(new Paths64 { outer }, delta, JoinType.Miter, EndType.Polygon);
                                // An inward offset can split a narrow outer into several paths;
                                // the union cleans and merges the result.
                                currentPath = Clipper.Union(currentPath, FillRule.NonZero);

                                // Post-increment caps the loop at 10000 rings as a hard guard
                                // against endless offsetting.
                                int rings = 0;
                                while (currentPath.Count > 0 && rings++ < 10000)
                                {
                                    token.ThrowIfCancellationRequested();
                                    // The stopwatch is restarted only per slice. Once it passes 4
                                    // s, every later region of that slice also stops at its first
                                    // ring, after its island contours were emitted.
                                    if (sw.ElapsedMilliseconds > 4000) // 4s guard per Z‑slice
                                    {
                                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                            $"Slice at Z={zPlane:F3}s cut short (time-guard).");
                                        break;
                                    }

                                    // If we have inner boundaries, we need to cut them away from the boundary
                                    Paths64 pathToCut;
                                    // Cutting the grown holes out of the ring keeps the emitted
                                    // pass off the islands. The uncut ring is still used to derive
                                    // the next one.
                                    if (inflateHoles.Count == 0)
                                    {
                                        pathToCut = currentPath;
                                    }
                                    else
                                    {
                                        var t = Clipper.Difference(currentPath, inflateHoles, FillRule.NonZero);
                                        pathToCut = t;
                                    }

                                    // Convert to Rhino curves at this Z
                                    foreach (var p in pathToCut)
                                    {
                                        // 3 is in scaled units squared, i.e. 3 / scale² in world
                                        // units; at scale 10 that is 0.03.
                                        if (Math.Abs(Clipper.Area(p)) < 3) continue; // drop slivers
                                        var c = Path64ToRhinoCurve(p, scale, zPlane);
                                        if (c != null) { outCurves.Add(c); outZ.Add(zPlane); }
                                    }

                                    // A zero step would offset the ring onto itself and repeat it
                                    // until the cap, so the region stops after one ring.
                                    if (stepAbs <= 0) break;

                                    // Next ring MUST be derived from the current paths before cutting
                                    var next = OffsetInward(currentPath, stepAbs, JoinType.Miter, EndType.Polygon);
                                    // Deriving the next ring from currentPath rather than
                                    // pathToCut keeps ring spacing independent of the islands.
                                    if (next.Count == 0) break;
                                    // Drop slivers, then dedupe/clean:
                                    double minAreaScaled = Math.PI * (delta * (double)delta) * 0.25;
                                    next = new Paths64(next.Where(p => Math.Abs(Clipper.Area(p)) > minAreaScaled));
                                    if (next.Count == 0) break;
                                    currentPath = Clipper.Union(next, FillRule.NonZero);
                                }

                            }
                        }
                    }
                }

                // The tol margin keeps floating error from adding an extra slice just above minZ.
                if (zPlane <= (minZ + tol)) break;

                double nextZ = zPlane - stepDown;
                // The last step is snapped to minZ instead of going below the Brep.
                zPlane = nextZ < (minZ + tol) ? minZ : nextZ;
            }

            // Curves and Z values are added in pairs, so both lists have equal length.
            return Tuple.Create(outCurves, outZ);
        }

        // Simple containment helper: group by containment count
        private List<Region> BuildRegions(List<Curve> flatClosed, double tol)
        {
            // sort by area desc
            var items = flatClosed
                .Select(c => new { Curve = c, Amp = AreaMassProperties.Compute(c) })
                .Where(x => x.Amp != null)
                .OrderByDescending(x => Math.Abs(x.Amp.Area))
                .ToList();

            // classify by containment parity (even => outer, odd => hole) on a sample point
            var outers = new List<Curve>();
            // Curves whose area cannot be computed were dropped above and are never classified.
            var holes = new List<Curve>();

            // Each curve's sample point is tested against every other curve: O(n²) containment
            // tests per slice.
            for (int i = 0; i < items.Count; i++)
            {
                var crv = items[i].Curve;
                // The arc-length midpoint lies on the curve itself, so it is only meaningful
                // against the other curves. Touching curves may report Coincident and are then not
                // counted.
                var pt = crv.PointAtNormalizedLength(0.5);

                int contains = 0;
                for (int j = 0; j < items.Count; j++)
                {
                    if (i == j) continue;
                    var other = items[j].Curve;
                    var cont = other.Contains(pt, Plane.WorldXY, tol);
                    if (cont == PointContainment.Inside) contains++;
                }

                // Example: a square with an island holding a smaller pocket gives counts 0, 1 and
                // 2, so square and pocket are outers and the island is a hole.
                if (contains % 2 == 0) outers.Add(crv);
                else holes.Add(crv);
            }

            // For each outer, attach the holes that are inside
            var regions = new List<Region>();
            // Outers are visited in descending area order. A hole inside no outer belongs to no
            // region and is ignored.
            foreach (var o in outers)
            {
                var reg = new Region { Outer = o };
                foreach (var h in holes)
                {
                    var test = h.PointAtNormalizedLength(0.5);
                    // A hole is attached only when no smaller outer also contains its sample
                    // point, so each hole goes to its tightest enclosing outer. In the example the
                    // island attaches to the square, since its midpoint is not inside the nested
                    // pocket.
                    if (o.Contains(test, Plane.WorldXY, tol) == PointContainment.Inside)
                    {
                        // ensure that *other* outers don't contain it (avoid nesting mishaps)
                        bool closerOuter = outers.Any(o2 => o2 != o && AreaAbs(o2) < AreaAbs(o) &&
                                                            o2.Contains(test, Plane.WorldXY, tol) == PointContainment.Inside);
                        if (!closerOuter) reg.Holes.Add(h);
                    }
                }
                regions.Add(reg);
            }

            return regions;
        }

        /// <summary>
        /// Outer is expected to be set; Holes starts empty so regions without islands need no null
        /// check.
        /// </summary>
        private class Region
        {
            public Curve Outer;
            public List<Curve> Holes = new List<Curve>();
        }

        /// <summary>
        /// Clipper2 treats positive area as counter-clockwise. Outers are made positive and holes
        /// negative, reversing the list in place.
        /// </summary>
        private static void NormalizeOuterAndHoles(ref Path64 outer, Paths64 holes)
        {
            if (outer.Count >= 3 && Clipper.Area(outer) < 0) outer.Reverse();  // ensure CCW
            if (holes == null) return;
            for (int i = 0; i < holes.Count; i++)
            {
                var h = holes[i];
                if (h.Count < 3) continue;
                if (Clipper.Area(h) > 0) h.Reverse();           // ensure CW
                holes[i] = h;
            }
        }

        // --------- Helpers ---------

        private static long ToDelta(double worldDistance, long scale) => (long)Math.Round(worldDistance * scale);
        /// <summary>
        /// Inverse of the scaling done by ToDelta and CurveToPath64; the same scale must be used
        /// both ways.
        /// </summary>
        private static double FromScaled(long v, long scale) => v / (double)scale;

        /// <summary>
        /// Callers pass JoinType.Miter, so corners are mitred up to miterLimit times the offset
        /// distance and squared off beyond that; arcTol only affects round joins.
        /// </summary>
        private static Paths64 Offset(
            Paths64 src,
            long delta,
            JoinType jt,
            EndType et,
            double arcTolWorld = 0.0,
            double miterLimit = 2.0)
        {
            double arcTol = arcTolWorld > 0 ? arcTolWorld : 0.5; // 0.5 "scaled units" if caller didn’t give one

            var co = new ClipperOffset(miterLimit: miterLimit, arcTolerance: arcTol, preserveCollinear: false, reverseSolution: false);

            // A null or empty source gives an empty solution rather than an exception.
            if (src != null && src.Count > 0)
                co.AddPaths(src, jt, et);

            var sol = new Paths64();
            co.Execute(delta, sol);
            return sol;
        }

        /// <summary>
        /// Returns 0 when area properties cannot be computed, e.g. for an open curve.
        /// </summary>
        private static double AreaAbs(Curve c)
        {
            var amp = AreaMassProperties.Compute(c);
            return amp == null ? 0 : Math.Abs(amp.Area);
        }

        // Enforce orientation on a single Path64. If makePositive == true we want CCW (outers),
        // if false we want CW (holes).
        private static Path64 EnsureOrientation(Path64 p, bool makePositive)
        {
            // A zero-area path counts as negative here, so makePositive reverses it.
            if (p == null || p.Count < 3) return p;
            double a = Clipper.Area(p) > 0 ? 1 : -1; // >0 is CCW for Clipper2
            if (makePositive && a < 0) p.Reverse();
            if (!makePositive && a > 0) p.Reverse();
            return p;
        }

        // Enforce orientation on every path of a Paths64.
        private static Paths64 EnsureOrientation(Paths64 ps, bool makePositive)
        {
            if (ps == null || ps.Count == 0) return ps;
            for (int i = 0; i < ps.Count; i++)
                ps[i] = EnsureOrientation(ps[i], makePositive);
            return ps;
        }

        /// <summary>
        /// Positive signed area means counter-clockwise in Clipper2's convention.
        /// </summary>
        private static bool IsCCW(Path64 p) => Clipper.Area(p) > 0; // > 0 == CCW in Clipper2

        // Inward offset = negative distance in “scaled” units
        private static Paths64 OffsetInward(Paths64 src, long delta, JoinType jt, EndType et)
        {
            // Taking the absolute value first means callers can pass either sign and always get an
            // inward offset.
            return Offset(src, -Math.Abs(delta), jt, et);
        }

        // Outward offset = positive distance in “scaled” units
        private static Paths64 OffsetOutward(Paths64 src, long delta, JoinType jt, EndType et)
        {
            return Offset(src, Math.Abs(delta), jt, et);
        }

        // --- Conversions ---

        // Convert Rhino curve (planar-ish in XY after projection) to Clipper Path64
        private static Path64 CurveToPath64(Curve c, long scale)
        {
            // Samples are spaced evenly in curve parameter, not arc length, so spacing on the
            // curve can vary with its parameterization.
            var path = new Path64();
            if (c == null) return path;

            // Tolerance-aware flattening keeps corners honest and scales to tiny features
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // decide steps by tolerance, not a fixed count
            double len = Math.Max(1e-6, c.GetLength());
            // clamp deviation to avoid absurd step counts on tiny geometry
            double maxDev = Math.Max(tol, Math.Min(len * 0.02, 10.0 * tol));
            // maxDev stays within tol to 10·tol. Example with tol 0.001: length 100 gives maxDev
            // 0.01 and 10000 steps. Length 0.1 gives maxDev 0.002 and 50 steps. At least 8 steps
            // are used.
            int steps = Math.Max(8, (int)Math.Ceiling(len / maxDev));

            double t0 = c.Domain.T0, t1 = c.Domain.T1;
            for (int i = 0; i <= steps; i++)
            {
                // The last sample uses t1 exactly so floating drift cannot leave a closed curve
                // with a near-miss end point.
                double t = (i == steps) ? t1 : t0 + ((t1 - t0) * (i / (double)steps));
                var pt = c.PointAt(t);
                // Coordinates are rounded to the nearest scaled integer and Z is discarded.
                path.Add(new Point64((long)Math.Round(pt.X * scale), (long)Math.Round(pt.Y * scale)));
            }

            // Trim duplicate closing point if present
            if (path.Count > 1)
            {
                var f = path[0]; var l = path[^1];
                // Clipper paths are implicitly closed, so a repeated first point would add a
                // zero-length edge.
                if (f.X == l.X && f.Y == l.Y) path.RemoveAt(path.Count - 1);
            }
            return path;
        }

        /// <summary>
        /// Drops every point closer than minDist to the last kept point, comparing squared lengths
        /// to avoid a square root.
        /// </summary>
        private static Path64 SimplifyConsecutive(Path64 p, long minDist)
        {
            if (p == null || p.Count == 0) return p;
            long min2 = minDist * minDist;
            var outp = new Path64();
            outp.Add(p[0]);
            for (int i = 1; i < p.Count; i++)
            {
                var last = outp[outp.Count - 1];
                var pt = p[i];
                long dx = pt.X - last.X, dy = pt.Y - last.Y;
                if (dx * dx + dy * dy >= min2)
                    outp.Add(pt);
            }
            // ensure at least 2 pts if degenerate
            if (outp.Count == 1 && p.Count > 1) outp.Add(p[^1]);
            return outp;
        }

        // Extra pass to remove stair‑steps that are actually collinear
        private static Path64 SimplifyCollinear(Path64 p)
        {
            // A point is kept only where the turn A→B→C has a nonzero cross product. Exact
            // collinear points and duplicates are removed.
            if (p == null || p.Count < 3) return p;

            bool isClosed = (p[0].X == p[p.Count - 1].X && p[0].Y == p[p.Count - 1].Y);
            // For a closed input the repeated closing point is excluded, so neighbour indices wrap
            // over distinct points.
            int n = isClosed ? p.Count - 1 : p.Count;
            var outp = new Path64();

            for (int i = 0; i < n; i++)
            {
                int ia = (i - 1 + n) % n;
                int ic = i;
                int ib = (i + 1) % n;

                var A = p[ia]; var B = p[ic]; var C = p[ib];

                long ux = B.X - A.X, uy = B.Y - A.Y;
                long vx = C.X - B.X, vy = C.Y - B.Y;

                long cross = ux * vy - uy * vx;
                if (cross != 0) outp.Add(B);
            }

            if (isClosed)
            {
                // The output is closed again by repeating its first point.
                if (outp.Count > 0 && (outp[0].X != outp[^1].X || outp[0].Y != outp[^1].Y))
                    outp.Add(outp[0]);
            }
            else
            {
                if (outp.Count == 0) return p;
                // Open paths wrap indices too, so their end points may be dropped above; they are
                // put back here.
                if (outp[0].X != p[0].X || outp[0].Y != p[0].Y) outp.Insert(0, p[0]);
                var last = p[p.Count - 1];
                if (outp[^1].X != last.X || outp[^1].Y != last.Y) outp.Add(last);
            }

            // If fewer than two points survive, the input is returned unchanged.
            return outp.Count >= 2 ? outp : p;
        }

        // Convert Clipper Path64 back to Rhino Curve
        private static Curve Path64ToRhinoCurve(Path64 p, long scale, double z)
        {
            // The curve is built at height z; a point at index i becomes (x/scale, y/scale, z).
            if (p == null || p.Count < 2) return null;

            var pl = new Polyline();
            foreach (var pt in p)
                pl.Add(FromScaled(pt.X, scale), FromScaled(pt.Y, scale), z);

            // Clipper paths omit the closing vertex, so the first point is appended to make a
            // closed PolylineCurve.
            if (!pl.IsClosed) pl.Add(pl[0]);
            return new PolylineCurve(pl);
        }

        /// <summary>
        /// Greedy nearest-neighbour ordering: each next curve is the one whose start or end is
        /// closest to the current end point. A curve is reversed when its end is strictly nearer.
        /// </summary>
        private List<Curve> OrderLayerByNearest(
            List<Curve> curves,
            Rhino.Geometry.Point3d? seed,          // nullable, explicit
            bool preferOutsideWhenNoSeed)
        {
            var remaining = new List<Curve>(curves.Where(c => c != null));
            var ordered = new List<Curve>();
            if (remaining.Count == 0) return ordered;

            Curve first;
            if (seed.HasValue)
            {
                double best = double.MaxValue;
                int bestIdx = 0;
                bool fromStart = false;

                for (int i = 0; i < remaining.Count; i++)
                {
                    var c = remaining[i];
                    double dStart = DistSq(c.PointAtStart, seed.Value);
                    double dEnd = DistSq(c.PointAtEnd, seed.Value);

                    if (dStart < best) { best = dStart; bestIdx = i; fromStart = false; }
                    if (dEnd < best) { best = dEnd; bestIdx = i; fromStart = true; }
                }

                first = remaining[bestIdx];
                if (fromStart) first.Reverse();
                remaining.RemoveAt(bestIdx);
            }
            else
            {
                // no prior end → choose outermost or innermost
                int idx = 0;
                // With no seed, the layer starts at its largest-area curve (usually the outermost
                // ring) or its smallest; ties keep the earlier curve.
                double chosen = preferOutsideWhenNoSeed ? double.MinValue : double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    var a = AreaAbs(remaining[i]);
                    if (preferOutsideWhenNoSeed)
                    {
                        if (a > chosen) { chosen = a; idx = i; }
                    }
                    else
                    {
                        if (a < chosen) { chosen = a; idx = i; }
                    }
                }
                first = remaining[idx];
                remaining.RemoveAt(idx);
            }

            ordered.Add(first);
            // All later choices chain from this end point, so the first pick fixes the layer's
            // whole order.
            var current = first.PointAtEnd;

            // Each pass scans all remaining curves: O(n²) per layer.
            while (remaining.Count > 0)
            {
                double best = double.MaxValue;
                int bestIdx = 0;
                bool reverse = false;

                for (int i = 0; i < remaining.Count; i++)
                {
                    var c = remaining[i];
                    double dStart = DistSq(c.PointAtStart, current);
                    double dEnd = DistSq(c.PointAtEnd, current);

                    if (dStart < best) { best = dStart; bestIdx = i; reverse = false; }
                    if (dEnd < best) { best = dEnd; bestIdx = i; reverse = true; }
                }

                var next = remaining[bestIdx];
                if (reverse) next.Reverse();
                ordered.Add(next);
                current = next.PointAtEnd;
                remaining.RemoveAt(bestIdx);
            }

            return ordered;
        }


        /// <summary>
        /// Squared distance is enough for nearest comparisons and avoids a square root.
        /// </summary>
        private static double DistSq(Rhino.Geometry.Point3d a, Rhino.Geometry.Point3d b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        // Icon
        protected override Bitmap Icon
        {
            get
            {
                // A new Bitmap is built on every get from the embedded resource; null is returned
                // if the resource name is not found.
                var asm = Assembly.GetExecutingAssembly();
                const string resourceName = "TordeTro.Properties.Roughing.png";
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                        return new Bitmap(stream);
                }
                return null;
            }
        }

        /// <summary>
        /// Saved Grasshopper files find this component by this GUID, so it must never change.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("faa33937-c711-429f-98a3-a1c2e1fc5095");
    }
}
