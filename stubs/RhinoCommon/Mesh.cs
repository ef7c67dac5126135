// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Mesh and Point.
using System;
using System.Collections;
using System.Collections.Generic;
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
            Vertices = new MeshVertexList(new List<Point3d>());
            Faces = new MeshFaceList(new List<MeshFace>());
        }

        public MeshVertexList Vertices { get; private set; }
        public MeshFaceList Faces { get; private set; }
        public override bool IsValid => Vertices.Count >= 3 && Faces.Count >= 1;

        /// <summary>True when every edge (by vertex index) is shared by exactly two faces.</summary>
        public bool IsClosed
        {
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
            Vertices = new MeshVertexList(new List<Point3d>(Vertices.Items));
            Faces = new MeshFaceList(new List<MeshFace>(Faces.Items));
        }

        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        public override bool Transform(Transform xform)
        {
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
    public class MeshVertexList : IEnumerable<Point3f>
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

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> Items;
        internal MeshFaceList(List<MeshFace> items) { Items = items; }

        public int Count => Items.Count;
        public MeshFace this[int index] { get => Items[index]; set => Items[index] = value; }

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public int AddFace(MeshFace face) { Items.Add(face); return Items.Count - 1; }

        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
