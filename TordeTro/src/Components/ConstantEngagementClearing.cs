/*
 * Builds inward clearing loops for each closed boundary by offsetting it again and again, a fixed
 * step at a time, until an offset gives no usable loop. When a loop splits into several pieces,
 * each piece keeps being offset on its own. The output holds every kept loop: the first boundary's
 * rings from outer to inner, then the next boundary's. The boundary itself is not included.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using Rhino.Geometry;
using Rhino;

namespace TordeTro.Components
{
    /// <summary>
    /// Generates concentric offset passes inside closed boundary curves for constant radial engagement clearing.
    /// </summary>
    public class ConstantEngagementClearing : GH_Component
    {
        public ConstantEngagementClearing()
            : base("Constant-Engagement Clearing", "CE-Clear",
                   "Generates concentric offset passes inside boundaries at near-constant radial engagement.",
                   "TordeTro", "Milling")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Boundaries", "B", "Closed boundary curves (planar)", GH_ParamAccess.list);
            p.AddParameter(new Param_ClearingOptions(), "Options", "Opt", "Clearing options (StepOver used)", GH_ParamAccess.item);
            p.AddNumberParameter("Tool Diameter", "D", "Tool diameter (units)", GH_ParamAccess.item, 3.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Passes", "P", "Clearing passes as offset loops (outer to inner)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var boundaries = new List<Curve>();
            GH_ClearingOptions gh = null;
            double diameter = 3.0;
            // The options input is required. The diameter keeps 3.0 when nothing is connected.
            if (!DA.GetDataList(0, boundaries)) return;
            if (!DA.GetData(1, ref gh)) return;
            DA.GetData(2, ref diameter);
            var opts = gh?.Value ?? new ClearingOptions();
            // A StepOver of at most 1 is a fraction of the tool diameter, with a floor of 0.1.
            // Above 1 it is an absolute distance. With D = 3: 0.4 gives 1.2, 0.02 gives 0.06 and
            // is raised to 0.1, and 2.5 stays 2.5.
            double step = opts.StepOver <= 1.0 ? Math.Max(0.1, opts.StepOver * diameter) : opts.StepOver;

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // All offsets are done in World XY, so boundaries are expected to lie in or parallel
            // to that plane.
            var plane = Plane.WorldXY;

            var output = new List<Curve>();
            foreach (var b in boundaries)
            {
                // Null or open boundaries are skipped with no message.
                if (b == null || !b.IsClosed) continue;
                var current = new List<Curve> { b.DuplicateCurve() };
                // The negative offsets below go inward only on a counter-clockwise loop; a
                // clockwise one would grow without end.
                if (b.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise) current[0].Reverse();

                // Each pass offsets every loop in the current ring. The loop ends as soon as a
                // whole ring gives no closed offset longer than the tolerance.
                for (;;)
                {
                    var next = new List<Curve>();
                    foreach (var c in current)
                    {
                        var offsets = c.Offset(plane, -step, tol, CurveOffsetCornerStyle.Sharp);
                        if (offsets == null) continue;
                        foreach (var off in offsets)
                        {
                            // Open or near-zero-length offset results are neither output nor
                            // offset further, so they end that branch.
                            if (!off.IsClosed || off.GetLength() <= tol) continue;
                            output.Add(off);
                            next.Add(off);
                        }
                    }

                    if (next.Count == 0) break;
                    current = next;
                }
            }

            DA.SetDataList(0, output);
        }

        public override Guid ComponentGuid => new Guid("2C73E5D7-0F0E-4B2E-B9A7-E6B4940F6138");
        protected override System.Drawing.Bitmap Icon => null;
    }
}
