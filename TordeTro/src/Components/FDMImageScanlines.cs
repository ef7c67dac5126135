/*
 * Turns a raster image into FDM toolpath segments inside closed boundary curves. For each
 * boundary, parallel lines at the given angle and spacing are clipped to the region by
 * FDMInfill.ClipToRegion. Each clipped run is cut into equal-length pieces, and the image is
 * sampled at each piece's midpoint. The sampled darkness, called coverage, decides through the
 * chosen mode whether that piece prints, and it sets the flow, speed and optional width metadata.
 * Adjacent printed pieces are tagged as continuous groups. The outputs are the segments, a
 * parallel list of coverage values, the image rectangle and a text summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;
using RhinoMath = Rhino.RhinoMath;
using RhinoDoc = Rhino.RhinoDoc;
using SkiaSharp;

namespace TordeTro.Components
{
    public class FDMImageScanlines : GH_Component
    {
        /// <summary>
        /// Chosen from the Mode text by ParseMode; ShouldEmit switches on it to decide which
        /// samples print, and Annotate stores its name on each segment.
        /// </summary>
        private enum ScanlineMode
        {
            Weighted = 0,
            Density = 1,
            WeightedDensity = 2,
            Pulse = 3,
        }

        public FDMImageScanlines()
            : base(
                "FDM Image Scanlines",
                "FDMImgLines",
                "Converts an image into clipped FDM scanline toolpaths where tone controls line density, flow, line width, and speed.",
                "TordeTro",
                "FDM"
            )
        { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// SolveInstance reads these inputs by position (0 to 16), so inserting or reordering a
        /// parameter here shifts every DA.GetData index below.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Image Path", "Path", "Path to image file (PNG/JPG).", GH_ParamAccess.item);
            p.AddCurveParameter("Boundaries", "B", "Closed regions to fill with image scanlines.", GH_ParamAccess.list);

            p.AddNumberParameter("Pixel Size", "Px", "Image pixel size in model units/mm.", GH_ParamAccess.item, 0.25);
            p.AddPointParameter("Origin", "O", "Bottom-left origin of the image in model space.", GH_ParamAccess.item, Point3d.Origin);
            p.AddNumberParameter("Angle", "A", "Scanline angle in degrees.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Line Spacing", "S", "Base candidate scanline spacing. Use small spacing for density-mode images.", GH_ParamAccess.item, 0.6);
            p.AddNumberParameter("Sample Step", "Step", "Distance between image samples along each scanline.", GH_ParamAccess.item, 0.5);

            p.AddTextParameter("Mode", "M", "Mode: Weighted, Density, WeightedDensity, Pulse.", GH_ParamAccess.item, "WeightedDensity");
            p.AddNumberParameter("Min Flow", "Fmin", "FlowScale for light/low-coverage samples.", GH_ParamAccess.item, 0.35);
            p.AddNumberParameter("Max Flow", "Fmax", "FlowScale for dark/high-coverage samples.", GH_ParamAccess.item, 1.35);
            p.AddNumberParameter("Min Width", "Wmin", "LineWidth for light/low-coverage samples. Use 0 to leave unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Max Width", "Wmax", "LineWidth for dark/high-coverage samples. Use 0 to leave unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Min Speed", "Vmin", "SpeedScale for dark/high-coverage samples.", GH_ParamAccess.item, 0.55);
            p.AddNumberParameter("Max Speed", "Vmax", "SpeedScale for light/low-coverage samples.", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("Invert", "Inv", "Invert image tone before mapping.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Gamma", "G", "Gamma correction applied to luminance before coverage mapping.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Density Threshold", "T", "Minimum density coverage for Density mode before a sample can print.", GH_ParamAccess.item, 0.08);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "FDM scanline segments annotated with FlowScale, SpeedScale, LineWidth, and ImageValue.", GH_ParamAccess.list);
            p.AddNumberParameter("Image Values", "V", "Sampled coverage values per emitted segment, where 0 is light and 1 is dark/heavy.", GH_ParamAccess.list);
            p.AddRectangleParameter("Image Bounds", "B", "Image rectangle in model space.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable scanline image diagnostics.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string imagePath = string.Empty;
            List<Curve> boundaries = new List<Curve>();

            double pixelSize = 0.25;
            Point3d origin = Point3d.Origin;
            double angleDeg = 0.0;
            double lineSpacing = 0.6;
            double sampleStep = 0.5;

            string modeStr = "WeightedDensity";
            double minFlow = 0.35;
            double maxFlow = 1.35;
            double minWidth = 0.0;
            double maxWidth = 0.0;
            double minSpeed = 0.55;
            double maxSpeed = 1.0;
            bool invert = false;
            double gamma = 1.0;
            double densityThreshold = 0.08;

            // Only the image path and boundary list are required; every other input keeps the
            // local default above when it has no data.
            if (!DA.GetData(0, ref imagePath) || string.IsNullOrWhiteSpace(imagePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Image path is required.");
                return;
            }

            if (!DA.GetDataList(1, boundaries) || boundaries.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least one closed boundary is required.");
                return;
            }

            DA.GetData(2, ref pixelSize);
            DA.GetData(3, ref origin);
            DA.GetData(4, ref angleDeg);
            DA.GetData(5, ref lineSpacing);
            DA.GetData(6, ref sampleStep);
            DA.GetData(7, ref modeStr);
            DA.GetData(8, ref minFlow);
            DA.GetData(9, ref maxFlow);
            DA.GetData(10, ref minWidth);
            DA.GetData(11, ref maxWidth);
            DA.GetData(12, ref minSpeed);
            DA.GetData(13, ref maxSpeed);
            DA.GetData(14, ref invert);
            DA.GetData(15, ref gamma);
            DA.GetData(16, ref densityThreshold);

            // Floors keep later divisions and Pow well defined. Raising maxFlow and maxSpeed to at
            // least their minimums keeps each Lerp from inverting; for example, minFlow 1.0 with
            // maxFlow 0.5 becomes a flat flow of 1.0. minWidth is clamped later, where it is used.
            pixelSize = Math.Max(0.001, pixelSize);
            lineSpacing = Math.Max(0.001, lineSpacing);
            sampleStep = Math.Max(0.001, sampleStep);
            gamma = Math.Max(0.01, gamma);
            minFlow = Math.Max(0.0, minFlow);
            maxFlow = Math.Max(minFlow, maxFlow);
            minSpeed = Math.Max(0.01, minSpeed);
            maxSpeed = Math.Max(minSpeed, maxSpeed);
            densityThreshold = Clamp01(densityThreshold);

            if (!File.Exists(imagePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "File not found: " + imagePath);
                return;
            }

            // The decoded bitmap stays alive until the method returns, because sampling and
            // BuildSummary both read it.
            using var bitmap = LoadBitmap(imagePath);
            if (bitmap == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load image.");
                return;
            }

            ScanlineMode mode = ParseMode(modeStr);
            // Image size in model units; for example, 400 px at 0.25 gives 100.
            double width = bitmap.Width * pixelSize;
            double height = bitmap.Height * pixelSize;
            double angleRad = RhinoMath.ToRadians(angleDeg);
            // u runs along the scanlines and v is u turned 90° counter-clockwise. Sampling and the
            // bounds rectangle use the same frame, so the image rotates with the scan angle and
            // lines always follow image rows; at 90°, u = (0,1) and v = (-1,0).
            var u = new Vector2d(Math.Cos(angleRad), Math.Sin(angleRad));
            var v = new Vector2d(-Math.Sin(angleRad), Math.Cos(angleRad));
            Rectangle3d imageBounds = BuildImageBounds(origin, width, height, u, v);

            // Falls back to 0.01 when no Rhino document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var segments = new List<Curve>();
            var values = new List<double>();
            int candidateLines = 0;
            int clippedRuns = 0;
            int samples = 0;
            int skipped = 0;
            int emitted = 0;
            int continuousRuns = 0;

            // Line indices are measured from the image origin rather than per boundary, so the
            // dither pattern and line positions line up across neighbouring boundaries; counters
            // accumulate over all boundaries.
            foreach (Curve boundary in boundaries)
            {
                // Null or open curves are skipped without a message.
                if (boundary == null || !boundary.IsClosed)
                    continue;

                BoundingBox bbox = boundary.GetBoundingBox(true);
                if (!GetProjectedRange(bbox, origin, v, out double minProj, out double maxProj))
                    continue;

                int startLine = (int)Math.Floor(minProj / lineSpacing) - 1;
                int endLine = (int)Math.Ceiling(maxProj / lineSpacing) + 1;
                // The line is centred where origin projects onto this offset, reaching diagonal +
                // (width + height) / 2 to each side, and never shorter than 1 in total.
                double lineLength = Math.Max(1.0, bbox.Diagonal.Length * 2.0 + width + height);

                for (int i = startLine; i <= endLine; i++)
                {
                    double vProj = i * lineSpacing;
                    var baseLine = MakeLine(origin, u, v, vProj, lineLength);
                    Curve[] clipped = FDMInfill.ClipToRegion(boundary, baseLine, tol);

                    if (clipped == null || clipped.Length == 0)
                        continue;

                    // Counts only lines that clipping left at least one piece on.
                    candidateLines++;

                    foreach (Curve clippedRun in clipped)
                    {
                        double runLength = clippedRun.GetLength();
                        // Pieces no longer than the tolerance are dropped and not counted as runs.
                        if (runLength <= tol)
                            continue;

                        clippedRuns++;
                        // Pieces are at most one sample step long. For example, a run of 2.3 with
                        // step 0.5 gives ceil(4.6) = 5 pieces of 0.46 each.
                        int runSamples = Math.Max(1, (int)Math.Ceiling(runLength / sampleStep));
                        var activeRun = new List<Curve>();

                        for (int sIndex = 0; sIndex < runSamples; sIndex++)
                        {
                            // Fractions of arc length, not curve parameters. Piece 1 of 5 spans
                            // 0.2 to 0.4 and is sampled at 0.3.
                            double tStart = sIndex / (double)runSamples;
                            double tEnd = (sIndex + 1) / (double)runSamples;
                            double tSample = (tStart + tEnd) * 0.5;

                            if (!clippedRun.NormalizedLengthParameter(tSample, out double curveSample))
                                continue;

                            Point3d point = clippedRun.PointAt(curveSample);
                            // Points off the image end the current continuous group and count as
                            // skipped, but not as samples.
                            if (!TrySampleCoverage(bitmap, point, origin, u, v, pixelSize, invert, gamma, out double coverage))
                            {
                                FinishContinuousRun(activeRun, ref continuousRuns);
                                skipped++;
                                continue;
                            }

                            samples++;
                            // Both off-image and rejected samples land in skipped, so samples +
                            // skipped can exceed the sampled-on-image count reported as Samples.
                            if (!ShouldEmit(mode, coverage, densityThreshold, i, sIndex))
                            {
                                FinishContinuousRun(activeRun, ref continuousRuns);
                                skipped++;
                                continue;
                            }

                            if (!TryTrimNormalized(clippedRun, tStart, tEnd, out Curve segment))
                            {
                                FinishContinuousRun(activeRun, ref continuousRuns);
                                skipped++;
                                continue;
                            }

                            // Darker samples get more flow and less speed. At coverage 0.5 with
                            // defaults, flow is 0.35 + 1.0 × 0.5 = 0.85 and speed is 1.0 − 0.45 ×
                            // 0.5 = 0.775. Width is interpolated only when maxWidth is positive,
                            // with a negative minWidth read as 0.
                            double flowScale = Lerp(minFlow, maxFlow, coverage);
                            double speedScale = Lerp(maxSpeed, minSpeed, coverage);
                            double lineWidth = maxWidth > 0.0 ? Lerp(Math.Max(0.0, minWidth), maxWidth, coverage) : 0.0;

                            // Boundary metadata is copied first and this component's own keys are
                            // set afterwards by Annotate.
                            FDMCurveMetadata.CopyKnown(boundary, segment, true);
                            Annotate(segment, mode, coverage, flowScale, speedScale, lineWidth);
                            segments.Add(segment);
                            // activeRun gathers consecutive printed pieces of the current clipped
                            // run until a gap or the run's end closes the group.
                            activeRun.Add(segment);
                            values.Add(coverage);
                            emitted++;
                        }

                        // Flushing here keeps groups from spanning two clipped runs, lines or
                        // boundaries.
                        FinishContinuousRun(activeRun, ref continuousRuns);
                    }
                }
            }

            // values has one entry per segment, in the same order, so index i in both refers to
            // the same piece.
            DA.SetDataList(0, segments);
            DA.SetDataList(1, values);
            DA.SetData(2, imageBounds);
            DA.SetData(3, BuildSummary(bitmap.Width, bitmap.Height, pixelSize, angleDeg, mode, candidateLines, clippedRuns, samples, emitted, skipped, minFlow, maxFlow, minWidth, maxWidth));

            if (segments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "FDM Image Scanlines generated no toolpaths. Check image placement, boundaries, mode, invert, and density threshold.");
            }
        }

        /// <summary>
        /// Tags every segment in the list with a shared group label, then empties the list so the
        /// caller can reuse it. The shared counter makes labels ImageScanline-0, -1, … unique
        /// within one solve. An empty list does nothing and uses up no index.
        /// </summary>
        private static void FinishContinuousRun(List<Curve> run, ref int runIndex)
        {
            if (run.Count == 0)
                return;

            FDMCurveMetadata.MarkContinuousGroup(run, $"ImageScanline-{runIndex}");
            run.Clear();
            runIndex++;
        }

        /// <summary>
        /// Case, spaces, hyphens and underscores are ignored, so "Weighted-Density" and "both" give
        /// WeightedDensity. Blank text also gives WeightedDensity. Anything unrecognized, including
        /// "Weighted" itself, falls through to Weighted.
        /// </summary>
        private static ScanlineMode ParseMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return ScanlineMode.WeightedDensity;

            string normalized = mode.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty);
            if (normalized.StartsWith("weighteddensity") || normalized.StartsWith("both"))
                return ScanlineMode.WeightedDensity;
            if (normalized.StartsWith("density"))
                return ScanlineMode.Density;
            if (normalized.StartsWith("pulse") || normalized.StartsWith("dot"))
                return ScanlineMode.Pulse;
            return ScanlineMode.Weighted;
        }

        /// <summary>
        /// Decodes the file into a new RGBA8888 premultiplied bitmap. Returns null when no codec
        /// accepts the data or decoding does not report success; the caller owns and disposes the
        /// result.
        /// </summary>
        private static SKBitmap LoadBitmap(string imagePath)
        {
            using var data = SKData.Create(imagePath);
            using var codec = SKCodec.Create(data);
            if (codec == null)
                return null;

            var bitmap = new SKBitmap(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success)
                return null;
            return bitmap;
        }

        /// <summary>
        /// Uses the same origin and u/v axes as sampling, so the rectangle covers exactly the
        /// pixels TrySampleCoverage can hit.
        /// </summary>
        private static Rectangle3d BuildImageBounds(Point3d origin, double width, double height, Vector2d u, Vector2d v)
        {
            var xAxis = new Vector3d(u.X, u.Y, 0.0);
            var yAxis = new Vector3d(v.X, v.Y, 0.0);
            var plane = new Plane(origin, xAxis, yAxis);
            return new Rectangle3d(plane, width, height);
        }

        /// <summary>
        /// Projects all eight bounding-box corners onto the axis to get the range of offsets the
        /// boundary occupies.
        /// </summary>
        private static bool GetProjectedRange(BoundingBox bbox, Point3d origin, Vector2d axis, out double min, out double max)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;

            foreach (var corner in bbox.GetCorners())
            {
                // Only X and Y are projected, measured from the image origin as MakeLine offsets
                // them, since the scan plane is horizontal and Z plays no part.
                double dot = (corner.X - origin.X) * axis.X + (corner.Y - origin.Y) * axis.Y;
                min = Math.Min(min, dot);
                max = Math.Max(max, dot);
            }

            return max >= min;
        }

        /// <summary>
        /// t is the offset along v from the origin. The line lies at the origin's Z, whatever the
        /// boundary's height.
        /// </summary>
        private static LineCurve MakeLine(Point3d origin, Vector2d u, Vector2d v, double t, double length)
        {
            double half = length * 0.5;
            var start = new Point3d(origin.X + v.X * t, origin.Y + v.Y * t, origin.Z);
            var p1 = new Point3d(start.X - u.X * half, start.Y - u.Y * half, start.Z);
            var p2 = new Point3d(start.X + u.X * half, start.Y + u.Y * half, start.Z);
            return new LineCurve(p1, p2);
        }

        /// <summary>
        /// Maps a model point into image pixels and returns darkness in [0,1]. The local u/v
        /// coordinates are floored by pixel size; rows are flipped because bitmap rows count from
        /// the top while the origin is bottom-left. For example, with pixel size 0.25, localU 1.3
        /// gives column 5 and localV 0.6 gives row 2 from the bottom, which is row 397 of a 400-row
        /// image.
        /// </summary>
        private static bool TrySampleCoverage(SKBitmap bitmap, Point3d point, Point3d origin, Vector2d u, Vector2d v, double pixelSize, bool invert, double gamma, out double coverage)
        {
            var delta = new Vector2d(point.X - origin.X, point.Y - origin.Y);
            double localU = delta.X * u.X + delta.Y * u.Y;
            double localV = delta.X * v.X + delta.Y * v.Y;

            int col = (int)Math.Floor(localU / pixelSize);
            int rowFromBottom = (int)Math.Floor(localV / pixelSize);

            coverage = 0.0;
            if (col < 0 || col >= bitmap.Width || rowFromBottom < 0 || rowFromBottom >= bitmap.Height)
                return false;

            SKColor color = bitmap.GetPixel(col, bitmap.Height - 1 - rowFromBottom);
            // Rec. 709 luminance weights, scaled to 0..1.
            double tone = (0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue) / 255.0;
            if (invert)
                tone = 1.0 - tone;

            // Inversion happens before gamma, and coverage is the complement of the corrected
            // tone. Tone 0.5 with gamma 2 becomes 0.25, which gives coverage 0.75, so gamma above
            // 1 darkens.
            tone = Math.Pow(Clamp01(tone), gamma);
            coverage = Clamp01(1.0 - tone);
            return true;
        }

        /// <summary>
        /// Weighted prints anything not near-white. Density applies 4×4 ordered dithering, using
        /// the line and sample indices as cell coordinates, with the threshold as a floor.
        /// WeightedDensity scales the dither levels by 0.85, so more pieces print. Pulse prints
        /// every n-th piece along the diagonal pattern, with n = round(6 → 1 by coverage); coverage
        /// 0.5 gives round(3.5) = 4 under .NET's default rounding.
        /// </summary>
        private static bool ShouldEmit(ScanlineMode mode, double coverage, double threshold, int lineIndex, int sampleIndex)
        {
            switch (mode)
            {
                case ScanlineMode.Weighted:
                    return coverage > 0.001;
                case ScanlineMode.Density:
                    return coverage >= Math.Max(threshold, BayerThreshold(lineIndex, sampleIndex));
                case ScanlineMode.WeightedDensity:
                    return coverage >= Math.Max(threshold, BayerThreshold(lineIndex, sampleIndex) * 0.85);
                case ScanlineMode.Pulse:
                    return coverage >= threshold && ((lineIndex + sampleIndex) % Math.Max(1, (int)Math.Round(Lerp(6.0, 1.0, coverage))) == 0);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Standard 4×4 Bayer matrix mapped to thresholds (n + 0.5) / 16, from 0.03125 to 0.96875.
        /// x, the line index, picks the column; y, the sample index, picks the row.
        /// </summary>
        private static double BayerThreshold(int x, int y)
        {
            double[,] matrix =
            {
                { 0, 8, 2, 10 },
                { 12, 4, 14, 6 },
                { 3, 11, 1, 9 },
                { 15, 7, 13, 5 }
            };

            return (matrix[PositiveMod(y, 4), PositiveMod(x, 4)] + 0.5) / 16.0;
        }

        /// <summary>
        /// Line indices can be negative when a boundary lies below the origin. For example, -1 % 4
        /// is -1, which is returned as 3.
        /// </summary>
        private static int PositiveMod(int value, int modulus)
        {
            int result = value % modulus;
            return result < 0 ? result + modulus : result;
        }

        /// <summary>
        /// Converts arc-length fractions to curve parameters and trims between them. Fails on
        /// reversed or equal parameters and on near-zero-length results.
        /// </summary>
        private static bool TryTrimNormalized(Curve curve, double start, double end, out Curve segment)
        {
            segment = null;
            if (!curve.NormalizedLengthParameter(Clamp01(start), out double a) ||
                !curve.NormalizedLengthParameter(Clamp01(end), out double b) ||
                b <= a)
                return false;

            segment = curve.Trim(a, b);
            return segment != null && segment.GetLength() > 1e-9;
        }

        /// <summary>
        /// LineWidth is written only when positive, so a zero width leaves the key absent rather
        /// than set to 0.
        /// </summary>
        private static void Annotate(Curve segment, ScanlineMode mode, double coverage, double flow, double speed, double lineWidth)
        {
            FDMCurveMetadata.Set(segment, "FlowScale", flow);
            FDMCurveMetadata.Set(segment, "SpeedScale", speed);
            FDMCurveMetadata.Set(segment, "ImageValue", coverage);
            FDMCurveMetadata.SetOperationOrModifier(segment, "FDMImageScanline");
            FDMCurveMetadata.Set(segment, "ScanlineMode", mode.ToString());
            if (lineWidth > 0.0)
                FDMCurveMetadata.Set(segment, "LineWidth", lineWidth);
        }

        /// <summary>
        /// Width is reported as "(unset)" when maxWidth is not positive, matching the rule that
        /// decides whether LineWidth is written.
        /// </summary>
        private static string BuildSummary(int width, int height, double pixelSize, double angleDeg, ScanlineMode mode, int candidateLines, int clippedRuns, int samples, int emitted, int skipped, double minFlow, double maxFlow, double minWidth, double maxWidth)
        {
            return
                $"Image Pixels: {width} x {height}\n" +
                $"Pixel Size: {pixelSize:0.###}\n" +
                $"Scan Angle: {angleDeg:0.###} deg\n" +
                $"Mode: {mode}\n" +
                $"Candidate Lines: {candidateLines}\n" +
                $"Clipped Runs: {clippedRuns}\n" +
                $"Samples: {samples}\n" +
                $"Emitted Segments: {emitted}\n" +
                $"Skipped Samples: {skipped}\n" +
                $"Flow Range: {minFlow:0.###} - {maxFlow:0.###}\n" +
                $"Width Range: {(maxWidth > 0.0 ? $"{minWidth:0.###} - {maxWidth:0.###}" : "(unset)")}";
        }

        /// <summary>
        /// t is clamped, so results always stay between a and b.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
        private static double Clamp01(double x) => x < 0.0 ? 0.0 : x > 1.0 ? 1.0 : x;

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this GUID, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2344704D-6896-4C14-9A11-68FD50D508D0");
        protected override System.Drawing.Bitmap Icon
            => Helpers.IconLoader.Load("FDMInfill.png");
    }
}
