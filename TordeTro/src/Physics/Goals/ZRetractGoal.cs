/*
 * Kangaroo goal that moves a copy of a tool Brep along with a tip particle. It tests the copy
 * against each obstacle, and on the first overlap pushes the particle straight up by the whole
 * retract height at weight 1. When nothing overlaps it adds a zero-weight move.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Physics.Goals
{
    /// <summary>
    /// Retracts a tool vertically until it no longer collides with obstacles.
    /// </summary>
    public class ZRetractGoal : KangarooSolver.GoalObject
    {
        private readonly Brep endmillBrep;
        private readonly Point3d tipReference;
        private readonly List<Brep> obstacles;
        private readonly double retractHeight;

        public ZRetractGoal(Point3d pt, double height, Brep toolBrep, Point3d tipRef, List<Brep> obs)
        {
            PIndex = new int[1];
            Move = new Vector3d[1];
            Weighting = new double[1];
            retractHeight = height;
            endmillBrep = toolBrep;
            tipReference = tipRef;
            obstacles = obs;
        }

        public override void Calculate(List<Point3d> p)
        {
            var tipParticle = p[PIndex[0]];
            // The offset from tipReference to the particle places the tool. Example: reference
            // (0,0,0) and particle (10,5,2) shift the copy by (10,5,2).
            var moveVec = tipParticle - tipReference;

            var xform = Transform.Translation(moveVec);
            // Transforming a duplicate leaves the stored Brep at its reference pose, so every call
            // starts from the same geometry and offsets never pile up.
            var dup = endmillBrep.DuplicateBrep();
            dup.Transform(xform);

            foreach (var obs in obstacles)
            {
                var x = Brep.CreateBooleanIntersection(dup, obs, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (x is not null && x.Length > 0)
                {
                    Move[0] = new Vector3d(0, 0, retractHeight);
                    Weighting[0] = 1.0;
                    return;
                }
            }

            Move[0] = Vector3d.Zero;
            Weighting[0] = 0.0;
        }
    }
}
