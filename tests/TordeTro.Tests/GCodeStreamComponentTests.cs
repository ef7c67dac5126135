/*
 * Tests drive the G-code stream components by name through the Host helpers and check the text
 * each one appends, reads or reports. Chain places a milling stream (feed 1000, spindle 12000) and
 * wires it into a component's stream input by parameter type, OnStream feeds in a settings object
 * built in code, Result reads the G-code from whichever kind of output the component has, and
 * RoundTrip copies a component's state into a fresh one through Write and Read. Editors are
 * checked to add their command after an upstream stream that stays unchanged when they solve
 * again. Visualizer, stats, report and validator tests trace small hand-written programs such as
 * Program and Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RunComponent;
using TordeTro.Parameters;
using TordeTro.Posts;
using TordeTro.Tools;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>Components that edit, inspect, report on and validate a G-code stream.</summary>
    public class GCodeStreamComponentTests
    {
        /// <summary>
        /// Units, a rapid to (10,10,5), a plunge to Z-1 at F300, a feed to X20, a G2 arc to (30,20)
        /// and a final rapid retract; the visualizer and stats tests compute their lengths from
        /// this text.
        /// </summary>
        private const string Program = "G21\nG0 X10 Y10 Z5\nG1 Z-1 F300\nG1 X20\nG2 X30 Y20 I0 J10\nG0 Z5";

        /// <summary>
        /// Reads a stream output and returns the text of its StringBuilder.
        /// </summary>
        private static string GCode(IGH_DocumentObject obj, string output) => Value<BaseGCodeSettings>(obj, output).GCode.ToString();

        /// <summary>
        /// Splitting on both '\r' and '\n' with empty entries removed gives one entry per line for
        /// either line ending.
        /// </summary>
        private static string[] Lines(string text) => text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>Places a component whose stream input holds the given settings, and solves.</summary>
        private static IGH_DocumentObject OnStream(BaseGCodeSettings settings, string name, params string[] args)
        {
            // The runner is not wired to anything; the settings are set directly on the first
            // stream input below.
            var runner = new Runner();
            var component = runner.Place(name, args);
            var input = ((GH_Component)component).Params.Input.First(p => p is Param_GCodeSettings);
            ((Param_GCodeSettings)input).SetPersistentData(new GH_GCodeSettings(settings));
            // Persistent data is set before Solve so the first solution already sees the stream.
            runner.Solve();
            return component;
        }

        /// <summary>
        /// Writes obj into a chunk and reads it into a fresh component of the given name; nothing
        /// is solved, so read sees only the restored state, such as menu checks.
        /// </summary>
        private static T RoundTrip<T>(IGH_DocumentObject obj, string name, Func<IGH_DocumentObject, T> read)
        {
            var chunk = new GH_LooseChunk("component");
            obj.Write(chunk);
            var runner = new Runner();
            var copy = runner.Place(name);
            copy.Read(chunk);
            return read(copy);
        }

        /// <summary>A milling stream (feed 1000, spindle 12000) wired into the named component's stream input.</summary>
        private static Runner Chain(string name, params string[] args)
        {
            var runner = new Runner();
            var set = runner.Place("Set Milling GCode Stream", "FR=1000", "SS=12000");
            var component = (GH_Component)runner.Place(name, args);
            // The input is found by type (Param_GCodeSettings), so this works whether the
            // component names it Stream, GCode or G.
            component.Params.Input.First(p => p is Param_GCodeSettings).AddSource(Runner.Output(set, "Stream"));
            runner.Solve();
            return runner;
        }

        /// <summary>The G-code a stream component gives: its outgoing stream's text, else its GCode text.</summary>
        private static string Result(IGH_DocumentObject obj)
        {
            // Components that pass the stream on expose a Param_GCodeSettings output; the others
            // give their text in an output named GCode.
            var stream = ((GH_Component)obj).Params.Output.FirstOrDefault(p => p is Param_GCodeSettings);
            return stream != null ? GCode(obj, stream.Name) : Text(obj, "GCode");
        }

        [Theory]
        [InlineData("Update Coordinate Mode", "Abs=false", "G91 ; Set to Incremental Positioning", "Coordinate mode set to Incremental. Appended: G91")]
        [InlineData("Update Feed Rate", "FR=750", "F750.00 ; Set feed rate", "Feed rate set to 750. Appended: F750.00")]
        [InlineData("Insert Dwell", "DT=1.5", "G4 S1.500 ; Dwell for 1.5 seconds", "Inserted dwell of 1.5 second(s). Appended: G4 S1.500")]
        [InlineData("Add Homing Command", "", "G28 ; Home all axes", "Inserted homing command. Appended: G28")]
        [InlineData("Insert Pause", "", "M0 ; Pause", "Inserted pause command. Appended: M0")]
        [InlineData("Selected Axes Home", "menu=Home Y Axis", "G28 XZ ; Home selected axes", "Inserted selected-axis homing command. Appended: G28 XZ")]
        [InlineData("Set Coolant Command", "C=0", "M07", "Coolant mode set to Mist. Appended: M07")]
        [InlineData("Set G92 Position", "X=0|Z=1.25", "G92 X0 Z1.25", "Set current position without motion. Appended: G92 X0 Z1.25")]
        public void StreamEditorAppendsItsCommandAfterTheStream(string name, string args, string line, string summary)
        {
            // InlineData packs the arguments into one string joined by '|'; an empty string gives
            // no arguments.
            var runner = Chain(name, args.Split('|').Where(a => a.Length > 0).ToArray());
            var text = Result(runner.Placed[1]);
            // The component's own command is the last line of its output.
            Assert.Equal(line, Lines(text).Last());
            // Everything before it is the upstream stream's text unchanged.
            Assert.StartsWith(GCode(runner.Placed[0], "Stream"), text);
            // The summary names the action and repeats the appended line.
            Assert.Equal(summary, Text(runner.Placed[1], "S"));
        }

        [Theory]
        [InlineData("Update Coordinate Mode")]
        [InlineData("Update Feed Rate", "FR=750")]
        [InlineData("Insert Dwell")]
        [InlineData("Add Homing Command")]
        [InlineData("Insert Pause")]
        [InlineData("Selected Axes Home")]
        [InlineData("Set Coolant Command", "C=1")]
        [InlineData("Set G92 Position", "X=1")]
        [InlineData("WCS Multiplier", "Snippet=G1 X5", "Offsets=10,0,0")]
        [InlineData("Use GCode Stream", "WCS=10,0,0")]
        public void ResolvingAnEditorAgainLeavesTheUpstreamStreamAsItWas(string name, params string[] args)
        {
            // Each editor gets the milling stream; the args array may be empty.
            var runner = Chain(name, args);
            var upstream = GCode(runner.Placed[0], "Stream");
            var first = Result(runner.Placed[1]);
            // Expiring the editor makes it solve a second time on the same upstream stream.
            runner.Placed[1].ExpireSolution(true);
            // A second copy of the command in the upstream text, or in the second result, would
            // fail these two checks.
            Assert.Equal(upstream, GCode(runner.Placed[0], "Stream"));
            Assert.Equal(first, Result(runner.Placed[1]));
        }

        [Fact]
        public void DwellCoolantAndG92RefuseWhatTheyCannotWrite()
        {
            // A negative dwell of -2 is turned into 2 seconds with a warning.
            var dwell = Chain("Insert Dwell", "DT=-2").Placed[1];
            Assert.Contains("Dwell time cannot be negative. Using absolute value.", Messages(dwell, GH_RuntimeMessageLevel.Warning));
            Assert.EndsWith("G4 S2.000 ; Dwell for 2 seconds", Result(dwell).TrimEnd());
            var coolant = Chain("Set Coolant Command", "C=3").Placed[1];
            // Only modes 0 to 2 are accepted; mode 3 gives an error and no output.
            Assert.Contains("Coolant mode must be 0 (Mist), 1 (Flood), or 2 (Off).", Messages(coolant, GH_RuntimeMessageLevel.Error));
            Assert.Empty(Out(coolant, "G"));
            // Without any axis input G92 has nothing to set, so it warns and writes nothing.
            var g92 = Chain("Set G92 Position").Placed[1];
            Assert.Contains("No valid axis values provided for G92.", Messages(g92, GH_RuntimeMessageLevel.Warning));
            Assert.Empty(Out(g92, "GCode"));
        }

        [Fact]
        public void SelectedAxesHomeKeepsItsAxesThroughWriteAndRead()
        {
            // Home X and Home Z are on by default; clicking both leaves only Y.
            var home = Chain("Selected Axes Home", "menu=Home X Axis", "menu=Home Z Axis").Placed[1];
            Assert.Equal("G28 Y ; Home selected axes", Lines(Result(home)).Last());
            var menu = new System.Windows.Forms.ToolStripDropDownMenu();
            // AppendMenuItems fills the menu from the copy's restored state, and the checks are
            // then read by item text.
            RoundTrip(home, "Selected Axes Home", copy => copy.AppendMenuItems(menu));
            var items = menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().ToDictionary(i => i.Text, i => i.Checked);
            Assert.False(items["Home X Axis"]);
            Assert.True(items["Home Y Axis"]);
            Assert.False(items["Home Z Axis"]);
        }

        [Fact]
        public void SetFanSpeedWritesM106OnlyOnAPrintingStream()
        {
            // The printing stream starts with "G28\n" so the new line can be checked as the last
            // one.
            var fan = OnStream(new PrintingGCodeSettings { GCode = new System.Text.StringBuilder("G28\n") }, "Set Fan Speed", "S=128");
            var settings = Value<PrintingGCodeSettings>(fan, "G");
            Assert.Equal("M106 S128", Lines(settings.GCode.ToString()).Last());
            // The settings also record the fan PWM last written.
            Assert.Equal(128, settings.ActiveFanPwm);
            // A speed of 0 writes M107 (fan off) instead of M106 S0.
            Assert.Equal("M107", Lines(GCode(OnStream(new PrintingGCodeSettings { GCode = new System.Text.StringBuilder("G28\n") }, "Set Fan Speed", "S=0"), "G")).Last());
            // 300 is outside the 0..255 PWM range.
            Assert.Contains("Fan speed must be between 0 and 255.", Messages(OnStream(new PrintingGCodeSettings(), "Set Fan Speed", "S=300"), GH_RuntimeMessageLevel.Error));
            // Chain gives a milling stream, which this component refuses.
            Assert.Contains("Set Fan Speed requires a Printing/FDM G-code stream.", Messages(Chain("Set Fan Speed", "S=128").Placed[1], GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ToolChangeNumbersToolsFromTheStreamAndLeavesTheToolAlone()
        {
            var runner = new Runner();
            var mill = runner.Place("Flat Endmill", "D=6");
            var set = runner.Place("Set Milling GCode Stream", "SS=9000");
            // The first tool change reads the milling stream and retracts to Z 20 before pausing.
            var first = runner.Place("Tool Change", "GCode=@2.Stream", "Tool=@1.Tool", "Z=20");
            // The second reads the first's stream and has P=false, and its output holds no retract
            // or pause line.
            var second = runner.Place("Tool Change", "GCode=@3.Stream", "Tool=@1.Tool", "P=false");
            runner.Solve();
            Assert.Equal(new[] { "G0 Z20 ; Retract before tool change", "M0 ; Pause for tool change", "; Tool: Flat Endmill", "T1", "M6", "S9000 M3 ; Spindle on" }, Lines(Text(first, "GCode")));
            Assert.Equal(new[] { "; Tool: Flat Endmill", "T2", "M6", "S9000 M3 ; Spindle on" }, Lines(Text(second, "GCode")));
            // Tool numbers come from the stream's counter: 1 for the first change, 2 for the
            // second, after which the counter stands at 3.
            Assert.Equal(1, Value<MillingGCodeSettings>(first, "Stream").Tool.ToolNumber);
            Assert.Equal(2, Value<MillingGCodeSettings>(second, "Stream").Tool.ToolNumber);
            Assert.Equal(3, Value<MillingGCodeSettings>(second, "Stream").ToolNumberCounter);
            var laser = OnStream(new LaserCuttingGCodeSettings(), "Tool Change");
            ((Param_EndmillTool)Runner.Input(laser, "Tool")).SetPersistentData(new GH_EndmillTool(new EndmillTool()));
            laser.ExpireSolution(true);
            // A laser stream is refused once an endmill input is present and the component has
            // solved again.
            Assert.Contains("Expected a milling G-code stream.", Messages(laser, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void WcsMultiplierRepeatsTheSnippetAtEachOffset()
        {
            // Two offsets in relative mode; each offset gives a block of 7 lines, so Skip(7) moves
            // past the first offset's block.
            var relative = Chain("WCS Multiplier", "Snippet=G1 X5 Y0", "Offsets=0,0,0|100,0,0").Placed[1];
            // The block returns to absolute, lifts to safe Z 15, moves to the offset, runs the
            // snippet in G91 and switches back to G90.
            Assert.Equal(new[] { "G90", "G0 Z15.00", "G90", "G1 X100.00 Y0.00 Z0.00;", "G91", "G1 X5 Y0", "G90" }, Lines(Text(relative, "GCode")).Skip(7).Take(7));
            // Bake=true adds each offset to the snippet's coordinates, and clicking the
            // safe-height item turns the extra lines off.
            var baked = Chain("WCS Multiplier", "Snippet=G1 X5 Y2", "Offsets=0,0,0|100,0,0", "Bake=true", "menu=Inject Safe Height Movements").Placed[1];
            // 5 + 0 and 5 + 100 give the two baked X values.
            Assert.Equal(new[] { "G1 X5.00 Y2.00", "G1 X105.00 Y2.00" }, Lines(Text(baked, "GCode")));
        }

        [Fact]
        public void UseGCodeStreamDescribesTheStreamAndShiftsItByTheWcsPoint()
        {
            // The Info output describes the chained stream's spindle and feed.
            var use = Chain("Use GCode Stream", "WCS=10,-2,0").Placed[1];
            Assert.Contains("Spindle Speed: 12000", Text(use, "Info"));
            Assert.Contains("Feed Rate: 1000", Text(use, "Info"));
            Assert.Contains("G21 ; Set units to millimeters", Text(use, "GCode"));
            var moved = Lines(Text(OnStream(new MillingGCodeSettings { GCode = new System.Text.StringBuilder("G1 X1.5 Y2 Z-1\n") }, "Use GCode Stream", "WCS=10,-2,0.5"), "GCode"));
            // Each axis is shifted by the WCS point: 1.5 + 10 = 11.5, 2 - 2 = 0, -1 + 0.5 = -0.5.
            Assert.Equal("G1 X11.50 Y0.00 Z-0.50", moved[0]);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so this checks that the output keeps '.'
            // whatever the current culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal("G1 X11.50 Y0.00 Z-0.50", Lines(Text(OnStream(new MillingGCodeSettings { GCode = new System.Text.StringBuilder("G1 X1.5 Y2 Z-1\n") }, "Use GCode Stream", "WCS=10,-2,0.5"), "GCode"))[0]);
            }
            finally
            {
                // The culture is restored in finally so a failed assertion cannot leak it into
                // other tests.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void VisualizerCarriesOmittedAxesFromTheLastMove()
        {
            var vis = Run(C("GCode Visualizer", "G=" + Program)).Placed[0];
            // The V output holds GH_Curve goos; the curves are unwrapped for measuring.
            var curves = Out(vis, "V").Select(g => ((Grasshopper.Kernel.Types.GH_Curve)g).Value).ToList();
            // The 0.05 tolerance absorbs the two-decimal rounding of the 15 x pi value.
            Assert.Equal(new[] { 15, 6, 10, 15 * Math.PI, 6 }, curves.Select(c => Math.Round(c.GetLength(), 2)).ToArray(), new ToleranceComparer(0.05));
            // The final G0 Z5 keeps X30 Y20 from the arc, so axes left out of a line are carried
            // over from the last move.
            Assert.True(curves.Last().PointAtEnd.DistanceTo(new Point3d(30, 20, 5)) < 1e-9);
            // The arc ends at the plunge depth Z -1.
            Assert.True(curves[3].PointAtEnd.DistanceTo(new Point3d(30, 20, -1)) < 1e-9);
            Assert.StartsWith("G-code Movement Legend:\nG0: RGB(0,0,255)", Text(vis, "L"));
            // Zero-padded codes such as G00 and G01 must give the same curves as G0 and G1.
            var padded = Out(Run(C("GCode Visualizer", "G=" + Program.Replace("G0 ", "G00 ").Replace("G1 ", "G01 ").Replace("G2 ", "G02 "))).Placed[0], "V");
            Assert.Equal(curves.Select(c => Math.Round(c.GetLength(), 2)), padded.Select(g => Math.Round(((Grasshopper.Kernel.Types.GH_Curve)g).Value.GetLength(), 2)));
        }

        [Fact]
        public void StatsCountMovesLengthsTimeAndBounds()
        {
            var stats = Run(C("GCode Stats", "G=" + Program)).Placed[0];
            // L counts the six lines of Program.
            Assert.Equal(6, Value<int>(stats, "L"));
            // Rapid length is 15 from the origin to (10,10,5) plus the 6 mm retract.
            Assert.Equal(21, Value<double>(stats, "RL"), 6);
            // Feed length adds the 6 mm plunge and the 10 mm cut (16) to the arc's share,
            // sqrt(200).
            Assert.Equal(16 + Math.Sqrt(200), Value<double>(stats, "FL"), 6);
            // The first rapid is timed at 1000 and the feed moves plus the closing 6 mm retract at
            // 300, in minutes.
            Assert.Equal(15 / 1000.0 + (16 + Math.Sqrt(200) + 6) / 300, Value<double>(stats, "T"), 6);
            Assert.Equal(new[] { "G0: 2", "G1: 2", "G2: 1", "G21: 1" }, Out(stats, "C").Select(g => g.ToString()));
            var bounds = Value<Rectangle3d>(stats, "B");
            // The X bounds run from 10 to 30.
            Assert.Equal(new Interval(10, 30), bounds.X);
            Assert.Equal(new Interval(10, 20), bounds.Y);
            // G92 X0 resets the position without motion, so the second G1 X5 moves 5 mm: 10 + 5 =
            // 15.
            var shifted = Run(C("GCode Stats", "G=G1 X10\nG92 X0 Y0\nG1 X5")).Placed[0];
            Assert.Equal(15, Value<double>(shifted, "FL"), 6);
            // G92 is not counted as a move.
            Assert.Contains("Moves: G0 0, G1 2,", Text(shifted, "S"));
            // Text holding only a space counts as no G-code, and the bounds rectangle stays
            // invalid.
            var empty = Run(C("GCode Stats", "G= ")).Placed[0];
            Assert.Contains("No valid G-code text found.", Messages(empty, GH_RuntimeMessageLevel.Warning));
            Assert.False(Value<Rectangle3d>(empty, "B").IsValid);
        }

        [Fact]
        public void SluiceButtonsAndMenuGateTheData()
        {
            // The box is 150 x 108: the Open/Closed button spans x 6..72 and Release x 78..144, at y 72..94.
            var closed = Run(C("Sluice", "D=5|6", "click=30,80")).Placed[0];
            // After one click on the Open/Closed button the sluice is closed and still gives the
            // data it last let through.
            Assert.Equal(new[] { "5", "6" }, Out(closed, "D").Select(g => g.ToString()));
            Assert.False(Value<bool>(closed, "P"));
            Assert.Equal("Closed: holding last released data.", Text(closed, "S"));
            // Clear Cached Data drops that copy, so the closed output is empty.
            var cleared = Run(C("Sluice", "D=5|6", "click=30,80", "menu=Clear Cached Data")).Placed[0];
            Assert.Empty(Out(cleared, "D"));
            Assert.Equal("Closed: output empty.", Text(cleared, "S"));
            // A click on Release (x 100) refreshes the cache once while the sluice stays closed.
            var released = Run(C("Sluice", "D=5|6", "click=30,80", "menu=Clear Cached Data", "click=100,80")).Placed[0];
            Assert.Equal(2, Out(released, "D").Count);
            Assert.Equal("Released once: cache refreshed while closed.", Text(released, "S"));
            // With Hold Last When Closed clicked off, closing gives an empty output.
            var noHold = Run(C("Sluice", "D=5|6", "click=30,80", "menu=Hold Last When Closed")).Placed[0];
            Assert.Equal("Closed: output empty.", Text(noHold, "S"));
        }

        [Fact]
        public void SluiceKeepsOpenAndHoldThroughWriteAndReadButNotItsCache()
        {
            // The source is closed with hold turned off; its data is 5, while the copy below gets
            // 7.
            var sluice = Run(C("Sluice", "D=5", "click=30,80", "menu=Hold Last When Closed")).Placed[0];
            var runner = new Runner();
            var copy = runner.Place("Sluice", "D=7");
            var chunk = new GH_LooseChunk("component");
            sluice.Write(chunk);
            copy.Read(chunk);
            runner.Solve();
            // Closed and no-hold both survive Write and Read.
            Assert.Equal("Closed: output empty.", Text(copy, "S"));
            // The cache is not written, so the copy has none.
            Assert.False(((TordeTro.Components.SluiceComponent)copy).HasCache);
        }

        [Fact]
        public void JobReportReadsEveryKindOfStream()
        {
            // One settings object per process, each with the report line its own field should
            // give.
            var kinds = new (BaseGCodeSettings settings, string process, string line)[]
            {
                (new MillingGCodeSettings { SpindleSpeed = 15000 }, "Milling", "- Spindle: 15000"),
                (new PrintingGCodeSettings { NozzleDiameter = 0.4, LayerHeight = 0.2 }, "FDM", "- Nozzle/Layer: 0.4 / 0.2"),
                (new LaserCuttingGCodeSettings { LaserPower = 80 }, "Laser", "- Laser Power: 80"),
                (new WaterjetGCodeSettings { WaterPressure = 3500 }, "Waterjet", "- Pressure: 3500"),
                (new DragKnifeGCodeSettings { KnifeOffset = 0.25 }, "Drag Knife", "- Knife Offset: 0.25"),
                (new TangentialKnifeGCodeSettings { RotationAxisLetter = "A" }, "Tangential Knife", "- Rotation Axis: A"),
            };
            foreach (var (settings, process, line) in kinds)
            {
                // Every kind gets the same feed, so the shared report line can be checked as well.
                settings.FeedRate = 900;
                // The Rectangle constant is declared further down in this class.
                var report = OnStream(settings, "Job Report", "TP=" + Rectangle);
                Assert.Equal(process, Text(report, "P"));
                Assert.Contains(line, Lines(Text(report, "R")));
                Assert.Contains("- Feed Rate: 900", Lines(Text(report, "R")));
            }
        }

        [Fact]
        public void JobReportSumsToolpathsAndNamesPostExportLaserOperationsAndIssues()
        {
            var runner = new Runner();
            // Two toolpaths (the 120 mm rectangle and a 5 mm line), two issue lines, and a name
            // with spaces around it.
            var report = runner.Place("Job Report", "TP=" + Rectangle + "|5,5,0;10,5,0", "I=Error: feed is zero|Warning: no tool", "N= Bracket ", "Ready=false");
            ((Param_PostProfile)Runner.Input(report, "Post")).SetPersistentData(new GH_PostProfile(new PostProfile { Name = "Mach3", AddLineNumbers = true, LineNumberStart = 100, LineNumberIncrement = 5 }));
            runner.Solve();
            Assert.Equal(2, Value<int>(report, "C"));
            // 120 + 5 = 125 mm cut length.
            Assert.Equal(125, Value<double>(report, "CL"), 6);
            Assert.Equal(new Interval(0, 40), Value<Rectangle3d>(report, "B").X);
            var text = Lines(Text(report, "R"));
            // The report's first line is the job name with the spaces trimmed.
            Assert.Equal("Bracket", text[0]);
            Assert.Contains("Process: Unspecified", text);
            Assert.Contains("- Name: Mach3", text);
            // The line-number setting comes from the post profile's start and step.
            Assert.Contains("- Line Numbers: On (N100, step 5)", text);
            Assert.Contains("- Ready: No", text);
            Assert.Contains("- Error: feed is zero", text);
            Assert.Contains("Export Ready: No", Lines(Text(report, "S")));
        }

        [Fact]
        public void JobReportCountsLaserOperationsByTag()
        {
            var runner = new Runner();
            var report = runner.Place("Job Report");
            var cut = (Curve)Runner.ParseValue(Rectangle);
            var engrave = (Curve)Runner.ParseValue("5,5,0;10,5,0");
            var cut2 = cut.DuplicateCurve();
            TordeTro.Helpers.LaserCurveMetadata.Annotate(cut, "Cut");
            // "cut " with a trailing space and lower case is counted together with "Cut".
            TordeTro.Helpers.LaserCurveMetadata.Annotate(cut2, "cut ");
            TordeTro.Helpers.LaserCurveMetadata.Annotate(engrave, "Engrave");
            ((Grasshopper.Kernel.Parameters.Param_Curve)Runner.Input(report, "TP")).SetPersistentData(cut, cut2, engrave);
            runner.Solve();
            var text = Lines(Text(report, "R")).ToList();
            // The two lines after the heading hold the counts per tag.
            var at = text.IndexOf("Laser Operations:");
            Assert.Equal(new[] { "- Cut: 2", "- Engrave: 1" }, text.Skip(at + 1).Take(2));
        }

        /// <summary>
        /// The rectangle at Z -1, so it lies below the stock surface.
        /// </summary>
        private const string Rectangle = "0,0,-1;40,0,-1;40,20,-1;0,20,-1;0,0,-1";

        /// <summary>
        /// Units, absolute mode, plane, spindle on, rapid, plunge, cut, retract, spindle off and
        /// end: 10 lines with 2 rapids and 2 feed moves.
        /// </summary>
        private const string Complete = "G21\nG90\nG17\nM3 S1000\nG0 X0 Y0 Z5\nG1 Z-1 F300\nG1 X10\nG0 Z5\nM5\nM30";

        [Fact]
        public void ValidateGCodeTextPassesACompleteProgram()
        {
            // SZ is the safe Z used by the rapid checks.
            var check = Run(C("Validate GCode Text", "G=" + Complete, "SZ=2")).Placed[0];
            Assert.True(Value<bool>(check, "V"));
            Assert.Equal("OK: No G-code text issues found.", Text(check, "I"));
            Assert.Equal("Status: Valid\nLines Checked: 10\nRapid Moves: 2\nFeed Moves: 2\nErrors: 0\nWarnings: 0", Text(check, "S"));
            // The extra G92 line leaves the feed-move count at 2.
            var shifted = Run(C("Validate GCode Text", "G=" + Complete.Replace("G1 X10", "G1 X10\nG92 X0 Y0"), "SZ=2")).Placed[0];
            Assert.Contains("Feed Moves: 2\n", Text(shifted, "S"));
        }

        [Fact]
        public void ValidateGCodeTextFlagsFeedsRapidsTruncationAndShutdown()
        {
            var check = Run(C("Validate GCode Text", "G=G21\nG90\nG17\nM3 M8\nG0 X0 Y0 Z-1\nG0 X10\nG1 X20 F0\n...", "SZ=2")).Placed[0];
            Assert.False(Value<bool>(check, "V"));
            var issues = Out(check, "I").Select(g => g.ToString()).ToList();
            Assert.Contains("Error: G-code text appears truncated. Connect the full stream to Export GCode instead of copying from a Panel.", issues);
            Assert.Contains("Error: Line 7: feed rate must be greater than zero.", issues);
            Assert.Contains("Warning: Line 5: G0 moves Z below Safe Z (2). Confirm this is intentional.", issues);
            Assert.Contains("Warning: Line 6: G0 XY rapid occurs below Safe Z (2).", issues);
            Assert.Contains("Warning: No program end command found. Expected M2 or M30.", issues);
            Assert.Contains("Warning: Spindle/laser appears to be left on at the end of the G-code. Expected M5.", issues);
            Assert.Contains("Warning: Coolant appears to be left on at the end of the G-code. Expected M9.", issues);
            // Only the truncation and the zero feed are errors; the rest are warnings.
            Assert.Contains("G-code text validation found 2 error(s).", Messages(check, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ValidateGCodeTextMenuTogglesDropTheirChecksAndPersist()
        {
            var toggles = new[] { "Require Units", "Require Coordinate Mode", "Require Plane", "Require Program End", "Check Shutdown Commands", "Check Safe Rapids" };
            // This program lacks units, coordinate mode, plane and end command, and rapids below
            // safe Z with the spindle left on.
            const string Bare = "M3\nG0 X0 Y0 Z-1\nG0 X10\nG1 X20 F100";
            var all = Run(C("Validate GCode Text", "G=" + Bare, "SZ=2")).Placed[0];
            // All six checks are on by default, and together they give seven issues.
            Assert.Equal(7, Out(all, "I").Count);
            // Clicking each toggle once turns every one of those checks off.
            var check = Run(new[] { "Validate GCode Text", "G=" + Bare, "SZ=2" }.Concat(toggles.Select(t => "menu=" + t)).ToArray()).Placed[0];
            Assert.Equal("OK: No G-code text issues found.", Text(check, "I"));
            var runner = new Runner();
            var copy = runner.Place("Validate GCode Text", "G=" + Bare, "SZ=2");
            var chunk = new GH_LooseChunk("component");
            check.Write(chunk);
            // The copy has no menu clicks of its own, so its clean result must come from the
            // chunk.
            copy.Read(chunk);
            runner.Solve();
            Assert.Equal("OK: No G-code text issues found.", Text(copy, "I"));
        }

        [Fact]
        public void ValidateStreamChecksTheBaseAndEachProcess()
        {
            // The chained milling stream is valid but warns that it carries no endmill.
            var milling = Chain("Validate Stream").Placed[1];
            Assert.True(Value<bool>(milling, "V"));
            Assert.Equal("Warning: No initial endmill tool is attached to the stream.", Text(milling, "I"));
            // Each case sets FeedRate to a valid value, except the first, so that one rule per
            // process is broken.
            var cases = new (BaseGCodeSettings settings, string issue)[]
            {
                (new MillingGCodeSettings { FeedRate = 0, SpindleSpeed = 1000 }, "Error: Feed rate must be greater than zero."),
                (new MillingGCodeSettings { FeedRate = 100, SpindleSpeed = 0 }, "Error: Milling spindle speed must be greater than zero."),
                (new PrintingGCodeSettings { FeedRate = 100, FilamentDiameter = 0 }, "Error: Filament diameter must be greater than zero."),
                (new WaterjetGCodeSettings { FeedRate = 100, DefaultQuality = 7 }, "Error: Default waterjet quality must be between 1 and 5."),
                (new DragKnifeGCodeSettings { FeedRate = 100, KnifeOffset = -1 }, "Error: Knife offset cannot be negative."),
                (new TangentialKnifeGCodeSettings { FeedRate = 100, RotationAxisLetter = " " }, "Error: Tangential knife rotation axis is empty."),
            };
            foreach (var (settings, issue) in cases)
            {
                var check = OnStream(settings, "Validate Stream");
                Assert.False(Value<bool>(check, "V"));
                Assert.Contains(issue, Out(check, "I").Select(g => g.ToString()));
                // The summary names the stream's runtime type.
                Assert.Contains("Stream Type: " + settings.GetType().Name, Text(check, "S"));
            }
        }

        [Fact]
        public void ValidationSummaryReadsTheIssueLinesOfTheValidators()
        {
            var runner = Run(
                C("Validate Stream"),
                C("Validate GCode Text", "G=" + Complete, "SZ=2"),
                C("Validation Summary", "Stream=@1.I", "GText=@2.I", "Post=Error: post has no arcs|Remark: fine", "Export=true"));
            // The Validate Stream input is replaced after the first solve with a stream whose feed
            // is zero.
            var stream = (Param_GCodeSettings)Runner.Input(runner.Placed[0], "G");
            stream.SetPersistentData(new GH_GCodeSettings(new MillingGCodeSettings { FeedRate = 0, SpindleSpeed = 1000 }));
            runner.Document.NewSolution(true);
            var summary = runner.Placed[2];
            Assert.False(Value<bool>(summary, "Ready"));
            // Errors are listed with their source name in place of the "Error:" prefix; the remark
            // from Post is not blocking.
            Assert.Equal(new[] { "Stream: Feed rate must be greater than zero.", "Post: post has no arcs" }, Out(summary, "Block").Select(g => g.ToString()));
            Assert.Contains("Stream: No initial endmill tool is attached to the stream.", Out(summary, "Warn").Select(g => g.ToString()));
            Assert.Contains("Validation summary found 2 blocking issue(s).", Messages(summary, GH_RuntimeMessageLevel.Error));
            var notReady = Run(C("Validation Summary", "GText=OK: fine", "Export=false")).Placed[0];
            // Export=false adds a blocking item of its own.
            Assert.Equal("Export: Export component reported not ready.", Text(notReady, "Block"));
            var empty = Run(C("Validation Summary")).Placed[0];
            // With no inputs nothing blocks, so Ready is true, but a warning notes it.
            Assert.True(Value<bool>(empty, "Ready"));
            Assert.Contains("No validation issue inputs were supplied.", Messages(empty, GH_RuntimeMessageLevel.Warning));
        }

        private class ToleranceComparer : IEqualityComparer<double>
        {
            private readonly double m_tolerance;
            public ToleranceComparer(double tolerance) { m_tolerance = tolerance; }
            /// <summary>
            /// Two values count as equal when they differ by at most the tolerance.
            /// </summary>
            public bool Equals(double a, double b) => Math.Abs(a - b) <= m_tolerance;
            /// <summary>
            /// A constant hash puts every value in the same bucket, so Equals alone decides;
            /// near-equal doubles would otherwise hash differently.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }
}
