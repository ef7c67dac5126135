/*
 * Decodes an image file with SkiaSharp and places it in the XY plane at a chosen origin, rotation
 * and pixel size. Each guide path is cut into equal slices no longer than the sample length. The
 * midpoint of each slice is projected into pixel coordinates, and that pixel's luminance becomes a
 * dark-coverage value in [0,1]. Coverage is mapped into FlowScale, SpeedScale and optional
 * LineWidth metadata on each slice. Consecutive painted slices of one path form a run, which ends
 * at a skipped outside slice or at the path's end. Each run is then grouped under a sequential
 * name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;
using SkiaSharp;

namespace TordeTro.Components
{
    public class FDMImageAlongPath : GH_Component
    {
        public FDMImageAlongPath()
            : base("FDM Image Along Path", "FDMImgPath", "Samples an image along arbitrary FDM guide paths and maps tone into flow, width, and speed metadata.", "TordeTro", "FDM")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Image Path", "Image", "Path to a PNG or JPG image.", GH_ParamAccess.item);
            p.AddCurveParameter("Guide Paths", "P", "Paths to split and paint from the image.", GH_ParamAccess.list);
            p.AddPointParameter("Origin", "O", "Bottom-left image origin in model space.", GH_ParamAccess.item, Point3d.Origin);
            p.AddNumberParameter("Pixel Size", "Px", "Image pixel size in model units.", GH_ParamAccess.item, 0.25);
            p.AddNumberParameter("Angle", "A", "Image orientation in degrees.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Sample Length", "L", "Length of each painted output segment.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Min Flow", "Fmin", "FlowScale for light samples.", GH_ParamAccess.item, 0.4);
            p.AddNumberParameter("Max Flow", "Fmax", "FlowScale for dark samples.", GH_ParamAccess.item, 1.5);
            p.AddNumberParameter("Min Width", "Wmin", "LineWidth for light samples. Use 0 to leave width unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Max Width", "Wmax", "LineWidth for dark samples. Use 0 to leave width unset.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Min Speed", "Vmin", "SpeedScale for dark samples.", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Max Speed", "Vmax", "SpeedScale for light samples.", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("Invert", "Inv", "Invert image tone.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Gamma", "G", "Gamma correction applied before tone mapping.", GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("Skip Outside", "Skip", "Skip path segments outside the image instead of treating them as light.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Painted Segments", "S", "Image-painted FDM path segments.", GH_ParamAccess.list);
            p.AddNumberParameter("Image Values", "V", "Normalized dark-coverage value per output segment.", GH_ParamAccess.list);
            p.AddRectangleParameter("Image Bounds", "B", "Placed image bounds.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "Sum", "Readable image-along-path summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = string.Empty;
            var guidePaths = new List<Curve>();
            Point3d origin = Point3d.Origin;
            double pixelSize = 0.25, angleDegrees = 0, sampleLength = 1, flowMin = 0.4, flowMax = 1.5;
            double widthMin = 0, widthMax = 0, speedMin = 0.5, speedMax = 1;
            bool invert = false, skipOutside = true;
            double gamma = 1.0;

            // A missing or blank image path ends the solve silently, while a path to a missing
            // file reports an error below.
            if (!DA.GetData(0, ref path) || string.IsNullOrWhiteSpace(path)) return;
            if (!DA.GetDataList(1, guidePaths)) return;
            DA.GetData(2, ref origin);
            DA.GetData(3, ref pixelSize);
            DA.GetData(4, ref angleDegrees);
            DA.GetData(5, ref sampleLength);
            DA.GetData(6, ref flowMin);
            DA.GetData(7, ref flowMax);
            DA.GetData(8, ref widthMin);
            DA.GetData(9, ref widthMax);
            DA.GetData(10, ref speedMin);
            DA.GetData(11, ref speedMax);
            DA.GetData(12, ref invert);
            DA.GetData(13, ref gamma);
            DA.GetData(14, ref skipOutside);

            if (!File.Exists(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "File not found: " + path);
                return;
            }
            pixelSize = Math.Max(0.001, pixelSize);
            sampleLength = Math.Max(0.001, sampleLength);
            flowMin = Math.Max(0, flowMin);
            // Each maximum is raised to at least its minimum, so neither range can be inverted.
            // Flow has no upper limit.
            flowMax = Math.Max(flowMin, flowMax);
            speedMin = Math.Max(0.01, speedMin);
            speedMax = Math.Max(speedMin, speedMax);
            // Gamma is kept positive because it is used as an exponent in TrySample.
            gamma = Math.Max(0.01, gamma);

            // The bitmap is disposed when the method returns, after the summary has read its size.
            using var bitmap = LoadBitmap(path);
            if (bitmap == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load image.");
                return;
            }

            double radians = angleDegrees * Math.PI / 180.0;
            // axisU is the image's x direction and axisV is rotated 90 degrees counterclockwise
            // from it. The same pair defines the bounds plane and the pixel lookup in TrySample,
            // so the rectangle matches the sampled area.
            var axisU = new Vector2d(Math.Cos(radians), Math.Sin(radians));
            var axisV = new Vector2d(-Math.Sin(radians), Math.Cos(radians));
            var plane = new Plane(origin, new Vector3d(axisU.X, axisU.Y, 0), new Vector3d(axisV.X, axisV.Y, 0));
            // Example: a 400 x 200 image at 0.25 units per pixel covers 100 x 50 units.
            var bounds = new Rectangle3d(plane, bitmap.Width * pixelSize, bitmap.Height * pixelSize);
            var paintedSegments = new List<Curve>();
            var values = new List<double>();
            int skipped = 0;
            int runIndex = 0;

            foreach (var guidePath in guidePaths)
            {
                if (guidePath == null || !guidePath.IsValid) continue;
                double length = guidePath.GetLength();
                if (length <= 1e-9) continue;
                // Example: a 10.5-unit path with sample length 1 gives ceil(10.5) = 11 slices,
                // each about 0.955 long.
                int sliceCount = Math.Max(1, (int)Math.Ceiling(length / sampleLength));
                var runSegments = new List<Curve>();
                for (int i = 0; i < sliceCount; i++)
                {
                    double start = (double)i / sliceCount;
                    double end = (double)(i + 1) / sliceCount;
                    // A slice that fails to trim is dropped without ending the current run.
                    if (!TryTrim(guidePath, start, end, out var slice)) continue;
                    var mid = slice.PointAtNormalizedLength(0.5);
                    // One pixel, at the slice's length midpoint, decides the value for the whole
                    // slice.
                    bool sampled = TrySample(bitmap, mid, origin, axisU, axisV, pixelSize, invert, gamma, out var value);
                    // When outside slices are not skipped, their value stays 0 and they print as
                    // fully light: minimum flow and maximum speed.
                    if (!sampled && skipOutside)
                    {
                        FinishRun(runSegments, ref runIndex);
                        skipped++;
                        continue;
                    }
                    FDMCurveMetadata.CopyKnown(guidePath, slice, true);
                    // Flow rises with darkness while speed falls. Example: value 0.5 with flow
                    // 0.4–1.5 and speed 0.5–1 gives FlowScale 0.95 and SpeedScale 0.75.
                    FDMCurveMetadata.Set(slice, "FlowScale", Lerp(flowMin, flowMax, value));
                    FDMCurveMetadata.Set(slice, "SpeedScale", Lerp(speedMax, speedMin, value));
                    FDMCurveMetadata.Set(slice, "ImageValue", value);
                    FDMCurveMetadata.SetOperationOrModifier(slice, "FDMImageAlongPath");
                    // Width is written only when the maximum is positive. The minimum is floored
                    // at zero here, not earlier.
                    if (widthMax > 0)
                        FDMCurveMetadata.Set(slice, "LineWidth", Lerp(Math.Max(0, widthMin), widthMax, value));
                    paintedSegments.Add(slice);
                    runSegments.Add(slice);
                    values.Add(value);
                }
                // Closing the run after each path keeps groups from spanning two guide paths.
                FinishRun(runSegments, ref runIndex);
            }

            DA.SetDataList(0, paintedSegments);
            DA.SetDataList(1, values);
            DA.SetData(2, bounds);
            DA.SetData(3,
                $"Image Pixels: {bitmap.Width} x {bitmap.Height}\n" +
                $"Input Paths: {guidePaths.Count}\n" +
                $"Painted Segments: {paintedSegments.Count}\n" +
                $"Skipped Outside: {skipped}\n" +
                $"Continuous Runs: {runIndex}\n" +
                $"Pixel Size: {pixelSize:0.###}\n" +
                $"Sample Length: {sampleLength:0.###}\n" +
                $"Flow Range: {flowMin:0.###} - {flowMax:0.###}\n" +
                $"Width Range: {(widthMax > 0 ? $"{widthMin:0.###} - {widthMax:0.###}" : "Unset")}");
        }

        /// <summary>
        /// Decodes into a premultiplied BGRA bitmap. Returns null if no codec can be created or
        /// decoding does not report full success.
        /// </summary>
        private static SKBitmap LoadBitmap(string path)
        {
            using var data = SKData.Create(path);
            using var codec = SKCodec.Create(data);
            if (codec == null) return null;
            var bitmap = new SKBitmap(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) return null;
            return bitmap;
        }

        private static bool TrySample(SKBitmap bitmap, Point3d point, Point3d origin, Vector2d u, Vector2d v, double pixelSize, bool invert, double gamma, out double coverage)
        {
            // Only X and Y are used, so points at any height project straight down onto the image
            // plane.
            var vector = new Vector2d(point.X - origin.X, point.Y - origin.Y);
            // Dot products with the image axes give distances from the origin in image space, then
            // floor them to pixel indices. Example: point (1.3, 0.6) at angle 0, origin zero and
            // pixel size 0.25 gives x = 5, y = 2.
            int x = (int)Math.Floor((vector.X * u.X + vector.Y * u.Y) / pixelSize);
            int y = (int)Math.Floor((vector.X * v.X + vector.Y * v.Y) / pixelSize);
            coverage = 0;
            if (x < 0 || x >= bitmap.Width || y < 0 || y >= bitmap.Height) return false;
            // Bitmap rows run top-down, while y is measured up from the bottom-left origin, so the
            // row is flipped.
            var color = bitmap.GetPixel(x, bitmap.Height - 1 - y);
            // Rec. 709 luminance weights give brightness in [0,1].
            double tone = (0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue) / 255.0;
            if (invert) tone = 1 - tone;
            // Coverage is one minus the gamma-adjusted tone. Example: tone 0.5 with gamma 2 gives
            // 1 - 0.25 = 0.75.
            coverage = Clamp01(1 - Math.Pow(Clamp01(tone), gamma));
            return true;
        }

        private static bool TryTrim(Curve path, double start, double end, out Curve segment)
        {
            segment = null;
            // Converts length fractions to curve parameters and rejects a failed conversion or an
            // empty or reversed interval.
            if (!path.NormalizedLengthParameter(start, out double a) || !path.NormalizedLengthParameter(end, out double b) || b <= a) return false;
            segment = path.Trim(a, b);
            return segment != null && segment.GetLength() > 1e-9;
        }

        /// <summary>
        /// An empty run is ignored, so the index and the summary's run count include only non-empty
        /// runs. Clearing the list lets the caller reuse it, while the slices stay in the painted
        /// output.
        /// </summary>
        private static void FinishRun(List<Curve> run, ref int index)
        {
            if (run.Count == 0) return;
            FDMCurveMetadata.MarkContinuousGroup(run, $"ImagePath-{index}");
            run.Clear();
            index++;
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// Math.Max(0, NaN) returns NaN, so a NaN input is not clamped.
        /// </summary>
        private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));
        public override Guid ComponentGuid => new Guid("866448CE-3721-4C28-9854-84D170DA172A");
        protected override Bitmap Icon => IconLoader.Load("FDMInfill.png");
    }
}
