/*
 * Samples each toolpath curve into points, ties them together with Kangaroo goals, and lets the
 * solver move points where the positioned endmill would hit an obstacle. All samples from every
 * curve share one flat list, and each goal refers to points by their index in that list. Each
 * sample gets an anchor goal, consecutive samples on the same curve get a length goal, and
 * colliding samples get a retract goal. After a fixed number of solver steps, RebuildToolpaths
 * splits the solved points back into one polyline per input curve. It finds each curve's share by
 * resampling that curve to get its point count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;
using TordeTro.Physics;
using TordeTro.Physics.Goals;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class KinematicRetract : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        public KinematicRetract()
          : base("Kinematic Retract", "KRetract", "Simulates 3D tool retraction paths using Kangaroo collision logic.", "TordeTro", "Milling") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "C", "Toolpath curves to evaluate", GH_ParamAccess.list);
            p.AddBrepParameter("Obstacles", "O", "Geometry to avoid (fixtures, material, clamps, etc.)", GH_ParamAccess.list);
            p.AddBrepParameter("Endmill Brep", "EM", "Brep representing the endmill geometry to use for collision detection", GH_ParamAccess.item);
            p.AddPointParameter("Endmill Tip Point", "TP", "Point representing the tool tip used to orient the endmill to toolpath points", GH_ParamAccess.item);
            p.AddNumberParameter("Step Distance", "S", "Spacing between sampled toolpath points", GH_ParamAccess.item, 1.0);
            p.AddIntegerParameter("Iterations", "I", "Max Kangaroo solver iterations", GH_ParamAccess.item, 100);
            p.AddBooleanParameter("Run", "R", "Trigger simulation", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Allow XY Adjustment", "XY", "If true, points may deflect in X and Y directions. If false, only Z-axis retraction is allowed.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Attraction Strength", "A", "XY-only attraction strength back to original position", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Adjusted Paths", "AC", "Adjusted toolpaths avoiding obstacles", GH_ParamAccess.list);
            p.AddPointParameter("Simulated Points", "P", "Toolhead positions after solving", GH_ParamAccess.list);
            p.AddGeometryParameter("Debug", "D", "Collision breps and visuals", GH_ParamAccess.list);
        }

        /// <summary>
        /// Every input is required, and a missing value returns with no outputs. Run being false
        /// also returns early, so no sampling, collision testing or solving happens until it is
        /// true.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {

            var rawPaths = new List<Curve>();
            var collisionObjects = new List<Brep>();
            Brep EndmillBrep = null;
            var constraints = new List<KangarooSolver.IGoal>();
            var debug = new List<GeometryBase>();
            var pathPoints = new List<Point3d>();
            double step = 1.0;
            int iterations = 100;
            bool doRun = false;
            bool XYAdjust = false;
            double attraction = 0.0;
            Point3d tipPoint = Point3d.Unset;

            if (!DA.GetDataList(0, rawPaths)) return;
            if (!DA.GetDataList(1, collisionObjects)) return;
            if (!DA.GetData(2, ref EndmillBrep)) return;
            if (!DA.GetData(3, ref tipPoint)) return;
            if (!DA.GetData(4, ref step)) return;
            if (!DA.GetData(5, ref iterations)) return;
            if (!DA.GetData(6, ref doRun) || !doRun) return;
            if (!DA.GetData(7, ref XYAdjust)) return;
            if (!DA.GetData(8, ref attraction)) return;

            // Points from successive curves are appended to the same list, so startIndex is this
            // curve's offset into it. For example, curves of 11 and 6 samples use indices 0 to 10
            // and 11 to 16.
            foreach (var c in rawPaths)
            {
                var samples = SampleCurve(c, step);
                var startIndex = pathPoints.Count;
                for (int i = 0; i < samples.Count; i++)
                {
                    var ptIndex = startIndex + i;
                    pathPoints.Add(samples[i]);
                    constraints.Add(new AnchorXYOnly(samples[i], attraction) { PIndex = new int[] { ptIndex } });

                    // Length goals only link neighbours within one curve, and their rest length is
                    // the sampled spacing. Separate curves stay unconnected in the solver.
                    if (i < samples.Count - 1)
                        constraints.Add(new KangarooSolver.Goals.Length(samples[i], samples[i + 1], samples[i].DistanceTo(samples[i + 1])) { PIndex = new int[] { ptIndex, ptIndex + 1 } });
                }
            }


            var breps = new List<Brep>();
            foreach (var brep in collisionObjects)
            {
                breps.Add(brep);
            }
            var index = -1;
            foreach (var pt in pathPoints)
            {
                // A running index, so a duplicate sample (a closed curve's end matching its
                // start) gets its retract goal on its own index.
                index++;
                if (pt.IsValid)
                {
                    // The translation moves the endmill so that its tip point lands on the sample.
                    // A collision is then tested by a boolean intersection with each obstacle at
                    // the document's absolute tolerance.
                    Transform t = Transform.Translation(pt - tipPoint);
                    Brep toolhead = EndmillBrep.DuplicateBrep();
                    toolhead.Transform(t);
                    foreach (var brep in breps)
                    {
                        var intersection = Brep.CreateBooleanIntersection(toolhead, brep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                        if (intersection != null && intersection.Length > 0)
                        {
                            // The loop breaks after the first obstacle hit. Each colliding sample
                            // therefore gets at most one retract goal, and samples that hit
                            // nothing get none.
                            constraints.Add(new ZRetractGoal(pt, .1, EndmillBrep, tipPoint, breps) { PIndex = new int[] { index } });
                            break;
                        }

                    }
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid point in path points.");
                }
            }


                    var solver = new KangarooSolver.Solver();
            // The goal indices only match because pathPoints is passed here in the same order in
            // which the indices were assigned.
            solver.Init(constraints, pathPoints);

            // The solver runs exactly the requested number of steps, with no convergence check, so
            // the result depends directly on the Iterations input.
            for (int i = 0; i < iterations; i++)
                solver.Step();

            var simulated = solver.GetPositions();
            var adjustablePath = new List<Point3d>();
            for (int i = 0; i < simulated.Count; i++)
            {
                var originalPt = pathPoints[i];
                var updatedPt = simulated[i];

                // With XY adjustment off, only the solved Z is kept and X and Y are restored from
                // the sample. Any sideways movement from the solver is discarded.
                if (!XYAdjust)
                    adjustablePath.Add(new Point3d(originalPt.X, originalPt.Y, updatedPt.Z));
                else
                    adjustablePath.Add(updatedPt); // full XYZ adjust
            }



            var finalPaths = RebuildToolpaths(adjustablePath, step, rawPaths);

            // One moved copy of the endmill is drawn at every final point, not only at the
            // colliding ones.
            for (int i = 0; i < adjustablePath.Count; i++)
            {
                var pt = adjustablePath[i];
                var transform = Transform.Translation(pt - tipPoint);
                Brep toolhead = EndmillBrep.DuplicateBrep();
                toolhead.Transform(transform);
                debug.Add(toolhead);
            }

            DA.SetDataList(0, finalPaths);
            DA.SetDataList(1, adjustablePath);
            DA.SetDataList(2, debug);
        }

        private List<Point3d> SampleCurve(Curve c, double step)
        {
            // For example, a length of 10.5 with step 1 gives 11 steps and i from 0 to 11. The
            // last station at 11 is past the end and is taken at the end, so the end is sampled.
            double length = c.GetLength();
            int steps = (int)Math.Ceiling(length / step);
            var points = new List<Point3d>();
            for (int i = 0; i <= steps; i++)
            {
                if (c.LengthParameter(Math.Min(i * step, length), out var t))
                    points.Add(c.PointAt(t));
            }
            return points;
        }

        /// <summary>
        /// Each curve is sampled again with the same step to get its point count. Then that many
        /// solved points are taken in order from the flat list. This works because SampleCurve
        /// gives the same count for the same curve and step.
        /// </summary>
        private List<Curve> RebuildToolpaths(List<Point3d> points, double step, List<Curve> originalCurves)
        {
            List<Curve> rebuilt = new List<Curve>();
            int startIndex = 0;

            for (int i = 0; i < originalCurves.Count; i++)
            {
                int sampleCount = SampleCurve(originalCurves[i], step).Count;
                var polyline = new Rhino.Geometry.Polyline();
                // The bound check stops a curve's polyline early if the flat list runs out,
                // instead of reading past its end.
                for (int j = 0; j < sampleCount && startIndex + j < points.Count; j++)
                {
                    int idx = startIndex + j;
                    Point3d pt = points[idx];
                    // Coordinates are rounded to two decimals, so 1.236 becomes 1.24 in the
                    // rebuilt paths. The Simulated Points output keeps the unrounded values.
                    polyline.Add(new Point3d(Math.Round(pt.X, 2), Math.Round(pt.Y, 2), Math.Round(pt.Z, 2)));
                }
                startIndex += sampleCount;
                rebuilt.Add(new PolylineCurve(polyline));
            }
            return rebuilt;
        }

        public override Guid ComponentGuid => new Guid("ABCD1234-5678-90AB-CDEF-112233445566");

        protected override Bitmap Icon
        {
            get
            {
                // The icon is read from an embedded resource stream. If no resource has that name,
                // null is returned.
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = "TordeTro.Properties.KRetract24.png";

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                return null;
            }
        }


    }
}
