// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: draft-angle silhouettes of a Brep's mesh.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Rhino.Geometry
{
    public enum SilhouetteType { None = 0, DraftCurve = 64 }

    public class Silhouette
    {
        public Curve Curve { get; internal set; }
        public SilhouetteType SilhouetteType { get; internal set; }

        /// <summary>
        /// Draft curves: where the surface's draft against the pull direction passes the given angle. Each
        /// triangle is judged by n·pull − sin(angle); the mesh edges between triangles of opposite sign are joined
        /// into curves.
        /// </summary>
        public static Silhouette[] ComputeDraftCurve(GeometryBase geometry, double draftAngle, Vector3d pullDirection,
            double tolerance, double angleToleranceRadians, CancellationToken cancelToken)
        {
            if (!(geometry is Brep brep) || !pullDirection.Unitize()) return new Silhouette[0];
            var tris = brep.Tris;
            double s = Math.Sin(draftAngle);
            var f = tris.Select(t => MeshHits.Normal(t) * pullDirection - s).ToArray();
            return MeshHits.BoundaryCurves(tris, (a, b) => (f[a] >= 0) != (f[b] >= 0), false)
                           .Select(c => new Silhouette { Curve = c, SilhouetteType = SilhouetteType.DraftCurve }).ToArray();
        }
    }
}
