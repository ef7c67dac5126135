/*
 * Grasshopper component that turns curves into drag knife toolpaths. Each curve is subdivided into
 * a fine polyline, and each vertex is moved forward along its unit tangent by the blade offset.
 * Where the tangent turns between neighbouring vertices by more than the angle tolerance, the
 * current run is closed and a swivel arc from CreateSwivelArc is emitted at that vertex. The
 * output list therefore alternates polyline runs and arcs, in the order they occur along each
 * curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.TordeTro
{
    public class DragKnife : GH_Component
    {
        public DragKnife()
          : base("Drag Knife Toolpath", "Drag Path",
              "Generates toolpaths for drag knife cutting, accounting for blade offset.",
              "TordeTro", "Drag Knife")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Input Curves", "C", "Curves to generate toolpaths for", GH_ParamAccess.list);
            pManager.AddNumberParameter("Blade Offset", "Bl", "Radius of the tool's rotational center from the cutting tip", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle Tolerance", "T", "Tolerance in degrees for creating swivel arcs", GH_ParamAccess.item, 10.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpaths", "TP", "Generated toolpaths for the drag knife", GH_ParamAccess.list);
        }

        /// <summary>
        /// The blade offset has no default, so leaving it unconnected makes GetData fail and stops
        /// the solve with no output.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> inputCurves = new List<Curve>();
            double toolRadius = 0;
            double angleTolerance = 0;

            if (!DA.GetDataList(0, inputCurves)) return;
            if (!DA.GetData(1, ref toolRadius)) return;
            if (!DA.GetData(2, ref angleTolerance)) return;

            List<Curve> toolpaths = GenerateDragKnifeToolpaths(inputCurves, toolRadius, angleTolerance);
            DA.SetDataList(0, toolpaths);
        }

        private List<Curve> GenerateDragKnifeToolpaths(List<Curve> inputCurves, double toolRadius, double angleTolerance)
        {
            var toolpaths = new List<Curve>();
            // Turn angles are compared in radians, so the default 10 degrees becomes about 0.1745.
            double angleToleranceRadians = RhinoMath.ToRadians(angleTolerance);

            foreach (var curve in inputCurves)
            {
                // Subdivide the input curve into a polyline with a fine resolution
                PolylineCurve subdividedCurve = curve.ToPolyline(0.01, 0.1, 0.01, 0.1);

                Polyline curvePolyline = subdividedCurve.ToPolyline();

                Polyline toolpath = new Polyline();
                Vector3d[] tangents = new Vector3d[curvePolyline.Count];

                // Each tangent is taken at parameter i, which on a polyline is vertex i. It is
                // unitized so that scaling by toolRadius moves exactly the blade offset.
                for (int i = 0; i < curvePolyline.Count; i++)
                {
                    tangents[i] = curvePolyline.TangentAt(i);
                    tangents[i].Unitize();
                }

                Point3d vertex = curvePolyline[0];
                // For example, vertex (0,0,0) with tangent (1,0,0) and offset 0.25 starts the run
                // at (0.25,0,0).
                Point3d offsetPoint = vertex + tangents[0] * toolRadius;
                toolpath.Add(offsetPoint);

                for (int i = 0; i < curvePolyline.Count - 1; i++)
                {
                    vertex = curvePolyline[i];
                    offsetPoint = vertex + tangents[i] * toolRadius;

                    if (i < curvePolyline.Count - 1)
                    {
                        double angle = Vector3d.VectorAngle(tangents[i], tangents[i + 1]);

                        if (angle > Math.PI)
                        {
                            tangents[i + 1].Reverse();
                        }

                        // With a 10 degree tolerance, a 90 degree corner (1.571 > 0.175 rad)
                        // closes the run, adds an arc, and restarts at the vertex shifted along
                        // the next tangent, while a 5 degree bend only extends the run.
                        if (angle > angleToleranceRadians)
                        {
                            // A run holding only its start point is dropped, since a one-point
                            // polyline is not a curve.
                            if (toolpath.Count > 1)
                            {
                                toolpaths.Add(toolpath.ToPolylineCurve());
                            }
                            toolpath = new Polyline();

                            toolpaths.Add(CreateSwivelArc(vertex, tangents[i], tangents[i + 1], toolRadius).ToNurbsCurve());
                            toolpath.Add(vertex + tangents[i + 1] * toolRadius);
                        }
                        else
                        {
                            toolpath.Add(offsetPoint);
                        }
                    }
                    else
                    {
                        toolpath.Add(offsetPoint);
                    }
                }

                // Whatever run is still open when the vertices end is emitted, and the next curve
                // starts a fresh Polyline.
                if (toolpath.Count > 1)
                {
                    toolpaths.Add(toolpath.ToPolylineCurve());
                }
            }
            return toolpaths;
        }

        /// <summary>
        /// Joins the old tangent's offset point to the new tangent's offset point around the
        /// vertex, in a plane through the vertex with world Z as its normal.
        /// </summary>
        private Curve CreateSwivelArc(Point3d vertex, Vector3d tangent, Vector3d nextTangent, double toolRadius)
        {
            tangent.Unitize();
            nextTangent.Unitize();

            Point3d pt1 = vertex;
            Point3d pt2 = vertex + tangent * toolRadius;
            Point3d pt3 = vertex + nextTangent * toolRadius;

            Plane arcPlane = new Plane(pt1, Vector3d.ZAxis);
            double angle = Vector3d.VectorAngle(tangent, nextTangent, arcPlane);

            Vector3d direction1 = tangent;
            Vector3d direction2 = tangent;
            // Rotating the incoming tangent by +90 and -90 degrees about Z gives two start
            // directions, so the two arcs share their end points but bend opposite ways.
            direction1.Rotate(Math.PI / 2, arcPlane.Normal);
            direction2.Rotate(-Math.PI / 2, arcPlane.Normal);

            Arc arc1 = new Arc(pt2, direction1, pt3);
            Arc arc2 = new Arc(pt2, direction2, pt3);

            // The shorter arc is the one swinging through the smaller turn, and a tie returns
            // arc2.
            if (arc1.Length < arc2.Length)
            {
                return arc1.ToNurbsCurve();
            }
            else
            {
                return arc2.ToNurbsCurve();
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();

                string resourceName = "TordeTro.Properties.DragKnife.png";

                // If no embedded resource has this name, the stream is null and the component
                // shows no icon.
                using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Saved definitions refer to the component by this value, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3f9a7a60-fcf9-4cd9-9bea-75044ca24270");
    }
}
