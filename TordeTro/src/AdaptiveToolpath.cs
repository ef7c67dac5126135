using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;


namespace TordeTro
{
    /// <summary>
    /// Splits a brep along draft silhouettes at a threshold angle. Each region is classified as
    /// steep or shallow and given its own toolpath.
    /// </summary>
    public class AdaptiveToolpath : GH_Component
    {
        public override GH_Exposure Exposure { get { return GH_Exposure.secondary; } }

        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel. If you use non-existing tab or panel names, 
        /// new tabs/panels will automatically be created.
        /// </summary>
        public AdaptiveToolpath()
          : base("Adaptive Toolpath", "AdaptTP",
              "AdaptiveToolpath description",
              "TordeTro", "Milling")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "Br", "Brep for toolpath generation", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle Threshold", "A.Th", "Threshold Angle for milling strategy differentiation", GH_ParamAccess.item, 45);
            pManager.AddNumberParameter("Step Down", "SD", "Step-down distance for low-angle toolpaths", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Step Over", "SO", "Step-over distance for high-angle toolpaths", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Tool Diameter", "TD", "Diameter of the milling tool", GH_ParamAccess.item, 10);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TPs", "Toolpath output", GH_ParamAccess.tree);
            pManager.AddTextParameter("Summary", "S", "Readable adaptive toolpath summary.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep inputBrep = null;
            double angleThresholdDeg = 0.0;
            double stepDown = 0.0;
            double stepoverDistance = 0.0;
            double toolDiameter = 0.0;

            if (!DA.GetData(0, ref inputBrep) ||
                !DA.GetData(1, ref angleThresholdDeg) ||
                !DA.GetData(2, ref stepDown) ||
                !DA.GetData(3, ref stepoverDistance) ||
                !DA.GetData(4, ref toolDiameter))
                return;

            if (toolDiameter < 0.1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Diameter must be above 0.1");
                return;
            }

            if (stepDown <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step Down must be above 0");
                return;
            }

            if (stepoverDistance < 0.1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step Over must be above 0.1");
                return;
            }

            // Step Over is a multiple of the tool diameter. 0.5 with a 10 diameter gives a
            // distance of 5.
            stepoverDistance = stepoverDistance * toolDiameter;

            // Steepness is measured against world Z for silhouettes and classification alike.
            Vector3d pullDirection = Vector3d.ZAxis;

            Silhouette[] silhouettes = ComputeSilhouettes(inputBrep, angleThresholdDeg, pullDirection);
            var SplitingCurves = ExtractCurvesFromSilhouettes(silhouettes);
            // Brep.Split can return null; that counts as no regions, as in the summary.
            var splitResults = SplitBrepWithCurves(inputBrep, SplitingCurves, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            var toolPaths = new List<Curve>();
            int highAngleRegions = 0;
            int lowAngleRegions = 0;
            foreach (var split in splitResults ?? new Brep[0])
            {
                // The threshold input is in degrees. It is converted here, while
                // ComputeSilhouettes converts its own copy.
                if (IsHighAngle(split, RhinoMath.ToRadians(angleThresholdDeg), pullDirection))
                {
                    highAngleRegions++;
                    toolPaths.AddRange(GenerateHighAngleToolPaths(split, SplitingCurves, stepoverDistance, toolDiameter));
                }
                else
                {
                    lowAngleRegions++;
                    toolPaths.AddRange(GenerateLowAngleToolPaths(split, stepDown));
                }
            }

            if (toolPaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Adaptive Toolpath generated no curves.");
            }

            DA.SetDataList(0, toolPaths);
            DA.SetData(1, BuildSummary(
                toolPaths.Count,
                silhouettes?.Length ?? 0,
                SplitingCurves.Count,
                splitResults?.Length ?? 0,
                highAngleRegions,
                lowAngleRegions,
                angleThresholdDeg,
                stepDown,
                stepoverDistance,
                toolDiameter));


        }

        private static string BuildSummary(
            int toolpathCount,
            int silhouetteCount,
            int splittingCurveCount,
            int regionCount,
            int highAngleRegions,
            int lowAngleRegions,
            double angleThreshold,
            double stepDown,
            double stepoverDistance,
            double toolDiameter)
        {
            return $"Toolpaths: {toolpathCount}\n" +
                $"Silhouettes: {silhouetteCount}\n" +
                $"Splitting Curves: {splittingCurveCount}\n" +
                $"Regions: {regionCount} ({highAngleRegions} high, {lowAngleRegions} low)\n" +
                $"Angle Threshold: {angleThreshold:0.###}\n" +
                $"Step Down: {stepDown:0.###}\n" +
                $"Stepover Distance: {stepoverDistance:0.###}\n" +
                $"Tool Diameter: {toolDiameter:0.###}";
        }



        // Method to extract curves from silhouettes
        private List<Curve> ExtractCurvesFromSilhouettes(Silhouette[] silhouettes)
        {
            var curves = new List<Curve>();

            foreach (var silhouette in silhouettes ?? new Silhouette[0])
            {
                // Check if the silhouette is not null
                if (silhouette != null && silhouette.Curve != null)
                {
                    curves.Add(silhouette.Curve); // Add the curve to the list
                }
            }
            return curves;
        }


        // Method to split brep with curves
        private Brep[] SplitBrepWithCurves(Brep brep, List<Curve> curves, double tolerance)
        {
            // Convert the list to an array
            var curvesArray = curves.ToArray();

            // Perform the split operation
            var splitResults = brep.Split(curvesArray, tolerance);

            return splitResults;
        }



        /// <summary>
        /// A region counts as high-angle only if every face, sampled at its parameter midpoint,
        /// lies farther from Z than the threshold. One shallow face makes the whole region
        /// low-angle.
        /// </summary>
        private bool IsHighAngle(Brep brep, double draftAngleRadians, Vector3d pullDirection)
        {
            pullDirection.Unitize();

            foreach (var face in brep.Faces)
            {
                double uMid = face.Domain(0).Mid;
                double vMid = face.Domain(1).Mid;

                Vector3d normal = face.NormalAt(uMid, vMid);
                normal.Unitize();

                double angle = Vector3d.VectorAngle(normal, pullDirection);

                // Normals that point down are folded, so faces facing up and down get the same
                // angle.
                if (angle > (Math.PI * 0.5))
                {
                    angle = Math.PI - angle;
                };

                if (angle <= draftAngleRadians)
                {
                    return false;
                }
            }

            return true; // Classified as high-angle if all faces exceed the threshold
        }

        /// <summary>
        /// Computes silhouettes of a Brep using a user-defined angle threshold.
        /// </summary>
        /// <param name="inputBrep">The input Brep geometry.</param>
        /// <param name="angleThreshold">The critical angle threshold in degrees.</param>
        /// <param name="pullDirection">Unitized direction vector</param>
        /// <returns>An array of Silhouette objects.</returns>
        public static Silhouette[] ComputeSilhouettes(Brep inputBrep, double angleThreshold, Vector3d pullDirection)
        {
            // Convert angle to radians
            double draftAngleRadians = RhinoMath.ToRadians(angleThreshold);

            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;

            // Compute the draft silhouette
            Silhouette[] draftCurves =
                Rhino.Geometry.Silhouette.ComputeDraftCurve(
                  (GeometryBase)inputBrep,
                  draftAngleRadians,
                  pullDirection,
                  tolerance,
                  angleTolerance,
                  new CancellationToken());


            // Return the computed silhouettes
            return draftCurves;
        }


        /// <summary>
        /// Slices the region with horizontal planes from the top of the bounding box down, one
        /// every stepDown. The bottom level is included only if it falls exactly on a step.
        /// </summary>
        private List<Curve> GenerateLowAngleToolPaths(Brep brep, double stepDown)
        {
            List<Curve> toolPaths = new List<Curve>();

            // Define the bounding box of the Brep
            BoundingBox brepBbox = brep.GetBoundingBox(accurate: false);
            double zStart = brepBbox.Max.Z; // Top Z level of the bounding box
            double zEnd = brepBbox.Min.Z;  // Bottom Z level of the bounding box

            // Loop through Z levels, stepping down by stepDown
            for (double currentZ = zStart; currentZ >= zEnd; currentZ -= stepDown)
            {
                Plane currentZPlane = new Plane(new Point3d(0, 0, currentZ), Vector3d.ZAxis);

                // Compute intersections between the Brep and the current Z plane
                Rhino.Geometry.Intersect.Intersection.BrepPlane(
                    brep,
                    currentZPlane,
                    RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                    out Curve[] intersectionCurves,
                    out Point3d[] points
                );

                // Add the intersection curves to the toolpath list
                if (intersectionCurves != null)
                {
                    toolPaths.AddRange(intersectionCurves);
                }
            }

            return toolPaths; // Return the list of generated curves
        }




        /// <summary>
        /// Slices the region with planes spaced along X for every silhouette curve, with each
        /// curve's X range setting its own slices. Overlapping ranges yield duplicate curves.
        /// </summary>
        private List<Curve> GenerateHighAngleToolPaths(Brep brep, List<Curve> thresholdCurves, double stepOver, double toolDiameter)
        {
            List<Curve> toolPaths = new List<Curve>();

            // Iterate over the given threshold curves
            foreach (var thresholdCurve in thresholdCurves)
            {
                // Get the bounding box of the curve
                BoundingBox curveBBox = thresholdCurve.GetBoundingBox(accurate: false);

                // Define the X range
                double xStart = curveBBox.Min.X;
                double xEnd = curveBBox.Max.X;

                // Loop through X positions, stepping by stepOver
                for (double currentX = xStart; currentX <= xEnd; currentX += stepOver)
                {
                    // Create a plane at the current X position with the XAxis as its normal
                    Plane currentXPlane = new Plane(new Point3d(currentX, 0, 0), Vector3d.XAxis);

                    // Compute intersections between the Brep and the current X plane
                    Rhino.Geometry.Intersect.Intersection.BrepPlane(
                        brep,
                        currentXPlane,
                        RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                        out Curve[] intersectionCurves,
                        out Point3d[] points
                    );

                    // Add the intersection curves to the toolpath list
                    if (intersectionCurves != null)
                    {
                        toolPaths.AddRange(intersectionCurves);
                    }
                }
            }

            return toolPaths; // Return the generated tool paths
        }




        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// You can add image files to your project resources and access them like this:
        /// return Resources.IconForThisComponent;
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Use the current assembly to load embedded resources
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("TordeTro.Properties.AdaptiveToolpath.png"))
                {
                    if (stream != null) return new System.Drawing.Bitmap(stream);
                }
                return null;
            }
        }


        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("454b2d17-340d-4148-93c8-ef11a584a437"); }
        }
    }
}
