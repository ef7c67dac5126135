/*
 * Runs the TordeTro plug-in inside a headless Grasshopper host and checks it end to end: the
 * plug-in load, the endmill tool and its parameter, and the milling stream from set-up through
 * appended toolpaths, program end and file export. Each test places components by name with input
 * strings, solves the document, then reads outputs and runtime messages through the host helpers.
 * Wiring strings like "@2.Stream" connect an input to an output of an earlier placed component,
 * counted from one. Some tests also write a component to a chunk and read it into a fresh one, to
 * check that menu choices persist.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RunComponent;
using TordeTro.Machines;
using TordeTro.Parameters;
using TordeTro.Tools;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>Plug-in load, the endmill tool and the milling stream from set-up to file.</summary>
    public class StreamCoreTests
    {
        /// <summary>
        /// Five x,y,z points forming a closed 40 by 20 rectangle at Z -1 that starts and ends at
        /// the origin, so a valid path's first and last moves both land on X0 Y0.
        /// </summary>
        private const string Rectangle = "0,0,-1;40,0,-1;40,20,-1;0,20,-1;0,0,-1";

        /// <summary>
        /// Loading must produce no errors and register exactly one library under this name, with
        /// the fixed id, category short name and symbol; every listed component or parameter must
        /// then be findable by name.
        /// </summary>
        [Fact]
        public void PluginLoadsItsInfoCategoryAndComponents()
        {
            var server = Runner.Load();
            Assert.Empty(server.LoadErrors);
            var info = server.Libraries.Single(l => l.Name == "TordeTro");
            Assert.Equal(new Guid("85817614-db84-4cc2-bb73-c58510b2a8b1"), info.Id);
            Assert.Equal("TCat", server.CategoryShortNames["TordeTro"]);
            Assert.Equal('T', server.CategorySymbolNames["TordeTro"]);
            foreach (var name in new[] { "Flat Endmill", "Set Milling GCode Stream", "Append Milling Toolpaths", "Generate GCode", "End Milling GCode", "Export GCode", "GCode Stream", "Endmill Tool", "Machine Profile" })
                Assert.NotNull(server.FindObjectByName(name, false, false));
        }

        /// <summary>
        /// SO=55 is longer than L=40, so the stick-out is expected to come back as 40. The solid is
        /// checked by its bounding box: an X width equal to the diameter (8, to one decimal) and a
        /// Z height equal to the length (40, to three decimals).
        /// </summary>
        [Fact]
        public void FlatEndmillBuildsToolAndRevolvedGeometry()
        {
            var mill = Run(C("Flat Endmill", "D=8", "L=40", "Mat=hss", "SO=55")).Placed[0];
            var tool = Value<EndmillTool>(mill, "Tool");
            Assert.Equal(EndmillToolType.Flat, tool.ToolType);
            Assert.Equal(ToolMaterial.HSS, tool.ToolMaterial);
            Assert.Equal(40, tool.StickOut); // clamped to the length
            var box = Value<Brep>(mill, "Geometry").GetBoundingBox(true);
            Assert.Equal(8, box.Max.X - box.Min.X, 1);
            Assert.Equal(40, box.Max.Z - box.Min.Z, 3);
        }

        /// <summary>
        /// A zero diameter must raise this exact error and leave the Tool output empty rather than
        /// emit a degenerate tool.
        /// </summary>
        [Fact]
        public void FlatEndmillRefusesZeroDiameter()
        {
            var mill = Run(C("Flat Endmill", "D=0")).Placed[0];
            Assert.Contains("Diameter must be > 0.", Messages(mill, GH_RuntimeMessageLevel.Error));
            Assert.Empty(Out(mill, "Tool"));
        }

        /// <summary>
        /// The menu entries act on the Endmill Tool parameter itself, not on a component; the test
        /// checks that setting the taper angle and ball tip radius through menus keeps all four
        /// fields on the stored tool.
        /// </summary>
        [Fact]
        public void EndmillParameterMenuEditsKeepTaperAndTipFields()
        {
            var param = Run(C("Endmill Tool", "menu=Type>Tapered", "menu=Taper Angle>5°", "menu=Tip>Ball", "menu=Ball Tip Radius>0.5 mm")).Placed[0];
            var tool = Value<EndmillTool>(param, "Endmill Tool");
            Assert.Equal(EndmillToolType.Tapered, tool.ToolType);
            Assert.Equal(5, tool.TaperAngleDeg);
            Assert.Equal(TaperedTipType.Ball, tool.TipType);
            Assert.Equal(0.5, tool.TipRadius);
        }

        /// <summary>
        /// The Include Homing menu entry switches homing off, so G28 must be absent. Imperial units
        /// change the units line to G20, and the spindle and feed lines carry SS and FR.
        /// </summary>
        [Fact]
        public void SetMillingWritesPreambleAndMenusChangeIt()
        {
            var set = Run(C("Set Milling GCode Stream", "FR=1200", "SS=18000", "menu=Units>Imperial", "menu=Include Homing")).Placed[0];
            var gcode = Value<BaseGCodeSettings>(set, "Stream").GCode.ToString();
            Assert.DoesNotContain("G28", gcode);
            Assert.Contains("G20 ; Set units to inches", gcode);
            Assert.Contains("M3 S18000 ; Spindle on", gcode);
            Assert.Contains("F1200 ; Set feed rate", gcode);
        }

        /// <summary>
        /// The machine profile reaches the component through its Machine input, wired from a placed
        /// parameter holding persistent data. FR=1000 is clamped to MaxFeedXY 800, and SS=20000 to
        /// SpindleMaxRPM 12000. Arc fitting, though turned on by menu, is switched off with a
        /// remark because the profile has SupportsArcs false.
        /// </summary>
        [Fact]
        public void SetMillingClampsToMachineProfileCarriedByItsParameter()
        {
            var runner = new Runner();
            var machine = (Param_MachineProfile)runner.Place("Machine Profile");
            machine.SetPersistentData(new GH_MachineProfile(new MachineProfile { SpindleMaxRPM = 12000, MaxFeedXY = 800, SupportsArcs = false }));
            var set = runner.Place("Set Milling GCode Stream", "FR=1000", "SS=20000", "Machine=@1.Machine Profile", "menu=Enable Arc Fitting (G2/G3)");
            runner.Solve();
            var settings = Value<MillingGCodeSettings>(set, "Stream");
            Assert.Equal(12000, settings.SpindleSpeed);
            Assert.Equal(800, settings.FeedRate);
            Assert.False(settings.EnableArcFitting);
            Assert.Contains(Messages(set, GH_RuntimeMessageLevel.Remark), m => m.StartsWith("Arc fitting disabled"));
        }

        /// <summary>
        /// Four menu choices are written to a chunk and read into a new component in a separate
        /// document; after a solve, the copy's stream must report the same mode, plane and arc
        /// settings.
        /// </summary>
        [Fact]
        public void SetMillingOptionsRoundTripThroughWriteAndRead()
        {
            var set = Run(C("Set Milling GCode Stream", "menu=Coordinate Mode>Incremental", "menu=Plane>ZX", "menu=Enable Arc Fitting (G2/G3)", "menu=Arc Tolerance")).Placed[0];
            var chunk = new GH_LooseChunk("component");
            set.Write(chunk);
            var runner = new Runner();
            var copy = runner.Place("Set Milling GCode Stream");
            copy.Read(chunk);
            runner.Solve();
            var settings = Value<MillingGCodeSettings>(copy, "Stream");
            Assert.Equal(CoordinateMode.Incremental, settings.CoordMode);
            Assert.Equal(PlaneSelection.ZX, settings.Plane);
            Assert.True(settings.EnableArcFitting);
            Assert.Equal(0.1, settings.ArcFitTolerance); // the menu's value, ATol being unwired
        }

        /// <summary>
        /// The toolpath block opens with F500.00 and a G1 to the start point, then F1000.00 (the
        /// stream's FR) before the first cut to X40. Because the rectangle is closed, the last move
        /// returns to the origin. In the combined stream the G21 units line from set-up must
        /// precede the first cut.
        /// </summary>
        [Fact]
        public void AppendMillingWritesToolpathMovesAfterTheStream()
        {
            var runner = Run(C("Set Milling GCode Stream", "FR=1000"), C("Append Milling Toolpaths", "Stream=@1.Stream", "TP=" + Rectangle));
            var append = runner.Placed[1];
            var block = Text(append, "G").Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(new[] { "F500.00", "G1 X0.00 Y0.00 Z-1.00", "F1000.00", "G1 X40.00 Y0.00 Z-1.00" }, block.Take(4));
            Assert.Equal("G1 X0.00 Y0.00 Z-1.00", block.Last());
            var stream = Value<BaseGCodeSettings>(append, "Stream").GCode.ToString();
            Assert.True(stream.IndexOf("G21") < stream.IndexOf("G1 X40.00"));
            Assert.Contains("Toolpaths Appended: 1", Text(append, "S"));
        }

        /// <summary>
        /// Metadata is read from the curve's user dictionary, so the curve is set as persistent
        /// data on TP after the first solve, and NewSolution(true) recomputes with it. CutZ -3
        /// replaces the curve's Z -1 in the moves, and both counters in the S summary must report
        /// one path.
        /// </summary>
        [Fact]
        public void AppendMillingHonoursCurveMetadata()
        {
            var runner = Run(C("Set Milling GCode Stream", "FR=1000"), C("Append Milling Toolpaths", "Stream=@1.Stream"));
            var curve = (Curve)Runner.ParseValue(Rectangle);
            curve.UserDictionary.Set("FeedScale", 0.5);
            curve.UserDictionary.Set("CutZ", -3.0);
            var append = runner.Placed[1];
            ((Grasshopper.Kernel.Parameters.Param_Curve)Runner.Input(append, "TP")).SetPersistentData(curve);
            runner.Document.NewSolution(true);
            var block = Text(append, "G");
            Assert.Contains("G1 X40.00 Y20.00 Z-3.00", block);
            Assert.Contains("F500.00", block);
            Assert.Contains("Feed-Scaled Paths: 1", Text(append, "S"));
            Assert.Contains("CutZ Paths: 1", Text(append, "S"));
            // A sloped curve is flattened onto CutZ, not only moved there by its middle.
            var sloped = (Curve)Runner.ParseValue("0,0,0;40,0,-2");
            sloped.UserDictionary.Set("CutZ", -3.0);
            ((Grasshopper.Kernel.Parameters.Param_Curve)Runner.Input(append, "TP")).SetPersistentData(sloped);
            runner.Document.NewSolution(true);
            Assert.Contains("G1 X40.00 Y0.00 Z-3.00", Text(append, "G"));
        }

        [Fact]
        public void GenerateGCodePicksTheWriterOfEachStreamKind()
        {
            // Each settings kind is paired with the process name that Generate GCode is expected
            // to print for it.
            var kinds = new (BaseGCodeSettings settings, string process)[]
            {
                (new MillingGCodeSettings(), "Milling"), (new PrintingGCodeSettings(), "FDM"),
                (new DragKnifeGCodeSettings(), "Drag Knife"), (new TangentialKnifeGCodeSettings(), "Tangential Knife"),
                (new LaserCuttingGCodeSettings(), "Laser"), (new WaterjetGCodeSettings(), "Waterjet"),
            };
            // Each kind gets its own document, and its settings go in as persistent data on the
            // Stream input, so no set-up component is needed. The summary uses "\n" between lines,
            // not Environment.NewLine, and any output that contains 40 is taken to show that the
            // rectangle was written.
            foreach (var (settings, process) in kinds)
            {
                settings.FeedRate = 600;
                var runner = new Runner();
                var generate = runner.Place("Generate GCode", "TP=" + Rectangle);
                ((Param_GCodeSettings)Runner.Input(generate, "Stream")).SetPersistentData(new GH_GCodeSettings(settings));
                runner.Solve();
                Assert.Empty(Messages(generate, GH_RuntimeMessageLevel.Warning));
                Assert.Contains($"Process: {process}\nToolpaths Supplied: 1\nToolpaths Generated: 1", Text(generate, "S"));
                Assert.Contains("40", Text(generate, "GCode"));
            }
        }

        /// <summary>
        /// The M30 menu entry is on by default, as the export test's "M30 ; Program end" shows, so
        /// choosing it here turns it off. The program must then end with spindle stop, coolant off,
        /// a G0 to the SH=12 safe height and G28. Reading the written chunk into a freshly wired
        /// component must keep M30 off.
        /// </summary>
        [Fact]
        public void EndMillingClosesTheProgramWithTheChosenCommands()
        {
            var end = Run(C("Set Milling GCode Stream", "SH=12"), C("End Milling GCode", "GCode=@1.Stream", "menu=End Program (M30)")).Placed[1];
            var gcode = Text(end, "GCode");
            Assert.EndsWith("M5 ; Stop spindle\r\nM9 ; Coolant off\r\nG0 Z12.00 ; Move to safe height\r\nG28 ; Home all axes\r\n".Replace("\r\n", Environment.NewLine), gcode);
            Assert.DoesNotContain("M30", gcode);
            var chunk = new GH_LooseChunk("component");
            end.Write(chunk);
            var reopened = Run(C("Set Milling GCode Stream", "SH=12"), C("End Milling GCode", "GCode=@1.Stream"));
            reopened.Placed[1].Read(chunk);
            reopened.Solve();
            Assert.DoesNotContain("M30", Text(reopened.Placed[1], "GCode"));
        }

        /// <summary>
        /// A laser stream fed straight into the milling end component must be refused with an
        /// error.
        /// </summary>
        [Fact]
        public void EndMillingRefusesAnotherKindOfStream()
        {
            var runner = new Runner();
            var end = runner.Place("End Milling GCode");
            ((Param_GCodeSettings)Runner.Input(end, "GCode")).SetPersistentData(new GH_GCodeSettings(new LaserCuttingGCodeSettings()));
            runner.Solve();
            Assert.Contains("This component only supports Milling G-code settings.", Messages(end, GH_RuntimeMessageLevel.Error));
        }

        /// <summary>
        /// A GUID in "N" form gives a fresh output directory on each run. The chain runs from a 6
        /// mm endmill to export, and the click entry triggers saving; the P output and the remark
        /// must both name dir/part.nc, and the file must hold the cut moves and the program end.
        /// </summary>
        [Fact]
        public void ChainFromRectangleToFileWithTheSaveButton()
        {
            var dir = Path.Combine(Path.GetTempPath(), "tordetro-export-" + Guid.NewGuid().ToString("N"));
            var runner = Run(
                C("Flat Endmill", "D=6"),
                C("Set Milling GCode Stream", "Tool=@1.Tool"),
                C("Append Milling Toolpaths", "Stream=@2.Stream", "TP=" + Rectangle),
                C("End Milling GCode", "GCode=@3.Stream"),
                C("Export GCode", "G=@4.Stream", "F=part", "D=" + dir, "Ext=nc", "click=60,115"));
            var export = runner.Placed[4];
            var path = Path.Combine(dir, "part.nc");
            Assert.Equal(path, Text(export, "P"));
            Assert.Contains("Saved to: " + path, Messages(export, GH_RuntimeMessageLevel.Remark));
            var text = File.ReadAllText(path);
            Assert.Contains("G1 X40.00 Y20.00 Z-1.00", text);
            Assert.Contains("M30 ; Program end", text);
            // A stream longer than 50,000 characters is saved whole.
            var zigzag = string.Join(";", Enumerable.Range(0, 3000).Select(i => i + "," + i % 2 + ",-1"));
            Run(C("Set Milling GCode Stream"), C("Append Milling Toolpaths", "Stream=@1.Stream", "TP=" + zigzag),
                C("Export GCode", "G=@2.Stream", "F=large", "D=" + dir, "Ext=nc", "click=60,115"));
            Assert.True(File.ReadAllText(Path.Combine(dir, "large.nc")).Length > 50_000);
        }

        /// <summary>
        /// de-DE formats decimals with a comma, so any "digit,digit" in the output would show that
        /// culture-dependent formatting leaked into the G-code. The finally block restores the
        /// thread's culture so that later tests are not affected.
        /// </summary>
        [Fact]
        public void MillingGCodeWritesPointDecimalsUnderACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var runner = Run(C("Set Milling GCode Stream", "FR=1000", "SH=12"), C("Append Milling Toolpaths", "Stream=@1.Stream", "TP=" + Rectangle),
                    C("End Milling GCode", "GCode=@2.Stream"));
                var gcode = Text(runner.Placed[2], "GCode");
                Assert.Contains("G1 X40.00 Y20.00 Z-1.00", gcode);
                Assert.DoesNotMatch(@"\d,\d", gcode);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// With nothing on G, Grasshopper's own missing-input warning appears and P stays empty.
        /// </summary>
        [Fact]
        public void ExportWithoutGCodeStopsWithAWarning()
        {
            var export = Run(C("Export GCode", "F=part")).Placed[0];
            Assert.Contains("Input parameter G failed to collect data", Messages(export, GH_RuntimeMessageLevel.Warning));
            Assert.Empty(Out(export, "P"));
        }
    }
}
