/*
 * Supplies per-face geometry helpers for the directionality analysis of a Rhino mesh: a face's
 * vertex-average center, a face's area, a table of neighbouring faces built from the mesh topology
 * edges, and a copy of chosen faces as a standalone mesh. Every method reads faces by their index
 * into mesh.Faces, so the adjacency list and the submesh follow that indexing. Only quads read
 * vertex D, as decided by IsTriangle.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro.Analysis.Directionality.Services
{
   
    internal static class AnalysisMeshFaceUtilities
    {
        /// <summary>
        /// Averages the corner vertices without weighting by area, so a quad with corners (0,0),
        /// (2,0), (2,2), (0,2) gives (1,1,0); for an uneven quad this can differ from the area
        /// centroid.
        /// </summary>
        public static Point3d GetFaceCenter(Mesh mesh, int faceIndex)
        {
            MeshFace face = mesh.Faces[faceIndex];

            Point3f a = mesh.Vertices[face.A];
            Point3f b = mesh.Vertices[face.B];
            Point3f c = mesh.Vertices[face.C];

            if (face.IsTriangle)
            {
                return new Point3d(
                    (a.X + b.X + c.X) / 3.0,
                    (a.Y + b.Y + c.Y) / 3.0,
                    (a.Z + b.Z + c.Z) / 3.0);
            }

            Point3f d = mesh.Vertices[face.D];

            return new Point3d(
                (a.X + b.X + c.X + d.X) / 4.0,
                (a.Y + b.Y + c.Y + d.Y) / 4.0,
                (a.Z + b.Z + c.Z + d.Z) / 4.0);
        }

        public static double GetFaceArea(Mesh mesh, int faceIndex)
        {
            MeshFace face = mesh.Faces[faceIndex];

            Point3d a = new Point3d(mesh.Vertices[face.A]);
            Point3d b = new Point3d(mesh.Vertices[face.B]);
            Point3d c = new Point3d(mesh.Vertices[face.C]);

            if (face.IsTriangle)
            {
                Vector3d triOne = b - a;
                Vector3d triTwo = c - a;

                return 0.5 * Vector3d.CrossProduct(triOne, triTwo).Length;
            }

            Point3d d = new Point3d(mesh.Vertices[face.D]);

            // A quad is split along the A–C diagonal into triangles ABC and ACD, and each half is
            // half the length of its cross product, so a unit square gives 0.5 + 0.5 = 1.
            double firstTriangleArea =
                0.5 * Vector3d.CrossProduct(b - a, c - a).Length;

            double secondTriangleArea =
                0.5 * Vector3d.CrossProduct(c - a, d - a).Length;

            return firstTriangleArea + secondTriangleArea;
        }
        /// <summary>
        /// Slot i of the result holds the faces that share at least one topology edge with face i,
        /// and the HashSets drop repeats when two faces share more than one edge.
        /// </summary>
        public static IReadOnlyList<HashSet<int>> BuildFaceAdjacencyMap(Mesh mesh)
        {
            var adjacency = new List<HashSet<int>>(mesh.Faces.Count);

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                adjacency.Add(new HashSet<int>());
            }

            for (int edgeIndex = 0; edgeIndex < mesh.TopologyEdges.Count; edgeIndex++)
            {
                int[] connectedFaces = mesh.TopologyEdges.GetConnectedFaces(edgeIndex);

                // A naked edge touches only one face and yields no pair, while an edge shared by
                // three or more faces links every pair of them.
                if (connectedFaces == null || connectedFaces.Length < 2)
                {
                    continue;
                }

                for (int i = 0; i < connectedFaces.Length; i++)
                {
                    int faceIndexA = connectedFaces[i];

                    for (int j = i + 1; j < connectedFaces.Length; j++)
                    {
                        int faceIndexB = connectedFaces[j];

                        adjacency[faceIndexA].Add(faceIndexB);
                        adjacency[faceIndexB].Add(faceIndexA);
                    }
                }
            }

            return adjacency;
        }

        /// <summary>
        /// Copies faces in the given order and maps each source vertex to a single submesh vertex
        /// through vertexMap, so corners shared in the source stay shared; a repeated face index
        /// adds that face twice.
        /// </summary>
        public static Mesh CreateSubmesh(Mesh mesh, IReadOnlyList<int> faceIndices)
        {
            var submesh = new Mesh();

            var vertexMap = new Dictionary<int, int>();

            foreach (int faceIndex in faceIndices)
            {
                MeshFace face = mesh.Faces[faceIndex];

                int a = GetOrAddVertex(mesh, submesh, vertexMap, face.A);
                int b = GetOrAddVertex(mesh, submesh, vertexMap, face.B);
                int c = GetOrAddVertex(mesh, submesh, vertexMap, face.C);

                if (face.IsTriangle)
                {
                    submesh.Faces.AddFace(a, b, c);
                    continue;
                }

                int d = GetOrAddVertex(mesh, submesh, vertexMap, face.D);
                submesh.Faces.AddFace(a, b, c, d);
            }

            // Normals are computed only after every face has been added, so they cover the whole
            // submesh.
            submesh.FaceNormals.ComputeFaceNormals();
            submesh.Normals.ComputeNormals();
            submesh.Compact();

            return submesh;
        }

        /// <summary>
        /// Returns the submesh index already given to a source vertex, or appends that vertex's
        /// position to the target and records the new index so later faces reuse it.
        /// </summary>
        private static int GetOrAddVertex(Mesh sourceMesh, Mesh targetMesh, Dictionary<int, int> vertexMap, int sourceVertexIndex)
        {
            if (vertexMap.TryGetValue(sourceVertexIndex, out int mappedVertexIndex))
            {
                return mappedVertexIndex;
            }

            int added = targetMesh.Vertices.Add(sourceMesh.Vertices[sourceVertexIndex]);
            vertexMap[sourceVertexIndex] = added;
            return added;
        }
    }
}
