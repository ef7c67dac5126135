// TordeTro compute pipeline
//Surfacer component
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TordeTro
{
    /// <summary>
    /// Builds flat facing passes over the XY bounding box of a boundary curve: one set of vertical
    /// lines stepping left from the right edge, then one set of horizontal lines stepping down from
    /// the top edge, all dropped by the surfacing depth and lengthened past the box.
    /// </summary>
    public class Surfacer : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public Surfacer()
            : base("Surfacer", "Surf", "Creates surfacing toolpaths from a boundary curve", "TordeTro", "Milling") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Boundary", "B", "Input Curve for surfacing", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tool Diameter", "TD", "Diameter of the surfacing tool", GH_ParamAccess.item);
            // The 0.5 default applies only when nothing is connected. SolveInstance does not clamp
            // this value, so values above 1.0 are used as given.
            pManager.AddNumberParameter("Stepover", "SO", "Stepover percentage (0.1 - 1.0)", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Surfacing Depth", "SD", "Depth of material removal", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Surfacing Toolpaths", "TP", "Individual surfacing toolpaths", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P", "Start and end points of each toolpath", GH_ParamAccess.list);
            pManager.AddCurveParameter("Polyline", "PL", "Polyline connecting all toolpaths", GH_ParamAccess.item);
            pManager.AddCurveParameter("Filleted Toolpaths", "FT", "Toolpaths with filleted corners", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve inputCurve = null;
            double toolDiameter = 0.0;
            double stepover = 0.5;
            double surfacingDepth = 0.0;

            // Any missing input ends the solve quietly, with no runtime message and no outputs
            // set.
            if (!DA.GetData(0, ref inputCurve) || inputCurve == null) return;
            if (!DA.GetData(1, ref toolDiameter)) return;
            if (!DA.GetData(2, ref stepover)) return;
            if (!DA.GetData(3, ref surfacingDepth)) return;

            if (toolDiameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Tool diameter must be greater than 0.");
                return;
            }

            // Example: tool diameter 6 and stepover 0.5 give a 3-unit spacing between neighbouring
            // passes.
            double radialStep = toolDiameter * stepover;

            if (radialStep <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Stepover must be greater than 0.");
                return;
            }

            // Each pass is lengthened by this amount at both ends so the tool clears the box
            // edges; 6 gives 4.5.
            double extension = toolDiameter * 0.75;
            List<Curve> toolpaths = new List<Curve>();
            Transform translation = Transform.Translation(0, 0, -surfacingDepth);
            // Indices 0 to 3 of GetCorners are the bottom face: 0 = (minX,minY), 1 = (maxX,minY),
            // 2 = (maxX,maxY), 3 = (minX,maxY). Only these four are used.
            BoundingBox boundingBox = inputCurve.GetBoundingBox(Plane.WorldXY);
            List<Point3d> corners = new List<Point3d>(boundingBox.GetCorners());

            Line lineA = new Line(corners[0], corners[1]);
            // lineB is the top edge, running from minX to maxX at maxY.
            Line lineB = new Line(corners[3], corners[2]);
            Line segmentA = new Line(corners[3], corners[0]);
            // segmentB is the right edge, running from maxY down to minY at maxX.
            Line segmentB = new Line(corners[2], corners[1]);

            double height = Math.Abs(corners[0].Y - corners[3].Y);
            // Floor drops the leftover strip. Example: height 10 and step 3 give 3 shifted lines
            // at offsets 3, 6 and 9, plus the unshifted edge. The last line stays 1 unit short of
            // the far edge.
            double numStepsHeight = Math.Floor(height / radialStep);
            double width = Math.Abs(corners[1].X - corners[0].X);
            double numStepsWidth = Math.Floor(width / radialStep);

            Point3d lastPointA = corners[1];
            List<Line> linesDirectionA = new List<Line>();
            // Line is a struct, so this copy is lowered while segmentB keeps its original Z. The
            // shifted copies in the loop below depend on that, since they are each lowered only
            // once.
            Line prepLine = segmentB;
            prepLine.Transform(translation);
            linesDirectionA.Add(prepLine);
            Vector3d widthStep = new Vector3d(-radialStep, 0, 0);

            // The loop runs from 1 because index 0 is the unshifted right edge added above. Each
            // copy is shifted by i steps in −X and then lowered.
            for (int i = 1; i <= numStepsWidth; i++)
            {
                Transform shift = Transform.Translation(widthStep * i);
                Line newLine = new Line(segmentB.From, segmentB.To);
                newLine.Transform(shift);
                newLine.Transform(translation);
                linesDirectionA.Add(newLine);
            }

            Point3d lastPointB = corners[1];
            List<Line> linesDirectionB = new List<Line>();
            Line prepLineB = lineB;
            prepLineB.Transform(translation);
            linesDirectionB.Add(prepLineB);
            Vector3d heightStep = new Vector3d(0, -radialStep, 0);

            // The horizontal passes step in −Y from the top edge, with the same counting as the
            // vertical passes.
            for (int i = 1; i <= numStepsHeight; i++)
            {
                Transform shift = Transform.Translation(heightStep * i);
                Line newLine = new Line(lineB.From, lineB.To);
                newLine.Transform(shift);
                newLine.Transform(translation);
                linesDirectionB.Add(newLine);
            }

            // Reversing every odd-indexed line turns each set into a zigzag, so each pass starts
            // on the side where the previous one ended.
            FlipAlternatingLines(linesDirectionA);
            FlipAlternatingLines(linesDirectionB);

            bool isDirectionAEven = linesDirectionA.Count % 2 == 0;
            bool isDirectionBEven = linesDirectionB.Count % 2 == 0;

            // With an odd count of vertical passes, the last one runs downward and ends near minY.
            // Reversing the horizontal list then puts the lowest horizontal line first.
            if (!isDirectionAEven) linesDirectionB.Reverse();
            // With an even count of horizontal lines, every horizontal line is reversed, which
            // keeps the zigzag but flips which end each line starts from.
            if (linesDirectionB.Count % 2 == 0)
            {
                for (int i = 0; i < linesDirectionB.Count; i++)
                {
                    Line currentLine = linesDirectionB[i];
                    linesDirectionB[i] = new Line(currentLine.To, currentLine.From);
                }
            }

            // Toolpaths hold all vertical passes, then all horizontal passes, in cutting order.
            // The point and polyline outputs rely on that order.
            foreach (Line line in linesDirectionA)
            {
                Line extendedLine = ExtendLine(line, extension);
                toolpaths.Add(extendedLine.ToNurbsCurve());
            }

            foreach (Line line in linesDirectionB)
            {
                Line extendedLine = ExtendLine(line, extension);
                toolpaths.Add(extendedLine.ToNurbsCurve());
            }

            List<Point3d> toolpathPoints = new List<Point3d>();
            List<Point3d> pointsForPolyline = new List<Point3d>();

            foreach (Curve toolpath in toolpaths)
            {
                Point3d start = toolpath.PointAtStart;
                Point3d end = toolpath.PointAtEnd;
                toolpathPoints.Add(start);
                toolpathPoints.Add(end);

                // A start point is skipped only when it exactly equals the previous end. Otherwise
                // it is added, so the polyline gets a linking segment between consecutive passes.
                if (pointsForPolyline.Count == 0 || pointsForPolyline.Last() != start)
                {
                    pointsForPolyline.Add(start);
                }

                pointsForPolyline.Add(end);
            }

            Polyline polyline = new Polyline(pointsForPolyline);
            Curve polylineCurve = polyline.ToNurbsCurve();

            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            double angleTolerance = RhinoDoc.ActiveDoc.ModelAngleToleranceRadians;
            // A fillet radius of half the pass spacing keeps the rounded link between two
            // neighbouring passes within that spacing.
            double fillet = radialStep / 2;

            // If filleting fails, the other three outputs are still set, and a remark is raised
            // instead of a warning.
            Curve filletedCurve = Curve.CreateFilletCornersCurve(polylineCurve, fillet, tolerance, angleTolerance);

            DA.SetDataList(0, toolpaths);
            DA.SetDataList(1, toolpathPoints);
            DA.SetData(2, polyline);
            if (filletedCurve != null)
            {
                DA.SetData(3, filletedCurve);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Failed to create filleted curve.");
            }
        }

        private void FlipAlternatingLines(List<Line> lines)
        {
            for (int i = 1; i < lines.Count; i += 2)
            {
                lines[i] = new Line(lines[i].To, lines[i].From);
            }
        }

        /// <summary>
        /// Each end is pushed out along the line's unit direction. Example: (0,0)–(10,0) with
        /// length 1.5 becomes (−1.5,0)–(11.5,0).
        /// </summary>
        private Line ExtendLine(Line line, double length)
        {
            Vector3d startDirection = line.Direction;
            startDirection.Unitize();
            Point3d startPoint = line.From - (startDirection * length);

            Vector3d endDirection = line.Direction;
            endDirection.Unitize();
            Point3d endPoint = line.To + (endDirection * length);

            return new Line(startPoint, endPoint);
        }

        /// <summary>
        /// Returns null when the embedded resource is not found.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.Surfacer.png";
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

        public override Guid ComponentGuid => new Guid("9194f8fd-9b91-4196-8b4d-5767639ac36b");
    }
}
