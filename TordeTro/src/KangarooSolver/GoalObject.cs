using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver
{
    /// <summary>
    /// Base for solver goals. PIndex, Move and Weighting are read in parallel by index, so a
    /// subclass must size all three alike before the solver steps.
    /// </summary>
    public abstract class GoalObject : IGoal
    {
        // This corresponds to which points in the list are targeted by this goal
        public int[] PIndex { get; set; }

        // The movement each targeted point should perform as a result of this goal calculation.
        // Zero length vectors indicate no movement is needed or alteration of that value
        public Vector3d[] Move { get; protected set; }

        // weighting values for the movement vectors of each goal
        public double[] Weighting { get; protected set; }

        // Calculates each goal, expects a list of location points
        public abstract void Calculate(List<Point3d> p);
    }
}
