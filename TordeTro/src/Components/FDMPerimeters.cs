/*
 * Builds concentric inward perimeters for FDM from closed boundary curves. Each boundary is offset
 * count times in the world XY plane by one line width with round corners, each new loop taken from
 * the previous one. When an offset splits, the longest piece is kept. Each loop can have its seam
 * moved near a given point and is tagged with metadata including its bead index. Results are
 * output boundary by boundary, outer to inner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Generate N inward closed perimeters (insets) with rounded corners and optional seam controls.
    /// </summary>
    public class FDMPerimeters : Grasshopper.Kernel.GH_Component
    {
        public FDMPerimeters()
          : base("FDM Perimeters",
                 "Perimeters",
                 "Generate N inward perimeters (insets) with rounded corners and optional seam control.",
                 "TordeTro", "FDM") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Boundary", "B", "Closed outer boundary curve(s)", GH_ParamAccess.list);
            p.AddNumberParameter("Line Width", "W", "Extrusion line width (mm)", GH_ParamAccess.item, 0.45);
            p.AddIntegerParameter("Count", "N", "Number of perimeters", GH_ParamAccess.item, 3);
            p.AddPointParameter("Seam Point", "Seam", "Optional seam anchor: move start point of each loop near this point", GH_ParamAccess.item);
            p[p.ParamCount - 1].Optional = true; // seam point optional
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Perimeters", "P", "Generated perimeters from outer to inner", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var boundary = new List<Curve>();
            double lineWidth = 0.45;
            int count = 3;
            Point3d seed = Point3d.Unset;
            bool hasSeed = false;

            if (!DA.GetDataList(0, boundary)) return;
            DA.GetData(1, ref lineWidth);
            DA.GetData(2, ref count);
            // The GetData result records whether a seam point was supplied, since the optional
            // input may be left empty.
            hasSeed = DA.GetData(3, ref seed);

            // Without an active Rhino document, 0.01 serves as the offset tolerance.
            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var working = new List<Curve>();
            var plane = Plane.WorldXY;

            foreach (var b in boundary)
            {
                // Open or missing boundaries are skipped silently; a count of zero or less
                // produces no loops.
                if (b == null || !b.IsClosed) continue;

                // Working on a copy leaves the input curve unchanged, and later iterations replace
                // it with the previous loop.
                var cur = b.DuplicateCurve();
                for (int i = 0; i < count; i++)
                {
                    // Offsets are in the world XY plane, so boundaries are assumed planar in XY.
                    // The sign follows the curve's orientation so the offset moves inward. The loop
                    // stops early once an offset fails, for example when the region has collapsed.
                    double insetDistance = cur.ClosedCurveOrientation(plane.ZAxis) == CurveOrientation.Clockwise ? lineWidth : -lineWidth;
                    var offsets = cur.Offset(plane, insetDistance, tol, CurveOffsetCornerStyle.Round);
                    if (offsets == null || offsets.Length == 0) break;

                    // Take the largest offset curve
                    Curve best = offsets[0];
                    double bestLen = best.GetLength();
                    // Largest means longest. When the inset splits into separate loops, the
                    // shorter ones are dropped and only the longest is inset further.
                    for (int k = 1; k < offsets.Length; k++)
                    {
                        double L = offsets[k].GetLength();
                        if (L > bestLen) { best = offsets[k]; bestLen = L; }
                    }

                    if (hasSeed && seed.IsValid && best.IsClosed)
                    {
                        // The seam moves to the loop parameter closest to the seed point, so
                        // successive loops start near the same place.
                        if (best.ClosestPoint(seed, out double t))
                            best.ChangeClosedCurveSeam(t);
                    }

                    Helpers.FDMCurveMetadata.CopyKnown(b, best);
                    Helpers.FDMCurveMetadata.Set(best, "LineWidth", lineWidth);
                    // BeadIndex counts from 0 at the outermost loop, and LineWidth records the
                    // inset distance used for every loop.
                    Helpers.FDMCurveMetadata.Set(best, "BeadIndex", i);
                    Helpers.FDMCurveMetadata.Set(best, "OperationType", "Perimeter");
                    working.Add(best);

                    // Next inset from the newly created curve
                    cur = best;
                }
            }

            DA.SetDataList(0, working);
        }

        public override Guid ComponentGuid => new Guid("B4A5F9C8-74E1-4A5C-8B0B-5C5E2C2A5A10");

        protected override System.Drawing.Bitmap Icon => Helpers.IconLoader.Load("FDMPerimeter.png");
    }
}
