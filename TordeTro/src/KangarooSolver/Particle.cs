/*
 * Plain mutable point mass holding a position, a velocity that starts at zero, and a mass that
 * defaults to one.
 */
using Rhino.Geometry;

namespace KangarooSolver
{
    public class Particle
    {
        public Point3d Position;
        public Vector3d Velocity;
        public double Mass;

        public Particle(Point3d pos, double mass = 1.0)
        {
            Position = pos;
            Velocity = Vector3d.Zero;
            Mass = mass;
        }
    }
}
