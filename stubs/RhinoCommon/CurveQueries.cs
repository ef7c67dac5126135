// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: curve queries and edits
// (closest point, split, seam, orientation, containment, division, projection, planar booleans), all on the curve's samples.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }

    public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }

    public abstract partial class Curve
    {
        /// <summary>Parameter of the nearest point on the sampled curve.</summary>
        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            if (P.Length == 0 || !testPoint.IsValid) return false;
            if (P.Length == 1) { t = T[0]; return true; }
            double best = double.MaxValue;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                var seg = new Line(P[i], P[i + 1]);
                double s = Math.Max(0, Math.Min(1, seg.ClosestParameter(testPoint)));
                double d = seg.PointAt(s).DistanceToSquared(testPoint);
                if (d < best) { best = d; t = T[i] + (T[i + 1] - T[i]) * s; }
            }
            return true;
        }

        /// <summary>As ClosestPoint, but false when the nearest point is farther than maximumDistance (when positive).</summary>
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            if (!ClosestPoint(testPoint, out t)) return false;
            return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }

        /// <summary>Point at a fraction (0..1) of the curve's length.</summary>
        public Point3d PointAtNormalizedLength(double length) => PointAt(ParameterAtLength(Math.Max(0, Math.Min(1, length)) * GetLength()));

        /// <summary>Parameter at an arc length from the start (clamped to the curve).</summary>
        internal double ParameterAtLength(double s)
        {
            if (P.Length < 2) return T.Length > 0 ? T[0] : 0;
            double acc = 0;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                double len = P[i].DistanceTo(P[i + 1]);
                if (acc + len >= s && len > 0) return T[i] + (T[i + 1] - T[i]) * ((s - acc) / len);
                acc += len;
            }
            return T[T.Length - 1];
        }

        /// <summary>
        /// Parameters every segmentLength along the curve, from the start (left out unless includeEnds); the end
        /// is added when includeEnds and the last division falls short of it on an open curve.
        /// </summary>
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            double total = GetLength();
            if (!(segmentLength > 0) || total <= 0 || segmentLength > total) return null;
            var result = new List<double>();
            int count = (int)Math.Floor(total / segmentLength + 1e-9);
            for (int k = includeEnds ? 0 : 1; k <= count; k++) result.Add(ParameterAtLength(k * segmentLength));
            if (includeEnds && !IsClosed && total - count * segmentLength > 1e-9) result.Add(T[T.Length - 1]);
            return result.ToArray();
        }

        /// <summary>The part of the curve between two increasing parameters, as a curve of its own (same samples, kept flags kept).</summary>
        internal Curve SubCurve(double t0, double t1)
        {
            var pts = new List<Point3d> { PointAt(t0) };
            var ts = new List<double> { t0 };
            var ks = new List<bool> { true };
            for (int i = 0; i < P.Length; i++)
            {
                if (T[i] <= t0 + 1e-12 || T[i] >= t1 - 1e-12) continue;
                pts.Add(P[i]); ts.Add(T[i]); ks.Add(K[i]);
            }
            pts.Add(PointAt(t1)); ts.Add(t1); ks.Add(true);
            Curve c = IsExactPolyline ? (Curve)new PolylineCurve() : new NurbsCurve();
            c.SetSamples(pts, ts, ks);
            CopyUserDataTo(c);
            return c;
        }

        public Curve[] Split(double t) => Split(new[] { t });

        /// <summary>
        /// Pieces between the interior parameters (sorted). A closed curve split at parameters gives pieces
        /// running from each parameter to the next, the last one across the seam.
        /// </summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            if (P.Length < 2) return new Curve[0];
            Interval dom = Domain;
            double eps = 1e-9 * Math.Max(1.0, Math.Abs(dom.Length));
            var cuts = (t ?? new double[0]).Where(x => x > dom.T0 + eps && x < dom.T1 - eps).Distinct().OrderBy(x => x).ToList();
            if (IsClosed && cuts.Count > 0)
            {
                var moved = DuplicateCurve();
                moved.ChangeClosedCurveSeam(cuts[0]);
                double period = dom.Length;
                var rest = cuts.Skip(1).Select(x => x).ToList();
                if (rest.Count == 0) return new[] { moved };
                return moved.Split(rest);
            }
            if (cuts.Count == 0) return new Curve[0];
            var bounds = new List<double> { dom.T0 };
            bounds.AddRange(cuts);
            bounds.Add(dom.T1);
            var pieces = new List<Curve>();
            for (int i = 0; i + 1 < bounds.Count; i++) pieces.Add(SubCurve(bounds[i], bounds[i + 1]));
            return pieces.ToArray();
        }

        /// <summary>
        /// Moves the start of a closed curve to parameter t; the domain becomes [t, t + period] and the old
        /// start stays as a point of the curve.
        /// </summary>
        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed) return false;
            Interval dom = Domain;
            double period = dom.Length;
            while (t < dom.T0) t += period;
            while (t > dom.T1) t -= period;
            if (Math.Abs(t - dom.T0) < 1e-12 || Math.Abs(t - dom.T1) < 1e-12) return true;
            Point3d at = PointAt(t);
            var pts = new List<Point3d> { at };
            var ts = new List<double> { t };
            var ks = new List<bool> { true };
            for (int i = 0; i < P.Length; i++)
                if (T[i] > t + 1e-12) { pts.Add(P[i]); ts.Add(T[i]); ks.Add(K[i]); }
            for (int i = 1; i < P.Length; i++)
                if (T[i] < t - 1e-12) { pts.Add(P[i]); ts.Add(T[i] + period); ks.Add(K[i] || i == P.Length - 1); }
            pts.Add(at); ts.Add(t + period); ks.Add(true);
            SetSamples(pts, ts, ks);
            return true;
        }

        // Signed area of the samples in plane coordinates.
        internal double SignedAreaIn(Plane plane)
        {
            double a = 0;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                plane.ClosestParameter(P[i], out double x0, out double y0);
                plane.ClosestParameter(P[i + 1], out double x1, out double y1);
                a += x0 * y1 - x1 * y0;
            }
            return 0.5 * a;
        }

        /// <summary>Turning sense of a closed curve seen from the plane's normal; Undefined when open or without area.</summary>
        public CurveOrientation ClosedCurveOrientation(Plane upDirection)
        {
            if (!IsClosed) return CurveOrientation.Undefined;
            double a = SignedAreaIn(upDirection);
            if (Math.Abs(a) < 1e-12) return CurveOrientation.Undefined;
            return a > 0 ? CurveOrientation.CounterClockwise : CurveOrientation.Clockwise;
        }

        /// <summary>
        /// Closes the curve when its ends are within tolerance (tolerance 0 or less: any gap) by moving the end
        /// point onto the start; true when the curve is closed afterwards.
        /// </summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (P.Length < 3) return false;
            double gap = PointAtStart.DistanceTo(PointAtEnd);
            if (tolerance > 0 && gap > tolerance) return false;
            P[P.Length - 1] = P[0];
            return true;
        }

        /// <summary>True when every sample lies in one plane within tolerance.</summary>
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

        /// <summary>
        /// Where a point lies against a closed curve, judged in the plane's coordinates: Coincident within
        /// tolerance of the curve, else by the winding number. Unset for an open curve.
        /// </summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !testPoint.IsValid) return PointContainment.Unset;
            plane.ClosestParameter(testPoint, out double px, out double py);
            int winding = 0;
            for (int i = 0; i + 1 < P.Length; i++)
            {
                plane.ClosestParameter(P[i], out double x0, out double y0);
                plane.ClosestParameter(P[i + 1], out double x1, out double y1);
                var seg = new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));
                if (seg.DistanceTo(new Point3d(px, py, 0), true) <= Math.Max(tolerance, RhinoMath.ZeroTolerance)) return PointContainment.Coincident;
                double cross = (x1 - x0) * (py - y0) - (px - x0) * (y1 - y0);
                if (y0 <= py) { if (y1 > py && cross > 0) winding++; }
                else if (y1 <= py && cross < 0) winding--;
            }
            return winding != 0 ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>Every sample moved straight onto the plane.</summary>
        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null) return null;
            var c = curve.DuplicateCurve();
            for (int i = 0; i < c.P.Length; i++) c.P[i] = plane.ClosestPoint(c.P[i]);
            return c;
        }

        /// <summary>
        /// Projects along a direction onto Breps: every sample (spans refined to about a hundredth of the curve)
        /// goes to the nearest hit of its line along the direction with the Brep's mesh; runs of points that hit
        /// make the resulting polylines.
        /// </summary>
        public static Curve[] ProjectToBrep(Curve curve, IEnumerable<Brep> breps, Vector3d direction, double tolerance)
        {
            if (curve == null || breps == null || direction.IsZero) return new Curve[0];
            var result = new List<Curve>();
            var samples = curve.RefinedSamples(curve.GetLength() / 100.0);
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                var run = new List<Point3d>();
                foreach (var p in samples)
                {
                    if (brep.Shape.NearestLineHit(p, direction, out Point3d hit)) { run.Add(hit); continue; }
                    if (run.Count >= 2) result.Add(new PolylineCurve(run));
                    run = new List<Point3d>();
                }
                if (run.Count >= 2) result.Add(new PolylineCurve(run));
            }
            return result.ToArray();
        }

        // Sample points with spans longer than maxSpan subdivided.
        internal List<Point3d> RefinedSamples(double maxSpan)
        {
            var pts = new List<Point3d>();
            for (int i = 0; i < P.Length; i++)
            {
                if (i > 0 && maxSpan > 0)
                {
                    int n = (int)Math.Ceiling(P[i - 1].DistanceTo(P[i]) / maxSpan);
                    for (int k = 1; k < n; k++) pts.Add(P[i - 1] + (P[i] - P[i - 1]) * ((double)k / n));
                }
                pts.Add(P[i]);
            }
            return pts;
        }

        /// <summary>Region of a closed planar curve, as Clipper paths in the plane's coordinates.</summary>
        internal static PathsD RegionPaths(IEnumerable<Curve> curves, Plane plane)
        {
            var paths = new PathsD();
            foreach (var c in curves)
            {
                if (c == null || !c.IsClosed) continue;
                var pts = c.P.Take(c.P.Length - 1).Select(p => { plane.ClosestParameter(p, out double u, out double v); return new PointD(u, v); });
                paths.Add(new PathD(pts));
            }
            return paths;
        }

        // Clipper output back onto the plane, each loop closed, at the mean height of the inputs above the plane.
        internal static Curve[] RegionCurves(PathsD solution, Plane plane, double height)
        {
            var result = new List<Curve>();
            foreach (var loop in solution)
            {
                if (loop.Count < 3) continue;
                var pts = loop.Select(p => plane.PointAt(p.x, p.y, height)).ToList();
                pts.Add(pts[0]);
                result.Add(new PolylineCurve(pts));
            }
            return result.ToArray();
        }

        private static Plane BooleanPlane(Curve first, out double height)
        {
            height = 0;
            if (first == null || !first.TryGetPlane(out Plane plane, 1e-6)) plane = Plane.WorldXY;
            else if (Math.Abs(Math.Abs(plane.ZAxis * Vector3d.ZAxis) - 1) < 1e-9) plane = Plane.WorldXY;
            if (first != null && first.P.Length > 0) height = first.P.Average(p => plane.DistanceTo(p));
            return plane;
        }

        /// <summary>Planar boolean intersection of two closed curves (Clipper2), in the first curve's plane.</summary>
        public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance)
        {
            if (curveA == null || curveB == null || !curveA.IsClosed || !curveB.IsClosed) return new Curve[0];
            Plane plane = BooleanPlane(curveA, out double h);
            var sol = Clipper.Intersect(RegionPaths(new[] { curveA }, plane), RegionPaths(new[] { curveB }, plane), FillRule.NonZero, 6);
            return RegionCurves(sol, plane, h);
        }

        /// <summary>Planar boolean union of closed curves (Clipper2), in the first curve's plane.</summary>
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            var list = (curves ?? new Curve[0]).Where(c => c != null && c.IsClosed).ToList();
            if (list.Count == 0) return new Curve[0];
            Plane plane = BooleanPlane(list[0], out double h);
            var sol = Clipper.Union(RegionPaths(list, plane), new PathsD(), FillRule.NonZero, 6);
            return RegionCurves(sol, plane, h);
        }
    }

    public partial class PolyCurve
    {
        /// <summary>Adds a segment at the end (no check that it meets the current end).</summary>
        public bool Append(Curve curve)
        {
            if (curve == null || curve.P.Length < 2) return false;
            _segments.Add(curve.DuplicateCurve());
            Rebuild();
            return true;
        }

        public bool Append(Line line) => Append(new LineCurve(line));
        public bool Append(Arc arc) => Append(new ArcCurve(arc));
        public int SegmentCount => _segments.Count;
        public Curve SegmentCurve(int index) => index >= 0 && index < _segments.Count ? _segments[index] : null;
    }
}

namespace Rhino.Geometry
{
    public struct ControlPoint
    {
        public ControlPoint(Point3d pt) { Location = pt; Weight = 1.0; }
        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }

    public abstract partial class Curve
    {
        /// <summary>A NURBS form with the same samples; its control points are the sample points.</summary>
        public NurbsCurve ToNurbsCurve()
        {
            var c = new NurbsCurve();
            c.SetSamples(P, T, K);
            CopyUserDataTo(c);
            return c;
        }
    }

    public partial class NurbsCurve
    {
        public Collections.NurbsCurvePointList Points => new Collections.NurbsCurvePointList(this);
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>The curve's sample points as control points (weight 1).</summary>
    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        private readonly NurbsCurve _curve;
        internal NurbsCurvePointList(NurbsCurve curve) { _curve = curve; }
        public int Count => _curve.P.Length;
        public ControlPoint this[int index] => new ControlPoint(_curve.P[index]);
        public IEnumerator<ControlPoint> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
