/*
 * Fills closed planar regions with milling polylines traced through a deterministic noise-based
 * direction field. SolveInstance reads the inputs and, when a milling stream with a tool is
 * connected, derives spacing, step and cut Z for any of those inputs that are unwired, then clamps
 * the values. Each region is mapped into world XY, and a square seed grid is laid over its
 * bounding box. From every seed inside the region, Trace walks backward and forward, and
 * CombineBidirectional joins the two walks into one path. The path is mapped back to the region's
 * plane at the cut Z and tagged by SetMarkMetadata. OrderNearest then sequences all paths and
 * builds the rapid-link previews, and a text summary reports the counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

using TordeTro.Helpers;

namespace TordeTro.Components;

public class NoiseGrainMillingComponent : GH_Component
{
    public NoiseGrainMillingComponent()
        : base(
            "Noise Grain Milling",
            "MillGrain",
            "Traces procedural grain/noise field lines inside closed regions for woodgrain, erosion, foam, or raked-sand milling textures.",
            "TordeTro",
            "Milling")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(
        GH_InputParamManager p)
    {
        p.AddCurveParameter(
            "Regions",
            "R",
            "Closed planar regions to fill with procedural grain paths.",
            GH_ParamAccess.list);

        p.AddNumberParameter(
            "Seed Spacing",
            "SS",
            "Spacing between grain seed points.",
            GH_ParamAccess.item,
            4.0);

        p.AddNumberParameter(
            "Step Length",
            "Step",
            "Tracing step length along the grain field.",
            GH_ParamAccess.item,
            1.0);

        p.AddIntegerParameter(
            "Max Steps",
            "Max",
            "Maximum tracing steps in each direction from each seed.",
            GH_ParamAccess.item,
            70);

        p.AddNumberParameter(
            "Base Angle",
            "A",
            "Dominant grain direction in degrees.",
            GH_ParamAccess.item,
            0.0);

        p.AddNumberParameter(
            "Noise Scale",
            "NS",
            "Spatial scale of the procedural noise field.",
            GH_ParamAccess.item,
            18.0);

        p.AddNumberParameter(
            "Noise Strength",
            "Amp",
            "Maximum angular deviation from the base direction in degrees.",
            GH_ParamAccess.item,
            55.0);

        p.AddNumberParameter(
            "Inertia",
            "I",
            "Direction smoothing from 0=no smoothing to 0.95=very smooth.",
            GH_ParamAccess.item,
            0.7);

        p.AddNumberParameter(
            "Cut Z",
            "Z",
            "Z value assigned to generated grain paths.",
            GH_ParamAccess.item,
            -0.5);

        p.AddIntegerParameter(
            "Seed",
            "Seed",
            "Deterministic procedural seed.",
            GH_ParamAccess.item,
            101);

        p.AddParameter(
            new TordeTro.Param_GCodeSettings(),
            "Milling Stream",
            "Stream",
            "Optional milling stream. When connected, unwired spacing/step/depth inputs can inherit from tool diameter and current Z.",
            GH_ParamAccess.item);

        // Index 10 is the Milling Stream, the only input marked optional; every other input has a
        // registered default.
        p[10].Optional = true;
    }

    protected override void RegisterOutputParams(
        GH_OutputParamManager p)
    {
        p.AddCurveParameter(
            "Grain Paths",
            "P",
            "Generated procedural grain milling paths.",
            GH_ParamAccess.list);

        p.AddPointParameter(
            "Seeds",
            "S",
            "Accepted grain seed points.",
            GH_ParamAccess.list);

        p.AddCurveParameter(
            "Preview Links",
            "L",
            "Rapid-link preview between generated grain paths.",
            GH_ParamAccess.list);

        p.AddTextParameter(
            "Summary",
            "Sum",
            "Readable noise grain generation summary.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(
        IGH_DataAccess DA)
    {
        var regions = new List<Curve>();

        // These locals repeat the registered defaults for inputs 1 through 9.
        double seedSpacing = 4.0;
        double stepLength = 1.0;
        int maxSteps = 70;
        double baseAngle = 0.0;
        double noiseScale = 18.0;
        double noiseStrength = 55.0;
        double inertia = 0.7;
        double cutZ = -0.5;
        int seed = 101;

        GH_GCodeSettings streamGoo = null;

        // With no region data the component returns without setting any output.
        if (!DA.GetDataList(0, regions))
            return;

        DA.GetData(1, ref seedSpacing);
        DA.GetData(2, ref stepLength);
        DA.GetData(3, ref maxSteps);
        DA.GetData(4, ref baseAngle);
        DA.GetData(5, ref noiseScale);
        DA.GetData(6, ref noiseStrength);
        DA.GetData(7, ref inertia);
        DA.GetData(8, ref cutZ);
        DA.GetData(9, ref seed);
        DA.GetData(10, ref streamGoo);

        var stream =
            streamGoo?.Value as MillingGCodeSettings;

        // The diameter is 0 when no stream is connected, the value is not MillingGCodeSettings, or
        // the stream has no tool; in those cases nothing is inherited.
        double toolDiameter =
            stream?.Tool?.Diameter ?? 0.0;

        // Only unwired inputs inherit from the tool. For example, a 6-unit tool gives a seed
        // spacing of 7.5 and a step of 2.1.
        if (toolDiameter > 0.0)
        {
            if (Params.Input[1].SourceCount == 0)
                seedSpacing = toolDiameter * 1.25;

            if (Params.Input[2].SourceCount == 0)
                stepLength = toolDiameter * 0.35;
        }

        // Cut Z inherits the stream's Z only when that Z is non-zero. A stream sitting at Z 0
        // leaves the -0.5 default in place.
        if (Params.Input[8].SourceCount == 0 &&
            stream != null &&
            Math.Abs(stream.CurrentPosition.Z) > 1e-9)
        {
            cutZ = stream.CurrentPosition.Z;
        }

        double tolerance =
            RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

        // Spacing and step are clamped to at least the tolerance so the grid and trace loops
        // always advance. Noise scale is kept non-zero because DirectionAt divides by it. Inertia
        // is capped at 0.95 so the local field always contributes at least 5% of each step's
        // direction.
        seedSpacing = Math.Max(tolerance, seedSpacing);
        stepLength = Math.Max(tolerance, stepLength);
        maxSteps = Math.Max(1, maxSteps);
        noiseScale = Math.Max(tolerance, noiseScale);
        inertia = Math.Max(0.0, Math.Min(0.95, inertia));

        var paths = new List<Curve>();
        var seeds = new List<Point3d>();

        int skippedRegions = 0;
        int candidateSeeds = 0;
        int shortTraces = 0;

        foreach (var source in regions)
        {
            // Null, invalid or open curves are counted as skipped and produce no seeds.
            if (source == null ||
                !source.IsValid ||
                !source.IsClosed)
            {
                skippedRegions++;
                continue;
            }

            var original = source.DuplicateCurve();

            // When no plane is found, WorldXY is used, so toWorld and fromWorld are identity
            // transforms.
            if (!original.TryGetPlane(
                out Plane sourcePlane,
                tolerance))
            {
                sourcePlane = Plane.WorldXY;
            }

            // All tracing and containment tests run on the mapped copy in world XY. fromWorld
            // carries the results back into the region's own plane.
            var toWorld = Transform.PlaneToPlane(
                sourcePlane,
                Plane.WorldXY);

            var fromWorld = Transform.PlaneToPlane(
                Plane.WorldXY,
                sourcePlane);

            var planar = original.DuplicateCurve();
            planar.Transform(toWorld);

            var bounds = planar.GetBoundingBox(true);

            // Bounds are snapped outward to multiples of the spacing so grid points fall on a
            // fixed lattice. For example, X bounds 3.2 to 13.9 with spacing 4 give columns at 0,
            // 4, 8, 12 and 16.
            double minX =
                Math.Floor(bounds.Min.X / seedSpacing) *
                seedSpacing;

            double maxX =
                Math.Ceiling(bounds.Max.X / seedSpacing) *
                seedSpacing;

            double minY =
                Math.Floor(bounds.Min.Y / seedSpacing) *
                seedSpacing;

            double maxY =
                Math.Ceiling(bounds.Max.Y / seedSpacing) *
                seedSpacing;

            // Adding the tolerance keeps the last row or column from being lost to floating-point
            // drift in the repeated additions.
            for (double x = minX; x <= maxX + tolerance; x += seedSpacing)
            {
                for (double y = minY;
                     y <= maxY + tolerance;
                     y += seedSpacing)
                {
                    // Every grid point is counted, including those that fall outside the region.
                    candidateSeeds++;

                    var point = new Point3d(x, y, 0.0);

                    if (!IsInside(planar, point, tolerance))
                        continue;

                    // A sign of -1 reverses the field direction, so this walk runs opposite to the
                    // forward trace. Both walks start at the same seed.
                    var backward = Trace(
                        point,
                        -1.0,
                        planar,
                        baseAngle,
                        noiseScale,
                        noiseStrength,
                        inertia,
                        stepLength,
                        maxSteps,
                        seed,
                        tolerance);

                    var forward = Trace(
                        point,
                        1.0,
                        planar,
                        baseAngle,
                        noiseScale,
                        noiseStrength,
                        inertia,
                        stepLength,
                        maxSteps,
                        seed,
                        tolerance);

                    var combined =
                        CombineBidirectional(
                            backward,
                            forward);

                    // A single point means both walks stopped before their first step. The seed is
                    // then counted as a short trace and is not added to the Seeds output.
                    if (combined.Count < 2)
                    {
                        shortTraces++;
                        continue;
                    }

                    var transformed =
                        new List<Point3d>();

                    foreach (var p0 in combined)
                    {
                        var p = p0;
                        p.Transform(fromWorld);
                        // Z is overwritten after mapping back, so points from a tilted region end
                        // up flat at the cut Z rather than staying on the region's plane.
                        p.Z = cutZ;
                        transformed.Add(p);
                    }

                    var curve =
                        new PolylineCurve(transformed);

                    // The index is paths.Count before the add, so marks are numbered from 0 in
                    // generation order, not in the order the output is later sorted.
                    SetMarkMetadata(
                        curve,
                        "NoiseGrain",
                        paths.Count,
                        cutZ,
                        noiseScale,
                        noiseStrength);

                    paths.Add(curve);

                    var accepted = point;
                    accepted.Transform(fromWorld);
                    accepted.Z = cutZ;
                    seeds.Add(accepted);
                }
            }
        }

        // Paths are reordered into a nearest-neighbour sequence; links receives the connecting
        // lines between them.
        var ordered = OrderNearest(paths, out var links);

        DA.SetDataList(0, ordered);
        DA.SetDataList(1, seeds);
        DA.SetDataList(2, links);

        DA.SetData(
            3,
            $"Input Regions: {regions.Count}\n" +
            $"Skipped Regions: {skippedRegions}\n" +
            $"Candidate Seeds: {candidateSeeds}\n" +
            $"Accepted Seeds: {seeds.Count}\n" +
            $"Grain Paths: {ordered.Count}\n" +
            $"Short Traces: {shortTraces}\n" +
            $"Seed Spacing: {seedSpacing:0.###}\n" +
            $"Step Length: {stepLength:0.###}\n" +
            $"Noise Scale: {noiseScale:0.###}\n" +
            $"Noise Strength: {noiseStrength:0.###}\n" +
            $"Stream Tool Diameter: {(toolDiameter > 0.0 ? toolDiameter.ToString("0.###") : "None")}\n" +
            $"Cut Z: {cutZ:0.###}");

        if (ordered.Count == 0)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Warning,
                "Noise Grain Milling generated no paths. Check closed regions, seed spacing, and tracing settings.");
        }
    }

    /// <summary>
    /// Walks from the seed in fixed steps, blending the previous heading with the local field
    /// heading by the inertia weight. It stops after maxSteps or at the first step whose end falls
    /// outside the region. The returned list always begins with the seed, so it holds between 1 and
    /// maxSteps + 1 points. The starting heading is the field direction at the seed, so the first
    /// step follows the field exactly.
    /// </summary>
    private static List<Point3d> Trace(
        Point3d seedPoint,
        double sign,
        Curve region,
        double baseAngle,
        double noiseScale,
        double noiseStrength,
        double inertia,
        double stepLength,
        int maxSteps,
        int seed,
        double tolerance)
    {
        var pts = new List<Point3d> { seedPoint };
        var current = seedPoint;

        var previousDirection =
            DirectionAt(
                current,
                baseAngle,
                noiseScale,
                noiseStrength,
                seed) * sign;

        for (int i = 0; i < maxSteps; i++)
        {
            var local =
                DirectionAt(
                    current,
                    baseAngle,
                    noiseScale,
                    noiseStrength,
                    seed) * sign;

            // With inertia 0.7, each step uses 70% of the previous heading and 30% of the local
            // one. If the blend has zero length, for example when the two headings are opposite,
            // Unitize fails and the local heading is used instead.
            var direction =
                previousDirection * inertia +
                local * (1.0 - inertia);

            if (!direction.Unitize())
                direction = local;

            var next = new Point3d(
                current.X + direction.X * stepLength,
                current.Y + direction.Y * stepLength,
                0.0);

            // Boundary points count as inside, so a walk can end exactly on the region edge.
            if (!IsInside(region, next, tolerance))
                break;

            pts.Add(next);

            current = next;
            previousDirection = direction;
        }

        return pts;
    }

    /// <summary>
    /// Divides the position by noiseScale, so the field changes over distances of roughly that
    /// size. It maps the noise from [0,1] to [-1,1], scales that by noiseStrength degrees, and adds
    /// the base angle. For example, base 0, strength 55 and noise 0.75 give 27.5 degrees. The
    /// cosine/sine vector is already unit length; the fallback covers only degenerate input.
    /// </summary>
    private static Vector2d DirectionAt(
        Point3d point,
        double baseAngle,
        double noiseScale,
        double noiseStrength,
        int seed)
    {
        double nx = point.X / noiseScale;
        double ny = point.Y / noiseScale;

        double noise =
            ValueNoise(nx, ny, seed);

        double angleDegrees =
            baseAngle +
            (noise * 2.0 - 1.0) * noiseStrength;

        double angle =
            RhinoMath.ToRadians(angleDegrees);

        var direction = new Vector2d(
            Math.Cos(angle),
            Math.Sin(angle));

        if (!direction.Unitize())
            return new Vector2d(1, 0);

        return direction;
    }

    /// <summary>
    /// Bilinearly interpolates hashed values at the four integer lattice corners around the point,
    /// weighted by Smooth. Each result is a convex blend of values in [0,1], so it stays in [0,1]
    /// and changes continuously across cell edges.
    /// </summary>
    private static double ValueNoise(
        double x,
        double y,
        int seed)
    {
        int x0 = (int)Math.Floor(x);
        int y0 = (int)Math.Floor(y);

        double tx = Smooth(x - x0);
        double ty = Smooth(y - y0);

        double h00 = Hash01(x0, y0, seed);
        double h10 = Hash01(x0 + 1, y0, seed);
        double h01 = Hash01(x0, y0 + 1, seed);
        double h11 = Hash01(x0 + 1, y0 + 1, seed);

        return Lerp(
            Lerp(h00, h10, tx),
            Lerp(h01, h11, tx),
            ty);
    }

    /// <summary>
    /// Mixes the corner coordinates and the seed with wrapping integer arithmetic. Masking off the
    /// sign bit gives a non-negative value that is divided into [0,1]. The same corner and seed
    /// always give the same value.
    /// </summary>
    private static double Hash01(
        int x,
        int y,
        int seed)
    {
        unchecked
        {
            int h = seed;

            h = h * 374761393 + x * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            h += y * 1442695041;
            h ^= (h >> 16);

            return (h & int.MaxValue) / (double)int.MaxValue;
        }
    }

    /// <summary>
    /// Tests against WorldXY, so callers must pass the region after it has been mapped into world
    /// XY.
    /// </summary>
    private static bool IsInside(
        Curve region,
        Point3d point,
        double tolerance)
    {
        var containment =
            region.Contains(
                point,
                Plane.WorldXY,
                tolerance);

        return containment == PointContainment.Inside ||
               containment == PointContainment.Coincident;
    }

    /// <summary>
    /// The backward walk is reversed and its element 0 is skipped because the forward walk also
    /// starts at the seed, so the seed appears once. For example, backward [S,b1,b2] and forward
    /// [S,f1] give [b2,b1,S,f1].
    /// </summary>
    private static List<Point3d> CombineBidirectional(
        List<Point3d> backward,
        List<Point3d> forward)
    {
        var result = new List<Point3d>();

        for (int i = backward.Count - 1; i >= 1; i--)
            result.Add(backward[i]);

        result.AddRange(forward);

        return result;
    }

    /// <summary>
    /// Greedy nearest-neighbour ordering that starts at the first curve's start point. At each pass
    /// it takes the remaining curve whose start or end is closest to the cursor, reversing it when
    /// its end is closer. On a tie the start wins because the comparisons are strict. It works on
    /// duplicates, so the input curves are not reversed. The cost grows with the square of the
    /// curve count.
    /// </summary>
    private static List<Curve> OrderNearest(
        IEnumerable<Curve> source,
        out List<Curve> links)
    {
        links = new List<Curve>();

        var remaining = new List<Curve>();

        foreach (var curve in source)
        {
            if (curve != null && curve.IsValid)
                remaining.Add(curve.DuplicateCurve());
        }

        var ordered = new List<Curve>();

        var cursor =
            remaining.Count > 0
                ? remaining[0].PointAtStart
                : Point3d.Origin;

        while (remaining.Count > 0)
        {
            int bestIndex = 0;
            bool reverse = false;

            double best =
                double.PositiveInfinity;

            for (int i = 0; i < remaining.Count; i++)
            {
                double a =
                    remaining[i].PointAtStart.DistanceTo(cursor);

                double b =
                    remaining[i].PointAtEnd.DistanceTo(cursor);

                if (a < best)
                {
                    best = a;
                    bestIndex = i;
                    reverse = false;
                }

                if (b < best)
                {
                    best = b;
                    bestIndex = i;
                    reverse = true;
                }
            }

            var curve = remaining[bestIndex];
            remaining.RemoveAt(bestIndex);

            if (reverse)
                curve.Reverse();

            // The first curve starts exactly at the cursor, so it gets no link. Paths that already
            // touch are also joined without a link.
            if (cursor.DistanceTo(curve.PointAtStart) > 1e-9)
            {
                links.Add(
                    new LineCurve(
                        cursor,
                        curve.PointAtStart));
            }

            ordered.Add(curve);
            cursor = curve.PointAtEnd;
        }

        return ordered;
    }

    /// <summary>
    /// Each key is written in its own try block, so a failure on one key still lets the others be
    /// stored.
    /// </summary>
    private static void SetMarkMetadata(
        Curve curve,
        string type,
        int index,
        double cutZ,
        double noiseScale,
        double noiseStrength)
    {
        try
        {
            curve.UserDictionary.Set(
                "MillingMarkType",
                type);
        }
        catch
        {
        }

        try
        {
            curve.UserDictionary.Set(
                "MarkIndex",
                index);
        }
        catch
        {
        }

        try
        {
            curve.UserDictionary.Set(
                "CutZ",
                cutZ);
        }
        catch
        {
        }

        try
        {
            curve.UserDictionary.Set(
                "NoiseScale",
                noiseScale);
        }
        catch
        {
        }

        try
        {
            curve.UserDictionary.Set(
                "NoiseStrength",
                noiseStrength);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Smoothstep 3t²−2t³ has zero slope at 0 and 1, so the interpolated noise has no creases at
    /// cell edges. At t = 0.5 it returns 0.5.
    /// </summary>
    private static double Smooth(double t)
    {
        return t * t * (3.0 - 2.0 * t);
    }

    private static double Lerp(
        double a,
        double b,
        double t)
    {
        return a + (b - a) * t;
    }

    /// <summary>
    /// Grasshopper identifies the component in saved definitions by this GUID, so it must not
    /// change.
    /// </summary>
    public override Guid ComponentGuid =>
        new Guid("72382E3B-AF8C-4EA2-BD53-B357C25A5A5F");

    protected override Bitmap Icon =>
        IconLoader.Load("MillNoiseGrainIcon.png");
}
