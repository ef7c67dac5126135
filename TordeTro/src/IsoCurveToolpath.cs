using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TordeTro
{
    /// <summary>
    /// IsoCurveToolpath: Creates isoparametric toolpaths on a NURBS surface for CNC milling, optimizing for minimum machine movement.
    /// Merges z-axis projected isocurves and curves from the bottom offset curve.
    /// </summary>
    public class IsoCurveToolpath : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Constructor for the IsoCurveToolpath component.
        /// </summary>
        public IsoCurveToolpath()
            : base("Isocurve Toolpath", "Isopaths", "Generates isoparametric toolpaths on a surface", "TordeTro", "Milling")
        {
        }

        /// <summary>
        /// Register input parameters for the component.
        /// </summary>
        /// <param name="pManager">Input parameter manager.</param>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddSurfaceParameter("Surface", "S", "Surface for toolpath generation", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "TD", "Diameter of the tool", GH_ParamAccess.item);
            pManager.AddNumberParameter("Step Over", "SO", "Stepover as a fraction of the tool diameter", GH_ParamAccess.item, 0.8);
            pManager.AddBooleanParameter("Direction", "D", "True for U direction, False for V direction", GH_ParamAccess.item, true);
        }

        /// <summary>
        /// Register output parameters for the component.
        /// </summary>
        /// <param name="pManager">Output parameter manager.</param>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Isoparametric Toolpaths", "IT", "Generated isoparametric toolpaths", GH_ParamAccess.list);
            pManager.AddCurveParameter("Optimized Toolpaths", "OpTp", "Isoparametric Toolpaths optimized (sorted and oriented) for minimum machine movement", GH_ParamAccess.list);
            pManager.AddBrepParameter("Cutter", "Cut", "test output", GH_ParamAccess.item);
            pManager.AddCurveParameter("Projected Curves", "PC", "test output", GH_ParamAccess.list);
        }

        /// <summary>
        /// Solve the instance of the component, generating and optimizing toolpaths.
        /// </summary>
        /// <param name="DA">Data access object.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Input parameters
            Surface surface = null;
            double toolDiameter = 0.0;
            double stepOver = 0.0;
            bool direction = true;

            if (!DA.GetData(0, ref surface)) return;
            if (!DA.GetData(1, ref toolDiameter)) return;
            if (!DA.GetData(2, ref stepOver)) return;
            if (!DA.GetData(3, ref direction)) return;

            // Input validation
            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool diameter must be greater than 0.");
                return;
            }

            // Step over is a fraction of tool diameter, so 0.8 with a 10 mm tool spaces passes
            // about 8 mm apart, measured along the longest isocurve.
            if (stepOver < 0.1 || stepOver > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step over must be between 0.1 and 1.0");
                return;
            }

            // Compute the offset distance from the surface's bounding box diagonal
            // Z-axis is assumed vertical (Rhino world Z)
            var surfaceBox = surface.GetBoundingBox(true);
            Point3d surfaceCenter = surfaceBox.Center;
            Plane projectionPlane = new Plane(surfaceCenter, Vector3d.XAxis, Vector3d.YAxis); // Project onto XY plane
            
            var surfaceBB = surface.GetBoundingBox(true);
            Point3d Corner = surfaceBB.Max;
            double maxDimension = Corner.DistanceTo(surface.GetBoundingBox(true).Min);
            // Extrusion height is 1.2 times the bounding-box diagonal plus 1, so the cutter always
            // spans the full height of the surface.
            double offsetDistance = 1 + (maxDimension * 1.2);
            // Generate toolpaths
            var toolpaths = GenerateIsoparametricToolpaths(surface, toolDiameter, stepOver, direction);

            // Create an extruded solid for trimming isocurves
            Brep surfaceBrep = surface.ToBrep();
            Curve bottomOffsetCurve = ToolpathUtils.PrepareOffsetBoundaryCurve(surfaceBrep, toolDiameter, projectionPlane);
            Vector3d extrusionDirection = projectionPlane.ZAxis * offsetDistance;

            // The planar Breps are only checked to confirm the curve is closed and planar; they
            // are not used afterwards.
            var planarBreps = Brep.CreatePlanarBreps(bottomOffsetCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance); // mtol
            if (planarBreps == null || planarBreps.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create planar Brep from offset boundary curve.");
                return;
            }

            // The cap flag closes the extrusion so IsPointInside and the solid check below have a
            // closed volume to test.
            Brep extrusionBrep = Extrusion.Create(bottomOffsetCurve, offsetDistance, true).ToBrep();

            // Validate that the extruded Brep is a solid
            if (extrusionBrep.IsSolid)
            {
                BrepSolidOrientation orientation = extrusionBrep.SolidOrientation;
                if (orientation == BrepSolidOrientation.Inward)
                {
                    // Flipping an inward-facing solid makes inside/outside tests and the output
                    // cutter face outward.
                    extrusionBrep.Flip();
                }
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Cutter Brep is not a solid.");
            }
            var extrusionBBox = extrusionBrep.GetBoundingBox(true);
            Point3d extrusionCenter = extrusionBBox.Center;

            // The cutter is centered on the surface's bounding box so it brackets the surface
            // above and below.
            Vector3d translation = surfaceCenter - extrusionCenter;

            extrusionBrep.Translate(translation);

            // Trim isocurves with the extruded solid
            var trimmedToolpaths = ToolpathUtils.TrimProjectedToolpaths(toolpaths, extrusionBrep);

            //set up to receive boundary projected curves within extrusion
            List<Curve> boundaryProjectedCurves = new List<Curve>();
            foreach (Curve curve in trimmedToolpaths)
            {
                // Inside/outside is decided from the midpoint of each curve only; a curve crossing
                // the boundary is classified by that one point.
                Point3d sampleEval = curve.PointAtNormalizedLength(0.5);
                if (extrusionBrep.IsPointInside(sampleEval, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, true))
                {
                    boundaryProjectedCurves.Add(curve);
                }
            }

            //clip to offset and cap
            List<Curve> offsetClippedCurves = new List<Curve>();
            foreach (Curve curve in toolpaths)
            {
                Curve[] intersectionCurves;
                Point3d[] intersectionPoints;
                // Segments from this loop are collected but never output.
                if (Intersection.CurveBrep(curve, extrusionBrep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out intersectionCurves, out intersectionPoints))
                {
                    // Process each intersection curve
                    foreach (Curve rawIntersectCurve in intersectionCurves)
                    {

                        if (rawIntersectCurve != null && rawIntersectCurve.IsValid)
                        {
                            //split it
                            Curve[] splitIntersectCurve = rawIntersectCurve.Split(extrusionBrep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians);
                            //add the parts that are inside the brep
                            foreach (Curve curveToTest in splitIntersectCurve)
                            {
                                Point3d samplePoint = curveToTest.PointAtNormalizedLength(0.5);
                                if (extrusionBrep.IsPointInside(samplePoint, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, true))
                                {
                                    offsetClippedCurves.Add(curveToTest);
                                }
                            }

                        }
                    }
                }
            }

            //project offset curves to the ZAxis, turning those curves to pocket
            List<Curve> boundaryCurves = ToolpathUtils.ProjectCurvesOntoBrep(new List<Curve> { bottomOffsetCurve }, surfaceBrep, Vector3d.ZAxis);
            boundaryProjectedCurves.AddRange(boundaryCurves);

            // Set output data for components for other work
            DA.SetDataList(0, boundaryProjectedCurves);
            // Optimize the toolpaths for machining order and direction
            List<Curve> optimizedToolpaths = ToolpathOptimizerClass.OptimizeCurves(boundaryProjectedCurves);

            DA.SetDataList(1, optimizedToolpaths);
            DA.SetData(2, extrusionBrep);
            DA.SetDataList(3, toolpaths);
        }

        /// <summary>
        /// Generates isoparametric toolpaths on a surface based on the specified parameters.
        /// </summary>
        /// <param name="surface">The surface to generate toolpaths on.</param>
        /// <param name="toolDiameter">The tool diameter.</param>
        /// <param name="stepOver">The stepover fraction.</param>
        /// <param name="direction">Direction flag for U (true) or V (false) isocurves.</param>
        /// <returns>List of generated isoparametric toolpaths.</returns>
        private List<Curve> GenerateIsoparametricToolpaths(Surface surface, double toolDiameter, double stepOver, bool direction)
        {
            List<Curve> toolpaths = new List<Curve>();
            Interval domain = direction ? surface.Domain(0) : surface.Domain(1);

            // Find the longest isocurve across the passes to determine the step size
            double longestIsocurveLength = FindLongestIsocurve(surface, !direction);
            // Pass count comes from the longest sampled isocurve in world units but is applied
            // evenly in parameter space, so spacing varies on non-uniform surfaces. Example: 100
            // mm length with a 10 mm tool at 0.8 gives ceil(12.5) = 13 steps, or 14 curves.
            int steps = (int)Math.Ceiling(longestIsocurveLength / (toolDiameter * stepOver));
            double stepSize = domain.Length / steps;

            // The loop is inclusive, so both domain edges get a pass.
            for (int i = 0; i <= steps; i++)
            {
                double t = domain.ParameterAt(i / (double)steps);
                // IsoCurve(1, t) holds the second parameter at t and runs along the first,
                // matching the domain chosen above.
                Curve isocurve = direction ? surface.IsoCurve(1, t) : surface.IsoCurve(0, t);

                if (isocurve != null && isocurve.IsValid)
                {
                    toolpaths.Add(isocurve);
                }
            }
            return toolpaths;
        }

        /// <summary>
        /// Finds the longest isocurve on the surface.
        /// </summary>
        /// <param name="surface">The surface to evaluate.</param>
        /// <param name="direction">Direction flag for U (true) or V (false) isocurves.</param>
        /// <returns>Length of the longest isocurve.</returns>
        private double FindLongestIsocurve(Surface surface, bool direction)
        {
            double maxLength = 0.0;
            Curve longestCurve = null;

            Interval domain = direction ? surface.Domain(0) : surface.Domain(1);

            // The domain is sampled 101 times, ends included. The longest curve found may miss a
            // peak between samples.
            for (int i = 0; i <= 100; i++)
            {
                double t = domain.ParameterAt(i / 100.0);
                Curve isocurve = direction ? surface.IsoCurve(1, t) : surface.IsoCurve(0, t);
                // Where no isocurve can be extracted, as at a collapsed edge, the sample counts as 0.
                double length = isocurve?.GetLength() ?? 0.0;
                if (length > maxLength)
                {
                    maxLength = length;
                    longestCurve = isocurve;
                }
            }
            // If every sampled isocurve has length 0, longestCurve stays null and this line
            // throws.
            double longestIsocurveLength = longestCurve.GetLength();
            return longestIsocurveLength;
        }

        /// <summary>
        /// Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.Iso.png";

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                return null;
            }
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("56024445-b8d6-49de-af4b-812744591a14"); }
        }
    }
}
