/*
 * Goal that pulls one point toward a fixed target, with a move equal to the full vector from the
 * point to the target and weighted by the strength.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    public class Anchor : GoalObject
    {
        private Point3d target;
        private double strength;

        public Anchor(Point3d pt, double s = 1.0)
        {
            PIndex = new int[1] { 0 };
            Move = new Vector3d[1];
            Weighting = new double[1];

            target = pt;
            strength = s;

        }

        public override void Calculate(List<Point3d> p)
        {
            // Example: a point at (0,0,0) with target (2,0,0) and strength 0.5 gives move (2,0,0),
            // and Solver shifts the point by (1,0,0).
            Vector3d move = target - p[PIndex[0]];
            Move[0] = move;
            Weighting[0] = strength;
        }
    }
}
