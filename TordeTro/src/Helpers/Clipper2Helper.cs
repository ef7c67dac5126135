using Clipper2Lib;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace TordeTro.Helpers
{
    /// <summary>
    /// Converters and wrappers between Rhino curves (world units, mm) and Clipper2's
    /// int64 integer-coordinate world. Integer coordinates keep boolean ops and offsets
    /// deterministic.
    /// We scale 1 mm → 1e6 integer units (nanometre) so sub-mm detail is preserved.
    /// </summary>
    public static class Clipper2Helper
    {
        /// <summary>
        /// 1 mm maps to 1,000,000 units, so 12.3456789 mm rounds to 12345679; a long holds about
        /// 9.2e12 mm before overflow.
        /// </summary>
        public const double SCALE = 1e6;

        /// <summary>
        /// Curves that are already polylines are returned unchanged; others are sampled at equal
        /// arc-length steps.
        /// </summary>
        private static Polyline BuildPolyline(Curve c, double tol)
        {
            if (c.TryGetPolyline(out var poly)) return poly;
            // Step count scales with curve length and is capped so a long boundary doesn't allocate huge point counts.
            int steps = Math.Max(12, (int)Math.Ceiling(c.GetLength() / Math.Max(tol * 4.0, 0.001)));
            // At least 12 and at most 2048 segments; a 100 mm curve at tol 0.01 gives ceil(100 /
            // 0.04) = 2500, capped to 2048.
            steps = Math.Min(steps, 2048);
            poly = new Polyline(steps + 1);
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                poly.Add(c.PointAtNormalizedLength(t));
            }
            // Closure is forced only when the sampled ends are more than tol apart.
            if (c.IsClosed && poly.Count > 0 && poly[0].DistanceToSquared(poly[poly.Count - 1]) > tol * tol)
                poly.Add(poly[0]);
            return poly;
        }

        /// <summary>Convert a closed Rhino curve to a Clipper2 closed path of int64 points (world scale).</summary>
        public static Path64 CurveToPath64(Curve c, double tol)
        {
            var poly = BuildPolyline(c, tol);
            var path = new Path64(poly.Count);
            for (int i = 0; i < poly.Count; i++)
            {
                var p = poly[i];
                path.Add(new Point64((long)Math.Round(p.X * SCALE), (long)Math.Round(p.Y * SCALE)));
            }
            // Clipper2 closes paths implicitly, so an equal trailing point is dropped to avoid a
            // zero-length edge.
            if (path.Count > 1 && path[0] == path[path.Count - 1])
                path.RemoveAt(path.Count - 1);
            return path;
        }

        public static Paths64 CurvesToPaths64(IEnumerable<Curve> curves, double tol)
        {
            var paths = new Paths64();
            foreach (var c in curves)
            {
                if (c is null) continue;
                // Clipper2 boolean ops assume closed paths. Skip open curves silently.
                if (!c.IsClosed) continue;
                paths.Add(CurveToPath64(c, tol));
            }
            return paths;
        }

        /// <summary>
        /// Open-curve variant — flattens a Rhino curve into a Path64 WITHOUT auto-closing
        /// the endpoints.
        /// </summary>
        public static Path64 CurveToOpenPath64(Curve c, double tol)
        {
            var poly = BuildPolyline(c, tol);
            // Capacity is only a hint; at least 2 avoids a zero-capacity list for degenerate
            // input.
            var path = new Path64(Math.Max(2, poly.Count - 1));
            int n = poly.Count;
            // For closed loops, drop the trailing duplicate point.
            if (n > 1 && poly[0].DistanceToSquared(poly[n - 1]) <= tol * tol) n--;
            for (int i = 0; i < n; i++)
            {
                var p = poly[i];
                path.Add(new Point64((long)Math.Round(p.X * SCALE), (long)Math.Round(p.Y * SCALE)));
            }
            return path;
        }

        public static Paths64 CurvesToOpenPaths64(IEnumerable<Curve> curves, double tol)
        {
            var paths = new Paths64();
            foreach (var c in curves)
            {
                if (c is null) continue;
                paths.Add(CurveToOpenPath64(c, tol));
            }
            return paths;
        }

        public static Curve Path64ToClosedCurve(Path64 path, double z)
        {
            var pl = new Polyline(path.Count + 1);
            foreach (var p in path) pl.Add(p.X / SCALE, p.Y / SCALE, z);
            // Repeats the first point so the Rhino polyline is explicitly closed; an empty path
            // stays empty.
            if (pl.Count > 0) pl.Add(pl[0]);
            return pl.ToNurbsCurve();
        }

        public static List<Curve> Paths64ToClosedCurves(Paths64 paths, double z)
        {
            var list = new List<Curve>(paths.Count);
            foreach (var p in paths) list.Add(Path64ToClosedCurve(p, z));
            return list;
        }

        public static Curve Path64ToOpenCurve(Path64 path, double z)
        {
            var pl = new Polyline(path.Count);
            foreach (var p in path) pl.Add(p.X / SCALE, p.Y / SCALE, z);
            return pl.ToNurbsCurve();
        }

        public static List<Curve> Paths64ToOpenCurves(Paths64 paths, double z)
        {
            var list = new List<Curve>(paths.Count);
            foreach (var p in paths) list.Add(Path64ToOpenCurve(p, z));
            return list;
        }

        /// <summary>
        /// Inward/outward offset. Positive deltaWorld grows the region; negative shrinks.
        /// JoinType.Miter is the default because it preserves workpiece corners.
        ///
        /// The arc tolerance is given in world units and converted to integer scale
        /// for ClipperOffset's `arcTolerance` argument. 0 → auto.
        /// </summary>
        public static Paths64 Offset(Paths64 subject, double deltaWorld, JoinType join = JoinType.Miter,
                                     double miterLimit = 2.0, double arcToleranceWorld = 0.0)
        {
            // Delta is in world units; scaled so 0.5 mm becomes 500,000 units.
            double deltaScaled = deltaWorld * SCALE;
            // Zero or negative arc tolerance passes 0 to ClipperOffset, which then picks its own.
            double arcTolScaled = arcToleranceWorld <= 0 ? 0.0 : arcToleranceWorld * SCALE;
            // preserveCollinear = false, reverseSolution = false.
            var co = new ClipperOffset(miterLimit, arcTolScaled, false, false);
            // EndType.Polygon treats every path as closed, so open input would be offset as a
            // closed polygon.
            co.AddPaths(subject, join, EndType.Polygon);
            var solution = new Paths64();
            co.Execute(deltaScaled, solution);
            return solution;
        }

        public static Paths64 Union(Paths64 subject)
        {
            var result = new Paths64();
            var c = new Clipper64();
            c.AddSubject(subject);
            // NonZero fill merges overlapping loops of the same winding rather than cancelling
            // them as EvenOdd would.
            c.Execute(ClipType.Union, FillRule.NonZero, result);
            return result;
        }

        public static Paths64 Union(Paths64 a, Paths64 b)
        {
            var result = new Paths64();
            var c = new Clipper64();
            c.AddSubject(a);
            c.AddSubject(b);
            c.Execute(ClipType.Union, FillRule.NonZero, result);
            return result;
        }

        public static Paths64 Difference(Paths64 subject, Paths64 clip)
        {
            var result = new Paths64();
            var c = new Clipper64();
            c.AddSubject(subject);
            c.AddClip(clip);
            c.Execute(ClipType.Difference, FillRule.NonZero, result);
            return result;
        }

        /// <summary>
        /// Clip OPEN paths against a CLOSED clip region and return the pieces of the
        /// open paths that lie outside the region. The `solutionOpen` output holds the kept
        /// segments; the `solutionClosed` output is discarded.
        /// </summary>
        public static Paths64 TrimOpenWithClosed(Paths64 openSubjects, Paths64 closedClip)
        {
            var result = new Paths64();
            var discard = new Paths64();
            var c = new Clipper64();
            c.AddOpenSubject(openSubjects);
            c.AddClip(closedClip);
            // The open solution is the fourth argument; swapping these would return the empty
            // closed result.
            c.Execute(ClipType.Difference, FillRule.NonZero, discard, result);
            return result;
        }

        /// <summary>
        /// Inflate holes by the tool radius so the keep-out visually matches "minimum
        /// centreline distance = R" semantics.
        /// </summary>
        public static Paths64 MakeKeepOutFromHoles(IEnumerable<Curve> holes, double toolRadius, double tol)
        {
            var holePaths = CurvesToPaths64(holes, tol);
            // No closed holes means an empty keep-out instead of a call into Clipper.
            if (holePaths.Count == 0) return new Paths64();
            var inflated = Offset(holePaths, toolRadius);
            // Inflated holes can overlap, so they are merged into one region.
            return Union(inflated);
        }
    }
}
