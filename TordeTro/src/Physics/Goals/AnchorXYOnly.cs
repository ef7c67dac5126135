/*
 * Kangaroo goal that drags one particle toward a fixed point in plan only. Calculate sends the XY
 * offset as the move and the given strength as its weight.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro.Physics.Goals
{
    /// <summary>
    /// Pulls a single particle toward a target point while ignoring the Z‐axis.
    /// </summary>
    public class AnchorXYOnly : KangarooSolver.GoalObject
    {
        private readonly Point3d target;
        private readonly double strength;

        public AnchorXYOnly(Point3d pt, double strength)
        {
            PIndex = new int[1];
            Move = new Vector3d[1];
            Weighting = new double[1];
            target = pt;
            this.strength = strength;
        }

        public override void Calculate(List<Point3d> p)
        {
            var transform = target - p[PIndex[0]];
            // Dropping Z leaves height to other goals. Example: target (5,0,0) and particle
            // (2,1,7) give the move (3,-1,0).
            transform.Z = 0.0;
            Move[0] = transform;
            Weighting[0] = strength;
        }
    }
}
