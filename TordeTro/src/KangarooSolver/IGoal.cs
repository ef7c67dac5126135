using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver
{
    /// <summary>
    /// A goal the solver steps: after Calculate, Move[i] weighted by Weighting[i] is added to the
    /// point at PIndex[i].
    /// </summary>
    public interface IGoal
    {
        int[] PIndex { get; set; }
        Vector3d[] Move { get; }
        double[] Weighting { get; }
        void Calculate(List<Point3d> p);
    }
}
