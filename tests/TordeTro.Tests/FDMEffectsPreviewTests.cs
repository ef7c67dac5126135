/*
 * Runs the FDM effect, image, pressure and preview components through the shared Host runner and
 * checks their outputs against numbers worked by hand. Each case places components with Run and C,
 * wires them with "@n.Output" to the nth placed component counting from one, and reads results
 * with Out, All, Value, Text and Messages. Expected extrusion comes from the E helper, and the
 * G-code blocks are split by Lines and EValues. Most checks therefore compare running E totals and
 * feed lines. HalfImage writes each image to its own temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RunComponent;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>FDM effects, image paths, pressure tools and previews.</summary>
    public class FDMEffectsPreviewTests
    {
        /// <summary>
        /// Paths are x,y,z points separated by semicolons; Line8 and Line10 run along X at layer
        /// height 0.2, and Strip is a closed 10 by 2 rectangle whose last point repeats its first.
        /// </summary>
        private const string Line8 = "0,0,0.2;8,0,0.2";
        private const string Line10 = "0,0,0.2;10,0,0.2";
        private const string Strip = "0,0,0.2;10,0,0.2;10,2,0.2;0,2,0.2;0,0,0.2";

        /// <summary>
        /// Renders each item of an output as a string, for outputs that hold groups, reports or
        /// issues.
        /// </summary>
        private static List<string> Texts(IGH_DocumentObject obj, string output) => Out(obj, output).Select(g => g.ToString()).ToList();

        /// <summary>
        /// Metadata that a component attaches to a curve is read from its UserDictionary; the
        /// caller casts it to the stored type, for example double for FlowScale or int for
        /// MotifIndex.
        /// </summary>
        private static object Meta(Curve c, string key) => c.UserDictionary[key];

        /// <summary>
        /// Splitting on both \r and \n with empty entries removed accepts either newline
        /// convention.
        /// </summary>
        private static string[] Lines(string text) => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // E words of the G1 moves, in order.
        private static List<double> EValues(string gcode) => Lines(gcode).Where(l => l.StartsWith("G1 X"))
            .Select(l => double.Parse(l.Split(' ').Single(w => w.StartsWith("E")).Substring(1), System.Globalization.CultureInfo.InvariantCulture)).ToList();

        // Extrusion of a bead over the 1.75 mm filament area.
        private static double E(double length, double width, double height, double flow) => length * width * height * flow / (Math.PI * 1.75 * 1.75 / 4);

        // Compares numbers to within a tolerance.
        private sealed class Near : IEqualityComparer<double>
        {
            /// <summary>
            /// Tolerance for comparing doubles produced by floating-point arithmetic, used through
            /// Assert.Equal on whole sequences.
            /// </summary>
            private readonly double _tol;
            public Near(double tol) { _tol = tol; }
            public bool Equals(double a, double b) => Math.Abs(a - b) <= _tol;
            /// <summary>
            /// A constant hash keeps hashing consistent with Equals: tolerance equality is not
            /// transitive, so no per-value hash could agree with it.
            /// </summary>
            public int GetHashCode(double d) => 0;
        }

        // A 4 x 2 pixel PNG: columns 0-1 black, columns 2-3 of the given grey.
        private static string HalfImage(int grey = 255)
        {
            // A GUID-named folder keeps each image apart from earlier runs, and the
            // unreadable-file case below also writes its sibling files there.
            var dir = Path.Combine(Path.GetTempPath(), "tordetro-g2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var png = Path.Combine(dir, "half.png");
            using (var bmp = new Bitmap(4, 2))
            {
                // Only the column decides the colour: x 0 and 1 are black and x 2 and 3 take the
                // grey, in both rows.
                for (int x = 0; x < 4; x++)
                    for (int y = 0; y < 2; y++)
                        bmp.SetPixel(x, y, x < 2 ? Color.Black : Color.FromArgb(grey, grey, grey));
                bmp.Save(png, ImageFormat.Png);
            }
            return png;
        }

        [Fact]
        public void PulseExtrusionSetsTheFeedAndExtrusionOfItsMoves()
        {
            // With FR 1800 on the stream, the pulse component writes its own moves into that
            // stream, and its block G is checked below.
            var runner = Run(
                C("Set Printing GCode Stream", "FR=1800"),
                C("FDM Pulse Extrusion", "P=" + Line8, "L=2", "Wave=8", "Pat=Square", "Stream=@1.Stream"));
            var pulse = runner.Placed[1];
            // Square pulses with L 2 on an 8 long line give four pieces; over one wave of 8, V is
            // 1 on the first half and 0 on the second.
            Assert.Equal(new[] { 1.0, 1, 0, 0 }, All<double>(pulse, "V"));
            // Value 1 maps to flow 1.5 and value 0 maps to flow 0.35.
            Assert.Equal(new[] { 1.5, 1.5, 0.35, 0.35 }, All<Curve>(pulse, "A").Select(c => (double)Meta(c, "FlowScale")));
            var block = Text(pulse, "G");
            // Square pulses: flow 1.5 at speed 0.5 (F900), then flow 0.35 at full speed.
            Assert.Equal(new[] { "F900.00", "F1800.00" }, Lines(block).Where(l => l.StartsWith("F")));
            // E words are cumulative, so the expected list is a running sum: two pieces at flow
            // 1.5, then two at 0.35. Each piece is 2 long with width 0.42 and height 0.2, and each
            // total is rounded to two places as written.
            double e1 = E(2, 0.42, 0.2, 1.5), e2 = E(2, 0.42, 0.2, 0.35);
            Assert.Equal(new[] { e1, 2 * e1, 2 * e1 + e2, 2 * e1 + 2 * e2 }.Select(e => Math.Round(e, 2)), EValues(block));
            // A printing stream is passed on to the Stream output, unlike the milling case below.
            Assert.NotNull(Value<PrintingGCodeSettings>(pulse, "Stream"));
        }

        [Fact]
        public void PulseExtrusionRefusesAMillingStream()
        {
            var runner = new Runner();
            // Placing without solving lets the milling stream be set as persistent data before the
            // first solution.
            var pulse = runner.Place("FDM Pulse Extrusion", "P=" + Line8);
            ((Param_GCodeSettings)Runner.Input(pulse, "Stream")).SetPersistentData(new GH_GCodeSettings(new MillingGCodeSettings()));
            runner.Solve();
            Assert.Contains("FDM Pulse Extrusion requires a Printing/FDM GCode Stream.", Messages(pulse, GH_RuntimeMessageLevel.Error));
            // The error does not stop the geometry: the eight pieces are still output, while the
            // Stream output stays empty.
            Assert.Equal(8, All<Curve>(pulse, "A").Count);
            Assert.Empty(Out(pulse, "Stream"));
        }

        [Fact]
        public void WobbleKeepsTheGuideMetadataThroughTheWriter()
        {
            // A ramp of one wave 10 on a 10 long line gives a single piece at mid value 0.5, and
            // that piece is the wobble's guide.
            var runner = Run(
                C("FDM Pulse Extrusion", "P=" + Line10, "L=10", "Wave=10", "Pat=Ramp"),
                C("FDM Wobble Path", "G=@1.A", "Amp=1", "Wave=4", "Step=1", "P=Triangle", "ZA=0.1", "ClampZ=true"),
                C("Set Printing GCode Stream", "FR=1800"),
                C("Append FDM Toolpaths", "Stream=@3.Stream", "TP=@2.W"));
            // Single() also proves that one guide yields exactly one wobbled curve.
            var wobble = All<Curve>(runner.Placed[1], "W").Single();
            Assert.Equal("FDMWobble", Meta(wobble, "ModifierType"));
            var block = Text(runner.Placed[3], "G");
            // Ramp value 0.5 at the middle: flow 0.925, speed 0.75. Triangle: -1 at x = 0, 4, 8 and +1 at 2, 6, 10,
            // the Z wobble is clamped to the guide below it.
            Assert.Equal("F1350.00", Lines(block).Single(l => l.StartsWith("F")));
            // The triangle wave starts at -1 with amplitude 1, so the travel to the first point
            // lands on Y -1.
            Assert.StartsWith("G0 X0.00 Y-1.00", block);
            // Z is 0.2 plus 0.1 times the wave: +1 gives 0.3, and -1 would give 0.1, which the
            // clamp lifts back to 0.2.
            Assert.Contains("G1 X2.00 Y1.00 Z0.30", block);
            Assert.Contains("G1 X4.00 Y-1.00 Z0.20", block);
            // E uses the wobbled curve's own length, which is longer than 10. The last running
            // total therefore shows the writer extrudes along the displaced path, at the 0.925
            // flow carried in the metadata.
            Assert.Equal(Math.Round(E(wobble.GetLength(), 0.42, 0.2, 0.925), 2), EValues(block).Last());
        }

        [Fact]
        public void FuzzySkinAlternatesBoundedSideOffsetsAndKeepsMetadata()
        {
            // Step 2 over a length of 10 gives six samples at x 0, 2, 4, 6, 8 and 10, each with
            // one side offset in D.
            var runner = Run(
                C("FDM Pulse Extrusion", "P=" + Line10, "L=10", "Wave=10", "Pat=Ramp"),
                C("FDM Fuzzy Skin", "P=@1.A", "Step=2", "Side=0.3", "Sm=0", "Alt=true", "Seed=3"),
                C("FDM Fuzzy Skin", "P=" + Line10, "Step=2", "Side=0.3", "Sm=1"));
            var fuzzy = runner.Placed[1];
            var d = All<double>(fuzzy, "D");
            Assert.Equal(6, d.Count);
            // With Alt, even-indexed offsets lie in [0, 0.3] and odd ones in [-0.3, 0]; negating
            // the odd ones lets a single InRange check both.
            Assert.All(d.Select((v, i) => (v, i)), x => Assert.InRange(x.i % 2 == 0 ? x.v : -x.v, 0, 0.3));
            var path = All<Curve>(fuzzy, "T").Single();
            Assert.True(path.TryGetPolyline(out Polyline pl));
            // The guide runs along X at Y 0, so each offset appears directly as the Y of its
            // polyline vertex.
            Assert.Equal(d, pl.Select(p => p.Y), new Near(1e-9));
            Assert.Equal(0.925, (double)Meta(path, "FlowScale"), 6);
            Assert.Equal("FDMFuzzySkin", Meta(path, "ModifierType"));
            // Full smoothness repeats the previous value, which starts at zero.
            Assert.All(All<double>(runner.Placed[2], "D"), v => Assert.Equal(0, v));
        }

        [Fact]
        public void PressureSmootherBlendsWithinARunAndTheWriterAppliesTheFlowMultiplierOnce()
        {
            var runner = Run(
                C("FDM Pulse Extrusion", "P=" + Line8, "L=2", "Wave=8", "Pat=Square"),
                C("FDM Pressure Smoother", "TP=@1.A", "R=1", "S=1"));
            var smoother = runner.Placed[1];
            // Triangular weights 1-2-1 inside the group Pulse-0: flow (1.5 + 3 + 0.35) / 4 at the second path.
            Assert.Equal(new[] { 1.5, 1.2125, 0.6375, 0.35 }, All<Curve>(smoother, "TP").Select(c => (double)Meta(c, "FlowScale")), new Near(1e-9));
            // DB follows flow times speed of the unsmoothed pieces: 1.5 × 0.5 = 0.75 against 0.35
            // × 1 = 0.35, which is the ratio of 2.7 to 1.26.
            Assert.Equal(new[] { 2.7, 2.7, 1.26, 1.26 }, All<double>(smoother, "DB"), new Near(1e-9));
            Assert.Contains("Maximum Transition After: 37.3 %", Text(smoother, "Sum"));

            var chain = Run(
                C("Set Printing GCode Stream", "FR=1800", "Flow=1.2"),
                C("FDM Pressure Smoother", "TP=" + Line10, "Stream=@1.Stream"),
                C("Append FDM Toolpaths", "Stream=@1.Stream", "TP=@2.TP"));
            // With the stream's Flow 1.2, FlowScale stays at 1 and the 1.2 appears only in DB, as
            // 0.42 × 0.2 × 1.2 × 30 mm/s. The writer then applies 1.2 once, giving E for flow 1.2
            // rather than 1.44.
            Assert.Equal(1.0, (double)Meta(All<Curve>(chain.Placed[1], "TP").Single(), "FlowScale"));
            Assert.Equal(0.42 * 0.2 * 1.2 * 1800 / 60, All<double>(chain.Placed[1], "DB").Single(), 9);
            Assert.Equal(Math.Round(E(10, 0.42, 0.2, 1.2), 2), EValues(Text(chain.Placed[2], "G")).Single());
        }

        [Fact]
        public void PressurePreviewFlagsAnAbruptDemandDrop()
        {
            var preview = Run(
                C("FDM Pulse Extrusion", "P=" + Line8, "L=2", "Wave=8", "Pat=Square"),
                C("FDM Pressure Preview", "TP=@1.A")).Placed[1];
            Assert.False(Value<bool>(preview, "OK"));
            Assert.Equal(new[] { 2.7, 2.7, 1.26, 1.26 }, All<double>(preview, "D"), new Near(1e-9));
            // Severity is the relative drop 1 - 1.26 / 2.7, about 0.533, found at x 4, where the
            // full-flow half ends.
            Assert.Equal(1 - 1.26 / 2.7, All<double>(preview, "Sev").Single(), 9);
            Assert.Equal(new Point3d(4, 0, 0.2), Value<Point3d>(preview, "P"));
            Assert.Contains("1 abrupt extrusion-demand transition(s) found.", Messages(preview, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void MetadataInspectorReportsPathsAndGroupsWithoutOneEndMarker()
        {
            // L 4 with no Wave gives two pieces on the 8 long line, both in group Pulse-0. Both
            // placements produce the same group name, which matters for the merged inspector.
            var runner = Run(
                C("FDM Pulse Extrusion", "P=" + Line8, "L=4", "Pat=Square"),
                C("FDM Pulse Extrusion", "P=" + Line8, "L=4", "Pat=Square"),
                C("FDM Metadata Inspector", "TP=@1.A"),
                C("FDM Metadata Inspector", "TP=@1.A", "TP=@2.A"));
            var one = runner.Placed[2];
            Assert.Equal(new[] { "Pulse-0", "Pulse-0" }, Texts(one, "G"));
            // The second record, at index 1, carries the [end] marker and the low half's flow of
            // 0.35.
            Assert.Equal("1: Op FDMPulseExtrusion, Modifier (unset), Group Pulse-0 [end], Flow 0.35, Speed 1, Width 0.45, Height 0.2", Texts(one, "R")[1]);
            // One run with exactly one end marker raises no issue.
            Assert.Empty(Out(one, "I"));
            // Feeding both runs merges them into one group Pulse-0 with two end markers, which is
            // reported as an issue.
            Assert.Equal(new[] { "Continuous group 'Pulse-0' has 2 end markers; expected exactly 1." }, Texts(runner.Placed[3], "I"));
        }

        [Fact]
        public void ImageAlongPathPaintsDarkSlicesAndSkipsOutside()
        {
            var png = HalfImage();
            // The path at Y 0.5 crosses the 4 by 2 image (Px 1, one unit per pixel) from x 0 to 4
            // and runs on to 6. With L 1 this gives six slices, and the last two fall outside the
            // image.
            var runner = Run(
                C("FDM Image Along Path", "Image=" + png, "P=0,0.5,0.2;6,0.5,0.2", "Px=1", "L=1", "Wmin=0.4", "Wmax=0.6"),
                C("Set Printing GCode Stream", "FR=1800"),
                C("Append FDM Toolpaths", "Stream=@2.Stream", "TP=@1.S"));
            var image = runner.Placed[0];
            // Black slices read value 1 and white slices read 0; the two outside slices are not
            // output.
            Assert.Equal(new[] { 1.0, 1, 0, 0 }, All<double>(image, "V"), new Near(1e-9));
            Assert.Equal("Rectangle (W = 4, H = 2) from 0,0,0 to 4,2,0", Text(image, "B"));
            Assert.Contains("Skipped Outside: 2", Text(image, "Sum"));
            var block = Text(runner.Placed[2], "G");
            // Dark slices take width Wmax 0.6 with flow 1.5 at half speed (F900), and light slices
            // take Wmin 0.4 with flow 0.4 at full speed.
            double dark = E(1, 0.6, 0.2, 1.5), light = E(1, 0.4, 0.2, 0.4);
            Assert.Equal(new[] { dark, 2 * dark, 2 * dark + light, 2 * dark + 2 * light }.Select(e => Math.Round(e, 2)), EValues(block));
            Assert.Equal(new[] { "F900.00", "F1800.00" }, Lines(block).Where(l => l.StartsWith("F")));
        }

        [Fact]
        public void ImageScanlinesEmitCellsByMode()
        {
            var png = HalfImage(128);
            // The boundary spans the image's full width and keeps a quarter unit in from its top
            // and bottom edges.
            const string box = "B=0,0.25,0.2;4,0.25,0.2;4,1.75,0.2;0,1.75,0.2;0,0.25,0.2";
            var weighted = Run(C("FDM Image Scanlines", "Path=" + png, box, "Px=1", "S=0.5", "Step=1", "M=Weighted")).Placed[0];
            // Three scanlines of four cells; every cell that is not white prints.
            var cells = All<Curve>(weighted, "TP");
            // Three lines of four unit cells: the grey of 128 is not white, so every cell prints.
            Assert.Equal(12, cells.Count);
            Assert.All(cells, c => Assert.Equal(1, c.GetLength(), 6));
            // Weighted value is one minus the luminance, and the Rec. 709 weights sum to 1, so
            // grey 128 gives 1 - 128 / 255, about 0.498.
            var grey = 1 - (0.2126 + 0.7152 + 0.0722) * 128 / 255.0;
            Assert.Equal(new[] { 1, 1, grey, grey }, All<double>(weighted, "V").Take(4), new Near(1e-6));
            // Each scanline forms its own continuous group, numbered from 0.
            Assert.Equal(new[] { "ImageScanline-0", "ImageScanline-1", "ImageScanline-2" }, cells.Select(c => (string)Meta(c, "ContinuousGroup")).Distinct());
            // The image and its boundary moved to 100,100 give the same cells.
            var moved = Run(C("FDM Image Scanlines", "Path=" + png, "B=100,100.25,0.2;104,100.25,0.2;104,101.75,0.2;100,101.75,0.2;100,100.25,0.2", "O=100,100,0", "Px=1", "S=0.5", "Step=1", "M=Weighted")).Placed[0];
            // O moves the image origin along with the boundary, so sampling follows the origin and
            // not fixed world coordinates.
            Assert.Equal(All<double>(weighted, "V"), All<double>(moved, "V"));
            // Density dithers the grey half through the Bayer matrix: only some of its cells print.
            var density = Run(C("FDM Image Scanlines", "Path=" + png, box, "Px=1", "S=0.5", "Step=1", "M=Density")).Placed[0];
            var values = All<double>(density, "V");
            // The six black cells always print at 1; dithering keeps some but not all six grey
            // cells, so between one and five values below 1 remain.
            Assert.Equal(6, values.Count(v => v == 1));
            Assert.InRange(values.Count(v => v < 1), 1, 5);
        }

        [Fact]
        public void ImageComponentsReportAMissingOrUnreadableFile()
        {
            var png = HalfImage();
            var dir = Path.GetDirectoryName(png);
            var missing = Path.Combine(dir, "none.png");
            var text = Path.Combine(dir, "text.png");
            // A file with a .png name but text content gets past the existence check and fails at
            // decoding, giving a different error from the missing file.
            File.WriteAllText(text, "not an image");
            const string box = "B=0,0,0;4,0,0;4,2,0;0,2,0;0,0,0";
            // Each case pairs a bad file with the error both image components must report.
            foreach (var (file, message) in new[] { (missing, "File not found: " + missing), (text, "Failed to load image.") })
            {
                var along = Run(C("FDM Image Along Path", "Image=" + file, "P=" + Line8)).Placed[0];
                Assert.Contains(message, Messages(along, GH_RuntimeMessageLevel.Error));
                var lines = Run(C("FDM Image Scanlines", "Path=" + file, box)).Placed[0];
                Assert.Contains(message, Messages(lines, GH_RuntimeMessageLevel.Error));
            }
            // An open boundary is passed over, so nothing is filled.
            var open = Run(C("FDM Image Scanlines", "Path=" + png, "B=" + Line8)).Placed[0];
            // Line8 is open, so it encloses no area: nothing is filled and the component warns
            // instead of reporting an error.
            Assert.Contains("FDM Image Scanlines generated no toolpaths. Check image placement, boundaries, mode, invert, and density threshold.",
                Messages(open, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void MotifAlongPathPlacesMirroredCopiesInTangentFrames()
        {
            // A guide 11 long on Y with spacing 5 gives frames at 0, 5 and 10; End adds one more
            // frame at 11.
            var motif = Run(C("FDM Motif Along Path", "G=0,0,0.2;0,11,0.2", "M=0,0,0;0,1,0", "S=5", "Sc=2", "Alt=true", "End=true")).Placed[0];
            Assert.Equal(new[] { 0.0, 5, 10, 11 }, Out(motif, "F").Select(g => { GH_Convert.CastGoo(g, out Plane p); return p.Origin.Y; }));
            var copies = All<Curve>(motif, "M");
            // The motif's Y points to the left of the travel (-X here); every other copy is mirrored.
            Assert.Equal(new Point3d(-2, 0, 0.2), copies[0].PointAtEnd);
            Assert.Equal(new Point3d(2, 5, 0.2), copies[1].PointAtEnd);
            Assert.Equal(new[] { 0, 1, 2, 3 }, copies.Select(c => (int)Meta(c, "MotifIndex")));
        }

        [Fact]
        public void PathPainterScalesFlowByDistanceToTheAttractor()
        {
            // L 2 splits the line into five segments whose midpoints are x 1, 3, 5, 7 and 9.
            // Influence is 1 - d / R with R 5, giving 0.8, 0.4 and then 0 wherever d reaches 5.
            var painter = Run(C("FDM Path Painter", "P=" + Line10, "A=0,0,0.2", "L=2", "R=5")).Placed[0];
            Assert.Equal(new[] { 0.8, 0.4, 0, 0, 0 }, All<double>(painter, "I"), new Near(1e-9));
            var segments = All<Curve>(painter, "S");
            // The first segment, with influence 0.8, gets flow 0.5 + 0.8 and speed 1 - 0.8 × 0.5.
            Assert.Equal(0.5 + 0.8, (double)Meta(segments[0], "FlowScale"), 9);
            Assert.Equal(1 - 0.8 * 0.5, (double)Meta(segments[0], "SpeedScale"), 9);
            // Only the last of the five segments carries the group end marker.
            Assert.Equal(1, (int)Meta(segments[4], "ContinuousGroupEnd"));
            var inverted = Run(C("FDM Path Painter", "P=" + Line10, "A=0,0,0.2", "L=2", "R=5", "Inv=true")).Placed[0];
            // Inv uses 1 - influence, so the zeros become 1.
            Assert.Equal(new[] { 0.2, 0.6, 1, 1, 1 }, All<double>(inverted, "I"), new Near(1e-9));
        }

        [Fact]
        public void NonplanarSafetyFlagsSteepSegmentsAndBodyCollisions()
        {
            // A flat run of 4 at Z 1, then a rise of 1 over 1 in X, which is a 45 degree slope.
            const string path = "P=0,0,1;4,0,1;5,0,2";
            var steep = Run(C("FDM Nonplanar Safety", path, "Step=1", "O=box:10,-2,0,20,2,8")).Placed[0];
            // Step 1 gives four samples on the flat run at 0 degrees and two on the slope at 45
            // degrees.
            Assert.Equal(new[] { 0.0, 0, 0, 0, 45, 45 }, All<double>(steep, "A"), new Near(1e-9));
            // Without a Slope argument the limit is 25 degrees, which the 45 degree pieces exceed.
            Assert.Equal(new[] { "Slope exceeds 25 degrees." }, Texts(steep, "I"));
            // The body probe 5 above the segment midpoint reaches a box 4.5 away, not one 5.5 away.
            var near = Run(C("FDM Nonplanar Safety", path, "Step=1", "Slope=60", "O=box:8,-2,0,20,2,8")).Placed[0];
            // With the box at x 8, the sample midpoints at 3.5, 4.25 and 4.75 are 4.5, 3.75 and
            // 3.25 away, all within reach.
            Assert.Equal(new[] { new Point3d(3.5, 0, 1), new Point3d(4.25, 0, 1.25), new Point3d(4.75, 0, 1.75) },
                Out(near, "RP").Select(g => { GH_Convert.CastGoo(g, out Point3d p); return p; }));
            Assert.Equal(new[] { "Approximate nozzle/body clearance intersects an obstacle." }, Texts(near, "I"));
            Assert.Contains("3 nonplanar safety risk sample(s) found.", Messages(near, GH_RuntimeMessageLevel.Warning));
            // A flat line with no obstacle is reported safe.
            Assert.True(Value<bool>(Run(C("FDM Nonplanar Safety", "P=" + Line10)).Placed[0], "Safe"));
        }

        [Fact]
        public void NonplanarWarpSnapsToTheSurfaceWithinTheMaximumDistance()
        {
            // The box top at Z 5 lies under the guide at Z 8 for x 0 to 10, and Off 0.2 puts the
            // warped start at 5.2.
            var warp = Run(C("FDM Nonplanar Warp", "G=1,5,8;15,5,8", "S=box:0,0,0,10,10,5", "Step=1", "Off=0.2", "Max=5")).Placed[0];
            var path = All<Curve>(warp, "W").Single();
            Assert.Equal(new Point3d(1, 5, 5.2), path.PointAtStart);
            Assert.Equal(0.2, (double)Meta(path, "NormalOffset"));
            // Samples at x 11 to 14 are about 3.2 to 5 from the box's top edge and snap. The
            // sample at x 15 is about 5.83 away, beyond Max 5, so it keeps the guide point and 14
            // of the 15 samples are accepted.
            Assert.Equal(new Point3d(15, 5, 8), Value<Point3d>(warp, "R"));
            Assert.Contains("Accepted Samples: 14", Text(warp, "S"));
        }

        [Fact]
        public void VariableBeadFillWidensTheLastRingToTheResidualGap()
        {
            var fill = Run(C("FDM Variable Bead Fill", "R=" + Strip, "W=0.45", "Min=0.3", "Max=0.7")).Placed[0];
            var rings = All<Curve>(fill, "P");
            // The first ring, inset 0.225, is 2 × (9.55 + 1.55) = 22.2 long; the second, inset
            // 0.675, is 2 × (8.65 + 0.65) = 18.6.
            Assert.Equal(new[] { 22.2, 18.6 }, rings.Select(r => Math.Round(r.GetLength(), 6)));
            // The second ring sits 0.675 in; the strip collapses at 1.0, leaving 2 x 0.325.
            Assert.Equal(new[] { 0.45, 0.65 }, All<double>(fill, "W"), new Near(1e-4));
            Assert.Equal(0.65, (double)Meta(rings[1], "LineWidth"), 4);
            var narrow = Run(C("FDM Variable Bead Fill", "R=" + Strip, "W=0.45", "Max=0.5")).Placed[0];
            // Max 0.5 caps the 0.65 residual width at 0.5 and counts it as clamped.
            Assert.Equal(0.5, All<double>(narrow, "W").Last());
            Assert.Contains("Residuals Clamped Wide: 1", Text(narrow, "S"));
            var open = Run(C("FDM Variable Bead Fill", "R=" + Line10)).Placed[0];
            // An open line encloses no region, so no rings are made.
            Assert.Contains("No variable-bead fill paths were generated.", Messages(open, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void BeadPreviewBuildsOneBoxPerSampledSegment()
        {
            var runner = Run(
                C("FDM Variable Bead Fill", "R=" + Strip),
                C("Set Printing GCode Stream", "FR=1800"),
                C("FDM Bead Preview", "TP=@1.P", "Stream=@2.Stream", "Step=2"),
                C("FDM Bead Preview", "TP=0,0,0.2;10,0,0.2;10,5,0.2", "Step=2"));
            var plain = runner.Placed[3];
            // Legs of 10 and 5 sampled every 2 give 5 + 3 pieces, and each piece is a six-faced
            // box.
            Assert.Equal(8 * 6, Value<Mesh>(plain, "C").Faces.Count);
            // Without a stream the volume is 15 × 0.45 × 0.2 = 1.35.
            Assert.Contains("Estimated Deposited Volume: 1.35", Text(plain, "S"));
            var fill = runner.Placed[2];
            // Widths read from each ring's LineWidth metadata override the stream's default of
            // 0.42.
            Assert.Equal(new[] { 0.45, 0.65 }, All<double>(fill, "W"), new Near(1e-4));
            Assert.Equal(2, Out(fill, "M").Count);
            Assert.Contains("Default Width: 0.42", Text(fill, "S"));
        }

        [Fact]
        public void DepositionOverlapFlagsCloseBeadsUnlessAdjacentInOneGroup()
        {
            var overlap = Run(C("FDM Deposition Overlap Preview", "TP=0,0,0.2;2,0,0.2|0,0.3,0.2;2,0.3,0.2|0,1,0.2;2,1,0.2")).Placed[0];
            Assert.False(Value<bool>(overlap, "OK"));
            // Bead radii 0.225 each less the 0.05 tolerance allow 0.4; the centres are 0.3 apart.
            Assert.Equal(new[] { 0.1, 0.1 }, All<double>(overlap, "Sev"), new Near(1e-9));
            Assert.Contains("2 deposition overlap risk(s) found.", Messages(overlap, GH_RuntimeMessageLevel.Warning));
            // A bead one layer above another lies outside the layer Z tolerance and is not compared.
            Assert.True(Value<bool>(Run(C("FDM Deposition Overlap Preview", "TP=0,0,0.2;2,0,0.2|0,0,0.4;2,0,0.4")).Placed[0], "OK"));
            // Pulse pieces of one path touch end to end: neighbours in one group are exempt unless asked.
            var grouped = Run(C("FDM Pulse Extrusion", "P=" + Line8, "L=2"), C("FDM Deposition Overlap Preview", "TP=@1.A", "Step=0.3"),
                C("FDM Deposition Overlap Preview", "TP=@1.A", "Step=0.3", "Adj=false"));
            Assert.True(Value<bool>(grouped.Placed[1], "OK"));
            Assert.False(Value<bool>(grouped.Placed[2], "OK"));
        }

        [Fact]
        public void BeadLoadPlannerAndVolumetricVisualizerAgreeOnTheLoad()
        {
            var runner = Run(
                C("Set Printing GCode Stream", "FR=1800", "Vmax=6"),
                C("FDM Bead Load Planner", "P=0,0,0.2;4,0,0.2;5,0,1.2", "Stream=@1.Stream", "L=1"),
                C("FDM Volumetric Visualizer", "Set=@1.Stream", "TP=@2.S"));
            var planner = runner.Placed[1];
            // Flat pieces: 0.85 x 6 mm3/s asks for speed 2.02, clamped to 2 (load 0.84); the 45 degree piece loses
            // 0.4 x (45/75)^1.5 of its capacity; the corner piece turns faster than 25 deg/mm and keeps 0.75.
            Assert.Equal(new[] { 6, 6, 6, 6, 4.5, 6 * (1 - 0.4 * Math.Pow(45 / 75.0, 1.5)) }, All<double>(planner, "Cap"), new Near(1e-6));
            Assert.Equal(new[] { "Slope", "Slope", "Slope", "Slope", "Curvature", "Slope" }, Texts(planner, "Limit"));
            // Load is demand over Cap. Reaching 0.85 of 6 at base demand 2.52 mm3/s would need
            // speed 2.02; the clamp to 2 yields 5.04 / 6 = 0.84.
            Assert.Equal(new[] { 0.84, 0.84, 0.84, 0.84, 0.85, 0.85 }, All<double>(planner, "Load"), new Near(1e-9));
            // Only the four flat pieces are clamped, as their loads of 0.84 show.
            Assert.Contains("4 segment(s) hit speed-scale clamps.", Messages(planner, GH_RuntimeMessageLevel.Remark));
            var viz = runner.Placed[2];
            Assert.Equal(6, Value<double>(viz, "MaxA"));
            // The fastest piece runs at speed 2: 0.42 × 0.2 × 30 mm/s × 2 = 5.04 mm3/s.
            Assert.Equal(0.42 * 0.2 * 1800 * 2 / 60, Value<double>(viz, "MaxO"), 9);
            Assert.Equal(0, Value<int>(viz, "Nover"));
            Assert.Contains("Max Bead Load Ratio: 0.85", Text(viz, "S"));
        }

        [Fact]
        public void VolumetricVisualizerCountsOverLimitSegmentsAndNeedsAPrintingStream()
        {
            var runner = Run(
                C("Set Printing GCode Stream", "FR=6000", "Vmax=5"),
                C("FDM Volumetric Visualizer", "Set=@1.Stream", "TP=" + Line10 + "|0,0,0.4;0,10,0.4"));
            var viz = runner.Placed[1];
            // FR 6000 is 100 mm/s, so each line asks for 8.4 mm3/s, over Vmax 5, and both lines
            // are counted.
            Assert.Equal(0.42 * 0.2 * 6000 / 60, Value<double>(viz, "MaxO"), 9);
            Assert.Equal(2, Value<int>(viz, "Nover"));
            Assert.Equal(10, Value<Curve>(viz, "Plot").PointAtEnd.X, 9);

            var milling = new Runner();
            var c = milling.Place("FDM Volumetric Visualizer", "TP=" + Line10);
            ((Param_GCodeSettings)Runner.Input(c, "Set")).SetPersistentData(new GH_GCodeSettings(new MillingGCodeSettings()));
            milling.Solve();
            // A milling stream is refused with an error rather than read as printing settings.
            Assert.Contains("Provide PrintingGCodeSettings", Messages(c, GH_RuntimeMessageLevel.Error));
        }
    }
}
