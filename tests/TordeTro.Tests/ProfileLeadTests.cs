/*
 * Tests for the 2D milling components. Each test places one or more components, solves them, and
 * checks the output curves through their lengths, counts, end points and Z levels, along with the
 * status text and runtime messages. Most expected values are worked out from the 40 by 20
 * rectangle, whose perimeter is 120, or from the 50 by 50 by 10 box. Some tests solve a second
 * time to show that results neither carry over nor pile up between solves. Lead tests get their
 * options either from Lead Presets wired to a Flat Endmill or from a Lead Options parameter filled
 * by PlaceLead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RunComponent;
using TordeTro.Parameters;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>2D milling profiles, corners, engraving, linking and leads.</summary>
    public class ProfileLeadTests
    {
        /// <summary>
        /// A closed counter-clockwise 40 by 20 rectangle with corners at the origin and (40, 20).
        /// Its edges total 120, which is the base of most length checks below.
        /// </summary>
        private const string Rectangle = "0,0,0;40,0,0;40,20,0;0,20,0;0,0,0";
        /// <summary>
        /// Minimum corner, then maximum corner: 50 by 50 in plan and 10 tall.
        /// </summary>
        private const string Box = "box:0,0,0,50,50,10";

        /// <summary>
        /// Reads the curve on the named output and returns its length, so checks can compare one
        /// number.
        /// </summary>
        private static double Length(IGH_DocumentObject obj, string output) => Value<Curve>(obj, output).GetLength();

        // ---- Dog bones and slots

        [Fact]
        public void DogBoneNotchesEveryCornerOfARectangle()
        {
            // Tool diameter 6 gives a radius of 3. Each corner therefore trims 3 from both edges
            // that meet there.
            var bone = Run(C("Dog Bone", "C=" + Rectangle, "D=6")).Placed[0];
            var curve = Value<Curve>(bone, "OC");
            Assert.True(curve.IsClosed);
            // 96 of connectors plus four three-quarter circles of the tool radius about the corners.
            Assert.Equal(96 + 4 * 1.5 * Math.PI * 3, curve.GetLength(), 2);
            // StartsWith checks only the leading counts, so any lines after them can change
            // freely.
            Assert.StartsWith("Corners: 4\nDogbone Arcs: 4\nLine Fallbacks: 0\nConnectors: 4", Text(bone, "S"));
        }

        [Fact]
        public void DogBoneErrorsCheckedByTheCode()
        {
            // Both error checks run in one test: a zero diameter, and a single dog bone whose A
            // input is a two-segment polyline.
            var zero = Run(C("Dog Bone", "C=" + Rectangle, "D=0")).Placed[0];
            Assert.Contains("Tool Diameter must be greater than zero.", Messages(zero, GH_RuntimeMessageLevel.Error));
            var single = Run(C("Single Dog Bone", "A=0,0,0;20,0,0;20,5,0", "B=line:0,0,0;0,20,0", "D=6")).Placed[0];
            Assert.Contains("Both input curves must be linear.", Messages(single, GH_RuntimeMessageLevel.Error));
        }

        /// <summary>
        /// The three cases differ only in line direction and order, and all expect the same relief.
        /// </summary>
        [Theory]
        [InlineData("line:0,0,0;20,0,0", "line:0,0,0;0,20,0")]
        [InlineData("line:0,0,0;20,0,0", "line:0,20,0;0,0,0")] // drawn toward the corner
        [InlineData("line:0,0,0;0,20,0", "line:0,0,0;20,0,0")] // the angle order swaps the lines
        public void SingleDogBoneRunsTheReliefThroughTheCorner(string a, string b)
        {
            var bone = Run(C("Single Dog Bone", "A=" + a, "B=" + b, "D=6")).Placed[0];
            var curve = Value<Curve>(bone, "DB");
            // The relief is a half circle of radius r, and each 20-long leg loses r times the
            // square root of 2 where the arc takes over.
            double r = 3.0005, leg = r * Math.Sqrt(2);
            Assert.Equal(Math.PI * r + 2 * (20 - leg), curve.GetLength(), 2);
            // The closest point on the relief must lie within 0.01 of the origin, which shows the
            // cut reaches into the corner itself.
            curve.ClosestPoint(Point3d.Origin, out double t);
            Assert.True(curve.PointAt(t).DistanceTo(Point3d.Origin) < 0.01);
            Assert.Contains("Corner: X0, Y0, Z0", Text(bone, "S"));
        }

        [Fact]
        public void SlotMillingStepsDownAndAlternates()
        {
            // Stepdown 2 to depth 5 gives passes at -2, -4 and the last partial pass at -5. With
            // three curves per pass that makes the 9 checked next.
            var slot = Run(C("Slot Milling", "C=0,0,0;30,0,0", "S=2", "D=5", "RH=5")).Placed[0];
            var paths = All<Curve>(slot, "T");
            Assert.Equal(9, paths.Count);
            // Indices 1, 4 and 7 are the second curve of each three-curve group. The test reads
            // that curve as the pass at its depth.
            Assert.Equal(new[] { -2.0, -4.0, -5.0 }, new[] { paths[1], paths[4], paths[7] }.Select(c => c.PointAtStart.Z));
            Assert.Equal(30, paths[4].PointAtStart.X, 6); // the second pass runs back
            // Expiring and solving again must restart the zigzag at X 0. A direction kept from the
            // last pass would start this curve at 30 instead.
            slot.ExpireSolution(true);
            Assert.Equal(0, All<Curve>(slot, "T")[1].PointAtStart.X, 6); // a second solve starts where the first did
            // A zero stepdown must be rejected, just as a zero depth would be.
            var bad = Run(C("Slot Milling", "C=0,0,0;30,0,0", "S=0", "D=5")).Placed[0];
            Assert.Contains("Stepdown and depth must be positive numbers.", Messages(bad, GH_RuntimeMessageLevel.Error));
        }

        // ---- Corner loops

        [Fact]
        public void CornerLoopAddsExtensionArcsAndRadiusLoops()
        {
            // The same rectangle is looped three ways: plain, with a 2 radius fillet loop, and
            // with the Full Circle menu choice.
            var plain = Run(C("Corner Loop", "C=" + Rectangle)).Placed[0];
            var fillet = Run(C("Corner Loop", "C=" + Rectangle, "R=2")).Placed[0];
            var circle = Run(C("Corner Loop", "C=" + Rectangle, "R=2", "menu=Radius Loop Type>Full Circle")).Placed[0];
            double a = Length(plain, "O"), f = Length(fillet, "O"), c = Length(circle, "O");
            Assert.True(a > 128 && a < 140); // 120 of edges, 8 of extensions, 4 arcs
            // Worked for R 2: each corner adds 2 + 2 + 3π, so the total is about 120 + 4 × 13.42,
            // or 173.7.
            Assert.Equal(120 + 4 * (2 + 2 + 1.5 * Math.PI * 2), f, 1); // past each corner by R, three quarters round, back by R
            Assert.Equal(4 * 2 * Math.PI * 2, c - f, 1); // four full circles of radius 2 more
            // T is compared with the 90 degree corners. At 95 none of them gets a loop, leaving
            // only the 120 of edges.
            var sharp = Run(C("Corner Loop", "C=" + Rectangle, "T=95")).Placed[0];
            Assert.Equal(120, Length(sharp, "O"), 6); // right angles under the tolerance stay sharp
        }

        [Fact]
        public void CornerLoopOffsetSideFollowsTheMenu()
        {
            // D 6 shifts each edge by 3, changing both dimensions by 6 and the perimeter by 24.
            // The corner loop parts keep their length.
            double Outer(string side) => Length(Run(C("Corner Loop", "C=" + Rectangle, "D=6", "menu=Offset Side>" + side)).Placed[0], "O");
            double plain = Length(Run(C("Corner Loop", "C=" + Rectangle)).Placed[0], "O");
            Assert.Equal(plain + 24, Outer("Outside"), 3); // 46 x 26
            Assert.Equal(plain - 24, Outer("Inside"), 3);  // 34 x 14
        }

        [Fact]
        public void CornerLoopMenuStateRoundTrips()
        {
            // The menu choices are set only on this instance. The copy gets them only through the
            // chunk.
            var loop = Run(C("Corner Loop", "C=" + Rectangle, "R=2", "menu=Radius Loop Type>Full Circle", "menu=Flip Input Curve")).Placed[0];
            var chunk = new GH_LooseChunk("c");
            loop.Write(chunk);
            var runner = new Runner();
            // The copy is placed without the menu items, so matching lengths after Read show the
            // menu state was restored from the chunk.
            var copy = runner.Place("Corner Loop", "C=" + Rectangle, "R=2");
            copy.Read(chunk);
            runner.Solve();
            Assert.Equal(Length(loop, "O"), Length(copy, "O"), 6);
            // The flip choice is stored under its own boolean key in the chunk.
            Assert.True(chunk.GetBoolean("FlipInputCurve"));
        }

        // ---- Engraving and fonts

        [Fact]
        public void EngravingCutsLetterRingsAtEachDepth()
        {
            // A single O is engraved into the box top at font size 20.
            var engrave = Run(C("EngravingToolpath", "T=O", "S=" + Box, "FS=20", "ED=5", "SD=2")).Placed[0];
            var paths = All<Curve>(engrave, "ETP");
            // Depth 5 in steps of 2: passes at 2, 4 and 5, each with the same rings.
            Assert.Equal(new[] { -2.0, -4.0, -5.0 }, paths.Select(p => Math.Round(p.PointAtStart.Z, 6)).Distinct());
            // Each depth repeats the same set of rings, so the count is a multiple of the three
            // depths.
            Assert.Equal(0, paths.Count % 3);
            Assert.True(paths.All(p => p.IsClosed));
            var gcode = Text(engrave, "GC");
            Assert.StartsWith("G21 ; Set units to millimeters", gcode);
            // G-code writes Z with two decimals, so the final depth of 5 shows up as Z-5.00.
            Assert.Contains("G1 Z-5.00", gcode);
            Assert.NotNull(Value<Brep>(engrave, "3DET"));
        }

        [Fact]
        public void EngravingStyleAndSmallCapsComeFromTheirOwnInputs()
        {
            // Engraves the text with any extra inputs and unions the bounding boxes of all ring
            // curves, giving the footprint of the whole string.
            BoundingBox Bounds(string text, params string[] extra) =>
                All<Curve>(Run(C(new[] { "EngravingToolpath", "T=" + text, "S=" + Box, "FS=20", "ED=1" }.Concat(extra).ToArray())).Placed[0], "ETP")
                    .Select(c => c.GetBoundingBox(true)).Aggregate((a, b) => BoundingBox.Union(a, b));
            // The width is the X extent of the footprint of "Ox", the string the style checks
            // compare.
            double Width(params string[] extra) => Bounds("Ox", extra).Diagonal.X;
            double regular = Width();
            Assert.True(regular > Bounds("O").Diagonal.X + 5); // the x goes after the O, not inside it
            Assert.True(Width("SCS=50") < regular - 1);        // a half-size capital X
            Assert.True(Width("ST=1") > regular + 1);          // bold
            Assert.True(Bounds("Ox", "A=2").Max.X < 0);        // right-aligned on the offset point
            // A text of only a space counts as missing, not as an empty engraving.
            var missing = Run(C("EngravingToolpath", "T= ", "S=" + Box)).Placed[0];
            Assert.Contains("Text input is missing or invalid.", Messages(missing, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void FontValueListIsPlacedOnceBesideTheComponent()
        {
            // The list comes out of the VL output as the value list object itself.
            var runner = Run(C("Font Value List Generator"));
            var list = Value<GH_ValueList>(runner.Placed[0], "VL");
            Assert.NotEmpty(list.ListItems);
            // Each item expression starts with a quote mark, so font names are passed as string
            // literals.
            Assert.StartsWith("\"", list.ListItems[0].Expression);
            // A new solution runs the generator again. Only one list named Available Fonts may
            // exist afterward, so a second one must not be added.
            runner.Document.NewSolution(true);
            Assert.Single(runner.Document.Objects.OfType<GH_ValueList>(), v => v.NickName == "Available Fonts");
        }

        // ---- Pencil and concentric seed

        [Fact]
        public void PencilOffsetsEachPassOnceAndProjectsOntoTheSurface()
        {
            // TD 4 with SO 0.5 gives a step of 2, matching the spacing of the Y values checked
            // next.
            var both = All<Curve>(Run(C("Pencil Toolpath", "S=box:-10,-10,-3,60,30,5", "C=0,0,5;50,0,5", "TD=4", "SO=0.5", "CO=4", "OD=2")).Placed[0], "TP");
            Assert.Equal(new[] { -4.0, -2.0, 0.0, 2.0, 4.0 }, both.Select(c => Math.Round(c.PointAtStart.Y, 6)).OrderBy(y => y));
            Assert.True(both.All(c => Math.Abs(c.PointAtStart.Z + 3) < 1e-6)); // onto the first face, the box bottom
            var one = All<Curve>(Run(C("Pencil Toolpath", "S=box:-10,-10,-3,60,30,5", "C=0,0,5;50,0,5", "TD=4", "SO=0.5", "CO=4", "OD=1")).Placed[0], "TP");
            // With OD 1 the passes sit on one side only, at -2, -4 and -6, with the same step of
            // 2.
            Assert.Equal(new[] { -6.0, -4.0, -2.0 }, one.Select(c => Math.Round(c.PointAtStart.Y, 6)).OrderBy(y => y));
            // SO 2 is outside the allowed step-over range and must raise an error.
            var bad = Run(C("Pencil Toolpath", "S=" + Box, "C=0,0,5;50,0,5", "TD=4", "SO=2")).Placed[0];
            Assert.Contains("Step over must be between 0.1 and 1.0", Messages(bad, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ConcentricSeedGrowsClosedLoops()
        {
            // The seed is a 10 by 10 square with perimeter 40. D 4 with SO 0.5 gives an offset of
            // 2.
            var seed = Run(C("Concentric Seed Toolpath", "Srf=" + Box, "Seed=20,20,0;30,20,0;30,30,0;20,30,0;20,20,0", "D=4", "SO=0.5", "Max=4")).Placed[0];
            var loops = All<Curve>(seed, "TP");
            Assert.True(loops.All(c => c.IsClosed));
            // Each loop is offset 2 outward, adding 8 × 2 = 16 to the perimeter: 40, 56, 72, 88,
            // 104, the seed plus Max 4 loops.
            Assert.Equal(new[] { 40.0, 56, 72, 88, 104 }, loops.Select(c => Math.Round(c.GetLength(), 3)));
        }

        // ---- Low/high split

        [Fact]
        public void LowHighSplitterCutsABoxAtItsDraftRims()
        {
            // At a 45 degree threshold the vertical sides of the 40 by 20 by 10 box split from its
            // top and bottom.
            var split = Run(C("Low High Splitter", "Br=box:0,0,0,40,20,10", "A.Th=45")).Placed[0];
            var rims = All<Curve>(split, "DAC");
            Assert.Equal(2, rims.Count);
            // The two rims are the bottom edge loop at Z 0 and the top edge loop at Z 10.
            Assert.Equal(new[] { 0.0, 10.0 }, rims.Select(c => c.PointAtStart.Z).OrderBy(z => z));
            Assert.Equal(3, Out(split, "SB").Count); // top, sides, bottom
        }

        // ---- Preparing, ordering and linking

        [Fact]
        public void PrepareMillingCurvesJoinsOrientsAndMovesSeams()
        {
            // The first curve is a clockwise rectangle. The two open pieces share the point (60,
            // 0) and join into one open curve of 10 + 10.
            var prep = Run(C("Prepare Milling Curves", "C=0,0,0;0,20,0;40,20,0;40,0,0;0,0,0|50,0,0;60,0,0|60,0,0;60,10,0", "Seam=40,10,0")).Placed[0];
            var closed = Value<Curve>(prep, "Closed");
            Assert.Equal(CurveOrientation.CounterClockwise, closed.ClosedCurveOrientation(Plane.WorldXY));
            // The seam point (40, 10) lies on the rectangle's right edge, so the closed curve is
            // rotated to start there.
            Assert.Equal(new Point3d(40, 10, 0), closed.PointAtStart);
            Assert.Equal(20, Length(prep, "Open"), 6);
            var bounds = Value<Rectangle3d>(prep, "B");
            // The bounds cover all the curves: X from 0 to 60 and Y from 0 to 20.
            Assert.Equal(60, bounds.Width, 6);
            Assert.Equal(20, bounds.Height, 6);
            // With Require Closed on, the open 10-long line is skipped and counted in the status
            // text.
            var strict = Run(C("Prepare Milling Curves", "C=0,0,0;10,0,0|" + Rectangle, "menu=Require Closed")).Placed[0];
            Assert.Contains("Open Skipped: 1", Text(strict, "S"));
        }

        [Fact]
        public void ToolpathOptimizerChainsNearestEnds()
        {
            // Worked: the first input stays first and ends at 30. The nearest free end is 31, so
            // that curve follows. From its end at 40, the end at 10 is nearer than the one at 0,
            // so the last curve runs from 10.
            var tpo = Run(C("Toolpath Optimizer", "C=20,0,0;30,0,0|10,0,0;0,0,0|31,0,0;40,0,0")).Placed[0];
            var order = All<Curve>(tpo, "OT").Select(c => c.PointAtStart.X).ToArray();
            Assert.Equal(new[] { 20.0, 31, 10 }, order);
        }

        [Fact]
        public void SafeheightInjectorLinksLayersAtSafeHeight()
        {
            // Two cuts at Z -2 and Z -1, linked at safe height 10.
            var inj = Run(C("Safeheight Injector", "C=20,0,-2;30,0,-2|0,0,-1;10,0,-1", "SH=10")).Placed[0];
            var combined = All<Curve>(inj, "CT");
            Assert.Equal(6, combined.Count);
            // The higher layer first, entered at the end nearest the first input's start (20, 0).
            Assert.Equal(new Point3d(10, 0, -1), combined[1].PointAtStart);
            // The lengths are: 11 down from 10 to -1, a 10 cut, 11 back up, then 32, which matches
            // a 20 traverse plus a 12 plunge to -2, then a 10 cut and 12 back up.
            Assert.Equal(new[] { 11.0, 10, 11, 32, 10, 12 }, combined.Select(c => Math.Round(c.GetLength(), 6)));
            // A safe height of 2 is below the warning threshold of 5.
            var low = Run(C("Safeheight Injector", "C=0,0,-1;10,0,-1", "SH=2")).Placed[0];
            Assert.Contains("Safe height is low (< 5mm). This may risk collisions.", Messages(low, GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void SafeheightInjectorWritesTheStreamOncePerSolve()
        {
            var runner = Run(C("Set Milling GCode Stream", "FR=1000"), C("Safeheight Injector", "C=0,0,-1;10,0,-1", "SH=10", "Stream=@1.Stream"));
            var inj = runner.Placed[1];
            Assert.Contains("G0", Text(inj, "G"));
            // The G text from the first solve is kept. After the component expires, the new text
            // must match it exactly, so the stream is not appended to twice.
            string first = Text(inj, "G");
            inj.ExpireSolution(true);
            Assert.Equal(first, Text(inj, "G"));
        }

        // ---- Leads

        [Fact]
        public void LeadPresetsFollowTheMaterialRules()
        {
            // Builds a 6 diameter tool, applies the preset for the named material with lead-out
            // turned off, and returns the resulting options.
            LeadInOutOptions Preset(string material) =>
                Value<LeadInOutOptions>(Run(C("Flat Endmill", "D=6"), C("Lead Presets", "Tool=@1.Tool", "Mat=" + material, "Out=false")).Placed[1], "Lead");
            var steel = Preset("Steel");
            Assert.Equal(EntryStrategyType.LinearRamp, steel.EntryType);
            // For this 6 diameter tool, steel expects a 30 ramp length and a 3 ramp depth.
            Assert.Equal(30, steel.EntryLength);
            Assert.Equal(3, steel.EntryRampDepth);
            Assert.False(steel.EnableLeadOut);
            var plywood = Preset("Plywood");
            Assert.Equal(EntryStrategyType.ArcLeadIn, plywood.EntryType);
            Assert.Equal(ExitStrategyType.ArcLeadOut, plywood.ExitType);
            Assert.Equal(4.5, plywood.EntryArcRadius);
            Assert.Equal(60, Preset("ABS").EntryArcSweepDeg); // no materials.json entry: the plastics rule
            // A material with no rule of its own still gets a linear ramp-out exit.
            Assert.Equal(ExitStrategyType.LinearRampOut, Preset("Unobtainium").ExitType);
        }

        [Fact]
        public void LeadInjectorBuildsRampsArcsAndHelices()
        {
            var path = "TP=0,0,-1;40,0,-1;40,20,-1;0,20,-1;0,0,-1";
            // Steel preset on a closed counter-clockwise rectangle at Z -1, with lead-out left at
            // its default.
            var ramps = All<Curve>(Run(C("Flat Endmill", "D=6"), C("Lead Presets", "Tool=@1.Tool", "Mat=Steel"), C("Lead-In/Out Injector", path, "Lead=@2.Lead")).Placed[2], "C");
            Assert.Equal(3, ramps.Count);
            // The ramp starts 30 behind the first point along the first edge's line, and 3 above
            // the cut depth: -1 + 3 = 2.
            Assert.Equal(new Point3d(-30, 0, 2), ramps[0].PointAtStart);
            // The exit ends 12 past the closing point, continuing down the last edge, and also at
            // Z 2.
            Assert.Equal(new Point3d(0, -12, 2), ramps[2].PointAtEnd);

            // Pitch 1 times 2 turns puts the helix start 2 above the cut depth of -1, at Z 1.
            var helix = new LeadInOutOptions { EntryType = EntryStrategyType.HelicalRamp, HelixRadius = 2, HelixPitch = 1, HelixTurns = 2, EnableLeadOut = false };
            // A 90 degree arc of radius 2 is 2π × 2 / 4 = π long, which is the length checked
            // below.
            var arcs = new LeadInOutOptions { EntryArcRadius = 2, EntryArcSweepDeg = 90, ExitArcRadius = 2, ExitArcSweepDeg = 90 };
            foreach (var (options, check) in new (LeadInOutOptions, Action<List<Curve>>)[]
            {
                (helix, c => { Assert.Equal(2, c.Count); Assert.Equal(1, c[0].PointAtStart.Z, 6); Assert.Equal(-1, c[0].PointAtEnd.Z, 6); }),
                (arcs, c =>
                {
                    Assert.Equal(3, c.Count);
                    Assert.Equal(Math.PI, c[0].GetLength(), 3);
                    Assert.True(c[0].PointAtEnd.DistanceTo(new Point3d(0, 0, -1)) < 1e-9);
                    Assert.True(c[0].PointAtStart.Y < 0); // outside the counter-clockwise loop
                    Assert.True(c[2].PointAtEnd.Y < 0);
                }),
            })
            {
                // Each case uses a fresh runner, so the options from one case never reach the
                // other.
                var runner = new Runner();
                PlaceLead(runner, options);
                var inj = runner.Place("Lead-In/Out Injector", path, "Lead=@1.Lead Options");
                runner.Solve();
                check(All<Curve>(inj, "C"));
            }
        }

        /// <summary>
        /// Places a Lead Options parameter and stores the options as its persistent data. The
        /// caller must still wire it up and solve.
        /// </summary>
        private static IGH_DocumentObject PlaceLead(Runner runner, LeadInOutOptions options)
        {
            var lead = (Param_LeadOptions)runner.Place("Lead Options");
            lead.SetPersistentData(new GH_LeadOptions(options));
            return lead;
        }

        [Fact]
        public void LeadInjectorKeepsLeadsClearOfBoundaries()
        {
            // An open cut along y = 0: its arc entry swings to the left (+y), unless a wall at y = 2 is in the way.
            Curve Entry(params string[] extra)
            {
                var runner = new Runner();
                // Only the entry is kept. With no exit, the first output curve is the arc entry.
                PlaceLead(runner, new LeadInOutOptions { EntryArcRadius = 3, ExitType = ExitStrategyType.None });
                var inj = runner.Place("Lead-In/Out Injector", new[] { "TP=0,0,0;40,0,0", "Lead=@1.Lead Options" }.Concat(extra).ToArray());
                runner.Solve();
                return All<Curve>(inj, "C")[0];
            }
            Assert.True(Entry().PointAtStart.Y > 0);
            // A radius 3 arc toward +y would cross the wall at y = 2, so with a clearance of 1 the
            // entry swings to -y.
            Assert.True(Entry("B=-50,2,0;50,2,0", "Cl=1").PointAtStart.Y < 0);
            Assert.True(Entry("B=-50,2,0;50,2,0").PointAtStart.Y > 0); // no clearance, no check
        }

        [Fact]
        public void LeadInjectorWritesACopyOfTheStream()
        {
            // The stream, the lead options and the injector are placed in that order, matching the
            // @1 and @2 references in the wiring.
            var runner = new Runner();
            var set = runner.Place("Set Milling GCode Stream", "FR=1000");
            PlaceLead(runner, new LeadInOutOptions());
            var inj = runner.Place("Lead-In/Out Injector", "TP=0,0,-1;40,0,-1", "Lead=@2.Lead Options", "Stream=@1.Stream");
            runner.Solve();
            string first = Text(inj, "G");
            Assert.Contains("G1 X40.00 Y0.00 Z-1.00", first);
            inj.ExpireSolution(true);
            Assert.Equal(first, Text(inj, "G"));
            // The injector's line must not appear in the stream held by the Set component, so the
            // injector wrote only to its own copy.
            Assert.DoesNotContain("X40.00", Value<BaseGCodeSettings>(set, "Stream").GCode.ToString());
        }
    }
}
