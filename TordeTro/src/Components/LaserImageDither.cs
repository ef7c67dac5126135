/*
 * Rasterizes an image file into straight laser segments on the XY plane. The image is laid out as
 * a grid of square cells of Pixel Size starting at Origin, cut by parallel scanlines at the given
 * angle, and each scanline is sampled cell by cell. Neighbouring samples with the same power
 * (grayscale) or that fire (dither) are merged into runs, and EmitRun turns each run into a
 * LineCurve tagged through LaserCurveMetadata. ClipScanlineToRectangle and ClipSlab bound each
 * scanline to the image rectangle, TryGetPixelAtScanSample maps a sample to a pixel, and counters
 * gathered along the way feed the text summary.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using TordeTro.Helpers;
using SkiaSharp;

namespace TordeTro.Components
{
    public class LaserImageDither : GH_Component
    {
        public LaserImageDither() : base("Laser Image Dither", "ImgDither", "Converts an image into laser scanline segments with per-segment PowerScale via dithering or grayscale mapping.", "TordeTro", "Laser") { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddTextParameter("Image Path", "Path", "Path to image file (PNG/JPG)", GH_ParamAccess.item);
            p.AddNumberParameter("Pixel Size", "Px", "Pixel size in mm (scanline resolution)", GH_ParamAccess.item, 0.1);
            p.AddPointParameter("Origin", "O", "Bottom-left origin of output (XY)", GH_ParamAccess.item, Point3d.Origin);
            p.AddNumberParameter("Angle", "A", "Scan angle in degrees (0 = +X)", GH_ParamAccess.item, 0);
            p.AddTextParameter("Mode", "M", "Mode: grayscale, dither-bayer4, dither-threshold", GH_ParamAccess.item, "dither-bayer4");
            p.AddNumberParameter("Black Power", "Pb", "Power fraction for black (0..1)", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("White Power", "Pw", "Power fraction for white (0..1)", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Invert", "Inv", "Invert image intensity", GH_ParamAccess.item, false);
            p.AddNumberParameter("Gamma", "G", "Gamma correction (1 = linear)", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddCurveParameter("Segments", "S", "Laser scanline segments annotated with laser metadata.", GH_ParamAccess.list);
            p.AddRectangleParameter("Bounds", "B", "Output bounds rectangle (for reference)", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "Sum", "Readable image dither diagnostics.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = null; double px = 0.1; Point3d origin = Point3d.Origin; double angle = 0.0;
            string mode = "dither-bayer4"; double bP = 1.0, wP = 0.0; bool invert = false; double gamma = 1.0;

            // Path is the only required input; every other input keeps the default set above when
            // it is not supplied.
            if (!DA.GetData(0, ref path) || string.IsNullOrWhiteSpace(path)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Image path is required."); return; }
            DA.GetData(1, ref px);
            DA.GetData(2, ref origin);
            DA.GetData(3, ref angle);
            DA.GetData(4, ref mode);
            DA.GetData(5, ref bP);
            DA.GetData(6, ref wP);
            DA.GetData(7, ref invert);
            DA.GetData(8, ref gamma);

            // Pixel Size and Gamma are floored at 0.01, so the grid never divides by zero and Pow
            // keeps a positive exponent; both powers are clamped into 0..1.
            px = Math.Max(0.01, px);
            bP = Clamp01(bP);
            wP = Clamp01(wP);
            gamma = Math.Max(0.01, gamma);

            if (!System.IO.File.Exists(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"File not found: {path}");
                return;
            }

            SkiaSharp.SKBitmap bmp;
            try
            {
                // Decodes into an RGBA8888 premultiplied bitmap of the codec's size; any status
                // other than Success, or any exception while reading, stops the solve with an
                // error.
                using var data = SKData.Create(path);
                using var codec = SKCodec.Create(data);
                var info = codec.Info;
                bmp = new SkiaSharp.SKBitmap(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
                var decodeResult = codec.GetPixels(bmp.Info, bmp.GetPixels());
                if (decodeResult != SKCodecResult.Success)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to load image: {decodeResult}");
                    return;
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to load image: {ex.Message}");
                return;
            }
            // Output size in mm is pixel count times Pixel Size, e.g. 100 x 50 pixels at 0.1 mm
            // gives a 10 x 5 mm rectangle.
            int width = bmp.Width; int height = bmp.Height;
            double outW = width * px;
            double outH = height * px;

            // A point s along a scanline and t across scanlines sits at s*u + t*v in the image
            // frame. Example: Angle 90 gives u = (0,1) and v = (-1,0), so scanlines run up the
            // image in columns.
            double rad = RhinoMath.ToRadians(angle);
            Vector2d u = new(Math.Cos(rad), Math.Sin(rad)); // along-scan direction
            // Project the output rectangle onto the scanline axis to bound the raster
            // without drawing segments just outside the requested size.
            Vector2d v = new(-Math.Sin(rad), Math.Cos(rad)); // across-scan direction

            // candidateScanlines counts scanlines that meet the image, pixelsSampled counts
            // samples inside the bitmap, and activeSamples counts samples with power above zero or
            // that fire.
            var segs = new List<Curve>();
            int candidateScanlines = 0;
            int pixelsSampled = 0;
            int activeSamples = 0;

            // 4x4 ordered-dither matrix holding each value 0..15 once.
            var bayer =
                new[,]
                {
                    { 0, 8, 2, 10 },
                    { 12, 4, 14, 6 },
                    { 3, 11, 1, 9 },
                    { 15, 7, 13, 5 }
                };

            // Projecting the four corners onto v gives the range of across-scan offsets the image
            // covers.
            double projectedMin = double.PositiveInfinity;
            double projectedMax = double.NegativeInfinity;
            Point2d[] outputCorners =
            {
                new(0, 0),
                new(outW, 0),
                new(outW, outH),
                new(0, outH)
            };
            foreach (var corner in outputCorners)
            {
                double projected = corner.X * v.X + corner.Y * v.Y;
                projectedMin = Math.Min(projectedMin, projected);
                projectedMax = Math.Max(projectedMax, projected);
            }

            // Scanline indices cover the projected range plus two spares on each side; ones that
            // miss the rectangle are dropped by the clip below. Example: angle 0 with 100 x 50
            // pixels at 0.1 mm gives the range 0..5, so s runs from -2 to 52 and only 0..49
            // survive, one per pixel row.
            int firstScanline = (int)Math.Floor(projectedMin / px) - 2;
            int lastScanline = (int)Math.Ceiling(projectedMax / px) + 2;
            for (int s = firstScanline; s <= lastScanline; s++)
            {
                // Each scanline passes through the middle of its band, so at angle 0 scanline s
                // samples pixel row s.
                double t = (s + 0.5) * px;
                if (!ClipScanlineToRectangle(u, v, t, outW, outH, out double scanMin, out double scanMax))
                {
                    continue;
                }
                candidateScanlines++;

                // Sample indices reach one cell past the clipped interval at each end; samples off
                // the bitmap are rejected by TryGetPixelAtScanSample, and EmitRun clips run ends
                // back to scanMin..scanMax.
                int runIndexStart = (int)Math.Floor(scanMin / px) - 1;
                int runIndexEnd = (int)Math.Ceiling(scanMax / px) + 1;

                // Any mode starting with "gray" (any case) takes this branch; a "dither-threshold"
                // prefix uses a 50% cut, and every other string, unknown ones included, uses the
                // Bayer matrix.
                if (mode.StartsWith("gray", StringComparison.OrdinalIgnoreCase))
                {
                    // Gray: allow per-pixel gray (continuous segments)
                    int runStart = 0;
                    // Holds the power of the open run; it is read only while inRun is true.
                    double? runPower = null;
                    bool inRun = false;

                    for (int si = runIndexStart; si <= runIndexEnd; si++)
                    {
                        double s0 = (si + 0.5) * px;
                        // A sample off the bitmap closes the open run at the previous index, so a
                        // run never spans a gap.
                        if (!TryGetPixelAtScanSample(bmp, u, v, s0, t, px, width, height, out int xi, out int yi))
                        {
                            if (inRun)
                            {
                                EmitRun(segs, origin, u, v, px, t, scanMin, scanMax, runStart, si - 1, runPower.Value);
                                inRun = false;
                            }
                            continue;
                        }

                        // Skia origin is top-left; flip y to bottom-left UV space.
                        var c = bmp.GetPixel(xi, height - 1 - yi);
                        pixelsSampled++;
                        double intensity = Luminance(c);
                        if (invert) intensity = 1.0 - intensity;
                        // Gamma bends intensity before the power mapping. Example: intensity 0.5
                        // with Gamma 2 gives 0.25, so black01 is 0.75; with White Power 0.2 and
                        // Black Power 1 the power is 0.2 + 0.8 * 0.75 = 0.8.
                        double gamma01 = Math.Pow(intensity, gamma);
                        double black01 = 1.0 - gamma01;
                        double power = wP + (bP - wP) * black01;
                        // Rounding to two decimals quantizes power to steps of 0.01, so near-equal
                        // neighbours compare equal below and merge into one segment.
                        power = Math.Round(power, 2);
                        // activeSamples counts only non-zero power, while runs with zero power are
                        // still emitted as segments in this mode.
                        if (power > 0) activeSamples++;

                        // The first valid sample opens a run; later samples extend it or, on a
                        // power change, close it at si - 1 and start a new run at si.
                        if (!inRun)
                        {
                            runStart = si;
                            runPower = power;
                            inRun = true;
                            continue;
                        }

                        if (Math.Abs(power - runPower.Value) > 1e-9)
                        {
                            EmitRun(segs, origin, u, v, px, t, scanMin, scanMax, runStart, si - 1, runPower.Value);
                            runStart = si;
                            runPower = power;
                            continue;
                        }
                    }

                    // A run still open after the last index is closed at runIndexEnd; EmitRun
                    // trims its far end to scanMax.
                    if (inRun)
                    {
                        EmitRun(segs, origin, u, v, px, t, scanMin, scanMax, runStart, runIndexEnd, runPower.Value);
                    }
                }
                else
                {
                    // Dither: binary per pixel
                    int runStart = -1;
                    // A runStart of -1 means no run is open; a firing sample opens or extends a
                    // run, and a non-firing or off-bitmap sample closes it.
                    for (int si = runIndexStart; si <= runIndexEnd; si++)
                    {
                        double s0 = (si + 0.5) * px;
                        if (!TryGetPixelAtScanSample(bmp, u, v, s0, t, px, width, height, out int xi, out int yi))
                        {
                            if (runStart >= 0)
                            {
                                EmitRun(segs, origin, u, v, px, t, scanMin, scanMax, runStart, si - 1, gP());
                                runStart = -1;
                            }
                            continue;
                        }

                        // Skia origin is top-left; flip y to bottom-left UV space.
                        var c = bmp.GetPixel(xi, height - 1 - yi);
                        pixelsSampled++;
                        double intensity = Luminance(c);
                        if (invert) intensity = 1.0 - intensity;
                        // gamma
                        double gamma01 = Math.Pow(intensity, gamma);
                        double black01 = 1.0 - gamma01; // how black (dark) pixel is

                        bool fire;
                        if (mode.StartsWith("dither-threshold", StringComparison.OrdinalIgnoreCase))
                        {
                            fire = black01 >= 0.5; // >= 50% black triggers
                        }
                        else
                        {
                            // Bayer 4x4 ordered dithering: pixel fires if black01 >= threshold
                            int bx = xi & 3;
                            int by = yi & 3;
                            // Thresholds are (cell + 0.5) / 16, from 0.03125 for cell 0 to 0.96875
                            // for cell 15, so a pixel with black01 0.5 fires in 8 of the 16
                            // positions. The cell comes from the pixel indices, so the pattern
                            // stays fixed to the image whatever the scan angle.
                            double threshold = (bayer[by, bx] + 0.5) / 16.0;
                            fire = black01 >= threshold;
                        }

                        if (fire)
                        {
                            activeSamples++;
                            if (runStart < 0) runStart = si;
                        }
                        else if (runStart >= 0)
                        {
                            EmitRun(segs, origin, u, v, px, t, scanMin, scanMax, runStart, si - 1, gP());
                            runStart = -1;
                        }
                    }
                    // Every dither run carries Black Power via gP, however dark its pixels are.
                    if (runStart >= 0) EmitRun(segs, origin, u, v, px, t, scanMin, scanMax, runStart, runIndexEnd, gP());
                }
            }

            // Bounds is the unrotated image rectangle at Origin in world XY; the angle only
            // changes the scanline direction, because samples and segment ends use the same
            // image-frame coordinates.
            var outPlane = new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);
            var bounds = new Rectangle3d(outPlane, outW, outH);
            DA.SetDataList(0, segs);
            DA.SetData(1, bounds);
            DA.SetData(2, BuildSummary(width, height, px, angle, mode, candidateScanlines, pixelsSampled, activeSamples, segs.Count));
            if (segs.Count == 0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Laser Image Dither generated no segments. Check mode, invert/gamma, power values, and image brightness.");
            }

            // A local function may be declared after its use; it returns the clamped bP.
            double gP() => bP;
        }

        /// <summary>
        /// Formats the counters as newline-separated lines; an empty or whitespace mode shows as
        /// "(empty)".
        /// </summary>
        private static string BuildSummary(
            int width,
            int height,
            double pixelSize,
            double angleDeg,
            string mode,
            int scanlines,
            int sampledPixels,
            int activeSamples,
            int segments)
        {
            return
                $"Image Pixels: {width} x {height}\n" +
                $"Pixel Size: {pixelSize:0.###}\n" +
                $"Scan Angle: {angleDeg:0.###} deg\n" +
                $"Mode: {(string.IsNullOrWhiteSpace(mode) ? "(empty)" : mode.Trim())}\n" +
                $"Candidate Scanlines: {scanlines}\n" +
                $"Sampled Pixels: {sampledPixels}\n" +
                $"Active Samples: {activeSamples}\n" +
                $"Output Segments: {segments}";
        }

        /// <summary>
        /// Converts scan coordinates into image-frame millimetres, then into pixel indices by
        /// flooring on px. The y index counts from the bottom, so callers flip it for Skia's
        /// top-down rows. Returns false outside the width x height grid, which ends runs.
        /// </summary>
        private static bool TryGetPixelAtScanSample(
            SkiaSharp.SKBitmap bmp,
            Vector2d u,
            Vector2d v,
            double s,
            double t,
            double px,
            int width,
            int height,
            out int x,
            out int y)
        {
            double localX = (u.X * s + v.X * t);
            double localY = (u.Y * s + v.Y * t);
            x = (int)Math.Floor(localX / px);
            y = (int)Math.Floor(localY / px);
            return x >= 0 && x < width && y >= 0 && y < height;
        }

        /// <summary>
        /// Finds the range of s for which s*u + t*v lies inside [0,width] x [0,height] by
        /// intersecting the X and Y slabs. Example: angle 0 and t = 0.05 give s in 0..width, while
        /// a t outside 0..height fails the Y slab. A zero-length range returns false, so a line
        /// touching only a corner is skipped.
        /// </summary>
        private static bool ClipScanlineToRectangle(
            Vector2d u,
            Vector2d v,
            double t,
            double width,
            double height,
            out double sMin,
            out double sMax)
        {
            // Starting unbounded lets each slab only narrow the range.
            sMin = double.NegativeInfinity;
            sMax = double.PositiveInfinity;

            if (!ClipSlab((v.X * t), u.X, 0, width, ref sMin, ref sMax))
            {
                return false;
            }
            if (!ClipSlab((v.Y * t), u.Y, 0, height, ref sMin, ref sMax))
            {
                return false;
            }
            return sMax > sMin;
        }

        /// <summary>
        /// Narrows sMin..sMax to the parameters where origin + direction * s stays within min..max.
        /// A direction within 1e-9 of zero means the line runs parallel to the slab, so the range
        /// is left as is and only the fixed coordinate is tested, with the same tolerance.
        /// </summary>
        private static bool ClipSlab(
            double origin,
            double direction,
            double min,
            double max,
            ref double sMin,
            ref double sMax)
        {
            const double tol = 1e-9;
            if (Math.Abs(direction) < tol)
            {
                return origin >= min - tol && origin <= max + tol;
            }

            double t0 = (min - origin) / direction;
            double t1 = (max - origin) / direction;
            // A negative direction reverses the order, so t0 is swapped to stay the entering
            // parameter.
            if (t0 > t1)
            {
                double tmp = t0;
                t0 = t1;
                t1 = tmp;
            }

            sMin = Math.Max(sMin, t0);
            sMax = Math.Min(sMax, t1);
            // False once this slab's range is disjoint from what earlier slabs left.
            return sMax >= sMin;
        }

        /// <summary>
        /// Turns sample indices sStart..sEnd into one segment on scanline t, covering cell edges
        /// sStart*px to (sEnd+1)*px clipped to the scanline's range inside the image. Example:
        /// indices 3..5 at 0.1 mm give 0.3..0.6 mm. Runs that clip to nothing are dropped; points
        /// are offset from Origin and keep its Z.
        /// </summary>
        private static void EmitRun(List<Curve> segs, Point3d origin, Vector2d u, Vector2d v, double px, double t, double clipMin, double clipMax, int sStart, int sEnd, double power)
        {
            double s0 = Math.Max(sStart * px, clipMin);
            double s1 = Math.Min((sEnd + 1) * px, clipMax);
            if (s1 <= s0) return;
            var p0 = new Point3d(origin.X + u.X * s0 + v.X * t, origin.Y + u.Y * s0 + v.Y * t, origin.Z);
            var p1 = new Point3d(origin.X + u.X * s1 + v.X * t, origin.Y + u.Y * s1 + v.Y * t, origin.Z);
            var curve = new LineCurve(p0, p1);
            // Power is clamped to 0..1 again before it is stored on the curve.
            LaserCurveMetadata.Annotate(curve, "Raster", 0, Clamp01(power), 1.0);
            segs.Add(curve);
        }

        /// <summary>
        /// Channels are scaled to 0..1, so the result runs from 0 for black to 1 for white, the
        /// range the gamma and power mapping expect.
        /// </summary>
        private static double Luminance(SkiaSharp.SKColor c)
        {
            // Rec.709 luma
            double r = c.Red / 255.0, g = c.Green / 255.0, b = c.Blue / 255.0;
            return 0.2126 * r + 0.7152 * g + 0.0722 * b;
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

        public override Guid ComponentGuid => new("D8B777C7-7B5B-4D0C-8E73-0C84B6C1D063");

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("LaserDitherIcon.png");
    }
}
