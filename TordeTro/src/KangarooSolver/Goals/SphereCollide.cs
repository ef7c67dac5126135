/*
 * Goal that keeps one point at least a radius away from a set of Brep obstacles. Each calculation
 * checks the obstacles in list order and reacts only to the first one closer than the radius. It
 * sets a push that would put the point exactly at the radius, with weight one. With no collision
 * the move and weight are zero, so Solver leaves the point where it is. The three variants differ
 * only in push direction: along the line from the closest point, along the face normal, or
 * straight up in Z.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace KangarooSolver.Goals
{
    public class SphereCollide : GoalObject
    {
        private List<Brep> obstacles;
        private double radius;

        public SphereCollide(Point3d pt, double r, List<Brep> obs)
        {
            PIndex = new int[1] { 0 };
            Move = new Vector3d[1];
            Weighting = new double[1];

            radius = r;
            obstacles = obs;
        }

        public override void Calculate(List<Point3d> p)
        {
            Point3d pos = p[PIndex[0]];

            foreach (Brep obs in obstacles)
            {
                // Distance is measured to the nearest point on the Brep, so a point 3 away with
                // radius 5 gets a push of length 2 away from it.
                Point3d closest = obs.ClosestPoint(pos);
                double dist = pos.DistanceTo(closest);

                if (dist < radius)
                {
                    Vector3d normal = (pos - closest);
                    normal.Unitize();

                    Move[0] = normal * (radius - dist);
                    Weighting[0] = 1.0; // Full influence if colliding
                    return;
                }
            }

            // No collision detected
            Move[0] = Vector3d.Zero;
            Weighting[0] = 0.0;
        }

        public void CalculateWithSurfaceNormal(List<Point3d> p)
        {
            Point3d pos = p[PIndex[0]];

            foreach (Brep obs in obstacles)
            {
                Point3d closestPt;
                ComponentIndex ci;
                double s, t;
                Vector3d faceNormal;

                // This overload also returns which component was hit and its face parameters; with
                // double.MaxValue as the maximum distance, any obstacle yields a closest point.
                if (obs.ClosestPoint(pos, out closestPt, out ci, out s, out t, double.MaxValue, out faceNormal))
                {
                    double dist = pos.DistanceTo(closestPt);

                    if (dist < radius)
                    {
                        // When the closest point lies on a face, ci.Index is a face index;
                        // otherwise the push runs along the line from the closest point.
                        Vector3d normalAtPoint;
                        if (ci.ComponentIndexType == ComponentIndexType.BrepFace)
                        {
                            BrepFace face = obs.Faces[ci.Index];
                            normalAtPoint = face.NormalAt(s, t);
                        }
                        else
                        {
                            normalAtPoint = pos - closestPt;
                        }

                        normalAtPoint.Unitize();

                        Move[0] = normalAtPoint * (radius - dist);
                        Weighting[0] = 1.0;
                        return;
                    }
                }
            }

            // No collision detected
            Move[0] = Vector3d.Zero;
            Weighting[0] = 0.0;
        }

        public void CalculateZOnly(List<Point3d> p)
        {
            Point3d pos = p[PIndex[0]];

            foreach (Brep obs in obstacles)
            {
                Point3d closest = obs.ClosestPoint(pos);
                double dist = pos.DistanceTo(closest);

                if (dist < radius)
                {
                    // The lift uses the same overlap as the other variants but is applied only
                    // upward, whichever side the obstacle is on.
                    double deltaZ = radius - dist;
                    Move[0] = new Vector3d(0, 0, deltaZ);  // Only Z movement
                    Weighting[0] = 1.0;
                    return;
                }
            }

            Move[0] = Vector3d.Zero;
            Weighting[0] = 0.0;
        }
    }
}
