/*
 * Finds rest areas for pocket milling: regions inside a closed pocket that the smaller tool's
 * centre can reach but the larger tool's centre could not. Each closed boundary is offset inward
 * by both radii on world XY. Every ring from the smaller offset then has all rings from the larger
 * offset subtracted by planar Boolean difference. The closed pieces from all boundaries are output
 * as one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class RestAreas2D : GH_Component
    {
        public RestAreas2D() : base(
            "Rest Areas (2D)",
            "Rest2D",
            "Computes 2D rest areas between two tool radii by offset-difference of boundaries.",
            "TordeTro", "Milling") { }

        /// <summary>
        /// Places the component in the second group of its ribbon panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Boundary", "B", "Closed pocket boundary (planar)", GH_ParamAccess.list);
            p.AddNumberParameter("Prev Tool Radius", "Rprev", "Radius of previous (larger) tool", GH_ParamAccess.item);
            p.AddNumberParameter("Current Tool Radius", "Rcurr", "Radius of current (smaller) tool", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Rest Areas", "R", "Closed rest loops where smaller tool can cut but larger couldn't", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var boundaries = new List<Curve>();
            double rPrev = 0.0, rCurr = 0.0;
            // All three inputs are required, and a missing one ends the solve with no output.
            if (!DA.GetDataList(0, boundaries)) return;
            if (!DA.GetData(1, ref rPrev)) return;
            if (!DA.GetData(2, ref rCurr)) return;

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var plane = Plane.WorldXY;
            var rests = new List<Curve>();

            foreach (var b in boundaries)
            {
                // Null or open boundaries are skipped, because the orientation test and the
                // Boolean difference both need closed loops.
                if (b is null || !b.IsClosed) continue;

                // Offsets by each tool radius; negative distances go inward on a counter-clockwise
                // loop, positive ones on a clockwise loop.
                double inward = b.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise ? 1 : -1;
                var offPrev = b.Offset(plane, inward * rPrev, tol, CurveOffsetCornerStyle.Sharp);
                // Sharp corners keep offsets straight-edged: with rPrev 5 and rCurr 2, a 40 by 20
                // rectangle gives a 30 by 10 ring and a 36 by 16 ring. An offset may return
                // several rings where the pocket narrows. A null offset drops the whole boundary.
                var offCurr = b.Offset(plane, inward * rCurr, tol, CurveOffsetCornerStyle.Sharp);
                if (offPrev is null || offCurr is null) continue;

                // For each current offset ring, subtract each previous ring
                foreach (var c in offCurr)
                {
                    var pieces = new List<Curve> { c };
                    foreach (var p in offPrev)
                    {
                        // The current ring is cut by each previous ring in turn, and every piece
                        // carries on to the next cut.
                        pieces = pieces.SelectMany(cc =>
                        {
                            var parts = Curve.CreateBooleanDifference(cc, p, tol);
                            // A null or empty difference keeps the piece unchanged rather than
                            // removing it.
                            return parts != null && parts.Length > 0 ? parts : new[] { cc };
                        }).ToList();
                    }
                    // Open results are discarded, so only closed loops are output.
                    rests.AddRange(pieces.Where(cc => cc != null && cc.IsClosed));
                }
            }

            DA.SetDataList(0, rests);
        }

        public override Guid ComponentGuid => new Guid("5C1B6967-CC06-4CA4-B609-7B9E9E05F5C7");
        protected override System.Drawing.Bitmap Icon => null;
    }
}
