// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for this project's callers: rays against meshes and the closest mesh point.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A half-line from Position along Direction; PointAt(t) = Position + t·Direction.</summary>
    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public bool IsValid => Position.IsValid && Direction.IsValid && !Direction.IsZero;
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    /// <summary>A point on a mesh and the face it lies on.</summary>
    public class MeshPoint
    {
        public Point3d Point { get; internal set; }
        public int FaceIndex { get; internal set; }
    }

    public partial class Mesh
    {
        /// <summary>The nearest point on the mesh, or null when the mesh is empty or the point lies farther than maximumDistance (0 or less: no bound).</summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            var tris = MeshGeo.Triangles(this);
            int best = MeshGeo.ClosestPoint(this, tris, testPoint, out Point3d closest);
            if (best < 0) return null;
            if (maximumDistance > 0 && closest.DistanceTo(testPoint) > maximumDistance) return null;
            return new MeshPoint { Point = closest, FaceIndex = tris[best].Face };
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>
        /// The ray parameter of the first hit with the mesh (negative when the ray misses), and the faces hit there
        /// (more than one where the ray passes through a shared edge or corner).
        /// </summary>
        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            meshFaceIndices = null;
            if (mesh == null || !ray.IsValid) return -1.0;
            var hits = new List<(double t, int face)>();
            foreach (var tri in MeshGeo.Triangles(mesh))
            {
                double t = MeshGeo.RayTriangle(ray.Position, ray.Direction, MeshGeo.P(mesh, tri.A), MeshGeo.P(mesh, tri.B), MeshGeo.P(mesh, tri.C));
                if (!double.IsNaN(t) && t >= 0.0) hits.Add((t, tri.Face));
            }
            if (hits.Count == 0) return -1.0;
            double first = hits.Min(h => h.t);
            double tol = 1e-7 / ray.Direction.Length;
            meshFaceIndices = hits.Where(h => h.t - first <= tol).Select(h => h.face).Distinct().OrderBy(f => f).ToArray();
            return first;
        }
    }
}
