// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for this project's callers: triangle-mesh geometry shared by Mesh, Brep and the intersections.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A triangle of a mesh: corner indices and the face it came from.</summary>
    internal struct Tri
    {
        public int A, B, C, Face;
        public Tri(int a, int b, int c, int face) { A = a; B = b; C = c; Face = face; }
    }

    /// <summary>Mesh algorithms on the vertex/face lists: triangles, welding, closest points, rays, plane sections, naked edges, regions.</summary>
    internal static class MeshGeo
    {
        /// <summary>Quads are split along A-C.</summary>
        public static List<Tri> Triangles(Mesh m)
        {
            var t = new List<Tri>();
            for (int i = 0; i < m.Faces.Count; i++)
            {
                var f = m.Faces[i];
                t.Add(new Tri(f.A, f.B, f.C, i));
                if (f.IsQuad) t.Add(new Tri(f.A, f.C, f.D, i));
            }
            return t;
        }

        public static Point3d P(Mesh m, int i) => m.Vertices.Point3dAt(i);

        public static Vector3d Normal(Mesh m, Tri t)
        {
            var n = Vector3d.CrossProduct(P(m, t.B) - P(m, t.A), P(m, t.C) - P(m, t.A));
            n.Unitize();
            return n;
        }

        public static double Area(Mesh m, Tri t) => 0.5 * Vector3d.CrossProduct(P(m, t.B) - P(m, t.A), P(m, t.C) - P(m, t.A)).Length;

        /// <summary>A copy whose vertices closer than tol are merged and whose degenerate triangles are dropped.</summary>
        public static Mesh Weld(Mesh m, double tol = 1e-6)
        {
            var result = new Mesh();
            var map = new int[m.Vertices.Count];
            var grid = new Dictionary<(long, long, long), List<int>>();
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                Point3d p = P(m, i);
                var key = ((long)Math.Floor(p.X / tol / 4), (long)Math.Floor(p.Y / tol / 4), (long)Math.Floor(p.Z / tol / 4));
                int found = -1;
                for (long dx = -1; dx <= 1 && found < 0; dx++)
                    for (long dy = -1; dy <= 1 && found < 0; dy++)
                        for (long dz = -1; dz <= 1 && found < 0; dz++)
                            if (grid.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var list))
                                foreach (int j in list)
                                    if (result.Vertices.Point3dAt(j).DistanceTo(p) <= tol) { found = j; break; }
                if (found < 0)
                {
                    found = result.Vertices.Add(p);
                    if (!grid.TryGetValue(key, out var l)) grid[key] = l = new List<int>();
                    l.Add(found);
                }
                map[i] = found;
            }
            foreach (var t in Triangles(m))
            {
                int a = map[t.A], b = map[t.B], c = map[t.C];
                if (a != b && b != c && a != c) result.Faces.AddFace(a, b, c);
            }
            return result;
        }

        /// <summary>Appends the vertices and faces of b to a.</summary>
        public static void Append(Mesh a, Mesh b)
        {
            int offset = a.Vertices.Count;
            for (int i = 0; i < b.Vertices.Count; i++) a.Vertices.Add(P(b, i));
            foreach (var f in b.Faces) a.Faces.AddFace(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
        }

        public static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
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
            double den = 1.0 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        /// <summary>Index into tris of the triangle nearest p (or -1), and the nearest point.</summary>
        public static int ClosestPoint(Mesh m, List<Tri> tris, Point3d p, out Point3d closest)
        {
            int best = -1; double bestD = double.MaxValue; closest = Point3d.Unset;
            for (int i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                Point3d q = ClosestOnTriangle(p, P(m, t.A), P(m, t.B), P(m, t.C));
                double d = q.DistanceToSquared(p);
                if (d < bestD) { bestD = d; best = i; closest = q; }
            }
            return best;
        }

        /// <summary>Möller–Trumbore: ray parameter of the hit (any sign), or NaN.</summary>
        public static double RayTriangle(Point3d o, Vector3d d, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a, h = Vector3d.CrossProduct(d, e2);
            double det = e1 * h;
            if (Math.Abs(det) < 1e-14) return double.NaN;
            double f = 1 / det; Vector3d s = o - a;
            double u = f * (s * h);
            if (u < -1e-9 || u > 1 + 1e-9) return double.NaN;
            Vector3d q = Vector3d.CrossProduct(s, e1);
            double v = f * (d * q);
            if (v < -1e-9 || u + v > 1 + 1e-9) return double.NaN;
            return f * (e2 * q);
        }

        /// <summary>Every hit of the infinite line o + t·d with the triangles, sorted by t; hits closer than 1e-7 merged.</summary>
        public static List<(double t, int tri)> LineHits(Mesh m, List<Tri> tris, Point3d o, Vector3d d)
        {
            var hits = new List<(double t, int tri)>();
            for (int i = 0; i < tris.Count; i++)
            {
                var tr = tris[i];
                double t = RayTriangle(o, d, P(m, tr.A), P(m, tr.B), P(m, tr.C));
                if (!double.IsNaN(t)) hits.Add((t, i));
            }
            hits.Sort((x, y) => x.t.CompareTo(y.t));
            var merged = new List<(double t, int tri)>();
            foreach (var h in hits)
                if (merged.Count == 0 || Math.Abs(h.t - merged[merged.Count - 1].t) * d.Length > 1e-7) merged.Add(h);
            return merged;
        }

        /// <summary>Inside a closed mesh: odd number of crossings of a ray in a skew direction (majority of three rays).</summary>
        public static bool IsInside(Mesh m, List<Tri> tris, Point3d p)
        {
            var dirs = new[] { new Vector3d(0.5773, 0.5774, 0.5775), new Vector3d(-0.2123, 0.8567, -0.4701), new Vector3d(0.7071, -0.3162, 0.6325) };
            int votes = 0;
            foreach (var d in dirs)
                if (LineHits(m, tris, p, d).Count(h => h.t > 1e-9) % 2 == 1) votes++;
            return votes >= 2;
        }

        /// <summary>Signed volume (positive for a closed mesh whose normals point out).</summary>
        public static double Volume(Mesh m, List<Tri> tris, out Point3d centroid)
        {
            double v = 0; var c = Vector3d.Zero;
            foreach (var t in tris)
            {
                Vector3d a = (Vector3d)P(m, t.A), b = (Vector3d)P(m, t.B), cc = (Vector3d)P(m, t.C);
                double dv = a * Vector3d.CrossProduct(b, cc) / 6.0;
                v += dv; c += (a + b + cc) * (dv / 4.0);
            }
            centroid = Math.Abs(v) > 1e-15 ? (Point3d)(c / v) : Point3d.Origin;
            return v;
        }

        /// <summary>
        /// Section with a plane: each triangle that straddles it gives a segment, oriented along plane normal × triangle normal
        /// (counter-clockwise around the material seen from the normal side). Vertices on the plane count as above it.
        /// Example: a box cut at its top height gives the top outline, and at its bottom height the bottom face's outline.
        /// </summary>
        public static List<Polyline> PlaneSection(Mesh m, List<Tri> tris, Plane plane, double tol)
        {
            var segs = new List<Line>();
            foreach (var t in tris)
            {
                var idx = new[] { t.A, t.B, t.C };
                var pts = idx.Select(i => P(m, i)).ToArray();
                var d = pts.Select(p => plane.DistanceTo(p)).ToArray();
                var cut = new List<Point3d>();
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3;
                    bool ai = d[i] >= 0, aj = d[j] >= 0;
                    if (ai == aj) continue;
                    double s = d[i] / (d[i] - d[j]);
                    cut.Add(pts[i] + (pts[j] - pts[i]) * s);
                }
                if (cut.Count != 2 || cut[0].DistanceTo(cut[1]) < 1e-12) continue;
                Vector3d dir = Vector3d.CrossProduct(plane.ZAxis, Normal(m, t));
                segs.Add((cut[1] - cut[0]) * dir >= 0 ? new Line(cut[0], cut[1]) : new Line(cut[1], cut[0]));
            }
            // A plane that only touches faces lying in it (the bottom of a box) gives the outline of those faces.
            if (segs.Count == 0)
            {
                var flat = tris.Where(t => new[] { t.A, t.B, t.C }.All(i => Math.Abs(plane.DistanceTo(P(m, i))) <= Math.Max(tol, 1e-9))).ToList();
                if (flat.Count > 0)
                {
                    var loops = NakedEdges(m, flat);
                    if (Normal(m, flat[0]) * plane.ZAxis < 0) foreach (var l in loops) l.Reverse();
                    return loops;
                }
            }
            return Chain(segs, Math.Max(tol, 1e-9));
        }

        /// <summary>Joins segments end to start (reversing where needed) into polylines; a chain that returns to its start is closed exactly.</summary>
        public static List<Polyline> Chain(List<Line> segs, double tol)
        {
            var used = new bool[segs.Count];
            var result = new List<Polyline>();
            double cell = Math.Max(tol * 4, 1e-9);
            var index = new Dictionary<(long, long, long), List<int>>();
            (long, long, long) Key(Point3d p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));
            for (int i = 0; i < segs.Count; i++)
                foreach (var p in new[] { segs[i].From, segs[i].To })
                {
                    var k = Key(p);
                    if (!index.TryGetValue(k, out var l)) index[k] = l = new List<int>();
                    l.Add(i);
                }
            int Find(Point3d p, bool wantStart, out bool reversed)
            {
                reversed = false; var k = Key(p); int alt = -1;
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            if (index.TryGetValue((k.Item1 + dx, k.Item2 + dy, k.Item3 + dz), out var l))
                                foreach (int i in l)
                                {
                                    if (used[i]) continue;
                                    Point3d s = wantStart ? segs[i].From : segs[i].To, e = wantStart ? segs[i].To : segs[i].From;
                                    if (s.DistanceTo(p) <= tol) return i;
                                    if (alt < 0 && e.DistanceTo(p) <= tol) alt = i;
                                }
                if (alt >= 0) reversed = true;
                return alt;
            }
            for (int i = 0; i < segs.Count; i++)
            {
                if (used[i]) continue;
                used[i] = true;
                var pl = new List<Point3d> { segs[i].From, segs[i].To };
                for (bool forward = true; ;)
                {
                    Point3d end = forward ? pl[pl.Count - 1] : pl[0];
                    if (pl.Count > 2 && pl[0].DistanceTo(pl[pl.Count - 1]) <= tol) break;
                    int j = Find(end, forward, out bool rev);
                    if (j < 0)
                    {
                        if (forward) { forward = false; continue; }
                        break;
                    }
                    used[j] = true;
                    Line s = segs[j];
                    Point3d next = forward ? (rev ? s.From : s.To) : (rev ? s.To : s.From);
                    if (forward) pl.Add(next); else pl.Insert(0, next);
                }
                if (pl.Count > 2 && pl[0].DistanceTo(pl[pl.Count - 1]) <= tol) pl[pl.Count - 1] = pl[0];
                result.Add(new Polyline(Simplify(pl)));
            }
            return result;
        }

        /// <summary>Drops points that lie on the straight line between their neighbours.</summary>
        public static List<Point3d> Simplify(List<Point3d> pts, double tol = 1e-9)
        {
            var r = new List<Point3d>();
            foreach (var p in pts)
            {
                if (r.Count > 0 && r[r.Count - 1].DistanceTo(p) <= tol) continue;
                if (r.Count >= 2 && new Line(r[r.Count - 2], p).DistanceTo(r[r.Count - 1], true) <= tol) r[r.Count - 1] = p;
                else r.Add(p);
            }
            return r;
        }

        /// <summary>Directed edges used by exactly one triangle (after welding), chained into polylines.</summary>
        public static List<Polyline> NakedEdges(Mesh m, List<Tri> tris, Func<Tri, bool> include = null)
        {
            var count = new Dictionary<(int, int), int>();
            var dirEdges = new List<(int, int)>();
            foreach (var t in tris)
            {
                if (include != null && !include(t)) continue;
                foreach (var e in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                {
                    var k = (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2));
                    count.TryGetValue(k, out int c); count[k] = c + 1;
                    dirEdges.Add(e);
                }
            }
            var segs = dirEdges.Where(e => count[(Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))] == 1)
                               .Select(e => new Line(P(m, e.Item1), P(m, e.Item2))).ToList();
            return Chain(segs, 1e-9);
        }

        /// <summary>
        /// Groups the triangles into faces: neighbours sharing an edge belong together when their normals differ by less
        /// than creaseAngle. Returns the face number of each triangle.
        /// </summary>
        public static int[] Regions(Mesh m, List<Tri> tris, double creaseAngle, out int regionCount)
        {
            var byEdge = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                foreach (var e in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                {
                    var k = (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2));
                    if (!byEdge.TryGetValue(k, out var l)) byEdge[k] = l = new List<int>();
                    l.Add(i);
                }
            }
            var normals = tris.Select(t => Normal(m, t)).ToArray();
            var region = Enumerable.Repeat(-1, tris.Count).ToArray();
            regionCount = 0;
            for (int s = 0; s < tris.Count; s++)
            {
                if (region[s] >= 0) continue;
                var stack = new Stack<int>(); stack.Push(s); region[s] = regionCount;
                while (stack.Count > 0)
                {
                    int i = stack.Pop(); var t = tris[i];
                    foreach (var e in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                        foreach (int j in byEdge[(Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))])
                            if (region[j] < 0 && Vector3d.VectorAngle(normals[i], normals[j]) < creaseAngle)
                            { region[j] = regionCount; stack.Push(j); }
                }
                regionCount++;
            }
            return region;
        }

        /// <summary>Ear-clipping triangulation of a simple polygon given in plane coordinates; returns index triples.</summary>
        public static List<int[]> Triangulate(IList<Point2d> poly)
        {
            var result = new List<int[]>();
            var idx = Enumerable.Range(0, poly.Count).ToList();
            double area = 0;
            for (int i = 0; i < poly.Count; i++) { var p = poly[i]; var q = poly[(i + 1) % poly.Count]; area += p.X * q.Y - q.X * p.Y; }
            if (area < 0) idx.Reverse();
            double Cross(Point2d a, Point2d b, Point2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count && !clipped; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if (Cross(poly[a], poly[b], poly[c]) <= 1e-15) continue;
                    bool ear = true;
                    foreach (int k in idx)
                    {
                        if (k == a || k == b || k == c) continue;
                        if (Cross(poly[a], poly[b], poly[k]) >= 0 && Cross(poly[b], poly[c], poly[k]) >= 0 && Cross(poly[c], poly[a], poly[k]) >= 0) { ear = false; break; }
                    }
                    if (!ear) continue;
                    result.Add(area < 0 ? new[] { c, b, a } : new[] { a, b, c });
                    idx.RemoveAt(i);
                    clipped = true;
                }
                if (!clipped) break;
            }
            if (idx.Count == 3) result.Add(area < 0 ? new[] { idx[2], idx[1], idx[0] } : new[] { idx[0], idx[1], idx[2] });
            return result;
        }
    }
}
