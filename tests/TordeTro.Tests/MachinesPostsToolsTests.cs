/*
 * Runs the milling library's machine, post, tool and feeds-and-speeds components inside a
 * Grasshopper test host and checks their outputs, runtime messages and JSON library files. Each
 * component is built from a C spec of "key=value" inputs, where "@n.Output" wires to the output of
 * the n-th component in the same Run, counted from 1, and "menu=" picks a context-menu item;
 * Placed holds them from index 0. Menu state is checked by writing a component to a GH_LooseChunk,
 * reading it into a freshly placed copy and solving again. Library files land in the
 * application-data folder, which the constructor points at a new temporary folder through
 * XDG_CONFIG_HOME and Dispose points back.
 */
using System;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using RunComponent;
using TordeTro.Machines;
using TordeTro.Posts;
using TordeTro.Tools;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>Machine profiles, post profiles, endmill tools, feeds and speeds, and their JSON libraries.</summary>
    public class MachinesPostsToolsTests : IDisposable
    {
        /// <summary>
        /// A closed 40 x 20 rectangle at Z = -1, given as "x,y,z" points joined by ';', with the
        /// first point repeated to close it.
        /// </summary>
        private const string Rectangle = "0,0,-1;40,0,-1;40,20,-1;0,20,-1;0,0,-1";

        // The libraries live in the application-data folder. Mono keeps the home folder it first
        // read, but follows XDG_CONFIG_HOME: each test gets its own.
        private readonly string m_xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// Field initializers run before the constructor body, so the folder exists by the time
        /// XDG_CONFIG_HOME points at it; it is left on disk afterwards.
        /// </summary>
        private readonly string m_config = TempFolder();

        /// <summary>
        /// xUnit makes a new instance for each test method, so every test reads and writes its own
        /// library folder.
        /// </summary>
        public MachinesPostsToolsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_config);

        /// <summary>
        /// Restores the variable so later tests in the process do not inherit this test's folder.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_xdg);

        /// <summary>A fresh folder for library files; the test removes nothing of the user's.</summary>
        private static string TempFolder()
        {
            // The "N" GUID format gives 32 hex digits with no hyphens, so every call yields a
            // distinct folder name.
            var dir = Path.Combine(Path.GetTempPath(), "tordetro-c-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Splits only on the platform newline and keeps empty entries, so blank lines stay as
        /// empty strings and the line indices match the posted code.
        /// </summary>
        private static string[] Lines(string text) => text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        /// <summary>A milling stream of the 40 x 20 rectangle, ended, as components 1 to 4.</summary>
        private static string[][] MillingStream() => new[]
        {
            C("Flat Endmill", "D=6"),
            C("Set Milling GCode Stream", "FR=1000", "SS=12000", "Tool=@1.Tool"),
            C("Append Milling Toolpaths", "Stream=@2.Stream", "TP=" + Rectangle),
            C("End Milling GCode", "GCode=@3.Stream"),
        };

        // ---- machines ----

        [Fact]
        public void MachineProfileMenusSetCapabilitiesAndTheDefaultCoolantFollowsThem()
        {
            // The name carries padding, the XY feed is negative and zero tool slots are given, so
            // these inputs test trimming and clamping.
            var runner = Run(
                C("MachineProfile", "N= Shapeoko ", "WX=800", "WY=400", "WZ=100", "MaxRPM=24000", "Fxy=-5", "Slots=0", "menu=Flood Coolant", "menu=Default Coolant: Flood", "menu=Supports G2/G3"),
                C("MachineProfile", "N=Dry", "WX=100", "WY=100", "WZ=100", "menu=Default Coolant: Mist"));
            var wet = Value<MachineProfile>(runner.Placed[0], "Machine");
            Assert.Equal("Shapeoko", wet.Name);
            Assert.Equal(24000, wet.SpindleMaxRPM);
            // A negative XY feed limit reads back as 0.
            Assert.Equal(0, wet.MaxFeedXY);
            // Zero tool slots is reported as no slot count at all.
            Assert.Null(wet.ToolSlots);
            Assert.True(wet.SupportsFloodCoolant);
            Assert.Equal(CoolantMode.Flood, wet.DefaultCoolant);
            // With the Supports G2/G3 item picked the profile reports no arcs, and helical moves
            // are switched off with them; the warning below gives the reason.
            Assert.False(wet.SupportsArcs);
            Assert.False(wet.SupportsHelicalMoves);
            Assert.Contains("Helical interpolation disabled because G2/G3 is disabled.", Messages(runner.Placed[0], GH_RuntimeMessageLevel.Warning));
            // Mist is asked for but the machine has no mist: the default falls back to Off.
            Assert.Equal(CoolantMode.Off, Value<MachineProfile>(runner.Placed[1], "Machine").DefaultCoolant);
        }

        [Fact]
        public void MachineProfileMenuStateSurvivesWriteAndRead()
        {
            var machine = Run(C("MachineProfile", "N=M", "WX=1", "WY=1", "WZ=1", "menu=Mist Coolant", "menu=Default Coolant: Mist", "menu=Automatic Tool Change")).Placed[0];
            var chunk = new GH_LooseChunk("component");
            machine.Write(chunk);
            var runner = new Runner();
            // The copy gets the same inputs but no menu picks, so anything it reports from the
            // menu must come from the chunk.
            var copy = runner.Place("MachineProfile", "N=M", "WX=1", "WY=1", "WZ=1");
            // Read runs before Solve, so the restored menu state is in place for the first
            // solution.
            copy.Read(chunk);
            runner.Solve();
            var profile = Value<MachineProfile>(copy, "Machine");
            Assert.Equal(CoolantMode.Mist, profile.DefaultCoolant);
            Assert.True(profile.HasAutomaticToolChanger);
        }

        [Fact]
        public void MachineProfileRefusesAnEmptyWorkArea()
        {
            // A zero Y size is enough to refuse the profile, which then leaves the Machine output
            // empty.
            var machine = Run(C("MachineProfile", "N=M", "WX=600", "WY=0", "WZ=100")).Placed[0];
            Assert.Contains("Work area dimensions must be > 0.", Messages(machine, GH_RuntimeMessageLevel.Error));
            Assert.Empty(Out(machine, "Machine"));
        }

        [Fact]
        public void ValidateMachineProfileFindsErrorsAndWarnings()
        {
            // The second profile swaps the RPM range, which is an error, and sets the XY rapid
            // below the XY feed, which is only a warning.
            var runner = Run(
                C("MachineProfile", "N=Good", "WX=800", "WY=400", "WZ=100", "MinRPM=10000", "MaxRPM=24000", "Pkw=1.5", "BandMin=12000", "BandMax=22000", "Fxy=5000", "Fz=1000"),
                C("ValidateMachine", "Machine=@1.Machine"),
                C("MachineProfile", "N=Bad", "WX=800", "WY=400", "WZ=100", "MinRPM=24000", "MaxRPM=10000", "Fxy=5000", "Fz=1000", "Rxy=3000"),
                C("ValidateMachine", "Machine=@3.Machine"));
            Assert.True(Value<bool>(runner.Placed[1], "V"));
            Assert.Equal("OK: No machine profile issues found.", Text(runner.Placed[1], "I"));
            var bad = runner.Placed[3];
            Assert.False(Value<bool>(bad, "V"));
            var issues = Out(bad, "I").Select(g => g.ToString()).ToList();
            Assert.Contains("Error: Spindle minimum RPM is greater than maximum RPM.", issues);
            Assert.Contains("Warning: Maximum XY rapid is below maximum XY feed. Confirm this is intentional.", issues);
            Assert.Contains("Machine profile validation found 1 error(s).", Messages(bad, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void FabricationMachineSetupPacksItsDefaultsAndItsParameterCarriesThem()
        {
            // The folder prefixes in the names tell apart two components that share the name
            // Fabrication Machine Setup; the second reads the first's Machine output.
            var runner = Run(
                C("01 Stream/Fabrication Machine Setup", "N=Laser", "Ctrl=GRBL", "WX=500", "WY=300", "WZ=50", "SH=-5", "Fxy=4000", "LF=1500", "LP=800", "KA=0.1", "KB=0.02", "KF=400", "KO=0.3", "KD=-0.2", "Axis=A", "AO=5", "STA=30", "menu=Tangential Knife", "menu=Oscillation"),
                C("Tools/Fabrication Machine Setup", "FabMachine=@1.Machine"));
            var setup = Value<FabricationMachineProfile>(runner.Placed[1], "Fabrication Machine Setup");
            Assert.Equal("Laser", setup.Name);
            // The negative safe height (-5) reads back as 0.
            Assert.Equal(0, setup.SafeHeight);
            Assert.Equal(4000, setup.MaxFeedXY);
            // No rapid limit was given, so it stays null rather than taking a default.
            Assert.Null(setup.MaxRapidXY);
            Assert.Equal(800, setup.LaserPower);
            Assert.Equal(-0.2, setup.KnifeCutDepth);
            Assert.Equal("A", setup.TangentialAxisLetter);
            Assert.True(setup.SupportsTangentialKnife);
            Assert.True(setup.SupportsOscillation);
            var fail = Run(C("01 Stream/Fabrication Machine Setup", "N=X", "WX=-1")).Placed[0];
            // This component's wording differs from MachineProfile's ("greater than zero" instead
            // of "> 0"), and each test matches the exact text.
            Assert.Contains("Work area dimensions must be greater than zero.", Messages(fail, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void LoadMachineProfileReadsALibraryAndTheMenuPicksAProfile()
        {
            var file = Path.Combine(TempFolder(), "machines.json");
            // The machine library is an object holding a "machines" array, unlike the post
            // library, which is a bare array.
            File.WriteAllText(file, "{\"machines\":[{\"name\":\"Router\",\"workAreaX\":600},{\"name\":\"Mill\",\"controller\":\"LinuxCNC\",\"workAreaX\":300,\"supportsArcs\":false,\"supportsHelicalMoves\":true,\"supportsFloodCoolant\":true,\"defaultCoolant\":2}]}");
            // The menu entry is the profile's name.
            var load = Run(C("LoadMachine", "Path=" + file, "menu=Mill")).Placed[0];
            var mill = Value<MachineProfile>(load, "Machine");
            Assert.Equal("LinuxCNC", mill.Controller);
            Assert.Equal(300, mill.WorkAreaX);
            // The file asks for helical moves but turns arcs off, and the loaded profile drops
            // helical moves to follow the arcs.
            Assert.False(mill.SupportsHelicalMoves);
            // A defaultCoolant of 2 reads as Flood, which the file also lists as supported.
            Assert.Equal(CoolantMode.Flood, mill.DefaultCoolant);
            var missing = Run(C("LoadMachine", "Path=" + file + ".none")).Placed[0];
            // A missing path gives two warnings: the missing file, then no selected profile.
            Assert.Contains("Machine library not found at: " + file + ".none", Messages(missing, GH_RuntimeMessageLevel.Warning));
            Assert.Contains("No valid machine profile selected.", Messages(missing, GH_RuntimeMessageLevel.Warning));
        }

        // ---- posts ----

        [Fact]
        public void PostProfileAndApplyPostRewriteTheStream()
        {
            // Components 1 to 4 are the milling stream, 5 is the post, and 6 and 7 apply it; the
            // last one has A=false.
            var runner = Run(MillingStream().Concat(new[]
            {
                C("PostProfile", "N=Mach3", "Ctrl=Mach3", "Ext=tap", "C=1", "H=%\\nO1000", "F=%", "Dec=2", "Map=G28 => G28 G91 Z0", "menu=Line Numbers"),
                C("Apply Post Processor", "G=@4.Stream", "Post=@5.Post"),
                C("Apply Post Processor", "G=@4.Stream", "Post=@5.Post", "A=false"),
            }).ToArray());
            var post = Value<PostProfile>(runner.Placed[4], "Post");
            Assert.Equal(PostCommentStyle.Parentheses, post.CommentStyle);
            Assert.Equal(".tap", post.NormalizedExtension());
            var posted = Lines(Text(runner.Placed[5], "GCode"));
            // Line numbers step by 10: the two header lines take N10 and N20, and at N30 the G28
            // mapping has been applied and its comment moved into parentheses (C=1).
            Assert.Equal(new[] { "N10 %", "N20 O1000", "N30 G28 G91 Z0 (Home all axes)", "N40 G21 (Set units to millimeters)" }, posted.Take(4));
            Assert.Contains("N70 M3 S12000 (Spindle on)", posted);
            Assert.Contains("N130 G1 X40 Y0 Z-1", posted);
            Assert.Equal("N230 %", posted.Last());
            Assert.Equal(".tap", Text(runner.Placed[5], "Ext"));
            // The Stream output carries the same text as the GCode output.
            Assert.Equal(Text(runner.Placed[5], "GCode"), Value<BaseGCodeSettings>(runner.Placed[5], "Stream").GCode.ToString());
            // With A=false the code stays as generated, with its semicolon comment.
            Assert.StartsWith("G28 ; Home all axes", Text(runner.Placed[6], "GCode"));
        }

        [Fact]
        public void PostProfileMenuStateSurvivesWriteAndRead()
        {
            var post = Run(C("PostProfile", "C=2", "menu=Uppercase Output", "menu=Strip Blank Lines", "menu=Supports Helical")).Placed[0];
            var chunk = new GH_LooseChunk("component");
            post.Write(chunk);
            var runner = new Runner();
            // The copy is placed without C=2, so the comment style is checked on the original
            // component further down.
            var copy = runner.Place("PostProfile");
            copy.Read(chunk);
            runner.Solve();
            var profile = Value<PostProfile>(copy, "Post");
            Assert.True(profile.ForceUppercase);
            Assert.True(profile.StripBlankLines);
            Assert.False(profile.SupportsHelicalMoves);
            Assert.Equal(PostCommentStyle.Remove, Value<PostProfile>(post, "Post").CommentStyle);
        }

        [Fact]
        public void PreviewPostProcessorDiffsAndSummarisesTheOptions()
        {
            // Components 1 to 4 are the milling stream, 5 is a post that removes comments with one
            // decimal place, and 6 previews it.
            var runner = Run(MillingStream().Concat(new[]
            {
                C("PostProfile", "C=2", "Dec=1", "menu=Strip Blank Lines"),
                C("PreviewPost", "G=@4.Stream", "Post=@5.Post", "Max=2"),
            }).ToArray());
            var preview = runner.Placed[5];
            Assert.StartsWith("G28 ; Home all axes", Text(preview, "Original"));
            Assert.StartsWith("G28" + Environment.NewLine + "G21" + Environment.NewLine, Text(preview, "Posted"));
            // Each changed line shows as a "-" entry for the original and a "+" entry for the
            // posted text, both tagged with the line number.
            Assert.Equal(new[] { "line 1: - G28 ; Home all axes", "line 1: + G28" }, Out(preview, "Diff").Take(2).Select(g => g.ToString()));
            // With Max=2 the Diff list is cut short and ends with an entry that begins "...".
            Assert.StartsWith("...", Out(preview, "Diff").Last().ToString());
            // No extension was set on the post, so the preview reports .gcode.
            Assert.Equal(".gcode", Text(preview, "Ext"));
            Assert.Contains("comment style Remove", Text(preview, "S"));
            // Untouched comments (the Semicolon style) are not named among the options.
            var plain = Run(MillingStream().Concat(new[] { C("PostProfile"), C("PreviewPost", "G=@4.Stream", "Post=@5.Post") }).ToArray()).Placed[5];
            Assert.DoesNotContain("comment style", Text(plain, "S"));
        }

        [Fact]
        public void ValidatePostCompatibilityRefusesArcsAPostCannotWrite()
        {
            // 73 points at 5° steps (π/36) around a circle of radius 10 at Z = -1, so point 72
            // lands back on point 0; invariant formatting keeps '.' as the decimal mark whatever
            // the culture.
            var circle = string.Join(";", Enumerable.Range(0, 73).Select(i => FormattableString.Invariant($"{10 * Math.Cos(i * Math.PI / 36):0.####},{10 * Math.Sin(i * Math.PI / 36):0.####},-1")));
            // With arc fitting on, the circle becomes one G2/G3 line, as the error text below
            // counts.
            var runner = Run(
                C("Set Milling GCode Stream", "FR=1000", "menu=Enable Arc Fitting (G2/G3)"),
                C("Append Milling Toolpaths", "Stream=@1.Stream", "TP=" + circle),
                C("PostProfile", "menu=Supports Arcs"),
                C("ValidatePost", "G=@2.Stream", "Post=@3.Post"),
                C("PostProfile", "C=2"),
                C("ValidatePost", "G=@2.Stream", "Post=@5.Post"));
            // The post with the Supports Arcs item picked reports no arc support and carries the
            // default name 'GRBL (Default)', so it refuses the arc.
            var refused = runner.Placed[3];
            Assert.False(Value<bool>(refused, "OK"));
            Assert.Contains("Error: Stream contains 1 G2/G3 arc line(s), but post 'GRBL (Default)' does not support arcs.", Out(refused, "I").Select(g => g.ToString()));
            // The default post with C=2 accepts the arc, and its only issue is the warning about
            // removed comments.
            var warned = runner.Placed[5];
            Assert.True(Value<bool>(warned, "OK"));
            Assert.Equal("Warning: Post profile removes comments; setup notes and metadata comments will not appear in exported code.", Text(warned, "I"));
        }

        [Fact]
        public void ValidatePostProfileChecksExtensionAndMappings()
        {
            var runner = Run(
                C("PostProfile", "Ext=g code", "M3=M3", "Map=G0 => G00|G0 => G0"),
                C("ValidatePostProfile", "Post=@1.Post"),
                C("PostProfile"),
                C("ValidatePostProfile", "Post=@3.Post"));
            var issues = Out(runner.Placed[1], "I").Select(g => g.ToString()).ToList();
            Assert.False(Value<bool>(runner.Placed[1], "V"));
            // The extension is checked after its dot is added, which is why the message shows ".g
            // code".
            Assert.Contains("Error: File extension '.g code' contains whitespace.", issues);
            Assert.Contains("Warning: Duplicate command replacement for 'G0'. Later rules may be unreachable.", issues);
            Assert.Contains("Warning: Spindle-on mapping does not include {S}; spindle speed values may be dropped.", issues);
            Assert.True(Value<bool>(runner.Placed[3], "V"));
            Assert.Equal("OK: No post profile issues found.", Text(runner.Placed[3], "I"));
        }

        [Fact]
        public void LoadPostProfileReadsALibraryAndFallsBackToTheShippedOne()
        {
            var file = Path.Combine(TempFolder(), "posts.json");
            // The post library is a bare JSON array; commentStyle 1 reads as Parentheses, and
            // fileExtension gets its dot added.
            File.WriteAllText(file, "[{\"name\":\"GRBL\"},{\"name\":\"LinuxCNC\",\"fileExtension\":\"ngc\",\"commentStyle\":1,\"commandReplacements\":[\"G0 => G00\"]}]");
            var runner = Run(C("LoadPost", "Path=" + file, "menu=LinuxCNC"), C("Post", "Post=@1.Post"));
            var post = Value<PostProfile>(runner.Placed[1], "Post Profile");
            Assert.Equal("LinuxCNC", post.Name);
            Assert.Equal(".ngc", post.NormalizedExtension());
            Assert.Equal(PostCommentStyle.Parentheses, post.CommentStyle);
            Assert.Equal("G00", post.CommandReplacements.Single().Replace);
            // The status line ends with the count of every profile in the file, not only the
            // picked one.
            Assert.EndsWith("Profiles loaded: 2", Text(runner.Placed[0], "S"));
            // No path and no library yet in the application-data folder: the shipped post, and no file is made.
            var shipped = Run(C("LoadPost")).Placed[0];
            Assert.Equal("Generic (GRBL)", Value<PostProfile>(shipped, "Post").Name);
            // This is the same TordeTro folder where ExportTool writes ToolLibrary.json.
            Assert.False(File.Exists(Path.Combine(m_config, "TordeTro", "PostLibrary.json")));
        }

        // ---- tools ----

        [Fact]
        public void BallnoseBullnoseAndChamferBuildTheirToolsAndGeometry()
        {
            var runner = Run(
                C("Ballnose", "D=8", "L=50", "TM=Cobalt", "TC=TiAlN", "SO=80"),
                C("Bullnose", "D=10", "R=2", "L=40"),
                C("Chamfer", "D=12", "A=90", "TC=DLC"));
            var ball = Value<EndmillTool>(runner.Placed[0], "Tool");
            Assert.Equal(EndmillToolType.Ballnose, ball.ToolType);
            Assert.Equal(ToolMaterial.Cobalt, ball.ToolMaterial);
            Assert.Equal(ToolCoating.TiAlN, ball.ToolCoating);
            // The stick-out is taken from L, and the tool geometry reaches Z = L = 50.
            Assert.Equal(50, ball.StickOut);
            Assert.Equal(50, ball.Geometry.GetBoundingBox(true).Max.Z, 3);
            var bull = Value<EndmillTool>(runner.Placed[1], "T");
            Assert.Equal(EndmillToolType.Bullnose, bull.ToolType);
            Assert.Equal(2, bull.Fillet);
            // The bounding-box width along X equals the 10 mm diameter.
            Assert.Equal(10, bull.Geometry.GetBoundingBox(true).Diagonal.X, 1);
            // Ballnose names its tool output "Tool", while Bullnose, Chamfer and Tapered use "T".
            var chamfer = runner.Placed[2];
            Assert.Equal(90, Value<EndmillTool>(chamfer, "T").ChamferAngle);
            Assert.Equal(ToolCoating.DLC, Value<EndmillTool>(chamfer, "T").ToolCoating);
            // The cone rises 6 mm to the full radius: 6√2 + (30 - 6) + 6.
            Assert.Equal(6 * Math.Sqrt(2) + 30, Value<Curve>(chamfer, "Pr").GetLength(), 3);
        }

        [Fact]
        public void TaperedEndmillExtendsToItsShankAndItsToolKeepsTheTaper()
        {
            var tapered = Run(C("Tapered", "Dmax=10", "Dtip=2", "A=5", "L=40", "menu=Tip: Square")).Placed[0];
            var tool = Value<EndmillTool>(tapered, "T");
            // The flank closes the 4 mm radius gap ((10 - 2) / 2) at 5°, so it rises 4 / tan 5° ≈
            // 45.7 mm.
            double rise = 4 / Math.Tan(5 * Math.PI / 180);
            // The tool length comes from that rise, which is longer than the L = 40 given.
            Assert.Equal(rise, tool.Length, 6);
            Assert.Equal(5, tool.TaperAngleDeg);
            // The "Tip: Square" menu item gives the Flat tip type.
            Assert.Equal(TaperedTipType.Flat, tool.TipType);
            Assert.Equal(2, tool.TipDiameter);
            // Square tip: tip disc, flank, top disc.
            Assert.Equal(1 + Math.Sqrt(16 + rise * rise) + 5, Value<Curve>(tapered, "Pr").GetLength(), 3);
            Assert.Equal(rise, Value<Brep>(tapered, "B").GetBoundingBox(true).Max.Z, 3);
            // A tip wider than Dmax is clamped to it and leaves no flank: ball tip, straight shank, top disc.
            var straight = Run(C("Tapered", "Dmax=6", "Dtip=8", "L=40")).Placed[0];
            Assert.Equal(6, Value<EndmillTool>(straight, "T").TipDiameter);
            // The tip is clamped to a radius of 3: a quarter arc of 3π/2 = 1.5π, a shank of 40 - 3
            // = 37 and a top disc of 3.
            Assert.Equal(1.5 * Math.PI + 37 + 3, Value<Curve>(straight, "Pr").GetLength(), 3);
        }

        [Fact]
        public void ExportedToolsLoadBackFromTheDefaultLibrary()
        {
            // Components 2 and 4 export components 1 and 3; with no Path both go to the default
            // library.
            var export = Run(
                C("Tapered", "Dmax=10", "Dtip=2", "A=5", "N=Taper5"), C("ExportTool", "Tool=@1.T"),
                C("Ballnose", "D=8", "N=Ball8", "TM=Carbide", "TC=TiN"), C("ExportTool", "Tool=@3.Tool"));
            var path = Text(export.Placed[1], "Path");
            Assert.Equal(Path.Combine(m_config, "TordeTro", "ToolLibrary.json"), path);
            Assert.Equal(2, Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(path)).Count);

            // With no Path, LoadEndmill reads the same default library, and each menu entry is a
            // tool's name.
            var runner = Run(C("LoadEndmill", "menu=Taper5"), C("LoadEndmill", "menu=Ball8"));
            var taper = Value<EndmillTool>(runner.Placed[0], "Tool");
            Assert.Equal(EndmillToolType.Tapered, taper.ToolType);
            Assert.Equal(5, taper.TaperAngleDeg);
            // The Tapered component had no tip menu pick, and the exported tool loads back with a
            // Ball tip.
            Assert.Equal(TaperedTipType.Ball, taper.TipType);
            // The geometry reaches the flank rise plus 1, the radius of the 2 mm tip.
            Assert.Equal(4 / Math.Tan(5 * Math.PI / 180) + 1, taper.Geometry.GetBoundingBox(true).Max.Z, 3);
            var ball = Value<EndmillTool>(runner.Placed[1], "Tool");
            Assert.Equal(EndmillToolType.Ballnose, ball.ToolType);
            Assert.Equal(ToolMaterial.Carbide, ball.ToolMaterial);
            Assert.Equal(ToolCoating.TiN, ball.ToolCoating);

            // The same name again: refused while Overwrite is off, replaced once it is on.
            var again = Run(C("Ballnose", "D=6", "N=ball8"), C("ExportTool", "Tool=@1.Tool"), C("Ballnose", "D=6", "N=ball8"), C("ExportTool", "Tool=@3.Tool", "menu=Overwrite if name exists"));
            Assert.Contains("Tool 'ball8' already exists. Overwrite is off.", Messages(again.Placed[1], GH_RuntimeMessageLevel.Warning));
            Assert.Contains("Tool 'ball8' overwritten.", Messages(again.Placed[3], GH_RuntimeMessageLevel.Remark));
            // The replaced tool (D = 6) is the one that loads back under that name.
            Assert.Equal(6, Value<EndmillTool>(Run(C("LoadEndmill", "menu=ball8")).Placed[0], "Tool").Diameter);
        }

        [Fact]
        public void LoadEndmillWarnsOnAMissingOrBrokenLibrary()
        {
            var broken = Path.Combine(TempFolder(), "tools.json");
            File.WriteAllText(broken, "{ not json");
            // A path that does not exist and a file with broken JSON give different messages.
            var runner = Run(C("LoadEndmill", "Path=" + broken + ".none"), C("LoadEndmill", "Path=" + broken));
            Assert.Contains("Tool library not found at: " + broken + ".none", Messages(runner.Placed[0], GH_RuntimeMessageLevel.Warning));
            // A parse failure is an error whose text starts with a fixed prefix followed by the
            // parser's own message.
            Assert.Contains(Messages(runner.Placed[1], GH_RuntimeMessageLevel.Error), m => m.StartsWith("Failed to parse JSON: "));
            Assert.Contains("No valid tool selected.", Messages(runner.Placed[1], GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ToolAndSetupMenuStatesSurviveWriteAndRead()
        {
            var runner = Run(
                C("Ballnose", "menu=Set Default Name>Alu", "menu=Set Default Flutes>4", "menu=Set Default Tool #>T10", "menu=Set Default Coating>AlTiN"),
                C("Tapered", "menu=Tip: Square"),
                C("01 Stream/Fabrication Machine Setup", "N=F", "menu=Lift Between Paths", "menu=Lift At Sharp Turns"));
            var ball = Value<EndmillTool>(Reopen(runner.Placed[0], "Ballnose"), "Tool");
            Assert.Equal(("Alu", 4, 10, ToolCoating.AlTiN), (ball.Name, ball.FluteCount, ball.ToolNumber, ball.ToolCoating));
            Assert.Equal(TaperedTipType.Flat, Value<EndmillTool>(Reopen(runner.Placed[1], "Tapered"), "T").TipType);
            // The setup is reopened with N=F, the same name it was built with.
            var setup = Value<FabricationMachineProfile>(Reopen(runner.Placed[2], "01 Stream/Fabrication Machine Setup", "N=F"), "Machine");
            var fresh = Value<FabricationMachineProfile>(runner.Placed[2], "Machine");
            Assert.Equal((fresh.KnifeLiftBetweenPaths, fresh.TangentialLiftAtSharpTurns), (setup.KnifeLiftBetweenPaths, setup.TangentialLiftAtSharpTurns));
            // Comparing against a new FabricationMachineProfile shows the menu picks changed the
            // value, so matching the fresh component also proves the state was restored.
            Assert.NotEqual(new FabricationMachineProfile().KnifeLiftBetweenPaths, setup.KnifeLiftBetweenPaths);
        }

        [Fact]
        public void ExportSaveButtonWritesAndOverwriteSurvivesWriteAndRead()
        {
            var file = Path.Combine(TempFolder(), "lib.json");
            // The export also runs on solve, so the file is deleted first; only the click can then
            // bring it back.
            var runner = Run(C("Flat Endmill", "N=T1"), C("ExportTool", "Tool=@1.Tool", "Path=" + file, "menu=Overwrite if name exists"));
            File.Delete(file);
            // The button is hit at these coordinates on the component.
            Runner.Click(runner.Placed[1], "60,55"); // the Save button under the component
            Assert.Equal("T1", (string)Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(file))[0]["name"]);
            var copy = Reopen(runner.Placed[1], "ExportTool", "Tool=@1.Tool", "Path=" + file);
            // The reopened export finds T1 in the file the click wrote and overwrites it, which
            // shows the Overwrite pick survived.
            Assert.Contains("Tool 'T1' overwritten.", Messages(copy, GH_RuntimeMessageLevel.Remark));
        }

        /// <summary>Writes the object, places a new one with the given arguments, reads it back and solves.</summary>
        private static IGH_DocumentObject Reopen(IGH_DocumentObject obj, string name, params string[] args)
        {
            var chunk = new GH_LooseChunk("component");
            obj.Write(chunk);
            var runner = new Runner();
            // An argument that refers to "@1." needs a component in first place, so a Flat Endmill
            // named T1 is placed before the copy.
            if (args.Any(a => a.Contains("@1."))) runner.Place("Flat Endmill", "N=T1");
            var copy = runner.Place(name, args);
            copy.Read(chunk);
            runner.Solve();
            return copy;
        }

        // ---- feeds and speeds ----

        [Fact]
        public void FeedsAndSpeedsUsesTheWiredToolsMaterialUnlessOverridden()
        {
            // The lowercase "aluminum" still finds Aluminum, and the third component overrides the
            // wired carbide with HSS.
            var runner = Run(
                C("Ballnose", "D=8", "TM=Carbide", "TC=TiN"),
                C("Feeds+Speeds", "MN=aluminum", "Tool=@1.Tool"),
                C("Feeds+Speeds", "MN=Aluminum", "Tool=@1.Tool", "TM=HSS"));
            // SFM 800 x 1.35 (carbide) x 1.05 (TiN); feed = 0.002 in x 1.35 x 0.9 per tooth, 2 teeth.
            double rpm = 800 * 1.35 * 1.05 * 12 / (Math.PI * 8 / 25.4);
            Assert.Equal(Math.Round(rpm), Value<double>(runner.Placed[1], "RPM"));
            // Feed uses the unrounded RPM: 0.00243 in per tooth × 2 × 13752.7 ≈ 66.8 IPM.
            Assert.Equal(Math.Round(0.002 * 1.35 * 0.9 * 2 * rpm, 1), Value<double>(runner.Placed[1], "FR_IPM"));
            // With HSS the 1.35 carbide factor drops out: 10080 / 0.9895 ≈ 10187 RPM.
            Assert.Equal(Math.Round(800 * 1.05 * 12 / (Math.PI * 8 / 25.4)), Value<double>(runner.Placed[2], "RPM"));
        }

        [Fact]
        public void FeedsAndSpeedsClampsToTheMachineAndReportsMistakes()
        {
            var runner = Run(
                C("MachineProfile", "N=M", "WX=1", "WY=1", "WZ=1", "MaxRPM=9000", "Fxy=500"),
                C("Feeds+Speeds", "MN=Hardwood", "TD=6", "TF=2", "Machine=@1.Machine"),
                C("Feeds+Speeds", "MN=Hardwood", "TD=6"),
                C("Feeds+Speeds", "MN=Unobtainium", "TD=6", "TF=2"));
            // The computed speed is capped at the machine's MaxRPM of 9000, and the feed at its XY
            // limit of 500 mm/min.
            Assert.Equal(9000, Value<double>(runner.Placed[1], "RPM"));
            Assert.Equal(500, Value<double>(runner.Placed[1], "FR_mm"), 0);
            // Without a wired tool, both TD and TF must be given.
            Assert.Contains("Provide a Tool param or specify both Tool Diameter and Tool Flutes.", Messages(runner.Placed[2], GH_RuntimeMessageLevel.Error));
            Assert.Contains("Material not found in the configuration.", Messages(runner.Placed[3], GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void MaterialListOffersTheMaterialsSortedAndFeedsTheirNames()
        {
            var runner = Run(C("Milling Materials", "menu=Hardwood"), C("Feeds+Speeds", "MN=@1.Milling Materials", "TD=6", "TF=2"));
            var list = (Grasshopper.Kernel.Special.GH_ValueList)runner.Placed[0];
            // The list shows the materials sorted by name, whatever order they are stored in.
            Assert.Equal(new[] { "Acrylic", "Aluminum", "Hardwood", "Mild Steel" }, list.ListItems.Select(i => i.Name));
            // The value list's output is the name of the picked item, which feeds MN on the second
            // component.
            Assert.Equal("Hardwood", Text(list, "Milling Materials"));
            Assert.StartsWith("Material: Hardwood", Text(runner.Placed[1], "S"));
        }

        [Fact]
        public void AdjustFeedRateKeepsTheChipLoadAndRefusesZeroRpm()
        {
            var runner = Run(C("AdjFeedRPM", "CRPM=10000", "TRPM=15000", "CFR=800"), C("AdjFeedRPM", "CRPM=0", "TRPM=15000", "CFR=800"));
            // The chip load stays the same, so the feed scales with RPM: 800 × 15000 / 10000 =
            // 1200.
            Assert.Equal(1200, Value<double>(runner.Placed[0], "AFR"));
            Assert.Contains("Current RPM cannot be zero.", Messages(runner.Placed[1], GH_RuntimeMessageLevel.Error));
        }
    }
}
