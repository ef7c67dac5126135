/*
 * Checks sampled nonplanar print paths against user limits and reports where they fail.
 * SolveInstance clamps the inputs and turns each curve into a polyline whose spans are no longer
 * than the sample step. It then walks each polyline segment by segment, testing slope from
 * horizontal, Z rise, the turn into the next segment and, through HasBodyCollision, clearance
 * above the segment midpoint. Each failing segment adds its midpoint and a line copy to the risk
 * outputs. Limit messages are gathered without duplicates, and the maxima seen feed the text
 * summary and a warning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMNonplanarSafety : GH_Component
    {
        public FDMNonplanarSafety()
            : base("FDM Nonplanar Safety", "FDMSafety",
                "Checks experimental nonplanar paths for excessive slope, abrupt Z changes, sharp turns, and approximate nozzle-body collisions.",
                "TordeTro", "FDM")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("15533734-BE93-4F9C-B5D9-8C558D1C28D8");
        protected override Bitmap Icon => Helpers.IconLoader.Load("nonplanar.png");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Paths", "P", "Nonplanar FDM paths to inspect.", GH_ParamAccess.list);
            p.AddBrepParameter("Obstacles", "O", "Optional printed part, fixtures, or other collision obstacles.", GH_ParamAccess.list);
            // Left unconnected, the obstacle list stays empty and the collision test never finds a
            // hit, so only the geometric limits apply.
            p[1].Optional = true;
            p.AddNumberParameter("Sample Step", "Step", "Maximum distance between safety samples.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Max Slope", "Slope", "Maximum path slope from horizontal in degrees.", GH_ParamAccess.item, 25.0);
            p.AddNumberParameter("Max Z Step", "dZ", "Maximum Z change between adjacent samples.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Max Turn", "Turn", "Maximum direction change between adjacent segments in degrees.", GH_ParamAccess.item, 100.0);
            p.AddNumberParameter("Body Radius", "R", "Approximate nozzle/body collision radius.", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Body Height", "H", "Height above the nozzle tip at which body clearance is tested.", GH_ParamAccess.item, 5.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Safe", "Safe", "True when no risky samples were found.", GH_ParamAccess.item);
            p.AddPointParameter("Risk Points", "RP", "Points where one or more safety limits were exceeded.", GH_ParamAccess.list);
            p.AddCurveParameter("Risk Segments", "RS", "Path segments associated with safety risks.", GH_ParamAccess.list);
            p.AddNumberParameter("Slope Angles", "A", "Slope angle per sampled segment.", GH_ParamAccess.list);
            p.AddTextParameter("Issues", "I", "Unique safety issue descriptions.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable nonplanar safety summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            var obstacles = new List<Brep>();
            double step = 0.5, maxSlope = 25.0, maxZStep = 0.5, maxTurn = 100.0, bodyRadius = 5.0, bodyHeight = 5.0;
            if (!DA.GetDataList(0, paths)) return;
            DA.GetDataList(1, obstacles);
            DA.GetData(2, ref step);
            DA.GetData(3, ref maxSlope);
            DA.GetData(4, ref maxZStep);
            DA.GetData(5, ref maxTurn);
            DA.GetData(6, ref bodyRadius);
            DA.GetData(7, ref bodyHeight);

            // The step floor keeps the polyline from needing an unbounded number of spans. Slope
            // and turn are held to the 0–90 and 0–180 degree ranges their measured angles can
            // take, and negative distances become zero.
            step = Math.Max(0.01, step);
            maxSlope = Math.Max(0.0, Math.Min(90.0, maxSlope));
            maxZStep = Math.Max(0.0, maxZStep);
            maxTurn = Math.Max(0.0, Math.Min(180.0, maxTurn));
            bodyRadius = Math.Max(0.0, bodyRadius);
            bodyHeight = Math.Max(0.0, bodyHeight);
            // Without an active Rhino document, 0.01 is used as the chord tolerance for the
            // polyline conversion.
            double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            var risks = new List<Point3d>();
            var riskSegments = new List<Curve>();
            var slopes = new List<double>();
            var issues = new HashSet<string>();
            int segmentCount = 0;
            int collisionSamples = 0;
            // These maxima start at zero and only grow, so with no sampled segments the summary
            // reports zeros.
            double maxObservedSlope = 0.0, maxObservedZ = 0.0, maxObservedTurn = 0.0;

            foreach (var path in paths)
            {
                if (path == null || !path.IsValid) continue;
                // Rhino's ToPolyline takes chord tolerance, angle tolerance in radians, minimum
                // length and maximum length. Passing step as the maximum is what keeps each
                // checked span within the sample step.
                var poly = path.ToPolyline(tolerance, 0.03490658503988659, 0.0, step);
                // Conversions that fail or give a single point are skipped without a message,
                // though the path still counts in the summary's input total.
                if (!poly.TryGetPolyline(out var points) || points.Count < 2) continue;

                for (int i = 1; i < points.Count; i++)
                {
                    var a = points[i - 1];
                    var b = points[i];
                    var v = b - a;
                    double len = v.Length;
                    // Coincident points are dropped before any counter or list is updated, so
                    // slopes holds one angle per nonzero segment, across all paths in order.
                    if (len <= 1e-9) continue;

                    // Slope is the angle from horizontal: a segment of (3, 0, 4) has length 5, so
                    // asin(4/5) gives about 53.13 degrees and zStep is 4. The Min stops rounding
                    // from pushing the ratio just above 1, which would make Asin return NaN.
                    double slope = Math.Asin(Math.Min(1.0, Math.Abs(v.Z) / len)) * 180.0 / Math.PI;
                    double zStep = Math.Abs(v.Z);
                    bool risky = false;
                    segmentCount++;
                    slopes.Add(slope);
                    maxObservedSlope = Math.Max(maxObservedSlope, slope);
                    maxObservedZ = Math.Max(maxObservedZ, zStep);

                    // The 1e-9 margin lets a value exactly at a limit pass. Each issue string
                    // carries its limit, so the set keeps one line per kind of breach.
                    if (slope > maxSlope + 1e-9)
                    {
                        risky = true;
                        issues.Add($"Slope exceeds {maxSlope:0.###} degrees.");
                    }
                    if (zStep > maxZStep + 1e-9)
                    {
                        risky = true;
                        issues.Add($"Adjacent-sample Z change exceeds {maxZStep:0.###}.");
                    }

                    // The last segment of each polyline has no follower and is never turn-tested.
                    // The turn is the angle between this segment and the next: 0 for a straight
                    // run, 180 for a full reversal.
                    if (i < points.Count - 1)
                    {
                        var next = points[i + 1] - b;
                        double turn = Vector3d.VectorAngle(v, next) * 180.0 / Math.PI;
                        maxObservedTurn = Math.Max(maxObservedTurn, turn);
                        if (turn > maxTurn + 1e-9)
                        {
                            risky = true;
                            issues.Add($"Direction change exceeds {maxTurn:0.###} degrees.");
                        }
                    }

                    // The probe sits bodyHeight straight up in world Z from the segment midpoint,
                    // not along any surface normal.
                    var mid = new Line(a, b).PointAt(0.5);
                    if (HasBodyCollision(mid + Vector3d.ZAxis * bodyHeight, obstacles, bodyRadius))
                    {
                        risky = true;
                        collisionSamples++;
                        issues.Add("Approximate nozzle/body clearance intersects an obstacle.");
                    }

                    // A segment is reported once, however many limits it breaks, with its midpoint
                    // as the risk point.
                    if (risky)
                    {
                        risks.Add(mid);
                        riskSegments.Add(new LineCurve(a, b));
                    }
                }
            }

            // Safe is also true when no segment was sampled at all, for example when every path is
            // invalid.
            DA.SetData(0, risks.Count == 0);
            DA.SetDataList(1, risks);
            DA.SetDataList(2, riskSegments);
            DA.SetDataList(3, slopes);
            DA.SetDataList(4, issues);
            DA.SetData(5,
                $"Input Paths: {paths.Count}\n" +
                $"Sampled Segments: {segmentCount}\n" +
                $"Risk Segments: {riskSegments.Count}\n" +
                $"Collision Samples: {collisionSamples}\n" +
                $"Maximum Observed Slope: {maxObservedSlope:0.###} deg\n" +
                $"Maximum Observed Z Step: {maxObservedZ:0.###}\n" +
                $"Maximum Observed Turn: {maxObservedTurn:0.###} deg\n" +
                $"Obstacle Breps: {obstacles.Count}\n" +
                $"Result: {(risks.Count == 0 ? "No configured risks found" : "Review risk geometry before printing")}");

            if (risks.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{risks.Count} nonplanar safety risk sample(s) found.");
            }
        }

        /// <summary>
        /// Treats the nozzle body as a sphere of the given radius around the probe and returns true
        /// at the first valid obstacle whose closest point lies within that radius. A radius of
        /// zero or less disables the test. Passing radius as the search limit lets ClosestPoint
        /// give up on far obstacles, and the distance to the returned point is checked again.
        /// </summary>
        private static bool HasBodyCollision(Point3d probe, IEnumerable<Brep> obstacles, double radius)
        {
            if (radius <= 0.0) return false;
            foreach (var obstacle in obstacles)
            {
                if (obstacle == null || !obstacle.IsValid) continue;
                if (obstacle.ClosestPoint(probe, out Point3d cp, out _, out _, out _, radius, out _) &&
                    probe.DistanceTo(cp) <= radius)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
