/*
 * Goal that pushes or pulls two points along the segment joining them toward a rest length,
 * splitting the correction equally between both ends.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    public class Length : GoalObject
    {
        private double restLength;

        public Length(Point3d a, Point3d b, double length)
        {
            PIndex = new int[2] { 0, 1 };
            Move = new Vector3d[2];
            Weighting = new double[2];

            restLength = length;
        }

        public override void Calculate(List<Point3d> p)
        {
            Vector3d vector = (p[PIndex[1]] - p[PIndex[0]]);
            double currentLen = vector.Length;
            // Example: points 4 apart with rest length 2 give a move of 0.5*(1-0.5) = 0.25 of the
            // vector, which is 1 unit, so each end moves 1 inward and they end up 2 apart.
            Vector3d move = 0.5 * (1.0 - restLength / currentLen) * vector;

            Move[0] = move;
            Move[1] = -move;

            Weighting[0] = 1.0;
            Weighting[1] = 1.0;
        }
    }
}
