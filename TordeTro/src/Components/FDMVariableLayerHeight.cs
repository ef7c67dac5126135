/*
 * Copies each input curve and stores a layer height chosen from its tightest turn. The curve is
 * tessellated and the smallest circumradius over consecutive vertex triples is found. That radius
 * is then mapped linearly between the tight and loose radii onto the minimum and maximum layer
 * heights. Existing metadata is carried over to the copy before the new value and the modifier tag
 * are written.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class FDMVariableLayerHeight : GH_Component
    {
        public FDMVariableLayerHeight()
          : base("Variable Layer Height", "VarLH",
            "Annotate curves with layer height based on curvature (smaller LH in tight curves).",
            "TordeTro", "FDM")
        { }
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "Toolpath curves (closed or open)", GH_ParamAccess.list);
            p.AddNumberParameter("Min LH", "Min", "Minimum layer height (mm)", GH_ParamAccess.item, 0.12);
            p.AddNumberParameter("Max LH", "Max", "Maximum layer height (mm)", GH_ParamAccess.item, 0.28);
            p.AddNumberParameter("Tight Radius", "R0", "Radius (mm) at or below which Min LH is used", GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("Loose Radius", "R1", "Radius (mm) at or above which Max LH is used", GH_ParamAccess.item, 20.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Annotated", "A", "Curves with UserDictionary['LayerHeight'] set", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            double minLH = 0.12, maxLH = 0.28, r0 = 3.0, r1 = 20.0;

            if (!DA.GetDataList(0, paths)) return;
            DA.GetData(1, ref minLH);
            DA.GetData(2, ref maxLH);
            DA.GetData(3, ref r0);
            DA.GetData(4, ref r1);

            // Raising r0 to at least 0.1 and r1 to at least r0 + 0.001 keeps the interpolation
            // divisor r1 − r0 positive.
            r0 = Math.Max(0.1, r0);
            r1 = Math.Max(r0 + 0.001, r1);

            var outCurves = new List<Curve>();
            foreach (var c in paths)
            {
                if (c == null) continue;
                // Metadata is written to a duplicate rather than to the input curve.
                var q = c.DuplicateCurve();
                double minR = EstimateMinRadius(q);
                double t = 0.0;
                // Linear blend: with R0=3, R1=20 and a smallest radius of 11.5, t=0.5 and the
                // layer height is 0.12 + 0.16·0.5 = 0.20; a straight path returns infinity and
                // gets Max LH.
                if (minR <= r0) t = 0; else if (minR >= r1) t = 1; else t = (minR - r0) / (r1 - r0);
                double lh = minLH + (maxLH - minLH) * t;
                // Preserve known keys, set LayerHeight, and tag modifier
                FDMCurveMetadata.CopyKnown(c, q, true);
                FDMCurveMetadata.Set(q, "LayerHeight", lh);
                FDMCurveMetadata.SetOperationOrModifier(q, "FDMVariableLayerHeight");
                outCurves.Add(q);
            }

            DA.SetDataList(0, outCurves);
        }

        private static double EstimateMinRadius(Curve c)
        {
            // Tessellate coarsely and compute min circumradius along polyline vertices
            var doc = RhinoDoc.ActiveDoc;
            double tol = doc?.ModelAbsoluteTolerance ?? 0.01;
            // Tessellation uses the document tolerance (0.01 without one) and a 2° angle step, so
            // arcs yield short segments whose vertex triples approximate the true radius. Only
            // interior vertices are checked, so on a closed curve the corner at the start point is
            // not included; fewer than three points yields infinity.
            PolylineCurve poly = c.ToPolyline(tol, 2.0 * Math.PI / 180.0, 0, double.MaxValue);
            if (!poly.TryGetPolyline(out var pts) || pts.Count < 3) return double.PositiveInfinity;
            double best = double.PositiveInfinity;
            for (int i = 1; i < pts.Count - 1; i++)
            {
                double r = RadiusFrom3(pts[i - 1], pts[i], pts[i + 1]);
                if (r < best) best = r;
            }
            return best;
        }

        private static double RadiusFrom3(Point3d p0, Point3d p1, Point3d p2)
        {
            // Circumradius formula (in ground plane)
            double ax = p0.X, ay = p0.Y;
            double bx = p1.X, by = p1.Y;
            double cx = p2.X, cy = p2.Y;
            // d is twice the cross product of two triangle edges; near zero means the points are
            // collinear or coincident, treated as an infinite radius. Only X and Y are used, so
            // the result is the radius of the triangle projected onto the world XY plane.
            double d = 2d * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 2e-9) return double.PositiveInfinity;
            double a2 = ax * ax + ay * ay;
            double b2 = bx * bx + by * by;
            double c2 = cx * cx + cy * cy;
            // Circumcentre coordinates from the standard determinant form; the radius is the
            // distance from that centre to the first point.
            double ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d;
            double uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d;
            double dx = ux - ax, dy = uy - ay;
            return Math.Sqrt(dx * dx + dy * dy);
        }


        public override Guid ComponentGuid => new Guid("8B9B9C73-055E-4E46-A1C6-8DB9D7C49C2F");
        protected override Bitmap Icon => Helpers.IconLoader.Load("FDMVariableLayer.png");
    }
}
