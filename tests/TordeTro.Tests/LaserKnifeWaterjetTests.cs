/*
 * Runs the laser, drag knife, tangential knife and waterjet components through the Host helpers
 * and checks their outputs, runtime messages and generated G-code. Each test places components
 * with C(...) and passes them to Run; a later component reads an earlier one's output through an
 * @n.Name reference. The @ references count from one while Placed counts from zero, so @2 is
 * Placed[1]. G-code is compared line by line as exact text, so number formats are part of what is
 * checked: two decimals for laser and knife coordinates, three for waterjet. The DXF and image
 * tests write into fresh folders from TempDir.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RunComponent;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>Laser, drag knife, tangential knife and waterjet, each from its stream to G-code.</summary>
    public class LaserKnifeWaterjetTests
    {
        /// <summary>
        /// Closed 40 x 20 rectangle starting and ending at the origin, written as
        /// semicolon-separated points; it has 4 sides and a perimeter of 120.
        /// </summary>
        private const string Outer = "0,0,0;40,0,0;40,20,0;0,20,0;0,0,0";
        /// <summary>
        /// Closed 10 x 10 square lying inside Outer, from (10,5) to (20,15), with a perimeter of
        /// 40; joined to Outer with "|" it gives two curves.
        /// </summary>
        private const string Inner = "10,5,0;20,5,0;20,15,0;10,15,0;10,5,0";
        /// <summary>
        /// Component name shared by the tests that feed machine values into stream setters.
        /// </summary>
        private const string Machine = "01 Stream/Fabrication Machine Setup";

        /// <summary>
        /// Splits on both the platform newline and a bare "\n", whichever the output uses, and
        /// drops empty entries so blank lines are not counted by the Count and IndexOf checks
        /// below.
        /// </summary>
        private static string[] Lines(IGH_DocumentObject obj, string output) =>
            Text(obj, output).Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Each call makes a new folder whose name ends in a dash-free GUID, so tests that save
        /// files never share or overwrite a path.
        /// </summary>
        private static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "tordetro-h-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void LaserChainCutsInnerContourFirstWithItsPasses()
        {
            var runner = Run(C("Set Laser GCode Stream", "FR=1500", "LP=800"),
                             C("Prepare Laser Curves", "C=" + Outer + "|" + Inner),
                             C("Laser Contour Passes", "C=@2.C", "N=2", "O=0.2"),
                             C("Generate GCode", "Stream=@1.Stream", "TP=@3.TP"));
            // Lengths come out inner first: the 10 x 10 square is 40, and its second pass offset
            // 0.2 outward is 10.4 a side, so 41.6; the 40 x 20 rectangle is 120, and its offset
            // pass is 40.4 x 20.4, so 121.6.
            Assert.Equal(new[] { 40, 41.6, 120, 121.6 }, Out(runner.Placed[2], "TP").Select(g => Math.Round(((Curve)g.ScriptVariable()).GetLength(), 3)));
            var lines = Lines(runner.Placed[3], "GCode");
            Assert.Equal(4, lines.Count(l => l.StartsWith("; Laser Contour Pass")));
            // Two contours with two passes each give four passes, and every pass switches the
            // laser on at the stream's LP power of 800.
            Assert.Equal(4, lines.Count(l => l == "M3 S800.00"));
            Assert.Contains("G0 X10.00 Y5.00 Z0.00", lines);  // the inner square starts the job
            Assert.Contains("G1 X40.20 Y20.20", lines);       // second pass of the outer square, 0.2 out
        }

        [Fact]
        public void LaserContourPassesRefusesZeroPasses()
        {
            // N=0 must raise an error message rather than produce an empty toolpath.
            var passes = Run(C("Laser Contour Passes", "C=" + Outer, "N=0")).Placed[0];
            Assert.Contains("Pass count must be greater than zero.", Messages(passes, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void LaserHatchFillsRegionsAnywhereAndRefusesTinySpacing()
        {
            // The region sits around (1000,1000) so the hatch is checked away from the origin; S
            // is the stripe spacing and N=2 gives the two angles counted below.
            var far = Run(C("Laser Hatch", "R=1000,1000,0;1010,1000,0;1010,1010,0;1000,1010,0;1000,1000,0", "S=2", "N=2")).Placed[0];
            var lengths = Out(far, "H").Select(g => Math.Round(((Curve)g.ScriptVariable()).GetLength(), 3)).ToList();
            Assert.Equal(13, lengths.Count);                              // 6 stripes at 0 degrees, 7 at 45
            // The six 0-degree stripes each span the full 10 mm width of the square.
            Assert.Equal(6, lengths.Count(l => l == 10));
            Assert.Contains(12.284, lengths);
            var tiny = Run(C("Laser Hatch", "R=" + Outer, "S=0.0005")).Placed[0];
            // 0.0005 is below the 0.001 model tolerance quoted in the message, so the component
            // refuses it.
            Assert.Contains("Spacing must be greater than model tolerance (0.001).", Messages(tiny, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void AssignedOperationsArePreviewedPlannedAndValidated()
        {
            var runner = Run(C("Assign Laser Operations", "C=" + Outer + "|" + Inner, "Op=Cut", "L=CutLayer", "Col=Red", "AC=true", "W=0.1"),
                             C("Assign Laser Operations", "C=50,0,0;60,0,0", "Op=Engrave", "Col=Blue", "AC=true"),
                             C("Preview Laser Operations", "C=@1.A", "C=@2.A"),
                             C("Plan Laser Job", "C=@1.A", "C=@2.A", "F=1000"),
                             C("Validate Laser Job", "C=@1.A", "C=@2.A", "WX=55", "WY=30"));
            var preview = runner.Placed[2];
            // Both curves of the first assignment take its CutLayer; the engrave line has no L, so
            // it lands on the layer Laser_Engrave.
            Assert.Equal(new[] { "CutLayer", "CutLayer", "Laser_Engrave" }, Out(preview, "L").Select(g => g.ToString()));
            Assert.Equal(new[] { "255,0,0", "255,0,0", "0,0,255" }, Out(preview, "Col").Select(g => g.ToString()));
            var plan = runner.Placed[3];
            // The engrave operation is planned ahead of both cuts even though it was connected
            // second.
            Assert.Equal(new[] { "Engrave", "Cut", "Cut" }, Out(plan, "Op").Select(g => g.ToString()));
            // Cut length is 120 for the rectangle plus 40 for the square plus 10 for the engrave
            // line, so 170.
            Assert.Equal(170, Value<double>(plan, "Cut Length"), 6);
            // The rapid total is one move of 40 in X and 5 in Y (about 40.31) plus one straight
            // move of 5.
            Assert.Equal(Math.Sqrt(40 * 40 + 5 * 5) + 5, Value<double>(plan, "Rapid Length"), 6); // seams moved to the nearest points
            // 170 mm of cutting at F=1000 mm/min takes 0.17 min.
            Assert.Equal(0.17, Value<double>(plan, "Cut Time (min)"), 6);
            var validate = runner.Placed[4];
            Assert.False(Value<bool>(validate, "Valid"));
            // The job spans X 0 to 60 because the engrave line reaches X 60, which is over the WX
            // of 55; its height of 20 fits inside WY 30.
            Assert.Contains("Error: Job width 60 exceeds work area X 55.", Out(validate, "Issues").Select(g => g.ToString()));
            Assert.Contains("Laser job validation found 1 error(s).", Messages(validate, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ExportLaserDxfSavesLayersAndCurvesOnItsButton()
        {
            var dir = TempDir();
            var runner = Run(C("Assign Laser Operations", "C=" + Outer, "Op=Cut", "L=CutLayer", "Col=Red", "AC=true", "W=0.1"),
                             C("Assign Laser Operations", "C=50,0,0;60,0,0", "Op=Engrave"),
                             C("Export Laser DXF", "C=@1.A", "C=@2.A", "F=part.svg", "D=" + dir, "click=60,95"));
            var export = runner.Placed[2];
            var path = Path.Combine(dir, "part.dxf");
            Assert.Equal(path, Text(export, "FP"));
            Assert.Contains($"Saved DXF: {path} (2 curve(s), 2 layer(s))", Messages(export, GH_RuntimeMessageLevel.Remark));
            var dxf = File.ReadAllLines(path);
            Assert.Equal(2, dxf.Count(l => l == "POLYLINE"));
            Assert.Equal(6, dxf.Count(l => l == "VERTEX"));
            Assert.Contains("CutLayer", dxf);
            Assert.Contains("Laser_Engrave", dxf);
            Assert.Contains("16711680", dxf); // red as true colour

            // Pressing the button with no curves connected writes nothing and warns instead.
            var empty = Run(C("Export Laser DXF", "D=" + dir, "click=60,95")).Placed[0];
            Assert.Contains("No DXF export is currently prepared.", Messages(empty, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void LaserImageDitherTurnsDarkPixelsIntoScanlines()
        {
            var dir = TempDir();
            var png = Path.Combine(dir, "half.png");
            // An 8 x 4 image whose left four columns are black and the rest white.
            using (var bmp = new Bitmap(8, 4))
            {
                for (int x = 0; x < 8; x++)
                    for (int y = 0; y < 4; y++)
                        bmp.SetPixel(x, y, x < 4 ? Color.Black : Color.White);
                bmp.Save(png, ImageFormat.Png);
            }
            // At Px=1 each pixel is 1 mm, and O moves the image's corner to (100,50,0).
            var dither = Run(C("Laser Image Dither", "Path=" + png, "Px=1", "M=dither-threshold", "O=100,50,0")).Placed[0];
            var segments = Out(dither, "S").Select(g => (Curve)g.ScriptVariable()).ToList();
            Assert.Equal(4, segments.Count);
            // Each of the four rows yields one 4 mm scanline over its black half, which lies
            // between X 100 and 104.
            Assert.All(segments, s => Assert.Equal(4, s.GetLength(), 6));
            Assert.All(segments, s => Assert.InRange(s.PointAtStart.X, 100, 104));
            Assert.Equal("Rectangle (W = 8, H = 4) from 100,50,0 to 108,54,0", Text(dither, "B"));

            var missing = Run(C("Laser Image Dither", "Path=" + Path.Combine(dir, "none.png"))).Placed[0];
            Assert.Contains($"File not found: {Path.Combine(dir, "none.png")}", Messages(missing, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void SetLaserTakesMachineValuesAndKeepsMenuOptionsThroughWriteAndRead()
        {
            var runner = Run(C(Machine, "N=M1", "LF=2000", "LP=600"),
                             C("Set Laser GCode Stream", "Machine=@1.Machine", "menu=Lead In/Out", "menu=Include Homing"),
                             C("Generate GCode", "Stream=@2.Stream", "TP=0,0,0;10,0,0;10,10,0"));
            var lines = Lines(runner.Placed[2], "GCode");
            Assert.DoesNotContain(lines, l => l.StartsWith("G28"));
            // Feed and power are taken from the machine's LF and LP, since FR and LP are not given
            // here.
            Assert.Contains("F2000.00 ; Set feed rate", lines);
            Assert.Contains("M3 S600.00", lines);
            // With lead in/out on, the rapid goes to 1 mm before the path's start at the origin,
            // on the far side from the first move along +X.
            Assert.Contains("G0 X-1.00 Y0.00 Z0.00", lines); // 1 mm lead-in before the start

            // Writes the component into a chunk and reads it into a fresh one in a new Runner, to
            // show that the menu options survive saving and loading.
            var chunk = new GH_LooseChunk("component");
            runner.Placed[1].Write(chunk);
            var copy = new Runner();
            var set = copy.Place("Set Laser GCode Stream");
            set.Read(chunk);
            copy.Solve();
            var settings = Value<LaserCuttingGCodeSettings>(set, "Stream");
            Assert.True(settings.EnableLeadInOut);
            Assert.False(settings.IncludeHoming);
        }

        [Fact]
        public void DragKnifeChainSwivelsAroundCornersAndIsValidated()
        {
            var runner = Run(C("Set Drag Knife GCode Stream", "FR=500", "KO=0.3", "SH=5"),
                             C("Drag Knife Toolpath", "C=" + Outer, "Bl=0.3", "O=1"),
                             C("Generate GCode", "Stream=@1.Stream", "TP=@2.TP"),
                             C("Validate Knife Job", "TP=@2.TP", "KS=@1.Stream", "WX=30", "WY=30"));
            var path = runner.Placed[1];
            var arcs = Out(path, "SA").Select(g => ((Curve)g.ScriptVariable()).GetLength()).ToList();
            Assert.Equal(4, arcs.Count);
            // One swivel arc per corner of the rectangle, each a quarter circle of the 0.3 blade
            // offset: pi/2 x 0.3, about 0.471.
            Assert.All(arcs, l => Assert.Equal(Math.PI / 2 * 0.3, l, 3));
            Assert.Equal(121, ((Curve)Out(path, "CP").Single().ScriptVariable()).GetLength(), 6); // 1 mm overcut
            var lines = Lines(runner.Placed[2], "GCode");
            // Cuts run 0.3 past each corner so the offset blade reaches it before swivelling.
            Assert.Contains("G1 X0.30 Y0.00 Z0.00", lines);
            Assert.Contains("G1 X40.30 Y0.00 Z0.00", lines);
            var validate = runner.Placed[3];
            // Width 40.6 is the 40 mm rectangle plus the 0.3 blade offset on each side, over the
            // WX of 30.
            Assert.Contains("Error: Job width 40.6 exceeds work area X 30.", Out(validate, "Issues").Select(g => g.ToString()));
            Assert.Contains("Stream Type: Drag Knife", Text(validate, "S"));
        }

        [Fact]
        public void TangentialKnifeRotatesBeforeEachSideAndIsValidated()
        {
            var runner = Run(C("Set Tangential Knife GCode Stream", "FR=800"),
                             C("Tangential Knife Toolpath", "C=" + Outer, "O=1"),
                             C("Generate GCode", "Stream=@1.Stream", "TP=@2.TP"),
                             C("Validate Knife Job", "TP=@2.TP", "KS=@1.Stream"));
            // HR holds five rotations for the rectangle's four sides.
            Assert.Equal(5, Out(runner.Placed[1], "HR").Count);
            var rotations = Lines(runner.Placed[2], "GCode").Where(l => l.StartsWith("G0 C")).ToList();
            // Rotation angles follow each side's direction measured from +X; the fourth side reads
            // -90 rather than 270.
            Assert.Equal(new[] { "G0 C0.00", "G0 C90.00", "G0 C180.00", "G0 C-90.00", "G0 C0.00" }, rotations);
            Assert.True(Value<bool>(runner.Placed[3], "Valid"));
            // A passing validation reports at the Blank level, not as a remark or warning.
            Assert.Contains("Knife job validation passed.", Messages(runner.Placed[3], GH_RuntimeMessageLevel.Blank));
        }

        [Fact]
        public void KnifeStreamsTakeEveryValueFromAMachineSetupAlone()
        {
            // menu=Tangential Knife and Axis, AO, On and Off set the machine's knife options that
            // the two streams below read.
            var runner = Run(C(Machine, "N=M1", "KF=700", "KO=0.4", "SH=12", "Axis=A", "AO=90", "On=M10", "Off=M11", "menu=Tangential Knife"),
                             C("Set Drag Knife GCode Stream", "Machine=@1.Machine", "menu=Enable Oscillation"),
                             C("Set Tangential Knife GCode Stream", "Machine=@1.Machine"));
            var drag = Value<DragKnifeGCodeSettings>(runner.Placed[1], "Stream");
            // The drag stream takes feed, knife offset, safe height, oscillation and both M-codes
            // from the machine alone; the menu only turns oscillation on.
            Assert.Equal(new object[] { 700.0, 0.4, 12.0, true, "M10", "M11" },
                         new object[] { drag.FeedRate, drag.KnifeOffset, drag.SafeHeight, drag.EnableOscillation, drag.OscillationOnCommand, drag.OscillationOffCommand });
            var tangential = Value<TangentialKnifeGCodeSettings>(runner.Placed[2], "Stream");
            // The tangential stream uses the same feed and safe height, plus axis A with a 90
            // degree offset and the M10 on command.
            Assert.Equal(new object[] { 700.0, 12.0, "A", 90.0, "M10" },
                         new object[] { tangential.FeedRate, tangential.SafeHeight, tangential.RotationAxisLetter, tangential.AngleOffsetDegrees, tangential.OscillationOnCommand });
            Assert.Empty(Messages(runner.Placed[1], GH_RuntimeMessageLevel.Warning));
            Assert.Empty(Messages(runner.Placed[2], GH_RuntimeMessageLevel.Warning));

            // No machine: each missing input is named, as the host does, and there is no stream.
            var alone = Run(C("Set Drag Knife GCode Stream", "KO=0.3")).Placed[0];
            Assert.Empty(Out(alone, "Stream"));
            // KO is given, so only FR and SH are named, in input order.
            Assert.Equal(new[] { "Input parameter FR failed to collect data", "Input parameter SH failed to collect data" }, Messages(alone, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void WaterjetChainScalesFeedByQualityAndIsValidated()
        {
            // Q=3 is the quality level that scales the feed, WP is the jet pressure and SH the
            // safe height.
            var runner = Run(C("Set Waterjet GCode Stream", "FR=300", "WP=3000", "SH=10", "Q=3"),
                             C("Generate GCode", "Stream=@1.Stream", "TP=" + Outer),
                             C("Validate Waterjet Job", "C=" + Outer, "WS=@1.Stream", "WX=100", "WY=100"));
            var lines = Lines(runner.Placed[1], "GCode");
            Assert.Contains("M3 S3000.00 ; Jet on, set pressure", lines);
            // Quality 3 turns the 300 feed into 180, six tenths of it.
            Assert.Contains("F180.00", lines);
            Assert.Contains("G4 P500 ; Pierce dwell ms", lines);
            // Waterjet coordinates are written with three decimals.
            Assert.Contains("G1 X40.000 Y20.000 Z0.000", lines);
            Assert.True(Value<bool>(runner.Placed[2], "Valid"));
            // The jet is switched off and raised before the traverse to a second contour.
            var two = Lines(Run(C("Set Waterjet GCode Stream", "FR=300", "WP=3000", "SH=10"), C("Generate GCode", "Stream=@1.Stream", "TP=" + Outer + "|" + Inner)).Placed[1], "GCode").ToList();
            int traverse = two.IndexOf("G0 X10.000 Y5.000");
            // The two lines just before the rapid to the inner square's start are jet off, then
            // the lift to the safe height of 10.
            Assert.Equal(new[] { "M5 ; Jet off for traverse", "G0 Z10.00" }, two.Skip(traverse - 2).Take(2));
            // A tab that runs past the path end ends there, so a path cut on from that point has the jet on.
            var tabbed = Lines(Run(C("Set Waterjet GCode Stream", "FR=300", "WP=3000", "SH=10", "TI=118", "TL=5", "menu=Auto Tabs"), C("Generate GCode", "Stream=@1.Stream", "TP=" + Outer + "|0,0,0;-10,0,0")).Placed[1], "GCode").ToList();
            // Two lines after the tab starts, the jet comes back on at the tab's end, before the
            // next path begins.
            Assert.Equal("M3 S3000.00 ; Tab end", tabbed[tabbed.IndexOf("M5 ; Tab start") + 2]);

            var wrong = Run(C("Set Laser GCode Stream"), C("Validate Waterjet Job", "C=" + Outer, "WS=@1.Stream")).Placed[1];
            // A laser stream wired into the waterjet validator is reported by both type names as
            // an issue.
            Assert.Contains("Error: Connected stream is LaserCuttingGCodeSettings, not WaterjetGCodeSettings.", Out(wrong, "Issues").Select(g => g.ToString()));
        }
    }
}
