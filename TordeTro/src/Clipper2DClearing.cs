using Clipper2Lib;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TordeTro
{
    /// <summary>
    /// Clears a closed planar polyline by offsetting inward again and again. The first ring sits
    /// one tool radius in from the boundary.
    /// </summary>
    public class Clipper2DClearing : GH_Component
    {
        public override GH_Exposure Exposure { get { return GH_Exposure.secondary; } }
        public Clipper2DClearing()
            : base("2D Clearing — Clipper 2", // Name of the component
                 "2D Clearing", // Shortened name for the component
                 "Create offset toolpaths from planar curves using Clipper 2 Library", // Description of the component
                 "TordeTro", "Milling") // Category and subcategory
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("boundaryCurve", "C", "Boundary Curve", GH_ParamAccess.item);
            pManager.AddNumberParameter("toolDiameter", "TD", "Tool Diameter", GH_ParamAccess.item);
            pManager.AddNumberParameter("stepover", "SD", "Stepover", GH_ParamAccess.item, 0.8);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Declare variables for inputs
            Rhino.Geometry.Curve boundaryCurve = null;
            double toolDiameter = 0.0;
            double stepover = 0.0;

            // Retrieve inputs
            if (!DA.GetData(0, ref boundaryCurve)) return;
            if (!DA.GetData(1, ref toolDiameter)) return;
            // The stepover input is a fraction of the tool diameter, not a distance.
            if (!DA.GetData(2, ref stepover)) return;



            //Initial verification: Boundary Curve must be a polyline
            if (!boundaryCurve.TryGetPolyline(out var polyline))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary curve must be a polyline.");
                return;
            }

            // An open curve is rejected outright, although it is flagged only as a warning.
            if (!boundaryCurve.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input curve should be closed for correct results.");
                return;
            }

            if (toolDiameter < 0.1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Diameter must be above 0.1");
                return;
            }

            if (stepover < 0.1 || stepover > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepover value must be between 0.1 and 1.0.");
                return;
            }



            //Convert the Rhino Polyline to a Clipper compatible PathD
            PathD pathd = new PathD();
            foreach (var pt in polyline)
            {
                // Z is dropped, so the curve is treated as if it lies on the XY plane.
                pathd.Add(new PointD(pt.X, pt.Y));
            }

            // Scale up the path to match Clipper's integer precision
            double scale = 1000.0;
            // Clipper64 works on integers. A factor of 1000 keeps three decimals, so 12.3456
            // becomes 12346.
            PathD scaledPath = ScalePathD(pathd, scale);

            // Convert to Path64
            Path64 path64 = ConvertPathDToPath64(scaledPath);

            // Create input paths
            Paths64 inputPaths = new Paths64();
            inputPaths.Add(path64);

            //Create Offseting object
            ClipperOffset clipperOffset = new ClipperOffset(miterLimit: 2, arcTolerance: 0, preserveCollinear: false, reverseSolution: false);

            //Add paths to offseting object
            clipperOffset.AddPaths(inputPaths, JoinType.Round, EndType.Polygon);

            //Create container for new offset paths
            Paths64 solution = new Paths64();

            //Perform the offset operation
            clipperOffset.Execute(-toolDiameter * 500, solution);

            // If the offset removes everything, the tool does not fit inside the boundary.
            if (solution.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Tool does not fit inside the boundary curve.");
                return;
            }

            //Do outline of offset and store into PathD variable
            var solutionPath64 = solution[0];
            // Only the first result path feeds the bounding box.
            PathD solutionPathD = ConvertPath64ToPathD(solution[0]);

            // Convert PathD to Polyline
            var offsetPoly = ConvertPathDToPolyline(solutionPathD);

            var curveBoundingBox = offsetPoly.BoundingBox;

            // Get the bounding box width and height
            double width = curveBoundingBox.Max.X - curveBoundingBox.Min.X;
            // The count of rings comes from the first offset's box, not from the boundary.
            double height = curveBoundingBox.Max.Y - curveBoundingBox.Min.Y;

            // Calculate the shortest side (minimum of width and height)
            double shortestSide = Math.Min(width, height);

            // Calculate the number of offsets
            int offsetCount = (int)((shortestSide / 2) / (toolDiameter * stepover));

            // Perform the offsets
            List<Paths64> paths64list = new List<Paths64>();
            paths64list.Add(solution);

            for (int i = 1; i <= offsetCount; i++)
            {
                // Each pass offsets the previous result by one step, so rings accumulate inward.
                // Passes that fall inside a fully collapsed region return empty sets.
                double currentOffset = -(toolDiameter * stepover * scale);
                Paths64 currentOffsetPaths64 = PerformSingleOffset(solution, currentOffset);
                solution = currentOffsetPaths64;
                paths64list.Add(currentOffsetPaths64);
            }


            // Collect results from the for-loop and convert Paths64 into PathD
            PathsD allPathsD = new PathsD();
            foreach (var solutionPaths64 in paths64list)
            {
                foreach (var path in solutionPaths64)
                {
                    // Each offset can split into several islands, and every one is output.
                    PathD convertedPath = ConvertPath64ToPathD(path);
                    allPathsD.Add(convertedPath);
                }
            }

            //Convert all PathD results into Rhino polylines
            var outcurves = new List<Polyline>();
            foreach (var pathD in allPathsD)
            {
                outcurves.Add(ConvertPathDToPolyline(pathD));
            }


            // Set output data
            DA.SetDataList(0, outcurves);

        }


        //helper method to legacy scale factor
        private PathD ScalePathD(PathD path, double scaleFactor)
        {
            PathD scaledPath = new PathD(path.Count);
            foreach (var pt in path)
            {
                scaledPath.Add(new PointD(pt.x * scaleFactor, pt.y * scaleFactor));
            }
            return scaledPath;
        }

        //helper method to convert PathD to Path64
        private Path64 ConvertPathDToPath64(PathD pathD)
        {
            Path64 path64 = new Path64(pathD.Count);
            foreach (var pt in pathD)
            {
                // The Point64 constructor rounds the scaled doubles to integers.
                path64.Add(new Point64(pt.x, pt.y));
            }
            return path64;
        }
        //helper method to convert back
        private PathD ConvertPath64ToPathD(Path64 path64)
        {
            PathD pathD = new PathD(path64.Count);
            foreach (var pt in path64)
            {
                pathD.Add(new PointD(pt.X, pt.Y));
            }
            return pathD;
        }

        // helper method to convert a PathD to Rhino polyline
        private Polyline ConvertPathDToPolyline(PathD path)
        {
            // This must stay the inverse of the 1000 scale factor used on input.
            double scaleFactor = 0.001; // Scale factor to match the original scaling logic

            // Convert each PointD to Rhino Point3d with scaling
            var polyline = new Polyline(path.Select(p => new Point3d(p.x * scaleFactor, p.y * scaleFactor, 0)));

            // Ensure the polyline is closed
            if (!polyline.IsClosed)
            {
                // Clipper returns polygons without a repeated start point, so the first point is
                // added again to close each ring.
                polyline.Add(polyline[0]);
            }

            return polyline;
        }

        //helper method to perform offsets
        private Paths64 PerformSingleOffset(Paths64 inputPaths, double offsetDistance)
        {
            ClipperOffset clipperOffset = new ClipperOffset(miterLimit: 2, arcTolerance: 0, preserveCollinear: false, reverseSolution: false);

            clipperOffset.AddPaths(inputPaths, JoinType.Round, EndType.Polygon);

            // Create a container for the offset solution
            Paths64 solution = new Paths64();

            // Perform the offset operation
            clipperOffset.Execute(offsetDistance, solution);

            return solution;
        }


        protected override System.Drawing.Bitmap Icon => null;
        public override Guid ComponentGuid => new Guid("48235b46-792f-4669-b8be-a21be2ae506f");
    }
}
