using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.IO;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;
using Rhino.Geometry.Collections;
using Rhino.Collections;
using System.Linq;
using Grasshopper;


namespace TordeTro
{
  
    // COMPONENT FOR THE SINGLE DOG BONE
    public class SingleDogBone : GH_Component
    {


     
        /// <summary>
        /// Grasshopper component that rounds the inside corner of two touching lines with a
        /// half-circle relief sized to the cutter, then joins the trimmed lines, the relief arc and
        /// its tangent legs into one curve.
        /// </summary>
        public SingleDogBone() : base("Single Dog Bone", "Bone", "Creates a single dog bone fillet for CNC milling based on tool diameter.", "TordeTro", "Tools") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Line A", "A", "First line of the corner", GH_ParamAccess.item);
            pManager.AddCurveParameter("Line B", "B", "Second line of the corner", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "D", "Diameter of the cutting tool", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Dogbone Curve", "DB", "DogBoneCurve", GH_ParamAccess.item);
            pManager.AddTextParameter("Summary", "S", "Readable single dogbone summary.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Both inputs must be LineCurve instances that share an endpoint; AlignLines only
        /// reorients lines whose ends meet within its tiny distance threshold.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve curveA = null;
            Curve curveB = null;
            double toolDiameter = 0.0;

            if (!DA.GetData(0, ref curveA)) return;
            if (!DA.GetData(1, ref curveB)) return;
            if (!DA.GetData(2, ref toolDiameter)) return;

            // A zero or negative diameter would give a degenerate arc, so it is rejected before
            // any geometry is built.
            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Diameter must be greater than zero.");
                return;
            }

            // Polylines or arcs are rejected even if straight, because only LineCurve is accepted
            // by ExtractLineFromCurve.
            if (!ExtractLineFromCurve(curveA, out Line lineA) ||
                !ExtractLineFromCurve(curveB, out Line lineB))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Both input curves must be linear.");
                return;
            }

            // Calculate dimensions
            double adjustedToolDiameter = toolDiameter + RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // The document tolerance is added so the relief is marginally wider than the tool; for
            // example D = 6 with tolerance 0.001 gives diameter 6.001 and radius 3.0005.
            double radius = adjustedToolDiameter / 2.0;

            // Alignment must come first so that lineA.From is the shared corner point, which the
            // angle ordering, the arc centre and the summary all rely on.
            AlignLines(ref lineA, ref lineB);
            // Ordering by angle to world X makes the result independent of which input was wired
            // to A or B.
            ReorderLinesByAngle(ref lineA, ref lineB, lineA.From);

            Vector3d directionA = lineA.Direction;
            Vector3d directionB = lineB.Direction;
            directionA.Unitize();
            directionB.Unitize();

            // Calculate the bisector and cross product for alignment
            Vector3d bisector = CalculateBisector(directionA, directionB);
            // This value is computed but not used further in this method.
            Vector3d crossProduct = Vector3d.CrossProduct(directionA, bisector);
            crossProduct.Unitize();

            // Create the arc geometry
            Point3d arcCenter = lineA.From + bisector * radius;

            
            // The rotation works in world XY only and drops Z, so the relief arc is built for
            // corners lying in a plane parallel to XY.
            Vector3d cwBisector = RotateVector90DegreesClockwise(bisector);

            // The plane's Y axis points back toward the corner, so the half-turn arc opens away
            // from the corner and reaches through it.
            Plane arcPlane = new Plane(arcCenter, cwBisector, -bisector);
            // The arc is centred on the point one radius along the bisector from the corner, so it
            // passes through the corner itself; its ends lie one radius to either side of the
            // centre.
            var arc = new Arc(arcPlane, arcPlane.Origin, radius, Math.PI);

            // Convert the arc into a NURBS curve for compatibility
            Curve arcCurve = arc.ToNurbsCurve();


            // Make the tangent lines
            Vector3d snapVSt  = Vector3d.CrossProduct(arcPlane.ZAxis, arcPlane.XAxis);
            // The legs leave the arc ends perpendicular to the plane X axis, in opposite
            // directions, so they are tangent to the arc at both ends.
            Vector3d snapVEnd = -snapVSt;
            Line tangentLine = new Line(arc.StartPoint, arc.StartPoint + snapVSt);
            Line tangentLine1 = new Line(arc.EndPoint, arc.EndPoint + snapVEnd);

            // Find the intersection of the line with both input lines
            Point3d tangentIntersection = IntersectionWithCurve(tangentLine, lineA, lineB);
            // Each tangent leg is cut where it meets the nearer of the two input lines, giving the
            // points where the relief rejoins the corner edges.
            Point3d tangentIntersection1 = IntersectionWithCurve(tangentLine1, lineA, lineB);
            // Line is a struct, so changing To only alters this local copy before it is turned
            // into a curve.
            tangentLine.To = tangentIntersection;
            tangentLine1.To = tangentIntersection1;

            List<Curve> segments = new List<Curve>
{
    arc.ToNurbsCurve(), tangentLine.ToNurbsCurve(), tangentLine1.ToNurbsCurve()
};

            // Attempt to join the curves
            var joinedCurves = Curve.JoinCurves(segments, GH_Component.DocumentTolerance());

            // Check if the joinedCurves array is not null or empty
            if (joinedCurves == null || joinedCurves.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to join dogbone arc and tangent segments.");
                return;
            }
            // Only the first joined curve is used; if the three segments did not all join, the
            // remaining pieces are discarded.
            var dogBone = joinedCurves[0];



            // Find closest points on the input curves to the dog bone ends
            double dogBoneStart, dogBoneEnd;
            // The angle order and the join can put either input's side first, so curve A takes
            // the dogbone end nearer to its line and curve B the other.
            Point3d endOnA = dogBone.PointAtStart, endOnB = dogBone.PointAtEnd;
            if (((LineCurve)curveA).Line.DistanceTo(endOnB, true) < ((LineCurve)curveA).Line.DistanceTo(endOnA, true))
                (endOnA, endOnB) = (endOnB, endOnA);
            curveA.ClosestPoint(endOnA, out dogBoneStart);
            curveB.ClosestPoint(endOnB, out dogBoneEnd);

            // Split the input curves
            var lineAs = curveA.Split(dogBoneStart);
            var lineBs = curveB.Split(dogBoneEnd);

            if (lineAs == null || lineAs.Length == 0 || lineBs == null || lineBs.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to split input lines at dogbone endpoints.");
                return;
            }

            // Choose the relevant parts of the split lines, the ones away from the corner
            Curve aOut = ChooseRelevantSegment(lineAs, lineA.From);
            Curve bOut = ChooseRelevantSegment(lineBs, lineA.From);

            if (aOut == null || bOut == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to select trimmed line segments.");
                return;
            }

            // Join all segments together
            List<Curve> allSegments = new List<Curve> { aOut, dogBone, bOut };
            var finalCurves = Curve.JoinCurves(allSegments, GH_Component.DocumentTolerance());

            if (finalCurves == null || finalCurves.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to join final dogbone curve.");
                return;
            }

            // Only the first result is output; a partial join still reports success here.
            Curve finalOutput = finalCurves[0];

            DA.SetData(0, finalOutput);
            DA.SetData(1, BuildSummary(adjustedToolDiameter, radius, lineA.From, finalOutput.GetLength()));
        }

        private static string BuildSummary(double adjustedToolDiameter, double radius, Point3d cornerPoint, double outputLength)
        {
            return
                $"Adjusted Tool Diameter: {adjustedToolDiameter:0.###}\n" +
                $"Radius: {radius:0.###}\n" +
                $"Corner: X{cornerPoint.X:0.###}, Y{cornerPoint.Y:0.###}, Z{cornerPoint.Z:0.###}\n" +
                $"Output Length: {outputLength:0.###}";
        }
        // Ensure the lines share the same starting point
        public void AlignLines(ref Line lineA, ref Line lineB)
        {
            if (lineA.From.DistanceTo(lineB.From) < RhinoMath.ZeroTolerance)
            {
                return; // Lines already share the same start
            }
            else if (lineA.From.DistanceTo(lineB.To) < RhinoMath.ZeroTolerance)
            {
                lineB.Flip(); // Flip lineB to align with lineA's start
            }
            else if (lineA.To.DistanceTo(lineB.From) < RhinoMath.ZeroTolerance)
            {
                lineA.Flip(); // Flip lineA to align with lineB's start
            }
            else if (lineA.To.DistanceTo(lineB.To) < RhinoMath.ZeroTolerance)
            {
                // After both are flipped, the shared end becomes the start of each line.
                lineA.Flip(); // Flip lineA so its end becomes its start
                lineB.Flip(); // Flip lineB so both lines start at the shared point
            }
        }

        private void ReorderLinesByAngle(ref Line lineA, ref Line lineB, Point3d commonPoint)
        {
            // Calculate directions relative to the common point
            Vector3d directionA = lineA.Direction;
            Vector3d directionB = lineB.Direction;
            directionA.Unitize();
            directionB.Unitize();

            // Calculate orientation relative to the global x-axis
            Vector3d referenceVector = new Vector3d(1, 0, 0);
            // VectorAngle returns a value from 0 to pi with no sign, so two directions mirrored
            // about the X axis compare as equal and keep their input order.
            double angleA = Vector3d.VectorAngle(referenceVector, directionA);
            double angleB = Vector3d.VectorAngle(referenceVector, directionB);

            // Reorder so the smaller angle comes first
            if (angleB < angleA)
            {
                var temp = lineA;
                lineA = lineB;
                lineB = temp;
            }
        }

        /// <summary>
        /// Both rotations treat the vector as lying in the XY plane and always return Z = 0.
        /// </summary>
        public static Vector3d RotateVector90DegreesCounterclockwise(Vector3d vector)
        {
            return new Vector3d(-vector.Y, vector.X, 0);
        }

        public static Vector3d RotateVector90DegreesClockwise(Vector3d vector)
        {
            return new Vector3d(vector.Y, -vector.X, 0);
        }


        // Extracts a Line from a given Curve if it is a LineCurve
        private bool ExtractLineFromCurve(Curve curve, out Line line)
        {
            // Out parameters must be assigned on every path, so a default is set before the type
            // check.
            line = new Line();
            if (curve is LineCurve lineCurve)
            {
                line = lineCurve.Line;
                return true;
            }
            return false;
        }


        // Calculate the bisector based on directions of two lines
        private Vector3d CalculateBisector(Vector3d directionA, Vector3d directionB)
        {
            directionA.Unitize();
            directionB.Unitize();

            // The unit directions are summed and normalised; for example (1,0,0) and (0,1,0) give
            // (0.707,0.707,0). Opposite directions sum to zero, and the result is then not a
            // usable direction.
            Vector3d bisector = directionA + directionB;
            bisector.Unitize();

            return bisector;
        }

        // Make tangent to lines
        private static Line ExtendLineToIntersect(Line lineToExtend, Line intersectingLine)
        {
            // Copy the lines
            Line extendedLine = new Line(lineToExtend.From, lineToExtend.To);
            Line intersectingLine2 = new Line(intersectingLine.From, intersectingLine.To);

            // Calculate the intersection in the XY plane
            double det = extendedLine.Direction.Y * intersectingLine2.Direction.X - extendedLine.Direction.X * intersectingLine2.Direction.Y;
            if (Math.Abs(det) < RhinoMath.ZeroTolerance) throw new InvalidOperationException("Lines are parallel and do not intersect.");

            double t = ((intersectingLine2.From.Y - extendedLine.From.Y) * intersectingLine2.Direction.X - (intersectingLine2.From.X - extendedLine.From.X) * intersectingLine2.Direction.Y) / det;
            Point3d intersectionPoint = extendedLine.From + t * extendedLine.Direction;

            // Extend lineToExtend to the intersection point
            if (lineToExtend.From.DistanceTo(intersectionPoint) < lineToExtend.To.DistanceTo(intersectionPoint))
            {
                lineToExtend.To = intersectionPoint;
            }
            else
            {
                lineToExtend.From = intersectionPoint;
            }

            return lineToExtend;
        }

        // Union of polyline and circle-curve
        private Curve UnionCircleAndPolyline(Circle circle, Polyline polyline)
        {
            var circleCurve = circle.ToNurbsCurve();
            var polylineCurve = polyline.ToNurbsCurve();

            // CurveCurve splitting below assumes a closed loop, so any open polyline is closed
            // first.
            if (!polylineCurve.IsClosed)
            {
                polylineCurve.MakeClosed(0.01); // Ensure the polyline is closed for intersection purposes
            }

            var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(circleCurve, polylineCurve, 0.01, 0.01);
            if (intersections == null || intersections.Count == 0)
            {
                return null;
            }

            var splitCircleCurves = new List<Curve>();
            var splitPolylineCurves = new List<Curve>();

            foreach (var interEvent in intersections)
            {
                double circleParam = interEvent.ParameterA;
                double polylineParam = interEvent.ParameterB;

                // Each event splits the original full curves again, so with several intersections
                // the pieces overlap before joining.
                splitCircleCurves.AddRange(circleCurve.Split(circleParam));
                splitPolylineCurves.AddRange(polylineCurve.Split(polylineParam));
            }

            var allSegments = new List<Curve>();
            allSegments.AddRange(splitCircleCurves);
            allSegments.AddRange(splitPolylineCurves);

            var joinedCurves = Curve.JoinCurves(allSegments, 0.01);

            return joinedCurves.Length > 0 ? joinedCurves[0] : null;
        }


        // Function to find the nearest intersection point
        private Point3d IntersectionWithCurve(Line tangentLine, Line lineA, Line lineB)
        {

            // The leg is extended 10000 units both ways so it reaches the input lines whatever
            // their length.
            tangentLine.Extend(10000, 10000);
            // Convert lines to Curves
            var tangentCurve = tangentLine.ToNurbsCurve();
            var lineACurve = lineA.ToNurbsCurve();
            var lineBCurve = lineB.ToNurbsCurve();

            Point3d nearestIntersection = Point3d.Unset;
            // The loops keep the hit nearest to the extended line's start; Unset is returned if
            // nothing is hit within the 0.1 tolerance.
            double minDistance = double.MaxValue;

            // Find intersections between the line and lineA
            var intersectionsWithLineA = Rhino.Geometry.Intersect.Intersection.CurveCurve(tangentCurve, lineACurve, 0.1, 0.1);
            foreach (var intersection in intersectionsWithLineA)
            {
                if (tangentLine.From.DistanceTo(intersection.PointA) < minDistance)
                {
                    minDistance = tangentLine.From.DistanceTo(intersection.PointA);
                    nearestIntersection = intersection.PointA;
                }
            }

            // Find intersections between the line and lineB
            var intersectionsWithLineB = Rhino.Geometry.Intersect.Intersection.CurveCurve(tangentCurve, lineBCurve, 0.1, 0.1);
            foreach (var intersection in intersectionsWithLineB)
            {
                if (tangentLine.From.DistanceTo(intersection.PointA) < minDistance)
                {
                    minDistance = tangentLine.From.DistanceTo(intersection.PointA);
                    nearestIntersection = intersection.PointA;
                }
            }

            return nearestIntersection;
        }


        // Function to choose the split piece lying away from the corner, whichever way its line runs
        private Curve ChooseRelevantSegment(Curve[] segments, Point3d corner)
        {
            // Returns null only when the array is empty.
            Curve relevantSegment = null;
            double maxDistance = -1.0;

            foreach (var segment in segments)
            {
                double distance = segment.PointAtNormalizedLength(0.5).DistanceTo(corner);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    relevantSegment = segment;
                }
            }

            return relevantSegment;
        }


        // ICON!
        protected override Bitmap Icon
        {
            get
            {
                // Get the executing assembly
                var assembly = Assembly.GetExecutingAssembly();

                // Specify the correct resource name
                string resourceName = "TordeTro.Properties.SingleDogBoneZ.png";

                // Read the binary resource from the assembly
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // A null return is allowed; Grasshopper then shows a default icon.
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }

                return null;
            }
        }


        // GUID
        public override Guid ComponentGuid => new Guid("5401f9f7-23c6-458b-8656-f0812232ecb7");




    }



    // COMPONENT FOR SLOTMILLING
    public class SlotMilling : GH_Component
    {
        // Constructor
        public SlotMilling() : base("Slot Milling", "Slot", "Generates slot toolpaths for a given planar curve.", "TordeTro", "Milling") { }

        // Set the exposure level for the component
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // Register input parameters
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Planar Curve", "C", "The planar curve for the slot.", GH_ParamAccess.item);
            // Each pass cuts the whole curve at one depth, then lifts to the retract plane before
            // the next pass.
            pManager.AddNumberParameter("Stepdown", "S", "The distance to step down for each pass.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Depth", "D", "The total depth of the slot.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Retract Height", "RH", "The height to retract to between drilling operations.", GH_ParamAccess.item, 5.0);
            pManager.AddBooleanParameter("Alternate", "Alt", "Bool determines whether each pass alternates or returns to cut in single direction", GH_ParamAccess.item, true);
        }

        // Register output parameters
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "T", "The generated slot toolpaths.", GH_ParamAccess.list);
        }

        // Solve the instance (main logic of the component)
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve input data
            Curve planarCurve = null;
            double stepdown = 0.0;
            double depth = 0.0;
            double retractHeight = 0.0;
            bool alternate = true; // Default value to true

            if (!DA.GetData(0, ref planarCurve)) return;
            if (!DA.GetData(1, ref stepdown)) return;
            if (!DA.GetData(2, ref depth)) return;
            if (!DA.GetData(3, ref retractHeight)) return;
            if (!DA.GetData(4, ref alternate)) return;

            // Validate input data
            if (stepdown <= 0 || depth <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepdown and depth must be positive numbers.");
                return;
            }

            // Get the bounding box of the planar curve
            BoundingBox bbox = planarCurve.GetBoundingBox(true);
            double zTop = bbox.Max.Z;
            // Depths and the retract plane are measured from the highest Z of the curve's tight
            // bounding box, not from its start point.
            double retractZ = zTop + retractHeight;

            // Generate slot toolpath
            List<Curve> toolpaths = new List<Curve>();
            double currentDepth = 0.0;
            Point3d lastPoint = new Point3d(planarCurve.PointAtStart.X, planarCurve.PointAtStart.Y, retractZ);

            while (currentDepth < depth)
            {
                currentDepth += stepdown;
                // The last pass is clamped so the total depth is never exceeded; for example depth
                // 5 with stepdown 2 gives passes at 2, 4 and 5.
                if (currentDepth > depth) currentDepth = depth;

                double currentZ = zTop - currentDepth;

                // Approach from above
                Point3d approachFrom = lastPoint;
                // The first approach drops straight down from the retract height above the start
                // point; later approaches start from wherever the previous move ended.
                Point3d approachTo = new Point3d(planarCurve.PointAtStart.X, planarCurve.PointAtStart.Y, currentZ);
                Line approach = new Line(approachFrom, approachTo);
                toolpaths.Add(approach.ToNurbsCurve());

                // Milling path
                Curve millingPath = planarCurve.DuplicateCurve();
                // The curve is moved down by the pass depth, which keeps its own Z variation.
                millingPath.Translate(0, 0, currentZ - zTop);
                toolpaths.Add(millingPath);

                // Retract after pass
                Point3d retractFrom = new Point3d(millingPath.PointAtEnd.X, millingPath.PointAtEnd.Y, currentZ);
                Point3d retractTo = new Point3d(retractFrom.X, retractFrom.Y, retractZ);
                Line retract = new Line(retractFrom, retractTo);
                toolpaths.Add(retract.ToNurbsCurve());

                lastPoint = retractTo;

                // Move back to the start if not in the last pass and alternate the cutting direction
                if (!alternate && currentDepth < depth)
                {
                    Point3d returnFrom = new Point3d(millingPath.PointAtStart.X, millingPath.PointAtStart.Y, retractZ);
                    Line returnPath = new Line(retractTo, returnFrom);
                    toolpaths.Add(returnPath.ToNurbsCurve());
                    lastPoint = returnFrom;
                }

                // Reverse the planarCurve for alternate pass direction
                if (alternate)
                {
                    // This reverses the input curve in place, so every later pass and approach
                    // starts from the opposite end.
                    planarCurve.Reverse();
                }
            }

            // Output the generated toolpath
            DA.SetDataList(0, toolpaths);
        }



        // Set  the icon for the component
        protected override Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Specify the name of your embedded resource
                string resourceName = "TordeTro.Properties.SlotMilling.png";

                // Read the resource from the current assembly
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }

                return null; // Return null if the resource was not found
            }
        }

        // GUID

        public override Guid ComponentGuid => new Guid("ff562c40-32b3-4a99-bacb-3861fc9ad2d3");
    }


}
