// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Brep faces, closest point and plane sections.
// A Brep is its triangle mesh here; its faces are the groups of edge-connected, coplanar triangles, each a
// planar face parameterized by plane coordinates and trimmed to its triangles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }

    /// <summary>Which part of an object a result lies on (here: the index of a Brep face).</summary>
    public struct ComponentIndex
    {
        public ComponentIndex(int index) { Index = index; }
        public int Index { get; }
    }

    /// <summary>
    /// A planar face: u and v are coordinates in its plane (X axis along the first edge of its first
    /// triangle, Z along the outward triangle normal); the domain is the box of its triangles, and points of
    /// the domain outside every triangle are trimmed away.
    /// </summary>
    public class BrepFace : Surface
    {
        private Plane m_plane;
        private readonly List<Point2d[]> m_triangles;
        private readonly List<Point2d[]> m_boundary;
        private readonly Interval m_u, m_v;

        internal BrepFace(int index, Plane plane, List<Point2d[]> triangles, List<Point2d[]> boundaryEdges)
        {
            FaceIndex = index; m_plane = plane; m_triangles = triangles; m_boundary = boundaryEdges;
            var all = triangles.SelectMany(t => t).ToList();
            m_u = new Interval(all.Min(p => p.X), all.Max(p => p.X));
            m_v = new Interval(all.Min(p => p.Y), all.Max(p => p.Y));
        }

        public int FaceIndex { get; }
        internal Plane Plane => m_plane;

        public Interval Domain(int direction) => direction == 0 ? m_u : m_v;
        public Point3d PointAt(double u, double v) => m_plane.PointAt(u, v);
        public Vector3d NormalAt(double u, double v) => m_plane.ZAxis;

        /// <summary>Boundary within 1e-9 of the face's size of its outer edges; Interior inside a triangle; else Exterior.</summary>
        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            double eps = 1e-9 * Math.Max(1.0, Math.Max(m_u.Length, m_v.Length));
            var q = new Point3d(u, v, 0);
            foreach (var e in m_boundary)
                if (new Line(new Point3d(e[0].X, e[0].Y, 0), new Point3d(e[1].X, e[1].Y, 0)).DistanceTo(q, true) <= eps)
                    return PointFaceRelation.Boundary;
            foreach (var t in m_triangles)
                if (InTriangle(t, u, v, eps)) return PointFaceRelation.Interior;
            return PointFaceRelation.Exterior;
        }

        private static bool InTriangle(Point2d[] t, double u, double v, double eps)
        {
            double Cross(Point2d a, Point2d b) => (b.X - a.X) * (v - a.Y) - (b.Y - a.Y) * (u - a.X);
            double c0 = Cross(t[0], t[1]), c1 = Cross(t[1], t[2]), c2 = Cross(t[2], t[0]);
            return (c0 >= -eps && c1 >= -eps && c2 >= -eps) || (c0 <= eps && c1 <= eps && c2 <= eps);
        }

        public override bool Transform(Transform xform) => m_plane.Transform(xform);

        public override BoundingBox GetBoundingBox(bool accurate) =>
            new BoundingBox(m_triangles.SelectMany(t => t).Select(p => m_plane.PointAt(p.X, p.Y)));
    }

    public partial class Brep
    {
        /// <summary>The faces: edge-connected groups of coplanar triangles of the backing mesh, in mesh order.</summary>
        public BrepFaceList Faces => new BrepFaceList(BuildFaces(out _));

        private List<BrepFace> BuildFaces(out int[] faceOfTriangle)
        {
            var tris = Triangles();
            var faceOf = Enumerable.Repeat(-1, tris.Count).ToArray();
            faceOfTriangle = faceOf;
            // Triangles sharing an edge (by vertex position).
            var byEdge = new Dictionary<(long, long, long, long, long, long), List<int>>();
            for (int i = 0; i < tris.Count; i++)
                for (int k = 0; k < 3; k++)
                {
                    var key = EdgeKey(tris[i][k], tris[i][(k + 1) % 3]);
                    if (!byEdge.TryGetValue(key, out var list)) byEdge[key] = list = new List<int>();
                    list.Add(i);
                }

            var faces = new List<BrepFace>();
            for (int seed = 0; seed < tris.Count; seed++)
            {
                if (faceOf[seed] >= 0) continue;
                Vector3d n = Normal(tris[seed]);
                if (n.IsZero) continue;
                var group = new List<int> { seed };
                faceOf[seed] = faces.Count;
                for (int g = 0; g < group.Count; g++)
                    for (int k = 0; k < 3; k++)
                        foreach (int j in byEdge[EdgeKey(tris[group[g]][k], tris[group[g]][(k + 1) % 3])])
                        {
                            if (faceOf[j] >= 0) continue;
                            Vector3d nj = Normal(tris[j]);
                            if (nj.IsZero || nj * n < 1 - 1e-9 || Math.Abs((tris[j][0] - tris[seed][0]) * n) > 1e-9 * Math.Max(1, Size(tris[seed]))) continue;
                            faceOf[j] = faces.Count;
                            group.Add(j);
                        }

                var plane = new Plane(tris[seed][0], tris[seed][1] - tris[seed][0], Vector3d.CrossProduct(n, tris[seed][1] - tris[seed][0]));
                Point2d Uv(Point3d p) { plane.ClosestParameter(p, out double u, out double v); return new Point2d(u, v); }
                var uvTris = group.Select(i => tris[i].Select(Uv).ToArray()).ToList();
                var boundary = new List<Point2d[]>();
                foreach (int i in group)
                    for (int k = 0; k < 3; k++)
                        if (byEdge[EdgeKey(tris[i][k], tris[i][(k + 1) % 3])].Count(j => faceOf[j] == faces.Count) == 1)
                            boundary.Add(new[] { Uv(tris[i][k]), Uv(tris[i][(k + 1) % 3]) });
                faces.Add(new BrepFace(faces.Count, plane, uvTris, boundary));
            }
            return faces;
        }

        // The backing mesh as triangles (quads split along their first diagonal).
        private List<Point3d[]> Triangles()
        {
            var v = Shape.Vertices;
            var result = new List<Point3d[]>();
            foreach (var f in Shape.Faces)
            {
                result.Add(new[] { v.Point3dAt(f.A), v.Point3dAt(f.B), v.Point3dAt(f.C) });
                if (f.IsQuad) result.Add(new[] { v.Point3dAt(f.A), v.Point3dAt(f.C), v.Point3dAt(f.D) });
            }
            return result;
        }

        private static Vector3d Normal(Point3d[] t)
        {
            var n = Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]);
            return n.Unitize() ? n : Vector3d.Zero;
        }

        private static double Size(Point3d[] t) => Math.Max(t[0].DistanceTo(t[1]), Math.Max(t[1].DistanceTo(t[2]), t[2].DistanceTo(t[0])));

        private static (long, long, long) Key(Point3d p) =>
            ((long)Math.Round(p.X * 1e7), (long)Math.Round(p.Y * 1e7), (long)Math.Round(p.Z * 1e7));

        private static (long, long, long, long, long, long) EdgeKey(Point3d a, Point3d b)
        {
            var ka = Key(a); var kb = Key(b);
            if (kb.CompareTo(ka) < 0) { var s = ka; ka = kb; kb = s; }
            return (ka.Item1, ka.Item2, ka.Item3, kb.Item1, kb.Item2, kb.Item3);
        }

        /// <summary>
        /// Closest point on the backing mesh; ci is the face it lies on, s and t its coordinates on that face
        /// and normal the face's outward normal. False when a positive maximumDistance is exceeded.
        /// </summary>
        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = new ComponentIndex(-1); s = t = RhinoMath.UnsetValue; normal = Vector3d.Unset;
            var faces = BuildFaces(out var faceOf);
            var tris = Triangles();
            double best = double.MaxValue; int bestTri = -1;
            for (int i = 0; i < tris.Count; i++)
            {
                if (faceOf[i] < 0) continue;
                Point3d q = ClosestOnTriangle(testPoint, tris[i][0], tris[i][1], tris[i][2]);
                double d = q.DistanceTo(testPoint);
                if (d < best) { best = d; bestTri = i; closestPoint = q; }
            }
            if (bestTri < 0 || (maximumDistance > 0 && best > maximumDistance)) { closestPoint = Point3d.Unset; return false; }
            var face = faces[faceOf[bestTri]];
            ci = new ComponentIndex(face.FaceIndex);
            face.Plane.ClosestParameter(closestPoint, out s, out t);
            normal = face.NormalAt(s, t);
            return true;
        }

        private static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            // Region tests on the triangle's Voronoi regions.
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = 1.0 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>
        /// Section of the backing mesh by a plane, as polylines (closed where the section closes). A vertex
        /// on the plane counts as lying on its positive side, so a face lying in the plane gives no curve.
        /// </summary>
        public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane)
        {
            if (brepToContour == null || !sectionPlane.IsValid) return new Curve[0];
            var segments = new List<(Point3d, Point3d)>();
            foreach (var tri in brepToContour.Triangles())
            {
                var d = tri.Select(p => sectionPlane.DistanceTo(p)).ToArray();
                var cuts = new List<Point3d>();
                for (int k = 0; k < 3; k++)
                {
                    int m = (k + 1) % 3;
                    if ((d[k] >= 0) == (d[m] >= 0)) continue;
                    cuts.Add(tri[k] + (tri[m] - tri[k]) * (d[k] / (d[k] - d[m])));
                }
                if (cuts.Count == 2 && Key(cuts[0]) != Key(cuts[1])) segments.Add((cuts[0], cuts[1]));
            }
            return Chain(segments).Select(pts => (Curve)new PolylineCurve(pts)).ToArray();
        }

        // Joins segments that share end points (by position) into polylines.
        private static List<List<Point3d>> Chain(List<(Point3d, Point3d)> segments)
        {
            var at = new Dictionary<(long, long, long), List<int>>();
            for (int i = 0; i < segments.Count; i++)
                foreach (var p in new[] { segments[i].Item1, segments[i].Item2 })
                {
                    if (!at.TryGetValue(Key(p), out var list)) at[Key(p)] = list = new List<int>();
                    list.Add(i);
                }
            var used = new bool[segments.Count];
            var result = new List<List<Point3d>>();
            for (int s = 0; s < segments.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var pts = new List<Point3d> { segments[s].Item1, segments[s].Item2 };
                for (int pass = 0; pass < 2; pass++)
                {
                    while (true)
                    {
                        var end = pts[pts.Count - 1];
                        int next = at[Key(end)].FirstOrDefault(i => !used[i]);
                        if (!at[Key(end)].Any(i => !used[i])) break;
                        used[next] = true;
                        var seg = segments[next];
                        pts.Add(Key(seg.Item1) == Key(end) ? seg.Item2 : seg.Item1);
                        if (Key(pts[pts.Count - 1]) == Key(pts[0])) { pts[pts.Count - 1] = pts[0]; break; }
                    }
                    if (Key(pts[pts.Count - 1]) == Key(pts[0])) break;
                    pts.Reverse();
                }
                result.Add(pts);
            }
            return result;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> m_faces;
        internal BrepFaceList(List<BrepFace> faces) { m_faces = faces; }
        public int Count => m_faces.Count;
        public BrepFace this[int index] => m_faces[index];
        public IEnumerator<BrepFace> GetEnumerator() => m_faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
