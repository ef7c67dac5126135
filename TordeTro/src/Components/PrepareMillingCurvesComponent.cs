/*
 * Turns a list of curves into curves ready for milling and reports on what was done. Null or
 * invalid inputs are dropped and their indices recorded. The remaining duplicates may be joined
 * and may lose their open curves. Closed loops are then oriented and re-seamed, either in list
 * order or in greedy nearest order, with each curve's end point feeding the next curve's seam
 * choice. The result is split into closed and open lists with XY bounds and a text summary. Five
 * context-menu flags control the stages; they are saved with the definition, and each toggle
 * records an undo step and re-solves.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;
using GH_IO.Serialization;

namespace TordeTro.Components
{
    public class PrepareMillingCurvesComponent : GH_Component
    {
        /// <summary>
        /// Option flags changed only through the menu toggles and restored by Read; by default
        /// joining, counterclockwise orientation and seam adjustment are on, while the closed
        /// filter and nearest sorting are off.
        /// </summary>
        private bool m_joinAdjacent = true;
        private bool m_requireClosed = false;
        private bool m_orientClosedCounterClockwise = true;
        private bool m_adjustClosedSeams = true;
        private bool m_sortNearest = false;

        public PrepareMillingCurvesComponent()
            : base("Prepare Milling Curves",
                   "MillPrep",
                   "Prepares 2D milling curves by joining segments, optionally filtering open curves, normalizing closed-loop orientation, and placing seams.",
                    "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Input milling curves.", GH_ParamAccess.list);
            p.AddPointParameter("Seam Point", "Seam", "Optional seam anchor for closed curves.", GH_ParamAccess.item);
            // Index 1 is the seam point registered just above; marking it optional lets the
            // component solve without it, and hasSeamPoint then stays false.
            p[1].Optional = true;
            p.AddPointParameter("Start Point", "S", "Optional start point for nearest sorting.", GH_ParamAccess.item);
            p[2].Optional = true;
            // The default of 0.0 falls into the "<= 0" case in SolveInstance, so the document
            // tolerance is used unless a positive value is wired in.
            p.AddNumberParameter("Tolerance", "Tol", "Join and seam tolerance. Values <= 0 use the Rhino document tolerance.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Prepared Curves", "C", "Prepared milling curves.", GH_ParamAccess.list);
            p.AddCurveParameter("Closed Curves", "Closed", "Prepared closed curves.", GH_ParamAccess.list);
            p.AddCurveParameter("Open Curves", "Open", "Prepared open curves.", GH_ParamAccess.list);
            p.AddRectangleParameter("Bounds", "B", "XY bounds of prepared curves.", GH_ParamAccess.item);
            p.AddIntegerParameter("Invalid Indices", "I", "Input indices skipped as null or invalid.", GH_ParamAccess.list);
            p.AddIntegerParameter("Open Skipped Indices", "OS", "Input indices skipped because Require Closed is enabled.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable milling curve preparation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var input = new List<Curve>();
            Point3d seamPoint = Point3d.Unset;
            Point3d startPoint = Point3d.Unset;
            double tolerance = 0.0;

            // Without a curve list the method returns before any output is set.
            if (!DA.GetDataList(0, input)) return;
            // A point that is supplied but not valid is treated the same as one that is absent.
            bool hasSeamPoint = DA.GetData(1, ref seamPoint) && seamPoint.IsValid;
            bool hasStartPoint = DA.GetData(2, ref startPoint) && startPoint.IsValid;
            DA.GetData(3, ref tolerance);

            if (tolerance <= 0.0)
            {
                // When no Rhino document is active, 0.01 is used.
                tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            }

            var invalidIndices = new List<int>();
            var indexedCurves = new List<IndexedCurve>();
            for (int i = 0; i < input.Count; i++)
            {
                var curve = input[i];
                // Recorded indices are positions in the original input list, so they can be
                // matched back to the wired data.
                if (curve is null || !curve.IsValid)
                {
                    invalidIndices.Add(i);
                    continue;
                }

                // The copy is what later joining, reversing and seam moves act on, so the incoming
                // geometry is left as it was.
                indexedCurves.Add(new IndexedCurve(i, curve.DuplicateCurve()));
            }

            // Counted before joining and used only in the summary, so it can differ from the
            // prepared count once segments merge.
            int validBeforeJoin = indexedCurves.Count;
            // Joining needs at least two curves; a single curve passes through as it is.
            if (m_joinAdjacent && indexedCurves.Count > 1)
            {
                var joined = Curve.JoinCurves(indexedCurves.Select(item => item.Curve), tolerance);
                // When JoinCurves returns null or an empty array, the unjoined duplicates are
                // kept.
                if (joined != null && joined.Length > 0)
                {
                    // After a join, SourceIndex is the position in the joined array rather than an
                    // input index, so Open Skipped Indices then refer to joined curves.
                    indexedCurves = joined
                        .Where(curve => curve != null && curve.IsValid)
                        .Select((curve, index) => new IndexedCurve(index, curve))
                        .ToList();
                }
            }

            var openSkippedIndices = new List<int>();
            var preparationInput = new List<IndexedCurve>();
            foreach (var item in indexedCurves)
            {
                if (m_requireClosed && !item.Curve.IsClosed)
                {
                    openSkippedIndices.Add(item.SourceIndex);
                    continue;
                }

                preparationInput.Add(item);
            }

            // Both paths receive null for any point that was not supplied. In list order, the
            // start point only steers the first curve's seam; in sorted order, it also picks the
            // first curve.
            var prepared = m_sortNearest
                ? SortNearest(preparationInput.Select(item => item.Curve), hasStartPoint ? startPoint : (Point3d?)null, hasSeamPoint ? seamPoint : (Point3d?)null, tolerance)
                : PrepareCurves(preparationInput.Select(item => item.Curve), hasStartPoint ? startPoint : (Point3d?)null, hasSeamPoint ? seamPoint : (Point3d?)null);

            // Reversing and moving a seam do not open or close a curve, so this split matches the
            // closed state seen by PrepareCurve.
            var closedCurves = prepared.Where(curve => curve.IsClosed).ToList();
            var openCurves = prepared.Where(curve => !curve.IsClosed).ToList();
            var bounds = ComputeBounds(prepared);

            // These are warnings rather than errors, so all outputs below are still set.
            if (invalidIndices.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{invalidIndices.Count} invalid curve(s) were skipped.");
            }
            if (openSkippedIndices.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{openSkippedIndices.Count} open curve(s) were skipped because Require Closed is enabled.");
            }
            if (prepared.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Prepare Milling Curves produced no valid curves.");
            }

            DA.SetDataList(0, prepared);
            DA.SetDataList(1, closedCurves);
            DA.SetDataList(2, openCurves);
            DA.SetData(3, BuildBoundsRectangle(bounds));
            DA.SetDataList(4, invalidIndices);
            DA.SetDataList(5, openSkippedIndices);
            DA.SetData(6, BuildSummary(input.Count, validBeforeJoin, prepared.Count, closedCurves.Count, openCurves.Count, invalidIndices.Count, openSkippedIndices.Count, tolerance));
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Join Adjacent Curves", ToggleJoinAdjacent, true, m_joinAdjacent)
                .ToolTipText = "Join adjacent curve segments before preparation.";
            Menu_AppendItem(menu, "Require Closed", ToggleRequireClosed, true, m_requireClosed)
                .ToolTipText = "Skip open curves when the downstream operation expects closed regions.";
            Menu_AppendItem(menu, "Orient Closed CCW", ToggleOrientClosed, true, m_orientClosedCounterClockwise)
                .ToolTipText = "Reverse clockwise closed loops to counterclockwise in World XY.";
            Menu_AppendItem(menu, "Adjust Closed Seams", ToggleAdjustClosedSeams, true, m_adjustClosedSeams)
                .ToolTipText = "Move closed-curve seams toward the seam/start point.";
            Menu_AppendItem(menu, "Sort Nearest", ToggleSortNearest, true, m_sortNearest)
                .ToolTipText = "Greedily sort curves by nearest next start.";
        }

        private void ToggleJoinAdjacent(object sender, System.EventArgs e) => Toggle(ref m_joinAdjacent, "Toggle Join Adjacent Curves");
        private void ToggleRequireClosed(object sender, System.EventArgs e) => Toggle(ref m_requireClosed, "Toggle Require Closed");
        private void ToggleOrientClosed(object sender, System.EventArgs e) => Toggle(ref m_orientClosedCounterClockwise, "Toggle Orient Closed CCW");
        private void ToggleAdjustClosedSeams(object sender, System.EventArgs e) => Toggle(ref m_adjustClosedSeams, "Toggle Adjust Closed Seams");
        private void ToggleSortNearest(object sender, System.EventArgs e) => Toggle(ref m_sortNearest, "Toggle Sort Nearest");

        /// <summary>
        /// The undo event is recorded before the flip so undo restores the earlier value;
        /// ExpireSolution(true) then recomputes with the new setting.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        /// <summary>
        /// Key names must match those read in Read, or saved settings fall back to the field
        /// defaults.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("JoinAdjacent", m_joinAdjacent);
            writer.SetBoolean("RequireClosed", m_requireClosed);
            writer.SetBoolean("OrientClosedCounterClockwise", m_orientClosedCounterClockwise);
            writer.SetBoolean("AdjustClosedSeams", m_adjustClosedSeams);
            writer.SetBoolean("SortNearest", m_sortNearest);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // A key that is missing leaves the field at its current value instead of failing the
            // read.
            if (reader.ItemExists("JoinAdjacent")) m_joinAdjacent = reader.GetBoolean("JoinAdjacent");
            if (reader.ItemExists("RequireClosed")) m_requireClosed = reader.GetBoolean("RequireClosed");
            if (reader.ItemExists("OrientClosedCounterClockwise")) m_orientClosedCounterClockwise = reader.GetBoolean("OrientClosedCounterClockwise");
            if (reader.ItemExists("AdjustClosedSeams")) m_adjustClosedSeams = reader.GetBoolean("AdjustClosedSeams");
            if (reader.ItemExists("SortNearest")) m_sortNearest = reader.GetBoolean("SortNearest");
            return base.Read(reader);
        }

        /// <summary>
        /// Keeps input order. Each closed curve without a seam point gets its seam nearest the
        /// previous curve's end, and the first curve uses the start point.
        /// </summary>
        private List<Curve> PrepareCurves(IEnumerable<Curve> curves, Point3d? startPoint, Point3d? seamPoint)
        {
            var prepared = new List<Curve>();
            Point3d? currentPoint = startPoint;
            foreach (var source in curves)
            {
                var curve = source.DuplicateCurve();
                PrepareCurve(curve, currentPoint, seamPoint);
                prepared.Add(curve);
                currentPoint = curve.PointAtEnd;
            }
            return prepared;
        }

        /// <summary>
        /// Greedy nearest-neighbour ordering over copies, scanning every remaining curve on each
        /// step. Strict "&lt;" keeps the earliest index on ties. For example, from (0,0), curve A
        /// running from (5,0) to (9,0) scores 5 and curve B from (10,0) to (2,0) scores 2, so B is
        /// picked.
        /// </summary>
        private List<Curve> SortNearest(IEnumerable<Curve> curves, Point3d? startPoint, Point3d? seamPoint, double tolerance)
        {
            var remaining = curves.Select(curve => curve.DuplicateCurve()).ToList();
            var sorted = new List<Curve>();

            // Origin is only used when the list is empty, and the loop then never runs.
            Point3d currentPoint = startPoint ?? (remaining.Count > 0 ? remaining[0].PointAtStart : Point3d.Origin);
            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                double bestDistance = double.PositiveInfinity;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double distance = GetReachDistance(remaining[i], currentPoint);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }

                // Open curves are not reversed, so a curve chosen for its near end is still
                // traversed from its start, and its end becomes the next reference point.
                var curve = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
                PrepareCurve(curve, currentPoint, seamPoint);
                sorted.Add(curve);
                currentPoint = curve.PointAtEnd;
            }

            return sorted;
        }

        /// <summary>
        /// Changes the curve in place and leaves open curves untouched. Orientation is judged in
        /// the World XY plane.
        /// </summary>
        private void PrepareCurve(Curve curve, Point3d? currentPoint, Point3d? seamPoint)
        {
            if (!curve.IsClosed)
            {
                return;
            }

            if (m_orientClosedCounterClockwise && curve.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise)
            {
                curve.Reverse();
            }

            if (m_adjustClosedSeams)
            {
                // Anchor priority is seam point, then the running point, then the curve's own
                // start. The last choice leaves the seam where it already is.
                var anchor = seamPoint ?? currentPoint ?? curve.PointAtStart;
                // With no maximum distance, ClosestPoint can succeed for a far anchor too; a
                // failed search leaves the seam unchanged.
                if (anchor.IsValid && curve.ClosestPoint(anchor, out double t))
                {
                    curve.ChangeClosedCurveSeam(t);
                }
            }
        }

        private static double GetReachDistance(Curve curve, Point3d currentPoint)
        {
            // An invalid reference point scores every curve 0, so the earliest remaining curve is
            // taken.
            if (!currentPoint.IsValid)
            {
                return 0.0;
            }

            // ClosestPoint is searched without a maximum distance, so a far closed curve is still
            // scored by its nearest point; only a failed search falls back to its start and end.
            if (curve.IsClosed && curve.ClosestPoint(currentPoint, out double t))
            {
                return currentPoint.DistanceTo(curve.PointAt(t));
            }

            // Open curves, or closed curves whose search failed, are measured to whichever
            // endpoint is nearer.
            return System.Math.Min(currentPoint.DistanceTo(curve.PointAtStart), currentPoint.DistanceTo(curve.PointAtEnd));
        }

        /// <summary>
        /// Uses accurate boxes (true) and skips invalid ones; with no valid box the result is
        /// Empty, which BuildBoundsRectangle turns into Unset.
        /// </summary>
        private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
        {
            bool hasBounds = false;
            var bounds = BoundingBox.Empty;
            foreach (var curve in curves)
            {
                var curveBounds = curve.GetBoundingBox(true);
                if (!curveBounds.IsValid)
                {
                    continue;
                }

                if (!hasBounds)
                {
                    bounds = curveBounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Union(curveBounds);
                }
            }
            return hasBounds ? bounds : BoundingBox.Empty;
        }

        /// <summary>
        /// Only X and Y extents are used, so height in Z is dropped; an invalid box, for example
        /// from no prepared curves, gives Rectangle3d.Unset.
        /// </summary>
        private static Rectangle3d BuildBoundsRectangle(BoundingBox bounds)
        {
            if (!bounds.IsValid)
            {
                return Rectangle3d.Unset;
            }

            return new Rectangle3d(
                Plane.WorldXY,
                new Interval(bounds.Min.X, bounds.Max.X),
                new Interval(bounds.Min.Y, bounds.Max.Y));
        }

        /// <summary>
        /// Tolerance is shown with up to three decimals, so 0.01 prints as "0.01" and 0.0001 prints
        /// as "0".
        /// </summary>
        private static string BuildSummary(int suppliedCount, int validBeforeJoin, int preparedCount, int closedCount, int openCount, int invalidCount, int openSkippedCount, double tolerance)
        {
            return $"Input Curves: {suppliedCount}\n" +
                   $"Valid Before Join: {validBeforeJoin}\n" +
                   $"Prepared Curves: {preparedCount}\n" +
                   $"Closed: {closedCount}\n" +
                   $"Open: {openCount}\n" +
                   $"Invalid Skipped: {invalidCount}\n" +
                   $"Open Skipped: {openSkippedCount}\n" +
                   $"Tolerance: {tolerance:0.###}";
        }

        /// <summary>
        /// Grasshopper identifies the component by this value in saved definitions, so changing it
        /// stops existing files from finding this component.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("DE64005D-33CF-4F2E-8D3A-1875401D75CB");

        protected override Bitmap Icon => IconLoader.Load("Doctor.png");

        /// <summary>
        /// Pairs a curve with an index so skipped curves can be reported by position; it is
        /// immutable, and the curve reference is shared rather than copied.
        /// </summary>
        private readonly struct IndexedCurve
        {
            public IndexedCurve(int sourceIndex, Curve curve)
            {
                SourceIndex = sourceIndex;
                Curve = curve;
            }

            public int SourceIndex { get; }
            public Curve Curve { get; }
        }
    }
}
