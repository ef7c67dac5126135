// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for this project's callers: Brep faces, queries and operations on the backing triangle mesh.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clipper2Lib;

namespace Rhino.Geometry
{
    /// <summary>
    /// Stands in for RhinoCommon's Brep tools over a plain triangle mesh, where the real library
    /// works on trimmed NURBS surfaces. Each Brep lazily builds a cache of triangles and of faces,
    /// which are smooth regions of neighbouring triangles turning less than 30°. Face parameters,
    /// edges, sections, splits, booleans, extrusions and mass properties are all computed from
    /// those triangles, so the results are polygonal and approximate. Geometry that goes through a
    /// mutating call should drop the cache.
    /// </summary>
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }
    public enum ComponentIndexType { InvalidType = 0, BrepFace = 3, BrepEdge = 2, MeshFace = 13 }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
    }

    /// <summary>Surface queries; a Brep face answers them on its triangles, other surfaces through their Brep's first face.</summary>
    public abstract partial class Surface
    {
        private BrepFace AsFace => this as BrepFace ?? ToBrep()?.Faces[0];

        /// <summary>Untrimmed Brep of this surface (a revolved surface without caps).</summary>
        public virtual Brep ToBrep() => this is RevSurface r ? Brep.CreateFromRevSurface(r, false, false) : null;
        public virtual Interval Domain(int direction) => AsFace.Domain(direction);
        public virtual Point3d PointAt(double u, double v) => AsFace.PointAt(u, v);
        public virtual Vector3d NormalAt(double u, double v) => AsFace.NormalAt(u, v);
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v) => AsFace.ClosestPoint(testPoint, out u, out v);
        public virtual Curve IsoCurve(int direction, double constantParameter) => AsFace.IsoCurve(direction, constantParameter);

        /// <summary>Each (u, v) sample of the curve taken onto the surface.</summary>
        public Curve Pushup(Curve curve2d, double tolerance)
        {
            if (curve2d == null) return null;
            var c = curve2d.DuplicateCurve();
            for (int i = 0; i < c.P.Length; i++) c.P[i] = PointAt(c.P[i].X, c.P[i].Y);
            return c;
        }

        /// <summary>The curve swept along a vector: a ruled wall of two triangles between each pair of samples and their moved copies.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || profile.P.Length < 2 || direction.IsZero) return null;
            var mesh = new Mesh();
            foreach (var p in profile.P) { mesh.Vertices.Add(p); mesh.Vertices.Add(p + direction); }
            for (int i = 0; i + 1 < profile.P.Length; i++)
            {
                int a = 2 * i, b = 2 * i + 2;
                mesh.Faces.AddFace(a, b, b + 1);
                mesh.Faces.AddFace(a, b + 1, a + 1);
            }
            return new MeshSurface(mesh);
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

    /// <summary>
    /// A face: a smooth region of the Brep's mesh (neighbouring triangles turning less than 30°). Its (u,v) are coordinates in
    /// the face's frame: a plane through the region's centroid, normal to its mean normal (world X and Y for a face that
    /// looks along Z). PointAt casts a line along the frame normal onto the region.
    /// </summary>
    public class BrepFace : Surface
    {
        private readonly Brep _brep;
        private readonly List<int> _tris;
        private Plane _frame;
        private Interval _u, _v;

        internal BrepFace(Brep brep, int index, List<int> tris)
        {
            _brep = brep; FaceIndex = index; _tris = tris;
            var m = brep.Shape; var all = brep.Tris;
            var n = Vector3d.Zero; var c = Vector3d.Zero; double area = 0;
            foreach (int i in tris)
            {
                var t = all[i]; double a = MeshGeo.Area(m, t);
                n += Vector3d.CrossProduct(MeshGeo.P(m, t.B) - MeshGeo.P(m, t.A), MeshGeo.P(m, t.C) - MeshGeo.P(m, t.A));
                c += ((Vector3d)MeshGeo.P(m, t.A) + (Vector3d)MeshGeo.P(m, t.B) + (Vector3d)MeshGeo.P(m, t.C)) * (a / 3); area += a;
            }
            if (!n.Unitize()) n = Vector3d.ZAxis;
            Point3d o = area > 0 ? (Point3d)(c / area) : MeshGeo.P(m, all[tris[0]].A);
            _frame = Math.Abs(n.X) < 1e-9 && Math.Abs(n.Y) < 1e-9
                ? new Plane(o, Vector3d.XAxis, n.Z > 0 ? Vector3d.YAxis : -Vector3d.YAxis) : new Plane(o, n);
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (int i in tris)
                foreach (int k in new[] { all[i].A, all[i].B, all[i].C })
                {
                    _frame.ClosestParameter(MeshGeo.P(m, k), out double s, out double t);
                    u0 = Math.Min(u0, s); u1 = Math.Max(u1, s); v0 = Math.Min(v0, t); v1 = Math.Max(v1, t);
                }
            _u = new Interval(u0, u1); _v = new Interval(v0, v1);
        }

        public int FaceIndex { get; }
        public Brep Brep => _brep;
        public override bool Transform(Transform xform) => false;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points());

        private IEnumerable<Point3d> Points() => _tris.SelectMany(i => new[] { _brep.Tris[i].A, _brep.Tris[i].B, _brep.Tris[i].C }).Select(k => MeshGeo.P(_brep.Shape, k));

        public override Interval Domain(int direction) => direction == 0 ? _u : _v;

        // Nearest hit (to the frame) of the line through frame point (u,v) along the frame normal.
        private bool Hit(double u, double v, out Point3d point, out int tri)
        {
            Point3d o = _frame.PointAt(u, v);
            point = o; tri = -1; double best = double.MaxValue;
            var m = _brep.Shape;
            foreach (int i in _tris)
            {
                var t = _brep.Tris[i];
                double s = MeshGeo.RayTriangle(o, _frame.ZAxis, MeshGeo.P(m, t.A), MeshGeo.P(m, t.B), MeshGeo.P(m, t.C));
                if (!double.IsNaN(s) && Math.Abs(s) < best) { best = Math.Abs(s); tri = i; point = o + _frame.ZAxis * s; }
            }
            return tri >= 0;
        }

        public override Point3d PointAt(double u, double v)
        {
            if (Hit(u, v, out Point3d p, out _)) return p;
            ClosestOnFace(_frame.PointAt(u, v), out Point3d q, out _);
            return q;
        }

        public override Vector3d NormalAt(double u, double v)
        {
            if (!Hit(u, v, out _, out int tri)) ClosestOnFace(_frame.PointAt(u, v), out _, out tri);
            return tri < 0 ? _frame.ZAxis : MeshGeo.Normal(_brep.Shape, _brep.Tris[tri]);
        }

        internal double ClosestOnFace(Point3d p, out Point3d closest, out int tri)
        {
            closest = Point3d.Unset; tri = -1; double best = double.MaxValue; var m = _brep.Shape;
            foreach (int i in _tris)
            {
                var t = _brep.Tris[i];
                Point3d q = MeshGeo.ClosestOnTriangle(p, MeshGeo.P(m, t.A), MeshGeo.P(m, t.B), MeshGeo.P(m, t.C));
                double d = q.DistanceTo(p);
                if (d < best) { best = d; closest = q; tri = i; }
            }
            return best;
        }

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            ClosestOnFace(testPoint, out Point3d q, out _);
            return _frame.ClosestParameter(q, out u, out v);
        }

        public Surface UnderlyingSurface() => this;

        /// <summary>The curve in (u, v) coordinates (z = 0) of its closest points on the face.</summary>
        public Curve Pullback(Curve curve3d, double tolerance)
        {
            if (curve3d == null) return null;
            var c = curve3d.DuplicateCurve();
            for (int i = 0; i < c.P.Length; i++)
            {
                ClosestPoint(c.P[i], out double u, out double v);
                c.P[i] = new Point3d(u, v, 0);
            }
            return c;
        }

        /// <summary>
        /// This stub never returns PointFaceRelation.Boundary, which RhinoCommon gives for a point
        /// on a trim. A (u, v) whose frame-normal line misses every triangle of the region is
        /// Exterior, and any hit is Interior.
        /// </summary>
        public PointFaceRelation IsPointOnFace(double u, double v) => Hit(u, v, out _, out _) ? PointFaceRelation.Interior : PointFaceRelation.Exterior;

        /// <summary>The face's iso curve: the hits along a line of constant v (direction 0) or constant u (direction 1), 200 steps.</summary>
        public override Curve IsoCurve(int direction, double constantParameter)
        {
            Interval d = direction == 0 ? _u : _v;
            var pts = new List<Point3d>();
            for (int i = 0; i <= 200; i++)
            {
                double s = d.ParameterAt(i / 200.0);
                if (direction == 0 ? Hit(s, constantParameter, out Point3d p, out _) : Hit(constantParameter, s, out p, out _)) pts.Add(p);
            }
            pts = MeshGeo.Simplify(pts);
            return pts.Count >= 2 ? new PolylineCurve(pts) : null;
        }

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var f = _frame;
            bool flat = Points().All(p => Math.Abs(f.DistanceTo(p)) <= Math.Max(tolerance, 1e-9));
            plane = flat ? _frame : Plane.Unset;
            return flat;
        }

        public bool IsPlanar() => TryGetPlane(out _);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        /// <summary>The longest boundary loop of the face.</summary>
        public BrepLoop OuterLoop
        {
            get
            {
                var set = new HashSet<int>(_tris);
                var loops = MeshGeo.NakedEdges(_brep.Shape, _brep.Tris.Where((t, i) => set.Contains(i)).ToList());
                return loops.Count == 0 ? null : new BrepLoop(loops.OrderByDescending(l => l.Length).First());
            }
        }

        /// <summary>
        /// The duplicateMeshes argument is ignored. The copy is always a new mesh Brep of this
        /// region's triangles.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes) => ToBrep();

        public override Brep ToBrep()
        {
            var mesh = new Mesh();
            var map = new Dictionary<int, int>();
            foreach (int i in _tris)
            {
                var t = _brep.Tris[i];
                var ix = new[] { t.A, t.B, t.C }.Select(k => map.TryGetValue(k, out int j) ? j : (map[k] = mesh.Vertices.Add(MeshGeo.P(_brep.Shape, k)))).ToArray();
                mesh.Faces.AddFace(ix[0], ix[1], ix[2]);
            }
            return new Brep(mesh);
        }
    }

    public class BrepLoop
    {
        private readonly Polyline _pl;
        internal BrepLoop(Polyline pl) { _pl = pl; }
        /// <summary>
        /// RhinoCommon joins the loop's edge curves. This stub returns one polyline through the
        /// naked mesh edges.
        /// </summary>
        public Curve To3dCurve() => new PolylineCurve(_pl);
    }

    public class BrepEdge
    {
        internal BrepEdge(Curve c) { EdgeCurve = c; }
        public Curve EdgeCurve { get; }
        public Curve DuplicateCurve() => EdgeCurve.DuplicateCurve();
        public double GetLength() => EdgeCurve.GetLength();
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> _faces;
        internal BrepFaceList(List<BrepFace> faces) { _faces = faces; }
        public int Count => _faces.Count;
        public BrepFace this[int index] => _faces[index];
        public IEnumerator<BrepFace> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private readonly List<BrepEdge> _edges;
        internal BrepEdgeList(List<BrepEdge> edges) { _edges = edges; }
        public int Count => _edges.Count;
        public BrepEdge this[int index] => _edges[index];
        public IEnumerator<BrepEdge> GetEnumerator() => _edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Brep
    {
        private sealed class Cache
        {
            public List<Tri> Tris;
            public int[] Region;
            public BrepFaceList Faces;
            public BrepEdgeList Edges;
        }
        private Cache _cache;
        private Cache C
        {
            get
            {
                if (_cache != null) return _cache;
                var c = new Cache { Tris = MeshGeo.Triangles(Shape) };
                _cache = c;
                c.Region = MeshGeo.Regions(Shape, c.Tris, RhinoMath.ToRadians(30), out int n);
                var lists = Enumerable.Range(0, n).Select(_ => new List<int>()).ToList();
                for (int i = 0; i < c.Tris.Count; i++) lists[c.Region[i]].Add(i);
                c.Faces = new BrepFaceList(lists.Select((l, i) => new BrepFace(this, i, l)).ToList());
                return c;
            }
        }
        internal List<Tri> Tris => C.Tris;

        /// <summary>A Brep whose mesh is the welded union of the given meshes.</summary>
        internal static Brep FromMeshes(IEnumerable<Mesh> meshes)
        {
            var all = new Mesh();
            foreach (var m in meshes) MeshGeo.Append(all, m);
            return new Brep(MeshGeo.Weld(all));
        }

        public BrepFaceList Faces => C.Faces;

        /// <summary>Edges: the chains of mesh edges between two faces, and the naked chains.</summary>
        public BrepEdgeList Edges
        {
            get
            {
                var c = C;
                if (c.Edges != null) return c.Edges;
                var sides = new Dictionary<(int, int), List<int>>();
                for (int i = 0; i < c.Tris.Count; i++)
                {
                    var t = c.Tris[i];
                    foreach (var e in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                    {
                        var k = (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2));
                        if (!sides.TryGetValue(k, out var l)) sides[k] = l = new List<int>();
                        l.Add(c.Region[i]);
                    }
                }
                var groups = new Dictionary<(int, int), List<Line>>();
                foreach (var kv in sides)
                {
                    int r0 = kv.Value[0], r1 = kv.Value.Count == 1 ? -1 : kv.Value[1];
                    if (r0 == r1) continue;
                    var key = (Math.Min(r0, r1), Math.Max(r0, r1));
                    if (!groups.TryGetValue(key, out var l)) groups[key] = l = new List<Line>();
                    l.Add(new Line(MeshGeo.P(Shape, kv.Key.Item1), MeshGeo.P(Shape, kv.Key.Item2)));
                }
                c.Edges = new BrepEdgeList(groups.Values.SelectMany(g => MeshGeo.Chain(g, 1e-9)).Select(pl => new BrepEdge(new PolylineCurve(pl))).ToList());
                return c.Edges;
            }
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            MeshGeo.ClosestPoint(Shape, Tris, testPoint, out Point3d q);
            return q;
        }

        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            int tri = MeshGeo.ClosestPoint(Shape, Tris, testPoint, out closestPoint);
            ci = new ComponentIndex(ComponentIndexType.InvalidType, -1); s = t = 0; normal = Vector3d.Unset;
            if (tri < 0 || (maximumDistance > 0 && closestPoint.DistanceTo(testPoint) > maximumDistance)) return false;
            var face = Faces[C.Region[tri]];
            ci = new ComponentIndex(ComponentIndexType.BrepFace, face.FaceIndex);
            face.ClosestPoint(closestPoint, out s, out t);
            normal = MeshGeo.Normal(Shape, Tris[tri]);
            return true;
        }

        /// <summary>Inside the closed mesh (ray parity); a point within tolerance of the surface counts only when not strictly inside.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid) return false;
            if (ClosestPoint(point).DistanceTo(point) <= tolerance) return !strictlyIn;
            return MeshGeo.IsInside(Shape, Tris, point);
        }

        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner)
        {
            var loops = MeshGeo.NakedEdges(Shape, Tris);
            if (loops.Count == 0) return new Curve[0];
            double longest = loops.Max(l => l.Length);
            return loops.Where(l => (l.Length == longest) ? nakedOuter : nakedInner).Select(l => (Curve)new PolylineCurve(l)).ToArray();
        }

        public BrepSolidOrientation SolidOrientation
        {
            get
            {
                if (!IsSolid) return BrepSolidOrientation.None;
                return MeshGeo.Volume(Shape, Tris, out _) >= 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;
            }
        }

        /// <summary>Reverses every face's orientation.</summary>
        public void Flip()
        {
            var faces = Shape.Faces.ToList();
            var mesh = new Mesh();
            foreach (var p in Shape.Vertices.ToPoint3dArray()) mesh.Vertices.Add(p);
            foreach (var f in faces) mesh.Faces.AddFace(f.IsQuad ? new MeshFace(f.D, f.C, f.B, f.A) : new MeshFace(f.C, f.B, f.A));
            Shape = mesh; _cache = null;
        }

        /// <summary>
        /// Splits the mesh along cutter curves: triangles stay together unless the edge they share lies on a cutter
        /// (both ends within tolerance). Returns the pieces, or an empty array when the cutters split nothing.
        /// </summary>
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            var cut = (cutters ?? Enumerable.Empty<Curve>()).Where(cv => cv != null).ToList();
            double tol = Math.Max(intersectionTolerance, 1e-6);
            var tris = Tris;
            bool OnCutter(Point3d p) => cut.Any(cv => cv.ClosestPoint(p, out double t) && cv.PointAt(t).DistanceTo(p) <= tol);
            var onCache = new Dictionary<int, bool>();
            bool VertexOn(int i) => onCache.TryGetValue(i, out bool b) ? b : (onCache[i] = OnCutter(MeshGeo.P(Shape, i)));
            var byEdge = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < tris.Count; i++)
                foreach (var e in new[] { (tris[i].A, tris[i].B), (tris[i].B, tris[i].C), (tris[i].C, tris[i].A) })
                {
                    var k = (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2));
                    if (!byEdge.TryGetValue(k, out var l)) byEdge[k] = l = new List<int>();
                    l.Add(i);
                }
            var piece = Enumerable.Repeat(-1, tris.Count).ToArray();
            int count = 0;
            for (int s = 0; s < tris.Count; s++)
            {
                if (piece[s] >= 0) continue;
                var stack = new Stack<int>(); stack.Push(s); piece[s] = count;
                while (stack.Count > 0)
                {
                    int i = stack.Pop(); var t = tris[i];
                    foreach (var e in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                    {
                        var k = (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2));
                        if (VertexOn(k.Item1) && VertexOn(k.Item2) && OnCutter(0.5 * (MeshGeo.P(Shape, k.Item1) + MeshGeo.P(Shape, k.Item2)))) continue;
                        foreach (int j in byEdge[k]) if (piece[j] < 0) { piece[j] = count; stack.Push(j); }
                    }
                }
                count++;
            }
            if (count < 2) return new Brep[0];
            var result = new List<Brep>();
            for (int p = 0; p < count; p++)
            {
                var mesh = new Mesh();
                foreach (var v in Shape.Vertices.ToPoint3dArray()) mesh.Vertices.Add(v);
                for (int i = 0; i < tris.Count; i++) if (piece[i] == p) mesh.Faces.AddFace(tris[i].A, tris[i].B, tris[i].C);
                result.Add(new Brep(Compact(mesh)));
            }
            return result.ToArray();
        }

        public Brep[] Split(Curve[] cutters, double intersectionTolerance) => Split((IEnumerable<Curve>)cutters, intersectionTolerance);

        private static Mesh Compact(Mesh m)
        {
            var r = new Mesh(); var map = new Dictionary<int, int>();
            foreach (var t in MeshGeo.Triangles(m))
            {
                var ix = new[] { t.A, t.B, t.C }.Select(k => map.TryGetValue(k, out int j) ? j : (map[k] = r.Vertices.Add(MeshGeo.P(m, k)))).ToArray();
                r.Faces.AddFace(ix[0], ix[1], ix[2]);
            }
            return r;
        }

        /// <summary>Sections with planes normal to end − start, every interval from start up to end.</summary>
        public static Curve[] CreateContourCurves(Brep brepToContour, Point3d contourStart, Point3d contourEnd, double interval)
        {
            Vector3d dir = contourEnd - contourStart;
            double len = dir.Length;
            if (brepToContour == null || len <= 0 || interval <= 0) return new Curve[0];
            dir.Unitize();
            var result = new List<Curve>();
            for (double d = 0; d <= len + 1e-9; d += interval)
                foreach (var pl in MeshGeo.PlaneSection(brepToContour.Shape, brepToContour.Tris, new Plane(contourStart + dir * d, dir), 1e-6))
                    result.Add(new PolylineCurve(pl));
            return result.ToArray();
        }

        /// <summary>The section with one plane.</summary>
        public static Curve[] CreateContourCurves(Brep brepToContour, Plane sectionPlane) =>
            brepToContour == null ? new Curve[0] : MeshGeo.PlaneSection(brepToContour.Shape, brepToContour.Tris, sectionPlane, 1e-6).Select(pl => (Curve)new PolylineCurve(pl)).ToArray();

        /// <summary>One planar Brep per closed planar curve (ear-clipped polygon).</summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var c in inputLoops)
            {
                var mesh = PlanarMesh(c, tolerance);
                if (mesh != null) result.Add(new Brep(mesh));
            }
            return result.Count == 0 ? null : result.ToArray();
        }

        internal static Mesh PlanarMesh(Curve c, double tolerance)
        {
            if (c == null || !c.IsClosed || !c.TryGetPlane(out Plane plane, Math.Max(tolerance, 1e-6))) return null;
            var pts = c.ToPolyline(Math.Max(tolerance, 1e-4), 0, 0, 0).P.ToList();
            pts.RemoveAt(pts.Count - 1);
            var mesh = new Mesh();
            var uv = new List<Point2d>();
            foreach (var p in pts) { mesh.Vertices.Add(p); plane.ClosestParameter(p, out double u, out double v); uv.Add(new Point2d(u, v)); }
            // Faces point along the plane normal whichever way the loop runs.
            var tris = MeshGeo.Triangulate(uv);
            double area = 0;
            for (int i = 0; i < uv.Count; i++) area += uv[i].X * uv[(i + 1) % uv.Count].Y - uv[(i + 1) % uv.Count].X * uv[i].Y;
            foreach (var t in tris)
                if (area >= 0) mesh.Faces.AddFace(t[0], t[1], t[2]); else mesh.Faces.AddFace(t[2], t[1], t[0]);
            return mesh.Faces.Count > 0 ? mesh : null;
        }

        /// <summary>Welded union of the meshes.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var list = brepsToJoin?.Where(b => b != null).ToList();
            if (list == null || list.Count == 0) return null;
            var all = new Mesh();
            foreach (var b in list) MeshGeo.Append(all, b.Shape);
            return new[] { new Brep(MeshGeo.Weld(all, Math.Max(tolerance, 1e-6))) };
        }

        /// <summary>
        /// Approximate intersection of two closed meshes: the triangles of each lying inside the other (by centroid), as one
        /// Brep. Null when the meshes do not overlap.
        /// </summary>
        public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            if (firstBrep == null || secondBrep == null) return null;
            var ba = firstBrep.GetBoundingBox(true); var bb = secondBrep.GetBoundingBox(true);
            if (ba.Min.X > bb.Max.X + tolerance || bb.Min.X > ba.Max.X + tolerance || ba.Min.Y > bb.Max.Y + tolerance ||
                bb.Min.Y > ba.Max.Y + tolerance || ba.Min.Z > bb.Max.Z + tolerance || bb.Min.Z > ba.Max.Z + tolerance) return null;
            var mesh = new Mesh();
            foreach (var (a, b) in new[] { (firstBrep, secondBrep), (secondBrep, firstBrep) })
            {
                if (!b.IsSolid) continue;
                foreach (var t in a.Tris)
                {
                    Point3d p = MeshGeo.P(a.Shape, t.A), q = MeshGeo.P(a.Shape, t.B), r = MeshGeo.P(a.Shape, t.C);
                    Point3d centroid = (Point3d)(((Vector3d)p + (Vector3d)q + (Vector3d)r) / 3);
                    if (!bb.Contains(centroid) && !ba.Contains(centroid)) continue;
                    if (b.ClosestPoint(centroid).DistanceTo(centroid) <= tolerance || !MeshGeo.IsInside(b.Shape, b.Tris, centroid)) continue;
                    int i = mesh.Vertices.Add(p); mesh.Vertices.Add(q); mesh.Vertices.Add(r);
                    mesh.Faces.AddFace(i, i + 1, i + 2);
                }
            }
            return mesh.Faces.Count == 0 ? null : new[] { new Brep(MeshGeo.Weld(mesh)) };
        }

        /// <summary>
        /// Each first Brep is intersected with each second Brep separately, so the results are the
        /// pairwise pieces and are not joined.
        /// </summary>
        public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var a in firstSet) foreach (var b in secondSet)
                {
                    var r = CreateBooleanIntersection(a, b, tolerance);
                    if (r != null) result.AddRange(r);
                }
            return result.Count == 0 ? null : result.ToArray();
        }
    }

    /// <summary>A planar profile swept along a straight direction; capped ends when closed and asked.</summary>
    public class Extrusion : Surface
    {
        private Brep _brep;

        /// <summary>Extrudes along the curve plane's normal (world Z for a curve parallel to world XY) by height.</summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPlane(out Plane plane, 1e-3)) return null;
            return Create(planarCurve, plane, height, cap);
        }

        public static Extrusion Create(Curve planarCurve, Plane plane, double height, bool cap)
        {
            if (planarCurve == null || Math.Abs(height) < RhinoMath.ZeroTolerance) return null;
            var pts = planarCurve.ToPolyline(1e-4, 0, 0, 0).P;
            Vector3d dir = plane.ZAxis * height;
            var mesh = new Mesh();
            int n = pts.Length;
            for (int i = 0; i < n; i++) { mesh.Vertices.Add(pts[i]); mesh.Vertices.Add(pts[i] + dir); }
            // Outward for a loop counter-clockwise about the extrusion direction.
            bool ccw = Orientation(pts, dir) >= 0;
            for (int i = 0; i + 1 < n; i++)
            {
                int a = 2 * i, b = 2 * (i + 1);
                if (ccw) { mesh.Faces.AddFace(a, b, b + 1); mesh.Faces.AddFace(a, b + 1, a + 1); }
                else { mesh.Faces.AddFace(a, b + 1, b); mesh.Faces.AddFace(a, a + 1, b + 1); }
            }
            var parts = new List<Mesh> { mesh };
            if (cap && planarCurve.IsClosed)
            {
                var bottom = Brep.PlanarMesh(planarCurve, 1e-3);
                if (bottom != null)
                {
                    var top = bottom.DuplicateMesh(); top.Translate(dir);
                    // Bottom faces away from the extrusion direction, top along it.
                    var tb = MeshGeo.Triangles(bottom);
                    bool along = tb.Count > 0 && MeshGeo.Normal(bottom, tb[0]) * dir > 0;
                    parts.Add(along ? new Brep(bottom).Flipped().Shape : bottom);
                    parts.Add(along ? top : new Brep(top).Flipped().Shape);
                }
            }
            return new Extrusion { _brep = Brep.FromMeshes(parts) };
        }

        private static double Orientation(Point3d[] pts, Vector3d axis)
        {
            var n = Vector3d.Zero;
            for (int i = 0; i + 1 < pts.Length; i++) n += Vector3d.CrossProduct((Vector3d)pts[i], (Vector3d)pts[i + 1]);
            return n * axis;
        }

        public override Brep ToBrep() => _brep.DuplicateBrep();
        /// <summary>
        /// splitKinkyFaces is ignored. The stub has no kinked NURBS faces to split.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces) => ToBrep();
        internal override void DeepenCopy() => _brep = _brep.DuplicateBrep();
        public override bool Transform(Transform xform) => _brep.Transform(xform);
        public override BoundingBox GetBoundingBox(bool accurate) => _brep.GetBoundingBox(accurate);
    }

    public partial class Brep
    {
        internal Brep Flipped() { var b = DuplicateBrep(); b.Flip(); return b; }
    }

    /// <summary>Area and centroid of a planar closed curve (its enclosed region) or of a Brep's surface.</summary>
    public class AreaMassProperties : IDisposable
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

        public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out Plane plane, Math.Max(planarTolerance, 1e-6))) return null;
            var pts = closedPlanarCurve.P;
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                plane.ClosestParameter(pts[i], out double x0, out double y0);
                plane.ClosestParameter(pts[i + 1], out double x1, out double y1);
                double cr = x0 * y1 - x1 * y0;
                a += cr; cx += (x0 + x1) * cr; cy += (y0 + y1) * cr;
            }
            if (Math.Abs(a) < 1e-15) return null;
            return new AreaMassProperties { Area = Math.Abs(a / 2), Centroid = plane.PointAt(cx / (3 * a), cy / (3 * a)) };
        }

        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null) return null;
            double area = 0; var c = Vector3d.Zero;
            foreach (var t in brep.Tris)
            {
                double ar = MeshGeo.Area(brep.Shape, t);
                area += ar;
                c += ((Vector3d)MeshGeo.P(brep.Shape, t.A) + (Vector3d)MeshGeo.P(brep.Shape, t.B) + (Vector3d)MeshGeo.P(brep.Shape, t.C)) * (ar / 3);
            }
            return area <= 0 ? null : new AreaMassProperties { Area = area, Centroid = (Point3d)(c / area) };
        }

        public static AreaMassProperties Compute(Surface surface) => Compute(surface?.ToBrep());
        public static AreaMassProperties Compute(Mesh mesh) => Compute(mesh == null ? null : new Brep(mesh));

        /// <summary>
        /// There is nothing to release in this stub, unlike RhinoCommon, where Dispose frees native
        /// memory.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Volume and centroid of a closed Brep's mesh.</summary>
    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>
        /// Volume is the absolute value, so an inward-facing closed mesh still gives a positive
        /// volume.
        /// </summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            double v = MeshGeo.Volume(brep.Shape, brep.Tris, out Point3d c);
            return new VolumeMassProperties { Volume = Math.Abs(v), Centroid = c };
        }
    }

    /// <summary>Draft-angle silhouettes: the mesh edges between triangles steeper and shallower than the draft angle.</summary>
    public class Silhouette
    {
        public Curve Curve { get; internal set; }

        /// <summary>
        /// A triangle's draft is 90° minus the angle between its normal and the pull direction. The curves are the chains of
        /// edges shared by a triangle with draft ≥ draftAngle and one with less.
        /// </summary>
        public static Silhouette[] ComputeDraftCurve(GeometryBase geometry, double draftAngle, Vector3d pullDirection, double tolerance, double angleToleranceRadians) =>
            ComputeDraftCurve(geometry, draftAngle, pullDirection, tolerance, angleToleranceRadians, CancellationToken.None);

        /// <summary>
        /// The cancelToken and angleToleranceRadians are ignored, unlike RhinoCommon, which honours
        /// cancellation. Only mesh edges shared by exactly two triangles can become silhouette
        /// segments.
        /// </summary>
        public static Silhouette[] ComputeDraftCurve(GeometryBase geometry, double draftAngle, Vector3d pullDirection, double tolerance, double angleToleranceRadians, CancellationToken cancelToken)
        {
            var brep = geometry as Brep ?? (geometry is Mesh m ? new Brep(m) : (geometry as Surface)?.ToBrep());
            if (brep == null) return null;
            var tris = brep.Tris; var mesh = brep.Shape;
            var pull = pullDirection; pull.Unitize();
            var steep = tris.Select(t => Math.PI / 2 - Vector3d.VectorAngle(MeshGeo.Normal(mesh, t), pull) >= draftAngle - 1e-9).ToArray();
            var byEdge = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < tris.Count; i++)
                foreach (var e in new[] { (tris[i].A, tris[i].B), (tris[i].B, tris[i].C), (tris[i].C, tris[i].A) })
                {
                    var k = (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2));
                    if (!byEdge.TryGetValue(k, out var l)) byEdge[k] = l = new List<int>();
                    l.Add(i);
                }
            var segs = byEdge.Where(kv => kv.Value.Count == 2 && steep[kv.Value[0]] != steep[kv.Value[1]])
                             .Select(kv => new Line(MeshGeo.P(mesh, kv.Key.Item1), MeshGeo.P(mesh, kv.Key.Item2))).ToList();
            return MeshGeo.Chain(segs, Math.Max(tolerance, 1e-9)).Select(pl => new Silhouette { Curve = new PolylineCurve(pl) }).ToArray();
        }
    }
}
