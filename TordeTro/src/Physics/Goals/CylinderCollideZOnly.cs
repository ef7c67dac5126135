/*
 * Kangaroo goal that builds a capped vertical cylinder with the given radius and height, standing
 * on the particle. It tests the cylinder against each obstacle Brep, nudges the particle upward on
 * the first overlap found, and adds a zero-weight move when the cylinder is clear.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Physics.Goals
{
    /// <summary>
    /// Moves a particle upward (Z+) if its tool cylinder intersects any obstacle.
    /// </summary>
    public class CylinderCollideZOnly : KangarooSolver.GoalObject
    {
        private readonly List<Brep> obstacles;
        private readonly double radius;
        private readonly double height;

        public CylinderCollideZOnly(Point3d basePoint, double r, double h, List<Brep> obs)
        {
            PIndex = new int[1];
            Move = new Vector3d[1];
            Weighting = new double[1];
            radius = r;
            height = h;
            obstacles = obs;
        }

        public override void Calculate(List<Point3d> p)
        {
            var center = p[PIndex[0]];
            var plane = new Plane(center, Vector3d.ZAxis);
            var circle = new Circle(plane, radius);
            var cylCurves = circle.ToNurbsCurve();

            // Each Calculate call rebuilds the cylinder at the particle's current position, with
            // its base on the particle's plane and its top height units above it.
            var cylBrep = Extrusion
                .Create(cylCurves, height, true)
                .ToBrep();

            foreach (var obs in obstacles)
            {
                // The first overlapping obstacle ends the search. The lift is a tenth of the
                // height at weight 1, so a height of 40 raises the particle 4 units per solver
                // step.
                var xs = Brep.CreateBooleanIntersection(obs, cylBrep, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (xs is not null && xs.Length > 0)
                {
                    Move[0] = new Vector3d(0, 0, height * 0.1);
                    Weighting[0] = 1.0;
                    return;
                }
            }

            // With zero weight the goal exerts no pull while the cylinder is clear.
            Move[0] = Vector3d.Zero;
            Weighting[0] = 0.0;
        }
    }
}
