// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Mesh and Point.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>Triangle or quad face; a triangle has C == D.</summary>
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
    }

    /// <summary>A vertex and face list. Vertices are held in double precision.</summary>
    public partial class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList(new List<Point3d>()) { Owner = this };
            Faces = new MeshFaceList(new List<MeshFace>()) { Owner = this };
        }

        public MeshVertexList Vertices { get; private set; }
        public MeshFaceList Faces { get; private set; }
        /// <summary>
        /// RhinoCommon's IsValid also checks the faces, such as whether their vertex indices are in
        /// range. Here only the vertex and face counts are tested.
        /// </summary>
        public override bool IsValid => Vertices.Count >= 3 && Faces.Count >= 1;

        /// <summary>True when every edge (by vertex index) is shared by exactly two faces.</summary>
        public bool IsClosed
        {
            // Because edges are matched by vertex index, coincident vertices that are not welded
            // leave the mesh open here. RhinoCommon matches edges through its topology vertices.
            get
            {
                if (Faces.Count == 0) return false;
                var uses = new Dictionary<long, int>();
                foreach (var f in Faces.Items)
                {
                    int[] v = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                    for (int i = 0; i < v.Length; i++)
                    {
                        int a = Math.Min(v[i], v[(i + 1) % v.Length]), b = Math.Max(v[i], v[(i + 1) % v.Length]);
                        long key = ((long)a << 32) | (uint)b;
                        uses.TryGetValue(key, out int count);
                        uses[key] = count + 1;
                    }
                }
                foreach (var count in uses.Values) if (count != 2) return false;
                return true;
            }
        }

        internal override void DeepenCopy()
        {
            Vertices = new MeshVertexList(new List<Point3d>(Vertices.Items)) { Owner = this };
            Faces = new MeshFaceList(new List<MeshFace>(Faces.Items)) { Owner = this };
            m_faceNormals = null;
            m_normals = m_normals == null ? null : new MeshVertexNormalList(this, new List<Vector3d>(m_normals.Items));
        }

        private MeshVertexNormalList m_normals;

        /// <summary>One normal per vertex once computed (empty before).</summary>
        public MeshVertexNormalList Normals => m_normals ?? (m_normals = new MeshVertexNormalList(this, new List<Vector3d>()));

        /// <summary>Adds a copy of another mesh's vertices and faces; vertex normals are kept only when both meshes have them.</summary>
        public void Append(Mesh other)
        {
            if (other == null) return;
            bool keepNormals = Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count;
            int offset = Vertices.Count;
            Vertices.Items.AddRange(other.Vertices.Items);
            foreach (var f in other.Faces.Items) Faces.Items.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            if (keepNormals) Normals.Items.AddRange(other.Normals.Items); else Normals.Items.Clear();
        }

        /// <summary>Removes faces with a repeated corner (a quad with one repeat becomes a triangle) and vertices no face uses.</summary>
        public bool Compact()
        {
            var faces = new List<MeshFace>();
            foreach (var f in Faces.Items)
            {
                var corners = (f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D }).ToList();
                for (int i = corners.Count - 1; i >= 0 && corners.Count > 2; i--)
                    if (corners[i] == corners[(i + 1) % corners.Count]) corners.RemoveAt(i);
                if (corners.Distinct().Count() < 3) continue;
                faces.Add(corners.Count == 3 ? new MeshFace(corners[0], corners[1], corners[2]) : new MeshFace(corners[0], corners[1], corners[2], corners[3]));
            }
            var map = new int[Vertices.Count];
            for (int i = 0; i < map.Length; i++) map[i] = -1;
            var vertices = new List<Point3d>();
            var normals = new List<Vector3d>();
            bool hasNormals = Normals.Count == Vertices.Count;
            int Use(int v)
            {
                if (map[v] < 0) { map[v] = vertices.Count; vertices.Add(Vertices.Items[v]); if (hasNormals) normals.Add(Normals.Items[v]); }
                return map[v];
            }
            Faces.Items.Clear();
            foreach (var f in faces)
                Faces.Items.Add(f.IsTriangle ? new MeshFace(Use(f.A), Use(f.B), Use(f.C)) : new MeshFace(Use(f.A), Use(f.B), Use(f.C), Use(f.D)));
            Vertices.Items.Clear(); Vertices.Items.AddRange(vertices);
            Normals.Items.Clear(); Normals.Items.AddRange(normals);
            return true;
        }

        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        /// <summary>The section of the mesh with a plane, as polylines.</summary>
        public static Curve[] CreateContourCurves(Mesh meshToContour, Plane sectionPlane, double tolerance) =>
            meshToContour == null ? new Curve[0] : MeshGeo.PlaneSection(meshToContour, MeshGeo.Triangles(meshToContour), sectionPlane, Math.Max(tolerance, 1e-6)).Select(pl => (Curve)new PolylineCurve(pl)).ToArray();

        /// <summary>The triangles that back the Brep, as one mesh.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => brep == null ? null : new[] { brep.Shape.DuplicateMesh() };

        public override bool Transform(Transform xform)
        {
            // Only vertex positions are transformed, so vertex normals and any computed face
            // normals keep their old directions. RhinoCommon transforms the normals too.
            var v = Vertices.Items;
            for (int i = 0; i < v.Count; i++) v[i] = xform * v[i];
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.Items);
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class MeshVertexList : IEnumerable<Point3f>
    {
        internal readonly List<Point3d> Items;
        internal MeshVertexList(List<Point3d> items) { Items = items; }

        public int Count => Items.Count;

        public Point3f this[int index]
        {
            get { var p = Items[index]; return new Point3f((float)p.X, (float)p.Y, (float)p.Z); }
            set => Items[index] = value;
        }

        public int Add(double x, double y, double z) { Items.Add(new Point3d(x, y, z)); return Items.Count - 1; }
        public int Add(float x, float y, float z) => Add((double)x, y, z);
        public int Add(Point3d vertex) { Items.Add(vertex); return Items.Count - 1; }
        public Point3d Point3dAt(int index) => Items[index];
        public Point3d[] ToPoint3dArray() => Items.ToArray();

        public IEnumerator<Point3f> GetEnumerator() { for (int i = 0; i < Items.Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh m_mesh;
        internal readonly List<Vector3d> Items;
        internal MeshVertexNormalList(Mesh mesh, List<Vector3d> items) { m_mesh = mesh; Items = items; }

        public int Count => Items.Count;
        public Vector3d this[int index] => Items[index];

        /// <summary>Each vertex normal is the unitized sum of the area-weighted normals of the faces using it.</summary>
        public bool ComputeNormals()
        {
            var v = m_mesh.Vertices.Items;
            var sums = new Vector3d[v.Count];
            foreach (var f in m_mesh.Faces.Items)
            {
                int[] c = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                Vector3d n = f.IsTriangle
                    ? Vector3d.CrossProduct(v[c[1]] - v[c[0]], v[c[2]] - v[c[0]])
                    : Vector3d.CrossProduct(v[c[2]] - v[c[0]], v[c[3]] - v[c[1]]);
                foreach (int i in c.Distinct()) sums[i] += n;
            }
            Items.Clear();
            foreach (var n in sums) { var u = n; if (!u.Unitize()) u = Vector3d.ZAxis; Items.Add(u); }
            return true;
        }
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> Items;
        internal MeshFaceList(List<MeshFace> items) { Items = items; }

        public int Count => Items.Count;
        public MeshFace this[int index] { get => Items[index]; set => Items[index] = value; }

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public int AddFace(MeshFace face) { Items.Add(face); return Items.Count - 1; }

        /// <summary>Removes faces with a repeated corner index or no area; returns how many went.</summary>
        public int CullDegenerateFaces() =>
            Owner == null ? 0 : Items.RemoveAll(f => Owner.FaceVertices(f).Distinct().Count() < 3 || Owner.FaceNormal(f).IsZero);

        /// <summary>The mesh these faces belong to, for the operations that read their vertices.</summary>
        internal Mesh Owner { get; set; }

        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
