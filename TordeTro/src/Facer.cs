using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino;

namespace TordeTro
{
    public class Facer : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public Facer()
          : base("Facer", "Face", "Generates facing toolpath to clear top of modeling area", "TordeTro", "Milling")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Boundary", "B", "Input Curve for surfacing", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "TD", "Diameter of the surfacing tool", GH_ParamAccess.item);
            pManager.AddNumberParameter("Stepover", "SO", "Stepover percentage (0.1 - 1.0)", GH_ParamAccess.item, 0.5);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Filleted Toolpath", "FTP", "Toolpath with filleted corners", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve inputCurve = null;
            double toolDiameter = 0.0;
            double stepover = 0.5;

            if (!DA.GetData(0, ref inputCurve) || inputCurve == null) return;
            if (!DA.GetData(1, ref toolDiameter)) return;
            if (!DA.GetData(2, ref stepover)) return;

            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool diameter must be greater than 0.");
                return;
            }

            // Both limits are inclusive.
            if (stepover < 0.1 || stepover > 1.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stepover must be between 0.1 and 1.");
                return;
            }

            // Tool 6 with stepover 0.5 places passes 3 apart.
            double StepDistance = toolDiameter * stepover;
            // This is the overrun past each boundary crossing. Tool 6 gives 4.5 at each end.
            double maxSpeedTimesFeedRate = toolDiameter * 0.75;

            var toolpath = new List<Curve>();

            // Get the bounding box of the input curve
            BoundingBox boundingBox = inputCurve.GetBoundingBox(Plane.WorldXY);
            // GetCorners lists the bottom four as (minX,minY), (maxX,minY), (maxX,maxY),
            // (minX,maxY). So corners[2] to corners[1] is the right edge at max X, running from
            // max Y down to min Y at the lowest Z.
            List<Point3d> corners = new List<Point3d>(boundingBox.GetCorners());

            // Start with the surfacing line along the edge of the bounding box
            Line surfacingLine = new Line(corners[3], corners[0]);
            Line extendedLine = new Line(corners[2], corners[1]);
            double boundingBoxWidth = Math.Abs(corners[1].X - corners[0].X);

            // Width 20 and step 3 give 6 copies, at max X minus 3 through minus 18, plus the edge
            // line: 7 lines in all. The strip narrower than one step at min X gets no line.
            double numOfLines = Math.Floor(boundingBoxWidth / StepDistance);

            Point3d extendLine = corners[1];
            List<Line> lines = new List<Line>();
            lines.Add(extendedLine);
            Vector3d translationVector = new Vector3d(-StepDistance, 0, 0);

            for (int i = 1; i <= numOfLines; i++)
            {
                Transform transform = Transform.Translation(translationVector * i);
                Line extendedLineTranslated = new Line(extendedLine.From, extendedLine.To);
                extendedLineTranslated.Transform(transform);
                lines.Add(extendedLineTranslated);
            }

            List<Curve> intersections = new List<Curve>();

            // Loop through each line in lines and find the intersection points
            for (int i = 0; i < lines.Count; i++)
            {
                // Only point events count. Lines with fewer than two crossings are dropped, so
                // there may be fewer passes than lines. With more than two crossings, the pass
                // spans the lowest to the highest Y, across any notch.
                Line currentLine = lines[i];
                var curveIntersections = Intersection.CurveLine(inputCurve, currentLine, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

                // Extract the intersection points
                List<Point3d> intersectionPoints = curveIntersections
                    .Where(e => e.IsPoint)
                    .Select(e => e.PointA)
                    .ToList();

                // If there are at least two intersection points, create a new line between them
                if (intersectionPoints.Count >= 2)
                {
                    // Assuming there are exactly two intersection points, we will take them
                    Point3d point1 = intersectionPoints.OrderBy(p => p.Y).First(); // Take the bottom-most point
                    Point3d point2 = intersectionPoints.OrderBy(p => p.Y).Last(); // Take the top-most point

                    Line newLine = new Line(point1, point2);
                    intersections.Add(newLine.ToNurbsCurve());
                }
            }

            // Invert lines where i is odd
            for (int i = 1; i < intersections.Count; i += 2)
            {
                // Every pass runs from low to high Y, so reversing the odd ones gives a
                // back-and-forth order.
                Curve crv = intersections[i];
                if (crv.IsLinear())
                {
                    Point3d start = crv.PointAtStart;
                    Point3d end = crv.PointAtEnd;
                    Line invertedLine = new Line(end, start);
                    intersections[i] = invertedLine.ToNurbsCurve();
                }
            }

            List<Curve> extendedLines = new List<Curve>();

            foreach (Curve segment in intersections)
            {
                Point3d start = segment.PointAtStart;
                Point3d end = segment.PointAtEnd;

                // Extend each line
                Line originalLine = new Line(start, end);
                // Extending both ends carries the tool fully past the boundary.
                Line extendedSegment = ExtendLine(originalLine, maxSpeedTimesFeedRate);

                extendedLines.Add(extendedSegment.ToNurbsCurve());
            }

            // Connect the ends of the lines with a shared plane connection at Y max
            for (int i = 0; i < extendedLines.Count - 1; i++)
            {
                // Get the current and next line segments
                Curve currentCurve = extendedLines[i];
                Curve nextCurve = extendedLines[i + 1];

                // Ensure both curves are linear lines.
                if (currentCurve.IsLinear() && nextCurve.IsLinear())
                {
                    // Consecutive passes meet on the same side. An up pass and the next down pass
                    // share the top, and a down pass and the next up pass share the bottom. Both
                    // meeting ends take the outer Y of the two: the higher at the top, the lower
                    // at the bottom.
                    Line currentLine = new Line(currentCurve.PointAtStart, currentCurve.PointAtEnd);
                    Line nextLine = new Line(nextCurve.PointAtStart, nextCurve.PointAtEnd);

                    // Find the outer Y coordinate between the current and next line segments
                    double maxY = currentLine.To.Y > currentLine.From.Y ? Math.Max(currentLine.To.Y, nextLine.From.Y) : Math.Min(currentLine.To.Y, nextLine.From.Y);

                    // Create new points at the same X but maxY, keeping the original Z
                    Point3d newPoint1 = new Point3d(currentLine.To.X, maxY, currentLine.To.Z);
                    Point3d newPoint2 = new Point3d(nextLine.From.X, maxY, nextLine.From.Z);

                    // Update the lines with the new points
                    Line updatedCurrentLine = new Line(currentLine.From, newPoint1);
                    Line updatedNextLine = new Line(newPoint2, nextLine.To);
                    
                    // Replace the old lines with the updated ones and overwrite the line at maxY
                    extendedLines[i] = updatedCurrentLine.ToNurbsCurve();
                    // Step i rewrites the start of pass i+1, and step i+1 reads that start back
                    // when it rewrites the end, so both changes are kept.
                    extendedLines[i + 1] = updatedNextLine.ToNurbsCurve();
                }
            }

            // Combine extended segments into a single polyline without duplicating shared points
            List<Point3d> uniquePoints = new List<Point3d>();
            List<Point3d> finalPoints = new List<Point3d>();

            // Contains compares exact coordinates. Successive passes end and start at different X,
            // so each pair is joined by a link one step long.
            for (int i = 0; i < extendedLines.Count; i++)
            {
                Curve curve = extendedLines[i];
                Point3d startPoint = curve.PointAtStart;
                Point3d endPoint = curve.PointAtEnd;

                // Add the start point of the curve unless it is already present
                if (!uniquePoints.Contains(startPoint))
                {
                    uniquePoints.Add(startPoint);
                }

                // Add the end point of the curve
                uniquePoints.Add(endPoint);
            }

            Polyline finalPolyline = new Polyline(uniquePoints);
            Curve finalPolylineCurve = finalPolyline.ToNurbsCurve();

            // Define the tolerance for the fillet operation
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            // Perform the fillet operation
            double radius = StepDistance / 2.0;
            // Half the step makes the two corner fillets on each link meet in a half circle. A
            // step of 3 gives a radius of 1.5.
            double filletRadius = radius;
            Curve filletedCurve = Curve.CreateFilletCornersCurve(
                finalPolylineCurve,
                filletRadius,
                tolerance,
                RhinoDoc.ActiveDoc.ModelAngleToleranceRadians
            );

            // If the fillet fails, the output is left empty.
            if (filletedCurve != null)
            {
                DA.SetData(0, filletedCurve);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to create filleted curve.");
            }
        }

        /// <summary>
        /// Lengthens a line by the given length at each end, along its direction. A line 10 long
        /// with length 4.5 becomes 19 long.
        /// </summary>
        private Line ExtendLine(Line line, double length)
        {
            // Create new start and end points by extending the line
            Vector3d directionFrom = line.Direction;
            directionFrom.Unitize();
            Point3d newFromPoint = line.From - directionFrom * length;

            Vector3d directionTo = line.Direction;
            directionTo.Unitize();
            Point3d newToPoint = line.To + directionTo * length;

            return new Line(newFromPoint, newToPoint);
        }



        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.Facing.png";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                return null;
            }
        }
        public override Guid ComponentGuid => new Guid("91ef8d7e-c695-44a2-ac8a-a20161b80448");
    }

}
