/*
 * Marks each mesh face as visible from a direction when a ray cast back along that direction, from
 * a point offset above the face center, first reaches that same face. Each result keeps the ray
 * start, hit point, hit distance and hit faces, so the test can be displayed or checked.
 */
using System;
using System.Collections.Generic;
using TordeTro.Analysis.Directionality.Models;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro.Analysis.Directionality.Services
{  

    // Implements  the ray-based silhouette test
    public static class DirectionalVisibilitySolver
    {
        public static IReadOnlyList<DirectionalVisibilityFaceData> EvaluateFaces(DirectionalContext context, double rayOffset)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (context.AnalysisMesh == null)
            {
                throw new ArgumentException("DirectionalContext must include an analysis mesh.", nameof(context));
            }

            if (!context.Direction.IsValid || context.Direction.IsTiny())
            {
                throw new ArgumentException("DirectionalContext must include a valid non-zero direction.", nameof(context));
            }

            if (rayOffset <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(rayOffset), "Ray offset must be greater than zero.");
            }

            Vector3d dir = context.Direction;
            dir.Unitize();

            var results = new List<DirectionalVisibilityFaceData>(context.AnalysisMesh.Faces.Count);

            for (int i = 0; i < context.AnalysisMesh.Faces.Count; i++)
            {
                Point3d center = AnalysisMeshFaceUtilities.GetFaceCenter(context.AnalysisMesh, i);

                // Start beyond the face along the incoming direction,
                // then cast back toward the face.
                Point3d rayStart = center + dir * rayOffset;
                // Because dir is unit length, the t returned by MeshRay is the distance from
                // rayStart; with rayOffset 100 and nothing in the way, the face is hit at about t
                // = 100. Geometry farther than rayOffset from the center along dir lies behind the
                // ray start and cannot block the face.
                Ray3d ray = new Ray3d(rayStart, -dir);

                // Intersection finds the mesh faces it hits
                double t = Intersection.MeshRay(context.AnalysisMesh, ray, out int[] hitFaceIndices);

                // A null index array is replaced by an empty one, so the IndexOf check and the
                // stored result need no null handling.
                int[] safeHitFaceIndices = hitFaceIndices ?? Array.Empty<int>();
                // A negative t means the ray missed, which leaves HitPoint Unset and the face
                // marked not visible.
                Point3d hitPoint = t >= 0.0 ? ray.PointAt(t) : Point3d.Unset;

                // A face is considered visible if:
                // 1. The ray hits something
                // 2. That hit is on this same face index
                bool isVisible = t >= 0.0 && Array.IndexOf(safeHitFaceIndices, i) >= 0;

                results.Add(new DirectionalVisibilityFaceData
                {
                    FaceIndex = i,
                    Center = center,
                    RayStart = rayStart,
                    HitPoint = hitPoint,
                    HitDistance = t,
                    IsVisibleFromDirection = isVisible,
                    IntersectedFaceIndices = safeHitFaceIndices
                });
            }

            return results;
        }
    }
}
