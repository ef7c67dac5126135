// TordeTro compute pipeline
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;


namespace TordeTro
{
    /// <summary>
    /// Grasshopper component that lays a flat spiral under the Brep, projects it up onto the
    /// surface along +Z, keeps only the parts inside a tool-radius offset of the Brep's naked
    /// boundary, and adds the projected boundary itself as a final pass.
    /// </summary>
    public class SpiralToolpath : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public SpiralToolpath()
            : base("SpiralToolpath", "SpTp", "Generates a spiral toolpath on a Brep surface", "TordeTro", "Milling")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "Srf", "Brep surface for toolpath generation", GH_ParamAccess.item);
            pManager.AddPointParameter("Spiral Center", "CPt", "Center point for the spiral (optional)", GH_ParamAccess.item);
            // Index 1 is the spiral center; when it is not supplied, the spiral is centred on the
            // world Z axis at the plane height.
            pManager[1].Optional = true;  // Make spiral center optional

            pManager.AddNumberParameter("Tool Diameter", "TD", "Tool diameter for milling operation", GH_ParamAccess.item);
            // Stepover defaults to 0.8 of the tool diameter; Create2DSpiralToolpath clamps it to
            // 0.01–1.0, so values outside the range described here still run.
            pManager.AddNumberParameter("Step Over", "SO", "Stepover value between 0.1 and 1.0", GH_ParamAccess.item, 0.8);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Spiral Toolpath", "SpTp", "Spiral Toolpath on the surface", GH_ParamAccess.list);
            pManager.AddCurveParameter("Optimized Toolpaths", "OpTp", "Radial Toolpaths optimized (sorted and oriented) for minimum machine movement", GH_ParamAccess.list);

        }

        /// <summary>
        /// Solve Instance method - main workflow
        /// </summary>
        /// <param name="DA"></param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Declare variables for inputs and outputs
            Brep brep = null;
            // Point3d.Unset stays in place only until it is replaced below, so an unset center
            // never reaches the spiral generator.
            Point3d spiralCenter = Point3d.Unset;
            double toolDiameter = 0;
            double stepover = 0;

            // Retrieve input data and handle potential failure
            if (!DA.GetData(0, ref brep) || !DA.GetData(2, ref toolDiameter) || !DA.GetData(3, ref stepover))
            {
                // The optional center is read later, so its absence does not fail this check.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid input");
                return;
            }

            // Check if the input tool diameter is greater than 0, otherwise add a warning
            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Tool diameter must be greater than 0.");
                // A zero diameter would give a zero start radius and a zero radial step, and
                // Create2DSpiralToolpath would return null anyway.
                return;
            }

            // Obtain the height for the spiral plane from the lowest Z of the Brep's bounding box, minus the model tolerance
            double largestZ = brep.GetBoundingBox(true).Min.Z - Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // Calculate the plane in which the spiral lies, parallel to the XY plane at that Z coordinate
            Plane spiralPlane = new Plane(new Point3d(0, 0, largestZ), Vector3d.XAxis, Vector3d.YAxis);

            // If a spiral center is given, move it onto the spiral plane
            if (DA.GetData(1, ref spiralCenter))
            {
                // Create a validated spiral center based on the calculated plane
                spiralCenter = new Point3d(spiralCenter.X, spiralCenter.Y, spiralPlane.Origin.Z);
            }
            else
            {
                // Use the origin of this spiral plane
                spiralCenter = spiralPlane.Origin;
            }

            // Calculate the start radius as half of the tool diameter
            double startRadius = toolDiameter * 0.5;

            // Calculate the end radius, it should be as large as the end point of the longest diameter + the the starting radius
            double endRadius = CalculateEndRadiusFromBoundingBox(brep, spiralCenter, toolDiameter);

            // Generate the spiral toolpath on this plane
            Curve spiralCurve = SpiralToolpathClass.Create2DSpiralToolpath(spiralCenter, startRadius, endRadius, toolDiameter, stepover);

            // if the spiral curve could not be created, add a warning
            if (spiralCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to generate the spiral toolpath.");
                return;
            }

            // Call the offset boundary function to generate the safety boundary curve
            Curve offsetBoundaryCurve = PrepareOffsetBoundaryCurve(brep, toolDiameter, spiralPlane);

            // if the offset boundary could nto be created, add a warning
            if (offsetBoundaryCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to prepare the offset boundary curve.");
                return;
            }

            // Calculate change in Z
            double brepHeight = brep.GetBoundingBox(true).Max.Z - brep.GetBoundingBox(true).Min.Z;
            // The cutter must rise from just below the Brep to above its top so every projected
            // point can fall inside it. The 1.0 pad keeps a flat Brep (height 0) from giving a
            // zero-depth extrusion; a height of 10 gives a depth of 13.
            double extrusionDepth = 1.0 + brepHeight * 1.2;

            // Extrude the offset boundary curve to create the cutter brep
            Brep offsetBoundaryBrep = ExtrudeOffsetBoundary(offsetBoundaryCurve, extrusionDepth, spiralPlane);

            // if the cutter brep could not be created, add a warning
            if (offsetBoundaryBrep == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to extrude the offset boundary curve.");
                return;
            }

            // Project both the spiral curve and the offset boundary curve to the surface
            List<Curve> projectedCurves = ProjectCurvesOntoBrep(new List<Curve> { spiralCurve }, brep, Vector3d.ZAxis);

            // Call a method to split and trim the projected curves with the offset boundary brep
            List<Curve> trimmedCurves = TrimProjectedCurvesWithCutterBrep(projectedCurves, offsetBoundaryBrep);

            // The boundary is projected on its own and is not trimmed, because it lies on the
            // cutter wall, where an inside test at its midpoint is unreliable.
            List<Curve> projectedOffsetCurves = ProjectCurvesOntoBrep(new List<Curve> { offsetBoundaryCurve }, brep, Vector3d.ZAxis);

            // When projection misses the Brep, the result is empty and the output simply has no
            // boundary pass.
            if (projectedOffsetCurves.Count > 0)
                trimmedCurves.AddRange(projectedOffsetCurves);

            // Output 0 holds the trimmed spiral pieces followed by the projected boundary, in that
            // order; output 1 is the same set reordered.
            DA.SetDataList(0, trimmedCurves);

            // pass the curve to spiral optimizer
            List<Curve> orientedCurves = trimmedCurves;

            // Pass in the list of curves to 
            // the ToolpathOptimizerClass.OptimizeCurves() method
            orientedCurves = ToolpathOptimizerClass.OptimizeCurves(trimmedCurves);

            // Set the oriented curves as output
            DA.SetDataList(1, orientedCurves);

        }

        /// <summary>
        /// Method to generate the spiral toolpath on the provided Brep surface.
        /// </summary>
        /// <param name="spiralCenter">Center point for the spiral.</param>
        /// <param name="startRadius">Starting radius for the spiral.</param>
        /// <param name="endRadius">Ending radius for the spiral.</param>
        /// <param name="toolDiameter">Tool diameter for milling operation.</param>
        /// <param name="stepover">Stepover value between 0.1 and 1.0.</param>
        /// <returns>Generated spiral curve on the Brep surface.</returns>
        private List<Curve> GenerateSpiral(Point3d spiralCenter, double startRadius, double endRadius, double toolDiameter, double stepover)
        {
            // Use the class method to generate the spiral
            Curve spiralCurve = SpiralToolpathClass.Create2DSpiralToolpath(spiralCenter, startRadius, endRadius, toolDiameter, stepover);

            // Check if the spiral curve was successfully generated
            if (spiralCurve == null)
            {
                // An empty list is returned instead of null, so callers can iterate over the
                // result without a null check.
                return new List<Curve>();
            }

            // Return the generated curve
            return new List<Curve> { spiralCurve };
        }

        /// <summary>
        /// Projects the provided inside curves (also projects the safety boundary) onto the brep surface.
        /// </summary>
        /// <param name="insideCurves">The inside curves to be projected.</param>
        /// <param name="brepSurface">The brep surface onto which the curves will be projected.</param>
        /// <param name="projectionDirection">The direction in which the curves will be projected.</param>
        /// <returns>The projected curves on the brep surface.</returns>
        public static List<Curve> ProjectCurvesOntoBrep(List<Curve> insideCurves, Brep brepSurface, Vector3d projectionDirection)
        {
            // Create a list to hold the projected curves for the inside boundary
            List<Curve> projectedCurves = new List<Curve>();

            // Project the inside boundary
            foreach (var insideCurve in insideCurves)
            {
                // Project inside curve to brep
                Curve[] projectedInsideCurves = Curve.ProjectToBrep(insideCurve, brepSurface, projectionDirection, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                // ProjectToBrep can return null or an empty array when the curve misses the Brep;
                // such curves are skipped, so the result may be shorter than the input or empty.
                if (projectedInsideCurves != null && projectedInsideCurves.Length > 0)
                {
                    // One input curve can produce several projected pieces, for example across
                    // separate faces.
                    projectedCurves.AddRange(projectedInsideCurves);
                }
            }

            // The returned list is never null.
            return projectedCurves;
        }

        /// <summary>
        /// Prepares the offset boundary curve for the given Brep.
        /// </summary>
        private Curve PrepareOffsetBoundaryCurve(Brep brep, double toolDiameter, Plane basePlane)
        {
            // Extract naked edges from the Brep to define the boundary
            Curve[] nakedEdges = brep.DuplicateNakedEdgeCurves(true, true);

            // A closed Brep has no naked edges, so no boundary can be built and the component
            // reports failure.
            if (nakedEdges == null || nakedEdges.Length == 0)
                return null;

            // Only the first joined curve is used; when the Brep has holes or several separate
            // boundaries, the rest are ignored.
            Curve boundary = nakedEdges.Length > 1
                ? Curve.JoinCurves(nakedEdges, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).FirstOrDefault()
                : nakedEdges[0];

            // project boundary to basePlane
            Curve projectedBoundary = Curve.ProjectToPlane(boundary, basePlane);

            // Only the flat copy of the boundary is offset, so the offset behaves like an XY
            // offset even when the edges are 3D.
            if (projectedBoundary == null)
                return null;

            // Compute the area properties of the projected boundary
            var areaProps = AreaMassProperties.Compute(projectedBoundary);

            // AreaMassProperties returns null for open or self-intersecting curves, and without an
            // area the offset side cannot be chosen.
            if (areaProps == null)
            {
                // Returning null here makes SolveInstance stop with a warning.
                return null;
            }

            // if the boundary runs clockwise then set offset to negative direction
            double offsetDistance = toolDiameter / 2;

            // The curve orientation is used as a cue to flip the offset side, so the
            // boundary is pushed outward by half the tool diameter.
            if (projectedBoundary.ClosedCurveOrientation(Vector3d.ZAxis) == CurveOrientation.Clockwise)
                offsetDistance *= -1;

            // Offset the boundary to create a safety area around it
            Curve[] offsetCurves = projectedBoundary.Offset(Plane.WorldXY, offsetDistance,
                RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);

            // Offset can fail on tight or self-intersecting shapes; null or empty output counts as
            // failure.
            if (offsetCurves == null || offsetCurves.Length == 0)
            {
                return null;
            }

            // Ensure the offset boundary is closed for trimming purposes
            Curve[] allOffsetBoundary = Curve.JoinCurves(offsetCurves, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            // An offset can come back in pieces; only the first joined result becomes the cutter
            // outline, so it needs to be closed for the capped extrusion to succeed.
            if (allOffsetBoundary.Length > 0)
            {
                // Return the first valid offset boundary curve
                return allOffsetBoundary[0];
            }
            else
            {
                // Null makes SolveInstance stop before the extrusion step.
                return null;
            }
        }

        /// <summary>
        /// Method to extrude a closed offset boundary curve and create a brep to use later by TordeTro.
        /// </summary>
        /// <param name="offsetBoundaryCurve">The offset boundary curve to be extruded.</param>
        /// <param name="extrusionDepth">The depth to extrude the curve.</param>
        /// <param name="basePlane">The base plane for the extrusion.</param>
        /// <returns>A capped brep representing the extruded offset boundary curve.</returns>
        private Brep ExtrudeOffsetBoundary(Curve offsetBoundaryCurve, double extrusionDepth, Plane basePlane)
        {
            // Ensure all calculations are done in absolute terms for consistency
            extrusionDepth = Math.Abs(extrusionDepth);

            // Check if the plane's normal is pointing downwards and adjust if necessary
            if (basePlane.Normal.Z < 0)
            {
                // Plane is a struct, so flipping it changes only this copy and leaves the caller's
                // plane untouched. The spiral plane is built from +X and +Y, so its normal already
                // points up.
                basePlane.Flip();
            }

            // Creating the extrusion vector based on the extrusion depth and the base plane normal
            Vector3d extrusionVector = new Vector3d(0, 0, Math.Abs(extrusionDepth));

            // Create the extrusion based on the offset boundary curve, base plane, and extrusion vector
            Extrusion extrusion = Extrusion.Create(offsetBoundaryCurve, basePlane, Math.Abs(extrusionDepth), true);

            // Convert the extrusion to a Brep
            Brep extrudedBrep = extrusion?.ToBrep();

            // Return the extruded Brep
            return extrudedBrep;
        }

        /// <summary>
        /// Method to trim and project curves on the Brep.
        /// </summary>
        /// <param name="curves">The list of curves to be trimmed and projected.</param>
        /// <param name="cutterBrep">The brep to use as the cutter.</param>
        /// <returns>List of trimmed curves.</returns>
        private List<Curve> TrimProjectedCurvesWithCutterBrep(List<Curve> curves, Brep cutterBrep)
        {
            // A curve whose Split finds no intersections returns its pieces unchanged, so each one
            // is still tested by its midpoint.
            List<Curve> trimmedCurves = new List<Curve>();

            // Split keeps the original curve when nothing crosses the cutter, so a spiral that
            // lies fully inside is still kept whole.
            foreach (var curve in curves)
            {
                // Split the curve with the offset boundary brep
                Curve[] splitCurves = curve.Split(cutterBrep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians);

                // Split can return null on failure; when it does, this loop throws.
                foreach (var splitCurve in splitCurves)
                {
                    // Each piece is kept or dropped as a whole, based on its midpoint.
                    if (IsCurveInsideCutter(splitCurve, cutterBrep))
                    {
                        // The order of kept pieces follows the order along the spiral.
                        trimmedCurves.Add(splitCurve);
                    }
                }
            }
            return trimmedCurves;
        }

        /// <summary>
        /// Method to check if a curve is inside the cutter brep.
        /// </summary>
        /// <param name="curve">The curve to be checked.</param>
        /// <param name="cutter">The cutter brep.</param>
        /// <returns>True if the curve is inside the cutter, false otherwise.</returns>
        private bool IsCurveInsideCutter(Curve curve, Brep cutter)
        {
            // The midpoint by arc length stands in for the whole piece; a piece that leaves the
            // cutter and comes back between two split points would be judged only here.
            Point3d midpoint = curve.PointAtNormalizedLength(0.5); // Get the middle point of the curve

            // Check if the middle point is inside the cutter brep
            return cutter.IsPointInside(midpoint, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, false);
        }

        /// <summary>
        /// Calculates the end radius from the bounding box of the brep.
        /// </summary>
        protected double CalculateEndRadiusFromBoundingBox(Brep brep, Point3d spiralCenter, double toolDiameter)
        {
            // Get bounding box of the brep
            BoundingBox bbox = brep.GetBoundingBox(true);

            // However, we should consider the distance from the center to the box corners
            double maxDistance = bbox.GetCorners().Max(corner => spiralCenter.DistanceTo(corner));

            // End radius is maxDistance plus half the tool diameter (to ensure coverage beyond edges)
            return maxDistance + (toolDiameter * 0.5);
        }

        /// <summary>
        /// Trims the projected curves with the offset boundary brep.
        /// </summary>
        protected List<Curve> TrimProjectedCurvesWithBrep(List<Curve> projectedCurves, Brep offsetBoundaryBrep)
        {
            // Placeholder for trimmed curves
            List<Curve> trimmedCurves = new List<Curve>();

            // Define tolerance for trimming operations
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;

            // Loop through each projected curve and split it using the offset boundary brep
            foreach (var curve in projectedCurves)
            {
                // Split the curve with the brep
                Curve[] splitCurves = curve.Split(offsetBoundaryBrep, tolerance, angleTolerance);

                if (splitCurves.Length >= 1)
                {
                    // Add the parts of the curve whose midpoint lies inside the brep
                    foreach (var splitCurve in splitCurves)
                    {
                        Point3d midPoint = splitCurve.PointAtNormalizedLength(0.5);
                        if (IsPointInsideBrep(midPoint, offsetBoundaryBrep, tolerance))
                        {
                            trimmedCurves.Add(splitCurve);
                        }
                    }
                }
            }

            return trimmedCurves;
        }

        /// <summary>
        /// Checks if a point is inside a brep within the given tolerance.
        /// </summary>
        protected bool IsPointInsideBrep(Point3d point, Brep brep, double tolerance)
        {
            // Use Rhino's method to check if the point is inside the brep
            return brep.IsPointInside(point, tolerance, false);
        }

        /// <summary>
        /// Loads the icon from an embedded resource; the name must match the project's namespace
        /// and folder layout, or no icon is shown.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Load the embedded bitmap and return it here
                var assembly = Assembly.GetExecutingAssembly();
                // The resource name is case-sensitive and must match the embedded file path
                // exactly.
                var resourceName = "TordeTro.Properties.SpiralToolpath.png";
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // A missing resource gives null, which Grasshopper draws as the default icon,
                    // so it does not throw.
                    if (stream != null)
                    {
                        // The Bitmap is built while the stream is still open, before the using
                        // block disposes it.
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                // Returning null here shows Grasshopper's default icon.
                return null;
            }
        }

        /// <summary>
        /// Id for spiral toolpath
        /// </summary>
        public override Guid ComponentGuid
        {
            // This Guid identifies the component in saved definitions; changing it breaks existing
            // files that use it.
            get { return new Guid("e80f1f52-f834-4fa4-a612-3b0073ab14ed"); }
        }
    }
}
