/*
 * Plans a laser job from a set of curves and reports the cut order, the travel between curves,
 * lengths, time estimates, XY bounds and a text summary. SolveInstance gathers and checks the
 * inputs, takes the cutting feed from an attached laser stream when one is present, and hands the
 * curves to LaserJobPlanner.Plan with the tolerance and ordering flags. The plan's ordered curves
 * are split into parallel output lists that share one index per curve. The helper methods turn the
 * plan's lengths into minutes, its bounding box into a world-XY rectangle, and all results into a
 * readable summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class PlanLaserJobComponent : GH_Component
    {
        public PlanLaserJobComponent()
            : base("Plan Laser Job", "LaserPlan", "Order mixed laser curves for safer sequencing, reduce rapids, and preview job lengths and estimated runtime.", "TordeTro", "Laser")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Laser curves annotated with operation metadata or plain vector curves.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Cut Feed", "F", "Base cutting feed used for runtime estimation when no stream is supplied.", GH_ParamAccess.item, 1200.0);
            pManager.AddNumberParameter("Rapid Feed", "RF", "Rapid feed used for travel-time estimation only.", GH_ParamAccess.item, 6000.0);
            pManager.AddPointParameter("Start Point", "S", "Optional start point for planning and rapid preview.", GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager.AddBooleanParameter("Inside First", "IF", "Keep closed inner regions ahead of outer regions when planning cut-like operations.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Reverse Open Curves", "RO", "Allow open curves to reverse direction when it shortens travel.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Adjust Closed Seams", "CS", "Move closed-curve seams to the closest reachable point before cutting.", GH_ParamAccess.item, true);
            pManager.AddParameter(new Param_GCodeSettings(), "Laser Stream", "LS", "Optional laser stream whose feed rate overrides the Cut Feed input for estimation.", GH_ParamAccess.item);
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Ordered Curves", "OC", "Laser curves reordered for sequencing and travel reduction.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Rapid Moves", "RM", "Preview rapid links between ordered curves.", GH_ParamAccess.list);
            pManager.AddTextParameter("Operation Types", "Op", "Operation metadata label per ordered curve.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Pass Indices", "PI", "Pass index per ordered curve.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Source Indices", "SI", "Original source-curve index per ordered curve.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Cut Length", "CL", "Total cut length.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Rapid Length", "RL", "Total rapid length between curves.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Cut Time (min)", "CT", "Estimated cutting time in minutes.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Rapid Time (min)", "RT", "Estimated rapid time in minutes.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Total Time (min)", "TT", "Estimated total time in minutes.", GH_ParamAccess.item);
            pManager.AddRectangleParameter("Bounds", "B", "XY bounds of the planned laser job.", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "Sum", "Readable planning and validation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputCurves = new List<Curve>();
            double cutFeed = 1200.0;
            double rapidFeed = 6000.0;
            Point3d startPoint = Point3d.Unset;
            bool hasStartPoint = false;
            bool insideFirst = true;
            bool allowReversal = true;
            bool adjustClosedSeams = true;
            GH_GCodeSettings? streamWrapper = null;

            // Inputs 0 to 2 and 4 to 6 are required: a missing value ends the solve silently
            // before any output is set.
            if (!DA.GetDataList(0, inputCurves)) return;
            if (!DA.GetData(1, ref cutFeed)) return;
            if (!DA.GetData(2, ref rapidFeed)) return;
            // The start point is optional, so its result is kept as a flag instead of ending the
            // solve. It is passed on only when it was supplied and is valid; otherwise the planner
            // receives null.
            hasStartPoint = DA.GetData(3, ref startPoint);
            if (!DA.GetData(4, ref insideFirst)) return;
            if (!DA.GetData(5, ref allowReversal)) return;
            if (!DA.GetData(6, ref adjustClosedSeams)) return;
            // The stream is optional too; without one, streamWrapper stays null and the Cut Feed
            // input stands.
            DA.GetData(7, ref streamWrapper);

            if (inputCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curves supplied.");
                return;
            }

            // Both feeds divide lengths in the time estimates, so zero or negative values stop the
            // solve before planning.
            if (cutFeed <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cut Feed must be greater than zero.");
                return;
            }

            if (rapidFeed <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Rapid Feed must be greater than zero.");
                return;
            }

            // Only a LaserCuttingGCodeSettings stream replaces the Cut Feed; any other settings
            // type is ignored with a warning.
            var laserSettings = streamWrapper?.Value as LaserCuttingGCodeSettings;
            if (laserSettings != null)
            {
                cutFeed = laserSettings.FeedRate;
            }
            else if (streamWrapper?.Value != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Laser Stream input is not a laser stream. Using the Cut Feed input for estimation.");
            }

            // Without an active Rhino document the planner works with a 0.01 tolerance.
            var tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            LaserJobPlanner.LaserJobPlan plan;
            try
            {
                plan = LaserJobPlanner.Plan(inputCurves, hasStartPoint && startPoint.IsValid ? startPoint : null, tol, insideFirst, allowReversal, adjustClosedSeams);
            }
            catch (Exception ex)
            {
                // A planner exception becomes an error message and leaves all outputs unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            // These lists come from the same ordered sequence, so index i in each describes the
            // same planned curve. The rapid moves are a separate list.
            var orderedCurves = plan.OrderedCurves.Select(item => item.Curve).ToList();
            var rapidCurves = plan.RapidMoves.Cast<Curve>().ToList();
            var operationTypes = plan.OrderedCurves.Select(item => item.OperationType).ToList();
            var passIndices = plan.OrderedCurves.Select(item => item.PassIndex).ToList();
            var sourceIndices = plan.OrderedCurves.Select(item => item.SourceIndex).ToList();
            double cutMinutes = EstimateCutMinutes(plan.OrderedCurves, cutFeed);
            double rapidMinutes = EstimateRapidMinutes(plan.RapidLength, rapidFeed);
            double totalMinutes = cutMinutes + rapidMinutes;
            var boundsRectangle = BuildBoundsRectangle(plan.Bounds);
            var summary = BuildSummary(inputCurves.Count, plan, cutFeed, rapidFeed, cutMinutes, rapidMinutes, totalMinutes);

            // An empty plan only raises a warning; the lengths, times, bounds and summary are
            // still written below.
            if (plan.OrderedCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Plan Laser Job generated no ordered curves. Check that supplied curves are valid.");
            }

            DA.SetDataList(0, orderedCurves);
            DA.SetDataList(1, rapidCurves);
            DA.SetDataList(2, operationTypes);
            DA.SetDataList(3, passIndices);
            DA.SetDataList(4, sourceIndices);
            DA.SetData(5, plan.CutLength);
            DA.SetData(6, plan.RapidLength);
            DA.SetData(7, cutMinutes);
            DA.SetData(8, rapidMinutes);
            DA.SetData(9, totalMinutes);
            DA.SetData(10, boundsRectangle);
            DA.SetData(11, summary);
        }

        /// <summary>
        /// Feeds are treated as length per minute, so each curve adds its length divided by its
        /// effective feed. The per-curve SpeedScale multiplies the base feed, and both the scale
        /// and the product are floored at 0.01 so a zero scale cannot divide by zero. Example: a
        /// 600-long curve at base feed 1200 and scale 0.5 cuts at 600 per minute and adds 1 minute.
        /// A null curve adds 0.
        /// </summary>
        private static double EstimateCutMinutes(IReadOnlyList<LaserJobPlanner.LaserPlannedCurve> curves, double baseCutFeed)
        {
            double total = 0.0;
            foreach (var curve in curves)
            {
                double feed = Math.Max(0.01, baseCutFeed * Math.Max(0.01, curve.SpeedScale));
                double length = curve.Curve?.GetLength() ?? 0.0;
                total += length / feed;
            }
            return total;
        }

        /// <summary>
        /// Plain distance over feed; SolveInstance has already checked that rapidFeed is positive.
        /// Example: 3000 of travel at 6000 per minute gives 0.5 minutes.
        /// </summary>
        private static double EstimateRapidMinutes(double rapidLength, double rapidFeed)
        {
            return rapidLength / rapidFeed;
        }

        /// <summary>
        /// The box is flattened onto world XY, so its Z extents are dropped. An invalid box yields
        /// Rectangle3d.Unset.
        /// </summary>
        private static Rectangle3d BuildBoundsRectangle(BoundingBox bounds)
        {
            if (!bounds.IsValid)
                return Rectangle3d.Unset;

            var plane = Plane.WorldXY;
            var xInterval = new Interval(bounds.Min.X, bounds.Max.X);
            var yInterval = new Interval(bounds.Min.Y, bounds.Max.Y);
            return new Rectangle3d(plane, xInterval, yInterval);
        }

        private static string BuildSummary(int suppliedCurves, LaserJobPlanner.LaserJobPlan plan, double cutFeed, double rapidFeed, double cutMinutes, double rapidMinutes, double totalMinutes)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Input Curves: {suppliedCurves}");
            sb.AppendLine($"Planned Curves: {plan.OrderedCurves.Count}");
            // The difference between supplied and planned counts is clamped at zero, so a plan
            // holding more curves than were supplied never shows a negative count.
            sb.AppendLine($"Skipped/Invalid Estimate: {Math.Max(0, suppliedCurves - plan.OrderedCurves.Count)}");
            sb.AppendLine($"Rapids: {plan.RapidMoves.Count}");
            sb.AppendLine($"Cut Length: {plan.CutLength:0.###}");
            sb.AppendLine($"Rapid Length: {plan.RapidLength:0.###}");
            sb.AppendLine($"Cut Feed: {cutFeed:0.###}");
            sb.AppendLine($"Rapid Feed: {rapidFeed:0.###}");
            sb.AppendLine($"Estimated Cut Time: {cutMinutes:0.###} min");
            sb.AppendLine($"Estimated Rapid Time: {rapidMinutes:0.###} min");
            sb.AppendLine($"Estimated Total Time: {totalMinutes:0.###} min");

            // Grouping uses the default case-sensitive string comparison; only the ordering of the
            // group names ignores case.
            var operationCounts = plan.OrderedCurves
                .GroupBy(item => item.OperationType)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var group in operationCounts)
            {
                sb.AppendLine($"{group.Key}: {group.Count()} curve(s)");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        public override Guid ComponentGuid => new Guid("2F04F7C5-4F10-46BA-9C25-EECE599B0C58");
        protected override System.Drawing.Bitmap Icon => global::TordeTro.Helpers.IconLoader.Load("PlanLaserJobIcon.png");
    }
}
