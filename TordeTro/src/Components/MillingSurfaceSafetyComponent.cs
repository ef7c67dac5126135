/*
 * Checks curve milling paths for motions that a surface or texture pass may handle badly. Each
 * path is sampled into a polyline. Every non-degenerate segment is tested against slope, Z-step
 * and minimum-length limits, and each pair of consecutive directions is tested against a turn
 * limit. SolveInstance reads and clamps the limits, counts each kind of risk, and collects the
 * point where each risk occurs. It then turns the counts into issue lines and a summary. Only
 * slope and Z-step risks make the Safe output false; every other finding is reported as a warning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TordeTro.Helpers;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class MillingSurfaceSafetyComponent : GH_Component
    {
        public MillingSurfaceSafetyComponent()
            : base("Milling Surface Safety", "MillSrfSafe", "Flags abrupt Z changes, steep segments, sharp turns, and very short moves in surface-following or creative milling paths.", "TordeTro", "Milling") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "P", "Milling paths to check for surface/texture motion risks.", GH_ParamAccess.list);
            p.AddNumberParameter("Sample Step", "Step", "Maximum sampled segment length.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Max Slope Angle", "Slope", "Maximum allowed segment slope angle from XY in degrees.", GH_ParamAccess.item, 25.0);
            p.AddNumberParameter("Max Z Step", "Z", "Maximum allowed Z change between adjacent samples.", GH_ParamAccess.item, 0.75);
            p.AddNumberParameter("Sharp Turn Angle", "Turn", "Warn when path turns sharper than this angle in degrees.", GH_ParamAccess.item, 130.0);
            // In SolveInstance, zero or any negative value falls back to five times the model
            // tolerance.
            p.AddNumberParameter("Min Segment Length", "Min", "Warn when sampled segment length is shorter than this value. Use 0 for tolerance-based default.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Safe", "Safe", "True when no error-level risks were found.", GH_ParamAccess.item);
            p.AddPointParameter("Risk Points", "P", "Points where one or more safety limits were exceeded.", GH_ParamAccess.list);
            p.AddTextParameter("Issues", "I", "Surface and texture milling safety issues.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable safety summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            double sampleStep = 1.0;
            double maxSlope = 25.0;
            double maxZStep = 0.75;
            double sharpTurn = 130.0;
            double minSegment = 0.0;

            // Without a toolpath list the component returns before setting any output; unset
            // numeric inputs keep the defaults assigned above.
            if (!DA.GetDataList(0, paths)) return;
            DA.GetData(1, ref sampleStep);
            DA.GetData(2, ref maxSlope);
            DA.GetData(3, ref maxZStep);
            DA.GetData(4, ref sharpTurn);
            DA.GetData(5, ref minSegment);

            // Uses the active document's absolute tolerance, or 0.01 when there is no document. It
            // serves as the polyline deviation, the smallest allowed sample step and the shortest
            // length a path may have and still count as valid.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // Stops sampling from being finer than model precision. Slope is kept below 90 degrees
            // and the turn limit within 0 to 180, the range VectorAngle returns. For example, a
            // tolerance of 0.01 with Min set to 0 gives a minimum segment of 0.05.
            sampleStep = Math.Max(tol, sampleStep);
            maxSlope = Math.Max(0.0, Math.Min(89.9, maxSlope));
            maxZStep = Math.Max(0.0, maxZStep);
            sharpTurn = Math.Max(0.0, Math.Min(180.0, sharpTurn));
            minSegment = minSegment > 0 ? minSegment : tol * 5.0;

            var riskPoints = new List<Point3d>();
            var issues = new List<string>();
            int validPaths = 0;
            int invalid = 0;
            int surfaceMarkedPaths = 0;
            int riskySlope = 0;
            int riskyZ = 0;
            int riskyTurn = 0;
            int riskyShort = 0;
            int sampledSegments = 0;

            for (int pi = 0; pi < paths.Count; pi++)
            {
                Curve path = paths[pi];
                if (path == null || !path.IsValid || path.GetLength() <= tol) { invalid++; continue; }
                validPaths++;
                // A path counts as surface-marked when its metadata flags projection or names
                // either of the two mark types. This only adds a warning and does not change how
                // the path is sampled or tested.
                if (Helpers.MillingCurveMetadata.ReadBool(path, "SurfaceProjected") == true
                    || Helpers.MillingCurveMetadata.ReadString(path, "MillingMarkType") == "CurvatureFlow"
                    || Helpers.MillingCurveMetadata.ReadString(path, "MillingMarkType") == "SurfaceBrush")
                {
                    surfaceMarkedPaths++;
                }

                // Converts the curve to a polyline within tolerance and 2 degrees of angular
                // deviation, with no minimum edge and edges of at most sampleStep. A long straight
                // move is therefore split into several segments, and each one is tested.
                PolylineCurve pl = path.ToPolyline(tol, RhinoMath.ToRadians(2.0), 0.0, sampleStep);
                if (!pl.TryGetPolyline(out Polyline polyline) || polyline.Count < 2) { invalid++; continue; }

                // Stays unset until the first non-degenerate segment, then holds the unit
                // direction of the last segment so that turns are measured between consecutive
                // moves.
                Vector3d previous = Vector3d.Unset;
                for (int i = 1; i < polyline.Count; i++)
                {
                    Point3d a = polyline[i - 1];
                    Point3d b = polyline[i];
                    Vector3d v = b - a;
                    double len = v.Length;
                    // Zero-length segments from repeated vertices are neither counted nor used as
                    // a turn direction.
                    if (len <= 1e-12) continue;
                    sampledSegments++;

                    double xy = Math.Sqrt(v.X * v.X + v.Y * v.Y);
                    // Gives the angle above the XY plane. The 1e-12 floor makes a pure vertical
                    // plunge read as 90 degrees, which always exceeds the 89.9 cap. For example, a
                    // rise of 1 over 1 in XY gives 45 degrees, which is flagged at the default of
                    // 25.
                    double slope = RhinoMath.ToDegrees(Math.Atan2(Math.Abs(v.Z), Math.Max(1e-12, xy)));
                    if (slope > maxSlope) { riskySlope++; riskPoints.Add(b); }
                    // Uses the raw Z change of the segment, so this test can disagree with the
                    // slope test. A 45 degree segment of length 1 rises about 0.707, which passes
                    // the 0.75 default here but fails the slope test.
                    if (Math.Abs(v.Z) > maxZStep) { riskyZ++; riskPoints.Add(b); }
                    // A single segment can fail several tests and add the same end point once for
                    // each failure.
                    if (len < minSegment) { riskyShort++; riskPoints.Add(b); }

                    if (previous.IsValid)
                    {
                        Vector3d curDir = v;
                        if (curDir.Unitize())
                        {
                            // The angle is 0 for straight ahead and 180 for a full reversal. At
                            // the default of 130, a right-angle corner passes and only
                            // near-reversals are flagged, at the shared corner point a.
                            double turn = RhinoMath.ToDegrees(Vector3d.VectorAngle(previous, curDir));
                            if (turn > sharpTurn) { riskyTurn++; riskPoints.Add(a); }
                            previous = curDir;
                        }
                    }
                    else
                    {
                        // The first valid segment only seeds the direction; a turn needs two
                        // segments.
                        previous = v;
                        previous.Unitize();
                    }
                }
            }

            if (invalid > 0) issues.Add($"Warning: {invalid} invalid or unsampleable path(s) skipped.");
            if (surfaceMarkedPaths > 0) issues.Add($"Warning: {surfaceMarkedPaths} path(s) appear surface-projected; verify machine kinematics and cutter clearance.");
            if (riskySlope > 0) issues.Add($"Error: {riskySlope} segment(s) exceed max slope angle {maxSlope:0.###} degrees.");
            if (riskyZ > 0) issues.Add($"Error: {riskyZ} segment(s) exceed max Z step {maxZStep:0.###}.");
            if (riskyTurn > 0) issues.Add($"Warning: {riskyTurn} turn(s) are sharper than {sharpTurn:0.###} degrees.");
            if (riskyShort > 0) issues.Add($"Warning: {riskyShort} sampled segment(s) are shorter than {minSegment:0.###}.");
            // The OK line appears only when no warning or error was added above.
            if (issues.Count == 0) issues.Add("OK: No surface milling safety issues found.");

            // Turn, short-segment, invalid-path and surface-mark findings do not affect this flag.
            bool safe = riskySlope == 0 && riskyZ == 0;
            DA.SetData(0, safe);
            DA.SetDataList(1, riskPoints);
            DA.SetDataList(2, issues);
            DA.SetData(3,
                $"Input Paths: {paths.Count}\n" +
                $"Valid Paths: {validPaths}\n" +
                $"Invalid/Skipped: {invalid}\n" +
                $"Surface-Projected/Surface Marks: {surfaceMarkedPaths}\n" +
                $"Sampled Segments: {sampledSegments}\n" +
                $"Slope Risks: {riskySlope}\n" +
                $"Z Step Risks: {riskyZ}\n" +
                $"Sharp Turn Risks: {riskyTurn}\n" +
                $"Short Segment Risks: {riskyShort}\n" +
                $"Status: {(safe ? "Safe" : "Review required")}");
        }

        public override Guid ComponentGuid => new Guid("AF3CE0D2-8F5E-4C9E-8433-CFC3B092C3DD");
        protected override Bitmap Icon => IconLoader.Load("Warning.png");
    }
}
