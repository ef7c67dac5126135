/*
 * Flags places where beads deposited by different toolpaths would crowd each other on the same
 * layer. Each valid curve becomes a polyline whose segments are at most one sample step long, and
 * each segment is split into evenly spaced samples. Each sample carries half the bead width (line
 * width times flow) and the curve's group. All pairs of samples from different paths within the Z
 * tolerance are then compared by XY distance against their summed radii minus the overlap
 * tolerance. Each pair that is too close yields a midpoint, a link line and a severity. Width,
 * height and flow come from curve metadata, falling back to the optional stream settings and then
 * to fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class FDMDepositionOverlapPreview : GH_Component
    {
        /// <summary>
        /// One centerline sample. PathIndex is the curve's position in the input list, counting
        /// skipped entries, and it drives both the same-path and the adjacency checks.
        /// </summary>
        private struct Sample
        {
            public Point3d Point;
            public int PathIndex;
            public int SampleIndex;
            public double Radius;
            public double Height;
            public string Group;
        }

        public FDMDepositionOverlapPreview()
            : base("FDM Deposition Overlap Preview", "FDMOverlap",
                  "Samples deposited bead envelopes and flags likely overlaps or overfilled regions between FDM paths.",
                  "TordeTro", "FDM")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "FDM toolpaths to inspect.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "FDM Stream", "Stream", "Optional stream providing default width, height, and flow.", GH_ParamAccess.item);
            p[1].Optional = true;
            p.AddNumberParameter("Sample Step", "Step", "Maximum centerline sample spacing.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Overlap Tolerance", "Tol", "Allowed bead-width overlap before a risk is reported.", GH_ParamAccess.item, 0.05);
            p.AddNumberParameter("Layer Z Tolerance", "Z", "Samples within this Z distance are considered on the same deposited layer.", GH_ParamAccess.item, 0.15);
            p.AddBooleanParameter("Ignore Adjacent Same Group", "Adj", "Ignore adjacent samples in the same continuous group.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Acceptable", "OK", "True when no overlap risks were found.", GH_ParamAccess.item);
            p.AddPointParameter("Risk Points", "P", "Midpoints between overlapping bead samples.", GH_ParamAccess.list);
            p.AddCurveParameter("Risk Links", "L", "Links between overlapping sample centers.", GH_ParamAccess.list);
            p.AddNumberParameter("Severity", "Sev", "Overlap depth beyond tolerance.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable overlap preview summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            GH_GCodeSettings settings = null;
            double step = 1.0, tolerance = 0.05, zTolerance = 0.15;
            bool ignoreAdjacent = true;
            if (!DA.GetDataList(0, paths)) return;
            DA.GetData(1, ref settings);
            DA.GetData(2, ref step);
            DA.GetData(3, ref tolerance);
            DA.GetData(4, ref zTolerance);
            DA.GetData(5, ref ignoreAdjacent);

            PrintingGCodeSettings cfg = settings?.Value as PrintingGCodeSettings;
            // Stream values replace the built-in defaults of 0.45 width, 0.20 height and 1.0 flow,
            // and each value is floored at 0.001.
            double defaultWidth = Math.Max(0.001, cfg?.EffectiveLineWidth() ?? 0.45);
            double defaultHeight = Math.Max(0.001, cfg?.LayerHeight ?? 0.20);
            double defaultFlow = Math.Max(0.001, cfg?.FlowMultiplier ?? 1.0);
            step = Math.Max(0.01, step);
            tolerance = Math.Max(0.0, tolerance);
            zTolerance = Math.Max(0.0, zTolerance);
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var samples = new List<Sample>();
            int validPathCount = 0;

            for (int i = 0; i < paths.Count; i++)
            {
                Curve c = paths[i];
                // Curves no longer than the model tolerance are skipped and not counted as valid.
                if (c == null || !c.IsValid || c.GetLength() <= tol) continue;
                validPathCount++;
                double width = Math.Max(0.001, FDMCurveMetadata.ReadDouble(c, "LineWidth") ?? defaultWidth);
                // The per-curve FlowScale multiplies the stream flow; for example width 0.45 with
                // FlowScale 1.2 and stream flow 1.0 gives a bead of 0.54 and a radius of 0.27.
                double flow = Math.Max(0.001, FDMCurveMetadata.ReadDouble(c, "FlowScale") ?? 1.0) * defaultFlow;
                double beadWidth = width * flow;
                double height = Math.Max(0.001, FDMCurveMetadata.ReadDouble(c, "LayerHeight") ?? defaultHeight);
                // A blank group never matches the adjacency skip, so such paths are always
                // compared.
                string group = FDMCurveMetadata.ReadString(c, "ContinuousGroup") ?? string.Empty;
                var pl = c.ToPolyline(tol, 2.0 * Math.PI / 180.0, 0.0, step);
                if (!pl.TryGetPolyline(out var poly) || poly.Count < 2) continue;

                int sampleIndex = 0;
                for (int j = 1; j < poly.Count; j++)
                {
                    Point3d a = poly[j - 1];
                    Point3d b = poly[j];
                    double dist = a.DistanceTo(b);
                    // Each segment is cut into ceil(dist/step) equal pieces, with one sample at
                    // the middle of each piece; for example 2.5 mm with step 1 gives 3 samples at
                    // u = 1/6, 1/2 and 5/6. Vertices themselves are never sampled, so shared
                    // segment ends are not counted twice.
                    int count = Math.Max(1, (int)Math.Ceiling(dist / step));
                    for (int k = 0; k < count; k++)
                    {
                        double u = (k + 0.5) / count;
                        samples.Add(new Sample
                        {
                            Point = new Point3d(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u, a.Z + (b.Z - a.Z) * u),
                            PathIndex = i,
                            SampleIndex = sampleIndex++,
                            Radius = beadWidth * 0.5,
                            Height = height,
                            Group = group
                        });
                    }
                }
            }

            var risks = new List<Point3d>();
            var links = new List<Curve>();
            var severities = new List<double>();
            double maxSeverity = 0.0;

            // Every unordered pair is checked once, since j starts at i + 1; the cost grows with
            // the square of the sample count, so 10,000 samples mean about 50 million pair checks.
            for (int i = 0; i < samples.Count; i++)
            {
                for (int j = i + 1; j < samples.Count; j++)
                {
                    Sample a = samples[i];
                    Sample b = samples[j];
                    // Samples on the same path are never compared, so a curve crowding itself on a
                    // tight turn is not reported.
                    if (a.PathIndex == b.PathIndex) continue;
                    // The effective Z window is the Z tolerance, so stacked layers further apart
                    // than that are treated as different layers and are not compared.
                    if ((a.Point.Z - b.Point.Z) is var dz && Math.Abs(dz) > zTolerance) continue;
                    // When enabled, pairs are skipped if they share a non-blank group and come
                    // from neighbouring entries in the input list.
                    if (ignoreAdjacent && !string.IsNullOrWhiteSpace(a.Group) && a.Group == b.Group && Math.Abs(a.PathIndex - b.PathIndex) <= 1) continue;

                    double xyDistance = DistanceXY(a.Point, b.Point);
                    // Worked example: two radii of 0.225 with tolerance 0.05 give an allowance of
                    // 0.4; centers 0.3 apart in XY give a severity of 0.1.
                    double allowable = Math.Max(0.0, a.Radius + b.Radius - tolerance);
                    if (xyDistance >= allowable) continue;
                    double severity = allowable - xyDistance;
                    maxSeverity = Math.Max(maxSeverity, severity);
                    risks.Add(new Point3d((a.Point.X + b.Point.X) * 0.5, (a.Point.Y + b.Point.Y) * 0.5, (a.Point.Z + b.Point.Z) * 0.5));
                    links.Add(new LineCurve(a.Point, b.Point));
                    severities.Add(severity);
                }
            }

            // OK is true whenever no pair was flagged, which includes the case of no valid paths
            // at all.
            DA.SetData(0, risks.Count == 0);
            DA.SetDataList(1, risks);
            DA.SetDataList(2, links);
            DA.SetDataList(3, severities);
            DA.SetData(4,
                $"Input Paths: {paths.Count}\n" +
                $"Valid Paths: {validPathCount}\n" +
                $"Samples: {samples.Count}\n" +
                $"Overlap Risks: {risks.Count}\n" +
                $"Max Overlap Severity: {maxSeverity:0.###}\n" +
                $"Sample Step: {step:0.###}\n" +
                $"Overlap Tolerance: {tolerance:0.###}\n" +
                $"Layer Z Tolerance: {zTolerance:0.###}");

            if (risks.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{risks.Count} deposition overlap risk(s) found.");
            }
        }

        /// <summary>
        /// Planar distance only; Z is handled separately by the layer window.
        /// </summary>
        private static double DistanceXY(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public override Guid ComponentGuid => new Guid("76BDCE79-A217-4F4E-AD15-C1B4740D99E1");

        protected override Bitmap Icon => IconLoader.Load("FDMOverlap.png");
    }
}
