/*
 * Orders four optional curve groups into one toolpath list, in the fixed sequence perimeters,
 * infill, details, then finish, using a greedy nearest-start search inside each group. One current
 * position is shared by the four AppendGroup calls. The end of the last path in one group
 * therefore becomes the search origin for the next group. Each ordered curve is a duplicate: open
 * curves may be reversed, and closed curves are reseamed toward a seam point or toward the current
 * position. Straight rapid links and their summed length are collected as paths are chosen, and
 * one group label is emitted per ordered path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Composes perimeters, infill, details, and finish into one deliberate FDM
    /// layer order while reducing travel between the paths of each group.
    /// </summary>
    public class FDMLayerComposer : GH_Component
    {
        public FDMLayerComposer()
            : base("FDM Layer Composer", "FDMLayer",
                "Combines FDM operation groups into a deliberate layer order while reducing travel within each group.",
                "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// All six inputs are optional, so the component also solves with nothing connected; it
        /// then outputs empty lists, a zero summary and a warning.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Perimeters", "P", "Perimeter paths printed first.", GH_ParamAccess.list);
            p[0].Optional = true;
            p.AddCurveParameter("Infill", "I", "Infill paths printed after perimeters.", GH_ParamAccess.list);
            p[1].Optional = true;
            p.AddCurveParameter("Details", "D", "Motifs, image paths, bridges, or other detail paths.", GH_ParamAccess.list);
            p[2].Optional = true;
            p.AddCurveParameter("Finish", "F", "Final operations such as ironing.", GH_ParamAccess.list);
            p[3].Optional = true;
            p.AddPointParameter("Start Point", "S", "Optional starting machine position.", GH_ParamAccess.item);
            p[4].Optional = true;
            p.AddPointParameter("Seam Point", "Seam", "Optional preferred seam point for closed paths.", GH_ParamAccess.item);
            p[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Ordered Toolpaths", "TP", "Composed toolpaths ready for validation or Append FDM Toolpaths.", GH_ParamAccess.list);
            p.AddCurveParameter("Rapid Links", "R", "Preview links between ordered paths.", GH_ParamAccess.list);
            // This list is index-aligned with Ordered Toolpaths, one label per path.
            p.AddTextParameter("Operation Groups", "G", "Operation group corresponding to each output path.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable layer composition summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var perimeters = new List<Curve>();
            var infill = new List<Curve>();
            var details = new List<Curve>();
            var finish = new List<Curve>();
            Point3d startPoint = Point3d.Unset;
            Point3d seamPoint = Point3d.Unset;

            DA.GetDataList(0, perimeters);
            DA.GetDataList(1, infill);
            DA.GetDataList(2, details);
            DA.GetDataList(3, finish);
            // A point counts as supplied only if it was read and is valid, so an unset value falls
            // back to the default behaviour below.
            bool hasStart = DA.GetData(4, ref startPoint) && startPoint.IsValid;
            bool hasSeam = DA.GetData(5, ref seamPoint) && seamPoint.IsValid;

            var ordered = new List<Curve>();
            var groups = new List<string>();
            var rapidLinks = new List<Curve>();
            // Without a start point, the search begins at the start of the first non-null valid
            // curve across the groups in print order. If that curve survives the length filter, it
            // is found at distance zero and gets no rapid link.
            Point3d current = hasStart ? startPoint : FirstValidStart(perimeters, infill, details, finish);
            double rapidLength = 0;

            // The order of these four calls fixes the print order. current is passed by ref so
            // each group starts where the previous one ended.
            AppendGroup(perimeters, "Perimeters", seamPoint, hasSeam, ref current, ordered, groups, rapidLinks, ref rapidLength);
            AppendGroup(infill, "Infill", seamPoint, hasSeam, ref current, ordered, groups, rapidLinks, ref rapidLength);
            AppendGroup(details, "Details", seamPoint, hasSeam, ref current, ordered, groups, rapidLinks, ref rapidLength);
            AppendGroup(finish, "Finish", seamPoint, hasSeam, ref current, ordered, groups, rapidLinks, ref rapidLength);

            DA.SetDataList(0, ordered);
            DA.SetDataList(1, rapidLinks);
            DA.SetDataList(2, groups);

            // Group counts use CountValid, which has no minimum-length test, so they can exceed
            // the number of paths that AppendGroup actually orders from a group.
            DA.SetData(3,
                $"Perimeters: {CountValid(perimeters)}\n" +
                $"Infill: {CountValid(infill)}\n" +
                $"Details: {CountValid(details)}\n" +
                $"Finish: {CountValid(finish)}\n" +
                $"Ordered Toolpaths: {ordered.Count}\n" +
                $"Rapid Links: {rapidLinks.Count}\n" +
                $"Estimated Rapid Length: {rapidLength:0.###}\n" +
                $"Seam Point Applied: {(hasSeam ? "Yes" : "No")}");

            // The warning is added after the outputs are set, so the empty summary still reaches
            // downstream components.
            if (ordered.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid FDM paths were supplied.");
        }

        /// <summary>
        /// Each loop pass scans every remaining curve and takes the one whose start, or for open
        /// curves whose end, is closest to current. It orients that curve, records a link and
        /// advances current to its end, so the cost grows with the square of the group size.
        /// </summary>
        private static void AppendGroup(IEnumerable<Curve> source, string group, Point3d seam, bool hasSeam,
                                        ref Point3d current, List<Curve> ordered, List<string> groups,
                                        List<Curve> rapidLinks, ref double rapidLength)
        {
            // Null, invalid and near-zero-length curves are dropped. The survivors are duplicated,
            // so reversing, reseaming and writing user data leave the input curves untouched.
            var remaining = new List<Curve>();
            foreach (Curve curve in source)
            {
                if (curve != null && curve.IsValid && curve.GetLength() > 1e-9)
                    remaining.Add(curve.DuplicateCurve());
            }

            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                bool bestReverse = false;
                // The strict less-than comparisons keep the earliest index on ties and prefer the
                // drawn direction. For example, a curve whose start and end are both 3 units away
                // is not reversed.
                double best = double.PositiveInfinity;
                for (int i = 0; i < remaining.Count; i++)
                {
                    Curve candidate = remaining[i];
                    double direct = candidate.PointAtStart.DistanceTo(current);
                    // A closed curve gets the same distance for both orientations, so the strict
                    // test never marks it reversed. Its distance is measured from its existing
                    // start point, before any reseam.
                    double reverse = candidate.IsClosed ? direct : candidate.PointAtEnd.DistanceTo(current);
                    if (direct < best) { best = direct; bestIndex = i; bestReverse = false; }
                    if (reverse < best) { best = reverse; bestIndex = i; bestReverse = true; }
                }

                Curve next = remaining[bestIndex];
                // Removing the chosen curve shrinks the list on every pass, so the loop runs
                // exactly once per kept curve.
                remaining.RemoveAt(bestIndex);
                if (next.IsClosed)
                {
                    // With a seam point, every closed curve is opened at its closest point to that
                    // single target. Otherwise it opens nearest the current position, which
                    // shortens the link. If ClosestPoint fails, the seam stays where it is.
                    Point3d target = hasSeam ? seam : current;
                    double parameter;
                    if (next.ClosestPoint(target, out parameter))
                        next.ChangeClosedCurveSeam(parameter);
                }
                else if (bestReverse)
                {
                    next.Reverse();
                }

                // Paths that already start within 1e-9 of current get no zero-length link.
                if (current.IsValid && current.DistanceTo(next.PointAtStart) > 1e-9)
                {
                    var link = new LineCurve(current, next.PointAtStart);
                    rapidLinks.Add(link);
                    rapidLength += link.GetLength();
                }

                // The group name is stored under "LayerGroup" on the duplicate. Any failure is
                // swallowed, so metadata problems do not stop the ordering.
                TrySet(next, "LayerGroup", group);
                ordered.Add(next);
                groups.Add(group);
                // The next search starts from the end of the path as oriented and reseamed. For a
                // closed curve this is its new start point.
                current = next.PointAtEnd;
            }
        }

        /// <summary>
        /// Returns the start of the first non-null valid curve, searching the groups in the order
        /// given, or the world origin when there is none. No length test is applied here.
        /// </summary>
        private static Point3d FirstValidStart(params IEnumerable<Curve>[] groups)
        {
            foreach (IEnumerable<Curve> group in groups)
                foreach (Curve curve in group)
                    if (curve != null && curve.IsValid) return curve.PointAtStart;
            return Point3d.Origin;
        }

        private static int CountValid(IEnumerable<Curve> curves)
        {
            int count = 0;
            foreach (Curve curve in curves)
                if (curve != null && curve.IsValid) count++;
            return count;
        }

        /// <summary>
        /// Writes the string into the curve's user dictionary and ignores any exception.
        /// </summary>
        private static void TrySet(Curve curve, string key, string value)
        {
            try { curve.UserDictionary.Set(key, value); } catch (Exception) { }
        }

        public override Guid ComponentGuid => new Guid("B8801F0C-AC04-4C7B-AC38-2962E5240CCB");
        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("FDMInfill.png");
    }
}
