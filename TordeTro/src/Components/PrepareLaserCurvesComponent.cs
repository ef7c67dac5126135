/*
 * A Grasshopper component that turns a list of curves into ordered, oriented laser curves. It
 * drops null or invalid inputs and records their input indices, can join the remaining copies
 * within a tolerance, and passes any curve whose operation reads blank to
 * LaserCurveMetadata.Annotate with the fallback name. It then orders the curves either in input
 * order or greedily by nearest reach. Both paths run each curve through PrepareCurve with the
 * previous curve's end as the current point, so orientation depends on the order. Four menu
 * toggles, saved through Write and Read, switch joining, seam moves, open-curve reversal and
 * sorting on or off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class PrepareLaserCurvesComponent : GH_Component
    {
        /// <summary>
        /// Option fields change only through Toggle or Read, and each toggle re-solves the
        /// component; three default to on, while m_sortNearest defaults to false, so input order is
        /// kept unless the user enables sorting.
        /// </summary>
        private bool m_joinAdjacent = true;
        private bool m_adjustClosedSeams = true;
        private bool m_reverseOpenCurves = true;
        private bool m_sortNearest;

        public PrepareLaserCurvesComponent()
          : base("Prepare Laser Curves", "LaserPrep",
              "Cleans and organizes laser curves before operation assignment, validation, planning, DXF export, or G-code generation.",
              "TordeTro", "Laser")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// SolveInstance reads these inputs by position 0 to 4, and p[2] and p[3] are the seam and
        /// start points, so reordering registrations means changing those indices too.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Input laser curves.", GH_ParamAccess.list);
            p.AddTextParameter("Fallback Operation", "Op",
                "Operation assigned only to curves without operation metadata. Leave empty to preserve untagged curves.",
                GH_ParamAccess.item, "Contour");
            p.AddPointParameter("Seam Point", "Seam", "Optional seam anchor for closed curves.", GH_ParamAccess.item);
            p[2].Optional = true;
            p.AddPointParameter("Start Point", "S", "Optional start point for nearest sorting and open-curve direction.", GH_ParamAccess.item);
            p[3].Optional = true;
            p.AddNumberParameter("Tolerance", "Tol", "Join and seam tolerance. Values <= 0 use the Rhino document tolerance.", GH_ParamAccess.item, 0.0);
        }

        /// <summary>
        /// Output positions 0 to 5 match the SetData and SetDataList calls at the end of
        /// SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Prepared Curves", "C", "Prepared valid laser curves.", GH_ParamAccess.list);
            p.AddCurveParameter("Closed Curves", "Closed", "Prepared closed curves.", GH_ParamAccess.list);
            p.AddCurveParameter("Open Curves", "Open", "Prepared open curves.", GH_ParamAccess.list);
            p.AddTextParameter("Resolved Layers", "L", "Resolved layer name for each prepared curve.", GH_ParamAccess.list);
            p.AddIntegerParameter("Invalid Indices", "I", "Input indices skipped as null or invalid.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable preparation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            string fallbackOperation = "Contour";
            var seamPoint = Point3d.Unset;
            var startPoint = Point3d.Unset;
            double tolerance = 0.0;

            // If the curve list cannot be read, the method returns before any output or warning is
            // set.
            if (!DA.GetDataList(0, curves)) return;
            DA.GetData(1, ref fallbackOperation);
            // A point that is supplied but invalid is treated exactly like no point.
            bool hasSeamPoint = DA.GetData(2, ref seamPoint) && seamPoint.IsValid;
            bool hasStartPoint = DA.GetData(3, ref startPoint) && startPoint.IsValid;
            DA.GetData(4, ref tolerance);
            // Example: a tolerance of 0 or -1 becomes the active document's absolute tolerance, or
            // 0.01 when no document is active.
            if (tolerance <= 0.0)
            {
                tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            }

            var invalidIndices = new List<int>();
            var validCurves = new List<Curve>();
            // Indices refer to the original input list, so they stay meaningful after joining
            // changes the curve count; valid curves are duplicated so later seam moves, reversals
            // and annotation work on copies.
            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (curve == null || !curve.IsValid)
                {
                    invalidIndices.Add(i);
                    continue;
                }
                validCurves.Add(curve.DuplicateCurve());
            }

            // Counted before joining so the summary can show the effect, e.g. five valid segments
            // forming one loop report Valid Before Join 5 and Prepared Curves 1.
            int validBeforeJoin = validCurves.Count;
            if (m_joinAdjacent && validCurves.Count > 1)
            {
                // Direction is not preserved, so joined pieces may come back reversed; if the join
                // returns null or nothing, the unjoined copies are kept, and invalid join results
                // are dropped.
                var joined = Curve.JoinCurves(validCurves, tolerance, false);
                if (joined != null && joined.Length > 0)
                {
                    validCurves = joined.Where(curve => curve != null && curve.IsValid).ToList();
                }
            }

            int fallbackOperationCount = 0;
            // Tagging runs after joining, so it sees the joined curves; a blank or whitespace
            // fallback skips tagging entirely, and the count covers only curves that were tagged
            // here.
            if (!string.IsNullOrWhiteSpace(fallbackOperation))
            {
                foreach (var curve in validCurves)
                {
                    if (string.IsNullOrWhiteSpace(LaserCurveMetadata.ReadOperationType(curve)))
                    {
                        LaserCurveMetadata.Annotate(curve, fallbackOperation.Trim());
                        fallbackOperationCount++;
                    }
                }
            }

            // Absent points are passed as null, and in input order the first open curve then keeps
            // its own direction.
            var prepared = m_sortNearest
                ? SortNearest(validCurves,
                      hasStartPoint ? (Point3d?)startPoint : null,
                      hasSeamPoint ? (Point3d?)seamPoint : null,
                      tolerance)
                : PrepareDirectionAndSeams(validCurves,
                      hasStartPoint ? (Point3d?)startPoint : null,
                      hasSeamPoint ? (Point3d?)seamPoint : null);

            var closed = prepared.Where(curve => curve.IsClosed).ToList();
            var open = prepared.Where(curve => !curve.IsClosed).ToList();
            // "Laser" is passed to the metadata helper as the default layer name.
            var layers = prepared.Select(curve => LaserCurveMetadata.GetEffectiveLayerName(curve, "Laser")).ToList();

            if (invalidIndices.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{invalidIndices.Count} invalid curve(s) were skipped.");
            }
            if (prepared.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Prepare Laser Curves produced no valid curves.");
            }

            DA.SetDataList(0, prepared);
            DA.SetDataList(1, closed);
            DA.SetDataList(2, open);
            DA.SetDataList(3, layers);
            DA.SetDataList(4, invalidIndices);
            DA.SetData(5, BuildSummary(curves.Count, validBeforeJoin, prepared.Count, closed.Count, open.Count, invalidIndices.Count, fallbackOperationCount, tolerance));
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Each menu item shows a check mark from its field and flips it through Toggle.
            Menu_AppendItem(menu, "Join Adjacent Curves", ToggleJoinAdjacent, true, m_joinAdjacent).ToolTipText =
                "Join adjacent curve segments before preparing seams and directions.";
            Menu_AppendItem(menu, "Adjust Closed Seams", ToggleAdjustClosedSeams, true, m_adjustClosedSeams).ToolTipText =
                "Move closed-curve seams toward the seam/start point.";
            Menu_AppendItem(menu, "Reverse Open Curves", ToggleReverseOpenCurves, true, m_reverseOpenCurves).ToolTipText =
                "Reverse open curves when their end is closer to the current start point.";
            Menu_AppendItem(menu, "Sort Nearest", ToggleSortNearest, true, m_sortNearest).ToolTipText =
                "Greedily sort prepared curves by nearest next start.";
        }

        private void ToggleJoinAdjacent(object sender, EventArgs e) => Toggle(ref m_joinAdjacent, "Toggle Join Adjacent Curves");
        private void ToggleAdjustClosedSeams(object sender, EventArgs e) => Toggle(ref m_adjustClosedSeams, "Toggle Adjust Closed Seams");
        private void ToggleReverseOpenCurves(object sender, EventArgs e) => Toggle(ref m_reverseOpenCurves, "Toggle Reverse Open Curves");
        private void ToggleSortNearest(object sender, EventArgs e) => Toggle(ref m_sortNearest, "Toggle Sort Nearest");

        /// <summary>
        /// The undo event is recorded before the flip, so undo restores the previous value;
        /// ExpireSolution(true) then recomputes with the new setting.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        /// <summary>
        /// These keys must match the ones Read looks up.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("JoinAdjacent", m_joinAdjacent);
            writer.SetBoolean("AdjustClosedSeams", m_adjustClosedSeams);
            writer.SetBoolean("ReverseOpenCurves", m_reverseOpenCurves);
            writer.SetBoolean("SortNearest", m_sortNearest);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The ItemExists checks let files without these keys keep the field defaults.
            if (reader.ItemExists("JoinAdjacent")) m_joinAdjacent = reader.GetBoolean("JoinAdjacent");
            if (reader.ItemExists("AdjustClosedSeams")) m_adjustClosedSeams = reader.GetBoolean("AdjustClosedSeams");
            if (reader.ItemExists("ReverseOpenCurves")) m_reverseOpenCurves = reader.GetBoolean("ReverseOpenCurves");
            if (reader.ItemExists("SortNearest")) m_sortNearest = reader.GetBoolean("SortNearest");
            return base.Read(reader);
        }

        /// <summary>
        /// The current point starts at the start point and then moves to each prepared curve's end.
        /// Example: from (0,0,0), an open curve running (10,0,0) to (1,0,0) has an end distance of
        /// 1, which is less than its start distance of 10, so it is reversed and the current point
        /// becomes (10,0,0).
        /// </summary>
        private List<Curve> PrepareDirectionAndSeams(IEnumerable<Curve> curves, Point3d? startPoint, Point3d? seamPoint)
        {
            var prepared = new List<Curve>();
            Point3d? current = startPoint;
            foreach (var curve in curves)
            {
                var duplicate = curve.DuplicateCurve();
                PrepareCurve(duplicate, current, seamPoint);
                prepared.Add(duplicate);
                current = duplicate.PointAtEnd;
            }
            return prepared;
        }

        /// <summary>
        /// Greedy nearest-neighbour ordering that compares every remaining curve on each pass.
        /// Without a start point, the first curve's own start scores 0, so it is chosen first. The
        /// strict less-than keeps the earliest index on ties. Point3d.Origin is only used for an
        /// empty list, where the loop never runs.
        /// </summary>
        private List<Curve> SortNearest(IEnumerable<Curve> curves, Point3d? startPoint, Point3d? seamPoint, double tolerance)
        {
            var remaining = curves.Select(curve => curve.DuplicateCurve()).ToList();
            var ordered = new List<Curve>();
            Point3d current = startPoint ?? (remaining.Count > 0 ? remaining[0].PointAtStart : Point3d.Origin);

            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                double bestDistance = double.PositiveInfinity;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double distance = GetReachDistance(remaining[i], current);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }

                var next = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
                // Orientation happens after selection, so an open curve is reversed toward the
                // same current point it was scored against.
                PrepareCurve(next, current, seamPoint);
                ordered.Add(next);
                current = next.PointAtEnd;
            }

            return ordered;
        }

        private void PrepareCurve(Curve curve, Point3d? currentPoint, Point3d? seamPoint)
        {
            if (curve.IsClosed)
            {
                if (m_adjustClosedSeams)
                {
                    // The seam target is the seam point first, then the current point, then the
                    // curve's own start; with a seam point, every closed curve is anchored toward
                    // that one location.
                    var target = seamPoint ?? currentPoint ?? curve.PointAtStart;
                    if (target.IsValid && curve.ClosestPoint(target, out double t))
                    {
                        // The seam moves to parameter t, so the closed curve then starts and ends
                        // at the point closest to the target.
                        curve.ChangeClosedCurveSeam(t);
                    }
                }
            }
            else if (m_reverseOpenCurves && currentPoint.HasValue && currentPoint.Value.IsValid)
            {
                // When the two distances are equal the curve keeps its direction.
                double startDistance = curve.PointAtStart.DistanceTo(currentPoint.Value);
                double endDistance = curve.PointAtEnd.DistanceTo(currentPoint.Value);
                if (endDistance < startDistance)
                {
                    curve.Reverse();
                }
            }
        }

        private static double GetReachDistance(Curve curve, Point3d currentPoint)
        {
            // An invalid current point scores every curve as 0, so SortNearest then takes the
            // first remaining curve.
            if (!currentPoint.IsValid) return 0.0;
            // ClosestPoint is searched without a maximum distance, so a far closed curve is still
            // scored by its nearest point; only a failed search falls back to its start and end.
            if (curve.IsClosed && curve.ClosestPoint(currentPoint, out double t))
            {
                return currentPoint.DistanceTo(curve.PointAt(t));
            }
            // Open curves are scored by whichever endpoint is nearer, matching the end
            // PrepareCurve reverses toward.
            return Math.Min(currentPoint.DistanceTo(curve.PointAtStart), currentPoint.DistanceTo(curve.PointAtEnd));
        }

        /// <summary>
        /// The tolerance is shown with at most three decimals, e.g. 0.001 prints as 0.001 but
        /// 0.0001 prints as 0.
        /// </summary>
        private static string BuildSummary(int suppliedCount, int validBeforeJoin, int preparedCount, int closedCount, int openCount, int invalidCount, int fallbackOperationCount, double tolerance)
        {
            return $"Input Curves: {suppliedCount}\n" +
                   $"Valid Before Join: {validBeforeJoin}\n" +
                   $"Prepared Curves: {preparedCount}\n" +
                   $"Closed: {closedCount}\n" +
                   $"Open: {openCount}\n" +
                   $"Invalid Skipped: {invalidCount}\n" +
                   $"Fallback Operations Applied: {fallbackOperationCount}\n" +
                   $"Tolerance: {tolerance:0.###}";
        }

        /// <summary>
        /// Grasshopper uses this Guid to identify the component in saved files, so changing it
        /// stops existing definitions from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("00FD0697-11B5-4DC5-9D54-C1FAE6743B3D");
        protected override Bitmap Icon => IconLoader.Load("PrepareLaserCurvesIcon.png");
    }
}
