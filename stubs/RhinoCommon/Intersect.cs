// Part of the stand-in for RhinoCommon written for this project's callers: curve intersections.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// Crossings of a curve's sample polyline with the finite line. Collinear stretches within
        /// overlapTolerance give overlap events (crossings at their ends are dropped); crossings closer than tolerance to the last one are merged.
        /// </summary>
        public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curve == null || curve.P.Length < 2 || !line.IsValid) return new CurveIntersections(events);
            Point3d a = line.From; Vector3d d = line.Direction;
            double len = d.Length;
            Vector3d u = d / len;
            Vector3d n = Vector3d.CrossProduct(Vector3d.ZAxis, u);
            if (!n.Unitize()) n = Vector3d.XAxis;
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance), otol = Math.Max(overlapTolerance, tol);
            var p = curve.P; var t = curve.T;
            for (int i = 0; i + 1 < p.Length; i++)
            {
                double h0 = (p[i] - a) * n, h1 = (p[i + 1] - a) * n;
                double s0 = (p[i] - a) * u, s1 = (p[i + 1] - a) * u;
                if (Math.Abs(h0) <= otol && Math.Abs(h1) <= otol)
                {
                    double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(len, Math.Max(s0, s1));
                    if (hi - lo > tol)
                        events.Add(new IntersectionEvent { IsOverlap = true, PointA = line.PointAt(lo / len), PointA2 = line.PointAt(hi / len), ParameterA = t[i], ParameterB = lo / len });
                    continue;
                }
                if ((h0 > tol && h1 > tol) || (h0 < -tol && h1 < -tol)) continue;
                double f = Math.Abs(h1 - h0) < 1e-15 ? 0 : h0 / (h0 - h1);
                f = Math.Max(0, Math.Min(1, f));
                Point3d q = p[i] + (p[i + 1] - p[i]) * f;
                double s = (q - a) * u;
                if (s < -tol || s > len + tol) continue;
                Point3d onLine = line.PointAt(Math.Max(0, Math.Min(len, s)) / len);
                if (Math.Abs((q - onLine) * Vector3d.ZAxis) > tol) continue;
                if (events.Count > 0 && events[events.Count - 1].PointA.DistanceTo(q) <= tol) continue;
                if (events.Count > 0 && curve.IsClosed && i == p.Length - 2 && events[0].PointA.DistanceTo(q) <= tol) continue;
                events.Add(new IntersectionEvent { PointA = q, PointB = onLine, ParameterA = t[i] + (t[i + 1] - t[i]) * f, ParameterB = s / len });
            }
            // A crossing at the end of an overlap belongs to the overlap.
            events.RemoveAll(e => e.IsPoint && events.Exists(o => o.IsOverlap && new Line(o.PointA, o.PointA2).DistanceTo(e.PointA, true) <= tol));
            return new CurveIntersections(events);
        }
    }

    public class IntersectionEvent
    {
        public bool IsOverlap { get; internal set; }
        public bool IsPoint => !IsOverlap;
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) { _events = events; }
        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
