/*
 * Builds milling toolpath curves from the outline of a brep as seen from the Top viewport.
 * SolveInstance reads the inputs and runs a hidden line drawing of the brep with hidden curves
 * included. It projects every resulting segment onto World XY, merges the segments with a boolean
 * union and a join, and keeps the first joined curve as the boundary. That boundary is offset by
 * half the tool diameter according to the offset option. When a cut depth is given, the resulting
 * curves are copied down to one or more Z levels below zero. The Top view must exist in the active
 * Rhino document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;

namespace TordeTro.Components
{
    /// <summary>
    /// Grasshopper component with no fields of its own; all of its work happens in SolveInstance.
    /// </summary>
    public class SilhouetteBrepMilling : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public SilhouetteBrepMilling()
          : base("Silhouette Brep Milling", "SilBrepMillHLD",
              "Generates toolpath curves for silhouette milling based on a stock brep by computing a full silhouette using HiddenLineDrawing, then applying selectable tool offset options with optional stepdown for multiple passes.",
              "TordeTro", "Milling")
        {
        }

        /// <summary>
        /// SolveInstance reads these inputs by index, from 0 for the brep to 5 for the stepdown, so
        /// their order here must match the GetData calls.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Stock Brep", "B", "Input stock brep for milling", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "TD", "Diameter of the milling tool", GH_ParamAccess.item, 6.0);
            pManager.AddIntegerParameter("Offset Option", "O", "Tool offset option: 0 = Inside, 1 = Centered, 2 = Outside", GH_ParamAccess.item, 2);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for operations", GH_ParamAccess.item, 0.001);
            pManager.AddNumberParameter("Cut Depth", "CD", "Total depth of the cut (positive value). If 0, no vertical pass is generated.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Stepdown", "SD", "Vertical distance of each pass. If 0, then a full depth cut is performed in one pass.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpath Curves", "TPC", "Resulting toolpath curves for silhouette milling", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep stockBrep = null;
            double toolDiameter = 0.0;
            int offsetOption = 1;
            double tol = 0.001;
            double cutDepth = 0.0;
            double stepdown = 0.0;

            // The brep, tool diameter and offset option are required, and if any is missing the
            // solution ends with no output. Tolerance, depth and stepdown keep their defaults when
            // they are absent.
            if (!DA.GetData(0, ref stockBrep)) return;
            if (!DA.GetData(1, ref toolDiameter)) return;
            if (!DA.GetData(2, ref offsetOption)) return;
            DA.GetData(3, ref tol);
            DA.GetData(4, ref cutDepth);
            DA.GetData(5, ref stepdown);

            if (stockBrep == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input brep is null.");
                return;
            }

            // Use the World XY plane.
            Plane plane = Plane.WorldXY;

            // Attempt to get the Top view; if not found, inform the user.
            var topView = RhinoDoc.ActiveDoc.Views.Find("Top", false);
            // The silhouette depends on the Top viewport's camera, so without that view nothing
            // can be computed.
            if (topView == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Top view not found.");
                return;
            }
            // Create HiddenLineDrawingParameters from the Top view.
            var hldParams = new HiddenLineDrawingParameters();
            // The drawing is taken from this viewport, so the outline is the brep as seen from
            // above.
            hldParams.SetViewport(topView.ActiveViewport);
            hldParams.AbsoluteTolerance = tol;
            hldParams.Flatten = true;
            // Include hidden curves so that the full outer boundary is computed.
            hldParams.IncludeHiddenCurves = true;
            // Tangent edges and seams are also emitted, so smooth transitions still produce
            // segments that can be joined into the outline.
            hldParams.IncludeTangentEdges = true;
            hldParams.IncludeTangentSeams = true;

            hldParams.AddGeometry(stockBrep, true);

            HiddenLineDrawing drawing;
            try
            {
                // Passing false runs the computation on a single thread. An exception here is
                // reported as an error and the solution stops.
                drawing = HiddenLineDrawing.Compute(hldParams, false);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "HiddenLineDrawing Compute failed: " + ex.Message);
                return;
            }
            // Joins compatible visible segments before they are collected, so fewer pieces reach
            // the union and the join below.
            drawing.RejoinCompatibleVisible();

            List<Curve> rawCurves = new List<Curve>();
            // Both hidden and visible segments are collected, because hidden curves were
            // requested; segments without curve geometry are skipped.
            foreach (var seg in drawing.Segments)
            {
                var cv = seg.CurveGeometry;
                if (cv != null)
                    rawCurves.Add(cv);
            }
            if (rawCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No silhouette segments computed.");
                return;
            }

            // Project the curves onto XY plane (Z=0)
            List<Curve> flattenedCurves = new List<Curve>();
            foreach (var curve in rawCurves)
            {
                // Projection places every curve at Z=0 on World XY, which is the height the
                // stepped passes below start from.
                var projected = Curve.ProjectToPlane(curve, plane);
                if (projected != null)
                    flattenedCurves.Add(projected);
            }

            if (flattenedCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to project curves to the XY plane.");
                return;
            }

            // Perform a boolean union to merge overlapping curves.
            var unionCurves = Curve.CreateBooleanUnion(flattenedCurves, tol);
            List<Curve> mergedCurves = new List<Curve>();
            // If the union yields nothing, the projected curves are passed on unchanged, so the
            // join below still has input.
            if (unionCurves != null && unionCurves.Length > 0)
                mergedCurves.AddRange(unionCurves);
            else
                mergedCurves.AddRange(flattenedCurves);

            // Join the merged curves and take the first result as the boundary.
            var joinedCurves = Curve.JoinCurves(mergedCurves.ToArray(), tol);
            // Only the first joined curve becomes the boundary, and any other loop is not milled.
            // mergedCurves cannot be empty here, because at least one projected curve reached this
            // point.
            Curve boundaryCurve = (joinedCurves != null && joinedCurves.Length > 0) ? joinedCurves[0] : mergedCurves[0];

            // Determine offset distance using the selected offset option.
            List<Curve> pathCurves = new List<Curve>();
            double offsetDist = 0.0;
            // With the default 6.0 diameter, Inside gives -3, Centered gives 0 and Outside gives
            // 3.
            switch (offsetOption)
            {
                case 0: // Inside
                    offsetDist = -toolDiameter / 2.0;
                    break;
                case 1: // Centered (no offset)
                    offsetDist = 0.0;
                    break;
                case 2: // Outside
                    offsetDist = toolDiameter / 2.0;
                    break;
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid offset option. Using Centered (no offset) by default.");
                    offsetDist = 0.0;
                    break;
            }

            // An offset smaller than the tolerance is treated as none. For example, with tol 0.001
            // a diameter of 0.0015 gives 0.00075, so the boundary is only copied.
            if (Math.Abs(offsetDist) < tol)
            {
                pathCurves.Add(boundaryCurve.DuplicateCurve());
            }
            else
            {
                Plane offsetPlane;
                // A boundary that is not planar falls back to World XY for both the offset plane
                // and the orientation test.
                if (!boundaryCurve.TryGetPlane(out offsetPlane))
                    offsetPlane = plane;
                // Inside and Outside are meant for a counter-clockwise outline; a clockwise one
                // offsets to the other side, so the sign is flipped for it.
                if (boundaryCurve.IsClosed && boundaryCurve.ClosedCurveOrientation(offsetPlane.ZAxis) == CurveOrientation.Clockwise)
                    offsetDist = -offsetDist;
                // The helper receives the signed distance. A null or empty result ends the
                // solution with an error and no output.
                var offsetCurves = ToolpathUtils.OffsetCurve(boundaryCurve, offsetPlane, offsetDist, tol);
                if (offsetCurves == null || offsetCurves.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Offset operation failed. Check the silhouette extraction and offset parameters.");
                    return;
                }
                pathCurves.AddRange(offsetCurves);
            }

            // Generate vertical passes (stepdown) if cutDepth > 0.
            List<Curve> finalToolpath = new List<Curve>();
            // A cut depth of zero or less leaves the path curves at the height they were computed
            // at.
            if (cutDepth > 0)
            {
                if (stepdown <= 0)
                {
                    // For a single pass, each copy is moved so that its start point lands at Z =
                    // -cutDepth; a depth of 5 puts it at -5.
                    double desiredZ = -cutDepth;
                    foreach (var crv in pathCurves)
                    {
                        var dup = crv.DuplicateCurve();
                        Transform xf = Transform.Translation(0, 0, desiredZ - dup.PointAtStart.Z);
                        dup.Transform(xf);
                        finalToolpath.Add(dup);
                    }
                }
                else
                {
                    // A depth of 5 with a stepdown of 2 gives ceil(2.5) = 3 passes, at Z -2, -4
                    // and -5. Math.Min keeps the last pass from going below the full depth.
                    int steps = (int)Math.Ceiling(cutDepth / stepdown);
                    for (int step = 1; step <= steps; step++)
                    {
                        double z = -Math.Min(step * stepdown, cutDepth);
                        foreach (var crv in pathCurves)
                        {
                            var dup = crv.DuplicateCurve();
                            // Unlike the single pass, each copy is moved by z itself rather than
                            // relative to its start point. Its height is therefore z plus the
                            // curve's own Z, which is 0 for the projected boundary.
                            Transform xf = Transform.Translation(0, 0, z);
                            dup.Transform(xf);
                            finalToolpath.Add(dup);
                        }
                    }
                }
            }
            else
            {
                finalToolpath.AddRange(pathCurves);
            }

            // Output the toolpath curves.
            DA.SetDataList(0, finalToolpath);
        }

        public override Guid ComponentGuid
        {
            // Fixed identifier by which Grasshopper recognizes saved instances of this component,
            // so changing it breaks loading of existing definitions.
            get { return new Guid("cedeb1de-de3b-49e0-aab7-8d01aa4bd57a"); }
        }

        protected override Bitmap Icon => null;
    }
}
