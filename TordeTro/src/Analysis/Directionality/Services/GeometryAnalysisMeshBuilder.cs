/*
 * Turns a Mesh or Brep into a cleaned analysis mesh. A Mesh is copied, while a Brep is meshed with
 * the given tolerances and its pieces joined, and either result then goes through PrepareMesh. On
 * failure it returns null and puts a message in the out error instead of throwing.
 */
using Rhino.Geometry;
using Rhino.Runtime;

namespace TordeTro.Analysis.Directionality.Services
{
    public static class GeometryAnalysisMeshBuilder
    {
        public static Mesh Build(GeometryBase geometry, double distanceTolerance, double angleToleranceRadians, bool unifyNormals, out string error)
        {
            error = null;

            if (geometry == null)
            {
                error = "Geometry is null.";
                return null;
            }

            // A Mesh input is duplicated, so the cleanup below never changes the caller's mesh;
            // any other geometry type yields null here.
            Mesh sourceMesh = geometry switch
            {
                Mesh mesh => mesh.DuplicateMesh(),
                Brep brep => BuildFromBrep(brep, distanceTolerance, angleToleranceRadians, out error),
                _ => null
            };

            if (sourceMesh == null)
            {
                // Keeps a message already set by BuildFromBrep and falls back to the generic type
                // message only when none was set.
                if (error == null)
                    error = "Geometry must be a Mesh or Brep.";
                return null;
            }

            PrepareMesh(sourceMesh, unifyNormals);

            // Checked after cleanup because culling degenerate faces can leave a mesh with no
            // faces at all.
            if (sourceMesh.Faces.Count == 0)
            {
                error = "Analysis mesh has no faces.";
                return null;
            }

            return sourceMesh;
        }

        private static Mesh BuildFromBrep(Brep brep, double distanceTolerance, double angleToleranceRadians, out string error)
        {
            error = null;

            if (brep == null || !brep.IsValid)
            {
                error = "Input Brep is null or invalid.";
                return null;
            }

            // GridAngle takes radians, so the caller's angle tolerance passes straight through;
            // the same distance tolerance serves as both the maximum and the minimum tolerance.
            var meshingParameters = MeshingParameters.FastRenderMesh;
            meshingParameters.Tolerance = distanceTolerance;
            meshingParameters.MinimumTolerance = distanceTolerance;
            meshingParameters.GridAngle = angleToleranceRadians;

            var meshes = Mesh.CreateFromBrep(brep, meshingParameters);
            if (meshes == null || meshes.Length == 0)
            {
                error = "Failed to mesh Brep for directional analysis.";
                return null;
            }

            // Mesh.CreateFromBrep can return several meshes, so they are appended into one mesh,
            // skipping null entries.
            var combined = new Mesh();
            foreach (var face in meshes)
            {
                if (face != null)
                    combined.Append(face);
            }

            return combined.Faces.Count > 0 ? combined : null;
        }

        private static void PrepareMesh(Mesh mesh, bool unifyNormals)
        {
            // Welds coincident vertices, ignoring normals and other vertex data, so faces share
            // vertices before degenerate faces and then orphaned vertices are removed.
            mesh.Vertices.CombineIdentical(true, true);
            mesh.Faces.CullDegenerateFaces();
            mesh.Vertices.CullUnused();

            mesh.FaceNormals.ComputeFaceNormals();

            if (unifyNormals)
            {
                // UnifyNormals may flip faces, so the face normals are computed again afterwards.
                mesh.UnifyNormals();
                mesh.FaceNormals.ComputeFaceNormals();
            }

            // Vertex normals and Compact come last so that they reflect the final face set.
            mesh.Normals.ComputeNormals();
            mesh.Compact();
        }
    }
}
