/*
 * Runs the milling texture generators, previews, painter, composer, inspector, safety checks,
 * validator and simulator through the Host helpers, and checks geometry, numbers and summary text.
 * Most texture tests fill Region, a 40 x 20 rectangle, or cover the faces of Box, a 40 x 20 x 10
 * block. Curves are checked for their length, for their Z with AllAtZ, and for the MillingMarkType
 * tag that Mark reads from their user dictionary. The painter chain feeds Toolmark Composer,
 * Milling Metadata Inspector and Append Milling Toolpaths in turn, so per-path feed and depth
 * scales can be traced into G-code. Two tests save a component to a chunk and read it back to show
 * that a menu option persists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RunComponent;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>Milling textures, toolmarks, painters, the simulator and milling validation.</summary>
    public class MillingTextureTests
    {
        /// <summary>
        /// Input string for a closed 40 x 20 rectangle, ready to pass as the R argument.
        /// </summary>
        private const string Region = "R=0,0,0;40,0,0;40,20,0;0,20,0;0,0,0";
        /// <summary>
        /// Axis-aligned block from (0,0,0) to (40,20,10), with six faces.
        /// </summary>
        private const string Box = "box:0,0,0,40,20,10";

        /// <summary>
        /// Returns null when the curve carries no MillingMarkType entry, so an untagged curve fails
        /// the equality checks instead of throwing.
        /// </summary>
        private static string Mark(Curve c) => c.UserDictionary.ContainsKey("MillingMarkType") ? (string)c.UserDictionary["MillingMarkType"] : null;

        /// <summary>
        /// A curve counts as lying at z only when both the bottom and top of its bounding box are
        /// within 1e-9 of it; an empty sequence passes.
        /// </summary>
        private static bool AllAtZ(IEnumerable<Curve> curves, double z) =>
            curves.All(c => { var b = c.GetBoundingBox(true); return Math.Abs(b.Min.Z - z) < 1e-9 && Math.Abs(b.Max.Z - z) < 1e-9; });

        // ---- texture generators in closed regions ----

        [Fact]
        public void AttractorHatchFillsEveryRowWithWholeStrokes()
        {
            // Dmin and Dmax are both 1, so strokes keep their full length of 8 across the 40 mm
            // width.
            var hatch = Run(C("Attractor Hatch Milling", Region, "S=4", "L=8", "Dmin=1", "Dmax=1")).Placed[0];
            var strokes = All<Curve>(hatch, "H");
            // Rows at y = 0, 4, ..., 20 each hold five 8 mm strokes; rows are joined by 4 mm links.
            Assert.Equal(30, strokes.Count);
            Assert.All(strokes, s => Assert.Equal(8, s.GetLength(), 6));
            // With no Z given, strokes are cut at -0.5.
            Assert.True(AllAtZ(strokes, -0.5));
            Assert.All(strokes, s => Assert.Equal("AttractorHatch", Mark(s)));
            Assert.All(All<Curve>(hatch, "L"), l => Assert.Equal(4, l.GetLength(), 6));
            // With no attractor, every stroke's influence is 0.
            Assert.All(All<double>(hatch, "I"), i => Assert.Equal(0, i));
        }

        [Fact]
        public void AttractorNearStrokesLengthensThemAndOpenRegionsAreSkipped()
        {
            // The attractor sits at the region's centre with Rin=15, so strokes near it take
            // influence close to 1 and grow past the 8 mm base length.
            var hatch = Run(C("Attractor Hatch Milling", Region, "A=20,10,0", "S=4", "L=8", "Rin=15", "Dmin=1", "Dmax=1")).Placed[0];
            var strokes = All<Curve>(hatch, "H");
            var influence = All<double>(hatch, "I");
            Assert.Contains(influence, i => i > 0.9);
            Assert.Contains(strokes, s => s.GetLength() > 13);

            // The three points do not close, so the region is skipped and no strokes come out.
            var open = Run(C("Attractor Hatch Milling", "R=0,0,0;40,0,0;40,20,0")).Placed[0];
            Assert.Contains("Skipped Regions: 1", Text(open, "S"));
            Assert.Contains("Attractor Hatch Milling generated no strokes. Check regions, spacing, density, and influence settings.", Messages(open, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void PackedHatchStrokesStayInsideTheRegionAtCutZ()
        {
            var hatch = Run(C("Packed Hatch Milling", Region, "Z=-1")).Placed[0];
            var strokes = All<Curve>(hatch, "S");
            Assert.Contains($"Output Strokes: {strokes.Count}", Text(hatch, "Sum"));
            Assert.True(strokes.Count > 20);
            Assert.True(AllAtZ(strokes, -1));
            // Every stroke stays within the 0 to 40 X range, up to a 1e-6 tolerance.
            Assert.All(strokes, s => Assert.True(s.GetBoundingBox(true).Min.X >= -1e-6 && s.GetBoundingBox(true).Max.X <= 40 + 1e-6));
            // A clockwise region is inset inward as well.
            var clockwise = All<Curve>(Run(C("Packed Hatch Milling", "R=0,0,0;0,20,0;40,20,0;40,0,0;0,0,0", "I=2", "Z=-1")).Placed[0], "S");
            Assert.NotEmpty(clockwise);
            // With I=2, strokes stay between X 2 and 38, so the clockwise outline is still inset
            // inward.
            Assert.All(clockwise, s => Assert.True(s.GetBoundingBox(true).Min.X >= 2 - 1e-6 && s.GetBoundingBox(true).Max.X <= 38 + 1e-6));
        }

        [Fact]
        public void StippleDotsAreCirclesOfTheDotRadiusInsideTheRegion()
        {
            // RJ=0 turns off jitter, so every dot has the 0.5 radius.
            var stipple = Run(C("Stipple Milling", Region, "D=1", "RJ=0", "Rad=0.5")).Placed[0];
            var dots = All<Curve>(stipple, "P");
            var centers = All<Point3d>(stipple, "C");
            Assert.Equal(dots.Count, centers.Count);
            Assert.All(All<double>(stipple, "R"), r => Assert.Equal(0.5, r));
            // A circle of radius 0.5 has a circumference of pi.
            Assert.All(dots, d => Assert.Equal(Math.PI, d.GetLength(), 2));
            Assert.All(centers, c => Assert.True(c.X >= 0 && c.X <= 40 && c.Y >= 0 && c.Y <= 20 && c.Z == -0.5));
            Assert.Equal("Stipple", Mark(dots[0]));
        }

        [Fact]
        public void NoiseGrainTracesOnePathPerAcceptedSeed()
        {
            var grain = Run(C("Noise Grain Milling", Region)).Placed[0];
            var paths = All<Curve>(grain, "P");
            Assert.NotEmpty(paths);
            // Each accepted seed gives one path, so both outputs are the same length.
            Assert.Equal(All<Point3d>(grain, "S").Count, paths.Count);
            Assert.Contains($"Accepted Seeds: {paths.Count}", Text(grain, "Sum"));
            Assert.True(AllAtZ(paths, -0.5));
        }

        [Fact]
        public void FieldLinesLieAtCutZOrOnTheTargetSurface()
        {
            var flat = All<Curve>(Run(C("Field Line Milling", Region, "A=20,10,0")).Placed[0], "P");
            Assert.NotEmpty(flat);
            Assert.True(AllAtZ(flat, -0.5));
            // With no attractor every seed's line runs once across the region, open and 40 long,
            // the seeds on the far edge too: 9 x 5 seeds at the default spacing of 5.
            var straight = All<Curve>(Run(C("Field Line Milling", Region)).Placed[0], "P");
            Assert.Equal(45, straight.Count);
            Assert.All(straight, p => { Assert.False(p.IsClosed); Assert.Equal(40, p.GetLength(), 6); });

            var draped = Run(C("Field Line Milling", Region, "Srf=box:-5,-5,-10,45,25,2", "Off=1", "Max=10")).Placed[0];
            var paths = All<Curve>(draped, "P");
            Assert.NotEmpty(paths);
            // The surface box tops out at Z 2; with Off=1 along its upward normal, paths land at Z
            // 3.
            Assert.True(AllAtZ(paths, 3)); // top face at 2, offset 1 along its normal
            Assert.All(paths, p => Assert.True((bool)p.UserDictionary["SurfaceProjected"]));
            Assert.Contains("Surface Projection: True", Text(draped, "Sum"));
        }

        [Fact]
        public void BrushStrokesFanAlongTheGuideAndFollowTheStreamTool()
        {
            var brush = Run(C("Brush Stroke Milling", "G=0,0,0;10,0,0", "S=3", "L=5", "B=3", "AJ=0", "LJ=0")).Placed[0];
            var strokes = All<Curve>(brush, "S");
            // A 10 mm guide with spacing 3 holds clusters at 0, 3, 6 and 9, and each has B=3
            // strokes.
            Assert.Equal(12, strokes.Count); // clusters at 0, 3, 6, 9
            Assert.All(strokes, s => Assert.Equal(5, s.GetLength(), 6));

            var runner = Run(C("Flat Endmill", "D=6"), C("Set Milling GCode Stream", "Tool=@1.Tool"),
                C("Brush Stroke Milling", "G=0,0,0;10,0,0", "Stream=@2.Stream", "B=1", "AJ=0", "LJ=0"));
            var toolBrush = runner.Placed[2];
            // With the stream's 6 mm flat endmill and no L given, each stroke is 12 long.
            Assert.All(All<Curve>(toolBrush, "S"), s => Assert.Equal(12, s.GetLength(), 6));
            Assert.Contains("Stroke Spacing: 5.4", Text(toolBrush, "Sum"));
        }

        [Fact]
        public void RestTextureHatchesWhatTheClearedRegionLeaves()
        {
            // The cleared rectangle covers the stock up to X 20, so the rest is the 20 x 20 square
            // from X 20 to 40.
            var rest = Run(C("Rest Texture Fill", "S=0,0,0;40,0,0;40,20,0;0,20,0;0,0,0", "C=-5,-5,0;20,-5,0;20,25,0;-5,25,0;-5,-5,0", "Sp=5", "L=10")).Placed[0];
            var region = All<Curve>(rest, "R").Single();
            Assert.Equal(400, AreaMassProperties.Compute(region).Area, 6);
            Assert.Equal(20, region.GetBoundingBox(true).Min.X, 6);
            var strokes = All<Curve>(rest, "T");
            // Spacing 5 over a height of 20 gives rows at Y 0, 5, 10, 15 and 20, and the 20 mm
            // width fits two 10 mm strokes per row.
            Assert.Equal(10, strokes.Count); // five rows, two 10 mm strokes each
            Assert.All(strokes, s => Assert.True(s.GetBoundingBox(true).Min.X >= 20 - 1e-6));

            // A region fully covered gives no difference and has nothing left to fill.
            var covered = Run(C("Rest Texture Fill", "S=0,0,0;40,0,0;40,20,0;0,20,0;0,0,0", "C=-5,-5,0;50,-5,0;50,25,0;-5,25,0;-5,-5,0")).Placed[0];
            // The summary lines are joined by bare "\n" characters, so the whole prefix is matched
            // as one string.
            Assert.StartsWith("Stock Regions: 1\nCleared Regions: 1\nSkipped Stock Regions: 0\nBoolean Fallbacks: 0\nRest Regions: 0", Text(covered, "S"));
            Assert.Empty(Out(covered, "T"));
        }

        // ---- surface textures ----

        [Fact]
        public void CurvatureFlowRunsPathsAcrossEveryBrepFace()
        {
            var flow = Run(C("Curvature Flow Milling", "Srf=" + Box, "N=2", "S=5")).Placed[0];
            var paths = All<Curve>(flow, "P");
            // Six faces with N=2 paths each.
            Assert.Equal(12, paths.Count);
            // 10, 20 and 40 are the box's three edge lengths.
            Assert.All(paths, p => Assert.Contains(Math.Round(p.GetLength(), 6), new[] { 10.0, 20.0, 40.0 })); // each runs across a face's side
            Assert.All(paths, p => Assert.Equal("CurvatureFlow", Mark(p)));
            Assert.Contains("Faces: 6", Text(flow, "S"));
        }

        [Fact]
        public void SurfaceBrushPutsTangentStrokesOnEveryFace()
        {
            var brush = Run(C("Surface Brush Milling", "Srf=" + Box, "R=2", "C=2", "B=1", "AJ=0", "W=0")).Placed[0];
            var strokes = All<Curve>(brush, "S");
            // Six faces, each with R=2 and C=2 (four strokes, with B=1 per spot), give 24; W=0 and
            // AJ=0 keep them unvaried.
            Assert.Equal(24, strokes.Count);
            var box = new BoundingBox(0, 0, 0, 40, 20, 10);
            foreach (var s in strokes)
            {
                var mid = s.PointAt(s.Domain.Mid);
                // A midpoint counts as on a face when one coordinate matches a box side within
                // 1e-9.
                bool onFace = Math.Abs(mid.X) < 1e-9 || Math.Abs(mid.X - 40) < 1e-9 || Math.Abs(mid.Y) < 1e-9 || Math.Abs(mid.Y - 20) < 1e-9 || Math.Abs(mid.Z) < 1e-9 || Math.Abs(mid.Z - 10) < 1e-9;
                Assert.True(onFace && box.Contains(mid));
            }
        }

        [Fact]
        public void TopographicTextureSlicesEachLevelOnce()
        {
            var topo = Run(C("Topographic Texture Milling", "G=" + Box, "Step=2.5")).Placed[0];
            var paths = All<Curve>(topo, "P");
            // Step 2.5 over the 10 mm height gives five levels, 0 through 10, the top and bottom
            // included.
            Assert.Equal(new[] { 0, 2.5, 5, 7.5, 10 }, All<double>(topo, "L")); // the bottom level is the bottom face's outline
            Assert.Equal(5, paths.Count);
            // Each slice is the box's 40 x 20 outline, with a perimeter of 120.
            Assert.All(paths, p => Assert.Equal(120, p.GetLength(), 6));
            Assert.True(AllAtZ(paths, -0.5));

            var raised = Run(C("Topographic Texture Milling", "G=" + Box, "Step=2.5", "Flat=false")).Placed[0];
            // With Flat=false each outline stays at its level's Z instead of being moved to -0.5.
            Assert.Equal(new[] { 0, 2.5, 5, 7.5, 10 }, All<Curve>(raised, "P").Select(p => p.PointAtStart.Z));
        }

        // ---- previews ----

        [Fact]
        public void ScallopPreviewGivesCuspHeightAndTwoBandsPerPath()
        {
            // Two 40 mm paths 5 apart, cut with a 6 mm ball of radius 3 at a stepover of 2.
            var scallop = Run(C("Scallop Texture Preview", "P=0,0,0;40,0,0|0,5,0;40,5,0", "D=6", "SO=2")).Placed[0];
            // Cusp height is r - sqrt(r^2 - (s/2)^2) = 3 - sqrt(9 - 1) = 3 - sqrt(8), about 0.172.
            Assert.All(All<double>(scallop, "H"), h => Assert.Equal(3 - Math.Sqrt(8), h, 9));
            var bands = All<Curve>(scallop, "B");
            Assert.Equal(4, bands.Count);
            // Each path gets bands at half the stepover on either side: Y -1 and 1 around 0, and 4
            // and 6 around 5.
            Assert.Equal(new[] { -1.0, 1, 4, 6 }, bands.Select(b => b.PointAtStart.Y).OrderBy(y => y).Select(y => Math.Round(y, 6)));

            var flat = Run(C("Scallop Texture Preview", "P=0,0,0;40,0,0", "Ball=false")).Placed[0];
            // With Ball=false the cusp height is 0.
            Assert.Equal(0, Value<double>(flat, "H"));
        }

        [Fact]
        public void ToolmarkPreviewSweepsAStripOfToolWidthAlongEachPath()
        {
            var marks = Run(C("Milling Toolmark Preview", "TP=0,0,0;40,0,0|0,5,0;40,5,0;40,10,0", "D=6")).Placed[0];
            // Strip area is path length times tool width: 40 x 6 = 240, and (40 + 5) x 6 = 270.
            Assert.Equal(new[] { 240.0, 270 }, All<double>(marks, "A"));
            var meshes = All<Mesh>(marks, "M");
            var combined = Value<Mesh>(marks, "C");
            Assert.Equal(meshes.Sum(m => m.Faces.Count), combined.Faces.Count);
            // The combined mesh carries one normal per vertex.
            Assert.Equal(combined.Vertices.Count, combined.Normals.Count);
            Assert.Equal(-3, combined.GetBoundingBox(true).Min.Y, 6); // half the 6 mm tool width beside the first path
        }

        // ---- painter, composer, inspector and the way into G-code ----

        [Fact]
        public void PaintedFeedAndDepthScalesReachTheGCode()
        {
            // The painter splits the 20 mm path into segments of L=10 and weighs them by distance
            // from the attractor, which sits at the path's start, within a radius of R=20.
            var runner = Run(
                C("Set Milling GCode Stream", "FR=1000"),
                C("Milling Path Painter", "P=0,0,-1;20,0,-1", "A=0,0,-1", "L=10", "R=20"),
                C("Toolmark Composer", "P=@2.S", "Sort=false"),
                C("Milling Metadata Inspector", "P=@3.P", "Stream=@1.Stream"),
                C("Append Milling Toolpaths", "Stream=@1.Stream", "TP=@4.P"));
            var painter = runner.Placed[1];
            // Segment midpoints at 5 and 15 from the attractor: influence 0.75 and 0.25.
            Assert.Equal(new[] { 0.75, 0.25 }, All<double>(painter, "I"));
            var inspector = runner.Placed[3];
            // Feed scale is lower where influence is higher: 0.6625 at 0.75, 0.8875 at 0.25.
            Assert.Equal(new[] { 0.6625, 0.8875 }, All<double>(inspector, "F").Select(f => Math.Round(f, 6)));
            Assert.Equal(new[] { 1.05, 0.75 }, All<double>(inspector, "D").Select(d => Math.Round(d, 6)));
            Assert.Contains("Paths With Metadata: 2", Text(inspector, "S"));
            var gcode = Text(runner.Placed[4], "G");
            // The comment line rounds the feed scale to three decimals, 0.663.
            Assert.Contains("; MM Type=PaintedMillingPath, FeedScale=0.663, DepthScale=1.05", gcode);
            // 1000 x 0.6625 = 662.50, the first segment's scaled feed.
            Assert.Contains("F662.50", gcode);
            // Depth scale 1.05 on the path's Z of -1 gives -1.05; the second segment gives -0.75
            // below.
            Assert.Contains("G1 X10.00 Y0.00 Z-1.05", gcode);
            Assert.Contains("F887.50", gcode);
            Assert.Contains("G1 X20.00 Y0.00 Z-0.75", gcode);
            Assert.Contains("Feed-Scaled Paths: 2", Text(runner.Placed[4], "S"));
        }

        [Fact]
        public void ComposerOrdersFromTheStartPointAndKeepsInputOrderWhenNotSorting()
        {
            var paths = "P=0,0,0;10,0,0|30,0,0;40,0,0|15,0,0;25,0,0";
            var sorted = Run(C("Toolmark Composer", paths, "S=40,0,0")).Placed[0];
            // From (40,0,0) each path is taken next by nearest end and reversed to start there:
            // 30..40 starts at 40, then 15..25 at 25, then 0..10 at 10.
            Assert.Equal(new[] { 40.0, 25, 10 }, All<Curve>(sorted, "P").Select(c => c.PointAtStart.X));
            Assert.Contains("Start Source: Start Point", Text(sorted, "S"));

            var unsorted = Run(C("Toolmark Composer", paths, "Sort=false")).Placed[0];
            Assert.Equal(new[] { 0.0, 30, 15 }, All<Curve>(unsorted, "P").Select(c => c.PointAtStart.X));
            // Without sorting there are no links between paths.
            Assert.Empty(Out(unsorted, "L"));
        }

        [Fact]
        public void InspectorFlagsNonPositiveScales()
        {
            // The inspector is placed without inputs so that a curve with hand-set scales can be
            // given to it directly.
            var runner = Run(C("Milling Metadata Inspector"));
            var curve = (Curve)Runner.ParseValue("0,0,0;10,0,0");
            curve.UserDictionary.Set("FeedScale", 0.0);
            curve.UserDictionary.Set("DepthScale", -1.0);
            var inspector = runner.Placed[0];
            ((Grasshopper.Kernel.Parameters.Param_Curve)Runner.Input(inspector, "P")).SetPersistentData(curve);
            // Re-solves the document so the inspector reads the persistent data just set.
            runner.Document.NewSolution(true);
            var issues = All<string>(inspector, "Issues");
            // Zero counts as non-positive just as a negative does.
            Assert.Contains("Path 0 has non-positive FeedScale.", issues);
            Assert.Contains("Path 0 has non-positive DepthScale.", issues);
        }

        // ---- safety and validation ----

        [Fact]
        public void SurfaceSafetyFlagsSteepDeepAndSharpMoves()
        {
            var gentle = Run(C("Milling Surface Safety", "P=0,0,0;10,0,0;10,10,-2;0,10,-2", "Step=2")).Placed[0];
            Assert.True(Value<bool>(gentle, "Safe"));
            Assert.Equal("OK: No surface milling safety issues found.", All<string>(gentle, "I").Single());

            // Each segment drops 3 over 1 in X, about 72 degrees, and the path doubles straight
            // back at (1,0,-3).
            var steep = Run(C("Milling Surface Safety", "P=0,0,0;1,0,-3;0,0,0", "Step=5")).Placed[0];
            Assert.False(Value<bool>(steep, "Safe"));
            Assert.Equal(new[]
            {
                "Error: 2 segment(s) exceed max slope angle 25 degrees.",
                "Error: 2 segment(s) exceed max Z step 0.75.",
                "Warning: 1 turn(s) are sharper than 130 degrees.",
            }, All<string>(steep, "I"));
            // The P output holds five points for this three-point path.
            Assert.Equal(5, Out(steep, "P").Count);
        }

        [Fact]
        public void ValidateMillingJobWarnsOfOpenCurvesUnlessClosedAreRequired()
        {
            var curves = "C=0,0,0;40,0,0;40,20,0;0,20,0;0,0,0|0,0,0;5,5,0";
            var lenient = Run(C("Validate Milling Job", curves)).Placed[0];
            // An open curve alone is only a warning, so the job stays valid.
            Assert.True(Value<bool>(lenient, "V"));
            Assert.Equal(1, Value<int>(lenient, "Closed"));
            Assert.Equal(1, Value<int>(lenient, "Open"));
            var bounds = Value<Rectangle3d>(lenient, "B");
            // Bounds cover both curves, and the open line lies inside the rectangle.
            Assert.Equal(40, bounds.Width);
            Assert.Equal(20, bounds.Height);
            Assert.Contains("Milling job validation found 1 warning(s).", Messages(lenient, GH_RuntimeMessageLevel.Warning));

            var strict = Run(C("Validate Milling Job", curves, "menu=Require Closed Curves")).Placed[0];
            Assert.False(Value<bool>(strict, "V"));
            Assert.Contains("Error: 1 open curve(s) found, but Require Closed Curves is enabled.", All<string>(strict, "I"));

            // Writing the strict component and reading it into a fresh copy must keep Require
            // Closed Curves on, so the copy also fails.
            var chunk = new GH_LooseChunk("component");
            strict.Write(chunk);
            var runner = new Runner();
            var copy = runner.Place("Validate Milling Job", curves);
            copy.Read(chunk);
            runner.Solve();
            Assert.False(Value<bool>(copy, "V"));
        }

        [Fact]
        public void ValidateMillingJobChecksCurvesAgainstTheStreamTool()
        {
            var runner = Run(C("Flat Endmill", "D=6"), C("Set Milling GCode Stream", "FR=1000", "SS=12000", "Tool=@1.Tool"),
                C("Validate Milling Job", "C=0,0,0;4,0,0;4,20,0;0,20,0;0,0,0", "MS=@2.Stream"));
            var validate = runner.Placed[2];
            // The closed curve is 4 wide, narrower than the stream tool's 6 mm diameter.
            Assert.Contains("Warning: 1 closed curve(s) have an XY bounding dimension smaller than the tool diameter.", All<string>(validate, "I"));
            Assert.Contains("Tool: Flat Endmill D6", Text(validate, "S"));
        }

        // ---- simulator ----

        [Fact]
        public void SimulatorPlaysTheProgramAfterRunAndResetsToTheStart()
        {
            var runner = Run(
                C("Set Milling GCode Stream", "FR=6000"),
                C("Append Milling Toolpaths", "Stream=@1.Stream", "TP=0,0,-1;10,0,-1;10,5,-1"),
                C("End Milling GCode", "GCode=@2.Stream"),
                C("Milling Simulator", "G=@3.Stream"));
            var sim = runner.Placed[3];
            // Before Run, the tip rests at the origin.
            Assert.Equal(Point3d.Origin, Value<Point3d>(sim, "Tip"));

            Runner.Click(sim, "30,60"); // Run: solves again and again until the program's end
            // After the program plays out, the tip is at the path's last XY, (10,5), at Z 15
            // rather than the cut depth of -1.
            Assert.Equal(new Point3d(10, 5, 15), Value<Point3d>(sim, "Tip"));

            Runner.Click(sim, "100,60"); // Reset
            Assert.Equal(Point3d.Origin, Value<Point3d>(sim, "Tip"));
        }
    }
}
