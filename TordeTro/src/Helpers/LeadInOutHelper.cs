using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using TordeTro.Parameters;

namespace TordeTro.Helpers
{
    /// <summary>
    /// Builds the entry and exit moves of a toolpath from LeadInOutOptions. Paths are taken as cut in planes
    /// parallel to World XY: tangents are read in XY and ramps, plunges and helices descend along Z.
    /// The curves come back in cutting order: entry moves, a copy of the path, exit moves.
    /// </summary>
    public static class LeadInOutHelper
    {
        private const int HelixSegmentsPerTurn = 36;

        public static IEnumerable<Curve> BuildWithLeads(Curve path, LeadInOutOptions options)
        {
            return Build(path, options ?? new LeadInOutOptions(), null);
        }

        /// <summary>
        /// As BuildWithLeads, but each lead must stay clear of the boundaries (measured in XY) by the clearance,
        /// or by the path end's own distance to them when that is smaller. A lead that does not is tried on the
        /// other side of the path, then at half size (three times); an exit that still does not fit is left out,
        /// and such an entry becomes a plunge of EntryRampDepth onto the path start.
        /// </summary>
        public static IEnumerable<Curve> BuildWithLeads(Curve path, LeadInOutOptions options, List<Curve> boundaries, double clearance, double tolerance)
        {
            options = options ?? new LeadInOutOptions();
            var flat = (boundaries ?? new List<Curve>()).Where(b => b != null).Select(b => Curve.ProjectToPlane(b, Plane.WorldXY)).ToList();
            if (flat.Count == 0 || clearance <= 0) return BuildWithLeads(path, options);
            return Build(path, options, lead => IsClear(lead.Curve, lead.Junction, flat, clearance, tolerance));
        }

        private sealed class Lead
        {
            public Curve Curve;
            public Point3d Junction;
        }

        private static List<Curve> Build(Curve path, LeadInOutOptions o, Func<Lead, bool> accept)
        {
            var result = new List<Curve>();
            if (path == null) return result;
            Curve body = path.DuplicateCurve();

            if (o.EnableLeadIn)
            {
                Curve entry = Choose((side, scale) => Entry(body, o, side, scale), accept);
                if (entry == null && accept != null && o.EntryType != EntryStrategyType.Plunge)
                {
                    // Nothing fitted: drop straight down instead, which stays above the path start.
                    var plunge = new LeadInOutOptions { EntryType = EntryStrategyType.Plunge, EntryRampDepth = o.EntryRampDepth };
                    entry = Entry(body, plunge, 1, 1.0)?.Curve;
                }
                if (entry != null) result.Add(entry);
            }

            result.Add(body);

            if (o.EnableLeadOut && o.ExitType != ExitStrategyType.None)
            {
                Curve exit = Choose((side, scale) => Exit(body, o, side, scale), accept);
                if (exit != null) result.Add(exit);
            }
            return result;
        }

        // Tries the preferred side, then the other side, at full size and then halved three times, until the
        // check accepts a lead.
        private static Curve Choose(Func<int, double, Lead> make, Func<Lead, bool> accept)
        {
            if (accept == null) return make(PreferredSide, 1.0)?.Curve;
            for (double scale = 1.0; scale >= 0.125; scale /= 2)
                foreach (int side in new[] { PreferredSide, -PreferredSide })
                {
                    var lead = make(side, scale);
                    if (lead == null) return null;
                    if (accept(lead)) return lead.Curve;
                }
            return null;
        }

        // +1: the lead lies to the left of the direction of travel; -1: to the right.
        private const int PreferredSide = 1;

        private static Lead Entry(Curve path, LeadInOutOptions o, int side, double scale)
        {
            Point3d s = path.PointAtStart;
            Vector3d t = FlatTangent(path, true);
            switch (o.EntryType)
            {
                case EntryStrategyType.Plunge:
                    if (o.EntryRampDepth <= 0) return null;
                    return new Lead { Curve = new LineCurve(s + Vector3d.ZAxis * o.EntryRampDepth, s), Junction = s };
                case EntryStrategyType.LinearRamp:
                    if (t.IsZero || o.EntryLength * scale <= 0) return null;
                    return new Lead { Curve = new LineCurve(s - t * (o.EntryLength * scale) + Vector3d.ZAxis * Math.Max(0, o.EntryRampDepth), s), Junction = s };
                case EntryStrategyType.ArcLeadIn:
                    {
                        var arc = TangentArc(s, t, o.EntryArcRadius * scale, o.EntryArcSweepDeg, OutsideSide(path, s, t, side), true);
                        return arc == null ? null : new Lead { Curve = arc, Junction = s };
                    }
                case EntryStrategyType.HelicalRamp:
                    {
                        var helix = Helix(s, t, o.HelixRadius * scale, o.HelixPitch, o.HelixTurns, OutsideSide(path, s, t, side));
                        return helix == null ? null : new Lead { Curve = helix, Junction = s };
                    }
            }
            return null;
        }

        private static Lead Exit(Curve path, LeadInOutOptions o, int side, double scale)
        {
            Point3d e = path.PointAtEnd;
            Vector3d t = FlatTangent(path, false);
            if (t.IsZero) return null;
            switch (o.ExitType)
            {
                case ExitStrategyType.LinearRampOut:
                    if (o.ExitLength * scale <= 0) return null;
                    return new Lead { Curve = new LineCurve(e, e + t * (o.ExitLength * scale) + Vector3d.ZAxis * Math.Max(0, o.ExitRampHeight)), Junction = e };
                case ExitStrategyType.ArcLeadOut:
                    {
                        var arc = TangentArc(e, t, o.ExitArcRadius * scale, o.ExitArcSweepDeg, OutsideSide(path, e, t, side), false);
                        return arc == null ? null : new Lead { Curve = arc, Junction = e };
                    }
            }
            return null;
        }

        // Unit tangent at the start or end, flattened into XY.
        private static Vector3d FlatTangent(Curve path, bool atStart)
        {
            Vector3d t = path.TangentAt(atStart ? path.Domain.T0 : path.Domain.T1);
            t.Z = 0;
            return t.Unitize() ? t : Vector3d.Zero;
        }

        // For a closed path the preferred side is the outside of the loop (the right of travel for a
        // counter-clockwise loop); for an open path, the left of travel. side = -1 swaps it.
        private static int OutsideSide(Curve path, Point3d p, Vector3d t, int side)
        {
            int preferred = 1;
            if (path.IsClosed)
            {
                var orientation = path.ClosedCurveOrientation(Plane.WorldXY);
                if (orientation == CurveOrientation.CounterClockwise) preferred = -1;
            }
            return preferred * side;
        }

        /// <summary>
        /// Arc of the given radius and sweep that meets point p with tangent t: ending there for an entry, starting
        /// there for an exit. The centre lies to the left of t for side +1, to the right for -1.
        /// </summary>
        private static Curve TangentArc(Point3d p, Vector3d t, double radius, double sweepDeg, int side, bool entry)
        {
            if (t.IsZero || radius <= 0 || sweepDeg <= 0) return null;
            double sweep = RhinoMath.ToRadians(Math.Min(sweepDeg, 359.0));
            Vector3d left = Vector3d.CrossProduct(Vector3d.ZAxis, t);
            Point3d c = p + left * (radius * side);
            // Travel around a centre on the left is counter-clockwise about +Z.
            double dir = side;
            Vector3d r = p - c;
            Point3d Along(double a) { var v = r; v.Rotate(a, Vector3d.ZAxis); return c + v; }
            Point3d far = Along(entry ? -dir * sweep : dir * sweep);
            Point3d mid = Along((entry ? -dir : dir) * sweep / 2);
            var arc = entry ? new Arc(far, mid, p) : new Arc(p, mid, far);
            return arc.IsValid ? new ArcCurve(arc) : null;
        }

        /// <summary>
        /// Helix around a centre one radius to the given side of p, turning in the direction of travel and
        /// descending pitch per turn, that ends at p.
        /// </summary>
        private static Curve Helix(Point3d p, Vector3d t, double radius, double pitch, double turns, int side)
        {
            if (radius <= 0 || turns <= 0) return null;
            if (t.IsZero) t = Vector3d.XAxis;
            Vector3d left = Vector3d.CrossProduct(Vector3d.ZAxis, t);
            Point3d c = p + left * (radius * side);
            double total = 2 * Math.PI * turns;
            int n = Math.Max(8, (int)Math.Ceiling(HelixSegmentsPerTurn * turns));
            var pts = new List<Point3d>();
            for (int i = 0; i <= n; i++)
            {
                double f = (double)i / n;
                Vector3d v = p - c;
                v.Rotate(side * (f - 1) * total, Vector3d.ZAxis);
                pts.Add(c + v + Vector3d.ZAxis * (pitch * turns * (1 - f)));
            }
            return new PolylineCurve(pts);
        }

        private static bool IsClear(Curve lead, Point3d junction, List<Curve> boundaries, double clearance, double tolerance)
        {
            var flatLead = Curve.ProjectToPlane(lead, Plane.WorldXY);
            var flatJunction = new Point3d(junction.X, junction.Y, 0);
            double junctionDistance = Distance(boundaries, flatJunction);
            double required = Math.Min(clearance, junctionDistance) - Math.Max(tolerance, 1e-9);
            foreach (var b in boundaries)
                foreach (var ev in Intersection.CurveCurve(flatLead, b, tolerance, tolerance))
                    if (ev.PointA.DistanceTo(flatJunction) > Math.Max(tolerance, 1e-9)) return false;
            int samples = 32;
            for (int i = 0; i <= samples; i++)
            {
                Point3d q = flatLead.PointAtNormalizedLength((double)i / samples);
                if (Distance(boundaries, q) < required) return false;
            }
            return true;
        }

        private static double Distance(List<Curve> curves, Point3d p)
        {
            double best = double.MaxValue;
            foreach (var c in curves)
                if (c.ClosestPoint(p, out double t)) best = Math.Min(best, c.PointAt(t).DistanceTo(p));
            return best;
        }
    }
}
