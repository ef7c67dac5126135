using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    // Moves only in Z direction to avoid surfaces
    public class SphereCollideZOnly : SphereCollide
    {
        /// <summary>
        /// The constructor point is unused, as in the base class.
        /// </summary>
        public SphereCollideZOnly(Point3d pt, double r, List<Brep> obs)
            : base(pt, r, obs) { }

        public override void Calculate(List<Point3d> p)
        {
            // The XY position stays fixed, so the tool can only lift over obstacles.
            CalculateZOnly(p);
        }
    }
}
