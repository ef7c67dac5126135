/*
 * Turns a closed planar polyline boundary and optional polyline holes into nested pocket-clearing
 * loops using Clipper2 integer offsetting. SolveInstance checks the inputs and scales each loop's
 * X and Y by 1000 into integer paths. It insets all loops together by the tool radius, then insets
 * each result again by the stepover distance until nothing is left or a cap based on the part size
 * is reached. The helper methods convert Rhino curves to Clipper's floating and integer paths, and
 * turn the results back into closed polylines at Z = 0 using the same scale factor.
 */
using Clipper2Lib;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeTro
{
    public class Complex2DClearing : GH_Component
    {

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Initializes a new instance of the Complex2DClearing class.
        /// </summary>
        public Complex2DClearing()
          : base("Complex 2D Clearing — Clipper 2", "Cmplx Clr",
              "Create offset toolpaths from Complex planar curves with holes using Clipper 2 Library.",
              "TordeTro", "Milling")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // SolveInstance reads these inputs by position (0 to 3), so reordering the
            // registrations would break its GetData calls.
            pManager.AddCurveParameter("Boundary Curve", "C", "Boundary Curve", GH_ParamAccess.item);
            pManager.AddCurveParameter("Hole Curves", "H", "Curves representing holes, please note you may need to flip some curves if not working as expected.", GH_ParamAccess.list);
            pManager[1].Optional = true;
            pManager.AddNumberParameter("toolDiameter", "TD", "Tool Diameter", GH_ParamAccess.item);
            // The stepover is a fraction of the tool diameter, and SolveInstance only accepts
            // values from 0.1 to 1.0.
            pManager.AddNumberParameter("stepover", "SD", "Stepover", GH_ParamAccess.item, 0.8);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {

            pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths", GH_ParamAccess.list);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve boundaryCurve = null;
            double toolDiameter = 0;
            double stepoverPercent = 0;
            List<Curve> holeCurves = new List<Curve>();

            // A missing required input ends the solve without any message. Holes are read
            // separately because that input is optional and an empty list is valid.
            if (!DA.GetData(0, ref boundaryCurve) || !DA.GetData(2, ref toolDiameter) || !DA.GetData(3, ref stepoverPercent)) return;

            DA.GetDataList(1, holeCurves);

            if (toolDiameter < 0.1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Diameter must be above 0.1");
                return;
            }

            if (stepoverPercent < 0.1 || stepoverPercent > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepover value must be between 0.1 and 1.0.");
                return;
            }

            // The boundary must already be a polyline. Arcs or splines are rejected rather than
            // sampled, because the conversion below only reads polyline vertices.
            if (!boundaryCurve.TryGetPolyline(out Polyline _) || !boundaryCurve.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary curve must be a closed polyline.");
                return;
            }

            // Clipper works on 64-bit integers, so coordinates are multiplied by 1000 and later
            // cast to long. This resolves geometry to 0.001 model units; for example, x = 12.3456
            // becomes 12345.
            double scaleFactor = 1000;

            var ClosedBoundaryPolyLine = ConvertCurveToPathD(boundaryCurve, scaleFactor);
            // A hole curve that is not a polyline gives a warning and a null, which is filtered
            // out here, so that hole is left out of the offset.
            var ClosedHolesPolyLines = holeCurves.Select(curve => ConvertCurveToPathD(curve, scaleFactor)).Where(p => p != null).ToList();

            Paths64 subject = new Paths64();
            // The boundary and holes go into one path set so a single offset handles them
            // together. With EndType.Polygon, Clipper tells outer loops from holes by winding
            // direction, so hole orientation affects the result.
            subject.Add(ConvertPathDToPath64(ClosedBoundaryPolyLine));

            foreach (PathD loop in ClosedHolesPolyLines)
            { subject.Add(ConvertPathDToPath64(loop)); }

            // A miter limit of 2 keeps sharp corners up to twice the offset distance before
            // squaring them. The arc tolerance is irrelevant here because only miter joins are
            // used.
            var initialInset = new ClipperOffset(2.0, 0.0, false, false);
            initialInset.AddPaths(subject, JoinType.Miter, EndType.Polygon);

            var initialBoundaryOutput = new Paths64();
            // A negative delta insets. Half the tool diameter puts the tool centre one radius from
            // the walls; for example, a 6-unit tool gives -3 * 1000 = -3000 integer units.
            initialInset.Execute(-toolDiameter * scaleFactor * 0.5, initialBoundaryOutput);

            // The first-pass loops start the output list and later passes are appended after them,
            // so the output runs from this outermost pass inward.
            var CNCLines = convertPathsToCurves(initialBoundaryOutput, scaleFactor);

            //Second part

            var allIterations = new List<Paths64>();
            // The pass cap is the larger XY extent of the first inset divided by the step. For
            // example, a 100 x 40 region with a 6-unit tool at 0.8 stepover gives floor(100 / 4.8)
            // = 20 passes at most.
            var boundingBox = GetBoundingBoxFromPaths(initialBoundaryOutput, scaleFactor);
            double maxDimension = Math.Max(boundingBox.Diagonal.X, boundingBox.Diagonal.Y);

            int maxIterations = (int)Math.Floor(maxDimension / (toolDiameter * stepoverPercent));
            Paths64 currentPaths = new Paths64(initialBoundaryOutput);

            for (int i = 1; i <= maxIterations; i++)
            {
                // Each later pass steps inward from the previous pass, not from the boundary, by
                // stepover times tool diameter in scaled units.
                double inset = -(toolDiameter * stepoverPercent) * scaleFactor;
                var nextCNCLines = new ClipperOffset(2.0, 0.0, false, false);
                nextCNCLines.AddPaths(currentPaths, JoinType.Miter, EndType.Polygon);
                var nextCNCLinesOutput = new Paths64();
                nextCNCLines.Execute(inset, nextCNCLinesOutput);
                // An empty result means the region is fully consumed, so no later pass could
                // produce geometry.
                if (nextCNCLinesOutput.Count == 0) break;
                currentPaths = new Paths64(nextCNCLinesOutput);
                allIterations.Add(nextCNCLinesOutput);
            }

            foreach (var paths in allIterations)
            {
                var result = convertPathsToCurves(paths, scaleFactor);

                CNCLines.AddRange(result);
            }

            DA.SetDataList(0, CNCLines);

        }

        /// <summary>
        /// Only X and Y are scaled and Z is dropped, so curves off the world XY plane are
        /// flattened. Non-polyline curves return null with a warning.
        /// </summary>
        private PathD ConvertCurveToPathD(Curve curve, double scaleFactor)
        {
            if (curve.TryGetPolyline(out Polyline polyline))
            {
                return new PathD(polyline.Select(pt => new PointD(pt.X * scaleFactor, pt.Y * scaleFactor)));
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to convert curve to polyline.");
                return null;
            }
        }

        /// <summary>
        /// Scales a floating path's coordinates by the given factor and keeps them as doubles.
        /// </summary>
        private PathD ScalePathD(PathD path, double scaleFactor)
        {
            return new PathD(path.Select(pt => new PointD(pt.x * scaleFactor, pt.y * scaleFactor)));
        }

        private Path64 ConvertPathDToPath64(PathD pathD)
        {
            // The cast truncates toward zero rather than rounding, so a scaled value of 12345.9
            // becomes 12345.
            return new Path64(pathD.Select(pt => new Point64((long)pt.x, (long)pt.y)));
        }

        private PathD ConvertPath64ToPathD(Path64 path64)
        {
            return new PathD(path64.Select(pt => new PointD(pt.X, pt.Y)));
        }

        /// <summary>
        /// Converts a scaled floating path back to a closed polyline at Z = 0. It divides by a
        /// fixed 1000, the same value SolveInstance uses as its scale factor, and appends the first
        /// point if the polyline is not closed.
        /// </summary>
        private Polyline ConvertPathDToPolyline(PathD path)
        {
            double inverseScaleFactor = 1.0 / 1000;
            var polyline = new Polyline(path.Select(p => new Point3d(p.x * inverseScaleFactor, p.y * inverseScaleFactor, 0)));
            if (!polyline.IsClosed) polyline.Add(polyline[0]);
            return polyline;
        }

        /// <summary>
        /// Builds the bounding box of all integer paths after dividing back to model units, with
        /// every point at Z = 0. SolveInstance uses only its X and Y extents.
        /// </summary>
        private BoundingBox GetBoundingBoxFromPaths(Paths64 paths, double scaleFactor)
        {
            var points = new List<Point3d>();
            foreach (var path in paths)
            {
                foreach (var pt in path)
                {
                    points.Add(new Point3d(pt.X / scaleFactor, pt.Y / scaleFactor, 0));
                }
            }
            return new BoundingBox(points);
        }

        /// <summary>
        /// Clipper output paths are implicitly closed, so the first point of each path is appended
        /// to make a closed NURBS curve. Paths with fewer than two points are skipped, and every
        /// curve lies at Z = 0.
        /// </summary>
        private List<Curve> convertPathsToCurves(Paths64 paths, double scaleFactor)
        {
            var gnurbsCurves = new List<Curve>();
            double inverseScaleFactor = 1.0 / scaleFactor;

            foreach (var path in paths)
            {
                var polyline = new Polyline(path.Select(p => new Point3d(p.X * inverseScaleFactor, p.Y * inverseScaleFactor, 0)));
                if (polyline.Count > 1)
                {
                    polyline.Add(polyline[0]);
                    gnurbsCurves.Add(polyline.ToNurbsCurve());
                }
            }
            return gnurbsCurves;
        }


        /// <summary>
        /// Loads the embedded PNG as the component icon, returning null if the resource name is not
        /// found in the assembly.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                System.Reflection.Assembly _thisExe;

                _thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = "TordeTro.Properties.ParallelPaths.png";

                using (var stream = _thisExe.GetManifestResourceStream(resourceName))
                {
                    if (stream != null) { return new System.Drawing.Bitmap(stream); }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("5f51ff84-f917-4592-a80a-485ccc457e56"); }
        }
    }
}
