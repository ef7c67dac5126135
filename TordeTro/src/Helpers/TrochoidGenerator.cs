/*
 * Turns a base curve into a trochoidal milling path. It steps along the curve by arc length and
 * puts each sample on a circle of the given radius around the curve point. The circle's angle
 * makes one full turn per advance distance, and a cubic interpolated curve is fitted through the
 * samples. The result holds that one curve, or a duplicate of the base curve when the path can't
 * be built, or nothing for a null or invalid input.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro.Helpers
{
    public static class TrochoidGenerator
    {
        public static List<Curve> Generate(Curve baseCurve, double tol, double radius, double advance)
        {
            var result = new List<Curve>();
            if (baseCurve == null || !baseCurve.IsValid)
                return result;

            // Radius is at least tol, and advance at least a quarter of the radius.
            radius = Math.Max(tol, radius);
            advance = Math.Max(radius * 0.25, advance);

            double totalLength = baseCurve.GetLength();
            if (totalLength <= tol)
            {
                result.Add(baseCurve.DuplicateCurve());
                return result;
            }

            Plane plane;
            if (!baseCurve.TryGetPlane(out plane, tol))
                plane = Plane.WorldXY;

            Vector3d planeNormal = plane.Normal;
            if (!planeNormal.Unitize())
                planeNormal = Vector3d.ZAxis;

            double proxyCycles = totalLength / advance;
            // Takes about 36 samples per loop, at least 64 and at most 12000; a curve 100 long
            // with advance 5 has 20 loops and gets 720 samples.
            int targetSamples = Math.Max(64, (int)Math.Ceiling(proxyCycles * 36.0));
            targetSamples = Math.Min(targetSamples, 12000);

            var pts = new List<Point3d>(targetSamples + 1);
            double step = totalLength / targetSamples;

            for (int i = 0; i <= targetSamples; i++)
            {
                // Min keeps the last sample from passing the curve's length through rounding.
                double length = Math.Min(totalLength, i * step);
                double t;
                if (!baseCurve.LengthParameter(length, out t))
                    continue;

                Point3d center = baseCurve.PointAt(t);
                Vector3d tangent = baseCurve.TangentAt(t);
                if (!tangent.Unitize())
                    continue;

                // Use base plane normal for consistent orientation in 2D region
                Vector3d lateral = Vector3d.CrossProduct(planeNormal, tangent);
                if (!lateral.Unitize())
                    continue;

                // Theta is tied to traveled material length, not parameter index.
                double theta = (2.0 * Math.PI) * (length / advance);
                Vector3d offset = (lateral * (Math.Cos(theta) * radius)) + (tangent * (Math.Sin(theta) * radius));
                pts.Add(center + offset);
            }

            if (pts.Count < 2)
            {
                result.Add(baseCurve.DuplicateCurve());
                return result;
            }

            Curve output = pts.Count >= 4
                ? Curve.CreateInterpolatedCurve(pts, 3)
                : new PolylineCurve(pts);

            if (output == null || !output.IsValid)
            {
                result.Add(baseCurve.DuplicateCurve());
                return result;
            }

            result.Add(output);
            return result;
        }
    }
}
