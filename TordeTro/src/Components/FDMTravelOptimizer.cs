/*
 * Reorders toolpath curves with a greedy nearest-neighbour walk to shorten the travel between
 * them, and chooses where each path starts. Copies of the non-null inputs form a working list.
 * From the current machine position, SolveInstance keeps taking the curve whose closest point is
 * nearest, removes it from the list and appends it to the output. A closed curve gets its seam
 * moved to the point closest to the Seam input, or to the closest point just found, and the
 * position becomes that seam. An open curve is reversed when its end is nearer, and the position
 * becomes its end. Each pick scans every remaining curve.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMTravelOptimizer : GH_Component
    {
        public FDMTravelOptimizer()
            : base("Travel Optimizer", "TravelOpt",
                "Greedy reordering of paths to shorten non-extruding travel; optional seam alignment to a point.",
                "TordeTro", "FDM")
        { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "Toolpath curves (prefer closed)", GH_ParamAccess.list);
            p.AddPointParameter("Seam Point", "Seam", "Optional seam anchor; start of each closed path moves near this point when chosen", GH_ParamAccess.item);
            p[1].Optional = true;
            p.AddPointParameter("Start", "S", "Optional starting machine position", GH_ParamAccess.item);
            p[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Ordered", "O", "Reordered paths with adjusted seams", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            var seamPt = Point3d.Unset;
            bool hasSeam = false;
            var start = Point3d.Origin;
            bool hasStart = false;

            if (!DA.GetDataList(0, paths)) return;
            // Optional inputs return false when empty, so these flags record whether Seam and
            // Start were supplied.
            hasSeam = DA.GetData(1, ref seamPt);
            hasStart = DA.GetData(2, ref start);

            // Clone to avoid in-place mutation
            var work = new List<Curve>();
            foreach (var c in paths) if (c != null) work.Add(c.DuplicateCurve());

            // Greedy nearest-neighbor ordering
            var ordered = new List<Curve>();
            // Without Start, the walk begins at the middle of the first copy's parameter domain,
            // so that curve is normally picked first at distance zero.
            var currentPos = hasStart ? start : (work.Count > 0 ? GetAnyPoint(work[0]) : Point3d.Origin);

            while (work.Count > 0)
            {
                int bestIdx = -1;
                double best = double.PositiveInfinity;
                double bestT = 0.0;

                // find nearest by closest point on each curve
                for (int i = 0; i < work.Count; i++)
                {
                    var c = work[i];
                    // A maximum distance of 0 means no limit, so every curve gives a candidate
                    // point.
                    c.ClosestPoint(currentPos, out double t, 0.0);
                    var p = c.PointAt(t);
                    double d = p.DistanceTo(currentPos);
                    // The strict comparison keeps the earlier curve when two distances tie.
                    if (d < best)
                    {
                        best = d;
                        bestIdx = i;
                        bestT = t;
                    }
                }

                var c0 = work[bestIdx];
                work.RemoveAt(bestIdx);

                // adjust seam if needed (closed only)
                if (c0.IsClosed)
                {
                    // Without a seam point, the seam moves to the closest point found above, so
                    // the closed path starts where the nozzle already is.
                    double tSeam = bestT;
                    if (hasSeam && seamPt.IsValid)
                    {
                        // move the start to seamPt by seeking closest param to that point
                        if (c0.ClosestPoint(seamPt, out double tSeamBest))
                            tSeam = tSeamBest;
                    }
                    c0.ChangeClosedCurveSeam(tSeam);
                    // On a closed curve the start is also the end, so the next search begins from
                    // the new seam.
                    currentPos = c0.PointAtStart;
                }
                else
                {
                    // reverse open curves if their end is closer
                    double dStart = c0.PointAtStart.DistanceTo(currentPos);
                    double dEnd = c0.PointAtEnd.DistanceTo(currentPos);
                    // E.g. if the start is 5 away and the end 2 away, the curve is reversed and
                    // the walk goes on from its far end.
                    if (dEnd < dStart) c0.Reverse();
                    currentPos = c0.PointAtEnd;
                }

                ordered.Add(c0);
            }

            DA.SetDataList(0, ordered);
        }

        /// <summary>
        /// Uses the middle of the parameter domain, which need not be the midpoint by arc length.
        /// </summary>
        private static Point3d GetAnyPoint(Curve c)
        {
            var t = c.Domain.ParameterAt(0.5);
            return c.PointAt(t);
        }

        public override Guid ComponentGuid => new Guid("5B9E7E80-1A5E-4E2B-A3F2-9B5A9A4F3DF3");

        protected override System.Drawing.Bitmap Icon   => Helpers.IconLoader.Load("Rabbit.png");
    }
}
