/*
 * Turns a set of curves into an ordered laser path. Valid curves are copied into entries that
 * carry their metadata, and each closed curve gets a nesting depth. The entries are grouped into
 * buckets by operation priority, pass index and, optionally, depth. Buckets run in order; inside
 * each, a greedy nearest-neighbour pass picks the curve whose start is closest to the current head
 * position, reversing open curves or moving closed seams when asked. Rapid moves bridge the gaps,
 * the head position carries over from one bucket to the next, and the plan also reports cut
 * length, rapid length and bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace TordeTro.Helpers;

/// <summary>
/// Orders laser job curves for machine output.
/// </summary>
public static class LaserJobPlanner
{
    /// <summary>
    /// Plans the machine path before output generation.
    /// </summary>
    public static LaserJobPlan Plan(
        IEnumerable<Curve> curves,
        Point3d? startPoint,
        double tolerance,
        bool insideFirst,
        bool reverseOpenCurves,
        bool adjustClosedSeams)
    {
        // Null input is rejected, but null or invalid items inside the sequence are skipped later
        // rather than failing.
        if (curves == null)
        {
            throw new ArgumentNullException(nameof(curves));
        }
        if (tolerance <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), "Tolerance must be greater than zero.");
        }

        // Entries hold duplicates, so orienting curves and moving seams never changes the caller's
        // geometry.
        var entries = BuildEntries(curves, tolerance);
        // When nothing is usable, the default plan has empty lists, zero lengths and empty bounds.
        if (entries.Count == 0)
        {
            return new LaserJobPlan();
        }

        var buckets = BuildBuckets(entries, insideFirst);
        var orderedCurves = new List<LaserPlannedCurve>(entries.Count);
        var rapidMoves = new List<LineCurve>();
        // With no start point, every candidate in the first bucket scores zero travel, so the
        // entry with the lowest SourceIndex goes first and gets no rapid move.
        Point3d? currentPoint = startPoint;

        foreach (var bucket in buckets)
        {
            // The bucket is copied because picked entries are removed; Remove matches the same
            // PlanEntry instance.
            var remaining = bucket.ToList();
            while (remaining.Count > 0)
            {
                var selected = SelectNextEntry(remaining, currentPoint, tolerance, reverseOpenCurves, adjustClosedSeams);
                remaining.Remove(selected.Entry);

                // A rapid move is only recorded from a valid previous point and only when the gap
                // is more than tolerance; smaller gaps are treated as continuous.
                if (currentPoint.HasValue && currentPoint.Value.IsValid && currentPoint.Value.DistanceTo(selected.StartPoint) > tolerance)
                {
                    rapidMoves.Add(new LineCurve(currentPoint.Value, selected.StartPoint));
                }

                orderedCurves.Add(new LaserPlannedCurve
                {
                    Curve = selected.Curve,
                    SourceIndex = selected.Entry.SourceIndex,
                    PassIndex = selected.Entry.PassIndex,
                    OperationType = selected.Entry.OperationType,
                    PowerScale = selected.Entry.PowerScale,
                    SpeedScale = selected.Entry.SpeedScale,
                    StartPoint = selected.StartPoint,
                    EndPoint = selected.EndPoint,
                });

                // The end of each chosen curve becomes the origin for the next choice, including
                // the first choice in the next bucket.
                currentPoint = selected.EndPoint;
            }
        }

        // Lengths are measured on the oriented duplicates; a null curve adds zero.
        var cutLength = orderedCurves.Sum(item => item.Curve?.GetLength() ?? 0.0);
        var rapidLength = rapidMoves.Sum(line => line.Line.Length);

        return new LaserJobPlan
        {
            OrderedCurves = orderedCurves,
            RapidMoves = rapidMoves,
            CutLength = cutLength,
            RapidLength = rapidLength,
            Bounds = ComputeBounds(orderedCurves.Select(item => item.Curve)),
        };
    }

    /// <summary>
    /// Reads metadata once per valid curve, then computes nesting among closed curves only.
    /// </summary>
    private static List<PlanEntry> BuildEntries(IEnumerable<Curve> curves, double tolerance)
    {
        var entries = new List<PlanEntry>();
        var sourceIndex = 0;

        foreach (var curve in curves)
        {
            if (curve == null || !curve.IsValid)
            {
                // The index still advances for skipped curves, so SourceIndex keeps the input
                // position: for [valid, null, valid] the entries get 0 and 2.
                sourceIndex++;
                continue;
            }

            var duplicate = curve.DuplicateCurve();
            // Priority is computed from the raw type, while the stored type is normalized; a blank
            // type gives priority 40 and is stored as "Contour". A missing pass index becomes 0.
            entries.Add(new PlanEntry
            {
                SourceIndex = sourceIndex,
                Curve = duplicate,
                IsClosed = duplicate.IsClosed,
                OperationType = NormalizeOperationType(LaserCurveMetadata.ReadOperationType(curve)),
                PassIndex = LaserCurveMetadata.ReadPassIndex(curve).GetValueOrDefault(),
                PowerScale = LaserCurveMetadata.ReadPowerScale(curve, 1.0),
                SpeedScale = LaserCurveMetadata.ReadSpeedScale(curve, 1.0),
                OperationPriority = GetOperationPriority(LaserCurveMetadata.ReadOperationType(curve)),
            });
            sourceIndex++;
        }

        var closedEntries = entries.Where(entry => entry.IsClosed).ToList();
        foreach (var entry in closedEntries)
        {
            entry.NestingDepth = ComputeNestingDepth(entry, closedEntries, tolerance);
        }

        return entries;
    }

    private static List<List<PlanEntry>> BuildBuckets(IReadOnlyList<PlanEntry> entries, bool insideFirst)
    {
        // When insideFirst is set, closed curves are keyed by negative depth, so deeper curves
        // sort first: a ring inside one other ring has key -1 and runs before its outer ring,
        // which has key 0. Open curves, or every curve when insideFirst is off, get int.MaxValue,
        // so they share one bucket per priority and pass that comes after the closed buckets.
        return entries
            .GroupBy(entry => new BucketKey(entry.OperationPriority, entry.PassIndex, insideFirst && entry.IsClosed ? -entry.NestingDepth : int.MaxValue))
            .OrderBy(group => group.Key.OperationPriority)
            .ThenBy(group => group.Key.PassIndex)
            .ThenBy(group => group.Key.DepthOrder)
            .Select(group => group.OrderBy(entry => entry.SourceIndex).ToList())
            .ToList();
    }

    /// <summary>
    /// Greedy choice by travel distance. The strict less-than keeps the earliest entry on ties,
    /// which keeps source order. It only throws on an empty list, and Plan never passes one.
    /// </summary>
    private static Selection SelectNextEntry(
        IReadOnlyList<PlanEntry> entries,
        Point3d? currentPoint,
        double tolerance,
        bool reverseOpenCurves,
        bool adjustClosedSeams)
    {
        Selection bestSelection = null;

        foreach (var entry in entries)
        {
            var candidate = PrepareSelection(entry, currentPoint, tolerance, reverseOpenCurves, adjustClosedSeams);
            if (bestSelection == null || candidate.TravelDistance < bestSelection.TravelDistance)
            {
                bestSelection = candidate;
            }
        }

        return bestSelection ?? throw new InvalidOperationException("Failed to select the next laser path.");
    }

    private static Selection PrepareSelection(
        PlanEntry entry,
        Point3d? currentPoint,
        double tolerance,
        bool reverseOpenCurves,
        bool adjustClosedSeams)
    {
        // Each trial works on a fresh copy, so reversing a curve or moving its seam while scoring
        // never changes the stored entry; only the winner's copy is kept.
        var curve = entry.Curve.DuplicateCurve();
        if (!currentPoint.HasValue || !currentPoint.Value.IsValid)
        {
            return new Selection(entry, curve, curve.PointAtStart, curve.PointAtEnd, 0.0);
        }

        if (curve.IsClosed)
        {
            // The seam is moved to the point nearest the head, so the closed curve starts there
            // and the travel distance is the closest approach. Without this the distance is
            // measured to the existing seam.
            if (adjustClosedSeams && curve.ClosestPoint(currentPoint.Value, out var parameter))
            {
                curve.ChangeClosedCurveSeam(parameter);
            }

            var closedStart = curve.PointAtStart;
            return new Selection(entry, curve, closedStart, curve.PointAtEnd, currentPoint.Value.DistanceTo(closedStart));
        }

        var start = curve.PointAtStart;
        var end = curve.PointAtEnd;
        var startDistance = currentPoint.Value.DistanceTo(start);
        var endDistance = currentPoint.Value.DistanceTo(end);

        // An open curve is reversed only when its end is closer by more than tolerance: with start
        // 10, end 9.5 and tolerance 1, 10.5 < 10 fails and the curve keeps its direction.
        if (reverseOpenCurves && endDistance + tolerance < startDistance)
        {
            curve.Reverse();
            return new Selection(entry, curve, curve.PointAtStart, curve.PointAtEnd, endDistance);
        }

        return new Selection(entry, curve, start, end, startDistance);
    }

    /// <summary>
    /// Depth counts how many other closed curves contain this one in the world XY plane; with three
    /// concentric rings the depths are 2, 1 and 0 from the inside out.
    /// </summary>
    private static int ComputeNestingDepth(PlanEntry entry, IReadOnlyList<PlanEntry> closedEntries, double tolerance)
    {
        var depth = 0;
        foreach (var candidate in closedEntries)
        {
            if (ReferenceEquals(entry, candidate))
            {
                continue;
            }

            try
            {
                var relationship = Curve.PlanarClosedCurveRelationship(entry.Curve, candidate.Curve, Plane.WorldXY, tolerance);
                if (relationship == RegionContainment.AInsideB)
                {
                    depth++;
                }
            }
            catch
            {
                // Nesting detection stays best-effort.
            }
        }

        return depth;
    }

    private static string NormalizeOperationType(string operationType)
    {
        return string.IsNullOrWhiteSpace(operationType) ? "Contour" : operationType.Trim();
    }

    private static int GetOperationPriority(string operationType)
    {
        // A blank type falls into the cut tier, the same as "Contour".
        if (string.IsNullOrWhiteSpace(operationType))
        {
            return 40;
        }

        var normalized = operationType.Trim().ToLowerInvariant();
        // The checks run in order and the first match wins, so "engrave cut" gets 0, not 40. Lower
        // values run earlier; an unknown type gets 50 and runs after the cuts.
        if (normalized.Contains("mark") || normalized.Contains("engrave"))
        {
            return 0;
        }
        if (normalized.Contains("raster"))
        {
            return 10;
        }
        if (normalized.Contains("hatch") || normalized.Contains("fill"))
        {
            return 20;
        }
        if (normalized.Contains("score"))
        {
            return 30;
        }
        if (normalized.Contains("contour") || normalized.Contains("cut") || normalized.Contains("outline"))
        {
            return 40;
        }
        return 50;
    }

    private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
    {
        var initialized = false;
        var union = BoundingBox.Empty;

        foreach (var curve in curves)
        {
            if (curve == null || !curve.IsValid)
            {
                continue;
            }

            // Passing true asks for an accurate box rather than a quick estimate.
            var box = curve.GetBoundingBox(true);
            if (!box.IsValid)
            {
                continue;
            }

            // The first valid box seeds the union, so the result never starts from the empty box.
            if (!initialized)
            {
                union = box;
                initialized = true;
            }
            else
            {
                union.Union(box);
            }
        }

        return initialized ? union : BoundingBox.Empty;
    }

    /// <summary>
    /// Result of planning a laser job.
    /// </summary>
    public sealed class LaserJobPlan
    {
        /// <summary>
        /// Cut curves in execution order.
        /// </summary>
        public IReadOnlyList<LaserPlannedCurve> OrderedCurves { get; init; } = Array.Empty<LaserPlannedCurve>();

        /// <summary>
        /// Optional rapid moves between cut curves.
        /// </summary>
        public IReadOnlyList<LineCurve> RapidMoves { get; init; } = Array.Empty<LineCurve>();

        /// <summary>
        /// Total length of the ordered cut curves.
        /// </summary>
        public double CutLength { get; init; }

        /// <summary>
        /// Rapid traversal length between cut curves.
        /// </summary>
        public double RapidLength { get; init; }

        /// <summary>
        /// Overall bounds of the ordered geometry.
        /// </summary>
        public BoundingBox Bounds { get; init; } = BoundingBox.Empty;
    }

    /// <summary>
    /// Curve entry in the planned order.
    /// </summary>
    public sealed class LaserPlannedCurve
    {
        /// <summary>
        /// The duplicate curve in the selected execution orientation.
        /// </summary>
        public Curve Curve { get; init; }

        /// <summary>
        /// Source geometry index before sanitizing and planning.
        /// </summary>
        public int SourceIndex { get; init; }

        /// <summary>
        /// Laser pass number.
        /// </summary>
        public int PassIndex { get; init; }

        /// <summary>
        /// Laser operation type.
        /// </summary>
        public string OperationType { get; init; }

        /// <summary>
        /// Per-curve power multiplier.
        /// </summary>
        public double PowerScale { get; init; }

        /// <summary>
        /// Per-curve speed multiplier.
        /// </summary>
        public double SpeedScale { get; init; }

        /// <summary>
        /// Start point after orientation normalization.
        /// </summary>
        public Point3d StartPoint { get; init; }

        /// <summary>
        /// End point after orientation normalization.
        /// </summary>
        public Point3d EndPoint { get; init; }
    }

    /// <summary>
    /// Mutable, because NestingDepth is filled in after every entry exists.
    /// </summary>
    private sealed class PlanEntry
    {
        public int SourceIndex { get; set; }
        public Curve Curve { get; set; }
        public bool IsClosed { get; set; }
        public string OperationType { get; set; }
        public int PassIndex { get; set; }
        public double PowerScale { get; set; }
        public double SpeedScale { get; set; }
        public int OperationPriority { get; set; }
        public int NestingDepth { get; set; }
    }

    /// <summary>
    /// One scored orientation of an entry; TravelDistance is the only thing compared when choosing.
    /// </summary>
    private sealed class Selection
    {
        public Selection(PlanEntry entry, Curve curve, Point3d startPoint, Point3d endPoint, double travelDistance)
        {
            Entry = entry;
            Curve = curve;
            StartPoint = startPoint;
            EndPoint = endPoint;
            TravelDistance = travelDistance;
        }

        public PlanEntry Entry { get; }
        public Curve Curve { get; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public double TravelDistance { get; }
    }

    /// <summary>
    /// A record struct compares by value, so GroupBy merges entries whose three key parts are
    /// equal.
    /// </summary>
    private readonly record struct BucketKey(int OperationPriority, int PassIndex, int DepthOrder);
}
