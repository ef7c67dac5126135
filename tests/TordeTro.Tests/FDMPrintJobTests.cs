/*
 * Tests drive the FDM printing components end to end by name through the Host helpers: C and Run
 * place components and solve them, and Text, Value, Out, All and Messages read outputs and runtime
 * messages back. In an argument, Name=value sets an input, Name=@k.Output wires it to an output of
 * the k-th placed component (counting from 1, so @1 is Placed[0]), and menu= clicks a context-menu
 * item. Points are written as x,y,z separated by ';', and '|' separates items of one input.
 * Assertions check G-code text, curve geometry, the metadata that components store in each curve's
 * UserDictionary, and the summaries that validators give.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RunComponent;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>The FDM stream, path generators and annotators, presets and the FDM print validation.</summary>
    public class FDMPrintJobTests
    {
        /// <summary>
        /// Closed 40 x 20 rectangle at Z 0.2 that starts and ends at the origin; most extrusion and
        /// infill numbers below are traced from its sides.
        /// </summary>
        private const string Rect = "0,0,0.2;40,0,0.2;40,20,0.2;0,20,0.2;0,0,0.2";
        /// <summary>
        /// The same rectangle moved to x 200..240, y 100..120, so a generator that only works for a
        /// region touching the origin would fail the bounds checks.
        /// </summary>
        private const string FarRect = "200,100,0.2;240,100,0.2;240,120,0.2;200,120,0.2;200,100,0.2";

        private static double Meta(Curve c, string key) => Convert.ToDouble(c.UserDictionary[key]);

        /// <summary>
        /// Splitting on both '\r' and '\n' and dropping empty entries gives one entry per line for
        /// both "\n" and "\r\n" text.
        /// </summary>
        private static string[] Lines(string text) => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // E words of the G1 moves, in order.
        private static List<double> EValues(string gcode) => Lines(gcode).Where(l => l.StartsWith("G1 X"))
            .Select(l => double.Parse(l.Split(' ').Single(w => w.StartsWith("E")).Substring(1), System.Globalization.CultureInfo.InvariantCulture)).ToList();

        /// <summary>
        /// Sets a curve input from a Curve object rather than parsed text, so the test can attach
        /// UserDictionary metadata before solving.
        /// </summary>
        private static void SetCurve(IGH_DocumentObject obj, string input, Curve curve) =>
            ((Param_Curve)Runner.Input(obj, input)).SetPersistentData(curve);

        [Fact]
        public void ChainFromOutlineToValidatedProgram()
        {
            // Two layers (Z 0.2, then Z 0.4 through the Replace), each with two perimeters and
            // grid infill, are composed in that order and validated against the same stream on a
            // 200 mm build volume.
            var runner = Run(
                C("Set Printing GCode Stream", "FR=1800"),
                C("FDM Perimeters", "B=" + Rect, "W=0.45", "N=2"),
                C("FDM Infill", "B=" + Rect, "P=Grid", "S=5", "A=0", "WO=0.9"),
                C("FDM Perimeters", "B=" + Rect.Replace(",0.2", ",0.4"), "W=0.45", "N=2"),
                C("FDM Infill", "B=" + Rect.Replace(",0.2", ",0.4"), "P=Grid", "S=5", "A=0", "WO=0.9"),
                C("Compose FDM Print Job", "Stream=@1.Stream", "TP=@2.P", "TP=@3.I", "TP=@4.P", "TP=@5.I"),
                C("Validate FDM Print", "TP=@2.P", "TP=@3.I", "TP=@4.P", "TP=@5.I", "FS=@1.Stream", "BX=200", "BY=200", "BZ=200"));
            // Placed keeps the order of the C(...) calls, so index 5 is the composer and index 6
            // is the validator.
            var compose = runner.Placed[5];
            var gcode = Text(compose, "G");
            Assert.StartsWith("G28 ; Home all axes", gcode);
            // First perimeter corner is inset 0.45 on each side, so the first side runs 39.55 -
            // 0.45 = 39.1 mm; 39.1 x 0.45 x 0.2 / 2.405 (the 1.75 mm filament area) gives E1.46.
            Assert.Contains("G1 X39.55 Y0.45 Z0.20 E1.46", gcode);
            Assert.EndsWith("M84 ; Disable motors (optional)", gcode.TrimEnd());
            var moves = Lines(Text(compose, "TP")).Where(l => l.StartsWith("G1 X")).ToList();
            // Each layer has 18 extruding moves: 2 loops x 4 sides = 8 perimeter moves plus 10
            // infill lines (3 horizontal and 7 vertical at 5 mm spacing).
            Assert.Equal(new[] { 18, 18 }, new[] { "Z0.20", "Z0.40" }.Select(z => moves.Count(m => m.Contains(z))));
            // Every Z 0.20 move comes before every Z 0.40 move, so the composer keeps the layer
            // order of its inputs.
            Assert.True(moves.FindLastIndex(m => m.Contains("Z0.20")) < moves.FindIndex(m => m.Contains("Z0.40")));
            var e = EValues(Text(compose, "TP"));
            // E rises with every move, which shows that extrusion stays absolute across all four
            // toolpath groups.
            Assert.True(e.Zip(e.Skip(1), (a, b) => b > a).All(x => x));
            // Last E: two layers of perimeters (116.4 + 112.8 mm) at their 0.45 mm line width, infill (3 x 38.2 + 7 x 18.2 mm) at the
            // stream's 0.42 mm, 0.2 mm high, over the filament area.
            double area = Math.PI * 1.75 * 1.75 / 4;
            // Infill lines are 38.2 and 18.2 mm because WO=0.9 trims 0.9 mm from each end of the
            // 40 and 20 mm stripes; the last argument compares to one decimal place.
            Assert.Equal(2 * ((116.4 + 112.8) * 0.45 + (3 * 38.2 + 7 * 18.2) * 0.42) * 0.2 / area, e.Last(), 1);
            // 24 = 2 layers x (2 perimeter loops + 10 infill lines).
            Assert.Contains("Toolpaths Generated: 24", Text(compose, "S"));
            var validate = runner.Placed[6];
            Assert.True(Value<bool>(validate, "V"));
            Assert.Contains("FDM validation passed.", Messages(validate, GH_RuntimeMessageLevel.Remark));
        }

        [Fact]
        public void SetPrintingStreamHeaderFollowsInputsAndMenus()
        {
            // Homing is written by default (see the G28 header above), so clicking Include Homing
            // turns it off, and the lower-case "petg" still resolves to the PETG material.
            var set = Run(C("Set Printing GCode Stream", "FR=1500", "BT=70", "Mat=petg", "menu=Include Homing", "menu=Relative Extrusion (M83)")).Placed[0];
            var settings = Value<PrintingGCodeSettings>(set, "Stream");
            Assert.Equal(PrintingMaterial.PETG, settings.Material);
            var gcode = settings.GCode.ToString();
            Assert.DoesNotContain("G28", gcode);
            Assert.Contains("M140 S70 ; Set bed temperature", gcode);
            Assert.Contains("M83 ; Relative extrusion", gcode);
            Assert.Contains("; Material: PETG", gcode);
        }

        [Fact]
        public void SetPrintingOptionsRoundTripThroughWriteAndRead()
        {
            // Two menu choices differ from the defaults here, so the copy can only show them if
            // Write and Read carry them.
            var set = Run(C("Set Printing GCode Stream", "FR=1500", "menu=Relative Extrusion (M83)", "menu=Units>Imperial")).Placed[0];
            var chunk = new GH_LooseChunk("component");
            set.Write(chunk);
            var runner = new Runner();
            // The copy is placed with just the feed rate, so relative extrusion and imperial units
            // on it can only come from the chunk.
            var copy = runner.Place("Set Printing GCode Stream", "FR=1500");
            copy.Read(chunk);
            // Read restores only state; Solve has to run before the copy has a Stream output to
            // check.
            runner.Solve();
            var settings = Value<PrintingGCodeSettings>(copy, "Stream");
            Assert.True(settings.UseRelativeExtrusion);
            Assert.Equal(Units.Imperial, settings.Unit);
        }

        [Fact]
        public void AppendAndEndKeepAbsoluteExtrusionAndHonourEndMenus()
        {
            var runner = Run(
                C("Set Printing GCode Stream", "FR=1800"),
                C("Append FDM Toolpaths", "Stream=@1.Stream", "TP=" + Rect),
                C("End FDM GCode", "GCode=@2.Stream", "menu=Home Axes (G28)", "menu=Turn Off Bed (M140 S0)"));
            // The E values are cumulative: 40 mm at 0.42 x 0.2 over 2.405 is 1.397, 20 mm adds
            // 0.698 for 2.095, and the next two sides bring it to 3.49 and 4.19.
            var block = Text(runner.Placed[1], "G");
            // 40 mm at 0.42 mm width (1.05 x nozzle) and 0.2 mm layers over the 1.75 mm filament area.
            Assert.Equal(new[] { 1.40, 2.10, 3.49, 4.19 }, EValues(block));
            // End FDM GCode takes the Append output as its input, so its text must contain the
            // appended block unchanged.
            var end = Text(runner.Placed[2], "GCode");
            Assert.Contains(block.Trim(), end);
            Assert.Contains("G1 E-3 F3000 ; Retract filament", end);
            // The Turn Off Bed item is on by default; clicking it removes the M140 S0 line.
            Assert.DoesNotContain("M140 S0", end);
            // After the Home Axes item is clicked, the whole program holds exactly one G28 line,
            // header included.
            Assert.Equal(1, Lines(end).Count(l => l.StartsWith("G28")));
        }

        [Fact]
        public void FDMStreamComponentsRefuseAMillingStream()
        {
            // Each case names the component, the input that takes the stream, the expected message
            // and its level; Bridge Planner only warns, where the others report an error.
            foreach (var (name, input, message, level) in new[]
            {
                ("Append FDM Toolpaths", "Stream", "Append FDM Toolpaths requires a Printing/FDM GCode Stream.", GH_RuntimeMessageLevel.Error),
                ("Compose FDM Print Job", "Stream", "Compose FDM Print Job requires a Printing/FDM GCode Stream.", GH_RuntimeMessageLevel.Error),
                ("End FDM GCode", "GCode", "This component only supports FDM G-code settings.", GH_RuntimeMessageLevel.Error),
                ("Bridge Planner", "Stream", "Bridge Planner requires a Printing/FDM GCode Stream.", GH_RuntimeMessageLevel.Warning),
            })
            {
                // A fresh runner for each component keeps the messages of one case out of the
                // next.
                var runner = new Runner();
                var c = runner.Place(name);
                ((Param_GCodeSettings)Runner.Input(c, input)).SetPersistentData(new GH_GCodeSettings(new MillingGCodeSettings()));
                // Components that have a curve input get the rectangle, so the message checked is
                // the one about the stream type and not one about missing geometry.
                var tp = ((GH_Component)c).Params.Input.FirstOrDefault(p => p is Param_Curve);
                if (tp != null) ((Param_Curve)tp).SetPersistentData(Runner.ParseValue(Rect));
                runner.Solve();
                Assert.Contains(message, Messages(c, level));
            }
        }

        [Fact]
        public void ComposeWithoutFinalizeOrWithResetAndMenuPersistence()
        {
            // A material preset output is wired in as the stream, with Reset=true and End=false.
            var runner = Run(
                C("FDM Material Preset", "Mat=PLA"),
                C("Compose FDM Print Job", "Stream=@1.P", "TP=0,0,0.2;10,0,0.2", "Reset=true", "End=false"));
            var compose = runner.Placed[1];
            // The PLA preset gives an extruder temperature of 205, which appears in the Pre text.
            Assert.Contains("M104 S205 ; Set extruder temperature", Text(compose, "Pre"));
            // With End=false the Post output is empty or missing; the null coalescing treats both
            // as "".
            Assert.Equal("", Text(compose, "Post") ?? "");

            // Disable Motors is on by default; the menu click turns it off before the component is
            // written.
            var toggled = Run(C("Set Printing GCode Stream", "FR=1000"), C("Compose FDM Print Job", "Stream=@1.Stream", "TP=0,0,0.2;10,0,0.2", "menu=Disable Motors (M84)")).Placed[1];
            var chunk = new GH_LooseChunk("component");
            toggled.Write(chunk);
            var again = new Runner();
            again.Place("Set Printing GCode Stream", "FR=1000");
            // The copy has the same wiring as the original, so the only difference left is the
            // menu state that Read brings in.
            var copy = again.Place("Compose FDM Print Job", "Stream=@1.Stream", "TP=0,0,0.2;10,0,0.2");
            copy.Read(chunk);
            again.Solve();
            Assert.DoesNotContain("M84", Text(copy, "Post"));
            // Only the motor-off line is removed; the fan-off M107 still ends the job.
            Assert.Contains("M107", Text(copy, "Post"));
        }

        [Fact]
        public void ExtrusionManagerWritesRelativeEPerSegment()
        {
            // FD, ND and LH are filament diameter, nozzle and layer height; the width is taken as
            // the 0.4 nozzle, so 40 mm gives 40 x 0.4 x 0.2 / 2.405 = 1.330.
            var g = Text(Run(C("Extrusion Manager", "TP=" + Rect, "FD=1.75", "ND=0.4", "LH=0.2")).Placed[0], "G");
            // The second value is 0.665 for the 20 mm side and not a running total, so the E
            // written here is per segment (relative).
            Assert.Equal(new[] { "G1 X40.00 Y0.00 Z0.20 E1.330", "G1 X40.00 Y20.00 Z0.20 E0.665" }, Lines(g).Take(2));
        }

        [Fact]
        public void PerimetersInsetByLineWidthAndStartAtTheSeam()
        {
            // Three loops of width 0.5, with the seam requested at the (40,20) corner.
            var loops = All<Curve>(Run(C("FDM Perimeters", "B=" + Rect, "W=0.5", "N=3", "Seam=40,20,0.2")).Placed[0], "P");
            // Each loop is inset another 0.5 on every side: 2 x (39 + 19) = 116, then 112, then
            // 108.
            Assert.Equal(new[] { 116.0, 112.0, 108.0 }, loops.Select(l => Math.Round(l.GetLength(), 6)));
            // BeadIndex counts from 0 at the outermost loop.
            Assert.Equal(new[] { 0.0, 1.0, 2.0 }, loops.Select(l => Meta(l, "BeadIndex")));
            Assert.All(loops, l => Assert.Equal("Perimeter", l.UserDictionary["OperationType"]));
            // The outer loop starts at the corner nearest the seam point, 0.5 in from (40,20).
            Assert.Equal(new Point3d(39.5, 19.5, 0.2), loops[0].PointAtStart);
        }

        [Fact]
        public void InfillAndIroningFillRegionsAwayFromTheOrigin()
        {
            // Grid with 5 mm spacing at angle 0 and no end trim, over the region far from the
            // origin.
            var infill = All<Curve>(Run(C("FDM Infill", "B=" + FarRect, "P=Grid", "S=5", "A=0")).Placed[0], "I");
            // Stripes on the boundary are not inside: y = 105, 110, 115 and x = 205 .. 235.
            Assert.Equal(3 + 7, infill.Count);
            // Every stripe stays within x 200..240 and keeps the boundary's Z of 0.2.
            Assert.All(infill, c => Assert.True(c.GetBoundingBox(true).Min.X >= 200 && c.GetBoundingBox(true).Max.X <= 240 && c.PointAtStart.Z == 0.2));
            // Without WO the stripes are full length: 3 x 40 + 7 x 20 = 260 mm.
            Assert.Equal(3 * 40 + 7 * 20, infill.Sum(c => c.GetLength()), 6);
            Assert.All(infill, c => Assert.Equal("Grid", c.UserDictionary["Pattern"]));
            // The gyroid output is only checked to be non-empty and to stay inside the region
            // within 1e-6.
            var gyroid = All<Curve>(Run(C("FDM Infill", "B=" + FarRect, "P=Gyroid", "S=5")).Placed[0], "I");
            Assert.NotEmpty(gyroid);
            Assert.All(gyroid, c => Assert.True(c.GetBoundingBox(true).Min.X >= 200 - 1e-6 && c.GetBoundingBox(true).Max.Y <= 120 + 1e-6 && c.PointAtStart.Z == 0.2));

            // Ironing with 1 mm spacing over the 20 mm high region.
            var ironing = All<Curve>(Run(C("Ironing", "Top Regions=" + FarRect, "S=1", "Speed Scale=0.5")).Placed[0], "I");
            // Lines sit at y = 101 .. 119, which gives 19; the lines on the boundary itself are
            // left out.
            Assert.Equal(19, ironing.Count);
            // Each ironing line spans the full 40 mm width and carries IsTop = 1 and the Speed
            // Scale input as metadata.
            Assert.All(ironing, c => { Assert.Equal(40, c.GetLength(), 6); Assert.Equal(1, Meta(c, "IsTop")); Assert.Equal(0.5, Meta(c, "SpeedScale")); });
        }

        [Fact]
        public void SpiralizeRampsZBetweenContours()
        {
            // Two 10 mm squares, at Z 0.2 and Z 0.4, are joined into one spiral path; N=4 is
            // passed alongside them.
            var spiral = Run(C("FDM Spiralize Contours", "C=0,0,0.2;10,0,0.2;10,10,0.2;0,10,0.2;0,0,0.2|0,0,0.4;10,0,0.4;10,10,0.4;0,10,0.4;0,0,0.4", "N=4")).Placed[0];
            var path = All<Curve>(spiral, "S").Single();
            Assert.True(path.TryGetPolyline(out var pl));
            // At least 8 samples a loop: the first loop climbs to the second's height, the last stays flat.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => 0.2 + 0.025 * i).Concat(Enumerable.Repeat(0.4, 8)).Select(z => Math.Round(z, 9)), pl.Select(p => Math.Round(p.Z, 9)));
            // With 8 samples on a 40 mm loop they are 5 mm apart, so sample 2 is the (10,0) corner
            // and has climbed 2 x 0.025 to Z 0.25.
            Assert.Equal(new Point3d(10, 0, 0.25), pl[2]);
            // The summary counts both squares as valid contours.
            Assert.Contains("Valid Contours: 2", Text(spiral, "Sum"));
        }

        [Fact]
        public void SpiralizeAndComposerWarnWithoutUsablePaths()
        {
            // A two-point open curve is not a closed contour, so the spiral gets no input it can
            // use.
            var spiral = Run(C("FDM Spiralize Contours", "C=0,0,0;10,0,0")).Placed[0];
            Assert.Contains("No valid closed contours were supplied.", Messages(spiral, GH_RuntimeMessageLevel.Warning));
            // A composer with no inputs at all warns instead of producing an empty job silently.
            var composer = Run(C("FDM Layer Composer")).Placed[0];
            Assert.Contains("No valid FDM paths were supplied.", Messages(composer, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void LayerComposerOrdersGroupsAndLinksPaths()
        {
            var composer = Run(C("FDM Layer Composer", "P=0,0,0;10,0,0;10,10,0;0,10,0;0,0,0", "I=50,5,0;20,5,0|20,2,0;50,2,0", "S=60,0,0")).Placed[0];
            var ordered = All<Curve>(composer, "TP");
            // The G output labels each ordered path with its group, perimeters first.
            Assert.Equal(new[] { "Perimeters", "Infill", "Infill" }, Out(composer, "G").Select(g => g.ToString()));
            // Perimeters first, even though the start point is near the infill; then the nearer infill end.
            Assert.True(ordered[0].IsClosed);
            // After the perimeter, which ends at the origin, (20,2) is nearer than (20,5)
            // (distance squared 404 against 425), so the second infill line comes first.
            Assert.Equal(new Point3d(20, 2, 0), ordered[1].PointAtStart);
            // That line ends at (50,2), so the next one is entered from its nearer end (50,5),
            // which reverses it.
            Assert.Equal(new Point3d(50, 5, 0), ordered[2].PointAtStart);
            // R holds one entry per ordered path.
            Assert.Equal(3, Out(composer, "R").Count);
        }

        [Fact]
        public void VariableLayerHeightFollowsTheTightestRadius()
        {
            // 37 points at 10 degree steps on a circle of radius 5, with the last point repeating
            // the first to close it.
            var circle = string.Join(";", Enumerable.Range(0, 37).Select(i => $"{5 * Math.Cos(i * Math.PI / 18):0.######},{5 * Math.Sin(i * Math.PI / 18):0.######},0"));
            // Heights range from Min 0.1 to Max 0.3, scaled between the radii R0=2 and R1=20.
            var annotated = All<Curve>(Run(C("Variable Layer Height", "P=" + circle + "|0,0,0;40,0,0;40,20,0", "Min=0.1", "Max=0.3", "R0=2", "R1=20")).Placed[0], "A");
            // Linear mapping: 0.1 + 0.2 x (5 - 2) / (20 - 2) = 0.1333; three places allow for the
            // polygon not being an exact circle.
            Assert.Equal(0.1 + 0.2 * (5 - 2) / 18.0, Meta(annotated[0], "LayerHeight"), 3);
            // The open path is made of straight segments and gets the Max height.
            Assert.Equal(0.3, Meta(annotated[1], "LayerHeight"), 9);
        }

        [Fact]
        public void TravelOptimizerChainsNearestPathsAndReversesOpenOnes()
        {
            // Three open segments, given in order 50-60, 10-0 and 20-30, with travel starting at
            // the origin.
            var ordered = All<Curve>(Run(C("Travel Optimizer", "P=50,0,0;60,0,0|10,0,0;0,0,0|20,0,0;30,0,0", "S=0,0,0")).Placed[0], "O");
            // The 10-0 path is nearest and is entered from its end at x 0, then 20-30 follows,
            // then 50-60.
            Assert.Equal(new[] { 0.0, 20, 50 }, ordered.Select(c => c.PointAtStart.X));
            // The first path now runs 0 to 10, which shows it was reversed.
            Assert.Equal(10, ordered[0].PointAtEnd.X);
        }

        [Fact]
        public void CoolingManagerSlowsShortLayersAndBoostsBridges()
        {
            // F is the feed in mm/min, Tmin the minimum layer time in seconds and BB=1 the bridge
            // boost; the other values set the fan range.
            var runner = Run(C("Cooling Manager", "F=2400", "Tmin=12", "TL=25", "TH=60", "Fmin=0.2", "BB=1"));
            var cooling = runner.Placed[0];
            var slow = (Curve)Runner.ParseValue("0,0,0.2;40,0,0.2");
            var bridge = (Curve)Runner.ParseValue("0,0,5;0,1000,5");
            // IsBridge is stored as an int; Meta reads it back as a double.
            bridge.UserDictionary.Set("IsBridge", 1);
            ((Param_Curve)Runner.Input(cooling, "P")).SetPersistentData(slow, bridge);
            // The curves were set after Run had solved, so a new solution is needed to refresh the
            // outputs.
            runner.Document.NewSolution(true);
            var a = All<Curve>(cooling, "A");
            // 40 mm at 2400 mm/min is 1 s, so the layer runs at 1/12 speed with the fan at full.
            Assert.Equal(1 / 12.0, Meta(a[0], "SpeedScale"), 9);
            Assert.Equal(255, Meta(a[0], "FanPWM"));
            // 1000 mm is 25 s: full speed; the bridge boost keeps the fan at Fmax.
            Assert.Equal(1, Meta(a[1], "SpeedScale"));
            Assert.Equal(255, Meta(a[1], "FanPWM"));
        }

        [Fact]
        public void BridgePlannerTunesForTheStreamMaterialAndWritesGCode()
        {
            // The PETG stream is the material source for the bridge tuning; S=4 is the spacing
            // input.
            var runner = Run(C("Set Printing GCode Stream", "FR=1800", "Mat=PETG"), C("Bridge Planner", "R=" + Rect, "S=4", "Stream=@1.Stream"));
            var bridge = runner.Placed[1];
            var segments = All<Curve>(bridge, "B");
            // Every segment is flagged IsBridge for later annotators such as the cooling manager.
            Assert.Equal(6, segments.Count);
            Assert.All(segments, s => Assert.Equal(1, Meta(s, "IsBridge")));
            // Serpentine: every other segment runs back.
            Assert.Equal(40, segments[0].PointAtStart.X);
            Assert.Equal(0, segments[1].PointAtStart.X);
            var g = Lines(Text(bridge, "G"));
            // The G text opens with the bridge temperature and fan lines before any move.
            Assert.Equal(new[] { "M104 S215.00", "M106 S180" }, g.Take(2));
            // One G1 XY move is written per bridge segment.
            Assert.Equal(6, g.Count(l => l.StartsWith("G1 X")));
            Assert.Contains("Material: PETG", Text(bridge, "S"));
        }

        [Fact]
        public void BridgePlannerWithoutRegionsReportsNoSegments()
        {
            // The only region is an open two-point line, so it is skipped and no segments come
            // out.
            var bridge = Run(C("Bridge Planner", "R=0,0,0;10,0,0")).Placed[0];
            Assert.Empty(Out(bridge, "B"));
            Assert.Contains(Messages(bridge, GH_RuntimeMessageLevel.Remark), m => m.StartsWith("Bridge Planner generated no segments."));
            // The summary counts the open region that was skipped.
            Assert.Contains("Skipped Open Regions: 1", Text(bridge, "S"));
        }

        [Fact]
        public void MaterialPresetsFromTheValueList()
        {
            // The selector's Nylon menu item feeds its text output into the preset's material
            // input.
            var runner = Run(C("FDM Filament Material Selector", "menu=Nylon"), C("FDM Material Preset", "Mat=@1.FDM Material"));
            // The selector's output shares the component's name.
            Assert.Equal("Nylon", Text(runner.Placed[0], "FDM Filament Material Selector"));
            var nylon = Value<PrintingGCodeSettings>(runner.Placed[1], "P");
            Assert.Equal((70.0, 255.0, 64), (nylon.BedTemp, nylon.ExtruderTemp, nylon.DefaultFanPwm));
            // "pet-g" with a hyphen still resolves to PETG, and the nozzle and layer-height inputs
            // pass through to the settings.
            var petg = Value<PrintingGCodeSettings>(Run(C("FDM Material Preset", "Mat=pet-g", "Noz=0.6", "LH=0.3")).Placed[0], "P");
            Assert.Equal((PrintingMaterial.PETG, 80.0, 240.0, 153, 0.6, 0.3), (petg.Material, petg.BedTemp, petg.ExtruderTemp, petg.DefaultFanPwm, petg.NozzleDiameter, petg.LayerHeight));
        }

        [Fact]
        public void ExperimentalPresetScalesWithTheNozzle()
        {
            // The Image workflow with a 0.6 nozzle.
            var preset = Run(C("FDM Experimental Preset", "W=Image", "Noz=0.6")).Placed[0];
            // The first five outputs are multiples of the nozzle (2, 0.75, 2.25, 0.85 and 1.45 x
            // 0.6); rounding to 9 places removes floating-point noise.
            Assert.Equal(new[] { 1.2, 0.45, 1.35, 0.51, 0.87, 0.55, 1.0 }, new[] { "L", "Fmin", "Fmax", "Wmin", "Wmax", "Vmin", "Vmax" }.Select(o => Math.Round(Value<double>(preset, o), 9)));
            Assert.Contains("Workflow: Image / tone mapping", Text(preset, "S"));
            // BeadFill selects another workflow, named in the summary.
            Assert.Contains("Workflow: Variable bead fill", Text(Run(C("FDM Experimental Preset", "W=BeadFill")).Placed[0], "S"));
        }

        [Fact]
        public void ValidateFlagsBuildSizeStreamFaultsAndMetadata()
        {
            // The 40 x 20 rectangle on a 30 x 30 plate: X is too wide, Y fits.
            var runner = Run(C("Set Printing GCode Stream", "FR=1800"), C("Validate FDM Print", "TP=" + Rect, "FS=@1.Stream", "BX=30", "BY=30"));
            var validate = runner.Placed[1];
            Assert.False(Value<bool>(validate, "V"));
            Assert.Contains("Error: Print width 40 exceeds build size X 30.", Out(validate, "I").Select(g => g.ToString()));
            // Only the width gives an error, so the count is 1.
            Assert.Contains("FDM validation found 1 error(s).", Messages(validate, GH_RuntimeMessageLevel.Error));
            var bounds = Value<Rectangle3d>(validate, "B");
            Assert.Equal((40.0, 20.0), (bounds.Width, bounds.Height));
            // MaxV is the feed in mm/s times layer height times line width: 1800 / 60 = 30, then
            // 30 x 0.2 x 0.42 = 2.52.
            Assert.Equal(30 * 0.2 * 0.42, Value<double>(validate, "MaxV"), 9);

            // The build plate check can be turned off from the menu.
            var off = Run(C("Set Printing GCode Stream", "FR=1800"), C("Validate FDM Print", "TP=" + Rect, "FS=@1.Stream", "BX=30", "menu=Check Build Plate")).Placed[1];
            // With the plate check clicked off, the same oversized print passes.
            Assert.True(Value<bool>(off, "V"));

            // A preset alone carries no filament diameter or feed.
            var preset = Run(C("FDM Material Preset"), C("Validate FDM Print", "TP=" + Rect, "FS=@1.P")).Placed[1];
            // A preset output used as the stream has no filament diameter, so validation reports
            // it.
            Assert.Contains("Error: Filament diameter must be greater than zero.", Out(preset, "I").Select(g => g.ToString()));

            // TP is left empty here so that it can take a curve with metadata through SetCurve.
            var metaRunner = Run(C("Set Printing GCode Stream", "FR=1800"), C("Validate FDM Print", "FS=@1.Stream"));
            var curve = (Curve)Runner.ParseValue(Rect);
            // A negative LayerHeight is the one bad metadata value the validator is expected to
            // count.
            curve.UserDictionary.Set("LayerHeight", -1.0);
            SetCurve(metaRunner.Placed[1], "TP", curve);
            // The input changed after the first solve, so the document has to solve again.
            metaRunner.Document.NewSolution(true);
            Assert.Contains("Error: 1 path metadata value(s) for LayerHeight, LineWidth, SpeedScale, or FlowScale are zero or negative.", Out(metaRunner.Placed[1], "I").Select(g => g.ToString()));
        }
    }
}
