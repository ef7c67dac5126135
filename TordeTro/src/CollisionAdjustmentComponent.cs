using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro
{
    public class CollisionAdjustmentComponent : GH_Component
    {
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.tertiary; }
        }

        public CollisionAdjustmentComponent()
          : base("Collision Adjustment", // Name
                 "Collision Adj", // Nickname
                 "Adjusts and smooths toolpaths for collision avoidance", // Description
                 "TordeTro", // Category
                 "Milling" // SubCategory
                ) { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Tool Geometry", "TG", "The Brep representing the tool geometry", GH_ParamAccess.item);
            pManager.AddCurveParameter("Toolpath", "TP", "Initial toolpath curve", GH_ParamAccess.item);  // Initial toolpath
            pManager.AddBrepParameter("Model", "M", "Model for collision detection", GH_ParamAccess.item);  // Model Brep
            pManager.AddNumberParameter("Step Size", "SS", "Step size for collision adjustment", GH_ParamAccess.item, 0.1);  // Step size for adjustment
            pManager.AddIntegerParameter("Window Size", "WS", "Window size for smoothing points - 5 samples two points before and after each point", GH_ParamAccess.item, 5); // Number of samples for smoothing
            pManager.AddIntegerParameter("Division Count", "DC", "Number of divisions for the toolpath check points", GH_ParamAccess.item, 100); // Number of divisions
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Smoothed Curve", "SC", "The smoothed curve", GH_ParamAccess.item);
            pManager.AddCurveParameter("Smoothed Polyline", "SP", "The smoothed polyline", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep toolGeometry = null;  // Tool Brep
            Curve toolpath = null;     // Initial toolpath curve
            Brep model = null;         // Model Brep for collision detection
            double stepSize = 0.1;     // Default step size
            int divisionCount = 100;   // Default number of divisions
            int windowSize = 5; // Default window size for smoothing

            // Retrieve input data (tool geometry, toolpath, model, window size, division count)
            if (!DA.GetData(0, ref toolGeometry))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Geometry is missing.");
                return;
            }

            if (!DA.GetData(1, ref toolpath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Toolpath curve is missing.");
                return;
            }

            if (!DA.GetData(2, ref model))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Model Brep is missing.");
                return;
            }

            if (!DA.GetData(3, ref stepSize))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step Size is missing.");
                return;
            }

            if (stepSize <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step Size must be greater than zero.");
                return;
            }

            if(!DA.GetData("Window Size", ref windowSize))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Window Size is missing.");
                return;
            }
            else if (windowSize < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Window Size should be at least 1. Resetting to 1.");
                windowSize = 1;
            }

            if (!DA.GetData("Division Count", ref divisionCount))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Division Count is missing.");
                return;
            }

            // Ensure division count is valid
            divisionCount = Math.Max(1, divisionCount);

            // Main logic for collision adjustment and smoothing
            try
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Adjusting toolpath for collision avoidance...");

                var adjustedPoints = AdjustToolpathPoints(toolGeometry, toolpath, model, stepSize, divisionCount);

                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Collision adjustment complete. Applying smoothing...");

                // Smoothing the toolpath for rolling
                Curve smoothedCurve = Curve.CreateInterpolatedCurve(adjustedPoints, 3);  // Interpolated curve for smooth roll-on
                Curve fairedCurve = SmoothCurve(smoothedCurve, windowSize);  // Apply window-based smoothing

                // Smoothing the polyline for compensation
                var smoothedPolyline = new Polyline(SmoothPolyline(adjustedPoints, windowSize));
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Smoothing complete.");

                // Set the output
                DA.SetData(0, fairedCurve);        // Smoothed Curve
                DA.SetData(1, smoothedPolyline);      // Smoothed Polyline
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "An error occurred during collision adjustment: " + ex.Message);
            }
        }

        /// <summary>
        /// Adjusts the toolpath points to avoid collisions and returns the adjusted points.
        /// </summary>
        private List<Point3d> AdjustToolpathPoints(Brep toolGeometry, Curve toolpath, Brep model, double stepSize, int divisionCount)
        {
            // Divide the toolpath into points
            double[] divisions = toolpath.DivideByCount(divisionCount, true);
            // DivideByCount with true includes both ends, so divisionCount segments give
            // divisionCount + 1 points; 100 gives 101.
            List<Point3d> points = divisions.Select(param => toolpath.PointAt(param)).ToList();

            Point3d[] adjustedPoints = new Point3d[points.Count];
            // Read from the active Rhino document, so there must be an open document for this to
            // work.
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // The tool is placed so the bottom centre of its bounding box lands on each path
            // point. The point therefore marks the tool tip, not the tool's centre.
            Point3d bottomCenter = GetBottomCenter(toolGeometry);

            // Parallel processing for each point
            Parallel.ForEach(points.Select((point, index) => new { point, index }), item =>
            {
                Point3d point = item.point;
                // Each worker duplicates the tool before moving it, so the shared input Brep is
                // never moved and threads do not share a Brep they modify.
                Brep toolClone = toolGeometry.DuplicateBrep();
                Vector3d translationVector = new Vector3d(point.X - bottomCenter.X, point.Y - bottomCenter.Y, point.Z - bottomCenter.Z);
                toolClone.Translate(translationVector);

                // Increase Z until no collision
                while (CheckForCollision(toolClone, model, tolerance))
                {
                    // Point3d is a struct, so raising this copy leaves the sampled point list
                    // unchanged.
                    point.Z += stepSize;
                    toolClone.Translate(0, 0, stepSize);
                }

                adjustedPoints[item.index] = point;
            });

            return adjustedPoints.ToList();
        }

        /// <summary>
        /// Check for collision between two Breps using a bounding box check followed by a Brep/Brep intersection and a containment test.
        /// </summary>
        private bool CheckForCollision(Brep brep1, Brep brep2, double tolerance)
        {
            BoundingBox bbox1 = brep1.GetBoundingBox(true);
            BoundingBox bbox2 = brep2.GetBoundingBox(true);

            // First, check if bounding boxes intersect
            if (!BoundingBox.Intersection(bbox1, bbox2).IsValid)
                return false;

            // Then do the precise intersection check using BrepBrep
            return (Intersection.BrepBrep(brep1, brep2, tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints) &&
                   (intersectionCurves.Length > 0 || intersectionPoints.Length > 0)) ||
                   brep2.IsPointInside(brep1.ClosestPoint(bbox1.Center), tolerance, false);
        }

        /// <summary>
        /// Get the bottom center of the Brep.
        /// </summary>
        private Point3d GetBottomCenter(Brep brep)
        {
            BoundingBox bbox = brep.GetBoundingBox(true);
            return new Point3d(bbox.Center.X, bbox.Center.Y, bbox.Min.Z);
        }

        /// <summary>
        /// Window-based smoothing that preserves corners by polylining and averaging a set of points around a given point.
        /// </summary>
        private Curve SmoothCurve(Curve curve, int windowSize)
        {
            // Ensure the curve is a polyline or convert it to one for easier point manipulation
            if (!curve.TryGetPolyline(out Polyline polyline))
            {
                // If it's a NURBS curve, we'll convert it to a polyline for smoothing
                int divisionCount = 100;  // Higher count for finer resolution
                double[] divisions = curve.DivideByCount(divisionCount, true);
                List<Point3d> points = divisions.Select(param => curve.PointAt(param)).ToList();
                polyline = new Polyline(points);
            }

            // Apply window-based smoothing on the polyline points
            List<Point3d> smoothedPoints = SmoothPolyline(polyline.ToList(), windowSize);

            // Return a NURBS curve created from the smoothed polyline points
            var smoothedCurve = NurbsCurve.Create(periodic: false, degree: 3, points: smoothedPoints);
            return smoothedCurve;
        }

        /// <summary>
        /// Applies window-based smoothing to the list of points to preserve corners and straight segments.
        /// </summary>
        private List<Point3d> SmoothPolyline(List<Point3d> points, int windowSize)
        {
            // Check for edge cases to avoid errors
            if (windowSize < 3 || points.Count < windowSize) return points;

            List<Point3d> smoothedPoints = new List<Point3d>();

            // Smooth the points based on the window size
            int halfWindow = windowSize / 2;
            int sampleCount = 2 * halfWindow + 1;
            for (int i = 0; i < points.Count; i++)
            {
                // If near the start or end, skip smoothing
                if (i < halfWindow || i > points.Count - halfWindow - 1)
                {
                    smoothedPoints.Add(points[i]);
                    continue;
                }

                // Average the points in the window
                double sumX = 0, sumY = 0, sumZ = 0;
                // Every average reads the original points, never the ones already smoothed, so
                // results do not carry forward along the list.
                for (int j = i - halfWindow; j <= i + halfWindow; j++)
                {
                    sumX += points[j].X;
                    sumY += points[j].Y;
                    sumZ += points[j].Z;
                }

                double avgX = sumX / sampleCount;
                double avgY = sumY / sampleCount;
                double avgZ = sumZ / sampleCount;

                smoothedPoints.Add(new Point3d(avgX, avgY, avgZ));
            }

            return smoothedPoints;
        }

        /// <summary>
        /// Icon for the Grasshopper component.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourcePath = "TordeTro.Properties.CollisionAdjustment.png";

                using (var stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                RhinoApp.WriteLine($"Warning: Icon resource '{resourcePath}' not found.");
                return null;
            }
        }

        /// <summary>
        /// Unique component ID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("76c0c664-661a-4cd3-a929-bccecc5d5228");
    }
}
