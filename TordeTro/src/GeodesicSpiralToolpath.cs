/*
 * Builds a spiral curve on the first face of a Brep. A center, either given or taken as the area
 * centroid, is projected onto the Brep, and its parameters u0, v0 become the middle of an
 * Archimedean spiral traced in the face's (u, v) space. Each spiral sample lying inside the face
 * is evaluated to a 3D point. The points, starting with the projected center, are joined by a
 * degree-3 interpolated curve. The output list holds that one curve, or is empty when fewer than
 * four points are collected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace TordeTro
{
    public class GeodesicSpiralToolpath : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public GeodesicSpiralToolpath()
            : base(
                "Geodesic Spiral Toolpath",
                "GeoSpiral",
                "Generates a 3D-aware spiral toolpath that follows surface curvature using a rolling ball strategy",
                "TordeTro",
                "Milling"
            )
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "Srf", "Surface to generate the spiral toolpath on", GH_ParamAccess.item);
            pManager.AddPointParameter("Spiral Center", "CPt", "Optional center point on the surface", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Tool Diameter", "TD", "Diameter of the milling tool", GH_ParamAccess.item);
            // Stepover is a fraction of the tool diameter, so 0.8 with a tool of 10 makes the
            // spiral radius grow by 8 per turn.
            pManager.AddNumberParameter("Stepover", "SO", "Stepover as a fraction of tool diameter", GH_ParamAccess.item, 0.8);
            // Max Turns caps the loop at 60 samples per turn; the radius limit below may stop it
            // sooner.
            pManager.AddIntegerParameter("Max Turns", "Turns", "Maximum number of spiral turns to generate", GH_ParamAccess.item, 100);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Geodesic Spiral", "GS", "Spiral toolpath conforming to the surface", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep surface = null;
            Point3d center = Point3d.Unset;
            double toolDiameter = 0;
            double stepover = 0;
            int maxTurns = 100;
            double tol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            if (!DA.GetData(0, ref surface) ||
                !DA.GetData(2, ref toolDiameter) ||
                !DA.GetData(3, ref stepover) ||
                !DA.GetData(4, ref maxTurns))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input");
                return;
            }

            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool diameter must be greater than 0.");
                return;
            }

            // Try getting center point or default to surface centroid
            if (!DA.GetData(1, ref center))
            {
                // AreaMassProperties.Compute returns null when the properties cannot be computed,
                // which ends the solve with an error.
                var amp = AreaMassProperties.Compute(surface);
                if (amp != null)
                    center = amp.Centroid;
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to compute centroid of the surface.");
                    return;
                }
            }

            // Project center onto surface (no distance limit: a centroid of a curved or closed surface lies off it)
            if (!surface.ClosestPoint(center, out Point3d spiralStart, out _, out double u0, out double v0, 0.0, out Vector3d _))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to place center point on surface.");
                return;
            }

            List<Point3d> spiralPoints = new List<Point3d> { spiralStart };
            List<Curve> spiralCurves = new List<Curve>();

            // Only the first face is sampled, and the u0, v0 from the projection are used as its
            // parameters.
            BrepFace face = surface.Faces[0];
            var domainU = face.Domain(0);
            var domainV = face.Domain(1);

            double u = domainU.Mid;
            double v = domainV.Mid;

            // Spiral step config (converted to angular stepping)
            int totalSteps = maxTurns * 60;
            double stepAngle = stepover * toolDiameter; // arc distance
            // The spiral stops once its radius exceeds half the shorter domain length, for example
            // 50 for domains of length 100 and 200.
            double maxRadius = Math.Min(domainU.Length, domainV.Length) * 0.5;
            // The radius grows linearly with angle by stepover × diameter per full turn: 0.8 × 10
            // gives 8 / 2π ≈ 1.273 per radian.
            double angularStep = (stepAngle / (2 * Math.PI)); // spacing per radian

            for (int i = 0; i < totalSteps; i++)
            {
                // Each step adds π/30 radians, so 60 steps make one turn. With a growth of 1.273
                // per radian and a limit of 50, the loop breaks after about 39.3 radians, near i =
                // 375 or 6.25 turns.
                double t = i * 0.10471975511965977; // ~6° increment
                double radius = angularStep * t;

                if (radius > maxRadius)
                    break;

                u = u0 + radius * Math.Cos(t);
                v = v0 + radius * Math.Sin(t);

                // Skip parameters outside the domain bounds
                if (!domainU.IncludesParameter(u) || !domainV.IncludesParameter(v))
                    continue;

                // Samples inside the domain but off a trimmed face, or on its boundary, are
                // skipped, so the curve joins the nearest kept neighbours across the gap.
                if (face.IsPointOnFace(u, v) != PointFaceRelation.Interior)
                    continue;

                Point3d pt = face.PointAt(u, v);
                spiralPoints.Add(pt);
            }

            // The curve is made only from more than three points; otherwise the output is an empty
            // list with no message.
            if (spiralPoints.Count > 3)
            {
                Curve spiralCurve = Curve.CreateInterpolatedCurve(spiralPoints, 3);
                spiralCurves.Add(spiralCurve);
            }

            DA.SetDataList(0, spiralCurves);
        }

        protected override Bitmap Icon => null;

        public override Guid ComponentGuid => new Guid("d90f1f52-f834-4fa4-a612-3b0073ab14ee");
    }
}
