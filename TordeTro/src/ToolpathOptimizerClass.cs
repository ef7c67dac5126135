using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Orders toolpath curves to shorten rapid moves between cuts. Every method returns new or
    /// duplicated curves and leaves the caller's list untouched, except that OptimizeCurves keeps
    /// the input order when there are fewer than one curve.
    /// </summary>
    public static class ToolpathOptimizerClass
    {
        // Describes a curve's endpoint for optimization
        private struct CurveEndpoint
        {
            public Point3d Point;
            public bool IsStartPoint; // true if this is the start point of the curve, false if end point
            public int CurveIndex; // Index of the curve in the original list
        }

        // Optimize curve order with a nearest neighbor approach
        public static List<Curve> OptimizeCurves(List<Curve> inputCurves)
        {
            // Create a working copy of the input curves
            List<Curve> workingCurves = new List<Curve>(inputCurves);

            // List to store all endpoints for optimization
            List<CurveEndpoint> allEndpoints = new List<CurveEndpoint>();

            // Create endpoints list from all curves
            for (int i = 0; i < workingCurves.Count; i++)
            {
                // Each curve contributes two entries, so curve i owns endpoint indices 2i and
                // 2i+1, and either end can be picked as the entry point.
                allEndpoints.Add(new CurveEndpoint
                {
                    Point = workingCurves[i].PointAtStart,
                    IsStartPoint = true,
                    CurveIndex = i
                });

                allEndpoints.Add(new CurveEndpoint
                {
                    Point = workingCurves[i].PointAtEnd,
                    IsStartPoint = false,
                    CurveIndex = i
                });
            }

            List<Curve> optimizedCurves = new List<Curve>();

            // Start with the first endpoint
            if (allEndpoints.Count == 0)
                return optimizedCurves;

            // The chain is anchored at the start of the first input curve. That curve is not
            // consumed here; it is picked on the first pass at distance zero.
            CurveEndpoint currentEndpoint = allEndpoints[0];

            HashSet<int> processedCurves = new HashSet<int>();

            // Each pass consumes exactly one curve, so the loop runs once per curve. The null
            // check only fires if the set of processed curves and the endpoint list disagree.
            while (processedCurves.Count < workingCurves.Count)
            {
                // Find closest unprocessed endpoint
                var nextEndpoint = FindNextClosestEndpoint(currentEndpoint, processedCurves, allEndpoints);

                if (nextEndpoint == null)
                    break;

                // Process the found curve
                processedCurves.Add(nextEndpoint.Value.CurveIndex);

                // Prepare curve for proper orientation
                Curve processedCurve = workingCurves[nextEndpoint.Value.CurveIndex].DuplicateCurve();

                // If we found the end point, reverse the curve
                if (!nextEndpoint.Value.IsStartPoint)
                {
                    // Entering a curve at its end means cutting it backwards. The duplicate is
                    // reversed so the curve stored in the input list keeps its direction.
                    processedCurve.Reverse();
                }

                optimizedCurves.Add(processedCurve);

                // Update current endpoint to the end of the processed curve
                currentEndpoint = new CurveEndpoint
                {
                    CurveIndex = nextEndpoint.Value.CurveIndex,
                    IsStartPoint = false,
                    Point = processedCurve.PointAtEnd
                };
            }

            return optimizedCurves;
        }

        // Find the closest unprocessed endpoint
        private static CurveEndpoint? FindNextClosestEndpoint(
            CurveEndpoint currentEndpoint,
            HashSet<int> processedCurves,
            List<CurveEndpoint> allEndpoints)
        {
            // Squared 3D distance is compared against MaxValue, so any finite point wins. On ties
            // the earliest endpoint in list order is kept, because the comparison is strict.
            double minDistance = double.MaxValue;
            CurveEndpoint? closestEndpoint = null;

            foreach (var endpoint in allEndpoints)
            {
                // Skip already processed curves
                if (processedCurves.Contains(endpoint.CurveIndex))
                    continue;

                double distance = currentEndpoint.Point.DistanceToSquared(endpoint.Point);

                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestEndpoint = endpoint;
                }
            }

            return closestEndpoint;
        }

        // Z-grouping that preserves one layer at a time, then XY-optimizes inside each layer
        public enum LayerOrder { AscendingZ, DescendingZ }

        /// <summary>
        /// Cuts whole Z layers before moving to the next, then chains curves within each layer by
        /// XY distance. The default DescendingZ cuts the top layer first.
        /// </summary>
        public static List<Curve> OptimizeByZThenXY(
            List<Curve> inputCurves,
            double zTolerance = 1e-3,
            LayerOrder layerOrder = LayerOrder.DescendingZ,
            Point3d? xySeed = null)
        {
            if (inputCurves == null || inputCurves.Count == 0)
                return new List<Curve>();

            // 1) Group by quantized Z
            var groups = new Dictionary<double, List<(Curve crv, double z)>>();
            foreach (var crv in inputCurves)
            {
                // The layer is chosen from the average of the two endpoint Z values, not from the
                // full curve. A ramp from Z 0 to Z 2 lands in the Z 1 layer.
                double zMid = (crv.PointAtStart.Z + crv.PointAtEnd.Z) * 0.5;
                double zKey = QuantizeZ(zMid, zTolerance);

                if (!groups.TryGetValue(zKey, out var bucket))
                {
                    bucket = new List<(Curve, double)>();
                    groups[zKey] = bucket;
                }
                bucket.Add((crv, zMid));
            }

            // 2) Sort layers
            var orderedZ = groups.Keys.ToList();
            // Ascending numeric order of the quantized keys, reversed below for DescendingZ.
            orderedZ.Sort();                                      // ascending
            if (layerOrder == LayerOrder.DescendingZ) orderedZ.Reverse();

            // 3) Optimize within each Z-level using XY nearest-neighbour
            var result = new List<Curve>();
            // Without a seed, the first layer chains from the start of the first input curve. That
            // curve may not belong to the first layer cut.
            Point3d lastXY = xySeed ?? inputCurves[0].PointAtStart;

            foreach (var z in orderedZ)
            {
                var layerBucket = groups[z];
                var layerCurves = layerBucket.Select(t => t.crv).ToList();

                // XY optimisation inside this Z layer
                var layerOptimized = ChainNearestXY(layerCurves, lastXY);
                result.AddRange(layerOptimized);

                // update seed so next layer starts close
                if (layerOptimized.Count > 0) lastXY = layerOptimized[layerOptimized.Count - 1].PointAtEnd;
            }

            return result;
        }

        // ---------- Helper methods ----------
        private static double QuantizeZ(double z, double tol)
        {
            // A zero or negative tolerance disables grouping, and every distinct midpoint Z
            // becomes its own layer. With tol 0.5, Z 1.26 becomes round(2.52)*0.5 = 1.5.
            if (tol <= 0) return z;
            return Math.Round(z / tol) * tol;
        }

        private static List<Curve> ChainNearestXY(
            List<Curve> curves,
            Point3d seedXY)
        {
            // Duplicates are reversed in place, so the caller's curves keep their orientation.
            var pool = new List<Curve>(curves.Select(c => c.DuplicateCurve()));
            var chained = new List<Curve>();
            Point3d head = seedXY;

            while (pool.Count > 0)
            {
                int bestIndex = -1;
                bool bestReverse = false;
                double best = double.MaxValue;

                for (int i = 0; i < pool.Count; i++)
                {
                    var c = pool[i];
                    var s = c.PointAtStart;
                    var e = c.PointAtEnd;

                    // Z is ignored, so the chain goes by plan-view distance only. The start end
                    // wins an exact tie because the end test is a strict less-than.
                    var d2s = XYDistance2(head, s);
                    if (d2s < best) { best = d2s; bestIndex = i; bestReverse = false; }

                    var d2e = XYDistance2(head, e);
                    if (d2e < best) { best = d2e; bestIndex = i; bestReverse = true; }
                }

                // bestIndex is always set here, because the pool is non-empty and every finite
                // distance beats MaxValue.
                var next = pool[bestIndex];
                if (bestReverse) next.Reverse();

                chained.Add(next);
                head = next.PointAtEnd;
                pool.RemoveAt(bestIndex);
            }
            return chained;
        }

        private static double XYDistance2(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }
    }
}
