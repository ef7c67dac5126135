using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordeTro.Utilities
{
    /// <summary>
    /// Utility methods for mesh processing, cleaning, and optimization for CNC milling operations.
    /// </summary>
    public static class MeshUtilities
    {
        /// <summary>
        /// Cleans a mesh by welding vertices, removing degenerate faces, and unifying normals.
        /// </summary>
        /// <param name="mesh">Input mesh to clean</param>
        /// <param name="combineIdentical">Combine duplicate vertices</param>
        /// <param name="cullUnused">Remove unused vertices</param>
        /// <param name="unifyNormals">Unify face normal directions</param>
        /// <param name="alignVertices">Align near-identical vertices along naked edges</param>
        /// <param name="tolerance">Merge tolerance for comparing vertices</param>
        /// <returns>Cleaned mesh</returns>
        public static Mesh CleanMesh(Mesh mesh, bool combineIdentical, bool cullUnused, bool unifyNormals, 
            bool alignVertices, double tolerance)
        {
            // Works on a copy so the caller's mesh is left untouched.
            Mesh clean = mesh.DuplicateMesh();

            // Combine identical vertices
            if (combineIdentical)
                clean.Vertices.CombineIdentical(true, true);

            // Remove unused vertices
            if (cullUnused)
                clean.Vertices.CullUnused();

            // Unify normals
            if (unifyNormals)
                clean.UnifyNormals();

            // Rebuild normals
            clean.FaceNormals.ComputeFaceNormals();
            // Normals are recomputed after welding and unifying so they match the final topology
            // before Compact.
            clean.Normals.ComputeNormals();
            clean.Compact();

            // Align vertices on naked edges (helps with seam welding on open meshes)
            if (alignVertices)
            {
                // Positions are captured once; the merge loop below compares against these
                // originals, not against updated vertices.
                Point3d[] verts = clean.Vertices.ToPoint3dArray();
                Polyline[] nakedEdges = clean.GetNakedEdges() ?? new Polyline[0];
                HashSet<int> edgeIndices = new HashSet<int>();

                // Find vertices close to naked edges
                foreach (Polyline edge in nakedEdges)
                {
                    foreach (Point3d pt in edge)
                    {
                        // Takes the first vertex within tolerance, not the nearest, and scans
                        // every vertex for each edge point, so cost grows with vertices times edge
                        // points.
                        int closest = Array.FindIndex(verts, v => v.DistanceTo(pt) < tolerance);
                        if (closest >= 0)
                            edgeIndices.Add(closest);
                    }
                }

                // Merge close vertices on naked edges
                foreach (int i in edgeIndices)
                {
                    Point3d point = verts[i];
                    foreach (int j in edgeIndices)
                    {
                        // Only lower indices are used as targets, so each pair is handled once and
                        // a vertex moves onto an earlier one.
                        if (j >= i) continue;
                        if (point.DistanceTo(verts[j]) < tolerance)
                        {
                            // Moves the vertex without merging indices, so coincident duplicates
                            // remain in the vertex list.
                            clean.Vertices.SetVertex(i, verts[j]);
                        }
                    }
                }
            }

            return clean;
        }

        /// <summary>
        /// Simplifies a mesh by reducing face count while preserving shape.
        /// Useful for reducing toolpath complexity before CL generation.
        /// </summary>
        /// <param name="mesh">Input mesh to simplify</param>
        /// <param name="targetFaceCount">Target number of faces in output</param>
        /// <param name="accuracy">Reduction accuracy (0-10, higher = more accurate but slower)</param>
        /// <param name="allowDistortion">Allow geometric distortion for efficiency</param>
        /// <param name="threaded">Use multi-threaded reduction</param>
        /// <returns>Simplified mesh</returns>
        public static Mesh SimplifyMesh(Mesh mesh, int targetFaceCount, int accuracy = 7, bool allowDistortion = false, bool threaded = false)
        {
            // A mesh already at or below the target comes back as the same instance, not a copy.
            int faceCount = mesh.Faces.Count;
            if (faceCount <= targetFaceCount)
                return mesh; // No reduction needed

            // Create reduction parameters
            ReduceMeshParameters parameters = new ReduceMeshParameters
            {
                DesiredPolygonCount = targetFaceCount,
                AllowDistortion = allowDistortion,
                Accuracy = accuracy
            };

            Mesh simplified = mesh.DuplicateMesh();
            // Reduction runs on a copy so a failed attempt leaves the input unchanged.
            bool success = simplified.Reduce(parameters, threaded);

            if (success)
            {
                // Rebuild normals after reduction
                simplified.FaceNormals.ComputeFaceNormals();
                simplified.Normals.ComputeNormals();
                simplified.Compact();
                return simplified;
            }

            // On failure the original instance is returned, so callers cannot tell from the result
            // whether reduction happened.
            return mesh; // Return original if reduction failed
        }

        /// <summary>
        /// Fills holes in a mesh and closes boundary edges.
        /// Useful for creating watertight solids from open meshes.
        /// </summary>
        /// <param name="mesh">Input mesh to process</param>
        /// <returns>Mesh with filled holes</returns>
        public static Mesh FillHoles(Mesh mesh)
        {
            // Hole filling runs on a copy; the input mesh is not modified.
            Mesh filled = mesh.DuplicateMesh();
            filled.FillHoles();
            filled.FaceNormals.ComputeFaceNormals();
            filled.Normals.ComputeNormals();
            filled.Compact();
            return filled;
        }

        /// <summary>
        /// Repairs a mesh by running a sequence of cleanup operations.
        /// Single operation that combines multiple fixes for robust mesh handling.
        /// </summary>
        /// <param name="mesh">Input mesh to repair</param>
        /// <returns>Repaired mesh</returns>
        public static Mesh RepairMesh(Mesh mesh)
        {
            // Combine vertices
            mesh.Vertices.CombineIdentical(true, true);

            // Remove orphaned vertices
            mesh.Vertices.CullUnused();

            // Unify winding order
            mesh.UnifyNormals();

            // Rebuild normals
            mesh.RebuildNormals();
            // Face and vertex normals are recomputed once more before Compact.
            mesh.FaceNormals.ComputeFaceNormals();
            mesh.Normals.ComputeNormals();
            mesh.Compact();

            // Unlike the other helpers this mutates and returns the caller's mesh rather than a
            // copy.
            return mesh;
        }
    }
}
