// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: mesh normals, clean-up and naked edges.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>Settings of a mesh reduction.</summary>
    public class ReduceMeshParameters
    {
        public int DesiredPolygonCount { get; set; }
        public bool AllowDistortion { get; set; }
        public int Accuracy { get; set; }
    }

    public partial class Mesh
    {
        private MeshFaceNormalList m_faceNormals;

        public MeshFaceNormalList FaceNormals => m_faceNormals ?? (m_faceNormals = new MeshFaceNormalList(this));

        internal int[] FaceVertices(MeshFace f) => f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };

        internal Vector3d FaceNormal(MeshFace f)
        {
            var v = FaceVertices(f).Select(i => Vertices.Items[i]).ToArray();
            var n = Vector3d.CrossProduct(v[1] - v[0], v[v.Length - 1] - v[0]);
            if (v.Length == 4) n += Vector3d.CrossProduct(v[3] - v[2], v[1] - v[2]);
            n.Unitize();
            return n;
        }

        /// <summary>Faces by their directed edges; an edge key is (from, to).</summary>
        private Dictionary<(int, int), List<int>> EdgeFaces()
        {
            var map = new Dictionary<(int, int), List<int>>();
            for (int fi = 0; fi < Faces.Count; fi++)
            {
                var v = FaceVertices(Faces[fi]);
                for (int k = 0; k < v.Length; k++)
                {
                    var key = (Math.Min(v[k], v[(k + 1) % v.Length]), Math.Max(v[k], v[(k + 1) % v.Length]));
                    if (!map.TryGetValue(key, out var list)) map[key] = list = new List<int>();
                    list.Add(fi);
                }
            }
            return map;
        }

        private static bool RunsForward(int[] face, int a, int b)
        {
            for (int k = 0; k < face.Length; k++)
                if (face[k] == a && face[(k + 1) % face.Length] == b) return true;
            return false;
        }

        /// <summary>Turns faces so that neighbours run their shared edge in opposite directions; returns how many were turned.</summary>
        public int UnifyNormals()
        {
            var edges = EdgeFaces();
            var done = new bool[Faces.Count];
            int flipped = 0;
            for (int seed = 0; seed < Faces.Count; seed++)
            {
                if (done[seed]) continue;
                done[seed] = true;
                var queue = new Queue<int>(new[] { seed });
                while (queue.Count > 0)
                {
                    int fi = queue.Dequeue();
                    var v = FaceVertices(Faces[fi]);
                    for (int k = 0; k < v.Length; k++)
                    {
                        int a = v[k], b = v[(k + 1) % v.Length];
                        foreach (int other in edges[(Math.Min(a, b), Math.Max(a, b))])
                        {
                            if (done[other]) continue;
                            done[other] = true;
                            if (RunsForward(FaceVertices(Faces[other]), a, b))
                            {
                                var f = Faces[other];
                                Faces[other] = f.IsTriangle ? new MeshFace(f.A, f.C, f.B) : new MeshFace(f.A, f.D, f.C, f.B);
                                flipped++;
                            }
                            queue.Enqueue(other);
                        }
                    }
                }
            }
            return flipped;
        }

        public bool RebuildNormals()
        {
            FaceNormals.ComputeFaceNormals();
            return Normals.ComputeNormals();
        }

        /// <summary>The chains of edges that only one face uses.</summary>
        public Polyline[] GetNakedEdges()
        {
            var next = new Dictionary<int, List<int>>();
            foreach (var kv in EdgeFaces().Where(kv => kv.Value.Count == 1))
            {
                var v = FaceVertices(Faces[kv.Value[0]]);
                for (int k = 0; k < v.Length; k++)
                {
                    int a = v[k], b = v[(k + 1) % v.Length];
                    if ((Math.Min(a, b), Math.Max(a, b)) != kv.Key) continue;
                    if (!next.TryGetValue(a, out var list)) next[a] = list = new List<int>();
                    list.Add(b);
                }
            }
            var loops = new List<Polyline>();
            while (next.Count > 0)
            {
                int start = next.Keys.First(), at = start;
                var loop = new Polyline { Vertices.Items[start] };
                while (next.TryGetValue(at, out var outs))
                {
                    int to = outs[0];
                    outs.RemoveAt(0);
                    if (outs.Count == 0) next.Remove(at);
                    loop.Add(Vertices.Items[to]);
                    at = to;
                    if (at == start) break;
                }
                loops.Add(loop);
            }
            return loops.ToArray();
        }

        /// <summary>Closes every naked loop with a fan of triangles round its centre.</summary>
        public bool FillHoles()
        {
            var holes = GetNakedEdges().Where(p => p.IsClosed).ToList();
            foreach (var hole in holes)
            {
                var center = new Point3d(hole.Take(hole.Count - 1).Average(p => p.X), hole.Take(hole.Count - 1).Average(p => p.Y), hole.Take(hole.Count - 1).Average(p => p.Z));
                int c = Vertices.Add(center);
                var index = hole.Select(p => Vertices.Items.FindIndex(q => q.DistanceTo(p) == 0)).ToList();
                for (int k = 0; k + 1 < index.Count; k++) Faces.AddFace(index[k + 1], index[k], c);
            }
            return holes.Count > 0;
        }

        /// <summary>Reducing a mesh is not part of the stand-in: the mesh is left as it is and false says so.</summary>
        public bool Reduce(ReduceMeshParameters parameters, bool threaded) => false;
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class MeshVertexList
    {
        public bool SetVertex(int index, Point3d vertex) { Items[index] = vertex; return true; }

        /// <summary>Merges vertices at the same location and points the faces at the one kept.</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            // ignoreNormals and ignoreAdditional are not used, so vertices merge by position alone
            // and the normal list is not remapped. RhinoCommon, with ignoreNormals false, keeps
            // vertices that have different normals apart.
            if (Owner == null) return false;
            var keep = new Dictionary<Point3d, int>();
            var map = new int[Items.Count];
            var kept = new List<Point3d>();
            for (int i = 0; i < Items.Count; i++)
            {
                if (!keep.TryGetValue(Items[i], out int at)) { at = kept.Count; keep[Items[i]] = at; kept.Add(Items[i]); }
                map[i] = at;
            }
            bool changed = kept.Count != Items.Count;
            Remap(map, kept);
            return changed;
        }

        /// <summary>Removes the vertices no face uses; returns how many went.</summary>
        public int CullUnused()
        {
            // Only vertex positions and face indices are renumbered, and the normal list keeps its
            // old entries. RhinoCommon drops the normals of culled vertices as well.
            if (Owner == null) return 0;
            var used = new HashSet<int>(Owner.Faces.Items.SelectMany(f => Owner.FaceVertices(f)));
            var map = new int[Items.Count];
            var kept = new List<Point3d>();
            for (int i = 0; i < Items.Count; i++)
            {
                map[i] = used.Contains(i) ? kept.Count : -1;
                if (used.Contains(i)) kept.Add(Items[i]);
            }
            int culled = Items.Count - kept.Count;
            Remap(map, kept);
            return culled;
        }

        /// <summary>The mesh these vertices belong to, for the operations that renumber faces.</summary>
        internal Mesh Owner { get; set; }

        private void Remap(int[] map, List<Point3d> kept)
        {
            Items.Clear();
            Items.AddRange(kept);
            var faces = Owner.Faces.Items;
            for (int i = 0; i < faces.Count; i++)
            {
                var f = faces[i];
                faces[i] = f.IsTriangle ? new MeshFace(map[f.A], map[f.B], map[f.C]) : new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
        }
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh m_mesh;
        private readonly List<Vector3d> m_items = new List<Vector3d>();
        internal MeshFaceNormalList(Mesh mesh) { m_mesh = mesh; }
        public int Count => m_items.Count;
        public Vector3d this[int index] => m_items[index];

        public bool ComputeFaceNormals()
        {
            m_items.Clear();
            m_items.AddRange(m_mesh.Faces.Items.Select(m_mesh.FaceNormal));
            return true;
        }
    }
}
