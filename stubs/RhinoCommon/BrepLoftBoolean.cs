// Part of the stand-in for RhinoCommon written for this project's callers: lofts, joins and boolean
// differences of Breps, computed on their triangle meshes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }

    public partial class RevSurface
    {
        /// <summary>The revolution as an uncapped Brep.</summary>
        public Brep ToBrep() => Brep.CreateFromRevSurface(this, false, false);
    }

    public partial class Brep
    {
        /// <summary>
        /// Straight ruled strips between consecutive section curves (every loft type alike), each section
        /// resampled at the same number of equal-length points; closed sections close the strips around.
        /// Start and end points are not used.
        /// </summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var sections = curves?.Where(c => c != null && c.IsValid).ToList();
            if (sections == null || sections.Count < 2) return new Brep[0];
            int n = Math.Max(16, Math.Min(400, sections.Max(c => c.P.Length)));
            bool ring = sections.All(c => c.IsClosed);
            var mesh = new Mesh();
            var rows = new List<int[]>();
            foreach (var c in sections)
            {
                var t = c.DivideByCount(n, true);
                var row = t.Select(x => mesh.Vertices.Add(c.PointAt(x))).ToArray();
                rows.Add(row);
            }
            int count = closed ? rows.Count : rows.Count - 1;
            for (int i = 0; i < count; i++)
            {
                int[] a = rows[i], b = rows[(i + 1) % rows.Count];
                int m = Math.Min(a.Length, b.Length);
                int spans = ring ? m : m - 1;
                for (int j = 0; j < spans; j++)
                {
                    int j1 = (j + 1) % m;
                    mesh.Faces.AddFace(a[j], a[j1], b[j1]);
                    mesh.Faces.AddFace(a[j], b[j1], b[j]);
                }
            }
            return new[] { new Brep(mesh) };
        }

        private static bool Touch(Mesh a, Mesh b, double tol)
        {
            var ba = a.GetBoundingBox(false); var bb = b.GetBoundingBox(false);
            if (ba.Min.X > bb.Max.X + tol || bb.Min.X > ba.Max.X + tol || ba.Min.Y > bb.Max.Y + tol || bb.Min.Y > ba.Max.Y + tol || ba.Min.Z > bb.Max.Z + tol || bb.Min.Z > ba.Max.Z + tol) return false;
            var grid = new HashSet<(long, long, long)>(a.Vertices.Items.Select(p => Cell(p, tol)));
            foreach (var p in b.Vertices.Items)
            {
                var c = Cell(p, tol);
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (grid.Contains((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz))) return true;
            }
            return false;
        }

        private static (long, long, long) Cell(Point3d p, double tol) =>
            ((long)Math.Floor(p.X / tol), (long)Math.Floor(p.Y / tol), (long)Math.Floor(p.Z / tol));

        private static int Weld(Mesh mesh, Dictionary<(long, long, long), List<int>> grid, Point3d p, double tol)
        {
            var c = Cell(p, tol);
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                if (grid.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out var list))
                    foreach (int v in list) if (mesh.Vertices.Point3dAt(v).DistanceTo(p) <= tol) return v;
            int idx = mesh.Vertices.Add(p);
            if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>();
            l.Add(idx);
            return idx;
        }

        private static void AddFace(Mesh mesh, int a, int b, int c)
        {
            if (a != b && b != c && a != c) mesh.Faces.AddFace(a, b, c);
        }

        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) =>
            CreateBooleanDifference(new[] { firstBrep }, new[] { secondBrep }, tolerance);

        /// <summary>
        /// Approximate difference on the meshes, triangle by triangle (triangles are not split): a first
        /// Brep keeps its triangles whose centre lies outside every second Brep and gains, turned inside out,
        /// the triangles of the second Breps whose centre lies inside it. A first Brep that no second Brep
        /// reaches comes back unchanged; null when nothing is left.
        /// </summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstBreps, IEnumerable<Brep> secondBreps, double tolerance)
        {
            var cutters = secondBreps?.Where(b => b != null).Select(b => b.Shape).ToList() ?? new List<Mesh>();
            var result = new List<Brep>();
            foreach (var first in firstBreps ?? new Brep[0])
            {
                if (first == null) continue;
                var mesh = new Mesh();
                var grid = new Dictionary<(long, long, long), List<int>>();
                double tol = Math.Max(tolerance, 1e-9);
                foreach (var t in Triangles(first.Shape))
                    if (!cutters.Any(m => Inside(m, Centre(t)))) AddFace(mesh, Weld(mesh, grid, t[0], tol), Weld(mesh, grid, t[1], tol), Weld(mesh, grid, t[2], tol));
                foreach (var cutter in cutters)
                    foreach (var t in Triangles(cutter))
                        if (Inside(first.Shape, Centre(t))) AddFace(mesh, Weld(mesh, grid, t[0], tol), Weld(mesh, grid, t[2], tol), Weld(mesh, grid, t[1], tol));
                if (mesh.Faces.Count > 0) result.Add(new Brep(mesh));
            }
            return result.Count > 0 ? result.ToArray() : null;
        }

        /// <summary>
        /// Approximate union on the meshes, triangle by triangle: each Brep keeps its triangles whose centre
        /// lies outside every other one, all as one Brep; null when nothing is given.
        /// </summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var list = breps?.Where(b => b != null).ToList() ?? new List<Brep>();
            var mesh = new Mesh();
            var grid = new Dictionary<(long, long, long), List<int>>();
            double tol = Math.Max(tolerance, 1e-9);
            foreach (var brep in list)
                foreach (var t in Triangles(brep.Shape))
                    if (!list.Any(o => o != brep && Inside(o.Shape, Centre(t)))) AddFace(mesh, Weld(mesh, grid, t[0], tol), Weld(mesh, grid, t[1], tol), Weld(mesh, grid, t[2], tol));
            return mesh.Faces.Count > 0 ? new[] { new Brep(mesh) } : null;
        }

        private static IEnumerable<Point3d[]> Triangles(Mesh m)
        {
            foreach (var f in m.Faces)
            {
                yield return new[] { m.Vertices.Point3dAt(f.A), m.Vertices.Point3dAt(f.B), m.Vertices.Point3dAt(f.C) };
                if (f.IsQuad) yield return new[] { m.Vertices.Point3dAt(f.A), m.Vertices.Point3dAt(f.C), m.Vertices.Point3dAt(f.D) };
            }
        }

        private static Point3d Centre(Point3d[] t) => new Point3d((t[0].X + t[1].X + t[2].X) / 3, (t[0].Y + t[1].Y + t[2].Y) / 3, (t[0].Z + t[1].Z + t[2].Z) / 3);

        /// <summary>Inside test by counting the triangles a ray from the point crosses (odd = inside).</summary>
        private static bool Inside(Mesh m, Point3d p)
        {
            var box = m.GetBoundingBox(false);
            if (p.X < box.Min.X || p.Y < box.Min.Y || p.Z < box.Min.Z || p.X > box.Max.X || p.Y > box.Max.Y || p.Z > box.Max.Z) return false;
            var d = new Vector3d(0.5773, 0.5774, 0.5775);
            int hits = 0;
            foreach (var t in Triangles(m))
            {
                Vector3d e1 = t[1] - t[0], e2 = t[2] - t[0];
                Vector3d h = Vector3d.CrossProduct(d, e2);
                double a = e1 * h;
                if (Math.Abs(a) < 1e-14) continue;
                Vector3d s = p - t[0];
                double u = (s * h) / a;
                if (u < 0 || u > 1) continue;
                Vector3d q = Vector3d.CrossProduct(s, e1);
                double v = (d * q) / a;
                if (v < 0 || u + v > 1) continue;
                if ((e2 * q) / a > 1e-12) hits++;
            }
            return hits % 2 == 1;
        }
    }
}
