/*
 * Turns a list of curves into laser toolpaths. SolveInstance reads and checks the inputs, then
 * BuildOrderedEntries copies the valid curves and orders them. Each ordered curve is emitted once
 * per pass through CreatePassCurve and OffsetClosedCurve, optionally reversed, and annotated with
 * LaserCurveMetadata. With inside-first ordering, closed curves come before open ones, and more
 * deeply nested closed curves come before the curves around them, using ComputeNestingDepth.
 * Offsets apply only to closed curves and grow with the pass index. The three list outputs are
 * parallel, with one entry per emitted curve, and a text summary reports the skipped, failed and
 * emitted counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace TordeTro.Components
{
    public class LaserContourPassesComponent : GH_Component
    {
        /// <summary>
        /// Holds a private copy of one valid input curve, together with its slot in the input list
        /// and its ordering keys, so later steps never modify the caller's geometry.
        /// </summary>
        private sealed class CurveEntry
        {
            /// <summary>
            /// Index into the input list, counting skipped null or invalid items, so the Source
            /// Indices output points back to the exact input slot.
            /// </summary>
            public int SourceIndex { get; set; }
            public Curve Curve { get; set; }
            public bool IsClosed { get; set; }
            /// <summary>
            /// Number of other closed curves that contain this one; it stays 0 for open curves and
            /// whenever inside-first ordering is off.
            /// </summary>
            public int NestingDepth { get; set; }
        }

        public LaserContourPassesComponent()
            : base("Laser Contour Passes", "LCut", "Generate vector laser contour passes, order closed regions inside-first, and annotate per-curve laser metadata.", "TordeTro", "Laser") { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Open or closed vector curves to emit as laser contour passes.", GH_ParamAccess.list);
            p.AddIntegerParameter("Passes", "N", "Number of contour passes to generate.", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Pass Offset", "O", "Signed offset increment between passes for closed curves. Positive = outward, negative = inward.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Inside First", "IF", "Order closed regions from most nested to least nested before emission.", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Alternate Direction", "Alt", "Reverse every other emitted curve to reduce non-cutting motion.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Power Scale", "Ps", "Per-curve power scale annotation.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Speed Scale", "Vs", "Per-curve speed scale annotation.", GH_ParamAccess.item, 1.0);
            p.AddTextParameter("Operation Type", "Op", "Operation metadata label, for example Contour, Mark, or Score.", GH_ParamAccess.item, "Contour");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "Laser contour curves annotated with metadata.", GH_ParamAccess.list);
            p.AddIntegerParameter("Pass Indices", "PI", "Pass index for each emitted curve.", GH_ParamAccess.list);
            p.AddIntegerParameter("Source Indices", "SI", "Original input-curve index for each emitted curve.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable contour pass generation diagnostics.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputCurves = new List<Curve>();
            int passes = 1;
            double passOffset = 0.0;
            bool insideFirst = true;
            bool alternateDirection = true;
            double powerScale = 1.0;
            double speedScale = 1.0;
            string operationType = "Contour";

            // Stops without setting any output if any input cannot be read.
            if (!DA.GetDataList(0, inputCurves)) return;
            if (!DA.GetData(1, ref passes)) return;
            if (!DA.GetData(2, ref passOffset)) return;
            if (!DA.GetData(3, ref insideFirst)) return;
            if (!DA.GetData(4, ref alternateDirection)) return;
            if (!DA.GetData(5, ref powerScale)) return;
            if (!DA.GetData(6, ref speedScale)) return;
            if (!DA.GetData(7, ref operationType)) return;

            // A zero or negative pass count is an error rather than being clamped, so nothing is
            // emitted.
            if (passes <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Pass count must be greater than zero.");
                return;
            }

            if (inputCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curves supplied.");
                return;
            }

            // Falls back to 0.01 when there is no active Rhino document; the same tolerance drives
            // the offset size check, offset accuracy and the nesting tests.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var ordered = BuildOrderedEntries(inputCurves, tol, insideFirst, out int skippedInvalidCount);

            var toolpaths = new List<Curve>();
            var passIndices = new List<int>();
            var sourceIndices = new List<int>();

            int emittedIndex = 0;
            int failedPassCurveCount = 0;

            // Counts are taken over valid entries only, so skipped inputs appear in neither the
            // closed nor the open count.
            int closedCount = ordered.Count(entry => entry.IsClosed);
            int openCount = ordered.Count - closedCount;

            foreach (var entry in ordered)
            {
                for (int passIndex = 0; passIndex < passes; passIndex++)
                {
                    // Pass 0 is always the unchanged curve; later passes of a closed curve are
                    // offset by passOffset times the pass index.
                    Curve passCurve = CreatePassCurve(entry.Curve, passIndex, passOffset, tol);
                    // A null pass means offsets existed only on the wrong side; it is counted and
                    // skipped without advancing emittedIndex.
                    if (passCurve is null || !passCurve.IsValid)
                    {
                        failedPassCurveCount++;
                        continue;
                    }

                    // Parity follows emitted curves across all entries, not the pass index. For
                    // example, if passes 0, 1 and 2 are emitted and then the next entry's pass 0,
                    // the second and fourth are reversed. A failed pass does not shift the
                    // alternation.
                    if (alternateDirection && emittedIndex % 2 == 1)
                        passCurve.Reverse();

                    // A blank operation label falls back to Contour; otherwise surrounding
                    // whitespace is trimmed.
                    LaserCurveMetadata.Annotate(
                        passCurve,
                        string.IsNullOrWhiteSpace(operationType) ? "Contour" : operationType.Trim(),
                        passIndex,
                        powerScale,
                        speedScale);

                    toolpaths.Add(passCurve);
                    passIndices.Add(passIndex);
                    sourceIndices.Add(entry.SourceIndex);
                    emittedIndex++;
                }
            }

            // An empty result is a warning, while partial failures only raise a remark and leave
            // the details to the Summary.
            if (toolpaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Laser Contour Passes generated no curves. Check that input curves are valid and pass offsets do not collapse closed regions.");
            }
            else if (skippedInvalidCount > 0 || failedPassCurveCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Laser Contour Passes completed with skipped or failed inputs. See Summary output.");
            }

            DA.SetDataList(0, toolpaths);
            DA.SetDataList(1, passIndices);
            DA.SetDataList(2, sourceIndices);
            DA.SetData(3, BuildSummary(inputCurves.Count, ordered.Count, skippedInvalidCount, closedCount, openCount, passes, failedPassCurveCount, toolpaths.Count));
        }

        /// <summary>
        /// Copies valid curves into entries and counts null or invalid ones. It returns them
        /// ordered by input index, or, with insideFirst, closed before open, deeper before
        /// shallower, then by input index as tie-break. Example: an outer ring at index 0 holding a
        /// hole at index 2, plus an open line at index 1, gives the order 2, 0, 1.
        /// </summary>
        private static List<CurveEntry> BuildOrderedEntries(IReadOnlyList<Curve> inputCurves, double tolerance, bool insideFirst, out int skippedInvalidCount)
        {
            var entries = new List<CurveEntry>(inputCurves.Count);
            skippedInvalidCount = 0;

            for (int i = 0; i < inputCurves.Count; i++)
            {
                Curve curve = inputCurves[i];
                if (curve is null || !curve.IsValid)
                {
                    skippedInvalidCount++;
                    continue;
                }

                entries.Add(new CurveEntry
                {
                    SourceIndex = i,
                    Curve = curve.DuplicateCurve(),
                    IsClosed = curve.IsClosed
                });
            }

            if (!insideFirst)
                return entries.OrderBy(entry => entry.SourceIndex).ToList();

            // Nesting is measured only among closed curves; open entries keep depth 0 and sort
            // after every closed one.
            var closedEntries = entries.Where(entry => entry.IsClosed).ToList();
            foreach (var entry in closedEntries)
            {
                entry.NestingDepth = ComputeNestingDepth(entry, closedEntries, tolerance);
            }

            return entries
                .OrderByDescending(entry => entry.IsClosed)
                .ThenByDescending(entry => entry.NestingDepth)
                .ThenBy(entry => entry.SourceIndex)
                .ToList();
        }

        private static string BuildSummary(int supplied, int valid, int skippedInvalid, int closed, int open, int passes, int failedPasses, int emitted)
        {
            return $"Input Curves: {supplied}\n" +
                   $"Valid Curves: {valid}\n" +
                   $"Skipped Null/Invalid: {skippedInvalid}\n" +
                   $"Closed Curves: {closed}\n" +
                   $"Open Curves: {open}\n" +
                   $"Requested Passes: {passes}\n" +
                   $"Failed Pass Curves: {failedPasses}\n" +
                   $"Emitted Toolpaths: {emitted}";
        }

        /// <summary>
        /// Counts how many other closed curves contain this one in the WorldXY plane by comparing
        /// every pair, so the work grows with the square of the closed-curve count. Example: a hole
        /// inside a ring that itself sits inside a frame gets depth 2. Pairs the relationship test
        /// throws on add nothing.
        /// </summary>
        private static int ComputeNestingDepth(CurveEntry entry, IReadOnlyList<CurveEntry> closedEntries, double tolerance)
        {
            int depth = 0;
            foreach (var other in closedEntries)
            {
                if (ReferenceEquals(entry, other)) continue;

                try
                {
                    var relationship = Curve.PlanarClosedCurveRelationship(entry.Curve, other.Curve, Plane.WorldXY, tolerance);
                    if (relationship == RegionContainment.AInsideB)
                        depth++;
                }
                catch
                {
                    // Treat ambiguous pairings as non-nesting.
                }
            }

            return depth;
        }

        /// <summary>
        /// Returns an unchanged copy for pass 0, for open curves and when the per-pass offset is
        /// within tolerance. Otherwise the distance grows linearly, so an offset of 0.5 makes pass
        /// 2 ask for +1.0.
        /// </summary>
        private static Curve CreatePassCurve(Curve baseCurve, int passIndex, double passOffset, double tolerance)
        {
            if (passIndex <= 0 || Math.Abs(passOffset) <= tolerance || !baseCurve.IsClosed)
                return baseCurve.DuplicateCurve();

            double signedOffset = passOffset * passIndex;
            // If no offset can be found at all, the pass falls back to the unchanged curve and is
            // not counted as failed; an offset only to the wrong side is a failed pass.
            return OffsetClosedCurve(baseCurve, signedOffset, tolerance);
        }

        /// <summary>
        /// Offsets to both sides with sharp corners, then picks the side by area rather than by
        /// curve orientation, so either winding works. Positive offsets keep the closed candidate
        /// that gains the most area, and negative ones keep the one that loses the most. Example:
        /// base area 100 with offset +1 and candidates of area 144 and 64 gives deltas 44 and -36,
        /// so 144 wins.
        /// </summary>
        private static Curve OffsetClosedCurve(Curve curve, double signedOffset, double tolerance)
        {
            double absOffset = Math.Abs(signedOffset);
            if (absOffset <= tolerance)
                return curve.DuplicateCurve();

            double baseArea = GetAbsoluteArea(curve);
            var candidates = new List<Curve>();
            AppendOffsets(candidates, curve.Offset(Plane.WorldXY, absOffset, tolerance, CurveOffsetCornerStyle.Sharp));
            AppendOffsets(candidates, curve.Offset(Plane.WorldXY, -absOffset, tolerance, CurveOffsetCornerStyle.Sharp));

            if (candidates.Count == 0)
                return curve.DuplicateCurve();

            Curve bestClosed = null;
            double bestSignedAreaDelta = 0.0;
            bool positive = signedOffset > 0.0;

            foreach (var candidate in candidates)
            {
                if (candidate is null || !candidate.IsValid || !candidate.IsClosed)
                    continue;

                double candidateArea = GetAbsoluteArea(candidate);
                double signedDelta = positive ? candidateArea - baseArea : baseArea - candidateArea;
                // Starting from zero means a candidate must change the area in the requested
                // direction; an unchanged or wrong-way area never qualifies.
                if (signedDelta > bestSignedAreaDelta)
                {
                    bestSignedAreaDelta = signedDelta;
                    bestClosed = candidate;
                }
            }

            if (bestClosed != null)
                return bestClosed;

            // Closed candidates exist but none moved the requested way, so the pass is reported as
            // failed.
            if (candidates.Any(candidate => candidate.IsClosed))
                return null;

            // Only open offset results remain, and the longest one is used as the pass curve.
            return candidates.OrderByDescending(candidate => candidate?.GetLength() ?? 0.0).FirstOrDefault();
        }

        /// <summary>
        /// Collects only non-null, valid offset results; a null array from Offset adds nothing.
        /// </summary>
        private static void AppendOffsets(List<Curve> target, Curve[] offsets)
        {
            if (offsets is null) return;

            foreach (var offset in offsets)
            {
                if (offset is not null && offset.IsValid)
                    target.Add(offset);
            }
        }

        /// <summary>
        /// Uses the absolute area so comparisons ignore winding; a curve whose area cannot be
        /// computed counts as 0.
        /// </summary>
        private static double GetAbsoluteArea(Curve curve)
        {
            var props = AreaMassProperties.Compute(curve);
            return props is null ? 0.0 : Math.Abs(props.Area);
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("77A72905-D60B-4E16-85B4-E8FB40B24C7A");
        protected override Bitmap Icon => IconLoader.Load("LaserContourIcon.png");
    }
}
