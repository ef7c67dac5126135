/*
 * Builds a set of offset toolpaths from one boundary curve in the world XY plane. The curve is
 * first offset by minus the tool radius. That first offset is then offset again in steps of tool
 * diameter times stepover, until about half of its smaller bounding-box side is covered. The first
 * offset and every closed, valid inner offset are output together, with a text summary of the
 * counts and settings. The three inputs are read into instance fields at the start of each solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;

namespace TordeTro
{
    public class CurveClearing : GH_Component
    {
        /// <summary>
        /// Filled by GetData at the start of each solve and read only within that solve.
        /// </summary>
        private Curve boundaryCurve;
        private double toolDiameter;
        private double stepover;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public CurveClearing()
            : base("CurveClearing", "Curve Clearing", "Handles input curves to generate offset toolpaths, flip your curve to control inner or outer offsetting", "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("boundaryCurve", "C", "Boundary Curve", GH_ParamAccess.item);
            pManager.AddNumberParameter("toolDiameter", "TD", "Tool Diameter", GH_ParamAccess.item);
            pManager.AddNumberParameter("stepover", "SD", "Stepover", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Readable curve clearing summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!DA.GetData(0, ref boundaryCurve)) return;
            if (!DA.GetData(1, ref toolDiameter)) return;
            if (!DA.GetData(2, ref stepover)) return;

            // Stepover is a fraction of the tool diameter, accepted inclusively from 0.1 to 1.0;
            // 0.5 places each ring half a diameter from the previous one.
            if (stepover < 0.1 || stepover > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepover must be between 0.1 and 1");
                return;
            }

            // This check also keeps stepoverDistance above zero, so the iteration count below
            // never divides by zero.
            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool diameter must be greater than 0");
                return;
            }

            // A negative distance offsets by one tool radius, and which side of the curve that
            // lands on follows the curve's direction, so flipping the curve switches between inner
            // and outer offsetting.
            double offsetDistance = -(toolDiameter / 2.0);

            // Uses a fixed absolute tolerance of 0.01 and sharp corners, so offset corners stay
            // pointed rather than rounded.
            Curve[] initialOffsetCurves = boundaryCurve.Offset(
                Plane.WorldXY,
                offsetDistance,
                0.01,
                CurveOffsetCornerStyle.Sharp);

            if (initialOffsetCurves == null || initialOffsetCurves.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create initial tool-radius offset.");
                return;
            }

            // Only the first piece is kept; if the offset comes back as several curves, the rest
            // are not used.
            var firstOuterOffset = initialOffsetCurves[0];

            BoundingBox bbox = firstOuterOffset.GetBoundingBox(true);
            double width = bbox.Max.X - bbox.Min.X;
            double height = bbox.Max.Y - bbox.Min.Y;

            // Half the smaller side bounds how far the rings can go. Example: a 40 by 20 first
            // offset with tool diameter 6 and stepover 0.5 gives a maximum of 10, a step of 3 and
            // floor(10 / 3) = 3 iterations.
            double maxOffsetDistance = Math.Min(width, height) / 2.0;
            double stepoverDistance = toolDiameter * stepover;
            int iterations = (int)Math.Floor(maxOffsetDistance / stepoverDistance);

            var innerToolpaths = new List<Curve>();

            for (int i = 1; i <= iterations; i++)
            {
                // Each ring is measured from the first offset, not from the previous ring, with
                // the same negative sign. In the example above the rings lie at 3, 6 and 9 from
                // the first offset.
                double distance = -i * stepoverDistance;

                Curve[] offsetResult = firstOuterOffset.Offset(
                    Plane.WorldXY,
                    distance,
                    0.01,
                    CurveOffsetCornerStyle.Sharp);

                if (offsetResult != null)
                {
                    foreach (var curve in offsetResult)
                    {
                        // Open or invalid pieces are discarded, so a step may add zero, one or
                        // several curves.
                        if (curve.IsClosed && curve.IsValid)
                        {
                            innerToolpaths.Add(curve);
                        }
                    }
                }
            }

            // The first offset always leads the list, followed by the inner rings in order of
            // increasing distance.
            var allResults = new List<Curve> { firstOuterOffset }
                .Concat(innerToolpaths)
                .ToList();

            if (allResults.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve Clearing generated no toolpaths.");
            }

            DA.SetDataList(0, allResults);
            DA.SetData(1, BuildSummary(allResults.Count, innerToolpaths.Count, iterations, toolDiameter, stepover, stepoverDistance));
        }

        /// <summary>
        /// Counts print as integers and lengths with up to three decimals; for example, 3 prints as
        /// 3 and 1.23456 as 1.235.
        /// </summary>
        private static string BuildSummary(int outputCount, int innerCount, int attemptedIterations, double toolDiameter, double stepoverFactor, double stepoverDistance)
        {
            return
                $"Toolpaths: {outputCount}\n" +
                $"Inner Toolpaths: {innerCount}\n" +
                $"Attempted Iterations: {attemptedIterations}\n" +
                $"Tool Diameter: {toolDiameter:0.###}\n" +
                $"Stepover Factor: {stepoverFactor:0.###}\n" +
                $"Stepover Distance: {stepoverDistance:0.###}";
        }

        protected override Bitmap Icon => IconLoader.Load("ConcentricNew.png");

        /// <summary>
        /// Grasshopper matches saved instances of this component by this value, so it must not
        /// change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8f1d524d-3968-4edd-89ad-c40e050af7ed");
    }
}
