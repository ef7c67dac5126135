// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Brep faces, edges, naked
// edges, splitting and joining, extrusions, and the line/point queries on the backing triangle mesh they rest on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>Triangle queries on a mesh: line hits, closest points, edge adjacency by welded position.</summary>
    internal static class MeshHits
    {
        internal static IEnumerable<Point3d[]> Triangles(Mesh mesh)
        {
            var v = mesh.Vertices.Items;
            foreach (var f in mesh.Faces.Items)
            {
                yield return new[] { v[f.A], v[f.B], v[f.C] };
                if (f.IsQuad) yield return new[] { v[f.A], v[f.C], v[f.D] };
            }
        }

        /// <summary>Parameter along the line p + s·d where it crosses the triangle (Möller–Trumbore), or NaN.</summary>
        internal static double LineTriangle(Point3d p, Vector3d d, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a;
            Vector3d h = Vector3d.CrossProduct(d, e2);
            double det = e1 * h;
            if (Math.Abs(det) < 1e-14) return double.NaN;
            double f = 1.0 / det;
            Vector3d s = p - a;
            double u = f * (s * h);
            if (u < -1e-9 || u > 1 + 1e-9) return double.NaN;
            Vector3d q = Vector3d.CrossProduct(s, e1);
            double v = f * (d * q);
            if (v < -1e-9 || u + v > 1 + 1e-9) return double.NaN;
            return f * (e2 * q);
        }

        /// <summary>Hit of the infinite line through p along d nearest to p.</summary>
        internal static bool NearestLineHit(this Mesh mesh, Point3d p, Vector3d d, out Point3d hit)
        {
            hit = Point3d.Unset;
            double best = double.MaxValue;
            foreach (var t in Triangles(mesh))
            {
                double s = LineTriangle(p, d, t[0], t[1], t[2]);
                if (double.IsNaN(s) || Math.Abs(s) >= best) continue;
                best = Math.Abs(s);
                hit = p + d * s;
            }
            return hit.IsValid;
        }

        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d n = Vector3d.CrossProduct(b - a, c - a);
            if (n.Unitize())
            {
                Point3d q = p - n * ((p - a) * n);
                if (Inside(q, a, b, c, n)) return q;
            }
            Point3d best = new Line(a, b).ClosestPoint(p, true);
            foreach (var cand in new[] { new Line(b, c).ClosestPoint(p, true), new Line(c, a).ClosestPoint(p, true) })
                if (cand.DistanceToSquared(p) < best.DistanceToSquared(p)) best = cand;
            return best;
        }

        private static bool Inside(Point3d q, Point3d a, Point3d b, Point3d c, Vector3d n) =>
            Vector3d.CrossProduct(b - a, q - a) * n >= -1e-12 && Vector3d.CrossProduct(c - b, q - b) * n >= -1e-12 && Vector3d.CrossProduct(a - c, q - c) * n >= -1e-12;

        internal static Point3d ClosestPoint(IEnumerable<Point3d[]> triangles, Point3d p)
        {
            Point3d best = Point3d.Unset;
            double bd = double.MaxValue;
            foreach (var t in triangles)
            {
                var q = ClosestOnTriangle(p, t[0], t[1], t[2]);
                double d = q.DistanceToSquared(p);
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }

        internal static string Key(Point3d p) => $"{Math.Round(p.X, 6)}|{Math.Round(p.Y, 6)}|{Math.Round(p.Z, 6)}";

        internal static string EdgeKey(Point3d a, Point3d b)
        {
            string ka = Key(a), kb = Key(b);
            return string.CompareOrdinal(ka, kb) < 0 ? ka + "#" + kb : kb + "#" + ka;
        }

        /// <summary>For every triangle edge (by welded position) the triangles using it.</summary>
        internal static Dictionary<string, List<int>> EdgeUses(IList<Point3d[]> tris)
        {
            var uses = new Dictionary<string, List<int>>();
            for (int i = 0; i < tris.Count; i++)
                for (int k = 0; k < 3; k++)
                {
                    string key = EdgeKey(tris[i][k], tris[i][(k + 1) % 3]);
                    if (!uses.TryGetValue(key, out var list)) uses[key] = list = new List<int>();
                    list.Add(i);
                }
            return uses;
        }

        internal static Vector3d Normal(Point3d[] t)
        {
            var n = Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]);
            n.Unitize();
            return n;
        }

        internal static Mesh FromTriangles(IEnumerable<Point3d[]> tris)
        {
            var mesh = new Mesh();
            var index = new Dictionary<string, int>();
            int V(Point3d p)
            {
                string k = Key(p);
                if (!index.TryGetValue(k, out int i)) index[k] = i = mesh.Vertices.Add(p);
                return i;
            }
            foreach (var t in tris)
            {
                int a = V(t[0]), b = V(t[1]), c = V(t[2]);
                if (a != b && b != c && a != c) mesh.Faces.AddFace(a, b, c);
            }
            return mesh;
        }

        /// <summary>Triangle edges used once (naked), or lying between triangles of different groups, joined into curves.</summary>
        internal static List<Curve> BoundaryCurves(IList<Point3d[]> tris, Func<int, int, bool> isBoundary, bool naked = true)
        {
            var segs = new List<Curve>();
            foreach (var kv in EdgeUses(tris))
            {
                var users = kv.Value;
                bool boundary = (naked && users.Count == 1) || (users.Count == 2 && isBoundary(users[0], users[1]));
                if (!boundary) continue;
                int t = users[0];
                for (int k = 0; k < 3; k++)
                {
                    Point3d a = tris[t][k], b = tris[t][(k + 1) % 3];
                    if (EdgeKey(a, b) == kv.Key) { segs.Add(new LineCurve(a, b)); break; }
                }
            }
            return Curve.JoinCurves(segs, 1e-6).Select(Simplify).ToList();
        }

        // A joined chain of straight pieces becomes one polyline; collinear points are dropped.
        private static Curve Simplify(Curve c)
        {
            var pts = new List<Point3d>();
            foreach (var p in c.P)
            {
                if (pts.Count > 0 && pts[pts.Count - 1].DistanceTo(p) < 1e-9) continue;
                if (pts.Count >= 2)
                {
                    Vector3d u = pts[pts.Count - 1] - pts[pts.Count - 2], w = p - pts[pts.Count - 1];
                    if (Vector3d.CrossProduct(u, w).Length <= 1e-9 * u.Length * w.Length && u * w > 0) pts[pts.Count - 1] = p;
                    else pts.Add(p);
                }
                else pts.Add(p);
            }
            return new PolylineCurve(pts);
        }
    }

    public abstract partial class Surface
    {
        /// <summary>A Brep of this surface; null when it cannot be made.</summary>
        public virtual Brep ToBrep() => null;

        /// <summary>Maps a curve of (u, v) points onto the surface; null when the surface has no parameter frame.</summary>
        public virtual Curve Pushup(Curve curve2d, double tolerance) => null;

        /// <summary>The curve swept along a vector: a ruled wall of quads between the samples and their moved copies.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || profile.P.Length < 2 || direction.IsZero) return null;
            var tris = new List<Point3d[]>();
            for (int i = 0; i + 1 < profile.P.Length; i++)
            {
                Point3d a = profile.P[i], b = profile.P[i + 1], c = b + direction, d = a + direction;
                tris.Add(new[] { a, b, c });
                tris.Add(new[] { a, c, d });
            }
            return new MeshSurface(MeshHits.FromTriangles(tris));
        }
    }

    /// <summary>A surface held as a triangle mesh (extrusions).</summary>
    internal class MeshSurface : Surface
    {
        internal Mesh Shape;
        internal MeshSurface(Mesh shape) { Shape = shape; }
        internal override void DeepenCopy() => Shape = Shape.DuplicateMesh();
        public override bool Transform(Transform xform) => Shape.Transform(xform);
        public override BoundingBox GetBoundingBox(bool accurate) => Shape.GetBoundingBox(accurate);
        public override Brep ToBrep() => new Brep(Shape.DuplicateMesh());
    }

    public partial class RevSurface
    {
        public override Brep ToBrep() => Brep.CreateFromRevSurface(this, false, false);
    }

    /// <summary>A planar profile extruded along its plane's normal, optionally capped.</summary>
    public class Extrusion : Surface
    {
        private Mesh _shape;

        /// <summary>
        /// Extrudes a planar curve by height along its plane normal. Caps of a closed profile are fans from the
        /// profile's centroid (exact for convex and star-shaped profiles).
        /// </summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || Math.Abs(height) < RhinoMath.ZeroTolerance || !planarCurve.TryGetPlane(out Plane plane, 1e-6)) return null;
            var wall = (MeshSurface)CreateExtrusion(planarCurve, plane.ZAxis * height);
            var tris = MeshHits.Triangles(wall.Shape).ToList();
            if (cap && planarCurve.IsClosed)
            {
                var ring = planarCurve.P.Take(planarCurve.P.Length - 1).ToList();
                Point3d c = new Point3d(ring.Average(p => p.X), ring.Average(p => p.Y), ring.Average(p => p.Z));
                for (int i = 0; i < ring.Count; i++)
                {
                    Point3d a = ring[i], b = ring[(i + 1) % ring.Count];
                    tris.Add(new[] { c, b, a });
                    tris.Add(new[] { c + plane.ZAxis * height, a + plane.ZAxis * height, b + plane.ZAxis * height });
                }
            }
            return new Extrusion { _shape = MeshHits.FromTriangles(tris) };
        }

        internal override void DeepenCopy() => _shape = _shape.DuplicateMesh();
        public override bool Transform(Transform xform) => _shape.Transform(xform);
        public override BoundingBox GetBoundingBox(bool accurate) => _shape.GetBoundingBox(accurate);
        public override Brep ToBrep() => new Brep(_shape.DuplicateMesh());
    }

    public partial class Brep
    {
        private List<int[]> _faceGroups;

        internal List<Point3d[]> Tris => MeshHits.Triangles(Shape).ToList();

        /// <summary>
        /// Faces: triangles grouped across shared edges whose normals turn by less than 30 degrees
        /// (a box gives its six sides, a smooth revolved surface one face).
        /// </summary>
        internal List<int[]> FaceGroups
        {
            get
            {
                if (_faceGroups != null) return _faceGroups;
                var tris = Tris;
                var uses = MeshHits.EdgeUses(tris);
                var neighbours = tris.Select(_ => new List<int>()).ToList();
                foreach (var users in uses.Values)
                    if (users.Count == 2) { neighbours[users[0]].Add(users[1]); neighbours[users[1]].Add(users[0]); }
                var group = Enumerable.Repeat(-1, tris.Count).ToArray();
                var groups = new List<int[]>();
                double limit = Math.Cos(RhinoMath.ToRadians(30));
                for (int s = 0; s < tris.Count; s++)
                {
                    if (group[s] >= 0) continue;
                    var members = new List<int> { s };
                    group[s] = groups.Count;
                    for (int q = 0; q < members.Count; q++)
                        foreach (int nb in neighbours[members[q]])
                            if (group[nb] < 0 && MeshHits.Normal(tris[members[q]]) * MeshHits.Normal(tris[nb]) > limit)
                            { group[nb] = groups.Count; members.Add(nb); }
                    groups.Add(members.ToArray());
                }
                return _faceGroups = groups;
            }
        }

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);

        /// <summary>Mesh edges used by one triangle only, joined into curves.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner) =>
            MeshHits.BoundaryCurves(Tris, (a, b) => false).ToArray();

        /// <summary>
        /// Splits along cutter curves that run on mesh edges (within tolerance): triangles are grouped across every
        /// edge not on a cutter, and each group becomes a Brep. Null when the cutters divide nothing.
        /// </summary>
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            var tris = Tris;
            var cut = (cutters ?? new Curve[0]).Where(c => c != null).ToList();
            double tol = Math.Max(intersectionTolerance, 1e-6);
            bool OnCutter(Point3d p) => cut.Any(c => c.ClosestPoint(p, out double t) && c.PointAt(t).DistanceTo(p) <= tol);
            var uses = MeshHits.EdgeUses(tris);
            var neighbours = tris.Select(_ => new List<int>()).ToList();
            foreach (var kv in uses)
            {
                if (kv.Value.Count != 2) continue;
                int t0 = kv.Value[0];
                Point3d a = Point3d.Unset, b = Point3d.Unset;
                for (int k = 0; k < 3; k++)
                    if (MeshHits.EdgeKey(tris[t0][k], tris[t0][(k + 1) % 3]) == kv.Key) { a = tris[t0][k]; b = tris[t0][(k + 1) % 3]; }
                if (OnCutter(a) && OnCutter(b) && OnCutter(0.5 * (a + b))) continue;
                neighbours[kv.Value[0]].Add(kv.Value[1]); neighbours[kv.Value[1]].Add(kv.Value[0]);
            }
            var pieces = Components(tris.Count, neighbours);
            if (pieces.Count < 2) return null;
            return pieces.Select(p => new Brep(MeshHits.FromTriangles(p.Select(i => tris[i])))).ToArray();
        }

        private static List<List<int>> Components(int count, List<List<int>> neighbours)
        {
            var seen = new bool[count];
            var result = new List<List<int>>();
            for (int s = 0; s < count; s++)
            {
                if (seen[s]) continue;
                var members = new List<int> { s };
                seen[s] = true;
                for (int q = 0; q < members.Count; q++)
                    foreach (int nb in neighbours[members[q]])
                        if (!seen[nb]) { seen[nb] = true; members.Add(nb); }
                result.Add(members);
            }
            return result;
        }

        /// <summary>Breps whose meshes share vertices (welded within tolerance) become one; others stay apart.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var breps = (brepsToJoin ?? new Brep[0]).Where(b => b != null).ToList();
            if (breps.Count == 0) return new Brep[0];
            var keys = breps.Select(b => new HashSet<string>(b.Shape.Vertices.Items.Select(MeshHits.Key))).ToList();
            var neighbours = breps.Select(_ => new List<int>()).ToList();
            for (int i = 0; i < breps.Count; i++)
                for (int j = i + 1; j < breps.Count; j++)
                    if (keys[i].Overlaps(keys[j])) { neighbours[i].Add(j); neighbours[j].Add(i); }
            return Components(breps.Count, neighbours)
                .Select(g => new Brep(MeshHits.FromTriangles(g.SelectMany(i => breps[i].Tris)))).ToArray();
        }

        /// <summary>Parity of the crossings of a slightly tilted vertical ray; points on the mesh count as inside unless strict.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            var tris = Tris;
            var near = MeshHits.ClosestPoint(tris, point);
            if (near.IsValid && near.DistanceTo(point) <= tolerance) return !strictlyIn;
            var dir = new Vector3d(0.0123, 0.0371, 1);
            int crossings = 0;
            foreach (var t in tris)
            {
                double s = MeshHits.LineTriangle(point, dir, t[0], t[1], t[2]);
                if (!double.IsNaN(s) && s > 0) crossings++;
            }
            return crossings % 2 == 1;
        }
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly Brep _brep;
        internal BrepFaceList(Brep brep) { _brep = brep; }
        public int Count => _brep.FaceGroups.Count;
        public BrepFace this[int index] => new BrepFace(_brep, _brep.FaceGroups[index]);
        public IEnumerator<BrepFace> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A face: a group of the Brep's triangles. Its (u, v) parameters are coordinates in the face's mean plane
    /// (X axis along world X where the plane allows); a point (u, v) lies where the plane normal through the plane
    /// point meets the face.
    /// </summary>
    public class BrepFace : Surface
    {
        private readonly Brep _brep;
        private readonly List<Point3d[]> _tris;
        private readonly Plane _frame;

        internal BrepFace(Brep brep, IEnumerable<int> triangles)
        {
            _brep = brep;
            var all = brep.Tris;
            _tris = triangles.Select(i => all[i]).ToList();
            Vector3d n = Vector3d.Zero;
            foreach (var t in _tris) n += Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]);
            if (!n.Unitize()) n = Vector3d.ZAxis;
            var pts = _tris.SelectMany(t => t).ToList();
            Point3d c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            Vector3d x = Vector3d.XAxis - n * (Vector3d.XAxis * n);
            if (x.Length < 1e-6) x = Vector3d.YAxis - n * (Vector3d.YAxis * n);
            x.Unitize();
            _frame = new Plane { Origin = c, XAxis = x, YAxis = Vector3d.CrossProduct(n, x), ZAxis = n };
        }

        public Brep Brep => _brep;
        public override bool Transform(Transform xform) => false;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_tris.SelectMany(t => t));
        public Surface UnderlyingSurface() => this;
        public override Brep ToBrep() => new Brep(MeshHits.FromTriangles(_tris));

        /// <summary>Range of u (direction 0) or v (direction 1) over the face.</summary>
        public Interval Domain(int direction)
        {
            var vals = _tris.SelectMany(t => t).Select(p => { _frame.ClosestParameter(p, out double u, out double v); return direction == 0 ? u : v; }).ToList();
            return new Interval(vals.Min(), vals.Max());
        }

        public Point3d PointAt(double u, double v)
        {
            Point3d p = _frame.PointAt(u, v);
            var face = MeshHits.FromTriangles(_tris);
            return face.NearestLineHit(p, _frame.ZAxis, out Point3d hit) ? hit : MeshHits.ClosestPoint(_tris, p);
        }

        /// <summary>Normal of the face triangle nearest the point at (u, v).</summary>
        public Vector3d NormalAt(double u, double v)
        {
            Point3d p = PointAt(u, v);
            Point3d[] best = _tris[0];
            double bd = double.MaxValue;
            foreach (var t in _tris)
            {
                double d = MeshHits.ClosestOnTriangle(p, t[0], t[1], t[2]).DistanceTo(p);
                if (d < bd) { bd = d; best = t; }
            }
            return MeshHits.Normal(best);
        }

        /// <summary>The curve in (u, v) coordinates (z = 0) of its closest points on the face.</summary>
        public Curve Pullback(Curve curve3d, double tolerance)
        {
            if (curve3d == null || _tris.Count == 0) return null;
            var c = curve3d.DuplicateCurve();
            for (int i = 0; i < c.P.Length; i++)
            {
                var q = MeshHits.ClosestPoint(_tris, c.P[i]);
                _frame.ClosestParameter(q, out double u, out double v);
                c.P[i] = new Point3d(u, v, 0);
            }
            return c;
        }

        /// <summary>Each (u, v) sample of the curve taken to the face.</summary>
        public override Curve Pushup(Curve curve2d, double tolerance)
        {
            if (curve2d == null || _tris.Count == 0) return null;
            var c = curve2d.DuplicateCurve();
            var face = MeshHits.FromTriangles(_tris);
            for (int i = 0; i < c.P.Length; i++)
            {
                Point3d p = _frame.PointAt(c.P[i].X, c.P[i].Y);
                c.P[i] = face.NearestLineHit(p, _frame.ZAxis, out Point3d hit) ? hit : p;
            }
            return c;
        }

        public BrepLoop OuterLoop
        {
            get
            {
                var loops = MeshHits.BoundaryCurves(_tris, (a, b) => false);
                return new BrepLoop(loops.OrderByDescending(l => l.GetLength()).FirstOrDefault());
            }
        }
    }

    public class BrepLoop
    {
        private readonly Curve _curve;
        internal BrepLoop(Curve curve) { _curve = curve; }
        public Curve To3dCurve() => _curve?.DuplicateCurve();
    }

    public class BrepEdge
    {
        internal BrepEdge(Curve curve) { EdgeCurve = curve; }
        public Curve EdgeCurve { get; }
    }

    /// <summary>Edges: mesh edges between different faces, or naked, joined per pair of faces.</summary>
    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private readonly List<BrepEdge> _edges = new List<BrepEdge>();

        internal BrepEdgeList(Brep brep)
        {
            var tris = brep.Tris;
            var faceOf = new int[tris.Count];
            for (int f = 0; f < brep.FaceGroups.Count; f++) foreach (int t in brep.FaceGroups[f]) faceOf[t] = f;
            var byPair = new Dictionary<string, List<Curve>>();
            foreach (var kv in MeshHits.EdgeUses(tris))
            {
                var users = kv.Value;
                if (users.Count == 2 && faceOf[users[0]] == faceOf[users[1]]) continue;
                string pair = users.Count == 2 ? Math.Min(faceOf[users[0]], faceOf[users[1]]) + "-" + Math.Max(faceOf[users[0]], faceOf[users[1]]) : "n" + faceOf[users[0]];
                int t0 = users[0];
                for (int k = 0; k < 3; k++)
                    if (MeshHits.EdgeKey(tris[t0][k], tris[t0][(k + 1) % 3]) == kv.Key)
                    {
                        if (!byPair.TryGetValue(pair, out var list)) byPair[pair] = list = new List<Curve>();
                        list.Add(new LineCurve(tris[t0][k], tris[t0][(k + 1) % 3]));
                    }
            }
            foreach (var segs in byPair.Values)
                foreach (var c in Curve.JoinCurves(segs, 1e-6)) _edges.Add(new BrepEdge(c));
        }

        public int Count => _edges.Count;
        public BrepEdge this[int index] => _edges[index];
        public IEnumerator<BrepEdge> GetEnumerator() => _edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
