/*
 * Runs a simple projection loop. Init copies the start points into the solver's own list. Each
 * Step first lets every goal calculate from the same positions, then adds each goal's weighted
 * moves to the points it indexes.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver
{
    public class Solver
    {
        private List<IGoal> goals;
        private List<Point3d> positions;

        public void Init(List<IGoal> g, List<Point3d> initialPoints)
        {
            goals = g;
            positions = new List<Point3d>(initialPoints);
        }

        public void Step()
        {
            // Apply all goal calculations
            foreach (var goal in goals)
                goal.Calculate(positions);

            // Apply the computed movements to positions
            foreach (var goal in goals)
            {
                for (int i = 0; i < goal.PIndex.Length; i++)
                {
                    int index = goal.PIndex[i];
                    // Moves from goals that share a point add up rather than being averaged.
                    positions[index] += goal.Move[i] * goal.Weighting[i]; // Apply the weighted goal movement
                }
            }
        }

        public List<Point3d> GetPositions() => positions;
    }
}
