/*
 * Adjusts toolpaths so that an endmill moved along them clears obstacle geometry, using the
 * Kangaroo solver. It samples each toolpath into points and lays them out in one flat list. Each
 * point gets an anchor goal, and each pair of neighbours gets a length goal. Points where the
 * translated endmill Brep intersects an obstacle also get a retract goal. After a fixed number of
 * solver steps, the points are optionally limited to Z-only motion. They are then split back into
 * one polyline per input curve, and endmill copies are placed at every final point for display.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using KangarooSolver;
using KangarooSolver.Goals;
using TordeTro.Physics.Goals;

namespace TordeTro
{
    public class KinematicRetract : GH_Component
    {

        public KinematicRetract()
            : base("Kinematic Retract",
                   "KRetract",
                   "Simulates 3D tool retraction paths using Kangaroo collision logic.",
                   "TordeTro", "Utilities")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "C", "Toolpath curves to evaluate", GH_ParamAccess.list);
            p.AddBrepParameter("Obstacles", "O", "Geometry to avoid (fixtures, material, clamps, etc.)", GH_ParamAccess.list);
            p.AddBrepParameter("Endmill Brep", "EM", "Brep representing the endmill geometry to use for collision detection", GH_ParamAccess.item);
            p.AddPointParameter("Endmill Tip Point", "TP", "Point representing the tool tip used to orient the endmill to toolpath points",GH_ParamAccess.item);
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

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var toolpaths = new List<Curve>();
            var obstacles = new List<Brep>();
            double step = 1.0;
            int iterations = 100;
            bool run = false;
            bool XYAdjustment = false;
            double attraction = 0.0;

            Brep endmill = null;
            Point3d tipPoint = Point3d.Unset;

            // Every input must be read, and Run must be true, or nothing is computed and the
            // outputs stay empty.
            if (!DA.GetDataList(0, toolpaths)) return;
            if (!DA.GetDataList(1, obstacles)) return;
            if (!DA.GetData(2, ref endmill)) return;
            if (!DA.GetData(3, ref tipPoint)) return;
            if (!DA.GetData(4, ref step)) return;
            if (!DA.GetData(5, ref iterations)) return;
            if (!DA.GetData(6, ref run) || !run) return;
            if (!DA.GetData(7, ref XYAdjustment)) return;
            if (!DA.GetData(8, ref attraction)) return;

            var goals = new List<IGoal>();
            var debug = new List<GeometryBase>();
            var allOriginalPoints = new List<Point3d>();

            // Extract path points
            foreach (var curve in toolpaths)
            {
                var pts = SampleCurve(curve, step);
                // startIdx is this curve's offset into the shared flat list; goal PIndex values
                // refer to positions in that list.
                int startIdx = allOriginalPoints.Count;

                for (int i = 0; i < pts.Count; i++)
                {
                    int absIndex = startIdx + i;
                    allOriginalPoints.Add(pts[i]);
                    // Each point gets an anchor goal with the user's attraction strength.
                    goals.Add(new AnchorXYOnly(pts[i], attraction) { PIndex = new[] { absIndex } });

                    // A Length goal holds each pair of neighbours at their sampled spacing. No
                    // goal links the last point of one curve to the first point of the next.
                    if (i < pts.Count - 1)
                        goals.Add(new Length(pts[i], pts[i + 1], pts[i].DistanceTo(pts[i + 1])) { PIndex = new[] { absIndex, absIndex + 1 } });
                }
            }

            // This is a new list holding the same obstacle Breps, which is passed to each retract
            // goal.
            var copiedObstacles = new List<Brep>();
            foreach (var obs in obstacles)
                copiedObstacles.Add(obs);

            int index = -1;
            foreach (var pt in allOriginalPoints)
            {
                // The index is incremented before the validity check, so skipped points still keep
                // their position in the flat list.
                index++;

                if (!pt.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid point in path points.");
                    continue;
                }
                // The endmill is moved so that its tip point lands on the sample point.
                var xform = Transform.Translation(pt - tipPoint);
                var dupEndmill = endmill.DuplicateBrep();
                dupEndmill.Transform(xform);

                foreach (var obs in copiedObstacles)
                {
                    // Any non-empty boolean intersection with an obstacle counts as a collision.
                    // The first hit adds a single retract goal for this point and stops checking
                    // the other obstacles.
                    var intersects = Brep.CreateBooleanIntersection(dupEndmill, obs, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                    if (intersects != null && intersects.Length > 0)
                    {
                        goals.Add(new ZRetractGoal(pt, 0.1, endmill, tipPoint, copiedObstacles) { PIndex = new[] { index } });
                        break;
                    }
                }
            }

            var solver = new Solver();
            // The solver positions are initialised from the same flat list, so solved index i
            // matches original index i.
            solver.Init(goals, allOriginalPoints);
            for (int i = 0; i < iterations; i++)
                solver.Step();

            var updatedPts = solver.GetPositions();

            // Apply XY adjustment control
            var filteredPts = new List<Point3d>();
            for (int i = 0; i < updatedPts.Count; i++)
            {
                var orig = allOriginalPoints[i];
                var solved = updatedPts[i];

                // With XY adjustment off, the solved Z is combined with the original X and Y, so
                // points can only move vertically.
                if (!XYAdjustment)
                    filteredPts.Add(new Point3d(orig.X, orig.Y, solved.Z));
                else
                    filteredPts.Add(solved);
            }

            // Rebuild toolpaths from updated points
            var adjustedPaths = RebuildToolpaths(filteredPts, step, toolpaths);

            for (int i = 0; i < filteredPts.Count; i++)
            {
                var pt = filteredPts[i];
                // The endmill is placed at each final position, which shows the tool after
                // retraction.
                var xform = Transform.Translation(pt - tipPoint);
                var dupEndmill = endmill.DuplicateBrep();
                dupEndmill.Transform(xform);
                debug.Add(dupEndmill);
            }

            DA.SetDataList(0, adjustedPaths);
            DA.SetDataList(1, filteredPts);
            DA.SetDataList(2, debug);
        }

        private List<Point3d> SampleCurve(Curve c, double step)
        {
            // e.g. length 10.5 with step 1 gives 11 divisions and 12 candidate points;
            // the last length, past the end, is taken at the end.
            double length = c.GetLength();
            int divisions = (int)Math.Ceiling(length / step);
            var pts = new List<Point3d>();

            for (int i = 0; i <= divisions; i++)
            {
                // Clamping to the total length makes the last sample fall exactly at the curve's
                // end. A failed length-to-parameter lookup skips that sample.
                if (c.LengthParameter(Math.Min(i * step, length), out double t))
                    pts.Add(c.PointAt(t));
            }

            return pts;
        }

        private List<Curve> RebuildToolpaths(List<Point3d> points, double step, List<Curve> originalCurves)
        {
            // Break the flattened points back into their respective toolpaths
            int offset = 0;
            var adjustedCurves = new List<Curve>();

            for (int i = 0; i < originalCurves.Count; i++)
            {
                // Resampling with the same step gives the same count that SolveInstance produced
                // for this curve.
                int pointsPerToolpath = SampleCurve(originalCurves[i], step).Count;
                var subPoints = new Polyline();
                for (int j = 0; j < pointsPerToolpath; j++)
                {
                    int pointIndex = offset + j;
                    var pt = points[pointIndex];
                    // Round the coordinates of the point to 2 decimal places
                    subPoints.Add(new Point3d(Math.Round(pt.X, 2), Math.Round(pt.Y, 2), Math.Round(pt.Z, 2)));
                }
                offset += pointsPerToolpath;
                // offset now points at the first point of the next curve in the flat list.
                adjustedCurves.Add(new PolylineCurve(subPoints));
            }

            return adjustedCurves;
        }

        public override Guid ComponentGuid => new Guid("ABCD1234-5678-90AB-CDEF-112233445566");

        protected override Bitmap Icon => null;
    }
}
