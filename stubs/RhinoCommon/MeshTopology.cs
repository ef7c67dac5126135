// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for this project's callers: the topology edges of a mesh.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public partial class Mesh
    {
        private MeshTopologyEdgeList m_topologyEdges;

        /// <summary>The edges between topology vertices (vertices at the same location count as one); rebuilt when the mesh changed.</summary>
        public MeshTopologyEdgeList TopologyEdges
        {
            get
            {
                long signature = MeshTopologyEdgeList.Signature(this);
                if (m_topologyEdges == null || m_topologyEdges.BuiltFor != signature) m_topologyEdges = new MeshTopologyEdgeList(this, signature);
                return m_topologyEdges;
            }
        }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>Each edge in order of first use by the faces, with the faces that use it.</summary>
    public class MeshTopologyEdgeList
    {
        private readonly List<List<int>> m_faces = new List<List<int>>();

        internal long BuiltFor { get; }

        internal MeshTopologyEdgeList(Mesh mesh, long signature)
        {
            BuiltFor = signature;
            var topo = new Dictionary<Point3d, int>();
            var vertexTopo = new int[mesh.Vertices.Count];
            for (int i = 0; i < vertexTopo.Length; i++)
            {
                Point3d p = mesh.Vertices.Point3dAt(i);
                if (!topo.TryGetValue(p, out int t)) topo[p] = t = topo.Count;
                vertexTopo[i] = t;
            }
            var edgeIndex = new Dictionary<(int, int), int>();
            for (int fi = 0; fi < mesh.Faces.Count; fi++)
            {
                var v = mesh.FaceVertices(mesh.Faces[fi]);
                for (int k = 0; k < v.Length; k++)
                {
                    int a = vertexTopo[v[k]], b = vertexTopo[v[(k + 1) % v.Length]];
                    if (a == b) continue;
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!edgeIndex.TryGetValue(key, out int e)) { edgeIndex[key] = e = m_faces.Count; m_faces.Add(new List<int>()); }
                    if (!m_faces[e].Contains(fi)) m_faces[e].Add(fi);
                }
            }
        }

        public int Count => m_faces.Count;

        public int[] GetConnectedFaces(int topologyEdgeIndex) => m_faces[topologyEdgeIndex].ToArray();

        /// <summary>A hash of the vertex and face lists, so a changed mesh gets its edges built again.</summary>
        internal static long Signature(Mesh mesh)
        {
            unchecked
            {
                long h = mesh.Vertices.Count * 31L + mesh.Faces.Count;
                for (int i = 0; i < mesh.Vertices.Count; i++) h = h * 1000003L ^ mesh.Vertices.Point3dAt(i).GetHashCode();
                foreach (var f in mesh.Faces) h = ((h * 1000003L ^ f.A) * 1000003L ^ f.B) * 1000003L ^ (f.C * 65599L + f.D);
                return h;
            }
        }
    }
}
