/*
 * Builds a radial milling toolpath on a Brep. Evenly spaced lines fan out from a center point and
 * are lifted to a horizontal plane above the part. They are clipped to the part's outline offset
 * by half the tool diameter, then projected along Z back onto the Brep. The projected offset
 * outline is appended after the radial passes, and that list feeds both outputs, the second after
 * ToolpathOptimizerClass.OptimizeCurves. SolveInstance runs these steps in a fixed order because
 * each consumes the previous result, and the helpers keep no shared state and read their tolerance
 * from the active Rhino document.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry.Intersect;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;

namespace TordeTro
{
    public class RadialToolpath : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public RadialToolpath()
            : base("Radial Toolpath", "Radial",
                   "Generates a radial toolpath for milling operations on a surface.",
                   "TordeTro", "Milling")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "Srf", "Brep surface for toolpath generation", GH_ParamAccess.item);
            pManager.AddPointParameter("Radial Center", "CPt", "Center point for radial (optional)", GH_ParamAccess.item);
            // Optional, so GetData on index 1 can fail without stopping the solve; SolveInstance
            // then falls back to the bounding box center.
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Tool Diameter", "TD", "Tool diameter for milling operation", GH_ParamAccess.item);
            // The default 0.8 applies when nothing is connected; SolveInstance rejects values
            // outside 0.1 to 1.0 rather than clamping them.
            pManager.AddNumberParameter("Step Over", "SO", "Stepover value between 0.1 and 1.0", GH_ParamAccess.item, 0.8);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Radial Toolpath", "RadTp", "Radial Toolpath on the surface", GH_ParamAccess.list);
            pManager.AddCurveParameter("Optimized Toolpaths", "OpTp", "Radial Toolpaths optimized (sorted and oriented) for minimum machine movement", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep surface = null;
            Point3d radialCenter = Point3d.Unset;
            double toolDiameter = 0, stepOver = 0;

            if (!DA.GetData(0, ref surface) || !DA.GetData(2, ref toolDiameter) || !DA.GetData(3, ref stepOver))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input");
                return;
            }

            if (surface == null || !surface.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Brep surface.");
                return;
            }

            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool diameter must be greater than zero.");
                return;
            }

            if (stepOver < 0.1 || stepOver > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step over must be between 0.1 and 1.0.");
                return;
            }

            BoundingBox bbox = surface.GetBoundingBox(true);
            // The first face is evaluated at raw parameters (0.5, 0.5), not at a normalized
            // position, so the base height depends on that face's parameterization; the radial
            // lines and the center use this Z.
            double baseZ = surface.Faces[0].PointAt(0.5, 0.5).Z;
            // The trimming plane sits half the bounding box diagonal above baseZ, so flattened
            // curves lie above the part before being projected back onto it. For a 100 x 60 x 20
            // box the diagonal is about 118.3, giving a lift of about 59.2.
            double maxHeight = bbox.Diagonal.Length * 0.5;
            Plane basePlane = new Plane(new Point3d(0, 0, baseZ + maxHeight), Vector3d.XAxis, Vector3d.YAxis);

            if (!DA.GetData(1, ref radialCenter) || radialCenter == Point3d.Unset)
            {
                // Default center to bounding box center on XY, set Z to baseZ.
                radialCenter = new Point3d(bbox.Center.X, bbox.Center.Y, baseZ);
            }
            else
            {
                // User has provided a center point. Keep its X and Y, but force Z = baseZ.
                radialCenter = new Point3d(radialCenter.X, radialCenter.Y, baseZ);
            }

            double startOffset = toolDiameter * 0.5;
            // Reaching the farthest bounding box corner plus half the tool makes the fan of lines
            // cover the whole part in plan before trimming.
            double endRadius = CalculateEndRadiusFromBoundingBox(surface, radialCenter, toolDiameter);

            Circle radialCircle = new Circle(radialCenter, endRadius);
            double boundaryLength = radialCircle.Circumference;
            // The count keeps the spacing between line ends on the outer circle at most
            // toolDiameter * stepOver. Example: endRadius 50, tool 6, stepover 0.5 gives a
            // circumference of about 314.16; divided by 3 that is about 104.7, rounded up to 105
            // lines.
            int radialCount = (int)Math.Ceiling(boundaryLength / (toolDiameter * stepOver));

            // Each line starts half a tool diameter out, where a tool of that diameter just
            // reaches the center point.
            List<Curve> insideCurves = RadialToolpathClass.GenerateRadialLines(radialCenter, endRadius, radialCount, startOffset);
            List<Curve> radialProjected = new List<Curve>();
            foreach (Curve curve in insideCurves)
            {
                // Lifting each line from baseZ to basePlane puts it in the same plane as the
                // offset boundary, which the intersection and containment tests need.
                Curve projectedCurve = Curve.ProjectToPlane(curve, basePlane);
                if (projectedCurve != null)
                    radialProjected.Add(projectedCurve);
            }

            Curve offsetBoundaryCurve = PrepareOffsetBoundaryCurve(surface, toolDiameter, basePlane);
            if (offsetBoundaryCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to prepare the offset boundary curve.");
                return;
            }

            double absoluteTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Only segments inside the offset outline survive; an empty result ends the solve with
            // a warning and no outputs set.
            List<Curve> trimmedRadialCurves = TrimRadialCurvesWithBoundary(radialProjected, offsetBoundaryCurve, absoluteTolerance);
            if (trimmedRadialCurves == null || trimmedRadialCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No radial curves were successfully trimmed in 2D.");
                return;
            }

            // One input curve may yield several projected curves or none; the solve continues
            // after an empty result because the boundary pass may still project.
            List<Curve> combinedProjectedCurves = ProjectCurvesOntoBrep(this, trimmedRadialCurves, surface, Vector3d.ZAxis);
            if (combinedProjectedCurves == null || combinedProjectedCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curves were successfully projected onto the surface.");
            }

            // The offset outline is projected on its own and appended, so it follows all radial
            // passes in both outputs.
            List<Curve> boundaryProjected = ProjectCurvesOntoBrep(this, new List<Curve> { offsetBoundaryCurve }, surface, Vector3d.ZAxis);
            if (boundaryProjected != null && boundaryProjected.Count > 0)
            {
                combinedProjectedCurves.AddRange(boundaryProjected);
            }


            DA.SetDataList(0, combinedProjectedCurves);

            var optimizedToolpaths = ToolpathOptimizerClass.OptimizeCurves(combinedProjectedCurves);
            DA.SetDataList(1, optimizedToolpaths);
        }
        /// <summary>
        /// Projects each curve along the given direction with the document's absolute tolerance and
        /// collects every resulting piece in input order, skipping curves that project to nothing.
        /// The returned list is never null; when it is empty the given component gets a warning.
        /// </summary>
        public static List<Curve> ProjectCurvesOntoBrep(GH_Component component, List<Curve> insideCurves, Brep brepSurface, Vector3d projectionDirection)
        {
            List<Curve> resultCurves = new List<Curve>();

            foreach (Curve curve in insideCurves)
            {
                Curve[] projectedCurves = Curve.ProjectToBrep(curve, brepSurface, projectionDirection, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (projectedCurves != null && projectedCurves.Length > 0)
                {
                    resultCurves.AddRange(projectedCurves);
                }
            }

            if (resultCurves.Count == 0)
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curves were successfully projected onto the surface.");
            }
            
            return resultCurves;
        }

        private Curve PrepareOffsetBoundaryCurve(Brep brep, double toolDiameter, Plane basePlane)
        {
            // Naked edges are the Brep's open border, and both flags ask for outer and inner
            // loops, so holes are included here.
            Curve[] nakedEdges = brep.DuplicateNakedEdgeCurves(true, true);
            if (nakedEdges == null || nakedEdges.Length == 0)
                return null;

            // Only the first curve from the join is kept, so when several loops exist, such as an
            // outline and a hole, the others are dropped.
            Curve joinedOriginal = nakedEdges.Length > 1 ? Curve.JoinCurves(nakedEdges, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)?.FirstOrDefault() : nakedEdges[0];
            Curve projectedOriginal = Curve.ProjectToPlane(joinedOriginal, basePlane);
            if (projectedOriginal == null)
                return null;

            // The area properties are used only as a check: if they cannot be computed for the
            // flattened outline, boundary preparation returns null.
            AreaMassProperties amp = AreaMassProperties.Compute(projectedOriginal);
            if (amp == null)
                return null;

            double offsetDistance = toolDiameter / 2.0;
            // The offset sign follows the outline orientation, so the offset comes out on the same side
            // whichever way the outline runs.
            if (projectedOriginal.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise)
                offsetDistance *= -1;

            // Sharp corner style extends adjacent offset segments to meet rather than joining them
            // with arcs.
            Curve[] offsetCurves = projectedOriginal.Offset(Plane.WorldXY, offsetDistance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);
            if (offsetCurves == null || offsetCurves.Length == 0)
                return null;

            // An offset can break into several curves, for example where a narrow neck collapses;
            // these are merged into one outline.
            Curve offsetBoundary = offsetCurves.Length > 1
                ? UnionBoundaryCurves(offsetCurves.ToList(), RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                : offsetCurves[0];

            return offsetBoundary;
        }

        /// <summary>
        /// Drops open curves, unions the closed ones and returns the longest result, or null if
        /// none are closed or the union fails. Islands that do not overlap are reduced to the
        /// longest one.
        /// </summary>
        private Curve UnionBoundaryCurves(List<Curve> curves, double tolerance)
        {
            if (curves == null || curves.Count == 0)
                return null;

            // Filter to closed curves only
            List<Curve> closedCurves = new List<Curve>();
            foreach (Curve curve in curves)
            {
                if (curve.IsClosed)
                    closedCurves.Add(curve);
            }

            if (closedCurves.Count == 0)
                return null;

            // Perform union using the given tolerance
            Curve[] unionResult = Curve.CreateBooleanUnion(closedCurves, tolerance);
            if (unionResult == null || unionResult.Length == 0)
                return null;

            // Return the largest result
            Curve largest = unionResult.OrderByDescending(c => c.GetLength()).First();
            return largest;
        }

        /// <summary>
        /// Splits each line at every crossing with the boundary and keeps a segment when its
        /// half-length point lies inside the boundary in world XY. Example: a line entering and
        /// leaving a convex outline splits into three pieces, and only the middle one is kept.
        /// </summary>
        private List<Curve> TrimRadialCurvesWithBoundary(List<Curve> radialCurves, Curve boundary, double tolerance)
        {
            List<Curve> trimmedCurves = new List<Curve>();

            foreach (Curve curve in radialCurves)
            {
                CurveIntersections intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(curve, boundary, tolerance, tolerance);
                List<double> parameters = new List<double>();

                foreach (IntersectionEvent e in intersections)
                {
                    // ParameterA belongs to the radial line, the first curve passed to CurveCurve,
                    // so the split applies to that line.
                    parameters.Add(e.ParameterA);
                }

                // With no intersections the whole line is one segment, which is then kept or
                // dropped by its midpoint.
                Curve[] segments = parameters.Count > 0 ? curve.Split(parameters) : new[] { curve };
                if (segments != null)
                {
                    foreach (Curve segment in segments)
                    {
                        // A midpoint lying on the boundary counts as not inside, so that segment
                        // is dropped.
                        Point3d mid = segment.PointAtNormalizedLength(0.5);
                        // Use 'tolerance' also for Contains
                        if (boundary.Contains(mid, Plane.WorldXY, tolerance) == PointContainment.Inside)
                            trimmedCurves.Add(segment);
                    }
                }
            }
            return trimmedCurves;
        }

        /// <summary>
        /// Calculates the effective end radius using the outermost vertex from the BoundingBox plus half of the tool diameter.
        /// </summary>
        protected double CalculateEndRadiusFromBoundingBox(Brep brep, Point3d radialCenter, double toolDiameter)
        {
            BoundingBox bbox = brep.GetBoundingBox(true);
            // Corners bound every point of the part, so the radius is never too short. Example:
            // from the center of a 100 x 60 x 20 box each corner is about 59.2 away; with tool
            // diameter 6 the end radius is about 62.2.
            double maxDistance = bbox.GetCorners().Max(corner => radialCenter.DistanceTo(corner));
            return maxDistance + (toolDiameter * 0.5);
        }

        /// <summary>
        /// Read from an embedded resource on each access; when the resource name is not found, null
        /// is returned and the component has no custom icon.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.RadialToolpath.png";
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                        return new System.Drawing.Bitmap(stream);
                }
                return null;
            }
        }


        /// <summary>
        /// Grasshopper matches this component in saved definitions by this value, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5fa0c351-8388-416c-a7e7-4f524eaddc08");
    }
    public static class RadialToolpathClass
    {
        /// <summary>
        /// Generates a list of radial lines.
        /// </summary>
        /// <param name="center">The center of the circle.</param>
        /// <param name="radius">The radius of the circle used to determine the end points of each line.</param>
        /// <param name="count">The number of lines to generate.</param>
        /// <param name="startOffset">The offset distance from the center where each line will begin.</param>
        /// <returns>A list of LineCurve objects that fan out evenly in a circular arrangement.</returns>

        public static List<Curve> GenerateRadialLines(Point3d center, double radius, int count, double startOffset)
        {
            List<Curve> lines = new List<Curve>();

            // Angles start along +X and are spaced evenly over the full turn. Example: count 4
            // gives lines at 0, 90, 180 and 270 degrees. A count of zero or less returns an empty
            // list because the loop never runs.
            double angleStep = 360.0 / count;  // Angle in degrees between each line

            for (int i = 0; i < count; i++)
            {
                double angle = RhinoMath.ToRadians(i * angleStep);

                // Offset the starting point away from the center by startOffset
                Point3d startPoint = new Point3d(
                    center.X + startOffset * Math.Cos(angle),  // Apply offset in the direction of the angle
                    center.Y + startOffset * Math.Sin(angle),
                    center.Z
                );

                // End point is on the circle's boundary
                Point3d endPoint = new Point3d(
                    center.X + radius * Math.Cos(angle),  // End point lies exactly on the circle
                    center.Y + radius * Math.Sin(angle),
                    center.Z
                );

                lines.Add(new LineCurve(startPoint, endPoint));
            }

            return lines;
        }
    }
}
