/*
 * Builds an ordered list of toolpath curves interleaved with travel polylines at a safe Z. These
 * are an optional lead-in from above the first start down to it, a vertical lift after each curve,
 * and a three-point travel across to the next start and down onto it. Each travel goes into both
 * Combined and Travels and carries a user-dictionary flag, so a G-code writer can tell travels
 * from cuts. The settings overload takes the safe Z from the settings' SafeHeight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Injects "safe-height" rapids between toolpaths.
    /// Safe moves are PolylineCurves tagged with UserDictionary["mm_safe"] = true
    /// and always use the original XY footprint; curves are never reordered.
    /// </summary>
    public static class SafeheightUtils
    {
        /// <summary>
        /// Readers recognise travel moves by this exact key, as SafeMoveHelper does with the same
        /// string.
        /// </summary>
        private const string SafeFlagKey = "mm_safe";

        public static SafePathResult Inject(
            IList<Curve> curves,
            double safeZ,
            bool addInitialLeadIn = true,
            bool onlyLeadIfBelowSH = true,
            bool returnToSafeAtEnd = true,
            double? tol = null)
        {
            // Capacity is twice the curve count, at least 1; null or empty input returns this
            // result with both lists empty.
            var result = new SafePathResult
            {
                Combined = new List<Curve>(Math.Max(1, (curves?.Count ?? 0) * 2)),
                Travels = new List<PolylineCurve>()
            };

            if (curves == null || curves.Count == 0) return result;

            Point3d start0 = curves[0].PointAtStart;
            Point3d safeStart = new Point3d(start0.X, start0.Y, safeZ);

            // With the defaults, the lead-in is added only when the first start lies below safe Z;
            // start Z 5 with safe Z 10 gets one, start Z 12 does not.
            if (addInitialLeadIn && (!onlyLeadIfBelowSH || start0.Z < safeZ))
            {
                var travel = MakeTaggedSafePolyline(safeStart, start0);
                result.Travels.Add(travel);
                result.Combined.Add(travel);
            }


            for (int i = 0; i < curves.Count; i++)
            {
                Curve c = curves[i];
                result.Combined.Add(c);

                Point3d end = c.PointAtEnd;
                Point3d safeEnd = new Point3d(end.X, end.Y, safeZ);

                // lift at end XY to safe Z
                {
                    var travel = MakeTaggedSafePolyline(end, safeEnd);
                    result.Travels.Add(travel);
                    result.Combined.Add(travel);
                }

                if (i < curves.Count - 1) //safeheight lines
                {
                    Point3d nextStart = curves[i + 1].PointAtStart;
                    Point3d safeNextStart = new Point3d(nextStart.X, nextStart.Y, safeZ);

                    // This travel goes from above the current end across at safe Z to above the
                    // next start, then straight down to that start.
                    var travel = MakeTaggedSafePolyline(safeEnd, safeNextStart, nextStart);
                    result.Travels.Add(travel);
                    result.Combined.Add(travel);

                }
                else if (returnToSafeAtEnd)
                {
                    // For the last curve this adds a second polyline with the same end-to-safe-Z
                    // points as the lift above, e.g. (10,0,0) to (10,0,20) twice for safe Z 20.
                    var travel = MakeTaggedSafePolyline(end, safeEnd);

                    result.Travels.Add(travel);
                    result.Combined.Add(travel);
                }
            }

            return result;

        }

        public static SafePathResult Inject(
            IList<Curve> curves,
            BaseGCodeSettings settings,
            bool addInitialLeadIn = true,
            bool onlyLeadIfBelowSH = true,
            bool returnToSafeAtEnd = true,
            double? tol = null)
        {
            // A null settings object throws here, before any curve is looked at.
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            return Inject(curves, settings.SafeHeight, addInitialLeadIn, onlyLeadIfBelowSH, returnToSafeAtEnd, tol);
        }

        /// <summary>Creates a tagged safe polyline from the given points.</summary>
        private static PolylineCurve MakeTaggedSafePolyline(params Point3d[] pts)
        {
            var plc = new PolylineCurve(new Polyline(pts));
            plc.UserDictionary.Set(SafeFlagKey, true);
            return plc;
        }
    }
}
