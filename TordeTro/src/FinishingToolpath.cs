using Clipper2Lib;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeTro
{
    using System.Linq;

    /// <summary>
    /// Lays parallel passes over a Brep by projecting lifted lines straight down onto it, then
    /// optionally offsets, reverses alternate passes and joins neighbours with arcs.
    /// </summary>
    public class FinishingToolpath : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public FinishingToolpath()
            : base("Finishing Toolpath", "Finishing", "Generates a finishing toolpath for a given Brep.", "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "The Brep to generate a finishing toolpath for.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Stepover", "SO", "Factor between .1 and 1.0 of tool diameter to stepover", GH_ParamAccess.item, .8);
            pManager.AddNumberParameter("Tool Diameter", "D", "The diameter of the tool.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Toolpath Direction", "V", "The vector along which the toolpaths are generated.", GH_ParamAccess.item, Vector3d.XAxis);
            pManager.AddBooleanParameter("Offset Boundary", "O", "Offset the boundary by half the tool diameter.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Connect Passes", "C", "Connect passes with a hemi-circle.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Alternate Direction", "A", "Alternate direction of each pass.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpath", "T", "The generated finishing toolpath.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            double stepover = 0.0;
            double toolDiameter = 0.0;
            Vector3d toolpathDirection = Vector3d.Unset;
            bool offsetBoundary = false;
            bool connectPasses = false;
            bool alternateDirection = false;

            if (!DA.GetData(0, ref brep)) return;
            if (!DA.GetData(1, ref stepover)) return;
            // Diameters of 0.1 or less are rejected here, so the stepover distance below is always
            // at least 0.01 and the pass count division never divides by zero.
            if (!DA.GetData(2, ref toolDiameter) || toolDiameter <= 0.1)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Diameter must be greater than 0.1.");
                return;
            }
            if (!DA.GetData(3, ref toolpathDirection)) return;
            if (!DA.GetData(4, ref offsetBoundary)) return;
            if (!DA.GetData(5, ref connectPasses)) return;
            if (!DA.GetData(6, ref alternateDirection)) return;

            // Validate Stepover
            if (stepover < 0.1 || stepover > 1.0)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepover must be between 0.1 and 1.0.");
                return;
            }

            // Calculate the actual stepover distance
            double stepoverDistance = stepover * toolDiameter;

            // Prepare the list to hold the toolpaths
            List<Curve> toolpaths = new List<Curve>();

            // Ensure the toolpath direction vector is in XY plane
            toolpathDirection = new Vector3d(toolpathDirection.X, toolpathDirection.Y, 0);
            // A direction pointing straight up or down becomes a zero vector here, and Unitize
            // then fails and leaves it unchanged, so the plane below has no usable axes.
            toolpathDirection.Unitize();

            // Projection and draft detection both look down the negative Z axis, the direction the
            // tool approaches from.
            Vector3d mill = Vector3d.ZAxis * -1;
            // Detect and isolate draft angle surfaces of the Brep
            double draftAngleThreshold = RhinoMath.ToRadians(30);
            // The draft curves are gathered into exclusionCurves but no pass is trimmed or tested
            // against them.
            Silhouette[] silhouettes = Silhouette.ComputeDraftCurve(brep, draftAngleThreshold, mill, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians);

            // Collect the draft curves of the brep
            var exclusionCurves = new List<Curve>();
            foreach (var silhouette in silhouettes)
            {
                if (silhouette.Curve != null)
                    exclusionCurves.Add(silhouette.Curve);
            }

            // Get the bounding box of the Brep
            BoundingBox boundingBox = brep.GetBoundingBox(true);
            // The full 3D diagonal is used as both the pass length and the sweep width, so the
            // parallel lines cover the Brep from any XY direction.
            double diagonalLength = boundingBox.Max.DistanceTo(boundingBox.Min);

            // Define a plane aligned with the toolpath direction
            Vector3d normalDirection = new Vector3d(-toolpathDirection.Y, toolpathDirection.X, 0);
            // The plane is centred on the box, so a local Y running from -diagonal/2 to
            // +diagonal/2 spans the whole part.
            Plane cuttingPlane = new Plane(boundingBox.Center, toolpathDirection, normalDirection);

            // Calculate the number of Passes
            int numPass = (int)Math.Ceiling(diagonalLength / stepoverDistance);

            // Create a line passing through the entire Brep along the toolpath direction and project it onto the Brep
            List<Curve> projectedCurves = new List<Curve>();
            // The loop runs numPass + 1 times, so the last line lands at or past the far edge. For
            // example, a diagonal of 100 with a stepover of 8 gives 13 passes, with offsets from
            // -50 to +54.
            for (int i = 0; i <= numPass; i++)
            {
                // Lift the line above the Brep before projecting
                double offsetDistance = 1000;
                // The local Y advances by one stepover per pass, and every line starts at the same
                // local X, so all passes start on the same side before any reversal.
                Point3d start = cuttingPlane.PointAt(-diagonalLength/2, (i*stepoverDistance) - diagonalLength/2);
                Point3d end = cuttingPlane.PointAt( diagonalLength/2, (i*stepoverDistance) - diagonalLength/2);

                // The line is lifted a fixed 1000 units so it starts above parts shorter than
                // that. Projection runs along a direction, so the height does not change where it
                // lands.
                var line = new Line(start + Vector3d.ZAxis * offsetDistance, end + Vector3d.ZAxis * offsetDistance);

                // Project the line onto the Brep
                Curve lineCrv = line.ToNurbsCurve();
                Curve[] projected = Curve.ProjectToBrep(lineCrv, brep, mill, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                // A line that misses the Brep yields no curve and leaves a gap in the pass index,
                // so i % 2 still counts these empty passes.
                if (projected == null || projected.Length == 0) continue;

                // Validate the projected curves and add them to the list
                Curve[] validCurves = GetValidProjectedCurves(projected);
                foreach (var curve in validCurves)
                {
                    var toolpath = curve;

                    // Apply tool radius offset if offsetting the boundary
                    if (offsetBoundary)
                    {
                        Plane brepPlane;
                        // Only the first face's plane is used for the offset. If that face is not
                        // planar, World XY is used, the plane the passes are laid out in.
                        if (!brep.Faces[0].TryGetPlane(out brepPlane))
                            brepPlane = Plane.WorldXY;
                        // Only the first result of the offset is kept. If the offset fails, the
                        // pass is kept unoffset.
                        var offsetCurves = toolpath.Offset(brepPlane, toolDiameter / 2.0, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, CurveOffsetCornerStyle.Sharp);
                        if (offsetCurves != null && offsetCurves.Length > 0)
                            toolpath = offsetCurves[0];
                    }

                    // Alternate direction of each pass if required
                    if (alternateDirection && i % 2 == 1)
                    {
                        toolpath.Reverse();
                    }
                    toolpaths.Add(toolpath);
                }
            }

            // Connect passes with a hemi-circle if required
            if (connectPasses)
            {
                // Each Insert shifts the later items up by one, so stepping by two visits each
                // next original pair. Every arc joins the end of the curve before it to the start
                // of the curve at i.
                for (int i = 1; i < toolpaths.Count; i += 2)
                {
                    Point3d end = toolpaths[i - 1].PointAtEnd;
                    Point3d start = toolpaths[i].PointAtStart;
                    double distanceBetween = (end.DistanceTo(start)) / 2;
                    // The arc's middle lies half the chord beyond the chord midpoint, ahead of the
                    // previous pass's end, so the three points make a half circle.
                    Point3d mid = new Point3d((end.X + start.X) / 2.0, (end.Y + start.Y) / 2.0, (end.Z + start.Z) / 2.0) + toolpaths[i - 1].TangentAtEnd * distanceBetween;
                    var arc = new Arc(end, mid, start);
                    var hemi = new ArcCurve(arc);
                    toolpaths.Insert(i, hemi);
                }
            }

            // Return all toolpaths, including open ones
            DA.SetDataList(0, toolpaths);
        }


        private Curve[] GetValidProjectedCurves(Curve[] projectedCurves)
        {
            // No drafting special checks, just return projected curves as-is
            return projectedCurves.Length > 0 ? projectedCurves : (new Curve[0]);
        }
        
        private static class CurveExtensions
        {
            public static bool IsIntersectingAny(Curve curve, List<Curve> exclusionCurves, double tolerance)
            {
                foreach (var exclusionCurve in exclusionCurves)
                {
                    var intersections = Intersection.CurveCurve(curve, exclusionCurve, tolerance, tolerance);
                    if (intersections.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Returns at most three pieces. Only the first two distinct intersection parameters are
        /// used to cut, and the whole toolpath is returned when nothing splits it.
        /// </summary>
        private static Curve[] SplitToolpathsAtDraftBoundaries(
             Curve toolpath,
             List<Curve> exclusionCurves)
        {
            var resultSegments = new List<Curve>();
            var splitParameters = new List<double>();

            // Find all intersection points
            foreach (var excl in exclusionCurves)
            {
                var intersections = Intersection.CurveCurve(toolpath, excl,
                    RhinoDoc.ActiveDoc.ModelAbsoluteTolerance,
                    RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                foreach (var ie in intersections)
                {
                    if (ie.PointA != Point3d.Unset)
                    {
                        // Find the parameter on the toolpath at this point
                        double t;
                        if (toolpath.ClosestPoint(ie.PointA, out t))
                        {
                            splitParameters.Add(t);
                        }
                    }
                }
            }

            splitParameters.Sort();
            // The sort comes first, so Distinct keeps ascending order. Exact equality is used, so
            // parameters that differ by a tiny amount both survive.
            splitParameters = splitParameters.Distinct().ToList();

            // Split at the first two intersections if there are several
            if (splitParameters.Count > 1)
            {
                // Get first segment
                Curve segment1 = toolpath.DuplicateCurve();
                segment1 = segment1.Trim(segment1.Domain.Min, splitParameters[0]);

                // Check middle segment
                Curve segment2 = toolpath.DuplicateCurve();
                segment2 = segment2.Trim(splitParameters[0], splitParameters[1]);

                if (segment1 != null && segment1.IsValid)
                {
                    resultSegments.Add(segment1);
                }
                if (segment2 != null && segment2.IsValid)
                {
                    resultSegments.Add(segment2);
                }

                // Get final segment
                Curve segment3 = toolpath.DuplicateCurve();
                segment3 = segment3.Trim(splitParameters[1], segment3.Domain.Max);
                if (segment3 != null && segment3.IsValid)
                {
                    resultSegments.Add(segment3);
                }
            }
            else if (splitParameters.Count == 1)
            {
                // Split once if only one intersection point
                var segment1 = toolpath.Trim(toolpath.Domain.Min, splitParameters[0]);
                var segment2 = toolpath.Trim(splitParameters[0], toolpath.Domain.Max);

                if (segment1 != null && segment1.IsValid)
                {
                    resultSegments.Add(segment1);
                }
                if (segment2 != null && segment2.IsValid)
                {
                    resultSegments.Add(segment2);
                }
            }
            else
            {
                resultSegments.Add(toolpath);
            }

            // If every trimmed piece is invalid, the uncut toolpath is returned instead of an
            // empty array.
            return resultSegments.Count > 0 ? resultSegments.ToArray() : (new Curve[] { toolpath });
        }
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.HotNoodleA.png";

                // The resource name must match the embedded file's default namespace, folder and
                // file name exactly, or the stream is null and the component has no icon.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }

                return null; // Default if icon is missing
            }
        }

        public override Guid ComponentGuid => new Guid("89aeed3f-3014-44fd-afd4-2f59ef9c187b");
    }
}
